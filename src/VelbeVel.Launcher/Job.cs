namespace VelbeVel.Launcher;

/// <summary>One run of Checking -> Downloading -> Installing, held on the app rather than
/// on the window: closing the window (X does that even with KeepInTray on) must not leave a
/// setup silently running over an app the user thinks they closed - or a second run start.</summary>
public sealed record Job(InstallPhase Phase, double Value, string? Error = null)
{
  /// <summary>
  /// A job with an error has stopped; one without is still in progress.
  /// </summary>
  public bool Running => Error == null;
}
