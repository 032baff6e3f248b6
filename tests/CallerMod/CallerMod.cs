// A mod of the tests' making that uses ShopsApi from its code, as another mod would.
using LorbeRio.Shops;
using LorbeRio.Shops.Model;
using MelonLoader;

[assembly: MelonInfo(typeof(CallerMod.Caller), "CallerMod", "1.0.0", "Tests")]

namespace CallerMod;

public sealed class Caller : MelonMod
{
    /// <summary>
    /// Runs only after every registered melon's OnInitializeMelon has been called. It logs each
    /// ShopsApi result under its own label so that a test can find it in the console output.
    /// </summary>
    public override void OnLateInitializeMelon()
    {
        MelonLogger.Msg("AddFile valid: " + ShopsApi.AddFile(new ShopFile
        {
            Format = 1, Mod = "caller",
            Add = { new AddOp { Slot = "vanilla:PitOfGoblin_InBetween/Shops/LoneStand", Item = "itemmod:lantern" } },
            Patch =
            {
                new PatchOp { Slot = "vanilla:PitOfGoblin_InBetween/Shops/LoneStand", Item = "vanilla:Apple", Remove = true },
                new PatchOp { Slot = "vanilla:PitOfGoblin_InBetween/Shops/LoneStand", Item = "vanilla:Potion", Remove = true },
            },
        }));
        // A file with a Mod id that contains a colon and no Add or Patch operations.
        MelonLogger.Msg("AddFile bad: " + ShopsApi.AddFile(new ShopFile { Format = 1, Mod = "caller:bad" }));
        ShopsApi.Reload();
        MelonLogger.Msg("AddMerchants valid: " + ShopsApi.AddMerchants(new MerchantClass
        {
            ModId = "caller", Title = "Caller's traders",
            Merchants =
            {
                new MerchantDef
                {
                    // LeftHand names an itemmod item and RightHand a vanilla one. Look returns a
                    // JSON text.
                    Id = "pedlar", Name = "Pip the Pedlar", Stalls = { "Smith" }, LeftHand = "itemmod:ghost", RightHand = "vanilla:Apple",
                    Look = () => "{\"hat\":\"red\"}",
                    Goods =
                    {
                        new PoolEntry { Item = "vanilla:Apple", With = { "vanilla:Potion" } },
                        new PoolEntry { Item = "vanilla:Potion", Weight = 0 },
                        new PoolEntry { Item = "itemmod:lantern", Endless = true },
                    },
                },
            },
        }));
        // A second class under the ModId caller, which the call above has already used.
        MelonLogger.Msg("AddMerchants again: " + ShopsApi.AddMerchants(new MerchantClass { ModId = "caller", Merchants = { new MerchantDef { Id = "x", Stalls = { "Smith" } } } }));
        // A ModId of vanilla and an empty Merchants list are both rules that MerchantDraw.Validate
        // reports, as MerchantDrawTests shows.
        MelonLogger.Msg("AddMerchants broken: " + ShopsApi.AddMerchants(new MerchantClass { ModId = "vanilla", Chance = 2 }));
        MelonLogger.Msg("AddMerchants not loaded: " + ShopsApi.AddMerchants(new MerchantClass
        {
            ModId = "ghosts", Merchants = { new MerchantDef { Id = "spook", Stalls = { "Smith", "Tinkerer" }, Goods = { new PoolEntry { Item = "itemmod:ghost" } } } },
        }));
        // These two classes have a Look that fails in different ways: one throws and one returns
        // an empty string. Their results are not logged.
        ShopsApi.AddMerchants(new MerchantClass { ModId = "grumps", Merchants = { new MerchantDef { Id = "grump", Stalls = { "Smith" }, Look = () => throw new InvalidOperationException("no hats") } } });
        ShopsApi.AddMerchants(new MerchantClass { ModId = "mutes", Merchants = { new MerchantDef { Id = "mute", Stalls = { "Smith" }, Look = () => "" } } });
    }
}
