using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using LorbeRio.Shops.Model;
using Il2CppEntities;
using Il2CppGame.Spawning;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorbeRio.Shops;

public static class ShopsApi
{
    /// <summary>
    /// False when the plugin instance is not loaded.
    /// </summary>
    public static bool AddFile(ShopFile file) => ShopsPlugin.Instance != null && ShopsPlugin.Instance.AddFile(file);

    public static bool AddMerchants(MerchantClass merchants) => ShopsPlugin.Instance != null && MerchantStalls.Add(merchants);

    /// <summary>
    /// Null when the seller belongs to no known stall.
    /// </summary>
    public static string? MerchantOf(NPCEntity? seller) => MerchantStalls.StallOf(seller)?.FullId;

    public static void Reload() => ShopsPlugin.Instance?.Reload();
}

/// <summary>Sets every shop slot's spawn choice from the catalog when the slot spawns, and places the
/// catalog's own slots in their scenes.</summary>
internal static class ShopRuntime
{
    private static readonly Dictionary<string, SlotRecord> _records = new(StringComparer.Ordinal);
    private static System.Random _rng = new();
    // the choice and prefab of each slot, by its instance id: a slot that spawns again gets the same choice
    private sealed class Memo
    {
        public List<VanillaEntry> Vanilla = null!;
        public string? Picked;
        public NetworkObject? Prefab;
    }
    private static readonly Dictionary<int, Memo> _memo = new();
    private static readonly Dictionary<string, string> _placedAfter = new(StringComparer.Ordinal);

    /// <summary>Every shop slot of the current round, by its id. Fills as the scene's slots spawn.</summary>
    public static IReadOnlyDictionary<string, SlotRecord> Records => _records;
    /// <summary>
    /// With no seed, picks differ each round. A fixed seed repeats the host's picks when slots
    /// spawn in the same order.
    /// </summary>
    public static void SetRandomSeed(int? seed) => _rng = seed.HasValue ? new System.Random(seed.Value) : new System.Random();

    private static ShopCatalog? Catalog => ShopsPlugin.Instance?.Catalog;

    /// <summary>
    /// Clears all per-round state. Memos are keyed by instance id and placement counts by slot id,
    /// so stale entries would carry old choices into a new round.
    /// </summary>
    internal static void Reset()
    {
        _records.Clear();
        _memo.Clear();
        _placedAfter.Clear();
        ShopChoices.Reset();
        MerchantStalls.Reset();
    }

    internal static double NextRandom() => _rng.NextDouble();

    /// <summary>
    /// False when there is no NetworkManager, or it is not listening as a server.
    /// </summary>
    internal static bool IsHost => NetworkManager.Singleton is var nm && nm != null && nm.IsListening && nm.IsServer;

