/*
 * Checks that settings saved by one SettingsStore come back from a new one, and that a missing or
 * corrupt file falls back to the defaults.
 */
using LordaVan.Win.Models;
using LordaVan.Win.Services;

namespace LordaVan.Win.Tests;

/// <summary>
/// On Linux ApplicationData is XDG_CONFIG_HOME, so each test points it at a folder of its own; the
/// tests of one class run one after another.
/// </summary>
public sealed class SettingsStoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("lordavan-settings-").FullName;

    public SettingsStoreTests()
    {
        // This must be set before any store is built, because a store fixes its path when it is
        // constructed.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void NextStoreLoadsWhatWasSaved()
    {
        // Every field differs from its default, so a field that fails to round-trip shows up.
        new SettingsStore().Save(new AppConfiguration
        {
            InputPortName = "COM3",
            OutputPortName = "COM20",
            BaudRate = 19200,
            OutputFormat = OutputFormat.Dingjian,
            WeightUnit = WeightUnit.Jin,
            OverlayLeft = 320.5,
            OverlayTop = 48
        });

        var loaded = new SettingsStore().Load();

        Assert.Equal(
            ("COM3", "COM20", 19200, OutputFormat.Dingjian, WeightUnit.Jin, 320.5, 48.0),
            (loaded.InputPortName, loaded.OutputPortName, loaded.BaudRate, loaded.OutputFormat, loaded.WeightUnit, loaded.OverlayLeft, loaded.OverlayTop));
    }

    [Fact]
    public void MissingOrCorruptFileLoadsTheDefaults()
    {
        var store = new SettingsStore();
        Assert.Equal(9600, store.Load().BaudRate);

        // This is the folder and file name the store uses; the broken JSON must give the defaults
        // rather than throw.
        Directory.CreateDirectory(Path.Combine(folder, "LordaVan"));
        File.WriteAllText(Path.Combine(folder, "LordaVan", "settings.json"), "{ not json");
        Assert.Equal(9600, store.Load().BaudRate);
    }
}
