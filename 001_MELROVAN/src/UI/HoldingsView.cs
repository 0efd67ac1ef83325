/*
 * Lists open positions from a PortfolioSnapshot as a paged table of nine reusable rows, with
 * buttons to page, to close all, and to open details or close a single position. The constructor
 * creates the header, column labels and rows once. Refresh maps the current page of positions onto
 * the rows, hides unused ones, and keeps the snapshot so the page buttons can redraw without a new
 * one. Per-row actions go through a HoldingActionTarget on each button, which decides which item
 * id reaches the details and close callbacks supplied by the owner. Dispose detaches every button
 * listener and empties the row list.
 */
using System;

using System.Collections.Generic;

using System.Globalization;

using MELROVAN.Core;

using MELROVAN.Runtime;

using UnityEngine;

using UnityEngine.EventSystems;

using UnityEngine.UI;

namespace MELROVAN.UI;

/// <summary>
/// Remembers which item a button showed when the left mouse button went down. The click then
/// reports that item even if Refresh reassigns the row before release.
/// </summary>
internal sealed class HoldingActionTarget : MonoBehaviour, IPointerDownHandler
{
    internal int ItemId;

    private int _pressedItemId;

    public void OnPointerDown(PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Left)
            _pressedItemId = ItemId;
    }

    internal int Consume()
    {
        // Zero means no left press was recorded, so the current ItemId is used instead; ids must
        // be positive for a press to count. Clearing afterwards keeps an old press from carrying
        // over into the next click.
        var itemId = _pressedItemId > 0 ? _pressedItemId : ItemId;
        _pressedItemId = 0;
        return itemId;
    }
}

internal sealed class HoldingsView
{
    private readonly Text _count;

    private readonly Button _closeAll;

    private readonly Button _previous;

    private readonly Button _next;

    private readonly Text _pageText;

    private readonly List<Row> _rows = new();

    /// <summary>
    /// Snapshot from the last Refresh, reused when paging; it may be null.
    /// </summary>
    private PortfolioSnapshot _lastState;

    private int _page;

    internal HoldingsView(NativeUiFactory ui, Transform parent, Action<int> details, Action<int> close, Action closeAll)
    {
        Image holdingsBackground = ui.Image("holdings-background", parent, 20, 101, 1100, 627, new Color(0.03f, 0.055f, 0.07f, 1f));
        holdingsBackground.raycastTarget = true;
        _count = ui.Text("holdings-title", parent, 40, 113, 600, 38, "全部持仓", 21);
        _closeAll = ui.Button("close-all", parent, 916, 113, 184, 36, "一键全部平仓", delegate { closeAll(); }, new Color(0.4f, 0.27f, 0.23f, 1f));
        string[] columns = { "市场", "方向 / 杠杆", "保证金", "入场价", "最新价", "爆仓价", "浮动盈亏", "收益率", "持有时间" };
        var columnXs = new[] { 40f, 194f, 282f, 385f, 473f, 561f, 649f, 772f, 865f };
        var columnWidths = new[] { 144f, 80f, 95f, 80f, 80f, 80f, 115f, 85f, 75f };
        // Header labels are placed by parallel x and width arrays, which must stay the same length
        // as the column names.
        for (var index = 0; index < columns.Length; index++) ui.Text($"column-{index}", parent, columnXs[index], 157, columnWidths[index], 38, columns[index], 12, new Color(0.6f, 0.72f, 0.78f, 1f), TextAnchor.MiddleLeft);
        _previous = ui.Button(
            "holdings-prev",
            parent,
            40,
            686,
            90,
            30,
            "上一页",
            delegate
            {
                _page = Math.Max(0, _page - 1);
                Refresh(_lastState);
            });
        _next = ui.Button(
            "holdings-next",
            parent,
            1010,
            686,
            90,
            30,
            "下一页",
            delegate
            {
                // Refresh clamps the page, so the upper bound is enforced there.
                _page++;
                Refresh(_lastState);
            });
        _pageText = ui.Text("holdings-page", parent, 470, 686, 200, 30, "", 13, null, TextAnchor.MiddleCenter);
        // Nine rows, 52 units apart starting at y 207. This row count is also the page size used
        // by Refresh.
        for (var index = 0; index < 9; index++)
        {
            Row row = new()
            {
                Root = ui.Container($"holding-{index}", parent, 34, 207 + index * 52, 1072, 46)
            };
            ui.Image("row-fill", row.Root, 0, 0, 1072, 46, new Color(0.065f, 0.11f, 0.135f, 0.9f));
            row.Icon = ui.Image("icon", row.Root, 8, 10, 28, 28, Color.white);
            row.Name = ui.Text("name", row.Root, 44, 0, 106, 46, "", 14, null, TextAnchor.MiddleLeft);
            row.Direction = ui.Text("direction", row.Root, 160, 0, 80, 46, "", 13, null, TextAnchor.MiddleLeft);
            row.Direction.supportRichText = true;
            row.Margin = ui.Text("margin", row.Root, 248, 0, 95, 46, "", 13, null, TextAnchor.MiddleLeft);
            row.Entry = ui.Text("entry", row.Root, 351, 0, 80, 46, "", 13, null, TextAnchor.MiddleLeft);
            row.Current = ui.Text("current", row.Root, 439, 0, 80, 46, "", 13, null, TextAnchor.MiddleLeft);
            row.Liquidation = ui.Text("liquidation", row.Root, 527, 0, 80, 46, "", 13, null, TextAnchor.MiddleLeft);
            row.PnL = ui.Text("pnl", row.Root, 615, 0, 115, 46, "", 14, null, TextAnchor.MiddleLeft);
            row.PnL.resizeTextForBestFit = true; row.PnL.resizeTextMinSize = 10; row.PnL.resizeTextMaxSize = 14; row.PnL.verticalOverflow = VerticalWrapMode.Truncate;
            row.Return = ui.Text("unrealized-return", row.Root, 738, 0, 85, 46, "", 12, null, TextAnchor.MiddleLeft);
            row.Held = ui.Text("held", row.Root, 831, 0, 75, 46, "", 13, null, TextAnchor.MiddleLeft);
            // Best fit only shrinks these labels: the maximum is each label's own font size and
            // the minimum is 9.
            foreach (var fitted in new[] { row.Name, row.Direction, row.Margin, row.Return, row.Held })
            {
                fitted.resizeTextForBestFit = true; fitted.resizeTextMinSize = 9; fitted.resizeTextMaxSize = fitted.fontSize; fitted.verticalOverflow = VerticalWrapMode.Truncate;
            }

            // The lambdas capture row, whose target fields are set just below, before any click
            // can reach them.
            row.Details = ui.Button("details", row.Root, 925, 9, 60, 30, "详情",
                delegate { details(row.DetailsTarget.Consume()); });
            row.Close = ui.Button("close", row.Root, 994, 9, 66, 30, "平仓",
                delegate { close(row.CloseTarget.Consume()); });
            row.DetailsTarget = row.Details.gameObject.AddComponent<HoldingActionTarget>();
            row.CloseTarget = row.Close.gameObject.AddComponent<HoldingActionTarget>();
            _rows.Add(row);
        }
    }

