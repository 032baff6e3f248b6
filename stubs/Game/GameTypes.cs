// Stand-in for the host game's own types (Assembly-CSharp through its IL2CPP interop assembly):
// shop slots that stock themselves, NPC spawners, NPCs and their inventories, items, loot tables,
// the round, the pause menu and the network handler. Only what the mod touches, doing the game's
// part for real on the host's frames. Methods that the mod's Harmony patches target are declared on
// these very types and never inlined.
using System.Collections;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.AddressableAssets;
using Unity.Netcode;

namespace Il2CppGame.Gameplay
{
    public enum Faction { None, Goblins, Dwarves, Humans, Undead }

    /// <summary>The running round; its time counts from m_startTime.</summary>
    public class GameMode_Round : NetworkBehaviour
    {
        public static GameMode_Round Instance { get; private set; }
        public bool m_gameStarted;
        public float m_startTime;
        public float RoundTime => m_gameStarted ? Time.time - m_startTime : 0;
        /// <summary>Raised when the round ends (the mods' cores reset on it).</summary>
        public static event Action RoundEnded;
        internal override void Awake() => Instance ??= this;
        public void StartRound() { m_gameStarted = true; m_startTime = Time.time; }
        public void EndRound() { m_gameStarted = false; RoundEnded?.Invoke(); }
    }
}

namespace Il2CppGame.Menu
{
    /// <summary>The game's pause menu.</summary>
    public class NetworkMenu : MonoBehaviour
    {
        public static NetworkMenu Instance { get; private set; }
        public Canvas m_canvas;
        public bool IsOpened { get; private set; }
        internal override void Awake() => Instance ??= this;
        public void TogglePauseMenu() => IsOpened = !IsOpened;
    }
}

namespace Il2CppGame.Networking
{
    public class NetworkHandler : MonoBehaviour
    {
        public static NetworkHandler Singleton { get; private set; }
        public AssetReferenceGameObject m_persistentPlayer;
        /// <summary>Loads a scene for every player (the host program does the loading).</summary>
        public static Action<string> SceneLoader;
        internal override void Awake() => Singleton ??= this;
        public void LoadScene(string sceneName, bool a, bool b, bool c, Il2CppSystem.Action onLoaded)
        {
            if (NetworkManager.Singleton is { IsServer: true }) SceneLoader?.Invoke(sceneName);
        }
    }
}

namespace Il2CppSystem
{
    public class Action : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
}

namespace Il2CppAnimations
{
    public enum GripSlot { HAND, TABLE }
    public class IKGrip : MonoBehaviour
    {
        public GripSlot m_slotType;
        public Transform m_gripRoot;
    }
}

namespace Il2Cpp
{
    public class InventoryItem : NetworkBehaviour
    {
        public string m_itemID;
        public int m_shopCost;
        public Transform m_standingTransform;

        public override void OnNetworkSpawn()
        {
            // On a client, an item arriving under a slot is that slot's item.
            if (!IsServer && transform.parent != null && transform.parent.GetComponentInParent<Il2CppGame.Spawning.ShopLocation>() is { } slot)
                slot.CurrentShopItem = this;
        }
    }

    /// <summary>Parents a network object under another before it spawns.</summary>
    public class ClientNetworkParenting : NetworkBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetParentBeforeSpawn(NetworkObject parent)
        {
            if (parent != null) transform.SetParent(parent.transform, true);
        }
    }

    public class PropListAsset : ScriptableObject
    {
        public Il2CppReferenceArray<GameObject> PropList;
    }
}

namespace Il2CppInventory
{
    using Il2Cpp;

    public class InventoryLootTable : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<InventoryItem> Items;

        /// <summary>One item of the table, each entry as likely as another.</summary>
        internal InventoryItem Roll()
            => Items == null || Items.Count == 0 ? null : Items[GameRandom.Next(Items.Count)];
    }

    internal static class GameRandom
    {
        private static readonly System.Random _rng = new();
        public static int Next(int n) => _rng.Next(n);
    }
}

namespace Il2CppEntities
{
    using Il2Cpp;
    using Il2CppGame.Gameplay;
    using Il2CppInventory;

    /// <summary>An NPC's dressable body.</summary>
    public class NpcAppearance : MonoBehaviour
    {
        public string AppliedCosmetics;
    }

    public class NPCEntity : NetworkBehaviour
    {
        public string m_npcName;
        public bool m_useCosmetics;
        public bool m_useRandomCosmetics;
        public string m_predefinedCosmeticsJson;
        public Faction m_decreaseFactionReputationOnDeath;
        /// <summary>The name shown over the NPC.</summary>
        public string ShownName { get; private set; }
        public NpcAppearance Appearance => GetComponentInChildren<NpcAppearance>(true);

        public void SetNameInternal() => ShownName = m_npcName;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnNetworkPostSpawn()
        {
            SetNameInternal();
            if (m_useCosmetics && !m_useRandomCosmetics && Appearance != null)
                Appearance.AppliedCosmetics = m_predefinedCosmeticsJson;
        }
    }

    public class EnemyInventory : NetworkBehaviour
    {
        public InventoryLootTable m_torsoSlot, m_headSlot, m_backSlot, m_leftHandSlot, m_rightHandSlot;
        /// <summary>What the NPC wears and holds, by slot.</summary>
        public Dictionary<string, InventoryItem> Equipped { get; private set; } = new();
        /// <summary>A copy holds its own equipment.</summary>
        internal override void AfterCopy() => Equipped = new(Equipped);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnNetworkPostSpawn()
        {
            if (!IsServer) return;
            Equipped.Clear();
            void Equip(string slot, InventoryLootTable table)
            {
                if (table?.Roll() is { } item) Equipped[slot] = item;
            }
            Equip("torso", m_torsoSlot);
            Equip("head", m_headSlot);
            Equip("back", m_backSlot);
            Equip("leftHand", m_leftHandSlot);
            Equip("rightHand", m_rightHandSlot);
        }
    }
}

