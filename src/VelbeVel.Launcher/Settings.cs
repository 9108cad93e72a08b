using VelbeVel.Core.Updates;

namespace VelbeVel.Launcher;

/// <summary>Launcher settings.</summary>
public sealed class Settings : IUsageStatsSettings
{
  public string Appearance { get; set; } = "System";
  public string Language { get; set; } = "auto";

  /// <summary>True once we have moved into the tray and say where the icon went.</summary>
  public bool TrayHintShown { get; set; }
  public bool KeepInTray { get; set; } = true;

  /// <summary>
  /// Fixed on; there is no setter, so it is never saved as off.
  /// </summary>
  public bool CheckForUpdates => true;
  public DateTime? LastUpdateCheck { get; set; }

  /// <summary>Usage and error reports. Off until the person has actually chosen; see
  /// <see cref="IUsageStatsSettings.PrivacyChoiceMade"/> for why that matters.</summary>
  public bool PrivacyChoiceMade { get; set; }
  public bool SendUsageStats { get; set; }
  public bool SendErrorReports { get; set; }

  /// <summary>Minutes used on this version - sent with the report, never alone.</summary>
  public int UsageMinutes { get; set; }

  /// <summary>Per-install id - random, minted only for people who keep sharing.</summary>
  public string? InstallId { get; set; }

  /// <summary>
  /// Any call counts as a choice, even with both switches off, so the person is not asked again.
  /// </summary>
  public void ApplyPrivacy(bool usage, bool errors)
  {
    PrivacyChoiceMade = true;
    SendUsageStats = usage;
    SendErrorReports = errors;
    // Usage off keeps the crash switch apart from usage; turning usage back on means minting a new id.
    if (!usage) { InstallId = null; UsageMinutes = 0; }
  }

  /// <summary>
  /// Null until a window size has been stored.
  /// </summary>
  public double? Width { get; set; }
  public double? Height { get; set; }
}