    /// <summary>Picks what a spawning slot sells (host only) and hands the choice on; a slot seen before gets
    /// its earlier choice again.</summary>
    internal static void OnSlotSpawning(ShopLocation slot)
    {
        var catalog = Catalog;
        if (catalog == null || slot == null || !IsHost)
            return;
        int instanceId = slot.GetInstanceID();
        if (_memo.TryGetValue(instanceId, out var memo)) // the slot spawns again
        {
            // On a repeat spawn the earlier choice is reapplied only if it set a prefab or was
            // "nothing". A slot the catalog left untouched has neither, so the game's own roll
            // stays.
            if (memo.Prefab != null || memo.Picked == "nothing")
                ApplyChoice(slot, memo.Prefab);
            return;
        }

        var merchant = MerchantStalls.Of(slot.transform);
        string id = merchant is { Ours: true } ? MerchantStalls.SlotId(merchant, slot) : ShopScene.SlotId(slot);
        var vanilla = ShopScene.VanillaEntriesOf(slot);
        memo = new Memo { Vanilla = vanilla };
        // The memo is stored before anything can return early, so every later spawn of this
        // instance takes the branch above.
        _memo[instanceId] = memo;

        if (merchant?.Goods != null) // a merchant class's own goods, the merchant's stock
        {
            StockFromGoods(slot, merchant, id, vanilla, memo);
            return;
        }

        var resolved = catalog.Resolve(id, vanilla);
        var rec = new SlotRecord { SlotId = id, Slot = slot, Resolved = resolved, Vanilla = vanilla };
        _records[id] = rec;
        // only the host rolls the dice: the choice replicates (ShopChoices)

        if (resolved.Untouched)
            return; // the game's own roll stays

        // resolve the prefab of every entry that can be picked, before picking, for whether the pick
        // is a real item of the game
        var prefabs = new Dictionary<string, NetworkObject?>(StringComparer.Ordinal);
        // Each distinct item's prefab is resolved once per slot, so a missing item is noted and
        // reported once, however many entries name it. Entries whose weight is not usable, and
        // "nothing", are skipped because they can never be picked.
        foreach (var e in resolved.Entries)
            if (WeightedPick.Usable(e.Weight) && e.Item != "nothing" && !prefabs.ContainsKey(e.Item))
            {
                var p = ShopScene.ResolveItemPrefab(e.Item);
                prefabs[e.Item] = p;
                string detail = e.AddedBy + " in " + id;
                if (p == null)
                {
                    rec.Notes.Add(e.Item + " (from " + e.AddedBy + ") is not loaded; left out");
                    ShopChecks.NotLoaded(e.Item, detail);
                }
                else
                    ShopChecks.CheckPrice(e.Item, p, detail);
            }

        // "nothing" is always usable; an item is usable only if its prefab resolved above.
        Func<SlotEntry, bool> usable = e =>
            e.Item == "nothing" || (prefabs.TryGetValue(e.Item, out var p) && p != null);
        // A single draw in [0, 1). The result is null when no entry is both usable and of usable
        // weight.
        var pick = resolved.Pick(_rng.NextDouble(), usable);
        if (pick is null)
        {
            rec.Picked = memo.Picked = "nothing";
            rec.Notes.Add("no usable entry: the slot stays empty");
            MakeEmpty(slot, rec);
            return;
        }

        rec.Picked = memo.Picked = pick.Item;
        // The pick passed the usable check, so a non-"nothing" item is in the dictionary with a
        // non-null prefab.
        var prefab = pick.Item == "nothing" ? null : prefabs[pick.Item];
        memo.Prefab = prefab;
        if (prefab == null)
        {
            MakeEmpty(slot, rec);
            return;
        }

        // The endless flag is written only on the library's own slots, so a vanilla slot keeps the
        // game's copy-on-spawn setting.
        if (merchant?.Ours == true || catalog.ModSlots.ContainsKey(id))
            slot.m_setSpawnCopyOnSpawn = pick.Endless;
        ApplyChoice(slot, prefab);
        // the count is of the entries that could be picked (weight usable, and "nothing" or a real item)
        int candidates = resolved.Entries.Count(e => usable(e) && WeightedPick.Usable(e.Weight));
        // ChanceAmong is a fraction shown as a percentage to one decimal. For example, 0.3333 is
        // logged as 33.3%.
        MelonLogger.Msg($"[LorbeRio] [Shops] {id}: {pick.Item} ({100 * resolved.ChanceAmong(pick, usable):0.#}% of {candidates} candidate(s))");
    }

    /// <summary>A merchant class's own stock: the good for this slot, endless or not.</summary>
    private static void StockFromGoods(ShopLocation slot, MerchantStalls.Stall stall, string id, List<VanillaEntry> vanilla, Memo memo)
    {
        // The entries and history only describe the merchant's goods for the record. The actual
        // good comes from GoodAt below, not from a weighted roll.
        var entries = stall.Merchant.Goods.Select(g => new SlotEntry(g.Item, g.Weight, stall.Class.ModId, g.Endless)).ToList();
        var history = entries.Select(e => new HistoryRecord(e.AddedBy, $"merchant's goods: {e.Item} weight {e.Weight:0.##}")).ToList();
        var resolved = new ResolvedSlot(id, entries, history, false);
        var rec = new SlotRecord { SlotId = id, Slot = slot, Resolved = resolved, Vanilla = vanilla };
        _records[id] = rec;

        var good = MerchantStalls.GoodAt(stall, slot);
        string pick = good?.Item ?? "nothing";
        rec.Picked = memo.Picked = pick;
        if (good == null)
        {
            rec.Notes.Add("the merchant has no more goods: the place stays empty");
            MakeEmpty(slot, rec);
            return;
        }
        memo.Prefab = ShopScene.ResolveItemPrefab(pick);
        slot.m_setSpawnCopyOnSpawn = good.Endless;
        ApplyChoice(slot, memo.Prefab);
        MelonLogger.Msg($"[LorbeRio] [Shops] {id}: {pick}{(good.Endless ? " (does not run out)" : "")}");
    }

