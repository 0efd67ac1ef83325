using System;
using System.Collections.Generic;
using System.Linq;
using MELROVAN.Core;

namespace MELROVAN.Runtime;

internal static class BuildingExchangeCatalog
{
    private static readonly List<ExchangeOffer> Offers = new List<ExchangeOffer>();

    /// <summary>
    /// Clears the cached offers so names are rebuilt in the new language on the next GetOffers
    /// call.
    /// </summary>
    internal static void InvalidateLanguage()
    {
        Offers.Clear();
    }

    internal static IReadOnlyList<ExchangeOffer> GetOffers()
    {
        // Lazily built cache; while item data is not yet loaded the empty list is returned and the
        // build is tried again on the next call.
        if (Offers.Count > 0 || LDB.items == null) return Offers;
        var tiers = new TechnologyTier(id =>
        {
            var tech = LDB.techs.Select(id);
            return tech == null ? null : new TechnologyRequirements
            {
                Items = tech.Items,
                Prerequisites = (tech.PreTechs ?? new int[0])
                    .Concat(tech.PreTechsImplicit ?? new int[0]).ToArray()
            };
        });
        foreach (var item in LDB.items.dataArray)
        {
            // Delivery buildings and items with no building value never become offers.
            if (item == null || DeliveryBuildings.Contains(item.ID) ||
                !BuildingExchangeRules.IsEligible(item.ID, item.CanBuild) ||
                !BuildingValues.TryGet(item.ID, out var buildingValue)) continue;
            // Fills preTech on demand so the tier can be resolved from it.
            if (item.preTech == null) item.FindPreTech();
            // Item 2902 is fixed at tier 4; other items take the tier of their prerequisite tech,
            // or PreTechOverride when none is found.
            Offers.Add(new ExchangeOffer
            {
                ItemId = item.ID,
                Name = item.name,
                Icon = item.iconSprite,
                UnitValue = buildingValue,
                Tier = item.ID == 2902
                    ? 4
                    : tiers.Resolve(item.preTech == null
                        ? item.PreTechOverride : item.preTech.ID)
            });
        }
        // Sorted by item id so the order does not depend on the data array.
        Offers.Sort((a, b) => a.ItemId.CompareTo(b.ItemId));
        return Offers;
    }

    internal static ExchangeOffer Find(int itemId)
    {
        foreach (var offer in GetOffers()) if (offer.ItemId == itemId) return offer;
        // Any id without an offer throws rather than returning null.
        throw new InvalidOperationException("该物品不能兑换建筑币。");
    }
}
