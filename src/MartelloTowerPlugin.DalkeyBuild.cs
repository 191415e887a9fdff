/*
 * Builds, runs and removes a modded island, placed by latitude and longitude from settings,
 * together with its timber pier and the textures and meshes for a concrete pier. DalkeyTick runs
 * each frame. It builds the island when allowed, runs the deferred second half of the build a
 * frame after the ground exists, then ticks each island subsystem inside its own try block.
 * BuildDalkey creates the root and the distance-tracking horizons, reads the height grid, lowers
 * the reef and lays the ground. It leaves joining, the pier and the camp to the deferred _dkRest
 * action. DalkeyTakeDown undoes all of this, including the horizons it handed to the game's
 * IslandDistanceTracker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Random = System.Random;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The sea marks' horizons, one per entry of _dkMarkAt. They are removed from the game's
        /// tracker and cleared at takedown.
        /// </summary>
        readonly List<IslandHorizon> _dkMarks = new List<IslandHorizon>();
        const float FortDeckRepeat = 8f;   // the stone deck's tile along the pier
        /// <summary>
        /// Counts failures of the tent chest rescue tick, so only the first three are logged.
        /// </summary>
        int _tcrNotes;
        /// <summary>
        /// Horizons for the Maiden Rock and last-island places, kept apart from the island's own
        /// horizon so takedown can pull them from the tracker too.
        /// </summary>
        readonly List<IslandHorizon> _dkPlaces = new List<IslandHorizon>();
        /// <summary>
        /// Passed by ref to IslandLoad.Due along with _dkTry, which throttles how often a build is
        /// attempted.
        /// </summary>
        int _dkTrySeen;
        /// <summary>
        /// Caps the loose-things guard warnings at three.
        /// </summary>
        int _dkLooseNotes;
        /// <summary>
        /// Set after the first surf failure is logged, so a surf tick that fails every frame logs
        /// once, with its stack trace.
        /// </summary>
        bool _dkSurfFailedSaid;
        // the pier
        Vector2 _dkPierA;
        /// <summary>
        /// Copied from PierB0, as _dkPierA is from PierA0, when the deferred build runs. PierA and
        /// PierB read these pair fields.
        /// </summary>
        Vector2 _dkPierB;
        /// <summary>
        /// The pier's compass heading in degrees, taken from the real line and used for leg 2 when
        /// the pier runs past it.
        /// </summary>
        float _dkPierHead;
        bool _dkPierSteps = true;   // the pier comes "with steps up the bank at its head" (the text of the 'Pier at Boat Harbour' setting, BindDalkey)

        /// <summary>
        /// Called each frame. The order matters: the deferred build half runs first, and while it
        /// is pending every other step is skipped. Each island subsystem has its own try block, so
        /// one that throws cannot stop the others or the build logic below.
        /// </summary>
        void DalkeyTick()
        {
            try { DkLoadHoldTick(); }
            catch (Exception)
            {
                // If the load hold throws, the hold flag is cleared and the hold is released, so a
                // broken hold cannot keep the game waiting.
                _dkLoadHold = false;
                try { DkLoadHoldLetGo(); }
                catch (Exception) { }
            }
            /* the rest of the build, a frame after the ground went in */
            if (_dk != null && _dkRest != null && Time.frameCount > _dkGroundFrame && AlveLia.IslandLoad.BuildTurn())
            {
                // The action is taken and the field cleared before it is called, so a throw inside
                // it cannot make it run again next frame.
                Action rest = _dkRest;
                _dkRest = null;
                try { rest(); }
                catch (Exception e)
                {
                    // A failed rest marks the island failed, which stops the rebuild check below
                    // from trying again while _dkFailed stays set.
                    _dkFailed = true;
                    DalkeyTakeDown("it failed");
                    Logger.LogError("Tamarack: Dalkey Island could not be built - " + e.Message + "\n" + e.StackTrace);
                    return;
                }
            }
            // The rest is still waiting, either for the next frame or for a build turn. The
            // subsystems must not run on a half-built island.
            if (_dk != null && _dkRest != null) return;
            if (_dk != null)
            {
                try { DalkeyLampByTime(false); }
                catch (Exception) { }
            }
            if (_dk != null)
            {
                try { CampTick(); }
                catch (Exception) { }
            }
            if (_dk != null)
            {
                // The larch wood is rebuilt only when near and on a build turn. It is first taken
                // down, so a rebuild never leaves two woods.
                if (_dkWoodRebuild && DkWoodNear() && AlveLia.IslandLoad.BuildTurn())
                {
                    _dkWoodRebuild = false;
                    DkWoodTakeDown();
                    _dkWoodBuiltFrame = Time.frameCount;
                    if (_dkWoodOn.Value)
                    {
                        // DkWoodSteps runs as a coroutine spread over frames. Only a throw while
                        // it starts is caught here.
                        try { StartCoroutine(DkWoodSteps(_dk.transform, Path.Combine(Path.GetDirectoryName(Info.Location), "dalkey"))); }
                        catch (Exception e)
                        {
                            DkWoodTakeDown();
                            Logger.LogWarning("Tamarack: Dalkey's larch wood could not be built - " + e.Message + "\n" + e.StackTrace);
                        }
                    }
                }
                try { DkWinterTick(); }
                catch (Exception e) { Logger.LogWarning("Tamarack: Dalkey's winter - " + e.Message); }
                try { DkWoodTick(); }
                catch (Exception e)
                {
                    Logger.LogWarning("Tamarack: Dalkey's larches - " + e.Message);
                    // Dropping _dkWoodGo after a failure lets the wood tick start fresh.
                    _dkWoodGo = null;
                }
                try { DkLightsTick(); }
                catch (Exception e)
                {
                    Logger.LogWarning("Tamarack: the Tamarack lighthouses - " + e.Message);
                    // Clearing the lit list after a failure drops the lighthouse lights it was
                    // tracking.
                    _lhLit.Clear();
                }
                try { DkGroundGuard(); }
                catch (Exception) { }
                try { DkLooseGuard(); }
                catch (Exception e)
                {
                    if (_dkLooseNotes++ < 3) Logger.LogWarning("Tamarack: the ground guard for loose things - " + e.Message);
                }
                try { TentChestRescueTick(); }
                catch (Exception e)
                {
                    if (_tcrNotes++ < 3) Logger.LogWarning("Tamarack: the tent chest's rescue - " + e.Message);
                }
                try { DkSurfTick(); }
                catch (Exception e)
                {
                    if (!_dkSurfFailedSaid)
                    {
                        _dkSurfFailedSaid = true;
                        Logger.LogWarning("Tamarack: the reef's white water - " + e.Message + "\n" + e.StackTrace);
                    }
                }
                try { FarSight.Tick(); }
                catch (Exception) { }
                try { DkPlacesTick(); }
                catch (Exception e)
                {
                    if (_notes++ < 3) Logger.LogWarning("Tamarack: the Tamarack chain's places - " + e.Message + "\n" + e.StackTrace);
                }
            }
            // Everything past this point is the build and rebuild check, run only when Due lets it
            // through (it is given 2f).
            if (_dkOn == null || !AlveLia.IslandLoad.Due(ref _dkTry, ref _dkTrySeen, _dkHorizon, 2f)) return;
            if (_dkDirty)
            {
                _dkDirty = false;
                // A changed setting takes down a standing island. The checks below then build it
                // again on this same pass if everything allows.
                if (_dk != null) DalkeyTakeDown("a setting changed");
            }
            // A build needs the setting on, no earlier failure, no island already standing and the
            // game in play.
            if (!_dkOn.Value || _dkFailed || _dk != null || !GameState.playing) return;
            Transform world = Refs.shiftingWorld;
            if (world == null || IslandDistanceTracker.instance == null || FloatingOriginManager.instance == null) return;
            if (!AlveLia.IslandLoad.BuildTurn())
            {
                // No build turn now, so _dkTry is cleared before returning. Due reads and writes
                // it by ref.
                _dkTry = 0f;
                return;
            }
            try { BuildDalkey(world); }
            catch (Exception e)
            {
                _dkFailed = true;
                DalkeyTakeDown("it failed");
                Logger.LogError("Tamarack: Dalkey Island could not be built - " + e.Message + "\n" + e.StackTrace);
            }
        }
        /// <summary>
        /// Removes the island and everything hung on it, and resets every "want" flag so the
        /// near-build ticks do not bring pieces back. Add-ons hear RaiseTakingDown before anything
        /// goes and RaiseTakenDown after all is gone, each with the reason.
        /// </summary>
        void DalkeyTakeDown(string why)
        {
            // A pending deferred build is dropped first, so it cannot run against a root about to
            // be destroyed.
            _dkRest = null;
            TamarackApi.RaiseTakingDown(why);
            try
            {
                // The keeper's lighthouse is put away under its configured number. A failure there
                // must not stop the rest of the takedown.
                if (_lhNumberCfg != null) PutAway(_lhLi, _lhNumberCfg.Value, "the keeper's lighthouse", "the island is taken down: " + why);
            }
            catch (Exception) { }
            try
            {
                // The main horizon, the sea marks and the places are gathered into one set of
                // horizons for the tracker to lose, before the lists are cleared below.
                IslandHorizon dh = _dkHorizon;
                List<IslandHorizon> marks = new List<IslandHorizon>(_dkMarks);
                marks.AddRange(_dkPlaces);
                IslandsOutSafely(ih => ih == dh || marks.Contains(ih));
            }
            catch (Exception) { }
            _dkMarks.Clear();
            _dkPlaces.Clear();
            _dkPlaceT3 = null;
            _dkPlaceLh = null;
            _dkPierWant = false;
            _campWant = false;
            _t3DockWant = false;
            _lhDockWant = false;
            DkWoodTakeDown();
            DkWinterForget();
            DkLightsTakeDown();
            DkSurfForget();
            CampTakeDown();
            if (_dk != null) Destroy(_dk);
            _dk = null;
            _dkHorizon = null;
            // The lamp arrays become empty rather than null, so code looping over them after
            // takedown finds nothing to do.
            _dkLampLights = new Light[0];
            _dkLampBase = new float[0];
            _dkLampFlames = new ParticleSystem[0];
            T3DockTakeDown();
            _apiLandmarks.Clear();
            // Cleared so a later build's landmarks are joined afresh by the deferred rest.
            _dkLandJoined = false;
            TamarackApi.RaiseTakenDown(why);
            Logger.LogInfo("Tamarack: Dalkey Island taken away (" + why + ").");
        }

        /* ---- building the island: its root, horizons and ground now, the rest a frame later ---- */
        void BuildDalkey(Transform world)
        {
            // The stopwatch and the step list time the build. DkStep adds entries, and they are
            // joined into the final log line.
            _dkSw = System.Diagnostics.Stopwatch.StartNew();
            _dkSteps.Clear();
            _dkStepAt = 0;
            string dir = Path.Combine(Path.GetDirectoryName(Info.Location), "dalkey");
            // Read again, so a changed dalkey_info.txt counts at a rebuild.
            DkReadPlaces(dir);
            // Example: lat 36.5 and lon 2 give the real position (2*9000, 0, 0.5*9000) = (18000,
            // 0, 4500), which is then converted to the shifting world's frame.
            float lat = _dkLat.Value, lon = _dkLong.Value;
            // The root's local +x is east and +z north, so it is never turned. Its height is the
            // sea's, which the horizon then lowers as you sail away.
            Vector3 at = FloatingOriginManager.instance.RealPosToShiftingPos(new Vector3(lon * 9000f, 0f, (lat - 36f) * 9000f));
            // Only the horizontal position is taken from the conversion. The root sits at the
            // world's y of 0.
            at.y = 0f;
            _dk = new GameObject("Dalkey Island (Martello Tower)");
            _dk.transform.SetParent(world, false);
            _dk.transform.position = at;
            _dk.transform.rotation = Quaternion.identity;
            Transform root = _dk.transform;

            // The distances are those of the game's first island with a horizon, so Tamarack
            // sinks, shows and hides as the game's own islands do.
            IslandHorizon like = null;
            // Takes the first island in Refs.islands that has an IslandHorizon. If none has one,
            // the new horizons keep their own default distances.
            if (Refs.islands != null) foreach (Transform i in Refs.islands)
                {
                    like = i != null ? i.GetComponent<IslandHorizon>() : null;
                    if (like != null) break;
                }
            Action<IslandHorizon> track = hz =>
            {
                // An index of -1 sets this horizon apart from the game's own indexed islands.
                hz.islandIndex = -1;   // no island of the game's
                if (like != null)
                {
                    hz.islandLoadDistance = like.islandLoadDistance;
                    hz.fullyEmergedDistance = like.fullyEmergedDistance;
                    hz.fullySunkDistance = like.fullySunkDistance;
                }
                // The tracker gets a new list, as IslandsOutSafely gives it one.
                IslandDistanceTracker idt = IslandDistanceTracker.instance;
                // The tracker's list is replaced with a copy plus the new horizon rather than
                // added to in place. IslandsOutSafely does the same when removing.
                idt.islands = new List<IslandHorizon>(idt.islands) { hz };
            };
            _dkHorizon = _dk.AddComponent<IslandHorizon>();
            track(_dkHorizon);
            // A place's horizon only measures how near you are to it. It stands on the island's
            // own ground, which sinks with the island's horizon, so it must never sink again on
            // its own.
            Func<string, Vector2, IslandHorizon> place = (name, p) =>
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(root, false);
                go.transform.localPosition = new Vector3(p.x, 0f, p.y);
                IslandHorizon hz = go.AddComponent<IslandHorizon>();
                track(hz);
                // Both distances are the largest float, so the tracker treats the place as emerged
                // and never sunk, whatever its distance.
                hz.fullyEmergedDistance = float.MaxValue;
                hz.fullySunkDistance = float.MaxValue;
                return hz;
            };
            // NaN in _t3At.x means no Maiden Rock place is set, so no horizon is made for it.
            // Lh1At works the same way below.
            if (!float.IsNaN(_t3At.x)) _dkPlaces.Add(_dkPlaceT3 = place("Maiden Rock (its horizon)", new Vector2(_t3At.x, _t3At.z)));
            if (!float.IsNaN(Lh1At.x)) _dkPlaces.Add(_dkPlaceLh = place("the last island (its horizon)", Lh1At));
            for (int m = 0; m < _dkMarkAt.Count; m++) _dkMarks.Add(place("sea mark " + (m + 1) + " (its horizon)", _dkMarkAt[m]));
            // A snapshot of the root's children before the ground is built. The deferred rest uses
            // it to tell which children the build added.
            HashSet<Transform> kids0 = DkKids(root);

            // dalkey_heights.bin: "DKHT", int32 nx, int32 nz, float32 G, X0, Z0, then nx*nz float32
            // heights (m, the root's y; row r G*r south of Z0, column c G*c east of X0), then
            // nx*nz bytes, not 0 where the cell was surveyed.
            byte[] hb = File.ReadAllBytes(DkFile(dir, "dalkey_heights.bin"));
            // At least the 24-byte header and the four-letter tag are required before any field is
            // read.
            if (hb.Length < 24 || hb[0] != 'D' || hb[1] != 'K' || hb[2] != 'H' || hb[3] != 'T')
                throw new Exception("dalkey_heights.bin holds no heights");
            // The header's fields sit at byte offsets 4, 8, 12, 16 and 20, in BitConverter's
            // native byte order.
            int nx = BitConverter.ToInt32(hb, 4), nz = BitConverter.ToInt32(hb, 8);
            float G = BitConverter.ToSingle(hb, 12), X0 = BitConverter.ToSingle(hb, 16), Z0 = BitConverter.ToSingle(hb, 20);
            // Each cell takes 5 bytes: a 4-byte height plus a 1-byte surveyed flag. The 5L keeps
            // the size product from overflowing int. !(G > 0f) also rejects a NaN spacing.
            if (nx < 2 || nz < 2 || !(G > 0f) || hb.Length < 24 + 5L * nx * nz)
                throw new Exception("dalkey_heights.bin is cut short");
            float[] h = new float[nx * nz];
            bool[] ok = new bool[nx * nz];
            // The flag block starts after all heights. Example: nx = nz = 2 gives heights at bytes
            // 24 to 39, flags at 40 to 43, and 44 bytes needed in all.
            int okAt = 24 + 4 * nx * nz;
            for (int i = 0; i < h.Length; i++)
            {
                h[i] = BitConverter.ToSingle(hb, 24 + 4 * i);
                ok[i] = hb[okAt + i] != 0;
            }
            DkStep("the heights read");

            // The reef is lowered before any ground is made of the heights.
            string reefSaid;
            // DkReefLowWater gives the reef's low-water depth and its description. The configured
            // extra depth is added on top.
            float low = DkReefLowWater(out reefSaid);
            float drop = low + (_dkReefDeeper != null ? _dkReefDeeper.Value : 0f);
            // The reef is lowered only when the total drop is positive. If lowering fails, the
            // note in the log says so and the build goes on with the heights as read.
            if (drop > 0f)
            {
                try { reefSaid += ", " + (drop - low).ToString("F2") + " m deeper again: " + DkLowerReef(dir, h, ok, nx, nz, G, drop); }
                catch (Exception e) { reefSaid += " - NOT lowered (" + e.Message + ")"; }
            }

            // One height sample a grid cell: the square is 1024 cells wide, its north-west corner
            // on the grid's, and the south square lies in line under it.
            float S = 1024f * G;
            float[] t2 = DkTowerAt();
            string ground = BuildDalkeyTerrain(root, dir, h, ok, nx, nz, G, X0, Z0,
                X0, Z0 - S, S, t2[0], t2[1], X0, Z0 - 2f * S, S, _dkPieces);
            // A null result aborts the build. DalkeyTick catches the throw, marks the island
            // failed and takes it down.
            if (ground == null) throw new Exception("no ground - the game's ground paints are not in memory");
            // Recorded so DalkeyTick waits until a later frame before running _dkRest.
            _dkGroundFrame = Time.frameCount;

            // A frame later, once the ground stands: what shows with the island, what is built as
            // you come near, and the word to add-ons.
            _dkRest = () =>
            {
                // The ground and the sea marks are seen from afar; the rest the build laid shows
                // within the load distance. The drifts and the clover are left to the winter,
                // which shows and hides them.
                HashSet<Transform> done = new HashSet<Transform>(kids0);
                if (_dkSnowPatchGo != null) done.Add(_dkSnowPatchGo.transform);
                if (_dkCloverGo != null) done.Add(_dkCloverGo.transform);
                // Counts the pieces joined as seen from afar: new terrains and the sea marks
                // object. All other new children are joined as near pieces by DkJoinNew.
                int far = 0;
                // The children are copied into a list first, so joining cannot change the
                // collection being walked.
                foreach (Transform c in new List<Transform>(DkKids(root)))
                {
                    if (done.Contains(c) || (c.GetComponent<Terrain>() == null && c.name != "sea marks and moorings (Martello Tower)")) continue;
                    done.Add(c);
                    if (AlveLia.IslandLoad.Join(c.gameObject, true)) far++;
                }
                int near = DkJoinNew(root, done, false);
                // Landmarks that add-ons registered during the build are joined as far pieces,
                // then the list is emptied for the next build.
                foreach (GameObject go in _apiLandmarks) AlveLia.IslandLoad.Join(go, true);
                _apiLandmarks.Clear();
                _dkLandJoined = true;

                _dkPierA = PierA0;
                _dkPierB = PierB0;
                // A pier set longer than the real line runs on straight past its end.
                Vector2 line = PierB0 - PierA0;
                // Atan2(x, y) with x east and z north gives a bearing clockwise from north.
                // Example: a line of (1, 1) gives 45, north-east.
                _dkPierHead = Mathf.Atan2(line.x, line.y) * Mathf.Rad2Deg;
                // The pier, the camp and the docks are only flagged as wanted here. Other ticks
                // build them as the player comes near.
                _dkPierWant = _dkDock.Value;
                // The camp is laid out round Tower 2's knoll.
                _campAtX = t2[0];
                _campAtZ = t2[1];
                _campAtFloor = t2[2];
                _campWant = true;
                // A NaN dock position means Maiden Rock has no dock, so none is wanted.
                _t3DockWant = !float.IsNaN(_t3Dock.x);
                _dkWoodRebuild = true;
                _lhRebuild = true;
                DkStep("shown with the island");
                // Add-ons are told the island is built only after every flag above is set. Their
                // reply goes into the build log line.
                string told = TamarackApi.RaiseIslandBuilt(root);
                Logger.LogInfo("Tamarack: Dalkey Island built at " + lat.ToString("F2") + " N, " + lon.ToString("F2") + " E - " + ground
                    + "; " + reefSaid + "; " + far + " piece(s) seen from afar, " + near + " shown within " + _dkHorizon.islandLoadDistance.ToString("F0")
                    + " m; the pier, the camp and the docks built as you come near; add-ons told (" + told + ") (" + string.Join(", ", _dkSteps.ToArray()) + ").");
            };
        }

        // Takes the matching horizons out of the game's distance tracking. The tracker gets a new
        // list instead of having its own changed, so a loop the game is running over the old one
        // at this moment goes on unbroken.
        static void IslandsOutSafely(Predicate<IslandHorizon> match)
        {
            // Does nothing if there is no tracker or no list. Null entries in the list are kept,
            // and match is never called on them.
            IslandDistanceTracker idt = IslandDistanceTracker.instance;
            if (idt == null || idt.islands == null) return;
            idt.islands = idt.islands.FindAll(hz => hz == null || !match(hz));
        }
        Vector2 PierA { get { return _dkPierA; } }
        Vector2 PierB { get { return _dkPierB; } }

        /* ---- the Dalkey Island pier ----------------------------- */
        string BuildDalkeyPier(Transform root)
        {
            // The pier's shader is chosen once and cached in _sh. The first game island that
            // yields a shader wins, and Standard is the fallback when none does or the search
            // throws.
            if (_sh == null)
            {
                try
                {                /* a game shader first */
                    if (Refs.islands != null) foreach (Transform i in Refs.islands)
                    {
                        if (i == null) continue;
                        _sh = GameShaderOf(i);
                        if (_sh != null) break;
                    }
                }
                catch (Exception) { }
                if (_sh == null) _sh = Shader.Find("Standard");
            }
            /* the configured length is the minimum; past the real line the pier goes on in a second leg */
            var tPier = root.GetComponentInChildren<Terrain>(true);
            // The real line's length. The pier is never shorter than it: a shorter configured
            // length still gives the full line.
            float dkLen = (PierB - PierA).magnitude;
            float dkLenW = Mathf.Max(_dkPierLen.Value, dkLen);
            float dkExt = dkLenW - dkLen;
            // Given a leg's frame, returns the seabed's height under a point, measured in that
            // frame. It samples the island's terrain, or failing that casts a ray 200 m down to
            // the first collider named "dalkey ground…". With neither, the depth is -20 m.
            Func<Transform, Func<float, float, float>> dkBd = fr => (x, z) =>       /* the seabed's height under a point of the leg, in the leg's own frame */
            {
                Vector3 wp = fr.TransformPoint(new Vector3(x, 0f, z));
                float gy = -20f;
                if (tPier != null) gy = tPier.SampleHeight(wp) + tPier.transform.position.y;
                else foreach (RaycastHit rh in Physics.RaycastAll(new Vector3(wp.x, wp.y + 100f, wp.z), Vector3.down, 200f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (rh.collider != null && rh.collider.name.StartsWith("dalkey ground")) { gy = rh.point.y; break; }
                }
                return fr.InverseTransformPoint(new Vector3(wp.x, gy, wp.z)).y;
            };
            // Makes a child frame of the root at `from`, turned so its local +z runs along `dir`
            // by the same Atan2 bearing used for the pier's heading.
            Func<string, Vector2, Vector2, Transform> dkAt = (name, from, dir) =>     /* a frame at `from`, turned the way `dir` points */
            {
                Transform t = new GameObject(name).transform;
                t.SetParent(root, false);
                t.localPosition = new Vector3(from.x, 0f, from.y);
                t.localRotation = Quaternion.Euler(0f, Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg, 0f);
                return t;
            };
            Transform legA = dkAt("pier leg 1", PierA, (PierB - PierA).normalized);
            // Leg 1 runs the full real line from PierA, starting 3 m behind it.
            string dkNote1 = TowerWalk.WoodPierLeg(legA, _sh, "timber pier (Martello Tower)", -3f, dkLen, PierHalf, 1.90f, dkBd(legA));
            /* the length: one leg along the real line, then a second leg turned to the configured heading */
            string dkNoteLeg2 = "";
            Transform legLast = legA;
            float dkLen2 = dkLen;
            float dkZ0 = -3.0f;
            // Leg 2 is built only when the extra length is at least half a metre. It starts at
            // PierB, at the configured heading, 0.8 m back so it overlaps leg 1's end.
            if (dkExt >= 0.5f)
            {
                float dkA = _dkPierHead * Mathf.Deg2Rad;
                Vector2 dkDir2 = new Vector2(Mathf.Sin(dkA), Mathf.Cos(dkA));
                legLast = dkAt("pier leg 2", PierB, dkDir2);
                dkZ0 = -0.8f;
                dkLen2 = dkExt;
                dkNoteLeg2 = TowerWalk.WoodPierLeg(legLast, _sh, "timber pier (Martello Tower)", dkZ0, dkExt, PierHalf, 1.91f, dkBd(legLast));
            }
            /* the mooring posts near the end, every 11 m down both faces */
            List<Vector3> dkBmPos = new List<Vector3>();
            List<float> dkBmRot = new List<float>();
            // Moves a distance along the leg into the middle of a repeat of length CampLarchBarkV,
            // counted from dkZ0 + LhBeamClear, so posts line up with the deck's repeat.
            Func<float, float> dkRepSnap = s => dkZ0 + LhBeamClear + CampLarchBarkV * (Mathf.Floor((s - dkZ0 - LhBeamClear) / CampLarchBarkV) + 0.5f);
            // Posts go in pairs, one on each face, from the larger of 2 m and len - 24 m up to len
            // - 4 m, every 11 m. Example: len 40 gives s = 16 and 27, four posts in all.
            for (float dkS = Mathf.Max(2f, dkLen2 - 24f); dkS <= dkLen2 - 4f; dkS += 11f) foreach (float dkSd in new[] { 1f, -1f })
                {
                    dkBmPos.Add(new Vector3(dkSd * 1.25f, 1.9f, dkRepSnap(dkS)));
                    dkBmRot.Add(90f);
                }
            string dkPullies = TowerWalk.PlaceGameMoorings(legLast, root, _sh, 1.9f, dkBmPos, dkBmRot);
            string dkLampNote;
            // A failing lantern or failing steps become a warning in the returned text, and the
            // rest of the pier still stands.
            try { dkLampNote = PierLamp(legLast, dkLen2, 1.9f); }
            catch (Exception e) { dkLampNote = "WARNING: no lantern on the pier - " + e.Message; }
            string dkStepsNote = "";
            if (_dkPierSteps) try
                {                /* steps down from the pier's head to the foreshore */
                    // The steps' frame faces from PierB back toward PierA, so they run landward
                    // from the pier's shore end.
                    Transform dkSt = dkAt("pier head steps", PierA, (PierA - PierB).normalized);
                    dkStepsNote = "; " + TowerWalk.DalkeyBankSteps(dkSt, _sh, 1.9f, 1.0f, dkBd(dkSt));
                }
                catch (Exception e) { dkStepsNote = "; WARNING: no steps at the pier's head - " + e.Message; }
            // The far end of the last leg, in the root's frame, used only for the report.
            Vector3 dkEnd2 = legLast.localPosition + legLast.localRotation * new Vector3(0f, 0f, dkLen2);
            return "the pier: timber, " + dkLenW.ToString("F0") + " m (the real one's line " + dkLen.ToString("F0") + " m from the shore at (" + PierA.x
                + ", " + PierA.y + "), then " + dkExt.ToString("F0") + " m on to its end at (" + dkEnd2.x.ToString("F0") + ", " + dkEnd2.z.ToString("F0") + ")), " + FortSideDrop.ToString("F1") + " m wide, its deck "
                + 1.9f.ToString("F1") + " m over the sea; leg 1 " + dkNote1
                + (dkNoteLeg2.Length > 0 ? "; leg 2 " + dkNoteLeg2 : "") + "; " + dkPullies + "; " + dkLampNote + dkStepsNote;
        }
        /// <summary>
        /// Builds one straight stretch of pier as a single mesh in its own frame: +z along `dir`
        /// from s0 to s1, and x across it within ±PierHalf. Submesh 0 is the deck and takes `mt`;
        /// the sides and optional end take `ms`. The same mesh is used for the collider, so the
        /// drawn pier and the walked pier match.
        /// </summary>
        Transform PierLeg(Transform root, string name, Vector2 from, Vector2 dir, float s0, float s1, bool endFace, float lift,
            Material mt, Material ms, bool fort)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(root, false);
            t.localPosition = new Vector3(from.x, 0.0f, from.y);
            t.localRotation = Quaternion.Euler(0f, Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg, 0f);
            /* section: a flat deck and vertical sides down to the sea bed; one mesh, one collider */
            float topY = PierTop + lift;
            float cColW = PierHalf + (topY - PierFoot) * 0f;
            List<Vector3> P = new List<Vector3>();
            List<Vector2> U = new List<Vector2>();
            List<int> T = new List<int>();
            List<Vector3> F = new List<Vector3>();
            List<Vector2> UF = new List<Vector2>();
            List<int> TF = new List<int>();
            Action<List<Vector3>, List<Vector2>, List<int>, Vector3, Vector3, Vector3, Vector3, Vector2, Vector2, Vector2, Vector2>
                quad = (V, U2, Tr, p0, p1, p2, p3, u0, u1, u2, u3) => { int b = V.Count;
                    V.Add(p0); V.Add(p1); V.Add(p2); V.Add(p3);
                    U2.Add(u0); U2.Add(u1); U2.Add(u2); U2.Add(u3);
                    Tr.Add(b + 0); Tr.Add(b + 1); Tr.Add(b + 2); Tr.Add(b + 0); Tr.Add(b + 2); Tr.Add(b + 3); };
            quad(P, U, T, new Vector3(-PierHalf, topY, s0), new Vector3(-PierHalf, topY, s1), new Vector3(PierHalf, topY, s1), new Vector3(PierHalf, topY, s0), new Vector2(0f, s0 / 4f), new Vector2(0f, s1 / 4f), new Vector2(CreekBank, s1 / 4f), new Vector2(CreekBank, s0 / 4f));
            quad(F, UF, TF, new Vector3(PierHalf, topY, s0), new Vector3(PierHalf, topY, s1), new Vector3(cColW, PierFoot, s1), new Vector3(cColW, PierFoot, s0), new Vector2(s0 / 4f, 1f), new Vector2(s1 / 4f, 1f), new Vector2(s1 / 4f, 0f), new Vector2(s0 / 4f, 0f));
            quad(F, UF, TF, new Vector3(-PierHalf, topY, s1), new Vector3(-PierHalf, topY, s0), new Vector3(-cColW, PierFoot, s0), new Vector3(-cColW, PierFoot, s1), new Vector2(-s1 / 4f, 1f), new Vector2(-s0 / 4f, 1f), new Vector2(-s0 / 4f, 0f), new Vector2(-s1 / 4f, 0f));
            if (fort) for (int u = 0; u < U.Count; u++)
            {
                // In fort mode the deck's UVs are rebuilt from position: u repeats every
                // FortDeckRepeat metres along the pier, and v spans the width against
                // FortSideDrop.
                Vector3 ux = P[u];            /* the deck tiled along its length and across its width */
                U[u] = new Vector2(ux.z / FortDeckRepeat, (ux.x + PierHalf) / FortSideDrop);
            }
            /* the sides: the top edge at zero, the foot at the full drop */
            if (fort) for (int u = 0; u < UF.Count; u++) { Vector3 ux = F[u]; UF[u] = new Vector2(ux.y >= topY - 0.01f ? 0f : (topY - PierFoot) / FortSideDrop, (ux.z + (ux.x < 0f ? 0.37f : 0f)) / 8f); }
            // The end face closes the pier's seaward end so the hollow inside cannot be seen from
            // the sea.
            if (endFace)                            /* the seaward end face */
            {
                float endW = s1 + (topY - PierFoot) * 0f;
                quad(F, UF, TF, new Vector3(PierHalf, topY, s1), new Vector3(-PierHalf, topY, s1), new Vector3(-cColW, PierFoot, endW), new Vector3(cColW, PierFoot, endW), new Vector2(0.4f, 1f), new Vector2(-0.4f, 1f), new Vector2(-cColW / 4f, 0f), new Vector2(cColW / 4f, 0f));
                /* a small triangle at each side of the end */
                foreach (float xs in new[] { 1f, -1f })
                {
                    int b = F.Count;
                    F.Add(new Vector3(xs * PierHalf, topY, s1));
                    F.Add(new Vector3(xs * cColW, PierFoot, s1));
                    F.Add(new Vector3(xs * cColW, PierFoot, endW));
                    UF.Add(new Vector2(0f, 1f)); UF.Add(new Vector2(0f, 0f)); UF.Add(new Vector2(TobDayHi, 0f));
                    // The two triangles' winding is swapped by side, so each faces outward from
                    // its side of the pier.
                    if (xs > 0f) { TF.Add(b); TF.Add(b + 2); TF.Add(b + 1); } else { TF.Add(b); TF.Add(b + 1); TF.Add(b + 2); }
                }
                if (fort) { float lTile = (topY - PierFoot) / FortSideDrop;   /* the end's faces on the same vertical period as the sides */
                    for (int u = UF.Count - StoreBarrel; u < UF.Count; u++) { Vector3 ux = F[u]; UF[u] = new Vector2(ux.y >= topY - 0.01f ? 0f : lTile, (ux.x + ux.z * 0.3f) / 8f); } }
            }
            // The mesh hangs under the leg's frame, so it moves and turns with it.
            GameObject go = new GameObject("Dalkey concrete " + name);
            go.transform.SetParent(t, false);
            go.layer = 14;
            Mesh m = new Mesh(); m.name = "dalkey " + name;
            List<Vector3> verts = new List<Vector3>(P); verts.AddRange(F);
            List<Vector2> uvs = new List<Vector2>(U); uvs.AddRange(UF);
            m.SetVertices(verts); m.SetUVs(0, uvs);
            m.subMeshCount = 2;                        /* submesh 0 the deck, submesh 1 the sides and the end */
            m.SetTriangles(T, 0);
            List<int> T2 = new List<int>();
            // The side triangles index into F, which comes after P in the merged vertex list, so
            // they are shifted by P's count.
            foreach (int i in TF) T2.Add(i + P.Count);
            m.SetTriangles(T2, 1);
            m.RecalculateNormals();
            m.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr2 = go.AddComponent<MeshRenderer>();
            mr2.sharedMaterials = new[] { mt, ms };
            mr2.shadowCastingMode = ShadowCastingMode.TwoSided;
            go.AddComponent<MeshCollider>().sharedMesh = m;
            return t;
        }
        Material PierMat(string name, Texture2D tex)
        {
            // Standard is preferred. The cached game shader is used only if Standard cannot be
            // found.
            Material m = new Material((Shader.Find("Standard") ?? _sh));
            m.name = "martello tower dalkey " + name;
            m.mainTexture = tex; m.color = Color.white;
            // Very low gloss and no metal, each set only if the shader has the property.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.07f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            return m;
        }
        /* bilinearly-interpolated value noise, for both textures below              */
        static float[,] DkNoise(int w, int h, int cell, Random r)
        {
            int cw = w / cell, ch = h / cell;
            float[,] g = new float[cw + 1, ch + 1];
            for (int x = 0; x <= cw; x++) for (int y = 0; y <= ch; y++) g[x, y] = (float)r.NextDouble();
            // The last corner row and column copy the first, so the texture tiles with no seam.
            for (int x = 0; x <= cw; x++) g[x, ch] = g[x, 0];     /* seamless                   */
            for (int y = 0; y <= ch; y++) g[cw, y] = g[0, y];
            float[,] o = new float[w, h];
            for (int x = 0; x < w; x++) for (int y = 0; y < h; y++)
                {
                    float fx = (float)x / cell, fy = (float)y / cell;
                    // Clamping keeps the far edge in the last cell when the size is not a whole
                    // multiple of cell.
                    int x0 = Mathf.Min((int)fx, cw - 1), y0 = Mathf.Min((int)fy, ch - 1);
                    float tx = fx - x0, ty = fy - y0;
                    tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty);
                    o[x, y] = Mathf.Lerp(Mathf.Lerp(g[x0, y0], g[x0 + 1, y0], tx),
                                         Mathf.Lerp(g[x0, y0 + 1], g[x0 + 1, y0 + 1], tx), ty);
                }
            return o;
        }
        static Texture2D ConcreteTop(int n, int seed)
        {
            // One Random feeds both noise layers and the per-pixel jitter, in a fixed order, so
            // the same seed always gives the same texture.
            Random rnd = new Random(seed);
            float[,] big = DkNoise(n, n, DkChunk, rnd);
            float[,] fine = DkNoise(n, n, 16, rnd);
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    // The brightness sits around 0.86 and moves with coarse noise, fine noise and
                    // per-pixel jitter. Example: v = 0.86 gives the colour (129, 125, 116).
                    float v = 0.86f + 0.10f * (big[x, y] - 0.5f) + 0.07f * (fine[x, y] - 0.5f)
                              + 0.05f * ((float)rnd.NextDouble() - 0.5f);
                    // The first two rows are darkened to 55 percent, giving a dark line at each
                    // repeat of the deck.
                    if (y < 2) v *= 0.55f;
                    px[y * n + x] = new Color32((byte)Mathf.Clamp(150f * v, 0, 255),
                                   (byte)Mathf.Clamp(146f * v, 0, 255),
                                   (byte)Mathf.Clamp(136f * v, 0, 255), 255);
                }
            Texture2D t = new Texture2D(n, n, TextureFormat.RGB24, true); t.name = "dalkey pier top";
            t.wrapMode = TextureWrapMode.Repeat; t.anisoLevel = 8;
            t.SetPixels32(px); t.Apply(true);
            return t;
        }
        /* the pier's sides: grey concrete above the water, dark weed near and below the waterline */
        static Texture2D ConcreteSide(int w, int h, int seed)
        {
            Random rnd = new Random(seed);
            float[,] big = DkNoise(w, h, 32, rnd);
            float[,] streak = DkNoise(w, 8, 4, rnd);
            Color32[] px = new Color32[w * h];
            float span = 32.2f;
            for (int y = 0; y < h; y++)
            {
                // Each row stands for a height wy, spread over 32.2 m from PierFoot up, so the
                // weed and dark bands fall at fixed heights on the wall.
                float wy = PierFoot + span * (y + 0.5f) / h;
                for (int x = 0; x < w; x++)
                {
                    float nb = big[x, y] - 0.5f;
                    // The streak noise is only 8 rows tall, and each texture row is mapped to one
                    // of them by y * 8 / h.
                    float ns = streak[x, y * 8 / h % 8] - 0.5f;
                    Color c = new Color(TobZ0, 0.565f, 0.53f) * (1f + 0.16f * nb - 0.1f * Mathf.Max(0f, ns) * Mathf.Clamp01((wy - 1f) / 1.2f));
                    // Weed grows in as wy falls below 1.3 m. Below -0.3 m the colour goes further
                    // toward near black, fully so at wy = -1.8 m.
                    float weed = Mathf.Clamp01((1.3f - wy) / LhGlowDeg);
                    Color wc = Color.Lerp(new Color(0.2f, 0.21f, 0.15f), new Color(0.26f, 0.29f, 0.16f), Mathf.Clamp01(0.5f + nb * 2f));
                    c = Color.Lerp(c, wc, weed);
                    c = Color.Lerp(c, new Color(0.12f, 0.13f, 0.11f), Mathf.Clamp01((-0.3f - wy) / 1.5f));
                    c *= 0.95f + 0.1f * (float)rnd.NextDouble();
                    c.a = 1f;
                    px[y * w + x] = c;
                }
            }
            Texture2D t = new Texture2D(w, h, TextureFormat.RGB24, true); t.name = "dalkey pier sides";
            t.wrapMode = TextureWrapMode.Repeat; t.anisoLevel = 4;
            t.SetPixels32(px); t.Apply(true);
            // Vertical wrapping is set to clamp after the upload, so the waterline bands do not
            // wrap from the top of the wall to its foot.
            t.wrapModeV = TextureWrapMode.Clamp;
            return t;
        }
        // The shader a game island's own meshes are drawn with, so our pieces are lit as the
        // game's are; null when the island shows no material.
        static Shader GameShaderOf(Transform island)
        {
            // Searches inactive children too, and returns the first non-null shader found on any
            // material.
            foreach (MeshRenderer r in island.GetComponentsInChildren<MeshRenderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.shader != null) return m.shader;
            return null;
        }
        static string DkFile(string dir, string name)
        {
            // A missing file throws with its full path. In BuildDalkey that aborts the build and
            // puts the path in the logged error.
            string path = Path.Combine(dir, name);
            if (!File.Exists(path)) throw new Exception("its file '" + path + "' is not there");
            return path;
        }
    }
}
