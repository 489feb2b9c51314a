// Stand-in for OpenCvSharp 2.4 (OpenCvSharp, OpenCvSharp.CPlusPlus, OpenCvSharp.Extensions), which no
// registry serves: only the members that camera.utils.ImageHelp calls, each handing on to OpenCvSharp4.
extern alias cv4;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using OpenCvSharp.CPlusPlus;
using Cv = cv4::OpenCvSharp;

namespace OpenCvSharp
{
    public enum ColorConversion { BgraToBgr = 1, RgbToGray = 7 }
    public enum ContourRetrieval { External = 0, CComp = 2, Tree = 3 }
    public enum ContourChain { ApproxNone = 1, ApproxSimple = 2 }
    public enum LineType { Link8 = 8, AntiAlias = 16 }
    public enum ThresholdType { Binary = 0, Otsu = 8 }
    public enum StructuringElementShape { Rect = 0 }
    public enum BitDepth { U8 = 8 }

    /// <summary>An image that owns its pixel buffer, rows WidthStep bytes apart; as with cvCreateImage, each row starts on a 4-byte boundary.</summary>
    public class IplImage : IDisposable
    {
        internal Cv.Mat m;
        private Cv.Mat buffer;

        internal IplImage(Cv.Mat m) { this.m = m; }

        public IplImage(CPlusPlus.Size size, BitDepth depth, int channels)
        {
            buffer = new Cv.Mat(size.Height, (size.Width * channels + 3) & ~3, Cv.MatType.CV_8UC1);
            m = Cv.Mat.FromPixelData(size.Height, size.Width, Cv.MatType.CV_8UC(channels), buffer.Data, buffer.Step());
        }

        public IntPtr ImageData { get { return m.Data; } }
        public int WidthStep { get { return (int)m.Step(); } }
        public int Width { get { return m.Cols; } }
        public int Height { get { return m.Rows; } }
        public void ReleaseData() { m.Release(); buffer?.Release(); }
        public void Dispose() { ReleaseData(); }
    }
}

namespace OpenCvSharp.CPlusPlus
{
    public struct MatType
    {
        internal int value;
        public static readonly MatType CV_8UC1 = new MatType { value = 0 };
        public static readonly MatType CV_8UC3 = new MatType { value = 16 };
    }

    public struct Scalar
    {
        public double Val0, Val1, Val2, Val3;

        public Scalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            Val0 = v0; Val1 = v1; Val2 = v2; Val3 = v3;
        }

