using SkiaSharp;

namespace VelbeVel.Imaging.Annotations;

/// <summary>An arrow pointing to the end, with a filled triangular head.</summary>
public sealed class ArrowAnnotation : Annotation
{
    public SKPoint Start { get; set; }
    public SKPoint End { get; set; }

    public override SKRect Bounds => RectFrom(Start, End);
    public override bool IsValid => (End - Start).Length >= 6;

    public override void Move(SKPoint delta)
    {
        Start += delta;
        End += delta;
    }

    public override void Drag(SKPoint start, SKPoint current, bool constrain)
    {
        Start = start;
        End = constrain ? Snap45(start, current) : current;
    }

    /// <summary>Snaps the direction of an arrow to the nearest 45° (the Shift modifier).</summary>
    public static SKPoint Snap45(SKPoint from, SKPoint to)
    {
        var d = to - from;
        // The angle is rounded to a multiple of π/4 and the length is preserved.
        var angle = Math.Round(Math.Atan2(d.Y, d.X) / (Math.PI / 4)) * (Math.PI / 4);
        var len = d.Length;
        return new SKPoint(from.X + (float)Math.Cos(angle) * len, from.Y + (float)Math.Sin(angle) * len);
    }

    /// <summary>The two endpoints are the handles of an arrow.</summary>
    public override SKPoint[] Handles => [Start, End];

    public override void DragHandle(int index, SKPoint p, bool constrain, Annotation original)
    {
        var o = (ArrowAnnotation)original;
        // Snapping is measured from the unmoved endpoint of the original arrow.
        if (index == 0) Start = constrain ? Snap45(o.End, p) : p;
        else End = constrain ? Snap45(o.Start, p) : p;
    }

    public override void Render(SKCanvas canvas, AnnotatedImage image)
    {
        var d = End - Start;
        var len = d.Length;
        // Shorter arrows are skipped, which also avoids dividing by a near-zero length.
        if (len < 1) return;

        var ux = d.X / len;
        var uy = d.Y / len;
        var px = -uy; // perpendicular
        var py = ux;

        // The head is at least 12 px but at most 70% of the length, so short arrows keep some
        // visible shaft.
        var headLen = Math.Min(Math.Max(12f, Thickness * 4.2f), len * 0.7f);
        var headWidth = headLen * 0.55f;

        // The shaft stops where the head starts, so the stroke does not poke through the point.
        var shaftEnd = new SKPoint(End.X - ux * headLen, End.Y - uy * headLen);
        using (var stroke = Stroke(Color, Thickness))
            canvas.DrawLine(Start, shaftEnd + new SKPoint(ux * headLen * 0.3f, uy * headLen * 0.3f), stroke);

        using var path = new SKPath();
        path.MoveTo(End);
        path.LineTo(shaftEnd + new SKPoint(px * headWidth, py * headWidth));
        // The back of the head is notched at 15% of its length, giving a swept-back barb shape.
        path.LineTo(shaftEnd + new SKPoint(ux * headLen * 0.15f, uy * headLen * 0.15f));
        path.LineTo(shaftEnd - new SKPoint(px * headWidth, py * headWidth));
        path.Close();

        using (var head = Fill(Color)) canvas.DrawPath(path, head);
        // A 1 px outline in the same colour smooths the antialiased edge of the filled head.
        using var outline = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, StrokeJoin = SKStrokeJoin.Round, Color = Color };
        canvas.DrawPath(path, outline);
    }

    /// <summary>Distance from the segment, not the bounding box, so long arrows can be selected and dragged.</summary>
    public override bool HitTest(SKPoint p)
    {
        var d = End - Start;
        var lenSq = d.LengthSquared;
        // Projection is clamped to the segment. A zero-length arrow tests its start point only.
        var t = lenSq == 0 ? 0 : Math.Clamp(((p.X - Start.X) * d.X + (p.Y - Start.Y) * d.Y) / lenSq, 0, 1);
        var closest = Start + new SKPoint(d.X * t, d.Y * t);
        return (p - closest).Length <= Thickness / 2 + 6;
    }
}
