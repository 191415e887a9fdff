using BepInEx;
using UnityEngine;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine.Rendering;

namespace TamarackIsland;

public partial class MartelloTowerPlugin : BaseUnityPlugin
{
    // the packed tent's sign while held
    const string TgChooseWords = "Use it to choose where to pitch your tent.";
    const string TgOkWords = "Use it again to pitch your tent here.";
    // the held packed tent (static: TentGhostHeld and AfterHoldText are static)
    static ShipItem _tgHeld;
    static bool _tgGreen;
    ShipItem _tgLast;
    ShipItem _tgPlaceFor;
    int _tgPlaceEpoch;
    float _tgNext;
    bool _tgHave;
    // the placing ghost
    GameObject _tgGo;
    Material _tgMat;
    Vector3 _tgLocal;
    Quaternion _tgLocalRot;
    Color _tgWant;
    Color _tgCol;

    private TentSite TentFindSite()
    {
        var s = new TentSite
        {
            idx = -1,
            turn = Quaternion.identity,
            gLo = float.MaxValue,
            gHi = float.MinValue
        };
        if (GameState.currentBoat != null) { s.why = "Not aboard a boat - pitch it on land."; return s; }
        if (PlayerSwimming.swimming) { s.why = "Not in the water."; return s; }
        if (GameState.indoors) { s.why = "Not indoors - take it outside."; return s; }
        var cam = Camera.main;
        // A non-null why always refuses. An empty one refuses without a note, because TentPitch
        // notes only a why with text.
        if (cam == null) { s.why = ""; return s; }
        // the nearest thing the gaze meets within 9 m; triggers, items and the
        // player's own controller never count as the site
        var ray = new Ray(cam.transform.position, cam.transform.forward);
        RaycastHit hit = default;
        var found = false;
        foreach (var h in Physics.RaycastAll(ray, 9f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null) continue;
            if (h.collider.GetComponentInParent<ShipItem>() != null) continue;
            if (h.collider.GetComponentInParent<ItemRigidbody>() != null) continue;
            if (h.collider.GetComponentInParent<CharacterController>() != null) continue;
            // RaycastAll gives hits in no set order, so the nearest is picked by hand.
            if (!found || h.distance < hit.distance) { hit = h; found = true; }
        }
        // The ray reaches 9 m, but the limit is 8 m measured level. A hit just past 8 m therefore
        // gets the "too far" note rather than this one.
        if (!found) { s.why = "Look at the ground where you want it (within 8 m)."; return s; }
        Transform island = null;
        // Anything under _dk counts as ground without an island.
        var onDk = _dk != null && hit.collider.transform.IsChildOf(_dk.transform);
        var bestIsland = -1;
        if (!onDk && Refs.islands != null)
        {
            var ih = hit.collider.GetComponentInParent<IslandHorizon>();
            var scn = hit.collider.GetComponentInParent<IslandSceneryScene>();
            // The scenery's island index is preferred. Otherwise the island and the horizon are
            // matched whichever contains the other.
            if (scn != null && scn.parentIslandIndex >= 0 && scn.parentIslandIndex < Refs.islands.Length
                && Refs.islands[scn.parentIslandIndex] != null) bestIsland = scn.parentIslandIndex;
            else if (ih != null)
                for (int i = 0; i < Refs.islands.Length; i++)
                    if (Refs.islands[i] != null && (Refs.islands[i] == ih.transform || ih.transform.IsChildOf(Refs.islands[i]) || Refs.islands[i].IsChildOf(ih.transform))) { bestIsland = i; break; }
            if (bestIsland >= 0) island = Refs.islands[bestIsland];
        }
        s.onDk = onDk; s.island = island; s.idx = bestIsland;
        // WHERE it goes: 1.9 m beyond the spot looked at, its front turned towards
        // you; FortSideDrop keeps it clear of where you stand.
        var playerPos = cam.transform.position;
        var fl = playerPos - hit.point; fl.y = 0f;
        var dist = fl.magnitude;
        // Looking straight down leaves almost no level offset. The direction behind the camera is
        // used instead, and world forward if that is vertical too.
        if (fl.sqrMagnitude < 1e-4f) fl = -cam.transform.forward;
        fl.y = 0f;
        if (fl.sqrMagnitude < 1e-6f) fl = Vector3.forward;
        fl.Normalize();
        // fl points from the hit back towards the player, so subtracting it moves the spot away.
        // With the hit 5 m off, the tent's middle lands 6.9 m off.
        var mid = hit.point - fl * 1.9f;
        var turn = Quaternion.LookRotation(fl, Vector3.up);
        var foot = playerPos; foot.y = mid.y;
        // If the spot lands closer than FortSideDrop to the player's feet, it is pushed straight
        // on, away from the player, until it sits exactly FortSideDrop away. A 1 m shortfall moves
        // it 1 m further out.
        if (Vector3.Distance(foot, mid) < FortSideDrop) mid -= fl * (FortSideDrop - Vector3.Distance(foot, mid));
        // placed is set before the island and distance refusals, so the ghost still shows, red,
        // where the tent would go.
        s.placed = true;
        s.mid = mid; s.turn = turn; s.floor = hit.point.y;
        if (!onDk && island == null) { s.why = "That is not an island's land."; return s; }
        // past 8 m it is not wanted
        if (dist > 8f) { s.why = "Too far - come closer."; return s; }
        s.why = TentPitchCheck(mid, turn, out s.gLo, out s.gHi);
        // The floor is set only when at least one ground sample was taken. A refusal before any
        // sample leaves gLo above gHi, and the floor stays at the hit height.
        if (s.gLo <= s.gHi) s.floor = Mathf.Lerp(s.gLo, s.gHi, TobDayHi);
        return s;
    }

