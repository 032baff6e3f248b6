// Stand-in for LorbeRio, the modding core the mod is built on (its own mod in the game): the plugin
// graph and its stages, the content registry of mod items, the bridge between host and clients,
// the startup probe and patcher, and its helpers over the game's addressables and prefabs.
using System.Reflection;
using HarmonyLib;
using Il2Cpp;
using Il2CppGame.Gameplay;
using MelonLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

[assembly: MelonInfo(typeof(LorbeRio.Core.Plugin), "LorbeRio", "0.1.3", "LorbeRio")]
[assembly: MelonGame]

namespace LorbeRio.Core
{
    public sealed class Plugin : MelonMod
    {
        public override void OnInitializeMelon()
        {
            CoreServices.Content = new ContentRegistry();
            CoreServices.Bridge = new Bridge();
            Items.ItemsPlugin.Instance = new Items.ItemsPlugin();
            GameMode_Round.RoundEnded += () => PluginRegistry.Run(PluginStage.Ended);
            CoreServices.Ready = true;
            MelonLogger.Msg("[LorbeRio] core started.");
        }

        /// <summary>Every mod has started: the plugins' load and check stages run once.</summary>
        public override void OnLateInitializeMelon()
        {
            PluginRegistry.Run(PluginStage.PostLoad);
            PluginRegistry.Run(PluginStage.Check);
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName) => PluginRegistry.Run(PluginStage.World);
    }

    public interface IPOGPlugin
    {
        string Name { get; }
        string Version { get; }
        void Build(PluginGraph graph);
    }

    public enum PluginStage { PostLoad, Check, World, Ended }

    public sealed class PluginGraph
    {
        internal readonly List<(PluginStage Stage, string Name, Action Run)> Systems = new();
        public void AddSystem(PluginStage stage, string name, Action run) => Systems.Add((stage, name, run));
    }

    public static class PluginRegistry
    {
        private static readonly List<(IPOGPlugin Plugin, PluginGraph Graph)> _plugins = new();

        public static void Add(IPOGPlugin plugin)
        {
            var graph = new PluginGraph();
            plugin.Build(graph);
            _plugins.Add((plugin, graph));
            MelonLogger.Msg($"[LorbeRio] plugin {plugin.Name} {plugin.Version} registered ({graph.Systems.Count} system(s)).");
        }

        /// <summary>Runs each plugin's systems of one stage; one that throws is reported and the rest go on.</summary>
        public static void Run(PluginStage stage)
        {
            foreach (var (plugin, graph) in _plugins.ToList())
                foreach (var s in graph.Systems.Where(x => x.Stage == stage))
                    try { s.Run(); }
                    catch (Exception e) { MelonLogger.Error($"[LorbeRio] {plugin.Name} system '{s.Name}' ({stage}) failed: {e}"); }
        }
    }

    public static class CoreServices
    {
        public static bool Ready { get; internal set; }
        public static ContentRegistry Content { get; internal set; }
        public static Bridge Bridge { get; internal set; }
    }

    /// <summary>A mod item as its mod defines it.</summary>
    public sealed class ModItemDefinition
    {
        public string ModId { get; set; }
        public string ContentId { get; set; }
        public int ShopCost { get; set; }
    }

    /// <summary>The mods' content: definitions, and the prefabs built for them, found by hash.</summary>
    public sealed class ContentRegistry
    {
        private readonly List<ModItemDefinition> _definitions = new();
        private readonly Dictionary<uint, NetworkObject> _byHash = new();

        public IEnumerable<ModItemDefinition> AllDefinitions => _definitions;
        public IEnumerable<NetworkObject> AllPrefabs => _byHash.Values;

        /// <summary>FNV-1a over "owner:name".</summary>
        public static uint ComputeHash(string owner, string name)
        {
            uint h = 2166136261;
            foreach (char c in owner + ":" + name) h = (h ^ c) * 16777619;
            return h;
        }

        /// <summary>Registers a definition, with the prefab built for it (null when its template could not be built).</summary>
        public void Register(ModItemDefinition definition, NetworkObject prefab)
        {
            _definitions.Add(definition);
            if (prefab != null) _byHash[ComputeHash(definition.ModId, definition.ContentId)] = prefab;
        }

        public NetworkObject GetPrefabByHash(uint hash) => _byHash.TryGetValue(hash, out var p) && p ? p : null;
    }

    /// <summary>Text messages between the host and its clients, by action name.</summary>
    public sealed class Bridge
    {
        private const string Prefix = "LorbeRio.";

        /// <summary>The handler goes onto the game's network manager, which is there before any mod starts.</summary>
        public void RegisterHandler(string action, Action<ulong, string> handler)
            => NetworkManager.Singleton?.CustomMessagingManager.RegisterNamedMessageHandler(Prefix + action, (sender, payload) =>
            {
                try { handler(sender, payload); }
                catch (Exception e) { MelonLogger.Error($"[LorbeRio] bridge handler '{action}' failed: {e.Message}"); }
            });

        public void SendToServer(string action, string payload)
            => NetworkManager.Singleton?.CustomMessagingManager.SendNamedMessage(Prefix + action, NetworkManager.ServerClientId, payload);

        public void SendToClient(ulong clientId, string action, string payload)
            => NetworkManager.Singleton?.CustomMessagingManager.SendNamedMessage(Prefix + action, clientId, payload);
    }

