/*
 * Runs an unattended recording check. DrawFrame draws synthetic 640×360 frames, each a fixed
 * gradient with a moving yellow square, and these frames are pushed through Mp4Sink and GifSink.
 * Run then rereads the outputs and judges them, with Check adding one OK/FAIL line per condition
 * and folding it into a single result. Any exception marks the run as failed, and the report is
 * written either way. SquarePosition is shared by drawing and checking, so the GIF pixel test
 * knows where the square must be. RunDeviceCheck is a separate entry point that only probes audio
 * devices.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using Capturix.Core.Recording;

namespace Capturix.Capture;

/// <summary>
/// Comprobación completa y desatendida de la grabación: codifica unos pocos fotogramas
/// sintéticos con cada contenedor, los relee y genera <c>record_selftest.txt</c> con el
/// resultado (tamaño del archivo y lo que se ve en el fotograma central).
/// </summary>
internal static class RecordSelfTest
{
    /// <summary>
    /// Frames at Fps gives two seconds of MP4 video; the GIF pass writes half as many frames.
    /// </summary>
    private const int W = 640, H = 360, Fps = 30, Frames = 60, SquareSize = 60;

    /// <summary>Ejecuta la comprobación; <c>0</c> si todo fue bien.</summary>
    public static int Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var report = new StringBuilder();
        bool ok = true;
        // Check records its line and ANDs the condition into ok, so one failing condition fails
        // the whole run without skipping the later checks.
        void Check(bool condition, string description)
        {
            report.AppendLine($"{(condition ? "OK  " : "FAIL")} {description}");
            ok &= condition;
        }

        try
        {
            // --- MP4 ---
            var mp4 = Path.Combine(outDir, "selftest.mp4");
            Encode(new Mp4Sink(mp4, W, H, Fps, includeAudio: false), Frames);
            // The 10,000-byte floor rejects a near-empty output; if the file is missing, reading
            // Length for the message throws and the catch below reports a failure.
            Check(File.Exists(mp4) && new FileInfo(mp4).Length > 10_000,
                $"MP4 escrito ({new FileInfo(mp4).Length:N0} bytes)");

            // --- GIF ---
            var gif = Path.Combine(outDir, "selftest.gif");
            // Thirty frames are written with repeatEachFrame, so the drawn frames go
            // 0,0,2,2,…,28,28. That makes fifteen distinct images, which is the count the check
            // below expects.
            Encode(new GifSink(gif, W, H, 15), Frames / 2, repeatEachFrame: true);
            Check(File.Exists(gif), $"GIF escrito ({new FileInfo(gif).Length:N0} bytes)");

            using (var image = Image.FromFile(gif))
            {
                int frameCount = image.GetFrameCount(FrameDimension.Time);
                Check(frameCount == 15,
                    $"GIF con 15 fotogramas distintos (tiene {frameCount}; los repetidos se fusionan)");

                // GIF frame 10 holds writes 20 and 21, both drawn as frame 20. SquarePosition(20)
                // = (20 + 160, 120 + (int)(sin(3.33)·60)) = (180, 109), so the probe at +20,+20
                // lands inside the 60 px square.
                image.SelectActiveFrame(FrameDimension.Time, 10);
                using var bmp = new Bitmap(image);
                var square = SquarePosition(20);
                var onSquare = bmp.GetPixel(square.X + 20, square.Y + 20);
                Check(onSquare is { R: > 200, G: > 200, B: < 80 },
                    $"El cuadrado amarillo está en su sitio en el fotograma 10 ({onSquare.R},{onSquare.G},{onSquare.B})");
                // The pixel (5,5) lies at the top of the vertical gradient, where the colour is
                // still near its red start (220,40,40) and clear of the frame label.
                var background = bmp.GetPixel(5, 5);
                Check(background is { R: > 150, B: < 120 },
                    $"El fondo superior conserva el rojo del degradado ({background.R},{background.G},{background.B})");

                var bytes = File.ReadAllBytes(gif);
                // The whole file is decoded as ASCII only to search for the NETSCAPE2.0
                // application extension, the block that carries the GIF loop count.
                Check(Encoding.ASCII.GetString(bytes, 0, 6) == "GIF89a" && Encoding.ASCII.GetString(bytes).Contains("NETSCAPE2.0"),
                    "Cabecera GIF89a con repetición infinita");

                // --- MP4 con audio ---
                var mp4Audio = Path.Combine(outDir, "selftest_audio.mp4");
                EncodeWithTone(mp4Audio);
                // Comparing against the silent MP4 built from the same frames shows that audio
                // data was actually added to the file.
                Check(File.Exists(mp4Audio) && new FileInfo(mp4Audio).Length > new FileInfo(mp4).Length,
                    $"MP4 con audio escrito ({new FileInfo(mp4Audio).Length:N0} bytes, más que sin audio)");
            }
        }
        catch (Exception ex)
        {
            report.AppendLine("FAIL excepción: " + ex);
            ok = false;
        }

        // The report file is written even after an exception, so the caller gets a result file
        // along with the exit code.
        report.AppendLine(ok ? "RESULTADO: OK" : "RESULTADO: FALLÓ");
        File.WriteAllText(Path.Combine(outDir, "record_selftest.txt"), report.ToString());
        return ok ? 0 : 1;
    }

    /// <summary>Codifica <paramref name="frames"/> fotogramas sintéticos con un degradado estático y un cuadrado amarillo en movimiento.</summary>
    private static void Encode(IFrameSink sink, int frames, bool repeatEachFrame = false)
    {
        using (sink)
        {
            using var bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb);
            var buffer = new byte[W * H * 4];
            for (int f = 0; f < frames; f++)
            {
                // With repeatEachFrame, each odd write redraws the previous even frame: f = 5
                // draws frame 4.
                int drawn = repeatEachFrame ? (f / 2) * 2 : f;
                DrawFrame(bmp, drawn);
                // The pixels are locked read-only and copied into the reused buffer. The bitmap is
                // unlocked before the sink receives the bytes, with W*4 given as the row stride of
                // 32-bit pixels.
                var data = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
                bmp.UnlockBits(data);
                // Timestamps are in 100 ns ticks: f = 1 gives 10,000,000 / 30 = 333,333.
                long t = f * 10_000_000L / Fps;
                sink.WriteFrame(buffer, W * 4, t);
            }
            // Complete runs before the using block disposes the sink.
            sink.Complete();
        }
    }

    /// <summary>Igual que <see cref="Encode"/> pero con un tono audible de 440 Hz intercalado.</summary>
    private static void EncodeWithTone(string path)
    {
        using var sink = new Mp4Sink(path, W, H, Fps, includeAudio: true);
        using var bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb);
        var buffer = new byte[W * H * 4];
        long audioSampleIndex = 0;
        for (int f = 0; f < Frames; f++)
        {
            DrawFrame(bmp, f);
            var data = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
            bmp.UnlockBits(data);
            long t = f * 10_000_000L / Fps;
            sink.WriteFrame(buffer, W * 4, t);

            // Audio hasta el final de este fotograma, en bloques de 960 muestras estéreo.
            long endSample = (long)(f + 1) * AudioChunk.SampleRate / Fps;
            // Whole 960-frame chunks are written until the audio reaches the end of the current
            // video frame. Audio can therefore run up to 959 samples ahead, and the next frame's
            // loop then writes fewer chunks or none.
            while (audioSampleIndex < endSample)
            {
                const int chunkFrames = 960;
                // Each stereo frame takes 4 bytes: two 16-bit little-endian samples, with the same
                // value for left and right.
                var pcm = new byte[chunkFrames * 4];
                for (int i = 0; i < chunkFrames; i++)
                {
                    // The phase uses the absolute sample index, so the sine continues smoothly
                    // across chunk boundaries; the amplitude of 12,000 keeps peaks inside the
                    // short range.
                    short sample = (short)(Math.Sin(2 * Math.PI * 440 * (audioSampleIndex + i) / AudioChunk.SampleRate) * 12_000);
                    pcm[i * 4 + 0] = (byte)sample;
                    pcm[i * 4 + 1] = (byte)(sample >> 8);
                    pcm[i * 4 + 2] = (byte)sample;
                    pcm[i * 4 + 3] = (byte)(sample >> 8);
                }
                // The chunk timestamp is its first sample index converted to 100 ns ticks, and the
                // duration argument is 200,000 ticks (20 ms).
                sink.WriteAudio(new AudioChunk(pcm, audioSampleIndex * 10_000_000L / AudioChunk.SampleRate, 200_000L));
                audioSampleIndex += chunkFrames;
            }
        }
        // Complete comes before the using declarations dispose the bitmap and the sink at method
        // exit.
        sink.Complete();
    }

    /// <summary>Sondea los dispositivos de audio (bucle de salida y entrada) y guarda el resultado en <c>audio_devices.txt</c>. Devuelve siempre <c>0</c>.</summary>
    public static int RunDeviceCheck(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var report = new StringBuilder();
        // Loopback is probed first and then input, each with a 1.5 s limit, and each result
        // becomes one block of the report.
        foreach (bool loopback in new[] { true, false })
            report.AppendLine(AudioDeviceProbe.Probe(loopback, TimeSpan.FromSeconds(1.5)));
        File.WriteAllText(Path.Combine(outDir, "audio_devices.txt"), report.ToString());
        return 0;
    }

    /// <summary>Posición del cuadrado en un fotograma dado; lo comparten dibujo y comprobación.</summary>
    private static Point SquarePosition(int frame) =>
        new(20 + frame * 8, 120 + (int)(Math.Sin(frame / 6.0) * 60));

    /// <summary>Degradado constante más un cuadrado amarillo cuya posición depende del fotograma.</summary>
    private static void DrawFrame(Bitmap bmp, int frame)
    {
        using var g = Graphics.FromImage(bmp);
        // An angle of 90° runs the gradient top to bottom, from red to blue, which is what the
        // background check at (5,5) relies on.
        using (var back = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(0, 0, W, H), Color.FromArgb(220, 40, 40), Color.FromArgb(30, 60, 200), 90f))
            g.FillRectangle(back, 0, 0, W, H);

        var p = SquarePosition(frame);
        g.FillRectangle(Brushes.Yellow, p.X, p.Y, SquareSize, SquareSize);
        using var font = new Font("Segoe UI", 20, FontStyle.Bold);
        // In frame 20 the label at (380,20) is clear of both probed pixels, (5,5) and (200,129).
        g.DrawString($"Fotograma {frame}", font, Brushes.White, 380, 20);
    }
}
