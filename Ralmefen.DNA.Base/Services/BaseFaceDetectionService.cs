/*
 * Holds the camera action list and completion callback for a face detection flow. Subclasses
 * supply the photo folder and the camera start. ClearFiles deletes each file in that folder whose
 * full path matches no action's PhotoPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;

namespace Ralmefen.DNA.Base.Services
{
    public abstract class BaseFaceDetectionService : IFaceDetectionService
    {
        public List<CameraAction> ActionList { get; set; }
        public Action<Action> CallbackWhenCompleted { get; set; }

        public abstract string GetFilePath();
        public abstract void StartCamera();

        public virtual void StopCamera() { }
        public void ClearFiles()
        {
            // Any error, such as a missing folder or a null ActionList, is swallowed and ends the
            // cleanup where it happened.
            try
            {
                var folder = GetFilePath();
                var files = Directory.GetFiles(folder);
                foreach (var item in files)
                {
                    if (!ActionList.Any(i => i.PhotoPath == item))
                        File.Delete(item);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
