using Xamarin.Forms;

namespace Ralmefen.DNA.Client
{
    public partial class DnaResourceDictionaryWpf : ResourceDictionary
    {
        /// <summary>
        /// One instance, built on first use (after the application's dictionaries, whose keys it
        /// uses).
        /// </summary>
        public static DnaResourceDictionaryWpf SharedInstance { get; } = new DnaResourceDictionaryWpf();

        public DnaResourceDictionaryWpf()
        {
            InitializeComponent();
        }
    }
}
