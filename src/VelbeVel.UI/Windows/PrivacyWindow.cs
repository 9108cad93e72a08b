/*
 * Asks on first run for two consents, usage statistics and error reports, and reports the answer
 * once through Chosen. Confirm reports the checkbox states and then closes. Closing by any route
 * calls Report(false, false), but the _reported flag lets only the first call through, so after
 * Confirm that refusal is ignored. Strings come from CoreText through P rather than UiText.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using VelbeVel.Core;
using VelbeVel.Core.Localization;
using System;

namespace VelbeVel.UI.Windows;

/// <summary>Выбор при первом запуске: нет молчаливого согласия, каждое ведёт к настройке.</summary>
public sealed class PrivacyWindow : DockWindow
{
    readonly CheckBox _usage;
    readonly CheckBox _errors;
    /// <summary>
    /// Set by the first Report so that Chosen fires at most once per window.
    /// </summary>
    bool _reported;

    /// <summary>
    /// Arguments are (usage, errors) in that order.
    /// </summary>
    public event Action<bool, bool>? Chosen;

    public PrivacyWindow(DockBranding branding, bool usage = false, bool errors = false) : base(branding)
    {
        Title = P("privacy.title", branding.App.Name);

        _usage = Option(P("privacy.usage"), P("privacy.usageDetail"), usage);
        _errors = Option(P("privacy.errors"), P("privacy.errorsDetail"), errors);

        SetBody(
            Text(Title, "title"),
            Text(P("privacy.intro")),
            Card(new StackPanel { Spacing = 12, Children = { _usage, _errors } }),
            Text(P("privacy.local")),
            Text(P("privacy.downloads"), "muted"),
            Buttons(ButtonFor(P("privacy.confirm"), Confirm, accent: true)));

        // Закрыл крестиком – как отказ, а не молчаливое «согласен».
        Closed += (_, _) => Report(false, false);
    }

    /// <summary>
    /// IsChecked is nullable; null is treated as not agreed.
    /// </summary>
    public bool UsageStats => _usage.IsChecked ?? false;
    public bool ErrorReports => _errors.IsChecked ?? false;

    void Confirm()
    {
        // Reporting before Close makes the real choice win. The refusal sent from the Closed
        // handler then meets the _reported guard.
        Report(UsageStats, ErrorReports);
        Close();
    }

    void Report(bool usage, bool errors)
    {
        if (_reported) return;
        _reported = true;
        Chosen?.Invoke(usage, errors);
    }

    static CheckBox Option(string title, string detail, bool value) => new()
    {
        IsChecked = value,
        VerticalContentAlignment = VerticalAlignment.Top,
        Content = new StackPanel
        {
            Spacing = 2,
            Children = { Text(title, "heading"), Text(detail, "muted") },
        },
    };

    /// <summary>
    /// With no arguments the key is looked up directly. With arguments the string is formatted,
    /// e.g. the title with the app name.
    /// </summary>
    static string P(string key, params object[] args) =>
        (args.Length == 0 ? CoreText.Strings[key] : CoreText.Strings.Format(key, args));
}
