/*
 * Runs a camera window that steps through the face detection service's action list, showing each
 * action's message and saving a cropped face photo for it. Frames arrive through the capture's
 * ImageGrabbed event. Each frame is checked for faces with a Haar cascade, the face is outlined
 * when exactly one is found, and the frame is pushed to CaptureImageView through the dispatcher. A
 * save is requested by the button or automatically after the action's waiting time, and it happens
 * on the next frame with exactly one face. After a save, SetupForImage(true) moves to the next
 * action; when none remain, CloseWindow is handed to the service as its completion callback.
 */
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;
using Emgu.CV;
using Emgu.CV.Cuda;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceModel.Dispatcher;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Action = System.Action;
using Size = System.Drawing.Size;

namespace Ralmefen.DNA.Client.Wpf.Renderers
{
    
    public partial class FaceWindow : Window
    {
        private VideoCapture _capture;
        private Mat _frame;
        private readonly IFaceDetectionService _faceDetectionService;
        private readonly ILoggerService _loggerService;
        /// <summary>
        /// Written on the UI thread by SetupForImage and read by the frame handler off that thread,
        /// so it is volatile to keep those reads current.
        /// </summary>
        private volatile CameraAction _currentAction;
        /// <summary>
        /// Start time of the current action; the automatic shot fires once MilliSecondsWaiting has
        /// passed since this moment.
        /// </summary>
        private DateTime _lastActionTime;
        /// <summary>
        /// Set when the automatic shot is requested so it fires only once per action; SetupForImage
        /// clears it.
        /// </summary>
        private bool _disableAutoTaking;
        /// <summary>
        /// Guards InvokeCallback so CallbackWhenCompleted is called at most once per window.
        /// </summary>
        private bool _callbackCalled;
        private readonly string _haarCascadePath;
        /// <summary>
        /// While true, incoming frames are ignored. It is set during a photo save so _frame is not
        /// overwritten while being cropped, and again once all actions are done.
        /// </summary>
        private bool _disableProcessing;
        /// <summary>
        /// Counts frames that could not be turned into a bitmap; Detect uses it to throttle the
        /// waiting message.
        /// </summary>
        private int _nullCount;
        /// <summary>
        /// Pending request to save a frame; it stays set until a frame with exactly one face
        /// arrives.
        /// </summary>
        private bool _saveFrame;
        private ExceptionHandler _captureExHandler;

        public FaceWindow(IFaceDetectionService faceDetectionService, ILoggerService loggerService)
        {
            _faceDetectionService = faceDetectionService;
            _loggerService = loggerService;
            InitializeComponent();
            // The cascade file is expected next to the application executable.
            _haarCascadePath = Path.Combine(System.Windows.Forms.Application.StartupPath,
                "haarcascade_frontalface_default.xml");
            _captureExHandler = new CaptureExceptionHandler(_loggerService);
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Camera setup starts only after the window has first rendered, because SetupForImage
            // writes to TxtGuide.
            Setup();
        }

        private async void Setup()
        {
            CvInvoke.UseOpenCL = false;
            try
            {
                _capture = new VideoCapture();
                _capture.FlipHorizontal = true;
                // The handler is attached before Start so the first grabbed frames are processed.
                _capture.ImageGrabbed += ProcessFrame;
            }
            catch (NullReferenceException excpt)
            {
                System.Windows.MessageBox.Show(excpt.Message);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Capture error. Please try again");
                _loggerService.Error("FaceDetection", ex);
            }
            try
            {
                _frame = new Mat();
                _capture.Start();
            }
            catch (Exception ex)
            {
                try
                {
                    // If the first Start fails, the camera gets one retry after a second.
                    // ConfigureAwait(true) resumes on the UI thread, which SetupForImage needs in
                    // order to set TxtGuide.
                    await Task.Delay(1000).ConfigureAwait(true);
                    _capture.Start();
                }
                catch (Exception exinner)
                {
                    _loggerService.Error("FaceDetection", exinner);
                }
                _loggerService.Error("FaceDetection", ex);
            }
            // Picks the first pending action once the camera has been started.
            SetupForImage(false);
        }

