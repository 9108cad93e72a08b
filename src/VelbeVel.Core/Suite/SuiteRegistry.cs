using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeVel.Core.Suite;

public static class SuitePaths
{
    public const string SuiteName = "VelbeVel";

    /// <summary>
    /// Cartella scelta con una variabile d'ambiente al posto di quelle di sistema, per
    /// chi lancia l'app senza installarla. Vale per entrambe le cartelle qui sotto.
    /// </summary>
    public static string? Override => Environment.GetEnvironmentVariable("VELBEVEL_SUITE_FOLDER");

    /// <summary>
    /// With the override set, user and machine folders are the same directory.
    /// </summary>
    public static string UserFolder => Override
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SuiteName);

    public static string MachineFolder => Override
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), SuiteName);
}

/// <summary>Un'applicazione della suite, come la dichiara nel proprio file.</summary>
public sealed record SuiteApp
{
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string ExePath { get; init; } = "";
    public string Platform { get; init; } = "";
    public DateTime LastSeen { get; init; }
}

/// <summary>
/// L'elenco delle applicazioni della suite installate in questo computer.
///
/// Un programma scrive soltanto il proprio rigo, tenendo il file bloccato mentre lo
/// riscrive; chi legge non blocca nessuno.
/// </summary>
public sealed class SuiteRegistry
{
    public const string FileName = "apps.json";

    public SuiteRegistry(string? folder = null)
    {
        FilePath = Path.Combine(folder ?? SuitePaths.UserFolder, FileName);
    }

    public string FilePath { get; }

    /// <summary>La piattaforma su cui gira il processo.</summary>
    public static string CurrentPlatform =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows"
        : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macos"
        : "linux";

    /// <summary>Le applicazioni della suite ancora installate, per nome.</summary>
    public IReadOnlyList<SuiteApp> Installed()
    {
        // Entries whose executable no longer exists are hidden but kept in the file.
        return Read()
            .Where(a => File.Exists(a.ExePath))
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public SuiteApp? Find(string name)
        => Installed().FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Scrive l'ingresso di un'applicazione, rimpiazzando quello precedente.</summary>
    public bool Register(string name, Version version, string exePath)
    {
        var entry = new SuiteApp
        {
            Name = name,
            Version = Updates.UpdateClient.Normalize(version).ToString(),
            ExePath = exePath,
            Platform = CurrentPlatform,
            LastSeen = DateTime.UtcNow
        };
        return Update(apps =>
        {
            // Names compare ignoring case, so one app keeps a single entry.
            apps.RemoveAll(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            apps.Add(entry);
        });
    }

    public bool Unregister(string name)
        => Update(apps => apps.RemoveAll(
            a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)));

    // ---------- file e lucchetto --------------------------------------------

    // A writer's exclusive lock is waited for as Update does; any other read error, or a lock held
    // past the last attempt, yields an empty list, never an exception.
    private List<SuiteApp> Read()
        => Retrying<List<SuiteApp>>(() =>
        {
            if (!File.Exists(FilePath))
            {
                return [];
            }
            // Lettura condivisa: non blocca chi scrive.
            using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Parse(stream);
        }, []);

    private static List<SuiteApp> Parse(Stream stream)
    {
        if (stream.Length == 0)
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<List<SuiteApp>>(stream, Json) ?? [];
        }
        catch (JsonException)
        {
            // A corrupt file is treated as empty, and the next Update overwrites it.
            return [];
        }
    }

    /// <summary>Legge, modifica e riscrive il file tenendolo bloccato, riprovando se un altro processo lo usa.</summary>
    private bool Update(Action<List<SuiteApp>> change)
        => Retrying(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // FileShare.None holds an exclusive lock across read, change and write, so two
            // writers cannot lose each other's entries.
            using var stream = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var apps = Parse(stream);
            change(apps);

            // Truncated before writing, since the new JSON can be shorter than the old.
            stream.SetLength(0);
            stream.Position = 0;
            JsonSerializer.Serialize(stream, apps, Json);
            return true;
        }, false);

    /// <summary>Runs <paramref name="attempt"/> until another process's lock lets it through.</summary>
    private static T Retrying<T>(Func<T> attempt, T failed)
    {
        // At most 20 attempts, 50 ms apart: about one second of waiting for another process's
        // lock.
        for (var tentativi = 0; tentativi < 20; tentativi++)
        {
            try
            {
                return attempt();
            }
            catch (IOException)
            {
                Thread.Sleep(50);
            }
            catch
            {
                // Errors other than I/O, such as lack of permission, fail at once without
                // retrying.
                return failed;
            }
        }
        return failed;
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
}
