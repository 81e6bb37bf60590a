/*
 * Resource dictionary compiled from its paired XAML, offering one shared static instance besides
 * normal construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Ralmefen.DNA.Client.Converters;


namespace Ralmefen.DNA.Client
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DnaResourceDictionaryMacBlack : ResourceDictionary
    {
        public static DnaResourceDictionaryMacBlack SharedInstance { get; } = new DnaResourceDictionaryMacBlack();

        public DnaResourceDictionaryMacBlack()
        {
            // Loads the XAML-declared resources into this dictionary; without this call it stays
            // empty.
            InitializeComponent();
        }
    }
}
