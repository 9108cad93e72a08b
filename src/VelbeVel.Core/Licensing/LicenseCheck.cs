/*
 * Wraps the outcome of a licence check and derives from it the edition to run as and a localized
 * description. Only a Valid status that carries licence details yields that licence's edition, and
 * every other status falls back to Free.
 */
using VelbeVel.Core.Localization;

namespace VelbeVel.Core.Licensing;

/// <summary>The result of checking this system — what edition it should run as, and why.</summary>
public sealed record LicenseCheck(LicenseStatus Status, LicenseInfo? Info, string? Path)
{
    public Edition Edition => Status == LicenseStatus.Valid && Info is not null ? Info.Edition : Edition.Free;

    /// <summary>
    /// Valid, Expired and OtherApp read Info through the null-forgiving operator, so those statuses
    /// must be built with non-null Info.
    /// </summary>
    public string Description => Status switch
    {
        LicenseStatus.Valid => CoreText.Strings.Format("license.business", Info!.Licensee),
        LicenseStatus.Expired => CoreText.Strings.Format("license.expired", Info!.Licensee, Info.Expires),
        LicenseStatus.Invalid => CoreText.Strings["license.invalid"],
        LicenseStatus.OtherApp => CoreText.Strings.Format("license.otherApp", Info!.Licensee),
        _ => CoreText.Strings["license.free"],
    };
}
