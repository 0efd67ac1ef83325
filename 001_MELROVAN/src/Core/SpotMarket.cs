/*
 * Simulates one item's spot market against game time and keeps the account traded on it. A mid
 * price moves in fixed tick steps driven by a seeded xorshift generator and a decaying momentum,
 * and bid and ask come from it with a fixed spread, so trades never move the price. Buy and Sell
 * convert between items and settlement balance at those quotes plus a fee, while Deposit and
 * Withdraw only change stock and their running totals. AdvanceTo has to be fed game ticks to move
 * the price, and its first call anchors time. Export and Import round-trip the full state and
 * check the rules it keeps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MELROVAN.Core;

public sealed class SpotMarket
{
    /// <summary>
    /// Copper is the item used when no id is given.
    /// </summary>
    public const int DefaultItemId = MarketCatalog.Copper;
    // Quotes evolve independently from player trading and follow game time.
    public const long QuoteIntervalTicks = 300L;
    /// <summary>
    /// The history and log lists are trimmed to these sizes by dropping the oldest entry, and
    /// Import rejects longer saved lists.
    /// </summary>
    public const int HistoryLimit = 120;
    public const int LogLimit = 10;
    /// <summary>
    /// Import accepts only this magic and version, and reads fields in the exact order Export
    /// writes them.
    /// </summary>
    private const int Magic = 0x4658534D;
    private const int FormatVersion = 1;
    /// <summary>
    /// Upper bound on the UTF-8 byte length of one imported log entry.
    /// </summary>
    private const int MaxLogBytes = 1024;
    private const long MaxCatchUpSteps = 2880;

    /// <summary>
    /// Each price step is clamped into this range, and Import rejects saved prices outside it.
    /// </summary>
    private static readonly decimal MinMidPrice = 0.20m;
    private static readonly decimal MaxMidPrice = 5.00m;
    /// <summary>
    /// Bid sits 0.5% below mid and ask 0.5% above it, before rounding to millionths.
    /// </summary>
    private static readonly decimal HalfSpread = 0.005m;
    /// <summary>
    /// Fees and quotes are rounded at millionths.
    /// </summary>
    private static readonly decimal FeeScale = 1000000m;
    private static readonly decimal PriceScale = 1000000m;
    /// <summary>
    /// Writes no byte order mark, and invalid bytes throw instead of being replaced. That exception
    /// is an ArgumentException, which Import wraps as InvalidDataException.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    private readonly MarketState _state;
    private readonly List<PricePoint> _history = new List<PricePoint>();
    private readonly List<string> _recentLogs = new List<string>();
    private readonly IReadOnlyList<PricePoint> _historyView;
    private readonly IReadOnlyList<string> _logView;
    private readonly decimal _feeRate;
    /// <summary>
    /// Step length for price moves, from 1 to QuoteIntervalTicks. Export does not write it, so an
    /// imported market starts at the default.
    /// </summary>
    private long _quoteIntervalTicks = QuoteIntervalTicks;

    /// <summary>
    /// Accepts 1 to QuoteIntervalTicks. When the anchored clock already lies a full new interval
    /// past the last step, a point at the unchanged mid is added at LastGameTick and the step clock
    /// moves there. Example: last step at 600, LastGameTick 850 and new interval 60 add a point at
    /// 850.
    /// </summary>
    internal void UseQuoteInterval(long ticks)
    {
        if (ticks <= 0 || ticks > QuoteIntervalTicks) throw new ArgumentOutOfRangeException(nameof(ticks));
        _quoteIntervalTicks = ticks;
        if (_state.HasTimeAnchor && _state.LastGameTick - _lastPriceTick >= ticks)
            AddPricePoint(_lastPriceTick = _state.LastGameTick, _state.MidPrice);
    }
    /// <summary>
    /// Throws for a negative tick or one before LastGameTick. A first or later tick re-anchors
    /// without clearing history and without price steps, so the skipped time does not move the
    /// price; the same tick changes nothing.
    /// </summary>
    internal void ResumeClockAt(long gameTick)
    {
        if (gameTick < 0 || (_state.HasTimeAnchor && gameTick < _state.LastGameTick)) throw new InvalidOperationException("恢复行情时间无效。");
        if (!_state.HasTimeAnchor || gameTick > _state.LastGameTick) AnchorTime(gameTick, false);
    }

    /// <summary>
    /// Xorshift state; it starts from a non-zero seed, and xorshift keeps any non-zero state
    /// non-zero.
    /// </summary>
    private uint _randomState;
    /// <summary>
    /// Decaying drift term. The update in AdvanceTo keeps it within ±0.02 when it starts there,
    /// which Import checks.
    /// </summary>
    private decimal _momentum;
    /// <summary>
    /// Tick of the latest price step; it is never after LastGameTick.
    /// </summary>
    private long _lastPriceTick;

    public MarketState State => _state;
    public IReadOnlyList<PricePoint> History => _historyView;
    public IReadOnlyList<string> RecentLogs => _logView;

    /// <summary>
    /// Quotes are derived from the current mid each time they are read.
    /// </summary>
    public decimal Bid => QuoteBid(_state.MidPrice);
    public decimal Ask => QuoteAsk(_state.MidPrice);
    public decimal FeeRate => _feeRate;

    /// <summary>
    /// Validates the id, fee rate and seed, then starts at mid 1 with no time anchor, balance,
    /// stock or history.
    /// </summary>
    public SpotMarket(
        int itemId = DefaultItemId,
        decimal feeRate = 0.01m,
        uint seed = 0x9E3779B9u)
    {
        if (itemId <= 0)
        {
            throw new InvalidOperationException("物品编号必须为正整数。");
        }

        if (feeRate < 0m || feeRate >= 1m)
        {
            throw new InvalidOperationException("手续费率必须大于等于0且小于1。");
        }

        if (seed == 0)
        {
            throw new InvalidOperationException("行情随机种子不能为0。");
        }

        _state = new MarketState { ItemId = itemId, MidPrice = 1m };
        _feeRate = feeRate;
        _randomState = seed;
        _historyView = _history.AsReadOnly();
        _logView = _recentLogs.AsReadOnly();
    }

    /// <summary>
    /// Ask times quantity, plus the rounded-up fee. Example: 100 items at ask 1.005 and rate 0.01
    /// give gross 100.5, fee 1.005 and total 101.505. Decimal overflow is reported as
    /// InvalidOperationException.
    /// </summary>
    public decimal GetBuyTotal(long quantity)
    {
        RequirePositive(quantity);

        try
        {
            decimal gross = quantity * Ask;
            return gross + CalculateFee(gross);
        }
        catch (OverflowException exception)
        {
            throw NumericRangeError(exception);
        }
    }

    /// <summary>
    /// Bid times quantity, minus the fee. Example: 100 items at bid 0.995 and rate 0.01 give 99.5 -
    /// 0.995 = 98.505.
    /// </summary>
    public decimal GetSellNet(long quantity)
    {
        RequirePositive(quantity);

        try
        {
            decimal gross = quantity * Bid;
            return gross - CalculateFee(gross);
        }
        catch (OverflowException exception)
        {
            throw NumericRangeError(exception);
        }
    }

    public string Buy(long quantity)
    {
        decimal total = GetBuyTotal(quantity);
        // The total already includes the fee, so the balance never goes below zero.
        if (total > _state.SettlementBalance)
        {
            throw new InvalidOperationException("该物品市场的结算额度不足（总价已含手续费）。");
        }

        long nextQuantity;
        try
        {
            // All checks and sums run before any field changes, so a throw leaves the account as
            // it was.
            nextQuantity = checked(_state.ItemQuantity + quantity);
        }
        catch (OverflowException exception)
        {
            throw NumericRangeError(exception);
        }

        _state.ItemQuantity = nextQuantity;
        _state.SettlementBalance -= total;
        return AddLog("买入 " + Number(quantity) + "，含费支出 " + Money(total) + " 额度。");
    }

    public string Sell(long quantity)
    {
        RequirePositive(quantity);
        // Only stock on hand can be sold.
        if (quantity > _state.ItemQuantity)
        {
            throw new InvalidOperationException("可卖出的物品不足；现货交易不能卖空。");
        }

        decimal net = GetSellNet(quantity);
        decimal nextBalance;
        try
        {
            // Decimal addition throws OverflowException on its own, without a checked block.
            nextBalance = _state.SettlementBalance + net;
        }
        catch (OverflowException exception)
        {
            throw NumericRangeError(exception);
        }

        _state.ItemQuantity -= quantity;
        _state.SettlementBalance = nextBalance;
        return AddLog("卖出 " + Number(quantity) + "，扣费到账 " + Money(net) + " 额度。");
    }

    /// <summary>
    /// Adds stock without touching the balance; the total feeds NetDeliveredGain.
    /// </summary>
    public string Deposit(long quantity)
    {
        RequirePositive(quantity);
        long nextQuantity;
        long nextDeposited;
        try
        {
            nextQuantity = checked(_state.ItemQuantity + quantity);
            nextDeposited = checked(_state.TotalDeposited + quantity);
        }
        catch (OverflowException exception) { throw NumericRangeError(exception); }
        _state.ItemQuantity = nextQuantity;
        _state.TotalDeposited = nextDeposited;
        return AddLog("入库 " + Number(quantity) + " 个物品。");
    }

    /// <summary>
    /// Removes stock without paying out any balance.
    /// </summary>
    public string Withdraw(long quantity)
    {
        RequirePositive(quantity);
        if (quantity > _state.ItemQuantity)
        {
            throw new InvalidOperationException("可提取的物品库存不足。");
        }

        long nextWithdrawn;
        try
        {
            nextWithdrawn = checked(_state.TotalWithdrawn + quantity);
        }
        catch (OverflowException exception)
        {
            throw NumericRangeError(exception);
        }

        _state.ItemQuantity -= quantity;
        _state.TotalWithdrawn = nextWithdrawn;
        return AddLog("提取 " + Number(quantity) + " 个物品。");
    }

    /// <summary>
    /// The first call anchors the clock. A tick before LastGameTick re-anchors and clears history
    /// but keeps the account. Otherwise each whole interval since the last step produces one price
    /// step, and the remainder carries over. Example at interval 300: a last step at 1000 and
    /// gameTick 1700 give 2 steps, a last step at 1600 and LastGameTick 1700.
    /// </summary>
    public void AdvanceTo(long gameTick)
    {
        if (gameTick < 0)
        {
            throw new InvalidOperationException("游戏逻辑时间不能为负数。");
        }

        if (!_state.HasTimeAnchor)
        {
            AnchorTime(gameTick, clearHistory: false);
            return;
        }

        if (gameTick < _state.LastGameTick)
        {
            AnchorTime(gameTick, clearHistory: true);
            AddLog("游戏时间回退，行情已重新同步；账户资产保持不变。");
            return;
        }

        long elapsedSteps = (gameTick - _lastPriceTick) / _quoteIntervalTicks;
        // More than 864000 ticks of steps (2880 at interval 300) are not replayed; instead the
        // clock re-anchors and history is cleared.
        if (elapsedSteps > 864000 / _quoteIntervalTicks)
        {
            AnchorTime(gameTick, clearHistory: true);
            AddLog("游戏时间跨度过大，行情已重新同步。");
            return;
        }

        for (long step = 0; step < elapsedSteps; step++)
        {
            decimal noise = NextNoise();
            // Momentum keeps 88% of itself plus a share of fresh noise. The price is pulled 0.6%
            // of its gap toward 1, then moved by momentum plus noise scaled to itself, clamped and
            // rounded to 8 places. Example: mid 2 with zero momentum and noise gives 2 - 0.006 =
            // 1.994.
            _momentum = _momentum * 0.88m + noise * 0.0024m;
            decimal nextPrice = _state.MidPrice
                + (1m - _state.MidPrice) * 0.006m
                + (_state.MidPrice * (_momentum + noise * 0.008m));
            nextPrice = Math.Max(MinMidPrice, Math.Min(MaxMidPrice, nextPrice));
            _state.MidPrice = Decimal.Round(nextPrice, 8, MidpointRounding.AwayFromZero);
            _lastPriceTick += _quoteIntervalTicks;
            AddPricePoint(_lastPriceTick, _state.MidPrice);
        }

        _state.LastGameTick = gameTick;
    }

    /// <summary>
    /// Writes the header, the account and quote fields, the history as tick and mid pairs, and then
    /// each log as a byte length followed by UTF-8 bytes. Bid and ask are not stored, since Import
    /// rebuilds them from each mid.
    /// </summary>
    public void Export(BinaryWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }

        writer.Write(Magic);
        writer.Write(FormatVersion);
        writer.Write(_state.ItemId);
        writer.Write(_state.ItemQuantity);
        writer.Write(_state.SettlementBalance);
        writer.Write(_state.TotalDeposited);
        writer.Write(_state.TotalWithdrawn);
        writer.Write(_state.MidPrice);
        writer.Write(_feeRate);
        writer.Write(_randomState);
        writer.Write(_momentum);
        writer.Write(_state.HasTimeAnchor);
        writer.Write(_state.LastGameTick);
        writer.Write(_lastPriceTick);

        writer.Write(_history.Count);
        foreach (var point in _history)
        {
            writer.Write(point.GameTick);
            writer.Write(point.MidPrice);
        }

        writer.Write(_recentLogs.Count);
        foreach (var log in _recentLogs)
        {
            byte[] bytes = StrictUtf8.GetBytes(log);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }

    /// <summary>
    /// Reads the fields in Export order and checks each against the rules a live market keeps. The
    /// market is returned only when every check passes, and failures surface as
    /// InvalidDataException.
    /// </summary>
    public static SpotMarket Import(BinaryReader reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        try
        {
            if (reader.ReadInt32() != Magic)
            {
                throw new InvalidDataException("不是FXDSP市场存档。");
            }

            if (reader.ReadInt32() != FormatVersion)
            {
                throw new InvalidDataException("不支持的FXDSP市场存档版本。");
            }

            int itemId = reader.ReadInt32();
            long quantity = reader.ReadInt64();
            decimal balance = reader.ReadDecimal();
            long deposited = reader.ReadInt64();
            long withdrawn = reader.ReadInt64();
            decimal midPrice = reader.ReadDecimal();
            decimal feeRate = reader.ReadDecimal();
            uint randomState = reader.ReadUInt32();
            decimal momentum = reader.ReadDecimal();
            bool hasTimeAnchor = ReadBoolean(reader);
            long lastTick = reader.ReadInt64();
            long lastPriceTick = reader.ReadInt64();
            // Stock, balance and totals must not be negative.
            if (quantity < 0 || balance < 0m || deposited < 0 || withdrawn < 0)
            {
                throw new InvalidDataException("市场存档包含负资产或负流水。");
            }

            RequireSavedPrice(midPrice);
            // The bound follows from the momentum update: if |m| ≤ 0.02 and |noise| ≤ 1, then
            // |0.88m + 0.0024 noise| ≤ 0.0176 + 0.0024 = 0.02.
            if (Math.Abs(momentum) > 0.02m)
            {
                throw new InvalidDataException("市场存档的行情动量超出有效范围。");
            }

            if (lastTick < 0 || lastPriceTick < 0 || lastPriceTick > lastTick)
            {
                throw new InvalidDataException("市场存档的逻辑时间无效。");
            }

            // AdvanceTo leaves less than one interval between the last step and LastGameTick, so a
            // larger gap cannot come from a valid run.
            if (hasTimeAnchor && lastTick - lastPriceTick >= QuoteIntervalTicks)
            {
                throw new InvalidDataException("市场存档的行情时间锚点无效。");
            }

            // An unanchored market has never seen a tick, so both ticks must be 0.
            if (!hasTimeAnchor && (lastTick != 0 || lastPriceTick != 0))
            {
                throw new InvalidDataException("未初始化市场不应包含时间锚点。");
            }

            // The constructor repeats the id, fee and seed checks, and its
            // InvalidOperationException is wrapped below.
            SpotMarket market = new SpotMarket(itemId, feeRate, randomState);
            market._state.ItemQuantity = quantity;
            market._state.SettlementBalance = balance;
            market._state.TotalDeposited = deposited;
            market._state.TotalWithdrawn = withdrawn;
            market._state.MidPrice = midPrice;
            market._state.HasTimeAnchor = hasTimeAnchor;
            market._state.LastGameTick = lastTick;
            market._lastPriceTick = lastPriceTick;
            market._momentum = momentum;

            int historyCount = ReadBoundedCount(reader, HistoryLimit, "行情历史");
            // Anchoring always adds a point, so an anchored market has history and an unanchored
            // one has none.
            if (hasTimeAnchor != historyCount > 0)
            {
                throw new InvalidDataException("市场时间锚点与行情历史不一致。");
            }

            long previousTick = -1;
            for (int i = 0; i < historyCount; i++)
            {
                long tick = reader.ReadInt64();
                decimal price = reader.ReadDecimal();
                RequireSavedPrice(price);
                // Ticks must rise strictly and must not pass lastTick.
                if (tick < 0 || tick <= previousTick || tick > lastTick)
                {
                    throw new InvalidDataException("行情历史的时间顺序无效。");
                }

                // AddPricePoint rebuilds bid and ask from each saved mid.
                market.AddPricePoint(tick, price);
                previousTick = tick;
            }

            if (historyCount > 0)
            {
                var latest = market._history[historyCount - 1];
                // The last point must be the current step at the current mid.
                if (latest.GameTick != lastPriceTick || latest.MidPrice != midPrice)
                {
                    throw new InvalidDataException("当前报价与行情历史不一致。");
                }
            }

            int logCount = ReadBoundedCount(reader, LogLimit, "交易日志");
            for (int i = 0; i < logCount; i++)
            {
                int byteCount = ReadBoundedCount(reader, MaxLogBytes, "日志文本");
                if (byteCount == 0)
                {
                    throw new InvalidDataException("市场日志不能是空文本。");
                }

                byte[] bytes = reader.ReadBytes(byteCount);
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so
                // the short read is turned into EndOfStreamException.
                if (bytes.Length != byteCount)
                {
                    throw new EndOfStreamException();
                }

                market._recentLogs.Add(StrictUtf8.GetString(bytes));
            }

            return market;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("FXDSP市场存档不完整。", exception);
        }
        catch (Exception exception) when (
            exception is ArgumentException
            || exception is InvalidOperationException
            || exception is OverflowException)
        {
            throw new InvalidDataException("FXDSP市场存档包含无效数据。", exception);
        }
    }

    /// <summary>
    /// Sets both clocks to gameTick and records the current mid there, after clearing history when
    /// asked.
    /// </summary>
    private void AnchorTime(long gameTick, bool clearHistory)
    {
        _state.HasTimeAnchor = true;
        _state.LastGameTick = gameTick;
        _lastPriceTick = gameTick;
        if (clearHistory) _history.Clear();
        AddPricePoint(gameTick, _state.MidPrice);
    }

    /// <summary>
    /// Xorshift with shifts 13, 17 and 5, mapped linearly to -1 through 1.
    /// </summary>
    private decimal NextNoise()
    {
        unchecked
        {
            uint value = _randomState;
            value ^= value << 13;
            value ^= value >> 17;
            value ^= value << 5;
            _randomState = value;
            return ((decimal)value / uint.MaxValue) * 2m - 1m;
        }
    }

    /// <summary>
    /// Bid and ask are computed once and stored in the point; only the newest 120 points are kept.
    /// </summary>
    private void AddPricePoint(long tick, decimal midPrice)
    {
        _history.Add(new PricePoint(tick, midPrice, QuoteBid(midPrice), QuoteAsk(midPrice)));
        if (_history.Count > HistoryLimit)
        {
            _history.RemoveAt(0);
        }
    }

    /// <summary>
    /// Keeps the newest 10 messages and returns the message so the trade methods can pass it on.
    /// </summary>
    private string AddLog(string message)
    {
        _recentLogs.Add(message);
        if (_recentLogs.Count > LogLimit)
        {
            _recentLogs.RemoveAt(0);
        }

        return message;
    }

    /// <summary>
    /// Rounds the fee up at millionths, so any positive gross costs at least 0.000001. Example:
    /// gross 0.00001 at rate 0.01 gives 0.0000001, which rounds up to 0.000001.
    /// </summary>
    private decimal CalculateFee(decimal gross)
    {
        decimal fee = gross * _feeRate * FeeScale;
        fee = Math.Ceiling(fee);
        return fee / FeeScale;
    }

    /// <summary>
    /// Bid rounds down and ask rounds up, so rounding never narrows the spread. Example: mid
    /// 0.333333 gives bid 0.331666 and ask 0.335.
    /// </summary>
    private static decimal QuoteBid(decimal midPrice)
    {
        return Math.Floor(midPrice * (1m - HalfSpread) * PriceScale) / PriceScale;
    }

    private static decimal QuoteAsk(decimal midPrice)
    {
        return Math.Ceiling(midPrice * (1m + HalfSpread) * PriceScale) / PriceScale;
    }

    private static void RequirePositive(long quantity)
    {
        if (quantity <= 0)
        {
            throw new InvalidOperationException("物品数量必须为正整数。");
        }
    }

    private static void RequireSavedPrice(decimal price)
    {
        if (price < MinMidPrice || price > MaxMidPrice)
        {
            throw new InvalidDataException("市场存档的报价超出有效范围。");
        }
    }

    /// <summary>
    /// Accepts only 0 or 1, so a corrupt byte is not read as true.
    /// </summary>
    private static bool ReadBoolean(BinaryReader reader)
    {
        byte value = reader.ReadByte();
        if (value > 1)
        {
            throw new InvalidDataException("市场存档的布尔标志无效。");
        }

        return value == 1;
    }

    /// <summary>
    /// Rejects negative counts and counts over the limit before any list is read.
    /// </summary>
    private static int ReadBoundedCount(BinaryReader reader, int maximum, string name)
    {
        int count = reader.ReadInt32();
        if (count < 0 || count > maximum)
        {
            throw new InvalidDataException(name + "长度无效。");
        }

        return count;
    }

    /// <summary>
    /// Every caller throws this before assigning any state, which is why the message can say the
    /// account is unchanged.
    /// </summary>
    private static InvalidOperationException NumericRangeError(OverflowException exception)
    {
        return new InvalidOperationException("数量或金额超出支持的数值范围；账户未改变。", exception);
    }

    private static string Number(long value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shows up to 8 decimals and drops trailing zeros.
    /// </summary>
    private static string Money(decimal value)
    {
        return value.ToString("0.########", CultureInfo.InvariantCulture);
    }
}
