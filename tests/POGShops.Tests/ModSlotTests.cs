/*
 * Writes one golf shop file with its own slots for the road-shop scene, runs the host program
 * through that scene, and reads the log and the "slots" listing. The tests check where each slot
 * was placed, who sells it, how it is stocked and how failures are reported. Visit enters the
 * scene twice in one run, so every test also sees what a second visit does.
 */
using Xunit;

namespace POGShops.Tests;

/// <summary>A shop file's own slots placed in their scene by the host program.</summary>
public class ModSlotTests
{
    /// <summary>
    /// Trader is the anchor and seller used by most slots; Shops prefixes the ids of the scene's
    /// own shop slots.
    /// </summary>
    private const string Trader = "vanilla:InBetween_Trader", Shops = "vanilla:PitOfGoblin_InBetween/Shops/";

    /// <summary>A slot of PitOfGoblin_InBetween selling one item; <paramref name="more"/> is JSON written with ' for ".</summary>
    private static string Slot(string id, string more, string item = "vanilla:Apple")
        => $$"""{ "id": "{{id}}", "scene": "PitOfGoblin_InBetween", {{more.Replace('\'', '"')}}, "pool": [ { "item": "{{item}}" } ] }""";

    /// <summary>
    /// Puts the given slots into one shop file and enters the scene twice, listing slots after each
    /// wait, so the returned output holds both visits.
    /// </summary>
    private static string Visit(params string[] slots)
    {
        using var g = new HostGame();
        g.With("Mods/golf/pogshop.json", $$"""{ "format": 1, "mod": "golf", "slots": [ {{string.Join(",", slots)}} ] }""");
        return g.Run("host", "scene PitOfGoblin_InBetween", "wait 4", "slots", "scene PitOfGoblin_InBetween", "wait 4", "slots");
    }

    [Fact]
    public void ASlotIsPlacedNextToItsAnchorAndStockedFromItsPool()
    {
        var output = Visit(Slot("cart",
            $"'anchor': '{Trader}', 'pos': [0, 0.9, 0.3], 'rot': [0, 90, 0], 'template': 'ShopLocationSlim', 'priceTag': {{ 'pos': [0, 0.4, 0.1] }}", "itemmod:lantern"));

        // The pool has one item, so the draw is certain.
        Assert.Contains("golf:cart: itemmod:lantern (100% of 1 candidate(s))", output);
        Assert.Contains("placed golf:cart at (-0.00, 0.90, 1.30) next to Trader", output);
        // No seller is given, so the slot has none.
        Assert.Contains("slot golf:cart | itemmod:lantern | tag shown | seller -", output);
    }

    [Fact]
    public void SlotsAfterARowEndGoOneSpacingFurtherEachOnTheFloor()
    {
        var output = Visit(
            Slot("a", $"'seller': '{Trader}', 'after': 'left'"),
            Slot("b", $"'seller': '{Trader}', 'after': 'left'"),
            Slot("c", $"'after': '{Shops}Stand_C', 'pos': [0, 0.5, 0]"));

        // Both visits place them at the same spots.
        Assert.Equal(2, output.Split("placed golf:a at (-1.00, 0.00, 0.80) in the row after Stand_A, on the floor (Floor)").Length - 1);
        // Each slot after "left" steps one spacing further out: a sits at x -1.00 and b at -1.50.
        Assert.Equal(2, output.Split("placed golf:b at (-1.50, 0.00, 0.80) in the row after Stand_A, on the floor (Floor)").Length - 1);
        // With "after", "pos" is a shift added to the row position, here 0.5 up.
        Assert.Contains("placed golf:c at (1.00, 0.50, 0.80) in the row after Stand_C, on the floor (Floor), shifted by (0, 0.5, 0)", output);
    }

    [Fact]
    public void APlacedSlotJoinsItsSellerAndTakesItsFaction()
    {
        var output = Visit(
            Slot("a", $"'seller': '{Trader}', 'after': 'right'"),
            Slot("b", $"'after': 'golf:a'"),
            Slot("c", $"'anchor': '{Shops}LoneStand', 'pos': [1, 0, 0], 'faction': 'Elves'"));

        // A slot with a seller takes the seller's faction.
        Assert.Contains(", sold by vanilla:InBetween_Trader (Goblins)", output);
        Assert.Contains("slot golf:a | Apple | tag shown | seller vanilla:InBetween_Trader", output);
        // golf:a is one of the seller's slots now, but not one of its own row.
        Assert.Contains("slot golf:b: cannot go after 'golf:a': it is not one of the slots of vanilla:InBetween_Trader; not placed", output);
        // An unknown faction is refused with the list of names it accepts.
        Assert.Contains("slot golf:c: unknown faction 'Elves' (use None, Goblins, Dwarves, Humans, Undead)", output);
    }

