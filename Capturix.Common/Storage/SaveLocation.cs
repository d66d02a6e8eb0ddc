namespace Capturix.Common.Storage;

public static class SaveLocation
{
    public const string Local = "local";
    public const string OneDrive = "onedrive";
    public const string GoogleDrive = "googledrive";
    public const string Custom = "custom";
}
