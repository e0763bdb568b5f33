/*
 * Works on this device alone. Review looks for warning signs in a message from a small table of
 * categories, each with its phrases, matched ignoring case on whole words, and returns the one that
 * comes first in the text. Answer gives the facts a question asks about, computed from the rules:
 * the schedules and whether each is active, the daily limit and today's minutes; all of them when
 * the question names none.
 */
using System.Text.RegularExpressions;

namespace IxleTro.Core;

public sealed record SafetyFinding(string Category, string Advice);

public static class SafetyCoach
{
    private static readonly (SafetyFinding Finding, Regex Pattern)[] Signs =
    [
        (new("Personal details", "Don’t share your address, school, phone number, passwords or photos with people you don’t know offline."),
            Words("your address", "where do you live", "what school", "which school", "phone number", "your password", "send a pic", "send a photo", "send me a photo", "are you home alone")),
        (new("Meeting up", "Never agree to meet someone you only know online. Tell a trusted adult about the invitation."),
            Words("meet up", "meet me", "let's meet", "come over", "pick you up", "meet in person")),
        (new("Secrets", "A safe friend doesn’t ask you to keep secrets from your family. Tell a trusted adult."),
            Words("keep it secret", "keep this secret", "our secret", "our little secret", "don't tell", "between us", "delete this message")),
        (new("Bullying", "You don’t deserve this. Don’t reply, keep the message and show it to a trusted adult."),
            Words("nobody likes you", "everyone hates you", "you're ugly", "you're stupid", "loser", "kill yourself", "go away forever")),
        (new("Money or gift scam", "Don’t send money, gift cards or codes, and don’t click prize links. Ask a trusted adult first."),
            Words("gift card", "free robux", "free v-bucks", "send money", "you won", "claim your prize", "bank details", "credit card", "verification code"))
    ];

    /// <summary>The finding for the first warning sign in the text, or null when there is none.</summary>
    public static SafetyFinding? Review(string text) => Signs
        .Select(sign => (sign.Finding, Match: sign.Pattern.Match(text)))
        .Where(found => found.Match.Success).OrderBy(found => found.Match.Index).Select(found => found.Finding).FirstOrDefault();

    public static string Answer(string question, FamilyRules rules, long minutes, DateTime now)
    {
        var active = rules.ActiveSchedules(now);
        string Describe(string name, Schedule schedule) => !schedule.Enabled ? $"{name} is off." :
            $"{name} runs {(schedule.Days == ScheduleDays.Weekdays ? "on weekdays" : schedule.Days == ScheduleDays.Weekends ? "on weekends" : "every day")} from {schedule.Start:HH\\:mm} to {schedule.End:HH\\:mm} and is {(active.Contains(name) ? "active" : "not active")} now.";
        (Regex Topic, string Fact)[] facts =
        [
            (Words("bedtime", "bed", "sleep", "night", "schedule", "schedules"), Describe("Bedtime", rules.Bedtime)),
            (Words("school", "class", "schedule", "schedules"), Describe("School hours", rules.School)),
            (Words("limit", "limits", "daily", "allowed", "how long"), rules.DailyMinutes is { } limit ? $"Each selected app may be used for {limit} minutes a day." : "There is no daily limit."),
            (Words("usage", "used", "today", "screen time", "minutes"), $"Selected apps were used for {minutes} minutes today.")
        ];
        var asked = facts.Where(fact => fact.Topic.IsMatch(question)).Select(fact => fact.Fact).ToArray();
        return string.Join("\n", asked.Length == 0 ? facts.Select(fact => fact.Fact) : asked);
    }

    /// <summary>Any of the phrases as whole words; spaces match any white space and an apostrophe may be straight, curly or left out.</summary>
    private static Regex Words(params string[] phrases) => new(
        @"\b(?:" + string.Join("|", phrases.Select(phrase => Regex.Escape(phrase).Replace(@"\ ", @"\s+").Replace("'", "['’]?"))) + @")\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
