using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
    /// <summary>
    /// A clickable piece of a door, casement, shutter, trapdoor or tent flap. Pieces belong to a
    /// named group, and a click swings every hinge of the group between its home turn and its
    /// other one. Where each group stands is kept in the save - a hatch under its ladder's key,
    /// as LadderRig keeps it, anything else under "MartelloTower.Leaf." and the group's name -
    /// and put back once after every load.
    /// </summary>
    public sealed class TowerLeaf : GoPointerButton
    {
        public string group;

        /// <summary>
        /// A group's hinges with their two turns (home, other: same index as hinges), where it
        /// stands (atOther), what it started at when built, and its pieces.
        /// </summary>
        public sealed class Group
        {
            public bool atOther;
            public readonly List<Transform> hinges = new List<Transform>();
            public readonly List<Quaternion> home = new List<Quaternion>();
            public readonly List<Quaternion> other = new List<Quaternion>();
            internal readonly List<TowerLeaf> pieces = new List<TowerLeaf>();
            internal bool start;
            internal int swungFrame = -1;   // one swing step a frame, however many pieces
            internal int epoch = -1;        // the load its saved place was last read for
        }

        public static readonly Dictionary<string, Group> Groups = new Dictionary<string, Group>();

        // A leaf swings 130 degrees a second: a door's 90 in about 0.7 s.
        private const float Swing = 130f;
        private const string KeyStem = "MartelloTower.Leaf.";
        private int _clickFrame = -1;

        public override void Start()
        {
            base.Start();
        }

        private static Group Find(string name)
        {
            Group g;
            if (!Groups.TryGetValue(name, out g)) { g = new Group(); Groups[name] = g; }
            return g;
        }

        /// <summary>A piece made clickable for its group (its group must be set first).</summary>
        public static void AddPiece(TowerLeaf piece)
        {
            if (piece == null || piece.group == null) return;
            Find(piece.group).pieces.Add(piece);
        }

        /// <summary>
        /// A hinge for the group: home is the turn it has now, other that turned further by
        /// `turn` about the hinge's own axes (as HatchTurn and the doors' yaw give it). The first
        /// hinge of a group sets where the group starts; later ones are put where it stands.
        /// </summary>
        public static void Register(string group, Transform hinge, Quaternion turn, bool startOpen)
        {
            if (group == null || hinge == null) return;
            Group g = Find(group);
            if (g.hinges.Count == 0) { g.atOther = startOpen; g.start = startOpen; }
            Quaternion home = hinge.localRotation;
            g.hinges.Add(hinge);
            g.home.Add(home);
            g.other.Add(home * turn);
            hinge.localRotation = g.atOther ? home * turn : home;
        }

        /// <summary>Forgets every group whose name starts with prefix (its building taken down).</summary>
        public static void ClearGroups(string prefix)
        {
            var gone = new List<string>();
            foreach (string k in Groups.Keys)
                if (prefix == null || k.StartsWith(prefix, StringComparison.Ordinal)) gone.Add(k);
            foreach (string k in gone) Groups.Remove(k);
        }

        public override void OnActivate() { Toggle(); }

        public override void OnActivate(GoPointer activatingPointer) { Toggle(); }

        // The use key on the wall tent's flap packs the tent into its chest.
        public override void OnAltActivate(GoPointer activatingPointer) { if (group == MartelloTowerPlugin.CtFlaps && MartelloTowerPlugin.Instance != null) MartelloTowerPlugin.Instance.TentPack(); }

        private void Toggle()
        {
            // The game may call both forms of OnActivate for one click.
            if (_clickFrame == Time.frameCount) return;
            _clickFrame = Time.frameCount;
            try
            {
                Group g;
                if (group == null || !Groups.TryGetValue(group, out g)) return;
                bool open = !g.atOther;
                // Light 1's main door (LhMainDoor's group) stays shut while the lighthouse is for sale.
                MartelloTowerPlugin p = MartelloTowerPlugin.Instance;
                if (open && group == "lh.1.door.main" && p != null && p.LhLocked)
                {
                    Note("Locked. The lighthouse is for sale - see the board on the door.");
                    return;
                }
                // A hatch with its ladder let down through it cannot shut.
                LadderRig rig;
                if (!open && LadderRig.ByTrap.TryGetValue(group, out rig) && rig != null && !rig.isStowed && !rig.locked)
                {
                    Note("The ladder stands in the hatch. Stow it from the top first.");
                    return;
                }
                g.atOther = open;
                Keep(group, g);
                if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
            }
            catch (Exception e)
            {
                if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogWarning("Tamarack: the " + description + " (" + group + ") - " + e.Message);
            }
        }

        private static void Keep(string name, Group g)
        {
            if (LadderRig.ByTrap.ContainsKey(name)) { LadderRig.KeepHatch(name, g.atOther); return; }
            if (GameState.modData == null) return;
            try { GameState.modData[KeyStem + name] = g.atOther ? "open" : "shut"; } catch (Exception) { }
        }

        // Once per load: the group put where the save has it, or where it started when the save
        // has nothing. A hatch under a ladder is left to LadderKeeper.
        private void Restore(Group g)
        {
            if (g.epoch == TowerFireplace.LoadEpoch || GameState.modData == null || GameState.currentlyLoading || !GameState.playing) return;
            g.epoch = TowerFireplace.LoadEpoch;
            if (LadderRig.ByTrap.ContainsKey(group)) return;
            string v;
            bool open = GameState.modData.TryGetValue(KeyStem + group, out v) && !string.IsNullOrEmpty(v) ? v == "open" : g.start;
            if (open == g.atOther) return;
            g.atOther = open;
            for (int i = 0; i < g.hinges.Count; i++)
                if (g.hinges[i] != null) g.hinges[i].localRotation = open ? g.other[i] : g.home[i];
        }

        private void Update()
        {
            Group g;
            if (group == null || !Groups.TryGetValue(group, out g) || g.swungFrame == Time.frameCount) return;
            g.swungFrame = Time.frameCount;
            try
            {
                Restore(g);
                // Each hinge turns towards where the group stands, at most Swing degrees a second.
                float step = Swing * Time.deltaTime;
                for (int i = 0; i < g.hinges.Count; i++)
                {
                    Transform h = g.hinges[i];
                    if (h == null) continue;
                    Quaternion want = g.atOther ? g.other[i] : g.home[i], now = h.localRotation;
                    float dot = Mathf.Min(1f, Mathf.Abs(now.x * want.x + now.y * want.y + now.z * want.z + now.w * want.w));
                    float left = 2f * Mathf.Acos(dot) * Mathf.Rad2Deg;
                    if (left < 0.01f) { if (dot < 1f) h.localRotation = want; continue; }
                    h.localRotation = Quaternion.Slerp(now, want, Mathf.Min(1f, step / left));
                }
            }
            catch (Exception) { }
        }

        private static void Note(string s)
        {
            try { if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification(s); } catch (Exception) { }
        }
    }

    /// <summary>
    /// A ladder with a down position and a stowed one. "stow" and "let down"
    /// swap between them, and where it was left is kept in the save.
    /// </summary>
    internal sealed class LadderRig
    {
        internal string name;          // "cellar ladder", for the log
        internal GameObject down;      // the ladder let down
        internal GameObject stowed;    // the ladder stowed
        internal GameObject cord;      // only while it is stowed
        internal string trapGroup;     // the hatch it rides, if any
        internal bool isStowed;        // as last seen
        /// <summary>
        /// While set, Apply hides all three pieces whatever isStowed says.
        /// </summary>
        internal bool locked;
        internal string saveKey;       // modData key

        internal static readonly Dictionary<string, LadderRig> ByTrap = new Dictionary<string, LadderRig>();

        internal void Keep()
        {
            if (string.IsNullOrEmpty(saveKey) || GameState.modData == null) return;
            try { GameState.modData[saveKey] = isStowed ? "stowed" : "down"; } catch (Exception) { }
        }

        // The hatch's save key: the "trap340" suffix is taken off, and an empty
        // stem becomes "hb".
        internal static string HatchKey(string trapGroup)
        {
            // For example, "hb.trap340" gives the stem "hb.", then "MartelloTower.Hatch.hb"; a
            // bare "trap340" gives an empty stem and the same key. trapGroup must not be null
            // here.
            string stem = trapGroup.EndsWith("trap340") ? trapGroup.Substring(0, trapGroup.Length - "trap340".Length) : trapGroup;
            return "MartelloTower.Hatch." + (stem.Length == 0 ? "hb" : stem.TrimEnd('.'));
        }

        internal static void KeepHatch(string trapGroup, bool open)
        {
            if (string.IsNullOrEmpty(trapGroup) || GameState.modData == null) return;
            try { GameState.modData[HatchKey(trapGroup)] = open ? "open" : "shut"; } catch (Exception) { }
        }

        // Puts the hatch this ladder rides back as it was saved.
        internal void RestoreHatch()
        {
            if (string.IsNullOrEmpty(trapGroup) || GameState.modData == null) return;
            TowerLeaf.Group g;
            if (!TowerLeaf.Groups.TryGetValue(trapGroup, out g)) return;

            string v;
            bool hasSave = GameState.modData.TryGetValue(HatchKey(trapGroup), out v) && !string.IsNullOrEmpty(v);
            // A lowered ladder always means an open hatch; with the ladder
            // stowed the hatch follows what was saved.
            bool open = !isStowed || !hasSave || v != "shut";
            // With no hatch entry, the state the hatch is left in is recorded. A stowed ladder then
            // leaves the hatch as shown, and a lowered one still forces it open.
            if (!hasSave)
            {
                KeepHatch(trapGroup, g.atOther || !isStowed);
                if (isStowed) return;
            }
            g.atOther = open;
            // home and other are indexed alongside hinges and must be at least as long; null
            // hinges are skipped.
            for (int i = 0; i < g.hinges.Count; i++)
                if (g.hinges[i] != null)
                    g.hinges[i].localRotation = open ? g.other[i] : g.home[i];
        }

        // ---- the state -------------------------------------------------

        // From the save, or - where there is none - from what is being shown.
        internal void Restore()
        {
            if (string.IsNullOrEmpty(saveKey) || GameState.modData == null) return;

            string v;
            if (!GameState.modData.TryGetValue(saveKey, out v) || string.IsNullOrEmpty(v))
            {
                // First load: record where it is, so every load after it is known.
                Keep();
                return;
            }

            // Only "stowed" counts as stowed; any other non-empty value lowers it.
            bool shouldBeStowed = v == "stowed";
            // If it already matches, nothing is shown again, and the hatch is left to
            // RestoreHatch.
            if (shouldBeStowed == isStowed) return;

            // Lowering one opens its hatch with it. That is applied before
            // Apply() so the first frame is right.
            TowerLeaf.Group g;
            // Stowing leaves the hatch alone, and the hatch entry is not written here.
            if (!shouldBeStowed && trapGroup != null && TowerLeaf.Groups.TryGetValue(trapGroup, out g)) g.atOther = true;
            isStowed = shouldBeStowed;
            Apply();
        }

        internal void Apply()
        {
            // Locked hides every piece; unlocking shows the one isStowed picks.
            if (down != null) down.SetActive(!locked && !isStowed);
            if (stowed != null) stowed.SetActive(!locked && isStowed);
            if (cord != null) cord.SetActive(!locked && isStowed);
        }

        // ---- "stow" / "let down" ----------------------------------------

        internal void Stow()
        {
            // If already stowed, there is no sound and no save write.
            if (isStowed) return;
            isStowed = true;
            Apply();
            Click();
            // The save is written last, after the shown pieces have changed.
            Keep();
        }

        internal void LetDown()
        {
            if (!isStowed) return;
            // The hatch has to be open for the ladder to have anything to rest on.
            TowerLeaf.Group g;
            if (trapGroup != null && TowerLeaf.Groups.TryGetValue(trapGroup, out g))
            {
                g.atOther = true;
                // Recorded as open so the hatch entry agrees with the lowered ladder.
                KeepHatch(trapGroup, true);
            }
            isStowed = false;
            Apply();
            Click();
            Keep();
        }

        internal void SetLocked(bool l)
        {
            // Setting the same value does not apply again.
            if (l == locked) return;
            locked = l;
            Apply();
        }

        private static void Click()
        {
            try { if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound(); }
            catch (Exception) { }
        }
    }

    /// <summary>Climb / +Alt on a ladder - up when at the bottom of it, down when at the top.</summary>
    internal sealed class TowerLadder : GoPointerButton
    {
        internal Transform tower;    // the structure it rides
        internal Vector3 topLocal;
        internal Vector3 bottomLocal;
        internal LadderRig rig;

        public override void Start()
        {
            base.Start();
        }

        internal bool AtTop()
        {
            CharacterController cc = Refs.charController;
            if (cc == null || tower == null) return false;
            Transform t = cc.transform;
            // The bottom of the controller's capsule, against the ladder's middle.
            float h = cc.height * Mathf.Abs(t.lossyScale.y);
            // The scaled capsule height is used: a height of 2 at scale 1 puts the feet 1 below
            // the centre.
            Vector3 feet = t.TransformPoint(cc.center) - Vector3.up * (h * 0.5f);
            // Above the ladder's midpoint counts as the top. With the bottom at 0 and the top at 6
            // the midpoint is 3, so feet at 4 are at the top.
            return tower.InverseTransformPoint(feet).y > (topLocal.y + bottomLocal.y) * 0.5f;
        }

        public override void OnUnactivate(GoPointer activatingPointer)
        {
            try
            {
                CharacterController cc = Refs.charController;
                // Does nothing while on a boat.
                if (cc == null || tower == null || GameState.currentBoat != null) return;

                Transform t = cc.transform;
                float h = cc.height * Mathf.Abs(t.lossyScale.y);
                Vector3 feet = t.TransformPoint(cc.center) - Vector3.up * (h * 0.5f);
                float y = tower.InverseTransformPoint(feet).y;
                float mid = (topLocal.y + bottomLocal.y) * 0.5f;
                // Feet above the midpoint go to the bottom, otherwise to the top, landing 0.05
                // above the end point.
                Vector3 target = tower.TransformPoint(y > mid ? bottomLocal : topLocal) + Vector3.up * 0.05f;
                // Measured from the feet, so the bottom of the capsule lands on the target.
                Vector3 delta = target - feet;

                bool on = cc.enabled;
                cc.enabled = false;   // a straight teleport into geometry can wedge the capsule
                t.position += delta;
                // Put back to what it was rather than forced on.
                cc.enabled = on;

                // What the player climbed with rides the same hand.
                PickupableItem held = activatingPointer != null ? activatingPointer.GetHeldItem() : null;
                if (held != null) held.transform.position += delta;

                if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
            }
            catch (Exception e)
            {
                if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogWarning("Tamarack: the ladder - " + e.Message);
            }
        }

        // At the top of the ladder, +Alt stows it. From the bottom it stays
        // where it is.
        public override void OnAltActivate(GoPointer activatingPointer)
        {
            try
            {
                if (rig == null) return;
                // From below it only shows a notice.
                if (!AtTop())
                {
                    if (NotificationUi.instance != null)
                        NotificationUi.instance.ShowNotification("The ladder is stowed from the top.");
                    return;
                }
                rig.Stow();
            }
            catch (Exception e)
            {
                if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogWarning("Tamarack: stowing the ladder - " + e.Message);
            }
        }
    }

    /// <summary>
    /// The stowed ladder: either action lets it down.
    /// </summary>
    internal sealed class TowerLadderStowed : GoPointerButton
    {
        internal LadderRig rig;

        public override void Start()
        {
            base.Start();
        }

        public override void OnActivate(GoPointer activatingPointer)
        {
            if (rig != null) rig.LetDown();
        }

        public override void OnAltActivate(GoPointer activatingPointer)
        {
            if (rig != null) rig.LetDown();
        }
    }

    /// <summary>
    /// Holds the ladders and hatches where they were left: restores them once
    /// per save load, and then stands down.
    /// </summary>
    internal sealed class LadderKeeper : MonoBehaviour
    {
        internal readonly List<LadderRig> rigs = new List<LadderRig>();
        /// <summary>
        /// Set to the load epoch after each pass, so each new epoch gets one restore.
        /// </summary>
        private int _epoch = -1;

        private void Update()
        {
            // Waits for save data, for loading to finish and for play to begin.
            if (_epoch == TowerFireplace.LoadEpoch || GameState.modData == null
                || GameState.currentlyLoading || !GameState.playing) return;
            // Taken before the loop, so a rig that throws is not retried every frame.
            _epoch = TowerFireplace.LoadEpoch;

            foreach (LadderRig r in rigs)
            {
                // Each rig has its own try, so one failure doesn't stop the rest.
                try
                {
                    bool was = r.isStowed;
                    r.Restore();
                    if (r.isStowed != was && MartelloTowerPlugin.Log != null)
                        MartelloTowerPlugin.Log.LogInfo("Tamarack: the " + r.name + " as it was saved - "
                            + (r.isStowed ? "stowed on its wall" : "down") + " (" + r.saveKey + ").");

                    if (r.trapGroup != null)
                    {
                        TowerLeaf.Group g;
                        bool wasOpen = TowerLeaf.Groups.TryGetValue(r.trapGroup, out g) && g.atOther;
                        // Runs after Restore, since it reads the isStowed that Restore may have
                        // just changed.
                        r.RestoreHatch();
                        bool now = TowerLeaf.Groups.TryGetValue(r.trapGroup, out g) && g.atOther;
                        if (wasOpen != now && MartelloTowerPlugin.Log != null)
                            MartelloTowerPlugin.Log.LogInfo("Tamarack: the " + r.name + "'s hatch as it was saved - " + (now ? "open" : "shut") + ".");
                    }
                }
                catch (Exception e)
                {
                    if (MartelloTowerPlugin.Log != null)
                        MartelloTowerPlugin.Log.LogWarning("Tamarack: the " + r.name + " from the save - " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Rides a stowed ladder: should the player turn up in the room under its hatch - feet
    /// between yLo and yHi in the tower's frame, within rMax of its axis - while the ladder lies
    /// stowed above with no way up, the ladder is let down.
    /// </summary>
    internal sealed class LhLadderGuard : MonoBehaviour
    {
        internal Transform frame;
        internal LadderRig rig;
        internal float yLo;
        internal float yHi;
        internal float rMax;
        private float _next;

        private void Update()
        {
            // Twice a second is soon enough for someone standing below.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            try
            {
                if (rig == null || frame == null || !rig.isStowed || rig.locked || GameState.currentlyLoading || !GameState.playing) return;
                CharacterController cc = Refs.charController;
                if (cc == null) return;
                Transform t = cc.transform;
                float h = cc.height * Mathf.Abs(t.lossyScale.y);
                Vector3 feet = frame.InverseTransformPoint(t.TransformPoint(cc.center) - Vector3.up * (h * 0.5f));
                if (feet.y < yLo || feet.y > yHi || feet.x * feet.x + feet.z * feet.z > rMax * rMax) return;
                rig.LetDown();
                if (MartelloTowerPlugin.Log != null)
                    MartelloTowerPlugin.Log.LogInfo("Tamarack: the " + rig.name + " let down - you were below it with it stowed above.");
            }
            catch (Exception e)
            {
                if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogWarning("Tamarack: the " + (rig != null ? rig.name : "ladder") + "'s guard - " + e.Message);
            }
        }
    }

    /// <summary>
    /// The ladder prompts on the game's own hover UI - "climb", "stow" at the
    /// top, and "let down" - written to controlsText after ShowLookText,
    /// with the icons shown through ShowLicon / ShowRicon.
    /// </summary>
    internal static class LadderHints
    {
        private static System.Reflection.MethodInfo _l;
        private static System.Reflection.MethodInfo _r;
        private static System.Reflection.FieldInfo _txt;
        private static bool _patched;

        internal static void Patch(Harmony h)
        {
            // Only the first call patches, even when ShowLookText is not found.
            if (_patched || h == null) return;
            _patched = true;
            var po = AccessTools.Method(typeof(LookUI), "ShowLookText", new[] { typeof(GoPointerButton) });
            _l = AccessTools.Method(typeof(LookUI), "ShowLicon");
            _r = AccessTools.Method(typeof(LookUI), "ShowRicon");
            _txt = AccessTools.Field(typeof(LookUI), "controlsText");
            if (po != null)
                h.Patch(po, postfix: new HarmonyMethod(typeof(LadderHints), nameof(After)));
        }

        private static void After(LookUI __instance, GoPointerButton button)
        {
            try
            {
                // Follows the game's setting for controls text.
                if (!Settings.controlsTextEnabled || button == null) return;
                string l = null, r = null;
                var climb = button as TowerLadder;
                var stow = button as TowerLadderStowed;
                // When not at the top, or with no rig, r is empty and no right icon is shown.
                if (climb != null) { l = "climb"; r = climb.rig != null && climb.AtTop() ? "stow" : ""; }
                else if (stow != null) { l = "let down"; r = "let down"; }
                else return;

                var tm = _txt != null ? _txt.GetValue(__instance) as TextMesh : null;
                if (tm == null) return;
                // Icons are shown only for prompts that aren't empty.
                if (_l != null && l.Length > 0) _l.Invoke(__instance, null);
                if (_r != null && r.Length > 0) _r.Invoke(__instance, null);
                // The left prompt goes on the first line and the right one on the second.
                tm.text = l + "\n" + r;
            }
            catch (Exception) { }
        }
    }
}
