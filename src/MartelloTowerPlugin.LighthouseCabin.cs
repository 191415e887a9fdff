/*
 * Builds the stone cabin that leans against the round lighthouse tower, the indoor trigger zones,
 * and the lantern at the tower's top, by filling LhMesh builders and creating Unity objects under
 * a frame transform. LhCabin puts walls with openings, windows, floor, partitions, shelving,
 * fireplace, roof and the front steps into the meshes an LhSet carries, and returns a one-line
 * description. LhLantern builds either a fire brazier or a lamp with beams plus a point light. It
 * then copies a halo light and a far glow from the game's loaded scene objects through
 * LhHaloLight, LhGlow, GameHalo and FarGlowCopy, records them in an LhLit, adds it to _lhLit and
 * runs LhTick once. The materials and the cabin's trigger mesh made here go into _lhOwnMats and
 * _lhOwnMeshes.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        // the fire's light's reach and the far glows' holder's name
        const float LhReach = 40f;
        /// <summary>
        /// LhFarHolder uses this name both to find an existing holder and to name a new one, so
        /// every glow that asks shares one holder.
        /// </summary>
        const string LhFarName = "Dalkey lighthouse far glows (Martello Tower)";

        /// <summary>
        /// Builds the cabin at floor height dy against the tower's floor and returns a description
        /// of it; x runs across the cabin, z outward from the tower, y up. gf(x, z) gives the
        /// ground height and is sampled for the chimney's foot and the front steps. The walls reach
        /// 0.6 below groundLo. yP goes to the plinth and door stones and pass1 to the lining.
        /// </summary>
        private string LhCabin(LhSet k, float dy, float groundLo, System.Func<float, float, float> gf,
                               float yP, float pass1)
        {
            Transform frame = k.frame; int layer = k.layer; LhMesh stone = k.stone, boards = k.boards,
                                                                    boardsV = k.boardsV, tiles = k.tiles, soot = k.soot;
            // the walls run from below the ground up to the eaves
            float wallF = groundLo - 0.6f, eaves = dy + 3.2f;
            // wx and hx are the outer and inner half-widths, so each side wall is wx - hx thick;
            // frontIn and frontZ are the front wall's inner and outer faces, and the side walls
            // start at z = sideD against the tower.
            float wx = LhK.CXO, hx = LhK.CXI, frontIn = LhK.CZNI, frontZ = LhK.CZN, sideD = 2.9f;
            float sillY = dy + 1f, headY = dy + 2.2f;
            float fireZ = 7.975f - 0.05f;                     // the fireplace's line along the right wall
            float hearthY = dy + 0.03f;

            // Each Vector4 is one opening: its span along the wall, then its bottom and top. The
            // left wall's one opening spans 8.95 to 10.15, 1.2 wide and centred on z 9.55 where
            // the left window is placed below.
            LhWall2(k.ext, k.plaster, k.ext, true, -wx, -hx, sideD, frontZ, wallF, eaves,
                    new List<Vector4> { new Vector4(8.35f + 0.6f, 9.55f + 0.6f, sillY, headY) }, false);
            // The third opening is the fireplace's, 1.1 wide around fireZ (7.925) and 1.2 high
            // from just under the hearth.
            LhWall2(k.ext, k.plaster, k.ext, true, hx, wx, sideD, frontZ, wallF, eaves,
                    new List<Vector4> { new Vector4(4.38f + 0.6f, 5.58f + 0.6f, sillY, headY),
                                        new Vector4(8.98f + 0.6f, 10.18f + 0.6f, sillY, headY),
                                        new Vector4(fireZ - 0.55f, fireZ + 0.55f, hearthY - 0.05f, hearthY + 1.15f) }, true);
            // The front wall runs across x. Its first opening is the main door, 1.2 wide and 2.3
            // high, with 0.02 spare above and below. The other two are the front windows, each 1.2
            // wide and centred on x = -2 and x = 2.
            LhWall2(k.ext, k.plaster, k.ext, false, frontIn, frontZ, -hx, hx, wallF, eaves,
                    new List<Vector4> { new Vector4(-0.6f, 0.6f, dy - 0.02f, dy + 2.3f + 0.02f),
                                        new Vector4(-2.4f - 0.2f, -1.6f + 0.2f, sillY, headY),
                                        new Vector4(1.4f, 2.4f + 0.2f, sillY, headY) }, true);

            // the front gable: rendered outside, plaster inside
            Vector3 gIn0 = new Vector3(-wx, eaves, frontIn), gIn1 = new Vector3(wx, eaves, frontIn), gInTop = new Vector3(0f, dy + 5.6f, frontIn);
            Vector3 gOut0 = new Vector3(-wx, eaves, frontZ), gOut1 = new Vector3(wx, eaves, frontZ), gOutTop = new Vector3(0f, dy + 5.6f, frontZ);
            // The outer triangle faces +z, away from the tower, and the inner one faces -z into
            // the room; both rise from the eaves to the ridge at dy + 5.6.
            k.ext.Flat(Vector3.forward, new[] { gOut0, gOut1, gOutTop });
            k.plaster.Flat(Vector3.back, new[] { gIn0, gIn1, gInTop });

            LhCabinPlinth(k, wallF, yP);
            LhMainDoorStones(k, dy, yP);

            // The side walls' thickness, used as the side windows' depth; the front windows use
            // frontZ - frontIn instead.
            float inHalf = wx - hx;

            // five windows: one in the left wall, two in the right, two in the front
            LhCottageWindow(k, 0, new Vector3(-wx, sillY, 9.55f), Vector3.forward, Vector3.left, inHalf,
                            1.2f, 1.2f);
            LhCottageWindow(k, 1, new Vector3(wx, sillY, 5.58f), Vector3.forward, Vector3.right, inHalf,
                            1.2f, 1.2f);
            LhCottageWindow(k, 2, new Vector3(wx, sillY, 10.18f), Vector3.forward, Vector3.right, inHalf,
                            1.2f, 1.2f);
            LhCottageWindow(k, 3, new Vector3(-2f, sillY, frontZ), Vector3.right, Vector3.forward, frontZ - frontIn, 1.2f, 1.2f);
            LhCottageWindow(k, 4, new Vector3(2f, sillY, frontZ), Vector3.right, Vector3.forward, frontZ - frontIn, 1.2f, 1.2f);

            // where a line along the cabin meets the tower's round face
            System.Func<float, float, float> toB = (x, rr) => Mathf.Abs(x) < rr ? Mathf.Sqrt(rr * rr - x * x) - 0.02f : sideD;
            // floor boards
            for (int ib = 0; ib < 34; ib++)
            {
                // toB(x, r) gives the z where a line at x meets the circle of radius r around the
                // tower's axis, 0.02 short of it, or sideD when |x| >= r. For example, toB(3, 4.9)
                // = sqrt(24.01 - 9) - 0.02 ≈ 3.854. The circle lies farther out for smaller |x|,
                // so taking the larger of the board's two edges keeps the whole board outside it.
                // Boards overlapping |x| < 0.799 start at z 5.05 instead, at the tower's doorway.
                // The 34 boards are each 0.2 wide, starting at -hx.
                float x1 = -hx + ib * 0.2f, x2 = x1 + 0.2f;
                // the boards in front of the tower's door run to the doorway
                float fz = x2 > -0.799f && x1 < 0.799f ? 5.05f : Mathf.Max(toB(x1, 4.9f), toB(x2, 4.9f));
                boards.Flat(Vector3.up, new[] { new Vector3(x1, dy, fz), new Vector3(x2, dy, fz), new Vector3(x2, dy, frontIn), new Vector3(x1, dy, frontIn) });
            }
            // Fills the bottom of the main door's opening through the front wall, from just inside
            // frontIn out to frontZ, with its top at floor level.
            boards.Box(new Vector3(-0.6f, dy - LhBeamClear, frontIn - 0.01f), new Vector3(LhGlowDeg, dy, frontZ));
            // the inner partitions with their two doors
            LhWall(k.green, true, -0.8f - 0.15f, -0.8f, 9.77f - 4.96f, frontIn, dy, eaves, new List<Vector4> { new Vector4(9.82f - 4.96f, 10.75f - 4.96f, dy, dy + LhInDH - LhInFW + 0.02f), new Vector4(14.01f - 4.96f, 14.91f - 4.96f, dy, dy + LhInDH - LhInFW + 0.02f) });
            // A cross wall at z 6.6 to 6.75 runs from the left wall to the partition with no
            // openings. It closes the pantry, which lies at x < -0.95 between the tower and this
            // wall.
            LhWall(k.green, false, 6.6f, 6.75f, -hx, -0.8f - 0.15f, dy, eaves, new List<Vector4>());
            // Both door spans lie inside the partition's two openings, 4.86 to 5.79 and 9.05 to
            // 9.95 after the shift.
            LhInnerDoor(k, "pantry", 4.81f, 5.85f, dy, Vector3.left);
            LhInnerDoor(k, "dorm", 9f, 10f, dy, Vector3.left);

            // pantry shelving
            int nb = 0;
            // Five shelf levels 0.45 apart, from 0.1 to 1.9 above the floor. Each level adds a
            // board along the cross wall (z 6.2 to 6.6, out to x -0.97) and a 0.4 deep return
            // along the left wall from z 5.3 to 6.2. Together they make an L.
            foreach (float bz in new[] { 0.1f, 0.55f, 1f, 1.45f, 1.9f })
            {
                float boardY = dy + bz;
                float xIn = -0.97f, shelfZ = 6.2f;
                boards.Board(new[] { new Vector3(-hx, boardY, shelfZ), new Vector3(xIn, boardY, shelfZ), new Vector3(xIn, boardY, 6.6f),
                             new Vector3(-hx, boardY, 6.6f) }, Vector3.up, 0.03f, Vector3.right, nb, LhBeamClear * nb);
                nb++;
                boards.Board(new[] { new Vector3(-hx, boardY, 5.3f), new Vector3(-hx + 0.4f, boardY, 5.3f),
                             new Vector3(-hx + 0.4f, boardY, shelfZ), new Vector3(-hx, boardY, shelfZ) },
                             Vector3.up, 0.03f, Vector3.forward, nb, 0.17f * nb);
                nb++;
            }
            // the shelving's uprights and end board
            foreach (Vector3 post in new[] { new Vector3(-0.97f - 0.02f, 0f, 6.4f), new Vector3(-2.15f, 0f, 6.4f) })
            {
                // Offsetting by 0.02 puts the first upright's face at x -0.97, the shelves' inner
                // edge; each upright is 0.4 wide around z 6.4 and 1.93 tall.
                float off = post.x + 0.02f;
                boards.Board(new[] { new Vector3(off, dy, post.z - 0.2f), new Vector3(off, dy, post.z + 0.2f),
                             new Vector3(off, dy + 1.93f, post.z + 0.2f), new Vector3(off, dy + 1.93f, post.z - 0.2f) },
                             Vector3.right, 0.04f, Vector3.up, nb, 0.4f);
                nb++;
            }
            // The end board stands at z 5.28, just short of where the side shelves start at 5.3,
            // facing away from the cross wall.
            boards.Board(new[] { new Vector3(-hx, dy, 5.28f), new Vector3(-hx + 0.4f, dy, 5.28f),
                         new Vector3(-hx + 0.4f, dy + 1.93f, 5.28f), new Vector3(-hx, dy + 1.93f, 5.28f) },
                         Vector3.back, 0.04f, Vector3.up, nb, 0.6f);

            // the fireplace, its hearth and its chimney on the right wall
            float fpX0 = LhK.FPX, fpX1 = 3.8000002f;
            // The chimney goes 0.3 below the lowest of the wall's foot and the ground at both ends
            // of the hearth's z span (7.15 and 8.7). The ground is sampled at the wall's outer
            // face and at LhChimBreastX, so the chimney's foot lies under the ground at all four
            // points.
            float chimFoot = Mathf.Min(wallF, Mathf.Min(Mathf.Min(gf(wx, 7.15f), gf(wx, 8.7f)),
                                                        Mathf.Min(gf(LhChimBreastX, 7.15f), gf(LhChimBreastX, 8.7f)))) - 0.3f;
            LhChimney(k, dy, fireZ, chimFoot);
            LhBrickFireplace(k, fpX0, fpX1, hx, dy, eaves, hearthY, fireZ);
            // The hearth spans z 7.15 to 8.7, whose middle is fireZ (7.925), and rises from dy -
            // 0.2 to hearthY.
            LhHearth(k, fpX0 - 0.6f, fpX1, 7.15f, 8.7f, dy - 0.2f, hearthY);

            // the roof: tiles on both slopes from the tower's face out over the front, boarded edges
            float slope = (5.6f - 3.2f) / wx, overhang = 0.35f, roofZ = frontZ + overhang;
            foreach (float side in new[] { -1f, 1f })
            {
                // Each side is split into 14 strips from the ridge (x = 0) out to wx + overhang. A
                // strip's back edge follows the tower's curve, using the circle of radius
                // LhROut(y) at each end's height, but never nearer than z 2.6. Its front edge is
                // at roofZ.
                for (int seg = 0; seg < 14; seg++)
                {
                    float x1 = side * (wx + overhang) * seg / 14f;
                    float x2 = side * (wx + overhang) * (seg + 1) / 14f;
                    float y1 = dy + 5.6f - Mathf.Abs(x1) * slope;
                    float y2 = dy + 5.6f - Mathf.Abs(x2) * slope;
                    float z1 = Mathf.Max(toB(x1, LhROut(y1)), 2.6f);
                    float z2 = Mathf.Max(toB(x2, LhROut(y2)), 2.6f);
                    // (side * slope, 1, 0) is perpendicular to the slope's direction (side,
                    // -slope), so the normal points up and outward on each side.
                    Vector3 n = new Vector3(side * slope, 1f, 0f).normalized;
                    // v is the distance along the slope from the ridge, |x| times the slope's
                    // length per unit x; both UV coordinates are divided by 1.5, so the tile
                    // texture repeats every 1.5 m in z and down the slope.
                    float v1 = Mathf.Abs(x1) * Mathf.Sqrt(1f + slope * slope);
                    float v2 = Mathf.Abs(x2) * Mathf.Sqrt(1f + slope * slope);
                    Vector3[] quad = { new Vector3(x1, y1, z1), new Vector3(x2, y2, z2), new Vector3(x2, y2, roofZ), new Vector3(x1, y1, roofZ) };
                    tiles.Poly(quad, new[] { n, n, n, n },
                               new[] { new Vector2(z1, v1) / 1.5f, new Vector2(z2, v2) / 1.5f, new Vector2(roofZ, v2) / 1.5f, new Vector2(roofZ, v1) / 1.5f }, n);
                    // A 0.15 deep board hangs under each strip's front edge, making the fascia
                    // over the gable.
                    Vector3 drop = Vector3.down * 0.15f;
                    boardsV.Flat(Vector3.forward, new[] { quad[3], quad[2], quad[2] + drop, quad[3] + drop });
                }
                // The side fascia runs along the outer edge of the overhang, from the tower's face
                // (at the eaves' radius, at least 2.6) to roofZ, facing outward in ±x.
                Vector3 eaveIn = new Vector3(side * (wx + overhang), dy + 5.6f - (wx + overhang) * slope,
                                             Mathf.Max(toB(side * (wx + overhang), LhROut(eaves)), 2.6f));
                Vector3 eaveOut = new Vector3(eaveIn.x, eaveIn.y, roofZ);
                boardsV.Flat(new Vector3(side, 0f, 0f), new[] { eaveIn, eaveOut, eaveOut + Vector3.down * 0.15f, eaveIn + Vector3.down * 0.15f });
            }
            // the ridge timber
            k.darkV.Timber(new Vector3(0f, dy + 5.6f + 0.04f, Mathf.Max(LhROut(dy + 5.6f) - 0.05f, 2.6f)), new Vector3(0f, dy + 5.6f + 0.04f, roofZ),
                           Vector3.up * 0.06f, Vector3.right * 0.12f, 0.25f);
            // The ceiling gets the same toB, so its edge can follow the tower's curve like the
            // floor and roof.
            LhCabinCeiling(k, dy, toB);
            LhCabinLining(k, dy, pass1);

            // Kept as the description when the ground at the door is too close to the floor for
            // steps.
            string baseLine = "the main door at ground level";
            {
                // stone under the main door, then steps down the slope to the ground if it falls away
                LhMesh legStone = k.stone;
                float legFoot = 0f, legReach = 0f, legTop = dy;
                // The block under the door reaches 0.5 below the lower of the floor and the ground
                // at z 13.3. It runs from the front wall to z 13.9, where the steps begin.
                float legG0 = Mathf.Min(gf(0f, 13.3f), dy) - 0.5f;
                legStone.Box(new Vector3(-1f, legG0, frontZ), new Vector3(1f, legTop, 13.9f));
                // walk out until a slope of the steps' pitch meets the ground
                for (float legIn = LhBeamClear; legIn < 14f; legIn += 0.05f)
                {
                    // The steps' line falls LhGlowDeg per metre from the door's level. The walk
                    // stops at the first reach where that line is no more than 0.08 above the
                    // highest ground across the step width (x -1, 0 and 1). If it never gets that
                    // close, the reach ends at the last value below 14.
                    float legFloor = dy - legIn * LhGlowDeg;
                    float legCur = Mathf.Max(gf(0f, 13.9f + legIn), gf(-1f, 13.9f + legIn), gf(1f, 13.9f + legIn));
                    legReach = legIn;
                    if (legFloor - legCur <= 0.08f) break;
                }
                legFoot = dy - legReach * LhGlowDeg;
                // Steps are built only for a drop of more than 0.25 from the floor to the steps'
                // foot.
                if (legTop - legFoot > 0.25f)
                {
                    // About 0.18 per step, at least two: a 1.0 drop gives round(5.56) = 6 steps of
                    // 0.167 each, a 0.3 drop gives 2 of 0.15. The run legReach is shared out
                    // equally as treads.
                    int legN = Mathf.Max(2, Mathf.RoundToInt((legTop - legFoot) / 0.18f));
                    float legRise = (legTop - legFoot) / legN, legTread = legReach / legN;
                    for (int k2 = 0; k2 < legN; k2++)
                    {
                        float z1 = 13.9f + k2 * legTread, z2 = z1 + legTread;
                        float lo = legTop - (k2 + 1) * legRise;
                        // Each step block reaches 0.5 below the lower of its top and the ground at
                        // its outer edge's two sides, so no gap opens under it on a falling slope.
                        float bot = Mathf.Min(lo, Mathf.Min(gf(-1f, z2), gf(1f, z2))) - 0.5f;
                        legStone.Box(new Vector3(-0.95f, bot, z1), new Vector3(0.95f, lo, z2));
                    }
                    // One sloped ramp spans the whole flight, from the foot at z 13.9 + legReach
                    // up to the door's level at z 13.9, 1.85 wide.
                    LhRamp(frame, "main door steps walk", new Vector3(0f, legFoot + 0.01f, 13.9f + legReach), new Vector3(0f, legTop, 13.9f),
                           Vector3.right, 1.85f, LhBeamClear, layer);
                    baseLine = legN + " stone steps down from the main door (" + (legTop - legFoot).ToString("F1") + " m)";
                }
                // The length is measured as frontZ - 3.1, and a "+" is added for a non-negative dy
                // so the sign always shows.
                return "the cabin (" + (wx * 2f).ToString("F1") + " x " + (frontZ - 3.1f).ToString("F1") + " m, its floor " +
                       (dy >= 0f ? "+" : "") + dy.ToString("F2") + " m against the tower's, its walls down " + (dy - wallF).ToString("F1") +
                       " m to the ground; rendered masonry, plaster inside, open to its boarded roof; " + k.stones + " dressed stones on the lighthouse)" +
                       "; " + baseLine;
            }
        }

        // A cast-iron fire grate: seven bars laid across two cross bars, on four short legs

        private void LhGrate(Transform fp, int layer)
        {
            LhMesh g = new LhMesh();
            // The bound 0.301 instead of 0.3 keeps the last bar despite float rounding as 0.1 is
            // added, giving seven bars at -0.3 to 0.3. Each is 2 * TcLip thick and sits at 0.12 to
            // 0.15, on the cross bars below.
            for (float x = -0.3f; x <= 0.301f; x += 0.1f)
                g.Box(new Vector3(x - TcLip, 0.12f, -0.2f), new Vector3(x + TcLip, 0.15f, 0.2f));
            foreach (float z in new[] { -0.19f, 0.19f })
                g.Box(new Vector3(-0.33f, 0.1f, z - 0.015f), new Vector3(0.33f, 0.13f, z + 0.015f));
            foreach (float x in new[] { -0.31f, 0.31f })
                foreach (float z in new[] { -0.19f, 0.19f })
                    g.Box(new Vector3(x - 0.015f, 0f, z - 0.015f), new Vector3(x + 0.015f, 0.12f, z + 0.015f));
            LhObj(fp, "iron grate", g, _lhIron, layer, true);
        }

        // The indoor zones: the tower's room, the lamp room and the cabin

        private void LhIndoors(Transform frame, float dy)
        {
            // the tower's room, from the floor up to the lamp room
            LhZone(frame, "indoors (tower)", 20, LhRIn(0f) - 0.05f, 0.05f, LhRIn(16.5f) - 0.05f, 19.7f - 0.05f);
            // the lamp room
            float dMid2 = LhK.LAN * Mathf.Cos(Mathf.PI / 8f) - 0.09f;
            // LhK.LAN is scaled by cos(π/8) ≈ 0.924 and brought in by 0.09; the zone starts just
            // above the tower room's zone, which ends at 19.65.
            LhZone(frame, "indoors (lamp room)", 16, dMid2, 19.75f, dMid2, 19.75f + 2.8f);
            // the cabin: a trigger prism of its cross-section, from the tower to the front wall
            var cab = new GameObject("indoors (cabin)");
            cab.transform.SetParent(frame, false);
            cab.layer = 2;   // Ignore Raycast
            // The prism is brought 0.05 in from the inner walls and floor and 0.2 down from the
            // ridge. It runs from z 3 to just inside the front wall.
            float h = LhK.CXI - 0.05f, hb = dy + 0.05f, eaves = dy + 3.2f, up = dy + 5.6f - 0.2f, z0 = 3f, zm = LhK.CZNI - 0.025f;
            // The cross-section is a pentagon: the floor's two corners, up to the eaves on the
            // right, the ridge, and back down to the eaves on the left.
            Vector2[] pr = { new Vector2(-h, hb), new Vector2(h, hb), new Vector2(h, eaves), new Vector2(0f, up), new Vector2(-h, eaves) };
            var pv = new List<Vector3>();
            var ptri = new List<int>();
            foreach (var q in pr) pv.Add(new Vector3(q.x, q.y, z0));
            foreach (var q in pr) pv.Add(new Vector3(q.x, q.y, zm));
            // Vertices 0 to 4 are the pentagon at z0 and 5 to 9 the same at zm; each of the five
            // edges becomes two triangles joining the two copies.
            for (int j = 0; j < 5; j++) { int j1 = (j + 1) % 5; ptri.AddRange(new[] { j, j1, 5 + j, j1, 5 + j1, 5 + j }); }
            // Both ends are closed as fans from the first corner, (0,2,1), (0,3,2) and (0,4,3) at
            // z0, with the opposite winding at zm.
            for (int j = 1; j < 4; j++) { ptri.AddRange(new[] { 0, j + 1, j }); ptri.AddRange(new[] { 5, 5 + j, 5 + j + 1 }); }
            var pm = new Mesh { name = "tamarack lighthouse indoors (cabin)" };
            pm.SetVertices(pv);
            pm.SetTriangles(ptri, 0);
            pm.RecalculateBounds();
            _lhOwnMeshes.Add(pm);
            var pcol = cab.AddComponent<MeshCollider>();
            pcol.sharedMesh = pm;
            // Unity only lets a MeshCollider be a trigger when it is convex, and the pentagonal
            // prism is convex.
            pcol.convex = true;
            pcol.isTrigger = true;
            cab.AddComponent<TowerIndoors>();
        }

        // the lantern at the tower's top: an open stone brazier with coals and a flame, or a white
        // lamp with its turning beams; a point light, the game's halo light and a copy of the game's
        // far lighthouse glow
        private string LhLantern(Transform frame, int layer)
        {
            var L = new LhLit();
            // The configured kind picks the fire; any other value builds the lamp.
            L.fire = _lhKind.Value == LhKind.Fire;
            // Shader.Find returns null when the Standard shader isn't available, and _sh is used
            // then.
            var shader = Shader.Find("Standard") ?? _sh;
            float deckY = LhNearReach;
            var parts = new List<string>();
            var lant = new GameObject("lantern");
            lant.transform.SetParent(frame, false);
            if (L.fire)
            {
                var bb = new LhMesh();
                bb.Cyl(new Vector3(0f, deckY, 0f), new Vector3(0f, deckY + 0.75f, 0f), CabR, 8);
                bb.Cyl(new Vector3(0f, deckY + 0.75f, 0f), new Vector3(0f, deckY + 1.05f, 0f), TcZ, 12);
                LhObj(lant.transform, "brazier", bb, _lhCliff, layer, true);
                // Enabling _EMISSION turns on the Standard shader's emission path, which starts
                // dark because its emission colour defaults to black.
                L.lampMat = new Material(shader) { name = "tamarack lighthouse coals", color = new Color(0.9f, LhStrength, 0.15f) };
                L.lampMat.EnableKeyword("_EMISSION");
                _lhOwnMats.Add(L.lampMat);
                var lit = new LhMesh();
                lit.Cyl(new Vector3(0f, deckY + 1.05f, 0f), new Vector3(0f, deckY + 1.12f, 0f), LhBeamClear, 10);
                LhObj(lant.transform, "coals", lit, L.lampMat, layer, false);
                L.coalFire = LhMakeFire(lant.transform, new Vector3(0f, deckY + 1.1f, 0f));
                L.flame = LhOasisFlame(lant.transform, new Vector3(0f, deckY + 1.45f, 0f), 0.36f);
                parts.Add("a stone brazier with the Oasis lighthouse's flame");
            }
            else
            {
                var st = new LhMesh();
                st.Cyl(new Vector3(0f, deckY, 0f), new Vector3(0f, deckY + 1.35f, 0f), 0.09f, 10);
                st.Cyl(new Vector3(0f, deckY, 0f), new Vector3(0f, deckY + 0.06f, 0f), 0.26f, 12);
                LhObj(lant.transform, "lamp stand", st, _lhIron, layer, true);
                L.lampMat = new Material(shader) { name = "tamarack lighthouse lamp", color = new Color(1.0f, 0.98f, 0.94f) };
                L.lampMat.EnableKeyword("_EMISSION");
                _lhOwnMats.Add(L.lampMat);
                var bg = new LhMesh();
                bg.Cyl(new Vector3(0f, deckY + 1.55f, 0f), new Vector3(0f, deckY + 2.35f, 0f), 0.28f, 10);   // glass
                bg.Cyl(new Vector3(0f, deckY + 1.35f, 0f), new Vector3(0f, deckY + 1.55f, 0f), 0.12f, 8);   // ring under it
                LhObj(lant.transform, "lamp", bg, L.lampMat, layer, false);
                LhBeams(lant.transform, new Vector3(0f, deckY + 1.95f, 0f), L);
                // The text depends on what LhBeams set: beamPivot for the turning beams and spots
                // for the spot lights.
                parts.Add("a white lamp" + (L.beamPivot != null
                    ? " with its two beams turning round once in " + 10f.ToString("F2") + " s" +
                      (L.spots != null ? " and a spot light along each (" + LhSpotReach.ToString("F0") + " m)" : "") : ""));
            }
            var llObj = new GameObject("lighthouse light");
            llObj.transform.SetParent(lant.transform, false);
            llObj.transform.localPosition = new Vector3(0f, deckY + (L.fire ? 1.6f : 2f), 0f);
            L.lampLight = llObj.AddComponent<Light>();
            L.lampLight.type = LightType.Point;
            L.lampLight.color = L.fire ? new Color(1.0f, 0.71f, LhStrength) : new Color(0.93f, 0.96f, 1.0f);
            L.lampLight.range = LhReach;
            L.lampLight.intensity = 0f;
            // soft shadows for the fire's light
            L.lampLight.shadows = LightShadows.Soft;
            L.lampLight.shadowStrength = 1f;
            L.lampLight.shadowBias = 0.05f;
            L.lampLight.shadowNormalBias = 0.4f;
            // ForcePixel renders this light per pixel, so its soft shadows are not lost to
            // per-vertex lighting.
            L.lampLight.renderMode = LightRenderMode.ForcePixel;
            // The lamp replaces the range and shadow settings above; only the fire keeps LhReach
            // and soft shadows.
            if (!L.fire)
            {
                L.lampLight.range = LhNearReach;   // the lamp's own light only lights the top of the tower
                L.lampLight.shadows = LightShadows.None;
            }

            // the game's own halo light and far glow
            L.haloLight = LhHaloLight(lant.transform, new Vector3(0f, deckY + 2f, 0f),
                                      L.fire ? new Color(1.0f, 0.81f, 0.57f) : new Color(1f, 1f, 1f), L);
            parts.Add(L.haloLight != null ? "the game's halo light" : "no halo light (none of the game's found)");
            L.glow = LhGlow(lant.transform, new Vector3(0f, deckY + 1.9f, 0f), L);
            parts.Add(L.glow != null ? "a copy of the game's far lighthouse glow" +
                                       (L.flash != null ? " and the beam's flash" : "") : "no far glow (none of the game's found)");
            // _lhLit holds every lantern built; LhTick is run once here at the end, after all
            // parts exist.
            _lhLit.Add(L);
            LhTick(L, 1f);
            return "the lantern: " + string.Join(", ", parts.ToArray()) + ", lit from dusk to dawn";
        }

        /// <summary>
        /// Walks up the parents and prepends each name, so a transform "halo" under "start deco"
        /// under a root "Scene" gives "/Scene/start deco/halo"; at most 30 levels are read.
        /// </summary>
        private static string LhPathOf(Transform t)
        {
            var sb = new System.Text.StringBuilder();
            for (int n = 0; t != null && n < 30; t = t.parent, n++) sb.Insert(0, "/" + t.name);
            return sb.ToString();
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns objects not in a loaded scene, so only halos in a
        /// valid scene that carry a Light are considered. The first whose path mentions either name
        /// is copied, and null is returned when none does.
        /// </summary>
        private Light LhHaloLight(Transform parent, Vector3 at, Color col, LhLit L)
        {
            LightHalo src = null;
            foreach (LightHalo lh in Resources.FindObjectsOfTypeAll<LightHalo>())
            {
                if (lh == null || !lh.gameObject.scene.IsValid() || lh.GetComponent<Light>() == null) continue;
                string path = LhPathOf(lh.transform);
                if (path.Contains("scenery backup") || path.Contains("start deco")) { src = lh; break; }
            }
            if (src == null) return null;
            var go = Object.Instantiate(src.gameObject, parent);
            go.name = "lighthouse halo light";
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            var lhl = go.GetComponent<LightHalo>();
            if (lhl != null)
            {
                // no longer copies another light's color; without the game's halo manager the component goes
                lhl.copyColorLight = null;
                // DestroyImmediate removes the component at once, before the copy is set active
                // below.
                if (LightHaloManager.instance == null) { Object.DestroyImmediate(lhl); lhl = null; }
            }
            var lt = go.GetComponent<Light>();
            // its own color, no shadows of its own
            lt.color = col;
            lt.shadows = LightShadows.None;
            lt.enabled = true;
            if (lhl == null) lt.range = 28f;   // a fixed range when the halo component is gone
            go.SetActive(true);
            // haloLh stays null when the halo component was removed, and the light then keeps the
            // fixed range.
            L.haloLh = lhl;
            return lt;
        }

        // a copy of the game's far lighthouse glow over the lantern, hidden until the lantern is lit;
        // for the lamp with beams also a copy as the beam's flash
        private Transform LhGlow(Transform parent, Vector3 at, LhLit L)
        {
            LighthouseHalo src = GameHalo();
            if (src == null) return null;
            var r = src.GetComponent<Renderer>();
            // GameHalo only returns halos with a renderer, so r is set; the fallback colour is
            // used when the material lacks an emission property.
            Color c = r.sharedMaterial != null && r.sharedMaterial.HasProperty("_EmissionColor")
                ? r.sharedMaterial.GetColor("_EmissionColor") : new Color(2.9f, 2.0f, 0.55f);
            var glow = FarGlowCopy(src, parent, "lighthouse far glow", out Material srcMat, out Vector3 sc, out float wDiam);
            glow.transform.localPosition = at;
            Transform holder = LhFarHolder(parent);
            // glowAnchor and glowAt record the lantern's transform and the local offset, even when
            // the glow is moved under the holder.
            L.glowAnchor = parent;
            // With worldPositionStays false the local position at is kept, now measured from the
            // holder rather than the lantern.
            if (holder != null) glow.transform.SetParent(holder, false);   // kept with the far lights
            L.glowMat = srcMat;
            if (srcMat != null) _lhOwnMats.Add(srcMat);
            L.glowR = glow.GetComponent<Renderer>();
            L.glowAt = at;
            L.glowScale = sc;
            L.glowDiam = wDiam;
            // The fire's glow is the game's colour 1.4 times brighter; the lamp's is a fixed cool
            // white above 1.
            L.glowCol = L.fire ? c * 1.4f : new Color(1.15f, 1.19f, 1.26f);
            if (L.glowR != null) L.glowR.enabled = false;
            // The flash is only made for the lamp when LhBeams set up beams.
            if (!L.fire && L.beamPivot != null)
            {
                var fl = FarGlowCopy(src, parent, "beacon flash", out Material flMat, out Vector3 flSc, out float flDiam);
                fl.transform.localPosition = at;
                var flR = fl.GetComponent<Renderer>();
                // A copy without both a renderer and its own material is destroyed, and no flash
                // is recorded.
                if (flR != null && flMat != null)
                {
                    L.flashMat = flMat;
                    _lhOwnMats.Add(flMat);
                    flR.enabled = false;
                    L.flash = fl.transform;
                    L.flashScale = flSc;
                    L.flashDiam = flDiam;
                    if (holder != null) fl.transform.SetParent(holder, false);
                }
                else Object.Destroy(fl);
            }
            return glow.transform;
        }

        // The holder of the lighthouse's far lights under the mooring's object, made on first use

        private Transform LhFarHolder(Transform near)
        {
            // IsChildOf is also true for the same transform. Null is returned unless near is _dk's
            // transform or lies below it. Otherwise the existing child named LhFarName is reused
            // or made once.
            if (_dk == null || near == null || !near.IsChildOf(_dk.transform)) return null;
            var exist = _dk.transform.Find(LhFarName);
            if (exist != null) return exist;
            var h = new GameObject(LhFarName);
            h.transform.SetParent(_dk.transform, false);
            return h.transform;
        }

        // The game's far lighthouse glow: one standing in a loaded scene with a renderer to copy
        // (FindObjectsOfTypeAll also returns prefabs), or null when none is in memory.
        internal static LighthouseHalo GameHalo()
        {
            foreach (LighthouseHalo h in Resources.FindObjectsOfTypeAll<LighthouseHalo>())
            {
                // The first match wins, in whatever order FindObjectsOfTypeAll returns them.
                if (h != null && h.gameObject.scene.IsValid() && h.GetComponent<Renderer>() != null) return h;
            }
            return null;
        }

        // A copy of the game's far glow under parent. The game's script comes off, so only
        // FarLightApply moves and lights it. The copy gets a material of its own for the caller to
        // own (null when it has no renderer or material); scale is its own size and diam its width
        // across at that size, square on.
        internal static GameObject FarGlowCopy(LighthouseHalo src, Transform parent, string name, out Material mat, out Vector3 scale, out float diam)
        {
            // The copy is instantiated under parent and keeps the source's local position and
            // scale until the caller changes them.
            var go = Object.Instantiate(src.gameObject, parent);
            go.name = name;
            go.transform.localRotation = Quaternion.identity;
            var lh = go.GetComponent<LighthouseHalo>();
            // DestroyImmediate, so the script is gone before it runs a frame on the copy.
            if (lh != null) Object.DestroyImmediate(lh);
            // Read after the game's script is gone, so it is the scale the copy was instantiated
            // with.
            scale = go.transform.localScale;
            mat = null;
            diam = 0f;
            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                Vector3 size = r.bounds.size;
                // The largest side of the renderer's world-space bounding box, taken before any
                // caller changes the scale.
                diam = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                if (r.sharedMaterial != null)
                {
                    // The copy's material is named after the source's with the copy's name in
                    // brackets, e.g. "... (beacon flash)". Assigning it as sharedMaterial means
                    // later changes don't reach the game's own glow.
                    mat = new Material(r.sharedMaterial) { name = r.sharedMaterial.name + " (" + name + ")" };
                    r.sharedMaterial = mat;
                }
            }
            return go;
        }
    }
}
