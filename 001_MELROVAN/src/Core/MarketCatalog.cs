/*
 * Catalog of tradable items: fixed ids, id-range rules, and names and categories registered at run
 * time. ItemIds lists the fixed set. Contains and IsSelectable decide what may be traded. Category
 * and Name check hard-coded ids first, then registrations, then range or default fallbacks.
 */
using System;
using System.Collections.Generic;

namespace MELROVAN.Core {
  // 玩家可交易的账户物品目录；建筑币是兑换媒介、item 1099「沙土」是玩家可交易物。
  public static class MarketCatalog {
    public const int Copper = 1002;
    public const int Plastic = 1115;
    public const int Matrix = 6001;
    public const int BuildingCoin = 99000001;
    /// <summary>
    /// The matrices 6002 to 6006 are listed by value because only 6001 has a named constant.
    /// </summary>
    private static readonly int[] Items = { Copper, Plastic, Matrix, 6002, 6003, 6004, 6005, 6006, BuildingCoin };
    /// <summary>
    /// Read-only view of Items, in the order declared there.
    /// </summary>
    public static IReadOnlyList<int> ItemIds { get; } = Array.AsReadOnly(Items);
    /// <summary>
    /// Filled only by RegisterResourceName; a registered name takes precedence over the built-in
    /// names in Name.
    /// </summary>
    private static readonly Dictionary<int, string> ResourceNames = new Dictionary<int, string>();
    private static readonly Dictionary<int, MarketCategory> ResourceCategories = new Dictionary<int, MarketCategory>();
    // 黑雾掉落物：item 5201 至 5206。
    public static bool IsDarkFogDrop(int id) { return id >= 5201 && id <= 5206; }
    /// <summary>
    /// Resources are ids 1000 to 1999 plus the dark fog drops.
    /// </summary>
    public static bool IsResource(int id) { return (id >= 1000 && id < 2000) || IsDarkFogDrop(id); }
    /// <summary>
    /// Adds matrices 6001 to 6006; the building coin is not selectable, though Contains accepts it.
    /// </summary>
    public static bool IsSelectable(int id) { return IsResource(id) || (id >= Matrix && id <= 6006); }
    public static bool IsSelectableCategory(MarketCategory category) { return IsResourceCategory(category) || category == MarketCategory.Matrices; }

    // 先按固定的资源 ID 规则分类，其余按物品属性分类。
    public static MarketCategory ClassifyResource(int id, bool rawMaterial, bool weapon, bool consumable) {
      if(id == 1099) return MarketCategory.Consumables; // 沙土归为消耗品
      if(IsDarkFogDrop(id)) return MarketCategory.Materials;
      // These ids are classified before the caller's attribute flags are considered.
      if(id == 1000 || id == 1116 || id == 1117 || id == 1120 || id == 1121) return MarketCategory.RawMaterials;
      if(id >= 1141 && id <= 1143) return MarketCategory.Consumables;
      return ClassifyResource(rawMaterial, weapon, consumable);
    }
    public static bool Contains(int id) {
      return IsSelectable(id) || id == BuildingCoin;
    }
    /// <summary>
    /// Relies on the enum declaring RawMaterials through Consumables as one contiguous range.
    /// </summary>
    public static bool IsResourceCategory(MarketCategory category) { return category >= MarketCategory.RawMaterials && category <= MarketCategory.Consumables; }
    public static MarketCategory ClassifyResource(bool rawMaterial, bool weapon, bool consumable) {
      // Weapon takes precedence over raw material, which takes precedence over consumable.
      if(weapon) return MarketCategory.Weapons;
      if(rawMaterial) return MarketCategory.RawMaterials;
      return consumable ? MarketCategory.Consumables : MarketCategory.Materials;
    }
    public static void RegisterResourceName(int id, string name, MarketCategory category = MarketCategory.Materials) {
      if(!IsResource(id) || !IsResourceCategory(category)) throw new ArgumentException("资源分类无效。");
      // An empty name leaves any earlier name in place, but the category is always recorded.
      if(!string.IsNullOrEmpty(name)) ResourceNames[id] = name; ResourceCategories[id] = category;
    }
    /// <summary>
    /// Hard-coded ids override registrations, which override ranges: an unregistered 1050 is
    /// RawMaterials and 1650 is Weapons.
    /// </summary>
    public static MarketCategory Category(int id) {
      if(id == BuildingCoin) return MarketCategory.BuildingCurrency;
      if(id >= Matrix && id <= 6006) return MarketCategory.Matrices;
      if(IsDarkFogDrop(id)) return MarketCategory.Materials;
      if(id == 1099) return MarketCategory.Consumables;
      if(id == 1000 || id == 1116 || id == 1117 || id == 1120 || id == 1121) return MarketCategory.RawMaterials;
      if(id >= 1141 && id <= 1143) return MarketCategory.Consumables;
      MarketCategory registered; if(ResourceCategories.TryGetValue(id, out registered)) return registered;
      if(id >= 1000 && id < 1100) return MarketCategory.RawMaterials;
      if(id >= 1600 && id < 1700) return MarketCategory.Weapons;
      if((id >= 1800 && id < 1900) || (id >= 1141 && id <= 1143) || id == 1210 || id == 1501 || id == 1503) return MarketCategory.Consumables;
      return MarketCategory.Materials;
    }
    /// <summary>
    /// Any other value, including BuildingCurrency, gets the building-coin label.
    /// </summary>
    public static string CategoryName(MarketCategory category) { switch(category) { case MarketCategory.RawMaterials: return "原料"; case MarketCategory.Materials: return "材料"; case MarketCategory.Weapons: return "武器"; case MarketCategory.Consumables: return "消耗品"; case MarketCategory.Matrices: return "矩阵"; default: return "建筑币"; } }
    /// <summary>
    /// Unknown ids fall back to "物品 " followed by the id.
    /// </summary>
    public static string Name(int id) { string registered; if(ResourceNames.TryGetValue(id, out registered)) return registered; switch(id) {
      case Copper: return "铜矿";
      case Plastic: return "塑料";
      case Matrix: return "电磁矩阵";
      case 6002: return "能量矩阵";
      case 6003: return "结构矩阵";
      case 6004: return "信息矩阵";
      case 6005: return "引力矩阵";
      case 6006: return "宇宙矩阵";
      case 5201: return "黑雾矩阵";
      case 5202: return "硅基神经元";
      case 5203: return "物质重组器";
      case 5204: return "负熵奇点";
      case 5205: return "核心素";
      case 5206: return "能量碎片";
      case 1099: return "沙土";
      case BuildingCoin: return "建筑币";
      default: return ResourceNames.TryGetValue(id, out registered) ? registered : "物品 " + id;
    } }
  }
}
