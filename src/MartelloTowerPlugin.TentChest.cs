using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TamarackIsland
{
    // The tent's chest: the packed tent as a carried item of its own, kept in the game's item
    // list under a fixed save number, with a generated chest mesh and textures.
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        // The chest's plinth and lid heights.
        const float TcFoot = -0.345f;
        const float TcPlinth = -0.203f;
        const float TcLidTop = 0.317f;
        static bool _tentTplTried;
        static bool _tentRepop;

        /// <summary>
        /// This is a Harmony patch on PrefabsDirectory. It puts the chest template at
        /// TentPackageNumber when that slot is free, then has the game repopulate its ship items.
        /// Exceptions are logged, not thrown.
        /// </summary>
        private static void AfterItemList(PrefabsDirectory __instance)
        {
            // _tentRepop is true only around the reflected PopulateShipItems call below, so a pass
            // entered from inside that call returns at once instead of placing the chest and
            // calling it again.
            if (_tentRepop || __instance == null || __instance.directory == null) return;
            try
            {
                // The flag is set before the attempt, so a failed search (null) is not repeated on
                // every later pass.
                if (_tentTpl == null && !_tentTplTried) { _tentTplTried = true; _tentTpl = TentMakeTemplate(__instance); }

                const int slot = TentPackageNumber;
                // The directory must reach index slot, so its length must be at least slot + 1. A
                // longer array is left as it is.
                if (__instance.directory.Length < slot + 1) Array.Resize(ref __instance.directory, slot + 1);
                bool Place(int n, GameObject tpl, string what)
                {
                    if (tpl == null) return false;
                    var held = __instance.directory[n];
                    if (held != null && held != tpl)
                    {
                        Log?.LogError("Tamarack: save number " + n + " is already held by '" + held.name + "' (another mod) - " + what + " is NOT in the game.");
                        return false;
                    }
                    // The template is already in place. Returning false keeps the item list from
                    // being repopulated on every pass.
                    if (held == tpl) return false;
                    __instance.directory[n] = tpl;
                    return true;
                }
                if (!Place(slot, _tentTpl, "the tent's chest (the tent cannot be packed)")) return;
                _tentRepop = true;
                // The finally clears the flag even if the call throws. A throw from the invoked
                // method reaches the catch below wrapped by reflection.
                try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null); }
                finally { _tentRepop = false; }
                Log?.LogInfo("Tamarack: in the game's item list: the tent's chest (the packed tent) at " + slot + ".");
            }
            catch (Exception e) { Log?.LogError("Tamarack: the tent's chest - " + e); }
        }
        // the lost chest's look: the next look, the load it waits out, and when that load settled
        float _tcrNext;
        int _tcrEpoch = int.MinValue;
        float _tcrSettled;

        /// <summary>
        /// The packed tent's rescue: while the tent is packed, a look every 5 s, half a minute
        /// after a load has settled into play, for its chest anywhere in the game - loose, held,
        /// carried, in a crate, or kept in a house's or a boat's store. When there is none (it is
        /// gone, or the game's item list could not take it), the tent stands again on its own
        /// place in the camp, so it is not lost with its chest.
        /// </summary>
        void TentChestRescueTick()
        {
            if (!TentPacked || _ctEstGo == null || Time.time < _tcrNext) return;
            _tcrNext = Time.time + 5f;
            if (!GameState.playing || GameState.currentlyLoading || _dkLoadHold || SaveLoadManager.instance == null) return;
            if (_tcrEpoch != TowerFireplace.LoadEpoch)
            {
                _tcrEpoch = TowerFireplace.LoadEpoch;
                _tcrSettled = Time.time;
                return;
            }
            // A load lays its things out over its first moments; the chest counts as lost only after.
            if (Time.time - _tcrSettled < 30f) return;
            foreach (SaveablePrefab p in SaveLoadManager.instance.GetCurrentPrefabs())
                if (p != null && p.prefabIndex == TentPackageNumber) return;
            foreach (BoatLocalItems li in UnityEngine.Object.FindObjectsOfType<BoatLocalItems>())
            {
                var kept = li != null ? li.GetCachedItems() : null;
                if (kept == null) continue;
                foreach (SavePrefabData d in kept)
                    if (d != null && d.prefabIndex == TentPackageNumber) return;
            }
            _ctMode = 'c';
            TentPlaceWrite();
            TentPlaceEntry();
            TentNote("Your tent's chest is nowhere to be found -\nyour tent stands again at the Tamarack camp.");
            Logger.LogWarning("Tamarack: the tent's chest (the packed tent, save number " + TentPackageNumber + ") is nowhere in the game - the tent put back " + TentPlaceWords() + ", so it is not lost with its chest.");
        }

        private static bool TentPlainKind(Type t)
        {
            // a plain carried kind: none of these handlers is overridden past ShipItem, PickupableItem and GoPointerButton
            var bases = new HashSet<Type> { typeof(ShipItem), typeof(PickupableItem), typeof(GoPointerButton) };
            // GetMethod with exact argument types and no binding flags finds only public methods.
            // A handler it does not find counts as not overridden.
            Func<string, Type[], bool> own = (m, args) => { var mm = t.GetMethod(m, args); return mm == null || bases.Contains(mm.DeclaringType); };
            return own("OnAltActivate", Type.EmptyTypes) && own("OnAltActivate", new[] { typeof(GoPointer) })
                && own("OnActivate", Type.EmptyTypes) && own("OnActivate", new[] { typeof(GoPointer) })
                && own("OnItemClick", new[] { typeof(PickupableItem) }) && own("OnPickup", Type.EmptyTypes) && own("OnDrop", Type.EmptyTypes)
                && own("UpdateLookText", Type.EmptyTypes) && own("ExtraLateUpdate", Type.EmptyTypes)
                && own("AllowOnItemClick", new[] { typeof(GoPointerButton) }) && own("OnLoad", Type.EmptyTypes);
        }
        // The chest's template: a clone of the plainest carried item of the game's (no goods, food,
        // fuel, light or hanging), preferring a plain ShipItem and a soft thing, stripped down to its
        // ShipItem and SaveablePrefab and given the chest mesh, one box collider and four materials.
        private static GameObject TentMakeTemplate(PrefabsDirectory dir)
        {
            GameObject tpl = null; int from = -1; int best = int.MaxValue;
            var SOFT = new[] { "rope", "sail", "canvas", "cloth", "blanket", "bedroll", "hammock", "tarp" };
            // Index 0 is skipped, and the search stops at 32000 whatever the array length.
            for (int i = 1; i < dir.directory.Length && i < 32000; i++)
            {
                var g = dir.directory[i]; if (g == null) continue;
                // A SaveablePrefab is required because the clone's prefabIndex is set through it.
                var item = g.GetComponent<ShipItem>(); if (item == null || g.GetComponent<SaveablePrefab>() == null) continue;
                var ty = item.GetType(); if (!TentPlainKind(ty)) continue;
                if (g.GetComponent<Good>() != null || g.GetComponent<CookableFood>() != null || g.GetComponent<StoveFuel>() != null
                    || g.GetComponent<FoodState>() != null || g.GetComponentInChildren<Light>(true) != null || g.GetComponent<HangableItem>() != null
                    || g.GetComponentInChildren<MeshFilter>(true) == null) continue;
                // An exact ShipItem scores 0 and any subclass scores StoreBarrel. A name with no
                // soft word adds 5. Because the test is strict <, a tie keeps the lowest index.
                int score = ty == typeof(ShipItem) ? 0 : StoreBarrel; var low = g.name.ToLowerInvariant(); bool soft = false;
                // The +5 is added once, after the scan, not once per word.
                foreach (var m in SOFT) if (low.Contains(m)) soft = true; if (!soft) score += 5;
                if (score < best) { best = score; tpl = g; from = i; }
            }
            if (tpl == null)
            {
                Log?.LogError("Tamarack: no plain carried item of the game's to make the tent's bundle from - the tent cannot be packed.");
                return null;
            }
            // The holder is inactive and kept across scene loads. A clone made under it stays
            // inactive, so its behaviours do not wake, and it outlives the scene it was made in.
            if (_tentHold == null)
            {
                var h = new GameObject("Tamarack tent bundle pattern (switched off)");
                UnityEngine.Object.DontDestroyOnLoad(h); h.SetActive(false); _tentHold = h.transform;
            }
            var t = UnityEngine.Object.Instantiate(tpl, _tentHold, false);
            t.name = "tent chest (packed)";
            // CampMb.Own is null while the mesh is built. The finally puts it back even if the
            // build throws.
            var keep = CampMb.Own; CampMb.Own = null;
            Mesh shell; Bounds body;
            try { shell = TentChestMesh(out body); }
            finally { CampMb.Own = keep; }
            var chestSh = Shader.Find("Standard");
            Func<string, Texture2D, float, Material> cMat = (nm, tex, gloss) =>
            {
                var m = new Material(chestSh) { name = "tamarack tent chest " + nm, mainTexture = tex };
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                return m;
            };
            // Fixed seeds give the same textures every run.
            var wood = cMat("wood", TentChestPine(128, 7311, 0f), 0.12f);
            var plinth = cMat("plinth", TentChestPine(128, 7313, 1f), 0.08f);
            var iron = cMat("iron", TentChestIron(64, 7321), CreekLip);
            var worn = cMat("worn edges", TentChestWorn(64, 7331), 0.06f);
            {
                // one collider: the chest's bounds
                var bc = t.GetComponent<BoxCollider>() ?? t.AddComponent<BoxCollider>();
                bc.center = body.center; bc.size = body.size; bc.isTrigger = false;
                // DestroyImmediate is used because the clone is returned at once. A deferred
                // Destroy would leave the components on it until the end of the frame.
                foreach (var c in t.GetComponents<Collider>()) if (c != bc) UnityEngine.Object.DestroyImmediate(c);
                var kids = new List<GameObject>();
                // Children are gathered first so destroying them does not change the transform
                // list being walked.
                foreach (Transform c in t.transform) kids.Add(c.gameObject);
                foreach (var k in kids) UnityEngine.Object.DestroyImmediate(k);
                // a one-mesh thing needs no level-of-detail group
                var lo = t.GetComponent<LODGroup>();
                if (lo != null) UnityEngine.Object.DestroyImmediate(lo);
                // of the prefab's behaviours only the ShipItem and the SaveablePrefab stay
                foreach (var b in t.GetComponents<MonoBehaviour>())
                    if (b != null && !(b is ShipItem) && !(b is SaveablePrefab)) UnityEngine.Object.DestroyImmediate(b);
                (t.GetComponent<MeshFilter>() ?? t.AddComponent<MeshFilter>()).sharedMesh = shell;
                var mr = t.GetComponent<MeshRenderer>() ?? t.AddComponent<MeshRenderer>();
                // The order must match the submesh order TentChestMesh builds: pine, plinth, iron,
                // worn edges.
                mr.sharedMaterials = new[] { wood, plinth, iron, worn };
                mr.enabled = true;
                // The scale is reset to one so the mesh's metres and the collider's bounds give
                // the chest's real size.
                t.transform.localScale = Vector3.one;
                var si = t.GetComponent<ShipItem>();
                si.name = "tent chest";
                si.mass = 20f; si.big = true; si.value = 75; si.sold = false;
                si.description = "tent chest - your wall tent, its cot and its stove packed in it\nhold it and press the use key to choose a place for the tent";
                // The clone's save index is the number it is placed at, so a saved chest loads
                // back as this template.
                t.GetComponent<SaveablePrefab>().prefabIndex = TentPackageNumber;
                t.AddComponent<TentPackageMark>();
                Log?.LogInfo("Tamarack: the tent's chest (the packed tent) made from the game's item " + from + " '" + tpl.name + "' (" + tpl.GetComponent<ShipItem>().GetType().Name + "), dressed as a worn stained-pine sea chest " + body.size.x.ToString("F2") + " x " + body.size.z.ToString("F2") + " x " + body.size.y.ToString("F2") + " m, 20 kg.");
                return t;
            }
        }
        // A chest's part in the making: boards with their grain, each board's own stretch of the
        // wood (grain, an offset in the texture), and their narrow edges put in `worn` when one
        // is given. A board's texture runs Along metres with the grain (v) and Across over it (u).
        private sealed class ChestMb : LhMesh
        {
            const float Across = 0.5f, Along = 1.2f;

            public ChestMb() : base(1f) { }

            // One flat face: u from `right` over tileU, v from `up` over tileV, moved by grain.
            public void Face(Vector3[] q, Vector3 normal, Vector3 up, Vector3 right, float tileU, float tileV, Vector2 grain)
            {
                var uvs = new Vector2[q.Length];
                for (int i = 0; i < q.Length; i++)
                    uvs[i] = new Vector2(Vector3.Dot(q[i], right) / tileU + grain.x, Vector3.Dot(q[i], up) / tileV + grain.y);
                Poly(q, null, uvs, normal);
            }

            // A board whose outer face is q, `thick` deep towards `inward`, its grain along
            // grainDir; its four edges go to worn.
            public void Slab(Vector3[] q, Vector3 inward, float thick, Vector3 grainDir, Vector2 grain, ChestMb worn)
            {
                Vector3 n = inward.normalized;
                Vector3 g = (grainDir - n * Vector3.Dot(grainDir, n)).normalized;
                Vector3 x = Vector3.Cross(n, g);
                var back = new Vector3[4];
                Vector3 mid = Vector3.zero;
                for (int i = 0; i < 4; i++) { back[i] = q[i] + n * thick; mid += (q[i] + back[i]) * 0.125f; }
                Face(q, -n, g, x, Across, Along, grain);
                Face(back, n, g, x, Across, Along, grain);
                ChestMb edges = worn ?? this;
                for (int i = 0; i < 4; i++)
                {
                    Vector3 p0 = q[i], p1 = q[(i + 1) % 4];
                    Vector3 en = Vector3.Cross(p1 - p0, n).normalized;
                    if (Vector3.Dot(en, (p0 + p1) * 0.5f - mid) < 0f) en = -en;
                    Vector3 along = (p1 - p0).normalized;
                    edges.Face(new[] { p0, p1, back[(i + 1) % 4], back[i] }, en, along, Vector3.Cross(en, along), Across, Along, grain);
                }
            }

            // A box between two corners, square to the axes: its two broad faces are the board,
            // the grain along its longest side; the four narrow ones go to worn.
            public void Block(Vector3 lo, Vector3 hi, Vector2 grain, ChestMb worn)
            {
                Vector3 a = Vector3.Min(lo, hi), b = Vector3.Max(lo, hi);
                Vector3 c = (a + b) * 0.5f, h = (b - a) * 0.5f;
                int thin = h.x <= h.y && h.x <= h.z ? 0 : h.y <= h.z ? 1 : 2;
                int o1 = (thin + 1) % 3, o2 = (thin + 2) % 3;
                int len = h[o1] >= h[o2] ? o1 : o2, wide = 3 - thin - len;
                Vector3[] ax = { Vector3.right, Vector3.up, Vector3.forward };
                for (int k = 0; k < 3; k++)
                {
                    // v with the grain wherever the face holds it, else across the board
                    int up = k != len ? len : wide, right = 3 - k - up;
                    Vector3 B = ax[up] * h[up], C = ax[right] * h[right];
                    foreach (float s in new[] { 1f, -1f })
                    {
                        Vector3 f = c + ax[k] * (h[k] * s);
                        (k == thin ? this : worn ?? this).Face(new[] { f - B - C, f + B - C, f + B + C, f - B + C }, ax[k] * s, ax[up], ax[right], Across, Along, grain);
                    }
                }
            }

            // The mesh, kept in CampMb.Own when that is set (the caller clears it for a mesh that
            // must outlive the camp).
            public Mesh Mesh(string name)
            {
                Mesh m = ToMesh(name);
                if (CampMb.Own != null) CampMb.Own.Add(m);
                return m;
            }
        }

        // The chest as one mesh of four submeshes - pine, plinth, iron and worn edges; body is
        // the bounds of all four.
        private static Mesh TentChestMesh(out Bounds body)
        {
            var g = new ChestMb();      // the pine
            var pad = new ChestMb();    // the plinth
            var iron = new ChestMb();   // the ironwork
            var worn = new ChestMb();   // the worn edges
            // one board's grain offset per board, and a little thickness jitter
            int board = 0;
            // Each call advances board and gives that board its own grain offset, so a board's
            // look depends on how many bv calls came before it. Inserting, removing or reordering
            // a part shifts the grain of every later board. Board 1 gets (0.37, 0.61) and board 2
            // gets (0.74, 0.22).
            Func<Vector2> bv = () => { board++; return new Vector2(Mathf.Repeat(board * 0.37f, 1f), Mathf.Repeat(board * 0.61f, 1f)); };
            // This reads board without advancing it, so it must follow the bv call of the board it
            // jitters. The jitter is 0.002, 0 and 0.001 m for board counts 0, 1 and 2 modulo 3.
            Func<float> bj = () => board % 3 == 0 ? 0.002f : (board % 3 == 1 ? 0f : 0.001f);
            // the bottom plank
            g.Block(new Vector3(-0.5f, -0.31f, -TcZ), new Vector3(0.5f, TcY0, TcZ), bv(), worn);
            // the walls: two boards high
            float[] cut = { TcY0, -0.04f, TcY1 };
            // the long sides, front (+Z) first
            foreach (var side in new[] { 1f, -1f })
                for (int k = 0; k < 2; k++) { Vector2 sv = bv(); float jt = bj(), z = side * (TcZ + jt), y0 = cut[k], y1 = cut[k + 1];
                g.Slab(new[] {
                    new Vector3(-0.5f, y0, z), new Vector3(0.5f, y0, z), new Vector3(0.5f, y1, z), new Vector3(-0.5f, y1, z)},
                    new Vector3(0, 0, -side), TcT + jt, Vector3.right, sv, worn); }
            // the ends
            foreach (var end in new[] { -1f, 1f })
                for (int k = 0; k < 2; k++) { Vector2 sv = bv(); float jt = bj() * 0.5f, x = end * (0.5f + jt), y0 = cut[k], y1 = cut[k + 1];
                g.Slab(new[] {
                    new Vector3(x, y0, -0.355f), new Vector3(x, y0, 0.355f), new Vector3(x, y1, 0.355f), new Vector3(x, y1, -0.355f)},
                    new Vector3(-end, 0, 0), TcT + jt, Vector3.forward, sv, worn); }
            // the worn corners: tapered faces on the long sides and on the ends at each corner
            foreach (var xs in new[] { -1f, 1f })
                foreach (var zs in new[] { -1f, 1f })
                {
                    foreach (var off in new[] { -0.15f, -0.05f, 0.05f, 0.15f })
                    {
                        float zf = zs * 0.38279998f, xo = xs * 0.5f, xi = xs * 0.475f;
                        worn.Face(new[] { new Vector3(xo, off - TcSkirt, zf), new Vector3(xi, off - 0.013f, zf),
                                new Vector3(xi, off + 0.013f, zf), new Vector3(xo, off + TcSkirt, zf) },
                            new Vector3(0, 0, zs), Vector3.up, Vector3.right, 1.2f, CabP, bv());
                    }
                    foreach (var off in new[] { -0.1f, 0f, 0.1f })
                    {
                        float xf = xs * 0.5018f, zo = zs * TcZ, zi = zs * 0.355f;
                        worn.Face(new[] { new Vector3(xf, off - 0.013f, zo), new Vector3(xf, off - TcSkirt, zi),
                                new Vector3(xf, off + TcSkirt, zi), new Vector3(xf, off + 0.013f, zo) },
                            new Vector3(xs, 0, 0), Vector3.up, Vector3.forward, 1.2f, CabP, bv());
                    }
                }
            // the plinth: four boards with a moulding strip along their tops
            float h = 0.408f, o = 0.528f, pt = 0.04f;
            foreach (var nz in new[] { 1f, -1f })
            {
                pad.Slab(new[] { new Vector3(-o, TcFoot, nz * h), new Vector3(o, TcFoot, nz * h), new Vector3(o, TcPlinth, nz * h), new Vector3(-o, TcPlinth, nz * h) },
                    new Vector3(0, 0, -nz), pt, Vector3.right, bv(), worn);
                pad.Block(new Vector3(-(o + 0.01f), -0.219f, nz * h), new Vector3(o + 0.01f, TcPlinth, nz * (h + 0.01f)), bv(), worn);
            }
            foreach (var f in new[] { -1f, 1f })
            {
                float dh = h - pt;
                pad.Slab(new[] { new Vector3(f * o, TcFoot, -dh), new Vector3(f * o, TcFoot, dh), new Vector3(f * o, TcPlinth, dh), new Vector3(f * o, TcPlinth, -dh) },
                    new Vector3(-f, 0, 0), pt, Vector3.forward, bv(), worn);
                pad.Block(new Vector3(f * o, -0.219f, -h), new Vector3(f * (o + 0.01f), TcPlinth, h), bv(), worn);
            }
            // the iron corner caps on the plinth, flaring towards the foot
            float k0 = -0.22099999f, k1 = -0.343f; Func<float, float> capW = (t) => 0.035f + 0.085f * t * t;
            // There are six steps from k0 down to k1. The cap's width is 0.035 + 0.085 t²: 0.035
            // at the top, 0.05625 halfway and 0.12 at the foot.
            foreach (var xs in new[] { -1f, 1f }) foreach (var zs in new[] { -1f, 1f }) for (int j = 0; j < 6; j++)
            { float t0 = j / 6f, t1 = (j + 1f) / 6f, y0 = Mathf.Lerp(k0, k1, t0), y1 = Mathf.Lerp(k0, k1, t1), b0 = capW(t0), b1 = capW(t1);
                float zf = zs * (h + 0.0015f + 0.004f), xe = xs * (o + 0.001f);
                iron.Slab(new[] { new Vector3(xe, y0, zf), new Vector3(xs * (o - b0), y0, zf),
                    new Vector3(xs * (o - b1), y1, zf), new Vector3(xe, y1, zf) },
                    new Vector3(0, 0, -zs), 0.004f, Vector3.up, bv(), null);
                float xf = xs * (o + 0.0015f + 0.004f), ze = zs * (h + 0.001f);
                iron.Slab(new[] { new Vector3(xf, y0, ze), new Vector3(xf, y0, zs * (h - b0)),
                    new Vector3(xf, y1, zs * (h - b1)), new Vector3(xf, y1, ze) },
                    new Vector3(-xs, 0, 0), 0.004f, Vector3.up, bv(), null); }
            // the lid's skirt, each board with a strip along its bottom
            float n = 0.402f, lo = 0.522f;
            foreach (var nz in new[] { 1f, -1f })
            {
                g.Slab(new[] { new Vector3(-lo, TcLidY0, nz * n), new Vector3(lo, TcLidY0, nz * n), new Vector3(lo, TcLidY1, nz * n), new Vector3(-lo, TcLidY1, nz * n) },
                    new Vector3(0, 0, -nz), TcSkirt, Vector3.right, bv(), worn);
                g.Block(new Vector3(-(lo + 0.008f), TcLidY0, nz * n), new Vector3(lo + 0.008f, 0.206f, nz * (n + 0.008f)), bv(), worn);
            }
            foreach (var f in new[] { -1f, 1f })
            {
                g.Slab(new[] { new Vector3(f * lo, TcLidY0, -(n - TcSkirt)), new Vector3(f * lo, TcLidY0, n - TcSkirt), new Vector3(f * lo, TcLidY1, n - TcSkirt), new Vector3(f * lo, TcLidY1, -(n - TcSkirt)) },
                    new Vector3(-f, 0, 0), TcSkirt, Vector3.forward, bv(), worn);
                g.Block(new Vector3(f * lo, TcLidY0, -n), new Vector3(f * (lo + 0.008f), 0.206f, n), bv(), worn);
            }
            // the lid's top: three boards overhanging the skirt by the drip, and a raised panel on them
            float p = lo + TcLip, q = n + TcLip;
            foreach (var span in new[] { new[] { -q, -0.135f }, new[] { -0.135f, 0.135f }, new[] { 0.135f, q } })
            {
                // Here bj runs before this board's bv in the Slab arguments, so the lift follows
                // the previous board's count.
                float lift = bj() * 0.5f;
                g.Slab(new[] { new Vector3(-p, TcLidTop + lift, span[0]), new Vector3(p, TcLidTop + lift, span[0]), new Vector3(p, TcLidTop + lift, span[1]), new Vector3(-p, TcLidTop + lift, span[1]) },
                    Vector3.down, 0.036999997f + lift, Vector3.right, bv(), worn);
            }
            g.Slab(new[] { new Vector3(-(p - 0.085f), 0.325f, -(q - 0.085f)), new Vector3(p - 0.085f, 0.325f, -(q - 0.085f)), new Vector3(p - 0.085f, 0.325f, q - 0.085f), new Vector3(-(p - 0.085f), 0.325f, q - 0.085f) },
                Vector3.down, TcLip, Vector3.right, bv(), worn);
            // the end handles: a plate, two brackets, a grip, and two bolts each
            foreach (var f in new[] { -1f, 1f })
                foreach (var zc in new[] { -0.17f, 0.17f })
                {
                    float xp = f * 0.5055f;
                    iron.Slab(new[] { new Vector3(xp, 0.04f, zc - 0.05f), new Vector3(xp, 0.04f, zc + 0.05f), new Vector3(xp, 0.088f, zc + 0.05f), new Vector3(xp, 0.088f, zc - 0.05f) },
                        new Vector3(-f, 0, 0), 0.004f, Vector3.up, bv(), null);
                    float x0 = f * 0.5055f, x1 = f * 0.5145f;
                    foreach (var dz in new[] { -0.043f, 0.043f })
                        iron.Block(new Vector3(x0, 0.002f, zc + dz - 0.0045f), new Vector3(x1, 0.05f, zc + dz + 0.0045f), bv(), null);
                    iron.Block(new Vector3(x0, -0.006f, zc - 0.0475f), new Vector3(x1, 0.003f, zc + 0.0475f), bv(), null);
                    foreach (var dz in new[] { -0.043f, 0.043f })
                        iron.Block(new Vector3(f * 0.504f, 0.04f, zc + dz - 0.007f), new Vector3(f * 0.516f, 0.054f, zc + dz + 0.007f), bv(), null);
                }
            // the hasp on the front of the lid
            {
                float zh = n + 0.0015f + 0.004f;
                iron.Slab(new[] { new Vector3(-0.019f, 0.206f, zh), new Vector3(0.019f, 0.206f, zh), new Vector3(0.019f, 0.262f, zh), new Vector3(-0.019f, 0.262f, zh) },
                    new Vector3(0, 0, -1f), 0.004f, Vector3.up, bv(), null);
                worn.Block(new Vector3(-0.0035f, 0.22f, zh - 0.001f), new Vector3(0.0035f, 0.238f, zh + 0.0012f), bv(), null);
                worn.Block(new Vector3(-0.0055f, 0.236f, zh - 0.001f), new Vector3(0.0055f, 0.246f, zh + 0.0012f), bv(), null);
                var pine = g.Mesh("tent chest pine");
                var plinth = pad.Mesh("tent chest plinth");
                var ironMesh = iron.Mesh("tent chest iron");
                var wornMesh = worn.Mesh("tent chest worn edges");
                // The bounds are taken from the parts before they are destroyed. The box collider
                // and the logged size come from this.
                body = pine.bounds;
                body.Encapsulate(plinth.bounds);
                body.Encapsulate(ironMesh.bounds);
                body.Encapsulate(wornMesh.bounds);
                var all = new Mesh { name = "tent chest (pine, plinth, iron, worn edges)" };
                all.CombineMeshes(new[] {
                    new CombineInstance { mesh = pine, transform = Matrix4x4.identity },
                    new CombineInstance { mesh = plinth, transform = Matrix4x4.identity },
                    new CombineInstance { mesh = ironMesh, transform = Matrix4x4.identity },
                    new CombineInstance { mesh = wornMesh, transform = Matrix4x4.identity } }, false, false);
                all.RecalculateBounds();
                // The combined mesh holds its own copy of the data, so the four parts can go.
                foreach (var part in new[] { pine, plinth, ironMesh, wornMesh }) UnityEngine.Object.Destroy(part);
                return all;
            }
        }
        // the chest's stained pine: grain bands, blotches, knots and pin holes; grime darkens the worn patches
        private static Texture2D TentChestPine(int size, int seed, float grime)
        {
            // One generator feeds the grain, knots, pin holes and per-pixel noise, in that order.
            // Any extra draw changes everything after it.
            var rng = new System.Random(seed);
            float[] grain = new float[size];
            float d = 0f;
            for (int x = 0; x < size; x++) { d = d * 0.82f + ((float)rng.NextDouble() - 0.5f) * 9f;
                grain[x] = d - (rng.NextDouble() < 0.16 ? 9f + (float)rng.NextDouble() * 6f : 0f); }
            { int hs = size / 8; // blend the last eighth into the first so the grain tiles
                for (int i = 0; i < hs; i++) grain[size - hs + i] = Mathf.Lerp(grain[size - hs + i], grain[i], (i + 1f) / (hs + 1f)); }
            var broad = CampBlotch(size, 4, seed + 1); var fine = CampBlotch(size, 16, seed + 2);
            var stain = CampBlotch(size, 6, seed + 3); var worn = CampBlotch(size, 32, seed + 4);

            var knots = new float[size * size];
            // two or three knots: a dark core with a fading ring
            {
                int count = 2 + rng.Next(2);
                for (int kn = 0; kn < count; kn++)
                {
                    int cx = rng.Next(size), cy = rng.Next(size);
                    float rx = 1.6f + (float)rng.NextDouble() * 1.6f;
                    float ry = rx * (1.6f + (float)rng.NextDouble() * 0.8f);
                    int sx = (int)(rx * 3f) + 1, sy = (int)(ry * 3f) + 1;
                    for (int dy = -sy; dy <= sy; dy++)
                        for (int dx = -sx; dx <= sx; dx++)
                        {
                            float r = Mathf.Sqrt(dx / rx * (dx / rx) + dy / ry * (dy / ry));
                            // The core is 34 inside r < 1. The Max with 0 leaves a dark band just
                            // past it, 12 at r = 1 and gone by about r = 1.33. A fainter ring lies
                            // further out, 4 at r ≈ 2.33, and everything ends at r = 3.
                            float v = r < 1f ? 34f : r < 3f ? 12f * Mathf.Max(0f, Mathf.Cos((r - 1f) * Mathf.PI * 1.5f)) * (3f - r) * 0.5f : 0f;
                            // Adding size * 8 keeps the sum positive before %, since C#'s % keeps
                            // the sign of the left side. Knots near an edge wrap to the opposite
                            // edge, so the texture tiles.
                            int i = (cy + dy + size * 8) % size * size + (cx + dx + size * 8) % size;
                            // This takes the Max, not the sum, so overlapping knots and pin holes
                            // keep the darkest value instead of stacking.
                            knots[i] = Mathf.Max(knots[i], v);
                        }
                }
            }
            // pin holes: short dark slanted runs
            for (int ph = 0; ph < size / 5; ph++)
            {
                int px = rng.Next(size), py = rng.Next(size);
                int len = 1 + rng.Next(4);
                float depth = 8f + (float)rng.NextDouble() * 12f;
                for (int s = 0; s < len; s++)
                {
                    int i = (py + s) % size * size + (px + s / 2) % size;
                    knots[i] = Mathf.Max(knots[i], depth);
                }
            }

            var cells = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                // There are two whole sine waves over the height, at most 2 pixels each way, so
                // the top and bottom rows line up.
                int sk = Mathf.RoundToInt(Mathf.Sin(y * 4f * Mathf.PI / size) * 2f);
                for (int x = 0; x < size; x++)
                {
                    int i = y * size + x;
                    // Adding size keeps the index non-negative for sk down to -2.
                    float tone = grain[(x + sk + size) % size] + broad[i] * 8f + fine[i] * 3f + ((float)rng.NextDouble() - 0.5f) * 4f - knots[i];
                    // Grime both lifts the blotch value before the clamp and raises the weights.
                    // The plinth (grime 1) is therefore shaded far more than the pine (grime 0).
                    float shade = Mathf.Clamp01((stain[i] - 0.3f + grime * 0.4f) * 1.6f) * (0.3f + grime * 0.35f)
                        + Mathf.Clamp01((worn[i] - 0.55f) * 4f) * (0.3f + grime * 0.3f);
                    shade = Mathf.Clamp01(shade);
                    cells[i] = new Color32(CampB(Mathf.Lerp(121f + tone, 50f, shade)), CampB(Mathf.Lerp(80f + tone * 0.78f, 35f, shade)),
                        CampB(Mathf.Lerp(45f + tone * 0.55f, 24f, shade)), 255);
                }
            }
            return CampFinish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "tent chest stained pine" }, cells);
        }
        // the worn edges: a dark blotchy brown
        private static Texture2D TentChestWorn(int size, int seed)
        {
            int N = size * size;
            var blotch = CampBlotch(size, 5, seed); var rub = CampBlotch(size, 15, seed + 1);
            var cells = new Color32[N]; var rng = new System.Random(seed + 2);
            for (int i = 0; i < N; i++)
            {
                float t = blotch[i] * 7f + rub[i] * 3f + ((float)rng.NextDouble() - 0.5f) * 4f;
                cells[i] = new Color32(CampB(64f + t), CampB(44f + t * 0.8f), CampB(28f + t * 0.6f), 255);
            }
            return CampFinish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "tent chest worn edges" }, cells);
        }
    }
}
