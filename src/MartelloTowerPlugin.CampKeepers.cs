/*
 * Furnishes the storm-dressed survey camp: a tent stove with a copied crackle and chimney smoke,
 * keepers who are dressed, hatted and painted from a material worn in a loaded scene, and the free
 * inn with its table, benches, two talking keepers, rest board and carved sign. Materials made
 * here go into _campOwn; each material a keeper's parts wore before painting is taken out of it
 * and destroyed. CampInn calls CampKeeper, which calls CampKeeperPaint, and every sign builder
 * ends in CampText. The builders return short descriptions that the caller joins into its report.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared click-box mesh, built by the first keeper given lines and reused by every later
        /// one; it is built while CampMb.Own is null, so it never enters _campOwn.
        /// </summary>
        Mesh _campAskMesh;

        // ---------- the survey camp dressed for a storm ----------

        private string CampStoveFire(Transform stove, GameObject tpl, Matrix4x4 inv, Bounds body, Vector3 top, bool always, bool working)
        {
            // Collects short descriptions of what was made; they are joined into the returned
            // summary.
            var parts = new List<string>();
            // an always-lit stove keeps burning through the night and while snow lies
            if (always) CampStoveBurn.keeperRule = () => FarNight() > 0.05f || DkSnowLying();
            // The returned burn object is what the crackle, smoke and working-stove steps below
            // fill in.
            var burn = CampStoveBurnLook(stove, tpl, inv, body, always, parts);
            // the crackle: the stove's own fire sound copied, looping, started silent and off
            var trig = tpl.GetComponentInChildren<StoveFuelTrigger>(true);
            var src = trig != null ? trig.GetComponent<AudioSource>() : null;
            // With no trigger, no AudioSource or no clip, no crackle is made and burn.crackle is
            // left as CampStoveBurnLook set it.
            if (src != null && src.clip != null)
            {
                var cg = new GameObject("fire crackle");
                cg.transform.SetParent(stove, false);
                cg.transform.localPosition = body.center;
                var crackle = cg.AddComponent<AudioSource>();
                crackle.clip = src.clip; crackle.outputAudioMixerGroup = src.outputAudioMixerGroup;
                crackle.loop = true; crackle.playOnAwake = false; crackle.spatialBlend = src.spatialBlend;
                // inherit the copied source's full rolloff too (a Custom curve copied as well)
                crackle.rolloffMode = src.rolloffMode; crackle.minDistance = src.minDistance; crackle.maxDistance = src.maxDistance;
                crackle.dopplerLevel = src.dopplerLevel; crackle.spread = src.spread; crackle.priority = src.priority;
                // A failed curve copy is swallowed so the rest of the stove is still built.
                if (src.rolloffMode == AudioRolloffMode.Custom) { try { crackle.SetCustomCurve(AudioSourceCurveType.CustomRolloff, src.GetCustomCurve(AudioSourceCurveType.CustomRolloff)); } catch (Exception) { } }
                // The copy starts silent and disabled; crackleFull records its full level, 0.65
                // for an always-lit stove and 0.8 for one that follows its wood.
                crackle.volume = 0f; crackle.enabled = false;
                burn.crackle = crackle; burn.crackleFull = always ? 0.65f : 0.8f;
                parts.Add("crackle '" + src.clip.name + "'");
            }
            // smoke: a "smoke" particle system from the template first, else from the stock stove
            ParticleSystem smokeSrc = null;
            // The first match by name, ignoring case, wins: a system named "SmokePuff" would be
            // taken.
            foreach (var pp in tpl.GetComponentsInChildren<ParticleSystem>(true))
                if (pp != null && pp.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0) { smokeSrc = pp; break; }
            if (smokeSrc == null)
            {
                // Fallback: the same name search over the stock stove's particle systems.
                var ss = TowerFireplace.StockStove();
                if (ss != null) foreach (var pp in ss.GetComponentsInChildren<ParticleSystem>(true))
                    if (pp != null && pp.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0) { smokeSrc = pp; break; }
            }
            if (smokeSrc != null)
            {
                // The holder is inactive, so the copy made under it is inactive too and does not
                // play or run its scripts before it is stripped.
                var holder = new GameObject("smoke copy hold");
                holder.SetActive(false);
                GameObject ch;
                try
                {
                    ch = UnityEngine.Object.Instantiate(smokeSrc.gameObject, holder.transform, false);
                    // Every component except Transform, ParticleSystem and ParticleSystemRenderer
                    // is removed at once, since the copy is activated later in this same call.
                    foreach (var c in ch.GetComponentsInChildren<Component>(true))
                        if (c != null && !(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer)) UnityEngine.Object.DestroyImmediate(c);
                    ch.name = "chimney smoke";
                    // Reparented before the finally destroys the holder, so the copy survives the
                    // holder's destruction.
                    ch.transform.SetParent(stove, false);
                }
                finally { UnityEngine.Object.DestroyImmediate(holder); }
                // top is in the stove's local space; the world rotation is reset so the smoke
                // rises straight up however the stove is turned.
                ch.transform.localPosition = top;
                ch.transform.rotation = Quaternion.identity;
                ch.transform.localScale = Vector3.one;
                ch.SetActive(true);
                var ps = ch.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    // one single smoke system: every child particle system copied along with it goes
                    foreach (var c in ch.GetComponentsInChildren<ParticleSystem>(true))
                        if (c != ps) UnityEngine.Object.Destroy(c.gameObject);
                    var main = ps.main;
                    // Local simulation space keeps live puffs moving with the stove rather than
                    // left behind in the world.
                    main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.Local; main.scalingMode = ParticleSystemScalingMode.Local;
                    // Each puff rises about 1.75 (5 s at 0.35) to 4.8 (8 s at 0.6) units; at 3.5
                    // puffs a second and 8 s at most, about 28 live at once, well under 200.
                    main.startLifetime = new ParticleSystem.MinMaxCurve(5.0f, 8.0f); main.startSpeed = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
                    main.gravityModifier = 0.0f; main.maxParticles = 200;
                    main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.30f, 0.30f, 0.31f), new Color(0.55f, 0.55f, 0.57f));
                    // a narrow upward cone
                    var shape = ps.shape;
                    shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone;
                    // Rotating the cone -90 degrees about X turns its axis from +Z to +Y, so it
                    // points up.
                    shape.angle = 8f; shape.radius = 0.06f; shape.rotation = new Vector3(-90f, 0f, 0f);
                    // the puffs swell to four times their size over their life
                    var sol = ps.sizeOverLifetime;
                    sol.enabled = true; sol.size = new ParticleSystem.MinMaxCurve(1.0f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 4f)));
                    var col = ps.colorOverLifetime;
                    col.enabled = true;
                    {
                        var grad = new Gradient();
                        grad.SetKeys(
                            new[] { new GradientColorKey(new Color(0.86f, 0.86f, 0.87f), 0f), new GradientColorKey(Color.white, 1f) },
                            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.7f, 0.08f), new GradientAlphaKey(TobDayHi, 0.6f), new GradientAlphaKey(0f, 1f) });
                        col.color = new ParticleSystem.MinMaxGradient(grad);
                        var em = ps.emission;
                        // An always-lit stove smokes at once; any other starts at zero, with
                        // smokeMaxEm recording 3.5 as the full rate.
                        em.enabled = true; em.rateOverTime = always ? 3.5f : 0f;
                        main.playOnAwake = true;
                        var smokeR = ps.GetComponent<ParticleSystemRenderer>();
                        TowerFireplace.ChimneySmokeMat(smokeR);
                        // The smoke material, once set up by ChimneySmokeMat, is tracked in
                        // _campOwn when the renderer has one.
                        if (smokeR != null && smokeR.sharedMaterial != null) _campOwn.Add(smokeR.sharedMaterial);
                        // Clears any particles left from the copy and restarts the system together
                        // with its children.
                        ps.Clear(true); ps.Play(true);
                        parts.Add("chimney smoke");
                        burn.smoke = ps; burn.smokeMaxEm = 3.5f;
                    }
                }
            }
            // the tent stove made usable
            if (working)
            {
                // A failure here is caught, reported in the summary and logged, so the stove keeps
                // its look and the rest of the camp is still built.
                try { parts.Add(CampTentStoveWork(stove, tpl, inv, body, burn)); }
                catch (Exception e) { parts.Add("WARNING: the stove cannot be used - " + e.Message); Logger.LogWarning("Tamarack: the Tamarack tent's stove - " + e.Message + "\n" + e.StackTrace); }
            }
            // With both a crackle and smoke an always-lit stove gives, e.g., "lit day and night
            // (crackle 'name', chimney smoke)", plus whatever CampStoveBurnLook added.
            return (always ? "lit day and night (" : "its fire following the wood in it (") + string.Join(", ", parts.ToArray()) + ")";
        }

        // one of the camp's keepers: made by Shared\GameKeepers.Make, painted, and given a click box that talks when lines are given
        private GameObject CampKeeper(Transform parent, string name, Vector3 at, float yaw, AlveLia.GameKeepers.Face face, string[] lines, List<string> said)
        {
            string made;
            // made describes the result and is added to said whether or not a keeper was made.
            var k = AlveLia.GameKeepers.Make(parent, name, at, yaw, face, _campOwn, out made);
            said.Add(made);
            // On failure the caller gets null and only the warning and the said entry remain.
            if (k == null)
            {
                Logger.LogWarning("Tamarack: the Tamarack " + name + " - " + made);
                return null;
            }
            CampKeeperPaint(k, face, name);
            // Added to every keeper made, talking or silent.
            k.AddComponent<NPCPlayerCol>();
            // Null or empty lines give a silent keeper with no click box.
            if (lines != null && lines.Length != 0)
            {
                var ask = new GameObject("ask the " + name);
                ask.transform.SetParent(k.transform, false);
                // A box 1.9 tall centred 0.95 up spans the keeper from his feet at 0 to 1.9.
                ask.transform.localPosition = V(0f, 0.95f, 0f);
                ask.layer = WorldButtonLayer();
                ask.AddComponent<BoxCollider>().size = V(0.9f, 1.9f, 0.9f);
                // Built once on the first talking keeper, then shared by all later ones.
                if (_campAskMesh == null)
                {
                    // the shared click box outlives any one founding: built unowned
                    var box = new CampMb(1f);
                    box.Box(V(-0.45f, -0.95f, -0.45f), V(0.45f, 0.95f, 0.45f));
                    // CampMb.Own is cleared only for this mesh, then set back to _campOwn.
                    CampMb.Own = null;
                    _campAskMesh = box.Mesh("keeper's click box");
                    CampMb.Own = _campOwn;
                }
                ask.AddComponent<MeshFilter>().sharedMesh = _campAskMesh;
                // The renderer is off, so the box is clickable but never seen.
                ask.AddComponent<MeshRenderer>().enabled = false;
                var talk = ask.AddComponent<CampTalk>();
                // talk is checked for null before its lines and description are set.
                if (talk != null)
                {
                    talk.lines = lines;
                    talk.description = name;
                }
            }
            return k;
        }

        // whether a material carries any texture at all
        private static bool KpHasPictures(Material m)
        {
            // Any exception while reading the slots counts as no texture.
            if (m == null) return false;
            try
            {
                foreach (var slot in m.GetTexturePropertyNames())
                    if (m.GetTexture(slot) != null) return true;
            }
            catch (Exception) { }
            return false;
        }

        // a CustomCharacter material with pictures worn by a figure in a loaded scene: the one named `want` if worn, else the first found
        private static Material KpWornPaint(string want, out string from)
        {
            Material first = null;
            from = "";
            foreach (var r in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
            {
                // Renderers not in a loaded scene, such as those on prefabs and assets, are
                // skipped.
                if (r == null || !r.gameObject.scene.IsValid()) continue;
                var m = r.sharedMaterial;
                if (m == null || m.shader == null || m.shader.name.IndexOf("CustomCharacter", StringComparison.Ordinal) < 0) continue;
                // " (Instance)" is stripped, so "Body (Instance)" compares as "Body".
                var bare = m.name.EndsWith(" (Instance)", StringComparison.Ordinal) ? m.name.Substring(0, m.name.Length - " (Instance)".Length) : m.name;
                // Names still holding '(' are skipped, which keeps out copies named like those
                // CampKeeperPaint makes, e.g. "Body (cook, worn paint)".
                if (bare.IndexOf('(') >= 0 || !KpHasPictures(m)) continue;
                // An exact match returns at once; otherwise the first usable material found is
                // kept as the fallback.
                if (bare == want)
                {
                    from = "'" + m.name + "' as worn by " + r.transform.root.name;
                    return m;
                }
                if (first == null)
                {
                    first = m;
                    from = "'" + m.name + "' as worn by " + r.transform.root.name + " (no '" + want + "' worn in a loaded scene)";
                }
            }
            // Null, with from left empty, when no usable material is worn in any loaded scene.
            return first;
        }

        // dress and paint a keeper: the game's unworn figure parts cleared, his uniform and tricorn put on, then every part painted from a worn material
        internal void CampKeeperPaint(GameObject k, AlveLia.GameKeepers.Face face, string name)
        {
            // Does nothing without a keeper or a face.
            if (k == null || face == null) return;
            // only his face's parts and the uniform's stay, each once
            try
            {
                var want = new HashSet<string>(face.parts);
                foreach (var part in AlveLia.GameKeepers.Uniform) want.Add(part);
                var kept = new HashSet<string>();
                int cleared = 0;
                foreach (var m in k.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (m == null) continue;
                    var pn = m.gameObject.name;
                    // Only game figure parts (names starting "Chr_") are judged; names containing
                    // "(Tamarack" are never cleared.
                    if (pn.StartsWith("Chr_", StringComparison.Ordinal) && pn.IndexOf("(Tamarack", StringComparison.Ordinal) < 0)
                    {
                        // A part is destroyed when its name is not wanted or is a repeat: of two
                        // "Chr_Hair" parts both wanted, the second goes. DestroyImmediate keeps
                        // them out of the renderer lists read below.
                        if (!want.Contains(pn) || !kept.Add(pn)) { UnityEngine.Object.DestroyImmediate(m.gameObject); cleared++; }
                    }
                }
                if (cleared > 0) Logger.LogInfo("Tamarack: the Tamarack " + name + " - " + cleared + " unworn parts of the game's figure cleared before dressing him.");
            }
            catch (Exception e) { Logger.LogWarning("Tamarack: clearing the Tamarack " + name + "'s unworn parts - " + e.Message); }
            // uniform is passed by ref, so CampDress may replace it; the name of whatever he ends
            // up wearing is what the logs report.
            var uniform = CampUniformFor(name);
            string uniformTaken = "", uniformFail = null;
            // A throw becomes a warning string in uniformTaken rather than stopping the painting.
            try { uniformTaken = CampDress(k.transform, ref uniform, CampUniformBefore(name), out uniformFail); }
            catch (Exception e) { uniformTaken = "WARNING: not dressed - " + e.Message; }
            if (uniformFail != null) Logger.LogWarning("Tamarack: the Tamarack " + name + " - his 0.22.2 uniform could not be put on (" + uniformFail + ") - he wears his 0.22.1 dress, " + uniform.who + ".");
            // The tricorn is put on before painting, so its parts are among the renderers painted
            // below.
            try { { string d; TricornOn(k.transform, out d); Logger.LogInfo("Tamarack: the Tamarack " + name + " - " + d + "."); } }
            catch (Exception e) { Logger.LogWarning("Tamarack: the Tamarack " + name + "'s tricorn - " + e.Message); }
            try
            {
                string paintSrc;
                var worn = KpWornPaint(face.mat, out paintSrc);
                var rends = k.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                // The part count and the picture check are used only in the log lines.
                int partCount = 0;
                bool hasPictures = false;
                foreach (var r in rends)
                {
                    if (r != null && r.sharedMaterial != null)
                    {
                        partCount++;
                        if (KpHasPictures(r.sharedMaterial)) hasPictures = true;
                    }
                }
                // Without a worn material the keeper keeps whatever materials he has and only a
                // warning is logged.
                if (worn == null)
                {
                    Logger.LogWarning("Tamarack: the Tamarack " + name + " - " + face.who + "'s face, " + partCount + " parts; NO worn paint of the game's people found to paint him from (" + (hasPictures ? "his own copy has its pictures" : "his copy has NO pictures - he shows white") + ").");
                    return;
                }
                // Five copies of the worn material: one base and one each for coat, hips, legs and
                // hat, so recolouring one leaves the others alone.
                var paint = new Material(worn) { name = worn.name + " (" + name + ", worn paint)" };
                var coatMat = new Material(worn) { name = worn.name + " (" + name + " coat, worn paint)" };
                var hipsMat = new Material(worn) { name = worn.name + " (" + name + " skirts and breeches, worn paint)" };
                var legsMat = new Material(worn) { name = worn.name + " (" + name + " legs, worn paint)" };
                var hatMat = new Material(worn) { name = worn.name + " (" + name + " hat, worn paint)" };
                // a colour slot set keeping its alpha, skipped when the shader has no such slot
                Action<Material, string, Color> set = (m, slot, c) => {
                    // Only RGB is taken from the new colour; the slot's alpha is kept, and missing
                    // slots are skipped.
                    if (m.HasProperty(slot)) { var cv = m.GetColor(slot); m.SetColor(slot, new Color(c.r, c.g, c.b, cv.a)); }
                };
                // Slots and colours are paired by index up to the shorter of the two arrays.
                Action<Material, string[], Color[]> paintAll = (m, slots, cols) => { for (int i = 0; i < slots.Length && i < cols.Length; i++) set(m, slots[i], cols[i]); };
                paintAll(coatMat, CampUniform.Slots, uniform.coat);
                paintAll(hipsMat, CampUniform.Slots, uniform.hipsCols);
                paintAll(legsMat, CampUniform.Slots, uniform.legs);
                // the tricorn: black, with dark leather and brass
                set(hatMat, "_Color_Metal_Dark", KpBlack);
                set(hatMat, "_Color_Leather_Primary", KpDarkLeather);
                set(hatMat, "_Color_Metal_Primary", KpBrass);
                set(hatMat, "_Color_Primary", KpBlack);
                set(hatMat, "_Color_Secondary", KpBlack);
                // All five copies are tracked in _campOwn.
                _campOwn.Add(paint); _campOwn.Add(coatMat); _campOwn.Add(hipsMat); _campOwn.Add(legsMat); _campOwn.Add(hatMat);
                {
                    // Gathers each material being replaced; the set holds one shared by several
                    // parts only once.
                    var done = new HashSet<Material>(); // the materials replaced, each disposed once
                    foreach (var m in rends)
                    {
                        if (m == null || m.sharedMaterial == null) continue;
                        var pn = m.gameObject.name; done.Add(m.sharedMaterial);
                        // the coat and the uniform pieces ride the coat material
                        bool coatSlot = pn.Contains("Torso") || pn.Contains("ArmUpper") || pn.Contains("ArmLower") || pn.StartsWith(UPieceName, StringComparison.Ordinal);
                        m.sharedMaterial = coatSlot ? coatMat
                            : pn.Contains("Hips") ? hipsMat
                            : pn.Contains("_Leg") ? legsMat
                            : pn.Contains("HeadCoverings") ? hatMat : paint;
                    }
                    // Runs after every renderer has been given its new material; each old one is
                    // dropped from _campOwn and destroyed once.
                    foreach (var old in done) if (old != null) { _campOwn.Remove(old); UnityEngine.Object.Destroy(old); }
                }
                Logger.LogInfo("Tamarack: the Tamarack " + name + " - " + face.who + "'s face, dressed as " + uniform.who + " (" + uniformTaken + "), " + partCount + " parts, painted from " + paintSrc + (hasPictures ? "" : " (the copy Shared\\GameKeepers made had NO pictures: he would have shown white)") + ".");
            }
            catch (Exception e) { Logger.LogWarning("Tamarack: painting the Tamarack " + name + " - " + e.Message); }
        }

        // the free inn: a table with two benches, the innkeeper and the cook, and the carved sign
        private string CampInn(Transform F, CampBox b)
        {
            // Descriptions of the inn's pieces, joined into the returned summary.
            var bits = new List<string>();
            // Oak builds the legs; the fir builder f builds the flat tops.
            var o = CampOakMb();
            var f = new CampMb(2.56f, LhChimBreastX, true);
            {
                // The table is centred at x -0.55 and runs from z -1.6 to 0.6, 2.2 long.
                float x = -0.55f, z0 = -1.6f, z1 = 0.6f;
                f.BoxLong(V(x - 0.42f, 0.74f, z0), V(x + 0.42f, 0.78f, z1)); // top
                // Four legs, one at each pairing of two x and two z offsets, each from the floor
                // at 0.06 up to under the top at 0.74.
                foreach (var px in new[] { x - 0.34f, x + 0.3f }) foreach (var pz in new[] { z0 + 0.12f, z1 - 0.18f })
                    o.Timber(V(px, 0.06f, pz), V(px + 0.06f, 0.74f, pz + 0.06f));
                // the benches either side
                foreach (var bx in new[] { x - 0.8f, x + 0.8f })
                {
                    f.BoxLong(V(bx - 0.16f, 0.43f, z0 + 0.1f), V(bx + 0.16f, 0.47f, z1 - 0.1f));
                    foreach (var edgZ in new[] { z0 + 0.25f, z1 - 0.3f })
                        o.Timber(V(bx - 0.12f, 0.06f, edgZ), V(bx + 0.12f, 0.43f, edgZ + 0.05f));
                    // One box collider per bench, floor to seat top.
                    CampCol(F, "bench", V(bx - 0.16f, 0.06f, z0 + 0.1f), V(bx + 0.16f, 0.47f, z1 - 0.1f));
                }
                CampCol(F, "table", V(x - 0.42f, 0.06f, z0), V(x + 0.42f, 0.78f, z1));
                // The meshes are made only after every box has been added to their builders.
                f.Make(F, "table and bench tops", _cFir);
                o.Make(F, "table and bench legs", _cOak);
            }
            // The innkeeper stands just inside the left wall (x = -w/2 + CabR + 0.55) turned 90
            // degrees; the cook stands by the right wall turned 270.
            CampKeeper(F, "innkeeper", V(-b.w * 0.5f + CabR + 0.55f, 0.06f, 1.2f), 90f, AlveLia.GameKeepers.GoldRockInn,
                new[] { "Welcome, sailor. A bunk and a hot supper are free to all hands here - the garrison's orders.",
                    "Rest till dawn when you will - take any bunk that's empty, it costs you nothing.",
                    "Lumber's cheap at the trade office, and the store keeps food, water and oakum." }, bits);
            CampKeeper(F, "cook", V(b.w * 0.5f - CabR - 1.25f, 0.06f, 1.05f), 270f, AlveLia.GameKeepers.OasisPort,
                new[] { "Supper's on the stove. Eat your fill - the Crown pays for it.",
                    "Sleep here the night and you'll wake fed and watered.",
                    "Keep that door shut, the fire's for all of us." }, bits);
            // the board with the rest button on the front wall's logs, beside the door
            bits.Add(CampInnBoard(F, V(1.1f, 1.35f, b.d * 0.5f + CabR + 0.01f), Vector3.forward));
            bits.Add(CampCarvedSign(F, b, "PUBLIC BUNK HOUSE", 2.05f, 0.42f, 0.026f));
            return "the free inn: " + string.Join("; ", bits.ToArray());
        }
        // the inn's board with the game's own rest button (InnRestButton)
        private string CampInnBoard(Transform F, Vector3 o, Vector3 outw)
        {
            var bd = new GameObject("inn board");
            bd.transform.SetParent(F, false);
            // Set 0.02 out from the wall along outw.
            bd.transform.localPosition = o + outw * 0.02f;
            // Local +Z points into the wall, so the board's z = 0 face is its front and text at
            // negative z sits in front of it.
            bd.transform.localRotation = Quaternion.LookRotation(-outw, Vector3.up);
            var bdm = new CampMb(1f);
            bdm.Box(V(-0.36f, -0.3f, 0f), V(0.36f, 0.3f, 0.025f));
            bdm.Make(bd.transform, "board", _cOak);
            CampText(bd.transform, "PUBLIC BUNK HOUSE\n\nA bunk for the night\nand a hot meal -\nfree to all hands.", V(0f, 0.1f, -0.004f), 0.0095f, new Color(0.93f, 0.89f, 0.8f));
            // The cube primitive comes with its own collider, which is the button's click target.
            var bt = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bt.name = "rest until morning (button)";
            bt.transform.SetParent(bd.transform, false);
            bt.transform.localPosition = V(0f, -0.19f, -0.012f);
            bt.transform.localScale = V(0.34f, 0.12f, 0.02f);
            bt.layer = WorldButtonLayer();
            // the game's own button material, if loaded, else fir
            Material btMat = null;
            // The first loaded material with that exact name is used; any exception is ignored,
            // leaving fir.
            try { foreach (var m in Resources.FindObjectsOfTypeAll<Material>()) if (m != null && m.name == "ui background 3 (button)") { btMat = m; break; } }
            catch (Exception) { }
            bt.GetComponent<MeshRenderer>().sharedMaterial = btMat ?? _cFir;
            var irb = bt.AddComponent<InnRestButton>();
            if (irb != null) irb.description = "rest until morning (free)";
            // The button's front face is at -0.022 (centre -0.012, depth 0.02), so its label at
            // -0.0235 sits just in front of it.
            CampText(bd.transform, "rest until\nmorning", V(0f, -0.19f, -0.0235f), 0.0085f, new Color(0.1f, 0.08f, 0.06f));
            return "the inn's board (the game's 'rest until morning', free" + (btMat != null ? ", the game's button paint" : "") + ")";
        }
        // a weathered board sign with its words
        private string CampSign(Transform F, string words, Vector3 o, Vector3 outw, float w, float h, float charSize)
        {
            var g = new GameObject("sign '" + words + "'");
            g.transform.SetParent(F, false);
            g.transform.localPosition = o;
            g.transform.localRotation = Quaternion.LookRotation(-outw, Vector3.up);
            // The board is a box 0.03 deep from its z = 0 front face.
            var b = new CampMb(2.56f, LhChimBreastX, true);
            b.Box(V(-w * 0.5f, -h * 0.5f, 0f), V(w * 0.5f, h * 0.5f, 0.03f));
            b.Make(g.transform, "board", _cWeather);
            CampText(g.transform, words, V(0f, 0f, -0.004f), charSize, new Color(0.9f, 0.86f, 0.76f));
            return "the sign '" + words + "' over the door";
        }
        // an oak board over a cabin's door, its words carved into it (cut dark)
        private string CampCarvedSign(Transform F, CampBox b, string words, float w, float h, float charSize)
        {
            // The door's head buck tops out 0.02 over the underside of the front wall's top
            // course (BuildCampCabin: courses from 0.1, ten of them CabP apart); the board stands
            // 0.03 over it, its back on the logs' outer face.
            float headTop = 0.1f + 9f * CabP - CabR + 0.02f;
            var g = new GameObject("carved sign '" + words + "'");
            g.transform.SetParent(F, false);
            // The board is 0.04 thick and its +Z points back toward the wall, so its back lies at
            // b.d/2 + CabR + 0.005 along the cabin's z.
            g.transform.localPosition = V(0f, headTop + 0.03f + h * 0.5f, b.d * 0.5f + CabR + 0.045f);
            // The board's local +Z faces the wall, so its front is the z=0 face, as CampSign's.
            g.transform.localRotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
            var board = CampOakMb();
            board.Box(V(-w * 0.5f, -h * 0.5f, 0f), V(w * 0.5f, h * 0.5f, 0.04f));
            board.Make(g.transform, "board", _cOak);
            // Carved letters read as their shadowed cuts: near black-brown, just proud of the face.
            CampText(g.transform, words, V(0f, 0f, -0.002f), charSize, new Color(0.13f, 0.09f, 0.06f));
            return "the carved sign '" + words + "' over the door";
        }

        // ---------- words ----------
        private void CampText(Transform parent, string words, Vector3 at, float charSize, Color c)
        {
            var g = new GameObject("words");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            var t = g.AddComponent<TextMesh>();
            t.text = words; t.anchor = TextAnchor.MiddleCenter; t.alignment = TextAlignment.Center;
            // fontSize sets the glyph resolution, while characterSize scales the text in the
            // world.
            t.fontSize = DkChunk; t.characterSize = charSize;
            t.color = c;
            // Without the game font the TextMesh keeps its default font and material.
            var font = GameFont("IMMORTAL");   // the game's IMMORTAL font
            if (font != null)
            {
                t.font = font;
                var mat = TextMat(font);
                // The renderer's material is swapped only when TextMat returns one for the font.
                if (mat != null) g.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }
        }
    }
}
