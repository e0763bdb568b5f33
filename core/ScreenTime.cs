/*
 * Screen-time totals in milliseconds per day and app path. Each monitor tick credits the time since
 * the previous tick to the app that was in front then, on the day of that tick. Paths are matched
 * ignoring case, as Windows paths are, also after the totals are read back from saved settings.
 */
namespace IxleTro.Core;

public sealed class ScreenTime(Dictionary<DateOnly, Dictionary<string, long>>? usage)
{
    /// <summary>The totals that MainWindow saves as DeviceSettings.Usage.</summary>
    public Dictionary<DateOnly, Dictionary<string, long>> Days { get; } = (usage ?? []).ToDictionary(
        day => day.Key, day => new Dictionary<string, long>(day.Value, StringComparer.OrdinalIgnoreCase));

    /// <summary>Says whether any total changed: nothing is credited when no app was in front.</summary>
    public bool Record(DateTime previousSample, DateTime now, string? previousApp, string? currentApp, TimeSpan elapsed)
    {
        var milliseconds = (long)elapsed.TotalMilliseconds;
        if (previousApp is null || milliseconds <= 0) return false;
        var day = DateOnly.FromDateTime(previousSample);
        if (!Days.TryGetValue(day, out var apps)) Days[day] = apps = new(StringComparer.OrdinalIgnoreCase);
        apps[previousApp] = apps.GetValueOrDefault(previousApp) + milliseconds;
        return true;
    }

    public long Milliseconds(DateOnly day, string path) => Days.TryGetValue(day, out var apps) ? apps.GetValueOrDefault(path) : 0;
}
