namespace VelbeVel.Launcher;

/// <summary>How the launcher was started. A plain start is automatic: the window asks the
/// privacy question the first time, refreshes the catalogue and checks for updates.</summary>
public sealed record StartOptions(bool Automatic = true);
