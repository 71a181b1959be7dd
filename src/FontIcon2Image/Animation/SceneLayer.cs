/*
 * Holds one layer of an animation scene: its icon source, style, visibility, placement, rotation,
 * opacity, colour and an observable list of effects, all raising change notifications. The
 * text-related properties read from the source only when it is a TextIcon. They edit it by
 * swapping in a modified copy through Source, which also notifies every property derived from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using FontIcon2Image.Models;
using FontIcon2Image.Rendering;

using System.Collections.ObjectModel;
using System.Windows.Media;

namespace FontIcon2Image.Animation;

public sealed partial class SceneLayer : ObservableObject
{
    /// <summary>
    /// Any assignment to Source, including those made by the text setters below, also raises
    /// notifications for Name and each text property, so bindings to them refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Name), nameof(Text), nameof(TextFont), nameof(Bold), nameof(Italic),
                              nameof(OutlineColour), nameof(OutlineWidth))]
    private IconSource source;

    [ObservableProperty]
    private IconStyle style;

    [ObservableProperty]
    private bool visible = true;

    [ObservableProperty]
    private double x = 0.5;

    [ObservableProperty]
    private double y = 0.5;

    [ObservableProperty]
    private double size = 0.6;

    [ObservableProperty]
    private double rotation;

    [ObservableProperty]
    private double opacity = 1;

    [ObservableProperty]
    private Color colour;

    public ObservableCollection<LayerEffect> Effects { get; } = [];

    public SceneLayer(IconSource source, IconStyle style)
    {
        Source = source;
        Style = style;
        // The layer colour starts as the style's foreground and is kept separately from then on.
        Colour = style.Foreground;
        // HasEffects and EffectsLabel are computed from Count and have no setters, so they are
        // notified by hand on every add, remove or reset.
        Effects.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasEffects));
            OnPropertyChanged(nameof(EffectsLabel));
        };
    }

    public bool HasEffects => Effects.Count > 0;

    /// <summary>
    /// For example, 0 effects gives an empty string, 1 gives "1 effect" and 3 gives "3 effects".
    /// </summary>
    public string EffectsLabel => Effects.Count switch
    {
        0 => string.Empty,
        1 => "1 effect",
        var count => $"{count} effects",
    };

    public string Name => Source.Name;

    public bool IsGlyph => Source is GlyphIcon;

    public bool IsText => Source is TextIcon;

    public bool IsPicture => Source is PictureIcon;

    /// <summary>Whether the editor's colour controls apply to this layer.</summary>
    public bool UsesColour => Source is GlyphIcon or TextIcon;

    private TextIcon? TextSource => Source as TextIcon;

    /// <summary>The icon source's text, or an empty string for other icon kinds.</summary>
    public string Text
    {
        get => TextSource?.Text ?? string.Empty;
        set
        {
            if (TextSource is { } icon)
            {
                // TextIcon is an immutable record, so the setter builds a copy and assigns it to
                // Source; for other source kinds it does nothing.
                Source = icon with { Text = value };
            }
        }
    }

    public TextFont? TextFont
    {
        get => TextSource?.Font;
        set
        {
            // A null font is ignored, and the current font stays.
            if (TextSource is { } icon && value is not null)
            {
                Source = icon with { Font = value };
            }
        }
    }

    public bool Bold
    {
        get => TextSource?.Bold ?? false;
        set
        {
            if (TextSource is { } icon)
            {
                Source = icon with { Bold = value };
            }
        }
    }

    public bool Italic
    {
        get => TextSource?.Italic ?? false;
        set
        {
            if (TextSource is { } icon)
            {
                Source = icon with { Italic = value };
            }
        }
    }

    public Color OutlineColour
    {
        // Non-text sources read as transparent here and as width 0 below.
        get => TextSource?.OutlineColour ?? Colors.Transparent;
        set
        {
            if (TextSource is { } icon)
            {
                Source = icon with { OutlineColour = value };
            }
        }
    }

    public double OutlineWidth
    {
        get => TextSource?.OutlineWidth ?? 0;
        set
        {
            if (TextSource is { } icon)
            {
                Source = icon with { OutlineWidth = value };
            }
        }
    }
}
