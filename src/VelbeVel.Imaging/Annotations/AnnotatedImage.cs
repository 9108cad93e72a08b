using System.Runtime.InteropServices;
using SkiaSharp;

namespace VelbeVel.Imaging.Annotations;

/// <summary>
/// An image being annotated: a BGRA base bitmap plus an ordered list of vector annotations drawn on top.
///
/// Invariants: the base pixels are never mutated in place — cropping returns a NEW base
/// (<see cref="SetBase"/> disposes the old one) — and <see cref="Version"/> is bumped whenever the
/// base is replaced, so the preview knows to refresh.
/// </summary>
public sealed class AnnotatedImage : IDisposable
{
    public List<Annotation> Items { get; set; } = [];

    public AnnotatedImage(SKBitmap baseImage) => SetBase(baseImage);

    /// <summary>The current base image. Never mutate its pixels — use <see cref="SetBase"/>.</summary>
    public SKBitmap Base { get; private set; } = null!;
    public int Width => Base.Width;
    public int Height => Base.Height;

    /// <summary>Incremented every time the base image is replaced; lets caches know when to refresh.</summary>
    public int Version { get; private set; }

    public void SetBase(SKBitmap baseImage)
    {
        // Anything not BGRA unpremultiplied is converted once here, so Pixelate can read bytes as
        // B, G, R, A at 4 bytes per pixel. The caller's bitmap is disposed after conversion, so it
        // must not be used after this call.
        if (baseImage.ColorType != SKColorType.Bgra8888 || baseImage.AlphaType != SKAlphaType.Unpremul)
        {
            var normalized = Pixels.Normalize(baseImage);
            baseImage.Dispose();
            baseImage = normalized;
        }

        // Replacing the base with the same instance must not dispose it; Version still increments
        // so caches refresh.
        var previous = Base;
        Base = baseImage;
        if (previous is not null && !ReferenceEquals(previous, baseImage)) previous.Dispose();
        Version++;
    }

    /// <summary>Returns the part of <paramref name="r"/> that lies inside the image (possibly empty).</summary>
    public SKRectI ClipToImage(SKRectI r)
    {
        var left = Math.Max(0, r.Left);
        var top = Math.Max(0, r.Top);
        var right = Math.Min(Width, r.Right);
        var bottom = Math.Min(Height, r.Bottom);
        // A rect that lies wholly outside, or is inverted, collapses to Empty rather than a
        // negative size.
        return right <= left || bottom <= top ? SKRectI.Empty : new SKRectI(left, top, right, bottom);
    }

    /// <summary>
    /// A new <see cref="SKBitmap"/> of <paramref name="area"/> (clipped to the image) cut out of the base
    /// — this is what the rectilinear crop tool produces.
    /// </summary>
    public SKBitmap Crop(SKRectI area)
    {
        var r = ClipToImage(area);
        if (r.IsEmpty) throw new ArgumentException("La zona da ritagliare è fuori dall'immagine.", nameof(area));
        // Drawing at the negated origin shifts the chosen area to the new bitmap's top-left
        // corner.
        return Pixels.Render(r.Width, r.Height, canvas => canvas.DrawBitmap(Base, -r.Left, -r.Top));
    }

    /// <summary>
    /// A new bitmap of <paramref name="area"/> (clipped to the image) where every <paramref name="block"/>×
    /// <paramref name="block"/> cell is replaced by its own average colour. This is the "Sfocatura" (blur):
    /// real image content is destroyed, not merely hidden under a mask (issue #30).
    /// </summary>
    public SKBitmap? Pixelate(SKRectI area, int block, out SKRectI placed)
    {
        placed = ClipToImage(area);
        var r = placed;
        if (r.IsEmpty) return null;
        // A block of zero or less would never advance the loops, so it is raised to at least 1.
        block = Math.Max(1, block);

        var bitmap = Pixels.Create(r.Width, r.Height);
        using var src = Base.PeekPixels();
        var sp = src.GetPixelSpan();
        var sStride = src.RowBytes;
        var dStride = bitmap.RowBytes;
        var pixels = new byte[dStride * r.Height];

        // Edge cells are clipped to what remains. For example, a width of 25 with block 10 gives
        // cells 10, 10 and 5 wide, each averaged over its own size.
        for (var y = 0; y < r.Height; y += block)
        for (var x = 0; x < r.Width; x += block)
        {
            var w = Math.Min(block, r.Width - x);
            var h = Math.Min(block, r.Height - y);
            long sb = 0, sg = 0, sr = 0;
            for (var yy = 0; yy < h; yy++)
            {
                // Source offsets add the clipped origin because the source is the whole base,
                // while destination offsets are relative to the new bitmap.
                var row = (r.Top + y + yy) * sStride + (r.Left + x) * 4;
                for (var xx = 0; xx < w; xx++, row += 4)
                {
                    sb += sp[row]; sg += sp[row + 1]; sr += sp[row + 2];
                }
            }
            var n = w * h;
            // Integer averages truncate. The sums are long, so large blocks cannot overflow.
            var b = (byte)(sb / n);
            var g = (byte)(sg / n);
            var rr = (byte)(sr / n);
            for (var yy = 0; yy < h; yy++)
            {
                var row = (y + yy) * dStride + x * 4;
                for (var xx = 0; xx < w; xx++, row += 4)
                {
                    // Output is fully opaque whatever the source alpha, so nothing of the original
                    // shows through.
                    pixels[row] = b; pixels[row + 1] = g; pixels[row + 2] = rr; pixels[row + 3] = 255;
                }
            }
        }

        // Every byte of the buffer is written, including padding bytes left at zero, so the copy
        // fills the whole pixel store.
        Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        bitmap.NotifyPixelsChanged();
        return bitmap;
    }

    /// <summary>Paints every annotation, in <see cref="Annotation.Layer"/> order, optionally plus an in-progress one.</summary>
    public void RenderAnnotations(SKCanvas canvas, Annotation? extra = null)
    {
        // Appending builds a new list so the in-progress annotation is never added to Items.
        var all = extra is null ? Items : Items.Append(extra).ToList();
        var spotlights = all.OfType<SpotlightAnnotation>().ToList();
        var spotsDone = false;

        foreach (var item in all.OrderBy(a => a.Layer))
        {
            // All spotlights are drawn once, at the position of the first spotlight in layer
            // order, so their clear areas combine in a single dimming pass.
            if (item is SpotlightAnnotation)
            {
                if (!spotsDone) SpotlightAnnotation.RenderGroup(canvas, this, spotlights);
                spotsDone = true;
            }
            else item.Render(canvas, this);
        }
    }

    /// <summary>Renders the base image with every annotation drawn on it — used for save/copy/preview.</summary>
    public SKBitmap Flatten() => Pixels.Render(Width, Height, canvas =>
    {
        canvas.DrawBitmap(Base, 0, 0);
        RenderAnnotations(canvas);
    });

    /// <summary>
    /// Items are plain annotations, so only the bitmap needs disposing.
    /// </summary>
    public void Dispose() => Base?.Dispose();
}
