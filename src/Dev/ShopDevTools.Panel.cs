/*
 * Edits the draft shop file and hosts the panel's entry point. LoadDraft replaces the draft with a
 * copy of the mod's loaded file or a fresh one, and Changed bumps the draft version that previews
 * and the preview catalogue compare against. Weight and removal actions edit the draft's own
 * entries in place but record patches for entries added by other mods, adding those mods as
 * requirements. Save validates before writing and then reloads every shop file. OnGUI draws the
 * HUD or panel and contains drawing failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
    static void LoadDraft(string mod)
    {
        if (!ShopIds.IsValidModId(mod)) { _status = "'" + mod + "' is not a valid mod id"; return; }
        // Remembered in preferences, so the next session opens the same mod.
        _modPref.Value = mod;
        var existing = ShopsPlugin.Instance?.Files.FirstOrDefault(f => f.Mod == mod);
        // Writing and re-parsing gives a separate draft, so loaded files stay as they are until
        // Save; a failed parse starts a new file.
        _draft = existing != null
            ? ShopFileIO.Parse(ShopFileIO.Write(existing), existing.SourcePath, new List<Diagnostic>()) ?? NewFile(mod)
            : NewFile(mod);
        _status = existing != null ? $"editing {mod} (from {existing.SourcePath})" : "editing " + mod + " (new file)";
        _draftVersion++;
        // Previews of the previous draft are dropped.
        ClearPreviews();
    }

    static void Changed(string what)
    {
        _draftVersion++;
        _status = what;
    }

    static SlotDef SelectedDraftSlot()
    {
        // Ids of vanilla slots or other mods' slots yield null, so only this draft's own slots are
        // returned.
        return _draft != null && _selected != null && ShopIds.TrySplit(_selected, out var mod, out var local)
            && mod == _draft.Mod ? _draft.Slots.FirstOrDefault(s => s.Id == local) : null;
    }

    /// <summary>Validates the draft, writes it into the user shops folder and reloads all shop
    /// files. The mod ships its own copy as pogshop.json.</summary>
    static string Save()
    {
        var diags = new List<Diagnostic>();
        if (!ShopFileIO.Validate(_draft!, diags))
            return "not saved: " + string.Join("; ", diags.Where(d => d.Severity == Severity.Error).Select(d => d.Message));
        Directory.CreateDirectory(ShopsPlugin.UserShopsDirectory);
        // Saved as <mod>.pogshop.json, overwriting the previous save.
        var path = Path.Combine(ShopsPlugin.UserShopsDirectory, _draft!.Mod + ".pogshop.json");
        File.WriteAllText(path, ShopFileIO.Write(_draft));
        ShopsPlugin.Instance?.Reload();
        return "saved " + path + " — ship it in your package as pogshop.json"
            + ". Vanilla slots: next scene visit; new slots: next hosted session.";
    }

    static void AddToSelected(string item, double weight)
    {
        var mine = SelectedDraftSlot();
        if (mine != null) mine.Pool.Add(new PoolEntry { Item = Short(item), Weight = weight });
        else _draft!.Add.Add(new AddOp { Slot = _selected!, Item = Short(item), Weight = weight });
        Changed($"added {item} x{weight:0.##} to {_selected}");
    }

    /// <summary>Your own entries are edited in place; another mod's entry becomes a patch in your
    /// file, and everyone else's shop file stays untouched.</summary>
    static void SetWeight(SlotEntry e, double w)
    {
        var mine = SelectedDraftSlot();
        if (e.AddedBy == _draft!.Mod)
        {
            // Stored ids may be short, so both sides are compared in qualified form.
            if (mine != null) foreach (var p in mine.Pool.Where(p => ShopIds.Qualify(p.Item, _draft.Mod) == e.Item)) p.Weight = w;
            foreach (var a in _draft.Add.Where(a => ShopIds.Qualify(a.Slot, _draft.Mod) == _selected
                                                 && ShopIds.Qualify(a.Item, _draft.Mod) == e.Item)) a.Weight = w;
            Changed($"{e.Item} weight {w:0.##}");
        }
        else Patch(new PatchOp { Slot = _selected!, Item = e.Item, Weight = w }, e);
    }

    static void Remove(SlotEntry e)
    {
        var mine = SelectedDraftSlot();
        if (e.AddedBy == _draft!.Mod)
        {
            mine?.Pool.RemoveAll(p => ShopIds.Qualify(p.Item, _draft.Mod) == e.Item);
            _draft.Add.RemoveAll(a => ShopIds.Qualify(a.Slot, _draft.Mod) == _selected && ShopIds.Qualify(a.Item, _draft.Mod) == e.Item);
            Changed("removed your " + e.Item);
        }
        else Patch(new PatchOp { Slot = _selected!, Item = e.Item, Remove = true }, e);
    }

    static void Patch(PatchOp p, SlotEntry e)
    {
        // At most one patch per slot and item: the newer one replaces the older, so removing after
        // a weight change keeps only the removal.
        _draft!.Patch.RemoveAll(x => x.Slot == p.Slot && x.Item == p.Item);
        _draft.Patch.Add(p);
        // Patching another mod's slot or item makes that mod a requirement of the file.
        foreach (var owner in new[] { ShopIds.OwnerOf(p.Slot), ShopIds.OwnerOf(p.Item) })
            if (owner != null && owner != "vanilla" && owner != _draft.Mod && !_draft.Requires.Contains(owner))
                _draft.Requires.Add(owner);
        Changed($"patch on {e.Item} (from {e.AddedBy})");
    }

    /// <summary>Errors already logged, so a draw that fails every frame logs only once.</summary>
    static readonly HashSet<string> _guiErrors = new();

    /// <summary>Draws the aim HUD or the panel. Failures are contained, shown in the status line and
    /// logged once each.</summary>
    public static void OnGUI()
    {
        if (_enabled == null || !_enabled.Value || _mode == Mode.Off) return;
        try
        {
            if (_mode == Mode.Aim) DrawAimHud();
            else DrawPanel();
        }
        catch (Exception ex)
        {
            _status = "gui error: " + ex.Message;
            // Keyed by type name and message; the set is never cleared, so a repeated failure logs
            // once per session.
            if (_guiErrors.Add(ex.GetType().Name + ex.Message))
                MelonLogger.Warning($"[LorbeRio] [ShopTools] drawing failed: {ex}");
        }
    }
}
