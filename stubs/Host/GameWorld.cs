// Stand-in for the game's content, built by the host program: the prefabs and assets outside any
// scene, the scenes the mod's jobs run in, and the game's persistent objects. Blank placeholders
// stand wherever the game would have art.
using GameStandIn;
using Il2Cpp;
using Il2CppEntities;
using Il2CppGame.Gameplay;
using Il2CppGame.Menu;
using Il2CppGame.Networking;
using Il2CppGame.Spawning;
using Il2CppInventory;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace Host;

internal static class GameWorld
{
    private static uint _hash = 100_000;
    private static readonly Dictionary<string, Action> _scenes = new()
    {
        ["PitOfGoblin_InBetween"] = InBetween,
        ["GameScene"] = Dungeon,
        ["PitOfGoblin_Lobby"] = Floor,
        ["PitOfGoblin_DarkBurg"] = Floor,
    };

    public static bool TryGetScene(string name, out Action build) => _scenes.TryGetValue(name, out build);

    /// <summary>The game's objects kept across scenes: network manager, handler, pause menu, round, player camera.</summary>
    public static void Persistent()
    {
        World.Persistent("NetworkManager").AddComponent<NetworkManager>();
        World.Persistent("NetworkHandler").AddComponent<NetworkHandler>().m_persistentPlayer = new AssetReferenceGameObject("prefab-player");
        var menu = World.Persistent("PauseMenu").AddComponent<NetworkMenu>();
        menu.m_canvas = Child(menu.gameObject, "Canvas", Vector3.zero).AddComponent<Canvas>();
        World.Persistent("GameMode").AddComponent<GameMode_Round>();
        var cam = World.Persistent("PlayerCamera");
        cam.transform.position = new Vector3(0, 1.6f, -2);
        // Unity's Camera has no IsMain flag; there, Camera.main finds the first enabled camera
        // tagged MainCamera.
        cam.AddComponent<Camera>().IsMain = true;
    }

    /// <summary>The game's prefabs and assets: items, slots, the merchant, loot tables.</summary>
    public static void Assets()
    {
        var apple = Item("Apple", 5, "item-apple");
        var sword = Item("Sword", 40, "item-sword");
        var potion = Item("Potion", 12, "item-potion");
        var rock = Item("Rock", 0, "item-rock");
        Table("loot-fruit", apple, potion, apple);
        Table("loot-arms", sword, rock);
        SlotPrefab("ShopLocation", new Vector3(0, 0.25f, 0.2f), true);
        SlotPrefab("ShopLocationSlim", new Vector3(0, 0.05f, 0.3f), true);
        // A slot prefab the game does not register as a network prefab.
        SlotPrefab("ShopLocationProp", new Vector3(0, 0.25f, 0.2f), false);

        var npc = NetPrefab(World.Prefab("Merchant"));
        npc.gameObject.AddComponent<NPCEntity>().m_npcName = "Wandering Merchant";
        npc.gameObject.AddComponent<NpcAppearance>();
        var gear = npc.gameObject.AddComponent<EnemyInventory>();
        gear.m_torsoSlot = Table("loot-merchant-torso", potion);
        gear.m_leftHandSlot = Table("loot-merchant-hand", sword);
        // Unity's Addressables has no Register method; there, assets are found through content
        // catalogs, and a key that no catalog holds fails to load.
        Addressables.Register("prefab-merchant", npc.gameObject);
        Addressables.Register("prefab-player", NetPrefab(World.Prefab("PersistentPlayer")).gameObject);
    }

    public static InventoryItem Item(string name, int price, string guid, string id = null, float tilt = 0)
    {
        var go = World.Prefab(name);
        go.transform.localRotation = Quaternion.Euler(tilt, 0, 0);
        NetPrefab(go);
        go.AddComponent<ClientNetworkParenting>();
        var model = Child(go, "Model", Vector3.zero);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        model.AddComponent<MeshRenderer>();
        var item = go.AddComponent<InventoryItem>();
        item.m_itemID = id ?? name;
        item.m_shopCost = price;
        if (guid != null) Addressables.Register(guid, go);
        return item;
    }

    private static InventoryLootTable Table(string guid, params InventoryItem[] items)
    {
        var t = ScriptableObject.CreateInstance<InventoryLootTable>();
        t.name = guid;
        t.Items = new Il2CppSystem.Collections.Generic.List<InventoryItem>();
        foreach (var i in items) t.Items.Add(i);
        Addressables.Register(guid, t);
        return t;
    }

    private static NetworkObject NetPrefab(GameObject go, bool register = true)
    {
        var no = go.AddComponent<NetworkObject>();
        no.GlobalObjectIdHash = ++_hash;
        if (register) NetworkManager.Singleton.NetworkConfig.Prefabs.NetworkPrefabOverrideLinks[no.GlobalObjectIdHash] = new NetworkPrefab { Prefab = go };
        return no;
    }

