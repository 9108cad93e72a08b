using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelbeVel.Core.Updates;

/// <summary>
/// Controlla e scarica gli aggiornamenti: un feed JSON tutto nostro, scritto dalla
/// pagina di pubblicazione, con un ripiego su GitHub quando la pagina non c'è.
/// </summary>
public sealed class UpdateClient
{
    private readonly AppIdentity _app;
    private readonly Assembly _versionSource;
    private readonly Regex _setupName;

    public UpdateClient(AppIdentity app, Assembly versionSource)
    {
        _app = app;
        _versionSource = versionSource;
        // The pattern comes from the app identity and is compiled once; a malformed pattern throws
        // here, in the constructor, not during a check.
        _setupName = new Regex(app.SetupAssetPattern, RegexOptions.IgnoreCase);
    }

    public AppIdentity App => _app;

    /// <summary>
    /// Il feed scelto all'avvio. Se c'è, si interroga solo lui e non si va oltre:
    /// serve a provare il meccanismo senza pubblicare nulla.
    /// </summary>
    public string? FeedOverride => _app.Env("UPDATE_FEED");

    /// <summary>
    /// Dove nasce il GitHub Release. Vale sia come feed di ripiego sia come unico
    /// posto da cui un aggiornamento può scaricare il suo setup.
    /// </summary>
    private string? GitHubDownloadPrefix =>
        _app.GitHubRepo is not null ? $"https://github.com/{_app.GitHubRepo}/releases/download/" : null;

    /// <summary>
    /// Feed da interrogare, nell'ordine in cui vanno provati.
    /// </summary>
    public IEnumerable<string> Feeds
    {
        get
        {
            // An override short-circuits everything else: the site, Pages and GitHub feeds are
            // never tried while it is set.
            if (FeedOverride is { } feed)
            {
                yield return feed;
                yield break;
            }
            yield return $"{_app.SiteUrl}/latest.json";
            if (_app.PagesUrl is not null)
            {
                yield return $"{_app.PagesUrl}/latest.json";
            }
            if (_app.GitHubRepo is not null)
            {
                yield return $"https://api.github.com/repos/{_app.GitHubRepo}/releases/latest";
            }
        }
    }

    /// <summary>Dove mandare chi vuole scaricare la versione completa.</summary>
    public string ReleasesPage => $"{_app.SiteUrl}/#scarica";

    /// <summary>
    /// La versione in esecuzione, letta dall'assembly indicato al costruttore.
    /// </summary>
    public Version CurrentVersion
    {
        get
        {
            var meta = _versionSource.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                       ?.InformationalVersion;
            // Build metadata and prerelease suffixes are cut first, so "1.4.2-beta+abc" parses as
            // 1.4.2.
            if (meta is not null && Version.TryParse(meta.Split('+', '-')[0], out var v))
            {
                return Normalize(v);
            }
            // Falls back to the assembly version, and to 0.0.0 when even that is missing, so every
            // published release compares as newer.
            return Normalize(_versionSource.GetName().Version ?? new Version(0, 0, 0));
        }
    }

    private HttpClient CreateClient(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        // GitHub chiede uno User-Agent riconoscibile.
        http.DefaultRequestHeaders.UserAgent.ParseAdd(_app.UserAgent);
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return http;
    }

    // ---------- controllo ---------------------------------------------------

    public Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
        => CheckAsync(CurrentVersion, ct);

