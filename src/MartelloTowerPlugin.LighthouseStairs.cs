/*
 * Builds the lighthouse tower's timber interior: the lamp room's glazing grid and door sides with
 * an arched lintel and its stop, a wall stair and room floor for each floor, the gallery's treads,
 * joists and stone corbels, and a convex trigger marking the indoors. LhFloors walks the heights
 * in LhFl.Y, calling LhFlight from the previous height and then LhRoomFloor at the new one, so
 * each flight's top angle fixes where that room's stair-well opening ends. Most geometry is
 * appended to meshes held by the LhSet passed in. LhZone instead makes its own GameObject and
 * records its mesh in _lhOwnMeshes. BindLhSale binds the sale, price, save-number and fireplace
 * settings and hooks a handler that updates the board's price and sets _lhRebuild.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;


namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stays null until BindLhSale runs, and LhLocked reads false while it is null.
        /// </summary>
        ConfigEntry<bool> _lhSale;

        /// <summary>
        /// Fills the 1.90 m band from LhNearReach + 0.55 to + 2.45 above c, between offsets s0 and
        /// s1 along an, with cols by 3 glass quads. It then adds timber bars on the cols - 1 inner
        /// column lines and the 2 inner row lines; the outer edges get no bar here. With cols = 1
        /// this gives three panes about 0.633 m tall, no upright bar and two cross bars at the
        /// thirds.
        /// </summary>
        private static void LhLampLights(LhSet k, Vector3 c, Vector3 an, Vector3 outw, float s0, float s1, int cols)
        {
            float z0 = LhNearReach + 0.55f, z1 = LhNearReach + 2.45f;
            Vector3 up = Vector3.up;
            for (int j = 0; j < cols; j++)
                for (int i = 0; i < 3; i++)
                {
                    // Example with cols = 2, s0 = -1, s1 = 1: column 0 runs from -1 to 0 and
                    // column 1 from 0 to 1.
                    float a0 = Mathf.Lerp(s0, s1, j / (float)cols), a1 = Mathf.Lerp(s0, s1, (j + 1) / (float)cols);
                    float p0 = Mathf.Lerp(z0, z1, i / 3f), p1 = Mathf.Lerp(z0, z1, (i + 1) / 3f);
                    k.lglass.Both(outw, new[] { c + an * a0 + up * p0, c + an * a1 + up * p0, c + an * a1 + up * p1, c + an * a0 + up * p1 });
                }
            for (int j = 1; j < cols; j++)
            {
                float a = Mathf.Lerp(s0, s1, j / (float)cols);
                k.woodV.Beam(c + an * a + up * z0, c + an * a + up * z1, an * 0.02f, outw * TcT);
            }
            for (int i = 1; i < 3; i++)
            {
                float p = Mathf.Lerp(z0, z1, i / 3f);
                k.woodV.Beam(c + an * s0 + up * p, c + an * s1 + up * p, up * 0.02f, outw * TcT);
            }
        }

        // Each side of the door on the lamp room: a timber jamb running up the opening, a copper panel below the lights, the green band,
        // one column of lights and the glazing's collider; then the arched lintel and door, and the arch's stop inside the door's head.
        private void LhLampDoorSide(LhSet k, Vector3 c, Vector3 an, Vector3 outw, float half)
        {
            Vector3 up = Vector3.up;
            float y0 = LhNearReach + 0.55f, y1 = LhNearReach + 2.45f;
            // s = -1 and s = +1 mirror the same set of parts on either side of c along an.
            foreach (float s in new[] { -1f, 1f })
            {
                // The jamb sits at ±0.53 with a 3 cm half-width, so it covers 0.50 to 0.56 from
                // the centre line.
                k.woodV.Beam(c + an * (s * 0.53f) + up * LhNearReach, c + an * (s * 0.53f) + up * y1, an * 0.03f, outw * 0.04f);
                float e1 = s * 0.56f, e2 = s * (half - CreekFilm);
                float mid = (e1 + e2) * 0.5f, halfSpan = Mathf.Abs(e2 - e1) * 0.5f;
                // A copper panel 0.55 m tall fills LhNearReach up to y0, centred halfway between
                // them.
                k.copper.OBox(c + an * mid + up * ((LhNearReach + y0) * 0.5f), an * halfSpan, up * ((y0 - LhNearReach) * 0.5f), outw * 0.03f);
                LhGreenBand(k.green, c + an * mid, an, outw, halfSpan, LhNearReach, y0, 0.033f);
                LhLampLights(k, c, an, outw, Mathf.Min(e1, e2), Mathf.Max(e1, e2), 1);
                // The collider box covers the same y0..y1 band as the lights, with a 3 cm
                // half-depth along outw.
                k.col.OBox(c + an * mid + up * ((y0 + y1) * 0.5f), an * halfSpan, up * ((y1 - y0) * 0.5f), outw * 0.03f);
            }
            // The lintel: a segmental arch over the leaf, its head running up to LhNearReach + 2.45 - 0.02.
            float lhy = LhNearReach + 2.45f - 0.02f, lhh = lhy - LhNearReach;
            // The lintel height passed in is 2.45 - 0.02 = 2.43 m above LhNearReach; LhArchOf
            // returns the arch centre height yc and rise used by the spandrel, the door and the
            // stop.
            LhArchOf(lhh, out float yc, out float rise);
            LhSpandrel(k.woodV, k.woodV, k.woodV, c + up * LhNearReach, an, outw, -0.035f, 0.035f, 0.50f, yc, rise, lhy - LhNearReach + 0.02f);
            // The door is set 3.5 cm inward, facing -outw, and is 1 m wide and lhh tall. The
            // returned Transform is measured below; if it is null, the stop keeps its default
            // position.
            Transform ld = LhArchDoor(k, k.gp + "door.lamp", c + up * LhNearReach - outw * 0.035f, an, -outw, 1f, lhh, 90f);
            // The lamp door's stop: the door's tall pieces mark how far in the head sits, and the arch's frame starts 3 mm past it.
            try
            {
                Vector3 lhc = c + up * LhNearReach;
                // With lhIn = -0.035, the default stopAt is 0.025.
                float lhIn = -0.035f, stopAt = lhIn + 0.06f;          // the frame's own inner edge and the default start of the stop
                if (ld != null)
                {
                    // lhTopIn starts at float.MinValue, so it only changes when a tall piece is
                    // found. Multiplying by iw puts each mesh's corners into k.frame's local
                    // space, the same space as lhc.
                    float lhTopIn = float.MinValue; Matrix4x4 iw = k.frame.worldToLocalMatrix;
                    foreach (MeshFilter mf in ld.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (mf == null || mf.sharedMesh == null) continue;
                        Bounds b = mf.sharedMesh.bounds; Matrix4x4 mm = iw * mf.transform.localToWorldMatrix;
                        float zi = float.MaxValue, zo = float.MinValue, si = float.MinValue;
                        // The three low bits of i choose min or max on x, y and z, visiting all 8
                        // corners of the mesh's bounds.
                        for (int i = 0; i < 8; i++)
                        {
                            Vector3 q = mm.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z)) - lhc;
                            // zi and zo give the piece's height range above lhc; si is its
                            // furthest reach along outw.
                            float z = Vector3.Dot(q, up); zi = Mathf.Min(zi, z); zo = Mathf.Max(zo, z); si = Mathf.Max(si, Vector3.Dot(q, outw));
                        }
                        // Only pieces at least half the door height count as tall, here 1.215 m or
                        // more.
                        if (zo - zi >= 0.5f * lhh) lhTopIn = Mathf.Max(lhTopIn, si);
                    }
                    // The measured reach is used only when it lies strictly between lhIn and lhIn
                    // + CabP; otherwise the default stays. Example: tall pieces reaching 0.010
                    // outward give stopAt = 0.013.
                    if (lhTopIn > lhIn && lhTopIn < lhIn + CabP) stopAt = lhTopIn + 0.003f;
                }
                // The half-width of 0.5 matches the 0.50 given to LhSpandrel, so the stop follows
                // the same arch. Any exception in this block is logged as a warning and not
                // rethrown.
                LhArchStop(k.woodV, lhc, an, outw, 0.5f, yc, rise, stopAt);
            }
            catch (Exception e) { Logger.LogWarning("Tamarack: the lamp room door's stop - " + e.Message); }
        }

        // A segmental arch framed to the door's solid face (innermost edge at s0): two rising pieces, then the arch's front, back and underside.
        private static void LhArchStop(LhMesh m, Vector3 o, Vector3 an, Vector3 outw, float hw, float yc, float rise, float s0)
        {
            Vector3 up = Vector3.up;
            float toIn = 0.01f;                  // the rising pieces sit 10 mm inside the arch's half-width
            // With hw = 0.5, the two uprights sit at ±0.49 along an and 1.5 cm outward from s0,
            // rising from o to the arch centre height yc. Their last argument differs per side by
            // ±LhBeamClear.
            foreach (float s in new[] { -1f, 1f })
                m.Timber(o + an * (s * (hw + toIn - 0.02f)) + outw * (s0 + 0.015f),
                         o + an * (s * (hw + toIn - 0.02f)) + up * yc + outw * (s0 + 0.015f), an * 0.02f, outw * 0.015f, 0.2f + LhBeamClear * s);
            // P traces a half-ellipse centred yc above o, with semi-axes hw + add along an and
            // rise + add upward. t = 0 is the +an side, π/2 the crown and π the -an side; z is the
            // offset along outw.
            Func<float, float, float, Vector3> P = (t, add, z) => o + an * ((hw + add) * Mathf.Cos(t)) + up * (yc + (rise + add) * Mathf.Sin(t)) + outw * z;
            // UV scales the along-an distance by 1.08 and the height by PierTop.
            Func<Vector3, Vector2> UV = p => new Vector2(Vector3.Dot(p - o, an) / 1.08f, Vector3.Dot(p - o, up) / PierTop);
            // 16 segments of π/16 (11.25°) each make up the half-ellipse.
            int segs = 16;
            for (int i = 0; i < segs; i++)
            {
                float a0 = Mathf.PI * i / segs, a1 = Mathf.PI * (i + 1) / segs;
                // The front face is a 4 cm band between add = -0.03 and add = +0.01 in the plane
                // s0, facing -outw. fb copies it 3 cm further out, facing outw, giving a piece 3
                // cm thick.
                Vector3[] fr = { P(a0, -0.03f, s0), P(a1, -0.03f, s0), P(a1, 0.01f, s0), P(a0, 0.01f, s0) };
                Vector3[] fb = { fr[0] + outw * 0.03f, fr[1] + outw * 0.03f, fr[2] + outw * 0.03f, fr[3] + outw * 0.03f };
                m.Poly(fr, null, new[] { UV(fr[0]), UV(fr[1]), UV(fr[2]), UV(fr[3]) }, -outw);
                m.Poly(fb, null, new[] { UV(fb[0]), UV(fb[1]), UV(fb[2]), UV(fb[3]) }, outw);
                // The underside strip runs along the inner edge, add = -0.03, from s0 to s0 +
                // 0.03. Its normal points from the arc toward the ellipse centre at the segment's
                // mid-angle, and its V is the arc angle times hw over PierTop.
                Vector3[] fm = { P(a0, -0.03f, s0), P(a1, -0.03f, s0), P(a1, -0.03f, s0 + 0.03f), P(a0, -0.03f, s0 + 0.03f) };
                Vector3 fmn = -(an * Mathf.Cos((a0 + a1) * 0.5f) + up * Mathf.Sin((a0 + a1) * 0.5f));
                m.Poly(fm, null, new[] { new Vector2(LhBeamClear, a0 * hw / PierTop), new Vector2(LhBeamClear, a1 * hw / PierTop), new Vector2(0.3277778f, a1 * hw / PierTop), new Vector2(0.3277778f, a0 * hw / PierTop) }, fmn);
            }
        }

        // A convex trigger between two rings (radius r0 at y0, r1 at y1) that marks the inside of the tower.
        private void LhZone(Transform frame, string name, int N, float r0, float y0, float r1, float y1)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(frame, false);
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            go.layer = 2;
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            // Vertices are interleaved: 2i is on the lower ring (r0, y0) and 2i + 1 on the upper
            // ring (r1, y1), spaced 360/N degrees apart, so N = 8 gives 45°.
            for (int i = 0; i < N; i++)
            {
                float a = i * 360f / N;
                verts.Add(LhPol(r0, a, y0));
                verts.Add(LhPol(r1, a, y1));
            }
            for (int i = 0; i < N; i++)
            {
                // j wraps to 0 for the last side, closing the ring.
                int j = (i + 1) % N;
                tris.AddRange(new[] { 2 * i, 2 * j, 2 * i + 1, 2 * j, 2 * j + 1, 2 * i + 1 });
            }
            // Each cap is a fan of N - 2 triangles, from vertex 0 on the bottom and vertex 1 on
            // the top, wound in opposite orders so each cap faces outward.
            for (int i = 1; i < N - 1; i++)
            {
                tris.AddRange(new[] { 0, 2 * (i + 1), 2 * i });
                tris.AddRange(new[] { 1, 2 * i + 1, 2 * (i + 1) + 1 });
            }
            Mesh mesh = new Mesh { name = "tamarack lighthouse " + name };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            _lhOwnMeshes.Add(mesh);
            MeshCollider mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = mesh;
            // Unity requires a MeshCollider to be convex before it can act as a trigger.
            mc.convex = true;
            mc.isTrigger = true;
            go.AddComponent<TowerIndoors>();
        }

        // Each floor in turn: the flight up the wall from the floor below, then the room's floor, and a line for the log.
        private string LhFloors(LhSet k)
        {
            // yPrev starts at 0, so the first flight rises from the ground.
            float yPrev = 0f;
            List<string> parts = new List<string>();
            for (int fl = 0; fl < LhFl.Y.Length; fl++)
            {
                float y = LhFl.Y[fl];
                float a0 = LhFl.A[fl];
                float dA = LhFl.DA;
                // At least 2 steps. Example: a 3.0 m rise with a STEP of 0.2 gives nT = 15 and
                // aTop = a0 + 14·dA.
                int nT = Mathf.Max(2, Mathf.RoundToInt((y - yPrev) / LhFl.STEP));
                float aTop = a0 + (nT - 1) * dA;
                LhFlight(k, yPrev, y, a0, nT, dA);
                // The stair-well opening starts HEAD_FROM steps past a0 and ends at aTop, the
                // flight's last tread angle.
                float o0 = a0 + LhFl.HEAD_FROM * dA;
                float r0 = LhRIn(y) - LhFl.WIDE - CreekFilm;
                LhRoomFloor(k, y, o0, aTop, r0);
                // The last entry in LhFl.Y is labelled as the top room; the others are numbered
                // from 1.
                parts.Add((fl + 1 < LhFl.Y.Length ? "floor " + (fl + 1) : "the top room (the old landing)") + " at " + y.ToString("F1") + " m (" + (nT - 1) + " treads up from " + yPrev.ToString("F1") + ", " + a0.ToString("F0") + " to " + aTop.ToString("F0") + " degrees)");
                yPrev = y;
            }
            return "rooms up the tower, each stair along the wall: " + string.Join(", ", parts.ToArray());
        }

        // One flight along the wall from yb to yt: treads with their stringer, banister posts and handrail, the rail's collider and the ramp underfoot.
        private static void LhFlight(LhSet k, float yb, float yt, float a0, int nT, float dA)
        {
            // Treads stand at yb + (i + 1)·rise for i up to nT - 2, so the last step up onto the
            // floor at yt has no tread.
            float rise = (yt - yb) / nT;
            float aTop = a0 + (nT - 1) * dA;
            // The seed is the base height in decimetres, so board patterns vary from flight to
            // flight.
            int seed = Mathf.RoundToInt(yb * 10f);
            Func<float, float> inner = yy => LhRIn(yy) - LhFl.WIDE;
            // At a0 this gives yb + rise, the first tread; a0 - dA gives yb. The result is clamped
            // to yb..yt.
            Func<float, float> yAt = ang => Mathf.Clamp(yb + rise * ((ang - a0) / dA + 1f), yb, yt);
            for (int i = 0; i + 1 < nT; i++)
            {
                // Each tread spans 1.1·dA, so it overlaps the next by a tenth of a step.
                float s0 = a0 + i * dA, s1 = s0 + dA * 1.1f;
                float y = yb + (i + 1) * rise;
                float ri = inner(y), ro = LhRIn(y - CreekFilm) + CreekFilm;
                // The fifth point, at the middle of the outer edge, keeps that edge closer to the
                // curved wall.
                Vector3[] tread = { LhPol(ri, s0, y), LhPol(ri, s1, y), LhPol(ro, s1, y), LhPol(ro, (s0 + s1) * 0.5f, y), LhPol(ro, s0, y) };
                LhMesh t = new LhMesh(1f, k.treadCol);
                t.Board(tread, Vector3.up, CreekFilm, LhPol(1f, (s0 + s1) * 0.5f, 0f), i * 3 + i / 4 + seed, (i * 37 + seed * 11) % 100 / 100f);
                AppendMesh(k.boardsV, t);
                // A stringer piece 15 cm under this tread runs to the same spot under the next
                // one.
                k.woodV.Beam(LhPol(ri + 0.04f, s0, y - 0.15f), LhPol(inner(y + rise) + 0.04f, s0 + dA, y + rise - 0.15f), Vector3.up * 0.1f, LhPol(0.04f, s0 + dA * 0.5f, 0f));
            }
            // Posts 0.92 m tall stand on every other tread, at its mid-angle.
            for (int i = 0; i + 1 < nT; i += 2)
            {
                float a = a0 + (i + 0.5f) * dA;
                float y = yb + (i + 1) * rise;
                Vector3 p = LhPol(inner(y) + 0.06f, a, y);
                k.woodV.Beam(p, p + Vector3.up * 0.92f, Vector3.up * 0.0001f + LhPol(0.03f, a, 0f), Vector3.Cross(Vector3.up, LhPol(0.03f, a, 0f)));
            }
            // There are nT - 2 rail pieces, each joining post-top height on one tread to the next.
            for (int i = 0; i + 2 < nT; i++)
            {
                float a = a0 + (i + 0.5f) * dA;
                float y = yb + (i + 1) * rise;
                k.woodV.Beam(LhPol(inner(y) + 0.06f, a, y + 0.92f), LhPol(inner(y + rise) + 0.06f, a + dA, y + rise + 0.92f), Vector3.up * 0.03f, LhPol(0.035f, a + dA * 0.5f, 0f));
            }
            List<Vector3> rail = new List<Vector3>();
            // Rail collider points every 4°, from two steps past a0 to 6° short of aTop.
            for (float a = a0 + 2f * dA; a <= aTop - 6f; a += 4f)
            {
                float y = yAt(a);
                rail.Add(LhPol(inner(y) + 0.02f, a, y));
            }
            LhRailBand(k.col, rail, 1.05f);
            // The ramp collider is made of 3° strips from a0 - dA, which is ground height, up to
            // aTop. Each strip has a top face and a downward face 12 cm below, spanning from the
            // tread's inner edge to 3 cm short of the wall.
            for (float a = a0 - dA; a < aTop - 0.01f; a += 3f)
            {
                float b = Mathf.Min(aTop, a + 3f);
                float ya = yAt(a), yz = yAt(b);
                Vector3[] q = { LhPol(inner(ya) + CreekFilm, a, ya), LhPol(LhRIn(ya) - 0.03f, a, ya), LhPol(LhRIn(yz) - 0.03f, b, yz), LhPol(inner(yz) + CreekFilm, b, yz) };
                k.rampCol.Poly(q, null, null, Vector3.up);
                Vector3 dn = Vector3.down * 0.12f;
                k.rampCol.Poly(new[] { q[0] + dn, q[1] + dn, q[2] + dn, q[3] + dn }, null, null, Vector3.down);
            }
        }

        // A room's floor at y: the boards over and under, the guard rail round the stair well, the joists and the ledger round the wall.
        private void LhRoomFloor(LhSet k, float y, float o0, float o1, float r0)
        {
            // When _bundle is non-null, both faces go to floorB; otherwise the top goes to boards
            // and the underside to boardsV.
            LhMesh top = _bundle != null ? k.floorB : k.boards;
            LhMesh under = _bundle != null ? k.floorB : k.boardsV;
            float yu = y - CreekFilm;
            float rOut = LhRIn(y - LhBeamClear) + 0.1f;
            LhDisc(top, y, new[] { 0f, r0, rOut }, true, o0, o1, r0, rOut, CreekFilm);
            LhDisc(under, yu, new[] { 0f, r0, rOut }, false, o0, o1, r0, rOut, 0f);

            List<Vector3> rail = new List<Vector3>();
            // oEnd reaches past o0 by the angle a 3 cm arc makes at r0; for r0 = 2 that is about
            // 0.86°.
            float oEnd = o0 - 0.03f / r0 * Mathf.Rad2Deg;
            // Rail points run every 5° from o1 - 5.25 down to just past o0 + 3, then oEnd. After
            // that, nG points run straight out to the wall, spaced about LhBeamClear apart.
            for (float a = o1 - 5.25f; a > o0 + 3f; a -= 5f)
                rail.Add(LhPol(r0 - 0.03f, a, y));
            rail.Add(LhPol(r0 - 0.03f, oEnd, y));
            float rWall = LhRIn(y) - 0.04f;
            Vector3 g0 = rail[rail.Count - 1], g1 = LhPol(rWall, oEnd, y);
            int nG = Mathf.Max(1, Mathf.RoundToInt((g1 - g0).magnitude / LhBeamClear));
            for (int i = 1; i <= nG; i++)
                rail.Add(Vector3.Lerp(g0, g1, i / (float)nG));
            for (int i = 0; i < rail.Count; i++)
            {
                // Posts stand at every third point, at the last point by the wall, and at the
                // corner where the rail turns toward the wall.
                if (i % 3 == 0 || i == rail.Count - 1 || i == rail.Count - 1 - nG)
                    k.woodV.Beam(rail[i], rail[i] + Vector3.up * 0.95f, Vector3.right * 0.03f, Vector3.forward * 0.03f);
                if (i + 1 < rail.Count)
                {
                    Vector3 sd = Vector3.Cross(Vector3.up, rail[i + 1] - rail[i]).normalized;
                    // Top rail at 0.95 m and a middle rail at 0.5 m.
                    k.woodV.Beam(rail[i] + Vector3.up * 0.95f, rail[i + 1] + Vector3.up * 0.95f, Vector3.up * 0.03f, sd * 0.035f);
                    k.woodV.Beam(rail[i] + Vector3.up * 0.5f, rail[i + 1] + Vector3.up * 0.5f, Vector3.up * 0.02f, sd * 0.02f);
                }
            }
            LhRailBand(k.col, rail, 1.05f);

            // Joists hang 11 cm below the floor's underside.
            float jy = yu - 0.11f, rj = LhRIn(yu) + CreekFilm;
            Vector3 jh = Vector3.up * 0.11f;
            Func<float, Vector3> across = ang => LhPol(1f, ang + 90f, 0f);
            // Two trimmer joists run along the opening's edges o0 and o1, each set 6 cm to the
            // outside of the opening.
            k.joist.Timber(LhPol(LhStrength - 0.05f, o0, jy) - across(o0) * 0.06f, LhPol(rj, o0, jy) - across(o0) * 0.06f, jh, across(o0) * 0.06f, 0.11f);
            k.joist.Timber(LhPol(LhStrength - 0.05f, o1, jy) + across(o1) * 0.06f, LhPol(rj, o1, jy) + across(o1) * 0.06f, jh, across(o1) * 0.06f, 0.31f);
            float span = o1 - o0;
            // The rim round the opening is cut into at least 2 pieces of at most 7.5° each. The
            // first and last pieces are extended 0.5° past the opening's ends.
            int nRim = Mathf.Max(2, Mathf.CeilToInt(span / 7.5f));
            for (int i = 0; i < nRim; i++)
            {
                float b0 = o0 + span * i / nRim - (i == 0 ? 0.5f : 0f);
                float b1 = o0 + span * (i + 1) / nRim + (i == nRim - 1 ? 0.5f : 0f);
                k.joist.Timber(LhPol(r0 - 0.06f, b0, jy), LhPol(r0 - 0.06f, b1, jy), jh, LhPol(0.06f, (b0 + b1) * 0.5f, 0f), 0.5f + CreekFilm * i);
            }
            // 16 radial joists are placed every 22.5°, half a step off o0, skipping any within 6°
            // of either opening edge. Those that LhInArc places in o0..o1 end 12 cm inside r0; the
            // rest run out to rj.
            for (int i = 0; i < 16; i++)
            {
                float a = o0 + 22.5f * (i + 0.5f);
                if (Mathf.Abs(Mathf.DeltaAngle(o0, a)) < 6f || Mathf.Abs(Mathf.DeltaAngle(o1, a)) < 6f) continue;
                float end = LhInArc(a, o0, o1) ? r0 - 0.12f : rj;
                k.joist.Timber(LhPol(LhStrength - 0.05f, a, jy), LhPol(end, a, jy), jh, across(a) * LhInFW, Mathf.Repeat(a * 0.013f, 1f));
            }
            // A central cylinder of radius LhStrength runs from LhBeamClear below the underside up
            // to 1 mm under it.
            k.joist.Cyl(new Vector3(0f, yu - LhBeamClear, 0f), new Vector3(0f, yu - 0.001f, 0f), LhStrength, 24);

            float rl = LhRIn(yu) - 0.12f, rw = LhRIn(yu) + 0.04f, yl = yu - LhBeamClear;
            float gap = 0.12f / rw * Mathf.Rad2Deg;
            float l0 = o1 + gap;
            // The ledger covers the wall outside the opening, leaving a 12 cm arc gap at each end.
            // Example: o0 = 30, o1 = 120 and a 2° gap give l0 = 122 and lSpan = 266.
            float lSpan = Mathf.Repeat(o0 - gap - l0, 360f);
            int nL = Mathf.Max(1, Mathf.CeilToInt(lSpan / 7.5f));
            for (int i = 0; i < nL; i++)
            {
                float b0 = l0 + lSpan * i / nL, b1 = l0 + lSpan * (i + 1) / nL;
                // V is the arc length at rl divided by LhChimBreastX.
                float v0 = b0 * Mathf.Deg2Rad * rl / LhChimBreastX, v1 = b1 * Mathf.Deg2Rad * rl / LhChimBreastX;
                k.joist.Poly(new[] { LhPol(rl, b0, yl), LhPol(rl, b1, yl), LhPol(rl, b1, yu), LhPol(rl, b0, yu) },
                    new[] { -LhPol(1f, b0, 0f), -LhPol(1f, b1, 0f), -LhPol(1f, b1, 0f), -LhPol(1f, b0, 0f) },
                    new[] { new Vector2(0.5f, v0), new Vector2(0.5f, v1), new Vector2(0.6171875f, v1), new Vector2(0.6171875f, v0) },
                    -LhPol(1f, (b0 + b1) * 0.5f, 0f));
                k.joist.Poly(new[] { LhPol(rl, b0, yl), LhPol(rw, b0, yl), LhPol(rw, b1, yl), LhPol(rl, b1, yl) }, null,
                    new[] { new Vector2(0.7f, v0), new Vector2(0.7625f, v0), new Vector2(0.7625f, v1), new Vector2(0.7f, v1) },
                    Vector3.down);
            }
            foreach (float a in new[] { l0, l0 + lSpan })
            {
                Vector3 nrm = across(a);
                // The start cap's normal is flipped so both end caps face away from the ledger.
                if (a == l0) nrm = -nrm;
                k.joist.Flat(nrm, new[] { LhPol(rl, a, yl), LhPol(rw, a, yl), LhPol(rw, a, yu), LhPol(rl, a, yu) });
            }
        }

        // The gallery round the lamp room: the treads, the joists and ring beam under them, and the stone corbels below.
        private static void LhGalleryWood(LhSet k)
        {
            float pOut = LhNearReach, pIn = pOut - CreekFilm, railY = pIn - 0.11f, zBot = pIn - TcY1;
            float railR = 3.91f;               // the treads' outer edge
            float railOut = railR - 0.09f;     // the ring beam just inside it
            int treadSegs = 96, stageSegs = 24;
            float apoBox = LhK.LAN * Mathf.Cos(Mathf.PI / 8f); // edge-to-edge across the deck's eight flat sides
            for (int i = 0; i < treadSegs; i++)
            {
                // 96 wedges of 3.75° each start at 22.5°, giving 12 per 45° side. For example, a0
                // = 22.5 and 63.75 both give m = 45, while a0 = 67.5 gives m = 90.
                float a0 = 22.5f + 360f * i / treadSegs, a1 = a0 + 3.75f;
                // Each wedge starts on the flat side of the octagon it sits against and runs out to the round outer edge;
                // m is the centre-line of the wedge's nearest face.
                float m = 45f * Mathf.Floor((a0 - 22.5f + 0.001f) / 45f) + 45f;
                // apoBox / cos of the angle from m is the distance to a straight line that lies
                // apoBox from the centre, square to direction m. This keeps each wedge's inner
                // edge on the straight side.
                Func<float, float> Ro = t => apoBox / Mathf.Cos(Mathf.DeltaAngle(m, t) * Mathf.Deg2Rad);
                Vector3[] sq = { LhPol(Ro(a0), a0, pOut), LhPol(railR, a0, pOut), LhPol(railR, a1, pOut), LhPol(Ro(a1), a1, pOut) };
                k.gal.Board(sq, Vector3.up, CreekFilm, LhPol(1f, (a0 + a1) * 0.5f, 0f), i * 3 + i / 4 + 1, (i * 37 + 13) % 100 / 100f);
            }
            for (int i = 0; i < stageSegs; i++)
            {
                // 24 radial joists every 15° from 7.5° run from 2.95 out to railOut, each with a
                // ring-beam piece reaching to the next joist's angle.
                float a0 = 7.5f + 360f * i / stageSegs, a1 = a0 + 15f;
                Vector3 tb = LhPol(1f, a0, 0f), ee = LhPol(1f, a0 + 90f, 0f);
                k.joist.Timber(LhPol(2.95f, a0, railY), LhPol(railOut, a0, railY), Vector3.up * 0.11f, ee * LhInFW, Mathf.Repeat(a0 * 0.017f, 1f));
                k.joist.Timber(LhPol(railOut, a0, railY), LhPol(railOut, a1, railY), Vector3.up * 0.11f, LhPol(CreekFilm, (a0 + a1) * 0.5f, 0f), Mathf.Repeat(0.37f * i, 1f));
                // 26 cm wide stone corbels 3.16 m out, reaching 55 cm down from under the joists.
                Vector3 corbel = LhPol(3.16f, a0, 0f);
                float bLo = zBot - 0.55f;
                LhStone(k, new[] { corbel - ee * 0.13f + Vector3.up * bLo, corbel + ee * 0.13f + Vector3.up * bLo, corbel + ee * 0.13f + Vector3.up * zBot, corbel - ee * 0.13f + Vector3.up * zBot }, tb, 0f, 0.56f);
            }
        }

        /// <summary>
        /// False whenever the option is off or unbound, or no board exists; true only while the
        /// board reports it is not yet purchased.
        /// </summary>
        internal bool LhLocked => _lhSale != null && _lhSale.Value && _lhPb != null && !_lhPb.isPurchased();

        private void BindLhSale(string S)
        {
            _lhSale = Config.Bind(S, "Lighthouse for sale", true, "Dalkey Lighthouse (Light 1) is bought like a house: its main door shut, the for sale board on it, until it is paid; once yours, the door stands open and things left in the tower and the cabin are kept in the save. Off: its door stands open to anyone.");
            _lhPrice = Config.Bind(S, "Lighthouse price in gold", 600, new ConfigDescription("What the board on the main door asks, in gold.", new AcceptableValueRange<int>(1, 100000)));
            _lhNumberCfg = AlveLia.SaveBlock.Fresh(Config, S, "Lighthouse save number", 1252, "Dalkey Lighthouse");
            _logs = Config.Bind(S, "Keeper's fireplace logs", 4, new ConfigDescription("How many logs the keeper's fireplace holds at once.", new AcceptableValueRange<int>(1, 12)));
            _hoursPerLog = Config.Bind(S, "Keeper's fireplace hours a log", 3f, new ConfigDescription("How many game hours one log burns in the keeper's fireplace.", new AcceptableValueRange<float>(0.5f, 24f)));
            // The handler fires for every setting in this config and compares entries by
            // reference. Changes to other settings, including the save number, do not set
            // _lhRebuild.
            Config.SettingChanged += (s, e) =>
            {
                // A new price goes straight onto the board. Each of these settings also flags a rebuild.
                if (e.ChangedSetting == _lhPrice && _lhPb != null) _lhPb.price = _lhPrice.Value;
                if (e.ChangedSetting == _lhSale || e.ChangedSetting == _lhPrice || e.ChangedSetting == _logs || e.ChangedSetting == _hoursPerLog) _lhRebuild = true;
            };
        }
    }
}
