using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Capturix.Core.Recording;

/// <summary>
/// Audio de una grabación: sonido del sistema (bucle de salida) y micrófono con NAudio. Las muestras
/// float del dispositivo pasan a bloques PCM de 16 bits, 48 kHz, estéreo; con las dos fuentes
/// activas se mezclan. En pausa lo que llega se descarta y el reloj de audio no avanza.
/// </summary>
public sealed class AudioRecorder : IDisposable
{
    /// <summary>Si una fuente calla más de esto mientras la otra suena, se rellena con silencio.</summary>
    private const int MaxLagFrames = AudioChunk.SampleRate / 5;
    private readonly List<IWaveIn> _devices = [];
    private readonly List<Queue<float>> _queues = [];
    private readonly Action<AudioChunk> _onChunk;
    private long _framesEmitted;

    public AudioRecorder(bool systemAudio, bool microphone, Action<AudioChunk> onChunk)
    {
        _onChunk = onChunk;
        if (systemAudio) Add(new WasapiLoopbackCapture());
        if (microphone) Add(new WasapiCapture());
    }

    public bool Paused { get; set; }

    private void Add(IWaveIn device)
    {
        var queue = new Queue<float>();
        device.DataAvailable += (_, e) => OnData(device.WaveFormat, queue, e.Buffer, e.BytesRecorded);
        _devices.Add(device);
        _queues.Add(queue);
    }

    public void Start() { foreach (var d in _devices) d.StartRecording(); }

    public void Stop() { foreach (var d in _devices) d.StopRecording(); }

    private void OnData(WaveFormat format, Queue<float> queue, byte[] buffer, int bytes)
    {
        lock (_queues)
        {
            if (Paused) return;
            foreach (var sample in ToStereo48k(format, buffer, bytes)) queue.Enqueue(sample);
            int ready = _queues.Min(q => q.Count);
            if (ready == 0 && queue.Count > MaxLagFrames * 2)
            {
                foreach (var other in _queues.Where(q => q.Count == 0))
                    for (int i = 0; i < queue.Count; i++) other.Enqueue(0);
                ready = queue.Count;
            }
            ready -= ready % 2;
            if (ready == 0) return;
            var pcm = new byte[ready * 2];
            for (int i = 0; i < ready; i++)
            {
                float mixed = 0;
                foreach (var q in _queues) mixed += q.Dequeue();
                var value = (short)(Math.Max(-1f, Math.Min(1f, mixed)) * short.MaxValue);
                pcm[i * 2] = (byte)value;
                pcm[i * 2 + 1] = (byte)(value >> 8);
            }
            long frames = ready / 2;
            _onChunk(new AudioChunk(pcm, _framesEmitted * 10_000_000 / AudioChunk.SampleRate, frames * 10_000_000 / AudioChunk.SampleRate));
            _framesEmitted += frames;
        }
    }

    /// <summary>Muestras float intercaladas del dispositivo a estéreo de 48 kHz (los dos primeros canales; mono se duplica).</summary>
    internal static IEnumerable<float> ToStereo48k(WaveFormat format, byte[] buffer, int bytes)
    {
        if (format.Encoding != WaveFormatEncoding.IeeeFloat || format.BitsPerSample != 32)
            throw new NotSupportedException($"Formato de audio no admitido: {format}");
        int channels = format.Channels, frames = bytes / 4 / channels;
        int outFrames = (int)((long)frames * AudioChunk.SampleRate / format.SampleRate);
        for (int o = 0; o < outFrames; o++)
        {
            int f = (int)((long)o * format.SampleRate / AudioChunk.SampleRate);
            yield return BitConverter.ToSingle(buffer, f * channels * 4);
            yield return BitConverter.ToSingle(buffer, (f * channels + Math.Min(1, channels - 1)) * 4);
        }
    }

    public void Dispose() { foreach (var d in _devices) d.Dispose(); }
}
