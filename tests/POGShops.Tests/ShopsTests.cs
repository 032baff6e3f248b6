/*
 * Each test builds a throwaway game folder with HostGame.With, runs console commands (host, scene,
 * wait, slots, end, quit) through Run or a Play session, and asserts on the captured log text and
 * files written. The shop files are JSON documents with format, mod, slots, add, patch, items and
 * requires keys. The tests check load order, file discovery, scope rules between mods, item
 * checks, vanilla weighting, restocking and files added from code, each by exact log lines. Every
 * HostGame sits in a using declaration, so its Dispose runs at the end of each test.
 */
using Xunit;

namespace POGShops.Tests;

/// <summary>The mod's start and the shop files stocking the game's slots, run through the host program.</summary>
public class ShopsTests
{
    /// <summary>
    /// Vanilla slot ids are this prefix plus a stand name, as in Slot + "Stand_B".
    /// </summary>
    private const string Slot = "vanilla:PitOfGoblin_InBetween/Shops/";

    /// <summary>
    /// Builds comma-joined patch objects for insertion inside a JSON array: Remove("Stand_A",
    /// "vanilla:Sword") yields one object with slot Slot + "Stand_A", item "vanilla:Sword" and
    /// remove true. The $$ raw string keeps single braces literal and uses double braces for
    /// interpolation.
    /// </summary>
    private static string Remove(string slot, params string[] items)
        => string.Join(",", items.Select(i => $$"""{ "slot": "{{Slot}}{{slot}}", "item": "{{i}}", "remove": true }"""));


    [Fact]
    public void TheModStartsAfterLorbeRioAndSavesItsPreferences()
    {
        using var g = new HostGame();
        var output = g.Run("host", "scene PitOfGoblin_Lobby", "quit");

        // The positions of the two version lines prove LorbeRio starts before POGShops.
        Assert.True(output.IndexOf("LorbeRio v0.1.3") < output.IndexOf("POGShops v0.1.4"));
        Assert.Contains("[POGShops] game bindings: 28 member(s) of 7 type(s) and 2 compiled binding(s) present.", output);
        Assert.Contains("plugin Shops 0.1.0 registered", output);
        Assert.Contains("[POGShops] 9 patch class(es) applied.", output);
        Assert.Contains("0.1.4 started on LorbeRio 0.1.3.", output);
        // The patch check is logged only after the echoed scene command, so it runs when a scene
        // loads, not at start-up.
        Assert.True(output.IndexOf("all 9 patch(es) in place") > output.IndexOf("> scene"));
        // With no preferences file given, the defaults are written out: VanillaWeight 10,
        // MerchantCeiling 0.75 and a ShopTools section.
        var cfg = g.Read("UserData/MelonPreferences.cfg");
        Assert.Contains("VanillaWeight = 10.0", cfg);
        Assert.Contains("MerchantCeiling = 0.75", cfg);
        Assert.Contains("[LorbeRio_ShopTools]", cfg);
    }

    [Fact]
    public void ShopFilesAreFoundAndAWorkingCopyReplacesItsModsFiles()
    {
        using var g = new HostGame();
        // The layout covers discovery cases: a nested file under golf, notes.json without the
        // pogshop name, truncated JSON in broken, tennis adding to a misspelt slot of its own, and
        // working copies for golf and bowls that take over their Mods files.
        g.With("Mods/golf/pogshop.json", """{ "format": 1, "mod": "golf", "slots": [ { "id": "cart", "scene": "PitOfGoblin_Lobby", "anchor": "x", "pos": [0, 0, 0] } ] }""")
            .With("Mods/golf/deep/more.pogshop.json", """{ "format": 1, "mod": "golf" }""")
            .With("Mods/golf/notes.json", """{ "format": 1, "mod": "notes" }""")
            .With("Mods/tennis.pogshop.json", """{ "format": 1, "mod": "tennis", "requires": ["golf"], "add": [ { "slot": "tennis:nett", "item": "vanilla:Apple" } ] }""")
            .With("Mods/broken.pogshop.json", """{ "format": 1, "mod": "broken", "add": [ """)
            .With("Mods/bowls/pogshop.json", """{ "format": 1, "mod": "bowls" }""")
            .With("UserData/LorbeRio/Shops/bowls.json", """{ "format": 1, "mod": "bowls", "patch": [ { "slot": "tennis:net", "item": "x", "remove": true } ] }""")
            .With("UserData/LorbeRio/Shops/golf.json", """{ "format": 1, "mod": "golf", "slots": [ { "id": "net", "scene": "PitOfGoblin_Lobby", "anchor": "x", "pos": [0, 0, 0] } ] }""");
        var output = g.Run("quit");

        Assert.Contains("[Error] [LorbeRio] [Shops] Mods/broken.pogshop.json: not a shop file", output);
        // The deep golf file is replaced too, because the working copy stands in for every file of
        // its mod.
        Assert.Contains("] [LorbeRio] [Shops] Mods/golf/deep/more.pogshop.json: replaced by your working copy in UserData/LorbeRio/Shops (golf)", output);
        Assert.Contains("] [LorbeRio] [Shops] Mods/golf/pogshop.json: replaced by your working copy", output);
        // bowls' working copy patches a tennis slot without listing tennis in requires, so the
        // whole file is rejected.
        Assert.Contains("[Error] [LorbeRio] [Shops] UserData/LorbeRio/Shops/bowls.json: slot 'tennis:net' belongs to 'tennis', outside this mod's scope; add \"tennis\" to \"requires\"", output);
        Assert.Contains("[Warning] [LorbeRio] [Shops] tennis: rules target slot 'tennis:nett', which 'tennis' does not define", output);
        // notes.json is never read, so its mod name appears nowhere in the log.
        Assert.DoesNotContain("notes", output);
        // The two files left are golf's working copy, which defines the one new slot 'net', and
        // tennis. golf comes first because tennis requires it.
        Assert.Contains("2 shop file(s) from 2 mod(s): 1 new slot(s), 2 slot(s) with rules, 0 dungeon merchant(s) in 0 class(es); order golf > tennis", output);
    }

