/*
 * Holds the prefab picked for each shop slot, keyed by the slot's instance id, and lets Harmony
 * prefixes on SpawnerBase and ShopLocation answer the game's prefab and loot-table queries from
 * it. Set records a choice. Each patch asks TryGet and, when no choice exists for that object,
 * returns true so the game's own method runs. A slot with a recorded choice reports a prefab, gets
 * that prefab on load, skips preloading and reports no loot table. Reset empties the map, after
 * which every query falls through to the game.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppGame.Networking;
using Il2CppGame.Spawning;
using Il2CppInventory;
using MelonLoader;
using Unity.Netcode;
using UnityEngine.AddressableAssets;

namespace LorbeRio.Shops;

/// <summary>The prefab chosen for a slot, handed to the game in place of its own loading.</summary>
internal static class ShopChoices
{
    /// <summary>
    /// Cached across calls, but a null or empty result is looked up again on the next call, and
    /// warned about again.
    /// </summary>
    private static string? _standIn;

    /// <summary>
    /// A second Set for the same slot overwrites its entry.
    /// </summary>
    private static readonly Dictionary<int, NetworkObject> _chosen = new();

    public static void Set(ShopLocation slot, NetworkObject prefab)
    {
        _chosen[slot.GetInstanceID()] = prefab;
        slot.m_loadedPrefab = prefab;
        var reference = slot.m_networkPrefabRef;
        // Only an absent or empty reference is replaced; if no GUID can be found, it stays as it
        // was.
        if (reference == null || string.IsNullOrEmpty(reference.AssetGUID))
        {
            var guid = StandInGuid();
            if (guid != null)
                slot.m_networkPrefabRef = new AssetReferenceGameObject(guid);
        }
    }

    private static string? StandInGuid()
    {
        if (!string.IsNullOrEmpty(_standIn))
            return _standIn;
        try
        {
            _standIn = NetworkHandler.Singleton?.m_persistentPlayer?.AssetGUID;
        }
        catch
        {
            _standIn = null;
        }

        if (string.IsNullOrEmpty(_standIn))
            MelonLogger.Warning("[LorbeRio] [Shops] no stand-in reference for slots without one; their choice may not reach the game.");
        return _standIn;
    }

    public static bool TryGet(UnityEngine.Object spawner, out NetworkObject? prefab)
    {
        prefab = null;
        // A null spawner or an empty map returns false without a lookup, which lets the original
        // method run.
        return spawner != null && _chosen.Count > 0 && _chosen.TryGetValue(spawner.GetInstanceID(), out prefab);
    }

    public static void Reset() => _chosen.Clear();
}

[HarmonyPatch(typeof(SpawnerBase), nameof(SpawnerBase.HasNetworkPrefab), MethodType.Getter)]
internal static class Patch_SpawnerBase_HasNetworkPrefab
{
    private static bool Prefix(SpawnerBase __instance, ref bool __result)
    {
        if (!ShopChoices.TryGet(__instance, out var prefab))
            return true;
        // A recorded null prefab makes the getter report false.
        __result = prefab != null;
        return false;
    }
}

[HarmonyPatch(typeof(SpawnerBase), nameof(SpawnerBase.LoadNetworkPrefab))]
internal static class Patch_SpawnerBase_LoadNetworkPrefab
{
    private static bool Prefix(SpawnerBase __instance, ref NetworkObject? __result)
    {
        if (!ShopChoices.TryGet(__instance, out var prefab))
            return true;
        __result = prefab;
        return false;
    }
}

[HarmonyPatch(typeof(SpawnerBase), nameof(SpawnerBase.PreloadNetworkPrefab))]
internal static class Patch_SpawnerBase_PreloadNetworkPrefab
{
    private static bool Prefix(SpawnerBase __instance) => !ShopChoices.TryGet(__instance, out _);
}

[HarmonyPatch(typeof(ShopLocation), nameof(ShopLocation.HasLootTable), MethodType.Getter)]
internal static class Patch_ShopLocation_HasLootTable
{
    private static bool Prefix(ShopLocation __instance, ref bool __result)
    {
        if (!ShopChoices.TryGet(__instance, out _))
            return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(ShopLocation), nameof(ShopLocation.LoadLootTable))]
internal static class Patch_ShopLocation_LoadLootTable
{
    private static bool Prefix(ShopLocation __instance, ref InventoryLootTable? __result)
    {
        if (!ShopChoices.TryGet(__instance, out _))
            return true;
        __result = null;
        return false;
    }
}
