// Stands in for the game and its plugin loader: a small world built with the game stand-in, both
// plugins loaded as the loader loads them, the game's data load through LDBTool, frames, and the
// player's keys, clicks and typing. Program.cs reads its commands; the tests use it too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using crecheng.DSPModSave;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using xiaoye97;

namespace MELROVAN.Example;

public static class World
{
    public const int PlanetId = 101;
    private static readonly List<GameObject> Plugins = new();
    private static long _nextCreation = new DateTime(2026, 1, 1).Ticks;
    private static bool _started;
    private static Transform _windows;

    /// <summary>
    /// The seeded items: id, Chinese name, English name, type, stack size, buildable.
    /// </summary>
    private static readonly (int Id, string Name, string English, EItemType Type, bool Build)[] Items =
    {
        (1001, "铁矿", "Iron Ore", EItemType.Resource, false), (1002, "铜矿", "Copper Ore", EItemType.Resource, false),
        (1003, "硅石", "Silicon Ore", EItemType.Resource, false), (1099, "沙土", "Soil Pile", EItemType.Resource, false),
        (1101, "铁块", "Iron Ingot", EItemType.Material, false), (1115, "塑料", "Plastic", EItemType.Component, false),
        (1210, "空间翘曲器", "Space Warper", EItemType.Product, false),
        (2001, "传送带", "Conveyor Belt", EItemType.Logistics, true), (2101, "小型储物仓", "Storage Mk.I", EItemType.Logistics, true),
        (2103, "行星内物流运输站", "Planetary Logistics Station", EItemType.Logistics, true),
        (2104, "星际物流运输站", "Interstellar Logistics Station", EItemType.Logistics, true),
        (6001, "电磁矩阵", "Electromagnetic Matrix", EItemType.Matrix, false), (6002, "能量矩阵", "Energy Matrix", EItemType.Matrix, false),
        (6003, "结构矩阵", "Structure Matrix", EItemType.Matrix, false), (6004, "信息矩阵", "Information Matrix", EItemType.Matrix, false),
        (6005, "引力矩阵", "Gravity Matrix", EItemType.Matrix, false), (6006, "宇宙矩阵", "Universe Matrix", EItemType.Matrix, false),
    };

    private static readonly (int Id, string Name, string English, int[] Items, int[] Pre, int[] Recipes, float X, float Y)[] Techs =
    {
        (1604, "行星物流系统", "Planetary Logistics", new[] { 6001, 6002 }, new int[0], new[] { 2103 }, 13f, -7f),
        (1605, "星际物流系统", "Interstellar Logistics", new[] { 6001, 6002, 6003 }, new[] { 1604 }, new[] { 2104 }, 17f, -7f),
        (1826, "战场分析基站", "Battlefield Analysis Base", new[] { 6001 }, new int[0], new int[0], 45f, -15f),
        (2101, "机甲核心", "Mecha Core", new[] { 6001 }, new int[0], new int[0], 9f, 3f),
    };

    public static Transform Windows => _windows;

