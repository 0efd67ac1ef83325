/*
 * Holds the changing data of a margin account and of one position; setters are internal, so only
 * code in this assembly changes them.
 */
namespace MELROVAN.Core
{
    public sealed class MarginPosition
    {
        public PositionSide Side { get; internal set; }
        public decimal Margin { get; internal set; }
        public int Leverage { get; internal set; }
        public decimal EntryPrice { get; internal set; }
        public long OpenTick { get; internal set; }
        public decimal OpeningFee { get; internal set; }

        /// <summary>
        /// Position size is margin times leverage: a margin of 100 at leverage 5 gives 500.
        /// </summary>
        public decimal Notional { get { return Margin * Leverage; } }
    }

    public sealed class MarginAccountState
    {
        public int ItemId { get; internal set; }
        public decimal Balance { get; internal set; }
        public decimal RealizedPnL { get; internal set; }
        public decimal FeesPaid { get; internal set; }
        /// <summary>
        /// Item counts, kept as long, while Balance and the money fields use decimal.
        /// </summary>
        public long TotalDeposited { get; internal set; }
        public long TotalWithdrawn { get; internal set; }
        public bool MigratedFromSpot { get; internal set; }
        public long LastGameTick { get; internal set; }
        public bool HasTimeAnchor { get; internal set; }
    }
}
