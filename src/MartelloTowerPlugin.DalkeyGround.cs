/*
 * Builds the island's ground from a height grid and splat pictures, starting at
 * BuildDalkeyTerrain. That method fills a main terrain's heights with DkFillHeights and paints it
 * with DkPaint. It then grows a meadow (DkMeadow) and clover meshes (DkClover) from the same
 * picture pixels and the same stone list. When a south square is given, it also builds that square
 * and any extra pieces through DkSouthGround and DkPieceGround, which copy the main terrain's
 * layers and render settings, and stitches them together with DkJoinGround. The order matters: the
 * camp shapes the heights before painting and repaints after DkPaint, the detail resolution is set
 * before the meadow reads it, and the stone list is settled before meadow, rocks and clover use
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The main terrain's data, set near the end of BuildDalkeyTerrain so its layers can be
        /// swapped later.
        /// </summary>
        TerrainData _dkGroundTd;
        /// <summary>
        /// The main ground's four painted layers (grass, sand, rock, path), kept so they can be put
        /// back after a snow swap.
        /// </summary>
        TerrainLayer[] _dkLayersBare;
        TerrainLayer[] _dkLayersSnow;
        /// <summary>
        /// The "clover (Martello Tower)" holder made by DkClover, or null when no clover was made;
        /// the winter hides it.
        /// </summary>
        GameObject _dkCloverGo;

        /// <summary>
        /// Resamples the source grid onto a 1025 x 1025 heightmap over the Sx by Sz square whose
        /// south-west corner is (sX0, sZ0). Grid column c lies at easting X0 + c·G and row r at
        /// northing Z0 − r·G, so grid rows run north to south while heightmap rows run south to
        /// north. Corners outside nx by nz or with ok false are dropped and the remaining weights
        /// renormalised.
        /// </summary>
        static void DkFillHeights(TerrainData td, float[] h, bool[] ok, int nx, int nz, float G, float X0, float Z0,
            float sX0, float sZ0, float Sx, float Sz)
        {
            td.heightmapResolution = 1025;
            td.size = new Vector3(Sx, DkTop - DkFloor, Sz);
            float[,] hm = new float[1025, 1025];
            // Metres per sample east-west: 1025 samples span 1024 intervals, so sample 1024 sits
            // on the far edge. North-south spacing uses Sz instead, so a non-square piece has
            // different spacings.
            float mPerPx = Sx / 1024f;
            float rng = DkTop - DkFloor;
            for (int j = 0; j < 1025; j++)
            {
                float wN = sZ0 + j * (Sz / 1024f);
                // Example: Z0 = 500, G = 2 and wN = 495 give rowF = 2.5, so rows 2 and 3 are
                // blended half and half.
                float rowF = (Z0 - wN) / G;
                int r0 = Mathf.FloorToInt(rowF);
                float fr = rowF - r0;
                for (int i = 0; i < 1025; i++)
                {
                    float wE = sX0 + i * mPerPx;
                    float colF = (wE - X0) / G;
                    int c0 = Mathf.FloorToInt(colF);
                    float fc = colF - c0;
                    // the four surrounding grid-points, bilinear
                    float tot = 0f, wt = 0f; float M;
                    for (int rr = 0; rr <= 1; rr++) for (int cc = 0; cc <= 1; cc++)
                    {
                        int c = c0 + cc, r = r0 + rr;
                        if (c < 0 || r < 0 || c >= nx || r >= nz || !ok[r * nx + c]) continue;
                        float a = (cc == 0 ? 1f - fc : fc) * (rr == 0 ? 1f - fr : fr);
                        tot += a * h[r * nx + c]; wt += a;
                    }
                    // With no valid corner the sample sits at DkFloor. With some corners missing,
                    // M is the valid corners' weighted mean, then pulled toward DkFloor by the
                    // missing weight. Example: two valid corners of 0.25 each give wt = 0.5, so M
                    // ends halfway to the floor, sloping the ground down at the data's edge.
                    M = wt > 0.001f ? tot / wt : DkFloor;
                    if (wt > 0.001f && wt < 0.999f) M = Mathf.Lerp(DkFloor, M, wt);
                    // Heights are stored as 0–1 fractions of DkTop − DkFloor, and values outside
                    // that range are clamped. The terrain object is placed at DkFloor, so 0 is the
                    // floor.
                    hm[j, i] = Mathf.Clamp01((M - DkFloor) / rng);
                }
            }
            td.SetHeights(0, 0, hm);
        }

        /// <summary>
        /// Loads the splat picture and writes it into td's alphamap as four layer weights. It
        /// returns the pixels, bottom row first as GetPixels32 gives them, for the meadow, clover
        /// and camp to read. The picture must be square, a power of two and at least DkChunk wide,
        /// or it throws; N is its width.
        /// </summary>
        static Color32[] DkPaint(TerrainData td, string file, string dryFile, out byte[] dryPx, out int N)
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(tex, File.ReadAllBytes(file));
            N = tex.width;
            // (N & (N − 1)) is zero only for powers of two: 1024 & 1023 = 0, but 1000 & 999 is
            // not.
            if (N != tex.height || N < DkChunk || (N & (N - 1)) != 0)
                throw new Exception(Path.GetFileName(file) + " is not a square of 2^n");
            td.alphamapResolution = N;
            Color32[] px = tex.GetPixels32();
            UnityEngine.Object.Destroy(tex);

            // the four channels are the four layers' strengths; the dry sand is a fifth,
            // not part of the four, and it adds to the first layer's amount.
            dryPx = null;
            // The dry picture is optional. It is used only at exactly N by N and only its red
            // channel is kept; otherwise dryPx stays null.
            if (dryFile != null && File.Exists(dryFile))
            {
                var dt = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(dt, File.ReadAllBytes(dryFile));
                if (dt.width == N && dt.height == N)
                {
                    Color32[] dp = dt.GetPixels32();
                    dryPx = new byte[dp.Length];
                    for (int k = 0; k < dp.Length; k++) dryPx[k] = dp[k].r;
                }
                UnityEngine.Object.Destroy(dt);
            }

            // Rows go in bands of 256, so each alpha array holds at most 256·N·4 floats rather
            // than the whole map.
            int band = 256;
            for (int z0 = 0; z0 < N; z0 += band)
            {
                int bh = Mathf.Min(band, N - z0);
                float[,,] alpha = new float[bh, N, 4];
                for (int r = 0; r < bh; r++) for (int cc = 0; cc < N; cc++)
                {
                    int i = (z0 + r) * N + cc; Color32 c = px[i];
                    float dp = dryPx != null ? dryPx[i] : 0f;
                    // Weights are normalised to sum to 1. Example: r = 100, g = 50, b = 0, a = 50
                    // with no dry value give 0.5, 0.25, 0, 0.25; adding a dry value of 100 makes
                    // tot 300 and layer 0 two thirds.
                    float tot = c.r + c.g + c.b + c.a + dp;
                    // A pixel with every channel zero gets the second layer at full strength.
                    if (tot < 1f) { alpha[r, cc, 1] = 1f; continue; }
                    alpha[r, cc, 0] = (c.r + dp) / tot;
                    alpha[r, cc, 1] = c.g / tot;
                    alpha[r, cc, 2] = c.b / tot;
                    alpha[r, cc, 3] = c.a / tot;
                }
                // SetAlphamaps takes x then y, and the array as [row, column, layer], so this band
                // lands at alphamap rows z0 onward.
                td.SetAlphamaps(0, z0, alpha);
            }
            return px;
        }

        /// <summary>A second ground square south of the main one, with the main one's layers and settings.</summary>
        private Terrain DkSouthGround(Transform root, string dir, float[] h, bool[] ok,
            int nx, int nz, float G, float X0, float Z0, float sX0s, float sZ0s, float Ss, Terrain main,
            Terrain abbey, out string said)
        {
            var td = new TerrainData { name = "Dalkey Island terrain (south: the reef)" };
            // Uses the same height grid as the main ground, resampled over an Ss by Ss square at
            // (sX0s, sZ0s).
            DkFillHeights(td, h, ok, nx, nz, G, X0, Z0, sX0s, sZ0s, Ss, Ss);
            // The same layer objects in the same order, so the south picture's channels mean the
            // same paints as the main one's.
            td.terrainLayers = main.terrainData.terrainLayers;
            // The south picture has no dry file and its pixels are not kept; only its width goes
            // into the report.
            DkPaint(td, DkFile(dir, "dalkey_splat_south.png"), null, out _, out int nSouth);
            GameObject go = Terrain.CreateTerrainGameObject(td);
            go.name = "Dalkey Island ground, south (terrain)";
            go.transform.SetParent(root, false);
            var cr = go.transform;
            cr.localPosition = new Vector3(sX0s, DkFloor, sZ0s);
            cr.localRotation = Quaternion.identity;
            go.layer = main.gameObject.layer;
            // Puts the main terrain first among root's children, ahead of this new square.
            main.transform.SetAsFirstSibling();
            var tT = go.GetComponent<Terrain>();
            tT.heightmapPixelError = main.heightmapPixelError;
            tT.basemapDistance = main.basemapDistance;
            tT.shadowCastingMode = main.shadowCastingMode;
            tT.drawInstanced = main.drawInstanced;
            if (main.materialTemplate != null) tT.materialTemplate = main.materialTemplate;
            tT.reflectionProbeUsage = main.reflectionProbeUsage;
            Vector3 mainAt = main.transform.localPosition;
            // Lined up means the south square shares the main one's west edge, its north edge
            // meets the main one's south edge, and its width matches. Example: main at z = 0 with
            // Ss = 2048 needs sZ0s = −2048. Only the report uses this; the square is placed either
            // way.
            bool lined = Mathf.Abs(sX0s - mainAt.x) < 0.01f
                && Mathf.Abs(sZ0s + Ss - mainAt.z) < 0.01f
                && Mathf.Abs(Ss - main.terrainData.size.x) < 0.01f;
            tT.Flush();
            said = "a second ground square " + Ss.ToString("F0") + " m south of it (the south reef and the last island, painted by our "
                + nSouth + " picture" + (lined ? ", joined to the first" : ", NOT lined up with the first") + ")";
            return tT;
        }

        /// <summary>One extra ground piece, with the main ground's layers and settings.</summary>
        private Terrain DkPieceGround(Transform root, string dir, float[] h, bool[] ok,
            int nx, int nz, float G, float X0, float Z0, DkPiece pc, Terrain main)
        {
            var td = new TerrainData { name = "Dalkey Island terrain (" + pc.name + ")" };
            // A piece is any rectangle, pc.sx by pc.sz at (pc.x0, pc.z0), cut from the same grid
            // and painted from its own pc.file without dry sand.
            DkFillHeights(td, h, ok, nx, nz, G, X0, Z0, pc.x0, pc.z0, pc.sx, pc.sz);
            td.terrainLayers = main.terrainData.terrainLayers;
            DkPaint(td, DkFile(dir, pc.file), null, out _, out _);
            GameObject go = Terrain.CreateTerrainGameObject(td);
            go.name = "Dalkey Island ground, " + pc.name + " (terrain)";
            go.transform.SetParent(root, false);
            go.transform.localPosition = new Vector3(pc.x0, DkFloor, pc.z0);
            go.transform.localRotation = Quaternion.identity;
            // Same layer and render settings as the main terrain, so the pieces draw alike and
            // meet its seams.
            go.layer = main.gameObject.layer;
            var tT = go.GetComponent<Terrain>();
            tT.heightmapPixelError = main.heightmapPixelError;
            tT.basemapDistance = main.basemapDistance;
            tT.shadowCastingMode = main.shadowCastingMode;
            tT.drawInstanced = main.drawInstanced;
            if (main.materialTemplate != null) tT.materialTemplate = main.materialTemplate;
            tT.reflectionProbeUsage = main.reflectionProbeUsage;
            tT.Flush();
            return tT;
        }

        /// <summary>Sets the neighbours of every piece that lines up edge to edge with another;
        /// returns the number of seams joined.</summary>
        private static int DkJoinGround(List<Terrain> all)
        {
            // Edges count as meeting within CreekFilm of each other, so small float drift between
            // placements still joins.
            Func<float, float, bool> near = (a, b) => Mathf.Abs(a - b) < CreekFilm;
            int links = 0;
            // Every pair is compared in both directions, so the work grows with the square of the
            // number of pieces.
            foreach (Terrain tr in all)
            {
                var a = tr.transform.localPosition; var sz1 = tr.terrainData.size;
                Terrain left = null, right = null, top = null, bottom = null;
                foreach (Terrain tr2 in all)
                {
                    if (tr2 == tr) continue;
                    var b = tr2.transform.localPosition; var sz2 = tr2.terrainData.size;
                    // left holds the piece lying west, whose east edge meets this one's west edge.
                    // SetNeighbors takes it first, and right, the piece lying east, goes third.
                    // When several pieces match, the last one wins.
                    if (near(b.z, a.z) && near(sz2.z, sz1.z) && near(b.x + sz2.x, a.x)) left = tr2;
                    if (near(b.z, a.z) && near(sz2.z, sz1.z) && near(a.x + sz1.x, b.x)) right = tr2;
                    // top is the piece to the north (greater z), whose south edge meets this one's
                    // north edge, and bottom the one to the south. Both need the same x origin and
                    // width.
                    if (near(b.x, a.x) && near(sz2.x, sz1.x) && near(a.z + sz1.z, b.z)) top = tr2;
                    if (near(b.x, a.x) && near(sz2.x, sz1.x) && near(b.z + sz2.z, a.z)) bottom = tr2;
                }
                tr.SetNeighbors(left, top, right, bottom);
                links += (left != null ? 1 : 0) + (top != null ? 1 : 0) + (right != null ? 1 : 0) + (bottom != null ? 1 : 0);
            }
            // Each seam is found once from each side, so the link count is halved. Example: the
            // main square with the south square directly below gives main a bottom and south a
            // top, 2 links, so 1 seam.
            return links / 2;
        }

        /// <summary>
        /// Finds the terrain under the root-local point (E, N) by each terrain's local position and
        /// size, with edges included. The first match in hierarchy order wins, so a point on a
        /// shared edge goes to the earlier sibling. Returns null when no terrain covers the point.
        /// </summary>
        static Terrain DkTerrainAt(Transform root, float E, float N)
        {
            foreach (Terrain tr in root.GetComponentsInChildren<Terrain>())
            {
                if (tr == null || tr.terrainData == null) continue;
                var o = tr.transform.localPosition; var s = tr.terrainData.size;
                if (E >= o.x && E <= o.x + s.x && N >= o.z && N <= o.z + s.z) return tr;
            }
            return null;
        }

        /// <summary>
        /// Builds the main ground and returns a report, or null with no terrain made when the
        /// game's four paints are not all found. The south square and extra pieces are built only
        /// when sX0s is a number and Ss is over 10 m; otherwise pieces are ignored. Most later
        /// steps run in their own try, so a failure goes into the text and the rest still builds.
        /// </summary>
        private string BuildDalkeyTerrain(Transform root, string dir,
            float[] h, bool[] ok, int nx, int nz, float G, float X0, float Z0,
            float sX0, float sZ0, float S, float tX, float tZ,
            float sX0s, float sZ0s, float Ss, List<DkPiece> pieces)
        {
            Terrain abbey = DkAbbeyTerrain();
            var grass = DkLayer(abbey, "Grass Leaves");
            var sand = DkLayer(abbey, "Sand");
            var rock = DkLayer(abbey, "Rock 2");
            // The path paint falls back to "Sand Rocky" when "Sand Cracked" is missing.
            var path = DkLayer(abbey, "Sand Cracked") ?? DkLayer(abbey, "Sand Rocky");
            if (grass == null || sand == null || rock == null || path == null)
            {
                Logger.LogWarning("Tamarack: Dalkey Island - the game's ground paints " +
                    "were not all found (grass " + (grass != null) + ", sand " + (sand != null) +
                    ", rock " + (rock != null) + ", path " + (path != null) +
                    "): the painted ground is used instead.");
                return null;
            }
            string grNote;
            string dryNote = "the dry drifts laid in the one green";
            grass = DkOneGreen(grass, out grNote);

            var td = new TerrainData { name = "Dalkey Island terrain" };
            DkFillHeights(td, h, ok, nx, nz, G, X0, Z0, sX0, sZ0, S, S);
            // the camp's own ground, shaped before it is painted
            string campNote;
            // The camp reshapes td's heights after DkFillHeights and before painting. If it fails,
            // its water is set to null and the build goes on with unshaped ground.
            try { campNote = CampShapeGround(td, sX0, sZ0, S); }
            catch (Exception e) { campNote = "WARNING: the Tamarack camp's ground not shaped - " + e.Message;
                _campWater = null; Logger.LogWarning("Tamarack: the Tamarack camp's ground - " + e.Message + "\n" + e.StackTrace); }

            DkStep("the ground's heights");
            float mPerPx = S / 1024f;
            // This order fixes what the picture's channels mean: red plus dry sand is grass, green
            // is sand (also used for blank pixels), blue is rock and alpha is path.
            td.terrainLayers = new[] { grass, sand, rock, path };
            // The dry file is looked for directly in dir and may be missing, while the main
            // picture goes through DkFile.
            var px = DkPaint(td, DkFile(dir, "dalkey_splat.png"),
                Path.Combine(dir, "dalkey_splat2.png"), out byte[] dryPx, out int N);
            // the camp's own paint goes over the ground's where the camp is
            try
            {
                // Runs after DkPaint so the camp's paint overwrites the picture's where the camp
                // is; it also receives the pixel arrays.
                string campPaint = CampPaint(td, px, dryPx, N, sX0, sZ0, S);
                if (campPaint.Length > 0) campNote += "; " + campPaint;
            }
            catch (Exception e) { campNote += "; WARNING: its paint not laid - " + e.Message; }

            DkStep("its paints");
            // 1024 detail cells per side, 32 per patch. DkMeadow reads this resolution, so it must
            // be set before the meadow is made.
            td.SetDetailResolution(1024, 32);
            if (abbey != null)
            {
                var ad = abbey.terrainData;
                td.wavingGrassAmount = ad.wavingGrassAmount;
                td.wavingGrassSpeed = ad.wavingGrassSpeed;
                td.wavingGrassStrength = ad.wavingGrassStrength;
                td.wavingGrassTint = ad.wavingGrassTint;
            }

            GameObject go = Terrain.CreateTerrainGameObject(td);
            go.name = "Dalkey Island ground (terrain)";
            go.transform.SetParent(root, false);
            var tr = go.transform;
            tr.localPosition = new Vector3(sX0, DkFloor, sZ0); tr.localRotation = Quaternion.identity;
            // Without the abbey terrain the ground goes on layer 14 and keeps default terrain
            // settings.
            go.layer = abbey != null ? abbey.gameObject.layer : 14;
            Terrain tT = go.GetComponent<Terrain>();
            if (abbey != null)
            {
                // Pixel error is capped at 4, so the ground is at least that fine even where the
                // abbey's is coarser.
                tT.heightmapPixelError = Mathf.Min(abbey.heightmapPixelError, 4f);
                tT.basemapDistance = abbey.basemapDistance;
                tT.detailObjectDistance = abbey.detailObjectDistance;
                tT.detailObjectDensity = abbey.detailObjectDensity;
                tT.shadowCastingMode = abbey.shadowCastingMode;
                tT.drawInstanced = abbey.drawInstanced;
                if (abbey.materialTemplate != null) tT.materialTemplate = abbey.materialTemplate;
                tT.reflectionProbeUsage = abbey.reflectionProbeUsage;
            }

            List<DkStone> dkStones;
            // A failed stone read gives an empty list rather than stopping the build.
            try { dkStones = DkReadStones(dir); } catch (Exception) { dkStones = new List<DkStone>(); }
            try
            {
                if (CampOn)
                {
                    // The camp's clearing runs before the spring and creek steps are given the
                    // list. Meadow, rocks and clover all read the list only after these steps.
                    int skd = dkStones.RemoveAll(CampClearsStone);
                    campNote += "; " + skd + " stones taken off the camp's road, stream and pads";
                }
            }
            catch (Exception) { }
            try
            { int springN = CampSourceStones(dkStones); if (springN > 0) campNote += "; " + springN + " stones clumped round the stream's spring"; }
            catch (Exception e) { campNote += "; no stones at the spring (" + e.Message + ")"; }
            try
            { int creekN = CampCreekStones(dkStones); if (creekN > 0) campNote += "; " + creekN + " stones in and along the creek"; }
            catch (Exception e) { campNote += "; no stones along the creek (" + e.Message + ")"; }

            string meadow;
            try
            { meadow = DkMeadow(tT, px, dryPx, N, sX0, sZ0, S, tX, tZ, dkStones); }
            catch (Exception e) { meadow = "no meadow (" + e.Message + ")"; }
            // Flushed once the meadow's detail layers are set, before rocks and clover are laid on
            // the terrain.
            tT.Flush();
            DkStep("its grass");

            string rx;
            try { rx = DkRocks(root, tT, rock, dkStones, tX, tZ); }
            catch (Exception e) { rx = "no rocks (" + e.Message + ")"; }

            string cv;
            try { cv = DkClover(root, tT, dkStones, px, dryPx, N, sX0, sZ0, S, tX, tZ); }
            catch (Exception e) { cv = "no clover (" + e.Message + ")"; }
            DkStep("rocks and clover");
            rx += "; " + cv;

            // Lets the winter swap this terrain's layers and hide the clover later. The snow
            // layers are cleared and the snow marked not shown, so each build starts bare.
            _dkGroundTd = td;
            _dkGroundTerrain = tT;
            _dkLayersBare = td.terrainLayers;
            _dkLayersSnow = null;
            _dkSnowShown = false;
            // Looked up by the name DkClover gives its holder; null if clover failed before making
            // it.
            Transform clover = root.Find("clover (Martello Tower)");
            _dkCloverGo = clover != null ? clover.gameObject : null;

            string extra = "";
            // A NaN sX0s means no south square. Without it, no extra pieces, reef heads,
            // last-island stones, sea marks or islet drifts are made.
            if (!float.IsNaN(sX0s) && Ss > 10f)
            {
                Terrain south = null;
                try
                {
                    string said;
                    south = DkSouthGround(root, dir, h, ok, nx, nz, G, X0, Z0, sX0s, sZ0s, Ss, tT, abbey, out said);
                    extra += "; " + said;
                }
                catch (Exception e)
                {
                    extra += "; NO south ground (" + e.Message + ")";
                    if (south != null) UnityEngine.Object.Destroy(south.gameObject);
                    south = null;
                }

                // The list holds the main terrain, then the south square if it was made, then each
                // piece that built.
                var all = new List<Terrain> { tT };
                if (south != null) all.Add(south);
                if (pieces != null)
                {
                    foreach (DkPiece pc in pieces)
                    {
                        try
                        {
                            all.Add(DkPieceGround(root, dir, h, ok, nx, nz, G, X0, Z0, pc, tT));
                            extra += "; the ground piece '" + pc.name + "' (" + pc.sx.ToString("F0") + " x " + pc.sz.ToString("F0") +
                                " m at " + pc.x0.ToString("F0") + ", " + pc.z0.ToString("F0") + ")";
                        }
                        catch (Exception e) { extra += "; NO ground piece '" + pc.name + "' (" + e.Message + ")"; }
                    }
                }
                try { extra += "; " + DkJoinGround(all) + " seam(s) joined"; }
                catch (Exception e) { extra += "; the pieces not joined (" + e.Message + ")"; }
                // Puts the main terrain back first among root's children after the pieces, so
                // DkTerrainAt returns it where squares touch.
                tT.transform.SetAsFirstSibling();

                try { extra += "; " + DkReefHeads(root, dir, tT, south, rock); }
                catch (Exception e) { extra += "; no reef heads (" + e.Message + ")"; }

                // The terrain under Lh1At, read as (east, north), receives the last island's
                // stones. If no terrain covers that point the south square is used, and if that is
                // also null the step is skipped.
                Terrain last = DkTerrainAt(root, Lh1At.x, Lh1At.y) ?? south;
                if (last != null)
                {
                    try { extra += "; the last island: " + DkRocks(root, last, rock, DkReadSouthStones(dir), tX, tZ); }
                    catch (Exception e) { extra += "; no stones on the last island (" + e.Message + ")"; }
                }

                try { extra += "; " + DkSeamarks(root, rock, tT.gameObject.layer); }
                catch (Exception e)
                {
                    extra += "; WARNING: no sea marks or moorings (" + e.Message + ")";
                    Logger.LogWarning("Tamarack: the Tamarack sea marks - " + e.Message + "\n" + e.StackTrace);
                }

                try { extra += "; " + BuildDkSnowPatches(root); }
                catch (Exception e)
                {
                    extra += "; WARNING: no winter drifts on the islets (" + e.Message + ")";
                    Logger.LogWarning("Tamarack: the islets' winter drifts - " + e.Message + "\n" + e.StackTrace);
                }
            }

            // Runs whether or not the south ground was built, over whatever is under root.
            try { extra += "; " + DkTagGround(root); }
            catch (Exception e) { extra += "; WARNING: footsteps not set (" + e.Message + ")"; }

            // mPerPx is metres per height sample. For example, S = 2048 gives 2.00.
            return "the ground: a terrain " + S.ToString("F0") + " m square (heights every " + mPerPx.ToString("F2") + " m, " +
                DkFloor.ToString("F0") + " to " + DkTop.ToString("F0") + " m) painted with the game's own '" +
                grass.name + "', '" + sand.name + "', '" + rock.name + "' and '" + path.name + "' (from " +
                (abbey != null ? "Aestra Abbey's ground" : "the game's paints in memory") + ") by our " + N +
                " picture (the grass " + grNote + "; " + dryNote + "); " + meadow + "; " + rx + extra + "; " + campNote;
        }

        /// <summary>
        /// The meadow on the main ground: the game's own grasses (DkGreens, shared out by
        /// DkGreenShare) as thick as the picture's grass is, its flowers (DkFlowers) here and
        /// there in the thickest; none on sand, path, rock or the dry drifts, round the stones, or
        /// under Tower 2 when it is built.
        /// </summary>
        private string DkMeadow(Terrain tT, Color32[] px, byte[] dryPx, int N, float sX0, float sZ0, float S,
            float tX, float tZ, List<DkStone> stones)
        {
            TerrainData td = tT.terrainData;
            // The game's grasses and flowers, known by their pictures' (or meshes') names: the
            // abbey's first, then any ground in memory.
            var found = new Dictionary<string, DetailPrototype>();
            // The abbey's data comes first, so its prototypes win any name shared with other
            // grounds, since only the first of each name is kept.
            var sources = new List<TerrainData>();
            Terrain abbey = DkAbbeyTerrain();
            if (abbey != null) sources.Add(abbey.terrainData);
            sources.AddRange(Resources.FindObjectsOfTypeAll<TerrainData>());
            foreach (TerrainData sd in sources)
            {
                // The ground's own data is skipped so its current prototypes are not read back.
                if (sd == null || sd == td || sd.detailPrototypes == null) continue;
                foreach (DetailPrototype dp in sd.detailPrototypes)
                {
                    // A prototype is named by its texture, else its mesh; one with neither is
                    // skipped.
                    string nm = dp == null ? null : dp.prototypeTexture != null ? dp.prototypeTexture.name : dp.prototype != null ? dp.prototype.name : null;
                    if (nm != null && !found.ContainsKey(nm)) found[nm] = dp;
                }
            }
            var protos = new List<DetailPrototype>();
            var share = new List<float>();
            var names = new List<string>();
            // Greens keep DkGreens' order with their shares alongside. A missing grass drops its
            // share too, so the rest are drawn relative to each other.
            for (int i = 0; i < DkGreens.Length; i++)
            {
                DetailPrototype dp;
                if (!found.TryGetValue(DkGreens[i], out dp)) continue;
                protos.Add(dp); share.Add(DkGreenShare[i]); names.Add(DkGreens[i]);
            }
            int greens = protos.Count;
            if (greens == 0) return "no meadow (the game's grasses " + string.Join(", ", DkGreens) + " are not in memory)";
            // Flowers follow the greens, so layers from index greens onward are the kinds flower
            // layers.
            foreach (string fl in DkFlowers)
            {
                DetailPrototype dp;
                if (found.TryGetValue(fl, out dp)) protos.Add(dp);
            }
            int kinds = protos.Count - greens;
            // Replaces the ground's prototypes; the layer indices used below follow this array.
            td.detailPrototypes = protos.ToArray();

            int R = td.detailResolution;
            // Metres per detail cell: S = 2048 with R = 1024 gives 2 m.
            float cell = S / R;
            // The cells kept clear: round every stone, and under Tower 2 once its ground is made.
            bool[] clear = new bool[R * R];
            // Marks each cell whose centre lies within rad of (x, z), scanning only the box round
            // the disc, clamped to the ground. A stone partly off the ground marks only its cells
            // on it.
            Action<float, float, float> keepClear = (x, z, rad) =>
            {
                int i0 = Mathf.Max(0, Mathf.FloorToInt((x - rad - sX0) / cell)), i1 = Mathf.Min(R - 1, Mathf.CeilToInt((x + rad - sX0) / cell));
                int j0 = Mathf.Max(0, Mathf.FloorToInt((z - rad - sZ0) / cell)), j1 = Mathf.Min(R - 1, Mathf.CeilToInt((z + rad - sZ0) / cell));
                for (int j = j0; j <= j1; j++) for (int i = i0; i <= i1; i++)
                    {
                        float dx = sX0 + (i + 0.5f) * cell - x, dz = sZ0 + (j + 0.5f) * cell - z;
                        if (dx * dx + dz * dz < rad * rad) clear[j * R + i] = true;
                    }
            };
            foreach (DkStone s in stones) keepClear(s.x, s.z, s.Rad + 0.3f);
            // 11 m round Tower 2's centre, only when _tg2 is set.
            if (_tg2) keepClear(tX, tZ, 11f);

            var layers = new List<int[,]>();
            for (int l = 0; l < protos.Count; l++) layers.Add(new int[R, R]);
            float shareSum = 0f;
            foreach (float w in share) shareSum += w;
            // Fixed seed: the same meadow at every build.
            var rnd = new System.Random(4711);
            long tufts = 0, blooms = 0, grassy = 0;
            for (int j = 0; j < R; j++)
                for (int i = 0; i < R; i++)
                {
                    if (clear[j * R + i]) continue;
                    // The picture's pixel under the cell; its bottom row is south, as the
                    // detail's first row.
                    int p = (j * N / R) * N + i * N / R;
                    Color32 c = px[p];
                    float dp = dryPx != null ? dryPx[p] : 0f;
                    float tot = c.r + c.g + c.b + c.a + dp;
                    // Blank pixels, and those under 30% grass share (dry sand counting against
                    // it), get no meadow.
                    if (tot < 1f) continue;
                    float lush = c.r / tot;
                    if (lush < 0.3f) continue;
                    grassy++;
                    // Up to 6 tufts in a cell of full grass, of the kind its share draws.
                    double u = rnd.NextDouble() * shareSum;
                    int g = 0;
                    // Weighted draw: the walk subtracts shares until u fits, and the last grass
                    // takes any remainder. Example: shares 3 and 1 with u = 3.5 pick the second
                    // grass.
                    while (g < greens - 1 && u > share[g]) { u -= share[g]; g++; }
                    // Example: lush 0.5 with a draw of 0.5 gives 0.5·6·1.0 = 3 tufts. Full grass
                    // can reach 8, since the factor goes up to 1.4.
                    int n = (int)(lush * 6f * (0.6f + 0.8f * (float)rnd.NextDouble()));
                    if (n > 0) { layers[g][j, i] = n; tufts += n; }
                    // Flowers go only in cells over 60% grass, about 3 in 100 of them. Each is one
                    // plant of a random kind, in a cell that may also hold grass.
                    if (kinds > 0 && lush > 0.6f && rnd.NextDouble() < 0.03)
                    {
                        layers[greens + rnd.Next(kinds)][j, i] = 1;
                        blooms++;
                    }
                }
            // Every layer is written, empty ones included.
            for (int l = 0; l < layers.Count; l++) td.SetDetailLayer(0, 0, l, layers[l]);
            // 10,000 m² make a hectare.
            return "the meadow: " + tufts + " tuft(s) of the game's grasses (" + string.Join(", ", names.ToArray()) + ") and " + blooms + " flower(s) of "
                + kinds + " kind(s) over about " + (grassy * cell * cell / 10000f).ToString("F1") + " ha, clear of the stones" + (_tg2 ? " and Tower 2" : "");
        }

        /// <summary>
        /// Clover in the lushest grass: patches of low trefoil clumps lying on the turf, where the
        /// picture's grass is strong and not dry, clear of the stones and of Tower 2 when it is
        /// built. One mesh per 64 m chunk under "clover (Martello Tower)", which the winter hides.
        /// </summary>
        private string DkClover(Transform root, Terrain tT, List<DkStone> stones, Color32[] px, byte[] dryPx, int N,
            float sX0, float sZ0, float S, float tX, float tZ)
        {
            // Metres per picture pixel: S = 2048 over N = 2048 gives 1 m.
            float cell = S / N;
            Vector3 tp = tT.transform.position;
            // Returns the turf height in root's local frame at local (x, z). SampleHeight measures
            // from the terrain's own origin, so the terrain's world y is added before converting
            // back.
            Func<float, float, float> gY = (x, z) =>
            {
                Vector3 w = root.TransformPoint(new Vector3(x, 0f, z));
                return root.InverseTransformPoint(new Vector3(w.x, tT.SampleHeight(w) + tp.y, w.z)).y;
            };
            // Fixed seed: the same clover at every build.
            var rnd = new System.Random(6101);
            var chunks = new Dictionary<long, List<Vector3>>();
            int patches = 0, clumps = 0;
            // A patch may start every 3 m, the more likely the lusher the grass.
            for (float z = sZ0 + 1.5f; z < sZ0 + S; z += 3f)
                for (float x = sX0 + 1.5f; x < sX0 + S; x += 3f)
                {
                    // Each patch centre is jittered up to 1.25 m either way from its 3 m grid
                    // point.
                    float cx = x + ((float)rnd.NextDouble() - 0.5f) * 2.5f, cz = z + ((float)rnd.NextDouble() - 0.5f) * 2.5f;
                    // Clamped, so jitter past the square's edge reads the edge pixel.
                    int p = Mathf.Clamp((int)((cz - sZ0) / cell), 0, N - 1) * N + Mathf.Clamp((int)((cx - sX0) / cell), 0, N - 1);
                    Color32 c = px[p];
                    float dp = dryPx != null ? dryPx[p] : 0f;
                    float tot = c.r + c.g + c.b + c.a + dp;
                    // The chance below is (lush − 0.6)·0.5, so lush 0.8 passes one time in ten.
                    float lush = tot < 1f ? 0f : c.r / tot;
                    // At most one in five of the lushest spots.
                    if (lush < 0.6f || rnd.NextDouble() > (lush - 0.6f) * 0.5f) continue;
                    // Patch radius is 0.5 to 1.5 m. The tower and stone tests add it so the whole
                    // patch stays clear, with 0.3 m more round each stone.
                    float pr = 0.5f + (float)rnd.NextDouble();
                    bool free = !(_tg2 && (cx - tX) * (cx - tX) + (cz - tZ) * (cz - tZ) < (11f + pr) * (11f + pr));
                    if (free) foreach (DkStone s in stones)
                            if ((cx - s.x) * (cx - s.x) + (cz - s.z) * (cz - s.z) < (s.Rad + pr + 0.3f) * (s.Rad + pr + 0.3f)) { free = false; break; }
                    if (!free) continue;
                    // The chunk's column index goes in the high 32 bits and the row index's low 32
                    // bits below. The uint cast stops a negative row from filling the high bits.
                    // Coordinates are root-local.
                    long key = ((long)Mathf.FloorToInt(cx / DkChunk) << 32) ^ (uint)Mathf.FloorToInt(cz / DkChunk);
                    List<Vector3> quads;
                    if (!chunks.TryGetValue(key, out quads)) chunks[key] = quads = new List<Vector3>();
                    // 8 to 19 clumps per patch.
                    int n = 8 + rnd.Next(12);
                    for (int k = 0; k < n; k++)
                    {
                        // Spread over the patch's disc, thicker to its middle.
                        float a = (float)rnd.NextDouble() * Mathf.PI * 2f, d = pr * (float)rnd.NextDouble();
                        float lx = cx + Mathf.Cos(a) * d, lz = cz + Mathf.Sin(a) * d;
                        // Each clump is a square 0.22 to 0.4 m across, turned at random and lifted
                        // 2 to 6 cm off the turf.
                        float half = 0.11f + 0.09f * (float)rnd.NextDouble();
                        Quaternion turn = Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f);
                        float lift = 0.02f + 0.04f * (float)rnd.NextDouble();
                        // Each corner on the turf under it, so a clump lies along the slope.
                        foreach (Vector3 o in new[] { new Vector3(-half, 0f, -half), new Vector3(-half, 0f, half), new Vector3(half, 0f, half), new Vector3(half, 0f, -half) })
                        {
                            Vector3 q = turn * o;
                            // Four vertices per clump in corner order; the mesh step below reads
                            // them in fours.
                            quads.Add(new Vector3(lx + q.x, gY(lx + q.x, lz + q.z) + lift, lz + q.z));
                        }
                    }
                    patches++;
                    clumps += n;
                }
            // When no patch passes, no texture, mesh or holder is made, so _dkCloverGo stays null.
            if (patches == 0) return "no clover (no grass lush enough for it)";

            // The clover's picture: trefoils of three round leaflets, each with a pale band
            // across it; cut out round them.
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "dalkey clover" };
            var cp = new Color32[128 * 128];
            var tr = new System.Random(6102);
            var at = new List<Vector3>();   // x, y, leaflet radius (pixels)
            // Six trefoils with centres kept 24 px from the edges and leaflet radii of 9 to 14 px.
            for (int k = 0; k < 6; k++) at.Add(new Vector3(24f + 80f * (float)tr.NextDouble(), 24f + 80f * (float)tr.NextDouble(), 9f + 5f * (float)tr.NextDouble()));
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // The background is fully transparent. Where leaflets overlap, the later one
                    // overwrites the earlier.
                    Color32 col = new Color32(40, 70, 25, 0);
                    foreach (Vector3 t in at)
                        for (int l = 0; l < 3; l++)
                        {
                            // Leaflets sit 120° apart, each one radius from the trefoil centre, so
                            // all three touch at the centre. The trefoil's turn is taken from the
                            // same radius value.
                            float a = l * Mathf.PI * 2f / 3f + t.z;
                            float lxp = t.x + Mathf.Cos(a) * t.z, lyp = t.y + Mathf.Sin(a) * t.z;
                            float rr = Mathf.Sqrt((x - lxp) * (x - lxp) + (y - lyp) * (y - lyp)) / t.z;
                            if (rr >= 1f) continue;
                            // Darker to the leaflet's rim, a pale band half way out.
                            float band = Mathf.Clamp01(1f - Mathf.Abs(rr - 0.5f) / 0.08f) * 0.5f;
                            Color g = Color.Lerp(new Color(0.30f, 0.52f, 0.20f), new Color(0.18f, 0.36f, 0.12f), rr);
                            g = Color.Lerp(g, new Color(0.72f, 0.80f, 0.62f), band);
                            col = new Color32((byte)(g.r * 255f), (byte)(g.g * 255f), (byte)(g.b * 255f), 255);
                        }
                    cp[y * 128 + x] = col;
                }
            tex.SetPixels32(cp);
            // Apply(true) builds the mipmaps requested when the texture was made.
            tex.Apply(true);
            string how;
            Material mat = TowerWalk.TrailMat(Shader.Find("Standard") ?? _sh, tex, out how);
            mat.name = "martello tower dalkey clover";
            mat.color = Color.white;
            // A cutoff of 0.5 keeps the opaque leaflets and cuts away the transparent background,
            // where the shader has it.
            if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0.5f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.1f);

            Transform holder = new GameObject("clover (Martello Tower)").transform;
            holder.SetParent(root, false);
            int pieces = 0;
            foreach (KeyValuePair<long, List<Vector3>> ch in chunks)
            {
                List<Vector3> v = ch.Value;
                var uv = new List<Vector2>();
                var nrm = new List<Vector3>();
                var tris = new List<int>();
                for (int q = 0; q < v.Count; q += 4)
                {
                    uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(1f, 0f));
                    for (int k = 0; k < 4; k++) nrm.Add(Vector3.up);
                    // Two triangles per clump from its four corners: (q, q+1, q+2) and (q, q+2,
                    // q+3).
                    tris.Add(q); tris.Add(q + 1); tris.Add(q + 2); tris.Add(q); tris.Add(q + 2); tris.Add(q + 3);
                }
                var m = new Mesh { name = "dalkey clover " + pieces };
                // 16-bit indices reach only 65535 vertices. Above 65000, for example 20,000 clumps
                // making 80,000 vertices, 32-bit indices are used.
                if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(v); m.SetNormals(nrm); m.SetUVs(0, uv); m.SetTriangles(tris, 0);
                m.RecalculateBounds();
                var go = new GameObject("clover " + pieces);
                go.transform.SetParent(holder, false);
                // On the terrain's layer, so it is drawn and culled with the ground.
                go.layer = tT.gameObject.layer;
                go.AddComponent<MeshFilter>().sharedMesh = m;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                // Too low to throw a shadow worth its cost.
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pieces++;
            }
            return patches + " patch(es) of clover in the lushest grass (" + clumps + " clump(s) in " + pieces + " piece(s); " + how + ")";
        }
    }
}
