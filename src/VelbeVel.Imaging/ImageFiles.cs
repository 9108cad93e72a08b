using System.Text;
using SkiaSharp;

namespace VelbeVel.Imaging;

/// <summary>
/// Loads and saves bitmaps. SkiaSharp carries PNG and JPEG in its own
/// codecs; it does not write Windows bitmaps, so BMP is encoded here.
/// </summary>
public static class ImageFiles
{
    /// <summary>Quality used for every JPEG this app writes.</summary>
    public const int JpegQuality = 92;

    /// <summary>Decodes a file to a normalized BGRA bitmap.</summary>
    public static SKBitmap Load(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        using SKBitmap decoded = SKBitmap.Decode(data)
            ?? throw new InvalidDataException("Immagine non riconosciuta: " + Path.GetFileName(path));
        // Every bitmap the rest of the app handles is BGRA premultiplied, whatever the file held.
        return Pixels.Normalize(decoded);
    }

    public static void Save(SKBitmap image, string path)
    {
        using SKPixmap pixels = image.PeekPixels();
        Save(pixels, path);
    }

    /// <summary>
    /// The file is written whole to a temporary file before it replaces the
    /// old one or becomes one, so an interrupted save never leaves a
    /// half-written image at the destination.
    /// </summary>
    public static void Save(SKPixmap pixels, string path)
    {
        // A fixed name beside the target keeps the final move on the same volume, and a later save
        // reuses it.
        string temp = path + ".tmp";
        try
        {
            using (FileStream output = File.Create(temp))
            {
                // Any extension other than .jpg, .jpeg or .bmp, including none, is written as PNG.
                string ext = Path.GetExtension(path).ToLowerInvariant();
                switch (ext)
                {
                    case ".jpg":
                    case ".jpeg":
                        // JPEG keeps three channels and no alpha; flatten onto
                        // white so transparency does not become black.
                        using (SKBitmap opaque = OnWhite(pixels))
                        using (SKPixmap opaquePixels = opaque.PeekPixels())
                        {
                            Encode(opaquePixels, output, SKEncodedImageFormat.Jpeg, JpegQuality);
                        }
                        break;
                    case ".bmp":
                        // BMP is written at 24 bits with no alpha, so it is flattened onto white
                        // first, like JPEG.
                        using (SKBitmap opaque = OnWhite(pixels))
                        {
                            WriteBmp(opaque, output);
                        }
                        break;
                    default:
                        Encode(pixels, output, SKEncodedImageFormat.Png, 100);
                        break;
                }
            }
            // The move replaces the destination only after the stream is closed and the data is
            // complete.
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // Cleanup errors are swallowed so that the original exception is the one that reaches
            // the caller.
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    private static void Encode(SKPixmap pixels, Stream output, SKEncodedImageFormat format, int quality)
    {
        using SKData data = pixels.Encode(format, quality)
            ?? throw new IOException("Non è stato possibile codificare l'immagine.");
        data.SaveTo(output);
    }

    private static SKBitmap OnWhite(SKPixmap pixels)
    {
        using SKImage image = SKImage.FromPixels(pixels);
        return Pixels.Render(pixels.Width, pixels.Height, canvas =>
        {
            canvas.Clear(SKColors.White);
            canvas.DrawImage(image, 0, 0);
        });
    }

    /// <summary>
    /// Uncompressed 24-bit BMP, bottom-up, rows padded to four bytes. Written
    /// by hand because SkiaSharp has no encoder for it.
    /// </summary>
    private static void WriteBmp(SKBitmap opaque, Stream output)
    {
        int width = opaque.Width;
        int height = opaque.Height;
        // Rows are padded to a multiple of four bytes: a width of 5 needs 15 bytes, rounded up to
        // 16.
        int rowSize = (width * 3 + 3) & ~3;
        long pixelBytes = (long)rowSize * height;
        // The header stores the file size in 32 bits, so larger images cannot be described.
        if (pixelBytes + 54 > uint.MaxValue)
        {
            throw new IOException("Immagine troppo grande per il formato BMP.");
        }

        using var bw = new BinaryWriter(output, Encoding.ASCII, leaveOpen: true);
        // BITMAPFILEHEADER
        bw.Write((byte)'B');
        bw.Write((byte)'M');
        bw.Write((uint)(54 + pixelBytes));
        bw.Write((uint)0);
        bw.Write((uint)54);
        // BITMAPINFOHEADER
        bw.Write((uint)40);
        bw.Write(width);
        // A positive height marks the rows as stored bottom-up, which matches the loop below that
        // writes from the last row up.
        bw.Write(height);
        bw.Write((ushort)1);
        bw.Write((ushort)24);
        bw.Write((uint)0);
        bw.Write((uint)pixelBytes);
        // 3780 pixels per metre is about 96 dpi.
        bw.Write(3780); // 96 dpi, horizontal
        bw.Write(3780);
        bw.Write((uint)0);
        bw.Write((uint)0);

        // `opaque` always comes off OnWhite, which renders BGRA on white, so
        // the blue, green and red bytes of each pixel are copied as they are.
        using SKPixmap pixels = opaque.PeekPixels();
        Span<byte> span = pixels.GetPixelSpan(); // BGRA
        int rowBytes = pixels.RowBytes;
        byte[] row = new byte[rowSize];
        // The padding bytes at the end of the row buffer stay zero across rows, because only the
        // first width*3 bytes are ever written.
        for (int y = height - 1; y >= 0; y--)
        {
            // RowBytes is used rather than width*4 because the pixmap's rows may be padded.
            int start = y * rowBytes;
            for (int x = 0; x < width; x++)
            {
                row[x * 3] = span[start + x * 4]; // B
                row[x * 3 + 1] = span[start + x * 4 + 1]; // G
                row[x * 3 + 2] = span[start + x * 4 + 2]; // R
            }
            bw.Write(row);
        }
    }
}
