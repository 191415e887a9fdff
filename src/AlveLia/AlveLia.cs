using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using AlveLia;

namespace AlveLia
{
    /// <summary>
    /// keeps falling weather out of the indoor rooms other mods track: the game's
    /// rain, Better Storms' precipitation when that mod is present, and any particle
    /// system another mod hands in. Particles inside a tracked room's colliders near
    /// the camera are removed each frame.
    /// </summary>
    internal sealed class IndoorWeather : MonoBehaviour
    {
        private static IndoorWeather _me;
        private static readonly List<Component> _owners = new List<Component>();                 // a tracked room
        private static readonly Dictionary<Component, Collider[]> _cols = new Dictionary<Component, Collider[]>();
        private static readonly List<ParticleSystem> _extra = new List<ParticleSystem>();        // falling weather another mod hands us
        private readonly List<Collider> _near = new List<Collider>();   // the room colliders near the player, for this moment
        private readonly List<ParticleSystem> _falls = new List<ParticleSystem>();
        private readonly Dictionary<ParticleSystem, ParticleSystem.Particle[]> _buf =
            new Dictionary<ParticleSystem, ParticleSystem.Particle[]>();
        private Bounds _nearBox;
        private float _nextNear;
        private float _nextFind;
        private bool _toldFound;
        private bool _toldWork;
        private Type _bsType;
        private bool _bsLooked;
        private System.Reflection.FieldInfo _rainsField;

        internal static System.Action<string> Log;
        internal static int Removed;

        /// Track / Untrack: a room coming and going, by the object that stands for it
        /// and its own colliders (looked up once, kept until told to drop).
        internal static void Track(Component owner)
        {
            if (owner == null) return;
            // Colliders are read once here. Colliders added to the room later are seen only if
            // Track is called again, which replaces the array.
            _cols[owner] = owner.GetComponents<Collider>();
            if (!_owners.Contains(owner)) _owners.Add(owner);
        }
        internal static void Untrack(Component owner)
        {
            if (owner == null) return;
            _owners.Remove(owner);
            _cols.Remove(owner);
        }
        /// AddFall: a particle system that falls in the open is kept out of the rooms
        /// like the game's rain.
        internal static void AddFall(ParticleSystem ps)
        {
            if (ps != null && !_extra.Contains(ps)) _extra.Add(ps);
            // Setting this to zero makes the next Work pass that finds a room near run FindFalls
            // at once.
            if (_me != null) _me._nextFind = 0f;           // the next look finds it at once
        }

        internal static void Ensure(GameObject host, System.Action<string> log)
        {
            if (_me != null || host == null) return;
            Log = log;
            _me = host.GetComponent<IndoorWeather>() ?? host.AddComponent<IndoorWeather>();
        }

        private void LateUpdate()
        {
            try { Work(); }
            catch (Exception e) { if (!_toldWork) { _toldWork = true; if (Log != null) Log("indoor weather - " + e.Message); } }
        }

