/*
 * Writes the website rules as Microsoft Edge's URLBlocklist policy: numbered string values under
 * the machine's policy key. Only values this app wrote are ever changed or removed; which ones those
 * are is kept in DeviceSettings.EdgeEntries, value name to rule. Writing the machine's policies
 * needs an administrator, so a standard user's refusal throws to the caller.
 */
using Microsoft.Win32;

namespace IxleTro.App;

internal static class EdgePolicy
{
    private const string BlocklistKey = @"Software\Policies\Microsoft\Edge\URLBlocklist";

    /// <summary>
    /// Calls saveOwned with the entries it now owns when they changed, and returns a text for the
    /// status line, empty when nothing needs saying.
    /// </summary>
    public static string Apply(DeviceSettings settings, Action<Dictionary<string, string>> saveOwned)
    {
        var rules = (settings.Rules.Web ?? []).Distinct(StringComparer.Ordinal).ToArray();
        var owned = settings.EdgeEntries ?? [];
        if (rules.Length == 0 && owned.Count == 0) return "";
        using var key = Registry.LocalMachine.CreateSubKey(BlocklistKey, writable: true);
        var kept = new Dictionary<string, string>();
        foreach (var (name, rule) in owned)
        {
            // A value that no longer holds what this app wrote belongs to someone else now.
            if (key.GetValue(name) as string != rule) continue;
            if (rules.Contains(rule) && !kept.ContainsValue(rule)) kept[name] = rule;
            else key.DeleteValue(name, throwOnMissingValue: false);
        }
        var number = 0;
        foreach (var rule in rules.Where(rule => !kept.ContainsValue(rule)))
        {
            do number++; while (key.GetValue(number.ToString()) is not null);
            key.SetValue(number.ToString(), rule, RegistryValueKind.String);
            kept[number.ToString()] = rule;
        }
        if (kept.Count == owned.Count && kept.All(entry => owned.GetValueOrDefault(entry.Key) == entry.Value)) return "";
        saveOwned(kept);
        return "Website rules apply after Microsoft Edge restarts.";
    }
}
