using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TamarackIsland
{
    // The chart, in the game's way: the Tamarack map is put into the game's item list at save number
    // 32758. It is a copy of a plain picture map of the game's (the donor at index 165 when that one is
    // such a map), with our picture as the main texture of its picture parts' materials, each material
    // copied once. It is bought on the counter of the Tamarack camp's trade office, one at a time.
    // Before the game fills its item list, the array is padded up to our save number; after it is filled,
    // ours is put in and the list is filled again.
    //
    // The captain's coat: its folded mesh and its paint, and the lieutenant's coat's hung mesh and its
    // scarlet material.
    public partial class MartelloTowerPlugin
    {
        // the Tamarack chart: save number 32758, a copy of the map at index 165
        const int ChartNumber = 32758;
        const int ChartDonor = 165;
        const string ChartName = "Tamarack chart";   // the item's name
        // the coats' meshes and paints, each made once
        static Mesh _capFolded;
        static Material[] _capNavy;
        static Material[] _capScarlet;
        static Mesh _lcHungMesh;
        static Material _lcRedMat;
        static Mesh _capWorn;
        static Mesh _capHung;
        static Mesh _lcFolded;
        static Mesh _lcWorn;
        static Material _lcMat;
        // the Tamarack chart
        ConfigEntry<bool> _chSale;
        ConfigEntry<int> _chPrice;
        static GameObject _chTpl;
        static bool _chTplTried;
        static bool _chRepop;
        static Texture2D _chPic;
        ShopItemSpawner _chSpawner;
        Transform _chOffice;
        float _chNext;
        int _chNotes;

        // The captain's coat folded: the hung coat turned to lie flat, pressed to LhStrength of its height
        // and centred on itself
        private static Mesh CaptainFoldedMesh()
        {
            if (_capFolded != null) return _capFolded;
            var hung = CaptainHungMesh();
            var folded = Folded(hung, "tamarack captain's coat lying");
            folded.subMeshCount = 2;
            // The two submeshes are copied as they are, so the hung mesh must have at least two.
            folded.SetTriangles(hung.GetTriangles(0), 0);
            folded.SetTriangles(hung.GetTriangles(1), 1);
            folded.RecalculateBounds();
            _capFolded = folded;
            return folded;
        }
        // A hung coat (the captain's or the lieutenant's) turned to lie flat, pressed to LhStrength
        // of its height and centred on itself: its places, normals and uv, named `name`, with no
        // triangles yet
        private static Mesh Folded(Mesh hung, string name)
        {
            var verts = hung.vertices;
            var norms = hung.normals;
            // A turn of -90° about x lays the hung coat flat, so y after the turn is the height
            // that is pressed.
            var turn = Quaternion.Euler(-90f, 0f, 0f);
            for (int i = 0; i < verts.Length; i++)
            {
                var v = turn * verts[i];
                verts[i] = new Vector3(v.x, v.y * LhStrength, v.z);
                var n = turn * norms[i];
                // Normals take the inverse of the y scale so they stay at right angles to the
                // pressed surface. Scaling y by LhStrength and normals by 1/LhStrength keeps them
                // perpendicular, so LhStrength must not be zero.
                norms[i] = new Vector3(n.x, n.y / LhStrength, n.z).normalized;
            }
            // The box starts at the first place, not the origin, so the origin is not pulled into
            // the centre. The mesh needs at least one place.
            var box = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) box.Encapsulate(v);
            var centre = box.center;
            // The coat is centred on its own middle, so it rests around its pivot wherever it is
            // placed.
            for (int i = 0; i < verts.Length; i++) verts[i] -= centre;
            return new Mesh { name = name, vertices = verts, normals = norms, uv = hung.uv };
        }
        // The captain's coat's paint: two copies of the game's worn male tunic material (coat and skirts),
        // recoloured with the uniform's colours, each made once
        private static Material[] CaptainPaint(bool scarlet)
        {
            var paint = scarlet ? _capScarlet : _capNavy;
            // Both entries are checked, not just the array. A destroyed material compares equal to
            // null in Unity, so losing either one rebuilds the pair.
            if (paint != null && paint[0] != null && paint[1] != null) return paint;
            string source;
            var worn = KpWornPaint("Chr_Male", out source);
            // Nothing is cached on failure, so the next call tries again.
            if (worn == null) return null;
            var uniform = scarlet ? UCaptainScarlet : UCaptainNavy;
            Action<Material, Color[]> dye = (m, cols) =>
            {
                for (int s = 0; s < CampUniform.Slots.Length && s < cols.Length; s++)
                {
                    if (m.HasProperty(CampUniform.Slots[s]))
                    {
                        var old = m.GetColor(CampUniform.Slots[s]);
                        // Only red, green and blue are taken from the uniform, and the material's
                        // own alpha is kept. The loop stops at the shorter of the two lists.
                        m.SetColor(CampUniform.Slots[s], new Color(cols[s].r, cols[s].g, cols[s].b, old.a));
                    }
                }
            };
            var coat = new Material(worn) { name = "tamarack captain's coat (" + (scarlet ? "scarlet" : "navy") + ", worn paint)" };
            dye(coat, uniform.coat);
            var skirts = new Material(worn) { name = "tamarack captain's coat skirts (" + (scarlet ? "scarlet" : "navy") + ", worn paint)" };
            dye(skirts, uniform.hipsCols);
            paint = new Material[] { coat, skirts };
            if (scarlet) _capScarlet = paint;
            else _capNavy = paint;
            if (Log != null) Log.LogInfo("Tamarack: the captain's coat's " + (scarlet ? "scarlet" : "navy") + " paint made from " + source + ".");
            return paint;
        }
        // The lieutenant's coat's scarlet material: a copy of the coat's material with the red colour picture
        private static Material CoatMatRed()
        {
            if (_lcRedMat != null) return _lcRedMat;
            var coat = CoatMat();
            if (coat == null) return null;
            var red = CoatPicture("coat_colour_red.png", false);
            if (red == null) return null;
            // The material is cached only once both the coat material and the red picture are
            // found. Until then, each call tries again.
            _lcRedMat = new Material(coat) { name = "tamarack lieutenant's coat (scarlet)" };
            _lcRedMat.mainTexture = red;
            return _lcRedMat;
        }
        internal static Mesh ApiCaptainWornMesh() { return CaptainWornMesh(); }
        internal static Mesh ApiCaptainHungMesh() { return CaptainHungMesh(); }
        internal static Mesh ApiCaptainFoldedMesh() { return CaptainFoldedMesh(); }
        internal static Material[] ApiCaptainPaint(bool scarlet) { return CaptainPaint(scarlet); }
        /// <summary>
        /// A copy is returned, so callers cannot change BoneNames.
        /// </summary>
        internal static string[] ApiCaptainBoneNames() { return (string[])CaptainData.BoneNames.Clone(); }
        private void BindChart()
        {
            _chSale = Config.Bind("Tamarack trade office", "Chart for sale at the trade office", true,
                "A chart of the Tamarack Islands and the Dalkey Reef (the reef, the Pilots' Cut and its cairns, the " +
                "lagoon's moorings, the lighthouse), a map the game's way - unroll it with the use button - lies on the " +
                "trade officer's counter for sale, one at a time. Off: none is put out (bought ones keep). Read when " +
                "the camp is built.");
            _chPrice = Config.Bind("Tamarack trade office", "Chart price in Aestrin Crowns", 250,
                new ConfigDescription("What the trade office asks for the Tamarack chart, in Aestrin Crowns at the " +
                                       "coin's starting rate (it drifts with the coin from day to day, as every " +
                                       "thing the game sells). 250: the game's own maps' price (their value 500; " +
                                       "the ocean map 750).",
                    new AcceptableValueRange<int>(1, 5000)));
            Config.SettingChanged += delegate(object s, SettingChangedEventArgs e)
            {
                // Only the template's value changes when the price is edited. This is done so
                // later copies spawned from the template get the new value.
                if (ReferenceEquals(e.ChangedSetting, _chPrice) && _chTpl != null)
                {
                    ShipItem si = _chTpl.GetComponent<ShipItem>();
                    if (si != null) si.value = ChartValue();
                }
            };
        }
        private int ChartValue()
        {
            // Value is price divided by 0.5, so the default 250 gives 500, and the allowed range 1
            // to 5000 gives 2 to 10000. The fallback is 250 when the setting is not bound.
            return Mathf.Max(1, Mathf.RoundToInt((_chPrice != null ? _chPrice.Value : 250) / 0.5f));
        }
        internal static string PatchChart(Harmony h)
        {
            var m = AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems");
            if (m == null) return "NO Tamarack chart (the game's PrefabsDirectory.PopulateShipItems not found)";
            h.Patch(m,
                prefix: new HarmonyMethod(typeof(MartelloTowerPlugin), nameof(BeforeChartList)),
                postfix: new HarmonyMethod(typeof(MartelloTowerPlugin), nameof(AfterChartList)));
            return "the Tamarack chart at save number " + ChartNumber + " (a copy of the game's Mirage Mountain map with " +
                   "our picture; put into the game's item list as it is filled)";
        }
        // Before the item list is made: make the array long enough to hold our save number
        private static void BeforeChartList(PrefabsDirectory __instance)
        {
            try
            {
                // The prefix pads the array so index ChartNumber exists before the game fills it.
                // With ChartNumber 32758 the array becomes 32759 long. Any error is ignored so the
                // game's own fill still runs.
                if (__instance != null && __instance.directory != null && __instance.directory.Length <= ChartNumber)
                    Array.Resize(ref __instance.directory, ChartNumber + 1);
            }
            catch (Exception) { }
        }
        // After the item list is made: put ours in at save number 32758 and make the list again (our number
        // held while it is made again).
        private static void AfterChartList(PrefabsDirectory __instance)
        {
            // _chRepop stops re-entry. The PopulateShipItems call below runs this same postfix
            // again, and without the flag it would recurse. The finally block clears the flag even
            // when the refill throws.
            if (_chRepop || __instance == null || __instance.directory == null) return;
            try
            {
                // Building the template is tried only once. After a failure, _chTplTried keeps
                // later fills from trying again.
                if (_chTpl == null && !_chTplTried)
                {
                    _chTplTried = true;
                    _chTpl = ChartMakeTemplate(__instance);
                }
                if (_chTpl == null) return;
                // The resize is repeated here because the game's fill may have replaced the array
                // with one too short for our number.
                if (__instance.directory.Length <= ChartNumber) Array.Resize(ref __instance.directory, ChartNumber + 1);
                var clash = __instance.directory[ChartNumber];
                // The slot already holds ours, for example after a later fill, so there is nothing
                // to add or refill.
                if (clash == _chTpl) return;
                if (clash != null)
                {
                    if (Log != null)
                        Log.LogError("Tamarack: save number " + ChartNumber + " is already held by '" + clash.name + "' (another mod) - the Tamarack chart is NOT in the game.");
                    return;
                }
                __instance.directory[ChartNumber] = _chTpl;
                _chRepop = true;
                try
                {
                    // The list is filled again so the game's derived tables pick up the entry just
                    // placed.
                    AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null);
                }
                finally { _chRepop = false; }
                if (Log != null) Log.LogInfo("Tamarack: in the game's item list: the Tamarack chart at " + ChartNumber + ".");
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogError("Tamarack: the Tamarack chart - " + e);
            }
        }
        // The chart's prefab for outside code - ours put back into the game's item list at save number 32758
        // when that place has been emptied; null when the place is held by something else
        internal static GameObject ChartTemplate()
        {
            var dir = PrefabsDirectory.instance;
            // Before the game has an item list there is no slot to check, so the template is
            // returned as it stands.
            if (dir == null || dir.directory == null) return _chTpl;
            // If the slot has been emptied, ours is put back, and shipItems is kept in step with
            // directory where it is long enough.
            if (_chTpl != null && dir.directory.Length > ChartNumber && dir.directory[ChartNumber] == null)
            {
                dir.directory[ChartNumber] = _chTpl;
                if (dir.shipItems != null && dir.shipItems.Length > ChartNumber) dir.shipItems[ChartNumber] = _chTpl.GetComponent<ShipItem>();
            }
            // The result is null whenever the slot holds anything other than our template or the
            // array is too short.
            return (_chTpl != null && dir.directory.Length > ChartNumber && dir.directory[ChartNumber] == _chTpl) ? _chTpl : null;
        }
        // A plain picture map: a foldable with folded and unfolded meshes, no charting and no map chart,
        // unfolded parts of which at least one has a renderer, a save-game identity and a box collider
        private static bool ChartPlainMap(GameObject g)
        {
            var f = g != null ? g.GetComponent<ShipItemFoldable>() : null;
            if (f == null || f.allowCharting || f.mapChart != null || f.unfoldedDetails == null || f.unfoldedDetails.Length == 0 ||
                f.foldedMesh == null || f.unfoldedMesh == null) return false;
            if (g.GetComponent<SaveablePrefab>() == null || g.GetComponent<BoxCollider>() == null) return false;
            foreach (var d in f.unfoldedDetails)
                if (d != null && d.GetComponent<MeshRenderer>() != null) return true;
            return false;
        }
        // The chart's copy of the donor map: instantiated under a switched-off holder, and given our picture
        // as the main texture (and the emission map, where it has one) of a copy of each unfolded part's
        // material
        private static GameObject ChartMakeTemplate(PrefabsDirectory dir)
        {
            GameObject donor = null;
            int donorIndex = -1;
            // The named donor is used if it is a plain map. Otherwise the search runs from index 1
            // to 31999, and the first plain map found wins.
            if (dir.directory.Length > ChartDonor && ChartPlainMap(dir.directory[ChartDonor])) { donor = dir.directory[ChartDonor]; donorIndex = ChartDonor; }
            else
                for (int i = 1; i < dir.directory.Length && i < 32000; i++)
                    if (ChartPlainMap(dir.directory[i])) { donor = dir.directory[i]; donorIndex = i; break; }
            if (donor == null)
            {
                if (Log != null) Log.LogError("Tamarack: no plain picture map of the game's to make the Tamarack chart from - it is not sold.");
                return null;
            }
            var pic = ChartPicture();
            if (pic == null) return null;
            // Instantiating under an inactive holder keeps the template itself inactive and out of
            // the world. DontDestroyOnLoad keeps it across scene loads. The holder is made only if
            // it is missing.
            if (_tentHold == null)
            {
                var hold = new GameObject("Tamarack tent bundle pattern (switched off)");
                UnityEngine.Object.DontDestroyOnLoad(hold);
                hold.SetActive(false);
                _tentHold = hold.transform;
            }
            var g = UnityEngine.Object.Instantiate(donor, _tentHold, false);
            g.name = ChartName;
            var foldable = g.GetComponent<ShipItemFoldable>();
            int paintedParts = 0;
            foreach (var det in foldable.unfoldedDetails)
            {
                var mr = det != null ? det.GetComponent<MeshRenderer>() : null;
                if (mr == null || mr.sharedMaterial == null) continue;
                // Each part gets its own copy of the material, so the donor map's shared materials
                // keep their picture.
                var m = new Material(mr.sharedMaterial) { name = "tamarack chart (" + mr.sharedMaterial.name + ", our picture)" };
                m.mainTexture = pic;
                // The emission map is swapped only where one is set, so maps without an emission
                // picture stay unlit.
                if (m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null) m.SetTexture("_EmissionMap", pic);
                mr.sharedMaterial = m;
                paintedParts++;
            }
            var si = g.GetComponent<ShipItem>();
            si.name = ChartName;
            // A fresh template is unsold and has no amount, so every spawned copy starts as a new
            // shop item.
            si.sold = false;
            si.amount = 0f;
            // Without the plugin instance, the game maps' fixed value is used.
            si.value = Instance != null ? Instance.ChartValue() : ChartGameMapValue;
            // The prefabIndex is set so saved copies are recorded under our number and found again
            // on load.
            g.GetComponent<SaveablePrefab>().prefabIndex = ChartNumber;
            g.AddComponent<ChartMark>();
            if (Log != null)
                Log.LogInfo("Tamarack: the Tamarack chart made from the game's item " + donorIndex + " '" + donor.name + "' (" + foldable.GetType().Name + "): " +
                            paintedParts + " picture part(s) given the chart's picture (" + pic.width + " px), value " + si.value + ", " + si.mass.ToString("F1") + " kg.");
            return g;
        }
        private static Texture2D ChartPicture()
        {
            if (_chPic != null) return _chPic;
            try
            {
                using (Stream st = typeof(MartelloTowerPlugin).Assembly.GetManifestResourceStream("TamarackIsland.chart.tamarack_chart.png"))
                {
                    if (st == null)
                    {
                        if (Log != null) Log.LogError("Tamarack: the Tamarack chart's picture is not in the DLL - the chart is not sold.");
                        return null;
                    }
                    // Manifest resource streams report their length. Read may return fewer bytes
                    // than asked, so the loop continues until the buffer is full or the stream
                    // ends.
                    var data = new byte[st.Length];
                    int got = 0;
                    while (got < data.Length)
                    {
                        int n = st.Read(data, got, data.Length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    // The 2×2 size is only a start, because LoadImage resizes the texture to the
                    // picture. markNonReadable is false so GetPixels32 still works on it.
                    var src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(src, data, false))
                    {
                        UnityEngine.Object.Destroy(src);
                        if (Log != null) Log.LogError("Tamarack: the Tamarack chart's picture could not be read - the chart is not sold.");
                        return null;
                    }
                    var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, false) { name = "tamarack chart" }; // mipmaps on: normal sight at any distance
                    t.SetPixels32(src.GetPixels32());
                    // Apply(true, true) builds the mipmaps and then frees the CPU copy. No later
                    // step reads the pixels.
                    t.Apply(true, true);                                  // mipmaps made, then no longer readable
                    UnityEngine.Object.Destroy(src);
                    t.wrapMode = TextureWrapMode.Clamp;
                    t.filterMode = FilterMode.Trilinear;
                    t.anisoLevel = 4;
                    _chPic = t;
                    return t;
                }
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogError("Tamarack: the Tamarack chart's picture - " + e.Message);
                return null;
            }
        }
        // ---- the chart at the trade office's counter: a shop area over the counter with a seller who
        // belongs to the game's Aestrin region, and the game's own item spawner on the counter, one at a
        // time ----
        private void ChartSaleTick()
        {
            // The check runs at most twice a second.
            if (Time.time < _chNext) return;
            _chNext = Time.time + 0.5f;
            // Once built, the tick does nothing more. If the spawner or office is destroyed,
            // Unity's null makes the shop be built again. Turning the setting off therefore only
            // stops counters that are not built yet.
            if (_chSpawner != null && _chOffice != null) return;
            _chSpawner = null;
            _chOffice = null;
            if (_chSale == null || !_chSale.Value || !GameState.playing || GameState.currentlyLoading || _tobLedger == null) return;
            var office = _tobLedger.parent;
            if (office == null) return;
            if (ChartTemplate() == null) return;
            var status = ChartShop(office);
            // Only the first four status notes are logged.
            if (_chNotes++ < 4) Logger.LogInfo("Tamarack: the Tamarack chart at the trade office - " + status + ".");
        }
        private string ChartShop(Transform office)
        {
            var parts = new List<string>();
            const float boxX0 = TobX0, boxX1 = 0.72f, boxZ0 = 0.78f, boxZ1 = 2.03f;   // over the counter (office-local)
            const float spotX = -1.30f, spotZ = 1.28f;          // the chart's place on the counter (office-local)
            // this camp's shop area over the counter, closed at night, with no list of its own:
            var areaGo = new GameObject("chart shop area (Tamarack trade office)");
            areaGo.transform.SetParent(office, false);
            const float ofpPostX = -2.20f, ofpPostZ = 1.70f;   // the seller's post (office-local)
            // The area is centred on the counter box. Its z size adds 0.40 m, 0.20 m on each side,
            // so 1.25 m becomes 1.65 m.
            areaGo.transform.localPosition = new Vector3((boxX0 + boxX1) * 0.5f, 1.26f, (boxZ0 + boxZ1) * 0.5f);
            // Trigger events need a rigidbody on one of the pair. A kinematic one without gravity
            // keeps the area in place.
            var areaBody = areaGo.AddComponent<Rigidbody>();
            areaBody.isKinematic = true;
            areaBody.useGravity = false;
            var areaCol = areaGo.AddComponent<BoxCollider>();
            areaCol.isTrigger = true;
            areaCol.size = new Vector3(boxX1 - boxX0, 2.4f, boxZ1 - boxZ0 + 0.40f);
            var areaShop = areaGo.AddComponent<ShopArea>();
            areaShop.openAtNight = false;
            areaShop.itemsForSale = new List<ShipItem>();
            // the seller's island tag: a switched-off stand-in scenery scene with Fort Aestrin's island index
            var seller = new GameObject("chart seller's island tag (stand-in for Fort Aestrin's scenery)");
            seller.transform.SetParent(office, false);
            var standIn = seller.AddComponent<IslandSceneryScene>();
            standIn.parentIslandIndex = CampStandInIsland;
            standIn.enabled = false;
            var npc = new GameObject("Tamarack trade office chart seller");
            npc.transform.SetParent(seller.transform, false);
            npc.layer = 2;                                            // IgnoreRaycast
            npc.transform.localPosition = new Vector3(ofpPostX, 0.06f, ofpPostZ);   // parked aside, unless the trade officer is there
            if (_tobOfficer != null) npc.transform.position = _tobOfficer.transform.position;   // where the trade officer stands
            npc.AddComponent<MeshFilter>();
            npc.AddComponent<MeshRenderer>().enabled = false;         // never seen
            var home = new GameObject("Home Pos");
            home.transform.SetParent(npc.transform, false);
            Region region = null;   // the game's Aestrin region 'Region Medi'
            try
            {
                foreach (var r in Resources.FindObjectsOfTypeAll<Region>())
                    if (r != null && r.portRegion == PortRegion.medi && r.gameObject.scene.IsValid())
                    {
                        // FindObjectsOfTypeAll also returns assets. The scene check limits the
                        // search to regions loaded in a scene, and the first one with this name is
                        // taken.
                        if (r.name == "Region Medi") { region = r; break; }
                    }
            }
            catch (Exception) { }
            var sk = npc.AddComponent<Shopkeeper>();
            try
            {
                var st = Traverse.Create(sk);
                st.Field("homePos").SetValue(home.transform);
                st.Field("shop").SetValue(areaShop);
                if (region != null) st.Field("parentRegion").SetValue(region);   // his region: 'Region Medi'
            }
            catch (Exception fe) { parts.Add("WARNING: the seller's fields - " + fe.Message); }
            sk.RegisterShop(areaShop);
            try { Traverse.Create(areaShop).Field("keeper").SetValue(sk); }       // and the shop's keeper
            catch (Exception ke) { parts.Add("WARNING: the shop's keeper - " + ke.Message); }
            // Without the region, everything built here is removed, including the seller and its
            // child. _chSpawner stays null, so the tick tries again after 30 s.
            if (region == null)
            {
                UnityEngine.Object.Destroy(areaGo);
                UnityEngine.Object.Destroy(seller);
                _chNext = Time.time + 30f;
                return "NOT for sale: the game's Aestrin region 'Region Medi' not found (the seller would have no coin) - looked for again in 30 s";
            }
            // the model itself - the same prefab: the game's own shop picks up every ShipItem that passes its trigger
            var chartGo = _chTpl;
            float chartTop = 0.004f;
            try
            {
                var mf = chartGo.GetComponent<MeshFilter>();
                // The lift is the chart's top in z, scaled, plus 3 mm. Values outside 0 to 0.10 m
                // fall back to 4 mm.
                if (mf != null && mf.sharedMesh != null) chartTop = mf.sharedMesh.bounds.max.z * Mathf.Abs(chartGo.transform.localScale.z) + 0.003f;
            }
            catch (Exception) { }
            if (chartTop < 0f || chartTop > 0.10f) chartTop = 0.004f;
            var spot = new GameObject("chart place (Tamarack map)");
            spot.transform.SetParent(office, false);
            spot.transform.localPosition = new Vector3(spotX, 1f + chartTop, spotZ);   // on the counter, lifted by the chart's own thickness
            // The forward axis points down, so the chart lies flat on the counter.
            spot.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.left); // lying flat
            spot.AddComponent<MeshFilter>();
            spot.AddComponent<MeshRenderer>().enabled = false;
            // the game's own item spawner: a copy of the chart until bought, one at a time
            var sp = spot.AddComponent<ShopItemSpawner>();
            // The spawner is given the template itself and places copies of it.
            sp.itemPrefab = chartGo;
            sp.priceMult = 1f;
            sp.availableAtNight = false;
            // Setting these two fields marks the shop as built for ChartSaleTick.
            _chSpawner = sp;
            _chOffice = office;
            parts.Add("one at a time, open on the trade officer's counter at (" + spotX.ToString("F2") + ", " + spotZ.ToString("F2") + ") in the office's frame, " +
                      (_chPrice != null ? _chPrice.Value : 250) + " Aestrin Crowns (value " + ChartValue() + ", the game's maps' 500), its seller in '" + region.name + "' on Fort Aestrin's market");
            return string.Join("; ", parts.ToArray());
        }
        internal static string CoatFitSaid()
        {
            return "fitted to the game's rig in the build - across x" + CoatData.ScaleAcross.ToString("F3") +
                   " (shoulders " + 5f.ToString("F1") + "% in, waist " + 4.5f.ToString("F1") + "% out), front to back x" + CoatData.ScaleDepth.ToString("F3") +
                   ", skirts x" + CoatData.SkirtScale.ToString("F3") + "; cuffs at the wrists (" + CoatData.Wrist.ToString("F1") + " cm out), shoulder line " + CoatData.ShoulderTop.ToString("F1") +
                   ", armpit " + CoatData.Armpit.ToString("F1") + ", collar top " + CoatData.Collar.ToString("F1") + ", hem " + CoatData.Hem.ToString("F1") + " cm over the feet; " +
                   CoatData.Pushed + " of " + CoatData.Places + " places pushed out of the body (up to " + CoatData.PushMax.ToString("F1") + " cm)";
        }
        // The lieutenant's coat hung: its places, normals and uvs from the packed data, each place twice -
        // the second time for the back side, its normal turned and its triangles wound the other way
        private static Mesh CoatHungMesh()
        {
            if (_lcHungMesh != null) return _lcHungMesh;
            // count must match the packed data. pos and nrm need 3 × 2755 floats, and uvs need 2 ×
            // 2755.
            int count = CoatData.Vertices;
            float[] pos = CoatFloats(CoatData.HungPositions);
            float[] nrm = CoatFloats(CoatData.HungNormals);
            float[] uvs = CoatFloats(CoatData.Uvs);
            int[] tri = CoatShorts(CoatData.Triangles);
            var verts = new Vector3[2 * count];
            var norms = new Vector3[2 * count];
            var uv = new Vector2[2 * count];
            for (int i = 0; i < count; i++)
            {
                verts[i] = verts[i + count] = new Vector3(pos[3 * i], pos[3 * i + 1], pos[3 * i + 2]);
                norms[i] = new Vector3(nrm[3 * i], nrm[3 * i + 1], nrm[3 * i + 2]);
                // The back copy shares each place and uv but faces the other way.
                norms[i + count] = -norms[i];
                uv[i] = uv[i + count] = new Vector2(uvs[2 * i], uvs[2 * i + 1]);
            }
            var tris = new int[2 * tri.Length];
            for (int t = 0; t < tri.Length; t += 3)
            {
                tris[t] = tri[t];
                tris[t + 1] = tri[t + 1];
                tris[t + 2] = tri[t + 2];
                // The back copy uses the same triangle, shifted by count, with its second and
                // third corners swapped so it winds the other way. For example, (0, 1, 2) becomes
                // (2755, 2757, 2756).
                tris[tri.Length + t] = tri[t] + count;
                tris[tri.Length + t + 1] = tri[t + 2] + count;
                tris[tri.Length + t + 2] = tri[t + 1] + count;
            }
            var mesh = new Mesh { name = "tamarack naval lieutenant's coat hung (Harlan, CC-BY 4.0)", vertices = verts, normals = norms, uv = uv, triangles = tris };
            mesh.RecalculateBounds();
            // Tangents are worked out after uvs and normals are set, because they are derived from
            // both.
            mesh.RecalculateTangents();
            _lcHungMesh = mesh;
            return mesh;
        }
        // The lieutenant's coat folded, as the captain's is (Folded): the hung coat
        // turned to lie flat, pressed to LhStrength of its height and centred on itself; made once
        private static Mesh CoatItemMesh()
        {
            if (_lcFolded != null) return _lcFolded;
            var hung = CoatHungMesh();
            var folded = Folded(hung, "tamarack naval lieutenant's coat folded (Harlan, CC-BY 4.0)");
            folded.triangles = hung.triangles;
            folded.RecalculateBounds();
            folded.RecalculateTangents();
            _lcFolded = folded;
            return folded;
        }

        // The lieutenant's coat as worn: what the lieutenant's uniform puts on for it (the scarlet
        // and the navy one wear the same parts) - coat, sleeves, front and buckle, and the hips
        // part with the skirts - all one mesh for the coat's one material, on CoatData.BoneNames;
        // made once they are all there, null before
        private static Mesh CoatWornMesh()
        {
            if (_lcWorn != null) return _lcWorn;
            _lcWorn = CoatOnRig("tamarack lieutenant's coat worn", ULieutenantScarlet, CoatData.BoneNames, false);
            return _lcWorn;
        }

        // The captain's coat as worn: what the captain's uniform puts on for it (the navy and the
        // scarlet one wear the same parts) - coat, sleeves, cuffs and epaulettes as the coat, the
        // hips part as the skirts, two submeshes for CaptainPaint's two materials - on the
        // nineteen bones of CaptainData.BoneNames; made once they are all there, null before
        private static Mesh CaptainWornMesh()
        {
            if (_capWorn != null) return _capWorn;
            _capWorn = CoatOnRig("tamarack captain's coat worn", UCaptainScarlet, CaptainData.BoneNames, true);
            return _capWorn;
        }

        // The captain's coat hung: the worn coat's shape as it was fitted to the rig (the rig's
        // bind pose), without its skinning, the top of its collar at the middle on the peg (the
        // mesh's origin); its two submeshes, coat and skirts, kept. Made once, null while the worn
        // coat cannot be made
        private static Mesh CaptainHungMesh()
        {
            if (_capHung != null) return _capHung;
            var worn = CaptainWornMesh();
            if (worn == null) return null;
            var verts = worn.vertices;
            var b = worn.bounds;
            var peg = new Vector3(b.center.x, b.max.y, b.center.z);
            for (int i = 0; i < verts.Length; i++) verts[i] -= peg;
            var hung = new Mesh { name = "tamarack captain's coat hung", indexFormat = worn.indexFormat, vertices = verts, normals = worn.normals, uv = worn.uv, subMeshCount = 2 };
            hung.SetTriangles(worn.GetTriangles(0), 0);
            hung.SetTriangles(worn.GetTriangles(1), 1);
            hung.RecalculateBounds();
            _capHung = hung;
            return hung;
        }

        /// <summary>
        /// A coat as a uniform wears it, one skinned mesh on the bones named in `bones` (the names
        /// it is given out with): the uniform's copies and pieces (our packed parts, made by
        /// UniformMesh) and the game's hips part it names (the skirts, from the game's people in
        /// memory) - the skirts a second submesh when skirtsApart, else all one. Each part's bone
        /// numbers become places in `bones` by name; each bone's bind pose is the first riding
        /// part's (a bone no part rides keeps none). Null while a part is not there, or when a part
        /// is not whole or rides a bone `bones` does not name.
        /// </summary>
        private static Mesh CoatOnRig(string name, CampUniform u, string[] bones, bool skirtsApart)
        {
            var coat = new List<KeyValuePair<Mesh, string[]>>();
            foreach (string key in (u.copies ?? new string[0]).Concat(u.pieces ?? new string[0]))
            {
                UniformData.Part d = UPart(key);
                if (d == null || d.Bones == null) return null;
                coat.Add(new KeyValuePair<Mesh, string[]>(UniformMesh(d), d.Bones));
            }
            var groups = new List<List<KeyValuePair<Mesh, string[]>>> { coat };
            if (u.hips != null)
            {
                SkinnedMeshRenderer hips = GamePart(u.hips);
                if (hips == null || hips.sharedMesh == null || hips.bones == null) return null;
                var hb = new string[hips.bones.Length];
                for (int k = 0; k < hb.Length; k++)
                {
                    if (hips.bones[k] == null) return null;
                    hb[k] = hips.bones[k].name;
                }
                var skirts = new KeyValuePair<Mesh, string[]>(hips.sharedMesh, hb);
                if (skirtsApart) groups.Add(new List<KeyValuePair<Mesh, string[]>> { skirts });
                else coat.Add(skirts);
            }
            var v = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uv = new List<Vector2>();
            var w = new List<BoneWeight>();
            var bind = new Matrix4x4[bones.Length];
            var bound = new bool[bones.Length];
            var tris = new List<List<int>>();
            foreach (var group in groups)
            {
                var t = new List<int>();
                foreach (var part in group)
                {
                    Mesh m = part.Key;
                    string[] pb = part.Value;
                    var map = new int[pb.Length];
                    for (int k = 0; k < pb.Length; k++)
                    {
                        map[k] = Array.IndexOf(bones, pb[k]);
                        if (map[k] < 0) return null;
                    }
                    Matrix4x4[] bp = m.bindposes;
                    for (int k = 0; k < pb.Length && k < bp.Length; k++)
                        if (!bound[map[k]]) { bind[map[k]] = bp[k]; bound[map[k]] = true; }
                    Vector3[] mv = m.vertices, mn = m.normals;
                    Vector2[] mu = m.uv;
                    BoneWeight[] mw = m.boneWeights;
                    if (mn.Length != mv.Length || mu.Length != mv.Length || mw.Length != mv.Length) return null;
                    // A bone number past the part's bones carries no weight; it is set to the first bone.
                    Func<int, int> re = bi => bi >= 0 && bi < map.Length ? map[bi] : 0;
                    int at = v.Count;
                    for (int i = 0; i < mv.Length; i++)
                    {
                        v.Add(mv[i]);
                        nrm.Add(mn[i]);
                        uv.Add(mu[i]);
                        BoneWeight b = mw[i];
                        b.boneIndex0 = re(b.boneIndex0);
                        b.boneIndex1 = re(b.boneIndex1);
                        b.boneIndex2 = re(b.boneIndex2);
                        b.boneIndex3 = re(b.boneIndex3);
                        w.Add(b);
                    }
                    for (int s = 0; s < m.subMeshCount; s++)
                        foreach (int c in m.GetTriangles(s)) t.Add(c + at);
                }
                tris.Add(t);
            }
            for (int k = 0; k < bones.Length; k++) if (!bound[k]) bind[k] = Matrix4x4.identity;
            var mesh = new Mesh { name = name };
            // Past 65535 places the triangles need 32-bit numbers, set before the places are.
            if (v.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(v);
            mesh.SetNormals(nrm);
            mesh.SetUVs(0, uv);
            mesh.boneWeights = w.ToArray();
            mesh.bindposes = bind;
            mesh.subMeshCount = tris.Count;
            for (int s = 0; s < tris.Count; s++) mesh.SetTriangles(tris[s], s);
            mesh.RecalculateBounds();
            return mesh;
        }

        // The lieutenant's coat's material: the coat's colour picture on the Standard shader, made
        // once; null while the picture is not in the DLL
        private static Material CoatMat()
        {
            if (_lcMat != null) return _lcMat;
            var pic = CoatPicture("coat_colour.png", false);
            if (pic == null) return null;
            _lcMat = new Material(Shader.Find("Standard")) { name = "tamarack naval lieutenant's coat", mainTexture = pic, color = Color.white };
            if (_lcMat.HasProperty("_Glossiness")) _lcMat.SetFloat("_Glossiness", 0.1f);
            if (_lcMat.HasProperty("_Metallic")) _lcMat.SetFloat("_Metallic", 0f);
            return _lcMat;
        }

        /// <summary>
        /// One of the coat's pictures in the DLL, found by its file name at the end of the
        /// resource's name (as the chart's picture is held: "TamarackIsland.chart.tamarack_chart.png"),
        /// read as a PNG into a mipmapped picture; linear for a picture holding data rather than
        /// colour. Null, with a warning, when it is not there or cannot be read.
        /// </summary>
        private static Texture2D CoatPicture(string file, bool linear)
        {
            try
            {
                var asm = typeof(MartelloTowerPlugin).Assembly;
                string res = null;
                foreach (string nm in asm.GetManifestResourceNames())
                    if (nm.EndsWith("." + file, StringComparison.Ordinal)) { res = nm; break; }
                if (res == null)
                {
                    if (Log != null) Log.LogWarning("Tamarack: the coat's picture '" + file + "' is not in the DLL.");
                    return null;
                }
                using (Stream st = asm.GetManifestResourceStream(res))
                {
                    // Read may return fewer bytes than asked, so it runs until the buffer is full
                    // or the stream ends.
                    var data = new byte[st.Length];
                    int got = 0;
                    while (got < data.Length)
                    {
                        int n = st.Read(data, got, data.Length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    var src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(src, data, false))
                    {
                        UnityEngine.Object.Destroy(src);
                        if (Log != null) Log.LogWarning("Tamarack: the coat's picture '" + file + "' could not be read.");
                        return null;
                    }
                    var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, linear) { name = "tamarack coat " + file };
                    t.SetPixels32(src.GetPixels32());
                    t.Apply(true, true);
                    UnityEngine.Object.Destroy(src);
                    // The coat's picture is laid out for its own places, so its edges do not wrap.
                    t.wrapMode = TextureWrapMode.Clamp;
                    t.filterMode = FilterMode.Trilinear;
                    t.anisoLevel = 4;
                    return t;
                }
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogWarning("Tamarack: the coat's picture '" + file + "' - " + e.Message);
                return null;
            }
        }

        private static float[] CoatFloats(string s)
        {
            byte[] bytes = Convert.FromBase64String(s);
            // The packed data's length must be a multiple of four for BlockCopy to fill the array
            // exactly.
            var floats = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, floats, 0, bytes.Length);
            return floats;
        }
        private static int[] CoatShorts(string s)
        {
            byte[] bytes = Convert.FromBase64String(s);
            var shorts = new int[bytes.Length / 2];
            for (int i = 0; i < shorts.Length; i++)
                shorts[i] = BitConverter.ToUInt16(bytes, i * 2);
            return shorts;
        }
    }
}