        private void Work()
        {
            if (_owners.Count == 0 || !GameState.playing) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 p = cam.transform.position;
            // twice a second, the room colliders near the player, kept in a list with
            // the bounds that cover them all - a particle is tested against that first
            if (Time.unscaledTime >= _nextNear)
            {
                _nextNear = Time.unscaledTime + 0.5f;
                _near.Clear();
                bool any = false;
                // The list is walked backwards so RemoveAt does not skip the next room.
                for (int i = _owners.Count - 1; i >= 0; i--)
                {
                    Component o = _owners[i];
                    if (o == null) { _owners.RemoveAt(i); continue; }   // the room is gone
                    Collider[] cs;
                    if (!_cols.TryGetValue(o, out cs) || cs == null) continue;
                    foreach (Collider c in cs)
                    {
                        if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                        Bounds b = c.bounds;
                        // 3600 is 60 squared, because SqrDistance returns the squared distance.
                        if (b.SqrDistance(p) > 3600f) continue;       // 60 m away
                        _near.Add(c);
                        // The first bounds seeds the box. Encapsulating into a default Bounds
                        // would also take in the world origin.
                        if (!any) { _nearBox = b; any = true; }
                        else _nearBox.Encapsulate(b);
                    }
                }
            }
            // _near is refreshed only twice a second, so between refreshes the last list is
            // reused. With no room near, FindFalls does not run either.
            if (_near.Count == 0) return;                            // no room in reach
            if (Time.unscaledTime >= _nextFind) { _nextFind = Time.unscaledTime + 3f; FindFalls(); }
            foreach (ParticleSystem ps in _falls)
            {
                if (ps == null || !ps.gameObject.activeInHierarchy) continue;
                int n = ps.particleCount;
                if (n == 0) continue;
                ParticleSystem.Particle[] buf;
                if (!_buf.TryGetValue(ps, out buf) || buf.Length < n)
                {
                    // The buffer is sized to maxParticles so a growing count does not reallocate
                    // every frame. For example, 200 live particles with a maximum of 1000 give a
                    // buffer of 1000.
                    buf = new ParticleSystem.Particle[Mathf.Max(n, ps.main.maxParticles)];
                    _buf[ps] = buf;
                }
                // n becomes the number actually copied, which can differ from particleCount read
                // above.
                n = ps.GetParticles(buf);
                var main = ps.main;
                Transform sim = null;
                // Particle positions are in the system's simulation space. Local and Custom are
                // turned into world points here, and World leaves sim null. A Custom system with
                // no transform set is treated as World.
                if (main.simulationSpace == ParticleSystemSimulationSpace.Local) sim = ps.transform;
                else if (main.simulationSpace == ParticleSystemSimulationSpace.Custom) sim = main.customSimulationSpace;
                int keep = 0;
                for (int i = 0; i < n; i++)
                {
                    Vector3 w = buf[i].position;
                    if (sim != null) w = sim.TransformPoint(w);
                    if (_nearBox.Contains(w) && InsideAny(w)) continue;  // inside a room: gone
                    // This compacts the kept particles in place and keeps their order. keep never
                    // passes i, so nothing unread is overwritten.
                    if (keep != i) buf[keep] = buf[i];
                    keep++;
                }
                // SetParticles is called only when something was removed.
                if (keep < n) { ps.SetParticles(buf, keep); Removed += n - keep; }
            }
        }

        /// the point, against every near collider: a box collider by its own box, a
        /// convex or non-mesh collider by the closest point on it.
        private bool InsideAny(Vector3 p)
        {
            foreach (Collider c in _near)
            {
                if (c == null) continue;
                if (!c.bounds.Contains(p)) continue;
                var box = c as BoxCollider;
                if (box != null)
                {
                    // InverseTransformPoint undoes the collider's scale too, so the point compares
                    // directly with the unscaled size.
                    Vector3 lp = box.transform.InverseTransformPoint(p) - box.center;
                    Vector3 h = box.size * 0.5f;
                    if (Mathf.Abs(lp.x) <= h.x && Mathf.Abs(lp.y) <= h.y && Mathf.Abs(lp.z) <= h.z) return true;
                    continue;
                }
                var mesh = c as MeshCollider;
                if (mesh == null || mesh.convex)
                {
                    // the point is inside when the closest point on the collider is the point itself
                    if ((c.ClosestPoint(p) - p).sqrMagnitude < 1e-6f) return true;
                }
                // a concave mesh collider is not tested
            }
            return false;
        }

        private void FindFalls()
        {
            _falls.Clear();
            foreach (Rain r in UnityEngine.Object.FindObjectsOfType<Rain>())
            {
                if (_rainsField == null)
                    _rainsField = typeof(Rain).GetField("rains",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                var arr = _rainsField != null ? _rainsField.GetValue(r) as ParticleSystem[] : null;
                if (arr == null) continue;
                foreach (ParticleSystem ps in arr)
                    if (ps != null && !_falls.Contains(ps)) _falls.Add(ps);
            }
            // Loaded assemblies are searched once only. If Better Storms loads after the first
            // look, it is not found.
            if (!_bsLooked)
            {
                _bsLooked = true;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                { try { var t = asm.GetType("BetterStorm.IndoorPrecipitationExclusion", false); if (t != null) { _bsType = t; break; } } catch (Exception) { } }
            }
            if (_bsType != null)
            {
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(_bsType))
                {
                    var ps = (o as Component) != null ? ((Component)o).GetComponent<ParticleSystem>() : null;
                    if (ps != null && !_falls.Contains(ps)) _falls.Add(ps);
                }
            }
            // Destroyed particle systems compare equal to null and are dropped here.
            _extra.RemoveAll(p => p == null);
            foreach (ParticleSystem ps in _extra)        // another mod's falling weather, in the open
                if (!_falls.Contains(ps)) _falls.Add(ps);
            // buffers of systems that are gone or no longer worked are dropped
            var gone = new List<ParticleSystem>();
            foreach (ParticleSystem ps in _buf.Keys)
                if (ps == null || !_falls.Contains(ps)) gone.Add(ps);
            foreach (ParticleSystem ps in gone) _buf.Remove(ps);
            if (!_toldFound && Log != null) { _toldFound = true;
                Log("indoor weather: near one of our rooms - " + _falls.Count +
                    " falling weather system(s) kept out of " + _near.Count + " indoor zone(s) here (the game's rain" +
                    (_bsType != null ? ", Better Storms' snow and rain" : "; Better Storms not in") + ").");
            }
        }
    }
}

