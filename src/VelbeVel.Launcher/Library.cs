using VelbeVel.Core.Updates;

namespace VelbeVel.Launcher;

/// <summary>What the launcher knows, held by the app rather than the window: the catalogue,
/// what is installed, the updates found and the install runs.</summary>
public sealed class Library
{
  readonly Dictionary<string, UpdateInfo> _updates = new(StringComparer.OrdinalIgnoreCase);
  readonly Dictionary<string, Job> _jobs = new(StringComparer.OrdinalIgnoreCase);

  public Library()
  {
    Apps = Catalog.Local();
    Installed = Installs.Find(Apps);
  }

  public IReadOnlyList<CatalogApp> Apps { get; private set; }
  public Dictionary<string, InstalledApp> Installed { get; private set; }
  /// <summary>Slug to the newer version found, for installed apps only.</summary>
  public IReadOnlyDictionary<string, UpdateInfo> Updates => _updates;
  public IReadOnlyDictionary<string, Job> Jobs => _jobs;
  public UpdateInfo? LauncherUpdate { get; private set; }
  public int PendingUpdates => _updates.Count;

  public event Action? Changed;
  /// <summary>The job of this slug moved on; only its card needs redrawing.</summary>
  public event Action<string>? Progress;

  public void RefreshInstalled()
  {
    Installed = Installs.Find(Apps);
    foreach (var slug in _updates.Keys.Where(s => !Installed.ContainsKey(s)).ToList()) _updates.Remove(slug);
    Changed?.Invoke();
  }

  public async Task RefreshCatalogAsync()
  {
    // Null means the site did not answer: the list already shown stays.
    if (await Catalog.RefreshAsync() is { } apps) Apps = apps;
    RefreshInstalled();
  }

  /// <summary>Asks each installed app's feed, then the launcher's own. Returns how many
  /// installed apps are outdated.</summary>
  public async Task<int> CheckUpdatesAsync()
  {
    foreach (var app in Apps)
    {
      if (!Installed.TryGetValue(app.Slug, out var installed)) continue;
      // A feed that fails keeps what was known and does not stop the others.
      try
      {
        if (await app.Updates.CheckAsync(installed.Version) is { } update) _updates[app.Slug] = update;
        else _updates.Remove(app.Slug);
      }
      catch { }
    }
    try { LauncherUpdate = await AppInfo.Updates.CheckAsync(); }
    catch { }
    Changed?.Invoke();
    return PendingUpdates;
  }

  /// <summary>One run per app at a time; a failure stays on the card for Retry or Dismiss.</summary>
  public async Task InstallAsync(string slug)
  {
    var app = Apps.FirstOrDefault(a => string.Equals(a.Slug, slug, StringComparison.OrdinalIgnoreCase));
    if (app is null || _jobs.TryGetValue(slug, out var running) && running.Running) return;

    var job = _jobs[slug] = new Job(InstallPhase.Checking, 0);
    Changed?.Invoke();
    var progress = new Progress<(InstallPhase Phase, double Value)>(p =>
    {
      // Reports arrive posted; one from a run that has ended must not bring its job back.
      if (!_jobs.TryGetValue(slug, out var current) || !ReferenceEquals(current, job)) return;
      job = _jobs[slug] = new Job(p.Phase, p.Value);
      Progress?.Invoke(slug);
    });
    try
    {
      Installed.TryGetValue(slug, out var installed);
      _updates.TryGetValue(slug, out var known);
      await Installs.InstallAsync(app, installed, progress, CancellationToken.None, known);
      _jobs.Remove(slug);
      _updates.Remove(slug);
      RefreshInstalled();
    }
    catch (Exception ex)
    {
      _jobs[slug] = job with { Error = ex.Message };
      Changed?.Invoke();
    }
  }

  public void Dismiss(string slug)
  {
    if (_jobs.TryGetValue(slug, out var job) && !job.Running && _jobs.Remove(slug)) Changed?.Invoke();
  }

  public async Task UpdateAllAsync()
  {
    foreach (var slug in _updates.Keys.ToList()) await InstallAsync(slug);
  }
}
