/*
 * Tests the SpotMarket and MarginMarket quote feeds, and holds the Save and Reader helpers the
 * other test classes use statically. AdvanceTo anchors on its first call, then adds a quote for
 * each full interval (300 ticks spot, 60 margin) and carries leftover ticks. A rewind or an
 * over-long jump resyncs to one point without moving the mid. The margin tests cover allocation, a
 * single open position, settlement, liquidation price and liquidation on quotes, and export and
 * import including version 1 and migration of spot saves.
 */
using System;
using System.IO;
using System.Linq;
using MELROVAN.Core;
using Xunit;
using static MELROVAN.Tests.Core.SpotMarketTests;

namespace MELROVAN.Tests.Core;

public class SpotMarketTests
{
    [Fact]
    public void AdvanceToAnchorsThenStepsOnTheIntervalCarryingLeftoverTicks()
    {
        var market = new SpotMarket();
        // The first call only anchors, recording one point at tick 100.
        market.AdvanceTo(100);
        Assert.Equal(new[] { 100L }, Ticks(market));
        // 299 ticks have passed, short of the 300-tick interval.
        market.AdvanceTo(399);
        Assert.Equal(new[] { 100L }, Ticks(market));
        // 450 ticks have passed: one step lands at 400 and 150 carry over.
        market.AdvanceTo(550);
        Assert.Equal(new[] { 100L, 400L }, Ticks(market));
        Assert.Equal(550, market.State.LastGameTick);
        // 150 ticks left over from the last call plus 150 more make a full interval.
        market.AdvanceTo(700);
        Assert.Equal(new[] { 100L, 400L, 700L }, Ticks(market));
        Assert.NotEqual(1m, market.State.MidPrice);
        // The last history point always mirrors the current mid.
        Assert.Equal(market.State.MidPrice, market.History[^1].MidPrice);
    }

    [Fact]
    public void RewindAndTooLargeJumpResyncWithoutTouchingHoldings()
    {
        var market = new SpotMarket();
        market.AdvanceTo(0);
        market.Deposit(5);
        market.AdvanceTo(864000); // exactly the catch-up limit is still simulated
        // 864000 ticks in 300-tick steps fill the history to HistoryLimit.
        Assert.Equal(SpotMarket.HistoryLimit, market.History.Count);
        Assert.Equal(864000, market.History[^1].GameTick);
        decimal mid = market.State.MidPrice;

        market.AdvanceTo(864000 + 864300); // one step past the limit
        // 864300 ticks is past the limit, so the feed resyncs to one point at the new tick.
        Assert.Equal(new[] { 1728300L }, Ticks(market));
        Assert.Equal(mid, market.State.MidPrice);

        // A rewind also resyncs, keeping the mid and the 5 held items.
        market.AdvanceTo(1000);
        Assert.Equal(new[] { 1000L }, Ticks(market));
        Assert.Equal(1000, market.State.LastGameTick);
        Assert.Equal(mid, market.State.MidPrice);
        Assert.Equal(5, market.State.ItemQuantity);
        // Negative ticks are refused.
        Assert.Throws<InvalidOperationException>(() => market.AdvanceTo(-1));
    }

    [Fact]
    public void QuotesRoundOutwardToSixPlacesAndFeesRoundUp()
    {
        var market = new SpotMarket(feeRate: 0.0000001m);
        // A mid of 1 quotes 0.5% below and above.
        Assert.Equal(0.995m, market.Bid);
        Assert.Equal(1.005m, market.Ask);
        // The fee of 0.0000001005 rounds up to one millionth on both sides.
        Assert.Equal(1.005001m, market.GetBuyTotal(1));
        // 0.995 less the rounded-up fee of 0.000001 gives 0.994999.
        Assert.Equal(0.994999m, market.GetSellNet(1));

        market.AdvanceTo(0);
        market.AdvanceTo(3000);
        // 3000 ticks make 10 steps plus the anchor point.
        Assert.Equal(11, market.History.Count);
        foreach (var point in market.History)
        {
            Assert.Equal(decimal.Round(point.Bid, 6), point.Bid);
            Assert.Equal(decimal.Round(point.Ask, 6), point.Ask);
            // Bid rounds down and ask up, each within one millionth of the exact spread.
            Assert.InRange(point.MidPrice * 0.995m - point.Bid, 0m, 0.000000999999m);
            Assert.InRange(point.Ask - point.MidPrice * 1.005m, 0m, 0.000000999999m);
        }
    }

