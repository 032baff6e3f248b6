using MelonLoader;
using LorbeRio.Shops.Model;
using UnityEngine;

namespace LorbeRio.Shops;

// The host's say in how often mod merchants keep the dungeon's stalls: one ceiling for all mods together (0 to 1) and, per mod, an entry made when its class is added -- its chance, or -1 (as the mod asks). Saved a moment after the last change.
internal static class MerchantSettings
{
    /// <summary>
    /// The marker value for "no host say". HostChance passes it through unchanged, and ChanceOf
    /// then takes the class's own Chance.
    /// </summary>
    public const double AsTheModAsks = -1;
    private const string ClassCategory = "LorbeRio_Shops_Merchants";
    private const float SaveDelay = 1f;

    private static MelonPreferences_Category _shops, _classes;
    private static MelonPreferences_Entry<double> _ceiling;
    private static readonly Dictionary<string, MelonPreferences_Entry<double>> _byMod = new(StringComparer.Ordinal);
    private static readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    private static float _saveAt;

    public static void Init(MelonPreferences_Category shops)
    {
        _shops = shops;
        _ceiling = shops.CreateEntry("MerchantCeiling", MerchantDraw.StandardCeiling, "Mod merchants, at most", "Host: the most of the dungeon merchants' stalls all mods together may take, 0 to 1. The mods' chances add up to it; past it all shrink in proportion.", false);
        _classes = MelonPreferences.CreateCategory(ClassCategory, "LorbeRio dungeon merchants");
    }

    // A mod's entry, found or made the first time its class is added.
    public static void Add(MerchantClass c)
    {
        if (_byMod.ContainsKey(c.ModId)) return;
        // The entry key is the mod id with '.' turned to '_'. Two ids that differ only there share
        // one stored entry.
        var key = c.ModId.Replace('.', '_');
        // An entry the category already holds is reused, so its stored value is kept rather than
        // reset to -1.
        _byMod[c.ModId] = _classes.GetEntry<double>(key) ?? _classes.CreateEntry(key, AsTheModAsks, c.Name, $"Host: how often a merchant of {c.Name} keeps a stall, 0 (off) to 1; {AsTheModAsks} = as the mod asks.", false);
    }

    public static double Ceiling
    {
        get
        {
            var value = _ceiling?.Value ?? MerchantDraw.StandardCeiling;
            // An out-of-range ceiling falls back to the standard one and is warned about once.
            if (MerchantDraw.IsShare(value)) return value;
            if (_reported.Add("ceiling")) MelonLogger.Warning($"[LorbeRio] [Shops] MerchantCeiling = {value} is not from 0 to 1; using {MerchantDraw.StandardCeiling}.");
            return MerchantDraw.StandardCeiling;
        }
        set => Set(_ceiling, value);
    }

    // What the host has for one mod. -1 (and what is not from 0 to 1) leaves it be.
    public static double HostChance(string modId)
    {
        var value = _byMod.TryGetValue(modId, out var e) ? e.Value : AsTheModAsks;
        // Exactly -1 is allowed besides 0 to 1. Any other value warns once per mod and counts as
        // -1.
        if (MerchantDraw.IsShare(value) || value == AsTheModAsks) return value;
        if (_reported.Add(modId)) MelonLogger.Warning($"[LorbeRio] [Shops] {ClassCategory}.{modId} = {value} is not from 0 to 1 (or {AsTheModAsks}); as the mod asks.");
        return AsTheModAsks;
    }

    public static void SetHostChance(string modId, double value)
    {
        if (_byMod.TryGetValue(modId, out var e)) Set(e, value);
    }

    // A class's chance as it now stands: the host's say if they have one, else the mod's own.
    public static double ChanceOf(MerchantClass c)
    {
        var host = HostChance(c.ModId);
        return host == AsTheModAsks ? c.Chance : host;
    }

    private static void Set(MelonPreferences_Entry<double> e, double value)
    {
        // Setting the same value does not push the save back.
        if (e == null || e.Value == value) return;
        e.Value = value;
        // Each change moves the save to one second after it, so a run of changes is written once
        // things go quiet. Unscaled time keeps counting while the game is paused.
        _saveAt = Time.unscaledTime + SaveDelay;
    }

    public static void SaveWhenSettled()
    {
        // A _saveAt of 0 means nothing is waiting to be saved.
        if (_saveAt == 0 || Time.unscaledTime < _saveAt) return;
        _saveAt = 0;
        _shops.SaveToFile(false);
        _classes.SaveToFile(false);
    }
}
