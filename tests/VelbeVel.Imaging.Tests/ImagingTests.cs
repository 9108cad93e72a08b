/*
 * Tests the imaging library on small bitmaps drawn in memory, so every expected size and pixel can
 * be worked out by hand. Each test builds its input, runs one area of the library and checks
 * dimensions and sampled pixels, with tolerances where encoding or blurring rules out exact
 * values. The stitching test builds its frames from seeded random rows and demands the page back
 * byte for byte.
 */
using SkiaSharp;
using VelbeVel.Imaging;
using VelbeVel.Imaging.Annotations;
using VelbeVel.Imaging.Scrolling;
using Xunit;

namespace VelbeVel.Imaging.Tests;

public class ImagingTests
{
    static SKBitmap Solid(int width, int height, SKColor color) => Pixels.Render(width, height, c => c.Clear(color));

    /// <summary>Left half a 1-pixel checkerboard, right half white.</summary>
    static SKBitmap Checkered(int size) => Pixels.Render(size, size, canvas =>
    {
        canvas.Clear(SKColors.White);
        using var black = new SKPaint { Color = SKColors.Black };
        // A pixel is black where x + y is even and x is below size / 2; for 100 that means columns
        // 0 to 49, every other one black in each row.
        for (var y = 0; y < size; y++)
            for (var x = (y % 2); x < size / 2; x += 2) canvas.DrawPoint(x, y, black);
    });

    [Fact]
    public void Png_jpeg_and_bmp_are_written_and_read_back()
    {
        // Left part red, right part transparent; 21 wide so BMP rows need padding.
        using var image = Pixels.Render(21, 10, canvas =>
        {
            using var red = new SKPaint { Color = SKColors.Red };
            canvas.DrawRect(0, 0, 10, 10, red);
        });
        var folder = Directory.CreateTempSubdirectory("velbevel-imaging").FullName;
        foreach (var ext in new[] { ".png", ".jpg", ".bmp" })
        {
            var path = Path.Combine(folder, "shot" + ext);
            ImageFiles.Save(image, path);
            Assert.False(File.Exists(path + ".tmp"));
            using var back = ImageFiles.Load(path);
            Assert.Equal((21, 10, SKColorType.Bgra8888), (back.Width, back.Height, back.ColorType));
            var red = back.GetPixel(4, 5);
            // Tolerances allow for the lossy JPEG round trip; (4, 5) lies well inside the red
            // part, which covers columns 0 to 9.
            Assert.True(red.Red > 240 && red.Green < 15 && red.Blue < 15, ext);
            var clear = back.GetPixel(16, 5);
            // Only PNG keeps the clear half; the other formats must come back opaque and near
            // white there.
            if (ext == ".png") Assert.Equal(0, clear.Alpha);
            else Assert.True(clear.Alpha == 255 && clear.Red > 245 && clear.Green > 245 && clear.Blue > 245, ext);
        }
        // 21 pixels at 3 bytes is 63, padded to 64 per row; 10 rows plus a 54-byte header give 694
        // bytes.
        Assert.Equal(54 + 64 * 10, new FileInfo(Path.Combine(folder, "shot.bmp")).Length);
        Assert.Equal(SKEncodedImageFormat.Bmp, SKCodec.Create(Path.Combine(folder, "shot.bmp")).EncodedFormat);
    }

