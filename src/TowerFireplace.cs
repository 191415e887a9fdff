using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TamarackIsland
{
    /// <summary>
    /// The mouth of a fireplace: logs are put on by clicking it with one held.
    /// </summary>
    public sealed class TowerFireplaceMouth : GoPointerButton
    {
        public TowerFireplace fire;
        private float _next;

        public override void Start()
        {
            base.Start();
        }

        private void Update()
        {
            Refresh(this, ref _next, fire, (f, held) => f.LookText(held));
        }

        // A click box's hover text from its owner's look, none while there is no owner (shared
        // with the camp's stove button).
        internal static void Refresh<T>(GoPointerButton b, ref float next, T owner, Func<T, PickupableItem, string> look) where T : UnityEngine.Object
        {
            // Refreshes ten times a second while looked at, once a second otherwise.
            if (Time.time < next) return;
            next = Time.time + (b.isLookedAt ? 0.1f : 1f);

            try
            {
                // A held item counts only while this is looked at with a pointer on it.
                PickupableItem held = b.isLookedAt && b.pointedAtBy != null ? b.pointedAtBy.GetHeldItem() : null;
                if (owner != null) b.description = look(owner, held);
                // The game's hover-hint is left blank.
                b.lookText = "";
            }
            catch (Exception) { }
        }

        public override bool OnItemClick(PickupableItem heldItem)
        {
            try
            {
                // With no fireplace the click is refused.
                return fire != null && fire.TryAddLog(heldItem);
            }
            catch (Exception e)
            {
                // A failure is logged and the click is reported as not handled.
                TowerFireplace.Warn("a click with '" + (heldItem != null ? heldItem.name : "nothing") + "' - " + e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// The keeper's fire. Logs clicked into its mouth (TowerFireplaceMouth, made by Init) burn one
    /// every hoursPerLog game hours, up to logsHeld at a time. Up to showMax of them lie on the
    /// grate (or the firedogs, or the hearth), with flames, a glow and smoke from smokeAt while it
    /// burns. The logs and the burn of the one alight are kept in the save under saveKey. Its
    /// statics serve the camp's stoves as well: the load count, the game's stove, smoke paint
    /// and the pieces of an unseen click box.
    /// </summary>
    public sealed class TowerFireplace : MonoBehaviour
    {
        public int logsHeld = 4;
        public float hoursPerLog = 3f;
        public bool firedogs;
        public bool grate = true;
        public int showMax = 4;
        public Transform smokeAt;
        public string saveKey;

        private int _logs;
        private float _burnt;
        private int _epoch = -1;
        private double _lastClock;
        private bool _clockSet;
        private float _nextKeep;
        private readonly System.Collections.Generic.List<ShipItem> _pending = new System.Collections.Generic.List<ShipItem>();
        private GameObject[] _shown = new GameObject[0];
        private ParticleSystem _flames;
        private ParticleSystem _smoke;
        private Light _glow;
        private bool _lit;
        private readonly System.Collections.Generic.List<UnityEngine.Object> _own = new System.Collections.Generic.List<UnityEngine.Object>();

        // a log lying in the fire: 42 cm long, 4.5 cm round
        private const float LogLength = 0.42f, LogRadius = 0.045f;

        // ---- the load count ------------------------------------------------------

        /// <summary>
        /// Counts the game's loads: the plugin's AfterLoad (a postfix on the game's load step)
        /// moves it on once for every save read. Whatever is kept in the save compares it with
        /// the count it last read, and reads the save again when it has moved.
        /// </summary>
        public static int LoadEpoch;

        // ---- the fire ------------------------------------------------------------

        /// <summary>
        /// Builds the fire's mouth (on the button layer), its logs, flames, glow and smoke.
        /// Returns a line for the build's report.
        /// </summary>
        public string Init(int buttonLayer)
        {
            var said = new System.Collections.Generic.List<string>();
            // the mouth: an unseen click box over the grate and in front of it (+z, into the room)
            var mouth = new GameObject("fireplace mouth (put a log on)");
            mouth.transform.SetParent(transform, false);
            mouth.transform.localPosition = new Vector3(0f, 0.35f, 0.1f);
            mouth.layer = buttonLayer;
            mouth.AddComponent<MeshFilter>().sharedMesh = NoOutline();
            MeshRenderer mr = mouth.AddComponent<MeshRenderer>();
            mr.sharedMaterial = UnseenMat();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            BoxCollider bc = mouth.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            bc.size = new Vector3(0.9f, 0.7f, 0.7f);
            TowerFireplaceMouth m = mouth.AddComponent<TowerFireplaceMouth>();
            if (m == null) throw new Exception("the fireplace's mouth could not take its click");
            m.fire = this;
            m.description = LookText(null);
            m.lookText = "";
            said.Add("a log clicked into its mouth burns " + hoursPerLog.ToString("F1") + " game hours, " + logsHeld + " at most");
            said.Add(MakeLogs());
            MakeFlames();
            said.Add(_flames != null ? "flames and a glow" : "a glow (no flames - no particle paint)");
            if (smokeAt != null)
            {
                _smoke = MakeSmoke(smokeAt, out string smokeSaid);
                said.Add(smokeSaid);
            }
            Show();
            if (!string.IsNullOrEmpty(saveKey)) said.Add("kept in the save as '" + saveKey + "'");
            return "the fireplace (" + string.Join(", ", said.ToArray()) + ")";
        }

        /// <summary>The hover text: the fire's state, and what a click with `held` would do.</summary>
        public string LookText(PickupableItem held)
        {
            string t = "fireplace\n" + (_logs > 0 ? _logs + " / " + logsHeld + " logs - burning" : "no wood - cold");
            if (held != null && held.GetComponent<StoveFuel>() != null) t += _logs >= logsHeld ? "\nfull" : "\nclick to put the log on";
            return t;
        }

        /// <summary>
        /// Puts the held firewood on the fire: it must be bought, not cargo for a delivery, and
        /// the fire must have room. The log is hidden at once and taken away on the next frame.
        /// </summary>
        public bool TryAddLog(PickupableItem held)
        {
            if (held == null) return false;
            StoveFuel sf = held.GetComponent<StoveFuel>();
            ShipItem si = held.GetComponent<ShipItem>();
            if (sf == null || sf.inserted || si == null || _pending.Contains(si)) return false;
            if (!si.sold) { Note("Buy the firewood first."); return false; }
            Good gd = held.GetComponent<Good>();
            if (gd != null && gd.GetMissionIndex() > -1) { Note("That wood is cargo for a delivery."); return false; }
            if (_logs >= logsHeld) { Note("The fireplace is full."); return false; }
            // A cold fire starts its first log afresh.
            if (_logs == 0) _burnt = 0f;
            _logs++;
            _nextKeep = 0f;
            try { si.FreezeItem(); } catch (Exception) { }
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>(true))
                if (r != null) r.enabled = false;
            _pending.Add(si);
            Show();
            if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogInfo("Tamarack: a log on the keeper's fire (" + _logs + " / " + logsHeld + ").");
            return true;
        }

        private void Update()
        {
            try { KeepTick(); } catch (Exception) { }
            if (_pending.Count > 0)
            {
                try { CampTentStove.Consume(_pending); } catch (Exception) { _pending.Clear(); }
            }
            try { Burn(); } catch (Exception) { }
            try { Show(); } catch (Exception) { }
        }

        // Burns by game hours as the tent's stove does (time spent loading, gaps over 72 hours and
        // the clock going back burn nothing); with no hours to a log the clock goes on, unburnt.
        private void Burn()
        {
            float gone = CampTentStove.HoursGone(ref _lastClock, ref _clockSet);
            if (hoursPerLog > 0f && CampTentStove.BurnLogs(gone, ref _logs, ref _burnt, hoursPerLog)) _nextKeep = 0f;
        }

        // After each load the fire is read back from the save before anything is written;
        // then it is written at most every 5 s, and at once after a change.
        private void KeepTick()
        {
            if (string.IsNullOrEmpty(saveKey) || GameState.modData == null || GameState.currentlyLoading || !GameState.playing) return;
            if (_epoch != LoadEpoch)
            {
                _epoch = LoadEpoch;
                Restore();
                return;
            }
            if (Time.time < _nextKeep) return;
            _nextKeep = Time.time + 5f;
            try { GameState.modData[saveKey] = CampTentStove.KeptText(_logs, _burnt); }
            catch (Exception) { }
        }

        private void Restore()
        {
            _clockSet = false;
            _nextKeep = 0f;
            string raw;
            int n;
            float b;
            if (!GameState.modData.TryGetValue(saveKey, out raw) || string.IsNullOrEmpty(raw)) { _logs = 0; _burnt = 0f; return; }
            if (!CampTentStove.ReadKept(raw, logsHeld, out n, out b)) return;
            _logs = n;
            _burnt = b;
            if (_logs > 0 && MartelloTowerPlugin.Log != null)
                MartelloTowerPlugin.Log.LogInfo("Tamarack: the keeper's fire as it was saved - " + _logs + " / " + logsHeld + " logs, burning.");
        }

        // What shows follows the logs: that many lying there (showMax at most), and flames, glow
        // and smoke while any burn. The glow flickers.
        private void Show()
        {
            int n = Mathf.Min(_logs, _shown.Length);
            for (int i = 0; i < _shown.Length; i++)
                if (_shown[i] != null && _shown[i].activeSelf != i < n) _shown[i].SetActive(i < n);
            bool lit = _logs > 0;
            if (lit != _lit)
            {
                _lit = lit;
                if (_flames != null) { if (lit) _flames.Play(); else _flames.Stop(); }
                if (_smoke != null) { var em = _smoke.emission; em.rateOverTime = lit ? 3.5f : 0f; }
                if (_glow != null) _glow.enabled = lit;
            }
            if (lit && _glow != null)
                _glow.intensity = 1.1f + 0.35f * Mathf.PerlinNoise(Time.time * 3f, 0.5f) + 0.1f * Mathf.Min(_logs, 4);
        }

        // The logs lie across the fire (along x), three to a row, each row on the gaps of the
        // one below.
        private string MakeLogs()
        {
            float y0 = grate ? 0.15f : firedogs ? 0.1f : 0f;
            Mesh mesh;
            Material[] mats;
            Quaternion turn;
            float scale;
            string from = GameLog(out mesh, out mats, out turn, out scale);
            if (mesh == null)
            {
                var lm = new MartelloTowerPlugin.LhMesh(0.5f);
                lm.Cyl(new Vector3(-LogLength * 0.5f, 0f, 0f), new Vector3(LogLength * 0.5f, 0f, 0f), LogRadius, 8);
                mesh = lm.ToMesh("tamarack keeper's fire log");
                var wood = new Material(Shader.Find("Standard")) { name = "tamarack keeper's fire log", color = new Color(0.33f, 0.24f, 0.16f) };
                if (wood.HasProperty("_Glossiness")) wood.SetFloat("_Glossiness", 0.05f);
                _own.Add(mesh);
                _own.Add(wood);
                mats = new[] { wood };
                turn = Quaternion.identity;
                scale = 1f;
            }
            int count = Mathf.Max(0, showMax);
            _shown = new GameObject[count];
            for (int i = 0; i < count; i++)
            {
                int row = i < 3 ? 0 : i < 5 ? 1 : 2, at = i < 3 ? i : i < 5 ? i - 3 : 0;
                float z = row == 0 ? (at - 1) * 0.1f : row == 1 ? (at - 0.5f) * 0.1f : 0f;
                var go = new GameObject("log " + (i + 1));
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3((i % 2 == 0 ? 1f : -1f) * 0.02f, y0 + LogRadius + row * LogRadius * 1.7f, z);
                go.transform.localRotation = Quaternion.Euler(0f, (i * 37 % 11) - 5f, 0f) * turn;
                go.transform.localScale = Vector3.one * scale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = mats;
                go.SetActive(false);
                _shown[i] = go;
            }
            return count + " logs to be seen (" + from + ")";
        }

        // The look of the game's own firewood (the first item that burns in a stove): its mesh
        // turned to lie along x and scaled to LogLength. Null, with the reason, when there is none.
        private static string GameLog(out Mesh mesh, out Material[] mats, out Quaternion turn, out float scale)
        {
            mesh = null; mats = null; turn = Quaternion.identity; scale = 1f;
            GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return "made logs - the game's item list is not there";
            foreach (GameObject g in dir)
            {
                if (g == null || g.GetComponent<StoveFuel>() == null) continue;
                MeshFilter mf = g.GetComponentInChildren<MeshFilter>(true);
                MeshRenderer r = mf != null ? mf.GetComponent<MeshRenderer>() : null;
                if (mf == null || mf.sharedMesh == null || r == null) continue;
                Vector3 s = mf.sharedMesh.bounds.size;
                float len = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
                if (len <= 0f) continue;
                mesh = mf.sharedMesh;
                mats = r.sharedMaterials;
                // its longest side turned onto x
                turn = s.x >= s.y && s.x >= s.z ? Quaternion.identity : s.y >= s.z ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.Euler(0f, 90f, 0f);
                scale = LogLength / len;
                return "the game's '" + g.name + "'";
            }
            return "made logs - no firewood in the game's item list";
        }

        private void MakeFlames()
        {
            float y0 = (grate ? 0.15f : firedogs ? 0.1f : 0f) + LogRadius;
            var gl = new GameObject("fire glow");
            gl.transform.SetParent(transform, false);
            gl.transform.localPosition = new Vector3(0f, y0 + 0.25f, 0.3f);
            _glow = gl.AddComponent<Light>();
            _glow.type = LightType.Point;
            _glow.color = new Color(1f, 0.58f, 0.28f);
            _glow.range = 5f;
            _glow.intensity = 1.2f;
            _glow.shadows = LightShadows.None;
            _glow.enabled = false;

            Shader sh = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive") ?? Shader.Find("Mobile/Particles/Additive");
            if (sh == null) return;
            var fl = new GameObject("flames");
            fl.transform.SetParent(transform, false);
            fl.transform.localPosition = new Vector3(0f, y0, 0f);
            var ps = fl.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.85f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.24f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.55f, 0.18f, 0.8f), new Color(1f, 0.8f, 0.4f, 0.8f));
            main.maxParticles = 120;
            // a wide, low cone
            RiseCone(ps, 6f, 0.16f);
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 40f;
            FadeOver(ps,
                new[] { new GradientColorKey(new Color(1f, 0.85f, 0.5f), 0f), new GradientColorKey(new Color(0.9f, 0.3f, 0.08f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.15f), new GradientAlphaKey(0f, 1f) });
            var pr = fl.GetComponent<ParticleSystemRenderer>();
            var mat = new Material(sh) { name = "tamarack keeper's fire flames", mainTexture = Puff() };
            _own.Add(mat);
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            _flames = ps;
        }

        // The chimney's smoke at `at`, rising straight up whatever the building's turn; it puffs
        // only while the fire burns.
        private ParticleSystem MakeSmoke(Transform at, out string said)
        {
            var go = new GameObject("chimney smoke");
            go.transform.SetParent(at, false);
            go.transform.rotation = Quaternion.identity;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.5f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.3f, 0.3f, 0.31f), new Color(0.55f, 0.55f, 0.57f));
            main.maxParticles = 200;
            RiseCone(ps, 8f, 0.08f);
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 4f)));
            FadeOver(ps,
                new[] { new GradientColorKey(new Color(0.86f, 0.86f, 0.87f), 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.7f, 0.08f), new GradientAlphaKey(0.4f, 0.6f), new GradientAlphaKey(0f, 1f) });
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 0f;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            said = "smoke from the chimney (" + ChimneySmokeMat(pr) + ")";
            if (pr != null && pr.sharedMaterial != null) _own.Add(pr.sharedMaterial);
            ps.Play();
            return ps;
        }

        // A cone `angle` degrees wide with a `radius` foot, turned to rise straight up.
        private static void RiseCone(ParticleSystem ps, float angle, float radius)
        {
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = angle;
            shape.radius = radius;
            shape.rotation = new Vector3(-90f, 0f, 0f);
        }

        // The colour and alpha a particle goes through over its life.
        private static void FadeOver(ParticleSystem ps, GradientColorKey[] colours, GradientAlphaKey[] alphas)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(colours, alphas);
            col.color = new ParticleSystem.MinMaxGradient(grad);
        }

        private void OnDestroy()
        {
            try { if (_pending.Count > 0) CampTentStove.Consume(_pending); } catch (Exception) { }
            // The smoke hangs under the chimney top, outside this object.
            if (_smoke != null) Destroy(_smoke.gameObject);
            foreach (UnityEngine.Object o in _own)
                if (o != null) Destroy(o);
            _own.Clear();
        }

        // ---- shared with the camp's stoves ----------------------------------------

        private static GameObject _stockStove;
        private static Mesh _noOutline;
        private static Material _unseen;
        private static Texture2D _puff;

        /// <summary>
        /// The game's own stove: the first item of its list that is a ShipItemStove (the game's
        /// come before any mod's). Null until the item list is there.
        /// </summary>
        public static GameObject StockStove()
        {
            if (_stockStove != null) return _stockStove;
            GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return null;
            foreach (GameObject g in dir)
                if (g != null && g.GetComponent<ShipItemStove>() != null) { _stockStove = g; break; }
            return _stockStove;
        }

        /// <summary>
        /// Gives a smoke system its own paint: a copy of the game's stove smoke when the stock
        /// stove has one, else a soft grey puff. The caller owns the material it gets. Returns
        /// which it was, for the log; with no paint to be had the renderer is left as it was.
        /// </summary>
        public static string ChimneySmokeMat(ParticleSystemRenderer psr)
        {
            if (psr == null) return "no smoke paint (no renderer)";
            Material src = null;
            GameObject st = StockStove();
            if (st != null)
                foreach (ParticleSystemRenderer r in st.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (r != null && r.sharedMaterial != null && r.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0) { src = r.sharedMaterial; break; }
            if (src != null)
            {
                psr.sharedMaterial = new Material(src) { name = "tamarack chimney smoke (the game's '" + src.name + "')" };
                return "the game's stove smoke paint '" + src.name + "'";
            }
            Shader sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Particles/Alpha Blended") ?? Shader.Find("Mobile/Particles/Alpha Blended");
            if (sh == null) return "no smoke paint (no particle shader)";
            psr.sharedMaterial = new Material(sh) { name = "tamarack chimney smoke (made)", mainTexture = Puff() };
            return "a made smoke puff";
        }

        /// <summary>
        /// A mesh for a click box's MeshFilter that draws nothing: one triangle of no size, so the
        /// game's hover outline has nothing to trace. Shared; nobody destroys it.
        /// </summary>
        public static Mesh NoOutline()
        {
            if (_noOutline != null) return _noOutline;
            _noOutline = new Mesh { name = "tamarack click box (no outline)" };
            _noOutline.vertices = new[] { Vector3.zero, Vector3.zero, Vector3.zero };
            _noOutline.triangles = new[] { 0, 1, 2 };
            _noOutline.RecalculateBounds();
            return _noOutline;
        }

        /// <summary>
        /// A material that shows nothing, for the renderer a click box must have: the Standard
        /// shader faded to no colour, writing no depth. Shared; nobody destroys it.
        /// </summary>
        public static Material UnseenMat()
        {
            if (_unseen != null) return _unseen;
            _unseen = new Material(Shader.Find("Standard")) { name = "tamarack unseen (click boxes)", color = new Color(0f, 0f, 0f, 0f) };
            MartelloTowerPlugin.Blended(_unseen, 2f);
            return _unseen;
        }

        /// <summary>A warning about the keeper's fire in the mod's log.</summary>
        public static void Warn(string s)
        {
            if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogWarning("Tamarack: the keeper's fire - " + s);
        }

        private static void Note(string s)
        {
            try { if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification(s, 2f); } catch (Exception) { }
        }

        // A soft round puff, white, its alpha falling off from the middle: 32 pixels, made once.
        private static Texture2D Puff()
        {
            if (_puff != null) return _puff;
            const int size = 32;
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) / size * 2f - 1f, dy = (y + 0.5f) / size * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * a * 255f));
                }
            _puff = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "tamarack smoke puff", wrapMode = TextureWrapMode.Clamp };
            _puff.SetPixels32(px);
            _puff.Apply();
            return _puff;
        }
    }
}
