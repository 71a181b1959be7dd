// SKELETON: replaced by the Convert tab work.
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontIcon2Image.Models;
using FontIcon2Image.Rendering;
using FontIcon2Image.Services;

namespace FontIcon2Image.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public MainViewModel(AppSettings settings)
    {
        Updates = new UpdateCheck(settings.CheckForUpdates);
        Animation = new AnimationViewModel(this, settings);
    }

    public UpdateCheck Updates { get; }
    public AnimationViewModel Animation { get; }
    public IReadOnlyList<Glyph> Glyphs => [];
    [ObservableProperty] public partial string SearchText { get; set; } = "";

    /// <summary>The glyphs selected in the palette.</summary>
    public IReadOnlyList<Glyph> SelectedGlyphs { get; private set; } = [];

    /// <summary>The Convert tab's current style.</summary>
    public IconStyle Style => new();

    /// <summary>Where exports are written.</summary>
    [ObservableProperty] public partial string OutputFolder { get; set; } = AppSettings.DefaultOutputFolder;

    public void UpdateSelection(IReadOnlyList<Glyph> glyphs) => SelectedGlyphs = glyphs;
    public void CloseImage() { }
    public void LoadImage(string path) { }
    [RelayCommand] private void CancelExport() => Animation.CancelExportCommand.Execute(null);
    public void SaveTo(AppSettings settings) => Animation.SaveTo(settings);
}
