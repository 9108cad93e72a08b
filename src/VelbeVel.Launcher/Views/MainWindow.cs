/*
 * Builds the launcher's main window: a header with the overflow menu and an update-all button, a
 * scrolling body of program cards grouped into sections, and a footer with license and status
 * text. The library's Changed event rebuilds every section, while its Progress event refreshes a
 * single card looked up by slug. When the start options ask for it, opening the window settles the
 * privacy choice, refreshes the catalog, checks for updates and starts a per-minute usage timer.
 * With keep-in-tray on, closing is turned into hiding unless ExitApp has set the exit flag first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VelbeVel.UI;
using VelbeVel.UI.Windows;

namespace VelbeVel.Launcher.Views;

/// <summary>The suite window: one card per program, an overflow menu, the status bar and license line.</summary>
public sealed class MainWindow : Window
{
    private readonly Library _library;
    private readonly StartOptions _start;
    private readonly Button _menu;
    private readonly Button _updateAll;
    private readonly TextBlock _status;
    private readonly TextBlock _license;
    private readonly StackPanel _sections;
    /// <summary>
    /// Maps slug to the card currently on screen, ignoring case; Render empties and refills it, so
    /// Progress updates reach only cards from the latest render.
    /// </summary>
    private readonly Dictionary<string, AppCard> _cards = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by ExitApp before closing so OnClosing lets the close go through instead of hiding to
    /// the tray.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Keeps automatic checks from showing the launcher's own update dialog more than once per
    /// window; manual checks ignore it.
    /// </summary>
    private bool _selfUpdateShown;
    /// <summary>
    /// Active minutes counted since the settings were last saved by the usage timer; reset to zero
    /// at each save.
    /// </summary>
    private int _unsavedMinutes;

    public MainWindow(Library library, StartOptions start)
    {
        _library = library;
        _start = start;

        Classes.Add("dock");
        Title = "VelbeVel";
        Icon = AppInfo.Icon;
        // Remember the size the person last left the window at.
        Width = LauncherApp.Settings.Width ?? 1000;
        Height = LauncherApp.Settings.Height ?? 700;
        MinWidth = 420;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _menu = new Button { Content = "⋯", Padding = new Thickness(12, 7) };
        _menu.Flyout = BuildMenu();

        _updateAll = new Button { Classes = { "accent" }, IsVisible = false };
        _updateAll.Click += async (_, _) => await _library.UpdateAllAsync();

        _status = new TextBlock { Classes = { "muted" }, TextTrimming = TextTrimming.CharacterEllipsis };
        _license = new TextBlock { Classes = { "muted" }, Margin = new Thickness(0, 0, 16, 0) };

        _sections = new StackPanel { Spacing = 22 };

        var header = new DockPanel
        {
            Margin = new Thickness(16, 12, 16, 8),
            LastChildFill = false,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new LogoMark(),
                        new TextBlock
                        {
                            Text = "VelbeVel", Classes = { "brand" }, FontSize = 20,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                }.WithDock(Dock.Left),
                _menu.WithDock(Dock.Right).Set(b => b.VerticalAlignment = VerticalAlignment.Center),
                _updateAll.WithDock(Dock.Right).Set(b => b.Margin = new Thickness(0, 0, 8, 0)).Set(b => b.VerticalAlignment = VerticalAlignment.Center)
            }
        };

        var footer = new DockPanel
        {
            Margin = new Thickness(16, 6, 16, 8),
            Children = { _license.WithDock(Dock.Left), _status }
        };

        var body = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(22, 4, 22, 20),
                MaxWidth = 1100,
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = Text.T("home.title"), Classes = { "title" } },
                    new TextBlock
                    {
                        Text = Text.T("home.body"), Classes = { "muted" }, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 10)
                    },
                    _sections
                }
            }
        };

        Content = new DockPanel { Children = { header.WithDock(Dock.Top), footer.WithDock(Dock.Bottom), body } };

        // Every library change rebuilds all sections, while Progress below touches only the one
        // matching card.
        _library.Changed += Render;
        _library.Progress += slug =>
        {
            // A slug with no card on screen, for example one from before the last Render, is
            // ignored.
            if (_cards.TryGetValue(slug, out var card)) card.Update();
        };
        // Detaching Render stops library changes from rebuilding controls of a window that is
        // already closed.
        Closed += (_, _) => _library.Changed -= Render;

        // The first render runs here by hand, since Changed only fires on later library changes.
        Render();
        ShowLicense();
        SetStatus(Text.T("status.ready"));

        // Whenever the suite window comes back to the front, reconcile against what is
        // actually installed - the tray applet or an installer can change that while open.
        Activated += (_, _) => _library.RefreshInstalled();

        // Automatic work waits for Opened so any dialog it shows has a visible owner window.
        Opened += (_, _) =>
        {
            if (_start.Automatic) StartAutomatic();
        };

        Closing += OnClosing;
    }

    public void SetStatus(string text) => _status.Text = text;

    private void Render()
    {
        // Each catalog app lands in exactly one list: installed whatever its availability,
        // available but not installed, or unavailable and not installed.
        var installed = _library.Apps.Where(a => _library.Installed.ContainsKey(a.Slug)).ToList();
        var toGet = _library.Apps.Where(a => a.IsAvailable && !_library.Installed.ContainsKey(a.Slug)).ToList();
        var soon = _library.Apps.Where(a => !a.IsAvailable && !_library.Installed.ContainsKey(a.Slug)).ToList();

        _cards.Clear();
        _sections.Children.Clear();

        // The installed section always appears; with no installed apps it shows an explanatory
        // line and an empty card grid.
        if (installed.Count == 0)
        {
            _sections.Children.Add(Section(Text.T("section.installed"), new List<CatalogApp>(),
                Text.T("section.installedEmpty")));
        }
        else
        {
            _sections.Children.Add(Section(Text.T("section.installed"), installed));
        }

        // The other two sections are left out entirely when they would be empty.
        if (toGet.Count > 0) _sections.Children.Add(Section(Text.T("section.available"), toGet));
        if (soon.Count > 0) _sections.Children.Add(Section(Text.T("section.soon"), soon));

        var pending = _library.PendingUpdates;
        // With no pending updates the button is hidden; one update uses a singular label, and two
        // or more use a formatted label carrying the count.
        _updateAll.IsVisible = pending > 0;
        _updateAll.Content = pending == 1 ? Text.T("update.one") : Text.F("update.all", pending);
    }

    private Control Section(string title, List<CatalogApp> apps, string? empty = null)
    {
        var column = new StackPanel { Spacing = 10 };
        column.Children.Add(new TextBlock { Text = title, Classes = { "heading" } });
        if (empty is not null)
        {
            column.Children.Add(new TextBlock { Text = empty, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
        }

        // Cards wrap onto new rows as the window narrows, since horizontal scrolling is disabled
        // in the body.
        var grid = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-6, 0) };
        foreach (var app in apps)
        {
            var card = new AppCard(this, _library, app);
            // Indexer assignment means a repeated slug keeps only the last card in the lookup,
            // though both stay in the grid.
            _cards[app.Slug] = card;
            grid.Children.Add(card);
        }

        column.Children.Add(grid);
        return column;
    }

    private MenuFlyout BuildMenu()
    {
        var flyout = new MenuFlyout();

        var check = new MenuItem { Header = Text.T("menu.checkUpdates") };
        // Menu-triggered checks skip the daily throttle and report their result in the status bar.
        check.Click += (_, _) => CheckForUpdates(manual: true);
        flyout.Items.Add(check);

        flyout.Items.Add(new Separator());

        var startup = new MenuItem { Header = Text.T("menu.startWithWindows"), ToggleType = MenuItemToggleType.CheckBox, IsChecked = Shell.StartsWithWindows };
        startup.Click += (_, _) =>
        {
            // The check state is read back from Shell after the change rather than flipped
            // locally, so the tick matches whatever Shell actually reports.
            Shell.SetStartWithWindows(!Shell.StartsWithWindows);
            startup.IsChecked = Shell.StartsWithWindows;
        };
        flyout.Items.Add(startup);

        var tray = new MenuItem { Header = Text.T("menu.keepInTray"), ToggleType = MenuItemToggleType.CheckBox, IsChecked = LauncherApp.Settings.KeepInTray };
        tray.Click += (_, _) =>
        {
            // The flag is saved immediately, so the next OnClosing decision and later starts both
            // see it.
            LauncherApp.Settings.KeepInTray = !LauncherApp.Settings.KeepInTray;
            tray.IsChecked = LauncherApp.Settings.KeepInTray;
            LauncherApp.SettingsStore.Save(LauncherApp.Settings);
            SetStatus(Text.T(LauncherApp.Settings.KeepInTray ? "status.trayOn" : "status.trayOff"));
        };
        flyout.Items.Add(tray);

        var appearance = new MenuItem { Header = Text.T("menu.appearance") };
        // One submenu entry per Appearance value; its label key is the lowercased enum name, and
        // each click handler captures its own mode.
        foreach (var mode in Enum.GetValues<Appearance>())
        {
            var item = new MenuItem { Header = Text.T("appearance." + mode.ToString().ToLowerInvariant()) };
            item.Click += (_, _) =>
            {
                // The theme is applied at once and the choice is stored by name for later starts.
                LauncherApp.Settings.Appearance = mode.ToString();
                DockTheme.SetAppearance(Application.Current!, mode);
                LauncherApp.SettingsStore.Save(LauncherApp.Settings);
            };
            appearance.Items.Add(item);
        }
        flyout.Items.Add(appearance);

        var privacy = new MenuItem { Header = Text.T("menu.privacy") };
        privacy.Click += async (_, _) => await AskPrivacy();
        flyout.Items.Add(privacy);

        var license = new MenuItem { Header = Text.T("menu.license") };
        license.Click += (_, _) => OpenLicense();
        flyout.Items.Add(license);

        var site = new MenuItem { Header = Text.T("menu.site") };
        site.Click += (_, _) => Shell.OpenUrl("https://suite.example/");
        flyout.Items.Add(site);

        var about = new MenuItem { Header = Text.F("menu.about", "VelbeVel") };
        about.Click += (_, _) => ShowAbout();
        flyout.Items.Add(about);

        flyout.Items.Add(new Separator());

        var exit = new MenuItem { Header = Text.T("menu.exit") };
        exit.Click += (_, _) => ExitApp();
        flyout.Items.Add(exit);

        return flyout;
    }

    private void ExitApp()
    {
        // The flag must be set before the app exits or the window closes, or OnClosing would
        // cancel the close and only hide the window.
        _exiting = true;
        var app = LauncherApp.Current;
        if (app is not null) app.Exit();
        else Close();
    }

    /// <summary>Closing only hides the window - the process keeps running in the tray.</summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Only remember the size while the window is a real window: a maximised one would
        // otherwise be reopened filling the whole screen.
        if (WindowState == WindowState.Normal)
        {
            LauncherApp.Settings.Width = Width;
            LauncherApp.Settings.Height = Height;
        }

        // The close proceeds normally when exiting on purpose, when tray mode is off, or when
        // there is no running LauncherApp to keep alive.
        if (_exiting || !LauncherApp.Settings.KeepInTray || LauncherApp.Current is null) return;

        // Cancel is set before the first await because the closing event reads it as soon as this
        // async void handler yields.
        e.Cancel = true;

        // The tray explanation appears only once ever; the flag is saved before the dialog so
        // closing the dialog early still counts as shown.
        if (!LauncherApp.Settings.TrayHintShown)
        {
            LauncherApp.Settings.TrayHintShown = true;
            LauncherApp.SettingsStore.Save(LauncherApp.Settings);

            var confirm = new ConfirmWindow(Text.T("trayHint.title"), Text.T("trayHint.body"),
                Text.T("trayHint.stay"), Text.T("trayHint.exit"));
            var stay = await confirm.ShowDialog<bool>(this);
            // Choosing exit in the hint dialog leaves through ExitApp, so the close that follows
            // is not cancelled again.
            if (!stay)
            {
                ExitApp();
                return;
            }
        }

        Hide();
    }

    private void ShowLicense()
    {
        // A fresh manager is checked on each call, so the footer reflects the license state at
        // that moment.
        var license = new VelbeVel.Core.Licensing.LicenseManager(AppInfo.Identity.Name).Check();
        _license.Text = license.Description;
    }

    private void OpenLicense()
    {
        var manager = new VelbeVel.Core.Licensing.LicenseManager(AppInfo.Identity.Name);
        var window = new LicenseWindow(AppInfo.Branding, manager) { Icon = AppInfo.Icon };
        // Reloading the footer when the license window closes picks up any change made in it.
        window.Closed += (_, _) => ShowLicense();
        window.Show(this);
    }

    private void ShowAbout()
    {
        var manager = new VelbeVel.Core.Licensing.LicenseManager(AppInfo.Identity.Name);
        // The about dialog receives a fresh license check, the suite's installed programs and
        // OpenLicense as a callback it can open the license window with.
        var window = new AboutWindow(AppInfo.Branding, AppInfo.Version, !Shell.IsInstalled,
            manager.Check(), new VelbeVel.Core.Suite.SuiteRegistry().Installed(), OpenLicense)
        { Icon = AppInfo.Icon };
        window.ShowDialog(this);
    }

    private async Task AskPrivacy()
    {
        var s = LauncherApp.Settings;
        // Before any choice has been made both boxes start unchecked, whatever the stored flags
        // hold.
        var window = new PrivacyWindow(AppInfo.Branding, s.PrivacyChoiceMade && s.SendUsageStats,
            s.PrivacyChoiceMade && s.SendErrorReports) { Icon = AppInfo.Icon };
        // The chosen values go straight to ApplyPrivacy instead of being read back after the
        // dialog closes.
        window.Chosen += LauncherApp.ApplyPrivacy;
        await window.ShowDialog(this);
    }

    /// <summary>
    /// Runs once the suite window is on screen: the first time it asks what software the
    /// person uses, then checks for updates - quietly on every later start.
    /// </summary>
    private async void StartAutomatic()
    {
        // The privacy question is settled before any update check, because the automatic check
        // sends usage statistics.
        if (!LauncherApp.Settings.PrivacyChoiceMade)
        {
            // The installer asks the same question the window below does - when it ran, this
            // answer is already known, and asking again would be the duplicate prompt.
            if (Shell.TakeInstallerPrivacyChoice() is (var stats, var reports))
                LauncherApp.ApplyPrivacy(stats, reports);
            else
                await AskPrivacy();
        }

        // Check the package first: the launcher checks itself from inside that check.
        await _library.RefreshCatalogAsync();
        // Runs the daily-throttled check and then starts counting usage, after the catalog refresh
        // has finished.
        CheckForUpdates(manual: false);
        StartUsageTimer();
    }

    private async void CheckForUpdates(bool manual)
    {
        // Quietly check at most once a day - never on every application start.
        if (!manual)
        {
            var last = LauncherApp.Settings.LastUpdateCheck;
            // Example: a last check at 08:00 UTC skips an automatic start at 20:00 the same day
            // (12 hours) but not one at 09:00 the next day (25 hours).
            if (last is { } checkedAt
                && DateTime.UtcNow - checkedAt < TimeSpan.FromHours(20))
                return;
        }

        if (manual) SetStatus(Text.T("update.checking"));

        var outdated = await _library.CheckUpdatesAsync();
        // The check time is stored even when nothing is outdated, which restarts the 20-hour
        // window.
        LauncherApp.Settings.LastUpdateCheck = DateTime.UtcNow;
        LauncherApp.SettingsStore.Save(LauncherApp.Settings);

        // Statistics are sent only after automatic checks and are not awaited, so the status and
        // dialogs below don't wait on the server.
        if (!manual) _ = SendUsageStatsAsync();

        // The launcher's own update takes priority.
        var selfUpdate = _library.LauncherUpdate;
        // An automatic check shows the launcher's own update once per window, while a manual check
        // shows it every time.
        if (selfUpdate is not null && (manual || !_selfUpdateShown))
        {
            _selfUpdateShown = true;
            ShowSelfUpdate(selfUpdate);
        }

        if (manual) SetStatus(outdated == 0 ? Text.T("update.none") : Text.F("update.found", outdated));
    }

    private void ShowSelfUpdate(VelbeVel.Core.Updates.UpdateInfo update)
    {
        // Only an installed launcher gets an install action: it starts the setup and then exits
        // the launcher; otherwise null is passed to the dialog.
        Action<string>? install = Shell.IsInstalled
            ? setup => { Shell.LaunchUpdate(setup); ExitApp(); }
            : null;

        var window = new UpdateWindow(AppInfo.Branding, AppInfo.Updates, update, install) { Icon = AppInfo.Icon };
        window.ShowDialog(this);
    }

    /// <summary>
    /// Sends the <i>Software usage</i> statistics once a day. Fire and forget - the launcher
    /// has to start whether or not the server is reachable.
    /// </summary>
    internal static async Task SendUsageStatsAsync()
    {
        // The id is captured before sending so a newly assigned one can be detected afterwards.
        var identity = LauncherApp.Settings.InstallId;
        var sent = await AppInfo.Usage.SendAsync(LauncherApp.Settings, Shell.IsInstalled);

        // SendAsync assigns an id only when it sends - save it then, so the server keeps
        // counting one install.
        if (sent || LauncherApp.Settings.InstallId != identity) LauncherApp.SettingsStore.Save(LauncherApp.Settings);
    }

    /// <summary>
    /// Counts the time the person is actually in a VelbeVel window - not the time it sits
    /// on their desktop open - and keeps the settings file no more than a few minutes stale,
    /// so a crash costs little.
    /// </summary>
    private void StartUsageTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        timer.Tick += (_, _) =>
        {
            // A minute counts only while this window is active and AddUsageMinute accepts it;
            // other ticks neither count nor save.
            if (!IsActive || !VelbeVel.Core.Updates.UsageStats.AddUsageMinute(LauncherApp.Settings)) return;

            // Example: counted minutes one to four return here, and the fifth resets the counter
            // and saves, so at most four counted minutes are ever unsaved.
            if (++_unsavedMinutes < 5) return;
            _unsavedMinutes = 0;
            LauncherApp.SettingsStore.Save(LauncherApp.Settings);
        };
        timer.Start();
        // Stops the timer on a real close; hiding to the tray leaves it running, but inactive
        // ticks do nothing.
        Closed += (_, _) => timer.Stop();
    }
}
