using Microsoft.Win32;

namespace Capturix.Common.Storage;

/// <summary>
/// Dónde pueden guardarse las capturas: en este equipo, en la carpeta de OneDrive o de Google
/// Drive para escritorio (si la app está instalada) o en una carpeta propia.
/// </summary>
public static class StorageLocations
{
    private const string AppFolder = "Capturix";
    private const string OneDriveName = "OneDrive";
    private const string GoogleDriveName = "Google Drive";

    public static string LocalFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), AppFolder);

    /// <summary>Raíz de OneDrive: Windows la anuncia en las variables de entorno de la app.</summary>
    private static string? OneDriveRoot =>
        new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }
            .Select(Environment.GetEnvironmentVariable)
            .FirstOrDefault(d => !string.IsNullOrEmpty(d) && Directory.Exists(d));

    /// <summary>"Mi unidad" de Google Drive para escritorio, bajo su punto de montaje del registro.</summary>
    private static string? GoogleDriveRoot
    {
        get
        {
            if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Google\DriveFS", "DefaultMountPoint", null) is not string mount
                || mount.Length == 0)
                return null;
            // Una letra de unidad ("G") se monta como "G:\".
            if (mount.Length == 1) mount += @":\";
            return new[] { "My Drive", "Mi unidad" }.Select(d => Path.Combine(mount, d)).FirstOrDefault(Directory.Exists)
                   ?? (Directory.Exists(mount) ? Path.Combine(mount, "My Drive") : null);
        }
    }

    public static IReadOnlyList<StorageTarget> GetTargets(string libraryFolder)
    {
        var oneDrive = OneDriveRoot;
        var google = GoogleDriveRoot;
        return
        [
            new(SaveLocation.Local, "Este equipo", LocalFolder, true, null),
            new(SaveLocation.OneDrive, OneDriveName, oneDrive is null ? "" : Path.Combine(oneDrive, AppFolder),
                oneDrive is not null, oneDrive is null ? null : SyncWarningFor(oneDrive)),
            new(SaveLocation.GoogleDrive, GoogleDriveName, google is null ? "" : Path.Combine(google, AppFolder),
                google is not null, google is null ? null : SyncWarningFor(google)),
            new(SaveLocation.Custom, "Otra carpeta", libraryFolder, !string.IsNullOrEmpty(libraryFolder), null),
        ];
    }

    /// <summary>Carpeta de un destino; uno no disponible cae en la carpeta local.</summary>
    public static string Resolve(string kind, string folder)
    {
        var target = GetTargets(folder).FirstOrDefault(t => t.Kind == kind);
        return target is { IsAvailable: true } ? target.Folder : LocalFolder;
    }

    /// <summary>Nombre del servicio que sincroniza esa carpeta, o null si solo está en este equipo.</summary>
    public static string? SyncProviderOf(string folder)
    {
        if (IsUnder(folder, OneDriveRoot)) return OneDriveName;
        if (IsUnder(folder, GoogleDriveRoot)) return GoogleDriveName;
        return null;
    }

    /// <summary>Aviso si la app que sincroniza esa carpeta no tiene ninguna cuenta con sesión iniciada.</summary>
    public static string? SyncWarningFor(string folder) => SyncProviderOf(folder) switch
    {
        OneDriveName when Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\OneDrive\Accounts\Personal", "UserEmail", null) is null
                          && Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\OneDrive\Accounts\Business1", "UserEmail", null) is null
            => "OneDrive no tiene ninguna sesión iniciada: las capturas se quedarán en este equipo hasta que inicies sesión.",
        GoogleDriveName when !Directory.Exists(GoogleDriveRoot)
            => "Google Drive no tiene ninguna sesión iniciada: las capturas no se subirán hasta que inicies sesión.",
        _ => null,
    };

    private static bool IsUnder(string folder, string? root)
    {
        if (string.IsNullOrEmpty(folder) || root is null) return false;
        static string WithSeparator(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
        return WithSeparator(folder).StartsWith(WithSeparator(root), StringComparison.OrdinalIgnoreCase);
    }
}
