/*
 * Tests for the trading achievement state and its tracker. Awarding queues each id once in a
 * pending list, and Master is added right after the last of the other achievements. Export and
 * Import round-trip the state byte for byte and refuse hand-built saves that break one rule each.
 * An AchievementTracker attached to a MarketBook awards on opens, quote advances, liquidations and
 * profitable closes. Initialize awards what an existing book already shows, and the tracker stops
 * observing markets once nothing is left to decide.
 */
using System.IO;
using System.Linq;
using MELROVAN.Core;
using Xunit;
using static MELROVAN.Core.AchievementId;
using static MELROVAN.Tests.Core.SpotMarketTests;

namespace MELROVAN.Tests.Core;

public class AchievementTests
{
    [Fact]
    public void AwardsQueueOnceAndMasterFollowsTheRest()
    {
        // A fresh state has an empty pending queue.
        var state = new TradingAchievementState();
        state.Award(NewTrader);
        state.Award(FirstProfit);
        // A repeated award is ignored, so the queue keeps two entries in award order.
        state.Award(NewTrader);
        Assert.Equal(new[] { NewTrader, FirstProfit }, state.Pending);
        // AcknowledgeFirst drops only the head of the queue.
        state.AcknowledgeFirst();
        Assert.Equal(new[] { FirstProfit }, state.Pending);

        // Awards every catalogue entry except Master and Leaderboard, so one non-master
        // achievement is still missing and AllComplete stays false.
        foreach (var item in AchievementCatalog.All.Where(d => d.Id != Master && d.Id != Leaderboard)) state.Award(item.Id);
        Assert.False(state.AllComplete);
        // Completing the last non-master achievement brings Master in automatically.
        state.Award(Leaderboard);
        Assert.True(state.AllComplete);
        // Master is queued directly after the award that completed the set.
        Assert.Equal(new[] { Leaderboard, Master }, state.Pending.TakeLast(2));
    }

    [Fact]
    public void StateRoundTripsAndKeepsThePendingOrder()
    {
        // Initialized is set so the flag byte is written as 1 and its round trip is checked too.
        var state = new TradingAchievementState { Initialized = true };
        state.Award(FirstProfit);
        state.Award(NewTrader);
        // Markets are added out of numeric order, so byte-equal re-export also checks that order
        // survives.
        state.DoubledMarkets.Add(1115);
        state.DoubledMarkets.Add(1002);
        state.PurchasedKinds.Add(2001);
        // FullPositions maps a market to the open tick of its recorded full position.
        state.FullPositions[1002] = 360;

        byte[] bytes = Save(state.Export);
        var copy = TradingAchievementState.Import(Reader(bytes));
        // Re-exporting the copy gives the same bytes, so nothing was dropped or reordered by
        // Import.
        Assert.Equal(bytes, Save(copy.Export));
        // Pending keeps award order (FirstProfit before NewTrader), not id order.
        Assert.Equal(new[] { FirstProfit, NewTrader }, copy.Pending);
        Assert.Equal(360, copy.FullPositions[1002]);
    }

    [Theory]
    [InlineData(2, 0, new[] { 0 }, new int[0], new int[0], 0L)] // version
    [InlineData(1, 2, new[] { 0 }, new int[0], new int[0], 0L)] // flag byte
    [InlineData(1, 0, new[] { 0, 0 }, new int[0], new int[0], 0L)] // completed twice
    [InlineData(1, 0, new[] { 99 }, new int[0], new int[0], 0L)] // unknown id
    [InlineData(1, 0, new[] { 0 }, new[] { 1 }, new int[0], 0L)] // pending but not completed
    [InlineData(1, 0, new[] { 0 }, new[] { 0, 0 }, new int[0], 0L)] // pending twice
    [InlineData(1, 0, new[] { 0 }, new int[0], new[] { 5, 5 }, 0L)] // market twice
    [InlineData(1, 0, new[] { 0 }, new int[0], new int[0], -1L)] // negative open tick
    public void ImportRefusesBadState(int version, int initialized, int[] completed, int[] pending, int[] doubled, long openTick)
    {
        // Hand-built layout: version int, flag byte, four int lists (completed, pending, doubled
        // markets, and a fourth list left empty), then a one-entry map from market 1002 to a long
        // open tick. Each row breaks one rule and keeps the rest valid.
        byte[] bytes = Save(w =>
        {
            w.Write(version); w.Write((byte)initialized);
            foreach (var list in new[] { completed, pending, doubled, new int[0] })
            {
                w.Write(list.Length);
                foreach (int value in list) w.Write(value);
            }
            // Map count 1, key 1002, then the open tick that the last row makes negative.
            w.Write(1); w.Write(1002); w.Write(openTick);
        });
        Assert.Throws<InvalidDataException>(() => TradingAchievementState.Import(Reader(bytes)));
    }

    [Fact]
    public void FullPositionOpenAndLossesAreTracked()
    {
        // Tracked attaches the tracker before the market is anchored and funded, so every later
        // event reaches it.
        var (book, state) = Tracked();
        var copper = book.Get(1002);
        // MarginForAllocation(100, 100) spends the whole balance at 100x, so this open earns
        // NewTrader and FullLeverage in that order.
        copper.Open(PositionSide.Long, copper.MarginForAllocation(100, 100), 100, 100);
        Assert.Equal(new[] { NewTrader, FullLeverage }, state.Pending);
        copper.AdvanceTo(60); // seen on the quote, about half the margin under water
        Assert.True(state.Completed(FloatingLoss));
        // By tick 240 the adverse move has liquidated the position, and since it was the recorded
        // full position, FullLiquidation is awarded.
        copper.AdvanceTo(240);
        Assert.True(copper.LastSettlement.Liquidated);
        Assert.True(state.Completed(FullLiquidation));
    }

