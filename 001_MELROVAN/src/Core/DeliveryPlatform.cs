/*
 * Describes the delivery platforms and their stored goods. DeliveryBuildings maps the two platform
 * ids to their base items and names. DeliveryStock keeps an item count and its inc points as
 * BigInteger, so stored amounts have no fixed limit. DeliveryPlatform records where a platform
 * stands and keeps one stock per item, created the first time that item is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace MELROVAN.Core;

public static class DeliveryBuildings
{
    public const int Planetary = 11702;
    public const int Interstellar = 11703;
    public const int NativeBuffer = 1_000_000;
    public const int BufferTarget = 250_000;

    public static bool IsTower(int id) => id == Planetary || id == Interstellar;
    public static bool Contains(int id) => IsTower(id);
    /// <summary>
    /// Returns 0 for any id that is not a platform.
    /// </summary>
    public static int BaseItem(int id) => id == Interstellar ? 2104 : id == Planetary ? 2103 : 0;
    /// <summary>
    /// Any id other than Planetary gets the interstellar name.
    /// </summary>
    public static string Name(int id) => id == Planetary ? "行星级交付平台" : "星际交付平台";
    public const int Warper = 1210;
}

public sealed class DeliveryStock
{
    public BigInteger Count;
    public BigInteger Inc;

    public void Add(BigInteger count, BigInteger inc)
    {
        // The inc added may be at most ten times the count added in the same call.
        if (count < 0 || inc < 0 || inc > count * 10) throw new InvalidOperationException("物品数量或增产点数无效。");
        Count += count;
        Inc += inc;
    }
    /// <summary>
    /// Removes up to the requested amount and returns how many were taken. Inc leaves in
    /// proportion, rounded down: with Count 10 and Inc 25, taking 4 gives inc = 25*4/10 = 10.
    /// </summary>
    public int Remove(int requested, out int inc)
    {
        if (requested < 0) throw new InvalidOperationException("数量无效。");
        int removed = (int)BigInteger.Min(Count, requested);
        inc = Count.IsZero ? 0 : (int)(Inc * removed / Count);
        Count -= removed; Inc -= inc;
        return removed;
    }
}

public sealed class DeliveryPlatform
{
    public int PlanetId;
    public int EntityId;
    public int ProtoId;
    public float X, Y, Z;
    public bool Orphaned;
    /// <summary>
    /// A random 32-hex-digit identifier, new for each instance.
    /// </summary>
    public string Token = Guid.NewGuid().ToString("N");
    public readonly Dictionary<int, DeliveryStock> Reserve = new();
    public bool HasReserve => Reserve.Values.Any(stock => stock.Count > 0);
    /// <summary>
    /// Creates an empty stock the first time an item is requested, so callers never get null.
    /// </summary>
    public DeliveryStock Stock(int itemId)
    {
        if (!Reserve.TryGetValue(itemId, out var stock)) Reserve.Add(itemId, stock = new DeliveryStock());
        return stock;
    }
}
