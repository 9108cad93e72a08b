using System.Collections.Generic;
using static System.Math;
namespace VelbeVel.Imaging.Scrolling;

/// <summary>A frame stitched from a scrolling viewport.</summary>
/// <param name="Pixels">BGRA, row-major, 4 bytes per pixel, no padding.</param>
public sealed record StitchedImage(byte[] Pixels, int Width, int Height);

/// <summary>How two consecutive frames overlap.</summary>
/// <param name="Offset">
/// Rows scrolled between the captures: the first frame's row
/// <c>y</c> appears at row <c>y - Offset</c> in the second.
/// </param>
public readonly record struct ScrollMatch(int Offset, int Header, int Footer);

/// <summary>
/// Builds one tall image out of viewport screenshots taken while scrolling.
///
/// Each new frame is matched against the previous one to find how far the
/// viewport moved; only the rows that scrolled into view are kept. The top
/// header repeats identically in every frame and is kept exactly once.
///
/// Known limits, on purpose: a moved element that overlaps its own earlier
/// position (an un-styled <c>position: fixed</c> bar) keeps its trail above it,
/// and sticky headers are not deduplicated. Both would need the element
/// geometry, which is out of scope for a pixel-level tool.
/// </summary>
public sealed class ScrollStitcher
{
    private readonly List<byte[]> _chunks = new();
    private ScrollFrame? _pending;
    private ScrollFrame? _last;
    private int _footer;
    private bool _footerKnown;

    public int Width { get; private set; }

    /// <summary>Height of the result, available before <see cref="Build"/> is called.</summary>
    public int TotalHeight { get; private set; }

    /// <summary>Number of frames added so far.</summary>
    public int Frames { get; private set; }

    /// <summary>
    /// Finds the scroll offset between two consecutive frames, or <c>null</c>
    /// when they do not overlap in a way that can be trusted.
    /// </summary>
    public static ScrollMatch? FindOffset(ScrollFrame a, ScrollFrame b, int expected)
    {
        int height = a.Height;
        if (b.Height != height || b.Width != a.Width)
        {
            return null;
        }

        // Identical leading/trailing runs are static chrome (header, footer,
        // toolbar) and must be excluded from both the match and the output.
        // Capped: a viewport whose first rows all differ (an animation, a
        // spinner) would otherwise be swallowed whole as "static".
        int cap = height * 4 / 10;
        // Both runs are capped at 40% of the height, so on a 1000-row frame header and footer are
        // each at most 400 rows and at least 200 rows remain between them.
        int header = StaticRun(a, b, start: 0, step: 1, cap);
        int footer = StaticRun(a, b, start: height - 1, step: -1, cap);
        int first = header;
        int last = height - footer; // exclusive
        int span = last - first;
        if (span < 16 || a.SameAs(b))
        {
            // Nothing moved, or everything did: there is no slab to add.
            return new ScrollMatch(0, header, footer);
        }

        int bins = a.Bins;
        // Scores are mean bin difference per compared row, so the bar is the
        // same in every viewport whatever its width.
        double[] score = new double[span];
        double best = double.MaxValue;
        // Offsets stop 8 short of the span, so the overlap is never just a few rows.
        for (int o = 1; o <= span - 8; o++)
        {
            long total = 0;
            int compared = 0;
            for (int y = first; y < last - o; y++)
            {
                // Rows both flat against their own background (tracks,
                // margins) are skipped: whatever sits in them - the
                // scrollbar thumb - legitimately changes between frames
                // and must not count against the offset. A flat row
                // paired with a content row still counts.
                if (b.RowDiff(y, a, y + o) >= bins * 2 || !b.Flat[y] || !a.Flat[y + o])
                {
                    total += b.RowDiff(y, a, y + o);
                    compared++;
                }
            }
            // At least 6 rows behind an offset or it is no evidence (a thin
            // dynamic strip at deep offsets).
            score[o] = compared < 6 ? double.MaxValue : (double)total / compared / bins;
            if (score[o] < best)
            {
                best = score[o];
            }
        }

        // Above a best score of 6 the search is not confident and the pair is
        // refused: a static-only result is degraded but safe, while a
        // fabricated offset duplicates or drops slab content. Among
        // candidates within 0.75 of the best score, keep the one nearest the
        // expected jump (wheel ticks give one), or else the lowest score.
        if (best > 6)
        {
            return null;
        }
        int chosen = -1;
        double cutoff = best + 0.75;
        for (int o = 1; o <= span - 8; o++)
        {
            if (score[o] > cutoff)
            {
                continue;
            }
            if (chosen >= 0)
            {
                // With an expected jump, ties within the cutoff go to the offset closest to it;
                // without one, the lowest score wins and the smaller offset wins a tie.
                bool preferO = expected > 0
                    ? Abs(o - expected) < Abs(chosen - expected)
                    : score[o] < score[chosen];
                if (!preferO)
                {
                    continue;
                }
            }
            chosen = o;
        }
        return chosen >= 0 ? new ScrollMatch(chosen, header, footer) : null;
    }

