/*
 * Prices a word count in rupees or in a local currency, and offers preset pack sizes built from
 * the minimum word count and capped by the maximum.
 */
namespace Orate.Api;

public sealed record WordsPricing(
    int RupeesPerThousand, int MinWords, int StepWords, int MaxWords, int WordsPerUnit,
    bool InIndia, string DisplayCurrency, List<string> Currencies,
    string LocalCurrency, double? LocalUnitPrice, bool Available)
{
    /// <summary>
    /// Integer division drops partial thousands, so 2500 words costs 2 × RupeesPerThousand.
    /// </summary>
    public int Rupees(int words) => (words / 1000) * RupeesPerThousand;
    /// <summary>The local currency's price for a count, or null
    /// where we have no conversion.</summary>
    public double? LocalPrice(int words) =>
        LocalUnitPrice is { } unit && WordsPerUnit > 0
            ? Math.Round(unit * (words / WordsPerUnit) * 100.0, MidpointRounding.AwayFromZero) / 100.0
            : null;
    /// <summary>
    /// With MinWords 1000 and MaxWords 3000 this yields [1000, 2000], because 5000 is over the cap.
    /// </summary>
    public IReadOnlyList<int> Packs => new[] { 1, 2, 5 }.Select(n => MinWords * n)
        .Where(words => words <= MaxWords).ToList();
}
