using Orate.Api;
using Orate.UI;

namespace Orate.Tests;

/// <summary>The rules the jobs rest on, one branch a case.</summary>
public class RuleTests
{
    const string Pasted = "I met Caroline at the harbour today.";

    [Theory]
    [InlineData("We should really talk about all of this tomorrow instead.", null)] // a rewrite: nothing to learn
    [InlineData("I met Caroline down at the harbour today.", 0)] // an insertion is no swap
    [InlineData("I met Caroline at the today.", 0)] // nor is a removal
    public void Corrections_RewritesInsertionsAndRemovalsTeachNothing(string edited, int? corrections)
    {
        Assert.Equal(corrections, FieldWatch.Corrections("Hi! " + Pasted, 4, Pasted.Length, Pasted, "Hi! " + edited)?.Count);
    }

    [Theory]
    [InlineData("“Caroline,", ".NET.", "Caroline", ".NET")] // quotes, commas and a last stop go; a leading dot stays
    [InlineData("dont", "don't", null, null)] // only the punctuation differs
    [InlineData("two", "2", null, null)] // no letter to learn
    public void CleanPair_TrimsAndRefuses(string heard, string corrected, string? cleanHeard, string? cleanCorrected)
    {
        (string, string)? expected = cleanHeard is null ? null : (cleanHeard, cleanCorrected!);
        Assert.Equal(expected, FieldWatch.CleanPair(heard, corrected));
    }

    [Theory]
    [InlineData(17, 9)] // the repeat that ends nearest the caret
    [InlineData(null, 18)] // no caret: the last one
    public void Locate_ChoosesAmongRepeatsByTheCaret(int? caret, int start)
    {
        Assert.Equal((start, 8), FieldWatch.Locate("ok then.\n", "ok then. ok then. ok then. bye", caret));
    }

    [Fact]
    public void Preferences_OverridesWinAndAreNeverSaved()
    {
        Preferences.Set("test.name", "saved");
        Preferences.Set("test.count", 3);
        Preferences.Set("test.on", true);
        Preferences.Overrides["test.name"] = "forced";
        Preferences.Overrides["test.count"] = "lots";
        Preferences.Overrides["test.on"] = "no";
        try
        {
            Assert.Equal(("forced", null, false), (Preferences.String("test.name"), Preferences.Int("test.count"), Preferences.Bool("test.on")));
            Preferences.Overrides["test.on"] = "YES";
            Preferences.Set("test.on", false);
            Assert.True(Preferences.Bool("test.on"));
            var file = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "Orate", "preferences.json"));
            Assert.Contains("saved", file);
            Assert.DoesNotContain("forced", file);
        }
        finally
        {
            Preferences.Overrides.Clear();
        }
    }

    [Theory]
    [InlineData(0, null, "Out of words", true, true)]
    [InlineData(200, 300, "Less than a day left", true, false)]
    [InlineData(2_000, 160, "About 13 days left", false, false)] // 12.5 days rounds up
    [InlineData(2_000, 40, "About 7 weeks left", false, false)]
    [InlineData(2_000, 6, "About 11 months left", false, false)]
    public void WordsPace_HeadlineLowAndOut(int words, int? perDay, string headline, bool low, bool isOut)
    {
        var pace = new WordsPace(words, perDay);
        Assert.Equal((headline, low, isOut), (pace.Headline, pace.IsLow, pace.IsOut));
    }
}

[Collection("stand-in")]
public class ApiRuleTests(StandIn standIn)
{
    // The service's own JSON error (code and message) is asserted by the sign-in test's wrong code.
    [Fact]
    public async Task AnErrorWithNoJsonBody_FallsBackToItsStatus()
    {
        await standIn.SignInAsync();
        // Kestrel itself refuses an over-long request line, with an empty body.
        var error = await Assert.ThrowsAsync<ApiException>(() => OrateApi.DeleteRecordingAsync(new string('x', 10_000)));
        Assert.Equal((414, "http_414", "Request failed (414)."), (error.Status, error.Code, error.Message));
    }
}