    public async Task<UpdateInfo?> CheckAsync(Version current, CancellationToken ct = default)
    {
        // Keeps only the most recent failure, so the error shown is the one from the last feed
        // tried.
        Exception? last = null;
        foreach (var feed in Feeds)
        {
            try
            {
                var json = await ReadFeedAsync(feed, ct);
                // The first feed that answers and parses wins, even if it reports no update; later
                // feeds are not consulted.
                return Parse(json, Normalize(current));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }
        // Only reached with an empty feed list or every feed failing.
        throw last ?? new InvalidOperationException(Localization.CoreText.Strings["updates.noSource"]);
    }

    private async Task<string> ReadFeedAsync(string url, CancellationToken ct)
    {
        var uri = new Uri(url);
        if (uri.IsFile)
        {
            return await File.ReadAllTextAsync(uri.LocalPath, ct);
        }

        using var http = CreateClient(TimeSpan.FromSeconds(15));
        using var resp = await http.GetAsync(uri, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException(Localization.CoreText.Strings.Format("updates.noReleases", _app.Name));
        }
        // GitHub answers rate limiting with 403 as well as 429, so both map to the same message.
        if (resp.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
        {
            throw new InvalidOperationException(Localization.CoreText.Strings["updates.tooManyRequests"]);
        }
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// Interpreta la risposta e confronta con <paramref name="current"/>.
    /// Accetta indifferentemente il formato di GitHub e quello del feed del sito.
    /// </summary>
    public UpdateInfo? Parse(string json, Version current)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Drafts and prereleases are never offered, whatever their version.
        if (Bool(root, "draft") || Bool(root, "prerelease"))
        {
            return null;
        }
        // A missing or non-string tag becomes "", which fails to parse and yields no update;
        // "v2.1.0" becomes 2.1.0.
        if (!Version.TryParse((Str(root, "tag_name") ?? "").TrimStart('v', 'V'), out var remote))
        {
            return null;
        }
        remote = Normalize(remote);
        if (remote <= current)
        {
            return null;
        }

        string? setupUrl = null, setupName = null, sha = null;
        long size = 0;
        // Only the first asset whose name matches the pattern is used; later matches are ignored.
        if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
        {
            foreach (var asset in assets.EnumerateArray())
            {
                var name = Str(asset, "name") ?? "";
                if (!_setupName.IsMatch(name))
                {
                    continue;
                }
                setupName = name;
                setupUrl = Str(asset, "browser_download_url");
                // A missing or non-integer size is 0, which disables the size check during
                // download.
                size = asset.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : 0;
                sha = Str(asset, "sha256");
                // A hash that is not exactly 64 hex digits is dropped, so the download proceeds
                // without a hash check.
                if (sha is null || Regex.IsMatch(sha, "^[0-9a-fA-F]{64}$"))
                {
                    break;
                }
                sha = null;
                break;
            }
        }

        var page = Str(root, "html_url");
        // A release page outside the site, Pages or the repository is replaced by the site
        // download page.
        if (page is null || !IsOwnPage(page))
        {
            page = ReleasesPage;
        }
        return new UpdateInfo(
            remote,
            page,
            (Str(root, "body") ?? "").Trim(),
            setupUrl,
            setupName,
            size,
            sha?.ToLowerInvariant());
    }

    private bool IsOwnPage(string page)
    {
        // The trailing "/" stops a host like site.example.evil from matching the prefix
        // site.example.
        return page.StartsWith(_app.SiteUrl + "/", StringComparison.OrdinalIgnoreCase)
               || (_app.PagesUrl is not null
                   && page.StartsWith(_app.PagesUrl + "/", StringComparison.OrdinalIgnoreCase))
               || (_app.GitHubRepo is not null
                   && page.StartsWith($"https://github.com/{_app.GitHubRepo}/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Solo questo prefisso pubblico può fornire un bootstrapper eseguibile. Il feed di
    /// prova deve essere file://, mai un setup casuale indicato dalla LAN.
    /// </summary>
    public bool IsTrustedDownload(string url)
    {
        return url.StartsWith(_app.SiteUrl + "/download/", StringComparison.OrdinalIgnoreCase)
               || (_app.PagesUrl is not null
                   && url.StartsWith(_app.PagesUrl + "/download/", StringComparison.OrdinalIgnoreCase))
               || (GitHubDownloadPrefix is not null
                   && url.StartsWith(GitHubDownloadPrefix, StringComparison.OrdinalIgnoreCase))
               || (FeedOverride is not null && new Uri(url).IsFile);
    }

    // ---------- download ----------------------------------------------------

    /// <summary>
    /// Scarica il setup in una cartella temporanea dell'utente e ne verifica
    /// dimensione e impronta del file prima di consegnarlo a chi lo chiede.
    /// </summary>
    public async Task<string> DownloadSetupAsync(
        UpdateInfo update,
        IProgress<double>? progress,
        CancellationToken ct = default)
    {
        if (update.SetupUrl is null || update.SetupName is null)
        {
            throw new InvalidOperationException(Localization.CoreText.Strings["updates.noInstaller"]);
        }
        // The URL is checked again here, because an UpdateInfo can be built by any caller.
        if (!IsTrustedDownload(update.SetupUrl))
        {
            throw new InvalidOperationException(Localization.CoreText.Strings["updates.untrustedUrl"]);
        }

        var uri = new Uri(update.SetupUrl);
        var dir = Path.Combine(Path.GetTempPath(), $"{_app.Name}-aggiornamento");
        Directory.CreateDirectory(dir);
        // I setup rimasti da un download precedente si eliminano prima di iniziare.
        foreach (var stale in Directory.GetFiles(dir, "*.exe"))
        {
            try
            {
                File.Delete(stale);
            }
            catch
            {
                // Un file ancora aperto verrà rimosso al prossimo tentativo.
            }
        }
        // GetFileName strips any directory parts from the feed-supplied name, so the file stays
        // inside the temp folder.
        var target = Path.Combine(dir, Path.GetFileName(update.SetupName));
        // Data goes to a .part file and is renamed only after verification, so a half-written or
        // mismatched setup never carries the final name.
        var partial = target + ".part";

        try
        {
            await using (var output = File.Create(partial))
            {
                using var sha = System.Security.Cryptography.SHA256.Create();

                Stream input;
                long total;
                HttpResponseMessage? resp = null;
                HttpClient? http = null;
                if (uri.IsFile)
                {
                    input = File.OpenRead(uri.LocalPath);
                    total = input.Length;
                }
                else
                {
                    http = CreateClient(TimeSpan.FromMinutes(30));
                    try
                    {
                        resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
                        resp.EnsureSuccessStatusCode();
                        // Without Content-Length, the size from the feed is used for progress; when
                        // both are 0 progress is not reported.
                        total = resp.Content.Headers.ContentLength ?? update.SetupSize;
                        input = await resp.Content.ReadAsStreamAsync(ct);
                    }
                    catch
                    {
                        // The finally below is not reached yet, so a refused request is released here.
                        resp?.Dispose();
                        http.Dispose();
                        throw;
                    }
                }

                try
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        // The hash is computed over the same bytes that are written, so no second
                        // read of the file is needed.
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        done += read;
                        if (total > 0)
                        {
                            progress?.Report((double)done / total);
                        }
                    }
                    sha.TransformFinalBlock([], 0, 0);
                    // The size check applies only when the feed gave a size above zero.
                    if (update.SetupSize > 0 && done != update.SetupSize)
                    {
                        throw new IOException(Localization.CoreText.Strings.Format("updates.incomplete", done, update.SetupSize));
                    }
                    if (update.SetupSha256 is not null
                        && Convert.ToHexString(sha.Hash!).ToLowerInvariant() != update.SetupSha256)
                    {
                        throw new IOException(Localization.CoreText.Strings["updates.hashMismatch"]);
                    }
                }
                finally
                {
                    // Stream, response and client are released before the output file closes and
                    // before the rename.
                    await input.DisposeAsync();
                    resp?.Dispose();
                    http?.Dispose();
                }
            }

            // The rename happens after the output stream is closed, since the using block ends
            // first.
            File.Move(partial, target, overwrite: true);
            return target;
        }
        catch
        {
            try
            {
                // Every failure, cancellation included, removes the partial file and rethrows.
                File.Delete(partial);
            }
            catch
            {
                // Il file temporaneo è già andato.
            }
            throw;
        }
    }

    // ---------- dettagli ----------------------------------------------------

    /// <summary>Il feed può portare un campo in più (revisione del build): resta fuori.</summary>
    internal static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private static bool Bool(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;
}
