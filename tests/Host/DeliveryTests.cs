/*
 * Host-level checks of the delivery-tower registration and of delivery platforms built in a host
 * world. Registration checks read the prototype tables LDB holds after load. Platform checks build
 * tower 11702 through BuiltTower, bind slots with PickStationItem, and run World.Frame before
 * reading the effect of a binding, reserve or removal. Slot hands back a reference into live
 * station storage so a check can write stock counts directly.
 */
using System;
using System.Linq;
using HarmonyLib;
using MELROVAN.Example;
using UnityEngine;
using xiaoye97;
using Xunit;

namespace MELROVAN.Tests.Host;

/// <summary>
/// The bootstrap's registrations as the host's data load ran them, and delivery platforms built in
/// the host's world.
/// </summary>
public sealed class DeliveryTests : HostTest
{
    [Fact]
    public void TowersAreAssemblerOnlyRecipesInAFreeGridSlotUnlockedByTheBaseStationsTechnology()
    {
        // Each tuple holds the tower id, the base station item it is crafted from, how many of
        // that item the recipe takes, and the technology that unlocks it.
        foreach (var (id, baseId, inputs, tech) in new[] { (11702, 2103, 4, 1604), (11703, 2104, 5, 1605) })
        {
            ItemProto item = LDB.items.Select(id);
            RecipeProto recipe = LDB.recipes.Select(id);
            Assert.Equal(1000000, item.prefabDesc.stationMaxItemCount);
            // Base station stock limits grow by 5000 per id above 2102, so 2103 holds 5000 and
            // 2104 holds 10000. Towers hold 1,000,000.
            Assert.Equal(5000 * (baseId - 2102), LDB.items.Select(baseId).prefabDesc.stationMaxItemCount);
            Assert.Same(recipe, item.maincraft);
            Assert.Equal((ERecipeType.Assemble, false, inputs, baseId), (recipe.Type, recipe.Handcraft, recipe.ItemCounts.Single(), recipe.Items.Single()));
            Assert.Equal(item.GridIndex, recipe.GridIndex);
            // The tower's grid slot must not be shared with any other recipe.
            Assert.Single(LDB.recipes.dataArray, other => other.GridIndex == recipe.GridIndex);
            Assert.Equal(tech, item.preTech.ID);
            Assert.Contains(id, LDB.techs.Select(tech).UnlockRecipes);
        }
        // Only 1604 is researched, so only the first tower's recipe unlocks.
        World.Research(1604);
        Assert.True(GameMain.history.RecipeUnlocked(11702));
        Assert.False(GameMain.history.RecipeUnlocked(11703));
    }

    [Fact]
    public void ATakenIdStopsTheRegistrationBeforeAnythingIsAdded()
    {
        int items = LDB.items.dataArray.Length, techs = LDB.techs.dataArray.Length;
        // Host load has already registered the towers, so running the registration again finds
        // 11702 taken and throws. The unchanged table lengths show that the check runs before any
        // prototype is added.
        var error = Assert.Throws<InvalidOperationException>(() => LDBTool.PostAddDataAction());
        Assert.Equal("MELROVAN delivery prototype ID conflict: 11702", error.Message);
        Assert.Equal((items, techs), (LDB.items.dataArray.Length, LDB.techs.dataArray.Length));
    }

    [Fact]
    public void TheTwelveTechnologiesHavePositionsPrerequisitesIconsAndUnlockText()
    {
        var techs = MELROVAN.Core.TradeResearch.Definitions.Select(definition => LDB.techs.Select(definition.Id)).ToArray();
        Assert.Equal(12, techs.Length);
        Assert.DoesNotContain(null, techs);
        TechProto access = LDB.techs.Select(1951), tier1 = LDB.techs.Select(7701), tier2 = LDB.techs.Select(7702), fee1 = LDB.techs.Select(7801);
        Assert.Equal((41f, -15f), (access.Position.x, access.Position.y));
        Assert.Equal((9f, -1f, 13f, -1f, 9f, -5f), (tier1.Position.x, tier1.Position.y, tier2.Position.x, tier2.Position.y, fee1.Position.x, fee1.Position.y));
        // Tier 1 depends on access only implicitly, while tier 2 lists tier 1 as an explicit
        // prerequisite.
        Assert.Equal(new[] { new int[0], new[] { 1951 }, new[] { 7701 }, new int[0] }, new[] { tier1.PreTechs, tier1.PreTechsImplicit, tier2.PreTechs, tier2.PreTechsImplicit });
        Assert.Equal(new[] { "MELROVAN.TechIcon.0", "MELROVAN.TechIcon.1", "MELROVAN.TechIcon.6", "MELROVAN.TechIcon.11" },
            new[] { access, tier1, fee1, LDB.techs.Select(7806) }.Select(tech => tech.iconSprite.name));
        // The access icon must hold at least one fully opaque pixel, so an all-transparent texture
        // fails.
        Assert.Contains(access.iconSprite.texture.GetPixels32(), pixel => pixel.a == 255);
        Assert.Equal("交易手续费降低至0.1%\n建筑兑换双向手续费降低至8%", LDB.techs.Select(7802).UnlockFunctionText());
        // 1604, which unlocks the first tower, has empty unlock function text.
        Assert.Equal("", LDB.techs.Select(1604).UnlockFunctionText());
    }

