/*
 * Builds scenery from the game's own item prefabs, looked up by index in PrefabsDirectory's item
 * list. CampStew picks a stove pattern and a cooking-pot prefab from that list. It copies the
 * pot's visible meshes onto the camp stove and fills it with the pot's liquid mesh or a generated
 * disc. It makes the stew clickable through StewButton, adds a particle system driven by
 * StewSteam, and returns a text report of what it made. PropLook, PropGame and PropBagMake form a
 * chain: extract a prefab's drawable submeshes and bounds, place them into a PropBag grouped by
 * material, then build one combined mesh per material plus loose objects. Made meshes and
 * materials are added to _campOwn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TamarackIsland
{
    // The cook's stew. The game's own cooking pot is copied onto the
    // camp's Cabin Stove (fixed), with its soup in the pot's own
    // cooked colour (else a made brown disc), soft steam above it,
    // and a click that eats your fill.

    public partial class MartelloTowerPlugin
    {
        // The cook's stew: the pot sits on the highest
        // StoveCookTrigger of the stove pattern (the BetterStoves
        // stove when that plugin is loaded, else the stock stove),
        // else on the top of the stove's body. The pot is the game's
        // own cooking pot, copied part by part without its liquid;
        // the stew is the pot's liquid mesh at its own place in the
        // pot's cooked colour, or a made brown disc when the pot
        // has none. Steam takes the pot's own particle paint where
        // it has one.
        string CampStew(Transform F)
        {
            // Find with no slash in the path checks only F's direct children, so the stove must
            // sit directly under F.
            Transform stove = F.Find("Cabin Stove (fixed)");
            if (stove == null) return "no stew (no stove)";
            // Every later step indexes into this array, so a missing PrefabsDirectory instance
            // ends the method before any object is created.
            GameObject[] dir = PrefabsDirectory.instance != null
                ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return "no stew (the game's item list not there)";
            // The length check keeps a shorter list from throwing. The entry is kept only if it
            // has ShipItemStove and BepInEx's Chainloader has the BetterStoves plugin id;
            // otherwise TowerFireplace.StockStove supplies the pattern.
            GameObject tpl = dir.Length > 32704 ? dir[32704] : null;
            if (tpl == null || tpl.GetComponent<ShipItemStove>() == null
                || !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(
                    "com.alsatra.sailwind.betterstoves"))
                tpl = TowerFireplace.StockStove();
            if (tpl == null) return "no stew (no stove pattern)";

            // the pot's place: the pattern's highest cook place,
            // else the top of the stove's body (pipes and chimney
            // left out)
            Matrix4x4 w = tpl.transform.worldToLocalMatrix;
            // cook stays null when the pattern has no StoveCookTrigger, which sends the method to
            // the stove-top fallback.
            StoveCookTrigger cook = null;
            float best = float.MinValue;
            foreach (StoveCookTrigger ct in tpl.GetComponentsInChildren<StoveCookTrigger>(true))
            {
                if (ct == null) continue;
                // Multiplying the pattern's world-to-local matrix by the trigger's local-to-world
                // gives the trigger's pose in the pattern's own space; column 3 is its position,
                // so y is its height above the pattern's pivot.
                float y = (w * ct.transform.localToWorldMatrix).GetColumn(3).y;
                // A trigger wins only if it is more than 0.01 higher than the best so far, so
                // near-ties keep the first one found. For triggers at 0.80, 0.805 and 0.82, the
                // 0.80 one is taken, 0.805 is passed over and 0.82 replaces it.
                if (y > best + 0.01f) { best = y; cook = ct; }
            }
            Vector3 seat;
            Quaternion seatRot;
            string where;
            if (cook != null)
            {
                // The pattern-space pose is applied unchanged as the pot's local pose under the
                // camp stove, so the seat lines up only if the camp stove shares the pattern's
                // layout and pivot.
                Matrix4x4 cm = w * cook.transform.localToWorldMatrix;
                seat = cm.GetColumn(3);
                seatRot = cm.rotation;
                where = "on its cook place '" + cook.name + "'";
            }
            else
            {
                // top is filled in the stove's local space, so the seat computed from it can be
                // used directly as a local position.
                Bounds top = default(Bounds);
                bool anyTop = false;
                foreach (MeshRenderer mr in stove.GetComponentsInChildren<MeshRenderer>())
                {
                    // "pipe" is matched anywhere in the name, ignoring case. "chimney" must start
                    // the name with exact case, so a renderer named "Chimney" is not skipped.
                    if (mr == null
                        || mr.name.IndexOf("pipe", StringComparison.OrdinalIgnoreCase) >= 0
                        || mr.name.StartsWith("chimney", StringComparison.Ordinal)) continue;
                    Bounds rb = mr.bounds;
                    if (!anyTop)
                    {
                        // The first renderer seeds the box at its own centre. Starting from the
                        // default box would pull the origin into the bounds.
                        top = new Bounds(stove.InverseTransformPoint(rb.center), Vector3.zero);
                        anyTop = true;
                    }
                    // Only the two extreme corners of each world-space box are carried into stove
                    // space.
                    top.Encapsulate(stove.InverseTransformPoint(rb.max));
                    top.Encapsulate(stove.InverseTransformPoint(rb.min));
                }
                if (!anyTop) return "no stew (no stove top found)";
                // The seat is the centre of the top face: for a box centred at (0, 0.4, 0) with
                // max.y 0.9, the seat is (0, 0.9, 0).
                seat = new Vector3(top.center.x, top.max.y, top.center.z);
                seatRot = Quaternion.identity;
                where = "on its top (no cook place in its pattern)";
            }

            // the game's cooking pot
            Func<int, GameObject> soupAt = idx => dir.Length > idx
                && dir[idx] != null && dir[idx].GetComponent<ShipItemSoup>() != null
                ? dir[idx] : null;
            // Index 157 is preferred and 156 is the fallback; soupAt accepts an entry only if it
            // is in range, not null and has ShipItemSoup.
            GameObject potTpl = soupAt(157) ?? soupAt(156);
            if (potTpl == null)
                return "no stew (the game's cooking pot not in its item list)";
            // Parented with worldPositionStays false, so seat and seatRot are read as the stove's
            // local pose.
            GameObject pot = new GameObject("the cook's stew pot (scenery)");
            pot.transform.SetParent(stove, false);
            pot.transform.localPosition = seat;
            pot.transform.localRotation = seatRot;
            // With no SoupSpill, liquid is null and no part of the pot is treated as liquid.
            SoupSpill spill = potTpl.GetComponent<SoupSpill>();
            Transform liquid = spill != null ? spill.liquidMesh : null;
            // pw maps the prefab's world space into its root's space, so the copied parts keep
            // their layout relative to the pot's root whatever the prefab's own placement.
            Matrix4x4 pw = potTpl.transform.worldToLocalMatrix;
            int parts = 0;
            Bounds pb = default(Bounds);
            bool anyPot = false;
            // Inactive children are included here and filtered by hand below, so the same walk
            // also catches the liquid mesh.
            foreach (MeshRenderer mr in potTpl.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || !mr.enabled) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                bool skip = false;
                // Walks from the renderer up to, but not including, the prefab root. Any inactive
                // transform on the way, or the liquid transform itself or one of its ancestors,
                // drops the part.
                for (Transform t = mr.transform; t != null && t != potTpl.transform; t = t.parent)
                    if (!t.gameObject.activeSelf || t == liquid) { skip = true; break; }
                if (skip) continue;
                // The part's pose is split into position, rotation and lossyScale, and the pose is
                // rebuilt flat under pot rather than copying the hierarchy.
                Matrix4x4 local = pw * mr.transform.localToWorldMatrix;
                GameObject part = new GameObject(mr.gameObject.name);
                part.transform.SetParent(pot.transform, false);
                part.transform.localPosition = local.GetColumn(3);
                part.transform.localRotation = local.rotation;
                part.transform.localScale = local.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                // Materials are shared with the game's prefab, not copied, so the pot itself adds
                // nothing to _campOwn.
                part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                parts++;
                Bounds mb = mf.sharedMesh.bounds;
                // Each i from 0 to 7 picks one mesh-bounds corner: bit 0 chooses x, bit 1 chooses
                // y and bit 2 chooses z. For example, i = 5 (binary 101) gives (max.x, min.y,
                // max.z). The corners go through local, so pb ends up as the pot's box in pot
                // space.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = local.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? mb.min.x : mb.max.x,
                        (i & 2) == 0 ? mb.min.y : mb.max.y,
                        (i & 4) == 0 ? mb.min.z : mb.max.z));
                    if (!anyPot) { pb = new Bounds(p, Vector3.zero); anyPot = true; }
                    else pb.Encapsulate(p);
                }
            }
            // With no parts the pot object would be empty, so it is destroyed before the failure
            // is reported.
            if (parts == 0)
            {
                UnityEngine.Object.Destroy(pot);
                return "no stew (the pot had nothing to copy)";
            }

            // the stew in it
            GameObject stew = null;
            string soup = "";
            MeshRenderer lr = liquid != null ? liquid.GetComponent<MeshRenderer>() : null;
            MeshFilter lf = liquid != null ? liquid.GetComponent<MeshFilter>() : null;
            // The pot's own liquid is used only when renderer, filter, mesh and material are all
            // present; any gap falls through to the generated disc.
            if (lr != null && lf != null && lf.sharedMesh != null && lr.sharedMaterial != null)
            {
                // The liquid's parent pose becomes "stew's place", and the liquid's own local
                // rotation and scale are put on the stew below it. This rebuilds the prefab's
                // two-level layout.
                Matrix4x4 lm = pw * liquid.parent.localToWorldMatrix;
                GameObject place = new GameObject("stew's place");
                place.transform.SetParent(pot.transform, false);
                place.transform.localPosition = lm.GetColumn(3);
                place.transform.localRotation = lm.rotation;
                place.transform.localScale = lm.lossyScale;
                stew = new GameObject("the cook's stew");
                stew.transform.SetParent(place.transform, false);
                // The surface is raised to three quarters of spill.liquidHeight in place's space:
                // a liquidHeight of 0.2 puts it at 0.15.
                stew.transform.localPosition = new Vector3(0f, spill.liquidHeight * 0.75f, 0f);
                stew.transform.localRotation = liquid.localRotation;
                stew.transform.localScale = liquid.localScale;
                stew.AddComponent<MeshFilter>().sharedMesh = lf.sharedMesh;
                // The material is copied so that setting the cooked colour does not tint the
                // game's shared material; the copy is recorded in _campOwn.
                Material stewMat = new Material(lr.sharedMaterial)
                    { name = "tamarack camp stew (the pot's own soup, cooked)" };
                stewMat.color = spill.cookedColor;
                _campOwn.Add(stewMat);
                stew.AddComponent<MeshRenderer>().sharedMaterial = stewMat;
                soup = "the pot's own cooked colour";
            }
            else
            {
                // The radius is 86% of the pot box's smaller horizontal half-size: extents x 0.15
                // and z 0.14 give 0.1204.
                float rad = anyPot ? Mathf.Min(pb.extents.x, pb.extents.z) * 0.86f : 0.12f;
                // The disc sits 72% of the way up the pot box: with min.y 0 and size.y 0.25 it
                // sits at 0.18.
                float lvl = anyPot ? pb.min.y + pb.size.y * 0.72f : 0.12f;
                Vector3 mid = new Vector3(anyPot ? pb.center.x : 0f, lvl,
                    anyPot ? pb.center.z : 0f);
                var ring = new List<Vector3>();
                // 16 points at steps of π/8 (22.5°) make one full circle around mid.
                for (int i = 0; i < 16; i++)
                {
                    float a = i * Mathf.PI / 8f;
                    ring.Add(mid + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rad);
                }
                CampMb disc = new CampMb(0.3f);
                disc.Poly(ring.ToArray(), Vector3.up, Vector3.right, Vector3.forward);
                stew = disc.Make(pot.transform, "the cook's stew", CampMat("stew",
                    CampTex(CampMottled(32, new Color32(92, 64, 40, 255), 9f, 4, 9591, 0.08f)),
                    Color.white, 0.35f));
                soup = "a made stew brown";
            }
            if (stew == null)
                return "the game's pot on the stove (" + parts + " parts), NO stew in it";

            // a click eats your fill
            stew.layer = WorldButtonLayer();
            // The collider is sized from the stew mesh's bounds in the stew's own space, since a
            // BoxCollider's centre and size are local.
            BoxCollider box = stew.AddComponent<BoxCollider>();
            Bounds sb = stew.GetComponent<MeshFilter>().sharedMesh.bounds;
            box.center = sb.center;
            // x and z are at least 0.05 local. y is at least 0.06 divided by the stew's world y
            // scale, so a flat disc still gets about 0.06 of world height; a y scale of 2 gives
            // 0.03 local. The 0.001 floor keeps a zero scale from dividing by zero.
            box.size = new Vector3(Mathf.Max(sb.size.x, 0.05f),
                Mathf.Max(sb.size.y, 0.06f / Mathf.Max(0.001f, stew.transform.lossyScale.y)),
                Mathf.Max(sb.size.z, 0.05f));
            StewButton btn = stew.AddComponent<StewButton>();
            if (btn != null) btn.description = "the cook's stew\neat your fill (free)";

            // soft steam
            string steamNote = "no steam";
            // A failure anywhere in the steam setup leaves the pot, stew and click in place; the
            // exception message only changes the report.
            try
            {
                GameObject sg = new GameObject("stew steam");
                // The object is kept inactive while the ParticleSystem is configured, so
                // playOnAwake cannot start it on default settings; it is switched on after setup.
                sg.SetActive(false);
                sg.transform.SetParent(pot.transform, false);
                // The world position is set after parenting: the centre of the stew's rendered
                // bounds, 0.02 higher.
                sg.transform.position = stew.GetComponent<Renderer>().bounds.center
                    + Vector3.up * 0.02f;
                // A Cone shape emits along its local z axis; this rotation points local z straight
                // up.
                sg.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
                ParticleSystem ps = sg.AddComponent<ParticleSystem>();
                ParticleSystem.MainModule main = ps.main;
                main.loop = true;
                main.playOnAwake = true;
                // With world simulation, puffs already emitted stay where they were when the pot
                // moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 60;
                main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.22f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.14f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.92f, 0.92f, 0.92f, 0.26f));
                // A small negative gravity gives the steam a slight lift on top of its start
                // speed.
                main.gravityModifier = -0.01f;
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 9f;
                // The emitter spans half the pot box's smaller horizontal half-size, or 0.08
                // without bounds.
                shape.radius = anyPot ? Mathf.Min(pb.extents.x, pb.extents.z) * 0.5f : 0.08f;
                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                // Each puff grows from 1 to 2.6 times its start size over its life.
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 1f), new Keyframe(1f, 2.6f)));
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient grad = new Gradient();
                // Alpha fades in over the first 15% of life, is 0.5 at 60% and fades to 0 at the
                // end, on top of the 0.26 start alpha.
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                        new GradientAlphaKey(0.5f, 0.6f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(grad);
                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = true;
                // Emission starts at zero. The only other rate here is the 5 handed to the
                // StewSteam component added below, together with the particle system.
                em.rateOverTime = 0f;
                ParticleSystemRenderer psr = sg.GetComponent<ParticleSystemRenderer>();
                // Only a ParticleSystemRenderer on the pot prefab's root is looked at, not one on
                // its children.
                ParticleSystemRenderer potPsr = potTpl.GetComponent<ParticleSystemRenderer>();
                if (potPsr != null && potPsr.sharedMaterial != null)
                {
                    psr.sharedMaterial = potPsr.sharedMaterial;
                    steamNote = "the pot's own steam paint";
                    ParticleSystem potPs = potTpl.GetComponent<ParticleSystem>();
                    if (potPs != null)
                    {
                        // The flipbook settings are copied field by field so the pot's material
                        // shows its tiles as the pot plays them.
                        ParticleSystem.TextureSheetAnimationModule from = potPs.textureSheetAnimation;
                        ParticleSystem.TextureSheetAnimationModule to = ps.textureSheetAnimation;
                        if (from.enabled)
                        {
                            to.enabled = true;
                            to.mode = from.mode;
                            to.numTilesX = from.numTilesX;
                            to.numTilesY = from.numTilesY;
                            to.animation = from.animation;
                            to.rowMode = from.rowMode;
                            to.rowIndex = from.rowIndex;
                            to.frameOverTime = from.frameOverTime;
                            to.frameOverTimeMultiplier = from.frameOverTimeMultiplier;
                            to.startFrame = from.startFrame;
                            to.startFrameMultiplier = from.startFrameMultiplier;
                            to.cycleCount = from.cycleCount;
                            steamNote = steamNote + " (its sheet of " + from.numTilesX
                                + " x " + from.numTilesY + " puffs played as the pot's)";
                        }
                        else
                        {
                            // ChimneySmokeMat's returned text becomes the note, and whatever
                            // material the renderer holds afterwards is recorded in _campOwn.
                            steamNote = TowerFireplace.ChimneySmokeMat(psr)
                                + " (the pot's paint plays no sheet)";
                            if (psr.sharedMaterial != null) _campOwn.Add(psr.sharedMaterial);
                        }
                    }
                }
                else
                {
                    steamNote = TowerFireplace.ChimneySmokeMat(psr);
                    if (psr.sharedMaterial != null) _campOwn.Add(psr.sharedMaterial);
                }
                StewSteam steam = sg.AddComponent<StewSteam>();
                steam.steam = ps;
                // burn is null when the stove has no CampStoveBurn; the report then says "at
                // mealtimes" instead of "while the stove burns".
                steam.burn = stove.GetComponent<CampStoveBurn>();
                steam.rate = 5f;
                sg.SetActive(true);
                // Clearing with children before playing drops any particles from before
                // activation.
                ps.Clear(true);
                ps.Play(true);
                steamNote = "soft steam (" + steamNote + ") "
                    + (steam.burn != null ? "while the stove burns" : "at mealtimes");
            }
            catch (Exception ex)
            {
                steamNote = "WARNING: no steam - " + ex.Message;
            }
            // The report names the pot prefab, the part count, the seat chosen, the stew's colour
            // source and the steam note.
            return "the cook's stew: the game's '" + potTpl.name + "' (" + parts
                + " parts) on the stove " + where + ", its stew " + soup + ", "
                + steamNote + "; a click fills the hunger meter";
        }

        // A game item's drawn parts, in its own space, and their
        // bounds; hidden parts and its fire, glow, smoke, halo and
        // outline parts are left out.
        static List<PropPart> PropLook(GameObject tpl, out Bounds b)
        {
            // Returns the parts and sets b to the default empty box when tpl is null or nothing
            // qualifies; callers check the list's count.
            var list = new List<PropPart>();
            b = default(Bounds);
            bool any = false;
            if (tpl == null) return list;
            Matrix4x4 w = tpl.transform.worldToLocalMatrix;
            foreach (MeshRenderer mr in tpl.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Disabled renderers and those under an inactive transform below the root are
                // skipped, the same walk CampStew uses.
                if (mr == null || !mr.enabled) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                bool dead = false;
                for (Transform t = mr.transform; t != null && t != tpl.transform; t = t.parent)
                    if (!t.gameObject.activeSelf) { dead = true; break; }
                // no fire, glow, smoke, halo or outline parts
                string nm = mr.gameObject.name.ToLowerInvariant();
                // These are substring tests on the lowered name, so any name containing "fire" is
                // dropped, not only flame parts.
                if (dead || nm.Contains("flame") || nm.Contains("fire")
                    || nm.Contains("glow") || nm.Contains("smoke")
                    || nm.Contains("halo") || nm.Contains("outline")) continue;
                Matrix4x4 local = w * mr.transform.localToWorldMatrix;
                Material[] mats = mr.sharedMaterials;
                // A renderer with no materials adds neither parts nor bounds.
                if (mats == null || mats.Length == 0) continue;
                for (int i = 0; i < mf.sharedMesh.subMeshCount; i++)
                {
                    // Extra submeshes reuse the last material: with 3 submeshes and 2 materials,
                    // submesh 2 uses mats[1].
                    Material m = mats[Mathf.Min(i, mats.Length - 1)];
                    if (m == null) continue;
                    // all keeps the renderer's full material array, for placing the mesh whole
                    // when it cannot be combined.
                    list.Add(new PropPart { mesh = mf.sharedMesh,
                        sub = i, m = local, mat = m, all = mats });
                }
                // Bounds still count renderers whose every material was null and so added no part.
                Bounds mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = local.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? mb.min.x : mb.max.x,
                        (i & 2) == 0 ? mb.min.y : mb.max.y,
                        (i & 4) == 0 ? mb.min.z : mb.max.z));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return list;
        }

        // One piece added to the room's prop bag at its place -
        // a thing that does not fit the room, or is not in the
        // game's item list, is left out.
        static bool PropGame(PropBag bag, int item, Vector3 foot,
            float yaw, Vector3 room, bool hang = false)
        {
            GameObject[] dir = PrefabsDirectory.instance != null
                ? PrefabsDirectory.instance.directory : null;
            // Out-of-range, missing and unloaded items all give false, with nothing added to the
            // bag.
            if (dir == null || item < 0 || item >= dir.Length
                || dir[item] == null) return false;
            Bounds ib;
            List<PropPart> look = PropLook(dir[item], out ib);
            if (look.Count == 0) return false;
            // The piece must fit the room at its yaw, else turned
            // a quarter; a hanging piece hangs from its top, the
            // others stand on their foot.
            Func<float, bool> fits = y => {
                // The item's size is turned by the yaw and its absolute x and z are compared with
                // the room, with 0.001 slack. At 90°, size (1, 2, 0.5) becomes x 0.5, z 1.
                Vector3 fs = Quaternion.Euler(0f, y, 0f) * ib.size;
                return Mathf.Abs(fs.x) <= room.x + 1e-3f
                    && ib.size.y <= room.y + 1e-3f
                    && Mathf.Abs(fs.z) <= room.z + 1e-3f;
            };
            // Only two yaws are tried, the given one and a quarter turn more; if neither fits, the
            // item is left out.
            if (!fits(yaw))
            {
                if (fits(yaw + 90f)) yaw += 90f;
                else return false;
            }
            // The pivot is the bottom-face centre of the item's bounds, or the top-face centre
            // when hanging.
            Vector3 pivot = new Vector3(ib.center.x,
                hang ? ib.max.y : ib.min.y, ib.center.z);
            // Matrices apply right to left: the pivot is first moved to the origin, then the item
            // is turned by yaw and moved to foot. With foot (2, 0, 1), the pivot lands exactly on
            // (2, 0, 1).
            Matrix4x4 put = Matrix4x4.TRS(foot,
                Quaternion.Euler(0f, yaw, 0f), Vector3.one)
                * Matrix4x4.Translate(-pivot);
            foreach (PropPart p in look)
            {
                Matrix4x4 fin = put * p.m;
                // Mesh.CombineMeshes needs readable meshes, so only those are grouped by material.
                // An unreadable mesh is kept whole, added once at submesh 0 with all its
                // materials.
                if (p.mesh.isReadable)
                {
                    List<CombineInstance> ci;
                    if (!bag.join.TryGetValue(p.mat, out ci))
                    {
                        ci = new List<CombineInstance>();
                        bag.join[p.mat] = ci;
                    }
                    ci.Add(new CombineInstance { mesh = p.mesh,
                        subMeshIndex = p.sub, transform = fin });
                }
                else if (p.sub == 0)
                    bag.loose.Add(new PropPart { mesh = p.mesh,
                        sub = 0, m = fin, mat = p.mat, all = p.all });
            }
            // things counts placed items, not parts or meshes.
            bag.things++;
            return true;
        }

        // The prop bag, by its own material, into the room: one
        // mesh per material (the game's own paint); loose pieces
        // (meshes that cannot be joined) are placed whole with
        // their own materials.
        int PropBagMake(Transform parent, PropBag bag)
        {
            int made = 0;
            foreach (var kv in bag.join)
            {
                try
                {
                    // Each CombineInstance adds its whole source mesh's vertex count, even though
                    // only one submesh is used, so the total can overestimate.
                    int avtx = 0;
                    foreach (CombineInstance ci in kv.Value)
                        avtx += ci.mesh.vertexCount;
                    Mesh mesh = new Mesh { name = "tamarack store props (the game's, "
                        + (kv.Key != null ? kv.Key.name : "?") + ")" };
                    // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit
                    // indices stop at 65535.
                    if (avtx > 65000) mesh.indexFormat = IndexFormat.UInt32;
                    // mergeSubMeshes true gives one submesh for the single material; useMatrices
                    // true bakes each placement into the vertices.
                    mesh.CombineMeshes(kv.Value.ToArray(), true, true);
                    mesh.RecalculateBounds();
                    _campOwn.Add(mesh);
                    GameObject go = new GameObject("the game's props ("
                        + (kv.Key != null ? kv.Key.name : "?") + ")");
                    go.transform.SetParent(parent, false);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    go.AddComponent<MeshRenderer>().sharedMaterial = kv.Key;
                    made++;
                }
                catch (Exception ex)
                {
                    // A failed group is logged and skipped, and the remaining materials are still
                    // built.
                    Logger.LogWarning("Tamarack: the Tamarack store's props - "
                        + "joining " + (kv.Key != null ? kv.Key.name : "?")
                        + " - " + ex.Message);
                }
            }
            foreach (PropPart p in bag.loose)
            {
                GameObject go = new GameObject("a game prop ("
                    + p.mesh.name + ")");
                go.transform.SetParent(parent, false);
                // The stored matrix already holds the room-space placement and is split back into
                // a local pose under parent.
                go.transform.localPosition = p.m.GetColumn(3);
                go.transform.localRotation = p.m.rotation;
                go.transform.localScale = p.m.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = p.mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = p.all;
                made++;
            }
            // made counts the combined objects and the loose objects together.
            return made;
        }
    }
}
