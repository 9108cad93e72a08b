using System.Text.Json;

namespace VelbeVel.Core;

/// <summary>Who an app is and where its release feed lives. Everything else is derived.</summary>
public sealed record AppIdentity(
    string Name,
    string SiteUrl,
    string PagesUrl,
    string GitHubRepo,
    string SetupAssetPattern, // setup file name must contain this (case-insensitive)
    string EnvPrefix,
    string? StatsUrl = null // where usage statistics + error reports are sent; null => SiteUrl.
)
{
    /// <summary>The statistics website shared by all apps of the suite.</summary>
    public const string SuiteStatsUrl = "https://stats.suite.example";

    /// <summary>
    /// Sent as the HTTP User-Agent on error reports.
    /// </summary>
    public string UserAgent => $"{Name}-Updater";
    /// <summary>How the app appears in the statistics/errors endpoints.</summary>
    public string StatsName => Name.ToLowerInvariant();

    /// <summary>
    /// Per-user roaming data folder named after the app, so each app in the suite keeps separate
    /// settings.
    /// </summary>
    public string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Name);

    /// <summary>Reads "PREFIX_suffix" from the environment.</summary>
    public string? Env(string suffix) =>
        Environment.GetEnvironmentVariable($"{EnvPrefix}_{suffix}");
}

/// <summary>Tiny JSON-file store. One file in the app folder; never throws on load.</summary>
public sealed class JsonSettingsStore<T> where T : class, new()
{
    /// <summary>
    /// Options are reused across calls because System.Text.Json caches type metadata per options
    /// instance.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public JsonSettingsStore(string path) => FilePath = path;

    public JsonSettingsStore(AppIdentity app, string fileName = "settings.json")
        : this(Path.Combine(app.DataFolder, fileName)) { }

    public string FilePath { get; }

    public T Load()
    {
        try
        {
            // A file containing the JSON literal null deserializes to null, so it is replaced with
            // fresh defaults as well.
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<T>(File.ReadAllText(FilePath)) ?? new T();
        }
        catch { /* corrupt file: fall back to defaults */ }
        // Returns a new instance when the file is missing, so callers always get a non-null object
        // they may change.
        return new T();
    }

    public void Save(T settings)
    {
        try
        {
            // The data folder may not exist on first run; creating a directory that already exists
            // does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Indented));
        }
        catch { /* read-only location / sandbox: settings just won't persist */ }
    }
}
