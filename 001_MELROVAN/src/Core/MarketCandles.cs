/*
 * Turns a price history into one candle per price point, then widens each candle's wicks for
 * display. A candle opens at the previous mid only when the gap to the previous point is one
 * candle interval or one default quote interval; otherwise it opens at its own mid. The wicks come
 * from a hash of the start tick, so the same history always draws the same candles.
 */
using System;
using System.Collections.Generic;

namespace MELROVAN.Core;

public sealed class MarketCandle
{
    public long StartTick { get; internal set; }
    public decimal Open { get; internal set; }
    public decimal High { get; internal set; }
    public decimal Low { get; internal set; }
    public decimal Close { get; internal set; }
    public decimal DisplayHigh { get; internal set; }
    public decimal DisplayLow { get; internal set; }
}

public static class MarketCandles
{
    /// <summary>
    /// A gap of this many ticks counts as consecutive, as does SpotMarket.QuoteIntervalTicks.
    /// </summary>
    public const long IntervalTicks = 60;

    public static IReadOnlyList<MarketCandle> Build(IReadOnlyList<PricePoint> prices)
    {
        var candles = new List<MarketCandle>();
        // A null list gives an empty result.
        if (prices == null) return candles;
        PricePoint? previous = null;
        foreach (var price in prices)
        {
            long gap = previous == null ? 0 : price.GameTick - previous.GameTick;
            // Example: points at ticks 0, 300 and 900 with mids 1.00, 1.01 and 1.02 give opens
            // 1.00, 1.00 and 1.02. The 600-tick gap matches neither interval, so the first and
            // third candles are flat.
            decimal open = previous != null && (gap == IntervalTicks || gap == SpotMarket.QuoteIntervalTicks)
                ? previous.MidPrice : price.MidPrice;
            candles.Add(new MarketCandle
            {
                StartTick = price.GameTick,
                Open = open,
                High = Math.Max(open, price.MidPrice),
                Low = Math.Min(open, price.MidPrice),
                Close = price.MidPrice
            });
            previous = price;
        }
        foreach (var candle in candles)
        {
            // The range is at least 0.15% of the open, so flat candles still get wicks, and each
            // wick adds 8% to 38% of it. Example: open 1.00 and close 1.002 give range 0.002 and a
            // DisplayHigh between 1.00216 and 1.00276.
            decimal range = Math.Max(candle.Open * 0.0015m, candle.High - candle.Low);
            decimal upper = 0.08m + 0.30m * Noise(candle.StartTick, 0xA341316Cu);
            decimal lower = 0.08m + 0.30m * Noise(candle.StartTick, 0xC8013EA4u);
            candle.DisplayHigh = candle.High + range * upper;
            // The displayed low is kept positive at 0.000001.
            candle.DisplayLow = Math.Max(0.000001m, candle.Low - range * lower);
        }
        return candles;
    }

    /// <summary>
    /// Mixes both halves of the tick with the salt through xor-shift and multiply rounds, then
    /// scales the result to 0 through 1.
    /// </summary>
    private static decimal Noise(long tick, uint salt)
    {
        uint value = unchecked((uint)tick ^ (uint)(tick >> 32) ^ salt);
        value = unchecked((value ^ (value >> 16)) * 0x7FEB352Du);
        value = unchecked((value ^ (value >> 15)) * 0x846CA68Bu);
        value = unchecked(value ^ (value >> 16));
        return value / (decimal)uint.MaxValue;
    }
}
