namespace MELROVAN.Core;

/// <summary>
/// Saved by value, in the order of AchievementCatalog.All.
/// </summary>
public enum AchievementId
{
    NewTrader,
    FirstProfit,
    FloatingLoss,
    FullLeverage,
    QuickProfit,
    PatientCapital,
    ValueInvesting,
    FullLiquidation,
    ProfitRoundTrip,
    TenPositions,
    CoinTrader,
    TenBuildings,
    BigPurchase,
    A9,
    BuildingFreedom,
    NoFactory,
    Leaderboard,
    Master
}
