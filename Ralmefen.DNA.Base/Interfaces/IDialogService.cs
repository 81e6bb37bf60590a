/*
 * Shows alert dialogs with a title and message, and removes a notification.
 */
namespace Ralmefen.DNA.Base.Interfaces
{
    public interface IDialogService
    {
        void RemoveNotificatoin();
        void ShowAlertDialog(string title, string message);
    }
}
