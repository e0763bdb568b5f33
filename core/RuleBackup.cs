/*
 * Seals rules into an encrypted backup file and opens one again. The file is a header ("HZFB", a
 * format version and a random salt) followed by the rules as JSON, encrypted and authenticated with
 * AES-GCM under a key derived from the passphrase by PBKDF2; the header is authenticated too. The
 * AES-GCM helpers also seal what FamilyLink sends through the relay.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace IxleTro.Core;

public static class RuleBackup
{
    private static readonly byte[] Magic = "HZFB"u8.ToArray();
    private const byte Version = 1;
    private const int SaltLength = 16;
    private const int HeaderLength = 4 + 1 + SaltLength;
    private const int NonceLength = 12;
    private const int TagLength = 16;

    public static byte[] Seal(FamilyRules rules, string passphrase)
    {
        var header = new byte[HeaderLength];
        Magic.CopyTo(header, 0);
        header[Magic.Length] = Version;
        RandomNumberGenerator.Fill(header.AsSpan(Magic.Length + 1));
        return [.. header, .. Encrypt(Key(passphrase, header[(Magic.Length + 1)..]), JsonSerializer.SerializeToUtf8Bytes(rules), header)];
    }

    /// <summary>
    /// A wrong passphrase or damaged file throws CryptographicException, InvalidDataException or
    /// JsonException. Apps that isSelectable refuses on this PC are left out; where it accepts none,
    /// the current apps stay.
    /// </summary>
    public static FamilyRules Open(byte[] data, string passphrase, FamilyRules current, Func<string, bool> isSelectable)
    {
        if (data.Length < HeaderLength || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException("This isn’t a rules backup.");
        if (data[Magic.Length] != Version) throw new InvalidDataException("This backup has an unknown format version.");
        var header = data[..HeaderLength];
        var rules = FamilyRules.Checked(JsonSerializer.Deserialize<FamilyRules>(Decrypt(Key(passphrase, header[(Magic.Length + 1)..]), data.AsSpan(HeaderLength), header)));
        var applications = rules.Applications.Where(isSelectable).ToArray();
        return rules with { Applications = applications.Length == 0 ? current.Applications : applications };
    }

    /// <summary>Returns the random nonce, the tag and the ciphertext in one array.</summary>
    internal static byte[] Encrypt(byte[] key, byte[] plaintext, byte[] associated)
    {
        var output = new byte[NonceLength + TagLength + plaintext.Length];
        RandomNumberGenerator.Fill(output.AsSpan(0, NonceLength));
        using var aes = new AesGcm(key, TagLength);
        aes.Encrypt(output.AsSpan(0, NonceLength), plaintext, output.AsSpan(NonceLength + TagLength), output.AsSpan(NonceLength, TagLength), associated);
        return output;
    }

    internal static byte[] Decrypt(byte[] key, ReadOnlySpan<byte> data, byte[] associated)
    {
        if (data.Length < NonceLength + TagLength) throw new InvalidDataException("The sealed data is too short.");
        var plaintext = new byte[data.Length - NonceLength - TagLength];
        using var aes = new AesGcm(key, TagLength);
        aes.Decrypt(data[..NonceLength], data[(NonceLength + TagLength)..], data.Slice(NonceLength, TagLength), plaintext, associated);
        return plaintext;
    }

    private static byte[] Key(string passphrase, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, 600_000, HashAlgorithmName.SHA256, 32);
}
