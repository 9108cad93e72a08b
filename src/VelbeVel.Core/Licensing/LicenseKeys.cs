namespace VelbeVel.Core.Licensing;

/// <summary>The vendor public key that ships with every VelbeVel app. The matching private key stays with the vendor.</summary>
public static class LicenseKeys
{
    /// <summary>
    /// Used when LicenseManager gets no key; every licence must be signed by the matching private
    /// key.
    /// </summary>
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAENJ/ASAYfXsxCHFyTyYfvHofIJr1s
JD1TYxgbITKlEINJxq9Cu00wdb3BZ8Ro/eDsoSBIqUg/59+10msoWyxS/g==
-----END PUBLIC KEY-----
""";
}
