/*
 * Holds the main window's palette, Convert tab and settings state: the constructor restores it
 * from AppSettings and SaveTo writes it back. Each style property change runs Restyle, which
 * builds a fresh IconStyle from the colour text and numbers, and then RefreshPreview renders a
 * 256-pixel preview. An opened picture takes the place of the glyph selection in both the preview
 * and Export. A picture that fails to load blanks the preview until CloseImage clears the problem.
 * Export hands the sources, style and parsed sizes to IconExporter and reports progress through
 * ExportDone and ExportTotal, sharing a CancellationTokenSource with CancelExport.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontIcon2Image.Licensing;
using FontIcon2Image.Models;
using FontIcon2Image.Rendering;
using FontIcon2Image.Services;
using Microsoft.Win32;

namespace FontIcon2Image.ViewModels;

/// <summary>The main window: the glyph palette, the Convert tab and the gear menu's settings.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private const int PreviewSize = 256;
    private const string ClipboardBusy = "Couldn't copy: another program is using the clipboard. Try again in a moment.";

    /// <summary>
    /// When set, this picture is used instead of the selected glyphs, both in the preview and in
    /// Export.
    /// </summary>
    private PictureIcon? _picture;
    /// <summary>
    /// Non-null only while Export is awaiting, so CancelExport has a source to cancel.
    /// </summary>
    private CancellationTokenSource? _export;
    /// <summary>
    /// Kept here so SaveTo can write back whatever SetTheme last applied.
    /// </summary>
    private AppTheme _theme;

    public MainViewModel(AppSettings settings)
    {
        // The theme's brushes are what the window is drawn with, so it goes first.
        _theme = settings.Theme;
        ThemeService.Apply(_theme);

        // Updates must exist before CheckForUpdates is assigned, because a change to that property
        // runs OnCheckForUpdatesChanged, which writes Updates.Enabled.
        Updates = new UpdateCheck(settings.CheckForUpdates);
        CheckForUpdates = settings.CheckForUpdates;
        // A saved font name that is no longer in the menu falls back to IconFont.Default.
        SelectedFont = IconFont.Menu.FirstOrDefault(f => f.DisplayName == settings.Font) ?? IconFont.Default;
        Foreground = settings.Foreground;
        Background = settings.Background;
        BorderColor = settings.BorderColor;
        // Saved numbers outside their range are pulled to the nearest end; for example, a saved
        // border width of 35 becomes 20.
        BorderWidth = Math.Clamp(settings.BorderWidth, 0, 20);
        CornerRadius = Math.Clamp(settings.CornerRadius, 0, 50);
        Padding = Math.Clamp(settings.Padding, 0, 40);
        Fit = settings.Fit;
        // Turns the saved list [32, 64, 256] into the text "32, 64, 256", which ParseSizes reads
        // back.
        Sizes = string.Join(", ", settings.ExportSizes);
        ExportPng = settings.ExportPng;
        ExportJpg = settings.ExportJpg;
        ExportIco = settings.ExportIco;
        OutputFolder = settings.OutputFolder ?? AppSettings.DefaultOutputFolder;

        IsFreeVersion = !LicenceState.IsLicensed;
        // Follows later licence changes, so IsFreeVersion turns false once activation succeeds
        // while the window is open.
        LicenceState.Changed += () => IsFreeVersion = !LicenceState.IsLicensed;

        // Created last, after every Convert setting has been restored, and given this view model
        // and the same settings.
        Animation = new AnimationViewModel(this, settings);
    }

    public UpdateCheck Updates { get; }
    public AnimationViewModel Animation { get; }

    /// <summary>The Unlock button shows only while this is true.</summary>
    [ObservableProperty] public partial bool IsFreeVersion { get; private set; }

    [ObservableProperty] public partial bool CheckForUpdates { get; set; }

    partial void OnCheckForUpdatesChanged(bool value) => Updates.Enabled = value;

    public IReadOnlyList<IconFont> Fonts => IconFont.Menu;

    /// <summary>
    /// Glyphs is recomputed on every read, so changing the font or the search text raises its
    /// change notice and the palette is filtered again.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Glyphs))]
    public partial IconFont SelectedFont { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Glyphs))]
    public partial string SearchText { get; set; } = "";

    /// <summary>The chosen font's glyphs that match the search box.</summary>
    public IReadOnlyList<Glyph> Glyphs => GlyphSearch.Filter(SelectedFont.Glyphs, SearchText);

    /// <summary>The glyphs selected in the palette.</summary>
    [ObservableProperty] public partial IReadOnlyList<Glyph> SelectedGlyphs { get; private set; } = [];

    // Colours as #AARRGGBB text. Empty until the constructor sets them: each one set restyles, reading the others.
    [ObservableProperty] public partial string Foreground { get; set; } = "";
    [ObservableProperty] public partial string Background { get; set; } = "";
    [ObservableProperty] public partial string BorderColor { get; set; } = "";
    [ObservableProperty] public partial double BorderWidth { get; set; }
    [ObservableProperty] public partial double CornerRadius { get; set; }
    [ObservableProperty] public partial double Padding { get; set; }
    [ObservableProperty] public partial GlyphFit Fit { get; set; }

    /// <summary>
    /// Each of these seven handlers rebuilds Style and redraws the preview, so every keystroke in a
    /// colour box re-renders.
    /// </summary>
    partial void OnForegroundChanged(string value) => Restyle();
    partial void OnBackgroundChanged(string value) => Restyle();
    partial void OnBorderColorChanged(string value) => Restyle();
    partial void OnBorderWidthChanged(double value) => Restyle();
    partial void OnCornerRadiusChanged(double value) => Restyle();
    partial void OnPaddingChanged(double value) => Restyle();
    partial void OnFitChanged(GlyphFit value) => Restyle();

    /// <summary>The Convert tab's current style.</summary>
    [ObservableProperty] public partial IconStyle Style { get; private set; } = new();

    [ObservableProperty] public partial BitmapSource? Preview { get; private set; }
    [ObservableProperty] public partial string PreviewName { get; private set; } = "";
    [ObservableProperty] public partial string PreviewCode { get; private set; } = "";

    /// <summary>Why the last image couldn't be opened; shown where the preview would be.</summary>
    [ObservableProperty] public partial string ImageProblem { get; private set; } = "";

    /// <summary>The export sizes in pixels, as typed: "32, 64, 256".</summary>
    [ObservableProperty] public partial string Sizes { get; set; }

    [ObservableProperty] public partial bool ExportPng { get; set; }
    [ObservableProperty] public partial bool ExportJpg { get; set; }
    [ObservableProperty] public partial bool ExportIco { get; set; }

    /// <summary>Where exports are written.</summary>
    [ObservableProperty] public partial string OutputFolder { get; set; }

    [ObservableProperty] public partial int ExportDone { get; private set; }
    [ObservableProperty] public partial int ExportTotal { get; private set; }

    /// <summary>The last thing a copy or an export has to say.</summary>
    [ObservableProperty] public partial string Status { get; private set; } = "";

    /// <summary>
    /// Takes the palette's whole selection; the preview and CopyCharacter use only its first glyph,
    /// while Export uses all of them.
    /// </summary>
    public void UpdateSelection(IReadOnlyList<Glyph> glyphs)
    {
        SelectedGlyphs = glyphs;
        RefreshPreview();
    }

    /// <summary>Opens a picture to convert in place of the selected glyph.</summary>
    public void LoadImage(string path)
    {
        try
        {
            _picture = PictureIcon.Load(path);
            ImageProblem = "";
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // The previous picture is dropped as well. The non-empty ImageProblem then stops
            // RefreshPreview from falling back to the selected glyph, so the preview area shows
            // only the message.
            _picture = null;
            ImageProblem = $"Couldn't open {Path.GetFileName(path)}. {ex.Message}";
        }
        RefreshPreview();
    }

    [RelayCommand]
    public void CloseImage()
    {
        // Every click and arrow key in the list lands here; only redraw when there was something to close.
        if (_picture is null && ImageProblem.Length == 0)
        {
            return;
        }
        _picture = null;
        ImageProblem = "";
        RefreshPreview();
    }

    [RelayCommand]
    private void OpenImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open an image",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff;*.ico;*.webp|All files|*.*",
        };
        // ShowDialog returns a nullable bool, and only true means a file was chosen.
        if (dialog.ShowDialog() == true)
        {
            LoadImage(dialog.FileName);
        }
    }

    [RelayCommand]
    private void CopyImage()
    {
        if (Preview is null)
        {
            Status = "Pick an icon in the list, or open an image, first.";
            return;
        }
        // The copy goes through Watermark.Apply. The same bitmap is then placed on the clipboard
        // both as an image and as PNG bytes.
        var bitmap = Watermark.Apply(Preview);
        Status = ClipboardService.TrySetImage(bitmap, IconRenderer.EncodePng(bitmap)) ? "Copied the icon as a picture." : ClipboardBusy;
    }

    [RelayCommand]
    private void CopyCharacter()
    {
        if (SelectedGlyphs.FirstOrDefault() is not { } glyph)
        {
            Status = "Pick an icon in the list first.";
            return;
        }
        Status = ClipboardService.TrySetText(glyph.Character) ? $"Copied {glyph.Name} as a character." : ClipboardBusy;
    }

    [RelayCommand]
    private void SetTheme(AppTheme theme)
    {
        _theme = theme;
        ThemeService.Apply(theme);
    }

    [RelayCommand]
    private void Browse()
    {
        var dialog = new OpenFolderDialog { Title = "Choose where to export", InitialDirectory = OutputFolder };
        if (dialog.ShowDialog() == true)
        {
            OutputFolder = dialog.FolderName;
        }
    }

    [RelayCommand]
    private async Task Export()
    {
        // An opened picture wins; otherwise every selected glyph becomes its own source, drawn in
        // the font the glyph carries.
        IReadOnlyList<IconSource> sources = _picture is { } picture
            ? [picture]
            : [.. SelectedGlyphs.Select(g => new GlyphIcon(g.Font!, g))];
        var sizes = ParseSizes();
        if (sources.Count == 0)
        {
            Status = "Pick one or more icons in the list, or open an image, to export.";
            return;
        }
        if (!ExportPng && !ExportJpg && !ExportIco)
        {
            Status = "Tick PNG, JPG or ICO to choose what to write.";
            return;
        }
        if (sizes.Count == 0)
        {
            Status = "Type the sizes to export in pixels, from 1 to 1024, e.g. 32, 64, 256.";
            return;
        }

        // Expected file count per source: for example, with PNG and JPG ticked and sizes 32, 64
        // and 256, that gives 2 × 3 = 6, plus 1 if ICO is ticked and IcoSizes keeps any of those
        // sizes, so 7. Four glyphs then give ExportTotal = 28.
        var perSource = ((ExportPng ? 1 : 0) + (ExportJpg ? 1 : 0)) * sizes.Count
            + (ExportIco && IconExporter.IcoSizes(sizes).Count > 0 ? 1 : 0);
        ExportTotal = sources.Count * perSource;
        ExportDone = 0;
        Status = "Exporting...";
        // The finally block clears _export before the using declaration disposes the source at the
        // end of the method, so a later CancelExport finds null rather than a disposed source.
        using var cancel = _export = new CancellationTokenSource();
        try
        {
            var written = await IconExporter.ExportAsync(sources, Style, sizes, ExportPng, ExportJpg, ExportIco,
                OutputFolder, new Progress<int>(n => ExportDone = n), cancel.Token);
            // For example, "Wrote 1 file to …" versus "Wrote 7 files to …".
            Status = $"Wrote {written} file{(written == 1 ? "" : "s")} to {OutputFolder}.";
        }
        catch (OperationCanceledException)
        {
            Status = "Export cancelled.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Status = $"Couldn't export: {ex.Message}";
        }
        finally
        {
            _export = null;
        }
    }

    [RelayCommand]
    private void CancelExport()
    {
        // A single cancel command stops both a still-image export and any export running in the
        // animation view model.
        _export?.Cancel();
        Animation.CancelExportCommand.Execute(null);
    }

    public void SaveTo(AppSettings settings)
    {
        settings.Theme = _theme;
        settings.CheckForUpdates = CheckForUpdates;
        settings.Font = SelectedFont.DisplayName;
        settings.Foreground = Foreground;
        settings.Background = Background;
        settings.BorderColor = BorderColor;
        settings.BorderWidth = BorderWidth;
        settings.CornerRadius = CornerRadius;
        settings.Padding = Padding;
        settings.Fit = Fit;
        // Saves only the sizes that parse; for example, "32, abc, 2000, 32" is saved as [32].
        settings.ExportSizes = [.. ParseSizes()];
        settings.ExportPng = ExportPng;
        settings.ExportJpg = ExportJpg;
        settings.ExportIco = ExportIco;
        settings.OutputFolder = OutputFolder;
        Animation.SaveTo(settings);
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces. Text that isn't a number becomes 0 and is dropped
    /// along with anything outside 1 to 1024, and Distinct keeps first-seen order. For example,
    /// "64;32 64, 0" gives [64, 32].
    /// </summary>
    private List<int> ParseSizes() =>
        [.. Sizes.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => int.TryParse(t, out var n) ? n : 0)
            .Where(n => n is >= 1 and <= 1024)
            .Distinct()];

    private void Restyle()
    {
        // A colour typed halfway ("#FF00") keeps the last one that could be read.
        static Color Parse(string text, Color last)
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(text)!;
            }
            catch (FormatException)
            {
                return last;
            }
        }

        // A new IconStyle is built each time, with the previous Style as the fallback for
        // unreadable colours, so assigning it always raises Style's change notice.
        Style = new IconStyle
        {
            Foreground = Parse(Foreground, Style.Foreground),
            Background = Parse(Background, Style.Background),
            BorderColor = Parse(BorderColor, Style.BorderColor),
            BorderWidth = BorderWidth,
            CornerRadius = CornerRadius,
            Padding = Padding,
            Fit = Fit,
        };
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        var glyph = SelectedGlyphs.FirstOrDefault();
        // Precedence: a load problem shows nothing, then an opened picture, then the first
        // selected glyph, and otherwise nothing.
        IconSource? source = ImageProblem.Length > 0 ? null
            : (IconSource?)_picture ?? (glyph is null ? null : new GlyphIcon(glyph.Font!, glyph));
        Preview = source is null ? null : IconRenderer.Render(source, Style, PreviewSize);
        PreviewName = source?.Name ?? "";
        // The Unicode label is shown only for glyphs; a picture leaves PreviewCode empty.
        PreviewCode = (source as GlyphIcon)?.Glyph.UnicodeLabel ?? "";
    }
}
