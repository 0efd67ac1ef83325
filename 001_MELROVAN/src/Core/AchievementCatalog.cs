/*
 * Defines the trading achievements, keeps the player's progress toward them, and turns market
 * events into awards. AchievementCatalog is the fixed list of definitions, and
 * TradingAchievementState holds completed and pending awards plus the working sets some awards
 * need. AchievementTracker hooks a callback onto each market in the MarketBook. Initialize scans
 * positions that already exist, and later Opened, Settled, Purchased and Quote events feed the
 * checks, each of which calls Award. After each event, RefreshMonitoring turns quote events on or
 * off. It detaches every market once the Master award is earned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MELROVAN.Core;

public static class AchievementCatalog
{
    /// <summary>
    /// Master must stay in this list, because Award treats every other entry as a requirement for
    /// Master.
    /// </summary>
    public static readonly IReadOnlyList<AchievementDefinition> All = Array.AsReadOnly(new[]
    {
        new AchievementDefinition(AchievementId.NewTrader, "交易新人", "开仓第一笔交易"),
        new AchievementDefinition(AchievementId.FirstProfit, "第一桶金", "从一笔交易中获利"),
        new AchievementDefinition(AchievementId.FloatingLoss, "浮亏不算亏", "某笔持仓达到10%浮亏"),
        new AchievementDefinition(AchievementId.FullLeverage, "韭卡洛斯", "满仓100x杠杆交易"),
        new AchievementDefinition(AchievementId.QuickProfit, "短线擒龙", "开仓后2根k线内平仓并获利"),
        new AchievementDefinition(AchievementId.PatientCapital, "耐心资本", "某笔持仓超过1000根k线"),
        new AchievementDefinition(AchievementId.ValueInvesting, "价值投资", "在0.8及以下价格开仓做多并以1及以上价格平仓"),
        new AchievementDefinition(AchievementId.FullLiquidation, "血本无归", "满仓爆仓"),
        new AchievementDefinition(AchievementId.ProfitRoundTrip, "盈亏同源", "某物品累计收益达到100%及以上后全部亏损(不能提取过该物品)"),
        new AchievementDefinition(AchievementId.TenPositions, "开超市", "同时具有10笔或以上持仓"),
        new AchievementDefinition(AchievementId.CoinTrader, "炒币", "首次在建筑币市场开仓"),
        new AchievementDefinition(AchievementId.TenBuildings, "逛超市", "累计换取10种不同的建筑"),
        new AchievementDefinition(AchievementId.BigPurchase, "进货", "一次性兑换超过100个同类建筑"),
        new AchievementDefinition(AchievementId.A9, "A9", "持有超过100,000,000建筑币"),
        new AchievementDefinition(AchievementId.BuildingFreedom, "建筑自由", "赚取1,000,000,000建筑币"),
        new AchievementDefinition(AchievementId.NoFactory, "工厂？不需要了！", "累计收益100000宇宙矩阵"),
        new AchievementDefinition(AchievementId.Leaderboard, "龙虎榜一", "某物品累计收益率超过10000%(不能提取过该物品)"),
        new AchievementDefinition(AchievementId.Master, "投资达人", "完成其余全部成就"),
    });

    /// <summary>
    /// First throws InvalidOperationException when the id has no entry, so every enum value passed
    /// here needs a definition.
    /// </summary>
    public static AchievementDefinition Find(AchievementId id) => All.First(item => item.Id == id);
}

public sealed class TradingAchievementState
{
    /// <summary>
    /// Awards in the order they were earned, waiting to be shown; AcknowledgeFirst removes them
    /// from the front.
    /// </summary>
    private readonly List<AchievementId> _pending = new();
    private readonly HashSet<AchievementId> _completed = new();
    /// <summary>
    /// Item ids whose market reached a return ratio of at least 1 with nothing withdrawn, the first
    /// half of the ProfitRoundTrip check.
    /// </summary>
    internal readonly HashSet<int> DoubledMarkets = new();
    internal readonly HashSet<int> PurchasedKinds = new();
    /// <summary>
    /// Maps item id to the open tick of a position opened with first == 100, so a later liquidation
    /// can be matched to that same position.
    /// </summary>
    internal readonly Dictionary<int, long> FullPositions = new();
    /// <summary>
    /// Set by AchievementTracker.Initialize so that the one-time scan of existing positions runs
    /// once per saved state.
    /// </summary>
    internal bool Initialized;

    public int CompletedCount => _completed.Count;
    public int PurchasedKindCount => PurchasedKinds.Count;
    public IReadOnlyList<AchievementId> Pending => _pending;
    public bool Completed(AchievementId id) => _completed.Contains(id);
    public bool AllComplete => Completed(AchievementId.Master);
    /// <summary>
    /// Only these three awards are checked on quotes, so quote events can be turned off once all
    /// three are done.
    /// </summary>
    public bool NeedsQuotes => !Completed(AchievementId.FloatingLoss) ||
                               !Completed(AchievementId.PatientCapital) ||
                               !Completed(AchievementId.A9);
    public void ClearPending() => _pending.Clear();
    /// <summary>
    /// Does nothing on an empty queue.
    /// </summary>
    public void AcknowledgeFirst() { if (_pending.Count > 0) _pending.RemoveAt(0); }

    /// <summary>
    /// A repeated id returns at once, so callers may award freely and an id is never queued twice.
    /// </summary>
    internal void Award(AchievementId id)
    {
        if (!_completed.Add(id)) return;
        _pending.Add(id);
        // Once its award is earned, each working set is cleared, because nothing reads it again
        // after its achievement is complete.
        if (id == AchievementId.FullLiquidation) FullPositions.Clear();
        if (id == AchievementId.ProfitRoundTrip) DoubledMarkets.Clear();
        if (id == AchievementId.TenBuildings) PurchasedKinds.Clear();
        // Any award other than Master checks whether every non-Master entry is now complete and
        // then awards Master; Master itself skips the scan.
        if (id != AchievementId.Master &&
            AchievementCatalog.All.All(item => item.Id == AchievementId.Master || Completed(item.Id)))
            Award(AchievementId.Master);
    }

    public void Export(BinaryWriter writer)
    {
        // The format is: version 1, then the Initialized flag, then five count-prefixed sections
        // in the order Import reads them.
        writer.Write(1); writer.Write(Initialized);
        writer.Write(_completed.Count);
        // Sets are written sorted so the same state always writes the same bytes. Pending keeps
        // its queue order.
        foreach (var id in _completed.OrderBy(id => id)) writer.Write((int)id);
        writer.Write(_pending.Count);
        foreach (var id in _pending) writer.Write((int)id);
        writer.Write(DoubledMarkets.Count);
        foreach (var id in DoubledMarkets.OrderBy(id => id)) writer.Write(id);
        writer.Write(PurchasedKinds.Count);
        foreach (var id in PurchasedKinds.OrderBy(id => id)) writer.Write(id);
        writer.Write(FullPositions.Count);
        foreach (var pair in FullPositions.OrderBy(pair => pair.Key))
        {
            writer.Write(pair.Key); writer.Write(pair.Value);
        }
    }

    public static TradingAchievementState Import(BinaryReader reader)
    {
        // Any version other than 1 is rejected before anything is read.
        if (reader.ReadInt32() != 1) throw new InvalidDataException("成就数据版本无效。");
        var state = new TradingAchievementState();
        // BinaryWriter writes a bool as a single byte, so only 0 or 1 is accepted here.
        var initialized = reader.ReadByte();
        if (initialized > 1) throw new InvalidDataException("成就状态无效。");
        state.Initialized = initialized == 1;
        // Completed ids must be read before pending ids, because each pending id must already be
        // completed and may not repeat.
        for (int count = Count(reader, 64); count > 0; count--)
        {
            var id = ReadId(reader);
            if (!state._completed.Add(id)) throw new InvalidDataException("成就重复。");
        }
        for (int count = Count(reader, 64); count > 0; count--)
        {
            var id = ReadId(reader);
            if (!state.Completed(id) || state._pending.Contains(id)) throw new InvalidDataException("成就提示无效。");
            state._pending.Add(id);
        }
        // Each section is capped at 256 entries and rejects duplicates, so a damaged stream fails
        // with InvalidDataException rather than loading a different state.
        for (int count = Count(reader, 256); count > 0; count--)
        {
            if (!state.DoubledMarkets.Add(reader.ReadInt32())) throw new InvalidDataException("成就市场重复。");
        }
        for (int count = Count(reader, 256); count > 0; count--)
        {
            if (!state.PurchasedKinds.Add(reader.ReadInt32())) throw new InvalidDataException("成就兑换物品重复。");
        }
        for (int count = Count(reader, 256); count > 0; count--)
        {
            int item = reader.ReadInt32();
            long tick = reader.ReadInt64();
            // A negative open tick or an item that appears twice rejects the whole import.
            if (tick < 0 || state.FullPositions.ContainsKey(item)) throw new InvalidDataException("成就持仓无效。");
            state.FullPositions.Add(item, tick);
        }
        return state;
    }

    /// <summary>
    /// Reads a section length and rejects negative values or values above maximum, before any loop
    /// uses it.
    /// </summary>
    private static int Count(BinaryReader reader, int maximum)
    {
        int count = reader.ReadInt32();
        if (count < 0 || count > maximum) throw new InvalidDataException("成就记录数量无效。");
        return count;
    }

    private static AchievementId ReadId(BinaryReader reader)
    {
        int value = reader.ReadInt32();
        // Rejects integers that do not name an AchievementId member.
        if (!Enum.IsDefined(typeof(AchievementId), value)) throw new InvalidDataException("未知成就。");
        return (AchievementId)value;
    }
}

public sealed class AchievementTracker
{
    /// <summary>
    /// Its Markets list is scanned by AttachMarkets, Initialize and the position count.
    /// </summary>
    private readonly MarketBook _book;
    /// <summary>
    /// Markets that already have the callback, so calling AttachMarkets again only hooks markets
    /// added since the last call.
    /// </summary>
    private readonly HashSet<MarginMarket> _attached = new();
    public readonly TradingAchievementState State;
    /// <summary>
    /// Last quote-monitoring setting pushed to the markets, so RefreshMonitoring can skip updates
    /// that change nothing.
    /// </summary>
    private bool _quotes;

    public AchievementTracker(MarketBook book, TradingAchievementState state)
    {
        _book = book;
        State = state;
        _quotes = state.NeedsQuotes;
        AttachMarkets();
    }

    public void AttachMarkets()
    {
        foreach (var market in _book.Markets)
        {
            if (!_attached.Add(market)) continue;
            // When every award is already done, new markets get no observer and no quote events.
            market.AchievementObserver = State.AllComplete ? null : Observe;
            market.ObserveAchievementQuotes = !State.AllComplete && State.NeedsQuotes;
        }
    }

    public void Initialize()
    {
        // Runs once per state. It catches positions and profits that existed before tracking
        // began, which would never produce an Opened or Settled event.
        if (State.Initialized) return;
        State.Initialized = true;
        foreach (var market in _book.Markets)
        {
            // An open position counts as a trade already made, and a positive realized PnL below
            // counts as a profitable one.
            if (market.Position != null)
            {
                State.Award(AchievementId.NewTrader);
                if (market.State.ItemId == MarketCatalog.BuildingCoin) State.Award(AchievementId.CoinTrader);
            }
            if (market.State.RealizedPnL > 0)
            {
                State.Award(AchievementId.NewTrader);
                State.Award(AchievementId.FirstProfit);
            }
            ObserveMetrics(market);
            ObserveQuote(market);
        }
        ObservePositionCount();
        RefreshMonitoring();
    }

    /// <summary>
    /// For Opened, a first of 100 drives the leverage and full-position checks. For Purchased,
    /// first is the item kind and second is the quantity.
    /// </summary>
    private void Observe(MarginMarket market, AchievementEvent kind, int first, int second)
    {
        // Returns early even if the observer is still attached, so no award can follow Master.
        if (State.AllComplete) return;
        int item = market.State.ItemId;
        if (kind == AchievementEvent.Opened)
        {
            State.Award(AchievementId.NewTrader);
            if (item == MarketCatalog.BuildingCoin) State.Award(AchievementId.CoinTrader);
            // Any other value drops the market's full-position record, so a later liquidation
            // there cannot count as FullLiquidation.
            if (first == 100)
            {
                if (market.Position!.Leverage == 100)
                    State.Award(AchievementId.FullLeverage);
                // The open tick is stored so that a settlement can prove it closed this same
                // position.
                if (!State.Completed(AchievementId.FullLiquidation))
                    State.FullPositions[item] = market.Position.OpenTick;
            }
            else State.FullPositions.Remove(item);
            ObservePositionCount();
            ObserveQuote(market);
        }
        else if (kind == AchievementEvent.Settled)
        {
            // A profit only counts when the position was not liquidated, and QuickProfit also
            // needs the close within 120 ticks of the open.
            var settlement = market.LastSettlement;
            if (!settlement.Liquidated && settlement.NetPnL > 0)
            {
                State.Award(AchievementId.FirstProfit);
                if (settlement.CloseTick - settlement.OpenTick <= 120)
                    State.Award(AchievementId.QuickProfit);
            }
            // Example: a long opened at 0.8 and closed at 1.0 qualifies, while an entry of 0.81
            // does not.
            if (!settlement.Liquidated && settlement.Side == PositionSide.Long &&
                settlement.EntryPrice <= 0.8m && settlement.ExitPrice >= 1)
                State.Award(AchievementId.ValueInvesting);
            // Awarded only when the liquidated position has the same open tick as the one recorded
            // at full size.
            if (settlement.Liquidated && State.FullPositions.TryGetValue(item, out long opened) &&
                opened == settlement.OpenTick)
                State.Award(AchievementId.FullLiquidation);
            // Removed after every settlement, so each record covers only one position.
            State.FullPositions.Remove(item);
            // Needs a market that was doubled earlier, a losing settlement, deposits but no
            // withdrawals, and equity now below 1.
            if (!State.Completed(AchievementId.ProfitRoundTrip) && State.DoubledMarkets.Contains(item) &&
                settlement.NetPnL < 0 && market.State.TotalWithdrawn == 0 &&
                market.State.TotalDeposited > 0 && market.Equity < 1)
                State.Award(AchievementId.ProfitRoundTrip);
        }
        else if (kind == AchievementEvent.Purchased)
        {
            if (!State.Completed(AchievementId.TenBuildings))
            {
                State.PurchasedKinds.Add(first);
                if (State.PurchasedKinds.Count >= 10) State.Award(AchievementId.TenBuildings);
            }
            // Checked on every purchase, whether or not TenBuildings is complete.
            if (second > 100) State.Award(AchievementId.BigPurchase);
        }
        // Quote events only check floating values, while every other event rechecks the cumulative
        // realized metrics.
        if (kind == AchievementEvent.Quote) ObserveQuote(market);
        else ObserveMetrics(market);
        RefreshMonitoring();
    }

    private void ObserveMetrics(MarginMarket market)
    {
        var state = market.State;
        // The return-based checks apply only to markets that have never been withdrawn from.
        if (state.TotalWithdrawn == 0 && (!State.Completed(AchievementId.ProfitRoundTrip) ||
            !State.Completed(AchievementId.Leaderboard)))
        {
            var ratio = AccountPerformance.ReturnRatio(state.RealizedPnL, state.TotalDeposited, state.TotalWithdrawn);
            // A ratio of at least 1 marks the market for ProfitRoundTrip, and a ratio above 100
            // earns Leaderboard.
            if (ratio >= 1 && !State.Completed(AchievementId.ProfitRoundTrip)) State.DoubledMarkets.Add(state.ItemId);
            if (ratio > 100) State.Award(AchievementId.Leaderboard);
        }
        // A withdrawal removes the market from the round-trip candidates for good.
        if (state.TotalWithdrawn > 0) State.DoubledMarkets.Remove(state.ItemId);
        if (state.ItemId == MarketCatalog.BuildingCoin)
        {
            ObserveCoinEquity(market);
            if (state.RealizedPnL >= 1_000_000_000m) State.Award(AchievementId.BuildingFreedom);
        }
        // NoFactory uses a fixed item id and a realized PnL threshold of 100,000.
        if (state.ItemId == 6006 && state.RealizedPnL >= 100_000m) State.Award(AchievementId.NoFactory);
    }

    private void ObserveQuote(MarginMarket market)
    {
        var position = market.Position;
        if (position != null)
        {
            // Example: margin 200 with unrealized PnL of -20 gives -0.1, which qualifies.
            if (!State.Completed(AchievementId.FloatingLoss) &&
                market.UnrealizedPnL / position.Margin <= -0.1m)
                State.Award(AchievementId.FloatingLoss);
            // Held duration comes from AccountPerformance.HeldCandles, using the position's open
            // tick and the market's last tick.
            if (!State.Completed(AchievementId.PatientCapital) &&
                AccountPerformance.HeldCandles(position.OpenTick, market.State.LastGameTick) > 1000)
                State.Award(AchievementId.PatientCapital);
        }
        if (market.State.ItemId == MarketCatalog.BuildingCoin) ObserveCoinEquity(market);
    }

    /// <summary>
    /// A9 looks at current equity, not realized PnL, and so it is checked on quotes as well as on
    /// metric updates.
    /// </summary>
    private void ObserveCoinEquity(MarginMarket market)
    {
        if (!State.Completed(AchievementId.A9) && market.Equity > 100_000_000m)
            State.Award(AchievementId.A9);
    }

    /// <summary>
    /// Counts open positions across all markets in the book, not only the market that raised the
    /// event.
    /// </summary>
    private void ObservePositionCount()
    {
        if (!State.Completed(AchievementId.TenPositions) &&
            _book.Markets.Count(market => market.Position != null) >= 10)
            State.Award(AchievementId.TenPositions);
    }

    /// <summary>
    /// Quote monitoring stays on while any of FloatingLoss, PatientCapital or A9 is open. After
    /// Master, the loop always runs and clears every observer.
    /// </summary>
    private void RefreshMonitoring()
    {
        bool needed = State.NeedsQuotes && !State.AllComplete;
        if (_quotes == needed && !State.AllComplete) return;
        _quotes = needed;
        foreach (var market in _attached)
        {
            market.ObserveAchievementQuotes = needed;
            if (State.AllComplete) market.AchievementObserver = null;
        }
    }
}
