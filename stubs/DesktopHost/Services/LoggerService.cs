// Stand-in for where the WPF head's logger (006 DNA.WPF.Common.LoggerService, compiled in as it is) writes:
// the data folder's "Ralmefen Security/Logs" in place of LocalApplicationData's.
using System.IO;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public class LoggerService : global::DNA.WPF.Common.LoggerService
    {
        public override string DirectoryPath => Path.Combine(HostSettings.DataPath, "Ralmefen Security", "Logs");
    }
}
