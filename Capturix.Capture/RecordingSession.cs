using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Capturix.Common;
using Capturix.Core.Capture;
using Capturix.Core.Recording;

namespace Capturix.Capture;

/// <summary>
/// Una grabación de una región: cuenta atrás 3-2-1 en la barra de control, luego captura la región a
/// los fps pedidos (con el cursor si se pide) hacia MP4 o GIF, con audio en MP4. El tiempo en pausa
/// no cuenta. <see cref="Completion"/> da la ruta guardada, o null si se paró durante la cuenta atrás.
/// </summary>
internal sealed class RecordingSession : IDisposable
{
    private readonly Rectangle _region;
    private readonly RecordingFormat _format;
    private readonly string _path, _formatName;
    private readonly int _fps;
    private readonly bool _cursor, _systemAudio, _microphone;
    private readonly TaskCompletionSource<string?> _completion = new();
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// The ticker fires once a second for the countdown and every 500 ms once recording starts.
    /// </summary>
    private readonly System.Windows.Forms.Timer _ticker = new() { Interval = 1000 };
    private RecordingControlBar? _bar;
    private IFrameSink? _sink;
    private AudioRecorder? _audio;
    private Task? _loop;
    private int _countdown = 3;
    /// <summary>
    /// These flags are set on the UI thread and read by the capture loop on a pool thread.
    /// </summary>
    private volatile bool _stopping, _paused;

    /// <summary>
    /// fps is raised to at least 1 because the capture loop and the sinks divide by it.
    /// </summary>
    public RecordingSession(Rectangle region, RecordingFormat format, string path, int fps,
        bool cursor, bool systemAudio, bool microphone)
    {
        (_region, _format, _path, _fps, _cursor, _systemAudio, _microphone) = (region, format, path, Math.Max(1, fps), cursor, systemAudio, microphone);
        _formatName = format == RecordingFormat.Mp4 ? "MP4" : "GIF";
        _ticker.Tick += (_, _) => Tick();
    }

    public Task<string?> Completion => _completion.Task;

    public void Begin()
    {
        _bar = new RecordingControlBar(_region, _formatName);
        _bar.StopClicked += (_, _) => _ = StopAsync();
        _bar.PauseClicked += (_, _) => TogglePause();
        _bar.ShowCountdown(_countdown);
        _bar.Show();
        _ticker.Start();
    }

    private void Tick()
    {
        // Once a sink exists, a tick only refreshes the elapsed time shown on the bar.
        if (_sink is not null) { _bar?.ShowRecording(_clock.Elapsed, _paused, _formatName); return; }
        // Begin shows 3 and the next two ticks show 2 and 1. Capture starts on the third tick,
        // about three seconds after Begin.
        if (--_countdown > 0) { _bar?.ShowCountdown(_countdown); return; }
        try
        {
            StartCapturing();
        }
        catch (Exception ex)
        {
            // If starting fails, the ticker stops so the next tick does not try again, and
            // Completion faults.
            _ticker.Stop();
            _completion.TrySetException(ex);
        }
    }

    private void StartCapturing()
    {
        // Mp4Sink recorta a lados pares, como pide H.264 en yuv420p.
        var (width, height) = (_region.Width, _region.Height);
        if (_format == RecordingFormat.Mp4)
        {
            var mp4 = new Mp4Sink(_path, width, height, _fps, _systemAudio || _microphone);
            _sink = mp4;
            if (_systemAudio || _microphone)
            {
                // Audio chunks arrive on another thread. Locking on mp4, which is the same object
                // as _sink, orders them with frame writes and with Complete.
                _audio = new AudioRecorder(_systemAudio, _microphone, chunk => { lock (mp4) mp4.WriteAudio(chunk); });
                _audio.Start();
            }
        }
        else _sink = new GifSink(_path, width, height, _fps);
        // The clock starts only here, so the countdown is not part of any timestamp.
        _clock.Start();
        _ticker.Interval = 500;
        _bar?.ShowRecording(TimeSpan.Zero, false, _formatName);
        _loop = Task.Run(() => CaptureLoop(_region));
        Log.Info($"Grabando {_formatName} de {width}x{height} a {_fps} fps en {_path}");
    }

