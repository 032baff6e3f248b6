using System;
using System.Reflection;
using Il2CppEntities;
using Il2CppGame.Spawning;
using Il2CppInventory;
using MelonLoader;
using LorbeRio.Core;
using LorbeRio.Shops.Dev;
using Unity.Netcode;
using UnityEngine;

namespace LorbeRio.Shops;

/// <summary>
/// POGShops: shops outside the game's own list, built on LorbeRio.
/// Starts only when the installed LorbeRio matches the one it was built for and
/// LorbeRio itself started; then checks the game types it binds to, registers its
/// plugin and patches, and runs the dev tools.
/// </summary>
public sealed class ShopsMod : MelonMod
{
    internal const string VERSION = "0.1.4";
    private const string Tag = "[POGShops]";

    /// <summary>
    /// The LorbeRio minor this build was checked against. A different-minor
    /// LorbeRio starts shops OFF rather than let stale code run.
    /// </summary>
    private const string BuiltForCore = "0.1.3";

    /// <summary>
    /// Game members this mod's binding leans on, checked at startup.
    /// </summary>
    private static readonly (Type, string[])[] Expected =
    {
        (typeof(ShopLocation), new[] { "m_lootTableRef", "m_itemHolder", "m_priceTagText", "LoadLootTable", "CreateShopItems", "HidePriceTagRpc" }),
        (typeof(SpawnerBase), new[] { "m_networkPrefabRef", "m_loadedPrefab", "LoadNetworkPrefab", "HasNetworkPrefab" }),
        (typeof(ItemSpawner), new[] { "m_setSpawnCopyOnSpawn" }),
        (typeof(NpcSpawner), new[] { "m_itemsForSale", "m_networkInstance" }),
        (typeof(NPCEntity), new[] { "m_npcName", "SetNameInternal", "m_useCosmetics", "m_useRandomCosmetics", "m_predefinedCosmeticsJson", "m_decreaseFactionReputationOnDeath", "Appearance", "OnNetworkPostSpawn" }),
        (typeof(EnemyInventory), new[] { "m_torsoSlot", "m_headSlot", "m_backSlot", "m_leftHandSlot", "m_rightHandSlot", "OnNetworkPostSpawn" }),
        (typeof(InventoryLootTable), new[] { "Items" }),
    };

    /// <summary>What the compiled code names; these types are the ones probed above.</summary>
    private static readonly (string, Func<Type>)[] CompiledBindings =
    {
        ("ShopLocation", static () => typeof(ShopLocation)),
        ("NpcSpawner", static () => typeof(NpcSpawner)),
    };

    private bool _on;
    private bool _patchesChecked;

    public override void OnInitializeMelon()
    {
        // "?" never matches a major.minor, so a LorbeRio without version info keeps shops off.
        string core = typeof(Plugin).Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Version ?? "?";
        // Only major.minor is compared: any 0.1.x LorbeRio is accepted by a build for 0.1.3.
        if (MajorMinor(core) != MajorMinor(BuiltForCore))
        {
            MelonLogger.Error($"{Tag} This POGShops {VERSION} is built for LorbeRio "
                + $"{MajorMinor(BuiltForCore)}.x, but LorbeRio {core} is installed: shops stay off "
                + "(mod items still work). Install the POGShops that matches this LorbeRio.");
            return;
        }
        if (!CoreServices.Ready)
        {
            MelonLogger.Error($"{Tag} LorbeRio did not start (see its lines above): shops stay off.");
            return;
        }
        // _on gates every later hook. When either check above fails, the mod stays fully inert for
        // the session.
        _on = true;
        CompatibilityProbe.Check(Tag, Expected, CompiledBindings);
        PluginRegistry.Add(new ShopsPlugin());
        HarmonyPatcher.PatchEachClass(typeof(ShopsMod).Assembly, HarmonyInstance, Tag);
        ShopDevTools.Init();
        MelonLogger.Msg($"{Tag} {VERSION} started on LorbeRio {core}.");
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // The patch check runs once per session, at the first scene load, and only when shops are
        // on.
        if (!_on || _patchesChecked) return;
        _patchesChecked = true;
        HarmonyPatcher.CheckEachPatchOnce(HarmonyInstance, Tag);
    }

    public override void OnUpdate()
    {
        if (!_on) return;
        // Settings are written from the frame loop, at the point MerchantSettings deems them
        // settled.
        MerchantSettings.SaveWhenSettled();
        ShopDevTools.OnUpdate();
    }

    public override void OnGUI()
    {
        if (_on) ShopDevTools.OnGUI();
    }

    private static string MajorMinor(string version)
    {
        // "0.1.3" gives "0.1". A version without a dot comes back unchanged, and null comes back
        // as null.
        string[] p = (version ?? "").Split('.');
        return p.Length >= 2 ? p[0] + "." + p[1] : version;
    }
}
