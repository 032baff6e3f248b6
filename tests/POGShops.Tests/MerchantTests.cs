/*
 * Runs the host program with mod shop files, a caller mod and host settings, then checks from its
 * printed log how dungeon merchants are drawn, refused, dressed and stocked. Each test builds a
 * HostGame and writes files into it with With. It then either runs a fixed list of commands with
 * Run, or drives one live game with Play and Do so that settings can change between rounds.
 * Settings writes the preferences file those draws read, and the config-page tests check when the
 * host writes that file back.
 */
using Xunit;

namespace POGShops.Tests;

/// <summary>The dungeon's merchant stalls drawn for the mods' merchants, run through the host program.</summary>
public class MerchantTests
{
    /// <summary>
    /// Preferences file that the host reads and saves. Settings writes its text: each of the five
    /// listed mods gets the value after its "name=" argument, or 0.0 without one. So
    /// Settings("1.0", "golf=1.0") gives golf = 1.0 and the other four 0.0.
    /// </summary>
    private const string Cfg = "UserData/MelonPreferences.cfg";

    /// <summary>Host settings: every mod's chance (others off) under a ceiling.</summary>
    private static string Settings(string ceiling, params string[] chances)
        => $"[LorbeRio_Shops]\nMerchantCeiling = {ceiling}\n[LorbeRio_Shops_Merchants]\n"
           + string.Join("\n", new[] { "caller", "ghosts", "grumps", "mutes", "golf" }.Select(m => m + " = " + (chances.FirstOrDefault(c => c.StartsWith(m + "=")) is { } c ? c[(m.Length + 1)..] : "0.0")));


    [Fact]
    public void AFileSellerKeepsItsStallAndStocksItFromItsSlots()
    {
        using var g = new HostGame();
        // The seller's second slot lists Potion at weight 2 and "nothing" at weight 0, so only
        // Potion is a candidate and it is drawn at 100%.
        g.With("Mods/golf/pogshop.json", """
            { "format": 1, "mod": "golf", "sellers": [ { "id": "caddie", "preset": "EntranceCave_Shopkeeper_Tinkerer",
              "slots": [ [ { "item": "itemmod:lantern" } ], [ { "item": "vanilla:Potion", "weight": 2 }, { "item": "nothing", "weight": 0 } ] ] } ] }
            """).With(Cfg, Settings("1.0", "golf=1.0"));
        var output = g.Run("host", "scene GameScene", "wait 2", "npcs");

        // One seller from one mod makes one class. With the golf chance and the ceiling both at
        // 1.0, it takes the Tinkerer stall that its preset names.
        Assert.Contains("1 dungeon merchant(s) in 1 class(es)", output);
        Assert.Contains("merchant stall Tinkerer: golf:caddie (golf 100%, the game's own 0%)", output);
        // The Smith stall stays with the game's own merchant.
        Assert.Contains("merchant stall Smith: the game's own (the game's own 100%)", output);
        Assert.Contains("golf:caddie#1: itemmod:lantern (100% of 1 candidate(s))", output);
        Assert.Contains("golf:caddie#2: vanilla:Potion (100% of 1 candidate(s))", output);
        // The npcs listing shows the drawn seller as the merchant of its npc.
        Assert.Contains("| merchant golf:caddie", output);
    }

    [Fact]
    public void ACodeMerchantPutsOutItsGoodsInOrder()
    {
        // WithCallerMod adds the code mod that registers merchants and logs each AddMerchants
        // result.
        using var g = new HostGame().WithCallerMod();
        g.With(Cfg, Settings("1.0", "caller=1.0", "ghosts=1.0"));
        var output = g.Run("host", "scene GameScene", "wait 2", "slots", "quit");

        Assert.Contains("[CallerMod] AddMerchants valid: True", output);
        // A second batch from the same mod is refused, since a mod gets only one class.
        Assert.Contains("merchants of 'caller': this mod has its class already (one mod = one class; put all merchants in it); they are not used.", output);
        Assert.Contains("merchants of 'vanilla': ModId 'vanilla' is not a mod id", output);
        // One batch can be refused for more than one reason: a reserved owner and a chance above
        // 0.25.
        Assert.Contains("merchants of 'vanilla': Chance 2 must be from 0 to 0.25 (the host may give more); they are not used.", output);
        Assert.Contains("[CallerMod] AddMerchants broken: False", output);
        // A merchant whose goods are all unloaded drops out, so only caller's pedlar is left to
        // draw.
        Assert.Contains("merchant ghosts:spook: none of their goods is loaded; they do not come.", output);
        // Drawn once, whatever asks about the stall afterwards.
        Assert.Equal(1, HostGame.Count(output, "merchant stall Smith: caller:pedlar (caller 100%, the game's own 0%)"));
        // Apple comes with Potion, the two side by side; the lantern does not run out.
        var apple = output[output.IndexOf(": vanilla:Apple\n") - 1] - '0';
        // The digit just before ": vanilla:Apple" is Apple's slot number, and Potion must sit in
        // the next slot: Apple at 2 puts Potion at 3.
        Assert.Contains($"caller:pedlar#{apple + 1}: vanilla:Potion\n", output);
        // The lantern takes the end left free: slot 3 when Apple is at 1, otherwise slot 1.
        Assert.Contains($"caller:pedlar#{(apple == 1 ? 3 : 1)}: itemmod:lantern (does not run out)", output);
        // Shelf numbers of the Smith stall follow the merchant's slot numbers.
        Assert.Contains($"Smith/Shelf_{(apple == 1 ? 3 : 1)} | itemmod:lantern", output);
    }

