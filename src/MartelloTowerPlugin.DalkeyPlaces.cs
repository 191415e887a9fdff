/*
 * Builds the island's pieces one at a time as the player comes near, each in its own build turn,
 * and hands every new piece to IslandLoad so it is shown near its island and hidden beyond. Also
 * makes a looks-only copy of the game's lantern on a post at the pier's end, whose lights and
 * flames DalkeyLampByTime fades with the sun's night value. Binds the larch-wood settings; their
 * change handler only marks state or pushes new draw distances and never builds. The rest maps the
 * game's day onto a 365-day table, from which each tree's stage and its atlas cell are picked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Where BuildCamp puts the camp when the camp's turn comes; read only when _campWant is
        /// set.
        /// </summary>
        float _campAtX;
        float _campAtZ;
        float _campAtFloor;
        /// <summary>
        /// The lit state at the last DalkeyLampByTime call; flames are started or stopped only when
        /// this flips, or when forced.
        /// </summary>
        bool _dkLampLit;
        ConfigEntry<string> _dkWoodSeason;
        /// <summary>
        /// Filled by DkYearLen from the Climate mod's config; stays null when that mod or its entry
        /// is not found.
        /// </summary>
        ConfigEntry<int> _dkClimateYear;
        /// <summary>
        /// Set on the first DkYearLen call, so the plugin list is searched only once.
        /// </summary>
        bool _dkClimateLooked;

        /// <summary>
        /// Each call builds at most one set of pieces and then returns. The pier comes before the
        /// camp, then the T3 dock, then the lighthouse dock. A set whose island is still far does
        /// not hold back a later set whose island is near.
        /// </summary>
        void DkPlacesTick()
        {
            if (_dk == null) return;
            Transform root = _dk.transform;
            // Used only in the log text; "1800" is printed when there is no horizon.
            string loadDist = _dkHorizon != null ? _dkHorizon.islandLoadDistance.ToString("F0") : "1800";
            /* Tamarack's own pieces (the pier, the camp) build as you come near the island; the docks - the keeper's at Dalkey
               and Tower 3's sea mark on Maiden Rock, each on another island - as you come near THAT island, each in its own
               frame's gap. */
            if ((_dkPierWant || _campWant) && DkNear(_dkHorizon))
            {
                // When the build turn is refused, no flag is cleared, so the same build is tried
                // again on a later call.
                if (!AlveLia.IslandLoad.BuildTurn()) return;
                Stopwatch stw0 = Stopwatch.StartNew();
                // Taken before the build so that DkJoinNew can tell which children the build
                // added.
                System.Collections.Generic.HashSet<Transform> kids0 = DkKids(root);
                string what;
                if (_dkPierWant)
                {
                    // The flag is cleared before building, so a build that throws is not retried
                    // on every call; its message becomes the log text.
                    _dkPierWant = false;
                    try { what = BuildDalkeyPier(root); }
                    catch (Exception ex) { what = "WARNING: no pier - " + ex.Message; }
                }
                else
                {
                    // The camp is reached only when no pier is wanted, so the two never build in
                    // the same call.
                    _campWant = false;
                    try { what = BuildCamp(root, _campAtX, _campAtZ, _campAtFloor); }
                    catch (Exception ex) { what = "WARNING: no Tamarack camp - " + ex.Message; Logger.LogWarning("Tamarack: the Tamarack camp - " + ex.Message + "\n" + ex.StackTrace); }
                }
                // Joins only the children added since kids0, with landmark false; the count goes
                // into the log.
                int sh0 = DkJoinNew(root, kids0, false);
                Logger.LogInfo("Tamarack: Dalkey - " + what + " (built as you came near, in its own step: " + (stw0.ElapsedMilliseconds / 1000f).ToString("F1") + " s; " + sh0 + " piece(s) shown within " + loadDist + " m of the island's middle and hidden beyond, as the game's own docks and towns - r812).");
                return;
            }
            // With no _dkPlaceT3, DkNear is true at once and the dock builds under the island's
            // root; sh1 is then false and the log reads "always shown".
            if (_t3DockWant && DkNear(_dkPlaceT3))
            {
                if (!AlveLia.IslandLoad.BuildTurn()) return;
                _t3DockWant = false;
                Stopwatch stw1 = Stopwatch.StartNew();
                string what = T3Dock(root, _dkPlaceT3 != null ? _dkPlaceT3.transform : root);
                // Short-circuits, so Join is asked only when both the place and the built dock
                // exist.
                bool sh1 = _dkPlaceT3 != null && _t3DockGo != null && AlveLia.IslandLoad.Join(_t3DockGo, false);
                Logger.LogInfo("Tamarack: Tower 3's " + what + " (built as you came near Maiden Rock, in its own step: " + (stw1.ElapsedMilliseconds / 1000f).ToString("F1") + " s; " + (sh1 ? "shown within " + _dkPlaceT3.islandLoadDistance.ToString("F0") + " m of the rock and hidden beyond - r812" : "always shown") + ").");
                return;
            }
            if (_lhDockWant && DkNear(_dkPlaceLh))
            {
                if (!AlveLia.IslandLoad.BuildTurn()) return;
                _lhDockWant = false;
                Stopwatch stw3 = Stopwatch.StartNew();
                // A failure here is logged with its stack trace and becomes the text; the flag is
                // already cleared, so it is not retried.
                string what; try { what = BuildDkDock(root); } catch (Exception ex) { what = "WARNING: no dinghy dock - " + ex.Message; Logger.LogWarning("Tamarack: the dinghy dock - " + ex.Message + "\n" + ex.StackTrace); };
                bool sh3 = _dkPlaceLh != null && _dinghyGo != null && AlveLia.IslandLoad.Join(_dinghyGo, false);
                Logger.LogInfo("Tamarack: the keeper's lighthouse - " + what + " (built as you came near the last island, in its own step: " + (stw3.ElapsedMilliseconds / 1000f).ToString("F1") + " s; " + (sh3 ? "shown within " + _dkPlaceLh.islandLoadDistance.ToString("F0") + " m of the island and hidden beyond - r812" : "always shown") + ").");
            }
        }
        // Near enough to build a place's pieces. A place without its own horizon never holds a
        // build back (the T3 dock then builds under the island's root, always shown).
        static bool DkNear(IslandHorizon h)
        {
            return h == null || AlveLia.IslandLoad.Near(h);
        }
        // The root's children as they are before a build, so DkJoinNew can tell the new ones.
        static HashSet<Transform> DkKids(Transform root)
        {
            HashSet<Transform> kids = new HashSet<Transform>();
            foreach (Transform c in root) kids.Add(c);
            return kids;
        }
        // Hands every child the build added to its island's show and hide; returns how many took.
        static int DkJoinNew(Transform root, HashSet<Transform> before, bool landmark)
        {
            // Copied first: Join can switch a piece on or off, and nothing may change the list
            // being walked.
            List<Transform> now = new List<Transform>();
            foreach (Transform c in root) now.Add(c);
            int n = 0;
            // A child already in before is skipped, so earlier pieces are not joined twice; n
            // counts only the Joins that return true.
            foreach (Transform c in now)
                if (c != null && !before.Contains(c) && AlveLia.IslandLoad.Join(c.gameObject, landmark)) n++;
            return n;
        }
        /// <summary>
        /// Builds a post with an iron arm at the pier's end and hangs a copy of the lantern
        /// prefab's meshes, lights and particles from it. It stores the lights and flames for
        /// DalkeyLampByTime and returns a description, or a warning when no prefab is found.
        /// </summary>
        string PierLamp(Transform frame, float outerLen, float deck)
        {
            GameObject prefab = null;
            if (PrefabsDirectory.instance != null && PrefabsDirectory.instance.directory != null)
            {
                var dir = PrefabsDirectory.instance.directory;
                // A fixed slot of the item list is tried first and taken only if its name contains
                // "lantern". Otherwise the whole list is scanned for a name containing "lantern
                // m"; both tests ignore case.
                if (dir.Length > 114 && dir[114] != null && dir[114].name.ToLower().Contains("lantern")) prefab = dir[114];
                if (prefab == null) foreach (GameObject g in dir) if (g != null && g.name.ToLower().Contains("lantern m")) { prefab = g; break; }
            }
            // Returns before anything is created, so a missing prefab leaves the pier bare.
            if (prefab == null) return "WARNING: no lantern on the pier - the game's Medi lantern was not found in its item list";
            Transform post = new GameObject("pier lantern").transform;
            post.SetParent(frame, false);
            // The post stands on the deck 1.30 m in from the pier's outer end (z = outerLen -
            // 1.30) and 1.30 m to the -x side.
            post.localPosition = new Vector3(-1.30f, deck, outerLen - 1.30f);
            post.localRotation = Quaternion.identity;
            Material mPost = new Material(Shader.Find("Standard") ?? _sh) { name = "martello tower dalkey lantern post", color = new Color(0.30f, 0.24f, 0.19f) };
            AlveLia.TextureLook.TagMat(mPost, "mt_lantern_post");
            Material mIron = new Material(Shader.Find("Standard") ?? _sh) { name = "martello tower dalkey lantern iron", color = new Color(0.10f, 0.10f, 0.10f) };
            AlveLia.TextureLook.TagMat(mIron, "mt_lantern_iron");
            if (mIron.HasProperty("_Glossiness")) mIron.SetFloat("_Glossiness", 0.35f);
            if (mPost.HasProperty("_Glossiness")) mPost.SetFloat("_Glossiness", 0.05f);
            // Makes one cube part of the post; only parts built as solid keep their collider, so
            // only the post itself can be bumped into.
            Func<string, Vector3, Vector3, Material, bool, GameObject> bar = delegate (string n, Vector3 c, Vector3 size, Material m, bool solid)
            {
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                g.name = n;
                g.transform.SetParent(post, false);
                g.transform.localPosition = c;
                g.transform.localScale = size;
                g.GetComponent<MeshRenderer>().sharedMaterial = m;
                if (!solid) UnityEngine.Object.Destroy(g.GetComponent<Collider>());
                return g;
            };
            // A 3.6 m post centred at 1.8 rises from the deck to 3.6. The cap sits on top, and the
            // arm runs from x 0 to -0.85 at 3.42 m. The drop hangs at x -0.81, near the arm's end.
            bar("post", new Vector3(0f, 1.8f, 0f), new Vector3(0.16f, 3.6f, 0.16f), mPost, true);
            bar("cap", new Vector3(0f, 3.63f, 0f), new Vector3(0.22f, 0.06f, 0.22f), mIron, false);
            bar("arm", new Vector3(-0.425f, 3.42f, 0f), new Vector3(0.85f, 0.05f, 0.05f), mIron, false);
            // The brace is tilted -40° about z, a diagonal under the arm.
            bar("brace", new Vector3(-0.22f, 3.20f, 0f), new Vector3(0.62f, 0.04f, 0.04f), mIron, false).transform.localRotation = Quaternion.Euler(0f, 0f, -40f);
            bar("drop", new Vector3(-0.81f, 3.30f, 0f), new Vector3(0.025f, 0.22f, 0.025f), mIron, false);
            // Only renderers, lights and particle systems are copied into this object, so none of
            // the prefab's other components run here.
            Transform lit = new GameObject("Medi lantern (looks only)").transform;
            lit.SetParent(post, false);
            int pieces = 0; var lights = new List<Light>(); var flames = new List<ParticleSystem>();
            Bounds pb = new Bounds(); bool pbAny = false;
            Transform prefabRoot = prefab.transform;
            foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                GameObject p = new GameObject(mr.name);
                p.transform.SetParent(lit, false);
                // Each part's place, turn and scale are taken relative to the prefab root, so the
                // copy keeps its arrangement under the post. The scale divisor has a 0.0001 floor
                // so that a zero root scale cannot divide by zero.
                p.transform.localPosition = prefabRoot.InverseTransformPoint(mr.transform.position);
                p.transform.localRotation = Quaternion.Inverse(prefabRoot.rotation) * mr.transform.rotation;
                p.transform.localScale = new Vector3(mr.transform.lossyScale.x / Mathf.Max(0.0001f, prefabRoot.lossyScale.x), mr.transform.lossyScale.y / Mathf.Max(0.0001f, prefabRoot.lossyScale.y), mr.transform.lossyScale.z / Mathf.Max(0.0001f, prefabRoot.lossyScale.z));
                p.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                p.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                pieces++;
                // The eight corners of each mesh's bounds are taken into lit's space and gathered
                // into pb. For example, a mesh centred at 0 with extents (0.1, 0.2, 0.1) and unit
                // scale adds the corners ±0.1, ±0.2, ±0.1 around its part's position.
                Bounds mshb = mf.sharedMesh.bounds;
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 c = mshb.center + Vector3.Scale(mshb.extents, new Vector3(sx, sy, sz));
                            Vector3 w = p.transform.localPosition + p.transform.localRotation * Vector3.Scale(c, p.transform.localScale);
                            // The first corner starts the box, so the box does not also take in
                            // the origin that a default Bounds would hold.
                            if (!pbAny) { pb = new Bounds(w, Vector3.zero); pbAny = true; }
                            else pb.Encapsulate(w);
                        }
            }
            foreach (Light src in prefab.GetComponentsInChildren<Light>(true))
            {
                GameObject lg = new GameObject("lantern light");
                lg.transform.SetParent(lit, false);
                lg.transform.localPosition = prefabRoot.InverseTransformPoint(src.transform.position);
                Light L = lg.AddComponent<Light>();
                L.type = src.type; L.color = src.color;
                // Each copied light reaches at least 8 m at an intensity of at least 1.2, and
                // casts no shadows.
                L.range = Mathf.Max(src.range, 8f); L.intensity = Mathf.Max(src.intensity, 1.2f);
                L.shadows = LightShadows.None; L.renderMode = src.renderMode;
                lights.Add(L);
            }
            foreach (ParticleSystem fx in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // A particle system is skipped when one of its ancestors under the prefab root is
                // also a particle system, because instantiating that ancestor already copies it as
                // a child.
                if (fx.transform.parent != null && fx.transform.parent.GetComponentInParent<ParticleSystem>() != null && fx.transform.parent.GetComponentInParent<ParticleSystem>().transform.IsChildOf(prefabRoot)) continue;
                GameObject copy = UnityEngine.Object.Instantiate(fx.gameObject, lit, false);
                copy.name = "lantern flame";
                copy.transform.localPosition = prefabRoot.InverseTransformPoint(fx.transform.position);
                copy.transform.localRotation = Quaternion.Inverse(prefabRoot.rotation) * fx.transform.rotation;
                // Everything but the transforms, particle systems and their renderers is destroyed
                // in the copy, leaving only the flame's look.
                foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                    if (!(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer)) UnityEngine.Object.Destroy(c);
                ParticleSystem ps = copy.GetComponent<ParticleSystem>();
                if (ps != null) flames.Add(ps);
            }
            // A prefab with no light still gets a warm point light, placed at the centre of the
            // copied box, or at the origin if no mesh was found.
            if (lights.Count == 0)
            {
                GameObject g = new GameObject("lantern light");
                g.transform.SetParent(lit, false);
                g.transform.localPosition = pbAny ? pb.center : Vector3.zero;
                Light L = g.AddComponent<Light>();
                L.type = LightType.Point; L.color = new Color(1f, 0.78f, 0.45f);
                L.range = 10f; L.intensity = 1.4f; L.shadows = LightShadows.None;
                lights.Add(L);
            }
            // Moves the copy so that the top centre of its box sits at (-0.81, 3.18), just under
            // the drop, whose lower end is at 3.30 - 0.11 = 3.19.
            lit.localPosition = new Vector3(-0.81f, 3.18f, 0f) - (pbAny ? new Vector3(pb.center.x, pb.max.y, pb.center.z) : Vector3.zero);
            _dkLampLights = lights.ToArray();
            // The starting intensities are kept so that the night factor always scales from them
            // and never compounds.
            _dkLampBase = new float[_dkLampLights.Length];
            for (int i = 0; i < _dkLampLights.Length; i++) _dkLampBase[i] = _dkLampLights[i].intensity;
            _dkLampFlames = flames.ToArray();
            _dkLampLit = true;
            // Forced, so the flames are set to the present hour at once rather than waiting for a
            // change.
            DalkeyLampByTime(true);
            return "a lantern on a post at the pier's end - a looks-only copy of the game's '" + prefab.name + "' (" + pieces + " part(s), " + _dkLampLights.Length + " light(s), " + flames.Count + " flame(s), " + (pbAny ? (pb.size.y.ToString("F2") + " m tall") : "its size unknown") + "), lit at night by the game's clock";
        }
        /// <summary>
        /// The night factor is clamp01((nightLerp - 0.10) / 0.4): a nightLerp of 0.30 gives 0.5,
        /// and 0.50 or more gives full strength. The lamp counts as lit above 0.02, that is, for a
        /// nightLerp above about 0.108. If there is no sun, or reading it throws, the factor stays
        /// 1 and the lamp burns fully.
        /// </summary>
        void DalkeyLampByTime(bool force)
        {
            if (_dkLampLights.Length == 0 && _dkLampFlames.Length == 0) return;
            float night = 1f;
            try { if (Sun.sun != null) night = Mathf.Clamp01((Sun.sun.GetNightLerp() - 0.10f) / 0.4f); }
            catch (Exception) { }
            bool lit = night > 0.02f;
            for (int i = 0; i < _dkLampLights.Length; i++)
                if (_dkLampLights[i] != null) { _dkLampLights[i].enabled = lit; _dkLampLights[i].intensity = _dkLampBase[i] * night; }
            if (lit != _dkLampLit || force)
            {
                foreach (ParticleSystem fx in _dkLampFlames)
                    if (fx != null)
                    {
                        // The object is switched on before Play. On the way out, particles are
                        // stopped and cleared before it is switched off, so no old sparks remain
                        // when it is lit again.
                        if (lit) { fx.gameObject.SetActive(true); fx.Play(true); }
                        else { fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); fx.gameObject.SetActive(false); }
                    }
                _dkLampLit = lit;
            }
        }

        /* Dalkey's larch wood: the wood is one single build, so a setting only marks a rebuild here, taken in the
           build's own turn (a click never builds) */
        void BindDkWood()
        {
            // Binds every wood setting under one section. The handler added below reacts only to
            // these entries.
            _dkWoodOn = Config.Bind("Dalkey Island larch wood", "Larch wood", true,
                "Bram's larch wood on Tamarack: about 2400 western larches and 400 Douglas firs in his marked area - the larches turning gold tree by tree in October and bare in winter, the firs green all year. Off: no trees.");
            _dkWoodThick = Config.Bind("Dalkey Island larch wood", "How thick (percent)", 100f,
                new ConfigDescription("How many of the wood's trees stand: 100 all of them (as thick as they will go); less thins the wood evenly - lower it if the frame rate drops near the island.",
                    new AcceptableValueRange<float>(10f, 100f)));
            // The choices come from DkSeasonNames, and DkWoodDay turns the chosen name into a day.
            _dkWoodSeason = Config.Bind("Dalkey Island larch wood", "Season shown", "By the calendar",
                new ConfigDescription("By the calendar: the larches follow the year (the Climate mod's, as the farms do). The others show that season now, to look at.",
                    new AcceptableValueList<string>(DkSeasonNames)));
            _dkWoodShadows = Config.Bind("Dalkey Island larch wood", "Trees cast shadows", true, "The near trees cast shadows (the far ones never do). Off: a little faster.");
            _dkWoodNearM = Config.Bind("Dalkey Island larch wood", "Full trees within (m)", 70f,
                new ConfigDescription("How far off the larches are drawn whole (their boughs' stems and shadows too); beyond, a lighter copy of each. More: finer from further off, but slower near the island.", new AcceptableValueRange<float>(LhNearReach, 400f)));
            _dkWoodFarM = Config.Bind("Dalkey Island larch wood", "Seen out to (m)", 3000f,
                new ConfigDescription("How far off the wood's lighter copy is still drawn; nothing beyond (the sea's haze hides it about there in fair weather). The wood is built once you come within this and 600 m more of the island's middle.", new AcceptableValueRange<float>(300f, 8000f)));
            Config.SettingChanged += delegate (object s, SettingChangedEventArgs e)
            {
                // These three need the wood built again, which is only marked here. The season
                // sets _dkWoodCal to -999, a value that neither a calendar day (0-364) nor a
                // season day (1000-1005) takes.
                if (e.ChangedSetting == _dkWoodOn || e.ChangedSetting == _dkWoodThick || e.ChangedSetting == _dkWoodShadows)
                    _dkWoodRebuild = true;
                if (e.ChangedSetting == _dkWoodSeason) _dkWoodCal = -999;
                /* the two distances need no rebuild - each drawn copy takes its band's edges straight away */
                if (e.ChangedSetting == _dkWoodNearM || e.ChangedSetting == _dkWoodFarM)
                {
                    // Each block's drawn copy gets the new reach straight away; any error in doing
                    // so is swallowed.
                    try { foreach (DkWoodBlock b in _dkWoodBlocks) FarSight.Change(b.lg, DkWoodReach()); } catch (Exception) { }
                }
            };
        }
        

        /* the Climate weather mod's game-days in its year */
        int DkYearLen()
        {
            if (!_dkClimateLooked)
            {
                _dkClimateLooked = true;
                try
                {
                    PluginInfo info;
                    // The entry is read through the Climate plugin's own Config. If the plugin or
                    // the entry is missing, or the lookup throws, _dkClimateYear is left unset.
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.raddude.climate", out info) && info != null && info.Instance != null
                        && info.Instance.Config.TryGetEntry<int>("Settings", "Days In A Year", out _dkClimateYear)) { }
                }
                catch (Exception) { }
            }
            // The year is 92 days without the Climate entry, and never shorter than 8.
            return Mathf.Max(8, _dkClimateYear != null ? _dkClimateYear.Value : 92);
        }
        /* the calendar day this year: the game's day, in its own year (the Climate mod's length) */
        int DkCalDay() { return DkCalOf(GameState.day); }
        int DkCalOf(int gameDay)
        {
            int yd = DkYearLen();
            // The double modulo keeps negative days in range: day -1 in a 92-day year gives ((-1 %
            // 92) + 92) % 92 = 91.
            int y = ((gameDay % yd) + yd) % yd;
            // A shorter year is stretched over the table and shifted by 354. With 92 days, day 0
            // lands on 354, and day 3 on floor(11.9) + 354 = 365, which wraps to 0. A 365-day year
            // is passed through unchanged.
            return yd == 365 ? y : ((Mathf.FloorToInt(y * 365f / yd) + 354) % 365); /* its own season stretched onto the table */
        }
        /// <summary>
        /// Keeps the part after the floor: 2.7 gives 0.7, and -0.3 also gives 0.7.
        /// </summary>
        static float Frac(float v) { return v - Mathf.Floor(v); }
        /* the stage shown on one trunk this day: 0 spring, 1 summer, 2 turning, 3 gold, 4 bronze, 5 bare, 6 fir.
           Each larch's own turn shifts its dates, so the trees do not change together. */
        static int DkLarchStage(DkLarch t, int c)
        {
            if (t.kind == 'f') return 6;                       /* Douglas fir: green all year */
            float p = t.turn;
            float gs = 104f + 10f * p;                         /* needles out */
            float ge = 146f + 12f * p;                         /* summer */
            float gd = 274f + 20f * p;                         /* gold */
            float gt = gd - 12f;                               /* turning */
            float gee = gd + 16f + 6f * Frac(p * 7.31f);       /* bronze */
            float gb = gee + 10f + 6f * Frac(p * 3.17f);       /* needles off */
            // The bare stage runs from leaf-fall round the table's end until the needles come out
            // again.
            if (c >= gb || c < gs) return 5;                   /* bare */
            if (c < ge) return 0;
            if (c < gt) return 1;
            if (c < gd) return 2;
            if (c < gee) return 3;
            return 4;
        }
        /* the day a build is drawn from: the calendar's, or a season chosen to look at.
           a season day is 1000+ (spring 1000 - bare 1005) - which a game day never is */
        int DkWoodDay()
        {
            // Names without a case of their own, including the default "By the calendar", fall
            // through to the calendar's day; so does a null setting, via the first season name.
            switch (_dkWoodSeason != null ? _dkWoodSeason.Value : DkSeasonNames[0])
            {
                case "Spring": return 1000;
                case "Summer": return 1001;
                case "Turning": return 1002;
                case "Gold": return 1003;
                case "Bronze": return 1004;
                case "Bare": return 1005;
                /* mid October: several stages at once */
                case "Mid October": return 288;
                default: return DkCalDay(); /* the calendar's own */
            }
        }
        /* the stage of a trunk on a day chosen to look at: a season is 1000 plus its stage; a game day is the calendar's own */
        static int DkStageOn(DkLarch t, int day)
        {
            // Days below 1000 are worked out per tree. A season day hands every larch the same
            // stage: 1003 gives 3, gold.
            if (day < 1000) return DkLarchStage(t, day);
            return t.kind == 'f' ? 6 : (day - 1000);           /* the firs are green whichever season is asked; the larches, their stage there */
        }
        /* the atlas cell shown: a snowy top shows the snow cells (7 bare larch, 8 fir) */
        static int DkShown(int stage, bool top, bool snow)
        {
            // Only a snowy top changes cell: a fir shows 8 and a bare larch shows 7; every other
            // stage keeps its own cell.
            if (snow && top) { if (stage == 6) return 8; if (stage == 5) return 7; }
            return stage;
        }
        /* the atlas's own pixel of a template UV in a stage's cell (inset so a filtering edge stays inside) */
        static Vector2 DkCell(int stage, Vector2 b)
        {
            // Four cells to a row: stage 6 is column 2, row 1, and stage 8 is column 0, row 2. A
            // UV from 0 to 1 lands between 0.4% and 99.6% of the cell, away from its edges.
            int col = stage % 4, row = stage / 4;
            return new Vector2(col * CabP + CabP * (0.004f + 0.992f * b.x), row * CabP + CabP * (0.004f + 0.992f * b.y));
        }
        /* linear to the sRGB byte the renderer blends in */
        static Color32 Gam(Color lin, byte a) { return new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.LinearToGammaSpace(lin.r) * 255f), 0, 255), (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.LinearToGammaSpace(lin.g) * 255f), 0, 255), (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.LinearToGammaSpace(lin.b) * 255f), 0, 255), a); }
    }
}
