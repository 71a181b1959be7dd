using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FontIcon2Image.Models;
using FontIcon2Image.Rendering;

namespace FontIcon2Image.Animation;

/// <summary>Renders one frame of a <see cref="Scene"/> into a drawing tree and finds the layer
/// under a canvas point. The player, the preview and the editor's selection all share this, so
/// what you grab is what you see.</summary>
public static class SceneRenderer
{
  /// <summary>The drawing for one frame at normalized time <paramref name="t"/> (one film).</summary>
  public static Drawing CreateFrame(Scene scene, double t, SceneLayer? selected = null)
  {
    double w = scene.Width,
      h = scene.Height;
    var whole = new Rect(0, 0, w, h);
    // CornerRadius is a percent of the shorter side. For example, 10 on 200x100 gives 10 px.
    var radius = scene.CornerRadius / 100.0 * Math.Min(w, h);

    var frame = new DrawingGroup { ClipGeometry = Freeze(new RectangleGeometry(whole, radius, radius)) };
    RenderOptions.SetBitmapScalingMode(frame, BitmapScalingMode.HighQuality);

    // A transparent fill makes the whole canvas part of the frame's bounds, so transparent
    // margins are kept.
    frame.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(whole)));

    var background = BackgroundBrush(scene, t);
    if (background != null)
      frame.Children.Add(new GeometryDrawing(background, null, new RectangleGeometry(whole)));

    foreach (var layer in scene.Layers)
    {
      if (!layer.Visible) continue;
      var drawing = DrawLayer(scene, layer, t, out var transform);
      if (drawing == null) continue;
      frame.Children.Add(drawing);
      // Added right after its layer, so layers above it can cover the outline.
      if (layer == selected)
        frame.Children.Add(Outline(LayerBox(scene, layer), transform));
    }

    frame.Freeze();
    return frame;
  }

  /// <summary>The frame as a bitmap.</summary>
  public static BitmapSource RenderFrame(Scene scene, double t)
  {
    var visual = new DrawingVisual();
    using (var dc = visual.RenderOpen())
      dc.DrawDrawing(CreateFrame(scene, t));
    // At 96 dpi one unit is one pixel. RenderTargetBitmap needs the premultiplied Pbgra32 format,
    // so the result is converted to straight-alpha Bgra32.
    var bitmap = new RenderTargetBitmap(scene.Width, scene.Height, 96, 96, PixelFormats.Pbgra32);
    bitmap.Render(visual);
    var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
    converted.Freeze();
    return converted;
  }

  /// <summary>The topmost visible layer whose box lies under <paramref name="point"/> on a frame
  /// at normalized time <paramref name="t"/> — so you grab what the viewer is looking at, moving
  /// or not. <c>null</c> when the canvas is empty there.</summary>
  public static SceneLayer? HitTest(Scene scene, double t, Point point)
  {
    // Walks from last to first because later layers are drawn on top in CreateFrame.
    for (var j = scene.Layers.Count - 1; j >= 0; j--)
    {
      var layer = scene.Layers[j];
      if (!layer.Visible) continue;
      var state = Evaluate(scene, layer, t);
      var box = LayerBox(scene, layer);
      var matrix = LayerMatrix(scene, layer, state, box);
      // A zero scale, as at the start of Appear, makes the matrix singular. That layer cannot be
      // grabbed at this time.
      if (!matrix.HasInverse) continue;
      matrix.Invert();
      // The inverse maps the canvas point into box space, where the box spans 0..Width by
      // 0..Height.
      var p = matrix.Transform(point);
      // Whole ink cell, so an icon's padding is as grabbable as its glyph — the picture's box.
      if (p.X >= 0 && p.Y >= 0 && p.X <= box.Width && p.Y <= box.Height)
        return layer;
    }
    return null;
  }

  /// <summary>A layer's drawing box in canvas px: its <see cref="SceneLayer.Size"/> times the
  /// canvas' shorter side, except a text is exactly its layout box scaled to that. So what you
  /// select and where the text sits on the canvas are the same pixels.</summary>
  public static Size LayerBox(Scene scene, SceneLayer layer)
  {
    // Size is a fraction of the shorter side. For example, Size 0.5 on 400x300 gives 150 px.
    var px = layer.Size * Math.Min(scene.Width, scene.Height);
    if (layer.Source is not TextIcon text) return new Size(px, px);
    var layout = TextShape.Get(text);
    // The layout box is in units where 100 equals px. For example, a 200x50 layout with px 150
    // gives 300x75.
    return new Size(layout.Box.Width / 100 * px, layout.Box.Height / 100 * px);
  }

  // --- one layer ---

  private static Drawing? DrawLayer(Scene scene, SceneLayer layer, double t, out System.Windows.Media.Transform transform)
  {
    transform = System.Windows.Media.Transform.Identity;
    var box = LayerBox(scene, layer);
    // A box under one pixel draws nothing.
    if (box.Width < 1 || box.Height < 1) return null;

    var state = Evaluate(scene, layer, t);
    var group = new DrawingGroup();
    var boxRect = new RectangleGeometry(new Rect(box));

    FontIcon2Image.Rendering.IconStyle style;
    Func<Drawing> preview;
    if (layer.Source is TextIcon textIcon)
    {
      var shape = TextShape.Get(textIcon);
      var geometry = shape.Fit(box);
      if (textIcon.OutlineWidth > 0 && textIcon.OutlineColour.A > 0)
      {
        // A stroke is centred on the glyph's outline, so the pen is twice OutlineWidth percent of
        // the box height. For example, OutlineWidth 5 on an 80 px box gives an 8 px pen with 4 px
        // showing outside.
        var outline = new Pen(Freeze(new SolidColorBrush(textIcon.OutlineColour)),
          2 * textIcon.OutlineWidth / 100.0 * box.Height)
        { LineJoin = PenLineJoin.Round };
        // The outline goes in before the fill, so the fill hides the inner half of the stroke.
        group.Children.Add(new GeometryDrawing(null, Freeze(outline), geometry));
      }
      group.Children.Add(new GeometryDrawing(Freeze(new SolidColorBrush(state.Colour)), null, geometry));
      // A black fill inside the transparent box makes a mask that lines up with the whole cell.
      preview = () => Boxed(boxRect, new GeometryDrawing(Brushes.Black, null, geometry));
    }
    else
    {
      // Only glyphs take the animated colour; other sources keep their own style.
      style = layer.IsGlyph
        ? layer.Style with { Foreground = state.Colour }
        : layer.Style;
      group.Children.Add(IconRenderer.CreateDrawing(layer.Source, style, box.Width));
      // No background or border, so the overlay mask covers only the ink.
      preview = () => IconRenderer.CreateDrawing(layer.Source,
        layer.Style with
        {
          Foreground = System.Windows.Media.Colors.Black,
          Background = System.Windows.Media.Colors.Transparent, BorderWidth = 0
        },
        box.Width);
    }

    // Colour overlays, masked to the layer's ink.
    if (state.Overlays.Count > 0)
    {
      var mask = Freeze(new DrawingBrush(preview()));
      foreach (var (colour, opacity) in state.Overlays)
        group.Children.Add(new DrawingGroup
        {
          OpacityMask = mask,
          Opacity = Math.Clamp(opacity, 0, 1),
          Children = { new GeometryDrawing(colour, null, boxRect) }
        });
    }
    // Frozen, so this one drawing can be shared by every wave column and scroll copy.
    group.Freeze();

    // Waves first, then each wipe cuts the result.
    Drawing result = state.Waves.Count > 0 ? Waved(group, box, state.Waves) : group;
    foreach (var (progress, angle, reverse) in state.Wipes)
      result = Wiped(result, box, progress, angle, reverse);

    // Effects multiply opacity and can push it past 0..1. For example, Fade with amount 1.5
    // reaches -0.5.
    var wrapper = new DrawingGroup { Opacity = Math.Clamp(state.Opacity, 0, 1) };
    if (state.ScrollX != 0 || state.ScrollY != 0)
      wrapper.Children.Add(Scrolled(result, box, state.ScrollX, state.ScrollY));
    else
      wrapper.Children.Add(result);
    // The same transform is handed back so the selection outline sits exactly on the layer.
    transform = Freeze(new System.Windows.Media.MatrixTransform(LayerMatrix(scene, layer, state, box)));
    wrapper.Transform = transform;
    wrapper.Freeze();
    return wrapper;
  }

  /// <summary>The layer's drawing tiled to wrap both ways, then slid — so a letter crosses the
  /// box and re-enters from the other side instead of leaving bare background.</summary>
  private static Drawing Scrolled(Drawing content, Size box, double fractionX, double fractionY)
  {
    var dx = Frac(fractionX) * box.Width;
    var dy = Frac(fractionY) * box.Height;
    var tiled = new DrawingGroup { ClipGeometry = Freeze(new RectangleGeometry(new Rect(box))) };
    // Two copies per axis, shifted by d and d minus the box size, cover the clipped box with no
    // gap. For example, width 100 and fraction 1.3 give dx 30, with copies at 30 and -70. With
    // both axes scrolling, four copies are drawn.
    foreach (var columnShift in dx == 0 ? [0.0] : new[] { dx, dx - box.Width })
    foreach (var rowShift in dy == 0 ? [0.0] : new[] { dy, dy - box.Height })
    {
      var copy = new DrawingGroup { Transform = Freeze(new TranslateTransform(columnShift, rowShift)) };
      copy.Children.Add(content);
      tiled.Children.Add(copy);
    }
    tiled.Freeze();
    return tiled;
  }

  /// <summary>The drawing cut into thin columns, each shifted by the sum of the sine waves —
  /// letters rise and fall like a flag in the wind.</summary>
  private static Drawing Waved(Drawing content, Size box, List<(double amplitude, double phase, double angle)> waves)
  {
    // The wave runs along the first wave's angle.
    var centre = box.Width / 2;
    var middle = box.Height / 2;
    var angle = waves[0].angle;

    // The column clips follow the content's rotated bounds.
    var tilt = Matrix.Identity;
    tilt.RotateAt(-angle, centre, middle);
    var extent = Rect.Transform(new Rect(box), tilt);

    // The content is turned into the wave's frame, sliced there and each slice turned back.
    var group = new DrawingGroup { Transform = Freeze(new MatrixTransform(tilt)) };
    group.Children.Add(content);
    group.Freeze();

    // One column per 2 px of the rotated extent, clamped to 8..300. For example, a 100 px wide
    // extent gives 50 columns of 2 px each.
    var columns = Math.Clamp((int)Math.Ceiling(extent.Width / 2), 8, 300);
    var slice = extent.Width / columns;
    const double antialias = 0.75; // px of overlap at interior edges, so no seams show
    var result = new DrawingGroup();
    for (var i = 0; i < columns; i++)
    {
      var u = (i + 0.5) / columns;
      var travel = 0.0;
      foreach (var (amplitude, phase, _) in waves)
        travel += amplitude * extent.Width * Math.Pow(u, 1.5) * Math.Sin(2 * Math.PI * (u - phase));
      // The column is shifted in the wave's frame first and then turned back by the angle. The
      // clip is applied before this transform, so it stays in the tilted frame.
      var slide = Matrix.Identity;
      slide.Translate(0, travel);
      slide.RotateAt(angle, centre, middle);
      var column = new DrawingGroup
      {
        ClipGeometry = Freeze(new RectangleGeometry(
          new Rect(extent.X + i * slice - antialias, extent.Y - 1, slice + 2 * antialias, extent.Height + 2))),
        Transform = Freeze(new MatrixTransform(slide))
      };
      column.Children.Add(group);
      column.Freeze();
      result.Children.Add(column);
    }
    result.Freeze();
    return result;
  }

  /// <summary>The drawing clipped to the part a straight edge has swept across at
  /// <paramref name="progress"/>; <paramref name="wipeOut"/> keeps the other part.</summary>
  private static Drawing Wiped(Drawing content, Size box, double progress, double angle, bool wipeOut)
  {
    // The edge passes at a slant: clip in a frame rotated by the angle, sweep along its
    // axis, then rotate the clip back.
    var centre = box.Width / 2;
    var middle = box.Height / 2;
    var rotation = Matrix.Identity;
    rotation.RotateAt(-angle, centre, middle);

    var rotated = Rect.Transform(new Rect(box), rotation);
    var edge = rotated.X + progress * rotated.Width;
    var revealed = wipeOut
      ? new Rect(edge, rotated.Y, Math.Max(0, rotated.Right - edge), rotated.Height)
      : new Rect(rotated.X, rotated.Y, Math.Max(0, edge - rotated.X), rotated.Height);

    var unrotation = Matrix.Identity;
    unrotation.RotateAt(angle, centre, middle);

    var clipped = new DrawingGroup();
    clipped.ClipGeometry = Freeze(new RectangleGeometry(revealed) { Transform = new MatrixTransform(unrotation) });
    clipped.Children.Add(content);
    clipped.Freeze();
    return clipped;
  }

  /// <summary>A drawing giving its content a fixed box, so a mask made from it lines up with
  /// the cell even when the ink leaves empty margins.</summary>
  private static Drawing Boxed(Geometry box, Drawing shape)
  {
    var group = new DrawingGroup();
    group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, box));
    group.Children.Add(shape);
    group.Freeze();
    return group;
  }

  // --- geometry ---

  /// <summary>Box centred -> scaled -> rotated -> placed on the canvas with its offset.</summary>
  private static Matrix LayerMatrix(Scene scene, SceneLayer layer, LayerState state, Size box)
  {
    var m = Matrix.Identity;
    // Centring first makes scale and rotation pivot on the box centre. Layer X and Y are fractions
    // of the canvas and place that centre.
    m.Translate(-box.Width / 2, -box.Height / 2);
    m.Scale(state.Scale, state.Scale * state.ScaleY);
    m.Rotate(layer.Rotation + state.Rotation);
    m.Translate(layer.X * scene.Width + state.Dx, layer.Y * scene.Height + state.Dy);
    return m;
  }

  /// <summary>The selection marquee in a layer's own box space.</summary>
  private static Drawing Outline(Size box, System.Windows.Media.Transform transform)
  {
    var pen = new Pen(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 120, 212)), 1.5)
      { DashStyle = DashStyles.Dash };
    var group = new DrawingGroup { Transform = transform };
    group.Children.Add(new GeometryDrawing(null, Freeze(pen), new RectangleGeometry(new Rect(box))));
    group.Freeze();
    return group;
  }

  // --- effects ---

  /// <summary>Every effect on the layer, resolved to one state at time <paramref name="t"/>.
  /// Some effects are bounded by <see cref="LayerEffect.Start"/>/<see cref="LayerEffect.End"/>
  /// into a part of their cycle.</summary>
  private static LayerState Evaluate(Scene scene, SceneLayer layer, double t)
  {
    var state = new LayerState { Colour = layer.Colour };
    var half = LayerBox(scene, layer).Width / 2;
    var small = Math.Min(scene.Width, scene.Height);
    var baseX = layer.X * scene.Width;

    foreach (var effect in layer.Effects)
    {
      // Delay is in fractions of a cycle. For example, Cycles 2, t 0.3 and Delay 0.1 give u = 0.5.
      var u = Frac(effect.Cycles * t - effect.Delay);
      var amount = effect.Amount;
      var ease = 0.5 - 0.5 * Math.Cos(2 * Math.PI * u); // 0->1->0, eased ends
      var sign = effect.Reverse ? -1 : 1;

      switch (effect.Kind)
      {
        // --- singles ---
        case EffectKind.Spin:
          state.Rotation += 360.0 * u * sign;
          break;
        case EffectKind.Swing:
          state.Rotation += amount * 60 * Math.Sin(2 * Math.PI * u);
          break;
        case EffectKind.Ring:
        {
          var v = Window(u, effect.Start, effect.End);
          if (v is > 0 and < 1)
            state.Rotation += amount * 20 * Math.Sin(8 * Math.PI * v) * Math.Sin(Math.PI * v);
          break;
        }
        case EffectKind.Bounce:
          // Negative Dy is upward, since y grows downward.
          state.Dy -= amount * 0.35 * small * Math.Sin(Math.PI * u);
          break;
        case EffectKind.Float:
          state.Dy += amount * 0.12 * small * Math.Sin(2 * Math.PI * u);
          break;
        case EffectKind.Move: // point to point by (Angle, Amount)
        {
          var v = Window(u, effect.Start, effect.End);
          // For example, v = 0.5 gives 0.875.
          var eased = 1 - Math.Pow(1 - v, 3); // decelerates into the landing
          var reach = amount * small * eased;
          // Degrees, with 0 pointing right and 90 pointing down.
          var bearing = effect.Angle * Math.PI / 180;
          state.Dx += reach * Math.Cos(bearing);
          state.Dy += reach * Math.Sin(bearing);
          break;
        }
        case EffectKind.Lob: // an arc to (Angle, Amount)
        {
          var v = Window(u, effect.Start, effect.End);
          var height = amount * small;
          var bearing = effect.Angle * Math.PI / 180;
          state.Dx += height * v * Math.Cos(bearing);
          // The arc term v(1-v) peaks at v = 0.5 with a quarter of the height, scaled by |cos
          // bearing|. A straight up or down lob therefore has no arc.
          state.Dy += height * v * Math.Sin(bearing) - height * Math.Abs(Math.Cos(bearing)) * v * (1 - v);
          break;
        }
        case EffectKind.FadeOut:
          state.Opacity *= 1 - Window(u, effect.Start, effect.End);
          break;
        case EffectKind.Wipe: // reveal behind an edge racing across
          state.Wipes.Add((Window(u, effect.Start, effect.End), effect.Angle, effect.Reverse));
          break;
        case EffectKind.Appear: // grow from nothing while fading in
        {
          var v = Window(u, effect.Start, effect.End);
          state.Scale *= 1 - Math.Pow(1 - v, 3);
          state.Opacity *= v;
          break;
        }
        case EffectKind.DropIn: // shrink away while fading out
        {
          var v = Window(u, effect.Start, effect.End);
          state.Scale *= 1 - v * v;
          state.Opacity *= 1 - v * v * v;
          break;
        }
        case EffectKind.ScrollAcross: // the whole picture slides by its length, tiling
          state.ScrollX += u * sign;
          break;
        case EffectKind.ScrollDown:
          state.ScrollY += u * sign;
          break;
        case EffectKind.Shake:
          state.Dx += amount * 0.08 * small * Math.Sin(8 * Math.PI * u);
          break;
        case EffectKind.Slide: // in from one side, rest, out the other
        {
          // The distance that puts the box just past the canvas edge: from the layer's centre to
          // the edge, plus half the box width. At u = 0 the layer sits that far out. It is at rest
          // from 0.3 to 0.7 and exits the other side by u = 1.
          var away = (sign > 0 ? baseX : scene.Width - baseX) + half;
          var back = (sign > 0 ? scene.Width - baseX : baseX) + half;
          var offset = u < 0.3
            ? -away * Math.Pow(1 - u / 0.3, 3)
            : u > 0.7
              ? back * Math.Pow((u - 0.7) / 0.3, 3)
              : 0;
          state.Dx += amount * offset * sign;
          break;
        }
        case EffectKind.Orbit: // a loop around the layer's own spot, starting there
        {
          var radius = amount * 0.25 * small;
          var bearing = 2 * Math.PI * u * sign;
          // Subtracting the radius makes the offset 0 at u = 0, so the loop starts and ends on the
          // layer's own spot. Its centre lies one radius to the left.
          state.Dx += radius * Math.Cos(bearing) - radius;
          state.Dy += radius * Math.Sin(bearing);
          break;
        }
        case EffectKind.Pulse:
          state.Scale *= 1 + amount * 0.4 * ease;
          break;
        case EffectKind.Bump: // one damped jolt back to rest
        {
          // Starts at 0 and peaks first near u = 0.2 at about 0.45, then decays by e^(-4u).
          var v = Math.Abs(Math.Sin(2.5 * Math.PI * u)) * Math.Exp(-4 * u);
          var distance = amount * small * v;
          var bearing = effect.Angle * Math.PI / 180;
          state.Dx += distance * Math.Cos(bearing);
          state.Dy += distance * Math.Sin(bearing);
          break;
        }
        case EffectKind.Wave:
          state.Waves.Add((amount * 0.12, sign * u, effect.Angle));
          break;

        // --- behaviours ---
        case EffectKind.Beat:
          // Hit is 1 at the start of the cycle and decays fast. For example, u = 0.1 gives about
          // 0.50.
          state.Scale *= 1 + amount * 0.3 * Hit(u);
          break;
        case EffectKind.LevelMeter:
          // Full height at the cycle start, sinking toward 1 - amount as Hit decays.
          state.ScaleY *= 1 - amount * (1 - Hit(u));
          break;
        case EffectKind.Heartbeat:
        {
          // Two beats: one over 0..0.12, then a second at 80% strength over 0.18..0.30.
          var d = Bump(u, 0, 0.12) + 0.8 * Bump(u, 0.18, 0.12);
          state.Scale *= 1 + amount * 0.35 * d;
          break;
        }
        case EffectKind.Pop:
        {
          // EaseOutBack rises from 0 to 1 and overshoots to about 1.10 near x = 0.58. Scale goes
          // from 1 - amount up to full size, holds, then drops back to 1 - amount over the last
          // 0.2.
          var v = u < 0.2 ? EaseOutBack(u / 0.2) : u > 0.8 ? 1 - Math.Pow((u - 0.8) / 0.2, 2) : 1.0;
          state.Scale *= 1 - amount * (1 - v);
          break;
        }
        case EffectKind.Fade:
          state.Opacity *= 1 - amount * ease;
          break;
        case EffectKind.Blink:
          state.Opacity *= u < 0.5 ? 1 : 1 - amount;
          break;
        case EffectKind.HueCycle:
        {
          var rotated = ColorMath.RotateHue(layer.Colour, 360.0 * u * sign);
          var shown = Vivid(rotated, u * sign); // a greyish colour has no hue to rotate
          if (layer.UsesColour)
            state.Colour = ColorMath.Lerp(state.Colour, shown, amount);
          else
            state.Overlays.Add((Freeze(new SolidColorBrush(shown)), amount * 0.7));
          break;
        }
        case EffectKind.TwoColourFade:
        {
          if (layer.UsesColour)
            state.Colour = ColorMath.Lerp(state.Colour, effect.Colour2, amount * ease);
          else
            state.Overlays.Add((Freeze(new SolidColorBrush(effect.Colour2)), amount * ease * 0.7));
          break;
        }
        case EffectKind.Shine:
        {
          var v = Window(u, effect.Start, effect.End);
          if (v is > 0 and < 1)
            state.Overlays.Add((ShineBrush(effect.Colour2, sign > 0 ? v : 1 - v), amount));
          break;
        }
        case EffectKind.GradientSweep:
          state.Overlays.Add((SweepBrush(effect.Colour2, sign > 0 ? u : 1 - u), amount));
          break;
      }
    }
    return state;
  }

  private static Brush? BackgroundBrush(Scene scene, double t)
  {
    var u = Frac(scene.BackgroundCycles * t);
    Brush? brush = scene.BackgroundEffect switch
    {
      BackgroundEffect.HueCycle => new SolidColorBrush(Vivid(ColorMath.RotateHue(scene.Background, 360.0 * u), u)),
      BackgroundEffect.TwoColourFade => new SolidColorBrush(ColorMath.Lerp(scene.Background, scene.Background2,
        0.5 - 0.5 * Math.Cos(2 * Math.PI * u))),
      BackgroundEffect.GradientSweep => Layered(new SolidColorBrush(scene.Background), SweepBrush(scene.Background2, u)),
      _ => scene.Background.A > 0 ? new SolidColorBrush(scene.Background) : null
    };
    return brush == null ? null : Freeze(brush);
  }

  /// <summary>A band of colour sweeping along the diagonal at position <paramref name="u"/>.</summary>
  private static Brush SweepBrush(System.Windows.Media.Color colour, double u)
  {
    // The centre runs from -0.35 to 1.35, so the band (half width 0.35) is fully off the diagonal
    // at both u = 0 and u = 1.
    var centre = -0.35 + 1.7 * u;
    var clear = System.Windows.Media.Color.FromArgb(0, colour.R, colour.G, colour.B);
    var brush = new LinearGradientBrush
    {
      StartPoint = new Point(0, 0),
      EndPoint = new Point(1, 1),
      GradientStops =
      {
        new GradientStop(clear, centre - 0.35), new GradientStop(colour, centre),
        new GradientStop(clear, centre + 0.35)
      }
    };
    return Freeze(brush);
  }

  /// <summary>A narrow bright streak along the diagonal at position <paramref name="p"/>.</summary>
  private static Brush ShineBrush(System.Windows.Media.Color colour, double p)
  {
    // The centre runs from -0.15 to 1.15, so the streak (half width 0.13) starts and ends off the
    // 0..1 diagonal.
    var centre = -0.15 + 1.3 * p;
    var clear = System.Windows.Media.Color.FromArgb(0, colour.R, colour.G, colour.B);
    var soft = System.Windows.Media.Color.FromArgb((byte)(colour.A * 0.45), colour.R, colour.G, colour.B);
    var brush = new LinearGradientBrush
    {
      StartPoint = new Point(0, 0),
      EndPoint = new Point(1, 1),
      GradientStops =
      {
        new GradientStop(clear, centre - 0.13), new GradientStop(soft, centre - 0.04),
        new GradientStop(colour, centre),
        new GradientStop(soft, centre + 0.04), new GradientStop(clear, centre + 0.13)
      }
    };
    return Freeze(brush);
  }

  /// <summary>One brush over another.</summary>
  private static Brush Layered(Brush under, Brush over)
  {
    var stack = new DrawingGroup();
    // A unit cell, because a DrawingBrush stretches its content to fill by default.
    var cell = new RectangleGeometry(new Rect(0, 0, 1, 1));
    stack.Children.Add(new GeometryDrawing(under, null, cell));
    stack.Children.Add(new GeometryDrawing(over, null, cell));
    return new DrawingBrush(stack);
  }

  private static System.Windows.Media.Color Vivid(System.Windows.Media.Color rotated, double u)
  {
    var (_, saturation, value) = ColorMath.ToHsv(rotated);
    if (saturation >= 0.35 && value >= 0.35) return rotated;
    // Greys and dark colours get a hue picked from u at fixed saturation and value, so they still
    // cycle. A fully transparent colour is shown opaque.
    return ColorMath.FromHsv(Frac(u) * 360, 0.85, 0.95, rotated.A == 0 ? (byte)255 : rotated.A);
  }

  // --- phase curves ---

  /// <summary>0 before <paramref name="start"/>, 1 after <paramref name="end"/>, linear between —
  /// so an envelope waits its stagger and lands by its own end.</summary>
  private static double Window(double u, double start, double end)
    => end <= start ? (u >= start ? 1 : 0) : Math.Clamp((u - start) / (end - start), 0, 1);

  /// <summary>
  /// 1 at u = 0, e^(-7u) afterwards.
  /// </summary>
  private static double Hit(double u) => Math.Exp(-7 * u);

  private static double Bump(double u, double start, double length)
  {
    if (u < start || u > start + length) return 0;
    return Math.Sin(Math.PI * (u - start) / length);
  }

  private static double EaseOutBack(double x)
    => 1 + 2.70158 * Math.Pow(x - 1, 3) + 1.70158 * Math.Pow(x - 1, 2);

  /// <summary>
  /// Always in [0, 1), for negatives too. For example, Frac(-0.25) = 0.75.
  /// </summary>
  private static double Frac(double x) => x - Math.Floor(x);

  private static T Freeze<T>(T freezable) where T : Freezable
  {
    freezable.Freeze();
    return freezable;
  }

  private sealed class LayerState
  {
    public double Dx, Dy, Rotation, ScrollX, ScrollY;
    /// <summary>
    /// Effects compose: offsets add, while scale and opacity multiply.
    /// </summary>
    public double Scale = 1, Opacity = 1, ScaleY = 1;
    public List<(double amplitude, double phase, double angle)> Waves { get; } = new();
    public List<(double progress, double angle, bool wipeOut)> Wipes { get; } = new();
    public List<(Brush brush, double opacity)> Overlays { get; } = new();
    public System.Windows.Media.Color Colour;
  }
}
