/*
 * Switches the host game away from Chinese and checks that the plugin's window text, registered
 * prototype names and bound-item popup all come out in English. It then switches back and checks
 * that Chinese returns.
 */
using MELROVAN.Example;
using UnityEngine;
using Xunit;

namespace MELROVAN.Tests.Host;

public sealed class LanguageTests : HostTest
{
    [Fact]
    public void TheModSpeaksEnglishWhileTheGameIsNotInChineseAndChineseAgainAfter()
    {
        World.Research(1951);
        int tower = World.Build(11702);
        World.PickStationItem(tower, 0, 1002);
        World.Key(KeyCode.F8);
        try
        {
            World.SetLanguage(true);
            World.Frame();
            // Copper is already in slot 0, so this second binding raises the English form of the
            // refusal popup.
            World.PickStationItem(tower, 1, 1002);
            Assert.Contains("Welcome to the DSP Trading Platform", Screen);
            Assert.Equal(("Trading System", "Planetary Delivery Platform"), (LDB.techs.Select(1951).name, LDB.items.Select(11702).name));
            Assert.Contains("[Item Already Bound] Copper Ore is already set in Alpha I · Planetary Delivery Platform #1, slot 1.", Output.ToString());
        }
        finally
        {
            // Chinese is restored in finally, so a failing assertion cannot leave later checks
            // running in English.
            World.SetLanguage(false);
            World.Frame();
        }
        Assert.Contains("欢迎接入 DSP 交易平台", Screen);
        Assert.Equal(("交易系统", "行星级交付平台"), (LDB.techs.Select(1951).name, LDB.items.Select(11702).name));
    }
}
