/*
 * Draws a numbered circular badge whose radius grows with Thickness: a filled circle, a white
 * ring, then the number centred in black or white, whichever contrasts with the fill.
 */
using System.Globalization;
using SkiaSharp;

namespace VelbeVel.Imaging.Annotations;

/// <summary>A numbered badge (①②③…) marking a point in a sequence.</summary>
public sealed class StepAnnotation : Annotation
{
    public SKPoint Center { get; set; }
    public int Number { get; set; } = 1;

    /// <summary>
    /// With the default Thickness of 4 this gives 11 + 7.2 = 18.2 pixels.
    /// </summary>
    public float Radius => 11 + Thickness * 1.8f;

    public override SKRect Bounds => SKRect.Create(Center.X - Radius, Center.Y - Radius, Radius * 2, Radius * 2);

    /// <summary>
    /// A plain click with no drag still places a badge.
    /// </summary>
    public override bool IsValid => true;

    public override void Move(SKPoint delta) => Center += delta;

    public override void Drag(SKPoint start, SKPoint current, bool constrain) => Center = current;

    public override void Render(SKCanvas canvas, AnnotatedImage image)
    {
        using (var fill = Fill(Color)) canvas.DrawCircle(Center, Radius, fill);
        using (var ring = Stroke(SKColors.White, Math.Max(2, Radius / 7))) canvas.DrawCircle(Center, Radius, ring);

        using var typeface = Fonts.Ui(SKFontStyleWeight.Bold);
        using var font = Fonts.Create(typeface, Radius * 1.15f);
        using var text = new SKPaint { IsAntialias = true, Color = Luminance(Color) > 0.7 ? SKColors.Black : SKColors.White };
        var s = Number.ToString(CultureInfo.InvariantCulture);
        var w = font.MeasureText(s);
        // The line box is centred on Center, and Ascent is negative, so subtracting it moves the
        // baseline down.
        var top = Center.Y - font.Spacing / 2;
        canvas.DrawText(s, Center.X - w / 2, top - font.Metrics.Ascent, SKTextAlign.Left, font, text);
    }

    /// <summary>
    /// This tests the circle itself, with 3 pixels of slack, rather than the bounding box.
    /// </summary>
    public override bool HitTest(SKPoint p) => (p - Center).Length <= Radius + 3;
}
