/*
 * Builds the Tamarack trade office's interior and reports on it as one text line. OfpBuild clears
 * the previous state, then lowers the terrain under the office, builds the furnishings and sets up
 * the flag post, each in its own try. OfpTick later retries hanging the flag on a timer.
 * OfpFurnish works in office-local coordinates: it fills one mesh batch per material with boxes,
 * cylinders and faces, then turns each batch into a single object. One seeded Random places both
 * the chart bin's charts and the books, so the layout comes out the same on every build.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
    // The Tamarack trade office's ground, furnishings and flag.
    // The furniture is a walnut writing table with papers, a ledger, an
    // inkwell and a quill and a candlestick, and a chair before it.
    // Against one wall stand a chart chest of drawers with two rolled
    // charts and two candlesticks, and a bin of rolled charts. Against
    // another stands a shelf of books. There is also a wall clock, and a
    // flag outside to hail the office by.
    public partial class MartelloTowerPlugin
    {
        // the office's inner wall faces, 0.145 in from its 6 x 9 box as the west wall's -2.855
        const float OfpWallX = 2.855f;
        /// <summary>
        /// The front and back inner faces along z work out the same way: 9 / 2 - 0.145 = 4.355.
        /// </summary>
        const float OfpFrontZ = 4.355f;
        const float OfpBackZ = -4.355f;
        Material _ofpPaper;
        Material _ofpWax;
        Material _ofpInk;
        Material _ofpGilt;
        Material _ofpFeather;
        Material[] _ofpLeather;

        // What the camp's building reports: the ground, the furnishings
        // and the post (the flag hangs itself later, OfpTick).
        internal string OfpBuild(Transform office, CampBox box)
        {
            // Clearing first means OfpTick stays idle until this build sets up a new post, so it
            // never retries a flag for an office that is being rebuilt.
            OfpTakeDown();
            if (office == null) return "no office to furnish";
            var parts = new List<string>();
            // Each stage has its own try, so a failed ground pass still lets the furniture and
            // flag be built. The failure becomes a WARNING part of the returned line, and the
            // stack trace goes to the log.
            try { parts.Add(OfpGround(office, box)); }
            catch (Exception e)
            {
                parts.Add("WARNING: its ground not mended - " + e.Message);
                Logger.LogWarning("Tamarack: the trade office's ground - " +
                    e.Message + "\n" + e.StackTrace);
            }
            try { parts.Add(OfpFurnish(office)); }
            catch (Exception e)
            {
                parts.Add("WARNING: not furnished - " + e.Message);
                Logger.LogWarning("Tamarack: the trade office's furnishings" +
                    " - " + e.Message + "\n" + e.StackTrace);
            }
            try { parts.Add(OfpFlagPost(office)); }
            catch (Exception e)
            {
                parts.Add("WARNING: no flag - " + e.Message);
                Logger.LogWarning("Tamarack: the trade office's flag - " +
                    e.Message + "\n" + e.StackTrace);
            }
            // For example: "its pad already level ...; furnished ...; <flag post text>".
            return string.Join("; ", parts.ToArray());
        }

        internal void OfpTakeDown()
        {
            // Only the references and the warning flag are reset here; nothing is destroyed in
            // this method.
            _ofpRoot = null;
            _ofpPost = null;
            _ofpFlag = null;
            _ofpFlagMissSaid = false;
        }

        // The flag is tried every RopeReach seconds until it hangs.
        internal void OfpTick()
        {
            // This is a no-op unless a post exists, the flag has not hung yet and the retry time
            // has come. Unscaled time keeps retries running while the game's time scale is paused
            // or slowed.
            if (_ofpPost == null || _ofpFlag != null || Time.unscaledTime < _ofpFlagNext) return;
            // The next try is scheduled before the attempt, so a false result from OfpFlagHang
            // also waits RopeReach seconds, while a throw replaces this with the 60-second wait
            // below.
            _ofpFlagNext = Time.unscaledTime + RopeReach;
            try
            {
                if (OfpFlagHang())
                    Logger.LogInfo("Tamarack: the Tamarack trade office's flag - the game's Aestrin trade " +
                        "office flag " + _ofpFlagFrom + " now flies on its post out front.");
            }
            catch (Exception e)
            {
                // A copy that fails waits a minute before it is tried
                // again; TobWarn says why.
                _ofpFlagNext = Time.unscaledTime + 60f;
                TobWarn("flag", "its flag could not be copied - " + e.Message);
            }
        }

        // The office's pad: every ground point under the office,
        // and a margin round it, that stands above its floor is brought
        // down to the floor's level.
        private string OfpGround(Transform office, CampBox box)
        {
            // Terrains are only looked for under _dk, so without it the ground is left as it is.
            if (_dk == null) return "the ground not mended (no island root)";
            // The pad reaches 0.6 past the box on every side, so a 6-wide box gives halfW = 3.6.
            float halfW = box.w * 0.5f + 0.6f;
            float halfD = box.d * 0.5f + 0.6f;
            // The office's pivot height is taken as the floor level that ground is cut down to.
            float floorY = office.position.y;
            int lowered = 0;
            float most = 0f;
            foreach (var terrain in _dk.GetComponentsInChildren<Terrain>(true))
            {
                var data = terrain != null ? terrain.terrainData : null;
                if (data == null) continue;
                var origin = terrain.GetPosition();
                var size = data.size;
                int res = data.heightmapResolution;
                float stepX = size.x / (res - 1);
                float stepZ = size.z / (res - 1);
                float minX = float.MaxValue, maxX = float.MinValue;
                float minZ = float.MaxValue, maxZ = float.MinValue;
                // The four pad corners are taken to world space and boxed, so a rotated office
                // still gets a grid window that covers it.
                foreach (float sx in new[]{-halfW, halfW})
                    foreach (float sz in new[]{-halfD, halfD})
                    {
                        var corner = office.TransformPoint(new Vector3(sx, 0f, sz));
                        minX = Mathf.Min(minX, corner.x);
                        maxX = Mathf.Max(maxX, corner.x);
                        minZ = Mathf.Min(minZ, corner.z);
                        maxZ = Mathf.Max(maxZ, corner.z);
                    }
                // World coordinates become heightmap indices. Floor and ceil widen the window by
                // one sample, and the clamps keep it inside the terrain. For example, with
                // origin.x 0, stepX 1 and minX 10.4, x0 is 10.
                int x0 = Mathf.Clamp(Mathf.FloorToInt((minX - origin.x) / stepX), 0, res - 1);
                int x1 = Mathf.Clamp(Mathf.CeilToInt((maxX - origin.x) / stepX), 0, res - 1);
                int z0 = Mathf.Clamp(Mathf.FloorToInt((minZ - origin.z) / stepZ), 0, res - 1);
                int z1 = Mathf.Clamp(Mathf.CeilToInt((maxZ - origin.z) / stepZ), 0, res - 1);
                // This skips a terrain that misses the pad, or whose clamped window has collapsed
                // to a single column or row.
                if (maxX < origin.x || minX > origin.x + size.x ||
                    maxZ < origin.z || minZ > origin.z + size.z ||
                    x1 <= x0 || z1 <= z0) continue;
                int cols = x1 - x0 + 1;
                int rows = z1 - z0 + 1;
                // GetHeights returns an array indexed [row, col], with rows along z and columns
                // along x, which is why the loops below index heights[row, col].
                var heights = data.GetHeights(x0, z0, cols, rows);
                bool changed = false;
                for (int row = 0; row < rows; row++)
                    for (int col = 0; col < cols; col++)
                    {
                        var local = office.InverseTransformPoint(new Vector3(
                            origin.x + (x0 + col) * stepX, floorY, origin.z + (z0 + row) * stepZ));
                        // The bounding window is wider than a rotated pad, so each sample is
                        // checked in office-local space and only those inside the real rectangle
                        // are touched.
                        if (Mathf.Abs(local.x) > halfW || Mathf.Abs(local.z) > halfD) continue;
                        // Heights are stored normalized from 0 to 1. With origin.y 0 and size.y
                        // 600, a stored 0.06 is 36 m, and a floor at 30 m is written back as 0.05.
                        float h = origin.y + heights[row, col] * size.y;
                        // The 0.001 tolerance leaves samples that already sit at the floor
                        // uncounted, so a second build reports the pad as level.
                        if (h <= floorY + 0.001f) continue;
                        most = Mathf.Max(most, h - floorY);
                        heights[row, col] = Mathf.Clamp01((floorY - origin.y) / size.y);
                        lowered++;
                        changed = true;
                    }
                // A terrain is written only when one of its samples was lowered. It gets the whole
                // window back, so untouched samples are rewritten with their own values.
                if (changed) data.SetHeights(x0, z0, heights);
            }
            if (lowered <= 0) return "its pad already level (r963: nothing above the office's level)";
            return "its pad mended (r963): " + lowered + " ground points brought down to the office's level, up to " +
                (most * 100f).ToString("F0") + " cm (the goods yard's easing had lifted them through the floor)";
        }

        // The office's materials: walnut (the camp's oak texture when
        // there is one), paper, brass, wax, ink glass, gilt, quill, and
        // five book leathers.
        private void OfpMats()
        {
            // When the camp's oak material exists, its texture is reused with a brown tint.
            // Otherwise a generated mottled texture is used with a white tint.
            Texture oak = _cOak != null ? _cOak.mainTexture : null;
            _ofpWood = CampMat("office walnut",
                oak ?? CampTex(CampMottled(64, new Color32(74, 56, 42, 255), 8f, 6, 7301, 0.02f)),
                oak != null ? new Color(0.64f, 0.56f, 0.49f) : Color.white, 0.08f);
            _ofpPaper = CampMat("office paper",
                CampTex(CampMottled(32, new Color32(222, 211, 184, 255), 5f, 3, 7303, 0f)), Color.white, 0.02f);
            _ofpBrass = CampMat("office brass",
                CampTex(CampMottled(32, new Color32(124, 98, 58, 255), 9f, 4, 7305, 0.03f)), Color.white, 0.38f);
            _ofpWax = CampMat("office candle wax",
                CampTex(CampMottled(16, new Color32(222, 214, 192, 255), 3f, 2, 7307, 0f)), Color.white, 0.12f);
            _ofpInk = CampMat("office ink glass", null, new Color(0.08f, 0.085f, 0.1f), 0.55f);
            _ofpGilt = CampMat("office gilt",
                CampTex(CampMottled(16, new Color32(142, 116, 68, 255), 8f, 3, 7309, 0.05f)), Color.white, 0.3f);
            _ofpFeather = CampMat("office quill",
                CampTex(CampMottled(16, new Color32(206, 200, 188, 255), 6f, 3, 7311, 0f)), Color.white, 0.04f);
            // There are five leather tones. Each gets its own material and seed (7321 + i), and
            // the same index picks the matching leather batch in OfpFurnish.
            var tones = new[]
            {
                new Color32(88, 42, 36, 255), new Color32(46, 58, 44, 255), new Color32(86, 62, 44, 255),
                new Color32(40, 42, 50, 255), new Color32(118, 90, 62, 255)
            };
            _ofpLeather = new Material[tones.Length];
            for (int i = 0; i < tones.Length; i++)
                _ofpLeather[i] = CampMat("office book leather " + i,
                    CampTex(CampMottled(32, tones[i], 7f, 3, 7321 + i, 0.03f)), Color.white, 0.1f);
        }

        // The office's furnishings, one mesh per material.
        private string OfpFurnish(Transform office)
        {
            // The materials are rebuilt on every furnish, so _ofpWood and the others always belong
            // to the latest build.
            OfpMats();
            _ofpRoot = new GameObject("studious office (r964)").transform;
            // The root is parented without keeping its world position, so every coordinate below
            // is office-local. Most pieces start at y 0.060, the height used as the floor surface
            // throughout.
            _ofpRoot.SetParent(office, false);
            var B = new CampMb(0.5f, 2f, true);     // walnut furniture
            var P = new CampMb(0.3f);   // papers and rolled charts
            var M = new CampMb(0.2f);  // brass: metal
            var W = new CampMb(0.1f);   // candle wax
            var G = new CampMb(0.1f);  // the inkwell's glass
            var Gd = new CampMb(0.1f);   // the books' gilt bands
            var Fe = new CampMb(0.2f);  // the quill
            var leather = new CampMb[_ofpLeather.Length];
            // There is one leather batch per leather material, so a book's tone index selects both
            // its mesh and its material.
            for (int i = 0; i < leather.Length; i++) leather[i] = new CampMb(CabP);
            var sites = new List<string>();

            // The writing table: a top of two boards on four legs, an
            // apron under the top on every side.
            for (int q = 0; q < 2; q++)
            {
                // There are two boards, each 0.87 / 2 = 0.435 wide, starting at x 1.85 and 2.285.
                // The 0.002 trims leave a hairline seam between them.
                float tx = 1.85f + q * 0.87f * 0.5f;
                B.Timber(V(tx + 0.002f, 0.728f, 2.05f), V(tx + 0.435f - 0.002f, 0.760f, 3.35f));
            }
            foreach (float fx in new[]{1.89f, 2.63f})
                foreach (float fz in new[]{2.09f, 3.26f})
                    B.Timber(V(fx, 0.060f, fz), V(fx + 0.05f, 0.728f, fz + 0.05f));
            foreach (float fx in new[]{1.91f, 2.64f})
                B.Timber(V(fx, 0.630f, 2.14f), V(fx + 0.02f, 0.728f, 3.26f));
            foreach (float fz in new[]{2.11f, 3.27f})
                B.Timber(V(1.94f, 0.630f, fz), V(2.63f, 0.728f, fz + 0.02f));
            // The table's solid bounds are one box from x 1.85 to 2.72 and z 2.05 to 3.35, the
            // outer extent of its top.
            CampCol(_ofpRoot, "writing table", V(1.85f, 0.060f, 2.05f), V(2.72f, 0.760f, 3.35f));
            // The chair before the table.
            B.Timber(V(1.20f, 0.430f, 2.48f), V(1.64f, 0.460f, 2.92f));
            foreach (float fx in new[]{1.22f, 1.58f})
                foreach (float fz in new[]{2.50f, 2.86f})
                    B.Timber(V(fx, 0.060f, fz), V(fx + 0.04f, 0.430f, fz + 0.04f));
            // The back posts stand only on the x 1.22 side and rise to 0.98, so the chair's back
            // faces away from the table.
            foreach (float fz in new[]{2.50f, 2.86f})
                B.Timber(V(1.22f, 0.460f, fz), V(1.26f, 0.980f, fz + 0.04f));
            foreach (float fy in new[]{0.700f, 0.900f})
                B.Timber(V(1.225f, fy, 2.54f), V(1.255f, fy + 0.060f, 2.86f));
            foreach (float fy in new[]{0.160f})
                foreach (float fx in new[]{1.23f, 1.59f})
                    B.Timber(V(fx, fy, 2.54f), V(fx + 0.020f, fy + 0.025f, 2.86f));
            CampCol(_ofpRoot, "writing chair", V(1.20f, 0.060f, 2.48f), V(1.64f, 0.460f, 2.92f));
            // Papers on the table.
            OfpSheet(P, V(2.18f, 0.761f, 2.80f), 18f, 0.210f, 0.30f);
            OfpSheet(P, V(2.30f, 0.762f, 2.95f), -9f, 0.210f, 0.30f);
            OfpSheet(P, V(2.40f, 0.761f, 2.42f), 4f, 0.240f, 0.330f);
            // The ledger: two leather boards, a spine, the pages between.
            int ledgerBook = 1;
            // The two boards are 0.04 apart (0.773 to 0.813), and the spine at x 2.50 to 2.52
            // spans both. The pages are inset 0.005 so they sit between the boards.
            leather[ledgerBook].Box(V(2.26f, 0.763f, 2.27f), V(2.52f, 0.773f, 2.61f));
            leather[ledgerBook].Box(V(2.26f, 0.813f, 2.27f), V(2.52f, 0.823f, 2.61f));
            leather[ledgerBook].Box(V(2.50f, 0.763f, 2.27f), V(2.52f, 0.823f, 2.61f));
            P.Box(V(2.265f, 0.773f, 2.28f), V(2.505f, 0.813f, 2.60f));
            // The inkwell: a brass foot, the ink glass, a brass cap.
            M.Box(V(2.46f, 0.760f, 3.06f), V(2.56f, 0.775f, 3.16f));
            // The glass is a cylinder of radius 0.028 from the brass foot's top at 0.775 up to
            // 0.825. The thin cap then runs from 0.825 to 0.832.
            G.Log(V(2.51f, 0.775f, 3.11f), V(2.51f, 0.825f, 3.11f), 0.028f, 10, null);
            M.Log(V(2.51f, 0.825f, 3.11f), V(2.51f, 0.832f, 3.11f), 0.014f, 8, null);
            // The quill, standing out of the inkwell, its vane both sides.
            {
                // The quill's lower end at y 0.80 sits inside the glass, below the cap, so it
                // reads as standing in the ink.
                var qa = V(2.51f, 0.80f, 3.11f); var qb = V(2.40f, 1.010f, 3.17f);
                var dir = (qb - qa).normalized;
                var across = Vector3.Cross(dir, Vector3.up).normalized;
                Fe.Log(qa, qb, 0.003f, 5, null);
                // The vane starts 0.08 up the shaft and runs 0.02 past its tip. One side tapers
                // from 0.022 to 0.012 wide and the other from 0.018 to 0.010.
                var qa2 = qa + dir * .08f; var qb2 = qb + dir * .02f;
                // Both signs of the normal are drawn, so each vane half has a face toward each
                // side and shows from either direction.
                foreach (float s in new[]{-1f, 1f}){
                    var n = Vector3.Cross(dir, across) * s;
                    Fe.Face(qa2, qb2, qb2 + across * .012f, qa2 + across * .022f, n, dir, across);
                    Fe.Face(qa2, qb2, qb2 - across * .010f, qa2 - across * .018f, n, dir, across);
                }
            }
            OfpCandle(M, W, V(2.56f, 0.76f, 2.16f));
            var charts = new List<OfpChart>();
            // Each chart sits on an inner wall face with n pointing into the room; here that is
            // the east wall at x 2.855, facing -x. The list goes to OfpCharts at the end.
            charts.Add(new OfpChart { at = V(OfpWallX, 1.60f, 2.70f), n = V(-1f, 0f, 0f), w = 1.30f, h = 0.84f });

            // The chart chest: top, two sides, a plinth, five drawer
            // fronts with two brass pulls each.
            B.Timber(V(2.08f, 0.845f, -2.42f), V(2.85f, 0.880f, -1.03f));
            foreach (float fz in new[]{-2.40f, -1.08f})
                B.Timber(V(2.10f, 0.060f, fz), V(2.85f, 0.845f, fz + 0.03f));
            B.Timber(V(2.10f, 0.060f, -2.37f), V(2.13f, 0.140f, -1.08f));
            // Drawer k spans dy to dy + 0.13 with a 0.008 gap. The top drawer (k = 4) runs from
            // 0.702 to 0.832, under the top at 0.845.
            for (int k = 0; k < 5; k++)
            {
                float dy = 0.15f + k * 0.138f;
                float dTop = dy + 0.13f;
                B.Timber(V(2.085f, dy, -2.365f), V(2.12f, dTop, -1.085f));
                foreach (float pz in new[]{-2.10f, -1.39f})
                    M.Box(V(2.065f, dy + 0.05f, pz), V(2.085f, dy + 0.08f, pz + 0.04f));
            }
            CampCol(_ofpRoot, "chart chest", V(2.06f, 0.060f, -2.40f), V(2.85f, 0.880f, -1.05f));
            // Two rolled charts on the chest, and its two candlesticks.
            foreach (float[] rc in new[]{ new[]{2.30f, 0.040f, -2.25f, -1.30f}, new[]{2.55f, 0.034f, -2.20f, -1.45f} })
                P.Log(V(rc[0], 0.88f + rc[1], rc[2]), V(rc[0], 0.88f + rc[1], rc[3]), rc[1], 10, null);
            OfpCandle(M, W, V(2.50f, 0.88f, -1.18f));
            OfpCandle(M, W, V(2.62f, 0.88f, -1.30f));
            charts.Add(new OfpChart { at = V(OfpWallX, 1.62f, -1.75f), n = V(-1f, 0f, 0f), w = 1.25f, h = 0.80f });

            // The chart bin: four boards and a floor, seven rolled charts
            // standing in it at a lean.
            foreach (float fz in new[]{-4.28f, -3.785f})
                B.Timber(V(2.28f, 0.060f, fz), V(2.80f, 0.620f, fz + 0.025f));
            foreach (float fx in new[]{2.28f, 2.775f})
                B.Timber(V(fx, 0.060f, -4.255f), V(fx + 0.025f, 0.620f, -3.785f));
            B.Timber(V(2.305f, 0.060f, -4.255f), V(2.775f, 0.090f, -3.785f));
            // A fixed seed gives the same layout on every build. The books below draw from this
            // same generator, so any added or removed draw here changes every book.
            var rnd = new System.Random(9641);
            for (int k = 0; k < 7; k++)
            {
                // k % 3 and k / 3 lay out three columns and three rows, 0.16 and 0.15 apart, with
                // up to 0.03 of jitter. The seventh chart (k = 6) starts row 2 alone.
                float cx = 2.37f + k % 3 * 0.16f + (float)rnd.NextDouble() * 0.03f;
                float cz = -4.18f + k / 3 * 0.15f + (float)rnd.NextDouble() * 0.03f;
                float cr = 0.028f + (float)rnd.NextDouble() * 0.016f;
                float cTop = 0.86f + (float)rnd.NextDouble() * 0.32f;
                // Each top is shifted up to 0.05 in x and z from its foot, giving the lean.
                // Heights run from 0.86 to 1.18.
                P.Log(V(cx, 0.090f, cz),
                      V(cx + ((float)rnd.NextDouble() - 0.5f) * 0.1f, cTop, cz + ((float)rnd.NextDouble() - 0.5f) * 0.1f),
                      cr, 9, null);
            }
            CampCol(_ofpRoot, "chart bin", V(2.28f, 0.060f, -4.28f), V(2.80f, 0.620f, -3.76f));

            // The bookshelf against the west wall: two sides, a top, a
            // back of four boards, five shelves and a kick board.
            foreach (float fz in new[]{-2.48f, -1.075f})
                B.Timber(V(-2.855f, 0.060f, fz), V(-2.50f, 2.20f, fz + 0.025f));
            B.Timber(V(-2.855f, 2.175f, -2.50f), V(-2.485f, 2.20f, -1.03f));
            // Four back boards of 0.345 cover 1.38, from z -2.455 to -1.075, each trimmed 0.001 at
            // both ends.
            for (int k = 0; k < 4; k++)
            {
                float step = 0.345f;
                float bz = -2.455f + k * step;
                B.Timber(V(-2.855f, 0.060f, bz + 0.001f), V(-2.84f, 2.175f, bz + step - 0.001f));
            }
            // These are the shelf tops. Each board is 0.025 thick and lies below its listed
            // height.
            var shelves = new[]{0.10f, 0.52f, 0.94f, 1.36f, 1.78f};
            foreach (float sy in shelves)
                B.Timber(V(-2.84f, sy - 0.025f, -2.455f), V(-2.50f, sy, -1.075f));
            B.Timber(V(-2.52f, 0.060f, -2.455f), V(-2.50f, 0.075f, -1.075f));
            CampCol(_ofpRoot, "bookshelf", V(-2.855f, 0.060f, -2.48f), V(-2.50f, 2.20f, -1.05f));
            // The books: standing in a row along each shelf, gilt bands
            // on their spines, one stack of three lying flat per shelf.
            int books = 0;
            for (int s = 0; s < shelves.Length; s++)
            {
                float sy = shelves[s];
                // The headroom is the gap to the next shelf's underside less 0.03. For shelf 0
                // that is 0.52 - 0.025 - 0.10 - 0.03 = 0.365, and the top shelf measures to the
                // top board at 2.175.
                float room = (s + 1 < shelves.Length ? shelves[s + 1] - 0.025f : 2.175f) - sy - 0.03f;
                float z = -2.445f;
                float end = -1.085f;
                // The flat stack replaces the book at this position, 4 to 13. It is skipped if the
                // shelf fills first, or if less than 0.3 of shelf remains at that point.
                int stackAt = rnd.Next(4, 14);
                int count = 0;
                while (z < end - 0.03f)
                {
                    // All four values are drawn for every slot, the stack's slot included, so the
                    // sequence of draws stays in step.
                    float thick = 0.024f + (float)rnd.NextDouble() * 0.04f;
                    float tall = Mathf.Min(room, 0.22f + (float)rnd.NextDouble() * 0.14f);
                    float deep = 0.18f + (float)rnd.NextDouble() * 0.08f;
                    if (z + thick > end) break;
                    int tone = rnd.Next(_ofpLeather.Length);
                    float back = -2.835f;
                    // Books run from the back at -2.835 toward the room. With a depth of 0.18 to
                    // 0.26 the front falls between -2.655 and -2.575, inside the -2.51 limit.
                    float front = Mathf.Min(-2.51f, back + deep);
                    if (count == stackAt && end - z > 0.3f)
                    {
                        float y = sy;
                        for (int t = 0; t < 3; t++)
                        {
                            float lie = 0.03f + (float)rnd.NextDouble() * 0.02f;
                            // The stack's three books each take a random tone and lie 0.03 to 0.05
                            // thick, piled from the shelf up. The stack uses 0.3 of the row.
                            leather[rnd.Next(leather.Length)].Box(V(back, y, z), V(front, y + lie, z + 0.2f + t * 0.01f));
                            y += lie;
                            books++;
                        }
                        z += 0.3f;
                        count++;
                    }
                    else
                    {
                        leather[tone].Box(V(back, sy, z), V(front, sy + tall, z + thick));
                        foreach (float band in new[]{0.16f, 0.82f})
                            Gd.Box(V(front, sy + tall * band, z + 0.003f), V(front + 0.002f, sy + tall * band + 0.008f, z + thick - 0.003f));
                        // Books are 0.002 apart, and about one gap in eight is widened by 0.02.
                        z += thick + 0.002f + ((float)rnd.NextDouble() < 0.12f ? 0.02f : 0f);
                        count++;
                        books++;
                    }
                }
            }
            charts.Add(new OfpChart { at = V(-2.855f, 1.64f, 1.70f), n = V(1f, 0f, 0f), w = 1.40f, h = 0.78f });
            // This chart on the back wall faces +z and is the only one marked best.
            charts.Add(new OfpChart { at = V(0f, 1.92f, OfpBackZ), n = V(0f, 0f, 1f), w = 1.60f, h = 0.80f, best = true });
            charts.Add(new OfpChart { at = V(1.75f, 1.62f, OfpFrontZ), n = V(0f, 0f, -1f), w = 1.05f, h = 0.70f });

            // The wall clock: case, hood, trunk and foot, a brass bezel
            // and pendulum bob, and its painted dial.
            B.Timber(V(-2.09f, 1.68f, 4.235f), V(-1.71f, 2.08f, OfpFrontZ));
            B.Timber(V(-2.11f, 2.08f, 4.22f), V(-1.69f, 2.12f, OfpFrontZ));
            B.Timber(V(-1.99f, 1.16f, 4.255f), V(-1.81f, 1.68f, OfpFrontZ));
            B.Timber(V(-2.01f, 1.12f, 4.245f), V(-1.79f, 1.16f, OfpFrontZ));
            // A cylinder only 0.008 long acts as a flat disc: the bezel has radius 0.15 and the
            // pendulum bob below it has radius 0.045.
            M.Log(V(-1.9f, 1.88f, 4.235f), V(-1.9f, 1.88f, 4.227f), 0.15f, 24, null);
            M.Log(V(-1.9f, 1.36f, 4.255f), V(-1.9f, 1.36f, 4.248f), 0.045f, 14, null);
            var dial = CampMat("office clock dial", CampTex(OfpDialTex(128)), Color.white, 0.1f);
            // The dial sits at 4.2255, 0.0015 in front of the bezel's face at 4.227, and faces -z
            // into the room.
            OfpDisc(_ofpRoot, "clock dial", V(-1.9f, 1.88f, 4.2255f), V(0f, 0f, -1f), V(1f, 0f, 0f), 0.132f, 24, dial);

            // The batches are turned into objects only after all their geometry has been added,
            // giving one object per material under the root.
            B.Make(_ofpRoot, "office furniture (walnut)", _ofpWood);
            P.Make(_ofpRoot, "papers and rolled charts", _ofpPaper);
            M.Make(_ofpRoot, "brass (inkwell, candlesticks, clock, pulls)", _ofpBrass);
            W.Make(_ofpRoot, "candles", _ofpWax);
            G.Make(_ofpRoot, "inkwell", _ofpInk);
            Gd.Make(_ofpRoot, "books' gilt bands", _ofpGilt);
            Fe.Make(_ofpRoot, "quill", _ofpFeather);
            for (int i = 0; i < leather.Length; i++)
                leather[i].Make(_ofpRoot, "books " + i, _ofpLeather[i]);
            sites.Add("furnished (r964): a writing table and chair (papers, ledger, inkwell and quill, a candlestick), " +
                "a chart chest (two rolled charts, two candlesticks), a bin of 7 rolled charts, a bookshelf of " +
                books + " books, a wall clock");
            // The charts' own report follows the furniture's as a second part of the line.
            sites.Add(OfpCharts(charts));
            return string.Join("; ", sites.ToArray());
        }

        // A flat sheet of paper lying at c, turned by yaw.
        private static void OfpSheet(CampMb mb, Vector3 c, float yaw, float w, float d)
        {
            // Yaw is in degrees about the vertical axis. The sheet's w runs along the turned x
            // axis and its d along the turned z axis.
            var turn = Quaternion.Euler(0f, yaw, 0f);
            var across = turn * Vector3.right;
            var along = turn * Vector3.forward;
            mb.Face(c - across * w * 0.5f - along * d * 0.5f, c - across * w * 0.5f + along * d * 0.5f,
                    c + across * w * 0.5f + along * d * 0.5f, c + across * w * 0.5f - along * d * 0.5f,
                    Vector3.up, across, along);
        }

        // A brass candlestick (foot, stem, drip pan) with its candle.
        private static void OfpCandle(CampMb brass, CampMb wax, Vector3 at)
        {
            // From the base at y 0 the parts are: a foot of radius 0.048 up to 0.012, a stem to
            // 0.17, a drip pan to 0.178, then a candle of radius 0.0105 to 0.30.
            brass.Log(at, at + V(0f, 0.012f, 0f), 0.048f, 12, null);
            brass.Log(at + V(0f, 0.012f, 0f), at + V(0f, 0.17f, 0f), 0.011f, 8, null);
            brass.Log(at + V(0f, 0.17f, 0f), at + V(0f, 0.178f, 0f), 0.03f, 12, null);
            wax.Log(at + V(0f, 0.178f, 0f), at + V(0f, 0.3f, 0f), 0.0105f, 8, null);
        }

        // A flat disc facing n, its texture's right along right.
        private void OfpDisc(Transform parent, string name, Vector3 c, Vector3 n, Vector3 right, float r, int sides, Material mat)
        {
            // The disc always lies in the plane of right and world up. The normal n only sets the
            // winding and the normals, so a disc that faces up or down would collapse.
            var up = Vector3.up;
            var verts = new List<Vector3> { c };
            var uvs = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            var normals = new List<Vector3> { n };
            var tris = new List<int>();
            // The loop adds sides + 1 rim vertices, the last one repeating the first, so triangle
            // i can always use vertex i + 1.
            for (int i = 0; i <= sides; i++)
            {
                float ang = i * Mathf.PI * 2f / sides;
                verts.Add(c + (right * Mathf.Cos(ang) + up * Mathf.Sin(ang)) * r);
                uvs.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(ang), 0.5f + 0.5f * Mathf.Sin(ang)));
                normals.Add(n);
            }
            for (int i = 1; i <= sides; i++)
            {
                // The winding is picked per triangle to face n. For the dial, right = +x and up =
                // +y give a cross product toward +z against n = -z, so the triangles come out as
                // (0, i + 1, i).
                bool facing = Vector3.Dot(Vector3.Cross(verts[i] - verts[0], verts[i + 1] - verts[0]), n) > 0f;
                tris.Add(0);
                tris.Add(facing ? i : i + 1);
                tris.Add(facing ? i + 1 : i);
            }
            OfpMesh(parent, name, verts, normals, uvs, tris, mat);
        }

        private void OfpMesh(Transform parent, string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tri, Material mat)
        {
            var mesh = new Mesh { name = "tamarack camp " + name };
            // The vertices are set before the triangles, since triangle indices are checked
            // against the vertex count.
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            // The mesh is added to _campOwn alongside the camp's other meshes.
            _campOwn.Add(mesh);
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
    }
}
