namespace MELROVAN.Core;

/// <summary>
/// The values 0 to 5 follow the window's category labels; the resource categories come first.
/// </summary>
public enum MarketCategory
{
    RawMaterials,
    Materials,
    Weapons,
    Consumables,
    Matrices,
    BuildingCurrency
}
