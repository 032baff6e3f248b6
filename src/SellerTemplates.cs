using System;
using System.Collections.Generic;
using System.Linq;
using Il2Cpp;
using Il2CppGame.Spawning;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using LorbeRio.Items;
using LorbeRio.Shops.Model;
using UnityEngine;

namespace LorbeRio.Shops;

/// <summary>
/// Seller presets in dungeon merchant slots. Each mod seller gets extra
/// copies of its preset in PropList_EntranceCave_MerchantOrAdventurer
/// (weight w -> round(w) copies, in Copies), and every merchant spawn point
/// draws once per run between the vanilla merchant and the mod sellers on
/// its preset.
/// </summary>
internal static class SellerTemplates
{
    public const string MerchantList = "PropList_EntranceCave_MerchantOrAdventurer";
    public const string Vanilla = "vanilla";

    private static readonly HashSet<int> _injected = new();

    // Slot preset -> its stock copy count in the merchant list. Filled by BuildPending.
    private static readonly Dictionary<string, int> _originalCopies = new(System.StringComparer.Ordinal);

    // One variant per merchant spawn point for this run: instanceId ->
    // "pogmod.seller" (Vanilla = the stock one). Lazy + cached: a slot gets its
    // variant on first query.
    private static readonly Dictionary<int, string> _variantOf = new();

    /// <summary>
    /// Weight at or below 0 gives 0 copies; any positive weight gives at least 1. Rounding goes to
    /// the even number on .5, so 0.3 -&gt; 1, 2.5 -&gt; 2, 3.5 -&gt; 4.
    /// </summary>
    public static int Copies(double weight) => weight <= 0 ? 0 : Mathf.Max(1, Mathf.RoundToInt((float)weight));

    /// <summary>Weighting at Build: the sellers' presets are appended to
    /// PropList_EntranceCave_MerchantOrAdventurer's entry list, copies =
    /// round(weight). The stock entries are kept. Once per list instance
    /// (ids already injected are skipped).</summary>
    public static void BuildPending(ShopCatalog catalog)
    {
        // With no sellers the lists are left unmarked, so a later call that has sellers can still
        // inject.
        if (catalog is null || catalog.Sellers.Count == 0) return;
        foreach (var list in Resources.FindObjectsOfTypeAll<PropListAsset>())
        {
            if (list == null || list.name != MerchantList || list.PropList is null
                || _injected.Contains(list.GetInstanceID())) continue;
            var src = list.PropList.ToList();
            // Only the stock entries count as template presets.
            int stockCount = src.Count;
            var added = new List<string>();
            foreach (var seller in catalog.Sellers)
            {
                // Only the first stockCount entries are searched and counted, so copies appended
                // for an earlier seller never inflate the stock count a later seller on the same
                // preset sees.
                var preset = src.Take(stockCount)
                    .FirstOrDefault(g => g != null && g.name == seller.Def.Preset);
                if (preset == null)
                {
                    MelonLogger.Warning($"[LorbeRio] [Shops] merchant {seller.FullId}: preset "
                        + $"'{seller.Def.Preset}' is not in {MerchantList} "
                        + $"(it has: {string.Join(", ", src.Take(stockCount).Where(g => g != null).Select(g => g.name).Distinct())})");
                    continue;
                }
                _originalCopies[preset.name] = src.Take(stockCount).Count(g => g != null && g.name == preset.name);
                int copies = Copies(seller.Def.Weight);
                for (int i = 0; i < copies; i++) src.Add(preset);
                added.Add($"{seller.FullId} on {preset.name} x{copies}");
            }

            // The edited managed list is not seen by the game; a new Il2Cpp array must be built
            // and assigned back.
            var arr = new Il2CppReferenceArray<GameObject>(src.Count);
            for (int i = 0; i < src.Count; i++) arr[i] = src[i];
            list.PropList = arr;
            // Marking the list stops a repeat call from appending the copies again.
            _injected.Add(list.GetInstanceID());
            MelonLogger.Msg($"[LorbeRio] [Shops] {MerchantList}: {stockCount} -> {src.Count} entries "
                + $"({string.Join(", ", added)}).");
        }
    }

