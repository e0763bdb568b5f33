/*
 * Tests of sealing and opening rule backups.
 */
using System.Security.Cryptography;
using IxleTro.Core;

namespace IxleTro.Tests;

public class RuleBackupTests
{
    private const string Passphrase = "correct horse battery";
    /// <summary>
    /// The two applications sit on different drives so that the path filter in the first test can
    /// keep one and drop the other.
    /// </summary>
    private static readonly FamilyRules Rules = FamilyRules.Default with { Applications = [@"C:\Games\Game.exe", @"D:\Other\Tool.exe"], DailyMinutes = 90, Web = ["example.com"] };
    private static readonly FamilyRules Current = FamilyRules.Default with { Applications = [@"C:\Here\Mine.exe"] };

    [Fact]
    public void SealedRulesOpenLeavingOutAppsThisPcRefuses()
    {
        // Open takes the sealed bytes, the passphrase, the current rules and a per-path filter.
        // Accepting only C:\ drops D:\Other\Tool.exe, while DailyMinutes and Web come from the
        // backup.
        var opened = RuleBackup.Open(RuleBackup.Seal(Rules, Passphrase), Passphrase, Current, path => path.StartsWith(@"C:\"));
        Assert.Equal([@"C:\Games\Game.exe"], opened.Applications);
        Assert.Equal(90, opened.DailyMinutes);
        Assert.Equal(["example.com"], opened.Web!);
        // When the filter refuses every path, Applications falls back to the current rules' list,
        // not to an empty one.
        Assert.Equal(Current.Applications, RuleBackup.Open(RuleBackup.Seal(Rules, Passphrase), Passphrase, Current, _ => false).Applications);
    }

    [Fact]
    public void WrongPassphraseOrAChangedByteIsRefused()
    {
        var data = RuleBackup.Seal(Rules, Passphrase);
        // ThrowsAny also accepts exception types derived from CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => RuleBackup.Open(data, "another passphrase", Current, _ => true));
        // Flipping the lowest bit of the last byte must be detected on open, not decrypted into
        // changed rules.
        data[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => RuleBackup.Open(data, Passphrase, Current, _ => true));
    }

    [Fact]
    public void InvalidRulesInsideAValidFileAreRefused()
    {
        // Seal accepts DailyMinutes 0 here; only Open validates the contents and reports
        // InvalidDataException.
        var data = RuleBackup.Seal(Rules with { DailyMinutes = 0 }, Passphrase);
        Assert.Throws<InvalidDataException>(() => RuleBackup.Open(data, Passphrase, Current, _ => true));
    }
}
