/*
 * Encodes H.264 by piping raw BGRA frames into ffmpeg's standard input at a constant rate,
 * repeating the previous frame across timeline gaps. With audio, PCM chunks go into a temporary
 * file at offsets taken from their start times. Complete closes the encoder, then runs a second
 * ffmpeg that copies the video stream and adds the audio as AAC, and finally deletes both
 * temporary files. If Complete never ran, Dispose stops ffmpeg and deletes the temporary files.
 */
using System.Diagnostics;

namespace Capturix.Core.Recording;

/// <summary>
/// Vídeo H.264 con ffmpeg: los fotogramas se colocan por su marca de tiempo (el último se repite en
/// los huecos). Con audio, el PCM de los bloques se guarda aparte en su posición y al terminar se
/// une al vídeo como AAC.
/// </summary>
public sealed class Mp4Sink : IFrameSink
{
    private readonly string _path, _videoPath, _audioPath;
    private readonly int _width, _height, _fps;
    private readonly bool _includeAudio;
    private readonly Process _ffmpeg;
    private readonly Task<string> _ffmpegErrors;
    private readonly FileStream? _audio;
    private readonly byte[] _frame;
    private long _framesWritten;
    private bool _hasFrame, _completed;

    public Mp4Sink(string path, int width, int height, int fps, bool includeAudio)
    {
        (_path, _width, _height, _fps, _includeAudio) = (path, width, height, fps, includeAudio);
        _videoPath = includeAudio ? path + ".video.mp4" : path;
        _audioPath = path + ".audio.pcm";
        _frame = new byte[width * height * 4];
        if (includeAudio) _audio = new FileStream(_audioPath, FileMode.Create, FileAccess.ReadWrite);
        // yuv420p needs even dimensions, so the crop drops an odd last row or column: 1367×769
        // becomes 1366×768.
        _ffmpeg = StartFfmpeg($"-f rawvideo -pix_fmt bgra -s {width}x{height} -r {fps} -i - " +
            $"-vf crop=trunc(iw/2)*2:trunc(ih/2)*2 -c:v libx264 -preset veryfast -pix_fmt yuv420p \"{_videoPath}\"", true);
        // Standard error is drained in the background from the start, so ffmpeg cannot stall on a
        // full pipe while frames are written.
        _ffmpegErrors = _ffmpeg.StandardError.ReadToEndAsync();
    }

    public void WriteFrame(byte[] bgra, int stride, long timestamp100ns)
    {
        // At 30 fps, 5,000,000 (0.5 s) gives frame 15. A first frame with a late timestamp still
        // lands at position 0, because no filler is written before it.
        long index = timestamp100ns * _fps / 10_000_000;
        // Hueco: se repite el último fotograma hasta la posición de este.
        while (_hasFrame && _framesWritten < index) WriteCurrent();
        // A frame whose position is already filled is dropped.
        if (_framesWritten > index) return;
        for (int y = 0; y < _height; y++)
            Buffer.BlockCopy(bgra, y * stride, _frame, y * _width * 4, _width * 4);
        _hasFrame = true;
        WriteCurrent();
    }

    private void WriteCurrent()
    {
        _ffmpeg.StandardInput.BaseStream.Write(_frame, 0, _frame.Length);
        _framesWritten++;
    }

    public void WriteAudio(AudioChunk chunk)
    {
        if (_audio is null) return;
        // The byte offset is the start in frames × 4, e.g. 5,000,000 (0.5 s) gives 24,000 frames
        // and byte 96,000. Each chunk lands in place whatever order chunks arrive in.
        _audio.Position = chunk.Start100ns * AudioChunk.SampleRate / 10_000_000 * AudioChunk.BytesPerFrame;
        _audio.Write(chunk.Pcm, 0, chunk.Pcm.Length);
    }

    public void Complete()
    {
        if (_completed) return;
        _completed = true;
        _ffmpeg.StandardInput.Close();
        _ffmpeg.WaitForExit();
        if (_ffmpeg.ExitCode != 0) throw new IOException("ffmpeg no pudo codificar el vídeo: " + _ffmpegErrors.Result);
        if (!_includeAudio) return;
        _audio!.Dispose();
        using var mux = StartFfmpeg($"-i \"{_videoPath}\" -f s16le -ar {AudioChunk.SampleRate} -ac {AudioChunk.Channels} " +
            $"-i \"{_audioPath}\" -c:v copy -c:a aac -b:a 160k \"{_path}\"", false);
        // Reading all of standard error before waiting keeps the muxing process from blocking on
        // the pipe.
        var errors = mux.StandardError.ReadToEnd();
        mux.WaitForExit();
        if (mux.ExitCode != 0) throw new IOException("ffmpeg no pudo añadir el audio: " + errors);
        // This is reached only when both ffmpeg runs succeed; after an exception, Dispose removes
        // the temporary files.
        File.Delete(_videoPath);
        File.Delete(_audioPath);
    }

    private static Process StartFfmpeg(string arguments, bool input) =>
        Process.Start(new ProcessStartInfo("ffmpeg", "-y -loglevel error " + arguments)
        {
            UseShellExecute = false, RedirectStandardInput = input, RedirectStandardError = true, CreateNoWindow = true,
        })!;

    public void Dispose()
    {
        if (!_completed)
        {
            try { _ffmpeg.StandardInput.Close(); } catch (IOException) { }
            if (!_ffmpeg.WaitForExit(5000)) _ffmpeg.Kill();
        }
        _ffmpeg.Dispose();
        _audio?.Dispose();
        if (_includeAudio && File.Exists(_audioPath)) File.Delete(_audioPath);
        if (_includeAudio && File.Exists(_videoPath)) File.Delete(_videoPath);
    }
}
