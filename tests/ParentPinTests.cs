/*
 * Tests of creating and unlocking the parent PIN, its lockout and its stored state.
 */
using IxleTro.Core;

namespace IxleTro.Tests;

public class ParentPinTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 16, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void CreatedPinUnlocksAndAWrongOneIsCounted()
    {
        var pin = ParentPin.Create("123456");
        Assert.True(pin.IsValid);
        // TryUnlock returns a new pin state plus an error message, or null on success, instead of
        // changing the pin in place, so callers must keep the returned Pin.
        var (wrong, message) = pin.TryUnlock("654321", Now);
        Assert.NotNull(message);
        Assert.Equal(1, wrong.Failures);
        var (right, none) = wrong.TryUnlock("123456", Now);
        Assert.Null(none);
        // A correct PIN resets the failure count from 1 to 0.
        Assert.Equal(0, right.Failures);
    }

    [Fact]
    public void RepeatedFailuresLockEvenTheRightPinUntilTheWaitHasPassed()
    {
        var pin = ParentPin.Create("24682468");
        // Five wrong tries at the same instant; at +1 minute the right PIN is still refused with 4
        // minutes left, which implies a 5-minute wait from the last failure. At +5 minutes it
        // unlocks.
        for (var i = 0; i < 5; i++) pin = pin.TryUnlock("00000000", Now).Pin;
        var (locked, message) = pin.TryUnlock("24682468", Now.AddMinutes(1));
        Assert.Equal("Too many wrong PINs. Try again in 4 minutes.", message);
        Assert.Null(locked.TryUnlock("24682468", Now.AddMinutes(5)).Error);
    }

    /// <summary>
    /// Five digits, a letter, and six Arabic-Indic digits are each refused, so only ASCII 0–9
    /// strings of 6 to 12 characters are accepted.
    /// </summary>
    [Theory]
    [InlineData("12345")]
    [InlineData("12345a")]
    [InlineData("١٢٣٤٥٦")]
    public void CreateRefusesWhatIsNotSixToTwelveDigits(string pin) => Assert.Throws<ArgumentException>(() => ParentPin.Create(pin));

    [Fact]
    public void DamagedStateIsInvalid()
    {
        var pin = ParentPin.Create("123456");
        // Each change is made to a valid pin through with: a salt of the wrong length, a null hash
        // and a negative failure count must each make IsValid false.
        Assert.False((pin with { Salt = [1, 2, 3] }).IsValid);
        Assert.False((pin with { Hash = null! }).IsValid);
        Assert.False((pin with { Failures = -1 }).IsValid);
    }
}
