/*
 * Builds a floating trading window out of code each time it opens and tears it down again on
 * close, reading all market data through a snapshot delegate and sending every user action through
 * one command delegate. Toggle checks that the game UI exists, then Build (with BuildTrading and
 * BuildExchange) creates every widget and wires callbacks that set mode flags, call the command
 * delegate and then Refresh. Tick must be called each frame by the host: it handles Escape, keeps
 * the window scaled to its parent and re-reads the snapshot at most every 0.2 seconds unless a
 * change marked the window dirty. Refresh picks which of the trade, exchange, resource picker,
 * all-positions and achievements views is visible from those flags and the current item's
 * category. Close detaches listeners and nulls every widget reference, so Refresh is only valid
 * between Build and Close. Position settlements are queued and shown one at a time in a modal that
 * blocks the other actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BigInteger = System.Numerics.BigInteger;
using MELROVAN.Runtime;
using MELROVAN.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MELROVAN.UI {
/// <summary>
/// Holds one root RectTransform and all of its child widgets; every widget field is null while the
/// window is closed, so public entry points check IsOpen or _disposed and private ones run only
/// from callbacks registered in Build.
/// </summary>
internal sealed class MarketWindow : IDisposable {
    private static readonly Color Muted = new Color(.6f, .72f, .78f, .9f);
    private static readonly Color Cyan = new Color(.4f, .82f, .85f, 1f);
    private static readonly Color Warning = new Color(.85f, .64f, .36f, 1f);
    /// <summary>
    /// Design-space size of the window; all widget coordinates below are offsets inside this 1140
    /// by 760 area, and FitToParent scales the whole root down to fit smaller parents.
    /// </summary>
    private const float Width = 1140f;
    private const float Height = 760f;

    /// <summary>
    /// Every button made through AddButton is kept here so Close can strip its click listeners;
    /// DestroyModal removes the modal's buttons again before the modal is destroyed.
    /// </summary>
    private readonly List<Button> _buttons = new List<Button>();
    /// <summary>
    /// Kept apart so Refresh can turn the allocation presets on and off with state.Ready.
    /// </summary>
    private readonly List<Button> _allocationButtons = new List<Button>();
    /// <summary>
    /// Deposit and withdraw selections keep the slider step and quantity across refreshes; Refresh
    /// resets them whenever the item or the transfer source changes.
    /// </summary>
    private readonly TransferSelection _depositSelection = new TransferSelection();
    private readonly TransferSelection _withdrawSelection = new TransferSelection();
    private readonly Dictionary<int, Button> _marketButtons =
        new Dictionary<int, Button>();
    /// <summary>
    /// Settlements that arrive while another one is already shown wait here; DismissSettlement
    /// pulls the next one in arrival order.
    /// </summary>
    private readonly Queue<PositionSettlement> _settlements =
        new Queue<PositionSettlement>();
    /// <summary>
    /// Keyed by category so Refresh can highlight the button of the active category.
    /// </summary>
    private readonly Dictionary<MarketCategory, Button> _categoryButtons =
        new Dictionary<MarketCategory, Button>();
    private readonly Dictionary<int, Image> _marketIcons =
        new Dictionary<int, Image>();
    private readonly List<ExchangeCell> _exchangeCells =
        new List<ExchangeCell>();
    private readonly List<Button> _exchangeTierButtons = new List<Button>();
    /// <summary>
    /// Called with the current allocation percent, so the order margin and open fee in the snapshot
    /// follow the allocation slider.
    /// </summary>
    private readonly Func<int, MarketSnapshot> _snapshot;
    /// <summary>
    /// The meaning of the int argument depends on the command: an item id, an exchange tier, a
    /// leverage value, a quantity, the allocation percent or 0.
    /// </summary>
    private readonly Action<MarketCommand, int> _execute;
    private readonly Func<PortfolioSnapshot> _portfolio;
    /// <summary>
    /// Called once each time the window opens; a true result switches to raw-material resource
    /// selection and shows the introduction popup.
    /// </summary>
    private readonly Func<bool> _acknowledgeIntroduction;
    /// <summary>
    /// Not null-checked in the constructor, unlike the other delegates; Refresh invokes it only in
    /// achievements mode.
    /// </summary>
    private readonly Func<TradingAchievementState> _achievements;
    private RectTransform _achievementsRoot;
    private AchievementsView _achievementsView;
    private Button _achievementsButton;
    private bool _achievementsMode;
    /// <summary>
    /// Item id and transfer source the deposit and withdraw selections were last seeded for; a
    /// difference from the snapshot marks a new context in Refresh.
    /// </summary>
    private int _transferContextItem;
    private bool _transferContextDelivery;
    private RectTransform _positionsRoot;
    private RectTransform _sidebarRoot;
    private HoldingsView _holdings;
    private Text _inventoryLabel;
    private Button _sourceBackpack;
    private Button _sourceDelivery;
    private Button _allPositionsButton;
    /// <summary>
    /// Mode flags: achievements mode hides every other view, positions mode hides the sidebar,
    /// picker, trade and exchange views, and the picker hides the trade and exchange views.
    /// </summary>
    private bool _positionsMode;
    private bool _resourceSelectionMode;
    /// <summary>
    /// Set while browsing a selectable category, so the highlighted category can differ from the
    /// category of the currently selected item.
    /// </summary>
    private MarketCategory? _categoryOverride;
    /// <summary>
    /// Last non-null snapshot; callbacks that run between refreshes read transfer maxima and
    /// resource options from it.
    /// </summary>
    private MarketSnapshot _lastState;
    private RectTransform _resourcePickerRoot;
    private Button _chooseResources;
    private ResourceSelectionView _resourcePicker;
    private ResourceSidebarView _resourceSidebar;
    /// <summary>
    /// Input texts are stored outside the widgets so Close keeps them and the next Build puts them
    /// back.
    /// </summary>
    private string _exchangeQuantityValue = "1";
    private RectTransform _root;
    private RectTransform _tradeRoot;
    private RectTransform _exchangeRoot;
    private RectTransform _transferRoot;
    private RectTransform _coinFunding;
    private Button _coinTradeTab;
    private Button _exchangeBuy;
    private Button _exchangeSell;
    private Text _marginPreview;
    private Text _exchangeName, _exchangeValue, _exchangeBackpack;
    private Text _exchangeWallet, _exchangeTotal, _exchangePageText;
    private Text _coinBalance;
    private Image _exchangeIcon;
    private InputField _exchangeQuantityInput;
    private Slider _exchangeQuantitySlider;
    private InputField _depositInput, _withdrawInput;
    private Slider _allocationSlider, _leverageSlider, _depositSlider, _withdrawSlider;
    /// <summary>
    /// Largest exchange quantity computed by RefreshExchange; the quantity slider maps its 0 to
    /// 1000 steps against this value.
    /// </summary>
    private int _exchangeMaximum;
    /// <summary>
    /// Zero-based page of the exchange grid; the next-page button raises it freely and
    /// RefreshExchange clamps it to the last page.
    /// </summary>
    private int _exchangePage;
    private bool _exchangeMode;
    private Text _assets, _floating, _floatingReturn, _realized, _returnRate, _positionText;
    private Text _quote, _preview, _backpack, _withdrawable, _status, _events;
    private Text _chartRange, _chartTitle, _transferTitle, _liquidationLabel;
    private Image _liquidationBackground;
    private Text _allocationLabel, _leverageLabel;
    /// <summary>
    /// Four chart axis labels placed top to bottom, filled from the chart maximum down to its
    /// minimum.
    /// </summary>
    private readonly Text[] _priceAxis = new Text[4];
    private MarketCandleGraphic _chart;
    private Button _long, _short, _deposit, _withdraw, _closePosition;
    private Canvas _canvas;
    /// <summary>
    /// RectangleContainsScreenPoint expects a null camera for screen-space overlay canvases and the
    /// canvas camera otherwise; with no canvas found it also passes null.
    /// </summary>
    private Camera CaptureCamera {
        get { return _canvas == null || _canvas.renderMode ==
            RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera; }
    }
    private NativeUiFactory _ui;
    private GameObject _modal;
    private PositionSettlement _pendingSettlement;
    /// <summary>
    /// Defaults before the first snapshot; the leverage is replaced by state.SelectedLeverage on
    /// every Refresh.
    /// </summary>
    private int _allocation = 25;
    private int _selectedLeverage = 5;
    /// <summary>
    /// A local message shown in the status line instead of the snapshot's status until an input
    /// edit, slider move or successful command clears it.
    /// </summary>
    private string _localError = "";
    private string _depositValue = "10", _withdrawValue = "10";
    /// <summary>
    /// Tick refreshes when _dirty is set or the unscaled time reaches _nextRefresh, so data still
    /// updates every 0.2 seconds while the game is paused.
    /// </summary>
    private float _nextRefresh;
    private bool _dirty = true;
    /// <summary>
    /// Set when an input field ends editing; Tick clears the selection only once no field is
    /// focused any more.
    /// </summary>
    private bool _clearSelection;
    /// <summary>
    /// Frame in which Escape was last acted on, so a second ConsumeEscape call in the same frame
    /// only swallows the key.
    /// </summary>
    private int _escapeFrame = -1;
    /// <summary>
    /// Frame in which an input field last ended editing; an Escape in that frame is treated as
    /// leaving the field instead of closing the window.
    /// </summary>
    private int _inputEndedFrame = -1;
    private bool _disposed;

    /// <summary>
    /// Only stores the delegates; no widget exists until Toggle builds the window. Four delegates
    /// are required and throw ArgumentNullException when null, while achievements may be null.
    /// </summary>
    internal MarketWindow(Func<int, MarketSnapshot> snapshot,
        Func<PortfolioSnapshot> portfolio, Action<MarketCommand, int> execute,
        Func<bool> acknowledgeIntroduction, Func<TradingAchievementState> achievements) {
        _snapshot = snapshot ?? throw new ArgumentNullException("snapshot");
        _portfolio = portfolio ?? throw new ArgumentNullException("portfolio");
        _execute = execute ?? throw new ArgumentNullException("execute");
        _acknowledgeIntroduction = acknowledgeIntroduction ??
            throw new ArgumentNullException("acknowledgeIntroduction");
        _achievements = achievements;
    }

    /// <summary>
    /// Close destroys the root and sets the field to null, so this is false after any close.
    /// </summary>
    internal bool IsOpen { get { return _root != null && _root.gameObject.activeSelf; } }
    /// <summary>
    /// True for any modal, including the introduction popup, not only settlement popups.
    /// </summary>
    internal bool HasSettlement { get { return _modal != null; } }
    internal bool IsInputFocused {
        get {
            return IsOpen && ((_depositInput != null && _depositInput.isFocused) ||
                (_withdrawInput != null && _withdrawInput.isFocused) ||
                (_exchangeQuantityInput != null && _exchangeQuantityInput.isFocused));
        }
    }
    /// <summary>
    /// Lets the host suppress game controls while a field is being edited, the mouse is over the
    /// window or a popup is shown.
    /// </summary>
    internal bool BlocksGameInput { get { return IsOpen && (IsInputFocused ||
        IsPointerOver || _modal != null); } }
    /// <summary>
    /// Uses the legacy Input.mousePosition, tested against the root's on-screen rectangle, which
    /// includes its current scale.
    /// </summary>
    internal bool IsPointerOver {
        get {
            return IsOpen && RectTransformUtility.RectangleContainsScreenPoint(_root,
                Input.mousePosition, CaptureCamera);
        }
    }

    /// <summary>
    /// Closes an open window; otherwise it opens only when the game is running and the game UI
    /// roots exist, returning silently if not. Any exception while building closes the half-built
    /// window and logs a warning, so a partial window never stays visible.
    /// </summary>
    internal void Toggle() {
        if (_disposed) return;
        if (IsOpen) { Close(); return; }
        if (!GameMain.isRunning || GameMain.data == null || UIRoot.instance == null ||
                UIRoot.instance.uiGame == null || UIRoot.instance.uiGame.inserterWindow == null)
            return;
        try {
            Build();
            // When the introduction is due, the first view is forced to resource selection for raw
            // materials.
            bool showIntroduction = _acknowledgeIntroduction();
            if (showIntroduction) {
                _achievementsMode = false;
                _categoryOverride = MarketCategory.RawMaterials;
                _positionsMode = _exchangeMode = false;
                _resourceSelectionMode = true;
            }
            // Setting _dirty and zeroing _nextRefresh makes this Tick refresh immediately instead
            // of waiting for the next throttle slot.
            _dirty = true; _nextRefresh = 0f; Tick();
            // Build already shows a pending settlement popup; the introduction is only built when
            // no modal exists, so a pending settlement takes precedence on that open.
            if (showIntroduction && _modal == null) BuildIntroductionPopup();
        } catch (Exception exception) {
            Close();
            UnityEngine.Debug.LogWarning("[MELROVAN] Market window is unavailable: " +
                exception);
        }
    }

    /// <summary>
    /// Switches to the all-positions view, opening the window first if needed; Toggle's immediate
    /// Tick then shows the view.
    /// </summary>
    internal void ShowAllPositions() {
        _achievementsMode = false;
        if (_disposed) return;
        _positionsMode = true; _categoryOverride = null; _resourceSelectionMode = false;
        _exchangeMode = false;
        ClearInputSelection();
        if (!IsOpen) Toggle(); else { _dirty = true; Refresh(); }
    }
    /// <summary>
    /// Refused while a popup is shown. The building-coin market is selected through the command
    /// delegate before opening, so the snapshot read by Refresh is in the coin category and Refresh
    /// does not clear _exchangeMode again.
    /// </summary>
    internal void ShowExchange() {
        _achievementsMode = false;
        if (_disposed || _modal != null) return;
        _positionsMode = _resourceSelectionMode = false; _categoryOverride = null;
        _exchangeMode = true; _execute(MarketCommand.SelectMarket, MarketCatalog.BuildingCoin);
        ClearInputSelection();
        if (!IsOpen) Toggle(); else { _dirty = true; Refresh(); }
    }

    /// <summary>
    /// Shows a settlement at once, or queues it when one is already pending. Example: three
    /// settlements arrive together; the first is shown, two wait, and each dismissal shows the
    /// next. Opening through Toggle lets Build create the popup from _pendingSettlement.
    /// </summary>
    internal void ShowSettlement(PositionSettlement settlement) {
        if (settlement == null || _disposed) return;
        if (_pendingSettlement != null) {
            _settlements.Enqueue(settlement);
            if (!IsOpen) Toggle();
            return;
        }
        _pendingSettlement = settlement;
        if (!IsOpen) Toggle(); else BuildSettlementPopup();
        _dirty = true;
    }

    /// <summary>
    /// The queue is cleared first so DismissSettlement finds nothing to dequeue and leaves no
    /// pending settlement.
    /// </summary>
    internal void ResetNotifications() {
        _settlements.Clear();
        DismissSettlement();
    }

    /// <summary>
    /// Per-frame work in a fixed order: Escape handling, which may close the window, then the
    /// deferred input deselection, then fitting to the parent, then a throttled Refresh.
    /// </summary>
    internal void Tick() {
        if (_disposed || !IsOpen) return;
        ConsumeEscape();
        // ConsumeEscape may have closed the window, and every later step needs the widgets.
        if (!IsOpen) return;
        if (_clearSelection && !IsInputFocused) {
            _clearSelection = false;
            ClearInputSelection();
        }
        FitToParent();
        // Example: after a refresh at 10.0 seconds with nothing marked dirty, the next refresh
        // happens at the first Tick at or after 10.2 seconds.
        if (!_dirty && Time.unscaledTime < _nextRefresh) return;
        _dirty = false;
        _nextRefresh = Time.unscaledTime + .2f;
        Refresh();
    }

    /// <summary>
    /// Returns true when Escape was used by the window. It may be called from Tick and by the host
    /// in the same frame; the first call acts, a repeat only swallows the key again. Priority is
    /// dismissing a popup, then leaving an input field, then closing the window.
    /// </summary>
    internal bool ConsumeEscape() {
        if (!Input.GetKeyDown(KeyCode.Escape)) return false;
        if (_escapeFrame == Time.frameCount) {
            VFInput.UseEscape();
            return true;
        }
        if (!IsOpen) return false;
        _escapeFrame = Time.frameCount;
        // A popup is dismissed before anything else, so Escape never closes the window underneath
        // a settlement.
        if (_modal != null) DismissSettlement();
        else if (IsInputFocused || _inputEndedFrame == Time.frameCount)
            ClearInputSelection();
        else Close();
        VFInput.UseEscape();
        return true;
    }

    /// <summary>
    /// Tears down the whole widget tree and resets every widget reference to null; Build calls it
    /// first, so it is also the reset path before rebuilding. Input texts are saved before the
    /// fields are destroyed so the next Build restores them; pending settlements are kept so they
    /// show on the next open.
    /// </summary>
    internal void Close() {
        ClearInputSelection();
        if (_depositInput != null) _depositValue = _depositInput.text;
        if (_withdrawInput != null) _withdrawValue = _withdrawInput.text;
        if (_exchangeQuantityInput != null) _exchangeQuantityValue = _exchangeQuantityInput.text;
        // Listeners are removed before the objects are destroyed so no callback can reach fields
        // that are already null.
        foreach (InputField input in new[] { _depositInput, _withdrawInput,
            _exchangeQuantityInput }) if (input != null) {
            input.onValueChanged.RemoveAllListeners(); input.onEndEdit.RemoveAllListeners();
        }
        if (_allocationSlider != null) _allocationSlider.onValueChanged.RemoveAllListeners();
        if (_leverageSlider != null) _leverageSlider.onValueChanged.RemoveAllListeners();
        if (_depositSlider != null) _depositSlider.onValueChanged.RemoveAllListeners();
        if (_withdrawSlider != null) _withdrawSlider.onValueChanged.RemoveAllListeners();
        if (_exchangeQuantitySlider != null)
            _exchangeQuantitySlider.onValueChanged.RemoveAllListeners();
        foreach (Button button in _buttons) if (button != null)
            button.onClick.RemoveAllListeners();
        _buttons.Clear(); _allocationButtons.Clear(); _marketButtons.Clear();
        _marketIcons.Clear(); _categoryButtons.Clear();
        _exchangeCells.Clear(); _exchangeTierButtons.Clear();
        // The axis array is fixed-size, so its slots are cleared instead of reallocated.
        Array.Clear(_priceAxis, 0, _priceAxis.Length);
        if (_holdings != null) { _holdings.Dispose(); _holdings = null; }
            _achievementsView?.Dispose(); _achievementsView = null;
            _achievementsRoot = null; _achievementsButton = null;
            _inventoryLabel = null; _sourceDelivery = _sourceBackpack = null;
        if (_resourcePicker != null) { _resourcePicker.Dispose(); _resourcePicker = null; }
        if (_resourceSidebar != null) { _resourceSidebar.Dispose(); _resourceSidebar = null; }
        _resourcePickerRoot = null; _chooseResources = null;
        _sidebarRoot = _positionsRoot = null; _allPositionsButton = null;
        // The modal overlay is created under _ui.Parent rather than _root, so destroying the root
        // would not remove it.
        DestroyModal();
        // Destroy takes effect at the end of the frame; deactivating first hides the window in the
        // current frame.
        if (_root != null) { _root.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(_root.gameObject); }
        _root = _tradeRoot = _exchangeRoot = _transferRoot = _coinFunding = null; _canvas = null; _ui =
            null;
        _exchangeQuantityInput = null;
        _exchangeBuy = _exchangeSell = _coinTradeTab = null;
        _exchangeQuantitySlider = null;
        _depositInput = _withdrawInput = null; _allocationSlider = _leverageSlider = null;
        _depositSlider = _withdrawSlider = null;
        _chart = null;
        _assets = _floating = _floatingReturn = _realized = _returnRate = _positionText = null;
        _quote = _preview = _backpack = _withdrawable = _status = _events = null;
        _chartRange = _chartTitle = _transferTitle = _liquidationLabel = null;
        _liquidationBackground = null;
        _allocationLabel = _leverageLabel = null;
        _long = _short = _deposit = _withdraw = _closePosition = null;
        _clearSelection = false;
        // A stale local error would otherwise override the status line of the next window.
        _localError = "";
    }

    /// <summary>
    /// Idempotent; after it, Toggle, ShowSettlement, Tick and the view switches return early, and
    /// queued settlements are dropped.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        Close(); _pendingSettlement = null; _settlements.Clear(); _disposed = true;
    }

    /// <summary>
    /// Builds the full widget tree. Later siblings draw over earlier ones, so the views are stacked
    /// as sidebar, trade, exchange, resource picker, all positions and achievements, with the
    /// status line last; Refresh then decides which are active.
    /// </summary>
    private void Build() {
        Close(); _ui = new NativeUiFactory();
        _root = _ui.Root("MELROVAN-market-window", Width, Height);
        // The canvas is looked up once so CaptureCamera can pick the camera for pointer tests.
        _canvas = _root.GetComponentInParent<Canvas>();
        // The background is a raycast target so clicks on empty parts of the window land on it
        // rather than on whatever lies behind.
        _ui.Image("window-background", _root, 0f, 0f, Width, Height, new Color(.025f, .070f, .090f, 1f))
            .raycastTarget = true;
        Image header = _ui.Image("title-bar", _root, 1f, 1f, Width - 2f, 51f,
            new Color(.14f, .23f, .28f, .92f));
        header.raycastTarget = true;
        // The drag handle on the title bar moves the whole root.
        header.gameObject.AddComponent<MarketDragHandle>().Window = _root;
        _ui.Text("title", _root, 22f, 10f, 640f, 36f, "DSP 交易平台", 22, null,
            TextAnchor.MiddleLeft);
        AddButton("introduction", 990f, 10f, 72f, 32f, "说明", BuildIntroductionPopup);
        AddButton("close", 1081f, 10f, 40f, 32f, "X", Close);
        string[] labels = { "原料", "材料", "武器", "消耗品", "矩阵", "建筑币" };
        // Label index i is cast to MarketCategory, so the labels follow the enum's declared order;
        // the cast value is copied into a local because the for variable is shared by all
        // closures.
        for (int i = 0; i < labels.Length; i++) {
            MarketCategory category = (MarketCategory)i;
            _categoryButtons.Add(category, AddButton("category-" + i, 22 + i * 126,
                58f, 116f, 28f, labels[i], () => SelectCategory(category)));
        }
        _allPositionsButton = AddButton("all-positions", 800f, 58f, 148f, 28f,
            "全部持仓", ShowAllPositions);
        // Ignored while a popup is shown; the achievements view is refreshed immediately rather
        // than on the next Tick.
        _achievementsButton = AddButton("achievements", 966f, 58f, 138f, 28f,
            "成就", () => {
                if (_modal != null) return;
                _achievementsMode = true; ClearInputSelection(); _dirty = true; Refresh();
            });

        _sidebarRoot = _ui.Container("sidebar", _root, 0f, 0f, Width, Height);
        Panel("sidebar-fill", 20f, 101f, 168f, 627f, _sidebarRoot);
        _ui.Text("markets-label", _sidebarRoot, 34f, 111f, 140f, 30f, "交易", 17, Muted, TextAnchor.MiddleCenter);
        _resourceSidebar = new ResourceSidebarView(_ui, _sidebarRoot,
            id => SelectMarket(id), Refresh);
        // Opening the picker leaves the category unchanged; Refresh labels this button with the
        // current category name.
        _chooseResources = AddButton("choose-resources", 30f, 682f, 148f, 34f,
            "选择资源", () => { _resourceSelectionMode = true; _positionsMode = false;
                _exchangeMode = false; ClearInputSelection(); _dirty = true; Refresh(); }, parent: _sidebarRoot);
        _coinTradeTab = AddButton("coin-trading", 30f, 151f, 148f, 54f,
            "行情交易", () => SetExchangeMode(false), parent: _sidebarRoot);
        _coinTradeTab.GetComponentInChildren<Text>().fontSize = 17;
        string[] tierNames = { "一级兑换", "二级兑换", "三级兑换", "四级兑换", "五级兑换" };
        string[] tierColors = { "50A9EA", "E26060", "E8C14A", "AA76D3", "55BC7D" };
        for (int tier = 0; tier < tierNames.Length; tier++) {
            // Tiers are one-based for the command; the copy gives each closure its own tier.
            // Choosing a tier restarts paging at the first page.
            int selectedTier = tier + 1;
            Button button = AddButton("coin-exchange-" + selectedTier, 30f,
                253 + tier * 46, 148f, 34f, tierNames[tier], () => {
                    _execute(MarketCommand.SelectExchangeTier, selectedTier);
                    _exchangePage = 0; SetExchangeMode(true);
                }, parent: _sidebarRoot);
            Text tierText = button.GetComponentInChildren<Text>();
            tierText.supportRichText = false;
            Color tierColor;
            // The colour is applied only when the hex string parses; otherwise the label keeps the
            // factory's default colour.
            if (ColorUtility.TryParseHtmlString("#" + tierColors[tier], out tierColor))
                tierText.color = tierColor;
            _exchangeTierButtons.Add(button);
        }
        _tradeRoot = _ui.Container("trading-view", _root, 0f, 0f, Width, Height);
        BuildTrading();
        _exchangeRoot = _ui.Container("exchange-view", _root, 0f, 0f, Width, Height);
        BuildExchange();
        _resourcePickerRoot = _ui.Container("resource-selection-view", _root, 0f, 0f,
            Width, Height);
        // Enabling or disabling a market goes straight to the command delegate and is shown at
        // once.
        _resourcePicker = new ResourceSelectionView(_ui, _resourcePickerRoot,
            (id, enabled) => {
                _execute(enabled ? MarketCommand.EnableMarket : MarketCommand.DisableMarket, id);
                _dirty = true; Refresh(); }, LeaveResourceSelection, Refresh);
        _positionsRoot = _ui.Container("all-holdings-view", _root,
            0f, 0f, Width, Height);
        _achievementsRoot = _ui.Container("achievements-view", _root, 0f, 0f,
            Width, Height);
        _achievementsView = new AchievementsView(_ui, _achievementsRoot);
        // Holdings rows can select a market, close that market's position, or close all positions,
        // the last sending 0 as its argument.
        _holdings = new HoldingsView(_ui, _positionsRoot, SelectMarket,
            id => { _execute(MarketCommand.CloseMarketPosition, id); _dirty = true; Refresh(); },
            () => { _execute(MarketCommand.CloseAllPositions, 0); _dirty = true; Refresh(); });

        // One status line under all views, filled by Refresh from the local error or the
        // snapshot's status.
        _status = _ui.Text("status", _root, 22f, 738f, 1096f, 20f, "", 11, Cyan);
        FitToParent();
        // A settlement that was pending while the window was closed reappears on top of the new
        // widgets.
        if (_pendingSettlement != null) BuildSettlementPopup();
    }

    /// <summary>
    /// Builds the chart, position, order, transfer and event panels of the trade view. The transfer
    /// panel and the coin funding panel occupy the same rectangle; Refresh shows one or the other
    /// depending on whether the item is in the building-coin category.
    /// </summary>
    private void BuildTrading() {
        RectTransform view = _tradeRoot;
        Panel("chart", 204f, 101f, 580f, 455f, view);
        _chartTitle = _ui.Text("chart-heading", view, 220f, 110f, 548f, 34f, "", 17, alignment: TextAnchor.MiddleLeft);
        _chartRange = _ui.Text("chart-range", view, 220f, 147f, 548f, 24f, "", 14, Muted);
        // The chart is a custom graphic on a bare GameObject; raycastTarget is off so it never
        // takes clicks.
        GameObject chartObject = new GameObject("candlestick-chart", typeof(RectTransform),
            typeof(CanvasRenderer), typeof(MarketCandleGraphic));
        NativeUiFactory.Place((RectTransform)chartObject.transform, view, 222f, 180f,
            488f, 215f);
        _chart = chartObject.GetComponent<MarketCandleGraphic>(); _chart.raycastTarget = false;
        // Labels sit at 178 plus 199 times i over 3, that is 178, 244.3, 310.7 and 377, spreading
        // over the same 199-unit span used to place the liquidation tag.
        for (int i = 0; i < _priceAxis.Length; i++) _priceAxis[i] =
            _ui.Text("price-axis-" + i, view, 715f, 178f + 199f * i / 3f, 55f, 20f,
                "", 11, Muted, TextAnchor.MiddleLeft);
        // The liquidation tag is a child of the chart, so its anchored position in Refresh is
        // measured inside the chart.
        _liquidationBackground = _ui.Image("liquidation-tag", chartObject.transform, 6f, 0f,
            204f, 24f, new Color(.035f, .055f, .070f, .95f));
        _liquidationLabel = _ui.Text("liquidation-price", _liquidationBackground.transform,
            5f, 0f, 194f, 24f, "", 12, Warning, TextAnchor.MiddleLeft);
        _liquidationLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
        _quote = _ui.Text("quote", view, 220f, 409f, 548f, 30f, "", 15);
        _ui.Text("position-heading", view, 220f, 449f, 548f, 27f, "当前持仓", 18, Muted);
        _positionText = _ui.Text("position", view, 220f, 482f, 414f, 65f, "", 16);
        _positionText.supportRichText = true;
        _positionText.resizeTextForBestFit = true;
        _positionText.resizeTextMinSize = 13;
        _positionText.resizeTextMaxSize = 16;
        _positionText.verticalOverflow = VerticalWrapMode.Truncate;
        _closePosition = AddButton("close-position", 648f, 510f, 118f, 34f, "平仓",
            () => Execute(MarketCommand.ClosePosition), parent: view);

        Panel("order", 800f, 101f, 320f, 455f, view);
        _ui.Text("assets-heading", view, 816f, 112f, 288f, 28f, "账户", 18, Muted,
            TextAnchor.MiddleLeft);
        _assets = _ui.Text("assets", view, 816f, 147f, 288f, 51f, "", 18);
        _assets.resizeTextForBestFit = true;
        _assets.resizeTextMinSize = 12;
        _assets.resizeTextMaxSize = 18;
        _assets.horizontalOverflow = HorizontalWrapMode.Wrap;
        _assets.verticalOverflow = VerticalWrapMode.Truncate;
        _floating = _ui.Text("floating-pnl", view, 816f, 199f, 288f, 23f, "", 16, alignment: TextAnchor.MiddleLeft);
        _floatingReturn = _ui.Text("floating-return", view, 816f, 222f, 288f, 20f,
            "", 14, alignment: TextAnchor.MiddleLeft);
        _realized = _ui.Text("realized-pnl", view, 816f, 244f, 288f, 23f, "", 16, alignment: TextAnchor.MiddleLeft);
        _returnRate = _ui.Text("return-rate", view, 816f, 268f, 288f, 21f, "", 16, alignment: TextAnchor.MiddleLeft);
        foreach (Text pnl in new[] { _floating, _realized, _returnRate }) {
            pnl.resizeTextForBestFit = true;
            pnl.resizeTextMinSize = 12;
            pnl.resizeTextMaxSize = 16;
            pnl.verticalOverflow = VerticalWrapMode.Truncate;
        }
        _allocationLabel = _ui.Text("allocation-heading", view, 816f, 294f, 288f, 22f, "", 16, alignment: TextAnchor.MiddleLeft);
        _marginPreview = _ui.Text("margin-preview", view, 816f, 319f, 288f, 24f,
            "", 19, Cyan, TextAnchor.MiddleLeft);
        // The allocation only updates the local percent; it reaches the host through the next
        // snapshot call and through Execute.
        _allocationSlider = _ui.Slider("allocation", view, 818f, 347f, 282f, 20f, 1, 100, _allocation,
            value => { _allocation = Mathf.RoundToInt(value); _localError = ""; _dirty = true; });
        int[] percents = { 25, 50, 75, 100 };
        for (int i = 0; i < percents.Length; i++) {
            int selected = percents[i];
            // Presets are 73 units apart (x 816, 889, 962, 1035) and set the slider value, which
            // fires the slider callback, so the allocation changes through one path.
            _allocationButtons.Add(AddButton("allocation-" + selected, 816 + i * 73,
                375f, 65f, 26f, selected + "%", () => {
                    _allocationSlider.value = selected; ClearInputSelection(); _dirty = true;
                }, parent: view));
        }
        _leverageLabel = _ui.Text("leverage-label", view, 816f, 407f, 288f, 24f, "", 16, alignment: TextAnchor.MiddleLeft);
        // Each leverage change is sent to the host at once; Refresh later writes the snapshot's
        // leverage back without notification, so the host's value wins if it differs.
        _leverageSlider = _ui.Slider("leverage", view, 818f, 438f, 282f, 24f, 1, 100, _selectedLeverage, delegate(float value) {
            _selectedLeverage = Mathf.RoundToInt(value);
            _execute(MarketCommand.ChangeLeverage, _selectedLeverage); _localError = ""; _dirty = true; });
        int[] leverage = { 2, 5, 10, 50 };
        for (int i = 0; i < leverage.Length; i++) {
            int selected = leverage[i];
            // Setting the slider value fires the slider callback, so the presets also send
            // ChangeLeverage.
            AddButton("leverage-" + selected, 816 + i * 73, 470f, 65f, 26f,
                selected + "×", () => { _leverageSlider.value = selected; ClearInputSelection(); _dirty = true; }, parent: view);
        }
        _preview = _ui.Text("order-preview", view, 816f, 500f, 288f, 19f, "", 12, Muted);
        _long = AddButton("long", 816f, 521f, 136f, 28f, "做多 / 开多",
            () => Execute(MarketCommand.OpenLong), new Color(.45f, .22f, .22f, 1f), parent: view);
        _short = AddButton("short", 966f, 521f, 138f, 28f, "做空 / 开空",
            () => Execute(MarketCommand.OpenShort), new Color(.18f, .39f, .28f, 1f), parent: view);

        // Child of the trade view, so it is hidden whenever the trade view is.
        _transferRoot = _ui.Container("item-transfers", view, 0f, 0f, Width, Height);
        Panel("transfer", 204f, 574f, 580f, 154f, _transferRoot);
        _transferTitle = _ui.Text("transfer-heading", _transferRoot, 220f, 584f,
            270f, 28f, "", 16, Muted);
        // Both source buttons switch the transfer source on the host and refresh at once; Refresh
        // highlights the active one.
        _sourceBackpack = AddButton("source-backpack", 520f, 584f, 114f, 26f, "背包", () => {
            _execute(MarketCommand.UseBackpack, 0); _dirty = true; Refresh();
        }, parent: _transferRoot);
        _sourceDelivery = AddButton("source-delivery", 646f, 584f, 120f, 26f, "交付平台", () => {
            _execute(MarketCommand.UseDelivery, 0); _dirty = true; Refresh();
        }, parent: _transferRoot);
        _inventoryLabel = _ui.Text("inventory-label", _transferRoot,
            220f, 617f, 280f, 20f, "背包可用", 12, Muted);
        _ui.Text("withdrawable-label", _transferRoot, 510f, 617f, 260f, 20f, "可提取", 12, Muted);
        _backpack = _ui.Text("backpack-available", _transferRoot, 220f, 636f, 260f,
            26f, "0", 18, Cyan);
        _withdrawable = _ui.Text("withdrawable", _transferRoot, 510f, 636f,
            260f, 26f, "0", 18);
        // The sliders run over 0 to 1000 steps, not over quantities; TransferSelection maps a step
        // to a quantity against the current maximum.
        _depositSlider = _ui.Slider("deposit-amount", _transferRoot, 220f, 662f,
            256f, 18f, 0, 1000, 0,
            value => SetTransferSlider(true, value));
        _withdrawSlider = _ui.Slider("withdraw-amount", _transferRoot, 510f,
            662f, 256f, 18f, 0, 1000, 0,
            value => SetTransferSlider(false, value));
        // Fields start with the saved texts, so values typed before a close survive a rebuild.
        _depositInput = TransferInput(_transferRoot, 220f, 686f, 118f,
            _depositValue, value => SetTransferInput(true, value));
        _withdrawInput = TransferInput(_transferRoot, 510f, 686f, 118f,
            _withdrawValue, value => SetTransferInput(false, value));
        _deposit = AddButton("deposit", 350f, 686f, 126f, 34f, "存入",
            () => Execute(MarketCommand.Deposit), parent: _transferRoot);
        _withdraw = AddButton("withdraw", 640f, 686f, 126f, 34f, "提取",
            () => Execute(MarketCommand.Withdraw), parent: _transferRoot);
        // Shown instead of the transfer panel for the building-coin category, where items are not
        // deposited or withdrawn.
        _coinFunding = _ui.Container("coin-funding", view, 0f, 0f, Width, Height);
        Panel("coin-balance", 204f, 574f, 580f, 154f, _coinFunding);
        _ui.Text("coin-label", _coinFunding, 220f, 592f, 300f, 28f,
            "可用建筑币", 14, Muted);
        _coinBalance = _ui.Text("coin-balance-value", _coinFunding, 220f, 634f,
            340f, 46f, "", 24, Cyan);
        AddButton("open-exchange", 596f, 674f, 170f, 36f, "前往建筑兑换",
            () => SetExchangeMode(true), parent: _coinFunding);
        Panel("events", 800f, 574f, 320f, 154f, view);
        _ui.Text("events-heading", view, 816f, 584f, 288f, 28f, "操作记录", 16, Muted);
        _events = _ui.Text("events", view, 816f, 616f, 288f, 108f, "", 12, Muted);
        _events.lineSpacing = .9f;
        _events.horizontalOverflow = HorizontalWrapMode.Overflow;
    }

    /// <summary>
    /// Builds the exchange view: a 28-cell grid of offers (4 columns by 7 rows) with paging, and a
    /// detail panel for the selected offer with quantity entry and buy and sell buttons.
    /// </summary>
    private void BuildExchange() {
        RectTransform view = _exchangeRoot;
        Panel("exchange-list", 204f, 101f, 580f, 627f, view);
        Panel("exchange-detail", 800f, 101f, 320f, 627f, view);
        _ui.Text("exchange-title", view, 220f, 111f, 300f, 32f, "建筑兑换", 18,
            alignment: TextAnchor.MiddleLeft);
        _exchangePageText = _ui.Text("exchange-page", view, 590f, 114f, 176f, 28f, "",
            13, Muted, TextAnchor.MiddleRight);
        for (int i = 0; i < 28; i++) {
            ExchangeCell cell = new ExchangeCell();
            // Column is i modulo 4 and row is i divided by 4; cell 5 sits in column 1, row 1, at x
            // 357 and y 227.
            float x = 220 + i % 4 * 137, y = 155 + i / 4 * 72;
            // The cell object is declared inside the loop, so each closure sees its own cell, and
            // ItemId is read at click time after RefreshExchange has filled it; unused cells hold
            // 0 and ignore clicks.
            cell.Button = AddButton("exchange-item-" + i, x, y, 128f, 64f, "", () => {
                if (cell.ItemId > 0) {
                    _execute(MarketCommand.SelectExchangeItem, cell.ItemId);
                    _dirty = true; Refresh();
                }
            }, parent: view);
            cell.Background = _ui.Image("inventory-background", cell.Button.transform,
                3f, 3f, 122f, 58f, new Color(.035f, .055f, .075f, 1f));
            cell.Background.raycastTarget = false;
            cell.Icon = _ui.Image("icon", cell.Button.transform, 7f, 6f, 30f, 30f);
            cell.Name = _ui.Text("name", cell.Button.transform, 42f, 3f, 81f, 34f,
                "", 11, alignment: TextAnchor.MiddleLeft);
            cell.Name.resizeTextForBestFit = true;
            cell.Name.resizeTextMinSize = 9;
            cell.Name.resizeTextMaxSize = 11;
            cell.Name.verticalOverflow = VerticalWrapMode.Truncate;
            cell.Value = _ui.Text("value", cell.Button.transform, 7f, 40f,
                114f, 20f, "", 11, Muted);
            _exchangeCells.Add(cell);
        }
        AddButton("exchange-prev", 220f, 680f, 100f, 32f, "上一页", () => {
            // The previous button stops at page 0; the next button has no upper bound here because
            // RefreshExchange clamps the page.
            _exchangePage = Math.Max(0, _exchangePage - 1); _dirty = true; Refresh(); }, parent: view);
        AddButton("exchange-next", 666f, 680f, 100f, 32f, "下一页", () => {
            _exchangePage++; _dirty = true; Refresh(); }, parent: view);
        _exchangeIcon = _ui.Image("selected-building", view, 928f, 126f, 64f, 64f);
        _exchangeIcon.preserveAspect = true;
        _exchangeName = _ui.Text("building-name", view, 816f, 211f, 288f,
            46f, "", 19, alignment: TextAnchor.MiddleCenter);
        _exchangeValue = _ui.Text("building-value", view, 816f, 271f, 288f,
            44f, "", 15, Muted);
        _exchangeBackpack = _ui.Text("building-backpack", view, 816f, 329f,
            288f, 32f, "", 16);
        _exchangeWallet = _ui.Text("exchange-wallet", view, 816f, 373f, 288f,
            44f, "", 17, Cyan);
        _ui.Text("exchange-quantity-heading", view, 816f, 435f, 288f, 26f,
            "兑换数量", 14, Muted);
        // The quantity field only stores its text; RefreshExchange and Execute parse and validate
        // it.
        _exchangeQuantityInput = TransferInput(view, 816f, 471f, 288f,
            _exchangeQuantityValue,
            value => _exchangeQuantityValue = value);
        _exchangeQuantitySlider = _ui.Slider("exchange-quantity", view, 816f, 507f,
            288f, 18f, 0, 1000, 0, value => {
                // The step is turned into a quantity using the maximum from the last
                // RefreshExchange; the text is written without notification so the field's own
                // change listener does not fire as well.
                _exchangeQuantityValue = TransferAmounts.FromSlider(
                    Mathf.RoundToInt(value), _exchangeMaximum).ToString(CultureInfo
                    .InvariantCulture);
                _exchangeQuantityInput.SetTextWithoutNotify(_exchangeQuantityValue);
                _localError = "";
                _dirty = true;
            });
        _exchangeTotal = _ui.Text("exchange-total", view, 816f, 527f, 288f,
            78f, "", 15);
        _exchangeBuy = AddButton("exchange-buy", 816f, 622f, 288f, 36f,
            "建筑币 → 物品", () => Execute(MarketCommand.BuyBuilding), parent: view);
        _exchangeSell = AddButton("exchange-sell", 816f, 676f, 288f, 36f,
            "物品 → 建筑币", () => Execute(MarketCommand.SellBuilding),
            new Color(.24f, .36f, .33f, 1f), parent: view);
    }

    /// <summary>
    /// Creates a quantity field whose edits store the text, clear the local error and mark the
    /// window dirty, and whose end of editing records the frame for Escape handling and defers
    /// deselection to Tick.
    /// </summary>
    private InputField TransferInput(Transform parent, float x, float y,
        float width, string initial, Action<string> save) {
        InputField input = _ui.QuantityInput(parent, x, y, width, 34f);
        input.text = initial;
        input.onValueChanged.AddListener(value => {
            save(value);
            _localError = "";
            _dirty = true;
        });
        input.onEndEdit.AddListener(OnInputEnded);
        return input;
    }

    /// <summary>
    /// Redraws the visible view from a fresh snapshot; it dereferences widgets without null checks,
    /// so it is only called while the window is built. Achievements mode short-circuits; a failing
    /// or null snapshot disables the commands; otherwise it resolves the mode flags, sets view
    /// visibility, fills texts, reseeds transfer amounts when needed, draws the chart, enables
    /// commands and refreshes the active sub-view.
    /// </summary>
    private void Refresh() {
        _achievementsRoot.gameObject.SetActive(_achievementsMode);
        _achievementsButton.image.color = _achievementsMode
            ? new Color(.25f, .43f, .51f, 1f)
            : new Color(.14f, .24f, .29f, 1f);
        if (_achievementsMode) {
            _tradeRoot.gameObject.SetActive(false);
            _exchangeRoot.gameObject.SetActive(false);
            _resourcePickerRoot.gameObject.SetActive(false);
            _sidebarRoot.gameObject.SetActive(false);
            _positionsRoot.gameObject.SetActive(false);
            _allPositionsButton.image.color = new Color(.14f, .24f, .29f, 1f);
            _status.text = "";
            _achievementsView.Refresh(_achievements());
            return;
        }
        MarketSnapshot state;
        // The snapshot is computed for the current allocation percent.
        try { state = _snapshot(_allocation); }
        catch (Exception exception) {
            _status.text = "读取失败：" + exception.Message; _status.color = Warning;
            // After a read failure only the status and the command buttons change; all other texts
            // keep their last values.
            SetCommandsEnabled(false, false, false); _closePosition.interactable = false; return;
        }
        if (state == null) {
            _status.text = "市场尚未载入";
            SetCommandsEnabled(false, false, false); _closePosition.interactable = false; return;
        }
        _lastState = state;
        string name = state.ItemName;
        _chartTitle.text = name; _transferTitle.text = name + "存取";
        // While browsing, the override category is used; otherwise the category of the selected
        // item.
        MarketCategory selectedCategory = _categoryOverride ??
            MarketCatalog.Category(state.ItemId);
        bool selectableCategory = MarketCatalog.IsSelectableCategory(selectedCategory);
        bool coinCategory = selectedCategory == MarketCategory.BuildingCurrency;
        // Exchange mode only applies to the building-coin category, and resource selection only to
        // selectable categories.
        if (!coinCategory) _exchangeMode = false;
        if (!selectableCategory) _resourceSelectionMode = false;
        // Example: after clicking a selectable category that differs from the current item's
        // category, the override no longer matches the item, so the picker is forced; it is also
        // forced when the current market is disabled.
        if (selectableCategory && !_positionsMode && (!state.MarketEnabled ||
            MarketCatalog.Category(state.ItemId) != selectedCategory))
            _resourceSelectionMode = true;
        // Positions mode hides the trade, exchange and picker views, and the picker hides the
        // trade and exchange views.
        _tradeRoot.gameObject.SetActive(!_exchangeMode && !_positionsMode && !_resourceSelectionMode);
        _exchangeRoot.gameObject.SetActive(_exchangeMode && !_positionsMode && !_resourceSelectionMode);
        _resourcePickerRoot.gameObject.SetActive(_resourceSelectionMode && !_positionsMode);
        _resourceSidebar.Root.gameObject.SetActive(selectableCategory);
        _chooseResources.gameObject.SetActive(selectableCategory);
        if (selectableCategory)
            _chooseResources.GetComponentInChildren<Text>(true).text = "选择" +
                MarketCatalog.CategoryName(selectedCategory);
        if (selectableCategory) _resourceSidebar.Refresh(state, selectedCategory);
        _sidebarRoot.gameObject.SetActive(!_positionsMode);
        _positionsRoot.gameObject.SetActive(_positionsMode);
        _allPositionsButton.image.color = _positionsMode ? new Color(.25f, .43f, .51f, 1f) : new Color(.14f, .24f, .29f, 1f);
        _transferRoot.gameObject.SetActive(!coinCategory);
        _coinFunding.gameObject.SetActive(coinCategory);
        _coinBalance.text = Amount(state.BuildingCoinBalance);
        _coinTradeTab.gameObject.SetActive(coinCategory);
        // Tiers are one-based while t is zero-based; a tier button is highlighted only inside the
        // exchange view.
        for (int t = 0; t < _exchangeTierButtons.Count; t++) {
            Button button = _exchangeTierButtons[t];
            button.gameObject.SetActive(coinCategory);
            button.image.color = _exchangeMode && state.ExchangeTier == t + 1
                ? new Color(.25f, .43f, .51f, 1f)
                : new Color(.14f, .24f, .29f, 1f);
        }
        foreach (KeyValuePair<MarketCategory, Button> entry in _categoryButtons)
            entry.Value.image.color = !_positionsMode && entry.Key == selectedCategory
                ? new Color(.25f, .43f, .51f, 1f) : new Color(.14f, .24f, .29f, 1f);
        foreach (KeyValuePair<int, Button> entry in _marketButtons) {
            entry.Value.gameObject.SetActive(
                MarketCatalog.Category(entry.Key) == selectedCategory);
            entry.Value.image.color = entry.Key == state.ItemId
                ? new Color(.25f, .43f, .51f, 1f) : new Color(.14f, .24f, .29f, 1f);
        }
        // Only markets that have an icon registered in _marketIcons are updated; a missing sprite
        // hides the image instead of drawing a blank.
        foreach (MarketOption option in state.Markets) {
            Image icon;
            if (_marketIcons.TryGetValue(option.ItemId, out icon)) {
                icon.sprite = option.Icon;
                icon.enabled = option.Icon != null;
            }
        }
        _assets.text = "可用　　" + Amount(state.AvailableBalance) +
            "\n总权益　" + Amount(state.Equity);
        _floating.text = "浮动盈亏    " + Signed(state.UnrealizedPnL);
        _floatingReturn.text = "收益率    " + MoneyDisplay.Percent(
            state.UnrealizedReturnRatio);
        _realized.text = "累计盈亏    " + Signed(state.RealizedPnL);
        _returnRate.text = "收益率    " + MoneyDisplay.Percent(state.ReturnRatio);
        _floating.color = PnLColor(state.UnrealizedPnL);
        // A return ratio without a value is shown in the muted colour instead of a gain or loss
        // colour.
        _floatingReturn.color =
            state.UnrealizedReturnRatio.HasValue ? PnLColor(state.UnrealizedPnL) : Muted;
        _realized.color = PnLColor(state.RealizedPnL);
        _returnRate.color = state.ReturnRatio.HasValue
            ? PnLColor(state.ReturnRatio.Value) : Muted;
        // FeeRate is a fraction, shown as a percent with two decimals: 0.0015 becomes 0.15%.
        _quote.text = "买入 " + Price(state.Ask) + "     卖出 " + Price(state.Bid) +
            "     费率 " + (state.FeeRate * 100m).ToString("0.00") + "%";
        _allocationLabel.text = "仓位比例   " + _allocation + "%";
        // Leverage is read back from the snapshot each refresh, and the slider is set without
        // notification so this does not send ChangeLeverage again.
        _selectedLeverage = state.SelectedLeverage;
        _leverageLabel.text = "杠杆   " + _selectedLeverage + "×";
        _leverageSlider.SetValueWithoutNotify(_selectedLeverage);
        _marginPreview.text = "保证金  " + Amount(state.OrderMargin);
        _preview.text = "开仓费 " + Amount(state.OpenFee);
        _positionText.text = state.HasPosition
            ? NativeUiFactory.DirectionText(state.PositionDirection) + "  " +
                state.PositionLeverage + "×   入场 " + Price(state.EntryPrice) +
                "\n保证金 " + Amount(state.PositionMargin) + "    爆仓价 " +
                Price(state.LiquidationPrice) + "\n持有时间 " + state.HeldCandles
                    .Value.ToString("N0", CultureInfo.InvariantCulture)
            : "空仓";
        _backpack.text = state.TransferAvailable.ToString("N0");
        // Item 1099 gets its own labels; in delivery mode the label shows the bound platform's
        // name or, when none is bound, a prompt to set the item in a delivery tower.
        _inventoryLabel.text = state.ItemId == 1099 ? "沙土可用" : state.UseDelivery
                ? (state.DeliveryBound ? "平台可用 · " + state.DeliveryName :
                    "请在交付塔中设置该物品")
                : "背包可用";
            _sourceBackpack.GetComponentInChildren<Text>(true).text = state.ItemId == 1099 ? "沙土" : "背包";
            _sourceDelivery.interactable = state.CanUseDelivery;
            _sourceBackpack.image.color = !state.UseDelivery ? new Color(.25f, .43f, .51f, 1f) : new Color(.14f, .24f, .29f, 1f);
            _sourceDelivery.image.color = state.UseDelivery ? new Color(.25f, .43f, .51f, 1f) : new Color(.14f, .24f, .29f, 1f);
        // Only whole units can be withdrawn, so the balance is floored: 12.75 shows as 12.
        _withdrawable.text = decimal.Floor(state.AvailableBalance).ToString("N0");
        // Both maxima go through TransferAmounts.Maximum, which takes the available quantity as a
        // BigInteger and returns an int.
        int depositMaximum = TransferAmounts.Maximum(state.TransferAvailable);
        int withdrawMaximum = TransferAmounts.Maximum((BigInteger)decimal.Floor(
            state.AvailableBalance));
        // Skipped for the building-coin market, whose funding panel replaces the transfer panel.
        if (state.ItemId != MarketCatalog.BuildingCoin) {
            // On a new item or source both selections are reset to the new maxima and the field
            // texts are rewritten without notification, so SetTransferInput does not run for them.
            bool newContext = _transferContextItem != state.ItemId ||
                _transferContextDelivery != state.UseDelivery;
            _depositSelection.Refresh(depositMaximum, newContext);
            _withdrawSelection.Refresh(withdrawMaximum, newContext);
            if (newContext) {
                _depositValue = _depositSelection.Quantity.ToString(CultureInfo
                    .InvariantCulture);
                _withdrawValue = _withdrawSelection.Quantity.ToString(CultureInfo
                    .InvariantCulture);
                _depositInput.SetTextWithoutNotify(_depositValue);
                _withdrawInput.SetTextWithoutNotify(_withdrawValue);
            }
            _transferContextItem = state.ItemId;
            _transferContextDelivery = state.UseDelivery;
        }
        // Slider positions come from the selections' steps and are set without notification to
        // avoid re-entering SetTransferSlider.
        _depositSlider.SetValueWithoutNotify(_depositSelection.Step);
        _withdrawSlider.SetValueWithoutNotify(_withdrawSelection.Step);
        _depositSlider.interactable = state.Ready && depositMaximum > 0;
        // Withdrawing to the delivery platform requires a bound platform.
        _withdrawSlider.interactable = state.Ready && withdrawMaximum > 0 &&
            (!state.UseDelivery || state.DeliveryBound);
        // A local error takes precedence over the snapshot's status.
        _status.text = TradingLogDisplay.Format(!string.IsNullOrEmpty(_localError)
            ? _localError : state.Status);
        // The status turns to the warning colour when the market is not ready or a local error is
        // shown.
        _status.color = state.Ready && string.IsNullOrEmpty(_localError) ? Cyan : Warning;
        _events.text = EventText(state.RecentEvents);
        _chart.SetCandles(state.Candles, state.LiquidationPrice);
        // Labels interpolate from the chart's Maximum at i 0 to its Minimum at i 3; with a maximum
        // of 2.0 and a minimum of 1.4 they read 2.0000, 1.8000, 1.6000 and 1.4000.
        for (int i = 0; i < _priceAxis.Length; i++)
            _priceAxis[i].text = state.Candles.Count == 0
                ? "" : Price((decimal)Mathf.Lerp(_chart.Maximum, _chart.Minimum, i / 3f));
        _chartRange.text = state.Candles == null || state.Candles.Count == 0 ? ""
            : "最新 " + Price(state.Candles[state.Candles.Count - 1].Close);
        _liquidationBackground.gameObject.SetActive(state.HasPosition);
        if (state.HasPosition) {
            // A ratio below 0 or above 1 means the liquidation price lies outside the charted
            // range; the label then gets a down or up arrow and the tag is pinned at the nearest
            // edge.
            float liquidationRatio = _chart.LiquidationRatio;
            _liquidationLabel.text = "爆仓价 " + Price(state.LiquidationPrice) +
                (liquidationRatio < 0f ? " ↓" : liquidationRatio > 1f ? " ↑" : "");
            // The background is 10 units wider than the label, leaving 5 units on each side
            // because the label sits at x 5.
            float tagWidth = _liquidationLabel.preferredWidth;
            _liquidationLabel.rectTransform.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Horizontal, tagWidth);
            _liquidationBackground.rectTransform.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Horizontal, tagWidth + 10f);
            // The tag centre is 8 plus 199 times the clamped ratio, and the offset from the chart
            // top is 215 minus that centre minus 25, clamped to 0 to 191. Example: ratio 0.5 gives
            // centre 107.5 and offset 82.5; ratio 0 gives 182; ratio 1 gives -17, clamped to 0, so
            // a higher ratio moves the tag up.
            float labelCenter = 8f + 199f *
                Mathf.Clamp01(liquidationRatio);
            float offsetY = Mathf.Clamp(215f - labelCenter - 25f, 0f, 191f);
            _liquidationBackground.rectTransform.anchoredPosition = new Vector2(6f,
                -offsetY);
        }
        // A position can be opened only when the market is ready, no position exists, the margin
        // is positive and the available balance covers the full open cost.
        bool open = state.Ready && !state.HasPosition && state.OrderMargin > 0m &&
            state.AvailableBalance >= state.OpenCost;
        int depositAmount, withdrawAmount;
        // Deposit and withdraw need a positive whole number in their field that does not exceed
        // what is available on that side.
        SetCommandsEnabled(open, state.Ready && TryTransfer(_depositInput,
            out depositAmount) && state.TransferAvailable >= depositAmount,
            state.Ready && (!state.UseDelivery || state.DeliveryBound) && TryTransfer(_withdrawInput,
            out withdrawAmount) && state.AvailableBalance >= withdrawAmount);
        _closePosition.interactable = state.Ready && state.HasPosition;
        _allocationSlider.interactable = state.Ready;
        _leverageSlider.interactable = state.Ready;
        foreach (Button button in _allocationButtons) button.interactable = state.Ready;
            // Sub-views are refreshed only when visible, so the portfolio delegate is called only
            // in positions mode.
            if (_exchangeMode && !_positionsMode) RefreshExchange(state);
                if (_positionsMode) _holdings.Refresh(_portfolio());
            if (_resourceSelectionMode && !_positionsMode)
                _resourcePicker.Refresh(state, selectedCategory);
    }

    /// <summary>
    /// Selects a market and leaves browsing, positions and achievements modes; exchange mode
    /// survives only when the building coin itself is selected. Ignored while a popup is shown.
    /// </summary>
    private void SelectMarket(int itemId) {
        if (_modal != null) return;
        _achievementsMode = false;
        ClearInputSelection();
        _positionsMode = false;
        _categoryOverride = null;
        _resourceSelectionMode = false;
        if (itemId != MarketCatalog.BuildingCoin) _exchangeMode = false;
        _execute(MarketCommand.SelectMarket, itemId);
        _localError = "";
        _dirty = true;
        Refresh();
    }

    /// <summary>
    /// Runs an order or transfer command with its argument: 0 for closing a position, the parsed
    /// quantity for exchange and transfer commands, and the allocation percent for the other
    /// commands. Invalid quantities set a local error without calling the host; exceptions from the
    /// host are shown in the status line and logged.
    /// </summary>
    private void Execute(MarketCommand command) {
        if (_modal != null) return;
        int amount = _allocation;
        if (command == MarketCommand.ClosePosition) {
            amount = 0;
        } else if (command == MarketCommand.BuyBuilding ||
                command == MarketCommand.SellBuilding) {
            if (!TryTransfer(_exchangeQuantityInput, out amount)) {
                _localError = "兑换数量须为正整数"; _dirty = true; return;
            }
        } else if (command == MarketCommand.Deposit || command == MarketCommand.Withdraw) {
            if (!TryTransfer(command == MarketCommand.Deposit ? _depositInput : _withdrawInput,
                    out amount)) {
                _localError = "存取数量须为正整数"; _dirty = true; return;
            }
        }
        // Deselecting first commits the typed text before the host acts on it.
        ClearInputSelection();
        try { _execute(command, amount); _localError = ""; }
        catch (Exception exception) {
            _localError = "操作未完成：" + exception.Message;
            UnityEngine.Debug.LogError("[MELROVAN] Market command failed: " + exception);
        }
        _dirty = true;
        Refresh();
    }

    /// <summary>
    /// Builds the scrollable introduction popup as the modal; it uses the same _modal slot and
    /// dismissal path as settlement popups.
    /// </summary>
    private void BuildIntroductionPopup() {
        DestroyModal();
        ClearInputSelection();
        Image overlay = _ui.Image("introduction-overlay", _ui.Parent, 0f, 0f, Width, Height,
            new Color(0f, 0f, 0f, .72f));
        RectTransform overlayRect = (RectTransform)overlay.transform;
        overlayRect.anchorMin = Vector2.zero; overlayRect.anchorMax = Vector2.one;
        overlayRect.pivot = new Vector2(.5f, .5f); overlayRect.sizeDelta = Vector2.zero;
        overlayRect.anchoredPosition = Vector2.zero;
        // The overlay stretches over its whole parent and is moved to the last sibling so it draws
        // above the window and catches its clicks.
        overlay.transform.SetAsLastSibling();
        overlay.raycastTarget = true;
        overlay.gameObject.AddComponent<SettlementDismissHandle>().Dismiss =
            DismissSettlement;
        // With _modal set, HasSettlement, BlocksGameInput and every modal guard treat the
        // introduction like a settlement popup.
        _modal = overlay.gameObject;
        Image card = _ui.Image("introduction-card", overlay.transform, 0f, 0f, 900f, 720f,
            new Color(.045f, .075f, .095f, 1f));
        RectTransform cardRect = (RectTransform)card.transform;
        cardRect.pivot = new Vector2(.5f, .5f);
        cardRect.anchorMax = cardRect.anchorMin = new Vector2(.5f, .5f);
        cardRect.anchoredPosition = Vector2.zero;
        // The card keeps a 20-unit margin on each side of its 900-unit width; with an 800 by 600
        // overlay the scale is min(1, 800/940, 600/760), about 0.789, and never below 0.1.
        cardRect.localScale = Vector3.one * Mathf.Max(.1f, Mathf.Min(1f,
            overlayRect.rect.width / 940f, overlayRect.rect.height / Height));
        card.raycastTarget = true;
        // The card gets its own handle with no dismiss callback set.
        card.gameObject.AddComponent<SettlementDismissHandle>();
        _ui.Text("introduction-title", card.transform, 40f, 22f, 820f, 42f,
            "欢迎接入 DSP 交易平台", 24, Cyan, TextAnchor.MiddleCenter);
        _ui.Image("introduction-divider", card.transform, 32f, 75f, 836f, 1f,
            new Color(.4f, .82f, .85f, .3f));
        Image viewport = _ui.Image("introduction-viewport", card.transform, 32f, 92f,
            824f, 548f, Color.clear);
        viewport.raycastTarget = true;
        viewport.gameObject.AddComponent<RectMask2D>();
        Text body = _ui.Text("introduction-body", viewport.transform, 0f, 0f, 824f,
            548f, "伊卡洛斯，老实铺产线很枯燥吧！除了扩大生产，你现在还可以通过交易获取物资。\n\n" +
            "选择交易品种、存入对应物品，即可使用该物品作为保证金，<color=#D45954>开多</color>(预测<color=#D45954>上涨</color>)或<color=#52BA80>开空</color>(预测<color=#52BA80>下跌</color>)。" +
            "各品种账户<color=#69CCD6>独立</color>，收益可直接提取为同种物资。\n\n" +
            "<color=#69CCD6>仓位</color>比例决定投入的保证金，<color=#69CCD6>杠杆</color>放大收益与亏损。判断失误、亏损过大超过爆仓线时，持仓将被强制平仓。\n\n" +
            "特殊的<color=#D9B76B>建筑币</color>可按固定价格双向兑换各种建筑与运输、战斗单位，如果你足够厉害或幸运，或许可以实现建筑自由。如果不想投机，可能也可以寻找一个性价比高的建筑量产建筑币，并兑换其它建筑作为超市使用。\n\n" +
            "按 <color=#69CCD6>F8</color> 打开或关闭交易界面，右上角持仓面板可随时查看浮动盈亏、平仓或进入兑换。\n\n" +
            "解锁科技建造<color=#69CCD6>物流塔交付平台</color>绑定物品，可将交易账户连接到工厂物流网络，让盈利物资直接投入生产。\n\n" +
            "研究相关<color=#69CCD6>科技升级</color>，可以解锁更高等级的建筑兑换并降低交易和兑换手续费。\n\n" +
            "你可以选择不同的交易风格，满仓百倍杠杆梭哈短线擒龙，或是在低估泡沫时耐心价值投资等待估值回归。\n\n" +
            "<color=#D9B76B>FX战士伊卡洛斯</color>，祝你交易顺利，期待在主脑交易龙虎榜上看到你的名字！",
            18, alignment: TextAnchor.UpperLeft);
        body.supportRichText = true;
        body.supportColorText = true;
        body.lineSpacing = 1.2f;
        // The content is at least as tall as the 548-unit viewport; a preferred height of 900.3
        // gives 909.
        float contentHeight = Mathf.Max(548f, Mathf.Ceil(body.preferredHeight) + 8f);
        body.rectTransform.sizeDelta = new Vector2(824f, contentHeight);
        ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = (RectTransform)viewport.transform;
        scroll.content = body.rectTransform;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 28f;
        Image scrollTrack = _ui.Image("introduction-scrollbar", card.transform, 864f,
            92f, 6f, 548f, new Color(.13f, .22f, .26f, 1f));
        scrollTrack.raycastTarget = true;
        Image scrollHandle = _ui.Image("handle", scrollTrack.transform, 0f, 0f,
            6f, 548f, new Color(.4f, .72f, .78f, 1f));
        RectTransform handleRect = (RectTransform)scrollHandle.transform;
        handleRect.anchorMin = Vector2.zero;
        handleRect.anchorMax = Vector2.one;
        handleRect.pivot = new Vector2(.5f, .5f);
        // The handle is stretched over the whole track; the Scrollbar resizes it to match the
        // visible fraction.
        handleRect.anchoredPosition = handleRect.sizeDelta = Vector2.zero;
        Scrollbar scrollbar = scrollTrack.gameObject.AddComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.handleRect = handleRect;
        scrollbar.targetGraphic = scrollHandle;
        scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
        scroll.verticalScrollbar = scrollbar;
        // The scrollbar is shown only when the text is taller than the viewport.
        scrollTrack.gameObject.SetActive(contentHeight > 548f);
        // A vertical normalized position of 1 starts the text at the top.
        scroll.verticalNormalizedPosition = 1f;
        // Both buttons close the popup through DismissSettlement, which also shows the next queued
        // settlement.
        AddButton("introduction-close", 840f, 12f, 40f, 32f, "X", DismissSettlement, parent: card.transform);
        AddButton("introduction-start", 326f, 664f, 248f, 36f, "进入交易平台", DismissSettlement, parent: card.transform);
    }

    /// <summary>
    /// Builds the popup for _pendingSettlement, styled differently when the position was
    /// liquidated; does nothing while the window is closed, so the settlement waits for the next
    /// Build.
    /// </summary>
    private void BuildSettlementPopup() {
        DestroyModal();
        if (_root == null || _pendingSettlement == null) return;
        ClearInputSelection();
        PositionSettlement settlement = _pendingSettlement;
        string itemName = MarketCatalog.Name(settlement.ItemId);
        bool liquidated = settlement.Liquidated;
        Color accent = liquidated ? new Color(.85f, .53f, .27f, 1f)
            : new Color(.34f, .68f, .75f, 1f);
        Image overlay = _ui.Image("settlement-overlay", _ui.Parent, 0f, 0f, Width, Height, new Color(0f, 0f, 0f, .72f));
        RectTransform overlayRect = (RectTransform)overlay.transform;
        overlayRect.anchorMin = Vector2.zero; overlayRect.anchorMax = Vector2.one;
        overlayRect.pivot = new Vector2(.5f, .5f); overlayRect.sizeDelta = Vector2.zero;
        overlayRect.anchoredPosition = Vector2.zero;
        overlay.transform.SetAsLastSibling();
        overlay.raycastTarget = true;
        overlay.gameObject.AddComponent<SettlementDismissHandle>().Dismiss = DismissSettlement;
        _modal = overlay.gameObject;
        Image card = _ui.Image("settlement-card", overlay.transform, 0f, 0f, 500f, 330f,
            liquidated ? new Color(.10f, .065f, .055f, 1f)
                : new Color(.045f, .075f, .095f, 1f));
        RectTransform cardRect = (RectTransform)card.transform;
        cardRect.pivot = new Vector2(.5f, .5f);
        cardRect.anchorMax = cardRect.anchorMin = new Vector2(.5f, .5f);
        cardRect.anchoredPosition = Vector2.zero;
        // The card keeps a 20-unit margin around its 500 by 330 size; an overlay 432 units wide
        // gives a scale of 0.8.
        float arrangedScale = Mathf.Min(1f, overlayRect.rect.width / 540f,
            overlayRect.rect.height / 370f);
        cardRect.localScale = Vector3.one * Mathf.Max(.1f, arrangedScale);
        card.raycastTarget = true;
        _ui.Text("heading", card.transform, 24f, 18f, 452f, 48f,
            liquidated ? "持仓已爆仓" : "平仓结算", 24, accent,
            TextAnchor.MiddleCenter);
        _ui.Text("direction", card.transform, 24f, 68f, 452f, 30f,
            itemName + "    " + (settlement.Side == PositionSide.Long ? "做多" : "做空") +
            "  " + settlement.Leverage + "×", 14, Muted, TextAnchor.MiddleCenter);
        _ui.Image("pnl-area", card.transform, 24f, 112f, 452f, 112f,
            liquidated ? new Color(.20f, .115f, .065f, 1f)
                : new Color(.065f, .12f, .145f, 1f));
        _ui.Text("pnl-label", card.transform, 36f, 120f, 428f, 26f,
            liquidated ? "爆仓净损益" : "本次净盈亏", 13, Muted, TextAnchor.MiddleCenter);
        // A liquidation shows the result in the accent colour; otherwise the colour follows the
        // sign of the net result.
        Text value = _ui.Text("pnl-value", card.transform, 36f, 147f, 428f, 42f,
            Signed(settlement.NetPnL) + " " + itemName, 28,
            liquidated ? accent : PnLColor(settlement.NetPnL), TextAnchor.MiddleCenter);
        value.resizeTextForBestFit = true;
        value.resizeTextMinSize = 17;
        value.resizeTextMaxSize = 28;
        _ui.Text("settlement-return", card.transform, 36f, 192f, 428f, 25f,
            "收益率 " + MoneyDisplay.Percent(settlement.ReturnRatio),
            15, liquidated ? accent : PnLColor(settlement.NetPnL),
            TextAnchor.MiddleCenter);
        _ui.Text("fee-label", card.transform, 24f, 244f, 216f, 24f, "费用合计",
            12, Muted, TextAnchor.MiddleCenter);
        _ui.Text("returned-label", card.transform, 260f, 244f, 216f, 24f,
            "返还余额", 12, Muted, TextAnchor.MiddleCenter);
        _ui.Text("fee-value", card.transform, 24f, 274f, 216f, 30f,
            Amount(settlement.Fees), 17, alignment: TextAnchor.MiddleCenter);
        _ui.Text("returned-value", card.transform, 260f, 274f, 216f, 30f,
            Amount(settlement.Returned), 17, alignment: TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// For a selectable category it jumps to the first enabled market of that category from the
    /// last snapshot, or shows the picker when none is enabled or the picker is already open; other
    /// categories select the matrix market for Matrices and the building-coin market for any other.
    /// </summary>
    private void SelectCategory(MarketCategory category) {
        if (_modal != null) return;
        _achievementsMode = false;
        _positionsMode = false; _exchangeMode = false;
        if (MarketCatalog.IsSelectableCategory(category)) {
            _categoryOverride = category;
            // When the picker is already open, a category click only switches the category the
            // picker lists.
            if (!_resourceSelectionMode && _lastState != null) {
                foreach (MarketOption option in _lastState.ResourceOptions)
                    if (option.Enabled && MarketCatalog.Category(option.ItemId) == category) {
                        SelectMarket(option.ItemId); return;
                    }
            }
            _resourceSelectionMode = true;
            ClearInputSelection();
            _dirty = true; Refresh();
            return;
        }
        _categoryOverride = null;
        _resourceSelectionMode = false;
        SelectMarket(category == MarketCategory.Matrices ? MarketCatalog.Matrix :
            MarketCatalog.BuildingCoin);
    }
    /// <summary>
    /// Picker callback: returns to the first enabled market of the browsed category; when none is
    /// enabled nothing happens and the picker stays open.
    /// </summary>
    private void LeaveResourceSelection() {
        if (_lastState == null) return;
        MarketCategory category = _categoryOverride ?? MarketCatalog.Category(
            _lastState.ItemId);
        foreach (MarketOption option in _lastState.ResourceOptions)
            if (option.Enabled && MarketCatalog.Category(option.ItemId) == category) {
                SelectMarket(option.ItemId); return;
            }
    }

    /// <summary>
    /// Switches between the coin trade view and the exchange view; Refresh turns exchange mode off
    /// again when the selected item is not in the building-coin category.
    /// </summary>
    private void SetExchangeMode(bool exchange) {
        if (_modal != null) return;
        _achievementsMode = false;
        ClearInputSelection();
        _positionsMode = _resourceSelectionMode = false; _categoryOverride = null;
        _exchangeMode = exchange; _dirty = true; Refresh();
    }

    /// <summary>
    /// Fills the exchange grid for the current page and the detail panel for the selected offer,
    /// then decides whether buying and selling are possible. With 30 offers there are (30 + 27) /
    /// 28 = 2 pages, and page 2 shows offers 28 and 29 with the rest of the cells hidden.
    /// </summary>
    private void RefreshExchange(MarketSnapshot state) {
        int pageCount = Math.Max(1, (state.ExchangeOffers.Count + _exchangeCells.Count - 1)
            / _exchangeCells.Count);
        // Clamping here keeps the unbounded next-page button from leaving the valid range.
        _exchangePage = Math.Max(0, Math.Min(pageCount - 1, _exchangePage));
        _exchangePageText.text = (_exchangePage + 1) + " / " + pageCount;
        ExchangeOffer selected = null;
        // The selected offer stays null when the selected item is not in the offer list, which
        // blanks the detail panel.
        foreach (ExchangeOffer offer in state.ExchangeOffers)
            if (offer.ItemId == state.ExchangeItemId) { selected = offer; break; }
        for (int i = 0; i < _exchangeCells.Count; i++) {
            ExchangeCell cell = _exchangeCells[i];
            int offerIndex = _exchangePage * _exchangeCells.Count + i;
            bool used = offerIndex < state.ExchangeOffers.Count;
            cell.Button.gameObject.SetActive(used);
            if (!used) { cell.ItemId = 0; continue; }
            ExchangeOffer offer = state.ExchangeOffers[offerIndex];
            cell.ItemId = offer.ItemId;
            cell.Icon.sprite = offer.Icon;
            cell.Icon.enabled = offer.Icon != null; cell.Name.text = offer.Name;
            cell.Value.text = offer.UnitValue.ToString("N0") + " 建筑币";
            // An offer counts as owned only when the exchange is unlocked and the host reports a
            // positive inventory for it.
            int inventory; bool owned = state.ExchangeUnlocked &&
                state.ExchangeInventory.TryGetValue(offer.ItemId, out inventory) && inventory > 0;
            bool active = offer.ItemId == state.ExchangeItemId;
            cell.Button.image.color = active ? new Color(.35f, .59f, .68f, 1f) :
                new Color(.10f, .16f, .20f, 1f);
            cell.Background.color = active ? new Color(.24f, .43f, .51f, 1f) :
                owned ? new Color(.13f, .25f, .31f, 1f) : new Color(.035f, .055f, .075f, 1f);
        }
        bool canBuy = false, canSell = false;
        _exchangeWallet.text = "可用建筑币\n" + Amount(state.BuildingCoinBalance);
        _exchangeBackpack.text = "背包可用  " +
            state.ExchangeBackpackQuantity.ToString("N0");
        _exchangeName.text = selected == null ? "" : selected.Name;
        _exchangeIcon.sprite = selected == null ? null : selected.Icon;
        _exchangeIcon.enabled = _exchangeIcon.sprite != null;
        _exchangeValue.text = selected == null ? "" :
            "1 件 = " + selected.UnitValue.ToString("N0") + " 建筑币";
        // A locked exchange turns the total into a large centred notice naming the required tier.
        _exchangeTotal.fontSize = state.ExchangeUnlocked ? 15 : 21;
        _exchangeTotal.color = state.ExchangeUnlocked ? new Color(.78f, .84f, .85f, 1f)
            : MarketCandleGraphic.Rising;
        _exchangeTotal.alignment = state.ExchangeUnlocked
            ? TextAnchor.UpperLeft : TextAnchor.MiddleCenter;
        // The maximum is 0 when nothing is selected or the exchange is locked, which disables the
        // slider.
        _exchangeMaximum = selected == null || !state.ExchangeUnlocked ? 0 :
            ExchangeAmounts.Maximum(state.BuildingCoinBalance, selected.UnitValue,
                state.ExchangeFeeRate, state.ExchangeBackpackQuantity);
        // A text that does not parse leaves the quantity at 0 for positioning the slider.
        int.TryParse(_exchangeQuantityInput.text, out int exchangeQuantity);
        _exchangeQuantitySlider.SetValueWithoutNotify(TransferAmounts.ToSlider(
            exchangeQuantity, _exchangeMaximum));
        _exchangeQuantitySlider.interactable = state.Ready && _exchangeMaximum > 0;
        if (!state.ExchangeUnlocked)
            _exchangeTotal.text = "需研究：建筑兑换（" + state.ExchangeTier + "）";
        else if (selected == null || !TryTransfer(_exchangeQuantityInput, out int quantity)) {
            _exchangeTotal.text = "请输入兑换数量";
        } else {
            // Buying needs the cost plus the fee in coins, and selling returns the cost minus the
            // fee. An OverflowException from the cost or fee leaves both buttons disabled.
            try {
                long cost = BuildingExchangeRules.Cost(selected.UnitValue, quantity);
                decimal feeAmount = BuildingExchangeRules.Fee(cost,
                    state.ExchangeFeeRate);
                _exchangeTotal.text = "手续费 " + (state.ExchangeFeeRate * 100m).ToString("0.00") +
                    "%  " + Amount(feeAmount) + "\n买入需 " + Amount(cost + feeAmount) +
                    " 建筑币\n回收得 " + Amount(cost - feeAmount) + " 建筑币";
                canBuy = state.Ready && state.BuildingCoinBalance >= cost + feeAmount;
                canSell = state.Ready && state.ExchangeBackpackQuantity >= quantity;
            } catch (OverflowException) {
                _exchangeTotal.text = "兑换数量过大";
            }
        }
        SetExchangeEnabled(canBuy, canSell);
    }

    /// <summary>
    /// Writes interactable only when the value changes.
    /// </summary>
    private void SetExchangeEnabled(bool buy, bool sell) {
        if (_exchangeBuy.interactable != buy) _exchangeBuy.interactable = buy;
        if (_exchangeSell.interactable != sell) _exchangeSell.interactable = sell;
    }
    /// <summary>
    /// Closes the current popup, introduction or settlement, and shows the next queued settlement
    /// if the window is open; when it is closed, the next one stays pending for the next Build.
    /// </summary>
    private void DismissSettlement() {
        _pendingSettlement = _settlements.Count > 0 ? _settlements.Dequeue() : null;
        DestroyModal();
        if (_pendingSettlement != null && IsOpen) BuildSettlementPopup();
        _dirty = true;
    }

    /// <summary>
    /// The modal's buttons are removed from _buttons and their listeners stripped so Close never
    /// touches destroyed objects; the modal is hidden at once because Destroy takes effect at the
    /// end of the frame.
    /// </summary>
    private void DestroyModal() {
        if (_modal != null) {
            foreach (Button button in _modal.GetComponentsInChildren<Button>(true)) {
                button.onClick.RemoveAllListeners(); _buttons.Remove(button);
            }
            _modal.SetActive(false); UnityEngine.Object.Destroy(_modal);
        }
        _modal = null;
    }

    /// <summary>
    /// Null checks let Refresh's error paths call this at any point.
    /// </summary>
    private void SetCommandsEnabled(bool open, bool deposit, bool withdraw) {
        if (_long != null) _long.interactable = open;
        if (_short != null) _short.interactable = open;
        if (_deposit != null) _deposit.interactable = deposit;
        if (_withdraw != null) _withdraw.interactable = withdraw;
    }

    /// <summary>
    /// NumberStyles.None accepts digits only: "12" passes, while " 12", "+12", "1,000", "0" and
    /// values beyond int range fail.
    /// </summary>
    private static bool TryTransfer(InputField input, out int quantity) {
        return int.TryParse(input == null ? "" : input.text,
            NumberStyles.None, CultureInfo.InvariantCulture, out quantity) && quantity > 0;
    }

    /// <summary>
    /// Recomputes the maximum from the last snapshot, lets the selection map the slider step to a
    /// quantity and writes that quantity into the field without notification, so SetTransferInput
    /// does not run back.
    /// </summary>
    private void SetTransferSlider(bool deposit, float value) {
        if (_lastState == null) return;
        int maximum = TransferAmounts.Maximum(deposit ? _lastState.TransferAvailable
            : (BigInteger)decimal.Floor(_lastState.AvailableBalance));
        TransferSelection selection = deposit ? _depositSelection : _withdrawSelection;
        selection.SetSlider(Mathf.RoundToInt(value), maximum);
        string text = selection.Quantity.ToString(CultureInfo.InvariantCulture);
        if (deposit) { _depositValue = text; _depositInput.SetTextWithoutNotify(text); }
        else { _withdrawValue = text; _withdrawInput.SetTextWithoutNotify(text); }
        _localError = ""; _dirty = true;
    }

    /// <summary>
    /// The raw text is always stored, but the selection only follows when the text is a plain
    /// non-negative integer; "0" reaches the selection here even though TryTransfer rejects it
    /// later.
    /// </summary>
    private void SetTransferInput(bool deposit, string value) {
        if (deposit) _depositValue = value; else _withdrawValue = value;
        int quantity;
        if (_lastState == null || !int.TryParse(value, NumberStyles.None,
                CultureInfo.InvariantCulture, out quantity)) return;
        int maximum = TransferAmounts.Maximum(deposit ? _lastState.TransferAvailable
            : (BigInteger)decimal.Floor(_lastState.AvailableBalance));
        (deposit ? _depositSelection : _withdrawSelection).SetInput(quantity, maximum);
    }

    /// <summary>
    /// Deselection is deferred to Tick because the field may still hold focus in the frame its
    /// editing ends.
    /// </summary>
    private void OnInputEnded(string value) {
        _inputEndedFrame = Time.frameCount;
        _clearSelection = true;
        _dirty = true;
    }

    /// <summary>
    /// Deactivates all three fields and drops their selection; the alreadySelecting check avoids
    /// calling SetSelectedGameObject while the EventSystem is already changing selection, which it
    /// rejects.
    /// </summary>
    private void ClearInputSelection() {
        EventSystem events = EventSystem.current;
        foreach (InputField input in new[] { _depositInput, _withdrawInput,
                _exchangeQuantityInput }) {
            if (input == null) continue;
            input.DeactivateInputField(true);
            if (events != null && !events.alreadySelecting && events.currentSelectedGameObject
                    == input.gameObject) events.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Scales the window to leave 16 units on each side of its parent, never above 1 or below 0.1,
    /// then keeps it on screen. Example: a 1000 by 700 parent gives min(968/1140, 668/760), about
    /// 0.849. A parent with no size yet is skipped.
    /// </summary>
    private void FitToParent() {
        if (_root == null) return;
        RectTransform parent = _root.parent as RectTransform;
        if (parent == null || parent.rect.width <= 0f || parent.rect.height <= 0f) return;
        float scale = Mathf.Max(.1f, Mathf.Min(1f, Mathf.Min((parent.rect.width - 32f) / Width,
            (parent.rect.height - 32f) / Height)));
        _root.localScale = new Vector3(scale, scale, 1f);
        MarketDragHandle.Clamp(_root);
    }

    /// <summary>
    /// A translucent fill with a 1-unit accent line along its top edge.
    /// </summary>
    private void Panel(string name, float x, float y, float width, float height,
        Transform parent = null) {
        _ui.Image(name, parent ?? _root, x, y, width, height,
            new Color(.03f, .055f, .07f, .78f));
        _ui.Image(name + "-line", parent ?? _root, x, y, width, 1f,
            new Color(.32f, .58f, .67f, .3f));
    }

    /// <summary>
    /// Every button goes through here so Close can strip its listeners.
    /// </summary>
    private Button AddButton(string name, float x, float y, float width, float height,
        string label, UnityEngine.Events.UnityAction action, Color? color = null,
        Transform parent = null) {
        Button button = _ui.Button(name, parent ?? _root, x, y, width, height, label, action, color);
        _buttons.Add(button);
        return button;
    }

    /// <summary>
    /// Grouped with two decimals in the current culture, unlike Price; 1234.5 gives 1,234.50 where
    /// the group separator is a comma.
    /// </summary>
    private static string Amount(decimal value) { return value.ToString("#,0.00"); }
    private static string Signed(decimal value) { return MoneyDisplay.Signed(value); }
    /// <summary>
    /// Gains use the chart's rising colour, losses its falling colour, and zero the muted colour.
    /// </summary>
    private static Color PnLColor(decimal value) { return value > 0m
        ? MarketCandleGraphic.Rising : value < 0m
        ? MarketCandleGraphic.Falling : Muted; }
    /// <summary>
    /// Always four decimals with the invariant culture: 1.5 gives 1.5000.
    /// </summary>
    private static string Price(decimal value) {
        return value.ToString("0.0000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Takes at most the first six events; deposit and withdraw lines are cut at the first
    /// full-width semicolon and ended with a full stop, then each line is translated and shortened
    /// to the panel width.
    /// </summary>
    private String EventText(string[] events) {
        if (events == null || events.Length == 0) return "";
        int count = Math.Min(6, events.Length);
        string[] lines = new string[count];
        for (int i = 0; i < count; i++) {
            string line = TradingLogDisplay.Format(events[i]);
            int separator = line.IndexOf('；');
            if (separator > 0 && (line.StartsWith("存入 ") || line.StartsWith("提取 ")))
                line = line.Substring(0, separator) + "。";
            lines[i] = FitRecordLine(TextLocalization.Translate(line));
        }
        return String.Join("\n", lines);
    }

    /// <summary>
    /// Shortens a line to the widest prefix that still fits with an ellipsis, measured the way the
    /// events Text would render it. Widths are compared in pixels, hence the multiplication by
    /// pixelsPerUnit, and overflow settings keep wrapping out of the measurement.
    /// </summary>
    private String FitRecordLine(string line) {
        TextGenerationSettings settings = _events.GetGenerationSettings(
            new Vector2(0f, 0f));
        settings.horizontalOverflow = HorizontalWrapMode.Overflow;
        settings.verticalOverflow = VerticalWrapMode.Overflow;
        float maximumWidth = _events.rectTransform.rect.width * _events.pixelsPerUnit;
        TextGenerator generator = _events.cachedTextGeneratorForLayout;
        if (generator.GetPreferredWidth(line, settings) <= maximumWidth) return line;
        int low = 0, high = line.Length;
        // Binary search on the prefix length; mid rounds up so low always advances and the loop
        // ends. For a 40-character line the first test uses 20 characters.
        while (low < high) {
            int mid = (low + high + 1) / 2;
            if (generator.GetPreferredWidth(line.Substring(0, mid) + "…", settings)
                    <= maximumWidth) low = mid; else high = mid - 1;
        }
        return line.Substring(0, low) + "…";
    }

    /// <summary>
    /// One grid cell of the exchange view; ItemId 0 marks a cell with no offer on the current page.
    /// </summary>
    private sealed class ExchangeCell {
        public int ItemId;
        public Button Button;
        public Image Icon, Background;
        public Text Name, Value;
    }
}
}
