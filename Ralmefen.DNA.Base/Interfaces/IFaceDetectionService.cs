using System;
using System.Collections.Generic;
using Ralmefen.DNA.Base.Models;

namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// Camera capture of face photos, one per CameraAction.
    /// </summary>
    public interface IFaceDetectionService
    {
        List<CameraAction> ActionList { get; set; }
        Action<Action> CallbackWhenCompleted { get; set; }
        string GetFilePath();
        void StartCamera();
        void ClearFiles();
    }
}
