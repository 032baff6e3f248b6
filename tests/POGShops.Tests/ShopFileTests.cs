/*
 * Tests the shop-file model without the game. Parse reads author JSON into diagnostics; Validate
 * and CheckModScope refuse what the runtime cannot use; ShopCatalog.Build orders mods by their
 * requires and folds every mod's add and patch rules into each slot's pool; Write turns a file
 * back into JSON. Read wraps Parse with a throwaway diagnostics list. Errors checks that a file is
 * refused only with errors and returns their messages for Has to match by fragments. The Pog and
 * Golf files together cover local ids, adds, patches by weight, removal and replacement.
 */
using LorbeRio.Shops.Model;
using Xunit;

namespace POGShops.Tests;

public class ShopFileTests
{
    /// <summary>
    /// A null list gets a fresh one, so callers that do not check diagnostics can leave it out.
    /// </summary>
    static ShopFile Read(string json, List<Diagnostic> d = null, string path = "test.json")
        => ShopFileIO.Parse(json, path, d ?? new List<Diagnostic>());

    /// <summary>
    /// Parse must return null, and every diagnostic must be an error.
    /// </summary>
    static List<string> Errors(string json)
    {
        var d = new List<Diagnostic>();
        Assert.Null(Read(json, d));
        Assert.All(d, x => Assert.Equal(Severity.Error, x.Severity));
        return d.Select(x => x.Message).ToList();
    }

    /// <summary>
    /// Passes if one message contains all the given fragments.
    /// </summary>
    static void Has(List<string> messages, params string[] parts)
        => Assert.Contains(messages, m => parts.All(m.Contains));

    // As an author writes it: a comment, a name in other case, a trailing comma, local ids.
    const string Pog = """
        {
          // the base mod
          "Format": 1,
          "mod": "pog",
          "slots": [
            { "id": "letter_draw", "scene": "LILCITY", "anchor": "LILCITY_cart", "pos": [0, 0, 1],
              "pool": [ { "item": "cool_mail", "weight": 3 }, { "item": "golfer_interview" }, { "item": "x", "weight": 2 } ] },
            { "id": "rack", "scene": "LILCITY", "seller": "LILCITY_cart", "after": "right" },
          ],
        }
        """;

    /// <summary>
    /// Golf requires pog, adds chip_iron to a pog slot and to a vanilla slot, and patches the three
    /// entries of pog's letter_draw.
    /// </summary>
    const string Golf = """
        { "format": 1, "mod": "golf", "requires": ["pog"],
          "add": [ { "slot": "pog:letter_draw", "item": "chip_iron", "weight": 5 },
                   { "slot": "vanilla:LILCITY/Shops/Stall", "item": "chip_iron", "weight": 5 } ],
          "patch": [ { "slot": "pog:letter_draw", "item": "pog:cool_mail", "weight": 2 },
                     { "slot": "pog:letter_draw", "item": "pog:golfer_interview", "remove": true },
                     { "slot": "pog:letter_draw", "item": "pog:x", "replaceWith": "y" } ] }
        """;

    /// <summary>
    /// Pairs of item and weight in resolved order, for comparing as a list.
    /// </summary>
    static List<(string, double)> Entries(ResolvedSlot s) => s.Entries.Select(e => (e.Item, e.Weight)).ToList();

    [Fact]
    public void AuthorFilesBuildIntoACatalogThatResolvesTheirRules()
    {
        // The files are passed golf first, to check that the order comes from requires and not
        // from the list.
        var catalog = ShopCatalog.Build(new[] { Read(Golf), Read(Pog) });

        Assert.Empty(catalog.Diagnostics);
        // golf requires pog, so pog applies first though golf sorts first.
        Assert.Equal(new[] { "pog", "golf" }, catalog.ModOrder);
        // Pog's pool is qualified to "pog:", then golf's patches apply: cool_mail goes from 3 to
        // 2, golfer_interview is removed, and x is replaced by golf:y keeping weight 2. Golf's add
        // is appended last with weight 5.
        Assert.Equal(new List<(string, double)> { ("pog:cool_mail", 2), ("golf:y", 2), ("golf:chip_iron", 5) },
            Entries(catalog.Resolve("pog:letter_draw", null)));
        // The game's own entry with weight 2 is listed at 20, ahead of golf's add at 5.
        Assert.Equal(new List<(string, double)> { ("vanilla:apple", 20), ("golf:chip_iron", 5) },
            Entries(catalog.Resolve("vanilla:LILCITY/Shops/Stall", new[] { new VanillaEntry("vanilla:apple", 2) })));
    }

