using Avalonia.Media;
using VelbeVel.Core;

namespace VelbeVel.UI;

/// <summary>Shell presentation identity.</summary>
public sealed record DockBranding(AppIdentity App, Color Accent, string Tagline);
