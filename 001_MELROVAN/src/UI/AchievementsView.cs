/*
 * Shows a fixed grid of six achievement cards, paged over AchievementCatalog.All, with a title
 * that counts completed entries. The constructor builds all widgets once through NativeUiFactory,
 * and Refresh is the only method that fills them. The paging buttons only move _page and call
 * Refresh again with the last state it was given, so Refresh's clamping keeps the page in range.
 * Dispose removes the two button listeners.
 */
using System;

using MELROVAN.Core;

using UnityEngine;

using UnityEngine.UI;

namespace MELROVAN.UI;

internal sealed class AchievementsView : IDisposable
{
    /// <summary>
    /// The four arrays share an index: slot i holds the card image and its three labels.
    /// </summary>
    private readonly Image[] _cards = new Image[6];

    private readonly Text[] _descriptions = new Text[6];

    private readonly Text _count;

    private readonly Text[] _names = new Text[6];

    private readonly Button _next;

    private readonly Text _pageText;

    private readonly Button _previous;

    private readonly Text[] _states = new Text[6];

    private int _page;

    /// <summary>
    /// Last state passed to Refresh, reused by the page buttons. Null is allowed and shows every
    /// entry as not completed with a count of 0.
    /// </summary>
    private TradingAchievementState _state;

    internal AchievementsView(NativeUiFactory ui, Transform parent)
    {
        Image image = ui.Image("achievement-background", parent, 20, 101, 1100, 627, new Color(0.03f, 0.055f, 0.07f, 1f));
        image.raycastTarget = true;
        _count = ui.Text("achievements-title", parent, 42, 117, 900, 40, "成就", 22);
        for (var index = 0; index < 6; index++)
        {
            // Cards fill two columns and three rows. Index 3 gives x = 42 + 1 * 542 = 584 and y =
            // 176 + 1 * 160 = 336.
            float x = 42 + index % 2 * 542;
            float y = 176 + index / 2 * 160;
            Image card = ui.Image($"achievement-card-{index}", parent, x, y, 514, 140, Color.white);
            _cards[index] = card;
            _names[index] = ui.Text("name", card.transform, 20, 14, 370, 32, "", 20);
            _states[index] = ui.Text("state", card.transform, 390, 18, 104, 26, "", 14, null, TextAnchor.MiddleRight);
            _descriptions[index] = ui.Text("description", card.transform, 20, 58, 474, 66, "", 15);
            _descriptions[index].verticalOverflow = VerticalWrapMode.Truncate;
        }

        _previous = ui.Button(
            "previous",
            parent,
            42,
            680,
            104,
            32,
            "上一页",
            delegate
            {
                _page--;
                Refresh(_state);
            });
        _next = ui.Button(
            "next",
            parent,
            994,
            680,
            104,
            32,
            "下一页",
            delegate
            {
                _page++;
                Refresh(_state);
            });
        _pageText = ui.Text("page", parent, 470, 680, 200, 32, "", 14, null, TextAnchor.MiddleCenter);
    }

    public void Dispose()
    {
        _previous.onClick.RemoveAllListeners();
        _next.onClick.RemoveAllListeners();
    }

    internal void Refresh(TradingAchievementState state)
    {
        _state = state;
        // Ceiling division by six: 13 catalog entries give (13 + 5) / 6 = 3 pages.
        var pageCount = (AchievementCatalog.All.Count + 5) / 6;
        // Clamping here absorbs the unbounded decrement and increment done by the page buttons.
        _page = Math.Max(0, Math.Min(pageCount - 1, _page));
        _count.text = $"成就    {(state == null ? 0 : state.CompletedCount)} / {AchievementCatalog.All.Count}";
        _pageText.text = $"{_page + 1} / {pageCount}";
        _previous.interactable = _page > 0;
        _next.interactable = _page + 1 < pageCount;
        for (var index = 0; index < 6; index++)
        {
            // On the last page, slots past the end of the catalog are hidden and skipped.
            var actual = _page * 6 + index;
            _cards[index].gameObject.SetActive(actual < AchievementCatalog.All.Count);
            if (actual >= AchievementCatalog.All.Count)
                continue;

            AchievementDefinition achievement = AchievementCatalog.All[actual];
            var completed = state != null && state.Completed(achievement.Id);
            _cards[index].color = completed ? new Color(0.09f, 0.19f, 0.19f, 1) : new Color(0.055f, 0.095f, 0.12f, 1);
            _names[index].text = achievement.Name;
            _descriptions[index].text = achievement.Description;
            _states[index].text = completed ? "已达成" : "未达成";
            _states[index].color = completed ? new Color(0.4f, 0.82f, 0.75f, 1) : new Color(0.5f, 0.6f, 0.66f, 1);
        }
    }
}
