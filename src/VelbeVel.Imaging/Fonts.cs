using SkiaSharp;

namespace VelbeVel.Imaging;

/// <summary>
/// Fonts for the text the app draws onto its own bitmaps with SkiaSharp.
/// </summary>
public static class Fonts
{
    /// <summary>UI family by availability, not by platform.</summary>
    private static readonly string[] UiFamilies =
        ["Segoe UI", ".AppleSystemUIFont", "Helvetica Neue", "Arial"];

    /// <summary>
    /// A family is accepted only if Skia returns that exact family, because a lookup can silently
    /// fall back to another face.
    /// </summary>
    public static SKTypeface Ui(SKFontStyleWeight weight = SKFontStyleWeight.Normal)
    {
        foreach (string family in UiFamilies)
        {
            var face = SKTypeface.FromFamilyName(family, weight,
                SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            if (face is not null && string.Equals(face.FamilyName, family, StringComparison.OrdinalIgnoreCase))
            {
                return face;
            }
            face?.Dispose();
        }
        // The null family asks for the platform default, with the built-in default face as the
        // last resort.
        return SKTypeface.FromFamilyName(null, weight, SKFontStyleWidth.Normal,
            SKFontStyleSlant.Upright) ?? SKTypeface.Default;
    }

    /// <summary>
    /// A font with subpixel positioning and plain anti-aliased edges.
    /// </summary>
    public static SKFont Create(SKTypeface typeface, float size) => new(typeface, size)
    {
        Subpixel = true,
        Edging = SKFontEdging.Antialias,
    };
}
