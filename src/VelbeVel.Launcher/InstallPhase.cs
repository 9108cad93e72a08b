namespace VelbeVel.Launcher;

/// <summary>Which step of fetching VelbeVel the shell is currently showing.</summary>
public enum InstallPhase { Checking, Downloading, Installing }
