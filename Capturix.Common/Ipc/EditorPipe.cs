using System.IO.Pipes;
using System.Text;

namespace Capturix.Common.Ipc;

/// <summary>Canal con el editor ya abierto: le pasa la ruta a abrir por una tubería con nombre.</summary>
public static class EditorPipe
{
    public const string PipeName = "Capturix.Editor";
    private const int ConnectTimeoutMs = 300;

    /// <summary>Envía la ruta (una línea UTF-8); false enseguida si ningún editor escucha.</summary>
    public static bool TrySend(string path)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(ConnectTimeoutMs);
            var bytes = Encoding.UTF8.GetBytes(path + "\n");
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
