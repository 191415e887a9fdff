/*
 * Tracks whether the player is within each island's load distance and builds frame-spreading
 * timing helpers on top of that. Poll runs at most once per frame and walks Refs.islands plus the
 * horizons first asked about through NearCount. Note counts each entry into range, per island in
 * _epoch and overall in NearTotal. TickNow and Due fire either on their timer or as soon as an
 * island comes near. BuildTurn allows one build per frame through AppDomain data, with a free
 * window after a load. IslandShowHide, attached by Join, shows or hides objects by distance,
 * starting from the game's own switcher state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlveLia
{
    internal static class IslandLoad
    {
        /// <summary>
        /// Optional message sink. While it is null, messages are dropped.
        /// </summary>
        internal static Action<string> Log;
        /// <summary>
        /// Last known near state of each horizon. _epoch counts how many times each horizon has
        /// come near.
        /// </summary>
        private static readonly Dictionary<IslandHorizon, bool> _wasNear
            = new Dictionary<IslandHorizon, bool>();
        private static readonly Dictionary<IslandHorizon, int> _epoch
            = new Dictionary<IslandHorizon, int>();
        /// <summary>
        /// Frame number of the last Poll. It keeps Poll to one pass per frame.
        /// </summary>
        private static int _polled = -1;
        /// <summary>
        /// Until this time, BuildTurn grants every request.
        /// </summary>
        private static float _freeUntil = -1f;
        /// <summary>
        /// Kept in AppDomain data rather than a static field, so any code in the domain using this
        /// key shares the same slot per frame.
        /// </summary>
        private const string TurnKey = "Alsatra.IslandLoad.BuildFrame";
        private static bool _loadPending;
        /// <summary>
        /// Incremented on every entry into range of any tracked island. It is never reset.
        /// </summary>
        internal static int NearTotal;
        /// <summary>
        /// Set when BuildTurn refuses a caller. TakeRefused reads and clears it.
        /// </summary>
        private static bool _refused;

        /// <summary>
        /// Returns null for an index out of range, a null entry, or any exception.
        /// </summary>
        internal static IslandHorizon Horizon(int idx)
        {
            try
            {
                if (Refs.islands != null && idx >= 0 && idx < Refs.islands.Length
                    && Refs.islands[idx] != null)
                    return Refs.islands[idx].GetComponent<IslandHorizon>();
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Searches from t itself upward, and the nearest horizon wins. A null t gives null.
        /// </summary>
        internal static IslandHorizon HorizonOf(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                IslandHorizon h = p.GetComponent<IslandHorizon>();
                if (h != null)
                    return h;
            }
            return null;
        }

        /// <summary>
        /// The comparison is strict, and a null horizon counts as far. InSight uses the same test
        /// with fullySunkDistance.
        /// </summary>
        internal static bool Near(IslandHorizon h)
        {
            return h != null && h.currentDistance < h.islandLoadDistance;
        }

        internal static bool Near(int idx)
        {
            return Near(Horizon(idx));
        }

        internal static bool Near(Transform t)
        {
            return Near(HorizonOf(t));
        }

        internal static bool InSight(IslandHorizon h)
        {
            return h != null && h.currentDistance < h.fullySunkDistance;
        }

        internal static bool InSight(int idx)
        {
            return InSight(Horizon(idx));
        }

        /// <summary>
        /// Picks the tracked island whose position is closest to p. It compares squared distances,
        /// which order the same as distances. It then asks whether that island is near. With no
        /// tracker list, or no live islands in it, the answer is true.
        /// </summary>
        internal static bool NearAt(Vector3 p)
        {
            IslandHorizon best = null;
            float bd = float.MaxValue;
            List<IslandHorizon> isl = null;
            try
            {
                isl = IslandDistanceTracker.instance != null ? IslandDistanceTracker.instance.islands : null;
            }
            catch (Exception) { }
            if (isl == null)
                return true;
            foreach (IslandHorizon h in isl)
            {
                if (h == null)
                    continue;
                float d = (h.GetPosition() - p).sqrMagnitude;
                if (d < bd)
                {
                    bd = d;
                    best = h;
                }
            }
            return best == null || Near(best);
        }

        internal static bool InSight(Transform t)
        {
            return InSight(HorizonOf(t));
        }

        /// <summary>
        /// A pending load opens a 4-second free window only once the game is playing and no longer
        /// loading. The extra list is walked backwards so removing destroyed horizons does not skip
        /// any.
        /// </summary>
        internal static void Poll()
        {
            if (_polled == Time.frameCount)
                return;
            _polled = Time.frameCount;
            if (_loadPending && GameState.playing && !GameState.currentlyLoading)
            {
                _loadPending = false;
                _freeUntil = Time.time + 4f;
            }
            if (Refs.islands == null)
                return;
            for (int i = 0; i < Refs.islands.Length; i++)
            {
                Transform t = Refs.islands[i];
                if (t == null)
                    continue;
                IslandHorizon h = t.GetComponent<IslandHorizon>();
                if (h == null)
                    continue;
                Note(h);
            }
            for (int i = _extra.Count - 1; i >= 0; i--)
            {
                if (_extra[i] == null)
                {
                    _extra.RemoveAt(i);
                    continue;
                }
                Note(_extra[i]);
            }
        }

        /// <summary>
        /// Only a change of state, or the first sighting, is recorded. Only entering range bumps
        /// the counters, and a first sighting while near counts as an entry. For example, the
        /// states far, near, far, near give an epoch of 2.
        /// </summary>
        private static void Note(IslandHorizon h)
        {
            bool nr = Near(h);
            bool was;
            if (!_wasNear.TryGetValue(h, out was) || was != nr)
            {
                _wasNear[h] = nr;
                if (nr)
                {
                    int k; _epoch.TryGetValue(h, out k); _epoch[h] = k + 1;
                    NearTotal++;
                    _nearFrame = Time.frameCount;
                }
            }
        }

        /// <summary>
        /// Returns true when the timer is due, when NearTotal has moved past the caller's seen
        /// value, when an island came near in the last two frames, or when a refusal is pending. On
        /// true it sets next to now plus every and stores NearTotal in seen. Taking the refusal
        /// clears it, so only the first caller afterwards is forced by it.
        /// </summary>
        internal static bool TickNow(ref float next, ref int seen, float every)
        {
            Poll();
            bool r = TakeRefused() || Time.frameCount - _nearFrame <= 2;
            if (Time.time < next && !r && seen == NearTotal)
                return false;
            next = Time.time + every;
            seen = NearTotal;
            return true;
        }

        /// <summary>
        /// A horizon missing from Refs.islands is added to _extra on its first query, so Poll
        /// tracks it from then on. Returns 0 for null or a horizon that was never near.
        /// </summary>
        internal static int NearCount(IslandHorizon h)
        {
            if (h == null)
                return 0;
            if (!_wasNear.ContainsKey(h))
            {
                if (!_extra.Contains(h))
                    _extra.Add(h);
                Note(h);
            }
            int k;
            _epoch.TryGetValue(h, out k);
            return k;
        }

        /// <summary>
        /// The per-island version of TickNow. For example, with every = 5, next = 10 and seen = 1,
        /// if that island's count becomes 2 at time 7, it returns true and sets next to 12 and seen
        /// to 2.
        /// </summary>
        internal static bool Due(ref float next, ref int seen, IslandHorizon h, float every)
        {
            Poll();
            int c = NearCount(h);
            if (Time.time < next && c == seen)
                return false;
            next = Time.time + every;
            seen = c;
            return true;
        }

        internal static bool Due(ref float next, ref int seen, int idx, float every)
        {
            return Due(ref next, ref seen, Horizon(idx), every);
        }

        /// <summary>
        /// Only marks the load. The free window starts at the first Poll where the game is playing
        /// and not loading.
        /// </summary>
        internal static void Loaded()
        {
            _loadPending = true;
        }

        /// <summary>
        /// Always grants while a load is pending, inside the free window, or when not playing.
        /// Otherwise the first caller in a frame stamps the frame number and is granted. Later
        /// callers in the same frame are refused and set _refused. If reading the key throws, the
        /// value stays null and the call is granted.
        /// </summary>
        internal static bool BuildTurn()
        {
            Poll();
            if (_loadPending || Time.time < _freeUntil || !GameState.playing)
                return true;
            int f = Time.frameCount;
            object d = null;
            try { d = AppDomain.CurrentDomain.GetData(TurnKey); } catch (Exception) { }
            if (d is int && (int)d == f)
            {
                _refused = true;
                return false;
            }
            try { AppDomain.CurrentDomain.SetData(TurnKey, f); } catch (Exception) { }
            return true;
        }

        internal static bool TakeRefused()
        {
            bool r = _refused;
            _refused = false;
            return r;
        }

        /// <summary>
        /// Looks for the island from the parent, not the object itself. A landmark follows
        /// fullySunkDistance, and anything else follows islandLoadDistance. The IslandShowHide is
        /// added to the horizon's object the first time it is needed.
        /// </summary>
        internal static bool Join(GameObject go, bool landmark)
        {
            if (go == null)
                return false;
            IslandHorizon h = HorizonOf(go.transform.parent);
            if (h == null)
            {
                if (Log != null)
                    Log("IslandLoad: '" + go.name
                        + "' is under no island - left shown.");
                return false;
            }
            IslandShowHide sh = h.GetComponent<IslandShowHide>();
            if (sh == null)
                sh = h.gameObject.AddComponent<IslandShowHide>();
            sh.Add(go, landmark);
            return true;
        }

        /// <summary>
        /// Removal also switches the object back on, through IslandShowHide.Remove.
        /// </summary>
        internal static void Leave(GameObject go)
        {
            if (go == null)
                return;
            IslandHorizon h = HorizonOf(go.transform.parent);
            if (h == null)
                return;
            IslandShowHide sh = h.GetComponent<IslandShowHide>();
            if (sh != null)
                sh.Remove(go);
        }

        private static readonly List<IslandHorizon> _extra = new List<IslandHorizon>();
        /// <summary>
        /// Starts far back so the two-frame window in TickNow is closed at startup.
        /// </summary>
        private static int _nearFrame = -100;
    }

    /// <summary>
    /// Holds two lists per island. Objects in _part follow islandLoadDistance and objects in _full
    /// follow fullySunkDistance. The flags hold the last distance state, and the Shown fields hold
    /// the active state that newly added objects take.
    /// </summary>
    internal sealed class IslandShowHide : MonoBehaviour
    {
        private readonly List<GameObject> _part = new List<GameObject>();
        private readonly List<GameObject> _full = new List<GameObject>();
        private IslandHorizon _h;
        private bool _partShown = true, _fullShown = true, _started;
        private bool _partFlag = true;
        private bool _fullFlag = true;
        /// <summary>
        /// Runs once, from Add or Update, whichever comes first. It reads the game's
        /// IslandPerformanceSwitcher by reflection, looking the fields up once for all instances,
        /// and turns the hidden flags into shown flags. It then samples the game's own lists so new
        /// objects match what is actually shown. If any of this throws, the state is forced from
        /// distance instead.
        /// </summary>
        private void Begin()
        {
            if (_started)
                return;
            _started = true;
            _h = GetComponent<IslandHorizon>();
            Component sw = GetComponent<IslandPerformanceSwitcher>();
            if (sw == null)
                return;
            try
            {
                if (!_fTried)
                {
                    _fTried = true;
                    Type st = typeof(IslandPerformanceSwitcher);
                    System.Reflection.BindingFlags any = System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                    _fPartFlag = st.GetField("partiallyHidden", any);
                    _fFullFlag = st.GetField("fullyHidden", any);
                    _fPartList = st.GetField("partialHideObjects", any);
                    _fFullList = st.GetField("fullHideObjects", any);
                }
                if (_fPartFlag != null)
                    _partFlag = !(bool)_fPartFlag.GetValue(sw);
                if (_fFullFlag != null)
                    _fullFlag = !(bool)_fFullFlag.GetValue(sw);
                _partShown = Sample(_fPartList, sw, _partFlag);
                _fullShown = Sample(_fFullList, sw, _fullFlag);
            }
            catch (Exception e)
            {
                if (IslandLoad.Log != null)
                    IslandLoad.Log("IslandLoad: the game's switch on '" + name
                        + "' not read (" + e.Message + ") - ours start from the distance.");
                Measure(true);
            }
        }
        private static System.Reflection.FieldInfo _fPartFlag;
        private static System.Reflection.FieldInfo _fFullFlag;
        private static System.Reflection.FieldInfo _fPartList;
        private static System.Reflection.FieldInfo _fFullList;
        private static bool _fTried;

        /// <summary>
        /// Returns the flag when the field is missing. Otherwise it returns the active state of the
        /// first non-null object in the game's list, or true for a missing or empty list.
        /// </summary>
        private static bool Sample(System.Reflection.FieldInfo f, Component game, bool flag)
        {
            if (f == null)
                return flag;
            List<GameObject> list = f.GetValue(game) as List<GameObject>;
            if (list != null)
                foreach (GameObject o in list)
                    if (o != null)
                        return o.activeSelf;
            return true;
        }

        /// <summary>
        /// Acts only when the distance state differs from the stored flag, or when forced. For
        /// example, the player leaving load distance flips part to false and hides every object in
        /// _part.
        /// </summary>
        private void Measure(bool force)
        {
            if (_h == null)
                return;
            bool part = _h.currentDistance < _h.islandLoadDistance;
            bool full = _h.currentDistance < _h.fullySunkDistance;
            if (force || part != _partFlag)
            {
                _partFlag = part;
                _partShown = part;
                Set(_part, part);
            }
            if (force || full != _fullFlag)
            {
                _fullFlag = full;
                _fullShown = full;
                Set(_full, full);
            }
        }

        /// <summary>
        /// Walks backwards so destroyed objects can be pruned during the pass.
        /// </summary>
        private static void Set(List<GameObject> list, bool on)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                GameObject o = list[i];
                if (o == null)
                    list.RemoveAt(i);
                else if (o.activeSelf != on)
                    o.SetActive(on);
            }
        }

        /// <summary>
        /// Begin and Measure run first so the shown state is current. Removing the object from both
        /// lists lets it switch lists without being listed twice.
        /// </summary>
        internal void Add(GameObject go, bool landmark)
        {
            Begin();
            Measure(false);
            _part.Remove(go);
            _full.Remove(go);
            (landmark ? _full : _part).Add(go);
            bool shown = landmark ? _fullShown : _partShown;
            if (go.activeSelf != shown)
                go.SetActive(shown);
        }

        /// <summary>
        /// Switches the object back on, so it is not left hidden once it is no longer managed.
        /// </summary>
        internal void Remove(GameObject go)
        {
            _part.Remove(go);
            _full.Remove(go);
            if (go != null && !go.activeSelf)
                go.SetActive(true);
        }

        /// <summary>
        /// Re-checks distance every frame. Objects change only when a threshold is crossed.
        /// </summary>
        private void Update()
        {
            Begin();
            Measure(false);
        }
    }
}