    [Fact]
    public void APatchOnAModNotRequiredIsRefused()
    {
        // The patch targets pog, which rogue does not require.
        var rogue = Read("""{ "format": 1, "mod": "rogue", "patch": [ { "slot": "pog:letter_draw", "item": "pog:cool_mail", "weight": 9 } ] }""");
        var catalog = ShopCatalog.Build(new[] { Read(Pog), rogue });

        Assert.Contains(catalog.Diagnostics, d => d.Severity == Severity.Error && d.Message.Contains("\"requires\""));
        // The refused patch leaves cool_mail at pog's weight of 3.
        Assert.Equal(3, catalog.Resolve("pog:letter_draw", null).Entries.Single(e => e.Item == "pog:cool_mail").Weight);
    }

    [Fact]
    public void ARequiresCycleIsBrokenAtTheSmallestNameWithAWarning()
    {
        var catalog = ShopCatalog.Build(new[]
        {
            Read("""{ "format": 1, "mod": "b", "requires": ["a"] }"""),
            Read("""{ "format": 1, "mod": "a", "requires": ["b"] }"""),
        });

        // Neither can come first by requires, so "a", the smaller name, goes first and a cycle
        // warning is logged.
        Assert.Equal(new[] { "a", "b" }, catalog.ModOrder);
        Assert.Contains(catalog.Diagnostics, d => d.Severity == Severity.Warning && d.Message.Contains("cycle"));
    }

    [Fact]
    public void ParseRefusesTextThatIsNotAShopFile()
    {
        // Broken JSON and a JSON null each give exactly one error, named by the file path.
        foreach (var text in new[] { "{ \"format\": 1, nope", "null" })
        {
            var d = new List<Diagnostic>();
            Assert.Null(Read(text, d, "Mods/bad.pogshop.json"));
            var e = Assert.Single(d);
            Assert.Equal(Severity.Error, e.Severity);
            Assert.Equal("Mods/bad.pogshop.json", e.Source);
        }
    }

    [Fact]
    public void ValidateRefusesAWrongFormatAndModId()
    {
        // Both faults are reported in one pass.
        var e = Errors("""{ "format": 2, "mod": "vanilla" }""");

        Assert.Equal(2, e.Count);
        Has(e, "format is 2");
        Has(e, "'vanilla'", "not a mod id");
    }

    [Fact]
    public void ValidateRefusesSlotsTheRuntimeCannotPlace()
    {
        var e = Errors("""
            { "format": 1, "mod": "m", "slots": [
              { "id": "a:b", "scene": "X", "after": "left" },
              { "id": "s1", "after": "left" },
              { "id": "s2", "scene": "X", "anchor": "A" },
              { "id": "s3", "scene": "X", "pos": [0, 0, 0] },
              { "id": "s4", "scene": "X", "after": "left", "pos": [1, 2] },
              { "id": "s5", "scene": "X", "after": "left", "priceTag": { "rot": [1, 2, 3, 4] } },
              null ] }
            """);

        // Seven errors: an owned id, no scene, anchor without pos, pos without anchor, a
        // two-number pos, a four-number rotation, and a null entry.
        Assert.Equal(7, e.Count);
        Has(e, "slots[0] 'a:b'", "local id");
        Has(e, "slots[1] 's1'", "no scene");
        Has(e, "slots[2] 's2'", "\"pos\"");
        Has(e, "slots[3] 's3'", "\"anchor\"");
        Has(e, "slots[4] 's4'", "pos must be three");
        Has(e, "slots[5] 's5'", "priceTag.rot");
        Has(e, "slots[6] is empty");
    }

    [Fact]
    public void ValidateRefusesEntriesThatNameNothingOrWeighBadly()
    {
        // Each entry either names nothing or has a bad weight, once each.
        var e = Errors("""
            { "format": 1, "mod": "m",
              "slots": [ { "id": "s", "scene": "X", "after": "left", "pool": [ { "weight": 1 }, { "item": "i", "weight": -1 } ] } ],
              "add": [ { "item": "i" } ],
              "patch": [ { "slot": "s", "item": "i" }, { "slot": "s", "remove": true } ],
              "sellers": [ { "id": "cart#1", "slots": [ [ { "item": "i" } ], [ { "weight": 2 } ] ] } ],
              "items": [ { "standing": { "pos": [1, 2, 3] } } ] }
            """);

        Assert.Equal(8, e.Count);
        Has(e, "slots[0] 's' pool[0]", "no item");
        Has(e, "pool[1] 'i'", "weight -1");
        Has(e, "add[0]", "no slot");
        // A patch with an item but no weight, remove or replaceWith would change nothing.
        Has(e, "patch[0]", "replaceWith");
        Has(e, "patch[1]", "no item");
        // '#' makes the seller id not a local id.
        Has(e, "sellers[0] 'cart#1'", "local id");
        Has(e, "sellers[0] 'cart#1' slots[1][0]", "no item");
        Has(e, "items[0]", "no item");
    }

