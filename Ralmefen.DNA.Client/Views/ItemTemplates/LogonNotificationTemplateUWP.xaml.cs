/*
 * Code-behind for a list cell whose layout comes entirely from compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views.ItemTemplates {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogonNotificationTemplateUWP : ViewCell {
        /// <summary>
        /// Constructor
        /// </summary>
        public LogonNotificationTemplateUWP() {
            // Loads the XAML-defined child views; skipping it leaves the cell empty.
            InitializeComponent();
        }
    }
}
