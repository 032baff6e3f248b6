/*
 * Plays the shop tools through HostGame, which runs a scripted list of commands and returns the
 * console, where each command appears as "> command" followed by what it printed. Tools turns the
 * tools on through the LorbeRio_ShopTools category of MelonPreferences.cfg and can also name the
 * mod to edit. After cuts out one command's output, and Flat compacts saved JSON for exact
 * matching. Each test then checks the drawn labels and buttons, and the shop file the tools saved
 * under UserData/LorbeRio/Shops.
 */
using Xunit;

namespace POGShops.Tests;

/// <summary>The shop tools (F7, F8, F9) played through the host program.</summary>
public class DevToolsTests
{
    private const string Aim = "aim 0.2 1.6 -1 0 -0.6 1.5";   // at the counter, right of Stand_B
    private const string Golf = """
        { "format": 1, "mod": "golf",
          "slots": [ { "id": "cart", "scene": "PitOfGoblin_InBetween", "seller": "vanilla:InBetween_Trader", "after": "left",
                       "pool": [ { "item": "vanilla:Apple" } ] } ] }
        """;

    /// <summary>
    /// Gives the preferences file the [LorbeRio_ShopTools] table that the preference loader reads
    /// at first use. Mod is added only when one is given, and is then quoted as a TOML string.
    /// </summary>
    private static HostGame Tools(string mod = null) => new HostGame().With("UserData/MelonPreferences.cfg",
        "[LorbeRio_ShopTools]\nEnabled = true\n" + (mod != null ? $"Mod = \"{mod}\"\n" : ""));

    /// <summary>What the command drew, up to the next command.</summary>
    private static string After(string output, string command, int nth = 1)
    {
        // Finds the nth echo of the command, with each search starting one past the last match.
        // Start skips the "> ", the command and its newline, hence the +3. The end search starts
        // one back so that an empty output still finds the newline ending the echo. For example,
        // "> gui\nlabel A\n> quit\n" gives start 6 and end 13, and returns "label A\n" with its
        // final newline. Output with no later prompt runs to the end.
        int at = -1;
        for (int i = 0; i < nth; i++) at = output.IndexOf("> " + command + "\n", at + 1, StringComparison.Ordinal);
        var start = at + command.Length + 3;
        var end = output.IndexOf("\n> ", start - 1, StringComparison.Ordinal);
        return output[start..(end < 0 ? output.Length : end + 1)];
    }

    /// <summary>
    /// Drops every whitespace character, including those inside strings, so saved JSON can be
    /// matched as one compact line whatever its indentation.
    /// </summary>
    private static string Flat(string json) => string.Concat(json.Where(c => !char.IsWhiteSpace(c)));

    [Fact]
    public void F7OpensTheAimViewOnTheRememberedModAndClosesIt()
    {
        using var g = Tools("golf").With("Mods/golf/pogshop.json", Golf);
        // The first F7 opens the tools before the first gui. The second F7 closes them, so the
        // second gui must draw no label at all.
        var output = g.Run("host", "scene PitOfGoblin_InBetween", "wait 1", Aim, "key F7", "key Return", "gui", "key F7", "gui", "quit");

        var hud = After(output, "gui");
        Assert.Contains("label Mod: golf   scene: PitOfGoblin_InBetween", hud);
        Assert.Contains("label Looking at (0.20, 0.85, 0.88)  slot: Stand_B @Shops", hud);
        Assert.Contains("label Seller nearby: vanilla:InBetween_Trader", hud);
        Assert.Contains("label Selected: Stand_B @Shops", hud);
        Assert.Contains("label editing golf (from Mods/golf/pogshop.json)", hud);
        Assert.DoesNotContain("label", After(output, "gui", 2));
    }

