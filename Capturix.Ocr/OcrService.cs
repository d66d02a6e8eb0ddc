using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Capturix.Ocr;

/// <summary>
/// Una línea reconocida con su posición (en píxeles de la imagen original) y su cuadro
/// envolvente.
/// </summary>
public sealed record OcrLine(string Text, double X, double Y, double Width, double Height);

/// <summary>Resultado del OCR: el texto completo (con saltos de línea) y el detalle por línea.</summary>
public sealed record OcrOutcome(string Text, IReadOnlyList<OcrLine> Lines, string Language);

/// <summary>
/// Reconoce texto con el <b>Reconocimiento de texto nativo de Windows</b>
/// (<see cref="OcrEngine"/>): offline, sin descargar nada —usa los idiomas ya instalados
/// en el sistema—.
/// </summary>
public static class OcrService
{
    /// <summary>
    /// Tamaño máximo del lado mayor al que se le aplica el upscale ×2 por defecto. Por
    /// debajo de él comprueba que la ampliación no superaría <see cref="MaxImageDimension"/>
    /// y, si cabe, reconoce a doble resolución; por encima se reconoce a tamaño natural.
    /// </summary>
    public const int SmallImageThreshold = 1600;

    /// <summary>Idiomas con reconocedor instalado en Windows, p. ej. <c>es-ES</c>, <c>en-US</c>.</summary>
    public static IReadOnlyList<string> AvailableLanguages =>
        OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList();

    /// <summary>Máximo por lado del que el OCR de Windows acepta una imagen.</summary>
    /// <remarks>
    /// Con una imagen más grande <see cref="RecognizeAsync"/> lanza una
    /// <see cref="ArgumentException"/> en lugar de intentar reconocerla.
    /// </remarks>
    public static int MaxImageDimension => (int)OcrEngine.MaxImageDimension;

    /// <summary>Reconoce el texto de una imagen en memoria (formato <see cref="BitmapPixelFormat.Bgra8"/>, premultiplicada).</summary>
    /// <param name="scale">
    /// Factor de ampliación de la imagen. La posición de cada línea se devuelve dividida
    /// por él, en píxeles de la imagen original.
    /// </param>
    /// <param name="language">Idioma (p. ej. "es-ES"); <c>null</c> = los de usuario de Windows.</param>
    /// <exception cref="InvalidOperationException">Sin ningún idioma de OCR instalado en Windows.</exception>
    /// <exception cref="ArgumentException">La imagen es mayor de lo que el OCR de Windows admite.</exception>
    public static async Task<OcrOutcome> RecognizeAsync(
        byte[] bgra, int width, int height, double scale = 1, string? language = null)
    {
        // A null tag follows the user's profile languages. A tag with no installed recognizer also
        // yields a null engine, so it ends in the same exception below.
        OcrEngine? engine = language is null
            ? OcrEngine.TryCreateFromUserProfileLanguages()
            : OcrEngine.TryCreateFromLanguage(new Language(language));

        // The TryCreate methods return null instead of throwing, so this check is the only place a
        // missing language is reported.
        if (engine is null)
            throw new InvalidOperationException(
                "Windows no tiene ningún idioma de OCR instalado. Añade uno en Configuración > Hora e idioma > Idioma y región.");
        // Límite de lo que acepta el OCR de Windows.
        if (width > MaxImageDimension || height > MaxImageDimension)
            throw new ArgumentException(
                $"La imagen supera el máximo del OCR de Windows ({MaxImageDimension} px por lado).");

        // The buffer must hold width × height × 4 bytes of premultiplied BGRA. The bitmap is a
        // copy, so the caller's array stays untouched, and it is disposed when the method returns.
        using var pixels = SoftwareBitmap.CreateCopyFromBuffer(
            bgra.AsBuffer(), BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);

        // Coordinates in the result refer to the bitmap as passed in, that is, to the scaled image
        // when scale is not 1.
        var result = await engine.RecognizeAsync(pixels);

        var lines = new List<OcrLine>();
        // An empty result gives an empty line list and an empty Text.
        foreach (var line in result.Lines)
        {
            // El OCR devuelve líneas y palabras, cada palabra con su cuadro. Se junta el
            // cuadro de todas (mínimo de inicios, máximo de finales).
            var (x0, y0, x1, y1) = (double.MaxValue, double.MaxValue,
                                    double.MinValue, double.MinValue);
            foreach (var word in line.Words)
            {
                var r = word.BoundingRect;
                // The line box is the union of its word boxes. For example, words at X 10–50 and
                // 60–120 give a line from 10 to 120, which is 110 wide.
                x0 = Math.Min(x0, r.X); y0 = Math.Min(y0, r.Y);
                x1 = Math.Max(x1, r.X + r.Width); y1 = Math.Max(y1, r.Y + r.Height);
            }

            // En la imagen original, no en la ampliada.
            lines.Add(new OcrLine(line.Text,
                                  x0 / scale, y0 / scale, (x1 - x0) / scale, (y1 - y0) / scale));
        }

        // The joined text keeps the engine's line order. Lines matches it one to one.
        return new OcrOutcome(
            string.Join(Environment.NewLine, lines.Select(l => l.Text)),
            lines,
            engine.RecognizerLanguage.LanguageTag);
    }

    /// <summary>
    /// Factor de ampliación recomendado antes de reconocer: ×2 en las imágenes pequeñas
    /// si el doble cabe en el máximo del OCR de Windows, ×1 en las demás.
    /// </summary>
    public static double SuggestedScale(int width, int height)
    {
        var longest = Math.Max(width, height);
        // With a 1200 × 800 capture, the longest side is 1200 and doubling gives 2400. That
        // returns 2.0 only if MaxImageDimension is at least 2400. A 1700-pixel side always returns
        // 1.0, because it exceeds SmallImageThreshold.
        return longest <= SmallImageThreshold && longest * 2 <= MaxImageDimension
            ? 2.0
            : 1.0;
    }
}