    private static void MakeEmpty(ShopLocation slot, SlotRecord rec)
    {
        ApplyChoice(slot, null);
        ShopEmptySlots.Mark(slot);
        MelonLogger.Msg($"[LorbeRio] [Shops] {rec.SlotId}: stays empty");
    }

    private static void ApplyChoice(ShopLocation slot, NetworkObject? prefab) =>
        ShopChoices.Set(slot, prefab); // the host's choice replicates

    /// <summary>A shop scene is loading: spawn its catalog slots and check its rules, once its own slots have spawned.</summary>
    internal static void OnSceneLoaded()
    {
        var catalog = Catalog;
        if (catalog == null)
            return; // no catalog yet: nothing to do
        string scene = SceneManager.GetActiveScene().name;
        // The coroutine is started only when this scene has catalog slots to place or vanilla
        // rules to check.
        bool adds = catalog.ModSlots.Values.Any(s => s.Def.Scene == scene);
        bool checks = ShopChecks.VanillaTargetsIn(scene, catalog).Count > 0;
        if (!adds && !checks)
            return;
        MelonCoroutines.Start(WhenSlotsSpawned(scene, adds, checks));
    }

    private static System.Collections.IEnumerator WhenSlotsSpawned(string scene, bool modSlots, bool vanillaRules)
    {
        // wait (at most a minute) for the scene's own slots to spawn
        float deadline = Time.realtimeSinceStartup + 60f;
        // Polls every 0.5 s. On timeout the loop falls through, so a host still places its slots
        // after 60 s even if no vanilla slot reported spawned.
        while (Time.realtimeSinceStartup < deadline)
        {
            if (SceneManager.GetActiveScene().name != scene)
                yield break; // the round moved on
            // Only the host can end the wait early. A client waits out the deadline and then stops
            // below.
            if (IsHost && ShopScene.SlotsInLoadedScenes().Any(s => s.IsSpawned)) // vanilla's own slots spawned
                break;
            yield return new WaitForSeconds(0.5f);
        }
        if (!IsHost)
            yield break;
        yield return new WaitForSeconds(1f); // the scene's other objects settling (anchors, sellers)
        if (modSlots)
            SpawnModSlots(scene);
        if (!vanillaRules)
            yield break;
        // The report is skipped if the scene changed during the wait.
        yield return new WaitForSeconds(4f); // the rest of the slots have spawned by now: who is missing is clear
        if (SceneManager.GetActiveScene().name == scene)
            ShopChecks.ReportUnmatchedSlots(scene, Catalog);
    }

    internal static void SpawnModSlots(string scene)
    {
        var catalog = Catalog;
        int placed = 0, failed = 0;
        // Each slot is isolated so one exception does not stop the rest. A false result from
        // SpawnOne counts as a failure, just like a throw.
        foreach (var ms in catalog.ModSlots.Values.Where(s => s.Def.Scene == scene))
        {
            try
            {
                if (SpawnOne(ms))
                    placed++;
                else
                    failed++;
            }
            catch (Exception e)
            {
                failed++;
                MelonLogger.Error($"[LorbeRio] [Shops] slot {ms.FullId} failed: {e.GetType().Name}: {e.Message}");
            }
        }
        MelonLogger.Msg($"[LorbeRio] [Shops] {scene}: placed {placed} mod slot(s){(failed > 0 ? $", {failed} failed" : "")}.");
    }

