using FontIcon2Image.Rendering;
using FontIcon2Image.Services;

namespace FontIcon2Image.Tests;

/// <summary>Settings go to the one settings file in AppPaths.DataFolder, so these take turns.</summary>
[Collection("Diagnostics")]
public class AppSettingsTests
{
    private static string SettingsFile => Path.Combine(AppPaths.DataFolder, "settings.json");

    [Fact]
    public void SavedSettingsLoadAgain()
    {
        new AppSettings
        {
            Font = "Entypo", ExportSizes = [16, 48], ExportIco = true, Fit = GlyphFit.Trim,
            Theme = AppTheme.Dark, AnimationFile = "/tmp/wave.iconanim", WindowWidth = 1000,
        }.Save();

        var loaded = AppSettings.Load();

        Assert.Equal("Entypo", loaded.Font);
        Assert.Equal([16, 48], loaded.ExportSizes);
        Assert.True(loaded.ExportIco);
        Assert.Equal(GlyphFit.Trim, loaded.Fit);
        Assert.Equal(AppTheme.Dark, loaded.Theme);
        Assert.Equal("/tmp/wave.iconanim", loaded.AnimationFile);
        Assert.Equal(1000, loaded.WindowWidth);
    }

    [Fact]
    public void AnUnreadableFileGivesTheDefaults()
    {
        Directory.CreateDirectory(AppPaths.DataFolder);
        File.WriteAllText(SettingsFile, "{ not json");

        var loaded = AppSettings.Load();

        Assert.Null(loaded.Font);
        Assert.Equal([32, 64, 256], loaded.ExportSizes);
        Assert.Equal(AppTheme.System, loaded.Theme);
    }
}
