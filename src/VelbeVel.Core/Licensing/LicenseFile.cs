/*
 * Signs and verifies licence files. The licence is serialized to camel-case JSON and signed with
 * ECDSA over SHA-256. The payload and signature are then base64-wrapped in an envelope tagged
 * format 1. Verify reverses this with the public key and checks the signature against the exact
 * payload bytes before parsing them, so any edit to the payload is rejected. CreateKeyPair makes
 * the P-256 PEM pair these use, and NewId makes licence identifiers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelbeVel.Core.Licensing;

/// <summary>
/// Offline-verifiable, tamper-evident licence file.
/// </summary>
public static class LicenseFile
{
    public const string FileName = "velbevel.license";
    /// <summary>
    /// Signing and verifying share these options, so both agree on property names, and nulls such
    /// as a lifetime Expires are left out of the payload.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    sealed record Envelope(int Format, string Payload, string Signature);

    /// <summary>Sign a licence with the private key.</summary>
    public static string Sign(LicenseInfo info, string privateKeyPem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        var payload = JsonSerializer.SerializeToUtf8Bytes(info, Json);
        var sig = key.SignData(payload, HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new Envelope(1, Convert.ToBase64String(payload),
            Convert.ToBase64String(sig)), new JsonSerializerOptions(Json) { WriteIndented = true });
    }

    /// <summary>Verify a licence file. Returns the licence or null — never throws.</summary>
    public static LicenseInfo? Verify(string text, string publicKeyPem)
    {
        try
        {
            var env = JsonSerializer.Deserialize<Envelope>(text, Json);
            if (env is null || env.Format != 1) return null;
            var payload = Convert.FromBase64String(env.Payload);
            var sig = Convert.FromBase64String(env.Signature);
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            if (!key.VerifyData(payload, sig, HashAlgorithmName.SHA256)) return null;
            var info = JsonSerializer.Deserialize<LicenseInfo>(payload, Json);
            // A correctly signed licence with an empty Id or Licensee is still rejected.
            return info is { Id.Length: > 0, Licensee.Length: > 0 } ? info : null;
        }
        catch { return null; }
    }

    /// <summary>A fresh key pair for licence issuing — private stays with the vendor.</summary>
    public static (string privatePem, string publicPem) CreateKeyPair()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>A random licence ID: DS-XXXX-XXXX-XXXX.</summary>
    public static string NewId()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var bytes = RandomNumberGenerator.GetBytes(12);
        var sb = new StringBuilder("DS");
        for (int i = 0; i < 12; i++)
        {
            if (i % 4 == 0) sb.Append('-');
            // Each random byte is taken modulo the 32-character alphabet, for example byte 200
            // gives 200 % 32 = 8, the letter J. Since 256 is a multiple of 32, every character is
            // equally likely.
            sb.Append(chars[bytes[i] % chars.Length]);
        }
        return sb.ToString();
    }
}
