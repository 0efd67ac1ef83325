/*
 * Builds the crafting recipes for the two delivery platforms and finds a free slot on the crafting
 * panel for each. Each recipe definition records the platform id and its base item. The planetary
 * recipe takes 4 inputs and the interstellar one 5, both with a time cost of 3600 and no hand
 * crafting.
 */
using System;

namespace MELROVAN.Core;

public sealed class DeliveryRecipeDefinition
{
    public readonly int ItemId;
    public readonly int BaseItemId;
    public readonly string Name;
    public readonly string Description;
    public int InputCount => ItemId == DeliveryBuildings.Planetary ? 4 : 5;
    public int TimeSpend => 3600;
    public bool Handcraft => false;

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
    public static readonly System.Collections.Generic.IReadOnlyList<DeliveryRecipeDefinition> Definitions = System.Array.AsReadOnly(new[]
    {
        new DeliveryRecipeDefinition(DeliveryBuildings.Planetary, 2103, "行星级交付平台",
            "在行星物流塔基础上改造而成的现货交付平台，具备原行星物流塔的全部功能，并拥有深不可测的储存容量以应对大单交割。平台槽位设置物品后即唯一绑定交易系统，可在交易面板中从平台中存入或提取物资，该物品不能再被第二个交付平台选中。"),
        new DeliveryRecipeDefinition(DeliveryBuildings.Interstellar, 2104, "星际交付平台",
            "在星际物流塔基础上改造而成的现货交付平台，具备原星际物流塔的全部功能，并拥有深不可测的储存容量以应对大单交割。平台槽位设置物品后即唯一绑定交易系统，可在交易面板中从平台存入或提取物资，该物品不能再被第二个交付平台选中。"),
    });

    /// <summary>
    /// Scans pages 8 down to 1 and spots 1 to 14, as 2000 + page*100 + spot, so 2801 is the first
    /// candidate. ISet.Add both tests and claims the slot. The method throws when all 112 slots are
    /// taken.
    /// </summary>
    public static int AllocateGrid(System.Collections.Generic.ISet<int> occupied)
    {
        for (int page = 8; page >= 1; page--)
        for (int spot = 1; spot <= 14; spot++)
        {
            int grid = 2000 + page * 100 + spot;
            if (occupied.Add(grid)) return grid;
        }
        throw new InvalidOperationException("制作面板的建筑分页已满，无法放置交付平台配方。");
    }
}