    [Fact]
    public void FullLiquidationNeedsTheRecordedFullPosition()
    {
        var (book, state) = Tracked();
        var copper = book.Get(1002);
        copper.SetFeeRate(0.009m); // a 100x long is liquidated right at open
        // Half the balance at 100x is liquidated at open, but a half allocation is not a full
        // position, so neither full-position award is given.
        copper.Open(PositionSide.Long, copper.MarginForAllocation(50, 100), 100, 50);
        Assert.True(copper.LastSettlement.Liquidated);
        Assert.False(state.Completed(FullLiquidation));
        Assert.False(state.Completed(FullLeverage));
        // A whole-balance 100x open at the same fee is also liquidated at once, and because it was
        // recorded as full first, FullLiquidation counts.
        copper.Open(PositionSide.Long, copper.MarginForAllocation(100, 100), 100, 100);
        Assert.True(state.Completed(FullLiquidation));

        // A record left from another position (opened at another tick) does not count.
        book = new MarketBook(true);
        copper = book.Get(1002);
        copper.SetFeeRate(0.008m);
        copper.AdvanceTo(0);
        copper.Deposit(1000);
        // This position opens at tick 0 before any tracker exists, so no full-position record is
        // made for it.
        copper.Open(PositionSide.Long, 10m, 100, 100);
        state = new TradingAchievementState();
        // The stale record names tick 30, which does not match the position's open tick of 0.
        state.FullPositions[1002] = 30;
        // Constructing the tracker hooks it into the book; the object itself is not kept.
        new AchievementTracker(book, state);
        // The liquidation at 60 is seen but not awarded, because the recorded tick belongs to
        // another position.
        copper.AdvanceTo(60);
        Assert.True(copper.LastSettlement.Liquidated);
        Assert.False(state.Completed(FullLiquidation));
    }

    [Fact]
    public void ProfitableClosesAwardFirstAndQuickProfit()
    {
        var (book, state) = Tracked();
        var copper = book.Get(1002);
        copper.AdvanceTo(300);
        // Opens at tick 300 and closes at 600 after rising quotes, giving a profit.
        copper.Open(PositionSide.Long, 100m, 10);
        copper.AdvanceTo(600);
        copper.Close();
        Assert.True(copper.LastSettlement.NetPnL > 0m);
        Assert.True(state.Completed(FirstProfit));
        // A profitable close earns FirstProfit, but a 300-tick hold is too long for QuickProfit.
        Assert.False(state.Completed(QuickProfit)); // held 300 ticks

        copper.AdvanceTo(660);
        // Held only from 660 to 720, this profitable trade qualifies for QuickProfit.
        copper.Open(PositionSide.Long, 100m, 10);
        copper.AdvanceTo(720);
        copper.Close();
        Assert.True(copper.LastSettlement.NetPnL > 0m);
        Assert.True(state.Completed(QuickProfit));

        var coin = book.Get(MarketCatalog.BuildingCoin);
        coin.Deposit(100);
        // Any open on the coin market earns CoinTrader; a short is enough.
        coin.Open(PositionSide.Short, 10m, 1);
        Assert.True(state.Completed(CoinTrader));
    }

    [Fact]
    public void InitializeAwardsWhatAnOlderSaveAlreadyShows()
    {
        // The book's history is built with no tracker attached, so nothing is awarded while it
        // happens.
        var book = new MarketBook(true);
        var copper = book.Get(1002);
        copper.AdvanceTo(0);
        copper.AdvanceTo(300);
        copper.Deposit(1000);
        copper.Open(PositionSide.Long, 100m, 10);
        copper.AdvanceTo(600);
        copper.Close();
        var coin = book.Get(MarketCatalog.BuildingCoin);
        coin.Deposit(100);
        coin.Open(PositionSide.Long, 10m, 1);

        var tracker = new AchievementTracker(book, new TradingAchievementState());
        // Constructing the tracker awards nothing by itself.
        Assert.Empty(tracker.State.Pending);
        // Initialize scans the book and awards what the earlier trades already show.
        tracker.Initialize();
        Assert.True(tracker.State.Initialized);
        // The ids are sorted because only the set of awards, not their queue order, is checked
        // here.
        Assert.Equal(new[] { NewTrader, FirstProfit, CoinTrader }, tracker.State.Pending.OrderBy(id => id));
    }

    [Fact]
    public void ObserversDetachOnceEverythingIsComplete()
    {
        var quotesDone = new TradingAchievementState();
        // With these three done, every market keeps its observer but has quote observation
        // switched off.
        foreach (var id in new[] { FloatingLoss, PatientCapital, A9 }) quotesDone.Award(id);
        var book = new MarketBook(true);
        new AchievementTracker(book, quotesDone);
        Assert.All(book.Markets, m => Assert.True(m.AchievementObserver != null && !m.ObserveAchievementQuotes));

        var done = new TradingAchievementState();
        // With every achievement done, the tracker attaches no observer at all.
        foreach (var item in AchievementCatalog.All) done.Award(item.Id);
        book = new MarketBook(true);
        new AchievementTracker(book, done);
        Assert.All(book.Markets, m => Assert.True(m.AchievementObserver == null && !m.ObserveAchievementQuotes));
    }

    /// <summary>
    /// Returns tracker.State, the same object the tracker updates, so tests read awards directly
    /// from it.
    /// </summary>
    private static (MarketBook, TradingAchievementState) Tracked()
    {
        var book = new MarketBook(true);
        var tracker = new AchievementTracker(book, new TradingAchievementState());
        book.Get(1002).AdvanceTo(0);
        book.Get(1002).Deposit(1000);
        return (book, tracker.State);
    }
}
