/*
 * Turns the player's UI choices into snapshots and trades. It keeps the chosen market, leverage,
 * transfer source and exchange tier and item, plus the last result text. Snapshot and Portfolio
 * reread research progress on every call, so access and exchange unlocks always match the current
 * state. Execute handles selection commands by changing only these fields, with no trading or
 * research check. Every other command needs the session able to trade and research access. It then
 * runs against a MarginMarket or the building-coin wallet, keeps the returned text in _message and
 * calls PreserveForReload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELROVAN.Core;
using MELROVAN.Persistence;

namespace MELROVAN.Runtime;

/// <summary>
/// Stands behind the window and the holdings HUD: keeps the choices their commands make, builds
/// the snapshots they show and carries out each command with the class that does the work.
/// </summary>
internal sealed class MarketController
{
    private readonly MarketSession _session;
    private readonly DeliveryService _delivery;
    /// <summary>
    /// Starts on the copper market. SelectMarket stores any id unchecked; Selected() refuses it
    /// later if that market is not enabled.
    /// </summary>
    private int _itemId = MarketCatalog.Copper;
    /// <summary>
    /// Only values that MarginMarket.IsAllowedLeverage accepts replace this, through
    /// ChangeLeverage.
    /// </summary>
    private int _leverage = 5;
    /// <summary>
    /// This records the player's wish only. It takes effect only while CanUseDelivery holds, both
    /// in the snapshot and in Deposit and Withdraw.
    /// </summary>
    private bool _useDelivery;
    private int _exchangeTier = 1;
    /// <summary>
    /// Zero, or an id outside the current tier, means no choice; ExchangeItemId then falls back to
    /// the tier's first offer.
    /// </summary>
    private int _exchangeItemId;
    /// <summary>
    /// Result text of the last trading command. Status shows it only while research access is
    /// granted and the session can trade.
    /// </summary>
    private string _message = "";

    internal MarketController(MarketSession session, DeliveryService delivery)
    {
        _session = session;
        _delivery = delivery;
    }

    /// <summary>
    /// Both conditions are required: the session must be able to trade and research must grant
    /// access.
    /// </summary>
    private bool Ready(TradeResearchState research) => _session.CanTrade && research.Access;

    /// <summary>
    /// Item 1099 and the building coin never use delivery, and delivery also waits until its
    /// prototypes are ready.
    /// </summary>
    private bool CanUseDelivery => _itemId != 1099 && _itemId != MarketCatalog.BuildingCoin && _delivery.PrototypesReady;

    internal MarketSnapshot Snapshot(int allocation)
    {
        var research = ResearchProgression.Read();
        // useDelivery is false whenever delivery is unavailable, so the window shows backpack
        // counts even if the player had chosen delivery.
        bool canUseDelivery = CanUseDelivery, useDelivery = _useDelivery && canUseDelivery;
        var state = new MarketSnapshot
        {
            Ready = Ready(research), Status = Status(research), PersistenceStatus = _session.Status,
            ItemId = _itemId, ItemName = MarketCatalog.Name(_itemId), ItemIcon = Icon(_itemId),
            BackpackQuantity = PlayerInventory.Count(_itemId),
            TransferAvailable = useDelivery ? _delivery.Available(_itemId).Count : PlayerInventory.Available(_itemId),
            CanUseDelivery = canUseDelivery, UseDelivery = useDelivery,
            DeliveryBound = _delivery.BoundPlatform(_itemId) != null, DeliveryName = _delivery.BindingName(_itemId),
            SelectedLeverage = _leverage,
            Markets = MarketCatalog.ItemIds.Select(Option).ToArray(),
            ResourceOptions = ResourceMarketCatalog.GetOptions().Select(option => Option(option.ItemId, option.Name, option.Icon)).ToArray(),
            ExchangeTier = _exchangeTier, ExchangeUnlocked = research.CanExchange(_exchangeTier), ExchangeFeeRate = research.ExchangeFee,
            BuildingCoinBalance = _session.GetMarket(MarketCatalog.BuildingCoin).State.Balance,
            MarketEnabled = _session.IsMarketEnabled(_itemId), ResourcesEditable = Ready(research)
        };
        // The exchange fields are filled before the market lookup, so they are present even when
        // the selected item has no market yet.
        state.ExchangeOffers = TierOffers();
        // ExchangeInventory is keyed by item id and holds the backpack count of every offer in the
        // current tier.
        foreach (var offer in state.ExchangeOffers) state.ExchangeInventory[offer.ItemId] = PlayerInventory.Count(offer.ItemId);
        state.ExchangeItemId = ExchangeItemId(state.ExchangeOffers);
        state.ExchangeBackpackQuantity = PlayerInventory.Count(state.ExchangeItemId);

        var market = _session.FindMarket(_itemId);
        // With no market for the item, the snapshot returns here and every trading figure keeps
        // its default of zero, false or null.
        if (market == null) return state;
        var account = market.State;
        state.AvailableBalance = account.Balance; state.Equity = market.Equity; state.UsedMargin = market.UsedMargin;
        state.UnrealizedPnL = market.UnrealizedPnL; state.RealizedPnL = account.RealizedPnL; state.NetPnL = market.NetPnL;
        state.ReturnRatio = AccountPerformance.ReturnRatio(account.RealizedPnL, account.TotalDeposited, account.TotalWithdrawn);
        state.Deposited = account.TotalDeposited; state.Withdrawn = account.TotalWithdrawn;
        state.Bid = market.Bid; state.Ask = market.Ask; state.FeeRate = market.FeeRate;
        // The order margin comes from the allocation and the leverage. A fee is asked for only
        // when the margin is positive, and OpenCost adds the two: a margin of 100 with a fee of 3
        // gives 103.
        state.OrderMargin = market.MarginForAllocation(allocation, _leverage);
        state.OpenFee = state.OrderMargin > 0m ? market.OpenFee(state.OrderMargin, _leverage) : 0m;
        state.OpenCost = state.OrderMargin + state.OpenFee;
        var position = market.Position;
        // Position fields are filled only when a position is open; otherwise they stay at their
        // defaults.
        state.HasPosition = position != null;
        state.CurrentTick = account.LastGameTick;
        if (position != null)
        {
            state.PositionDirection = Direction(position.Side);
            state.PositionLeverage = position.Leverage; state.EntryPrice = position.EntryPrice;
            state.PositionMargin = position.Margin; state.PositionOpenTick = position.OpenTick;
            state.LiquidationPrice = market.LiquidationPrice;
        }
        state.Candles = MarketCandles.Build(market.History);
        // The newest log is last in RecentLogs, as Close also relies on, so reversing it lists the
        // newest event first.
        state.RecentEvents = market.RecentLogs.Reverse().ToArray();
        return state;
    }

    internal PortfolioSnapshot Portfolio()
    {
        return new PortfolioSnapshot
        {
            Ready = Ready(ResearchProgression.Read()),
            Positions = _session.Markets.Where(market => market.Position != null).Select(market => new PositionSnapshot
            {
                ItemId = market.State.ItemId, Name = MarketCatalog.Name(market.State.ItemId),
                Direction = Direction(market.Position.Side),
                Icon = Icon(market.State.ItemId), Leverage = market.Position.Leverage,
                Margin = market.Position.Margin, EntryPrice = market.Position.EntryPrice, CurrentPrice = market.MidPrice,
                LiquidationPrice = market.LiquidationPrice, UnrealizedPnL = market.UnrealizedPnL,
                OpenTick = market.Position.OpenTick, CurrentTick = market.State.LastGameTick
            }).ToArray()
        };
    }

    /// <summary>
    /// Errors are thrown; the window shows them in its status line.
    /// </summary>
    internal void Execute(MarketCommand command, int value)
    {
        // Research is read before the switch, although only the trading commands below use it.
        var research = ResearchProgression.Read();
        switch (command)
        {
            // Clearing the message keeps the old market's result text from showing under the newly
            // chosen market.
            case MarketCommand.SelectMarket: _itemId = value; _message = ""; return;
            // Resetting the item to 0 makes ExchangeItemId pick the new tier's first offer.
            case MarketCommand.SelectExchangeTier: _exchangeTier = value; _exchangeItemId = 0; return;
            case MarketCommand.SelectExchangeItem: _exchangeItemId = value; return;
            case MarketCommand.UseBackpack: _useDelivery = false; return;
            case MarketCommand.UseDelivery: _useDelivery = true; return;
            case MarketCommand.ChangeLeverage:
                if (!MarginMarket.IsAllowedLeverage(value)) throw new InvalidOperationException("不支持该杠杆倍数。");
                _leverage = value; return;
            // Enabling and disabling take an item id in value and skip the trading check. An id
            // that IsResource accepts is also validated by RequireResource first.
            case MarketCommand.EnableMarket:
            case MarketCommand.DisableMarket:
                if (MarketCatalog.IsResource(value)) ResourceMarketCatalog.RequireResource(value);
                _session.SetResourceEnabled(value, command == MarketCommand.EnableMarket);
                return;
        }
        // Every remaining command needs a tradable session and research access. The session's
        // status text becomes the error message.
        if (!_session.CanTrade) throw new InvalidOperationException(_session.Status);
        research.RequireAccess();
        switch (command)
        {
            case MarketCommand.OpenLong:
            case MarketCommand.OpenShort:
            {
                var market = Selected();
                // For opening, value is the allocation: it sets the margin at the current leverage
                // and is also passed on to Open.
                var margin = market.MarginForAllocation(value, _leverage);
                _message = market.Open(command == MarketCommand.OpenLong ? PositionSide.Long : PositionSide.Short, margin, _leverage, value);
                break;
            }
            // ClosePosition acts on the selected market. The market and HUD variants instead take
            // the item id from value.
            case MarketCommand.ClosePosition: Close(_itemId); break;
            case MarketCommand.CloseMarketPosition:
            case MarketCommand.CloseHudPosition: Close(value); break;
            case MarketCommand.CloseAllPositions: _session.CloseAllPositions(); _message = ""; break;
            case MarketCommand.Deposit:
            case MarketCommand.Withdraw:
            {
                var market = Selected();
                bool deposit = command == MarketCommand.Deposit;
                // Delivery is used only if the player chose it and it is available now; otherwise
                // the backpack is used.
                _message = _useDelivery && CanUseDelivery ? _delivery.Transfer(market, value, deposit)
                    : deposit ? PlayerInventory.Deposit(market, value) : PlayerInventory.Withdraw(market, value);
                break;
            }
            case MarketCommand.BuyBuilding:
            case MarketCommand.SellBuilding:
            {
                // The offer is picked by the same rule the snapshot used, so the trade acts on the
                // item the window showed. Exchange research is then checked against that offer's
                // tier.
                var offer = BuildingExchangeCatalog.Find(ExchangeItemId(TierOffers()));
                research.RequireExchange(offer.Tier);
                // The building-coin market's account serves as the wallet that buying pays from
                // and selling pays into.
                var wallet = _session.GetMarket(MarketCatalog.BuildingCoin);
                _message = command == MarketCommand.BuyBuilding
                    ? PlayerInventory.BuyBuilding(wallet, offer.ItemId, value, offer.UnitValue, research.ExchangeFee)
                    : PlayerInventory.SellBuilding(wallet, offer.ItemId, value, offer.UnitValue, research.ExchangeFee);
                break;
            }
        }
        // Only trading commands that succeed reach this line. Selection commands return earlier,
        // and a thrown error skips it.
        _session.PreserveForReload();
    }

    /// <summary>
    /// Keeps only the catalog's offers whose tier equals the chosen one, in catalog order.
    /// </summary>
    private ExchangeOffer[] TierOffers() => BuildingExchangeCatalog.GetOffers().Where(offer => offer.Tier == _exchangeTier).ToArray();

    /// <summary>
    /// The chosen exchange item, or the tier's first offer when none of the tier is chosen.
    /// </summary>
    private int ExchangeItemId(IReadOnlyList<ExchangeOffer> offers) =>
        offers.Any(offer => offer.ItemId == _exchangeItemId) ? _exchangeItemId : offers.Select(offer => offer.ItemId).FirstOrDefault();

    /// <summary>
    /// Gives null when the item table is not loaded or Select finds no entry.
    /// </summary>
    private static UnityEngine.Sprite Icon(int itemId) => LDB.items?.Select(itemId)?.iconSprite;

    /// <summary>
    /// Chinese labels for long and short.
    /// </summary>
    private static string Direction(PositionSide side) => side == PositionSide.Long ? "做多" : "做空";

    private MarketOption Option(int itemId) => Option(itemId, MarketCatalog.Name(itemId), Icon(itemId));

    /// <summary>
    /// Each option reports whether its market is enabled and whether a position is open in it. An
    /// item with no market counts as having none.
    /// </summary>
    private MarketOption Option(int itemId, string name, UnityEngine.Sprite icon) => new MarketOption
    {
        ItemId = itemId, Name = name, Icon = icon, Enabled = _session.IsMarketEnabled(itemId),
        HasPosition = _session.FindMarket(itemId)?.Position != null
    };

    /// <summary>
    /// A missing research access wins and shows its message. Otherwise a session that cannot trade
    /// shows its status, and a tradable one shows the last result.
    /// </summary>
    private string Status(TradeResearchState research)
    {
        try { research.RequireAccess(); }
        catch (InvalidOperationException exception) { return exception.Message; }
        return _session.CanTrade ? _message : _session.Status;
    }

    /// <summary>
    /// Trading needs the selected market running.
    /// </summary>
    private MarginMarket Selected()
    {
        // Trading on a market that is not enabled is refused before GetMarket is reached.
        if (!_session.IsMarketEnabled(_itemId)) throw new InvalidOperationException("请先选择并启用该市场。");
        return _session.GetMarket(_itemId);
    }

    private void Close(int itemId)
    {
        // The market is looked up before closing so its log can be read afterwards. The message
        // becomes the close's last log line, or empty if there is none.
        var market = _session.GetMarket(itemId);
        _session.ClosePosition(itemId);
        _message = market.RecentLogs.LastOrDefault() ?? "";
    }
}