    [Fact]
    public void ValidateRefusesNonFiniteNumbersAndNamesACodeFileByItsMod()
    {
        // Built in code with no source path: a NaN rotation and an infinite weight.
        var file = new ShopFile
        {
            Format = 1, Mod = "code_mod",
            Slots = { new SlotDef { Id = "s", Scene = "X", After = "left", Rot = new[] { 0f, float.NaN, 0f } } },
            Add = { new AddOp { Slot = "s", Item = "i", Weight = double.PositiveInfinity } },
        };
        var d = new List<Diagnostic>();

        Assert.False(ShopFileIO.Validate(file, d));
        // Exactly two errors, one for each non-finite number.
        Assert.Equal(2, d.Count);
        // Without a source path the mod names the file.
        Assert.All(d, x => Assert.Equal("code_mod", x.Source));
    }

    [Fact]
    public void ValidateTurnsNullListsIntoEmptyOnesTheCatalogCanWalk()
    {
        // Every list may be null in JSON.
        var file = Read("""
            { "format": 1, "mod": "m", "requires": null, "slots": null, "add": null, "patch": null, "items": null,
              "sellers": [ { "id": "cart", "slots": null } ] }
            """);

        Assert.NotNull(file);
        Assert.Empty(file.Slots);
        Assert.Empty(file.Sellers[0].Slots);
        // The catalog walks the emptied lists without failing.
        Assert.Equal(new[] { "m" }, ShopCatalog.Build(new[] { file }).ModOrder);
    }

    [Fact]
    public void CheckModScopeChecksThePatchesSlotAndItemOwnersButNotAdds()
    {
        // Adds may name any owner. Patches stay in scope on the mod's own local slot, and on a
        // vanilla slot whose item owner, pog, is required.
        const string inScope = """
            "add": [ { "slot": "other:b", "item": "third:i" } ],
            "patch": [ { "slot": "cart", "item": "i", "remove": true }, { "slot": "vanilla:X/Y", "item": "pog:i", "weight": 1 } ]
            """;
        var d = new List<Diagnostic>();
        // The snippet is wrapped in a golf file that requires pog.
        Assert.True(ShopFileIO.CheckModScope(Read("{ \"format\": 1, \"mod\": \"golf\", \"requires\": [\"pog\"], " + inScope + " }"), d));
        Assert.Empty(d);

        // Two patches on other:b and one with a third: item, so scope fails for a slot owner and
        // for an item owner.
        var file = Read("""
            { "format": 1, "mod": "golf", "requires": ["pog"],
              "patch": [ { "slot": "other:b", "item": "i", "remove": true }, { "slot": "other:b", "item": "j", "remove": true },
                         { "slot": "pog:c", "item": "third:i", "weight": 1 } ] }
            """);
        Assert.False(ShopFileIO.CheckModScope(file, d));
        // Two messages: other:b's two patches give one, and third:i gives the other.
        Assert.Equal(2, d.Count);
        // Each message names the owner to add to "requires".
        Assert.Contains(d, x => x.Message.Contains("slot 'other:b'") && x.Message.Contains("add \"other\""));
        Assert.Contains(d, x => x.Message.Contains("item 'third:i'") && x.Message.Contains("add \"third\""));
    }

    [Fact]
    public void WriteThenParseGivesTheSameFile()
    {
        var file = Read(Pog);
        // Adds a removal with no weight and a weight-only patch, to check that each comes back
        // without what it lacks.
        file.Patch.Add(new PatchOp { Slot = "pog:letter_draw", Item = "x", Remove = true });
        file.Patch.Add(new PatchOp { Slot = "pog:letter_draw", Item = "x", Weight = 0.5 });
        // A seller with one slot and a fractional weight, and an item display with a tiny
        // coordinate.
        file.Sellers.Add(new SellerDef { Id = "cart", Preset = "EST", Weight = 2, Slots = { new() { new PoolEntry { Item = "wheel", Weight = 0.1 } } } });
        file.Items.Add(new ItemDisplayDef { Item = "wheel", Standing = new TagDef { Pos = new[] { 0.1f, -2.5e-7f, 3f } } });
        file.Slots[0].PriceTag = new TagDef { Rot = new[] { 0f, 123.456f, 0f } };

        string json = ShopFileIO.Write(file);
        var back = ShopFileIO.Parse(json, "copy.json", new List<Diagnostic>());

        // Unset fields are left out instead of being written as null.
        Assert.DoesNotContain("null", json);
        // A patch with only replaceWith still writes it.
        Assert.Contains("\"replaceWith\"", ShopFileIO.Write(new ShopFile { Patch = { new PatchOp { ReplaceWith = "y" } } }));
        // Writing the parsed copy gives the same text.
        Assert.Equal(json, ShopFileIO.Write(back));
        Assert.Equal(file.Items[0].Standing.Pos, back.Items[0].Standing.Pos);
        Assert.Equal(file.Slots[0].PriceTag.Rot, back.Slots[0].PriceTag.Rot);
        // The removal patch comes back with no weight.
        Assert.Null(back.Patch[0].Weight);
        Assert.True(back.Patch[0].Remove);
        Assert.Equal(0.5, back.Patch[1].Weight);
        Assert.Equal(0.1, back.Sellers[0].Slots[0][0].Weight);
    }
}
