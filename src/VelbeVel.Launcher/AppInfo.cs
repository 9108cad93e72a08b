/*
 * Gathers the launcher's fixed identity, accent colour, version, icon and shared update, usage and
 * error-report services. Usage and Errors are built from Updates, which relies on static
 * initializers running in textual order.
 */
using Avalonia.Controls;
using Avalonia.Media;
using VelbeVel.Core;
using VelbeVel.Core.Localization;
using VelbeVel.Core.Updates;
using VelbeVel.UI;

namespace VelbeVel.Launcher;

public static class AppInfo
{
  public static readonly AppIdentity Identity = new(
    Name: "VelbeVel",
    SiteUrl: "https://suite.example/velbevel",
    PagesUrl: "https://mirror.example/velbevel",
    GitHubRepo: null,
    SetupAssetPattern: @"^VelbeVel-Setup-[\d.]+\.exe$",
    EnvPrefix: "VELBEVEL",
    StatsUrl: SuiteSite);

  public static readonly Color Accent = Color.Parse("#2447F5");
  public static DockBranding Branding => new(Identity, Accent, Text.Strings["app.tagline"]);

  public const string SuiteSite = "https://suite.example";

  /// <summary>
  /// Falls back to 0.0.0 when the assembly has no version, so this never returns null.
  /// </summary>
  public static Version Version => typeof(AppInfo).Assembly.GetName().Version ?? new Version(0, 0, 0);

  /// <summary>
  /// Loaded on first read, then reused from _icon.
  /// </summary>
  public static WindowIcon Icon =>
    _icon ??= new WindowIcon(Avalonia.Platform.AssetLoader.Open(
      new Uri("avares://VelbeVel/Assets/app.ico")));
  static WindowIcon? _icon;

  public static readonly UpdateClient Updates = new(Identity, typeof(AppInfo).Assembly);
  public static readonly UsageStats Usage = new(Updates);
  public static readonly ErrorReports Errors = new(Updates);
}
