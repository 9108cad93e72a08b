namespace VelbeVel.Core.Updates;

/// <summary>
/// Minimal shared shape for app settings that expose update and optional usage-statistics choices.
/// </summary>
public interface IUsageStatsSettings
{
    bool CheckForUpdates { get; }
    bool PrivacyChoiceMade { get; }
    bool SendUsageStats { get; }
    bool SendErrorReports { get; }
    /// <summary>
    /// InstallId and UsageMinutes are settable, so implementers must persist changes written back
    /// through this interface.
    /// </summary>
    string? InstallId { get; set; }
    int UsageMinutes { get; set; }
}
