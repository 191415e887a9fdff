using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        readonly Dictionary<string, Transform> _campCabin = new Dictionary<string, Transform>();
        readonly Dictionary<string, CampBox> _campCabinBox = new Dictionary<string, CampBox>();

        /// <summary>The Tamarack camp built anew on the island's root: its paints, then each of
        /// CampBoxes (the cabins, the tent, the lumber and log piles; the sawmill's and the
        /// stacking ground's pads stay bare ground), the trade office in its cabin and yard, the
        /// public well and the lanterns; the add-ons are told. The portable tent is left to its
        /// own tick (TentTick), which builds it on the camp's root once it stands. tX, tZ and
        /// tFloor go on to BuildCampLamps. Returns a line for the log.</summary>
        private string BuildCamp(Transform root, float tX, float tZ, float tFloor)
        {
            if (!CampOn) return "no Tamarack camp (switched off in F1)";
            // An earlier camp goes first, with its tent, store goods, office and paints.
            CampTakeDown();
            CampLines();
            _campRoot = CampFrame(root, "Tamarack camp", 0f, 0f, 0f, 0f);
            // Every mesh the builders make is the camp's, destroyed with it.
            CampMb.Own = _campOwn;
            _campCabin.Clear();
            _campCabinBox.Clear();
            var said = new List<string>();

            // ---- the paints: the bundle's and the ground's pictures where they are, else pictures made here ----
            AssetBundle bundle = EnsureBundle();
            Func<string, Texture> fromBundle = nm =>
            {
                Texture2D t = bundle != null ? bundle.LoadAsset<Texture2D>(nm) : null;
                return t != null ? AlveLia.TextureLook.Sig(t, "bundle|" + nm) : null;
            };
            // The island's ground paints (grass, sand, rock, path), as the terrain was given them.
            Func<int, TerrainLayer> ground = i => _dkLayersBare != null && i < _dkLayersBare.Length ? _dkLayersBare[i] : null;
            _cOak = CampMat("oak", fromBundle("door_oak") ?? CampTex(CampMottled(DkChunk, new Color32(92, 70, 50, 255), 8f, 6, 7101, 0.02f)), Color.white, 0.06f);
            _cFir = CampMat("boards", fromBundle("floor_boards") ?? CampTex(CampMottled(64, new Color32(170, 140, 104, 255), 8f, 6, 7103, 0.02f)), Color.white, 0.05f);
            // The weathered boards are the bundle's boards greyed, as the lighthouse's gallery's.
            Texture boards = fromBundle("floor_boards");
            _cWeather = CampMat("weathered boards", boards ?? CampTex(CampMottled(64, new Color32(120, 112, 102, 255), 9f, 6, 7105, 0.03f)),
                boards != null ? new Color(0.8f, 0.79f, 0.77f) : Color.white, 0.02f);
            string barkSaid;
            try { _cBark = DkLogBarkMat(out barkSaid); _campOwn.Add(_cBark); }
            catch (Exception e)
            {
                barkSaid = "a bark made here (the larches' bark not made: " + e.Message + ")";
                _cBark = CampMat("bark", CampTex(CampMottled(128, new Color32(94, 72, 52, 255), 10f, 6, 9313, 0.06f)), Color.white, 0.02f);
            }
            // The bark repeats once round a wall log (so its seam closes) and every
            // CampLarchBarkV along it, as up the larches' trunks.
            _cBarkU = 2f * Mathf.PI * CabR;
            _cBarkV = CampLarchBarkV;
            _cEnd = CampMat("log ends", CampTex(CampRings(64, 9315)), Color.white, 0.04f);
            _cIron = CampMat("iron", CampTex(CampMottled(64, new Color32(60, 60, 62, 255), 6f, 5, 9311, 0f)), Color.white, 0.3f);
            _cCanvas = CampMat("canvas", CampTex(CampCanvas(128, 9317)), Color.white, 0.03f);
            TerrainLayer rock = ground(2), path = ground(3);
            _cStone = CampMat("stone", (rock != null ? rock.diffuseTexture : null) ?? CampTex(CampMottled(64, new Color32(140, 136, 128, 255), 8f, 5, 7141, 0f)), Color.white, 0.05f);
            _cRope = CampMat("rope", CampTex(CampMottled(32, new Color32(150, 128, 96, 255), 10f, 4, 9401, 0.08f)), Color.white, 0.03f);
            _cTick = CampMat("straw ticking", CampTex(CampMottled(64, new Color32(170, 152, 116, 255), 8f, 6, 9411, 0.04f)), Color.white, 0.02f);
            _cDark = CampMat("well's depth", null, new Color(0.02f, 0.02f, 0.02f), 0f);
            _cWater = CampMat("water", null, new Color(0.1f, 0.16f, 0.17f, 0.9f), 0.9f);
            // The earth is the island's path paint at its own tile, else a picture made here
            // laid every 2 m.
            Texture2D earth = path != null ? path.diffuseTexture : null;
            _cEarth = CampMat("earth", earth ?? CampTex(CampMottled(64, new Color32(150, 128, 100, 255), 8f, 5, 7151, 0f)), Color.white, 0.02f);
            _cEarthTile = earth != null ? path.tileSize : new Vector2(2f, 2f);
            said.Add("its paints (" + (bundle != null ? "the bundle's oak and boards" : "oak and boards made here, no bundle") + "; the logs' bark " + barkSaid
                + "; stone and earth " + (rock != null && rock.diffuseTexture != null ? "the island's own" : "made here") + ")");

            // ---- the boxes: cabins, tent and piles, each on the ground at its middle ----
            Action<string, Func<string>> build = (what, f) =>
            {
                try { said.Add(f()); }
                catch (Exception ex)
                {
                    said.Add("WARNING: no " + what + " - " + ex.Message);
                    Logger.LogWarning("Tamarack: the Tamarack camp's " + what + " - " + ex.Message + "\n" + ex.StackTrace);
                }
            };
            Transform yard = null;
            CampBox yardBox = default(CampBox);
            foreach (CampBox b in CampBoxes)
            {
                CampBox box = b;
                float g = CampGround(root, box.e, box.n, 21f);
                switch (box.kind)
                {
                    case "store":
                    case "office":
                        build(box.kind, () => BuildCampCabin(_campRoot, box, g, box.kind));
                        break;
                    case "bunkhouse":
                        // The inn is the bunkhouse whose ridge runs along its depth: its stove
                        // stands by the side wall, clear of the inn's table and benches; the other
                        // is shut up.
                        string role = box.d > box.w ? "inn" : "shut";
                        build("bunkhouse (" + role + ")", () => BuildCampCabin(_campRoot, box, g, role));
                        break;
                    case "tent":
                        // The tent west of 25 m is the one for sale (SaleTentBox); the tent's tick
                        // builds it there.
                        if (box.e >= 25f) build("wall tent", () => BuildCampTent(_campRoot, box, g, "shut"));
                        break;
                    case "lumber pile":
                        build("lumber pile", () => BuildCampLumber(_campRoot, box, g));
                        break;
                    case "log pile":
                        build("log pile", () => BuildCampLogs(_campRoot, box, g));
                        break;
                    case "office yard":
                        yard = CampFrame(_campRoot, "office yard (Tamarack camp)", box.e, g, box.n, box.yaw);
                        yardBox = box;
                        break;
                }
            }

            // ---- the trade office in its cabin, its goods yard beside it ----
            Transform office;
            CampBox officeBox;
            _campCabin.TryGetValue("office", out office);
            _campCabinBox.TryGetValue("office", out officeBox);
            build("trade office", () => BuildCampTrade(office, officeBox, yard, yardBox));
            build("public well", () => BuildCampWell(_campRoot, root));
            build("lanterns", () => BuildCampLamps(_campRoot, root, tX, tZ, tFloor));
            build("creek water", () => BuildCampCreek(_campRoot));
            said.Add("the add-ons told (CampBuilt): " + TamarackApi.RaiseCampBuilt(_campRoot, root));
            return "the Tamarack camp: " + string.Join("; ", said.ToArray());
        }

        /// <summary>The creek's water: a ribbon down the stream at _campWater's levels, CreekEdge
        /// wide each side, its picture scrolled downstream by a CampFlow, and a ring of foam round
        /// each stone standing out of it. Returns (and keeps in _cCreekSaid) a line for the build
        /// report.</summary>
        private string BuildCampCreek(Transform camp)
        {
            int ns = _campStream != null ? _campStream.Length : 0;
            if (_campWater == null || _campWater.Length != ns || ns < 2) return _cCreekSaid = "no creek water (the stream's ground not shaped)";
            _cCreek = CampMat("creek water", CampTex(CampMottled(64, new Color32(70, 98, 100, 255), 12f, 4, 7161, 0.08f)), new Color(1f, 1f, 1f, 0.85f), 0.92f);
            _cCreekFoam = CampMat("creek foam", null, new Color(0.88f, 0.91f, 0.9f, 0.8f), 0.3f);
            // One quad a stretch between stream points; the picture's V runs downstream (4 m a
            // tile), its U across (2 m a tile).
            var water = new LhMesh();
            for (int i = 0; i + 1 < ns; i++)
            {
                Vector3[] q = new Vector3[4];
                Vector2[] uv = new Vector2[4];
                for (int k = 0; k < 2; k++)
                {
                    int j = i + k;
                    Vector2 dir = (_campStream[Mathf.Min(j + 1, ns - 1)] - _campStream[Mathf.Max(j - 1, 0)]).normalized;
                    float half = CreekEdge(_campStreamS[j]);
                    Vector2 side = new Vector2(-dir.y, dir.x) * half, p = _campStream[j];
                    q[k * 3] = new Vector3(p.x - side.x, _campWater[j], p.y - side.y);
                    q[1 + k] = new Vector3(p.x + side.x, _campWater[j], p.y + side.y);
                    uv[k * 3] = new Vector2(-half / 2f, _campStreamS[j] / 4f);
                    uv[1 + k] = new Vector2(half / 2f, _campStreamS[j] / 4f);
                }
                water.Poly(q, null, uv, Vector3.up);
            }
            var go = new GameObject("creek water (Tamarack camp)");
            go.transform.SetParent(camp, false);
            Mesh mesh = water.ToMesh("tamarack camp creek water");
            _campOwn.Add(mesh);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterial = _cCreek;
            // A flat ring 0.3 m wide round each stone, 1 cm over the water there.
            CampMb foam = new CampMb(1f);
            foreach (Vector4 f in _creekStoneFoam)
            {
                float y = CampAlong(_campWater, _campStreamS, f.w) + 0.01f;
                for (int i = 0; i < 12; i++)
                {
                    Vector3 a = new Vector3(Mathf.Cos(i * Mathf.PI / 6f), 0f, Mathf.Sin(i * Mathf.PI / 6f)), b = new Vector3(Mathf.Cos((i + 1) * Mathf.PI / 6f), 0f, Mathf.Sin((i + 1) * Mathf.PI / 6f));
                    Vector3 c = new Vector3(f.x, y, f.y);
                    foam.Face(c + a * f.z, c + b * f.z, c + b * (f.z + 0.3f), c + a * (f.z + 0.3f), Vector3.up, Vector3.right, Vector3.forward);
                }
            }
            GameObject rings = foam.Make(camp, "creek foam", _cCreekFoam);
            CampFlow flow = go.AddComponent<CampFlow>();
            flow.mat = _cCreek;
            flow.rend = rend;
            flow.more = rings != null ? new Renderer[] { rings.GetComponent<MeshRenderer>() } : null;
            _cCreekSaid = "the creek's water " + _campStreamS[ns - 1].ToString("F0") + " m down the stream (" + _campWater[0].ToString("F1") + " to " + _campWater[ns - 1].ToString("F1")
                + " m), flowing; " + _creekStoneFoam.Count + " foam rings round the stones standing out of it";
            return _cCreekSaid;
        }

        /// <summary>Build one cabin of the camp: log walls with a door in the front and
        /// windows in the sides, a board roof on ridge and purlins, a boarded ceiling and
        /// gables, and its colliders. Returns a line for the build report.</summary>
        private string BuildCampCabin(Transform camp, CampBox b, float g, string role)
        {
            // the frame is named by its kind, and by its role too when that differs
            Transform f = (CampFrame(camp, role == b.kind ? b.kind + " (Tamarack camp)"
                                    : b.kind + " - " + role + " (Tamarack camp)",
                                    b.e, g, b.n, b.yaw));
            // There is one entry per role, so another cabin with the same role replaces this one.
            _campCabin[role] = f;
            _campCabinBox[role] = b;
            bool shut = role == "shut";
            bool braced = role == "inn" || role == "shut"; // two windows a side instead of one
            float hx = b.w * 0.5f, hz = b.d * 0.5f;
            // The 0.125 m offset puts the crossing walls' courses at different heights, so
            // neighbouring walls' logs meet at the corners without sharing a height.
            float baseX = 0.1f, baseZ = -0.025f; // lowest log course of the X walls and of the Z walls
            // The ridge runs along the longer side. The walls along it are the eaves at eaveY, and
            // the others are gables at gableY.
            bool ridgeZ = b.d > b.w;
            int nx = 10, nz = ridgeZ ? 11 : 10;
            float eaveY = ridgeZ ? baseZ + (nz - 1) * CabP : baseX + (nx - 1) * CabP;
            float gableY = ridgeZ ? baseX + (nx - 1) * CabP : baseZ + (nz - 1) * CabP;
            float half = ridgeZ ? hx : hz, Lc = ridgeZ ? hz : hx;
            // Height of the roof line at distance a across the ridge. It rises 0.7 per metre from
            // the eave wall line to the ridge, so with half = 2 the ridge stands 1.4 m over the
            // eave line.
            Func<float, float> RoofTop = a => eaveY + CabR + CreekFilm + (half - Mathf.Abs(a)) * 0.7f;
            // Maps a point (along the ridge, across it) to local X/Z, whichever way the ridge
            // runs.
            Func<float, float, Vector3> Wp = (along, across) => ridgeZ ? V(across, 0f, along) : V(along, 0f, across);
            Material green = CampGreen(), frame = CampGreenFrame();

            // shutters get their own copy of the green boards, with the grain rescaled
            if (_cGreenShut == null && green != null)
            {
                // The material is made once and kept in _campOwn. Later cabins reuse it, texture
                // scale included.
                _cGreenShut = new Material(green) { name = "tamarack camp shutters (green boards)" };
                Vector2 ts = green.mainTextureScale;
                _cGreenShut.mainTextureScale = new Vector2(ts.x * 1.08f / 2.24f, ts.y * PierTop / 2.24f);
                _campOwn.Add(_cGreenShut);
            }

            LhSet k = LhNewSet(f, 0, "camp." + role + ".");
            k.own = _campOwn;
            // the door hole in the front wall, then a window hole per stitch in each side wall
            var cuts = new List<CabCut> { new CabCut { wall = 0, a0 = -0.485f, a1 = 0.485f, y0 = -1f, y1 = 2.11f } };
            var stitches = new List<float>();
            if (!braced) stitches.Add(0f);
            else { stitches.Add(-hz * LhStrength); stitches.Add(hz * LhStrength); }
            // The opening runs from CabR + 0.02 over baseZ + 1 to the same under baseZ + 2. The
            // cut range of 1.125 to 1.875 leaves courses at those two heights whole.
            float winY0 = baseZ + 1f + CabR + 0.02f, winY1 = baseZ + 2f - CabR - 0.02f;
            foreach (int gwall in new[]{2, 3})
                foreach (float st in stitches)
                    cuts.Add(new CabCut { wall = gwall, a0 = st - TobDayHi - CreekFilm + TcT, a1 = st + TobDayHi + CreekFilm - TcT, y0 = baseZ + 1.125f, y1 = baseZ + 1.875f });
            CampMb bark = CampBarkMb();
            CampMb ends = new CampMb(TobDayHi);
            int logs = 0;
            var layCourse = new Action<int, float, float>((wall, y, L) =>
            {
                bool alongX = wall < 2;
                float off = wall == 2 ? hx : wall == 1 ? -hz : wall == 0 ? hz : -hx;
                var holes = new List<Vector2>();
                // A course is cut only if it lies strictly inside a hole's height range. The
                // door's y0 of -1 takes in the lowest course too.
                foreach (var c in cuts) if (c.wall == wall && y > c.y0 && y < c.y1) holes.Add(new Vector2(c.a0, c.a1));
                holes.Sort((p, q) => p.x.CompareTo(q.x));
                var spans = new List<Vector2>(); float c2 = -L;
                // Holes are walked in order of their start, and c2 keeps the furthest end reached.
                // Overlapping holes therefore merge, and a span is added only where a gap of log
                // remains.
                foreach (var p in holes) { if (p.x > c2) spans.Add(new Vector2(c2, p.x)); c2 = Mathf.Max(c2, p.y); }
                if (L > c2) spans.Add(new Vector2(c2, L));
                foreach (var sp in spans)
                {
                    // Pieces under 0.2 m are dropped, so no stub logs are left beside a hole or
                    // between close holes.
                    if (sp.y - sp.x < 0.2f) continue;
                    if (alongX) bark.Log(V(sp.x, y, off), V(sp.y, y, off), CabR, PlayerOnlyLayer, ends);
                    else bark.Log(V(off, y, sp.x), V(off, y, sp.y), CabR, PlayerOnlyLayer, ends);
                    logs++;
                }
            });
            // the top course of the gable walls is cut back to where the roof meets it
            float rA = half + Mathf.Max(0.16f, ((eaveY - gableY - 0.01f) / 0.7f));
            for (int gx2 = 0; gx2 < nx; gx2++)
            {
                float L_ = ridgeZ && gx2 == nx - 1 ? Mathf.Min(hx + LhBeamClear, rA) : hx + LhBeamClear;
                layCourse(0, baseX + gx2 * CabP, L_); layCourse(1, baseX + gx2 * CabP, L_);
            }
            for (int gz2 = 0; gz2 < nz; gz2++)
            { float L_ = !ridgeZ && gz2 == nz - 1 ? Mathf.Min(hz + LhBeamClear, rA) : hz + LhBeamClear; layCourse(2, baseZ + gz2 * CabP, L_); layCourse(3, baseZ + gz2 * CabP, L_); }
            // the ridge log, reaching past both gables
            float Lg = Lc + LhBeamClear + 0.35f;
            // With radius 0.13, the ridge log's top sits 0.03 m under the ridge line.
            bark.Log(Wp(-Lg, 0f) + Vector3.up * (RoofTop(0f) - 0.16f), Wp(Lg, 0f) + Vector3.up * (RoofTop(0f) - 0.16f), 0.13f, PlayerOnlyLayer, ends);
            // the purlins, half way down each slope
            foreach (float u in new[] { -1f, 1f })
            {
                float sft = u * half * 0.5f, ysf = RoofTop(sft) - CabR;
                // The purlins go on layer 10, while the walls and ridge use PlayerOnlyLayer.
                bark.Log(Wp(-Lg, sft) + Vector3.up * ysf, Wp(Lg, sft) + Vector3.up * ysf, 0.11f, 10, ends);
            }
            bark.Make(f, "log walls", _cBark);
            ends.Make(f, "log ends", _cEnd);
            // ---- weatherboard roof: flat split boards on ridge and purlins ----
            CampMb weather = new CampMb(2.56f, LhChimBreastX, true);
            foreach (float rv in new[] { -1f, 1f })
            {
                // The sheets reach LhStrength past the eave wall line on both slopes.
                float av = rv * (half + LhStrength);
                Vector3 bv = Wp(-Lg, av) + Vector3.up * RoofTop(av);
                Vector3 cv = Wp(Lg, av) + Vector3.up * RoofTop(av);
                Vector3 dv = Wp(Lg, 0f) + Vector3.up * RoofTop(0f);
                Vector3 ev = Wp(-Lg, 0f) + Vector3.up * RoofTop(0f);
                weather.Sheet(bv, cv, dv, ev, CreekFilm);
            }
            weather.Make(f, "roof boards", _cWeather);
            // a solid box under each slope of the roof
            BoxCollider ss;
            {
                float bt = Mathf.Atan(0.7f) * Mathf.Rad2Deg;
                // Slope length from ridge to eave edge. With half + LhStrength = 2.5, that is 2.5
                // / cos(35°) ≈ 3.05 m.
                float bu = (half + LhStrength) / Mathf.Cos(Mathf.Atan(0.7f));
                float bw = 0.12f;
                foreach (float c2 in new float[] { -1f, 1f })
                {
                    float d2 = c2 * (half + LhStrength) * 0.5f;
                    Vector3 e2 = Wp(0f, d2) + Vector3.up * RoofTop(d2);
                    GameObject gg = new GameObject("roof (solid)");
                    gg.transform.SetParent(f, false);
                    // Each box tilts down toward its own eave, about Z or X depending on the ridge
                    // direction.
                    gg.transform.localRotation = ridgeZ ? Quaternion.Euler(0, 0, -c2 * bt) : Quaternion.Euler(c2 * bt, 0, 0);
                    Vector3 hn = gg.transform.localRotation * Vector3.up;
                    // The box is moved along its own up so its top face sits 0.01 m above the roof
                    // sheets, which are CreekFilm thick over the roof line.
                    gg.transform.localPosition = e2 + hn * (CreekFilm - bw * 0.5f + 0.01f);
                    ss = gg.AddComponent<BoxCollider>();
                    ss.size = ridgeZ ? new Vector3(bu, bw, 2f * Lg) : new Vector3(2f * Lg, bw, bu);
                }
            }
            // ---- boarded ceiling under the roof, boarded gables inside ----
            CampMb boards = new CampMb(2.24f);
            // The ceiling ends 0.015 m past the inner face of the eave wall.
            float ex2 = half - CabR + 0.015f, Li = Lc - 0.01f;
            Func<float, float> CeilY = delegate (float a) { return RoofTop(a) - 0.07f; };
            foreach (float sgn in new[] { -1f, 1f })
            {
                Vector3 p0 = Wp(-Li, 0f) + Vector3.up * CeilY(0f), p1 = Wp(Li, 0f) + Vector3.up * CeilY(0f);
                Vector3 p2 = Wp(Li, sgn * ex2) + Vector3.up * CeilY(ex2), p3 = Wp(-Li, sgn * ex2) + Vector3.up * CeilY(ex2);
                Vector3 n3 = Vector3.Cross(p1 - p0, p3 - p0).normalized;
                // The ceiling faces down into the room, whichever way the cross product came out.
                if (n3.y > 0f) n3 = -n3;
                boards.Face(p0, p1, p2, p3, n3, (p1-p0).normalized, (p3-p0).normalized);
                float az = sgn * (half - CabR + 0.005f);
                { float _az = sgn * (half - CabR + TcT), _gay = RoofTop(half - CabR + TcT) - CreekFilm; Vector3 gEnd = Wp(-Li, Mathf.Min(az, _az)) + Vector3.up * (eaveY), gRidge = Wp(Li, Mathf.Max(az, _az)) + Vector3.up * (_gay); boards.Box(gEnd, gRidge); }
            }
            // the gable boards, outside and inside, from the top log course up to the roof
            CampMb notch = new CampMb(2.56f, LhChimBreastX, true);
            foreach (float s in new[] { -1f, 1f })
            {
                // The gable board starts 0.03 m under the top of the top gable course and stops jW
                // under the roof line. A reaches one log radius past the eave wall line.
                float ky = gableY + CabR - 0.03f, jW = 0.055f, A = half + CabR;
                Vector3 z2 = ridgeZ ? V(0, 0, s) : V(s, 0, 0), z3 = ridgeZ ? Vector3.right : Vector3.forward;
                Func<float, float, Vector3> P2 = delegate (float a, float y) { return Wp(s * Lc, a) + Vector3.up * y; };
                Vector3[] bPts = { P2(-A, ky), P2(A, ky), P2(A, RoofTop(A) - jW), P2(0f, RoofTop(0f) - jW), P2(-A, RoofTop(-A) - jW) }, ft = new Vector3[5], fb = new Vector3[5];
                // The outer and inner faces stand 0.04 m apart, with weather boards outside and
                // green boards inside.
                for (int ge = 0; ge < 5; ge++) { ft[ge] = bPts[ge] + z2 * 0.02f; fb[ge] = bPts[ge] - z2 * 0.02f; }
                notch.Poly(ft, z2, z3, Vector3.up);
                boards.Poly(fb, -z2, z3, Vector3.up);
            }
            notch.Make(f, "board gables", _cWeather);
            boards.Box(V(-hx, 0, -hz), V(hx, 0.06f, hz));
            boards.Make(f, "green boards (floor, ceiling, gables inside)", green);
            // door and window frames
            CampMb bucks = new CampMb(2.24f, 2.24f, true); // smooth-sawn stock, not a log's bark
            // The threshold's top at 0.072 is where the door leaf starts. The leaf's 2.022 m then
            // ends at 2.094, under the head at 2.1.
            bucks.Timber(V(-0.45f, 0, hz - CabR - 0.02f), V(0.45f, 0.072f, hz + CabR + 0.04f));
            // This is the underside of the top course of the front and back walls, and the door
            // head fills up to it.
            float headTop = baseX + (nx - 1) * CabP - CabR;
            bucks.Timber(V(-0.51f, 0, hz - CabR - 0.02f), V(-0.45f, 2.14f, hz + CabR + 0.02f));
            bucks.Timber(V(0.45f, 0, hz - CabR - 0.02f), V(0.51f, 2.14f, hz + CabR + 0.02f));
            bucks.Timber(V(-0.53f, 2.1f, hz - CabR - 0.03f), V(0.53f, headTop + 0.02f, hz + CabR + 0.03f));
            // the front door: hung on either jamb, or a plain leaf if neither hangs
            Transform door = null;
            {
                string gpd = k.gp + "door";
                foreach (float s in new[] { -1f, 1f })
                    if (door == null)
                        door = LhHang(k, "room", gpd, "door", V(s * 0.444f, 0.072f, hz - 0.015f), V(-s, 0, 0), V(0, 0, -1), 0.888f, 2.022f, 95f, false, false);
                // Either way the leaf is 0.888 m between jambs at ±0.45, about 0.006 m clear each
                // side.
                if (door == null) door = LhPlainLeaf(k, gpd, "door", V(-0.444f, 0.072f, hz - 0.015f), V(1, 0, 0), V(0, 0, -1), 0.888f, 2.022f, 95f, false);
            }
            int casements = 0, greened = 0;
            {
                // idx runs across both walls, so every window gets a distinct hinge group name.
                int idx = 0; foreach (float s in new[] { -1f, 1f })
                    foreach (float zc in stitches)
                        casements += CampWindow(k, bucks, s * hx, s, zc, winY0, winY1, idx++, shut, _cGreenShut ?? green, ref greened);
            }
            bucks.Make(f, "green board bucks", frame);

            // ---- solids: front walls beside the door, back wall, side walls around the windows ----
            float yTop = baseX + (nx - 1) * CabP + CabR, yEnd = baseZ + (nz - 1) * CabP + CabR;
            CampCol(f, "front wall", V(-hx - CabR, 0, hz - CabR), V(-0.51f, yTop, hz + CabR));
            CampCol(f, "front wall", V(0.51f, 0, hz - CabR), V(hx + CabR, yTop, hz + CabR));
            CampCol(f, "over the door", V(-0.51f, 2.1f, hz - CabR), V(0.51f, yTop, hz + CabR));
            CampCol(f, "back wall", V(-hx - CabR, 0, -hz - CabR), V(hx + CabR, yTop, -hz + CabR));
            foreach (float s in new[] { -1f, 1f })
            {
                float wx0 = s * hx - CabR, wx1 = s * hx + CabR;
                // These match the bottom of the sill buck and the top of the head buck in
                // CampWindow.
                float wy = winY0 - 0.07f, wy1 = winY1 + 0.06f;
                CampCol(f, "side wall", V(wx0, 0, -hz - CabR), V(wx1, wy, hz + CabR));
                CampCol(f, "side wall", V(wx0, wy1, -hz - CabR), V(wx1, yEnd, hz + CabR));
                float zFrom = -hz - CabR;
                foreach (float sz in stitches)
                { CampCol(f, "side wall", V(wx0, wy, zFrom), V(wx1, wy1, sz - TobDayHi - CreekFilm)); zFrom = sz + TobDayHi + CreekFilm; }
                CampCol(f, "side wall", V(wx0, wy, zFrom), V(wx1, wy1, hz + CabR));
            }
            CampCol(f, "floor", V(-hx + CabR, -0.3f, -hz + CabR), V(hx - CabR, 0.06f, hz - CabR));
            CampIndoors(f, V(-hx + CabR + CreekFilm, CreekFilm, -hz + CabR + CreekFilm), V(hx - CabR - CreekFilm, CeilY(half - CabR), hz - CabR - CreekFilm));
            // the cabin's furnishings
            string meal;
            // A failed fit-out is logged and reported, but it does not undo the built cabin.
            try { meal = CampFitCabin(f, b, role); }
            catch (Exception ep) { meal = "WARNING: not fitted out - " + ep.Message; Logger.LogWarning("Tamarack: the Tamarack " + role + " - " + ep.Message + "\n" + ep.StackTrace); }
            return role + " (" + b.kind + ") - a log cabin " + b.w.ToString("F0") + " x " + b.d.ToString("F0")
                   + " m at E " + b.e.ToString("F1") + " N " + b.n.ToString("F1")
                   + ", its door to compass " + b.yaw.ToString("F0") + " (" + logs + " logs, "
                   + (stitches.Count * 2) + " windows - " + casements + " casements, " + greened + " shutter parts green; its door "
                   + (door != null ? door.name : "MISSING") + (shut ? ", shut up" : "") + "; " + meal + ")";
        }
        private int CampWindow(LhSet k, CampMb bucks, float x, float s, float zc, // s: the wall's outward sign along X
                       float wy0, float wy1, int idx, bool shut, Material green, ref int greened)
        {
            // Here hz is half the window opening, not half the cabin's depth.
            float hz = TobDayHi;
            float winH = wy1 - wy0;
            // P measures "into" from this plane, 0.16 m out from the wall's centre line. Positive
            // values go toward the room.
            float inX = x + s * 0.16f;
            Vector3 o = V(s, 0f, 0f);
            // wall-plane coords: along z, into the cabin from the wall plane, up from the sill
            Func<float, float, float, Vector3> P = (l, into, y) => V(inX - s * into, wy0 + y, zc + l);
            Func<float, float, float, float, float, float, Vector3[]> R = (l0, l1, c0, c1, y0, y1) =>
                new[] { P(l0, c0, y0), P(l1, c1, y1) };
            Action<Vector3[]> B = q => bucks.Timber(q[0], q[1]);
            B(new[] { V(x - CabR - 0.03f, wy0 - 0.07f, zc - hz - CreekFilm - 0.02f),
                     V(x + CabR + 0.03f, wy0,        zc + hz + CreekFilm + 0.02f) });
            B(new[] { V(x - CabR - 0.03f, wy1,        zc - hz - CreekFilm - 0.02f),
                     V(x + CabR + 0.03f, wy1 + 0.06f, zc + hz + CreekFilm + 0.02f) });
            foreach (float e in new[] { -1f, 1f })
                B(new[] { V(x - CabR - 0.02f, wy0 - 0.03f, zc + e * hz),
                         V(x + CabR + 0.02f, wy1 + 0.03f, zc + e * (hz + CreekFilm)) });
            foreach (float e in new[] { -1f, 1f }) // the stops: both jambs, then the head and the sill
                B(R(e * (hz - 0.06f),         e * (hz + 0.005f),    0.13f, TcLidY0, -0.005f, winH + 0.005f));
            B(R(-hz + 0.06f, hz - 0.06f, 0.13f, TcLidY0, winH - 0.06f, winH + 0.005f)); // the head
            B(R(-hz + 0.06f, hz - 0.06f, 0.13f, TcLidY0, -0.005f, 0.06f));              // the sill
            // two casements, hinged at the jambs
            float HS = hz - 0.06f, fold = HS + TcLip - 0.002f;
            // The casements clear both sill and head by 0.048 m.
            float yS = 0.048f, ySp = winH - 2f * yS;
            int pn = 0; string gwp = k.gp + "win" + idx;
            foreach (float e in new[] { -1f, 1f })
                if (LhHang(k, "win", gwp, "window",
                    P(e * (HS + TcLip), 0.238f, yS), V(0f, 0f, -e), -o,
                    fold, ySp, 88f, false, false) != null) pn++;
            // two shutters outside
            foreach (float e in new[] { -1f, 1f })
            { Transform p = LhHang(k, "shut", k.gp + "shut" + idx, "shutters",
                P(e * (hz + CreekFilm + 0.01f), -0.03f, -0.04f), V(0f, 0f, -e), o,
                hz + CreekFilm + 0.007f, winH + 0.08f, 170f, !shut, true); greened += CampRecolour(p, green); }
            // a thin player-only wall across the opening
            GameObject gw = new GameObject("window wall (player only) " + idx) { layer = PlayerOnlyLayer };
            gw.transform.SetParent(k.frame, false); gw.transform.localPosition = V(x, (wy0+wy1)*0.5f, zc);
            gw.AddComponent<BoxCollider>().size = new Vector3(0.04f, winH, CreekBank);
            // Only the casements that hung are counted here; shutters show up in greened.
            return pn;
        }
        // The cabins' green boards (floor, ceiling, gables inside): the lighthouse's own green
        // boards from the bundle (one material for the session), else the camp's plain boards.
        private Material CampGreen()
        {
            return EnsureBundle() != null ? MatFor(new[] { "GreenBoards", "green_boards", "green_boards_n", "1.0 1.0 1.0 1.0", "0", "0.100", "GreenBoards" }) : _cFir;
        }

        // The door and window bucks: the lighthouse's green door frames, else the camp's oak.
        private Material CampGreenFrame()
        {
            return EnsureBundle() != null ? MatFor(new[] { "DoorFrame", "green_boards", "-", "0.78 0.8 0.76 1.0", "0", "0.100", "DoorFrame" }) : _cOak;
        }

        /// <summary>A hung shutter's parts painted green: every part but its iron and glass (named
        /// so, as LhRowGuess reads them) takes the green boards. Returns how many parts were
        /// painted; none for a shutter that did not hang or no green.</summary>
        private static int CampRecolour(Transform leaf, Material green)
        {
            if (leaf == null || green == null) return 0;
            int n = 0;
            foreach (MeshRenderer r in leaf.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null || r.name.Contains("Iron") || r.name.Contains("Glass")) continue;
                Material[] ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++) ms[i] = green;
                r.sharedMaterials = ms;
                n++;
            }
            return n;
        }

        private static CampMb CampOakMb()
        {
            return new CampMb(0.5f, 2f, true);
        }

        /// <summary>A lumber pile: nine lifts of boards with stickers between the lifts,
        /// on two bearers.</summary>
        private string BuildCampLumber(Transform camp, CampBox b, float g)
        {
                Transform f = (CampFrame(camp, "lumber pile (Tamarack camp)",
                                         b.e, g, b.n, b.yaw));
                float hx = b.w * 0.5f, hz = b.d * 0.5f;
                CampMb slats = new CampMb(2.56f, LhChimBreastX, true);
                CampMb oak = CampOakMb();
                CampMb bark = CampBarkMb();
                CampMb ends = new CampMb(TobDayHi);
                // the bearers: two logs on the ground under the boards
                foreach (float bx in new[] { -hx + LhGlowDeg, hx - LhGlowDeg })
                    bark.Log(V(bx, 0.08f, -hz - 0.1f), V(bx, 0.08f, hz + 0.1f), 0.09f, 8, ends);
                // Seven boards span the depth less 0.1 m at each end, so d = 1.6 gives 0.2 m
                // boards. yTop starts at the bearers' top, 0.08 + 0.09.
                float yTop = 0.17f, bd = (b.d - 0.2f) / 7f;
                for (int l = 0; l < 9; l++)
                {
                    for (int p = 0; p < 7; p++)
                    {
                        float dz = -hz + 0.1f + p * bd; // a small gap between neighbouring boards
                        slats.Timber(V(-hx, yTop, dz + TcLip), V(hx, yTop + 0.045f, dz + bd - TcLip));
                    }
                    yTop += 0.045f;
                    if (l == 8) break; // no stickers on top of the last lift
                    foreach (float sx in new[] { -hx + CabP, -hx * 0.33f, hx * 0.33f, hx - CabP })
                        oak.Timber(V(sx - 0.02f, yTop, -hz + CreekFilm), V(sx + 0.02f, yTop + 0.04f, hz - CreekFilm));
                    yTop += 0.04f;
                }
                slats.Make(f, "boards", _cFir); oak.Make(f, "stickers", _cOak);
                bark.Make(f, "bearers", _cBark); ends.Make(f, "bearers' ends", _cEnd);
                // Nine 0.045 m lifts and eight 0.04 m sticker layers give 0.17 + 0.405 + 0.32 =
                // 0.895 m.
                CampCol(f, "lumber pile", V(-hx, 0, -hz), V(hx, yTop, hz));
                return "a lumber pile " + b.w.ToString("F0") + " x " + b.d.ToString("F1")
                       + " m, " + 9 + " layers of boards on stickers, " + yTop.ToString("F2") + " m high";
            }

        /// <summary>A log pile: bark-covered rounds in tiers of four, three and two,
        /// held by stakes at both ends.</summary>
        private string BuildCampLogs(Transform camp, CampBox b, float g)
        {
                Transform f = (CampFrame(camp, "log pile (Tamarack camp)", b.e, g, b.n, b.yaw));
                float hx = b.w * 0.5f, hz = b.d * 0.5f;
                CampMb bark = CampBarkMb();
                CampMb ends = new CampMb(TobDayHi);
                // The seed comes from the pile's north position, so the same spot yields the same
                // logs each build. The draws below must keep their order.
                var rng = new System.Random(7177 + Mathf.RoundToInt(b.n * 10f));
                int n = 0; float yTop = 0f;
                int[] per = { 4, 3, 2 };
                float y0 = 0f;
                for (int tier = 0; tier < per.Length; tier++)
                {
                    int count = per[tier];
                    // r0 comes to (d - LhBeamClear) / 8 in every tier. With 1.6 that is 0.2 m, and
                    // the tiers are 1.6, 1.2 and 0.8 m wide.
                    float bank = (b.d - LhBeamClear) * count / per[0], r0 = bank / count * 0.5f;
                    // Each tier rises 1.62·r0, less than the √3·r0 ≈ 1.73·r0 of touching rounds,
                    // so each tier sinks into the one below.
                    y0 = tier == 0 ? r0 : y0 + r0 * 1.62f;
                    for (int k3 = 0; k3 < count; k3++)
                    {
                        // Each log is 0.86 to 0.98 of r0, never thicker than its slot.
                        float r = r0 * (0.86f + 0.12f * (float) rng.NextDouble());
                        // z is the position across the pile, centring the tier.
                        float z = -bank * 0.5f + r0 + k3 * 2f * r0;
                        float off = ((float) rng.NextDouble() - 0.5f) * TobDayHi;
                        float half = hx - 0.1f - 0.2f * (float) rng.NextDouble();
                        bark.Log(V(-half + off, y0, z), V(half + off, y0, z), r, PlayerOnlyLayer, ends);
                        n++;
                        yTop = Mathf.Max(yTop, y0 + r);
                    }
                }
                CampMb oak = CampOakMb();
                foreach (float xb in new[] { -hx + LhGlowDeg, hx - LhGlowDeg })
                    foreach (float zs in new[] { -1f, 1f }) // stakes at each end of the pile
                        oak.Timber(V(xb - 0.04f, -0.3f, zs * (hz - 0.02f) - 0.04f),
                                   V(xb + 0.04f, 0.9f, zs * (hz - 0.02f) + 0.04f));
                bark.Make(f, "logs", _cBark); ends.Make(f, "log ends", _cEnd); oak.Make(f, "stakes", _cOak);
                CampCol(f, "log pile", V(-hx, 0, -hz), V(hx, yTop, hz));
                return "a log pile of " + n + " logs, " + yTop.ToString("F1") + " m high";
            }
    }
}