    /// <summary>
    /// Once per process: the game's data and UI, both plugins loaded, then the data load.
    /// </summary>
    public static void Start()
    {
        if (_started) return;
        _started = true;
        LDB.items = new ProtoSet<ItemProto>(); LDB.recipes = new ProtoSet<RecipeProto>(); LDB.techs = new ProtoSet<TechProto>();
        foreach (var seed in Items)
        {
            bool station = seed.Id == 2103 || seed.Id == 2104;
            LDB.items.Add(new ItemProto
            {
                ID = seed.Id, Name = seed.Name, Description = seed.Name, Type = seed.Type, CanBuild = seed.Build,
                StackSize = seed.Build ? 50 : 1000, IconPath = "Icons/" + seed.Id, iconSprite = new Sprite { name = "icon-" + seed.Id },
                HpMax = 100, DescFields = new[] { 1, 2 },
                prefabDesc = station ? new PrefabDesc { isStation = true, stationMaxItemKinds = seed.Id == 2103 ? 4 : 5, stationMaxItemCount = seed.Id == 2103 ? 5000 : 10000 } : new PrefabDesc()
            });
            if (seed.Build) LDB.recipes.Add(new RecipeProto
            {
                ID = seed.Id, Name = seed.Name, Type = ERecipeType.Assemble, Items = new[] { 1101 }, ItemCounts = new[] { 1 },
                Results = new[] { seed.Id }, ResultCounts = new[] { 1 }, GridIndex = 2801 + seed.Id % 100, TimeSpend = 60
            });
        }
        foreach (var seed in Techs)
            LDB.techs.Add(new TechProto
            {
                ID = seed.Id, Name = seed.Name, Desc = seed.Name, Conclusion = seed.Name, Items = seed.Items, PreTechs = seed.Pre,
                PreTechsImplicit = new int[0], UnlockRecipes = seed.Recipes, Position = new Vector2(seed.X, seed.Y), IconPath = "Icons/Tech/" + seed.Id
            });
        foreach (var tech in LDB.techs.dataArray) { tech.Preload(); tech.Preload2(); }
        SetLanguage(false);
        Configs.builtin = new BuiltinConfigs { generalIconMapping = new IconMappingSet
        {
            iconMappings = MELROVAN.Core.TradeResearch.Definitions.Select(tech => new IconMapping { tag = tech.InlineIconTag, name = tech.Name }).ToArray()
        } };
        BuildUi();
        NewGame(0);
        // The loader: every plugin type gets a GameObject, the bootstrap before what depends on it.
        foreach (var assembly in new[] { typeof(MELROVAN.DeliveryBootstrap.DeliveryBootstrap).Assembly, typeof(MELROVAN.Runtime.TradingPlugin).Assembly })
            foreach (var type in assembly.GetTypes().Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract))
                Plugins.Add(new GameObject(type.Name, type));
        // The game's data load, as LDBTool hooks it.
        LDBTool.PostAddDataAction?.Invoke();
        foreach (var proto in LDB.items.dataArray.Cast<Proto>().Concat(LDB.recipes.dataArray).Concat(LDB.techs.dataArray).ToArray())
            LDBTool.EditDataAction?.Invoke(proto);
        // The first game is a new one, without side data.
        SideSave.IntoOtherSave();
        Frame();
    }

    private static void BuildUi()
    {
        var root = new GameObject("UIRoot", typeof(UIRoot));
        var canvas = new GameObject("Overlay Canvas", typeof(RectTransform), typeof(Canvas));
        var canvasRect = (RectTransform)canvas.transform;
        canvasRect.sizeDelta = new Vector2(1920f, 1080f);
        canvas.transform.SetParent(root.transform, false);
        var windows = new GameObject("Windows", typeof(RectTransform));
        var windowsRect = (RectTransform)windows.transform;
        windowsRect.SetParent(canvas.transform, false);
        windowsRect.anchorMin = Vector2.zero; windowsRect.anchorMax = Vector2.one; windowsRect.sizeDelta = Vector2.zero;
        _windows = windows.transform;
        var game = new GameObject("Game UI", typeof(UIGame)).GetComponent<UIGame>();
        game.transform.SetParent(root.transform, false);
        game.inserterWindow = Child<UIInserterWindow>("Inserter Window", windows.transform);
        Child<Image>("panel-bg", game.inserterWindow.transform);
        Child<Image>("shadow", game.inserterWindow.transform);
        game.inserterWindow.gameObject.SetActive(false);
        game.assemblerWindow = Child<UIAssemblerWindow>("Assembler Window", game.transform);
        game.assemblerWindow.stateText = Child<Text>("state-text", game.assemblerWindow.transform);
        game.assemblerWindow.stateText.font = new Font { name = "game-font" };
        game.statWindow = Child<UIStatisticsWindow>("Statistics Window", game.transform);
        game.statWindow.performancePanelUI = Child<UIPerformancePanel>("performance", game.statWindow.transform);
        game.statWindow.performancePanelUI.cpuActiveButton = Child<UIButton>("cpu-active", game.statWindow.performancePanelUI.transform);
        game.statWindow.performancePanelUI.cpuActiveButton.gameObject.AddComponent<Image>();
        game.gameObject.SetActive(false);
        root.GetComponent<UIRoot>().uiGame = game;
        UIRoot.instance = root.GetComponent<UIRoot>();
    }

    private static T Child<T>(string name, Transform parent) where T : Component
    {
        var child = new GameObject(name, typeof(RectTransform), typeof(T));
        child.transform.SetParent(parent, false);
        return child.GetComponent<T>();
    }

    /// <summary>
    /// A fresh world: galaxy, one planet with its factory, a player with a backpack and sand.
    /// </summary>
    public static void NewGame(long tick, long creationTicks = 0, int seed = 1234)
    {
        var planet = new PlanetData { id = PlanetId, displayName = "Alpha I" };
        var factory = new PlanetFactory(planet);
        GameMain.data = new GameData
        {
            gameDesc = new GameDesc { creationTime = new DateTime(creationTicks > 0 ? creationTicks : _nextCreation += TimeSpan.TicksPerDay), galaxySeed = seed },
            galaxy = new GalaxyData { planets = new[] { planet } }, factories = new[] { factory }
        };
        GameMain.instance = new GameMain();
        GameMain.mainPlayer = new Player();
        GameMain.gameTick = tick;
        GameMain.isRunning = true;
        GameMain.isPaused = false;
    }

    /// <summary>
    /// One frame: the game tick moves on unless paused, then every plugin's Update and
    /// LateUpdate; keys are down for this frame only.
    /// </summary>
    public static void Frame()
    {
        Time.frameCount++;
        Time.unscaledTime += 1f / 60f;
        if (GameMain.isRunning && !GameMain.isPaused) GameMain.gameTick++;
        foreach (var plugin in Plugins.ToArray()) plugin.GetComponent<BaseUnityPlugin>().SendMessage("Update");
        foreach (var plugin in Plugins.ToArray()) plugin.GetComponent<BaseUnityPlugin>().SendMessage("LateUpdate");
        Input.keysDown.Clear();
        VFInput.escapeUsed = false;
    }

    public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

    public static void Key(KeyCode key) { Input.keysDown.Add(key); Frame(); }

    /// <summary>
    /// The active controls under the UI root in hierarchy order; NAME matches a GameObject's
    /// name or the end of its path, and NAME#N picks the Nth of several.
    /// </summary>
    public static T Find<T>(string name) where T : Component
    {
        int pick = 1, hash = name.LastIndexOf('#');
        if (hash > 0 && int.TryParse(name.Substring(hash + 1), out pick)) name = name.Substring(0, hash);
        var found = _windows.gameObject.GetComponentsInChildren<T>(false)
            .Where(control => control.gameObject.name == name || Path(control.transform).EndsWith("/" + name)).ToArray();
        return pick >= 1 && pick <= found.Length ? found[pick - 1] : throw new InvalidOperationException("no active " + typeof(T).Name + " named " + name);
    }

    private static string Path(Transform transform) =>
        transform == _windows || transform.parent == null ? "" : Path(transform.parent) + "/" + transform.gameObject.name;

    /// <summary>
    /// A left click on the button, as the engine sends it; then the frame goes on.
    /// </summary>
    public static string Click(string name)
    {
        var button = Find<Button>(name);
        if (!button.interactable) return name + " is disabled";
        button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        Frame();
        return "clicked " + name;
    }

    /// <summary>
    /// Typing into a field: it takes focus, gets the text, and the edit ends.
    /// </summary>
    public static string Type(string name, string text)
    {
        var input = Find<InputField>(name);
        input.ActivateInputField();
        input.text = text;
        input.DeactivateInputField(false);
        Frame();
        return name + " = " + input.text;
    }

    public static string Slide(string name, float value)
    {
        var slider = Find<Slider>(name);
        if (!slider.interactable) return name + " is disabled";
        slider.value = value;
        Frame();
        return name + " = " + slider.value;
    }

    /// <summary>
    /// Every active text and control under the UI root, indented as the hierarchy; a name that
    /// stands on several controls gets #N.
    /// </summary>
    public static string Screen()
    {
        var output = new StringBuilder();
        var counts = new Dictionary<string, int>();
        Print(_windows, 0, output, counts);
        return output.ToString().TrimEnd();
    }

    private static void Print(Transform transform, int depth, StringBuilder output, Dictionary<string, int> counts)
    {
        var gameObject = transform.gameObject;
        if (!gameObject.activeSelf) return;
        string line = null, name = gameObject.name;
        Component control = gameObject.GetComponent<Button>() as Component ?? gameObject.GetComponent<InputField>() as Component ?? gameObject.GetComponent<Slider>();
        if (control != null)
        {
            counts[name] = counts.TryGetValue(name, out int seen) ? seen + 1 : 1;
            string label = name + (counts[name] > 1 ? "#" + counts[name] : "");
            if (control is Button button)
                line = "[" + label + "] " + OneLine(string.Join(" ", button.GetComponentsInChildren<Text>(false).Select(text => text.text).Where(text => text.Length > 0)))
                    + (button.interactable ? "" : " (disabled)");
            else if (control is InputField input) line = "<" + label + ": " + input.text + ">";
            else { var slider = (Slider)control; line = "{" + label + ": " + slider.value + (slider.interactable ? "" : " (disabled)") + "}"; }
        }
        else if (gameObject.GetComponent<Text>() is Text text && text.text.Length > 0 && text.enabled) line = OneLine(text.text);
        if (line != null) output.Append(' ', depth * 2).AppendLine(line);
        if (control is Button || control is InputField) return;
        for (int i = 0; i < transform.childCount; i++) Print(transform.GetChild(i), line == null ? depth : depth + 1, output, counts);
    }

    private static string OneLine(string text) => (text ?? "").Replace("\n", " / ");

    public static void Research(int techId) => GameMain.history.UnlockTech(techId);

    public static int Give(int itemId, int count) => GameMain.mainPlayer.package.AddItemStacked(itemId, count, 0, out _);

    public static void Sand(long count) => GameMain.mainPlayer.SetSandCount(GameMain.mainPlayer.sandCount + count, ESandSource.Unknown);

    /// <summary>
    /// A tower of that prototype built on the planet, with its station; returns the entity id.
    /// </summary>
    public static int Build(int protoId)
    {
        var factory = GameMain.data.factories[0];
        return factory.AddEntityDataWithComponents(new EntityData { protoId = protoId, pos = new Vector3(factory.entityCursor * 10f, 0f, 200f) });
    }

    public static void Destroy(int entityId) => GameMain.data.factories[0].RemoveEntityWithComponents(entityId);

    /// <summary>
    /// The station window's slot rows for that entity, each updated as the game draws it.
    /// </summary>
    public static UIStationStorage[] StationWindow(int entityId)
    {
        var factory = GameMain.data.factories[0];
        var station = factory.transport.stationPool[factory.entityPool[entityId].stationId]
            ?? throw new InvalidOperationException("entity " + entityId + " has no station");
        var window = new GameObject("Station Window", typeof(UIStationWindow)).GetComponent<UIStationWindow>();
        window.factory = factory;
        return station.storage.Select((_, index) =>
        {
            var row = new GameObject("storage-" + index, typeof(UIStationStorage)).GetComponent<UIStationStorage>();
            row.stationWindow = window; row.station = station; row.index = index;
            row.countValueText = new GameObject("count", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            row.maxValueText = new GameObject("max", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            row._OnUpdate();
            return row;
        }).ToArray();
    }

    public static string Station(int entityId) => string.Join("\n", StationWindow(entityId).Select(row =>
        "slot " + row.index + ": " + (row.station.storage[row.index].itemId == 0 ? "-" : LDB.items.Select(row.station.storage[row.index].itemId).name)
        + "  count " + row.countValueText.text + "  max " + row.maxValueText.text));

    /// <summary>
    /// The player picks an item for a slot in the station window.
    /// </summary>
    public static void PickStationItem(int entityId, int slot, int itemId) =>
        StationWindow(entityId)[slot].OnItemPickerReturn(LDB.items.Select(itemId));

    /// <summary>
    /// The game's language switch: its values, then every prototype's names localized again.
    /// </summary>
    public static void SetLanguage(bool english)
    {
        Localization.Loaded = true;
        Localization.CurrentLanguageLCID = english ? Localization.EnglishLCID : Localization.ChineseLCID;
        Localization.translations.Clear();
        if (english)
        {
            foreach (var seed in Items) Localization.translations[seed.Name] = seed.English;
            foreach (var seed in Techs) Localization.translations[seed.Name] = seed.English;
        }
        foreach (var item in LDB.items.dataArray) item.RefreshTranslation();
        foreach (var recipe in LDB.recipes.dataArray) recipe.RefreshTranslation();
        foreach (var tech in LDB.techs.dataArray) tech.RefreshTranslation();
    }

    public static IModCanSave SideSave => (IModCanSave)Plugins.Last().GetComponent<BaseUnityPlugin>();

    /// <summary>
    /// The world's identity and tick, then the side data the save mod writes beside the save.
    /// </summary>
    public static void Save(string file)
    {
        using var side = new MemoryStream();
        using (var writer = new BinaryWriter(side, Encoding.UTF8, true)) SideSave.Export(writer);
        using var output = new BinaryWriter(File.Create(file));
        output.Write(GameMain.data.gameDesc.creationTime.Ticks); output.Write(GameMain.data.gameDesc.galaxySeed); output.Write(GameMain.gameTick);
        output.Write(side.ToArray());
    }

    public static void Load(string file)
    {
        using var input = new BinaryReader(File.OpenRead(file));
        long creation = input.ReadInt64(); int seed = input.ReadInt32(); long tick = input.ReadInt64();
        LoadGame(creation, seed, tick, input.ReadBytes((int)(input.BaseStream.Length - input.BaseStream.Position)));
    }

    /// <summary>
    /// A fresh world with that identity and tick, then the side data handed to the plugin.
    /// </summary>
    public static void LoadGame(long creationTicks, int seed, long tick, byte[] side)
    {
        NewGame(tick, creationTicks, seed);
        using var reader = new BinaryReader(new MemoryStream(side));
        SideSave.Import(reader);
    }

    /// <summary>
    /// A new game has no side data.
    /// </summary>
    public static void New()
    {
        NewGame(0);
        SideSave.IntoOtherSave();
    }

    /// <summary>
    /// The scripts loader's reload: the trading plugin's GameObject goes and a new one comes.
    /// </summary>
    public static void Reload()
    {
        var old = Plugins.Last();
        var type = old.GetComponent<BaseUnityPlugin>().GetType();
        Plugins.Remove(old);
        UnityEngine.Object.Destroy(old);
        Plugins.Add(new GameObject(type.Name, type));
    }
}