    [Fact]
    public void ExportImportRoundTripsTheWholeMarket()
    {
        var market = new SpotMarket(1115, 0.02m, 12345u);
        market.AdvanceTo(10);
        market.Deposit(50);
        market.Sell(20);
        market.AdvanceTo(1000);

        byte[] bytes = Save(market.Export);
        var copy = SpotMarket.Import(Reader(bytes));
        // Byte-equal re-export shows nothing was lost on import.
        Assert.Equal(bytes, Save(copy.Export));

        // The saved random state and momentum continue the same quotes.
        market.AdvanceTo(5000);
        copy.AdvanceTo(5000);
        // Both feeds then produce the same quotes, so all state that drives the next quote was
        // saved.
        Assert.Equal(market.History.Select(p => p.MidPrice), copy.History.Select(p => p.MidPrice));
    }

    [Fact]
    public void ImportRefusesDamagedSaves()
    {
        // The default hand-built save imports, so each refusal below comes from its change alone.
        SpotMarket.Import(Reader(SpotSave()));
        byte[] bytes = Save(new SpotMarket().Export);
        // A save short of its last three bytes is refused.
        Assert.Throws<InvalidDataException>(() => SpotMarket.Import(Reader(bytes[..^3])));
        // Flipping a bit of the first byte is refused.
        bytes[0] ^= 1;
        Assert.Throws<InvalidDataException>(() => SpotMarket.Import(Reader(bytes)));
    }

    [Theory]
    [InlineData(-1L, 1, 1, true, 300L, 300L, 1)] // negative holdings
    [InlineData(0L, 6, 6, true, 300L, 300L, 1)] // price above 5
    [InlineData(0L, 1, 1, true, 600L, 300L, 1)] // anchor a full interval past the last quote
    [InlineData(0L, 1, 1, false, 0L, 0L, 1)] // history without an anchor
    [InlineData(0L, 1, 1, true, 300L, 300L, 0)] // anchor without history
    [InlineData(0L, 1, 2, true, 300L, 300L, 1)] // last point differs from the quote
    public void ImportRefusesInconsistentSaves(long quantity, int mid, int lastPoint, bool anchored, long tick, long priceTick, int points)
    {
        byte[] bytes = SpotSave(quantity, mid, lastPoint, anchored, tick, priceTick, points);
        Assert.Throws<InvalidDataException>(() => SpotMarket.Import(Reader(bytes)));
    }

    [Fact]
    public void MidPriceIsClampedAtFive()
    {
        // Mid 5 with positive momentum: the one 300-tick step to 600 would push the mid up, but it
        // stays at 5.00.
        var market = SpotMarket.Import(Reader(SpotSave(mid: 5, lastPoint: 5, momentum: 0.02m)));
        market.AdvanceTo(600);
        Assert.Equal(5.00m, market.State.MidPrice);
    }

    internal static long[] Ticks(SpotMarket market) => market.History.Select(p => p.GameTick).ToArray();

    /// <summary>
    /// The writer is disposed before ToArray so everything it wrote is in the stream.
    /// </summary>
    internal static byte[] Save(Action<BinaryWriter> export)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream)) export(writer);
        return stream.ToArray();
    }

    /// <summary>
    /// The reader wraps a new MemoryStream, which is seekable.
    /// </summary>
    internal static BinaryReader Reader(byte[] bytes) => new BinaryReader(new MemoryStream(bytes));

    /// <summary>
    /// Writes a version 1 spot save: header int, version, item 1002, quantity, then a zero decimal
    /// and two zero longs, mid, 0.01, a uint, momentum, the anchored flag, tick, price tick, and
    /// the point count.
    /// </summary>
    private static byte[] SpotSave(long quantity = 0, int mid = 1, int lastPoint = 1, bool anchored = true,
        long tick = 300, long priceTick = 300, int points = 1, decimal momentum = 0m) => Save(w =>
    {
        w.Write(0x4658534D); w.Write(1); w.Write(1002); w.Write(quantity); w.Write(0m); w.Write(0L); w.Write(0L);
        w.Write((decimal)mid); w.Write(0.01m); w.Write(0x9E3779B9u); w.Write(momentum);
        w.Write(anchored); w.Write(tick); w.Write(priceTick);
        w.Write(points);
        // Points end at priceTick, one tick apart; all are 1 except the last, which is lastPoint.
        for (int i = points - 1; i >= 0; i--) { w.Write(priceTick - i); w.Write(i == 0 ? (decimal)lastPoint : 1m); }
        // A trailing zero int ends the save.
        w.Write(0);
    });
}

