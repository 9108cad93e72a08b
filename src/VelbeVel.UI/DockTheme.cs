/*
 * Builds the suite's class-based styles and maps the Appearance choice onto the application's
 * theme variant. Styles creates each entry through the Style helper, which pairs one control type
 * and one style class with a list of property values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace VelbeVel.UI;

/// <summary>How the suite's windows look: the system's choice, or always light or dark.</summary>
public enum Appearance { System, Light, Dark }

/// <summary>The plain styles of the classes the suite's windows set.</summary>
public static class DockTheme
{
    /// <summary>
    /// Expression-bodied, so each read creates a fresh Styles collection with new brushes.
    /// </summary>
    public static Styles Styles => new()
    {
        Style<Window>("dock", (Window.FontSizeProperty, 14.0)),
        Style<Border>("card", (Border.BackgroundProperty, new SolidColorBrush(Color.Parse("#14808080"))),
            (Border.BorderBrushProperty, new SolidColorBrush(Color.Parse("#33808080"))),
            (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(8)),
            (Border.PaddingProperty, new Thickness(14))),
        Style<TextBlock>("title", (TextBlock.FontSizeProperty, 22.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold)),
        Style<TextBlock>("heading", (TextBlock.FontSizeProperty, 15.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold)),
        Style<TextBlock>("brand", (TextBlock.FontSizeProperty, 26.0), (TextBlock.FontWeightProperty, FontWeight.Bold)),
        Style<TextBlock>("muted", (Visual.OpacityProperty, 0.7)),
        Style<TextBlock>("error", (TextBlock.ForegroundProperty, new SolidColorBrush(Color.Parse("#D13438")))),
        Style<TextBlock>("success", (TextBlock.ForegroundProperty, new SolidColorBrush(Color.Parse("#107C10")))),
    };

    /// <summary>
    /// System, and any value outside the enum, maps to ThemeVariant.Default, which leaves the
    /// choice to the platform.
    /// </summary>
    public static void SetAppearance(Application app, Appearance appearance) =>
        app.RequestedThemeVariant = appearance switch
        {
            Appearance.Light => ThemeVariant.Light,
            Appearance.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };

    static Style Style<T>(string name, params (AvaloniaProperty Property, object Value)[] setters) where T : Control
    {
        // OfType matches exactly T, so a control derived from TextBlock gets none of these
        // setters, even when it has the class.
        var style = new Style(x => x.OfType<T>().Class(name));
        // Each tuple becomes one setter, in the order given.
        foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
        return style;
    }
}
