using LorbeRio.Shops;
using MelonLoader;

[assembly: MelonInfo(typeof(ShopsMod), "POGShops", ShopsMod.VERSION, "ShopAuthor")]
[assembly: MelonGame]