    [Fact]
    public void Each_effect_changes_what_it_names()
    {
        var blue = SKColors.SteelBlue;
        using var shot = Solid(100, 60, blue);

        using (var round = ImageEffects.RoundCorners(shot, 10))
            Assert.Equal((100, 60, 0, blue), (round.Width, round.Height, round.GetPixel(0, 0).Alpha, round.GetPixel(50, 30)));
        // A 4-pixel border adds 8 each way, giving 108x68; (1, 1) lies in the border and (54, 34)
        // is the shot's centre moved by 4.
        using (var border = ImageEffects.AddBorder(shot, 4, SKColors.Red))
            Assert.Equal((108, 68, SKColors.Red, blue), (border.Width, border.Height, border.GetPixel(1, 1), border.GetPixel(54, 34)));
        using (var shadow = ImageEffects.AddShadow(shot))
        {
            // The shot sits at 21,21 in a 24-pixel margin; its shadow falls below it.
            Assert.Equal((148, 108, blue), (shadow.Width, shadow.Height, shadow.GetPixel(71, 51)));
            var below = shadow.GetPixel(71, 86);
            // Six rows below the shot's last row at 80, the shadow is black and only partly
            // opaque.
            Assert.True(below.Alpha is > 0 and < 255 && below.Red == 0, below.ToString());
        }

        using var tall = Solid(100, 200, blue);
        using (var torn = ImageEffects.TornBottomEdge(tall))
        {
            Assert.Equal((100, 200), (torn.Width, torn.Height));
            bool Opaque(int y) => Enumerable.Range(0, 100).All(x => torn.GetPixel(x, y).Alpha == 255);
            // Rows 0 and 189 must be whole while row 199 has at least one clear pixel, so the tear
            // shows only near the bottom.
            Assert.True(Opaque(0) && Opaque(189));
            Assert.Contains(Enumerable.Range(0, 100), x => torn.GetPixel(x, 199).Alpha == 0);
        }

        // Opaque content at 20..220 x 20..170 inside a transparent margin.
        using var page = Pixels.Render(300, 200, canvas =>
        {
            using var paint = new SKPaint { Color = SKColors.Gray };
            canvas.DrawRect(20, 20, 200, 150, paint);
        });
        using var marked = ImageEffects.AddWatermark(page, "VelbeVel");
        // All 60,000 pixels are compared, so any change in the transparent margin would be caught.
        var changed = (from y in Enumerable.Range(0, 200) from x in Enumerable.Range(0, 300)
                       where marked.GetPixel(x, y) != page.GetPixel(x, y) select (x, y)).ToList();
        Assert.NotEmpty(changed);
        Assert.All(changed, p => Assert.True(p.x is >= 20 and < 220 && p.y is >= 20 and < 170, p.ToString()));
        using var unmarked = ImageEffects.AddWatermark(page, " ");
        Assert.Equal(page.Bytes, unmarked.Bytes);
    }

    [Fact]
    public void Crop_and_Pixelate_work_on_the_part_inside_the_image()
    {
        // Pixel (x, y) has red x*10, green y*20 and blue 7, so cell averages can be worked out by
        // hand.
        using var image = new AnnotatedImage(Pixels.Render(25, 12, canvas =>
        {
            for (var y = 0; y < 12; y++)
                for (var x = 0; x < 25; x++)
                    using (var paint = new SKPaint { Color = new SKColor((byte)(x * 10), (byte)(y * 20), 7) }) canvas.DrawPoint(x, y, paint);
        }));
        // The box reaches past the image and is clipped to 20..25 by 5..12, giving a 5x7 crop that
        // starts at base pixel (20, 5).
        using (var crop = image.Crop(new SKRectI(20, 5, 40, 30)))
            Assert.Equal((5, 7, image.Base.GetPixel(20, 5)), (crop.Width, crop.Height, crop.GetPixel(0, 0)));
        Assert.Throws<ArgumentException>(() => image.Crop(new SKRectI(30, 0, 40, 5)));

        using var cells = image.Pixelate(new SKRectI(-5, 0, 25, 12), 10, out var placed)!;
        // The left edge at -5 is clipped first, and the cells start from the clipped edge, so the
        // first cell covers columns 0 to 9.
        Assert.Equal(new SKRectI(0, 0, 25, 12), placed);
        // Cells of 10, 10 and 5 columns and of 10 and 2 rows, each its own average, opaque.
        Assert.Equal(new SKColor(45, 90, 7), cells.GetPixel(9, 9));
        // The last column's cell 20..24 over rows 10..11 has means 22 and 10.5, giving red 220 and
        // green 210.
        Assert.Equal(new SKColor(220, 210, 7), cells.GetPixel(20, 10));
        Assert.Equal(cells.GetPixel(20, 10), cells.GetPixel(24, 11));
        Assert.Null(image.Pixelate(new SKRectI(40, 40, 50, 50), 10, out _));
    }

