using System;
using System.Collections.Generic;
using System.Linq;
using Il2Cpp;
using Il2CppGame.Spawning;
using MelonLoader;
using LorbeRio.Core;
using LorbeRio.Items;
using LorbeRio.Shops.Model;
using Unity.Netcode;
using UnityEngine;

namespace LorbeRio.Shops;

/// <summary>The errors that are easier to find the day they are made than the sixteenth-day night before.</summary>
internal static class ShopChecks
{
    /// <summary>
    /// The unmatched-slot warning quotes this value as the wait after a scene's slots spawn before
    /// the check runs.
    /// </summary>
    public const float SceneCheckDelaySeconds = 5f;

    private const string Tag = "[LorbeRio] [Shops]";

    /// <summary>
    /// Keys carry a kind prefix ("item:", "free:", "slot:"), so one id can warn once under each
    /// kind. Nothing here clears the set, so each key warns at most once per run.
    /// </summary>
    private static readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    private static bool Once(string key) => _reported.Add(key);

    /// <summary>
    /// Every id a shop names that is not a vanilla id is checked: either it is not loaded, or it is
    /// checked for a price of its own. Vanilla ids are left alone.
    /// </summary>
    public static void CheckModItems(ShopCatalog catalog)
    {
        if (catalog == null) return;

        // Grouping by id resolves and reports each item once and lists every reference that names
        // it.
        foreach (var group in catalog.ItemReferences.GroupBy(r => r.Item))
        {
            if (ShopIds.IsVanilla(group.Key))
                continue;
            var usedBy = Describe(group);
            var prefab = ShopScene.ResolveItemPrefab(group.Key);
            if (prefab == null)
            {
                NotLoaded(group.Key, usedBy);
                continue;
            }

            // Vanilla ids were skipped above, so the vanilla wording in CheckPrice is never
            // reached from here.
            CheckPrice(group.Key, prefab, usedBy);
        }
    }

    private static string Describe(IEnumerable<ItemReference> refs)
    {
        var all = refs.ToList();
        // With five references this gives "a; b; c; +2 more".
        var head = string.Join("; ", all.Take(3).Select(r => r.ToString()));
        return all.Count > 3 ? $"{head}; +{all.Count - 3} more" : head;
    }

    /// <summary>Says once why an item a shop names has no prefab: registered without a template, or not loaded at all.</summary>
    public static void NotLoaded(string item, string usedBy)
    {
        // The key is taken before choosing a branch, so an item gets one warning whichever cause
        // applies.
        if (!Once("item:" + item)) return;

        var items = ItemsPlugin.Instance;
        if (items != null && items.IsRegistered(item))
        {
            MelonLogger.Warning(
                $"{Tag} item '{item}' ({usedBy}) is registered but its template was not built " +
                "(see the [LorbeRio] lines about its shell above). Shops leave it out.");
            return;
        }

        var near = NearestIds.Of(item, KnownItemIds(), 3);
        MelonLogger.Warning(
            $"{Tag} item '{item}' ({usedBy}) is not loaded: its mod is not installed, or the id is misspelt. " +
            "Shops leave it out." +
            (near.Count > 0 ? " Closest loaded ids: " + string.Join(", ", near) : ""));
    }

    /// <summary>Says once when an item's <c>ShopCost</c> is zero or less, so a shop sells it for free.</summary>
    public static void CheckPrice(string item, NetworkObject prefab, string usedBy)
    {
        var stock = prefab != null ? prefab.GetComponent<InventoryItem>() : null;
        // This runs before Once, so a priced item never takes up its "free:" key.
        if (stock == null || stock.m_shopCost > 0) return;
        if (!Once("free:" + item)) return;

        MelonLogger.Warning(
            $"{Tag} item '{item}' ({usedBy}) has ShopCost {stock.m_shopCost}: a shop sells it for free. " +
            (ShopIds.IsVanilla(item)
                ? "The game gives this item no price of its own."
                : "Set ShopCost in its ModItemDefinition."));
    }

    /// <summary>
    /// Every vanilla slot the catalogue targets in <paramref name="scene"/> that is not among the slots loaded
    /// there (<see cref="ShopScene.SlotsInLoadedScenes"/>) is reported once, with the closest slot ids present.
    /// </summary>
    public static void ReportUnmatchedSlots(string scene, ShopCatalog? catalog)
    {
        if (catalog == null) return;

        var targets = VanillaTargetsIn(scene, catalog);
        // With nothing targeted in this scene, its slots are not scanned at all.
        if (targets.Count == 0) return;

        var present = ShopScene.SlotsInLoadedScenes()
            .Where(s => s.gameObject.scene.name == scene)
            .Select(ShopScene.SlotId)
            .Where(id => id != null)
            .Distinct()
            .ToList();
        var have = new HashSet<string>(present, StringComparer.Ordinal);
        foreach (var id in targets)
        {
            // Presence is tested first, so a slot found on one visit keeps its key for a later
            // visit where it is missing.
            if (have.Contains(id) || !Once("slot:" + id))
                continue;

            var near = NearestIds.Of(id, present, 3);
            MelonLogger.Warning(
                $"{Tag} {string.Join(", ", catalog.ModsTargeting(id))}: slot '{id}' is not in {scene} " +
                $"({SceneCheckDelaySeconds:0} s after its slots spawned), so those rules do nothing on this visit. " +
                (near.Count > 0
                    ? "Closest slot ids here: " + string.Join(" | ", near) + ". "
                    : "The scene has no shop slots. ") +
                "A slot of a seller the game draws at random can be absent on some visits.");
        }
    }

    /// <summary>
    /// Ordinal sorting keeps the order of warnings the same from run to run.
    /// </summary>
    public static List<string> VanillaTargetsIn(string scene, ShopCatalog catalog) =>
        catalog.TargetedSlots.Where(id => ShopIds.SceneOfVanilla(id) == scene)
            .OrderBy(id => id, StringComparer.Ordinal).ToList();

    private static IEnumerable<string> KnownItemIds()
    {
        var ids = new List<string>();
        foreach (var prefab in CoreServices.Content.AllPrefabs)
        {
            var item = prefab != null ? prefab.GetComponent<InventoryItem>() : null;
            if (item != null && !string.IsNullOrEmpty(item.m_itemID))
                ids.Add(item.m_itemID);
        }

        foreach (var item in Resources.FindObjectsOfTypeAll<InventoryItem>())
        {
            // Only objects outside any loaded scene that are not templates count, so placed copies
            // and templates add no ids.
            if (item != null && !item.gameObject.scene.IsValid() && !ShopScene.IsTemplate(item.transform))
                ids.Add(ShopIds.VanillaItem(item.gameObject.name));
        }

        return ids;
    }
}
