/*
 * Replaces the plain background of a photo with a new color and adjusts white balance, using
 * OpenCvSharp Mats plus raw-pointer loops over IplImage copies. The background methods share a
 * front end: they split the image into B, G and R, score each pixel by how strongly the named old
 * color dominates (or threshold the blue channel for "白色"), and binarize the score with Otsu. They
 * differ in the back end: replaceBackColor2 only strokes Canny edge contours, replaceBackColor and
 * replaceMatBackColor fill background contours flatly, and replaceMatBackColor2 to 5 build a mask
 * and alpha-blend src with a solid newColor image. autoWB applies gray-world channel gains, while
 * calTempRGB turns a color temperature into r, g, b values in 0..255 that suit adjustWB's
 * per-channel gains. The methods share no state, but several convert src in place, and
 * replaceMatBackColor2, 4 and 5 release the caller's src before returning.
 */
using System;
using System.Drawing;
using System.IO;
using OpenCvSharp;
using System.Drawing.Imaging;
using OpenCvSharp.CPlusPlus;
using OpenCvSharp.Extensions;
using Point = OpenCvSharp.CPlusPlus.Point;

namespace camera.utils
{
    /// <summary>
    /// Stateless static helpers; each method works only on its arguments.
    /// </summary>
    class ImageHelp
    {
        /// <summary>
        /// Draws outlines of edges rather than filling a region. The image is grayed and blurred,
        /// its Canny edges are traced as contours, and each contour is stroked one pixel wide in
        /// newColor on the converted source before being turned back into a Bitmap.
        /// </summary>
        public static Bitmap replaceBackColor2(Bitmap bitmap, String oldBackColor, Scalar newColor)
        {
            Mat srcImg = BitmapConverter.ToMat(bitmap);
            Mat grayImg = new Mat();
            Cv2.CvtColor(srcImg, grayImg, ColorConversion.RgbToGray);
            // The 3x3 box blur smooths pixel noise so Canny marks fewer spurious edges.
            Cv2.Blur(grayImg, grayImg, new OpenCvSharp.CPlusPlus.Size(3, 3));

            Mat edgeImg = new Mat();
            // Canny hysteresis: gradients above 200 become edges, those between 100 and 200
            // survive only when linked to a strong edge, and weaker ones are dropped.
            Cv2.Canny(grayImg, edgeImg, 100, 200);

            Point[][] contours;
            HierarchyIndex[] hierarchyIndexes;

            // Tree retrieval returns every contour, nested ones included; ApproxSimple stores only
            // the end points of straight horizontal, vertical and diagonal runs.
            Cv2.FindContours(edgeImg, out contours, out hierarchyIndexes, ContourRetrieval.Tree, ContourChain.ApproxSimple, new Point(0, 0));
            if (contours != null)
            {
                for (int i = 0; i < contours.Length; i++)
                {
                    // Thickness 1 strokes the outline only. With a null hierarchy OpenCV ignores
                    // maxLevel and draws just contour i, so the loop is what covers all contours.
                    Cv2.DrawContours(srcImg, contours, i, newColor, 1, LineType.Link8, null, Int32.MaxValue, null);
                }
            }
            return BitmapConverter.ToBitmap(srcImg);
        }

        /// <summary>
        /// 更换证件照背景 
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="oldBackColor"></param>
        /// <param name="newColor"></param>
        /// <returns></returns>
        public static Bitmap replaceBackColor(Bitmap bitmap, String oldBackColor, Scalar newColor)
        {
            // Fills every region of the old background color with newColor and returns the result
            // as a new Bitmap.
            Mat srcImg = BitmapConverter.ToMat(bitmap);
            Mat[] channelsImg = new Mat[3];
            // Drops the alpha channel in place; BgraToBgr expects a four-channel Mat from the
            // bitmap.
            Cv2.CvtColor(srcImg, srcImg, ColorConversion.BgraToBgr);

            // Split returns B, G and R as separate single-channel Mats, in that order.
            channelsImg = srcImg.Split();

            ///灰度化
            Mat grayImg = new Mat();
            // Background score is twice the target channel minus the other two, with 8-bit results
            // saturated to 0..255. For blue, pixel (150,60,40) in B,G,R scores 300-60-40 = 200,
            // neutral gray (100,100,100) scores 0, and red (40,60,200) scores 0. Any other string
            // leaves grayImg as the empty Mat created above.
            switch (oldBackColor)
            {
                case "红色":
                    grayImg = 2 * channelsImg[2] - channelsImg[0] - channelsImg[1];
                    break;
                case "绿色":
                    grayImg = 2 * channelsImg[1] - channelsImg[0] - channelsImg[2];
                    break;
                case "蓝色":
                    grayImg = 2 * channelsImg[0] - channelsImg[1] - channelsImg[2];
                    break;
            }
            channelsImg[0].Release();
            channelsImg[1].Release();
            channelsImg[2].Release();
            // With the Otsu flag the threshold argument 0 is ignored. Otsu picks the level that
            // best splits the score histogram into two groups; pixels above it become 255
            // (background) and the rest 0.
            Cv2.Threshold(grayImg, grayImg, 0, 255, ThresholdType.Otsu);


            // Erosion followed by dilation with the same 9x9 square is an opening. White specks
            // narrower than about 9 pixels vanish, while larger background areas return to roughly
            // their former outline.
            Cv2.Erode(grayImg, grayImg, Cv2.GetStructuringElement(StructuringElementShape.Rect, new OpenCvSharp.CPlusPlus.Size(9, 9)));
            Cv2.Dilate(grayImg, grayImg, Cv2.GetStructuringElement(StructuringElementShape.Rect, new OpenCvSharp.CPlusPlus.Size(9, 9)));

            Point[][] contours;
            HierarchyIndex[] hierarchyIndexes;
                
            // CComp arranges contours in two levels, outer borders and the holes inside them;
            // ApproxNone keeps every boundary pixel.
            Cv2.FindContours(grayImg, out contours, out hierarchyIndexes, ContourRetrieval.CComp, ContourChain.ApproxNone, null);
            if (contours != null && hierarchyIndexes != null)
            {
                for (int i = 0; i < contours.Length; i++)
                {
                    // Thickness -1 fills the contour's interior with newColor. Hole contours are
                    // in the list too and get filled, so islands enclosed by a background region
                    // are painted as well.
                    Cv2.DrawContours(srcImg, contours, i, newColor , -1, LineType.AntiAlias, null, Int32.MaxValue, null);
                }
            }
            // srcImg now has three channels, so the returned Bitmap carries no alpha.
            return BitmapConverter.ToBitmap(srcImg);
        }

