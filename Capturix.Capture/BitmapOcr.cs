using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Capturix.Ocr;

namespace Capturix.Capture;

/// <summary>OCR de un mapa de bits: BGRA premultiplicado, ampliado según <see cref="OcrService.SuggestedScale"/>.</summary>
internal static class BitmapOcr
{
    public static Task<OcrOutcome> RecognizeAsync(Bitmap image)
    {
        var scale = OcrService.SuggestedScale(image.Width, image.Height);
        // Casting truncates the scaled size, so 301 px at a scale of 1.5 becomes 451 px rather
        // than 452.
        int width = (int)(image.Width * scale), height = (int)(image.Height * scale);
        // The premultiplied format matches the BGRA that OcrService is given, and the same scale
        // goes with the pixels.
        using var scaled = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(scaled))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(image, 0, 0, width, height);
        }
        var data = scaled.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        // Rows are copied one at a time because Stride can be longer than width × 4, while the
        // array is packed at exactly width × 4 bytes per row.
        var bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * width * 4, width * 4);
        scaled.UnlockBits(data);
        return OcrService.RecognizeAsync(bgra, width, height, scale);
    }
}