    [Fact]
    public void Flatten_draws_the_blur_under_the_shapes_and_dims_only_outside_the_spotlights()
    {
        // Left half a black-and-white checkerboard, right half white, so a blur shows as mid gray
        // and dimming as darkened white.
        using var image = new AnnotatedImage(Checkered(100));
        image.Items.AddRange(new Annotation[]
        {
            new RectangleAnnotation { Rect = new SKRect(10, 10, 40, 40), Color = SKColors.Red },
            new BlurAnnotation { Rect = new SKRect(0, 0, 50, 50) },
            new SpotlightAnnotation { Rect = new SKRect(0, 0, 90, 90) },
            new SpotlightAnnotation { Rect = new SKRect(60, 60, 99, 99) },
        });
        using var flat = image.Flatten();
        // (10, 25) lies on the red box's left edge, inside the blur's area, and stays pure red, so
        // the blur is drawn under the shape.
        Assert.Equal(SKColors.Red, flat.GetPixel(10, 25));
        var blurred = flat.GetPixel(25, 25);
        Assert.True(blurred.Red is > 100 and < 155 && blurred.Red == blurred.Blue, blurred.ToString());
        // Both holes stay clear, the rest is dimmed.
        Assert.Equal(SKColors.White, flat.GetPixel(75, 75));
        // (95, 95) lies only in the second spotlight, so the holes add up rather than the first
        // spotlight dimming the second.
        Assert.Equal(SKColors.White, flat.GetPixel(95, 95));
        var dimmed = flat.GetPixel(95, 5);
        // (95, 5) is outside both spotlights: white dimmed to a red between 90 and 115.
        Assert.True(dimmed.Red is > 90 and < 115, dimmed.ToString());
    }

