using System.IO;

namespace SolviFen;

/// <summary>
/// Settings for the launcher. BaseUrl ends with a slash because ManifestUrl and FileUrl append to
/// it directly. The environment variable LAUNCHER_HOST, when set, replaces the download host; it
/// ends with a slash too, for example "http://127.0.0.1:8080/".
/// </summary>
public static class LauncherConfig
{
    public static string DownloadHost => Environment.GetEnvironmentVariable("LAUNCHER_HOST") ?? "https://downloads.example/";
    public static string BaseUrl            => DownloadHost + "otclient/";
    public const string ManifestFile       = "manifest.json";
    public static string BootstrapZipUrl => DownloadHost + "downloads/otclient.zip";
    public const string ClientFolderName   = "Dramevan";
    public const string ClientExe          = "otclient.exe";

    public const int  ParallelDownloads = 8;
    public const bool RemoveUnknownFiles = true;

    public const string ServerName = "Dramevan";

    public static string ManifestUrl    => BaseUrl + ManifestFile;
    public static string AppDirectory   => AppDomain.CurrentDomain.BaseDirectory;
    public static string ClientFolderPath => Path.Combine(AppDirectory, ClientFolderName);
    public static string ClientExePath    => Path.Combine(ClientFolderPath, ClientExe);

    public static string FileUrl(string relativePath)
    {
        // Each path segment is escaped on its own so that separators survive. For example,
        // "data/my map.otbm" becomes "data/my%20map.otbm".
        string[] parts = relativePath.Replace('\\', '/').Split('/');
        for (int i = 0; i < parts.Length; i++)
            parts[i] = Uri.EscapeDataString(parts[i]);
        return BaseUrl + string.Join("/", parts);
    }

    /// <summary>
    /// Files and folders that RemoveUnknown never deletes, even when they are absent from the
    /// manifest. An entry ending in "/" protects everything under that folder; any other entry must
    /// match one exact relative path.
    /// </summary>
    public static readonly string[] ProtectedRelativePaths =
    {
        ClientExe,
        "config.otml",
        "hotkeys.otml",
        "settings.otml",
        "minimap.otmm",
        "characterlist/",
        "screenshots/",
        "logs/",
        "crash_reports/",
    };
}