    /// <summary>
    /// Length of the run of rows, from <paramref name="start"/> in the
    /// direction of <paramref name="step"/>, identical in both frames; zero
    /// when every row of the run is a single colour. Capped at
    /// <paramref name="max"/>.
    /// </summary>
    private static int StaticRun(ScrollFrame a, ScrollFrame b, int start, int step, int max)
    {
        int run = 0;
        bool hasContent = false;
        // The run ends at the first row that differs, at the cap, or at the frame edge.
        for (int k = start; run < max && k >= 0 && k < a.Height; run++, k += step)
        {
            if (a.RowHash[k] != b.RowHash[k])
            {
                break;
            }
            if (!a.Uniform[k])
            {
                hasContent = true;
            }
        }
        // A run of single-colour rows only is reported as zero, so blank bands are not taken for a
        // header or footer.
        return hasContent ? run : 0;
    }

    /// <summary>
    /// Adds the first frame in full. It is held as pending until the footer
    /// is known from the first match.
    /// </summary>
    public void AddFirst(ScrollFrame frame)
    {
        Width = frame.Width;
        _pending = frame;
        _last = frame;
        Frames = 1;
        TotalHeight = frame.Height;
    }

    /// <summary>
    /// Appends the part of <paramref name="frame"/> that is new, described by
    /// <paramref name="match"/>: the rows from <c>offset</c> up to the static
    /// footer.
    /// </summary>
    public void Append(ScrollFrame frame, ScrollMatch match)
    {
        if (!_footerKnown)
        {
            // The footer from the first match holds for the whole capture, so every frame is cut
            // at the same height and only one footer ends up in the output.
            _footer = match.Footer;
            _footerKnown = true;
        }

        if (_pending is not null)
        {
            // The first frame is added only now, minus the footer, because its footer height was
            // unknown until the first match.
            AddRows(_pending, 0, _pending.Height - _footer);
            _pending = null;
        }

        int dynamicEnd = frame.Height - _footer;
        // Only the rows that scrolled in above the footer are new; clamped at
        // the top of the frame.
        int start = Max(0, dynamicEnd - match.Offset);
        AddRows(frame, start, dynamicEnd);
        _last = frame;
        Frames++;
        // The held-back footer is counted so that the height matches what Build will return.
        TotalHeight = CurrentHeight + _footer;
    }

    /// <summary>Height already in the chunks, without the held-back footer.</summary>
    private int CurrentHeight
    {
        get
        {
            int rows = 0;
            foreach (byte[] chunk in _chunks)
            {
                // Each chunk holds whole rows at a stride of Width*4, so its length divided by the
                // stride is its row count.
                rows += chunk.Length / (Width * 4);
            }
            return rows;
        }
    }

    private void AddRows(ScrollFrame f, int start, int end)
    {
        if (end <= start)
        {
            return;
        }
        byte[] dst = new byte[(end - start) * f.Stride];
        // Rows are copied, so the chunks never share the frame's pixel buffer.
        System.Buffer.BlockCopy(f.Pixels, start * f.Stride, dst, 0, dst.Length);
        _chunks.Add(dst);
    }

    /// <summary>
    /// Joins the kept rows and the footer into one image.
    /// </summary>
    public StitchedImage Build()
    {
        if (_last is null)
        {
            throw new InvalidOperationException("Nessun fotogramma.");
        }

        // Only the first frame was ever added: the result is that frame.
        if (_pending is not null)
        {
            return new StitchedImage(_pending.Pixels, _pending.Width, _pending.Height);
        }

        // The footer of the last frame has not been added yet.
        AddRows(_last, _last.Height - _footer, _last.Height);
        int stride = Width * 4;
        int height = CurrentHeight;
        byte[] pixels = new byte[stride * height];
        int at = 0;
        foreach (byte[] chunk in _chunks)
        {
            System.Buffer.BlockCopy(chunk, 0, pixels, at, chunk.Length);
            at += chunk.Length;
        }
        // After this the chunks hold only the result and the footer is zero, so calling Build
        // again returns the same image without adding the footer twice.
        _pending = null;
        _chunks.Clear();
        _chunks.Add(pixels);
        _footer = 0;
        return new StitchedImage(pixels, Width, height);
    }

}
