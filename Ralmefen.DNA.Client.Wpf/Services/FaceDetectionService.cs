/*
 * Supplies the WPF side of face capture. Photos are stored under the local application data folder
 * in Ralmefen Security\FaceImages, and StartCamera opens FaceWindow as a topmost modal dialog.
 */
using System;
using System.IO;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Client.Wpf.Renderers;
using Ralmefen.DNA.Common.Interfaces;
using Microsoft.Win32;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    public class FaceDetectionService : BaseFaceDetectionService
    {
        private readonly ILoggerService _loggerService;

        public FaceDetectionService(ILoggerService loggerService)
        {
            _loggerService = loggerService;
        }

        public override string GetFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Ralmefen Security", "FaceImages");
        }

        public override void StartCamera()
        {
            var faceCamera = new FaceWindow(this,_loggerService)
            {
                ShowActivated = true,
                Topmost = true
            };
            // ShowDialog blocks until the camera window closes.
            faceCamera.ShowDialog();
        }
    }
}