    /// <summary>Variant for a spawning slot: the nearest ancestor named after a
    /// seller's preset draws, once per run, between the vanilla merchant and the
    /// mod sellers on that preset, weighted by copies. Returns null for vanilla or
    /// when no seller's preset is above the slot, else the seller's slot id.</summary>
    public static string VariantSlotId(ShopLocation slot, ShopCatalog catalog, System.Random rng)
    {
        if (catalog is null || catalog.Sellers.Count == 0) return null;
        Transform merchant = null;
        for (var t = slot.transform; t != null; t = t.parent)
            if (catalog.Sellers.Any(s => s.Def.Preset == ShopScene.CleanName(t.name))) { merchant = t; break; }
        if (merchant == null) return null;
        string preset = ShopScene.CleanName(merchant.name);
        // Keyed by the merchant object, not the slot, so all sale slots under one merchant share a
        // single draw.
        int id = merchant.gameObject.GetInstanceID();
        if (!_variantOf.TryGetValue(id, out string variant))
        {
            // ONE draw picks the modded merchant or vanilla. Each option counts
            // its copies in the slot's pool.
            var options = new List<(string id, double w)> { (Vanilla,
                _originalCopies.TryGetValue(preset, out int stock) ? stock : 1) };
            options.AddRange(catalog.Sellers.Where(s => s.Def.Preset == preset)
                .Select(s => (s.FullId, (double)Copies(s.Def.Weight))));
            double total = options.Sum(o => o.w);
            int pick = WeightedPick.Index(options, o => o.w, rng.NextDouble());
            variant = pick >= 0 ? options[pick].id : Vanilla;
            _variantOf[id] = variant;
            MelonLogger.Msg($"[LorbeRio] [Shops] dungeon merchant {preset} is "
                + $"{(variant == Vanilla ? "the vanilla one" : variant)} "
                + $"({string.Join(", ", options.Select(o => $"{o.id} {100 * o.w / total:0.#}%"))})");
        }
        if (variant == Vanilla) return null;
        // 1-based index of the slot: its place in the spawner's sale slots, else
        // among the merchant's shop locations.
        var spawner = merchant.GetComponentInChildren<NpcSpawner>(true);
        int spawnIdx = 0;
        if (spawner != null && spawner.m_itemsForSale is not null)
            for (int i = 0; i < spawner.m_itemsForSale.Length; i++)
                if (spawner.m_itemsForSale[i] != null
                    && spawner.m_itemsForSale[i].Pointer == slot.Pointer) { spawnIdx = i + 1; break; }
        // If the slot is not found here either, IndexOf gives -1 and the index stays 0.
        if (spawnIdx == 0)
            spawnIdx = Array.IndexOf(merchant.GetComponentsInChildren<ShopLocation>(true)
                .Select(x => x.Pointer).ToArray(), slot.Pointer) + 1;
        return ShopCatalog.SellerSlotId(variant, spawnIdx);
    }

    /// <summary>New run = every point re-rolls.</summary>
    public static void Reset() => _variantOf.Clear();

    // Every displayed item gets StandingPoints, aimed by its Tag's Pos/Rot
    // when the catalog gives them.
    public static void ApplyItemDisplays(ShopCatalog catalog)
    {
        if (catalog is null) return;
        foreach (var (itemName, (_, tags)) in catalog.ItemDisplays)
        {
            var prefab = ShopScene.ResolveItemPrefab(itemName);
            var item = prefab != null ? prefab.GetComponent<InventoryItem>() : null;
            if (item == null) continue;
            // Pos and Rot are read as three numbers; a missing tag or field gives null.
            var aim = tags?.Pos is { } p ? new Vector3(p[0], p[1], p[2]) : (Vector3?)null;
            var rot = tags?.Rot is { } r ? new Vector3(r[0], r[1], r[2]) : (Vector3?)null;
            StandingPoints.Ensure(item, aim, rot);
        }
    }
}
