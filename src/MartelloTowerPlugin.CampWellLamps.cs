/*
 * Builds two kinds of camp fixture: a public well, and lantern posts. The well is made from
 * procedural CampMb meshes and separate box colliders under one frame at CampWellAt, with a
 * clickable mouth carrying a CisternTap. For the lamps, BuildCampLamps finds a lantern prefab
 * through CampLanternSource, places one post per chosen CampLampAt entry facing the nearest
 * _campRoad point, and has CampPostLamp copy the prefab's meshes, lights and particle systems onto
 * each post. Each post's lights, base intensities and flames go into its own DockLamp, which is
 * kept in _campLamps and switched on through DockLampLight.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each well part is gathered into a CampMb and emitted with Make under the well frame, so
        /// every coordinate below is local to the ground point sampled at CampWellAt. The returned
        /// text describes what was built.
        /// </summary>
        private string BuildCampWell(Transform camp, Transform root)
        {
            float gy = CampGround(root, CampWellAt.x, CampWellAt.y, 21f);
            Transform well = CampFrame(camp, "public well (Tamarack camp)",
                CampWellAt.x, gy, CampWellAt.y, 0f);

            // The stone ring is WS wedges. Each wedge adds an outer wall, an inner wall and a top
            // cap, and gets its own collider, so the ring stays hollow for the bucket.
            CampMb rIn = new CampMb(0.9f);
            int WS = 16;
            for (int i = 0; i < WS; i++)
            {
                // Wedge angles step by 2π/WS. With WS = 16, wedge i = 4 spans π/2 to 5π/8, which
                // is 90° to 112.5°.
                float a0 = i * Mathf.PI * 2f / WS, a1 = (i + 1) * Mathf.PI * 2f / WS;
                Vector3 p0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
                Vector3 p1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                // The normalized sum of the two unit rim points is the wedge's bisector. It serves
                // as the outer wall's normal here and, negated, as the inner wall's normal.
                Vector3 outward = (p0 + p1).normalized;
                // Outer wall at radius 0.88, from -0.30 up to CreekFloor0.
                rIn.Face(
                    p0 * 0.88f + Vector3.up * -0.30f, p1 * 0.88f + Vector3.up * -0.30f,
                    p1 * 0.88f + Vector3.up * CreekFloor0, p0 * 0.88f + Vector3.up * CreekFloor0,
                    outward, (p1 - p0).normalized, Vector3.up);
                // Inner wall at radius 0.62, from 0.42 up to CreekFloor0, facing the shaft.
                rIn.Face(
                    p0 * 0.62f + Vector3.up * 0.42f, p1 * 0.62f + Vector3.up * 0.42f,
                    p1 * 0.62f + Vector3.up * CreekFloor0, p0 * 0.62f + Vector3.up * CreekFloor0,
                    -outward, (p1 - p0).normalized, Vector3.up);
                // Flat cap across the top, from radius 0.62 out to 0.92.
                rIn.Face(
                    p0 * 0.62f + Vector3.up * CreekFloor0, p1 * 0.62f + Vector3.up * CreekFloor0,
                    p1 * 0.92f + Vector3.up * CreekFloor0, p0 * 0.92f + Vector3.up * CreekFloor0,
                    Vector3.up, Vector3.right, Vector3.forward);
                // The collider sits out along the bisector and is turned to face outward. Its
                // width is the chord at radius 0.88: 2·0.88·sin(π/16) ≈ 0.343, plus CreekFilm so
                // that neighbouring boxes overlap.
                Vector3 cen = outward * CreekFloor0;
                GameObject seg = new GameObject("well ring");
                seg.transform.SetParent(well, false);
                seg.transform.localPosition = cen + Vector3.up * 0.225f;
                seg.transform.localRotation = Quaternion.LookRotation(outward, Vector3.up);
                seg.AddComponent<BoxCollider>().size = new Vector3(
                    2f * 0.88f * Mathf.Sin(Mathf.PI * 2f / WS / 2f) + CreekFilm, 1.05f, 0.26f);
            }
            rIn.Make(well, "stone ring", _cStone);

            // Two 16-sided discs of radius 0.62 fill the shaft: the water surface at height
            // LhStrength, and a dark disc at 0.42, level with the inner wall's bottom.
            CampMb water = new CampMb(1.0f), water2 = new CampMb(1.0f);
            List<Vector3> depth = new List<Vector3>(), depth2 = new List<Vector3>();
            for (int i = 0; i < WS; i++)
            {
                float a = i * Mathf.PI * 2f / WS;
                depth.Add(new Vector3(Mathf.Cos(a) * 0.62f, LhStrength, Mathf.Sin(a) * 0.62f));
                depth2.Add(new Vector3(Mathf.Cos(a) * 0.62f, 0.42f, Mathf.Sin(a) * 0.62f));
            }
            water.Poly(depth.ToArray(), Vector3.up, Vector3.right, Vector3.forward);
            water2.Poly(depth2.ToArray(), Vector3.up, Vector3.right, Vector3.forward);
            // The water material is a copy, so the tint and bump settings leave _cWater unchanged.
            // The copy is recorded in _campOwn with the camp's other created objects.
            Material wl = new Material(_cWater) { name = "tamarack camp well water" };
            wl.color = new Color(0.08f, 0.10f, 0.09f, 0.94f);
            _campOwn.Add(wl);
            // Only shaders that expose _BumpScale get the value.
            if (wl.HasProperty("_BumpScale")) wl.SetFloat("_BumpScale", CabP);
            wl.mainTextureScale = new Vector2(1.5f, 1.5f);
            water.Make(well, "well water", wl);
            water2.Make(well, "well's depth", _cDark);

            // The windlass is two posts at x = ±CreekBank from -0.40 to PortDudeReach, an axle log
            // between them, and a small crank arm and handle at the +x end.
            CampMb fr = CampOakMb();
            foreach (float s in new float[] { -1f, 1f })
                fr.Timber(V(s * CreekBank - 0.06f, -0.40f, -0.06f),
                          V(s * CreekBank + 0.06f, PortDudeReach, 0.06f));
            // The axle runs at height 1.30 from x = -0.74 to CreekFloor0 + 0.17, with StoreBarrel
            // sides.
            fr.Log(V(-0.74f, 1.30f, 0f), V(CreekFloor0 + 0.17f, 1.30f, 0f), 0.08f,
                StoreBarrel, null);
            fr.Timber(V(0.92f, 1.10f, -0.02f), V(0.96f, 1.32f, 0.02f));
            fr.Log(V(0.96f, 1.12f, 0f), V(1.10f, 1.12f, 0f), 0.02f, 6, null);
            fr.Make(well, "windlass", _cOak);
            CampMb rope = new CampMb(0.5f);
            // The rope hangs at z = LhInFW from 1.24 down to 0.98, the bucket's rim height.
            rope.Log(V(0f, 1.24f, LhInFW), V(0f, 0.98f, LhInFW), TcLip, 5, null);
            rope.Make(well, "well rope", _cRope);

            // The bucket is an open StoreBarrel-sided tube of radius 0.15 centred at z = LhInFW,
            // spanning 0.68 to 0.98. Each side is emitted twice with opposite normals so it shows
            // from inside and out.
            CampMb bch = new CampMb(LhGlowDeg);
            for (int i = 0; i < StoreBarrel; i++)
            {
                float a0 = i * Mathf.PI * 2f / StoreBarrel, a1 = (i + 1) * Mathf.PI * 2f / StoreBarrel;
                Vector3 c0 = new Vector3(Mathf.Cos(a0) * 0.15f, 0f, Mathf.Sin(a0) * 0.15f + LhInFW);
                Vector3 c1 = new Vector3(Mathf.Cos(a1) * 0.15f, 0f, Mathf.Sin(a1) * 0.15f + LhInFW);
                Vector3 rim = new Vector3(Mathf.Cos((a0 + a1) * 0.5f), 0f, Mathf.Sin((a0 + a1) * 0.5f));
                bch.Face(c0 + Vector3.up * 0.68f, c1 + Vector3.up * 0.68f,
                         c1 + Vector3.up * 0.98f, c0 + Vector3.up * 0.98f, rim, (c1 - c0).normalized, Vector3.up);
                bch.Face(c0 + Vector3.up * 0.68f, c1 + Vector3.up * 0.68f,
                         c1 + Vector3.up * 0.98f, c0 + Vector3.up * 0.98f, -rim, (c1 - c0).normalized, Vector3.up);
            }
            bch.Make(well, "bucket", _cFir);

            // Two sheets slope from eaves at z = ±CreekFloor0, height 1.62, up to a shared ridge
            // at 1.62 + 0.56 = 2.18, spanning x = -1 to 1.
            CampMb wr = new CampMb(2.56f, LhChimBreastX, true);
            foreach (float s in new float[] { -1f, 1f })
                wr.Sheet(V(-1.0f, 1.62f, s * CreekFloor0), V(1.0f, 1.62f, s * CreekFloor0),
                    V(1.0f, 1.62f + 0.56f, 0f), V(-1.0f, 1.62f + 0.56f, 0f), 0.03f);
            wr.Make(well, "well roof", _cWeather);

            // The post colliders are separate from the mesh and start at y = 0, not the mesh's
            // -0.40.
            foreach (float s in new float[] { -1f, 1f })
                CampCol(well, "windlass post", V(s * CreekBank - 0.06f, 0f, -0.06f),
                        V(s * CreekBank + 0.06f, PortDudeReach, 0.06f));

            // The mouth is a thin 1.116-square box at height 0.70 on the world-button layer. Its
            // CisternTap carries the text shown for it.
            GameObject tap = new GameObject("well mouth (fill a bottle or barrel)");
            tap.transform.SetParent(well, false);
            tap.transform.localPosition = V(0f, 0.70f, 0f);
            tap.layer = WorldButtonLayer();
            tap.AddComponent<BoxCollider>().size = new Vector3(1.1159999f, 0.06f, 1.1159999f);
            tap.AddComponent<MeshRenderer>();
            CisternTap ct = tap.AddComponent<CisternTap>();
            // If the component is not there, the throw stops the well build with this message.
            if (ct == null) throw new Exception("the well's mouth could not take its click");
            ct.description = "public well\nfresh water";

            // Coordinates are formatted with one decimal place, so 12.345 becomes "12.3".
            return "the public well at E " + CampWellAt.x.ToString("F1") + " N " + CampWellAt.y.ToString("F1") +
                " (a stone ring, windlass, rope and bucket; it fills a held bottle or barrel)";
        }

        /// <summary>
        /// Entry 114 of the prefab directory is taken first, but only if its lowercased name
        /// contains "lantern". Otherwise the first entry whose lowercased name contains "lantern m"
        /// is used, and null comes back when the directory is absent or nothing matches.
        /// </summary>
        private static GameObject CampLanternSource()
        {
            GameObject it = null;
            if (PrefabsDirectory.instance != null && PrefabsDirectory.instance.directory != null)
            {
                GameObject[] d = PrefabsDirectory.instance.directory;
                if (d.Length > 114 && d[114] != null && d[114].name.ToLower().Contains("lantern")) it = d[114];
                if (it == null)
                    foreach (GameObject g in d)
                        if (g != null && g.name.ToLower().Contains("lantern m")) { it = g; break; }
            }
            return it;
        }

        private string BuildCampLamps(Transform camp, Transform root,
            float tX, float tZ, float tFloor)
        {
            GameObject src = CampLanternSource();
            // With no source, a warning string is returned instead of throwing, so the caller
            // still gets a line of text.
            if (src == null)
                return "WARNING: no lanterns - the game's Medi lantern was not found in its item list";
            Material wood = CampMat("lantern post", null, new Color(0.30f, 0.24f, 0.19f), 0.05f);
            Material iron = CampMat("lantern iron", null, new Color(0.10f, 0.10f, 0.10f), 0.35f);
            // The two materials are kept in fields as well as passed down to each post.
            _campLampWood = wood;
            _campLampIron = iron;
            int n = 0;
            List<string> kinds = new List<string>();
            // Road points 0 through rEnd are searched, at least point 1, and never past the end of
            // _campRoad.
            int rEnd = Mathf.Max(1, _campRoadEnd);
            for (int i = 0; i < CampLampAt.Length; i++)
            {
                // Entry 2 of CampLampAt gets no lantern. Entry 0 is labelled the trade office;
                // every other entry used is labelled the sawmill.
                if (i == 2) continue;
                Vector2 at = CampLampAt[i];
                float gy = CampGround(root, at.x, at.y, 21f);
                float best = float.MaxValue;
                Vector2 toRoad = Vector2.up;
                for (int q = 0; q <= rEnd && q < _campRoad.Length; q++)
                {
                    float d = Vector2.Distance(_campRoad[q], at);
                    if (d < best) { best = d; toRoad = _campRoad[q] - at; }
                }
                // A lamp standing on a road point would give a zero vector, so +y is used instead
                // of normalizing zero.
                if (toRoad.sqrMagnitude < 1e-4f) toRoad = Vector2.up;
                toRoad.Normalize();
                // Yawed by this heading about Y, local -X, where the arm hangs, turns onto toRoad.
                // For example, road due north gives Atan2(0, 1) = 0, so heading = 90 and -X maps
                // to +Z. Road due east gives heading 180, and -X maps to +X.
                float heading = Mathf.Atan2(toRoad.x, toRoad.y) * Mathf.Rad2Deg + 90f;
                float H = FortSideDrop;
                Transform post = CampFrame(camp,
                    i == 0 ? "lantern before the trade office" : "lantern before the sawmill",
                    at.x, gy, at.y, heading);
                // Each post gets its own DockLamp, which CampPostLamp fills before it is stored.
                var set = new DockLamp();
                CampPostLamp(post, src, wood, iron, H, set);
                _campLamps.Add(set);
                n++;
                kinds.Add((i == 0 ? "the trade office" : "the sawmill") + " (post " + H.ToString("F1") + " m)");
            }
            return n + " lanterns on posts (the game's '" + src.name +
                "', looks only) before " + string.Join(", ", kinds.ToArray()) + ", lit dusk to dawn";
        }

        /// <summary>
        /// The post is built from cubes parented to post. The prefab itself is never instantiated;
        /// only its meshes, lights and top-level particle systems are copied, so the lantern is for
        /// looks only.
        /// </summary>
        private void CampPostLamp(Transform post, GameObject src, Material wood, Material iron,
            float H, DockLamp set)
        {
            // PB makes a cube with the given local centre and scale and the given material.
            // Non-solid parts lose their collider.
            Func<string, Vector3, Vector3, Material, bool, GameObject> PB =
                (name, c, size, m, solid) =>
                {
                    GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    o.name = name;
                    o.transform.SetParent(post, false);
                    o.transform.localPosition = c;
                    o.transform.localScale = size;
                    o.GetComponent<MeshRenderer>().sharedMaterial = m;
                    if (!solid) UnityEngine.Object.Destroy(o.GetComponent<Collider>());
                    return o;
                };
            // The post is centred at (H - 0.5)/2 with height H + 0.5, so it runs from -0.5 (below
            // ground) up to H.
            PB("post", new Vector3(0f, (H - 0.5f) * 0.5f, 0f), new Vector3(0.15f, H + 0.5f, 0.15f), wood, true);
            PB("cap", new Vector3(0f, H + 0.03f, 0f), new Vector3(0.21f, 0.06f, 0.21f), iron, false);
            PB("arm", new Vector3(-0.4f, H - 0.18f, 0f), new Vector3(0.8f, 0.05f, 0.05f), iron, false);
            PB("brace", new Vector3(-0.22f, H - TobDayHi, 0f),
                new Vector3(0.62f, 0.04f, 0.04f), iron, false).transform.localRotation
                = Quaternion.Euler(0f, 0f, -40f);
            PB("drop", new Vector3(-0.76f, H - LhBeamClear, 0f), new Vector3(TcT, TcY1, TcT), iron, false);

            Transform lamp = new GameObject("Medi lantern (looks only)").transform;
            lamp.SetParent(post, false);
            List<Light> lights = new List<Light>();
            List<ParticleSystem> flames = new List<ParticleSystem>();
            // The bounds are built in lamp-local space from every mesh corner. anyMesh seeds them
            // at the first corner, because a default Bounds would also take in the origin.
            Bounds bounds = new Bounds();
            bool anyMesh = false;
            Transform srcRoot = src.transform;
            foreach (MeshRenderer r in src.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                GameObject g = new GameObject(r.name);
                g.transform.SetParent(lamp, false);
                // Each copy's position, rotation and scale are taken relative to the source root,
                // so placement keeps the prefab's layout. Scale is divided axis by axis, with a
                // floor of 1e-4 against zero: a renderer at lossy 0.5 under a root at 0.25 gets 2.
                g.transform.localPosition = srcRoot.InverseTransformPoint(r.transform.position);
                g.transform.localRotation = Quaternion.Inverse(srcRoot.rotation) * r.transform.rotation;
                g.transform.localScale = new Vector3(r.transform.lossyScale.x / Mathf.Max(1e-4f, srcRoot.lossyScale.x),
                    r.transform.lossyScale.y / Mathf.Max(1e-4f, srcRoot.lossyScale.y),
                    r.transform.lossyScale.z / Mathf.Max(1e-4f, srcRoot.lossyScale.z));
                g.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                g.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                Bounds lb = f.sharedMesh.bounds;
                for (int dxs = -1; dxs <= 1; dxs += 2)
                    for (int dys = -1; dys <= 1; dys += 2)
                        for (int dzs = -1; dzs <= 1; dzs += 2)
                        {
                            // All 8 corners of the mesh bounds (each sign in ±1) are carried
                            // through the copy's scale, rotation and position into lamp space.
                            Vector3 corner = g.transform.localPosition +
                                g.transform.localRotation * Vector3.Scale(
                                    lb.center + Vector3.Scale(lb.extents,
                                        new Vector3(dxs, dys, dzs)), g.transform.localScale);
                            if (!anyMesh) { bounds = new Bounds(corner, Vector3.zero); anyMesh = true; }
                            else bounds.Encapsulate(corner);
                        }
            }
            foreach (Light sl in src.GetComponentsInChildren<Light>(true))
            {
                GameObject g = new GameObject("lantern light");
                g.transform.SetParent(lamp, false);
                g.transform.localPosition = srcRoot.InverseTransformPoint(sl.transform.position);
                Light L = g.AddComponent<Light>();
                L.type = sl.type;
                L.color = sl.color;
                // Copied lights get at least range 8 and intensity 1.2, and shadows are off.
                L.range = Mathf.Max(sl.range, 8f);
                L.intensity = Mathf.Max(sl.intensity, 1.2f);
                L.shadows = LightShadows.None;
                L.renderMode = sl.renderMode;
                lights.Add(L);
            }
            foreach (ParticleSystem par in src.GetComponentsInChildren<ParticleSystem>(true))
            {
                // A particle system with a particle-system ancestor inside the source is skipped,
                // because instantiating that ancestor already brings it along.
                if (par.transform.parent != null && par.transform.parent.GetComponentInParent<ParticleSystem>() != null &&
                    par.transform.parent.GetComponentInParent<ParticleSystem>().transform.IsChildOf(srcRoot)) continue;
                GameObject g = UnityEngine.Object.Instantiate(par.gameObject, lamp, false);
                g.name = "lantern flame";
                g.transform.localPosition = srcRoot.InverseTransformPoint(par.transform.position);
                g.transform.localRotation = Quaternion.Inverse(srcRoot.rotation) * par.transform.rotation;
                // Every component except Transform, ParticleSystem and ParticleSystemRenderer is
                // removed from the copy, so only the flame visuals remain.
                foreach (Component c in g.GetComponentsInChildren<Component>(true))
                {
                    if (c is Transform || c is ParticleSystem || c is ParticleSystemRenderer) continue;
                    UnityEngine.Object.Destroy(c);
                }
                ParticleSystem ps = g.GetComponent<ParticleSystem>();
                if (ps != null) flames.Add(ps);
            }
            // With no light in the prefab, a warm point light is added at the mesh bounds' centre,
            // or at the origin when there was no mesh.
            if (lights.Count == 0)
            {
                GameObject g = new GameObject("lantern light");
                g.transform.SetParent(lamp, false);
                g.transform.localPosition = anyMesh ? bounds.center : Vector3.zero;
                Light L = g.AddComponent<Light>();
                L.type = LightType.Point;
                L.color = new Color(1f, 0.78f, 0.45f);
                L.range = 10f;
                L.intensity = FlagH;
                L.shadows = LightShadows.None;
                lights.Add(L);
            }
            // The lamp is shifted so the top centre of its mesh bounds meets the arm's drop point,
            // (-0.76, H - 0.42).
            Vector3 arm = new Vector3(-0.76f, H - 0.42f, 0f);
            lamp.localPosition = arm - (anyMesh ? new Vector3(bounds.center.x, bounds.max.y, bounds.center.z) : Vector3.zero);

            set.lights = lights.ToArray();
            // baseI holds each light's build-time intensity, in the same order as lights.
            set.baseI = new float[set.lights.Length];
            for (int li = 0; li < set.lights.Length; li++) set.baseI[li] = set.lights[li].intensity;
            set.flames = flames.ToArray();
            // The lamp is marked lit, and DockLampLight applies that state at once.
            set.lit = true;
            DockLampLight(set, true);
        }
    }
}