    [Fact]
    public void F8PlacesASlotByTheSellersSlotThatTheKeysMove()
    {
        using var g = Tools();
        // The three gui checks come at three points: after F8 places slot_1, after five movement
        // keys, and after T switches to the price tag and G is pressed at a new aim. F9 and Save
        // then write the file that is read below.
        var output = g.Run("host", "scene PitOfGoblin_InBetween", "wait 1", Aim, "key F7", "key F8", "gui",
            "key UpArrow", "key LeftShift+UpArrow", "key PageUp", "key RightBracket", "key LeftShift+RightArrow", "gui",
            "key T", "key UpArrow", "aim -0.2 1.6 -1 0 -0.6 1.5", "key G", "gui", "key F9", "click Save", "quit");

        Assert.Contains("Selected: slot_1  pos (-0.200, -0.050, -0.075)  nudging the slot", After(output, "gui"));
        Assert.Contains("new slot itemmod:slot_1 next to Stand_B, sold by vanilla:InBetween_Trader", After(output, "gui"));
        Assert.Contains("Selected: slot_1  pos (-0.205, -0.030, -0.100)", After(output, "gui", 2));
        Assert.Contains("Selected: slot_1  pos (0.200, -0.050, -0.075)  nudging the price tag", After(output, "gui", 3));
        // Facing the player as Stand_B does, turned 5°; the tag where Stand_B's is, nudged along the view.
        Assert.Contains("\"anchor\":\"vanilla:PitOfGoblin_InBetween/Shops/Stand_B\",\"pos\":[0.2,-0.05,-0.075],\"rot\":[0,5,0],"
            + "\"priceTag\":{\"pos\":[0.0017,0.25,0.1801]", Flat(g.Read("UserData/LorbeRio/Shops/itemmod.pogshop.json")));
    }

    [Fact]
    public void F8SaysWhyItPlacesNothing()
    {
        using var g = Tools();
        // The first run has no host command and the second has no Aim, so each stops at a
        // different missing step.
        Assert.Contains("label host a game first", g.Run("scene PitOfGoblin_InBetween", Aim, "key F7", "key F8", "gui", "quit"));
        Assert.Contains("label look at a counter first", g.Run("host", "scene PitOfGoblin_InBetween", "key F7", "key F8", "gui", "quit"));
    }

    [Fact]
    public void F9OpensThePanelWithModBoxScenesTimerAndSlots()
    {
        using var g = Tools().With("Mods/golf/pogshop.json", """{ "format": 1, "mod": "golf" }""");
        // The seven \b in the typed text match the seven letters of itemmod, leaving golf in the
        // mod box. The timer is frozen before the first gui, and DarkBurg then loads another
        // scene.
        var output = g.Run("host", "scene PitOfGoblin_InBetween", "wait 1", "key F7", "key F9",
            "click itemmod", @"type \b\b\b\b\b\b\bgolf\n", "click Round timer: running (click to freeze)", "click Stand_B @Shops", "gui",
            "click DarkBurg", "wait 0.1", "gui", "key F9", "gui", "quit");

        var panel = After(output, "gui");
        Assert.Contains("menu pause (canvas hidden)", panel);
        // The round's time stands still while frozen, and the pause menu closes with the panel.
        var time = panel[..panel.IndexOf(" s\n")];
        Assert.StartsWith(time + " s\n", After(output, "gui", 2));
        Assert.DoesNotContain("menu pause", After(output, "gui", 3));
        Assert.Contains("button golf\n", panel);
        Assert.Contains("button Round timer: FROZEN (click to run)", panel);
        Assert.Contains("label Slots here: 6 (page 1/1)", panel);
        Assert.Contains("label seller vanilla:InBetween_Trader  faction Goblins  on sale now: (game's own choice)", panel);
        Assert.Contains("loaded PitOfGoblin_DarkBurg", output);
        Assert.Contains("label Scene: PitOfGoblin_DarkBurg", After(output, "gui", 2));
        Assert.Contains("label Slots here: 0 (page 1/1)", After(output, "gui", 2));
    }

    [Fact]
    public void ChancesAreEditedInPlaceForYourEntriesAndPatchedForTheGames()
    {
        using var g = Tools("mine");
        // F8 adds slot_1, and the lantern is found by typing and then added. On Stand_B the x
        // click leads to the remove patch checked below. After Save the new slot is deleted again.
        var output = g.Run("host", "scene PitOfGoblin_InBetween", "wait 1", Aim, "key F7", "key F8", "key F9",
            "click +", "click", "type lant", "click itemmod:lantern", "click Add",
            "click Stand_B @Shops", "click x", "click Save", "click * slot_1 (new, yours)", "click Delete new slot slot_1", "gui", "quit");

        Assert.EndsWith("label deleted slot_1\n", After(output, "gui"));
        var file = Flat(g.Read("UserData/LorbeRio/Shops/mine.pogshop.json"));
        // The only patch is on a vanilla slot, so no mod is required.
        Assert.Contains("\"requires\":[]", file);
        Assert.Contains("\"pool\":[{\"item\":\"nothing\",\"weight\":15},{\"item\":\"itemmod:lantern\",\"weight\":10}]", file);
        Assert.Contains("\"patch\":[{\"slot\":\"vanilla:PitOfGoblin_InBetween/Shops/Stand_B\",\"item\":\"vanilla:Apple\",\"remove\":true}]", file);
    }

