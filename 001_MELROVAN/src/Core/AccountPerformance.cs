namespace MELROVAN.Core {
    // Runtime/core owns account mutation; these pure calculations only
    // interpret an already-authenticated account and liquidation state.
    public static class AccountPerformance {
        public static long HeldCandles(long openTick, long currentTick) {
            // Candles are 60 ticks. Example: opened at 100, now 250, gives 150 / 60 = 2 candles. A
            // negative open tick gives 0.
            return openTick >= 0 && currentTick > openTick ? (currentTick - openTick) / MarketCandles.IntervalTicks : 0;
        }
        // No ratio is reported when no positive margin was committed.
        public static decimal? UnrealizedReturnRatio(decimal unrealizedPnL, decimal margin) {
            return margin > 0 ? unrealizedPnL / margin : null;
        }
        // Realized P&L relative to net deposited capital; no ratio without a
        // positive net commitment.
        public static decimal? ReturnRatio(decimal realizedPnL, long deposited, long withdrawn) {
            // Example: 1000 deposited, 400 withdrawn and 60 realized gives 60 / 600 = 0.1.
            decimal commitment = (decimal)deposited - withdrawn;
            return commitment > 0 ? realizedPnL / commitment : null;
        }
    }
}
