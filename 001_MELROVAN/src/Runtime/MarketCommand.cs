namespace MELROVAN.Runtime;

/// <summary>
/// What the window and the holdings HUD ask for; the int sent with each is an item id, a tier, a
/// leverage, an allocation percent or a quantity.
/// </summary>
internal enum MarketCommand
{
    SelectMarket,
    SelectExchangeTier,
    SelectExchangeItem,
    EnableMarket,
    DisableMarket,
    ChangeLeverage,
    OpenLong,
    OpenShort,
    ClosePosition,
    CloseMarketPosition,
    CloseHudPosition,
    CloseAllPositions,
    Deposit,
    Withdraw,
    UseBackpack,
    UseDelivery,
    BuyBuilding,
    SellBuilding
}
