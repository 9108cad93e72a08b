/*
 * Exposes the UI assembly's localized strings, found under one resource prefix.
 */
using VelbeVel.Core.Localization;

namespace VelbeVel.UI;

public static class UiText
{
    public static readonly Localizer Strings = new(typeof(UiText).Assembly, "VelbeVel.UI.Lang.");
}