public class MarginMarketTests
{
    /// <summary>
    /// Anchors at tick 0 and deposits 1000, so balances in these tests start at 1000.
    /// </summary>
    private static MarginMarket Funded(decimal feeRate = 0.001m)
    {
        var market = new MarginMarket(MarketCatalog.Copper, feeRate);
        market.AdvanceTo(0);
        market.Deposit(1000);
        return market;
    }

    [Fact]
    public void AdvanceToQuotesEverySixtyTicksAndResyncsOnRewindOrLongJump()
    {
        var market = new MarginMarket();
        market.AdvanceTo(0);
        // From 0 to 150, quotes come at 60 and 120, and 30 ticks carry over.
        market.AdvanceTo(150);
        Assert.Equal(new[] { 0L, 60L, 120L }, market.History.Select(p => p.GameTick));
        Assert.Equal(150, market.State.LastGameTick);
        var last = market.History[^1];
        // Bid is the mid less 0.05%, floored to six places; ask is the mid plus 0.05%, ceiled.
        Assert.Equal(decimal.Floor(last.MidPrice * 0.9995m * 1000000m) / 1000000m, last.Bid);
        Assert.Equal(decimal.Ceiling(last.MidPrice * 1.0005m * 1000000m) / 1000000m, last.Ask);

        decimal mid = market.MidPrice;
        // A rewind resyncs to one point at the new tick.
        market.AdvanceTo(30);
        Assert.Equal(new[] { 30L }, market.History.Select(p => p.GameTick));
        // A jump of 14401 intervals resyncs to one point and keeps the mid.
        market.AdvanceTo(30 + 14401 * 60);
        Assert.Equal(new[] { 30L + 14401 * 60 }, market.History.Select(p => p.GameTick));
        Assert.Equal(mid, market.MidPrice);
    }

    [Fact]
    public void MarginForAllocationSpendsAtMostTheShareOfBalance()
    {
        var market = Funded();
        // The whole balance at 10x gives margin m with m + 10m × 0.001 ≤ 1000, so m = 990.099009
        // after rounding down.
        Assert.Equal(990.099009m, market.MarginForAllocation(100, 10));
        // 990.099009 + 9.900991 (fee rounded up) is exactly 1000.
        Assert.Equal(1000m, market.OpenCost(990.099009m, 10));
        // 0.0001 × 1 × 0.001 = 0.0000001, which rounds up to one millionth.
        Assert.Equal(0.000001m, market.OpenFee(0.0001m, 1)); // fee ceiling to one millionth
        // A share of zero and leverage of 101 are refused.
        Assert.Throws<InvalidOperationException>(() => market.MarginForAllocation(0, 10));
        Assert.Throws<InvalidOperationException>(() => market.MarginForAllocation(100, 101));

        // With an uneven balance the rounded-up fee can overshoot; the last millionth is given back.
        market.Open(PositionSide.Long, 100m, 10);
        market.AdvanceTo(60);
        market.Close();
        // The share asked for below is 1%, so at most a hundredth of the balance may be spent.
        decimal available = market.State.Balance / 100m;
        decimal margin = market.MarginForAllocation(1, 1);
        Assert.True(market.OpenCost(margin, 1) <= available);
        // The margin is the largest in millionths whose cost still fits.
        Assert.True(market.OpenCost(margin + 0.000001m, 1) > available);
    }

    [Fact]
    public void OpenChecksBalanceAndAllowsOnePosition()
    {
        var market = Funded();
        Assert.Throws<InvalidOperationException>(() => market.Open(PositionSide.Long, 991m, 10)); // 991 + 9.91 > 1000
        Assert.Null(market.Position);
        Assert.Equal(1000m, market.State.Balance);

        // A 100 short at 10x pays 1 in fees: 1000 − 100 − 1 = 899, and the fee is booked to
        // realized PnL at once.
        market.Open(PositionSide.Short, 100m, 10);
        Assert.Equal(899m, market.State.Balance);
        Assert.Equal(-1m, market.State.RealizedPnL);
        // A short enters at the bid.
        Assert.Equal(market.Bid, market.Position!.EntryPrice);
        // A second open is refused and leaves the balance as it was.
        Assert.Throws<InvalidOperationException>(() => market.Open(PositionSide.Long, 1m, 1));
        Assert.Equal(899m, market.State.Balance);
    }

