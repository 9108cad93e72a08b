/*
 * Holds the licence fields that LicenseFile signs and verifies, with the edition written by name,
 * and answers whether the licence has expired and which apps it covers.
 */
using System.Text.Json.Serialization;

namespace VelbeVel.Core.Licensing;

/// <summary>One system's commercial licence.</summary>
public sealed record LicenseInfo
{
    public string Id { get; init; } = "";
    public string Licensee { get; init; } = "";
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Edition Edition { get; init; } = Edition.Business;
    public int Seats { get; init; } = 1;
    public DateTime Issued { get; init; }
    /// <summary>null = lifetime licence.</summary>
    public DateTime? Expires { get; init; }
    /// <summary>Empty = covers every VelbeVel app.</summary>
    public IReadOnlyList<string> Apps { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Only dates are compared, so a licence stays valid through the whole of its expiry day.
    /// </summary>
    public bool IsExpired(DateTime today) => Expires is { } e && today.Date > e.Date;

    public bool Covers(string appName) => Apps == null || Apps.Count == 0
        || Apps.Contains(appName, StringComparer.OrdinalIgnoreCase);
}
