/*
 * Unit tests of TextLocalization, a static translator that turns the plugin's Chinese text into
 * English while English is true. A whole-entry match is tried first, then the longest known
 * phrases inside the text are replaced. English results are cached, and RegisterNativeName adds or
 * overrides names at run time. Every English check runs inside InEnglish so the shared static
 * state always goes back to Chinese.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MELROVAN.Core;
using Xunit;

namespace MELROVAN.Tests;

public class TextLocalizationTests
{
    // TextLocalization is one static state: English is always switched off again.
    private static void InEnglish(Action check)
    {
        TextLocalization.English = true;
        try { check(); } finally { TextLocalization.English = false; }
    }

    private static string T(string source) => TextLocalization.Translate(source);
    /// <summary>
    /// True for any character in the CJK Unified Ideographs block, U+4E00 to U+9FFF. Punctuation
    /// such as 。 lies outside that block.
    /// </summary>
    private static bool HasChinese(string text) => text.Any(c => c >= 0x4E00 && c <= 0x9FFF);

    [Fact]
    public void ChineseModeReturnsTheSourceAndNullGivesEmpty()
    {
        TextLocalization.English = false;
        // In Chinese mode the source passes through unchanged, and null gives an empty string in
        // either mode.
        Assert.Equal("已存入 10 铜矿。", T("已存入 10 铜矿。"));
        Assert.Equal("建筑兑换", T("建筑兑换"));
        Assert.Equal("", T(null));
        InEnglish(() => Assert.Equal("", T(null)));
    }

    [Fact]
    public void WholeEntryComesFirstAndTextWithoutChinesePassesUnchanged()
    {
        InEnglish(() =>
        {
            // "。" has no CJK ideograph, yet its whole entry applies; inside other text it does not.
            Assert.Equal(".", T("。"));
            Assert.Equal("x。", T("x。"));
            // Text with no ideograph is returned as it is, even when it holds · or ×.
            Assert.Equal("Iron Ore +12.50 · 5×", T("Iron Ore +12.50 · 5×"));
        });
    }

    [Fact]
    public void LongestPhraseWins()
    {
        InEnglish(() =>
        {
            Assert.Equal("Deposit", T("存入"));
            // The whole sentence maps to its own wording, not to "Deposit" followed by the rest.
            Assert.Equal("Deposited 10 Copper Ore.", T("存入 10 铜矿。"));
            // These invented names cannot clash with loaded entries and stay registered
            // afterwards. 测长甲乙 takes the longer AB before A can match, while in 测长甲丙 only 测长甲
            // matches and 丙 is left.
            TextLocalization.RegisterNativeName("测长甲", "A");
            TextLocalization.RegisterNativeName("测长甲乙", "AB");
            // Unmatched characters stay as they are.
            Assert.Equal("AB+A丙", T("测长甲乙+测长甲丙"));
        });
    }

    [Fact]
    public void SwitchingLanguageDropsTheCache()
    {
        // Chinese mode bypasses the cache and RegisterNativeName clears it itself, so the cache
        // is looked at directly.
        var cache = (IDictionary)typeof(TextLocalization)
            .GetField("Cache", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        const string line = "已提取 7 铜矿。";
        InEnglish(() =>
        {
            Assert.Equal("Withdrew 7 Copper Ore.", T(line));
            Assert.True(cache.Contains(line));
        });
        // Leaving English empties the cache, and Chinese mode returns the line without refilling
        // it.
        Assert.Empty(cache);
        Assert.Equal(line, T(line));
        // The English result is rebuilt after the cache was dropped.
        InEnglish(() => Assert.Equal("Withdrew 7 Copper Ore.", T(line)));
    }

    [Fact]
    public void RegisterNativeNameAddsOrOverridesAndIgnoresEmptyOrSame()
    {
        InEnglish(() =>
        {
            int count = TextLocalization.EntryCount;
            TextLocalization.RegisterNativeName("测试矿", "Test Ore");
            Assert.Equal(count + 1, TextLocalization.EntryCount);
            Assert.Equal("Deposited 2 Test Ore.", T("已存入 2 测试矿。"));
            // Overriding also drops cached sentences that used the old name.
            TextLocalization.RegisterNativeName("测试矿", "Trial Ore");
            // An override replaces the entry without adding one.
            Assert.Equal("Deposited 2 Trial Ore.", T("已存入 2 测试矿。"));
            // A translation equal to its source, an empty or null source, and an empty or null
            // translation are all ignored. The count stays at count + 1 and 测试矿 keeps Trial Ore.
            TextLocalization.RegisterNativeName("测试砂", "测试砂");
            TextLocalization.RegisterNativeName("测试砂", "");
            TextLocalization.RegisterNativeName("", "Sand");
            TextLocalization.RegisterNativeName(null, "Sand");
            TextLocalization.RegisterNativeName("测试矿", null);
            Assert.Equal(count + 1, TextLocalization.EntryCount);
            Assert.Equal("测试砂", T("测试砂"));
            Assert.Equal("Trial Ore", T("测试矿"));
        });
    }

    [Fact]
    public void RealFileLoadsAndComposedTextComesOutWhole()
    {
        // Load throws on a duplicate source, so a positive count also means there is none.
        Assert.True(TextLocalization.EntryCount > 0);
        InEnglish(() =>
        {
            Assert.Equal("Deposited 10 Copper Ore.", T("已存入 10 铜矿。"));
            Assert.Equal("Research required: Building Exchange (3)", T("需研究：建筑兑换（3）"));
            Assert.Equal("Trading fee reduced to 0.1%\nBuilding exchange fee (both ways) reduced to 8%",
                T(TradeResearch.Find(7802).UnlockText));
            Assert.Equal("Opens the building coin market to tier 3 building trades", T(TradeResearch.Find(7703).UnlockText));
            Assert.Equal("Building Exchange Lv. 3", T(TradeResearch.Find(7703).RegistrationName));
            Assert.Equal("Opened long with 12.50 margin", T("开多12.50保证金"));
            Assert.Equal("Bought 5 items for 330.00 building coins.", T("已兑换 5 件物品，使用 330.00 建筑币。"));
            Assert.Equal("Action failed: Research “Building Exchange (2)” first.", T("操作未完成：请先研究“建筑兑换（2）”。"));
            // An id with no catalog name comes out as "Item" followed by the id.
            Assert.Equal("Item 4321", T(MarketCatalog.Name(4321)));
        });
    }

    [Fact]
    public void CatalogTextsLeaveNoChinese()
    {
        // Collects every catalog text: technology fields, achievements, tower definitions from
        // both assemblies, item and category names, and both delivery building names. Each text
        // must be non-empty and must keep no CJK ideograph in English.
        var texts = new List<string>();
        foreach (TradeTechnology t in TradeResearch.Definitions)
            texts.AddRange(new[] { t.Name, t.Description, t.Conclusion, t.UnlockText, t.RegistrationName });
        foreach (AchievementDefinition a in AchievementCatalog.All) texts.AddRange(new[] { a.Name, a.Description });
        // Both parts carry their own DeliveryRecipes, so each copy is read by reflection.
        foreach (Assembly part in new[] { typeof(TradeResearch).Assembly, typeof(AchievementCatalog).Assembly })
            foreach (object tower in (IEnumerable)part.GetType("MELROVAN.Core.DeliveryRecipes")!.GetField("Definitions")!.GetValue(null)!)
                foreach (string field in new[] { "Name", "Description" })
                    texts.Add((string)tower.GetType().GetField(field)!.GetValue(tower)!);
        // Ids 5201 to 5206, 1099 and 4321 are named in addition to ItemIds; 4321 takes the
        // fallback name.
        foreach (int id in MarketCatalog.ItemIds.Concat(Enumerable.Range(5201, 6)).Concat(new[] { 1099, 4321 }))
            texts.Add(MarketCatalog.Name(id));
        foreach (MarketCategory category in Enum.GetValues(typeof(MarketCategory)))
            texts.Add(MarketCatalog.CategoryName(category));
        texts.Add(DeliveryBuildings.Name(DeliveryBuildings.Planetary));
        texts.Add(DeliveryBuildings.Name(DeliveryBuildings.Interstellar));
        Assert.All(texts, text => Assert.NotEmpty(text));
        InEnglish(() => Assert.DoesNotContain(texts.Select(T), HasChinese));
    }
}
