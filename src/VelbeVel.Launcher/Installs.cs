using System.Diagnostics;
using System.IO;
using VelbeVel.Core;
using VelbeVel.Core.Suite;
using VelbeVel.Core.Updates;

namespace VelbeVel.Launcher;

/// <summary>One installed Suite app and the path of its executable.</summary>
public sealed record InstalledApp(string Name, Version Version, string ExePath);

public sealed class AppRunningException : Exception
{
  public AppRunningException(string app) : base(Text.F("install.running", app)) { }
}

public static class Installs
{
  /// <summary>What this machine has, matched by display name - that is all the registration
  /// promises and all the catalogue has.</summary>
  public static Dictionary<string, InstalledApp> Find(IEnumerable<CatalogApp> catalog)
  {
    var registered = new SuiteRegistry().Installed();
    var found = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);
    foreach (var app in catalog)
    {
      var path = registered.FirstOrDefault(a =>
        string.Equals(a.Name, app.Name, StringComparison.OrdinalIgnoreCase))?.ExePath;
      // The registry entry is distrusted if its file is gone; on Windows the system install list
      // is tried next.
      if (OperatingSystem.IsWindows() && (path == null || !File.Exists(path)))
        path = WindowsInstalls.ExePath(app.Name);
      if (path != null && File.Exists(path))
        found[app.Slug] = new InstalledApp(app.Name, ExeVersion(path), path);
    }
    return found;
  }

  public static Version ExeVersion(string exe)
  {
    try
    {
      // Only the first three file version parts are kept; an unreadable file reads as 0.0.0.
      var info = FileVersionInfo.GetVersionInfo(exe);
      return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
    }
    catch { return new Version(0, 0, 0); }
  }

  public static bool IsRunning(CatalogApp app)
  {
    // Off Windows no mutex is checked, so apps always look closed.
    if (!OperatingSystem.IsWindows()) return false;
    if (!Mutex.TryOpenExisting(app.RunningMutex, out var mutex)) return false;
    mutex.Dispose();
    return true;
  }

  public static void Launch(InstalledApp app, params string[] args)
  {
    var start = new ProcessStartInfo(app.ExePath) { UseShellExecute = false,
      WorkingDirectory = Path.GetDirectoryName(app.ExePath)! };
    foreach (var arg in args) start.ArgumentList.Add(arg);
    Process.Start(start)?.Dispose();
  }

  /// <summary>Only what this line knows how to do: DockPDF 0.1.1 added <c>--exit</c>, and
  /// every older one has to be given the job the setup used to do for it instead.</summary>
  public static async Task<bool> AskToExitAsync(CatalogApp app, InstalledApp installed,
    CancellationToken ct)
  {
    if (!IsRunning(app)) return true;
    // Only DockPDF 0.1.1 or later understands --exit; anything else running is reported as not
    // closable.
    if (app.Slug != "dockpdf" || installed.Version < new Version(0, 1, 1)) return false;
    Launch(installed, "--exit");
    // Polls every 250 ms up to 40 times, about 10 seconds, before giving up.
    for (int i = 0; i < 40 && IsRunning(app); i++) await Task.Delay(250, ct);
    return !IsRunning(app);
  }

  /// <summary>Downloads the setup of the latest version and runs it; a running app is asked
  /// to exit first.</summary>
  public static async Task<Version?> InstallAsync(CatalogApp app, InstalledApp? installed,
    IProgress<(InstallPhase, double)> progress, CancellationToken ct,
    UpdateInfo? known = null)
  {
    progress.Report((InstallPhase.Checking, 0));
    // CheckUpdatesAsync already found the update when it asked; asking again only made a second
    // download fail nowhere instead of somewhere it could say.
    var update = known
      ?? await app.Updates.CheckAsync(installed?.Version ?? new Version(0, 0, 0), ct);
    // Null means no newer version, and nothing is downloaded.
    if (update == null) return null;

    // Closing happens before the download, so a refused exit costs no bandwidth.
    if (installed != null && await AskToExitAsync(app, installed, ct) == false)
      throw new AppRunningException(app.Name);

    var setup = await app.Updates.DownloadSetupAsync(update,
      new Progress<double>(p => progress.Report((InstallPhase.Downloading, p))), ct);
    try
    {
      // Checked again after the download, since the app may have been reopened meanwhile.
      if (installed != null && IsRunning(app)) throw new AppRunningException(app.Name);

      progress.Report((InstallPhase.Installing, 0));
      await RunSetupAsync(setup, ct);
    }
    finally { try { File.Delete(setup); } catch { } }
    return update.Version;
  }

  static async Task RunSetupAsync(string setup, CancellationToken ct)
  {
    if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
    // Inno Setup silent switches: no UI, no message boxes, no reboot.
    var start = new ProcessStartInfo(setup,
      "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-") { UseShellExecute = false };
    using var process = Process.Start(start) ?? throw new InvalidOperationException(
      Text.T("install.notStarted"));
    await process.WaitForExitAsync(ct);
    // Any non-zero exit code is reported as a failed install carrying that code.
    if (process.ExitCode != 0)
      throw new InvalidOperationException(Text.F("install.failed", process.ExitCode));
  }
}