    [Fact]
    public void AnAddToAnotherModsSlotNeedsNoRequiresButAPatchDoes()
    {
        using var g = new HostGame();
        // An add into another mod's slot is accepted without requires, while a patch to that slot
        // (bowls) and a remove naming another mod's item (darts) are both rejected.
        g.With("Mods/golf/pogshop.json", """{ "format": 1, "mod": "golf", "slots": [ { "id": "cart", "scene": "PitOfGoblin_InBetween", "anchor": "vanilla:InBetween_Trader", "pos": [0, 0, 1] } ] }""")
            .With("Mods/tennis/pogshop.json", """{ "format": 1, "mod": "tennis", "add": [ { "slot": "golf:cart", "item": "vanilla:Apple" } ] }""")
            .With("Mods/bowls/pogshop.json", """{ "format": 1, "mod": "bowls", "patch": [ { "slot": "golf:cart", "item": "vanilla:Apple", "weight": 1 } ] }""")
            .With("Mods/darts/pogshop.json", $$"""{ "format": 1, "mod": "darts", "patch": [ { "slot": "{{Slot}}Stand_B", "item": "golf:club", "remove": true } ] }""");
        var output = g.Run("host", "scene PitOfGoblin_InBetween", "wait 4", "slots");

        Assert.Contains("[Error] [LorbeRio] [Shops] Mods/bowls/pogshop.json: slot 'golf:cart' belongs to 'golf', outside this mod's scope", output);
        Assert.Contains("[Error] [LorbeRio] [Shops] Mods/darts/pogshop.json: item 'golf:club' belongs to 'golf', outside this mod's scope", output);
        // Only golf and tennis count, since bowls and darts were rejected.
        Assert.Contains("2 shop file(s) from 2 mod(s)", output);
        // tennis's Apple is the only candidate in golf:cart, so it takes 100%.
        Assert.Contains("golf:cart: vanilla:Apple (100% of 1 candidate(s))", output);
        Assert.Contains("slot golf:cart | Apple | tag shown", output);
    }

    [Fact]
    public void TheGamesSlotsAreStockedByTheRules()
    {
        using var g = new HostGame();
        // Stand_B loses both vanilla items and gains lantern. Stand_C loses its two and gains the
        // unloaded "nothing". Stand_A loses Sword and gains the misspelt lanturn.
        g.With("Mods/golf/pogshop.json", $$"""
            { "format": 1, "mod": "golf",
              "add": [ { "slot": "{{Slot}}Stand_B", "item": "itemmod:lantern" }, { "slot": "{{Slot}}Stand_C", "item": "nothing" },
                       { "slot": "{{Slot}}Stand_A", "item": "itemmod:lanturn" } ],
              "patch": [ {{Remove("Stand_B", "vanilla:Apple", "vanilla:Potion")}}, {{Remove("Stand_C", "vanilla:Sword", "vanilla:Rock")}},
                         {{Remove("Stand_A", "vanilla:Sword")}} ] }
            """);
        var output = g.Run("host", "scene PitOfGoblin_InBetween", "wait 2", "slots");

        Assert.Contains($"{Slot}Stand_B: itemmod:lantern (100% of 1 candidate(s))", output);
        Assert.Contains($"slot {Slot}Stand_B | itemmod:lantern | tag shown", output);
        // With no usable candidate, the stand is left empty and its price tag hidden.
        Assert.Contains($"slot {Slot}Stand_C | empty | tag hidden", output);
        // Its only item is not loaded: no usable entry.
        Assert.Contains($"{Slot}Stand_A: stays empty", output);
        Assert.Contains($"slot {Slot}Stand_A | empty | tag hidden", output);
        // The untouched slot keeps the game's own roll from its loot table.
        Assert.DoesNotContain($"{Slot}LoneStand:", output);
        // LoneStand gets no rule line, and its item comes from the game's own Apple or Potion
        // roll.
        Assert.Matches($"slot {Slot}LoneStand \\| (Apple|Potion) \\| tag shown", output);
    }