    [Fact]
    public void CloseSettlesPnLAndFees()
    {
        var market = Funded();
        market.Open(PositionSide.Long, 100m, 10);
        decimal entry = market.Position!.EntryPrice;
        // A long enters at the ask and exits at the bid.
        Assert.Equal(market.Ask, entry);
        market.AdvanceTo(360);
        decimal exit = market.Bid;
        market.Close();

        var s = market.LastSettlement;
        // Gross PnL is the 1000 notional times the relative move; the exit fee is charged on the
        // notional scaled by exit over entry, ceiled to a millionth.
        decimal gross = 1000m * ((exit - entry) / entry);
        decimal exitFee = decimal.Ceiling(1000m * exit / entry * 0.001m * 1000000m) / 1000000m;
        Assert.True(gross > 0m);
        Assert.False(s.Liquidated);
        Assert.Equal((PositionSide.Long, 10, 100m, entry, exit, 0L, 360L), (s.Side, s.Leverage, s.Margin, s.EntryPrice, s.ExitPrice, s.OpenTick, s.CloseTick));
        Assert.Equal(100m + gross - exitFee, s.Returned, 20);
        Assert.Equal(1m + exitFee, s.Fees);
        // Net PnL subtracts the 100 margin and the 1 opening fee from what came back.
        Assert.Equal(s.Returned - 101m, s.NetPnL);
        Assert.Equal(s.NetPnL, market.State.RealizedPnL);
        Assert.Equal(s.Fees, market.State.FeesPaid);
        Assert.Equal(899m + s.Returned, market.State.Balance);
        Assert.Null(market.Position);
        Assert.Throws<InvalidOperationException>(() => market.Close());

        // A short loses as the price rises from 360 to 480.
        market.Open(PositionSide.Short, 100m, 10);
        market.AdvanceTo(480);
        market.Close();
        Assert.True(market.LastSettlement.NetPnL < 0m);
        // A short exits at the ask.
        Assert.Equal(market.Ask, market.LastSettlement.ExitPrice);
    }

    [Fact]
    public void LiquidationPriceSolvesTheMaintenanceRule()
    {
        var market = Funded();
        market.Open(PositionSide.Long, 100m, 10);
        decimal entry = market.Position!.EntryPrice;
        // margin + PnL at the bid equals 5% of margin plus the exit fee.
        Assert.InRange(market.LiquidationPrice - entry * 9.05m / (10m * 0.999m * 0.9995m), -0.000001m, 0.000001m);
        decimal atLowerFee = market.LiquidationPrice;
        market.SetFeeRate(0.01m);
        // A higher exit fee raises a long's liquidation price.
        Assert.True(market.LiquidationPrice > atLowerFee + 0.001m);
        market.SetFeeRate(0.001m);
        market.Close();

        market.Open(PositionSide.Short, 100m, 10);
        entry = market.Position!.EntryPrice;
        // For a short, 100 + 1000(entry − ask)/entry = 5 + 1000 × ask/entry × 0.001 gives ask =
        // entry × 10.95 / (10 × 1.001), divided by 1.0005 to get the mid.
        Assert.InRange(market.LiquidationPrice - entry * 10.95m / (10m * 1.001m * 1.0005m), -0.000001m, 0.000001m);
    }

    [Fact]
    public void AdverseMoveLiquidatesAtTheQuoteThatBreachesMaintenance()
    {
        var market = Funded(0.008m);
        // 10 margin at 100x pays an opening fee of 10 × 100 × 0.008 = 8.
        market.Open(PositionSide.Long, 10m, 100);
        Assert.NotNull(market.Position);
        Assert.True(market.MidPrice > market.LiquidationPrice);

        market.AdvanceTo(150);
        var s = market.LastSettlement;
        Assert.Null(market.Position);
        Assert.True(s.Liquidated);
        Assert.Equal(60, s.CloseTick); // checked on the 60-tick quote, not only at the end
        // The exit fee is capped at what is left, so the account never goes below its free balance.
        Assert.Equal(0m, s.Returned);
        // Only the margin and the opening fee are lost: 1000 − 10 − 8.
        Assert.Equal(1000m - 10m - 8m, market.State.Balance);

        // At a fee this high a 100x long is under maintenance right at open.
        var instant = Funded(0.009m);
        instant.Open(PositionSide.Long, 10m, 100);
        Assert.Null(instant.Position);
        Assert.True(instant.LastSettlement.Liquidated);
    }

