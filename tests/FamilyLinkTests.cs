/*
 * Tests of family sync through the relay stand-in, and of invitations.
 */
using IxleTro.Core;

namespace IxleTro.Tests;

/// <summary>Runs against the relay stand-in that the README's test command starts on loopback.</summary>
public class FamilyLinkTests
{
    /// <summary>
    /// The relay address comes from IXLETRO_RELAY when it is set, otherwise a loopback https
    /// address; Create refuses plain http (see the last test), so any override must also be https.
    /// </summary>
    private static readonly string Relay = Environment.GetEnvironmentVariable("IXLETRO_RELAY") ?? "https://localhost:5443/";

    [Fact]
    public async Task ParentAndChildSyncRulesAndStatusThroughTheRelay()
    {
        // The parent creates the link and the child joins from the parent's invitation string; the
        // test expects both to share one Id, with only the parent marked IsParent.
        var parent = FamilyLink.Create(Relay);
        await parent.Register();
        var child = FamilyLink.Join(parent.Invite());
        await child.Register();
        Assert.Equal(parent.Id, child.Id);
        Assert.False(child.IsParent);

        // The parent publishes at revision 10. The child's Receive is expected to keep its own
        // Applications list while taking the other fields, such as DailyMinutes 45.
        var published = FamilyRules.Default with { Applications = [@"C:\Parent\Game.exe"], DailyMinutes = 45 };
        await parent.Publish(published, 10);
        var childRules = FamilyRules.Default with { Applications = [@"C:\Child\Game.exe"] };
        var (received, rules) = await child.Receive(childRules);
        Assert.Equal(10, received.Revision);
        Assert.Equal(45, rules!.DailyMinutes);
        Assert.Equal(childRules.Applications, rules.Applications);
        await received.Acknowledge();
        // Once the child acknowledges, receiving again returns no rules, so revision 10 counts as
        // delivered.
        Assert.Null((await received.Receive(childRules)).Rules);

        // Three statuses are sent. The expected report has "second" in place of "first", while the
        // safety status stays, and the lines are joined with a newline.
        await received.SendStatus("first", "device");
        await received.SendStatus("Safety alert · Secrets", "safety");
        await received.SendStatus("second", "device");
        var (parentAfter, none) = await parent.Receive(FamilyRules.Default);
        Assert.Null(none);
        Assert.Equal("Safety alert · Secrets\nsecond", parentAfter.ChildReport);
        await parentAfter.Acknowledge();
        // Acknowledging on the parent side empties the child report.
        Assert.Equal("", (await parentAfter.Receive(FamilyRules.Default)).Link.ChildReport);

        // A second join from a fresh invitation of the same parent, and a second publish at the
        // same revision 10, are both expected to fail with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => FamilyLink.Join(parent.Invite()).Register());
        await Assert.ThrowsAsync<HttpRequestException>(() => parent.Publish(published, 10));
    }

    [Fact]
    public void DamagedInvitationsAndPlainHttpAreRefused()
    {
        var invitation = FamilyLink.Create(Relay).Invite();
        // Cutting two characters off the end, or replacing '#' with '/', must give
        // FormatException, so the '#' separator is part of the invitation format.
        Assert.Throws<FormatException>(() => FamilyLink.Join(invitation[..^2]));
        Assert.Throws<FormatException>(() => FamilyLink.Join(invitation.Replace('#', '/')));
        Assert.Throws<ArgumentException>(() => FamilyLink.Create("http://localhost:5443/"));
    }
}
