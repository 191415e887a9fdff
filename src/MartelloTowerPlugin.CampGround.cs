/*
 * Exposes the plugin's state to add-ons through read-only accessors and registration calls, loads
 * the plugin's asset bundle once, and reshapes the terrain heightmap around the camp. CampLines
 * builds the road and stream polylines once, with their running arc lengths and padded bounds.
 * CampRoadDist, CampStreamDist, CampLineDist and CampAlong measure a point against those lines and
 * interpolate per-point values along them. CampShapeGround uses them to level building pads,
 * smooth the road, cut the knoll steps when asked, and carve the stream with its wheel pit, then
 * writes the heights back and keeps the water levels and a summary. Add-on callbacks polled by
 * GuardSkips and OthersStillBuilding have their exceptions swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using AlveLia;
using HarmonyLib;
using UnityEngine;
namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each entry pairs a callback that yields a building's transform with a flat radius. The
        /// callback is run again on every GuardSkips query, so the building may appear or move
        /// after it is registered. Entries are never removed, and the same one can be added twice.
        /// </summary>
        readonly List<KeyValuePair<Func<Transform>, float>> _guardSkips = new List<KeyValuePair<Func<Transform>, float>>();
        /// <summary>
        /// Pending checks from add-ons; OthersStillBuilding reports true while any of them returns
        /// true.
        /// </summary>
        readonly List<Func<bool>> _stillBuilding = new List<Func<bool>>();
        const string CoatCredit = "Harlan, CC-BY 4.0";   // the coat meshes' credit line
        /// <summary>
        /// Cache filled by DkTowerAt, ordered east, north, floor, which is not the order
        /// ApiTowerSite hands them out in.
        /// </summary>
        float[] _dkTowerAt;
        Vector2 _cEarthTile;
        /// <summary>
        /// The last report from CampShapeGround, kept after it returns.
        /// </summary>
        string _campGroundSaid;
        /// <summary>
        /// Road and stream bounds grown by 7 units. They are set by CampLines and let distance
        /// queries reject far points before walking every segment.
        /// </summary>
        static Rect _campRoadBox;
        static Rect _campStreamBox;

        /// <summary>
        /// Before the settings are bound, these fall back to DkHomeLat and 5.
        /// </summary>
        internal float ApiLat { get { return _dkLat == null ? DkHomeLat : _dkLat.Value; } }
        internal float ApiLong { get { return _dkLong == null ? 5f : _dkLong.Value; } }
        // the island's own F1 switch; off before it is bound
        internal bool ApiIslandOn { get { return _dkOn != null && _dkOn.Value; } }
        /// <summary>
        /// Null until the island object exists.
        /// </summary>
        internal Transform ApiRoot { get { return _dk == null ? null : _dk.transform; } }
        internal IslandHorizon ApiHorizon { get { return _dkHorizon; } }
        internal bool ApiStands { get { return DkStands; } }

        /// <summary>
        /// True only when both the island object and _dkRest are set.
        /// </summary>
        internal bool ApiRestPending { get { return _dk != null && _dkRest != null; } }
        internal IslandHorizon ApiMaidenRock { get { return _dkPlaceT3; } }

        internal float ApiTower2Bearing { get { return _dkBearing == null ? 215f : _dkBearing.Value; } }

        private bool CampOn { get { return _campOn != null && _campOn.Value; } }

        internal Transform ApiCampRoot { get { return _campRoot; } }

        /// <summary>
        /// Builds one lantern on the given post at the given height. The wood and iron materials
        /// are made on first use and shared by every later lantern. Returns false and builds
        /// nothing if the post is null or no lantern source model is found; otherwise the lamp is
        /// tracked in _campLamps.
        /// </summary>
        internal bool ApiCampLantern(Transform post, float height)
        {
            if (post == null) return false;
            GameObject src = CampLanternSource();
            if (src == null) return false;
            if (_campLampWood == null) _campLampWood = CampMat("lantern post", null, new Color(0.3f, 0.24f, 0.19f), 0.05f);
            if (_campLampIron == null) _campLampIron = CampMat("lantern iron", null, new Color(0.1f, 0.1f, 0.1f), 0.35f);
            DockLamp lamp = new DockLamp();
            CampPostLamp(post, src, _campLampWood, _campLampIron, height, lamp);
            _campLamps.Add(lamp);
            return true;
        }
        /// <summary>
        /// Returns _sh if it is set, otherwise the first non-null shader found on the game's island
        /// transforms, otherwise "Standard". An exception during the search drops to the "Standard"
        /// fallback. The search result is not stored, so each call repeats the search while _sh is
        /// null.
        /// </summary>
        internal Shader ApiGameShader()
        {
            if (_sh != null) return _sh;
            try
            {
                if (Refs.islands != null) foreach (Transform t in Refs.islands)
                {
                    if (t == null) continue;
                    Shader s = GameShaderOf(t);
                    if (s != null) return s;
                }
            }
            catch (Exception) { }
            return Shader.Find("Standard");
        }

        // tried once: a missing or unreadable bundle is not looked for again
        bool _bundleTried;

        /// <summary>
        /// The plug-in's own asset bundle (the tower's parts, their material map and pictures),
        /// read once from the file "martellotower" beside the plug-in. Null when it is not there:
        /// the lighthouse then wears its plain paints.
        /// </summary>
        internal AssetBundle EnsureBundle()
        {
            // After one attempt, a failed load keeps returning null without touching the disk
            // again.
            if (_bundle != null || _bundleTried) return _bundle;
            _bundleTried = true;
            // Info.Location is the plugin assembly's path, so the bundle is looked for in the same
            // folder.
            string path = Path.Combine(Path.GetDirectoryName(Info.Location), "martellotower");
            try
            {
                if (!File.Exists(path))
                {
                    Logger.LogWarning("Tamarack: no asset bundle at " + path + " - the lighthouse wears its plain paints.");
                    return null;
                }
                // LoadFromFile gives null for a file it cannot read; that case is logged but not
                // thrown.
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle != null) Logger.LogInfo("Tamarack: the asset bundle read from " + path + ".");
                else Logger.LogWarning("Tamarack: the asset bundle at " + path + " could not be read - the lighthouse wears its plain paints.");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Tamarack: reading the asset bundle at " + path + " - " + e.Message);
            }
            return _bundle;
        }

        internal static Mesh ApiCoatFoldedMesh() { return CoatItemMesh(); }
        internal static Mesh ApiCoatHungMesh() { return CoatHungMesh(); }
        internal static Mesh ApiCoatWornMesh() { return CoatWornMesh(); }
        internal static Mesh ApiTricornHeadMesh() { return TricornMesh(); }
        internal static Mesh ApiTricornItemMesh() { return TricornItemMesh(); }
        internal static Material ApiCoatMaterial() { return CoatMat(); }
        /// <summary>
        /// Handed out as a copy, so a caller cannot change the shared bone list.
        /// </summary>
        internal static string[] ApiCoatBoneNames() { return (string[])CoatData.BoneNames.Clone(); }

        internal static ParticleSystem ApiSnow { get { return _sfSnow; } }
        internal static Material[]      ApiTricornMaterials() { return TricornMats(); }

        internal static string ApiCoatCredit { get { return CoatCredit; } }

        // The tower's site: which = 'tower2' or 'tower3'; east, floor, north and bearing
        // (false while the site is not known).
        internal bool ApiTowerSite(string which, out float e, out float floor, out float n, out float bearing)
        {
            // All outputs are NaN whenever the call returns false.
            e = floor = n = bearing = float.NaN;
            if (which == "tower2")
            {
                // Tower 2 always succeeds, because DkTowerAt falls back to built-in defaults. Its
                // array is east, north, floor, so the indices are reordered here.
                float[] t2 = DkTowerAt();
                e = t2[0]; n = t2[1]; floor = t2[2];
                bearing = ApiTower2Bearing;
                return true;
            }
            if (which == "tower3")
            {
                // A NaN east value in _t3At means tower 3's place is not known yet.
                if (float.IsNaN(_t3At.x)) return false;
                e = _t3At.x; floor = _t3At.y; n = _t3At.z;
                return true;
            }
            return false;
        }

        internal float ApiGround(float e, float n)
        {
            // NaN until the island object exists.
            return _dk == null ? float.NaN : LhGround(_dk.transform, e, n);
        }

        internal void ApiRequestRebuild(string why)
        {
            // Sets the dirty flag and clears the failed flag and _dkTry, then logs the reason and
            // raises the add-on event. An empty reason is logged as an add-on request.
            _dkDirty = true;
            _dkFailed = false;
            _dkTry = 0f;
            Logger.LogInfo("Tamarack: Dalkey Island to be built again - " + (string.IsNullOrEmpty(why) ? "asked for by an add-on" : why) + ".");
            TamarackApi.RaiseRebuildRequested(why);
        }

        internal void ApiAddLandmark(GameObject go)
        {
            if (go == null) return;
            // Once the landmarks have been joined, new ones join at once. Before that they wait in
            // _apiLandmarks, and duplicates are ignored.
            if (_dkLandJoined) IslandLoad.Join(go, true);
            else if (!_apiLandmarks.Contains(go)) _apiLandmarks.Add(go);
        }

        internal bool ApiRegisterTowerGround(string which)
        {
            // Only "tower2" is accepted. The first call sets _tg2, which makes CampShapeGround cut
            // the knoll steps; later calls return true without logging.
            if (which == "tower2")
            {
                if (!_tg2) { _tg2 = true; Logger.LogInfo("Tamarack: the knoll's ground made for Tower 2 (its walls, landing, stair and log steps kept clear - asked by an add-on)."); }
                return true;
            }
            return false;
        }

        internal void ApiGroundGuardSkip(Func<Transform> building, float radius)
        {
            // Null callbacks are dropped; the radius is stored unchecked.
            if (building != null) _guardSkips.Add(new KeyValuePair<Func<Transform>, float>(building, radius));
        }

        private bool GuardSkips(Vector3 p)
        {
            foreach (KeyValuePair<Func<Transform>, float> skip in _guardSkips)
            {
                Transform building = null;
                // A callback that throws counts as no building for this query.
                try { building = skip.Key(); }
                catch (Exception) { building = null; }
                // A point is skipped if it falls within any building's radius. Example: radius 10
                // and a point 6 away gives true.
                if (building != null && FlatDistance(p, building.position) < skip.Value) return true;
            }
            return false;
        }

        internal void ApiStillBuilding(Func<bool> pending)
        {
            if (pending != null) _stillBuilding.Add(pending);
        }

        private bool OthersStillBuilding()
        {
            foreach (Func<bool> still in _stillBuilding)
            {
                // A check that throws counts as not pending.
                try { if (still()) return true; }
                catch (Exception) { }
            }
            return false;
        }

        internal void ApiKnollSteps(out Vector2 from, out Vector2 to)
        {
            // Builds the lines first if needed. The foot is the road point nearest the road's end
            // marker, at index 1 or later.
            CampLines();
            from = _campRoad[Mathf.Max(1, _campRoadEnd)];
            to = CampStepsTo;
        }
        internal static Vector2 ApiTower2LanternSpot { get { return CampLampAt[2]; } }

        internal bool ApiWheelPit(out Vector3 pit)
        {
            // Valid only after a CampShapeGround run that found the stream crossing; each run
            // resets it first.
            pit = _campPit;
            return _campPitOk;
        }

        /// <summary>
        /// An unknown name gives Vector2.one.
        /// </summary>
        internal Vector2 ApiCampTile(string which)
        {
            switch (which)
            {
                case "bark": return new Vector2(_cBarkU, _cBarkV);
                case "earth": return _cEarthTile;
                default: return Vector2.one;
            }
        }
        /// <summary>
        /// An unknown name gives null. A known name can also give null before that material has
        /// been made.
        /// </summary>
        internal Material ApiCampMaterial(string which)
        {
            switch (which)
            {
                case "oak": return _cOak;
                case "boards": return _cFir;
                case "weathered boards": return _cWeather;
                case "bark": return _cBark;
                case "log ends": return _cEnd;
                case "iron": return _cIron;
                case "canvas": return _cCanvas;
                case "stone": return _cStone;
                case "rope": return _cRope;
                case "earth": return _cEarth;
                case "lantern post": return _campLampWood;
                case "lantern iron": return _campLampIron;
            }
            return null;
        }

        // Tower 2's east, north and floor; a 'tower' line in dalkey/dalkey_info.txt overrides the defaults.
        private float[] DkTowerAt()
        {
            // The file is read at most once; later calls return the cached array.
            if (_dkTowerAt != null) return _dkTowerAt;
            // Defaults for east, north and floor, used when the file, a matching line or a
            // readable number is missing.
            float[] at = { -56.12f, -43.75f, 27.03f };
            try
            {
                string path = Path.Combine(Path.Combine(Path.GetDirectoryName(Info.Location), "dalkey"), "dalkey_info.txt");
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        // Split on single spaces. A line such as "tower -50 -40 27" sets all
                        // three, and a later "tower" line overrides an earlier one. Each value is
                        // parsed by Flt with the current value passed in.
                        string[] parts = line.Split(' ');
                        if (parts.Length >= 4 && parts[0] == "tower")
                        {
                            at[0] = Flt(parts[1], at[0]);
                            at[1] = Flt(parts[2], at[1]);
                            at[2] = Flt(parts[3], at[2]);
                        }
                    }
                }
            }
            catch (Exception) { }
            return _dkTowerAt = at;
        }

        private void BindCamp()
        {
            // Binds the camp's on/off switch, then the tent, tricorn and fit settings.
            _campOn = Config.Bind("Tamarack camp", "Lumber camp on Tamarack Island", true, "The Tamarack lumber camp in the open middle of Tamarack, the big island (Avery's marks of 18 Nov): the cart road from the pier path, the stream from the rocks to the sea, the log cabin trade office (lumber and logs sold cheap, food and supplies bought dear) and general store (food, water and oakum), the free bunkhouse inn, a wall tent for sale, the public well, lumber and log piles and the lanterns (the water sawmill under its log pavilion comes with Merchant Landholdings). Off: none of it (the island as it was).");
            BindCampTent("Tamarack camp");
            BindTricorn();
            BindCampFit("Tamarack camp");
        }

        private static void CampLines()
        {
            // Static and built once; a null road array means the lines are not built yet.
            if (_campRoad != null) return;
            _campRoad = CampPts(CampRoadPts);
            _campRoadS = CampArc(_campRoad);
            _campStream = CampPts(CampStreamPts);
            _campStreamS = CampArc(_campStream);
            // Finds the road point nearest CampRoadEndAt. Callers take Mathf.Max(1, _campRoadEnd)
            // as the last point, so at least the first segment counts.
            float best = float.MaxValue;
            for (int i = 0; i < _campRoad.Length; i++)
            {
                float d = Vector2.Distance(_campRoad[i], CampRoadEndAt);
                if (d < best) { best = d; _campRoadEnd = i; }
            }
            // Padded by 7, which covers the widest reach asked of either line (the stream's 7 and
            // the road's 3.7).
            _campRoadBox = CampBounds(_campRoad, 7f);
            _campStreamBox = CampBounds(_campStream, 7f);
        }

        private static Rect CampBounds(Vector2[] p, float grow)
        {
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vector2 v in p)
            {
                minX = Mathf.Min(minX, v.x); minY = Mathf.Min(minY, v.y);
                maxX = Mathf.Max(maxX, v.x); maxY = Mathf.Max(maxY, v.y);
            }
            return Rect.MinMaxRect(minX - grow, minY - grow, maxX + grow, maxY + grow);
        }

        private static float CampRoadDist(Vector2 q, out float at)
        {
            at = 0f;
            // Outside the padded box it returns 99, beyond every distance threshold the callers
            // test, with at left at 0.
            if (!_campRoadBox.Contains(q)) return 99f;
            // Only segments up to the road's end point are measured.
            return CampLineDist(_campRoad, _campRoadS, Mathf.Max(1, _campRoadEnd), q, out at);
        }

        private static float CampStreamDist(Vector2 q, out float at)
        {
            at = 0f;
            if (!_campStreamBox.Contains(q)) return 99f;
            return CampLineDist(_campStream, _campStreamS, _campStream.Length - 1, q, out at);
        }

        private static Vector2[] CampPts(float[] xy)
        {
            // Pairs of numbers become points; an odd trailing number is dropped.
            Vector2[] pts = new Vector2[xy.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = new Vector2(xy[2 * i], xy[2 * i + 1]);
            return pts;
        }

        private static float[] CampArc(Vector2[] p)
        {
            float[] s = new float[p.Length];
            // Running length along the line, starting at 0. Example: (0,0), (3,4), (3,10) gives 0,
            // 5, 11.
            for (int i = 1; i < p.Length; i++) s[i] = s[i - 1] + Vector2.Distance(p[i - 1], p[i]);
            return s;
        }

        /// <summary>
        /// Nearest distance to segments 0 through last-1. at is the arc length of the nearest
        /// projected point. Example: a segment from s=5 to s=11 hit at t=0.5 gives at=8. Segments
        /// of near-zero length are skipped; if all are skipped, the result is float.MaxValue with
        /// at=0.
        /// </summary>
        private static float CampLineDist(Vector2[] p, float[] s, int last, Vector2 q, out float at)
        {
            float best = float.MaxValue;
            at = 0f;
            for (int i = 0; i < last && i + 1 < p.Length; i++)
            {
                Vector2 a = p[i], ab = p[i + 1] - a;
                float len2 = ab.sqrMagnitude;
                if (len2 < 1e-6f) continue;
                float t = Mathf.Clamp01(Vector2.Dot(q - a, ab) / len2);
                float d = Vector2.Distance(q, a + ab * t);
                if (d < best)
                {
                    best = d;
                    at = s[i] + (s[i + 1] - s[i]) * t;
                }
            }
            return best;
        }

        /// <summary>
        /// Piecewise-linear lookup of per-point values at an arc length, held flat beyond both
        /// ends. Example: s = {0, 5, 11}, v = {1, 2, 4}, at = 8 gives i = 1, t = 0.5, and the
        /// result 3.
        /// </summary>
        private static float CampAlong(float[] v, float[] s, float at)
        {
            if (at <= s[0]) return v[0];
            int n = s.Length;
            if (at >= s[n - 1]) return v[n - 1];
            int i = 0;
            while (i + 1 < n && s[i + 1] < at) i++;
            float t = (at - s[i]) / Mathf.Max(0.0001f, s[i + 1] - s[i]);
            return Mathf.Lerp(v[i], v[i + 1], t);
        }

        private static float CampSegDist(Vector2 a, Vector2 b, Vector2 q, out float t)
        {
            Vector2 ab = b - a;
            // Mathf.Max keeps a zero-length segment from dividing by zero; t is clamped to the
            // segment.
            t = Mathf.Clamp01(Vector2.Dot(q - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return Vector2.Distance(q, a + ab * t);
        }

        /// <summary>
        /// Distance from (E, N) to the outside of a yawed box, 0 when inside. The point is
        /// projected on the box's rotated axes. Example: an unrotated box 4 wide and 2 deep at the
        /// origin, with the point (5,0), gives ox=3 and oz=-1 clamped to 0, so the result is 3.
        /// </summary>
        private static float CampBoxOut(CampBox b, float E, float N)
        {
            float ang = b.yaw * Mathf.Deg2Rad;
            Vector2 ux = new Vector2(Mathf.Cos(ang), -Mathf.Sin(ang));
            Vector2 uz = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
            Vector2 rel = new Vector2(E - b.e, N - b.n);
            float ox = Mathf.Abs(Vector2.Dot(rel, ux)) - b.w * 0.5f;
            float oz = Mathf.Abs(Vector2.Dot(rel, uz)) - b.d * 0.5f;
            return new Vector2(Mathf.Max(ox, 0f), Mathf.Max(oz, 0f)).magnitude;
        }

        private static float CampRectOut(Rect r, float E, float N)
        {
            // The three-way Max is 0 inside the rectangle on that axis and the overshoot outside
            // it.
            float ox = Mathf.Max(r.xMin - E, 0f, E - r.xMax);
            float oz = Mathf.Max(r.yMin - N, 0f, N - r.yMax);
            return Mathf.Sqrt(ox * ox + oz * oz);
        }

        // The stream's cut at a distance along it: depth, half floor width and bank slope, and how far it is from the wheel pit's shallow reach (0 at the pit, 1 away).
        private float CreekCut(float at, out float deep, out float floor, out float bank)
        {
            // The stream's full length, at least 1, so along stays in 0..1.
            float len = _campStreamS != null && _campStreamS.Length != 0 ? Mathf.Max(1f, _campStreamS[_campStreamS.Length - 1]) : 1f;
            float along = Mathf.Clamp01(at / len);
            // 0 within 4 units of the pit's arc position, rising to 1 at 8 units. Example: pit at
            // 50 and at = 55 gives (5-4)/4 = 0.25. With no pit found, it is 1 everywhere.
            float away = _campPitS >= 0f ? Mathf.Clamp01((Mathf.Abs(at - _campPitS) - 4f) / 4f) : 1f;
            // Near the pit the cut is a shallow 0.35 deep with a 1-unit floor and a 0.7 bank. Away
            // from it, depth grows from 0.5 to 0.7 down the stream.
            deep = Mathf.Lerp(0.35f, Mathf.Lerp(0.5f, 0.7f, along), away);
            floor = Mathf.Lerp(1f, Mathf.Lerp(CreekFloor0, 1.05f, along), away);
            bank = Mathf.Lerp(0.7f, CreekBank, away);
            return away;
        }

        private float CreekEdge(float at)
        {
            float deep, floor, bank;
            CreekCut(at, out deep, out floor, out bank);
            // The half-width where the bank slope reaches the water surface. Example: floor 1,
            // depth 0.5 and bank 0.5 give 2.
            return floor + deep / bank;
        }

        internal string CampShapeGround(TerrainData td, float sX0, float sZ0, float S)
        {
            // Outputs are cleared first, so a switched-off run leaves no water levels and no valid
            // pit.
            _campWater = null;
            _campGroundAt = null;
            _campPitOk = false;
            _campPitS = -1f;
            if (!CampOn)
            {
                _campGroundSaid = "no Tamarack camp (switched off in F1)";
                return _campGroundSaid;
            }
            CampLines();
            int n = td.heightmapResolution;
            // World units per heightmap sample. Stored heights are 0..1 over span units above
            // DkFloor.
            float step = S / (n - 1);
            const float span = 120f;
            // The patch covers E -150..80 and N -130..RopeSpare, clamped so it keeps at least two
            // samples each way.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((-150f - sX0) / step), 0, n - 2);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((80f - sX0) / step), 1, n - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt((-130f - sZ0) / step), 0, n - 2);
            int y1 = Mathf.Clamp(Mathf.CeilToInt((RopeSpare - sZ0) / step), 1, n - 1);
            int W = x1 - x0 + 1, H = y1 - y0 + 1;
            // Unity returns this as [row (north), column (east)], which is why h and orig are
            // indexed [z, x].
            float[,] h = td.GetHeights(x0, y0, W, H);
            // orig stays untouched, so every sample below reads the ground as it was before
            // shaping, whatever has been written into h.
            float[,] orig = (float[,])h.Clone();
            // Bilinear sample of the original ground in world height. Points outside the patch use
            // its edge cells.
            Func<float, float, float> grnd = (float E, float N) =>
            {
                float fx = (E - sX0) / step - x0, fz = (N - sZ0) / step - y0;
                int ax = Mathf.Clamp(Mathf.FloorToInt(fx), 0, W - 2), az = Mathf.Clamp(Mathf.FloorToInt(fz), 0, H - 2);
                float tx = Mathf.Clamp01(fx - ax), tz = Mathf.Clamp01(fz - az);
                return Mathf.Lerp(Mathf.Lerp(orig[az, ax], orig[az, ax + 1], tx), Mathf.Lerp(orig[az + 1, ax], orig[az + 1, ax + 1], tx), tz) * span + DkFloor;
            };
            int SC = _campStream.Length;
            float[] water = new float[SC], bedC = new float[SC];
            float maxCut = 0f;
            int meetAt = SC - 1;
            for (int i = 0; i < SC; i++)
            {
                float bed = grnd(_campStream[i].x, _campStream[i].y);
                float seg = i == 0 ? 0f : _campStreamS[i] - _campStreamS[i - 1];
                bedC[i] = bed;
                // The source sits LhBeamClear below its bed. Each later point falls 0.004 per unit
                // of length from the one before, but never above bed - TobDayHi and never below
                // -0.3. Example: previous 2.0 and a segment of 10 give 1.96 unless the bed cap is
                // lower.
                water[i] = Mathf.Max(i == 0 ? bed - LhBeamClear : Mathf.Min(water[i - 1] - 0.004f * seg, bed - TobDayHi), -0.3f);
                // The first point whose water is at or below CreekFilm; if none is, it stays at
                // the last index.
                if (water[i] <= CreekFilm && meetAt == SC - 1) meetAt = i;
            }
            // The pit goes where the stream crosses this east value; water height and arc position
            // are interpolated at the crossing.
            const float pitE = 20.37f;
            for (int i = 0; i + 1 < SC; i++)
            {
                Vector2 p = _campStream[i], c = _campStream[i + 1];
                // Skips segments whose two ends lie on the same side of E = pitE. The pit goes at
                // the first crossing only.
                if ((p.x - pitE) * (c.x - pitE) > 0f) continue;
                // A segment running along E = pitE would divide by zero, so its start is taken.
                float t = Mathf.Abs(c.x - p.x) < 1e-4f ? 0f : (pitE - p.x) / (c.x - p.x);
                Vector2 q = Vector2.Lerp(p, c, t);
                _campPit = new Vector3(q.x, Mathf.Lerp(water[i], water[i + 1], t), q.y);
                _campPitOk = true;
                _campPitS = Mathf.Lerp(_campStreamS[i], _campStreamS[i + 1], t);
                break;
            }
            for (int i = 0; i < SC; i++)
            {
                float cutDeep, cutFloor, cutBank;
                CreekCut(_campStreamS[i], out cutDeep, out cutFloor, out cutBank);
                // The deepest the channel floor goes under the original bed, used only in the
                // report.
                maxCut = Mathf.Max(maxCut, bedC[i] - (water[i] - cutDeep));
            }
            int RC = _campRoad.Length;
            int lastR = Mathf.Max(1, _campRoadEnd);
            float[] roadY = new float[RC], roadF = new float[RC];
            // Raw heights under each road point, then a triangular-weighted mean over the points
            // within 7 units of arc length. Only points 0..lastR feed the mean. Example: a
            // neighbour 3.75 away weighs 0.5.
            for (int i = 0; i < RC; i++) roadY[i] = grnd(_campRoad[i].x, _campRoad[i].y);
            for (int i = 0; i < RC; i++)
            {
                float sum = 0f, tot = 0f;
                for (int j = 0; j <= lastR; j++)
                {
                    float d = Mathf.Abs(_campRoadS[j] - _campRoadS[i]);
                    if (d > 7f) continue;
                    float wgt = 1f - d / 7.5f;
                    sum += roadY[j] * wgt; tot += wgt;
                }
                roadF[i] = tot > 0f ? sum / tot : roadY[i];
            }
            List<KeyValuePair<CampBox, float>> keepOuts = new List<KeyValuePair<CampBox, float>>();
            // Mean original height over a 0.5-unit grid across the box, rotated by yaw; it falls
            // back to the centre sample when no grid point was taken.
            Func<CampBox, float> boxOf = (CampBox b) =>
            {
                float sum = 0f, tot = 0f;
                int cn = 0;
                float ang = b.yaw * Mathf.Deg2Rad;
                Vector2 ux = new Vector2(Mathf.Cos(ang), -Mathf.Sin(ang));
                Vector2 uz = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                for (float fx = -b.w * 0.5f; fx <= b.w * 0.5f + 0.01f; fx += 0.5f)
                    for (float fz = -b.d * 0.5f; fz <= b.d * 0.5f + 0.01f; fz += 0.5f)
                    {
                        Vector2 q = new Vector2(b.e, b.n) + ux * fx + uz * fz;
                        sum += grnd(q.x, q.y); tot++; cn++;
                    }
                return cn > 0 ? sum / tot : grnd(b.e, b.n);
            };
            // Order matters: the first CampBoxes entry ends up at keepOuts[0], which the report
            // reads as the sawmill pad. The well and the clear ground come after it.
            foreach (CampBox b in CampBoxes) keepOuts.Add(new KeyValuePair<CampBox, float>(b, boxOf(b)));
            CampBox wellBox = new CampBox("well", CampWellAt.x, CampWellAt.y, 2f, 2f, 0f);
            keepOuts.Add(new KeyValuePair<CampBox, float>(wellBox, boxOf(wellBox)));
            CampBox clearBox = new CampBox("clear ground", CampClearSpot.center.x, CampClearSpot.center.y, CampClearSpot.width, CampClearSpot.height, 0f);
            keepOuts.Add(new KeyValuePair<CampBox, float>(clearBox, boxOf(clearBox)));
            // The steps run straight from the road's smoothed end height to the sampled height at
            // CampStepsTo.
            Vector2 foot = _campRoad[lastR], top = CampStepsTo;
            float ftY = roadF[lastR], topY = grnd(top.x, top.y);
            int cut = 0;
            float cutLow = 0f, fillHigh = 0f;
            // ix walks rows (north) and ax walks columns (east). The steps below run in order, and
            // each may override the one before it.
            for (int ix = 0; ix < H; ix++)
                for (int ax = 0; ax < W; ax++)
                {
                    float E = sX0 + (x0 + ax) * step, N = sZ0 + (y0 + ix) * step;
                    float ground = orig[ix, ax] * span + DkFloor;
                    float y = ground;
                    Vector2 q = new Vector2(E, N);
                    // Ground under 0.5 units is left as it is.
                    if (ground < 0.5f) continue;
                    bool over = false;
                    foreach (KeyValuePair<CampBox, float> k in keepOuts)
                    {
                        // Inside LhGlowDeg of a box the pad height wins, and later boxes override
                        // earlier ones. Out to PortYardHigh the height blends back over 2 units.
                        // Once inside any box, the blends from the remaining boxes are skipped.
                        float r = CampBoxOut(k.Key, E, N);
                        if (r < LhGlowDeg)
                        {
                            y = k.Value;
                            over = true;
                        }
                        else if (r < PortYardHigh && !over) y = Mathf.Lerp(k.Value, y, (r - LhGlowDeg) / 2f);
                    }
                    float at;
                    float d = CampRoadDist(q, out at);
                    // Within 1.95 of the centreline the road height is used; from 1.95 to 3.7 it
                    // fades to the height so far. The road height is held to 1.2 below and 1 above
                    // the original ground. Example: d = 2.825 gives a half-and-half mix.
                    if (d < 3.7f)
                    {
                        float rY = Mathf.Clamp(CampAlong(roadF, _campRoadS, at), ground - 1.2f, ground + 1f);
                        y = d < 1.95f ? rY : Mathf.Lerp(rY, y, (d - 1.95f) / 1.75f);
                    }
                    float pos, pd = CampSegDist(foot, top, q, out pos);
                    // Only when tower 2's ground was asked for, and only along the inside of the
                    // step line or within 1 unit of it. bodyL is 1 up to 85% of the way, then
                    // tapers to 0 at the top.
                    if (_tg2 && ((pos > 0.001f && pos < 0.999f) || pd < 1f))
                    {
                        float lineY = Mathf.Lerp(ftY, topY, pos);
                        float bodyL = Mathf.Clamp01((1f - pos) / 0.15f);
                        if (pd < 1.05f)
                        {
                            // The tread only ever lowers the ground, by up to 0.15 below the line.
                            float v = lineY - 0.15f * bodyL;
                            if (v < y) y = v;
                        }
                        else if (pd < PortYardHigh)
                        {
                            // The shoulders only ever raise it, blending from 0.1 above the line
                            // out over 1.55 units.
                            float v = Mathf.Lerp(lineY + 0.1f * bodyL, y, (pd - 1.05f) / 1.55f);
                            if (v > y) y = v;
                        }
                    }
                    float at2, sd = CampStreamDist(q, out at2);
                    if (sd < 7f)
                    {
                        float deep, floor, bank, mix = CreekCut(at2, out deep, out floor, out bank), waterY = CampAlong(water, _campStreamS, at2), belF = floor + deep / bank;
                        // Only on ground no earlier step has changed, and away from the pit. There
                        // it adds a cosine bank swell up to 0.18 high, centred at belF +
                        // CreekBank, and lifts the near bank to at least 0.15 above the water,
                        // fading out between belF + 1 and belF + 2.
                        if (mix > 0f && Mathf.Abs(y - ground) < 1e-3f)
                        {
                            float t = (sd - (belF + CreekBank)) / 1.3f;
                            float swell = Mathf.Abs(t) < 1f ? 0.09f * (1f + Mathf.Cos(t * Mathf.PI)) : 0f;
                            float swAmt = sd < belF + 1f ? 1f : Mathf.Clamp01(belF + 2f - sd);
                            y = Mathf.Lerp(ground, Mathf.Max(ground + swell, waterY + 0.15f * swAmt, ground), mix);
                        }
                        // The channel profile is a flat bed at waterY - deep out to the floor
                        // half-width, then rising at the bank slope; it only ever lowers the
                        // ground.
                        float cv = waterY - deep + Mathf.Max(0f, sd - floor) * bank;
                        if (cv < y) y = cv;
                    }
                    // A 5.4 by 1.4 slot around the pit is sunk to 1.3 below the pit's water.
                    if (_campPitOk && Mathf.Abs(E - _campPit.x) < 2.7f && Mathf.Abs(N - _campPit.z) < 0.7f) y = Mathf.Min(y, _campPit.y - 1.3f);
                    // Only samples moved more than 5e-3 are written and counted; the cut and fill
                    // extremes feed the report.
                    if (Mathf.Abs(y - ground) > 5e-3f)
                    {
                        cut++;
                        cutLow = Mathf.Max(cutLow, ground - y);
                        fillHigh = Mathf.Max(fillHigh, y - ground);
                        h[ix, ax] = Mathf.Clamp01((y - DkFloor) / span);
                    }
                }
            // The whole patch is written back, unchanged samples included.
            td.SetHeights(x0, y0, h);
            // The water levels and bed heights per stream point are kept for later use.
            _campWater = water;
            _campGroundAt = bedC;
            float pitG = keepOuts[0].Value;
            // The report covers sample count, cut and fill, stream and road lengths, step heights
            // when built, pad count and the pit's place, or that no pit was found.
            _campGroundSaid = "the Tamarack camp's ground shaped (" + cut + " height points, cut up to " + cutLow.ToString("F2") + " m, filled up to " + fillHigh.ToString("F2") + " m): the stream " + _campStreamS[SC - 1].ToString("F0") + " m from the rocks (water " + water[0].ToString("F1") + " m) to the sea" + (meetAt < SC - 1 ? " (meets it " + _campStreamS[meetAt].ToString("F0") + " m along)" : "") + ", its bed up to " + maxCut.ToString("F1") + " m under the banks; the road " + _campRoadS[lastR].ToString("F0") + " m levelled (" + roadF[0].ToString("F1") + " to " + roadF[lastR].ToString("F1") + " m), " + (_tg2 ? "then steps " + Vector2.Distance(foot, top).ToString("F1") + " m up the knoll (" + ftY.ToString("F1") + " to " + topY.ToString("F1") + " m)" : "no log steps up the knoll (no Dangerous Waters V2 add-on asked for them)") + "; " + keepOuts.Count + " pads (the sawmill's at " + pitG.ToString("F2") + " m)" + (_campPitOk ? "; the wheel's pit at E " + _campPit.x.ToString("F1") + " N " + _campPit.z.ToString("F1") + ", its water " + _campPit.y.ToString("F2") + " m" : "; NO place for the wheel's pit found");
            return _campGroundSaid;
        }
    }
}