namespace AlveLia
{
    /// <summary>
    /// the game's own window glass on our windows (or whatever material asks, by
    /// name): once the game's material is in memory it is copied, and every followed
    /// material takes its shader, properties, keywords and render queue. Until then
    /// what asks keeps its own glass. Meshes that carry a turned material and have no
    /// UVs or tangents are given them, once per mesh.
    /// </summary>
    public static class GameGlass
    {
        public const string OldAnkh = "glass window transparent";          // the game's own window glass
        public const string Clearer = "glass window transparent cleaner";  // the game's cleaner window glass
        public const float MetresPerRepeat = 0.4f;                         // the pattern's repeat, as reported in the log
        private static UnityEngine.Material _src;
        private static readonly List<Followed> _all = new List<Followed>();
        private static readonly HashSet<int> _meshesSeen = new HashSet<int>();
        private static System.Action<string> _log;
        private static string _want = OldAnkh;
        private static float _nextLook, _scanAt = -1f, _scanAgainAt = -1f;
        private static bool _said, _saidNone;
        private static int _looks;

        /// Want: set the material name to copy before any window asks (default
        /// OldAnkh); an empty name turns the copying off.
        public static void Want(string materialName) { _want = materialName ?? ""; }

        /// Follow: a window material to be turned into the game's glass - at once if
        /// the game's is already found, else when it is; returns null for no material,
        /// else the material itself.
        public static UnityEngine.Material Follow(UnityEngine.Material m)
        {
            if (m == null) return null;
            Followed f = null;
            // Walking backwards lets destroyed materials be removed while the list also looks for
            // an existing entry for m.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                if (_all[i].m == null) _all.RemoveAt(i);
                else if (_all[i].m == m) f = _all[i];
            }
            if (f == null) { f = new Followed { m = m }; _all.Add(f); }
            if (!f.done && _src != null) Turn(f);       // the game's was already found
            // Each Follow moves both scans later, so a burst of windows is looked over once, after
            // the last of them.
            _scanAt = Time.unscaledTime + 1.5f;         // the panes are looked over soon
            _scanAgainAt = Time.unscaledTime + 8f;      // and once more, for a window made later
            return m;
        }

        /// Ensure: a runner in the host that looks on now and then, while a window follows.
        public static void Ensure(UnityEngine.GameObject host, System.Action<string> log)
        {
            _log = log;
            if (host != null && host.GetComponent<GameGlassRunner>() == null) host.AddComponent<GameGlassRunner>();
        }

