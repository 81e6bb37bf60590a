// Stand-in for the WPF head's FaceDetectionService (001 Services/FaceDetectionService.cs) and its camera window
// (FaceWindow, Emgu.CV): a software camera. For each pending CameraAction it "takes" the photo from an image file
// (DNA_FACE_IMAGE, or asked for with the action's message) and saves it as <Id>.jpeg in the face folder, marks
// the action done, then calls CallbackWhenCompleted as the window does (null when the user closes it: 'no').
using System;
using System.IO;
using System.Linq;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public class FaceDetectionService : BaseFaceDetectionService
    {
        private readonly ILoggerService _loggerService;

        public FaceDetectionService(ILoggerService loggerService)
        {
            _loggerService = loggerService;
        }

        public override string GetFilePath() => Path.Combine(HostSettings.DataPath, "Ralmefen Security", "FaceImages");

        public override void StartCamera() => TakeNext();

        private void TakeNext()
        {
            var action = ActionList?.FirstOrDefault(i => !i.IsCompleted || string.IsNullOrEmpty(i.PhotoPath));
            if (action == null)
            {
                CallbackWhenCompleted?.Invoke(() => { });
                return;
            }
            action.PhotoPath = Path.Combine(GetFilePath(), $"{action.Id}.jpeg");
            void Take(string image)
            {
                if (image == null || !File.Exists(image))
                {
                    _loggerService.Info(1, "FaceCamera", "closed without photo");
                    CallbackWhenCompleted?.Invoke(null);
                    return;
                }
                Directory.CreateDirectory(GetFilePath());
                File.Copy(image, action.PhotoPath, true);
                action.IsCompleted = true;
                TakeNext();
            }
            var preset = Environment.GetEnvironmentVariable("DNA_FACE_IMAGE");
            if (preset != null)
                Take(preset);
            else
                HostSettings.Renderer.AskText($"camera: {action.Message} (image file of the face)", Take);
        }
    }
}
