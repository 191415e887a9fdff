/*
 * Builds a general store inside the frame F: a counter, two goods tables with legs, back-wall
 * shelves on oak posts, a trigger shop area with a storekeeper, and ShopItemSpawner places for
 * goods taken from the game's prefab directory. CampStore resets the shared store state, makes the
 * keeper through CampStoreKeeper, and only then puts out goods through the CampSpawner family,
 * each of which appends to _campSpawners. At the end it records the counter height and depth and
 * the half width, then opens the store. ApiStoreCounterPlace and ApiStoreWallPlace need that open
 * state to add further places, which they also record in _campOwnPrice.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        // the game's item numbers for the store's oakum, peas and fishing rod (-1: none)
        const int StoreOakum = -1;
        const int StorePeas = -1;
        const int StoreRod = -1;
        /// <summary>
        /// Written only at the end of a successful CampStore; the two Api place methods position
        /// add-on goods from these values.
        /// </summary>
        float _campStoreHx;
        float _campStoreCounterY;
        float _campStoreCounterZ;

        /// <summary>
        /// Returns a one-line report. It returns early, leaving _campStoreOpen false, when the
        /// prefab directory is missing or no keeper could be made.
        /// </summary>
        private string CampStore(Transform F, CampBox b)
        {
            float hx = b.w * 0.5f, hz = b.d * 0.5f;
            var log = new List<string>();
            if (PrefabsDirectory.instance == null || PrefabsDirectory.instance.directory == null)
                return "no store (the game's item list not there)";
            // Clears the shared state so a rebuild starts without a previous build's places, and
            // keeps the store closed while building so the Api place methods refuse meanwhile.
            _campStoreF = F; _campStoreSpots.Clear(); _campStoreSpotsAt = 0f; _campStoreOpen = false; _campOwnPrice.Clear();
            var mb = new CampMb(2.56f, LhChimBreastX, true); var oak = CampOakMb();
            float cD = -1.45f, cF = -0.95f, cW = 1.7f, cH = 0.95f;
            oak.Timber(V(-cW, 0.06f, cD), V(cW, cH - 0.04f, cF));
            mb.Box(V(-cW - 0.04f, cH - 0.04f, cD - 0.04f), V(cW + 0.04f, cH, cF + 0.04f));
            CampCol(F, "counter", V(-cW - 0.04f, 0.06f, cD - 0.04f), V(cW + 0.04f, cH, cF + 0.04f));
            _campStoreTops.Clear();
            // One bound per goods table. sx lies 0.06 in from the inner wall and ex 0.7 further
            // in. Example: with hx - CabR = 2 and s = 1, sx = 1.94, ex = 1.24, centre 1.59 and
            // width 0.76.
            foreach (float s in new float[] { -1f, 1f })
            {
                float sx = s * (hx - CabR - 0.06f), ex = s * (hx - CabR - 0.76f);
                _campStoreTops.Add(new Bounds(V((sx + ex) * 0.5f, 1f, FlagH), V(Mathf.Abs(ex - sx) + 0.06f, LhStrength, 3.9599998f)));
            }
            foreach (float s in new float[] { -1f, 1f })
            {
                float sx = s * (hx - CabR - 0.06f), ex = s * (hx - CabR - 0.76f);
                // Min and Max are needed because for s = -1 the start lies at the lower x. Each
                // top spans z -0.55..3.35 at height 0.81..0.85.
                mb.BoxLong(V(Mathf.Min(sx, ex), 0.81f, -0.55f), V(Mathf.Max(sx, ex), 0.85f, 3.35f));
                // Three rows along z times two columns give six legs per table, one column just
                // inside each long edge.
                foreach (float lz in new float[] { -0.45000002f, FlagH, 3.1899998f })
                    foreach (float lx in new float[] { sx - s * 0.06f, ex + s * 0.02f })
                        oak.Timber(V(lx - 0.03f, 0.06f, lz), V(lx + 0.03f, 0.81f, lz + 0.06f));
                CampCol(F, "goods table", V(Mathf.Min(sx, ex), 0.06f, -0.55f), V(Mathf.Max(sx, ex), 0.85f, 3.35f));
            }
            // shelves along the back wall and their posts
            foreach (float y in new float[] { 0.55f, 1.15f, CampRoadHalf })
                mb.Box(V(-hx + CabR + 0.1f, y, -hz + CabR + 0.02f), V(hx - CabR - 0.1f, y + 0.04f, -hz + CabR + TobDayHi));
            // Three posts: near the left end, at the middle and near the right end of the shelves.
            foreach (float px in new float[] { -hx + CabR + 0.15f, 0f, hx - CabR - 0.2f })
                oak.Timber(V(px, 0.06f, -hz + CabR + CreekFilm), V(px + CreekFilm, 1.79f, -hz + CabR + 0.1f));
            // Both builders only collect boxes until Make is called, so every box must be added
            // before these two calls.
            mb.Make(F, "counter, table and shelf tops", _cFir);
            oak.Make(F, "counter and table timber", _cOak);

            // the shop area and its keeper
            var areaGo = new GameObject("store shop area");
            // The area sits 1.25 up. Its trigger covers the floor inside the walls, less 0.05 on
            // each side. The kinematic body without gravity lets the trigger report contacts
            // without being moved by physics.
            areaGo.transform.SetParent(F, false);
            areaGo.transform.localPosition = V(0f, 1.25f, 0f);
            var body = areaGo.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            var trigger = areaGo.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = V(2f * (hx - CabR) - 0.1f, CreekTile, 2f * (hz - CabR) - 0.1f);
            var shop = areaGo.AddComponent<ShopArea>();
            // Closed at night; every spawner made below is likewise unavailable at night.
            shop.openAtNight = false;
            shop.itemsForSale = new List<ShipItem>();
            // Cleared so the check below sees only a keeper made by this call; CampStoreKeeper
            // sets it only once a Shopkeeper has been added.
            _campStoreSk = null;
            log.Add(CampStoreKeeper(F, shop, V(0f, 0.06f, -1.95f)));
            if (_campStoreSk == null)
                return "the general store: " + string.Join("; ", log.ToArray()) + "; NOTHING put out for sale (no keeper)";

            int placed = 0;
            // The configured price multiplier, or 1.25 when there is no config entry. The same
            // value goes to the keeper's mark.
            float mult = _campStoreMult != null ? _campStoreMult.Value : 1.25f;
            Func<int, Vector3, bool> place = (item, p) => CampSpawner(F, item, p, mult);
            GameObject[] dir = PrefabsDirectory.instance.directory;
            // Used to test optional goods first, because place itself logs a warning for an item
            // the game lacks.
            Func<int, bool> isItem = id => id >= 0 && id < dir.Length && dir[id] != null && dir[id].GetComponent<ShipItem>() != null;
            // Turns the most recently made spawner a quarter turn about y, on top of its own
            // rotation. It must run only right after a place call that returned true, or it turns
            // an earlier spawner.
            Action turnLast = () =>
            {
                Transform last = _campSpawners[_campSpawners.Count - 1].transform;
                last.localRotation = Quaternion.Euler(0f, 90f, 0f) * last.localRotation;
            };

            // west table
            bool haveBeef = isItem(StoreBeef);
            // Two goods per row; w / 2 is integer division and gives the row. Example: w = 5 gives
            // row 2, so z = -0.3 + 2 * 0.4375 = 0.575, and the odd index puts it at +0.17 in x. A
            // skipped beef entry still uses up its slot.
            for (int w = 0; w < StoreWest.Length; w++)
            {
                if (StoreWest[w] == StoreBeef && !haveBeef) continue;
                float z = -0.3f + w / 2 * 0.43749997f;
                float x = -(hx - CabR - 0.41f) + (w % 2 == 0 ? -0.17f : 0.17f);
                if (place(StoreWest[w], V(x, 0.85f, z)))
                {
                    int id = StoreWest[w];
                    // These listed items are turned a quarter turn after placing.
                    if (id == 41 || id == 39 || id == StoreBeef)
                        turnLast();
                    placed++;
                }
            }
            // z = -0.08125 is midway between the first two west rows, -0.3 and 0.1375, on the
            // outer column.
            if (isItem(32747) && place(32747, V(-(hx - CabR - 0.41f) - 0.17f, 0.85f, -0.08125003f)))
                placed++;

            // east table
            bool haveCabbage = isItem(StoreCabbage);
            // Same two-column grid as the west table, with rows 0.33 apart starting at z -0.35.
            for (int e = 0; e < StoreEast.Length; e++)
            {
                if (StoreEast[e] == StoreCabbage && !haveCabbage) continue;
                float z = -0.35000002f + e / 2 * 0.33f;
                float x = hx - CabR - 0.41f + (e % 2 == 0 ? -0.17f : 0.17f);
                // Item 152 is laid flat with its longest side across and its shortest side up;
                // every other east good stands as its mesh is.
                bool ok = StoreEast[e] == 152
                    ? CampSpawnerFlat(F, 152, V(x, 0.85f, z), mult)
                    : place(StoreEast[e], V(x, 0.85f, z));
                if (ok) placed++;
            }
            if (isItem(32746))
            {
                // Three of the same good in a row across the table, at x offsets -0.22, 0 and TcY1
                // from the table's middle line.
                foreach (float dx in new float[] { -0.22f, 0f, TcY1 })
                    if (place(32746, V(hx - CabR - 0.41f + dx, 0.85f, 0.55f)))
                        placed++;
            }
            // Placed lengthways, then turned a further quarter turn.
            if (CampSpawner(F, StoreTrout, V(hx - CabR - 0.41f, 0.85f, 0.78999996f), mult, true))
            {
                turnLast();
                placed++;
            }
            if (isItem(StorePeas))
            {
                foreach (float dx in new float[] { -0.22f, 0f, TcY1 })
                    if (place(StorePeas, V(hx - CabR - 0.41f + dx, 0.85f, 1.22f)))
                        placed++;
            }
            // Tools lie flat in a line along z from 1.55, each LhBeamClear further on.
            for (int t = 0; t < StoreEastTools.Length; t++)
                if (CampSpawnerFlat(F, StoreEastTools[t], V(hx - CabR - 0.41f, 0.85f, 1.55f + t * LhBeamClear), mult))
                    placed++;

            // fishing rods on the east wall, each on two pegs
            var pegs = new CampMb(0.5f);
            // 0.02 in from the inner face of the east wall.
            float wallX = hx - CabR - 0.02f;
            foreach (float y in new float[] { 1.45f, 1.85f })
            {
                float z = CampRoadHalf;
                Vector3 rodAt;
                // On success rodAt is moved off the wall by half the rod's turned depth. On
                // failure it stays at the wall point, so the pegs below are still built at that
                // height.
                if (CampSpawnerWall(F, StoreRod, V(wallX, y, z), mult, out rodAt))
                    placed++;
                // Two pegs, at z ± LhStrength, each running from 0.03 into the wall to 0.03 short
                // of the rod's centre and 0.035 below it, so the rod rests on them.
                foreach (float pz in new float[] { z - LhStrength, z + LhStrength })
                    pegs.Log(V(wallX + 0.03f, rodAt.y - 0.035f, pz), V(rodAt.x - 0.03f, rodAt.y - 0.035f, pz), 0.014f, 6, null);
            }
            pegs.Make(F, "rod pegs", _cOak);

            // lamp hooks on the same wall
            int hook = CampLampHookNumber();
            Bounds hookBounds;
            // The lookup returns -1 when nothing is found and never returns 0. The hook also needs
            // a mesh to measure.
            if (hook > 0 && CampItemBounds(dir[hook], out hookBounds))
            {
                // Turns the hook's forward to +x. half is half its turned depth in x, so its
                // centre is set that far in from the wall and its back meets the wall.
                Quaternion rot = Quaternion.LookRotation(Vector3.right, Vector3.up);
                float half = Mathf.Abs((rot * hookBounds.size).x) * 0.5f;
                foreach (float z in new float[] { 2.75f, 3.1f })
                    if (CampSpawnerAt(F, hook, hookBounds, rot, V(hx - CabR - 0.02f - half, PierHalf, z), false, mult))
                        placed++;
            }

            // the counter
            float cZ = (cD + cF) * 0.5f;
            // Counter goods sit at x 0.5, 0.12, 1.3 and 1.55; x 0.95 is kept for the candles
            // below.
            if (place(156, V(0.5f, cH, cZ)))
                placed++;
            if (isItem(32707) && CampSpawner(F, 32707, V(0.12f, cH, cZ), mult, true))
                placed++;
            if (place(100, V(1.3f, cH, cZ)))
                placed++;
            if (isItem(32708) && place(32708, V(1.55f, cH, cZ)))
                placed++;

            // under the tables
            float midZ = FlagH;
            float sideX = hx - CabR - 0.41f;
            // The first two points are the rear and front halves under the east table, the third
            // the rear half under the west table. They are indexed by u, so StoreUnder may hold at
            // most three entries.
            Vector3[] under =
            {
                V(sideX, 0.06f, (midZ + 3.35f - 0.16f) * 0.5f + 0.03f),
                V(sideX, 0.06f, (-0.45000002f + midZ) * 0.5f + 0.03f),
                V(-sideX, 0.06f, (midZ + 3.35f - 0.16f) * 0.5f + 0.03f)
            };
            for (int u = 0; u < StoreUnder.Length; u++)
            {
                // The slot whose listed item is StoreCandles gets three StoreOakum places spread
                // along z; candles themselves go on the counter afterwards.
                if (StoreUnder[u] == StoreCandles)
                {
                    foreach (float dz in new float[] { -0.45f, 0f, LhStrength })
                        if (place(StoreOakum, under[u] + V(0f, 0f, dz)))
                            placed++;
                }
                else if (place(StoreUnder[u], under[u]))
                {
                    // Item 108 is turned a quarter turn after placing.
                    if (StoreUnder[u] == 108)
                        turnLast();
                    placed++;
                }
            }
            if (place(StoreCandles, V(0.95f, cH, cZ)))
                placed++;

            // barrels, set off the walls by their own radius
            float barrelR = 0.32f;
            try
            {
                MeshFilter mf = dir[StoreBarrel].GetComponent<MeshFilter>() ?? dir[StoreBarrel].GetComponentInChildren<MeshFilter>(true);
                if (mf != null && mf.sharedMesh != null)
                    barrelR = Mathf.Clamp(Mathf.Max(mf.sharedMesh.bounds.extents.x, mf.sharedMesh.bounds.extents.z), 0.15f, LhStrength);
            }
            catch (Exception)
            {
            }
            // The barrel's side ends 0.04 inside the front wall. The second barrel stands 0.46
            // plus its radius in from the back wall.
            foreach (float bx in new float[] { 1.25f })
                if (place(StoreBarrel, V(bx, 0.06f, hz - CabR - 0.04f - barrelR)))
                    placed++;
            if (place(StoreBarrel, V(-1.15f, 0.06f, -hz + CabR + 0.46f + barrelR)))
                placed++;

            log.Add(placed.ToString() + " places (bread, buns, cheese, sausage, pork, apples, carrots, potatoes, trout, north fish, water bottles and barrels, oakum; lanterns, lantern oil, hammers, knives, hatchets, fishing rods, crates of firewood, candles and fishing hooks) at " + mult.ToString("F2") + " times the game's price");
            // Stored only after every place is made, and before opening, so the Api methods always
            // see this build's measures.
            _campStoreCounterY = cH;
            _campStoreCounterZ = cZ;
            _campStoreHx = hx;
            _campStoreOpen = true;
            // The event is raised after the store is open, so its handlers can already call the
            // Api place methods.
            log.Add("the add-ons' counter places: " + TamarackApi.RaiseStoreBuilt(F));
            return "the general store: " + string.Join("; ", log.ToArray());
        }

        internal bool ApiStoreReady
        {
            get { return _campStoreOpen && _campStoreF != null; }
        }

        /// <summary>
        /// along is clamped to -1.65..FlagW, and priceMult is raised to at least 0.01. A place is
        /// added to _campOwnPrice only when the spawner list actually grew.
        /// </summary>
        internal bool ApiStoreCounterPlace(int item, float along, float priceMult)
        {
            if (!ApiStoreReady || PrefabsDirectory.instance == null || PrefabsDirectory.instance.directory == null)
                return false;
            int before = _campSpawners.Count;
            if (!CampSpawner(_campStoreF, item, V(Mathf.Clamp(along, -1.65f, FlagW), _campStoreCounterY, _campStoreCounterZ), Mathf.Max(0.01f, priceMult)))
                return false;
            if (_campSpawners.Count > before)
                _campOwnPrice.Add(_campSpawners[_campSpawners.Count - 1]);
            // Reset to zero, as CampStore does when it rebuilds.
            _campStoreSpotsAt = 0f;
            return true;
        }

        /// <summary>
        /// Checks the slot and the item itself rather than through CampSpawner, so a bad item
        /// returns false without a logged warning.
        /// </summary>
        internal bool ApiStoreWallPlace(int item, int slot, float priceMult)
        {
            if (!ApiStoreReady || slot < 0 || slot >= StoreWallZ.Length || PrefabsDirectory.instance == null || PrefabsDirectory.instance.directory == null)
                return false;
            GameObject[] dir = PrefabsDirectory.instance.directory;
            if (item < 0 || item >= dir.Length || dir[item] == null || dir[item].GetComponent<ShipItem>() == null)
                return false;
            // The inner face of the west wall. The peg runs from 0.03 into the wall to 0.13 out,
            // with its end piece built from pegEnd, and the spawner hangs 0.12 out at
            // StoreWallPegUp, facing +x.
            float x = -(_campStoreHx - CabR);
            float z = StoreWallZ[slot];
            var peg = new CampMb(0.5f);
            var pegEnd = new CampMb(TobDayHi);
            peg.Log(V(x - 0.03f, 2.2879999f, z), V(x + 0.12f + 0.01f, 2.304f, z), 0.016f, 6, pegEnd);
            peg.Make(_campStoreF, "coat peg " + slot.ToString(), _cOak);
            pegEnd.Make(_campStoreF, "coat peg end " + slot.ToString(), _cEnd);
            var go = new GameObject("store wall place (" + dir[item].name + ")");
            go.transform.SetParent(_campStoreF, false);
            go.transform.localPosition = V(x + 0.12f, StoreWallPegUp, z);
            go.transform.localRotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().enabled = false;
            var spawner = go.AddComponent<ShopItemSpawner>();
            spawner.itemPrefab = dir[item];
            spawner.priceMult = Mathf.Max(0.01f, priceMult);
            spawner.availableAtNight = false;
            _campSpawners.Add(spawner);
            _campOwnPrice.Add(spawner);
            _campStoreSpotsAt = 0f;
            return true;
        }

        /// <summary>
        /// Places the item standing as its mesh is, not turned lengthways.
        /// </summary>
        private bool CampSpawner(Transform F, int item, Vector3 top, float mult)
        {
            return CampSpawner(F, item, top, mult, false);
        }

        /// <summary>The game's lamp hook prefab, preferring a wall-mounted one with "hook" in its name.</summary>
        private static int CampLampHookNumber()
        {
            // Returns -1 when the directory is missing or holds no lamp hook.
            PrefabsDirectory pd = PrefabsDirectory.instance;
            if (pd == null || pd.directory == null)
                return -1;
            int best = -1;
            int bestScore = int.MaxValue;
            // Searches ids 1..31999 only.
            for (int id = 1; id < pd.directory.Length && id < 32000; id++)
            {
                GameObject go = pd.directory[id];
                if (go == null || go.GetComponent<SaveablePrefab>() == null)
                    continue;
                ShipItemLampHook lampHook = go.GetComponent<ShipItemLampHook>();
                if (lampHook == null)
                    continue;
                // Wall-mounted with "hook" in its name scores 0. Not wall-mounted adds
                // StoreBarrel; a name without "hook" adds 5. Strict < keeps the lowest id among
                // equal scores.
                int score = (lampHook.wallAttachment ? 0 : StoreBarrel) + (go.name.ToLowerInvariant().Contains("hook") ? 0 : 5);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = id;
                }
            }
            return best;
        }

        private static bool CampItemBounds(GameObject p, out Bounds b)
        {
            b = default(Bounds);
            // Takes the prefab's own mesh or the first one among its children, inactive ones
            // included. The bounds are in mesh space, not scaled by any transform.
            MeshFilter mf = p != null ? (p.GetComponent<MeshFilter>() ?? p.GetComponentInChildren<MeshFilter>(true)) : null;
            if (mf == null || mf.sharedMesh == null)
                return false;
            b = mf.sharedMesh.bounds;
            return true;
        }

        /// <summary>
        /// The item number of a good the camp sells: `want` when the game's item there is a good
        /// carrying the name `what`, else the first good in the list whose name is `what` (an exact
        /// name before one that only holds it). -1 when the game has no such good.
        /// </summary>
        private static int CampItem(GameObject[] dir, int want, string what)
        {
            Func<int, string> nameOf = i =>
            {
                ShipItem si = dir[i].GetComponent<ShipItem>();
                string nm = si != null && !string.IsNullOrEmpty(si.name) ? si.name : dir[i].name;
                return nm.Trim().ToLowerInvariant();
            };
            string key = what.Trim().ToLowerInvariant();
            Func<int, bool> good = i => dir[i] != null && dir[i].GetComponent<Good>() != null && dir[i].GetComponent<ShipItem>() != null;
            // The wanted number wins whenever its name merely contains the key.
            if (want >= 0 && want < dir.Length && good(want) && nameOf(want).Contains(key)) return want;
            int holds = -1;
            for (int i = 0; i < dir.Length; i++)
            {
                if (!good(i)) continue;
                string nm = nameOf(i);
                // An exact name returns at once. Otherwise the first name that contains the key is
                // kept. Example: for key "rod", a later good named "rod" beats an earlier "fishing
                // rod".
                if (nm == key) return i;
                if (holds < 0 && nm.Contains(key)) holds = i;
            }
            return holds;
        }

        /// <summary>
        /// How an item lies on the ground: its mesh's box turned as CampSpawnerFlat lays a thing
        /// (the longest side across, the shortest up), the size of that turned box, and the lift
        /// from the ground to the item's pivot so the box's bottom rests on it. False when the item
        /// has no mesh to measure.
        /// </summary>
        private static bool CampMeasure(GameObject prefab, out Vector3 size, out Quaternion lay, out float lift)
        {
            size = Vector3.zero; lay = Quaternion.identity; lift = 0f;
            Bounds bounds;
            if (!CampItemBounds(prefab, out bounds)) return false;
            Vector3 s = bounds.size;
            int[] axes = { 0, 1, 2 };
            // Sorts the axis numbers by size, shortest first. Example: a size of (0.1, 0.5, 0.2)
            // gives {0, 2, 1}, so y is laid across and x points up.
            Array.Sort(axes, (p, q) => CampComp(s, p).CompareTo(CampComp(s, q)));
            lay = CampTurn(CampAxis(axes[2]), CampAxis(axes[0]), Vector3.right, Vector3.up);
            // The turn only swaps and flips the axes, so the turned box is the turned size,
            // made positive.
            Vector3 t = lay * s;
            size = new Vector3(Mathf.Abs(t.x), Mathf.Abs(t.y), Mathf.Abs(t.z));
            // The box's bottom after the turn lies its half height under its turned centre.
            lift = size.y * 0.5f - (lay * bounds.center).y;
            return true;
        }

        /// <summary>
        /// Undoes the first frame, then applies the second, so longAx goes to longTo and upAx goes
        /// to upTo. Each pair must not be parallel.
        /// </summary>
        private static Quaternion CampTurn(Vector3 longAx, Vector3 upAx, Vector3 longTo, Vector3 upTo)
        {
            return Quaternion.LookRotation(longTo, upTo) * Quaternion.Inverse(Quaternion.LookRotation(longAx, upAx));
        }

        /// <summary>
        /// 0 is x and 1 is y; any other number is z.
        /// </summary>
        private static Vector3 CampAxis(int i)
        {
            switch (i)
            {
                case 1: return Vector3.up;
                case 0: return Vector3.right;
            }
            return Vector3.forward;
        }

        /// <summary>
        /// Same numbering as CampAxis.
        /// </summary>
        private static float CampComp(Vector3 v, int i)
        {
            switch (i)
            {
                case 1: return v.y;
                case 0: return v.x;
            }
            return v.z;
        }

        /// <summary>Lays an item flat: its longest axis across, its shortest up.</summary>
        private bool CampSpawnerFlat(Transform F, int item, Vector3 top, float mult)
        {
            // Without a mesh to measure, the item is placed standing, and CampSpawner logs any
            // missing item.
            GameObject[] dir = PrefabsDirectory.instance.directory;
            Bounds bounds;
            if (item < 0 || item >= dir.Length || dir[item] == null || !CampItemBounds(dir[item], out bounds))
                return CampSpawner(F, item, top, mult);
            Vector3 size = bounds.size;
            int[] axes = { 0, 1, 2 };
            Array.Sort(axes, (p, q) => CampComp(size, p).CompareTo(CampComp(size, q)));
            Quaternion rot = CampTurn(CampAxis(axes[2]), CampAxis(axes[0]), Vector3.right, Vector3.up);
            // foot true rests the turned box's bottom on top.
            return CampSpawnerAt(F, item, bounds, rot, top, true, mult);
        }

        /// <summary>Hangs an item along a wall, long axis forward, just off the wall.</summary>
        private bool CampSpawnerWall(Transform F, int item, Vector3 wall, float mult, out Vector3 at)
        {
            // Set first so the caller still gets a point when placing fails.
            at = wall;
            GameObject[] dir = PrefabsDirectory.instance.directory;
            Bounds bounds;
            if (item < 0 || item >= dir.Length || dir[item] == null || !CampItemBounds(dir[item], out bounds))
                return false;
            Vector3 size = bounds.size;
            int[] axes = { 0, 1, 2 };
            Array.Sort(axes, (p, q) => CampComp(size, p).CompareTo(CampComp(size, q)));
            int longAxis = axes[2];
            int midAxis = axes[1];
            // sign picks the side of the middle axis that reaches farther from the pivot. The turn
            // points that side down and the long axis along +z.
            float sign = Mathf.Abs(CampComp(bounds.max, midAxis)) >= Mathf.Abs(CampComp(bounds.min, midAxis)) ? 1f : -1f;
            Quaternion rot = CampTurn(CampAxis(longAxis), CampAxis(midAxis) * sign, Vector3.forward, Vector3.down);
            float half = Mathf.Abs((rot * bounds.size).x) * 0.5f;
            // Moved toward -x by half the turned depth plus 0.03, so on the east wall the item's
            // back clears the wall by 0.03.
            at = wall + Vector3.left * (half + 0.03f);
            return CampSpawnerAt(F, item, bounds, rot, at, false, mult);
        }

        /// <summary>
        /// The item number is not range-checked here; callers check it first. The eight turned
        /// corners give an axis-aligned box. With foot, its bottom sits 0.003 above at, centred in
        /// x and z. Example: a turned min.y of -0.1 puts the pivot at at.y + 0.103. Without foot,
        /// the box's centre lands on at.
        /// </summary>
        private bool CampSpawnerAt(Transform F, int item, Bounds b, Quaternion rot, Vector3 at, bool foot, float mult)
        {
            GameObject[] dir = PrefabsDirectory.instance.directory;
            if (dir[item].GetComponent<ShipItem>() == null)
                return false;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 max = -min;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 p = rot * new Vector3((corner & 1) == 0 ? b.min.x : b.max.x, (corner & 2) == 0 ? b.min.y : b.max.y, (corner & 4) == 0 ? b.min.z : b.max.z);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            Vector3 centre = (min + max) * 0.5f;
            Vector3 pos = foot ? at - new Vector3(centre.x, min.y - 0.003f, centre.z) : at - centre;
            var go = new GameObject("store place (" + dir[item].name + ")");
            go.transform.SetParent(F, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.AddComponent<MeshFilter>();
            // The mesh filter is empty and the renderer is off, so the place object shows no mesh
            // of its own.
            go.AddComponent<MeshRenderer>().enabled = false;
            var spawner = go.AddComponent<ShopItemSpawner>();
            spawner.itemPrefab = dir[item];
            spawner.priceMult = mult;
            spawner.availableAtNight = false;
            _campSpawners.Add(spawner);
            return true;
        }

        /// <summary>
        /// Lengthways: the tallest y is pitched a quarter turn so y lies along z. If x is longer
        /// than z, a quarter yaw puts x along z. Otherwise nothing turns.
        /// </summary>
        private bool CampSpawner(Transform F, int item, Vector3 top, float mult, bool lengthways)
        {
            GameObject[] dir = PrefabsDirectory.instance.directory;
            if (item < 0 || item >= dir.Length || dir[item] == null || dir[item].GetComponent<ShipItem>() == null)
            {
                Logger.LogWarning("Tamarack: the camp store has no game item " + item.ToString() + ".");
                return false;
            }
            float lift = 0.003f;
            Quaternion rot = Quaternion.identity;
            try
            {
                MeshFilter mf = dir[item].GetComponent<MeshFilter>() ?? dir[item].GetComponentInChildren<MeshFilter>(true);
                if (mf != null && mf.sharedMesh != null)
                {
                    Bounds bounds = mf.sharedMesh.bounds;
                    Vector3 size = bounds.size;
                    if (lengthways)
                        rot = size.y >= size.x && size.y >= size.z ? Quaternion.Euler(90f, 0f, 0f)
                            : size.x > size.z ? Quaternion.Euler(0f, 90f, 0f)
                            : Quaternion.identity;
                    float lowest = float.MaxValue;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 p = rot * new Vector3((corner & 1) == 0 ? bounds.min.x : bounds.max.x, (corner & 2) == 0 ? bounds.min.y : bounds.max.y, (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                        lowest = Mathf.Min(lowest, p.y);
                    }
                    // Lifts the pivot so the lowest turned corner sits 0.003 above top. Example: a
                    // lowest corner at -0.05 gives a lift of 0.053.
                    lift = -lowest + 0.003f;
                }
                // A lift below zero or above LhGlowDeg, or a failure measuring, falls back to
                // CreekFilm.
                if (lift < 0f || lift > LhGlowDeg)
                    lift = CreekFilm;
            }
            catch (Exception)
            {
                lift = CreekFilm;
            }
            var go = new GameObject("store place (" + dir[item].name + ")");
            go.transform.SetParent(F, false);
            go.transform.localPosition = top + Vector3.up * lift;
            go.transform.localRotation = rot;
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().enabled = false;
            var spawner = go.AddComponent<ShopItemSpawner>();
            spawner.itemPrefab = dir[item];
            spawner.priceMult = mult;
            spawner.availableAtNight = false;
            _campSpawners.Add(spawner);
            return true;
        }

        /// <summary>
        /// The keeper is parented under a disabled IslandSceneryScene whose parentIslandIndex is
        /// CampStandInIsland. The returned text is the report's keeper entry.
        /// </summary>
        private string CampStoreKeeper(Transform F, ShopArea shop, Vector3 at)
        {
            var tagGo = new GameObject("store keeper's island tag (stand-in for Fort Aestrin's scenery)");
            tagGo.transform.SetParent(F, false);
            var scenery = tagGo.AddComponent<IslandSceneryScene>();
            scenery.parentIslandIndex = CampStandInIsland;
            scenery.enabled = false;
            var notes = new List<string>();
            GameObject keeper = CampKeeper(tagGo.transform, "storekeeper", at, 0f, AlveLia.GameKeepers.GoldRockMarket, null, notes);
            if (keeper == null)
                return "no storekeeper (" + string.Join("; ", notes.ToArray()) + ") - the goods stand but cannot be bought";
            keeper.name = "Tamarack storekeeper";
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            keeper.layer = 2;
            var seenBox = new CampMb(1f);
            // The keeper's box mesh is drawn with the outline material found by name. When that
            // material is missing, the renderer is turned off.
            seenBox.Box(V(-0.3f, 0f, -0.3f), V(LhBeamClear, PortDudeReach, LhBeamClear));
            keeper.AddComponent<MeshFilter>().sharedMesh = seenBox.Mesh("storekeeper's seen-check box");
            Material outline = null;
            try
            {
                foreach (Material mat in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (mat != null && mat.name == "item empty outline material")
                    {
                        outline = mat;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            var renderer = keeper.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = outline;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            if (outline == null)
                renderer.enabled = false;
            // A trigger sphere of radius 2 around the keeper.
            var sphere = keeper.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = 2f;
            _campStoreMark = keeper.AddComponent<TamarackKeeperMark>();
            _campStoreMark.mult = _campStoreMult != null ? _campStoreMult.Value : 1.25f;
            // An empty child at the keeper's own origin, set as his home position below.
            var home = new GameObject("Home Pos");
            home.transform.SetParent(keeper.transform, false);
            Region region = null;
            try
            {
                // Takes the first Region with portRegion medi and the name "Region Medi" that
                // belongs to a valid scene. FindObjectsOfTypeAll also returns objects that are in
                // no scene, hence the scene check.
                foreach (Region r in Resources.FindObjectsOfTypeAll<Region>())
                {
                    if (r != null && r.portRegion == PortRegion.medi
                        && r.gameObject.scene.IsValid() && r.name == "Region Medi")
                    {
                        region = r;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            var shopkeeper = keeper.AddComponent<Shopkeeper>();
            try
            {
                // Sets the Shopkeeper's fields by reflection. A failure is only noted; the keeper
                // is still registered.
                Traverse tr = Traverse.Create(shopkeeper);
                tr.Field("homePos").SetValue(home.transform);
                tr.Field("shop").SetValue(shop);
                if (region != null)
                    tr.Field("parentRegion").SetValue(region);
            }
            catch (Exception ex)
            {
                notes.Add("WARNING: keeper's fields - " + ex.Message);
            }
            // Runs after the fields are set. The shop's own keeper field is then set back to him,
            // and a failure there is ignored.
            shopkeeper.RegisterShop(shop);
            try
            {
                Traverse.Create(shop).Field("keeper").SetValue(shopkeeper);
            }
            catch (Exception)
            {
            }
            // Set only here, so CampStore sees a keeper only after he is registered with the shop.
            // The frame of his making is kept as well.
            _campStoreSk = shopkeeper;
            _campStoreAt = Time.frameCount;
            return "the storekeeper (" + string.Join("; ", notes.ToArray()) + "; prices of Fort Aestrin's market, the region "
                + (region != null ? "'" + region.name + "'" : "NOT FOUND - he may not sell")
                + (outline == null ? "; no 'item empty outline material' - he goes home at six whether seen or not" : "") + ")";
        }
    }
}