        /// <summary>
        /// With isComplete true, marks the current action completed and recurses to pick the next
        /// one; Single throws unless exactly one action has that Id. Otherwise picks the first
        /// pending action, gives it the path GetFilePath()/Id.jpeg, and restarts its auto-shot
        /// timer.
        /// </summary>
        private void SetupForImage(bool isComplete)
        {
            if (isComplete)
            {
                _faceDetectionService.ActionList.Single(i => i.Id == _currentAction.Id).IsCompleted = true;
                SetupForImage(false);
                return;
            }
            // A path is assigned as soon as an action is picked, so an action is passed over only
            // when it is both completed and has a path.
            var currentAction = _faceDetectionService.ActionList.FirstOrDefault(i => !i.IsCompleted ||
                                                                                     string.IsNullOrEmpty(i
                                                                                         .PhotoPath));
            // When no action is pending, the service receives CloseWindow as its completion
            // callback and frame processing stops.
            if (currentAction == null)
            {
                InvokeCallback(CloseWindow);
                _disableProcessing = true;
                return;
            }
            currentAction.PhotoPath = Path.Combine(_faceDetectionService.GetFilePath(),
                $"{currentAction.Id}.jpeg");
            _currentAction = currentAction;


            _lastActionTime = DateTime.Now;
            _disableAutoTaking = false;
            TxtGuide.Content =_currentAction.Message;
        }

        /// <summary>
        /// Double-checked lock: the unlocked test skips locking once the callback has been passed,
        /// and the locked test stops two racing callers from both reaching CallbackWhenCompleted.
        /// </summary>
        private void InvokeCallback(Action closeCallback)
        {
            if (_callbackCalled)
            {
                return;
            }
            lock (this)
            {
                if (_callbackCalled)
                {
                    return;
                }
                _callbackCalled = true;
                _faceDetectionService?.CallbackWhenCompleted(closeCallback);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // CloseWindow nulls _capture before calling Close, so this block is skipped when the
            // window closes itself.
            if (_capture != null)
            {
                _capture.Stop();
                _capture.Dispose();
                _capture = null;
            }
            // A user close passes a null callback. After CloseWindow, _callbackCalled is already
            // set, so this call returns at once.
            InvokeCallback(null);
            base.OnClosing(e);
        }

        private void CloseWindow()
        {
            // Marshals to the UI thread, where Close has to run. Setting _capture to null lets the
            // OnClosing that Close triggers skip a second Stop and Dispose.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _capture.Stop();
                _capture.Dispose();
                _capture = null;
                Close();
            });
        }


        private void ProcessFrame(object sender, EventArgs e)
        {
            try
            {
                // Wraps the per-frame work so any exception from a frame is logged inside the
                // ImageGrabbed handler.
                ProcessFrameSafe(sender, e);
            }
            catch (Exception ex)
            {
                _loggerService.Error("FaceDetection", ex);;
            }
        }

        private void ProcessFrameSafe(object sender, EventArgs e)
        {
            if (_disableProcessing)
            {
                return;
            }

            // Automatic shot. For example, with MilliSecondsWaiting 3000, the first frame arriving
            // more than 3 s after SetupForImage requests one save, and auto-taking then stays off
            // until the next action.
            if (!_disableAutoTaking && _currentAction.AutomaticallyTake)
            {
                if ((DateTime.Now - _lastActionTime).TotalMilliseconds > _currentAction.MilliSecondsWaiting)
                {
                    _lastActionTime = DateTime.Now;
                    _disableAutoTaking = true;
                    _saveFrame = true;
                }
            }
            // Frames are skipped while the capture is absent or has no native handle.
            if (_capture != null && _capture.Ptr != IntPtr.Zero)
            {
                // Copies the grabbed image into the shared _frame, which both the save task and
                // the display read.
                _capture.Retrieve(_frame);

                var faces = new List<Rectangle>();

                try
                {
                    Detect(
                        _frame, _haarCascadePath,
                        faces);
                }
                catch (Exception ex)
                {
                    _loggerService.Error("FaceDetection.Detect", ex);
                    return;
                }

                // Only frames with exactly one face are outlined or saved; every other frame is
                // still displayed further down.
                if (faces.Count == 1)
                {
                    if (_saveFrame)
                    {
                        // Blocks further frames from overwriting _frame while the background task
                        // crops it; the task re-enables processing when it finishes.
                        _disableProcessing = true;
                        _saveFrame = false;
                        Task.Factory.StartNew(() =>
                        {
                            if (Directory.Exists(_faceDetectionService.GetFilePath()) == false)
                            {
                                Directory.CreateDirectory(_faceDetectionService.GetFilePath());
                            }

                            // The crop is twice the face size, capped at the frame size, then
                            // shifted to stay inside the frame. For example, a 100x100 face at
                            // (100,80) in a 640x480 frame gives a 200x200 crop at (50,30).
                            var width = faces[0].Width * 2;
                            var height = faces[0].Height * 2;
                            if (width > _frame.Width)
                            {
                                width = _frame.Width;
                            }

                            if (height > _frame.Height)
                            {
                                height = _frame.Height;
                            }

                            var x = faces[0].X - width / 4;
                            var y = faces[0].Y - width / 4;

                            if (x < 0)
                            {
                                x = 0;
                            }
                            else if (x + width > _frame.Width)
                            {
                                x = _frame.Width - width;
                            }

                            if (y < 0)
                            {
                                y = 0;
                            }
                            else if (y + height > _frame.Height)
                            {
                                y = _frame.Height - height;
                            }

                            // Scales the crop to 275 pixels high while keeping its aspect ratio,
                            // but never enlarges it. A 200x200 crop gives outputWidth 275, which
                            // exceeds 200, so it stays 200x200; a 400x400 crop becomes 275x275.
                            var outputHeight = 275f;

                            var outputWidth = width / (height / outputHeight);
                            if (outputWidth > width)
                            {
                                outputHeight = height;
                                outputWidth = width;
                            }

                            var crop = new Mat(_frame, new Rectangle(x, y, width, height));
                            var outmat = new Mat();
                            CvInvoke.Resize(crop, outmat, new Size((int)outputWidth, (int)outputHeight), 0, 0, Inter.Linear);

                            // The photo is written to the action's PhotoPath before the action is
                            // marked completed on the UI thread.
                            outmat.Save(_currentAction.PhotoPath);

                            try
                            {
                                // The preview update and the move to the next action touch UI
                                // state, so they run through the dispatcher.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    var ret = BitmapSourceConvert.ToBitmapSource(outmat);
                                    ImgPreview.Source = ret;
                                    SetupForImage(true);
                                });
                            }
                            catch (Exception expp)
                            {
                            }
                            _disableProcessing = false;

                        });
                    }
                    else
                    {
                        // With no save pending, the detected face is outlined in red, 2 pixels
                        // thick, on the frame that is about to be displayed.
                        CvInvoke.Rectangle(_frame, faces[0], new Bgr(Color.Red).MCvScalar, 2, LineType.EightConnected,
                            0);
                    }
                }

