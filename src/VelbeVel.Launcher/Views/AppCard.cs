/*
 * Builds one catalog card showing an app's install state and offering the actions that fit it. The
 * constructor lays out the fixed controls once and keeps references to the parts that change.
 * Update then reads the library's installed, update and job entries for the app's slug and
 * rewrites the subtitle, progress, error and button row. Buttons call back into the library, the
 * window status line or the shell.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VelbeVel.Core.Updates;

namespace VelbeVel.Launcher.Views;

/// <summary>Card of an app of the catalog: state and actions.</summary>
public sealed class AppCard : Border
{
    private readonly MainWindow _window;
    private readonly Library _library;
    private readonly CatalogApp _app;
    private readonly TextBlock _subtitle;
    private readonly ProgressBar _progress;
    private readonly TextBlock _phase;
    private readonly TextBlock _error;
    private readonly StackPanel _buttons;

    /// <summary>
    /// Styles match this control as a plain Border, so card styling written for Border also applies
    /// here.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    public AppCard(MainWindow window, Library library, CatalogApp app)
    {
        _window = window;
        _library = library;
        _app = app;
        Classes.Add("card");
        // The width is fixed and the minimum height set, so cards line up in a grid.
        Width = 316;
        MinHeight = 196;
        Margin = new Thickness(6);
        Padding = new Thickness(16);

        var title = new TextBlock { Text = app.Name, Classes = { "heading" } };
        _subtitle = new TextBlock { Classes = { "muted" }, FontSize = 12.5 };
        // The range 0 to 1 means job values are expected as fractions.
        _progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, IsVisible = false };
        _phase = new TextBlock { Classes = { "muted" }, FontSize = 12.5, IsVisible = false };
        _error = new TextBlock { Classes = { "error" }, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { title, _subtitle } };
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { new AppTile(app, 44), text },
        };
        var description = new TextBlock
        {
            Text = app.Description,
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 13,
        };
        var bottom = new StackPanel
        {
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Bottom,
            Children = { _progress, _phase, _error, _buttons },
        };
        // With LastChildFill, the description is added last so it takes the space left between the
        // top header and the bottom action area.
        var stack = new DockPanel
        {
            LastChildFill = true,
        };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        header.Margin = new Thickness(0, 0, 0, 10);
        bottom.Margin = new Thickness(0, 12, 0, 0);

        stack.Children.Add(header);
        stack.Children.Add(bottom);
        stack.Children.Add(description);
        Child = stack;

        // The first Update fills the subtitle and buttons before the card is shown.
        Update();
    }

    /// <summary>Refreshes from the library state.</summary>
    public void Update()
    {
        // A missing entry leaves the variable null, and each null selects a different branch
        // below.
        _library.Installed.TryGetValue(_app.Slug, out var installed);
        _library.Updates.TryGetValue(_app.Slug, out var update);
        _library.Jobs.TryGetValue(_app.Slug, out var job);

        // The card is dimmed only when the app is neither installed nor available.
        Opacity = installed is null && !_app.IsAvailable ? 0.62 : 1;
        _subtitle.Text = installed is not null
            ? Text.F("card.version", installed.Version.ToString(3))
            : _app.IsAvailable ? Text.T("card.notInstalled")
            : Text.T(_app.Status == "sviluppo" ? "card.development" : "card.soon");
        // The update notice replaces the version text only while no job exists for the app.
        if (installed is not null && update is not null && job is null)
        {
            _subtitle.Text = Text.F("card.updateAvailable", installed.Version.ToString(3), update.Version.ToString(3));
        }

        var running = job is { Running: true };
        _progress.IsVisible = running;
        _phase.IsVisible = running;
        if (running) {
            // The bar moves only while downloading; it spins for every other phase.
            _progress.IsIndeterminate = job.Phase != InstallPhase.Downloading;
            _progress.Value = job.Value;
            _phase.Text = job.Phase switch
            {
                InstallPhase.Downloading => Text.F("job.downloading", job.Value),
                InstallPhase.Installing => Text.T("job.installing"),
                _ => Text.T("job.checking"),
            };
        }

        // The error line appears for any job that has stopped, with empty text when the job has no
        // error.
        _error.IsVisible = job is { Running: false };
        _error.Text = job?.Error ?? "";

        // The row is cleared and rebuilt on every call, so repeated updates do not stack duplicate
        // buttons.
        _buttons.Children.Clear();
        if (running) return;
        // A stopped job offers only retry or dismiss, which hides the open, install and page
        // actions.
        if (job is { Running: false })
        {
            _buttons.Children.Add(Action(Text.T("card.retry"), () => _library.InstallAsync(_app.Slug)));
            _buttons.Children.Add(Action(Text.T("card.dismiss"), () => _library.Dismiss(_app.Slug)));
            return;
        }

        if (installed is not null)
        {
            // Open is highlighted only when no update is pending. For example, installed 1.2.0
            // with update 1.3.0 gives a plain Open and a highlighted "update 1.3.0", with no page
            // button.
            _buttons.Children.Add(Action(Text.T("card.open"), () =>
            {
                Installs.Launch(installed);
                _window.SetStatus(Text.F("status.opening", _app.Name));
            }, accent: update is null));
            if (update is not null)
            {
                _buttons.Children.Add(Action(Text.F("card.update", update.Version.ToString(3)),
                    () => _library.InstallAsync(_app.Slug), accent: true));
                return;
            }
        }
        else if (_app.IsAvailable)
        {
            _buttons.Children.Add(Action(Text.T("card.install"), () => _library.InstallAsync(_app.Slug), accent: true));
        }

        // This button is reached for installed apps without an update and for apps not installed,
        // whether available or not.
        _buttons.Children.Add(Action(Text.T("card.page"), () => Shell.OpenUrl(_app.Page)));
    }

    /// <summary>
    /// Builds a button that adds the accent class when asked and runs the callback on click,
    /// ignoring the event arguments.
    /// </summary>
    private static Button Action(string text, Action click, bool accent = false)
    {
        var button = new Button { Content = text };
        if (accent)
        {
            button.Classes.Add("accent");
        }
        button.Click += (_, _) => click();
        return button;
    }
}