    [Fact]
    public void APlacedSlotIsStockedByTheLibraryOnceTheScenesOwnAre()
    {
        var output = Visit(Slot("cart", $"'anchor': '{Trader}', 'pos': [0, 0.9, 0.3]"));

        // A slot placed after the scene's own slots were stocked is stocked by the library
        // instead.
        Assert.Contains("golf:cart: stocked by the library (placed after the scene's own slots were stocked).", output);
        Assert.Contains("slot golf:cart | Apple | tag shown", output);
    }

    [Fact]
    public void ASlotThatCannotBePlacedIsReportedAndCountedAsFailed()
    {
        var output = Visit(
            Slot("prop", $"'anchor': '{Trader}', 'pos': [1, 0, 0], 'template': 'ShopLocationProp'"),
            Slot("lost", "'anchor': 'vanilla:Nope', 'pos': [0, 0, 0]"),
            Slot("gone", "'seller': 'vanilla:Nobody', 'after': 'left'"),
            Slot("mid", $"'after': '{Shops}Stand_B'"),
            Slot("rack", $"'after': '{Shops}Rack/Stand'"),
            Slot("ok", $"'anchor': '{Trader}', 'pos': [0, 0.9, 0.3]"));

        // The prop template cannot spawn on this build, so the slot is refused before it is
        // placed.
        Assert.Contains("slot golf:prop: the game's slot prefab (100007) is not a registered network prefab on this build; not placed", output);
        Assert.Contains("slot golf:lost: anchor 'vanilla:Nope' is not in scene PitOfGoblin_InBetween", output);
        Assert.Contains("slot golf:gone: \"after\": \"left\" needs its seller, which is not here; not placed", output);
        // A slot in the middle of a row has no free end to follow.
        Assert.Contains("slot golf:mid: cannot go after '" + Shops + "Stand_B': the slot is in the middle of the row", output);
        Assert.Contains("slot golf:rack: cannot go after '" + Shops + "Rack/Stand': it has no seller, so there is no row to follow; not placed", output);
        // The summary counts every refused slot: here five of six.
        Assert.Contains("PitOfGoblin_InBetween: placed 1 mod slot(s), 5 failed.", output);
    }

    [Fact]
    public void RulesOnAMissingGameSlotAreReportedOnce()
    {
        using var g = new HostGame();
        // An "add" rule aimed at a game slot the scene does not have.
        g.With("Mods/golf/pogshop.json", $$"""{ "format": 1, "mod": "golf", "add": [ { "slot": "{{Shops}}Stand_D", "item": "vanilla:Apple" } ] }""");
        var output = g.Run("host", "scene PitOfGoblin_InBetween", "wait 5.4", "slots", "wait 1", "scene PitOfGoblin_InBetween", "wait 8");

        var report = $"golf: slot '{Shops}Stand_D' is not in PitOfGoblin_InBetween (5 s after its slots spawned), so those rules do nothing on this visit. "
            + $"Closest slot ids here: {Shops}Stand_A | {Shops}Stand_B | {Shops}Stand_C.";
        // The report comes after the first "slots" listing at 5.4 s, not at the moment the slots
        // spawn.
        Assert.True(output.IndexOf(report) > output.IndexOf("> slots"));
        // Splitting into two parts means the report occurs exactly once across both visits.
        Assert.Equal(2, output.Split(report).Length);
    }

    [Fact]
    public void EnteringTheSceneAgainPlacesNothingTwice()
    {
        var output = Visit(Slot("cart", $"'anchor': '{Trader}', 'pos': [0, 0.9, 0.3]"));

        // Only the listing after the second visit is checked; a second placement would list the
        // cart twice there.
        var second = output[output.LastIndexOf("> slots")..];
        Assert.Single(second.Split('\n'), l => l.StartsWith("slot golf:cart |"));
    }
}
