using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FontIcon2Image.Animation;

/// <summary>An animation being made: the canvas, its timing and background, and the layers drawn
/// on it, bottom first. The defaults are those of a new <see cref="SceneFile.Document"/>.</summary>
public sealed partial class Scene : ObservableObject
{
    /// <summary>The frame rates offered; a recipe naming any other comes back at 25.</summary>
    public static IReadOnlyList<int> FrameRates { get; } = [10, 12, 15, 20, 24, 25, 30, 50, 60];

    [ObservableProperty] public partial int Width { get; set; } = 256;
    [ObservableProperty] public partial int Height { get; set; } = 256;

    /// <summary>Length of one run, in seconds.</summary>
    [ObservableProperty] public partial double Duration { get; set; } = 2;

    [ObservableProperty] public partial int FrameRate { get; set; } = 25;

    /// <summary>Clear by default, so the animation sits on whatever it's shown on.</summary>
    [ObservableProperty] public partial Color Background { get; set; } = Color.FromArgb(0, 255, 255, 255);

    /// <summary>Corner radius of the whole canvas, as a percentage of its shorter side.</summary>
    [ObservableProperty] public partial double CornerRadius { get; set; }

    [ObservableProperty] public partial BackgroundEffect BackgroundEffect { get; set; }
    [ObservableProperty] public partial Color Background2 { get; set; } = Color.FromRgb(0, 120, 212);
    [ObservableProperty] public partial int BackgroundCycles { get; set; } = 1;

    /// <summary>Always the same list: a file that is opened refills it, so whatever watches it keeps watching.</summary>
    public ObservableCollection<SceneLayer> Layers { get; } = [];
}
