/*
 * Builds a lighthouse tower with a keeper's cabin on the terrain, and reports on what it built.
 * LhKeeper samples ground heights in a frame turned to face the main door: it tries rays around
 * the round tower and a grid over the cabin. From these it picks the two floor levels and creates
 * a frame object under _lhGo, so every later height is measured from the tower floor. It then
 * fills the LhMesh buffers of one set with the shell, openings, floors, gallery, lantern and roof,
 * and turns them into objects and colliders. It adds ladders, fireplace, door, indoors and
 * lantern, most of these inside try blocks, and each stage adds a clause to the returned summary.
 * AppendMesh merges one mesh buffer into another.
 */
namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BepInEx.BaseUnityPlugin
    {
        // the lighthouse fireplace's stock (bound in BindLhSale)
        BepInEx.Configuration.ConfigEntry<int> _logs;
        /// <summary>
        /// Copied into each built fireplace's hoursPerLog, as _logs is into its logsHeld.
        /// </summary>
        BepInEx.Configuration.ConfigEntry<float> _hoursPerLog;

        /// <summary>
        /// at holds the world x in at.x and the world z in at.y, and door is a yaw in degrees that
        /// turns the whole local frame. sale selects the "lh.1." or "lh.2." set prefix. The method
        /// returns the summary line, or a "not built" line if either footprint found no ground.
        /// </summary>
        private string LhKeeper(UnityEngine.Transform root, string name, UnityEngine.Vector2 at, float door, int layer, bool sale)
        {
            UnityEngine.Quaternion r = UnityEngine.Quaternion.Euler(0f, door, 0f);
            // Maps a local (x, z) through the door rotation and onto the site, then asks LhGround
            // for the height there; NaN means no ground, and callers skip it.
            System.Func<float, float, float> g = (float x, float z) => {
                UnityEngine.Vector3 o = r * new UnityEngine.Vector3(x, 0f, z);
                return LhGround(root, at.x + o.x, at.y + o.z);
            };
            float minT = float.MaxValue;
            float maxT = float.MinValue;
            float minC = float.MaxValue;
            float maxC = float.MinValue;
            // Tower footprint sampling: for each k, a ray at k*10 degrees is tried at radii 0, 2,
            // 3.5 and 4.9, and the lowest and highest ground found are kept.
            for (int k = 0; k < StoreTrout; k++)
            {
                foreach (float rr in new float[]
                {
                    0f,
                    2f,
                    3.5f,
                    4.9f
                })
                {
                    float ang = k * 10f;
                    float gr = g(LhPol(rr, ang, 0f).x, LhPol(rr, ang, 0f).z);
                    if (!float.IsNaN(gr))
                    {
                        minT = UnityEngine.Mathf.Min(minT, gr);
                        maxT = UnityEngine.Mathf.Max(maxT, gr);
                    }
                }
            }
            // Cabin footprint sampling on a grid of 9 columns and StoreBarrel+1 rows. x runs from
            // -3.8 (x0=0) to 3.8 (x0=8), and z runs from 3.1 to 3.1+9.6=12.7 at z0=StoreBarrel, in
            // front of the tower.
            for (int x0 = 0; x0 <= 8; x0++)
            {
                for (int z0 = 0; z0 <= StoreBarrel; z0++)
                {
                    float x = -3.8f + 7.6f * x0 / 8f;
                    float z = 3.1f + 9.6f * z0 / StoreBarrel;
                    float gr = g(x, z);
                    if (!float.IsNaN(gr))
                    {
                        minC = UnityEngine.Mathf.Min(minC, gr);
                        maxC = UnityEngine.Mathf.Max(maxC, gr);
                    }
                }
            }
            // A max still at float.MinValue means no sample in that footprint found ground, so
            // nothing is created.
            if (maxT == float.MinValue || maxC == float.MinValue)
            {
                return name + ": not built (no ground found at (" + at.x.ToString("F0") + ", " + at.y.ToString("F0") + "))";
            }
            // Each floor sits 0.15 m above the highest ground under it. If the two floors differ
            // by more than 1 m, only the lower one is raised, so neither floor goes under its
            // ground. For example, maxT=2.0 and maxC=3.5 give fT=2.15 and fC=3.65, and fT is then
            // lifted to 2.65, so dz=1.0.
            float fT = maxT + 0.15f;
            float fC = maxC + 0.15f;
            if (fC < fT - 1f)
            {
                fC = fT - 1f;
            }
            if (fT < fC - 1f)
            {
                fT = fC - 1f;
            }
            // dz is the cabin floor's height over the tower floor. The frame's origin is at the
            // tower floor, so every local y below is relative to fT.
            float dz = fC - fT;
            UnityEngine.Transform frame = new UnityEngine.GameObject(name).transform;
            frame.SetParent(_lhGo.transform, false);
            frame.localPosition = new UnityEngine.Vector3(at.x, fT, at.y);
            frame.localRotation = r;
            // Ground height under a local point, relative to the tower floor; where there is no
            // ground it uses a world height of -1.
            System.Func<float, float, float> floorY = (float x, float z) => {
                float gr = g(x, z);
                return (float.IsNaN(gr) ? -1f : gr) - fT;
            };
            LhPaints2();
            LhSet s = LhNewSet(frame, layer, sale ? "lh.1." : "lh.2.");
            LhMesh solid = s.col;
            LhMesh stone = s.stone;
            LhMesh stoneV = s.stoneV;
            LhMesh boards = s.boards;
            LhMesh boardsV = s.boardsV;
            LhMesh wood = s.wood;
            LhMesh woodV = s.woodV;
            LhMesh copper = s.copper;
            LhMesh copperV = s.copperV;
            LhMesh tiles = s.tiles;
            LhMesh iron = s.iron;
            LhMesh soot = s.soot;
            System.Collections.Generic.List<string> said = s.said;
            // The outer shell starts LhGlowDeg below the lowest ground sampled under either
            // footprint, so it reaches into the terrain.
            float footY = UnityEngine.Mathf.Min(minT, minC) - fT - LhGlowDeg;
            float plLo = UnityEngine.Mathf.Min(0f, dz);
            float plHi = UnityEngine.Mathf.Max(0f, dz) + StoreWallPegUp;
            // Openings as angle, width, bottom, top, sill and glass. The first is the passage to
            // the cabin: it spans from the lower to the higher of the two floors, plus
            // StoreWallPegUp, whether the cabin lies up or down.
            System.Collections.Generic.List<LhOp> tower = new System.Collections.Generic.List<LhOp>
            {
                new LhOp(0f, 0.8f, plLo, plHi, false, false),
                new LhOp(140f, 0.3f, 5f, 6f, true, true),
                new LhOp(260f, 0.3f, 9.5f, 10.5f, true, true),
                new LhOp(20f, 0.3f, 13.5f, 14.5f, true, true),
                new LhOp(90f, 0.6f, 17.1f, 18.7f, true, true),
                new LhOp(270f, 0.6f, 17.1f, 18.7f, true, true)
            };
            LhShell(s.ext, true, footY, 19.95f, tower, LhK.EXT_UR, LhK.EXT_U, LhK.EXT_V);
            // The inner brick shell starts at floor level 0, so each opening's bottom is clamped
            // to 0. The outer shell starts at footY instead.
            System.Collections.Generic.List<LhOp> innerOps = new System.Collections.Generic.List<LhOp>();
            foreach (LhOp op in tower)
            {
                innerOps.Add(new LhOp(op.a, op.w, UnityEngine.Mathf.Max(0f, op.y0), op.y1, op.sill, op.glass));
            }
            LhShell(s.brick, false, 0f, LhK.CEIL, innerOps, LhK.BRICK_UR, 3.76f, 3.6f);
            foreach (LhOp op2 in tower)
            {
                // Only the openings at 90 and 270 degrees also add their reveals to the solid
                // collider.
                LhReveals(s.brick, s.wglass, op2.a == 90f || op2.a == 270f ? solid : null, op2, _bundle == null);
                if (op2.glass)
                {
                    LhWinFrame(s, op2);
                    LhTowerSurround(s, op2);
                }
                if (op2.sill && _bundle != null)
                {
                    LhRevealSill(s, op2);
                }
            }
            // Rounds the plinth top up to a multiple of 0.35 m: dz=0.6 gives ceil(1.1/0.35)=4 and
            // a plinth top of 1.4.
            float plinthTop = UnityEngine.Mathf.Ceil((dz + 0.5f) / 0.35f) * 0.35f;
            LhTowerPlinth(s, footY, plinthTop);
            LhDisc(stone, 0f, new float[]
            {
                0f,
                LhRIn(0f)
            }, true, 0f, 0f, 0f, 0f, 0f);
            // Steps are only built when the floors differ by more than 0.05 m. There are at least
            // 2 steps, each rising about 0.18 m, across the 1.2 m from z=3.85 to 5.05. For
            // example, dz=1.0 gives ceil(5.56)=6 steps, each 0.2 m deep. Each block runs down to
            // 0.4 m below the lower of its own top and the lower floor.
            if (UnityEngine.Mathf.Abs(dz) > 0.05f)
            {
                int n = UnityEngine.Mathf.Max(2, UnityEngine.Mathf.CeilToInt(UnityEngine.Mathf.Abs(dz) / 0.18f));
                float sl = 1.2000003f / n;
                for (int i = 0; i < n; i++)
                {
                    float y1 = dz * (i + 1) / n;
                    float y0 = UnityEngine.Mathf.Min(y1, UnityEngine.Mathf.Min(0f, dz));
                    stone.Box(new UnityEngine.Vector3(-0.8f, y0 - 0.4f, 3.85f + i * sl), new UnityEngine.Vector3(0.8f, y1, 3.85f + (i + 1) * sl));
                }
                // When the cabin is lower, a slab at cabin level fills the gap from z=3 to 3.85 in
                // front of the steps. The walkable ramp then runs the other way, from the cabin
                // level up to the tower floor.
                if (dz < 0f)
                {
                    stone.Box(new UnityEngine.Vector3(-0.8f, dz - 0.4f, 3f), new UnityEngine.Vector3(0.8f, 0f, 3.85f));
                }
                if (dz < 0f)
                {
                    LhRamp(frame, "passage steps walk", new UnityEngine.Vector3(0f, dz + 0.01f, 5.05f), new UnityEngine.Vector3(0f, 0f, 3.85f), UnityEngine.Vector3.right, 1.5500001f, 0.3f, layer);
                }
                else
                {
                    LhRamp(frame, "passage steps walk", new UnityEngine.Vector3(0f, 0.01f, 3.85f - sl), new UnityEngine.Vector3(0f, dz, 5.05f - sl), UnityEngine.Vector3.right, 1.5500001f, 0.3f, layer);
                }
                said.Add(n.ToString() + " steps in the passage (" + (dz > 0f ? "up" : "down") + " " + UnityEngine.Mathf.Abs(dz).ToString("F2") + " m to the cabin)");
            }
            else
            {
                // With level floors, a single slab lies just under floor level across the passage.
                stone.Box(new UnityEngine.Vector3(-0.8f, -0.4f, 3.8f), new UnityEngine.Vector3(0.8f, -0.002f, 5.05f));
            }
            said.Add(LhFloors(s));
            // Unit direction of bearing H1_A degrees in the x-z plane: sin gives x and cos gives
            // z, so 0 degrees points along +z. The landing hatch is centred 1.85 m out along it.
            UnityEngine.Vector2 di = new UnityEngine.Vector2(UnityEngine.Mathf.Sin(LhK.H1_A * UnityEngine.Mathf.PI / 180f), UnityEngine.Mathf.Cos(LhK.H1_A * UnityEngine.Mathf.PI / 180f));
            UnityEngine.Vector2 cEx = di * 1.85f;
            float hw = 0.5500001f;
            LhHoleFloor(boards, 16.5f, LhRIn(16.5f) + 0.1f, true, cEx, di, hw, LhK.H1_HW, 0.2f, boards);
            LhHoleFloor(_bundle != null ? s.floorB : boardsV, 16.3f, LhRIn(16.3f) + 0.1f, false, cEx, di, hw, LhK.H1_HW, 0f, null);
            LhServiceJoists(s, cEx, di, hw, LhK.H1_HW, 16.3f, LhRIn(16.0f));
            UnityEngine.Vector2 dh = new UnityEngine.Vector2(UnityEngine.Mathf.Sin(LhK.H2_A * UnityEngine.Mathf.PI / 180f), UnityEngine.Mathf.Cos(LhK.H2_A * UnityEngine.Mathf.PI / 180f));
            UnityEngine.Vector2 cE = dh * 1.1f;
            float hw2 = 0.54999995f;
            // With a bundle loaded, the deck and ceiling go into floorB and get service joists.
            // Without one, they go into boards and brick.
            if (_bundle != null)
            {
                LhDeck(s.floorB, null, LhK.DECK, 3.91f, LhK.LAN, cE, dh, hw2, LhK.H2_HW, 0.29999924f, s.joist);
                LhHoleFloor(s.floorB, LhK.CEIL, LhRIn(16.5f) + 0.12f, false, cE, dh, hw2, LhK.H2_HW, 0f, null);
                LhServiceJoists(s, cE, dh, hw2, LhK.H2_HW, LhK.CEIL, LhRIn(16.5f));
            }
            else
            {
                LhDeck(boards, null, LhK.DECK, 3.91f, LhK.LAN, cE, dh, hw2, LhK.H2_HW, 0.29999924f, s.brick);
                LhHoleFloor(s.brick, LhK.CEIL, LhRIn(16.5f) + 0.12f, false, cE, dh, hw2, LhK.H2_HW, 0f, null);
            }
            LhGalleryWood(s);
            // Gallery rail: 33 points at 11.25 degree steps, with the last one repeating the
            // first, so the loop's last segment (m2=31 to 32) closes the ring.
            System.Collections.Generic.List<UnityEngine.Vector3> circle = new System.Collections.Generic.List<UnityEngine.Vector3>();
            for (int m = 0; m <= 32; m++)
            {
                circle.Add(LhPol(3.7800002f, m * 360f / 32f, LhK.DECK));
            }
            for (int m2 = 0; m2 < 32; m2++)
            {
                // Per segment: a 1 m post, a top rail at 1 m and a middle rail at 0.5 m, each
                // given thickness along p1, the horizontal normal of the segment.
                woodV.Beam(circle[m2], circle[m2] + UnityEngine.Vector3.up * 1f, UnityEngine.Vector3.right * 0.03f, UnityEngine.Vector3.forward * 0.03f);
                UnityEngine.Vector3 p1 = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, circle[m2 + 1] - circle[m2]).normalized;
                woodV.Beam(circle[m2] + UnityEngine.Vector3.up * 1f, circle[m2 + 1] + UnityEngine.Vector3.up * 1f, UnityEngine.Vector3.up * 0.03f, p1 * 0.04f);
                woodV.Beam(circle[m2] + UnityEngine.Vector3.up * 0.5f, circle[m2 + 1] + UnityEngine.Vector3.up * 0.5f, UnityEngine.Vector3.up * 0.02f, p1 * 0.02f);
            }
            LhRailBand(solid, circle, 1.05f);
            // Eight lantern bays of 45 degrees. a0 starts at -22.5 for i2=0, so the bay mids fall
            // at 0, 45, ... 315 degrees. The bay whose mid is 0 degrees (within 1) becomes the
            // door side. Each of the others gets a lower copper panel, a glazing band, lights and
            // a collider panel.
            for (int i2 = 0; i2 < 8; i2++)
            {
                float a0 = 22.5f + 45f * (i2 - 1);
                float a1 = a0 + 45f;
                float mid = a0 + 22.5f;
                UnityEngine.Vector3 p0 = LhPol(LhK.LAN, a0, 0f);
                UnityEngine.Vector3 p2 = LhPol(LhK.LAN, a1, 0f);
                UnityEngine.Vector3 outs = LhPol(1f, mid, 0f);
                UnityEngine.Vector3 d2 = (p2 - p0) * 0.5f;
                UnityEngine.Vector3 c = (p0 + p2) * 0.5f;
                UnityEngine.Vector3 t = d2.normalized;
                float half = d2.magnitude;
                woodV.Beam(p0 + UnityEngine.Vector3.up * LhK.DECK, p0 + UnityEngine.Vector3.up * LhK.LTOP, UnityEngine.Vector3.right * 0.05f, UnityEngine.Vector3.forward * 0.05f);
                copperV.OBox(c + UnityEngine.Vector3.up * 22.525002f, d2, UnityEngine.Vector3.up * 0.07499981f, outs * 0.06f);
                LhGreenBand(s.green, c, t, outs, half - 0.05f, LhK.HEAD, LhK.LTOP, 0.063f);
                if (UnityEngine.Mathf.Abs(UnityEngine.Mathf.DeltaAngle(mid, 0f)) < 1f)
                {
                    LhLampDoorSide(s, c, t, outs, half);
                }
                else
                {
                    copperV.OBox(c + UnityEngine.Vector3.up * 20.275f, d2, UnityEngine.Vector3.up * 0.27499962f, outs * 0.03f);
                    LhGreenBand(s.green, c, t, outs, half - 0.05f, LhK.DECK, LhK.SILL, 0.033f);
                    LhLampLights(s, c, t, outs, -half + 0.05f, half - 0.05f, 3);
                    solid.OBox(c + UnityEngine.Vector3.up * 21.5f, d2, UnityEngine.Vector3.up * 0.95000076f, outs * 0.03f);
                }
            }
            // The lantern's octagonal ceiling sits at LTOP, with corners at the same angles as the
            // bay edges, and faces down.
            UnityEngine.Vector3[] corners = new UnityEngine.Vector3[8];
            for (int i3 = 0; i3 < 8; i3++)
            {
                corners[i3] = LhPol(LhK.LAN, 22.5f + 45f * i3, LhK.LTOP);
            }
            s.green.Flat(UnityEngine.Vector3.down, corners);
            // Each roof facet has an outward copper fascia 0.12 m high at radius ROOFR, a downward
            // soffit from LAN out to ROOFR, and a sloping triangle up to ROOFTOP. The
            // cross-product normal is flipped if needed so that it points up.
            for (int i4 = 0; i4 < 8; i4++)
            {
                float a0 = 22.5f + 45f * i4;
                float a1 = a0 + 45f;
                float mid = a0 + 22.5f;
                UnityEngine.Vector3 p3 = LhPol(LhK.ROOFR, a0, LhK.LTOP);
                UnityEngine.Vector3 p4 = LhPol(LhK.ROOFR, a1, LhK.LTOP);
                UnityEngine.Vector3 p3Up = p3 + UnityEngine.Vector3.up * 0.12f;
                UnityEngine.Vector3 p4Up = p4 + UnityEngine.Vector3.up * 0.12f;
                copperV.Flat(LhPol(1f, mid, 0f), new UnityEngine.Vector3[]
                {
                    p3,
                    p4,
                    p4Up,
                    p3Up
                });
                copperV.Flat(UnityEngine.Vector3.down, new UnityEngine.Vector3[]
                {
                    LhPol(LhK.LAN, a0, LhK.LTOP),
                    LhPol(LhK.LAN, a1, LhK.LTOP),
                    p4,
                    p3
                });
                UnityEngine.Vector3 top = new UnityEngine.Vector3(0f, LhK.ROOFTOP, 0f);
                UnityEngine.Vector3 n = UnityEngine.Vector3.Cross(p4Up - p3Up, top - p3Up);
                copperV.Flat(n.normalized.y > 0f ? n : -n, new UnityEngine.Vector3[]
                {
                    p3Up,
                    p4Up,
                    top
                });
            }
            // Iron finial on the roof apex: a short rod and a cone.
            iron.Cyl(new UnityEngine.Vector3(0f, 24.05f, 0f), new UnityEngine.Vector3(0f, 24.42f, 0f), 0.07f, 10);
            iron.Cone(new UnityEngine.Vector3(0f, 24.42f, 0f), new UnityEngine.Vector3(0f, 25.099998f, 0f), 0.035f, 0f, 8, true);
            // An existing LadderKeeper on the frame is reused. If either hatch or ladder throws,
            // the exception becomes a warning in the summary and the build carries on.
            try
            {
                LadderKeeper lk = frame.GetComponent<LadderKeeper>();
                if (lk == null)
                {
                    lk = frame.gameObject.AddComponent<LadderKeeper>();
                }
                UnityEngine.Vector3 cLnd = LhPol(1f, LhK.H1_A, 0f);
                UnityEngine.Vector3 cLndOut = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, cLnd);
                UnityEngine.Vector3 cClr = LhPol(1f, LhK.H2_A, 0f);
                UnityEngine.Vector3 cClrOut = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, cClr);
                UnityEngine.Vector3 cTop = LhPol(1f, 245f, 0f);
                UnityEngine.Vector3 cTopOut = LhPol(1f, 180f, 0f);
                said.Add(LhHatchLadder(s, lk, "landing", "landing ladder", LhK.H1_A, LhK.H1_R0, LhK.H1_R1, LhK.H1_HW, LhK.LANDING, 16.5f, 1.15f, 2.25f, cLnd * 1.85f + cLndOut * 0.85f + UnityEngine.Vector3.up * 16.52f, cLnd * 0.7f + UnityEngine.Vector3.up * (LhK.LANDING + 0.02f), cTop * LhRIn(16.5f) + UnityEngine.Vector3.up * (16.5f + 0.12f), -cTop, true, LhRIn(LhK.LANDING)));
                said.Add(LhHatchLadder(s, lk, "deck", "lamp room ladder", LhK.H2_A, LhK.H2_R0, LhK.H2_R1, LhK.H2_HW, 16.5f, LhK.DECK, 0.35f, 1.5f, cClr * 1.1f + cClrOut * 0.85f + UnityEngine.Vector3.up * (17f + 3f + 0.02f), -cClr * 0.1f + UnityEngine.Vector3.up * (16.5f + 0.02f), cTopOut * (LhK.LAN * UnityEngine.Mathf.Cos(22.5f * UnityEngine.Mathf.PI / 180f) - 0.035f) + UnityEngine.Vector3.up * (LhK.DECK + 0.12f), -cTopOut, false, LhRIn(16.5f)));
            }
            catch (System.Exception ex2)
            {
                said.Add("WARNING: the ladders and hatches - " + ex2.Message);
                Logger.LogWarning("Tamarack: the lighthouse's ladders - " + ex2.Message + "\n" + ex2.StackTrace);
            }
            // The cabin gets its lowest ground relative to the tower floor and the ground lookup,
            // so its footing can follow the terrain.
            said.Add(LhCabin(s, dz, minC - fT, floorY, plinthTop, plHi));
            // Turns each local buffer into a named, rendered object. The set's own buffers are
            // placed by LhPutSet, and the three collider buffers by LhCol.
            LhObj(frame, "stone", stone, _lhCliff, layer, true);
            LhObj(frame, "stone (inside)", stoneV, _lhCliff, layer, true);
            LhObj(frame, "boards", boards, _lhBoards, layer, true);
            LhObj(frame, "boards (2)", boardsV, _lhBoards, layer, true);
            LhObj(frame, "wood", wood, _lhWood, layer, true);
            LhObj(frame, "wood (2)", woodV, _lhWood, layer, true);
            LhObj(frame, "copper", copper, _lhCopper, layer, true);
            LhObj(frame, "copper (2)", copperV, _lhCopper, layer, true);
            LhObj(frame, "tiles", tiles, _lhTiles, layer, true);
            LhObj(frame, "iron", iron, _lhIron, layer, true);
            LhObj(frame, "soot", soot, _lhSoot, layer, true);
            LhPutSet(s);
            LhCol(frame, "solid", solid, layer);
            LhCol(frame, "treads", s.treadCol, layer);
            LhCol(frame, "stair walk", s.rampCol, layer);
            // Triangle count for the summary, summed over the buffers listed here.
            int tris = stone.Tris + stoneV.Tris + boards.Tris + boardsV.Tris + wood.Tris + woodV.Tris + copper.Tris + copperV.Tris + tiles.Tris + iron.Tris + soot.Tris + s.ext.Tris + s.plaster.Tris + s.brick.Tris + s.ashlar.Tris + s.green.Tris + s.greenF.Tris + s.dark.Tris + s.darkV.Tris + s.hearth.Tris + s.ceil.Tris + s.brickSoot.Tris + s.mortar.Tris + s.arch[0].Tris + s.arch[1].Tris + s.arch[2].Tris + s.lglass.Tris + s.wglass.Tris + s.floorB.Tris + s.joist.Tris + s.gal.Tris;
            string fireplace;
            try
            {
                UnityEngine.GameObject fip = new UnityEngine.GameObject("fireplace");
                fip.transform.SetParent(frame, false);
                // The grate sits on the cabin floor (dz plus 0.03) and faces local -x. The chimney
                // top is placed above it, 0.8 m higher in x.
                fip.transform.localPosition = new UnityEngine.Vector3(3.43f, dz + 0.03f, 7.925f);
                fip.transform.localRotation = UnityEngine.Quaternion.LookRotation(UnityEngine.Vector3.left, UnityEngine.Vector3.up);
                LhGrate(fip.transform, layer);
                TowerFireplace tf = fip.AddComponent<TowerFireplace>();
                tf.logsHeld = _logs.Value;
                tf.hoursPerLog = _hoursPerLog.Value;
                tf.firedogs = false;
                tf.grate = true;
                tf.showMax = 4;
                UnityEngine.GameObject smo = new UnityEngine.GameObject("chimney top");
                smo.transform.SetParent(frame, false);
                smo.transform.localPosition = new UnityEngine.Vector3(4.4799995f, dz + 5.6f + 0.8f - 0.1f, 7.925f);
                tf.smokeAt = smo.transform;
                // One saved fire state a light, keyed by its number as its ladders are.
                tf.saveKey = "MartelloTower.Fire.lh" + s.gp.Substring(3, 1);
                // Init's returned text becomes the fireplace clause of the summary. If any step
                // throws, a warning takes its place.
                fireplace = tf.Init(WorldButtonLayer());
            }
            catch (System.Exception ex2)
            {
                fireplace = "WARNING: the fireplace failed - " + ex2.Message;
                Logger.LogWarning("Tamarack: the lighthouse's fireplace - " + ex2.Message + "\n" + ex2.StackTrace);
            }
            try
            {
                said.Add(LhMainDoor(s, dz, sale));
            }
            catch (System.Exception ex3)
            {
                said.Add("WARNING: the main door - " + ex3.Message);
                Logger.LogWarning("Tamarack: the lighthouse's main door - " + ex3.Message + "\n" + ex3.StackTrace);
            }
            try
            {
                // A failure here is only logged and adds nothing to the summary.
                LhIndoors(frame, dz);
            }
            catch (System.Exception ex4)
            {
                Logger.LogWarning("Tamarack: the lighthouse's indoors - " + ex4.Message);
            }
            string lantern;
            try
            {
                lantern = LhLantern(frame, layer);
            }
            catch (System.Exception ex4)
            {
                lantern = "WARNING: no lantern - " + ex4.Message;
                Logger.LogWarning("Tamarack: the lighthouse's lantern - " + ex4.Message + "\n" + ex4.StackTrace);
            }
            // The lantern height is reported as 21.95 m over the tower floor's world height.
            return name + " at (" + at.x.ToString("F0") + ", " + at.y.ToString("F0") + "), the main door to " + door.ToString("F0") + "; the tower's floor " + fT.ToString("F2") + " m (its ground " + minT.ToString("F1") + " to " + maxT.ToString("F1") + "), the cabin's " + fC.ToString("F2") + " m (its ground " + minC.ToString("F1") + " to " + maxC.ToString("F1") + "); " + string.Join("; ", said.ToArray()) + "; " + tris.ToString() + " triangles; " + fireplace + "; " + lantern + "; the lantern " + (fT + 21.95f).ToString("F1") + " m over the sea";
        }
        /// <summary>
        /// Appends from's vertices, normals, uvs and triangles to into. Indices are shifted by
        /// into's vertex count before the append: if into held 10 vertices, from's triangle (0,1,2)
        /// becomes (10,11,12). This works only if from's v, n and uv lists run in step.
        /// </summary>
        private static void AppendMesh(LhMesh into, LhMesh from)
        {
            int b = into.v.Count;
            into.v.AddRange(from.v);
            into.n.AddRange(from.n);
            foreach (UnityEngine.Vector2 q in from.uv)
            {
                into.uv.Add(q);
            }
            foreach (int p in from.t)
            {
                into.t.Add(b + p);
            }
        }
    }
}