    [Fact]
    public void ExportImportRoundTripsAnOpenPosition()
    {
        var market = Funded();
        market.AdvanceTo(200);
        market.Open(PositionSide.Short, 50m, 20);
        // The 240 quote falls inside this advance, so the saved position has seen one price move.
        market.AdvanceTo(250);

        byte[] bytes = Save(market.Export);
        var copy = MarginMarket.Import(Reader(bytes));
        Assert.Equal(bytes, Save(copy.Export));
        // Side, margin, leverage and open tick come back unchanged.
        Assert.Equal((PositionSide.Short, 50m, 20, 200L), (copy.Position!.Side, copy.Position.Margin, copy.Position.Leverage, copy.Position.OpenTick));
        Assert.Equal(market.Equity, copy.Equity);
    }

    [Fact]
    public void ImportReadsVersionOnePositionsWithoutOpeningFee()
    {
        var market = Funded();
        market.Open(PositionSide.Long, 100m, 7);
        byte[] v2 = Save(market.Export);
        // The opening fee sits after the header (89 bytes), the flag and 48 bytes of position.
        byte[] v1 = v2[..138].Concat(v2[154..]).ToArray();
        // Setting the version int's low byte to 1 makes the cut save read as version 1.
        v1[4] = 1;
        var copy = MarginMarket.Import(Reader(v1));
        // The version 1 position gets its opening fee as margin × leverage × rate = 100 × 7 ×
        // 0.001 = 0.7.
        Assert.Equal(0.7m, copy.Position!.OpeningFee);
    }

    [Fact]
    public void ImportRefusesDamagedOrInconsistentSaves()
    {
        var market = Funded();
        market.Open(PositionSide.Long, 100m, 5);
        byte[] good = Save(market.Export);

        // A save cut short by two bytes is refused.
        Assert.Throws<InvalidDataException>(() => MarginMarket.Import(Reader(good[..^2])));
        Assert.Throws<InvalidDataException>(() => Import(good, b => b[0] ^= 1)); // magic
        Assert.Throws<InvalidDataException>(() => Import(good, b => b[4] = 3)); // version
        Assert.Throws<InvalidDataException>(() => Import(good, b => b[23] |= 0x80)); // negative balance
        Assert.Throws<InvalidDataException>(() => Import(good, b => Array.Clear(b, 40, 12))); // fees paid below the opening fee
        Assert.Throws<InvalidDataException>(() => Import(good, b => b[90] = 7)); // unknown side
        Assert.Throws<InvalidDataException>(() => Import(good, b => b[110] = 101)); // leverage

        // A feed that still holds spot assets cannot sit under a margin account.
        var spot = new SpotMarket();
        spot.Deposit(1);
        // The first 154 bytes of account and position are followed by a funded spot export and
        // four zero bytes.
        byte[] withAssets = good[..154].Concat(Save(spot.Export)).Concat(new byte[4]).ToArray();
        Assert.Throws<InvalidDataException>(() => MarginMarket.Import(Reader(withAssets)));
        // A stream that cannot seek is refused.
        Assert.Throws<InvalidDataException>(() => MarginMarket.Import(new BinaryReader(new NonSeekable())));
    }

    [Fact]
    public void ImportMigratesALegacySpotSave()
    {
        var spot = new SpotMarket();
        spot.AdvanceTo(0);
        spot.Deposit(100);
        spot.Sell(40); // 39.402 settlement balance, 60 items
        var migrated = MarginMarket.Import(Reader(Save(spot.Export)));

        // The 60 items count one each, and the 39.402 settlement balance is divided by 1.005 ×
        // 1.01.
        decimal balance = 60m + 39.402m / (1.005m * 1.01m);
        Assert.True(migrated.State.MigratedFromSpot);
        Assert.Equal(balance, migrated.State.Balance);
        // Realized PnL is the new balance less the 100 deposited.
        Assert.Equal(balance - 100m, migrated.State.RealizedPnL);
        Assert.Equal(100, migrated.State.TotalDeposited);
        Assert.Equal(0.001m, migrated.FeeRate);
        // The migrated account uses a 0.001 fee rate and a mid of 1.
        Assert.Equal(1m, migrated.MidPrice);

        // The feed was emptied, so the migrated account saves and loads again.
        byte[] bytes = Save(migrated.Export);
        Assert.Equal(bytes, Save(MarginMarket.Import(Reader(bytes)).Export));
    }

    private static MarginMarket Import(byte[] good, Action<byte[]> damage)
    {
        // Each damage works on a fresh copy, so every case starts from the good bytes.
        byte[] bytes = (byte[])good.Clone();
        damage(bytes);
        return MarginMarket.Import(Reader(bytes));
    }

    private sealed class NonSeekable : MemoryStream
    {
        /// <summary>
        /// Reports that it cannot seek, so Import sees a stream it refuses.
        /// </summary>
        public override bool CanSeek => false;
    }
}
