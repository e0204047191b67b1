/*
 * Holds user settings stored as indented JSON in a file under the roaming application-data folder.
 * Load falls back to defaults when the file is missing, unreadable or deserializes to null.
 * Properties absent from the file keep their initializer defaults. Save rewrites the whole file
 * and silently ignores I/O errors.
 */
using System.IO;
using System.Text.Json;

namespace VideoDownloader.App.Services;

public class AppSettings
{
    public string DownloadFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "VideoD");

    /// <summary>
    /// No control changes this, and it is read only when the manager is built, so an edited file
    /// takes effect on the next start.
    /// </summary>
    public int MaxConcurrent { get; set; } = 2;

    public string Quality { get; set; } = "best";

    // Lab ayarları (hepsi varsayılan kapalı)
    public bool UseBrowserCookies { get; set; }
    public bool DownloadSubtitles { get; set; }
    public bool AllowPlaylist { get; set; }
    public bool SingleConnection { get; set; }

    internal static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VideoD", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // Creates the folder for the first save. CreateDirectory does nothing if it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
