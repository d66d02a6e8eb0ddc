using System.Drawing.Imaging;
using Capturix.Core.Interop;

namespace Capturix.Core.Capture;

/// <summary>Capturas de pantalla: escritorio virtual, monitor, ventana activa o un rectángulo.</summary>
public static class ScreenCapture
{
    /// <summary>Todas las pantallas juntas, en coordenadas de escritorio.</summary>
    public static Rectangle VirtualScreen => SystemInformation.VirtualScreen;

    public static Bitmap CaptureVirtualScreen() => Capture(VirtualScreen);

    public static Bitmap CaptureMonitorUnderCursor() => Capture(Screen.FromPoint(Cursor.Position).Bounds);

    /// <summary>La ventana en primer plano, recortada al escritorio.</summary>
    public static Bitmap CaptureForegroundWindow()
    {
        if (!Native.GetWindowRect(Native.GetForegroundWindow(), out var r))
            throw new InvalidOperationException("No hay ninguna ventana activa.");
        var bounds = Rectangle.Intersect(Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom), VirtualScreen);
        if (bounds.Width <= 0 || bounds.Height <= 0)
            throw new InvalidOperationException("La ventana activa está fuera de la pantalla.");
        return Capture(bounds);
    }

    /// <summary>Un rectángulo del escritorio, en coordenadas de pantalla.</summary>
    public static Bitmap Capture(Rectangle bounds)
    {
        var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
        return bitmap;
    }

    /// <summary>Copia de una parte de la imagen (el rectángulo se recorta a la imagen).</summary>
    public static Bitmap Crop(Bitmap source, Rectangle rect)
    {
        rect.Intersect(new Rectangle(Point.Empty, source.Size));
        if (rect.Width <= 0 || rect.Height <= 0)
            throw new ArgumentException("El recorte queda fuera de la imagen.", nameof(rect));
        return source.Clone(rect, PixelFormat.Format32bppArgb);
    }
}
