/*
 * Fits out the Tamarack camp's cabin interiors and builds two procedural textures for them.
 * CampFitCabin chooses fittings from the role string and runs each one through a wrapper that
 * catches exceptions, so a fitting that fails adds a warning to the returned summary and the rest
 * still get built. Bunks become plain colliders or sleepable berths through CampBedAt and
 * CampInnBunkAt. The stove builders each make a roof-height function and pass it to CampStoveLook,
 * which copies a stove prefab's visible meshes and sizes its chimney to clear that roof.
 * BindCampFit binds the store price setting and pushes each later change to the camp's spawners
 * and store mark.
 */
using System;
using System.Collections.Generic;

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Makes a log-end texture. Distance from the centre, bent by a noise blotch, drives a sine
        /// that puts a ring about every 2π/58 ≈ 0.11 of the half-size. Shading darkens outward by
        /// r*14 and gets seeded jitter. Both the blotch and the Random come from seed, so the same
        /// seed always gives the same texture.
        /// </summary>
        private static Texture2D CampRings(int size, int seed)
        {
            float[] blotch = CampBlotch(size, 6, seed);
            System.Random rng = new System.Random(seed + 1);
            Color32[] px = new Color32[size * size];
            float mid = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps pixel centres onto -1..1. For size 64 and x 0, u is (0.5-32)/32 ≈
                    // -0.98, so r is near 1 at the edge midpoints and about 1.4 in the corners,
                    // which falls in the bark colour.
                    float u = (x + 0.5f - mid) / mid;
                    float v = (y + 0.5f - mid) / mid;
                    float r = Mathf.Sqrt(u * u + v * v) + blotch[y * size + x] * TcT;
                    // The sine term spans 0 to -8, the noise ±2, and -r*14 takes about 14 off near
                    // the rim. At the centre, shade stays between about -10 and +2.
                    float shade = -(Mathf.Sin(r * 58f) * 0.5f + 0.5f) * 8f + ((float)rng.NextDouble() - 0.5f) * 4f - r * 14f;
                    Color32 tint = r > 0.86f ? new Color32(58, 47, 38, 255) : new Color32(124, 106, 86, 255);
                    // Pixels between CreekBank and 0.86 lose another 14, which draws a dark band
                    // just inside the bark.
                    if (r > CreekBank && r <= 0.86f)
                    {
                        shade -= 14f;
                    }
                    // Shade is weighted per channel: the green channel takes 0.9 of it and the
                    // blue channel takes CreekBank of it.
                    px[y * size + x] = new Color32(CampB(tint.r + shade), CampB(tint.g + shade * 0.9f), CampB(tint.b + shade * CreekBank), 255);
                }
            }
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGB24, true) { name = "tamarack camp log ends" };
            CampFinish(tex, px);
            // Clamp stops the bark at one border from sampling the opposite border, since a log
            // end is not a tiling pattern.
            tex.wrapMode = TextureWrapMode.Clamp;
            return AlveLia.TextureLook.Sig<Texture2D>(tex, "CampRings");
        }

        /// <summary>
        /// Makes a canvas texture by adding a coarse and a fine blotch, a ±1.5 checkerboard weave
        /// and seeded jitter to one cloth colour. A darkened seam repeats across x.
        /// </summary>
        private static Texture2D CampCanvas(int size, int seed)
        {
            float[] coarse = CampBlotch(size, 5, seed);
            float[] fine = CampBlotch(size, 16, seed + 1);
            System.Random rng = new System.Random(seed + 2);
            Color32[] px = new Color32[size * size];
            Color32 cloth = new Color32(206, 196, 174, 255);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float shade = coarse[y * size + x] * 10f + fine[y * size + x] * 4f + ((x + y) % 2 == 0 ? 1.5f : -1.5f) + ((float)rng.NextDouble() - 0.5f) * 4f;
                    // Columns 0 and 1 of each DkChunk-wide strip lose 9, which makes a two-pixel
                    // seam. If DkChunk were 16 at size 64, the seams would fall at x 0-1, 16-17,
                    // 32-33 and 48-49.
                    if (x % DkChunk == 0 || x % DkChunk == 1)
                    {
                        shade -= 9f;
                    }
                    px[y * size + x] = new Color32(CampB(cloth.r + shade), CampB(cloth.g + shade * 0.95f), CampB(cloth.b + shade * 0.85f), 255);
                }
            }
            // CampFinish's return value is used inline here. It takes the same pixels as in
            // CampRings.
            return AlveLia.TextureLook.Sig<Texture2D>(CampFinish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "tamarack camp canvas" }, px), "CampCanvas");
        }

        /// <summary>
        /// Binds the store multiplier, limited to 0.5..4 with a default of 1.25. The handler sees
        /// every setting change in this config file, so it returns early unless the changed entry
        /// is this one.
        /// </summary>
        private void BindCampFit(string C)
        {
            _campStoreMult = Config.Bind<float>(C, "Store price multiplier", 1.25f, new ConfigDescription("How much dearer the camp's general store is than an Aestrin shop (Ansel: a bit dearer). 1: the game's own prices.", new AcceptableValueRange<float>(0.5f, 4f)));
            Config.SettingChanged += (sender, e) =>
            {
                if (e.ChangedSetting != _campStoreMult)
                {
                    return;
                }
                // Spawners listed in _campOwnPrice keep their own multiplier, and null entries are
                // passed over. Every other spawner and the store mark take the new value at once.
                foreach (ShopItemSpawner spawner in _campSpawners)
                {
                    if (spawner != null && !_campOwnPrice.Contains(spawner))
                    {
                        spawner.priceMult = _campStoreMult.Value;
                    }
                }
                if (_campStoreMark != null)
                {
                    _campStoreMark.mult = _campStoreMult.Value;
                }
            };
        }

        /// <summary>
        /// Builds the fittings for one cabin role: "inn", "shut", "store" or "office". Any other
        /// role builds nothing and returns an empty string. The result is each fitting's report
        /// joined with "; ".
        /// </summary>
        private string CampFitCabin(Transform F, CampBox b, string role)
        {
            List<string> said = new List<string>();
            // Each fitting is a named thunk. If it throws, the exception text goes both into the
            // summary and into the log with its stack trace, and the next fitting still runs.
            Action<string, Func<string>> fit = (what, f) =>
            {
                try
                {
                    said.Add(f());
                }
                catch (Exception ex)
                {
                    said.Add("WARNING: no " + what + " - " + ex.Message);
                    Logger.LogWarning("Tamarack: the Tamarack " + role + "'s " + what + " - " + ex.Message + "\n" + ex.StackTrace);
                }
            };
            // Only the inn passes true, which makes berths that can be slept in. The shut cabin
            // gets the same bunks as scenery.
            if (role == "inn" || role == "shut")
            {
                fit("bunks", () => CampBunks(F, b, role == "inn"));
            }
            if (role == "inn")
            {
                fit("stove", () => CampCabinStove(F, b, true));
                fit("stew", () => CampStew(F));
                fit("inn", () => CampInn(F, b));
            }
            if (role == "shut")
            {
                fit("stove", () => CampCabinStove(F, b, true));
            }
            if (role == "store")
            {
                fit("store", () => CampStore(F, b));
                fit("store's props", () => CampStoreProps(F, b));
            }
            if (role == "store")
            {
                fit("sign", () => CampCarvedSign(F, b, "GENERAL STORE", CampRoadHalf, TobDayHi, 0.029f));
            }
            if (role == "office")
            {
                fit("sign", () => CampCarvedSign(F, b, "TRADE OFFICE", FlagW, TobDayHi, 0.029f));
            }
            if (role == "store")
            {
                // The store stove sits 1.25 left of centre and 0.42 inside the wall line at +z.
                // Its position is kept in _campStoreStoveAt before the stove is built.
                _campStoreStoveAt = V(-1.25f, 0f, b.d * 0.5f - CabR - 0.42f);
                fit("stove", () => CampTinyStove(F, b, _campStoreStoveAt, 0f));
            }
            if (role == "office")
            {
                // The office stove sits in the -x,-z corner, 0.5 and 0.48 in from the wall line,
                // and is turned 180 degrees.
                fit("stove", () => CampTinyStove(F, b, V(-(b.w * 0.5f) + CabR + 0.5f, 0f, -(b.d * 0.5f) + CabR + 0.48f), 180f));
            }
            return string.Join("; ", said.ToArray());
        }

        /// <summary>
        /// Makes an invisible clickable volume spanning lo..hi in F's space, turned by yaw. With
        /// inn set, CampInnBunkAt builds the volume instead and no sleep position is made.
        /// Otherwise a CampBed is attached whose sleepPos is a child placed at sleepLocal.
        /// </summary>
        private void CampBedAt(Transform F, string name, Vector3 lo, Vector3 hi, Vector3 sleepLocal, float yaw, bool inn = false)
        {
            if (inn)
            {
                CampInnBunkAt(F, name, lo, hi, yaw);
                return;
            }
            Vector3 center = (lo + hi) * 0.5f;
            // Every axis is held at a minimum of CreekFilm, so a flat or inverted span still gives
            // a box with thickness.
            Vector3 extent = Vector3.Max(hi - lo, Vector3.one * CreekFilm);
            GameObject go = new GameObject(name);
            go.transform.SetParent(F, false);
            go.transform.localPosition = center;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            go.layer = WorldButtonLayer();
            // lo and hi are in F's axes, so turning the extent back by -yaw gives the size in the
            // object's own axes. For yaw 90 and extent (1.95, h, 0.9), the result is (-0.9, h,
            // 1.95), and the absolute values make it (0.9, h, 1.95).
            Vector3 size = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * extent;
            size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            go.AddComponent<BoxCollider>().size = size;
            GameObject sleep = new GameObject("sleep pos");
            sleep.transform.SetParent(go.transform, false);
            sleep.transform.localPosition = sleepLocal;
            sleep.transform.localRotation = Quaternion.identity;
            CampMb outline = new CampMb(1f);
            outline.Box(-size * 0.5f, size * 0.5f);
            go.AddComponent<MeshFilter>().sharedMesh = outline.Mesh(name + " outline");
            // The renderer is disabled, so the outline mesh exists on the object but is not drawn.
            go.AddComponent<MeshRenderer>().enabled = false;
            CampBed bed = go.AddComponent<CampBed>();
            if (bed != null)
            {
                bed.sleepPos = sleep.transform;
                bed.description = name;
            }
        }

        /// <summary>
        /// Builds the same rotated, invisible box as CampBedAt, with an InnBunk carrying a fixed
        /// description in place of a CampBed. No sleep position child is made.
        /// </summary>
        private void CampInnBunkAt(Transform F, string name, Vector3 lo, Vector3 hi, float yaw)
        {
            Vector3 center = (lo + hi) * 0.5f;
            Vector3 extent = Vector3.Max(hi - lo, Vector3.one * CreekFilm);
            GameObject go = new GameObject(name);
            go.transform.SetParent(F, false);
            go.transform.localPosition = center;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            go.layer = WorldButtonLayer();
            Vector3 size = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * extent;
            size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            go.AddComponent<BoxCollider>().size = size;
            CampMb outline = new CampMb(1f);
            outline.Box(-size * 0.5f, size * 0.5f);
            go.AddComponent<MeshFilter>().sharedMesh = outline.Mesh(name + " outline");
            go.AddComponent<MeshRenderer>().enabled = false;
            InnBunk bunk = go.AddComponent<InnBunk>();
            if (bunk != null)
            {
                bunk.description = "bunk (free)\nrest until dawn";
            }
        }

        /// <summary>
        /// Builds two two-deck bunks in the -z corners, one against -x and one against +x. The
        /// posts and decks go into a single oak mesh and the straw ticks into another. Each deck
        /// gets either a plain collider or a berth, so beds gives 4 berths.
        /// </summary>
        private string CampBunks(Transform F, CampBox b, bool beds)
        {
            float halfW = b.w * 0.5f;
            float halfD = b.d * 0.5f;
            CampMb frame = CampOakMb();
            CampMb ticks = new CampMb(CreekBank);
            // A square cabin counts as wide. Wide cabins lay each bunk's 1.95 length along x, and
            // the others lay it along z, with 0.9 across.
            bool wide = b.w >= b.d;
            int berths = 0;
            foreach (float side in new float[] { -1f, 1f })
            {
                float x0, x1;
                float z0 = -halfD + CabR + CreekFilm;
                float z1;
                if (wide)
                {
                    z1 = z0 + 0.9f;
                    if (side < 0f)
                    {
                        x0 = -halfW + CabR + CreekFilm;
                        x1 = x0 + 1.95f;
                    }
                    else
                    {
                        x1 = halfW - CabR - CreekFilm;
                        x0 = x1 - 1.95f;
                    }
                }
                else
                {
                    z1 = z0 + 1.95f;
                    if (side < 0f)
                    {
                        x0 = -halfW + CabR + CreekFilm;
                        x1 = x0 + 0.9f;
                    }
                    else
                    {
                        x1 = halfW - CabR - CreekFilm;
                        x0 = x1 - 0.9f;
                    }
                }
                // Posts are 0.08 square, and the far-corner posts are set back 0.08 so all four
                // stay inside the bunk footprint.
                foreach (float postX in new float[] { x0, x1 - 0.08f })
                {
                    foreach (float postZ in new float[] { z0, z1 - 0.08f })
                    {
                        frame.Timber(V(postX, 0.06f, postZ), V(postX + 0.08f, CampRoadHalf, postZ + 0.08f));
                    }
                }
                // Each deck is a CreekFilm-thick board. The tick sits inset by CreekFilm on every
                // side and reaches 0.17 above the deck, and the click volume covers from just
                // under the board to the top of the tick.
                foreach (float deck in new float[] { TobDayHi, FlagH })
                {
                    frame.Timber(V(x0, deck, z0), V(x1, deck + CreekFilm, z1));
                    ticks.Box(V(x0 + CreekFilm, deck + CreekFilm, z0 + CreekFilm), V(x1 - CreekFilm, deck + 0.17f, z1 - CreekFilm));
                    Vector3 lo = V(x0, deck - CreekFilm, z0);
                    Vector3 hi = V(x1, deck + 0.17f, z1);
                    if (!beds)
                    {
                        CampCol(F, "bunk", lo, hi);
                    }
                    else
                    {
                        // A narrow cabin's bunk already runs along z, so yaw 0 fits it. In a wide
                        // cabin, the -x bunk turns +90 and the +x bunk turns -90 so each one's
                        // local axes follow its length.
                        if (!wide)
                        {
                            CampBedAt(F, "bunk (inn)", lo, hi, V(0f, CabR, -0.675f), 0f, true);
                        }
                        else
                        {
                            CampBedAt(F, "bunk (inn)", lo, hi, V(0f, CabR, -0.675f), side < 0f ? 90f : -90f, true);
                        }
                        berths++;
                    }
                }
            }
            frame.Make(F, "bunks", _cOak);
            ticks.Make(F, "straw ticks", _cTick);
            // The berth count appears only when berths were made. Otherwise the summary calls the
            // bunks scenery.
            return "2 double bunks" + (beds ? " (" + berths.ToString() + " berths, each asking 'Rest until dawn?' - a second click rests the inn's way, free)" : " (scenery)");
        }

        /// <summary>
        /// A log cabin's roof line as BuildCampCabin draws it (its RoofTop), for a stove's
        /// chimney to reach through: yE the eave course, half the half-span across the ridge,
        /// ridgeZ whether the ridge runs along z. The roof rises 0.7 per metre in from the eave
        /// line.
        /// </summary>
        private class CabinStoveRoof
        {
            public bool ridgeZ;
            public float yE;
            public float half;

            /// <summary>
            /// For ridgeZ false, half 2, yE 2.35 and p.z 0.5, across is 0.5 and the height is 2.35
            /// + CabR + CreekFilm + 1.5*0.7 = 3.4 + CabR + CreekFilm. Points farther out than half
            /// come out lower than the eave line.
            /// </summary>
            public float Height(Vector3 p)
            {
                float across = ridgeZ ? p.x : p.z;
                return yE + CabR + CreekFilm + (half - Mathf.Abs(across)) * 0.7f;
            }
        }

        // The tiny stove's roof is a cabin roof the same way.
        private sealed class TinyStoveRoof : CabinStoveRoof { }

        /// <summary>
        /// Places a stove against the middle of a long wall, with its roof rule matched to the
        /// ridge direction. When the cabin is deeper than wide, the stove goes against +x at yaw
        /// 90. Otherwise it goes against -z at yaw 180. The lit flag is passed through to the
        /// shared stove builder.
        /// </summary>
        private string CampCabinStove(Transform F, CampBox b, bool lit)
        {
            CabinStoveRoof roof = new CabinStoveRoof();
            float halfW = b.w * 0.5f;
            float halfD = b.d * 0.5f;
            roof.ridgeZ = b.d > b.w;
            Vector3 at;
            float yaw;
            if (roof.ridgeZ)
            {
                at = V(halfW - CabR - 0.74f, 0.08f, 0f);
                yaw = 90f;
            }
            else
            {
                at = V(0f, 0.08f, -halfD + CabR + 0.74f);
                yaw = 180f;
            }
            roof.yE = roof.ridgeZ ? 2.475f : 2.35f;
            roof.half = roof.ridgeZ ? halfW : halfD;
            Func<Vector3, float> roofAt = roof.Height;
            CampMb board = new CampMb(1f);
            // Turning the board's half-size (0.55, 0, 0.62) by yaw and taking absolute values
            // gives an axis-aligned half-size. At yaw 90 it becomes (0.62, 0, 0.55), and at yaw
            // 180 it stays (0.55, 0, 0.62).
            Vector3 reach = Quaternion.Euler(0f, yaw, 0f) * V(0.55f, 0f, 0.62f);
            reach = new Vector3(Mathf.Abs(reach.x), 0f, Mathf.Abs(reach.z));
            board.Box(V(at.x - reach.x, 0.06f, at.z - reach.z), V(at.x + reach.x, 0.08f, at.z + reach.z));
            board.Make(F, "stove board", _cIron);
            return CampStoveLook(F, "Cabin Stove (fixed)", 32704, at, yaw, roofAt, lit, false);
        }

        /// <summary>
        /// Builds a tiny stove at a given spot with the same roof rule as the cabin stove, on a
        /// square board TobDayHi to each side. It is always lit.
        /// </summary>
        private string CampTinyStove(Transform F, CampBox b, Vector3 at, float yaw)
        {
            TinyStoveRoof roof = new TinyStoveRoof();
            float halfW = b.w * 0.5f;
            float halfD = b.d * 0.5f;
            roof.ridgeZ = b.d > b.w;
            roof.yE = roof.ridgeZ ? 2.475f : 2.35f;
            roof.half = roof.ridgeZ ? halfW : halfD;
            Func<Vector3, float> roofAt = roof.Height;
            CampMb board = new CampMb(1f);
            board.Box(V(at.x - TobDayHi, 0.06f, at.z - TobDayHi), V(at.x + TobDayHi, 0.08f, at.z + TobDayHi));
            board.Make(F, "stove board", _cIron);
            return CampStoveLook(F, "Tiny Stove (fixed)", 32701, V(at.x, 0.08f, at.z), yaw, roofAt, true, false);
        }

        /// <summary>
        /// Picks the prefab at index want from PrefabsDirectory. It keeps that prefab only if the
        /// index is in range, the prefab has a ShipItemStove and the named plugin is loaded;
        /// otherwise it uses TowerFireplace.StockStove(). It then copies the prefab's visible
        /// meshes under a new object, lifts the body onto the floor, brings the pipe or a built
        /// chimney up to roof height plus LhGlowDeg, and adds a cap, a collar, a collider and a
        /// fire. It returns a one-line report.
        /// </summary>
        private string CampStoveLook(Transform F, string name, int want, Vector3 at, float yaw, Func<Vector3, float> roofAt, bool lit, bool working = false)
        {
            GameObject[] directory = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            GameObject prefab = directory != null && want >= 0 && want < directory.Length ? directory[want] : null;
            string source;
            if (prefab == null || prefab.GetComponent<ShipItemStove>() == null || !Chainloader.PluginInfos.ContainsKey("com.alsatra.sailwind.betterstoves"))
            {
                prefab = TowerFireplace.StockStove();
                source = "the game's Aestrin stove (no Better Stoves)";
            }
            else
            {
                source = "Better Stoves' '" + prefab.name + "'";
            }
            if (prefab == null)
            {
                return "no stove (none found in the game's list)";
            }
            GameObject stove = new GameObject(name);
            stove.transform.SetParent(F, false);
            stove.transform.localPosition = at;
            stove.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // Copies are placed relative to the prefab root, so the stove keeps its layout
            // wherever the prefab itself sits in the world.
            Matrix4x4 toStove = prefab.transform.worldToLocalMatrix;
            Bounds body = default(Bounds);
            bool hasBody = false;
            int parts = 0;
            Transform pipe = null;
            Bounds pipeBounds = default(Bounds);
            foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || !mr.enabled)
                {
                    continue;
                }
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                string part = mr.gameObject.name.ToLowerInvariant();
                bool skip = false;
                // A part is dropped if any ancestor below the root is inactive or carries a cook
                // or fuel trigger.
                for (Transform up = mr.transform; up != null && up != prefab.transform; up = up.parent)
                {
                    if (!up.gameObject.activeSelf || up.GetComponent<StoveCookTrigger>() != null || up.GetComponent<StoveFuelTrigger>() != null)
                    {
                        skip = true;
                        break;
                    }
                }
                // Name filters drop parts with these words in their names. Parts named with
                // "coal", "glow" or "smoke" would otherwise appear on a cold stove as well.
                if (skip || part.Contains("coal") || part.Contains("_col") || part.Contains("cap") || part.Contains("rail") || part.Contains("glow") || part.Contains("smoke"))
                {
                    continue;
                }
                Matrix4x4 local = toStove * mr.transform.localToWorldMatrix;
                GameObject copy = new GameObject(mr.gameObject.name);
                copy.transform.SetParent(stove.transform, false);
                copy.transform.localPosition = local.GetColumn(3);
                copy.transform.localRotation = local.rotation;
                copy.transform.localScale = local.lossyScale;
                copy.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                parts++;
                Bounds meshBounds = mf.sharedMesh.bounds;
                Bounds partBounds = default(Bounds);
                bool started = false;
                // Each bit of corner picks the min or max of one axis, so corner 5 (binary 101) is
                // (max x, min y, max z). All eight corners are transformed into stove space to get
                // the part's bounds there.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 p = local.MultiplyPoint3x4(new Vector3(
                        (corner & 1) == 0 ? meshBounds.min.x : meshBounds.max.x,
                        (corner & 2) == 0 ? meshBounds.min.y : meshBounds.max.y,
                        (corner & 4) == 0 ? meshBounds.min.z : meshBounds.max.z));
                    if (!started)
                    {
                        partBounds = new Bounds(p, Vector3.zero);
                        started = true;
                    }
                    else
                    {
                        partBounds.Encapsulate(p);
                    }
                }
                // Any part whose name contains "pipe" becomes the pipe, the last one found
                // winning, and is kept out of the body bounds. Every other part grows the body
                // bounds.
                if (part.Contains("pipe"))
                {
                    pipe = copy.transform;
                    pipeBounds = partBounds;
                }
                else if (!hasBody)
                {
                    body = partBounds;
                    hasBody = true;
                }
                else
                {
                    body.Encapsulate(partBounds);
                }
            }
            if (parts == 0)
            {
                UnityEngine.Object.Destroy(stove);
                return "no stove (" + source + " had nothing to copy)";
            }
            // If the body reaches more than 0.02 below the origin, the stove is raised by that
            // depth. For example, a min.y of -0.1 lifts it 0.1.
            if (hasBody && body.min.y < -0.02f)
            {
                at += Vector3.up * -body.min.y;
                stove.transform.localPosition = at;
            }
            Vector3 foot;
            float radius;
            if (pipe != null)
            {
                foot = new Vector3(pipeBounds.center.x, pipeBounds.min.y, pipeBounds.center.z);
                // The pipe radius is its narrower horizontal half-extent, but at least 0.04. When
                // there is no pipe, a fixed foot and radius are used.
                radius = Mathf.Max(0.04f, Mathf.Min(pipeBounds.extents.x, pipeBounds.extents.z));
            }
            else
            {
                foot = new Vector3(0.432f, 1.86f, 0.303f);
                radius = 0.065f;
            }
            // foot is in stove space. Turning it by the stove's yaw and adding at gives the point
            // in F's space where the roof height is read.
            Vector3 footAt = stove.transform.localRotation * foot + at;
            float roofY = roofAt(footAt);
            float topY = roofY + LhGlowDeg;
            // top is the chimney height measured in stove space. The stove object is not scaled,
            // so only at.y has to be subtracted.
            float top = topY - at.y;
            CampMb chimney = new CampMb(0.5f);
            if (pipe != null && pipeBounds.size.y > CreekFilm)
            {
                // Stretches the pipe upward from its bottom. For example, a pipe from 1.0 to 1.8
                // with top at 2.6 gets stretch 2, and its pivot height is rescaled about min.y so
                // the bottom stays in place.
                float stretch = (top - pipeBounds.min.y) / pipeBounds.size.y;
                Vector3 scale = pipe.localScale;
                Vector3 pos = pipe.localPosition;
                pipe.localScale = new Vector3(scale.x, scale.y * stretch, scale.z);
                pipe.localPosition = new Vector3(pos.x, pipeBounds.min.y + (pos.y - pipeBounds.min.y) * stretch, pos.z);
            }
            else
            {
                // With no pipe, or a pipe no taller than CreekFilm, a log is built from the foot
                // up to top instead.
                chimney.Log(foot, new Vector3(foot.x, top, foot.z), radius, PlayerOnlyLayer, null);
            }
            // The cap is a thin band of radius + LhInFW at the top, topped by a hood up to 0.11
            // above it.
            Vector3 capAt = new Vector3(foot.x, top, foot.z);
            chimney.Log(capAt, capAt + Vector3.up * CreekFilm, radius + LhInFW, 14, null);
            chimney.Log(capAt + Vector3.up * CreekFilm, capAt + Vector3.up * 0.11f, radius + 0.02f, PlayerOnlyLayer, null);
            // The collar is a 0.09-tall ring that starts 0.03 below the roof height at the pipe.
            Vector3 collarAt = new Vector3(foot.x, roofY - at.y - 0.03f, foot.z);
            chimney.Log(collarAt, collarAt + Vector3.up * 0.09f, radius + 0.035f, 14, null);
            chimney.Make(stove.transform, "chimney (cap and collar)", _cIron);
            if (hasBody)
            {
                CampCol(stove.transform, "stove", body.min, body.max);
            }
            string fire = "";
            // The fire is built in a try, so a failure leaves the stove and chimney standing and
            // only adds a warning. A default box is passed as the body when no body was found.
            if (lit || working)
            {
                try
                {
                    fire = ", " + CampStoveFire(stove.transform, prefab, toStove, hasBody ? body : new Bounds(V(0f, 0.5f, 0f), V(LhGlowDeg, 0.9f, 0.5f)), capAt + Vector3.up * CabR, lit, working);
                }
                catch (Exception ex)
                {
                    fire = ", WARNING: no fire - " + ex.Message;
                }
            }
            // The height over the roof is topY - roofY, printed to one decimal place.
            return name + " - " + source + " (" + parts.ToString() + " parts), its chimney " + (topY - roofY).ToString("F1") + " m over the roof" + (lit || working ? fire : ", cold");
        }
    }
}
