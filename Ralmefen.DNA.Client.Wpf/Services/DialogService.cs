/*
 * Shows alerts in a modal WPF MessageBox, with the message as text and the title as caption;
 * removing notifications does nothing.
 */
using System.Windows;
using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    partial class DialogService : IDialogService
    {
        public void RemoveNotificatoin()
        {
        }

        public void ShowAlertDialog(string title, string message)
        {
            MessageBox.Show(message,title);
        }
    }
}