    [Fact]
    public void ModItemsAreCheckedOnceEveryModHasStarted()
    {
        using var g = new HostGame();
        g.With("Mods/golf/pogshop.json", $$"""
            { "format": 1, "mod": "golf", "add": [ { "slot": "{{Slot}}Stand_B", "item": "itemmod:ghost" },
              { "slot": "{{Slot}}Stand_B", "item": "itemmod:lanturn" }, { "slot": "{{Slot}}Stand_C", "item": "itemmod:banner" } ] }
            """);
        // The item checks are reported without loading any scene; quit alone is enough.
        var output = g.Run("quit");

        Assert.Contains("item 'itemmod:ghost' (add by golf in " + Slot + "Stand_B) is registered but its template was not built", output);
        // The suggested id lantern is one letter from the misspelt lanturn.
        Assert.Contains("item 'itemmod:lanturn' (add by golf in " + Slot + "Stand_B) is not loaded: its mod is not installed, or the id is misspelt. Shops leave it out. Closest loaded ids: itemmod:lantern", output);
        Assert.Contains("item 'itemmod:banner' (add by golf in " + Slot + "Stand_C) has ShopCost 0: a shop sells it for free. Set ShopCost in its ModItemDefinition.", output);
    }

    [Fact]
    public void AChangedVanillaWeightRebuildsOnceAndABadOneWarnsOnce()
    {
        using var g = new HostGame();
        g.With("Mods/golf/pogshop.json", """{ "format": 1, "mod": "golf" }""")
            .With("UserData/MelonPreferences.cfg", "[LorbeRio_Shops]\nVanillaWeight = -1.0\n");
        var game = g.Play();
        var before = game.Do("host", "scene PitOfGoblin_Lobby", "scene PitOfGoblin_DarkBurg");
        Assert.Equal(1, HostGame.Count(before, "LorbeRio_Shops.VanillaWeight = -1 is not a number >= 0; using 10."));

        // Rewriting the file mid-session makes the next scene rebuild with weight 20. The short
        // wait lets the change be picked up, and the rebuild line must appear once over two scene
        // loads.
        g.With("UserData/MelonPreferences.cfg", "[LorbeRio_Shops]\nVanillaWeight = 20.0\n");
        var after = game.Do("wait 0.1", "scene PitOfGoblin_Lobby", "scene PitOfGoblin_DarkBurg");
        game.Quit();
        Assert.Equal(1, HostGame.Count(after, "order golf; vanilla weight 20 (player setting)"));
    }

    [Fact]
    public void AModItemTheSlotWouldTiltStandsUpright()
    {
        using var g = new HostGame();
        // The items entry gives banner a standing offset; the log reports that the slot's 30° tilt
        // was undone.
        g.With("Mods/golf/pogshop.json", $$"""
            { "format": 1, "mod": "golf", "items": [ { "item": "itemmod:banner", "standing": { "pos": [0, -0.1, 0] } } ],
              "add": [ { "slot": "{{Slot}}Stand_B", "item": "itemmod:banner" } ], "patch": [ {{Remove("Stand_B", "vanilla:Apple", "vanilla:Potion")}} ] }
            """);
        var output = g.Run("host", "scene PitOfGoblin_InBetween", "wait 2");

        Assert.Contains("itemmod:banner in 'Stand_B': stood upright (the slot tilted it 30°).", output);
    }

    [Fact]
    public void TheNextRoundDrawsAgain()
    {
        using var g = new HostGame();
        g.With("Mods/golf/pogshop.json", $$"""
            { "format": 1, "mod": "golf", "add": [ { "slot": "{{Slot}}Stand_B", "item": "itemmod:lantern" } ], "patch": [ {{Remove("Stand_B", "vanilla:Apple", "vanilla:Potion")}} ] }
            """);
        // end followed by a fresh scene load rolls the stand again, so the rule line appears twice
        // and no error follows the second round.
        var output = g.Run("host", "scene PitOfGoblin_InBetween", "wait 2", "end", "scene PitOfGoblin_InBetween", "wait 2");

        Assert.Equal(2, HostGame.Count(output, "Stand_B: itemmod:lantern (100% of 1 candidate(s))"));
        Assert.DoesNotContain("[Error]", output);
    }

    [Fact]
    public void AnotherModAddsAFileFromItsCode()
    {
        // WithCallerMod adds a mod that registers shop files from code through AddFile, which
        // returns whether the file was accepted.
        using var g = new HostGame().WithCallerMod();
        var output = g.Run("host", "scene PitOfGoblin_InBetween", "wait 2", "slots");

        // The newline joining these lines shows the valid file's result is logged directly after
        // the order line.
        Assert.Contains("order caller\n[CallerMod] AddFile valid: True", output);
        // The file's label is built as code: plus the given id, and 'caller:bad' is refused as a
        // mod id.
        Assert.Contains("[Error] [LorbeRio] [Shops] code:caller:bad: mod 'caller:bad' is not a mod id", output);
        Assert.Contains("[CallerMod] AddFile bad: False", output);
        // Unlike the untouched LoneStand in the stocking test, here the code-added file stocks it
        // with lantern.
        Assert.Contains($"slot {Slot}LoneStand | itemmod:lantern | tag shown", output);
    }
}
