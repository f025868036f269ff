using System;
using System.IO;
using System.Security.Cryptography;

namespace ModbusDatalogger.Licensing;

/// <summary>
/// The vendor's license signing pair. The public half ships embedded in the
/// app, the private half stays with the vendor. Tampering with a key breaks
/// this product's signature.
/// </summary>
public static class LicenseSigningKey
{
    /// <summary>ECDSA P-256, X.509 SubjectPublicKeyInfo, PEM.</summary>
    public const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkPN1CND4Bgi6y2omt8b6TO3AFuGL
        ENnMsqQw98BxFor71Crh1oVl3EJ3VQhjmYvmWGn1mCPlgz4T2jMi30mTTg==
        -----END PUBLIC KEY-----
        """;

    /// <summary>A verify-only key.</summary>
    public static ECDsa CreateVerifier()
    {
        var key = ECDsa.Create();
        key.ImportFromPem(PublicKeyPem);
        return key;
    }

    /// <summary>Open the vendor's private signing key (PKCS#8 PEM) for generating keys.</summary>
    public static ECDsa LoadPrivateKey(string pemPath)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(pemPath));
        if (key.KeySize != 256) throw new CryptographicException("The signing key must be an ECDSA P-256 key.");
        return key;
    }

    /// <summary>True when the private key's public half matches the embedded one — i.e. keys it signs verify in this product.</summary>
    public static bool MatchesProduct(ECDsa privateKey)
    {
        using var verifier = CreateVerifier();
        return verifier.ExportSubjectPublicKeyInfo()
            .AsSpan().SequenceEqual(privateKey.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Fresh pair for a NEW product — never for this one, or its keys break.</summary>
    public static (string PrivatePkcs8Pem, string PublicPem) CreateNew()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }
}
