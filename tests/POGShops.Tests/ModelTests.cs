/*
 * Calls the shop model's helpers directly: id parsing, the text forms of slot and seller messages,
 * the weighted draw, nearest-name suggestions, and the geometry that places a slot at the end of a
 * row. Each test feeds edge values such as null, empty, NaN, out-of-range indexes and malformed
 * text, and checks either the result or the reason for refusal.
 */
using LorbeRio.Shops.Model;
using Xunit;

namespace POGShops.Tests;

public class ModelTests
{
    [Fact]
    public void QualifyGivesBareIdsTheModAndLeavesTheRest()
    {
        // A bare id gets the mod as owner; an id with an owner, "nothing", null and "" come back
        // unchanged.
        Assert.Equal("golf:cart_stock", ShopIds.Qualify("cart_stock", "golf"));
        Assert.Equal("pog:x", ShopIds.Qualify("pog:x", "golf"));
        Assert.Equal("nothing", ShopIds.Qualify("nothing", "golf"));
        Assert.Null(ShopIds.Qualify(null, "golf"));
        Assert.Equal("", ShopIds.Qualify("", "golf"));
    }

    [Fact]
    public void TrySplitNeedsBothSidesOfTheFirstColon()
    {
        // Only the first colon splits, so later colons stay in the name.
        Assert.True(ShopIds.TrySplit("vanilla:A/b:c", out var owner, out var name));
        Assert.Equal(("vanilla", "A/b:c"), (owner, name));
        // Ids with no colon or with an empty side have no owner.
        foreach (var id in new[] { "nothing", null, ":x", "x:" })
        {
            Assert.False(ShopIds.TrySplit(id, out _, out _));
            Assert.Null(ShopIds.OwnerOf(id));
        }
        Assert.False(ShopIds.IsVanilla(null));
    }

    [Fact]
    public void OnlyAVanillaSlotIdHasAScene()
    {
        // A vanilla slot id carries its scene as the first part after the owner.
        string slot = ShopIds.VanillaSlot("LILCITY", "Shops/Stall#2");

        Assert.True(ShopIds.IsVanilla(slot));
        Assert.Equal("LILCITY", ShopIds.SceneOfVanilla(slot));
        // A vanilla item id, or an id with another owner, has no scene.
        Assert.Null(ShopIds.SceneOfVanilla(ShopIds.VanillaItem("apple")));
        Assert.Null(ShopIds.SceneOfVanilla("pog:LILCITY/Shops"));
    }

    [Fact]
    public void AModIdIsLettersDigitsAndPunctuationButNotVanilla()
    {
        Assert.True(ShopIds.IsValidModId("Golf_quest-v3.1"));
        // Refused: null, empty, the reserved "vanilla", and ids holding a colon, '#', a space or a
        // newline.
        foreach (var id in new[] { null, "", "vanilla", "a:b", "a#b", "a b", "a\n" })
            Assert.False(ShopIds.IsValidModId(id));
    }

    [Fact]
    public void SlotInfoRoundTripsExactly()
    {
        // Values that test whether the float text keeps every bit: a tiny exponent and a value at
        // the edge of float precision.
        var pos = new[] { 0.1f, -2.5e-7f, 123456.79f };
        // The largest network id, a slot id containing the '|' separator, no tag rotation and a
        // hidden tag.
        var sent = new SlotInfo(ulong.MaxValue, "vanilla:LILCITY/Odd|Name/Slot", pos, null, true);

        Assert.True(SlotInfo.TryDecode(sent.Encode(), out var got));
        Assert.Equal(ulong.MaxValue, got.NetworkId);
        Assert.Equal("vanilla:LILCITY/Odd|Name/Slot", got.SlotId);
        Assert.Equal(pos, got.TagPos);
        Assert.Null(got.TagRot);
        Assert.True(got.TagHidden);
        Assert.True(SlotInfo.TryReadAsk(SlotInfo.Ask(42), out ulong asked));
        Assert.Equal(42UL, asked);
    }

