using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using FontIcon2Image.Rendering;

namespace FontIcon2Image.Services;

/// <summary>
/// How the app looks: follow Windows, or stay light or dark whatever Windows says. The names
/// match <c>System.Windows.ThemeMode</c> so the value can be handed over rather than remapped.
/// </summary>
public enum AppTheme { System, Light, Dark }

public sealed class AppSettings
{
    public string? Font { get; set; }
    public string? OutputFolder { get; set; }
    /// <summary>
    /// A list in the file replaces these defaults rather than adding to them.
    /// </summary>
    public int[] ExportSizes { get; set; } = [32, 64, 256];
    public bool ExportPng { get; set; } = true;
    public bool ExportJpg { get; set; }
    public bool ExportIco { get; set; }
    public string Foreground { get; set; } = "#FF000000";
    public string Background { get; set; } = "#00FFFFFF";
    public string BorderColor { get; set; } = "#FF000000";
    public double BorderWidth { get; set; }
    public double CornerRadius { get; set; }
    public double Padding { get; set; }
    public GlyphFit Fit { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public bool AnimationGif { get; set; } = true;
    public bool AnimationApng { get; set; }
    public bool AnimationWebP { get; set; } = true;
    public bool AnimationPngFrames { get; set; }
    public bool AnimationWebPLossy { get; set; } = true;
    public bool AnimationGifDither { get; set; } = true;
    public AppTheme Theme { get; set; } = AppTheme.System;

    /// <summary>The animation file the last project was kept as.</summary>
    public string? AnimationFile { get; set; }

    /// <summary>Whether the open animation has been changed since it was last kept.</summary>
    public bool AnimationUnsaved { get; set; }

    public double WindowWidth { get; set; } = 1200;
    public double WindowHeight { get; set; } = 820;
    public bool WindowMaximized { get; set; }

    public static string DefaultOutputFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "FontIcon2Image");

    private static string FilePath => Path.Combine(AppPaths.DataFolder, "settings.json");

    /// <summary>
    /// Enums are stored by name, so reordering AppTheme or GlyphFit keeps old files readable. A
    /// renamed member makes the whole file fall back to defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static AppSettings Load()
    {
        // Only the three exception kinds below are absorbed; any other reaches the caller.
        try
        {
            // A file holding just null also gives defaults. Properties the file lacks keep the
            // initial values above, so an older file still loads.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A settings file that can't be read is not worth stopping the app for.
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // On a first run the data folder doesn't exist yet, so it is created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Lost settings are not an error worth surfacing.
        }
    }
}
