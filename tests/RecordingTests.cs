/*
 * Tests the recording and storage code. A GIF sink is fed six frames, each of three random frames
 * twice, and must merge repeats into three frames whose decoded pixels equal the channels
 * quantized by Level. An MP4 sink is fed frames with a gap, once without and once with an audio
 * chunk, and ffprobe checks the codec, size, rate and duration. The audio recorder is checked for
 * contiguous chunk timestamps, for silence while paused and for a mixed peak, and the device
 * probes for their report lines. Store tests cover distinct file names, the optional PNG copy and
 * library moves that report the files that failed.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;
using Capturix.Common.Format;
using Capturix.Core.Recording;
using Capturix.Core.Storage;
using Xunit;

namespace Capturix.Tests;

public class RecordingTests
{
    internal static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Rounds a byte to the nearest of `levels` evenly spaced values on 0–255; for v = 200 and 6
    /// levels, (200·5+127)/255 = 4, and 4·255/5 = 204.
    /// </summary>
    private static byte Level(byte v, int levels) => (byte)((v * (levels - 1) + 127) / 255 * 255 / (levels - 1));

    [Fact]
    public void GifMergesRepeatedFramesAndDecodesToTheQuantizedPixels()
    {
        const int w = 120, h = 90, fps = 10;
        var random = new Random(7);
        // Red is compared with byte 2, green with byte 1 and blue with byte 0, so each pixel is
        // laid out as blue, green, red and a fourth byte.
        var frames = Enumerable.Range(0, 3).Select(_ => { var b = new byte[w * h * 4]; random.NextBytes(b); return b; }).ToList();
        var path = Path.Combine(TempDir(), "a.gif");
        using (var sink = new GifSink(path, w, h, fps))
        {
            // f/2 selects frames 0,0,1,1,2,2; timestamps are in 100 ns units, 0.1 s apart at 10
            // fps.
            for (int f = 0; f < 6; f++) sink.WriteFrame(frames[f / 2], w * 4, f * 10_000_000L / fps);
            sink.Complete();
        }
        var bytes = File.ReadAllBytes(path);
        Assert.Equal("GIF89a", Encoding.ASCII.GetString(bytes, 0, 6));
        Assert.Contains("NETSCAPE2.0", Encoding.ASCII.GetString(bytes));
        using var gif = Image.FromFile(path);
        // Six written frames decode as three because identical neighbours are merged.
        Assert.Equal(3, gif.GetFrameCount(FrameDimension.Time));
        gif.SelectActiveFrame(FrameDimension.Time, 2);
        using var last = new Bitmap(gif);
        for (int i = 0; i < w * h; i += 37)
        {
            var p = last.GetPixel(i % w, i / w);
            // Red and blue are checked at 6 levels and green at 7.
            Assert.Equal((Level(frames[2][i * 4 + 2], 6), Level(frames[2][i * 4 + 1], 7), Level(frames[2][i * 4], 6)), (p.R, p.G, p.B));
        }
    }

    private static string Probe(string path) => Run("ffprobe", $"-v error -show_entries stream=codec_name,width,height,r_frame_rate:format=duration -of compact \"{path}\"");

    internal static string Run(string file, string args)
    {
        // Standard output is read to the end before waiting, so a full pipe cannot stall the child
        // process.
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void Mp4HasSizeRateDurationAndAacWithAudio()
    {
        var dir = TempDir();
        var frame = new byte[64 * 48 * 4];
        foreach (var audio in new[] { false, true })
        {
            var path = Path.Combine(dir, $"{audio}.mp4");
            using (var sink = new Mp4Sink(path, 64, 48, 20, audio))
            {
                // Un hueco entre 0,5 y 1,5 s: el último fotograma se repite.
                foreach (var t in new[] { 0.0, 0.25, 0.5, 1.5, 1.95 })
                {
                    // Each frame is filled with a different byte (0, 25, 50, 150, 195), so the
                    // frames are not identical.
                    frame.AsSpan().Fill((byte)(t * 100));
                    sink.WriteFrame(frame, 64 * 4, (long)(t * 10_000_000));
                }
                // Adds a single chunk of 192,000 zero bytes of PCM.
                if (audio) sink.WriteAudio(new AudioChunk(new byte[48_000 * 4], 5_000_000, 10_000_000));
                sink.Complete();
            }
            var info = Probe(path);
            Assert.Contains("codec_name=h264|width=64|height=48|r_frame_rate=20/1", info);
            // The last frame is at 1.95 s and lasts 1/20 s at 20 fps, which gives 2.0 s.
            Assert.Contains("duration=2.0", info);
            Assert.Equal(audio, info.Contains("codec_name=aac"));
            // Exactly one file with this prefix remains, so no side files are left next to the
            // MP4.
            Assert.Single(Directory.GetFiles(dir, $"{audio}*"));
        }
    }

    [Fact]
    public void BothSourcesAreMixedIntoContiguousChunksAndPauseDropsSound()
    {
        var chunks = new List<AudioChunk>();
        // The callback runs off the test thread, so every access to the list takes its lock.
        using var recorder = new AudioRecorder(true, true, c => { lock (chunks) chunks.Add(c); });
        recorder.Start();
        Thread.Sleep(400);
        recorder.Paused = true;
        Thread.Sleep(100);
        // Chunks still in flight when the pause began are cleared 100 ms later; none may arrive
        // over the next 300 ms.
        lock (chunks) chunks.Clear();
        Thread.Sleep(300);
        Assert.Empty(chunks);
        recorder.Paused = false;
        Thread.Sleep(300);
        recorder.Stop();
        lock (chunks)
        {
            Assert.NotEmpty(chunks);
            for (int i = 1; i < chunks.Count; i++)
                Assert.InRange(chunks[i].Start100ns - chunks[i - 1].Start100ns - chunks[i - 1].Duration100ns, -1, 1);
            // 440 Hz and 660 Hz tones of 0.25 each: only their sum reaches past 0.3 of full scale.
            var peak = chunks.SelectMany(c => Enumerable.Range(0, c.Pcm.Length / 2).Select(i => Math.Abs((int)BitConverter.ToInt16(c.Pcm, i * 2)))).Max();
            Assert.True(peak > 0.3 * short.MaxValue, $"pico {peak}");
        }
    }

    [Fact]
    public void AudioProbesNameTheirDeviceAndHearSound()
    {
        foreach (var (loopback, device) in new[] { (true, "bucle"), (false, "Micrófono") })
        {
            var line = AudioDeviceProbe.Probe(loopback, TimeSpan.FromSeconds(0.3));
            Assert.Contains(device, line);
            Assert.Contains("48000 Hz", line);
            // Parses the number after the last "pico ", with a decimal comma turned into a point.
            Assert.True(double.Parse(line.Substring(line.LastIndexOf("pico ") + 5).Replace(',', '.'),
                System.Globalization.CultureInfo.InvariantCulture) > 0.1, line);
        }
    }
}

public class StoreTests
{
    [Fact]
    public void SavesCpxWithPngOnlyWhenAskedAndNeverOverwrites()
    {
        // The store is pointed at a folder that does not exist yet.
        var store = new CaptureStore(Path.Combine(RecordingTests.TempDir(), "nueva"));
        using var image = new Bitmap(30, 20);
        var first = store.SaveCapture(image, "Región", false);
        var second = store.SaveCapture(image, "Monitor", true);
        // Saving the same image twice still yields two distinct paths.
        Assert.NotEqual(first, second);
        var read = CpxFile.Read(second);
        Assert.Equal((30, 20, "Monitor"), (read.Page.Width, read.Page.Height, read.Metadata.Source));
        Assert.False(File.Exists(Path.ChangeExtension(first, ".png")));
        Assert.True(File.Exists(Path.ChangeExtension(second, ".png")));
    }

    [Fact]
    public void MovingALibraryReportsWhatCannotMove()
    {
        var from = RecordingTests.TempDir();
        var to = RecordingTests.TempDir();
        foreach (var name in new[] { "a.cpx", "a.png", "b.mp4", "c.gif", "notas.txt" }) File.WriteAllText(Path.Combine(from, name), name);
        // A directory named c.gif in the target blocks that one move.
        Directory.CreateDirectory(Path.Combine(to, "c.gif"));
        // Four of the five files count as captures; notas.txt does not.
        Assert.Equal(4, LibraryMover.CapturesIn(from).Count);

        var (moved, failed) = LibraryMover.MoveAll(from, to);
        Assert.Equal(3, moved);
        Assert.Equal([Path.Combine(from, "c.gif")], failed);
        // The failed file stays at its source.
        Assert.True(File.Exists(Path.Combine(from, "c.gif")));
        Assert.Equal("b.mp4", File.ReadAllText(Path.Combine(to, "b.mp4")));
    }
}
