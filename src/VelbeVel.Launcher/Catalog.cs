using System.IO;
using System.Net.Http;
using System.Text.Json;
using VelbeVel.Core;
using VelbeVel.Core.Suite;
using VelbeVel.Core.Updates;

namespace VelbeVel.Launcher;

/// <summary>One product in the Suite. Clicking a ready one installs it; the others are
/// places the button goes later, not apps the launcher pretends to know about.</summary>
public sealed record CatalogApp(
  string Slug,
  string Name,
  string Color,
  string Letter,
  string Description,
  /// <summary>disponibile | arrivo | trimestre</summary>
  string Status,
  string Page)
{
  /// <summary>
  /// Only "disponibile" counts as installable; a missing status defaults to "arrivo".
  /// </summary>
  public bool IsAvailable => Status == "disponibile";

  /// <summary>Screen Love keeps its own page, repository and update asset.</summary>
  public AppIdentity Identity => Slug == "screenlove" ? new AppIdentity(
    Name: "ScreenLove",
    SiteUrl: "https://screenlove.example",
    PagesUrl: "https://screenlove-mirror.example",
    GitHubRepo: "NORDATEC/ScreenLove",
    SetupAssetPattern: @"^ScreenLove-Setup-[\d.]+\.exe$",
    EnvPrefix: "SCREENLOVE",
    StatsUrl: null)
    : new AppIdentity(
        Name: Name,
        SiteUrl: "https://suite.example/" + Slug,
        PagesUrl: "https://mirror.example/" + Slug,
        GitHubRepo: null,
        SetupAssetPattern: @"^" + Name + @"-Setup-[\d.]+\.exe$",
        EnvPrefix: Name.ToUpperInvariant(),
        StatsUrl: "https://suite.example");

  UpdateClient? _updates;

  /// <summary>
  /// Created on first use and kept for the record's lifetime.
  /// </summary>
  public UpdateClient Updates => _updates ??= new UpdateClient(Identity, typeof(CatalogApp).Assembly);

  /// <summary>The instance mutex each app names itself. The name does not always match
  /// the display name: Screen Love kept its own mutex, so asking whether it is
  /// running with <c>{Name}.Running</c> would miss it. Keep these in step.</summary>
  public string RunningMutex => Slug == "screenlove"
      ? "ScreenLove.SingleInstance"
      : Name + ".Running";
}

public static class Catalog
{
  /// <summary>Read structured, never scraped out of HTML - a layout change on the site
  /// must not be able to silently tell the app that nothing exists any more.</summary>
  public static string CacheFile =>
    Path.Combine(SuitePaths.UserFolder, "catalog.json");

  /// <summary>The list on this machine right now, cache first then the one shipped with the
  /// build - which works even on a machine that has never been online.</summary>
  public static IReadOnlyList<CatalogApp> Local()
  {
    // An unreadable or empty cache falls back to the built-in list rather than showing nothing.
    try
    {
      if (File.Exists(CacheFile))
      {
        var cached = Parse(File.ReadAllText(CacheFile));
        if (cached != null && cached.Count > 0) return cached;
      }
    }
    catch { }
    return Embedded();
  }

  public static IReadOnlyList<CatalogApp> Embedded()
  {
    using var stream = typeof(Catalog).Assembly
      .GetManifestResourceStream("VelbeVel.Launcher.apps.json")!;
    using var reader = new StreamReader(stream);
    return Parse(reader.ReadToEnd());
  }

  /// <summary>What the site says exists. Null means the site did not answer - not that you have
  /// no apps, which is what an empty list would look like.</summary>
  public static async Task<IReadOnlyList<CatalogApp>?> RefreshAsync(
    CancellationToken ct = default)
  {
    // The environment override wins; a file URI is read from disk, anything else is fetched over
    // HTTP.
    var from = AppInfo.Identity.Env("CATALOG") ?? AppInfo.SuiteSite + "/apps.json";
    try
    {
      string json;
      if (new Uri(from) is { IsFile: true } file)
      {
        json = await File.ReadAllTextAsync(file.LocalPath, ct);
      }
      else
      {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.Identity.UserAgent);
        json = await http.GetStringAsync(from, ct);
      }

      var apps = Parse(json);
      // An empty list is treated as no answer, so a broken response never wipes the cache or
      // empties the catalogue.
      if (apps.Count == 0) return null;

      // A failed cache write is ignored; the fresh list is still returned.
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
        await File.WriteAllTextAsync(CacheFile, json, ct);
      }
      catch { }
      return apps;
    }
    catch (Exception) when (!ct.IsCancellationRequested) { return null; }
  }

  /// <summary>Parse apps.json defensively.</summary>

  public static IReadOnlyList<CatalogApp> Parse(string json)
  {
    var apps = new List<CatalogApp>();
    using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
    { CommentHandling = JsonCommentHandling.Skip });

    // A missing or non-array "app" yields an empty list, not an error.
    if (!doc.RootElement.TryGetProperty("app", out var items) ||
        items.ValueKind != JsonValueKind.Array)
      return apps;

    foreach (var it in items.EnumerateArray())
    {
      var slug = Str(it, "slug");
      var name = Str(it, "nome");
      // Slugs and names must be 1-40 ASCII letters or digits, since both are pasted into URLs,
      // asset patterns and mutex names.
      if (slug == null || name == null || !IsSimple(slug) || !IsSimple(name)) continue;

      apps.Add(new CatalogApp(
        Slug: slug,
        Name: name,
        Color: Str(it, "colore") ?? "#2447F5",
        Letter: Str(it, "icona") ?? name[..1],
        Description: Str(it, "breve") ?? "",
        Status: Str(it, "stato") ?? "arrivo",
        Page: Str(it, "pagina") is { } p && p.StartsWith(AppInfo.SuiteSite + "/", StringComparison.Ordinal)
            ? p : AppInfo.SuiteSite + "/" + slug + "/"));
    }
    return apps;
  }

  static bool IsSimple(string s) =>
    s.Length is > 0 and <= 40 && s.All(char.IsAsciiLetterOrDigit);

  static string? Str(JsonElement e, string name) =>
    e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
      ? v.GetString() : null;
}