        /// Tick: called every frame (the runner's Update).
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            // An empty name stops all looking and turning.
            if (string.IsNullOrEmpty(_want)) return;
            if (_src == null && _all.Count > 0 && now >= _nextLook)
            {
                // Looks happen every 4 s. The message at 30 looks comes after about two minutes,
                // and only once.
                _nextLook = now + 4f; _looks++;
                try
                {
                    foreach (UnityEngine.Material m in Resources.FindObjectsOfTypeAll<UnityEngine.Material>())
                        if (m != null && m.name == _want && m.shader != null)
                        {
                            // A copy is kept, so the followed materials still have a source if the
                            // game's own material later goes.
                            _src = new UnityEngine.Material(m) { name = _want + " (kept by " + typeof(GameGlass).Assembly.GetName().Name + ")" };
                            break;
                        }
                }
                catch (Exception) { }
                // Every material waiting so far is turned at once, and the panes are looked over
                // 0.5 s and 6 s later.
                if (_src != null) { foreach (Followed f in _all) if (!f.done && f.m != null) Turn(f); _scanAt = now + 0.5f; _scanAgainAt = now + 6f; }
                else if (_looks == 30 && !_saidNone)
                { _saidNone = true; if (_log != null) _log("the game's window glass '" + _want + "' is not in memory yet (looked " + _looks + " times) - our windows keep their own glass until it is."); }
            }
            if (_src != null && ((_scanAt > 0f && now >= _scanAt) || (_scanAgainAt > 0f && now >= _scanAgainAt)))
            {
                // Only one pending scan is cleared per frame. When both are due, the first runs
                // now and the second runs on the next frame.
                if (_scanAt > 0f && now >= _scanAt) _scanAt = -1f; else _scanAgainAt = -1f;
                try { Panes(); }
                catch (Exception e) { if (_log != null) _log("the window panes could not be looked over - " + e.Message); }
            }
        }

        private static void Turn(Followed f)
        {
            try
            {
                string nm = f.m.name;
                f.m.shader = _src.shader;
                f.m.CopyPropertiesFromMaterial(_src);
                f.m.shaderKeywords = _src.shaderKeywords;
                f.m.renderQueue = _src.renderQueue;
                f.m.SetOverrideTag("RenderType", "Transparent");
                // The material keeps its own name after taking the game's look.
                f.m.name = nm;
                // With the tiling at 2.5 and the UVs laid in model units by Panes, one repeat
                // covers 1 / 2.5 = 0.4 units, which is the MetresPerRepeat the log reports.
                float tiling = 2.5f; f.m.mainTextureScale = new Vector2(tiling, tiling);
                f.done = true;
                if (!_said)
                {
                    _said = true;
                    if (_log != null)
                        _log("our windows' glass is now the game's own '" + _want + "' (the Standard shader, tint " + _src.color +
                        ", its crinkle the normal map '" + (_src.HasProperty("_BumpMap") && _src.GetTexture("_BumpMap") != null ? _src.GetTexture("_BumpMap").name : "none") +
                        "'), one repeat to " + MetresPerRepeat.ToString("F1") + " m.");
                }
            }
            catch (Exception e) { f.done = true; if (_log != null) _log("a window glass could not be turned into the game's - " + e.Message + " (it keeps its own look)"); }
        }

        /// Panes: meshes drawn with a turned material are given UVs and tangents where
        /// they have none - once per mesh, and only readable meshes with a single material.
        private static void Panes()
        {
            var mine = new HashSet<UnityEngine.Material>();
            foreach (Followed f in _all) if (f.done && f.m != null) mine.Add(f.m);
            if (mine.Count == 0) return;
            int readied = 0, tangented = 0, left = 0;
            foreach (MeshRenderer r in Resources.FindObjectsOfTypeAll<MeshRenderer>())
            {
                if (r == null) continue;
                Material[] ms = r.sharedMaterials;
                bool with = false;
                for (int i = 0; i < ms.Length; i++)
                    if (ms[i] != null && mine.Contains(ms[i])) { with = true; break; }
                if (!with) continue;
                var mf = r.GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                // The mesh is marked seen before the checks below. A mesh shared by many
                // renderers, or one that is skipped, is looked at only once.
                if (mesh == null || !_meshesSeen.Add(mesh.GetInstanceID())) continue;
                // Meshes that cannot be read, or that are drawn with more than one material, are
                // counted in left and not changed.
                if (!mesh.isReadable || ms.Length != 1) { left++; continue; }
                Vector3[] v = mesh.vertices, n = mesh.normals;
                Vector2[] uv = mesh.uv;
                if (uv == null || uv.Length != v.Length)
                {
                    uv = new Vector2[v.Length];
                    for (int i = 0; i < v.Length; i++)
                    {
                        // Without usable normals every vertex is projected onto the XY plane.
                        Vector3 nn = (n == null || n.Length != v.Length) ? Vector3.forward : n[i];
                        float ax = Mathf.Abs(nn.x), ay = Mathf.Abs(nn.y), az = Mathf.Abs(nn.z);
                        // projected onto the plane the normal faces most
                        uv[i] = (ay >= ax && ay >= az) ? new Vector2(v[i].x, v[i].z)
                              : (ax >= az) ? new Vector2(v[i].z, v[i].y)
                              :              new Vector2(v[i].x, v[i].y);
                    }
                    mesh.uv = uv;
                    readied++;
                }
                Vector4[] tg = mesh.tangents;           // computed from the UVs
                if (tg == null || tg.Length != v.Length)
                {
                    // RecalculateTangents needs normals as well as UVs, so missing normals are
                    // made first.
                    if (n == null || n.Length != v.Length) mesh.RecalculateNormals();
                    mesh.RecalculateTangents();
                    tangented++;
                }
            }
            if (readied > 0 || tangented > 0)
                if (_log != null) _log("window panes made ready for the crinkled glass: " + readied + " given picture places, " + tangented + " given tangents" + (left > 0 ? "; " + left + " left as their models made them" : "") + ".");
        }

        private sealed class Followed { public UnityEngine.Material m; public bool done; }
    }

    /// <summary>
    /// runs GameGlass's look-ups every frame.
    /// </summary>
    public sealed class GameGlassRunner : UnityEngine.MonoBehaviour
    {
        private void Update()
        {
            try { GameGlass.Tick(); }
            catch (Exception) { }
        }
    }
}

