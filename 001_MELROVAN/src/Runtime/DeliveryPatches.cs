using System.Numerics;
using MELROVAN.Core;
using HarmonyLib;

namespace MELROVAN.Runtime;

[HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.AddEntityDataWithComponents))]
internal static class DeliveryBuiltPatch
{
    /// <summary>
    /// __result is the new entity id, handed over for registration as a delivery platform.
    /// </summary>
    private static void Postfix(PlanetFactory __instance, int __result)
    {
        DeliveryService.Active?.Register(__instance, __result);
    }
}

[HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.RemoveEntityWithComponents))]
internal static class DeliveryRemovedPatch
{
    /// <summary>
    /// The platform found before removal is carried in __state so the postfix can restore it if the
    /// removal did not go through.
    /// </summary>
    private static void Prefix(PlanetFactory __instance, int id,
        out DeliveryPlatform __state)
    {
        __state = DeliveryService.Active?.Removing(__instance, id);
    }

    private static void Postfix(PlanetFactory __instance,
        DeliveryPlatform __state)
    {
        DeliveryService.Active?.RestoreCancelledRemoval(__instance, __state);
    }
}

[HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.SetStationStorage))]
internal static class DeliveryStationSlotPatch
{
    /// <summary>
    /// Returning false skips the game's slot update; with no active service the original always
    /// runs.
    /// </summary>
    private static bool Prefix(PlanetTransport __instance, int stationId,
        int storageIdx, int itemId, ref int itemCountMax)
    {
        return DeliveryService.Active == null || DeliveryService.Active
            .PrepareStationSlot(__instance, stationId, storageIdx, itemId,
                ref itemCountMax);
    }

    private static void Postfix(PlanetTransport __instance, int stationId,
        int storageIdx)
    {
        // Guards the index before reading from stationPool.
        if (stationId > 0 && stationId < __instance.stationPool.Length)
            DeliveryService.Active?.StationSlotChanged(
                __instance.stationPool[stationId], storageIdx);
    }
}

[HarmonyPatch(typeof(UIStationStorage), "OnItemPickerReturn")]
internal static class DeliveryStationPickerPatch
{
    /// <summary>
    /// Picker choices on a linked station go through the service; other stations keep the default
    /// behaviour.
    /// </summary>
    private static bool Prefix(UIStationStorage __instance, ItemProto itemProto)
    {
        var service = DeliveryService.Active;
        if (service == null || !service.Find(__instance.station,
            out var platform)) return true;
        // An invalid pick or index is swallowed rather than passed to the game.
        if (itemProto == null || __instance.index < 0 ||
            __instance.index >= __instance.station.storage.Length) return false;
        // Picking the item already in the slot changes nothing.
        if (__instance.station.storage[__instance.index].itemId ==
            itemProto.ID) return false;
        var transport = __instance.stationWindow.factory.transport;
        // Requested maximum, which PrepareStationSlot may adjust before it is applied.
        var count = DeliveryBuildings.NativeBuffer;
        if (!service.PrepareStationSlot(transport, __instance.station.id,
            __instance.index, itemProto.ID, ref count)) return false;
        // Local logic is always Supply; remote logic is Supply only for the interstellar platform,
        // otherwise None.
        transport.SetStationStorage(__instance.station.id, __instance.index,
            itemProto.ID, count,
            ELogisticStorage.Supply,
            platform.ProtoId == DeliveryBuildings.Interstellar
                ? ELogisticStorage.Supply : ELogisticStorage.None,
            GameMain.mainPlayer);
        return false;
    }
}

[HarmonyPatch(typeof(UIStationStorage), "_OnUpdate")]
internal static class DeliveryStationDisplayPatch
{
    private static void Postfix(UIStationStorage __instance)
    {
        var service = DeliveryService.Active;
        if (service == null || !service.Find(__instance.station,
            out var platform)) return;
        var index = __instance.index;
        if (index < 0 || index >= __instance.station.storage.Length) return;
        var store = __instance.station.storage[index];
        DeliveryStock stock;
        // BigInteger so the slot count plus reserved stock cannot overflow int.
        var count = new BigInteger(store.count);
        var bound = service.SlotBound(platform, index, store.itemId);
        // Only the first slot holding an item shows the reserve; later duplicates show their own
        // count alone.
        for (var i = 0; i < index; i++)
            if (__instance.station.storage[i].itemId == store.itemId) bound = false;
        if (bound && platform.Reserve.TryGetValue(store.itemId, out stock))
            count += stock.Count;
        __instance.countValueText.text = count.ToString("N0");
        // Uses SlotBound without the duplicate check, so a bound slot shows ∞ and any other shows
        // the duplicate-setting label.
        __instance.maxValueText.text = service.SlotBound(platform, index,
            store.itemId) ? "∞" : TextLocalization.Translate("重复设置");
    }
}
