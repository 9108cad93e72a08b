/*
 * Draws the store logo as an accent-coloured rounded square with a white vector glyph scaled into
 * its middle; the glyph path is parsed once and shared by every instance.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;

namespace VelbeVel.Launcher.Views;

/// <summary>
/// The VelbeVel store logo: a rounded tile with the interface glyph drawn in white
/// on the accent colour.
/// </summary>
public sealed class LogoMark : Avalonia.Controls.Control
{
    private static readonly Geometry Glyph = Geometry.Parse("M9,8 L15,8 A3,3 0 0 1 18,11 L18,53 A3,3 0 0 1 15,56 L9,56 A3,3 0 0 1 6,53 L6,11 A3,3 0 0 1 9,8 Z M22,8 L34,8 A22,22 0 0 1 55.2,24 L22,24 Z M24,28 L55,28 A2,2 0 0 1 57,30 L57,34 A2,2 0 0 1 55,36 L24,36 A2,2 0 0 1 22,34 L22,30 A2,2 0 0 1 24,28 Z M22,40 L55.2,40 A22,22 0 0 1 34,56 L22,56 Z");

    public LogoMark() { Width = 28; Height = 28; }

    public override void Render(DrawingContext context)
    {
        var s = System.Math.Min(Bounds.Width, Bounds.Height);
        context.DrawRectangle(new SolidColorBrush(AppInfo.Accent), null,
            new Rect(s / 32, s / 32, s * 30 / 32.0, s * 30 / 32.0), s * 7 / 32.0, s * 7 / 32.0);
        // The glyph lives on a 64-unit grid, so it is scaled to 62% of the side and shifted by
        // 19%, centring it; at 28 that is about 0.27 per unit and a 5.32 offset.
        var glyphScale = s * 0.62 / 64.0;
        var offset = s * 0.19;
        using (context.PushTransform(Matrix.CreateScale(glyphScale, glyphScale) * Matrix.CreateTranslation(offset, offset)))
            context.DrawGeometry(Brushes.White, null, Glyph);
    }
}
