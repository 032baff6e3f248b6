using Il2Cpp;
using Il2CppEntities;
using Il2CppGame.Gameplay;
using Il2CppGame.Spawning;
using Il2CppInventory;
using Il2CppInterop.Runtime;
using MelonLoader;
using LorbeRio.Shops.Model;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode;

using Component = UnityEngine.Component;

namespace LorbeRio.Shops;

// The wandering dungeon merchants. A stall is a scene object named EntranceCave_Shopkeeper_##, its shelf row the ShopLocation slots among its children. Who trades at a stall is drawn the first time it is seen and kept: the mods' merchant classes by their chances, else the game's own. A mod merchant's seller is named, dressed by its look and given its hand items; it costs no faction reputation on death.
internal static class MerchantStalls
{
    public const string PresetPrefix = "EntranceCave_Shopkeeper_";
    public const string DungeonScene = "GameScene";

    // The mods' merchant classes this run, from code and from files. Empty when nobody added a merchant.
    private static readonly List<MerchantClass> _fromCode = [];
    private static List<MerchantClass> _all = [];
    public static IReadOnlyList<MerchantClass> Classes => _all;

    // One mod's merchants, added from code. False if they are not used.
    public static bool Add(MerchantClass given)
    {
        var mine = given?.Copy();
        var problems = MerchantDraw.Validate(mine);
        // Only one class per mod from code; a second one is refused whole.
        if (mine?.ModId != null && _fromCode.Any(x => x.ModId == mine.ModId)) problems.Add("this mod has its class already (one mod = one class; put all merchants in it)");
        foreach (var p in problems) MelonLogger.Error($"[LorbeRio] [Shops] merchants of '{mine?.ModId}': {p}; they are not used.");
        if (problems.Count > 0) return false;
        _fromCode.Add(mine);
        // Rebuilt at once so the new class joins the file classes and gets its settings entry.
        Rebuild(ShopsPlugin.Instance?.Catalog);
        return true;
    }

    public static void Rebuild(ShopCatalog catalog)
    {
        // Code classes go in first, so a file class for the same mod is the one dropped.
        var all = new List<MerchantClass>(_fromCode);
        foreach (var c in MerchantDraw.FromFiles(catalog, PresetPrefix))
        {
            var problems = MerchantDraw.Validate(c);
            if (all.Any(x => x.ModId == c.ModId)) problems.Add("the mod has a class of its own from code; the file's sellers are left out");
            // Keyed by mod and problem, so repeated rebuilds report each problem only once.
            foreach (var p in problems) if (_reported.Add(c.ModId + p)) MelonLogger.Error($"[LorbeRio] [Shops] \"sellers\" of '{c.ModId}': {p}; they are not used.");
            if (problems.Count == 0) all.Add(c);
        }
        _all = all;
        // Add skips mods it already has, so rebuilding does not touch existing entries.
        foreach (var c in all) MerchantSettings.Add(c);
        ShopsPage.Changed();
    }

    // Forgets every stall's draw and every seller.
    public static void Reset()
    {
        _stalls.Clear();
        _sellers.Clear();
    }

    // A fresh scene's NPCs are looked up again.
    public static void OnSceneLoaded() => _sellers.Clear();

    internal sealed class Stall
    {
        public string Name; // what follows EntranceCave_Shopkeeper_
        public MerchantClass Class; // null: the game's own stall
        public MerchantDef Merchant; // the one drawn for it; null when the game's own
        public string Look; // the look the merchant gave when drawn, if any
        public List<PoolEntry> Goods; // their goods in shelf order; null for a merchant from a file or without goods
        public List<int> Row; // the stall's slot ids, left to right; slots seen later are added at the end
        public Transform Root;

        public bool Ours => Merchant != null;
        public string FullId => Ours ? Class.ModId + ":" + Merchant.Id : null;
    }
    private static readonly Dictionary<int, Stall> _stalls = []; // stall object instance id -> its draw
    private static readonly Dictionary<ulong, Stall> _sellers = []; // NPC network object id -> its stall, null when not ours
    private static readonly HashSet<string> _reported = new(StringComparer.Ordinal); // problems reported, once each

    public static Stall Of(Transform part)
    {
        // With no classes, or outside the dungeon scene, nothing is a stall and the game keeps its
        // own merchants.
        if (_all.Count == 0 || SceneManager.GetActiveScene().name != DungeonScene) return null;
        // The nearest ancestor named with the prefix is the stall, so any part of it finds the
        // same draw.
        for (var t = part; t != null; t = t.parent)
        {
            if (!t.name.StartsWith(PresetPrefix, StringComparison.Ordinal)) continue;
            var id = t.gameObject.GetInstanceID();
            // Drawn once per stall object and kept until Reset. Later lookups never redraw.
            if (!_stalls.TryGetValue(id, out var s)) _stalls[id] = s = Decide(t);
            return s;
        }
        return null;
    }