        /// <summary>
        /// Uses the same score, Otsu and opening as replaceBackColor, but fills only the largest
        /// outer background region. The drawing goes into src itself, which is converted in place
        /// and returned as the same object.
        /// </summary>
        public static Mat replaceMatBackColor(Mat src, String oldBackColor, Scalar newColor, int backGrayValue)
        {
            Mat[] channelsImg = new Mat[3];
            Cv2.CvtColor(src, src, ColorConversion.BgraToBgr);

            channelsImg = src.Split();

            ///灰度化
            Mat grayImg = new Mat();
            switch (oldBackColor)
            {
                case "红色":
                    grayImg = 2 * channelsImg[2] - channelsImg[0] - channelsImg[1];
                    break;
                case "绿色":
                    grayImg = 2 * channelsImg[1] - channelsImg[0] - channelsImg[2];
                    break;
                case "蓝色":
                    grayImg = 2 * channelsImg[0] - channelsImg[1] - channelsImg[2];
                    break;
                // White has no dominant channel, so a plain binary threshold on the blue channel
                // is used. With backGrayValue 200, B = 230 gives 255 and B = 180 gives 0; Otsu
                // afterwards keeps this already binary image at 0/255.
                case "白色":
                    Cv2.Threshold(channelsImg[0], grayImg, backGrayValue, 255, ThresholdType.Binary);
                    break;
            }
            Cv2.Threshold(grayImg, grayImg, 0, 255, ThresholdType.Otsu);

            Cv2.Erode(grayImg, grayImg, Cv2.GetStructuringElement(StructuringElementShape.Rect, new OpenCvSharp.CPlusPlus.Size(9, 9)));
            Cv2.Dilate(grayImg, grayImg, Cv2.GetStructuringElement(StructuringElementShape.Rect, new OpenCvSharp.CPlusPlus.Size(9, 9)));
            Point[][] contours;
            HierarchyIndex[] hierarchyIndexes;

            // External keeps only outermost contours, so holes inside the background are not
            // listed.
            Cv2.FindContours(grayImg, out contours, out hierarchyIndexes, ContourRetrieval.External, ContourChain.ApproxNone, null);


            if (contours != null && hierarchyIndexes != null && contours.Length != 0)
            {
                // Picks the contour with the largest enclosed area. index starts at 0, so if every
                // area is 0 the first contour is used; with oriented false the area is already
                // non-negative, so Math.Abs changes nothing.
                double maxArea = 0;
                int index = 0;
                for (int i = 0; i < contours.Length; i++)
                {
                    double area = Math.Abs(Cv2.ContourArea(contours[i],false));
                    if (area > maxArea)
                    {
                        maxArea = area;
                        index = i;
                    }
                }
                // Fills only the chosen region with newColor, directly on src.
                Cv2.DrawContours(src, contours, index, newColor, -1, LineType.AntiAlias, null, Int32.MaxValue, null);
            }
            channelsImg[0]?.Release();
            channelsImg[1]?.Release();
            channelsImg[2]?.Release();
            return src;
        }

