using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Il2CppGame.Spawning;
using Il2CppGame.Menu;
using Il2CppGame.Gameplay;
using Il2CppGame.Networking;
using Il2Cpp;
using MelonLoader;
using LorbeRio.Core;
using LorbeRio.Shops.Model;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorbeRio.Shops.Dev;

static partial class ShopDevTools
{
    static Mode _mode = Mode.Off;
    static ShopFile _draft;
    static int _draftVersion;
    static string _selected;            // "mod:slot" of the slot being edited
    static bool _nudgeTag;
    static bool _pausedByUs;
    static List<string> _itemIds;       // catalogue for the "find item" box
    static string _pickItem;
    static int _listPage;
    static string _modPrefEdit, _focus;

    /// <summary>Called every frame. Contained: a failure here is shown in the status line and logged
    /// instead of reaching the engine's callback loop.</summary>
    public static void OnUpdate()
    {
        if (_enabled == null || !_enabled.Value) return;
        try
        {
            // F7 works in every mode; the keys below only while the tools are open.
            if (Input.GetKeyDown(KeyCode.F7)) SetMode(_mode == Mode.Off ? Mode.Aim : Mode.Off);
            if (_mode == Mode.Off) return;
            if (Input.GetKeyDown(KeyCode.F9)) SetMode(_mode == Mode.Panel ? Mode.Aim : Mode.Panel);
            if (_freeze) FreezeRoundTimer();
            // Typing is read only in the panel with a box focused.
            if (_mode == Mode.Panel && _focus != null) TypeIntoFocus();
            if (_mode == Mode.Aim) { UpdateAim(); AimKeys(); }
            UpdatePreviews();
        }
        catch (Exception ex)
        {
            _status = "error: " + ex.GetType().Name + ": " + ex.Message;
            MelonLogger.Warning($"[LorbeRio] [ShopTools] {ex}");
        }
    }

    /// <summary>The focused text box takes the frame's raw typed characters.</summary>
    static void TypeIntoFocus()
    {
        var typed = Input.inputString;
        if (string.IsNullOrEmpty(typed)) return;
        if (_focus == "mod")
        {
            _modPrefEdit = DevGui.Type(_modPrefEdit, typed, out var applied);
            // Applying the mod box also loads that mod's draft.
            if (applied) { _focus = null; LoadDraft(_modPrefEdit); }
        }
        else if (_focus == "filter")
        {
            _filter = DevGui.Type(_filter, typed, out var applied);
            if (applied) _focus = null;
        }
    }

    static void SetMode(Mode m)
    {
        if (m == _mode) return;
        // Leaving the panel undoes the pause it opened.
        if (_mode == Mode.Panel) ClosePause();
        // The draft is loaded on first open, from the remembered mod or a default.
        if (m != Mode.Off && _draft == null) LoadDraft(string.IsNullOrEmpty(_modPref.Value)
            ? DefaultMod() : _modPref.Value);
        if (m == Mode.Panel)
        {
            // The world stands still behind the panel: the game's own pause menu, its canvas hidden
            // under the panel.
            OpenPause();
            // Cleared so the item list is rebuilt with whatever is loaded now.
            _itemIds = null;
        }
        if (m == Mode.Off) ClearPreviews();
        _mode = m;
    }

    static string DefaultMod() =>
        CoreServices.Content?.AllDefinitions.Select(d => d.ModId).FirstOrDefault() ?? "MyMod";

    static void OpenPause()
    {
        var menu = NetworkMenu.Instance;
        if (menu == null) return;
        // Marks the pause as ours only when this code opened it, so ClosePause leaves a menu the
        // player had open.
        if (!menu.IsOpened)
        {
            menu.TogglePauseMenu();
            _pausedByUs = true;
        }
        if (menu.m_canvas != null) menu.m_canvas.enabled = false;
    }

    static void ClosePause()
    {
        var menu = NetworkMenu.Instance;
        if (menu == null) return;
        if (menu.m_canvas != null) menu.m_canvas.enabled = true;
        if (_pausedByUs && menu.IsOpened) menu.TogglePauseMenu();
        _pausedByUs = false;
    }

    /// <summary>Holds the round timer still while the server runs a started round, by moving the
    /// round's start time forward by each frame's time.</summary>
    static void FreezeRoundTimer()
    {
        var round = GameMode_Round.Instance;
        // Only on the server, once a round has started. Each frame's time is added to the start
        // time, so a 0.016 s frame moves the start 0.016 s later.
        if (round != null && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && round.m_gameStarted)
            round.m_startTime += Time.deltaTime;
    }
}