    internal void TentPitch(ShipItem pkg)
    {
        if (!TentPacked) { TentNote("Your tent is pitched already."); return; }
        if (_ctEstGo == null || _ctNumberCfg == null)
        {
            TentNote("The tent cannot be pitched (see the log).");
            Logger.LogWarning("Tamarack: the tent cannot be pitched - its house entry is not there.");
            return;
        }
        // re-evaluated at the use key; a refusal notes why and keeps the package
        var site = TentFindSite();
        // The ghost and sign take this siting even on a refusal. A fault there must not stop
        // pitching.
        try { TentGhostFrom(site, pkg); } catch (System.Exception) { }
        if (site.why != null) { if (site.why.Length > 0) TentNote(site.why); return; }
        var gLo = site.gLo; var gHi = site.gHi; var floor = site.floor;
        var mid = site.mid; var turn = site.turn; var island = site.island; var bestIsland = site.idx;
        var g = new Vector3(mid.x, floor, mid.z);
        var eulY = turn.eulerAngles.y;
        if (site.onDk)
        {
            // Stored relative to _dk, or to the island, with its yaw, so the spot follows that
            // frame.
            var lp = _dk.transform.InverseTransformPoint(g);
            _ctMode = 'd'; _ctAt = new Vector3(lp.x, lp.y, lp.z);
            _ctYaw = eulY - _dk.transform.eulerAngles.y;
        }
        else
        {
            var lp = island.InverseTransformPoint(g);
            _ctMode = 'i'; _ctIsl = bestIsland; _ctAt = lp;
            _ctYaw = eulY - island.eulerAngles.y;
        }
        // The package is destroyed only after the place is written and entered. If DestroyItem
        // throws, its GameObject is destroyed directly.
        TentPlaceWrite();
        TentPlaceEntry();
        try { if (pkg.held != null) pkg.held.DropItem(); } catch (System.Exception) { }
        try { pkg.DestroyItem(); } catch (System.Exception) { UnityEngine.Object.Destroy(pkg.gameObject); }
        TentPlaceEnd();
        _ctBuildTry = 0f;
        // Any built tent is taken down before building. A failed build is taken down again.
        TentTakeDown(false);
        try { TentBuildNow(); }
        catch (System.Exception e) { Logger.LogWarning("Tamarack: building the pitched tent - " + e.Message + "\n" + e.StackTrace); TentTakeDown(false); }
        TentNote("Your tent is pitched.");
        Logger.LogInfo("Tamarack: the Tamarack wall tent pitched - " + TentPlaceWords() + ", its door to compass " + eulY.ToString("F0") + " (its ground " + gLo.ToString("F2") + " to " + gHi.ToString("F2") + " m); its house " + _ctNumberCfg.Value + " there.");
    }

