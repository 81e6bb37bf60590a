/*
 * A resource dictionary built from compiled XAML, with one shared instance exposed statically.
 */
using Ralmefen.DNA.Client.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DnaResourceDictionary : ResourceDictionary
    {

        /// <summary>
        /// Created when the type is first initialized, so callers can share one dictionary instead
        /// of constructing new ones.
        /// </summary>
        public static DnaResourceDictionary SharedInstanse { get; } = new DnaResourceDictionary();


        public DnaResourceDictionary()
        {
            // Loads the XAML-defined resources; without this call the dictionary stays empty.
            InitializeComponent();
        }
    }
}
