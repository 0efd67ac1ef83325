/*
 * Window-level checks of the trading plugin in a host world. Each check presses keys, clicks named
 * controls, types into inputs and advances frames through World, then reads the rendered Screen or
 * Output text. Most start with FundCopper or OpenWindow to reach the trading view. The checks then
 * follow account balances, positions, building coins, fees, achievements and saves as those calls
 * change them.
 */
using System;
using System.IO;
using System.Linq;
using MELROVAN.Example;
using UnityEngine;
using Xunit;

namespace MELROVAN.Tests.Host;

/// <summary>
/// The trading jobs, through the trading plugin as the loader starts it.
/// </summary>
public sealed class TradingTests : HostTest
{
    [Fact]
    public void WindowOpensOnF8WithTheIntroductionOnceAndClosesOnEscapeAndX()
    {
        // The introduction appears on the first F8 only. After introduction-start the second
        // opening must not show it again.
        World.Research(1951);
        World.Key(KeyCode.F8);
        Assert.Contains("欢迎接入 DSP 交易平台", Screen);
        World.Click("introduction-start");
        World.Key(KeyCode.Escape);
        Assert.DoesNotContain("DSP 交易平台", Screen);
        World.Key(KeyCode.F8);
        Assert.Contains("DSP 交易平台", Screen);
        Assert.DoesNotContain("欢迎接入", Screen);
        // The window's close control shuts it just as Escape did.
        World.Click("MELROVAN-market-window/close");
        Assert.DoesNotContain("DSP 交易平台", Screen);
    }

    [Fact]
    public void WithoutAccessResearchTheWindowRefusesTradingAndTheHudStaysHidden()
    {
        // Without researching 1951 the resource choice shows the refusal and stays disabled, and
        // the holdings HUD never offers its hide control.
        World.Key(KeyCode.F8);
        World.Click("introduction-start");
        World.Click("resource-choice-1");
        Assert.Contains("请先研究“交易系统”。", Screen);
        Assert.Contains("[resource-choice-1] 铜矿 点击启用 (disabled)", Screen);
        Assert.DoesNotContain("[hide]", Screen);
    }

    [Fact]
    public void AResourceIsEnabledSelectedAndDisabledAgain()
    {
        OpenWindow();
        Assert.Contains("选择原料    已启用 0", Screen);
        // Each click toggles the choice. The first click enables iron ore and brings up its access
        // panel; a second click from the picker disables it and the count returns to 0.
        World.Click("resource-choice-0");
        Assert.Contains("[resource-choice-0] 铁矿 已启用  ·  点击停用", Screen);
        World.Click("resource-picker-back");
        Assert.Contains("[enabled-resource-0] 铁矿", Screen);
        Assert.Contains("铁矿存取", Screen);
        World.Click("choose-resources");
        World.Click("resource-choice-0");
        Assert.Contains("选择原料    已启用 0", Screen);
    }

    [Fact]
    public void BackpackDepositAndWithdrawMoveOreBetweenBackpackAndAccount()
    {
        FundCopper(500);
        // The backpack starts with no copper, so the 120 seen after withdraw all came from the
        // account, leaving 500 − 120 = 380.00.
        Assert.Equal(0, GameMain.mainPlayer.package.GetItemCount(1002));
        Assert.Contains("可用　　500.00", Screen);
        World.Type("quantity-input#2", "120");
        World.Click("withdraw");
        Assert.Equal(120, GameMain.mainPlayer.package.GetItemCount(1002));
        Assert.Contains("可用　　380.00", Screen);
        Assert.Contains("已提取 120 铜矿。", Screen);
    }

