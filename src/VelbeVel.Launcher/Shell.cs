using System.Diagnostics;
using Microsoft.Win32;
using VelbeVel.Core.Windows;

namespace VelbeVel.Launcher;

/// <summary>What the launcher asks of the system around it.</summary>
public static class Shell
{
  const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

  /// <summary>Opens the page in the system's browser; a machine without one is not an error.</summary>
  public static void OpenUrl(string url)
  {
    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
    catch { }
  }

  public static bool IsInstalled => InnoSetup.IsInstalled;

  public static void LaunchUpdate(string setup) => InnoSetup.LaunchUpdate(setup);

  public static InstallerPrivacyChoice.Choice? TakeInstallerPrivacyChoice() =>
    InstallerPrivacyChoice.Take(AppInfo.Identity);

  /// <summary>The current user's Run entry; off Windows always false, as Installs.IsRunning.</summary>
  public static bool StartsWithWindows
  {
    get
    {
      if (!OperatingSystem.IsWindows()) return false;
      using var key = Registry.CurrentUser.OpenSubKey(RunKey);
      return key?.GetValue(AppInfo.Identity.Name) is not null;
    }
  }

  public static void SetStartWithWindows(bool on)
  {
    if (!OperatingSystem.IsWindows()) return;
    using var key = Registry.CurrentUser.CreateSubKey(RunKey);
    if (on) key.SetValue(AppInfo.Identity.Name, $"\"{Environment.ProcessPath}\"");
    else key.DeleteValue(AppInfo.Identity.Name, throwOnMissingValue: false);
  }
}
