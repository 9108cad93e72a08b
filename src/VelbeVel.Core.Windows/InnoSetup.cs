using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace VelbeVel.Core.Windows;

/// <summary>
/// Inno Setup run path: the update runs silently (progress only, no clicks).
/// </summary>
public static class InnoSetup
{
    /// <summary>
    /// The uninstaller file next to the executable only exists after the setup program ran, so a
    /// copied or unpacked build reports false.
    /// </summary>
    public static bool IsInstalled => File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"));

    /// <summary>
    /// The update flag lets the installer script tell an update from a first install; shell
    /// execution lets the setup prompt for elevation.
    /// </summary>
    public static void LaunchUpdate(string setupPath) => Process.Start(new ProcessStartInfo(setupPath, "/SILENT /NOCANCEL /NORESTART /UPDATE=1") { UseShellExecute = true });
}

/// <summary>
/// Usage statistics and error reports are two separate CurrentUser DWORD values
/// left by the installer. Absent key == no choice recorded.
/// </summary>
public static class InstallerPrivacyChoice
{
    public readonly record struct Choice(bool UsageStats, bool ErrorReports);

    /// <summary>The HKCU key that holds the choice.</summary>
    public static string KeyPath(AppIdentity app) => $"Software\\{app.Name}\\Privacy";

    /// <summary>Claim the choice once and remove the privacy key afterwards.</summary>
    public static Choice? Take(AppIdentity app)
    {
        try
        {
            Choice choice;
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath(app)))
            {
                if (key is null) return null;
                choice = new Choice(IsOn(key.GetValue("UsageStats")), IsOn(key.GetValue("ErrorReports")));
            }
            // Deleting after reading makes the choice one-time; a failed delete still ends in null
            // via the catch, so nothing is applied twice.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(KeyPath(app), throwOnMissingSubKey: false);
            return choice;
        }
        catch { return null; }
    }

    public static void Write(AppIdentity app, Choice choice)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath(app));
        key.SetValue("UsageStats", choice.UsageStats ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
        key.SetValue("ErrorReports", choice.ErrorReports ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
    }

    /// <summary>
    /// DWORD written by Write reads back as int; a string value counts only when it is exactly "1",
    /// anything else is off.
    /// </summary>
    private static bool IsOn(object? value) => value switch
    {
        int dword => dword != 0,
        string text => text == "1",
        _ => false,
    };
}