    [Fact]
    public void SandIsDepositedFromTheSandCounter()
    {
        OpenWindow();
        // The first choice in category 3 is sand. Its backpack source draws on the sand counter,
        // not the item package, so depositing 3000 of 5000 leaves 2000.
        World.Click("category-3");
        World.Click("resource-choice-0");
        World.Click("resource-picker-back");
        World.Sand(5000);
        Assert.Contains("[source-backpack] 沙土", Screen);
        World.Type("quantity-input#1", "3000");
        World.Click("deposit");
        Assert.Equal(2000, GameMain.mainPlayer.sandCount);
        Assert.Contains("已存入 3,000 沙土。", Screen);
    }

    [Fact]
    public void ALongFollowsGameTimeAndItsCloseShowsTheSettlement()
    {
        FundCopper(400);
        World.Click("long");
        // The buy quote must differ after 600 frames, so prices move with game time.
        string quote = Quote();
        Assert.Contains("做多</color>  5×", Screen);
        World.Frames(600);
        Assert.NotEqual(quote, Quote());
        World.Click("close-position");
        Assert.Contains("平仓结算", Screen);
        Assert.Contains("空仓", Screen);
        // Escape closes only the settlement view and leaves the main window open.
        World.Key(KeyCode.Escape);
        Assert.DoesNotContain("平仓结算", Screen);
        Assert.Contains("DSP 交易平台", Screen);
    }

    [Fact]
    public void AFullHundredfoldPositionIsLiquidatedAndShown()
    {
        FundCopper(400);
        World.Slide("leverage", 100);
        World.Click("allocation-100");
        World.Click("short");
        // Polls in 60-frame steps, at most 50 times, until liquidation shows. A full 100× short
        // must be liquidated within that span.
        for (int i = 0; i < 50 && !Screen.Contains("持仓已爆仓"); i++) World.Frames(60);
        Assert.Contains("持仓已爆仓", Screen);
        Assert.Contains("爆仓净损益", Screen);
    }

    [Fact]
    public void HoldingsListEveryPositionAndCloseAllClosesThem()
    {
        FundCopper(400);
        World.Click("long");
        World.Click("choose-resources");
        World.Click("resource-choice-0");
        World.Click("resource-picker-back");
        // The second holding is funded by giving and depositing 300 of item 1001 into the newly
        // enabled iron ore before the short.
        World.Give(1001, 300);
        World.Type("quantity-input#1", "300");
        World.Click("deposit");
        World.Click("short");
        World.Click("all-positions");
        Assert.Contains("全部持仓  2", Screen);
        Assert.Contains("铜矿", Screen);
        World.Click("close-all");
        Assert.Contains("全部持仓 · 当前空仓", Screen);
    }

    [Fact]
    public void TheHudClosesAPositionAndOpensTheHoldings()
    {
        FundCopper(400);
        World.Click("long");
        World.Frames(15);
        Assert.Contains("持仓  1", Screen);
        // close-0 closes the first HUD position and opens the settlement view.
        World.Click("close-0");
        Assert.Contains("平仓结算", Screen);
        World.Key(KeyCode.Escape);
        // After hide and one frame the details control is gone, and restore brings it back.
        World.Click("DSP-holdings-hud/hide");
        World.Frames(1);
        Assert.DoesNotContain("[details]", Screen);
        World.Click("restore");
        World.Click("details");
        Assert.Contains("全部持仓 · 当前空仓", Screen);
    }