namespace AlveLia
{
    /// <summary>
    /// a boat with a mooring rope saved tied (lying in the shifting world, not moored,
    /// not held) is kept kinematic after the game's own BoatHorizon update: while its
    /// island is not loaded, and then until its mooring is there - at most MaxHold
    /// seconds. Once no such rope is left, the hold ends.
    /// </summary>
    internal static class DockHold
    {
        internal const string HarmonyId = "com.alsatra.shared.dockhold";
        internal const float MaxHold = 90f;                 // a boat whose mooring never comes is not held for good

        private static Func<bool> _on;
        private static System.Action<string> _log;
        private static readonly Dictionary<Rigidbody, float> _since = new Dictionary<Rigidbody, float>();
        private static readonly HashSet<Rigidbody> _holding = new HashSet<Rigidbody>();   // the ones the log is about, so the game's repeated calls do not repeat the line

        internal static string Arm(Func<bool> on, System.Action<string> log)
        {
            var m = AccessTools.Method(typeof(BoatHorizon), "UpdateKinematic");
            if (m == null)
                return "the dock hold NOT fitted - BoatHorizon.UpdateKinematic was not found (a game update?)";
            var info = Harmony.GetPatchInfo(m);
            // Every mod sharing HarmonyId checks here, so the postfix is fitted once however many
            // of them load.
            if (info != null)
                foreach (Patch p in info.Postfixes)
                    if (p.owner == HarmonyId)
                        return "the dock hold is fitted by another of our mods (its F1 switch counts)";
            _on = on; _log = log;
            // A postfix runs after the game's own UpdateKinematic, so the kinematic flag set below
            // wins over the game's for this frame.
            new Harmony(HarmonyId).Patch(m, postfix: new HarmonyMethod(typeof(DockHold), "Post"));
            return "the dock hold fitted - a boat whose mooring rope was saved tied is kept still until its mooring is there (at most " + MaxHold.ToString("F0") + " s)";
        }

        /// <summary>
        /// Harmony fills ___rigidbody from the instance's private rigidbody field.
        /// </summary>
        private static void Post(BoatHorizon __instance, Rigidbody ___rigidbody)
        {
            // Errors are swallowed so the game's own boat update goes on regardless.
            try { Check(__instance, ___rigidbody); }
            catch (Exception) { }
        }