        internal Cv.Scalar Cv { get { return new Cv.Scalar(Val0, Val1, Val2, Val3); } }
    }

    public struct Point
    {
        public int X, Y;
        public Point(int x, int y) { X = x; Y = y; }
    }

    public struct Point2f
    {
        public float X, Y;
        public Point2f(float x, float y) { X = x; Y = y; }
    }

    public struct Size
    {
        public int Width, Height;
        public Size(int width, int height) { Width = width; Height = height; }
        internal Cv.Size Cv { get { return new Cv.Size(Width, Height); } }
    }

    public struct HierarchyIndex { }

    public class InputArray
    {
        internal Cv.InputArray a;

        public static implicit operator InputArray(double val) { return new InputArray { a = val }; }
    }

    public class MatExpr
    {
        internal Cv.MatExpr e;

        public static MatExpr operator -(MatExpr e, Mat m) { return new MatExpr { e = e.e - m.m }; }
        public static implicit operator Mat(MatExpr e) { return new Mat((Cv.Mat)e.e); }
    }

    public class Mat
    {
        internal Cv.Mat m;

        internal Mat(Cv.Mat m) { this.m = m; }
        public Mat() : this(new Cv.Mat()) { }
        public Mat(int rows, int cols, MatType type, Scalar s) : this(new Cv.Mat(rows, cols, type.value, s.Cv)) { }
        public Mat(IplImage img, bool copyData) : this(copyData ? img.m.Clone() : img.m) { }

        public int Rows { get { return m.Rows; } }
        public int Cols { get { return m.Cols; } }
        public Size Size() { return new Size(m.Cols, m.Rows); }
        public Mat[] Split() { return m.Split().Select(c => new Mat(c)).ToArray(); }
        public void Release() { m.Release(); }
        public IplImage ToIplImage(bool copyData)
        {
            if (!copyData) return new IplImage(m);
            IplImage img = new IplImage(Size(), BitDepth.U8, m.Channels());
            m.CopyTo(img.m);
            return img;
        }

        public static MatExpr operator *(double s, Mat a) { return new MatExpr { e = s * a.m }; }
    }

    public static class Cv2
    {
        static Point[] From(Cv.Point[] c) { return c.Select(p => new Point(p.X, p.Y)).ToArray(); }
        static Cv.Point[] To(Point[] c) { return c.Select(p => new Cv.Point(p.X, p.Y)).ToArray(); }

        public static void CvtColor(Mat src, Mat dst, ColorConversion code) { Cv.Cv2.CvtColor(src.m, dst.m, (Cv.ColorConversionCodes)code); }
        public static void Blur(Mat src, Mat dst, Size ksize) { Cv.Cv2.Blur(src.m, dst.m, ksize.Cv); }
        public static void Canny(Mat src, Mat edges, double threshold1, double threshold2) { Cv.Cv2.Canny(src.m, edges.m, threshold1, threshold2); }

        public static void FindContours(Mat image, out Point[][] contours, out HierarchyIndex[] hierarchy,
            ContourRetrieval mode, ContourChain method, Point? offset)
        {
            Cv.Point[][] found;
            Cv.HierarchyIndex[] index;
            Cv.Point? o = null;
            if (offset.HasValue) o = new Cv.Point(offset.Value.X, offset.Value.Y);
            Cv.Cv2.FindContours(image.m, out found, out index, (Cv.RetrievalModes)mode, (Cv.ContourApproximationModes)method, o);
            contours = found.Select(From).ToArray();
            // The hierarchy here only has the right length and its entries hold no links, unlike
            // OpenCvSharp, whose HierarchyIndex carries Next, Previous, Child and Parent.
            hierarchy = new HierarchyIndex[index.Length];
        }

        // Without a hierarchy OpenCV draws contour contourIdx alone, so only that one is handed on.
        public static void DrawContours(Mat image, Point[][] contours, int contourIdx, Scalar color, int thickness,
            LineType lineType, HierarchyIndex[] hierarchy, int maxLevel, Point? offset)
        {
            // The offset is dropped here, whereas OpenCvSharp shifts every drawn point by it;
            // maxLevel is ignored too.
            Cv.Cv2.DrawContours(image.m, new[] { To(contours[contourIdx]) }, 0, color.Cv, thickness, (Cv.LineTypes)lineType);
        }

        public static double Threshold(Mat src, Mat dst, double thresh, double maxval, ThresholdType type)
        {
            return Cv.Cv2.Threshold(src.m, dst.m, thresh, maxval, (Cv.ThresholdTypes)type);
        }

        public static Mat GetStructuringElement(StructuringElementShape shape, Size ksize)
        {
            return new Mat(Cv.Cv2.GetStructuringElement((Cv.MorphShapes)shape, ksize.Cv));
        }

        public static void Erode(Mat src, Mat dst, Mat element) { Cv.Cv2.Erode(src.m, dst.m, element.m); }
        public static void Dilate(Mat src, Mat dst, Mat element) { Cv.Cv2.Dilate(src.m, dst.m, element.m); }
        public static double ContourArea(Point[] contour, bool oriented) { return Cv.Cv2.ContourArea(To(contour), oriented); }
        public static void BitwiseNot(Mat src, Mat dst) { Cv.Cv2.BitwiseNot(src.m, dst.m); }
        public static void BitwiseOr(Mat src1, Mat src2, Mat dst) { Cv.Cv2.BitwiseOr(src1.m, src2.m, dst.m); }
        public static void ConvertScaleAbs(Mat src, Mat dst, double alpha, double beta) { Cv.Cv2.ConvertScaleAbs(src.m, dst.m, alpha, beta); }

        public static double PointPolygonTest(Point[] contour, Point2f pt, bool measureDist)
        {
            return Cv.Cv2.PointPolygonTest(To(contour), new Cv.Point2f(pt.X, pt.Y), measureDist);
        }

        public static Scalar Mean(Mat src, Mat mask)
        {
            Cv.Scalar s = Cv.Cv2.Mean(src.m, mask == null ? null : mask.m);
            return new Scalar(s.Val0, s.Val1, s.Val2, s.Val3);
        }

        public static void AddWeighted(Mat src1, double alpha, InputArray src2, double beta, double gamma, Mat dst)
        {
            Cv.Cv2.AddWeighted(src1.m, alpha, src2.a, beta, gamma, dst.m);
        }

        public static void Merge(Mat[] mv, Mat dst) { Cv.Cv2.Merge(mv.Select(c => c.m).ToArray(), dst.m); }
    }
}

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>A 24-bit bitmap gives three channels, a 32-bit one four, in BGR(A) order.</summary>
        public static Mat ToMat(Bitmap src)
        {
            int cn = Image.GetPixelFormatSize(src.PixelFormat) / 8;
            Mat dst = new Mat(new Cv.Mat(src.Height, src.Width, Cv.MatType.CV_8UC(cn)));
            Copy(src, dst, true);
            return dst;
        }

        public static Bitmap ToBitmap(Mat src)
        {
            Bitmap dst = new Bitmap(src.Cols, src.Rows, src.m.Channels() == 4 ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
            Copy(dst, src, false);
            return dst;
        }

        static unsafe void Copy(Bitmap bitmap, Mat mat, bool toMat)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                toMat ? ImageLockMode.ReadOnly : ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
            {
                int rowBytes = bitmap.Width * (Image.GetPixelFormatSize(bitmap.PixelFormat) / 8);
                for (int y = 0; y < bitmap.Height; y++)
                {
                    byte* row = (byte*)data.Scan0 + (long)y * data.Stride;
                    byte* matRow = (byte*)mat.m.Data + (long)y * mat.m.Step();
                    if (toMat) Buffer.MemoryCopy(row, matRow, rowBytes, rowBytes);
                    else Buffer.MemoryCopy(matRow, row, rowBytes, rowBytes);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
