using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ralmefen.DNA.Base.Util
{
    /// <summary>
    /// The least a bindable view model needs: property change notification.
    /// </summary>
    public class SimpleBaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
