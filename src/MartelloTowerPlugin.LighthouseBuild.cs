/*
 * Builds the materials and the geometry for a lighthouse placed under a given root transform.
 * LhPaints runs once, guarded by _lhCliff, and fills the shared material fields. For each material
 * it tries a loaded game material first, then pictures found by name, then pictures read from
 * file, and finally plain colours. It records what it used in _lhPaintSaid, which BuildDkLights
 * folds into its report. BuildDkLights clears the previous build, makes sure the materials exist,
 * creates the parent object and hands each light to LhKeeper. The static helpers compute tower
 * radii and ground height and add wall, opening, floor and straight-wall geometry to LhMesh
 * builders; LhObj and LhCol turn finished builders into rendered or collider objects and record
 * each mesh in _lhOwnMeshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin
    {
        /// <summary>
        /// Tiles material; LhPaints also assigns it to _lhTiles, so both fields refer to the same
        /// instance.
        /// </summary>
        Material _lhRoof;
        /// <summary>
        /// Comma-joined notes from LhPaints saying where each material came from; BuildDkLights
        /// puts it into its report, and it keeps its old value when LhPaints returns early.
        /// </summary>
        string _lhPaintSaid;
        // Brick_02 (256 square DXT1 with its mips: 43704 bytes) and its normal map in the game's
        // files. Their offsets and prints are not known here (0: the print check refuses them).
        const long LhBrickAt = 0;
        const int LhBrickLen = 43704;
        const uint LhBrickPrint = 0;
        /// <summary>
        /// The normal map's length is passed inline as 87408, twice LhBrickLen, because DXT5 stores
        /// 16 bytes per 4x4 block against DXT1's 8 for the same size and mips.
        /// </summary>
        const long LhBrickNrmAt = 0;
        const uint LhBrickNrmPrint = 0;

        // Materials for the keeper's lighthouse: the game's own stone where it is loaded,
        // otherwise rebuilt from the game's pictures; the rest made here.
        private void LhPaints()
        {
            // A set _lhCliff means every material field was already built, so later builds reuse
            // the same materials and the earlier _lhPaintSaid.
            if (_lhCliff != null)
            {
                return;
            }
            List<string> notes = new List<string>();
            Material gameStone = null;
            // FindObjectsOfTypeAll also sees loaded materials that are not in any open scene; the
            // first one whose name and albedo texture name both match is taken.
            foreach (Material mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (mat != null && mat.name == "cliffrock" && mat.mainTexture != null && mat.mainTexture.name == "island cave church town_cliffrock_Albedo")
                {
                    gameStone = mat;
                    break;
                }
            }
            // The property names set below belong to the Standard shader; if it cannot be found,
            // the game stone's shader or _sh is used instead.
            Shader shader = Shader.Find("Standard");
            if (shader == null)
            {
                shader = gameStone != null ? gameStone.shader : _sh;
            }
            if (gameStone != null)
            {
                // _lhCliff now refers to the game's own material instance, not a copy, so any edit
                // made through it would also show on the game's rock.
                _lhCliff = gameStone;
                notes.Add("its stone the game's own 'cliffrock' (Bone Isle's)");
            }
            else
            {
                _lhCliff = new Material(shader) { name = "tamarack lighthouse stone" };
                // Each picture is looked up on its own, so any mix of found and missing maps can
                // occur; a missing one only drops its feature.
                Texture2D albedo = LhTexInMemory("island cave church town_cliffrock_Albedo", 4096);
                Texture2D normal = LhTexInMemory("island cave church town_cliffrock_Normal", 4096);
                Texture2D metal = LhTexInMemory("island cave church town_cliffrock_Metalness", 4096);
                if (albedo != null)
                {
                    // White, because the Standard shader multiplies the colour by the albedo, so
                    // the picture shows untinted.
                    _lhCliff.mainTexture = albedo;
                    _lhCliff.color = Color.white;
                }
                else
                {
                    _lhCliff.color = new Color(0.66f, 0.64f, 0.6f);
                }
                if (normal != null)
                {
                    _lhCliff.SetTexture("_BumpMap", normal);
                    // Setting the texture alone does not switch the shader variant at runtime; the
                    // keyword must be enabled as well, or the map is ignored.
                    _lhCliff.EnableKeyword("_NORMALMAP");
                }
                if (metal != null)
                {
                    _lhCliff.SetTexture("_MetallicGlossMap", metal);
                    _lhCliff.EnableKeyword("_METALLICGLOSSMAP");
                    // With _METALLICGLOSSMAP on, smoothness comes from the map's alpha times this
                    // scale. The zero _Glossiness and _Metallic below therefore only take effect
                    // when no metal map was found.
                    _lhCliff.SetFloat("_GlossMapScale", 0.175f);
                }
                _lhCliff.SetFloat("_Glossiness", 0f);
                _lhCliff.SetFloat("_Metallic", 0f);
                notes.Add(albedo != null ? "its stone made from the game's stone pictures" : "WARNING: its stone plain grey (the game's stone paint was not found)");
            }

            // This colour tints the brick picture. If no brick is found, it is the whole look of
            // the tiles.
            _lhRoof = new Material(shader) { name = "tamarack lighthouse tiles (Bone Isle's numbers)", color = new Color(0.523f, 0.737f, 0.467f) };
            Texture2D brick = LhTexInMemory("Brick_02", 256);
            Texture2D brickNrm = LhTexInMemory("Brick_02_Nrm", 256);
            string brickFrom = "in memory";
            // The lookup order is memory first, then the file. If the file read also fails, the
            // note takes the WARNING branch, so "read from the game's files" only appears when the
            // read succeeded.
            if (brick == null)
            {
                brick = LhTexFromFile("Brick_02", LhBrickAt, LhBrickLen, LhBrickPrint, TextureFormat.DXT1, false);
                brickFrom = "read from the game's files";
            }
            if (brickNrm == null)
            {
                brickNrm = LhTexFromFile("Brick_02_Nrm", LhBrickNrmAt, 87408, LhBrickNrmPrint, TextureFormat.DXT5, true);
            }
            if (brick != null)
            {
                _lhRoof.mainTexture = brick;
            }
            if (brickNrm != null)
            {
                _lhRoof.SetTexture("_BumpMap", brickNrm);
                _lhRoof.SetFloat("_BumpScale", 3.41f);
                _lhRoof.EnableKeyword("_NORMALMAP");
            }
            _lhRoof.SetFloat("_Glossiness", 0.37f);
            _lhRoof.SetFloat("_Metallic", 0.48f);
            _lhTiles = _lhRoof;
            notes.Add(brick != null ? "the cabin's tiles the game's brick (" + brickFrom + ") in Bone Isle's copper-green" : "WARNING: the tiles plain (the game's brick picture was not found)");

            _lhCopper = new Material(shader) { name = "tamarack lighthouse copper", color = new Color(0.3f, 0.43f, 0.36f) };
            _lhCopper.SetFloat("_Glossiness", 0.37f);
            _lhCopper.SetFloat("_Metallic", 0.48f);
            AlveLia.TextureLook.TagMat(_lhCopper, "mt_lh_copper");

            _lhWood = new Material(shader) { name = "tamarack lighthouse wood (Bone Isle's numbers)", color = new Color(0.245f, 0.183f, 0.168f) };
            _lhWood.SetFloat("_Glossiness", 0f);

            // LhPlanks builds a new texture on each call; the early return above keeps it to one
            // per session.
            _lhBoards = new Material(shader) { name = "tamarack lighthouse boards", mainTexture = LhPlanks(), color = Color.white, mainTextureScale = new Vector2(1.6666666f, 0.41666666f) };
            _lhBoards.SetFloat("_Glossiness", 0.05f);
            _lhBoards.SetFloat("_Metallic", 0f);

            _lhIron = new Material(shader) { name = "tamarack lighthouse iron", color = new Color(0.1f, 0.1f, 0.1f) };
            _lhIron.SetFloat("_Glossiness", 0.35f);
            AlveLia.TextureLook.TagMat(_lhIron, "mt_lh_iron");

            _lhSoot = new Material(shader) { name = "tamarack lighthouse soot", color = new Color(0.07f, 0.06f, 0.055f) };
            _lhSoot.SetFloat("_Glossiness", 0f);
            AlveLia.TextureLook.TagMat(_lhSoot, "mt_lh_soot");

            // Transparent glass (the Standard shader's Fade mode).
            _lhGlass = new Material(shader) { name = "tamarack lighthouse glass", color = new Color(0.72f, 0.85f, 0.95f, 0.32f) };
            // The fallback shader may have no _Mode, so it is only set where it exists.
            if (_lhGlass.HasProperty("_Mode"))
            {
                _lhGlass.SetFloat("_Mode", 3f);
            }
            // At runtime, setting _Mode changes no blending by itself. The blend factors, depth
            // writes, keywords and render queue below must be set by hand. Turning ZWrite off
            // keeps panes from hiding what lies behind them, and queue 3000 draws them after
            // opaque geometry.
            _lhGlass.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _lhGlass.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _lhGlass.SetInt("_ZWrite", 0);
            _lhGlass.SetFloat("_Glossiness", 0.85f);
            _lhGlass.DisableKeyword("_ALPHATEST_ON");
            _lhGlass.EnableKeyword("_ALPHABLEND_ON");
            _lhGlass.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            _lhGlass.renderQueue = 3000;
            notes.Add("its wood, iron, glass and floor boards made here");
            // This note list always has the stone, tiles and "made here" entries, in that order.
            _lhPaintSaid = string.Join(", ", notes.ToArray());
        }

        // Four floor boards side by side, with grain, seams and one butt joint each.
        private static Texture2D LhPlanks()
        {
            // The fixed seed makes the boards come out identical on every run.
            System.Random rng = new System.Random(4021);
            // 256 columns by 512 rows, stored row by row at index row * 256 + col.
            Color32[] pixels = new Color32[131072];
            float[] boardTone = new float[4];
            int[] jointRow = new int[4];
            for (int board = 0; board < 4; board++)
            {
                // Each board gets a tone offset in [-7, 7) and one joint row in 0..511.
                boardTone[board] = (float)rng.NextDouble() * 14f - 7f;
                jointRow[board] = rng.Next(512);
            }
            float[] grain = new float[256];
            float drift = 0f;
            for (int col = 0; col < 256; col++)
            {
                // A damped random walk per column: neighbouring columns share shade, giving
                // streaks along each board's length. The 0.85 factor bounds drift to about 4 /
                // 0.15 ≈ 26.7.
                drift = drift * 0.85f + ((float)rng.NextDouble() - 0.5f) * 8f;
                grain[col] = drift;
            }
            for (int row = 0; row < 512; row++)
            {
                for (int col = 0; col < 256; col++)
                {
                    // Integer maths gives four 64-column boards; for example, col 200 gives 800 /
                    // 256 = board 3 and inBoard 8.
                    int board = col * 4 / 256;
                    int inBoard = col % 64;
                    // Board tone, column grain and per-pixel noise of ±2 are added to a sine
                    // ripple along the rows. The ripple is offset 97 rows per board so
                    // neighbouring boards' ripples do not line up.
                    float shade = boardTone[board] + grain[col] * 0.8f + Mathf.Sin((row + board * 97) * 0.05f + grain[col] * 0.2f) * 2f + ((float)rng.NextDouble() - 0.5f) * 4f;
                    // Darkens the first two columns of each board (the seam) and a three-row band,
                    // joint-1 to joint+1, at that board's butt joint.
                    if (inBoard < 2 || Mathf.Abs(row - jointRow[board]) < 2)
                    {
                        shade -= 38f;
                    }
                    // The base brown (112, 92, 72) takes shade at 1, 0.9 and 0.8 per channel.
                    // Clamping keeps the byte cast from wrapping. Shade -38 gives (74, 57, 41),
                    // because the cast truncates 57.8 to 57.
                    pixels[row * 256 + col] = new Color32((byte)Mathf.Clamp(112f + shade, 0f, 255f), (byte)Mathf.Clamp(92f + shade * 0.9f, 0f, 255f), (byte)Mathf.Clamp(72f + shade * 0.8f, 0f, 255f), 255);
                }
            }
            Texture2D tex = new Texture2D(256, 512, TextureFormat.RGB24, true) { name = "tamarack lighthouse boards" };
            tex.SetPixels32(pixels);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // Regenerates the mips and drops the CPU copy, so the pixels cannot be changed after
            // this.
            tex.Apply(true, true);
            return AlveLia.TextureLook.Sig(tex, "LhPlanks");
        }

        /// <summary>
        /// Order matters here. The old build is cleared before _lhGo is replaced, and LhPaints runs
        /// before any light so the material fields are set.
        /// </summary>
        private string BuildDkLights(Transform root)
        {
            DkLightsTakeDown();
            LhPaints();
            _lhGo = new GameObject("Tamarack lighthouse (Martello Tower)");
            _lhGo.transform.SetParent(root, false);
            Terrain terrain = root.GetComponentInChildren<Terrain>(true);
            // Uses the layer of the first terrain under root, including inactive ones; if there is
            // none, layer 14 is used.
            int layer = terrain != null ? terrain.gameObject.layer : 14;
            string light1 = LhKeeper(root, "Light 1 (the last island)", Lh1At, _lh1Door.Value, layer, true);
            // Light 2 is only built when its toggle is on; otherwise its part of the report just
            // says it is off.
            string light2 = _lh2On.Value ? LhKeeper(root, "Light 2 (Dalkey's north-west point)", new Vector2(_lh2E.Value, _lh2N.Value), _lh2Door.Value, layer, false) : "Light 2 off (F1)";
            _lhBuiltAt = Time.time;
            // No dock is built here; this only records the build time and that a dock is wanted.
            _lhDockWant = true;
            string dock = "the dinghy dock: built in its own step once you are near the last island (its own line)";
            return "the Tamarack keeper's lighthouse (Hollis's blueprint; " + _lhPaintSaid + "; the lantern " + _lhKind.Value.ToString() + ", the Saffron Outpost's): " + light1 + "; " + light2 + "; " + dock;
        }

        // Ground height (in root space) under a local E/N point: terrain first, then the ground colliders; NaN if none.
        private static float LhGround(Transform root, float E, float N)
        {
            // The root-local E/N point at height 0, in world space.
            Vector3 world = root.TransformPoint(new Vector3(E, 0f, N));
            foreach (Terrain terrain in root.GetComponentsInChildren<Terrain>(true))
            {
                if (terrain == null || terrain.terrainData == null)
                {
                    continue;
                }
                Vector3 origin = terrain.transform.position;
                Vector3 size = terrain.terrainData.size;
                // Takes the first terrain whose axis-aligned XZ rectangle holds the point.
                // SampleHeight is relative to the terrain's position, so origin.y is added; a
                // terrain at y -5 sampling 12 gives world 7, then converted back to root space.
                if (world.x >= origin.x && world.x <= origin.x + size.x && world.z >= origin.z && world.z <= origin.z + size.z)
                {
                    return root.InverseTransformPoint(new Vector3(world.x, terrain.SampleHeight(world) + origin.y, world.z)).y;
                }
            }
            // The fallback ray starts 200 m above and runs 400 m down, on every layer and ignoring
            // triggers. RaycastAll returns hits in no set order, so the first matching "dalkey
            // ground" hit in the array is used.
            foreach (RaycastHit hit in Physics.RaycastAll(world + Vector3.up * 200f, Vector3.down, 400f, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != null && hit.collider.name.StartsWith("dalkey ground"))
                {
                    return root.InverseTransformPoint(hit.point).y;
                }
            }
            // NaN compares false with everything, so callers must test it with float.IsNaN.
            return float.NaN;
        }

        // Outer radius of the tower: tapers from 4.9 at the foot to 3.2 at 16.5 m, straight above.
        private static float LhROut(float y)
        {
            // Below the foot, the foot radius holds; above the taper, the top radius holds.
            if (y <= 0f)
            {
                return LhK.TR0;
            }
            if (y < LhK.TTOP)
            {
                // The radius falls linearly; at TTOP / 2 it is TR0 - 0.85.
                return LhK.TR0 - 1.7f * y / LhK.TTOP;
            }
            return LhK.TR1;
        }

        // Inner radius: the wall thins from 1 m at the foot to 0.6 m at the top of the taper.
        private static float LhRIn(float y)
        {
            // A negative y uses the foot's wall; halfway up the taper, the wall is TW0 - 0.2.
            float h = Mathf.Max(0f, y);
            float wall = h < LhK.TTOP ? LhK.TW0 - 0.39999998f * h / LhK.TTOP : LhK.TW1;
            return LhROut(h) - wall;
        }

        /// <summary>
        /// The angle is measured from +Z toward +X, so 0° is +Z and 90° is +X, clockwise seen from
        /// above.
        /// </summary>
        private static Vector3 LhPol(float r, float aDeg, float y)
        {
            float rad = aDeg * Mathf.Deg2Rad;
            return new Vector3(r * Mathf.Sin(rad), y, r * Mathf.Cos(rad));
        }

        /// <summary>
        /// Both offsets are taken from a0 in [0, 360). With a0 350 and a1 10 the span is 20, so a =
        /// 5 (offset 15) is inside and a = 20 (offset 30) is outside. Equal ends give a zero-width
        /// arc, never a full circle.
        /// </summary>
        private static bool LhInArc(float a, float a0, float a1)
        {
            float from = Mathf.Repeat(a - a0, 360f);
            float span = Mathf.Repeat(a1 - a0, 360f);
            return from <= span + 0.001f;
        }

        // One face (outer or inner) of the round wall between yLo and yHi, with the openings cut out.
        private static void LhShell(LhMesh m, bool outer, float yLo, float yHi, List<LhOp> ops, float ur, float tu, float tv)
        {
            // Band edges are the limits, 0 and TTOP (where the radius functions bend), and each
            // opening's bottom and top. Edges outside the range are dropped and near-duplicates
            // are skipped below.
            List<float> levels = new List<float> { yLo, yHi, 0f, LhK.TTOP };
            foreach (LhOp op in ops)
            {
                levels.Add(op.y0);
                levels.Add(op.y1);
            }
            levels.RemoveAll(y => y < yLo || y > yHi);
            levels.Sort();
            for (int band = 0; band + 1 < levels.Count; band++)
            {
                float yA = levels[band];
                float yB = levels[band + 1];
                if (yB - yA < 0.001f)
                {
                    continue;
                }
                List<LhOp> cutting = new List<LhOp>();
                foreach (LhOp op in ops)
                {
                    // An opening cuts a band only if it spans the whole band. Since its y0 and y1
                    // are band edges, each band lies fully inside or outside each opening.
                    if (op.y0 <= yA + 0.0001f && op.y1 >= yB - 0.0001f)
                    {
                        cutting.Add(op);
                    }
                }
                float rA = outer ? LhROut(yA) : LhRIn(yA);
                float rB = outer ? LhROut(yB) : LhRIn(yB);

                // Angles round the bottom and top edges of the band; the openings' jambs keep their width at both radii.
                List<float> angA = new List<float>();
                List<float> angB = new List<float>();
                for (int step = 0; step < 96; step++)
                {
                    float ang = step * 360f / 96f;
                    bool blocked = false;
                    foreach (LhOp op in cutting)
                    {
                        // op.w is the opening's half-width in metres, and asin(w / r) is its
                        // half-angle; the 0.99 cap keeps asin defined on small radii. Grid
                        // vertices (3.75° apart) within half + 1.5° of an opening are dropped, so
                        // no sliver forms beside a jamb.
                        float half = Mathf.Max(Mathf.Asin(Mathf.Min(0.99f, op.w / rA)), Mathf.Asin(Mathf.Min(0.99f, op.w / rB))) * Mathf.Rad2Deg;
                        if (Mathf.Abs(Mathf.DeltaAngle(ang, op.a)) < half + 1.5f)
                        {
                            blocked = true;
                            break;
                        }
                    }
                    if (!blocked)
                    {
                        angA.Add(ang);
                        angB.Add(ang);
                    }
                }
                // The bottom jamb angles are ±halfA. The top ones are shifted by halfB - halfA so
                // the jamb stays w from the centre line at rB too. With w 0.5, rA 4.9 gives 5.86°
                // and rB 4.8 gives 5.98°.
                foreach (LhOp op in cutting)
                {
                    float halfA = Mathf.Asin(Mathf.Min(0.99f, op.w / rA)) * Mathf.Rad2Deg;
                    float halfB = Mathf.Asin(Mathf.Min(0.99f, op.w / rB)) * Mathf.Rad2Deg;
                    float left = Mathf.Repeat(op.a - halfA, 360f);
                    float right = Mathf.Repeat(op.a + halfA, 360f);
                    angA.Add(left);
                    angB.Add(left + (halfA - halfB));
                    angA.Add(right);
                    angB.Add(right + (halfB - halfA));
                }

                List<int> order = new List<int>();
                for (int i = 0; i < angA.Count; i++)
                {
                    order.Add(i);
                }
                // Sorting by bottom angle keeps each top angle paired with its bottom one through
                // the shared index.
                order.Sort((p, q) => angA[p].CompareTo(angA[q]));
                // The normal is tilted by the taper. A radius shrinking upward makes slope
                // negative, which tilts the outer normal up; inner faces use the reverse.
                float slope = (rB - rA) / (yB - yA);
                Func<float, Vector3> normalAt = ang =>
                {
                    Vector3 n = (LhPol(1f, ang, 0f) - Vector3.up * slope).normalized;
                    return outer ? n : -n;
                };
                // u is arc length at radius ur divided by tu, so the texture repeats every tu
                // metres along that radius.
                float uScale = ur / tu;

                for (int k = 0; k < order.Count; k++)
                {
                    int i0 = order[k];
                    int i1 = order[(k + 1) % order.Count];
                    float a0 = angA[i0];
                    float a1 = angA[i1];
                    float b0 = angB[i0];
                    float b1 = angB[i1];
                    // The last quad closes the ring back to the first angle, one turn on.
                    if (k + 1 == order.Count)
                    {
                        a1 += 360f;
                        b1 += 360f;
                    }
                    if (a1 - a0 < 0.001f)
                    {
                        continue;
                    }
                    // A quad whose middle falls within an opening's half-angle at rA is the gap
                    // between that opening's jambs.
                    float mid = (a0 + a1) * 0.5f;
                    bool inHole = false;
                    foreach (LhOp op in cutting)
                    {
                        float half = Mathf.Asin(Mathf.Min(0.99f, op.w / rA)) * Mathf.Rad2Deg;
                        if (Mathf.Abs(Mathf.DeltaAngle(mid, op.a)) < half - 0.001f)
                        {
                            inHole = true;
                            break;
                        }
                    }
                    if (inHole)
                    {
                        continue;
                    }
                    Vector3 n0 = normalAt(a0);
                    Vector3 n1 = normalAt(a1);
                    Vector3 n2 = normalAt(b1);
                    Vector3 n3 = normalAt(b0);
                    m.Poly(
                        new Vector3[] { LhPol(rA, a0, yA), LhPol(rA, a1, yA), LhPol(rB, b1, yB), LhPol(rB, b0, yB) },
                        new Vector3[] { n0, n1, n2, n3 },
                        new Vector2[]
                        {
                            new Vector2(a0 * Mathf.Deg2Rad * uScale, yA / tv),
                            new Vector2(a1 * Mathf.Deg2Rad * uScale, yA / tv),
                            new Vector2(b1 * Mathf.Deg2Rad * uScale, yB / tv),
                            new Vector2(b0 * Mathf.Deg2Rad * uScale, yB / tv)
                        },
                        n0 + n1 + n2 + n3);
                }
            }
        }

        // The jambs, head and sill of an opening through the wall, and its pane if it has one.
        private static void LhReveals(LhMesh m, LhMesh glass, LhMesh glassCol, LhOp o, bool sillInBrick = true)
        {
            // dir points out through the opening and right runs across it. at(r, l, y) is the
            // point l to the side on the circle of radius r, so jambs are flat planes parallel to
            // dir; Max(0) guards l greater than r.
            Vector3 dir = LhPol(1f, o.a, 0f);
            Vector3 right = new Vector3(dir.z, 0f, -dir.x);
            Func<float, float, float, Vector3> at = (r, l, y) => dir * Mathf.Sqrt(Mathf.Max(0f, r * r - l * l)) + right * l + Vector3.up * y;
            List<float> levels = new List<float> { o.y0, o.y1 };
            // Splits at 0 and TTOP, where the radius functions bend, so the jamb quads meet the
            // wall faces exactly.
            if (o.y0 < 0f && o.y1 > 0f)
            {
                levels.Add(0f);
            }
            if (o.y0 < LhK.TTOP && o.y1 > LhK.TTOP)
            {
                levels.Add(LhK.TTOP);
            }
            levels.Sort();
            foreach (float side in new float[] { -1f, 1f })
            {
                for (int i = 0; i + 1 < levels.Count; i++)
                {
                    float y0 = levels[i];
                    float y1 = levels[i + 1];
                    float l = side * o.w;
                    // Each jamb faces -side * right, into the opening.
                    m.Flat(-side * right, new Vector3[] { at(LhROut(y0), l, y0), at(LhRIn(y0), l, y0), at(LhRIn(y1), l, y1), at(LhROut(y1), l, y1) });
                }
            }
            // The head and sill come in eight strips so their curved outer and inner edges follow
            // the wall.
            for (int k = 0; k < 8; k++)
            {
                float l0 = -o.w + 2f * o.w * k / 8f;
                float l1 = -o.w + 2f * o.w * (k + 1) / 8f;
                m.Flat(Vector3.down, new Vector3[] { at(LhROut(o.y1), l0, o.y1), at(LhROut(o.y1), l1, o.y1), at(LhRIn(o.y1), l1, o.y1), at(LhRIn(o.y1), l0, o.y1) });
                if (o.sill && sillInBrick)
                {
                    m.Flat(Vector3.up, new Vector3[] { at(LhROut(o.y0), l0, o.y0), at(LhROut(o.y0), l1, o.y0), at(LhRIn(o.y0), l1, o.y0), at(LhRIn(o.y0), l0, o.y0) });
                }
            }
            if (o.glass && glass != null)
            {
                // The pane is one flat quad at the wall's mid radius taken at y0; the collider,
                // when given, gets the same quad.
                float r = (LhROut(o.y0) + LhRIn(o.y0)) * 0.5f;
                Vector3 p0 = at(r, -o.w, o.y0);
                Vector3 p1 = at(r, o.w, o.y0);
                Vector3 p2 = at(r, o.w, o.y1);
                Vector3 p3 = at(r, -o.w, o.y1);
                glass.Both(dir, new Vector3[] { p0, p1, p2, p3 });
                if (glassCol != null)
                {
                    glassCol.Poly(new Vector3[] { p0, p1, p2, p3 }, null, null, dir);
                }
            }
        }

        // A round floor in rings, with an optional hole (r0..r1 between angles a0..a1) and the hole's edges down to thick.
        private static void LhDisc(LhMesh m, float y, float[] rings, bool up, float a0, float a1, float r0, float r1, float thick)
        {
            // The 96 regular angles plus the hole's two edges put the hole's sides on radial
            // lines; angles within 0.001° of each other are then removed.
            List<float> angles = new List<float>();
            for (int i = 0; i < 96; i++)
            {
                angles.Add(i * 360f / 96f);
            }
            if (r1 > r0)
            {
                angles.Add(Mathf.Repeat(a0, 360f));
                angles.Add(Mathf.Repeat(a1, 360f));
            }
            angles.Sort();
            for (int i = angles.Count - 1; i > 0; i--)
            {
                if (angles[i] - angles[i - 1] < 0.001f)
                {
                    angles.RemoveAt(i);
                }
            }
            Vector3 face = up ? Vector3.up : Vector3.down;
            for (int i = 0; i < angles.Count; i++)
            {
                float from = angles[i];
                float to = i + 1 < angles.Count ? angles[i + 1] : angles[0] + 360f;
                float mid = (from + to) * 0.5f;
                for (int ring = 0; ring + 1 < rings.Length; ring++)
                {
                    float rIn = rings[ring];
                    float rOut = rings[ring + 1];
                    float rMid = (rIn + rOut) * 0.5f;
                    // Cells are skipped whole by their middle radius and angle, so the hole edge
                    // is only exact when r0 and r1 are among rings.
                    bool inHole = r1 > r0 && rMid > r0 && rMid < r1 && LhInArc(mid, a0, a1);
                    if (inHole)
                    {
                        continue;
                    }
                    // A ring starting at the centre makes triangles instead of quads.
                    if (rIn < 0.0001f)
                    {
                        m.Flat(face, new Vector3[] { new Vector3(0f, y, 0f), LhPol(rOut, from, y), LhPol(rOut, to, y) });
                    }
                    else
                    {
                        m.Flat(face, new Vector3[] { LhPol(rIn, from, y), LhPol(rOut, from, y), LhPol(rOut, to, y), LhPol(rIn, to, y) });
                    }
                }
            }
            if (r1 <= r0 || thick <= 0f)
            {
                return;
            }
            float below = y - thick;
            float span = Mathf.Repeat(a1 - a0, 360f);
            foreach (float edge in new float[] { a0, a1 })
            {
                // Cross(up, radial) points toward increasing angle, into the hole at a0; at a1 it
                // is flipped so that side also faces the hole.
                Vector3 n = Vector3.Cross(Vector3.up, LhPol(1f, edge, 0f));
                if (Mathf.Abs(edge - a1) < 0.0001f)
                {
                    n = -n;
                }
                m.Flat(n, new Vector3[] { LhPol(r0, edge, below), LhPol(r1, edge, below), LhPol(r1, edge, y), LhPol(r0, edge, y) });
            }
            // The curved hole walls use steps of about 5°, at least 2; a span of 30° gives 6 steps
            // and a span of 7° gives 2. The r0 wall faces outward into the hole, the r1 wall
            // inward, and r0 near 0 has none.
            int steps = Mathf.Max(2, Mathf.CeilToInt(span / 5f));
            for (int i = 0; i < steps; i++)
            {
                float from = a0 + span * i / steps;
                float to = a0 + span * (i + 1) / steps;
                if (r0 > 0.001f)
                {
                    m.Flat(LhPol(1f, (from + to) * 0.5f, 0f), new Vector3[] { LhPol(r0, from, below), LhPol(r0, to, below), LhPol(r0, to, y), LhPol(r0, from, y) });
                }
                m.Flat(-LhPol(1f, (from + to) * 0.5f, 0f), new Vector3[] { LhPol(r1, from, below), LhPol(r1, to, below), LhPol(r1, to, y), LhPol(r1, from, y) });
            }
        }

        // A straight wall of boxes with rectangular holes (x..y along the wall, z..w in height).
        private static void LhWall(LhMesh m, bool alongZ, float t0, float t1, float s0, float s1, float yb, float yt, List<Vector4> holes)
        {
            // The wall is split along its length at each hole edge inside s0..s1. Each column then
            // gets boxes for the height runs between its holes, and holes overlapping in height
            // merge through Max. A wall 0..4, 0..3 high, with hole (1, 2, 0.8, 2.0) gives columns
            // 0..1 and 2..4 full and column 1..2 as 0..0.8 and 2.0..3.
            List<float> cuts = new List<float> { s0, s1 };
            foreach (Vector4 hole in holes)
            {
                if (hole.x > s0 && hole.x < s1)
                {
                    cuts.Add(hole.x);
                }
                if (hole.y > s0 && hole.y < s1)
                {
                    cuts.Add(hole.y);
                }
            }
            cuts.Sort();
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                float sa = cuts[i];
                float sb = cuts[i + 1];
                if (sb - sa < 0.001f)
                {
                    continue;
                }
                float mid = (sa + sb) * 0.5f;
                List<Vector2> gaps = new List<Vector2>();
                foreach (Vector4 hole in holes)
                {
                    if (mid > hole.x && mid < hole.y)
                    {
                        gaps.Add(new Vector2(hole.z, hole.w));
                    }
                }
                gaps.Sort((p, q) => p.x.CompareTo(q.x));
                float from = yb;
                foreach (Vector2 gap in gaps)
                {
                    if (gap.x > from + 0.001f)
                    {
                        Seg(m, alongZ, t0, t1, sa, sb, from, Mathf.Min(gap.x, yt));
                    }
                    from = Mathf.Max(from, gap.y);
                }
                if (yt > from + 0.001f)
                {
                    Seg(m, alongZ, t0, t1, sa, sb, from, yt);
                }
            }
        }

        /// <summary>
        /// t spans the thickness and s runs along the wall; alongZ decides which world axis s uses.
        /// </summary>
        private static void Seg(LhMesh m, bool alongZ, float t0, float t1, float sa, float sb, float ya, float yb)
        {
            if (alongZ)
            {
                m.Box(new Vector3(t0, ya, sa), new Vector3(t1, yb, sb));
                return;
            }
            m.Box(new Vector3(sa, ya, t0), new Vector3(sb, yb, t1));
        }

        // A sloped box collider from low to high, its top face on the line.
        private static void LhRamp(Transform parent, string name, Vector3 low, Vector3 high, Vector3 across, float width, float thick, int layer)
        {
            Vector3 along = high - low;
            float length = along.magnitude;
            // A ramp shorter than 1 cm is not made.
            if (length < 0.01f)
            {
                return;
            }
            along /= length;
            // The face normal of the slope is made to point up whichever way across points. across
            // must not lie along the slope, or the cross product is zero.
            Vector3 upward = Vector3.Cross(along, across).normalized;
            if (upward.y < 0f)
            {
                upward = -upward;
            }
            GameObject ramp = new GameObject(name);
            ramp.transform.SetParent(parent, false);
            ramp.layer = layer;
            ramp.transform.localRotation = Quaternion.LookRotation(along, upward);
            // Local z runs up the slope and the box is length long. Lowering the box by half its
            // thickness puts its top face on the low-high line.
            ramp.transform.localPosition = (low + high) * 0.5f - upward * (thick * 0.5f);
            ramp.AddComponent<BoxCollider>().size = new Vector3(width, thick, length);
        }

        // A two-sided collider band of height h along a line of points.
        private static void LhRailBand(LhMesh col, List<Vector3> line, float h)
        {
            for (int i = 0; i + 1 < line.Count; i++)
            {
                Vector3 p0 = line[i];
                Vector3 p1 = line[i + 1];
                // Each segment gets two quads with opposite normals so the band blocks from both
                // sides. Segments with no horizontal run give a zero normal and are skipped.
                Vector3 n = Vector3.Cross(Vector3.up, p1 - p0);
                if (n.sqrMagnitude < 1e-08f)
                {
                    continue;
                }
                Vector3[] quad = new Vector3[] { p0, p1, p1 + Vector3.up * h, p0 + Vector3.up * h };
                col.Poly(quad, null, null, n);
                col.Poly(quad, null, null, -n);
            }
        }

        /// <summary>
        /// Returns null for an empty builder or a missing material, so callers must allow for null.
        /// Each mesh made is added to _lhOwnMeshes.
        /// </summary>
        private GameObject LhObj(Transform parent, string name, LhMesh m, Material mat, int layer, bool shadows)
        {
            if (m == null || m.t.Count == 0 || mat == null)
            {
                return null;
            }
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = layer;
            Mesh mesh = m.ToMesh("tamarack lighthouse " + name);
            _lhOwnMeshes.Add(mesh);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            if (!shadows)
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return go;
        }

        /// <summary>
        /// Like LhObj but for a MeshCollider only: it needs no material, makes nothing for an empty
        /// builder, and adds its mesh to _lhOwnMeshes too.
        /// </summary>
        private void LhCol(Transform parent, string name, LhMesh m, int layer)
        {
            if (m == null || m.t.Count == 0)
            {
                return;
            }
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = layer;
            Mesh mesh = m.ToMesh("tamarack lighthouse " + name);
            _lhOwnMeshes.Add(mesh);
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
    }
}
