/*
 * Each frame in aim mode, UpdateAim casts an 8 m ray from the main camera and records the hit
 * point, the slot within 0.6 m of it and the nearest seller. AimKeys then turns key presses into
 * actions on that state: select, place, move or nudge. A new slot is stored relative to a
 * neighbouring slot, which becomes its anchor. Moving and nudging rewrite positions in that
 * anchor's local frame, and every edit bumps the draft version so previews and the preview
 * catalogue rebuild. The aim fields are cleared at the start of every UpdateAim, so they only
 * describe the current frame.
 */
using System.Linq;
using Il2CppGame.Spawning;
using LorbeRio.Core;
using LorbeRio.Shops.Model;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorbeRio.Shops.Dev;

static partial class ShopDevTools
{
    /// <summary>
    /// When set, the per-frame update holds the round timer still; the panel's timer button flips
    /// it.
    /// </summary>
    static bool _freeze;

    /// <summary>
    /// Aim state written by UpdateAim and read by AimKeys, PlaceNewSlot and the HUD in the same
    /// frame.
    /// </summary>
    static bool _aimHit;
    static Vector3 _aimPoint;
    static string _aimSlot, _aimSeller;

    static void UpdateAim()
    {
        var cam = Camera.main;
        // Cleared before the camera check, so a missing camera leaves no stale target from an
        // earlier frame.
        _aimHit = false;
        _aimSeller = _aimSlot = null;
        if (cam == null) return;
        // Hits any collider within 8 m of the camera, along where the camera looks.
        if (Physics.Raycast(new Ray(cam.transform.position, cam.transform.forward), out var hit, 8f))
        {
            _aimHit = true;
            _aimPoint = hit.point;
            // The nearest slot to the aim point, if it is within reach.
            var near = ShopScene.SlotsInLoadedScenes().OrderBy(s =>
                Vector3.Distance(s.transform.position, hit.point)).FirstOrDefault();
            // The 0.6 m cut-off decides selection: a slot 0.5 m from the hit point becomes the aim
            // slot, one 0.7 m away leaves it null.
            if (near != null && Vector3.Distance(near.transform.position, hit.point) < 0.6f)
                _aimSlot = ShopScene.SlotId(near);
            // Found independently of the slot, so a seller can show even when no slot is close
            // enough.
            var seller = NearestSeller(hit.point);
            if (seller != null) _aimSeller = ShopScene.SellerId(seller);
        }
    }

    /// <summary>The seller whose nearest item slot is closest to the point, within 8 m.</summary>
    static NpcSpawner NearestSeller(Vector3 p)
    {
        NpcSpawner best = null;
        // Starting at 8 makes farther sellers lose; the strict comparison keeps the first seller
        // on a tie.
        var bestDist = 8f;
        foreach (var s in ShopScene.SellersInLoadedScenes())
        {
            // A seller with no live items gets 999, which can never beat 8, so any returned seller
            // has at least one item.
            var d = s.m_itemsForSale.Where(x => x != null)
                     .Select(x => Vector3.Distance(x.transform.position, p)).DefaultIfEmpty(999).Min();
            if (d < bestDist) { bestDist = d; best = s; }
        }
        return best;
    }

