/*
 * Simulates one leveraged long or short position on an item price, reading mid price, tick and
 * history from a SpotMarket feed and keeping its own account of balance, realized profit, fees and
 * deposit and withdrawal totals. Bid and ask come from the feed's mid through a fixed half-spread
 * rounded to a millionth, and fees are charged on notional when a position opens and when it
 * closes. AdvanceTo moves the feed forward one quote interval at a time and runs the liquidation
 * test after each step. Open, Close, Deposit, Withdraw and the exchange pair compute or check
 * every new value before writing any of them. Export and Import persist the account, any position,
 * the feed and up to ten log lines; an older spot save is migrated on import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MELROVAN.Core {
  // 以物品价格为标的的永续合约模拟器；仅维护玩家内部账户，不修改游戏物理。
  public sealed class MarginMarket {
    // 成就钩子：未订阅时只做 null 引用比较；报价采样默认关闭。
    internal Action<MarginMarket, AchievementEvent, int, int> AchievementObserver;
    /// <summary>
    /// Gates ObserveQuote: quote events fire only when this is true and either a position is open
    /// or the account item is the building coin.
    /// </summary>
    internal bool ObserveAchievementQuotes;
    // 合约报价周期：逐 tick 推进会把行情历史撑满，拖慢游戏，因此取稀疏周期。
    public const long QuoteIntervalTicks = 60L;
    /// <summary>
    /// Passes this market, the event kind and two integers to the observer; their meaning depends
    /// on the kind, such as item id and received count for Purchased or allocation percent for
    /// Opened.
    /// </summary>
    private void Observe(AchievementEvent kind, int first = 0, int second = 0) { AchievementObserver?.Invoke(this, kind, first, second); }
    public void NotifyBuildingPurchase(int itemId, int received) { if (received > 0) Observe(AchievementEvent.Purchased, itemId, received); }
    /// <summary>
    /// Syncs the account tick from the feed first, so the observer reads the current time.
    /// </summary>
    private void ObserveQuote() { if (ObserveAchievementQuotes && (_position != null || _state.ItemId == MarketCatalog.BuildingCoin)) { SynchronizeTime(); Observe(AchievementEvent.Quote); } }

    private const int Magic = 0x46584D47; // FXMG
    private const int Version = 2;
    /// <summary>
    /// Example: a mid of 100 gives a bid of 99.95 and an ask of 100.05.
    /// </summary>
    private const decimal HalfSpread = 0.0005m;
    /// <summary>
    /// A position is liquidated once margin plus unrealized PnL falls to 5% of margin plus the fee
    /// to close it.
    /// </summary>
    private const decimal MaintenanceRate = 0.05m;
    /// <summary>
    /// Prices and fees are rounded to a millionth by scaling up, taking floor or ceiling, and
    /// scaling back down.
    /// </summary>
    private const decimal Scale = 1000000m;
    /// <summary>
    /// The throw-on-invalid flag makes bad log bytes fail during Import, where the error is wrapped
    /// as corrupt data.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    private readonly SpotMarket _feed;
    private readonly MarginAccountState _state;
    private decimal _feeRate;
    private readonly List<string> _logs = new List<string>();
    private readonly List<PricePoint> _history = new List<PricePoint>();
    /// <summary>
    /// Created once in the constructor, so History always returns the same wrapper over _history.
    /// </summary>
    private readonly IReadOnlyList<PricePoint> _historyView;
    private MarginPosition _position;
    /// <summary>
    /// Zero means not yet computed; Open, SetFeeRate and a fresh search refill it.
    /// </summary>
    private decimal _liquidationPrice;

    public MarginAccountState State { get { SynchronizeTime(); return _state; } }
    public MarginPosition Position { get { return _position; } }
    public PositionSettlement LastSettlement { get; private set; }
    public decimal MidPrice { get { return _feed.State.MidPrice; } }
    /// <summary>
    /// The bid is floored and the ask is ceilinged, so rounding never narrows the spread.
    /// </summary>
    public decimal Bid { get { return decimal.Floor(MidPrice * (1m - HalfSpread) * Scale) / Scale; } }
    public decimal Ask { get { return decimal.Ceiling(MidPrice * (1m + HalfSpread) * Scale) / Scale; } }
    public decimal FeeRate { get { return _feeRate; } }

    /// <summary>
    /// Accepts rates in [0, 1) and throws otherwise; returns false when the rate is unchanged.
    /// </summary>
    public bool SetFeeRate(decimal rate) {
      if(rate < 0m || rate >= 1m) throw new InvalidOperationException("手续费率无效。");
      if(_feeRate == rate) return false;
      _feeRate = rate;
      // The exit fee depends on the rate, so the cached liquidation price must be recomputed after
      // a change.
      _liquidationPrice = 0m; // 仅缓存强平价，不改变账户或行情持久状态。
      return true;
    }
    public decimal UsedMargin { get { return _position != null ? _position.Margin : 0m; } }
    public decimal UnrealizedPnL { get { return _position != null ? PnL(_position) : 0m; } }
    /// <summary>
    /// Margin plus PnL is clamped at zero, so a loss beyond the margin never lowers equity below
    /// balance: balance 50, margin 10 and PnL −15 give 50.
    /// </summary>
    public decimal Equity { get { return _state.Balance + Math.Max(0m, UsedMargin + UnrealizedPnL); } }
    /// <summary>
    /// Realized profit already has opening fees subtracted at open time.
    /// </summary>
    public decimal NetPnL { get { return _state.RealizedPnL + UnrealizedPnL; } }
    public string Unit { get { return MarketCatalog.Name(_state.ItemId); } }
    public decimal LiquidationPrice {
      get {
        if(_position == null) return 0m;
        if(_liquidationPrice > 0m) return _liquidationPrice;
        // 以二分法在当前费率下求强平价，结果缓存到费率或仓位变化为止。
        decimal low = 0m;
        // The search starts on [0, entry × 2 / (1 − fee rate)]; an entry of 100 at fee 0.001 gives
        // an upper bound of about 200.2.
        decimal high = _position.EntryPrice * (2m / (1m - _feeRate));
        bool isLong = _position.Side == PositionSide.Long;
        // Stops after 96 halvings or once the interval is no wider than 1e-10.
        for(int i = 0; i < 96 && high - low > 1e-10m; i++) {
          decimal probe = low + (high - low) / 2m;
          // A long liquidates at low prices and a short at high ones, so the bounds move toward
          // the mid price where the liquidation test changes result.
          if(WouldLiquidate(probe) == isLong) low = probe; else high = probe;
        }
        _liquidationPrice = low + (high - low) / 2m;
        return _liquidationPrice;
      }
    }
    public IReadOnlyList<string> RecentLogs { get { return _logs.AsReadOnly(); } }
    public IReadOnlyList<PricePoint> History {
      get {
        IReadOnlyList<PricePoint> source = _feed.History;
        // 图表轮询持续从行情缓存同一组点派生价格；新图形点替代旧点，不能随存档越积越多。
        if(_history.Count == source.Count && (_history.Count == 0 ||
          (_history[_history.Count - 1].GameTick == source[source.Count - 1].GameTick &&
           _history[_history.Count - 1].MidPrice == source[source.Count - 1].MidPrice))) return _historyView;
        _history.Clear();
        // Each point's bid and ask use the same rounding as Bid and Ask.
        foreach(PricePoint p in source) _history.Add(new PricePoint(p.GameTick, p.MidPrice, decimal.Floor(p.MidPrice * (1m - HalfSpread) * Scale) / Scale, decimal.Ceiling(p.MidPrice * (1m + HalfSpread) * Scale) / Scale));
        return _historyView;
      }
    }

    public MarginMarket(int itemId = MarketCatalog.Copper, decimal feeRate = 0.001m, uint seed = 0x9E3779B9u)
      : this(new SpotMarket(itemId, 0.01m, seed), feeRate) { }

    private MarginMarket(SpotMarket feed, decimal feeRate) {
      if(feeRate < 0m || feeRate >= 1m) throw new InvalidOperationException("手续费率无效。");
      _feed = feed;
      // The feed quotes every 60 ticks, matching the step AdvanceTo uses when catching up.
      _feed.UseQuoteInterval(QuoteIntervalTicks);
      _historyView = _history.AsReadOnly();
      _feeRate = feeRate;
      _state = new MarginAccountState { ItemId = feed.State.ItemId };
      SynchronizeTime();
    }

    public static bool IsAllowedLeverage(int leverage) { return leverage >= 1 && leverage <= 100; }
    /// <summary>
    /// Takes a whole percentage of the free balance; margin plus opening fee stays within that
    /// amount.
    /// </summary>
    public decimal MarginForAllocation(int percentage, int leverage) {
      if(percentage < 1 || percentage > 100 || !IsAllowedLeverage(leverage)) throw new InvalidOperationException("仓位比例或杠杆无效。");
      decimal available = _state.Balance / 100m * percentage;
      // available就是全部支出预算（保证金+开仓费）；保证金本身仍按一百万分之一币向下取整。
      decimal margin = Math.Floor(available / (1m + leverage * _feeRate) * Scale) / Scale;
      if(margin <= 0m) return 0m;
      // 开仓费向上取整可能让总支出略超预算，此时扣回最后一个百万分之一币。
      if(OpenCost(margin, leverage) > available) margin -= 0.000001m;
      return Math.Max(0m, margin);
    }
    /// <summary>
    /// Validates margin and leverage first, so invalid input throws before any fee is computed.
    /// </summary>
    public decimal OpenFee(decimal margin, int leverage) { ValidateOrder(margin, leverage); return Fee(margin * leverage); }
    public decimal OpenCost(decimal margin, int leverage) { return margin + OpenFee(margin, leverage); }
    public string Open(PositionSide side, decimal margin, int leverage) { return Open(side, margin, leverage, 0); }
    /// <summary>
    /// allocationPercent is only passed on to the achievement observer.
    /// </summary>
    public string Open(PositionSide side, decimal margin, int leverage, int allocationPercent) {
      if(side != PositionSide.Long && side != PositionSide.Short) throw new InvalidOperationException("仓位方向无效。");
      if(_position != null) throw new InvalidOperationException("请先平掉现有仓位，再开新仓。");
      // 开仓费立即计入已实现盈亏与累计手续费。
      decimal fee = OpenFee(margin, leverage);
      decimal cost = margin + fee;
      if(_state.Balance < cost) throw new InvalidOperationException("可用余额不足以支付保证金和开仓费。");
      // 先算出新值，再一次性写入账户。
      decimal newRealized = _state.RealizedPnL - fee;
      decimal newFees = _state.FeesPaid + fee;
      // Longs enter at the ask and shorts at the bid, so a new position starts with a loss of one
      // spread.
      var next = new MarginPosition { Side = side, Margin = margin, Leverage = leverage, EntryPrice = side == PositionSide.Long ? Ask : Bid, OpenTick = _feed.State.LastGameTick };
      PnL(next); // 写入账户前先确认盈亏计算不会溢出。
      // All checks are done; the account, position and opening fee are written together and the
      // cached liquidation price is cleared.
      _state.Balance -= cost; _state.RealizedPnL = newRealized; _state.FeesPaid = newFees; _position = next; _position.OpeningFee = fee; _liquidationPrice = 0m;
      string result = Log((side == PositionSide.Long ? "开多" : "开空") + Money(margin) + "保证金");
      Observe(AchievementEvent.Opened, allocationPercent);
      // A position that already meets the liquidation test is settled at once, but the opening log
      // text is still returned.
      TryLiquidate();
      return result;
    }
    public string Close() { if(_position == null) throw new InvalidOperationException("当前没有可平仓的仓位。"); return Settle(false); }
    /// <summary>
    /// New totals are computed before any write, so an overflow of TotalDeposited leaves the
    /// balance unchanged.
    /// </summary>
    public string Deposit(long quantity) { RequirePositive(quantity); decimal newBalance = _state.Balance + quantity; long newDeposited = checked(_state.TotalDeposited + quantity); _state.Balance = newBalance; _state.TotalDeposited = newDeposited; Observe(AchievementEvent.FundsChanged); return Log("存入 " + quantity + " " + Unit + "。"); }
    /// <summary>
    /// Only free balance can be withdrawn; margin held in a position is not available.
    /// </summary>
    public string Withdraw(long quantity) { RequirePositive(quantity); if(_state.Balance < quantity) throw new InvalidOperationException("可用余额不足。"); long newWithdrawn = checked(_state.TotalWithdrawn + quantity); _state.Balance -= quantity; _state.TotalWithdrawn = newWithdrawn; Observe(AchievementEvent.FundsChanged); return Log("提取 " + quantity + " " + Unit + "。"); }

    // 建筑币单号兑换的校验/结算拆分：调用方先校验并完成背包物品变动，
    // 再调用 SettleExchange 入账。
    public void ValidateExchange(long gross, decimal fee, bool purchase) {
      // 校验只读，不改变状态。
      if(_state.ItemId != MarketCatalog.BuildingCoin || gross <= 0 || fee < 0m || fee >= gross) throw new InvalidOperationException("建筑兑换金额无效。");
      // Refuses a fee that would push FeesPaid above decimal.MaxValue or RealizedPnL below
      // decimal.MinValue.
      if(fee > (decimal.MaxValue - _state.FeesPaid) || (_state.RealizedPnL <= 0m && fee > decimal.MaxValue + _state.RealizedPnL)) throw new OverflowException("累计费用超出数值范围。");
      // A purchase spends gross plus fee; a sale credits gross minus fee.
      decimal balance = purchase ? _state.Balance - gross - fee : _state.Balance + gross - fee;
      if(balance < 0m) throw new InvalidOperationException("可用建筑币不足。");
      // Sums are computed only to raise an overflow here; the results are discarded.
      if(!purchase) _ = checked(_state.TotalDeposited + gross);
      else _ = checked(_state.TotalWithdrawn + gross);
      _ = _state.RealizedPnL - fee; _ = _state.FeesPaid + fee;
    }
    /// <summary>
    /// Runs the same validation again, so a failing call changes nothing before throwing.
    /// </summary>
    public string SettleExchange(long gross, decimal fee, bool purchase) {
      ValidateExchange(gross, fee, purchase);
      _state.Balance = purchase ? _state.Balance - gross - fee : _state.Balance + gross - fee;
      // Purchases count toward TotalWithdrawn and sales toward TotalDeposited.
      if(purchase) _state.TotalWithdrawn += gross; else _state.TotalDeposited += gross;
      _state.RealizedPnL -= fee; _state.FeesPaid += fee; Observe(AchievementEvent.FundsChanged); return Log((purchase ? "兑换物品 " : "回收物品 ") + Money(gross) + " 建筑币，手续费 " + Money(fee) + "。"); }

    public void AdvanceTo(long gameTick) {
      if(gameTick < 0L) throw new InvalidOperationException("游戏时间不能为负。");
      // 超过 14400 个报价周期的追赶（长时间离开后返回）逐点补报价没有行情意义，
      // 直接折叠为一次推进。
      if(!_feed.State.HasTimeAnchor || gameTick < _feed.State.LastGameTick) {
        _feed.AdvanceTo(gameTick); SynchronizeTime(); ObserveQuote(); TryLiquidate(); return;
      }
      long next = _feed.History[_feed.History.Count - 1].GameTick;
      // Whole intervals past the last history point: last point 600 and target 800 give 3 quotes
      // at 660, 720 and 780.
      long quotes = (gameTick - next) / QuoteIntervalTicks;
      if(quotes > 14400L) {
        _feed.AdvanceTo(gameTick); SynchronizeTime(); ObserveQuote(); TryLiquidate(); return;
      }
      // 逐个报价周期补报价，每个报价点都检查强平。
      for(long i = 0; i < quotes; i++) { next += QuoteIntervalTicks; _feed.AdvanceTo(next); ObserveQuote(); TryLiquidate(); }
      // The final partial interval moves to the exact target tick and runs one more liquidation
      // check.
      _feed.AdvanceTo(gameTick); SynchronizeTime(); TryLiquidate();
    }
    // 暂停/继续是玩家可控制的运行时选项，不能由存档关闭后的墙钟隐式补行情。
    public void ResumeAt(long gameTick) {
      // Pausing is refused while a position is open.
      if(_position != null) throw new InvalidOperationException("持仓中的资源不能暂停行情。");
      _feed.ResumeClockAt(gameTick); SynchronizeTime();
    }

    private decimal PnL(MarginPosition position) {
      // A long closes at the bid and a short at the ask.
      decimal exit = position.Side == PositionSide.Long ? Bid : Ask;
      return PnL(position, exit);
    }
    /// <summary>
    /// Notional times the relative price move, negated for shorts: a long with notional 1000, entry
    /// 100 and exit 99 gives −10.
    /// </summary>
    private static decimal PnL(MarginPosition position, decimal exit) { return position.Notional * ((exit - position.EntryPrice) / position.EntryPrice) * (position.Side == PositionSide.Long ? 1m : -1m); }
    private decimal ExitFee(MarginPosition position) { decimal exit = position.Side == PositionSide.Long ? Bid : Ask; return ExitFee(position, exit); }
    /// <summary>
    /// The fee is charged on the notional scaled to the exit price.
    /// </summary>
    private decimal ExitFee(MarginPosition position, decimal exit) { return Fee(position.Notional * exit / position.EntryPrice); }
    /// <summary>
    /// Works from a hypothetical mid and repeats the Bid and Ask rounding, so the LiquidationPrice
    /// search and TryLiquidate apply the same test.
    /// </summary>
    private bool WouldLiquidate(decimal mid) {
      decimal exit = _position.Side == PositionSide.Long ? decimal.Floor(mid * (1m - HalfSpread) * Scale) / Scale : decimal.Ceiling(mid * (1m + HalfSpread) * Scale) / Scale;
      return _position.Margin + PnL(_position, exit) <= _position.Margin * MaintenanceRate + ExitFee(_position, exit);
    }
    private void TryLiquidate() { if(_position == null) return; if(WouldLiquidate(MidPrice)) Settle(true); }

    // 结算标的的纯算术部分：不改账户、不写日志，供「可结算」查询沿用同一套费率与半价差。
    internal PositionSettlement QuoteSettlement(bool liquidation, out decimal paidFee) {
      if(_position == null) throw new InvalidOperationException("当前没有持仓。");
      // Equity is floored at zero, so a settlement never returns less than nothing.
      decimal gross = PnL(_position), equity = Math.Max(0m, _position.Margin + gross);
      paidFee = Math.Min(equity, ExitFee(_position)); // 强平后账户最低归零，费用不得制造负资产。
      // Example: margin 100, PnL +20, exit fee 1.2 give returned 118.8 and net 18.8; with an
      // opening fee of 1, the settlement reports NetPnL 17.8.
      decimal returned = equity - paidFee, net = returned - _position.Margin;
      _ = checked(_state.Balance + returned); // 溢出在改动账户前抛出。
      _ = checked(_state.RealizedPnL + net);
      _ = checked(_state.FeesPaid + paidFee);
      decimal openingFee = _position.OpeningFee;
      return new PositionSettlement { ItemId = _state.ItemId, Liquidated = liquidation, Side = _position.Side, Leverage = _position.Leverage, Margin = _position.Margin, NetPnL = net - openingFee, Fees = checked(openingFee + paidFee), Returned = returned, EntryPrice = _position.EntryPrice, ExitPrice = _position.Side == PositionSide.Long ? Bid : Ask, OpenTick = _position.OpenTick, CloseTick = _feed.State.LastGameTick };
    }
    /// <summary>
    /// Realized profit gains returned minus margin here; the opening fee was already subtracted at
    /// open.
    /// </summary>
    private string Settle(bool liquidation) {
      PositionSettlement settlement = QuoteSettlement(liquidation, out decimal paidFee);
      _state.Balance += settlement.Returned; _state.RealizedPnL += settlement.Returned - settlement.Margin; _state.FeesPaid += paidFee; _position = null; LastSettlement = settlement; Observe(AchievementEvent.Settled); return Log((liquidation ? "爆仓结算" : "已平仓") + " " + Signed(settlement.NetPnL) + "  收益率 " + MoneyDisplay.Percent(settlement.ReturnRatio)); }

    /// <summary>
    /// The field order must match Import exactly.
    /// </summary>
    public void Export(BinaryWriter writer) {
      if(writer == null) throw new ArgumentNullException("writer");
      writer.Write(Magic); writer.Write(Version); writer.Write(_state.Balance); writer.Write(_state.RealizedPnL); writer.Write(_state.FeesPaid); writer.Write(_state.TotalDeposited); writer.Write(_state.TotalWithdrawn); writer.Write(_state.MigratedFromSpot); writer.Write(_feeRate);
      writer.Write(_position != null); if(_position != null) { writer.Write((int)_position.Side); writer.Write(_position.Margin); writer.Write(_position.Leverage); writer.Write(_position.EntryPrice); writer.Write(_position.OpenTick); writer.Write(_position.OpeningFee); }
      _feed.Export(writer);
      // Each log line is written as a byte length followed by its UTF-8 bytes.
      writer.Write(_logs.Count); foreach(string log in _logs) { byte[] bytes = Utf8.GetBytes(log); writer.Write(bytes.Length); writer.Write(bytes); }
    }

    public static MarginMarket Import(BinaryReader reader) {
      // The stream must be seekable because a legacy save is detected by its header and then
      // reread from the start.
      if(reader == null || !reader.BaseStream.CanSeek) throw new InvalidDataException("账户读取器必须支持定位。");
      try {
        long start = reader.BaseStream.Position; int magic = reader.ReadInt32();
        // The legacy spot header rewinds and hands the whole stream to SpotMarket.Import, then
        // migrates the result.
        if(magic == 0x4658534D) { reader.BaseStream.Position = start; return FromLegacy(SpotMarket.Import(reader)); } // FXSM
        // Both version 1 and version 2 are accepted.
        int version = reader.ReadInt32(); if(magic != Magic || (version != 1 && version != Version)) throw new InvalidDataException("不支持的铜本位账户格式。");
        decimal balance = reader.ReadDecimal(), realized = reader.ReadDecimal(), fees = reader.ReadDecimal(); long deposited = reader.ReadInt64(), withdrawn = reader.ReadInt64();
        bool migrated = ReadFlag(reader); decimal rate = reader.ReadDecimal();
        MarginPosition position = null;
        if(ReadFlag(reader)) {
          position = new MarginPosition { Side = (PositionSide)reader.ReadInt32(), Margin = reader.ReadDecimal(), Leverage = reader.ReadInt32(), EntryPrice = reader.ReadDecimal(), OpenTick = reader.ReadInt64() };
          // v1 没有记录开仓费，按存档费率推算。
          position.OpeningFee = version >= 2 ? reader.ReadDecimal() : decimal.Ceiling(position.Margin * position.Leverage * rate * Scale) / Scale;
          // 拒绝非法保证金或杠杆。
          ValidateOrder(position.Margin, position.Leverage);
          // The recorded opening fee must not exceed the total fees paid.
          if((position.Side != PositionSide.Long && position.Side != PositionSide.Short) || position.EntryPrice <= 0m || position.OpenTick < 0L || position.OpeningFee < 0m || position.OpeningFee > fees) throw new InvalidDataException("仓位数据无效。");
        }
        SpotMarket feed = SpotMarket.Import(reader);
        // The feed must hold no spot assets, and the position cannot open after the feed's last
        // tick.
        if(balance < 0m || fees < 0m || deposited < 0L || withdrawn < 0L || feed.State.ItemQuantity != 0L || feed.State.SettlementBalance != 0m || (position != null && position.OpenTick > feed.State.LastGameTick)) throw new InvalidDataException("铜账户资产或行情字段无效。");
        // The private constructor checks the rate again and sets the feed's quote interval.
        var result = new MarginMarket(feed, rate) { _state = { Balance = balance, RealizedPnL = realized, FeesPaid = fees, TotalDeposited = deposited, TotalWithdrawn = withdrawn, MigratedFromSpot = migrated }, _position = position };
        // At most 10 logs, the same cap Log keeps.
        int logCount = reader.ReadInt32(); if(logCount < 0 || logCount > 10) throw new InvalidDataException("日志数量无效。");
        // Each line must be 1 to 1024 bytes; a short read is an end-of-stream error.
        for(int i = 0; i < logCount; i++) { int length = reader.ReadInt32(); if(length <= 0 || length > 1024) throw new InvalidDataException("日志长度无效。"); byte[] bytes = reader.ReadBytes(length); if(bytes.Length != length) throw new EndOfStreamException(); result._logs.Add(Utf8.GetString(bytes)); }
        _ = result.Equity;
        _ = result.NetPnL; // 预先计算派生值；任何导入失败都发生在账户可见前。
        if(position != null) result.ExitFee(position); // 加载时确认该仓位的平仓费可以计算。
        return result;
      } catch(InvalidDataException) { throw; } catch(Exception ex) when(ex is EndOfStreamException || ex is ArgumentException || ex is InvalidOperationException || ex is OverflowException) { throw new InvalidDataException("铜账户存档损坏或包含无效数据。", ex); }
    }

    private static MarginMarket FromLegacy(SpotMarket old) {
      // 旧现货账户迁移：物品数量与结算余额折算为合约余额。
      MarketState state = old.State;
      // Converts settlement balance to items at the ask raised by the old fee: quantity 10,
      // balance 50, ask 4, fee 0.25 give 10 + 50 / 5 = 20.
      decimal balance = state.ItemQuantity + state.SettlementBalance / (old.Ask * (1m + old.FeeRate));
      // Counts everything above net deposits as realized profit.
      decimal realized = balance + state.TotalWithdrawn - state.TotalDeposited;
      // 旧行情状态中的资产与累计出入清零，累计值转入新账户。
      long deposited = state.TotalDeposited, withdrawn = state.TotalWithdrawn;
      // Clears the old feed's assets and totals so they are not counted twice.
      state.ItemQuantity = 0L; state.SettlementBalance = 0m; state.TotalDeposited = 0L; state.TotalWithdrawn = 0L;
      // The migrated account uses a fee rate of 0.001.
      var result = new MarginMarket(old, 0.001m) { _state = { Balance = balance, RealizedPnL = realized, TotalDeposited = deposited, TotalWithdrawn = withdrawn, MigratedFromSpot = true } };
      result.Log("旧现货账户已迁移：" + Money(balance) + " 铜余额；原行情保留。");
      return result;
    }
    /// <summary>
    /// Fees are rounded up to a millionth: notional 1234.5678 at 0.001 gives 1.234568.
    /// </summary>
    private decimal Fee(decimal notional) { return decimal.Ceiling(notional * _feeRate * Scale) / Scale; }
    /// <summary>
    /// Margin must be positive and leverage must be between 1 and 100.
    /// </summary>
    private static void ValidateOrder(decimal margin, int leverage) { if(margin <= 0m) throw new InvalidOperationException("保证金必须大于零。"); if(!IsAllowedLeverage(leverage)) throw new InvalidOperationException("不支持该杠杆倍数。"); if(margin * leverage <= 0m) throw new OverflowException(); }
    private static void RequirePositive(long quantity) { if(quantity <= 0L) throw new InvalidOperationException("数量必须是正整数。"); }
    private static bool ReadFlag(BinaryReader reader) { byte value = reader.ReadByte(); if(value > 1) throw new InvalidDataException("账户标志无效。"); return value == 1; }
    private void SynchronizeTime() { _state.HasTimeAnchor = _feed.State.HasTimeAnchor; _state.LastGameTick = _feed.State.LastGameTick; }
    /// <summary>
    /// Keeps only the newest 10 entries by dropping the oldest.
    /// </summary>
    private string Log(string text) { _logs.Add(text); if(_logs.Count > 10) _logs.RemoveAt(0); return text; }
    private static string Money(decimal value) { return value.ToString("0.00", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Rounds half away from zero and always shows a sign except on zero: −1.005 shows as "-1.01".
    /// </summary>
    private static string Signed(decimal value) { return decimal.Round(value, 2, MidpointRounding.AwayFromZero).ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture); }
  }
}
