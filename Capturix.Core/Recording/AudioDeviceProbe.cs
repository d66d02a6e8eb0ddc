/*
 * Opens the default loopback or capture device and records for a fixed time. Meanwhile it counts
 * bytes and tracks the loudest sample after the same conversion recordings use. It returns a
 * one-line report, and an exception thrown while opening, starting or stopping becomes the report
 * text instead.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Capturix.Core.Recording;

/// <summary>Comprueba un dispositivo de audio: lo abre, escucha un rato y dice su formato y el pico oído.</summary>
public static class AudioDeviceProbe
{
    public static string Probe(bool loopback, TimeSpan duration)
    {
        var name = loopback ? "Sonido del sistema (bucle de la salida predeterminada)" : "Micrófono (entrada predeterminada)";
        try
        {
            using IWaveIn device = loopback ? new WasapiLoopbackCapture() : new WasapiCapture();
            float peak = 0;
            long bytes = 0;
            device.DataAvailable += (_, e) =>
            {
                foreach (var sample in AudioRecorder.ToStereo48k(device.WaveFormat, e.Buffer, e.BytesRecorded))
                    peak = Math.Max(peak, Math.Abs(sample));
                bytes += e.BytesRecorded;
            };
            device.StartRecording();
            // Blocks the calling thread for the whole duration while the event handler fills peak
            // and bytes.
            Thread.Sleep(duration);
            device.StopRecording();
            var f = device.WaveFormat;
            return $"{name}: {f.Encoding} {f.SampleRate} Hz, {f.Channels} canales, {f.BitsPerSample} bits; " +
                   $"{bytes:N0} bytes en {duration.TotalSeconds:0.0} s, pico {peak:0.000}";
        }
        catch (Exception ex)
        {
            return $"{name}: no se pudo abrir ({ex.Message})";
        }
    }
}
