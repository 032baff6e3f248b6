/*
 * Hides the price tag of each slot marked empty: first on this machine as the slot spawns, then
 * for every client through the host. HideTagIfEmpty hides the tag locally, subscribes once to the
 * network scene manager, and calls TellSoon. TellSoon starts a coroutine that fires once a second
 * has passed without a further call. When it fires, destroyed slots are dropped and, on the host
 * only, each spawned slot sends HidePriceTagRpc. When a client other than the server finishes
 * synchronising or loading a scene, TellSoon runs again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppGame.Spawning;
using MelonLoader;
using LorbeRio.Core;
using Unity.Netcode;

namespace LorbeRio.Shops;

/// <summary>Hides the price tag of a slot that stayed empty, and has the host hide it for the other players too.</summary>
internal static class ShopEmptySlots
{
    private const float WaitSeconds = 1f;

    /// <summary>
    /// HideTagIfEmpty acts only on slots marked here.
    /// </summary>
    public static void Mark(ShopLocation slot) => _empty[slot.GetInstanceID()] = slot;

    public static void HideTagIfEmpty(ShopLocation slot)
    {
        if (slot == null || !_empty.ContainsKey(slot.GetInstanceID()))
            return;
        if (slot.m_priceTagText != null)
            SlotTemplates.TopChildOf(slot.m_priceTagText.transform, slot.transform).gameObject.SetActive(false);
        Listen();
        TellSoon();
    }

    public static void Reset()
    {
        _empty.Clear();
        try
        {
            if (_listeningTo != null && _onSceneEvent != null)
                _listeningTo.OnSceneEvent -= _onSceneEvent;
        }
        catch { }
        _listeningTo = null;
    }

    private static NetworkSceneManager? _listeningTo;
    private static NetworkSceneManager.SceneEventDelegate? _onSceneEvent;

    private static void Listen()
    {
        var manager = NetworkManager.Singleton?.SceneManager;
        // Comparing native pointers keeps the same manager from being subscribed twice.
        if (manager == null || _listeningTo != null && _listeningTo.Pointer == manager.Pointer)
            return;

        _listeningTo = manager;
        // One delegate is kept so that Reset's -= removes the very instance that was added.
        _onSceneEvent ??= (NetworkSceneManager.SceneEventDelegate)new Action<SceneEvent>(OnSceneEvent);
        manager.OnSceneEvent += _onSceneEvent;
    }

    private static void OnSceneEvent(SceneEvent e)
    {
        try
        {
            if (e == null || _empty.Count == 0 || e.ClientId == NetworkManager.ServerClientId)
                return;
            if (e.SceneEventType == SceneEventType.SynchronizeComplete ||
                e.SceneEventType == SceneEventType.LoadComplete)
                TellSoon();
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    private static bool _reported;

    private static float _due;
    private static bool _waiting;

    private static void TellSoon()
    {
        // Each call moves the deadline, and while a coroutine waits, later calls only extend it.
        // Calls at 10.0 s and 10.5 s give one broadcast at or just after 11.5 s, since the
        // deadline is checked every 0.2 s.
        _due = UnityEngine.Time.realtimeSinceStartup + WaitSeconds;
        if (_waiting)
            return;
        _waiting = true;
        MelonCoroutines.Start(TellWhenDue());
    }

    private static IEnumerator TellWhenDue()
    {
        while (UnityEngine.Time.realtimeSinceStartup < _due)
            yield return new UnityEngine.WaitForSecondsRealtime(0.2f);
        _waiting = false;

        // Unity's null check is true for destroyed slots, and the keys are copied first so the map
        // can be changed inside the loop.
        foreach (var gone in _empty.Keys.Where(k => _empty[k] == null).ToList())
            _empty.Remove(gone);
        if (!ShopRuntime.IsHost)
            yield break;

        foreach (var slot in _empty.Values)
        {
            try
            {
                if (slot.IsSpawned)
                    HideForEveryone(slot);
            }
            catch (Exception ex)
            {
                Report(ex);
            }
        }
    }

    private static readonly Dictionary<int, ShopLocation> _empty = new();

    // The call that answers every client belongs to the host: only the server's is consumed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void HideForEveryone(ShopLocation slot) => slot.HidePriceTagRpc();

    private static void Report(Exception ex)
    {
        if (!_reported)
            MelonLogger.Warning("[LorbeRio] [Shops] hiding the price tag of an empty place for the other players: " +
                                ex.GetType().Name + ": " + ex.Message);
        _reported = true;
    }
}
