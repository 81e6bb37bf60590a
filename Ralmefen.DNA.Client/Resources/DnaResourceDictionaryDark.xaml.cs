/*
 * Code-behind for a XAML resource dictionary: the constructor loads its markup, and one shared
 * instance is created at type initialization.
 */
using Ralmefen.DNA.Client.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Resources
{
    public partial class DnaResourceDictionaryDark:ResourceDictionary
    { 
        public DnaResourceDictionaryDark() => InitializeComponent();
        public static DnaResourceDictionaryDark SharedInstanse { get; } = new DnaResourceDictionaryDark();
    }
}
