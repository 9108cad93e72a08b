/*
 * Provides the test assembly's shared setup: the headless app is the real LauncherApp, with its
 * configuration, suite folder, catalogue and update feed sent into a new temporary folder by
 * environment variables. Env swaps variables for one test and puts them back on dispose, while
 * Temp makes unique folders and writes local release feeds.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using VelbeVel.Core;
using VelbeVel.Launcher;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(VelbeVel.Tests.TestApp))]
// The tests set environment variables, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelbeVel.Tests;

/// <summary>The real launcher application, headless, in folders of its own.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        var root = Temp.Folder();
        Directory.CreateDirectory(Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("VELBEVEL_SUITE_FOLDER", Path.Combine(root, "suite"));
        // Both variables point at a file that is never written, so the catalogue and update
        // lookups find nothing by default.
        Environment.SetEnvironmentVariable("VELBEVEL_CATALOG", new Uri(Path.Combine(root, "none.json")).AbsoluteUri);
        Environment.SetEnvironmentVariable("VELBEVEL_UPDATE_FEED", new Uri(Path.Combine(root, "none.json")).AbsoluteUri);
        return AppBuilder.Configure<LauncherApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>Sets environment variables and puts the old values back.</summary>
public sealed class Env : IDisposable
{
    readonly Dictionary<string, string?> _old = [];

    public Env(params (string Name, string? Value)[] vars)
    {
        foreach (var (name, value) in vars)
        {
            // A variable that was unset is saved as null, and setting null again on dispose
            // removes it.
            _old[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    public void Dispose()
    {
        foreach (var (name, value) in _old) Environment.SetEnvironmentVariable(name, value);
    }
}

public static class Temp
{
    /// <summary>An app whose settings come from VVTEST_* variables.</summary>
    public static readonly AppIdentity App = new("DockPDF", "https://suite.example/dockpdf", "https://mirror.example/dockpdf",
        "org/dockpdf", @"^DockPDF-Setup-[\d.]+\.exe$", "VVTEST");

    public static string Folder()
    {
        // A GUID in N format, 32 hex digits, keeps runs from sharing folders.
        var folder = Path.Combine(Path.GetTempPath(), "velbevel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A release feed in the site's format, with a setup file beside it; returns the feed's file:// address.</summary>
    public static string Feed(string folder, string tag, string setupName, int setupBytes = 100_000)
    {
        var setup = Path.Combine(folder, setupName);
        // Random bytes give each setup its own hash.
        File.WriteAllBytes(setup, RandomNumberGenerator.GetBytes(setupBytes));
        var feed = Path.Combine(folder, tag + ".json");
        // The anonymous type's property names are serialized as written, so they carry the feed's
        // field names.
        File.WriteAllText(feed, JsonSerializer.Serialize(new
        {
            tag_name = tag,
            body = "notes",
            assets = new[]
            {
                new
                {
                    // size and sha256 are taken from the file just written, so a download of it
                    // checks out.
                    name = setupName,
                    browser_download_url = new Uri(setup).AbsoluteUri,
                    size = setupBytes,
                    sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(setup))),
                },
            },
        }));
        return new Uri(feed).AbsoluteUri;
    }
}
