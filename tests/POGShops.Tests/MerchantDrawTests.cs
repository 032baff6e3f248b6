/*
 * Checks MerchantDraw's pure parts without the game. It covers how asks are scaled against a
 * ceiling, how Validate qualifies ids and names every broken rule, and how GoodsOrder keeps a With
 * group together for a fixed series of random draws.
 */
using LorbeRio.Shops.Model;
using Xunit;

namespace POGShops.Tests;

public class MerchantDrawTests
{
    [Fact]
    public void SharesAreScaledTogetherOnlyPastTheCeiling()
    {
        // The four asks sum to 1.0, past the 0.75 ceiling, so each is scaled by 0.75 / 1.0 to
        // 0.1875. The two asks 0.2 and 0.3 sum to 0.5, which stays under the ceiling, so they are
        // kept as they are.
        Assert.Equal(new[] { 0.1875, 0.1875, 0.1875, 0.1875 }, MerchantDraw.Shares(new[] { 0.25, 0.25, 0.25, 0.25 }, 0.75));
        Assert.Equal(new[] { 0.2, 0.3 }, MerchantDraw.Shares(new[] { 0.2, 0.3 }, 0.75));
        // Asks outside 0 to 1 count as 0; a bad ceiling leaves nothing.
        Assert.Equal(new[] { 0, 0, 0.2 }, MerchantDraw.Shares(new[] { 1.5, double.NaN, 0.2 }, 0.75));
        Assert.Equal(new[] { 0.0 }, MerchantDraw.Shares(new[] { 0.2 }, double.NaN));
    }

    static MerchantDef Merchant(string id) => new MerchantDef { Id = id, Stalls = { "Smith" } };

    [Fact]
    public void ValidateQualifiesTheClassIdsInPlace()
    {
        var m = Merchant("m");
        m.Look = () => "look";
        m.LeftHand = "club";
        m.Goods = new List<PoolEntry>
        {
            new() { Item = "ball", With = { "tee" } },
            new() { Item = "tee", Weight = 0 },
            new() { Item = "pog:x" },
        };

        // Ids without a colon get the class's ModId in front, in LeftHand, Goods and With alike.
        // pog:x is already qualified and stays as it is.
        Assert.Empty(MerchantDraw.Validate(new MerchantClass { ModId = "golf", Merchants = { m } }));
        Assert.Equal("golf:club", m.LeftHand);
        Assert.Equal(new[] { "golf:ball", "golf:tee", "pog:x" }, m.Goods.Select(g => g.Item));
        Assert.Equal(new[] { "golf:tee" }, m.Goods[0].With);
    }

    [Fact]
    public void ValidateNamesEveryRuleAClassBreaks()
    {
        Assert.Equal(new[] { "the class is null" }, MerchantDraw.Validate(null));
        Assert.Contains("there are no Merchants", Assert.Single(MerchantDraw.Validate(new MerchantClass { ModId = "golf" })));

        var bad = Merchant("m");
        bad.Stalls.Add("Bar");
        bad.Name = new string('n', MerchantDraw.MaxName + 1);
        bad.RightHand = "nothing";
        bad.Goods = new List<PoolEntry>
        {
            new() { Item = "a", With = { "a", "gone" } },
            new() { Item = "vanilla:a" },
            new() { Item = "z", Weight = 0 },
        };
        var zero = Merchant("zero");
        zero.Goods = new List<PoolEntry> { new() { Item = "q", Weight = 0, With = { "r" } }, new() { Item = "r", Weight = 0, With = { "q" } } };
        // Under ModId vanilla, bad's goods become vanilla:a and vanilla:z. The null second
        // merchant is named by its place, and the later m repeats the first one's Id.
        var e = MerchantDraw.Validate(new MerchantClass
        {
            ModId = "vanilla", Chance = 0.5,
            Merchants = { bad, null, Merchant("m"), zero },
        });

        void Has(params string[] parts) => Assert.Contains(e, x => parts.All(x.Contains));
        Has("ModId 'vanilla'");
        Has("Chance 0.5");
        Has("merchant 'm': no stall 'Bar'");
        Has("merchant 'm': Name");
        Has("RightHand 'nothing' is not an item id");
        Has("RightHand is only for a merchant with a Look");
        Has("vanilla:a comes With itself");
        Has("comes With 'vanilla:gone'");
        Has("vanilla:a is in Goods twice");
        Has("Weight of vanilla:z");
        Has("merchant 2: Id");
        Has("merchant 'm' is there twice");
        Has("merchant 'zero': every Weight in Goods is 0");
        // The error count must be exactly thirteen, as many as the checks above.
        Assert.Equal(13, e.Count);
    }

    static Func<double> Draws(params double[] r)
    {
        // Hands out the given values in order. Asking for more than were given throws, because
        // Dequeue on an empty Queue throws InvalidOperationException.
        var q = new Queue<double>(r);
        return () => q.Dequeue();
    }

    [Fact]
    public void GoodsOrderPutsAWithGroupWholeBeforeItsItem()
    {
        var x = new PoolEntry { Item = "x" };
        var y = new PoolEntry { Item = "y", With = { "x" } };
        // y brings x, so y comes first with x straight after it, even though x is listed first.
        Assert.Equal(new[] { y, x }, MerchantDraw.GoodsOrder(new[] { x, y }, 3, Draws(0, 0)));

        // a comes with b and c (weight 0, so never drawn alone); the three do not fit in two places.
        var a = new PoolEntry { Item = "a", With = { "b", "c" } };
        var b = new PoolEntry { Item = "b", Weight = 0 };
        var c = new PoolEntry { Item = "c", Weight = 0 };
        var d = new PoolEntry { Item = "d" };
        Assert.Equal(new[] { a, b, c }, MerchantDraw.GoodsOrder(new[] { a, b, c, d }, 3, Draws(0, 0)));
        // With only two places, a's group of three cannot fit, so d is the only good placed.
        Assert.Equal(new[] { d }, MerchantDraw.GoodsOrder(new[] { a, b, c, d }, 2, Draws(0, 0)));
    }
}
