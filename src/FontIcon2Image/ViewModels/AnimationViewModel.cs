/*
 * Drives the Animate tab: it holds one Scene that the constructor, New and Load fill in place,
 * redraws a preview frame from a stopwatch while the tab is visible, and turns presses and drags
 * on the canvas into layer selection and movement. Changes are tracked by comparing a JSON
 * snapshot of the scene and export name against the one taken at the last open, save or New.
 * Export hands the scene to AnimationExporter with progress and cancellation, and SaveTo stores
 * the export choices, the open file and, when the snapshot differs, the whole scene in a side file
 * that the next constructor restores.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using BravoTra.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontIcon2Image.Animation;
using FontIcon2Image.Models;
using FontIcon2Image.Services;
using Microsoft.Win32;

namespace FontIcon2Image.ViewModels;

/// <summary>The Animate tab: the scene being made, its preview, its file and its export.</summary>
public sealed partial class AnimationViewModel : ObservableObject
{
    // Changes not yet saved when the window closes (or the app crashes) wait here for the next start.
    private static readonly string UnsavedPath = Path.Combine(AppPaths.DataFolder, "unsaved" + SceneFile.Extension);

    private readonly MainViewModel _main;
    /// <summary>
    /// Ticks about 30 times a second and only runs while the tab is visible; each tick redraws, so
    /// at 50 or 60 frames a second the preview lands on roughly every other frame.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1.0 / 30) };
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Position, from 0 up to 1, of the frame last drawn; Press hit-tests against it so a click
    /// picks what is on screen.
    /// </summary>
    private double _time;
    /// <summary>
    /// Last pointer position in canvas pixels; each drag step moves the layer by the distance from
    /// here.
    /// </summary>
    private Point _grab;

    // The scene as last opened or saved, to tell whether it has changed since; null when it never was.
    private string? _kept;

    public AnimationViewModel(MainViewModel main, AppSettings settings)
    {
        _main = main;
        Gif = settings.AnimationGif;
        Apng = settings.AnimationApng;
        WebP = settings.AnimationWebP;
        PngFrames = settings.AnimationPngFrames;
        WebPLossy = settings.AnimationWebPLossy;
        GifDither = settings.AnimationGifDither;
        EffectChoices = new ListCollectionView(EffectChoice.All.ToList())
        {
            GroupDescriptions = { new PropertyGroupDescription(nameof(EffectChoice.Group)) },
        };
        _timer.Tick += (_, _) => Draw();

        // Taken before any file is loaded, so a scene that stays at the defaults counts as
        // unchanged.
        _kept = Snapshot();
        if (settings.AnimationUnsaved && File.Exists(UnsavedPath) && Load(UnsavedPath))
        {
            // Still unsaved, and Save still goes where it went before.
            FilePath = settings.AnimationFile;
            // No snapshot string equals null, so SaveTo keeps treating the restored scene as
            // unsaved until it is saved, opened over or replaced by New.
            _kept = null;
            Status = "Your unsaved changes were brought back.";
        }
        else if (settings.AnimationFile is { } file && File.Exists(file))
        {
            // A failed open just leaves the defaults, with the reason in Status.
            Load(file);
        }
    }

    /// <summary>
    /// Property initializers run before the constructor body, so the scene already exists there; it
    /// is never replaced, which keeps bindings to it live.
    /// </summary>
    public Scene Scene { get; } = new();

    public static IReadOnlyList<KeyValuePair<BackgroundEffect, string>> BackgroundEffects { get; } =
    [
        new(BackgroundEffect.None, "None"),
        new(BackgroundEffect.HueCycle, "Rainbow"),
        new(BackgroundEffect.TwoColourFade, "Two-color fade"),
        new(BackgroundEffect.GradientSweep, "Gradient sweep"),
    ];

    /// <summary>Every effect, grouped as <see cref="LayerEffect.Info"/> groups them.</summary>
    public ListCollectionView EffectChoices { get; }

    [ObservableProperty] public partial EffectChoice EffectToAdd { get; set; } = EffectChoice.All[0];

    /// <summary>Set while the tab is shown: the preview only runs then.</summary>
    [ObservableProperty] public partial bool IsVisible { get; set; }

    [ObservableProperty] public partial ImageSource? Frame { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLayer))]
    public partial SceneLayer? SelectedLayer { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEffect))]
    public partial LayerEffect? SelectedEffect { get; set; }

    public bool HasLayer => SelectedLayer is not null;
    public bool HasEffect => SelectedEffect is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FileName))]
    public partial string? FilePath { get; set; }

    public string FileName => FilePath is null ? "New animation" : Path.GetFileName(FilePath);

    /// <summary>What the last thing done came to, or why it couldn't be done.</summary>
    [ObservableProperty] public partial string Status { get; set; } = "";

    [ObservableProperty] public partial string ExportName { get; set; } = "animation";
    [ObservableProperty] public partial bool Gif { get; set; }
    [ObservableProperty] public partial bool Apng { get; set; }
    [ObservableProperty] public partial bool WebP { get; set; }
    [ObservableProperty] public partial bool PngFrames { get; set; }
    [ObservableProperty] public partial bool WebPLossy { get; set; }
    [ObservableProperty] public partial bool GifDither { get; set; }
    [ObservableProperty] public partial double ExportProgress { get; set; }

    partial void OnIsVisibleChanged(bool value)
    {
        if (value)
        {
            // The stopwatch pauses with the tab, so the preview resumes from the frame it stopped
            // on rather than jumping ahead.
            _clock.Start();
            _timer.Start();
            // Drawn at once so the tab doesn't show a stale frame until the first tick.
            Draw();
        }
        else
        {
            _clock.Stop();
            _timer.Stop();
        }
    }

    /// <summary>
    /// An effect belongs to the layer it was picked on, so a change of layer drops it.
    /// </summary>
    partial void OnSelectedLayerChanged(SceneLayer? value) => SelectedEffect = null;

    /// <summary>Shows the frame an export would write at this moment, so the preview steps as the export will.</summary>
    private void Draw()
    {
        var count = Math.Max(1, (int)Math.Round(Scene.Duration * Scene.FrameRate));
        // Whole frames elapsed, wrapped to the run: with Duration 2 and FrameRate 25 there are 50
        // frames, and 2.3 s elapsed gives frame 57 % 50 = 7, so time 0.14, the same value the
        // export uses for frame 7.
        _time = (long)(_clock.Elapsed.TotalSeconds * Scene.FrameRate) % count / (double)count;
        var image = new DrawingImage(SceneRenderer.CreateFrame(Scene, _time, SelectedLayer));
        image.Freeze();
        Frame = image;
    }

    /// <summary>A press on the canvas (in canvas pixels) picks the layer drawn there.</summary>
    public void Press(Point point)
    {
        // Null when nothing is drawn at the point, which clears the selection.
        SelectedLayer = SceneRenderer.HitTest(Scene, _time, point);
        _grab = point;
    }

    /// <summary>Dragging after a press moves the picked layer along with the pointer.</summary>
    public void Drag(Point point)
    {
        if (SelectedLayer is { } layer)
        {
            // Positions are fractions of the canvas: on a 256-pixel-wide canvas a 64-pixel move
            // adds 0.25 to X.
            layer.X += (point.X - _grab.X) / Scene.Width;
            layer.Y += (point.Y - _grab.Y) / Scene.Height;
        }
        // Updated even without a layer, so each step measures only the latest movement.
        _grab = point;
    }

    [RelayCommand]
    private void AddGlyphs()
    {
        if (_main.SelectedGlyphs.Count == 0)
        {
            Status = "Select one or more icons in the list first.";
            return;
        }
        foreach (var glyph in _main.SelectedGlyphs)
        {
            Add(new GlyphIcon(glyph.Font!, glyph));
        }
    }

    // A line of text is wider than an icon, so it starts smaller to fit the canvas.
    [RelayCommand]
    private void AddText() => Add(new TextIcon("Text", TextFont.Default), size: 0.25);

    [RelayCommand]
    private void AddImage()
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff;*.ico;*.webp|All files|*.*" };
        if (dialog.ShowDialog() == true)
        {
            AddImageFile(dialog.FileName);
        }
    }

    public void AddImageFile(string path)
    {
        try
        {
            Add(PictureIcon.Load(path));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Status = $"Couldn't add {Path.GetFileName(path)}. {ex.Message}";
        }
    }

    private void Add(IconSource source, double size = 0.6)
    {
        // Takes the main window's current style; 0.6 is the size unless a caller passes another.
        var layer = new SceneLayer(source, _main.Style) { Size = size };
        Scene.Layers.Add(layer);
        SelectedLayer = layer;
    }

    [RelayCommand]
    private void RemoveLayer()
    {
        if (SelectedLayer is { } layer)
        {
            Scene.Layers.Remove(layer);
            SelectedLayer = null;
        }
    }

    [RelayCommand]
    private void MoveUp() => Move(-1);

    [RelayCommand]
    private void MoveDown() => Move(1);

    private void Move(int step)
    {
        if (SelectedLayer is not { } layer)
        {
            return;
        }
        var from = Scene.Layers.IndexOf(layer);
        // Out-of-range steps do nothing: the first layer can't go to -1, nor the last past the
        // end.
        if (from + step >= 0 && from + step < Scene.Layers.Count)
        {
            Scene.Layers.Move(from, from + step);
            SelectedLayer = layer; // in case the list let go of it while it moved
        }
    }

    [RelayCommand]
    private void AddEffect()
    {
        if (SelectedLayer is { } layer)
        {
            var effect = new LayerEffect(EffectToAdd.Kind);
            layer.Effects.Add(effect);
            SelectedEffect = effect;
        }
    }

    [RelayCommand]
    private void RemoveEffect()
    {
        if (SelectedEffect is { } effect)
        {
            SelectedLayer?.Effects.Remove(effect);
            SelectedEffect = null;
        }
    }

    [RelayCommand]
    private void New()
    {
        // A new document holds the defaults and no layers.
        SceneFile.Apply(new SceneFile.Document(), Scene);
        SelectedLayer = null;
        ExportName = "animation";
        FilePath = null;
        // Snapshot of the defaults, so a new animation only counts as changed once edited.
        _kept = Snapshot();
        Status = "";
    }

    [RelayCommand]
    private void Open()
    {
        var dialog = new OpenFileDialog { Filter = SceneFile.Filter };
        if (dialog.ShowDialog() == true)
        {
            Load(dialog.FileName);
        }
    }

    public void OpenDroppedFile(string path) => Load(path);

    private bool Load(string path)
    {
        var name = Path.GetFileName(path);
        try
        {
            var document = SceneFile.Read(path);
            var notes = SceneFile.Apply(document, Scene);
            SelectedLayer = null;
            // A file with no export name of its own exports under its file name without extension.
            ExportName = document.ExportName ?? Path.GetFileNameWithoutExtension(path);
            FilePath = path;
            _kept = Snapshot();
            // Any notes Apply returns are joined with semicolons after the open message.
            Status = notes.Count == 0 ? $"Opened {name}." : $"Opened {name}, but {string.Join("; ", notes)}.";
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Status = $"Couldn't open {name}. {ex.Message}";
            return false;
        }
    }

    [RelayCommand]
    private void Save()
    {
        if (FilePath is null)
        {
            // A scene never saved has no path, so Save asks for one.
            SaveAs();
        }
        else
        {
            Write(FilePath);
        }
    }

    [RelayCommand]
    private void SaveAs()
    {
        // Suggests the current file's name, or the export name for a scene never saved.
        var dialog = new SaveFileDialog { Filter = SceneFile.Filter, FileName = FilePath is null ? ExportName : Path.GetFileName(FilePath) };
        if (dialog.ShowDialog() == true)
        {
            Write(dialog.FileName);
        }
    }

    private void Write(string path)
    {
        try
        {
            SceneFile.Save(Scene, ExportName, path);
            FilePath = path;
            // Only a successful write resets the path and snapshot; a failure leaves both as they
            // were.
            _kept = Snapshot();
            Status = $"Saved {Path.GetFileName(path)}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = $"Couldn't save {Path.GetFileName(path)}. {ex.Message}";
        }
    }

    /// <summary>
    /// Includes the export name, so renaming the export also counts as a change; snapshots are
    /// compared as plain strings.
    /// </summary>
    private string Snapshot() => JsonSerializer.Serialize(SceneFile.ToDocument(Scene, ExportName));

    [RelayCommand]
    private async Task Export(CancellationToken cancellationToken)
    {
        var formats = (Gif ? AnimationFormats.Gif : AnimationFormats.None)
            | (Apng ? AnimationFormats.Apng : AnimationFormats.None)
            | (WebP ? AnimationFormats.WebP : AnimationFormats.None)
            | (PngFrames ? AnimationFormats.PngFrames : AnimationFormats.None);
        if (string.IsNullOrWhiteSpace(ExportName))
        {
            Status = "Type a name for the exported files first.";
            return;
        }
        if (formats == AnimationFormats.None)
        {
            Status = "Tick at least one format to export.";
            return;
        }

        // Read before the await, so the export writes where the output folder pointed when it
        // started.
        var folder = _main.OutputFolder;
        ExportProgress = 0;
        Status = "Exporting...";
        try
        {
            // The Progress is created here on the UI thread, so its reports come back there to set
            // ExportProgress; the token is the one CancelExport cancels.
            var paths = await AnimationExporter.ExportAsync(Scene, ExportName.Trim(), formats, WebPLossy, GifDither,
                folder, new Progress<double>(p => ExportProgress = p), cancellationToken);
            var names = paths.Select(Path.GetFileName).ToList();
            // Up to four files are named; a 50-frame export with PNG frames writes at least 50
            // files, so only the count is shown.
            Status = names.Count <= 4 ? $"Wrote {string.Join(", ", names)} to {folder}." : $"Wrote {names.Count} files to {folder}.";
        }
        catch (OperationCanceledException)
        {
            Status = "Export cancelled.";
        }
        catch (Exception ex)
        {
            // Any other failure, including the WebP library message the exporter raises, ends up
            // in Status.
            Status = $"Couldn't export: {ex.Message}";
        }
    }

    /// <summary>
    /// Cancels the running Export through the token the command gave it.
    /// </summary>
    [RelayCommand]
    private void CancelExport() => ExportCommand.Cancel();

    public void SaveTo(AppSettings settings)
    {
        settings.AnimationGif = Gif;
        settings.AnimationApng = Apng;
        settings.AnimationWebP = WebP;
        settings.AnimationPngFrames = PngFrames;
        settings.AnimationWebPLossy = WebPLossy;
        settings.AnimationGifDither = GifDither;
        settings.AnimationFile = FilePath;
        // When nothing changed the flag goes false, and the next start ignores any leftover side
        // file.
        settings.AnimationUnsaved = Snapshot() != _kept;
        if (settings.AnimationUnsaved)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataFolder);
                // Writes to the side file only, leaving FilePath and the snapshot alone, so the
                // scene still counts as unsaved next time.
                SceneFile.Save(Scene, ExportName, UnsavedPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The flag stays set; the constructor checks that the side file exists and loads,
                // so a failed write there leaves its fallback to the open file or the defaults.
                AppLog.Error("Couldn't keep the unsaved animation", ex);
            }
        }
    }
}