    // TentPitch's reverse (the use key on a flap of the bought tent): the things left in it put
    // away, the place written as packed, and its chest set down before you, yours.
    internal void TentPack()
    {
        if (TentPacked) { TentNote("Your tent is packed already."); return; }
        if (_ctPb == null || !_ctPb.isPurchased()) { TentNote("Buy the tent first."); return; }
        var cam = Camera.main; if (cam == null) return;
        var tpl = TentTemplate();
        if (tpl == null) { TentNote("The tent cannot be packed (see the log)."); Logger.LogWarning("Tamarack: the tent cannot be packed - its chest is not in the game's item list."); return; }
        _ctMode = 'p';
        TentTakeDown(true);
        TentPlaceWrite();
        TentPlaceEntry();
        var chest = UnityEngine.Object.Instantiate(tpl, cam.transform.position + cam.transform.forward * 0.8f, Quaternion.Euler(0f, cam.transform.eulerAngles.y, 0f));
        chest.GetComponent<ShipItem>().sold = true;
        chest.GetComponent<SaveablePrefab>().RegisterToSave();
        TentNote("Your tent is packed in its chest.");
        Logger.LogInfo("Tamarack: the Tamarack wall tent packed into its chest (save number " + TentPackageNumber + "); the things left in it kept in its house " + _ctNumberCfg.Value + ".");
    }

    // the ONE rule for where the tent may go: near-level land, off the water, and
    // clear of anything standing there (another house, a wall, a boat). Returns null
    // when good; fills gLo/gHi.
    private string TentPitchCheck(Vector3 mid, Quaternion turn, out float gLo, out float gHi)
    {
        gLo = float.MaxValue; gHi = float.MinValue;
        var hx = 2.45f; var hz = CreekBeachHalf;
        foreach (var fx in new[] { -1, 0, 1 })
            foreach (var fz in new[] { -1, 0, 1 })
            {
                // A 3 by 3 grid: the footprint's corners, edge middles and centre. Any point with
                // no land refuses.
                if (!TentGroundAt(mid + turn * new Vector3(fx * hx, 0f, fz * hz), out var hit)) return "Not enough land here for the tent.";
                gLo = Mathf.Min(gLo, hit.point.y); gHi = Mathf.Max(gHi, hit.point.y);
                // A normal with y under 0.82 is a slope of about 35° or more.
                if (hit.normal.y < 0.82f) return "Too steep here.";
            }
        // The highest and lowest samples may differ by at most LhStrength.
        if (gHi - gLo > LhStrength) return "Too steep here - find level ground.";
        if (gLo < 0.5f) return "Too close to the water.";
        // Eight points on an ellipse 1.5 m beyond the footprint, 45° apart. At i = 2 the point is
        // (0, hz + 1.5). Missing land, or land below LhBeamClear, refuses.
        for (int i = 0; i < 8; i++)
        {
            var a = i * (Mathf.PI / 4f);
            if (!TentGroundAt(mid + turn * new Vector3(Mathf.Cos(a) * (hx + 1.5f), 0f, Mathf.Sin(a) * (hz + 1.5f)), out var ring) || ring.point.y < LhBeamClear) return "Too close to the water.";
        }
        {
            // The box spans from LhBeamClear above the highest sample to 2.6 m above that, so the
            // ground itself stays out of it.
            var bc = new Vector3(mid.x, gHi + LhBeamClear + 1.3f, mid.z);
            var hs = new Vector3(hx, 1.3f, hz);
            // Triggers are included so house volumes are found.
            foreach (var col in Physics.OverlapBox(bc, hs, turn, ~0, QueryTriggerInteraction.Collide))
            {
                if (col == null) continue;
                // a trigger is in the way only when it is a house other than the tent's own
                if (col.isTrigger)
                {
                    if (col.CompareTag("House") && (_ctVol == null || col != _ctVol)) return "That is someone's house - pitch it in the open.";
                    continue;
                }
                if (col.GetComponentInParent<ShipItem>() != null) continue;
                if (col.GetComponentInParent<ItemRigidbody>() != null) continue;
                if (col.GetComponentInParent<CharacterController>() != null) continue;
                if (col is TerrainCollider) continue;
                return "Something is in the way here (" + col.gameObject.name + ").";
            }
        }
        return null;
    }

