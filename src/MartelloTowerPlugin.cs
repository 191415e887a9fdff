/*
 * Builds small wooden docks with a lantern at the end for the islands' towers, dims and lights
 * those lanterns by the game's night level, and swaps the game's footstep sounds on the islands'
 * terrain for snow or stone steps. SmallDock sets a frame at a shore point and heading, finds the
 * pier's inner end from the ground, then hands off to TowerWalk for the wood and moorings and to
 * DinghyLamp for the lantern, which fills a DockLamp that the tick later drives. PatchFootsteps
 * installs a Harmony postfix on FootstepsAudio.Update that reaches DkFootstep through the plugin's
 * Instance; DkFootstep does nothing until DkTagGround has set the step root. Snow clips are
 * decoded once from embedded 16-bit PCM WAVs and kept in static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using AlveLia;

namespace TamarackIsland
{
public partial class MartelloTowerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Each dock has its own lamp set, so the two lanterns are built, lit and cleared separately;
    /// DockLampLight returns at once for a set with no lights and no flames.
    /// </summary>
    readonly DockLamp _lhDockLamp = new DockLamp();
    readonly DockLamp _t3DockLamp = new DockLamp();
    /// <summary>
    /// Degrees about the root's up axis, added to the root's own rotation when SmallDock turns the
    /// dock's frame.
    /// </summary>
    const float DinghyHead = 90f;   // the dock runs out east, off the last island's east shore
    // the footsteps on the islands' ground
    Collider _stepCol;
    /// <summary>
    /// Where, on which collider and until when the last ground reading holds; DkFootstep reads the
    /// ground again only when one of these no longer matches.
    /// </summary>
    Vector3 _stepAt;
    float _stepNext;
    /// <summary>
    /// The last ground kind as DkGroundKind returns it: 0 the game's own, 1 stone, 2 snow.
    /// </summary>
    int _stepKind;
    float _stepBaseVol = -1f;   // -1: the game's level not yet taken (DkStepVolume puts back only >= 0)
    /// <summary>
    /// True while the snow volume is applied; the first step off the snow afterwards puts
    /// _stepBaseVol back.
    /// </summary>
    bool _stepWasSnow;
    /// <summary>
    /// Keeps the snow steps' log line to once per plugin instance.
    /// </summary>
    bool _stepToldOnce;
    /// <summary>
    /// Null when no clip could be loaded; _snowClipsTried keeps a failed load from being tried
    /// again.
    /// </summary>
    static AudioClip[] _snowClips;
    static bool _snowClipsTried;
    Transform _dkStepRoot;
    ConfigEntry<bool> _dkSnowSteps;
    ConfigEntry<int> _dkSnowStepVol;
    /// <summary>
    /// Set by PatchFootsteps from FootstepsAudio's private fields; they stay null when the game's
    /// Update is not found.
    /// </summary>
    static AccessTools.FieldRef<FootstepsAudio, AudioClip[]> _fsSand, _fsCurrent, _fsStone;
    static AccessTools.FieldRef<FootstepsAudio, AudioSource> _fsAudio;

    // The dinghy dock on the last island's east shore: built under the
    // tower's frame, and taken down with its lamp.
    private void DkDockTakeDown()
    {
        // Works with nothing built, since each step checks for null or only resets.
        if (_dinghyGo != null) Destroy(_dinghyGo);
        _dinghyGo = null;
        _lhDockLamp.Clear();
        _lhDockWant = false;
    }

    private string BuildDkDock(Transform root)
    {
        // Any earlier dock is taken down first, so a repeated build replaces the dock instead of
        // adding a second one.
        DkDockTakeDown();
        // Hung under the placed tower, else the tower object, else the islands' root, so it goes
        // away with whichever object it hangs under.
        Transform parent = _dkPlaceLh != null ? _dkPlaceLh.transform
            : _lhGo != null ? _lhGo.transform : root;
        // The deck runs a fixed 10 m out past the shore point.
        string ans = SmallDock(root, parent, "dinghy dock (Martello Tower)",
            DinghyShore, DinghyHead, 10f, _lhDockLamp, out GameObject go);
        _dinghyGo = go;
        return "the dinghy dock on the last island's east shore at ("
            + DinghyShore.x.ToString("F0") + ", " + DinghyShore.y.ToString("F0")
            + "), heading " + DinghyHead.ToString("F0") + ": " + ans;
    }

    // Tower 3's dinghy dock, on Maiden Rock's west shore: the same SmallDock,
    // at the place, heading and length kept in _t3Dock; returns a line for
    // the startup log.
    private string T3Dock(Transform root, Transform parent)
    {
        // _t3Dock packs the shore point in x and y, the heading in z and the length in w; a NaN x
        // means no place was read.
        if (float.IsNaN(_t3Dock.x))
            return "no dinghy dock (no place for it in the island's files)";
        // A failure is logged and turned into a warning line instead of being thrown, so the rest
        // of the startup goes on.
        try
        {
            string ans = "dinghy dock off Maiden Rock's west shore at ("
                + _t3Dock.x.ToString("F0") + ", " + _t3Dock.y.ToString("F0")
                + "), heading " + _t3Dock.z.ToString("F0") + ": "
                + SmallDock(root, parent, "Tower 3 dinghy dock (Martello Tower)",
                    new Vector2(_t3Dock.x, _t3Dock.y), _t3Dock.z, _t3Dock.w,
                    _t3DockLamp, out GameObject go);
            // Kept for T3DockTakeDown; only set when SmallDock returned.
            _t3DockGo = go;
            return ans;
        }
        catch (Exception e)
        {
            Logger.LogWarning("Tamarack: Tower 3's dinghy dock - " + e.Message + "\n" + e.StackTrace);
            return "WARNING: no dinghy dock - " + e.Message;
        }
    }

    private void T3DockTakeDown()
    {
        if (_t3DockGo != null) Destroy(_t3DockGo);
        _t3DockGo = null;
        _t3DockLamp.Clear();
        _t3DockWant = false;
    }

    // A small wooden dock: its piles and deck from the shore out, two
    // moorings and a lantern at its end; returns how it came out.
    private string SmallDock(Transform root, Transform parent, string name,
        Vector2 shore, float head, float outLen, DockLamp lamp, out GameObject go)
    {
        // The shader is looked up once: from the first island GameShaderOf gives one for, else
        // Unity's Standard; an exception in the search just falls through to Standard.
        if (_sh == null)
        {
            try
            {
                if (Refs.islands != null)
                    foreach (Transform t in Refs.islands)
                    {
                        if (t == null) continue;
                        _sh = GameShaderOf(t);
                        if (_sh != null) break;
                    }
            }
            catch (Exception) { }
            if (_sh == null) _sh = Shader.Find("Standard");
        }
        // go is the dock's outer object under parent; fr is its child frame, whose local x runs
        // across the deck, y up and z out from the shore.
        go = new GameObject(name);
        go.transform.SetParent(parent, false);
        Transform fr = new GameObject(name + " frame").transform;
        fr.SetParent(go.transform, false);
        // The shore point lies in the root's x/z plane at the root's zero height.
        fr.position = root.TransformPoint(new Vector3(shore.x, 0f, shore.y));
        fr.rotation = root.rotation * Quaternion.Euler(0f, head, 0f);
        // The ground's height under a point of the frame, in the frame's own
        // terms (-20 where there is no ground).
        System.Func<float, float, float> groundOf = (x, z) =>
        {
            Vector3 w = fr.TransformPoint(new Vector3(x, 0f, z));
            Vector3 wr = root.InverseTransformPoint(w);
            float gy = LhGround(root, wr.x, wr.z);
            if (float.IsNaN(gy)) return -20f;
            return fr.InverseTransformPoint(root.TransformPoint(new Vector3(wr.x, gy, wr.z))).y;
        };
        // The pier's inner end: where the shore comes up to the deck, or
        // PierFoot at most.
        float railFoot = -0.5f;
        // Walks inland from the shore point in 0.1 m steps, sampling the deck's middle and 0.9 m
        // to either side; the highest sample must reach 1.86 m, just under the 1.9 m deck. If it
        // never does, railFoot is the last step tried before PierFoot.
        for (float xn = 0f; xn > PierFoot; xn -= 0.1f)
        {
            float h3 = Mathf.Max(groundOf(-0.9f, xn), Mathf.Max(groundOf(0f, xn), groundOf(0.9f, xn)));
            if (h3 >= 1.86f)
            {
                // The meeting point is moved a further LhBeamClear inland; e.g. a meeting at -3.2
                // gives -3.2 - LhBeamClear.
                railFoot = xn - LhBeamClear;
                break;
            }
            railFoot = xn;
        }
        // 0.9 is the half-width sampled above and 1.9 the deck height, used again for the
        // moorings, the lantern post and the report.
        string wood = TowerWalk.WoodPierLeg(fr, _sh, name, railFoot, outLen, 0.9f, 1.9f, groundOf);
        // One mooring on each side of the deck near its end, both at deck height and both turned
        // 90 degrees.
        List<Vector3> moorings = new List<Vector3>
        {
            new Vector3(0.54999995f, 1.9f, outLen - PierTop),
            new Vector3(-0.54999995f, 1.9f, outLen - PierTop),
        };
        List<float> moorRot = new List<float> { 90f, 90f };
        string posts = TowerWalk.PlaceGameMoorings(fr, root, _sh, 1.9f, moorings, moorRot);
        string lanternWord;
        // A lantern failure leaves the dock standing and only changes the report.
        try
        {
            lanternWord = DinghyLamp(fr, outLen, lamp);
        }
        catch (Exception e)
        {
            lanternWord = "WARNING: no lantern on the dock - " + e.Message;
        }
        // The depth is the ground's height under the deck's end, negated.
        float depthV = -groundOf(0f, outLen);
        // The length reported is outLen - railFoot; e.g. 10 - (-3.2) gives 13 m.
        return PortDudeReach.ToString("F1") + " m wide, its deck " + 1.9f.ToString("F1")
            + " m over the sea, " + (outLen - railFoot).ToString("F0")
            + " m long, " + wood + ", " + depthV.ToString("F1")
            + " m of water at its end; " + posts + "; " + lanternWord;
    }

    // A lantern on the dock's end: the game's Medi lantern (looks only, its
    // flame and lights copied, the rest gone), on a wooden post with an iron
    // cap, arm, brace and drop bar.
    private string DinghyLamp(Transform frame, float outLen, DockLamp set)
    {
        GameObject src = null;
        var dir = PrefabsDirectory.instance;
        if (dir != null && dir.directory != null)
        {
            var all = dir.directory;
            // The item list's entry 114 is used when its name contains 'lantern', else the first
            // entry whose name contains 'lantern m', both compared in lower case.
            if (all.Length > 114 && all[114] != null && all[114].name.ToLower().Contains("lantern")) src = all[114];
            if (src == null)
                foreach (var p in all)
                    if (p != null && p.name.ToLower().Contains("lantern m")) { src = p; break; }
        }
        // Without a source nothing is built, not even the post.
        if (src == null) return "WARNING: no lantern on the dock - the game's Medi lantern was not found in its item list";
        Transform post = new GameObject("dock lantern").transform;
        post.SetParent(frame, false);
        // The post stands on the deck's -x side at deck height, set back from the deck's end by
        // LhGlowDeg.
        post.localPosition = new Vector3(-0.65f, 1.9f, outLen - LhGlowDeg);
        post.localRotation = Quaternion.identity;
        Material wood = new Material(Shader.Find("Standard") ?? _sh) {
            name = "martello tower dinghy lantern post", color = new Color(LhBeamClear, 0.24f, TcLidY0) };
        TextureLook.TagMat(wood, "mt_lantern_post");
        Material iron = new Material(Shader.Find("Standard") ?? _sh) {
            name = "martello tower dinghy lantern iron", color = new Color(0.1f, 0.1f, 0.1f) };
        TextureLook.TagMat(iron, "mt_lantern_iron");
        if (iron.HasProperty("_Glossiness")) iron.SetFloat("_Glossiness", 0.35f);
        if (wood.HasProperty("_Glossiness")) wood.SetFloat("_Glossiness", CreekFilm);
        // The tower dock's two materials join the tower's own.
        if (set == _lhDockLamp) { _lhOwnMats.Add(wood); _lhOwnMats.Add(iron); }
        // bar makes a cube under the post at a local centre and size; only bars made solid keep
        // their collider, so of the calls below only the post keeps one.
        System.Func<string, Vector3, Vector3, Material, bool, GameObject> bar =
            (n, c, size, m, solid) =>
            {
                GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cube);
                p.name = n;
                p.transform.SetParent(post, false);
                p.transform.localPosition = c;
                p.transform.localScale = size;
                p.GetComponent<MeshRenderer>().sharedMaterial = m;
                if (!solid) Destroy(p.GetComponent<Collider>());
                return p;
            };
        bar("post", new Vector3(0f, PierHalf, 0f), new Vector3(0.15f, FortSideDrop, 0.15f), wood, true);
        bar("cap", new Vector3(0f, 3.23f, 0f), new Vector3(0.21f, 0.06f, 0.21f), iron, false);
        bar("arm", new Vector3(-0.4f, 3.02f, 0f), new Vector3(CreekBank, CreekFilm, CreekFilm), iron, false);
        bar("brace", new Vector3(-0.22f, CreekBeachHalf, 0f), new Vector3(0.62f, 0.04f, 0.04f), iron, false).transform.localRotation =
            Quaternion.Euler(0f, 0f, -40f);
        bar("drop", new Vector3(-0.76f, 2.9f, 0f), new Vector3(TcT, TcY1, TcT), iron, false);
        // The Medi lantern itself, looks only.
        Transform look = new GameObject("Medi lantern (looks only)").transform;
        look.SetParent(post, false);
        int partsN = 0;
        var lights = new List<Light>();
        var flames = new List<ParticleSystem>();
        Bounds stBounds = new Bounds();
        bool stHas = false;
        // Each copied piece is placed relative to the source prefab's root, so the copy keeps the
        // lantern's own layout under look whatever the prefab's own transform is.
        Transform hang = src.transform;
        foreach (MeshRenderer rend in src.GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter mf = rend.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            GameObject part = new GameObject(rend.name);
            part.transform.SetParent(look, false);
            part.transform.localPosition = hang.InverseTransformPoint(rend.transform.position);
            part.transform.localRotation = Quaternion.Inverse(hang.rotation) * rend.transform.rotation;
            // Scale is divided by the root's lossy scale, floored at 0.0001 so it never divides by
            // zero; e.g. a part of lossy scale 2 under a root of 0.5 gets 4.
            part.transform.localScale = new Vector3(
                rend.transform.lossyScale.x / Mathf.Max(0.0001f, hang.lossyScale.x),
                rend.transform.lossyScale.y / Mathf.Max(0.0001f, hang.lossyScale.y),
                rend.transform.lossyScale.z / Mathf.Max(0.0001f, hang.lossyScale.z));
            part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = rend.sharedMaterials;
            partsN++;
            // The eight corners of each mesh's box, carried into look's space, grow stBounds; the
            // first corner seeds it so the default Bounds at the origin is never included.
            Bounds bmb = mf.sharedMesh.bounds;
            for (int cx = -1; cx <= 1; cx += 2)
                for (int cy = -1; cy <= 1; cy += 2)
                    for (int cz = -1; cz <= 1; cz += 2)
                    {
                        Vector3 c = part.transform.localPosition
                            + part.transform.localRotation
                                * Vector3.Scale(bmb.center + Vector3.Scale(bmb.extents, new Vector3(cx, cy, cz)), part.transform.localScale);
                        if (!stHas) { stBounds = new Bounds(c, Vector3.zero); stHas = true; }
                        else stBounds.Encapsulate(c);
                    }
        }
        // Lights are rebuilt instead of copied, with range at least 8, intensity at least 1.2 and
        // no shadows.
        foreach (Light l in src.GetComponentsInChildren<Light>(true))
        {
            GameObject ln = new GameObject("lantern light");
            ln.transform.SetParent(look, false);
            ln.transform.localPosition = hang.InverseTransformPoint(l.transform.position);
            Light ll = ln.AddComponent<Light>();
            ll.type = l.type;
            ll.color = l.color;
            ll.range = Mathf.Max(l.range, 8f);
            ll.intensity = Mathf.Max(l.intensity, 1.2f);
            ll.shadows = LightShadows.None;
            ll.renderMode = l.renderMode;
            lights.Add(ll);
        }
        foreach (ParticleSystem psrc in src.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Skips a system that has another particle system above it under the source, since
            // instantiating that outer one already brings this one along.
            if (psrc.transform.parent != null && psrc.transform.parent.GetComponentInParent<ParticleSystem>() != null
                && psrc.transform.parent.GetComponentInParent<ParticleSystem>().transform.IsChildOf(hang)) continue;
            GameObject fl = UnityEngine.Object.Instantiate(psrc.gameObject, look, false);
            fl.name = "lantern flame";
            fl.transform.localPosition = hang.InverseTransformPoint(psrc.transform.position);
            fl.transform.localRotation = Quaternion.Inverse(hang.rotation) * psrc.transform.rotation;
            // Strips every component but transforms and particle parts from the copy, so none of
            // the item's own scripts or physics come along.
            foreach (Component co in fl.GetComponentsInChildren<Component>(true))
            {
                if (co is Transform || co is ParticleSystem || co is ParticleSystemRenderer) continue;
                Destroy(co);
            }
            ParticleSystem ps2 = fl.GetComponent<ParticleSystem>();
            if (ps2 != null) flames.Add(ps2);
        }
        // With no light in the source, one warm point light goes to the middle of the copied
        // shape, or to look's origin when nothing was copied.
        if (lights.Count == 0)
        {
            GameObject ln = new GameObject("lantern light");
            ln.transform.SetParent(look, false);
            ln.transform.localPosition = stHas ? stBounds.center : Vector3.zero;
            Light ll = ln.AddComponent<Light>();
            ll.type = LightType.Point;
            ll.color = new Color(1f, 0.78f, LhStrength);
            ll.range = 10f;
            ll.intensity = FlagH;
            ll.shadows = LightShadows.None;
            lights.Add(ll);
        }
        // The lantern hung from the drop bar by the top of its shape.
        look.localPosition = new Vector3(-0.76f, 2.78f, 0f)
            - (stHas ? new Vector3(stBounds.center.x, stBounds.max.y, stBounds.center.z) : Vector3.zero);
        set.lights = lights.ToArray();
        // baseI keeps each light's full intensity so DockLampLight scales from it on every call
        // instead of from an already dimmed value.
        set.baseI = new float[set.lights.Length];
        for (int i = 0; i < set.lights.Length; i++) set.baseI[i] = set.lights[i].intensity;
        set.flames = flames.ToArray();
        // lit starts true and the forced call below applies the present day or night at once,
        // stopping the flames by day.
        set.lit = true;
        DockLampLight(set, true);
        return "the pier's lantern on a post at its end (the game's '" + src.name + "', looks only, "
            + partsN + " part(s), " + lights.Count + " light(s), " + flames.Count + " flame(s)), lit at night";
    }

    // The docks' lanterns: out by day, brighter the darker it gets.
    private void DkDockTick()
    {
        // Any exception is dropped, so a failing lamp does not throw out of the tick.
        try { DkDockLamp(false); } catch (Exception) { }
    }

    private void DkDockLamp(bool force)
    {
        DockLampLight(_lhDockLamp, force);
        DockLampLight(_t3DockLamp, force);
    }

    private static void DockLampLight(DockLamp set, bool force)
    {
        if (set.lights.Length == 0 && set.flames.Length == 0) return;
        // night stays 1 when there is no sun or it throws, so the lamps are then fully lit.
        float night = 1f;
        try
        {
            if (Sun.sun != null)
                night = Mathf.Clamp01((Sun.sun.GetNightLerp() - 0.1f) / TobDayHi);
        }
        catch (Exception) { }
        bool dark = night > 0.02f;
        for (int i = 0; i < set.lights.Length; i++)
        {
            if (set.lights[i] == null) continue;
            set.lights[i].enabled = dark;
            // Intensity follows night on every call, from baseI; a light destroyed elsewhere is
            // skipped.
            set.lights[i].intensity = set.baseI[i] * night;
        }
        // Flames are touched only when dark changes or on force, so Play and Stop with clearing do
        // not restart or wipe the particles each call.
        if (dark != set.lit || force)
        {
            foreach (var p in set.flames)
            {
                if (p == null) continue;
                if (dark)
                {
                    p.gameObject.SetActive(true);
                    p.Play(true);
                }
                else
                {
                    p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    p.gameObject.SetActive(false);
                }
            }
            set.lit = dark;
        }
    }

    // Snow footsteps on the islands: while snow lies there, steps on it play
    // snow sounds at their own volume; on stone the game's stone steps.
    private void BindDkSteps(string S)
    {
        // Both settings are read live: DkGroundKind checks the switch each time it reads the
        // ground, DkStepVolume the percentage on each snow step.
        _dkSnowSteps = Config.Bind(S, "Snow footsteps", true,
            "On: while snow lies on the Dalkey Islands, walking on the snow outside sounds like walking in snow (crunch, squish and squeak). "
            + "Off: the islands' normal steps all year.");
        _dkSnowStepVol = Config.Bind(S, "Snow footsteps volume (percent)", 100,
            new ConfigDescription(
                "How loud the snow steps are, against the game's own footsteps (100: about as loud).",
                new AcceptableValueRange<int>(20, 200)));
    }

    // Hooks the game's footsteps; returns a line for the startup log.
    internal static string PatchFootsteps(Harmony h)
    {
        // If Update is missing nothing is patched and the field refs stay null.
        var target = AccessTools.Method(typeof(FootstepsAudio), "Update");
        if (target == null) return "the game's footsteps not found - the islands keep its choice";
        _fsCurrent = AccessTools.FieldRefAccess<FootstepsAudio, AudioClip[]>("currentClips");
        _fsStone = AccessTools.FieldRefAccess<FootstepsAudio, AudioClip[]>("stoneSteps");
        _fsSand = AccessTools.FieldRefAccess<FootstepsAudio, AudioClip[]>("sandSteps");
        _fsAudio = AccessTools.FieldRefAccess<FootstepsAudio, AudioSource>("audio");
        h.Patch(target,
            postfix: new HarmonyMethod(typeof(MartelloTowerPlugin), nameof(AfterFootsteps)));
        return "the island's footsteps follow its ground";
    }

    /// <summary>
    /// Harmony passes the patched FootstepsAudio as __instance; any exception is dropped so nothing
    /// is thrown after the game's own Update.
    /// </summary>
    private static void AfterFootsteps(FootstepsAudio __instance)
    {
        try { if (Instance != null) Instance.DkFootstep(__instance); }
        catch (Exception) { }
    }

    private void DkFootstep(FootstepsAudio fs)
    {
        // src is null when the audio field was never bound; DkStepVolume then does nothing.
        AudioSource src = _fsAudio != null ? _fsAudio(fs) : null;
        // Only on the islands' own terrain and out of the water; elsewhere
        // the game's steps as they are.
        Collider gr = FootstepsAudio.currentGroundCol;
        if (_dk == null || _dkStepRoot == null || gr == null
            || !(gr is TerrainCollider) || !gr.transform.IsChildOf(_dkStepRoot)
            || PlayerSwimming.inShallowWater || PlayerSwimming.swimming)
        {
            DkStepVolume(src, false);
            return;
        }
        // What is underfoot, asked again only on a new ground, after 0.2 s
        // or after a move.
        Vector3 at = fs.transform.position;
        if (gr != _stepCol || Time.time >= _stepNext || (at - _stepAt).sqrMagnitude > CabP)
        {
            _stepCol = gr;
            _stepAt = at;
            _stepNext = Time.time + 0.2f;
            _stepKind = DkGroundKind(gr, at);
        }
        // Snow applies only when clips loaded; otherwise the step falls through to the stone check
        // and the game's volume.
        if (_stepKind == 2)
        {
            var clips = DkSnowClips();
            if (clips != null && clips.Length > 0)
            {
                // The snow clips are written into the game's current clips after each Update while
                // the step is on snow.
                _fsCurrent(fs) = clips;
                DkStepVolume(src, true);
                return;
            }
        }
        // Stone forces the game's own stone clips; kind 0 leaves whatever the game chose.
        if (_stepKind == 1 && _fsStone != null)
        {
            var stone = _fsStone(fs);
            if (stone != null && stone.Length > 0) _fsCurrent(fs) = stone;
        }
        DkStepVolume(src, false);
    }

    // The snow steps' volume: the game's own level remembered first and put
    // back when off the snow.
    private void DkStepVolume(AudioSource src, bool snow)
    {
        if (src == null) return;
        if (snow)
        {
            // The base volume is taken only on the step onto snow, so later snow steps scale the
            // remembered level, not an already scaled one; e.g. base 0.6 at 200% gives 1.2,
            // clamped to 1.
            if (!_stepWasSnow)
            {
                _stepBaseVol = src.volume;
                _stepWasSnow = true;
            }
            src.volume = Mathf.Clamp(_stepBaseVol
                * (_dkSnowStepVol != null ? _dkSnowStepVol.Value : 100) / 100f, 0f, 1f);
            if (!_stepToldOnce)
            {
                _stepToldOnce = true;
                Logger.LogInfo("Tamarack: snow footsteps on the Tamarack islands - " + _snowClipsSaid + ".");
            }
        }
        else if (_stepWasSnow)
        {
            _stepWasSnow = false;
            // Puts the level back only once a base level has been taken.
            if (_stepBaseVol >= 0f) src.volume = _stepBaseVol;
        }
    }

    // 0 the game's own, 1 stone, 2 snow: by the terrain's paint under the
    // step and the snow patches.
    private int DkGroundKind(Collider g, Vector3 at)
    {
        // With no Terrain on the collider, DkPaintAt gives null and only the snow patches can
        // still match.
        Terrain t = g.GetComponent<Terrain>();
        float[] paint = DkPaintAt(t, at);
        // Snow counts only while snow is shown, outdoors, and with the switch on; an unbound
        // switch counts as on.
        if (_dkSnowShown && !GameState.indoors && (_dkSnowSteps == null || _dkSnowSteps.Value))
        {
            // On the main ground terrain, paint layers 0 and 3 together over one half mean snow.
            if (t == _dkGroundTerrain && paint != null && paint.Length > 3
                && paint[0] + paint[3] > 0.5f)
                return 2;
            Vector3 l = _dkStepRoot.InverseTransformPoint(at);
            // Each patch's x and y are a centre in the step root's x/z plane and z its radius; a
            // step is inside when within that radius times the square root of CreekBank.
            foreach (Vector4 dome in _dkSnowPatchAt)
            {
                float dx = l.x - dome.x, dz = l.z - dome.y;
                if (dx * dx + dz * dz < dome.z * dome.z * CreekBank) return 2;
            }
        }
        // Otherwise paint layer 2 above 0.55 means stone, on any terrain and in any season.
        if (paint != null && paint.Length > 2 && paint[2] > 0.55f) return 1;
        return 0;
    }

    // The amounts of the terrain's paints at a place.
    private static float[] DkPaintAt(Terrain t, Vector3 at)
    {
        if (t == null || t.terrainData == null) return null;
        TerrainData d = t.terrainData;
        Vector3 r = at - t.transform.position;
        // The world position maps to the alphamap grid by the terrain's size, rounded and clamped
        // to the edge; e.g. x 25 on a 100 m terrain with a 513-wide map gives index 128.
        int ax = Mathf.Clamp(Mathf.RoundToInt(r.x / d.size.x * (d.alphamapWidth - 1)),
            0, d.alphamapWidth - 1);
        int az = Mathf.Clamp(Mathf.RoundToInt(r.z / d.size.z * (d.alphamapHeight - 1)),
            0, d.alphamapHeight - 1);
        // Reads a one-cell block and returns its weights, one per paint layer.
        float[,,] map = d.GetAlphamaps(ax, az, 1, 1);
        int n = map.GetLength(2);
        float[] a = new float[n];
        for (int i = 0; i < n; i++) a[i] = map[0, 0, i];
        return a;
    }

    // Tags the islands' terrains as ground and their untagged stones as
    // stone, for the game's footsteps; returns a line for the startup log.
    private string DkTagGround(Transform root)
    {
        // Sets the root DkFootstep checks colliders against; until this runs the hook leaves the
        // game's steps alone.
        _dkStepRoot = root;
        int grounds = 0, rocks = 0;
        foreach (Terrain t in root.GetComponentsInChildren<Terrain>(true))
        {
            // Only untagged objects are retagged, so a tag set elsewhere is kept.
            if (t != null && t.gameObject.CompareTag("Untagged"))
            {
                t.gameObject.tag = "Terrain";
                grounds++;
            }
        }
        foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
        {
            // Triggers and terrain colliders are never tagged as stone.
            if (c == null || c.isTrigger || c is TerrainCollider) continue;
            if (!c.gameObject.CompareTag("Untagged") || !DkIsStone(c.transform, root)) continue;
            c.gameObject.tag = "Stone";
            rocks++;
        }
        return "footsteps: " + grounds + " ground piece(s) as island ground, "
            + rocks + " rock(s), stone(s) and reef head(s) as stone"
            + (_dkSnowSteps != null && _dkSnowSteps.Value ? ", snow steps while snow lies" : "");
    }

    // Whether a piece is one of the stones (reef heads, stones, cairns), by
    // its own or a parent's name; posts, piers and docks are not.
    private static bool DkIsStone(Transform t, Transform root)
    {
        // Walks from the piece up to, but not including, root; the nearest matching name decides,
        // so a stone under a dock counts as stone while a post under a stone group does not.
        for (var n = t; n != null && n != root; n = n.parent)
        {
            string nm = n.name;
            if (nm.StartsWith("reef head", StringComparison.Ordinal)
                || nm.StartsWith("stone ", StringComparison.Ordinal)
                || nm.StartsWith("stones ", StringComparison.Ordinal)
                || nm.StartsWith("stone cairn", StringComparison.Ordinal))
                return true;
            if (nm.IndexOf("post", StringComparison.OrdinalIgnoreCase) >= 0
                || nm.IndexOf("pier", StringComparison.OrdinalIgnoreCase) >= 0
                || nm.IndexOf("dock", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
        }
        return false;
    }

    // The snow's steps, from the embedded WAVs; loaded once.
    private static AudioClip[] DkSnowClips()
    {
        // _snowClipsTried is set before loading, so a failed load is not tried again and later
        // calls return null.
        if (_snowClipsTried) return _snowClips;
        _snowClipsTried = true;
        var list = new List<AudioClip>();
        string fault = "";
        try
        {
            var asm = typeof(MartelloTowerPlugin).Assembly;
            var names = new List<string>();
            foreach (string nm in asm.GetManifestResourceNames())
                if (nm.StartsWith("MartelloTower.sounds.snowstep_", StringComparison.Ordinal)
                    && nm.EndsWith(".wav", StringComparison.Ordinal)) names.Add(nm);
            // Sorted by ordinal name, so the clips come in the same order on every load.
            names.Sort(StringComparer.Ordinal);
            foreach (var nm in names)
            {
                // A bad file is skipped and noted; the others still load.
                try
                {
                    using (var st = asm.GetManifestResourceStream(nm))
                    {
                        AudioClip c = WavClip(st, nm);
                        if (c != null) list.Add(c);
                    }
                }
                catch (Exception e) { fault = "; " + nm + ": " + e.Message; }
            }
        }
        catch (Exception e) { fault = "; " + e.Message; }
        _snowClips = list.Count > 0 ? list.ToArray() : null;
        // This is the text DkStepVolume logs on the first snow step.
        _snowClipsSaid = list.Count + " snow step(s) ('Footsteps in the snow' by FieldTaper, Pixabay)" + fault;
        return _snowClips;
    }

    // An embedded 16-bit PCM WAV as an AudioClip, with its own channel count
    // and rate.
    private static AudioClip WavClip(Stream s, string name)
    {
        var r = new BinaryReader(s);
        if (new string(r.ReadChars(4)) != "RIFF") throw new Exception("not a WAV");
        // The RIFF size is read past and not used.
        r.ReadInt32();
        if (new string(r.ReadChars(4)) != "WAVE") throw new Exception("not a WAV");
        // These defaults stand if no fmt chunk comes before the data.
        int ch = 1, rate = 44100, bits = 16; byte[] pcm = null;
        // Walks chunks while a full 8-byte header remains; other chunks are skipped along with
        // their pad byte when the size is odd.
        while (s.Position + 8 <= s.Length)
        {
            string id = new string(r.ReadChars(4));
            int size = r.ReadInt32();
            if (id == "fmt ")
            {
                int format = r.ReadInt16();
                ch = r.ReadInt16();
                rate = r.ReadInt32();
                r.ReadInt32(); r.ReadInt16();
                bits = r.ReadInt16();
                // fmt bodies longer than 16 bytes have the rest skipped so the next chunk header
                // lines up.
                if (size > 16) r.ReadBytes(size - 16);
                if (format != 1) throw new Exception("not plain PCM");
            }
            else if (id == "data")
            {
                pcm = r.ReadBytes(size);
                break;
            }
            else r.ReadBytes(size + (size & 1));
        }
        if (pcm == null || bits != 16) throw new Exception("no 16-bit sound in it");
        int n = pcm.Length / 2;
        var f = new float[n];
        for (int i = 0; i < n; i++)
            f[i] = (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32768f;
        // The clip length is in frames, samples divided by channels; the name drops the resource
        // prefix, e.g. 'MartelloTower.sounds.snowstep_1.wav' becomes 'snowstep_1.wav'.
        var clip = AudioClip.Create(name.Substring("MartelloTower.sounds.".Length), n / ch, ch, rate, false);
        clip.SetData(f, 0);
        return clip;
    }
}
}