    public static class CompatibilityProbe
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>Reports each expected member that a type lacks and each compiled binding that fails to load.</summary>
        public static void Check(string tag, (Type, string[])[] expected, (string, Func<Type>)[] bindings)
        {
            int problems = 0, members = 0;
            foreach (var (type, names) in expected)
                foreach (var name in names)
                {
                    members++;
                    bool found = false;
                    for (var t = type; t != null && !found; t = t.BaseType) found = t.GetMember(name, All).Length > 0;
                    if (found) continue;
                    problems++;
                    MelonLogger.Warning($"{tag} game binding {type.Name}.{name} is missing on this build.");
                }
            foreach (var (name, load) in bindings)
                try { load(); }
                catch (Exception e)
                {
                    problems++;
                    MelonLogger.Warning($"{tag} compiled binding {name} does not load: {e.GetType().Name}: {e.Message}");
                }
            MelonLogger.Msg(problems == 0
                ? $"{tag} game bindings: {members} member(s) of {expected.Length} type(s) and {bindings.Length} compiled binding(s) present."
                : $"{tag} game bindings: {problems} problem(s), see above.");
        }
    }

    public static class HarmonyPatcher
    {
        private static readonly Dictionary<string, List<Type>> _classes = new();
        private static readonly HashSet<string> _checked = new();

        /// <summary>Patches each [HarmonyPatch] class on its own; one that fails is reported and the rest go on.</summary>
        public static void PatchEachClass(Assembly assembly, Harmony harmony, string tag)
        {
            var done = _classes.TryGetValue(harmony.Id, out var l) ? l : _classes[harmony.Id] = new List<Type>();
            int failed = 0;
            foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()))
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                    done.Add(type);
                }
                catch (Exception e)
                {
                    failed++;
                    MelonLogger.Error($"{tag} patch {type.Name} failed: {(e.InnerException ?? e).Message}");
                }
            MelonLogger.Msg($"{tag} {done.Count} patch class(es) applied" + (failed > 0 ? $", {failed} failed." : "."));
        }

        /// <summary>Once per Harmony instance: reports each applied patch that is no longer in place.</summary>
        public static void CheckEachPatchOnce(Harmony harmony, string tag)
        {
            if (!_checked.Add(harmony.Id) || !_classes.TryGetValue(harmony.Id, out var classes)) return;
            int missing = 0;
            foreach (var type in classes)
            {
                var target = TargetOf(type);
                var info = target != null ? Harmony.GetPatchInfo(target) : null;
                bool inPlace = info != null && info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers)
                    .Any(p => p.owner == harmony.Id && p.PatchMethod.DeclaringType == type);
                if (inPlace) continue;
                missing++;
                MelonLogger.Warning($"{tag} patch {type.Name} is not in place.");
            }
            MelonLogger.Msg(missing == 0 ? $"{tag} all {classes.Count} patch(es) in place." : $"{tag} {missing} patch(es) not in place.");
        }

        private static MethodBase TargetOf(Type patchClass)
        {
            Type declaring = null; string name = null; MethodType? kind = null;
            foreach (var a in patchClass.GetCustomAttributes<HarmonyPatch>())
            {
                declaring ??= a.info.declaringType;
                name ??= a.info.methodName;
                kind ??= a.info.methodType;
            }
            if (declaring == null || name == null) return null;
            return kind == MethodType.Getter ? AccessTools.PropertyGetter(declaring, name) : AccessTools.Method(declaring, name);
        }
    }

    /// <summary>The game's addressable assets, read at once.</summary>
    public static class Addresses
    {
        /// <summary>The name of the prefab behind a reference; null when there is none.</summary>
        public static string PrefabNameOf(AssetReference reference)
            => Addressables.LoadNow(reference?.AssetGUID) is { } asset ? asset.name : null;

        /// <summary>Loads the asset under a GUID and hands it to the reader; default when there is none.</summary>
        public static TResult ReadNow<TAsset, TResult>(string guid, Func<TAsset, TResult> read) where TAsset : Object
            => Addressables.LoadNow(guid) is TAsset asset ? read(asset) : default;
    }

    public static class GameAssets
    {
        /// <summary>A game item prefab (outside any scene) by its name.</summary>
        public static InventoryItem FindItemPrefab(string name)
            => Resources.FindObjectsOfTypeAll<InventoryItem>().FirstOrDefault(i => !i.gameObject.scene.IsValid() && i.gameObject.name == name);
    }

    public static class TemplateCopies
    {
        /// <summary>A copy made from a template goes back to the scene as a plain object.</summary>
        public static void Release(GameObject copy)
        {
            if (copy == null) return;
            copy.hideFlags = HideFlags.None;
            if (copy.scene.name != SceneManager.GetActiveScene().name && copy.transform.parent == null)
                SceneManager.MoveGameObjectToScene(copy, SceneManager.GetActiveScene());
        }
    }
}

namespace LorbeRio.Items
{
    using LorbeRio.Core;

    public sealed class ItemsPlugin
    {
        public static ItemsPlugin Instance { get; internal set; }

        /// <summary>True when an item of the game is one of the mods' items.</summary>
        public bool IsModItem(InventoryItem item)
            => item != null && CoreServices.Content.AllDefinitions.Any(d => d.ModId + ":" + d.ContentId == item.m_itemID);

        public bool IsRegistered(string id) => CoreServices.Content.AllDefinitions.Any(d => d.ModId + ":" + d.ContentId == id);
    }

    public static class StandingPoints
    {
        /// <summary>Gives an item prefab a standing point (m_standingTransform), posed as given.</summary>
        public static void Ensure(InventoryItem prefab, Vector3? pos, Vector3? rot)
        {
            if (prefab == null) return;
            var t = prefab.m_standingTransform;
            if (t == null)
            {
                var go = new GameObject("StandingPoint");
                go.transform.SetParent(prefab.transform, false);
                prefab.m_standingTransform = t = go.transform;
            }
            if (pos != null) t.localPosition = pos.Value;
            if (rot != null) t.localEulerAngles = rot.Value;
        }
    }
}
