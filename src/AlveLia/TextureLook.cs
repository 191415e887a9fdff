using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AlveLia
{
    // The "Texture look" setting, shared by the small mods that make buildings, fittings, food
    // and things. Each mod carries its own copy; which signatures it reads follows from its
    // assembly name.
    //
    //  - Detailed       : every picture as the maker made it.
    //  - Plain          : those pictures, softer - half size, blurred a little (where they have
    //                     no alpha), less contrast, colours a little greyer.
    //  - Stock Sailwind : the game's own closest thing - a game material by name, a game picture
    //                     by name (or a terrain layer's), a piece cut out of a game atlas, the
    //                     game's glass; a flat colour where none of those is loaded.
    internal static class TextureLook
    {
        /// <summary>
        /// Section and Key name the config entry; the three look names below are both its only
        /// accepted values (see Bind) and the only strings Mode ever returns.
        /// </summary>
        internal const string Section = "Look";
        internal const string Key = "Texture look";
        /// <summary>
        /// Mode treats any value other than Plain or Stock as Detailed, so Detailed is also what a
        /// missing or unknown setting means.
        /// </summary>
        internal const string Detailed = "Detailed";
        internal const string Plain = "Plain";
        internal const string Stock = "Stock Sailwind";

        // ----- the tables (at the end of this file) -----
        // picks, one line per look:
        //   key | mode | mat | tex | w | h | layer | uv | tile | flat | fromOurs | card | turned
        // mode: atlas_cut (cut out of a game material's picture), texture (a named picture or
        //   terrain layer), flat_material (a game material by name), material_copy (a game
        //   material's look or picture), game_glass, keep, already, hide.
        // rows, one per place: id | pick | kind | our colour r g b (or empty).
        // signatures: scope:signature | row id.
        private sealed class Pick
        {
            /// <summary>
            /// key is the name a row's pick column refers to; mode chooses the branch in Apply; mat
            /// names a game material for GameMat, tex a game picture by name (and, where mat is
            /// also set, the picture that material must wear); layer names a terrain layer whose
            /// picture GameTex prefers.
            /// </summary>
            public string key, mode, mat, tex, layer;
            /// <summary>
            /// When w is non-zero, a picture found by name in GameTex must be exactly w by h
            /// pixels; 0 accepts any size. Parsed through F, so fractions are cut off.
            /// </summary>
            public int w, h;
            /// <summary>
            /// hasUv is set only when the uv cell holds exactly four numbers; without it CutOf
            /// returns null and an atlas_cut pick falls back to its flat colour.
            /// </summary>
            public bool hasUv;
            /// <summary>
            /// The rectangle x, y, width, height as fractions of the game sheet, copied out by
            /// CutOf.
            /// </summary>
            public Rect uv;
            /// <summary>
            /// Size in metres one repeat of the game picture should span on a part (Scale) or a
            /// terrain layer (tileSize); 0 or below leaves the tiling as it was.
            /// </summary>
            public float tile;
            /// <summary>
            /// hasFlat is true when the flat cell has three or four numbers; it enables both the
            /// fallback colour and GameMat's colour matching.
            /// </summary>
            public bool hasFlat;
            /// <summary>
            /// Already in 0..1 in the table, unlike row colours; used when the game asset is
            /// missing and as the tint GameMat looks for among same-named game materials.
            /// </summary>
            public Color flat;
            /// <summary>
            /// fromOurs tints a wholly copied game material with our row colour or picture's mean;
            /// card keeps our cut-out pictures when the game asset is missing and skips re-tiling;
            /// turned makes CutOf swap the cut's rows and columns.
            /// </summary>
            public bool fromOurs, card, turned;
        }

        /// <summary>
        /// One place that wears a picture of ours: the value a signature leads to, and the pick
        /// that place takes.
        /// </summary>
        private sealed class Row
        {
            /// <summary>
            /// id is the key in _rows and the value in the signature table and in tags; pick is
            /// looked up in _picks, with "keep" and "already" making Look and LookAtLayers pass the
            /// row by.
            /// </summary>
            public string id, pick, kind;
            /// <summary>
            /// hasOurs and ours hold the row's own colour, converted from 0..255 to 0..1;
            /// material_copy picks with fromOurs use it in place of our picture's mean.
            /// </summary>
            public bool hasOurs;
            public Color ours;
        }

        // which build's signatures an assembly uses
        private static readonly string Scope = ScopeOf(typeof(TextureLook).Assembly.GetName().Name);
        /// <summary>
        /// The name given to Start, stored as an empty string when null.
        /// </summary>
        private static string _who = "";

        /// <summary>
        /// The three parsed tables stay null until Tables first runs; Tables uses _picks being
        /// non-null as its only done flag, so all three are assigned together at its end.
        /// </summary>
        private static Dictionary<string, Pick> _picks;
        private static Dictionary<string, Row> _rows;
        /// <summary>
        /// Holds only this assembly's scope, with the "scope:" prefix stripped, so its keys are
        /// exactly what Sig builds.
        /// </summary>
        private static Dictionary<string, string> _sigs;        // signature -> row id, this build's table

        /// <summary>
        /// Keys are Unity instance ids, so entries point at objects of this session; IdOf checks a
        /// material's own tag first, then the tag of its main picture.
        /// </summary>
        private static readonly Dictionary<int, string> _texIds = new Dictionary<int, string>();  // every picture tagged this run -> its row
        /// <summary>
        /// Filled by TagMat; GameMat also excludes these ids so a stamped material is never taken
        /// for a game one.
        /// </summary>
        private static readonly Dictionary<int, string> _matIds = new Dictionary<int, string>();  // every material tagged this run -> its row
        /// <summary>
        /// Only consulted in per-part mode; Keep prunes destroyed roots from it each time it adds.
        /// </summary>
        private static readonly List<Transform> _kept = new List<Transform>();                    // roots that keep their own look
        /// <summary>
        /// Holds the "what" texts already logged by Keep.
        /// </summary>
        private static readonly HashSet<string> _saidKept = new HashSet<string>();                // say each once
        /// <summary>
        /// Tick compares this with Mode every frame and runs PutBack the moment they differ, so it
        /// always names the look that is on the parts.
        /// </summary>
        private static string _applied = Detailed;          // what is on the parts now
        /// <summary>
        /// A value of -1 means not scheduled. _scanAt starts at 2 seconds so the first scan is due
        /// early, but Tick still waits for play plus three seconds; _playingSince records when play
        /// was first seen.
        /// </summary>
        private static float _scanAt = 2f, _scanAgainAt = -1f, _playingSince = -1f;

        // the work, a few materials at a frame
        private static readonly Queue<Job> _queue = new Queue<Job>();
        /// <summary>
        /// Stops the same job being queued twice in one round: material ids in shared mode, a
        /// folded renderer-and-slot key in per-part mode; cleared when the queue empties and by
        /// PutBack.
        /// </summary>
        private static readonly HashSet<int> _queued = new HashSet<int>();
        /// <summary>
        /// Shared mode only: each material already handled, with the snapshot PutBack restores
        /// from, or a null snapshot meaning checked and left as made. Look skips these ids and
        /// GameMat never counts them as the game's.
        /// </summary>
        private static readonly Dictionary<int, Done> _done = new Dictionary<int, Done>();
        /// <summary>
        /// One material slot on one renderer, with the row id the material's tag resolved to.
        /// </summary>
        private sealed class Job { public Renderer r; public int slot; public Material m; public string id; }
        /// <summary>
        /// m is the changed material, snap its copy taken before any change.
        /// </summary>
        private sealed class Done { public Material m, snap; }                       // what to put back
        /// <summary>
        /// Per-part record: PutBack puts `was` back only if the slot still holds `now`.
        /// </summary>
        private sealed class Swap { public Renderer r; public int slot; public Material was, now; }
        /// <summary>
        /// One entry per part changed, kept until PutBack.
        /// </summary>
        private static readonly List<Swap> _swaps = new List<Swap>();

        // one copy per material, shared by every part that wears it
        private static readonly Dictionary<int, Material> _copies = new Dictionary<int, Material>();
        /// <summary>
        /// Ids of the copies, so Look never queues a copy as if it were a new material of ours and
        /// GameMat never counts one as the game's.
        /// </summary>
        private static readonly HashSet<int> _copyIds = new HashSet<int>();
        /// <summary>
        /// Cleared whenever a new picture is tagged, since a material filed here may be wearing
        /// that picture.
        /// </summary>
        private static readonly HashSet<int> _notOurs = new HashSet<int>();      // materials seen that wear no picture we tagged
        /// <summary>
        /// Per-part materials for which Apply changed nothing; later scans skip them until PutBack.
        /// </summary>
        private static readonly HashSet<int> _leftAlone = new HashSet<int>();
        /// <summary>
        /// Pick keys already warned about; never cleared, so each missing game asset is reported
        /// once per session.
        /// </summary>
        private static readonly HashSet<string> _warned = new HashSet<string>();
        /// <summary>
        /// NaN results are cached as well, so a mesh that cannot be read is not measured again
        /// until PutBack.
        /// </summary>
        private static readonly Dictionary<int, float> _mPerUv = new Dictionary<int, float>();   // metres per uv unit, per renderer
        /// <summary>
        /// Every loaded material grouped by name; several game materials can share one name.
        /// </summary>
        private static Dictionary<string, List<Material>> _gameMats;
        /// <summary>
        /// -100 makes the first GameMat call build the list at once; after that it is rebuilt at
        /// most every 30 seconds.
        /// </summary>
        private static float _gameMatsAt = -100f;
        /// <summary>
        /// Keyed by pick key: the game material that pick resolved to.
        /// </summary>
        private static readonly Dictionary<string, Material> _matOf = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed by pick key: the game picture found or the atlas piece cut for that pick.
        /// </summary>
        private static readonly Dictionary<string, Texture> _texOf = new Dictionary<string, Texture>();
        /// <summary>
        /// Keyed by our source picture's id: its Plain version. This and the two caches above are
        /// not cleared by PutBack, so they are reused across look changes.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> _plain = new Dictionary<int, Texture2D>();

        // terrain layers: a layer's own picture and tile size, not a material's, so they are
        // worked on and put back too
        private sealed class LayerWas { public Object layer; public Texture tex; public Vector2 tile; }
        /// <summary>
        /// One entry per terrain layer changed, with its original picture and tile size for
        /// PutBack.
        /// </summary>
        private static readonly List<LayerWas> _layers = new List<LayerWas>();
        /// <summary>
        /// Layers already handled, whether or not they were changed; cleared by PutBack.
        /// </summary>
        private static readonly HashSet<int> _layerSeen = new HashSet<int>();
        /// <summary>
        /// Filled by LayerApi through reflection; null means no terrain layer support this session.
        /// </summary>
        private static Type _layerType;
        private static PropertyInfo _layerDiffuse, _layerTile;
        /// <summary>
        /// Set on the first LayerApi call, so the lookup is attempted only once.
        /// </summary>
        private static bool _layerTried;

        /// <summary>
        /// Parses with invariant culture so a locale with comma decimals does not misread the
        /// tables; an empty or unparsable cell gives 0.
        /// </summary>
        private static float F(string s)
        {
            float f; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : 0f;
        }
        /// <summary>
        /// Space-separated numbers; an empty cell gives an empty array, which callers read as "no
        /// value". For example "0.523 0.678 0.075 0.117" gives four floats and so a uv rectangle.
        /// </summary>
        private static float[] Fs(string s)
        {
            if (string.IsNullOrEmpty(s)) return new float[0];
            var bits = s.Split(' ');
            var o = new float[bits.Length];
            for (int i = 0; i < bits.Length; i++) o[i] = F(bits[i]);
            return o;
        }
        // which build's signatures to use - from the assembly name
        private static string ScopeOf(string asm)
        {
            // The scope is the prefix before ':' in the signature table, so each mod loads only
            // its own lines. For example "SailwindFarming" gives "farm"; an unlisted name goes
            // through MartelloSplit.
            switch (asm)
            {
                case "SailwindFarming": return "farm";
                case "MartelloTower": return "mt";
                case "BetterStoves": return "bs";
                case "Vittles": return "vit";
                default: return MartelloSplit(asm);
            }
        }
        private static string MartelloSplit(string asm)
        {
            // Two more assembly names share the "mt" scope; any other name becomes its own scope
            // and matches only lines written with that exact name.
            return asm == "TamarackIsland" || asm == "MartelloTowers" ? "mt" : asm;
        }

        // the tables, parsed once
        private static void Tables()
        {
            // Parses the embedded tables once per assembly copy; every public entry point calls
            // this first, so the order of calls does not matter.
            if (_picks != null) return;
            var picks = new Dictionary<string, Pick>();
            var rows = new Dictionary<string, Row>();
            var sigs = new Dictionary<string, string>();
            foreach (var line in PickTable)
            {
                var b = line.Split('|');
                // Lines with fewer than 13 cells are skipped without a message; extra cells are
                // ignored.
                if (b.Length < 13) continue;
                // Empty numeric cells become 0 through F; a flag cell counts only when it is
                // exactly "1".
                var p = new Pick
                {
                    key = b[0], mode = b[1], mat = b[2], tex = b[3],
                    w = (int)F(b[4]), h = (int)F(b[5]), layer = b[6],
                    tile = F(b[8]),
                    fromOurs = b[10] == "1", card = b[11] == "1", turned = b[12] == "1",
                };
                var uv = Fs(b[7]);
                // Exactly four numbers make a uv rectangle; any other count leaves hasUv false.
                if (uv.Length == 4) { p.hasUv = true; p.uv = new Rect(uv[0], uv[1], uv[2], uv[3]); }
                var fl = Fs(b[9]);
                // Three numbers make an opaque colour, and a fourth supplies alpha; fewer than
                // three leave hasFlat false.
                if (fl.Length >= 3) { p.hasFlat = true; p.flat = new Color(fl[0], fl[1], fl[2], fl.Length > 3 ? fl[3] : 1f); }
                // A later pick with the same key replaces the earlier one.
                picks[p.key] = p;
            }
            // Row lines need at least four cells; the colour cell may be empty.
            foreach (var line in RowTable)
            {
                var b = line.Split('|');
                if (b.Length < 4) continue;
                var r = new Row { id = b[0], pick = b[1], kind = b[2] };
                var o = Fs(b[3]);
                // Row colours are whole 0..255 values scaled to 0..1; for example "128 118 104"
                // becomes about (0.502, 0.463, 0.408), opaque.
                if (o.Length >= 3) { r.hasOurs = true; r.ours = new Color(o[0] / 255f, o[1] / 255f, o[2] / 255f, 1f); }
                // The first row with a given id wins; later duplicates are ignored.
                if (!rows.ContainsKey(r.id)) rows[r.id] = r;
            }
            var pre = Scope + ":";
            foreach (var line in SigTable)
            {
                // Splits at the last '|', since the signature itself contains '|'. For example
                // "farm:Mottled|16|44,42,40|5|farm_wire_dark_iron" gives the signature
                // "farm:Mottled|16|44,42,40|5" and the row "farm_wire_dark_iron".
                int cut = line.LastIndexOf('|');
                if (cut <= 0) continue;
                var sig = line.Substring(0, cut);
                // Only this scope's lines are kept, with the prefix removed, so
                // "Mottled|16|44,42,40|5" is exactly what Sig builds from maker Mottled, size 16,
                // that colour and seed 5. A repeated signature keeps its last row.
                if (sig.StartsWith(pre, StringComparison.Ordinal))
                    sigs[sig.Substring(pre.Length)] = line.Substring(cut + 1);
            }
            // Assigned together at the end, so an exception part way leaves _picks null and the
            // next call parses again.
            _picks = picks; _rows = rows; _sigs = sigs;
        }

        // ----- called once at startup, from each mod's Awake -----
        internal static ConfigEntry<string> Bind(ConfigFile config)
        {
            // Registers the setting with Detailed as default and the three look names as its only
            // values; the entry returned must then be passed to Start for anything to happen.
            return config.Bind(Section, Key,
                Detailed,
                new ConfigDescription(
                    "How this mod's buildings and things are painted. Detailed: our own pictures, as made. " +
                    "Plain: our own pictures, softer - half size, lightly blurred, less contrast, colours a little nearer their average. " +
                    "Stock Sailwind: the game's own closest material or picture for each (brick may become the game's red cobbles or plain stone; close enough). " +
                    "Food, flames, signs and books keep their own look. Takes effect as you change it (anything not caught then, on the next load).",
                    new AcceptableValueList<string>(Detailed, Plain, Stock)));
        }

        // Called from Awake (a host that stays). `log` records what it did.
        private static ConfigEntry<string> _cfg;
        /// <summary>
        /// The logger from Start; Say guards every call to it.
        /// </summary>
        private static Action<string> _log;
        /// <summary>
        /// _started makes sure the SettingChanged handler is added only once, even if Start runs
        /// again.
        /// </summary>
        private static bool _perPart, _started;             // perPart: each part gets a copy of the material instead of the material itself changing
        /// <summary>
        /// In per-part mode a new scan round is due every 20 seconds even without any tag or
        /// setting change.
        /// </summary>
        private static float _nextRound;
        /// <summary>
        /// Both count up from the last PutBack and are only reported.
        /// </summary>
        private static int _changed, _parts;                // a count for the log
        /// <summary>
        /// Makes Look report its found count once per look; PutBack resets it.
        /// </summary>
        private static bool _saidRound;
        /// <summary>
        /// Every call overwrites the shared static config, logger and per-part flag, so the last
        /// caller's values are used. A runner component is added only when the host lacks one.
        /// </summary>
        internal static void Start(ConfigEntry<string> cfg, GameObject host, Action<string> log, string who, bool perPart = false)
        {
            _cfg = cfg; _log = log; _who = who ?? "";
            _perPart = perPart;
            if (host != null && host.GetComponent<TextureLookRunner>() == null) host.AddComponent<TextureLookRunner>();
            // A setting change only sets _scanAt to 0; Tick sees the new Mode itself, runs PutBack
            // and then scans, still waiting until the game has been playing for three seconds.
            if (!_started && cfg != null) { _started = true; cfg.SettingChanged += (s, e) => { _scanAt = 0f; }; }
            // Parses the tables now so stamps made after Start find them ready.
            Tables();
            Say("Texture look '" + Mode + "'" + (Mode == Detailed ? " - every picture as made." : " - applied once the game is playing."));
        }

        /// <summary>
        /// Reads the live config value on every call; with no config, or any value that is not
        /// Plain or Stock, the look is Detailed.
        /// </summary>
        internal static string Mode { get { var s = _cfg != null ? _cfg.Value : Detailed; return s == Plain || s == Stock ? s : Detailed; } }
        internal static bool IsStock { get { return Mode == Stock; } }
        // a row's look is to hide, and the look is Stock
        internal static bool Hides(string rowId)
        {
            // True only when the look is Stock and the row exists with pick "hide"; an unknown row
            // id gives false. Tables runs first, so this also answers before Start.
            Tables();
            Row r;
            return Mode == Stock && _rows.TryGetValue(rowId, out r) && r.pick == "hide";
        }
        private static void Say(string s)
        {
            // Logging never throws into the caller: with no logger nothing is said, and any
            // exception from the logger is dropped.
            if (_log != null) try { _log(s); } catch (Exception) { }
        }

        // ----- the stamp a maker calls: name this picture by how it was made -----
        // A picture whose signature is not in the table is left untagged.
        internal static T Sig<T>(T tex, string maker, int size, Color32 c, int seed) where T : Texture
        {
            // Returns the same picture so a maker can wrap its own return value; a null picture
            // comes back untouched and nothing is parsed.
            if (tex == null) return tex;
            Tables();
            // The key parts: the colour as "r,g,b" of its byte values, and size and seed written
            // in invariant culture.
            string s = c.r + "," + c.g + "," + c.b, z = size.ToString(CultureInfo.InvariantCulture), nz = seed.ToString(CultureInfo.InvariantCulture);
            // Tries the most specific key first and takes the first hit: exact, any colour, any
            // size and colour, any seed, then any colour and seed. In the farm scope, Mottled at
            // 128 with colour 180,146,121 and seed 11 matches exactly; with another colour and
            // seed 101 it falls to "Mottled|128|*|101".
            string hit = Find(maker + "|" + z + "|" + s + "|" + nz) ?? Find(maker + "|" + z + "|*|" + nz)
                       ?? Find(maker + "|*|*|" + nz) ?? Find(maker + "|" + z + "|" + s + "|*") ?? Find(maker + "|" + z + "|*|*");
            // With no hit the picture stays untagged, so every look leaves it as made.
            if (hit != null) Tag(tex, hit);
            return tex;
        }
        internal static T Sig<T>(T tex, string maker, int size, Color32 c) where T : Texture
        {
            if (tex == null) return tex;
            Tables();
            // Writes "-" where the seed goes, matching table lines made without a seed; this
            // overload tries no wildcards.
            string hit = Find(maker + "|" + size.ToString(CultureInfo.InvariantCulture) + "|" + c.r + "," + c.g + "," + c.b + "|-");
            if (hit != null) Tag(tex, hit);
            return tex;
        }
        internal static T Sig<T>(T tex, string maker, int size, int seed) where T : Texture
        {
            if (tex == null) return tex;
            Tables();
            // Writes "-" where the colour goes, for makers keyed by size and seed alone, such as
            // "TerracottaTex|512|-|4473" in the farm scope.
            string hit = Find(maker + "|" + size.ToString(CultureInfo.InvariantCulture) + "|-|" + seed.ToString(CultureInfo.InvariantCulture));
            if (hit != null) Tag(tex, hit);
            return tex;
        }
        internal static T Sig<T>(T tex, string key) where T : Texture
        {
            if (tex == null) return tex;
            Tables();
            // The key is the whole signature, as in "jpg|fir_trim.jpg" or "GrassTex" in the farm
            // scope.
            string hit = Find(key);
            if (hit != null) Tag(tex, hit);
            return tex;
        }
        internal static Material SigMat(Material m, string key)
        {
            if (m == null) return m;
            Tables();
            // Tags the material itself; IdOf prefers such a tag over any tag on the material's
            // picture.
            string hit = Find(key);
            if (hit != null) TagMat(m, hit);
            return m;
        }
        private static string Find(string key)
        {
            string hit;
            // Null before Tables has run or for an unknown key; callers then leave the object
            // untagged.
            return _sigs != null && _sigs.TryGetValue(key, out hit) ? hit : null;
        }

        // ----- name each bit; point Keep at a whole set that stays as made -----
        // Tag a texture (or a material) with its row; point Keep at a root that has its own
        // look: nothing under it is changed. Untagged things are left as made.
        internal static T Tag<T>(T tex, string rowId) where T : Texture
        {
            // A null picture or an empty row id tags nothing. The row id is not checked here; Look
            // skips ids with no row.
            if (tex == null || string.IsNullOrEmpty(rowId)) return tex;
            // A picture seen for the first time may already be worn by a material that Look filed
            // as not ours, so that whole set is dropped and every material is looked at again on
            // the next scan.
            if (!_texIds.ContainsKey(tex.GetInstanceID())) _notOurs.Clear();     // one of ours made after the scan
            // Tagging again replaces the row id.
            _texIds[tex.GetInstanceID()] = rowId;
            // Asks for a scan soon, so a picture made during play is caught without a setting
            // change.
            Soon();
            return tex;
        }
        internal static Material TagMat(Material m, string rowId)
        {
            if (m == null || string.IsNullOrEmpty(rowId)) return m;
            // The material leaves the not-ours set at once, so the next scan can queue it.
            _matIds[m.GetInstanceID()] = rowId;
            _notOurs.Remove(m.GetInstanceID());
            // Schedules the scan exactly as a picture tag does.
            Soon();
            return m;
        }
        /// <summary>
        /// Everything under the root keeps its made look, but only per-part mode checks this. The
        /// loop both prunes destroyed roots and returns early when the root is already listed, so
        /// each live root appears once.
        /// </summary>
        internal static void Keep(Transform root, string what)
        {
            if (root == null) return;
            for (int i = _kept.Count - 1; i >= 0; i--)
            {
                if (_kept[i] == null) _kept.RemoveAt(i);
                else if (_kept[i] == root) return;
            }
            _kept.Add(root);
            // The message is logged once per distinct "what" text, however many roots share it.
            if (!_saidKept.Contains(what))
            {
                _saidKept.Add(what);
                Say(what + " keeps its own look in every Texture look (Tess has not OK'd changing it).");
            }
        }
        /// <summary>
        /// True when the part or any parent is a kept root; the cost grows with depth times the
        /// number of roots, and an empty list answers at once.
        /// </summary>
        private static bool IsKept(Transform t)
        {
            if (_kept.Count == 0) return false;
            for (var x = t; x != null; x = x.parent)
                for (int i = 0; i < _kept.Count; i++)
                    if (_kept[i] == x) return true;
            return false;
        }

        internal static void Soon()
        {
            // Unscaled time, so pausing or slowing the game does not delay scans.
            float now = Time.unscaledTime;
            // Pulls the next scan to 1.5 seconds from now unless it is already due sooner, so a
            // burst of tags is caught by one scan. For example at time 100 with nothing scheduled:
            // _scanAt 101.5; a tag at 100.5 keeps 101.5.
            if (_scanAt < 0f || _scanAt > now + 1.5f) _scanAt = now + 1.5f;
            // The second scan is pushed back with every tag, so it falls 8 seconds after the last
            // one; in the example above it moves from 108 to 108.5.
            _scanAgainAt = now + 8f;
        }

        // ----- ticked once a frame -----
        internal static void Tick()
        {
            // Does nothing until Start has supplied a config entry.
            if (_cfg == null) return;
            float now = Time.unscaledTime;
            string want = Mode;
            // Any change of look undoes everything first, so going from Plain to Stock passes
            // through the pictures as made before the Stock work starts.
            if (want != _applied)
            {
                PutBack();
                string from = _applied;
                _applied = want;
                // Schedules one scan now and a second one 6 seconds later.
                _scanAt = now; _scanAgainAt = now + 6f;
                Say("Texture look changed from '" + from + "' to '" + want + "'" + (want == Detailed ? " - everything back as made." : "."));
            }
            // Detailed needs no work after PutBack; the queue is dropped every frame so nothing
            // queued earlier can still run.
            if (want == Detailed) { _queue.Clear(); _queued.Clear(); return; }

            bool playing = false;
            // GameState is read inside a try; if reading it throws, the game is taken as not
            // playing.
            try { playing = GameState.playing && !GameState.currentlyLoading; } catch (Exception) { }
            // Leaving play, such as during a load, resets the clock, so returning to play restarts
            // the grace period below.
            if (!playing) { _playingSince = -1f; return; }
            // On the first frame of play, one scan is set for 3 seconds later and another for 12
            // seconds later.
            if (_playingSince < 0f) { _playingSince = now; _scanAt = now + 3f; _scanAgainAt = now + 12f; }
            // give a load a few seconds to finish before looking
            if (now - _playingSince < 3f) return;
            // A round is due on either scheduled time, or in per-part mode once _nextRound has
            // passed, but a new round starts only when the previous queue is empty.
            bool due = (_scanAt >= 0f && now >= _scanAt) || (_scanAgainAt >= 0f && now >= _scanAgainAt) || (_perPart && now >= _nextRound);
            if (due && _queue.Count == 0)
            {
                // Only one schedule is used up per round; if both are due, the other stays due and
                // starts another round once this queue drains.
                if (_scanAt >= 0f && now >= _scanAt) _scanAt = -1f;
                else if (_scanAgainAt >= 0f && now >= _scanAgainAt) _scanAgainAt = -1f;
                _nextRound = now + 20f;
                // A failing scan is logged and the queue is still worked below.
                try { Look(); }
                catch (Exception e) { Say("Texture look: the parts could not be looked over - " + e.Message); }
            }

            if (_queue.Count > 0)
            {
                var watch = Stopwatch.StartNew();
                // Runs jobs until 6 ms have passed in this frame; the check starts at 0 ms, so at
                // least one job runs each frame.
                while (_queue.Count > 0 && (watch.ElapsedMilliseconds < 6 || watch.ElapsedTicks == 0))
                {
                    var j = _queue.Dequeue();
                    // A failing job is logged with its row id and dropped. In shared mode it is
                    // not recorded in _done, so a later scan may queue it again.
                    try { Do(j, want); }
                    catch (Exception e) { Say("Texture look: one material could not be changed (" + j.id + ") - " + e.Message + " (it keeps its look)"); }
                }
                if (_queue.Count == 0)
                {
                    // Clearing the dedupe set lets the next round queue again; in shared mode
                    // _done still keeps changed materials from being done twice.
                    _queued.Clear();
                    // The counts add up from the last PutBack, so each report gives the running
                    // total.
                    if (_changed > 0 || _parts > 0)
                        Say("Texture look '" + want + "': " + _changed + " material(s) changed" + (_perPart ? " on " + _parts + " part(s)" : "") + " so far.");
                }
            }
        }

        // ----- find what is there -----
        private static void Look()
        {
            // Only fills the queue; nothing is changed here except for terrain layers.
            Tables();
            var list = new List<Material>();
            int added = 0;
            // FindObjectsOfTypeAll also returns inactive objects and assets; the scene check keeps
            // renderers that belong to a loaded scene.
            foreach (var r in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                if (r == null || !r.gameObject.scene.IsValid()) continue;   // a building's part, not a prefab copy
                // Shared materials, so in shared mode the material itself is changed and every
                // renderer wearing it follows.
                r.GetSharedMaterials(list);
                for (int i = 0; i < list.Count; i++)
                {
                    var m = list[i];
                    if (m == null) continue;
                    int id = m.GetInstanceID();
                    // Skips anything already settled: filed as not ours, one of our copies,
                    // already handled, or left alone.
                    if (_notOurs.Contains(id) || _copyIds.Contains(id) || _done.ContainsKey(id) || _leftAlone.Contains(id)) continue;
                    string rid = IdOf(m);
                    // An untagged material is filed so later scans skip it cheaply, until a new
                    // picture tag clears the set.
                    if (rid == null) { _notOurs.Add(id); continue; }
                    Row row;
                    // Unknown rows and keep or already rows are passed by on every scan without
                    // being filed.
                    if (!_rows.TryGetValue(rid, out row) || row.pick == "keep" || row.pick == "already") continue;
                    // Kept roots matter only in per-part mode; in shared mode a material shared
                    // with a kept root would still change.
                    if (_perPart && IsKept(r.transform)) continue;              // a kept root - its own look all the way through
                    if (_perPart)
                    {
                        // The renderer id shifted left 8 bits xor the slot index, then folded to
                        // 32 bits; for example renderer id 5, slot 1 gives 1280 xor 1 = 1281.
                        long key = ((long)r.GetInstanceID() << 8) ^ i;
                        if (!_queued.Add((int)(key ^ (key >> 32)))) continue;
                    }
                    else if (!_queued.Add(id)) continue;
                    _queue.Enqueue(new Job { r = r, slot = i, m = m, id = rid });
                    added++;
                }
            }
            // Terrain layers are changed at once during the scan, not queued, and only in shared
            // mode.
            if (!_perPart) LookAtLayers();
            // Reported once per look, not every round.
            if (added > 0 && !_saidRound)
            {
                _saidRound = true;
                Say("Texture look '" + Mode + "': " + added + " of our material(s) found to change; done a few a frame.");
            }
        }

        /// <summary>
        /// A stamped material's own row wins; otherwise the row of its _MainTex picture. The
        /// property read is guarded because not every shader has _MainTex, and then the material
        /// counts as untagged.
        /// </summary>
        private static string IdOf(Material m)
        {
            string hit;
            if (_matIds.TryGetValue(m.GetInstanceID(), out hit)) return hit;     // a material a mod stamped
            Texture t = null;
            try { if (m.HasProperty("_MainTex")) t = m.mainTexture; } catch (Exception) { }
            return t != null && _texIds.TryGetValue(t.GetInstanceID(), out hit) ? hit : null;
        }

        // ----- one material -----
        private static void Do(Job j, string mode)
        {
            // A material destroyed since the scan is skipped.
            if (j.m == null) return;
            Row row;
            Pick pick;
            // A row whose pick is not in the pick table is skipped without a message.
            if (!_rows.TryGetValue(j.id, out row) || !_picks.TryGetValue(row.pick, out pick)) return;

            if (!_perPart)
            {
                int key = j.m.GetInstanceID();
                // A material queued again in a later round is handled only once.
                if (_done.ContainsKey(key)) return;
                // A full copy taken before any change; PutBack copies shader, properties, keywords
                // and render queue back from it.
                var snap = new Material(j.m) { name = j.m.name };        // exactly as made
                // The material itself is changed, while our look is read from the snapshot.
                if (Apply(j.m, snap, row, pick, j.r, mode))
                {
                    _done[key] = new Done { m = j.m, snap = snap };
                    _changed++;
                }
                else
                {
                    Object.Destroy(snap);
                    // Filed with no snapshot, so Look skips it and PutBack passes over it.
                    _done[key] = new Done { m = j.m, snap = null };      // checked, left as is
                }
                return;
            }

            // per part: a copy of the material, put on this part
            if (j.r == null) return;
            // A missing renderer ends the job here, before any copy is made.
            Material copy;
            // One copy per source material, reused for every part that wears it; a copy destroyed
            // in the meantime is made again.
            if (!_copies.TryGetValue(j.m.GetInstanceID(), out copy) || copy == null)
            {
                copy = new Material(j.m) { name = j.m.name };
                // Here the copy is changed and the original serves as our look; the original
                // itself is never changed.
                if (!Apply(copy, j.m, row, pick, j.r, mode))
                {
                    Object.Destroy(copy); copy = null;
                    // Nothing changed, so the source is left alone until PutBack and is not copied
                    // again.
                    _leftAlone.Add(j.m.GetInstanceID());        // nothing here to change
                }
                else { _changed++; _copyIds.Add(copy.GetInstanceID()); _copies[j.m.GetInstanceID()] = copy; }
            }
            if (copy == null) return;
            var mats = j.r.sharedMaterials;
            // The slot may hold something else since the scan; then the copy is kept for other
            // parts but not put on this one.
            if (j.slot >= mats.Length || mats[j.slot] != j.m) return;    // the slot holds something else now
            mats[j.slot] = copy;
            // sharedMaterials hands back an array copy, so the changed array must be assigned back
            // for the swap to take effect.
            j.r.sharedMaterials = mats;
            _parts++;
            // Recorded so PutBack can put the original back in exactly this slot.
            _swaps.Add(new Swap { r = j.r, slot = j.slot, was = j.m, now = copy });
        }

        // t is the material to change, ours the look it was made with
        private static bool Apply(Material t, Material ours, Row row, Pick pick, Renderer r, string mode)
        {
            // Returns true when t was changed. Plain ignores pick.mode and needs only our own
            // picture; every other look follows pick.mode.
            Texture ourTex = null;
            // The main picture of our look, null when the shader has no _MainTex or reading it
            // throws.
            try { if (ours.HasProperty("_MainTex")) ourTex = ours.mainTexture; } catch (Exception) { }
            if (mode == Plain)
            {
                var src = ourTex as Texture2D;
                // Only a Texture2D can be softened; any other picture, or none, returns false and
                // the material stays as made.
                if (src == null) return false;
                var soft = PlainOf(src);
                if (soft == null) return false;
                t.mainTexture = soft;
                // An existing normal map keeps working at half strength, for example a bump scale
                // of 1 becomes 0.5.
                if (t.HasProperty("_BumpMap") && t.GetTexture("_BumpMap") != null && t.HasProperty("_BumpScale"))
                    t.SetFloat("_BumpScale", t.GetFloat("_BumpScale") * 0.5f);
                return true;
            }
            switch (pick.mode)
            {
                // Makes the tint fully transparent; a material without _Color cannot be hidden and
                // stays as made.
                case "hide":
                {
                    if (!t.HasProperty("_Color")) return false;
                    var c = t.color;
                    c.a = 0f;
                    t.color = c;
                    return true;
                }
                // The whole game material is wanted; when it is not loaded, a flat colour stands
                // in and the material still counts as changed.
                case "flat_material":
                {
                    var g = GameMat(pick);
                    if (g == null) { Flat(t, pick, ourTex); return true; }
                    // Takes on everything of the game material, then drops its normal map if this
                    // part's mesh lacks tangents.
                    TurnInto(t, g);
                    NoBumpWithoutTangents(t, r);
                    return true;
                }
                // There is no flat fallback here: without the game's glass loaded, ours stays as
                // made.
                case "game_glass":
                {
                    var g = GameMat(pick);
                    if (g == null) return false;
                    TurnInto(t, g);
                    // The game glass picture repeats 2.5 times each way, whatever the part's size.
                    t.mainTextureScale = new Vector2(2.5f, 2.5f);
                    return true;
                }
                case "material_copy":
                {
                    var g = GameMat(pick);
                    // A card with no game material keeps our cut-out picture rather than being
                    // filled with a flat colour; the warning is said once.
                    if (g == null && pick.card)
                    {
                        Warn(pick, "not found among the game's loaded materials - our own cut-out cards kept");
                        return false;
                    }
                    if (g == null) { Flat(t, pick, ourTex); return true; }
                    // Only the game picture is taken when the pick is a card, the game material
                    // has no shader, or its shader is neither Standard nor one whose name starts
                    // with the prefix tested here; otherwise the whole material is copied.
                    if (pick.card || g.shader == null || (g.shader.name != "Standard" && !g.shader.name.StartsWith("Ciconia", StringComparison.Ordinal)))
                    {
                        // only the game material's picture
                        var gt = g.HasProperty("_MainTex") ? g.mainTexture : null;
                        // A card whose game material has no picture stays as made.
                        if (gt == null && pick.card) return false;
                        if (gt == null) { Flat(t, pick, ourTex); return true; }
                        t.mainTexture = gt;
                        // Our normal and detail maps would no longer fit the new picture, so they
                        // go.
                        ClearMaps(t);
                        // Cards keep their own uv mapping; other parts get the picture tiled to
                        // pick.tile metres.
                        if (!pick.card) Scale(t, r, pick, gt);
                        return true;
                    }
                    // The whole game material, with tangents checked and tiling based on the main
                    // picture it brings.
                    TurnInto(t, g);
                    NoBumpWithoutTangents(t, r);
                    Scale(t, r, pick, t.mainTexture);
                    // With fromOurs the tint comes from the row colour if the row has one, else
                    // our picture's mean times our tint; alpha stays the game material's.
                    if (pick.fromOurs && t.HasProperty("_Color"))
                    {
                        var c = row.hasOurs ? row.ours : MeanOf(ourTex as Texture2D, ours.color);
                        c.a = t.color.a;
                        t.color = c;
                    }
                    return true;
                }
                case "texture":
                case "atlas_cut":
                {
                    // texture finds a loaded picture or a terrain layer's picture by name;
                    // atlas_cut cuts a piece from a game material's sheet.
                    var gt = pick.mode == "texture" ? GameTex(pick) : CutOf(pick);
                    // As with material_copy, a missing asset on a card keeps our picture.
                    if (gt == null && pick.card)
                    {
                        Warn(pick, "not found among the game's loaded pictures - our own cut-out cards kept");
                        return false;
                    }
                    // Without the game picture a flat colour is used instead.
                    if (gt == null) { Flat(t, pick, ourTex); return true; }
                    t.mainTexture = gt;
                    ClearMaps(t);
                    // Only non-card parts are re-tiled.
                    if (!pick.card) Scale(t, r, pick, gt);
                    return true;
                }
                default:
                    // keep, already and any unknown mode change nothing.
                    return false;
            }
        }

        /// <summary>
        /// Makes t look like g while t stays the same object, so every renderer already wearing t
        /// follows. The shader is set first, then properties, keywords and render queue are copied,
        /// and t's own name is put back.
        /// </summary>
        private static void TurnInto(Material t, Material g)
        {
            string name = t.name;
            t.shader = g.shader;
            t.CopyPropertiesFromMaterial(g);
            t.shaderKeywords = g.shaderKeywords;
            t.renderQueue = g.renderQueue;
            t.name = name;
        }

        // a normal map needs the mesh's tangents
        private static void NoBumpWithoutTangents(Material t, Renderer r)
        {
            // Without a normal map there is nothing to check.
            if (!t.HasProperty("_BumpMap") || t.GetTexture("_BumpMap") == null) return;
            bool ok = false;
            try
            {
                var mf = r != null ? r.GetComponent<MeshFilter>() : null;
                var mesh = mf != null ? mf.sharedMesh : null;
                // Tangents count only when the mesh is readable and has one per vertex; a renderer
                // without a MeshFilter, a mesh that cannot be read, or a read that throws all
                // count as missing.
                ok = mesh != null && mesh.isReadable && mesh.tangents != null && mesh.tangents.Length == mesh.vertexCount && mesh.vertexCount > 0;
            }
            catch (Exception) { }
            if (!ok)
            {
                // The normal map is removed and its keyword turned off together.
                t.SetTexture("_BumpMap", null);
                t.DisableKeyword("_NORMALMAP");
            }
        }

        // the pick's flat colour (or our picture's mean) where the game's thing is not loaded
        private static void Flat(Material t, Pick pick, Texture ourTex)
        {
            // The pick's flat colour, else the mean of our picture times the material's current
            // tint.
            var c = pick.hasFlat ? pick.flat : MeanOf(ourTex as Texture2D, t.color);
            // Warned once per pick key, with the colour in hex.
            Warn(pick, "not found among the game's loaded " + (pick.mode == "flat_material" || pick.mode == "material_copy" ? "materials" : "pictures") + " - its flat colour " + Hex(c) + " used instead");
            // The main picture is removed so only the colour shows, and the detail maps go with
            // it.
            if (t.HasProperty("_MainTex")) t.mainTexture = null;
            ClearMaps(t);
            // A material without _Color keeps only the removals above.
            if (!t.HasProperty("_Color")) return;
            var was = t.color;
            // For flat_material with a flat colour, alpha is the flat alpha times the current
            // alpha, so the water pick's 0.467 on an opaque material gives 0.467; in every other
            // case the current alpha stays.
            c.a = pick.mode == "flat_material" && pick.hasFlat ? pick.flat.a * was.a : was.a;
            t.color = c;
        }

        private static string Hex(Color c)
        {
            // RGB only; alpha is left out of the logged colour.
            return "#" + ColorUtility.ToHtmlStringRGB(c);
        }

        /// <summary>
        /// Says one message per pick key for the whole session, since _warned is never cleared; the
        /// name shown is mat, else layer, else tex.
        /// </summary>
        private static void Warn(Pick p, string what)
        {
            if (_warned.Add(p.key))
                Say("Texture look: the game's '" + (p.mat.Length > 0 ? p.mat : p.layer.Length > 0 ? p.layer : p.tex) + "' (" + p.key + ") " + what + ".");
        }

        private static void ClearMaps(Material t)
        {
            // Normal, occlusion, parallax and detail albedo maps are removed, and their keywords
            // turned off where the shader uses one.
            if (t.HasProperty("_BumpMap") && t.GetTexture("_BumpMap") != null)
            {
                t.SetTexture("_BumpMap", null);
                t.DisableKeyword("_NORMALMAP");
            }
            if (t.HasProperty("_OcclusionMap") && t.GetTexture("_OcclusionMap") != null)
                t.SetTexture("_OcclusionMap", null);
            if (t.HasProperty("_ParallaxMap") && t.GetTexture("_ParallaxMap") != null)
            {
                t.SetTexture("_ParallaxMap", null);
                t.DisableKeyword("_PARALLAXMAP");
            }
            if (t.HasProperty("_DetailAlbedoMap") && t.GetTexture("_DetailAlbedoMap") != null)
            {
                t.SetTexture("_DetailAlbedoMap", null);
                t.DisableKeyword("_DETAIL_MULX2");
            }
        }

        // the game's picture tiled at the pick's size in metres on this part
        private static void Scale(Material t, Renderer r, Pick pick, Texture gt)
        {
            // A tile of 0, as on flat picks, leaves the tiling as it was.
            if (pick.tile <= 0f) return;
            float m = MetresPerUv(r);
            // NaN means the mesh could not be measured; the tiling is then left as it was.
            if (float.IsNaN(m) || m <= 0f) return;
            float aspect = 1f;
            // Height over width of the game picture, 1 when it has no width.
            if (gt != null && gt.width > 0) aspect = (float)gt.height / gt.width;
            // Repeats per uv unit are metres per uv unit divided by the tile size, and v is also
            // divided by the aspect so non-square pictures keep their shape; the aspect is floored
            // at 0.05. For example 3 metres per uv with tile 1.2 gives (2.5, 2.5), or (2.5, 1.25)
            // for a picture twice as tall as wide.
            t.mainTextureScale = new Vector2(m / pick.tile, m / (pick.tile * Mathf.Max(0.05f, aspect)));
            // The offset is cleared so the repeats start at the uv origin.
            t.mainTextureOffset = Vector2.zero;
        }

        // the median size of one uv unit on the mesh, in metres, from a sample of its triangles
        private static float MetresPerUv(Renderer r)
        {
            // A missing renderer gives NaN and nothing is cached.
            if (r == null) return float.NaN;
            int id = r.GetInstanceID();
            float m;
            // Cached per renderer until PutBack, NaN included.
            if (_mPerUv.TryGetValue(id, out m)) return m;
            m = float.NaN;
            try
            {
                var mf = r.GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh != null && mesh.isReadable)
                {
                    var v = mesh.vertices;
                    var uv = mesh.uv;
                    var tri = mesh.triangles;
                    // Needs one uv per vertex and at least one triangle; otherwise the result
                    // stays NaN.
                    if (uv != null && uv.Length == v.Length && tri.Length >= 3)
                    {
                        var tr = r.transform;
                        int n = tri.Length / 3;
                        // Samples about 160 triangles spread through the mesh; for example 10,000
                        // triangles give a step of 62 and 162 samples.
                        int step = Mathf.Max(1, n / 160);
                        var each = new List<float>();
                        for (int i = 0; i < n; i += step)
                        {
                            int a = tri[i * 3], b = tri[i * 3 + 1], c = tri[i * 3 + 2];
                            // Edges are taken through TransformVector, so the part's scale and
                            // rotation count toward the metres.
                            var e1 = tr.TransformVector(v[b] - v[a]);
                            var e2 = tr.TransformVector(v[c] - v[a]);
                            // The cross product's length is twice the world area, and the uv
                            // determinant below is twice the uv area, so the factors of two cancel
                            // in the ratio.
                            float area = Vector3.Cross(e1, e2).magnitude;
                            var u1 = uv[b] - uv[a];
                            var u2 = uv[c] - uv[a];
                            float uvArea = Mathf.Abs(u1.x * u2.y - u1.y * u2.x);
                            // The square root of world area over uv area gives metres per uv unit
                            // along one side; for example a 2 by 2 metre quad mapped to the whole
                            // 0..1 square gives 2. Triangles with next to no area in either space
                            // are skipped.
                            if (area > 1e-6f && uvArea > 1e-9f) each.Add(Mathf.Sqrt(area / uvArea));
                        }
                        if (each.Count > 0)
                        {
                            each.Sort();
                            // The median of the samples (the upper middle one for an even count),
                            // so a few stretched triangles do not skew the result.
                            m = each[each.Count / 2];
                        }
                    }
                }
            }
            catch (Exception) { m = float.NaN; }
            _mPerUv[id] = m;
            return m;
        }

        // the game's material of the pick's name - by its picture's name, or the nearest in colour
        private static Material GameMat(Pick p)
        {
            Material hit;
            // A material found before is reused for as long as it lives.
            if (_matOf.TryGetValue(p.key, out hit) && hit != null) return hit;
            // A pick with no material name never matches.
            if (string.IsNullOrEmpty(p.mat)) return null;
            // The list of loaded materials is rebuilt at most every 30 seconds, so materials
            // loaded later are found on a later call.
            if (_gameMats == null || Time.unscaledTime - _gameMatsAt > 30f)
            {
                _gameMatsAt = Time.unscaledTime;
                _gameMats = new Dictionary<string, List<Material>>();
                // Includes materials of every loaded object and asset, not only those in the
                // scene.
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m == null || m.shader == null) continue;
                    int id = m.GetInstanceID();
                    // Our stamped materials, our copies and materials handled in shared mode are
                    // left out, since those carry our look.
                    if (_copyIds.Contains(id) || _done.ContainsKey(id) || _matIds.ContainsKey(id)) continue;   // ours, not the game's
                    List<Material> same;
                    // Grouped by name; each name may hold several materials.
                    if (!_gameMats.TryGetValue(m.name, out same)) _gameMats[m.name] = same = new List<Material>();
                    same.Add(m);
                }
            }
            List<Material> named;
            // Without a material of that name, null is returned and is not cached, so the next
            // call looks again.
            if (!_gameMats.TryGetValue(p.mat, out named)) return null;
            Material best = null;
            float bestOff = float.MaxValue;
            foreach (var m in named)
            {
                if (m == null) continue;
                // A candidate whose main picture is one of our tagged pictures is passed over.
                if (_texIds.ContainsKey(m.HasProperty("_MainTex") && m.mainTexture != null ? m.mainTexture.GetInstanceID() : 0)) continue;
                // With a picture name given, the first candidate wearing a picture of that name
                // wins outright; if none wears it, nothing is found.
                if (!string.IsNullOrEmpty(p.tex))
                {
                    var mt = m.HasProperty("_MainTex") ? m.mainTexture : null;
                    if (mt == null || mt.name != p.tex) continue;
                    best = m;
                    break;
                }
                // Without a flat colour, or on a material with no _Color, the first such candidate
                // is kept; otherwise the nearest tint by summed absolute RGB difference wins.
                if (!p.hasFlat || !m.HasProperty("_Color"))
                {
                    if (best == null) best = m;
                }
                else
                {
                    var c = m.color;
                    float off = Mathf.Abs(c.r - p.flat.r) + Mathf.Abs(c.g - p.flat.g) + Mathf.Abs(c.b - p.flat.b);
                    if (off < bestOff) { bestOff = off; best = m; }
                }
            }
            // A colour match must be within 0.1 summed difference. For example flat (0.34, 0.258,
            // 0.235) against a tint (0.40, 0.26, 0.24) differs by 0.067 and is accepted;
            // candidates with no _Color never count as close.
            if (best != null && p.hasFlat && string.IsNullOrEmpty(p.tex) && bestOff > 0.1f) best = null;
            if (best != null)
            {
                // Cached per pick key and logged once per find.
                _matOf[p.key] = best;
                Say("Texture look: " + p.key + " is the game's '" + best.name + "' (" + best.shader.name + ").");
            }
            return best;
        }

        // terrain layers, found by name so no build needs the terrain module
        private static bool LayerApi()
        {
            // The terrain layer type and both of its properties are looked up through reflection
            // once; if any is missing, terrain layers are left alone for the rest of the session.
            if (_layerTried) return _layerType != null;
            _layerTried = true;
            try
            {
                _layerType = Type.GetType("UnityEngine.TerrainLayer, UnityEngine.TerrainModule");
                if (_layerType != null)
                {
                    _layerDiffuse = _layerType.GetProperty("diffuseTexture");
                    _layerTile = _layerType.GetProperty("tileSize");
                }
                if (_layerDiffuse == null || _layerTile == null) _layerType = null;
            }
            catch (Exception) { _layerType = null; }
            return _layerType != null;
        }

        // the game's picture: a terrain layer's by name, else a loaded picture by name and size
        private static Texture GameTex(Pick p)
        {
            Texture hit;
            // A picture found or cut before is reused for as long as it lives.
            if (_texOf.TryGetValue(p.key, out hit) && hit != null) return hit;
            hit = null;
            // A terrain layer of that name comes first, taking the first one that has a picture.
            if (!string.IsNullOrEmpty(p.layer) && LayerApi())
            {
                try
                {
                    foreach (var l in Resources.FindObjectsOfTypeAll(_layerType))
                    {
                        if (l != null && l.name == p.layer)
                        {
                            hit = _layerDiffuse.GetValue(l, null) as Texture;
                            if (hit != null) break;
                        }
                    }
                }
                catch (Exception) { hit = null; }
            }
            // Otherwise a loaded Texture2D of that name that is not one of our tagged pictures,
            // and of exactly w by h when w is non-zero.
            if (hit == null && !string.IsNullOrEmpty(p.tex))
            {
                foreach (var t in Resources.FindObjectsOfTypeAll<Texture2D>())
                {
                    if (t != null && t.name == p.tex && !_texIds.ContainsKey(t.GetInstanceID())
                        && (p.w == 0 || (t.width == p.w && t.height == p.h)))
                    {
                        hit = t;
                        break;
                    }
                }
            }
            // Cached per pick key and logged once per find; a miss is not cached, so later calls
            // search again.
            if (hit != null)
            {
                _texOf[p.key] = hit;
                Say("Texture look: " + p.key + " is the game's picture '" + hit.name + "' (" + hit.width + " x " + hit.height
                    + (string.IsNullOrEmpty(p.layer) ? "" : ", terrain layer '" + p.layer + "'") + ").");
            }
            return hit;
        }

        // a piece cut out of a game material's picture (at most 1024 on a side)
        private static Texture CutOf(Pick p)
        {
            Texture done;
            // A cut made before is reused.
            if (_texOf.TryGetValue(p.key, out done) && done != null) return done;
            // Without a uv rectangle nothing can be cut.
            if (!p.hasUv) return null;
            Texture sheet = null;
            var gm = GameMat(p);
            // The sheet is the main picture of the game material found by GameMat, which also
            // honours the pick's tex name.
            if (gm != null && gm.HasProperty("_MainTex")) sheet = gm.mainTexture;
            if (sheet == null) return null;
            // The cut size in pixels follows the uv rectangle on the sheet, scaled so the longer
            // side is at most 1024 and neither side is under 16. For example 0.075 by 0.117 of an
            // 8192 sheet gives 614 by 958, which is kept as it is.
            int w = Mathf.RoundToInt(p.uv.width * sheet.width);
            int h = Mathf.RoundToInt(p.uv.height * sheet.height);
            float k = Mathf.Min(1f, 1024f / Mathf.Max(w, h));
            w = Mathf.Max(16, Mathf.RoundToInt(w * k));
            h = Mathf.Max(16, Mathf.RoundToInt(h * k));
            // A temporary sRGB target, released in the finally block.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var was = RenderTexture.active;
            Texture2D cut;
            try
            {
                // Blit with scale and offset draws exactly the uv rectangle over the whole target.
                Graphics.Blit(sheet, rt, new Vector2(p.uv.width, p.uv.height), new Vector2(p.uv.x, p.uv.y));
                // ReadPixels reads from the active render texture, so it is set here and the
                // previous one is restored in finally.
                RenderTexture.active = rt;
                // Made without alpha and with mipmaps.
                cut = new Texture2D(w, h, TextureFormat.RGB24, true) { name = "texture look " + p.key + " (the game's '" + sheet.name + "')" };
                cut.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
                if (p.turned)
                {
                    // Pixel (x, y) of a w-wide cut goes to (y, x) in a new texture h wide and w
                    // tall.
                    var px = cut.GetPixels32();
                    var rot = new Color32[px.Length];
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                            rot[x * h + y] = px[y * w + x];
                    Object.Destroy(cut);
                    cut = new Texture2D(h, w, TextureFormat.RGB24, true) { name = "texture look " + p.key + " (the game's '" + sheet.name + "', turned)" };
                    cut.SetPixels32(rot);
                }
                // Repeat wrapping is needed for Scale's tiling to show more than one copy.
                cut.wrapMode = TextureWrapMode.Repeat;
                cut.filterMode = FilterMode.Trilinear;
                cut.anisoLevel = 4;
                // Builds mipmaps and makes the texture no longer readable, freeing its CPU copy.
                cut.Apply(true, true);
            }
            finally
            {
                // Runs even when a step above throws, so the active target and the temporary one
                // are never left behind.
                RenderTexture.active = was;
                RenderTexture.ReleaseTemporary(rt);
            }
            // Cached per pick key for the rest of the session.
            _texOf[p.key] = cut;
            Say("Texture look: " + p.key + " cut from the game's '" + sheet.name + "' (" + cut.width + " x " + cut.height + ").");
            return cut;
        }

        // our picture, softer: half size, blurred (no alpha), contrast to 3/4, a tenth nearer grey
        private static Texture2D PlainOf(Texture2D src)
        {
            Texture2D soft;
            // One soft version per source picture, reused across look changes.
            if (_plain.TryGetValue(src.GetInstanceID(), out soft) && soft != null) return soft;
            // Half size with at least 4 pixels a side; for example 512 by 256 becomes 256 by 128,
            // and 6 by 6 becomes 4 by 4.
            int w = Mathf.Max(4, src.width / 2);
            int h = Mathf.Max(4, src.height / 2);
            // The source format decides both the blur and whether the result keeps alpha.
            bool alpha = HasAlpha(src.format);
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture small = null;
            var was = RenderTexture.active;
            try
            {
                // Bilinear sampling on the way down lets the halving average neighbouring pixels.
                rt.wrapMode = TextureWrapMode.Repeat;
                rt.filterMode = FilterMode.Bilinear;
                Graphics.Blit(src, rt);
                // Pictures with alpha skip the blur.
                if (!alpha)
                {
                    // a light blur: down by half and back up
                    small = RenderTexture.GetTemporary(Mathf.Max(2, w / 2), Mathf.Max(2, h / 2), 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    small.wrapMode = TextureWrapMode.Repeat;
                    small.filterMode = FilterMode.Bilinear;
                    Graphics.Blit(rt, small);
                    Graphics.Blit(small, rt);
                }
                // ReadPixels reads the active target, so it is set here and restored in finally.
                RenderTexture.active = rt;
                soft = new Texture2D(w, h, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, true) { name = src.name + " (plain)" };
                soft.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
            }
            finally
            {
                RenderTexture.active = was;
                RenderTexture.ReleaseTemporary(rt);
                if (small != null) RenderTexture.ReleaseTemporary(small);
            }
            // The mean colour is taken from the read-back pixels.
            var px = soft.GetPixels32();
            double sr = 0d, sg = 0d, sb = 0d;
            int n = 0;
            for (int i = 0; i < px.Length; i++)
            {
                // With alpha, pixels under half opacity are left out of the mean.
                if (alpha && px[i].a < 128) continue;
                sr += px[i].r; sg += px[i].g; sb += px[i].b;
                n++;
            }
            // If every pixel was left out, the colours are not changed at all.
            if (n > 0)
            {
                // Each channel moves to 3/4 of its distance from the mean, then a tenth of the way
                // to its luminance. For example, with means of 100, the pixel (200, 100, 100)
                // becomes (175, 100, 100), then about (170, 102, 102).
                float mr = (float)(sr / n), mg = (float)(sg / n), mb = (float)(sb / n);
                for (int i = 0; i < px.Length; i++)
                {
                    var c = px[i];
                    float r = mr + (c.r - mr) * 0.75f;
                    float g = mg + (c.g - mg) * 0.75f;
                    float b = mb + (c.b - mb) * 0.75f;
                    float grey = r * 0.299f + g * 0.587f + b * 0.114f;
                    r += (grey - r) * 0.1f;
                    g += (grey - g) * 0.1f;
                    b += (grey - b) * 0.1f;
                    // Alpha is kept as it was.
                    px[i] = new Color32(B(r), B(g), B(b), c.a);
                }
                soft.SetPixels32(px);
            }
            // The source's wrap, filter and anisotropy settings are carried over, so the soft
            // picture tiles and samples like the original.
            soft.wrapModeU = src.wrapModeU;
            soft.wrapModeV = src.wrapModeV;
            soft.filterMode = src.filterMode;
            soft.anisoLevel = src.anisoLevel;
            // Builds mipmaps and makes the texture no longer readable.
            soft.Apply(true, true);
            // Cached under the source's id, so every material wearing that picture shares one soft
            // version.
            _plain[src.GetInstanceID()] = soft;
            return soft;
        }

        private static byte B(float v)
        {
            // Rounds and clamps to the byte range, so values pushed past 0 or 255 cannot wrap
            // around.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255);
        }

        private static bool HasAlpha(TextureFormat f)
        {
            // Only these formats count as having alpha; any other format counts as opaque and is
            // blurred.
            switch (f)
            {
                case TextureFormat.Alpha8:
                case TextureFormat.ARGB4444:
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                case TextureFormat.DXT5:
                case TextureFormat.RGBA4444:
                case TextureFormat.BGRA32:
                case TextureFormat.RGBAHalf:
                case TextureFormat.RGBAFloat:
                case TextureFormat.BC7:
                    return true;
                default:
                    return false;
            }
        }

        // a picture's mean colour, times the tint
        private static Color MeanOf(Texture2D tex, Color tint)
        {
            // Without a Texture2D the tint itself stands in for the mean.
            if (tex == null) return tint;
            // A blit down to 4 by 4 lets the GPU filter do most of the averaging; the 16 pixels
            // are then averaged here, so the result is an approximate mean.
            var rt = RenderTexture.GetTemporary(4, 4, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var was = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                // Made and destroyed here, so no texture is left behind.
                var tiny = new Texture2D(4, 4, TextureFormat.RGB24, false);
                tiny.ReadPixels(new Rect(0f, 0f, 4f, 4f), 0, 0, false);
                var px = tiny.GetPixels();
                Object.Destroy(tiny);
                var sum = Color.black;
                foreach (var c in px) sum += c;
                sum /= px.Length;
                // The mean times the tint, with alpha taken from the tint.
                return new Color(sum.r * tint.r, sum.g * tint.g, sum.b * tint.b, tint.a);
            }
            catch (Exception) { return tint; }
            finally
            {
                RenderTexture.active = was;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        // terrain layers that wear a picture of ours
        private static void LookAtLayers()
        {
            // Nothing to do before any picture is tagged, or without the terrain layer API.
            if (_texIds.Count == 0 || !LayerApi()) return;
            foreach (var layer in Resources.FindObjectsOfTypeAll(_layerType))
            {
                // Each layer is looked at once until PutBack.
                if (layer == null || _layerSeen.Contains(layer.GetInstanceID())) continue;
                var tex = _layerDiffuse.GetValue(layer, null) as Texture;
                string rid;
                Row row;
                Pick pick;
                if (tex == null || !_texIds.TryGetValue(tex.GetInstanceID(), out rid) || !_rows.TryGetValue(rid, out row)
                    || !_picks.TryGetValue(row.pick, out pick) || row.pick == "keep" || row.pick == "already") continue;
                // Marked before a new picture is sought, so a layer with none found is not tried
                // again until PutBack.
                _layerSeen.Add(layer.GetInstanceID());
                var tile = (Vector2)_layerTile.GetValue(layer, null);
                Texture now = null;
                var nowTile = tile;
                // Plain softens the layer's picture; otherwise only texture and atlas_cut picks
                // change a layer, and other picks leave it as made.
                if (Mode == Plain)
                {
                    var src = tex as Texture2D;
                    if (src != null) now = PlainOf(src);
                }
                else if (pick.mode == "texture" || pick.mode == "atlas_cut")
                {
                    now = pick.mode == "texture" ? GameTex(pick) : CutOf(pick);
                    // The tile size is set square to the pick's tile metres; with tile 0 the layer
                    // keeps its own size.
                    if (now != null && pick.tile > 0f) nowTile = new Vector2(pick.tile, pick.tile);
                }
                if (now == null) continue;
                // The original picture and tile size are saved before the change.
                _layers.Add(new LayerWas { layer = layer, tex = tex, tile = tile });
                _layerDiffuse.SetValue(layer, now, null);
                _layerTile.SetValue(layer, nowTile, null);
                // Counted with the materials in the running total.
                _changed++;
            }
        }

        // everything back as made
        private static void PutBack()
        {
            // Pending jobs are dropped, so nothing of the old look is applied after the restore.
            _queue.Clear();
            _queued.Clear();
            _saidRound = false;
            int back = 0;
            // Shared mode: each changed material gets back its shader, properties, keywords,
            // render queue and name from its snapshot.
            foreach (var d in _done.Values)
            {
                if (d.m == null || d.snap == null) continue;
                try
                {
                    string name = d.snap.name;
                    d.m.shader = d.snap.shader;
                    d.m.CopyPropertiesFromMaterial(d.snap);
                    d.m.shaderKeywords = d.snap.shaderKeywords;
                    d.m.renderQueue = d.snap.renderQueue;
                    d.m.name = name;
                    back++;
                }
                catch (Exception) { }
                // The snapshot is destroyed even when the restore failed.
                Object.Destroy(d.snap);
            }
            _done.Clear();
            // Per-part: a slot is restored only if it still holds our copy; a slot changed since
            // then is left as it is.
            foreach (var s in _swaps)
            {
                if (s.r == null || s.was == null) continue;
                try
                {
                    var mats = s.r.sharedMaterials;
                    if (s.slot < mats.Length && mats[s.slot] == s.now)
                    {
                        mats[s.slot] = s.was;
                        s.r.sharedMaterials = mats;
                        back++;
                    }
                }
                catch (Exception) { }
            }
            _swaps.Clear();
            // The copies are destroyed after the swaps above have put the originals back.
            foreach (var c in _copies.Values)
                if (c != null) Object.Destroy(c);
            _copies.Clear();
            _copyIds.Clear();
            // Forgetting these makes the next scan look at every material again; the found game
            // assets, soft pictures and warnings are kept.
            _notOurs.Clear();
            _leftAlone.Clear();
            // Meshes are measured again on the next scan.
            _mPerUv.Clear();
            // Each changed terrain layer gets its original picture and tile size back.
            foreach (var l in _layers)
            {
                if (l.layer == null) continue;
                try
                {
                    _layerDiffuse.SetValue(l.layer, l.tex, null);
                    _layerTile.SetValue(l.layer, l.tile, null);
                    back++;
                }
                catch (Exception) { }
            }
            _layers.Clear();
            _layerSeen.Clear();
            // The counts start again from zero for the next look.
            _changed = 0;
            _parts = 0;
            // One line reports restored materials, parts and layers together, and only when
            // something was restored.
            if (back > 0) Say("Texture look: " + back + " material(s) and part(s) put back as made.");
        }

        /// <summary>
        /// One line per pick, in thirteen '|' cells: key | mode | mat | tex | w | h | layer | uv |
        /// tile | flat | fromOurs | card | turned. Empty cells parse as 0 or as no value.
        /// </summary>
        internal static readonly string[] PickTable = new string[]
        {
            "boards_aestrin|atlas_cut|buildings_M_paint|buildings M paint Diffuse Color|8192|8192||0.523 0.678 0.075 0.117|1.2|0.455 0.337 0.306 1|0|0|0",
            "boards_emerald|atlas_cut|buildings_E_paint|buildings E paint Diffuse Color|8192|8192||0.69 0.402 0.084 0.261|2.4|0.345 0.212 0.2 1|0|0|0",
            "boards_plain|atlas_cut|Z planks|junk large_Z planks_Albedo|4096|4096||0.012 0.015 0.256 0.4|2|0.384 0.259 0.188 1|0|0|1",
            "plaster_aestrin|atlas_cut|buildings_M_paint|buildings M paint Diffuse Color|8192|8192||0.74 0.65 0.09 0.105|3|0.627 0.533 0.475 1|0|0|0",
            "plaster_alankh|atlas_cut|buildings_A_paint|buildings A paint Diffuse Color|8192|8192||0.012 0.297 0.062 0.051|3|0.839 0.682 0.561 1|0|0|0",
            "roof_aestrin|atlas_cut|buildings_M_paint|buildings M paint Diffuse Color|8192|8192||0.015 0.015 0.11 0.195|4|0.525 0.239 0.196 1|0|0|0",
            "roof_emerald|atlas_cut|buildings_E_paint|buildings E paint Diffuse Color|8192|8192||0.557 0.207 0.06 0.143|2|0.412 0.243 0.235 1|0|0|0",
            "thatch|atlas_cut|buildings_E_paint|buildings E paint Diffuse Color|8192|8192||0.005 0.357 0.076 0.148|2|0.404 0.286 0.255 1|0|0|0",
            "stone_aestrin|atlas_cut|buildings_M_paint|buildings M paint Diffuse Color|8192|8192||0.14 0.602 0.116 0.119|2|0.561 0.478 0.431 1|0|0|0",
            "stone_dressed|material_copy|cobblestone|island cave church town_cobblestone_Albedo|4096|4096|||4|0.539 0.5 0.443 1|0|0|0",
            "stone_rough|material_copy|cliffrock|island cave church town_cliffrock_Albedo|4096|4096|||8|0.615 0.577 0.493 1|0|0|0",
            "stone_blocks_grey|material_copy|metal chronos roof|diffuse|1024|1024|||2|0.379 0.373 0.362 1|0|0|0",
            "rock|texture||hp_01|256|256|Rock 2||12|0.578 0.557 0.509 1|0|0|0",
            "brick_red|texture||Brick_05|512|512|Cobblestone Chaotic Red||3|0.695 0.49 0.394 1|0|0|0",
            "paving_grey|texture||Brick_03|256|256|Cobblestone Grid||3|0.539 0.526 0.492 1|0|0|0",
            "beam|flat_material|wood2||0|0|||0|0.34 0.258 0.235 1|0|0|0",
            "wood_light|flat_material|wood3||0|0|||0|0.623 0.485 0.397 1|0|0|0",
            "wood_warm|flat_material|wood1||0|0|||0|0.424 0.285 0.23 1|0|0|0",
            "bark|material_copy|tree wood tex|Tree Leaves 1 edited|512|512|||1.5|0.586 0.581 0.491 1|0|0|0",
            "bark_palm|material_copy|palm tree bark|palm_bark|128|256|||1|0.502 0.448 0.378 1|0|0|0",
            "canvas|material_copy|sail cloth test|ParticleCloudWhite|256|256|||2|1 1 1 1|1|0|0",
            "rope|material_copy|rope|QPHiResRope.bmp1494e1a0-4267-48de-a564-e98d9d71b959Original|256|256|||0.3|0.676 0.637 0.592 1|0|0|0",
            "rope_flat|flat_material|rope static||0|0|||0|0.406 0.36 0.331 1|0|0|0",
            "iron|flat_material|metal2||0|0|||0|0.11 0.145 0.151 1|0|0|0",
            "brass|flat_material|metal gold||0|0|||0|0.736 0.557 0.198 1|0|0|0",
            "tin|flat_material|metal3 (anchor)||0|0|||0|0.608 0.693 0.737 1|0|0|0",
            "soot|flat_material|wood4||0|0|||0|0.094 0.085 0.079 1|0|0|0",
            "terracotta|flat_material|Material_001||0|0|||0|0.615 0.312 0.256 1|0|0|0",
            "soil|texture||Dirt_01|256|256|Dirt||6|0.402 0.338 0.246 1|0|0|0",
            "field|texture||Dirt_03|256|256|Field 2||6|0.415 0.347 0.248 1|0|0|0",
            "mulch|texture||Dirt_04|256|256|Grass Brown||6|0.409 0.337 0.233 1|0|0|0",
            "path|texture||Dirt_02|256|256|Sand Path||6|0.404 0.346 0.236 1|0|0|0",
            "sand|texture||hp_earth_ground light|256|256|Sand Rocky||6|0.809 0.702 0.577 1|0|0|0",
            "gravel|texture||diffuse|1024|1024|Volcano Rock||6|0.457 0.463 0.461 1|0|0|0",
            "grass|texture||Grass_01|512|512|Grass Leaves||6|0.307 0.397 0.189 1|0|0|0",
            "grass_aestrin|texture||Grass_03|512|512|Grass Leaves Med||6|0.427 0.523 0.314 1|0|0|0",
            "grass_emerald|texture||Grass_02|512|512|Grass Leaves 1||6|0.311 0.427 0.28 1|0|0|0",
            "leaves|material_copy|tree leaves med|Tree Leaves 2|256|256|||0|0.629 0.701 0.477 1|0|1|0",
            "crop_leafy|texture||LGW_d37|512|512|||0|0.378 0.512 0.159 1|0|1|0",
            "crop_wheat|texture||LGW_d35|512|512|||0|0.548 0.549 0.286 1|0|1|0",
            "crop_vine|texture||LGW_d43|512|512|||0|0.409 0.552 0.172 1|0|1|0",
            "crop_bush|texture||LGW_d36|256|512|||0|0.361 0.471 0.16 1|0|1|0",
            "crop_flower|texture||LGW_d33|256|512|||0|0.52 0.397 0.269 1|0|1|0",
            "flat_grass|flat_material|grass||0|0|||0|0.193 0.301 0.089 1|0|0|0",
            "water|flat_material|test water||0|0|||0|0.221 0.354 0.537 0.467|0|0|0",
            "glass|game_glass|glass window transparent||0|0|||0||0|0|0",
            "keep|keep|||0|0|||0||0|0|0",
            "hide|hide|||0|0|||0||0|0|0",
            "already|already|||0|0|||0||0|0|0",
            "flat_ink_bottle_redd|flat_material|ink bottle redd||0|0|||0|0.387 0.071 0.071 1|0|0|0",
        };

        /// <summary>
        /// One line per place: id | pick | kind | colour. The pick must be a key in the pick table
        /// for Do to act; the colour cell may be empty.
        /// </summary>
        internal static readonly string[] RowTable = new string[]
        {
            "farm_glass_sh|already|glass|",
            "farm_abbeygamemat_kind_sh|already|stone or rock|",
            "farm_abbeyplainmat_kind_sh|already|paint or colour only|",
            "farm_dock_and_farm_stone_warm_grey|stone_aestrin|stone or rock|128 118 104",
            "farm_wire_dark_iron|iron|iron or metal|44 42 40",
            "farm_vine_post_bark|bark|bark or log|74 54 38",
            "farm_grape_vine_leaves|leaves|ivy or leaves|58 108 38",
            "farm_grapes|keep|crop|",
            "farm_mulch|mulch|earth or soil|86 60 42",
            "farm_fir_trim_fir_trim_jpg|boards_aestrin|wood beam or timber|",
            "farm_garden_soil|soil|earth or soil|78 56 40",
            "farm_dug_ridges_crop_rows|field|earth or soil|",
            "farm_bolts|iron|iron or metal|40 38 36",
            "farm_abbey_wall_stain_moss_and_dirt_overlay|hide|paint or colour only|",
            "farm_oak_beam_oak_beam_jpg|beam|wood beam or timber|",
            "farm_chronos_garden_earth|soil|earth or soil|92 66 44",
            "farm_fir_floor_boards_fir_floor_jpg|boards_aestrin|wood boards|",
            "farm_iron_chronos_tamarack_fallback|iron|iron or metal|60 60 62",
            "farm_bark_chronos_log_piles|bark|bark or log|94 72 52",
            "farm_terracotta_floor_tiles_chronos_fort_house|brick_red|brick|",
            "farm_chronos_fort_house_plaster|plaster_aestrin|plaster or render|214 200 176",
            "farm_chimney_cap_terracotta|terracotta|brick|150 84 58",
            "farm_wall_ivy_chronos|leaves|ivy or leaves|34 78 30",
            "farm_oak_boards_oak_boards_jpg|boards_aestrin|wood boards|",
            "farm_stepping_stones|stone_aestrin|stone or rock|150 144 132",
            "farm_chronos_house_plaster|plaster_aestrin|plaster or render|206 190 160",
            "farm_cedar_floor_boards_cedar_floor_jpg|boards_plain|wood boards|",
            "farm_chronos_house_stone|stone_aestrin|stone or rock|134 126 112",
            "farm_chronos_manor_floor_tiles_abbey_floor_picture_mu|brick_red|brick|",
            "farm_chronos_manor_dark_floor_tiles|brick_red|brick|",
            "farm_fireplace_grate|iron|iron or metal|46 44 43",
            "farm_glass_farmsh|already|glass|",
            "farm_firebox_soot|soot|paint or colour only|38 34 31",
            "farm_hearth_and_surround_stone|stone_aestrin|stone or rock|146 138 124",
            "farm_house_rock_walls_fallback_when_the_island_has_no|rock|stone or rock|150 136 118",
            "farm_ceiling_planks_dark|boards_aestrin|wood boards|84 58 42",
            "farm_fey_house_plaster|plaster_aestrin|plaster or render|228 200 166",
            "farm_terracotta_floor_fey_house|brick_red|brick|",
            "farm_feyrockmat_terr|already|stone or rock|",
            "farm_furniture_wood_fey_house|boards_plain|wood boards|112 79 62",
            "farm_bedding_cloth_fey_house|canvas|canvas or cloth|226 214 188",
            "farm_feybakeground_terr_gx0_gz0_gw_gh_out_bsaid|already|earth or soil|",
            "farm_garden_ground_fallback|grass_aestrin|grass|132 140 92",
            "farm_brown_earth_fallback|soil|earth or soil|96 74 52",
            "farm_fey_house_plaster_warm|plaster_aestrin|plaster or render|238 196 150",
            "farm_flagstones_fey_house|stone_dressed|stone or rock|128 120 108",
            "farm_feygamerock_scen_terr_out_rocktile|already|stone or rock|",
            "farm_feydirtmat_terr_out_dirtfrom|already|earth or soil|",
            "farm_arcade_stucco_fallback_when_the_game_s_paint_is_|plaster_aestrin|plaster or render|176 150 132",
            "farm_coffee_cherries|keep|crop|118 20 24",
            "farm_cutout_fieldshader_null_fieldshader_farmsh_tex_c|already|crop|",
            "farm_cropmat_tea_bushes|already|crop|",
            "farm_coffee_soil|soil|earth or soil|98 74 52",
            "farm_coffee_mulch|mulch|earth or soil|64 44 30",
            "farm_shrine_plaster_white|plaster_aestrin|plaster or render|226 222 210",
            "farm_shrine_paper_glowing_shoji|keep|canvas or cloth|236 230 210",
            "farm_shrine_iron|iron|iron or metal|34 34 36",
            "farm_shrine_rope|rope|rope|184 160 102",
            "farm_shrine_paper_streamers|canvas|canvas or cloth|242 240 232",
            "farm_shrine_bronze|brass|iron or metal|158 124 70",
            "farm_shrine_sakaki_leaves|leaves|ivy or leaves|56 82 44",
            "farm_shrine_lantern_glow|keep|other|236 194 130",
            "farm_shrine_red_lacquer|flat_ink_bottle_redd|paint or colour only|122 34 28",
            "farm_shrine_stone|stone_dressed|stone or rock|122 118 110",
            "farm_fort_courtyard_slabs|paving_grey|stone or rock|150 143 133",
            "farm_fort_courtyard_seams_dark_joint_lines_over_the_s|keep|other|",
            "farm_fort_gravel_walks|gravel|sand|",
            "farm_farm_timber_farmtimber|boards_aestrin|wood beam or timber|96 61 42",
            "farm_farm_boards_farmboards|boards_aestrin|wood boards|104 66 46",
            "farm_fort_english_grass_a_terrain_layer_of_ours|grass_aestrin|grass|",
            "farm_terracotta_planters_fort_garden|terracotta|paint or colour only|",
            "farm_pale_sign_board_kicia_bay|keep|paint or colour only|",
            "farm_dark_wood_lamp_post|boards_aestrin|wood beam or timber|46 40 35",
            "farm_lamp_iron|iron|iron or metal|40 40 42",
            "farm_garden_tool_handles|boards_aestrin|wood beam or timber|74 54 38",
            "farm_garden_tool_iron|iron|iron or metal|92 94 96",
            "farm_watering_can_tin|tin|iron or metal|118 120 116",
            "farm_canvas_sack|canvas|canvas or cloth|170 142 102",
            "farm_garden_pot_terracotta|terracotta|paint or colour only|166 92 62",
            "farm_garden_pot_soil|soil|earth or soil|30 22 16",
            "farm_potted_tree_trunk|bark|bark or log|92 70 50",
            "farm_potted_crop_fruit_colour_per_crop|keep|crop|",
            "farm_grc_sun_shades_canvas|canvas|canvas or cloth|",
            "farm_grc_house_plaster|plaster_alankh|plaster or render|226 198 160",
            "farm_cedar_trim_cedar_trim_jpg|beam|wood beam or timber|",
            "farm_crocus_flowers_grc_roof_garden|crop_flower|crop|",
            "farm_fireplace_logs_bark|bark|bark or log|",
            "farm_fireplace_firedogs|iron|iron or metal|",
            "farm_cedar_boards_cedar_boards_jpg|boards_emerald|wood boards|",
            "farm_kicia_house_plaster|plaster_aestrin|plaster or render|230 218 194",
            "farm_kicia_house_shoji_paper|canvas|canvas or cloth|236 230 212",
            "farm_kicia_house_stone|stone_dressed|stone or rock|124 120 114",
            "farm_kicia_house_ridge_grey|stone_blocks_grey|roof tile|70 72 76",
            "farm_kicia_house_tatami_woven_rush|thatch|thatch|",
            "farm_coconuts_lion_s_fang|keep|crop|96 70 40",
            "farm_lion_s_fang_plaster|plaster_alankh|plaster or render|180 146 121",
            "farm_lion_s_fang_stone|stone_dressed|stone or rock|128 105 87",
            "farm_lion_s_fang_logs|bark|bark or log|112 79 62",
            "farm_lion_s_fang_roof_tiles|roof_aestrin|roof tile|166 108 84",
            "farm_brick_lion_s_fang|brick_red|brick|",
            "farm_lion_s_fang_canvas|canvas|canvas or cloth|226 214 188",
            "farm_iron_lion_s_fang_4_uses|iron|iron or metal|46 44 42",
            "farm_malefic_barn_roof_tiles|roof_aestrin|roof tile|150 92 72",
            "farm_malefic_house_plaster|plaster_aestrin|plaster or render|214 202 182",
            "farm_terracotta_floor_malefic_house|brick_red|brick|",
            "farm_lime_tree_trunks|bark|bark or log|104 90 70",
            "farm_lime_tree_leaves|leaves|ivy or leaves|28 64 28",
            "farm_limes_on_the_trees|keep|crop|118 158 52",
            "farm_oasis_well_frame_wood|beam|wood beam or timber|98 68 48",
            "farm_oasis_water_ripples_normal_map|keep|other|",
            "farm_oasis_packed_shell_path|sand|sand|",
            "farm_old_ankh_window_glass|glass|glass|",
            "farm_akcutmat_akhillpaint_the_hill_cliff_home_s_cuts|already|other|",
            "farm_akcutmat_roompaint_the_copied_tavern_room_its_ba|already|other|",
            "farm_akcutmat_was_d4_s_pilasters_the_west_one_cut|already|other|",
            "farm_saffron_book_cover_leather|keep|paint or colour only|96 46 36",
            "farm_saffron_book_pages|keep|other|226 214 184",
            "farm_seed_card|keep|other|230 218 186",
            "farm_pavilion_canvas_saffron_farm|canvas|canvas or cloth|224 208 170",
            "farm_wisteria_stems|bark|bark or log|92 74 52",
            "farm_wisteria_leaves|leaves|ivy or leaves|70 120 40",
            "farm_wisteria_flowers|keep|ivy or leaves|",
            "farm_yard_tool_handles|beam|wood beam or timber|74 54 38",
            "farm_yard_tool_iron|iron|iron or metal|92 94 96",
            "farm_canvas_sack_saffron_yard|canvas|canvas or cloth|170 142 102",
            "farm_compost|mulch|earth or soil|64 46 32",
            "farm_speech_bubble|keep|other|",
            "farm_pale_weathered_sign_board|keep|paint or colour only|218 203 170",
            "farm_black_frame|soot|paint or colour only|20 18 16",
            "farm_seed_label|keep|other|160 136 112",
            "farm_wall_ivy_saffron|leaves|ivy or leaves|",
            "farm_saffron_gravel|gravel|sand|",
            "farm_saffron_soil_fields|field|earth or soil|",
            "farm_market_awning|canvas|canvas or cloth|214 196 158",
            "farm_fig_trunks|bark|bark or log|150 142 128",
            "farm_fig_leaves|leaves|ivy or leaves|56 104 40",
            "farm_figs|keep|crop|104 52 112",
            "farm_orchard_tree_trunks|bark|bark or log|96 78 58",
            "farm_palm_stems_banana|bark_palm|bark or log|108 120 72",
            "farm_orange_tree_leaves|leaves|ivy or leaves|30 70 28",
            "farm_apple_tree_leaves|leaves|ivy or leaves|52 98 40",
            "farm_oranges|keep|crop|238 140 30",
            "farm_apples|keep|crop|196 50 40",
            "farm_banana_fronds|leaves|crop|",
            "farm_banana_hands|keep|crop|",
            "farm_banana_hearts|keep|crop|",
            "farm_tobacco_stalks|flat_grass|crop|110 140 70",
            "farm_tobacco_leaves|crop_leafy|crop|",
            "farm_tobacco_flowers|crop_flower|crop|232 150 190",
            "farm_blue_tobacco_leaves|crop_leafy|crop|52 88 66",
            "farm_blue_tobacco_sugar_leaves|crop_leafy|crop|70 118 72",
            "farm_blue_tobacco_buds|crop_flower|crop|104 72 130",
            "farm_green_tobacco_leaves|crop_leafy|crop|46 92 38",
            "farm_green_tobacco_sugar_leaves|crop_leafy|crop|60 110 46",
            "farm_green_tobacco_buds|crop_flower|crop|78 122 60",
            "farm_carrot_tops|crop_leafy|crop|",
            "farm_potato_plants|crop_leafy|crop|40 92 34",
            "farm_cucumber_vines|crop_vine|crop|",
            "farm_cucumbers|keep|crop|58 112 40",
            "farm_sweet_potato_vines|crop_vine|crop|",
            "farm_cucumber_pea_stakes|beam|wood beam or timber|150 128 96",
            "farm_wheat|crop_wheat|crop|",
            "farm_cabbage_leaves|crop_leafy|crop|",
            "farm_cabbage_heads|keep|crop|166 190 122",
            "farm_pea_vines|crop_vine|crop|",
            "farm_tea_bushes_ours|crop_bush|crop|30 70 34",
            "farm_mushroom_stems|keep|crop|222 212 192",
            "farm_cave_mushroom_caps|keep|crop|196 178 150",
            "farm_field_mushroom_caps|keep|crop|138 98 66",
            "farm_coffeeleafmat|already|crop|",
            "farm_rice|crop_wheat|crop|",
            "farm_saffron_adobe_walls|plaster_alankh|plaster or render|180 146 121",
            "farm_saffron_fort_stone_3_uses|stone_dressed|stone or rock|128 105 87",
            "farm_saffron_roof_tiles|roof_aestrin|roof tile|166 108 84",
            "farm_saffron_boards_colour_from_the_fort_s_palette|boards_plain|wood boards|",
            "farm_saffron_timber_colour_from_the_fort_s_palette|beam|wood beam or timber|",
            "farm_saffron_fort_stonework_five_tints|stone_dressed|stone or rock|",
            "farm_saffron_fort_mortar_dark|stone_blocks_grey|stone or rock|82 78 72",
            "farm_fire_flame_sheet|keep|other|",
            "farm_lighthouse_beam|keep|other|",
            "farm_fire_glow_blob|keep|other|",
            "farm_gamepiermat_buildings_e_paint_swamp_buildings_e_|already|wood boards|",
            "farm_gamepiermat_buildings_e_paint_buildings_e_paint|already|wood boards|",
            "farm_gamepiermat_buildings_a_paint_buildings_a_paint|already|wood boards|",
            "farm_sage_hills_parchment_tan|keep|paint or colour only|200 165 110",
            "farm_parchment_rolls|keep|paint or colour only|184 146 96",
            "farm_parchment_nails|iron|iron or metal|40 36 32",
            "farm_sage_hills_barn_timber|beam|wood beam or timber|70 46 40",
            "farm_sage_hills_barn_boards|boards_emerald|wood boards|92 62 52",
            "farm_seed_catalogue_cover_green|keep|other|46 82 52",
            "farm_seedling_soil|soil|earth or soil|52 38 28",
            "farm_green_painted_boards_green_boards_jpg_sen_na_ins|boards_emerald|wood boards|",
            "farm_sen_na_window_glass|glass|glass|",
            "farm_oasis_barn_boards|boards_plain|wood boards|",
            "farm_oasis_barn_floor_tiles|paving_grey|stone or rock|",
            "farm_barn_sign_text|keep|other|",
            "farm_estate_sign_text|keep|other|",
            "farm_for_sale_sign_text|keep|other|",
            "farm_oasis_house_roof_logs_inside|beam|wood beam or timber|",
            "farm_oasis_fence_wood|beam|wood beam or timber|104 66 46",
            "farm_gamemat_face_mat|already|other|",
            "farm_gamemat_npc_alankh|already|other|",
            "mt_dkcloverpicture_out_pic|already|ivy or leaves|",
            "mt_dalkey_larch_bark_atlas_with_needles|bark|bark or log|",
            "mt_dalkey_larch_needles|leaves|ivy or leaves|",
            "mt_tamarack_lighthouse_boards|boards_aestrin|wood boards|",
            "mt_lighthouse_beam|keep|other|",
            "mt_lighthouse_flame_sheet|keep|other|",
            "mt_lighthouse_fire_blob|keep|other|",
            "mt_lighthouse_hooks_iron|iron|iron or metal|",
            "mt_reef_kelp|keep|other|",
            "mt_reef_foam|keep|water|",
            "mt_snow_drift_patches|keep|other|",
            "mt_snowflakes|keep|other|",
            "mt_snow_clean|keep|other|",
            "mt_snow_trodden|keep|other|",
            "mt_glass|already|glass|",
            "mt_cistern_water_ripples_normal_map|keep|water|",
            "mt_camp_oak_fallback_when_the_bundle_is_missing|boards_aestrin|wood beam or timber|92 70 50",
            "mt_camp_boards_fallback|boards_aestrin|wood boards|170 140 104",
            "mt_camp_weathered_boards_fallback|boards_aestrin|wood boards|120 112 102",
            "mt_camp_log_bark_the_larches_bark|bark|bark or log|",
            "mt_camp_bark_fallback|bark|bark or log|94 72 52",
            "mt_camp_log_ends_rings|wood_light|bark or log|",
            "mt_camp_iron|iron|iron or metal|60 60 62",
            "mt_camp_tent_canvas|canvas|canvas or cloth|",
            "mt_camp_stone_fallback|stone_aestrin|stone or rock|140 136 128",
            "mt_camp_rope|rope|rope|150 128 96",
            "mt_camp_straw_ticking_mattress|canvas|canvas or cloth|170 152 116",
            "mt_well_s_depth_black|keep|other|10 13 13",
            "mt_camp_earth_fallback|path|earth or soil|150 128 100",
            "mt_lantern_post_wood_camp|beam|wood beam or timber|76 61 48",
            "mt_lantern_iron_camp|iron|iron or metal|26 26 26",
            "mt_ledger_leather|keep|other|96 46 36",
            "mt_ledger_pages|keep|other|226 214 184",
            "mt_tobacco_trade_buttons_ui_tobmat_0_3|keep|other|",
            "mt_tower_fireplace_logs_bark|bark|bark or log|",
            "mt_happy_bay_walkway_timber|boards_aestrin|wood beam or timber|104 95 84",
            "mt_happy_bay_walkway_boards|boards_aestrin|wood boards|121 110 96",
            "mt_happy_bay_walkway_boards_2|boards_aestrin|wood boards|112 102 90",
            "mt_happy_bay_walkway_piles|boards_aestrin|wood beam or timber|78 70 62",
            "mt_trail_earth|path|earth or soil|",
            "mt_trail_packed_earth_solid|path|earth or soil|",
            "mt_drytex_t_nm_lgw_d45_goldstraw_straw_0_88f|already|grass|",
            "mt_drytex_cl_mosstone_0_62f|already|grass|",
            "mt_hillmaterial_ctx_island|already|earth or soil|",
            "mt_gamedockmat_buildings_a_paint_buildings_a_paint_|already|wood boards|",
            "mt_gamedockmat_buildings_e_paint_buildings_e_paint_|already|wood boards|",
            "mt_gamemat_face_mat|already|other|",
            "mt_gamemat_npc_alankh|already|other|",
            "bs_worn_cast_iron_stoves|iron|iron or metal|",
            "bs_stove_handle_wood_turned|wood_warm|wood beam or timber|",
            "bs_stove_window_glass_copies_a_game_bottle_glass_wh|glass|glass|",
            "bs_gallus_glass_pane_cabin_stove|glass|glass|",
            "bs_unlit_pane_cabin_stove|glass|glass|",
            "bs_hearth_bricks_grime_brick_galley|brick_red|brick|",
            "bs_hearth_copper_sheets_grimed|brass|iron or metal|",
            "bs_hearth_spark_screen_wire|iron|iron or metal|",
            "vit_pie_lattice_pie_lattice_jpg|keep|food|",
            "vit_pie_crust_pie_crust_jpg|keep|food|",
            "vit_pie_filling_pie_filling_jpg|keep|food|",
            "vit_pie_crumble_pie_crumble_jpg|keep|food|",
            "vit_pie_filling_darker|keep|food|219 209 204",
            "vit_pie_mash_top_pie_mash_jpg|keep|food|",
            "vit_shepherd_s_pie_filling_pie_filling_shep_jpg|keep|food|",
            "vit_plain_pie_filling_pie_filling_plain_jpg|keep|food|",
            "vit_pudding_skin_pud_jpg|keep|food|",
            "vit_pudding_inside_pud_jpg|keep|food|",
            "vit_scrambled_egg|keep|food|",
            "vit_raw_egg|keep|food|",
            "vit_rice|keep|food|",
            "vit_coconut_flesh|keep|food|",
            "vit_meat_hunk|keep|food|",
            "vit_beef|keep|food|",
            "vit_egg_shell|keep|food|",
            "vit_fried_egg|keep|food|",
            "vit_dough|keep|food|",
            "vit_bookmaterial_cr_sharedmaterial_out_drawn|already|other|",
            "vit_bookmaterial_lr_sharedmaterial_out_d2|already|other|",
            "vit_bookmaterial_r_sharedmaterial_out_d3|already|other|",
            "vit_victualling_book_pages|keep|other|",
            "vit_paint_jar_color_white_0f_0_55f_t|already|other|",
            "vit_mill_wood_blotched|beam|wood beam or timber|",
            "vit_mill_basin_stone|stone_dressed|stone or rock|",
            "vit_millstone|stone_dressed|stone or rock|",
            "vit_burlap_sack_canvas|canvas|canvas or cloth|",
            "vit_mill_tent_canvas|canvas|canvas or cloth|",
            "vit_sack_stencil_lettering|keep|other|",
            "vit_dried_residue_per_liquid|keep|food|",
            "vit_dough_mound_in_a_pot|keep|food|219 204 168",
            "vit_dish_in_a_jar|keep|food|92 69 41",
            "vit_cask_staves_wood|boards_plain|wood boards|",
            "vit_cask_hoops_iron|iron|iron or metal|31 29 28",
            "vit_jar_cork|wood_light|other|",
            "vit_jar_wax_seal_red|flat_ink_bottle_redd|paint or colour only|97 19 17",
            "vit_straw_hen_nest|thatch|thatch|189 161 97",
            "vit_hen_feathers_colour|keep|other|140 82 41",
            "vit_hen_comb|keep|other|158 26 20",
            "vit_hen_beak|keep|other|209 158 64",
            "vit_chicken_hen_feathers_picture|keep|other|219 199 158",
            "vit_cabbage_shared_provisions|keep|food|",
            "vit_sack_of_peas_shared_provisions|keep|food|",
            "vit_lime_shared_provisions|keep|food|",
            "vit_cabbage_wedge_shared_provisions|keep|food|",
            "vit_pile_of_peas_shared_provisions|keep|food|",
            "vit_lime_slice_shared_provisions|keep|food|",
            "vit_sea_biscuit_shared_provisions|keep|food|",
            "mt_brick_wall|stone_dressed|brick|",
            "mt_brick_vault|stone_dressed|brick|",
            "mt_brick_grime|stone_dressed|brick|",
            "mt_firebrick|brick_red|brick|",
            "mt_paving|paving_grey|stone or rock|",
            "mt_ashlar|stone_dressed|stone or rock|",
            "mt_plaster|plaster_aestrin|plaster or render|",
            "mt_exterior|stone_rough|plaster or render|",
            "mt_hearth_slate|stone_blocks_grey|stone or rock|",
            "mt_green_boards|boards_aestrin|wood boards|",
            "mt_floor_boards|boards_aestrin|wood boards|",
            "mt_door_oak|beam|wood boards|",
            "mt_map_glass|glass|glass|140 166 178",
            "mt_map_iron|iron|iron or metal|28 28 28",
            "mt_map_soot|soot|paint or colour only|5 5 5",
            "mt_map_rope|rope_flat|rope|143 122 92",
            "mt_map_water|water|water|36 102 133",
            "farm_abbey_oak_boards|boards_aestrin|wood boards|",
            "farm_abbey_room_plaster|plaster_aestrin|plaster or render|",
            "farm_abbey_abbey_floor|brick_red|brick|",
            "farm_abbey_abbey_floor_dark|brick_red|brick|",
            "farm_abbey_abbey_flags|stone_dressed|stone or rock|",
            "farm_abbey_abbey_t00|boards_aestrin|wood beam or timber|",
            "farm_abbey_abbey_t02|boards_aestrin|wood beam or timber|",
            "farm_abbey_abbey_t03|keep|wood boards|",
            "farm_abbey_abbey_t04|keep|glass|",
            "farm_abbey_abbey_t05|boards_aestrin|wood beam or timber|",
            "farm_abbey_abbey_t06|stone_blocks_grey|stone or rock|",
            "farm_abbey_abbey_t07|boards_aestrin|wood beam or timber|",
            "farm_abbey_abbey_t08|boards_aestrin|wood beam or timber|",
            "farm_abbey_abbey_t01|glass|glass|",
            "farm_abbey_dark_fittings|iron|iron or metal|11 11 13",
            "bs_hearth_firebrick|brick_red|brick|",
            "bs_hearth_soot_films|keep|other|",
            "bs_pipe|iron|iron or metal|23 22 22",
            "bs_brass|brass|iron or metal|179 149 90",
            "bs_soot|soot|paint or colour only|11 9 8",
            "bs_copper|brass|iron or metal|140 77 43",
            "bs_brick_tints|brick_red|brick|140 77 54",
            "bs_mortar|stone_dressed|stone or rock|153 143 122",
            "bs_coals_ash|keep|other|18 5 3",
            "bs_bundle_pieces|keep|other|",
            "vit_beef_chop|keep|food|",
            "vit_beef_slice|keep|food|",
            "vit_hen_feathers|keep|other|",
            "vit_stencil_rice|keep|other|",
            "vit_stencil_flour|keep|other|",
            "vit_stencil_oats|keep|other|",
            "vit_mill_wood|keep|wood beam or timber|",
            "vit_mill_basin|keep|stone or rock|",
            "vit_mill_stone|keep|stone or rock|",
            "vit_slices_overlay|hide|food|",
            "farm_lamp_glass|keep|other|140 128 102",
            "farm_well_water|water|water|36 102 133",
            "farm_fire_coals|keep|other|230 115 38",
            "mt_lh_copper|brass|iron or metal|77 110 92",
            "mt_lh_iron|iron|iron or metal|26 26 26",
            "mt_lh_soot|soot|paint or colour only|18 15 14",
            "mt_lh_glass|glass|glass|184 217 242",
            "mt_lantern_post|beam|wood beam or timber|77 61 48",
            "mt_lantern_iron|iron|iron or metal|26 26 26",
            "mt_tin_cap|tin|iron or metal|120 125 128",
            "mt_pull_cord|rope_flat|rope|140 115 77",
            "mt_sale_board|keep|paint or colour only|219 212 189",
            "mt_seamarks|keep|paint or colour only|",
            "mt_fire_coals|keep|other|",
            "mt_lh_roof_brick02|already|roof tile|",
            "mt_lh_wood_boneisle|already|wood beam or timber|",
            "mt_pier_fortstone|already|stone or rock|",
            "mt_reef_granite|already|stone or rock|",
            "mt_dalkey_ground|already|earth or soil|",
            "mt_dalkey_terrain|already|grass|",
        };

        /// <summary>
        /// Each line is scope:signature|row id, and only lines of this assembly's scope are loaded.
        /// The signature takes one of the shapes the Sig overloads build: maker|size|r,g,b|seed,
        /// with '*' as a wildcard or '-' for a part that is not used, or a maker and a key that Sig
        /// uses as given.
        /// </summary>
        internal static readonly string[] SigTable = new string[]
        {
            "farm:Mottled|64|128,118,104|223|farm_dock_and_farm_stone_warm_grey",
            "farm:Mottled|16|44,42,40|5|farm_wire_dark_iron",
            "farm:Mottled|64|74,54,38|61|farm_vine_post_bark",
            "farm:IvyTex|256|58,108,38|29|farm_grape_vine_leaves",
            "farm:Mottled|128|86,60,42|3413|farm_mulch",
            "farm:jpg|fir_trim.jpg|farm_fir_trim_fir_trim_jpg",
            "farm:Mottled|128|78,56,40|2207|farm_garden_soil",
            "farm:Mottled|16|40,38,36|7|farm_bolts",
            "farm:AbbeyStainMat|farm_abbey_wall_stain_moss_and_dirt_overlay",
            "farm:jpg|oak_beam.jpg|farm_oak_beam_oak_beam_jpg",
            "farm:Mottled|128|92,66,44|7711|farm_chronos_garden_earth",
            "farm:jpg|fir_floor.jpg|farm_fir_floor_boards_fir_floor_jpg",
            "farm:Mottled|64|60,60,62|9311|farm_iron_chronos_tamarack_fallback",
            "farm:Mottled|128|94,72,52|9313|farm_bark_chronos_log_piles",
            "farm:TerracottaTex|512|-|4473|farm_terracotta_floor_tiles_chronos_fort_house",
            "farm:TerracottaTex|512|-|4471|farm_terracotta_floor_tiles_chronos_fort_house",
            "farm:Mottled|128|214,200,176|8801|farm_chronos_fort_house_plaster",
            "farm:Mottled|64|150,84,58|8803|farm_chimney_cap_terracotta",
            "farm:IvyTex|256|34,78,30|4433|farm_wall_ivy_chronos",
            "farm:jpg|oak_boards.jpg|farm_oak_boards_oak_boards_jpg",
            "farm:Mottled|64|150,144,132|4453|farm_stepping_stones",
            "farm:Mottled|128|206,190,160|7701|farm_chronos_house_plaster",
            "farm:jpg|cedar_floor.jpg|farm_cedar_floor_boards_cedar_floor_jpg",
            "farm:Mottled|64|134,126,112|7703|farm_chronos_house_stone",
            "farm:ChTileMat|farm_chronos_manor_floor_tiles_abbey_floor_picture_mu",
            "farm:Mottled|32|46,44,43|8847|farm_fireplace_grate",
            "farm:Mottled|64|38,34,31|8841|farm_firebox_soot",
            "farm:Mottled|128|146,138,124|8843|farm_hearth_and_surround_stone",
            "farm:Mottled|128|150,136,118|907|farm_house_rock_walls_fallback_when_the_island_has_no",
            "farm:Planks|256|84,58,42|79|farm_ceiling_planks_dark",
            "farm:Mottled|128|228,200,166|1301|farm_fey_house_plaster",
            "farm:TerracottaTex|512|-|4403|farm_terracotta_floor_fey_house",
            "farm:Mottled|128|112,79,62|53|farm_furniture_wood_fey_house",
            "farm:Mottled|128|226,214,188|41|farm_bedding_cloth_fey_house",
            "farm:Mottled|64|132,140,92|77|farm_garden_ground_fallback",
            "farm:Mottled|128|96,74,52|2203|farm_brown_earth_fallback",
            "farm:Mottled|128|238,196,150|1301|farm_fey_house_plaster_warm",
            "farm:Tiles|256|128,120,108|6611|farm_flagstones_fey_house",
            "farm:Mottled|128|176,150,132|613|farm_arcade_stucco_fallback_when_the_game_s_paint_is_",
            "farm:Mottled|16|118,20,24|3301|farm_coffee_cherries",
            "farm:Mottled|128|98,74,52|3311|farm_coffee_soil",
            "farm:Mottled|128|64,44,30|3313|farm_coffee_mulch",
            "farm:Mottled|128|226,222,210|3101|farm_shrine_plaster_white",
            "farm:Mottled|64|236,230,210|3103|farm_shrine_paper_glowing_shoji",
            "farm:Mottled|32|34,34,36|3105|farm_shrine_iron",
            "farm:Mottled|64|184,160,102|3107|farm_shrine_rope",
            "farm:Mottled|32|242,240,232|3109|farm_shrine_paper_streamers",
            "farm:Mottled|64|158,124,70|3111|farm_shrine_bronze",
            "farm:Mottled|32|56,82,44|3113|farm_shrine_sakaki_leaves",
            "farm:Mottled|64|236,194,130|3115|farm_shrine_lantern_glow",
            "farm:Mottled|32|122,34,28|3117|farm_shrine_red_lacquer",
            "farm:Mottled|64|122,118,110|3119|farm_shrine_stone",
            "farm:CourtTex|256|150,143,133|317|farm_fort_courtyard_slabs",
            "farm:FortGravelTex|farm_fort_gravel_walks",
            "farm:Planks|256|96,61,42|73|farm_farm_timber_farmtimber",
            "farm:Planks|256|104,66,46|71|farm_farm_boards_farmboards",
            "farm:GrassTex|farm_fort_english_grass_a_terrain_layer_of_ours",
            "farm:TerracottaTex|512|-|4401|farm_terracotta_planters_fort_garden",
            "farm:Planks|128|46,40,35|4441|farm_dark_wood_lamp_post",
            "farm:Mottled|16|40,40,42|4443|farm_lamp_iron",
            "farm:Mottled|32|74,54,38|4425|farm_garden_tool_handles",
            "farm:Mottled|16|92,94,96|4427|farm_garden_tool_iron",
            "farm:Mottled|16|118,120,116|4429|farm_watering_can_tin",
            "farm:Mottled|32|170,142,102|4431|farm_canvas_sack",
            "farm:Mottled|64|166,92,62|6501|farm_garden_pot_terracotta",
            "farm:Mottled|64|30,22,16|6503|farm_garden_pot_soil",
            "farm:Mottled|16|92,70,50|6607|farm_potted_tree_trunk",
            "farm:GrcShadeTex|farm_grc_sun_shades_canvas",
            "farm:Mottled|128|226,198,160|2011|farm_grc_house_plaster",
            "farm:jpg|cedar_trim.jpg|farm_cedar_trim_cedar_trim_jpg",
            "farm:CrocusTex|farm_crocus_flowers_grc_roof_garden",
            "farm:BarkMat|farm_fireplace_logs_bark",
            "farm:IronMat|farm_fireplace_firedogs",
            "farm:jpg|cedar_boards.jpg|farm_cedar_boards_cedar_boards_jpg",
            "farm:Mottled|128|230,218,194|2711|farm_kicia_house_plaster",
            "farm:Mottled|64|236,230,212|2713|farm_kicia_house_shoji_paper",
            "farm:Mottled|64|124,120,114|2717|farm_kicia_house_stone",
            "farm:Mottled|64|70,72,76|2719|farm_kicia_house_ridge_grey",
            "farm:KhTatamiTex|farm_kicia_house_tatami_woven_rush",
            "farm:Mottled|16|96,70,40|311|farm_coconuts_lion_s_fang",
            "farm:Mottled|128|180,146,121|6101|farm_lion_s_fang_plaster",
            "farm:Mottled|64|128,105,87|6102|farm_lion_s_fang_stone",
            "farm:Mottled|64|112,79,62|6103|farm_lion_s_fang_logs",
            "farm:Tiles|256|166,108,84|6104|farm_lion_s_fang_roof_tiles",
            "farm:Brick|farm_brick_lion_s_fang",
            "farm:Mottled|128|226,214,188|6105|farm_lion_s_fang_canvas",
            "farm:Mottled|64|46,44,42|571|farm_iron_lion_s_fang_4_uses",
            "farm:Tiles|256|150,92,72|83|farm_malefic_barn_roof_tiles",
            "farm:Mottled|128|214,202,182|1301|farm_malefic_house_plaster",
            "farm:TerracottaTex|512|-|4402|farm_terracotta_floor_malefic_house",
            "farm:Mottled|64|104,90,70|4213|farm_lime_tree_trunks",
            "farm:IvyTex|256|28,64,28|4215|farm_lime_tree_leaves",
            "farm:Mottled|64|98,68,48|307|farm_oasis_well_frame_wood",
            "farm:ShellTex|farm_oasis_packed_shell_path",
            "farm:AkGlass|farm_old_ankh_window_glass",
            "farm:Mottled|32|96,46,36|211|farm_saffron_book_cover_leather",
            "farm:Mottled|32|226,214,184|213|farm_saffron_book_pages",
            "farm:Mottled|32|230,218,186|271|farm_seed_card",
            "farm:Mottled|64|224,208,170|195|farm_pavilion_canvas_saffron_farm",
            "farm:Mottled|16|92,74,52|133|farm_wisteria_stems",
            "farm:IvyTex|256|70,120,40|19|farm_wisteria_leaves",
            "farm:Mottled|32|74,54,38|221|farm_yard_tool_handles",
            "farm:Mottled|16|92,94,96|223|farm_yard_tool_iron",
            "farm:Mottled|32|170,142,102|225|farm_canvas_sack_saffron_yard",
            "farm:Mottled|32|64,46,32|227|farm_compost",
            "farm:Mottled|128|218,203,170|9321|farm_pale_weathered_sign_board",
            "farm:Mottled|8|20,18,16|179|farm_black_frame",
            "farm:Mottled|32|160,136,112|263|farm_seed_label",
            "farm:IvyTex|256|*|11|farm_wall_ivy_saffron",
            "farm:GravelTex|farm_saffron_gravel",
            "farm:SoilTex|farm_saffron_soil_fields",
            "farm:Mottled|64|214,196,158|131|farm_market_awning",
            "farm:Mottled|64|150,142,128|165|farm_fig_trunks",
            "farm:IvyTex|256|56,104,40|79|farm_fig_leaves",
            "farm:Mottled|64|96,78,58|161|farm_orchard_tree_trunks",
            "farm:Mottled|64|108,120,72|163|farm_palm_stems_banana",
            "farm:IvyTex|256|30,70,28|71|farm_orange_tree_leaves",
            "farm:IvyTex|256|52,98,40|73|farm_apple_tree_leaves",
            "farm:BananaBladeTex|farm_banana_fronds",
            "farm:Mottled|16|110,140,70|201|farm_tobacco_stalks",
            "farm:TobaccoLeafTex|farm_tobacco_leaves",
            "farm:FlowerHeadTex|32|232,150,190|-|farm_tobacco_flowers",
            "farm:PalmateLeafTex|128|52,88,66|-|farm_blue_tobacco_leaves",
            "farm:PalmateLeafTex|64|70,118,72|-|farm_blue_tobacco_sugar_leaves",
            "farm:BudTex|48|104,72,130|-|farm_blue_tobacco_buds",
            "farm:PalmateLeafTex|128|46,92,38|-|farm_green_tobacco_leaves",
            "farm:PalmateLeafTex|64|60,110,46|-|farm_green_tobacco_sugar_leaves",
            "farm:BudTex|48|78,122,60|-|farm_green_tobacco_buds",
            "farm:CarrotTex|farm_carrot_tops",
            "farm:IvyTex|128|40,92,34|77|farm_potato_plants",
            "farm:CucumberTex|farm_cucumber_vines",
            "farm:Mottled|16|58,112,40|171|farm_cucumbers",
            "farm:SweetPotatoTex|farm_sweet_potato_vines",
            "farm:Mottled|32|150,128,96|181|farm_cucumber_pea_stakes",
            "farm:WheatTex|farm_wheat",
            "farm:CabbageLeafTex|farm_cabbage_leaves",
            "farm:Mottled|16|166,190,122|951|farm_cabbage_heads",
            "farm:PeaVineTex|farm_pea_vines",
            "farm:IvyTex|128|30,70,34|191|farm_tea_bushes_ours",
            "farm:Mottled|16|222,212,192|241|farm_mushroom_stems",
            "farm:Mottled|32|196,178,150|243|farm_cave_mushroom_caps",
            "farm:Mottled|32|138,98,66|245|farm_field_mushroom_caps",
            "farm:Mottled|128|180,146,121|11|farm_saffron_adobe_walls",
            "farm:Mottled|128|128,105,87|23|farm_saffron_fort_stone_3_uses",
            "farm:Tiles|256|166,108,84|83|farm_saffron_roof_tiles",
            "farm:Planks|256|*|71|farm_saffron_boards_colour_from_the_fort_s_palette",
            "farm:Planks|256|*|73|farm_saffron_timber_colour_from_the_fort_s_palette",
            "farm:Mottled|128|*|101|farm_saffron_fort_stonework_five_tints",
            "farm:Mottled|128|*|102|farm_saffron_fort_stonework_five_tints",
            "farm:Mottled|128|*|103|farm_saffron_fort_stonework_five_tints",
            "farm:Mottled|128|*|104|farm_saffron_fort_stonework_five_tints",
            "farm:Mottled|128|*|105|farm_saffron_fort_stonework_five_tints",
            "farm:Mottled|64|82,78,72|91|farm_saffron_fort_mortar_dark",
            "farm:Mottled|128|200,165,110|8803|farm_sage_hills_parchment_tan",
            "farm:Mottled|64|184,146,96|8807|farm_parchment_rolls",
            "farm:Mottled|32|40,36,32|8809|farm_parchment_nails",
            "farm:Mottled|128|70,46,40|6113|farm_sage_hills_barn_timber",
            "farm:Planks|256|92,62,52|6127|farm_sage_hills_barn_boards",
            "farm:Mottled|32|46,82,52|6311|farm_seed_catalogue_cover_green",
            "farm:Mottled|64|52,38,28|6303|farm_seedling_soil",
            "farm:jpg|green_boards.jpg|farm_green_painted_boards_green_boards_jpg_sen_na_ins",
            "farm:SnGlassMat|farm_sen_na_window_glass",
            "farm:FloorTiles|farm_oasis_barn_floor_tiles",
            "farm:Planks|256|*|79|farm_oasis_house_roof_logs_inside",
            "farm:Planks|256|104,66,46|91|farm_oasis_fence_wood",
            "mt:DkBarkAtlas|mt_dalkey_larch_bark_atlas_with_needles",
            "mt:DkNeedleAtlas|mt_dalkey_larch_needles",
            "mt:LhPlanks|mt_tamarack_lighthouse_boards",
            "mt:IronMat|mt_lighthouse_hooks_iron",
            "mt:CampMottled|64|92,70,50|7101|mt_camp_oak_fallback_when_the_bundle_is_missing",
            "mt:CampMottled|64|170,140,104|7103|mt_camp_boards_fallback",
            "mt:CampMottled|64|120,112,102|7105|mt_camp_weathered_boards_fallback",
            "mt:DkLogBarkMat|mt_camp_log_bark_the_larches_bark",
            "mt:CampMottled|128|94,72,52|9313|mt_camp_bark_fallback",
            "mt:CampRings|mt_camp_log_ends_rings",
            "mt:CampMottled|64|60,60,62|9311|mt_camp_iron",
            "mt:CampCanvas|mt_camp_tent_canvas",
            "mt:CampMottled|64|140,136,128|7141|mt_camp_stone_fallback",
            "mt:CampMottled|32|150,128,96|9401|mt_camp_rope",
            "mt:CampMottled|64|170,152,116|9411|mt_camp_straw_ticking_mattress",
            "mt:CampMat|well's depth|mt_well_s_depth_black",
            "mt:CampMottled|64|150,128,100|7151|mt_camp_earth_fallback",
            "mt:CampMat|lantern post|mt_lantern_post_wood_camp",
            "mt:CampMat|lantern iron|mt_lantern_iron_camp",
            "mt:CampMottled|32|96,46,36|7211|mt_ledger_leather",
            "mt:CampMottled|32|226,214,184|7213|mt_ledger_pages",
            "mt:BarkMat|mt_tower_fireplace_logs_bark",
            "bs:ScuffTexture|bs_worn_cast_iron_stoves",
            "bs:WoodTexture|bs_stove_handle_wood_turned",
            "bs:GlassMaterial|bs_stove_window_glass_copies_a_game_bottle_glass_wh",
            "bs:GallusGlass|bs_gallus_glass_pane_cabin_stove",
            "bs:UnlitPane|bs_unlit_pane_cabin_stove",
            "bs:GrimeTexture|512|-|1750|bs_hearth_bricks_grime_brick_galley",
            "bs:GrimeTexture|512|-|1777|bs_hearth_copper_sheets_grimed",
            "bs:WireScreenTexture|bs_hearth_spark_screen_wire",
            "vit:Paint|pie_lattice.jpg|vit_pie_lattice_pie_lattice_jpg",
            "vit:Paint|pie_crust.jpg|vit_pie_crust_pie_crust_jpg",
            "vit:Paint|pie_filling.jpg|vit_pie_filling_pie_filling_jpg",
            "vit:Paint|pie_crumble.jpg|vit_pie_crumble_pie_crumble_jpg",
            "vit:Paint|pie_mash.jpg|vit_pie_mash_top_pie_mash_jpg",
            "vit:Paint|pie_filling_shep.jpg|vit_shepherd_s_pie_filling_pie_filling_shep_jpg",
            "vit:Paint|pie_filling_plain.jpg|vit_plain_pie_filling_pie_filling_plain_jpg",
            "vit:BlotchTex|mill wood|vit_mill_wood_blotched",
            "vit:BlotchTex|mill basin|vit_mill_basin_stone",
            "vit:BlotchTex|mill stone|vit_millstone",
            "vit:BurlapTex|vit_burlap_sack_canvas",
            "vit:TentCanvasTex|vit_mill_tent_canvas",
            "vit:Paint|dough mound|vit_dough_mound_in_a_pot",
            "vit:Paint|dish in a jar|vit_dish_in_a_jar",
            "vit:WoodTexture|vit_cask_staves_wood",
            "vit:Paint|cask iron|vit_cask_hoops_iron",
            "vit:CorkTexture|vit_jar_cork",
            "vit:Paint|jar wax|vit_jar_wax_seal_red",
            "vit:Paint|straw|vit_straw_hen_nest",
            "vit:Paint|hen |vit_hen_feathers_colour",
            "vit:Paint|hen comb|vit_hen_comb",
            "vit:Paint|hen beak|vit_hen_beak",
            "vit:Paint|chicken|vit_chicken_hen_feathers_picture",
            "mt:bundle|brick_wall|mt_brick_wall",
            "mt:bundle|brick_vault|mt_brick_vault",
            "mt:bundle|brick_grime|mt_brick_grime",
            "mt:bundle|firebrick|mt_firebrick",
            "mt:bundle|paving|mt_paving",
            "mt:bundle|ashlar|mt_ashlar",
            "mt:bundle|plaster|mt_plaster",
            "mt:bundle|exterior|mt_exterior",
            "mt:bundle|hearth_slate|mt_hearth_slate",
            "mt:bundle|green_boards|mt_green_boards",
            "mt:bundle|floor_boards|mt_floor_boards",
            "mt:bundle|door_oak|mt_door_oak",
            "farm:abbeybundle|oak_boards|farm_abbey_oak_boards",
            "farm:abbeybundle|room_plaster|farm_abbey_room_plaster",
            "farm:abbeybundle|abbey_floor|farm_abbey_abbey_floor",
            "farm:abbeybundle|abbey_floor_dark|farm_abbey_abbey_floor_dark",
            "farm:abbeybundle|abbey_flags|farm_abbey_abbey_flags",
            "farm:abbeybundle|abbey_t00|farm_abbey_abbey_t00",
            "farm:abbeybundle|abbey_t02|farm_abbey_abbey_t02",
            "farm:abbeybundle|abbey_t03|farm_abbey_abbey_t03",
            "farm:abbeybundle|abbey_t04|farm_abbey_abbey_t04",
            "farm:abbeybundle|abbey_t05|farm_abbey_abbey_t05",
            "farm:abbeybundle|abbey_t06|farm_abbey_abbey_t06",
            "farm:abbeybundle|abbey_t07|farm_abbey_abbey_t07",
            "farm:abbeybundle|abbey_t08|farm_abbey_abbey_t08",
            "farm:abbeybundle|abbey_t01|farm_abbey_abbey_t01",
            "bs:bundle|firebrick|bs_hearth_firebrick",
            "vit:bundle|beef_chop|vit_beef_chop",
            "vit:bundle|beef_slice|vit_beef_slice",
            "vit:bundle|hen_feathers|vit_hen_feathers",
            "vit:bundle|stencil_rice|vit_stencil_rice",
            "vit:bundle|stencil_flour|vit_stencil_flour",
            "vit:bundle|stencil_oats|vit_stencil_oats",
            "vit:bundle|mill_wood|vit_mill_wood",
            "vit:bundle|mill_basin|vit_mill_basin",
            "vit:bundle|mill_stone|vit_mill_stone",
            "vit:jpg|slices_overlay.png|vit_slices_overlay",
            "mt:map|Iron|mt_map_iron",
            "mt:map|Soot|mt_map_soot",
            "mt:map|Rope|mt_map_rope",
            "mt:map|Water|mt_map_water",
            "farm:abbeycolour|0.045 0.045 0.05 1.0|farm_abbey_dark_fittings",
        };
    }
}
