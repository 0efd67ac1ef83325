/*
 * Shows a small holdings panel at the top right of the game's native window container, with up to
 * six positions, each with its profit, its return and a close button. Tick builds the panel lazily
 * once the game UI exists and keeps it on top. It calls Refresh only when the display mode changes
 * or 0.2 seconds have passed, and button actions reset that timer to force an update on the next
 * Tick. Data and actions go through the delegates passed in: a snapshot provider, a command
 * executor, two window openers and a stored mode, where 2 means collapsed to a single restore
 * button. Any exception during Tick hides the panel and latches a fault flag.
 */
using System;
using System.Collections.Generic;
using MELROVAN.Core;
using MELROVAN.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace MELROVAN.UI
{
    /// <summary>
    /// Dispose destroys the built objects, and a later visible Tick builds them again from scratch.
    /// </summary>
    internal sealed class PositionHud : IDisposable
    {
        /// <summary>
        /// One reusable row of controls. ItemId is 0 while the row is hidden.
        /// </summary>
        private sealed class HudRow
        {
            internal int ItemId;
            internal Image Icon;
            internal Text Marker;
            internal Text PnL;
            internal Text Return;
            internal Button Close;
            internal HoldingActionTarget CloseTarget;
        }

        private readonly Func<PortfolioSnapshot> _snapshot;
        private readonly List<Button> _buttons = new List<Button>();
        private readonly List<HudRow> _rows = new List<HudRow>();
        private readonly Action<MarketCommand, int> _execute;
        private readonly Action _details;
        private readonly Action _exchange;
        private readonly Func<int> _readMode;
        private readonly Action<int> _writeMode;
        private RectTransform _root;
        private Image _background;
        private Button _hide;
        private Button _restore;
        private Button _openDetails;
        private Button _openExchange;
        private Text _heading;
        private Text _overflow;
        /// <summary>
        /// -1 never matches a real mode (0 or 2), so the first Tick after Build always refreshes.
        /// </summary>
        private int _mode = -1;
        private float _nextRefresh;
        /// <summary>
        /// Nothing in this class clears this flag, so after one failure the panel stays hidden.
        /// </summary>
        private bool _faulted;

        internal PositionHud(Func<PortfolioSnapshot> snapshot, Action<MarketCommand, int> execute, Action details, Action exchange, Func<int> readMode, Action<int> writeMode)
        { _snapshot = snapshot; _execute = execute; _details = details; _exchange = exchange; _readMode = readMode; _writeMode = writeMode; }

        internal void Tick(bool visible)
        {
            if (!visible || _faulted) { if (_root != null) _root.gameObject.SetActive(false); return; }
            // Returning here before Build keeps NativeUiFactory from throwing while the game UI is
            // still loading.
            if (UIRoot.instance == null || UIRoot.instance.uiGame == null || UIRoot.instance.uiGame.inserterWindow == null) return;
            try
            {
                if (_root == null) Build();
                _root.gameObject.SetActive(true);
                // Re-checked every tick because other children added to the shared parent later
                // would otherwise draw over the panel.
                if (_root.GetSiblingIndex() != _root.parent.childCount - 1) _root.SetAsLastSibling();
                // Any stored value other than 2 is treated as the expanded mode 0.
                int mode = _readMode() == 2 ? 2 : 0;
                if (mode == _mode && Time.unscaledTime < _nextRefresh) return;
                _nextRefresh = Time.unscaledTime + 0.2f;
                Refresh(_snapshot(), mode);
            }
            catch (Exception ex)
            {
                _faulted = true;
                if (_root != null) _root.gameObject.SetActive(false);
                Debug.LogWarning("[MELROVAN] Holdings HUD unavailable: " + ex);
            }
        }

        /// <summary>
        /// Dispose runs first so a rebuild never leaves an earlier root or stale rows behind. The
        /// positions given here are provisional, since Refresh moves and resizes the rows and
        /// buttons.
        /// </summary>
        private void Build()
        {
            Dispose();
            _mode = -1;
            _nextRefresh = 0;
            var f = new NativeUiFactory();
            _root = f.Root("DSP-holdings-hud", 128, 100);
            // The top-right anchor and pivot keep the panel's right edge 18 units left of the
            // parent's right edge, and its top 120 units down, whatever width Refresh chooses.
            _root.anchorMin = _root.anchorMax = _root.pivot = Vector2.one; _root.anchoredPosition = new Vector2(-18, -120);
            _background = f.Image("background", _root, 0, 0, 128, 100, new Color(.035f, .065f, .085f, .96f));
            _background.raycastTarget = true;
            _heading = f.Text("heading", _root, 6, 2, 70, 26, "持仓", 13, null, TextAnchor.MiddleLeft);
            _hide = Add(f.Button("hide", _root, 106, 3, 40, 24, "隐藏", () => { _writeMode(2); _nextRefresh = 0; }));
            _restore = Add(f.Button("restore", _root, 96, 0, 56, 26, "持仓", () => { _writeMode(0); _nextRefresh = 0; }));
            for (int i = 0; i < 6; i++)
            {
                var row = new HudRow();
                row.Icon = f.Image("market-icon-" + i, _root, 6, 32, 22, 24, Color.white);
                row.Icon.preserveAspect = true;
                row.Marker = f.Text("currency-" + i, _root, 6, 32, 22, 24, "币", 12, null, TextAnchor.MiddleCenter);
                row.PnL = f.Text("pnl-" + i, _root, 34, 32, 58, 17, "", 12, null, TextAnchor.MiddleLeft);
                row.Return = f.Text("return-" + i, _root, 34, 49, 58, 14, "", 10, null, TextAnchor.MiddleLeft);
                row.Return.resizeTextForBestFit = true;
                row.Return.resizeTextMinSize = 9;
                row.Return.resizeTextMaxSize = 10;
                row.Return.verticalOverflow = VerticalWrapMode.Truncate;
                // Each lambda captures its own row, so a click closes that row's position. Only a
                // positive id from Consume sends the command.
                row.Close = Add(f.Button("close-" + i, _root, 98, 32, 48, 24, "平仓", () => { var id = row.CloseTarget.Consume(); if (id > 0) { _execute(MarketCommand.CloseHudPosition, id); _nextRefresh = 0; } }));
                var closeText = row.Close.GetComponentInChildren<Text>();
                closeText.fontSize = 12;
                closeText.resizeTextMaxSize = 12;
                closeText.horizontalOverflow = HorizontalWrapMode.Overflow;
                row.PnL.resizeTextForBestFit = true;
                row.PnL.resizeTextMinSize = 9;
                row.PnL.resizeTextMaxSize = 12;
                row.PnL.verticalOverflow = VerticalWrapMode.Truncate;
                row.CloseTarget = row.Close.gameObject.AddComponent<HoldingActionTarget>();
                _rows.Add(row);
            }
            _overflow = f.Text("more-holdings", _root, 6, 80, 88, 22, "", 11, new Color(.6f, .72f, .78f, 1));
            _openDetails = Add(f.Button("details", _root, 96, 80, 50, 22, "详情", () => _details()));
            _openExchange = Add(f.Button("exchange", _root, 40, 80, 50, 22, "兑换", () => _exchange()));
            // Runs after all buttons are registered, so every label, including the close buttons,
            // is set to size 12 and not wrapped.
            foreach (var b in _buttons)
            {
                var t = b.GetComponentInChildren<Text>(); t.fontSize = 12; t.horizontalOverflow = HorizontalWrapMode.Overflow;
            }
        }

        private void Refresh(PortfolioSnapshot state, int mode)
        {
            // A null snapshot counts as zero positions. Every row is then hidden before state is
            // dereferenced.
            int count = state == null ? 0 : state.Positions.Count;
            bool compact = mode == 2;
            _restore.gameObject.SetActive(compact); _background.gameObject.SetActive(!compact); _heading.gameObject.SetActive(!compact);
            _hide.gameObject.SetActive(!compact); _openDetails.gameObject.SetActive(!compact); _openExchange.gameObject.SetActive(!compact);
            // The overflow note appears only when there are more positions than the six rows.
            // Eight positions give "+2项".
            _overflow.gameObject.SetActive(!compact && count > _rows.Count);
            _overflow.text = "+" + Math.Max(0, count - _rows.Count) + "项";
            _heading.text = count == 0 ? "持仓" : "持仓  " + count;
            // Width starts at 128 (154 for English). Each shown row needs 94 plus the larger of 6
            // per profit character and 5 per return character, capped at 240. A 10-character
            // profit needs 94 + 60 = 154.
            float width = TextLocalization.English ? 154f : 128f;
            if (state != null)
                for (int i = 0; i < Math.Min(state.Positions.Count, _rows.Count); i++)
                    width = Mathf.Max(width, Mathf.Min(240, 94 + Mathf.Max(FormatPnl(state.Positions[i].UnrealizedPnL).Length * 6, MoneyDisplay.Percent(state.Positions[i].UnrealizedReturnRatio).Length * 5)));
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                bool visible = !compact && i < count;
                row.Icon.gameObject.SetActive(visible); row.Marker.gameObject.SetActive(visible); row.PnL.gameObject.SetActive(visible); row.Return.gameObject.SetActive(visible); row.Close.gameObject.SetActive(visible);
                if (!visible) { row.ItemId = 0; continue; }
                var position = state.Positions[i];
                row.ItemId = position.ItemId;
                row.CloseTarget.ItemId = position.ItemId;
                row.Icon.sprite = position.Icon;
                row.Icon.enabled = position.Icon != null;
                // Without an icon, the marker shows the first character of the name; this needs
                // Name to be non-empty. The building coin is given a fixed character.
                row.Marker.text = position.ItemId == MarketCatalog.BuildingCoin ? "币" : position.Name.Substring(0, 1);
                row.Marker.gameObject.SetActive(position.Icon == null);
                row.PnL.text = FormatPnl(position.UnrealizedPnL);
                row.PnL.color = position.UnrealizedPnL > 0 ? MarketCandleGraphic.Rising : position.UnrealizedPnL < 0 ? MarketCandleGraphic.Falling : new Color(.6f, .72f, .78f, 1);
                row.Return.text = MoneyDisplay.Percent(position.UnrealizedReturnRatio);
                row.Return.color = row.PnL.color;
                // Rows are 34 units apart starting at 32, so row 0 is at 32 and row 5 at 202. The
                // return text sits 17 units below the profit.
                float y = 32 + i * 34;
                ((RectTransform)row.Icon.transform).anchoredPosition = new Vector2(6, -(y + 4));
                ((RectTransform)row.Marker.transform).anchoredPosition = new Vector2(6, -(y + 4));
                var pnlRect = (RectTransform)row.PnL.transform; pnlRect.anchoredPosition = new Vector2(34, -y); pnlRect.sizeDelta = new Vector2(width - 94, 17);
                var returnRect = (RectTransform)row.Return.transform; returnRect.anchoredPosition = new Vector2(34, -(y + 17)); returnRect.sizeDelta = new Vector2(width - 94, 14);
                ((RectTransform)row.Close.transform).anchoredPosition = new Vector2(width - 54, -(y + 4));
                // Close buttons are disabled until the snapshot reports Ready.
                row.Close.interactable = state.Ready;
            }
            // The expanded height is 58 plus 34 per shown row, plus 20 when there is overflow. Two
            // positions give 126 and eight give 58 + 204 + 20 = 282. The footer buttons sit 24
            // above the bottom, and the overflow note sits 44 above it.
            float height = compact ? 26 : 58 + Math.Min(count, _rows.Count) * 34 + (count > _rows.Count ? 20 : 0);
            _root.sizeDelta = new Vector2(width, height);
            ((RectTransform)_heading.transform).sizeDelta = new Vector2(width - 56, 26);
            ((RectTransform)_background.transform).sizeDelta = new Vector2(width, height);
            ((RectTransform)_overflow.transform).anchoredPosition = new Vector2(6, -(height - 44));
            ((RectTransform)_openDetails.transform).anchoredPosition = new Vector2(width - 56, -(height - 24));
            ((RectTransform)_openExchange.transform).anchoredPosition = new Vector2(width - 112, -(height - 24));
            ((RectTransform)_hide.transform).anchoredPosition = new Vector2(width - 46, -3);
            ((RectTransform)_restore.transform).anchoredPosition = new Vector2(width - 56, 0);
            // Keep the complete stack inside short native resolutions and keep label/
            // action hit rectangles intact instead of exposing unreachable rows or
            // overlapping nearby controls.
            var parentRect = _root.parent as RectTransform;
            // Scale is the parent height minus 150 divided by the panel height, kept between 0.3
            // and 1. A parent 400 tall and a panel 282 tall give 250 / 282, about 0.89, and a
            // 600-tall parent gives 1.
            float scale = parentRect == null ? 1f : Mathf.Min(1f, Mathf.Max(.30f, (parentRect.rect.height - 150f) / height));
            _root.localScale = new Vector3(scale, scale, 1f);
            // Stored last, so an exception earlier in Refresh leaves the old mode in place.
            _mode = mode;
        }

        private static string FormatPnl(decimal value) { return MoneyDisplay.Signed(value); }
        /// <summary>
        /// Registering buttons lets Build restyle their labels and lets Dispose remove their
        /// listeners.
        /// </summary>
        private Button Add(Button button) { _buttons.Add(button); return button; }

        public void Dispose()
        {
            foreach (var b in _buttons) if (b != null) b.onClick.RemoveAllListeners();
            _buttons.Clear();
            _rows.Clear();
            // The root is deactivated first because Destroy only takes effect at the end of the
            // frame.
            if (_root != null) { _root.gameObject.SetActive(false); UnityEngine.Object.Destroy(_root.gameObject); }
            _root = null;
        }
    }
}
