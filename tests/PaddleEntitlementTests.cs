/*
 * Tests of the offline licence token check.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using IxleTro.Core;

namespace IxleTro.Tests;

/// <summary>The key pairs are made inside the test alone; the product has no key here.</summary>
public class PaddleEntitlementTests
{
    /// <summary>
    /// A fixed clock keeps the expiry checks independent of the real date; the tokens below expire
    /// 30 days after it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 16, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds base64url(UTF-8 JSON payload) + "." + base64url(ECDSA SHA-256 signature over those
    /// exact payload bytes). The $$ raw string makes {{ }} the interpolation holes, so single
    /// braces stay literal JSON.
    /// </summary>
    private static string Token(ECDsa key, string device, DateTimeOffset expires)
    {
        var payload = Encoding.UTF8.GetBytes($$"""{"device":"{{device}}","expires":{{expires.ToUnixTimeSeconds()}}}""");
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(key.SignData(payload, HashAlgorithmName.SHA256));
    }

    [Fact]
    public void OnlyAnUnexpiredTokenSignedForThisDeviceIsActive()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The verifier receives the public key as base64 of its DER SubjectPublicKeyInfo, not as a
        // PEM.
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var token = Token(key, "device-1", Now.AddDays(30));
        Assert.True(PaddleEntitlement.IsActive(token, "device-1", publicKey, Now));
        // Every occurrence of the token's fourth character, which sits in the payload part, is
        // swapped for another letter, so the signature no longer matches the payload.
        Assert.False(PaddleEntitlement.IsActive(token.Replace(token[3], token[3] == 'A' ? 'B' : 'A'), "device-1", publicKey, Now));
        Assert.False(PaddleEntitlement.IsActive(token, "device-2", publicKey, Now));
        // Now + 31 days is past the 30-day expiry.
        Assert.False(PaddleEntitlement.IsActive(token, "device-1", publicKey, Now.AddDays(31)));
        Assert.False(PaddleEntitlement.IsActive(Token(other, "device-1", Now.AddDays(30)), "device-1", publicKey, Now));
        // An empty key, a null token and a string without the two-part shape must all return false
        // rather than throw.
        Assert.False(PaddleEntitlement.IsActive(token, "device-1", "", Now));
        Assert.False(PaddleEntitlement.IsActive(null, "device-1", publicKey, Now));
        Assert.False(PaddleEntitlement.IsActive("not a token", "device-1", publicKey, Now));
    }

    [Fact]
    public void AKeyOnAnotherCurveIsRefused()
    {
        // The P-384 key's own SPKI is passed, so the only thing wrong is the curve; the check is
        // expected to accept P-256 alone.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        Assert.False(PaddleEntitlement.IsActive(Token(key, "device-1", Now.AddDays(30)), "device-1", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), Now));
    }
}
