// Stand-in for Unity Netcode for GameObjects as the game's interop assemblies show it, over a
// plain loopback TCP link between two host programs: spawning with network ids, scene objects
// matched by their place in the scene, run-time objects instantiated from registered prefabs by
// hash, scene events, one RPC (the price tag's) and named messages for LorbeRio's bridge.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        public uint GlobalObjectIdHash;
        [EngineState] internal ulong _id;
        [EngineState] internal bool _spawned;
        [EngineState] internal bool _sceneObject = true;
        public ulong NetworkObjectId => _id;
        public bool IsSpawned => _spawned;
        public bool IsSceneObject => _sceneObject;

        internal override void AfterCopy() { _id = 0; _spawned = false; _sceneObject = false; }

        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new NotServerException("Only the server can spawn NetworkObjects");
            if (_spawned) throw new SpawnStateException("Object is already spawned");
            nm.SpawnManager.SpawnLocal(this, nm.SpawnManager.NextId++);
            nm.SendToSynced(nm.SpawnMessage(this));
        }

        /// <summary>The behaviours this object spawns: its own and its children's, not nested objects'.</summary>
        internal IEnumerable<NetworkBehaviour> Behaviours
            => GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.gameObject.GetComponentInParent<NetworkObject>() == this);

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (_spawned) NetworkManager.Singleton?.SpawnManager.Forget(this);
            base.DestroyNow();
        }
    }

    public class NotServerException : Exception { public NotServerException(string m) : base(m) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string m) : base(m) { } }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => gameObject.GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject?.NetworkObjectId ?? 0;
        public bool IsSpawned => NetworkObject is { } n && n.IsSpawned;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager.Singleton is { IsServer: true };
        public bool IsClient => NetworkManager.Singleton is { IsClient: true };
        public bool IsHost => NetworkManager.Singleton is { IsHost: true };
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkPostSpawn() { }
        public virtual void OnNetworkDespawn() { }
        /// <summary>A call sent to this behaviour from the other side.</summary>
        internal virtual void OnRpc(string name) { }
    }

    /// <summary>A value synchronised with the object; here it is copied with the object.</summary>
    public class NetworkVariable<T> : ICopiedWithObject
    {
        public NetworkVariable(T value = default) { Value = value; }
        /// <summary>
        /// Setting Value only changes the local copy here, so changes never reach the other side
        /// and no OnValueChanged event exists, while the real NetworkVariable sends server writes
        /// to clients and raises change callbacks.
        /// </summary>
        public T Value { get; set; }
        object ICopiedWithObject.CopyFor(Func<object, object> remap) => new NetworkVariable<T>(Value);
    }

    public class NetworkPrefab { public GameObject Prefab; }
    public class NetworkPrefabs { public Dictionary<uint, NetworkPrefab> NetworkPrefabOverrideLinks { get; } = new(); }
    public class NetworkConfig { public NetworkPrefabs Prefabs { get; } = new(); }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
        internal ulong NextId = 1;

        internal void SpawnLocal(NetworkObject no, ulong id)
        {
            no._id = id;
            no._spawned = true;
            SpawnedObjects[id] = no;
            var behaviours = no.Behaviours.ToList();
            foreach (var b in behaviours) b.OnNetworkSpawn();
            foreach (var b in behaviours) b.OnNetworkPostSpawn();
        }

        internal void Forget(NetworkObject no)
        {
            if (!no._spawned) return;
            no._spawned = false;
            SpawnedObjects.Remove(no._id);
            foreach (var b in no.Behaviours) b.OnNetworkDespawn();
            var nm = NetworkManager.Singleton;
            if (nm is { IsServer: true }) nm.SendToSynced("despawn\t" + no._id);
        }
    }

    public enum SceneEventType { Load, Unload, Synchronize, ReSynchronize, LoadEventCompleted, UnloadEventCompleted, LoadComplete, UnloadComplete, SynchronizeComplete, ActiveSceneChanged, ObjectSceneChanged }

    public class SceneEvent
    {
        public SceneEventType SceneEventType { get; set; }
        public ulong ClientId { get; set; }
        public string SceneName { get; set; }
    }

    public class NetworkSceneManager : Il2CppObjectBase
    {
        /// <summary>The interop form of the scene event delegate: made from an Action, combined with + and -.</summary>
        public sealed class SceneEventDelegate : Il2CppObjectBase
        {
            internal Action<SceneEvent> Invoke;
            public static implicit operator SceneEventDelegate(Action<SceneEvent> a) => a == null ? null : new() { Invoke = a };
            public static SceneEventDelegate operator +(SceneEventDelegate a, SceneEventDelegate b) => new() { Invoke = a?.Invoke + b?.Invoke };
            public static SceneEventDelegate operator -(SceneEventDelegate a, SceneEventDelegate b) => new() { Invoke = a?.Invoke - b?.Invoke };
        }
        public SceneEventDelegate OnSceneEvent { get; set; }
        internal void Raise(SceneEvent e) => OnSceneEvent?.Invoke?.Invoke(e);
    }

    /// <summary>Named messages with text payloads, each handed the sender's client id.</summary>
    public class CustomMessagingManager
    {
        internal readonly Dictionary<string, Action<ulong, string>> Handlers = new();
        /// <summary>
        /// Handlers and payloads are plain strings here, while the real CustomMessagingManager
        /// hands handlers a FastBufferReader and sends a FastBufferWriter with a chosen delivery
        /// mode.
        /// </summary>
        public void RegisterNamedMessageHandler(string name, Action<ulong, string> handler) => Handlers[name] = handler;
        public void SendNamedMessage(string name, ulong clientId, string payload)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return;
            // A message to oneself is delivered at once.
            if (clientId == nm.LocalClientId) { Deliver(name, nm.LocalClientId, payload); return; }
            nm.Link?.Send(clientId, "msg\t" + name + "\t" + Link.Escape(payload));
        }
        internal void Deliver(string name, ulong sender, string payload)
        {
            if (Handlers.TryGetValue(name, out var h)) h(sender, payload);
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig { get; } = new();
        public NetworkSpawnManager SpawnManager { get; private set; } = new();
        public NetworkSceneManager SceneManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; } = new();
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        internal Link Link;
        /// <summary>True while linked to another game over the loopback.</summary>
        public bool IsNetworked => Link != null;
        private readonly Il2CppSystem.Collections.Generic.List<ulong> _clientIds = new();
        /// <summary>The host and its clients (host only).</summary>
        public Il2CppSystem.Collections.Generic.List<ulong> ConnectedClientsIds => IsServer ? _clientIds : null;

        /// <summary>Asks the host program to load a scene (a client follows the host's scenes).</summary>
        public static Action<string> LoadSceneRequested;
        /// <summary>What a connected client has loaded, by client id.</summary>
        private readonly Dictionary<ulong, string> _clientScene = new();

        internal override void Awake() => Singleton ??= this;

        /// <summary>Hosting: the server and its own client; with a port, clients may join on 127.0.0.1.</summary>
        public bool StartHost(int port = 0)
        {
            IsServer = IsClient = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            SceneManager = new NetworkSceneManager();
            _clientIds.Add(ServerClientId);
            if (port > 0) Link = Link.Listen(port);
            return true;
        }

        public bool StartClient(int port)
        {
            // The connection attempt blocks the calling thread, retrying up to 100 times at 100 ms
            // intervals, whereas the real StartClient returns at once and connects through its
            // transport in the background.
            Link = Link.Connect(port);
            if (Link == null) return false;
            IsClient = IsListening = true;
            Link.Send(ServerClientId, "hello");
            return true;
        }

        /// <summary>The host program's frame: handles what arrived from the other side.</summary>
        public void Poll()
        {
            if (Link == null) return;
            while (Link.Inbox.TryDequeue(out var m)) Handle(m.From, m.Fields);
        }

        /// <summary>The host loaded a scene: clients follow.</summary>
        public void OnHostSceneLoaded(string scene)
        {
            if (!IsServer || Link == null) return;
            foreach (var id in _clientScene.Keys.ToList()) _clientScene[id] = null;
            Link.Broadcast("scene\t" + scene);
        }

        private void Handle(ulong from, string[] f)
        {
            switch (f[0])
            {
                case "hello" when IsServer:
                    _clientIds.Add(from);
                    _clientScene[from] = null;
                    Link.Send(from, "welcome\t" + from);
                    var active = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                    if (active.IsValid()) Link.Send(from, "scene\t" + active.name);
                    break;
                case "bye" when IsServer:
                    _clientIds.Remove(from);
                    _clientScene.Remove(from);
                    break;
                case "welcome":
                    LocalClientId = ulong.Parse(f[1]);
                    IsConnectedClient = true;
                    break;
                case "scene":
                    LoadSceneRequested?.Invoke(f[1]);
                    Link.Send(ServerClientId, "loaded\t" + f[1]);
                    break;
                case "loaded" when IsServer:
                    if (f[1] != UnityEngine.SceneManagement.SceneManager.GetActiveScene().name) break;
                    _clientScene[from] = f[1];
                    foreach (var no in SpawnManager.SpawnedObjects.Values.OrderBy(o => o.NetworkObjectId).ToList())
                        Link.Send(from, SpawnMessage(no));
                    SceneManager?.Raise(new SceneEvent
                    {
                        SceneEventType = _synced.Add(from) ? SceneEventType.SynchronizeComplete : SceneEventType.LoadComplete,
                        ClientId = from, SceneName = f[1],
                    });
                    break;
                case "spawn" when !IsServer:
                    SpawnFromHost(f);
                    break;
                case "despawn" when !IsServer:
                    if (SpawnManager.SpawnedObjects.TryGetValue(ulong.Parse(f[1]), out var gone)) Destroy(gone.gameObject);
                    break;
                case "rpc" when !IsServer:
                    if (SpawnManager.SpawnedObjects.TryGetValue(ulong.Parse(f[1]), out var target))
                        foreach (var b in target.Behaviours) b.OnRpc(f[2]);
                    break;
                case "msg":
                    CustomMessagingManager.Deliver(f[1], from, Link.Unescape(f[2]));
                    break;
            }
        }
        private readonly HashSet<ulong> _synced = new();

        /// <summary>Runs an RPC of a spawned object on every client.</summary>
        internal void SendRpc(NetworkObject no, string name)
        {
            if (!IsServer || Link == null || no == null || !no.IsSpawned) return;
            // Only linked clients receive the call, so the host's own behaviours never get OnRpc,
            // while a real ClientRpc invoked on a host also runs on the host's local client.
            SendToSynced("rpc\t" + no.NetworkObjectId + "\t" + name);
        }

        /// <summary>To each client that has loaded the host's scene (the others get it when they have).</summary>
        internal void SendToSynced(string line)
        {
            if (Link == null) return;
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            foreach (var (id, loaded) in _clientScene.ToList())
                if (loaded == scene) Link.Send(id, line);
        }

        internal string SpawnMessage(NetworkObject no)
        {
            var t = no.transform;
            var parent = t.parent != null ? t.parent.GetComponentInParent<NetworkObject>() : null;
            var p = t.position; var r = t.rotation;
            string F(float v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            return string.Join("\t", "spawn", no.NetworkObjectId, no.IsSceneObject ? "scene" : "prefab",
                no.IsSceneObject ? ScenePath(t) : no.GlobalObjectIdHash.ToString(), parent != null && parent.IsSpawned ? parent.NetworkObjectId : 0,
                F(p.x), F(p.y), F(p.z), F(r.x), F(r.y), F(r.z), F(r.w));
        }

        /// <summary>Where an object stands in its scene: the path of names, each with its place among its namesakes.</summary>
        internal static string ScenePath(Transform t)
        {
            var parts = new List<string>();
            for (var c = t; c != null; c = c.parent)
            {
                var siblings = c.parent != null ? c.parent.Children.ToList() : c.gameObject.scene.GetRootGameObjects().Select(g => g.transform).ToList();
                parts.Add(c.name + "#" + siblings.Where(s => s.name == c.name).ToList().IndexOf(c));
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        private void SpawnFromHost(string[] f)
        {
            ulong id = ulong.Parse(f[1]);
            if (SpawnManager.SpawnedObjects.ContainsKey(id)) return;
            float P(int i) => float.Parse(f[i], System.Globalization.CultureInfo.InvariantCulture);
            NetworkObject no;
            if (f[2] == "scene")
            {
                // A scene object is matched here by its path of names and sibling places, whereas
                // Netcode for GameObjects matches in-scene placed objects by their
                // GlobalObjectIdHash.
                no = Object.FindObjectsOfType<NetworkObject>(true).FirstOrDefault(o => !o.IsSpawned && ScenePath(o.transform) == f[3]);
                if (no == null) return;
            }
            else
            {
                if (!NetworkConfig.Prefabs.NetworkPrefabOverrideLinks.TryGetValue(uint.Parse(f[3]), out var prefab)) return;
                no = Instantiate(prefab.Prefab).GetComponent<NetworkObject>();
                ulong parentId = ulong.Parse(f[4]);
                if (parentId != 0 && SpawnManager.SpawnedObjects.TryGetValue(parentId, out var parent))
                    no.transform.SetParent(parent.transform, false);
                no.transform.SetPositionAndRotation(new Vector3(P(5), P(6), P(7)), new Quaternion(P(8), P(9), P(10), P(11)));
            }
            SpawnManager.SpawnLocal(no, id);
        }

        /// <summary>The host spawns the loaded scene's own network objects, in scene order.</summary>
        public void SpawnSceneObjects()
        {
            if (!IsServer) return;
            foreach (var no in FindObjectsOfType<NetworkObject>().Where(o => o.IsSceneObject && !o.IsSpawned).ToList())
            {
                if (!no || no.IsSpawned) continue;
                SpawnManager.SpawnLocal(no, SpawnManager.NextId++);
                SendToSynced(SpawnMessage(no));
            }
        }

        /// <summary>Leaves the session: a client or host closes its link, and the spawned objects are forgotten.</summary>
        public void Shutdown()
        {
            // Only the link and the role flags are cleared here, so SpawnedObjects keeps its
            // entries and no OnNetworkDespawn runs, while the real NetworkManager despawns its
            // spawned objects on shutdown.
            Link?.Close();
            Link = null;
            IsServer = IsClient = IsListening = IsConnectedClient = false;
        }
    }

    /// <summary>The loopback link: text lines of tab-separated fields, read on a background thread
    /// and handled on the frame loop.</summary>
    internal sealed class Link
    {
        public readonly ConcurrentQueue<(ulong From, string[] Fields)> Inbox = new();
        private readonly Dictionary<ulong, StreamWriter> _peers = new();
        private TcpListener _listener;
        private ulong _nextClient = 1;

        public static Link Listen(int port)
        {
            var link = new Link { _listener = new TcpListener(IPAddress.Loopback, port) };
            link._listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = link._listener.AcceptTcpClient();
                        ulong id;
                        lock (link._peers) { id = link._nextClient++; link._peers[id] = Writer(c); }
                        link.ReadFrom(c, id);
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return link;
        }

        public static Link Connect(int port)
        {
            // The host may still be starting: try for a while.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    var c = new TcpClient();
                    c.Connect(IPAddress.Loopback, port);
                    var link = new Link();
                    link._peers[NetworkManager.ServerClientId] = Writer(c);
                    link.ReadFrom(c, NetworkManager.ServerClientId);
                    return link;
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            return null;
        }

        private static StreamWriter Writer(TcpClient c) => new(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

        private void ReadFrom(TcpClient c, ulong from)
        {
            new Thread(() =>
            {
                try
                {
                    using var reader = new StreamReader(c.GetStream(), Encoding.UTF8);
                    string line;
                    while ((line = reader.ReadLine()) != null) Inbox.Enqueue((from, line.Split('\t')));
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                // The other side has gone.
                Inbox.Enqueue((from, new[] { "bye" }));
            }) { IsBackground = true }.Start();
        }

        public void Send(ulong to, string line)
        {
            lock (_peers)
                if (_peers.TryGetValue(to, out var w))
                    try { w.WriteLine(line); } catch (Exception e) when (e is IOException or ObjectDisposedException) { _peers.Remove(to); }
        }

        public void Broadcast(string line)
        {
            lock (_peers) foreach (var id in _peers.Keys.ToList()) Send(id, line);
        }

        public void Close()
        {
            _listener?.Stop();
            lock (_peers) { foreach (var w in _peers.Values) w.Dispose(); _peers.Clear(); }
        }

        public static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");
        public static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char n = s[++i];
                sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n);
            }
            return sb.ToString();
        }
    }
}
