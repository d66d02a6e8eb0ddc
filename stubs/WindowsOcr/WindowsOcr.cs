// Stand-in for the Windows OCR API (Windows.Media.Ocr and the WinRT types it uses), holding only
// the members that Capturix.Ocr calls. Recognition is handed to Debian's tesseract-ocr: the bitmap
// goes to a temporary PNG, `tesseract FILE stdout -l LANG tsv` reads it, and its words are grouped
// into lines with their boxes.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public readonly record struct Rect(double X, double Y, double Width, double Height);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        byte[] Data { get; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        private sealed class ArrayBuffer(byte[] data) : IBuffer
        {
            public byte[] Data => data;
        }

        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
    }
}

namespace Windows.Globalization
{
    public sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }

    public enum BitmapAlphaMode { Premultiplied = 0 }

    public sealed class SoftwareBitmap : IDisposable
    {
        private SoftwareBitmap(Bitmap bitmap) => Bitmap = bitmap;

        internal Bitmap Bitmap { get; }

        /// <summary>
        /// Format and alpha are ignored: the copy is always premultiplied 32-bit ARGB, whereas
        /// Windows creates the bitmap in the requested format.
        /// </summary>
        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
        {
            if (source.Data.Length < width * height * 4)
                throw new ArgumentException("The buffer is smaller than width × height × 4 bytes.");
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            for (int y = 0; y < height; y++)
                Marshal.Copy(source.Data, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
            bitmap.UnlockBits(data);
            return new SoftwareBitmap(bitmap);
        }

        public void Dispose() => Bitmap.Dispose();
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrWord(string text, Rect boundingRect)
    {
        public string Text { get; } = text;
        public Rect BoundingRect { get; } = boundingRect;
    }

    public sealed class OcrLine(IReadOnlyList<OcrWord> words)
    {
        public IReadOnlyList<OcrWord> Words { get; } = words;
        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
    {
        public IReadOnlyList<OcrLine> Lines { get; } = lines;
    }

    public sealed class OcrEngine
    {
        // tesseract names its traineddata files by ISO 639-2 code; Windows reports BCP-47 tags.
        private static readonly Dictionary<string, string> Tags = new()
        {
            ["eng"] = "en-US", ["spa"] = "es-ES", ["fra"] = "fr-FR", ["deu"] = "de-DE",
            ["ita"] = "it-IT", ["por"] = "pt-PT", ["cat"] = "ca-ES",
        };

        private readonly string _tesseractLanguage;

        private OcrEngine(string tesseractLanguage, Language language)
        {
            _tesseractLanguage = tesseractLanguage;
            RecognizerLanguage = language;
        }

        public Language RecognizerLanguage { get; }

        public static uint MaxImageDimension => 2600;

        /// <summary>
        /// Languages come from tesseract's installed data, not from Windows language packs, and a
        /// missing tesseract gives an empty list.
        /// </summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages =>
            InstalledLanguages().Select(l => new Language(TagOf(l))).ToList();

        public static OcrEngine? TryCreateFromLanguage(Language language)
        {
            var code = InstalledLanguages().FirstOrDefault(l =>
                string.Equals(TagOf(l), language.LanguageTag, StringComparison.OrdinalIgnoreCase)
                || string.Equals(TagOf(l).Split('-')[0], language.LanguageTag, StringComparison.OrdinalIgnoreCase));
            return code is null ? null : new OcrEngine(code, new Language(TagOf(code)));
        }

        /// <summary>The first installed language among the user's (the UI culture), else the first installed.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            // Windows searches the user's profile language list and gives null when none is
            // supported. Here only the UI culture's language is tried, then the first installed
            // one.
            var installed = InstalledLanguages();
            if (installed.Count == 0) return null;
            var user = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var code = installed.FirstOrDefault(l => TagOf(l).StartsWith(user + "-", StringComparison.OrdinalIgnoreCase))
                       ?? installed[0];
            return new OcrEngine(code, new Language(TagOf(code)));
        }

        /// <summary>
        /// Returns a Task here, where Windows returns an IAsyncOperation; awaiting works with both.
        /// </summary>
        public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            var png = Path.Combine(Path.GetTempPath(), $"capturix-ocr-{Guid.NewGuid():N}.png");
            bitmap.Bitmap.Save(png, ImageFormat.Png);
            try
            {
                var tsv = await Task.Run(() => RunTesseract($"\"{png}\" stdout -l {_tesseractLanguage} tsv"));
                return new OcrResult(ParseTsv(tsv));
            }
            finally
            {
                File.Delete(png);
            }
        }

        private static string TagOf(string code) => Tags.TryGetValue(code, out var tag) ? tag : code;

        private static List<string> InstalledLanguages()
        {
            try
            {
                // The first line is a header ("List of available languages ..."); osd is not a language.
                return RunTesseract("--list-langs").Split('\n').Skip(1).Select(l => l.Trim())
                    .Where(l => l.Length > 0 && l != "osd").ToList();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return [];
            }
        }

        private static string RunTesseract(string arguments)
        {
            var start = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var process = Process.Start(start)!;
            var errors = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException("tesseract: " + errors.Result);
            return output;
        }

        /// <summary>Words (level 5 rows) grouped by block, paragraph and line, in reading order.</summary>
        private static List<OcrLine> ParseTsv(string tsv) =>
            tsv.Split('\n').Skip(1).Select(l => l.TrimEnd('\r').Split('\t'))
                .Where(c => c.Length >= 12 && c[0] == "5" && c[11].Trim().Length > 0)
                .GroupBy(c => (c[2], c[3], c[4]))
                .Select(g => new OcrLine(g.Select(c => new OcrWord(c[11].Trim(), new Rect(
                    double.Parse(c[6], CultureInfo.InvariantCulture), double.Parse(c[7], CultureInfo.InvariantCulture),
                    double.Parse(c[8], CultureInfo.InvariantCulture), double.Parse(c[9], CultureInfo.InvariantCulture)))).ToList()))
                .ToList();
    }
}
