/*
 * Harmony hooks that pass the game's spawn events for shop slots, merchant NPCs, merchant
 * equipment and slot items to the shop code. Every hook is a void prefix or postfix wrapped in its
 * own try/catch, so a failure is logged and the game's method still runs. For a slot, stocking
 * happens before the game's OnNetworkSpawn. Afterwards a mod slot's template copy is released, the
 * empty-slot tag is hidden, and the client-side sync runs, in that order.
 */
using System;
using HarmonyLib;
using Il2Cpp;
using Il2CppEntities;
using Il2CppGame.Spawning;
using Il2CppInventory;
using MelonLoader;
using LorbeRio.Core;
using Unity.Netcode;

namespace LorbeRio.Shops;

[HarmonyPatch(typeof(ShopLocation), nameof(ShopLocation.OnNetworkSpawn))]
internal static class Patch_ShopLocation_OnNetworkSpawn
{
    private static void Prefix(ShopLocation __instance)
    {
        try
        {
            ShopRuntime.OnSlotSpawning(__instance);
        }
        catch (Exception ex)
        {
            MelonLogger.Error($"[LorbeRio] [Shops] stocking failed, the game's own choice stays: {ex}");
        }
    }

    private static void Postfix(ShopLocation __instance)
    {
        try
        {
            // Only slots whose names begin with ModSlotPrefix go through TemplateCopies.Release.
            if (__instance != null && __instance.gameObject.name.StartsWith(ShopScene.ModSlotPrefix))
                TemplateCopies.Release(__instance.gameObject);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[LorbeRio] [Shops] " + ex.GetType().Name + ": " + ex.Message);
        }

        // Each step has its own try, so one failure does not skip the steps after it.
        try
        {
            ShopEmptySlots.HideTagIfEmpty(__instance);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[LorbeRio] [Shops] " + ex.GetType().Name + ": " + ex.Message);
        }

        try
        {
            SlotSync.OnClientSlotSpawned(__instance);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[LorbeRio] [Shops] asking the host about a slot: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}

[HarmonyPatch(typeof(NPCEntity), nameof(NPCEntity.OnNetworkPostSpawn))]
internal static class Patch_NPCEntity_OnNetworkPostSpawn
{
    /// <summary>
    /// High priority puts this prefix ahead of normal-priority prefixes on the same method.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    private static void Prefix(NPCEntity __instance)
    {
        try
        {
            MerchantStalls.BeforeSeller(__instance);
        }
        catch (Exception ex)
        {
            MelonLogger.Error($"[LorbeRio] [Shops] dressing a merchant failed, the game's own look stays: {ex}");
        }
    }

    private static void Postfix(NPCEntity __instance)
    {
        try
        {
            SellerSync.OnClientNpcSpawned(__instance);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[LorbeRio] [Shops] asking the host about a seller: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}

/// <summary>
/// Merchant equipment is handled before the game's post-spawn code for the enemy inventory runs.
/// Failures here only warn, unlike the seller hook, which logs an error.
/// </summary>
[HarmonyPatch(typeof(EnemyInventory), nameof(EnemyInventory.OnNetworkPostSpawn))]
internal static class Patch_EnemyInventory_OnNetworkPostSpawn
{
    private static void Prefix(EnemyInventory __instance)
    {
        try
        {
            MerchantStalls.BeforeEquipment(__instance);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[LorbeRio] [Shops] a merchant's equipment: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}

[HarmonyPatch(typeof(ClientNetworkParenting), nameof(ClientNetworkParenting.SetParentBeforeSpawn))]
internal static class Patch_ClientNetworkParenting_SetParentBeforeSpawn
{
    /// <summary>
    /// Runs before SetParentBeforeSpawn. Only an item going under a ShopLocation is checked, and
    /// ShopItemPose further limits this to mod items.
    /// </summary>
    private static void Prefix(ClientNetworkParenting __instance, NetworkObject parent)
    {
        try
        {
            if (__instance == null || parent == null)
                return;
            var slot = parent.GetComponent<ShopLocation>();
            if (slot == null)
                return;
            ShopItemPose.StandUpright(slot, __instance.GetComponent<InventoryItem>());
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[LorbeRio] [Shops] standing an item upright: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
