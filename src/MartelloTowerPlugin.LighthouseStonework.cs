using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;



namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        // An arch's springing as a share of its height: 0.75 makes the 2.3 m door's arch (hw 0.6)
        // nearly round, as LhDoorStop's comment says.
        const float LhLeafSpring = 0.75f;
        // the keeper's lighthouse's paints from the bundle (LhPaints2)
        Material _lhExt;
        Material _lhPlaster;
        Material _lhBrick;
        Material _lhBrickSoot;
        Material _lhAshlar;
        Material _lhMortar;
        Material[] _lhArch;
        Material _lhHearth;
        Material _lhGreen;
        Material _lhGreenFrame;
        Material _lhJoist;
        Material _lhCeil;
        Material _lhGalBoards;
        Material _lhLampGlass;
        Material _lhWinGlass;

        private void LhPaints2()

        {

            // The shell's paints: taken from the bundle when it is loaded, otherwise

            // falling back to the cliff, wood and board materials.

            if (_sh == null) { try { if (Refs.islands != null) foreach (Transform i in Refs.islands) if (i != null) { _sh = GameShaderOf(i); if (_sh != null) break; } } catch (Exception) { } if (_sh == null) _sh = Shader.Find("Standard"); }

            // The fallback is used whenever no bundle is loaded; the name, textures, colour and
            // gloss then have no effect.
            Func<string, string, string, string, string, Material, Material> M = (name, tex, nrm, col, gloss, fb) =>

                _bundle != null ? MatFor(new [] { name, tex, nrm, col, "0", gloss, name }) : fb;

            _lhExt     = M("Exterior", "exterior", "exterior_n", "1.0 1.0 1.0 1.0", "0.025", _lhCliff);

            _lhPlaster = M("Plaster", "plaster", "plaster_n", "1.0 1.0 1.0 1.0", "0.025", _lhCliff);

            _lhBrick   = M("BrickWall", "brick_wall", "brick_wall_n", "1.0 1.0 1.0 1.0", "0.050", _lhCliff);

            _lhAshlar  = M("Ashlar", "ashlar", "ashlar_n", "1.0 1.0 1.0 1.0", "0.050", _lhCliff);

            _lhGreen   = M("GreenBoards", "green_boards", "green_boards_n", "1.0 1.0 1.0 1.0", "0.100", _lhBoards);

            _lhGreenFrame = M("DoorFrame", "green_boards", "-", "0.78 0.8 0.76 1.0", "0.100", _lhBoards);

            _lhDark = M("DarkWood", "door_oak", "-", "0.6 0.52 0.44 1.0", "0.150", _lhWood);

            _lhHearth  = M("HearthSlate", "hearth_slate", "hearth_slate_n", "1.0 1.0 1.0 1.0", "0.075", _lhCliff);

            _lhFloorB  = M("FloorBoards", "floor_boards", "floor_boards_n", "1.0 1.0 1.0 1.0", "0.100", _lhBoards);

            _lhCeil    = M("lighthouse ceiling boards", "floor_boards", "floor_boards_n", "0.58 0.5 0.43 1.0", "0.075", _lhBoards);

            _lhBrickSoot = M("BrickSoot", "brick_wall", "brick_wall_n", "0.36 0.33 0.30 1.0", "0.030", _lhCliff);

            _lhArch    = new[] { M("ArchA", "brick_grime", "-", "0.62 0.54 0.40 1.0", "0.050", _lhCliff),

                                 M("ArchB", "brick_grime", "-", "0.58 0.50 0.37 1.0", "0.050", _lhCliff),

                                 M("ArchC", "brick_grime", "-", "0.55 0.47 0.35 1.0", "0.050", _lhCliff) };

            _lhMortar  = M("Mortar", "brick_grime", "-", "0.62 0.59 0.53 1.0", "0.020", _lhCliff);

            _lhJoist   = M("Joist", "floor_boards", "-", "0.75 0.72 0.68 1.0", "0.075", _lhBoards);

            // Built only once, and only when a board material exists. Otherwise LhPutSet falls
            // back to _lhBoards itself.
            if (_lhGalBoards == null && _lhBoards != null)

            {   // gallery boards: a weathered copy of the board material

                _lhGalBoards = new Material(_lhBoards) { name = "tamarack lighthouse gallery boards (weathered)", color = new Color(0.8f, 0.79f, 0.77f) };

                _lhGalBoards.SetFloat("_Glossiness", 0.020f);

            }

            if (_lhWinGlass == null) _lhWinGlass = AlveLia.GameGlass.Follow(MatFor(new [] { "G", "-", "-", "0.55 0.65 0.7 0.35", "1", "0.450", "Glass" }));

            if (_lhLampGlass == null)

            {   // The lamp room glass: a copy of the game's own window glass, when it can be found.

                // Any exception is swallowed and gm stays null; LhPutSet then falls back to
                // _lhGlass.
                Material gm = null; try { foreach (var x in Resources.FindObjectsOfTypeAll<Material>()) if (x != null && x.name == "glass window transparent cleaner" && x.shader != null) { gm = x; break; } } catch (Exception) { }

                // The copy's texture repeats 2.5 times per UV unit.
                if (gm != null) { _lhLampGlass = new Material(gm) { name = "tamarack lighthouse lamp room glass (the game's '" + gm.name + "')" }; const float sc = 2.5f; _lhLampGlass.mainTextureScale = new Vector2(sc, sc); }

            }

            if (_ladderMat == null)

            {   // The tower's ladder, textured with the bundle's oak.

                // With no bundle the ladder gets no texture and shows only its tint.
                Texture2D oak = _bundle != null ? _bundle.LoadAsset<Texture2D>("door_oak") : null;

                // Relies on _sh, which was set at the top.
                _ladderMat = new Material(_sh) { name = "martello tower ladder", mainTexture = oak, color = new Color(0.8f, 0.76f, 0.7f) };

                // Guarded because _sh may be a game shader without this property.
                if (_ladderMat.HasProperty("_Glossiness")) _ladderMat.SetFloat("_Glossiness", 0.05f);

            }

        }



        // ----------------------------------------------------------------

        // A fresh set of meshes for the shell, one per material. Those built

        // with k.col also feed the shared collider mesh.

        // ----------------------------------------------------------------

        private LhSet LhNewSet(Transform frame, int layer, string gp)

        {

            var k = new LhSet { frame = frame, layer = layer, btn = WorldButtonLayer(), gp = gp };

            // Built first because every mesh handed k.col adds to it. The V meshes and those
            // without k.col stay out of the collider.
            k.col   = new LhMesh(1f);    // collider

            k.stone = new LhMesh(LhK.STONE_TILE, k.col);

            k.stoneV= new LhMesh(LhK.STONE_TILE);

            k.boards = new LhMesh(1f, k.col); k.boardsV = new LhMesh(1f);

            k.wood = new LhMesh(1f, k.col); k.woodV = new LhMesh(1f);

            k.copper = new LhMesh(1f, k.col); k.copperV = new LhMesh(1f);

            k.tiles = new LhMesh(1.5f, k.col); k.iron = new LhMesh(1f);

            k.soot = new LhMesh(1f); k.lglass = new LhMesh(1f); k.wglass = new LhMesh(1f);

            k.treadCol = new LhMesh(1f); k.rampCol = new LhMesh(1f);

            k.ext   = new LhMesh(LhK.EXT_U, LhK.EXT_V, k.col);

            k.plaster= new LhMesh(2f, k.col);

            k.brick = new LhMesh(3.76f, 3.6f, k.col);

            k.ashlar = new LhMesh(4f, 1.05f, k.col);

            k.green = new LhMesh(2.24f, k.col);

            k.greenF= new LhMesh(2.24f, k.col);

            // The 1.08 and PierTop here are also the divisors of the door stop's UVs.
            k.dark  = new LhMesh(1.08f, PierTop, k.col);

            k.darkV = new LhMesh(1.08f, PierTop);

            k.hearth = new LhMesh(1f, k.col);

            k.ceil  = new LhMesh(1f);

            k.brickSoot = new LhMesh(3.76f, 3.6f);

            k.mortar = new LhMesh(1f);

            k.arch = new [] { new LhMesh(1f), new LhMesh(1f), new LhMesh(1f) };

            k.floorB = new LhMesh(2.56f, 4.8f, k.col); k.joist = new LhMesh(2.56f, 4.8f);

            k.gal   = new LhMesh(1f, k.col);

            return k;

        }



        // One set's meshes put into the scene, each under its own material.

        private void LhPutSet(LhSet k)

        {

            Transform frame = k.frame; int layer = k.layer;

            LhObj(frame, "render", k.ext,   _lhExt,     layer, true); LhObj(frame, "plaster", k.plaster, _lhPlaster, layer, true);

            LhObj(frame, "brick", k.brick, _lhBrick, layer, true); LhObj(frame, "dressed stone", k.ashlar, _lhAshlar, layer, true);

            LhObj(frame, "green boards",      k.green,  _lhGreen,  layer, true);

            LhObj(frame, "green door frames", k.greenF, _lhGreenFrame,  layer, true);

            LhObj(frame, "dark wood",   k.dark,   _lhDark,   layer, true);

            LhObj(frame, "dark wood (2)", k.darkV,  _lhDark,   layer, true);

            LhObj(frame, "hearth",      k.hearth, _lhHearth, layer, true);

            LhObj(frame, "ceiling boards", k.ceil, _lhCeil, layer, true);

            LhObj(frame, "fireplace brick (sooted)", k.brickSoot, _lhBrickSoot, layer, true);
            LhObj(frame, "arch mortar", k.mortar, _lhMortar, layer, true);

            // The three arch meshes pair up by index with the three arch materials. With no
            // material array each gets null.
            for (int c = 0; c < 3; c++) LhObj(frame, "arch bricks " + ((char)('A' + c)), k.arch[c], _lhArch != null ? _lhArch[c] : null, layer, true);

            LhObj(frame, "floor boards", k.floorB, _lhFloorB, layer, true);

            LhObj(frame, "joists", k.joist, _lhJoist, layer, true);

            LhObj(frame, "gallery boards",       k.gal,    _lhGalBoards != null ? _lhGalBoards : _lhBoards, layer, true);

            // Both glass meshes pass false where every other mesh passes true.
            LhObj(frame, "lamp room glass",      k.lglass, _lhLampGlass != null ? _lhLampGlass : _lhGlass, layer, false);

            LhObj(frame, "window glass",         k.wglass, _lhWinGlass != null ? _lhWinGlass : _lhGlass, layer, false);

        }

        // UV on the ashlar atlas for stone i: picks, in turn, one of the atlas stones
        // long enough for len (or the longest when none is), and maps along/down
        // across the part of it the stone uses.
        private static UnityEngine.Vector2 LhStoneUv(int i, float along, float down, float len, float hgt)

        {
            // LhAshlar holds one triple per atlas stone: its row c, its left edge x and its length
            // b. The atlas is 4 units wide and 1.05 high, three rows of 0.35.
            int n = LhAshlar.Length / 3;
            int biggest = 0, fit = 0, pick = -1;

            for (int j = 0; j < n; j++)
            {
                if (LhAshlar[3 * j + 2] > LhAshlar[3 * biggest + 2]) biggest = j;
                if (LhAshlar[3 * j + 2] - 0.024f >= len) fit++;
            }

            if (fit == 0) pick = biggest;
            else
            {
                // The double modulo keeps k in 0..fit-1 even for a negative i, so the fitting
                // stones are used in turn.
                int k = ((i % fit) + fit) % fit;

                for (int j = 0; j < n; j++)
                    if (LhAshlar[3 * j + 2] - 0.024f >= len)

                        if (k-- == 0) { pick = j; break; }
            }

            // Only reached if the counting loop finds no match; it keeps pick a valid index.
            if (pick < 0) pick = biggest;
            float c = LhAshlar[3 * pick], x = LhAshlar[3 * pick + 1], b = LhAshlar[3 * pick + 2];
            // 0.024 is a 0.012 margin at each end of an atlas stone; hh is capped at 0.326, a
            // row's 0.35 less both margins.
            float wh = Mathf.Min(len, b - 0.024f), hh = Mathf.Min(hgt, 0.326f);
            // The used length is centred on the atlas stone. For example b = 1.0, len = 0.5:
            // usable 0.976, wh = 0.5, so u runs from (x + 0.25) / 4 to (x + 0.75) / 4.
            return new UnityEngine.Vector2((x + 0.012f + (b - 0.024f - wh) * 0.5f + wh * along) / 4f,
                                            ((c + 1f) * 0.35f - 0.012f - hh * down) / 1.05f);
        }

        // A stone's front becomes five faces: the front pushed out by proud, and four
        // sides running back behind it. The outward hint decides which way the
        // front's normal faces.
        private static void LhStone(LhSet k, Vector3[] q, Vector3 outHint, float back, float proud)
        {
            Vector3 n = Vector3.Cross(q[1] - q[0], q[3] - q[0]);
            // A degenerate quad is dropped before k.stones is advanced, so it uses no stone index.
            if (n.sqrMagnitude < 1e-10f) return;
            n.Normalize();
            if (Vector3.Dot(n, outHint) < 0f) n = -n;
            float uw = (q[1] - q[0]).magnitude, uh = (q[3] - q[0]).magnitude;
            // Each stone takes the next index, so neighbouring stones draw different atlas stones.
            int j = k.stones++;
            var o = new Vector3[4]; var i = new Vector3[4];
            for (int t = 0; t < 4; t++) { o[t] = q[t] + n * proud; i[t] = q[t] - n * back; }
            k.ashlar.Poly(o, new[] { n, n, n, n }, new[] { LhStoneUv(j, 0, 1, uw, uh), LhStoneUv(j, 1, 1, uw, uh),
                LhStoneUv(j, 1, 0, uw, uh), LhStoneUv(j, 0, 0, uw, uh) }, n);
            Vector3 cO = (o[0] + o[1] + o[2] + o[3]) * 0.25f;
            for (int e = 0; e < 4; e++)
            {
                int f = (e + 1) % 4;
                Vector3 z = o[f] - o[e];
                Vector3 sn = Vector3.Cross(z, n); if (sn.sqrMagnitude < 1e-10f) continue; sn.Normalize();
                // Side normals are flipped to point away from the front's centre, whatever the
                // corner order.
                if (Vector3.Dot(sn, (o[e] + o[f]) * 0.5f - cO) < 0f) sn = -sn;
                float us = Mathf.Min(1f, z.magnitude / Mathf.Max(0.05f, uw));
                // Side UVs are fractions of the same atlas patch, capped at 1. For example proud
                // 0.025, back 0.006, uh 0.3: vs = 0.103.
                float vs = Mathf.Min(1f, (proud + back) / Mathf.Max(0.05f, uh));
                k.ashlar.Poly(new[] { o[e], o[f], i[f], i[e] },
                    new[] { sn, sn, sn, sn }, new[] { LhStoneUv(j, 0, 0, uw, uh), LhStoneUv(j, us, 0, uw, uh),
                    LhStoneUv(j, us, vs, uw, uh), LhStoneUv(j, 0, vs, uw, uh) }, sn);
            }
        }

        // A stone in an upright flat face: from l0 to l1 along an, y0 to y1 up from o.
        private static void LhFlatStone(LhSet k, Vector3 o, Vector3 an, Vector3 outw, float l0, float l1, float y0, float y1, float back, float proud)
        {
            Vector3 u = Vector3.up;
            LhStone(k, new[] { o + an * l0 + u * y0, o + an * l1 + u * y0, o + an * l1 + u * y1, o + an * l0 + u * y1 }, outw, back, proud);
        }

        private static void LhTowerPlinth(LhSet k, float yB, float yP)

        {   // The dressed-stone plinth wrapped round the tower from yB up to yP, leaving
            // a gap either side of the angle 0; its top is capped and its two ends closed.
            float gap = Mathf.Asin(Mathf.Min(0.99f, 0.7773279f)) * 57.29578f;
            float aStart = gap;
            float aEnd = 360f - gap;
            const float Y = 4.94f;
            // Segments of at most 3.75 degrees. For example a 90 degree span gives 24.
            int n = UnityEngine.Mathf.CeilToInt((aEnd - aStart) / 3.75f);
            var ys = new System.Collections.Generic.List<float> { yB };
            // When the plinth crosses y = 0, each segment is split there, so one row ends and the
            // next starts at that height.
            if (yB < 0f && yP > 0f) ys.Add(0f);
            ys.Add(yP);
            for (int i = 0; i < n; i++)
            {
                float a = aStart + (aEnd - aStart) * i / n, b = aStart + (aEnd - aStart) * (i + 1) / n;
                UnityEngine.Vector3 v = LhPol(1f, a, 0f), w = LhPol(1f, b, 0f);
                // u is arc length on a 4.94 radius divided by the atlas's 4-unit width, so the
                // texture runs on round the tower.
                float u = a * Mathf.Deg2Rad * Y / 4f, ua = b * Mathf.Deg2Rad * Y / 4f;
                for (int j = 0; j + 1 < ys.Count; j++)
                {
                    float lo = ys[j], hi = ys[j + 1];
                    if (hi - lo < 0.001f) continue;
                    // The plinth face stands 0.04 out from the wall's outer radius at each height.
                    k.ashlar.Poly(new[] { LhPol(LhROut(lo) + 0.04f, a, lo), LhPol(LhROut(lo) + 0.04f, b, lo), LhPol(LhROut(hi) + 0.04f, b, hi), LhPol(LhROut(hi) + 0.04f, a, hi) },
                        new[] { v, w, w, v },
                        new UnityEngine.Vector2[] { new UnityEngine.Vector2(u, lo / 1.05f),
                            new UnityEngine.Vector2(ua, lo / 1.05f),
                        new UnityEngine.Vector2(ua, hi / 1.05f),
                        new UnityEngine.Vector2(u, hi / 1.05f)
                    }, v + w);
                }
                float rTop = LhROut(yP);
                // The top cap runs from 0.006 inside the wall face to the plinth's front.
                k.ashlar.Flat(UnityEngine.Vector3.up, new[] { LhPol(rTop - 0.006f, a, yP), LhPol(rTop + 0.04f, a, yP),
                                LhPol(rTop + 0.04f, b, yP), LhPol(rTop - 0.006f, b, yP) });
            }
            foreach (float f in new[] { aStart, aEnd })
            {
                UnityEngine.Vector3 qo = Vector3.Cross(UnityEngine.Vector3.up, LhPol(1f, f, 0f));
                // The end face at aStart is negated so the two ends face opposite ways along the
                // ring.
                if (f == aStart) qo = -qo;
                k.ashlar.Flat(qo, new[] { LhPol(LhROut(yB) - 0.006f, f, yB), LhPol(LhROut(yB) + 0.04f, f, yB),
                            LhPol(LhROut(yP) + 0.04f, f, yP), LhPol(LhROut(yP) - 0.006f, f, yP) });
            }
        }

        private static void LhTowerSurround(LhSet k, LhOp o)

        {   // The opening's dressed-stone surround: alternating long and short quoins up
            // both jambs, a lintel over the head and a sill below.
            var dir = LhPol(1f, o.a, 0f);
            var right = new UnityEngine.Vector3(dir.z, 0f, -dir.x);
            const float t = 0.025f; // how far the stones stand proud
            const float back = 0.006f; // how far they run back into the wall

            // S puts a point on the outer wall face at sideways offset l. The Max keeps Sqrt
            // defined when l exceeds the radius.
            Func<float, float, Vector3> S = (l, y) => { float rr = LhROut(y); return dir * Mathf.Sqrt(Mathf.Max(0f, rr * rr - l * l)) + right * l + UnityEngine.Vector3.up * y; };

            Action<float, float, float, float, float, float> ST = (l0, l1, y0, y1, bk, proud) => LhStone(k, new[] {
                S(l0, y0), S(l1, y0), S(l1, y1), S(l0, y1) }, dir, bk, proud);
            // The quoins start 0.002 outside the opening's half-width.
            float H = o.w + 0.002f;
            float h0 = o.y0 + 0.012f;
            // Courses about 0.33 high, at least two. For example 1.4 of jamb: RoundToInt(4.24) = 4
            // courses of 0.35.
            int m = Mathf.Max(2, Mathf.RoundToInt((o.y1 - h0) / 0.33f)); float dh = (o.y1 - h0) / m;

            for (int j = 0; j < m; j++)

                foreach (float f in new[] { -1f, 1f })

                {
                    // Long (0.28) and short (0.17) quoins swap sides each course: on course 0 the
                    // right jamb (f = 1) gets the long one and the left the short.
                    float wd = (j + (f > 0f ? 0 : 1)) % 2 == 0 ? 0.28f : 0.17f;
                    ST(f * H, f * (H + wd), h0 + j * dh, h0 + (j + 1) * dh, back, t);
                }

            // The lintel; a wide one gets a raised keystone in the middle.
            float hw = o.w + 0.28f, yl0 = o.y1 + 0.002f, yl1 = o.y1 + 0.3f;
            // A lintel up to 1.1 wide is one stone. A wider one is three: a 0.4 keystone 0.04
            // taller and 0.03 proud, against 0.025 for the rest.
            if (2f * hw <= 1.1f) ST(-hw, hw, yl0, yl1, back, t);
            else
            {
                ST(-hw, -0.2f, yl0, yl1, back, t);
                ST(-0.2f, 0.2f, yl0, yl1 + 0.04f, back, 0.03f);
                ST(0.2f, hw, yl0, yl1, back, t);
            }
            // The sill.
            ST(-(o.w + 0.07f), o.w + 0.07f, o.y0 - 0.1f, o.y0 + 0.012f, 0.14f, 0.06f);
        }

        private static void LhRevealSill(LhSet k, LhOp o)

        {   // The stone floor of the opening's reveal, laid in strips from the inner
            // face of the wall to the outer.
            Vector3 dir = LhPol(1f, o.a, 0f); Vector3 right = new Vector3(dir.z, 0f, -dir.x);

            Func<float, float, Vector3> S = (r, l) => dir * Mathf.Sqrt(Mathf.Max(0f, r * r - l * l)) + right * l + UnityEngine.Vector3.up * o.y0;
            float inR = LhRIn(o.y0), outR = LhROut(o.y0);
            // Strips about 0.33 deep, at least one, from the inner radius out.
            for (int j = Mathf.Max(1, UnityEngine.Mathf.CeilToInt((outR - inR) / 0.33f)), n = 0; n < j; n++)
            {
                float a = (float)n / j, b = (float)(n + 1) / j; int i = k.stones++; var p = new System.Collections.Generic.List<UnityEngine.Vector3>(); var q = new System.Collections.Generic.List<UnityEngine.Vector2>();

                // The front edge of a strip, then its back edge in reverse, give one closed
                // outline of 18 points across the opening's full width.
                for (int c = 0; c <= 8; c++) { float l = -o.w + 2f * o.w * c / 8f; p.Add(Vector3.Lerp(S(inR, l), S(outR, l), a)); q.Add(LhStoneUv(i, c / 8f, 1, 2f * o.w, (outR - inR) / j)); }
                for (int c = 8; c >= 0; c--) { float l = -o.w + 2f * o.w * c / 8f; p.Add(Vector3.Lerp(S(inR, l), S(outR, l), b)); q.Add(LhStoneUv(i, c / 8f, 0, 2f * o.w, (outR - inR) / j)); }
                k.ashlar.Poly(p.ToArray(), null, q.ToArray(), UnityEngine.Vector3.up);
            }
        }

        private static void LhDoorStop(LhMesh m, LhSet k, float dy, float zs)

        {   // The door's stop in m: an upright batten up each jamb to the springing,
            // then a round arch of sixteen segments over the head.
            float yC, rise;
            // Everything below goes into m: k is replaced by a set whose only dark mesh is m.
            k = new LhSet { dark = m };
            float hw = LhK.MD_HW;
            LhArchOf(LhK.MD_H, out yC, out rise);
            foreach (float e in new[] { -1f, 1f })
                k.dark.Timber(new Vector3(e * (hw + 0.01f - 0.02f), dy, zs + 0.015f), new Vector3(e * (hw + 0.01f - 0.02f), dy + yC, zs + 0.015f),
                    UnityEngine.Vector3.right * 0.02f, UnityEngine.Vector3.forward * 0.015f, 0.2f + 0.3f * e);
            for (int e = 0; e < 16; e++)
            {
                // The angle runs from 0 to pi in 16 steps, so the arch goes from the right jamb
                // over to the left.
                float f = Mathf.PI * e / 16f;
                float e2 = Mathf.PI * (e + 1) / 16f;

                // The arch is elliptical, hw wide and rise high. add = -0.03 gives the inner edge
                // and 0.01 the outer, so the band is 0.04 wide.
                Func<float, float, float, Vector3> P = (t2, add, z) => new Vector3((hw + add) * UnityEngine.Mathf.Cos(t2), dy + yC + (rise + add) * UnityEngine.Mathf.Sin(t2), z);

                Vector3[] q = { P(f, -0.03f, zs), P(e2, -0.03f, zs), P(e2, 0.01f, zs), P(f, 0.01f, zs) };
                Vector2[] r = new Vector2[4];
                for (int c = 0; c < 4; c++) r[c] = new Vector2(q[c].x / 1.08f, q[c].y / PierTop);
                k.dark.Poly(q, null, r, UnityEngine.Vector3.back);
                // The back face is the same band 0.03 further along z, with the same UVs.
                k.dark.Poly(new[] { q[0] + Vector3.forward * 0.03f, q[1] + Vector3.forward * 0.03f, q[2] + Vector3.forward * 0.03f, q[3] + Vector3.forward * 0.03f },
                    null, r, UnityEngine.Vector3.forward);
                // the arch's underside
                Vector3[] s = { P(f, -0.03f, zs), P(e2, -0.03f, zs), P(e2, -0.03f, zs + 0.03f), P(f, -0.03f, zs + 0.03f) };
                // The underside normal points inward, toward the arch's centre.
                Vector3 sn = -new Vector3(Mathf.Cos((f + e2) * 0.5f), Mathf.Sin((f + e2) * 0.5f), 0f);
                Vector2[] su = new Vector2[4];
                // v is angle times hw, an arc length on the radius hw.
                for (int c = 0; c < 4; c++) su[c] = new Vector2(s[c].z / 1.08f + 0.3f, (f + (c == 1 || c == 2 ? e2 - f : 0f)) * hw / PierTop);
                k.dark.Poly(s, null, su, sn);
            }
        }

        private static void LhWinFrame(LhSet k, LhOp o)

        {   // The window's timber frame set midway through the wall: two stiles, head,
            // sill and a middle rail, and on a wide window a centre mullion.
            Vector3 dir = LhPol(1f, o.a, 0f); Vector3 right = new Vector3(dir.z, 0f, -dir.x);
            float r = (LhROut(o.y0) + LhRIn(o.y0)) * 0.5f;
            // dg is the depth where a jamb at half-width w meets the wall's mid radius. Every
            // frame part uses this one depth, so the frame is flat.
            float dg = UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0f, r * r - o.w * o.w));
            Func<float, float, Vector3> S = (l, bob) => dir * dg + right * l + UnityEngine.Vector3.up * bob;
            float inR = o.w - 0.002f, y0 = o.y0 + 0.002f, y1 = o.y1 - 0.002f;
            float mid = (y0 + y1) * 0.5f;
            foreach (float side in new[] { -1f, 1f })
                k.dark.Timber(S(side * (inR - 0.03f), y0), S(side * (inR - 0.03f), y1),
                    right * 0.03f, dir * 0.04f, 0.1f + 0.3f * side);
            k.dark.Timber(S(-inR + 0.06f, y1 - 0.03f), S(inR - 0.06f, y1 - 0.03f), UnityEngine.Vector3.up * 0.03f, dir * 0.04f, 0.2f);
            k.dark.Timber(S(-inR + 0.06f, y0 + 0.03f), S(inR - 0.06f, y0 + 0.03f), UnityEngine.Vector3.up * 0.03f, dir * 0.04f, 0.6f); k.dark.Timber(S(-inR + 0.06f, mid), S(inR - 0.06f, mid), UnityEngine.Vector3.up * 0.02f, dir * 0.024f, 0.4f);
            // Only a window wider than 0.45 on each side gets a mullion. It is split by the middle
            // rail, with 0.02 clear either side.
            if (o.w > 0.45f)
            {
                k.dark.Timber(S(0f, y0 + 0.06f), S(0f, mid - 0.02f), right * 0.02f, dir * 0.024f, 0.7f); k.dark.Timber(S(0f, mid + 0.02f), S(0f, y1 - 0.06f), right * 0.02f, dir * 0.024f, 0.8f);
            }
        }

        // A straight wall from s0 to s1 along its run and yb to yt up, between t0 and t1
        // across it, with rectangular holes (x..y along, z..w up) left open. alongZ: the
        // wall runs along z, otherwise along x. outerAtT1: the face at t1 is the outer one.
        private static void LhWall2(LhMesh outM, LhMesh inM, LhMesh cutM,
            bool alongZ, float t0, float t1, float s0, float s1, float yb, float yt,
            System.Collections.Generic.List<UnityEngine.Vector4> holes, bool outerAtT1)

        {
            var cuts = new System.Collections.Generic.List<float> { s0, s1 };

            // Only hole edges strictly inside s0..s1 split the run, so a hole reaching past either
            // end is clipped to the wall.
            foreach (var g in holes) { if (g.x > s0 && g.x < s1) cuts.Add(g.x); if (g.y > s0 && g.y < s1) cuts.Add(g.y); }

            cuts.Sort();

            for (int j = 0; j + 1 < cuts.Count; j++)

            {
                float a = cuts[j], b = cuts[j + 1];

                // Skips zero-width columns from holes sharing an edge.
                if (b - a < 0.001f) continue;

                // A hole covers a column when the column's midpoint lies inside it.
                float m = (a + b) * 0.5f;

                var hs = new System.Collections.Generic.List<UnityEngine.Vector2>();

                foreach (var g in holes) if (m > g.x && m < g.y) hs.Add(new UnityEngine.Vector2(g.z, g.w));



                // Holes are taken bottom first so the solid pieces can be built upward.
                hs.Sort(delegate(UnityEngine.Vector2 p, UnityEngine.Vector2 q) { return p.x.CompareTo(q.x); });

                float y = yb;
                foreach (UnityEngine.Vector2 g in hs)

                {
                    if (g.x > y + 0.001f) Seg2(outM, inM, cutM, alongZ, t0, t1, a, b, y, UnityEngine.Mathf.Min(g.x, yt), outerAtT1);
                    // Max keeps y from dropping back when holes overlap up the column.
                    y = UnityEngine.Mathf.Max(y, g.y);
                }

                // The piece above the last hole. For example yb 0, yt 3, one hole from 1 to 2:
                // pieces 0..1 and 2..3.
                if (yt > y + 0.001f) Seg2(outM, inM, cutM, alongZ, t0, t1, a, b, y, yt, outerAtT1);
            }
        }

        // One solid block of wall, (sa..sb) along by (ya..yb) up: its faces at t0 and t1,
        // and the four cut faces across the wall's thickness.

        private static void Seg2(LhMesh outM, LhMesh inM, LhMesh cutM,
            bool alongZ, float t0, float t1, float sa, float sb, float ya, float yb, bool outerAtT1)

        {
            System.Func<float, float, float, UnityEngine.Vector3> v = (t, s, y) =>

                alongZ ? new UnityEngine.Vector3(t, y, s) : new UnityEngine.Vector3(s, y, t);

            UnityEngine.Vector3 pt = alongZ ? UnityEngine.Vector3.right : UnityEngine.Vector3.forward;
            UnityEngine.Vector3 ft = alongZ ? UnityEngine.Vector3.forward : UnityEngine.Vector3.right;
            (outerAtT1 ? outM : inM).Flat(pt, new[] { v(t1, sa, ya), v(t1, sb, ya), v(t1, sb, yb), v(t1, sa, yb) });
            (outerAtT1 ? inM : outM).Flat(-pt, new[] { v(t0, sa, ya), v(t0, sb, ya), v(t0, sb, yb), v(t0, sa, yb) });
            // Every block gets all four cut faces, at wall ends and hole sides, tops and bottoms
            // alike.
            cutM.Flat(ft, new[] { v(t0, sb, ya), v(t1, sb, ya), v(t1, sb, yb), v(t0, sb, yb) });
            cutM.Flat(-ft, new[] { v(t0, sa, ya), v(t1, sa, ya), v(t1, sa, yb), v(t0, sa, yb) });
            cutM.Flat(UnityEngine.Vector3.up, new[] { v(t0, sa, yb), v(t1, sa, yb), v(t1, sb, yb), v(t0, sb, yb) });
            cutM.Flat(UnityEngine.Vector3.down, new[] { v(t0, sa, ya), v(t1, sa, ya), v(t1, sb, ya), v(t0, sb, ya) });
        }

        private static void LhArchOf(float Hc, out float yc, out float rise)
        {   // For an arch whose crown is Hc high: the height of its springing (yc)
            // and how far the crown rises above it.
            yc = 0.01f + LhLeafSpring * (Hc - TcT);
            // By construction yc + rise always equals Hc.
            rise = Hc - yc;
        }
    }
}
