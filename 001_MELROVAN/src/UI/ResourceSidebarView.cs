using System;
using System.Collections.Generic;
using MELROVAN.Core;
using MELROVAN.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace MELROVAN.UI;

/// <summary>
/// Left-hand list of the enabled resources in the current category, 8 rows per page; clicking a row
/// selects that item.
/// </summary>
internal sealed class ResourceSidebarView : IDisposable
{
    internal readonly RectTransform Root;
    private readonly List<MarketOption> _enabled = new List<MarketOption>();
    private readonly List<Row> _rows = new List<Row>();
    private readonly Button _previous;
    private readonly Button _next;
    private readonly Text _pageText;
    private int _page;

    internal ResourceSidebarView(NativeUiFactory ui, Transform parent,
        Action<int> select, Action refresh)
    {
        Root = ui.Container("enabled-resource-list", parent, 0, 0, 1140, 760);
        // Rows stack every 54 units (46 high plus 8 gap), starting at 151; row 7 sits at y = 529.
        for (var i = 0; i < 8; i++)
        {
            const float rowHeight = 46;
            const float spacing = 8;
            var row = new Row();
            row.Button = ui.Button("enabled-resource-" + i, Root, 30,
                151 + i * (rowHeight + spacing), 148, rowHeight, "", () =>
                {
                    // ItemId 0 means the row is empty, so a click does nothing.
                    if (row.ItemId > 0) select(row.ItemId);
                });
            row.Icon = ui.Image("icon", row.Button.transform, 8, 8, 30, 30,
                Color.white);
            row.Name = ui.Text("name", row.Button.transform, 44, 0, 99,
                rowHeight, "", 13, null, TextAnchor.MiddleLeft);
            _rows.Add(row);
        }
        _previous = ui.Button("enabled-resources-prev", Root, 30, 632, 40, 28,
            "<", () =>
            {
                _page = Math.Max(0, _page - 1);
                refresh();
            });
        _next = ui.Button("enabled-resources-next", Root, 138, 632, 40, 28, ">",
            () =>
            {
                // Unbounded increment; Refresh clamps it back into range.
                _page++;
                refresh();
            });
        _pageText = ui.Text("enabled-resources-page", Root, 72, 632, 64, 28, "",
            12, null, TextAnchor.MiddleCenter);
    }

    internal void Refresh(MarketSnapshot state, MarketCategory category)
    {
        _enabled.Clear();
        foreach (var option in state.ResourceOptions)
            if (option.Enabled && MarketCatalog.Category(option.ItemId) == category)
                _enabled.Add(option);
        // Ceiling division with a floor of one page; 9 enabled items over 8 rows give 2 pages.
        var pages = Math.Max(1, (_enabled.Count + _rows.Count - 1) / _rows.Count);
        // Keeps the page valid after items are disabled or after Next overshoots.
        _page = Math.Max(0, Math.Min(pages - 1, _page));
        // Paging controls appear only when there is more than one page.
        _previous.gameObject.SetActive(pages > 1);
        _next.gameObject.SetActive(pages > 1);
        _pageText.gameObject.SetActive(pages > 1);
        _previous.interactable = _page > 0;
        _next.interactable = _page + 1 < pages;
        _pageText.text = (_page + 1) + "/" + pages;
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            var index = _page * _rows.Count + i;
            row.Button.gameObject.SetActive(index < _enabled.Count);
            // Cleared ids keep hidden rows from selecting items from an earlier page.
            if (index >= _enabled.Count) { row.ItemId = 0; continue; }
            var option = _enabled[index];
            row.ItemId = option.ItemId;
            row.Name.text = option.Name;
            row.Icon.sprite = option.Icon;
            row.Icon.enabled = option.Icon != null;
            // Highlights the row matching the snapshot's currently selected item.
            row.Button.image.color = option.ItemId == state.ItemId
                ? new Color(.25f, .43f, .51f) : new Color(.14f, .24f, .29f);
        }
    }

    public void Dispose()
    {
        foreach (var row in _rows)
            if (row.Button != null) row.Button.onClick.RemoveAllListeners();
        _rows.Clear();
        foreach (var button in new[] { _previous, _next })
            if (button != null) button.onClick.RemoveAllListeners();
    }

    private sealed class Row
    {
        internal int ItemId;
        internal Button Button;
        internal Text Name;
        internal Image Icon;
    }
}
