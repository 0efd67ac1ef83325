using System;
using System.Collections.Generic;
using MELROVAN.Core;
using MELROVAN.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace MELROVAN.UI;

/// <summary>
/// Grid of 28 toggle cells (4 columns by 7 rows) listing every resource option of one category,
/// paged when the category holds more than 28.
/// </summary>
internal sealed class ResourceSelectionView : IDisposable
{
    private readonly List<Cell> _cells = new List<Cell>();
    private readonly List<MarketOption> _filtered = new List<MarketOption>();
    private readonly Button _previous;
    private readonly Button _next;
    private readonly Button _back;
    private readonly Text _pageText;
    private readonly Text _heading;
    private int _page;
    private MarketCategory? _category;

    internal ResourceSelectionView(NativeUiFactory ui, Transform parent,
        Action<int, bool> toggle, Action back, Action refresh)
    {
        ui.Image("resource-picker-bg", parent, 204, 101, 916, 627,
            new Color(.03f, .055f, .07f, 1)).raycastTarget = true;
        _heading = ui.Text("resource-picker-title", parent, 220, 112, 650, 36,
            "选择资源", 20, null, TextAnchor.UpperLeft);
        _back = ui.Button("resource-picker-back", parent, 966, 113, 138, 34,
            "返回行情", () => back());
        // Cell i sits at column i % 4 and row i / 4, 223 and 72 units apart; cell 5 lands at
        // column 1, row 1, so x = 443 and y = 232.
        for (var i = 0; i < 28; i++)
        {
            // A fresh Cell per iteration so each click closure captures its own cell, not the last
            // one.
            var cell = new Cell();
            cell.Button = ui.Button("resource-choice-" + i, parent,
                220 + i % 4 * 223, 160 + i / 4 * 72, 211, 62, "", () =>
                {
                    // ItemId 0 marks a cell past the end of the list; clicks on it are ignored.
                    // The toggle sends the opposite of the shown state.
                    if (cell.ItemId > 0) toggle(cell.ItemId, !cell.Enabled);
                });
            cell.Icon = ui.Image("icon", cell.Button.transform, 9, 14, 32, 32, Color.white);
            cell.Name = ui.Text("name", cell.Button.transform, 50, 5, 152, 29, "",
                14, null, TextAnchor.MiddleLeft);
            cell.State = ui.Text("selection", cell.Button.transform, 50, 35, 152, 22, "",
                12, new Color(.60f, .72f, .78f), TextAnchor.UpperLeft);
            _cells.Add(cell);
        }
        _previous = ui.Button("resources-prev", parent, 220, 682, 100, 30, "上一页",
            () =>
            {
                _page = Math.Max(0, _page - 1);
                refresh();
            });
        _next = ui.Button("resources-next", parent, 1004, 682, 100, 30, "下一页",
            () =>
            {
                // Left unbounded here; Refresh clamps the page to the last valid one.
                _page++;
                refresh();
            });
        _pageText = ui.Text("resources-page", parent, 570, 682, 200, 30, "", 13,
            null, TextAnchor.MiddleCenter);
    }

    internal void Refresh(MarketSnapshot state, MarketCategory category)
    {
        // Switching category restarts at the first page, since the old page index means nothing in
        // the new list.
        if (_category != category) { _page = 0; _category = category; }
        _filtered.Clear();
        foreach (var option in state.ResourceOptions)
            if (MarketCatalog.Category(option.ItemId) == category) _filtered.Add(option);
        // Ceiling division with at least one page, so an empty category still shows "1 / 1"; 29
        // options over 28 cells give 2 pages.
        var pages = Math.Max(1, (_filtered.Count + _cells.Count - 1) / _cells.Count);
        // Clamps after the list shrinks or after Next overshoots.
        _page = Math.Max(0, Math.Min(pages - 1, _page));
        var enabled = 0;
        foreach (var option in _filtered) if (option.Enabled) enabled++;
        _heading.text = "选择" + MarketCatalog.CategoryName(category) +
            "    已启用 " + enabled;
        // Going back is blocked until at least one resource in this category is enabled.
        _back.interactable = enabled > 0;
        _previous.interactable = _page > 0;
        _next.interactable = _page + 1 < pages;
        _pageText.text = (_page + 1) + " / " + pages;
        for (var i = 0; i < _cells.Count; i++)
        {
            var cell = _cells[i];
            var index = _page * _cells.Count + i;
            cell.Button.gameObject.SetActive(index < _filtered.Count);
            // Hidden cells get ItemId 0 so a stale click cannot toggle an item from an earlier
            // page.
            if (index >= _filtered.Count) { cell.ItemId = 0; continue; }
            var option = _filtered[index];
            cell.ItemId = option.ItemId;
            cell.Enabled = option.Enabled;
            cell.Name.text = option.Name;
            cell.Icon.sprite = option.Icon;
            cell.Icon.enabled = option.Icon != null;
            // An open position takes precedence over the enabled text, and such cells are locked
            // below.
            cell.State.text = option.HasPosition ? "持仓中" :
                option.Enabled ? "已启用  ·  点击停用" : "点击启用";
            cell.Button.image.color = option.Enabled
                ? new Color(.25f, .43f, .51f) : new Color(.14f, .24f, .29f);
            cell.Button.interactable = state.ResourcesEditable &&
                !option.HasPosition;
        }
    }

    public void Dispose()
    {
        foreach (var cell in _cells)
            if (cell.Button != null) cell.Button.onClick.RemoveAllListeners();
        _cells.Clear();
        foreach (var button in new[] { _previous, _next, _back })
            if (button != null) button.onClick.RemoveAllListeners();
    }

    private sealed class Cell
    {
        internal int ItemId;
        internal bool Enabled;
        internal Button Button;
        internal Image Icon;
        internal Text Name;
        internal Text State;
    }
}
