/*
 * Plans and puts on a uniform over a figure's skinned rig, builds a cached iron material, fits a
 * hidden clickable box around a ladder mesh, and keeps the save's entries at the towers' save
 * numbers when the towers add-on is absent. UniformPlan checks everything first and fills a list
 * of steps; UniformPutOn then uses that list without further checks. TowerNumber caches the result
 * of ReadTowerNumbers in _towerNums, and every save-keeping path reads its numbers through it.
 * PatchTowerSlots installs KeepTowerSlotsInSave as a prefix. That prefix and
 * KeepTowerSlotsFromFile both end in KeepTowerSlots, which records each object it creates in
 * _towerSlots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Cache for IronMat: null until its first call, then reused.
        /// </summary>
        Material _ironMat;
        /// <summary>
        /// Maps each tower's key (column 0 of its settings row) to its save number.
        /// </summary>
        Dictionary<string, int> _towerNums;   // read once, by TowerNumber
        /// <summary>
        /// Save number to the placeholder object KeepTowerSlots made for it; used to skip numbers
        /// already held and cleared again when building one fails.
        /// </summary>
        readonly Dictionary<int, GameObject> _towerSlots = new Dictionary<int, GameObject>();

        // Plans the uniform: each of our copies takes over one of his own parts, each
        // piece is built on his bones, and the game's torso, hips and legs named in the
        // uniform must be there with their bones on his rig.
        static bool UniformPlan(Transform figure, MartelloTowerPlugin.CampUniform u,
            List<MartelloTowerPlugin.UStep> steps, List<string> notes, out string why)
        {
            // why stays null only on success; every false return sets a reason, and steps or notes
            // may already hold entries added before the failure.
            why = null;
            // his bones, by name (the first of each name)
            var bones = new Dictionary<string, Transform>();
            // Inactive bones count too; on duplicate names the first transform found is kept,
            // because later ones fail the ContainsKey test.
            foreach (Transform bt in figure.GetComponentsInChildren<Transform>(true))
                if (!bones.ContainsKey(bt.name)) bones[bt.name] = bt;
            var claimed = new HashSet<SkinnedMeshRenderer>(); // so two copies cannot claim one part
            // Gathered once, inactive parts included, so every copy searches the same ordered
            // list.
            var all = figure.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Resolves each bone name to his transform in the part's own order, so the mesh's bone
            // indices keep pointing at the matching bones; a missing bone throws and the catch
            // below turns that into why.
            Func<UniformData.Part, MartelloTowerPlugin.UStep> plan = delegate(UniformData.Part d)
            {
                var s = new MartelloTowerPlugin.UStep { d = d,
                    bones = new Transform[d.Bones.Length] };
                for (int k = 0; k < d.Bones.Length; k++)
                {
                    Transform bt;
                    // The null test also rejects a transform that has been destroyed since the
                    // dictionary was filled.
                    if (!bones.TryGetValue(d.Bones[k], out bt) || bt == null)
                        throw new Exception("bone '" + d.Bones[k] + "' not on his rig");
                    s.bones[k] = bt;
                }
                // The out argument writes the root straight into the step.
                if (!bones.TryGetValue(d.Root, out s.root) || s.root == null)
                    throw new Exception("root bone '" + d.Root + "' not on his rig");
                s.mesh = UniformMesh(d);
                return s;
            };
            try
            {
                // our copies: each takes over the first free part of his of the same kind
                foreach (string key in u.copies ?? new string[0])
                {
                    // A copy needs its Game and Kind as well, since both are used to find and
                    // rename his part.
                    UniformData.Part d = UPart(key);
                    if (d == null || d.Game == null || d.Kind == null)
                    {
                        why = "our copy '" + key + "' is not in this DLL";
                        return false;
                    }
                    string note; // a part left unchecked, or null
                    // A mismatch stops the whole plan, while a note is only recorded and planning
                    // continues.
                    string mismatch = UniformKeyCheck(d, out note);
                    if (mismatch != null)
                    {
                        why = mismatch;
                        return false;
                    }
                    if (note != null) notes.Add(note);
                    UStep ps = plan(d);
                    // Takes the first unclaimed renderer whose object name starts with the Kind,
                    // compared ordinally; two copies of one Kind take his first and second such
                    // parts, and a third copy then fails.
                    foreach (SkinnedMeshRenderer one in all)
                        if (one != null && !claimed.Contains(one)
                            && one.gameObject.name.StartsWith(d.Kind, StringComparison.Ordinal))
                        { ps.r = one; break; }
                    if (ps.r == null)
                    {
                        // The Kind is trimmed for the message: "Chr_Torso_" becomes "Torso".
                        why = "he has no " + d.Kind.Replace("Chr_", "").TrimEnd('_')
                            + " part for our '" + key + "'";
                        return false;
                    }
                    claimed.Add(ps.r);
                    steps.Add(ps);
                }
                // Pieces get no renderer here, so UniformPutOn builds a new one for each; only
                // their presence in the DLL is checked.
                foreach (string key in u.pieces ?? new string[0])
                {
                    UniformData.Part d = UPart(key);
                    if (d == null) { why = "our piece '" + key + "' is not in this DLL"; return false; }
                    steps.Add(plan(d));
                }
                // ---- the game's torso, hips and legs named in the uniform: each must be found,
                // ---- with all its bones and its root bone on his rig
                foreach (string which in new string[] { u.torso, u.hips, u.legRight, u.legLeft })
                {
                if (which != null)
                {
                    SkinnedMeshRenderer bodyMesh = GamePart(which);
                    if (bodyMesh == null || bodyMesh.sharedMesh == null)
                    {
                        why = "the game's " + which + " not found";
                        return false;
                    }
                    // Bones are matched by name only, against his bone dictionary; one null bone
                    // fails the uniform.
                    foreach (Transform bone in bodyMesh.bones)
                        if (bone == null || !bones.ContainsKey(bone.name))
                        {
                            why = "bone '" + (bone != null ? bone.name : "?")
                                + "' of the game's " + which + " not on his rig";
                            return false;
                        }
                    // A game part with no root bone passes this check.
                    if (bodyMesh.rootBone != null && !bones.ContainsKey(bodyMesh.rootBone.name))
                    {
                        why = "the root bone of the game's " + which + " not on his rig";
                        return false;
                    }
                }
                }
            }
            catch (Exception e) { why = e.Message; return false; }
            // Every copy, piece and named game part has been resolved.
            return true;
        }
        // Puts the uniform on. Our copies replace his parts in place; every piece is a
        // new SkinnedMeshRenderer beside his torso on his bones, dressed like the torso.
        static string UniformPutOn(Transform figure,
            List<MartelloTowerPlugin.UStep> steps)
        {
            // One line per step, joined into the returned summary.
            var done = new List<string>();
            // the torso: the pieces hang beside it and take its look
            SkinnedMeshRenderer torso = null;
            // No break, so if several copies are of the torso kind, the last one decides.
            foreach (MartelloTowerPlugin.UStep s in steps)
                if (s.r != null && s.d.Kind == "Chr_Torso_") torso = s.r;
            // Falls back to his first torso-named part; if none is found, pieces hang under the
            // figure itself with the renderer's default settings.
            if (torso == null)
                foreach (SkinnedMeshRenderer so in figure.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (so != null && so.gameObject.name.StartsWith("Chr_Torso_", StringComparison.Ordinal))
                    { torso = so; break; }
            foreach (MartelloTowerPlugin.UStep s in steps)
            {
                // The first three values are the centre and the next three are half sizes, doubled
                // into a size: {0,1,0, 0.2,0.5,0.2} gives a centre (0,1,0) and a size (0.4,1,0.4).
                float[] b = s.d.Bounds;
                Bounds box = new Bounds(new Vector3(b[0], b[1], b[2]), 2f * new Vector3(b[3], b[4], b[5]));
                SkinnedMeshRenderer r = s.r;
                if (r != null)
                {
                    // The old name is read before the rename below so the summary can report it.
                    string was = r.gameObject.name;
                    r.sharedMesh = s.mesh;
                    r.bones = s.bones;
                    r.rootBone = s.root;
                    r.localBounds = box;
                    // After the rename, the object no longer carries its old name.
                    r.gameObject.name = s.d.Game + " (Tamarack " + s.d.Name + ")";
                    done.Add(was.Replace("Chr_", "") + " made our " + s.d.Name);
                }
                else
                {
                    var go = new GameObject(UPieceName + s.d.Name);
                    // Parented beside the torso with worldPositionStays false and an identity
                    // local transform, so it shares the torso's frame and is placed by its bones
                    // alone.
                    go.transform.SetParent(torso != null ? torso.transform.parent : figure, false);
                    go.transform.localPosition = Vector3.zero;
                    go.transform.localRotation = Quaternion.identity;
                    go.transform.localScale = Vector3.one;
                    r = go.AddComponent<SkinnedMeshRenderer>();
                    r.sharedMesh = s.mesh;
                    r.bones = s.bones;
                    r.rootBone = s.root;
                    r.localBounds = box;
                    // Without a torso, the piece keeps the component defaults, with no material
                    // set.
                    if (torso != null) // the torso's layer, material, quality and shadows
                    {
                        go.layer = torso.gameObject.layer;
                        r.sharedMaterial = torso.sharedMaterial;
                        r.quality = torso.quality;
                        r.updateWhenOffscreen = torso.updateWhenOffscreen;
                        r.shadowCastingMode = torso.shadowCastingMode;
                        r.receiveShadows = torso.receiveShadows;
                    }
                    done.Add("our " + s.d.Name + " on " + string.Join("/", s.d.Bones));
                }
            }
            // Comma-separated lines, in step order.
            return string.Join(", ", done.ToArray());
        }
        /// <summary>
        /// Built on the first call and held in _ironMat after that.
        /// </summary>
        Material IronMat()
        {
            if (_ironMat != null) return _ironMat;
            // Falls back to _sh when the Standard shader is not found.
            Shader st = Shader.Find("Standard") ?? _sh;
            // dark iron, a little glossy, half metallic
            _ironMat = new Material(st) { name = "martello tower ladder iron",
                color = new Color(0.12f, 0.115f, 0.11f) };
            // HasProperty keeps shaders that lack these properties from being set.
            if (_ironMat.HasProperty("_Glossiness")) _ironMat.SetFloat("_Glossiness", 0.3f);
            if (_ironMat.HasProperty("_Metallic")) _ironMat.SetFloat("_Metallic", 0.5f);
            return AlveLia.TextureLook.SigMat(_ironMat, "IronMat");
        }
        // Make the ladder's whole face clickable: a hidden trigger box fitted around the
        // mesh's points, carrying a copy of the ladder's button. Returns a plain-English
        // line either way.
        static string LadderClickBox(GameObject piece, int layer)
        {
            // Each early return gives its reason instead of throwing; a null piece is handled
            // here.
            MeshFilter filter = piece != null ? piece.GetComponent<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null) return "no click box (no mesh)";
            GoPointerButton btn = piece.GetComponent<GoPointerButton>();
            if (btn == null) return "no click box (no button)";
            Vector3[] v = filter.sharedMesh.vertices;
            // Fewer than 8 points is rejected; a plain box already has 8.
            if (v.Length < 8) return "no click box (too few points)";
            // the run of the points (along local up) and its bottom and top groups
            Vector3 up = piece.transform.InverseTransformDirection(Vector3.up);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.up;
            up.Normalize();
            // lo and hi are the lowest and highest heights of the points along up.
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (Vector3 p in v)
            {
                float d = Vector3.Dot(p, up);
                if (d < lo) lo = d;
                if (d > hi) hi = d;
            }
            Vector3 bot = Vector3.zero, top = Vector3.zero; int nb = 0, nt = 0;
            foreach (Vector3 p in v)
            {
                float d = Vector3.Dot(p, up);
                // Each end becomes the average of the points within 0.12 local units of it: for a
                // ladder running from height 0 to 3, bottom takes the points below 0.12 and top
                // those above 2.88.
                if (d < lo + 0.12f) { bot += p; nb++; }     // within 12 cm of the bottom
                if (d > hi - 0.12f) { top += p; nt++; }     // within 12 cm of the top
            }
            if (nb == 0 || nt == 0) return "no click box (no ends)";
            bot /= nb; top /= nt;
            Vector3 along = (top - bot);
            float len = along.magnitude;
            // Runs shorter than 0.5 get no box.
            if (len < 0.5f) return "no click box (too short)";
            along /= len;
            // out: square to the run and to up
            Vector3 c = (bot + top) * 0.5f;
            // For a sloping run, the cross product is level and square to the slope; a squared
            // length under 0.04 means a length under 0.2, a run within about 11.5 degrees of up.
            Vector3 outd = Vector3.Cross(along, up);
            if (outd.sqrMagnitude < 0.04f)
            {
                // a run close to up: take the principal axis of the points across the
                // plane square to up instead
                Vector3 tx = Vector3.Cross(up, Mathf.Abs(Vector3.Dot(up, Vector3.right)) < 0.9f
                    ? Vector3.right : Vector3.forward).normalized;
                Vector3 ty = Vector3.Cross(up, tx);
                float cxx = 0f, cxy = 0f, cyy = 0f;
                foreach (Vector3 p in v)
                {
                    float a = Vector3.Dot(p - c, tx), b = Vector3.Dot(p - c, ty);
                    cxx += a * a; cxy += a * b; cyy += b * b;
                }
                // The angle of largest spread from the 2D covariance: if points spread only along
                // tx, cxy is 0 and cxx exceeds cyy, so th is 0 and outd is tx.
                float th = 0.5f * Mathf.Atan2(2f * cxy, cxx - cyy);
                outd = tx * Mathf.Cos(th) + ty * Mathf.Sin(th);
            }
            outd.Normalize();
            // side completes a frame with outd and the run.
            Vector3 side = Vector3.Cross(outd, along).normalized;
            // Half sizes are the largest distances of any point from the centre along side and
            // along outd.
            float halfC = 0f, halfO = 0f;
            foreach (Vector3 p in v)
            {
                Vector3 d = p - c;
                halfC = Mathf.Max(halfC, Mathf.Abs(Vector3.Dot(d, side)));
                halfO = Mathf.Max(halfO, Mathf.Abs(Vector3.Dot(d, outd)));
            }
            var box = new GameObject(piece.name + " - click box");
            box.layer = layer;
            box.transform.SetParent(piece.transform, false);
            box.transform.localPosition = c;
            // The box's local z follows the run and its y follows side, so its x lies along outd
            // (up to sign), which matches the order of the collider sizes below.
            box.transform.localRotation = Quaternion.LookRotation(along, side);
            Quaternion inv = Quaternion.Inverse(box.transform.localRotation);
            var pts = new Vector3[v.Length];
            // Points are moved into the box's frame so the hidden mesh sits exactly over the
            // ladder.
            for (int i = 0; i < v.Length; i++) pts[i] = inv * (v[i] - c);
            var m = new Mesh { name = filter.sharedMesh.name + " (click box)" };
            m.vertices = pts;
            // The same triangle indices stay valid because the point order is unchanged.
            m.triangles = filter.sharedMesh.triangles;
            m.RecalculateNormals();
            m.RecalculateBounds();
            box.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = box.AddComponent<MeshRenderer>();
            mr.sharedMaterial = TowerFireplace.UnseenMat();
            // The box casts and receives no shadows.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            BoxCollider bc = box.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            bc.center = Vector3.zero;
            // Width from outd plus 6 cm, depth along side plus 4 cm but at least CabR, and length
            // plus 10 cm: halfO 0.25, halfC 0.05 and len 3 give (0.56, max(CabR, 0.14), 3.1).
            bc.size = new Vector3(
                2f * halfO + 0.06f,
                Mathf.Max(CabR, 2f * halfC + 0.04f),
                len + 0.1f);
            // the same button, copied onto the box
            TowerLadder lad = btn as TowerLadder;
            TowerLadderStowed stw = btn as TowerLadderStowed;
            if (lad != null)
            {
                var cl = box.AddComponent<TowerLadder>();
                cl.tower = lad.tower;
                cl.topLocal = lad.topLocal; cl.bottomLocal = lad.bottomLocal;
                cl.rig = lad.rig; cl.description = lad.description; cl.lookText = lad.lookText;
            }
            else if (stw != null)
            {
                var cs = box.AddComponent<TowerLadderStowed>();
                cs.rig = stw.rig; cs.description = stw.description; cs.lookText = stw.lookText;
            }
            else { UnityEngine.Object.Destroy(box); return "no click box (an unknown button)"; }
            // Width is given to two places and length to one, in metres.
            return "its whole face clicks (" + (2f * halfO).ToString("F2") + " by " + len.ToString("F1") + " m)";
        }
        // whether the towers add-on is loaded, by its GUID; any failure means "not there"
        internal static bool TowersAddOnLoaded()
        {
            // Any exception counts as the add-on being absent.
            try
            {
                PluginInfo pi;
                return BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(TamarackApi.TowersGuid, out pi);
            }
            catch (Exception) { return false; }
        }
        // The save number of a tower (read once from the settings), or -1 for a tower
        // this mod does not have.
        internal int TowerNumber(string which)
        {
            // The first call reads and logs the numbers; later calls use the cache.
            if (_towerNums == null) _towerNums = ReadTowerNumbers();
            int n;
            // A null or unknown key gives -1 without throwing.
            return which != null && _towerNums.TryGetValue(which, out n) ? n : -1;
        }
        Dictionary<string, int> ReadTowerNumbers()
        {
            var nums = new Dictionary<string, int>();
            var lines = new List<string>();
            // settings never bound are kept by BepInEx as orphaned entries: each tower's
            // number is read from there when it parses and lies within its min and max,
            // else the default stands
            Dictionary<BepInEx.Configuration.ConfigDefinition, string> orphanedEntries = null;
            try
            {
                // Looked up by name through reflection, public or not; if it is missing or has
                // another type, every tower keeps its default.
                PropertyInfo prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop != null) orphanedEntries = prop.GetValue(Config, null)
                    as Dictionary<BepInEx.Configuration.ConfigDefinition, string>;
            }
            catch (Exception) { orphanedEntries = null; }
            // By their use here, each row holds: 0 key, 1 section, 2 setting name, 3 default, 4
            // display name, 5 min, 6 max.
            foreach (string[] set in TowerSlotSettings)
            {
                // A malformed default, min or max throws here, and nothing in this method catches
                // it.
                int def = int.Parse(set[3], System.Globalization.CultureInfo.InvariantCulture);
                int min = int.Parse(set[5], System.Globalization.CultureInfo.InvariantCulture);
                int max = int.Parse(set[6], System.Globalization.CultureInfo.InvariantCulture);
                object val = def;
                string from = "its default";
                // Only the first orphaned entry matching the section and setting name counts: with
                // min 200 and max 300, "250" gives 250, while "400" or "abc" stops the search and
                // the default stands.
                if (orphanedEntries != null)
                    foreach (KeyValuePair<BepInEx.Configuration.ConfigDefinition, string> e in orphanedEntries)
                        if (!(e.Key == null) && e.Key.Section == set[1] && e.Key.Key == set[2])
                        {
                            int o;
                            if (!int.TryParse((e.Value ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out o)
                                || o < min || o > max) break;
                            val = o; from = "F1 '" + set[1] + " > " + set[2] + "'"; break;
                        }
                // val always holds a boxed int, from the default or the parsed value.
                int n = Convert.ToInt32(val, System.Globalization.CultureInfo.InvariantCulture);
                nums[set[0]] = n;
                lines.Add(set[4] + " " + n.ToString() + " (" + from + ")");
            }
            Logger.LogInfo("Tamarack: the towers' save numbers - " + string.Join(", ", lines.ToArray()) + ".");
            return nums;
        }
        // Without the towers add-on, a Prefix on SaveLoadManager.LoadNeeds holds the
        // save's entries at the towers' numbers (and what is kept in them) as they are.
        internal string PatchTowerSlots(Harmony h)
        {
            // looked up by name, so a missing method is a line to act on rather than a
            // Harmony exception
            MethodInfo loadNeeds = AccessTools.Method(typeof(SaveLoadManager), "LoadNeeds");
            // Without the method, no patch is made and a line is returned to act on.
            if (loadNeeds == null)
                return "SaveLoadManager.LoadNeeds not found - the towers' save entries are kept by the load's first look only";
            // Harmony runs prefixes of higher priority first, and 1000 is above its named First
            // level.
            h.Patch(loadNeeds, prefix: new HarmonyMethod(typeof(MartelloTowerPlugin),
                "KeepTowerSlotsInSave") { priority = 1000 });
            // Calling TowerNumber here also triggers the first read and its log line.
            return "the towers' save entries (" + TowerNumber("hb").ToString() + ", "
                + TowerNumber("dk").ToString() + ", " + TowerNumber("t3").ToString() + ") and what is kept in them are held unchanged whenever Dangerous Waters V2 is not loaded";
        }
        // The same, for a save read from its file; nothing without the add-on missing.
        internal void KeepTowerSlotsFromFile(SaveContainer c)
        {
            // Nothing happens while the add-on is loaded or when no save was read.
            if (TowersAddOnLoaded() || c == null) return;
            KeepTowerSlots(c, "the save file");
        }
        internal static SaveContainer ReadSaveFile(int backupIndex)
        {
            // Index 0 means the current save; any other index is that backup of the current slot.
            string path = backupIndex != 0
                ? SaveSlots.GetBackupPath(SaveSlots.currentSlot, backupIndex)
                : SaveSlots.GetCurrentSavePath();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // Read and deserialize errors go to the caller; the stream is closed either way.
            using (var f = File.OpenRead(path))
                return (SaveContainer)new System.Runtime.Serialization.Formatters.Binary
                    .BinaryFormatter().Deserialize(f);
        }
        // Prefix on LoadNeeds: keep the towers' entries in the save the game is loading.
        // A problem stays in the Logger and goes no further.
        static void KeepTowerSlotsInSave(SaveContainer save)
        {
            try
            {
                // Does nothing before Instance exists or while the add-on is loaded.
                if (Instance != null && !TowersAddOnLoaded()) Instance.KeepTowerSlots(save, "the save as the game read it");
            }
            catch (Exception e)
            {
                if (Instance != null) Instance.Logger.LogWarning(
                    "Tamarack: the towers' save entries as the save loads - "
                    + e.Message);
            }
        }
        void KeepTowerSlots(SaveContainer c, string from)
        {
            // Needs the save, the manager, the world root and the object table; a missing one
            // skips all towers quietly.
            if (c == null || SaveLoadManager.instance == null) return;
            Transform mapRoot = Refs.shiftingWorld;
            if (mapRoot == null) return;
            AlveLia.SaveBlock.EnsureTable();
            // The table is indexed by save number; n is checked against its length below.
            SaveableObject[] cur = SaveLoadManager.instance.GetCurrentObjects();
            if (cur == null) return;
            foreach (string[] set in TowerSlotSettings)
            {
                // Rows whose key ends in ".old" are numbers used before the move.
                bool old = set[0].EndsWith(".old", StringComparison.Ordinal);
                int n = TowerNumber(set[0]);
                // Numbers of 0 or below, including the -1 of an unknown tower, and numbers past
                // the table are skipped.
                if (n <= 0 || n >= cur.Length) continue;
                // numbers 241 to 246 are left alone
                if (n >= 241 && n <= 246) continue;
                // how many entries the save holds at the number, how many carry a
                // customization, whether any is flagged, and how many things are kept in it
                int present = 0, bought = 0;
                bool flagged = false;
                // Only entries whose sceneIndex equals n are counted.
                if (c.savedObjects != null)
                    foreach (SaveObjectData o in c.savedObjects)
                        if (o != null && o.sceneIndex == n)
                        {
                            present++;
                            if (o.customization != null) bought++;
                            if (o.extraSetting) flagged = true;
                        }
                int kept = 0;
                // Saved things count as kept when their parent number is n.
                if (c.savedPrefabs != null)
                    foreach (SavePrefabData q in c.savedPrefabs)
                        if (q != null && q.itemParentObject == n) kept++;
                if (present == 0 && kept == 0) continue;       // nothing to keep
                if (old && (bought > 0 || present == 0)) continue; // an entry from before the move is held only bare
                    GameObject inst;
                    // This skips the number while the same object still sits in the table, so
                    // loading again does not build a second placeholder.
                    if (_towerSlots.TryGetValue(n, out inst) && inst != null && cur[n] != null
                        && cur[n].gameObject == inst)
                        continue; // ours already
                // Another object already holds the number in this game, so it is left to that
                // object.
                if (cur[n] != null)
                {
                    Logger.LogWarning("Tamarack: the save holds " + set[4] + "'s entry"
                        + " (number " + n.ToString() + ") but '" + cur[n].name
                        + "' holds that number in this game - left to it.");
                    continue;
                }
                GameObject go = null;
                try
                {
                    go = new GameObject("Martello tower save entry " + n.ToString()
                        + " (kept by Tamarack: no Dangerous Waters V2 add-on)");
                    // Kept inactive while its components are added and set, then activated, so
                    // their start-up runs with the fields already in place.
                    go.SetActive(false);
                    go.transform.SetParent(mapRoot, false);
                    SaveableObject so = go.AddComponent<SaveableObject>();
                    so.sceneIndex = n;
                    so.dontLoadPosition = false;
                    BoatLocalItems bl = go.AddComponent<BoatLocalItems>();
                    bl.debugDisableAutoCache = true;
                    bl.houseParentIsland = -1;
                    go.SetActive(true);
                    // Recorded before logging so the check above recognizes it on later loads.
                    _towerSlots[n] = go; // ours
                    Logger.LogInfo("Tamarack: " + from + " holds " + set[4] + "'s"
                        + " entry (number " + n.ToString()
                        + (present > 0 ? (flagged ? ", BOUGHT" : ", not bought") : ", no entry of its own") + ") and "
                        + kept.ToString()
                        + " thing(s) kept in it - Dangerous Waters V2 is not loaded,"
                        + " so they are held here as they are (nothing built or shown) and saved again unchanged"
                        + (cur[n] == so ? "." : " - but the table shows '"
                        + (cur[n] == null ? "nothing" : cur[n].name) + "' there."));
                    // Only rows from before the move get this extra warning.
                    if (old)
                        Logger.LogWarning("Tamarack: " + set[4]
                            + " - this save was made before the save-number move: its entry stays at "
                            + n.ToString() + " until Dangerous Waters V2 moves it.");
                }
                catch (Exception e)
                {
                    // Undoes a partial build: it leaves the record and the table, is detached from
                    // the world root, and is destroyed, so no half-made entry remains at n.
                    if (go != null)
                    {
                        if (_towerSlots.ContainsKey(n) && _towerSlots[n] == go) _towerSlots.Remove(n);
                        if (cur[n] != null && cur[n].gameObject == go) cur[n] = null;
                        // Detached first because Destroy only takes effect at the end of the
                        // frame.
                        go.transform.SetParent(null, false);
                        UnityEngine.Object.Destroy(go);
                    }
                    Logger.LogWarning("Tamarack: " + set[4] + "'s save entry (number "
                        + n.ToString() + ") could not be held - " + e.Message
                        + "\n" + e.StackTrace);
                }
            }
        }
    }
}
