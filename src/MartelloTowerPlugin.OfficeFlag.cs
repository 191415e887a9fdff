/*
 * Builds three pieces of the island's trade office. It paints a clock dial texture in code, hangs
 * the game's own map pictures on the office walls, and puts up a flag post by the door. The post
 * is built first and stored in _ofpPost. OfpFlagPost then tries a cloth banner made from the
 * game's flag material (OfpFlagOwn). If that material isn't loaded, it falls back to OfpFlagHang,
 * which copies a loaded 'flag M' that OfpFlagFind caches in _ofpFlagKept. Every mesh and material
 * made here is added to _campOwn.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Bare copy of the game's flag, parented under an inactive root that survives scene loads.
        /// Once it is set, OfpFlagHang copies it again without searching.
        /// </summary>
        GameObject _ofpFlagKept;
        /// <summary>
        /// Used with OfpPostX both for sampling the ground and for placing the post.
        /// </summary>
        const float OfpPostZ = 6f;     // the flag post out front: 1.5 m before the front wall (z 4.5, the door's), beside the door

        /// <summary>
        /// Returns an S×S mipmapped dial. u and v run from -1 to 1 across the texture, with +v up,
        /// so twelve o'clock lies at angle π/2. The fixed seed gives the same paper grain on every
        /// call.
        /// </summary>
        static Texture2D OfpDialTex(int S)
        {
            Color32[] px = new Color32[S * S];
            float h = (S - 1) * 0.5f;
            Color pan = new Color(0.16f, 0.14f, 0.12f);
            var rand = new System.Random(9643);
            var segs = new List<Vector4>(); var lws = new List<float>();
            // Tick i sits at angle i·π/6 and runs from radius 0.74 to 0.9.
            for (int i = 0; i < PlayerOnlyLayer; i++) {                                       // the dial's twelve tick-marks, every third one heavier
                float a = i * Mathf.PI / 6f;
                segs.Add(new Vector4(Mathf.Cos(a) * 0.74f, Mathf.Sin(a) * 0.74f, Mathf.Cos(a) * 0.9f, Mathf.Sin(a) * 0.9f));
                lws.Add(i % 3 == 0 ? 0.035f : TcSkirt);
            }
            // Angles here are measured counter-clockwise from +u, so a clockwise angle from twelve
            // becomes π/2 minus it. For example, hb = 90° − 60° = 30°, which puts the long hand's
            // tip at (0.606, 0.35).
            float ha = Mathf.PI * .5f - 305f * Mathf.Deg2Rad, hb = Mathf.PI * .5f - 60f * Mathf.Deg2Rad;          // the two hands at ten past ten (clockwise from twelve)
            // The short, thick hand (length 0.48, width 0.03) is followed by the long, thin one
            // (0.70, 0.018).
            segs.Add(new Vector4(0, 0, Mathf.Cos(ha) * 0.48f, Mathf.Sin(ha) * 0.48f)); lws.Add(0.03f);
            segs.Add(new Vector4(0, 0, Mathf.Cos(hb) * 0.70f, Mathf.Sin(hb) * 0.70f)); lws.Add(0.018f);
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // d is the distance from the centre in dial radii. It reaches about 1.41 in the
                // corners.
                float u = (x - h) / h, v = (y - h) / h, d = Mathf.Sqrt(u * u + v * v);
                // The paper tone gets up to 3% per-pixel grain and darkens by 10%·d² toward the
                // rim.
                Color pan0 = new Color(0.84f, 0.79f, 0.68f) * (0.97f + 0.03f * (float)rand.NextDouble()) * (1f - 0.10f * d * d);
                float ink = 0f;                                        // the dial's rim line
                // The rim ring is drawn wherever d lies within TcLip of 0.93.
                if (Mathf.Abs(d - 0.93f) < TcLip) ink = 1f;
                for (int s = 0; s < segs.Count; s++)
                {
                    Vector4 g = segs[s]; Vector2 p = new Vector2(g.x, g.y), q = new Vector2(g.z, g.w), P = new Vector2(u, v), pq = q - p;
                    // t is clamped to the segment, so pixels past either end measure to the
                    // endpoint. The 1e-6 floor guards a zero-length segment.
                    float t = Mathf.Clamp01(Vector2.Dot(P - p, pq) / Mathf.Max(1e-6f, pq.sqrMagnitude));   // the segment's closest point to this pixel
                    float dist = Vector2.Distance(P, p + pq * t);
                    // Soft edge: a pixel exactly at the line's half-width gets 0.5 ink, and the
                    // ink ramps to 0 or 1 over one TcLip. Max keeps the darkest of all overlapping
                    // marks.
                    ink = Mathf.Max(ink, Mathf.Clamp01((lws[s] - dist) / TcLip + 0.5f));
                }
                if (d < CreekFilm) ink = 1f;                            // the centre pin
                // The ink blends each pixel from the paper tone to the dark colour pan.
                pan0 = Color.Lerp(pan0, pan, ink);
                pan0.a = 1f; px[y * S + x] = pan0;
            }
            // Apply(true, true) builds the mipmaps and then drops the CPU copy, so the pixels
            // can't be read or changed after this. Clamp stops the rim bleeding across edges.
            Texture2D tx = new Texture2D(S, S, TextureFormat.RGB24, true) { name = "tamarack camp office clock dial" };
            tx.wrapMode = TextureWrapMode.Clamp;
            tx.SetPixels32(px); tx.Apply(true, true); return tx;
        }
        // a place on the office's walls for a chart: its middle, the way it faces, its
        // width and height; best marks the wall that gets the finest picture first
        sealed class OfpChart
        {
            public Vector3 at;
            /// <summary>
            /// Need not be unit length, because OfpCharts normalizes it. It must not point straight
            /// up or down, or the wall's sideways axis becomes zero.
            /// </summary>
            public Vector3 n;
            /// <summary>
            /// w and h are limits: the picture is fitted inside them at its own aspect.
            /// </summary>
            public float w;
            public float h;
            public bool best;
        }
        // one of the game's map pictures: its material and the part of it the map fills, the
        // map's width over its height, a name for the log, and whether it shows Aestrin's waters
        sealed class OfpPic
        {
            public Material mat;
            public Rect uv;
            /// <summary>
            /// Always long side over short side (at least 1, at most PierTop), so charts always
            /// hang landscape.
            /// </summary>
            public float aspect;
            public string name;
            /// <summary>
            /// Set when the item, texture or material name contains "medi" or "aestr".
            /// </summary>
            public bool aestrin;
        }
        // the game's map items' pictures: material, UV rectangle, aspect, name and whether it is an Aestrin/Mediterranean chart
        List<OfpPic> OfpGamePics()
        {
            var o = new List<OfpPic>(); var seen = new HashSet<Texture>();
            var dir = (PrefabsDirectory.instance != null) ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return o;
            foreach (var g in dir)
            {
                if (g == null) continue;
                var it = g.GetComponent<ShipItemFoldable>(); var mr = g.GetComponent<MeshRenderer>();
                if (it == null || mr == null || mr.sharedMaterial == null) continue;
                // An item counts as a map if it has a mapChart, allows charting, or has "map" or
                // "chart" in its name.
                if (it.mapChart == null && !it.allowCharting && g.name.IndexOf("map", StringComparison.OrdinalIgnoreCase) < 0 && g.name.IndexOf("chart", StringComparison.OrdinalIgnoreCase) < 0) continue;
                Material picMat = null;
                // The first unfolded-detail renderer with a Texture2D supplies the picture, and
                // its whole texture is used.
                if (it.unfoldedDetails != null) foreach (var gi in it.unfoldedDetails)
                {
                    var gr = (gi != null) ? gi.GetComponent<MeshRenderer>() : null;
                    if (gr != null && gr.sharedMaterial != null && gr.sharedMaterial.mainTexture is Texture2D)
                    {
                        picMat = gr.sharedMaterial;
                        break;
                    }
                }
                if (picMat != null)
                {
                    // If a detail picture is found but is too small or already seen, the item is
                    // skipped; it doesn't fall back to its own texture.
                    var tex = picMat.mainTexture; if (tex.width < 128 || seen.Contains(tex)) continue; seen.Add(tex);
                    var iti = g.GetComponent<ShipItem>();
                    var nm = (iti != null && !string.IsNullOrEmpty(iti.name)) ? iti.name : g.name;
                    var aspi = (float)tex.width / Mathf.Max(1, tex.height); if (aspi < 1f) aspi = 1f / aspi;
                    var tms = (nm + " " + tex.name + " " + picMat.name).ToLowerInvariant();
                    o.Add(new OfpPic { mat = picMat, uv = new Rect(0, 0, 1, 1), aspect = Mathf.Clamp(aspi, 1f, PierTop), name = nm + " ('" + tex.name + "')", aestrin = tms.Contains("medi") || tms.Contains("aestr") });
                }
                else
                {
                    var tex = mr.sharedMaterial.mainTexture;
                    // Fallback: the item's own texture, which needs at least 256 px width.
                    if (tex is Texture2D && tex.width >= 256 && !seen.Contains(tex))     // a big picture sheet on the item itself: its mesh's proportions and UV rectangle
                    {
                        var uvr = new Rect(0, 0, 1, 1); float aspf = (float)tex.width / Mathf.Max(1, tex.height);
                        var lm = (it.unfoldedMesh != null) ? it.unfoldedMesh : ((g.GetComponent<MeshFilter>() != null) ? g.GetComponent<MeshFilter>().sharedMesh : null);
                        if (lm != null)
                        {
                            // Sorting the mesh's sizes takes the thinnest as its thickness, so the
                            // aspect is largest over middle. For example, sizes (0.6, 0.01, 0.4)
                            // give 0.6/0.4 = 1.5.
                            var ms = lm.bounds.size; var dims = new float[] { Mathf.Abs(ms.x), Mathf.Abs(ms.y), Mathf.Abs(ms.z) };
                            Array.Sort(dims);
                            if (dims[1] > 0.01f) aspf = dims[2] / dims[1];
                            // The UV rectangle becomes the mesh's UV bounding box, so only the
                            // mapped part of a sheet shows. It is kept only if it spans more than
                            // CreekFilm both ways. Reading uv needs a readable mesh.
                            try { if (lm.isReadable) { var uvs = lm.uv; if (uvs != null && uvs.Length > 0) { float u0 = 1, u1 = 0, v0 = 1, v1 = 0; foreach (var u in uvs) { u0 = Mathf.Min(u0, u.x); u1 = Mathf.Max(u1, u.x); v0 = Mathf.Min(v0, u.y); v1 = Mathf.Max(v1, u.y); } if (u1 - u0 > CreekFilm && v1 - v0 > CreekFilm) uvr = Rect.MinMaxRect(u0, v0, u1, v1); } } }
                            catch (Exception) { }                                                  // a mesh that can't be read keeps the whole picture
                        }
                        if (aspf < 1f) aspf = 1f / aspf;
                        seen.Add(tex);
                        var iti = g.GetComponent<ShipItem>();
                        var nm = (iti != null && !string.IsNullOrEmpty(iti.name)) ? iti.name : g.name;
                        var tms = (nm + " " + tex.name + " " + mr.sharedMaterial.name).ToLowerInvariant();
                        o.Add(new OfpPic { mat = mr.sharedMaterial, uv = uvr, aspect = Mathf.Clamp(aspf, 1f, PierTop), name = nm + " ('" + tex.name + "')", aestrin = tms.Contains("medi") || tms.Contains("aestr") });
                    }
                }
            }
            return o;
        }
        // the game's map pictures hung on the office walls at the given places, Aestrin charts first
        string OfpCharts(List<OfpChart> places)
        {
            var pics = OfpGamePics();
            if (pics.Count == 0) { TobWarn("charts", "none of the game's map items' pictures were found in its item list (ShipItemFoldable): the office's walls stay bare"); return "NO charts (none of the game's map pictures found)"; }
            // Aestrin charts (true) sort before the others, so that pics[0] is an Aestrin chart
            // when one exists.
            pics.Sort((a, b) => b.aestrin.CompareTo(a.aestrin));
            var backing = new CampMb(0.5f, 2f, true); var stops = new CampMb(0.10f);
            var names = new List<string>(); int ni = 0;
            // The first place marked best goes first, so it receives pics[0].
            OfpChart best = places.Find(c => c.best); if (best != null) { places.Remove(best); places.Insert(0, best); }
            foreach (var pl in places)
            {
                // Pictures cycle when there are more places than pictures. For example, 5 places
                // with 2 pictures get 0, 1, 0, 1, 0.
                var pic = pics[ni % pics.Count]; ni++;
                // Fit width first, then cap the height. For example, a 1.2 × 0.8 place with aspect
                // 1.2 gives hp 1.0 > 0.8, so hp becomes 0.8 and wp becomes 0.96.
                float wp = pl.w, hp = wp / pic.aspect; if (hp > pl.h) { hp = pl.h; wp = hp * pic.aspect; }
                var inw = pl.n.normalized;
                // rr runs sideways along the wall and dd straight up, so charts hang level
                // whatever the wall's heading.
                var rr = Vector3.Cross(Vector3.up, -inw).normalized; var dd = Vector3.up;
                // The picture sits 3 cm out from the wall along n. The backing board runs from the
                // wall plane out by TcT and overhangs the picture by 3 cm on each side. Min and
                // Max order its corners for any facing.
                Vector3 r0 = pl.at + inw * 0.03f, c0 = pl.at - rr * (wp * 0.5f + 0.03f) - dd * (hp * 0.5f + 0.03f), c1 = pl.at + rr * (wp * 0.5f + 0.03f) + dd * (hp * 0.5f + 0.03f) + inw * TcT;
                backing.Timber(Vector3.Min(c0, c1), Vector3.Max(c0, c1));                // backing board
                foreach (var a2 in new[] { -1f, 1f }) foreach (var b2 in new[] { -1f, 1f })           // a pin at each corner
                {
                    var sp = r0 + rr * a2 * (wp * 0.5f - TcT) + dd * b2 * (hp * 0.5f - TcT);
                    // Each pin is an 8 mm stub through the picture plane, inset TcT from the
                    // corner.
                    stops.Log(sp - inw * 0.004f, sp + inw * 0.004f, LhBeamFog, 6, null);
                }
                // Each chart gets its own copy of the game's material, tracked in _campOwn, so the
                // game's material is left untouched.
                var mt = new Material(pic.mat) { name = "tamarack camp office chart (" + pic.mat.name + ")" }; _campOwn.Add(mt);
                var c00 = r0 - rr * wp * 0.5f - dd * hp * 0.5f; var c10 = r0 + rr * wp * 0.5f - dd * hp * 0.5f; var c11 = r0 + rr * wp * 0.5f + dd * hp * 0.5f; var c01 = r0 - rr * wp * 0.5f + dd * hp * 0.5f;
                var vv = new List<Vector3> { c00, c10, c11, c01 };
                var nn = new List<Vector3> { inw, inw, inw, inw };
                var uu = new List<Vector2> { new Vector2(pic.uv.xMin, pic.uv.yMin), new Vector2(pic.uv.xMax, pic.uv.yMin), new Vector2(pic.uv.xMax, pic.uv.yMax), new Vector2(pic.uv.xMin, pic.uv.yMax) };
                // The triangle order is picked by whether the quad's corner cross product points
                // along n, so the winding follows the facing rather than a fixed order.
                var tris = (Vector3.Dot(Vector3.Cross(c10 - c00, c11 - c00), inw) > 0f) ? new List<int> { 0, 1, 2, 0, 2, 3 } : new List<int> { 0, 2, 1, 0, 3, 2 };
                // ni has already been incremented here, so the charts are numbered from 1.
                OfpMesh(_ofpRoot, "chart on the wall " + (ni).ToString(), vv, nn, uu, tris, mt);
                names.Add(pic.name);
            }
            // All boards and all pins are each built as one object after the loop. The boards fall
            // back to _ofpWood when _cFir is null.
            backing.Make(_ofpRoot, "charts' backing boards", _cFir ?? _ofpWood); stops.Make(_ofpRoot, "chart pins", _ofpBrass);
            Logger.LogInfo("Tamarack: the Tamarack trade office's charts - " + pics.Count + " of the game's map pictures found; on its walls: " + string.Join(", ", names.ToArray()) + ".");
            return places.Count + " of the game's charts on the walls (" + pics.Count + " pictures found)";
        }
        // the flag post before the trade office's door, flying a banner made here, else the game's own trade office flag once one is loaded
        string OfpFlagPost(Transform office)
        {
            float gy = OfpGroundAt(office, OfpPostX, OfpPostZ);
            var pb = new GameObject("flag post before the trade office (r958)").transform;
            pb.SetParent(office, false); pb.localPosition = V(OfpPostX, gy, OfpPostZ); pb.gameObject.SetActive(false);
            var po = new CampMb(0.5f, 2f, true);
            // The timber goes 0.45 m below ground level. The collider added below covers only 0 to
            // 4.3 m.
            po.Timber(V(-.08f, -0.45f, -.08f), V(.08f, 4.3f, .08f));                               // the full height
            po.Timber(V(-.10f, 4.30f, -.10f), V(.10f, 4.35f, .10f));                               // its cap
            po.Make(pb, "post", _cWeather ?? _ofpWood);
            CampCol(pb, "flag post", V(-.08f, 0, -.08f), V(.08f, 4.3f, .08f));
            // Later flag code finds the post through _ofpPost, and _ofpFlagNext is set 5 s ahead
            // of unscaled time.
            _ofpPost = pb; _ofpFlagNext = Time.unscaledTime + 5f;
            // A failure while building the banner is only logged, and the game's flag is tried
            // instead.
            string own = null; try { own = OfpFlagOwn(); } catch (Exception e) { Logger.LogWarning("Tamarack: the trade office's own-made flag - " + e.Message); }
            if (own != null) return own;
            if (OfpFlagHang()) return "the game's Aestrin trade office flag " + _ofpFlagFrom + " on its post out front (r958)";
            // The miss is logged once per run of the plugin, guarded by _ofpFlagMissSaid.
            if (!_ofpFlagMissSaid) { _ofpFlagMissSaid = true; Logger.LogInfo("Tamarack: the Tamarack trade office's flag (r958) - the game's Aestrin trade office flag ('flag M') is not in memory now (no Aestrin port's town is loaded); looked for every 5 s, and flown on its post out front once one is."); }
            return "its flag post waits for the game's Aestrin trade office flag (not in memory yet - r958)";
        }
        // the ground's height (in the office's space) under a point of the office, from the terrain there; 0 where there is none
        float OfpGroundAt(Transform office, float x, float z)
        {
            Vector3 w = office.TransformPoint(V(x, 0, z));
            if (_dk != null)
                foreach (var t in _dk.GetComponentsInChildren<Terrain>(true))
                {
                    if (t == null || t.terrainData == null) continue;
                    Vector3 tp = t.GetPosition(), ts = t.terrainData.size;
                    if (w.x >= tp.x && w.x <= tp.x + ts.x && w.z >= tp.z && w.z <= tp.z + ts.z)
                        return office.InverseTransformPoint(new Vector3(w.x, t.SampleHeight(w) + tp.y, w.z)).y;
                }
            return 0f;
        }
        // a banner of the game's flag cloth on an iron arm, blowing with the game's wind
        string OfpFlagOwn()
        {
            Material flagMat = null; foreach (var m in Resources.FindObjectsOfTypeAll<Material>()) { if (m != null && m.name == "sail cloth sailwind flag") { flagMat = m; break; } }
            if (flagMat == null) return null;
            var pb = _ofpPost;
            var po = new CampMb(0.5f);
            var lft = new CampMb(1.0f);
            // The arm runs 1.15 m out along −x from the post's face at 4.24 m. The brace rises
            // from 3.75 m on the post to meet it partway out.
            po.Log(V(-.08f, 4.24f, 0), V(-1.23f, 4.24f, 0), 0.018f, 8, lft);                    // the arm
            po.Log(V(-.08f, 3.75f, 0), V(-.7125f, 4.23f, 0), TcLip, 6, lft);                    // its brace
            po.Box(V(-.10f, 3.68f, -.06f), V(-.08f, 4.30f, .06f));                         // its cheek on the post
            po.Make(pb, "flag arm", _cIron);
            // the banner: a 10 x 16 vertex grid, 0.95 m wide and 1.6 m deep
            var vs = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            // There are ten vertices per row. x runs 0 to −0.95 so the banner trails along the
            // arm, and y drops 1.6 m over CampStandInIsland rows. U covers TcY1 to 0.78 and V runs
            // from 1 at the top down to 0.
            for (int j = 0; j <= CampStandInIsland; j++) for (int i = 0; i <= 9; i++) { vs.Add(new Vector3(-0.95f * i / 9f, -1.60f * j / CampStandInIsland, 0)); uv.Add(new Vector2(Mathf.Lerp(TcY1, 0.78f, i / 9f), 1f - j / (float)CampStandInIsland)); }
            // Two triangles per cell use a row stride of ten (a0+10, a0+11), which StoreBarrel
            // must match.
            for (int j = 0; j < CampStandInIsland; j++) for (int i = 0; i < 9; i++) { int a0 = j * StoreBarrel + i; tri.AddRange(new[] { a0, a0 + 1, a0 + 9 + 1, a0 + 1, a0 + 9 + 2, a0 + 9 + 1 }); }
            var fm = new Mesh { name = "Tamarack trade office banner" };
            fm.SetVertices(vs); fm.SetUVs(0, uv); fm.SetTriangles(tri, 0); fm.RecalculateNormals(); fm.RecalculateBounds(); fm.MarkDynamic();
            _campOwn.Add(fm);
            // The banner hangs 0.22 m out along the arm, just under it at 4.21 m.
            var fg = new GameObject("the trade office's banner (the game's flag cloth, blowing with the wind)"); fg.transform.SetParent(pb, false); fg.transform.localPosition = V(-0.22f, 4.21f, 0); fg.transform.localRotation = Quaternion.identity;
            var sm = fg.AddComponent<SkinnedMeshRenderer>(); sm.sharedMesh = fm;
            var fmm = new Material(flagMat) { name = "Tamarack trade office banner (" + flagMat.name + ")" }; _campOwn.Add(fmm); sm.sharedMaterial = fmm;
            // Keeps the renderer drawn and its bounds updated while the cloth moves it off screen.
            sm.updateWhenOffscreen = true;
            var cl = fg.AddComponent<Cloth>();
            // Zero world velocity and acceleration scales keep the post's own movement from
            // shaking the cloth.
            cl.useGravity = true; cl.damping = 0.12f; cl.stretchingStiffness = 0.95f; cl.bendingStiffness = 0.25f; cl.friction = 0.5f; cl.worldVelocityScale = 0; cl.worldAccelerationScale = 0;
            // The first ten vertices are the j = 0 row, which is the banner's top edge.
            var hv = new bool[vs.Count]; for (int i = 0; i <= 9; i++) hv[i] = true;                                                // the top row is held on the arm
            fg.AddComponent<CampClothPin>().held = hv;
            fg.AddComponent<WindClothSimple>();
            fg.AddComponent<CampFlagFlutter>();
            pb.gameObject.SetActive(true);
            _ofpFlag = fg;
            return "the trade office's banner on its post out front: the game's own flag cloth ('" + flagMat.name + "', its picture '" + (flagMat.mainTexture != null ? flagMat.mainTexture.name : "?") + "') on an arm and banner made here, blowing with the game's wind (r968)";
        }
        // a copy of the game's trade office flag hung on the post, its top against the post's head
        bool OfpFlagHang()
        {
            if (_ofpPost == null) return false;
            if (_ofpFlagKept == null && !OfpFlagFind()) return false;
            var pb = _ofpPost;
            var fl = Object.Instantiate(_ofpFlagKept, pb, false);
            fl.name = "the game's trade office flag (flag M, copied)";
            // A fixed turn that hangs the game's flag off the post's −x side, matching the
            // banner's direction.
            fl.transform.localRotation = Quaternion.Euler(0f, -90f, 0f) * new Quaternion(0f, -0.70710677f, -0.70710677f, 0f);
            fl.transform.localPosition = Vector3.zero;
            Vector3 ps = pb.lossyScale, ks = _ofpFlagKept.transform.localScale;
            // Dividing by the post's world scale makes the copy's world size equal the kept copy's
            // scale, which holds the source's world scale. The 0.0001 floor avoids division by
            // zero.
            fl.transform.localScale = new Vector3(ks.x / Mathf.Max(0.0001f, ps.x), ks.y / Mathf.Max(0.0001f, ps.y), ks.z / Mathf.Max(0.0001f, ps.z));
            var mf = fl.GetComponent<MeshFilter>();
            Bounds bb;
            if (mf != null && mf.sharedMesh != null)
            {
                Bounds mb = mf.sharedMesh.bounds;
                // The bounds are measured with the copy at the post's origin. The eight mesh-box
                // corners are taken into post space, so the result includes the rotation and
                // scale.
                bb = new Bounds(pb.InverseTransformPoint(fl.transform.TransformPoint(mb.center)), Vector3.zero);
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    bb.Encapsulate(pb.InverseTransformPoint(fl.transform.TransformPoint(corner)));
                }
            }
            else bb = new Bounds(Vector3.zero, Vector3.zero);
            // This puts the box's max x against the post's face (−0.08), its top at the post's
            // head (4.3), and centres it on z. For example, bounds max (0.5, 1.2) with centre z
            // 0.1 give (−0.58, 3.1, −0.1). A copy without a mesh lands at (−0.08, 4.3, 0).
            fl.transform.localPosition = new Vector3(-0.08f - bb.max.x, 4.3f - bb.max.y, -bb.center.z);
            fl.SetActive(true);
            pb.gameObject.SetActive(true);
            _ofpFlag = fl;
            return true;
        }
        // finds a loaded 'flag M' of the game and keeps a bare copy of it (no colliders, bodies or scripts) across scene loads
        bool OfpFlagFind()
        {
            Transform src = null;
            foreach (var sr in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
            {
                if (sr == null || sr.transform.parent == null) continue;
                var par = sr.transform.parent;
                if (par.name != "flag M" && !par.name.StartsWith("flag M (", StringComparison.Ordinal)) continue;
                // Needed because the cached copy is named "flag M (kept)", which also passes the
                // name test above.
                if (par.name.Contains("kept")) continue;
                // A valid scene rules out prefab assets. The parent must carry a MeshFilter, which
                // OfpFlagHang uses for its bounds.
                if (!sr.gameObject.scene.IsValid() || sr.GetComponent("Cloth") == null || par.GetComponent<MeshFilter>() == null) continue;
                src = par; break;
            }
            if (src == null) return false;
            var keep = new GameObject("Tamarack trade office flag (the game's, kept)");
            // The inactive root keeps the copy from showing or running, and DontDestroyOnLoad
            // keeps it when the source's scene unloads.
            keep.SetActive(false);
            Object.DontDestroyOnLoad(keep);
            var cp = Object.Instantiate(src.gameObject, keep.transform, false);
            cp.name = "flag M (kept)";
            cp.transform.localPosition = Vector3.zero;
            cp.transform.localRotation = Quaternion.identity;
            // Bakes the source's world scale into the copy, so it keeps its size at the top of the
            // kept hierarchy.
            cp.transform.localScale = src.lossyScale;
            int taken = 0;
            // DestroyImmediate takes the colliders, rigidbodies and scripts off at once, before
            // any copy is made. Cloth isn't a MonoBehaviour, so it stays.
            foreach (var col in cp.GetComponentsInChildren<Collider>(true)) { Object.DestroyImmediate(col); taken++; }
            foreach (var rb in cp.GetComponentsInChildren<Rigidbody>(true)) { Object.DestroyImmediate(rb); taken++; }
            foreach (var mb in cp.GetComponentsInChildren<MonoBehaviour>(true)) { Object.DestroyImmediate(mb); taken++; }
            _ofpFlagKept = cp;
            var mf = src.GetComponent<MeshFilter>();
            // The source's root object is named only in the log string kept in _ofpFlagFrom.
            var root = src; while (root.parent != null) root = root.parent;
            _ofpFlagFrom = "('" + src.name + "' of '" + root.name + "', its mesh '" + (mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "?") + "', " + taken.ToString() + " colliders and scripts taken off)";
            return true;
        }
    }
}
