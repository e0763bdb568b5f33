/*
 * Tests of crediting screen time per app and day, and of totals read back from settings.
 */
using IxleTro.Core;

namespace IxleTro.Tests;

public class ScreenTimeTests
{
    [Fact]
    public void CreditsThePreviousAppOnThePreviousTicksDayAndSurvivesARebuild()
    {
        const string game = @"C:\Games\Game.exe", browser = @"C:\Apps\Browser.exe";
        var day = new DateTime(2026, 12, 16, 23, 59, 59);
        // Passing null starts with no recorded days.
        var time = new ScreenTime(null);
        // The arguments are the previous tick, this tick, the previous app, the current app and
        // the elapsed time. The elapsed time goes to the previous app on the previous tick's day,
        // and the call returns false when there was no previous app.
        Assert.False(time.Record(default, day, null, game, TimeSpan.FromSeconds(5)));
        Assert.True(time.Record(day, day.AddSeconds(2), game, browser, TimeSpan.FromSeconds(2)));
        // This tick starts at 00:00:01 on the 17th, so the browser's 1 s lands on the next day.
        Assert.True(time.Record(day.AddSeconds(2), day.AddSeconds(3), browser, null, TimeSpan.FromSeconds(1)));
        Assert.False(time.Record(day.AddSeconds(3), day.AddSeconds(4), null, game, TimeSpan.FromSeconds(1)));
        Assert.True(time.Record(day.AddSeconds(4), day.AddSeconds(5), game, game, TimeSpan.FromMilliseconds(500)));

        // A JSON round trip of Days (date to path to milliseconds) checks that the totals rebuild
        // from saved settings.
        var rebuilt = new ScreenTime(System.Text.Json.JsonSerializer.Deserialize<Dictionary<DateOnly, Dictionary<string, long>>>(
            System.Text.Json.JsonSerializer.Serialize(time.Days)));
        var today = DateOnly.FromDateTime(day);
        // The lower-cased path finds the game's 2000 ms, and the browser has nothing on the 16th
        // because its only second was credited on the 17th.
        Assert.Equal(2000, rebuilt.Milliseconds(today, game.ToLowerInvariant()));
        Assert.Equal(0, rebuilt.Milliseconds(today, browser));
        Assert.Equal(1000, rebuilt.Milliseconds(today.AddDays(1), browser));
        Assert.Equal(500, rebuilt.Milliseconds(today.AddDays(1), game));
    }
}