    [Fact]
    public void SlotInfoRefusesMalformedText()
    {
        // The accepted form: version 1, network id, tag position, empty rotation, hidden flag 0 or
        // 1, slot id.
        Assert.True(SlotInfo.TryDecode("1|7|1,2,3||0|m:s", out _));
        foreach (var text in new[]
        {
            "2|7|1,2,3||0|m:s", "1|-7|1,2,3||0|m:s", "1|7|1,x,3||0|m:s", "1|7|1,2||0|m:s", "1|7||1, 2,3|0|m:s",
            "1|7|NaN,2,3||0|m:s", "1|7|1,2,3||yes|m:s", "1|7|1,2,3||0|", "1|7|1,2,3||0", null,
        })
        {
            // Each case breaks one field: version 2, a negative id, a letter, two numbers, a
            // space, NaN, "yes" as the flag, an empty or missing slot id, or null. A refusal
            // leaves info null.
            Assert.False(SlotInfo.TryDecode(text, out var info), text);
            Assert.Null(info);
        }
        // An ask is exactly version 1 and an unsigned id.
        foreach (var ask in new[] { "2|7", "1|x", "7", "1|7|8" })
            Assert.False(SlotInfo.TryReadAsk(ask, out _), ask);
    }

    [Fact]
    public void SellerInfoKeepsItsFieldsApart()
    {
        string text = new SellerInfo(7, "a|b", "Bob|Jr").Encode();

        // '|' in the id becomes '_' so the fields stay apart, while the name, being the last
        // field, keeps its '|'.
        Assert.Equal("1|7|a_b|Bob|Jr", text);
        Assert.True(SellerInfo.TryDecode(text, out var got));
        Assert.Equal((7UL, "a_b", "Bob|Jr"), (got.NetworkId, got.FullId, got.Name));
    }

    [Fact]
    public void SellerInfoRefusesMalformedText()
    {
        // Refused: version 2, a signed id, an empty id, an empty name, a name one past MaxName,
        // and a missing name.
        foreach (var text in new[] { "2|7|a|Bob", "1|+7|a|Bob", "1|7||Bob", "1|7|a|", "1|7|a|" + new string('n', MerchantDraw.MaxName + 1), "1|7|a" })
            Assert.False(SellerInfo.TryDecode(text, out _), text);
    }

    [Fact]
    public void WeightedPickWalksOnlyUsableWeights()
    {
        // 0.25 of 4 falls on the boundary after the first weight, so it passes the unusable 0.
        Assert.Equal(2, WeightedPick.Index(new[] { 1.0, 0, 3 }, 0.25));
        // A NaN weight is skipped; with a NaN roll the pick is the first usable weight, index 1.
        Assert.Equal(1, WeightedPick.Index(new[] { double.NaN, 2, 3 }, double.NaN));
        // A roll of 1.0 lands on the last usable weight, index 0, since -1 is not usable.
        Assert.Equal(0, WeightedPick.Index(new[] { 1.0, -1 }, 1.0));
        // Zero and infinity are both unusable, so there is nothing to pick and the result is -1.
        Assert.Equal(-1, WeightedPick.Index(new[] { 0, double.PositiveInfinity }, 0.5));
    }

    [Fact]
    public void NearestIdsGivesTheClosestFirstAndTiesByName()
    {
        // "cars" and "dart" are each one edit from "cart" and tie, so they are ordered by name;
        // "start" is two edits away. The exact match, the null and the duplicate "cars" are left
        // out.
        var near = NearestIds.Of("cart", new[] { "start", "cart", "dart", "cars", null, "cars", "xyzzy" }, 3);

        Assert.Equal(new[] { "cars", "dart", "start" }, near);
        Assert.Empty(NearestIds.Of("cart", new[] { "cars" }, 0));
        // Distance counts edits case-sensitively: "Cart" and "cart" differ by one.
        Assert.Equal(3, NearestIds.Distance("kitten", "sitting"));
        Assert.Equal(1, NearestIds.Distance("Cart", "cart"));
    }

