using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppGame.Spawning;
using Il2Cpp;
using Il2CppInventory;
using LorbeRio.Core;
using LorbeRio.Shops.Model;
using Unity.Netcode;
using UnityEngine;

namespace LorbeRio.Shops;

/// <summary>
/// Everything the shop code needs to find in a running dungeon or road scene: its shop
/// slots and sellers, what is sold by them, and what each one is.
///
/// Anything that looks for shops in the loaded scenes also checks IsTemplate, so
/// the prefab templates LorbeRio keeps in its own scenes are never taken for stalls.
/// </summary>
internal static class ShopScene
{
    /// <summary>Prefix of a mod slot's object name; the rest of the name is the slot's id.</summary>
    public const string ModSlotPrefix = "POGShopSlot|";

    /// <summary>The id of a slot (mod slots carry their own in their name); null for no slot.</summary>
    public static string SlotId(ShopLocation slot)
    {
        // Null stands for "no slot", so callers can pass a failed lookup straight through.
        if (slot == null) return null;
        string n = slot.gameObject.name;
        // "(Clone)" is removed so an instantiated copy of a mod slot gets the same id as the slot
        // it was made from.
        if (n.StartsWith(ModSlotPrefix)) return n.Substring(ModSlotPrefix.Length).Replace("(Clone)", "");
        // Game slots carry no id of their own, so it is built from the scene name and the
        // hierarchy path.
        return ShopIds.VanillaSlot(slot.gameObject.scene.name, PathOf(slot.transform));
    }

    public static string SellerId(NpcSpawner seller)
    {
        if (seller == null) return null;
        // A seller with an NPC flag is named by the flag alone, so its id does not depend on its
        // scene or where it sits in the hierarchy.
        if (!string.IsNullOrEmpty(seller.m_npcFlag)) return "vanilla:" + seller.m_npcFlag;
        return ShopIds.VanillaSlot(seller.gameObject.scene.name, PathOf(seller.transform));
    }