        /// <summary>
        /// Replaces the background by alpha blending instead of flat filling. The raw score gives
        /// soft edges, a morphologically grown Otsu mask decides where blending is allowed, and a
        /// pointer loop mixes src with a solid newColor image. Returns a new Mat, or null if an
        /// exception occurs before the result is copied out; in both cases the finally block
        /// releases src, so the caller must not use it afterwards.
        /// </summary>
        public static Mat replaceMatBackColor2(Mat src, String oldBackColor, Scalar newColor, int backGrayValue)
        {
            // Every disposable starts as null so the finally block can release whatever was
            // created before a failure.
            IplImage imgSrc = null;
            IplImage imgColor = null;
            IplImage mask = null;
            IplImage imgOut = null;
            Mat[] channelsImg = new Mat[3];
            Mat grayImg = null;
            Mat grayImg2 = null;
            Mat colorImg = null;
            Mat returnImg = null;
            try
            {
                Cv2.CvtColor(src, src, ColorConversion.BgraToBgr);

                channelsImg = src.Split();

                ///灰度化
                grayImg = new Mat();
                switch (oldBackColor)
                {
                    case "红色":
                        grayImg = 2 * channelsImg[2] - channelsImg[0] - channelsImg[1];
                        break;
                    case "绿色":
                        grayImg = 2 * channelsImg[1] - channelsImg[0] - channelsImg[2];
                        break;
                    case "蓝色":
                        grayImg = 2 * channelsImg[0] - channelsImg[1] - channelsImg[2];
                        break;
                    case "白色":
                        Cv2.Threshold(channelsImg[0], grayImg, backGrayValue, 255, ThresholdType.Binary);
                        break;
                }
                grayImg2 = new Mat();
                Cv2.Threshold(grayImg, grayImg2, 0, 255, ThresholdType.Otsu);

                // Erode by 15x15, then dilate by 25x25. For a large region the edge moves in about
                // 7 pixels and then out about 12, a net growth of roughly 5 pixels, so the binary
                // background mask reaches slightly into the subject's border.
                Cv2.Erode(grayImg2, grayImg2, Cv2.GetStructuringElement(StructuringElementShape.Rect, new OpenCvSharp.CPlusPlus.Size(15, 15)));
                Cv2.Dilate(grayImg2, grayImg2, Cv2.GetStructuringElement(StructuringElementShape.Rect, new OpenCvSharp.CPlusPlus.Size(25, 25)));


                // After both inversions, grayImg2 is 255 on the subject and 0 on the grown
                // background, while grayImg is 255 minus the score. OR gives 255 wherever grayImg2
                // is 255, and 255 minus the score inside the grown background (0 OR x is x), so
                // only that area is blended.
                Cv2.BitwiseNot(grayImg2, grayImg2);
                Cv2.BitwiseNot(grayImg, grayImg);
                Cv2.BitwiseOr(grayImg, grayImg2, grayImg);

                // Full-size BGR image filled with newColor; its components are written to channels
                // in order, so newColor must be given as B, G, R.
                colorImg = new Mat(src.Rows, src.Cols, MatType.CV_8UC3, newColor);


                // The IplImage copies expose raw byte pointers and row strides (WidthStep) for the
                // loop.
                imgSrc = src.ToIplImage(true);
                imgColor = colorImg.ToIplImage(true);
                mask = grayImg.ToIplImage(true);

                // The loop indexes src and color with imgOut.WidthStep, relying on these
                // equal-size 3-channel 8-bit images sharing one row stride.
                imgOut = new IplImage(src.Size(), BitDepth.U8, 3);


                unsafe
                {
                    byte* srcPtr = (byte*)imgSrc.ImageData.ToPointer();
                    byte* outPtr = (byte*)imgOut.ImageData.ToPointer();
                    byte* maskPtr = (byte*)mask.ImageData.ToPointer();
                    byte* colorPtr = (byte*)imgColor.ImageData.ToPointer();

                    int y, x, pos;
                    float ratio;

                    for (y = 0; y < imgOut.Height; y++)
                    {
                        for (x = 0; x < imgOut.Width; x++)
                        {
                            // The mask has one byte per pixel. ratio is the mask value scaled to
                            // 0..1, the share of the source pixel kept.
                            pos = (mask.WidthStep * y) + (x);
                            ratio = (float)(maskPtr[pos]) / 255;

                            pos = imgOut.WidthStep * y + x * 3;
                            // out = color*(1-ratio) + src*ratio, truncated. With mask 55 (score
                            // 200), ratio is about 0.216, so color channel 255 and source 100 give
                            // 200.0 + 21.6 = 221. Mask 255 copies the source; mask 0 gives pure
                            // newColor.
                            outPtr[pos] = (byte)(colorPtr[pos] * (1 - ratio) + srcPtr[pos] * ratio);
                            outPtr[pos + 1] = (byte)(colorPtr[pos + 1] * (1 - ratio) + srcPtr[pos + 1] * ratio);
                            outPtr[pos + 2] = (byte)(colorPtr[pos + 2] * (1 - ratio) + srcPtr[pos + 2] * ratio);
                        }
                    }
                    // Copies the result out of imgOut, whose buffer is freed in finally.
                    returnImg = new Mat(imgOut, true);
                    colorPtr = null;
                    outPtr = null;
                    maskPtr = null;
                    srcPtr = null;
                }
                return returnImg;
            }
            catch (Exception exception)
            {
                // The exception is only written to the console; the caller sees a null result.
                Console.WriteLine(exception.Message);
                return returnImg;
            }
            finally
            {
                imgSrc?.ReleaseData();
                imgColor?.ReleaseData();
                mask?.ReleaseData();
                imgOut?.ReleaseData();

                grayImg2?.Release();
                grayImg?.Release();
                colorImg?.Release();

                channelsImg[0]?.Release();
                channelsImg[1]?.Release();
                channelsImg[2]?.Release();

                // Releases the caller's Mat, so src is unusable after this method even on success.
                src?.Release();


                imgSrc = null;
                imgColor = null;
                mask = null;
                imgOut = null;

                grayImg2 = null;
                grayImg = null;
                colorImg = null;

                channelsImg[0] = null;
                channelsImg[1] = null;
                channelsImg[2] = null;

                src = null;

            }
        }