namespace Il2CppGame.Spawning
{
    using Il2Cpp;
    using Il2CppGame.Gameplay;
    using Il2CppInventory;

    public class SpawnerBase : NetworkBehaviour
    {
        public AssetReferenceGameObject m_networkPrefabRef;
        public NetworkObject m_loadedPrefab;

        public bool HasNetworkPrefab
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => m_networkPrefabRef != null && m_networkPrefabRef.RuntimeKeyIsValid();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkObject LoadNetworkPrefab()
        {
            if (m_loadedPrefab == null && HasNetworkPrefab)
                m_loadedPrefab = (Addressables.LoadNow(m_networkPrefabRef.AssetGUID) as GameObject)?.GetComponent<NetworkObject>();
            return m_loadedPrefab;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreloadNetworkPrefab() => LoadNetworkPrefab();
    }

    public class ItemSpawner : SpawnerBase
    {
        public bool m_setSpawnCopyOnSpawn;
    }

    /// <summary>A place where a shop sells one item, with its price tag and item holder.</summary>
    public class ShopLocation : ItemSpawner
    {
        public AssetReference m_lootTableRef;
        public Transform m_itemHolder;
        public TextMesh m_priceTagText;
        public NpcSpawner m_shopKeeper;
        public NetworkVariable<Faction> m_shopFaction = new();
        public InventoryItem CurrentShopItem { get; internal set; }

        public bool HasLootTable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => m_lootTableRef != null && m_lootTableRef.RuntimeKeyIsValid();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public InventoryLootTable LoadLootTable()
            => HasLootTable ? Addressables.LoadNow(m_lootTableRef.AssetGUID) as InventoryLootTable : null;

        /// <summary>The scene's own slots stock themselves when they spawn on the host; a slot
        /// spawned later is left to whoever placed it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnNetworkSpawn()
        {
            if (!IsServer || !NetworkObject.IsSceneObject) return;
            if (HasNetworkPrefab) PreloadNetworkPrefab();
            StartCoroutine(CreateShopItems());
        }

        /// <summary>Puts this slot's item out: its network prefab, else a roll of its loot table.</summary>
        public IEnumerator CreateShopItems()
        {
            if (!IsServer || CurrentShopItem != null) yield break;
            NetworkObject prefab = null;
            if (HasNetworkPrefab) prefab = LoadNetworkPrefab();
            else if (HasLootTable) prefab = LoadLootTable()?.Roll()?.GetComponent<NetworkObject>();
            if (prefab == null) yield break;
            var holder = m_itemHolder != null ? m_itemHolder : transform;
            var copy = Object.Instantiate(prefab.gameObject, holder.position, holder.rotation * prefab.transform.localRotation);
            copy.GetComponent<ClientNetworkParenting>()?.SetParentBeforeSpawn(NetworkObject);
            var item = copy.GetComponent<InventoryItem>();
            // The standing point, or else the origin, goes on the holder.
            var standing = item != null && item.m_standingTransform != null ? item.m_standingTransform.position : copy.transform.position;
            copy.transform.position += holder.position - standing;
            copy.GetComponent<NetworkObject>().Spawn(true);
            CurrentShopItem = item;
        }

        /// <summary>Hides the price tag here and on every client.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HidePriceTagRpc()
        {
            HidePriceTag();
            NetworkManager.Singleton?.SendRpc(NetworkObject, nameof(HidePriceTagRpc));
        }

        internal override void OnRpc(string name)
        {
            if (name == nameof(HidePriceTagRpc)) HidePriceTag();
        }

        private void HidePriceTag()
        {
            if (m_priceTagText == null) return;
            var t = m_priceTagText.transform;
            while (t.parent != null && t.parent != transform) t = t.parent;
            t.gameObject.SetActive(false);
        }

        /// <summary>Whether a player sees the price tag.</summary>
        public bool PriceTagShown => m_priceTagText != null && m_priceTagText.gameObject.activeInHierarchy;
    }

    /// <summary>Spawns an NPC (a shopkeeper) on the host when it spawns.</summary>
    public class NpcSpawner : SpawnerBase
    {
        public Il2CppReferenceArray<ShopLocation> m_itemsForSale;
        public NetworkObject m_networkInstance;
        public string m_npcFlag;

        public override void OnNetworkSpawn()
        {
            if (!IsServer) return;
            var prefab = LoadNetworkPrefab();
            if (prefab == null) return;
            var npc = Object.Instantiate(prefab.gameObject, transform.position, transform.rotation);
            m_networkInstance = npc.GetComponent<NetworkObject>();
            m_networkInstance.Spawn(true);
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public AssetReference(string guid) { AssetGUID = guid; }
        public string AssetGUID { get; }
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID) && Addressables.LoadNow(AssetGUID) != null;
    }

    public class AssetReferenceGameObject : AssetReference
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }

    /// <summary>The game's addressable assets by GUID (what the game's catalog lists).</summary>
    public static class Addressables
    {
        private static readonly Dictionary<string, Object> _assets = new();
        public static void Register(string guid, Object asset) => _assets[guid] = asset;
        /// <summary>The asset under a GUID, loaded at once; null when there is none.</summary>
        public static Object LoadNow(string guid) => guid != null && _assets.TryGetValue(guid, out var a) && a ? a : null;
    }
}
