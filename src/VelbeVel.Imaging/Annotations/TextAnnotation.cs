using SkiaSharp;

namespace VelbeVel.Imaging.Annotations;

/// <summary>A block of text anchored by its top-left corner.</summary>
public sealed class TextAnnotation : Annotation
{
    public string Text { get; set; } = "";
    public float FontSize { get; set; } = 24;
    public SKPoint Position { get; set; }

    /// <summary>
    /// CRLF is normalized first so Windows line breaks do not leave a stray CR in each line.
    /// </summary>
    private string[] Lines => Text.Replace("\r\n", "\n").Split('\n');

    public override SKRect Bounds
    {
        get
        {
            using var typeface = Fonts.Ui(SKFontStyleWeight.SemiBold);
            using var font = Fonts.Create(typeface, FontSize);
            var width = 0f;
            foreach (var line in Lines) width = Math.Max(width, font.MeasureText(line));
            // The minimum width of 4 keeps an empty text box selectable.
            return SKRect.Create(Position.X, Position.Y, Math.Max(width, 4), font.Spacing * Lines.Length);
        }
    }

    public override bool IsValid => !string.IsNullOrWhiteSpace(Text);

    public override void Move(SKPoint delta) => Position += delta;

    public override void Render(SKCanvas canvas, AnnotatedImage image)
    {
        using var typeface = Fonts.Ui(SKFontStyleWeight.SemiBold);
        using var font = Fonts.Create(typeface, FontSize);

        // Build the text path once and draw it twice: first a contrasting outline, then the fill.
        // A bare fine dark stroke (and a faint shadow) were not legible enough over a busy
        // screenshot (#35) — the outline is a contrast colour, so the text stays readable on any
        // background. `Position` is the top-left of the text box, so the first line's baseline sits
        // one ascent below it, and lines are `font.Spacing` apart.
        using var path = new SKPath();
        // Ascent is negative in Skia, so subtracting it moves the baseline down.
        var baseline = Position.Y - font.Metrics.Ascent;
        foreach (var line in Lines)
        {
            using var glyphs = font.GetTextPath(line, new SKPoint(Position.X, baseline));
            path.AddPath(glyphs);
            baseline += font.Spacing;
        }

        // Dark or mid text gets a white halo and light text a near-black one; the 0.6 threshold
        // favours white.
        var outline = Luminance(Color) < 0.6 ? SKColors.White : new SKColor(34, 34, 34);
        using (var halo = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(2, FontSize / 7),
            StrokeJoin = SKStrokeJoin.Round, Color = outline
        })
        canvas.DrawPath(path, halo);

        // The fill is drawn after the halo so the inner half of the stroke is covered and the
        // glyphs keep their shape.
        using var fill = Fill(Color);
        canvas.DrawPath(path, fill);
    }
}
