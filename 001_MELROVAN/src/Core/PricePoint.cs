/*
 * Immutable quote snapshot at one game tick; only code in the same assembly can create one.
 */
namespace MELROVAN.Core;

public sealed class PricePoint
{
    public long GameTick { get; }
    public decimal MidPrice { get; }
    public decimal Bid { get; }
    public decimal Ask { get; }

    internal PricePoint(long gameTick, decimal midPrice, decimal bid, decimal ask)
    {
        GameTick = gameTick;
        MidPrice = midPrice;
        Bid = bid;
        Ask = ask;
    }
}
