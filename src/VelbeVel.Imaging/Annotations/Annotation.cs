using SkiaSharp;

namespace VelbeVel.Imaging.Annotations;

/// <summary>
/// A vector annotation drawn on top of the base image. Coordinates are image-space pixels.
/// </summary>
public abstract class Annotation
{
    public SKColor Color { get; set; } = SKColors.Red;

    /// <summary>Stroke thickness, in image pixels.</summary>
    public float Thickness { get; set; } = 4;

    /// <summary>The axis-aligned bounding box, in image pixels.</summary>
    public abstract SKRect Bounds { get; }

    /// <summary>
    /// Draws this annotation. <paramref name="image"/> is available for effects that sample the underlying
    /// pixels (blur, pixelate) and for knowing the image size (spotlight masks).
    /// </summary>
    public abstract void Render(SKCanvas canvas, AnnotatedImage image);

    /// <summary>A shallow copy made with <c>MemberwiseClone</c>.</summary>
    public Annotation Clone() => (Annotation)MemberwiseClone();

    /// <summary>
    /// Stacking order when rendering: lower draws first (underneath). Image effects must sit UNDER the
    /// drawn shapes, otherwise the later-drawn outlines and numbers would themselves be pixelated.
    /// </summary>
    public virtual int Layer => 2;

    /// <summary>Translates the whole annotation by <paramref name="delta"/>.</summary>
    public abstract void Move(SKPoint delta);

    /// <summary>
    /// Updates geometry while the user drags from <paramref name="start"/> to <paramref name="current"/>.
    /// <paramref name="constrain"/> is the Shift modifier: square/45° for boxes, straight for the arrow,
    /// keep proportions when moving a handle.
    /// </summary>
    public virtual void Drag(SKPoint start, SKPoint current, bool constrain) { }

    /// <summary>Whether it is the result of a real drag (rejects accidental clicks, drops tiny leftovers).</summary>
    public virtual bool IsValid => Bounds.Width >= 3 || Bounds.Height >= 3;

    /// <summary>Whether <paramref name="p"/> is close enough to this annotation to select it.</summary>
    public virtual bool HitTest(SKPoint p)
    {
        var r = Bounds;
        // The box is grown by half the stroke plus 4 px, so a 4 px stroke is selectable 6 px
        // outside its bounds.
        r.Inflate(Thickness / 2 + 4, Thickness / 2 + 4);
        return r.Contains(p);
    }

    /// <summary>The grab handles shown around the selection. Empty by default.</summary>
    public virtual SKPoint[] Handles => [];

    /// <summary>
    /// Moves handle <paramref name="index"/> (one of <see cref="Handles"/>) to <paramref name="p"/>; callers
    /// pass <paramref name="original"/> — what this annotation was when the drag started — so that the
    /// opposite side stays still.
    /// </summary>
    public virtual void DragHandle(int index, SKPoint p, bool constrain, Annotation original) { }

    protected static SKPaint Stroke(SKColor color, float thickness) => new()
    {
        IsAntialias = true, Style = SKPaintStyle.Stroke, Color = color, StrokeWidth = thickness,
        StrokeJoin = SKStrokeJoin.Round, StrokeCap = SKStrokeCap.Round
    };

    protected static SKPaint Fill(SKColor color) => new() { IsAntialias = true, Style = SKPaintStyle.Fill, Color = color };

    /// <summary>Normalized rectangle spanned by two corner points; when <paramref name="square"/>, the longer side fixes the shorter one.</summary>
    public static SKRect RectFrom(SKPoint a, SKPoint b, bool square = false)
    {
        if (square)
        {
            var side = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
            // Sign keeps the drag direction; an axis with no offset grows the positive way, so a
            // straight drag still gives a square.
            b = new SKPoint(a.X + Math.Sign(b.X - a.X == 0 ? 1 : b.X - a.X) * side, a.Y + Math.Sign(b.Y - a.Y == 0 ? 1 : b.Y - a.Y) * side);
        }
        return new SKRect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    }

