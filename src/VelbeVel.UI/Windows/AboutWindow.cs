/*
 * Builds the about dialog from the branding, version, license result and the list of suite apps.
 * It drops the current app from that list by name and assembles a suite card, a license card and a
 * row of buttons. All of these go to the base class's SetBody in display order. The
 * license-management button appears only when a callback is passed.
 */
using Avalonia.Controls;
using VelbeVel.Core;
using VelbeVel.Core.Licensing;
using VelbeVel.Core.Suite;
using System.Collections.Generic;
using System.Linq;

namespace VelbeVel.UI.Windows;

/// <summary>
/// Лицензия, версия, свой вид: одинаковые в каждом приложении пакета.
/// </summary>
public sealed class AboutWindow : DockWindow
{
    public AboutWindow(DockBranding branding, System.Version version, bool portable, LicenseCheck license, IReadOnlyList<SuiteApp> otherApps, System.Action? openLicense = null)
        : base(branding)
    {
        var app = branding.App;
        Title = F("about.title", app.Name);

        // The name comparison ignores case, so "App" and "app" count as the same app. If otherApps
        // holds only the current app, siblings is empty and the suiteEmpty note is shown instead.
        var siblings = otherApps.Where(a => !string.Equals(a.Name, app.Name, System.StringComparison.OrdinalIgnoreCase)).ToList();
        var suite = new StackPanel { Spacing = 4 };
        suite.Children.Add(Text(T("about.suite"), "heading"));
        if (siblings.Count == 0)
            suite.Children.Add(Text(T("about.suiteEmpty"), "muted"));
        foreach (var other in siblings)
            suite.Children.Add(Text(other.Name + " " + other.Version));

        // The buttons run website, then the optional license button, then close, which is last and
        // accented.
        var buttonRow = new List<Control> { ButtonFor(T("about.website"), () => OpenUrl(app.SiteUrl)) };
        if (openLicense is not null) buttonRow.Add(ButtonFor(T("about.manageLicense"), openLicense));
        buttonRow.Add(ButtonFor(T("common.close"), Close, accent: true));

        SetBody(
            Text(app.Name, "brand"),
            Text(branding.Tagline, "muted"),
            Text(F(portable ? "about.portable" : "about.version", version.ToString(3))),
            Card(MakeLicense(new StackPanel { Spacing = 4 }, license)),
            Card(suite),
            Text(T("about.suiteName"), "muted"),
            Buttons(buttonRow.ToArray()));
    }

    /// <summary>
    /// Adds a heading and the license description to the panel it was given and returns that same
    /// panel, so the call can go straight into Card.
    /// </summary>
    static StackPanel MakeLicense(StackPanel panel, LicenseCheck license)
    {
        panel.Children.Add(Text(T("about.license"), "heading"));
        panel.Children.Add(Text(license.Description));
        return panel;
    }
}
