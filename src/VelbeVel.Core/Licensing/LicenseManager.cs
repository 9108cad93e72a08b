using VelbeVel.Core.Suite;

namespace VelbeVel.Core.Licensing;

/// <summary>
/// Decides which edition this system gets. One call — any studio, any tool — gets the shared answer.
/// Licences live in the per-user or the machine folder, whichever licence is valid.
/// </summary>
public sealed class LicenseManager
{
    readonly string _appName;
    readonly string _publicKeyPem;
    readonly Func<DateTime> _today;

    public LicenseManager(string appName, string? publicKeyPem = null, Func<DateTime>? today = null)
    {
        _appName = appName;
        _publicKeyPem = publicKeyPem ?? VelbeVel.Core.Licensing.LicenseKeys.PublicKeyPem;
        // The clock is injectable so expiry can be tested against a fixed date.
        _today = today ?? (() => DateTime.Today);
    }

    /// <summary>Where a licence may live, most local scope first.</summary>
    public static IEnumerable<string> Locations
    {
        get
        {
            yield return Path.Combine(SuitePaths.UserFolder, LicenseFile.FileName);
            // With a folder override set, only the user folder is searched and the machine licence
            // is ignored.
            if (SuitePaths.Override is null)
                yield return Path.Combine(SuitePaths.MachineFolder, LicenseFile.FileName);
        }
    }

    /// <summary>Check this system — first valid licence wins.</summary>
    public LicenseCheck Check()
    {
        LicenseCheck? found = null;
        // The first Valid licence returns at once; otherwise the first non-valid result is kept,
        // so the user folder's outcome wins over the machine folder's.
        foreach (var path in Locations)
        {
            if (!File.Exists(path)) continue;
            LicenseCheck check;
            // A file read failure is reported as Invalid instead of throwing.
            try { check = Evaluate(File.ReadAllText(path), path); }
            catch { check = new LicenseCheck(LicenseStatus.Invalid, null, path); }
            if (check.Status == LicenseStatus.Valid) return check;
            found ??= check;
        }
        // No file in any location gives None, with no Info and no path.
        return found ?? new LicenseCheck(LicenseStatus.None, null, null);
    }

    /// <summary>Evaluate licence text against this app.</summary>
    public LicenseCheck Evaluate(string text, string? path = null)
    {
        var info = LicenseFile.Verify(text, _publicKeyPem);
        if (info is null) return new(LicenseStatus.Invalid, null, path);
        // The app is checked before expiry, so a licence for another app reports OtherApp even
        // when it has also expired.
        if (!info.Covers(_appName)) return new(LicenseStatus.OtherApp, info, path);
        if (info.IsExpired(_today())) return new(LicenseStatus.Expired, info, path);
        return new(LicenseStatus.Valid, info, path);
    }

    /// <summary>Install a licence for this user (validating first). Returns the result; writes on success.</summary>
    public LicenseCheck Install(string text)
    {
        var path = Path.Combine(SuitePaths.UserFolder, LicenseFile.FileName);
        var check = Evaluate(text, path);
        // Expired licences are still written, so the file reports Expired rather than None;
        // Invalid and OtherApp text is never written.
        if (check.Status is LicenseStatus.Valid or LicenseStatus.Expired)
        {
            Directory.CreateDirectory(SuitePaths.UserFolder);
            File.WriteAllText(path, text);
        }
        return check;
    }
}