        public static Mat replaceMatBackColor3(Mat src, String oldBackColor, Scalar newColor, int backGrayValue)
        {
            Mat[] channelsImg = new Mat[3];
            Cv2.CvtColor(src, src, ColorConversion.BgraToBgr);

            channelsImg = src.Split();

            Mat grayImg = new Mat();
            switch (oldBackColor)
            {
                case "红色":
                    grayImg = 2 * channelsImg[2] - channelsImg[0] - channelsImg[1];
                    break;
                case "绿色":
                    grayImg = 2 * channelsImg[1] - channelsImg[0] - channelsImg[2];
                    break;
                case "蓝色":
                    grayImg = 2 * channelsImg[0] - channelsImg[1] - channelsImg[2];
                    break;
                case "白色":
                    Cv2.Threshold(channelsImg[0], grayImg, backGrayValue, 255, ThresholdType.Binary);
                    break;
            }
            Mat grayImg2 = new Mat();
            // Here the Otsu result only serves to find the contour; the raw score in grayImg
            // remains the blend mask.
            Cv2.Threshold(grayImg, grayImg2, 0, 255, ThresholdType.Otsu);

            Cv2.Erode(grayImg2, grayImg2, Cv2.GetStructuringElement(StructuringElementShape.Rect, new OpenCvSharp.CPlusPlus.Size(9, 9)));
            Cv2.Dilate(grayImg2, grayImg2, Cv2.GetStructuringElement(StructuringElementShape.Rect, new OpenCvSharp.CPlusPlus.Size(9, 9)));
            Point[][] contours;
            HierarchyIndex[] hierarchyIndexes;
            // index stays 0 when no contour is found; the pixel loop checks the contour list
            // before using it.
            int index = 0;
            Cv2.FindContours(grayImg2, out contours, out hierarchyIndexes, ContourRetrieval.External, ContourChain.ApproxNone, null);
            if (contours != null && hierarchyIndexes != null && contours.Length != 0)
            {
                double maxArea = 0;
                for (int i = 0; i < contours.Length; i++)
                {
                    double area = Math.Abs(Cv2.ContourArea(contours[i],false));
                    if (area > maxArea)
                    {
                        maxArea = area;
                        index = i;
                    }
                }
            }
            // Computes score*2 + 1.5, saturated to 0..255. A score of 60 becomes about 121, and
            // any score of 127 or more reaches 255, so mid scores already give full coverage.
            Cv2.ConvertScaleAbs(grayImg, grayImg, 2, 1.5);
            Mat colorImg = new Mat(src.Rows, src.Cols, MatType.CV_8UC3, newColor);

            // The using blocks dispose the four IplImages when the loop ends, including on an
            // exception.
            using (IplImage imgSrc = src.ToIplImage(true))
            using (IplImage imgColor = colorImg.ToIplImage(true))
            using (IplImage mask = grayImg.ToIplImage(true))
            using (IplImage imgOut = new IplImage(src.Size(), BitDepth.U8, 3))
            unsafe
            {
                byte* srcPtr = (byte*)imgSrc.ImageData.ToPointer();
                byte* outPtr = (byte*)imgOut.ImageData.ToPointer();
                byte* maskPtr = (byte*)mask.ImageData.ToPointer();
                byte* colorPtr = (byte*)imgColor.ImageData.ToPointer();

                int y, x, pos;
                float ratio;

                for (y = 0; y < imgOut.Height; y++)
                {
                    for (x = 0; x < imgOut.Width; x++)
                    {
                        // Only pixels inside or on the largest background contour are blended; all
                        // others copy the source. The test runs once per pixel, so its cost grows
                        // with both image size and contour length. If no contour was found, every
                        // pixel copies the source.
                        if (contours != null && contours.Length != 0 && Cv2.PointPolygonTest(contours[index], new Point2f(x, y), false) != -1)
                        {
                            pos = (mask.WidthStep * y) + (x);
                            ratio = (float)(maskPtr[pos]) / 255;

                            pos = imgOut.WidthStep * y + x * 3;
                            // The reverse of the other variants: ratio is the share of the new
                            // color, so a high score (strong background) takes more of newColor.
                            outPtr[pos] = (byte)(srcPtr[pos] * (1 - ratio) + colorPtr[pos] * ratio);
                            outPtr[pos + 1] = (byte)(srcPtr[pos + 1] * (1 - ratio) + colorPtr[pos + 1] * ratio);
                            outPtr[pos + 2] = (byte)(srcPtr[pos + 2] * (1 - ratio) + colorPtr[pos + 2] * ratio);
                        }
                        else
                        {
                            pos = imgOut.WidthStep * y + x * 3;
                            outPtr[pos] = srcPtr[pos];
                            outPtr[pos + 1] = srcPtr[pos + 1];
                            outPtr[pos + 2] = srcPtr[pos + 2];
                        }
                    }
                }
                // src now refers to a new Mat copied from imgOut. The caller's Mat is not released
                // here; it was only converted in place.
                src = new Mat(imgOut, true);
                grayImg.Release();
                grayImg2.Release();
                grayImg2 = null;
                grayImg = null;
            }
            return src;
        }

