using System.Drawing.Drawing2D;

namespace Capturix.Capture;

/// <summary>Icono de la bandeja, dibujado al arrancar: un visor azul con el punto de grabación.</summary>
internal static class AppIcon
{
    /// <summary>
    /// Draws the tray icon at 32×32: a blue square, two white corner brackets and a white dot in
    /// the middle.
    /// </summary>
    public static Icon Create()
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var blue = new SolidBrush(Color.FromArgb(0, 0x99, 0xFF));
            g.FillRectangle(blue, 2, 2, 28, 28);
            using var white = new Pen(Color.White, 3);
            g.DrawLines(white, [new(7, 13), new(7, 7), new(13, 7)]);
            g.DrawLines(white, [new(19, 25), new(25, 25), new(25, 19)]);
            g.FillEllipse(Brushes.White, 12, 12, 8, 8);
        }
        var handle = bitmap.GetHicon();
        // Icon.FromHandle does not own the handle, so the icon handed out is a clone and not that
        // wrapper.
        return (Icon)Icon.FromHandle(handle).Clone();
    }
}
