using System.Text.Json;
using System.Text.Json.Serialization;

namespace MobileVNC.WindowsAgent.Core;

public sealed class AppSettings
{
    public string RelayUrl { get; set; } = "wss://relay.example";
    public bool StartWithWindows { get; set; }
    public int JpegQuality { get; set; } = 75;
    public int ActiveFps { get; set; } = 20;
    public int BackgroundFps { get; set; } = 2;

    private static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MobileVNC");
    private static readonly string SettingsPath = Path.Combine(SettingsDir, "settings.json");
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
            }
        }
        catch
        {
            // Corrupt settings file — return defaults
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            var json = JsonSerializer.Serialize(this, JsonOptions);
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
            // Ignore save failures — settings are not critical
        }
    }
}
