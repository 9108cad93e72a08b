/*
 * Searches the per-user list and both machine-wide lists of uninstall entries for one named after
 * the app, and returns the executable in that entry's install folder.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace VelbeVel.Launcher;

/// <summary>Windows' own list of installed programs, as Inno Setup writes it.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsInstalls
{
  const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

  /// <summary>The executable of the app whose uninstall entry bears its name, or null.</summary>
  public static string? ExePath(string name)
  {
    // Current user first, then the 64-bit and 32-bit machine views; the first file that exists
    // wins.
    foreach (var (hive, view) in new[] { (RegistryHive.CurrentUser, RegistryView.Default),
      (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32) })
    {
      // A view that cannot be opened or read is skipped rather than failing the search.
      try
      {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var list = root.OpenSubKey(Uninstall);
        if (list is null) continue;
        foreach (var id in list.GetSubKeyNames().Where(k => k.EndsWith("_is1", StringComparison.OrdinalIgnoreCase)))
        {
          using var entry = list.OpenSubKey(id);
          // The display name need only begin with the name, case aside, so a name followed by a
          // version still matches.
          if (entry?.GetValue("DisplayName") is not string display
            || !display.StartsWith(name, StringComparison.OrdinalIgnoreCase)
            || entry.GetValue("InstallLocation") is not string folder) continue;
          var exe = Path.Combine(folder, name + ".exe");
          if (File.Exists(exe)) return exe;
        }
      }
      catch { }
    }
    return null;
  }
}
