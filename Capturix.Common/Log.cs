namespace Capturix.Common;

/// <summary>Registro de la aplicación: una línea por evento, con la hora, en el archivo de log.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Capturix", "capturix.log");

    public static void Info(string message) => Write("INFO ", message);

    /// <summary>
    /// ex is written with ToString, so its stack trace goes into the log.
    /// </summary>
    public static void Error(string message, Exception? ex) =>
        Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            // The lock orders writes within this process only.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
