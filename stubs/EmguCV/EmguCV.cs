// Compile-only stand-in for Emgu.CV (with Emgu.CV.Bitmap and Emgu.CV.Cuda; OpenCV for .NET, not served), holding
// only what the WPF head's FaceWindow (001) calls. There is no camera and no OpenCV here: opening a VideoCapture
// throws NotSupportedException (FaceWindow reports "Capture error"), as does every image operation; an empty Mat
// has no bitmap, and CUDA is never available.
using System;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public interface IInputArray
    {
        InputArray GetInputArray();
    }

    public interface IOutputArray : IInputArray
    {
    }

    public interface IInputOutputArray : IOutputArray
    {
    }

    public class InputArray : IDisposable
    {
        public enum Type
        {
            None,
            Mat,
            UMat,
            CudaGpuMat
        }

        public InputArray(Type kind)
        {
            Kind = kind;
        }

        public Type Kind { get; }

        public void Dispose()
        {
        }
    }

    internal static class StandIn
    {
        public static NotSupportedException NoOpenCv() => new NotSupportedException("OpenCV (Emgu.CV) is not available in this build.");
    }

    public class Mat : IInputOutputArray, IDisposable
    {
        public Mat()
        {
        }

        /// <summary>
        /// Throws here, whereas Emgu CV makes a Mat header over the given region of the source Mat.
        /// </summary>
        public Mat(Mat mat, Rectangle roi)
        {
            throw StandIn.NoOpenCv();
        }

        public int Width => 0;
        public int Height => 0;

        public InputArray GetInputArray() => new InputArray(InputArray.Type.Mat);

        public void Save(string fileName) => throw StandIn.NoOpenCv();

        /// <summary>An empty Mat has no bitmap.</summary>
        public Bitmap ToBitmap() => null;

        public void Dispose()
        {
        }
    }

    public class UMat : IInputOutputArray, IDisposable
    {
        public InputArray GetInputArray() => new InputArray(InputArray.Type.UMat);

        public void Dispose()
        {
        }
    }

    public class VideoCapture : IDisposable
    {
        /// <summary>
        /// Always throws, unlike Emgu CV, which opens the default camera.
        /// </summary>
        public VideoCapture()
        {
            throw new NotSupportedException("No camera: Emgu.CV is not available in this build.");
        }

        public event EventHandler ImageGrabbed
        {
            add { }
            remove { }
        }

        public bool FlipHorizontal { get; set; }
        public IntPtr Ptr => IntPtr.Zero;

        public void Start()
        {
        }

        public void Stop()
        {
        }

        /// <summary>
        /// Always returns false and leaves image untouched in this stub; Emgu CV copies the grabbed
        /// frame into image.
        /// </summary>
        public bool Retrieve(IOutputArray image, int channel = 0) => false;

        public void Dispose()
        {
        }
    }

    public class CascadeClassifier : IDisposable
    {
        public CascadeClassifier(string fileName)
        {
            throw StandIn.NoOpenCv();
        }

        public Rectangle[] DetectMultiScale(IInputArray image, double scaleFactor, int minNeighbors, Size minSize) => throw StandIn.NoOpenCv();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Every method here throws, unlike Emgu CV, which runs the OpenCV operation; UseOpenCL is only
    /// a stored flag here, where Emgu CV switches OpenCL use in OpenCV.
    /// </summary>
    public static class CvInvoke
    {
        public static bool UseOpenCL { get; set; }

        public static void Resize(IInputArray src, IOutputArray dst, Size dsize, double fx, double fy, Inter interpolation) => throw StandIn.NoOpenCv();

        public static void Rectangle(IInputOutputArray img, Rectangle rect, MCvScalar color, int thickness, LineType lineType, int shift) => throw StandIn.NoOpenCv();

        public static void CvtColor(IInputArray src, IOutputArray dst, ColorConversion code) => throw StandIn.NoOpenCv();

        public static void EqualizeHist(IInputArray src, IOutputArray dst) => throw StandIn.NoOpenCv();
    }
}

namespace Emgu.CV.CvEnum
{
    public enum Inter
    {
        Nearest,
        Linear
    }

    public enum LineType
    {
        Filled = -1,
        EightConnected = 8,
        FourConnected = 4,
        AntiAlias = 16
    }

    public enum ColorConversion
    {
        Bgr2Gray = 6
    }
}

namespace Emgu.CV.Structure
{
    public struct MCvScalar
    {
        public MCvScalar(double v0, double v1, double v2)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
        }

        public double V0 { get; }
        public double V1 { get; }
        public double V2 { get; }
    }

    public struct Bgr
    {
        public Bgr(Color color)
        {
            MCvScalar = new MCvScalar(color.B, color.G, color.R);
        }

        public MCvScalar MCvScalar { get; }
    }

    public struct Gray
    {
    }
}

namespace Emgu.CV.Cuda
{
    public static class CudaInvoke
    {
        /// <summary>
        /// Fixed false, unlike Emgu CV, which reports whether a CUDA device is present.
        /// </summary>
        public static bool HasCuda => false;
    }

    public class GpuMat : IInputOutputArray, IDisposable
    {
        public InputArray GetInputArray() => new InputArray(InputArray.Type.CudaGpuMat);

        public void Dispose()
        {
        }
    }

    public class CudaImage<TColor, TDepth> : GpuMat
    {
        public CudaImage(IInputArray image)
        {
            throw StandIn.NoOpenCv();
        }

        public CudaImage<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>() => throw StandIn.NoOpenCv();
    }

    public class CudaCascadeClassifier : IDisposable
    {
        public CudaCascadeClassifier(string fileName)
        {
            throw StandIn.NoOpenCv();
        }

        public double ScaleFactor { get; set; }
        public int MinNeighbors { get; set; }
        public Size MinObjectSize { get; set; }
        public int MaxNumObjects { get; set; }

        public void DetectMultiScale(IInputArray image, IOutputArray objects) => throw StandIn.NoOpenCv();

        public Rectangle[] Convert(IOutputArray objects) => throw StandIn.NoOpenCv();

        public void Dispose()
        {
        }
    }
}
