/*
 * Unit checks of the research rules, market candles and transfer amounts, run on plain values with
 * no host. TechnologyTier resolves through a lookup delegate, TradeResearch.Read through a
 * predicate over unlocked technology ids, MarketCandles.Build over a list of price points, and
 * TransferAmounts and TransferSelection over raw quantities, so each assertion traces one computed
 * result back to its inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELROVAN.Core;
using MELROVAN.UI;
using Xunit;

namespace MELROVAN.Tests.Core;

public class ResearchTests
{
    [Fact]
    public void TierTakesTheHighestMatrixOverTransitivePrerequisites()
    {
        // Resolving 4 reaches 3 (matrix 6002), then 2 (6003), and comes back to 4 through the
        // cycle. The highest matrix found is 6003, so the tier is 3. Tech 5 has null Items and a
        // prerequisite 99 the lookup does not know, and it must still resolve.
        var techs = new Dictionary<int, TechnologyRequirements>
        {
            [1] = new() { Items = new[] { 1001, 6001 } },
            [2] = new() { Items = new[] { 6003 }, Prerequisites = new[] { 1 } },
            [3] = new() { Items = new[] { 6002 }, Prerequisites = new[] { 2, 4 } },
            [4] = new() { Prerequisites = new[] { 3 } }, // a cycle through 3
            [5] = new() { Items = null!, Prerequisites = new[] { 6, 99 } },
            [6] = new() { Items = new[] { 6006 } },
        };
        var tier = new TechnologyTier(id => techs.TryGetValue(id, out var r) ? r : null);
        Assert.Equal(3, tier.Resolve(4));
        Assert.Equal(5, tier.Resolve(5)); // 6006 is capped at tier 5
        // An id the lookup returns null for, and id 0, both fall back to tier 1.
        Assert.Equal(1, tier.Resolve(99));
        Assert.Equal(1, tier.Resolve(0));
    }

    [Fact]
    public void ReadCountsFeeLevelsOnlyAsAContiguousRunUnderAccess()
    {
        // 7801 and 7802 form an unbroken run, so FeeLevel is 2. 7804 is not counted because 7803
        // is missing. 7701 and 7703 open only exchange tiers 1 and 3.
        var unlocked = new HashSet<int> { 1951, 7801, 7802, 7804, 7701, 7703 };
        var state = TradeResearch.Read(unlocked.Contains);
        Assert.Equal(2, state.FeeLevel);
        // These equal TradingFee(2) and ExchangeFee(2) from the fee tables checked below.
        Assert.Equal((0.001m, 0.08m), (state.TradingFee, state.ExchangeFee));
        Assert.Equal(new[] { false, true, false, true, false, false }, Enumerable.Range(0, 6).Select(state.CanExchange));
        // Index 6 lies past the six tiers and returns false instead of throwing.
        Assert.False(state.CanExchange(6));

        // Without the access technology the fee run counts as 0. Researched tier flags stay set in
        // Exchange, but CanExchange refuses them.
        unlocked.Remove(TradeResearch.AccessTech);
        state = TradeResearch.Read(unlocked.Contains);
        Assert.Equal(0, state.FeeLevel);
        Assert.True(state.Exchange[1]);
        Assert.False(state.CanExchange(1));
    }

    [Fact]
    public void FeeTablesClampTheLevel()
    {
        // Levels below 0 read as 0 and levels above 6 read as 6. Level 1 already lowers the
        // trading fee but leaves the exchange fee at 0.10.
        Assert.Equal(new[] { 0.003m, 0.003m, 0.002m, 0.0001m, 0m, 0m }, new[] { -2, 0, 1, 5, 6, 9 }.Select(TradeResearch.TradingFee));
        Assert.Equal(new[] { 0.10m, 0.10m, 0.10m, 0.02m, 0m, 0m }, new[] { -2, 0, 1, 5, 6, 9 }.Select(TradeResearch.ExchangeFee));
    }

    [Fact]
    public void RequireExchangeReportsMissingAccessBeforeTheTier()
    {
        var state = new TradeResearchState();
        // With neither access nor the tier, the message naming the access technology comes first.
        // Only once Access is set does the tier-3 requirement appear, and setting Exchange[3]
        // stops the throw.
        Assert.Contains("交易系统", Assert.Throws<InvalidOperationException>(() => state.RequireExchange(3)).Message);
        state.Access = true;
        Assert.Contains("建筑兑换（3）", Assert.Throws<InvalidOperationException>(() => state.RequireExchange(3)).Message);
        state.Exchange[3] = true;
        state.RequireExchange(3);
    }
}

public class MarketCandlesTests
{
    /// <summary>
    /// Builds a flat point carrying mid in all three price fields.
    /// </summary>
    private static PricePoint P(long tick, decimal mid) => new PricePoint(tick, mid, mid, mid);

    [Fact]
    public void OpenComesFromThePreviousCloseOnlyAfterARegularGap()
    {
        // The gaps are 60, 300, 640 and 100 ticks. After 60 and 300 the open is the previous close
        // (1.00, then 1.02); after 640 and 100 it is the point's own price (1.05, 1.04). High and
        // low span open and close, so the third candle runs from 1.02 down to 0.99.
        var candles = MarketCandles.Build(new[] { P(0, 1.00m), P(60, 1.02m), P(360, 0.99m), P(1000, 1.05m), P(1100, 1.04m) });
        Assert.Equal(new[] { 1.00m, 1.00m, 1.02m, 1.05m, 1.04m }, candles.Select(c => c.Open));
        Assert.Equal(new[] { 1.00m, 1.02m, 1.02m, 1.05m, 1.04m }, candles.Select(c => c.High));
        Assert.Equal(new[] { 1.00m, 1.00m, 0.99m, 1.05m, 1.04m }, candles.Select(c => c.Low));
    }

    [Fact]
    public void WicksSpanPartOfTheRangeAndStayPositive()
    {
        var points = new[] { P(0, 1m), P(60, 1.03m), P(120, 0.000002m) };
        var candles = MarketCandles.Build(points);
        foreach (var c in candles.Take(2))
        {
            // For the flat first candle High equals Low, so the range falls back to 0.15% of the
            // open, 0.0015. Each wick must reach 8% to 38% of that range past the body.
            decimal range = Math.Max(c.Open * 0.0015m, c.High - c.Low);
            Assert.InRange(c.DisplayHigh - c.High, range * 0.08m, range * 0.38m);
            Assert.InRange(c.Low - c.DisplayLow, range * 0.08m, range * 0.38m);
        }
        // For the near-zero third price the lower wick stops at 0.000001, keeping DisplayLow
        // positive.
        Assert.Equal(0.000001m, candles[2].DisplayLow);
        // A second Build of the same points gives the same wicks, so wick lengths depend only on
        // the input.
        Assert.Equal(candles.Select(c => c.DisplayHigh), MarketCandles.Build(points).Select(c => c.DisplayHigh));
    }
}

public class TransferAmountsTests
{
    [Fact]
    public void AmountsMapOntoThousandSliderSteps()
    {
        // Maximum clamps a big integer into 0..int.MaxValue: -5 gives 0 and 10^20 gives
        // int.MaxValue.
        Assert.Equal(new[] { 0, 42, int.MaxValue }, new[] { -5, 42, System.Numerics.BigInteger.Pow(10, 20) }.Select(TransferAmounts.Maximum));
        // FromSlider maps steps 0..1000 onto 0..max, rounding down: 333 of 10 is 3.33, so 3. A
        // step of 1500 clamps to 10, -1 clamps to 0, and a zero max gives 0.
        Assert.Equal(new[] { 0, 3, 10, 0 }, new[] { (-1, 10), (333, 10), (1500, 10), (500, 0) }.Select(x => TransferAmounts.FromSlider(x.Item1, x.Item2)));
        // The full step on int.MaxValue returns int.MaxValue without overflowing.
        Assert.Equal(int.MaxValue, TransferAmounts.FromSlider(1000, int.MaxValue));
        // ToSlider goes the other way. 1 of 3 gives 333, rounded down. A quantity at or above max
        // gives 1000, and a negative quantity or zero max gives 0.
        Assert.Equal(new[] { 333, 1000, 0, 0, 1000 }, new[] { (1, 3), (20, 10), (-1, 10), (5, 0), (int.MaxValue, int.MaxValue) }.Select(x => TransferAmounts.ToSlider(x.Item1, x.Item2)));
    }

    [Fact]
    public void SelectionKeepsItsAmountUntilTheContextChanges()
    {
        var selection = new TransferSelection();
        // Slider 2000 is clamped to step 1000, which is the full quantity 10.
        selection.SetSlider(2000, 10);
        Assert.Equal((10, 1000), (selection.Quantity, selection.Step));
        selection.SetSlider(500, 10);
        // A refresh with the flag false keeps quantity 5 and recomputes its step against the new
        // max: 5 of 20 is step 250.
        selection.Refresh(20, false);
        Assert.Equal((5, 250), (selection.Quantity, selection.Step));
        // A true flag resets both quantity and step to zero.
        selection.Refresh(20, true);
        Assert.Equal((0, 0), (selection.Quantity, selection.Step));
        // Typed input sets the quantity directly, and the step follows from it: 7 of 10 is 700.
        selection.SetInput(7, 10);
        Assert.Equal((7, 700), (selection.Quantity, selection.Step));
    }
}
