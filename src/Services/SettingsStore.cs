using System.Text.Json;
using LordaVan.Win.Models;

namespace LordaVan.Win.Services;

/// <summary>
/// Keeps the configuration in one JSON file under the user's application data folder, so every
/// setting survives a restart.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string settingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LordaVan",
        "settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults, so the program still starts.
    /// </summary>
    public AppConfiguration Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppConfiguration>(File.ReadAllText(settingsPath), JsonOptions) ?? new AppConfiguration();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppConfiguration();
        }
    }

    public void Save(AppConfiguration configuration)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(configuration, JsonOptions));
    }
}
