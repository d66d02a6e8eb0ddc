/*
 * xUnit tests for Capturix.Common and Capturix.Ocr. They cover settings saving and recovery from a
 * broken file, storage folders driven by the OneDrive environment variable, the .cpx round trip
 * and its version check, and recognition of rendered text. They use shared state directly (the
 * settings path, the log, the process environment, the temp folder) and delete or reset some of it
 * afterwards. The OCR tests draw with the DejaVu Sans font and need an es-ES recognizer.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Capturix.Common;
using Capturix.Common.Format;
using Capturix.Common.Storage;
using Capturix.Ocr;
using Xunit;

namespace Capturix.Tests;

public class SettingsTests
{
    [Fact]
    public void UpdatePersistsAndBrokenFileGivesDefaults()
    {
        // Deleting the file first makes Load start from defaults, where 30 fps is expected.
        File.Delete(AppSettings.SettingsPath);
        Assert.Equal(30, AppSettings.Load().VideoFps);

        AppSettings.Update(s => { s.VideoFps = 12; s.Theme = ThemeMode.Dark; });
        var loaded = AppSettings.Load();
        Assert.Equal(12, loaded.VideoFps);
        Assert.True(ThemeMode.IsDark(loaded.Theme));

        // Invalid JSON must give defaults again and leave a log entry naming settings.json.
        File.WriteAllText(AppSettings.SettingsPath, "{ roto");
        Assert.Equal(30, AppSettings.Load().VideoFps);
        Assert.Contains("settings.json", File.ReadAllText(Log.LogPath));
        File.Delete(AppSettings.SettingsPath);
    }
}

public class StorageTests
{
    [Fact]
    public void CustomAndOneDriveFoldersResolveWithTheirProvider()
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var custom = Path.Combine(root, "propias");
        // With the variable unset, the OneDrive target is unavailable and resolving it falls back
        // to the local folder.
        Environment.SetEnvironmentVariable("OneDrive", null);
        Assert.False(StorageLocations.GetTargets(custom).Single(t => t.Kind == SaveLocation.OneDrive).IsAvailable);
        Assert.Equal(StorageLocations.LocalFolder, StorageLocations.Resolve(SaveLocation.OneDrive, custom));

        // With the variable set to root, OneDrive resolves to root\Capturix and is recognised as a
        // synced folder. The finally block clears the variable again for other tests.
        Environment.SetEnvironmentVariable("OneDrive", root);
        try
        {
            Assert.Equal(custom, StorageLocations.Resolve(SaveLocation.Custom, custom));
            var oneDrive = StorageLocations.Resolve(SaveLocation.OneDrive, custom);
            Assert.Equal(Path.Combine(root, "Capturix"), oneDrive);
            Assert.Equal("OneDrive", StorageLocations.SyncProviderOf(oneDrive));
            Assert.NotNull(StorageLocations.SyncWarningFor(oneDrive));
            Assert.Null(StorageLocations.SyncProviderOf(StorageLocations.LocalFolder));
        }
        finally
        {
            Environment.SetEnvironmentVariable("OneDrive", null);
        }
    }
}

public class CpxFileTests
{
    [Fact]
    public void RoundTripKeepsAnnotationsAndRefusesNewerVersion()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + CpxFile.Extension);
        // One annotation of each kind checks that the concrete types and their order survive the
        // round trip.
        var doc = new CpxFile
        {
            Metadata = { Source = "Región" },
            Page = { Width = 4, Height = 3, Annotations = { new ArrowDto { X2 = 5 }, new TextDto { Text = "hola" }, new StampDto { Emoji = "★" } } },
            ImagePng = [1, 2, 3],
            ThumbnailPng = [4, 5],
        };
        doc.Write(path);
        var read = CpxFile.Read(path);
        Assert.Equal("Región", read.Metadata.Source);
        Assert.Equal([typeof(ArrowDto), typeof(TextDto), typeof(StampDto)], read.Page.Annotations.Select(a => a.GetType()));
        Assert.Equal("★", ((StampDto)read.Page.Annotations[2]).Emoji);
        Assert.Equal(new byte[] { 1, 2, 3 }, read.ImagePng);
        Assert.Equal(new byte[] { 4, 5 }, CpxFile.ReadThumbnail(path));

        // Rewriting index.json with Version 9 makes the file claim a newer format, which Read must
        // refuse. The using block closes the archive before Read runs.
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Update))
        {
            zip.GetEntry("index.json")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("index.json").Open());
            writer.Write("{\"Version\": 9, \"Pages\": [\"x.json\"]}");
        }
        Assert.Contains("versión más nueva", Assert.Throws<InvalidDataException>(() => CpxFile.Read(path)).Message);
    }
}

public class OcrTests
{
    /// <summary>
    /// Copies rows into a tight width×4 buffer, dropping stride padding; 32bppPArgb lies in memory
    /// as B, G, R, A.
    /// </summary>
    internal static byte[] Bgra(Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        var bytes = new byte[bitmap.Width * bitmap.Height * 4];
        for (int y = 0; y < bitmap.Height; y++)
            Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * bitmap.Width * 4, bitmap.Width * 4);
        bitmap.UnlockBits(data);
        return bytes;
    }

    /// <summary>
    /// At scale 2 the bitmap is 800×200, with 28-pixel text at y = 20 and y = 120.
    /// </summary>
    internal static Bitmap TwoLines(int scale)
    {
        var bitmap = new Bitmap(400 * scale, 100 * scale);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);
        using var font = new Font("DejaVu Sans", 14 * scale, GraphicsUnit.Pixel);
        g.DrawString("Hola mundo desde España", font, Brushes.Black, 10 * scale, 10 * scale);
        g.DrawString("Segunda línea de texto", font, Brushes.Black, 10 * scale, 60 * scale);
        return bitmap;
    }

    [Fact]
    public async Task RecognizesTwoLinesInOriginalPixels()
    {
        using var bitmap = TwoLines(2);
        var outcome = await OcrService.RecognizeAsync(Bgra(bitmap), bitmap.Width, bitmap.Height, 2, "es-ES");
        Assert.Equal(2, outcome.Lines.Count);
        Assert.Equal("Hola mundo desde España", outcome.Lines[0].Text);
        Assert.Equal("Segunda línea de texto", outcome.Lines[1].Text);
        // The expected coordinates are the drawn ones divided by the scale: 20/2 = 10 and 120/2 =
        // 60.
        Assert.InRange(outcome.Lines[0].X, 8, 14);
        Assert.InRange(outcome.Lines[1].Y, 58, 68);
        Assert.Equal("es-ES", outcome.Language);
    }

    [Fact]
    public async Task RefusesMissingLanguageAndOversizedImage()
    {
        // A 2×2 image (16 bytes) with a language that has no recognizer.
        await Assert.ThrowsAsync<InvalidOperationException>(() => OcrService.RecognizeAsync(new byte[16], 2, 2, 1, "xx-XX"));
        // One pixel wider than allowed, with the buffer sized to match, so only the size check can
        // fail.
        int big = OcrService.MaxImageDimension + 1;
        await Assert.ThrowsAsync<ArgumentException>(() => OcrService.RecognizeAsync(new byte[big * 4], big, 1, 1, "es-ES"));
        // Pins two points of the scale choice: 800×600 gets 2, and 1700×900 gets 1.
        Assert.Equal(2.0, OcrService.SuggestedScale(800, 600));
        Assert.Equal(1.0, OcrService.SuggestedScale(1700, 900));
    }
}
