/*
 * Tests of the schedules behind ActiveSchedules and of Schedule.IsValid.
 */
using IxleTro.Core;

namespace IxleTro.Tests;

public class RulesTests
{
    /// <summary>
    /// Arguments are start, end, days and enabled. Bedtime crosses midnight (21:00 to 07:00), while
    /// School stays within one day.
    /// </summary>
    private static readonly Schedule Bedtime = new(new(21, 0), new(7, 0), ScheduleDays.Weekdays, true);
    private static readonly Schedule School = new(new(8, 0), new(15, 0), ScheduleDays.Weekdays, true);

    [Fact]
    public void OvernightScheduleBelongsToTheDayItStarted()
    {
        var rules = FamilyRules.Default with { Bedtime = Bedtime };
        // 2026-12-18 is a Friday. Saturday 06:00 still counts because that run began on Friday.
        // Saturday 23:00 does not count, since Saturday is not a weekday, and neither does Monday
        // 06:00, whose run began on Sunday.
        Assert.Equal(["Bedtime"], rules.ActiveSchedules(new DateTime(2026, 12, 18, 23, 0, 0))); // Friday
        Assert.Equal(["Bedtime"], rules.ActiveSchedules(new DateTime(2026, 12, 19, 6, 0, 0))); // Saturday morning
        Assert.Empty(rules.ActiveSchedules(new DateTime(2026, 12, 19, 23, 0, 0))); // Saturday night
        Assert.Empty(rules.ActiveSchedules(new DateTime(2026, 12, 21, 6, 0, 0))); // Monday morning
    }

    [Fact]
    public void SameDayScheduleCoversWeekdaysOnlyAndDisabledNever()
    {
        var rules = FamilyRules.Default with { School = School };
        // The end time is exclusive: 14:59 is inside and 15:00 is outside.
        Assert.Equal(["School hours"], rules.ActiveSchedules(new DateTime(2026, 12, 18, 14, 59, 0)));
        Assert.Empty(rules.ActiveSchedules(new DateTime(2026, 12, 18, 15, 0, 0)));
        Assert.Empty(rules.ActiveSchedules(new DateTime(2026, 12, 19, 10, 0, 0)));
        // An otherwise matching Friday 10:00 gives nothing once Enabled is false.
        Assert.Empty((rules with { School = School with { Enabled = false } }).ActiveSchedules(new DateTime(2026, 12, 18, 10, 0, 0)));
    }

    [Fact]
    public void IsValidRefusesEqualTimesAndUnknownDays()
    {
        Assert.True(School.IsValid);
        Assert.False((School with { End = School.Start }).IsValid);
        // A start equal to the end, and the raw flag value 3, are each expected to make IsValid
        // false.
        Assert.False((School with { Days = (ScheduleDays)3 }).IsValid);
    }
}