    [Fact]
    public void Hit_testing_and_dragging_boxes_and_arrows()
    {
        var box = new RectangleAnnotation { Rect = new SKRect(10, 10, 110, 60) };
        // Only the rectangle's outline is hit: (10, 30) on the left edge hits, while its centre
        // does not.
        Assert.Equal((true, false, false), (box.HitTest(new SKPoint(10, 30)), box.HitTest(new SKPoint(60, 35)), box.HitTest(new SKPoint(200, 30))));
        Assert.True(new EllipseAnnotation { Rect = box.Rect }.HitTest(new SKPoint(60, 35)));
        var spot = new SpotlightAnnotation { Rect = box.Rect };
        Assert.Equal((true, false), (spot.HitTest(new SKPoint(60, 35)), spot.HitTest(new SKPoint(8, 30))));

        var original = new HighlightAnnotation { Rect = new SKRect(0, 0, 100, 50) };
        var drag = (HighlightAnnotation)original.Clone();
        drag.DragHandle(4, new SKPoint(150, 100), false, original);
        Assert.Equal(new SKRect(0, 0, 150, 100), drag.Rect);
        // With the ratio kept, the original's 2:1 shape grows to contain the point: a height of
        // 100 needs a width of 200.
        drag.DragHandle(4, new SKPoint(150, 100), true, original);
        Assert.Equal(new SKRect(0, 0, 200, 100), drag.Rect);
        // Handle 0 moves the top-left corner with the bottom-right at (100, 50) fixed; a width of
        // 150 at 2:1 needs a height of 75, so the top goes to -25.
        drag.DragHandle(0, new SKPoint(-50, 10), true, original);
        Assert.Equal(new SKRect(-50, -25, 100, 50), drag.Rect);
        // Handle 7 moves only the left edge, and y is ignored; dragged to 120, past the right edge
        // at 100, it gives a rectangle normalised to 100..120.
        drag.DragHandle(7, new SKPoint(120, 999), false, original);
        Assert.Equal(new SKRect(100, 0, 120, 50), drag.Rect);
        // Drag spans a fresh box from start to end; with the ratio kept, 30 across and 10 up
        // becomes a 30x30 square above the start.
        drag.Drag(new SKPoint(0, 0), new SKPoint(30, -10), true);
        Assert.Equal(new SKRect(0, -30, 30, 0), drag.Rect);

        var arrow = new ArrowAnnotation { Start = new SKPoint(0, 0), End = new SKPoint(100, 0) };
        // (50, 7) hits and (50, 9) misses, so the line reaches between 7 and 9 pixels; (107, 0)
        // shows that the reach also extends past the tip.
        Assert.Equal((true, false, true, false),
            (arrow.HitTest(new SKPoint(50, 7)), arrow.HitTest(new SKPoint(50, 9)), arrow.HitTest(new SKPoint(107, 0)), arrow.HitTest(new SKPoint(50, 50))));
        var moved = (ArrowAnnotation)arrow.Clone();
        moved.DragHandle(1, new SKPoint(100, 90), true, arrow);
        Assert.Equal(moved.End.X, moved.End.Y, 3);
        Assert.Equal(new SKPoint(0, 0), moved.Start);
        moved.DragHandle(0, new SKPoint(10, 80), true, arrow);
        // 100 − X = Y puts the snapped start on a 45-degree line through the original arrow's end
        // at (100, 0).
        Assert.Equal(100 - moved.Start.X, moved.Start.Y, 3);
        moved.Drag(new SKPoint(0, 0), new SKPoint(40, 3), false);
        Assert.Equal((new SKPoint(0, 0), new SKPoint(40, 3)), (moved.Start, moved.End));
    }

    [Fact]
    public void Frames_of_one_scrolled_page_give_the_page_back()
    {
        // Each frame shows 200 rows: a 20-row header, 165 rows of the 600-row content and a 15-row
        // footer.
        const int width = 120, header = 20, footer = 15, view = 200, content = 600;
        var random = new Random(7);
        byte[] Rows(int count) => Enumerable.Range(0, count * width).SelectMany(_ =>
            new[] { (byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256), (byte)255 }).ToArray();
        var top = Rows(header);
        var body = Rows(content);
        var bottom = Rows(footer);
        var stride = width * 4;
        ScrollFrame Frame(int scroll) => new(
            [.. top, .. body.AsSpan(scroll * stride, (view - header - footer) * stride), .. bottom], width, view);

        var stitcher = new ScrollStitcher();
        var previous = Frame(0);
        stitcher.AddFirst(previous);
        // Steps of 100 run up to 435, where 435 + 165 = 600 shows the content's last row; that
        // last step overlaps the frame before by 130 rows.
        foreach (var scroll in new[] { 100, 200, 300, 400, 435 })
        {
            var next = Frame(scroll);
            var match = ScrollStitcher.FindOffset(previous, next, expected: 0);
            Assert.NotNull(match);
            stitcher.Append(next, match.Value);
            previous = next;
        }
        Assert.Equal(header + content + footer, stitcher.TotalHeight);
        var page = stitcher.Build();
        Assert.Equal((width, header + content + footer), (page.Width, page.Height));
        // Byte-for-byte equality means the header and footer appear once and no body row is
        // doubled or lost.
        Assert.Equal([.. top, .. body, .. bottom], page.Pixels);

        // 165 rows in view, scrolled by 300: nothing overlaps.
        Assert.Null(ScrollStitcher.FindOffset(Frame(0), Frame(300), expected: 0));
    }
}
