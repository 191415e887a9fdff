/*
 * Builds the sea marks around the island (mooring dolphins, pole markers, cairns and their
 * lanterns) out of Unity primitives under one group, and returns a one-line summary of what was
 * made. DkSeamarks builds the dolphins and poles, then calls the cairn builders, and only then
 * DkMarkLanterns, which reads the pole, cairn and cut-cairn positions to hang lanterns. Each
 * lantern is a looks-only copy of one of the game's lantern prefabs made by MarkLantern, with an
 * optional far glow from MarkGlow and SeaMarkGlow. Every lamp is kept in _dkMarkLamps so
 * DkMarkLampsTick can update it each time it runs, and the list is cleared on each rebuild.
 */
using BepInEx;
using HarmonyLib;
using System;
using UnityEngine;
using System.Collections.Generic;

namespace TamarackIsland {
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Lamps made by DkMarkLanterns and CairnLantern; cleared at the start of each lantern
        /// build so lamps from an earlier build are not ticked again.
        /// </summary>
        readonly List<DockLamp> _dkMarkLamps = new List<DockLamp>();

        private string DkSeamarks(Transform root, TerrainLayer rockPaint, int layer) {
            // The shared shader _sh is resolved once: the first island child for which
            // GameShaderOf returns one, with any exception ignored and Unity's Standard shader as
            // the last fallback.
            if (_sh == null) {
                try {
                    if (Refs.islands != null) foreach (Transform k in Refs.islands) { if (k == null) continue; _sh = GameShaderOf(k); if (_sh != null) break; }
                } catch (Exception) { }
                if (_sh == null) _sh = Shader.Find("Standard");
            }
            Transform gr = new GameObject("sea marks and moorings (Martello Tower)").transform; gr.SetParent(root, false);
            // Material maker: uses Standard when Shader.Find returns it and _sh otherwise, sets
            // gloss only where the shader has that property, and always sets zero metallic.
            Func<Color, float, string, Material> mkH = delegate(Color c, float gloss, string n) { Material mh = new Material(Shader.Find("Standard") ?? _sh) { name = "martello tower " + n, color = c }; if (mh.HasProperty("_Glossiness")) mh.SetFloat("_Glossiness", gloss); if (mh.HasProperty("_Metallic")) mh.SetFloat("_Metallic", 0f); return mh; };
            Material tim = mkH(new Color(0.30f, 0.25f, 0.20f), 0.06f, "dolphin timber");
            Material wet = mkH(new Color(0.17f, 0.18f, 0.13f), 0.30f, "dolphin weed");
            Material tar = mkH(new Color(0.07f, 0.07f, 0.065f), 0.25f, "pole tar");
            Material iron = mkH(new Color(0.12f, 0.11f, 0.10f), 0.35f, "dolphin iron");
            // Primitive maker: parents, places, scales and paints a Unity primitive on the given
            // layer; non-solid parts lose their collider.
            Func<Transform, string, PrimitiveType, Vector3, Vector3, Material, bool, GameObject> part = delegate(Transform par, string n, PrimitiveType kind, Vector3 at, Vector3 size, Material m, bool solid) {
                GameObject g = GameObject.CreatePrimitive(kind); g.name = n; g.transform.SetParent(par, false);
                g.transform.localPosition = at; g.transform.localScale = size; g.GetComponent<MeshRenderer>().sharedMaterial = m; g.layer = layer;
                if (!solid) Destroy(g.GetComponent<Collider>()); return g;
            };
            // Vertical post split at the sea line TobDayHi: the part below it gets the weed
            // material and the part above gets the given one. Unity's cylinder is 2 units tall, so
            // the y scale is half the height; a post from -5 to 1.62 that lies wholly under the
            // line is one piece centred at -1.69 with y scale 3.31.
            Action<Transform, string, Vector2, float, float, float, Material> tubH = delegate(Transform par, string n, Vector2 xz, float d, float y0, float y1, Material upper) {
                float cut = Mathf.Min(y1, TobDayHi);
                if (cut > y0) part(par, n + " (under the sea)", PrimitiveType.Cylinder, new Vector3(xz.x, (y0 + cut) * 0.5f, xz.y), new Vector3(d, (cut - y0) * 0.5f, d), wet, true);
                float ck = Mathf.Max(y0, cut);
                if (y1 > ck) part(par, n, PrimitiveType.Cylinder, new Vector3(xz.x, (ck + y1) * 0.5f, xz.y), new Vector3(d, (y1 - ck) * 0.5f, d), upper, true);
            };
            // walkN is overwritten on every dolphin, so the summary shows the mooring report of
            // the last one.
            string made = ""; int dol = 0; string walkN = "";
            for (int m = 0; m < _dkMooringAt.Count; m++) {
                Vector2 q = _dkMooringAt[m];
                // LhGround can give NaN; such dolphins are founded as if the ground were at -15.
                float qg = LhGround(root, q.x, q.y); if (float.IsNaN(qg)) qg = -15f;
                Transform mo = new GameObject("mooring dolphin " + (m + 1)).transform; mo.SetParent(gr, false);
                // Each dolphin is turned 15 degrees more than the one before, so the third (m = 2)
                // sits at 30 degrees.
                mo.localPosition = new Vector3(q.x, 0f, q.y); mo.localRotation = Quaternion.Euler(0f, 15f * m, 0f);
                // Piles reach from 1 m under the ground up to 1.62 m.
                float low = qg - 1f, high = 1.62f;
                // Three piles 120 degrees apart on a 0.36 m circle, each 0.42 m across.
                for (int i = 0; i < 3; i++) { float a = i * Mathf.PI * 2f / 3f; tubH(mo, "pile " + i, new Vector2(Mathf.Cos(a) * 0.36f, Mathf.Sin(a) * 0.36f), 0.42f, low, high, tim); }
                // The middle pile has no collider, unlike the three outer piles.
                part(mo, "middle pile", PrimitiveType.Cylinder, new Vector3(0f, (low + high) * 0.5f, 0f), new Vector3(0.30f, (high - low) * 0.5f, 0.30f), wet, false);
                // Two iron bands, one at CreekFloor0 and one CabP below the pile tops.
                foreach (float by in new[] { CreekFloor0, high - CabP }) part(mo, "iron band", PrimitiveType.Cylinder, new Vector3(0f, by, 0f), new Vector3(1.2f, CreekFilm, 1.2f), iron, false);
                // The cap is a cube, so its scale is its full size: 1.45 m square, TcLidY1 thick,
                // centred at 1.76 m.
                part(mo, "cap", PrimitiveType.Cube, new Vector3(0f, 1.76f, 0f), new Vector3(1.45f, TcLidY1, 1.45f), tim, true);
                // The game's mooring goes on top of the cap, at one point 1.9 m up with no turn.
                walkN = TowerWalk.PlaceGameMoorings(mo, root, _sh, 1.9f, new List<Vector3> { new Vector3(0f, 1.9f, 0f) }, new List<float> { 0f });
                dol++;
            }
            if (dol > 0) made += dol + " mooring dolphin(s) in the anchorage (three piles and a cap at " + 1.9f.ToString("F1") + " m, the game's mooring on each: " + walkN + ")";
            int pm = 0; foreach (Vector2 w in _dkPoleAt) {
                // Poles with no ground height are founded as if it were at -6.
                float wg = LhGround(root, w.x, w.y); if (float.IsNaN(wg)) wg = -6f;
                Transform pmk = new GameObject("pole marker " + (pm + 1)).transform; pmk.SetParent(gr, false);
                pmk.localPosition = new Vector3(w.x, 0f, w.y);
                // The spar runs from CreekBank under the ground up to 5 m, TcLidY1 across, tarred
                // above the sea line.
                tubH(pmk, "spar", Vector2.zero, TcLidY1, wg - CreekBank, 5f, tar);
                // A cylinder of y scale 0.30 is 0.6 m tall, so the cask spans 5.0 to 5.6 m; its
                // top is the 5.6 m where DkMarkLanterns stands the pole lanterns.
                part(pmk, "cask", PrimitiveType.Cylinder, new Vector3(0f, 5.3f, 0f), new Vector3(0.48f, 0.30f, 0.48f), tar, false);
                part(pmk, "cask hoop", PrimitiveType.Cylinder, new Vector3(0f, 5.3f, 0f), new Vector3(0.52f, 0.03f, 0.52f), iron, false);
                pm++;
            }
            if (pm > 0) made += (made.Length > 0 ? "; " : "") + pm + " pole marker(s) at the Anchorage Channel's bend (tarred spars 5 m over the sea, a black cask on each)";
            // The cairn is built only when its x is not NaN; a failure is added to the summary as
            // a warning, and the remaining steps still run.
            if (!float.IsNaN(_dkCairnAt.x)) { try { made += (made.Length > 0 ? "; " : "") + DkCairn(gr, root, rockPaint, layer); } catch (Exception e) { made += "; WARNING: no cairn - " + e.Message; } }
            // Emptied before the cut cairns are built; DkMarkLanterns later puts one lantern per
            // entry left in it.
            _dkCutCairnAt.Clear();
            try { made += (made.Length > 0 ? "; " : "") + DkCutCairns(gr, root, rockPaint, layer); } catch (Exception e) { made += "; WARNING: no cairns at the Pilots' Cut - " + e.Message; Logger.LogWarning("Tamarack: the Pilots' Cut's cairns - " + e.Message + "\n" + e.StackTrace); }
            // The sea marks' lanterns: the game's Medi lantern on each mark, dusk to dawn.
            _dkMarkLamps.Clear();
            // Lanterns come last because they read the pole, cairn and cut-cairn positions that
            // the steps above use.
            try { made += (made.Length > 0 ? "; " : "") + DkMarkLanterns(gr, iron, layer); } catch (Exception e) { made += "; WARNING: no sea marks' lanterns - " + e.Message; Logger.LogWarning("Tamarack: the sea marks' lanterns - " + e.Message + "\n" + e.StackTrace); }
            // An empty summary means no moorings, poles or cairn pieces reported anything.
            return made.Length > 0 ? made : "no sea marks (none in dalkey_info.txt)";
        }
        private void DkMarkLampsTick() {
            // Passes every registered lamp to DockLampLight with false, where MarkLantern passed
            // true once on creation.
            for (int lw = 0; lw < _dkMarkLamps.Count; lw++) DockLampLight(_dkMarkLamps[lw], false);
        }
        private string DkMarkLanterns(Transform holder, Material iron, int layer) {
            GameObject src = null;
            if (PrefabsDirectory.instance != null && PrefabsDirectory.instance.directory != null) {
                GameObject[] dir = PrefabsDirectory.instance.directory;
                // Slot 114 of the game's prefab list is taken when its name contains "lantern";
                // otherwise the first item whose name contains "lantern m" is used.
                if (dir.Length > 114 && dir[114] != null && dir[114].name.ToLower().Contains("lantern")) src = dir[114];
                if (src == null) foreach (GameObject item in dir) { if (item != null && item.name.ToLower().Contains("lantern m")) { src = item; break; } }
            }
            // Without a source prefab no lamps are made, and the warning becomes this step's part
            // of the summary.
            if (src == null) return "WARNING: no lanterns on the sea marks - the game's Medi lantern was not found in its item list";
            // Same primitive maker as in DkSeamarks but with a rotation, and every part loses its
            // collider.
            Func<Transform, string, PrimitiveType, Vector3, Vector3, Quaternion, Material, GameObject> part = delegate(Transform par, string n, PrimitiveType kind, Vector3 at, Vector3 size, Quaternion turn, Material m) {
                GameObject g = GameObject.CreatePrimitive(kind); g.name = n; g.transform.SetParent(par, false);
                g.transform.localPosition = at; g.transform.localRotation = turn; g.transform.localScale = size;
                g.GetComponent<MeshRenderer>().sharedMaterial = m; g.layer = layer;
                Destroy(g.GetComponent<Collider>()); return g;
            };
            int lamps = 0, glows = 0; List<string> where = new List<string>();
            for (int k = 0; k < _dkPoleAt.Count; k++) {
                Vector2 w = _dkPoleAt[k];
                Transform mk = new GameObject("pole marker " + (k + 1) + "'s lantern").transform; mk.SetParent(holder, false);
                // 5.6 m is the top of the pole's cask.
                mk.localPosition = new Vector3(w.x, 5.6f, w.y);
                // Plate 0.03 m thick whose top is at 0.03, where the lantern is stood next.
                part(mk, "lantern's iron plate", PrimitiveType.Cylinder, new Vector3(0f, 0.015f, 0f), new Vector3(0.30f, 0.015f, 0.30f), Quaternion.identity, iron);
                DockLamp lamp = new DockLamp();
                MarkLantern(mk, src, new Vector3(0f, 0.03f, 0f), false, lamp);
                _dkMarkLamps.Add(lamp); lamps++;
                // The lamp is kept even when no far glow can be made; only the glow count changes.
                if (MarkGlow(lamp)) glows++;
            }
            if (_dkPoleAt.Count > 0) where.Add(_dkPoleAt.Count + " on the pole markers' casks (" + 5.6f.ToString("F1") + " m over the sea)");
            if (!float.IsNaN(_dkCairnAt.x)) {
                // The cairn's bracket points at the mean of the pole positions, or along +x when
                // there are no poles or that mean lies within 1 m of the cairn.
                Vector2 c = _dkCairnAt; Vector2 to = Vector2.right;
                if (_dkPoleAt.Count > 0) {
                    Vector2 mid = Vector2.zero; foreach (Vector2 p in _dkPoleAt) mid += p; mid /= _dkPoleAt.Count;
                    if ((mid - c).sqrMagnitude > 1f) to = (mid - c).normalized;
                }
                if (CairnLantern(holder, src, iron, part, c, to, "cairn post's lantern", ref glows)) lamps++;
                where.Add("one on the cairn's post (hung " + 8.56f.ToString("F1") + " m over the sea, under its cask)");
            }
            for (int q = 0; q < _dkCutCairnAt.Count; q++) {
                Vector2 c = _dkCutCairnAt[q]; Vector2 near = CutNearest(c);
                // Each cut cairn's bracket points at the position CutNearest returns, with +x as
                // the fallback within 1 m.
                Vector2 to = (near - c).sqrMagnitude > 1f ? (near - c).normalized : Vector2.right;
                if (CairnLantern(holder, src, iron, part, c, to, "Pilots' Cut cairn " + (q + 1) + "'s lantern", ref glows)) lamps++;
            }
            if (_dkCutCairnAt.Count > 0) where.Add(_dkCutCairnAt.Count + " on the Pilots' Cut's cairns' posts");
            // The summary names the prefab actually used and reports how many lamps got a far
            // glow.
            return lamps + " lantern(s) on the sea marks (the game's '" + src.name + "', looks only): " + string.Join(", ", where.ToArray()) + ", lit dusk to dawn; "
                + (glows > 0 ? glows + " with a far glow (r926/r966: seen from the sea, a warm lantern's glare at least " + 0.9f.ToString("F2") + " degrees across, full from 50 m, switched on)" : "NO far glows (the game's lighthouse halo not in memory)");
        }
        private bool CairnLantern(Transform holder, GameObject src, Material iron, Func<Transform, string, PrimitiveType, Vector3, Vector3, Quaternion, Material, GameObject> part, Vector2 c, Vector2 to, string name, ref int glows) {
            // Turns the mark so its local -x faces `to`, where the bracket and lantern sit: for
            // `to` = (0, 1) the yaw is 90 degrees, which maps local (-1, 0, 0) onto world +z.
            float yaw = Mathf.Atan2(to.x, to.y) * Mathf.Rad2Deg + 90f;
            Transform set = new GameObject(name).transform; set.SetParent(holder, false);
            set.localPosition = new Vector3(c.x, 0f, c.y); set.localRotation = Quaternion.Euler(0f, yaw, 0f);
            float wall = 0.17f;
            // Collar around the post at 8.8 m; the arm, brace and drop below carry the lantern out
            // to x = -0.71.
            part(set, "lantern bracket's collar", PrimitiveType.Cylinder, new Vector3(0f, 8.8f, 0f), new Vector3(TcZ, CreekFilm, TcZ), Quaternion.identity, iron);
            // The arm runs outward from 0.17 m off the post's centre along -x.
            part(set, "lantern bracket's arm", PrimitiveType.Cube, new Vector3(-(wall + CreekFloor0) * 0.5f, 8.8f, 0f), new Vector3(CreekFloor0 - wall + 0.02f, CreekFilm, CreekFilm), Quaternion.identity, iron);
            part(set, "lantern bracket's brace", PrimitiveType.Cube, new Vector3(-(wall + TcY1), 8.58f, 0.0f), new Vector3(TobZ0, 0.04f, 0.04f), Quaternion.Euler(0f, 0f, -40f), iron);
            part(set, "lantern bracket's drop", PrimitiveType.Cube, new Vector3(-0.71f, 8.68f, 0f), new Vector3(TcT, TcY1, TcT), Quaternion.identity, iron);
            DockLamp lamp = new DockLamp();
            // Hung, so the top of the lantern's bounds lands at 8.56 m, under the bracket's drop.
            MarkLantern(set, src, new Vector3(-0.71f, 8.56f, 0f), true, lamp);
            _dkMarkLamps.Add(lamp);
            if (MarkGlow(lamp)) glows = glows + 1;
            return true;
        }
        private static bool MarkGlow(DockLamp set) {
            // No lights, or a missing first light, means no glow.
            if (set == null || set.lights.Length == 0 || set.lights[0] == null) return false;
            // The first light's colour at full alpha is mixed halfway with a warm orange: a white
            // light gives (1, 0.85, 0.68) before the FortSideDrop scale.
            Color glow = set.lights[0].color; glow = Color.Lerp(new Color(glow.r, glow.g, glow.b), new Color(1f, 0.7f, 0.36f), 0.5f);
            return SeaMarkGlow(set.lights[0].transform, Vector3.zero, glow * FortSideDrop) != null;
        }
        /// <summary>
        /// A far glow on a sea mark's lantern: a copy of the game's lighthouse glow that its
        /// FarLight shows dusk to dawn, at least 0.9 degrees across and full from 50 m off; null
        /// when the game's glow is not in memory.
        /// </summary>
        private static FarLight SeaMarkGlow(Transform anchor, Vector3 at, Color col) {
            // Without the game's lighthouse halo no glow is made, and the summary reports no far
            // glows.
            LighthouseHalo src = GameHalo();
            if (src == null) return null;
            Material mat; Vector3 sc; float diam;
            // FarGlowCopy hands back the copy together with its material, scale and diameter,
            // which the FarLight uses below as its base values.
            GameObject g = FarGlowCopy(src, anchor, "sea mark's far glow", out mat, out sc, out diam);
            g.transform.localPosition = at;
            Renderer r = g.GetComponent<Renderer>();
            // A copy with nothing to draw is no glow.
            if (r == null || mat == null) { Destroy(g); return null; }
            // Off until the FarLight's first night.
            r.enabled = false;
            FarLight fl = g.AddComponent<FarLight>();
            // The FarLight is given the anchor and offset to follow, the renderer it switches and
            // the colour to show.
            fl.anchor = anchor; fl.anchorAt = at; fl.rend = r; fl.mat = mat; fl.col = col;
            fl.baseScale = sc; fl.baseDiam = diam; fl.minDeg = 0.9f; fl.near1 = 50f;
            return fl;
        }
        private void MarkLantern(Transform parent, GameObject src, Vector3 at, bool hang, DockLamp set) {
            Transform lamp = new GameObject("Medi lantern (looks only)").transform; lamp.SetParent(parent, false);
            List<Light> lights = new List<Light>(); List<ParticleSystem> parts = new List<ParticleSystem>();
            // Bounds b gathers the copied meshes in the lamp's own space; any marks that it has
            // been started from a real point.
            Bounds b = new Bounds(); bool any = false; Transform from = src.transform;
            foreach (MeshRenderer r in src.GetComponentsInChildren<MeshRenderer>(true)) {
                MeshFilter f = r.GetComponent<MeshFilter>(); if (f == null || f.sharedMesh == null) continue;
                GameObject g = new GameObject(r.name); g.transform.SetParent(lamp, false);
                // Each mesh is placed relative to the prefab's root, so the copy keeps the
                // prefab's layout without its components.
                g.transform.localPosition = from.InverseTransformPoint(r.transform.position);
                g.transform.localRotation = Quaternion.Inverse(from.rotation) * r.transform.rotation;
                // Scale is the part's world scale over the root's, with each divisor kept at
                // 0.0001 or more so a zero-scaled root cannot divide by zero.
                g.transform.localScale = new Vector3(r.transform.lossyScale.x / Mathf.Max(0.0001f, from.lossyScale.x), r.transform.lossyScale.y / Mathf.Max(0.0001f, from.lossyScale.y), r.transform.lossyScale.z / Mathf.Max(0.0001f, from.lossyScale.z));
                g.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                g.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                Bounds lb = f.sharedMesh.bounds;
                // The eight corners of each mesh's bounds are moved into lamp space and added,
                // giving a box around the whole copy.
                for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2) for (int sz = -1; sz <= 1; sz += 2) {
                    Vector3 p = g.transform.localPosition + g.transform.localRotation * Vector3.Scale(lb.center + Vector3.Scale(lb.extents, new Vector3(sx, sy, sz)), g.transform.localScale);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            }
            foreach (Light l in src.GetComponentsInChildren<Light>(true)) {
                GameObject lo = new GameObject("lantern light"); lo.transform.SetParent(lamp, false);
                lo.transform.localPosition = from.InverseTransformPoint(l.transform.position);
                // Copied lights reach at least 8 m with intensity at least 1.2 and cast no
                // shadows.
                Light lt = lo.AddComponent<Light>(); lt.type = l.type; lt.color = l.color; lt.range = Mathf.Max(l.range, 8f); lt.intensity = Mathf.Max(l.intensity, 1.2f);
                lt.shadows = LightShadows.None; lt.renderMode = l.renderMode; lights.Add(lt);
            }
            foreach (ParticleSystem p in src.GetComponentsInChildren<ParticleSystem>(true)) {
                // A particle system nested under another particle system inside the prefab is
                // skipped, since instantiating that ancestor already copies it.
                if (p.transform.parent != null && p.transform.parent.GetComponentInParent<ParticleSystem>() != null && p.transform.parent.GetComponentInParent<ParticleSystem>().transform.IsChildOf(from)) continue;
                GameObject fo = UnityEngine.Object.Instantiate(p.gameObject, lamp, false); fo.name = "lantern flame";
                fo.transform.localPosition = from.InverseTransformPoint(p.transform.position);
                fo.transform.localRotation = Quaternion.Inverse(from.rotation) * p.transform.rotation;
                // Everything on the copied flame except transforms and particle parts is
                // destroyed, so only the effect is kept.
                foreach (Component c in fo.GetComponentsInChildren<Component>(true)) { if (c is Transform || c is ParticleSystem || c is ParticleSystemRenderer) continue; Destroy(c); }
                ParticleSystem pe = fo.GetComponent<ParticleSystem>(); if (pe != null) parts.Add(pe);
            }
            // A prefab with no light still gets a point light, at the centre of the copy's bounds
            // when there are any.
            if (lights.Count == 0) {
                GameObject lo = new GameObject("lantern light"); lo.transform.SetParent(lamp, false);
                lo.transform.localPosition = any ? b.center : Vector3.zero;
                Light lt = lo.AddComponent<Light>(); lt.type = LightType.Point; lt.color = new Color(1f, 0.78f, LhStrength); lt.range = 10f; lt.intensity = FlagH; lt.shadows = LightShadows.None;
                lights.Add(lt);
            }
            // Shifts the copy so the bounds' bottom centre, or top centre when hung, lands on
            // `at`: bounds from y 0 to 0.4 hung at 8.56 put the lamp at y 8.16.
            lamp.localPosition = at - (any ? new Vector3(b.center.x, hang ? b.max.y : b.min.y, b.center.z) : Vector3.zero);
            // Each light's starting intensity is stored in baseI next to it.
            set.lights = lights.ToArray(); set.baseI = new float[set.lights.Length];
            for (int i = 0; i < set.lights.Length; i++) set.baseI[i] = set.lights[i].intensity;
            set.flames = parts.ToArray();
            // The lamp starts lit and is switched on once through DockLampLight.
            set.lit = true; DockLampLight(set, true);
        }
        private string DkCairn(Transform holder, Transform root, TerrainLayer rockPaint, int layer) {
            // The anchorage cairn goes through the shared DkCairnAt builder, given its position,
            // false and 8 m.
            return DkCairnAt(holder, root, rockPaint, layer, _dkCairnAt, false, 8f, "the stone cairn at the Anchorage Channel's mouth");
        }
    }
}