    [Fact]
    public void BuildingsAreSoldAndBoughtForCoinOnlyOnceTheirTierIsResearched()
    {
        OpenWindow();
        World.Give(2001, 40);
        World.Click("category-5");
        // Before tier 1 is researched, the exchange shows the requirement and its sell button is
        // disabled.
        World.Click("coin-exchange-1");
        Assert.Contains("需研究：建筑兑换（1）", Screen);
        Assert.Contains("[exchange-sell] 物品 → 建筑币 (disabled)", Screen);
        World.Research(7701);
        World.Frame();
        World.Type("exchange-view/quantity-input", "40");
        // Selling 40 yields 252.00 coins and buying 10 back costs 77.00. Both fit a unit value of
        // 7.00 with the level-0 exchange fee of 10% taken from a sale and added to a buy: 40 × 7 ×
        // 0.9 and 10 × 7 × 1.1.
        World.Click("exchange-sell");
        Assert.Equal(0, GameMain.mainPlayer.package.GetItemCount(2001));
        Assert.Contains("可用建筑币 / 252.00", Screen);
        World.Type("exchange-view/quantity-input", "10");
        World.Click("exchange-buy");
        Assert.Equal(10, GameMain.mainPlayer.package.GetItemCount(2001));
        Assert.Contains("可用建筑币 / 175.00", Screen);
        // Tier 2 stays closed because only 7701 was researched.
        World.Click("coin-exchange-2");
        Assert.Contains("需研究：建筑兑换（2）", Screen);
    }

    [Fact]
    public void TheTradingFeeFollowsTheFeeResearch()
    {
        FundCopper(100);
        // 0.30% and 0.20% match TradeResearch.TradingFee at fee levels 0 and 1.
        Assert.Contains("费率 0.30%", Screen);
        World.Research(7801);
        World.Frames(15);
        Assert.Contains("费率 0.20%", Screen);
    }

    [Fact]
    public void AnAchievementIsAnnouncedOnce()
    {
        FundCopper(100);
        World.Click("long");
        World.Frames(2);
        // After two frames the achievement line must appear exactly once in the output.
        Assert.Single(Output.ToString().Split('\n'), line => line.Contains("[交易新人] 开仓第一笔交易"));
        World.Click("achievements");
        Assert.Contains("成就    1 / 18", Screen);
    }

    [Fact]
    public void TheAccountIsSavedBesideTheGameAndLockedWhenTheTickDoesNotMatch()
    {
        FundCopper(250);
        string file = Path.GetTempFileName();
        World.Save(file);
        long tick = GameMain.gameTick, creation = GameMain.data.gameDesc.creationTime.Ticks;
        // Everything after the first 20 bytes of the saved file is kept as side data for the
        // mismatched load below.
        byte[] side = File.ReadAllBytes(file).Skip(20).ToArray();
        // A new game starts with no enabled resources, and loading the file brings back the 250.00
        // balance.
        World.New();
        World.Frames(15);
        Assert.Contains("选择原料    已启用 0", Screen);
        World.Load(file);
        World.Research(1951);
        World.Frames(15);
        World.Click("resource-picker-back");
        Assert.Contains("可用　　250.00", Screen);
        // The same creation time with a game tick one past the saved tick makes the side data
        // mismatch. The account is then locked with the timing message, and deposit is disabled.
        World.LoadGame(creation, 1234, tick + 1, side);
        World.Research(1951);
        World.Frames(15);
        Assert.Contains("游戏与交易旁档的保存时间不一致", Screen);
        Assert.Contains("[deposit] 存入 (disabled)", Screen);
        File.Delete(file);
    }

    [Fact]
    public void TheAccountSurvivesAReloadOfTheScripts()
    {
        FundCopper(250);
        // Reloading the scripts must keep the 250.00 account balance.
        World.Reload();
        World.Key(KeyCode.F8);
        Assert.Contains("可用　　250.00", Screen);
    }

    [Fact]
    public void ThePlatformSourceNeedsABoundSlot()
    {
        FundCopper(100);
        // The delivery source has no slot bound to copper here, so withdraw stays disabled until
        // the backpack source is chosen again.
        World.Click("source-delivery");
        Assert.Contains("请在交付塔中设置该物品", Screen);
        Assert.Contains("[withdraw] 提取 (disabled)", Screen);
        World.Click("source-backpack");
        Assert.Contains("背包可用", Screen);
    }

    /// <summary>
    /// Returns the first screen line starting with 买入, the buy quote, for before-and-after
    /// comparison.
    /// </summary>
    private static string Quote() => Screen.Split('\n').First(line => line.StartsWith("买入 "));
}
