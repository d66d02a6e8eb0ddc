namespace Capturix.Core.Recording;

public enum RecordingFormat { Mp4, Gif }

/// <summary>Destino de los fotogramas de una grabación.</summary>
public interface IFrameSink : IDisposable
{
    /// <summary>Un fotograma BGRA del tamaño del destino; la marca de tiempo en unidades de 100 ns desde el inicio.</summary>
    void WriteFrame(byte[] bgra, int stride, long timestamp100ns);

    /// <summary>Termina el archivo.</summary>
    void Complete();
}

/// <summary>Bloque de audio PCM de 16 bits, 48 kHz, estéreo, colocado por su inicio.</summary>
public sealed record AudioChunk(byte[] Pcm, long Start100ns, long Duration100ns)
{
    public const int SampleRate = 48_000, Channels = 2, BytesPerFrame = 4;
}
