/*
 * Holds one market's account and quote clock: item stock, settlement balance, deposit and
 * withdrawal totals, last game tick and current mid price.
 */
namespace MELROVAN.Core;

public sealed class MarketState
{
    public int ItemId { get; internal set; }
    public long ItemQuantity { get; internal set; }
    public decimal SettlementBalance { get; internal set; }
    public long TotalDeposited { get; internal set; }
    public long TotalWithdrawn { get; internal set; }
    public long LastGameTick { get; internal set; }
    public bool HasTimeAnchor { get; internal set; }
    public decimal MidPrice { get; internal set; }

    /// <summary>
    /// Items taken out minus items put in; for example, 100 deposited and 130 withdrawn give 30.
    /// </summary>
    public long NetDeliveredGain => TotalWithdrawn - TotalDeposited;
}