    /// <summary>
    /// Path from the scene root down to t. Among siblings that share a name, the k-th one in child
    /// order gets "#k", e.g. the second of two "Stall" children under "Shops" gives
    /// "Shops/Stall#2".
    /// </summary>
    public static string PathOf(Transform t)
    {
        var parts = new List<string>();
        for (Transform c = t; c != null; c = c.parent)
        {
            string n = c.name;
            var p = c.parent;
            int same = 0, index = 0;
            if (p != null)
            {
                for (int i = 0; i < p.childCount; i++)
                {
                    Transform s = p.GetChild(i);
                    if (s.name != n) continue;
                    same++;
                    if (s == c) index = same;
                }
            }
            else
            {
                // Root objects have no parent, so their namesakes are counted among the scene's
                // root objects instead.
                foreach (var s in c.gameObject.scene.GetRootGameObjects())
                {
                    if (s.name != n) continue;
                    same++;
                    if (s.transform == c) index = same;
                }
            }
            // The first of several same-named siblings keeps its bare name, so adding later
            // duplicates does not change its path.
            parts.Add(index > 1 ? n + "#" + index : n);
        }
        // Names are collected leaf first and reversed here so the path reads root first.
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>LorbeRio scenes hold Addressables prefab templates; they are not stalls.</summary>
    public static bool IsTemplate(Transform t) => t != null && t.root != null && t.root.name.StartsWith("LorbeRio_");

    /// <summary>ShopLocations in the loaded scenes, templates left out.</summary>
    public static IEnumerable<ShopLocation> SlotsInLoadedScenes()
        => UnityEngine.Object.FindObjectsOfType<ShopLocation>(true).Where(s => s != null && !IsTemplate(s.transform));

    /// <summary>NpcSpawners with a stall to sell from, in the loaded scenes, templates left out.</summary>
    public static IEnumerable<NpcSpawner> SellersInLoadedScenes()
        => UnityEngine.Object.FindObjectsOfType<NpcSpawner>(true).Where(s => s != null && !IsTemplate(s.transform)
            && s.m_itemsForSale != null && s.m_itemsForSale.Length > 0);

    /// <summary>
    /// Unlike SellersInLoadedScenes, this also matches sellers with nothing for sale, inactive ones
    /// included.
    /// </summary>
    public static NpcSpawner FindSeller(string sellerId)
        => string.IsNullOrEmpty(sellerId) ? null
            : UnityEngine.Object.FindObjectsOfType<NpcSpawner>(true)
                .FirstOrDefault(s => s != null && !IsTemplate(s.transform) && SellerId(s) == sellerId);

    public static ShopLocation FindSlot(string slotId)
        => string.IsNullOrEmpty(slotId) ? null : SlotsInLoadedScenes().FirstOrDefault(s => SlotId(s) == slotId);

    /// <summary>Where "nearby" is measured: a seller's or slot's transform, or null.</summary>
    public static Transform FindAnchor(string anchorId)
    {
        // Seller ids are tried before slot ids, so an id that matches both resolves to the seller.
        var seller = FindSeller(anchorId);
        if (seller != null) return seller.transform;
        var slot = FindSlot(anchorId);
        return slot != null ? slot.transform : null;
    }

    /// <summary>What the game puts in a slot: its prefab, or the items of its loot table.</summary>
    public static List<VanillaEntry> VanillaEntriesOf(ShopLocation slot)
    {
        var outList = new List<VanillaEntry>();
        // A network prefab wins over a loot table. It always gives a single entry with count 1.
        if (slot.HasNetworkPrefab)
        {
            // The addressable name is preferred. The loaded prefab's cleaned name is the fallback,
            // and with neither the slot yields nothing.
            string name = Addresses.PrefabNameOf(slot.m_networkPrefabRef)
                ?? (slot.m_loadedPrefab != null ? CleanName(slot.m_loadedPrefab.name) : null);
            if (name != null) outList.Add(new VanillaEntry(ShopIds.VanillaItem(name), 1));
        }
        else if (slot.HasLootTable)
        {
            var counts = Addresses.ReadNow<InventoryLootTable, Dictionary<string, int>>(
                slot.m_lootTableRef?.AssetGUID, table =>
            {
                var d = new Dictionary<string, int>();
                var items = table.Items;
                if (items == null) return d;
                for (int i = 0; i < items.Count; i++)
                {
                    InventoryItem it = items[i];
                    if (it == null) continue;
                    string id = ShopIds.VanillaItem(CleanName(it.gameObject.name));
                    // Repeats are counted: a table that lists the same item three times gives one
                    // entry with count 3.
                    d[id] = d.TryGetValue(id, out int c) ? c + 1 : 1;
                }
                return d;
            });
            // When the table cannot be read, the result is an empty list, the same as for a slot
            // with neither prefab nor table.
            if (counts != null)
                foreach (var kv in counts) outList.Add(new VanillaEntry(kv.Key, kv.Value));
        }
        return outList;
    }

    /// <summary>
    /// The prefab an item id names, or null when none is found.
    /// vanilla:x is looked up in the game's assets; any other id in the loaded
    /// content, first by its hash, then among all prefabs, and every candidate
    /// is checked to be that very item.
    /// </summary>
    public static NetworkObject ResolveItemPrefab(string itemId)
    {
        // An id that does not split into owner and name resolves to nothing.
        if (!ShopIds.TrySplit(itemId, out string owner, out string nameId)) return null;
        if (owner == "vanilla")
        {
            InventoryItem item = GameAssets.FindItemPrefab(nameId);
            return item != null ? item.GetComponent<NetworkObject>() : null;
        }
        // The hash lookup is the fast path. Both it and the full scan check m_itemID against the
        // whole id, so a hash that points at another item is never returned.
        NetworkObject p = CoreServices.Content.GetPrefabByHash(ContentRegistry.ComputeHash(owner, nameId));
        if (IsItem(p, itemId)) return p;
        foreach (NetworkObject c in CoreServices.Content.AllPrefabs) if (IsItem(c, itemId)) return c;
        return null;
    }

    private static bool IsItem(NetworkObject p, string itemId)
    {
        if (p == null) return false;
        InventoryItem item = p.GetComponent<InventoryItem>();
        return item != null && item.m_itemID == itemId;
    }

    public static string CleanName(string n) => n?.Replace("(Clone)", "").Trim();
}
