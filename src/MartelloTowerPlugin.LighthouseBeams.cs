/*
 * Builds and animates a lighthouse lantern's night effects: a turning beam rig of two spotlights
 * and an additive crossed-quad mesh, two particle flames, and glow quads. LhBeams, LhOasisFlame
 * and LhMakeFire create objects under a given parent and return them or store them on an LhLit
 * record. LhTick reads those records with a night factor to switch everything on or off and to
 * drive brightness, rotation and the camera flash. FarLightApply places, turns, sizes and tints a
 * camera-facing glow quad, and serves both the lantern glow and the beam flash. The three
 * procedural textures are built once and cached in static fields shared by every lantern.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Texture caches: null until the first build, then returned by every later call, whatever
        /// arguments that call passes.
        /// </summary>
        static Texture2D _lhBeamTex;
        static Texture2D _lhSheet;
        static Texture2D _lhBlob;

        // ==================================================== LIGHTHOUSE BEAMS

        private void LhTick(LhLit L, float night)
        {
            // Particles, halo and beams switch at night 0.05, while the lamp light below switches
            // at 0.02, so the lamp comes on a little earlier at dusk.
            bool on = night > 0.05f;
            // A real fire flickers; a plain lamp burns steady.
            float b = 1f;
            if (L.fire)
            {
                // Two noise rates give a slow swell (2.3) and a fast flicker (9.1) around a base
                // of 0.78; PerlinNoise gives roughly 0..1, so each term adds up to its own weight.
                b = 0.78f + LhBeamClear * Mathf.PerlinNoise(Time.time * 2.3f, 0.37f)
                          + CabR * Mathf.PerlinNoise(Time.time * 9.1f, 5.3f);
            }
            // A plain lamp at full night gets 0.35; a fire lamp gets 0.99 times the flicker b.
            if (L.lampLight != null) { L.lampLight.enabled = night > 0.02f; L.lampLight.intensity = (L.fire ? 0.99f : 0.35f) * night * b; }
            if (L.lampMat != null)
            {
                // The 0.04 floor keeps the lamp glass faintly lit even when night is 0.
                L.lampMat.SetColor("_EmissionColor",
                    (L.fire ? new Color(1f, LhStrength, 0.1f) * 2f * b : new Color(1f, 0.97f, 0.9f) * CreekTile) * Mathf.Max(0.04f, night));
            }

            // Particles + halo: nights only.
            foreach (ParticleSystem ps in new ParticleSystem[] { L.coalFire, L.flame })
            {
                // Null entries are skipped, so a lantern may have either system, both or neither.
                if (ps == null) continue;
                // Toggle via emission enabled, not SetActive.
                var em = ps.emission;
                // With emission off, particles already alive finish their lifetime instead of
                // vanishing at once; the flag is written only when it changes.
                if (em.enabled != on) { em.enabled = on; }
                // Play restarts a system that was stopped, for example the Oasis flame after its
                // build.
                if (on && !ps.isPlaying) { ps.Play(); }
            }
            if (L.haloLh != null)
            {
                // Any exception from the halo calls clears haloLh, so later ticks take the
                // haloLight branch instead.
                try { if (L.haloLh.HaloActive() != on) L.haloLh.ToggleHalo(on); } catch (System.Exception) { L.haloLh = null; }
            }
            else if (L.haloLight != null) { L.haloLight.enabled = on; L.haloLight.intensity = night; }
            // The camera may be null; the flash code below returns early in that case.
            Camera cam = Camera.main;
            if (L.glow != null)
            {
                if (!L.glow.gameObject.activeSelf) { L.glow.gameObject.SetActive(true); }
                // The glow sits at glowAt in the anchor's space, or the glow's parent when there
                // is no anchor. Its intensity is 0 indoors or when off, and FarLightApply then
                // hides it.
                FarLightApply(L.glow, L.glowR, L.glowMat, L.glowCol,
                    (L.glowAnchor != null ? L.glowAnchor : L.glow.parent).TransformPoint(L.glowAt), L.glowScale, L.glowDiam,
                    L.fire ? 1.1f : LhGlowDeg, 40f, 100f, 6f,
                    on && !GameState.indoors ? night : 0f);
            }
            // The beam rig shows only when it exists and night passes 0.05.
            bool beams = L.beamPivot != null && night > 0.05f;
            if (L.beamPivot != null && L.beamPivot.gameObject.activeSelf != beams)
                L.beamPivot.gameObject.SetActive(beams);
            // With the beams off, the flash code below never runs, so the flash renderer is hidden
            // here instead.
            if (!beams)
            {
                if (L.flash != null) { Renderer flashR = L.flash.GetComponent<Renderer>(); if (flashR != null && flashR.enabled) { flashR.enabled = false; } }
                return;
            }
            // One full turn every ten seconds.
            L.beamPivot.localRotation = Quaternion.Euler(0f, Time.time * 360f / 10f % 360f, 0f);
            if (L.spots != null)
            {
                foreach (Light sp in L.spots)
                {
                    // Each spotlight scales linearly with night, up to 5 at full night.
                    if (sp != null) { sp.intensity = 5f * night; }
                }
            }
            // Fog thickens the sweeps: fog density lifts the beam from its
            // clear-air floor up to full strength.
            float density = 0f;
            // If reading the fog settings throws, density stays 0, so the beam keeps its clear-air
            // level.
            try { density = RenderSettings.fog ? RenderSettings.fogDensity : 0f; }
            catch (System.Exception) { }
            // The InverseLerp runs from LhBeamFog up to a density of 0.018, where it reaches 1.
            // LhBeamClear is the floor, and night scales the result: at density 0.018 and night
            // 0.5, beamLevel is 0.5.
            float beamLevel = Mathf.Max(LhBeamClear, Mathf.InverseLerp(LhBeamFog, 0.018f, density)) * night;
            // Below 0.005 the beam mesh renderer is switched off rather than drawn near-black.
            if (L.beamR != null) { L.beamR.enabled = beamLevel > 0.005f; }
            // Vertex colours are rewritten only when the level moves by more than 0.004. beamLit
            // starts at -1, so the first lit tick always writes.
            if (L.beamMesh != null && Mathf.Abs(beamLevel - L.beamLit) > 0.004f)
            {
                L.beamLit = beamLevel;
                // At full level beamLevel = 1, q = 140. Blue is raised by 6, capped at 255, for a
                // slight cold tint.
                byte q = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(beamLevel * 0.55f));
                // The material tint is fixed, so these vertex colours carry the brightness. At
                // beamLevel 0.5, q is round(70.1) = 70 and blue is 76.
                var cols = new Color32[L.beamMesh.vertexCount];
                for (int i = 0; i < cols.Length; i++) { cols[i] = new Color32(q, q, (byte)Mathf.Min(255, q + 6), q); }
                L.beamMesh.colors32 = cols;
            }
            // The flash needs its quad, its material and a camera.
            if (L.flash == null || L.flashMat == null || cam == null) return;

            // Camera glow: strongest when a beam points at the camera.
            Vector3 toCam = cam.transform.position - L.beamPivot.position;
            // Both vectors are flattened to the horizontal, so the camera's height does not change
            // how squarely a beam points at it.
            Vector3 beamDir = L.beamPivot.forward; beamDir.y = 0f; toCam.y = 0f;
            // If either flattened vector is near zero, the angle falls back to 90°, where aim
            // is effectively zero.
            float ang = beamDir.sqrMagnitude > 1e-6f && toCam.sqrMagnitude > 1e-6f
                ? Vector3.Angle(beamDir, toCam) : 90f;
            // The two beams point in opposite directions, so the angle is folded: 170° counts as
            // 10° from the far beam.
            ang = Mathf.Min(ang, 180f - ang);
            bool outside = !GameState.indoors;
            // A narrow Gaussian plus a 15% wider skirt, capped at 1. At 0° it gives 1.15, clamped
            // to 1; at 3° it gives 0.607 + 0.140 ≈ 0.75; at 10° it gives about 0.07.
            float aim = Mathf.Clamp01(
                Mathf.Exp(-(ang * ang) / 18f) +
                0.15f * Mathf.Exp(-(ang * ang) / 128f));
            // Indoors li is 0, which makes FarLightApply hide the flash.
            float li = aim * night * (outside ? 1f : 0f);

            if (!L.flash.gameObject.activeSelf) { L.flash.gameObject.SetActive(true); }
            // If the flash has no Renderer, fr is null and FarLightApply returns without touching
            // it.
            Renderer fr = L.flash.GetComponent<Renderer>();
            // The flash grows with aim: its size factor runs from LhGlowDeg at aim 0 to
            // LhGlowDeg + CreekTile at 1.
            float s = LhGlowDeg + CreekTile * aim;
            // Unlike the glow, the flash fades in between 25 and 70 m and is pulled 6.5 m toward
            // the eye. Its minimum apparent size grows by 3.4° at full aim, and its colour is far
            // above 1 for a bright additive burst.
            FarLightApply(L.flash, fr, L.flashMat, new Color(9f, 9.2f, 9.6f),
                L.beamPivot.position, L.flashScale * s, L.flashDiam * s,
                LhGlowDeg + 3.4f * aim, 25f, 70f, 6.5f, li);
        }

        // A far glow for this frame: at the light, pulled toward the eye so the lantern's own glass
        // and stone do not hide it, turned to face the eye, grown so it never looks smaller than
        // minDeg across, and faded in from near0 to near1 metres off, where close by the lamp and
        // halo light do the work. An intensity of 0 hides it.
        internal static void FarLightApply(Transform t, Renderer r, Material m, Color col, Vector3 worldAt, Vector3 baseScale,
            float baseDiam, float minDeg, float near0, float near1, float pull, float intensity)
        {
            // With no transform or renderer there is nothing to place or hide.
            if (t == null || r == null) return;
            // Camera.main can be null; the glow then keeps its last state.
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 toEye = cam.transform.position - worldAt;
            // The fade is intensity times a 0..1 ramp over distance. With near0 40 and near1 100,
            // an eye 70 m away gives half the intensity, and one nearer than 40 m gives 0.
            float fade = intensity * Mathf.InverseLerp(near0, near1, toEye.magnitude);
            // The renderer is written only when its state changes.
            if (fade <= 0.001f)
            {
                if (r.enabled) r.enabled = false;
                return;
            }
            // The pull stops at the eye, so it never puts the glow behind it.
            Vector3 eye = cam.transform.position;
            // Pulling toward the eye lets the quad clear the lantern's own glass and stone; Min
            // keeps the pull from passing the distance to the eye.
            Vector3 at = worldAt + toEye.normalized * Mathf.Min(pull, toEye.magnitude);
            t.position = at;
            // A quad shows its -z face, so +z points away from the eye.
            t.rotation = Quaternion.LookRotation(at - eye);
            // minDeg across at distance d needs 2 d tan(minDeg / 2); nearer in, the base size
            // already looks bigger than that.
            float want = 2f * Vector3.Distance(eye, at) * Mathf.Tan(minDeg * 0.5f * Mathf.Deg2Rad);
            // The size factor is want / baseDiam, floored at 1 so the quad never shrinks. At 1000
            // m with minDeg 1.1, want is 2 × 1000 × tan 0.55° ≈ 19.2, so a baseDiam of 2 gives a
            // factor of about 9.6. A baseDiam of 0 or less keeps baseScale.
            t.localScale = baseScale * (baseDiam > 0f ? Mathf.Max(1f, want / baseDiam) : 1f);
            if (m != null)
            {
                // The game's glow shines through its emission colour; other glow shaders take a
                // tint or the main colour.
                Color c = col * fade;
                // Colour property order: emission first, then tint, then the main colour.
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c);
                else if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
                else m.color = c;
            }
            // The renderer is re-enabled after a hidden frame.
            if (!r.enabled) r.enabled = true;
        }

        /// <summary>The rotating beam rig: two opposed spotlights plus an
        /// additive mesh of three crossed quads on each side.</summary>
        private void LhBeams(Transform parent, Vector3 at, LhLit L)
        {
            // The rig root becomes beamPivot; LhTick spins it about its local y and toggles it.
            var beams = new GameObject("lighthouse beams");
            beams.transform.SetParent(parent, false); beams.transform.localPosition = at;
            L.beamPivot = beams.transform;

            var spots = new List<Light>();
            // sg of +1 and -1 builds two spotlights 0.33 apart that face opposite ways along local
            // z.
            foreach (float sg in new[] { 1f, -1f })
            {
                var g = new GameObject("lighthouse spot");
                g.transform.SetParent(beams.transform, false);
                g.transform.localPosition = new Vector3(0f, 0f, sg * 0.33f);
                // Each spotlight aims 0.2° below horizontal, the same tilt the beam mesh gets
                // below.
                g.transform.localRotation = Quaternion.LookRotation(
                    new Vector3(0f, -Mathf.Sin(0.2f * Mathf.Deg2Rad),
                        sg * Mathf.Cos(0.2f * Mathf.Deg2Rad)));
                Light l = g.AddComponent<Light>();
                l.type = UnityEngine.LightType.Spot;
                l.spotAngle = LhSpotAngle;
                l.range = LhSpotReach;
                l.color = new Color(0.93f, 0.96f, 1f);
                l.shadows = UnityEngine.LightShadows.Hard;
                l.shadowStrength = 1f;
                l.shadowBias = CreekFilm;
                l.shadowNormalBias = TobDayHi;
                // ForcePixel keeps these lights per-pixel, so their hard shadows are drawn.
                l.renderMode = LightRenderMode.ForcePixel;
                // Intensity is set each tick.
                l.intensity = 0f;
                spots.Add(l);
            }
            L.spots = spots.ToArray();

            // Additive beam material: copy the stock afterburner particle
            // material, else fall back to an additive particle shader.
            Material beamMat = null;
            // A loaded ParticleAfterburner material with _TintColor is copied, so the edits below
            // leave the stock one untouched.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == "ParticleAfterburner" && m.HasProperty("_TintColor")) { beamMat = new Material(m); break; }
            if (beamMat == null)
            {
                // Shader fallbacks are tried in order; the first one found wins.
                Shader sh = Shader.Find("Legacy Shaders/Particles/Additive")
                    ?? Shader.Find("Particles/Additive")
                    ?? Shader.Find("Mobile/Particles/Additive");
                if (sh != null) beamMat = new Material(sh);
            }
            if (beamMat == null)
            {
                // The last resort copies any loaded material whose shader is the mobile additive
                // one.
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && m.shader != null && m.shader.name == "Mobile/Particles/Additive")
                        { beamMat = new Material(m); break; }
            }
            // With no material, the pivot and spotlights stay but beamMesh and beamR stay unset;
            // LhTick's null checks then skip the mesh.
            if (beamMat == null) return;
            // The texture is DkChunk wide and 128 high, unless a cached texture already exists.
            beamMat.mainTexture = LhBeamTex(DkChunk, 128);
            // A mid-grey tint is used because the vertex colours written by LhTick set the
            // brightness.
            if (beamMat.HasProperty("_TintColor")) beamMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            beamMat.name = "tamarack lighthouse beam";
            _lhOwnMats.Add(beamMat);

            var fanGo = new GameObject("beams");
            fanGo.transform.SetParent(beams.transform, false);
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Each side gets three quads turned 0°, 60° and 120° about the beam axis. The crossed
            // blades keep the beam looking solid from any angle around it.
            foreach (float sg in new[] { 1f, -1f })
            for (int k = 0; k < 3; k++)
            {
                Quaternion r = Quaternion.AngleAxis(k * 60f, Vector3.forward);
                int b = verts.Count;
                // Each quad is 0.28 wide at ±0.32 and widens to about 46.15 at ±600, with UV v
                // running from 0 at the base to 1 at the tip.
                verts.Add(r * new Vector3(-0.14f, 0f, 0f) + new Vector3(0f, 0f, sg * 0.32f));
                verts.Add(r * new Vector3(0.14f, 0f, 0f) + new Vector3(0f, 0f, sg * 0.32f));
                verts.Add(r * new Vector3(23.076923f, 0f, 0f) + new Vector3(0f, 0f, sg * 600f));
                verts.Add(r * new Vector3(-23.076923f, 0f, 0f) + new Vector3(0f, 0f, sg * 600f));
                uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(1f, 0f));
                uvs.Add(new Vector2(1f, 1f)); uvs.Add(new Vector2(0f, 1f));
                // Each quad gets both faces, so it shows from either side even when back faces are
                // culled.
                tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3, b, b + 2, b + 1, b, b + 3, b + 2 }); // BOTH winding orders on purpose
            }
            // Tilt down 0.2°: each y becomes y - |z| tan 0.2°.
            float tilt = Mathf.Tan(0.2f * Mathf.Deg2Rad);
            // At z = ±600 this lowers the tip by about 2.09, matching the spotlights' 0.2° aim.
            for (int i = 0; i < verts.Count; i++) { Vector3 v = verts[i]; v.y -= Mathf.Abs(v.z) * tilt; verts[i] = v; }
            var fan = new Mesh { name = "tamarack lighthouse beams" };
            fan.SetVertices(verts); fan.SetUVs(0, uvs); fan.SetTriangles(tris, 0);
            fan.RecalculateBounds(); fan.RecalculateNormals();
            fan.MarkDynamic();   // the tick rewrites vertex color
            // The colours start all zero, so the beam is invisible until the first tick writes
            // them.
            fan.colors32 = new Color32[verts.Count];
            _lhOwnMeshes.Add(fan);
            fanGo.AddComponent<MeshFilter>().sharedMesh = fan;
            var r2 = fanGo.AddComponent<MeshRenderer>();
            r2.sharedMaterial = beamMat;
            r2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r2.receiveShadows = false;
            // A beamLit of -1 guarantees that first write.
            L.beamMesh = fan; L.beamR = r2; L.beamLit = -1f;
        }

        /// <summary>Beam texture: soft Gaussian across, bright at the base and
        /// fading to the tip.</summary>
        private static Texture2D LhBeamTex(int wpx, int hpx)
        {
            // Cached: the sizes passed on later calls are ignored.
            if (_lhBeamTex != null) return _lhBeamTex;
            var cols = new Color32[wpx * hpx];
            for (int y = 0; y < hpx; y++)
            {
                for (int x = 0; x < wpx; x++)
                {
                    float u = (x + 0.5f) / wpx - 0.5f;                                        // -0.5..0.5 across
                    float v = (y + 0.5f) / hpx;                                               // 0 bottom(sweep) .. 1 tip(up)
                    // A Gaussian across the beam (sigma 0.16) times a ramp that reaches 0 at the
                    // edges. At u = 0.45 this is 0.019 × 0.6 ≈ 0.011.
                    float side = Mathf.Exp(-(u * u) / (2f * 0.16f * 0.16f)) * Mathf.Clamp01((0.5f - Mathf.Abs(u)) * 12f);
                    // The beam fades toward the tip as (1 - v)^1.7, which gives 0.31 at v = 0.5.
                    // It ramps up over the first 1/40 so the base row does not end in a hard edge.
                    float along = Mathf.Pow(1f - v, 1.7f) * Mathf.Clamp01(v * 40f);
                    byte a = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(side * along));
                    // The same value goes in every channel, so the texture fades whether a shader
                    // reads colour or alpha.
                    cols[y * wpx + x] = new Color32(a, a, a, a);
                }
            }
            var t = new Texture2D(wpx, hpx, TextureFormat.RGBA32, false) { name = "tamarack lighthouse beam" };
            t.SetPixels32(cols);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // The texture is uploaded without mipmaps, and its CPU-side copy is released.
            t.Apply(false, true);
            _lhBeamTex = t;
            return t;
        }

        // ================================================== THE OASIS FLAME

        /// <summary>The flame: a slow additive particle system using the
        /// procedural 8x4 flame sheet.</summary>
        private ParticleSystem LhOasisFlame(Transform parent, Vector3 at, float scale)
        {
            var go = new GameObject("lighthouse flame (Oasis)");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = Vector3.one * scale;
            var ps = go.AddComponent<ParticleSystem>();
            // Unity allows duration to be set only while a system is stopped, so the new system is
            // stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 5f;
            main.loop = true;
            // Particles live 9 s at 3 per second, so about 27 are alive at once, under the cap of
            // 100. Speed is 0, so the only rise comes from the negative gravity, scaled by scale.
            main.startLifetime = new ParticleSystem.MinMaxCurve(9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startSize = new ParticleSystem.MinMaxCurve(2.2f, 6.6f);
            main.startColor = Color.white;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.01f * scale);
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 100;
            var em = ps.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(3f);
            var shp = ps.shape;
            shp.enabled = true; shp.shapeType = ParticleSystemShapeType.Cone;
            // Turning the cone -90° about x makes it emit upward along local y.
            shp.angle = 25f; shp.radius = 1.2f; shp.rotation = new Vector3(-90f, 0f, 0f);
            var so = ps.sizeOverLifetime;
            so.enabled = true;
            // Each particle grows from zero to full size over its life.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in over the first 12% of life and fades out after 69%.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1235f),
                        new GradientAlphaKey(1f, 0.6853f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true;
            tsa.numTilesX = 8; tsa.numTilesY = 4;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            // The frame curve stops just short of 1, so the last tile is not wrapped back to the
            // first. With cycleCount 4, the 32-tile sheet plays four times in each 9 s life.
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 0.9999f));
            tsa.cycleCount = 4;

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            // Each billboard is capped at half the screen size when the camera gets close.
            pr.maxParticleSize = 0.5f;
            pr.sortMode = ParticleSystemSortMode.None;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            Material mat = null;
            // A loaded ParticleSmokeMobile material using the mobile additive shader is copied,
            // with a shader fallback after it.
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == "ParticleSmokeMobile" && m.shader != null && m.shader.name == "Mobile/Particles/Additive")
                { mat = new Material(m); break; }
            if (mat == null)
            {
                Shader sh = Shader.Find("Mobile/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive");
                if (sh != null) mat = new Material(sh);
            }
            // Without a material the object is destroyed and null is returned; callers and LhTick
            // must allow for a null flame.
            if (mat == null) { Object.Destroy(go); return null; }
            mat.name = "tamarack lighthouse Oasis flame";
            mat.mainTexture = LhFlameSheet(DkChunk);
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            _lhOwnMats.Add(mat);
            pr.sharedMaterial = mat;
            // Played only after every module is set up.
            ps.Play();
            return ps;
        }

        /// <summary>The 8x4 flame sheet, procedural: one wind-bent wisp per
        /// tile (dark red base -> dark-orange -> bright orange ->
        /// near-white tip).</summary>
        private static Texture2D LhFlameSheet(int cell)
        {
            if (_lhSheet != null) return _lhSheet;
            // The sheet is 8 tiles wide and 4 high, each cell pixels square.
            int W = cell * 8, H = cell * 4;
            var cols = new Color32[W * H];
            for (int k = 0; k < 32; k++)
            {
                // Rows count down from the top because texture y starts at the bottom. Tile 9, for
                // example, sits at column 1 of the second row from the top.
                int cx = (k % 8) * cell, cy = (3 - k / 8) * cell;   // tile 0 = top-left
                // A wind angle per tile goes once round the circle over the 32 tiles. This shifts
                // the noise so neighbouring frames change gradually and the last tile leads back
                // into the first.
                float th = (k / 32f) * Mathf.PI * 2f;
                float wx = Mathf.Cos(th) * 1.7f, wy = Mathf.Sin(th) * 1.7f;
                for (int py = 0; py < cell; py++)
                    for (int px = 0; px < cell; px++)
                    {
                        float nx = (px + 0.5f) / cell * 2f - 1f;   // -1..1 across
                        float ny = (py + 0.5f) / cell;
                        // The sideways drift grows with height, so the base stays put while the
                        // tip bends.
                        float drift = (Mathf.PerlinNoise(ny * 3.1f - wx + 7.3f, nx * 1.3f + wy + LhInDH) - 0.5f) * 0.55f * ny;
                        // The half-width narrows toward the tip; the +0.02 keeps it from reaching
                        // zero, which would break the division below.
                        float half = 0.62f * Mathf.Pow(Mathf.Max(0f, 1f - ny), 0.65f)
                            * (0.75f + 0.25f * Mathf.Sin(ny * 3.1f)) + 0.02f;
                        float taper = (nx + drift) / half;
                        // A parabola that is 1 on the centre line and 0 or below past the
                        // half-width.
                        float core = 1f - taper * taper;
                        float fringe = Mathf.PerlinNoise(nx * 2.7f + wx * 1.3f + 11f, ny * 4.2f - wy * 1.3f + 4f);
                        // ny × 6 fades in the bottom sixth, and the fringe noise eats the top
                        // unevenly.
                        float inten = Mathf.Clamp01(core) * Mathf.Clamp01(ny * 6f)
                            * Mathf.Clamp01(1.25f - ny * ny * (0.6f + fringe));
                        inten = Mathf.Clamp01(inten * 1.35f);
                        // After a 1.35 boost the value goes through a smoothstep, which sharpens
                        // the flame's edge.
                        inten = inten * inten * (3f - 2f * inten);
                        // Colour ramp: dark red to dark orange up to 0.3, to bright orange up to
                        // 0.7, then to near-white.
                        Color c = inten > 0.7f ? Color.Lerp(new Color(1.00f, 0.72f, 0.32f), new Color(1.00f, 0.95f, 0.78f), (inten - 0.7f) / 0.3f)
                                : inten > 0.3f ? Color.Lerp(new Color(0.85f, 0.30f, 0.06f), new Color(1.00f, 0.72f, 0.32f), (inten - 0.3f) / 0.4f)
                                               : Color.Lerp(new Color(0.35f, 0.06f, 0.02f), new Color(0.85f, 0.30f, 0.06f), inten / 0.3f);
                        // Alpha carries the intensity, so empty pixels add nothing under additive
                        // blending.
                        cols[(cy + py) * W + cx + px] = new Color32(
                            (byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), (byte)(inten * 255f));
                    }
            }
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "tamarack lighthouse flame sheet" };
            t.SetPixels32(cols);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.Apply(false, true);
            _lhSheet = t;
            return t;
        }

        /// <summary>Lantern fire: small orange flame-blob cloud. Copies the
        /// stock firework particle material when it can be found.</summary>
        private ParticleSystem LhMakeFire(Transform parent, Vector3 at)
        {
            // This method does not call Play; LhTick switches emission and starts the system when
            // night comes.
            var fire = new GameObject("lantern fire");
            fire.transform.SetParent(parent, false);
            fire.transform.localPosition = at;
            var ps = fire.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            // At 45 per second and at most 0.9 s of life, about 40 particles are alive, well under
            // the cap of 200.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.65f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.85f, 0.35f, 0.9f), new Color(1f, LhStrength, 0.1f, 0.9f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 200;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.15f);  // slight upward float
            var em = ps.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(45f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 8f; shape.radius = 0.16f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.95f, 0.6f), 0f), new GradientColorKey(new Color(1f, 0.55f, 0.15f), 0.45f),
                        new GradientColorKey(new Color(0.5f, 0.1f, 0.02f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                        new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Particles ease from full size down to 0.2 as they age.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.2f));

            var pr = fire.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.sortMode = ParticleSystemSortMode.None;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            Material mat = null;
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == "ParticleFirework") { mat = new Material(m); break; }
            if (mat == null) mat = new Material(Shader.Find("Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default"));
            mat.name = "tamarack lighthouse fire";
            // Soft round blob texture for the particles.
            mat.mainTexture = LhBlob(DkChunk);
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            _lhOwnMats.Add(mat);
            pr.sharedMaterial = mat;
            return ps;
        }

        /// <summary>Soft radial white disc, alpha-coded, for the flame blob.</summary>
        private static Texture2D LhBlob(int size)
        {
            // Cached: later sizes are ignored.
            if (_lhBlob != null) return _lhBlob;
            var cols = new Color32[size * size];
            float half = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // d is the distance from the centre in units of half: 1 at the edge midpoints
                    // and above 1 in the corners, which therefore stay transparent.
                    float d = Mathf.Sqrt((x - half) * (x - half) + (y - half) * (y - half)) / half;
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a);  // smoothstep
                    byte b = (byte)Mathf.RoundToInt(255f * a);
                    cols[y * size + x] = new Color32(b, b, b, b);
                }
            // Unlike the other two textures, this one has mipmaps, built by Apply(true, ...),
            // because the particles appear at many sizes.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "tamarack lighthouse blob" };
            tex.SetPixels32(cols);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.Apply(true, true);
            _lhBlob = tex;
            return tex;
        }
    }
}
