/*
 * Draws one square app tile: the constructor tries once to load an .ico asset named by the slug
 * and prepares the letter text, and Render either stretches that bitmap over the square or paints
 * a rounded coloured rectangle with the letter centred.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace VelbeVel.Launcher.Views;

/// <summary>
/// The rounded square for one VelbeVel app: its bundled .ico artwork when one ships,
/// otherwise a letter-tile fallback in the app's accent.
/// </summary>
public sealed class AppTile : Avalonia.Controls.Control
{
    private readonly CatalogApp _app;
    private readonly Bitmap? _icon;
    private readonly FormattedText _letter;

    public AppTile(CatalogApp app, double size = 44)
    {
        _app = app;
        Width = size;
        Height = size;
        _icon = LoadIcon(app.Slug);
        // Letter height comes from the constructor size, not the rendered bounds: 0.44 of it for
        // one character, 0.36 for longer strings, so 19.36 or 15.84 at the default 44.
        _letter = new FormattedText(app.Letter, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
            size * (app.Letter.Length > 1 ? 0.36 : 0.44), Brushes.White);
    }

    /// <summary>True when a real artwork ships for this app.</summary>
    public bool HasIcon => _icon is not null;

    private static Bitmap? LoadIcon(string slug)
    {
        try
        {
            var uri = new Uri($"avares://VelbeVel/Assets/Apps/{slug}.ico");
            // A missing asset, or any exception while opening or decoding it, yields null and
            // sends Render to the letter fallback.
            return AssetLoader.Exists(uri) ? new Bitmap(AssetLoader.Open(uri)) : null;
        }
        catch
        {
            return null;
        }
    }

    public override void Render(DrawingContext context)
    {
        // The shorter side keeps the drawing square in a non-square layout slot.
        var s = System.Math.Min(Bounds.Width, Bounds.Height);
        if (_icon is not null)
        {
            context.DrawImage(_icon, new Rect(0, 0, s, s));
            return;
        }

        // An app colour that fails to parse falls back to the shared accent.
        var c = Color.TryParse(_app.Color, out var parsed) ? parsed : AppInfo.Accent;
        // Inset and corner radius scale with the side: at s = 44 they are 1.375 and 9.625.
        var pad = s / 32;
        context.DrawRectangle(new SolidColorBrush(c), null,
            new Rect(pad, pad, s - 2 * pad, s - 2 * pad), s * 7 / 32.0, s * 7 / 32.0);
        context.DrawText(_letter, new Point((s - _letter.Width) / 2, (s - _letter.Height) / 2));
    }
}
