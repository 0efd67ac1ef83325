/*
 * Keeps one margin market per item id and tracks which of them are enabled. Catalog ids are
 * created at construction, and further selectable ids are added on demand. Enabled markets are
 * listed in RunningMarkets. A disabled market keeps its serialized bytes in _inactiveBytes, and
 * Export writes those cached bytes instead of exporting the live object, so a disabled market is
 * saved as it stood when cached. Disabling requires no open position and advances the market
 * first, and enabling resumes its clock at the given tick. Import reads the current layout, older
 * book layouts and a bare single-market save, and rebuilds the same lists, map and sets.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MELROVAN.Core;

public sealed class MarketBook
{
    /// <summary>
    /// Export always starts with Magic and Version, while Import also accepts versions 1 to 3.
    /// MaxMarkets caps how many markets the book may hold, both when enabling a new id and when
    /// importing.
    /// </summary>
    private const int Magic = 0x4658424B, Version = 4, MaxMarkets = 256;
    /// <summary>
    /// Saved only from version 4 on; older saves import it as false.
    /// </summary>
    public bool IntroductionSeen { get; private set; }

    /// <summary>
    /// Returns true only on the first call, so a caller can act once when the introduction is first
    /// acknowledged.
    /// </summary>
    public bool AcknowledgeIntroduction()
    {
        if (IntroductionSeen) return false;
        IntroductionSeen = true;
        return true;
    }
    /// <summary>
    /// _markets holds every market in creation or import order, which is the order Export writes.
    /// _running holds just the enabled ones and stays in step with _enabled.
    /// </summary>
    private readonly List<MarginMarket> _markets = new(), _running = new();
    private readonly Dictionary<int, MarginMarket> _byId = new();
    private readonly HashSet<int> _enabled = new();
    /// <summary>
    /// Holds, for each disabled id, the bytes MarginMarket.Export wrote when it was cached. Any
    /// change to a disabled market has to refresh this entry, as SetTradingFeeRate does, or the
    /// save keeps the old data.
    /// </summary>
    private readonly Dictionary<int, byte[]> _inactiveBytes = new();
    public IReadOnlyList<MarginMarket> Markets { get; }
    public IReadOnlyList<MarginMarket> RunningMarkets { get; }
    /// <summary>
    /// Starts from TradeResearch.TradingFee(0) and is the rate given to markets created later.
    /// Import resets it from the building coin market.
    /// </summary>
    private decimal _feeRate = TradeResearch.TradingFee(0);

    /// <summary>
    /// Every catalog market is created. Only the building coin market is enabled unless
    /// enableAllMarkets is set.
    /// </summary>
    public MarketBook(bool enableAllMarkets = false)
    {
        // Catalog order sets the order of _markets and thus the save order.
        foreach (int id in MarketCatalog.ItemIds)
            Add(Create(id), enableAllMarkets || id == MarketCatalog.BuildingCoin);
        Markets = _markets.AsReadOnly();
        RunningMarkets = _running.AsReadOnly();
    }
    private MarginMarket Create(int id)
    {
        // Copper keeps the bare seed, and other ids mix the id into it. A zero result is mapped
        // to 1 because the market constructor rejects a zero seed.
        uint seed = id == MarketCatalog.Copper ? 0x9E3779B9u : 0x9E3779B9u ^ ((uint)id * 0x85EBCA6Bu);
        return new MarginMarket(id, _feeRate, seed == 0 ? 1u : seed);
    }
    /// <summary>
    /// Rejects rates outside [0, 1) before touching any market. Returns true if the book rate or
    /// any market rate changed. A disabled market whose rate changed is re-cached so that Export
    /// saves the new rate.
    /// </summary>
    public bool SetTradingFeeRate(decimal rate)
    {
        if (rate < 0 || rate >= 1) throw new InvalidOperationException("手续费率无效。");
        bool changed = _feeRate != rate;
        _feeRate = rate;
        foreach (var market in _markets)
            if (market.SetFeeRate(rate))
            {
                changed = true;
                if (!IsEnabled(market.State.ItemId)) CacheInactive(market);
            }
        return changed;
    }
    /// <summary>
    /// The id must not be present yet, because Dictionary.Add throws on a duplicate key.
    /// </summary>
    private void Add(MarginMarket market, bool enabled)
    {
        int id = market.State.ItemId;
        _markets.Add(market);
        _byId.Add(id, market);
        if (enabled) { _enabled.Add(id); _running.Add(market); }
        else CacheInactive(market);
    }
    /// <summary>
    /// Get throws for an unknown id while Find returns null; neither checks whether the market is
    /// enabled.
    /// </summary>
    public MarginMarket Get(int id)
    {
        if (_byId.TryGetValue(id, out var market)) return market;
        throw new InvalidOperationException("请先选择并启用该市场。");
    }
    public MarginMarket? Find(int id) => _byId.TryGetValue(id, out var market) ? market : null;
    public bool IsEnabled(int id) => _enabled.Contains(id);

    /// <summary>
    /// Returns false when the market is already in the requested state and true after a change.
    /// Throws for an id the catalog does not mark as selectable, or for a negative tick.
    /// </summary>
    public bool SetResourceEnabled(int id, bool enabled, long gameTick)
    {
        if (!MarketCatalog.IsSelectable(id) || gameTick < 0) throw new InvalidOperationException("市场选择无效。");
        if (IsEnabled(id) == enabled) return false;
        var market = Find(id);
        if (enabled)
        {
            // An id not created at construction gets a new market whose clock starts at gameTick.
            // It counts toward MaxMarkets from then on, since disabling keeps it in _markets.
            if (market == null)
            {
                if (_markets.Count >= MaxMarkets) throw new InvalidOperationException("已达到可保留资源数量上限。");
                market = Create(id);
                market.ResumeAt(gameTick);
                Add(market, true);
            }
            else
            {
                // The cached bytes are dropped because an enabled market is exported live.
                market.ResumeAt(gameTick);
                _inactiveBytes.Remove(id);
                _enabled.Add(id);
                _running.Add(market);
            }
        }
        else
        {
            // The non-null assertion holds because disabling only gets here when the id is
            // enabled, and every enabled id has a market. An open position blocks disabling.
            if (market!.Position != null) throw new InvalidOperationException("请先平仓，再停用该品种。");
            // Advancing before the cache is written lets the cached bytes include that step.
            market.AdvanceTo(gameTick);
            CacheInactive(market);
            _enabled.Remove(id);
            _running.Remove(market);
        }
        return true;
    }
    private void CacheInactive(MarginMarket market)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        market.Export(writer);
        _inactiveBytes[market.State.ItemId] = stream.ToArray();
    }
    /// <summary>
    /// Layout: magic, version and market count; then, for each market, its exported bytes followed
    /// by one enabled byte; and finally the introduction flag. Version 3 books share this shape
    /// without the trailing flag.
    /// </summary>
    public void Export(BinaryWriter writer)
    {
        writer.Write(Magic); writer.Write(Version); writer.Write(_markets.Count);
        foreach (var market in _markets)
        {
            if (_inactiveBytes.TryGetValue(market.State.ItemId, out var cached)) writer.Write(cached);
            else market.Export(writer);
            writer.Write(IsEnabled(market.State.ItemId));
        }
        writer.Write(IntroductionSeen);
    }
    /// <summary>
    /// Returns false without change when the market has no position; an unknown id throws from Get.
    /// </summary>
    public bool CloseMarket(int itemId)
    {
        var market = Get(itemId);
        if (market.Position == null) return false;
        market.Close();
        return true;
    }

    /// <summary>
    /// QuoteSettlement is first called on every running market with a position, with its out value
    /// discarded. Only then does a second pass close those positions. Returns how many markets were
    /// closed.
    /// </summary>
    public int CloseAll()
    {
        foreach (var market in _running)
            if (market.Position != null) market.QuoteSettlement(false, out _);
        int closed = 0;
        foreach (var market in _running)
            if (CloseMarket(market.State.ItemId)) closed++;
        return closed;
    }
    public static MarketBook Import(BinaryReader reader)
    {
        // A seekable stream is required so that the magic can be peeked at and the position
        // rewound for single-market saves.
        if (reader == null || !reader.BaseStream.CanSeek) throw new InvalidDataException("账户读取器无效。");
        try
        {
            long start = reader.BaseStream.Position;
            int magic = reader.ReadInt32();
            // These are the magics of a bare single-market save. The whole save is read as one
            // copper account inside a fully enabled book.
            if (magic == 0x46584D47 || magic == 0x4658534D)
            {
                reader.BaseStream.Position = start;
                var legacy = MarginMarket.Import(reader);
                if (legacy.State.ItemId != MarketCatalog.Copper) throw new InvalidDataException("旧账户物品无效。");
                var imported = new MarketBook(true);
                imported.ReplaceLegacy(legacy);
                return imported;
            }
            if (magic != Magic) throw new InvalidDataException("市场账户标识无效。");
            int version = reader.ReadInt32(), count = reader.ReadInt32();
            // Version 1 holds exactly 3 markets and version 2 exactly the catalog count. Versions
            // 3 and 4 hold at least the catalog count and at most MaxMarkets.
            if (!((version == 1 && count == 3) || (version == 2 && count == MarketCatalog.ItemIds.Count)
                || ((version == 3 || version == 4) && count >= MarketCatalog.ItemIds.Count && count <= MaxMarkets)))
                throw new InvalidDataException("市场账户版本或数量无效。");
            // Versions 1 and 2 start from a fresh, fully enabled book and swap in each saved
            // market with ReplaceLegacy, so catalog markets absent from a version 1 save stay
            // newly created. Versions 3 and 4 empty the book and rebuild it in saved order.
            var book = new MarketBook(true);
            if (version >= 3) { book._markets.Clear(); book._running.Clear(); book._enabled.Clear(); book._byId.Clear(); book._inactiveBytes.Clear(); }
            var seen = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                var market = MarginMarket.Import(reader);
                int itemId = market.State.ItemId;
                bool basic = false;
                foreach (int id in MarketCatalog.ItemIds) if (id == itemId) { basic = true; break; }
                // Each id must be known and unique. Versions below 3 may only hold catalog ids,
                // and version 1 only holds copper, plastic and the first matrix.
                if (!MarketCatalog.Contains(itemId) || !seen.Add(itemId)
                    || (version < 3 && !basic) || (version == 1 && itemId != MarketCatalog.Copper
                        && itemId != MarketCatalog.Plastic && itemId != MarketCatalog.Matrix))
                    throw new InvalidDataException("市场物品重复或未知。");
                bool enabled = true;
                if (version >= 3)
                {
                    byte state = reader.ReadByte();
                    if (state > 1) throw new InvalidDataException("资源启用状态无效。");
                    enabled = state == 1;
                    // A disabled market must be selectable and have no position, the same rules
                    // SetResourceEnabled enforces.
                    if (!enabled && (!MarketCatalog.IsSelectable(itemId) || market.Position != null))
                        throw new InvalidDataException("建筑币或持仓账户不能停用。");
                    // Add caches the bytes of a disabled market straight away.
                    book.Add(market, enabled);
                }
                else book.ReplaceLegacy(market);
            }
            // Every catalog id is required, because the constructor always creates them.
            if (version >= 3) foreach (int id in MarketCatalog.ItemIds) if (!seen.Contains(id)) throw new InvalidDataException("基础账户缺失。");
            // Only version 4 carries the introduction flag; older saves leave it false.
            if (version >= 4)
            {
                byte intro = reader.ReadByte();
                if (intro > 1) throw new InvalidDataException("交易介绍状态无效。");
                book.IntroductionSeen = intro == 1;
            }
            // The book rate is taken from the building coin market, which every import path
            // contains.
            book._feeRate = book.Get(MarketCatalog.BuildingCoin).FeeRate;
            return book;
        }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (exception is EndOfStreamException or ArgumentException or OverflowException)
        { throw new InvalidDataException("市场账户不完整。", exception); }
    }
    /// <summary>
    /// Swaps in the market with the same id across the list, the running list and the map. It
    /// requires the id to be present and enabled, which holds in a book built with all markets
    /// enabled.
    /// </summary>
    private void ReplaceLegacy(MarginMarket market)
    {
        int id = market.State.ItemId, index = _markets.IndexOf(_byId[id]);
        _markets[index] = market; _running[_running.IndexOf(_byId[id])] = market; _byId[id] = market;
    }
}