    // the nearest hit of the column straight down through a point (items and the
    // player skipped) - just "is there land"
    private static bool TentGroundAt(Vector3 p, out RaycastHit ground)
    {
        ground = default;
        var found = false;
        // Looks from 4 m above the point down to 12 m below it.
        foreach (var h in Physics.RaycastAll(new Ray(new Vector3(p.x, p.y + 4f, p.z), Vector3.down), 16f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null) continue;
            if (h.collider.GetComponentInParent<ShipItem>() != null) continue;
            if (h.collider.GetComponentInParent<ItemRigidbody>() != null) continue;
            if (h.collider.GetComponentInParent<CharacterController>() != null) continue;
            if (!found || h.distance < ground.distance) { ground = h; found = true; }
        }
        return found;
    }

    // Placing mode: the use key with the packed tent in hand starts it; while it lasts
    // the ghost tracks the wanted spot.
    private bool TentPlacing(ShipItem si) => si != null && _tgPlaceFor != null && _tgPlaceFor == si && _tgPlaceEpoch == TowerFireplace.LoadEpoch;
    private void TentPlaceStart(ShipItem si)
    {
        string why = null;
        if (!TentPacked) why = "Your tent is pitched already.";
        else if (_ctEstGo == null || _ctNumberCfg == null) why = "The tent cannot be pitched (see the log).";
        else if (GameState.currentBoat != null) why = "Not aboard a boat - pitch it on land.";
        else if (PlayerSwimming.swimming) why = "Not in the water.";
        if (why != null) { TentNote(why); return; }
        _tgPlaceFor = si;
        _tgPlaceEpoch = TowerFireplace.LoadEpoch;
        // The next tick sites it at once.
        _tgNext = 0f; // site it on the next tick
    }

    // A note to the player about the tent (a refusal, or the tent pitched).
    private static void TentNote(string s) => CampNote(s);

    private void TentPlaceEnd()
    {
        _tgPlaceFor = null;
        _tgGreen = false;
        try { TentGhostShow(false); } catch (System.Exception) { }
    }

    // the held packed tent, noted on each frame it is held; the tick reads the note
    internal static void TentGhostHeld(ShipItem si)
    {
        _tgHeld = si;
        _tgHeldFrame = Time.frameCount;
    }

    private void TentGhostTick()
    {
        // A tent counts as held only if it was noted this frame or the one before, is in a hand,
        // and is sold.
        var held = _tgHeld != null && Time.frameCount - _tgHeldFrame <= 1
            && _tgHeld.held != null && _tgHeld.sold ? _tgHeld : null;
        // a tent no longer held loses its sign
        if (_tgLast != null && _tgLast != held) { try { _tgLast.lookText = ""; } catch (System.Exception) { } }
        _tgLast = held;
        // Placing ends when the tent is put down or swapped, on a reload, on boarding a boat, or
        // in the water.
        if (_tgPlaceFor != null && (held == null || _tgPlaceFor != held || _tgPlaceEpoch != TowerFireplace.LoadEpoch || GameState.currentBoat != null || PlayerSwimming.swimming))
            TentPlaceEnd(); // put down, a reload, boarding a boat, or water underfoot
        if (held == null) { _tgGreen = false; TentGhostShow(false); return; }
        // outside plain play (loading, asleep, in bed, a menu) the sign is blank and
        // the ghost hidden
        if (!(GameState.playing && !GameState.currentlyLoading && !GameState.recovering
            && !GameState.waitingForShift && !GameState.sleeping
            && !GameState.inBed && !GameState.inCursorMenu))
        { held.lookText = ""; _tgGreen = false; TentGhostShow(false); return; }
        if (!TentPlacing(held)) { _tgGreen = false; TentGhostShow(false);
            held.lookText = !TentPacked ? "Your tent is pitched already."
                : (_ctEstGo == null || _ctNumberCfg == null) ? "The tent cannot be pitched (see the log)."
                : TgChooseWords;
            return; }
        // Siting runs every 0.2 s. Moving runs every frame.
        if (Time.time >= _tgNext) // the siting, five times a second
        {
            _tgNext = Time.time + 0.2f;
            if (!TentPacked) { held.lookText = "Your tent is pitched already."; _tgGreen = false; _tgHave = false; }
            else if (_ctEstGo == null || _ctNumberCfg == null) { held.lookText = "The tent cannot be pitched (see the log)."; _tgGreen = false; _tgHave = false; }
            else TentGhostFrom(TentFindSite(), held);
        }
        TentGhostMove();
    }

