/*
 * Keeps an install id and a count of usage minutes in the caller's settings, and posts them as
 * JSON to a ping endpoint. AddUsageMinute adds to the count only when the user has made a privacy
 * choice and allowed stats. SendAsync builds the payload with BuildPing, posts it, and on success
 * subtracts what it sent. The endpoint, app name and running version all come from the
 * UpdateClient given to the constructor.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace VelbeVel.Core.Updates;

/// <summary>
/// La parte locale delle statistiche di utilizzo: l'identificativo anonimo che
/// accompagna i conteggi e l'invio dei minuti di utilizzo accumulati.
/// </summary>
public sealed class UsageStats
{
    /// <summary>
    /// Upper bound for the pending count: AddUsageMinute stops adding at it and BuildPing clamps to
    /// it.
    /// </summary>
    public const int MaxPendingMinutes = 10080;

    private readonly UpdateClient _updates;

    public UsageStats(UpdateClient updates) => _updates = updates;

    /// <summary>
    /// A STATS_URL setting replaces the whole address; otherwise /api/ping is appended to StatsUrl,
    /// or to SiteUrl when StatsUrl is null.
    /// </summary>
    public string PingUrl
        => _updates.App.Env("STATS_URL")
           ?? (_updates.App.StatsUrl ?? _updates.App.SiteUrl) + "/api/ping";

    /// <summary>
    /// Valid means exactly 32 lowercase hex digits, the form Guid "N" formatting produces.
    /// </summary>
    public static bool IsValidId(string? id) => id is not null && IdFormat.IsMatch(id);

    public static bool Allowed(IUsageStatsSettings settings)
        => settings.PrivacyChoiceMade && settings.SendUsageStats;

    /// <summary>Restituisce l'identificativo salvato, generandolo al primo utilizzo.</summary>
    public static string EnsureInstallId(IUsageStatsSettings settings)
    {
        if (!IsValidId(settings.InstallId))
        {
            // A null or malformed id is replaced, so the returned value always passes IsValidId.
            settings.InstallId = Guid.NewGuid().ToString("N");
        }
        return settings.InstallId!;
    }

    public static bool AddUsageMinute(IUsageStatsSettings settings)
    {
        // Returns false without counting once the cap is reached or stats are not allowed.
        if (!Allowed(settings) || settings.UsageMinutes >= MaxPendingMinutes)
        {
            return false;
        }
        // A negative stored count restarts from zero, so -5 becomes 1.
        settings.UsageMinutes = Math.Max(0, settings.UsageMinutes) + 1;
        return true;
    }

    /// <summary>Architettura del processo, anche se chi lo guarda gira in emulazione.</summary>
    public static string Architecture => RuntimeInformation.ProcessArchitecture switch
    {
        System.Runtime.InteropServices.Architecture.X86 => "x86",
        System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
        _ => "x64"
    };

    public static string BuildPing(string app, string id, Version version, string arch, bool installed, int minutes)
    {
        // The revision is dropped, a negative Build becomes 0, and minutes are clamped, so 20000
        // is sent as 10080.
        return JsonSerializer.Serialize(new
        {
            app,
            id,
            version = $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}",
            arch,
            mode = installed ? "setup" : "portable",
            minutes = Math.Clamp(minutes, 0, MaxPendingMinutes)
        });
    }

    /// <summary>
    /// Invia il contatore accumulato. Silenzioso: un errore qui non deve far comparire
    /// problemi a chi sta usando il programma.
    /// </summary>
    public async Task<bool> SendAsync(IUsageStatsSettings settings, bool installed, CancellationToken ct = default)
    {
        if (!Allowed(settings) || !settings.CheckForUpdates)
        {
            return false;
        }
        // While a test feed is in use, pings go out only if STATS_URL is overridden as well.
        if (_updates.FeedOverride is not null && _updates.App.Env("STATS_URL") is null)
        {
            return false;
        }
        try
        {
            // The snapshot is what gets subtracted later, so minutes added during the request
            // survive: 30 sent while 2 more are added leaves 2.
            var minutes = settings.UsageMinutes;
            var json = BuildPing(
                _updates.App.StatsName,
                EnsureInstallId(settings),
                _updates.CurrentVersion,
                Architecture,
                installed,
                minutes);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(_updates.App.UserAgent);
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(PingUrl, content, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return false;
            }
            settings.UsageMinutes = Math.Max(0, settings.UsageMinutes - minutes);
            return true;
        }
        catch
        {
            // Any failure leaves the count untouched, to be sent on a later call.
            return false;
        }
    }

    private static readonly Regex IdFormat = new("^[0-9a-f]{32}$");
}
