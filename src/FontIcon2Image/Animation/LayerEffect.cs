/*
 * Describes one effect in a layer's effect stack as an observable object whose settable properties
 * raise change notifications through the toolkit's generated partial properties. The constructor
 * seeds Amount, the Start/End window and, for Shine, the second colour from the kind. The static
 * Info table gives each kind its display name, description and group. The Uses flags and
 * AmountLabel are all derived from Kind, which is fixed at construction, so they never change for
 * an instance.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FontIcon2Image.Animation;

/// <summary>One effect added to a layer's stack. Which fields apply depends on the kind; the
/// panel shows only the ones that do.</summary>
public sealed partial class LayerEffect : ObservableObject
{
    /// <summary>
    /// Every per-kind default is picked from the kind passed in here. For example, Shine gets
    /// Amount 0.5, white as its second colour and the window 0.3 to 0.6. Bump gets Amount 0.05 and,
    /// having no case of its own, the fallback window 0.1 to 0.6.
    /// </summary>
    public LayerEffect(EffectKind kind)
    {
        // Kind is assigned first because the lines below branch on it, and this is the only place
        // it is ever set.
        Kind = kind;
        // Rainbow, Two-color fade and Gradient sweep start at full strength 1. Orbit and Move
        // start at 0.25, Bump at 0.05, and every other kind at 0.5. Kinds that UsesAmount hides,
        // such as Spin, still get 0.5 here.
        Amount = kind is EffectKind.HueCycle or EffectKind.TwoColourFade or EffectKind.GradientSweep ? 1
                 : kind is EffectKind.Orbit or EffectKind.Move ? 0.25
                 : kind is EffectKind.Bump ? 0.05 : 0.5;
        // Property initializers run before the constructor body, so for Shine this replaces the
        // DarkOrange default. Other kinds keep DarkOrange.
        if (kind is EffectKind.Shine) Colour2 = System.Windows.Media.Colors.White;
        (Start, End) = kind switch
        {
            EffectKind.Appear => (0.0, 0.15),
            EffectKind.DropIn => (0.8, 0.95),
            EffectKind.Wipe => (0.0, 0.3),
            EffectKind.FadeOut => (0.5, 1.0),
            EffectKind.Ring => (0.0, 0.4),
            EffectKind.Shine => (0.3, 0.6),
            _ => (0.1, 0.6)
        };
    }

    /// <summary>The kind never changes after creation.</summary>
    public EffectKind Kind { get; }

    /// <summary>
    /// Name, Description and Group each call Info again on every read instead of caching. That is
    /// harmless because Kind cannot change.
    /// </summary>
    public string Name => Info(Kind).Name;
    public string Description => Info(Kind).Description;
    public EffectGroup Group => Info(Kind).Group;

    /// <summary>Full cycles per run.</summary>
    [ObservableProperty] public partial int Cycles { get; set; } = 1;

    /// <summary>Kind-specific strength, 0..1.</summary>
    [ObservableProperty] public partial double Amount { get; set; }

    /// <summary>Delay before the cycles start.</summary>
    [ObservableProperty] public partial double Delay { get; set; }

    /// <summary>
    /// Reverse applies to the kinds listed by UsesReverse. For Wipe it turns drawing in into wiping
    /// away.
    /// </summary>
    [ObservableProperty] public partial bool Reverse { get; set; }

    /// <summary>
    /// DarkOrange is the starting second colour for Two-color fade and Gradient sweep. Shine
    /// overrides it in the constructor.
    /// </summary>
    [ObservableProperty] public partial System.Windows.Media.Color Colour2 { get; set; } =
        System.Windows.Media.Colors.DarkOrange;

    /// <summary>
    /// Angle is the direction for the kinds listed by UsesAngle. For Wave it is the way the ripples
    /// run, and for Wipe the way the edge moves. It starts at 0.
    /// </summary>
    [ObservableProperty] public partial double Angle { get; set; }

    /// <summary>Where in each cycle the active part runs, 0..1.</summary>
    [ObservableProperty] public partial double Start { get; set; }
    /// <summary>
    /// End is set together with Start by the constructor's per-kind window. For example, Fade out
    /// runs from 0.5 to 1.0, the second half of each cycle, and Drop in runs from 0.8 to 0.95.
    /// </summary>
    [ObservableProperty] public partial double End { get; set; }

    /// <summary>
    /// Info is static so callers can describe a kind without an instance. A kind missing from the
    /// table falls back to its enum name, an empty description and the Movement group.
    /// </summary>
    public static (string Name, string Description, EffectGroup Group) Info(EffectKind kind) =>
        kind switch
        {
            EffectKind.Spin => ("Spin", "Turns all the way around", EffectGroup.Movement),
            EffectKind.Swing => ("Swing", "Rocks side to side like a pendulum", EffectGroup.Movement),
            EffectKind.Ring => ("Ring", "Rattles quickly during part of each cycle, like a ringing phone or alarm clock, then rests", EffectGroup.Movement),
            EffectKind.Bounce => ("Bounce", "Hops up and lands", EffectGroup.Movement),
            EffectKind.Bump => ("Bump", "Pops out in a direction on each beat and bounces back, like headphones jumping to the music", EffectGroup.Movement),
            EffectKind.Wave => ("Wave", "Ripples like a flag in the wind: still at one end, waving more toward the other. Direction is the way the ripples run", EffectGroup.Movement),
            EffectKind.Lob => ("Lob", "Flies a set distance and direction in an arc during part of each cycle, like a thrown ball or a shell, then stays there", EffectGroup.Movement),
            EffectKind.Float => ("Float", "Drifts gently up and down", EffectGroup.Movement),
            EffectKind.Shake => ("Shake", "Wobbles quickly side to side", EffectGroup.Movement),
            EffectKind.Slide => ("Slide through", "Slides in, pauses, slides out", EffectGroup.Movement),
            EffectKind.ScrollAcross => ("Scroll across", "Moves sideways inside its own box and wraps around, for patterns and textures", EffectGroup.Movement),
            EffectKind.ScrollDown => ("Scroll down", "Moves down inside its own box and wraps around, like falling rain", EffectGroup.Movement),
            EffectKind.Orbit => ("Orbit", "Circles around its position", EffectGroup.Movement),
            EffectKind.Move => ("Move", "Travels a set distance and direction during part of each cycle, easing to a stop, then stays there", EffectGroup.Movement),
            EffectKind.Pulse => ("Pulse", "Grows and shrinks smoothly", EffectGroup.SizeAndFade),
            EffectKind.Heartbeat => ("Heartbeat", "Two quick beats, then rests", EffectGroup.SizeAndFade),
            EffectKind.Beat => ("Beat", "A quick hit on each beat, then settles: a thump in time with music", EffectGroup.SizeAndFade),
            EffectKind.LevelMeter => ("Level meter", "Jumps to full height on each beat and sinks back, like a sound meter (stretches up and down only)", EffectGroup.SizeAndFade),
            EffectKind.Pop => ("Pop in and out", "Grows in, stays, shrinks away", EffectGroup.SizeAndFade),
            EffectKind.Fade => ("Fade", "Fades out and back in", EffectGroup.SizeAndFade),
            EffectKind.Blink => ("Blink", "Switches off and on", EffectGroup.SizeAndFade),
            EffectKind.Appear => ("Appear", "Grows in from nothing during part of each cycle (hidden before it starts)", EffectGroup.SizeAndFade),
            EffectKind.FadeOut => ("Fade out", "Fades steadily away during part of each cycle, like steam or smoke thinning out, then stays gone until the cycle restarts", EffectGroup.SizeAndFade),
            EffectKind.Wipe => ("Wipe", "Draws itself in from one side during part of each cycle, like a trail being laid; Reverse wipes it away instead. Direction is the way the edge moves", EffectGroup.SizeAndFade),
            EffectKind.DropIn => ("Drop in", "Shrinks away faster and faster, as if falling into a hole, then stays gone until the cycle restarts", EffectGroup.SizeAndFade),
            EffectKind.HueCycle => ("Rainbow", "Cycles through every hue", EffectGroup.Colour),
            EffectKind.TwoColourFade => ("Two-color fade", "Fades to a second color and back", EffectGroup.Colour),
            EffectKind.GradientSweep => ("Gradient sweep", "A band of a second color sweeps across", EffectGroup.Colour),
            EffectKind.Shine => ("Shine", "A band of light sweeps across once during part of each cycle, like a shine on foil or glass, then it rests", EffectGroup.Colour),
            _ => (kind.ToString(), string.Empty, EffectGroup.Movement)
        };

    /// <summary>Effects that run only during part of each cycle, set by Start and End.</summary>
    public bool UsesWindow => Kind is EffectKind.Ring or EffectKind.Move or EffectKind.Lob
        or EffectKind.Appear or EffectKind.FadeOut or EffectKind.DropIn or EffectKind.Wipe
        or EffectKind.Shine;

    /// <summary>Effects that take a direction from Angle.</summary>
    public bool UsesAngle => Kind is EffectKind.Bump or EffectKind.Wave
        or EffectKind.Orbit or EffectKind.Move or EffectKind.Lob or EffectKind.Wipe;

    /// <summary>
    /// This is true when either flag holds. For example, Move and Lob are in both lists, Ring only
    /// in UsesWindow and Bump only in UsesAngle.
    /// </summary>
    public bool UsesWindowOrAngle => UsesWindow || UsesAngle;

    /// <summary>Amount only matters for some effects; the rest use a fixed strength, so the
    /// slider stays hidden for them instead of doing nothing.</summary>
    public bool UsesAmount => Kind is not (EffectKind.Spin
        or EffectKind.ScrollAcross or EffectKind.ScrollDown
        or EffectKind.Appear or EffectKind.FadeOut or EffectKind.Wipe or EffectKind.DropIn);

    /// <summary>Effects that can run the other way round.</summary>
    public bool UsesReverse => Kind is EffectKind.Spin or EffectKind.Slide or EffectKind.Orbit
        or EffectKind.ScrollAcross or EffectKind.ScrollDown or EffectKind.Wipe
        or EffectKind.HueCycle or EffectKind.GradientSweep or EffectKind.Shine;

    /// <summary>Effects that use a second colour.</summary>
    public bool UsesColour2 => Kind is EffectKind.Shine or EffectKind.TwoColourFade or EffectKind.GradientSweep;

    /// <summary>
    /// This is the caption for the Amount slider, chosen to match what Amount controls for each
    /// kind. Rotating kinds read "Angle", moving ones "Distance" and colour ones "Strength". Pulse,
    /// Heartbeat, Beat, Level meter and Pop fall through to "Amount", as do the kinds whose slider
    /// UsesAmount hides.
    /// </summary>
    public string AmountLabel => Kind switch
    {
        EffectKind.Swing or EffectKind.Ring => "Angle",
        EffectKind.Bounce or EffectKind.Bump or EffectKind.Wave or EffectKind.Float or EffectKind.Shake
            or EffectKind.Slide or EffectKind.Orbit or EffectKind.Move or EffectKind.Lob => "Distance",
        EffectKind.Fade or EffectKind.Blink => "Fade",
        EffectKind.HueCycle or EffectKind.TwoColourFade or EffectKind.GradientSweep or EffectKind.Shine => "Strength",
        _ => "Amount"
    };
}