    [Fact]
    public void AModMerchantsSellerIsNamedDressedAndGivenItsHandItems()
    {
        using var g = new HostGame().WithCallerMod();
        g.With(Cfg, Settings("1.0", "caller=1.0"));
        var output = g.Run("host", "scene GameScene", "wait 2", "npcs");

        // The pedlar's first hand shows "-" because its item is not loaded, as the next assertion
        // reports.
        Assert.Contains("npc Pip the Pedlar | cosmetics {\"hat\":\"red\"} | hands - / Apple | merchant caller:pedlar", output);
        Assert.Contains("merchant caller:pedlar: itemmod:ghost for their hand is not loaded; the hand stays empty.", output);
        // The game's own merchant keeps its own look and hand items.
        Assert.Contains("npc Wandering Merchant | cosmetics - | hands Sword / - | merchant -", output);
    }

    [Fact]
    public void AMerchantWhoseLookFailsDoesNotCome()
    {
        using var g = new HostGame().WithCallerMod();
        g.With(Cfg, Settings("1.0", "grumps=1.0", "mutes=1.0"));
        var output = g.Run("host", "scene GameScene", "wait 2");

        // A Look that throws and a Look that gives nothing both keep the merchant away, so the
        // Smith stall falls back to the game's own.
        Assert.Contains("merchant grumps:grump: Look threw InvalidOperationException: no hats; they do not come.", output);
        Assert.Contains("merchant mutes:mute: no look now; they do not come.", output);
        Assert.Contains("merchant stall Smith: the game's own (the game's own 100%)", output);
    }

    [Fact]
    public void TheHostsSettingsChangeTheNextRoundsDraw()
    {
        using var g = new HostGame().WithCallerMod();
        // Both values are out of range, to check each fallback and that each is logged only once
        // over two rounds.
        g.With(Cfg, Settings("2.0", "caller=5.0"));
        var game = g.Play();
        var first = game.Do("host", "scene GameScene", "wait 2", "end", "scene GameScene", "wait 2");
        // Across two scene loads each warning appears once.
        Assert.Equal(1, HostGame.Count(first, "MerchantCeiling = 2 is not from 0 to 1; using 0.75."));
        Assert.Equal(1, HostGame.Count(first, "LorbeRio_Shops_Merchants.caller = 5 is not from 0 to 1 (or -1); as the mod asks."));
        Assert.Contains("merchant stall Smith: ", first);

        // The settings are rewritten while the same game runs; the draw after the next "end" reads
        // them.
        g.With(Cfg, Settings("1.0", "caller=1.0"));
        var second = game.Do("wait 0.1", "end", "scene GameScene", "wait 2");
        game.Quit();
        Assert.Contains("merchant stall Smith: caller:pedlar (caller 100%, the game's own 0%)", second);
    }

    [Fact]
    public void ThePogConfigPageSetsTheHostsSettingsAndSavesThemWhenSettled()
    {
        using var g = new HostGame().WithCallerMod();
        var game = g.Play();
        // "config" prints the POG Config page as text: its header, then each slider with its
        // options.
        var page = game.Do("host", "scene GameScene", "config");
        Assert.Contains("page POG Shops\n  header Dungeon merchants (host)\n  slider All mods, at most: 0% | 5% |", page);
        Assert.Contains("  slider Caller's traders: as the mod asks (25%) | off | 5% |", page);

        // Moves the slider. The value is saved only after it has stayed put for a while, so after
        // half a second the file does not have it yet.
        game.Do("slider Caller's traders 50%", "wait 0.5");
        // The file may not exist yet, so a missing file counts as empty.
        Assert.DoesNotContain("caller = 0.5", File.Exists(Path.Combine(g.Root, Cfg)) ? g.Read(Cfg) : "");
        var moved = game.Do("wait 0.6", "config");
        game.Quit();
        // The page shows the chosen 50%; "as the mod asks (25%)" is the first option.
        Assert.Contains("  slider Caller's traders: as the mod asks (25%) | off | 5% | 10% | 15% | 20% | 25% | 30% | 40% | 50% | 60% | 75% | 100% = 50%", moved);
        Assert.Contains("caller = 0.5", g.Read(Cfg));
        // A mod never touched is saved as -1.0, the value the host also accepts besides 0 to 1.
        Assert.Contains("ghosts = -1.0", g.Read(Cfg));
    }

    [Fact]
    public void WithoutPogConfigTheLogSaysWhereTheSettingsAre()
    {
        using var g = new HostGame().WithCallerMod();
        g.With(Cfg, Settings("1.0", "caller=1.0"));
        // The game without POG Config: the host program's copy without its dll.
        g.HostDir = Directory.CreateDirectory(Path.Combine(g.Root, "host")).FullName;
        // Copies the built host program except the POG Config dll and the .deps.json file.
        foreach (var f in Directory.GetFiles(HostGame.BuiltHostDir))
            if (!f.EndsWith("POGMods.Config.dll") && !f.EndsWith(".deps.json")) File.Copy(f, Path.Combine(g.HostDir, Path.GetFileName(f)));
        var output = g.Run("host", "scene GameScene", "wait 2");

        // Without POG Config the log points to the preferences file and its two sections, and the
        // draw still uses them.
        Assert.Contains("[POGShops] POG Config not installed: the host's settings for dungeon merchants are in UserData/MelonPreferences.cfg [LorbeRio_Shops] and [LorbeRio_Shops_Merchants].", output);
        Assert.Contains("merchant stall Smith: caller:pedlar", output);
    }
}
