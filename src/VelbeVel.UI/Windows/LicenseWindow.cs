/*
 * Shows the state of the current license and lets the user install a new one from a .license file.
 * The constructor builds a details card and a hidden message line, then calls Show with
 * licenses.Check(). Pick reads the chosen file's text into Install. Install asks the
 * LicenseManager, sets the message style and text, and redraws the details. Show clears and
 * rebuilds _details every time, so it can be called repeatedly.
 */
using Avalonia.Controls;
using Avalonia.Media;
using VelbeVel.Core;
using VelbeVel.Core.Licensing;
using VelbeVel.Core.Localization;
using System;
using System.IO;
using System.Linq;

namespace VelbeVel.UI.Windows;

/// <summary>
/// Вставка лицензии: что действует, на что распространяется, или почему нет.
/// </summary>
public sealed class LicenseWindow : DockWindow
{
    readonly LicenseManager _licenses;
    /// <summary>
    /// Cleared and refilled by each Show call. _message below stays hidden until the first Install.
    /// </summary>
    readonly StackPanel _details;
    readonly TextBlock _message;

    public LicenseWindow(DockBranding branding, LicenseManager licenses) : base(branding)
    {
        _licenses = licenses;
        Title = F("license.title", branding.App.Name);

        _details = new StackPanel { Spacing = 10 };
        _message = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap };

        SetBody(
            Text(F("license.title", branding.App.Name), "title"),
            Card(_details),
            _message,
            Buttons(
                ButtonFor(T("license.insert"), Pick),
                ButtonFor(T("common.close"), Close, accent: true)));

        Show(licenses.Check());
    }

    public void Show(LicenseCheck check)
    {
        _details.Children.Clear();
        _details.Children.Add(Text(check.Description, "heading"));

        var info = check.Info;
        // An expired license, or a result with no Info, gets only its heading and the free-use
        // note, not the facts table.
        if (info is not null && check.Status != LicenseStatus.Expired)
        {
            _details.Children.Add(Facts(
                (T("license.licensee"), info.Licensee),
                (T("license.code"), info.Id),
                (T("license.seats"), info.Seats.ToString(Languages.Culture)),
                (T("license.expires"), info.Expires?.ToString("d", Languages.Culture) ?? T("license.noExpiry")),
                (T("license.apps"), info.Apps is { Count: > 0 } apps ? string.Join(", ", apps) : T("license.allApps"))));
        }
        else
        {
            _details.Children.Add(Text(T("license.freeInfo"), "muted"));
        }
    }

    /// <summary>Вставляет лицензию – и говорит, в порядке ли.</summary>
    public LicenseCheck Install(string text)
    {
        var check = _licenses.Install(text);
        // Expired still counts as accepted, since the license was taken in. Every other status is
        // shown as rejected.
        var accepted = check.Status is LicenseStatus.Valid or LicenseStatus.Expired;
        // Both classes are set on each call, so repeated installs switch the message cleanly
        // between error and success styling.
        _message.Classes.Set("error", !accepted);
        _message.Classes.Set("success", accepted);
        _message.Text = accepted ? T("license.installed") : T("license.rejected");
        _message.IsVisible = true;
        // After acceptance, the details come from a fresh Check of the manager rather than the
        // install result. After rejection, the rejected result itself is shown.
        Show(accepted ? _licenses.Check() : check);
        return check;
    }

    /// <summary>
    /// Click handler for the insert button. The picker allows a single file, filtered to the
    /// *.license pattern.
    /// </summary>
    async void Pick()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = T("license.pickerTitle"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType(T("license.fileType")) { Patterns = new[] { "*.license" } } },
        });

        var file = files.FirstOrDefault();
        // If no file was chosen, the window stays as it was.
        if (file is null) return;

        await using var stream = await file.OpenReadAsync();
        using var reader = new StreamReader(stream);
        // The whole file is passed to Install as text. Install's return value is not needed here,
        // because Install already updates the window.
        Install(await reader.ReadToEndAsync());
    }
}
