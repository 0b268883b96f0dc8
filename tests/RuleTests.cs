/*
 * Checks the pure purchase rules without a game: the order in which Validate's checks decide the
 * result, the clamping of the price, and which sentences Parse turns into Purchase, Info or None.
 */
using WeatherNeutralizer;
using Xunit;
using static WeatherNeutralizer.PurchaseResult;

public sealed class RuleTests
{
    [Fact]
    public void First_failing_check_picks_the_result_and_price_is_clamped()
    {
        PurchaseResult[] order = [NotReady, Busy, InvalidBuyer, Travelling, WrongMoon, WrongMoon, PriceChanged, UnsupportedWeather, AlreadyMild, InsufficientCredits, Accepted];
        // For each count of passing checks, checks 0 to passed-1 pass and check passed fails; at
        // passed 6 the quote is 300 against a price of 400, giving PriceChanged, and at 11 all
        // pass, giving Accepted.
        for (int passed = 0; passed < order.Length; passed++)
        {
            bool Ok(int check) => check < passed;
            Assert.Equal(order[passed], PurchasePolicy.Validate(Ok(0), !Ok(1), Ok(2), !Ok(3), Ok(4), Ok(5), Ok(7), !Ok(8), Ok(6) ? 400 : 300, 400, Ok(9) ? 400 : 399));
        }
        // Price clamps to 0..100000: -5 gives 0, 250000 gives 100000.
        Assert.Equal((0, 100000, 400), (PurchasePolicy.Price(-5), PurchasePolicy.Price(250000), PurchasePolicy.Price(400)));
        // The quote and the credits are held against the clamped price.
        Assert.Equal(Accepted, PurchasePolicy.Validate(true, false, true, false, true, true, true, false, 100000, 250000, 100000));
    }

    [Theory]
    [InlineData("wn", "Purchase")]
    [InlineData("Weather-Neutralizer ", "Purchase")]
    [InlineData("buy wea_neut", "Purchase")]
    [InlineData("neut", "Purchase")]
    [InlineData("weatherneutralizer", "Purchase")]
    [InlineData("info weather neutralizer", "Info")]
    [InlineData("inf wn", "Info")]
    [InlineData("we", "None")]
    [InlineData("", "None")]
    [InlineData("buy", "None")]
    [InlineData("weather neutralizer now", "None")]
    [InlineData("neutralizer weather", "None")]
    public void Parse_knows_the_terminal_forms(string sentence, string expected) =>
        Assert.Equal(expected, TerminalCommands.Parse(sentence).ToString());
}
