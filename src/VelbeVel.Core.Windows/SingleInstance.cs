using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace VelbeVel.Core.Windows;

/// <summary>
/// Single-instance negotiation: a named mutex marks the first instance, a named
/// event asks it to show its workspace.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _showEventName;
    private EventWaitHandle? _showEvent;
    private RegisteredWaitHandle? _wait;
    private readonly object _showLock = new();

    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);
    private const int ASFW_ANY = -1; // any process may bring its window forward

    private SingleInstance(Mutex mutex, string showEventName) { _mutex = mutex; _showEventName = showEventName; }
    private static string MutexName(AppIdentity app) => $"{app.Name}.SingleInstance";
    private static string ShowEventName(AppIdentity app) => $"{app.Name}.ShowWorkspace";

    public static SingleInstance? TryAcquire(AppIdentity app)
    {
        // Requesting initial ownership means only the process that created the mutex holds it;
        // later launches get createdNew false and release their handle.
        var mutex = new Mutex(true, MutexName(app), out var createdNew);
        if (createdNew) return new SingleInstance(mutex, ShowEventName(app));
        mutex.Dispose();
        return null;
    }

    public void ListenForShowRequests(Action onShowRequested)
    {
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, _showEventName);
        // Auto-reset with a repeating wait: each Set wakes the callback once, on a thread-pool
        // thread, so the handler must marshal to the UI itself. Wake-ups run one at a time, so
        // two cannot take the same queued request.
        _wait = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) => { lock (_showLock) onShowRequested(); }, null, Timeout.Infinite, false);
    }

    /// <summary>A second running instance must still deliver its startup
    /// arguments — queue the real argv for the first instance (named event =
    /// "a request is waiting"; folder of numbered files = ordered payloads).</summary>
    public void ListenForShowRequests(Action<string[]> onShowRequested, AppIdentity app)
    {
        var folder = RequestsFolder(app);
        ListenForShowRequests(() =>
        {
            var requests = TakeRequests(folder);
            // Several Sets can collapse into one wake-up, so one callback may drain many queued
            // files.
            if (requests.Count == 0) onShowRequested([]); // plain show request (later launch with no args)
            foreach (var args in requests)
                onShowRequested(args);
        });
    }

    public static bool RequestShow(AppIdentity app, string[] args)
    {
        if (args.Length > 0)
        {
            try
            {
                var folder = RequestsFolder(app);
                Directory.CreateDirectory(folder);
                // Zero-padded ticks make ordinal name order match write order; the GUID keeps
                // same-tick launches apart.
                var name = $"{DateTime.UtcNow.Ticks:D20}-{Guid.NewGuid():N}";
                File.WriteAllText(Path.Combine(folder, name + ".tmp"), JsonSerializer.Serialize(args));
                // Writing under .tmp then renaming means the reader, which lists only .json, never
                // sees a half-written file.
                File.Move(Path.Combine(folder, name + ".tmp"), Path.Combine(folder, name + ".json"));
            }
            catch (Exception) { }
        }
        return RequestShow(app);
    }

    private static string RequestsFolder(AppIdentity app) => Path.Combine(Path.GetTempPath(), $"{app.Name}.Requests");

    private static List<string[]> TakeRequests(string folder)
    {
        var result = new List<string[]>();
        try
        {
            if (!Directory.Exists(folder)) return result;
            foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    // stale files are skipped and deleted
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromMinutes(2))
                    {
                        var args = JsonSerializer.Deserialize<string[]>(File.ReadAllText(file));
                        if (args != null) result.Add(args);
                    }
                }
                catch (Exception) { }
                // Deleted even when unreadable, so a bad file cannot be retried on every wake-up.
                try { File.Delete(file); } catch (Exception) { }
            }
        }
        catch (Exception) { }
        return result;
    }

    public static bool RequestShow(AppIdentity app)
    {
        AllowSetForegroundWindow(ASFW_ANY); // the first instance is idle, not foreground
        // Polls up to 20 × 250 ms = 5 s while the first instance may still be starting and not yet
        // listening.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (EventWaitHandle.TryOpenExisting(ShowEventName(app), out var evt))
            {
                using (evt) evt.Set();
                return true;
            }
            Thread.Sleep(250);
        }
        return false;
    }

    public void Dispose() { _wait?.Unregister(null); _showEvent?.Dispose(); _mutex.Dispose(); }
}