    private static bool SpawnOne(ShopCatalog.ModSlot ms)
    {
        var def = ms.Def;
        // A slot already present counts as placed, so running this again for the same scene does
        // not duplicate it.
        if (ShopScene.FindSlot(ms.FullId) != null)
            return true; // already there
        var template = SlotTemplates.Get(ms.FullId);
        if (template == null)
        {
            SlotTemplates.BuildPending(Catalog); // the missed builds, if the slot's own prefab was loaded since
            template = SlotTemplates.Get(ms.FullId);
        }
        if (template == null)
        {
            MelonLogger.Warning($"[LorbeRio] [Shops] slot {ms.FullId}: no template (the game's slot prefab is not in memory)");
            return false;
        }
        // a network object only spawns when its prefab is registered in the NetworkManager
        uint key = template.GetComponent<NetworkObject>().GlobalObjectIdHash;
        var links = NetworkManager.Singleton?.NetworkConfig?.Prefabs?.NetworkPrefabOverrideLinks;
        // Without a link table the check cannot be made and the slot is placed anyway.
        if (links != null && !links.ContainsKey(key))
        {
            MelonLogger.Warning($"[LorbeRio] [Shops] slot {ms.FullId}: the game's slot prefab ({key}) is not a registered network prefab on this build; not placed");
            return false;
        }

        // A missing seller only warns here. It stops placement only when "after" names a row side.
        var seller = string.IsNullOrEmpty(def.Seller) ? null : ShopScene.FindSeller(def.Seller);
        if (!string.IsNullOrEmpty(def.Seller) && seller == null)
            MelonLogger.Warning($"[LorbeRio] [Shops] slot {ms.FullId}: seller '{def.Seller}' not found; placed without a seller");

        // where the slot goes, and what frame its "pos"/"rot" are in: a row end or a named point
        Transform frame;
        Vector3 pos0;
        Quaternion rot;
        ShopLocation? rowEnd;
        if (!string.IsNullOrEmpty(def.After))
        {
            // Null means "after" is not a side name, so it is taken as a slot id.
            bool? right = SlotDef.SideOf(def.After);
            if (right != null) // an end of the seller's row
            {
                if (seller == null)
                {
                    MelonLogger.Warning($"[LorbeRio] [Shops] slot {ms.FullId}: \"after\": \"{def.After}\" needs its seller, which is not here; not placed");
                    return false;
                }
                if (!PlaceAtSide(seller, right.Value, ms.FullId, out rowEnd, out pos0, out var why))
                {
                    MelonLogger.Warning($"[LorbeRio] [Shops] slot {ms.FullId}: no {def.After} end at {ShopScene.SellerId(seller)}: {why}; not placed");
                    return false;
                }
            }
            else
            {
                rowEnd = ShopScene.FindSlot(def.After);
                if (rowEnd == null)
                {
                    MelonLogger.Warning($"[LorbeRio] [Shops] slot {ms.FullId}: the slot it goes after, '{def.After}', is not in scene {def.Scene}");
                    return false;
                }
                // A slot placed after another slot inherits that slot's seller when none was
                // named.
                seller ??= rowEnd.m_shopKeeper;
                if (!PlaceAfter(rowEnd, seller, ms.FullId, ShopScene.SlotId(rowEnd), out pos0, out var why))
                {
                    MelonLogger.Warning($"[LorbeRio] [Shops] slot {ms.FullId}: cannot go after '{def.After}': {why}; not placed");
                    return false;
                }
            }
            frame = rowEnd!.transform;
        }
        else
        {
            rowEnd = null;
            // With no anchor, the seller's name is used as the anchor. "pos" is required on this
            // path.
            string anchorName = string.IsNullOrEmpty(def.Anchor) ? def.Seller! : def.Anchor!;
            frame = ShopScene.FindAnchor(anchorName);
            if (frame == null)
            {
                MelonLogger.Warning($"[LorbeRio] [Shops] slot {ms.FullId}: anchor '{anchorName}' is not in scene {def.Scene}");
                return false;
            }
            pos0 = frame.TransformPoint(new Vector3(def.Pos![0], def.Pos[1], def.Pos[2]));
        }

        var root = UnityEngine.Object.Instantiate(template.gameObject);
        root.name = ShopScene.ModSlotPrefix + ms.FullId; // marks the library's own slots
        var euler = def.Rot != null ? new Vector3(def.Rot[0], def.Rot[1], def.Rot[2]) : Vector3.zero;
        string floorNote = "";
        if (!string.IsNullOrEmpty(def.After))
        {
            // "pos"/"rot" in the row end's frame, turned about the vertical only; the spot is snapped to the floor first
            var at = Quaternion.Euler(0, frame.eulerAngles.y, 0);
            rot = at * Quaternion.Euler(euler);
            // The floor snap comes before the "pos" offset, so the offset's y is a height above
            // the floor, not above the row.
            if (TryFloorUnder(pos0, out var ground, out var hitName))
            {
                pos0 = ground;
                floorNote = ", on the floor (" + hitName + ")";
            }
            else
                floorNote = ", no floor found within 1 m: at the row's height";
            if (def.Pos != null)
            {
                pos0 += at * new Vector3(def.Pos[0], def.Pos[1], def.Pos[2]);
                floorNote += $", shifted by ({def.Pos[0]:0.##}, {def.Pos[1]:0.##}, {def.Pos[2]:0.##})";
            }
        }
        else
            rot = frame.rotation * Quaternion.Euler(euler);
        root.transform.SetPositionAndRotation(pos0, rot);
        var location = root.GetComponent<ShopLocation>();
        var faction = Il2CppGame.Gameplay.Faction.None;
        if (seller != null)
        {
            location.m_shopKeeper = seller; // the slot's seller and its place in that seller's list
            // The faction is taken from the seller's first slot that has one. It stays None if
            // that slot has none.
            var inherited = seller.m_itemsForSale.FirstOrDefault(s => s != null && s.m_shopFaction != null);
            if (inherited != null)
                faction = inherited.m_shopFaction.Value;
            // The slot joins the seller's list before it spawns.
            AppendToSeller(seller, location);
        }
        else if (!string.IsNullOrEmpty(def.Faction) && !Enum.TryParse(def.Faction, out faction))
            MelonLogger.Warning($"[LorbeRio] [Shops] slot {ms.FullId}: unknown faction '{def.Faction}' (use {string.Join(", ", Enum.GetNames(typeof(Il2CppGame.Gameplay.Faction)))})");

        // Spawned with destroyWithScene set, so it goes away with the scene.
        root.GetComponent<NetworkObject>().Spawn(true);
        // the faction is set once the slot has spawned
        if (faction != Il2CppGame.Gameplay.Faction.None && location.m_shopFaction != null)
            location.m_shopFaction.Value = faction;
        MelonLogger.Msg($"[LorbeRio] [Shops] placed {ms.FullId} at {pos0:F2} {(string.IsNullOrEmpty(def.After) ? "next to" : "in the row after")} {frame.name}{floorNote}{(seller != null ? $", sold by {ShopScene.SellerId(seller)} ({faction})" : "")}");
        // the host stocks the slot itself if the scene's own stocking has passed it by
        MelonCoroutines.Start(StockIfMissed(location, ms.FullId));
        return true;
    }