    [Fact]
    public void AnItemIsBoundToOneSlotAndASecondSlotIsRefusedWithAPopup()
    {
        World.Research(1951);
        int first = BuiltTower(), second = BuiltTower();
        World.PickStationItem(first, 0, 1002);
        World.Frame();
        // Copper is already bound to slot 0 of the first tower, so binding it to slot 2 of the
        // second tower is refused.
        World.PickStationItem(second, 2, 1002);
        World.PickStationItem(first, 1, 1210);
        World.PickStationItem(second, 0, 1210);
        World.Frame();
        Assert.Equal(new[] { "slot 0: 铜矿  count 0  max ∞", "slot 1: 空间翘曲器  count 0  max ∞" }, World.Station(first).Split('\n').Take(2));
        // Skipping index 1 drops the second tower's slot-1 line. The refused slot shows no item
        // with 重复设置 in place of its max, and the popup counts slots from 1.
        Assert.Equal(new[] { "slot 0: 空间翘曲器  count 0  max ∞", "slot 2: -  count 0  max 重复设置" }, World.Station(second).Split('\n').Where((_, index) => index != 1).Take(2));
        Assert.Contains("[物品已绑定] 铜矿已在Alpha I · 行星级交付平台 #1的第 1 个槽位设置。", Output.ToString());
    }

    [Fact]
    public void StockBeyond250000GoesToTheReserveAndTheWindowShowsItAll()
    {
        World.Research(1951);
        int tower = BuiltTower();
        World.PickStationItem(tower, 0, 1002);
        // Writing through the ref from Slot changes the live station storage.
        Slot(tower, 0).count = 300000;
        World.Frame();
        // After a frame the slot is cut to 250,000 and the other 50,000 is held in reserve. The
        // window line adds the reserve back and shows 300,000.
        Assert.Equal(250000, Slot(tower, 0).count);
        Assert.Equal("slot 0: 铜矿  count 300,000  max ∞", World.Station(tower).Split('\n')[0]);
    }

    [Fact]
    public void ARemovedTowerKeepsItsStockForTheNextSlotBoundToThatItem()
    {
        World.Research(1951);
        int tower = BuiltTower();
        World.PickStationItem(tower, 0, 1002);
        Slot(tower, 0).count = 1200;
        // The destroyed tower's 1200 copper is kept until another slot binds copper, here slot 3
        // of a new tower, after a frame.
        World.Destroy(tower);
        World.Frame();
        int next = BuiltTower();
        World.PickStationItem(next, 3, 1002);
        World.Frame();
        Assert.Equal(1200, Slot(next, 3).count);
    }

    [Fact]
    public void ARemovalThatDoesNotGoThroughRestoresThePlatform()
    {
        World.Research(1951);
        int tower = BuiltTower();
        World.PickStationItem(tower, 0, 1002);
        Slot(tower, 0).count = 700;
        var harmony = new Harmony("tests.cancel-removal");
        // A prefix returning false makes Harmony skip RemoveEntityWithComponents, so the removal
        // never completes. Priority.Last runs it after other prefixes, and unpatching in finally
        // keeps the cancellation out of other tests.
        harmony.Patch(AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.RemoveEntityWithComponents)),
            new HarmonyMethod(typeof(DeliveryTests), nameof(CancelRemoval)) { priority = Priority.Last });
        try { World.Destroy(tower); }
        finally { harmony.UnpatchAll(harmony.Id); }
        World.Frame();
        // The platform must come back still showing its 700 copper.
        Assert.Equal("slot 0: 铜矿  count 700  max ∞", World.Station(tower).Split('\n')[0]);
    }

    private static bool CancelRemoval() => false;

    [Fact]
    public void TheTowerRecipeUnlocksWithItsBaseItem()
    {
        World.Research(1951);
        // Unlocking only the base station recipe 2104 unlocks the tower built from it, 11703,
        // after a frame, and leaves 11702 locked.
        GameMain.history.UnlockRecipe(2104);
        World.Frame();
        Assert.True(GameMain.history.RecipeUnlocked(11703));
        Assert.False(GameMain.history.RecipeUnlocked(11702));
    }

    [Fact]
    public void TheWindowMovesItemsBetweenAPlatformAndTheAccount()
    {
        FundCopper(500);
        int tower = BuiltTower();
        World.PickStationItem(tower, 1, 1002);
        World.Click("source-delivery");
        // quantity-input#2 feeds withdraw and #1 feeds deposit. 300 moves from the account to slot
        // 1, then 120 moves back, leaving 180 on the platform and 500 − 300 + 120 = 320.00
        // available.
        World.Type("quantity-input#2", "300");
        World.Click("withdraw");
        Assert.Equal(300, Slot(tower, 1).count);
        Assert.Contains("平台可用 · Alpha I · 行星级交付平台 #1", Screen);
        World.Type("quantity-input#1", "120");
        World.Click("deposit");
        Assert.Equal(180, Slot(tower, 1).count);
        Assert.Contains("可用　　320.00", Screen);
        Assert.Contains("已存入 120 铜矿。", Screen);
    }

    private static int BuiltTower()
    {
        // One frame runs after building, before the entity id is returned for use.
        int entity = World.Build(11702);
        World.Frame();
        return entity;
    }

    /// <summary>
    /// Finds the station through the entity's stationId in factory 0 and returns a reference to the
    /// slot's StationStore, so setting count changes the live slot.
    /// </summary>
    private static ref StationStore Slot(int entity, int slot)
    {
        var factory = GameMain.data.factories[0];
        return ref factory.transport.stationPool[factory.entityPool[entity].stationId].storage[slot];
    }
}