    /// <summary>Perceived luminance of the colour (0 = dark, 1 = light), used to pick a legible contrasting colour.</summary>
    protected static double Luminance(SKColor c) => (0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue) / 255;
}

/// <summary>Shared by every bounding-box shape (rectangle, ellipse, highlight, blur, spotlight): the rect and the eight resize <see cref="Handles"/>.</summary>
public abstract class BoxAnnotation : Annotation
{
    public SKRect Rect { get; set; }

    public override SKRect Bounds => Rect;

    public override void Move(SKPoint delta)
    {
        var r = Rect;
        r.Offset(delta);
        Rect = r;
    }

    public override void Drag(SKPoint start, SKPoint current, bool constrain) => Rect = RectFrom(start, current, constrain);

    // 0..7: top-left, top-mid, top-right, right-mid, bottom-right, bottom-mid, bottom-left, left-mid.
    public override SKPoint[] Handles
    {
        get
        {
            var r = Rect;
            var mx = r.MidX;
            var my = r.MidY;
            return
            [
                new SKPoint(r.Left, r.Top), new SKPoint(mx, r.Top), new SKPoint(r.Right, r.Top),
                new SKPoint(r.Right, my), new SKPoint(r.Right, r.Bottom), new SKPoint(mx, r.Bottom),
                new SKPoint(r.Left, r.Bottom), new SKPoint(r.Left, my)
            ];
        }
    }

    public override void DragHandle(int index, SKPoint p, bool constrain, Annotation original)
    {
        // Moving edges of the original rect rather than the current one keeps the opposite side
        // fixed, with no drift across mouse moves.
        var r0 = ((BoxAnnotation)original).Rect;
        var left = r0.Left;
        var top = r0.Top;
        var right = r0.Right;
        var bottom = r0.Bottom;

        if (index is 0 or 6 or 7) left = p.X;
        if (index is 2 or 3 or 4) right = p.X;
        if (index is 0 or 1 or 2) top = p.Y;
        if (index is 4 or 5 or 6) bottom = p.Y;

        // Only corner handles keep proportions, and only when the original rect has area, to avoid
        // dividing by zero.
        if (constrain && index is 0 or 2 or 4 or 6 && r0.Width > 0 && r0.Height > 0)
        {
            var fx = index is 0 or 6 ? r0.Right : r0.Left;
            var fy = index is 0 or 2 ? r0.Bottom : r0.Top;
            // The larger relative stretch wins. For example, on a 100×50 rect, dragging 150 across
            // and 50 down gives scale 1.5, so the result is 150×75.
            var scale = Math.Max(Math.Abs(p.X - fx) / r0.Width, Math.Abs(p.Y - fy) / r0.Height);
            // A zero offset is treated as positive so the result never collapses to zero size.
            var nx = fx + Math.Sign(p.X - fx == 0 ? 1 : p.X - fx) * r0.Width * scale;
            var ny = fy + Math.Sign(p.Y - fy == 0 ? 1 : p.Y - fy) * r0.Height * scale;
            Rect = RectFrom(new SKPoint(fx, fy), new SKPoint(nx, ny));
            return;
        }

        // RectFrom normalizes the corners, so dragging one edge past the other flips the rect
        // instead of making a negative one.
        Rect = RectFrom(new SKPoint(left, top), new SKPoint(right, bottom));
    }
}

public sealed class RectangleAnnotation : BoxAnnotation
{
    public override void Render(SKCanvas canvas, AnnotatedImage image)
    {
        using var paint = Stroke(Color, Thickness);
        canvas.DrawRoundRect(Rect, 2, 2, paint);
    }