    /// <summary>The ground under a position, by a ray from 1 m above reaching 2 m down: the nearest collider that
    /// is neither a trigger nor part of a network object. A miss leaves the position untouched.</summary>
    private static bool TryFloorUnder(Vector3 at, out Vector3 ground, out string? hitName)
    {
        ground = at;
        hitName = null;
        // The ray runs from 1 m above to 1 m below the point, over all layers, with triggers
        // ignored. For example, at y = 5 it covers 6 down to 4. RaycastAll returns hits unordered,
        // hence the nearest-distance search.
        var hits = Physics.RaycastAll(at + Vector3.up, Vector3.down, 2f, ~0, QueryTriggerInteraction.Ignore);
        if (hits is null)
            return false;
        float best = float.MaxValue;
        foreach (var h in hits)
        {
            var col = h.collider;
            // Colliders on network objects (slots, items, characters) are never taken as the
            // floor.
            if (col == null || col.isTrigger || col.GetComponentInParent<NetworkObject>() != null)
                continue;
            if (h.distance < best)
            {
                best = h.distance;
                ground = h.point;
                hitName = col.gameObject.name;
            }
        }
        return hitName != null;
    }

    /// <summary>A place at one end of the seller's row of slots, past any slots already placed at that end.</summary>
    private static bool PlaceAtSide(NpcSpawner seller, bool right, string fullId, out ShopLocation? end, out Vector3 pos, out string why)
    {
        end = null;
        pos = default;
        // The library's own slots are left out so the row's ends stay those of the seller's
        // original slots.
        var own = OwnSlots(seller);
        var ownPositions = own.Select(s =>
        {
            var p = s.transform.position;
            return new[] { p.x, p.y, p.z };
        }).ToList();
        var position = seller.transform.position;
        var sellerPos = new[] { position.x, position.y, position.z };
        if (!SlotRow.TryEndOnSide(ownPositions, sellerPos, right, out int row, out why))
            return false;
        end = own[row];
        // past this end's earlier placed slots that are still in the scene
        string endId = ShopScene.SlotId(end);
        // Counts earlier slots placed at the same end that are still in the scene, excluding this
        // id so that re-placing it keeps its index. With two such slots, this one takes the third
        // place.
        int siblings = _placedAfter.Count(kv => kv.Value == endId && kv.Key != fullId && ShopScene.FindSlot(kv.Key) != null);
        if (!SlotRow.TryPlaceAtSide(ownPositions, sellerPos, right, siblings + 1, out var placed, out _, out why))
            return false;
        // Recorded only on success, so a failed placement does not push later slots further out.
        _placedAfter[fullId] = endId;
        pos = new Vector3(placed[0], placed[1], placed[2]);
        return true;
    }

