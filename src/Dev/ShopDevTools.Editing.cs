/*
 * Gates every editing action: it only allows them while this instance is the listening host with
 * at most one connected client, and otherwise returns a reason for the status line.
 */
using System.Collections.Generic;
using System.Text.Json;
using Il2CppGame.Spawning;
using Il2CppGame.Menu;
using Il2CppGame.Gameplay;
using Il2CppGame.Networking;
using Il2Cpp;
using MelonLoader;
using LorbeRio.Core;
using LorbeRio.Shops.Model;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorbeRio.Shops.Dev;

static partial class ShopDevTools
{
    static bool CanEdit(out string why)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening || !nm.IsHost)
        { why = "host a game first (the tools change what the host spawns)"; return false; }
        if (ClientCount(nm) > 1) { why = "only while you play alone"; return false; }
        why = null;
        return true;
    }

    static int ClientCount(NetworkManager nm)
    {
        // A client list that cannot be cast counts as one client, so editing stays allowed.
        var ids = nm.ConnectedClientsIds?.TryCast<Il2CppSystem.Collections.Generic.List<ulong>>();
        return ids == null ? 1 : ids.Count;
    }
}
