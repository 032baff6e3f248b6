using Il2CppGame.Spawning;
using Il2CppInventory;
using MelonLoader;
using LorbeRio.Shops.Model;
using Unity.Netcode;
using UnityEngine;

namespace LorbeRio.Shops;

/// <summary>
/// Hidden template copies of the game's shop slot prefab, one per mod slot. Each copy is named after
/// its slot, has its network prefab, loot table and shop keeper references cleared, and has its price
/// tag posed as the slot definition asks. The copies live under an inactive holder kept across scenes.
/// </summary>
internal static class SlotTemplates
{
	internal const string FloorTemplate = "ShopLocationSlim";
	/// <summary>
	/// Keyed by full slot id. Entries are never removed, so a template built once is reused through
	/// later reloads.
	/// </summary>
	private static readonly Dictionary<string, ShopLocation> _built = new();
	private static GameObject? _holder;

	public static ShopLocation? Get(string fullSlotId) => _built.TryGetValue(fullSlotId, out var s) ? s : null;

	/// <summary>Any shop slot prefab in memory to copy from.</summary>
	internal static ShopLocation? Donor => FindDonor(null);
	public static int Count => _built.Count;

	/// <summary>Build template copies for any mod slot defs that don't have one yet. Needs at least one
	/// game shop slot prefab in memory; cheap when nothing is missing.</summary>
	public static void BuildPending(ShopCatalog? catalog)
	{
		if (catalog == null) return;
		var missing = catalog.ModSlots.Values.Where(s => !_built.ContainsKey(s.FullId)).ToList();
		if (missing.Count == 0) return;
		var generic = FindDonor(null);
		if (generic == null)
		{
			MelonLogger.Msg("[LorbeRio] [Shops] No vanilla shop slot in memory yet to copy for new slots (will retry on the next scene).");
			return;
		}
		EnsureHolder();
		foreach (var s in missing)
		{
			// The slot's own template, the floor stand for slots placed after another, else any slot.
			var donor = FindDonor(!string.IsNullOrEmpty(s.Def.Template) ? s.Def.Template
				: !string.IsNullOrEmpty(s.Def.After) ? FloorTemplate : null) ?? generic;
			var built = Build(donor, s);
			if (built != null) _built[s.FullId] = built;
		}
		// The logged name and hash are those of the fallback donor, even where a slot copied a
		// different one.
		MelonLogger.Msg($"[LorbeRio] [Shops] Slot templates ready: {_built.Count} (copied from the game's '{generic.gameObject.name}', network hash {generic.GetComponent<NetworkObject>().GlobalObjectIdHash}; nothing new to register).");
	}

	/// <summary>A shop slot prefab to copy (not a scene object): the one whose name matches
	/// <paramref name="preferredName"/> (ignoring any "AreaId/" qualifier) or, failing that, any
	/// shop slot prefab.</summary>
	private static ShopLocation? FindDonor(string? preferredName)
	{
		// Prefabs only: objects outside any valid scene, with a network object, price tag and item
		// holder.
		var found = Resources.FindObjectsOfTypeAll<ShopLocation>()
			.Where(s => s != null && !s.gameObject.scene.IsValid()
				&& s.GetComponent<NetworkObject>() != null
				&& s.m_priceTagText != null && s.m_itemHolder != null)
			.ToList();
		if (!string.IsNullOrEmpty(preferredName))
		{
			string local = ShopIds.TrySplit(preferredName, out _, out var bare) ? bare : preferredName;
			// Suffix match, so "Stand" also matches "BigStand"; the first match in Unity's listing
			// order wins.
			var byName = found.FirstOrDefault(s => s.gameObject.name == local || s.gameObject.name.EndsWith(local));
			if (byName != null) return byName;
		}
		return found.FirstOrDefault();
	}

	internal static GameObject Holder { get { EnsureHolder(); return _holder!; } }

	private static void EnsureHolder()
	{
		if (_holder != null) return;
		_holder = new GameObject("LorbeRio_ShopTemplates");
		_holder.SetActive(false);
		UnityEngine.Object.DontDestroyOnLoad(_holder);
		// Kept out of the hierarchy and out of scene saves, and not destroyed on scene changes.
		_holder.hideFlags = HideFlags.HideAndDontSave;
	}

	private static ShopLocation? Build(ShopLocation donor, ShopCatalog.ModSlot s)
	{
		// Duplicate under the inactive holder, so the copy stays inactive while it is configured.
		var go = UnityEngine.Object.Instantiate(donor.gameObject, _holder!.transform);
		go.name = ShopScene.ModSlotPrefix + s.FullId;
		// activeSelf is true, but the copy stays inactive in the hierarchy while under the
		// inactive holder.
		go.SetActive(true);
		var slot = go.GetComponent<ShopLocation>();
		// Cleared so the copy does not carry the donor's network prefab, loot table or shop
		// keeper.
		slot.m_networkPrefabRef = null!;
		slot.m_lootTableRef = null!;
		slot.m_shopKeeper = null!;

		var tag = s.Def.PriceTag;
		if (tag != null && slot.m_priceTagText != null)
		{
			// Posing the price tag's top child moves the whole tag assembly, not just the text.
			var tr = TopChildOf(slot.m_priceTagText.transform, go.transform);
			if (tag.Pos != null) tr.localPosition = new Vector3(tag.Pos[0], tag.Pos[1], tag.Pos[2]);
			if (tag.Rot != null) tr.localEulerAngles = new Vector3(tag.Rot[0], tag.Rot[1], tag.Rot[2]);
		}
		return slot;
	}

	/// <summary>The direct child of <paramref name="root"/> on the path up from <paramref name="t"/>;
	/// <paramref name="t"/> itself when <paramref name="root"/> is not above it. Shared with SlotSync.</summary>
	internal static Transform TopChildOf(Transform t, Transform root)
	{
		var c = t;
		while (c.parent != null && c.parent != root) c = c.parent;
		// For t = Root/Tag/Label/Text and root = Root, the result is Tag; if Root is not an
		// ancestor, t itself.
		return c.parent == root ? c : t;
	}
}