                try
                {
                    // The bitmap conversion only tests whether the frame holds an image. The
                    // bitmap is disposed at once, and the frame itself is converted for display.
                    var imr = _frame.ToBitmap();
                    imr?.Dispose();

                    if (imr == null)
                    {
                        return;
                    }
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var ret = BitmapSourceConvert.ToBitmapSource(_frame);
                        CaptureImageView.Source = ret;
                    });
                }
                catch (Exception exc)
                {
                
                }
            }
        }

        private void ReleaseData()
        {
            if (_capture != null)
                _capture.Dispose();
        }

        /// <summary>
        /// Adds detected face rectangles to faces and adds none when the image cannot be turned
        /// into a bitmap. The CUDA classifier is used only for GPU matrix input on a CUDA-capable
        /// machine; otherwise the CPU cascade runs. Each call loads the classifier from
        /// faceFileName.
        /// </summary>
        public void Detect(IInputArray image, String faceFileName, List<Rectangle> faces)
        {
            var frameBitmap = (image as Mat)?.ToBitmap();
            frameBitmap?.Dispose();
            if (frameBitmap == null)
            {
                // The counter is checked before it is incremented, so the waiting message appears
                // on the 22nd null frame and then on every 21st null frame after that.
                if (_nullCount > 20)
                {
                    try
                    {
                        Dispatcher.Invoke(() => { TxtGuide.Content = "Waiting for camera..."; });
                    }
                    catch (Exception ins)
                    {
                    }
                    _nullCount = 0;
                }
                _nullCount++;

                return;
            }

            using (InputArray iaImage = image.GetInputArray())
            {
                if ((iaImage.Kind == InputArray.Type.CudaGpuMat) && CudaInvoke.HasCuda)
                {
                    using (var face = new CudaCascadeClassifier(faceFileName))
                    {
                        face.ScaleFactor = 1.1;
                        face.MinNeighbors = 10;
                        face.MinObjectSize = Size.Empty;
                        // The GPU path returns at most one face.
                        face.MaxNumObjects = 1;

                        using (var gpuImage = new CudaImage<Bgr, byte>(image))
                        using (var gpuGray = gpuImage.Convert<Gray, byte>())
                        using (var gpuFaces = new GpuMat())
                        {
                            face.DetectMultiScale(gpuGray, gpuFaces);
                            var faceRegion = face.Convert(gpuFaces);
                            faces.AddRange(faceRegion);
                            return;
                        }
                    }
                }

                using (var face = new CascadeClassifier(faceFileName))
                using (var ugray = new UMat())
                {
                    // Converts to grayscale and equalizes the histogram before detection.
                    // Detection then uses a scale step of 1.1, requires 10 neighbours, and ignores
                    // faces smaller than 20x20.
                    CvInvoke.CvtColor(image, ugray, ColorConversion.Bgr2Gray);
                    CvInvoke.EqualizeHist(ugray, ugray);
                    var faceRegion = face.DetectMultiScale(ugray, 1.1, 10, new Size(20, 20));
                    faces.AddRange(faceRegion);
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Manual shot: the next frame with exactly one face is saved, even for actions that
            // are not taken automatically.
            _saveFrame = true;
        }

    }
}