        private static void Check(BoatHorizon h, Rigidbody rb)
        {
            if (h == null || rb == null) return;
            // When switched off, all timers and log state are dropped. The game's own update then
            // decides the kinematic flag.
            if (_on != null && !_on()) { if (_since.Count > 0) { _since.Clear(); _holding.Clear(); } return; }
            Transform boat = h.transform.parent;
            if (boat == null) return;
            bool ropeIn = false;
            var ropes = boat.GetComponent<BoatMooringRopes>();
            // A rope counts as saved tied when it lies directly under the shifting world, is not
            // moored and is not held.
            if (ropes != null && ropes.ropes != null && Refs.shiftingWorld != null)
                foreach (PickupableBoatMooringRope r in ropes.ropes)
                    if (r != null && r.transform.parent == Refs.shiftingWorld && !r.IsMoored() && r.held == null) { ropeIn = true; break; }
            if (!ropeIn)
            {
                float since;
                if (_since.TryGetValue(rb, out since))
                {
                    _since.Remove(rb);
                    // The release line is logged only for a boat whose hold was logged.
                    if (_holding.Remove(rb)) Say("'" + boat.name + "' let go - its mooring rope is on its mooring (held " + (Time.time - since).ToString("F1") + " s).");
                }
                return;
            }
            // While loading, paused or far from the player, the timer is dropped. Its next hold
            // starts from zero.
            if (GameState.currentlyLoading || !GameState.playing || !h.closeToPlayer) { _since.Remove(rb); _holding.Remove(rb); return; }
            // While the island is not loaded, the timer is dropped, so MaxHold counts only from
            // the moment the island is near. Until then the boat is held for as long as it takes.
            if (!IslandLoad.NearAt(boat.position)) { _since.Remove(rb); if (!rb.isKinematic) rb.isKinematic = true; if (_holding.Add(rb)) Say("'" + boat.name + "' held still - a mooring rope saved tied waits for its island to load (its dock is built then)."); return; }
            float s;
            // Time.time is scaled game time, so time spent paused does not count toward MaxHold.
            if (!_since.TryGetValue(rb, out s)) { s = Time.time; _since[rb] = s; }
            // After MaxHold the entry in _since is kept, so the boat stays released. It is held
            // again only once a reset below, or the switch, clears its timer.
            if (Time.time - s > MaxHold)
            {
                if (_holding.Remove(rb)) Say("'" + boat.name + "' let go after " + MaxHold.ToString("F0") + " s - its rope's mooring never came (a dock switched off or gone?); the rope is left lying where it was tied, as the game leaves it.");
                return;
            }
            if (!rb.isKinematic) rb.isKinematic = true;
            if (_holding.Add(rb)) Say("'" + boat.name + "' held still - a mooring rope saved tied waits for its mooring (our docks are built after the game lets boats go).");
        }

        /// <summary>
        /// A failing logger never reaches the boat update.
        /// </summary>
        private static void Say(string s) { try { if (_log != null) _log(s); } catch (Exception) { } }
    }
}

namespace AlveLia
{
    using BepInEx.Configuration;

    /// <summary>
    /// the block of save numbers our mods keep their houses in, 1200 to 1399 - above the
    /// game's own - and the game's save table (SaveLoadManager's objects, indexed by save
    /// number) made long enough to hold it. Until the table is grown, a house numbered in
    /// the block is outside it and cannot be saved.
    /// </summary>
    internal static class SaveBlock
    {
        internal const int Lowest = 1200, Highest = 1399;

        private static FieldInfo _table;
        private static bool _looked;

        /// <summary>
        /// An F1 setting holding the save number `what` is kept under, limited to the block.
        /// The number must be fresh - one nothing else in the game or another mod saves under.
        /// </summary>
        internal static ConfigEntry<int> Fresh(ConfigFile cfg, string section, string key, int number, string what)
        {
            return cfg.Bind(section, key, number, new ConfigDescription(
                "The number " + what + " is kept under in the game's save (" + Lowest + " to " + Highest
                + ", a block above the game's own). Change it only when another mod uses the same number, "
                + "and before a new game: what a save holds under the old number stays there. Read when the game starts.",
                new AcceptableValueRange<int>(Lowest, Highest)));
        }

        /// <summary>
        /// Grows the save table to hold every number of the block, keeping what it holds.
        /// False while there is no SaveLoadManager yet, or when its table cannot be found.
        /// Cheap once grown, so it may be called before every use of the table.
        /// </summary>
        internal static bool EnsureTable()
        {
            SaveLoadManager m = SaveLoadManager.instance;
            if (m == null) return false;
            SaveableObject[] t = m.GetCurrentObjects();
            if (t != null && t.Length > Highest) return true;
            FieldInfo f = Table();
            if (f == null) return false;
            var grown = new SaveableObject[Highest + 1];
            if (t != null) Array.Copy(t, grown, t.Length);
            f.SetValue(m, grown);
            return true;
        }

        // The table's private field: "currentObjects", or else the manager's one array of
        // saveable objects.
        private static FieldInfo Table()
        {
            if (_looked) return _table;
            _looked = true;
            FieldInfo f = AccessTools.Field(typeof(SaveLoadManager), "currentObjects");
            if (f == null || f.FieldType != typeof(SaveableObject[]))
            {
                f = null;
                foreach (FieldInfo c in typeof(SaveLoadManager).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (c.FieldType == typeof(SaveableObject[])) { f = c; break; }
            }
            _table = f;
            return f;
        }
    }
}
