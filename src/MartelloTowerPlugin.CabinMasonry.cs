/*
 * Builds the cabin's masonry, plaster, timber and fireplace geometry by appending faces and boxes
 * to the meshes held in an LhSet (ext, ashlar, plaster, brick, soot, ceil, hearth and others).
 * Each method gets the heights it needs, such as the floor offset dy, and writes into these shared
 * meshes, so the order of calls only decides the order faces are appended. LhBrickFireplace builds
 * its arch from LhArchBrick, and LhChimney cuts its flue with LhHollow. The ceiling's slope
 * formula is repeated from LhCabinLining, so the plaster top and the board underside stay on the
 * same line. Fixed random seeds give the same board and brick layout on every build.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace TamarackIsland

{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        // The chimney stack's x: centred under the smoke at x 4.48 and inside the breast's face
        // at LhChimBreastX; its 0.6 width is chosen.
        const float LhChimStackX0 = 4.18f;
        const float LhChimStackX1 = 4.78f;

        /// <summary>
        /// Lays a half-ellipse of nine voussoirs around the main door head, then coursed jamb
        /// stones down the door sides to the walkway height yP. Nothing is placed below yP.
        /// </summary>
        private static void LhMainDoorStones(LhSet k, float dy, float yP)
        {
            // LhArchOf gives the springing height yC and the arch rise for the door height, and hw
            // is the door's half-width, so the ellipse has semi-axes hw across and rise up.
            float hw = LhGlowDeg, zOut = LhK.CZN, zIn = LhK.CZNI; LhArchOf(LhK.MD_H, out float yC, out float rise);
            LhSpandrel(k.ext, k.plaster, k.ext, new Vector3(0, dy, 0), Vector3.right, Vector3.forward, zIn, zOut, hw, yC, rise, 2.32f);
            Vector3 hC = new Vector3(0, dy + yC, zOut);
            for (int j = 0; j < 9; j++)
            {
                // Stone j spans angles πj/9 to π(j+1)/9. Only the middle stone, j == 4, reaches
                // LhBeamClear outward; the other eight reach 0.24.
                float a0 = Mathf.PI * j / 9f, a1 = Mathf.PI * (j + 1) / 9f, outer = j == 4 ? LhBeamClear : 0.24f;
                // P(t, add) is a point on an ellipse enlarged by add on both axes. The 0.002 inner
                // offset keeps the stones just off the opening's edge.
                Func<float, float, Vector3> P = (t, add) => hC + Vector3.right * ((hw + add) * Mathf.Cos(t)) + Vector3.up * ((rise + add) * Mathf.Sin(t));
                LhStone(k, new Vector3[] { P(a0, 0.002f), P(a1, 0.002f), P(a1, outer), P(a0, outer) }, Vector3.forward, LhBeamFog, TcT);
            }
            // Jambs from the walkway head up to the springing line, coursed from the height.
            float yH = yP, yS = dy + yC; if (yS - yH < 0.15f) return;
            // Courses are about 0.33 high, with at least one. For example, a 1.0 span gives
            // RoundToInt(3.03) = 3 courses of 0.333 each.
            int ns = Mathf.Max(1, Mathf.RoundToInt((yS - yH) / 0.33f)); float sH = (yS - yH) / ns;
            Vector3 dL = new Vector3(0, 0, zOut);
            for (int j = 0; j < ns; j++)
                foreach (float side in new float[] { -1f, 1f })
                {   // long and short blocks alternate per course and side
                    // On the right side, even courses are long (LhBeamClear) and odd courses short
                    // (0.18). The left side is the opposite, so every course pairs one long block
                    // with one short one.
                    float reach = (j + (side > 0 ? 0 : 1)) % 2 == 0 ? LhBeamClear : 0.18f;
                    LhFlatStone(k, dL, Vector3.right, Vector3.forward, side * (hw + 0.002f), side * (hw + 0.002f + reach), yH + j * sH, yH + (j + 1) * sH, LhBeamFog, TcT);
                }
        }
        /// <summary>
        /// Builds a mirrored plinth of ashlar boxes from yb to yP: one runs along each side wall,
        /// and one runs across the front from the door edge out to the corner.
        /// </summary>
        private static void LhCabinPlinth(LhSet k, float yb, float yP)
        {
            float wx = LhK.CXO, frontZ = LhK.CZN, doorHW = LhGlowDeg;
            foreach (float side in new[] { -1f, 1f })
            {
                // Side run: from z 2.9 forward to just short of the front face, with a thickness
                // from LhBeamFog inside the outer wall line to 0.04 proud of it.
                k.ashlar.Box(new Vector3(side * (wx - LhBeamFog), yb, 2.9f), new Vector3(side * (wx + 0.04f), yP, frontZ - LhBeamFog));
                // The front run starts 0.002 outside the door half-width, so the plinth never
                // crosses the opening. It overlaps the side run at the corner.
                k.ashlar.Box(new Vector3(side * (doorHW + 0.002f), yb, frontZ - LhBeamFog), new Vector3(side * (wx + 0.04f), yP, frontZ + 0.04f)); // fore (+Z) face
            }
        }
        /// <summary>
        /// Frames an interior doorway that runs along z at a fixed x, then hangs a leaf in it. If
        /// LhHang returns null, a plain leaf with the same size and arguments is built instead.
        /// </summary>
        private void LhInnerDoor(LhSet k, string name, float z0, float z1, float dy, Vector3 room)
        {
            // The frame sits between x −0.95 and −0.80. xd is the half-depth plus 0.02, so the
            // timbers stand slightly proud on both faces.
            float ix0 = -0.95f, ix1 = -0.80f, xc = (ix0 + ix1) / 2f, xd = (ix1 - ix0) / 2f + 0.02f;
            foreach (float zf in new float[] { z0 + 0.035f, z1 - 0.035f })
            {   // jambs
                k.greenF.Timber(new Vector3(xc, dy, zf), new Vector3(xc, dy + LhInDH - LhInFW, zf), Vector3.forward * LhInFW / 2f, Vector3.right * xd, 0.07714844f);
            }
            k.greenF.Timber(new Vector3(xc, dy + LhInDH - LhInFW / 2f, z0), new Vector3(xc, dy + LhInDH - LhInFW / 2f, z1),
                Vector3.up * LhInFW / 2f, Vector3.right * xd, 0.07714844f);   // header
            float hz0 = z0 + LhInFW + LhBeamFog, hz1 = z1 - LhInFW - LhBeamFog;
            // The hinge line is moved 0.015 from the frame centre toward the side room.x lies on,
            // so the leaf hangs on the room side.
            float leafH = 2.012f, jamb = room.x < 0 ? xc - 0.015f : xc + 0.015f;
            string gp = k.gp + "door." + name;
            Vector3 hg = new Vector3(jamb, dy + TcLip, hz0);
            // The leaf width is the clear span between the jambs, trimmed by LhBeamFog at each
            // end. Its height is 2.012 above the TcLip sill.
            var h = LhHang(k, "room", gp, "door", hg, Vector3.forward, room, hz1 - hz0, leafH, 95f, false, false);
            if (h == null) LhPlainLeaf(k, gp, "door", hg, Vector3.forward, room, hz1 - hz0, leafH, 95f, false);
        }
        /// <summary>
        /// Covers the cabin's curved back wall with plaster quads on a grid of x columns and y
        /// rows. Each point is pushed onto a circle whose radius LhROut gives per height, and the
        /// top edge follows the gable slope.
        /// </summary>
        private static void LhCabinLining(LhSet k, float dy, float pDoor1)
        {
            float hx = LhK.CXI, sd = 0.6315789f;
            // The top edge falls by sd per unit of |x| from dy + 5.45 at the centre.
            // LhCabinCeiling uses the same formula.
            System.Func<float, float> topY = x => dy + 5.6f - Mathf.Abs(x) * sd - 0.15f;
            System.Func<float, float, Vector3> lp = (x, y) =>
            {
                // z = √(r² − x²) puts the point on the wall circle at that height. Max(0) keeps x
                // beyond the radius from producing NaN.
                float rj = LhROut(y) + TcLip; return new Vector3(x, y, Mathf.Sqrt(Mathf.Max(0f, rj * rj - x * x)));
            };
            var xs = new List<float>();
            // This makes 69 evenly spaced columns. The added markers 0, −0.8 and CreekBank make
            // sure cell edges fall exactly on the floor changes below.
            for (int i = 0; i <= 68; i++) xs.Add(-hx + 2f * hx * i / 68f);
            xs.Add(0f); xs.Add(-0.8f); xs.Add(CreekBank);
            xs.Sort();
            var ys = new List<float> { dy, pDoor1 };
            for (float y = dy + 0.5f; y < dy + 5.6f; y += 0.5f) ys.Add(y);
            ys.Sort();
            for (int i = 0; i + 1 < xs.Count; i++)
            {
                float x0 = xs[i], x1 = xs[i + 1];
                if (x1 - x0 < 1e-4f) continue;                // coincident markers: zero-width cell, nothing to emit
                // Cells whose centre lies within CreekBank of x = 0 start at pDoor1, and cells
                // farther out start at dy.
                float xm = (x0 + x1) / 2f, d = Mathf.Abs(xm) < CreekBank ? pDoor1 : dy;
                float t0 = topY(x0), t1v = topY(x1);
                float top = Mathf.Max(t0, t1v);
                if (top - d < 1e-2f) continue;                // whole cell under the floor line
                var yl = new List<float> { d };
                foreach (float y in ys) if (y > d + 1e-4f && y < top - 1e-4f) yl.Add(y);
                yl.Add(top);
                for (int i2 = 0; i2 + 1 < yl.Count; i2++)
                {
                    float y0 = yl[i2], y1 = yl[i2 + 1];
                    // Each corner is clamped to topY at its own x, so the top row of cells slopes
                    // with the roof. A corner may land on its neighbour, which can collapse the
                    // cell.
                    Vector3 p00 = lp(x0, Mathf.Min(y0, t0)), p10 = lp(x1, Mathf.Min(y0, t1v)), p11 = lp(x1, Mathf.Min(y1, t1v)), p01 = lp(x0, Mathf.Min(y1, t0));
                    Vector3 du = p01 - p00;
                    // If both vertical edges have zero length, the cell is empty and is skipped.
                    // If only one has zero length, a triangle is emitted below.
                    if (du.sqrMagnitude < 1e-8f) { du = p11 - p10; if (du.sqrMagnitude < 1e-8f) continue; } // full axial collapse
                    // The normal is horizontal and points out from the vertical axis through the
                    // cell's middle.
                    Vector3 nrm = new Vector3(xm, 0f, (p00.z + p10.z) / 2f).normalized;
                    if ((p01 - p00).sqrMagnitude < 1e-8f) k.plaster.Flat(nrm, new Vector3[] { p00, p10, p11 });
                    else if ((p11 - p10).sqrMagnitude < 1e-8f) k.plaster.Flat(nrm, new Vector3[] { p00, p10, p01 });
                    else k.plaster.Flat(nrm, new Vector3[] { p00, p10, p11, p01 });
                }
            }
        }
        /// <summary>
        /// Lines both roof slopes with boards, running from the ridge out past the wall by an
        /// overhang and from the curved back wall to the front, then adds three tie beams and a
        /// ridge timber.
        /// </summary>
        private static void LhCabinCeiling(LhSet k, float dy, Func<float, float, float> zc)
        {
            // This slope, 2.4 / 3.8 ≈ 0.6316, matches sd in LhCabinLining. The yS formula below is
            // the lining's topY, so the two must change together.
            float wx = LhK.CXO, hx = LhK.CXI, sd = 2.3999999f / wx;
            float overhang = 0.35f, zEnd = LhK.CZN + overhang, run = wx + overhang, yBeam = dy + FortSideDrop;
            // The fixed seed makes the board texture choices the same on every build.
            var rr = new System.Random(4127);
            System.Func<float, float, float> zOf = (x, r) => Mathf.Sqrt(Mathf.Max(0f, r * r - x * x)) - 0.03f;
            foreach (float side in new float[] { -1f, 1f })
            {
                // The boards are about 0.2 wide along the slope. For example, a run of 4 at slope
                // 0.75 gives a slope length of 5 and 25 boards.
                float len = run * Mathf.Sqrt(1f + sd * sd);
                int n = Mathf.Max(1, Mathf.RoundToInt(len / 0.2f));
                int last = -1;
                // Normal of the slope's underside. It is negated so it points down into the room.
                Vector3 nS = -new Vector3(side * sd, 1f, 0f).normalized;
                for (int j = 0; j < n; j++)
                {
                    float x0 = side * run * j / n, x1 = side * run * (j + 1) / n;
                    float yS0 = dy + 5.6f - Mathf.Abs(x0) * sd - 0.15f, yS1 = dy + 5.6f - Mathf.Abs(x1) * sd - 0.15f;
                    float zS0 = zOf(x0, LhROut(yS0)), zS1 = zOf(x1, LhROut(yS1));
                    // Each board takes one of 16 atlas columns. If it repeats the previous board's
                    // column, it moves 5 columns, wrapping at 16.
                    int bb = rr.Next(16); if (bb == last) bb = (bb + 5) % 16; last = bb;
                    float xb = (float)rr.NextDouble() * LhChimBreastX;
                    // The u range leaves a 0.02 margin on each side of the column. v starts at a
                    // random offset xb and grows with the board's length, scaled by LhChimBreastX.
                    float u0 = (bb + 0.02f) / 16f, u1 = (bb + 0.98f) / 16f, v0 = (xb + zEnd - zS0) / LhChimBreastX, v1 = (xb + zEnd - zS1) / LhChimBreastX, va = xb / LhChimBreastX;
                    k.ceil.Poly(new Vector3[] { new Vector3(x0, yS0, zS0), new Vector3(x1, yS1, zS1), new Vector3(x1, yS1, zEnd), new Vector3(x0, yS0, zEnd) },
                        new Vector3[] { nS, nS, nS, nS },
                        new Vector2[] { new Vector2(u0, v0), new Vector2(u1, v1), new Vector2(u1, va), new Vector2(u0, va) }, nS);
                }
            }
            // fi increases per beam, so each of the three beams gets a different last argument: 0,
            // 0.17 and 0.34.
            int fi = 0;
            foreach (float zt in new float[] { 6.6749997f, 8.675f, 10.675f })
            {
                k.darkV.Timber(new Vector3(-hx - CreekFilm, yBeam - 0.1f, zt), new Vector3(hx + CreekFilm, yBeam - 0.1f, zt),
                    Vector3.up * 0.1f, Vector3.forward * 0.08f, 0.17f * fi++);
            }
            // The ridge timber runs along z at x = 0, from just in front of the curved wall out to
            // z 12.3.
            float yRidge = dy + 5.6f - CabP;
            k.darkV.Timber(new Vector3(0f, yRidge, LhROut(yRidge) - 0.01f), new Vector3(0f, yRidge, 12.3f), Vector3.up * 0.1f, Vector3.right * 0.09f, 0.55f);
        }
        /// <summary>
        /// Builds the fireplace breast face, its sides and top, the sooted mouth with a segmental
        /// arched head, two rings of arch bricks and a mortar band behind them. The mouth is 1.1
        /// wide and centred on fzm.
        /// </summary>
        private static void LhBrickFireplace(LhSet k, float fx0, float fxb, float xi, float dy, float yt, float fy, float fzm)
        {
            float z0 = fzm - 0.55f, z1 = fzm + 0.55f, zA = LhK.FPZ0, zB = LhK.FPZ1;
            float ySpring = fy + 0.95f, yCrown = fy + 1.15f, rise = yCrown - ySpring;
            // This is the radius of a circle through the crown and both springing points. With a
            // half-span of 0.55 and a rise of 0.2, R = (0.3025 + 0.04) / 0.4 = 0.85625, so cy0 =
            // fy + 0.29375 and arch(±0.55) = fy + 0.95, the springing height.
            float R = (0.3025f + rise * rise) / (2f * rise), cy0 = yCrown - R;
            Func<float, float> arch = z => cy0 + Mathf.Sqrt(Mathf.Max(0f, R * R - z * z));
            k.brick.Flat(Vector3.left, new Vector3[] { new Vector3(fx0, dy, zA), new Vector3(fx0, dy, z0), new Vector3(fx0, yt, z0), new Vector3(fx0, yt, zA) });
            k.brick.Flat(Vector3.left, new Vector3[] { new Vector3(fx0, dy, z1), new Vector3(fx0, dy, zB), new Vector3(fx0, yt, zB), new Vector3(fx0, yt, z1) });
            // The soffit is brick-soot for LhBeamClear behind the face and plain soot from there
            // back to fxb.
            float xSoot = fx0 + LhBeamClear;
            for (int s = 0; s < 16; s++)
            {   // face above the arched mouth, and its sooted soffit
                float t0 = -0.55f + 1.1f * s / 16f, t1 = -0.55f + 1.1f * (s + 1) / 16f;
                k.brick.Flat(Vector3.left, new Vector3[] { new Vector3(fx0, arch(t0), fzm + t0), new Vector3(fx0, arch(t1), fzm + t1), new Vector3(fx0, yt, fzm + t1), new Vector3(fx0, yt, fzm + t0) });
                k.brickSoot.Flat(Vector3.down, new Vector3[] { new Vector3(fx0, arch(t0), fzm + t0), new Vector3(xSoot, arch(t0), fzm + t0), new Vector3(xSoot, arch(t1), fzm + t1), new Vector3(fx0, arch(t1), fzm + t1) });
                k.soot.Flat(Vector3.down, new Vector3[] { new Vector3(xSoot, arch(t0), fzm + t0), new Vector3(fxb, arch(t0), fzm + t0), new Vector3(fxb, arch(t1), fzm + t1), new Vector3(xSoot, arch(t1), fzm + t1) });
            }
            k.brick.Flat(Vector3.back, new Vector3[] { new Vector3(fx0, dy, zA), new Vector3(xi, dy, zA), new Vector3(xi, yt, zA), new Vector3(fx0, yt, zA) });
            k.brick.Flat(Vector3.forward, new Vector3[] { new Vector3(fx0, dy, zB), new Vector3(xi, dy, zB), new Vector3(xi, yt, zB), new Vector3(fx0, yt, zB) });
            k.brick.Flat(Vector3.up, new Vector3[] { new Vector3(fx0, yt, zA), new Vector3(xi, yt, zA), new Vector3(xi, yt, zB), new Vector3(fx0, yt, zB) });
            // The mouth's cheeks are set 0.002 inside z0 and z1 so they do not overlap the face
            // edges. They rise from fy to the springing line.
            k.brickSoot.Flat(Vector3.forward, new Vector3[] { new Vector3(fx0, fy, z0 + 0.002f), new Vector3(fxb, fy, z0 + 0.002f), new Vector3(fxb, ySpring, z0 + 0.002f), new Vector3(fx0, ySpring, z0 + 0.002f) });
            k.brickSoot.Flat(Vector3.back, new Vector3[] { new Vector3(fx0, fy, z1 - 0.002f), new Vector3(fxb, fy, z1 - 0.002f), new Vector3(fxb, ySpring, z1 - 0.002f), new Vector3(fx0, ySpring, z1 - 0.002f) });
            k.brickSoot.Flat(Vector3.left, new Vector3[] { new Vector3(fxb - 0.01f, fy, z0), new Vector3(fxb - 0.01f, fy, z1), new Vector3(fxb - 0.01f, ySpring, z1), new Vector3(fxb - 0.01f, ySpring, z0) });
            k.soot.Flat(Vector3.left, new Vector3[] { new Vector3(fxb - 0.01f, ySpring, z0), new Vector3(fxb - 0.01f, ySpring, z1), new Vector3(fxb - 0.01f, yCrown, z1), new Vector3(fxb - 0.01f, yCrown, z0) });
            // two rings of arch bricks over the mouth
            float rIn = R - 0.005f, ph0 = Mathf.Acos(Mathf.Min(1f, 0.55f / R)), ph1 = Mathf.PI - ph0;
            // With the fixed seed, the brick tones and texture offsets come out the same on every
            // build. ph0 is where the circle meets the springing line, so the bricks span ph0 to π
            // − ph0.
            var rnd = new System.Random(7713);
            Func<float, float, float, Vector3> P = (rr, ph, off) => new Vector3(fx0 - off, cy0 + rr * Mathf.Sin(ph), fzm + rr * Mathf.Cos(ph));
            for (int ring = 0; ring < 2; ring++)
            {
                float r0 = rIn + ring * 0.114999995f, r1 = r0 + 0.105f, rm = (r0 + r1) / 2f;
                // A brick is about 0.075 along the mid arc, with at least 5. For the inner ring,
                // rm ≈ 0.904 and the span is ≈ 1.395 rad, giving 16.8, so 17 bricks.
                int nb = Mathf.Max(5, Mathf.RoundToInt(rm * (ph1 - ph0) / 0.074999996f));
                // The count is made odd so there is a single middle brick, bi == nb/2, which the
                // outer ring gives tone 2.
                if (nb % 2 == 0) nb++;
                for (int bi = 0; bi < nb; bi++)
                {
                    float p0 = ph0 + (ph1 - ph0) * bi / nb, p1 = ph0 + (ph1 - ph0) * (bi + 1) / nb;
                    // These are half of a 0.01 joint turned into an angle at each radius, so the
                    // joints are the same width on the inner and outer edges.
                    float g0 = 0.01f / (2f * r0), g1 = 0.01f / (2f * r1);
                    int tone = bi == nb / 2 && ring == 1 ? 2 : rnd.Next(3);   // keystone of the outer ring
                    LhArchBrick(k.arch[tone], new Vector3[] { P(r0, p0 + g0, 0.01f), P(r0, p1 - g0, 0.01f), P(r1, p1 - g1, 0.01f), P(r1, p0 + g1, 0.01f) }, Vector3.right * LhInFW, rnd);
                }
            }
            // mortar band behind the arch bricks
            float mr0 = rIn - 0.002f, mr1 = rIn + 0.22999999f - 0.01f + 0.008f;
            // The mortar runs from 0.002 inside the inner ring to 0.008 beyond the outer ring's
            // edge at rIn + 0.22. It sits at 0.004 in front of fx0, behind the brick faces at
            // 0.01, so it only shows through the joints.
            for (int s = 0; s < 32; s++)
            {
                float p0 = ph0 + (ph1 - ph0) * s / 32f, p1 = ph0 + (ph1 - ph0) * (s + 1) / 32f;
                Vector3[] q = new Vector3[] { P(mr0, p0, 0.004f), P(mr0, p1, 0.004f), P(mr1, p1, 0.004f), P(mr1, p0, 0.004f) };
                var uv = new Vector2[4];
                for (int c = 0; c < 4; c++) uv[c] = LhMesh.Proj(q[c], Vector3.left) / LhGlowDeg;
                k.mortar.Poly(q, new Vector3[] { Vector3.left, Vector3.left, Vector3.left, Vector3.left }, uv, Vector3.left);
            }
        }
        /// <summary>
        /// Extrudes the front quad f by depth and emits the front and four side faces. The back
        /// face is left open.
        /// </summary>
        private static void LhArchBrick(LhMesh m, Vector3[] f, Vector3 depth, System.Random rnd)
        {
            // Random offsets of 0 to 4 move each brick's texture, so neighbouring bricks sample
            // different areas.
            float ox = (float)rnd.NextDouble() * 4f, oy = (float)rnd.NextDouble() * 4f;
            var back = new Vector3[4];
            for (int i = 0; i < 4; i++) back[i] = f[i] + depth;
            // The sum of the front corners is scaled by CabP and pushed half the depth back. Face
            // corner sums use the same scale, so the sign test below compares positions on the
            // same footing.
            Vector3 cen = (f[0] + f[1] + f[2] + f[3]) * CabP + depth * 0.5f;
            Action<Vector3[]> face = q =>
            {
                Vector3 nq = Vector3.Cross(q[1] - q[0], q[3] - q[0]);
                // Degenerate faces, whose cross product is near zero, are skipped.
                if (nq.sqrMagnitude < 1e-12f) return;
                nq.Normalize();
                if (Vector3.Dot(nq, (q[0] + q[1] + q[2] + q[3]) * CabP - cen) < 0f) nq = -nq;   // face outward from the brick's centre
                var uv = new Vector2[4];
                for (int vi = 0; vi < 4; vi++)
                {
                    Vector2 pr = LhMesh.Proj(q[vi], nq);
                    uv[vi] = new Vector2(pr.x / LhGlowDeg + ox, pr.y / LhGlowDeg + oy);
                }
                m.Poly(q, new Vector3[] { nq, nq, nq, nq }, uv, nq);
            };
            face(f);
            for (int e = 0; e < 4; e++)
            {
                int g = (e + 1) % 4;
                face(new Vector3[] { f[e], f[g], back[g], back[e] });
            }
        }
        /// <summary>
        /// Builds the exterior chimney: the breast from yLow up to ys, a sloped weathering up to
        /// the narrower stack, then the stack, a flue hollow and a wider cap course, with soot
        /// lining the inside of the flue.
        /// </summary>
        private static void LhChimney(LhSet k, float dy, float fzm, float yLow)
        {
            float x0 = LhChimStackX0, x1 = LhChimStackX1, z0 = fzm - TcZ, z1 = fzm + TcZ;
            float yTop = dy + 5.6f + CreekBank, yCap = yTop - 1f;
            float xm = (x0 + x1) / 2f, fx0 = xm - 0.13f, fx1 = xm + 0.13f, fz0 = fzm - 0.15f, fz1 = fzm + 0.15f;
            float xw = LhK.CXO, xb = LhChimBreastX, za = LhK.FPZ0, zb = LhK.FPZ1, ys = dy + PierTop;
            // breast below the weathering
            k.ext.Flat(Vector3.right, new Vector3[] { new Vector3(xb, yLow, za), new Vector3(xb, ys, za), new Vector3(xb, ys, zb), new Vector3(xb, yLow, zb) });
            k.ext.Flat(Vector3.back, new Vector3[] { new Vector3(xw, yLow, za), new Vector3(xb, yLow, za), new Vector3(xb, ys, za), new Vector3(xw, ys, za) });
            k.ext.Flat(Vector3.forward, new Vector3[] { new Vector3(xw, yLow, zb), new Vector3(xw, ys, zb), new Vector3(xb, ys, zb), new Vector3(xb, yLow, zb) });
            // sloped weathering up to the stack
            float reach = Mathf.Max(x0 - xw, Mathf.Max(z0 - za, zb - z1));
            // The greatest of the three horizontal steps in gets a slope of tan(0.96 rad). The
            // shorter steps rise over the same height, so they come out steeper.
            float yw = ys + reach * Mathf.Tan(0.9599311f);
            Vector3 b00 = new Vector3(xw, ys, za), b10 = new Vector3(xb, ys, za), b11 = new Vector3(xb, ys, zb), b01 = new Vector3(xw, ys, zb);
            Vector3 t00 = new Vector3(x0, yw, z0), t10 = new Vector3(x1, yw, z0), t11 = new Vector3(x1, yw, z1), t01 = new Vector3(x0, yw, z1);
            // The side normals are flipped to face upward, so the winding of the four quads does
            // not matter.
            Func<Vector3, Vector3, Vector3, Vector3> upward = (p, q, r) =>
            {
                Vector3 nn = Vector3.Cross(q - p, r - p).normalized;
                return nn.y < 0f ? -nn : nn;
            };
            k.ext.Flat(upward(b00, b10, t10), new Vector3[] { b00, b10, t10, t00 });
            k.ext.Flat(upward(b11, b01, t01), new Vector3[] { b11, b01, t01, t11 });
            k.ext.Flat(upward(b01, b00, t00), new Vector3[] { b01, b00, t00, t01 });
            k.ext.Flat(upward(b10, b11, t11), new Vector3[] { b10, b11, t11, t10 });
            // stack, hollow flue and oversailing cap
            k.ext.Box(new Vector3(x0, yw, z0), new Vector3(x1, yCap, z1));
            // Below yCap the stack is solid. From there up, LhHollow leaves the flue open, and the
            // last 0.12 oversails by 0.04 on every side.
            LhHollow(k.ext, x0, x1, z0, z1, fx0, fx1, fz0, fz1, yCap, yTop - 0.12f);
            LhHollow(k.ext, x0 - 0.04f, x1 + 0.04f, z0 - 0.04f, z1 + 0.04f, fx0, fx1, fz0, fz1, yTop - 0.12f, yTop);
            float sy0 = yCap, sy1 = yTop - 0.01f;
            // The soot floor is raised 0.002 above the solid top, and the wall liners sit 0.002
            // inside the flue, so they do not fight with the stone faces.
            k.soot.Flat(Vector3.up, new Vector3[] { new Vector3(fx0, yCap + 0.002f, fz0), new Vector3(fx1, yCap + 0.002f, fz0), new Vector3(fx1, yCap + 0.002f, fz1), new Vector3(fx0, yCap + 0.002f, fz1) });
            k.soot.Flat(Vector3.right, new Vector3[] { new Vector3(fx0 + 0.002f, sy0, fz0), new Vector3(fx0 + 0.002f, sy0, fz1), new Vector3(fx0 + 0.002f, sy1, fz1), new Vector3(fx0 + 0.002f, sy1, fz0) });
            k.soot.Flat(Vector3.left, new Vector3[] { new Vector3(fx1 - 0.002f, sy0, fz0), new Vector3(fx1 - 0.002f, sy0, fz1), new Vector3(fx1 - 0.002f, sy1, fz1), new Vector3(fx1 - 0.002f, sy1, fz0) });
            k.soot.Flat(Vector3.forward, new Vector3[] { new Vector3(fx0, sy0, fz0 + 0.002f), new Vector3(fx1, sy0, fz0 + 0.002f), new Vector3(fx1, sy1, fz0 + 0.002f), new Vector3(fx0, sy1, fz0 + 0.002f) });
            k.soot.Flat(Vector3.back, new Vector3[] { new Vector3(fx0, sy0, fz1 - 0.002f), new Vector3(fx1, sy0, fz1 - 0.002f), new Vector3(fx1, sy1, fz1 - 0.002f), new Vector3(fx0, sy1, fz1 - 0.002f) });
        }
        /// <summary>
        /// The four boxes are the full-depth strips either side of fx0..fx1 and the front and back
        /// strips between them. This needs x0 &lt; fx0 &lt; fx1 &lt; x1 and z0 &lt; fz0 &lt; fz1
        /// &lt; z1.
        /// </summary>
        private static void LhHollow(LhMesh m, float x0, float x1, float z0, float z1, float fx0, float fx1, float fz0, float fz1, float ya, float yb)
        {   // a box with a rectangular flue cut through it
            m.Box(new Vector3(x0, ya, z0), new Vector3(fx0, yb, z1));
            m.Box(new Vector3(fx1, ya, z0), new Vector3(x1, yb, z1));
            m.Box(new Vector3(fx0, ya, z0), new Vector3(fx1, yb, fz0));
            m.Box(new Vector3(fx0, ya, fz1), new Vector3(fx1, yb, z1));
        }
        /// <summary>
        /// Builds the hearth slab's top, front edge and two end faces between yBot and yTop. The
        /// back at xb and the underside are not built.
        /// </summary>
        private static void LhHearth(LhSet k, float xf, float xb, float z0, float z1, float yBot, float yTop)
        {
            Func<float, float> u = z => (z - z0) / (z1 - z0);
            k.hearth.Poly(new Vector3[] { new Vector3(xf, yTop, z0), new Vector3(xf, yTop, z1), new Vector3(xb, yTop, z1), new Vector3(xb, yTop, z0) }, null,
                new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) }, Vector3.up);
            // The front face's v grows with the slab thickness, divided by CreekFilm and scaled by
            // TcLip.
            float vEdge = (yTop - yBot) / CreekFilm * TcLip;
            k.hearth.Poly(new Vector3[] { new Vector3(xf, yBot, z0), new Vector3(xf, yBot, z1), new Vector3(xf, yTop, z1), new Vector3(xf, yTop, z0) }, null,
                new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, vEdge), new Vector2(0f, vEdge) }, Vector3.left);
            // u(z0) = 0 and u(z1) = 1, so each end face samples a strip 0.01 wide at the matching
            // edge of the top's texture, and its normal points out along z.
            foreach (float zs in new float[] { z0, z1 })
            {
                k.hearth.Poly(new Vector3[] { new Vector3(xf, yBot, zs), new Vector3(xb, yBot, zs), new Vector3(xb, yTop, zs), new Vector3(xf, yTop, zs) }, null,
                    new Vector2[] { new Vector2(u(zs), 0f), new Vector2(u(zs), 1f), new Vector2(u(zs) + 0.01f, 1f), new Vector2(u(zs) + 0.01f, 0f) },
                    zs == z0 ? Vector3.back : Vector3.forward);
            }
        }
    }
}