    // the sign and the ghost's wanted place and colour from a siting
    private void TentGhostFrom(TentSite s, ShipItem si)
    {
        var good = s.why == null;
        if (si != null) si.lookText = good ? TgOkWords : s.why;
        _tgGreen = good;
        _tgWant = good ? TgGreen : TgRed;
        _tgHave = s.placed;
        if (!s.placed) return;
        if (_tgGo == null) TentGhostMake();
        if (_tgGo == null) { _tgHave = false; return; }
        var parent = _tgGo.transform.parent;
        var foot = new Vector3(s.mid.x, s.floor, s.mid.z);
        // The wanted place and turn are kept in the parent's frame. Between sitings, five a
        // second, the ghost then stays put while the shifting world moves.
        _tgLocal = parent != null ? parent.InverseTransformPoint(foot) : foot;
        // the wanted turn too, in the parent's frame
        _tgLocalRot = parent != null ? Quaternion.Inverse(parent.rotation) * s.turn : s.turn;
    }

    private void TentGhostMove()
    {
        if (_tgGo == null) return;
        if (!_tgHave) { TentGhostShow(false); return; }
        var t = _tgGo.transform;
        var parent = t.parent;
        var wanted = parent != null ? parent.TransformPoint(_tgLocal) : _tgLocal;
        var wantedRot = parent != null ? parent.rotation * _tgLocalRot : _tgLocalRot;
        // The first frame shown snaps to the wanted place and colour, so the ghost never glides in
        // from an old spot.
        if (!_tgGo.activeSelf) { t.position = wanted; t.rotation = wantedRot; _tgCol = _tgWant; _tgGo.SetActive(true); }
        else
        {
            // Smoothing that does not depend on frame rate. At 60 fps, dt is 0.0167 and k is about
            // 0.18 of the remaining gap per frame. The colour rate of 10 gives about 0.15.
            var k = 1f - Mathf.Exp(-12f * Time.deltaTime);
            t.position = Vector3.Lerp(t.position, wanted, k);
            t.rotation = Quaternion.Slerp(t.rotation, wantedRot, k);
            _tgCol = Color.Lerp(_tgCol, _tgWant, 1f - Mathf.Exp(-10f * Time.deltaTime));
        }
        var ls = parent != null ? parent.lossyScale : Vector3.one;
        // This cancels the parent's world scale so the ghost keeps its built size. An axis scaled
        // near zero is left at 1 to avoid dividing by it.
        t.localScale = new Vector3(Mathf.Abs(ls.x) > 0.0001f ? 1f / ls.x : 1f, Mathf.Abs(ls.y) > 0.0001f ? 1f / ls.y : 1f, Mathf.Abs(ls.z) > 0.0001f ? 1f / ls.z : 1f);
        if (_tgMat != null) _tgMat.SetColor("_Color", _tgCol);
    }

    private void TentGhostShow(bool on)
    {
        // Hiding clears _tgHave so TentGhostMove does not show the ghost again.
        if (!on) _tgHave = false;
        if (_tgGo != null && _tgGo.activeSelf != on) _tgGo.SetActive(on);
    }

