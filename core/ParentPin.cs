/*
 * Keeps the parent PIN as a random salt and a slow salted PBKDF2 hash, never the PIN itself, with
 * the count of wrong tries. Five wrong tries in a row lock the gate for five minutes, and every
 * wrong try after that locks it again, until the right PIN clears the count. TryUnlock returns the
 * state to save with its message, so the count survives a restart.
 */
using System.Security.Cryptography;

namespace IxleTro.Core;

public sealed record ParentPin(byte[] Salt, byte[] Hash, int Failures = 0, DateTimeOffset? LockedUntil = null)
{
    private const int Iterations = 600_000;
    private const int FailuresBeforeLock = 5;
    private static readonly TimeSpan Wait = TimeSpan.FromMinutes(5);

    /// <summary>The stored salt and hash have their lengths and the count is not negative.</summary>
    public bool IsValid => Salt is { Length: 16 } && Hash is { Length: 32 } && Failures >= 0;

    /// <summary>Accepts 6 to 12 digits, the gate's own rule, else throws with a message for the gate.</summary>
    public static ParentPin Create(string pin)
    {
        if (pin.Length is < 6 or > 12 || !pin.All(char.IsAsciiDigit)) throw new ArgumentException("Use 6 to 12 digits for the PIN.");
        var salt = RandomNumberGenerator.GetBytes(16);
        return new ParentPin(salt, Derive(pin, salt));
    }

    /// <summary>The message is null when the PIN is right; a locked gate refuses even the right PIN.</summary>
    public (ParentPin Pin, string? Error) TryUnlock(string pin, DateTimeOffset now)
    {
        if (LockedUntil > now) return (this, $"Too many wrong PINs. Try again in {Minutes(LockedUntil.Value - now)}.");
        if (CryptographicOperations.FixedTimeEquals(Derive(pin, Salt), Hash)) return (this with { Failures = 0, LockedUntil = null }, null);
        var failures = Failures + 1;
        if (failures < FailuresBeforeLock) return (this with { Failures = failures }, "That PIN isn’t right.");
        return (this with { Failures = failures, LockedUntil = now + Wait }, $"That PIN isn’t right. Try again in {Minutes(Wait)}.");
    }

    private static string Minutes(TimeSpan wait)
    {
        var minutes = (int)Math.Ceiling(wait.TotalMinutes);
        return minutes == 1 ? "1 minute" : $"{minutes} minutes";
    }

    private static byte[] Derive(string pin, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, 32);
}
