/*
 * Looks up the launcher's localized strings: T returns one by key, F formats one with arguments.
 */
using VelbeVel.Core.Localization;

namespace VelbeVel.Launcher;

public static class Text
{
  public static readonly Localizer Strings =
    new(typeof(Text).Assembly, "VelbeVel.Launcher.Lang.");

  public static string T(string key) => Strings[key];
  public static string F(string key, params object[] args) => Strings.Format(key, args);
}