    private static void SlotPrefab(string name, Vector3 tag, bool registered)
        => Slot(NetPrefab(World.Prefab(name), registered).gameObject, tag);

    /// <summary>A shop slot's parts: the slot, its price tag with its text, its item holder.</summary>
    private static ShopLocation Slot(GameObject go, Vector3 tag)
    {
        var slot = go.AddComponent<ShopLocation>();
        var priceTag = Child(go, "PriceTag", tag);
        slot.m_priceTagText = Child(priceTag, "Text", Vector3.zero).AddComponent<TextMesh>();
        slot.m_itemHolder = Child(go, "ItemHolder", new Vector3(0, 0.05f, 0)).transform;
        return slot;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    private static GameObject Placed(string name, Transform parent, Vector3 local, float yaw = 0)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        go.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        return go;
    }

    private static ShopLocation SceneSlot(string name, Transform parent, Vector3 local, float yaw, string prefabGuid, string lootGuid, Faction faction = Faction.None)
    {
        var go = Placed(name, parent, local, yaw);
        go.AddComponent<NetworkObject>().GlobalObjectIdHash = ++_hash;
        var slot = Slot(go, new Vector3(0, 0.25f, 0.2f));
        if (prefabGuid != null) slot.m_networkPrefabRef = new AssetReferenceGameObject(prefabGuid);
        if (lootGuid != null) slot.m_lootTableRef = new AssetReference(lootGuid);
        slot.m_shopFaction = new NetworkVariable<Faction>(faction);
        return slot;
    }

    private static NpcSpawner Seller(string name, Transform parent, Vector3 local, float yaw, string flag, string npcGuid, params ShopLocation[] slots)
    {
        var go = Placed(name, parent, local, yaw);
        go.AddComponent<NetworkObject>().GlobalObjectIdHash = ++_hash;
        var seller = go.AddComponent<NpcSpawner>();
        seller.m_npcFlag = flag;
        if (npcGuid != null) seller.m_networkPrefabRef = new AssetReferenceGameObject(npcGuid);
        seller.m_itemsForSale = slots;
        foreach (var s in slots) s.m_shopKeeper = seller;
        return seller;
    }

    private static void Box(string name, Transform parent, Vector3 local, Vector3 size)
        => Placed(name, parent, local).AddComponent<BoxCollider>().size = size;

    private static void Floor() => Box("Floor", null, new Vector3(0, -0.1f, 0), new Vector3(40, 0.2f, 40));

    /// <summary>A road shop: a seller with a row of three slots on a counter, a slot without a
    /// seller, and a rack of two slots of one name.</summary>
    private static void InBetween()
    {
        Floor();
        var shops = Placed("Shops", null, Vector3.zero).transform;
        Box("Counter", shops, new Vector3(0, 0.425f, 0.8f), new Vector3(1.6f, 0.85f, 0.5f));
        var a = SceneSlot("Stand_A", shops, new Vector3(-0.5f, 0.9f, 0.8f), 180, "item-sword", null, Faction.Goblins);
        var b = SceneSlot("Stand_B", shops, new Vector3(0, 0.9f, 0.8f), 180, null, "loot-fruit", Faction.Goblins);
        var c = SceneSlot("Stand_C", shops, new Vector3(0.5f, 0.9f, 0.8f), 180, null, "loot-arms", Faction.Goblins);
        Seller("Trader", shops, new Vector3(0, 0, 1.6f), 180, "InBetween_Trader", null, a, b, c);
        SceneSlot("LoneStand", shops, new Vector3(3, 0.9f, 0), 180, null, "loot-fruit");
        var rack = Placed("Rack", shops, new Vector3(-3, 0, 0)).transform;
        Box("RackShelf", rack, new Vector3(0, 0.425f, 0), new Vector3(0.6f, 0.85f, 0.4f));
        SceneSlot("Stand", rack, new Vector3(0, 0.9f, 0), 180, null, "loot-arms");
        SceneSlot("Stand", rack, new Vector3(0, 1.4f, 0), 180, null, "loot-arms");
    }

    /// <summary>The dungeon: two merchant stalls, each with its spawner and three shelf slots.</summary>
    private static void Dungeon()
    {
        Floor();
        foreach (var (stall, x) in new[] { ("Smith", 10f), ("Tinkerer", -10f) })
        {
            var root = Placed("EntranceCave_Shopkeeper_" + stall, null, new Vector3(x, 0, 0)).transform;
            var shelves = new[] { -0.5f, 0f, 0.5f }.Select((sx, i) =>
                SceneSlot("Shelf_" + (i + 1), root, new Vector3(sx, 0.9f, 0.5f), 0, null, i == 1 ? "loot-fruit" : "loot-arms")).ToArray();
            Seller("Keeper", root, new Vector3(0, 0, 1), 180, null, "prefab-merchant", shelves);
        }
    }
}
