using Il2Cpp;
using Il2CppEntities;
using Il2CppInterop.Runtime;
using MelonLoader;
using LorbeRio.Shops.Model;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode;

namespace LorbeRio.Shops;

// A merchant seller's name, from the host: a client asks about each NPC spawned in the dungeon and names it as the host's answer says.
internal static class SellerSync
{
    public const string InfoAction = "shops.seller";

    private static bool _badAnswerReported;

    // A client asks the host about every NPC spawned in the dungeon.
    public static void OnClientNpcSpawned(NPCEntity npc)
    {
        var nm = NetworkManager.Singleton;
        // The host and anything outside the dungeon scene skip this; the host names its own
        // sellers.
        if (npc == null || nm == null || nm.IsServer || SceneManager.GetActiveScene().name != MerchantStalls.DungeonScene) return;
        var networkObject = npc.GetComponent<NetworkObject>();
        if (networkObject != null) SlotSync.AskAbout(networkObject.NetworkObjectId);
    }

    public static void OnInfo(ulong sender, string payload)
    {
        var nm = NetworkManager.Singleton;
        // Answers are accepted only on a client and only from the server.
        if (nm == null || nm.IsServer || sender != NetworkManager.ServerClientId) return; // the server only
        if (!SellerInfo.TryDecode(payload, out var info))
        {
            // An unreadable answer is warned about once per run, then dropped silently.
            if (!_badAnswerReported) MelonLogger.Warning("[LorbeRio] [Shops] The host described a merchant in a form this version cannot read: '" + payload + "'.");
            _badAnswerReported = true;
            return;
        }
        var npc = Npc(nm, info.NetworkId);
        // The NPC may have despawned while the question was on its way.
        if (npc == null) { MelonLogger.Msg("[LorbeRio] [Shops] " + info.FullId + ": the merchant left before the host's answer came."); return; }
        npc.m_npcName = info.Name;
        // m_npcName alone is not shown; SetNameInternal applies it.
        npc.SetNameInternal();
        MelonLogger.Msg($"[LorbeRio] [Shops] {info.FullId}: named '{info.Name}' as on the host.");
    }

    // The host's description of one of its sellers, if ours and named. Null otherwise.
    public static SellerInfo Describe(NetworkManager nm, ulong id)
    {
        // Only sellers that are ours and have a name are described; other NPCs keep the game's
        // naming.
        if (MerchantStalls.StallOf(Npc(nm, id)) is { } s && s.Merchant.Name != null) return new(id, s.FullId, s.Merchant.Name);
        return null;
    }

    /// <summary>
    /// Null when the id is not spawned or its object has already been destroyed.
    /// </summary>
    private static NPCEntity Npc(NetworkManager nm, ulong id)
        => nm.SpawnManager?.SpawnedObjects is {} spawned && spawned.ContainsKey(id) && spawned[id] is {} o && o
            ? o.GetComponent<NPCEntity>() : null;
}
