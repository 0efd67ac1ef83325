// Stand-in for the game the mod plugs into (its types live in the global namespace): data
// holders with the names and parameter names the mod and its Harmony patches bind to, the
// prototype tables, one planet's entities and stations, a player's backpack and sand that really
// hold counts, and the windows the mod borrows. Patched methods are never inlined. Used only to
// build and run here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Game types that the mod reads and patches, kept as plain data holders that really hold counts.
/// The prototype sets search their arrays by ID and give null for an unknown one. Researching a
/// technology unlocks the recipes in its unlockRecipeArray and the items those recipes make, so
/// TechProto.Preload2 must run after LDB.recipes is filled and before UnlockTech, or nothing
/// unlocks. RefreshTranslation reads Localization.translations, so those must be set before it
/// runs. The factory's entity and station pools start at id 1 and double in size when full. The
/// windows carry only the fields the mod touches.
/// </summary>
public enum EItemType { Unknown, Resource, Material, Component, Product, Logistics, Production, Decoration, Turret, Defense, DarkFog, Matrix }
public enum ERecipeType { None, Smelt, Chemical, Refine, Assemble, Particle, Exchange, PhotonStore, Fractionate, Research }
public enum ELogisticStorage { None, Supply, Demand }
public enum ESandSource { Unknown }

public struct IDCNTINC
{
}

public class Proto
{
    public int ID;
    public string Name;
    public string name;
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    public T Select(int id)
    {
        foreach (T proto in dataArray) if (proto != null && proto.ID == id) return proto;
        return null;
    }
    public void Add(T proto) { dataArray = dataArray.Concat(new[] { proto }).ToArray(); }
}

public static class LDB
{
    public static ProtoSet<ItemProto> items;
    public static ProtoSet<RecipeProto> recipes;
    public static ProtoSet<TechProto> techs;
}

public class PrefabDesc
{
    public bool isStation;
    public int stationMaxItemKinds;
    public int stationMaxItemCount;
}

public class ItemProto : Proto
{
    public string Description, description, IconPath;
    public EItemType Type;
    public int StackSize = 1000, GridIndex, BuildIndex, PreTechOverride, HpMax, CatalystType, FuelType;
    public bool CanBuild, isAmmo, isBomb;
    public int[] Upgrades = new int[0], DescFields = new int[0];
    public PrefabDesc prefabDesc;
    public TechProto preTech;
    public RecipeProto maincraft, handcraft;
    public List<RecipeProto> recipes = new List<RecipeProto>(), handcrafts = new List<RecipeProto>(), makes = new List<RecipeProto>();
    public List<IDCNTINC> rawMats = new List<IDCNTINC>();
    public int maincraftProductCount, handcraftProductCount;
    public Sprite iconSprite;

