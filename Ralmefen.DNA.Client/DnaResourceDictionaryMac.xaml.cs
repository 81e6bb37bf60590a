/*
 * A Xamarin.Forms resource dictionary that fills itself from its XAML when constructed, plus one
 * shared instance built statically.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client
{
    public partial class DnaResourceDictionaryMac : ResourceDictionary
    {
        public  static  DnaResourceDictionaryMac SharedInstance { get; } = new DnaResourceDictionaryMac();

        public DnaResourceDictionaryMac()
        {
            // Without this call the dictionary holds no resources.
            InitializeComponent();                      
        }
    }
}
