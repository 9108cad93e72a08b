/*
 * Runs one of two commands picked by the first argument. annotate marks up a picture at fixed
 * fractions of its size, flattens it and passes the result through a chain of effects before
 * saving. stitch matches each frame against the last one kept, appends it at the offset found and
 * saves the built page. Exit code 0 means success, 1 a wrong command line and 2 frames left out.
 */
using System.Runtime.InteropServices;
using SkiaSharp;
using VelbeVel.Imaging;
using VelbeVel.Imaging.Annotations;
using VelbeVel.Imaging.Scrolling;

// The imaging library at work on the user's own pictures:
//   annotate <picture> <output>           marks up a shot, finishes it and saves it (.png, .jpg or .bmp)
//   stitch <output.png> <frame> <frame>…  joins screenshots of a page scrolled from top to bottom
if (args.Length == 3 && args[0] == "annotate") return Annotate(args[1], args[2]);
if (args.Length >= 3 && args[0] == "stitch") return Stitch(args[1], args[2..]);
// Anything else ends here with exit code 1, including annotate given extra arguments.
Console.Error.WriteLine("usage: annotate <picture> <output> | stitch <output.png> <frame> <frame>...");
return 1;

static int Annotate(string input, string output)
{
    using var image = new AnnotatedImage(ImageFiles.Load(input));
    float w = image.Width, h = image.Height;
    // Box turns fractions into pixels: on a 1000x600 picture Box(0.05f, 0.05f, 0.35f, 0.30f) is
    // 50,30 to 350,180.
    SKRect Box(float l, float t, float r, float b) => new(w * l, h * t, w * r, h * b);
    // The text's size is h/16 with a floor of 12, so 37.5 on a 600-high picture and 12 on anything
    // under 192 high.
    image.Items.AddRange(new Annotation[]
    {
        new RectangleAnnotation { Rect = Box(0.05f, 0.05f, 0.35f, 0.30f) },
        new EllipseAnnotation { Rect = Box(0.60f, 0.08f, 0.92f, 0.35f), Color = SKColors.DodgerBlue },
        new HighlightAnnotation { Rect = Box(0.05f, 0.40f, 0.50f, 0.48f), Color = SKColors.Yellow },
        new ArrowAnnotation { Start = new SKPoint(w * 0.45f, h * 0.75f), End = new SKPoint(w * 0.30f, h * 0.32f) },
        new StepAnnotation { Center = new SKPoint(w * 0.50f, h * 0.80f), Number = 1 },
        new TextAnnotation { Text = "VelbeVel", Position = new SKPoint(w * 0.55f, h * 0.42f), FontSize = Math.Max(12, h / 16) },
        new BlurAnnotation { Rect = Box(0.60f, 0.55f, 0.95f, 0.70f) },
        new SpotlightAnnotation { Rect = Box(0.03f, 0.03f, 0.97f, 0.90f) },
    });

    var result = image.Flatten();
    foreach (var effect in new Func<SKBitmap, SKBitmap>[]
    {
        b => ImageEffects.RoundCorners(b, 18),
        b => ImageEffects.AddBorder(b, 6, new SKColor(0x24, 0x47, 0xF5)),
        b => ImageEffects.AddShadow(b),
        ImageEffects.TornBottomEdge,
        b => ImageEffects.AddWatermark(b, "VelbeVel"),
    })
    {
        // The old bitmap is disposed only once its successor exists, so only one intermediate is
        // alive at a time.
        var next = effect(result);
        result.Dispose();
        result = next;
    }
    // result is reassigned in the loop, so it cannot be a using declaration; this block disposes
    // the last one.
    using (result)
    {
        ImageFiles.Save(result, output);
        Console.WriteLine($"{output}: {result.Width}x{result.Height}");
    }
    return 0;
}

static int Stitch(string output, string[] files)
{
    var stitcher = new ScrollStitcher();
    var unmatched = 0;
    // previous is the last frame kept, so the frame after a skipped one is compared with the frame
    // before the gap.
    ScrollFrame? previous = null;
    var previousFile = "";
    for (var i = 0; i < files.Length; i++)
    {
        ScrollFrame frame;
        using (var bitmap = ImageFiles.Load(files[i])) frame = new ScrollFrame(bitmap.Bytes, bitmap.Width, bitmap.Height);
        if (previous is null)
        {
            stitcher.AddFirst(frame);
            (previous, previousFile) = (frame, files[i]);
            continue;
        }
        // A frame that does not overlap the last one kept is left out, and the pair is named.
        if (ScrollStitcher.FindOffset(previous, frame, expected: 0) is not { } match)
        {
            Console.Error.WriteLine($"{previousFile} and {files[i]} could not be matched");
            unmatched++;
            continue;
        }
        stitcher.Append(frame, match);
        (previous, previousFile) = (frame, files[i]);
    }

    var page = stitcher.Build();
    using var result = Pixels.Create(page.Width, page.Height);
    // A raw byte copy into the bitmap's pixel memory, so the page's bytes must already be in the
    // layout Pixels.Create gives.
    Marshal.Copy(page.Pixels, 0, result.GetPixels(), page.Pixels.Length);
    ImageFiles.Save(result, output);
    Console.WriteLine($"{output}: {page.Width}x{page.Height} from {stitcher.Frames} frames");
    return unmatched == 0 ? 0 : 2;
}
