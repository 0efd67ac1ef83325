/*
 * Draws a candlestick chart of up to the last 60 candles as a UI mesh, with a grid and a dashed
 * liquidation line. SetCandles copies the visible window, computes the padded price range in
 * Minimum and Maximum, and marks the vertices dirty only when something changed. Unity then calls
 * OnPopulateMesh, which maps prices to heights with Y and builds every shape as a quad with Box.
 * HoldingsView also reads Rising and Falling to color profit and loss.
 */
using System.Collections.Generic;

using MELROVAN.Core;

using UnityEngine;

using UnityEngine.UI;

namespace MELROVAN.UI;

internal sealed class MarketCandleGraphic : MaskableGraphic
{
    private readonly List<MarketCandle> _candles = new();

    internal static readonly Color Rising = new(0.83f, 0.35f, 0.33f, 1);

    internal static readonly Color Falling = new(0.32f, 0.73f, 0.5f, 1);

    internal float Minimum { get; private set; }

    internal float Maximum { get; private set; }

    internal float LiquidationPrice { get; private set; }

    /// <summary>
    /// Position of the liquidation price within the padded range, 0 at Minimum and 1 at Maximum. It
    /// can fall outside 0..1 and is clamped when drawn.
    /// </summary>
    internal float LiquidationRatio => Maximum <= Minimum ? 0 : (LiquidationPrice - Minimum) / (Maximum - Minimum);

    internal void SetCandles(IReadOnlyList<MarketCandle> candles, decimal liquidationPrice)
    {
        // Only these recent candles receive pixels; the full history stays in data only.
        var visibleCount = candles == null ? 0 : Mathf.Min(60, candles.Count);
        // With 100 candles, visibleCount is 60 and firstVisible is 40.
        int firstVisible = candles == null ? 0 : candles.Count - visibleCount;
        // The mesh is rebuilt only if the count, the liquidation price, or any compared field of a
        // visible candle differs from the cached copy.
        var changed = visibleCount != _candles.Count || LiquidationPrice != (float)liquidationPrice;
        if (!changed)
            for (var index = 0; index < visibleCount; index++)
                if (candles[firstVisible + index].StartTick != _candles[index].StartTick || candles[firstVisible + index].Open != _candles[index].Open ||
                    candles[firstVisible + index].Close != _candles[index].Close ||
                    candles[firstVisible + index].DisplayHigh != _candles[index].DisplayHigh ||
                    candles[firstVisible + index].DisplayLow != _candles[index].DisplayLow)
                {
                    changed = true;
                    break;
                }

        if (!changed)
            return;

        LiquidationPrice = (float)liquidationPrice;
        _candles.Clear();
        Minimum = float.MaxValue;
        Maximum = float.MinValue;
        if (candles != null)
            for (var index = 0; index < visibleCount; index++)
            {
                MarketCandle candle = candles[firstVisible + index];
                _candles.Add(candle);
                Minimum = Mathf.Min(Minimum, (float)candle.DisplayLow);
                Maximum = Mathf.Max(Maximum, (float)candle.DisplayHigh);
            }

        // An empty chart gets a nominal 0..1 range.
        if (visibleCount == 0)
        {
            Minimum = 0;
            Maximum = 1;
        }

        // Padding prevents valid visible data from hugging the border.
        float padding = Mathf.Max((Maximum - Minimum) * 0.08f, Mathf.Abs(Minimum) * 0.001f);
        Minimum -= padding;
        Maximum += padding;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect rect = rectTransform.rect;
        var grid = new Color(0.35f, 0.55f, 0.65f, 0.17f);
        // Four horizontal and seven vertical grid lines are drawn even when there are no candles.
        for (var line = 0; line <= 3; line++)
            Box(mesh, rect.xMin, rect.yMin + 8 + (rect.height - 16) * line / 3, rect.width, 0.8f, grid);
        for (var line = 0; line <= 6; line++)
            Box(mesh, rect.xMin + rect.width * line / 6, rect.yMin, 0.8f, rect.height, grid);
        if (_candles.Count == 0 || Maximum <= Minimum)
            return;

        var plot = new Rect(rect.xMin + 6, rect.yMin + 8, rect.width - 12, rect.height - 16);
        // Slots are sized for at least 24 candles, so a short history stays narrow. A 480-wide
        // plot with 10 candles gets spacing 20 and bodies 12.4 wide.
        var spacing = plot.width / Mathf.Max(24, _candles.Count);
        var width = Mathf.Max(3, spacing * 0.62f);
        for (var index = 0; index < _candles.Count; index++)
        {
            MarketCandle candle = _candles[index];
            var center = plot.xMin + spacing * (index + 0.5f);
            var open = Y(candle.Open, plot);
            var close = Y(candle.Close, plot);
            var low = Y(candle.DisplayLow, plot);
            var high = Y(candle.DisplayHigh, plot);
            Color tint = candle.Close > candle.Open ? Rising : candle.Close < candle.Open ? Falling : new Color(0.63f, 0.69f, 0.73f, 1);
            Box(mesh, center - 0.7f, low, 1.4f, Mathf.Max(1, high - low), tint);
            // Near-flat bodies get a minimum height of 1.5, shifted down 0.75 to stay centered on
            // the price.
            Box(mesh, center - width / 2, Mathf.Min(open, close) - (Mathf.Abs(close - open) < 1.5f ? 0.75f : 0), width,
                Mathf.Max(1.5f, Mathf.Abs(close - open)), tint);
        }

        if (LiquidationPrice > 0)
        {
            float liquidationY = plot.yMin + plot.height * Mathf.Clamp01(LiquidationRatio);
            var warning = new Color(0.85f, 0.66f, 0.32f, 1);
            // Dashes are 7 long every 12 units, and the last one is cut at the plot's right edge.
            for (float x = plot.xMin; x < plot.xMax; x += 12) Box(mesh, x, liquidationY, Mathf.Min(7, plot.xMax - x), 1.3f, warning);
        }
    }

    private float Y(decimal value, Rect plot)
    {
        // Linear map from the padded range to the plot height, with Minimum at the bottom edge.
        return plot.yMin + plot.height * ((float)value - Minimum) / (Maximum - Minimum);
    }

    private static void Box(VertexHelper mesh, float x, float y, float width, float height, Color tint)
    {
        var start = mesh.currentVertCount;
        mesh.AddVert(new Vector3(x, y), tint, Vector2.zero);
        mesh.AddVert(new Vector3(x, y + height), tint, Vector2.zero);
        mesh.AddVert(new Vector3(x + width, y + height), tint, Vector2.zero);
        mesh.AddVert(new Vector3(x + width, y), tint, Vector2.zero);
        mesh.AddTriangle(start, start + 1, start + 2);
        mesh.AddTriangle(start, start + 2, start + 3);
    }
}
