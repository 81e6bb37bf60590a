/*
 * One camera step: its message, guide image, photo path, completion flag and auto-capture wait in
 * milliseconds.
 */
using System;

namespace Ralmefen.DNA.Base.Models
{
    public class CameraAction
    {
        public Guid Id { get; set; }
        public string Message { get; set; }
        public string GuideImage { get; set; }
        public string PhotoPath { get; set; }
        public bool IsCompleted { get; set; }
        public bool AutomaticallyTake { get; set; }
        public int MilliSecondsWaiting { get; set; }
    }
}