    /// <summary>
    /// The technology that unlocks a recipe making this item becomes preTech.
    /// </summary>
    public void FindPreTech()
    {
        preTech = null;
        if (LDB.techs == null || LDB.recipes == null) return;
        foreach (TechProto tech in LDB.techs.dataArray)
            foreach (int recipeId in tech.UnlockRecipes ?? new int[0])
            {
                RecipeProto recipe = LDB.recipes.Select(recipeId);
                if (recipe != null && recipe.Results != null && recipe.Results.Contains(ID)) { preTech = tech; return; }
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshTranslation()
    {
        name = Localization.Translate(Name);
        description = Localization.Translate(Description);
    }
}

public class RecipeProto : Proto
{
    public string Description, description, IconPath;
    public ERecipeType Type;
    public bool Handcraft, Explicit;
    public int TimeSpend, GridIndex;
    public int[] Items, ItemCounts, Results, ResultCounts;
    public TechProto preTech;

    public void Preload(int _index) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshTranslation()
    {
        name = Localization.Translate(Name);
        description = Localization.Translate(Description);
    }
}

public class TechProto : Proto
{
    public string Desc, description, Conclusion, conclusion, IconPath, IconTag;
    public bool Published, IsLabTech;
    public int Level, MaxLevel;
    public long HashNeeded;
    public int[] Items, ItemPoints, PreTechs, PreTechsImplicit, PreItem, UnlockRecipes = new int[0], UnlockFunctions, AddItems, AddItemCounts, PropertyOverrideItems, PropertyItemCounts;
    public double[] UnlockValues;
    public Vector2 Position;
    public RecipeProto[] unlockRecipeArray = new RecipeProto[0];
    private Sprite _iconSprite;
    public Sprite iconSprite { get { return _iconSprite; } }

    /// <summary>
    /// Loads the icon at IconPath; the art is not here, so it is a blank sprite of that name.
    /// </summary>
    public void Preload() { _iconSprite = new Sprite { name = IconPath }; }
    /// <summary>
    /// Rebuilds the recipes that researching this technology unlocks.
    /// </summary>
    public void Preload2()
    {
        unlockRecipeArray = (UnlockRecipes ?? new int[0]).Select(id => LDB.recipes.Select(id)).Where(recipe => recipe != null).ToArray();
    }

    /// <summary>
    /// The text for the functions this technology unlocks; these have none.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string UnlockFunctionText() { return ""; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshTranslation()
    {
        name = Localization.Translate(Name);
        description = Localization.Translate(Desc);
        conclusion = Localization.Translate(Conclusion);
    }
}

/// <summary>
/// The game's language: its id, and the current text of each key.
/// </summary>
public static class Localization
{
    public const int ChineseLCID = 2052, EnglishLCID = 1033;
    public static bool Loaded;
    public static int CurrentLanguageLCID;
    public static bool isZHCN { get { return CurrentLanguageLCID == ChineseLCID; } }
    public static readonly Dictionary<string, string> translations = new Dictionary<string, string>();
    public static string Translate(string key) { return key != null && translations.TryGetValue(key, out string text) ? text : key; }
}

public class IconMapping
{
    public string tag, name;
}

public class IconMappingSet
{
    public IconMapping[] iconMappings = new IconMapping[0];
}

public class BuiltinConfigs
{
    public IconMappingSet generalIconMapping;
}

public static class Configs
{
    public static BuiltinConfigs builtin;
}

public static class VFInput
{
    /// <summary>
    /// Set while a mod's window takes the player's keys and pointer.
    /// </summary>
    public static bool inputTakenByMod;
    public static bool escapeUsed;
    public static void UseEscape() { escapeUsed = true; }
}

public class GameDesc
{
    public DateTime creationTime;
    public int galaxySeed;
}

public class GameHistoryData
{
    private readonly HashSet<int> _techs = new HashSet<int>(), _recipes = new HashSet<int>(), _items = new HashSet<int>();
    public bool TechUnlocked(int id) { return _techs.Contains(id); }
    public bool RecipeUnlocked(int id) { return _recipes.Contains(id); }
    public bool ItemUnlocked(int id) { return _items.Contains(id); }

    /// <summary>
    /// A recipe unlocks the items it makes.
    /// </summary>
    public void UnlockRecipe(int recipeId)
    {
        _recipes.Add(recipeId);
        RecipeProto recipe = LDB.recipes == null ? null : LDB.recipes.Select(recipeId);
        if (recipe != null && recipe.Results != null) foreach (int item in recipe.Results) _items.Add(item);
    }

    /// <summary>
    /// Research unlocks the recipes its preloaded unlock data names.
    /// </summary>
    public void UnlockTech(int techId)
    {
        _techs.Add(techId);
        TechProto tech = LDB.techs == null ? null : LDB.techs.Select(techId);
        if (tech != null) foreach (RecipeProto recipe in tech.unlockRecipeArray) UnlockRecipe(recipe.ID);
    }
}

public class GameData
{
    public GameDesc gameDesc;
    public GalaxyData galaxy;
    public PlanetFactory[] factories = new PlanetFactory[0];
    public GameHistoryData history = new GameHistoryData();
}

public class GameMain
{
    public static GameMain instance;
    public bool isMenuDemo;
    public static GameData data;
    public static long gameTick;
    public static bool isRunning, isPaused;
    public static Player mainPlayer;
    public static GameHistoryData history { get { return data == null ? null : data.history; } }
}

public class GalaxyData
{
    public PlanetData[] planets = new PlanetData[0];
    public PlanetData PlanetById(int id) { return planets.FirstOrDefault(planet => planet != null && planet.id == id); }
}

public class PlanetData
{
    public int id;
    public string displayName;
    public PlanetFactory factory;
}

public struct EntityData
{
    public int id, protoId, stationId;
    public Vector3 pos;
}

public class PlanetFactory
{
    public int planetId;
    public EntityData[] entityPool = new EntityData[8];
    public int entityCursor = 1;
    public PlanetTransport transport;

    public PlanetFactory(PlanetData planet)
    {
        planetId = planet.id; planet.factory = this;
        transport = new PlanetTransport(this);
    }

    /// <summary>
    /// Places the entity with the components its prefab asks for, a station among them; returns
    /// the new entity id.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddEntityDataWithComponents(EntityData entity)
    {
        int id = entityCursor++;
        if (id >= entityPool.Length) Array.Resize(ref entityPool, entityPool.Length * 2);
        entity.id = id;
        ItemProto item = LDB.items.Select(entity.protoId);
        if (item != null && item.prefabDesc != null && item.prefabDesc.isStation)
            entity.stationId = transport.NewStationComponent(id, item.prefabDesc);
        entityPool[id] = entity;
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntityWithComponents(int id)
    {
        if (id <= 0 || id >= entityCursor || entityPool[id].id != id) return;
        if (entityPool[id].stationId > 0) transport.stationPool[entityPool[id].stationId] = null;
        entityPool[id] = default(EntityData);
    }
}

public struct StationStore
{
    public int itemId, count, inc, max;
    public ELogisticStorage localLogic, remoteLogic;
}

public class StationComponent
{
    public int id, entityId, planetId;
    public StationStore[] storage;
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool = new StationComponent[4];
    public int stationCursor = 1;

    public PlanetTransport(PlanetFactory factory) { this.factory = factory; }

    public int NewStationComponent(int entityId, PrefabDesc desc)
    {
        int id = stationCursor++;
        if (id >= stationPool.Length) Array.Resize(ref stationPool, stationPool.Length * 2);
        stationPool[id] = new StationComponent { id = id, entityId = entityId, planetId = factory.planetId, storage = new StationStore[desc.stationMaxItemKinds] };
        return id;
    }

    /// <summary>
    /// Sets what a slot holds; a slot that changes item hands its items back to the player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStationStorage(int stationId, int storageIdx, int itemId, int itemCountMax, ELogisticStorage localLogic, ELogisticStorage remoteLogic, Player player)
    {
        StationComponent station = stationId > 0 && stationId < stationPool.Length ? stationPool[stationId] : null;
        if (station == null || storageIdx < 0 || storageIdx >= station.storage.Length) return;
        StationStore store = station.storage[storageIdx];
        if (store.itemId != itemId)
        {
            if (store.count > 0 && player != null) player.package.AddItemStacked(store.itemId, store.count, store.inc, out _);
            store = new StationStore { itemId = itemId };
        }
        store.max = itemId > 0 ? itemCountMax : 0;
        store.localLogic = itemId > 0 ? localLogic : ELogisticStorage.None;
        store.remoteLogic = itemId > 0 ? remoteLogic : ELogisticStorage.None;
        station.storage[storageIdx] = store;
    }
}

public class Player
{
    public StorageComponent package = new StorageComponent(60);
    public long sandCount;
    public void SetSandCount(long newSandCount, ESandSource source) { sandCount = newSandCount; }
    public void NotifyPackageAddItem(int itemId, int count, int inc) { }
}

/// <summary>
/// A backpack of stacks; a stack holds up to the item's StackSize.
/// </summary>
public class StorageComponent
{
    public struct Grid
    {
        public int itemId, count, inc;
    }
    public Grid[] grids;

    public StorageComponent(int size) { grids = new Grid[size]; }

    private static int StackSize(int itemId)
    {
        ItemProto item = LDB.items == null ? null : LDB.items.Select(itemId);
        return item != null && item.StackSize > 0 ? item.StackSize : 1000;
    }

    public int GetItemCount(int itemId) { return GetItemCount(itemId, out _); }
    public int GetItemCount(int itemId, out int inc)
    {
        int count = 0; inc = 0;
        foreach (Grid grid in grids) if (grid.itemId == itemId) { count += grid.count; inc += grid.inc; }
        return count;
    }

    public int TakeItem(int itemId, int count, out int inc)
    {
        int taken = 0; inc = 0;
        for (int i = grids.Length - 1; i >= 0 && taken < count; i--)
        {
            if (grids[i].itemId != itemId || grids[i].count <= 0) continue;
            int take = Math.Min(count - taken, grids[i].count);
            int takeInc = (int)((long)grids[i].inc * take / grids[i].count);
            grids[i].count -= take; grids[i].inc -= takeInc; taken += take; inc += takeInc;
            if (grids[i].count == 0) grids[i] = default(Grid);
        }
        return taken;
    }

    /// <summary>
    /// Fills the item's stacks, then empty slots; returns how many were placed.
    /// </summary>
    public int AddItemStacked(int itemId, int count, int inc, out int remainInc)
    {
        int stack = StackSize(itemId), added = 0;
        for (int pass = 0; pass < 2 && added < count; pass++)
            for (int i = 0; i < grids.Length && added < count; i++)
            {
                if (pass == 0 ? grids[i].itemId != itemId : grids[i].itemId != 0) continue;
                int put = Math.Min(count - added, stack - grids[i].count);
                if (put <= 0) continue;
                grids[i].itemId = itemId; grids[i].count += put; added += put;
            }
        int placedInc = count == 0 ? 0 : (int)((long)inc * added / count);
        remainInc = inc - placedInc;
        return added;
    }
}

public class UIButton : MonoBehaviour { }
public class UIInserterWindow : MonoBehaviour { }
public class UIAssemblerWindow : MonoBehaviour { public Text stateText; }
public class UIPerformancePanel : MonoBehaviour { public UIButton cpuActiveButton; }
public class UIStatisticsWindow : MonoBehaviour { public UIPerformancePanel performancePanelUI; }

public class UIGame : MonoBehaviour
{
    public UIInserterWindow inserterWindow;
    public UIAssemblerWindow assemblerWindow;
    public UIStatisticsWindow statWindow;
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
}

public class UIStationWindow : MonoBehaviour
{
    public PlanetFactory factory;
}

/// <summary>
/// One slot row of the station window.
/// </summary>
public class UIStationStorage : MonoBehaviour
{
    public UIStationWindow stationWindow;
    public StationComponent station;
    public int index;
    public Text countValueText, maxValueText;

    /// <summary>
    /// The player picked an item for this slot.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnItemPickerReturn(ItemProto itemProto)
    {
        if (itemProto == null || station == null) return;
        PlanetFactory factory = stationWindow.factory;
        PrefabDesc desc = LDB.items.Select(factory.entityPool[station.entityId].protoId).prefabDesc;
        factory.transport.SetStationStorage(station.id, index, itemProto.ID, desc.stationMaxItemCount, ELogisticStorage.Supply, ELogisticStorage.None, GameMain.mainPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
        if (station == null || index < 0 || index >= station.storage.Length) return;
        countValueText.text = station.storage[index].count.ToString("N0");
        maxValueText.text = station.storage[index].max.ToString("N0");
    }
}

public class UIMessageBox
{
    /// <summary>
    /// Prints the box the player would see.
    /// </summary>
    public static void Show(string title, string message, string btn1, int type)
    {
        // Only writes one console line, where the game opens a dialog for the player. The type
        // argument is not used here.
        Console.WriteLine("[" + title + "] " + message + " [" + btn1 + "]");
    }
}
