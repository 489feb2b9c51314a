using System;
using System.Drawing;
using camera.utils;
using OpenCvSharp.CPlusPlus;
using OpenCvSharp.Extensions;
using Xunit;

public class ImageHelpTests
{
    static readonly Color skin = Color.FromArgb(230, 190, 160);
    static readonly Scalar red = new Scalar(0, 0, 255);

    // An ID photo: a face over a dark body that reaches the bottom edge, on a plain background.
    static Bitmap photo(Color back)
    {
        Bitmap bitmap = new Bitmap(160, 200, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.Clear(back);
            g.FillRectangle(new SolidBrush(Color.FromArgb(40, 40, 50)), 30, 140, 100, 60);
            // The face spans x 50 to 110 and y 30 to 150, and the body spans x 30 to 130 from y
            // 140 down to the bottom edge, so (80, 90) is face and (3, 3), (150, 100) and (156,
            // 196) are background.
            g.FillEllipse(new SolidBrush(skin), 50, 30, 60, 120);
        }
        return bitmap;
    }

    static Color at(Mat mat, int x, int y) { return BitmapConverter.ToBitmap(mat).GetPixel(x, y); }

    static void near(Color expected, Color actual, int tolerance)
    {
        Assert.True(Math.Abs(expected.R - actual.R) <= tolerance && Math.Abs(expected.G - actual.G) <= tolerance
            && Math.Abs(expected.B - actual.B) <= tolerance, expected + " != " + actual);
    }

    [Fact]
    public void replaceBackColor_fills_the_background_and_replaceBackColor2_draws_the_edges()
    {
        Bitmap result = ImageHelp.replaceBackColor(photo(Color.Blue), "蓝色", red);
        near(Color.Red, result.GetPixel(3, 3), 0);
        near(Color.Red, result.GetPixel(150, 100), 0);
        near(skin, result.GetPixel(80, 90), 0);

        Bitmap edges = ImageHelp.replaceBackColor2(photo(Color.Blue), "蓝色", red);
        // replaceBackColor2 leaves the background as it was and only draws the outline in red.
        near(Color.Blue, edges.GetPixel(3, 3), 0);
        near(skin, edges.GetPixel(80, 90), 0);
        int drawn = 0;
        // Row 90 crosses the face outline twice, and the range allows for each crossing being a
        // few pixels wide.
        for (int x = 0; x < 160; x++) if (edges.GetPixel(x, 90).ToArgb() == Color.Red.ToArgb()) drawn++;
        Assert.InRange(drawn, 2, 6);
    }

    [Fact]
    public void every_replaceMatBackColor_variant_repaints_the_background_only()
    {
        Func<Mat, string, Scalar, int, Mat>[] variants = {
            ImageHelp.replaceMatBackColor, ImageHelp.replaceMatBackColor2, ImageHelp.replaceMatBackColor3,
            ImageHelp.replaceMatBackColor4, ImageHelp.replaceMatBackColor5 };
        foreach (var replace in variants)
        {
            Mat result = replace(BitmapConverter.ToMat(photo(Color.Blue)), "蓝色", red, 0);
            near(Color.Red, at(result, 3, 3), 2);
            near(Color.Red, at(result, 156, 196), 2);
            // replaceMatBackColor5 tone-adjusts the face, so only a loose check on its green level
            // is possible.
            if (replace != ImageHelp.replaceMatBackColor5) near(skin, at(result, 80, 90), 2);
            else Assert.True(at(result, 80, 90).G > 50, "the face is tone-adjusted, not repainted");
        }

        Mat white = ImageHelp.replaceMatBackColor(BitmapConverter.ToMat(photo(Color.White)), "白色", red, 200);
        near(Color.Red, at(white, 3, 3), 0);
        near(skin, at(white, 80, 90), 0);

        // A photo with no background to find is left as it is.
        Mat grey = new Mat(20, 20, MatType.CV_8UC3, new Scalar(128, 128, 128));
        near(Color.Gray, at(ImageHelp.replaceMatBackColor3(grey, "蓝色", red, 0), 5, 5), 0);

        // Rows padded to four bytes: the whole face is still tone-adjusted alike.
        Bitmap narrow = photo(Color.Blue).Clone(new Rectangle(0, 0, 158, 200), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        // 158 × 3 = 474 bytes per row, which a 4-byte boundary pads to 476, whereas 160 × 3 = 480
        // needs no padding.
        Mat adjusted = ImageHelp.replaceMatBackColor5(BitmapConverter.ToMat(narrow), "蓝色", red, 0);
        Assert.Equal(at(adjusted, 80, 80), at(adjusted, 80, 130));

        // The variants that catch an error give null, here for an old colour that matches no case.
        Assert.Null(ImageHelp.replaceMatBackColor2(BitmapConverter.ToMat(photo(Color.Blue)), "黄色", red, 0));
    }

    [Fact]
    public void autoWB_brings_the_channel_means_together()
    {
        Mat cast = BitmapConverter.ToMat(photo(Color.FromArgb(190, 140, 100)));
        Mat[] before = cast.Split();
        // Channels are in BGR order, so this is R minus B: 190 − 100 = 90 in the background before
        // balancing.
        Assert.True(Cv2.Mean(before[2], null).Val0 - Cv2.Mean(before[0], null).Val0 > 50);

        Mat[] after = ImageHelp.autoWB(cast).Split();
        double b = Cv2.Mean(after[0], null).Val0, g = Cv2.Mean(after[1], null).Val0, r = Cv2.Mean(after[2], null).Val0;
        // After balancing, the three channel means must lie within 5 of each other.
        Assert.True(Math.Max(b, Math.Max(g, r)) - Math.Min(b, Math.Min(g, r)) < 5, b + " " + g + " " + r);
    }

    [Fact]
    public void calTempRGB_and_adjustWB_scale_each_channel_by_its_gain()
    {
        double r = 0, g = 0, b = 0;
        ImageHelp.calTempRGB(6500, ref r, ref g, ref b);
        // At 6500 K red is exactly 255, and green and blue fall just under it.
        Assert.Equal(255, r);
        Assert.InRange(g, 250, 254.9);
        Assert.InRange(b, 245, 254.9);

        ImageHelp.calTempRGB(2000, ref r, ref g, ref b);
        Mat src = new Mat(4, 4, MatType.CV_8UC3, new Scalar(200, 200, 200));
        Color result = at(ImageHelp.adjustWB(src, r, g, b), 1, 1);
        // Each channel becomes 200 × gain / 255, truncated, so the source must not be changed, as
        // the last assert checks.
        Assert.Equal((int)(200 * r / 255), result.R);
        Assert.Equal((int)(200 * g / 255), result.G);
        Assert.Equal((int)(200 * b / 255), result.B);
        Assert.Equal(200, at(src, 1, 1).B);
    }
}
