/*
 * Builds crash reports as JSON and posts them to a statistics endpoint, gated by privacy settings
 * and limited per instance. SendAsync checks consent and any feed override, then dedupes on a key
 * made from the exception type chain plus cleaned stack. BuildReport then assembles the app name,
 * version, architecture, OS, type chain and stack. CleanStack strips source locations and replaces
 * local paths with a placeholder before truncating. The _sent set, guarded by _lock, is the only
 * state shared across calls.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelbeVel.Core.Updates;

/// <summary>Reports an unexpected crash to the VelbeVel statistics API.</summary>
public sealed class ErrorReports
{
    /// <summary>
    /// The cap counts distinct keys added to _sent, so after five reports are attempted, later
    /// calls return false even if earlier posts failed.
    /// </summary>
    public const int MaxPerSession = 5;
    public const int MaxStackLength = 6000;

    private static readonly Regex SourceLocation = new(@"\s+in\s+.*?:(line|riga)\s+\d+", RegexOptions.Compiled);
    private static readonly Regex WindowsPath = new(@"[A-Za-z]:\\[^\s:*?""<>|()]*", RegexOptions.Compiled);
    /// <summary>
    /// The lookbehind means the slash must not follow a word character or dot, so "/home/u/x" at a
    /// token start matches but "a/home/u" does not.
    /// </summary>
    private static readonly Regex UnixPath = new(@"(?<![\w.])/(Users|home|private|var|tmp|Volumes|mnt)/[^\s:()]*", RegexOptions.Compiled);
    private static readonly Regex UncPath = new(@"\\\\[^\s\\]+\\[^\s:()]*", RegexOptions.Compiled);

    private readonly UpdateClient _updates;
    private readonly HashSet<string> _sent = [];
    private readonly object _lock = new();

    public ErrorReports(UpdateClient updates) => _updates = updates;

    /// <summary>Where error reports go: <c>&lt;EnvPrefix&gt;_ERRORS_URL</c>, else "&lt;statsUrl or siteUrl&gt;/api/errore".</summary>
    public string ReportUrl => _updates.App.Env("ERRORS_URL")
        ?? $"{_updates.App.StatsUrl ?? _updates.App.SiteUrl}/api/errore";

    /// <summary>Error reporting requires the explicit privacy choice AND its opt-out setting.</summary>
    public static bool Allowed(IUsageStatsSettings settings) =>
        settings.PrivacyChoiceMade && settings.SendErrorReports;

    /// <summary>Removes source line metadata, redacts local paths and drops empty lines.</summary>
    public static string CleanStack(string? stack)
    {
        if (string.IsNullOrWhiteSpace(stack)) return "";
        // Source locations are removed before path redaction, so a path inside an "in ...:line N"
        // suffix disappears completely rather than becoming a placeholder.
        var text = stack.Replace("\r", "").Split('\n')
            .Select(line => SourceLocation.Replace(line, ""))
            .Select(line => WindowsPath.Replace(line, "<percorso>"))
            .Select(line => UncPath.Replace(line, "<percorso>"))
            .Select(line => UnixPath.Replace(line, "<percorso>"))
            .Select(line => line.Trim())
            .Where(line => line.Length > 0);
        var result = string.Join("\n", text);
        // A 7000-character result keeps its first 6000 characters.
        return result.Length <= MaxStackLength ? result : result[..MaxStackLength];
    }

    /// <summary>The exception type plus its inner types, at most 6 in total.</summary>
    public static string Types(Exception ex)
    {
        var list = new List<string>();
        // The chain is cut at six entries, so eight nested exceptions yield only the outer six,
        // outermost first.
        for (var item = ex; item is not null && list.Count < 6; item = item.InnerException)
            list.Add(item.GetType().FullName ?? item.GetType().Name);
        return string.Join(" ← ", list);
    }

    private static string Stack(Exception ex)
    {
        // The innermost exception's trace comes first, because it is usually where the fault was
        // thrown.
        var root = ex;
        while (root.InnerException is not null) root = root.InnerException;
        var parts = new List<string> { CleanStack(root.StackTrace) };
        // Empty cleaned traces, such as those from an exception that was never thrown, are dropped
        // so no blank section appears.
        if (!ReferenceEquals(root, ex)) parts.Add("--- errore esterno ---\n" + CleanStack(ex.StackTrace));
        var result = string.Join("\n", parts.Where(p => p.Length > 0));
        // Two traces of up to 6000 characters each can exceed the limit once joined, so the result
        // is truncated again.
        return result.Length <= MaxStackLength ? result : result[..MaxStackLength];
    }

    public static string OperatingSystem
    {
        get
        {
            var version = System.Environment.OSVersion.Version;
            var os = System.OperatingSystem.IsWindows() ? "windows" :
                System.OperatingSystem.IsMacOS() ? "macos" : "linux";
            // An unset Build component is -1, so Math.Max turns version 10.0 into "10.0.0".
            return $"{os} {version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        }
    }

    public static string BuildReport(string app, Exception ex, Version version, string arch, string os, bool fatal = false) =>
        JsonSerializer.Serialize(new
        {
            app,
            version = $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}",
            arch,
            os,
            eccezione = Types(ex),
            stack = Stack(ex),
            fatale = fatal
        });

    public async Task<bool> SendAsync(IUsageStatsSettings settings, Exception ex, bool fatal = false,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        if (!Allowed(settings)) return false;
        // When a feed override is active, reports are sent only if an explicit ERRORS_URL is also
        // set.
        if (_updates.FeedOverride is not null && _updates.App.Env("ERRORS_URL") is null) return false;
        try
        {
            var key = Types(ex) + "\n" + Stack(ex);
            lock (_lock)
            {
                // The check and Add happen under the lock, so concurrent duplicates cannot both
                // pass. A repeated key makes Add return false.
                if (_sent.Count >= MaxPerSession || !_sent.Add(key)) return false;
            }
            var body = BuildReport(_updates.App.StatsName, ex, _updates.CurrentVersion, UsageStats.Architecture, OperatingSystem, fatal);
            using var http = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(_updates.App.UserAgent);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(ReportUrl, content, ct);
            // A non-success status returns false, and any exception, including timeout or
            // cancellation, is caught and also returns false.
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }
}
