using FontIcon2Image.Animation;

namespace FontIcon2Image.ViewModels;

/// <summary>An effect as the "add effect" list offers it: named, described and grouped.</summary>
public sealed record EffectChoice(EffectKind Kind, string Name, string Description, string Group)
{
    public static IReadOnlyList<EffectChoice> All { get; } = Enum.GetValues<EffectKind>().Select(kind =>
    {
        var (name, description, group) = LayerEffect.Info(kind);
        return new EffectChoice(kind, name, description, group switch
        {
            EffectGroup.Movement => "Movement",
            EffectGroup.SizeAndFade => "Size and fade",
            _ => "Color",
        });
    }).ToList();
}
