/*
 * Tests MarketBook, which holds one MarginMarket per catalogue item plus any extra resource that
 * was enabled, and by default runs only the coin market. SetResourceEnabled enforces which markets
 * may be switched and when, and re-anchors quotes on enabling. Export and Import cover the current
 * layout, versions 1 and 3, and legacy single-market saves, refusing bad versions, counts and
 * entries. BookSave writes the book layout by hand so each rule can be broken on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELROVAN.Core;
using Xunit;
using static MELROVAN.Tests.Core.SpotMarketTests;

namespace MELROVAN.Tests.Core;

public class MarketBookTests
{
    private const int Coin = MarketCatalog.BuildingCoin;

    [Fact]
    public void SetResourceEnabledFollowsTheSelectionRules()
    {
        var book = new MarketBook();
        // A new book runs only the coin market.
        Assert.Equal(new[] { Coin }, Ids(book.RunningMarkets));
        // The coin market can't be disabled, 2001 can't be enabled, and a negative tick is
        // refused.
        Assert.Throws<InvalidOperationException>(() => book.SetResourceEnabled(Coin, false, 0));
        Assert.Throws<InvalidOperationException>(() => book.SetResourceEnabled(2001, true, 0)); // a building
        Assert.Throws<InvalidOperationException>(() => book.SetResourceEnabled(1002, true, -1));

        Assert.True(book.SetResourceEnabled(1002, true, 600));
        // The call returns true only when the state changes.
        Assert.False(book.SetResourceEnabled(1002, true, 600));
        var copper = book.Get(1002);
        // Enabling anchors the quotes at the given tick, so history holds a single point at 600.
        Assert.Equal(600, copper.History.Single().GameTick); // the clock resumes at the current tick

        // A resource outside the catalogue adds one market to the book.
        Assert.True(book.SetResourceEnabled(1099, true, 600)); // a resource outside the catalog
        Assert.Equal(MarketCatalog.ItemIds.Count + 1, book.Markets.Count);
        Assert.Equal(new[] { Coin, 1002, 1099 }, Ids(book.RunningMarkets));

        copper.Deposit(100);
        copper.Open(PositionSide.Long, 10m, 2);
        // A market with an open position cannot be disabled.
        Assert.Throws<InvalidOperationException>(() => book.SetResourceEnabled(1002, false, 700));
        copper.Close();
        Assert.True(book.SetResourceEnabled(1002, false, 700));
        Assert.False(book.IsEnabled(1002));
        Assert.DoesNotContain(copper, book.RunningMarkets);

        // Enabling again re-anchors the quotes without simulating the paused time.
        decimal mid = copper.MidPrice;
        int points = copper.History.Count;
        Assert.True(book.SetResourceEnabled(1002, true, 60000));
        Assert.Equal(mid, copper.MidPrice);
        // Exactly one new point is added at tick 60000 with the mid unchanged.
        Assert.Equal(points + 1, copper.History.Count);
        Assert.Equal(60000, copper.History[^1].GameTick);
    }

    [Fact]
    public void FeeChangeReachesTheSnapshotsOfDisabledMarkets()
    {
        var book = new MarketBook();
        // Returns true on change and false when the rate is already set.
        Assert.True(book.SetTradingFeeRate(0.001m));
        Assert.False(book.SetTradingFeeRate(0.001m));
        var copy = MarketBook.Import(Reader(Save(book.Export)));
        // Disabled markets get the new rate as well, as the round trip shows.
        Assert.All(copy.Markets, market => Assert.Equal(0.001m, market.FeeRate));
    }

    [Fact]
    public void ExportImportRoundTripsVersionFour()
    {
        var book = new MarketBook();
        book.SetResourceEnabled(1002, true, 0);
        book.SetResourceEnabled(1099, true, 0);
        book.SetResourceEnabled(6001, true, 0);
        // 6001 is disabled again, so the save holds a disabled market as well as enabled ones.
        book.SetResourceEnabled(6001, false, 130);
        book.Get(1002).Deposit(50);
        book.Get(1002).Open(PositionSide.Short, 10m, 3);
        // The first acknowledgement returns true; the copy's later one returns false.
        Assert.True(book.AcknowledgeIntroduction());

        byte[] bytes = Save(book.Export);
        var copy = MarketBook.Import(Reader(bytes));
        // Re-export gives identical bytes, so enable flags and the introduction flag round-trip.
        Assert.Equal(bytes, Save(copy.Export));
        Assert.Equal(Ids(book.Markets), Ids(copy.Markets));
        Assert.Equal(new[] { 1002, 1099, Coin }, Ids(copy.RunningMarkets).Order());
        Assert.NotNull(copy.Get(1002).Position);
        Assert.True(copy.IntroductionSeen);
        Assert.False(copy.AcknowledgeIntroduction());
    }

    [Fact]
    public void ImportReadsVersionOneAndThreeLayouts()
    {
        var copper = new MarginMarket(1002);
        copper.Deposit(40);
        // A version 1 save with 3 markets becomes a book with every catalogue market, all running,
        // keeping the saved balance.
        var v1 = MarketBook.Import(Reader(BookSave(1, 3, new[] { copper, new MarginMarket(1115), new MarginMarket(6001) })));
        Assert.Equal(Ids(v1.Markets), Ids(v1.RunningMarkets));
        Assert.Equal(MarketCatalog.ItemIds, Ids(v1.Markets));
        Assert.Equal(40m, v1.Get(1002).State.Balance);

        // A version 3 save carries enable bytes but no introduction flag, so IntroductionSeen is
        // false.
        var v3 = MarketBook.Import(Reader(BookSave(3, 9, Catalog(), disabled: 1115)));
        Assert.False(v3.IsEnabled(1115));
        Assert.True(v3.IsEnabled(6006));
        Assert.False(v3.IntroductionSeen);
    }

    [Theory]
    [InlineData(4, 8)]
    [InlineData(4, 257)]
    [InlineData(2, 10)]
    [InlineData(1, 9)]
    [InlineData(5, 9)]
    public void ImportRefusesBadVersionOrCount(int version, int count)
    {
        // Every row pairs a version with a market count that Import refuses.
        Assert.Throws<InvalidDataException>(() => MarketBook.Import(Reader(BookSave(version, count, Array.Empty<MarginMarket>()))));
    }

    [Fact]
    public void ImportRefusesBadEntries()
    {
        var markets = Catalog().ToList();
        // This version 1 save holds 6002 where 6001 is accepted.
        Refused(BookSave(1, 3, new[] { new MarginMarket(1002), new MarginMarket(1115), new MarginMarket(6002) }));
        // The ninth entry repeats the first market.
        Refused(BookSave(4, 9, markets.Take(8).Append(markets[0])));
        Refused(BookSave(4, 9, markets.Take(8).Append(new MarginMarket(1099)))); // 99000001 missing
        // Marking the coin market disabled is refused.
        Refused(BookSave(4, 9, markets, disabled: Coin));
        var open = markets[0];
        open.Deposit(10);
        open.Open(PositionSide.Long, 1m, 1);
        // A disabled market that holds an open position is refused.
        Refused(BookSave(4, 9, markets, disabled: 1002));
        Refused(BookSave(4, 9, markets)[..^1]); // no introduction flag
    }

    [Fact]
    public void LegacySingleMarketSavesImportIntoAFullyEnabledBook()
    {
        // A lone default MarginMarket export becomes a full book, all enabled, with its balance on
        // 1002.
        var margin = new MarginMarket();
        margin.Deposit(70);
        var book = MarketBook.Import(Reader(Save(margin.Export)));
        Assert.Equal(MarketCatalog.ItemIds, Ids(book.RunningMarkets));
        Assert.Equal(70m, book.Get(1002).State.Balance);

        var spot = new SpotMarket();
        spot.Deposit(30);
        // A lone SpotMarket export is migrated into 1002 and flagged as such.
        var migrated = MarketBook.Import(Reader(Save(spot.Export)));
        Assert.Equal(30m, migrated.Get(1002).State.Balance);
        Assert.True(migrated.Get(1002).State.MigratedFromSpot);

        // A lone export for 1115 is refused.
        Assert.Throws<InvalidDataException>(() => MarketBook.Import(Reader(Save(new MarginMarket(1115).Export))));
    }

    private static void Refused(byte[] bytes) => Assert.Throws<InvalidDataException>(() => MarketBook.Import(Reader(bytes)));

    private static int[] Ids(IEnumerable<MarginMarket> markets) => markets.Select(m => m.State.ItemId).ToArray();

    private static IEnumerable<MarginMarket> Catalog() => MarketCatalog.ItemIds.Select(id => new MarginMarket(id)).ToArray();

    // From version 3 each market has an enable byte; version 4 ends with the introduction flag.
    private static byte[] BookSave(int version, int count, IEnumerable<MarginMarket> markets, int disabled = 0) => Save(w =>
    {
        // The count is written as given, apart from the markets actually written, so mismatches
        // can be built.
        w.Write(0x4658424B); w.Write(version); w.Write(count);
        foreach (var market in markets)
        {
            market.Export(w);
            // The enable byte is true unless the id matches disabled.
            if (version >= 3) w.Write(market.State.ItemId != disabled);
        }
        // The introduction flag is written as false.
        if (version >= 4) w.Write(false);
    });
}
