using System.Collections.Generic;
using System.IO;
using BepInEx;
using crecheng.DSPModSave;
using HarmonyLib;
using MELROVAN.Core;
using MELROVAN.Persistence;
using MELROVAN.UI;
using UnityEngine;

namespace MELROVAN.Runtime;

/// <summary>
/// The start of the trading part, loaded from the scripts folder: it creates the session, the
/// delivery service, the window and the holdings HUD, ticks them every frame and hands the side
/// save to the session. Destroying it (a script reload) leaves the account in the AppDomain
/// handoff for the next instance.
/// </summary>
[BepInPlugin("dspfx.trading", "MELROVAN Trading", "1.0.0")]
[BepInDependency("dspfx.delivery.prototypes")]
public sealed class TradingPlugin : BaseUnityPlugin, IModCanSave
{
    private Harmony _harmony;
    private MarketSession _session;
    private DeliveryService _delivery;
    private MarketWindow _window;
    private PositionHud _hud;
    private int _hudMode;
    private readonly Dictionary<MarginMarket, PositionSettlement> _shownSettlements = new();

    private void Awake()
    {
        _harmony = new Harmony("dspfx.trading");
        _harmony.PatchAll(typeof(TradingPlugin).Assembly);
        _session = new MarketSession();
        _delivery = new DeliveryService(_session);
        var controller = new MarketController(_session, _delivery);
        _window = new MarketWindow(controller.Snapshot, controller.Portfolio, controller.Execute,
            _session.AcknowledgeIntroduction, () => _session.Achievements);
        _hud = new PositionHud(controller.Portfolio, controller.Execute, _window.ShowAllPositions,
            _window.ShowExchange, () => _hudMode, mode => _hudMode = mode);
    }

    private void Update()
    {
        ModLocalization.Update();
        _session.Tick();
        _delivery.Tick();
        var research = ResearchProgression.Read();
        _session.SetTradingFeeRate(research.TradingFee);
        if (Input.GetKeyDown(KeyCode.F8) && !_window.IsInputFocused) _window.Toggle();
        _window.Tick();
        _hud.Tick(GameMain.isRunning && research.Access);
        // A close or a liquidation since the last frame shows its settlement.
        foreach (var market in _session.Markets)
        {
            var settlement = market.LastSettlement;
            if (settlement == null || (_shownSettlements.TryGetValue(market, out var shown) && shown == settlement)) continue;
            _shownSettlements[market] = settlement;
            _window.ShowSettlement(settlement);
        }
        var achievements = _session.Achievements;
        if (!_window.HasSettlement && achievements.Pending.Count > 0)
        {
            var achievement = AchievementCatalog.Find(achievements.Pending[0]);
            UIMessageBox.Show(TextLocalization.Translate(achievement.Name), TextLocalization.Translate(achievement.Description),
                TextLocalization.Translate("知道了"), 0);
            achievements.AcknowledgeFirst();
        }
        VFInput.inputTakenByMod = _window.BlocksGameInput;
    }

    private void OnDestroy()
    {
        _window.Dispose();
        _hud.Dispose();
        _delivery.Deactivate();
        _harmony.UnpatchAll(_harmony.Id);
        _session.PreserveForReload();
    }

    public void Export(BinaryWriter w) { _session.Export(w); }

    public void Import(BinaryReader r)
    {
        _session.Import(r);
        _window.ResetNotifications();
    }

    public void IntoOtherSave()
    {
        _session.IntoOtherSave();
        _window.ResetNotifications();
    }
}
