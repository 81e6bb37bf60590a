// Stand-in for where the WPF head's logger (006 DNA.WPF.Common.LoggerService, compiled in as it is) writes:
// the data folder's "Ralmefen Security/Logs" in place of LocalApplicationData's.
using System;
using System.IO;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public class LoggerService : global::DNA.WPF.Common.LoggerService
    {
        private volatile bool _closed;

        // The base logger drops a line whose folder it cannot get, so nothing is written once closed.
        public override string DirectoryPath => _closed
            ? throw new ObjectDisposedException(nameof(LoggerService))
            : Path.Combine(HostSettings.DataPath, "Ralmefen Security", "Logs");

        /// <summary>The window closed: as when the process ends, nothing more is logged.</summary>
        public void Close() => _closed = true;
    }
}
