namespace VelbeVel.Core.Licensing;

/// <summary>The outcome of checking a licence.</summary>
public enum LicenseStatus
{
    /// <summary>
    /// None means no licence file was found; zero is the default.
    /// </summary>
    None = 0,
    Valid = 1,
    Invalid = 2,
    Expired = 3,
    OtherApp = 4,
}
