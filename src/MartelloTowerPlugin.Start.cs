/*
 * Starts the plug-in and handles the island's per-frame upkeep. Awake binds the settings, starts
 * the helpers and applies the Harmony patches, including a postfix on the game's LoadNeeds that
 * runs AfterLoad. Update and LateUpdate run the ticks, create the estates, and keep the two estate
 * objects at the island's height. PutAway moves a hut's items into the hut's BoatLocalItems cache,
 * and PutBack calls the game's SpawnCachedItems to bring them back. Two guards lift the player and
 * loose items that end up under the island's terrain. A load hold, armed by AfterLoad and ended by
 * DkLoadHoldTick, keeps loose items kinematic through Debugger.kinematicItemsTimer until the
 * island stands.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using UnityEngine;
using AlveLia;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Switch for the pier; changing it marks the island for a rebuild through the
        /// SettingChanged handler in BindDalkey.
        /// </summary>
        ConfigEntry<bool> _dkDock;
        /// <summary>
        /// BindDalkey checks this value: a stored latitude within 0.005 of it, together with a
        /// longitude within 0.005 of 3, is rewritten to DkHomeLat and 5.
        /// </summary>
        const float DkOldLat = 41.4f;   // "moved from 41.40 N, 3.00 E"
        // the ground guard and the loose things' guard
        float _dkGuardNext;
        /// <summary>
        /// Counts the ground guard's lifts; only the first five are logged.
        /// </summary>
        int _dkGuardNotes;
        /// <summary>
        /// Time.time before which DkLooseGuard does nothing; it is moved on by 0.5 s on each run.
        /// </summary>
        float _dkLooseNext;
        /// <summary>
        /// Counts the loose guard's log lines; logging stops after 30.
        /// </summary>
        int _dkLooseLogs;
        /// <summary>
        /// Maps an item's instance id to how many times it was lifted in the current 60 s window.
        /// At 3 it is no longer lifted, and 4 marks that the warning has been written.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, int> _dkLooseTimes = new System.Collections.Generic.Dictionary<int, int>();
        /// <summary>
        /// Start of the 60 s window for _dkLooseTimes.
        /// </summary>
        float _dkLooseTimesAt;
        /// <summary>
        /// Cache for DkTerrains, valid for the island object in _dkTerrainsFor and refreshed 10 s
        /// after _dkTerrainsAt.
        /// </summary>
        Terrain[] _dkTerrains;
        GameObject _dkTerrainsFor;
        float _dkTerrainsAt;
        // the load hold (below 0: not started)
        float _dkLoadHoldUntil = -1f;
        /// <summary>
        /// Time.time when the island first read as ready; it has to stay ready for 1 s before the
        /// hold ends, and -1 means not yet ready.
        /// </summary>
        float _dkHoldStoodAt = -1f;
        /// <summary>
        /// True only while this code has raised Debugger.kinematicItemsTimer, so DkLoadHoldLetGo
        /// resets only a timer it set itself.
        /// </summary>
        bool _dkHoldTimerSet;
        // the build's step timings
        System.Diagnostics.Stopwatch _dkSw;
        /// <summary>
        /// Entries written by DkStep, one per step, in the form "name seconds s".
        /// </summary>
        readonly System.Collections.Generic.List<string> _dkSteps = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Stopwatch milliseconds at the last DkStep call, from which the next step's length is
        /// measured.
        /// </summary>
        long _dkStepAt;

        /// <summary>
        /// True when the island exists, its local y is within CreekFilm of zero, and the game is
        /// not recovering.
        /// </summary>
        private bool DkStands { get { return _dk != null && UnityEngine.Mathf.Abs(_dk.transform.localPosition.y) < CreekFilm && !GameState.recovering; } }
        /// <summary>
        /// Distance in the horizontal plane only: (0,5,0) to (3,-2,4) gives 5.
        /// </summary>
        static float FlatDistance(UnityEngine.Vector3 a, UnityEngine.Vector3 b) { a.y = 0f; b.y = 0f; return UnityEngine.Vector3.Distance(a, b); }

        // ---------- taking a hut down and keeping what is in it ----------
        private int PutAway(BoatLocalItems li, int index, string what, string why)
        {
            // Returns how many items were put in the store; it returns 0 when there is no hut or
            // save manager.
            if (li == null || SaveLoadManager.instance == null) return 0;
            // Far from the hut: what you carry goes with you instead of into its store.
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            // Only when the camera is more than 900 m away horizontally are carried items released
            // from the hut first.
            if (cam != null && FlatDistance(cam.transform.position, li.transform.position) > 900f)
                LetGoCarried(index, what);
            // Crate contents whose crate has left the hut are moved out before anything is stored.
            CrateThingsFollow(index, what);
            var cached = li.GetCachedItems();
            // A non-empty cache means the items are already stored and not spawned, so nothing is
            // added to it.
            if (cached != null && cached.Count > 0) return 0;                           // made before: keep as is
            int put = 0, held = 0;
            System.Collections.Generic.Dictionary<int, SaveablePrefab> crates = null;
            Transform bt = li.transform, islandXf;
            // _lhLi, and _ctLi while TentAway is false, are measured against _dk itself; any other
            // hut is measured against the IslandHorizon above it.
            if (li != _lhLi && (li != _ctLi || TentAway))
                islandXf = HouseIsland(bt);
            else
                islandXf = _dk != null ? _dk.transform : null;
            // Example: island 30 m below its rest height gives lift 30, so the hut is raised 30 m
            // while positions are saved and lowered again in the finally block, even if saving
            // throws.
            float lift = HouseLift(bt, islandXf);
            bool off = System.Math.Abs(lift) > 0.01f;
            if (off) bt.position += UnityEngine.Vector3.up * lift;  // store the places as they read with the island standing
            int sunk = 0;
            try
            {
                // Loops over a copy of the current prefabs.
                foreach (var prefabObj in new System.Collections.Generic.List<SaveablePrefab>(SaveLoadManager.instance.GetCurrentPrefabs()))
                {
                    // Only items whose parent index is this hut's index are handled.
                    if (prefabObj == null || prefabObj.GetParentObject() != index) continue;
                    ShipItem it = prefabObj.GetComponent<ShipItem>();
                    // Carried items, and items in a carried crate, stay in the world and are only
                    // counted.
                    if (WithYou(it) || InCarriedCrate(prefabObj, ref crates)) { held++; continue; }
                    // An item whose rigidbody lies apart from its transform is moved to the body
                    // first, so the saved position is where it really lies.
                    if (AtItsBody(it)) sunk++;
                    li.AddCachedItemFromSaveData(prefabObj.PrepareSaveData());
                    // Parent -2 takes the item out of the hut. CrateThingsFollow and DkLooseGuard
                    // both skip parents below -1.
                    prefabObj.SetParentObject(-2);
                    put++;
                }
            }
            finally { if (off) bt.position -= UnityEngine.Vector3.up * lift; }
            // Set even when nothing was stored; PutBack sets it to true again.
            li.SetItemsLoaded(false);
            if (put > 0 || held > 0)
                Logger.LogInfo("Tamarack: " + put + " thing(s) kept in " + what + " put away in its store (" + why + ") - put back when you are near and it stands"
                    + (held > 0 ? "; " + held + " in your hands or pockets left with you" : "")
                    + (System.Math.Abs(lift) > 0.5f ? "; the island had sunk " + lift.ToString("F0") + " m under the horizon - their places read against it standing" : "")
                    + (sunk > 0 ? "; " + sunk + " read from where they really lie (the game held them at their old height while the building sank)" : "")
                    + ".");
            return put;
        }

        // A thing whose body lies away from its transform is read where the body lies.
        static bool AtItsBody(ShipItem it)
        {
            // Any exception counts as "not moved".
            try
            {
                if (it == null) return false;
                ItemRigidbody body = it.GetItemRigidbody();
                if (body == null) return false;
                UnityEngine.Vector3 bp = body.transform.position, tp = it.transform.position;
                // Transforms closer to their body than the square root of CabP are left alone.
                if ((bp - tp).sqrMagnitude < CabP) return false;
                it.transform.position = bp;
                return true;
            }
            catch (System.Exception) { return false; }
        }

        static bool WithYou(ShipItem it)
        {
            try
            {
                // Carried means the item is in an inventory slot (index 0 or more), or its private
                // "held" field, read through Traverse, is not null. Any exception reads as not
                // carried.
                return it != null && (it.GetCurrentInventorySlot() >= 0 || Traverse.Create(it).Field("held").GetValue() != null);
            }
            catch (System.Exception) { return false; }
        }

        // Things in your hands or pockets (or in a crate you carry) stop being kept in the hut.
        void LetGoCarried(int index, string what)
        {
            // Released items are reparented under the floating-origin transform; without it
            // nothing is released.
            UnityEngine.Transform to = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
            if (to == null) return;
            int let = 0;
            System.Collections.Generic.Dictionary<int, SaveablePrefab> crates = null;
            foreach (var prefabObj in new System.Collections.Generic.List<SaveablePrefab>(SaveLoadManager.instance.GetCurrentPrefabs()))
            {
                if (prefabObj == null || prefabObj.GetParentObject() != index) continue;
                ShipItem it = prefabObj.GetComponent<ShipItem>();
                if (!WithYou(it) && !InCarriedCrate(prefabObj, ref crates)) continue;
                // Parent -1 frees the item in the world, and SetParent with true keeps its world
                // position.
                prefabObj.SetParentObject(-1);
                it.transform.SetParent(to, true);
                let++;
            }
            if (let > 0) Logger.LogInfo("Tamarack: " + let + " thing(s) in your hands or pockets let go from " + what + " (you went away with them) - they are yours to carry, no longer counted as kept there.");
        }

        // A thing inside a crate that has left the hut goes with its crate.
        int CrateThingsFollow(int index, string what)
        {
            if (SaveLoadManager.instance == null) return 0;
            UnityEngine.Transform to = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
            System.Collections.Generic.Dictionary<int, SaveablePrefab> crates = null;
            int moved = 0;
            foreach (var p in SaveLoadManager.instance.GetCurrentPrefabs())
            {
                // Only items inside a crate that still count as kept in this hut are handled.
                if (p == null || p.currentCrateId == 0 || p.GetParentObject() != index) continue;
                // The crate table is built at most once per call, and only if such an item exists.
                if (crates == null) crates = CratesNow();
                SaveablePrefab crate = CrateOf(p, crates);
                if (crate == null) continue;
                // The crate's own parent decides where the item goes.
                int keeps = crate.GetParentObject();
                if (keeps == index || keeps < -1) continue;   // still wanted there, or oddly kept
                // Example: hut index 5, crate parent 3 gives the item parent 3 and reparents it
                // under the crate's transform parent. A crate parent of -1 gives the item -1 under
                // the floating origin.
                p.SetParentObject(keeps < 0 ? -1 : keeps);
                // A crate parent of 0 keeps parent 0 but is placed under the floating origin.
                Transform parent = (keeps > 0 && crate.transform.parent != null) ? crate.transform.parent : to;
                if (parent != null) p.transform.SetParent(parent, true);
                moved++;
            }
            if (moved > 0) Logger.LogInfo("Tamarack: " + moved + " thing(s) inside a crate taken out of " + what + " now go with their crate (" + (moved == 1 ? "it was" : "they were") + " still counted as kept there - the game lets only a thing in your hands leave a house).");
            return moved;
        }

        // Every crate in play, by its instance id.
        static System.Collections.Generic.Dictionary<int, SaveablePrefab> CratesNow()
        {
            // The first prefab for each non-zero instanceId is kept; only prefabs with a
            // CrateInventory are counted.
            var crates = new System.Collections.Generic.Dictionary<int, SaveablePrefab>();
            foreach (var p in SaveLoadManager.instance.GetCurrentPrefabs())
            {
                if (p != null && p.instanceId != 0 && !crates.ContainsKey(p.instanceId) && p.GetComponent<CrateInventory>() != null)
                    crates[p.instanceId] = p;
            }
            return crates;
        }

        static SaveablePrefab CrateOf(SaveablePrefab p, System.Collections.Generic.Dictionary<int, SaveablePrefab> crates)
        {
            SaveablePrefab crate;
            // Returns null for no crate id, no table, an unknown id, or an item that points to
            // itself.
            if (p == null || p.currentCrateId == 0 || crates == null || !crates.TryGetValue(p.currentCrateId, out crate) || crate == p) return null;
            return crate;
        }

        /// <summary>
        /// The table is passed by ref so repeated calls inside one loop build it only once.
        /// </summary>
        static bool InCarriedCrate(SaveablePrefab p, ref System.Collections.Generic.Dictionary<int, SaveablePrefab> crates)
        {
            if (p == null || p.currentCrateId == 0) return false;
            if (crates == null) crates = CratesNow();
            SaveablePrefab crate = CrateOf(p, crates);
            return crate != null && WithYou(crate.GetComponent<ShipItem>());
        }

        static Transform HouseIsland(Transform house)
        {
            // The nearest IslandHorizon on the house or its parents marks the island.
            IslandHorizon horizon = house != null ? house.GetComponentInParent<IslandHorizon>() : null;
            if (horizon == null) return null;
            return horizon.transform;
        }

        // How far the island stands below its resting height, measured at the house.
        static float HouseLift(Transform house, Transform island)
        {
            // Returns 0 when the house, the island or its IslandHorizon is missing.
            if (house == null || island == null) return 0f;
            IslandHorizon horizon = island.GetComponent<IslandHorizon>();
            if (horizon == null) return 0f;
            // Falls back to the island's current local y if the private initialHeight field cannot
            // be read.
            float restY = island.localPosition.y;
            try
            {
                System.Reflection.FieldInfo f = AccessTools.Field(typeof(IslandHorizon), "initialHeight");
                if (f != null) restY = (float)f.GetValue(horizon);
            }
            catch (Exception) { }
            Vector3 rest = island.localPosition;
            rest.y = restY;
            // The rest height is converted to world y through the island's parent.
            float standY = island.parent != null ? island.parent.TransformPoint(rest).y : rest.y;
            // Example: rest world y 0 and island at y -30 gives 30. A house that is not under the
            // island is measured by its own y instead.
            if (!house.IsChildOf(island)) return standY - house.position.y;
            return standY - island.position.y;
        }

        // The game's own SpawnCachedItems brings back what PutAway stored.
        void PutBack(BoatLocalItems li, string what)
        {
            var cached = li.GetCachedItems();
            // The count is taken before spawning, for the log line.
            int count = cached != null ? cached.Count : 0;
            System.Reflection.MethodInfo spawn = AccessTools.Method(typeof(BoatLocalItems), "SpawnCachedItems");
            // Throws when the game method is missing, leaving the cached items in the save.
            if (spawn == null) throw new Exception("BoatLocalItems.SpawnCachedItems not found - things kept in " + what + " stay in the save");
            // Syncs transforms so physics sees moved colliders before the items appear; a failure
            // here is ignored.
            try { Physics.SyncTransforms(); } catch (Exception) { }
            spawn.Invoke(li, null);
            // Marks the items as loaded after spawning, reversing what PutAway set.
            li.SetItemsLoaded(true);
            if (count > 0) Logger.LogInfo("Tamarack: " + count + " thing(s) kept in " + what + " put back where they were left.");
        }

        // ---------- the start: the mod loader adds the plug-in, and Unity calls Awake once ----------
        void Awake()
        {
            // First, as the patches and the port read them.
            Instance = this;
            // Log and HarmonyInst are set before any binding or patch that uses them.
            Log = Logger;
            HarmonyInst = new Harmony(TamarackApi.Guid);
            // Writes each helper's and patch's report to the BepInEx log with the Tamarack prefix.
            Action<string> say = s => Logger.LogInfo("Tamarack: " + s);
            // BindDalkey must run before DockHold.Arm, whose callback reads _dkOn.Value.
            BindDalkey();
            BindChart();
            TextureLook.Start(TextureLook.Bind(Config), gameObject, say, "Tamarack");
            IndoorWeather.Ensure(gameObject, say);
            IslandLoad.Log = say;
            GameGlass.Ensure(gameObject, say);
            // Each patch call returns a report line for say. PatchTradeBook and LadderHints.Patch
            // return nothing to log.
            say(DockHold.Arm(() => _dkOn.Value, say));
            Harmony h = HarmonyInst;
            say(PatchFootsteps(h));
            say(PatchSnowfall(h));
            say(PatchDkChill(h));
            say(PatchChart(h));
            say(PatchTentPackage(h));
            say(PatchCampStore(h));
            PatchTradeBook(h);
            say(PatchTowerSlots(h));
            LadderHints.Patch(h);
            // The game's load: a postfix on LoadNeeds, after the towers' prefix has run.
            h.Patch(AccessTools.Method(typeof(SaveLoadManager), "LoadNeeds"), postfix: new HarmonyMethod(typeof(MartelloTowerPlugin), nameof(AfterLoad)));
        }

        void Update()
        {
            // The ticks run first each frame, then the save table and estates are made sure of, in
            // this order.
            DalkeyTick();
            DkRegionTick();
            ChartSaleTick();
            CampTentTick();
            LhEstateTick();
            // The save table must reach the estates' numbers before they are made (a new game has no load).
            AlveLia.SaveBlock.EnsureTable();
            // Estates are created after the save table is ensured.
            EnsureLhEstate();
            EnsureCampTentEstate();
        }

        // After the game has read a save: a new load for everything that counts loads, the
        // island's load window and hold, and the towers' entries kept as the file has them.
        static void AfterLoad()
        {
            // Raised on every load, before the check for an instance, because it is a static
            // counter.
            TowerFireplace.LoadEpoch++;
            IslandLoad.Loaded();
            // AfterLoad is static, so without a live plug-in only the static parts run.
            if (Instance == null) return;
            // Arms the hold. Its deadline is -1 so DkLoadHoldTick starts the 15 s window on the
            // first playing frame.
            Instance._dkLoadHold = true;
            Instance._dkLoadHoldUntil = -1f;
            // KeepTowerSlots makes the save table long enough itself.
            try { Instance.KeepTowerSlotsFromFile(ReadSaveFile(0)); }
            catch (Exception e) { Log.LogWarning("Tamarack: the towers' save entries from the save file - " + e.Message); }
        }

        // ---------- position follow: the tower and the tent stand on the island while it rises ----------
        void HouseFollow()
        {
            if (_lhEstGo == null && _ctEstGo == null) return;
            // Target height is _dk's world y, otherwise Refs.shiftingWorld's y, otherwise 0.
            float islLift = _dk != null ? _dk.transform.position.y : (Refs.shiftingWorld != null ? Refs.shiftingWorld.position.y : 0f);
            foreach (GameObject go in new GameObject[] { _lhEstGo, _ctEstGo })
            {
                if (go == null) continue;
                // The tent's estate is not moved while TentAway is true.
                if (go == _ctEstGo && TentAway) continue;
                Vector3 p = go.transform.position;
                float want = islLift;
                // Only y changes, and only when off by more than 0.0005 m, so an estate already in
                // place is not written each frame.
                if (Mathf.Abs(p.y - want) > 0.0005f) { p.y = want; go.transform.position = p; }
            }
        }
        void LateUpdate()
        {
            // Exceptions are swallowed so a failure does not stop LateUpdate.
            try { HouseFollow(); } catch (Exception) { }
        }

        // The grounded-guard: a player standing bare (not aboard a boat) well under Dalkey's ground is set back on it.
        void DkGroundGuard()
        {
            // Runs at most every 0.2 s, and only while the island stands.
            if (!DkStands || Time.time < _dkGuardNext) return;
            _dkGuardNext = Time.time + 0.2f;
            // A player aboard a boat, or no character controller, is left alone.
            if (GameState.currentBoat != null || Refs.charController == null) return;
            Transform me = Refs.charController.transform;
            Vector3 pos = me.position;
            Terrain under = null;
            foreach (Terrain t in _dk.GetComponentsInChildren<Terrain>())
            {
                if (t == null || t.terrainData == null) continue;
                Vector3 tp = t.transform.position, size = t.terrainData.size;
                // The first terrain whose footprint covers the player's x and z is used.
                if (pos.x >= tp.x && pos.x <= tp.x + size.x && pos.z >= tp.z && pos.z <= tp.z + size.z) { under = t; break; }
            }
            if (under == null) return;
            float ground = under.SampleHeight(pos) + under.transform.position.y;
            // Lifts only where the ground is at least 0.5 m above the island's base and the player
            // is at least 2 m under it. Example: ground 12 and player at 9 moves the player to
            // 13.2.
            if (ground - _dk.transform.position.y < 0.5f || pos.y > ground - 2f) return;
            if (GuardSkips(pos)) return;
            if (_lhGo != null)
                foreach (Transform light in _lhGo.transform)
                    if (light.name.StartsWith("Light") && FlatDistance(pos, light.position) < 16f) return;
            me.position = new Vector3(pos.x, ground + 1.2f, pos.z);
            // Syncs transforms so physics sees the new position at once.
            try { Physics.SyncTransforms(); } catch (Exception) { }
            int notes = _dkGuardNotes;
            _dkGuardNotes = notes + 1;
            // Only the first five lifts are logged.
            if (notes < 5)
                Logger.LogInfo("Tamarack: you were " + (ground - pos.y).ToString("F1") + " m under Dalkey's ground (a teleport sets your height, not onto the ground) - lifted onto it.");
        }

        // The island's terrains, looked up again every 10 s or when the island is built anew.
        Terrain[] DkTerrains()
        {
            if (_dk == null) return null;
            // Refreshes when there is no cache, the island object changed, or the cache is older
            // than 10 s.
            if (_dkTerrains == null || _dkTerrainsFor != _dk || Time.time > _dkTerrainsAt + 10f)
            {
                _dkTerrains = _dk.GetComponentsInChildren<Terrain>();
                _dkTerrainsFor = _dk;
                _dkTerrainsAt = Time.time;
            }
            return _dkTerrains;
        }

        // True when p lies over Dalkey's land (at least 0.5 m above the island's base); h is the ground's height there.
        bool DkLandAt(Vector3 p, out float h)
        {
            // h stays NaN when no terrain covers p.
            h = float.NaN;
            Terrain[] terrains = DkTerrains();
            if (terrains == null || _dk == null) return false;
            foreach (Terrain t in terrains)
            {
                if (t == null || t.terrainData == null) continue;
                Vector3 tp = t.transform.position, size = t.terrainData.size;
                if (p.x < tp.x || p.x > tp.x + size.x || p.z < tp.z || p.z > tp.z + size.z) continue;
                h = t.SampleHeight(p) + tp.y;
                // The first covering terrain decides. h is set even when this returns false
                // because the ground is less than 0.5 m above the base.
                return h - _dk.transform.position.y >= 0.5f;
            }
            return false;
        }

        bool DkGuardLeaves(Vector3 p)
        {
            // Same exemptions as the ground guard uses.
            if (GuardSkips(p)) return true;
            if (_lhGo != null)
                foreach (Transform light in _lhGo.transform)
                    if (light.name.StartsWith("Light") && FlatDistance(p, light.position) < 16f) return true;
            return false;
        }

        // The highest solid floor just above the ground at p (a plank, a slab), not counting items or characters.
        static float DkFloorAt(Vector3 p, float h)
        {
            float top = h;
            bool found = false;
            // Casts from CampLarchBarkV above the ground, down 3.5 m, on all layers, ignoring
            // triggers.
            foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(p.x, h + CampLarchBarkV, p.z), Vector3.down, 3.5f, -1, QueryTriggerInteraction.Ignore))
            {
                Collider c = hit.collider;
                if (c == null || c.gameObject.layer == PlayerOnlyLayer) continue;
                // Items, item bodies and characters are not floors.
                if (c.GetComponentInParent<ShipItem>() != null || c.GetComponentInParent<ItemRigidbody>() != null || c.GetComponentInParent<CharacterController>() != null) continue;
                if (!found || hit.point.y > top) { top = hit.point.y; found = true; }
            }
            // The highest hit wins; with no hit the ground height h is returned.
            return found ? top : h;
        }

        // Loose things that have fallen more than 1 m under Dalkey's ground are set back on it.
        void DkLooseGuard()
        {
            // Runs at most every 0.5 s, only while the island stands.
            if (!DkStands || Time.time < _dkLooseNext) return;
            _dkLooseNext = Time.time + 0.5f;
            // Paused during the load hold, loading, sleeping, or when not playing.
            if (_dkLoadHold || !GameState.playing || GameState.currentlyLoading || GameState.sleeping || SaveLoadManager.instance == null) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 me = cam.transform.position;
            // Lift counts are cleared every 60 s, so an item can be lifted up to three times per
            // window.
            if (Time.time > _dkLooseTimesAt + 60f) { _dkLooseTimes.Clear(); _dkLooseTimesAt = Time.time; }
            System.Collections.Generic.List<string> names = null;
            float deepest = 0f;
            int lifted = 0;
            foreach (var p in SaveLoadManager.instance.GetCurrentPrefabs())
            {
                // Items in crates are skipped, and only parents -1 and 0 (free in the world) are
                // checked.
                if (p == null || p.currentCrateId != 0) continue;
                int par = p.GetParentObject();
                if (par > 0 || par < -1) continue;
                Vector3 pos = p.transform.position;
                // Only items within 300 m horizontally of the camera are checked.
                if (FlatDistance(pos, me) > 300f) continue;
                float ground;
                if (!DkLandAt(pos, out ground)) continue;
                // Example: with ground at 10, an item at 9.5 is skipped and one at 8.9 is lifted.
                if (pos.y > ground - 1f) continue;
                ShipItem it = p.GetComponent<ShipItem>();
                // Unsold, held, nailed or boat-borne items are skipped, as are items on layer 26.
                if (it == null || !it.sold || it.held != null || it.nailed || it.currentActualBoat != null) continue;
                if (it.gameObject.layer == 26) continue;
                ItemRigidbody body = it.itemRigidbodyC;
                // A body that is missing, attached, in a stove, in a box or in a slot rules the
                // item out.
                if (body == null || body.GetBody() == null || body.attached || body.inStove || body.GetCurrentBox() != null || body.GetCurrentInventorySlot() != null) continue;
                if (it.GetCurrentInventorySlot() >= 0 || DkGuardLeaves(pos)) continue;
                int id = it.GetInstanceID();
                int times;
                _dkLooseTimes.TryGetValue(id, out times);
                // After three lifts in the window the item stays where it is.
                if (times >= 3)
                {
                    if (times == 3)
                    {
                        // Writes the warning once; the value 4 stops it being written again.
                        _dkLooseTimes[id] = 4;  // speak once, leave it where it is
                        Logger.LogWarning("Tamarack: '" + it.gameObject.name + "' keeps falling under the Dalkey Islands' ground at "
                            + pos.ToString("F1") + " - left where it is.");
                    }
                    continue;
                }
                _dkLooseTimes[id] = times + 1;
                float floor = DkFloorAt(pos, ground), clear = LhBeamClear;
                Collider col = it.GetComponent<Collider>();
                // Clearance is the height of the pivot above the collider's bottom, clamped to 0–3
                // m; without usable bounds LhBeamClear is used.
                if (col != null) { Bounds b = col.bounds; if (b.size.y > 0.001f) clear = Mathf.Clamp(it.transform.position.y - b.min.y, 0f, 3f); }
                // Example: floor 10 and clearance 0.2 place the item at 10.2 plus CreekFilm.
                it.transform.position = new Vector3(pos.x, floor + clear + CreekFilm, pos.z);
                // ResetPos is called right after the item is moved.
                body.ResetPos();
                deepest = Mathf.Max(deepest, ground - pos.y);
                lifted++;
                if (names == null) names = new System.Collections.Generic.List<string>();
                // At most six names are collected for the log.
                if (names.Count < 6) names.Add(string.IsNullOrEmpty(it.name) ? it.gameObject.name : it.name);
            }
            if (lifted == 0) return;
            // Syncs transforms once for all lifted items.
            try { Physics.SyncTransforms(); } catch (Exception) { }
            int logs = _dkLooseLogs;
            _dkLooseLogs = logs + 1;
            // Logging stops after 30 lines.
            if (logs < 30)
                Logger.LogInfo("Tamarack: " + lifted + " loose thing(s) found more than " + "1" + " m under the Dalkey Islands' ground (deepest " + deepest.ToString("F1") + " m) set back on it (r949): " + string.Join(", ", names.ToArray()) + (lifted > names.Count ? ", ..." : "") + ".");
        }

        // Notes how long a step of the island's build took.
        void DkStep(string what)
        {
            // Does nothing until _dkSw has been set.
            if (_dkSw == null) return;
            long now = _dkSw.ElapsedMilliseconds;
            // Example: 3400 ms after the last step gives "what 3.4 s".
            _dkSteps.Add(what + " " + ((now - _dkStepAt) / 1000f).ToString("F1") + " s");
            _dkStepAt = now;
        }

        void BindDalkey()
        {
            _dkOn = Config.Bind("Dalkey Island", "Dalkey Island", true, "The Dalkey Islands: Tamarack, the big island (a copy of Ireland's Dalkey Island at its true size) with its timber pier at Boat Harbour, its larch wood and the Tamarack lumber camp; the islets and reefs round Tamarack Lagoon; Maiden Rock and its dinghy dock; and Dalkey Lighthouse on the last island (the Martello towers on Tamarack and Maiden Rock come with Dangerous Waters V2). Off: none of it is there.");
            // AcceptableValueRange keeps the latitude between 26 and 46 and the longitude between
            // -12 and 26.
            _dkLat = Config.Bind("Dalkey Island", "Latitude", DkHomeLat, new ConfigDescription("Where Tamarack's middle lies, as the chart reads it (degrees north); the rest of the Dalkey Islands lies round it.", new AcceptableValueRange<float>(26f, 46f)));
            _dkLong = Config.Bind("Dalkey Island", "Longitude", 5f, new ConfigDescription("Where Tamarack's middle lies, as the chart reads it (degrees east; west is minus); the rest of the Dalkey Islands lies round it.", new AcceptableValueRange<float>(-12f, 26f)));
            // A place never changed from the old default moves to the new one.
            if (Mathf.Abs(_dkLat.Value - DkOldLat) < 0.005f && Mathf.Abs(_dkLong.Value - 3f) < 0.005f)
            {
                // The stored values are rewritten, so the migration runs only once.
                _dkLat.Value = DkHomeLat;
                _dkLong.Value = 5f;
                Logger.LogInfo("Tamarack: the Dalkey Islands moved from 41.40 N, 3.00 E to " + DkHomeLat.ToString("F2") + " N, " + 5f.ToString("F2") + " E (Test Log r900) - F1 'Dalkey Island > Latitude / Longitude' set to the new place.");
            }
            _dkBearing = Config.Bind("Dalkey Island", "Tower door faces (compass degrees)", 215f, new ConfigDescription("Which way the door of the tower on Tamarack looks (215: south-west, down the path to the pier). Things kept in the tower turn with it. (The tower is Dangerous Waters V2's; the knoll's ground is made for it here.)", new AcceptableValueRange<float>(0f, 360f)));
            _dkDock = Config.Bind("Dalkey Island", "Pier at Boat Harbour", true, "The timber pier at Boat Harbour, run out into deep water, with steps up the bank at its head, the game's moorings on its outer part and a lantern on its end. Off: no pier.");
            _dkPierLen = Config.Bind("Dalkey Island", "Pier length (m)", 77f, new ConfigDescription("How long the timber pier is, from the shore. 41: the real one; 77: on past the flats (Ned's drawing and 4 m more); up to 160.", new AcceptableValueRange<float>(41f, 160f)));
            // A stored length of 73 is rewritten to 77.
            if (Mathf.Abs(_dkPierLen.Value - 73f) < 0.01f) _dkPierLen.Value = 77f;
            BindDkWood();
            BindDkWinter();
            BindDkRegion();
            BindDkLights();
            BindDkReefTide("Dalkey Island");
            BindDkCalm("Dalkey Island");
            BindDkSurf("Dalkey Island");
            BindDkSteps("Dalkey Island");
            BindCamp();
            try
            {
                // Reads the places from a "dalkey" folder beside the plug-in's DLL. A failure is
                // logged as a warning and start-up goes on.
                DkReadPlaces(Path.Combine(Path.GetDirectoryName(Info.Location), "dalkey"));
                Logger.LogInfo("Tamarack: the Tamarack chain's places - " + _dkPlacesSaid + "; " + DkReadCalm(Path.Combine(Path.GetDirectoryName(Info.Location), "dalkey")) + ".");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Tamarack: the Tamarack chain's places could not be read - " + ex.Message);
            }
            // Only the listed settings trigger a rebuild; other settings here do not.
            Config.SettingChanged += (s, e) =>
            {
                if (e.ChangedSetting == _dkOn || e.ChangedSetting == _dkLat || e.ChangedSetting == _dkLong || e.ChangedSetting == _dkBearing
                    || e.ChangedSetting == _dkDock || e.ChangedSetting == _dkPierLen || e.ChangedSetting == _dkReefTide || e.ChangedSetting == _dkReefDeeper
                    || e.ChangedSetting == _campOn || e.ChangedSetting == _ctSale || e.ChangedSetting == _ctPrice)
                {
                    // Marks the island dirty, clears the failure flag, zeroes the retry timer, and
                    // raises the rebuild event.
                    _dkDirty = true;
                    _dkFailed = false;
                    _dkTry = 0f;
                    TamarackApi.RaiseRebuildRequested("a setting changed");
                }
            };
        }

        // The load hold: loose things are kept still until the island stands with its ground in place (at most 15 s).
        void DkLoadHoldTick()
        {
            if (!_dkLoadHold)
            {
                // With the hold off, the timer is released only if this code had set it.
                if (_dkHoldTimerSet) DkLoadHoldLetGo();
                return;
            }
            // The deadline does not start until the game is playing.
            if (!GameState.playing) return;
            if (_dkLoadHoldUntil < 0f) _dkLoadHoldUntil = Time.time + 15f;
            // Ready means the island exists, _dkRest is null, more than two frames have passed
            // since _dkGroundFrame, and no nearby build is pending.
            bool ready = _dk != null && _dkRest == null && Time.frameCount > _dkGroundFrame + 2 && !DkNearDetailPending();
            // An island not yet standing, but within 100 m past fullyEmergedDistance, is still
            // rising near the player and is not ready.
            if (ready && !DkStands && _dkHorizon != null && _dkHorizon.currentDistance < _dkHorizon.fullyEmergedDistance + 100f)
                ready = false;
            // Readiness must hold for a full second: the first ready frame stamps the time, and
            // any not-ready frame resets it.
            if (!ready)
                _dkHoldStoodAt = -1f;
            else if (_dkHoldStoodAt < 0f)
            {
                _dkHoldStoodAt = Time.time;
                ready = false;
            }
            else if (Time.time < _dkHoldStoodAt + 1f)
                ready = false;
            // The hold ends on readiness, after 15 s, when the island is off or missing, or when
            // its build failed.
            if (ready || Time.time > _dkLoadHoldUntil || _dkOn == null || !_dkOn.Value || _dkFailed)
            {
                _dkLoadHold = false;
                _dkLoadHoldUntil = -1f;
                _dkHoldStoodAt = -1f;
                DkLoadHoldLetGo();
                return;
            }
            // Max keeps a longer timer that the game set; this code renews it to 0.5 s on every
            // held tick.
            Debugger.kinematicItemsTimer = Mathf.Max(Debugger.kinematicItemsTimer, 0.5f);
            _dkHoldTimerSet = true;
        }

        void DkLoadHoldLetGo()
        {
            // Only a timer this code raised is reset.
            if (!_dkHoldTimerSet) return;
            _dkHoldTimerSet = false;
            if (Debugger.kinematicItemsTimer > 0f)
            {
                Debugger.kinematicItemsTimer = 0f;
                Logger.LogInfo("Tamarack: the load hold let go - loose things fall again as the game has them (r829).");
            }
        }

        // Whether ground is still to come under things near you: the pieces built as you come
        // near (pier, camp, docks), the lighthouse's and the wood's builds, and add-ons still
        // building on the island.
        bool DkNearDetailPending()
        {
            // The pier or camp is pending only while the player is near the island's horizon.
            if ((_dkPierWant || _campWant) && DkNear(_dkHorizon)) return true;
            if (_t3DockWant && DkNear(_dkPlaceT3)) return true;
            if (_lhDockWant && DkNear(_dkPlaceLh)) return true;
            if (_lhRebuild && _lhOn != null && _lhOn.Value) return true;
            if (_dkWoodRebuild && _dkWoodOn != null && _dkWoodOn.Value && DkWoodNear()) return true;
            // Otherwise the answer comes from whether other add-ons are still building.
            return OthersStillBuilding();
        }
    }
}