    private void TentGhostMake()
    {
        var hw = 2.15f;
        var hl = CampLarchBarkV;
        var hx = hw + LhBeamClear;
        var hz = hl + LhBeamClear;
        var s = 1.5f / hw;
        // The roof falls 1.5 m over hw, so reaching CabP past the wall lowers the eave by CabP ×
        // 1.5 / hw, about 0.70 m per metre.
        var eave = 1.25f - CabP * s;
        var verts = new List<Vector3>(); var cols = new List<Color32>(); var tris = new List<int>();
        // a convex polygon, fanned from its first corner, in greyscale shade - the
        // ghost material shows vertex colours
        System.Action<Vector3[], float, float> poly = (p, shade, al) =>
        {
            var b = verts.Count; var by = (byte)Mathf.RoundToInt(255f * shade); var bz = (byte)Mathf.RoundToInt(255f * al);
            foreach (var c in p) { verts.Add(c); cols.Add(new Color32(by, by, by, bz)); }
            // An n-cornered polygon gives n − 2 triangles. A quad gives (0, 1, 2) and (0, 2, 3).
            for (int i = 1; i + 1 < p.Length; i++) { tris.Add(b); tris.Add(b + i); tris.Add(b + i + 1); }
        };
        System.Func<float, float, float, Vector3> p3 = (x, y, z) => new Vector3(x, y, z);
        // a strip of width w from a to b, lying flat or standing on its edge
        System.Action<Vector3, Vector3, float, bool, float, float> strip = (a, b, w, flat, shade, al) =>
        {
            var along = b - a;
            // Flat: the width lies level across the strip. Standing: it lies in the vertical plane
            // through the strip.
            var toSide = flat ? Vector3.Cross(Vector3.up, along).normalized : Vector3.Cross(along, Vector3.Cross(Vector3.up, along)).normalized;
            // A vertical strip gives a zero cross product, so a fixed side is used.
            if (toSide.sqrMagnitude < 1e-6f) toSide = Vector3.right;
            toSide *= w * 0.5f;
            poly(new[] { a - toSide, b - toSide, b + toSide, a + toSide }, shade, al);
        };
        // the footprint, a little wider than the tent, and its dark edge
        poly(new[] { p3(-hx, 0.04f, -hz), p3(-hx, 0.04f, hz), p3(hx, 0.04f, hz), p3(hx, 0.04f, -hz) }, 0.95f, 0.55f);
        // The edge sits 5 mm above the footprint so the two do not flicker into each other.
        var ring = new[] { p3(-hx, 0.045f, -hz), p3(-hx, 0.045f, hz), p3(hx, 0.045f, hz), p3(hx, 0.045f, -hz) };
        for (int i = 0; i < 4; i++) strip(ring[i], ring[(i + 1) % 4], 0.08f, true, 0.7f, 1f);
        // the two long walls, and the roof slope over each
        foreach (var side in new[] { -1f, 1f })
        {
            poly(new[] { p3(side * hw, 0.04f, -hl), p3(side * hw, 0.04f, hl), p3(side * hw, 1.25f, hl), p3(side * hw, 1.25f, -hl) }, 0.86f, CreekFloor0);
            // The roof runs 0.15 m past each gable.
            poly(new[] { p3(side * (hw + CabP), eave, -hl - 0.15f), p3(side * (hw + CabP), eave, hl + 0.15f), p3(0f, 2.75f, hl + 0.15f), p3(0f, 2.75f, -hl - 0.15f) }, 1f, 0.9f);
        }
        // the two gable ends
        foreach (var z in new[] { -hl, hl })
            poly(new[] { p3(-hw, 0.04f, z), p3(hw, 0.04f, z), p3(hw, 1.25f, z), p3(0f, 2.75f, z), p3(-hw, 1.25f, z) }, CreekBank, z > 0f ? LhGlowDeg : CreekFloor0);
        // three guy lines a side, from the eaves to a peg on the ground
        foreach (var side in new[] { -1f, 1f })
            foreach (var gz in new[] { -hl + TobDayHi, 0f, hl - TobDayHi })
            {
                var top = p3(side * (hw + CabP), eave, gz);
                var peg = p3(side * (hw + 1.35f), 0.15f, gz);
                strip(top, peg, 0.03f, false, 0.7f, 1f);
                strip(p3(peg.x, 0.05f, gz - 0.08f), p3(peg.x, 0.05f, gz + 0.08f), 0.16f, true, 0.7f, 1f);
            }
        var mesh = new Mesh { name = "tamarack tent placing ghost" };
        mesh.SetVertices(verts); mesh.SetColors(cols); mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        if (_tgMat == null)
        {
            // an unlit ghost material (the game's UI/Default shader, depth-tested as
            // usual); the translucent glass is the fallback
            var ui = Shader.Find("UI/Default");
            if (ui != null)
            {
                _tgMat = new Material(ui) { name = "tamarack tent placing ghost" };
                _tgMat.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
            }
            else
            {
                _tgMat = Glass(); _tgMat.name = "tamarack tent placing ghost";
                if (_tgMat.HasProperty("_Glossiness")) _tgMat.SetFloat("_Glossiness", 0.1f);
            }
            _tgMat.SetColor("_Color", TgGreen);
        }
        var go = new GameObject("Tamarack tent placing ghost (looks only, never saved)");
        if (Refs.shiftingWorld != null) go.transform.SetParent(Refs.shiftingWorld, false);
        // Unity's built-in Ignore Raycast layer keeps the ghost out of the siting rays.
        go.layer = 2;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var rend = go.AddComponent<MeshRenderer>();
        rend.sharedMaterial = _tgMat;
        rend.shadowCastingMode = ShadowCastingMode.Off; rend.receiveShadows = false; rend.lightProbeUsage = LightProbeUsage.Off; rend.reflectionProbeUsage = ReflectionProbeUsage.Off;
        go.SetActive(false);
        _tgGo = go;
    }

