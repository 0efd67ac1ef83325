/*
 * Holds the mod's fixed data and shared logic: two delivery tower definitions with a grid
 * allocator, a table of trade technologies with their fee rates, a reader that turns an unlock
 * callback into a research state, an identity registry kept in AppDomain data, and a
 * Chinese-to-English translator. TradeResearch.Definitions is built once from the fee tables, so
 * unlock texts always match TradingFee and ExchangeFee. TextLocalization loads its embedded table
 * lazily on the first English lookup. It keeps a character trie beside the dictionary so it can
 * replace the longest known phrase inside longer text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MELROVAN.Core
{
    public sealed class DeliveryRecipeDefinition
    {
        public readonly int ItemId;
        public readonly int BaseItemId;
        public readonly string Name;
        public readonly string Description;

        /// <summary>
        /// The first definition (item 11702) consumes four base items per craft, and any other id
        /// consumes five; the assembler recipe uses this as its single ingredient count.
        /// </summary>
        public int InputCount { get { return ItemId == 11702 ? 4 : 5; } }
        /// <summary>
        /// Craft time is a fixed 3600, and hand crafting is off for both towers; the recipe copies
        /// both values.
        /// </summary>
        public int TimeSpend { get { return 3600; } }
        public bool Handcraft { get { return false; } }

        public DeliveryRecipeDefinition(int itemId, int baseItemId, string name, string description)
        {
            ItemId = itemId;
            BaseItemId = baseItemId;
            Name = name;
            Description = description;
        }
    }

    public static class DeliveryRecipes
    {
        /// <summary>
        /// Returns the first free grid index, searching pages 8 down to 1 and slots 1 to 14 within
        /// each page, and records it in occupied so the next call skips it. Example: with 2801 and
        /// 2802 taken, the result is 2803; once 2801 to 2814 are all taken the search moves on to
        /// 2701. If all 112 positions are taken it throws.
        /// </summary>
        public static int AllocateGrid(ISet<int> occupied)
        {
            for (int page = 8; page >= 1; page--)
                for (int slot = 1; slot <= 14; slot++)
                {
                    int grid = 2000 + page * 100 + slot;
                    if (occupied.Add(grid)) return grid;
                }
            throw new InvalidOperationException("制作面板的建筑分页已满，无法放置交付平台配方。");
        }

        /// <summary>
        /// Registration follows this order, so if page 8 is free the first tower gets grid 2801 and
        /// the second gets 2802. BaseItemId is the item each tower is both cloned from and crafted
        /// from.
        /// </summary>
        public static readonly IReadOnlyList<DeliveryRecipeDefinition> Definitions = Array.AsReadOnly(new[]
        {
            new DeliveryRecipeDefinition(11702, 2103, "行星级交付平台",
                "在行星物流塔基础上改造而成的现货交付平台，具备原行星物流塔的全部功能，并拥有深不可测的储存容量以应对大单交割。平台槽位设置物品后即唯一绑定交易系统，可在交易面板中从平台中存入或提取物资，该物品不能再被第二个交付平台选中。"),
            new DeliveryRecipeDefinition(11703, 2104, "星际交付平台",
                "在星际物流塔基础上改造而成的现货交付平台，具备原星际物流塔的全部功能，并拥有深不可测的储存容量以应对大单交割。平台槽位设置物品后即唯一绑定交易系统，可在交易面板中从平台存入或提取物资，该物品不能再被第二个交付平台选中。")
        });
    }


    /// <summary>
    /// Plain data for one research entry, filled by object initializers in TradeResearch.Build.
    /// </summary>
    public sealed class TradeTechnology
    {
        public int Id, Previous, Cost, IconItemId;
        public int Level, ExchangeTier;
        public string Name, Description, Conclusion, UnlockText;
        public int[] Items;
        public bool Upgrade;

        /// <summary>
        /// Tag for inline icon text; Id 7801 gives "fx7801".
        /// </summary>
        public string InlineIconTag { get { return "fx" + Id.ToString(CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Upgrade entries get their level appended, so level 3 of a chain shows its name followed
        /// by " 3 级".
        /// </summary>
        public string RegistrationName { get { return Upgrade ? (Name + " " + Level + " 级") : Name; } }
        /// <summary>
        /// True only for level 1 of an upgrade chain, whose predecessor is the access technology.
        /// </summary>
        public bool ImplicitPrevious { get { return Upgrade && Previous == TradeResearch.AccessTech; } }
        /// <summary>
        /// Cost is widened to long before the multiplication; Cost 4000 gives 144000.
        /// </summary>
        public long HashNeeded { get { return Cost * 36L; } }
        /// <summary>
        /// Holds one value of 100 per required item, so the array always has the same length as
        /// Items.
        /// </summary>
        public int[] ItemPoints { get { return Items.Select(item => 100).ToArray(); } }
    }

    /// <summary>
    /// Snapshot of unlocked research produced by TradeResearch.Read; FeeLevel 0 means no fee
    /// research and selects the highest rates.
    /// </summary>
    public sealed class TradeResearchState
    {
        public bool Access;
        public int FeeLevel;
        /// <summary>
        /// Indexed by tier 1 to 5; slot 0 is never set or read.
        /// </summary>
        public readonly bool[] Exchange = new bool[6];

        public decimal TradingFee { get { return TradeResearch.TradingFee(FeeLevel); } }
        public decimal ExchangeFee { get { return TradeResearch.ExchangeFee(FeeLevel); } }
        /// <summary>
        /// Requires access as well as the tier flag; tiers outside 1 to 5 return false instead of
        /// indexing out of range.
        /// </summary>
        public bool CanExchange(int tier) { return Access && tier >= 1 && tier <= 5 && Exchange[tier]; }
        public void RequireAccess()
        {
            if (!Access) throw new InvalidOperationException("请先研究“交易系统”。");
        }

        /// <summary>
        /// Access is checked first, so a player without it sees the access message rather than the
        /// tier message.
        /// </summary>
        public void RequireExchange(int tier)
        {
            RequireAccess();
            if (!CanExchange(tier)) throw new InvalidOperationException("请先研究“建筑兑换（" + tier + "）”。");
        }
    }

    public static class TradeResearch
    {
        /// <summary>
        /// Root technology id; exchange tier 1 and fee level 1 both depend on it, and Read counts
        /// no fee research without it.
        /// </summary>
        public const int AccessTech = 1951;
        /// <summary>
        /// Indexed by fee level 0 to 6: level 0 charges 0.3%, each level lowers the rate, and level
        /// 6 charges nothing.
        /// </summary>
        private static readonly decimal[] TradingRates =
        {
            0.003m, 0.002m, 0.001m, 0.0005m, 0.0002m, 0.0001m, 0m
        };

        /// <summary>
        /// Exchange rates by fee level; levels 0 and 1 share 10%, and level 6 is free.
        /// </summary>
        private static readonly decimal[] ExchangeRates =
        {
            0.10m, 0.10m, 0.08m, 0.06m, 0.04m, 0.02m, 0m
        };

        /// <summary>
        /// Ids are derived by offset, so tier 2 is 7702 and fee level 3 is 7803; Build and Read
        /// both use these functions.
        /// </summary>
        public static int ExchangeTech(int tier) { return 7700 + tier; }
        public static int FeeTech(int level) { return 7800 + level; }

        /// <summary>
        /// The level is clamped to 0..6 before indexing, so -1 gets the level 0 rate and 9 gets the
        /// level 6 rate of zero.
        /// </summary>
        public static decimal TradingFee(int level)
        {
            return TradingRates[Math.Max(0, Math.Min(6, level))];
        }

        public static decimal ExchangeFee(int level)
        {
            return ExchangeRates[Math.Max(0, Math.Min(6, level))];
        }

        /// <summary>
        /// Each exchange flag is read on its own. Fee levels count up only while access is held and
        /// each consecutive level is unlocked. With levels 1, 2 and 4 unlocked, FeeLevel ends at 2.
        /// </summary>
        public static TradeResearchState Read(Func<int, bool> unlocked)
        {
            var state = new TradeResearchState { Access = unlocked(AccessTech) };
            for (int i = 1; i <= 5; i++) state.Exchange[i] = unlocked(ExchangeTech(i));
            for (int level = 1; level <= 6 && state.Access && unlocked(FeeTech(level)); level++)
                state.FeeLevel = level;
            return state;
        }

        /// <summary>
        /// Built once when the class initializes and shared by every caller; Find searches linearly
        /// and returns null for an unknown id.
        /// </summary>
        public static IReadOnlyList<TradeTechnology> Definitions { get; } = Build();
        public static TradeTechnology Find(int id) { return Definitions.FirstOrDefault(definition => definition.Id == id); }

        private static IReadOnlyList<TradeTechnology> Build()
        {
            var technologies = new List<TradeTechnology>();
            technologies.Add(new TradeTechnology { Id = AccessTech, Name = "交易系统", UnlockText = "开放DSP交易平台",
                Description = "老实拍工厂很枯燥吧？创建DSP交易账户，接入主脑交易平台，FX战士伊卡洛斯！",
                Conclusion = "开放DSP交易平台", Items = new[] { 1001, 1002 }, Cost = 10, IconItemId = 1002 });
            // Research costs for exchange tiers 1 to 5; tier t uses exchange[t - 1].
            int[] exchange = { 200, 400, 1000, 2000, 4000 };
            for (int tier = 1; tier <= 5; tier++)
            {
                // Each tier requires the previous one and tier 1 requires access, which forms a
                // single chain from 7701 to 7705.
                technologies.Add(new TradeTechnology { Id = ExchangeTech(tier), Previous = tier == 1 ? AccessTech : ExchangeTech(tier - 1),
                    Upgrade = true, Level = tier, ExchangeTier = tier,
                    Name = "建筑兑换", Description = "在建筑币市场中自由交易兑换各种建筑，或许也是一种建筑超市。",
                    UnlockText = "开放建筑币市场" + tier + "级建筑交易", Conclusion = "开放建筑币市场" + tier + "级建筑交易",
                    Items = new[] { 6000 + tier }, Cost = exchange[tier - 1], IconItemId = 6000 + tier });
            }
            // Research costs for fee levels 1 to 6.
            int[] grades = { 400, 800, 1200, 1600, 2000, 4000 };
            for (int level = 1; level <= 6; level++)
            {
                // The text is derived from the rate tables. For level 1, 0.002 * 100 = 0.2 and
                // 0.10 * 100 = 10, which format as "0.2%" and "10%".
                string unlock = "交易手续费降低至" + (TradingFee(level) * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%\n" +
                    "建筑兑换双向手续费降低至" + (ExchangeFee(level) * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%";
                // Levels 1 to 5 require items 6001 through 6000 + level, so level 3 needs 6001,
                // 6002 and 6003; level 6 requires only 6006.
                technologies.Add(new TradeTechnology { Id = FeeTech(level), Previous = level == 1 ? AccessTech : FeeTech(level - 1),
                    Upgrade = true, Level = level,
                    Name = "交易效率", UnlockText = unlock, Conclusion = unlock,
                    Description = level == 6 ? "感谢你对主脑作出的贡献，免除交易手续费！" :
                        "为奖励伊卡洛斯上传矩阵提供的算力，降低交易佣金。",
                    Items = level == 6 ? new[] { 6006 } : Enumerable.Range(6001, level).ToArray(),
                    Cost = grades[level - 1], IconItemId = level == 6 ? 6006 : 6000 + level });
            }
            return technologies.AsReadOnly();
        }
    }

    /// <summary>
    /// Records which exact object was registered for a kind and id, keeping it in AppDomain data so
    /// every assembly in the same domain sees the same record. Mark overwrites any earlier object
    /// under the same key. Owns compares by reference, so an equal-looking copy does not count.
    /// </summary>
    public static class PrototypeOwnership
    {
        private static string Key(string kind, int id) { return "MELROVAN.PrototypeOwner.v1." + kind + "." + id; }

        public static void Mark(string kind, int id, object prototype)
        {
            if (prototype == null) throw new ArgumentNullException("prototype");
            AppDomain.CurrentDomain.SetData(Key(kind, id), prototype);
        }

        public static bool Owns(string kind, int id, object prototype)
        {
            return prototype != null && AppDomain.CurrentDomain.GetData(Key(kind, id)) == prototype;
        }
    }

    public static class TextLocalization
    {
        /// <summary>
        /// Entries holds exact source-to-target pairs, and Root is a trie over the same keys that
        /// Add keeps in step with it. Cache memoizes whole-string results.
        /// </summary>
        private static readonly Dictionary<string, string> Entries = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Node Root = new Node();
        private sealed class Node
        {
            internal string Value;
            internal readonly Dictionary<char, Node> Children = new Dictionary<char, Node>();
        }
        private static bool _loaded, _english;
        /// <summary>
        /// Switching language clears memoized results, so a cached translation never outlives the
        /// setting that produced it.
        /// </summary>
        public static bool English { get { return _english; } set { if (value != _english) { _english = value; Cache.Clear(); } } }

        public static string Translate(string source)
        {
            // With English off, nothing is loaded and text comes back as is, with null turned into
            // an empty string.
            if (!_english || string.IsNullOrEmpty(source)) return source ?? "";
            Load();
            string cached;
            // An exact entry wins over any partial substitution.
            if (Entries.TryGetValue(source, out cached) || Cache.TryGetValue(source, out cached)) return cached;
            bool chinese = false;
            // Text with no character in the U+4E00 to U+9FFF range is returned untouched and is
            // not cached.
            foreach (char c in source) if (c >= 0x4E00 && c <= 0x9FFF) { chinese = true; break; }
            if (!chinese) return source;
            var result = new System.Text.StringBuilder(); int index = 0;
            while (index < source.Length)
            {
                // Walks the trie from index and remembers the longest key that ends on a node with
                // a value. With keys "AB" and "ABCD", the text "ABCDX" gets the translation of
                // "ABCD" followed by X. Where no key starts, one character is copied and the scan
                // moves on.
                var node = Root; string match = null; int matchEnd = index;
                for (int k = index; k < source.Length && node.Children.TryGetValue(source[k], out node); k++)
                    if (node.Value != null) { match = node.Value; matchEnd = k + 1; }
                if (match == null) { result.Append(source[index++]); continue; }
                result.Append(match); index = matchEnd;
            }
            // Once the cache holds 512 results it is emptied entirely, which bounds its size
            // without tracking use.
            cached = result.ToString(); if (Cache.Count >= 512) Cache.Clear(); Cache[source] = cached; return cached;
        }

        public static int EntryCount { get { Load(); return Entries.Count; } }

        /// <summary>
        /// Empty or identity pairs are ignored. An existing key is overwritten both in Entries and
        /// at its trie node, which Add already built; a new key goes through Add. The cache is
        /// cleared because earlier results may contain the old text.
        /// </summary>
        public static void RegisterNativeName(string source, string translation)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(translation) || source == translation) return;
            Load();
            if (Entries.ContainsKey(source)) { Entries[source] = translation; var node = Root; foreach (char c in source) node = node.Children[c]; node.Value = translation; }
            else Add(source, translation);
            Cache.Clear();
        }

        /// <summary>
        /// Reads the embedded table once. Blank lines and lines starting with # are skipped, and a
        /// line with no tab or an empty key throws. Only the first tab splits a line, so the target
        /// may contain further tabs. _loaded is set only after the whole stream has been read.
        /// </summary>
        private static void Load()
        {
            if (_loaded) return;
            using (var stream = typeof(TextLocalization).Assembly.GetManifestResourceStream("MELROVAN.Localization.en-US.tsv"))
            {
                if (stream == null) throw new InvalidOperationException("English localization resource is missing.");
                using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0 || line[0] == '#') continue;
                        int tab = line.IndexOf('\t');
                        if (tab < 1) throw new System.IO.InvalidDataException("Invalid localization entry.");
                        Add(Decode(line.Substring(0, tab)), Decode(line.Substring(tab + 1)));
                    }
                }
            }
            _loaded = true;
        }

        /// <summary>
        /// A repeated source key throws from Entries.Add; otherwise the trie path is created one
        /// character at a time and the target is stored at its end.
        /// </summary>
        private static void Add(string source, string target)
        {
            Entries.Add(source, target); var node = Root;
            foreach (char c in source) { Node child; if (!node.Children.TryGetValue(c, out child)) node.Children[c] = child = new Node(); node = child; }
            node.Value = target;
        }

        /// <summary>
        /// Undoes backslash escapes: \n, \r, \t and \\ become their characters, any other pair
        /// keeps both characters, and a trailing lone backslash is kept. Example: a\tb becomes a,
        /// tab, b.
        /// </summary>
        private static string Decode(string text)
        {
            var result = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length) { result.Append(c); continue; }
                char escaped = text[++i];
                if (escaped == 'n') result.Append('\n');
                else if (escaped == 'r') result.Append('\r');
                else if (escaped == 't') result.Append('\t');
                else if (escaped == '\\') result.Append('\\');
                else { result.Append('\\'); result.Append(escaped); }
            }
            return result.ToString();
        }
    }
}