    [Fact]
    public void APatchOnAnotherModsSlotRequiresThatMod()
    {
        using var g = Tools("mine").With("Mods/golf/pogshop.json", Golf);
        g.Run("host", "scene PitOfGoblin_InBetween", "wait 3", "key F7", "key F9", "click golf:cart", "click x", "click Save", "quit");

        // The x click on golf's cart writes a patch on a golf slot, and that puts golf in
        // requires.
        Assert.Contains("\"requires\":[\"golf\"]", Flat(g.Read("UserData/LorbeRio/Shops/mine.pogshop.json")));
    }

    [Fact]
    public void AnItemAddedToAnotherModsSlotStaysLiveAfterSave()
    {
        using var g = Tools("mine").With("Mods/golf/pogshop.json", Golf)
            .With("Mods/mine/pogshop.json", """{ "format": 1, "mod": "mine" }""");
        var output = g.Run("host", "scene PitOfGoblin_InBetween", "wait 3", "key F7", "key F9", "click golf:cart",
            "click", "type lant", "click itemmod:lantern", "click Add", "click Save", "quit");

        // The lantern added to golf's cart is saved with no requires entry and no scope complaint,
        // and the printed order puts golf before mine.
        Assert.DoesNotContain("outside this mod's scope", output);
        Assert.Contains("\"requires\":[]", Flat(g.Read("UserData/LorbeRio/Shops/mine.pogshop.json")));
        Assert.Contains("order golf > mine", After(output, "click Save"));
    }

    [Fact]
    public void SaveWritesTheDraftAndMakesItLiveAndReloadRereads()
    {
        using var g = Tools("mine");
        // Play keeps one session open across several Do calls, so the file can be checked and
        // deleted between them before Quit.
        var s = g.Play();
        s.Do("host", "scene PitOfGoblin_InBetween", "wait 1", "key F7", "key F9", "click Stand_B @Shops",
            "click x", "click x", "click", "type lant", "click itemmod:lantern", "click Add", "click Save");
        Assert.Contains("\"item\":\"itemmod:lantern\"", Flat(g.Read("UserData/LorbeRio/Shops/mine.pogshop.json")));
        Assert.Contains("slot vanilla:PitOfGoblin_InBetween/Shops/Stand_B | itemmod:lantern |", s.Do("scene PitOfGoblin_InBetween", "wait 2", "slots"));

        File.Delete(Path.Combine(g.Root, "UserData/LorbeRio/Shops/mine.pogshop.json"));
        Assert.Contains("0 shop file(s) from 0 mod(s)", s.Do("click Reload all shop files"));
        s.Quit();
    }

    [Fact]
    public void AnErrorInTheToolsIsShownLoggedOnceAndTheGameGoesOn()
    {
        // Not a mod id: the tools open with no draft, so F8 and Save fail.
        using var g = Tools("Not A Mod");
        var output = g.Run("host", "scene PitOfGoblin_InBetween", "wait 1", Aim, "key F7", "key F8", "gui",
            "key F9", "click Save", "wait 0.02", "click Save", "wait 0.02", "gui", "key F7", "slots", "quit");

        // Each of the two failures is drawn as its own label, yet the failed-drawing log line
        // appears only once. The slots listing afterwards shows the game still running.
        Assert.Contains("label error: NullReferenceException", After(output, "gui"));
        Assert.Contains("label gui error: Object reference not set", After(output, "gui", 2));
        Assert.Single(output.Split('\n'), l => l.Contains("[ShopTools] drawing failed"));
        Assert.Contains("slot vanilla:PitOfGoblin_InBetween/Shops/Stand_B |", After(output, "slots"));
    }
}
