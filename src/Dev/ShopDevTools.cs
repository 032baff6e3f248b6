/*
 * Shared parts of the shop tools: price tag placement copied from neighbouring slots, one preview
 * object per draft slot in the active scene, a preview catalogue cached by draft version, the aim
 * HUD and panel drawing, the slot and item lists, scene jumps and conversion between vectors and
 * rounded float arrays. Previews and the catalogue are rebuilt only when their stored draft
 * version or item no longer matches, so every edit must bump the version. Slot poses are kept
 * relative to an anchor found by id and turned into world poses on each update.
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

/// <summary>In-game tools for placing shop slots and tuning their item pools while hosting a game
/// alone.</summary>
internal static partial class ShopDevTools
{
    /// <summary>
    /// Off ignores every key but F7; Aim runs the raycast and key handling; Panel pauses the game
    /// behind the panel.
    /// </summary>
    enum Mode { Off, Aim, Panel }

    /// <summary>
    /// Measures the neighbour's tag offset from its item holder in a frame turned to the customer's
    /// facing, then expresses it in the donor template's local space; returns null when the
    /// neighbour has no price tag text.
    /// </summary>
    internal static TagDef TagLikeNeighbour(ShopLocation neighbour, Vector3 customerForward)
    {
        if (neighbour == null || neighbour.m_priceTagText == null) return null;
        // Without an item holder the slot's own transform is the origin.
        var holder = neighbour.m_itemHolder != null ? neighbour.m_itemHolder : neighbour.transform;
        var tagTf = SlotTemplates.TopChildOf(neighbour.m_priceTagText.transform, neighbour.transform);
        var customerFlat = Vector3.ProjectOnPlane(customerForward, Vector3.up);
        // A vertical or zero forward falls back to world forward.
        if (customerFlat.sqrMagnitude <= 0.0001f) customerFlat = Vector3.forward;
        var customerYaw = Quaternion.LookRotation(customerFlat.normalized, Vector3.up);
        // With the customer facing +x, a tag 0.2 m along world +x becomes (0,0,0.2): in front of
        // the holder.
        var toTag = Quaternion.Inverse(customerYaw) * (tagTf.position - holder.position);
        var tagRot = Quaternion.Inverse(customerYaw) * tagTf.rotation;
        var donor = SlotTemplates.Donor;
        var donorHolder = donor != null && donor.m_itemHolder != null
            ? donor.transform.InverseTransformPoint(donor.m_itemHolder.position) : Vector3.zero;
        var donorScale = donor != null ? donor.transform.localScale : Vector3.one;
        // Divided by the donor's scale, so with scale 2 a 0.2 m offset stores as 0.1, then shifted
        // by the donor's holder offset.
        var localOffset = donorHolder + new Vector3(toTag.x / NonZero(donorScale.x),
            toTag.y / NonZero(donorScale.y), toTag.z / NonZero(donorScale.z));
        return new TagDef { Pos = V(localOffset), Rot = V(tagRot.eulerAngles) };
    }

    /// <summary>
    /// Near-zero scale components read as 1, which avoids dividing by zero.
    /// </summary>
    static float NonZero(float f) => Mathf.Abs(f) < 1e-5f ? 1f : f;

    /// <summary>
    /// The tag position of the first price-tagged slot that belongs to no loaded scene, in that
    /// slot's local space, or fixed values when none exists.
    /// </summary>
    static Vector3 DefaultTagPos()
    {
        var donor = UnityEngine.Resources.FindObjectsOfTypeAll<ShopLocation>().FirstOrDefault(
            x => x != null && x.m_priceTagText != null && !x.gameObject.scene.IsValid());
        if (donor == null) return new Vector3(0f, 0.25f, 0.20f);
        return donor.transform.InverseTransformPoint(
            SlotTemplates.TopChildOf(donor.m_priceTagText.transform, donor.transform).position);
    }

    /// <summary>
    /// Keyed by the draft slot's unqualified id.
    /// </summary>
    static readonly Dictionary<string, GameObject> _previews = new();
    /// <summary>
    /// -1 never equals a draft version, so the first call always builds.
    /// </summary>
    static int _previewCatalogVersion = -1;

    /// <summary>Keeps one preview per draft slot of this scene: previews of slots that are gone are
    /// destroyed, and a preview is rebuilt whenever its item or the draft changes.</summary>
    static void UpdatePreviews()
    {
        var scene = SceneManager.GetActiveScene().name;
        // A null draft gives an empty set, which removes every preview.
        var want = new HashSet<string>(_draft?.Slots.Where(s => s.Scene == scene).Select(s => s.Id)
                                       ?? Enumerable.Empty<string>());
        // Copied to a list because entries are removed while iterating.
        foreach (var stale in _previews.Keys.Where(k => !want.Contains(k)).ToList())
        {
            // Unity's null check also catches objects already destroyed, for example by a scene
            // change.
            if (_previews[stale] != null) UnityEngine.Object.Destroy(_previews[stale]);
            _previews.Remove(stale);
        }
        if (_draft == null) return;
        // Only slots without an After entry get a preview.
        foreach (var slot in _draft.Slots.Where(s => s.Scene == scene && string.IsNullOrEmpty(s.After)))
        {
            var anchor = ShopScene.FindAnchor(string.IsNullOrEmpty(slot.Anchor) ? slot.Seller : slot.Anchor);
            if (anchor == null) continue;
            // One stand-in per slot, showing the pool's heaviest item.
            var itemId = slot.Pool.OrderByDescending(p => p.Weight).Select(
                p => ShopIds.Qualify(p.Item, _draft!.Mod)).FirstOrDefault();
            var key = slot.Id;
            // Any draft change rebuilds every preview in the scene, since the version is part of a
            // stamp such as "ShopToolsPreview|mymod:apple|7".
            var stamp = itemId + "|" + _draftVersion;
            if (!_previews.TryGetValue(key, out var ghost) || ghost == null || ghost.name != "ShopToolsPreview|" + stamp)
            {
                if (ghost != null) UnityEngine.Object.Destroy(ghost);
                ghost = BuildPreview(itemId);
                ghost.name = "ShopToolsPreview|" + stamp;
                _previews[key] = ghost;
            }
            // The pose is reapplied every frame, so previews follow a moving anchor.
            ghost.transform.SetPositionAndRotation(anchor.TransformPoint(Vec(slot.Pos)),
                anchor.rotation * Quaternion.Euler(Vec(slot.Rot)));
            var tag = ghost.transform.Find("Tag");
            // Set relative to the preview root, without the donor scale correction.
            if (tag != null) tag.localPosition = slot.PriceTag?.Pos != null
                ? Vec(slot.PriceTag.Pos) : DefaultTagPos();
        }
    }

    /// <summary>A stand-in for a slot: a flat quad for the counter, a small cube for the price tag
    /// and the shared item ghost from <see cref="ItemGhost"/> with the item's standing offset
    /// undone.</summary>
    static GameObject BuildPreview(string itemId)
    {
        var g = new GameObject("ShopToolsPreview");
        var sign = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // Colliders are removed so the aim ray passes through previews.
        UnityEngine.Object.Destroy(sign.GetComponent<Collider>());
        sign.transform.SetParent(g.transform, false);
        // The quad lies in its XY plane; turned about X it lies flat, facing up.
        sign.transform.localEulerAngles = new Vector3(90f, 0f, 0f);
        sign.transform.localScale = new Vector3(0.14f, 0.14f, 1f);
        var tag = GameObject.CreatePrimitive(PrimitiveType.Cube);
        UnityEngine.Object.Destroy(tag.GetComponent<Collider>());
        tag.name = "Tag";
        tag.transform.SetParent(g.transform, false);
        tag.transform.localScale = new Vector3(0.06f, 0.035f, 0.005f);
        // Without a prefab the preview is only the quad and the cube.
        var prefab = ShopScene.ResolveItemPrefab(itemId)?.GetComponent<InventoryItem>();
        if (prefab != null)
        {
            var ghost = ItemGhost.Create(prefab, "Item");
            ghost.transform.SetParent(g.transform, false);
            // The item's standing offset, undone.
            var ft = prefab.m_standingTransform;
            if (ft != null)
            {
                // With a standing offset of (0,0.1,0) and no rotation, the ghost sits at
                // (0,-0.1,0), putting its standing point on the slot position.
                var inv = Matrix4x4.TRS(ft.localPosition, ft.localRotation, Vector3.one).inverse;
                ghost.transform.localPosition = inv.GetColumn(3);
                ghost.transform.localRotation = inv.rotation;
            }
        }
        return g;
    }

    static void ClearPreviews()
    {
        foreach (var g in _previews.Values) if (g != null) UnityEngine.Object.Destroy(g);
        _previews.Clear();
    }

    /// <summary>
    /// Format 1 and no entries.
    /// </summary>
    static ShopFile NewFile(string mod) => new() { Format = 1, Mod = mod };

    /// <summary>What the game would draw for the selected slot with the current draft, using the
    /// same pool the runtime draws from.</summary>
    static ResolvedSlot ResolveSelected()
    {
        if (_selected == null) return null;
        // Vanilla entries come from the runtime record, else from the slot in the scene, else
        // none.
        IEnumerable<VanillaEntry> vanilla = ShopRuntime.Records.TryGetValue(_selected, out var rec) ? rec?.Vanilla : null;
        if (vanilla == null)
        {
            var slot = ShopScene.FindSlot(_selected);
            if (slot != null) vanilla = ShopScene.VanillaEntriesOf(slot);
        }
        return PreviewCatalog().Resolve(_selected, vanilla ?? Enumerable.Empty<VanillaEntry>());
    }

    /// <summary>The live catalogue with the editor's draft swapped in, so the chances shown are the
    /// chances shops will really have.</summary>
    static ShopCatalog PreviewCatalog()
    {
        // Reused until the draft version changes; the reload button bumps it too.
        if (_previewCatalog != null && _previewCatalogVersion == _draftVersion) return _previewCatalog;
        // The on-disk file of the draft's mod is left out, so the draft takes its place.
        var files = (ShopsPlugin.Instance?.Files ?? new List<ShopFile>()).Where(f => f.Mod != _draft!.Mod)
                                                                         .ToList();
        files.Add(_draft!);
        _previewCatalog = ShopCatalog.Build(files, ShopsPlugin.Instance?.Options());
        _previewCatalogVersion = _draftVersion;
        return _previewCatalog;
    }

    static ShopCatalog _previewCatalog;

    static void DrawAimHud()
    {
        var r = new Rect(10, 10, 520, 178);
        G.Box(r, "Shop tools — aim (F7 close, F9 panel)");
        G.Begin(r.x + 8, r.y + 24, r.width - 16);
        G.Label($"Mod: {_draft?.Mod}   scene: {SceneManager.GetActiveScene().name}"
              + (_freeze ? "   timer frozen" : ""));
        G.Label(_aimHit ? $"Looking at {_aimPoint:F2}" + (_aimSlot != null ? "  slot: " + Tail(_aimSlot) + " (Enter selects)" : "") : "Looking at nothing within 8 m");
        G.Label($"Seller nearby: {_aimSeller ?? "-"}");
        var sel = SelectedDraftSlot();
        G.Label(sel == null ? $"Selected: {Tail(_selected) ?? "-"}"
            : $"Selected: {sel.Id}  pos {Vec(sel.Pos):F3}  nudging the {(_nudgeTag ? "price tag" : "slot")} (T)");
        G.Label("F8 new slot here · G move selected here · arrows/PgUp/PgDn nudge · [ ] turn · Shift fine");
        G.Label(_status);
    }

    static void DrawPanel()
    {
        float w = 940, h = 600;
        // Centred on screen.
        var r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
        G.Box(r, "Shop tools (F9 back to aiming, F7 close)");
        G.Begin(r.x + 10, r.y + 26, 300);
        // Filled from the draft's mod only while the box is empty.
        if (_modPrefEdit == null) _modPrefEdit = _draft?.Mod;
        G.TextBox("mod", "Mod id", _modPrefEdit, ref _focus);
        if (G.Button("Load / start this mod's file")) LoadDraft(_modPrefEdit);
        G.Space();
        G.Label("Scene: " + SceneManager.GetActiveScene().name);
        var jump = G.Buttons("Lobby", "InBetween", "DarkBurg");
        // The button index picks the matching scene name.
        if (jump >= 0) JumpTo(new[] { "PitOfGoblin_Lobby", "PitOfGoblin_InBetween", "PitOfGoblin_DarkBurg" }[jump]);
        if (G.Button(_freeze ? "Round timer: FROZEN (click to run)" : "Round timer: running (click to freeze)"))
            _freeze = !_freeze;
        G.Space();
        var here = SlotsHere();
        // 14 slots per page: 15 slots give (15+13)/14 = 2 pages, an empty list still shows one.
        var pages = Math.Max(1, (here.Count + 13) / 14);
        // Clamps the page after the list shrinks.
        _listPage = Math.Min(_listPage, pages - 1);
        var flip = G.LabelWithButtons($"Slots here: {here.Count} (page {_listPage + 1}/{pages})", "<", ">");
        if (flip == 0) _listPage = Math.Max(0, _listPage - 1);
        if (flip == 1) _listPage = Math.Min(pages - 1, _listPage + 1);
        foreach (var (key, label) in here.Skip(_listPage * 14).Take(14))
            if (G.Button((key == _selected ? "> " : "") + label)) _selected = key;

        G.Begin(r.x + 330, r.y + 26, w - 340);
        if (_selected == null) G.Label("Select a slot on the left, or aim at one (Enter) / place one (F8).");
        else DrawSlot();

        G.Begin(r.x + 330, r.y + h - 50, w - 340);
        var act = G.Buttons("Save", "Reload all shop files", "Close");
        if (act == 0) _status = Save();
        // Bumping the version makes the preview catalogue pick up the reloaded files.
        if (act == 1) { ShopsPlugin.Instance?.Reload(); _draftVersion++; _status = "reloaded"; }
        if (act == 2) SetMode(Mode.Off);
        G.Label(_status);
    }

    static void DrawSlot()
    {
        if (G.LabelWithButtons(Tail(_selected), "Copy") == 0)
        {
            MelonLogger.Msg("[LorbeRio] [ShopTools] slot id: " + _selected);
            // The log keeps the id even when clipboard access throws.
            try { GUIUtility.systemCopyBuffer = _selected!; _status = "slot id copied (also in the log)"; }
            catch { _status = "slot id written to the log"; }
        }
        var loc = ShopScene.FindSlot(_selected);
        var rec = ShopRuntime.Records.TryGetValue(_selected, out var sr) ? sr : null;
        G.Label($"seller {(loc?.m_shopKeeper != null ? ShopScene.SellerId(loc.m_shopKeeper) : "-")}  faction {loc?.m_shopFaction?.Value}  on sale now: {rec?.Picked ?? "(game's own choice)"}");
        foreach (var note in rec?.Notes.Take(3) ?? Enumerable.Empty<string>()) G.Label("  ! " + note);

        var resolved = ResolveSelected();
        G.Label($"Chances with your draft (total weight {resolved.TotalWeight:0.##}):");
        foreach (var e in resolved.Entries.Take(9))
        {
            var act = G.LabelWithButtons(
                $"{100.0 * resolved.ChanceOf(e),5:0.0}%  {e.Item}  x{e.Weight:0.##}  ({e.AddedBy})", "-", "+", "x");
            // Steps are 5 above 10 and 1 otherwise, floored at 0: 10 goes down to 9 or up to 15,
            // and 15 down to 10.
            if (act == 0) SetWeight(e, Math.Max(0, e.Weight - (e.Weight > 10 ? 5 : 1)));
            if (act == 1) SetWeight(e, e.Weight + (e.Weight >= 10 ? 5 : 1));
            if (act == 2) Remove(e);
        }
        G.Label("Who changed what:");
        // The explicit type argument selects LINQ's Reverse, which returns a reversed sequence.
        foreach (var hr in resolved.History.Reverse<HistoryRecord>().Take(4)) G.Label("  " + hr);

        G.Space();
        G.TextBox("filter", "Find item", _filter, ref _focus);
        // Case-insensitive substring matches, at most four, and none while the filter is empty.
        foreach (var item in Items().Where(i => _filter.Length > 0 &&
                     i.IndexOf(_filter, StringComparison.OrdinalIgnoreCase) >= 0).Take(4).ToList())
            if (G.Button((item == _pickItem ? "> " : "") + item)) _pickItem = item;
        var add = G.LabelWithButtons($"Add {_pickItem ?? "(pick an item)"} weight {_pickWeight:0.##}", "-", "+", "Add");
        // The pick weight never drops below 0.5.
        if (add == 0) _pickWeight = Math.Max(0.5, _pickWeight - (_pickWeight > 10 ? 5 : 1));
        if (add == 1) _pickWeight += _pickWeight >= 10 ? 5 : 1;
        if (add == 2 && _pickItem != null) AddToSelected(_pickItem, _pickWeight);

        var mine = SelectedDraftSlot();
        // Only slots this draft created can be deleted.
        if (mine != null && G.Button("Delete new slot " + mine.Id))
        {
            _draft!.Slots.Remove(mine);
            _selected = null;
            Changed("deleted " + mine.Id);
        }
    }

    /// <summary>Every slot in the loaded scenes plus your own new ones, each with its path-shaped tail
    /// so the list tells apart two slots that share a name.</summary>
    static List<(string Key, string Label)> SlotsHere()
    {
        var list = new List<(string Key, string Label)>();
        var scene = SceneManager.GetActiveScene().name;
        // Draft slots come first and win: a scene slot with the same key is not listed again.
        if (_draft != null)
            foreach (var s in _draft.Slots.Where(s => s.Scene == scene))
                list.Add((_draft.Mod + ":" + s.Id, "* " + s.Id + " (new, yours)"));
        foreach (var slot in ShopScene.SlotsInLoadedScenes())
        {
            var id = ShopScene.SlotId(slot);
            if (!list.Any(x => x.Key == id)) list.Add((id, Tail(id)));
        }
        return list;
    }

    static IEnumerable<string> Items()
    {
        // Cached until the panel reopens, which clears the list.
        if (_itemIds != null) return _itemIds;
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var d in CoreServices.Content.AllDefinitions) set.Add(d.ModId + ":" + d.ContentId);
        // Vanilla items are networked item assets that belong to no loaded scene.
        foreach (var inv in UnityEngine.Resources.FindObjectsOfTypeAll<InventoryItem>())
            if (inv != null && !inv.gameObject.scene.IsValid() && inv.GetComponent<NetworkObject>() != null)
                set.Add(ShopIds.VanillaItem(inv.gameObject.name));
        return _itemIds = set.ToList();
    }

    static void JumpTo(string scene)
    {
        // Scene jumps need the same host-alone conditions as edits.
        if (!CanEdit(out var why)) { _status = why; return; }
        var nh = NetworkHandler.Singleton;
        if (nh == null) { _status = "no NetworkHandler"; return; }
        nh.LoadScene(scene, true, true, true, null);
        _status = "loading " + scene + "…";
    }

    static string _status = "", _filter = "";
    static double _pickWeight = 10;
    static readonly DevGui G = new();

    static string Short(string itemId)
    {
        // With draft mod "mymod", "mymod:apple" becomes "apple"; ids of other mods stay qualified.
        return ShopIds.TrySplit(itemId, out var mod, out var local) && mod == _draft!.Mod ? local : itemId;
    }

    static string Tail(string? id)
    {
        if (id == null) return null;
        var slash = id.LastIndexOf('/');
        // "a/b/Game.Spawning.ShopLocation Counter" becomes "Counter @b"; an id without a slash is
        // returned unchanged.
        return slash < 0 ? id
            : id[(slash + 1)..].Replace("Game.Spawning.ShopLocation ", "") + " @" + id[..slash].Split('/').Last();
    }

    /// <summary>
    /// Rounded to four decimals, so 0.123456 is stored as 0.1235.
    /// </summary>
    static float[] V(Vector3 v) => new[] { (float)Math.Round(v.x, 4), (float)Math.Round(v.y, 4), (float)Math.Round(v.z, 4) };
    /// <summary>
    /// A null array or one of the wrong length reads as zero.
    /// </summary>
    static Vector3 Vec(float[] a) => a == null || a.Length != 3 ? Vector3.zero
        : new Vector3(a[0], a[1], a[2]);
}
