/*
 * Creates its folder on construction and saves captures there. SaveCapture encodes the bitmap to
 * PNG once and writes it into a CpxFile with metadata, page size and a thumbnail. When asked, it
 * also writes the same bytes as a sibling .png. Names come from the current time, with a number
 * added when a name is taken.
 */
using System.Drawing.Imaging;
using Capturix.Common.Format;

namespace Capturix.Core.Storage;

/// <summary>Carpeta de capturas: guarda cada captura como .cpx (y .png si se pide) sin pisar ningún archivo.</summary>
public sealed class CaptureStore
{
    private const int ThumbnailSize = 256;

    public CaptureStore(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
    }

    public string Folder { get; }

    /// <summary>Guarda la captura y devuelve la ruta del .cpx.</summary>
    public string SaveCapture(Bitmap image, string source, bool savePngCopy)
    {
        // The companion extension makes the chosen name free for both the .cpx and the .png.
        var path = FreePath($"Captura {DateTime.Now:yyyy-MM-dd HHmmss}", CpxFile.Extension, savePngCopy ? ".png" : null);
        var png = ToPng(image);
        using (var thumbnail = Thumbnail(image))
        {
            new CpxFile
            {
                Metadata = { CaptureDate = DateTime.Now, Source = source },
                Page = { Width = image.Width, Height = image.Height },
                ImagePng = png,
                ThumbnailPng = ToPng(thumbnail),
            }.Write(path);
        }
        if (savePngCopy) File.WriteAllBytes(Path.ChangeExtension(path, ".png"), png);
        return path;
    }

    /// <summary>Ruta libre para una grabación nueva con esa extensión (".mp4", ".gif").</summary>
    public string NextRecordingPath(string extension) => FreePath($"Grabación {DateTime.Now:yyyy-MM-dd HHmmss}", extension, null);

    private string FreePath(string name, string extension, string? companion)
    {
        for (int n = 1; ; n++)
        {
            // Tries "name.ext", then "name (2).ext", "name (3).ext" and so on, with no upper
            // bound.
            var path = Path.Combine(Folder, (n == 1 ? name : $"{name} ({n})") + extension);
            if (!File.Exists(path) && (companion is null || !File.Exists(Path.ChangeExtension(path, companion))))
                return path;
        }
    }

    private static Bitmap Thumbnail(Bitmap image)
    {
        // Fits the longer side to 256 without enlarging: 1920×1080 gives 256×144, while 100×50
        // stays as it is. Max(1, …) keeps very thin images at least one pixel wide or tall.
        var scale = Math.Min(1.0, (double)ThumbnailSize / Math.Max(image.Width, image.Height));
        return new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
    }

    private static byte[] ToPng(Image image)
    {
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
