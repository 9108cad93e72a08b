/*
 * Drives the real launcher window headless over a suite folder of its own and local feeds,
 * checking what the window shows and what Library and the settings record. Helpers walk the
 * logical tree, finding sections by heading text, cards by their first TextBlock and buttons by
 * their string content, and they fire Click routed events instead of simulating input.
 * LauncherApp.Settings is static and shared, so tests set the fields they rely on and check saves
 * through SettingsStore.Load.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Threading;
using VelbeVel.Core.Licensing;
using VelbeVel.Core.Suite;
using VelbeVel.Launcher;
using VelbeVel.Launcher.Views;
using VelbeVel.UI;
using VelbeVel.UI.Windows;
using Xunit;

namespace VelbeVel.Tests;

public class LauncherTests
{
    /// <summary>A suite folder of its own, with DockPDF registered there when asked.</summary>
    static Env Suite(out string folder, bool dockPdfInstalled, params (string, string?)[] more)
    {
        folder = Temp.Folder();
        // The suite folder goes first, then any extra variables; the caller must dispose the Env
        // to restore them.
        var env = new Env([("VELBEVEL_SUITE_FOLDER", folder), .. more]);
        if (dockPdfInstalled)
        {
            var exe = Path.Combine(folder, "DockPDF.exe");
            File.WriteAllText(exe, "");
            // An empty file stands for the program; registering it at 0.1.0 makes DockPDF count as
            // installed and older than the feeds used below.
            new SuiteRegistry().Register("DockPDF", new Version(0, 1, 0), exe);
        }
        return env;
    }

    static MainWindow Open(Library library, bool automatic = false)
    {
        // automatic defaults to false here, so the window skips the privacy question, catalogue
        // refresh and update check that a plain start runs.
        var window = new MainWindow(library, new StartOptions(automatic));
        window.Show();
        return window;
    }

    /// <summary>The names of the cards under a section's heading.</summary>
    static List<string> Section(Window window, string key) =>
        window.GetLogicalDescendants().OfType<StackPanel>()
            .Where(p => p.Children.FirstOrDefault() is TextBlock { Classes: var c } heading && c.Contains("heading") && heading.Text == Text.T(key))
            .SelectMany(p => p.GetLogicalDescendants().OfType<AppCard>())
            .Select(Name).ToList();

    /// <summary>A card's first text is its app's name.</summary>
    static string Name(AppCard card) => card.GetLogicalDescendants().OfType<TextBlock>().First().Text!;

    static List<string> Buttons(Control control) =>
        control.GetLogicalDescendants().OfType<Button>().Select(b => (string)b.Content!).ToList();

    static AppCard Card(Window window, string name) => window.GetLogicalDescendants().OfType<AppCard>()
        .Single(card => Name(card) == name);

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static MenuItem Menu(Window window, string header)
    {
        // The window's menu is taken to be the only button carrying a MenuFlyout; Single throws
        // otherwise.
        var menu = window.GetLogicalDescendants().OfType<Button>().Single(b => b.Flyout is MenuFlyout);
        var items = ((MenuFlyout)menu.Flyout!).Items.OfType<MenuItem>();
        return items.Concat(items.SelectMany(i => i.Items.OfType<MenuItem>())).Single(i => (string)i.Header! == header);
    }

    static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    [AvaloniaFact]
    public void The_builtin_catalogue_shows_in_its_sections_with_a_registered_app_installed()
    {
        using var env = Suite(out var folder, dockPdfInstalled: true);
        var window = Open(new Library());
        // With the built-in catalogue, the registered DockPDF is installed and ScreenLove is only
        // available.
        Assert.Equal(["DockPDF"], Section(window, "section.installed"));
        Assert.Equal(["ScreenLove"], Section(window, "section.available"));
        Assert.Empty(Section(window, "section.soon"));
        Assert.Equal([Text.T("card.open"), Text.T("card.page")], Buttons(Card(window, "DockPDF")));
        Assert.Equal([Text.T("card.install"), Text.T("card.page")], Buttons(Card(window, "ScreenLove")));

        // Installed while the window was open, seen when the window comes back to the front.
        var screenLove = Path.Combine(folder, "ScreenLove.exe");
        File.WriteAllText(screenLove, "");
        new SuiteRegistry().Register("ScreenLove", new Version(1, 0, 0), screenLove);
        window.Activate();
        Dispatcher.UIThread.RunJobs();
        // The installed list matches the built-in catalogue's order, screenlove before dockpdf,
        // rather than the order of registration.
        Assert.Equal(["ScreenLove", "DockPDF"], Section(window, "section.installed"));
    }

    [Fact]
    public async Task Catalog_parses_defensively_and_a_refresh_is_cached()
    {
        var apps = Catalog.Parse("""
            { "app": [ { "slug": "dockpdf", "nome": "DockPDF", "stato": "disponibile", "pagina": "https://elsewhere.example/dockpdf/" },
                       { "slug": "bad slug", "nome": "Bad" }, { "nome": "NoSlug" },
                       { "slug": "notes", "nome": "Notes", "colore": "#112233", "icona": "Nt", "pagina": "https://suite.example/notes/more" } ] }
            """);
        // Entries whose slug holds a space, or that have no slug, are dropped. A missing colour
        // and icon fall back to defaults, a missing stato becomes arrivo, and a page on another
        // host is replaced by the suite's page for the slug.
        Assert.Equal([
            new CatalogApp("dockpdf", "DockPDF", "#2447F5", "D", "", "disponibile", "https://suite.example/dockpdf/"),
            new CatalogApp("notes", "Notes", "#112233", "Nt", "", "arrivo", "https://suite.example/notes/more")], apps);
        Assert.Equal([true, false], apps.Select(a => a.IsAvailable));
        // An app field that is an object rather than an array yields an empty list, not an
        // exception.
        Assert.Empty(Catalog.Parse("""{ "app": {} }"""));

        var folder = Temp.Folder();
        var answer = Path.Combine(folder, "answer.json");
        using var env = new Env(("VELBEVEL_SUITE_FOLDER", folder), ("VELBEVEL_CATALOG", new Uri(answer).AbsoluteUri));
        // With no cache and no answer file, Local gives the built-in pair in that order.
        Assert.Equal(["screenlove", "dockpdf"], Catalog.Local().Select(a => a.Slug));
        // A missing answer file counts as no answer.
        Assert.Null(await Catalog.RefreshAsync());

        File.WriteAllText(answer, """{ "app": [ { "slug": "notes", "nome": "Notes", "stato": "disponibile" } ] }""");
        Assert.Equal(["notes"], (await Catalog.RefreshAsync())!.Select(a => a.Slug));
        Assert.True(File.Exists(Catalog.CacheFile));
        // An empty answer is no answer: the cached list stays.
        File.WriteAllText(answer, """{ "app": [] }""");
        Assert.Null(await Catalog.RefreshAsync());
        Assert.Equal(["notes"], Catalog.Local().Select(a => a.Slug));
    }

    [AvaloniaFact]
    public async Task An_update_check_offers_the_installed_apps_and_the_launcher_their_updates()
    {
        var feeds = Temp.Folder();
        using var env = Suite(out _, dockPdfInstalled: true,
            ("DOCKPDF_UPDATE_FEED", Temp.Feed(feeds, "v3.0.0", "DockPDF-Setup-3.0.0.exe")),
            ("SCREENLOVE_UPDATE_FEED", Temp.Feed(feeds, "v4.0.0", "ScreenLove-Setup-4.0.0.exe")),
            ("VELBEVEL_UPDATE_FEED", Temp.Feed(feeds, "v99.0.0", "VelbeVel-Setup-99.0.0.exe")));
        var library = new Library();
        var window = Open(library);

        // ScreenLove's feed has a newer version but the app is not installed, so only DockPDF
        // counts.
        Assert.Equal(1, await library.CheckUpdatesAsync());
        // The launcher's own update is kept apart and is not counted in PendingUpdates.
        Assert.Equal((1, new Version(99, 0, 0)), (library.PendingUpdates, library.LauncherUpdate!.Version));
        Assert.Equal(["dockpdf"], library.Updates.Keys);
        // The update button takes the place of the page button and carries the new version.
        Assert.Equal([Text.T("card.open"), Text.F("card.update", "3.0.0")], Buttons(Card(window, "DockPDF")));
        Assert.Contains(window.GetLogicalDescendants().OfType<Button>(), b => b.IsVisible && (string?)b.Content == Text.T("update.one"));
    }

    [AvaloniaFact]
    public async Task An_install_downloads_and_off_Windows_keeps_its_error_for_Retry_and_Dismiss()
    {
        using var env = Suite(out _, dockPdfInstalled: false,
            ("DOCKPDF_UPDATE_FEED", Temp.Feed(Temp.Folder(), "v1.0.0", "DockPDF-Setup-1.0.0.exe")));
        var library = new Library();
        var window = Open(library);

        var run = library.InstallAsync("dockpdf");
        // While the first run is in progress, a second call for the same slug returns at once.
        Assert.True(library.InstallAsync("dockpdf").IsCompleted);
        await run;
        // Flushes the posted progress reports before the card is read.
        Dispatcher.UIThread.RunJobs();
        // The setup was downloaded and checked: only running it fails here.
        Assert.Equal(new PlatformNotSupportedException().Message, library.Jobs["dockpdf"].Error);
        var card = Card(window, "DockPDF");
        Assert.Contains(card.GetLogicalDescendants().OfType<TextBlock>(), t => t.IsVisible && t.Text == library.Jobs["dockpdf"].Error);
        Assert.Equal([Text.T("card.retry"), Text.T("card.dismiss")], Buttons(card));

        Click(card.GetLogicalDescendants().OfType<Button>().Last());
        Assert.Empty(library.Jobs);
        // With its job gone, the card shows Install and the page button again.
        Assert.Equal([Text.T("card.install"), Text.T("card.page")], Buttons(Card(window, "DockPDF")));
    }

    [AvaloniaFact]
    public void The_privacy_choice_is_saved_and_closing_the_question_refuses()
    {
        using var env = Suite(out _, dockPdfInstalled: false);
        // Settings is shared by all tests, so the values this test depends on are set first.
        LauncherApp.Settings.PrivacyChoiceMade = false;
        LauncherApp.Settings.SendUsageStats = true;
        var window = Open(new Library(), automatic: true);

        // Closing the first-run question without answering must save a refusal, even though usage
        // stats were on before.
        window.OwnedWindows.OfType<PrivacyWindow>().Single().Close();
        var saved = LauncherApp.SettingsStore.Load();
        Assert.Equal((true, false, false), (saved.PrivacyChoiceMade, saved.SendUsageStats, saved.SendErrorReports));

        Click(Menu(window, Text.T("menu.privacy")));
        var privacy = window.OwnedWindows.OfType<PrivacyWindow>().Single();
        foreach (var box in privacy.GetLogicalDescendants().OfType<CheckBox>()) box.IsChecked = true;
        // The save button is the only one whose content is a string.
        Click(privacy.GetLogicalDescendants().OfType<Button>().Single(b => b.Content is string));
        saved = LauncherApp.SettingsStore.Load();
        Assert.Equal((true, true, true), (saved.PrivacyChoiceMade, saved.SendUsageStats, saved.SendErrorReports));
    }

    [AvaloniaFact]
    public void The_menu_sets_appearance_and_tray_and_opens_the_licence_window()
    {
        using var env = Suite(out var folder, dockPdfInstalled: false);
        var window = Open(new Library());

        Click(Menu(window, Text.T("appearance.dark")));
        // The choice is saved by name, which is the form LauncherApp parses back when it starts.
        Assert.Equal((ThemeVariant.Dark, "Dark"), (Application.Current!.RequestedThemeVariant, LauncherApp.SettingsStore.Load().Appearance));
        // This puts the appearance back to System so later tests start from the platform's theme.
        Click(Menu(window, Text.T("appearance.system")));

        var keep = LauncherApp.Settings.KeepInTray;
        Click(Menu(window, Text.T("menu.keepInTray")));
        Assert.Equal(!keep, LauncherApp.SettingsStore.Load().KeepInTray);
        // A second click puts KeepInTray back for the tests that follow.
        Click(Menu(window, Text.T("menu.keepInTray")));

        Click(Menu(window, Text.T("menu.license")));
        var licence = window.OwnedWindows.OfType<LicenseWindow>().Single();
        // Signed with a key other than the shipped one.
        var text = LicenseFile.Sign(new LicenseInfo { Id = "DS-TEST", Licensee = "Rossi Srl" }, LicenseFile.CreateKeyPair().privatePem);
        Assert.Equal(LicenseStatus.Invalid, licence.Install(text).Status);
        // A rejected licence leaves no file in the suite folder, and the window shows the
        // rejection in the error style.
        Assert.False(File.Exists(Path.Combine(folder, LicenseFile.FileName)));
        Assert.Contains(licence.GetLogicalDescendants().OfType<TextBlock>(),
            t => t.IsVisible && t.Text == UiText.Strings["license.rejected"] && t.Classes.Contains("error"));
    }
}
