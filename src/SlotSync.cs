using Il2CppGame.Spawning;
using MelonLoader;
using LorbeRio.Core;
using LorbeRio.Shops.Model;
using Unity.Netcode;
using UnityEngine;

namespace LorbeRio.Shops;

/// <summary>
/// Multiplayer sync of modded shop slots. A client that sees a slot spawn as a plain copy asks the
/// host about its network id once connected; the host answers with the slot's id and how its price
/// tag is posed (or, for a seller's id, with the seller's data), and the client renames and poses
/// its copy to match.
/// </summary>
internal static class SlotSync
{
	/// <summary>
	/// Host and client must use the same action names; the trailing "?" marks the question.
	/// </summary>
	public const string AskAction = "shops.slot?";
	public const string InfoAction = "shops.slot";

	/// <summary>How long, in real time, queued questions wait for the client to be connected.</summary>
	private const float AskWithin = 60f;

	private static readonly List<ulong> _pending = new();
	private static bool _registered;
	private static bool _flushing;
	private static bool _badAnswerReported;

	public static void Register()
	{
		// Repeated calls register the handlers only once; with no bridge yet, nothing is
		// registered.
		if (_registered || CoreServices.Bridge == null) return;
		CoreServices.Bridge.RegisterHandler(AskAction, OnAsk);
		CoreServices.Bridge.RegisterHandler(InfoAction, OnInfo);
		CoreServices.Bridge.RegisterHandler(SellerSync.InfoAction, SellerSync.OnInfo);
		_registered = true;
	}

	/// <summary>
	/// Leaves _flushing alone: a running coroutine clears it itself when it ends.
	/// </summary>
	public static void Reset() => _pending.Clear();

	/// <summary>A slot just spawned on a client as an unnamed copy: ask the host about it.</summary>
	public static void OnClientSlotSpawned(ShopLocation slot)
	{
		var nm = NetworkManager.Singleton;
		// The host already holds the named slots, so only clients ask.
		if (slot == null || nm == null || nm.IsServer) return;
		var networkObject = slot.GetComponent<NetworkObject>();
		if (networkObject == null) return;
		string goName = slot.gameObject.name;
		// Skips slots already renamed and objects that are not runtime copies.
		if (goName.StartsWith(ShopScene.ModSlotPrefix) || !goName.EndsWith("(Clone)")) return;
		AskAbout(networkObject.NetworkObjectId);
	}

	/// <summary>Ask the host about a slot by its network id. The question is queued and sent once
	/// the client is connected.</summary>
	internal static void AskAbout(ulong networkId)
	{
		// Ids added while a coroutine is waiting are sent by that same coroutine, so at most one
		// runs at a time.
		_pending.Add(networkId);
		if (_flushing) return;
		_flushing = true;
		MelonCoroutines.Start(AskWhenConnected());
	}

	private static System.Collections.IEnumerator AskWhenConnected()
	{
		// Real time, so a paused or slowed game does not stretch the wait: 60 s polled every 0.25
		// s is at most 240 checks.
		float deadline = Time.realtimeSinceStartup + AskWithin;
		while (Time.realtimeSinceStartup < deadline)
		{
			var nm = NetworkManager.Singleton;
			if (nm == null || !nm.IsListening) break;        // left the session before it connected
			if (nm.IsConnectedClient)
			{
				foreach (ulong id in _pending)
					CoreServices.Bridge?.SendToServer(AskAction, SlotInfo.Ask(id));
				_pending.Clear();
				break;
			}
			yield return new WaitForSecondsRealtime(0.25f);
		}
		// Also reached on timeout: questions that could not be sent in time are dropped.
		_pending.Clear();                                    // single player or connection lost: nothing to sync
		_flushing = false;
	}

	private static void OnInfo(ulong sender, string payload)
	{
		var nm = NetworkManager.Singleton;
		// Only answers from the server are used; the host ignores this action.
		if (nm == null || nm.IsServer || sender != NetworkManager.ServerClientId) return;
		if (!SlotInfo.TryDecode(payload, out var info))
		{
			// Warned once per game session; later unreadable answers are dropped silently.
			if (!_badAnswerReported)
				MelonLogger.Warning("[LorbeRio] [Shops] The host described a slot in a form this version cannot read: '" + payload + "'.");
			_badAnswerReported = true;
			return;
		}
		var slot = SpawnedSlot(nm, info.NetworkId);
		if (slot == null)
		{
			MelonLogger.Msg($"[LorbeRio] [Shops] {info.SlotId}: the slot left before the host's answer came.");
			return;
		}
		// The template name marks the slot as synced, so OnClientSlotSpawned will not ask about it
		// again.
		slot.gameObject.name = ShopScene.ModSlotPrefix + info.SlotId;
		var tag = slot.m_priceTagText != null
			? SlotTemplates.TopChildOf(slot.m_priceTagText.transform, slot.transform) : null;
		if (tag != null)
		{
			if (info.TagPos != null) tag.localPosition = new Vector3(info.TagPos[0], info.TagPos[1], info.TagPos[2]);
			if (info.TagRot != null) tag.localEulerAngles = new Vector3(info.TagRot[0], info.TagRot[1], info.TagRot[2]);
			if (info.TagHidden) tag.gameObject.SetActive(false);
		}
		MelonLogger.Msg($"[LorbeRio] [Shops] {info.SlotId}: shown as the host placed it (price tag {(tag == null ? "not found" : info.TagHidden ? "hidden" : "posed")}).");
	}

	private static void OnAsk(ulong sender, string payload)
	{
		var nm = NetworkManager.Singleton;
		if (nm == null || !nm.IsServer || !SlotInfo.TryReadAsk(payload, out var networkId)) return;
		var slot = SpawnedSlot(nm, networkId);
		if (slot == null)
		{
			// Not a slot: the id may be a seller's, which is answered with the seller's data.
			var seller = SellerSync.Describe(nm, networkId);
			if (seller != null) CoreServices.Bridge?.SendToClient(sender, SellerSync.InfoAction, seller.Encode());
			return;
		}
		// Game slots without the template name get no answer, and the client's copy stays as
		// spawned.
		if (!slot.gameObject.name.StartsWith(ShopScene.ModSlotPrefix)) return;
		CoreServices.Bridge?.SendToClient(sender, InfoAction, Describe(networkId, slot).Encode());
	}

	/// <summary>Everything a client needs to show one of this host's slots: its id and how the host's
	/// price tag is posed.</summary>
	internal static SlotInfo Describe(ulong id, ShopLocation slot)
	{
		float[]? pos = null, rot = null;
		bool hidden = false;
		if (slot.m_priceTagText != null)
		{
			var tag = SlotTemplates.TopChildOf(slot.m_priceTagText.transform, slot.transform);
			// TopChildOf always returns a transform, so no null check is needed here.
			var p = tag.localPosition;
			var r = tag.localEulerAngles;
			// Sent as x, y, z, the order OnInfo reads them back.
			pos = new[] { p.x, p.y, p.z };
			rot = new[] { r.x, r.y, r.z };
			hidden = !tag.gameObject.activeSelf;
		}
		return new SlotInfo(id, ShopScene.SlotId(slot), pos, rot, hidden);
	}

	/// <summary>The shop slot spawned under this network id, if any.</summary>
	private static ShopLocation? SpawnedSlot(NetworkManager nm, ulong id)
	{
		var spawned = nm.SpawnManager?.SpawnedObjects;
		if (spawned == null || !spawned.ContainsKey(id)) return null;
		var networkObject = spawned[id];
		return networkObject != null ? networkObject.GetComponent<ShopLocation>() : null;
	}
}