    // Three slots 0.5 m apart along x at counter height, and one on a rack above.
    static readonly float[][] Row = { new[] { 0f, 1, 0 }, new[] { 0.5f, 1, 0 }, new[] { 1f, 1, 0 }, new[] { 0.5f, 2.5f, 0 } };

    [Fact]
    public void TryPlaceAfterStepsOffEitherEndOfTheRow()
    {
        // Index 2 is the right end at x 1; one spacing of 0.5 further gives x 1.5 at the same
        // height.
        Assert.True(SlotRow.TryPlaceAfter(Row, 2, 1, out var pos, out _));
        Assert.Equal(new[] { 1.5f, 1, 0 }, pos);
        // From the left end, two steps give x -1.
        Assert.True(SlotRow.TryPlaceAfter(Row, 0, 2, out pos, out _));
        Assert.Equal(new[] { -1f, 1, 0 }, pos);
    }

    [Fact]
    public void TryPlaceAfterRefusesWithAReason()
    {
        void Refused(IReadOnlyList<float[]> row, int after, int steps, string why)
        {
            // A refusal gives a null position and a reason.
            Assert.False(SlotRow.TryPlaceAfter(row, after, steps, out var pos, out var said));
            Assert.Null(pos);
            Assert.Contains(why, said);
        }
        // Index 1 is the middle of the row.
        Refused(Row, 1, 1, "middle of the row");
        Refused(Row, 4, 1, "not one of the seller's");
        Refused(Row, 2, 0, "1 or more");
        // Index 3 is the lone rack slot at height 2.5.
        Refused(Row, 3, 1, "fewer than two slots at that height");
        // The added slot is at counter height but at z 1, off the line of the row.
        Refused(Row.Append(new[] { 0.5f, 1, 1 }).ToArray(), 4, 1, "off the row");
        // Slots 0.1 apart are too close, and slots 3 apart are too far for goods.
        Refused(new[] { new[] { 0f, 1, 0 }, new[] { 0.1f, 1, 0 } }, 1, 1, "too close");
        Refused(new[] { new[] { 0f, 1, 0 }, new[] { 3f, 1, 0 } }, 1, 1, "not a row of goods");
    }

    [Fact]
    public void TryPlaceAtSideTakesTheEndOnThatSideOfTheSeller()
    {
        // The seller stands at x 0.5, in front of the row at z -1.
        var seller = new[] { 0.5f, 0, -1 };

        // The left side takes end 0 and places one spacing past it, at x -0.5; the right side
        // takes end 2 and gives x 1.5.
        Assert.True(SlotRow.TryPlaceAtSide(Row, seller, true, 1, out var pos, out int end, out _));
        Assert.Equal(0, end);
        Assert.Equal(new[] { -0.5f, 1, 0 }, pos);
        Assert.True(SlotRow.TryPlaceAtSide(Row, seller, false, 1, out pos, out end, out _));
        Assert.Equal(2, end);
        Assert.Equal(new[] { 1.5f, 1, 0 }, pos);
        // TryEndOnSide only finds the end, without placing anything.
        Assert.True(SlotRow.TryEndOnSide(Row, seller, false, out end, out _));
        Assert.Equal(2, end);
    }

    [Fact]
    public void TryPlaceAtSideRefusesWithAReason()
    {
        // A seller on the row's own line at z 0 has no left or right.
        Assert.False(SlotRow.TryPlaceAtSide(Row, new[] { 0.5f, 0, 0 }, true, 1, out _, out _, out var why));
        Assert.Contains("no left or right", why);
        Assert.False(SlotRow.TryPlaceAtSide(Row.Take(1).ToArray(), new[] { 0f, 0, -1 }, true, 1, out _, out _, out why));
        Assert.Contains("fewer than two slots", why);
        // Without a seller position the side is not known.
        Assert.False(SlotRow.TryEndOnSide(Row, null, true, out _, out why));
        Assert.Contains("not known", why);
    }
}
