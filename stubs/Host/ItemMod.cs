// Stand-in for an item mod built on LorbeRio, as a player would have installed it: two mod items
// in LorbeRio's content (one whose prefab stands tilted) and one definition whose template was not
// built.
using GameStandIn;
using LorbeRio.Core;
using MelonLoader;
using Unity.Netcode;

[assembly: MelonInfo(typeof(Host.ItemMod), "ItemMod", "1.0.0", "ItemAuthor")]

namespace Host;

public sealed class ItemMod : MelonMod
{
    public override void OnInitializeMelon()
    {
        Add("lantern", 15, GameWorld.Item("ItemMod_Lantern", 15, null, "itemmod:lantern").GetComponent<NetworkObject>());
        Add("banner", 0, GameWorld.Item("ItemMod_Banner", 0, null, "itemmod:banner", tilt: 30).GetComponent<NetworkObject>());
        Add("ghost", 10, null);
    }

    private static void Add(string id, int cost, NetworkObject prefab)
        => CoreServices.Content.Register(new ModItemDefinition { ModId = "itemmod", ContentId = id, ShopCost = cost }, prefab);
}
