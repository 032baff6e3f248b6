// Stand-in for MelonLoader, the mod loader the game runs mods in: mods found by their assembly
// attributes, their callbacks, the logger, preferences in UserData/MelonPreferences.cfg (TOML, by
// Tomlet), the loader's folders and coroutines on the game's frames.
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author; DownloadLink = downloadLink;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonMod : MelonBase { }

    /// <summary>The loader's part: mods found by [assembly: MelonInfo], started in reference order,
    /// and called back on the game's events.</summary>
    public static class Melons
    {
        public static readonly List<MelonBase> Registered = new();

        /// <summary>Starts the mods of these assemblies, an assembly after the ones it references.</summary>
        public static void Start(IEnumerable<Assembly> assemblies)
        {
            var withInfo = assemblies.Where(a => a.GetCustomAttribute<MelonInfoAttribute>() != null).Distinct().ToList();
            var names = withInfo.ToDictionary(a => a.GetName().Name!, a => a);
            var ordered = new List<Assembly>();
            void Visit(Assembly a, HashSet<Assembly> seen)
            {
                if (ordered.Contains(a) || !seen.Add(a)) return;
                foreach (var r in a.GetReferencedAssemblies())
                    if (names.TryGetValue(r.Name!, out var dep)) Visit(dep, seen);
                ordered.Add(a);
            }
            foreach (var a in withInfo) Visit(a, new HashSet<Assembly>());
            foreach (var a in ordered)
            {
                var info = a.GetCustomAttribute<MelonInfoAttribute>()!;
                try
                {
                    var melon = (MelonBase)Activator.CreateInstance(info.SystemType)!;
                    melon.Info = info;
                    // Only the Harmony instance is made here and no patches are applied.
                    // MelonLoader itself also applies the assembly's Harmony patches (PatchAll)
                    // when it loads a melon, unless the assembly opts out.
                    melon.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
                    Registered.Add(melon);
                    Console.WriteLine($"[MelonLoader] {info.Name} v{info.Version} by {info.Author} loaded");
                }
                catch (Exception e) { Console.WriteLine($"[MelonLoader] [Error] {a.GetName().Name}: {e.Message}"); }
            }
            Each(m => m.OnInitializeMelon());
            Each(m => m.OnLateInitializeMelon());
        }

        public static void SceneWasLoaded(int buildIndex, string name) => Each(m => m.OnSceneWasLoaded(buildIndex, name));
        public static void Update()
        {
            MelonPreferences.ReloadIfChanged();
            Each(m => m.OnUpdate());
        }
        public static void GUI() => Each(m => m.OnGUI());

        /// <summary>The game closes: every preference is saved.</summary>
        public static void Quit()
        {
            Each(m => m.OnApplicationQuit());
            MelonPreferences.Save();
        }

        private static void Each(Action<MelonBase> call)
        {
            foreach (var m in Registered.ToList())
                try { call(m); }
                catch (Exception e) { Console.WriteLine($"[{m.Info.Name}] [Error] {e}"); }
        }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Only the string forms of Msg, Warning and Error exist in this stub, writing to Console.
        /// MelonLoader's logger also has overloads that take objects and format arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string text) => Write(Assembly.GetCallingAssembly(), null, text);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string text) => Write(Assembly.GetCallingAssembly(), "Warning", text);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string text) => Write(Assembly.GetCallingAssembly(), "Error", text);

        private static void Write(Assembly from, string level, string text)
        {
            var name = from.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? from.GetName().Name;
            Console.WriteLine($"[{name}] " + (level != null ? $"[{level}] " : "") + text);
        }
    }

    public static class MelonCoroutines
    {
        public static object Start(System.Collections.IEnumerator routine) => UnityEngine.Coroutines.Start(routine);
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public bool IsHidden { get; internal set; }
        internal abstract TomlValue ToToml();
        internal abstract void Load(TomlValue stored);
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        /// <summary>
        /// Setting Value raises no event in this stub. MelonLoader's entries raise their
        /// value-changed events when the value changes.
        /// </summary>
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
        internal override TomlValue ToToml() => TomletMain.ValueFrom(typeof(T), Value!);
        internal override void Load(TomlValue stored)
        {
            if (MelonPreferences.TryRead<T>(stored, out var v)) Value = v;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }

        /// <summary>A new entry, holding the value stored in the file when it has one.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName = null,
            string description = null, bool isHidden = false, bool dontSaveDefault = false)
        {
            // dontSaveDefault is ignored here, so an entry still holding its default is saved
            // anyway. MelonLoader leaves such an entry out of the file.
            if (GetEntry<T>(identifier) is { } had) return had;
            var entry = new MelonPreferences_Entry<T>
            {
                Identifier = identifier, DisplayName = displayName ?? identifier, Description = description,
                IsHidden = isHidden, DefaultValue = defaultValue, Value = defaultValue,
            };
            if (MelonPreferences.Stored(Identifier, identifier) is { } stored && MelonPreferences.TryRead<T>(stored, out var value))
                entry.Value = value;
            Entries.Add(entry);
            return entry;
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
            => Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(e => e.Identifier == identifier);

        /// <summary>Writes the preferences file (every category, as the loader keeps one file).</summary>
        public void SaveToFile(bool printMessage = true) => MelonPreferences.Save();
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> _categories = new();
        private static TomlDocument _file;
        private static DateTime _fileTime;
        private static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            var had = _categories.FirstOrDefault(c => c.Identifier == identifier);
            if (had != null) return had;
            var c = new MelonPreferences_Category { Identifier = identifier, DisplayName = displayName ?? identifier };
            _categories.Add(c);
            return c;
        }

        /// <summary>The file as read at the first use.</summary>
        private static TomlDocument Document
        {
            get
            {
                if (_file != null) return _file;
                _fileTime = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : default;
                try { _file = File.Exists(FilePath) ? new TomlParser().Parse(File.ReadAllText(FilePath)) : TomlDocument.CreateEmpty(); }
                catch (Exception e)
                {
                    Console.WriteLine("[MelonLoader] [Error] MelonPreferences.cfg: " + e.Message);
                    _file = TomlDocument.CreateEmpty();
                }
                return _file;
            }
        }

        internal static TomlValue Stored(string category, string key)
            => Document.TryGetValue(category, out var t) && t is TomlTable table && table.TryGetValue(key, out var v) ? v : null;

        /// <summary>
        /// Only TOML floats, integers, booleans and strings are read back here, so an entry of an
        /// array, a table or another mapped type never takes its stored value. MelonLoader reads
        /// any type through Tomlet's mapping.
        /// </summary>
        internal static bool TryRead<T>(TomlValue v, out T value)
        {
            object raw = v switch
            {
                TomlDouble d => d.Value, TomlLong l => l.Value, TomlBoolean b => b.Value, TomlString s => s.Value, _ => null,
            };
            try { value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture); return raw != null; }
            catch (Exception) { value = default; return false; }
        }

        /// <summary>Writes every category to UserData/MelonPreferences.cfg, keeping what the file has of others.</summary>
        public static void Save()
        {
            foreach (var c in _categories.Where(c => c.Entries.Count > 0))
            {
                var table = Document.TryGetValue(c.Identifier, out var t) && t is TomlTable had ? had : new TomlTable();
                foreach (var e in c.Entries)
                {
                    var v = e.ToToml();
                    if (!string.IsNullOrEmpty(e.Description)) v.Comments.PrecedingComment = e.Description;
                    table.PutValue(e.Identifier, v, true);
                }
                Document.PutValue(c.Identifier, table, true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, Document.SerializedValue);
            _fileTime = File.GetLastWriteTimeUtc(FilePath);
        }

        /// <summary>As the loader watches the file: when it was changed outside the game, the entries take its values.</summary>
        internal static void ReloadIfChanged()
        {
            if (_file == null || !File.Exists(FilePath) || File.GetLastWriteTimeUtc(FilePath) == _fileTime) return;
            _file = null;
            foreach (var c in _categories)
                foreach (var e in c.Entries)
                    if (Stored(c.Identifier, e.Identifier) is { } v) e.Load(v);
        }
    }
}

namespace MelonLoader.Utils
{
    /// <summary>The loader's folders; the host program sets the game's root.</summary>
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; set; } = Directory.GetCurrentDirectory();
        public static string ModsDirectory => Path.Combine(GameRootDirectory, "Mods");
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
    }
}
