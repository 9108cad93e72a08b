/*
 * Shows an available update with its notes. When both an installer launcher and a setup URL exist,
 * it can download the installer and launch it. The constructor decides whether the install button
 * appears and otherwise explains why in the status line. Install stores a CancellationTokenSource
 * in _download, feeds progress into the bar and status text, then hands the download result to the
 * launcher. Closing the window cancels _download; cancellation ends quietly, while other errors
 * re-enable the button for another try.
 */
using Avalonia.Controls;
using VelbeVel.Core;
using VelbeVel.Core.Updates;
using System;
using System.Threading;

namespace VelbeVel.UI.Windows;

/// <summary>
/// Результат проверки: что вышло, страница выпуска, загрузка и запуск установщика.
/// </summary>
public sealed class UpdateWindow : DockWindow
{
    readonly UpdateClient _client;
    readonly UpdateInfo _update;
    readonly Action<string>? _launchInstaller;

    readonly ProgressBar _progress;
    readonly TextBlock _status;
    readonly Button _install;
    /// <summary>
    /// Null until Install first runs. The Closed handler cancels whichever source it holds.
    /// </summary>
    CancellationTokenSource? _download;

    public UpdateWindow(DockBranding branding, UpdateClient client, UpdateInfo update, Action<string>? launchInstaller) : base(branding)
    {
        _client = client;
        _update = update;
        _launchInstaller = launchInstaller;
        Title = F("update.title", branding.App.Name);

        // The range is 0 to 1, so progress values are fractions: 0.5 fills half the bar.
        _progress = new ProgressBar { Minimum = 0, Maximum = 1, IsVisible = false, Height = 6 };
        _status = Text("", "muted");

        // Both parts are required. With no launcher the status shows the portable text; with a
        // launcher but no SetupUrl it shows the no-installer text.
        var canInstall = launchInstaller is not null && update.SetupUrl is not null;
        _install = ButtonFor(T("update.install"), Install, accent: true);
        _install.IsVisible = canInstall;

        if (!canInstall)
            _status.Text = launchInstaller is null ? T("update.portable") : T("update.noInstaller");

        _status.IsVisible = !canInstall;

        // Empty notes show a dash so the card is not blank.
        var notes = new TextBlock { Text = update.Notes.Length > 0 ? update.Notes : "—", TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        SetBody(
            Text(F("update.available", branding.App.Name, update.Version.ToString(3)), "title"),
            Text(F("update.current", client.CurrentVersion.ToString(3)), "muted"),
            Card(new StackPanel { Spacing = 6, Children = { Text(T("update.notes"), "heading"), new ScrollViewer { MaxHeight = 260, Content = notes } } }),
            _progress,
            _status,
            Buttons(
                ButtonFor(T("update.openPage"), () => OpenUrl(update.PageUrl)),
                ButtonFor(T("common.later"), Close),
                _install));

        // Окно закрыли – загрузку отменяем.
        Closed += (_, _) => _download?.Cancel();
    }

    async void Install()
    {
        // With no launcher there is nothing to run the download for, so the method returns without
        // changing the window.
        if (_launchInstaller is null) return;

        // Disabling the button keeps a second download from starting while this one runs.
        _install.IsEnabled = false;
        _progress.IsVisible = true;
        _status.IsVisible = true;

        _download = new CancellationTokenSource();
        var progress = new Progress<double>(p =>
        {
            _progress.Value = p;
            // The raw fraction p is the format argument for the downloading text.
            _status.Text = F("update.downloading", p);
        });

        try
        {
            var installer = await _client.DownloadSetupAsync(_update, progress, _download.Token);
            _status.Text = T("update.launching");
            // The launcher receives the string that DownloadSetupAsync returned.
            _launchInstaller(installer);
        }
        catch (OperationCanceledException)
        {
            // окно закрыли – ни к чему
        }
        catch (Exception error)
        {
            // Shows the error message in error style, re-enables the button and hides the bar. A
            // retry creates a new CancellationTokenSource.
            _status.Text = F("update.failed", error.Message);
            _status.Classes.Add("error");
            _install.IsEnabled = true;
            _progress.IsVisible = false;
        }
    }
}
