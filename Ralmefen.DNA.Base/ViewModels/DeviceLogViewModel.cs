/*
 * Lists the names of the files in the logger's directory for display, on platforms other than
 * Android and iOS.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.ViewModels
{
    public class DeviceLogViewModel : BaseViewModel
    {
        private readonly IDeviceService _deviceService;

        public DeviceLogViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, IDeviceService deviceService) : base(loggerService, appStyles, platformService, "DeviceLogVM")
        {
            _deviceService = deviceService;
            // Starts empty so that bindings have a list before Load finishes.
            LogFilesList = new List<string>();
        }

        public void Load()
        {
            // Runs the read on a worker thread and returns at once; the list change is announced
            // later on the main thread.
            Task.Factory.StartNew(() => { ReadLogFiles(); });
        }
        public List<string> LogFilesList { get; set; }

        private void ReadLogFiles()
        {
            if (PlatformService.IsAndroid() || PlatformService.IsIOS())
                return;
            if (LoggerService.DirectoryPath == null || Directory.Exists(LoggerService.DirectoryPath) == false)
                return;
            var logFilePaths = Directory.GetFiles(LoggerService.DirectoryPath);
            // Each name is the text after the last backslash, so C:\logs\app.txt becomes app.txt.
            LogFilesList = logFilePaths.Select(i => i.Split('\\').Last()).ToList();
            PlatformService.BeginInvokeOnMainThread(() =>
            {
                OnPropertyChanged("LogFilesList");
            });
        }

    }
}