    static void AimKeys()
    {
        if (Input.GetKeyDown(KeyCode.F8)) PlaceNewSlot();
        // T switches whether nudges move the slot or its price tag.
        if (Input.GetKeyDown(KeyCode.T)) _nudgeTag = !_nudgeTag;
        var sel = SelectedDraftSlot();
        // Without a selected draft slot, Enter only selects the aimed slot; movement keys apply
        // only to slots in this draft.
        if (sel == null)
        {
            if (_aimSlot != null && Input.GetKeyDown(KeyCode.Return)) _selected = _aimSlot;
            return;
        }
        // G moves the slot to the last recorded aim point.
        if (Input.GetKeyDown(KeyCode.G)) MoveSlotTo(sel, _aimPoint);
        var fine = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        // Coarse steps are 2 cm, fine steps with Shift 5 mm.
        var step = fine ? 0.005f : 0.02f;
        var cam = Camera.main;
        // Flattened onto the ground plane, so Up moves horizontally even while looking down;
        // without a camera world forward is used.
        var forward = cam != null ? Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized : Vector3.forward;
        // Up × forward gives the camera's flat right: with forward (0,0,1), right is (1,0,0).
        var right = Vector3.Cross(Vector3.up, forward);
        var delta = Vector3.zero;
        if (Input.GetKeyDown(KeyCode.UpArrow)) delta += forward * step;
        if (Input.GetKeyDown(KeyCode.DownArrow)) delta -= forward * step;
        if (Input.GetKeyDown(KeyCode.RightArrow)) delta += right * step;
        if (Input.GetKeyDown(KeyCode.LeftArrow)) delta -= right * step;
        if (Input.GetKeyDown(KeyCode.PageUp)) delta += Vector3.up * step;
        if (Input.GetKeyDown(KeyCode.PageDown)) delta -= Vector3.up * step;
        // ] gives +1, [ gives -1, both give 0.
        float turn = (Input.GetKeyDown(KeyCode.RightBracket) ? 1 : 0) - (Input.GetKeyDown(KeyCode.LeftBracket) ? 1 : 0);
        // Turns by 5 degrees, or 1 with Shift; Nudge runs only when something was pressed, so the
        // draft version is not bumped on idle frames.
        if (delta != Vector3.zero || turn != 0f) Nudge(sel, delta, turn * (fine ? 1f : 5f));
    }

    /// <summary>A new draft slot at the aim point, facing the player, anchored to the nearest vanilla
    /// slot (preferably one of the nearest seller's), with a price tag placed like that
    /// neighbour's.</summary>
    static void PlaceNewSlot()
    {
        // Each early return leaves the reason in the status line.
        if (!CanEdit(out var why)) { _status = why; return; }
        if (!_aimHit) { _status = "look at a counter first"; return; }
        var seller = NearestSeller(_aimPoint);
        ShopLocation near;
        if (seller != null)
        {
            // Prefers the seller's nearest vanilla slot; otherwise any of its slots, and First
            // cannot fail since NearestSeller only returns sellers with an item.
            near = seller.m_itemsForSale.Where(x => x != null && ShopIds.IsVanilla(ShopScene.SlotId(x)))
                         .OrderBy(x => Vector3.Distance(x.transform.position, _aimPoint)).FirstOrDefault()
                ?? seller.m_itemsForSale.Where(x => x != null).OrderBy(
                   x => Vector3.Distance(x.transform.position, _aimPoint)).First();
        }
        else
        {
            // No seller nearby: anchor to the nearest vanilla slot in the scene.
            near = ShopScene.SlotsInLoadedScenes().Where(s => ShopIds.IsVanilla(ShopScene.SlotId(s)))
                           .OrderBy(s => Vector3.Distance(s.transform.position, _aimPoint)).FirstOrDefault();
            if (near == null) { _status = "no shop in this scene to place next to"; return; }
        }
        var nearTransform = near.transform;
        var nearId = ShopScene.SlotId(near);
        var cam = Camera.main;
        // The flat direction from the aim point back to the camera, so the new slot faces the
        // player; near-vertical views fall back to world forward.
        var faceout = cam != null ? Vector3.ProjectOnPlane(cam.transform.position - _aimPoint, Vector3.up) : Vector3.forward;
        var yaw = Quaternion.LookRotation(faceout.sqrMagnitude > 0.001f ? faceout.normalized : Vector3.forward, Vector3.up);
        // Position and rotation are stored in the anchor's frame, so the slot follows wherever the
        // anchor stands.
        var localPos = nearTransform.InverseTransformPoint(_aimPoint);
        var localRot = (Quaternion.Inverse(nearTransform.rotation) * yaw).eulerAngles;

        // The first unused id.
        var n = 1;
        while (_draft!.Slots.Any(s => s.Id == "slot_" + n)) n++;
        // The customer faces the seller's forward, or away from the neighbour's forward when there
        // is no seller.
        var tag = TagLikeNeighbour(nearTransform.GetComponent<ShopLocation>(),
                                   seller != null ? seller.transform.forward : -nearTransform.forward);
        // Shows the picked item, else the first content definition of this mod, else the literal
        // "nothing".
        var show = _pickItem ?? CoreServices.Content.AllDefinitions.Where(x => x.ModId == _draft.Mod)
                                   .Select(x => x.ModId + ":" + x.ContentId).FirstOrDefault() ?? "nothing";
        var newSlot = new SlotDef
        {
            Id = "slot_" + n,
            Scene = SceneManager.GetActiveScene().name,
            Seller = seller != null ? ShopScene.SellerId(seller) : null,
            Anchor = nearId,
            Pos = V(localPos),
            Rot = V(localRot),
            PriceTag = tag,
            Pool = { new PoolEntry { Item = Short(show), Weight = 10 } },
        };
        // Selecting the new slot right away lets the arrow keys nudge it at once.
        _draft.Slots.Add(newSlot);
        _selected = _draft.Mod + ":" + newSlot.Id;
        Changed("new slot " + _selected + " next to " + nearTransform.name
            + (seller != null ? ", sold by " + ShopScene.SellerId(seller) : " (no seller nearby: set a faction in the file)"));
    }