    private void CaptureLoop(Rectangle area)
    {
        var bytes = new byte[area.Width * area.Height * 4];
        long frame = 0;
        while (!_stopping)
        {
            // Due time is in 100 ns ticks. At 30 fps, frame 3 is due at 1,000,000 ticks, which is
            // 0.1 s.
            long due = frame * 10_000_000 / _fps;
            // While paused the clock is stopped, so timestamps resume where they left off and the
            // pause leaves no gap.
            if (_paused || _clock.Elapsed.Ticks < due) { Thread.Sleep(5); continue; }
            var timestamp = _clock.Elapsed.Ticks;
            using (var bitmap = ScreenCapture.Capture(area))
            {
                // Cursor.Position is in screen coordinates. Subtracting the region origin turns it
                // into bitmap coordinates.
                if (_cursor) DrawCursor(bitmap, Cursor.Position - (Size)area.Location);
                var data = bitmap.LockBits(new Rectangle(Point.Empty, area.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < area.Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * area.Width * 4, area.Width * 4);
                bitmap.UnlockBits(data);
            }
            // bytes is reused for every frame. GifSink and Mp4Sink copy out of it inside
            // WriteFrame.
            lock (_sink!) _sink.WriteFrame(bytes, area.Width * 4, timestamp);
            // The next due frame is the slot after this timestamp's slot, so slots missed by a
            // slow capture are skipped, not caught up. At 30 fps a capture at 0.25 s is slot 7, so
            // frame 8 is next.
            frame = timestamp * _fps / 10_000_000 + 1;
        }
    }

    /// <summary>Flecha blanca con borde negro con la punta en el punto del cursor.</summary>
    private static void DrawCursor(Bitmap bitmap, Point tip)
    {
        using var g = Graphics.FromImage(bitmap);
        Point[] arrow = [tip, new(tip.X, tip.Y + 16), new(tip.X + 4, tip.Y + 12), new(tip.X + 7, tip.Y + 18),
                         new(tip.X + 9, tip.Y + 17), new(tip.X + 6, tip.Y + 11), new(tip.X + 11, tip.Y + 11)];
        g.FillPolygon(Brushes.White, arrow);
        g.DrawPolygon(Pens.Black, arrow);
    }

    private void TogglePause()
    {
        // Pause does nothing during the countdown.
        if (_sink is null) return;
        _paused = !_paused;
        if (_paused) _clock.Stop(); else _clock.Start();
        if (_audio is not null) _audio.Paused = _paused;
        _bar?.ShowRecording(_clock.Elapsed, _paused, _formatName);
    }

    public async Task StopAsync()
    {
        if (!BeginStop()) return;
        _bar?.ShowSaving();
        // Finish runs off the UI thread because it waits for the capture loop and for ffmpeg.
        await Task.Run(Finish);
    }

    /// <summary>Termina el archivo en este hilo: la bandeja se cierra justo después.</summary>
    public void StopForExit()
    {
        if (!BeginStop()) return;
        Finish();
        if (Completion.IsFaulted) Log.Error("No se pudo terminar la grabación al salir", Completion.Exception);
    }

    /// <summary>False si ya se estaba parando.</summary>
    private bool BeginStop()
    {
        if (_stopping) return false;
        _stopping = true;
        _ticker.Stop();
        return true;
    }

    /// <summary>Espera a la captura, cierra el archivo y resuelve <see cref="Completion"/>.</summary>
    private void Finish()
    {
        try
        {
            // The loop has to finish before the sink completes. _stopping is already set, so the
            // loop exits on its next pass.
            _loop?.Wait();
            _audio?.Stop();
            if (_sink is not null) lock (_sink) _sink.Complete();
            // There is no sink when the stop came during the countdown, so the result is null.
            _completion.TrySetResult(_sink is null ? null : _path);
        }
        catch (Exception ex)
        {
            _completion.TrySetException(ex);
        }
    }

    /// <summary>
    /// Dispose does not stop the session; stopping goes through StopAsync or StopForExit.
    /// </summary>
    public void Dispose()
    {
        _ticker.Dispose();
        _bar?.Dispose();
        _audio?.Dispose();
        _sink?.Dispose();
    }
}
