/*
 * The rules a parent sets for one device: a bedtime and a school-hours schedule, the selected apps,
 * an optional daily limit per app and the website rules for Microsoft Edge. ActiveSchedules names
 * the enabled schedules that cover a moment; a schedule whose end comes before its start runs over
 * midnight, and its early-morning part belongs to the day it started.
 */
using System.IO;

namespace IxleTro.Core;

/// <summary>The combo index in the editor is this value, so the order stays Every day, Weekdays, Weekends.</summary>
public enum ScheduleDays { EveryDay, Weekdays, Weekends }

public sealed record Schedule(TimeOnly Start, TimeOnly End, ScheduleDays Days, bool Enabled)
{
    /// <summary>Start and end differ, and Days is one of the defined values.</summary>
    public bool IsValid => Start != End && Enum.IsDefined(Days);

    internal bool Covers(DateTime now)
    {
        var time = TimeOnly.FromDateTime(now);
        if (!Enabled) return false;
        if (Start < End) return time >= Start && time < End && On(now.DayOfWeek);
        // Overnight: after midnight the schedule still belongs to the previous day.
        return time >= Start && On(now.DayOfWeek) || time < End && On(now.AddDays(-1).DayOfWeek);
    }

    private bool On(DayOfWeek day) => Days switch
    {
        ScheduleDays.Weekdays => day is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
        ScheduleDays.Weekends => day is DayOfWeek.Saturday or DayOfWeek.Sunday,
        _ => true
    };
}

public sealed record FamilyRules(Schedule Bedtime, Schedule School, string[] Applications, int? DailyMinutes, string[]? Web)
{
    /// <summary>Both schedules off, no apps, no limit and no website rules.</summary>
    public static FamilyRules Default { get; } = new(
        new Schedule(new TimeOnly(21, 0), new TimeOnly(7, 0), ScheduleDays.EveryDay, false),
        new Schedule(new TimeOnly(8, 0), new TimeOnly(15, 0), ScheduleDays.Weekdays, false), [], null, null);

    public string[] ActiveSchedules(DateTime now) =>
        [.. new[] { (Name: "Bedtime", Schedule: Bedtime), (Name: "School hours", Schedule: School) }
            .Where(item => item.Schedule.Covers(now)).Select(item => item.Name)];

    /// <summary>
    /// Checks rules from a backup or the relay as LocalSettings.Load checks saved ones: both
    /// schedules valid, an app list with no blank path and a daily limit of 1 to 1440 minutes.
    /// </summary>
    internal static FamilyRules Checked(FamilyRules? rules) =>
        rules?.Bedtime is { IsValid: true } && rules.School is { IsValid: true } && rules.Applications is not null
        && !rules.Applications.Any(string.IsNullOrWhiteSpace) && rules.DailyMinutes is null or (>= 1 and <= 1440)
            ? rules : throw new InvalidDataException("The rules are damaged.");
}
