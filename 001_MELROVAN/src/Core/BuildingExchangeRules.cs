/*
 * Sets the rules for exchanging items for building coin: the fee on a gross amount, which items
 * may be exchanged, each item's unit value, and the overflow-checked total cost.
 */
using System;

namespace MELROVAN.Core;

public static class BuildingExchangeRules
{
    public const decimal FeeRate = 0.10m;
    public static decimal Fee(long gross, decimal feeRate = FeeRate)
    {
        if (gross <= 0 || feeRate < 0 || feeRate >= 1) throw new InvalidOperationException("兑换金额或费率无效。");
        // The fee is rounded up to six decimal places. Example: gross 1 at rate 0.0000001 gives
        // 0.1 after scaling, which becomes 1 and then a fee of 0.000001.
        return decimal.Ceiling(gross * feeRate * 1_000_000m) / 1_000_000m;
    }
    /// <summary>
    /// Items that cannot be built qualify only if their id is in this fixed list.
    /// </summary>
    public static bool IsEligible(int itemId, bool canBuild) => canBuild || itemId == 1131 || itemId == 5001 ||
        itemId == 5002 || itemId == 5003 || itemId == 5101 || itemId == 5102 || itemId == 5103 || itemId == 5111 || itemId == 5112;
    public static long UnitValue(int itemId)
        => BuildingValues.TryGet(itemId, out long price) ? price : throw new InvalidOperationException("该物品尚未设定建筑币兑换价值。");
    public static long Cost(long unitValue, int quantity)
    {
        if (unitValue <= 0 || quantity <= 0) throw new InvalidOperationException("兑换数量无效。");
        // checked makes an overflowing total throw OverflowException instead of wrapping around.
        return checked(unitValue * quantity);
    }
}
