/*
 * Rights a mod item as it is parented to a shop slot when its up axis is more than five degrees
 * off world up, keeping its horizontal heading and the position of its standing point. Each
 * slot-and-item pair is logged once.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppGame.Spawning;
using MelonLoader;
using LorbeRio.Items;
using UnityEngine;

namespace LorbeRio.Shops;

/// <summary>Stands a mod item placed in a shop slot upright, keeping its standing point where it was.</summary>
internal static class ShopItemPose
{
    public const float TiltToleranceDegrees = 5f;

    private static readonly HashSet<string> _logged = new(StringComparer.Ordinal);

    public static void StandUpright(ShopLocation slot, InventoryItem item)
    {
        if (slot == null || item == null)
            return;
        var items = ItemsPlugin.Instance;
        if (items == null || !items.IsModItem(item))
            return;

        var body = item.transform;
        // An item lying on its side gives 90°, so it is turned; at 3° it is left as it is.
        var tilt = Vector3.Angle(body.up, Vector3.up);
        var key = slot.gameObject.name + "|" + item.m_itemID;
        var first = _logged.Add(key);
        if (tilt <= TiltToleranceDegrees)
        {
            if (first)
                MelonLogger.Msg($"[LorbeRio] [Shops] {item.m_itemID} in '{slot.gameObject.name}': upright already (tilt {tilt:0}°).");
            return;
        }

        var standing = item.m_standingTransform;
        var anchor = standing != null ? standing.position : body.position;
        var facing = Vector3.ProjectOnPlane(body.forward, Vector3.up);
        // Falls back to the flattened up axis when forward is vertical, as for an item lying face
        // up, and then to world forward.
        if (facing.sqrMagnitude < 0.0001f)
            facing = Vector3.ProjectOnPlane(body.up, Vector3.up);
        if (facing.sqrMagnitude < 0.0001f)
            facing = Vector3.forward;

        body.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
        // The rotation moves the standing point, and shifting the body by the difference returns
        // that point to where it was.
        if (standing != null)
            body.position += anchor - standing.position;

        if (first)
            MelonLogger.Msg($"[LorbeRio] [Shops] {item.m_itemID} in '{slot.gameObject.name}': stood upright (the slot tilted it {tilt:0}°).");
    }
}
