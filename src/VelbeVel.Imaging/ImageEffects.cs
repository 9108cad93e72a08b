using SkiaSharp;

namespace VelbeVel.Imaging;

/// <summary>
/// Drawn effects for static shots: rounded corners, a coloured border, a drop
/// shadow, a torn-edge bottom and a signature watermark.
/// </summary>
public static class ImageEffects
{
    /// <summary>Clips the image to a rounded rectangle.</summary>
    public static SKBitmap RoundCorners(SKBitmap src, double radius)
    {
        int w = src.Width;
        int h = src.Height;
        // Capped at half the shorter side, so the two arcs on a side never overlap; a 300x100 shot
        // with radius 80 gets 50.
        float r = (float)Math.Min(radius, Math.Min(w, h) / 2.0);
        return Pixels.Render(w, h, canvas =>
        {
            canvas.ClipRoundRect(new SKRoundRect(new SKRect(0, 0, w, h), r, r),
                SKClipOperation.Intersect, true);
            canvas.DrawBitmap(src, 0, 0, null);
        });
    }

    /// <summary>Grows the image with a solid outer border on every side.</summary>
    public static SKBitmap AddBorder(SKBitmap src, int thickness, SKColor color)
    {
        // The border is outside the shot, so each side grows by the thickness: a 100x60 shot with
        // thickness 4 becomes 108x68.
        int w = src.Width + thickness * 2;
        int h = src.Height + thickness * 2;
        return Pixels.Render(w, h, canvas =>
        {
            canvas.Clear(color);
            canvas.DrawBitmap(src, thickness, thickness);
        });
    }

    /// <summary>
    /// Drop shadow grown outside the edges. The canvas is enlarged and the
    /// original is drawn over its own shadow, so the shot itself is unchanged.
    /// </summary>
    public static SKBitmap AddShadow(SKBitmap src, double blur = 18, double depth = 6, double opacity = 0.45)
    {
        // The margin covers the blur plus the offset, so the shadow is never cut off by the canvas
        // edge; blur 18 and depth 6 give 24 pixels per side.
        int margin = (int)Math.Ceiling(blur + depth);
        int w = src.Width + margin * 2;
        int h = src.Height + margin * 2;
        // The depth is split evenly between x and y, so the shadow falls diagonally at that
        // distance: depth 6 moves it about 4.24 pixels each way.
        float offset = (float)(depth * Math.Sqrt(0.5));
        // A Gaussian fades out at about three sigmas, so a sigma of a third of the blur keeps the
        // visible spread near the blur value.
        float sigma = (float)(blur / 3.0);
        SKColor shadowColor = SKColors.Black.WithAlpha(
            (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255));
        return Pixels.Render(w, h, canvas =>
        {
            using (var layer = new SKPaint())
            {
                layer.ImageFilter = SKImageFilter.CreateDropShadow(
                    offset, offset, sigma, sigma, shadowColor);
                // The shot is pulled back up and left by half the depth so the shot and its shadow
                // together sit roughly centred in the margin.
                float left = (float)(margin - depth / 2.0);
                canvas.DrawBitmap(src, left, left, layer);
            }
        });
    }

    /// <summary>
    /// Chops the bottom edge into jagged teeth, as if the image were torn
    /// away from the rest - the finish people put on screenshots.
    /// </summary>
    public static SKBitmap TornBottomEdge(SKBitmap src)
    {
        int w = src.Width;
        int h = src.Height;
        // Deep enough to read as torn, without eating much of the image.
        double depth = Math.Clamp(h / 40.0, 5, 12);
        // Seeded from the size, so the same shot always tears the same way and repeated exports
        // match.
        var rng = new Random(w * 31 + h);
        using var path = new SKPath();
        path.MoveTo(0, 0);
        path.LineTo(w, 0);
        // The tear starts two depths above the bottom; the high teeth reach 1.6 to 2 depths up and
        // the low ones reach at most half a depth.
        path.LineTo(w, (float)(h - depth * 2));
        double x = w;
        bool high = true;
        while (x > 0)
        {
            // Each tooth is 8 to 22 pixels wide; the last one can overshoot past zero, so its x is
            // clamped at the left edge.
            x -= 8 + rng.NextDouble() * 14;
            double y = h - (high
                ? depth * (1.6 + rng.NextDouble() * 0.4)
                : depth * rng.NextDouble() * 0.5);
            path.LineTo((float)Math.Max(0, x), (float)y);
            high = !high;
        }
        path.LineTo(0, (float)(h - depth * 2));
        path.Close();
        return Pixels.Render(w, h, canvas =>
        {
            canvas.ClipPath(path, SKClipOperation.Intersect, true);
            canvas.DrawBitmap(src, 0, 0);
        });
    }

    /// <summary>
    /// Signature in the bottom-right corner of the shot's opaque content:
    /// white type with a thin dark outline, so it stays legible on light and
    /// dark content alike, drawn translucent.
    /// </summary>
    public static SKBitmap AddWatermark(SKBitmap src, string text)
    {
        int width = src.Width;
        int height = src.Height;
        if (string.IsNullOrWhiteSpace(text))
        {
            return src.Copy();
        }
        SKRectI content = Pixels.OpaqueBounds(src);
        // Scales with the content, 1/16 of its shorter side, kept between 12 and 64: a 640x480
        // content area gives 30.
        float size = (float)Math.Clamp(Math.Min(content.Width, content.Height) / 16.0, 12, 64);
        using var face = Fonts.Ui(SKFontStyleWeight.SemiBold);
        using var font = Fonts.Create(face, size);
        float textWidth = font.MeasureText(text);
        float lineHeight = font.Spacing;
        // Kept inside the page's own content, inset from its edges.
        float inset = size * 0.6f;
        // If the text is wider than the content, it is pinned to the left inset and overflows to
        // the right rather than starting off the left edge.
        float right = Math.Max(content.Left + inset, content.Right - textWidth - inset);
        float bottom = Math.Max(content.Top, content.Bottom - lineHeight - inset * 0.8f);
        using SKPath glyphs = font.GetTextPath(text,
            new SKPoint(right, bottom - font.Metrics.Ascent));
        // Type in one tone, outline in the other.
        return Pixels.Render(width, height, canvas =>
        {
            canvas.DrawBitmap(src, 0, 0);
            // Faint, so it does not read as part of the content - translucent
            // rather than smaller so the two tones stay recognisable. Grouped,
            // so the outline and the fill are faded as one.
            using var dim = new SKPaint { Color = SKColors.White.WithAlpha(140) };
            canvas.SaveLayer(dim);
            using var edge = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = size / 8f,
                StrokeJoin = SKStrokeJoin.Round,
                Color = new SKColor(0x20, 0x20, 0x20),
            };
            // The outline is drawn first and the fill over it, so only the outer half of the
            // stroke shows around the white letters.
            canvas.DrawPath(glyphs, edge);
            using var fill = new SKPaint { IsAntialias = true, Color = SKColors.White };
            canvas.DrawPath(glyphs, fill);
            // Restoring the layer blends it onto the shot at the paint's alpha, 140 of 255 or
            // about 55%.
            canvas.Restore();
        });
    }
}
