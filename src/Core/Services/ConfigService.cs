using System.Text.Json;

namespace Apricot.Core.Services;

/// <summary>
/// Settings kept in settings.json in the per-user folder; a missing file or key means its default.
/// </summary>
public static class ConfigService
{
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The per-user folder that also holds apricot.db and MainWindow's conversation.id.
    /// </summary>
    public static string AppDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Apricot");

    private static string SettingsPath => Path.Combine(AppDataFolder, "settings.json");

    public static string GetServerUrl() => Load().ServerUrl.TrimEnd('/');

    public static string GetModel() => Load().Model;

    public static bool GetShowSteps() => Load().ShowSteps;

    public static void SetShowSteps(bool showSteps)
    {
        var settings = Load();
        settings.ShowSteps = showSteps;
        Directory.CreateDirectory(AppDataFolder);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, _jsonOptions));
    }

    private static Settings Load()
    {
        if (!File.Exists(SettingsPath))
            return new Settings();
        return JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) ?? new Settings();
    }

    private sealed class Settings
    {
        public string ServerUrl { get; set; } = "https://api.product-site.example";
        public string Model { get; set; } = "gpt-4o-mini";
        public bool ShowSteps { get; set; } = true;
    }
}
