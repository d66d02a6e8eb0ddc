using System.Text.Json;
using Capturix.Common.Storage;

namespace Capturix.Common;

/// <summary>Ajustes del usuario, guardados en settings.json.</summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// The settings live in the roaming application data folder, while the log lives in the local
    /// one.
    /// </summary>
    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Capturix", "settings.json");

    /// <summary>Carpeta elegida con "Otra carpeta…"; vacía si nunca se eligió.</summary>
    public string LibraryFolder { get; set; } = "";
    public string SaveLocation { get; set; } = Storage.SaveLocation.Local;
    public string Theme { get; set; } = ThemeMode.System;
    /// <summary>"all" = todo el escritorio; "cursor" = el monitor bajo el cursor.</summary>
    public string FullScreenMode { get; set; } = "all";
    public bool CopyToClipboard { get; set; } = true;
    public bool SavePngCopy { get; set; }
    public bool OpenEditorAfterCapture { get; set; }
    public bool ShowNotification { get; set; } = true;
    public bool RecordSystemAudio { get; set; }
    public bool RecordMicrophone { get; set; }
    public bool RecordCursor { get; set; } = true;
    public int VideoFps { get; set; } = 30;
    public int GifFps { get; set; } = 15;

    public string HotkeyRegion { get; set; } = "Ctrl+Shift+S";
    public string HotkeyFullScreen { get; set; } = "Ctrl+Shift+F";
    public string HotkeyActiveWindow { get; set; } = "Ctrl+Shift+W";
    public string HotkeyScrolling { get; set; } = "Ctrl+Shift+D";
    public string HotkeyCaptureText { get; set; } = "Ctrl+Shift+T";
    public string HotkeyRecordVideo { get; set; } = "Ctrl+Shift+R";
    public string HotkeyRecordGif { get; set; } = "Ctrl+Shift+G";

    public string ResolvedLibraryFolder => StorageLocations.Resolve(SaveLocation, LibraryFolder);

    public static AppSettings Load()
    {
        if (!File.Exists(SettingsPath)) return new AppSettings();
        try
        {
            // A file holding only null gives the defaults. Properties missing from the file keep
            // the initial values set above.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), Json) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Error($"No se pudo leer {SettingsPath}; se usan los valores por defecto", ex);
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Unlike Load, Save lets I/O errors reach the caller.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Carga, aplica el cambio, guarda y devuelve los ajustes resultantes.</summary>
    public static AppSettings Update(Action<AppSettings> change)
    {
        // The file is read again here, so a change written since this process last loaded the
        // settings is kept.
        var settings = Load();
        change(settings);
        settings.Save();
        return settings;
    }
}
