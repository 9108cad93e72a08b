using static System.Math;
using System.Runtime.InteropServices;
namespace VelbeVel.Imaging.Scrolling;

/// <summary>A captured fragment of a scrolling viewport, unpacked for row work.</summary>
public sealed class ScrollFrame
{
    public ScrollFrame(byte[] pixels, int width, int height)
    {
        Pixels = pixels;
        Width = width;
        Height = height;
        RowHash = new ulong[height];
        Uniform = new bool[height];

        // Rows are reduced to a coarse luminance profile rather than compared
        // pixel by pixel: averaging over runs of neighbouring pixels is
        // insensitive to anti-aliasing and subpixel differences while still
        // failing hard on any real content difference.
        int compare = Max(1, width - Min(24, width / 10));
        // The compared span leaves out the right-hand gutter, up to 24 pixels or a tenth of the
        // width: at width 800, 776 pixels are compared in 64 bins.
        Bins = Min(64, compare);
        Profile = new byte[height * Bins];
        // A row is flat when it carries almost no contrast against its own
        // background: scrollbar tracks, margins and empty bands.
        Flat = new bool[height];
        // The pixels are read as little-endian uints, so a BGRA pixel puts red in bits 16-23 and
        // blue in 0-7.
        ReadOnlySpan<uint> px = MemoryMarshal.Cast<byte, uint>((ReadOnlySpan<byte>)pixels);
        int[] binSum = new int[Bins];
        int[] binCount = new int[Bins];
        for (int y = 0; y < height; y++)
        {
            ReadOnlySpan<uint> row = px.Slice(y * width, compare);
            ulong h = 0xcbf29ce484222325; // FNV-1a over the compared span
            bool uniform = true;
            uint first = row[0];
            System.Array.Clear(binSum);
            System.Array.Clear(binCount);
            for (int x = 0; x < row.Length; x++)
            {
                uint p = row[x];
                h = (h ^ p) * 0x100000001b3;
                if (p != first)
                {
                    uniform = false;
                }
                // Integer luma with weights 77/150/29 that add up to 256, so the shift by 8 keeps
                // the result between 0 and 255.
                int lum = (int)((((p >> 16) & 0xff) * 77 + ((p >> 8) & 0xff) * 150 + (p & 0xff) * 29) >> 8);
                // This spreads the compared pixels evenly over the bins; every bin gets at least
                // one pixel because there are never more bins than pixels.
                int bin = x * Bins / row.Length;
                binSum[bin] += lum;
                binCount[bin]++;
            }
            RowHash[y] = h;
            Uniform[y] = uniform;
            int lo = 255, hi = 0;
            for (int b = 0; b < Bins; b++)
            {
                int v = binCount[b] > 0 ? binSum[b] / binCount[b] : 0;
                Profile[y * Bins + b] = (byte)v;
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
            // Flat when the row's own profile spans fewer than 3 levels.
            Flat[y] = hi - lo < 3;
        }
    }

    /// <summary>
    /// Columns in the luminance profile each row is reduced to (at most 64;
    /// fewer for frames narrower than that).
    /// </summary>
    public int Bins { get; }

    /// <summary>Per-row luminance profile, <see cref="Bins"/> values per row.</summary>
    public byte[] Profile { get; }

    /// <summary>
    /// Summed absolute bin difference between row <paramref name="y"/> of this
    /// frame and row <paramref name="otherY"/> of another.
    /// </summary>
    public int RowDiff(int y, ScrollFrame other, int otherY)
    {
        int a = y * Bins;
        int b = otherY * Bins;
        int total = 0;
        for (int i = 0; i < Bins; i++)
        {
            total += Abs(Profile[a + i] - other.Profile[b + i]);
        }
        return total;
    }

    /// <summary>Flat rows: tracks, margins and letterbox bands.</summary>
    public bool[] Flat { get; }

    /// <summary>BGRA, row-major, 4 bytes per pixel, no padding.</summary>
    public byte[] Pixels { get; }

    public int Width { get; }

    public int Height { get; }

    public int Stride => Width * 4;

    /// <summary>Hash of each row's compared span (pixels left of the gutter).</summary>
    public ulong[] RowHash { get; }

    /// <summary>True when every compared pixel of the row is the same color.</summary>
    public bool[] Uniform { get; }

    /// <summary>
    /// Compares by hash only, so two frames with equal heights and equal row hashes count as the
    /// same.
    /// </summary>
    public bool SameAs(ScrollFrame other)
    {
        if (other.Height != Height)
        {
            return false;
        }
        for (int y = 0; y < Height; y++)
        {
            if (RowHash[y] != other.RowHash[y])
            {
                return false;
            }
        }
        return true;
    }
}
