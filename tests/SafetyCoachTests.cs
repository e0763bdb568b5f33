/*
 * Tests of the message safety check, the rules assistant and the local model.
 */
using IxleTro.Core;

namespace IxleTro.Tests;

public class SafetyCoachTests
{
    /// <summary>
    /// Review returns a finding with a Category, or null. The cases show that matching ignores case
    /// and handles the curly apostrophe, and that text hitting both Secrets and Meeting up reports
    /// Secrets.
    /// </summary>
    [Theory]
    [InlineData("hey what school do you go to?", "Personal details")]
    [InlineData("Let’s MEET UP after class", "Meeting up")]
    [InlineData("this is our secret, dont tell your mom", "Secrets")]
    [InlineData("nobody likes you", "Bullying")]
    [InlineData("Send me a gift card and you get free robux", "Money or gift scam")]
    [InlineData("keep it secret and meet me tomorrow", "Secrets")]
    public void ReviewFindsTheFirstWarningSign(string text, string category) => Assert.Equal(category, SafetyCoach.Review(text)?.Category);

    /// <summary>
    /// "meeting upstairs" holds "meet" and "up" only inside longer words, so no phrase match is
    /// expected.
    /// </summary>
    [Fact]
    public void ReviewMatchesWholeWordsOnly() => Assert.Null(SafetyCoach.Review("The meeting upstairs starts at four"));

    [Fact]
    public void AnswerGivesTheFactsTheQuestionAsksFor()
    {
        // 22:00 falls inside the 21:00–07:00 bedtime, so the reply says it is active now.
        var rules = FamilyRules.Default with { Bedtime = new(new(21, 0), new(7, 0), ScheduleDays.EveryDay, true), DailyMinutes = 60 };
        var night = new DateTime(2026, 12, 16, 22, 0, 0);
        Assert.Equal("Bedtime runs every day from 21:00 to 07:00 and is active now.", SafetyCoach.Answer("When is bedtime?", rules, 12, night));
        Assert.Equal("Each selected app may be used for 60 minutes a day.", SafetyCoach.Answer("What is my limit?", rules, 12, night));
        // A question that names no topic gets a four-line general reply.
        Assert.Equal(4, SafetyCoach.Answer("Hello", rules, 12, night).Split('\n').Length);
    }

    /// <summary>
    /// Accepted names are an optional single namespace segment and an optional :tag; an empty name,
    /// spaces and a second slash are refused.
    /// </summary>
    [Theory]
    [InlineData("llama3.2", true)]
    [InlineData("library/qwen2.5:0.5b-instruct", true)]
    [InlineData("", false)]
    [InlineData("llama3 --verbose", false)]
    [InlineData("a/b/c", false)]
    public void IsValidAcceptsOllamaModelNames(string name, bool valid) => Assert.Equal(valid, LocalModel.IsValid(name));

    /// <summary>Runs against the Ollama stand-in that the README's test command starts on loopback.</summary>
    [Fact]
    public async Task ExplainReturnsTheLocalModelsReply()
    {
        // The assertion only needs the reply to contain the text that was sent.
        var reply = await LocalModel.Explain("llama3.2", "There is no daily limit.");
        Assert.Contains("There is no daily limit.", reply);
    }
}