        /// <summary>
        /// Like replaceMatBackColor2, but without the BGRA conversion, so src must already be
        /// three-channel BGR. The blend region is the largest external Otsu contour instead of a
        /// morphologically grown mask. Returns a new Mat, or null on an exception; src is released
        /// in finally either way.
        /// </summary>
        public static Mat replaceMatBackColor4(Mat src, String oldBackColor, Scalar newColor, int backGrayValue)
        {
            IplImage imgSrc = null;
            IplImage imgColor = null;
            IplImage mask = null;
            IplImage imgOut = null;
            Mat[] channelsImg = new Mat[3];
            Mat grayImg = null;
            Mat grayImg2 = null;
            Mat colorImg = null;
            Mat returnImg = null;
            try
            {
                channelsImg = src.Split();

                ///灰度化
                grayImg = new Mat();
                switch (oldBackColor)
                {
                    case "红色":
                        grayImg = 2 * channelsImg[2] - channelsImg[0] - channelsImg[1];
                        break;
                    case "绿色":
                        grayImg = 2 * channelsImg[1] - channelsImg[0] - channelsImg[2];
                        break;
                    case "蓝色":
                        grayImg = 2 * channelsImg[0] - channelsImg[1] - channelsImg[2];
                        break;
                    case "白色":
                        Cv2.Threshold(channelsImg[0], grayImg, backGrayValue, 255, ThresholdType.Binary);
                        break;
                }
                grayImg2 = new Mat();
                Cv2.Threshold(grayImg, grayImg2, 0, 255, ThresholdType.Otsu);


                //=============================通过轮廓签名后，确定前景掩模位置================================
                Point[][] contours;
                HierarchyIndex[] hierarchyIndexes;
                int index = 0;
                // No opening is done first, so small specks in the Otsu mask become separate
                // contours, but only the largest one is kept.
                Cv2.FindContours(grayImg2, out contours, out hierarchyIndexes, ContourRetrieval.External, ContourChain.ApproxNone, null);
                if (contours != null && hierarchyIndexes != null && contours.Length != 0)
                {
                    double maxArea = 0;
                    for (int i = 0; i < contours.Length; i++)
                    {
                        double area = Math.Abs(Cv2.ContourArea(contours[i], false));
                        if (area > maxArea)
                        {
                            maxArea = area;
                            index = i;
                        }
                    }
                }
                grayImg2.Release();
                // Canvas of 255 (keep source) on which the chosen region is filled with 0.
                grayImg2 = new Mat(src.Rows, src.Cols, MatType.CV_8UC1, new Scalar(255));
                if (contours != null && hierarchyIndexes != null && contours.Length != 0)
                {
                    Cv2.DrawContours(grayImg2, contours, index, new Scalar(0), -1, LineType.AntiAlias, null, Int32.MaxValue, null);
                    // Eroding shrinks the 255 part, so the 0-filled region grows by about 3 pixels
                    // on each side with the 7x7 square and covers the subject's border. If no
                    // contour exists, the canvas stays all 255 and the output equals the source.
                    Cv2.Erode(grayImg2, grayImg2, Cv2.GetStructuringElement(StructuringElementShape.Rect, new OpenCvSharp.CPlusPlus.Size(7, 7)));
                }

                // Same combination as replaceMatBackColor2: 255 outside the chosen region, 255
                // minus the score inside it.
                Cv2.BitwiseNot(grayImg, grayImg);
                Cv2.BitwiseOr(grayImg, grayImg2, grayImg);
                //=============================通过轮廓签名后，确定前景掩模位置================================


                colorImg = new Mat(src.Rows, src.Cols, MatType.CV_8UC3, newColor);


                imgSrc = src.ToIplImage(true);
                imgColor = colorImg.ToIplImage(true);
                mask = grayImg.ToIplImage(true);

                imgOut = new IplImage(src.Size(), BitDepth.U8, 3);


                unsafe
                {
                    byte* srcPtr = (byte*)imgSrc.ImageData.ToPointer();
                    byte* outPtr = (byte*)imgOut.ImageData.ToPointer();
                    byte* maskPtr = (byte*)mask.ImageData.ToPointer();
                    byte* colorPtr = (byte*)imgColor.ImageData.ToPointer();

                    int y, x, pos;
                    float ratio;

                    for (y = 0; y < imgOut.Height; y++)
                    {
                        for (x = 0; x < imgOut.Width; x++)
                        {
                            pos = (mask.WidthStep * y) + (x);
                            ratio = (float)(maskPtr[pos]) / 255;

                            pos = imgOut.WidthStep * y + x * 3;
                            outPtr[pos] = (byte)(colorPtr[pos] * (1 - ratio) + srcPtr[pos] * ratio);
                            outPtr[pos + 1] = (byte)(colorPtr[pos + 1] * (1 - ratio) + srcPtr[pos + 1] * ratio);
                            outPtr[pos + 2] = (byte)(colorPtr[pos + 2] * (1 - ratio) + srcPtr[pos + 2] * ratio);
                        }
                    }
                    returnImg = new Mat(imgOut, true);
                    colorPtr = null;
                    outPtr = null;
                    maskPtr = null;
                    srcPtr = null;
                }
                return returnImg;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                return returnImg;
            }
            finally
            {
                imgSrc?.ReleaseData();
                imgColor?.ReleaseData();
                mask?.ReleaseData();
                imgOut?.ReleaseData();

                grayImg2?.Release();
                grayImg?.Release();
                colorImg?.Release();

                channelsImg[0]?.Release();
                channelsImg[1]?.Release();
                channelsImg[2]?.Release();

                src?.Release();


                imgSrc = null;
                imgColor = null;
                mask = null;
                imgOut = null;

                grayImg2 = null;
                grayImg = null;
                colorImg = null;

                channelsImg[0] = null;
                channelsImg[1] = null;
                channelsImg[2] = null;

                src = null;

            }
        }

