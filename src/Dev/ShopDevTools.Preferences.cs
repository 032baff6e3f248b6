/*
 * Registers the tools' preference category with an Enabled switch that defaults to off and the mod
 * id being edited. OnUpdate and OnGUI do nothing while these entries are unset, so Init must run
 * first.
 */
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
    static MelonPreferences_Category _cat;
    static MelonPreferences_Entry<bool> _enabled;
    static MelonPreferences_Entry<string> _modPref;

    public static void Init()
    {
        _cat = MelonPreferences.CreateCategory("LorbeRio_ShopTools", "LorbeRio shop tools");
        _enabled = _cat.CreateEntry("Enabled", false, "Shop tools (dev mode)",
            "F7 opens the in-game shop tools while you host a game alone. For mod authors.");
        _modPref = _cat.CreateEntry("Mod", "", "Mod being edited", "Mod id whose shop file the tools edit.");
    }
}