    private static Stall Decide(Transform root)
    {
        var s = new Stall { Name = ShopScene.CleanName(root.name)[PresetPrefix.Length..], Root = root };
        var looks = new Dictionary<MerchantDef, string>();
        s.Row = RowOf(root);
        // A stall with no shelf slots puts no limit on how many places goods may need.
        var places = s.Row.Count > 0 ? s.Row.Count : int.MaxValue;
        // Ready runs for each candidate during the draw and records its look. The look kept is
        // therefore the one given when that merchant was drawn.
        var outcome = MerchantDraw.Draw(_all, s.Name, MerchantSettings.Ceiling, MerchantSettings.ChanceOf, (c, m) => Ready(c, m, places, looks), ShopRuntime.NextRandom);
        if (outcome.Merchant != null)
        {
            s.Class = outcome.Class;
            s.Merchant = outcome.Merchant;
            looks.TryGetValue(outcome.Merchant, out s.Look);
            // Goods are ordered from the loaded ones only, fitted to the stall's place count.
            if (!outcome.Merchant.FromFile && outcome.Merchant.Goods.Count > 0) s.Goods = MerchantDraw.GoodsOrder(Loaded(outcome.Merchant), places, ShopRuntime.NextRandom);
        }
        // Shares are logged as percentages; for example, a share of 0.25 shows as "25%".
        MelonLogger.Msg($"[LorbeRio] [Shops] merchant stall {s.Name}: {s.FullId ?? "the game's own"} ({string.Join(", ", outcome.Shares.Select(x => $"{x.Class.ModId} {100 * x.Share:0.#}%").Concat(new[] { $"the game's own {100 * outcome.GameShare:0.#}%" }))})");
        return s;
    }

    // The merchant's goods that are loaded right now.
    private static List<PoolEntry> Loaded(MerchantDef m) => m.Goods.Where(g => ShopScene.ResolveItemPrefab(g.Item) != null).ToList();

    // The shelf slots of a stall, left to right; inactive ones are left out when any is active.
    private static List<int> RowOf(Transform root)
    {
        var slots = root.GetComponentsInChildren<ShopLocation>(true).ToList();
        // Inactive slots count only when the stall has no active ones.
        if (slots.Any(x => x.gameObject.activeInHierarchy)) slots.RemoveAll(x => !x.gameObject.activeInHierarchy);
        // Sorted by x in the stall's own space, so the order follows the stall's facing, not the
        // world axes.
        return slots.OrderBy(x => root.InverseTransformPoint(x.transform.position).x).Select(x => x.GetInstanceID()).ToList();
    }

    // The merchant's good for one slot of their stall; a slot not in the row is added at its end. Null when they have no good for it.
    public static PoolEntry GoodAt(Stall s, ShopLocation slot)
    {
        var at = slot.GetInstanceID();
        // A slot found after the draw is appended, so its index, and its good, stay fixed from
        // then on.
        if (!s.Row.Contains(at)) s.Row.Add(at);
        var i = s.Row.IndexOf(at);
        // Slots past the end of the goods list get no good.
        return i < s.Goods.Count ? s.Goods[i] : null;
    }

    // Can this merchant trade here? Their loaded goods must fit the stall's places (with what comes with them), and a look, if they have one, must be given now.
    private static bool Ready(MerchantClass c, MerchantDef m, int places, Dictionary<MerchantDef, string> looks)
    {
        var who = c.ModId + ":" + m.Id;
        // Merchants from files, and those without goods, skip the goods checks.
        if (!m.FromFile && m.Goods.Count > 0)
        {
            foreach (var g in m.Goods)
            {
                var prefab = ShopScene.ResolveItemPrefab(g.Item);
                if (prefab == null) ShopChecks.NotLoaded(g.Item, who);
                else ShopChecks.CheckPrice(g.Item, prefab, who);
            }
            var loaded = Loaded(m);
            var feasible = new List<PoolEntry>();
            var fits = false; // at least one good the stall has room for, with what comes with it
            foreach (var good in loaded.Where(g => WeightedPick.Usable(g.Weight)))
            {
                // Together gives the good plus what comes with it. If that set needs more places
                // than the stall has, only that good is left out here.
                var need = MerchantDraw.Together(good, loaded, feasible).Count;
                if (need <= places) fits = true;
                else Once($"{who}|{good.Item}|{places}", $"merchant {who}: {good.Item} and what comes with it need {need} places, the stall has {places}; it is left out there.");
            }
            // One fitting good is enough for the merchant to come.
            if (!fits)
            {
                Once(who + "|goods", $"merchant {who}: none of their goods {(loaded.Count == 0 ? "is loaded" : "can be put out here")}; they do not come.");
                return false;
            }
        }
        if (m.Look == null) return true;
        string look;
        // Look is called at draw time. A throw or an empty answer keeps the merchant out of this
        // draw only.
        try { look = m.Look(); }
        catch (Exception e) { Once(who + "|look", $"merchant {who}: Look threw {e.GetType().Name}: {e.Message}; they do not come."); return false; }
        if (string.IsNullOrEmpty(look)) { Once(who + "|nolook", $"merchant {who}: no look now; they do not come."); return false; }
        looks[m] = look;
        return true;
    }

    private static void Once(string key, string text)
    {
        // Each key warns once per run; Reset does not clear it.
        if (_reported.Add(key)) MelonLogger.Warning("[LorbeRio] [Shops] " + text);
    }

    // A slot's id: its place in the stall's spawner's items for sale, counted from 1, else its place among the stall's slots.
    public static string SlotId(Stall s, ShopLocation slot)
    {
        var spawner = s.Root != null ? s.Root.GetComponentInChildren<NpcSpawner>(true) : null;
        var at = 0;
        if (spawner != null && spawner.m_itemsForSale != null)
            for (var i = 0; i < spawner.m_itemsForSale.Length; i++)
                if (spawner.m_itemsForSale[i] != null && spawner.m_itemsForSale[i].Pointer == slot.Pointer) { at = i + 1; break; }
        // If no spawner lists the slot, its place among all ShopLocations is used, from 1. A slot
        // found in neither gives 0.
        if (at == 0 && s.Root != null)
            at = Array.IndexOf(s.Root.GetComponentsInChildren<ShopLocation>(true).Select(x => x.Pointer).ToArray(), slot.Pointer) + 1;
        return ShopCatalog.SellerSlotId(s.FullId, at);
    }

    // The stall of a seller, if it is one of ours: the stall of the spawner whose network instance this NPC is. Host only.
    public static Stall StallOf(NPCEntity npc)
    {
        if (npc == null || _all.Count == 0 || !ShopRuntime.IsHost) return null;
        var networkObject = npc.GetComponent<NetworkObject>();
        if (networkObject == null || !networkObject.IsSpawned) return null;
        // Cached per network id, including null for sellers that are not ours.
        if (_sellers.TryGetValue(networkObject.NetworkObjectId, out var known)) return known;
        // Matched by the native pointer of the spawner's network instance against this NPC's
        // NetworkObject.
        var spawner = UnityEngine.Object.FindObjectsOfType<NpcSpawner>().FirstOrDefault(x => x != null && x.m_networkInstance != null && x.m_networkInstance.Pointer == networkObject.Pointer);
        var s = spawner != null ? Of(spawner.transform) : null;
        return _sellers[networkObject.NetworkObjectId] = s != null && s.Ours ? s : null;
    }

    public static void BeforeSeller(NPCEntity npc)
    {
        var s = StallOf(npc);
        if (s == null) return;
        // A default Faction means killing the seller costs no faction reputation.
        npc.m_decreaseFactionReputationOnDeath = default(Faction);
        if (s.Merchant.Name != null) npc.m_npcName = s.Merchant.Name;
        if (s.Look == null) return;
        if (npc.Appearance == null)
        {
            MelonLogger.Error($"[LorbeRio] [Shops] {s.FullId}: the seller of the {s.Name} stall cannot be dressed (no goblin of parts on this build); they keep their own look.");
            return;
        }
        npc.m_useCosmetics = true;
        // Random cosmetics are turned off so the predefined look is the one applied.
        npc.m_useRandomCosmetics = false;
        npc.m_predefinedCosmeticsJson = s.Look;
    }

    public static void BeforeEquipment(EnemyInventory inventory)
    {
        var npc = inventory != null ? inventory.GetComponent<NPCEntity>() : null;
        var s = npc != null ? StallOf(npc) : null;
        if (s == null || s.Look == null) return;
        // With a look, torso, head and back are left empty, and the hands hold only the merchant's
        // own items.
        inventory.m_torsoSlot = null;
        inventory.m_headSlot = null;
        inventory.m_backSlot = null;
        inventory.m_leftHandSlot = InHand(s, s.Merchant.LeftHand);
        inventory.m_rightHandSlot = InHand(s, s.Merchant.RightHand);
    }

    // One of their hand items as a loot table holding just that item; null leaves the hand empty.
    private static InventoryLootTable InHand(Stall s, string id)
    {
        if (id == null) return null;
        var found = ShopScene.ResolveItemPrefab(id);
        var item = found != null ? found.GetComponent<InventoryItem>() : null;
        if (item == null) { Once(s.FullId + "|" + id, $"merchant {s.FullId}: {id} for their hand is not loaded; the hand stays empty."); return null; }
        // A fresh one-item table is made on every call.
        var table = ScriptableObject.CreateInstance<InventoryLootTable>();
        table.Items = new Il2CppSystem.Collections.Generic.List<InventoryItem>();
        table.Items.Add(item);
        return table;
    }
}
