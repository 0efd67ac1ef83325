/*
 * Builds once and caches the id-sorted list of items offered as markets, from a scan of item
 * prototypes plus ids 6001 to 6006 when present.
 */
using System.Collections.Generic;
using MELROVAN.Core;

namespace MELROVAN.Runtime {
    // A single, cached taxonomy projection; rebuilding it on every panel refresh
    // repeats a full prototype scan without improving correctness.
    internal static class ResourceMarketCatalog {
        static readonly List<MarketOption> Options = new List<MarketOption>();

        /// <summary>
        /// Clearing makes the next GetOptions call rescan and read item names again.
        /// </summary>
        internal static void InvalidateLanguage() => Options.Clear();

        internal static IReadOnlyList<MarketOption> GetOptions() {
            // When LDB.items is not loaded, the empty list is returned uncached, so a later call
            // retries.
            if (Options.Count != 0 || LDB.items == null) return Options;
            foreach (var item in LDB.items.dataArray) {
                // Keeps only catalog resources or Dark Fog drops with a positive stack size;
                // building-exchange items are dropped below.
                if (item == null || (!MarketCatalog.IsResource(item.ID) && !MarketCatalog.IsDarkFogDrop(item.ID)) || item.StackSize <= 0) continue;
                if (!MarketCatalog.IsDarkFogDrop(item.ID) && (item.Type < EItemType.Resource || item.Type > EItemType.Product)) continue;
                if (BuildingExchangeRules.IsEligible(item.ID, item.CanBuild)) continue;
                bool catalyst = item.CatalystType > 0 ||
                    (item.Type == EItemType.Product && item.FuelType > 0) ||
                    item.ID == 1210 || item.ID == 1503 || item.ID == 1501;
                var category = MarketCatalog.ClassifyResource(item.ID,
                    item.Type == EItemType.Resource, item.isAmmo || item.isBomb, catalyst);
                // Names and categories are registered as a side effect of the scan, so this
                // happens only on a rebuild.
                if (MarketCatalog.IsResource(item.ID)) MarketCatalog.RegisterResourceName(item.ID, item.name, category);
                Options.Add(new MarketOption {
                    ItemId = item.ID, Name = item.name, Icon = item.iconSprite
                });
            }
            for (int id = 6001; id <= 6006; id++) {
                var proto = LDB.items.Select(id);
                if (proto != null) Options.Add(new MarketOption {
                    ItemId = id, Name = proto.name, Icon = proto.iconSprite
                });
            }
            // Sorted by item id, so the order does not depend on prototype order.
            Options.Sort((a, b) => a.ItemId.CompareTo(b.ItemId));
            return Options;
        }
        internal static void RequireResource(int id) {
            // Linear search; this also runs the scan if the list is empty.
            foreach (var option in GetOptions()) if (option.ItemId == id) return;
            throw new System.InvalidOperationException("该品种不在可选市场中。");
        }
    }
}
