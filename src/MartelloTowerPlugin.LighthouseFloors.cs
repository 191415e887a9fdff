/*
 * Builds the lighthouse's floors, joists and hatch fittings as LhMesh geometry and scene objects.
 * The round floors are sliced into parallel strips in a plan frame set by a rectangular hatch,
 * with hu along its length and hv across it. Each strip becomes a quad clipped to the circle and
 * split around the hatch, and LhDeck also divides each strip between boards inside an octagon and
 * brick outside it. LhServiceJoists frames the hatch and cuts radial joists against that frame and
 * the wall through LhJoist. LhHatchLadder calls LhHatchLid, builds a let-down ladder and a folded
 * one, joins them in a LadderRig and registers it in the keeper and in LadderRig.ByTrap before
 * calling rig.Apply.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin
    {
        // ---------------- mesh primitives ------------------------------------

        // A round floor of radius R at height y, cut into 12cm strips, with a
        // rectangular hole (centre hc, axis hu, half-length hl, half-width hw).
        // `up` false flips the facing (soffit); `sides` gets the hole's walls.
        private static void LhHoleFloor(LhMesh m, float y, float R, bool up, Vector2 hc, Vector2 hu, float hl, float hw, float thick, LhMesh sides)
        {
            // hv is hu turned a quarter turn, so w (the hv coordinate) picks a strip and u (the hu
            // coordinate) runs along it. The hole covers w in [b-hw, b+hw] and u in [c, d]. These
            // dot products are only true coordinates when hu has unit length.
            Vector2 hv = new Vector2(-hu.y, hu.x);
            float b = Vector2.Dot(hc, hv);
            float a = Vector2.Dot(hc, hu);
            float c = a - hl;
            float d = a + hl;
            var cuts = new List<float>();
            // Strips are never wider than 12cm. With R=3, 6/0.12 gives exactly 50 strips; with
            // R=3.05, ceil(50.83) gives 51 strips of about 0.1196 m each.
            int steps = Mathf.CeilToInt(2f * R / 0.12f);
            for (int q = 0; q <= steps; q++)
                cuts.Add(-R + 2f * R * q / steps);
            cuts.Add(b - hw);
            cuts.Add(b + hw);
            cuts.Sort();
            // Half the chord length at offset w across the circle, clamped at 0 so rounding at w =
            // ±R never takes the root of a negative number.
            Func<float, float> halfChord = w => Mathf.Sqrt(Mathf.Max(0f, R * R - w * w));
            Func<float, float, Vector3> at = (w, u) =>
            {
                // Maps a (w, u) pair back to plan space, where Vector2.y becomes world z.
                Vector2 pt = hv * w + hu * u;
                return new Vector3(pt.x, y, pt.y);
            };
            Vector3 face = up ? Vector3.up : Vector3.down;
            for (int r = 0; r + 1 < cuts.Count; r++)
            {
                float s = cuts[r];
                float t = cuts[r + 1];
                if (t - s < 0.0001f) continue;
                float mid = (s + t) * 0.5f;
                float rimS = halfChord(s);
                float rimT = halfChord(t);
                // Strips at the very edge of the circle, where both chords have shrunk to nothing,
                // would give degenerate quads.
                if (rimS < 0.001f && rimT < 0.001f) continue;
                // A strip outside the hole's width is a single trapezoid from the rim on one side
                // to the rim on the other, so the circle's outline is approximated by one straight
                // chord per strip.
                if (!(mid > b - hw && mid < b + hw))
                {
                    m.Flat(face, new[] { at(s, -rimS), at(t, -rimT), at(t, rimT), at(s, rimS) });
                }
                else
                {
                    // Inside the hole's width the strip is split into the piece from the near rim
                    // up to c and the piece from d to the far rim. The shorter chord decides
                    // whether each piece exists: with rim 1.0 and c = -1.2 the hole reaches past
                    // the rim, so no near piece is drawn.
                    float rim = Mathf.Min(rimS, rimT);
                    if (c > -rim)
                        m.Flat(face, new[] { at(s, -rimS), at(t, -rimT), at(t, c), at(s, c) });
                    if (d < rim)
                        m.Flat(face, new[] { at(s, d), at(t, d), at(t, rimT), at(s, rimT) });
                }
            }
            // The walls are built only when a sides mesh is given and the thickness is positive.
            if (sides == null || thick <= 0f) return;

            // The hole's four walls, `thick` deep below the floor.
            Func<float, float, float, Vector3> at3 = (w, u, yy) =>
            {
                Vector2 pt = hv * w + hu * u;
                return new Vector3(pt.x, yy, pt.y);
            };
            // The walls span from the floor surface y down to y - thick and use the full hole
            // rectangle, whatever the circle's rim does there.
            float yb = y - thick;
            float wl = b - hw;
            float wr = b + hw;
            Vector3 nu = new Vector3(hu.x, 0f, hu.y);
            Vector3 nv = new Vector3(hv.x, 0f, hv.y);
            // Each wall faces into the opening. The wall at u = c faces +hu and the one at d faces
            // -hu; the wall at wl faces +hv and the one at wr faces -hv.
            sides.Flat(nu, new[] { at3(wl, c, yb), at3(wr, c, yb), at3(wr, c, y), at3(wl, c, y) });
            sides.Flat(-nu, new[] { at3(wl, d, yb), at3(wr, d, yb), at3(wr, d, y), at3(wl, d, y) });
            sides.Flat(nv, new[] { at3(wl, c, yb), at3(wl, d, yb), at3(wl, d, y), at3(wl, c, y) });
            sides.Flat(-nv, new[] { at3(wr, c, yb), at3(wr, d, yb), at3(wr, d, y), at3(wr, c, y) });
        }

        // The same round floor split in two: boards inside an octagon of radius
        // `lan` (less the hole), brick outside it.
        private static void LhDeck(LhMesh boards, LhMesh brick, float y, float R, float lan, Vector2 hc, Vector2 hu, float hl, float hw, float thick, LhMesh sides)
        {
            Vector2 hv = new Vector2(-hu.y, hu.x);
            float b = Vector2.Dot(hc, hv);
            float a = Vector2.Dot(hc, hu);
            float c = a - hl;
            float d = a + hl;
            var oct = new Vector2[8];
            for (int corner = 0; corner < 8; corner++)
            {
                // The corners sit at LhPol angles offset by 22.5° and 45° apart, and are stored as
                // (w, u) pairs in the strip frame: x holds w and y holds u.
                Vector3 q = LhPol(lan, 22.5f + 45f * corner, 0f);
                Vector2 flat = new Vector2(q.x, q.z);
                oct[corner] = new Vector2(Vector2.Dot(flat, hv), Vector2.Dot(flat, hu));
            }
            var cuts = new List<float>();
            int steps = Mathf.CeilToInt(2f * R / 0.12f);
            for (int q = 0; q <= steps; q++)
                cuts.Add(-R + 2f * R * q / steps);
            cuts.Add(b - hw);
            cuts.Add(b + hw);
            // The corners' w values become cuts as well, so within any strip the octagon's edges
            // are single straight segments. That makes interpolating between the extents at s and
            // t exact.
            foreach (Vector2 pt in oct)
                cuts.Add(pt.x);
            cuts.Sort();
            Func<float, float> halfChord = w => Mathf.Sqrt(Mathf.Max(0f, R * R - w * w));
            // The octagon's extent across a strip line; NaN where the line misses it.
            Func<float, Vector2> span = w =>
            {
                float lo = float.MaxValue;
                float hi = float.MinValue;
                // An edge that is upright in w counts only when the line runs along it. Any other
                // edge is hit where the line's parameter f falls in [0, 1], with a small tolerance
                // that is then clamped. The lowest and highest hits give the octagon's entry and
                // exit in u.
                for (int edge = 0; edge < 8; edge++)
                {
                    Vector2 p0 = oct[edge];
                    Vector2 p1 = oct[(edge + 1) % 8];
                    float dx = p1.x - p0.x;
                    if (Mathf.Abs(dx) < 1e-06f)
                    {
                        if (Mathf.Abs(w - p0.x) < 0.0001f)
                        {
                            lo = Mathf.Min(lo, Mathf.Min(p0.y, p1.y));
                            hi = Mathf.Max(hi, Mathf.Max(p0.y, p1.y));
                        }
                    }
                    else
                    {
                        float f = (w - p0.x) / dx;
                        if (!(f < -1e-05f) && !(f > 1.00001f))
                        {
                            float yv = p0.y + (p1.y - p0.y) * Mathf.Clamp01(f);
                            lo = Mathf.Min(lo, yv);
                            hi = Mathf.Max(hi, yv);
                        }
                    }
                }
                // lo only ends up at or below hi when at least one edge was hit.
                return lo <= hi ? new Vector2(lo, hi) : new Vector2(float.NaN, float.NaN);
            };
            Func<float, float, Vector3> at = (w, u) =>
            {
                Vector2 pt = hv * w + hu * u;
                return new Vector3(pt.x, y, pt.y);
            };
            // Emits one piece between the lower bounds a0 (at s) and a1 (at t) and the upper
            // bounds b0 and b1. It is skipped for a null mesh or when neither end has positive
            // width, so reversed bounds silently draw nothing. Unlike LhHoleFloor, every piece
            // faces up.
            Action<LhMesh, float, float, float, float, float, float> quad = (mesh, w0, w1, a0, a1, b0, b1) =>
            {
                if (mesh != null && (b0 - a0 > 0.0001f || b1 - a1 > 0.0001f))
                    mesh.Flat(Vector3.up, new[] { at(w0, a0), at(w1, a1), at(w1, b1), at(w0, b0) });
            };
            for (int r = 0; r + 1 < cuts.Count; r++)
            {
                float s = cuts[r];
                float t = cuts[r + 1];
                if (t - s < 0.0001f) continue;
                float mid = (s + t) * 0.5f;
                float rimS = halfChord(s);
                float rimT = halfChord(t);
                if (rimS < 0.001f && rimT < 0.001f) continue;
                // The extent is sampled just inside each cut. Exactly on a cut the line may pass
                // through an octagon corner, while just inside it the line sees only the edges
                // that span the strip.
                Vector2 sIn = span(s + 1e-05f);
                Vector2 tIn = span(t - 1e-05f);
                // When the line misses the octagon at either end of the strip, the whole chord is
                // brick.
                if (float.IsNaN(sIn.x) || float.IsNaN(tIn.x))
                {
                    quad(brick, s, t, -rimS, -rimT, rimS, rimT);
                }
                else
                {
                    // Brick runs from the near rim to the octagon's lower edge and from its upper
                    // edge to the far rim, and the boards fill the span between.
                    quad(brick, s, t, -rimS, -rimT, sIn.x, tIn.x);
                    quad(brick, s, t, sIn.y, tIn.y, rimS, rimT);
                    // Across the hole the boards stop at c and restart at d. For example, with an
                    // octagon span of (-1.5, 1.5), c = -0.4 and d = 0.4, boards cover -1.5..-0.4
                    // and 0.4..1.5. If the hole runs past the octagon, a negative width makes quad
                    // drop that piece.
                    if (mid > b - hw && mid < b + hw)
                    {
                        quad(boards, s, t, sIn.x, tIn.x, c, c);
                        quad(boards, s, t, d, d, sIn.y, tIn.y);
                    }
                    else
                    {
                        quad(boards, s, t, sIn.x, tIn.x, sIn.y, tIn.y);
                    }
                }
            }
            // The same four hole walls as LhHoleFloor, built under the same conditions.
            if (sides == null || thick <= 0f) return;

            Func<float, float, float, Vector3> at3 = (w, u, yy) =>
            {
                Vector2 pt = hv * w + hu * u;
                return new Vector3(pt.x, yy, pt.y);
            };
            float yb = y - thick;
            float wl = b - hw;
            float wr = b + hw;
            Vector3 nu = new Vector3(hu.x, 0f, hu.y);
            Vector3 nv = new Vector3(hv.x, 0f, hv.y);
            sides.Flat(nu, new[] { at3(wl, c, yb), at3(wr, c, yb), at3(wr, c, y), at3(wl, c, y) });
            sides.Flat(-nu, new[] { at3(wl, d, yb), at3(wr, d, yb), at3(wr, d, y), at3(wl, d, y) });
            sides.Flat(nv, new[] { at3(wl, c, yb), at3(wl, d, yb), at3(wl, d, y), at3(wl, c, y) });
            sides.Flat(-nv, new[] { at3(wr, c, yb), at3(wr, d, yb), at3(wr, d, y), at3(wr, c, y) });
        }

        // Joists under a floor at y1: a trimmed frame round the hatch, radial
        // joists every 30 degrees stopping at the frame, a central post and a
        // wall plate ring at radius Rw.
        private static void LhServiceJoists(LhSet k, Vector2 hc, Vector2 hu, float hl, float hw, float y1, float Rw)
        {
            // The joists are 0.24 deep, with their tops flush with the floor at y1.
            float y0 = y1 - 0.24f;
            Vector2 hv = new Vector2(-hu.y, hu.x);
            float cv = Vector2.Dot(hc, hv);
            float cu = Vector2.Dot(hc, hu);
            float u0 = cu - hl;
            float u1 = cu + hl;
            float w0 = cv - hw;
            float w1 = cv + hw;
            // The argument order here is (u, w), the reverse of the floor methods, and the result
            // is at height 0; heights are added through mid.
            Func<float, float, Vector3> at = (u, w) =>
            {
                Vector2 pt = hu * u + hv * w;
                return new Vector3(pt.x, 0f, pt.y);
            };
            Vector3 alongU = at(1f, 0f);
            Vector3 alongW = at(0f, 1f);
            Vector3 mid = Vector3.up * ((y0 + y1) * 0.5f);
            Vector3 half = Vector3.up * ((y1 - y0) * 0.5f);
            // Two trimmers run along u, 6cm outside each long side of the hole and 12cm past each
            // end. Their half-width is alongW * 0.06, so they are 12cm wide.
            foreach (float side in new[] { w0 - 0.06f, w1 + 0.06f })
                k.joist.Timber(at(u0 - 0.12f, side) + mid, at(u1 + 0.12f, side) + mid, half, alongW * 0.06f, 0.11f);
            // Two headers run across the ends between w0 and w1, sitting 6cm beyond the hole and
            // inside the trimmers.
            foreach (float end in new[] { u0 - 0.06f, u1 + 0.06f })
                k.joist.Timber(at(end, w0) + mid, at(end, w1) + mid, half, alongU * 0.06f, 0.37f);

            // The outer bounds of the trimmed frame lie 12cm beyond the hole: a 6cm offset plus a
            // 6cm half-width.
            float uLo = u0 - 0.12f;
            float uHi = u1 + 0.12f;
            float wLo = w0 - 0.12f;
            float wHi = w1 + 0.12f;
            // Turns an outward face normal into c for that face's plane dot(pt, n) = c; the -hu
            // face gives -uLo. The equality tests work because the normals are exactly ±hu and
            // ±hv, and the final branch covers +hv.
            Func<Vector2, float> planeOf = nrm => nrm == -hu ? -uLo : nrm == hu ? uHi : nrm == -hv ? -wLo : wHi;
            // The hatch axis as a plan angle, so each joist's direction is set relative to the
            // hatch: 15° plus n steps of RopeReach degrees, for PlayerOnlyLayer joists.
            float baseAng = Mathf.Atan2(hu.x, hu.y) * Mathf.Rad2Deg;
            for (int n = 0; n < PlayerOnlyLayer; n++)
            {
                Vector3 ray = LhPol(1f, baseAng + 15f + RopeReach * n, 0f);
                Vector2 dir = new Vector2(ray.x, ray.z);
                Vector2 perp = new Vector2(-dir.y, dir.x);
                float du = Vector2.Dot(dir, hu);
                float dw = Vector2.Dot(dir, hv);
                // Slab clipping of the ray from the centre against the frame rectangle. tIn and
                // tOut bound the part inside the frame, nIn and nOut record the outward normals of
                // the faces hit, and starting tIn at 0 keeps only the part ahead of the centre.
                float tIn = 0f;
                float tOut = float.MaxValue;
                Vector2 nIn = Vector2.zero;
                Vector2 nOut = Vector2.zero;
                bool miss = false;
                // Where the joist's line enters and leaves the trimmed frame.
                foreach (int axis in new[] { 0, 1 })
                {
                    float dd = axis == 0 ? du : dw;
                    float lo = axis == 0 ? uLo : wLo;
                    float hi = axis == 0 ? uHi : wHi;
                    Vector2 ax = axis == 0 ? hu : hv;
                    // A ray parallel to this pair of faces misses the frame unless the centre
                    // already lies between them.
                    if (Mathf.Abs(dd) < 1e-06f)
                    {
                        if (0f < lo || 0f > hi) miss = true;
                    }
                    else
                    {
                        // The faces' ray parameters are swapped together with their normals so
                        // that t0 is the entry. For example, with dd = -0.5, lo = -1 and hi = 2,
                        // t0 = 2 and t1 = -4 swap, so the ray leaves through the lo face with
                        // outward normal -ax.
                        float t0 = lo / dd;
                        float t1 = hi / dd;
                        Vector2 n0 = -ax;
                        Vector2 n1 = ax;
                        if (t0 > t1)
                        {
                            float tt = t0; t0 = t1; t1 = tt;
                            Vector2 nn = n0; n0 = n1; n1 = nn;
                        }
                        if (t0 > tIn)
                        {
                            tIn = t0;
                            nIn = n0;
                        }
                        if (t1 < tOut)
                        {
                            tOut = t1;
                            nOut = n1;
                        }
                    }
                }
                // With no usable crossing, one joist runs from the centre out to the wall. The
                // start plane dot(pt, -dir) = -0.37 puts its start 0.37 m out, and the end plane
                // puts its end at Rw + 0.03.
                if (miss || tIn >= tOut || tOut <= TobDayHi || tIn >= Rw)
                {
                    LhJoist(k.joist, dir, perp, 0.09f, y0, y1, -dir, -0.37f, dir, Rw + 0.03f);
                }
                else
                {
                    // The inner piece ends on the frame face it enters, and is drawn only if that
                    // face lies beyond TobDayHi + CreekFilm.
                    if (tIn > TobDayHi + CreekFilm)
                        LhJoist(k.joist, dir, perp, 0.09f, y0, y1, -dir, -0.37f, nIn, planeOf(nIn));
                    // The outer piece starts on the exit face, given as the same plane with normal
                    // and constant both negated, and is drawn only if that face lies inside Rw -
                    // CreekFilm.
                    if (tOut < Rw - CreekFilm)
                        LhJoist(k.joist, dir, perp, 0.09f, y0, y1, -nOut, -planeOf(nOut), dir, Rw + 0.03f);
                }
            }

            // A cylinder rises from LhBeamClear below the floor up to y1 on the axis, with
            // TobDayHi and 20 passed for its shape.
            k.joist.Cyl(new Vector3(0f, y1 - LhBeamClear, 0f), new Vector3(0f, y1, 0f), TobDayHi, 20);
            // The wall plate's inner face is at Rw - 0.12, and its underside reaches out to Rw +
            // 0.02.
            float rIn = Rw - 0.12f;
            float rOut = Rw + 0.02f;
            float yLow = y1 - LhBeamClear;
            for (int seg = 0; seg < SurfPool; seg++)
            {
                // Each segment spans 360/48 = 7.5°. v is the arc length at rIn divided by
                // LhChimBreastX, so the texture runs on round the ring; at segment 1 the arc is
                // 0.1309 * rIn.
                float a0 = 360f * seg / 48f;
                float a1 = 360f * (seg + 1) / 48f;
                float v0 = a0 * Mathf.Deg2Rad * rIn / LhChimBreastX;
                float v1 = a1 * Mathf.Deg2Rad * rIn / LhChimBreastX;
                // The inner face gets per-vertex normals pointing at the axis so it shades
                // smoothly, while the underside is flat and faces down. Both hold u to fixed bands
                // of the texture.
                Vector3 inward = -LhPol(1f, (a0 + a1) * 0.5f, 0f);
                k.joist.Poly(
                    new[] { LhPol(rIn, a0, yLow), LhPol(rIn, a1, yLow), LhPol(rIn, a1, y1), LhPol(rIn, a0, y1) },
                    new[] { -LhPol(1f, a0, 0f), -LhPol(1f, a1, 0f), -LhPol(1f, a1, 0f), -LhPol(1f, a0, 0f) },
                    new[] { new Vector2(0.5f, v0), new Vector2(0.5f, v1), new Vector2(0.6171875f, v1), new Vector2(0.6171875f, v0) },
                    inward);
                k.joist.Poly(
                    new[] { LhPol(rIn, a0, yLow), LhPol(rOut, a0, yLow), LhPol(rOut, a1, yLow), LhPol(rIn, a1, yLow) },
                    null,
                    new[] { new Vector2(0.7f, v0), new Vector2(0.7546875f, v0), new Vector2(0.7546875f, v1), new Vector2(0.7f, v1) },
                    Vector3.down);
            }
        }

        // One joist along `d` (offset sideways by `p`), 2*jw wide, from y0 to y1,
        // cut square to the start plane (nS, cS) and the end plane (nE, cE).
        private static void LhJoist(LhMesh m, Vector2 d, Vector2 p, float jw, float y0, float y1, Vector2 nS, float cS, Vector2 nE, float cE)
        {
            // Solves dot(d*r + p*l, n) = c for r, giving where the side line at offset l along p
            // meets the plane. When d is parallel to the plane, it returns 0.
            Func<float, Vector2, float, float> reach = (l, n, c) =>
            {
                float q = Vector2.Dot(d, n);
                return Mathf.Abs(q) < 1e-05f ? 0f : (c - l * Vector2.Dot(p, n)) / q;
            };
            Func<float, float, float, Vector3> at = (l, r, y) =>
            {
                Vector2 s = d * r + p * l;
                return new Vector3(s.x, y, s.y);
            };
            // Each side's start and end are found separately, so a slanted plane gives a slanted
            // end that lies along that plane.
            float sL = reach(-jw, nS, cS);
            float sR = reach(jw, nS, cS);
            float eL = reach(-jw, nE, cE);
            float eR = reach(jw, nE, cE);
            // The joist is dropped when either side is shorter than 2cm; this also covers an end
            // that falls before its start.
            if (eL - sL < 0.02f || eR - sR < 0.02f) return;
            // Gives each direction its own offset in [0, 1), so neighbouring joists do not repeat
            // the same stretch of grain.
            float u = Mathf.Repeat(d.x * 3.7f + d.y * 1.3f, 1f);
            Vector3 side = new Vector3(p.x, 0f, p.y);
            // Only the underside and the two long sides are emitted. v is the distance along the
            // joist over LhChimBreastX, and u spans the width over 2.56 here and the depth over
            // 2.56 on the sides.
            m.Poly(
                new[] { at(-jw, sL, y0), at(jw, sR, y0), at(jw, eR, y0), at(-jw, eL, y0) },
                null,
                new[] { new Vector2(u, sL / LhChimBreastX), new Vector2(u + 2f * jw / 2.56f, sR / LhChimBreastX), new Vector2(u + 2f * jw / 2.56f, eR / LhChimBreastX), new Vector2(u, eL / LhChimBreastX) },
                Vector3.down);
            float du = (y1 - y0) / 2.56f;
            m.Poly(
                new[] { at(jw, sR, y0), at(jw, eR, y0), at(jw, eR, y1), at(jw, sR, y1) },
                null,
                new[] { new Vector2(u, sR / LhChimBreastX), new Vector2(u, eR / LhChimBreastX), new Vector2(u + du, eR / LhChimBreastX), new Vector2(u + du, sR / LhChimBreastX) },
                side);
            m.Poly(
                new[] { at(-jw, sL, y0), at(-jw, eL, y0), at(-jw, eL, y1), at(-jw, sL, y1) },
                null,
                new[] { new Vector2(u, sL / LhChimBreastX), new Vector2(u, eL / LhChimBreastX), new Vector2(u + du, eL / LhChimBreastX), new Vector2(u + du, sL / LhChimBreastX) },
                -side);
        }

        // A hinged trapdoor lid with battens and an iron ring, clickable as `group`.
        private void LhHatchLid(LhSet k, string group, float y, float A, float r0, float r1, float hw)
        {
            Vector3 radial = LhPol(1f, A, 0f);
            Vector3 side = Vector3.Cross(Vector3.up, radial);
            // The pivot is the hinge: LhBeamFog in from r1 on the radial and 2mm below y.
            // HatchTurn reads its localPosition to find the hinge axis.
            Transform pivot = new GameObject("hatch " + group).transform;
            pivot.SetParent(k.frame, false);
            pivot.localPosition = radial * (r1 - LhBeamFog) + Vector3.up * (y - 0.002f);
            pivot.localRotation = Quaternion.identity;
            // Subtracting origin from every box puts the meshes in the pivot's space, so they turn
            // about the hinge.
            Vector3 origin = pivot.localPosition;

            var lid = new LhMesh(2.56f, LhChimBreastX, null);
            float rc = (r0 + r1) * 0.5f;
            float rh = (r1 - r0) * 0.5f - LhBeamFog;
            float sh = hw - LhBeamFog;
            // The slab is centred 26mm below y with a 24mm half-thickness, so its top lies at y -
            // 0.002, level with the pivot. It is shrunk by LhBeamFog on every edge.
            lid.OBox(radial * rc + Vector3.up * (y - 0.026f) - origin, radial * rh, Vector3.up * 0.024f, side * sh);
            // Two battens sit under the lid, one 0.2 m from r0 and one CabP from r1, each centred
            // 62.5mm below y.
            foreach (float r in new[] { r0 + 0.2f, r1 - CabP })
                lid.OBox(radial * r + Vector3.up * (y - 0.0625f) - origin, radial * 0.045f, Vector3.up * 0.0125f, side * (sh - CreekFilm));

            var ring = new LhMesh(1f, null);
            // The ring sits near the r0 (free) end, shifted sideways, and is built from four boxes
            // that form a square loop.
            Vector3 rp = radial * (r0 + 0.12f) + Vector3.up * (y - 0.002f + LhBeamFog) - origin;
            ring.OBox(rp + side * 0.06f, radial * LhBeamFog, Vector3.up * LhBeamFog, side * CreekFilm);
            ring.OBox(rp + radial * CreekFilm + side * 0.06f, radial * CreekFilm, Vector3.up * LhBeamFog, side * LhBeamFog);
            ring.OBox(rp + radial * 0.1f + side * 0.06f, radial * LhBeamFog, Vector3.up * LhBeamFog, side * CreekFilm);
            ring.OBox(rp + radial * CreekFilm + side * 0.115f, radial * CreekFilm, Vector3.up * LhBeamFog, side * LhBeamFog);

            // The lid falls back to _lhBoards when _lhFloorB is null, and a null object from LhObj
            // is skipped.
            foreach (GameObject go in new GameObject[]
            {
                LhObj(pivot, "lid", lid, _lhFloorB != null ? _lhFloorB : _lhBoards, k.btn, true),
                LhObj(pivot, "ring", ring, _lhIron, k.btn, true)
            })
            {
                if (go == null) continue;
                // The collider follows the mesh bounds but is at least 2cm on each axis, so even a
                // flat part has a volume to click.
                Bounds bounds = go.GetComponent<MeshFilter>().sharedMesh.bounds;
                BoxCollider box = go.AddComponent<BoxCollider>();
                box.center = bounds.center;
                box.size = Vector3.Max(bounds.size, Vector3.one * 0.02f);
                // The lid and the ring share one group, so a click on either acts on the same
                // hatch, which Register ties to the pivot and a 95° turn.
                TowerLeaf leaf = go.AddComponent<TowerLeaf>();
                if (leaf != null)
                {
                    leaf.group = group;
                    leaf.description = "trapdoor";
                    TowerLeaf.AddPiece(leaf);
                }
            }
            TowerLeaf.Register(group, pivot, HatchTurn(pivot, 95f), true);
        }

        // A trapdoor's swing, in its pivot's own axes like the doors' turns: the pivot sits out on
        // the radial at the hinge, and the lid lies inward from it, so turning by deg about
        // Cross(up, radial) lifts the free end up and over toward the wall (past 90, it leans there).
        private static Quaternion HatchTurn(Transform pivot, float deg)
        {
            // The plan direction from the axis to the pivot; height is ignored.
            Vector3 radial = pivot.localPosition;
            radial.y = 0f;
            Vector3 hinge = Vector3.Cross(Vector3.up, radial.normalized);
            // The world-level hinge axis is taken into the pivot's own frame. LhHatchLid leaves
            // the pivot at identity rotation, where this has no effect.
            return Quaternion.AngleAxis(deg, Quaternion.Inverse(pivot.localRotation) * hinge);
        }

        // A ladder's wood or iron: square bars, each with its grain along it, put into the
        // scene as one object.
        private sealed class BoxMesh : LhMesh
        {
            public BoxMesh() : base(1f) { }

            // A bar from a to b, w wide along `across` and d deep square to both.
            public void Box(Vector3 a, Vector3 b, float w, float d, Vector3 across)
            {
                Vector3 ax = b - a;
                if (ax.sqrMagnitude < 1e-12f) return;
                // Removes from across the part that lies along the bar, so x is square to the bar,
                // and y completes the frame. w and d are passed to Timber as half-extents.
                Vector3 x = (across - ax.normalized * Vector3.Dot(across, ax.normalized)).normalized;
                Vector3 y = Vector3.Cross(ax.normalized, x);
                Timber(a, b, x * (w * 0.5f), y * (d * 0.5f), 0f);
            }

            // Always an object, even with nothing in it, so callers can take its mesh.
            public GameObject Make(Transform parent, string name, Material mat, int layer, bool shadows)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.layer = layer;
                // A bar left out by Box never reaches the mesh, but the object and its components
                // are still made.
                go.AddComponent<MeshFilter>().sharedMesh = ToMesh("tamarack lighthouse " + name);
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                // Shadows are switched off only when asked; otherwise the renderer keeps its
                // default.
                if (!shadows) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return go;
            }
        }

        // A climbable ladder from foot to head, rungs every 26cm.
        private GameObject LhLadderDown(LhSet k, string name, Vector3 foot, Vector3 head, Vector3 across, Vector3 top, Vector3 bottom)
        {
            GameObject root = new GameObject(name);
            root.transform.SetParent(k.frame, false);
            var bm = new BoxMesh();
            // flat is the ladder's plan direction and becomes each rung's width axis, so a rung is
            // 12cm wide along the climb and 3cm deep.
            Vector3 dir = (head - foot).normalized;
            Vector3 flat = new Vector3(dir.x, 0f, dir.z).normalized;
            // Two stiles, 0.26 m either side of the centre line, each CreekFilm wide along across
            // and 12cm deep.
            foreach (float s in new[] { -0.26f, 0.26f })
                bm.Box(foot + across * s, head + across * s, CreekFilm, 0.12f, across);
            // The loop skips both ends, so no rung sits at the foot or the head. For a 3.0 m
            // ladder, floor gives 11, which yields 10 rungs about 0.273 m apart.
            int rungs = Mathf.FloorToInt((head - foot).magnitude / 0.26f);
            for (int i = 1; i < rungs; i++)
            {
                Vector3 at = Vector3.Lerp(foot, head, (float)i / rungs);
                bm.Box(at - across * 0.235f, at + across * 0.235f, 0.12f, 0.03f, flat);
            }
            GameObject go = bm.Make(root.transform, name + " (click to climb)", _ladderMat, k.btn, true);
            // The mesh is kept in _lhOwnMeshes. The TowerLadder gets its climb ends, top and
            // bottom, in the tower frame.
            _lhOwnMeshes.Add(go.GetComponent<MeshFilter>().sharedMesh);
            TowerLadder climb = go.AddComponent<TowerLadder>();
            if (climb != null)
            {
                climb.tower = k.frame;
                climb.topLocal = top;
                climb.bottomLocal = bottom;
                climb.description = "ladder";
            }
            return root;
        }

        // The same ladder folded in two and stood against a wall, optionally on hooks.
        private GameObject LhFoldedLadder(LhSet k, string name, Vector3 o, Vector3 inward, Vector3 across, float length, LadderRig rig, bool hooks)
        {
            GameObject root = new GameObject(name + " (stowed)");
            root.transform.SetParent(k.frame, false);
            Vector3 up = Vector3.up;
            // Each half is half the length plus 6cm and stands upright.
            float h = length * 0.5f + 0.06f;
            var wood = new BoxMesh();
            var iron = new BoxMesh();
            for (int fold = 0; fold < 2; fold++)
            {
                // The second fold lies 13cm further inward and drops by CreekFilm.
                float depth = LhInFW + fold * 0.13f;
                float drop = -fold * CreekFilm;
                foreach (float s in new[] { -0.26f, 0.26f })
                    wood.Box(o + inward * depth + across * s + up * drop, o + inward * depth + across * s + up * (h + drop), CreekFilm, 0.12f, across);
                // Rungs start at CabP and rise every 26cm, stopping at least 10cm below the top of
                // the fold.
                for (float r = CabP; r < h - 0.1f; r += 0.26f)
                    wood.Box(o + inward * depth + across * -0.235f + up * (r + drop), o + inward * depth + across * 0.235f + up * (r + drop), 0.03f, 0.12f, up);
            }
            // A block across the top of the fold, 13.5cm in from the wall.
            wood.Box(o + inward * 0.135f + across * TcY0 + up * (h - 0.02f), o + inward * 0.135f + across * 0.29f + up * (h - 0.02f), CreekFilm, 0.24f, up);
            if (hooks)
            {
                // Each hook is placed 0.35 m to the side and at 62% of the fold's height. It has
                // an arm running inward and a tip, 0.29 m in, that turns 12cm back toward the
                // ladder's centre line.
                foreach (float s in new[] { -0.35f, 0.35f })
                {
                    Vector3 at = o + across * s + up * (h * 0.62f);
                    iron.Box(at + inward * 0.01f, at + inward * LhBeamClear, TcT, TcT, up);
                    iron.Box(at + inward * 0.29f, at + inward * 0.29f + across * (-Mathf.Sign(s) * 0.12f), TcT, TcT, up);
                }
            }
            // The wood goes on the clickable k.btn layer, while the hooks go on k.layer without
            // shadows and get no click handling.
            GameObject go = wood.Make(root.transform, name + " (stowed, click to let down)", _ladderMat, k.btn, true);
            _lhOwnMeshes.Add(go.GetComponent<MeshFilter>().sharedMesh);
            if (hooks)
            {
                GameObject hookObj = iron.Make(root.transform, name + " hooks", IronMat(), k.layer, false);
                _lhOwnMeshes.Add(hookObj.GetComponent<MeshFilter>().sharedMesh);
            }
            TowerLadderStowed stowed = go.AddComponent<TowerLadderStowed>();
            if (stowed != null)
            {
                stowed.rig = rig;
                stowed.description = "ladder (stowed)";
            }
            LadderClickBox(go, k.btn);
            return root;
        }

        // A trapdoor with its ladder, both the let-down and the stowed form,
        // wired into one saved rig. Returns a short description.
        private string LhHatchLadder(LhSet k, LadderKeeper keeper, string key, string label, float A, float r0, float r1, float hw, float yLow, float yHi, float rFoot, float rHead, Vector3 top, Vector3 bottom, Vector3 stowAt, Vector3 stowIn, bool hooks, float rWall)
        {
            // One group string names the hatch for the lid, rig.trapGroup and LadderRig.ByTrap.
            string group = k.gp + "hatch." + key;
            LhHatchLid(k, group, yHi, A, r0, r1, hw);
            Vector3 radial = LhPol(1f, A, 0f);
            Vector3 side = Vector3.Cross(Vector3.up, radial);
            // The head stands 0.95 m above the hatch level, so the ladder rises past the opening.
            GameObject down = LhLadderDown(k, label, radial * rFoot + Vector3.up * yLow, radial * rHead + Vector3.up * (yHi + 0.95f), side, top, bottom);
            // The straight foot-to-head distance. With rFoot 1.0, rHead 1.5, yLow 0 and yHi 3.05,
            // the rise is 4.0 and the run 0.5, giving sqrt(16.25) ≈ 4.03 m.
            float length = (radial * (rHead - rFoot) + Vector3.up * (yHi + 0.95f - yLow)).magnitude;
            var rig = new LadderRig
            {
                name = label,
                down = down,
                trapGroup = group,
                saveKey = "MartelloTower.Ladder.lh" + k.gp.Substring(3, 1) + "." + key
            };
            keeper.rigs.Add(rig);
            // Every TowerLadder under the let-down ladder, including inactive ones, is tied to the
            // rig and given a click box.
            foreach (TowerLadder t in down.GetComponentsInChildren<TowerLadder>(true))
                t.rig = rig;
            foreach (TowerLadder t in down.GetComponentsInChildren<TowerLadder>(true))
                LadderClickBox(t.gameObject, k.btn);
            // The folded ladder's across axis is horizontal and square to stowIn.
            rig.stowed = LhFoldedLadder(k, label, stowAt, stowIn, Vector3.Cross(Vector3.up, stowIn).normalized, length, rig, hooks);
            LhLadderGuard guard = rig.stowed.AddComponent<LhLadderGuard>();
            guard.frame = k.frame;
            guard.rig = rig;
            // The guard gets a height band from LhBeamClear below yLow to 1 m below yHi, and the
            // radius rWall.
            guard.yLo = yLow - LhBeamClear;
            guard.yHi = yHi - 1f;
            guard.rMax = rWall;
            // Apply runs only after both the let-down and the stowed forms are set on the rig. A
            // later rig with the same group replaces this one in ByTrap.
            rig.Apply();
            LadderRig.ByTrap[group] = rig;
            // For example, this gives "label (4.0 m, through a hatch at 3.1 m)".
            return label + " (" + length.ToString("F1") + " m, through a hatch at " + yHi.ToString("F1") + " m)";
        }

        // A flat band facing inward, set `inset` in from the face at c.
        private static void LhGreenBand(LhMesh m, Vector3 c, Vector3 an, Vector3 outw, float hl, float y0, float y1, float inset)
        {
            // The band's plane is pulled inward from c by inset and spans ±hl along an. y0 and y1
            // are measured from c's height.
            Vector3 a = c - outw * inset;
            m.Flat(-outw, new[] { a - an * hl + Vector3.up * y0, a + an * hl + Vector3.up * y0, a + an * hl + Vector3.up * y1, a - an * hl + Vector3.up * y1 });
        }
    }
}
