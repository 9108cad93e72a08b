namespace VelbeVel.Core.Updates;

/// <summary>What the release feed says is the latest build for this platform, if it is newer.</summary>
public sealed record UpdateInfo(Version Version, string PageUrl, string Notes,
                                string? SetupUrl, string? SetupName, long SetupSize,
                                string? SetupSha256 = null);
