// Stand-in for POG Config (POGMods' in-game settings pages): pages of entries registered by mods;
// a slider shows the option its getter gives and calls its setter when moved. The host program
// lists the pages and moves sliders.
namespace POGMods.Config;

public abstract class ConfigEntry
{
    protected ConfigEntry(string label) { Label = label; }
    public string Label { get; }
}

public sealed class HeaderEntry : ConfigEntry
{
    public HeaderEntry(string text) : base(text) { }
}

public sealed class OptionsSliderEntry : ConfigEntry
{
    private readonly Func<int> _get;
    private readonly Action<int> _set;

    public OptionsSliderEntry(string label, Func<int> get, Action<int> set, string[] options) : base(label)
    {
        _get = get; _set = set; Options = options;
    }

    public string[] Options { get; }
    /// <summary>The option shown when the page was registered: its default.</summary>
    public int DefaultIndex { get; internal set; }
    public int Current => _get();
    /// <summary>The player moves the slider to an option.</summary>
    public void Move(int index)
    {
        if (index < 0 || index >= Options.Length) throw new ArgumentOutOfRangeException(nameof(index));
        _set(index);
    }
}

public sealed class ModInfo
{
    public ModInfo(string version, string description, string author) { Version = version; Description = description; Author = author; }
    public string Version { get; }
    public string Description { get; }
    public string Author { get; }
}

public static class POGConfig
{
    private static readonly Dictionary<string, (List<ConfigEntry> Entries, ModInfo Info)> _pages = new();
    public static IReadOnlyDictionary<string, (List<ConfigEntry> Entries, ModInfo Info)> Pages => _pages;

    /// <summary>Keeps a page and its entries, each slider's default taken now; a page registered again is replaced.</summary>
    public static void Register(string page, List<ConfigEntry> entries, ModInfo info)
    {
        foreach (var s in entries.OfType<OptionsSliderEntry>()) s.DefaultIndex = s.Current;
        _pages[page] = (entries.ToList(), info);
    }
}