        /// <summary>
        /// Builds the same mask as replaceMatBackColor4, plus a tone change on the subject before
        /// blending. Every pixel outside the background region is scaled by the cumulative share of
        /// such pixels at or below its gray level. The scaling writes into the imgSrc copy, and the
        /// blend then reads from that copy. Returns a new Mat, or null on an exception; src is
        /// converted in place and released in finally.
        /// </summary>
        public static Mat replaceMatBackColor5(Mat src, String oldBackColor, Scalar newColor, int backGrayValue)
        {
            IplImage imgSrc = null;
            IplImage imgColor = null;
            IplImage mask = null;
            IplImage filterImgTmp = null;
            IplImage imgOut = null;
            Mat[] channelsImg = new Mat[3];
            Mat grayImg = null;
            Mat threshImg = null;
            Mat colorImg = null;
            Mat returnImg = null;
            try
            {
                Cv2.CvtColor(src, src, ColorConversion.BgraToBgr);

                channelsImg = src.Split();

                // threshImg holds the raw score; grayImg holds the Otsu mask and then the region
                // canvas.
                threshImg = new Mat();
                switch (oldBackColor)
                {
                    case "红色":
                        threshImg = 2 * channelsImg[2] - channelsImg[0] - channelsImg[1];
                        break;
                    case "绿色":
                        threshImg = 2 * channelsImg[1] - channelsImg[0] - channelsImg[2];
                        break;
                    case "蓝色":
                        threshImg = 2 * channelsImg[0] - channelsImg[1] - channelsImg[2];
                        break;
                    case "白色":
                        Cv2.Threshold(channelsImg[0], threshImg, backGrayValue, 255, ThresholdType.Binary);
                        break;
                }

                grayImg = new Mat();
                Cv2.Threshold(threshImg, grayImg, 0, 255, ThresholdType.Otsu);


                //=============================通过轮廓签名后，确定前景掩模位置================================
                Point[][] contours;
                HierarchyIndex[] hierarchyIndexes;
                int index = 0;
                Cv2.FindContours(grayImg, out contours, out hierarchyIndexes, ContourRetrieval.External, ContourChain.ApproxNone, null);
                //过滤独立轮廓
                grayImg.Release();
                // After the fill and erosion below, this canvas is 0 on the grown background and
                // 255 elsewhere, and it also serves as the filter for the tone pass.
                grayImg = new Mat(src.Rows, src.Cols, MatType.CV_8UC1, new Scalar(255));
                if (contours != null && hierarchyIndexes != null && contours.Length != 0)
                {
                    double maxArea = 0;
                    for (int i = 0; i < contours.Length; i++)
                    {
                        double area = Math.Abs(Cv2.ContourArea(contours[i], false));
                        if (area > maxArea)
                        {
                            maxArea = area;
                            index = i;
                        }
                    }
                    Cv2.DrawContours(grayImg, contours, index, new Scalar(0), -1, LineType.AntiAlias, null, Int32.MaxValue, null);
                    Cv2.Erode(grayImg, grayImg, Cv2.GetStructuringElement(StructuringElementShape.Rect, new OpenCvSharp.CPlusPlus.Size(7, 7)));
                }
                //过滤轮廓取反、过滤前景区
                Cv2.BitwiseNot(threshImg, threshImg);
                Cv2.BitwiseOr(threshImg, grayImg, threshImg);
                //=====================================================================================

                colorImg = new Mat(src.Rows, src.Cols, MatType.CV_8UC3, newColor);
                imgSrc = src.ToIplImage(true);
                imgColor = colorImg.ToIplImage(true);
                mask = threshImg.ToIplImage(true);

                //=====================================亮度调整===============================
                imgOut = new IplImage(src.Size(), BitDepth.U8, 3);

                unsafe
                {
                    // nonzero in this copy of the canvas marks a subject pixel.
                    filterImgTmp = grayImg.ToIplImage(true);
                    byte* filterImgPtr = (byte*)filterImgTmp.ImageData.ToPointer();
                    byte* srcPtr = (byte*)imgSrc.ImageData.ToPointer();
                    int posOut;
                    //RGB值 灰度化值 G=((R*15 + G*75 + B*38) >> 7);
                    int minGray = 100, maxGray = 100;

                    // Dimensions come from the filter image, which matches src in size; positions
                    // in the 3-channel data still use imgOut.WidthStep.
                    int width = filterImgTmp.Width;
                    int height = filterImgTmp.Height;
                    int pixelCount = width * height;

                    // Counts subject pixels by gray level; the luma formula keeps gray within the
                    // 256 bins.
                    int[] histogram = new int[256];

                    //找出RGB值的最大值和最小值
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            posOut = imgOut.WidthStep * y + x * 3;
                            // Integer luma weights that sum to 128, so >>7 divides by 128 and
                            // keeps gray within 0..255; e.g. (100,100,100) gives 12800>>7 = 100.
                            // The weights apply to bytes in B,G,R order.
                            int gray = ((srcPtr[posOut] * 15 + srcPtr[posOut + 1] * 75 + srcPtr[posOut + 2] * 38) >> 7);
                            // The filter mask is single-channel, so its row offset uses its own
                            // WidthStep and one byte per pixel.
                            if (filterImgPtr[filterImgTmp.WidthStep * y + x] > 0)
                            {
                                histogram[gray]++;
                                if (gray > maxGray)
                                {
                                    maxGray = gray;
                                }
                                else if (gray > 0 && gray < minGray)
                                {
                                    minGray = gray;
                                }
                            }
                        }
                    }

                    //RGB调整
                    float[] hisPercent = new float[256];
                    // hisPercent is a running sum from level 1; level 0 stays 0, so pure-black
                    // pixels map to 0. pixelCount covers the whole image, background included, so
                    // the sum ends at the share of subject pixels rather than 1. If 40% of the
                    // image is subject, hisPercent[255] is 0.4, and a pixel at the subject's
                    // median level gets about 0.2.
                    for (int i = 1; i < 256; i++)
                    {
                        if (i == 1)
                        {
                            hisPercent[i] = 1f * histogram[i] / pixelCount;
                        }
                        else
                        {
                            hisPercent[i] = hisPercent[i - 1] + 1f * histogram[i] / pixelCount;
                        }
                    }
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            posOut = imgOut.WidthStep * y + x * 3;
                            if (filterImgPtr[filterImgTmp.WidthStep * y + x] > 0)
                            {
                                int gray = ((srcPtr[posOut] * 15 + srcPtr[posOut + 1] * 75 + srcPtr[posOut + 2] * 38) >> 7);
                                // The factor is at most 1, so subject pixels only get darker or
                                // stay the same; a factor of 0.2 turns 200 into 40. Writing
                                // through srcPtr changes imgSrc, which the blend below reads.
                                srcPtr[posOut] = (byte)(hisPercent[gray] * srcPtr[posOut]);
                                srcPtr[posOut + 1] = (byte)(hisPercent[gray] * srcPtr[posOut + 1]);
                                srcPtr[posOut + 2] = (byte)(hisPercent[gray] * srcPtr[posOut + 2]);
                            }
                        }
                    }
                    filterImgPtr = null;
                    srcPtr = null;
                }
                //======================================合成背景================================



                unsafe
                {
                    byte* srcPtr = (byte*)imgSrc.ImageData.ToPointer();
                    byte* outPtr = (byte*)imgOut.ImageData.ToPointer();
                    byte* maskPtr = (byte*)mask.ImageData.ToPointer();
                    byte* colorPtr = (byte*)imgColor.ImageData.ToPointer();

                    int y, x, pos;
                    float ratio;

                    for (y = 0; y < imgOut.Height; y++)
                    {
                        for (x = 0; x < imgOut.Width; x++)
                        {
                            // Same blend as replaceMatBackColor2: mask 255 keeps the tone-adjusted
                            // source, and mask 0 gives newColor.
                            pos = mask.WidthStep * y + x;
                            ratio = (float)(maskPtr[pos]) / 255;
                            pos = imgOut.WidthStep * y + x * 3;
                            outPtr[pos] = (byte)(colorPtr[pos] * (1 - ratio) + srcPtr[pos] * ratio);
                            outPtr[pos + 1] = (byte)(colorPtr[pos + 1] * (1 - ratio) + srcPtr[pos + 1] * ratio);
                            outPtr[pos + 2] = (byte)(colorPtr[pos + 2] * (1 - ratio) + srcPtr[pos + 2] * ratio);
                        }
                    }
                    returnImg = new Mat(imgOut, true);
                    colorPtr = null;
                    outPtr = null;
                    maskPtr = null;
                    srcPtr = null;
                }
                return returnImg;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                return returnImg;
            }
            finally
            {
                imgSrc?.ReleaseData();
                imgColor?.ReleaseData();
                mask?.ReleaseData();
                filterImgTmp?.ReleaseData();
                imgOut?.ReleaseData();

                threshImg?.Release();
                grayImg?.Release();
                colorImg?.Release();

                channelsImg[0]?.Release();
                channelsImg[1]?.Release();
                channelsImg[2]?.Release();

                // As in replaceMatBackColor2, the caller's src is released here even on success.
                src?.Release();

                imgSrc = null;
                imgColor = null;
                mask = null;
                imgOut = null;

                threshImg = null;
                grayImg = null;
                colorImg = null;

                channelsImg[0] = null;
                channelsImg[1] = null;
                channelsImg[2] = null;

                src = null;

            }
        }

        /// <summary>
        /// 自动白平衡
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public static Mat autoWB(Mat src)
        {
            // Gray-world white balance scales each channel so its mean moves to the average of the
            // three channel means. src is converted in place, overwritten by the merge and
            // returned as the same object.
            Cv2.CvtColor(src, src, ColorConversion.BgraToBgr);

            Mat[] rgb = src.Split();


            double b = 0;
            double g = 0;
            double r = 0;

            // Split yields the channels in B, G, R order.
            b = Cv2.Mean(rgb[0], null).Val0;
            g = Cv2.Mean(rgb[1], null).Val0;
            r = Cv2.Mean(rgb[2], null).Val0;
            double bgr = (b + g + r) / 3;


            // With means b=100, g=120 and r=140, the average is 120 and the gains are 1.2, 1.0 and
            // about 0.857.
            double kb = bgr / b;
            double kg = bgr / g;
            double kr = bgr / r;

            // With beta 0 the second input contributes nothing, so each channel becomes
            // channel*gain, saturated to 0..255 and written back into itself.
            Cv2.AddWeighted(rgb[0], kb, 0d, 0, 0d, rgb[0]);
            Cv2.AddWeighted(rgb[1], kg, 0d, 0, 0d, rgb[1]);
            Cv2.AddWeighted(rgb[2], kr, 0d, 0, 0d, rgb[2]);
            Cv2.Merge(rgb, src);
            return src;
        }

        /// <summary>
        /// 由色温转换为RGB
        /// </summary>
        /// <param name="temp"></param>
        /// <param name="r"></param>
        /// <param name="g"></param>
        /// <param name="b"></param>
        public static void calTempRGB(int temp, ref double r, ref double g, ref double b)
        {

            // Integer division works in hundreds of kelvin, so 6500 and 6599 both give 65, and any
            // value below 100 gives 0.
            temp = temp / 100;
            // Blue is 255 from 6600 upward and 0 up to 1999; otherwise it follows a log curve
            // clamped to 0..255. For 5000, temp is 50, giving 138.5177*ln(40) - 305.0448 ≈ 205.9.
            if (temp >= 66)
            {
                b = 255;
            }
            else
            {
                if (temp <= 19)
                {
                    b = 0;
                }
                else
                {
                    b = temp - 10;
                    b = 138.5177312231 * Math.Log(b) - 305.0447927307;
                    if (b > 255)
                    {
                        b = 255;
                    }
                    else if (b < 0)
                    {
                        b = 0;
                    }
                }
            }


            // Green uses a log curve up to 6600 and a power curve above it, both clamped. 5000
            // gives 99.4708*ln(50) - 161.1196 ≈ 228.0, and 10000 gives 288.1222*40^-0.0755 ≈
            // 218.1. A temp below 100 makes ln(0) negative infinity, which the clamp turns into 0.
            if (temp <= 66)
            {
                g = temp;
                g = 99.4708025861 * Math.Log(g) - 161.1195681661;
                if (g > 255)
                {
                    g = 255;
                }
                else if (g < 0)
                {
                    g = 0;
                }

            }
            else
            {
                g = temp - 60;
                g = 288.1221695283 * Math.Pow(g, -0.0755148492);
                if (g > 255)
                {
                    g = 255;
                }
                else if (g < 0)
                {
                    g = 0;
                }
            }

            // Red is 255 up to 6600; above that, 10000 gives 329.6987*40^-0.1332 ≈ 201.7. So 5000
            // yields roughly (255, 228.0, 205.9) and 10000 roughly (201.7, 218.1, 255) as r, g, b.
            if (temp <= 66)
            {
                r = 255;
                return;
            }
            else
            {
                r = temp - 60;
                r = 329.698727446 * Math.Pow(r, -0.1332047592);
                if (r > 255)
                {
                    r = 255;
                    return;
                }
                else if (r < 0)
                {
                    r = 0;
                    return;
                }
            }
        }

        /// <summary>
        /// Multiplies each channel of a copy of src by its gain/255. Gains in 0..255, as calTempRGB
        /// produces, only attenuate: gain 255 keeps a channel and gain 204 scales it to 80%. The
        /// caller's Mat is left as is, and a new Mat is returned.
        /// </summary>
        public static Mat adjustWB(Mat src, double r, double g, double b)
        {
            IplImage imgSrc = src.ToIplImage(true);
            // imgOut only supplies the height, width and row stride for the loop; no pixels are
            // written to it, and its stride is used to index imgSrc.
            IplImage imgOut = new IplImage(src.Size(), BitDepth.U8, 3);
            unsafe
            {

                byte* srcPtr = (byte*)imgSrc.ImageData.ToPointer();
                byte* outPtr = (byte*)imgOut.ImageData.ToPointer();

                int y, x, pos;

                for (y = 0; y < imgOut.Height; y++)
                {
                    for (x = 0; x < imgOut.Width; x++)
                    {
                        pos = imgOut.WidthStep * y + x * 3;
                        // A white pixel with the 5000 K gains becomes B = 255*205.9/255, truncated
                        // to 205, then G 228 and R 255.
                        srcPtr[pos] = (byte)(srcPtr[pos] * b / 255);
                        srcPtr[pos + 1] = (byte)(srcPtr[pos + 1] * g / 255);
                        srcPtr[pos + 2] = (byte)(srcPtr[pos + 2] * r / 255);
                    }
                }
                // Copies the scaled pixels before imgSrc's buffer is freed.
                src = new Mat(imgSrc, true);
                imgSrc.ReleaseData();
                imgOut.ReleaseData();
                srcPtr = null;
                outPtr = null;
            }
            return src;
        }

        /// <summary>
        /// Wraps the IplImage's pixel buffer without copying it, so the IplImage must stay alive
        /// and unreleased while the Bitmap is in use. Format24bppRgb stores bytes in B, G, R order,
        /// matching a three-channel OpenCV image, and this Bitmap constructor requires a stride
        /// that is a multiple of four.
        /// </summary>
        private static Bitmap iplImageToBitmap(IplImage img)
        {
            return new Bitmap(img.Width, img.Height, img.WidthStep, PixelFormat.Format24bppRgb, img.ImageData);
        }
    }
}
