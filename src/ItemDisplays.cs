/*
 * For each item display in the catalog, finds the item's prefab and hands its InventoryItem to
 * StandingPoints.Ensure with the display tag's position and rotation.
 */
using Il2Cpp;
using LorbeRio.Items;
using LorbeRio.Shops.Model;

namespace LorbeRio.Shops;

// Standing points on the item prefabs that the catalog's item displays name (LorbeRio.Items).
internal static class ItemDisplays
{
    public static void Apply(ShopCatalog catalog)
    {
        if (catalog == null) return;
        foreach (var (item, (_, tag)) in catalog.ItemDisplays)
        {
            var found = ShopScene.ResolveItemPrefab(item);
            var prefab = found != null ? found.GetComponent<InventoryItem>() : null;
            // Skips items whose prefab isn't resolved or has no InventoryItem.
            if (prefab == null) continue;
            // Pos and Rot are read as x, y, z; a missing tag or array passes null.
            StandingPoints.Ensure(prefab, tag?.Pos == null ? null : new(tag.Pos[0], tag.Pos[1], tag.Pos[2]), tag?.Rot == null ? null : new(tag.Rot[0], tag.Rot[1], tag.Rot[2]));
        }
    }
}
