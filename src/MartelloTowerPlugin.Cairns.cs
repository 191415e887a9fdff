/*
 * Builds stone cairns that mark where the cut breaks out, and turns cold rain into snow near the
 * islands' region. DkCutCairns scans a grid round the cut's middle for one dry-rock site on one
 * side and the best reef head on the other, then hands each to DkCairnAt. DkCairnAt measures the
 * rock into a 24-point rim, stacks stone courses through AddStone into one mesh, and raises a
 * mound heart with a convex collider under a post and cask. PatchSnowfall hooks SnowInsteadOfRain
 * after Weather.ApplyWeather; each call works out a snow share from the config, camera distance,
 * season and SnowTemp, scales every rain by the rest and drives the snow through SnowEmit. Static
 * fields carry the timed lookup and the one-time log from call to call.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Bound by BindDkSnowFalls and read by the static hook through Instance; while it is null
        /// the hook treats snow as off.
        /// </summary>
        BepInEx.Configuration.ConfigEntry<bool> _dkSnowFalls;
        // snow for rain (static: SnowInsteadOfRain is a Harmony hook)
        static float SnowRainNow;
        /// <summary>
        /// Unscaled time after which the other mod's rain object is looked up again; it starts at
        /// 0, so the first snowing call looks.
        /// </summary>
        static float _sfBsLook;
        /// <summary>
        /// The last lookup's result, or null when nothing by that name was found.
        /// </summary>
        static GameObject _sfBsRain;
        /// <summary>
        /// Set by the first snowing call so the info line is logged once; nothing here sets it
        /// back.
        /// </summary>
        static bool _sfSaid;

        // A stone cairn over the rock (or reef head) at c: a ring of stones
        // in courses round a solid heart, with a tarred post and a black
        // cask on top.
        private string DkCairnAt(Transform holder, Transform root, TerrainLayer rockPaint, int layer, Vector2 c, bool reef, float capR, string what)
        {
            Material stoneMat, mossMat;
            string matNote;
            DkStoneMaterials(rockPaint, out stoneMat, out mossMat, out matNote);
            // Ground under (x, z); NaN, off every terrain, is read as -3 m, below every test here,
            // so a rim scan stops there and a reef footing stone is made tall.
            Func<float, float, float> real = (x, z) => {
                float y = LhGround(root, x, z);
                return float.IsNaN(y) ? -3f : y;
            };
            // On a reef the pile stands on the high water at least.
            Func<float, float, float> ground = (x, z) => reef ? Mathf.Max(real(x, z), 0.45f) : real(x, z);

            // Rim samples round the middle; the heart's rings use the same count, so ring k's
            // vertex i lines up with rim[i].
            const int N = 24;
            float[] rim = new float[N];
            for (int i = 0; i < N; i++) {
                float ang = i * Mathf.PI * 2f / N;
                if (reef) {
                    // A reef rim is not measured: a near-round 2.4 m radius with three soft lobes,
                    // from 2.4 * 0.84 = 2.02 m to 2.4 m.
                    rim[i] = 2.4f * (0.92f + 0.08f * Mathf.Sin(ang * 3f + 1.3f));
                    continue;
                }
                // Out from the middle until the rock drops away.
                float r = 0.5f;
                // Walks out in 0.2 m steps while the ground stays over 0.35 m, never past 12 m;
                // rock falling away between 3.0 and 3.1 m leaves r = 3.1.
                while (r < 12f && ground(c.x + Mathf.Cos(ang) * r, c.y + Mathf.Sin(ang) * r) > 0.35f) { r += 0.2f; }
                // Clamped to 1.5..max(1.5, capR) and pulled in 8%; with capR 3 that 3.1 m reach
                // gives 2.76 m, and a stub of rock gives 1.38 m.
                rim[i] = Mathf.Clamp(r, 1.5f, Mathf.Max(1.5f, capR)) * 0.92f;
            }
            // Straight-line blend of the two nearest samples; at 0.2 rad u = 0.764, so 76% of the
            // way from rim[0] to rim[1]. The % N keeps a in range at the wrap.
            Func<float, float> rimAt = ang => {
                float u = Mathf.Repeat(ang, Mathf.PI * 2f) / (Mathf.PI * 2f) * N;
                int a = (int)u % N;
                return Mathf.Lerp(rim[a], rim[(a + 1) % N], u - Mathf.Floor(u));
            };
            // Height at the middle; the collider's top, the post's foot and the summary height all
            // start from it.
            float top = ground(c.x, c.y);
            // Dry rock always uses seed 5511, so its cairn comes out the same each build; reef
            // cairns mix in round(|7x + 3z|), e.g. c = (10, 20) gives 5641.
            var rnd = new System.Random(reef ? 5511 + Mathf.RoundToInt(Mathf.Abs(c.x * 7f + c.y * 3f)) : 5511);
            // Every stone's triangles go into these two lists and end up as one mesh; stones
            // counts them for the summary.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            int stones = 0;
            if (reef) {
                // A footing where the reef head drops under the high water.
                for (int i = 0; i < 10; i++) {
                    // Ten footing spots, turned 0.2 rad off the rim samples, at 95% of the rim.
                    float ang = i * Mathf.PI * 2f / 10f + 0.2f;
                    float r = rimAt(ang) * 0.95f;
                    float x = c.x + Mathf.Cos(ang) * r;
                    float z = c.y + Mathf.Sin(ang) * r;
                    float y = real(x, z);
                    // A footing stone only where the real reef lies under the 0.45 m floor the
                    // rest of the pile stands on.
                    if (y >= 0.45f) { continue; }
                    // Tall enough to span from the reef up to 0.45 m and 0.6 m more; at y = -0.5
                    // that is 1.55 m, centred at (-0.5 + 0.45) / 2 + 0.2 = 0.175.
                    float tall = 0.45f - y + 0.6f;
                    // A yaw of 90 - ang degrees lays the stone's local x (its 1.8 m width) along
                    // the rim and its local z (1.4 m depth) pointing out from the middle, with up
                    // to 5 degrees of tilt.
                    Quaternion turn = Quaternion.Euler(((float)rnd.NextDouble() - 0.5f) * 10f, -ang * Mathf.Rad2Deg + 90f, ((float)rnd.NextDouble() - 0.5f) * 10f);
                    AddStone(verts, tris, StoneMesh(rnd, false, 1), new Vector3(x, (y + 0.45f) * 0.5f + 0.2f, z), turn, new Vector3(1.8f, tall, 1.4f));
                    stones++;
                }
            }
            // The courses: share of the rim, stone width, height, depth, and
            // lift over the ground (below 0: 0.28 of the stone's height).
            float[][] courses = {
                new[] { 0.92f, 1.7f, 0.95f, 1.3f, -1f },
                new[] { 0.62f, 1.6f, 0.9f, 1.2f, -1f },
                new[] { 0.32f, 1.5f, 0.9f, 1.1f, -1f },
                new[] { 0.76f, 1.5f, 0.85f, 1.15f, 0.95f },
                new[] { 0.45f, 1.5f, 0.85f, 1.15f, 0.95f },
                new[] { 0.56f, 1.35f, 0.8f, 1.05f, 1.7f },
                new[] { 0.28f, 1.35f, 0.8f, 1.05f, 1.7f },
                new[] { 0.36f, 1.15f, 0.72f, 0.95f, 2.4f },
                new[] { 0.18f, 1f, 0.65f, 0.85f, 3f },
            };
            // All stones draw from the one rnd in this order, so adding, removing or reordering a
            // course or a draw changes every stone after it.
            foreach (float[] cr in courses) {
                float mean = 0f;
                foreach (float r in rim) { mean += r; }
                // The rim's mean radius times this course's share; the same mean is summed again
                // for each course.
                mean = mean / N * cr[0];
                // Circumference over 78% of the stone's width, so neighbours overlap, with at
                // least 4; a 2.76 m rim at share 0.92 gives 15.95 / 1.326 = 12.03, so 13 stones.
                int count = Mathf.Max(4, Mathf.CeilToInt(Mathf.PI * 2f * mean / (cr[1] * 0.78f)));
                // A random start angle per course keeps the joints of one course off those of the
                // next.
                float start = (float)rnd.NextDouble() * Mathf.PI * 2f;
                for (int i = 0; i < count; i++) {
                    float ang = start + i * Mathf.PI * 2f / count;
                    float sz = 0.9f + 0.2f * (float)rnd.NextDouble();
                    float r = rimAt(ang) * cr[0];
                    float x = c.x + Mathf.Cos(ang) * r;
                    float z = c.y + Mathf.Sin(ang) * r;
                    // A negative lift seats the stone 0.28 of its height over the local ground
                    // (0.266 m for the first course); a positive lift is metres over the ground
                    // under that stone.
                    float y = ground(x, z) + (cr[4] < 0f ? cr[2] * 0.28f : cr[4]);
                    // The same rim-facing yaw as the footing, with ±10 degrees of yaw and ±7 of
                    // tilt jitter.
                    Quaternion turn = Quaternion.Euler(((float)rnd.NextDouble() - 0.5f) * 14f, -ang * Mathf.Rad2Deg + 90f + ((float)rnd.NextDouble() - 0.5f) * 20f, ((float)rnd.NextDouble() - 0.5f) * 14f);
                    AddStone(verts, tris, StoneMesh(rnd, true, 1), new Vector3(x, y, z), turn, new Vector3(cr[1] * sz, cr[2] * sz, cr[3] * sz));
                    stones++;
                }
            }
            // The summary reports this fixed 3.4 m as the height.
            float peak = top + 3.4f;

            // The heart: a mound of rings, 3 m over the middle and down to
            // the ground at the rim.
            var hv = new List<Vector3>();
            var ht = new List<int>();
            // Ring radii as shares of the rim; share 0 puts every point of the first ring on the
            // middle, so it serves as the mound's apex.
            float[] shares = { 0f, 0.15f, 0.3f, 0.45f, 0.6f, 0.75f, 0.88f };
            var rings = new List<Vector3[]>();
            foreach (float s in shares) {
                var ring = new Vector3[N];
                for (int i = 0; i < N; i++) {
                    float ang = i * Mathf.PI * 2f / N;
                    float r = rimAt(ang) * s;
                    float x = c.x + Mathf.Cos(ang) * r;
                    float z = c.y + Mathf.Sin(ang) * r;
                    // 3 m at the apex falling to 0 at the 0.88 ring; at s = 0.45, (0.511)^1.7 ≈
                    // 0.32 gives about 2.04 m, and inner rings get ±0.125 m of jitter.
                    float rise = 3f * (1f - Mathf.Pow(s / 0.88f, 1.7f)) + (s > 0f && s < 0.88f ? ((float)rnd.NextDouble() - 0.5f) * 0.25f : 0f);
                    // The outer ring sinks 0.25 m into the ground; on a reef it follows the real
                    // reef, not the 0.45 m floor, so the heart meets the stones below the water.
                    ring[i] = new Vector3(x, (reef && s >= 0.88f ? real(x, z) : ground(x, z)) + rise - (s >= 0.88f ? 0.25f : 0f), z);
                }
                rings.Add(ring);
            }
            // A point 1.5 m under the top on the middle line; faces are judged outward against it.
            Vector3 axis = new Vector3(c.x, top - 1.5f, c.y);
            Action<Vector3, Vector3, Vector3> tri = (a, b, d) => {
                // Faces turned outward, away from the axis below the top.
                if (Vector3.Dot(Vector3.Cross(b - a, d - a), (a + b + d) / 3f - axis) < 0f) {
                    Vector3 sw = b; b = d; d = sw;
                }
                // Each triangle gets three vertices of its own, so RecalculateNormals gives flat,
                // faceted shading.
                int n0 = hv.Count;
                hv.Add(a); hv.Add(b); hv.Add(d);
                ht.Add(n0); ht.Add(n0 + 1); ht.Add(n0 + 2);
            };
            for (int i = 0; i < N; i++) {
                // A fan from the apex (ring 0's first point) to ring 1.
                tri(rings[0][0], rings[1][i], rings[1][(i + 1) % N]);
            }
            for (int k = 1; k < rings.Count - 1; k++) {
                for (int i = 0; i < N; i++) {
                    int i1 = (i + 1) % N;
                    // Each quad between ring k and ring k + 1 is split into two triangles.
                    tri(rings[k][i], rings[k][i1], rings[k + 1][i1]);
                    tri(rings[k][i], rings[k + 1][i1], rings[k + 1][i]);
                }
            }
            Mesh heartMesh = new Mesh { name = "tamarack cairn heart" };
            heartMesh.SetVertices(hv);
            heartMesh.SetTriangles(ht, 0);
            heartMesh.RecalculateNormals();
            heartMesh.RecalculateBounds();
            var heart = new GameObject("stone cairn's heart (Martello Tower)");
            heart.transform.SetParent(holder, false);
            heart.layer = layer;
            heart.AddComponent<MeshFilter>().sharedMesh = heartMesh;
            heart.AddComponent<MeshRenderer>().sharedMaterial = stoneMat;

            // A coarse convex collider: the top, two rings, and a skirt 1 m
            // under the rim.
            var cv = new List<Vector3> { new Vector3(c.x, top + 3f, c.y) };
            // Vertices 1-12 at share 0.45 and 13-24 at 0.88, using the heart's rise without jitter
            // or the 0.25 m sink.
            foreach (float s in new[] { 0.45f, 0.88f }) {
                for (int i = 0; i < 12; i++) {
                    float ang = i * Mathf.PI * 2f / 12f;
                    float r = rimAt(ang) * s;
                    float x = c.x + Mathf.Cos(ang) * r;
                    float z = c.y + Mathf.Sin(ang) * r;
                    cv.Add(new Vector3(x, ground(x, z) + 3f * (1f - Mathf.Pow(s / 0.88f, 1.7f)), z));
                }
            }
            // Vertices 25-36: the skirt, 1 m under the ground at the 0.88 ring (the real reef on a
            // reef).
            for (int i = 0; i < 12; i++) {
                float ang = i * Mathf.PI * 2f / 12f;
                float r = rimAt(ang) * 0.88f;
                float x = c.x + Mathf.Cos(ang) * r;
                float z = c.y + Mathf.Sin(ang) * r;
                cv.Add(new Vector3(x, (reef ? real(x, z) : ground(x, z)) - 1f, z));
            }
            var ct = new List<int>();
            // A fan from the apex to the inner ring, then bands inner-to-outer and outer-to-skirt,
            // using the 0 / 1 / 13 / 25 index layout.
            for (int i = 0; i < 12; i++) {
                int i1 = (i + 1) % 12;
                ct.AddRange(new[] { 0, 1 + i, 1 + i1 });
                ct.AddRange(new[] { 1 + i, 13 + i, 13 + i1, 1 + i, 13 + i1, 1 + i1 });
                ct.AddRange(new[] { 13 + i, 25 + i, 25 + i1, 13 + i, 25 + i1, 13 + i1 });
            }
            Mesh colMesh = new Mesh { name = "tamarack cairn collider" };
            colMesh.SetVertices(cv);
            colMesh.SetTriangles(ct, 0);
            colMesh.RecalculateBounds();
            MeshCollider mc = heart.AddComponent<MeshCollider>();
            mc.sharedMesh = colMesh;
            // Convex, so Unity builds a hull round these 37 points.
            mc.convex = true;

            Mesh pileMesh = new Mesh { name = "tamarack cairn" };
            // Sixteen-bit indices reach only 65535; every stone triangle adds three vertices, so a
            // big pile needs 32-bit.
            if (verts.Count > 65000) {
                pileMesh.indexFormat = IndexFormat.UInt32;
            }
            pileMesh.SetVertices(verts);
            pileMesh.SetTriangles(tris, 0);
            pileMesh.RecalculateNormals();
            pileMesh.RecalculateBounds();
            var pile = new GameObject("stone cairn (Martello Tower)");
            pile.transform.SetParent(holder, false);
            pile.layer = layer;
            pile.AddComponent<MeshFilter>().sharedMesh = pileMesh;
            pile.AddComponent<MeshRenderer>().sharedMaterial = stoneMat;

            // A Standard-shader material, or _sh when Standard is not found; gloss and metal are
            // set only where the shader has them.
            Func<Color, float, string, Material> mat = (col, gloss, nm) => {
                var m = new Material(Shader.Find("Standard") ?? _sh) { name = "martello tower " + nm, color = col };
                if (m.HasProperty("_Glossiness")) { m.SetFloat("_Glossiness", gloss); }
                if (m.HasProperty("_Metallic")) { m.SetFloat("_Metallic", 0f); }
                return m;
            };
            Material tar = mat(new Color(0.07f, 0.07f, 0.065f), 0.25f, "cairn post tar");
            Material iron = mat(new Color(0.12f, 0.11f, 0.1f), 0.35f, "cairn post iron");
            // Unity's cylinder primitive is 2 units tall with radius 0.5, so a y scale is half the
            // length and x/z scale is the diameter; positions are in holder's space.
            Func<string, Vector3, Vector3, Material, bool, GameObject> part = (n, at, size, mm, solid) => {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                go.name = n;
                go.transform.SetParent(holder, false);
                go.transform.localPosition = at;
                go.transform.localScale = size;
                go.GetComponent<MeshRenderer>().sharedMaterial = mm;
                go.layer = layer;
                // Parts not marked solid lose their primitive collider.
                if (!solid) {
                    UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                }
                return go;
            };
            // The post from inside the heart up to 9 m, the cask on top.
            float foot = top - 0.5f;
            // The centre sits midway between the foot and 9 m and the y scale is half the length;
            // at top 1.5 the post runs from 1 to 9 m. The 9 m is in holder's space, not over top.
            part("cairn post", new Vector3(c.x, (foot + 9f) * 0.5f, c.y), new Vector3(CairnPostD, (9f - foot) * 0.5f, CairnPostD), tar, true);
            // 0.8 m tall (0.4 * 2) centred at 9.4, so the cask sits from 9.0 to 9.8 m, right on
            // the post's end.
            part("cairn post's cask", new Vector3(c.x, 9.4f, c.y), new Vector3(0.7f, 0.4f, 0.7f), tar, false);
            foreach (float hy in new[] { 9.15f, 9.65f }) {
                // Hoops 0.06 m thick and 0.05 m wider than the cask.
                part("cairn post's cask hoop", new Vector3(c.x, hy, c.y), new Vector3(0.75f, 0.03f, 0.75f), iron, false);
            }

            float across = 0f, along = 0f;
            // The footprint's widest span along each axis, from the 24 rim samples.
            for (int i = 0; i < N; i++) {
                float ang = i * Mathf.PI * 2f / N;
                across = Mathf.Max(across, rimAt(ang) * 2f * Mathf.Abs(Mathf.Cos(ang)));
                along = Mathf.Max(along, rimAt(ang) * 2f * Mathf.Abs(Mathf.Sin(ang)));
            }
            return what + ": a pile over its whole " + (reef ? "reef head, footed from the reef up" : "rock")
                + " (about " + across.ToString("F0") + " by " + along.ToString("F0") + " m, " + stones
                + " stones round a solid heart, " + (peak - top).ToString("F1")
                + " m high), holding up a tarred post with a black cask 9 m over the sea";
        }
        // A stone's triangles added to the pile, each face turned away from
        // the stone's own middle.
        private static void AddStone(List<Vector3> v, List<int> t, Mesh stone, Vector3 at, Quaternion turn, Vector3 scale)
        {
            // The mesh arrays are read once and each triangle is scaled, turned, then moved to at.
            Vector3[] sv = stone.vertices;
            int[] st = stone.triangles;
            for (int i = 0; i < st.Length; i += 3) {
                Vector3 p0 = at + turn * Vector3.Scale(sv[st[i]], scale);
                Vector3 p1 = at + turn * Vector3.Scale(sv[st[i + 1]], scale);
                Vector3 p2 = at + turn * Vector3.Scale(sv[st[i + 2]], scale);
                // A face whose normal points back toward the stone's middle is rewound; with
                // unshared vertices the pile shades flat.
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), (p0 + p1 + p2) / 3f - at) < 0f) {
                    Vector3 sw = p1; p1 = p2; p2 = sw;
                }
                int n0 = v.Count;
                v.Add(p0); v.Add(p1); v.Add(p2);
                t.Add(n0); t.Add(n0 + 1); t.Add(n0 + 2);
            }
        }
        // The nearest point of the cut's line to p.
        private static Vector2 CutNearest(Vector2 p)
        {
            float dist;
            int side;
            // Only the point is kept.
            return CutNearest(p, out dist, out side);
        }
        // ... with how far off it p is, and on which side (+1 left, -1 right
        // going along the cut).
        private static Vector2 CutNearest(Vector2 p, out float dist, out int side)
        {
            // With fewer than two points in PilotsCut the loop never runs: PilotsCut[0], dist
            // float.MaxValue and side 0 come back.
            Vector2 best = PilotsCut[0];
            dist = float.MaxValue;
            side = 0;
            for (int i = 0; i + 1 < PilotsCut.Length; i++) {
                Vector2 a = PilotsCut[i];
                Vector2 ab = PilotsCut[i + 1] - a;
                // p projected onto segment i and clamped to it.
                float f = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                Vector2 q = a + ab * f;
                float d = (p - q).magnitude;
                // Strict <, so on a tie the earlier segment wins.
                if (d < dist) {
                    dist = d;
                    best = q;
                    // The sign of the 2-D cross product of the segment and p - a; a point exactly
                    // on the line gets -1.
                    side = ab.x * (p.y - a.y) - ab.y * (p.x - a.x) > 0f ? 1 : -1;
                }
            }
            return best;
        }
        private static float CutSegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // A segment shorter than 0.001 m is taken as the point a.
            float f = ab.sqrMagnitude > 1e-06f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (p - (a + ab * f)).magnitude;
        }
        // The two cairns where the cut breaks out: one on Maiden Rock's side
        // (the dry rock nearest the cut), one on the reef's side (the highest
        // reef head, kept near 35 m off the cut). Both 24-70 m off the cut's
        // middle, clear of Tower 3 and its landing.
        private string DkCutCairns(Transform holder, Transform root, TerrainLayer rockPaint, int layer)
        {
            // The cut's second point serves as its middle.
            Vector2 mid = PilotsCut[1];
            // While _t3At.x is NaN a fixed position stands in for the tower.
            Vector2 t3 = float.IsNaN(_t3At.x) ? new Vector2(-612f, -1518f) : new Vector2(_t3At.x, _t3At.z);
            Vector2 pierA = new Vector2(float.NaN, 0f);
            Vector2 pierB = pierA;
            // _t3Dock packs position (x, y), yaw in degrees (z) and length (w); yaw 0 points along
            // +y. The pier runs from 8 m behind to w ahead.
            if (!float.IsNaN(_t3Dock.x)) {
                float yaw = _t3Dock.z * Mathf.Deg2Rad;
                Vector2 fw = new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw));
                Vector2 at = new Vector2(_t3Dock.x, _t3Dock.y);
                pierA = at - fw * 8f;
                pierB = at + fw * _t3Dock.w;
            }
            // Inactive terrains are searched as well.
            Terrain[] ts = root.GetComponentsInChildren<Terrain>(true);
            // The first terrain whose footprint holds the point is sampled and the world height
            // turned back into root's space; off every terrain gives NaN.
            Func<float, float, float> height = (x, z) => {
                Vector3 w = root.TransformPoint(new Vector3(x, 0f, z));
                foreach (Terrain tr in ts) {
                    if (tr == null || tr.terrainData == null) { continue; }
                    Vector3 o = tr.transform.position;
                    Vector3 sz = tr.terrainData.size;
                    if (w.x >= o.x && w.x <= o.x + sz.x && w.z >= o.z && w.z <= o.z + sz.z) {
                        return root.InverseTransformPoint(new Vector3(w.x, tr.SampleHeight(w) + o.y, w.z)).y;
                    }
                }
                return float.NaN;
            };
            // bestMaiden holds -off, so a larger value means nearer the cut.
            float bestMaiden = float.MinValue, bestReef = float.MinValue;
            float maidenY = 0f, reefY = 0f, maidenOff = 0f, reefOff = 0f;
            Vector2 maiden = new Vector2(float.NaN, 0f);
            Vector2 reefAt = maiden;
            // 111 x 111 points 2 m apart over ±110 m, trimmed to a 110 m disc round the middle.
            for (int ix = 0; ix <= 110; ix++) {
                for (int iz = 0; iz <= 110; iz++) {
                    Vector2 p = new Vector2(mid.x - 110f + ix * 2f, mid.y - 110f + iz * 2f);
                    if ((p - mid).magnitude > 110f) { continue; }
                    float off;
                    int side;
                    CutNearest(p, out off, out side);
                    // Kept only 24-70 m off the cut, 22 m or more from the tower and 14 m or more
                    // from the pier.
                    if (off < 24f || off > 70f) { continue; }
                    if ((p - t3).magnitude < 22f) { continue; }
                    if (!float.IsNaN(pierA.x) && CutSegDist(p, pierA, pierB) < 14f) { continue; }
                    float y = height(p.x, p.y);
                    if (float.IsNaN(y)) { continue; }
                    // side < 0 (right of the cut) looks for dry rock; this check on the middle
                    // alone skips the eight extra samples for any point that cannot win.
                    if (side < 0) {
                        if (y < 0.6f || -off <= bestMaiden) { continue; }
                    } else if (Mathf.Min(y, 0.45f) - 0.01f * Mathf.Abs(off - 35f) <= bestReef) {
                        continue;
                    }
                    // The stand 2.6 m round must be on the terrain; its
                    // lowest point counts.
                    for (int a = 0; a < 8 && !float.IsNaN(y); a++) {
                        float ang = a * Mathf.PI / 4f;
                        float ya = height(p.x + 2.6f * Mathf.Cos(ang), p.y + 2.6f * Mathf.Sin(ang));
                        y = float.IsNaN(ya) ? float.NaN : Mathf.Min(y, ya);
                    }
                    if (float.IsNaN(y)) { continue; }
                    if (side < 0) {
                        // Checked again, as the stand's lowest point can fall under 0.6 m.
                        if (y >= 0.6f) {
                            bestMaiden = -off; maiden = p; maidenY = y; maidenOff = off;
                        }
                    } else {
                        float score = Mathf.Min(y, 0.45f) - 0.01f * Mathf.Abs(off - 35f);
                        // Strict >, so among equal scores (e.g. every head over 0.45 m at 35 m)
                        // the first in scan order, x outer and z inner, is kept.
                        if (score > bestReef) {
                            bestReef = score; reefAt = p; reefY = y; reefOff = off;
                        }
                    }
                }
            }
            var notes = new List<string>();
            Func<Vector2, float, string> place = (p, dc) => "at (" + p.x.ToString("F0") + ", " + p.y.ToString("F0") + "), "
                + dc.ToString("F0") + " m off the cut's middle, " + (p - t3).magnitude.ToString("F0") + " m from Tower 3";
            if (!float.IsNaN(maiden.x)) {
                // Dry rock with the rim capped at 3 m; the spot is then kept in _dkCutCairnAt.
                notes.Add(DkCairnAt(holder, root, rockPaint, layer, maiden, false, 3f,
                    "the Pilots' Cut's cairn on Maiden Rock's side " + place(maiden, maidenOff)
                    + " (its rock " + maidenY.ToString("F1") + " m and over)"));
                _dkCutCairnAt.Add(maiden);
            } else {
                notes.Add("WARNING: no Pilots' Cut cairn on Maiden Rock's side (no rock over " + 0.6f.ToString("F1") + " m found there)");
            }
            if (!float.IsNaN(reefAt.x)) {
                // A reef head reaching 0.45 m gets the dry-rock build with a measured rim; only
                // one under it gets the fixed rim and footing.
                bool awash = reefY < 0.45f;
                notes.Add(DkCairnAt(holder, root, rockPaint, layer, reefAt, awash, 3f,
                    "the Pilots' Cut's cairn on the reef's side " + place(reefAt, reefOff)
                    + " (the reef head " + reefY.ToString("F1") + " m, " + (awash ? "under the high water" : "dry") + ")"));
                _dkCutCairnAt.Add(reefAt);
            } else {
                notes.Add("WARNING: no Pilots' Cut cairn on the reef's side (no reef found there)");
            }
            // The notes joined by "; ", warnings included.
            return string.Join("; ", notes.ToArray());
        }

        /// <summary>
        /// On by default, under the section named W.
        /// </summary>
        private void BindDkSnowFalls(string W) {
            _dkSnowFalls = Config.Bind(W, "Snow falls instead of cold rain", true,
                "Inside the Dalkey Islands' region: when it rains and the islands "
                + "are below freezing, the rain falls as snow (sleet from 0 to +1 C). "
                + "Off: the game's rain always.");
        }

        internal static string PatchSnowfall(Harmony h)
        {
            // Harmony's AccessTools finds the method by name whether public or not; the postfix
            // below is ordered after the two mod ids listed and at the lowest priority.
            var apply = AccessTools.Method(typeof(Weather), "ApplyWeather");
            if (apply == null) {
                return "Weather.ApplyWeather not found - no snow instead of cold rain at the Dalkey Islands";
            }
            // After the Climate mod (it scales the rain emitters) and Better
            // Storms (it takes the game's Rain object over), named as well
            // as last.
            h.Patch(apply, postfix: new HarmonyMethod(typeof(MartelloTowerPlugin), nameof(SnowInsteadOfRain))
                { after = new[] { "com.raddude.climate", "DogEggz.BetterStorm" }, priority = Priority.Last });
            // The patch is in place; this text is only for the caller's log.
            return "cold rain falls as snow inside the Dalkey Islands' region (after the Climate mod and Better Storms)";
        }
        /// <summary>
        /// Harmony fills the three-underscore parameters from the patched Weather object's rain,
        /// outerRain and rainSplash fields.
        /// </summary>
        private static void SnowInsteadOfRain(ParticleSystem ___rain, ParticleSystem ___outerRain, ParticleSystem ___rainSplash)
        {
            try {
                var p = Instance;
                float f = 0f;                 // the snow's share (0 = do nothing)
                // Read before this hook lowers it further down.
                float wx = GameState.rainIntensity;
                // Snow only with the setting on, the region built, a game running and some rain
                // falling.
                if (p != null && p._dkSnowFalls != null && p._dkSnowFalls.Value
                    && p._dkRegionGo != null && GameState.playing && wx > 0.001f) {
                    var cam = Camera.main;
                    if (cam != null) {
                        // Horizontal distance only, compared squared against a 4000 m radius.
                        Vector3 dp = cam.transform.position - p._dkRegionGo.transform.position;
                        dp.y = 0f;
                        if (dp.sqrMagnitude <= 4000f * 4000f
                            && !p.DkWarmSeason(Mathf.Max(0, GameState.day))) {
                            // 1 - temperature clamped: 0 C or below gives all snow, 0.5 C half, 1
                            // C or over none.
                            f = Mathf.Clamp01(1f - p.SnowTemp());
                        }
                    }
                }
                // No snow: the snow field is silenced and the rain is left as ApplyWeather set it.
                if (f <= 0f) { SnowEmit(0f); return; }
                // Built once; after a failure it is not tried again.
                if (_sfSnow == null && !_sfFailed) { SnowMake(___outerRain, p); }
                float k = 1f - f;             // the rain's own share of the weather
                Scale(___rain, k); Scale(___outerRain, k); Scale(___rainSplash, k);
                // Better Storms' rain lives on a part of its own, looked up
                // again every three seconds.
                if (Time.unscaledTime >= _sfBsLook) {
                    _sfBsLook = Time.unscaledTime + 3f;
                    // Only shiftingWorld's direct children are searched.
                    _sfBsRain = Refs.shiftingWorld != null
                        ? FindChild(Refs.shiftingWorld, "Better Storm Rain") : null;
                }
                if (_sfBsRain != null) { Scale(_sfBsRain.GetComponent<ParticleSystem>(), k); }
                // The weather is left with what still falls as rain; the
                // snow's share is kept apart.
                SnowRainNow = wx * f; SnowRainAt = Time.time;
                // With wx 2 and f 0.75: 1.5 goes to snow, 0.5 stays as rain, and the snow emits
                // min(666.67, 200) * 0.75 = 150 per second.
                GameState.rainIntensity = wx * k;
                // The cap of 666.67 is reached at wx 6.67.
                SnowEmit(Mathf.Min(666.6667f, 100f * wx) * f);
                SnowFollow();
                // Logged on the first snowing call only.
                if (!_sfSaid && p != null) {
                    _sfSaid = true;
                    p.Logger.LogInfo("Tamarack: snow falling instead of rain at the "
                        + "Dalkey Islands - " + _sfTemp.ToString("F1") + " C, rain "
                        + wx.ToString("F1") + ", " + (f * 100f).ToString("F0")
                        + "% of it snow (r900).");
                }
            } catch (Exception e) {
                // A broken fall is the game's rain, never a thrown frame.
                _sfFailed = true; SnowEmit(0f);
                // _sfFailed keeps SnowMake from running again.
                if (Instance != null) {
                    Instance.Logger.LogWarning("Tamarack: snow instead of rain - "
                        + e.Message + " (the game's rain is left as it is).");
                }
            }
        }
        /// <summary>
        /// Direct children only; the first with that name wins.
        /// </summary>
        private static GameObject FindChild(Transform t, string name)
        {
            foreach (Transform c in t) { if (c != null && c.name == name) { return c.gameObject; } }
            return null;
        }
        // Every rain the game or another mod keeps is let run and scaled to
        // what still falls as rain (1 - snow share).
        private static void Scale(ParticleSystem ps, float k)
        {
            // Only the rate's constant is read and written back as a constant.
            if (ps == null) { return; }
            var em = ps.emission;
            em.rateOverTime = em.rateOverTime.constant * k;
        }
        // The islands' temperature now.
        private float SnowTemp()
        {
            // Two seconds between reads of the temperature and the hour.
            if (Time.time < _sfTempAt) { return _sfTemp; }
            // Within the two seconds the last reading is returned.
            _sfTempAt = Time.time + 2f;
            // A clock that cannot be read is read as noon.
            float h0 = 12f;
            // If the sun's clock throws, the hour stays at noon.
            try { h0 = Sun.sun.localTime; } catch (Exception) { }
            bool noted;
            // Day held at 0 or more and hour within 0..24; the noted flag is not used here.
            _sfTemp = DkTempC(Mathf.Max(0, GameState.day), Mathf.Clamp(h0, 0f, 24f), out noted);
            return _sfTemp;
        }
        // The mod's own snow field's rate (nothing while it is not made).
        private static void SnowEmit(float rate)
        {
            // Nothing to set until SnowMake has built the field.
            if (_sfSnow == null) { return; }
            var em = _sfSnow.emission;
            em.rateOverTime = rate;
        }
    }
}
