/*
 * Draws white water where the sea breaks on reef heads near the camera, using a fixed pool of
 * slots that DkSurfTick moves between heads once a second and that burst foam and spray at each
 * wash. DkReadCalm fills the shared static calm circles, and DkSurfTick reads them to keep the
 * sheltered water quiet. DkReefLowWater and DkTideRange read a tide range by reflection from the
 * plug-in listed under TideGuid, and DkLowerReef lowers a height grid by per-cell weights from a
 * binary file. DkRegionTick keeps a copy of the game's "Region Medi" placed over the islands and
 * switches the blender to it when the player is within DkRegionRadius. Harmony postfixes on the
 * climate types subtract a chill inside that same circle, and DkTintGrassAll makes recoloured
 * copies of terrain layers.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using AlveLia;
using Object = UnityEngine.Object;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// A particle system already loaded in a scene whose name holds "spray" or "splash"; when
        /// set, spray systems are copied from it and take its material.
        /// </summary>
        ParticleSystem _dkSurfSrc;
        // the Dalkey Islands' region
        const float DkRegionRadius = 3000f;   // its reach round the islands
        /// <summary>
        /// Key looked up in the chainloader's plug-in table by DkReefLowWater and DkTideRange.
        /// </summary>
        const string TideGuid = "SimpleTides";   // Simple Tides' plug-in GUID
        /// <summary>
        /// Found once by the "Player" tag, then kept.
        /// </summary>
        Transform _rgPlayer;
        /// <summary>
        /// The Region component of the islands' copy; null whenever the copy is absent.
        /// </summary>
        Region _dkRegion;
        /// <summary>
        /// Reflected private field of RegionBlender, fetched on first use and shared by
        /// DkRegionTick and DkRegionTakeDown.
        /// </summary>
        FieldInfo _fCurrentRegion;
        /// <summary>
        /// Time of the next region check; checks run 2 s apart.
        /// </summary>
        float _dkRegionNext;
        /// <summary>
        /// Set by the SettingChanged handler; the next DkRegionTick takes the copy down so it is
        /// rebuilt with the new settings.
        /// </summary>
        bool _dkRegionDirty;
        /// <summary>
        /// Stops DkRegionMake being retried on every tick after a failure, until a setting change
        /// clears it.
        /// </summary>
        bool _dkRegionFailed;
        static bool _dkChillFitted;
        // the calm water inside the reef (x, z, radius; read by DkReadCalm)
        BepInEx.Configuration.ConfigEntry<bool> _dkCalm;
        /// <summary>
        /// Each entry is stored with .x as east, .y as north and .z as the radius, which is how
        /// DkSurfTick reads it.
        /// </summary>
        static readonly List<Vector3> _dkCalmAt = new List<Vector3>();
        // the reef's white water: the heads DkReefHeads laid (x, z, top, radius in the root's
        // frame), those that reach the tide, and the pool of breaking slots
        BepInEx.Configuration.ConfigEntry<bool> _dkSurf;
        /// <summary>
        /// Stored as Vector4: .x east, .y north, .z the top's height, .w the radius.
        /// </summary>
        readonly List<Vector4> _dkReefHeadAt = new List<Vector4>();
        /// <summary>
        /// Indices into _dkReefHeadAt of the heads that reach the tide, worked out each time the
        /// pool is built.
        /// </summary>
        readonly List<int> _dkSurfHeads = new List<int>();
        /// <summary>
        /// Holds SurfPool slots once built; emptied whenever the pool is destroyed.
        /// </summary>
        readonly List<SurfSlot> _dkSurfSlots = new List<SurfSlot>();
        /// <summary>
        /// Parent of every slot; while it is null DkSurfTick rebuilds the whole pool on its next
        /// run.
        /// </summary>
        GameObject _dkSurfGo;
        /// <summary>
        /// Made once and kept across rebuilds, with the texture from DkFoamTex.
        /// </summary>
        Material _dkFoamMat;
        /// <summary>
        /// Time of the next reassignment of slots to heads.
        /// </summary>
        float _dkSurfNext;
        /// <summary>
        /// Low and high water for the current pool; every slot's height is clamped between them.
        /// </summary>
        float _dkSurfLow;
        float _dkSurfHigh;
        /// <summary>
        /// Makes the search for a game spray run once only, even when it finds nothing.
        /// </summary>
        bool _dkSurfSrcLooked;

        /// <summary>
        /// Builds one particle child of parent with its own emission off, so particles only come
        /// from the hand Emit calls in DkSurfTick; flat gives lying, damped foam, otherwise falling
        /// spray.
        /// </summary>
        ParticleSystem DkSurfSystem(Transform parent, string name, Material mat, bool flat)
        {
            GameObject go;
            if (!flat && _dkSurfSrc != null)
            {
                // The copy is made under an inactive holder, so it is inactive in the hierarchy
                // while its extra components are stripped.
                var holder = new GameObject("reef spray (being copied, switched off)");
                holder.SetActive(false);
                try
                {
                    go = Object.Instantiate(_dkSurfSrc.gameObject, holder.transform, false);
                    // Everything but the Transform and the particle pieces is removed, in the
                    // children as well.
                    foreach (var comp in go.GetComponentsInChildren<Component>(true))
                        if (comp != null && !(comp is Transform) && !(comp is ParticleSystem) && !(comp is ParticleSystemRenderer))
                            Object.DestroyImmediate(comp);
                    // Child systems go, so only the root system of the copy is left to emit.
                    foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                        if (ps != null && ps.gameObject != go) Object.DestroyImmediate(ps.gameObject);
                    // Moved out of the holder before the finally block destroys it, or the copy
                    // would be destroyed with it.
                    go.transform.SetParent(parent, false);
                }
                finally { Object.DestroyImmediate(holder); }
            }
            else
            {
                go = new GameObject();
                go.transform.SetParent(parent, false);
                go.AddComponent<ParticleSystem>();
            }
            go.name = name;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.layer = parent.gameObject.layer;
            var ps2 = go.GetComponent<ParticleSystem>();
            // Stops and clears anything the copied system was already doing.
            ps2.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps2.main;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = flat ? 120 : 160;
            main.gravityModifier = flat ? 0f : 0.9f;
            main.startSpeed = 0f;
            main.duration = 1f;
            // Emission stays off: each wash emits its particles by hand.
            var em = ps2.emission; em.enabled = false; em.rateOverTime = 0f;
            var shape = ps2.shape; shape.enabled = false;
            var vel = ps2.velocityOverLifetime; vel.enabled = false;
            var lim = ps2.limitVelocityOverLifetime;
            // Foam speed is capped at 0.5 m/s with CreekFilm as the damping, so the outward push
            // given at a wash fades.
            lim.enabled = flat;
            if (flat)
            {
                lim.limit = new ParticleSystem.MinMaxCurve(0.5f);
                lim.dampen = CreekFilm;
            }
            var fov = ps2.forceOverLifetime; fov.enabled = false;
            var noise = ps2.noise; noise.enabled = false;
            var coll = ps2.collision; coll.enabled = false;
            var sub = ps2.subEmitters; sub.enabled = false;
            var sol = ps2.sizeOverLifetime;
            sol.enabled = true;
            // Size multiplier over each particle's life: foam grows from LhGlowDeg times its start
            // size to 1.5 times, spray from 0.5 to 1.6 times.
            sol.size = flat
                ? new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, LhGlowDeg), new Keyframe(0.35f, 1f), new Keyframe(1f, 1.5f)))
                : new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.5f), new Keyframe(0.4f, 1.1f), new Keyframe(1f, 1.6f)));
            var col = ps2.colorOverLifetime; col.enabled = true;
            var cg = new Gradient();
            // White throughout; alpha fades in quickly and fades to nothing at the end of each
            // life.
            cg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                flat
                    ? new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.7f, 0.55f), new GradientAlphaKey(0f, 1f) }
                    : new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(LhGlowDeg, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(cg);
            var rol = ps2.rotationOverLifetime; rol.enabled = true;
            // A slow random spin between -0.15 and 0.15 radians per second.
            rol.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
            var rend = go.GetComponent<ParticleSystemRenderer>();
            if (rend != null)
            {
                rend.sharedMaterial = mat;
                // Foam lies flat on the water as horizontal billboards; spray faces the camera.
                rend.renderMode = flat ? ParticleSystemRenderMode.HorizontalBillboard : ParticleSystemRenderMode.Billboard;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                rend.maxParticleSize = 3f;
                rend.sortingFudge = flat ? 2f : 0f;
            }
            return ps2;
        }

        /// <summary>
        /// Makes a 128 by 128 foam texture from three layers of value noise with fixed seeds, so it
        /// comes out the same on every run, masked by a fade towards the edge of a circle.
        /// </summary>
        static Texture2D DkFoamTex()
        {
            // Value noise: a cells by cells grid of random values, blended between grid points
            // with a smoothstep.
            System.Func<int, int, float[]> noise = (cells, seed) =>
            {
                var rnd = new System.Random(seed);
                var g = new float[cells * cells];
                for (int i = 0; i < g.Length; i++) g[i] = (float)rnd.NextDouble();
                var v = new float[128 * 128];
                for (int z = 0; z < 128; z++) for (int x = 0; x < 128; x++)
                {
                    // With 5 cells and x = 64: fx = 2.5, x0 = 2, sx = 0.5, and the smoothstep
                    // leaves 0.5 unchanged.
                    float fx = x * cells / 128f, fz = z * cells / 128f;
                    int x0 = (int)fx, z0 = (int)fz;
                    float sx = fx - x0, sz = fz - z0;
                    sx = sx * sx * (3f - 2f * sx); sz = sz * sz * (3f - 2f * sz);
                    // Indices wrap, so with 5 cells a point past x0 = 4 blends towards column 0.
                    int x1 = (x0 + 1) % cells, z1 = (z0 + 1) % cells;
                    v[z * 128 + x] = Mathf.Lerp(Mathf.Lerp(g[z0 * cells + x0], g[z0 * cells + x1], sx),
                        Mathf.Lerp(g[z1 * cells + x0], g[z1 * cells + x1], sx), sz);
                }
                return v;
            };
            var n1 = noise(5, 31);
            var n2 = noise(12, 32);
            var n3 = noise(32, 33);
            var px = new Color32[128 * 128];
            for (int z = 0; z < 128; z++) for (int x = 0; x < 128; x++)
            {
                int i = z * 128 + x;
                // Pixel centres mapped to -1..1; r is 0 at the middle and 1 at the middle of each
                // edge.
                float dx = (x + 0.5f) / 128f * 2f - 1f, dz = (z + 0.5f) / 128f * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dz * dz);
                // The mask is full wherever 1 - r is at least LhStrength, then falls to 0 at r =
                // 1; the smoothstep softens the ramp.
                float wash = Mathf.Clamp01((1f - r) / LhStrength);
                wash = wash * wash * (3f - 2f * wash);
                // The weighted noise less 0.42, scaled by CreekLip, leaves gaps wherever the noise
                // runs low.
                float v = Mathf.Clamp01((LhStrength * n1[i] + 0.35f * n2[i] + 0.2f * n3[i] - 0.42f) / CreekLip) * wash;
                // Colour is 0.9 to 1 of white, blue lifted 0.02, while the foam's shape is carried
                // by alpha alone.
                float grain = 0.9f + 0.1f * n3[i];
                px[i] = new Color32((byte)(255f * grain), (byte)(255f * grain), (byte)(255f * Mathf.Min(1f, grain + 0.02f)), (byte)Mathf.RoundToInt(255 * v * 0.9f));
            }
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "tamarack reef foam" };
            // Clamp wrap keeps each edge from bleeding into the opposite one; Apply(true, true)
            // builds the mipmaps and drops the CPU copy.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.SetPixels32(px); t.Apply(true, true);
            return t;
        }

        // Read at each tick, so switching it needs no rebuild.
        void BindDkSurf(string S)
        {
            _dkSurf = Config.Bind(S, "White water on the reef", true, "On: the sea breaks white on the reef heads near you that reach up to the tide - foam spreading round them and spray thrown up at each wash, more in a stronger wind. Off: none.");
        }

        /// <summary>
        /// The sea breaking on the reef heads nearest you: a pool of SurfPool slots, each on one
        /// head, washing every 7 to 11 s. Once a second the slots go to the nearest heads within
        /// 400 m; a head still among them keeps its slot, so its wash runs on unbroken.
        /// </summary>
        void DkSurfTick()
        {
            // Off when there is no island, no setting, the setting is off or no heads are laid.
            if (_dk == null || _dkSurf == null || !_dkSurf.Value || _dkReefHeadAt.Count == 0)
            {
                // Off: the slots go; the heads stay for when it is on again.
                if (_dkSurfGo != null) { Destroy(_dkSurfGo); _dkSurfGo = null; _dkSurfSlots.Clear(); }
                return;
            }
            Camera cam = Camera.main;
            if (cam == null) return;
            Transform root = _dk.transform;
            // Runs when the pool is first built, after it was switched off, or after DkSurfForget.
            if (_dkSurfGo == null)
            {
                // With the tide mod the reef stands to its low water and the sea breaks on it
                // anywhere between low and high water; without it, at the still sea.
                float high = 0f, low = 0f;
                string said;
                // DkTideRange is asked only when the reef follows the tide; otherwise high and low
                // both stay at 0, the still sea.
                string tide = DkReefLowWater(out said) > 0f ? DkTideRange(out high, out low) : "the still sea";
                _dkSurfHigh = high;
                _dkSurfLow = low;
                // A head breaks when its top comes within half a metre of the low water.
                _dkSurfHeads.Clear();
                for (int i = 0; i < _dkReefHeadAt.Count; i++)
                    if (_dkReefHeadAt[i].z >= low - 0.5f) _dkSurfHeads.Add(i);
                if (!_dkSurfSrcLooked)
                {
                    // The game's own spray is copied when one is loaded; else DkSurfSystem makes one.
                    _dkSurfSrcLooked = true;
                    // Every loaded system is tried for "spray" before any for "splash"; an invalid
                    // scene leaves out systems that are assets rather than in a loaded scene.
                    foreach (string want in new[] { "spray", "splash" })
                    {
                        foreach (ParticleSystem ps in Resources.FindObjectsOfTypeAll<ParticleSystem>())
                        {
                            string nm = ps != null ? ps.name.ToLower() : "";
                            if (ps != null && ps.gameObject.scene.IsValid() && nm.Contains(want) && !nm.Contains("rain")) { _dkSurfSrc = ps; break; }
                        }
                        if (_dkSurfSrc != null) break;
                    }
                }
                if (_dkFoamMat == null)
                {
                    // The first shader found in this chain is used.
                    Shader fs = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? _sh ?? Shader.Find("Standard");
                    _dkFoamMat = new Material(fs) { name = "martello tower reef foam", mainTexture = DkFoamTex() };
                }
                Material sprayMat = _dkFoamMat;
                ParticleSystemRenderer sr = _dkSurfSrc != null ? _dkSurfSrc.GetComponent<ParticleSystemRenderer>() : null;
                // Spray takes the copied system's material when there is one; foam always uses its
                // own.
                if (sr != null && sr.sharedMaterial != null) sprayMat = sr.sharedMaterial;
                _dkSurfGo = new GameObject("the reef's white water (Martello Tower)");
                _dkSurfGo.transform.SetParent(root, false);
                // Each slot pairs a flat foam system with a spray system and waits inactive until
                // DkSurfTick gives it a head.
                for (int k = 0; k < SurfPool; k++)
                {
                    SurfSlot s = new SurfSlot();
                    s.go = new GameObject("white water " + (k + 1));
                    s.go.transform.SetParent(_dkSurfGo.transform, false);
                    s.foam = DkSurfSystem(s.go.transform, "foam", _dkFoamMat, true);
                    s.spray = DkSurfSystem(s.go.transform, "spray", sprayMat, false);
                    s.go.SetActive(false);
                    _dkSurfSlots.Add(s);
                }
                // Forces a reassignment on this same tick.
                _dkSurfNext = 0f;
                Logger.LogInfo("Tamarack: the reef's white water - " + _dkSurfHeads.Count + " of the " + _dkReefHeadAt.Count + " reef head(s) reach the tide ("
                    + tide + ", low water " + low.ToString("F2") + " m); up to " + SurfPool + " breaking near you at once, the spray "
                    + (_dkSurfSrc != null ? "copied from the game's '" + _dkSurfSrc.name + "'" : "made here") + ".");
            }
            if (Time.time >= _dkSurfNext)
            {
                _dkSurfNext = Time.time + 1f;
                // The camera is taken into the root's frame, the frame the heads are stored in, so
                // eye.z is compared with a head's .y.
                Vector3 eye = root.InverseTransformPoint(cam.transform.position);
                bool calmOn = _dkCalm != null && _dkCalm.Value;
                var near = new List<KeyValuePair<float, int>>();
                foreach (int i in _dkSurfHeads)
                {
                    Vector4 hd = _dkReefHeadAt[i];
                    // Squared horizontal distance; the cut-off 400 by 400 is 160,000 m².
                    float d2 = (hd.x - eye.x) * (hd.x - eye.x) + (hd.y - eye.z) * (hd.y - eye.z);
                    if (d2 > 400f * 400f) continue;
                    bool calm = false;
                    // A head inside any calm circle gets no slot.
                    if (calmOn) foreach (Vector3 c in _dkCalmAt)
                            if ((hd.x - c.x) * (hd.x - c.x) + (hd.y - c.y) * (hd.y - c.y) < c.z * c.z) { calm = true; break; }
                    if (!calm) near.Add(new KeyValuePair<float, int>(d2, i));
                }
                // Nearest first; no more heads than there are slots are wanted.
                near.Sort((a, b) => a.Key.CompareTo(b.Key));
                var want = new List<int>();
                for (int k = 0; k < near.Count && k < _dkSurfSlots.Count; k++) want.Add(near[k].Value);
                foreach (SurfSlot s in _dkSurfSlots)
                {
                    // List.Remove both reports that the head is still wanted and removes it, so a
                    // kept head is never handed out a second time and keeps its timing.
                    if (s.head >= 0 && want.Remove(s.head)) continue;
                    s.head = -1;
                    if (s.go.activeSelf) s.go.SetActive(false);
                }
                // Slots freed in the first pass take the remaining heads, nearest first.
                foreach (SurfSlot s in _dkSurfSlots)
                {
                    if (s.head >= 0 || want.Count == 0) continue;
                    int i = want[0];
                    want.RemoveAt(0);
                    Vector4 hd = _dkReefHeadAt[i];
                    s.head = i;
                    // Where the sea meets the head, between the low and the high water.
                    s.go.transform.localPosition = new Vector3(hd.x, Mathf.Clamp(hd.z, _dkSurfLow, _dkSurfHigh), hd.y);
                    // Each head keeps its own rhythm, the same period and phase at every visit.
                    var r = new System.Random(7919 + i);
                    // A period from 7 to 11 s.
                    s.period = 7f + 4f * (float)r.NextDouble();
                    float ph = s.period * (float)r.NextDouble();
                    // The first wash on this head's grid at or after now: period 8, phase 3 and
                    // time 100 give 3 + 8 × ceil(97 / 8) = 107.
                    s.nextWash = ph + s.period * Mathf.Ceil((Time.time - ph) / s.period);
                    // The higher the head stands, the harder the sea breaks on it.
                    s.beat = Mathf.Clamp01((hd.z - (_dkSurfLow - 0.5f)) / 0.8f);
                    s.go.SetActive(true);
                }
            }
            // More white water in a stronger wind: a calm gives 0.3 of a 12 m/s breeze's.
            float strength = Mathf.Clamp(0.3f + Wind.currentWind.magnitude / 12f, 0.3f, 1.5f);
            var ep = new ParticleSystem.EmitParams();
            foreach (SurfSlot s in _dkSurfSlots)
            {
                // Only slots that hold a head and whose wash has come.
                if (s.head < 0 || Time.time < s.nextWash) continue;
                s.nextWash += s.period;
                // After a pause (a load, a sleep) the next wash comes a period on, not at once.
                if (s.nextWash < Time.time) s.nextWash = Time.time + s.period;
                float rad = _dkReefHeadAt[s.head].w;
                // With strength 0.8 and beat 1, k = 0.8: foam is 6 + 8 = 14 particles and spray
                // rounds 4 + 14 × 0.64 = 8.96 to 9.
                float k = strength * (0.4f + 0.6f * s.beat);
                int nFoam = Mathf.RoundToInt(6f + 10f * k);
                for (int f = 0; f < nFoam; f++)
                {
                    float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    // Foam starts in a ring from 0.7 to 1.2 of the head's radius, 5 cm up, moving
                    // outward.
                    ep.position = dir * rad * UnityEngine.Random.Range(0.7f, 1.2f) + Vector3.up * 0.05f;
                    ep.velocity = dir * (0.2f + 0.4f * k);
                    ep.startSize = 1f + rad * UnityEngine.Random.Range(0.5f, 0.9f);
                    ep.startLifetime = UnityEngine.Random.Range(4f, 6f);
                    s.foam.Emit(ep, 1);
                }
                int nSpray = Mathf.RoundToInt(4f + 14f * k * k);
                for (int f = 0; f < nSpray; f++)
                {
                    float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    // Spray leaves from 0.9 of the radius, thrown outward and up at 2 to 2 + 3k
                    // m/s, and the system's gravity pulls it back down.
                    ep.position = dir * rad * 0.9f + Vector3.up * 0.2f;
                    ep.velocity = dir * UnityEngine.Random.Range(0.5f, 1.5f) * k + Vector3.up * (2f + 3f * k * UnityEngine.Random.Range(0f, 1f));
                    ep.startSize = UnityEngine.Random.Range(0.6f, 1.4f);
                    ep.startLifetime = UnityEngine.Random.Range(1.2f, 2f);
                    s.spray.Emit(ep, 1);
                }
            }
        }

        // The island is gone, and its reef heads with it.
        void DkSurfForget()
        {
            // Clears the heads too, so DkSurfTick stays off until heads are laid again.
            if (_dkSurfGo != null) Destroy(_dkSurfGo);
            _dkSurfGo = null;
            _dkSurfSlots.Clear();
            _dkSurfHeads.Clear();
            _dkReefHeadAt.Clear();
            _dkSurfNext = 0f;
        }

        void BindDkReefTide(string S)
        {
            // Sits the reef to the tide's low water when the tide plug-in is present; a null entry
            // counts as on in DkReefLowWater.
            _dkReefTide = Config.Bind(S, "Reef follows Simple Tides", true, "On: with the Simple Tides mod installed, the barrier reef of the Dalkey Islands sits to its low water (about 1.45 m under the still sea there): the reef heads only just break the surface at low tide and are all under at high tide. Off, or without that mod: the reef sits to the still sea. The tallest heads are trimmed either way.");
            // Extra depth for the whole reef, from 0 to 1 m.
            _dkReefDeeper = Config.Bind(S, "Reef set deeper by (m)", 0f, new ConfigDescription("The whole barrier reef - its ground and its heads - this much deeper again, tide mod or not. 0: about six in ten heads just break the surface at low water, by up to a foot, and all are hidden at high water. Each 0.1 m lowers them all by that much. The Dalkey Islands are rebuilt when it changes.", new AcceptableValueRange<float>(0f, 1f)));
            // A hidden key recording which height-rule migrations this settings file has had.
            var reefVer = Config.Bind(S, "Reef heads version", 0, new ConfigDescription("Kept by the mod (which reef-height rules this settings file has had). Leave it.", null, new ConfigurationManagerAttributes { Browsable = false }));
            // version 1: an old default of 0.12 m is taken back to 0
            if (reefVer.Value < 1)
            {
                // Only a value of exactly 0.12 (within 0.001) is reset; the version is then
                // raised, so this runs once per settings file.
                if (Mathf.Abs(_dkReefDeeper.Value - 0.12f) < 0.001f) _dkReefDeeper.Value = 0f;
                reefVer.Value = 1;
            }
        }

        // Calm water: the lagoon's sheltered patches, where the sea does not break on the reef.
        // Read at each tick of the white water, so a change needs no rebuild.
        void BindDkCalm(string S)
        {
            _dkCalm = Config.Bind(S, "Calm inside the reef", true, "On: the sheltered water inside the barrier reef (Tamarack Lagoon and its like, as dalkey_calm.txt marks it) lies calm - no white water breaks on the reef heads there, only on the reef's open side. Off: white water on every reef head that reaches the tide.");
        }

        /// <summary>
        /// Reads dalkey_calm.txt: "calm x z radius" lines, each a round patch of calm water (in
        /// metres from Tamarack's middle, east and north). Returns a part of the places' log line.
        /// </summary>
        static string DkReadCalm(string dir)
        {
            // Cleared first, so reading again replaces the patches rather than adding to them.
            _dkCalmAt.Clear();
            string path = Path.Combine(dir, "dalkey_calm.txt");
            if (!File.Exists(path)) return "no calm water (no dalkey_calm.txt)";
            float area = 0f;
            foreach (string ln in File.ReadAllLines(path))
            {
                // Fields must be split by single spaces, since Split(' ') keeps empty fields and
                // extra spaces shift the values.
                string[] f = ln.Trim().Split(' ');
                if (f.Length < 4 || f[0] != "calm") continue;
                // NaN and 0 are passed to Flt as the fallbacks, and a line whose values come back
                // as those is dropped by the next test.
                var c = new Vector3(Flt(f[1], float.NaN), Flt(f[2], float.NaN), Flt(f[3], 0f));
                if (float.IsNaN(c.x) || float.IsNaN(c.y) || c.z <= 0f) continue;
                _dkCalmAt.Add(c);
                // A patch of radius 100 m adds about 31,416 m², which the log shows as 3 ha.
                area += Mathf.PI * c.z * c.z;
            }
            // 10,000 m² make a hectare; overlapping patches count twice.
            return _dkCalmAt.Count + " patch(es) of calm water inside the reef (about " + (area / 10000f).ToString("F0") + " ha)";
        }

        /// <summary>
        /// Returns how far below the still sea the reef is set, as a positive depth, or 0 when it
        /// sits to the still sea; said gets the log text.
        /// </summary>
        float DkReefLowWater(out string said)
        {
            if (_dkReefTide != null && !_dkReefTide.Value)
            { said = "the reef sits to the still sea (F1 'Reef follows Simple Tides' is off)"; return 0f; }
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(TideGuid, out info) || info == null)
            { said = "no tide mod: the reef sits to the still sea"; return 0f; }
            // Used when the plug-in's own values cannot be read.
            float low = 1.45f;
            string source = "Simple Tides' Region Medi as it ships";
            try
            {
                // Reads the plug-in's static regionalDefaults dictionary by reflection and its
                // "Region Medi" entry's magnitude and offset.
                var dt = info.Instance != null ? info.Instance.GetType().Assembly.GetType("SimpleTides.Dictionaries") : null;
                var f = dt != null ? dt.GetField("regionalDefaults", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
                var d = f != null ? f.GetValue(null) as IDictionary : null;
                if (d != null && d.Contains("Region Medi"))
                {
                    var inst = d["Region Medi"];
                    float mag = Convert.ToSingle(inst.GetType().GetField("magnitude").GetValue(inst));
                    float off = Convert.ToSingle(inst.GetType().GetField("offset").GetValue(inst));
                    // Depth is magnitude less offset: 1.8 and 0.35 give 1.45 m; only 0 to 6 m is
                    // accepted.
                    if (mag - off > 0f && mag - off < 6f)
                    { low = mag - off; source = "Simple Tides' Region Medi: range " + mag.ToString("F2") + " m, high water +" + off.ToString("F2") + " m"; }
                }
            }
            catch (Exception) { }
            said = "the reef lowered to the tide mod's low water, " + low.ToString("F2") + " m under the still sea (" + source + ")";
            return low;
        }

        /// <summary>
        /// Gives high water as the offset and low water as offset less magnitude, so with the same
        /// values low is minus the depth DkReefLowWater returns: 0.35 and 1.8 give high 0.35 m and
        /// low -1.45 m.
        /// </summary>
        static string DkTideRange(out float high, out float low)
        {
            high = 0.35f; low = -1.45f;
            string said = "Simple Tides' Region Medi as it ships";
            try
            {
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue(TideGuid, out info) && info != null && info.Instance != null)
                {
                    var dt = info.Instance.GetType().Assembly.GetType("SimpleTides.Dictionaries");
                    var f = dt != null ? dt.GetField("regionalDefaults", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
                    var d = f != null ? f.GetValue(null) as IDictionary : null;
                    if (d != null && d.Contains("Region Medi"))
                    {
                        var inst = d["Region Medi"];
                        float mag = Convert.ToSingle(inst.GetType().GetField("magnitude").GetValue(inst));
                        float off = Convert.ToSingle(inst.GetType().GetField("offset").GetValue(inst));
                        // Out-of-range values keep the fallback range.
                        if (mag > 0f && mag < 6f && off > -3f && off < 3f)
                        { high = off; low = off - mag; said = "Simple Tides' Region Medi"; }
                    }
                }
            }
            catch (Exception) { }
            return said;
        }

        /// <summary>
        /// Lowers h in place by drop times the cell's weight over 255, for cells marked ok; weight
        /// 255 with drop 1.45 lowers a cell 1.45 m, weight 128 about 0.73 m.
        /// </summary>
        static string DkLowerReef(string dir, float[] h, bool[] ok, int nx, int nz, float G, float drop)
        {
            string bp = Path.Combine(dir, "dalkey_reef_tide.bin");
            // Both a missing file and a mismatched one throw, so the caller must catch.
            if (!File.Exists(bp)) throw new Exception("dalkey_reef_tide.bin is not there");
            byte[] bin = File.ReadAllBytes(bp);
            // The header is 12 bytes: a four-letter tag and the grid size as two Int32s, followed
            // by one weight byte per cell in h's order.
            if (bin.Length < 12 + nx * nz || bin[0] != 'D' || bin[1] != 'R' || bin[2] != 'T' || bin[3] != 'D'
                || BitConverter.ToInt32(bin, 4) != nx || BitConverter.ToInt32(bin, 8) != nz)
                throw new Exception("dalkey_reef_tide.bin does not fit the island's heights");
            int full = 0, rest = 0;
            for (int i = 0; i < nx * nz; i++)
            {
                byte w = bin[12 + i];
                if (w == 0 || !ok[i]) continue;
                h[i] -= drop * w / 255f;
                if (w == 255) full++; else rest++;
            }
            // Each counted cell adds G × G to the area, divided by 10,000 for hectares.
            return (full * G * G / 10000f).ToString("F1") + " ha of the reef lowered the whole way, "
                + (rest * G * G / 10000f).ToString("F1") + " ha eased off towards the islands and the deep";
        }

        void BindDkRegion()
        {
            // Adds a handler on each call, so it is meant to be bound once; a change to on,
            // latitude or longitude marks the region for rebuilding.
            Config.SettingChanged += (s, e) => { if (e.ChangedSetting == _dkOn || e.ChangedSetting == _dkLat || e.ChangedSetting == _dkLong) _dkRegionDirty = true; };
        }

        /// <summary>
        /// Maps the settings to true-world metres at 9000 m per degree, latitude counted from 36;
        /// latitude 36.5 gives z = 4500 + DkRegionMid.y. DkChillAt maps globe positions the same
        /// way.
        /// </summary>
        Vector3 DkRegionTrueMid()
        {
            float lat = _dkLat != null ? _dkLat.Value : DkHomeLat;
            return new Vector3((_dkLong != null ? _dkLong.Value : 5f) * 9000f + DkRegionMid.x,
                0f, (lat - 36f) * 9000f + DkRegionMid.y);
        }

        void DkRegionTick()
        {
            if (_dkRegionDirty)
            {
                // Clearing the failure lets DkRegionMake try again with the new settings.
                _dkRegionDirty = false; _dkRegionFailed = false;
                DkRegionTakeDown("a setting changed");
            }
            if (_dkOn == null || !_dkOn.Value)
            {
                if (_dkRegionGo != null) DkRegionTakeDown("the Dalkey Islands are switched off");
                return;
            }
            // Made lazily, and not retried after a failure.
            if (_dkRegionGo == null && !_dkRegionFailed) DkRegionMake();
            // Checked only while playing and not loading, at most every 2 s.
            if (_dkRegion == null || !GameState.playing || GameState.currentlyLoading
                || Time.time < _dkRegionNext) return;
            _dkRegionNext = Time.time + 2f;
            var b = RegionBlender.instance;
            if (b == null) return;
            if (_rgPlayer == null)
            {
                var pl = GameObject.FindWithTag("Player");
                if (pl != null) _rgPlayer = pl.transform;
            }
            if (_rgPlayer == null) return;
            // Horizontal distance only, both positions being in the shifting world.
            Vector3 off = _rgPlayer.position - _dkRegionGo.transform.position; off.y = 0f;
            if (off.magnitude > DkRegionRadius) return;
            if (_fCurrentRegion == null) _fCurrentRegion = AccessTools.Field(typeof(RegionBlender), "currentTargetRegion");
            var cur = _fCurrentRegion != null ? _fCurrentRegion.GetValue(b) as Region : null;
            // Already the blender's target, so the switch happens once per stay in the circle.
            if (cur == _dkRegion) return;
            // Switched by hand because, as the log says, a load or teleport into the circle
            // crosses no trigger.
            b.SwitchRegion(_dkRegion);
            Logger.LogInfo("Tamarack: inside the Dalkey Islands' region (" + off.magnitude.ToString("F0") + " m from its middle) with the game's region '"
                + (cur != null ? cur.gameObject.name : "none") + "' - switched to the islands' copy of Region Medi, as entering it does (r900: a load or a teleport crosses no trigger).");
        }

        void DkRegionMake()
        {
            // The source is the first child named "Region Medi" that is not the islands' own copy.
            var world = Refs.shiftingWorld;
            var fom = FloatingOriginManager.instance;
            if (world == null || fom == null) return;
            Region src = null;
            foreach (Transform t in world)
                if (t != null && t.name == "Region Medi")
                {
                    var r = t.GetComponent<Region>();
                    if (r != null && t.gameObject != _dkRegionGo) { src = r; break; }
                }
            if (src == null)
            {
                // Marked failed so this search is not repeated on every tick.
                _dkRegionFailed = true;
                Logger.LogWarning("Tamarack: the game's 'Region Medi' was not found under '_shifting world' - the Dalkey Islands have no region of their own (the last one sailed through stands).");
                return;
            }
            try
            {
                var go = Object.Instantiate(src.gameObject, world);
                // Renamed to drop the clone suffix, matching the name the game's region carries.
                go.name = "Region Medi";
                // The true position is turned into the floating-origin frame, at the source's
                // height.
                var pos = fom.RealPosToShiftingPos(DkRegionTrueMid());
                pos.y = src.transform.position.y;
                go.transform.position = pos;
                go.transform.rotation = src.transform.rotation;
                go.transform.localScale = Vector3.one;
                int sphereN = 0, otherN = 0;
                // Sphere colliders become a centred trigger of DkRegionRadius; any other collider
                // is switched off, and a sphere is added if there was none.
                foreach (var col in go.GetComponents<Collider>())
                    if (col is SphereCollider sp)
                    { sp.center = Vector3.zero; sp.radius = DkRegionRadius; sp.isTrigger = true; sphereN++; }
                    else
                    { col.enabled = false; otherN++; }
                if (sphereN == 0)
                {
                    var sp = go.AddComponent<SphereCollider>();
                    sp.isTrigger = true; sp.radius = DkRegionRadius;
                }
                _dkRegionGo = go;
                _dkRegion = go.GetComponent<Region>();
                // The log reads .z as north and .x as east.
                var mid = fom.GetGlobeCoords(go.transform);
                Logger.LogInfo("Tamarack: the Dalkey Islands' region - a copy of the game's Region Medi (its weather, storms and wind; Simple Tides' Medi tide), a trigger "
                    + DkRegionRadius.ToString("F0") + " m round " + mid.z.ToString("F4") + " N, " + mid.x.ToString("F4") + " E"
                    + (otherN > 0 ? " (" + otherN + " other collider(s) of the copy switched off)" : "") + " (r900).");
            }
            catch (Exception e)
            {
                _dkRegionFailed = true;
                // Does nothing when the copy was not yet stored.
                DkRegionTakeDown("it failed");
                Logger.LogWarning("Tamarack: the islands' region could not be made - " + e.Message);
            }
        }

        void DkRegionTakeDown(string why)
        {
            // Nothing to take down.
            if (_dkRegionGo == null) return;
            try
            {
                var b = RegionBlender.instance;
                if (_fCurrentRegion == null) _fCurrentRegion = AccessTools.Field(typeof(RegionBlender), "currentTargetRegion");
                // If the blender still aims at the copy, it is pointed straight at the game's own
                // Region Medi, so it is not left holding a destroyed region.
                if (b != null && _fCurrentRegion != null && _fCurrentRegion.GetValue(b) as Region == _dkRegion && Refs.shiftingWorld != null)
                {
                    foreach (Transform t in Refs.shiftingWorld)
                    {
                        var r = t != null && t.gameObject != _dkRegionGo && t.name == "Region Medi" ? t.GetComponent<Region>() : null;
                        if (r != null) { _fCurrentRegion.SetValue(b, r); break; }
                    }
                }
            }
            catch (Exception) { }
            // Destroy takes effect at the end of the frame, so the rename keeps name searches from
            // finding the copy meanwhile.
            _dkRegionGo.name = "Region Medi (Dalkey Islands, taken away)";
            Object.Destroy(_dkRegionGo);
            _dkRegionGo = null; _dkRegion = null;
            Logger.LogInfo("Tamarack: the islands' region taken away (" + why + ").");
        }

        // how much colder it is at a globe position inside the islands' region
        internal static float DkChillAt(Vector3 globe)
        {
            // Returns 0 when the islands are off or the setting is missing.
            var p = Instance;
            if (p == null || p._dkOn == null || !p._dkOn.Value || p._dkSnowChill == null) return 0f;
            Vector3 mid = p.DkRegionTrueMid();
            float dx = globe.x * 9000f - mid.x;
            float dz = (globe.z - 36f) * 9000f - mid.z;
            // The negated form also returns 0 for NaN; 1000 m east and 2000 m north give 5,000,000
            // against 9,000,000, inside the circle.
            if (!(dx * dx + dz * dz <= DkRegionRadius * DkRegionRadius)) return 0f;
            return Mathf.Max(0f, p._dkSnowChill.Value);
        }

        internal static string PatchDkChill(Harmony h)
        {
            // Looked up by name, so neither type needs to be present.
            var wsT = AccessTools.TypeByName("Climate.API.WeatherService");
            var tsT = AccessTools.TypeByName("Climate.TemperatureService");
            if (wsT == null || tsT == null) return "no Climate mod - the Dalkey Islands' winter uses its own year";
            var get = AccessTools.Method(wsT, "GetTemperatureC", new[] { typeof(Vector3), typeof(float), typeof(int) });
            var getN = AccessTools.Method(tsT, "GetNormalizedTemperature", new[] { typeof(Vector3), typeof(float), typeof(int) });
            if (get == null) return "the Climate mod's GetTemperatureC not found (another version?) - the Dalkey Islands are not made colder";
            // Both postfixes read the position from the first argument.
            h.Patch(get, postfix: new HarmonyMethod(typeof(MartelloTowerPlugin), "ChillTempC"));
            if (getN != null) h.Patch(getN, postfix: new HarmonyMethod(typeof(MartelloTowerPlugin), "ChillTempNorm"));
            _dkChillFitted = true;
            return "the Climate mod's temperature made colder inside the Dalkey Islands' region (its readings"
                + (getN != null ? " and its thermometer" : "") + "; F1 'Dalkey Island winter > Colder than the Climate mod by (C)')";
        }

        /// <summary>
        /// Subtracts the islands' chill in degrees; any exception is swallowed so the patched call
        /// still returns.
        /// </summary>
        static void ChillTempC(object[] __args, ref float __result)
        {
            try
            {
                if (__args == null || __args.Length == 0 || !(__args[0] is Vector3)) return;
                __result -= DkChillAt((Vector3)__args[0]);
            }
            catch (Exception) { }
        }
        static void ChillTempNorm(object[] __args, ref float __result)
        {
            try
            {
                if (__args == null || __args.Length == 0 || !(__args[0] is Vector3)) return;
                float ch = DkChillAt((Vector3)__args[0]);
                // A chill of 5 takes about 0.086 off the normalised reading, held within 0 to 1.
                if (ch > 0f) __result = Mathf.Clamp01(__result - ch / 58.333298f);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs f over every pixel with its channels as floats; f can use C32 to clamp its result.
        /// </summary>
        static TerrainLayer DkTintGrass(TerrainLayer g, string name, Func<float, float, float, Color32> f, out string said)
        {
            return DkTintGrassAll(g, name, px => { for (int i = 0; i < px.Length; i++) { var c = px[i]; px[i] = f(c.r, c.g, c.b); } }, out said);
        }
        static TerrainLayer DkTintGrassAll(TerrainLayer g, string name, Action<Color32[]> all, out string said)
        {
            try
            {
                // The texture is copied through a temporary render target, so the source itself is
                // never read directly.
                var srcTex = g.diffuseTexture;
                int w = srcTex.width, ht = srcTex.height;
                var rt = RenderTexture.GetTemporary(w, ht, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                var prev = RenderTexture.active;
                Texture2D rb;
                try
                {
                    Graphics.Blit(srcTex, rt);
                    RenderTexture.active = rt;
                    rb = new Texture2D(w, ht, TextureFormat.RGB24, true) { name = "dalkey " + name };
                    rb.ReadPixels(new Rect(0f, 0f, w, ht), 0, 0, false);
                }
                finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
                var px = rb.GetPixels32();
                long sr = 0, sg = 0, sb = 0;
                all(px);
                // Sums taken after the tint give the mean colour in the log; cnt of at least 1
                // guards against an empty texture.
                for (int i = 0; i < px.Length; i++) { sr += px[i].r; sg += px[i].g; sb += px[i].b; }
                rb.SetPixels32(px);
                rb.wrapMode = TextureWrapMode.Repeat;
                rb.anisoLevel = srcTex.anisoLevel;
                rb.filterMode = FilterMode.Trilinear;
                rb.Apply(true);
                // Only the diffuse texture changes; maps, tiling and surface values come from the
                // original layer.
                var syn = new TerrainLayer
                {
                    name = g.name + " (Dalkey, " + name + ")",
                    diffuseTexture = rb,
                    normalMapTexture = g.normalMapTexture,
                    maskMapTexture = g.maskMapTexture,
                    tileSize = g.tileSize, tileOffset = g.tileOffset,
                    metallic = g.metallic, smoothness = g.smoothness,
                    specular = g.specular, normalScale = g.normalScale
                };
                int cnt = Mathf.Max(1, px.Length);
                said = name + " (mean colour " + (sr / cnt) + ", " + (sg / cnt) + ", " + (sb / cnt) + ")";
                return syn;
            }
            catch (Exception e) { said = name + " not made (" + e.Message + ")"; return g; }
        }
        static Color32 C32(float r, float g, float b)
        {
            // Clamped to 0 to 255 and truncated, opaque: 300.7 gives 255 and 12.9 gives 12.
            return new Color32((byte)Mathf.Clamp(r, 0f, 255f), (byte)Mathf.Clamp(g, 0f, 255f), (byte)Mathf.Clamp(b, 0f, 255f), 255);
        }
    }
}
