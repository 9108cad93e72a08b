/*
 * Tests the suite registry of installed apps, the JSON settings store's fallback to defaults, and
 * the localizer's fallback chain together with the consistency checks on the shipped catalogues.
 */
using VelbeVel.Core;
using VelbeVel.Core.Localization;
using VelbeVel.Core.Suite;
using VelbeVel.Launcher;
using VelbeVel.UI;
using Xunit;

namespace VelbeVel.Tests;

public class SuiteTests
{
    [Fact]
    public void Registry_keeps_one_line_per_app_and_hides_apps_whose_program_is_gone()
    {
        var folder = Temp.Folder();
        var registry = new SuiteRegistry(folder);
        var dockPdf = Path.Combine(folder, "DockPDF.exe");
        var screenLove = Path.Combine(folder, "ScreenLove.exe");
        File.WriteAllText(dockPdf, "");
        File.WriteAllText(screenLove, "");

        // Names are matched ignoring case, so the DOCKPDF line replaces the DockPDF one, keeping
        // the last spelling and version.
        Assert.True(registry.Register("screenlove", new Version(1, 0, 0), screenLove));
        Assert.True(registry.Register("DockPDF", new Version(1, 2, 3, 4), dockPdf));
        Assert.True(registry.Register("DOCKPDF", new Version(1, 3, 0), dockPdf));
        Assert.Equal(["DOCKPDF 1.3.0", "screenlove 1.0.0"], registry.Installed().Select(a => a.Name + " " + a.Version));
        Assert.Equal(SuiteRegistry.CurrentPlatform, registry.Find("dockpdf")!.Platform);

        // Once the program file is gone, Find hides the app.
        File.Delete(screenLove);
        Assert.Null(registry.Find("ScreenLove"));
        Assert.True(registry.Unregister("dockpdf"));
        Assert.Empty(registry.Installed());

        // A corrupt registry file reads as empty, and the next Register overwrites it.
        File.WriteAllText(registry.FilePath, "{ not json");
        Assert.Empty(registry.Installed());
        Assert.True(registry.Register("DockPDF", new Version(2, 0, 0), dockPdf));
        Assert.Equal("2.0.0", registry.Find("DockPDF")!.Version);
        // A two-part version prints with its build as 0: 2.1 becomes 2.1.0.
        Assert.True(registry.Register("DockPDF", new Version(2, 1), dockPdf));
        Assert.Equal("2.1.0", registry.Find("DockPDF")!.Version);
    }

    [Fact]
    public void Settings_store_falls_back_to_defaults_on_a_corrupt_file()
    {
        // The "sub" folder does not exist yet, so Save must create it.
        var store = new JsonSettingsStore<Settings>(Path.Combine(Temp.Folder(), "sub", "settings.json"));
        store.Save(new Settings { KeepInTray = false, Language = "en" });
        Assert.Equal((false, "en"), (store.Load().KeepInTray, store.Load().Language));
        // Both unparseable text and a JSON null load as defaults: KeepInTray true, Language
        // "auto".
        foreach (var text in new[] { "{ broken", "null" })
        {
            File.WriteAllText(store.FilePath, text);
            Assert.Equal((true, "auto"), (store.Load().KeepInTray, store.Load().Language));
        }
    }

    [Fact]
    public void Localizer_falls_back_to_Italian_then_to_the_key_and_every_catalogue_matches()
    {
        // Italian is the reference catalogue that other languages fall back to and are checked
        // against.
        var localizer = new Localizer(new Dictionary<string, Dictionary<string, string>>
        {
            ["it"] = new() { ["a"] = "uno {0}", ["b"] = "due" },
            ["en"] = new() { ["a"] = "one", ["c"] = "three" },
        });
        // "a" comes from English, the missing "b" falls back to Italian, and an unknown key
        // returns itself.
        Assert.Equal(("one", "due", "missing"), (localizer.Get("a", "en"), localizer.Get("b", "en"), localizer.Get("missing", "en")));
        // One problem per finding: a key missing from English, an English key absent from Italian,
        // and "a" having "{0}" only in Italian.
        Assert.Equal(["en: manca \"b\"", "en: \"c\" non esiste in italiano", "en: segnaposto diversi in \"a\""], localizer.Problems());

        // An unsupported language falls back to detection from the UI culture.
        Languages.Set("fr");
        Assert.Equal(Languages.Detect(System.Globalization.CultureInfo.CurrentUICulture), Languages.Current);
        Languages.Set("it");
        Assert.Equal("Edizione gratuita", CoreText.Strings["license.free"]);
        Languages.Set("en");
        Assert.Equal("Free edition", CoreText.Strings["license.free"]);

        // Every shipped catalogue must match Italian exactly.
        Assert.Empty(CoreText.Strings.Problems());
        Assert.Empty(UiText.Strings.Problems());
        Assert.Empty(Text.Strings.Problems());
    }
}
