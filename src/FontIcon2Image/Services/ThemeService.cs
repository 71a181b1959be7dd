using System.Windows;
using FontIcon2Image.Models;

namespace FontIcon2Image.Services;

/// <summary>Applies the app theme.</summary>
public static class ThemeService
{
    /// <summary>Switch the whole app between Windows following, light and dark, live.</summary>
    public static void Apply(AppTheme theme)
    {
        // The three names match ThemeMode exactly, so the saved choice is handed over as-is.
        Application.Current.ThemeMode = theme switch
        {
            AppTheme.Light => ThemeMode.Light,
            AppTheme.Dark => ThemeMode.Dark,
            _ => ThemeMode.System,
        };
    }
}
