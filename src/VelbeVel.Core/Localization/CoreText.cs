/*
 * Holds the Core assembly's shared Localizer, built from its embedded catalogs under the
 * VelbeVel.Core.Lang. prefix.
 */
using System.Reflection;
using System.Text.Json;

namespace VelbeVel.Core.Localization;

public static class CoreText
{
    public static readonly Localizer Strings = new(typeof(CoreText).Assembly, "VelbeVel.Core.Lang.");
}
