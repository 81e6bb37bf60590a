using System.Windows;

namespace Ralmefen.DNA.Client.Wpf
{
    /// <summary>
    /// The WPF application; its start window, MainWindow, hosts the Forms app.
    /// </summary>
    public partial class App : Application
    {
    }
}
