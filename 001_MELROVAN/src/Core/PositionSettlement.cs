/*
 * Records the outcome of one closed or liquidated position, including its prices, ticks, fees and
 * returned amount; only code in this assembly sets these values.
 */
namespace MELROVAN.Core
{
    public sealed class PositionSettlement
    {
        public int ItemId { get; internal set; }
        public bool Liquidated { get; internal set; }
        public PositionSide Side { get; internal set; }
        public int Leverage { get; internal set; }
        public decimal Margin { get; internal set; }
        public decimal NetPnL { get; internal set; }
        public decimal Fees { get; internal set; }
        public decimal Returned { get; internal set; }
        public decimal EntryPrice { get; internal set; }
        public decimal ExitPrice { get; internal set; }
        public long OpenTick { get; internal set; }
        public long CloseTick { get; internal set; }

        /// <summary>
        /// Passes NetPnL and Margin to AccountPerformance.UnrealizedReturnRatio; the result is
        /// nullable, so callers must handle null.
        /// </summary>
        public decimal? ReturnRatio
        {
            get
            {
                return AccountPerformance.UnrealizedReturnRatio(NetPnL, Margin);
            }
        }
    }
}
