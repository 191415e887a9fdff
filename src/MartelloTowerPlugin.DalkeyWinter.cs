/*
 * Builds and drives the Dalkey Islands' winter: a falling-snow particle system cloned from the
 * game's rain, snow drift meshes laid over the islets' terrain, a snowy copy of the ground's
 * terrain layers, and granite materials made from the game's rock paint. SnowMake clones the rain
 * once, and each SnowFollow call keeps the copy over the main camera, steers it with the wind and
 * tints it for the night. BindDkWinter binds the settings that DkSnowLying reads. DkWinterTick
 * runs at most every 2 s, asks DkTempC whether snow lies, and only when that answer flips does it
 * swap the terrain layers, show or hide the hidden drifts from BuildDkSnowPatches and toggle the
 * clover. DkWinterForget destroys this build's snow layers and clears the shared state so the next
 * build starts over.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        // the snow field's material, flake picture and space
        static Material _sfMat;
        /// <summary>
        /// The procedural round-flake texture from FlakeTex, set as the snow material's main
        /// texture.
        /// </summary>
        static Texture2D _sfTex;
        /// <summary>
        /// An empty transform under the shifting world, used as the flakes' custom simulation
        /// space; it is made once and reused by later SnowMake calls.
        /// </summary>
        static Transform _sfSpace;
        /// <summary>
        /// Parent of every drift mesh from the latest BuildDkSnowPatches. It is built inactive,
        /// DkWinterTick shows or hides it, and DkWinterForget drops the reference.
        /// </summary>
        GameObject _dkSnowPatchGo;
        // Dalkey's winter (bound in BindDkWinter)
        BepInEx.Configuration.ConfigEntry<float> _dkSnowChill;
        BepInEx.Configuration.ConfigEntry<string> _dkSnowMode;
        /// <summary>
        /// Time.time at which DkWinterTick may run again; setting it to 0 makes the next tick run
        /// at once.
        /// </summary>
        float _dkWinterNext;
        /// <summary>
        /// What the weather rule last decided in DkWinterTick; DkSnowLying returns it in the
        /// weather mode.
        /// </summary>
        bool _dkSnowByWeather;
        /// <summary>
        /// The temperature method found by reflection, or null; only a static method with the
        /// (Vector3, float, int) signature is kept.
        /// </summary>
        System.Reflection.MethodInfo _dkClimateTemp;
        /// <summary>
        /// Set on the first DkTempC call, so a lookup that fails is never retried.
        /// </summary>
        bool _dkClimateTempLooked;
        /// <summary>
        /// Built on the first BuildDkSnowPatches call and then shared by the drifts of every later
        /// build.
        /// </summary>
        Material _dkSnowPatchMat;
        /// <summary>
        /// Stone materials cached by DkStoneMaterials; once both are set, later calls return them
        /// unchanged. After a failed build both hold the same plain material.
        /// </summary>
        Material _dkStoneFoot;
        Material _dkStoneSide;

    #region === Dalkey's own falling snow ===
        // a copy of the game's own rain, turned into slow white flakes that follow the camera

        private static void SnowFollow()
        {
            // Nothing to move until SnowMake has produced the particle system.
            if (_sfSnow == null) return;
            Camera cam = Camera.main;
            // The emitter is placed RopeSpare above the camera, so the disc of spawn points keeps
            // to wherever the player looks from.
            if (cam != null) _sfSnow.transform.position = cam.transform.position + Vector3.up * RopeSpare;
            // velocityOverLifetime is a module handle, so each setter below writes straight into
            // the live particle system.
            var vel = _sfSnow.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // The flakes drift at 0.12 of the wind on each horizontal axis and sink at 1.25 units
            // per second.
            vel.x = Wind.currentWind.x * 0.12f;
            vel.y = -1.25f;
            vel.z = Wind.currentWind.z * 0.12f;

            // the flakes darken with the night; the flakes are built white, and re-tinting
            // only happens when the night shade changes
            float sh = Sun.sun != null ? Mathf.Lerp(1f, 0.5f, Sun.sun.GetNightLerp()) : 1f;
            // Re-tinting only happens once the shade has moved at least 1/64. A shade of 0.75
            // after a stored 0.74 is skipped, while 0.76 re-tints. The -1 that SnowMake stores is
            // at least 1.5 away from any shade, so the first call always tints.
            if (_sfMat != null && Mathf.Abs(sh - _sfShade) >= (1f / 64f))
            {
                _sfShade = sh;
                Color tint = new Color(sh, sh, sh, 1f);
                // Materials name their tint colour differently, so every known name is tried and
                // only the ones the material has are set.
                foreach (string p in new string[] { "_TintColor", "_Color", "_EmisColor", "_EmissionColor" })
                {
                    if (_sfMat.HasProperty(p)) _sfMat.SetColor(p, tint);
                }
            }
        }

        /// <summary>
        /// Clones the game's rain into a snow emitter under the shifting world. If the rain or the
        /// world is missing, or the clone has no ParticleSystem on its root, it sets _sfFailed and
        /// leaves _sfSnow as it was.
        /// </summary>
        private static void SnowMake(ParticleSystem outerRain, MartelloTowerPlugin me)
        {
            Transform wld = Refs.shiftingWorld;
            if (outerRain == null || wld == null) { _sfFailed = true; return; }

            // Parenting to Refs.shiftingWorld lets the clone move with the world rather than
            // staying fixed in scene space.
            GameObject snow = UnityEngine.Object.Instantiate(outerRain.gameObject,
                                                             outerRain.transform.position, Quaternion.identity, wld);
            snow.name = "Dalkey Islands snow (Martello Tower)";
            // The copy gets a unit scale, so its size comes from the settings below rather than
            // from the rain's scale.
            snow.transform.localScale = Vector3.one;
            // strip everything the new particles mustn't carry: the Rain control itself, the rain
            // sound, and the game's lit-particle helper
            foreach (Rain r in snow.GetComponentsInChildren<Rain>(true)) r.enabled = false;
            foreach (AudioSource au in snow.GetComponentsInChildren<AudioSource>(true)) { au.Stop(); au.enabled = false; }
            // The helper is matched by type name only, so no compile-time reference to its type is
            // needed.
            foreach (Behaviour bh in snow.GetComponentsInChildren<Behaviour>(true))
            { if (bh != null && bh.GetType().Name == "LitParticles") bh.enabled = false; }

            _sfSnow = snow.GetComponent<ParticleSystem>();
            // A clone with no ParticleSystem on its root is destroyed at once, leaving no stray
            // object under the world.
            if (_sfSnow == null) { UnityEngine.Object.Destroy(snow); _sfFailed = true; return; }

            if (_sfSpace == null)
            {
                GameObject sp = new GameObject("Dalkey Islands snow space (Martello Tower)");
                sp.transform.SetParent(wld, false);
                _sfSpace = sp.transform;
            }

            var main = _sfSnow.main;
            // A particle lives for RopeReach seconds. With no start speed and a gravity modifier
            // of 0.02, its fall comes mostly from the -1.25 vertical velocity that SnowFollow
            // sets.
            main.startLifetime = RopeReach;          // long falls: it reaches the water
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.30f);
            main.startSpeed = 0f;
            // Raises the particle cap to 20000; with long lifetimes, a lower cap would cut off
            // emission early.
            main.maxParticles = 20000;
            main.gravityModifier = 0.02f;
            // near-white flakes, between faint and a quarter opacity
            Color cHiSky = new Color(251f / 255f, 253f / 255f, 255f / 255f, 0.1f);

            // Start colour picks per particle between these two near-white colours, which differ
            // only in alpha (0.1 and CabP).
            Color cLowSky = new Color(251f / 255f, 253f / 255f, 255f / 255f, CabP);
            main.startColor = new ParticleSystem.MinMaxGradient(cHiSky, cLowSky);

            // the flakes fall in their own space under the shifting world, so the sheet
            // doesn't spin around the camera as it falls
            main.simulationSpace = ParticleSystemSimulationSpace.Custom;
            // The space transform sits under the shifting world, so live flakes move with the
            // world around them.
            main.customSimulationSpace = _sfSpace;

            var shape = _sfSnow.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // Flakes spawn anywhere inside a flat disc of radius 150, because a radiusThickness of
            // 1 fills the disc rather than only its rim.
            shape.radius = 150f;
            shape.radiusThickness = 1f;
            shape.arc = 360f;
            shape.scale = Vector3.one;
            shape.position = Vector3.zero;
            shape.rotation = new Vector3(90f, 0f, 0f); // the disc lies flat under the falls

            var noise = _sfSnow.noise;
            noise.enabled = true;
            noise.separateAxes = true;
            // Noise gives the flakes a sideways wobble of CreekBank and a smaller vertical one of
            // 0.15, changing slowly at frequency 0.22.
            noise.strengthX = new ParticleSystem.MinMaxCurve(CreekBank);
            noise.strengthY = new ParticleSystem.MinMaxCurve(0.15f);
            noise.strengthZ = new ParticleSystem.MinMaxCurve(CreekBank);
            noise.frequency = 0.22f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.2f);
            noise.damping = true;
            var col = _sfSnow.collision;
            // Collision is switched off, so flakes pass through terrain and objects.
            col.enabled = false;

            var pr = snow.GetComponent<ParticleSystemRenderer>();
            // With no renderer or no material on the clone, the flakes keep the rain's look and
            // _sfMat stays unset, so SnowFollow never tints.
            if (pr != null && pr.sharedMaterial != null)
            {
                // billboards (no vertical streaks): a soft round flake
                pr.renderMode = ParticleSystemRenderMode.Billboard;
                _sfTex = FlakeTex();
                // A new material copies the rain's shared material, so the game's rain keeps its
                // own texture and tint.
                _sfMat = new Material(pr.sharedMaterial) { name = "Dalkey Islands snow" };
                if (_sfMat.HasProperty("_MainTex")) _sfMat.SetTexture("_MainTex", _sfTex);
                pr.sharedMaterial = _sfMat;
                _sfShade = -1f; // the first follow tints it to tonight's shade
            }

            var em = _sfSnow.emission;
            em.enabled = true;
            // The emission rate starts at 0, so the system plays but spawns no flakes until the
            // rate is raised.
            em.rateOverTime = 0f;
            // Clear drops any rain particles copied with the clone before the snow starts playing.
            _sfSnow.Clear(true);
            _sfSnow.Play(true);
            AlveLia.IndoorWeather.AddFall(_sfSnow);
            if (me != null)
                me.Logger.LogInfo("Tamarack: the Dalkey Islands' falling snow made " +
                    "(a copy of the game's rain, as Better Storms' Gentle Snow is; kept out of our rooms).");
            // Listeners hear of the new particle system only after it is fully set up and playing.
            TamarackApi.RaiseSnowMade(_sfSnow);
        }

        /// <summary>
        /// Builds a 32x32 white texture whose alpha falls off from the centre, making a soft round
        /// dot.
        /// </summary>
        private static Texture2D FlakeTex()
        {
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Dalkey Islands snowflake" };
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                // dx and dy run from -1 to 1 across the texture, measured from its centre at 15.5.
                float dx = (x - 15.5f) / 15.5f, dy = (y - 15.5f) / 15.5f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // a soft round flake (edge-fade white)
                float a = Mathf.Clamp01(1f - Mathf.SmoothStep(0.35f, 1f, r));
                px[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            // Apply with makeNoLongerReadable drops the CPU copy of the pixels once they are
            // uploaded.
            t.SetPixels32(px); t.Apply(false, true);
            return t;
        }
        #endregion
        #region === snow: winter drifts for Larix Islet and Maiden Rock ===
        // low snow piles over the islets, built hidden and shown with the winter
        private string BuildDkSnowPatches(Transform root)
        {
            // _dkSnowPatchAt holds one Vector4 per pile: x and y are the root-local x and z, z is
            // the radius and w is the random seed.
            if (_dkSnowPatchAt.Count == 0) return "no winter drifts on the islets (none in dalkey_info.txt)";
            // the islands' own dips and hills: each patch sits on its own ground
            List<Terrain> dkTerrs = new List<Terrain>(root.GetComponentsInChildren<Terrain>());
            // Returns the root-local ground height under a root-local (x, z), taken from the first
            // terrain whose localPosition-plus-size rectangle holds the point, or NaN when no
            // terrain does. The point goes to world space, is sampled there, and is brought back
            // into root space.
            Func<float, float, float> groundY = delegate (float px, float pz)
            {
                foreach (Terrain a in dkTerrs)
                {
                    if (a == null || a.terrainData == null) continue;
                    Vector3 at = a.transform.localPosition, sz = a.terrainData.size;
                    if (px < at.x || px > at.x + sz.x || pz < at.z || pz > at.z + sz.z) continue;
                    Vector3 wp = root.TransformPoint(new Vector3(px, 0f, pz));
                    return root.InverseTransformPoint(new Vector3(wp.x,
                        a.SampleHeight(wp) + a.transform.position.y, wp.z)).y;
                }
                return float.NaN;
            };
            if (_dkSnowPatchMat == null)
            {
                string how;
                // _sh is looked up only once; it is the island shader of the first island that
                // yields one, or else Standard.
                if (_sh == null)
                {
                    // the game's own island shader, or Standard
                    try
                    {
                        if (Refs.islands != null) foreach (Transform i in Refs.islands)
                                if (i != null) { _sh = GameShaderOf(i); if (_sh != null) break; }
                    }
                    catch (Exception) { }
                    if (_sh == null) _sh = Shader.Find("Standard");
                }
                // Standard is preferred here, and _sh is used only when Standard cannot be found.
                _dkSnowPatchMat = TowerWalk.TrailMat(Shader.Find("Standard") ?? _sh, DkDriftTex(), out how);
                _dkSnowPatchMat.name = "martello tower islet snow drifts";
                _dkSnowPatchMat.color = Color.white;
                // On shaders that have a cutoff, 0.5 is the alpha threshold tested against the
                // drift texture's cover alpha.
                if (_dkSnowPatchMat.HasProperty("_Cutoff")) _dkSnowPatchMat.SetFloat("_Cutoff", 0.5f);
                if (_dkSnowPatchMat.HasProperty("_Glossiness")) _dkSnowPatchMat.SetFloat("_Glossiness", 0.08f);
            }
            GameObject snow = new GameObject("winter drifts on the islets (Martello Tower)");
            snow.transform.SetParent(root, false);
            // Built inactive; DkWinterTick turns it on only while snow lies.
            snow.SetActive(false); // hidden until the snow lies
            _dkSnowPatchGo = snow;
            int made = 0, pieces = 0; float areaSum = 0f;
            Dictionary<long, List<Vector4>> tiles = new Dictionary<long, List<Vector4>>();
            foreach (Vector4 p in _dkSnowPatchAt)
            {
                // Groups piles into DkChunk-sized grid cells, one mesh per cell. The x cell goes
                // in the high 32 bits and the z cell in the low 32; the uint cast stops a negative
                // z cell from sign-extending over the x half. For example, cells (-1, 2) give
                // 0xFFFFFFFF00000002.
                long key = ((long)Mathf.FloorToInt(p.x / DkChunk) << 32) ^ (uint)Mathf.FloorToInt(p.y / DkChunk);
                List<Vector4> tile;
                if (!tiles.TryGetValue(key, out tile)) tiles[key] = tile = new List<Vector4>();
                tile.Add(p);
            }
            foreach (KeyValuePair<long, List<Vector4>> tile in tiles)
            {
                // heaped snow with rounded shoulders: a centre and six rings of 24 ground samples;
                // a pile with a sample off the ground is dropped
                List<Vector3> vv = new List<Vector3>(); List<Vector2> uvs = new List<Vector2>();
                List<int> tr = new List<int>();
                foreach (Vector4 mark in tile.Value)
                {
                    // Each pile's random stream comes from its own seed, so its texture corner,
                    // turn and height are the same on every build.
                    System.Random m = new System.Random((int)mark.w);
                    float R = mark.z, jitter = (float)m.NextDouble() * Mathf.PI * 2f;
                    // the drift texture's corner for this piece
                    int which = m.Next(4); Vector2 ofs = new Vector2((which % 2) * 0.5f, (which / 2) * 0.5f);
                    // The peak height lies between CreekFilm and twice CreekFilm.
                    float pileH = CreekFilm + CreekFilm * (float)m.NextDouble(); // how heaped the pile is
                    // ok0 is where this pile's vertices begin, so its triangles can refer to them
                    // and a failed pile can be trimmed back off.
                    int ok0 = vv.Count; bool fit = true;
                    // Vertex order: the centre (ring 0) comes first, then rings 1 to 6 with 24
                    // each, 145 in all. The break only leaves the inner loop, which is why fit is
                    // tested in the outer condition too.
                    for (int ring = 0; ring <= 6 && fit; ring++)
                        for (int seg = 0; seg < (ring == 0 ? 1 : 24); seg++)
                        {
                            float ang = seg * Mathf.PI * 2f / 24f;
                            float rim = ring / 6f;                       // radius fraction: 0 = the pile's middle
                            float rx = Mathf.Cos(ang) * rim, rz = Mathf.Sin(ang) * rim;
                            float sx = mark.x + rx * R, sz = mark.y + rz * R;
                            float gy = groundY(sx, sz);
                            if (float.IsNaN(gy)) { fit = false; break; }
                            // Height follows 1 minus rim squared: full pileH at the centre, 0.75
                            // of it at mid radius, and 0.03 above ground at the rim.
                            vv.Add(new Vector3(sx, gy + 0.03f + pileH * (1f - rim * rim), sz));
                            // The UV disc is turned by the pile's jitter angle, so piles that
                            // share a quadrant don't look alike.
                            float jx = rx * Mathf.Cos(jitter) - rz * Mathf.Sin(jitter),
                                  jz = rx * Mathf.Sin(jitter) + rz * Mathf.Cos(jitter);
                            uvs.Add(ofs + new Vector2(CabP + 0.24f * jx, CabP + 0.24f * jz));
                        }
                    // A pile with any sample off every terrain is dropped whole, and both lists
                    // are trimmed together so vertices and UVs stay paired.
                    if (!fit) { vv.RemoveRange(ok0, vv.Count - ok0); uvs.RemoveRange(ok0, uvs.Count - ok0); continue; }
                    for (int seg = 0; seg < 24; seg++) // centre fan
                    { tr.Add(ok0); tr.Add(ok0 + 1 + (seg + 1) % 24); tr.Add(ok0 + 1 + seg); }
                    for (int ring = 1; ring < 6; ring++)                  // pile surface rings
                    {
                        // r0 is the first vertex of the inner ring and r1 that of the next one
                        // out, so ring 1 joins ring 2 and, last, ring 5 joins the rim. That makes
                        // 240 triangles, 264 per pile with the fan.
                        int r0 = ok0 + 1 + (ring - 1) * 24, r1 = ok0 + 1 + ring * 24;
                        for (int seg = 0; seg < 24; seg++)
                        {
                            int s1 = (seg + 1) % 24;
                            tr.Add(r0 + seg); tr.Add(r0 + s1); tr.Add(r1 + s1);
                            tr.Add(r0 + seg); tr.Add(r1 + s1); tr.Add(r1 + seg);
                        }
                    }
                    // areaSum adds 0.62 of each kept pile's disc area; it only feeds the summary
                    // text.
                    made++; areaSum += Mathf.PI * R * R * 0.62f;
                }
                // A cell whose piles all fell off the ground makes no mesh.
                if (tr.Count == 0) continue;
                Mesh dsm = new Mesh { name = "islet snow drifts " + pieces };
                dsm.SetVertices(vv); dsm.SetUVs(0, uvs); dsm.SetTriangles(tr, 0);
                dsm.RecalculateNormals(); dsm.RecalculateBounds();
                GameObject pobj = new GameObject("snow drifts " + pieces);
                pobj.transform.SetParent(snow.transform, false);
                pobj.AddComponent<MeshFilter>().sharedMesh = dsm;
                MeshRenderer rend = pobj.AddComponent<MeshRenderer>();
                rend.sharedMaterial = _dkSnowPatchMat;
                // The drifts cast no shadows but take shadows from the scene.
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rend.receiveShadows = true;
                pieces++;
            }
            return made + " winter drift(s) on Larix Islet, Maiden Rock and the lighthouse island" +
                   " (about " + areaSum.ToString("F0") + " m2 of snow in " + pieces + " piece(s))" +
                   ", shown while Dalkey's snow lies";
        }

        /// <summary>
        /// Binds the winter settings under one config section, then the snowfall settings under the
        /// same one.
        /// </summary>
        void BindDkWinter()
        {
            const string W = "Dalkey Island winter";
            // The chill is limited to 0 to 20 and defaults to 6.
            _dkSnowChill = Config.Bind(W, "Colder than the Climate mod by (C)", 6f, new BepInEx.Configuration.ConfigDescription(
                "Inside the Dalkey Islands' region the Climate mod's temperatures (its readings and its thermometer) are made this much colder, so the islands have their winter. 0: as the Climate mod has it. Without the Climate mod the islands keep their own year.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 20f)));
            // DkSnowModes index 0 is the weather rule, 1 always snows and 2 never does; index 0 is
            // the default.
            _dkSnowMode = Config.Bind(W, "Snow lies", DkSnowModes[0], new BepInEx.Configuration.ConfigDescription(
                "By the weather: outside the warm season (May to September) snow lies on Tamarack's grass and paths and in drifts on the islets while the islands' day is below freezing, or while snow falls on them in a frost. Snow now: it lies now, to look at. Never: no snow lies.",
                new BepInEx.Configuration.AcceptableValueList<string>(DkSnowModes)));
            BindDkSnowFalls(W);
        }

        // Whether snow lies on the islands now. By the weather it is what DkWinterTick last read
        // (every 2 s), as this is asked every frame (the camp's stoves).
        bool DkSnowLying()
        {
            string mode = _dkSnowMode != null ? _dkSnowMode.Value : DkSnowModes[0];
            // Any mode that is neither index 1 nor index 2 falls back to the weather rule.
            if (mode == DkSnowModes[2]) return false;
            if (mode == DkSnowModes[1]) return true;
            return _dkSnowByWeather;
        }

        // May to September on the islands' calendar: no snow then, whatever the weather.
        bool DkWarmSeason(int day)
        {
            // Calendar days 120 to 272 count as warm: day 272 is warm and day 273 is not.
            int c = DkCalOf(day);
            return c >= 120 && c < 273;
        }

        /// <summary>
        /// The islands' temperature on a game day at an hour. With the Climate mod it is its
        /// reading at the islands' middle, made colder by our setting (noted is then true);
        /// without it the islands' own year: -2 C on a mid-January day and 20 C in mid-July, 3.5
        /// C colder at 3 in the morning and warmer at 3 in the afternoon.
        /// </summary>
        float DkTempC(int day, float hour, out bool noted)
        {
            if (!_dkClimateTempLooked)
            {
                // Looked up once, by name, so the Climate mod stays optional.
                _dkClimateTempLooked = true;
                try
                {
                    var wsT = AccessTools.TypeByName("Climate.API.WeatherService");
                    // The method is looked up by type name and exact parameter types; if it is
                    // missing, or the type is missing, _dkClimateTemp stays null.
                    _dkClimateTemp = wsT != null ? AccessTools.Method(wsT, "GetTemperatureC", new[] { typeof(Vector3), typeof(float), typeof(int) }) : null;
                    if (_dkClimateTemp != null && !_dkClimateTemp.IsStatic) _dkClimateTemp = null;
                }
                catch (Exception) { _dkClimateTemp = null; }
            }
            if (_dkClimateTemp != null)
            {
                try
                {
                    // The Climate mod takes a place as longitude, 0, latitude (as DkChillAt reads it).
                    Vector3 mid = DkRegionTrueMid();
                    // Maps the region's middle into the reading's coordinates: for example, a
                    // middle at (9000, 0, 18000) becomes (1, 0, 38).
                    Vector3 globe = new Vector3(mid.x / 9000f, 0f, mid.z / 9000f + 36f);
                    float c = Convert.ToSingle(_dkClimateTemp.Invoke(null, new object[] { globe, hour, day }));
                    noted = true;
                    // With our patch in, its reading is made colder already.
                    return _dkChillFitted ? c : c - DkChillAt(globe);
                }
                catch (Exception) { }
            }
            noted = false;
            float cal = DkCalOf(day);
            // Day 196 of the calendar is mid-July; 15 o'clock the warmest hour.
            float season = Mathf.Cos((cal - 196f) / 365f * Mathf.PI * 2f);
            float daily = Mathf.Cos((hour - 15f) / 24f * Mathf.PI * 2f);
            // At calendar day 196 and hour 15 this gives 9 + 11 + 3.5 = 23.5. Half a year away at
            // hour 3 it gives 9 - 11 - 3.5 = -5.5. Averaging hours 3 and 15 cancels the daily
            // term, leaving 9 + 11 * season.
            return 9f + 11f * season + 3.5f * daily;
        }

        // Snow comes and goes on the islands: Tamarack's grass and paths turn white, the islets'
        // drifts show and the clover goes under.
        void DkWinterTick()
        {
            // Returns without work until the island is built and 2 s have passed since the last
            // run.
            if (_dk == null || Time.time < _dkWinterNext) return;
            _dkWinterNext = Time.time + 2f;
            int day = Mathf.Max(0, GameState.day);
            float hour = 12f;
            // Falls back to noon when there is no sun or its time can't be read.
            try { if (Sun.sun != null) hour = Mathf.Clamp(Sun.sun.localTime, 0f, 24f); } catch (Exception) { }
            bool noted;
            // The day's mean: halfway between its coldest and its warmest hour.
            float mean = (DkTempC(day, 3f, out noted) + DkTempC(day, 15f, out noted)) * 0.5f;
            // It counts as snowing only if the snow-rain level is above 0.001 and was last set
            // under 10 s ago.
            bool falling = SnowRainNow > 0.001f && Time.time - SnowRainAt < 10f;
            float now = DkTempC(day, hour, out noted);
            // Outside the warm season snow lies on a day whose mean is at or below 0 C. On a
            // milder day it lies only while it snows and the current hour is at or below 0 C.
            _dkSnowByWeather = !DkWarmSeason(day) && (mean <= 0f || (falling && now <= 0f));
            bool snow = DkSnowLying();
            // Nothing is touched unless the answer changed, so layers and objects are swapped only
            // on a change.
            if (snow == _dkSnowShown) return;
            string said = "";
            if (_dkGroundTd != null && _dkLayersBare != null)
            {
                // Snow layers are made once per build, on the first change to snow, and kept for
                // later changes.
                if (snow && _dkLayersSnow == null)
                {
                    // The grass and the paths take the snow; the sand by the sea and the bare rock
                    // stay (the snow steps count layers 0 and 3 as snow).
                    _dkLayersSnow = (TerrainLayer[])_dkLayersBare.Clone();
                    foreach (int k in new[] { 0, 3 })
                    {
                        if (k >= _dkLayersSnow.Length || _dkLayersSnow[k] == null) continue;
                        string ls;
                        _dkLayersSnow[k] = DkTintGrassAll(_dkLayersBare[k], "snow", px =>
                        {
                            // The layer's own light and shade, round its mean, shown in the snow.
                            float sum = 0f;
                            // Rec. 601 luminance weights give each pixel's brightness, and their
                            // average is the layer's mean.
                            for (int i = 0; i < px.Length; i++) sum += 0.299f * px[i].r + 0.587f * px[i].g + 0.114f * px[i].b;
                            float mb = sum / Mathf.Max(1, px.Length);
                            for (int i = 0; i < px.Length; i++)
                            {
                                float b = 0.299f * px[i].r + 0.587f * px[i].g + 0.114f * px[i].b;
                                // A pixel at the mean lands at 0.55 between the dark and light
                                // snow colours. One that is 54 brighter reaches full light, and
                                // one that is 66 darker reaches full dark.
                                px[i] = Gam(Color.Lerp(DkSnowDark, DkSnowLight, Mathf.Clamp01(0.55f + (b - mb) / 120f)), 255);
                            }
                        }, out ls);
                        said += (said.Length > 0 ? ", " : "") + ls;
                    }
                }
                // Swapping the whole array switches every layer's look at once.
                _dkGroundTd.terrainLayers = snow ? _dkLayersSnow : _dkLayersBare;
            }
            if (_dkSnowPatchGo != null) _dkSnowPatchGo.SetActive(snow);
            // The clover is hidden while snow lies and shown again when it goes.
            if (_dkCloverGo != null) _dkCloverGo.SetActive(!snow);
            _dkSnowShown = snow;
            string mode = _dkSnowMode != null ? _dkSnowMode.Value : DkSnowModes[0];
            // The weather mode logs the day's mean, the current temperature and their source; the
            // other modes log the chosen setting.
            Logger.LogInfo("Tamarack: Dalkey's winter - " + (snow ? "snow lies on the islands" : "the snow gone from the islands")
                + (mode == DkSnowModes[0] ? " (the day " + mean.ToString("F1") + " C, now " + now.ToString("F1") + " C" + (noted ? " by the Climate mod" : " in the islands' own year") + ")" : " (F1 'Snow lies': " + mode + ")")
                + (said.Length > 0 ? "; the ground's " + said : "") + ".");
        }

        // The island is gone: its winter starts over with the next build.
        void DkWinterForget()
        {
            // The snow layers are this build's own; a layer that could not be made is the bare one.
            if (_dkLayersSnow != null && _dkLayersBare != null)
                for (int i = 0; i < _dkLayersSnow.Length && i < _dkLayersBare.Length; i++)
                    if (_dkLayersSnow[i] != null && _dkLayersSnow[i] != _dkLayersBare[i])
                    {
                        // Only layers that differ from the bare one were made for snow, so only
                        // they and their textures are destroyed; the game's bare layers are left
                        // alone.
                        Destroy(_dkLayersSnow[i].diffuseTexture);
                        Destroy(_dkLayersSnow[i]);
                    }
            _dkLayersSnow = null;
            _dkLayersBare = null;
            _dkGroundTd = null;
            _dkGroundTerrain = null;
            _dkSnowPatchGo = null;
            _dkCloverGo = null;
            // Resetting these makes the first tick of the next build apply the current state from
            // scratch.
            _dkSnowShown = false;
            _dkWinterNext = 0f;
        }

        // the drift texture: one low blobby heap per quadrant (smoothed noise masked to a disc
        // with a fading edge), snow over greyed granite, its alpha the snow cover
        private static Texture2D DkDriftTex()
        {
            // A fixed seed for the per-pixel grain, so the texture comes out the same on every
            // build.
            var rg = new System.Random(7311);
            // Value noise over a (cells+1)-square grid of random values, smoothstep-blended across
            // a 256x256 tile. The grid does not wrap, so unlike DkTileNoise this noise does not
            // tile.
            Func<int, int, float[]> tile = delegate (int cells, int seed) // smoothed 0..1 noise
            {
                System.Random r = new System.Random(seed);
                float[] a = new float[(cells + 1) * (cells + 1)];
                for (int i = 0; i < a.Length; i++) a[i] = (float)r.NextDouble();
                float[] o = new float[256 * 256];
                for (int py = 0; py < 256; py++)
                    for (int px = 0; px < 256; px++)
                    {
                        float fx = px * cells / 256f, fy = py * cells / 256f;
                        int ix = (int)fx, iy = (int)fy;
                        float tx = fx - ix, ty = fy - iy;
                        tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty);
                        o[py * 256 + px] = Mathf.Lerp(
                            Mathf.Lerp(a[iy * (cells + 1) + ix], a[iy * (cells + 1) + ix + 1], tx),
                            Mathf.Lerp(a[(iy + 1) * (cells + 1) + ix], a[(iy + 1) * (cells + 1) + ix + 1], tx), ty);
                    }
                return o;
            };
            Color32[] px2 = new Color32[512 * 512];
            Color snowS = new Color(LhGlowDeg, 0.63f, 0.68f), snowBright = new Color(0.74f, 0.76f, 0.79f),
                    bareCol = new Color(0.50f, 0.51f, 0.52f);
            for (int q = 0; q < 4; q++) // one quadrant per drift
            {
                // Each quadrant draws its noises from its own seeds (100+q, 200+q and so on), so
                // the four drifts differ.
                float[] hh = tile(5, 100 + q), bm = tile(14, 200 + q),
                        sm = tile(SurfPool, 300 + q), pr = tile(DkChunk, 400 + q);
                // q 0 to 3 fills the four 256-pixel quadrants left to right, then bottom to top,
                // matching the UV corners in BuildDkSnowPatches.
                int x0 = (q % 2) * 256, y0 = (q / 2) * 256;
                for (int py = 0; py < 256; py++)
                    for (int px = 0; px < 256; px++)
                    {
                        int i = py * 256 + px;
                        float x = (px + 0.5f) / 256f * 2f - 1f, z = (py + 0.5f) / 256f * 2f - 1f;
                        // x and z run from -1 to 1 across the quadrant; dividing by 0.96 makes rr
                        // reach 1 just inside the quadrant's edge.
                        float rr = Mathf.Sqrt(x * x + z * z) / 0.96f;
                        // The last factor fades cover to 0 over the outer 0.12 of the radius: rr
                        // 0.94 gives 0.5. From rr 1 on, only CabP is left, clamped to 0..1.
                        float cover = Mathf.Clamp01(((1f - rr) * 1.7f + (hh[i] - 0.5f) * 1f + (bm[i] - 0.5f) * LhStrength +
                                                    (sm[i] - 0.5f) * 0.2f) * Mathf.Clamp01((1f - rr) / 0.12f) + CabP);
                        float patch = Mathf.Clamp01(0.15f + LhStrength * hh[i] + CabP * bm[i] +
                                                    0.15f * pr[i] + ((float)rg.NextDouble() - 0.5f) * CreekFilm);
                        Color c = Color.Lerp(snowS, snowBright, patch);             // snow, greyed where it thins out
                        // Where cover drops below 0.85 the colour moves toward bare grey, fully
                        // (times LhStrength) by cover 0.5: cover 0.675 gives half of that.
                        c = Color.Lerp(c, bareCol, Mathf.Clamp01((0.85f - cover) / 0.35f) * LhStrength);
                        // Alpha is the cover, so thin snow edges are the most transparent.
                        px2[(y0 + py) * 512 + (x0 + px)] = Gam(c, (byte)Mathf.RoundToInt(cover * 255f));
                    }
            }
            Texture2D t = new Texture2D(512, 512, TextureFormat.RGBA32, true) { name = "dalkey islet drifts" };
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
            t.SetPixels32(px2);
            // Apply builds the mipmaps and then drops the CPU copy.
            t.Apply(true, true);
            return t;
        }
        #endregion
        #region === stone: grey granite with a mossy foot, made from the game's own paint ===
        // ~0..1 noise tileable across the grid seam
        private static float[] DkTileNoise(int n, int cells, System.Random r)
        {
            // Unlike the drift noise, the grid is cells by cells and the upper neighbour wraps to
            // index 0, so the result tiles across the texture's seam.
            float[] a = new float[cells * cells];
            for (int i = 0; i < a.Length; i++) a[i] = (float)r.NextDouble();
            float[] o = new float[n * n];
            for (int py = 0; py < n; py++)
                for (int px = 0; px < n; px++)
                {
                    // For n 512 and cells 5, px 511 gives fx 4.99, ix 4 and i1 0, so the last cell
                    // blends back into the first.
                    float fx = (float)(px * cells) / n, fy = (float)(py * cells) / n;
                    int ix = (int)fx, iy = (int)fy;
                    float tx = fx - ix, ty = fy - iy;
                    tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty);
                    ix %= cells; iy %= cells;
                    int i1 = (ix + 1) % cells, iy1 = (iy + 1) % cells;
                    o[py * n + px] = Mathf.Lerp(
                        Mathf.Lerp(a[iy * cells + ix], a[iy * cells + i1], tx),
                        Mathf.Lerp(a[iy1 * cells + ix], a[iy1 * cells + i1], tx), ty);
                }
            // Every call draws from the caller's Random, so the order of calls decides each noise
            // field.
            return o;
        }

        // the game's own rock paint, muted to a grey granite with grainy patches, and a second
        // version with dark moss round its feet
        private void DkStoneMaterials(TerrainLayer rockPaint, out Material stone, out Material foot, out string said)
        {
            // Both materials exist only after an earlier call, so later calls reuse them whatever
            // rock paint they are given.
            if (_dkStoneFoot != null && _dkStoneSide != null)
            {
                stone = _dkStoneSide; foot = _dkStoneFoot;
                said = "grey granite, moss round their feet";
                return;
            }

            Func<string, Texture2D, Material> shaded = delegate (string nm, Texture2D tex)
            {
                // Standard is preferred, with _sh used only when Standard cannot be found.
                Material sm = new Material(Shader.Find("Standard") ?? _sh) { name = "martello tower dalkey stone " + nm };
                sm.mainTexture = tex;
                sm.color = new Color(CreekBank, CreekBank, 0.79f);
                if (sm.HasProperty("_Glossiness")) sm.SetFloat("_Glossiness", 0.06f);
                if (sm.HasProperty("_Metallic")) sm.SetFloat("_Metallic", 0f);
                return sm;
            };

            Texture2D paint = rockPaint != null ? rockPaint.diffuseTexture : null;
            try
            {
                // A missing texture jumps to the catch below, which builds the plain material.
                if (paint == null) throw new Exception("no rock paint");
                // Blitting into a 512 sRGB render texture and reading that back gives the pixels
                // even when the source texture is not readable, and scales any size to 512.
                RenderTexture r = RenderTexture.GetTemporary(512, 512, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                RenderTexture old = RenderTexture.active;
                Color32[] pix;
                try
                {
                    Graphics.Blit(paint, r);
                    RenderTexture.active = r;
                    Texture2D cp = new Texture2D(512, 512, TextureFormat.RGB24, false);
                    cp.ReadPixels(new Rect(0, 0, 512, 512), 0, 0, false);
                    pix = cp.GetPixels32();     // the gamma values, which is what the layer's own texture holds
                    UnityEngine.Object.Destroy(cp);
                }
                finally { RenderTexture.active = old; RenderTexture.ReleaseTemporary(r); }

                System.Random rg = new System.Random(5150);
                // The seven noises draw in this order from one Random seeded 5150, so reordering
                // them changes every pattern.
                float[] b1 = DkTileNoise(512, 5, rg), b2 = DkTileNoise(512, 14, rg), b3 = DkTileNoise(512, 22, rg),
                        fo = DkTileNoise(512, 40, rg), pr = DkTileNoise(512, 9, rg),
                        hi = DkTileNoise(512, 90, rg), sh = DkTileNoise(512, DkChunk, rg);

                Color32[] sideT = new Color32[512 * 512], footT = new Color32[512 * 512];
                Color ink = new Color(0.30f, 0.37f, 0.19f), mossDeep = new Color(0.40f, 0.46f, 0.24f),
                      granAlt = new Color(0.56f, 0.44f, 0.28f), grain = new Color(0.62f, 0.64f, 0.58f);
                float sum = 0f;
                for (int i = 0; i < 512 * 512; i++)
                    sum += (pix[i].r + pix[i].g + pix[i].b) / 765f;
                // the paint's mean brightness, scaled to a mid grey below
                float lum = sum / (512 * 512);
                // The CreekFilm floor keeps the scale below finite for very dark paint.
                float maxAlbedo = Mathf.Max(CreekFilm, lum);
                for (int i = 0; i < 512 * 512; i++)
                {
                    Color c = pix[i];
                    float mean = (c.r + c.g + c.b) / 3f;
                    // Keeps 35% of each pixel's colour and takes the rest from its own grey.
                    c = Color.Lerp(new Color(mean, mean, mean), c, 0.35f);       // quarry colours down a little
                    // Scales the paint so its mean brightness lands at 0.5: a mean of 0.25 gives k
                    // 2, if 0.25 is above CreekFilm.
                    float k = 0.5f / maxAlbedo;
                    c = new Color(c.r * k * 0.98f, c.g * k, c.b * k * 1.03f);                 // lit 50% grey, a touch cool

                    // Grainy patches start where the mixed noise passes 0.74 and reach full
                    // strength CreekFilm above that.
                    float patch = Mathf.Clamp01((sh[i] * 0.6f + fo[i] * 0.4f - 0.74f) / CreekFilm);
                    Color col = Color.Lerp(c, grain * (0.9f + 0.2f * hi[i]), patch * LhStrength); // grainy patches
                    // The warm lip shows only where the mixed noise passes 0.8, at full strength
                    // by 0.84, and only where pr is above 0.55 (full at 0.65). It blends in at
                    // most 55%.
                    float lipNoise = Mathf.Clamp01((fo[i] * 0.5f + sh[i] * 0.5f - 0.8f) / 0.04f);
                    float rockBelow = Mathf.Clamp01((pr[i] - 0.55f) / 0.1f);
                    col = Color.Lerp(col, granAlt * (0.85f + CabP * hi[i]), lipNoise * rockBelow * 0.55f);

                    // dark moss at the foot
                    float blackF = Mathf.Clamp01((b1[i] * 0.5f + b2[i] * 0.5f - 0.36f) / 0.16f);
                    Color blk = Color.Lerp(ink, mossDeep, hi[i]) * (0.85f + 0.3f * hi[i]);
                    sideT[i] = col;
                    // The foot texture is the side texture with up to 85% moss laid over it, so
                    // the two share every feature but the moss.
                    footT[i] = Color.Lerp(col, blk, blackF * 0.85f);
                }
                Func<Color32[], string, Texture2D> mk = delegate (Color32[] pxs, string nm)
                {
                    Texture2D t = new Texture2D(512, 512, TextureFormat.RGB24, true) { name = "dalkey stone " + nm };
                    t.wrapMode = TextureWrapMode.Repeat; t.anisoLevel = 4;
                    t.SetPixels32(pxs);
                    // The textures stay readable and get mipmaps; they repeat so they tile over
                    // large stone faces.
                    t.Apply(true);
                    return t;
                };
                _dkStoneSide = shaded("granite", mk(sideT, "granite"));
                _dkStoneFoot = shaded("foot", mk(footT, "foot (moss)"));
                said = "grey granite with small lichen spots, moss round their feet (made from the game's '" +
                       rockPaint.name + "')";
            }
            catch (Exception e)
            {
                // On any failure both outs share one plain material, carrying the paint, or no
                // texture when there is none.
                _dkStoneFoot = shaded("plain", paint);
                _dkStoneSide = _dkStoneFoot;
                said = "plain rock paint (" + e.Message + ")";
            }
            stone = _dkStoneSide;
            foot = _dkStoneFoot;
        }

        // the abbey island's own terrain, where the game's own terrain layers sit
        private static Terrain DkAbbeyTerrain()
        {
            try
            {
                // The abbey island is the entry at index PortGameCount in Refs.islands; an
                // out-of-range index, a missing island or an exception all give null.
                if (Refs.islands != null && Refs.islands.Length > PortGameCount &&
                    Refs.islands[PortGameCount] != null)
                {
                    Terrain t = Refs.islands[PortGameCount].GetComponentInChildren<Terrain>(true);
                    if (t != null && t.terrainData != null) return t;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Returns the first layer with this name and a diffuse texture, looking in the abbey's
        /// terrain first and then in every loaded TerrainLayer; errors give null.
        /// </summary>
        private static TerrainLayer DkLayer(Terrain abbey, string name)
        {
            try
            {
                if (abbey != null)
                    foreach (TerrainLayer l in abbey.terrainData.terrainLayers)
                        if (l != null && l.name == name && l.diffuseTexture != null) return l;
                // fallback: any scene TerrainLayer of that name (covers a missing abbey island)
                foreach (TerrainLayer l in Resources.FindObjectsOfTypeAll<TerrainLayer>())
                    if (l != null && l.name == name && l.diffuseTexture != null) return l;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Forwards to the full overload, passing float.NaN, 0, 0 and null for its four trailing
        /// parameters.
        /// </summary>
        private string BuildDalkeyTerrain(Transform root, string dir, float[] h, bool[] ok, int nx, int nz, float G,
                                          float X0, float Z0, float sX0, float sZ0, float S, float tX, float tZ)
        {
            return BuildDalkeyTerrain(root, dir, h, ok, nx, nz, G, X0, Z0, sX0, sZ0, S, tX, tZ, float.NaN, 0f, 0f, null);
        }

        /// <summary>
        /// Forwards to the full overload, passing S for both of its last two parameters.
        /// </summary>
        private static void DkFillHeights(TerrainData td, float[] h, bool[] ok, int nx, int nz, float G,
                                          float X0, float Z0, float sX0, float sZ0, float S)
        {
            DkFillHeights(td, h, ok, nx, nz, G, X0, Z0, sX0, sZ0, S, S);
        }
        #endregion
    }
}