    // A clear glass, the Standard shader's Fade mode set up as the lighthouse's own glass: a new
    // material each call, for the caller to name and tint.
    private static Material Glass()
    {
        var m = new Material(Shader.Find("Standard")) { name = "tamarack glass", color = new Color(0.72f, 0.85f, 0.95f, 0.32f) };
        Blended(m, 3f);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.85f);
        return m;
    }

    // A Standard material switched to a blended mode (_Mode 2 fade, 3 transparent) as the
    // lighthouse's glass is: alpha blending, no depth write, in Unity's Transparent queue, drawn
    // after the opaque world.
    internal static void Blended(Material m, float mode)
    {
        if (m.HasProperty("_Mode")) m.SetFloat("_Mode", mode);
        m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        m.SetInt("_ZWrite", 0);
        m.DisableKeyword("_ALPHATEST_ON");
        m.EnableKeyword("_ALPHABLEND_ON");
        m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        m.renderQueue = 3000;
    }

    // on a good (green) site the held packed tent's hold text gets a "pitch tent"
    // control line
    private static void AfterHoldText(PickupableItem item, TextMesh ___controlsText, TextMesh ___textRIcon, ref bool ___showingIcon)
    {
        try
        {
            // The game shows the hold text each frame an item is held: the packed tent is noted
            // as held for the placing ghost.
            if (item is ShipItem si && si.sold && item.GetComponent<TentPackageMark>() != null) TentGhostHeld(si);
            // The control line appears only on a green site and only for the packed tent.
            if (!_tgGreen || item == null || !Settings.controlsTextEnabled || ___controlsText == null || ___textRIcon == null || item.GetComponent<TentPackageMark>() == null) return;
            ___textRIcon.gameObject.SetActive(true); ___showingIcon = true;
            ___controlsText.text = "pitch tent";
        }
        catch (System.Exception) { }
    }

    internal static GameObject TentTemplate()
    {
        var dir = PrefabsDirectory.instance;
        if (dir == null || dir.directory == null) return _tentTpl;
        // If the tent's slot is empty, the template is put back, together with its ShipItem.
        if (_tentTpl != null && dir.directory.Length > TentPackageNumber && dir.directory[TentPackageNumber] == null)
        {
            dir.directory[TentPackageNumber] = _tentTpl;
            if (dir.shipItems != null && dir.shipItems.Length > TentPackageNumber) dir.shipItems[TentPackageNumber] = _tentTpl.GetComponent<ShipItem>();
        }
        // Null unless the slot holds the template itself.
        return _tentTpl != null && dir.directory.Length > TentPackageNumber && dir.directory[TentPackageNumber] == _tentTpl ? _tentTpl : null;
    }

    // Call once at startup - returns a human-readable status.
    internal static string PatchTentPackage(Harmony h)
    {
        var ld = AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems");
        var useM = AccessTools.Method(typeof(ShipItem), "OnAltActivate", System.Type.EmptyTypes);
        // Neither method is patched unless both are found.
        if (ld == null || useM == null) return "NO portable tent (the game's PrefabsDirectory.PopulateShipItems or ShipItem.OnAltActivate not found)";
        h.Patch(ld,
            prefix: new HarmonyMethod(typeof(MartelloTowerPlugin), nameof(BeforeItemList)),
            postfix: new HarmonyMethod(typeof(MartelloTowerPlugin), nameof(AfterItemList)));
        h.Patch(useM,
            prefix: new HarmonyMethod(typeof(MartelloTowerPlugin), nameof(BeforeItemUse)),
            postfix: new HarmonyMethod(typeof(MartelloTowerPlugin), nameof(AfterItemUse)));
        // the sign on the held thing while it shows the GREEN (good-spot) ghost.
        // Non-fatal if the game's LookUI has no such method (the sign just says nothing).
        var held = AccessTools.Method(typeof(LookUI), "ShowHoldText", new System.Type[] { typeof(PickupableItem) });
        if (held != null) h.Patch(held, postfix: new HarmonyMethod(typeof(MartelloTowerPlugin), nameof(AfterHoldText)));
        return "the portable tent: its chest (the packed tent) at save number " + TentPackageNumber
            + " (put into the game's item list as it is filled), pitched with the game's use button; its placing ghost in placement mode (the use key with it in your hand, 0.22.3)"
            + (held != null ? " (with the game's use-button sign where it can be pitched)" : " (NO use-button sign: the game's LookUI.ShowHoldText not found)");
    }

    /// <summary>
    /// Before the game's use of a held thing: the packed tent's use is ours, so the game's own is
    /// skipped for it (a bought chest only; any other thing goes on to the game's). The chest is
    /// noted as held for the placing ghost, and the postfix is told to act.
    /// </summary>
    private static bool BeforeItemUse(ShipItem __instance, out bool __state)
    {
        __state = false;
        try
        {
            if (__instance == null || !__instance.sold || __instance.GetComponent<TentPackageMark>() == null) return true;
            TentGhostHeld(__instance);
            __state = true;
            return false;
        }
        catch (System.Exception) { return true; }
    }

    /// <summary>
    /// After it, the packed tent's use: the first press with the chest in hand starts choosing
    /// the place (the ghost follows the gaze), the next pitches the tent where the ghost stands -
    /// or notes why it cannot, and the chest is kept.
    /// </summary>
    private static void AfterItemUse(ShipItem __instance, bool __state)
    {
        if (!__state || Instance == null) return;
        try
        {
            if (Instance.TentPlacing(__instance)) Instance.TentPitch(__instance);
            else Instance.TentPlaceStart(__instance);
        }
        catch (System.Exception e) { Log?.LogWarning("Tamarack: using the tent's chest - " + e.Message + "\n" + e.StackTrace); }
    }

    /// <summary>
    /// Makes the game's item list long enough to hold the tent's item number before it
    /// is filled (a no-op when the list is already that long).
    /// </summary>
    private static void BeforeItemList(PrefabsDirectory __instance)
    {
        var need = TentPackageNumber + 1;
        // Only grows the list. The added slots start null.
        try { if (__instance != null && __instance.directory != null && __instance.directory.Length < need) System.Array.Resize(ref __instance.directory, need); }
        catch (System.Exception) { }
    }
}
