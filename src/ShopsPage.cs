using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using LorbeRio.Shops.Model;
using POGMods.Config;

namespace LorbeRio.Shops;

/// <summary>
/// The host's settings for dungeon merchants on a POG Config page: a cap for all
/// mods together, and how often each mod's merchant keeps a stall.
///
/// POG Config is POGMods' package, so not every host has it. When it is missing
/// the settings stay in UserData/MelonPreferences.cfg, which the log says.
/// </summary>
internal static class ShopsPage
{
    private const string Page = "POG Shops";

    private static bool _started;
    private static bool _absent;
    private static bool _capturing;

    /// <summary>Registers the page once, at the first scene load.</summary>
    public static void OnSceneLoaded()
    {
        if (_started) return;
        _started = true;
        Changed();
    }

    /// <summary>A setting changed: register the page again so it shows the current values.</summary>
    public static void Changed()
    {
        // No page without merchant classes. After one load failure, POG Config is never tried
        // again.
        if (!_started || _absent || MerchantStalls.Classes.Count == 0) return;
        // While Register runs, the getters report 75% and "as the mod asks" instead of the stored
        // values.
        _capturing = true;
        try
        {
            Register();
        }
        catch (Exception e) when (e is FileNotFoundException or TypeLoadException or MissingMethodException)
        {
            _absent = true;
            MelonLogger.Msg("[POGShops] POG Config not installed: the host's settings for dungeon "
                + "merchants are in UserData/MelonPreferences.cfg [LorbeRio_Shops] and [LorbeRio_Shops_Merchants].");
        }
        finally
        {
            _capturing = false;
        }
    }

    private static readonly int[] Steps = { 0, 5, 10, 15, 20, 25, 30, 40, 50, 60, 75, 100 };

    /// <summary>
    /// 0.125 gives "12.5%".
    /// </summary>
    private static string Percent(double share) => $"{100 * share:0.#}%";

    /// <summary>
    /// Index of the closest step; a tie keeps the lower index. 0.33 gives index 6 (30%).
    /// </summary>
    private static int Nearest(double share)
        => Enumerable.Range(0, Steps.Length).OrderBy(i => Math.Abs(Steps[i] / 100.0 - share)).First();

    /// <summary>
    /// Kept out of line so that POG Config types are first needed inside the try in Changed, where
    /// a missing assembly is caught.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Register()
    {
        string[] ceiling = Steps.Select(s => s + "%").ToArray();
        var entries = new List<ConfigEntry> { new HeaderEntry("Dungeon merchants (host)") };
        // The cap on all mods' chances together.
        entries.Add(new OptionsSliderEntry("All mods, at most",
            () => Nearest(_capturing ? MerchantDraw.StandardCeiling : MerchantSettings.Ceiling), i => MerchantSettings.Ceiling = Steps[i] / 100.0, ceiling));
        foreach (var merchant in MerchantStalls.Classes)
        {
            string mod = merchant.ModId;
            // Option 0 is the mod's own chance. Option i maps to Steps[i - 1], with 0% shown as
            // "off", so option 3 is 10%.
            string[] options = new[] { "as the mod asks (" + Percent(merchant.Chance) + ")" }
                .Concat(ceiling.Select((s, i) => i == 0 ? "off" : s)).ToArray();
            entries.Add(new OptionsSliderEntry(merchant.Name,
                () => _capturing || MerchantSettings.HostChance(mod) == MerchantSettings.AsTheModAsks
                    ? 0 : 1 + Nearest(MerchantSettings.HostChance(mod)),
                i => MerchantSettings.SetHostChance(mod, i == 0 ? MerchantSettings.AsTheModAsks : Steps[i - 1] / 100.0), options));
        }
        POGConfig.Register(Page, entries, new ModInfo(ShopsMod.VERSION,
            "How often a mod's merchant keeps a dungeon merchant's stall instead "
            + "of the game's own. The mods' chances add up, never past the first line; the rest of the stalls "
            + "stay the game's. Your setting counts when you host, from the next dungeon.", "ShopAuthor"));
    }
}