    internal void Refresh(PortfolioSnapshot state)
    {
        _lastState = state;
        int positionCount = state == null ? 0 : state.Positions.Count;
        // Ceiling division with at least one page: 10 positions over 9 rows give (10 + 8) / 9 = 2
        // pages, and no positions still give 1. This divides by the row count, so it must not run
        // after Dispose clears the rows.
        int pageCount = Math.Max(1, (positionCount + _rows.Count - 1) / _rows.Count);
        // Pulls _page back when closed positions remove the last page, and after the next button
        // moves past the end.
        _page = Math.Max(0, Math.Min(pageCount - 1, _page));
        _pageText.text = $"{_page + 1} / {pageCount}";
        _previous.interactable = _page > 0;
        _next.interactable = _page + 1 < pageCount;
        _count.text = positionCount == 0 ? "全部持仓 · 当前空仓" : $"全部持仓  {positionCount}";
        // Close-all needs a ready snapshot with at least one position. The single-row close
        // buttons use the same Ready flag below.
        _closeAll.interactable = state != null && state.Ready && positionCount > 0;
        for (var index = 0; index < _rows.Count; index++)
        {
            Row row = _rows[index];
            var actual = _page * _rows.Count + index;
            row.Root.gameObject.SetActive(actual < positionCount);
            if (actual >= positionCount)
            {
                // Hidden rows drop their id. Their action targets keep the previous one, but the
                // row object is inactive and receives no clicks.
                row.ItemId = 0;
                continue;
            }

            PositionSnapshot position = state.Positions[actual];
            row.ItemId = position.ItemId;
            row.DetailsTarget.ItemId = row.CloseTarget.ItemId = position.ItemId;
            row.Icon.sprite = position.Icon;
            row.Icon.enabled = position.Icon != null;
            row.Name.text = position.Name;
            // Without an icon, the name moves left to x 10 to take the icon's space.
            row.Name.rectTransform.anchoredPosition = new Vector2(position.Icon == null ? 10 : 44, 0);
            row.Direction.text = NativeUiFactory.DirectionText(position.Direction) + " " + position.Leverage + "×";
            row.Margin.text = position.Margin.ToString("#,0.00");
            row.Entry.text = position.EntryPrice.ToString("0.0000");
            row.Current.text = position.CurrentPrice.ToString("0.0000");
            row.Liquidation.text = position.LiquidationPrice.ToString("0.0000");
            row.PnL.text = MoneyDisplay.Signed(position.UnrealizedPnL);
            // Gain, loss and zero each get their own color, and the return label reuses that
            // color.
            row.PnL.color = position.UnrealizedPnL > decimal.Zero ? MarketCandleGraphic.Rising :
                                   position.UnrealizedPnL < decimal.Zero ? MarketCandleGraphic.Falling : new Color(0.6f, 0.72f, 0.78f, 1);
            row.Return.text = MoneyDisplay.Percent(position.UnrealizedReturnRatio);
            row.Return.color = row.PnL.color;
            // Invariant culture keeps the held-candle count's group separator independent of the
            // player's locale.
            row.Held.text = position.HeldCandles.ToString("N0", CultureInfo.InvariantCulture);
            row.Close.interactable = state.Ready;
        }
    }

    internal void Dispose()
    {
        if (_closeAll != null) _closeAll.onClick.RemoveAllListeners();
        if (_previous != null) _previous.onClick.RemoveAllListeners();
        if (_next != null) _next.onClick.RemoveAllListeners();
        foreach (Row row in _rows)
        {
            if (row.Close != null) row.Close.onClick.RemoveAllListeners();
            if (row.Details != null) row.Details.onClick.RemoveAllListeners();
        }

        _rows.Clear();
    }

    /// <summary>
    /// Holds one row's widgets plus the item id it shows, so Refresh can rewrite them without
    /// searching the hierarchy.
    /// </summary>
    private sealed class Row
    {
        internal int ItemId;
        internal RectTransform Root;
        internal Image Icon;
        internal Text Name;
        internal Text Direction;
        internal Text Margin;
        internal Text Entry;
        internal Text Current;
        internal Text Liquidation;
        internal Text PnL;
        internal Text Return;
        internal Text Held;
        internal Button Close;
        internal Button Details;
        internal HoldingActionTarget CloseTarget;
        internal HoldingActionTarget DetailsTarget;
    }
}
