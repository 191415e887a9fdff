/*
 * Paints the camp's road, pads, work yard and creek bed into the terrain's splat weights, decides
 * whether a tree or stone spot must stay clear of the camp, lays seeded stones at the creek's
 * source and along its banks, and supplies the build, tick, teardown and texture helpers the rest
 * of the camp uses. The internal paint, clearance and stone methods return early when CampOn is
 * false and call CampLines before measuring against the road and stream polylines. CampPaint edits
 * the caller's px and dryPx arrays in place and then writes the camp's square of the alphamaps.
 * CampCreekStones also refills _creekStoneFoam. Materials and pictures made through CampMat and
 * CampTex are listed in _campOwn so CampTakeDown can destroy them.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AlveLia;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The last report CampPaint returned; set to empty when the camp is off.
        /// </summary>
        string _campPaintSaid;
        /// <summary>
        /// Counts trade-tick failures; CampTick logs a warning only while this is below 3 before
        /// the increment, so at most three are logged.
        /// </summary>
        int _campTradeNotes;
        /// <summary>
        /// One entry per mid-water creek stone whose top stands above the water: x, z, a radius of
        /// a quarter of L + W, and the stone's distance along the stream. Cleared at the start of
        /// every CampCreekStones call.
        /// </summary>
        readonly List<Vector4> _creekStoneFoam = new List<Vector4>();
        // the creek's water
        Material _cCreek;
        /// <summary>
        /// These creek fields, like _cCreek, are reset to null or empty by CampTakeDown.
        /// </summary>
        Material _cCreekDepth;
        Material _cCreekFoam;
        string _cCreekSaid = "";

        /// <summary>
        /// px holds four splat weights per point and dryPx an optional fifth, N points a side over
        /// size S starting at (sX0, sZ0), indexed row by row. Only the points covering x -150..80
        /// and z -130..50 are recomputed and written back.
        /// </summary>
        internal string CampPaint(TerrainData td, Color32[] px, byte[] dryPx, int N, float sX0, float sZ0, float S)
        {
            // With the camp off nothing is painted and the alphamaps keep their weights.
            if (!CampOn) return _campPaintSaid = "";
            CampLines();
            float cell = S / N;
            // The square is turned into grid indices and clamped to the grid; for example S 1000,
            // N 500 (cell 2) and sX0 -500 give x0 = floor(350 / 2) = 175 and x1 = ceil(580 / 2) =
            // 290.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((-150f - sX0) / cell), 0, N - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((80f - sX0) / cell), 0, N - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((-130f - sZ0) / cell), 0, N - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((50f - sZ0) / cell), 0, N - 1);
            int width = x1 - x0 + 1, height = z1 - z0 + 1;
            // Laid out [z, x, layer] as TerrainData.SetAlphamaps expects, one layer per px
            // channel.
            float[,,] maps = new float[height, width, 4];
            // At least 1, so the road line has a segment and _campRoad[roadEnd] is a real point.
            int roadEnd = Mathf.Max(1, _campRoadEnd);
            int laid = 0;
            Vector2 stepsFrom = _campRoad[roadEnd], stepsTo = CampStepsTo;
            // The work yard's rectangle, x 4..42 and its y span 10.5..24.5 set against z.
            Rect work = new Rect(4f, 10.5f, 38f, 14f);
            for (int zi = 0; zi < height; zi++)
            {
                for (int xi = 0; xi < width; xi++)
                {
                    // Index into px and dryPx; x and z below are the world position of the point's
                    // cell centre.
                    int p = (z0 + zi) * N + (x0 + xi);
                    float x = sX0 + (x0 + xi + 0.5f) * cell;
                    float z = sZ0 + (z0 + zi + 0.5f) * cell;
                    Vector2 here = new Vector2(x, z);
                    float bare = 0f, wet = 0f;
                    float along;
                    float road = CampRoadDist(here, out along);
                    // Fully bare within 1.7 of the road, fading to nothing at 2.5; a point 2.1
                    // away gets (2.5 - 2.1) / 0.8 = 0.5.
                    bare = Mathf.Max(bare, Mathf.Clamp01((2.5f - road) / 0.8f));
                    float stepAlong;
                    float steps = CampSegDist(stepsFrom, stepsTo, here, out stepAlong);
                    // The steps are only bared while _tg2 is set.
                    if (_tg2) bare = Mathf.Max(bare, Mathf.Clamp01((1.4f - steps) / 0.5f));
                    foreach (CampBox box in CampBoxes)
                    {
                        float o = CampBoxOut(box, x, z);
                        // Ground near a tent goes at most 0.7 bare; other boxes can go fully bare.
                        if (o < 1.4f) bare = Mathf.Max(bare, Mathf.Clamp01((1.4f - o) / 1f) * (box.kind == "tent" ? 0.7f : 1f));
                    }
                    float well = Vector2.Distance(here, CampWellAt);
                    bare = Mathf.Max(bare, Mathf.Clamp01((2.6f - well) / 0.9f));
                    float yard = CampRectOut(work, x, z);
                    if (yard < 1.5f)
                    {
                        // Perlin noise makes the yard's margin ragged: the noise factor runs
                        // 0.35..1 after clamping.
                        float noise = Mathf.PerlinNoise(x * 0.21f + 3.1f, z * 0.21f + 7.7f);
                        bare = Mathf.Max(bare, Mathf.Clamp01((1.5f - yard) / 1.5f) * Mathf.Clamp01(0.35f + noise * 0.75f));
                    }
                    // along is reused here: it now holds the distance down the stream, which
                    // CreekEdge needs.
                    float stream = CampStreamDist(here, out along);
                    // Beyond 7 the edge is taken as 1.5 without calling CreekEdge; that far out
                    // wet and bed both come to 0 anyway.
                    float edge = stream < 7f ? CreekEdge(along) : 1.5f;
                    // Wet is 1 within edge - 0.2 and 0 beyond edge + 0.5; with edge 1 and stream
                    // 1.15 it is (1.5 - 1.15) / 0.7 = 0.5.
                    wet = Mathf.Clamp01((edge + 0.5f - stream) / 0.7f);
                    float bed = Mathf.Clamp01((edge - stream) / 0.5f);
                    float mix = 0.25f + 0.4f * Mathf.PerlinNoise(x * 0.45f + 11.3f, z * 0.45f + 4.1f);
                    // The wet share is split between blue (sand) and green (1 - sand): 0.45 sand
                    // at the margin, easing inside the bed to a noisy 0.25..0.65.
                    float sand = Mathf.Lerp(0.45f, mix, bed);
                    Color32 c = px[p];
                    // The point's existing weights shrink by whatever is given to bare ground or
                    // the creek.
                    float keep = (1f - bare) * (1f - wet);
                    if (bare > 0.001f || wet > 0.001f)
                    {
                        // Red is only scaled; green and blue gain the wet share; alpha gains the
                        // bare share and then everything in it is scaled by 1 - wet. For example
                        // (200, 30, 25, 0) with bare 0, wet 1 and sand 0.45 becomes (0, 140, 115,
                        // 0).
                        c = new Color32((byte)Mathf.RoundToInt(c.r * keep),
                            (byte)Mathf.Clamp(Mathf.RoundToInt(c.g * keep + 255f * (1f - sand) * wet), 0, 255),
                            (byte)Mathf.Clamp(Mathf.RoundToInt(c.b * keep + 255f * sand * wet), 0, 255),
                            (byte)Mathf.Clamp(Mathf.RoundToInt((c.a * (1f - bare) + 255f * bare) * (1f - wet)), 0, 255));
                        px[p] = c;
                        // The fifth weight shrinks by the stronger of bare and wet.
                        if (dryPx != null) dryPx[p] = (byte)Mathf.RoundToInt(dryPx[p] * (1f - Mathf.Max(bare, wet)));
                        laid++;
                    }
                    // Every point in the square is normalised, painted or not: the fifth weight is
                    // folded into layer 0 with red, so the four layers sum to 1.
                    float dry = dryPx != null ? dryPx[p] : 0f;
                    float sum = c.r + c.g + c.b + c.a + dry;
                    // A point with no weight at all gets layer 1 only.
                    if (sum < 1f) maps[zi, xi, 1] = 1f;
                    else
                    {
                        maps[zi, xi, 0] = (c.r + dry) / sum;
                        maps[zi, xi, 1] = c.g / sum;
                        maps[zi, xi, 2] = c.b / sum;
                        maps[zi, xi, 3] = c.a / sum;
                    }
                }
            }
            // The block is written at the same indices it was read from in px.
            td.SetAlphamaps(x0, z0, maps);
            return _campPaintSaid = "its paint: " + laid + " of " + (width * height) + " paint points in the camp's square laid as road, pads, work ground or stream bed";
        }

        /// <summary>
        /// Any exception while checking leaves the tree standing.
        /// </summary>
        internal bool CampClearsTree(float x, float z)
        {
            try { return CampClearsTreeAt(x, z); } catch (Exception) { return false; }
        }

        /// <summary>
        /// A tree goes when it is within 3.05 of the road, 0.9 beyond the creek's edge, 1.8 of the
        /// steps (only with _tg2), 1.2 of a box, 2.4 of the well, 1 of the clear spot or a lamp, or
        /// 2.5 of the flag post.
        /// </summary>
        private bool CampClearsTreeAt(float x, float z)
        {
            if (!CampOn) return false;
            CampLines();
            Vector2 here = new Vector2(x, z);
            float along;
            if (CampLineDist(_campRoad, _campRoadS, Mathf.Max(1, _campRoadEnd), here, out along) < 3.05f) return true;
            // The creek's width at the nearest point comes from CreekEdge at the distance along
            // the stream this call returns.
            if (CampLineDist(_campStream, _campStreamS, _campStream.Length - 1, here, out along) < CreekEdge(along) + 0.9f) return true;
            float stepAlong;
            if (_tg2 && CampSegDist(_campRoad[Mathf.Max(1, _campRoadEnd)], CampStepsTo, here, out stepAlong) < 1.8f) return true;
            foreach (CampBox box in CampBoxes)
                if (CampBoxOut(box, x, z) < 1.2f) return true;
            if (Vector2.Distance(here, CampWellAt) < 2.4f || CampRectOut(CampClearSpot, x, z) < 1f) return true;
            for (int i = 0; i < CampLampAt.Length; i++)
            {
                // Lamp 2 is only kept clear while _tg2 is set, the same rule CampStoneOffLimits
                // uses.
                if (i == 2 && !_tg2) continue;
                if (Vector2.Distance(here, CampLampAt[i]) < 1f) return true;
            }
            if (Vector2.Distance(here, CampFlagSpot()) < 2.5f) return true;
            return false;
        }

        /// <summary>
        /// Lays a fixed ring of stones just upstream of the stream's first point and returns how
        /// many it added. Every lay call is unconditional, so it is always 17 and the same 17 on
        /// every run, from seed 7311. The stream needs at least two points.
        /// </summary>
        internal int CampSourceStones(List<DkStone> stones)
        {
            if (!CampOn || stones == null) return 0;
            CampLines();
            Vector2 src = _campStream[0];
            // down follows the first stream segment, back points upstream and side is down turned
            // a quarter to the left.
            Vector2 down = (_campStream[1] - _campStream[0]).normalized;
            Vector2 back = -down;
            Vector2 side = new Vector2(-down.y, down.x);
            System.Random rnd = new System.Random(7311);
            int n = 0;
            // R gives a uniform value from a up to b, drawing from the seeded generator, so the
            // order of draws fixes every stone.
            Func<float, float, float> R = (a, b) => a + (b - a) * (float)rnd.NextDouble();
            Action<Vector2, float, float, float, bool, float> lay = (spot, L, W, H, slab, bury) =>
            {
                // Each stone's own seed steps by 17 with its index.
                stones.Add(new DkStone { slab = slab, x = spot.x, z = spot.y, L = L, W = W, H = H, yaw = R(0f, 360f), seed = 7311 + n * 17, bury = bury });
                n++;
            };
            // A flat slab 0.55 behind the source.
            lay(src + back * 0.55f, 2.2f, 1.7f, 0.75f, true, 0.45f);
            foreach (float k in new float[] { 1f, -1f })
            {
                // One large cheek stone 1.9 back and 2.1 to each side.
                Vector2 cheek = src + back * 1.9f + side * (k * 2.1f);
                lay(cheek, R(1.8f, 2.4f), R(1.4f, 1.9f), R(1f, 1.4f), false, 0.35f);
                // Five smaller stones scattered 1.1..2.4 round each cheek.
                for (int m = 0; m < 5; m++)
                {
                    float ang = R(0f, 6.2831855f);
                    float dist = R(1.1f, 2.4f);
                    Vector2 p = cheek + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * dist;
                    // A stone more than 0.4 downstream of the source is pulled back by its excess
                    // plus 0.3..0.8; one at 1.0 ends between -0.4 and 0.1.
                    if (Vector2.Dot(p - src, down) > 0.4f) p -= down * (Vector2.Dot(p - src, down) - 0.4f + R(0.3f, 0.8f));
                    bool slab = rnd.NextDouble() < 0.35;
                    lay(p, R(0.7f, 1.6f), R(0.6f, 1.3f), slab ? R(0.3f, 0.5f) : R(0.5f, 1f), slab, R(0.3f, 0.5f));
                }
            }
            // Four small stones 3.2..4.2 out, fanned within 1.9 radians either side of straight
            // upstream.
            for (int t = 0; t < 4; t++)
            {
                float ang = R(-1.9f, 1.9f);
                Vector2 dir = back * Mathf.Cos(ang) + side * Mathf.Sin(ang);
                lay(src + dir * R(3.2f, 4.2f), R(0.5f, 1f), R(0.4f, 0.8f), R(0.3f, 0.6f), false, 0.4f);
            }
            return n;
        }

        /// <summary>
        /// Lays bank stones, mid-water stones and stones by the wheel pit along the creek from seed
        /// 9172 and returns how many it added. It needs _campWater to have one level per stream
        /// point.
        /// </summary>
        internal int CampCreekStones(List<DkStone> stones)
        {
            // Cleared first, so no old entries survive an early return.
            _creekStoneFoam.Clear();
            if (!CampOn || stones == null || _campWater == null || _campGroundAt == null || _campWater.Length != _campStream.Length) return 0;
            CampLines();
            int ns = _campStream.Length;
            int dryEnd = 0;
            while (dryEnd + 1 < ns && _campGroundAt[dryEnd + 1] >= 0.5f) dryEnd++;
            float reach = _campStreamS[dryEnd] - 4f;
            // A reach under 12 gets no creek stones.
            if (reach < 12f) return 0;
            System.Random rnd = new System.Random(9172);
            int n = 0, inWater = 0, byWheel = 0;
            Func<float, float, float> R = (a, b) => a + (b - a) * (float)rnd.NextDouble();
            List<DkStone> mine = new List<DkStone>();
            // at(s) finds the segment holding distance s and interpolates; a stops at the last
            // segment, so s past the end clamps to the last point.
            Func<float, Vector2> at = s =>
            {
                int a = 0;
                while (a + 2 < ns && _campStreamS[a + 1] < s) a++;
                float f = Mathf.Clamp01((s - _campStreamS[a]) / Mathf.Max(0.0001f, _campStreamS[a + 1] - _campStreamS[a]));
                return Vector2.Lerp(_campStream[a], _campStream[a + 1], f);
            };
            // The stream's direction at s, taken from a chord 1 either side and kept inside the
            // stream's ends.
            Func<float, Vector2> way = s => (at(Mathf.Min(s + 1f, _campStreamS[ns - 1])) - at(Mathf.Max(s - 1f, 0f))).normalized;
            Func<float, float> bend = s =>
            {
                Vector2 a = way(Mathf.Max(0f, s - 3f));
                Vector2 b = way(s + 3f);
                // Signed angle in degrees between the direction 3 before and 3 after s, positive
                // when the stream turns counterclockwise in the (x, z) plane; a quarter turn that
                // way gives +90.
                return Mathf.Atan2(a.x * b.y - a.y * b.x, Vector2.Dot(a, b)) * Mathf.Rad2Deg;
            };
            Func<DkStone, bool> fits = st =>
            {
                // A stone is refused inside the camp's limits, in a box round the wheel pit, in a
                // strip on the pit's low-z side above z 16.5, or within 0.3 of any creek stone
                // placed so far.
                if (CampStoneOffLimits(st)) return false;
                if (_campPitOk && Mathf.Abs(st.x - _campPit.x) < 3.6f + st.Rad && Mathf.Abs(st.z - _campPit.z) < 1.4f + st.Rad) return false;
                if (_campPitOk && Mathf.Abs(st.x - _campPit.x) < 2.6f + st.Rad && st.z < _campPit.z && st.z > 16.5f) return false;
                // Only stones placed by this call are checked for spacing, not others already in
                // the list.
                foreach (DkStone b in mine)
                {
                    float gap = b.Rad + st.Rad + 0.3f;
                    if ((b.x - st.x) * (b.x - st.x) + (b.z - st.z) * (b.z - st.z) < gap * gap) return false;
                }
                return true;
            };
            Func<float, float, bool, DkStone> make = (L, H, slab) => new DkStone
            {
                slab = slab, L = L, W = L * R(0.6f, 0.85f), H = H, yaw = R(0f, 360f), seed = 9172 + n * 31,
                bury = slab ? R(0.4f, 0.55f) : R(0.3f, 0.45f)
            };
            // place keeps a stone only when it fits at p, adding it to both lists and counting it.
            Func<DkStone, Vector2, bool> place = (st, p) =>
            {
                st.x = p.x;
                st.z = p.y;
                if (!fits(st)) return false;
                mine.Add(st);
                stones.Add(st);
                n++;
                return true;
            };
            // Stations start 7 down the stream and step on by 5..9.
            float walk = 7f;
            while (walk < reach)
            {
                // Stations within 6 of the pit are left to the wheel stones; a negative _campPitS
                // means no pit.
                if (!(_campPitS >= 0f && Mathf.Abs(walk - _campPitS) < 6f))
                {
                    Vector2 mid = at(walk);
                    Vector2 dir = way(walk);
                    Vector2 across = new Vector2(-dir.y, dir.x);
                    float turn = bend(walk);
                    float edge = CreekEdge(walk);
                    float bedDrop, flatHalf, bankSlope;
                    CreekCut(walk, out bedDrop, out flatHalf, out bankSlope);
                    // Past 12 degrees of turn both bank stones go on the outer side: a
                    // counterclockwise turn puts the outer bank opposite across. Otherwise one or
                    // two go on random sides.
                    bool sharp = Mathf.Abs(turn) > 12f;
                    float outer = turn > 0f ? -1f : 1f;
                    int banks = sharp ? 2 : 1 + (rnd.NextDouble() < 0.4 ? 1 : 0);
                    for (int x = 0; x < banks; x++)
                    {
                        float sideSign = sharp ? outer : (rnd.NextDouble() < 0.5 ? -1f : 1f);
                        // The first stone sits -0.15..0.35 beyond the edge, the second 0.4..1
                        // further out.
                        float off = edge + (x == 0 ? R(-0.15f, 0.35f) : R(0.4f, 1f));
                        bool slab = rnd.NextDouble() < 0.35;
                        DkStone st = make(R(0.5f, 1.3f), slab ? R(0.35f, 0.55f) : R(0.45f, 0.85f), slab);
                        place(st, mid + across * sideSign * (off + st.Rad * 0.3f) + dir * R(-1f, 1f));
                    }
                    // A tall mid-water stone is tried at 75% of sharp stations and 40% of others,
                    // pushed toward the outer bank on sharp ones.
                    if (rnd.NextDouble() < (sharp ? 0.75 : 0.4))
                    {
                        float off = R(-0.8f, 0.8f) * flatHalf;
                        if (sharp) off = outer * R(0.4f, 0.9f) * flatHalf;
                        DkStone st = make(R(0.8f, 1.3f), R(1.3f, 1.75f), false);
                        st.W = st.L * R(0.65f, 0.85f);
                        st.bury = 0.3f;
                        if (place(st, mid + across * off))
                        {
                            inWater++;
                            float level = CampAlong(_campWater, _campStreamS, walk);
                            // The stone's top is the bed depth below the water, raised by
                            // bankSlope for each unit past the flat, plus 0.45 of its height. With
                            // bedDrop 0.6 in the flat and H 1.5 it stands 0.075 over the level,
                            // above 0.04, so it is listed as foaming.
                            if (level - bedDrop + Mathf.Max(0f, Mathf.Abs(off) - flatHalf) * bankSlope + 0.45f * st.H > level + 0.04f)
                                _creekStoneFoam.Add(new Vector4(st.x, st.z, 0.25f * (st.L + st.W), walk));
                        }
                    }
                }
                walk += R(5f, 9f);
            }
            if (_campPitOk && _campPitS >= 0f)
            {
                Vector2 pit = new Vector2(_campPit.x, _campPit.z);
                float edge = CreekEdge(_campPitS);
                // Up to nine tries, stopping once six stand; every third goes past the edge on the
                // pit's high-z side, the rest 3.9..5.2 left or right of it near either edge.
                for (int k = 0; k < 9 && byWheel < 6; k++)
                {
                    bool slab = rnd.NextDouble() < 0.3;
                    DkStone st = make(R(0.55f, 1.2f), slab ? R(0.35f, 0.5f) : R(0.5f, 0.9f), slab);
                    Vector2 spot = k % 3 == 0
                        ? pit + new Vector2(R(-2.2f, 2.2f), edge + R(0.2f, 1f) + st.Rad * 0.5f)
                        : pit + new Vector2((k % 3 == 1 ? -1f : 1f) * R(3.9f, 5.2f), (rnd.NextDouble() < 0.5 ? -1f : 1f) * (edge + R(-0.1f, 0.6f)));
                    if (place(st, spot)) byWheel++;
                }
            }
            if (n > 0)
                Logger.LogInfo("Tamarack: the Tamarack creek's stones - " + n + " laid (" + inWater + " in the water, " + _creekStoneFoam.Count + " of them standing out of it; " + byWheel + " by the wheel; the rest on the banks, two on the outside of each bend).");
            return n;
        }

        /// <summary>
        /// A stone goes when it would sit within the creek (its edge less 0.2, plus the stone's
        /// radius) or inside the camp's limits.
        /// </summary>
        internal bool CampClearsStone(DkStone st)
        {
            if (!CampOn || st == null) return false;
            CampLines();
            Vector2 here = new Vector2(st.x, st.z);
            float along;
            if (CampLineDist(_campStream, _campStreamS, _campStream.Length - 1, here, out along) < CreekEdge(along) - 0.2f + st.Rad) return true;
            return CampStoneOffLimits(st);
        }

        /// <summary>
        /// The tree rules, each widened by the stone's radius: the road's half width plus 0.4, 1.3
        /// of the steps with _tg2, 0.5 of a box, 2 of the well, 0.3 of the clear spot, 0.8 of a
        /// lamp, 2.5 of the flag.
        /// </summary>
        private bool CampStoneOffLimits(DkStone st)
        {
            if (!CampOn || st == null) return false;
            CampLines();
            Vector2 here = new Vector2(st.x, st.z);
            float rad = st.Rad;
            float along;
            if (CampLineDist(_campRoad, _campRoadS, Mathf.Max(1, _campRoadEnd), here, out along) < CampRoadHalf + rad + 0.4f) return true;
            float stepAlong;
            if (_tg2 && CampSegDist(_campRoad[Mathf.Max(1, _campRoadEnd)], CampStepsTo, here, out stepAlong) < 1.3f + rad) return true;
            foreach (CampBox box in CampBoxes)
                if (CampBoxOut(box, st.x, st.z) < rad + 0.5f) return true;
            if (Vector2.Distance(here, CampWellAt) < 2f + rad || CampRectOut(CampClearSpot, st.x, st.z) < rad + 0.3f) return true;
            for (int i = 0; i < CampLampAt.Length; i++)
            {
                if (i == 2 && !_tg2) continue;
                if (Vector2.Distance(here, CampLampAt[i]) < 0.8f + rad) return true;
            }
            if (Vector2.Distance(here, CampFlagSpot()) < 2.5f + rad) return true;
            return false;
        }

        /// <summary>
        /// East and north of the trade office's flag post: OfpFlagPost stands it at (OfpPostX,
        /// OfpPostZ) in the office's frame, which CampFrame turns by the office box's yaw about its
        /// middle.
        /// </summary>
        private static Vector2 CampFlagSpot()
        {
            foreach (CampBox b in CampBoxes)
            {
                if (b.kind != "office") continue;
                // The first office box found gives the spot; later office boxes are not looked at.
                Vector3 off = Quaternion.Euler(0f, b.yaw, 0f) * new Vector3(OfpPostX, 0f, OfpPostZ);
                return new Vector2(b.e + off.x, b.n + off.z);
            }
            // With no office there is no post; a spot far off keeps nothing clear.
            return new Vector2(float.MaxValue, float.MaxValue);
        }

        private CampMb CampBarkMb()
        {
            return new CampMb(_cBarkU, _cBarkV, true);
        }

        private static Vector3 V(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Shows a notification when the game's notification UI exists; any failure is swallowed.
        /// </summary>
        private static void CampNote(string s)
        {
            try
            {
                if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification(s);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Each part's takedown has its own try so one failure can't stop the rest, which then
        /// destroys owned objects, clears lamps and the "camp." leaf groups, and destroys the root
        /// with its children. The fields are nulled so the next build makes new ones.
        /// </summary>
        private void CampTakeDown()
        {
            try { CampTentForget(); } catch (Exception ex) { Logger.LogWarning("Tamarack: the Tamarack tent's things - " + ex.Message); }
            try { CampFitTakeDown(); } catch (Exception ex) { Logger.LogWarning("Tamarack: the Tamarack store's goods - " + ex.Message); }
            try { CampTradeTakeDown(); } catch (Exception ex) { Logger.LogWarning("Tamarack: the Tamarack trade office - " + ex.Message); }
            foreach (UnityEngine.Object o in _campOwn) if (o != null) UnityEngine.Object.Destroy(o);
            _campOwn.Clear();
            foreach (DockLamp g in _campLamps) g.Clear();
            _campLamps.Clear();
            TowerLeaf.ClearGroups("camp.");
            if (_campRoot != null) UnityEngine.Object.Destroy(_campRoot.gameObject);
            _campRoot = null; _campLampWood = null; _campLampIron = null;
            _cOak = _cFir = _cWeather = _cBark = _cEnd = _cIron = _cCanvas = _cStone = _cEarth = _cWater = _cRope = _cTick = _cDark = _cGreenShut = _cCreek = null;
            _cCreekSaid = ""; _cCreekDepth = _cCreekFoam = null;
        }

        /// <summary>
        /// Each step is guarded separately; the trade office only ticks while the camp's root
        /// exists.
        /// </summary>
        private void CampTick()
        {
            try { for (int i = 0; i < _campLamps.Count; i++) DockLampLight(_campLamps[i], false); } catch (Exception) { }
            try { DkMarkLampsTick(); } catch (Exception) { }
            try { CampStoreCheck(); } catch (Exception) { }
            try { CampStoreSteam(); } catch (Exception) { }
            if (_campRoot != null) try { CampTradeTick(); } catch (Exception ex) { if (_campTradeNotes++ < 3) Logger.LogWarning("Tamarack: the Tamarack trade office - " + ex.Message); }
        }

        private float CampGround(Transform root, float E, float N, float fallback)
        {
            // A NaN height from LhGround gives the fallback.
            float w = LhGround(root, E, N);
            return float.IsNaN(w) ? fallback : w;
        }

        /// <summary>
        /// A child frame placed at (E, y, N) in the parent's space and turned by yaw about the
        /// vertical.
        /// </summary>
        private static Transform CampFrame(Transform parent, string name, float E, float y, float N, float yaw)
        {
            Transform root = new GameObject(name).transform;
            root.SetParent(parent, false);
            root.localPosition = new Vector3(E, y, N);
            root.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return root;
        }

        /// <summary>
        /// The corners may come in any order; a box thinner than 5 mm on any axis makes no
        /// collider.
        /// </summary>
        private static void CampCol(Transform parent, string name, Vector3 lo, Vector3 hi)
        {
            Vector3 a = Vector3.Min(lo, hi), b = Vector3.Max(lo, hi);
            if (b.x - a.x < 0.005f || b.y - a.y < 0.005f || b.z - a.z < 0.005f) return;
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = (a + b) * 0.5f;
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.size = b - a;
        }

        private static void CampIndoors(Transform parent, Vector3 lo, Vector3 hi)
        {
            Vector3 a = Vector3.Min(lo, hi), b = Vector3.Max(lo, hi);
            GameObject go = new GameObject("indoors (the game's indoor sound, no rain falling in)");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = (a + b) * 0.5f;
            // Unity's built-in Ignore Raycast layer; the box is a trigger, so it blocks nothing.
            go.layer = 2;
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.size = b - a;
            bc.isTrigger = true;
            go.AddComponent<TowerIndoors>();
        }

        private Material CampMat(string name, Texture tex, Color c, float gloss)
        {
            // Uses _sh when set, else the Standard shader, and sets gloss and metal only where the
            // shader has them.
            Material m = new Material(_sh ?? Shader.Find("Standard")) { name = "tamarack camp " + name };
            m.mainTexture = tex;
            m.color = c;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            // Listed as owned, so CampTakeDown destroys it; the caller gets what
            // TextureLook.SigMat returns.
            _campOwn.Add(m);
            return TextureLook.SigMat(m, "CampMat|" + name);
        }

        // A picture made for the camp, owned by it, so CampTakeDown destroys it with the camp.
        private Texture CampTex(Texture2D tex)
        {
            if (tex != null) _campOwn.Add(tex);
            return tex;
        }

        // A 0..255 channel from a shade worked out in floats: rounded and held inside the byte.
        private static byte CampB(float v)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255);
        }

        /// <summary>
        /// Soft blotches about -1..1 over a size x size picture, `cells` of them across, smooth and
        /// tiling at the picture's edges (the Dalkey stones' lattice noise, DkTileNoise, centred on
        /// 0). The same seed gives the same blotches.
        /// </summary>
        private static float[] CampBlotch(int size, int cells, int seed)
        {
            // At least one cell, so zero or negative cells still make a picture.
            float[] b = DkTileNoise(size, Mathf.Max(1, cells), new System.Random(seed));
            for (int i = 0; i < b.Length; i++) b[i] = b[i] * 2f - 1f;
            return b;
        }

        // The pixels put into the picture, tiled, mipmapped and no longer readable.
        private static Texture2D CampFinish(Texture2D tex, Color32[] px)
        {
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.SetPixels32(px);
            // Builds mipmaps and releases the readable copy, so SetPixels32 has to come first.
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// A tiling picture of one colour c: broad blotches `cells` across shading it up to amp
        /// each way, a finer mottle and a speck of noise, and, with grain above 0, streaks along
        /// its rows (grain is their strength as a share of full brightness: wood, rope, felt). It
        /// is signed for the texture look as "CampMottled|size|r,g,b|seed".
        /// </summary>
        private static Texture2D CampMottled(int size, Color32 c, float amp, int cells, int seed, float grain)
        {
            float[] broad = CampBlotch(size, cells, seed);
            // The mottle has four times as many cells, capped at the picture's size.
            float[] fine = CampBlotch(size, Mathf.Min(size, cells * 4), seed + 1);
            // The streaks and the noise draw from one generator, streaks first, so a seed always
            // gives the same picture.
            System.Random rng = new System.Random(seed + 2);
            float[] streak = new float[size];
            float drift = 0f;
            for (int y = 0; y < size; y++)
            {
                // Each row keeps 0.8 of the last row's drift and adds a uniform step of -1..1.
                drift = drift * 0.8f + ((float)rng.NextDouble() - 0.5f) * 2f;
                streak[y] = drift;
            }
            // The last eighth of the rows is eased toward the first, so the streaks tile (as the
            // chest's pine grain does).
            int ease = size / 8;
            // For size 64 the last 8 rows blend toward row 0 by 1/9 up to 8/9; below size 8
            // nothing is eased.
            for (int i = 0; i < ease; i++)
                streak[size - ease + i] = Mathf.Lerp(streak[size - ease + i], streak[0], (i + 1f) / (ease + 1f));
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int i = y * size + x;
                    // For example amp 8: the blotches give up to ±8, the mottle ±2.8 and the noise
                    // ±1; grain 0.02 adds streaks of about ±5.
                    float shade = broad[i] * amp + fine[i] * amp * 0.35f + ((float)rng.NextDouble() - 0.5f) * amp * 0.25f
                        + streak[y] * grain * 255f;
                    px[i] = new Color32(CampB(c.r + shade), CampB(c.g + shade), CampB(c.b + shade), 255);
                }
            }
            // RGB24 with mipmaps, so the 255 alpha is not stored.
            Texture2D tex = CampFinish(new Texture2D(size, size, TextureFormat.RGB24, true)
                { name = "tamarack camp mottled " + c.r + "," + c.g + "," + c.b + " (" + seed + ")" }, px);
            return TextureLook.Sig(tex, "CampMottled", size, c, seed);
        }
    }
}
