/*
 * Tests delivery bookkeeping and exchange arithmetic. DeliveryState binds items to numbered slots
 * on platforms: an ordinary item may hold one slot across all live platforms, while Warper may
 * fill many. Orphaned platforms count as absent for lookups and take no new items, and Release
 * clears one platform's bindings. Export and Import round-trip platforms with BigInteger reserves
 * and refuse damaged records. DeliveryStock moves inc in proportion to the count removed, and
 * DeliveryTransfers moves items between an IDeliveryInventory and a MarginMarket balance.
 * ExchangeTests covers the purchase maximum and building exchange rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using MELROVAN.Core;
using Xunit;
using static MELROVAN.Tests.Core.SpotMarketTests;

namespace MELROVAN.Tests.Core;

public class DeliveryStateTests
{
    private const int Warper = DeliveryBuildings.Warper;

    /// <summary>
    /// ProtoId defaults to DeliveryBuildings.Planetary, so most platforms in these tests are of
    /// that kind.
    /// </summary>
    private static DeliveryPlatform Platform(int planet, int entity, int proto = DeliveryBuildings.Planetary)
        => new DeliveryPlatform { PlanetId = planet, EntityId = entity, ProtoId = proto };

    [Fact]
    public void AnItemTakesOneSlotAcrossAllPlatforms()
    {
        var state = new DeliveryState();
        var first = Platform(1, 5);
        var second = Platform(1, 9, DeliveryBuildings.Interstellar);
        state.Assign(first, 0, 1002);

        // 1002 already sits in slot 0 of first, so no other slot on any platform may take it.
        Assert.False(state.CanAssign(second, 0, 1002));
        Assert.False(state.CanAssign(first, 1, 1002));
        // Reassigning an item to the slot that already holds it is allowed.
        Assert.True(state.CanAssign(first, 0, 1002));
        // Assign throws wherever CanAssign would answer false.
        Assert.Throws<InvalidOperationException>(() => state.Assign(second, 0, 1002));
        Assert.Same(first, state.FindBinding(1002)!.Platform);

        // Reassigning the slot frees the old item.
        state.Assign(first, 0, 1003);
        Assert.Null(state.FindBinding(1002));
        Assert.True(state.CanAssign(second, 0, 1002));

        // Slot 32, item 12000, proto 2103 and a null platform are all refused without throwing.
        Assert.False(state.CanAssign(first, 32, 1002));
        Assert.False(state.CanAssign(first, 0, 12000));
        Assert.False(state.CanAssign(Platform(1, 7, 2103), 0, 1002));
        Assert.False(state.CanAssign(null!, 0, 1002));
    }

    [Fact]
    public void WarpersFillManySlotsAndTheLowestLivePlatformIsFound()
    {
        var state = new DeliveryState();
        var low = Platform(1, 5);
        var high = Platform(1, 9);
        // Warper may take several slots at once across platforms.
        state.Assign(high, 3, Warper);
        state.Assign(low, 5, Warper);
        state.Assign(low, 2, Warper);
        Assert.True(state.CanAssign(high, 4, Warper));

        // Despite assignment order, the lookup returns the lower entity and, within it, its lowest
        // slot (2 rather than 5).
        var found = state.FindBinding(Warper)!;
        Assert.Same(low, found.Platform);
        Assert.Equal(2, found.Slot);

        // Orphaning a platform hides its bindings, so the search falls through to the next live
        // one.
        low.Orphaned = true;
        Assert.Same(high, state.FindBinding(Warper)!.Platform);
        high.Orphaned = true;
        Assert.Null(state.FindBinding(Warper));
    }

    [Fact]
    public void OrphanedPlatformBindingsAreTreatedAsAbsent()
    {
        var state = new DeliveryState();
        var gone = Platform(1, 5);
        var live = Platform(2, 5);
        state.Assign(gone, 0, 1002);
        state.Assign(gone, 1, 1003);
        gone.Orphaned = true;

        // An orphan's binding no longer reserves 1002, so a live platform may take it.
        Assert.Null(state.FindBinding(1002));
        Assert.True(state.CanAssign(live, 0, 1002));
        Assert.False(state.CanAssign(gone, 1, 1003)); // an orphaned platform takes no new items

        // The item moves to the live platform; releasing the orphan clears its own bindings only.
        state.Assign(live, 0, 1002);
        // Release removes only gone's bindings; live's binding of 1002 stays.
        state.Release(gone);
        Assert.Same(live, state.FindBinding(1002)!.Platform);
        // Clearing the orphan flag shows that 1003 was really removed, not just hidden.
        gone.Orphaned = false;
        Assert.Null(state.FindBinding(1003));
    }

    [Fact]
    public void ReleaseClearsOnlyThatPlatform()
    {
        var state = new DeliveryState();
        var first = Platform(1, 5);
        var second = Platform(1, 6);
        state.Assign(first, 0, 1002);
        state.Assign(first, 1, Warper);
        state.Assign(second, 0, 1003);

        // Release clears ordinary and Warper bindings alike on that platform.
        state.Release(first);
        Assert.Null(state.FindBinding(1002));
        Assert.Null(state.FindBinding(Warper));
        Assert.Same(second, state.FindBinding(1003)!.Platform);
        Assert.True(state.CanAssign(second, 1, 1002));
    }

    [Fact]
    public void ExportImportRoundTripsPlatformsAndReserves()
    {
        var state = new DeliveryState();
        var live = Platform(1, 5, DeliveryBuildings.Interstellar);
        live.X = 1.5f; live.Y = -2f; live.Z = 3.25f;
        // A count of 10^30 is beyond the range of long, checking that reserves survive as
        // BigInteger.
        live.Stock(1002).Add(BigInteger.Pow(10, 30), 7);
        live.Stock(1001).Add(4, 40);
        var orphan = Platform(1, 5); // an orphaned record may share the entity of a live one
        orphan.Orphaned = true;
        state.Platforms.Add(live);
        state.Platforms.Add(orphan);

        byte[] bytes = Save(state.Export);
        var copy = DeliveryState.Import(Reader(bytes));
        Assert.Equal(bytes, Save(copy.Export));
        // Tokens and platform order come back unchanged.
        Assert.Equal(new[] { live.Token, orphan.Token }, copy.Platforms.Select(p => p.Token));
        Assert.Equal(BigInteger.Pow(10, 30), copy.Platforms[0].Reserve[1002].Count);
        Assert.True(copy.Platforms[1].Orphaned);
    }

    [Fact]
    public void ImportRefusesBadSaves()
    {
        // Each damage breaks one rule: duplicate token, token with its first six characters
        // replaced, token one character short, a live platform sharing entity 5 on planet 1, proto
        // 2104, planet 0, a NaN coordinate, an inc of 31 on a count of 3, a negative count, and
        // item 12000.
        Action<DeliveryState>[] damages =
        {
            s => s.Platforms[1].Token = s.Platforms[0].Token,
            s => s.Platforms[0].Token = "ABCDEF" + s.Platforms[0].Token[6..],
            s => s.Platforms[0].Token = s.Platforms[0].Token[1..],
            s => s.Platforms[1].EntityId = 5,
            s => s.Platforms[0].ProtoId = 2104,
            s => s.Platforms[0].PlanetId = 0,
            s => s.Platforms[0].X = float.NaN,
            s => s.Platforms[0].Reserve[1002] = new DeliveryStock { Count = 3, Inc = 31 },
            s => s.Platforms[0].Reserve[1002] = new DeliveryStock { Count = -1 },
            s => s.Platforms[0].Reserve[12000] = new DeliveryStock(),
        };
        foreach (var damage in damages)
        {
            var state = new DeliveryState();
            state.Platforms.Add(Platform(1, 5));
            state.Platforms.Add(Platform(1, 6));
            // Importing before damage shows the base state is valid, so each later failure comes
            // from the damage alone.
            DeliveryState.Import(Reader(Save(state.Export)));
            damage(state);
            Assert.Throws<InvalidDataException>(() => DeliveryState.Import(Reader(Save(state.Export))));
        }

        byte[] bytes = Save(new DeliveryState().Export);
        // Changing the first byte of an empty state's export must be refused.
        bytes[0] = 1;
        Assert.Throws<InvalidDataException>(() => DeliveryState.Import(Reader(bytes)));
    }

    [Fact]
    public void StockRemovesIncInProportion()
    {
        var stock = new DeliveryStock();
        stock.Add(10, 25);
        // 4 of 10 items carry 4 × 25 / 10 = 10 inc, leaving 6 items with 15 inc.
        Assert.Equal(4, stock.Remove(4, out int inc));
        Assert.Equal(10, inc);
        Assert.Equal((new BigInteger(6), new BigInteger(15)), (stock.Count, stock.Inc));
        // Asking for 100 removes only the 6 held, with all 15 remaining inc.
        Assert.Equal(6, stock.Remove(100, out inc));
        Assert.Equal(15, inc);
        // An empty stock returns zero items and zero inc.
        Assert.Equal(0, stock.Remove(1, out inc));
        Assert.Equal(0, inc);

        // On the empty stock, 1 item with 11 inc is refused, as are negative counts.
        Assert.Throws<InvalidOperationException>(() => stock.Add(1, 11));
        Assert.Throws<InvalidOperationException>(() => stock.Add(-1, 0));
        Assert.Throws<InvalidOperationException>(() => stock.Remove(-1, out _));
    }

    [Fact]
    public void DepositMovesUnsprayedItemsIntoTheAccount()
    {
        var market = new MarginMarket(1002);
        var inventory = new Inventory();
        inventory.Stock.Add(10, 0);

        // Deposit takes 4 items out and credits 4 to both Balance and TotalDeposited, one unit per
        // item.
        Assert.Equal(4, DeliveryTransfers.Deposit(market, inventory, 4));
        Assert.Equal(6, inventory.Stock.Count);
        Assert.Equal((4m, 4L), (market.State.Balance, market.State.TotalDeposited));

        // Asking for more than the 6 held, or for zero, is refused.
        Assert.Throws<InvalidOperationException>(() => DeliveryTransfers.Deposit(market, inventory, 7));
        Assert.Throws<InvalidOperationException>(() => DeliveryTransfers.Deposit(market, inventory, 0));
        // One item with inc 2 makes the stock carry inc, so a deposit is refused and nothing
        // moves.
        inventory.Stock.Add(1, 2);
        Assert.Throws<InvalidOperationException>(() => DeliveryTransfers.Deposit(market, inventory, 1));
        Assert.Equal(7, inventory.Stock.Count);
        Assert.Equal(4m, market.State.Balance);

        var coin = new MarginMarket(MarketCatalog.BuildingCoin);
        // The coin market refuses item deposits.
        Assert.Throws<InvalidOperationException>(() => DeliveryTransfers.Deposit(coin, new Inventory(), 1));
    }

    [Fact]
    public void WithdrawDebitsOnlyWhatThePlatformTook()
    {
        var market = new MarginMarket(1002);
        market.Deposit(10);
        var inventory = new Inventory { Capacity = 3 };

        // The inventory accepts only 3 of the 5 asked for, and only those 3 are debited.
        Assert.Equal(3, DeliveryTransfers.Withdraw(market, inventory, 5));
        Assert.Equal(3, inventory.Stock.Count);
        Assert.Equal((7m, 3L), (market.State.Balance, market.State.TotalWithdrawn));

        // 8 is more than the balance of 7.
        Assert.Throws<InvalidOperationException>(() => DeliveryTransfers.Withdraw(market, inventory, 8));
        inventory.Capacity = 0; // no slot for the item
        // The refused withdrawal leaves the balance unchanged.
        Assert.Throws<InvalidOperationException>(() => DeliveryTransfers.Withdraw(market, inventory, 1));
        Assert.Equal(7m, market.State.Balance);

        var coin = new MarginMarket(MarketCatalog.BuildingCoin);
        coin.Deposit(5);
        // The coin market refuses withdrawals even when funded.
        Assert.Throws<InvalidOperationException>(() => DeliveryTransfers.Withdraw(coin, new Inventory(), 1));
    }

    /// <summary>
    /// Test inventory: one stock for every item id, with Add capped by Capacity and returning the
    /// count taken.
    /// </summary>
    private sealed class Inventory : IDeliveryInventory
    {
        public readonly DeliveryStock Stock = new DeliveryStock();
        public int Capacity = int.MaxValue;

        public DeliveryStock Read(int itemId) => Stock;

        public int Remove(int itemId, int count, out int inc) => Stock.Remove(count, out inc);

        public int Add(int itemId, int count, int inc)
        {
            int added = Math.Min(count, Capacity);
            Stock.Add(added, inc);
            return added;
        }
    }
}

public class ExchangeTests
{
    [Fact]
    public void MaximumFitsCostPlusRoundedFeeIntoTheBalance()
    {
        // At price 3 with a 10% fee, 303 units cost 909 + 90.9 = 999.9; 304 would cost 912 + 91.2
        // = 1003.2.
        Assert.Equal(303, ExchangeAmounts.Maximum(1000m, 3, 0.1m, 0));
        // 3 units would cost 3 + 0.000001 after the fee rounds up, which is over 3.0000003.
        Assert.Equal(2, ExchangeAmounts.Maximum(3.0000003m, 1, 0.0000001m, 0));
        // With a zero balance the result is 5, the value of the fourth argument.
        Assert.Equal(5, ExchangeAmounts.Maximum(0m, 7, 0.1m, 5));
        // The count is capped at int.MaxValue however large the balance.
        Assert.Equal(int.MaxValue, ExchangeAmounts.Maximum(1e20m, 1, 0m, 0));
        // A zero price and a fee rate of 1 are refused.
        Assert.Throws<InvalidOperationException>(() => ExchangeAmounts.Maximum(10m, 0, 0.1m, 0));
        Assert.Throws<InvalidOperationException>(() => ExchangeAmounts.Maximum(10m, 1, 1m, 0));
    }

    [Fact]
    public void ExchangeRulesPriceAndGateBuildings()
    {
        // Fee(7) is 10% of 7 by default; with a tiny rate the fee rounds up to one millionth.
        Assert.Equal(0.7m, BuildingExchangeRules.Fee(7));
        Assert.Equal(0.000001m, BuildingExchangeRules.Fee(1, 0.0000001m));
        // Zero amounts and a rate of 1 are refused.
        Assert.Throws<InvalidOperationException>(() => BuildingExchangeRules.Fee(0));
        Assert.Throws<InvalidOperationException>(() => BuildingExchangeRules.Fee(5, 1m));

        // 2001 is eligible only when the flag is true, while 5112 is eligible either way.
        Assert.True(BuildingExchangeRules.IsEligible(2001, true));
        Assert.False(BuildingExchangeRules.IsEligible(2001, false));
        Assert.True(BuildingExchangeRules.IsEligible(5112, false));

        Assert.Equal(7, BuildingExchangeRules.UnitValue(2001));
        // 1002 has no unit value and is refused.
        Assert.Throws<InvalidOperationException>(() => BuildingExchangeRules.UnitValue(1002));
        Assert.Equal(2409L * 3, BuildingExchangeRules.Cost(2409, 3));
        // Cost multiplies value by count with checked arithmetic, so overflow throws.
        Assert.Throws<OverflowException>(() => BuildingExchangeRules.Cost(long.MaxValue / 2, 3));
    }
}
