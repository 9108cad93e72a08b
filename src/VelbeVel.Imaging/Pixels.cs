using SkiaSharp;

namespace VelbeVel.Imaging;

/// <summary>
/// Helpers for the BGRA bitmaps the app works on.
/// </summary>
public static class Pixels
{
    public static SKImageInfo Info(int width, int height) =>
        new(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);

    public static SKBitmap Create(int width, int height) => new(Info(width, height));

    /// <summary>
    /// Runs <paramref name="draw"/> with a canvas over a transparent bitmap.
    /// </summary>
    public static SKBitmap Render(int width, int height, Action<SKCanvas> draw)
    {
        var destination = Create(width, height);
        using (var canvas = new SKCanvas(destination))
        {
            // Clearing is explicit, so pixels the drawing leaves untouched are transparent rather
            // than whatever the new buffer held.
            canvas.Clear(SKColors.Transparent);
            draw(canvas);
            canvas.Flush();
        }
        return destination;
    }

    /// <summary>
    /// Copies a bitmap into a BGRA premultiplied bitmap.
    /// </summary>
    public static SKBitmap Normalize(SKBitmap source)
    {
        if (source.ColorType == SKColorType.Bgra8888 && source.AlphaType == SKAlphaType.Premul)
        {
            // Detach, so that later drawing never aliases the decoder's buffer.
            return source.Copy();
        }
        var normalized = Create(source.Width, source.Height);
        using var src = source.PeekPixels();
        // ReadPixels converts the colour type and alpha into the new bitmap's layout; false means
        // Skia cannot convert this source.
        if (!src.ReadPixels(normalized.Info, normalized.GetPixels(), normalized.RowBytes))
        {
            normalized.Dispose();
            throw new InvalidOperationException("Formato dell'immagine non supportato.");
        }
        return normalized;
    }

    /// <summary>
    /// Flattens a bitmap onto white.
    /// </summary>
    public static SKBitmap OnWhite(SKBitmap image)
    {
        return Render(image.Width, image.Height, canvas =>
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(image, 0, 0);
        });
    }

    /// <summary>
    /// Tight bounds of the fully opaque pixels. The whole image when there
    /// are none or the colour type is not a 32-bit RGBA/BGRA one.
    /// </summary>
    public static SKRectI OpaqueBounds(SKBitmap image)
    {
        int width = image.Width;
        int height = image.Height;
        int left = width;
        int top = height;
        int right = -1;
        int bottom = -1;
        using SKPixmap pixels = image.PeekPixels();
        Span<byte> span = pixels.GetPixelSpan();
        int rowBytes = pixels.RowBytes;
        // The alpha byte is the fourth byte of each pixel in both orders, so both 32-bit layouts
        // share offset 3.
        int offset = image.ColorType is SKColorType.Bgra8888 or SKColorType.Rgba8888 ? 3 : -1;
        if (offset < 0)
        {
            return new SKRectI(0, 0, width, height);
        }
        for (int y = 0; y < height; y++)
        {
            int rowStart = y * rowBytes;
            for (int x = 0; x < width; x++)
            {
                // Only fully opaque pixels are content.
                bool lit = span[rowStart + x * 4 + offset] == 255;
                if (!lit) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        }
        // The bounds are exclusive on the right and bottom; with no opaque pixel at all, right is
        // still -1 and the whole image is returned.
        return right < 0 ? new SKRectI(0, 0, width, height) : new SKRectI(left, top, right + 1, bottom + 1);
    }
}
