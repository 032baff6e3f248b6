// The host program: plays the game and MelonLoader so that the mod runs as it would in the game.
// dotnet run --project stubs/Host -- <gameRoot> [script]; commands come one a line from the script
// or standard input ('#' starts a comment). See the README for the commands.
using System.Diagnostics;
using System.Reflection;
using GameStandIn;
using Il2CppEntities;
using Il2CppGame.Gameplay;
using Il2CppGame.Networking;
using LorbeRio.Shops;
using MelonLoader;
using MelonLoader.Utils;
using POGMods.Config;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host;

public static class Program
{
    private const float Step = 1f / 60f;
    private static bool _spawnScenePending;
    private static readonly Stopwatch _clock = new();
    private static long _networkFrames;

    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Host <gameRoot> [script]");
            return 2;
        }
        MelonEnvironment.GameRootDirectory = Path.GetFullPath(args[0]);
        Directory.CreateDirectory(MelonEnvironment.ModsDirectory);
        Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);

        GameWorld.Persistent();
        GameWorld.Assets();
        NetworkManager.LoadSceneRequested = name => LoadScene(name);
        NetworkHandler.SceneLoader = name => LoadScene(name);

        var assemblies = new List<Assembly> { typeof(LorbeRio.Core.Plugin).Assembly, typeof(ShopsMod).Assembly, typeof(Program).Assembly };
        foreach (var dll in Directory.EnumerateFiles(MelonEnvironment.ModsDirectory, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            assemblies.Add(Assembly.LoadFrom(dll));
        Melons.Start(assemblies);

        using var input = args.Length > 1 ? new StreamReader(args[1]) : new StreamReader(Console.OpenStandardInput());
        string line;
        while ((line = input.ReadLine()) != null)
        {
            int hash = line.IndexOf('#');
            line = (hash >= 0 ? line[..hash] : line).Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            if (!Run(line)) break;
        }
        Melons.Quit();
        NetworkManager.Singleton.Shutdown();
        return 0;
    }

    /// <summary>One command; false ends the program.</summary>
    private static bool Run(string line)
    {
        var (cmd, rest) = line.IndexOf(' ') is var sp and > 0 ? (line[..sp], line[(sp + 1)..].Trim()) : (line, "");
        var nm = NetworkManager.Singleton;
        switch (cmd)
        {
            case "quit": return false;
            case "host":
                nm.StartHost(rest.Length > 0 ? int.Parse(rest) : 0);
                _clock.Start();
                Console.WriteLine(rest.Length > 0 ? $"hosting on 127.0.0.1:{rest}" : "hosting alone");
                break;
            case "join":
                Console.WriteLine(nm.StartClient(int.Parse(rest)) ? $"joining 127.0.0.1:{rest}" : "no host on 127.0.0.1:" + rest);
                _clock.Start();
                for (int i = 0; i < 600 && !nm.IsConnectedClient; i++) Frame();
                break;
            case "scene":
                if (nm.IsServer || !nm.IsListening) LoadScene(rest);
                else Console.WriteLine("only the host loads scenes");
                break;
            case "wait":
                // Time passes in fixed 1/60 s frames, so "wait 0.5" rounds 0.5 / Step to 30 frames
                // however long they really take. Unity's frames follow the real clock instead.
                // Only a networked game sleeps in Frame to keep pace with real time.
                for (int i = (int)Math.Round(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture) / Step); i > 0; i--) Frame();
                break;
            case "end":
                GameMode_Round.Instance.EndRound();
                Console.WriteLine("the round ended");
                break;
            case "slots": Slots(); break;
            case "npcs": Npcs(); break;
            case "config": Config(); break;
            case "slider": Slider(rest); break;
            default:
                if (!DevCommands.Run(cmd, rest)) Console.WriteLine("unknown command: " + cmd);
                break;
        }
        return true;
    }

    internal static void LoadScene(string name)
    {
        if (!GameWorld.TryGetScene(name, out var build))
        {
            Console.WriteLine("no scene " + name);
            return;
        }
        World.LoadScene(name, build);
        var nm = NetworkManager.Singleton;
        if (nm.IsServer && !GameMode_Round.Instance.m_gameStarted) GameMode_Round.Instance.StartRound();
        Melons.SceneWasLoaded(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex, name);
        nm.OnHostSceneLoaded(name);
        // As the game does, the host spawns the scene's network objects on a later frame.
        _spawnScenePending = nm.IsServer;
        Console.WriteLine("loaded " + name);
    }

    /// <summary>One frame of the game.</summary>
    internal static void Frame()
    {
        World.Advance(Step);
        var nm = NetworkManager.Singleton;
        nm.Poll();
        if (_spawnScenePending)
        {
            _spawnScenePending = false;
            nm.SpawnSceneObjects();
        }
        Melons.Update();
        Coroutines.Tick();
        GUI.BeginFrame();
        Melons.GUI();
        GUI.EndFrame();
        Input.SetFrame(Array.Empty<KeyCode>(), Array.Empty<KeyCode>(), "");
        // With another game on the line, the clock keeps to real time.
        if (nm.IsNetworked)
        {
            var ahead = ++_networkFrames * Step * 1000 - _clock.ElapsedMilliseconds;
            if (ahead > 0) Thread.Sleep((int)ahead);
        }
    }

    /// <summary>Every shop slot of the loaded scene as this game shows it.</summary>
    private static void Slots()
    {
        foreach (var (id, slot) in ShopScene.SlotsInLoadedScenes().Select(s => (ShopScene.SlotId(s), s)).OrderBy(x => x.Item1, StringComparer.Ordinal))
            Console.WriteLine($"slot {id} | {(slot.CurrentShopItem != null ? slot.CurrentShopItem.m_itemID : "empty")} | tag {(slot.PriceTagShown ? "shown" : "hidden")}"
                + $" | seller {(slot.m_shopKeeper != null ? ShopScene.SellerId(slot.m_shopKeeper) : "-")}");
    }

    /// <summary>Every spawned NPC: name, cosmetics, hand items, merchant.</summary>
    private static void Npcs()
    {
        foreach (var npc in Object.FindObjectsOfType<NPCEntity>().Where(n => n.IsSpawned).OrderBy(n => n.NetworkObjectId))
        {
            var gear = npc.GetComponent<EnemyInventory>()?.Equipped;
            string Hand(string slot) => gear != null && gear.TryGetValue(slot, out var i) ? i.m_itemID : "-";
            Console.WriteLine($"npc {npc.ShownName} | cosmetics {npc.Appearance?.AppliedCosmetics ?? "-"} | hands {Hand("leftHand")} / {Hand("rightHand")}"
                + $" | merchant {ShopsApi.MerchantOf(npc) ?? "-"}");
        }
    }

    private static void Config()
    {
        foreach (var (page, (entries, _)) in POGConfig.Pages)
        {
            Console.WriteLine("page " + page);
            foreach (var e in entries)
                Console.WriteLine(e is OptionsSliderEntry s
                    ? $"  slider {s.Label}: {string.Join(" | ", s.Options)} = {s.Options[s.Current]}"
                    : "  header " + e.Label);
        }
    }

    /// <summary>"slider &lt;label&gt; &lt;option&gt;": moves that slider to that option.</summary>
    private static void Slider(string rest)
    {
        foreach (var s in POGConfig.Pages.Values.SelectMany(p => p.Entries).OfType<OptionsSliderEntry>())
        {
            if (!rest.StartsWith(s.Label + " ")) continue;
            var option = Array.IndexOf(s.Options, rest[(s.Label.Length + 1)..]);
            if (option < 0) continue;
            s.Move(option);
            Console.WriteLine($"moved {s.Label} to {s.Options[option]}");
            return;
        }
        Console.WriteLine("no such slider or option: " + rest);
    }
}