    /// <summary>Only the border (a big rect is otherwise a dead zone — e.g. around a spotlight).</summary>
    public override bool HitTest(SKPoint p)
    {
        if (!base.HitTest(p)) return false;
        var inner = Rect;
        var tol = Thickness / 2 + 6;
        // A rect narrower or shorter than twice the tolerance has no inner hole, so any hit inside
        // the inflated box counts.
        if (inner.Width <= 2 * tol || inner.Height <= 2 * tol) return true;
        inner.Inflate(-tol, -tol);
        return !inner.Contains(p);
    }
}

public sealed class EllipseAnnotation : BoxAnnotation
{
    public override void Render(SKCanvas canvas, AnnotatedImage image)
    {
        using var paint = Stroke(Color, Thickness);
        canvas.DrawOval(Rect, paint);
    }
}

/// <summary>A translucent rectangle drawn OVER the image (it does not destroy what is underneath).</summary>
public sealed class HighlightAnnotation : BoxAnnotation
{
    public override int Layer => 1;

    public override void Render(SKCanvas canvas, AnnotatedImage image)
    {
        using var paint = new SKPaint { Style = SKPaintStyle.Fill, Color = Color.WithAlpha(102) };
        canvas.DrawRect(Rect, paint);
    }
}

/// <summary>
/// A rectangle that is LEFT CLEAR while everything outside it is dimmed. Unlike blur it destroys
/// nothing — it is an overlay paint, reversible by deleting the annotation (issue #30).
/// </summary>
public sealed class SpotlightAnnotation : BoxAnnotation
{
    public override int Layer => 1;

    public override void Render(SKCanvas canvas, AnnotatedImage image)
    {
        RenderGroup(canvas, image, [this]);
    }

    /// <summary>
    /// All the spotlights are clipped at once: a second one placed on top of the first must stay "clear",
    /// not be dimmed as well.
    /// </summary>
    public static void RenderGroup(SKCanvas canvas, AnnotatedImage image, IReadOnlyCollection<SpotlightAnnotation> spotlights)
    {
        if (spotlights.Count == 0) return;

        canvas.Save();
        // Each Difference clip removes one rounded hole, so overlapping spotlights all stay clear.
        foreach (var s in spotlights) canvas.ClipRoundRect(new SKRoundRect(s.Rect, 6, 6), SKClipOperation.Difference, true);
        using var paint = new SKPaint { Style = SKPaintStyle.Fill, Color = new SKColor(0, 0, 0, 153) };
        // The dimming rect covers the whole image, and the clip keeps it to the area outside the
        // holes.
        canvas.DrawRect(new SKRect(0, 0, image.Width, image.Height), paint);
        canvas.Restore();
    }

    /// <summary>
    /// Hit only inside the clear area, so clicks in the dimmed surroundings reach other
    /// annotations.
    /// </summary>
    public override bool HitTest(SKPoint p) => Rect.Contains(p);
}

/// <summary>
/// Redacts sensitive content: the rectangle's pixels are rebuilt from their average colour in large
/// blocks, so the original content is physically destroyed — factually irreversible, like a black bar,
/// yet the area still reads as "masked out" rather than "black hole" (issue #30).
///
/// Recomputed on every render.
/// </summary>
public sealed class BlurAnnotation : BoxAnnotation
{
    public override int Layer => 0; // Under every other annotation, so outlines and numbers stay crisp.

    /// <summary>The block size grows with <see cref="Annotation.Thickness"/>.</summary>
    public int BlockSize => Math.Max(6, (int)(Thickness * 2.5));

    public override void Render(SKCanvas canvas, AnnotatedImage image)
    {
        // Pixelate always samples the base image, never other annotations, so overlapping blurs do
        // not compound.
        using var bitmap = image.Pixelate(SKRectI.Round(Rect), BlockSize, out var placed);
        if (bitmap is not null) canvas.DrawBitmap(bitmap, placed.Left, placed.Top);
    }

    /// <summary>Only inside the blurred area: an empty one must not swallow clicks meant for what is underneath.</summary>
    public override bool HitTest(SKPoint p) => Rect.Contains(p);
}