    /// <summary>The seller's own slots: the library's placed slots are left out.</summary>
    private static List<ShopLocation> OwnSlots(NpcSpawner? seller)
    {
        if (seller?.m_itemsForSale == null)
            return new List<ShopLocation>();
        // The prefix matches the name given to placed slots in SpawnOne.
        return seller.m_itemsForSale.Where(s => s != null && !s.gameObject.name.StartsWith(ShopScene.ModSlotPrefix)).ToList()!;
    }

    /// <summary>The next place in the after slot's row, along the seller's own slots, past any earlier
    /// slots placed after the same slot.</summary>
    private static bool PlaceAfter(ShopLocation after, NpcSpawner? seller, string fullId, string afterId, out Vector3 pos, out string why)
    {
        pos = default;
        if (seller?.m_itemsForSale == null)
        {
            why = "it has no seller, so there is no row to follow";
            return false;
        }
        var row = new List<float[]>();
        int from = -1;
        foreach (var s in OwnSlots(seller))
        {
            // Compares the underlying native objects, since two interop wrappers of one object
            // need not be the same reference.
            if (s.Pointer == after.Pointer)
                from = row.Count;
            var p = s.transform.position;
            row.Add(new[] { p.x, p.y, p.z });
        }
        if (from < 0)
        {
            why = $"it is not one of the slots of {ShopScene.SellerId(seller)}";
            return false;
        }
        // Same sibling rule as at a row end: earlier slots after this one, still present, not
        // counting this id.
        int siblings = _placedAfter.Count(kv => kv.Value == afterId && kv.Key != fullId && ShopScene.FindSlot(kv.Key) != null);
        if (!SlotRow.TryPlaceAfter(row, from, siblings + 1, out var placed, out why))
            return false;
        _placedAfter[fullId] = afterId;
        pos = new Vector3(placed[0], placed[1], placed[2]);
        return true;
    }

    /// <summary>Stocks a placed slot that has no item yet: waits (at most 20 s) until another spawned slot of the
    /// loaded scenes has its item, then runs the slot's own CreateShopItems if it is still empty.</summary>
    private static System.Collections.IEnumerator StockIfMissed(ShopLocation slot, string id)
    {
        float deadline = Time.realtimeSinceStartup + 20f;
        while (Time.realtimeSinceStartup < deadline)
        {
            if (slot == null || !IsHost)
                yield break;
            if (slot.CurrentShopItem != null)
                yield break; // the scene's own stocking reached it after all
            // The signal is another slot getting its item, since the scene's stocking runs for all
            // of its slots.
            if (ShopScene.SlotsInLoadedScenes().Any(s => s != null && s.GetInstanceID() != slot.GetInstanceID()
                && s.IsSpawned && s.CurrentShopItem != null))
                break; // the rest of this round's shops have their items
            yield return new WaitForSeconds(0.5f);
        }
        // One more second lets the scene's stocking reach this slot before the library steps in.
        yield return new WaitForSeconds(1f);
        // Checked again after the wait: the slot may be gone, the host role lost, or the item
        // already set.
        if (slot == null || !IsHost || slot.CurrentShopItem != null)
            yield break;
        slot.StartCoroutine(slot.CreateShopItems());
        MelonLogger.Msg($"[LorbeRio] [Shops] {id}: stocked by the library (placed after the scene's own slots were stocked).");
    }

    private static void AppendToSeller(NpcSpawner seller, ShopLocation slot)
    {
        var old = seller.m_itemsForSale;
        // Interop arrays have a fixed length, so the list is copied into one that is one longer,
        // with the new slot last.
        var fresh = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ShopLocation>(old.Length + 1);
        for (int i = 0; i < old.Length; i++)
            fresh[i] = old[i];
        fresh[old.Length] = slot;
        seller.m_itemsForSale = fresh;
    }
}