    static void MoveSlotTo(SlotDef s, Vector3 world)
    {
        // An empty anchor falls back to the seller id, the same lookup Nudge and UpdatePreviews
        // use.
        var anchor = ShopScene.FindAnchor(string.IsNullOrEmpty(s.Anchor) ? s.Seller : s.Anchor);
        if (anchor == null) { _status = "anchor not in this scene"; return; }
        // Only the position changes; the stored rotation is kept.
        s.Pos = V(anchor.InverseTransformPoint(world));
        Changed("moved " + s.Id);
    }

    /// <summary>Moves the selected slot, or its price tag, by a world-space offset and turns it about
    /// the vertical. Slot positions are stored relative to their anchor.</summary>
    static void Nudge(SlotDef s, Vector3 worldDelta, float yawDeg)
    {
        // Edited in the anchor's own frame.
        var anchor = ShopScene.FindAnchor(string.IsNullOrEmpty(s.Anchor) ? s.Seller : s.Anchor);
        // Nothing happens when the anchor is not in the loaded scenes.
        if (anchor == null) return;
        if (_nudgeTag)
        {
            // The tag offset lives in the slot's frame, slot rotation included.
            var frame = anchor.rotation * Quaternion.Euler(Vec(s.Rot));
            // A slot without a tag definition gets one on its first tag nudge.
            s.PriceTag ??= new TagDef();
            // The first nudge starts from the default tag position rather than from zero.
            var tag = s.PriceTag.Pos != null ? Vec(s.PriceTag.Pos) : DefaultTagPos();
            // With a slot frame turned 90 degrees about the vertical, a 0.02 world +x step becomes
            // +0.02 on the tag's local z.
            tag += Quaternion.Inverse(frame) * worldDelta;
            s.PriceTag.Pos = V(tag);
            // A missing rotation reads as zero, so the first turn starts from 0 degrees.
            if (yawDeg != 0) s.PriceTag.Rot = V(Vec(s.PriceTag.Rot) + new Vector3(0f, yawDeg, 0f));
        }
        else
        {
            // Converted to world space, offset, then converted back, so the step is in world
            // metres even under anchor scale.
            s.Pos = V(anchor.InverseTransformPoint(anchor.TransformPoint(Vec(s.Pos)) + worldDelta));
            if (yawDeg != 0) s.Rot = V(Vec(s.Rot) + new Vector3(0f, yawDeg, 0f));
        }
        // Bumped directly instead of through Changed, so the status line keeps its last message.
        _draftVersion++;
    }
}
