/*
 * Builds Unity scenery at runtime under a given frame transform: copies of the game's moorings on
 * a dock, a planked pier leg on piles, and a stair up a bank. Each public method returns a
 * sentence describing what it made, or a warning. Each one creates a Ctx, whose Mats constructor
 * paints procedural wood and trail textures. Geometry then goes into Mesher or PierMesher objects,
 * which collect flat-shaded faces and become one MeshFilter/MeshRenderer child per material
 * through Make. PierMesher maps faces onto windows of a large pier texture the game has loaded;
 * GameDockMat finds and copies that texture and caches it in static state. Colliders are separate
 * invisible boxes from Box and Ramp, and the static Dock array is shared state that
 * PlaceGameMoorings swaps for the length of its call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TamarackIsland
{
    // Pieces of the tower walk: moorings copied from the game's own, a planked pier leg, steps up
    // the bank at the pier's head, and the wood and trail materials they are drawn in.
    public static class TowerWalk
    {
        /// <summary>
        /// Per-metre scales on the two pier-wood maps. GameDockWood uses them as a face's map span
        /// per metre after dividing by the game scale, so at gameScale 0.5 they double.
        /// </summary>
        const float DwAPerM = 0.0067f;
        const float DwEPerM = 0.0118f;

        // The game's own moorings, copied onto a dock of ours at the given spots and yaws (in the
        // frame's space), with the dock's deck at 'deck' in the frame.
        public static string PlaceGameMoorings(Transform frame, Transform island, Shader sh,
            float deck, List<Vector3> spots, List<float> yaws)
        {
            // Dock is static and DockMoorings reads slot 5 of it as the deck height. The caller's
            // array is held here and put back in finally, even when building throws. Any code that
            // reads Dock during this call sees the temporary array.
            float[] dockSave = Dock;
            try
            {
                // A new Ctx builds all our procedural materials, which the cleat path needs for
                // its block and as a shader fallback. If no shader can be found, Mats throws and
                // the catch below turns that into a warning string.
                var ctx = new Ctx { mats = new Mats(sh) };
                // DockMoorings reads only slot 5 of Dock, so the other seven entries are zeros.
                Dock = new float[] { 0f, 0f, 0f, 0f, 0f, deck, 0f, 0f };
                // The holder is parented without keeping its world position, so the copies' local
                // values are in the frame's space. The copies placed under it also carry the tag
                // that GameMooringUnder skips.
                var cm = new GameObject("moorings (Martello Tower)").transform;
                cm.SetParent(frame, false);
                // The result is DockMoorings' own summary followed by any per-mooring warnings it
                // gathered in ctx.notes, joined with spaces.
                return DockMoorings(ctx, cm, frame, island, spots, yaws)
                    + (ctx.notes.Count > 0 ? " " + string.Join(" ", ctx.notes.ToArray()) : "");
            }
            catch (Exception e) { return "WARNING: the moorings - " + e.Message; }
            finally { Dock = dockSave; }
        }

        // The first of the game's moorings under root that is not one of ours (nor under notUnder).
        static Transform GameMooringUnder(Transform root, Transform notUnder)
        {
            // Searches root and every descendant, inactive ones included, in hierarchy order. The
            // first mooring whose name has none of the four tags, and which is not under notUnder,
            // wins.
            if (root == null) return null;
            foreach (var dm in root.GetComponentsInChildren<GPButtonDockMooring>(true))
            {
                if (dm == null) continue;
                string nm = dm.name;
                // Copies made by this code and its relatives carry one of these tags in their
                // names, so they are never picked as a donor to copy again.
                if (nm.Contains("(outpost)") || nm.Contains("(Oasis farm)") ||
                    nm.Contains("(Sailwind Farming)") || nm.Contains("(Martello Tower)")) continue;
                // Anything under notUnder, the holder that the new copies go into, is skipped as
                // well.
                if (notUnder != null && dm.transform.IsChildOf(notUnder)) continue;
                return dm.transform;
            }
            return null;
        }

        /// <summary>
        /// Copies one donor mooring once per spot into d. Each copy is either stood up as the game
        /// draws it or hidden behind a cleat of ours, and the method returns a count and a
        /// description. spots and yaws are read by the same index, so yaws needs at least
        /// spots.Count entries. Spots past its end fail inside the per-spot try and become notes.
        /// </summary>
        static string DockMoorings(Ctx ctx, Transform d, Transform frame, Transform island,
            List<Vector3> spots, List<float> yaws)
        {
            // The island's own moorings are tried first. Only if none is found are the island's
            // siblings under its parent searched, in hierarchy order, and the label then names the
            // sibling that supplied one.
            Transform donor = GameMooringUnder(island, d);
            string donorLabel = "Happy Bay's own";
            if (donor == null && island != null && island.parent != null)
                foreach (Transform sib in island.parent)
                {
                    donor = GameMooringUnder(sib, d);
                    if (donor != null) { donorLabel = sib.name + "'s"; break; }
                }
            // With no donor nothing is created under d, and this warning is the whole result.
            if (donor == null) return "WARNING: no mooring of the game's found to copy - the dock has none";

            // The donor's own mesh size decides: a bollard-sized one stands as the game draws it,
            // its foot on the deck; anything else is hidden and gets a plain iron cleat of ours.
            var dmesh = donor.GetComponentInChildren<MeshFilter>(true);
            // The world-space size of the donor's first mesh is its bounds times the lossy scale.
            // With no mesh the size is zero, which fails the bollard test and so takes the cleat
            // path.
            Vector3 ds = dmesh != null && dmesh.sharedMesh != null
                ? Vector3.Scale(dmesh.sharedMesh.bounds.size, dmesh.transform.lossyScale)
                : Vector3.zero;
            // A bollard here is over 8 cm and under 2.5 m tall, and under 2.5 m across both ways.
            // A 0.6 x 1.1 x 0.6 m mesh passes; a 3 m wide one does not.
            bool bollard = ds.y > 0.08f && ds.y < 2.5f && ds.x < 2.5f && ds.z < 2.5f;

            // The deck's world height, taken from the frame point at Dock[5] on its local Y. It is
            // used to seat each bollard's foot.
            float deckY = frame.TransformPoint(new Vector3(0f, Dock[5], 0f)).y;
            int copied = 0;
            Material plainCleatMat = null;       // one material shared by this dock's cleats
            // Each spot is built in its own try, so one failure becomes a note and the remaining
            // spots still get copies. copied counts only the copies that were finished.
            for (int i = 0; i < spots.Count; i++)
            {
                try
                {
                    // Instantiate clones the donor's whole hierarchy, colliders and components
                    // included. The copy is cleaned of outlines before it is parented.
                    GameObject c = UnityEngine.Object.Instantiate(donor.gameObject);
                    c.name = "dock_mooring (Martello Tower)";
                    // a copy keeps none of the donor's outline highlighting
                    StripCopiedOutlines(c);
                    // SetParent with false keeps the copy's local values. The bollard branch then
                    // overwrites them with world values, and the cleat branch with local ones.
                    c.transform.SetParent(d, false);

                    if (bollard)
                    {
                        // turned to the spot's yaw in the frame, its lowest point set on the deck
                        c.transform.localScale = donor.lossyScale;
                        // Strips the donor's own world yaw but keeps its tilt, then turns the copy
                        // to the spot's yaw inside the frame. A donor yawed 30 degrees, on a spot
                        // yaw of 90, ends at the frame's yaw plus 90, not plus 120.
                        c.transform.rotation = frame.rotation * Quaternion.Euler(0f, yaws[i], 0f)
                            * Quaternion.Inverse(Quaternion.Euler(0f, donor.eulerAngles.y, 0f)) * donor.rotation;
                        c.transform.position = frame.TransformPoint(spots[i]);
                        // Every renderer in the copy is switched on, so a donor drawn with some
                        // parts hidden still shows whole.
                        foreach (var r in c.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                        // heel is the lowest point of any active renderer's world bounds after
                        // placement. The copy is then moved so that point sits 1 cm below the
                        // deck. With no renderer found, heel stays at MaxValue and the spot's
                        // height is kept.
                        float heel = float.MaxValue;
                        foreach (var r in c.GetComponentsInChildren<Renderer>())
                            heel = Mathf.Min(heel, r.bounds.min.y);
                        if (heel < float.MaxValue)
                            c.transform.position += Vector3.up * (deckY - heel - 0.01f);
                    }
                    else
                    {
                        // The donor is not a bollard: its renderers are hidden, its collider is
                        // sized to a cleat of ours (or one is added), and a wooden block with an
                        // iron cleat on it is built in its place.
                        c.transform.localPosition = spots[i] + new Vector3(0f, 0.14f, 0f);
                        // The copy sits 14 cm above the spot and is turned a quarter turn past the
                        // spot's yaw. The block built below runs from 14 cm to 10 cm under the
                        // copy's origin, so its underside lands exactly at the spot's height.
                        c.transform.localRotation = Quaternion.Euler(0f, yaws[i] + 90f, 0f);
                        c.transform.localScale = Vector3.one;
                        // Only the donor's drawn mesh is hidden. Its GPButtonDockMooring component
                        // and collider stay on the copy, while only our cleat is seen.
                        foreach (var r in c.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                        var dcol = c.GetComponent<Collider>();
                        // A box collider is resized to 0.3 x 0.35 x 0.6 m about the origin, and a
                        // sphere collider to 0.32 m radius. Any other collider type is left as it
                        // is. With no collider, a trigger box of that same size is added.
                        if (dcol is BoxCollider dbx) { dbx.center = Vector3.zero; dbx.size = new Vector3(0.3f, 0.35f, 0.6f); }
                        else if (dcol is SphereCollider dsp) { dsp.center = Vector3.zero; dsp.radius = 0.32f; }
                        else if (dcol == null) { var bb = c.AddComponent<BoxCollider>(); bb.size = new Vector3(0.3f, 0.35f, 0.6f); bb.isTrigger = true; }
                        // The iron material is made for the first cleat and reused for the rest of
                        // this call. Standard is tried first, else the shader of our timber
                        // material.
                        if (plainCleatMat == null)
                        {
                            plainCleatMat = new Material(Shader.Find("Standard") ?? ctx.mats.timber.shader)
                                { name = "martello tower cleat iron", color = new Color(0.16f, 0.15f, 0.14f) };
                            if (plainCleatMat.HasProperty("_Glossiness")) plainCleatMat.SetFloat("_Glossiness", 0.35f);
                            if (plainCleatMat.HasProperty("_Metallic")) plainCleatMat.SetFloat("_Metallic", 0.6f);
                        }
                        // pm holds the iron cleat and block the wooden plinth, both at 1 m per
                        // tile. The plinth is 0.4 m long, 0.2 m wide and 4 cm tall, from -0.14 to
                        // -0.10. The cleat's base plate lies on it from -0.10 to -0.08. Two
                        // 6-sided posts at z = +-0.08 rise to just above the origin, and an
                        // 8-sided horn 0.52 m long lies across them at the origin.
                        var pm = new Mesher(1f);
                        var block = new Mesher(1f);
                        block.Beam(new Vector3(0f, -0.12f, -0.2f), new Vector3(0f, -0.12f, 0.2f),
                            new Vector3(0f, 0.02f, 0f), new Vector3(0.1f, 0f, 0f), ctx.Off());
                        pm.Beam(new Vector3(0f, -0.09f, -0.12f), new Vector3(0f, -0.09f, 0.12f),
                            new Vector3(0f, 0.01f, 0f), new Vector3(0.06f, 0f, 0f), Vector2.zero);
                        foreach (float z in new[] { -0.08f, 0.08f })
                            pm.Log(new Vector3(0f, -0.08f, z), new Vector3(0f, 0.005f, z), 0.028f, 6, Vector2.zero);
                        pm.Log(new Vector3(0f, 0f, -0.26f), new Vector3(0f, 0f, 0.26f), 0.032f, 8, Vector2.zero);
                        // Both meshes are children of the copy, so they follow its position and
                        // yaw; they cast shadows and keep flat normals.
                        block.Make(c.transform, "cleat block", ctx.mats.boardsA, true, false);
                        pm.Make(c.transform, "cleat", plainCleatMat, true, false);
                    }

                    // A rigidbody on the copy is made kinematic and gravity-free so the copy stays
                    // where it was put.
                    var rb = c.GetComponent<Rigidbody>();
                    if (rb != null) { rb.isKinematic = true; rb.useGravity = false; }
                    // Switches the copy on even when the donor was inactive, since a clone starts
                    // in its source's active state.
                    c.SetActive(true);
                    copied++;
                }
                catch (Exception e2) { ctx.notes.Add("WARNING: mooring " + (i + 1) + " could not be copied - " + e2.Message); }
            }
            // The summary gives how many copies were made, where the donor came from, and either
            // its measured height to two decimals (for example '1.10 m tall') or a note that
            // cleats stand in for it.
            return copied + " of the game's moorings copied from " + donorLabel + " '" + donor.name
                + "' (" + (bollard ? "as the game draws it, " + ds.y.ToString("F2") + " m tall"
                : "its own mesh is not a bollard's size: our iron cleats round it") + ")";
        }

        // Removes the outline components a copy carries over from its original.
        static int StripCopiedOutlines(GameObject copy)
        {
            // Removes every outline component in the copy, inactive children included, and returns
            // how many there were. DestroyImmediate removes them at once rather than at the end of
            // the frame.
            int n = 0;
            if (copy == null) return 0;
            foreach (var o in copy.GetComponentsInChildren<cakeslice.Outline>(true))
            { UnityEngine.Object.DestroyImmediate(o); n++; }
            return n;
        }

        // ----------------------------------------------------------------- mesh building

        static void Box(Transform parent, string name, Vector3 centre, Vector3 fwd, Vector3 up, Vector3 size)
        {
            // A box under 1 mm on any axis, or with no forward direction, is skipped silently. Box
            // makes only a collider, with no mesh or renderer. For example, the pier deck box is
            // centred 0.11 m under the deck with a height of 0.22 m, so its top is the walking
            // surface.
            if (size.x < 0.001f || size.y < 0.001f || size.z < 0.001f || fwd.sqrMagnitude < 1e-8f) return;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = centre;
            go.transform.localRotation = Quaternion.LookRotation(fwd, up);
            go.AddComponent<BoxCollider>().size = size;
        }

        // a slab collider from 'low' up to 'high', its local +Z from low to high, its top face on that line
        static void Ramp(Transform parent, string name, Vector3 low, Vector3 high, Vector3 across,
            float width, float thick)
        {
            // A ramp under 1 cm long is skipped. The cross of the run with 'across' gives the
            // slab's face normal, which is flipped to point upward if needed.
            Vector3 dir = high - low;
            float len = dir.magnitude;
            if (len < 0.01f) return;
            dir /= len;
            Vector3 nrm = Vector3.Cross(dir, across).normalized;
            if (nrm.y < 0f) nrm = -nrm;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localRotation = Quaternion.LookRotation(dir, nrm);
            // LookRotation lays the box's local Z along the run and its Y along the normal. Moving
            // the centre half the thickness down that normal puts the top face on the line from
            // low to high; for a 0.3 m slab the centre sits 0.15 m below the line.
            go.transform.localPosition = (low + high) * 0.5f - nrm * (thick * 0.5f);
            go.AddComponent<BoxCollider>().size = new Vector3(width, thick, len);
        }

        // ----------------------------------------------------------------- materials & textures

        static Material Mat(Shader sh, Texture2D tex, string name)
        {
            // Each call makes a new material with the shared name prefix. Its colour is white, so
            // the texture shows untinted.
            var m = new Material(sh) { name = "martello tower " + name };
            m.mainTexture = tex; m.color = Color.white;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.06f);     // weathered and matt
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            return m;
        }

        // The trail's material, cut out at 0.5: a copy of a cut-out material the game has loaded
        // (a Standard one with alpha test first, then any other suitable one), else the legacy
        // cut-out shader, else Standard set to cut out. Its extra maps are cleared.
        internal static Material TrailMat(Shader gameSh, Texture2D tex, out string how)
        {
            // src stays null when no suitable game material turns up or the search throws. how is
            // filled in by whichever branch settles the material.
            Material src = null;
            how = "";
            try
            {
                // Scans every Material loaded now, including ones no object uses. The first pass
                // wants a Standard material with its alpha-test keyword on. Only when none exists
                // does the second pass accept any shader with _Cutoff and _MainTex.
                Material[] all = Resources.FindObjectsOfTypeAll<Material>();
                foreach (var m in all)
                {
                    if (m == null || m.shader == null || m.shader.name != "Standard") continue;
                    if (!m.IsKeywordEnabled("_ALPHATEST_ON")) continue;
                    src = m; how = "a copy of the game's own cut-out material '" + m.name + "' (Standard)"; break;
                }
                if (src == null)
                    foreach (var m in all)
                    {
                        if (m == null || m.shader == null) continue;
                        if (!m.HasProperty("_Cutoff") || !m.HasProperty("_MainTex")) continue;
                        string sn = m.shader.name;
                        // Shaders for foliage, hidden, UI, particle and terrain use are passed
                        // over. So are materials outside render queues 2400 to 2600, the band
                        // around Unity's alpha-test queue 2450.
                        if (sn.StartsWith("Nature/") || sn.StartsWith("Hidden/") || sn.StartsWith("UI/")) continue;
                        if (sn.Contains("Particle") || sn.Contains("Terrain")) continue;
                        if (m.renderQueue < 2400 || m.renderQueue > 2600) continue;
                        src = m; how = "a copy of the game's cut-out material '" + m.name + "' (" + sn + ")"; break;
                    }
            }
            catch (Exception) { src = null; }
            Material tm;
            // The chosen game material is copied, not edited, so the settings below never change
            // the game's own objects.
            if (src != null) tm = new Material(src);
            else
            {
                // The fallbacks, in order, are the legacy cut-out shader under either of its
                // names, then Standard set into cut-out mode by hand. That last one uses the given
                // game shader if Standard itself is not found.
                Shader cut = Shader.Find("Legacy Shaders/Transparent/Cutout/Diffuse") ??
                             Shader.Find("Transparent/Cutout/Diffuse");
                if (cut != null)
                {
                    tm = new Material(cut);
                    how = "on the legacy cut-out shader";
                }
                else
                {
                    tm = new Material(Shader.Find("Standard") ?? gameSh);
                    how = "on Standard set to cut out (WARNING: if the game's build left that out, the trail shows as a solid band)";
                    // _Mode 1 with One/Zero blending, depth writes on and only the alpha-test
                    // keyword enabled makes Standard draw as a cut-out rather than as blended or
                    // premultiplied.
                    if (tm.HasProperty("_Mode")) tm.SetFloat("_Mode", 1f);
                    tm.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    tm.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                    tm.SetInt("_ZWrite", 1);
                    tm.EnableKeyword("_ALPHATEST_ON");
                    tm.DisableKeyword("_ALPHABLEND_ON");
                    tm.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                }
            }
            tm.name = "martello tower trail";
            // Whatever was copied, the texture, tiling, offset and colour are reset, so the trail
            // texture shows unscaled and untinted.
            tm.mainTexture = tex; tm.mainTextureScale = Vector2.one; tm.mainTextureOffset = Vector2.zero;
            tm.color = Color.white;
            // Maps and keywords carried over from a copied material are cleared, so it draws the
            // trail texture alone. Properties the shader lacks are skipped.
            foreach (var s in new[] { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap",
                "_ParallaxMap", "_DetailAlbedoMap", "_DetailNormalMap", "_DetailMask", "_SpecGlossMap" })
                if (tm.HasProperty(s)) tm.SetTexture(s, null);
            foreach (var kw in new[] { "_NORMALMAP", "_EMISSION", "_METALLICGLOSSMAP", "_PARALLAXMAP",
                "_DETAIL_MULX2", "_SPECGLOSSMAP" })
                tm.DisableKeyword(kw);
            // With a cut-off of 0.5, trail pixels with alpha below one half are discarded;
            // TrailTex's alpha decides where that falls.
            if (tm.HasProperty("_Cutoff")) tm.SetFloat("_Cutoff", 0.5f);
            if (tm.HasProperty("_Glossiness")) tm.SetFloat("_Glossiness", 0.04f);
            if (tm.HasProperty("_Metallic")) tm.SetFloat("_Metallic", 0f);
            if (tm.HasProperty("_EmissionColor")) tm.SetColor("_EmissionColor", Color.black);
            // The queue is set to 2450 whichever material was picked.
            tm.renderQueue = 2450;
            return tm;
        }

        /// <summary>
        /// Rounds a colour channel and clamps it into a byte: 260.4 becomes 255, -3 becomes 0, and
        /// 127.6 becomes 128.
        /// </summary>
        static byte B(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255); }

        // seamless tiling noise in -1..1, smoothly interpolated between a coarse grid
        static float[] Noise(int w, int h, int cx, int cy, int seed)
        {
            // The same seed always gives the same grid, so the textures are repeatable. cx and cy
            // are the grid cells across and down, at least one each.
            var rnd = new System.Random(seed);
            cx = Mathf.Max(1, cx); cy = Mathf.Max(1, cy);
            float[] grid = new float[cx * cy];
            for (int i = 0; i < grid.Length; i++) grid[i] = (float)rnd.NextDouble() * 2f - 1f;
            float[] o = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Each pixel's grid position is split into a cell (x0, y0) and a fraction. The
                    // fraction is eased by 3f^2 - 2f^3 so that cells blend without a crease.
                    float gx = (float)x * cx / w, gy = (float)y * cy / h;
                    int x0 = (int)gx, y0 = (int)gy;
                    float fx = gx - x0, fy = gy - y0;
                    fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
                    // The right and lower neighbours wrap to the first cell, so the last column
                    // blends back into the first and the noise tiles. With w = 256 and cx = 4, x =
                    // 255 gives gx = 3.98, cell 3, and its right neighbour wraps to cell 0.
                    x0 %= cx; y0 %= cy;
                    int x1 = (x0 + 1) % cx, y1 = (y0 + 1) % cy;
                    o[y * w + x] = Mathf.Lerp(Mathf.Lerp(grid[y0 * cx + x0], grid[y0 * cx + x1], fx),
                                              Mathf.Lerp(grid[y1 * cx + x0], grid[y1 * cx + x1], fx), fy);
                }
            return o;
        }

        /// <summary>
        /// Uploads the pixels with the given wrap modes, trilinear filtering and 4x anisotropy.
        /// Apply(true, true) builds mipmaps and drops the CPU copy, so scripts can no longer write
        /// to or read the texture after this.
        /// </summary>
        static Texture2D Finish(Texture2D t, Color32[] px, TextureWrapMode u, TextureWrapMode v)
        {
            t.SetPixels32(px);
            t.wrapModeU = u; t.wrapModeV = v; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
            t.Apply(true, true);
            return t;
        }

        // Tileable weathered wood: a ring profile across the grain (its last tenth eased back to
        // the first column so it wraps), grain noise, a wobble to the rings, a scatter of cracks,
        // all greyed towards silver by 'grey'.
        static Texture2D Wood(int size, Color32 c, int seed, float grey)
        {
            // One seed fixes the ring profile, the cracks and the per-pixel jitter, so the same
            // arguments always give the same wood.
            var rnd = new System.Random(seed);
            var px = new Color32[size * size];
            float[] rings = new float[size];
            float ring = 0f;
            for (int x = 0; x < size; x++)
            {
                // A damped random walk across the columns: each step keeps 86% of the last ring
                // value and adds up to +-4.5. The rings therefore drift in bands rather than
                // flicker from pixel to pixel.
                ring = ring * 0.86f + ((float)rnd.NextDouble() - 0.5f) * 9f;
                rings[x] = ring;
            }
            // For size 256, the last 25 columns are pulled towards column 0 by weights from 1/26
            // up to 25/26, so the last column nearly matches the first where the texture repeats.
            int blend = size / 10;
            for (int m = 0; m < blend; m++)
                rings[size - blend + m] = Mathf.Lerp(rings[size - blend + m], rings[0], (m + 1f) / (blend + 1f));
            float[] grain1 = Noise(size, size, 4, 4, seed + 1), grain2 = Noise(size, size, 24, 6, seed + 2);
            float[] wobble = Noise(size, size, 9, 3, seed + 3), weather = Noise(size, size, 4, 3, seed + 4);
            float[] crack = new float[size * size];
            // size / 5 cracks run down the image, wrapping at the bottom. Each is 8 to 8 + size/3
            // - 1 pixels long and wavers sideways by up to 1.5 pixels. A sine makes each crack
            // deepest at its middle, and where cracks overlap the deeper value is kept.
            for (int k = 0; k < size / 5; k++)
            {
                int cx = rnd.Next(size), cy = rnd.Next(size), len = 8 + rnd.Next(size / 3);
                float depth = 8f + (float)rnd.NextDouble() * 12f;
                for (int s = 0; s < len; s++)
                {
                    int y = (cy + s) % size;
                    int x = (cx + Mathf.RoundToInt(Mathf.Sin(s * 0.07f + k) * 1.5f) + size) % size;
                    crack[y * size + x] = Mathf.Max(crack[y * size + x], depth * Mathf.Sin(Mathf.PI * s / len));
                }
            }
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int i = y * size + x;
                    // The ring column is shifted by up to 4 pixels by the wobble noise, wrapping
                    // at the edges, which bends the rings. v then adds grain and jitter and takes
                    // away the cracks.
                    int col = (x + Mathf.RoundToInt(wobble[i] * 4f) + size) % size;
                    float v = rings[col] + grain1[i] * 7f + grain2[i] * 3f + ((float)rnd.NextDouble() - 0.5f) * 3f - crack[i];
                    // g blends from the base colour towards a silver grey near 150, 147, 140.
                    // Weather noise varies g across the board and grey scales it, so grey 0 keeps
                    // the base colour.
                    float g = Mathf.Clamp01(0.5f + weather[i] * 0.7f) * grey;
                    px[i] = new Color32(B(Mathf.Lerp(c.r + v, 150f + v * 0.6f, g)),
                                        B(Mathf.Lerp(c.g + v * 0.92f, 147f + v * 0.6f, g)),
                                        B(Mathf.Lerp(c.b + v * 0.85f, 140f + v * 0.6f, g)),
                                        255);
                }
            // RGB24 with mipmaps, repeating both ways.
            return Finish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "martello tower wood" }, px,
                TextureWrapMode.Repeat, TextureWrapMode.Repeat);
        }

        // The trail's texture across its width: worn soil, ragged and cut out towards its banks
        // (or solid all across).
        static Texture2D TrailTex(int w, int h, int seed, bool solid = false)
        {
            // The width runs across the trail and the height along it. Only V repeats, so the
            // ragged banks stay at the edges.
            var rnd = new System.Random(seed);
            var px = new Color32[w * h];
            float[] ny1 = Noise(w, h, 3, 10, seed + 1), nx = Noise(w, h, 24, 48, seed + 2);
            float[] ny2 = Noise(w, h, 4, 8, seed + 3), patch = Noise(w, h, 8, 20, seed + 4);
            float[] sprig = Noise(w, h, 2, 5, seed + 5);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    float edge = Mathf.Abs((x + 0.5f) / w - 0.5f) * 2f;            // 0 at the middle, 1 at the banks
                    float e = edge + ny1[i] * 0.2f + nx[i] * 0.05f;
                    // Alpha is 1 while the noisy edge value is under 0.6 and falls to 0 by 0.84.
                    // At e = 0.72 it is 0.5, right at the material's cut-off, so the cut bank
                    // wanders with the noise.
                    float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.84f, e));
                    if (edge > 0.4f && patch[i] > 0.45f) a *= 0.35f;                 // shaggy holes
                    float wear = Mathf.Clamp01(0.5f + sprig[i] * 0.8f);
                    // v is brightness noise. About 1.5% of pixels are darkened by 18, and another
                    // 1% are lightened by 14.
                    float v = ny2[i] * 9f + nx[i] * 4f + ((float)rnd.NextDouble() - 0.5f) * 6f;
                    double speck = rnd.NextDouble();
                    if (speck < 0.015) v -= 18f;                                      // dark and light specks
                    else if (speck < 0.025) v += 14f;
                    // The solid version keeps full alpha everywhere and skips the darkening at the
                    // banks.
                    if (solid) a = 1f;
                    else v -= Mathf.Clamp01((edge - 0.45f) * 2f) * 8f;                  // darker at the banks
                    // wear blends between a darker and a lighter soil colour. Green and blue take
                    // less of v than red does, so the shading keeps the brown hue.
                    px[i] = new Color32(B(Mathf.Lerp(141f, 158f, wear) + v),
                                        B(Mathf.Lerp(124f, 144f, wear) + v * 0.92f),
                                        B(Mathf.Lerp(99f, 120f, wear) + v * 0.8f),
                                        B(a * 255f));
                }
            // RGBA32 so the alpha survives for the cut-out; clamped across the trail and repeated
            // along it.
            return Finish(new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "martello tower trail" },
                px, TextureWrapMode.Clamp, TextureWrapMode.Repeat);
        }

        // ----------------------------------------------------------------- a pier leg of planks on piles
        //
        // A straight run of deck from s0 to s1 along the frame's Z, 2 x halfW wide: planks across
        // it, three stringers under them, a pair of piles every 2.5 m wherever the bed is well below
        // the deck (each pair with a cross beam), a walking collider on top and a hull stop down to
        // the bed. It wears the game's timber pier wood where that is loaded, else our own.
        public static string WoodPierLeg(Transform frame, Shader sh, string name, float s0, float s1,
            float halfW, float deck, Func<float, float, float> bed)
        {
            // A fresh Ctx per leg, so its plank-tone picks and texture offsets start from the same
            // seed on every call.
            var ctx = new Ctx { mats = new Mats(sh) };
            var o = new GameObject(name).transform;
            o.SetParent(frame, false);
            string said;
            // Asks for the timber wood at half scale. It comes back null, with the reason in said,
            // when that wood is not loaded, and then every PierMesher below builds plainly in our
            // own materials.
            DockWood wood = GameDockWood(false, 0.5f, out said);
            // The wood-window picks are seeded from the leg's name and start, so rebuilding the
            // same leg gives the same look. For example, name "ab" at s0 = 1.5 seeds 19442 ^ 150.
            // All four meshers draw from this one generator, so changing the order of their calls
            // changes every later pick.
            var prnd = new System.Random(DockSeed(name) ^ Mathf.RoundToInt(s0 * 100f));
            var boards = new PierMesher(wood, PierMesher.Boards, prnd);
            var boards2 = new PierMesher(wood, PierMesher.Boards, prnd);
            var timber = new PierMesher(wood, PierMesher.Timber, prnd);
            var piles = new PierMesher(wood, PierMesher.Piles, prnd);
            // Planks are 14 cm long at a 15.2 cm pitch, leaving 1.2 cm gaps. The last plank is cut
            // short at s1, and a start within 2 cm of s1 is dropped. Each plank is 5 cm thick,
            // with its top at the deck.
            for (float s = s0; s < s1 - 0.02f; s += 0.152f)
            {
                // About one plank in three goes to boards2, drawn in the second tone when our own
                // wood is used. In the game's wood both meshers take the same boards material.
                float e = Mathf.Min(s1, s + 0.14f), mid = (s + e) * 0.5f;
                (ctx.rnd.Next(3) == 0 ? boards2 : boards).Beam(new Vector3(-halfW, deck - 0.025f, mid),
                    new Vector3(halfW, deck - 0.025f, mid), new Vector3(0f, 0.025f, 0f),
                    new Vector3(0f, 0f, (e - s) * 0.5f), ctx.Off());
            }
            // One walking collider covers the whole leg, 22 cm deep with its top at the deck and 2
            // cm longer than the planked run.
            Box(o, "deck", new Vector3(0f, deck - 0.11f, (s0 + s1) * 0.5f), Vector3.forward, Vector3.up,
                new Vector3(2f * halfW, 0.22f, s1 - s0 + 0.02f));
            // The bed is sampled every 1.5 m at the centre and at both edges. Because bedMin
            // starts at 0, it never rises above 0.
            float bedMin = 0f;
            for (float s = s0; s <= s1; s += 1.5f)
                foreach (float x in new[] { -halfW, 0f, halfW })
                    bedMin = Mathf.Min(bedMin, bed(x, s));
            // The hull stop reaches from 60 cm below the lowest bed sample, but no lower than -40,
            // up to 2 cm under the deck. It starts 0.3 m in from s0 and is 10 cm narrower than the
            // deck. With bedMin -3 and deck 1, the box runs from -3.6 to 0.98, 4.58 m tall.
            float stopLow = Mathf.Max(bedMin - 0.6f, -40f), stopTop = deck - 0.02f;
            Box(o, "hull stop", new Vector3(0f, (stopLow + stopTop) * 0.5f, (s0 + 0.3f + s1) * 0.5f), Vector3.forward,
                Vector3.up, new Vector3(2f * halfW - 0.1f, stopTop - stopLow, s1 - s0 - 0.3f));
            // Three stringers run the full length, each 12 cm wide and 25 cm deep. Their tops are
            // 5 cm under the deck, where the planks' undersides are, and the outer two stand 15 cm
            // in from the edges.
            foreach (float x in new[] { -halfW + 0.15f, 0f, halfW - 0.15f })
                timber.Beam(new Vector3(x, deck - 0.05f - 0.125f, s0), new Vector3(x, deck - 0.05f - 0.125f, s1),
                    new Vector3(0f, 0.125f, 0f), new Vector3(0.06f, 0f, 0f), ctx.Off());
            int pileCount = 0;
            // Cross beams are 15 cm deep, with their tops at deck - 0.3, under the stringers.
            // deepest starts at 0, so the summary says 0.0 m when no pile is placed.
            float beamY = deck - 0.05f - 0.25f - 0.075f, deepest = 0f;
            var bents = new List<float>();
            // Bents stand 0.3 m in from s0, then every 2.5 m while more than 0.4 m is left, plus
            // one more 0.3 m short of s1. For s0 = 0 and s1 = 10 that gives 0.3, 2.8, 5.3, 7.8 and
            // 9.7.
            for (float s = s0 + 0.3f; s < s1 - 0.4f; s += 2.5f) bents.Add(s);
            bents.Add(s1 - 0.3f);
            foreach (float s in bents)
            {
                bool any = false;
                foreach (float x in new[] { -halfW + 0.2f, halfW - 0.2f })
                {
                    float b = bed(x, s);
                    if (b > deck - 0.6f) continue;                     // too shallow for a pile
                    // Each pile is 8-sided with a 16 cm radius, 20 cm in from its edge. It runs
                    // from 0.5 m into the bed to 0.35 m above the deck.
                    piles.Log(new Vector3(x, b - 0.5f, s), new Vector3(x, deck + 0.35f, s), 0.16f, 8, ctx.Off());
                    pileCount++;
                    any = true;
                    deepest = Mathf.Min(deepest, b);
                }
                // A cross beam is built only at a bent where at least one pile stood, and it spans
                // the full width.
                if (any)
                    timber.Beam(new Vector3(-halfW, beamY, s), new Vector3(halfW, beamY, s),
                        new Vector3(0f, 0.075f, 0f), new Vector3(0f, 0f, 0.09f), ctx.Off());
            }
            // Each mesher becomes one child. Our material arguments are used only when the game's
            // wood is not loaded, and a mesher that got no geometry makes no child.
            boards.Make(o, "deck", ctx.mats.boardsA, true, false);
            boards2.Make(o, "deck (2)", ctx.mats.boardsB, true, false);
            timber.Make(o, "timber", ctx.mats.timber, true, false);
            piles.Make(o, "piles", ctx.mats.piles, true, false);
            // The summary gives the length, the pile count and the deepest bed, each to one
            // decimal, then GameDockWood's sentence about the wood.
            return (s1 - s0).ToString("F1") + " m of deck, " + pileCount + " piles (the deepest bed "
                + (-deepest).ToString("F1") + " m down), " + said;
        }

        // ----------------------------------------------------------------- the dock, in the game's own wood
        //
        // Where the game's pier wood is loaded, a pier of ours wears it: each face is mapped to a
        // window of one of the listed regions of that 8192 x 8192 map, picked at random, at the
        // wood's own scale.

        static readonly Rect[] DwATop = { new Rect(0.00146f, 0.85295f, 0.00561f, 0.04098f), new Rect(0.00998f, 0.85295f, 0.00561f, 0.04098f), new Rect(0.1468f, 0.85324f, 0.00561f, 0.04098f), new Rect(0.17132f, 0.85229f, 0.00561f, 0.04098f), new Rect(0.3088f, 0.85802f, 0.00561f, 0.04098f), new Rect(0.66878f, 0.85654f, 0.00561f, 0.04098f), new Rect(0.80122f, 0.84895f, 0.00561f, 0.04098f), new Rect(0.80975f, 0.84895f, 0.00561f, 0.04098f), new Rect(0.86348f, 0.85033f, 0.00561f, 0.04098f), new Rect(0.88724f, 0.00146f, 0.00561f, 0.04098f) };
        /// <summary>
        /// Each table lists regions of a pier-wood map in UV units, one table per kind of face.
        /// PierMesher picks one region at random and then a window inside it through DockWindow.
        /// The A tables go with 'buildings_A_paint' and the E tables with 'buildings_E_paint'.
        /// </summary>
        static readonly Rect[] DwABottom = { new Rect(0.02159f, 0.8586f, 0.00561f, 0.04098f), new Rect(0.1628f, 0.85229f, 0.00561f, 0.04098f), new Rect(0.34319f, 0.85589f, 0.00561f, 0.04098f), new Rect(0.37661f, 0.85468f, 0.00561f, 0.04098f), new Rect(0.38513f, 0.85468f, 0.00561f, 0.04098f), new Rect(0.49792f, 0.85334f, 0.00561f, 0.04098f), new Rect(0.52727f, 0.85685f, 0.00561f, 0.04098f), new Rect(0.606f, 0.85693f, 0.00561f, 0.04098f), new Rect(0.75708f, 0.85645f, 0.00561f, 0.04098f) };
        static readonly Rect[] DwASide = { new Rect(0.06419f, 0.85959f, 0.00171f, 0.04098f), new Rect(0.1955f, 0.86786f, 0.00171f, 0.04098f), new Rect(0.58281f, 0.88122f, 0.00171f, 0.04098f), new Rect(0.73405f, 0.74209f, 0.00171f, 0.04098f), new Rect(0.922f, 0.33297f, 0.00171f, 0.04098f), new Rect(0.92224f, 0.28595f, 0.00171f, 0.04098f), new Rect(0.92231f, 0.23728f, 0.00171f, 0.04098f), new Rect(0.92255f, 0.43437f, 0.00171f, 0.04098f), new Rect(0.92299f, 0.72314f, 0.00171f, 0.04098f), new Rect(0.9243f, 0.00146f, 0.00171f, 0.04098f), new Rect(0.92491f, 0.85318f, 0.00171f, 0.04098f), new Rect(0.92543f, 0.59219f, 0.00171f, 0.04098f), new Rect(0.92576f, 0.14319f, 0.00171f, 0.04098f), new Rect(0.92645f, 0.47829f, 0.00171f, 0.04098f) };
        static readonly Rect[] DwAEnd = { new Rect(0.65046f, 0.98998f, 0.00171f, 0.00561f), new Rect(0.99287f, 0.32894f, 0.00171f, 0.00561f), new Rect(0.99297f, 0.60495f, 0.00171f, 0.00561f), new Rect(0.99312f, 0.48783f, 0.00171f, 0.00561f), new Rect(0.99312f, 0.18251f, 0.00171f, 0.00561f), new Rect(0.99314f, 0.08667f, 0.00171f, 0.00561f), new Rect(0.99317f, 0.90018f, 0.00171f, 0.00561f), new Rect(0.99327f, 0.12236f, 0.00171f, 0.00561f), new Rect(0.99329f, 0.52526f, 0.00171f, 0.00561f), new Rect(0.99357f, 0.35063f, 0.00171f, 0.00561f), new Rect(0.9938f, 0.09918f, 0.00171f, 0.00561f), new Rect(0.99383f, 0.93533f, 0.00171f, 0.00561f) };
        static readonly Rect[] DwABeam = { new Rect(0.62049f, 0.68512f, 0.00328f, 0.07916f), new Rect(0.83425f, 0.59219f, 0.00536f, 0.07915f), new Rect(0.83439f, 0.47829f, 0.00536f, 0.07915f), new Rect(0.84517f, 0.14245f, 0.00451f, 0.07915f), new Rect(0.85028f, 0.47829f, 0.00442f, 0.07915f), new Rect(0.85046f, 0.59219f, 0.00442f, 0.07915f), new Rect(0.85779f, 0.59219f, 0.00384f, 0.07915f), new Rect(0.85921f, 0.76704f, 0.00384f, 0.07915f), new Rect(0.86051f, 0.14245f, 0.00348f, 0.07915f), new Rect(0.8618f, 0.36746f, 0.00348f, 0.07915f), new Rect(0.8627f, 0.05554f, 0.00328f, 0.07916f) };
        static readonly Rect[] DwAPile = { new Rect(0.1154f, 0.2823f, 0.00189f, 0.16686f), new Rect(0.21146f, 0.39078f, 0.00524f, 0.16687f), new Rect(0.21961f, 0.39078f, 0.00154f, 0.1677f), new Rect(0.61489f, 0.34899f, 0.00356f, 0.16687f), new Rect(0.62137f, 0.34899f, 0.0044f, 0.1677f), new Rect(0.62687f, 0.61277f, 0.00356f, 0.16687f), new Rect(0.8007f, 0.14451f, 0.00297f, 0.1677f) };
        static readonly Rect[] DwACap = { new Rect(0.83294f, 0.67439f, 0.00524f, 0.00524f), new Rect(0.9301f, 0.13571f, 0.0044f, 0.0044f) };
        static readonly Rect[] DwETop = { new Rect(0.2149f, 0.8378f, 0.00798f, 0.08017f), new Rect(0.46389f, 0.8029f, 0.00817f, 0.08255f), new Rect(0.55188f, 0.84078f, 0.00776f, 0.08017f), new Rect(0.57759f, 0.82917f, 0.00785f, 0.08255f), new Rect(0.644f, 0.82357f, 0.00785f, 0.08255f), new Rect(0.68552f, 0.82128f, 0.00817f, 0.08255f), new Rect(0.72171f, 0.82148f, 0.00785f, 0.08255f), new Rect(0.73288f, 0.82148f, 0.00785f, 0.08255f), new Rect(0.88049f, 0.83387f, 0.00785f, 0.08255f), new Rect(0.91199f, 0.28611f, 0.00764f, 0.08255f), new Rect(0.92295f, 0.28611f, 0.00566f, 0.0813f), new Rect(0.92383f, 0.55718f, 0.00566f, 0.08036f) };
        static readonly Rect[] DwEBottom = { new Rect(0.00841f, 0.83414f, 0.00785f, 0.08255f), new Rect(0.387f, 0.8117f, 0.00817f, 0.08255f), new Rect(0.56642f, 0.82917f, 0.00785f, 0.08255f), new Rect(0.6982f, 0.82139f, 0.00817f, 0.08255f), new Rect(0.74457f, 0.82139f, 0.00785f, 0.08255f), new Rect(0.85789f, 0.83858f, 0.00764f, 0.08255f), new Rect(0.86885f, 0.83858f, 0.00776f, 0.08017f), new Rect(0.90959f, 0.79751f, 0.00798f, 0.08017f), new Rect(0.92163f, 0.4001f, 0.00566f, 0.0813f) };
        static readonly Rect[] DwESide = { new Rect(0.08507f, 0.88984f, 0.00146f, 0.08255f), new Rect(0.31896f, 0.73718f, 0.00114f, 0.08255f), new Rect(0.63948f, 0.74915f, 0.00114f, 0.08255f), new Rect(0.63948f, 0.83502f, 0.00114f, 0.08255f), new Rect(0.97117f, 0.79751f, 0.00146f, 0.08255f), new Rect(0.97117f, 0.88338f, 0.00139f, 0.08255f), new Rect(0.97491f, 0.43758f, 0.00141f, 0.08017f), new Rect(0.975f, 0.28611f, 0.00114f, 0.08255f), new Rect(0.97588f, 0.88338f, 0.00114f, 0.08255f), new Rect(0.97662f, 0.5613f, 0.00114f, 0.08255f), new Rect(0.97666f, 0.17923f, 0.00114f, 0.08255f), new Rect(0.97938f, 0.67013f, 0.00114f, 0.08255f) };
        static readonly Rect[] DwEEnd = { new Rect(0.07836f, 0.99153f, 0.00114f, 0.00565f), new Rect(0.10562f, 0.98925f, 0.00114f, 0.00817f), new Rect(0.4183f, 0.98399f, 0.00141f, 0.00797f), new Rect(0.44852f, 0.99033f, 0.00114f, 0.00763f), new Rect(0.48931f, 0.9894f, 0.00114f, 0.00817f), new Rect(0.49376f, 0.9894f, 0.00114f, 0.00817f), new Rect(0.56033f, 0.98934f, 0.00114f, 0.00817f), new Rect(0.57811f, 0.98872f, 0.00139f, 0.00785f), new Rect(0.67876f, 0.9849f, 0.00141f, 0.00797f), new Rect(0.77377f, 0.98843f, 0.00139f, 0.00785f), new Rect(0.99354f, 0.50339f, 0.00146f, 0.00785f), new Rect(0.99373f, 0.73707f, 0.00146f, 0.00785f) };
        static readonly Rect[] DwEBase = { new Rect(0.15769f, 0.64807f, 0.00478f, 0.16042f), new Rect(0.60375f, 0.6496f, 0.00478f, 0.16041f), new Rect(0.61185f, 0.6496f, 0.00478f, 0.16041f), new Rect(0.79984f, 0.00166f, 0.00478f, 0.16042f), new Rect(0.80284f, 0.60139f, 0.00478f, 0.16042f), new Rect(0.80488f, 0.4001f, 0.00478f, 0.16042f) };

        // the game's pier wood, copied once per material name; the names noted as not loaded
        static readonly Dictionary<string, Material> _dockMats = new Dictionary<string, Material>();
        /// <summary>
        /// Both this set and the material cache are static, so cached copies and missing-wood notes
        /// last for the whole session, across every call.
        /// </summary>
        static readonly HashSet<string> _dockMatNoted = new HashSet<string>();
        /// <summary>
        /// A string hash that starts at 17 and multiplies by 31 per character, wrapping on
        /// overflow. null hashes like the empty string, to 17. For "ab": 17*31+97 = 624, then
        /// 624*31+98 = 19442.
        /// </summary>
        static int DockSeed(string s) { unchecked { int h = 17; foreach (char c in s ?? "") h = h * 31 + c; return h; } }
        /// <summary>
        /// Picks any entry of the table with equal chance.
        /// </summary>
        static Rect DockPick(Rect[] a, System.Random rnd) { return a[rnd.Next(a.Length)]; }
        // a piece's own wood window: (alongM, acrossM) metres of the region at perM of the map per
        // metre (or, with no perM, the region's whole height along), placed in it at random
        static Rect DockWindow(Rect isl, float alongM, float acrossM, float perM, System.Random rnd)
        {
            // With perM set, the window spans alongM * perM of the map along and acrossM * perM
            // across, clipped to the region. With perM 0, the scale is chosen so the window fills
            // the region's height exactly. For example, a region 0.04098 high with alongM 2 and
            // perM 0 gives per 0.02049 and a window height of 0.04098.
            float per = perM > 0f ? perM : isl.height / Mathf.Max(0.01f, alongM);
            float h = Mathf.Min(isl.height, alongM * per), w = Mathf.Min(isl.width, acrossM * per);
            // The leftover room on each axis is used at random, so the window always lies wholly
            // inside the region.
            return new Rect(isl.xMin + (float)rnd.NextDouble() * (isl.width - w),
                            isl.yMin + (float)rnd.NextDouble() * (isl.height - h), w, h);
        }

        // The game's wood for a pier: the Emerald pier's 'buildings_E_paint' (with the timber
        // piers' poles where those are loaded), or the timber piers' 'buildings_A_paint'. Null,
        // with the reason said, where the wood is not loaded; the caller then builds in its own.
        static DockWood GameDockWood(bool emerald, float gameScale, out string said)
        {
            string issue = "";
            // per turns the game scale into a multiplier on the map's per-metre scale. gameScale
            // 0.5 gives 2, so each metre covers twice as much of the map. Scales below 0.1 are
            // held at 0.1.
            float per = 1f / Mathf.Max(0.1f, gameScale);
            // The timber material is looked up in both branches, since the emerald branch borrows
            // its poles for the piles when it is loaded.
            var timberMat = GameDockMat("buildings_A_paint", "buildings A paint", ref issue);   // outpost pier
            var w = new DockWood();
            if (emerald)
            {
                var emeraldMat = GameDockMat("buildings_E_paint", "buildings E paint", ref issue);
                // When a lookup fails, issue holds its note. If that name was already noted in an
                // earlier call, issue stays empty and the generic sentence is used instead.
                if (emeraldMat == null) { said = issue.Length > 0 ? issue : "in our own wood (the game's Emerald pier wood not loaded)"; return null; }
                w.boards = emeraldMat; w.timber = emeraldMat;
                w.top = DwETop; w.bottom = DwEBottom; w.side = DwESide; w.end = DwEEnd;
                // In the emerald wood, beams and their end faces share the base regions.
                w.beam = DwEBase; w.beamEnd = DwEBase; w.perM = DwEPerM * per;
                if (timberMat != null) { w.piles = timberMat; w.pile = DwAPile; w.cap = DwACap; w.pilePerM = DwAPerM * per; }
                else { w.piles = emeraldMat; w.pile = DwEBase; w.cap = DwEBase; w.pilePerM = w.perM; }
                said = "in the game's Emerald pier wood ('buildings_E_paint' planks, the base's dark brown under them, "
                    + (timberMat != null ? "the timber piers' poles" : "piles in the base's brown") + ")";
                return w;
            }
            if (timberMat == null) { said = issue.Length > 0 ? issue : "in our own wood (the game's timber pier wood not loaded)"; return null; }
            w.boards = timberMat; w.timber = timberMat; w.piles = timberMat;
            w.top = DwATop; w.bottom = DwABottom; w.side = DwASide; w.end = DwAEnd;
            w.beam = DwABeam; w.beamEnd = DwAEnd; w.pile = DwAPile; w.cap = DwACap;
            w.perM = DwAPerM * per; w.pilePerM = w.perM;
            // The half-scale remark is added for any gameScale under 0.99, so WoodPierLeg's 0.5
            // always gets it.
            said = "in the game's timber pier wood ('buildings_A_paint' planks, stringers and poles"
                + (gameScale < 0.99f ? ", at the Aestrin piers' half scale)" : ")");
            return w;
        }

        static Material GameDockMat(string matName, string texName, ref string note)
        {
            Material mat;
            // A cached copy is returned at once. A destroyed one compares equal to null in Unity,
            // so it is searched for again.
            if (_dockMats.TryGetValue(matName, out mat) && mat != null) return mat;
            Material src = null;
            try
            {
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    // A material matches by name, ignoring the ' (Instance)' suffix that Unity
                    // gives runtime copies. Its main texture must also start with texName,
                    // ignoring case, and be 8192 x 8192. The first match is used.
                    if (m == null || m.name.Replace(" (Instance)", "") != matName) continue;
                    var tex0 = m.mainTexture;
                    if (tex0 == null || !tex0.name.StartsWith(texName, StringComparison.OrdinalIgnoreCase) ||
                        tex0.width != 8192 || tex0.height != 8192) continue;
                    src = m; break;
                }
            }
            catch (Exception) { src = null; }
            if (src == null)
            {
                // HashSet.Add returns false for a name already noted, so each missing name is
                // added to the note once per session, after a '; ' when the note already has text.
                if (_dockMatNoted.Add(matName))
                    note = note + (note.Length > 0 ? "; " : "") + "the game's pier wood '" + matName + "' is not loaded now (our own wood instead)";
                return null;
            }
            // The match is copied so our pier never changes the game's material, and the copy is
            // cached under the material's name.
            mat = new Material(src) { name = "martello tower dock wood (" + matName + ")" };
            _dockMats[matName] = mat;
            return mat;
        }

        // ----------------------------------------------------------------- the pier head's bank steps
        //
        // A stair up the bank from the pier's deck, where the bank rises steeply enough: its run
        // reaches the point of the steepest climb within 20 m, in steps of about 18 cm, with a
        // walking ramp and a top box for colliders, and an iron-style handrail on posts each side.
        public static string DalkeyBankSteps(Transform frame, Shader sh, float deck, float halfW,
            Func<float, float, float> groundAt)
        {
            // slope starts below any real value, so the first sample always sets u. Samples run
            // from 0.5 m to 20 m in 12.5 cm steps, 157 in all.
            float slope = -1f, u = 0f;
            for (float x = 0.5f; x <= 20f; x += 0.125f)
            {
                // The ground here is the highest of three samples across the stair, at its centre
                // and at both edges.
                float ground = Mathf.Max(groundAt(0f, x), Mathf.Max(groundAt(-halfW, x), groundAt(halfW, x)));
                // 'slope' is the greatest rise per metre, from the deck to 5 cm above the highest
                // of three ground samples across the width. 'u' is the distance where that slope
                // occurs.
                float s = (ground + 0.05f - deck) / x;
                // A steeper slope farther out replaces the earlier one, so u ends where the line
                // from the deck climbs steepest, which is not always where the ground is highest.
                if (s > slope) { slope = s; u = x; }
            }
            // Under a slope of 0.12, about 7 degrees, nothing is built and the message gives the
            // angle; 57.29578 converts radians to degrees.
            if (slope < 0.12f) return "no steps at the pier's head (the bank climbs only " + (Mathf.Atan(Mathf.Max(0f, slope)) * 57.29578f).ToString("F0") + " degrees)";
            float rise = slope * u;
            // At least two steps of about 18 cm. If the ground at u = 6 m is 2.15 m above the
            // deck, slope is 0.367 and rise is 2.2 m. That gives 12 steps of 18.3 cm each, 50 cm
            // deep.
            int n = Mathf.Max(2, Mathf.RoundToInt(rise / 0.18f));
            // riseD and runn are each step's height and depth, so n steps exactly cover the rise
            // and the run to u.
            float riseD = rise / n, runn = u / n;
            var ctx = new Ctx { mats = new Mats(sh) };
            var o = new GameObject("pier head steps (Martello Tower)").transform;
            o.SetParent(frame, false);
            // pm and pk hold treads in two tones, and em holds the rails and posts. The at helper
            // maps (along, across, up) to a point in the frame, because the holder sits unturned
            // at the frame's origin.
            Mesher pm = new Mesher(1f), pk = new Mesher(1f), em = new Mesher(1f);
            Vector3 up = Vector3.up, fw = Vector3.forward, rt = Vector3.right;
            var at = new Func<float, float, float, Vector3>((s, x, y) => fw * s + rt * x + up * y);
            // Treads deeper than 34 cm are made of two boards. Each board is 1 cm shorter than its
            // slot, leaving a gap; with runn 0.5, parts is 2 and each board is 0.24 m deep.
            int parts = runn > 0.34f ? 2 : 1;
            float runD = runn / parts;
            for (int i = 0; i < n; i++)
            {
                // Tread i has its top at deck + (i + 1) * riseD, so the first tread is already one
                // riser up and the last reaches deck + rise.
                float y = deck + (i + 1) * riseD;
                for (int k = 0; k < parts; k++)
                {
                    // Boards sit at the centres of their slots along the run, and about one in
                    // three goes to pk for the second tone.
                    float s = i * runn + (k + 0.5f) * runD;
                    ((ctx.rnd.Next(3) == 0 ? pk : pm))
                        .Beam(at(s, -halfW, y - 0.025f), at(s, halfW, y - 0.025f), up * 0.025f, fw * (runD * 0.5f - 0.005f), ctx.Off());
                }
            }
            // hand rails up the bank
            float postMax = 0f;
            // The two sides mirror each other at x = +-(halfW + 0.03), just outside the treads.
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * (halfW + 0.03f);
                // A stringer 28 cm deep and 6 cm wide follows the step line on each side from the
                // deck to u, its centre 19 cm under the line of the first tread's top.
                em.Beam(at(0f, x, deck + riseD - 0.19f), at(u, x, deck + rise + riseD - 0.19f), up * 0.14f, rt * 0.03f, ctx.Off());
                // Short posts stand every 1.5 m, from 0.9 m up to 0.3 m before u. Each goes 0.3 m
                // into the ground and rises to 33 cm under the step line. A post whose top would
                // be less than 30 cm above the ground is left out, and postMax records the tallest
                // height above ground.
                for (float s = 0.9f; s < u - 0.3f; s += 1.5f)
                {
                    float y = deck + riseD + slope * s - 0.33f;
                    float ground = groundAt(x, s);
                    if (y - ground < 0.3f) continue;
                    em.Beam(at(s, x, ground - 0.3f), at(s, x, y), fw * 0.05f, rt * 0.05f, ctx.Off());
                    postMax = Mathf.Max(postMax, y - ground);
                }
                // Three rail posts stand near the foot, in the middle and near the top. Each runs
                // from 0.25 m under the lower of the ground and the deck-to-u line up to 0.92 m
                // over the step line.
                foreach (float s in new[] { 0.12f, u * 0.5f, u - 0.12f })
                {
                    float y = Mathf.Min(groundAt(x, s), deck + slope * s) - 0.25f;
                    em.Beam(at(s, x, y), at(s, x, deck + riseD + slope * s + 0.92f), fw * 0.04f, rt * 0.04f, ctx.Off());
                }
                // The handrail joins the three post tops, 7 cm deep and wide, from 0.08 m in to
                // 0.08 m short of u.
                em.Beam(at(0.08f, x, deck + riseD + slope * 0.08f + 0.92f), at(u - 0.08f, x, deck + riseD + slope * (u - 0.08f) + 0.92f), up * 0.035f, rt * 0.035f, ctx.Off());
            }
            // The walking ramp starts one tread back on the deck and ends one tread short of u, at
            // the full rise. Its slope is rise / u, the same as 'slope'.
            Ramp(o, "pier head steps walk", at(-runn, 0f, deck + 0.02f), at(u - runn, 0f, deck + rise), rt, 2f * halfW, 0.3f);
            // A top box one tread deep and 22 cm thick, its top at the full rise, sits under the
            // last tread, which spans from u - runn to u at that height.
            Box(o, "pier head steps top", at(u - runn * 0.5f, 0f, deck + rise - 0.11f), fw, up, new Vector3(2f * halfW, 0.22f, runn));
            // As on the pier leg, a mesher that got no geometry makes no child.
            pm.Make(o, "boards", ctx.mats.boardsA, true, false);
            pk.Make(o, "boards (2)", ctx.mats.boardsB, true, false);
            em.Make(o, "timber", ctx.mats.timber, true, false);
            // The summary gives heights and depths in whole centimetres and angles in whole
            // degrees. It adds the tallest post height only when a short post was built.
            return "steps at the pier's head: " + n + " (" + (riseD * 100f).ToString("F0") + " cm up, "
                + (runn * 100f).ToString("F0") + " cm deep), " + u.ToString("F1") + " m up the bank at "
                + (Mathf.Atan(slope) * 57.29578f).ToString("F0") + " degrees, " + rise.ToString("F1") + " m high"
                + (postMax > 0f ? ", standing up to " + postMax.ToString("F1") + " m off the ground" : "");
        }
        /// <summary>
        /// Public and static, so every caller shares it. In the code shown only index 5 is read, as
        /// the deck height in the frame.
        /// </summary>
        public static float[] Dock = { 0f, 0f, 9.6f, -19f, 9f, 2f, 2.6f, 3.2f };    // the dock's layout; [5] is its deck height

        // ----------------------------------------------------------------- mesh builders

        // Builds a mesh from beams, logs, slabs and grids, its UVs in metres over tileMetres.
        sealed class Mesher
        {
            /// <summary>
            /// Metres of surface per texture repeat, never below 5 cm. Vertices, normals, UVs and
            /// indices are kept in parallel lists with no vertex shared between faces, so every
            /// face is flat shaded.
            /// </summary>
            readonly float _tile;
            readonly List<Vector3> _v = new List<Vector3>();
            readonly List<Vector3> _n = new List<Vector3>();
            readonly List<Vector2> _uv = new List<Vector2>();
            readonly List<int> _t = new List<int>();

            public Mesher(float tileMetres) { _tile = Mathf.Max(0.05f, tileMetres); }

            /// <summary>
            /// Triangle count, at three indices per triangle.
            /// </summary>
            public int Tris { get { return _t.Count / 3; } }

            public void TriUV(Vector3 a, Vector3 b, Vector3 c, Vector2 ta, Vector2 tb, Vector2 tc)
            {
                // A triangle with no area is dropped. Otherwise its three vertices get the face's
                // own normal and the given UVs, in the order passed.
                Vector3 nrm = Vector3.Cross(b - a, c - a);
                if (nrm.sqrMagnitude < 1e-12f) return;
                nrm.Normalize();
                int i0 = _v.Count;
                _v.Add(a); _v.Add(b); _v.Add(c);
                _n.Add(nrm); _n.Add(nrm); _n.Add(nrm);
                _uv.Add(ta); _uv.Add(tb); _uv.Add(tc);
                _t.Add(i0); _t.Add(i0 + 1); _t.Add(i0 + 2);
            }

            // a box from a to b, 'up' and 'side' its half extents, its long faces grained along it
            public void Beam(Vector3 a, Vector3 b, Vector3 up, Vector3 side, Vector2 off)
            {
                Vector3 run = b - a;
                // Zero-length runs and zero half extents give nothing. up and side are half
                // extents, so a beam with up 0.025 is 5 cm thick. The four long faces are grained
                // along the run, and the two ends along up.
                if (run.sqrMagnitude < 1e-6f || up.sqrMagnitude < 1e-8f || side.sqrMagnitude < 1e-8f) return;
                Vector3 grain = run.normalized, mid = (a + b) * 0.5f;
                Vector3 a0 = a - up - side, a1 = a - up + side, a2 = a + up + side, a3 = a + up - side;
                Vector3 b0 = b - up - side, b1 = b - up + side, b2 = b + up + side, b3 = b + up - side;
                Face(a0, a1, b1, b0, mid, grain, off);
                Face(a1, a2, b2, b1, mid, grain, off);
                Face(a2, a3, b3, b2, mid, grain, off);
                Face(a3, a0, b0, b3, mid, grain, off);
                Face(a0, a3, a2, a1, mid, up.normalized, off);
                Face(b0, b1, b2, b3, mid, up.normalized, off);
            }

            // a quad facing away from centre
            void Face(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 centre, Vector3 grain, Vector2 off)
            {
                // The normal comes from the first corner, or from the second if that one is
                // degenerate. It is flipped when it points towards the centre, so each face looks
                // outward whatever order its corners came in.
                Vector3 nrm = Vector3.Cross(p1 - p0, p3 - p0);
                if (nrm.sqrMagnitude < 1e-12f) nrm = Vector3.Cross(p2 - p1, p0 - p1);
                if (nrm.sqrMagnitude < 1e-12f) return;
                nrm.Normalize();
                if (Vector3.Dot(nrm, (p0 + p1 + p2 + p3) * 0.25f - centre) < 0f) nrm = -nrm;
                Quad(p0, p1, p2, p3, nrm, grain, off);
            }

            // a quad with its UVs projected on its own plane, V along the grain
            void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 nrm, Vector3 grain, Vector2 off)
            {
                // u lies across the grain in the face's plane and v along it. If the grain is
                // parallel to the normal, world up and then world right stand in for it.
                Vector3 u = Vector3.Cross(nrm, grain);
                if (u.sqrMagnitude < 1e-8f) u = Vector3.Cross(nrm, Vector3.up);
                if (u.sqrMagnitude < 1e-8f) u = Vector3.Cross(nrm, Vector3.right);
                u.Normalize();
                Vector3 v = Vector3.Cross(u, nrm).normalized;
                QuadUV(p0, p1, p2, p3, nrm, Project(p0, u, v, off), Project(p1, u, v, off),
                    Project(p2, u, v, off), Project(p3, u, v, off));
            }

            Vector2 Project(Vector3 p, Vector3 u, Vector3 v, Vector2 off)
            {
                // UVs are the point's position along u and v, divided by the tile size and shifted
                // by off. Faces of one mesh with the same offset therefore continue each other's
                // texture, and different offsets vary the grain.
                return new Vector2(Vector3.Dot(p, u) / _tile + off.x, Vector3.Dot(p, v) / _tile + off.y);
            }

            void QuadUV(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 nrm,
                Vector2 t0, Vector2 t1, Vector2 t2, Vector2 t3)
            {
                // The four vertices all get the one normal. The two triangles are wound according
                // to which way the corners turn about that normal, so a quad given in either order
                // faces the same way.
                int i0 = _v.Count;
                _v.Add(p0); _v.Add(p1); _v.Add(p2); _v.Add(p3);
                for (int k = 0; k < 4; k++) _n.Add(nrm);
                _uv.Add(t0); _uv.Add(t1); _uv.Add(t2); _uv.Add(t3);
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), nrm) > 0f)
                {
                    _t.Add(i0); _t.Add(i0 + 1); _t.Add(i0 + 2);
                    _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 3);
                }
                else
                {
                    _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 1);
                    _t.Add(i0); _t.Add(i0 + 3); _t.Add(i0 + 2);
                }
            }

            // a flat slab of the given outline (x, z), its top at yTop
            public void Slab(List<Vector2> poly, float yTop, float thick, Vector2 grain, Vector2 off)
            {
                // A slab needs at least three corners, and poly's y values become z. mid, the
                // average of all top and bottom corners, is used to turn the side faces outward.
                int n = poly.Count;
                if (n < 3) return;
                var top = new Vector3[n];
                var bottom = new Vector3[n];
                Vector3 mid = Vector3.zero;
                for (int i = 0; i < n; i++)
                {
                    top[i] = new Vector3(poly[i].x, yTop, poly[i].y);
                    bottom[i] = new Vector3(poly[i].x, yTop - thick, poly[i].y);
                    mid += top[i] + bottom[i];
                }
                mid /= 2 * n;
                Vector3 g = new Vector3(grain.x, 0f, grain.y);
                // Top and bottom are fans, so the outline must be convex. Each side face is
                // grained along its own edge, and repeated corners are skipped.
                Fan(top, Vector3.up, g, off);
                Fan(bottom, Vector3.down, g, off);
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    Vector3 edge = top[j] - top[i];
                    if (edge.sqrMagnitude < 1e-8f) continue;
                    Face(top[i], top[j], bottom[j], bottom[i], mid, edge.normalized, off);
                }
            }

            // a convex polygon as a fan, wound to face 'normal'
            void Fan(Vector3[] p, Vector3 normal, Vector3 grain, Vector2 off)
            {
                // UVs are projected on the polygon's plane with v along the grain, falling back to
                // world right or forward when the grain is parallel to the normal.
                Vector3 u = Vector3.Cross(normal, grain);
                if (u.sqrMagnitude < 1e-8f) u = Vector3.Cross(normal, Vector3.right);
                if (u.sqrMagnitude < 1e-8f) u = Vector3.Cross(normal, Vector3.forward);
                u.Normalize();
                Vector3 v = Vector3.Cross(u, normal).normalized;
                int i0 = _v.Count;
                foreach (var q in p)
                {
                    _v.Add(q);
                    _n.Add(normal);
                    _uv.Add(Project(q, u, v, off));
                }
                // The summed turn of the fan's triangles about the normal picks the index order,
                // so the fan faces normal whichever way its points were listed.
                float wind = 0f;
                for (int i = 1; i + 1 < p.Length; i++)
                    wind += Vector3.Dot(Vector3.Cross(p[i] - p[0], p[i + 1] - p[0]), normal);
                for (int i = 1; i + 1 < p.Length; i++)
                {
                    if (wind > 0f) { _t.Add(i0); _t.Add(i0 + i); _t.Add(i0 + i + 1); }
                    else { _t.Add(i0); _t.Add(i0 + i + 1); _t.Add(i0 + i); }
                }
            }

            // a round log of the given sides from a to b, capped at both ends
            public void Log(Vector3 a, Vector3 b, float r, int sides, Vector2 off)
            {
                Vector3 dir = b - a;
                float len = dir.magnitude;
                if (len < 0.001f || sides < 3) return;
                dir /= len;
                // e and f span the plane across the log. World right replaces up for a nearly
                // vertical log, so the cross product does not vanish.
                Vector3 e = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                Vector3 f = Vector3.Cross(dir, e);
                float circ = 2f * Mathf.PI * r;
                // U runs round the log in metres of circumference and V along it in metres, both
                // over the tile size. V starts at point a's position along the log's axis, so logs
                // on one line continue each other's grain.
                float v0 = Vector3.Dot(a, dir) / _tile + off.y, v1 = v0 + len / _tile;
                var ringA = new Vector3[sides];
                var ringB = new Vector3[sides];
                for (int k = 0; k < sides; k++)
                {
                    float ang0 = k * 2f * Mathf.PI / sides, ang1 = (k + 1) * 2f * Mathf.PI / sides;
                    Vector3 p = (e * Mathf.Cos(ang0) + f * Mathf.Sin(ang0)) * r;
                    Vector3 q = (e * Mathf.Cos(ang1) + f * Mathf.Sin(ang1)) * r;
                    ringA[k] = a + p;
                    ringB[k] = b + p;
                    float u0 = off.x + circ * k / sides / _tile, u1 = off.x + circ * (k + 1) / sides / _tile;
                    // Each side is a quad whose single normal points through the middle of its
                    // edge, so the log looks faceted.
                    QuadUV(a + p, a + q, b + q, b + p, (p + q).normalized,
                        new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1));
                }
                // Both ends are closed with fans facing outward along the log.
                Fan(ringA, -dir, e, off);
                Fan(ringB, dir, e, off);
            }

            // a grid of points with their own UVs, wound to face up
            public void Grid(Vector3[,] p, Vector2[,] uv)
            {
                // Points are laid out row by row with every normal up; p and uv must have the same
                // dimensions.
                int rows = p.GetLength(0), cols = p.GetLength(1), i0 = _v.Count;
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        _v.Add(p[r, c]);
                        _n.Add(Vector3.up);
                        _uv.Add(uv[r, c]);
                    }
                for (int r = 0; r + 1 < rows; r++)
                    for (int c = 0; c + 1 < cols; c++)
                    {
                        int a = i0 + r * cols + c, b = a + cols, d = b + 1, e = a + 1;
                        // Each cell is split along its diagonal from (r, c) to (r + 1, c + 1). The
                        // order is chosen by the sign of the cross product's y, so each cell faces
                        // up.
                        if (Vector3.Cross(p[r + 1, c] - p[r, c], p[r + 1, c + 1] - p[r, c]).y > 0f)
                        {
                            _t.Add(a); _t.Add(b); _t.Add(d);
                            _t.Add(a); _t.Add(d); _t.Add(e);
                        }
                        else
                        {
                            _t.Add(a); _t.Add(d); _t.Add(b);
                            _t.Add(a); _t.Add(e); _t.Add(d);
                        }
                    }
            }

            public Mesh ToMesh(string name, bool smooth)
            {
                var m = new Mesh { name = "martello tower " + name };
                // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices
                // reach only 65535.
                if (_v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
                m.SetVertices(_v);
                m.SetNormals(_n);
                m.SetUVs(0, _uv);
                m.SetTriangles(_t, 0);
                // smooth recomputes normals from the triangles, but with no vertices shared across
                // faces each face keeps its own flat normal.
                if (smooth) m.RecalculateNormals();
                m.RecalculateBounds();
                return m;
            }

            public GameObject Make(Transform parent, string name, Material mat, bool shadows, bool smooth)
            {
                // With no geometry or no material, nothing is made and null is returned, so
                // callers can call Make on a mesher that was never used.
                if (_v.Count == 0 || mat == null) return null;
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = ToMesh(name, smooth);
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                // Shadows stay on unless asked off; the new mesh belongs to this object alone.
                if (!shadows) mr.shadowCastingMode = ShadowCastingMode.Off;
                return go;
            }
        }

        // our own materials: timber, two tones of deck boards, piles, and the trail
        sealed class Mats
        {
            /// <summary>
            /// One set of materials per Ctx; each wood material wears a 256-pixel procedural
            /// texture.
            /// </summary>
            public readonly Material timber, boardsA, boardsB, piles, trail, trailSolid;
            public readonly string Said;

            /// <summary>
            /// Every construction paints six textures from fixed seeds 31 to 35, so every set looks
            /// the same but each one costs the full painting again.
            /// </summary>
            public Mats(Shader sh)
            {
                // Uses the given shader, else Standard. With neither, construction throws, and
                // PlaceGameMoorings' catch turns that into a warning.
                Shader s = sh != null ? sh : Shader.Find("Standard");
                if (s == null) throw new Exception("no shader to draw with");
                timber = Mat(s, Wood(256, new Color32(104, 95, 84, 255), 31, 0.45f), "timber");
                boardsA = Mat(s, Wood(256, new Color32(121, 110, 96, 255), 32, 0.55f), "boards");
                boardsB = Mat(s, Wood(256, new Color32(112, 102, 90, 255), 33, 0.5f), "boards 2");
                piles = Mat(s, Wood(256, new Color32(78, 70, 62, 255), 34, 0.2f), "piles");
                string how;
                trail = TrailMat(s, TrailTex(128, 256, 35, false), out how);
                // trailSolid copies the trail material with all its cut-out settings and swaps in
                // the solid texture. That texture's alpha is 1 throughout, so none of it is cut.
                trailSolid = new Material(trail) { name = "martello tower trail (packed earth)" };
                trailSolid.mainTexture = TrailTex(256, 256, 35, true);
                // Said sums up which shader was used and how the trail material was made.
                Said = "materials made with the shader '" + s.name
                    + "' (weathered grey-brown timber, deck boards in two tones); the trail " + how + ".";
            }
        }

        /// <summary>
        /// Per-build state: our materials, a random source with a fixed seed, and the warnings
        /// gathered for the summary.
        /// </summary>
        sealed class Ctx
        {
            public Mats mats;
            /// <summary>
            /// Seeded with 1812, so every build draws the same sequence. Draws happen in build
            /// order, so adding one anywhere shifts every pick after it.
            /// </summary>
            public readonly System.Random rnd = new System.Random(1812);
            public readonly List<string> notes = new List<string>();

            // a random texture offset, so neighbouring pieces do not show the same grain
            public Vector2 Off() { return new Vector2((float)rnd.NextDouble() * 5f, (float)rnd.NextDouble() * 5f); }
        }

        // the game's pier wood for a pier of ours: its materials and the map regions of each kind of face
        sealed class DockWood
        {
            /// <summary>
            /// Materials per role and the map regions per kind of face. perM is the map span per
            /// metre for boards and timber, and pilePerM is the same for piles.
            /// </summary>
            public Material boards, timber, piles;
            public Rect[] top, bottom, side, end, beam, beamEnd, pile, cap;
            public float perM, pilePerM;
        }

        // Builds beams and logs in the game's pier wood (each face on a random window of its
        // region); with no such wood, it builds them as a plain Mesher in our own.
        sealed class PierMesher
        {
            /// <summary>
            /// The role decides which regions the long faces use and which material Make picks.
            /// </summary>
            public const int Boards = 0;
            public const int Timber = 1;
            public const int Piles = 2;

            readonly Mesher _plain;
            readonly DockWood _w;
            readonly int _role;
            readonly System.Random _rnd;
            readonly List<Vector3> _v = new List<Vector3>();
            readonly List<Vector3> _n = new List<Vector3>();
            readonly List<Vector2> _uv = new List<Vector2>();
            readonly List<int> _t = new List<int>();

            /// <summary>
            /// With no wood, every call is forwarded to a plain Mesher and the lists here stay
            /// empty.
            /// </summary>
            public PierMesher(DockWood w, int role, System.Random rnd)
            {
                _w = w;
                _role = role;
                _rnd = rnd;
                if (w == null) _plain = new Mesher(1f);
            }

            // a quad facing away from centre, mapped to a window of one of the regions
            void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 centre, Rect[] isl, float perM)
            {
                // As in Mesher.Face, the normal is turned away from centre. The UVs are the
                // corners of a window in a random region, with p0 at its minimum corner, the p0-p3
                // edge taken as the length along and p0-p1 as across.
                Vector3 nrm = Vector3.Cross(p1 - p0, p3 - p0);
                if (nrm.sqrMagnitude < 1e-12f) nrm = Vector3.Cross(p2 - p1, p0 - p1);
                if (nrm.sqrMagnitude < 1e-12f) return;
                nrm.Normalize();
                if (Vector3.Dot(nrm, (p0 + p1 + p2 + p3) * 0.25f - centre) < 0f) nrm = -nrm;
                Rect win = DockWindow(DockPick(isl, _rnd), (p3 - p0).magnitude, (p1 - p0).magnitude, perM, _rnd);
                QuadUV(p0, p1, p2, p3, nrm, new Vector2(win.xMin, win.yMin), new Vector2(win.xMax, win.yMin),
                    new Vector2(win.xMax, win.yMax), new Vector2(win.xMin, win.yMax));
            }

            void QuadUV(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 nrm,
                Vector2 t0, Vector2 t1, Vector2 t2, Vector2 t3)
            {
                int i0 = _v.Count;
                _v.Add(p0); _v.Add(p1); _v.Add(p2); _v.Add(p3);
                for (int k = 0; k < 4; k++) _n.Add(nrm);
                _uv.Add(t0); _uv.Add(t1); _uv.Add(t2); _uv.Add(t3);
                // Winding is chosen against the normal, as in Mesher.QuadUV, so corners in either
                // order face the same way.
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), nrm) > 0f)
                {
                    _t.Add(i0); _t.Add(i0 + 1); _t.Add(i0 + 2);
                    _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 3);
                }
                else
                {
                    _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 1);
                    _t.Add(i0); _t.Add(i0 + 3); _t.Add(i0 + 2);
                }
            }

            // a board's top, bottom or side regions by which way its face looks; a beam's own
            Rect[] LongFaces(Vector3 outward)
            {
                // Timber and piles use the beam regions on every long face. A board uses the top
                // or bottom regions when its face points more than about 45 degrees up or down,
                // and the side regions otherwise.
                if (_role != Boards) return _w.beam;
                Vector3 o = outward.normalized;
                if (o.y > 0.7f) return _w.top;
                if (o.y < -0.7f) return _w.bottom;
                return _w.side;
            }

            // a box from a to b; a beam longer than its wood's regions is built in lengths that fit
            public void Beam(Vector3 a, Vector3 b, Vector3 up, Vector3 side, Vector2 off)
            {
                // Without the game's wood this is just Mesher.Beam.
                if (_plain != null) { _plain.Beam(a, b, up, side, off); return; }
                Vector3 run = b - a;
                float len = run.magnitude;
                if (len < 0.001f || up.sqrMagnitude < 1e-8f || side.sqrMagnitude < 1e-8f) return;
                bool board = _role == Boards;
                Vector3 mid = (a + b) * 0.5f;
                int pieces = 1;
                // Boards pass perM 0, so each board face fills its region's whole length whatever
                // the board's length; timber uses the wood's map scale.
                float perM = board ? 0f : _w.perM;
                if (!board)
                {
                    float longest = float.MaxValue;
                    // longest is the length in metres of the shortest beam region at this scale,
                    // and a longer beam is split into equal pieces that each fit. For the timber
                    // wood at half scale, a region 0.07915 high gives about 5.9 m, so a 10 m
                    // stringer is drawn as two 5 m pieces. The 0.0001 keeps an exact multiple from
                    // adding a piece.
                    foreach (Rect r in _w.beam) longest = Mathf.Min(longest, r.height / Mathf.Max(1e-5f, perM));
                    pieces = Mathf.Max(1, Mathf.CeilToInt(len / longest - 0.0001f));
                }
                for (int k = 0; k < pieces; k++)
                {
                    // All pieces face away from the whole beam's midpoint, and there are no faces
                    // at their joins; only the beam's two ends are capped.
                    Vector3 from = a + run * ((float)k / pieces), to = a + run * ((float)(k + 1) / pieces);
                    Vector3 f0 = from - up - side, f1 = from - up + side, f2 = from + up + side, f3 = from + up - side;
                    Vector3 t0 = to - up - side, t1 = to - up + side, t2 = to + up + side, t3 = to + up - side;
                    Quad(f0, f1, t1, t0, mid, LongFaces(-up), perM);
                    Quad(f1, f2, t2, t1, mid, LongFaces(side), perM);
                    Quad(f2, f3, t3, t2, mid, LongFaces(up), perM);
                    Quad(f3, f0, t0, t3, mid, LongFaces(-side), perM);
                }
                // A board's ends use the end regions, at the scale a top region would give over
                // this length. A beam's ends use the beamEnd regions at its own scale.
                float endPerM = board ? DockPick(_w.top, _rnd).height / len : perM;
                Rect[] ends = board ? _w.end : _w.beamEnd;
                Quad(a - up - side, a + up - side, a + up + side, a - up + side, mid, ends, endPerM);
                Quad(b - up - side, b + up - side, b + up + side, b - up + side, mid, ends, endPerM);
            }

            // a pile from a to b, its round wrapped mirrored over one pile region, capped at both ends
            public void Log(Vector3 a, Vector3 b, float r, int sides, Vector2 off)
            {
                // Without the game's wood this is just Mesher.Log.
                if (_plain != null) { _plain.Log(a, b, r, sides, off); return; }
                Vector3 dir = b - a;
                float len = dir.magnitude;
                if (len < 0.001f || sides < 3) return;
                dir /= len;
                Vector3 e = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                Vector3 f = Vector3.Cross(dir, e);
                // One window per pile: its length along the pile and its width the circumference,
                // both at pilePerM and clipped to the region.
                Rect win = DockWindow(DockPick(_w.pile, _rnd), len, 2f * Mathf.PI * r, _w.pilePerM, _rnd);
                var ringA = new Vector3[sides];
                var ringB = new Vector3[sides];
                for (int k = 0; k < sides; k++)
                {
                    float ang0 = k * 2f * Mathf.PI / sides, ang1 = (k + 1) * 2f * Mathf.PI / sides;
                    Vector3 p = (e * Mathf.Cos(ang0) + f * Mathf.Sin(ang0)) * r;
                    Vector3 q = (e * Mathf.Cos(ang1) + f * Mathf.Sin(ang1)) * r;
                    ringA[k] = a + p;
                    ringB[k] = b + p;
                    // U runs to the far side of the window and back as k goes round, 1 - |2k/sides
                    // - 1|, so the first and last sides meet on the same texel. With 8 sides, k =
                    // 0, 4 and 8 give 0, 1 and 0.
                    float u0 = win.xMin + win.width * (1f - Mathf.Abs(2f * k / sides - 1f));
                    float u1 = win.xMin + win.width * (1f - Mathf.Abs(2f * (k + 1) / sides - 1f));
                    QuadUV(a + p, a + q, b + q, b + p, (p + q).normalized, new Vector2(u0, win.yMin),
                        new Vector2(u1, win.yMin), new Vector2(u1, win.yMax), new Vector2(u0, win.yMax));
                }
                Cap(ringA, a, -dir, e, f, r);
                Cap(ringB, b, dir, e, f, r);
            }

            // a pile's end, on an end-grain region
            void Cap(Vector3[] p, Vector3 c, Vector3 normal, Vector3 u, Vector3 v, float r)
            {
                // Each cap uses a random end-grain region. Ring points map about the region's
                // centre, a full radius reaching 0.35 of its width or height, so the cap stays
                // inside the region.
                Rect win = DockPick(_w.cap, _rnd);
                int i0 = _v.Count;
                foreach (var q in p)
                {
                    _v.Add(q);
                    _n.Add(normal);
                    _uv.Add(new Vector2(win.center.x + Vector3.Dot(q - c, u) / r * win.width * 0.35f,
                                        win.center.y + Vector3.Dot(q - c, v) / r * win.height * 0.35f));
                }
                // The winding is picked from the summed turn about the normal, as in Mesher.Fan.
                float wind = 0f;
                for (int i = 1; i + 1 < p.Length; i++)
                    wind += Vector3.Dot(Vector3.Cross(p[i] - p[0], p[i + 1] - p[0]), normal);
                for (int i = 1; i + 1 < p.Length; i++)
                {
                    if (wind > 0f) { _t.Add(i0); _t.Add(i0 + i); _t.Add(i0 + i + 1); }
                    else { _t.Add(i0); _t.Add(i0 + i + 1); _t.Add(i0 + i); }
                }
            }

            // ownMat is used only when this is built in our own wood
            public GameObject Make(Transform parent, string name, Material ownMat, bool shadows, bool smooth)
            {
                // Without the game's wood, ownMat is drawn through the plain Mesher. Otherwise the
                // material comes from the role and ownMat is ignored.
                if (_plain != null) return _plain.Make(parent, name, ownMat, shadows, smooth);
                Material mat = _role == Boards ? _w.boards : _role == Piles ? _w.piles : _w.timber;
                // An empty mesher or a missing material makes nothing and returns null.
                if (_v.Count == 0 || mat == null) return null;
                var mesh = new Mesh { name = "martello tower " + name };
                if (_v.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(_v);
                mesh.SetNormals(_n);
                mesh.SetUVs(0, _uv);
                mesh.SetTriangles(_t, 0);
                if (smooth) mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                if (!shadows) mr.shadowCastingMode = ShadowCastingMode.Off;
                return go;
            }
        }
    }
}
