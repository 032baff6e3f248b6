using Il2Cpp;
using Il2CppAnimations;
using UnityEngine;

namespace LorbeRio.Shops.Dev;

/// <summary>
/// A visual "ghost" of an item, built from its renderer meshes: one ghost object whose local origin
/// is the item prefab's own, holding one child per real mesh (MeshFilter.sharedMesh and
/// MeshRenderer.sharedMaterials), each child placed relative to the prefab's origin. Renderers
/// whose object name contains "Outline" and meshes that are missing are skipped.
/// </summary>
internal static class ItemGhost
{
    /// <summary>The ghost: a fresh, unparented GameObject whose children mirror prefab's renderer
    /// meshes, positioned relative to prefab's own transform.</summary>
    public static GameObject Create(InventoryItem prefab, string name)
    {
        var ghost = new GameObject(name);
        // An empty ghost is returned even for a null prefab, so callers always have an object to
        // place or destroy.
        if (prefab == null) return ghost;
        var pt = prefab.transform;
        // true includes renderers on inactive children.
        foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (r == null) continue;
            var n = r.gameObject.name;
            // Contains is ordinal and case-sensitive here, so "outline" is kept.
            if (n.Contains("Outline")) continue;
            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            var go = new GameObject(r.gameObject.name);
            // false keeps the child's local values as they are set below, rather than converting
            // them from world space.
            go.transform.SetParent(ghost.transform, false);
            // Position and rotation relative to the prefab's own transform.
            go.transform.localPosition = pt.InverseTransformPoint(r.transform.position);
            go.transform.localRotation = Quaternion.Inverse(pt.rotation) * r.transform.rotation;
            // The renderer's world scale is used as the child's local scale directly.
            go.transform.localScale = r.transform.lossyScale;
            var childMf = go.AddComponent<MeshFilter>();
            // The mesh and materials are shared rather than copied, so editing them through the
            // ghost changes the prefab's as well.
            childMf.sharedMesh = mf.sharedMesh;
            var childRend = go.AddComponent<MeshRenderer>();
            childRend.sharedMaterials = r.sharedMaterials;
        }
        return ghost;
    }

    /// <summary>
    /// The prefab's table grip (an IKGrip of slot type TABLE), expressed in prefab-local space: its
    /// grip root if it has one, else its own transform. False (out values left at zero and identity)
    /// when the prefab carries no such grip.
    /// </summary>
    public static bool TryGetTableGrip(InventoryItem prefab, out Vector3 localPos, out Quaternion localRot)
    {
        localPos = Vector3.zero;
        localRot = Quaternion.identity;
        if (prefab == null) return false;
        // The first TABLE grip found among the children, inactive ones included, is used, and any
        // others are ignored.
        foreach (var g in prefab.GetComponentsInChildren<IKGrip>(true))
        {
            if (g == null || g.m_slotType != GripSlot.TABLE) continue;
            var t = g.m_gripRoot != null ? g.m_gripRoot : g.transform;
            // The position is in prefab-local space, so the prefab's scale is divided out of it.
            localPos = prefab.transform.InverseTransformPoint(t.position);
            localRot = Quaternion.Inverse(prefab.transform.rotation) * t.rotation;
            return true;
        }
        return false;
    }
}
