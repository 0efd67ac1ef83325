/*
 * Adds, through LDBTool callbacks, two delivery towers cloned from existing items, each with an
 * assembler recipe. It also registers the trade technologies and keeps all of their text
 * translated. Register runs after game data is added. FinalizePrototype then handles prototypes
 * during LDBTool's edit pass, preloading owned recipes and refreshing owned items from their base.
 * Translation is applied by Harmony postfixes on RefreshTranslation and again by LateUpdate when
 * the game language changes. Ownership marks restrict every later step to the instances this
 * plugin created.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using MELROVAN.Core;
using HarmonyLib;
using xiaoye97;

namespace MELROVAN.DeliveryBootstrap
{
    [BepInPlugin("dspfx.delivery.prototypes", "MELROVAN Delivery Buildings", "1.0.0")]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", "3.0.3")]
    public sealed class DeliveryBootstrap : BaseUnityPlugin
    {
        private const BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// MemberwiseClone gives a shallow copy, so the copy's reference fields still point at the
        /// source's objects; callers replace the fields they change.
        /// </summary>
        private static T Clone<T>(T source) { return (T)CloneMethod.Invoke(source, null); }
        private Harmony _harmony;
        /// <summary>
        /// int.MinValue matches no language id, so the first eligible LateUpdate always refreshes.
        /// </summary>
        private int _language = int.MinValue;
        /// <summary>
        /// Parallel arrays: Ids[i] is cloned from Bases[i], in the same order as DeliveryRecipes.
        /// </summary>
        private static readonly int[] Ids = { 11702, 11703 };
        private static readonly int[] Bases = { 2103, 2104 };
        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", InstanceNonPublic);
        private bool _registered;

        /// <summary>
        /// Patches are applied before any translation runs. The two LDBTool hooks are detached
        /// again in OnDestroy.
        /// </summary>
        private void Awake()
        {
            _harmony = new Harmony("dspfx.delivery.prototypes.localization");
            _harmony.PatchAll(typeof(DeliveryBootstrap).Assembly);
            LDBTool.PostAddDataAction += Register;
            LDBTool.EditDataAction += FinalizePrototype;
            Logger.LogInfo("Delivery prototypes scheduled; reloadable trading logic remains in scripts/MELROVAN.dll.");
        }

        /// <summary>
        /// Every tower and technology id is checked for conflicts before anything is added. A
        /// failure to load icons is logged, and registration continues.
        /// </summary>
        private void Register()
        {
            foreach (int id in Ids)
                if (LDB.items.Select(id) != null || LDB.recipes.Select(id) != null)
                    throw new InvalidOperationException("MELROVAN delivery prototype ID conflict: " + id);
            foreach (var definition in TradeResearch.Definitions)
                if (LDB.techs.Select(definition.Id) != null)
                    throw new InvalidOperationException("MELROVAN technology ID conflict: " + definition.Id);
            try { TechnologyIcons.Load(); Logger.LogInfo("Loaded 12 custom MELROVAN technology icons."); }
            catch (Exception exception) { Logger.LogError("Custom technology icons unavailable; using native fallback icons: " + exception); }
            TechnologyRegistration.Register();
            // occupancies are read only from the snapshot; every MELROVAN proto below is added after
            var occupied = new System.Collections.Generic.HashSet<int>(
                LDB.recipes.dataArray.Select(recipe => recipe.GridIndex)
                    .Concat(LDB.items.dataArray.Select(item => item.GridIndex)));
            // Each tower gets an item cloned from its base and one assembler recipe that turns
            // InputCount base items into one tower. The item and recipe share the same id and grid
            // position.
            foreach (var definition in DeliveryRecipes.Definitions)
            {
                int itemId = definition.ItemId;
                if (LDB.items.Select(itemId) != null || LDB.recipes.Select(itemId) != null)
                    throw new InvalidOperationException("MELROVAN delivery prototype ID conflict: " + itemId);

                var source = LDB.items.Select(definition.BaseItemId);
                // FindPreTech fills preTech on the base; the recipe, PreTechOverride and the
                // unlock list below all read it.
                source.FindPreTech();
                var item = Clone(source);
                item.ID = itemId;
                item.Name = item.name = definition.Name;
                item.Description = item.description = definition.Description;
                int grid = DeliveryRecipes.AllocateGrid(occupied);
                item.GridIndex = grid;
                item.BuildIndex = 0;
                item.Upgrades = new int[0];
                item.PreTechOverride = source.preTech == null ? 0 : source.preTech.ID;
                // The prefab description is cloned before the storage limit is raised, so the base
                // tower keeps its own limit. The lists below are fresh for the same reason, so the
                // base's recipe lists are not shared.
                item.prefabDesc = Clone(source.prefabDesc);
                item.prefabDesc.stationMaxItemCount = 1000000;

                // assembler-only by policy: maincraft is both the production recipe and the
                // table's only recipe source; product count remains one by construction
                var recipe = new RecipeProto
                {
                    ID = itemId, Name = definition.Name, name = definition.Name, Description = definition.Description,
                    Type = ERecipeType.Assemble, Handcraft = definition.Handcraft, Explicit = false,
                    TimeSpend = definition.TimeSpend, Items = new[] { definition.BaseItemId },
                    ItemCounts = new[] { definition.InputCount }, Results = new[] { itemId },
                    ResultCounts = new[] { 1 }, GridIndex = grid, IconPath = source.IconPath,
                    preTech = source.preTech
                };
                item.maincraft = recipe;
                item.handcraft = null;
                item.recipes = new System.Collections.Generic.List<RecipeProto> { recipe };
                item.handcrafts = new System.Collections.Generic.List<RecipeProto>();
                item.makes = new System.Collections.Generic.List<RecipeProto>();
                item.rawMats = new System.Collections.Generic.List<IDCNTINC>();
                item.maincraftProductCount = 1; item.handcraftProductCount = 0;

                // After LDBTool takes the prototypes, a non-positive grid index is set back to the
                // allocated one. A changed id aborts, because ownership marks and later lookups
                // depend on these ids.
                LDBTool.PostAddProto(item); LDBTool.PostAddProto(recipe);
                if (item.GridIndex <= 0) item.GridIndex = grid;
                if (recipe.GridIndex <= 0) recipe.GridIndex = grid;
                if (item.ID != itemId || recipe.ID != itemId)
                    throw new InvalidOperationException("MELROVAN delivery IDs must remain stable in LDBTool configuration.");
                // Marks these exact instances, so finalization and translation act on them and not
                // on another prototype with the same id.
                PrototypeOwnership.Mark("item", itemId, item);
                PrototypeOwnership.Mark("recipe", itemId, recipe);
                // the base item's technology also unlocks the new recipe
                if (source.preTech != null)
                    source.preTech.UnlockRecipes = source.preTech.UnlockRecipes.Concat(new[] { itemId }).Distinct().ToArray();
            }
            Logger.LogInfo("Registered two assembler-only MELROVAN delivery towers.");
            _registered = true;
        }

        /// <summary>
        /// An owned tower recipe is preloaded with its position in the recipe array and then
        /// translated. An owned tower item copies DescFields and HpMax from its base and takes a
        /// fresh clone of the base prefab description with the raised storage limit. Item 11703,
        /// for example, sits at Ids index 1 and copies from Bases[1], 2104.
        /// </summary>
        private static void FinalizePrototype(Proto proto)
        {
            TechnologyRegistration.Finalize(proto);
            var recipe = proto as RecipeProto;
            if (recipe != null && Ids.Contains(recipe.ID) && PrototypeOwnership.Owns("recipe", recipe.ID, recipe))
            {
                recipe.Preload(Array.IndexOf(LDB.recipes.dataArray, recipe));
                PrototypeTranslation.Apply(recipe);
                return;
            }
            var item = proto as ItemProto;
            if (item == null) return;
            int index = Array.IndexOf(Ids, item.ID);
            if (index < 0 || !PrototypeOwnership.Owns("item", item.ID, item)) return;
            var source = LDB.items.Select(Bases[index]);
            item.DescFields = (int[])source.DescFields.Clone();
            item.HpMax = source.HpMax;
            item.prefabDesc = Clone(source.prefabDesc); item.prefabDesc.stationMaxItemCount = 1000000;
            PrototypeTranslation.Apply(item);
        }

        /// <summary>
        /// Runs every frame but does work only after registration is done, localization is loaded,
        /// and the language id differs from the last one seen.
        /// </summary>
        private void LateUpdate()
        {
            if (!_registered || !Localization.Loaded || _language == Localization.CurrentLanguageLCID) return;
            _language = Localization.CurrentLanguageLCID;
            PrototypeTranslation.RefreshAll();
        }

        /// <summary>
        /// Removes only the patches under this plugin's Harmony id.
        /// </summary>
        private void OnDestroy()
        {
            LDBTool.PostAddDataAction -= Register;
            LDBTool.EditDataAction -= FinalizePrototype;
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
        }
    }

    // Re-resolve all MELROVAN names and descriptions whenever the game localizes that prototype.
    internal static class PrototypeTranslation
    {
        /// <summary>
        /// An owned technology takes its name, description and conclusion from TradeResearch, and
        /// the inline icon mapping tagged fx plus its id gets the same name. Each tower item shares
        /// its id with its recipe, so type and ownership are both checked. Prototypes that are
        /// unknown or owned by others are left unchanged.
        /// </summary>
        internal static void Apply(Proto proto)
        {
            if (proto == null) return;
            var tech = proto as TechProto;
            if (tech != null && PrototypeOwnership.Owns("tech", tech.ID, tech))
            {
                var definition = TradeResearch.Find(tech.ID);
                if (definition == null) return;
                SetLanguage();
                tech.name = TextLocalization.Translate(definition.Name);
                tech.description = TextLocalization.Translate(definition.Description);
                tech.conclusion = TextLocalization.Translate(definition.Conclusion);
                // Statically-tagged texts render the mapping's name; keep it synchronised
                var general = Configs.builtin == null ? null : Configs.builtin.generalIconMapping;
                if (general != null && general.iconMappings != null)
                    foreach (var icon in general.iconMappings)
                        if (icon != null && icon.tag == definition.InlineIconTag) icon.name = tech.name;
                return;
            }
            foreach (var item in DeliveryRecipes.Definitions)
            {
                if (proto.ID != item.ItemId) continue;
                var itemProto = proto as ItemProto;
                if (itemProto != null && PrototypeOwnership.Owns("item", itemProto.ID, itemProto))
                {
                    SetLanguage(); itemProto.name = TextLocalization.Translate(item.Name); itemProto.description = TextLocalization.Translate(item.Description);
                }
                var recipe = proto as RecipeProto;
                if (recipe != null && PrototypeOwnership.Owns("recipe", recipe.ID, recipe))
                {
                    SetLanguage(); recipe.name = TextLocalization.Translate(item.Name); recipe.description = TextLocalization.Translate(item.Description);
                }
            }
        }

        /// <summary>
        /// Re-applies translation to every technology, tower item and recipe, skipping tables that
        /// do not exist yet.
        /// </summary>
        internal static void RefreshAll()
        {
            if (LDB.techs != null)
                foreach (var definition in TradeResearch.Definitions) Apply(LDB.techs.Select(definition.Id));
            if (LDB.items == null || LDB.recipes == null) return;
            foreach (var item in DeliveryRecipes.Definitions)
            {
                Apply(LDB.items.Select(item.ItemId));
                Apply(LDB.recipes.Select(item.ItemId));
            }
        }

        /// <summary>
        /// English exactly when localization is loaded and the language is not Chinese, so before
        /// loading the Chinese text is kept.
        /// </summary>
        private static void SetLanguage() { TextLocalization.English = Localization.Loaded && !Localization.isZHCN; }
    }

    /// <summary>
    /// The postfix runs after the game's own translation, so the plugin's text replaces what the
    /// game looked up.
    /// </summary>
    [HarmonyPatch(typeof(TechProto), "RefreshTranslation")]
    internal static class TechnologyTranslationPatch
    {
        private static void Postfix(TechProto __instance) { PrototypeTranslation.Apply(__instance); }
    }

    [HarmonyPatch(typeof(ItemProto), "RefreshTranslation")]
    internal static class ItemTranslationPatch
    {
        private static void Postfix(ItemProto __instance) { PrototypeTranslation.Apply(__instance); }
    }

    [HarmonyPatch(typeof(RecipeProto), "RefreshTranslation")]
    internal static class RecipeTranslationPatch
    {
        private static void Postfix(RecipeProto __instance) { PrototypeTranslation.Apply(__instance); }
    }

}
