/*
 * Builds a larch wood over the island's terrain from a text list of trees, keeps its look in step
 * with the calendar and snow, and rebuilds and runs the keeper's lighthouse. DkWoodSteps starts
 * BuildDkWood under a fresh generation number; the build groups trees into 32 m blocks and makes
 * one block per granted build turn, keeping each block's stages and UV arrays in _dkWoodBlocks.
 * DkWoodTick later rewrites those UVs in place, and DkWoodTakeDown bumps the generation so a
 * running build stops before it destroys the meshes. For the lighthouse, a setting change raises
 * _lhRebuild, and DkLightsTick then tears down, rebuilds and drives the lamps from the sun. The
 * texture helpers find a loaded game texture or read raw pixels from the game's resource file,
 * checked against a hash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using AlveLia;
using HarmonyLib;
using TamarackIsland;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The lighthouse on/off setting; DkLightsTick reads it both to decide whether to rebuild
        /// and whether a build turn is needed.
        /// </summary>
        ConfigEntry<bool> _lhOn;
        /// <summary>
        /// Build generation: DkWoodSteps takes the next number and DkWoodTakeDown bumps it, so any
        /// BuildDkWood still holding an older number stops at its next check.
        /// </summary>
        int _dkWoodGen;
        /// <summary>
        /// Summary of the last wood build, or why there is no wood; DkWoodSteps clears it to null
        /// before a build and logs it only if the build set it.
        /// </summary>
        string _dkWoodSaid;
        /// <summary>
        /// Whether the current block UVs show snow on the boughs; DkWoodTick compares the live snow
        /// state against it to tell when every tree must be redrawn.
        /// </summary>
        bool _dkWoodSnow;
        /// <summary>
        /// Time.time before which DkWoodTick does nothing, which spaces its checks 2 s apart.
        /// </summary>
        float _dkWoodTickAt;

        // --- the Dalkey larch trees ---

        /// <summary>
        /// Builds the larch wood from dalkey_larch.txt in 32 m squares, a block a frame: a near and a far mesh
        /// and one LOD group per square, the boughs' stems and the solid trunks.
        /// </summary>
        private System.Collections.IEnumerator BuildDkWood(Transform root, string dir, int gen)
        {
            // Inactive children count too, so a terrain that is switched off still gives heights.
            Terrain island = root.GetComponentInChildren<Terrain>(true);
            if (island == null)
            {
                _dkWoodSaid = "no larch wood (the island has no terrain to stand it on)";
                yield break;
            }
            string path = Path.Combine(dir, "dalkey_larch.txt");
            if (!File.Exists(path))
            {
                _dkWoodSaid = "no larch wood (dalkey_larch.txt is not there)";
                yield break;
            }
            DkWoodMats(dir);
            // The thickness setting becomes a rank cut-off: at 60 % keep is 0.6, so a tree ranked
            // 0.59 stays and one ranked 0.6 goes; a setting below 10 still keeps a tenth of the
            // ranks.
            float keep = Mathf.Clamp(_dkWoodThick.Value, 10f, 100f) / 100f;
            List<DkLarch> all = new List<DkLarch>();
            int listed = 0, campCut = 0;
            Vector3 anchor = island.transform.position;
            foreach (string line in File.ReadAllLines(path))
            {
                // Fields are split on single spaces, so a doubled space yields an empty field;
                // rows with fewer than nine fields or not starting with "larch" are skipped and
                // not counted in listed.
                string[] f = line.Split(' ');
                if (f.Length < 9 || f[0] != "larch")
                {
                    continue;
                }
                listed++;
                DkLarch t = new DkLarch
                {
                    x = Flt(f[1], 0f), z = Flt(f[2], 0f), h = Flt(f[3], 15f),
                    kind = f[4].Length > 0 ? f[4][0] : 'm', seed = (int)Flt(f[5], 1f),
                    rank = Flt(f[6], 0f), turn = Flt(f[7], 0.5f), yaw = Flt(f[8], 0f),
                };
                // Trees cut by thickness are counted in listed but not in campCut, so the summary
                // can report both.
                if (t.rank >= keep)
                {
                    continue;
                }
                if (CampClearsTree(t.x, t.z))
                {
                    campCut++;
                    continue;
                }
                Vector3 w = root.TransformPoint(new Vector3(t.x, 0f, t.z));
                // The tree's local spot goes to world space to sample the terrain; SampleHeight is
                // relative to the terrain, so the terrain's own y is added back before converting
                // to the root's local space, giving g as the ground height under the trunk.
                t.g = root.InverseTransformPoint(new Vector3(w.x, island.SampleHeight(w) + anchor.y, w.z)).y;
                all.Add(t);
            }

            GameObject wood = new GameObject("larch wood (Martello Tower)");
            wood.transform.SetParent(root, false);
            // The wood is recorded before any block exists so DkWoodTakeDown can remove a partly
            // built wood.
            _dkWoodGo = wood;
            _dkWoodBlocks.Clear();
            IslandLoad.Join(wood, true);
            int layer = island.gameObject.layer;

            Dictionary<long, DkWoodBlock> cell = new Dictionary<long, DkWoodBlock>();
            List<DkWoodBlock> blocks = new List<DkWoodBlock>();
            foreach (DkLarch t in all)
            {
                // The x cell goes in the high 32 bits and the z cell, cast to uint, in the low 32,
                // so a negative z cannot sign-extend over x. For x 70 and z -5 the cells are 2 and
                // -1, giving key 0x2FFFFFFFF.
                long key = ((long)Mathf.FloorToInt(t.x / 32f) << 32) ^ (uint)Mathf.FloorToInt(t.z / 32f);
                DkWoodBlock b;
                if (!cell.TryGetValue(key, out b))
                {
                    b = new DkWoodBlock();
                    cell[key] = b;
                    blocks.Add(b);
                }
                b.trees.Add(t);
            }

            int day = DkWoodDay();
            long tris0 = 0L, tris1 = 0L, trisStem = 0L, solid = 0;
            bool shadows = _dkWoodShadows.Value;
            _dkWoodSnow = DkSnowLying();
            _dkWoodCal = day;
            foreach (DkWoodBlock blk in blocks)
            {
                // Waits frame by frame for a build turn, but gives up waiting as soon as the
                // generation moves on or the wood object has been destroyed.
                while (gen == _dkWoodGen && wood != null && !IslandLoad.BuildTurn())
                {
                    yield return null;
                }
                if (gen != _dkWoodGen || wood == null)
                {
                    yield break;
                }
                GameObject go = new GameObject("larch block");
                go.transform.SetParent(wood.transform, false);
                go.layer = layer;
                // Each tree's season stage is kept per block so DkWoodTick can tell which trees
                // changed.
                blk.stage = new int[blk.trees.Count];
                for (int i = 0; i < blk.trees.Count; i++)
                {
                    blk.stage[i] = DkStageOn(blk.trees[i], day);
                }

                Renderer[] rend = new Renderer[2];
                DkStems stems = new DkStems();
                // Pass 0 is the near copy, which also collects the bough stems; pass 1 is the far
                // copy, built with the light flag and no stems.
                for (int lodi = 0; lodi < 2; lodi++)
                {
                    List<Vector3> v = new List<Vector3>();
                    List<Vector3> nm = new List<Vector3>();
                    List<Vector2> uv = new List<Vector2>();
                    List<bool> top = new List<bool>();
                    List<int> tBark = new List<int>(), tNeedle = new List<int>();
                    DkWoodLod l = new DkWoodLod
                    {
                        start = new int[blk.trees.Count],
                        count = new int[blk.trees.Count],
                    };
                    for (int i = 0; i < blk.trees.Count; i++)
                    {
                        DkLarch t = blk.trees[i];
                        DkLarchMesh(t, lodi == 1, v, nm, uv, top, tBark, tNeedle,
                            out l.start[i], out l.count[i],
                            lodi == 0 ? stems : null);
                    }
                    // baseUv stays untouched so every later redraw starts from the original UVs;
                    // uv is the working copy that gets the season cell applied.
                    l.baseUv = uv.ToArray();
                    l.uv = (Vector2[])l.baseUv.Clone();
                    l.top = top.ToArray();
                    for (int i = 0; i < blk.trees.Count; i++)
                    {
                        // Each tree owns the vertex range start..start+count in this mesh, which
                        // is how a single tree's UVs are recoloured without touching its
                        // neighbours.
                        for (int k = l.start[i]; k < l.start[i] + l.count[i]; k++)
                        {
                            l.uv[k] = DkCell(DkShown(blk.stage[i], l.top[k], _dkWoodSnow), l.baseUv[k]);
                        }
                    }
                    Mesh mesh = new Mesh { name = "dalkey larch block " + lodi };
                    // 16-bit indices reach only 65535 vertices, so larger blocks switch to 32-bit
                    // indices.
                    if (v.Count > 65000)
                    {
                        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    }
                    mesh.SetVertices(v);
                    mesh.SetNormals(nm);
                    mesh.uv = l.uv;
                    // Submesh 0 (tBark) draws with _dkBarkMat and submesh 1 (tNeedle) with
                    // _dkNeedleMat, following the material order below.
                    mesh.subMeshCount = 2;
                    mesh.SetTriangles(tBark, 0);
                    mesh.SetTriangles(tNeedle, 1);
                    mesh.RecalculateBounds();
                    l.mesh = mesh;
                    blk.lod[lodi] = l;
                    if (lodi == 0)
                    {
                        // Triangle counts are index counts divided by three; they feed only the
                        // summary line.
                        tris0 += (tBark.Count + tNeedle.Count) / 3;
                    }
                    else
                    {
                        tris1 += (tBark.Count + tNeedle.Count) / 3;
                    }
                    GameObject tg = new GameObject(lodi == 0 ? "larches" : "larches (far)");
                    tg.transform.SetParent(go.transform, false);
                    tg.layer = layer;
                    tg.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer mr = tg.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = new Material[] { _dkBarkMat, _dkNeedleMat };
                    // Only the near copy can cast shadows, and only when the shadow setting is on.
                    mr.shadowCastingMode = lodi == 0 && shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    rend[lodi] = mr;
                }
                Renderer boughs = null;
                if (stems.v.Count > 0)
                {
                    Mesh stemMesh = new Mesh { name = "dalkey larch stems" };
                    if (stems.v.Count > 65000)
                    {
                        stemMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    }
                    stemMesh.SetVertices(stems.v);
                    stemMesh.SetNormals(stems.n);
                    stemMesh.SetUVs(0, stems.uv);
                    stemMesh.SetTriangles(stems.t, 0);
                    stemMesh.RecalculateBounds();
                    // The stem mesh is never edited after this, so its CPU copy is released; the
                    // block meshes keep theirs because DkWoodTick rewrites their UVs.
                    stemMesh.UploadMeshData(true);
                    GameObject sg = new GameObject("larch boughs (stems)");
                    sg.transform.SetParent(go.transform, false);
                    sg.layer = layer;
                    sg.AddComponent<MeshFilter>().sharedMesh = stemMesh;
                    MeshRenderer sr = sg.AddComponent<MeshRenderer>();
                    sr.sharedMaterial = _dkBarkMat;
                    sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    sr.receiveShadows = false;
                    boughs = sr;
                    tris0 += stems.t.Count / 3;
                    trisStem += stems.t.Count / 3;
                }
                LODGroup lg = go.AddComponent<LODGroup>();
                blk.lg = lg;
                // LOD level 0 draws the near trees together with their stems, level 1 draws the
                // far copy, at the distances DkWoodReach gives.
                FarSight.Set(
                    lg,
                    new[] { boughs != null ? new[] { rend[0], boughs } : new[] { rend[0] }, new[] { rend[1] } },
                    DkWoodReach());
                List<Vector3> cv = new List<Vector3>();
                List<int> ct = new List<int>();
                foreach (DkLarch t in blk.trees)
                {
                    // Trees under 4 m get no trunk collider.
                    if (t.h < 4f)
                    {
                        continue;
                    }
                    // Trunk half-width scales with height by kind: a 20 m mature tree gives 0.016
                    // × 20 × 1.25 = 0.4 m, an old one of the same height 0.525 m.
                    float rr = (t.kind == 'o' ? 0.021f : t.kind == 'y' ? 0.024f : 0.016f) * t.h * 1.25f;
                    int bi = cv.Count;
                    for (int i = 0; i < 4; i++)
                    {
                        // Corners sit at 45, 135, 225 and 315 degrees, making a square prism
                        // around the trunk.
                        float a = i * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
                        Vector3 c = new Vector3(t.x + Mathf.Cos(a) * rr, 0f, t.z + Mathf.Sin(a) * rr);
                        // Even vertices are the bottom corners, half a metre below ground; odd
                        // ones are the tops, 2.6 m above, so the collider is 3.1 m tall.
                        cv.Add(c + Vector3.up * (t.g - 0.5f));
                        cv.Add(c + Vector3.up * (t.g + 2.6f));
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        int a0 = bi + 2 * i, a1 = bi + 2 * ((i + 1) % 4);
                        // Each side adds its quad twice with opposite windings, so it blocks from
                        // inside and outside; the modulo wraps the fourth side back to the first
                        // corner. The prism has no caps.
                        ct.AddRange(new[] { a0, a0 + 1, a1 + 1, a0, a1 + 1, a1, a0, a1 + 1, a0 + 1, a0, a1, a1 + 1 });
                    }
                    solid++;
                }
                if (cv.Count > 0)
                {
                    Mesh cm = new Mesh { name = "dalkey larch trunks" };
                    cm.SetVertices(cv);
                    cm.SetTriangles(ct, 0);
                    cm.RecalculateBounds();
                    GameObject cg = new GameObject("larch trunks");
                    cg.transform.SetParent(go.transform, false);
                    cg.layer = layer;
                    // The trunk mesh serves only as a collider; nothing renders it.
                    cg.AddComponent<MeshCollider>().sharedMesh = cm;
                }
                // A block is published only once its stages and both LODs are filled, so
                // DkWoodTick never sees a half-built block.
                _dkWoodBlocks.Add(blk);
                // One block per frame keeps each frame's work bounded.
                yield return null;
            }

            // Counts trees per kind among those kept; K returns 0 for a kind that never appears.
            Dictionary<char, int> kinds = new Dictionary<char, int>();
            foreach (DkLarch t in all)
            {
                int n;
                kinds.TryGetValue(t.kind, out n);
                kinds[t.kind] = n + 1;
            }
            Func<char, int> K = c => { int n; return kinds.TryGetValue(c, out n) ? n : 0; };
            _dkWoodSaid = "the larch wood: " + all.Count + " of its " + listed + " trees (" + Mathf.RoundToInt(keep * 100f)
                + "% thick: young " + K('y') + ", mature " + K('m') + ", old " + K('o') + ", Douglas fir " + K('f')
                + ") in " + _dkWoodBlocks.Count + " blocks, " + (tris0 / 1000L) + "k triangles near ("
                + (trisStem / 1000L) + "k of them the boughs' stems), "
                + (tris1 / 1000L) + "k far, " + solid + " trunks solid; " + DkWoodToday(day) + "; " + _dkWoodMatSaid
                + (campCut > 0 ? "; " + campCut + " cut for the Tamarack camp's road, stream and buildings" : "")
                + "; full trees within " + DkWoodReach()[0].ToString("F0") + " m, the lighter copy out to " + DkWoodReach()[1].ToString("F0")
                + " m (" + FarSight.Said() + ")";
        }

        private string DkWoodToday(int day)
        {
            // Days from 1000 up mean a held season: 1003 shows Gold, and anything past 1005 stays
            // on Bare.
            if (day >= 1000)
            {
                string[] held = new[] { "Spring", "Summer", "Turning", "Gold", "Bronze", "Bare" };
                return "showing " + held[Mathf.Clamp(day - 1000, 0, 5)] + " (F1)";
            }
            // Stages must lie in 0..6 to index this tally; the seventh slot is the Douglas fir,
            // which has its own stage.
            int[] tally = new int[7];
            foreach (DkWoodBlock b in _dkWoodBlocks)
            {
                foreach (int s in b.stage)
                {
                    tally[s]++;
                }
            }
            string[] names = new[] { "spring", "summer", "turning", "gold", "bronze", "bare", "Douglas fir" };
            List<string> used = new List<string>();
            for (int i = 0; i < 7; i++)
            {
                if (tally[i] > 0)
                {
                    used.Add(tally[i] + " " + names[i]);
                }
            }
            // The day number is laid onto a non-leap year so it reads as a day and month; the year
            // itself is never shown.
            return "the calendar reads " + new DateTime(2001, 1, 1).AddDays(day).ToString("d MMMM", System.Globalization.CultureInfo.InvariantCulture)
                + " (game day " + GameState.day + ", a " + DkYearLen() + "-day year): " + string.Join(", ", used.ToArray());
        }

        /// <summary>The calendar and the first snow: the larches' watch while the island is loaded.</summary>
        private void DkWoodTick()
        {
            if (_dkWoodGo == null || Time.time < _dkWoodTickAt)
            {
                return;
            }
            // The check runs at most every 2 s, however often it is called.
            _dkWoodTickAt = Time.time + 2f;
            int day;
            try
            {
                day = DkWoodDay();
            }
            catch (Exception)
            {
                // If the calendar cannot be read this time, the tick is skipped and retried 2 s
                // later.
                return;
            }
            bool snow = DkSnowLying();
            bool turnsSnow = snow != _dkWoodSnow;
            // Nothing is redrawn unless the day or the snow has changed since the last redraw.
            if (day == _dkWoodCal && !turnsSnow)
            {
                return;
            }
            _dkWoodSnow = snow;
            int changed = 0;
            foreach (DkWoodBlock b in _dkWoodBlocks)
            {
                bool redo = false;
                for (int i = 0; i < b.trees.Count; i++)
                {
                    int st = DkStageOn(b.trees[i], day);
                    // When the snow turns, every tree is redrawn even if its stage is unchanged,
                    // because the snow changes what the top vertices show.
                    if (st == b.stage[i] && !turnsSnow)
                    {
                        continue;
                    }
                    // changed counts only real stage changes, not redraws caused by snow alone.
                    if (st != b.stage[i])
                    {
                        changed++;
                    }
                    b.stage[i] = st;
                    redo = true;
                    for (int lodi = 0; lodi < 2; lodi++)
                    {
                        DkWoodLod l = b.lod[lodi];
                        for (int k = l.start[i]; k < l.start[i] + l.count[i]; k++)
                        {
                            l.uv[k] = DkCell(DkShown(st, l.top[k], snow), l.baseUv[k]);
                        }
                    }
                }
                if (redo)
                {
                    for (int lodi = 0; lodi < 2; lodi++)
                    {
                        // The whole UV array is handed back to the mesh once per block, not once
                        // per tree.
                        b.lod[lodi].mesh.uv = b.lod[lodi].uv;
                    }
                }
            }
            // A _dkWoodCal of -999 forces a log line even when nothing changed.
            bool first = _dkWoodCal == -999;
            _dkWoodCal = day;
            if (changed > 0 | first | turnsSnow)
            {
                Logger.LogInfo("Tamarack: Dalkey's larches - " + changed + " changed"
                    + (turnsSnow ? snow ? "; snow on the boughs" : "; the snow gone from the boughs" : "")
                    + "; " + DkWoodToday(day) + ".");
            }
        }

        private void DkWoodTakeDown()
        {
            // Bumping the generation first makes a running BuildDkWood stop at its next check
            // instead of adding blocks to a wood that is going away.
            _dkWoodGen++;
            if (_dkWoodGo != null)
            {
                // The block, stem and trunk meshes were made for the wood, so they go with it.
                foreach (MeshFilter mf in _dkWoodGo.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh != null)
                    {
                        UnityEngine.Object.Destroy(mf.sharedMesh);
                    }
                }
                // Collider meshes are not reached through MeshFilters, so they are destroyed in a
                // separate pass.
                foreach (MeshCollider mc in _dkWoodGo.GetComponentsInChildren<MeshCollider>(true))
                {
                    if (mc.sharedMesh != null)
                    {
                        UnityEngine.Object.Destroy(mc.sharedMesh);
                    }
                }
                UnityEngine.Object.Destroy(_dkWoodGo);
            }
            _dkWoodGo = null;
            _dkWoodBlocks.Clear();
        }

        private bool DkWoodNear()
        {
            Camera cam = Camera.main;
            if (cam == null || _dk == null)
            {
                return false;
            }
            // Horizontal distance only; the cut-off is the far reach plus 600 m, never under 2600
            // m. With the default 3000 m it is 3600 m; a far setting of 1500 m gives 2100, raised
            // to 2600.
            float far = Mathf.Max(2600f, (_dkWoodFarM != null ? _dkWoodFarM.Value : 3000f) + 600f);
            Vector3 d = cam.transform.position - _dk.transform.position;
            d.y = 0f;
            return d.magnitude < far;
        }

        /// <summary>
        /// The reach of the larch blocks' full trees and of their lighter copy, in metres.
        /// </summary>
        private float[] DkWoodReach()
        {
            float near = _dkWoodNearM != null ? _dkWoodNearM.Value : 70f;
            float far = _dkWoodFarM != null ? _dkWoodFarM.Value : 3000f;
            // The near reach is held between LhNearReach and 400 m, so a setting of 500 gives 400;
            // the far reach is always at least RopeSpare beyond it.
            float n = Mathf.Clamp(near, LhNearReach, 400f);
            return new[] { n, Mathf.Max(n + RopeSpare, far) };
        }

        private System.Collections.IEnumerator DkWoodSteps(Transform root, string dir)
        {
            int gen = ++_dkWoodGen;
            _dkWoodSaid = null;
            Stopwatch sw = Stopwatch.StartNew();
            int f0 = Time.frameCount;
            // Waits for the whole block-by-block build to finish before timing it.
            yield return StartCoroutine(BuildDkWood(root, dir, gen));
            // A build that was overtaken by a newer one, or that set no message, logs nothing.
            if (gen == _dkWoodGen && _dkWoodSaid != null)
            {
                Logger.LogInfo("Tamarack: Dalkey - " + _dkWoodSaid + " (built near the island, a block a frame: "
                    + (Time.frameCount - f0) + " frames, " + (sw.ElapsedMilliseconds / 1000f).ToString("F1") + " s in all)");
            }
        }

        private void BindDkLights()
        {
            _lhOn = Config.Bind("Tamarack lighthouses", "Lighthouses", true, "Dalkey Lighthouse, the keeper's lighthouse on the Dalkey Islands, to Bram's blueprint: a stone tower with a spiral stair up to the lamp room and its gallery, and the keeper's cabin with a working fireplace. It is Light 1, on the last island's crag at the reef's south end. Off: none.");
            _lhKind = Config.Bind("Tamarack lighthouses", "Lantern kind", LhKind.Lamp, "Dalkey Lighthouse's lantern (the Saffron Outpost's). Lamp: a white lamp with two beams of light turning slowly round (once in 10 s), flashing as one passes you outside at night. Fire: a stone brazier with the Oasis lighthouse's flame, its warm light and far glow.");
            _lh1Door = Config.Bind("Tamarack lighthouses", "Light 1 main door faces (compass degrees)", 115f, new ConfigDescription("Which way Dalkey Lighthouse's cabin and its main door look (Light 1; 115: east-south-east, where the cabin sits best on the crag).", new AcceptableValueRange<float>(0f, 360f)));
            _lh2On = Config.Bind("Tamarack lighthouses", "Light 2", false, "A second keeper's lighthouse on Tamarack's north-west point by the barrier reef's north end. Off for now (Bram, 15 Nov: for now lets just do 1).");
            _lh2E = Config.Bind("Tamarack lighthouses", "Light 2 east (m)", -62f, new ConfigDescription("Where Light 2 stands: metres east of Tamarack's middle on the chart of the Dalkey Islands (west is minus).", new AcceptableValueRange<float>(-860f, 390f)));
            _lh2N = Config.Bind("Tamarack lighthouses", "Light 2 north (m)", 182f, new ConfigDescription("Where Light 2 stands: metres north of Tamarack's middle on the chart of the Dalkey Islands (south is minus).", new AcceptableValueRange<float>(-2080f, 430f)));
            _lh2Door = Config.Bind("Tamarack lighthouses", "Light 2 main door faces (compass degrees)", 140f, new ConfigDescription("Which way Light 2's cabin and its main door look.", new AcceptableValueRange<float>(0f, 360f)));
            BindLhSale("Tamarack lighthouses");
            // Only these seven lighthouse settings trigger a rebuild; the rebuild itself waits for
            // DkLightsTick.
            Config.SettingChanged += (s, ev) =>
            {
                if (ev.ChangedSetting == _lhOn || ev.ChangedSetting == _lhKind || ev.ChangedSetting == _lh1Door
                    || ev.ChangedSetting == _lh2On || ev.ChangedSetting == _lh2E || ev.ChangedSetting == _lh2N
                    || ev.ChangedSetting == _lh2Door)
                {
                    _lhRebuild = true;
                }
            };
        }

        private void DkLightsTakeDown()
        {
            // A failure while putting the lighthouse's contents away is ignored so the rest of the
            // teardown still runs.
            try
            {
                if (_lhGo != null && _lhNumberCfg != null)
                {
                    PutAway(_lhLi, _lhNumberCfg.Value, "the keeper's lighthouse", "the lighthouse is rebuilt");
                }
            }
            catch (Exception) { }
            foreach (LhLit l in _lhLit)
            {
                if (l.glow != null)
                {
                    UnityEngine.Object.Destroy(l.glow.gameObject);
                }
                if (l.flash != null)
                {
                    UnityEngine.Object.Destroy(l.flash.gameObject);
                }
            }
            if (_lhGo != null)
            {
                UnityEngine.Object.Destroy(_lhGo);
            }
            _lhGo = null;
            _lhLit.Clear();
            DkDockTakeDown();
            LhSaleForget();
            TowerLeaf.ClearGroups("lh.");
            // Keys are gathered first and removed afterwards, because removing from a dictionary
            // while enumerating its keys throws.
            List<string> dead = new List<string>();
            foreach (string k in LadderRig.ByTrap.Keys)
            {
                if (k.StartsWith("lh."))
                {
                    dead.Add(k);
                }
            }
            foreach (string k in dead)
            {
                LadderRig.ByTrap.Remove(k);
            }
            foreach (Mesh m in _lhOwnMeshes)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
            _lhOwnMeshes.Clear();
            foreach (Material m in _lhOwnMats)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
            _lhOwnMats.Clear();
        }

        // Rebuilds the lighthouse when its settings changed, then works the lamps by how dark the night is.
        private void DkLightsTick()
        {
            // A rebuild skips the frame the wood was built in; switching off needs no build turn,
            // but building does.
            if (_lhRebuild && _dk != null && Time.frameCount != _dkWoodBuiltFrame
                && (!_lhOn.Value || IslandLoad.BuildTurn()))
            {
                _lhRebuild = false;
                DkLightsTakeDown();
                if (_lhOn.Value)
                {
                    System.Diagnostics.Stopwatch lb = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        string lmsg = BuildDkLights(_dk.transform);
                        Logger.LogInfo("Tamarack: Dalkey - " + lmsg + " (built in its own step: " + (lb.ElapsedMilliseconds / 1000f).ToString("F1") + " s)");
                    }
                    catch (Exception e)
                    {
                        // A build that throws is torn down again so no half-built lighthouse is
                        // left behind.
                        DkLightsTakeDown();
                        Logger.LogWarning("Tamarack: the Tamarack lighthouse could not be built - " + e.Message + "\n" + e.StackTrace);
                    }
                    if (_lhGo != null)
                    {
                        IslandLoad.Join(_lhGo, true);
                    }
                }
            }
            DkDockTick();
            if (_lhLit.Count == 0)
            {
                return;
            }
            float lit = 1f;
            try
            {
                if (Sun.sun != null)
                {
                    // Night lerp at 0.1 or below gives 0, 0.3 gives 0.5, and 0.5 or above gives 1;
                    // with no sun the lamps stay fully lit.
                    lit = Mathf.Clamp01((Sun.sun.GetNightLerp() - 0.1f) / 0.4f);
                }
            }
            catch (Exception) { }
            foreach (LhLit l in _lhLit)
            {
                LhTick(l, lit);
            }
        }

        // How dark it is for the far lights and the keepers' stoves, 0 by day to 1 at night: the
        // lamps' own reading of the sun, so everything lights up together.
        internal static float FarNight()
        {
            // Same reading as DkLightsTick: a night lerp of 0.2 gives 0.25.
            float lit = 1f;
            try
            {
                // Without a sun it counts as full night, as the lamps do.
                if (Sun.sun != null) lit = Mathf.Clamp01((Sun.sun.GetNightLerp() - 0.1f) / 0.4f);
            }
            catch (Exception) { }
            return lit;
        }

        // --- textures taken from the game itself: one already loaded, or the raw pixels read out of the game's
        //     resource file at a known offset and checked against a print of their bytes; any failed check gives null.
        private static uint LhPrint(byte[] b)
        {
            // 32-bit FNV-1a: each byte is XORed in and then multiplied by the FNV prime, wrapping
            // on overflow.
            uint h = 2166136261u;
            foreach (byte x in b)
            {
                h = (h ^ x) * 16777619u;
            }
            return h;
        }

        private static Texture2D LhTexInMemory(string name, int w)
        {
            foreach (Texture2D t in Resources.FindObjectsOfTypeAll<Texture2D>())
            {
                // The first loaded texture with this name and width is returned, or null if there
                // is none.
                if (t != null && t.name == name && t.width == w)
                {
                    return t;
                }
            }
            return null;
        }

        private static Texture2D LhTexFromFile(string name, long at, int len, uint print, TextureFormat fmt, bool linear)
        {
            try
            {
                string data = Path.Combine(Application.dataPath, "sharedassets24.assets.resS");
                if (!File.Exists(data))
                {
                    return null;
                }
                byte[] b = new byte[len];
                // ReadWrite sharing lets the file open while the game itself holds it.
                using (FileStream fs = new FileStream(data, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A file too short for the whole span gives null before any read.
                    if (fs.Length < at + len)
                    {
                        return null;
                    }
                    fs.Seek(at, SeekOrigin.Begin);
                    int n = 0;
                    // A stream read may return fewer bytes than asked for, so reading loops until
                    // the span is full or the stream ends.
                    while (n < len)
                    {
                        int r = fs.Read(b, n, len - n);
                        if (r <= 0)
                        {
                            break;
                        }
                        n += r;
                    }
                    if (n < len)
                    {
                        return null;
                    }
                }
                // Bytes that do not hash to the expected print are refused, so a different
                // resource file gives null rather than garbled pixels.
                if (LhPrint(b) != print)
                {
                    return null;
                }
                // The size is fixed at 256 with mipmaps, so len must match that size and format
                // exactly or LoadRawTextureData throws and the catch returns null.
                Texture2D t = new Texture2D(256, 256, fmt, true, linear)
                {
                    name = name + " (read from the game's files)",
                    wrapMode = TextureWrapMode.Repeat,
                    anisoLevel = 1,
                };
                t.LoadRawTextureData(b);
                // Uploads without recomputing mipmaps and drops the CPU copy, leaving the texture
                // unreadable from script.
                t.Apply(false, true);
                return t;
            }
            catch (Exception) { }
            return null;
        }
    }
}
