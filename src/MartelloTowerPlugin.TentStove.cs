/*
 * Builds a camp tent stove from a template stove and sets up the camp's wall tent as a saved,
 * purchasable house. CampStoveBurnLook copies flames, lights, coal meshes and logs from the
 * template into a CampStoveBurn, with each part switched off. CampTentStoveWork then adds a
 * never-activated ShipItemStove with one cook slot, a sizzle sound, a CampTentStove controller and
 * an invisible click box, and returns a summary. BindCampTent binds the sale settings that
 * EnsureCampTentEstate reads. EnsureCampTentEstate then makes the save entry once; _ctEstDead
 * latches any failure so later calls return at once.
 */
using BepInEx;
using BepInEx.Configuration;
using AlveLia;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using System.Reflection;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set when the tent's save entry cannot be made; EnsureCampTentEstate returns early while
        /// it is true, so a bad save number is reported once, not on every call.
        /// </summary>
        bool _ctEstDead;

        // A field of any stove part, read by name (null when absent or of another type).
        private static T StoveField<T>(object o, string field) where T : class {
            // Looks the field up on the runtime type, public or not, so a private field declared
            // only on a base class is not found and null comes back.
            if (o == null) return null;
            var fi = o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return fi != null ? fi.GetValue(o) as T : null;
        }
        // A copy of a stove's particle object with everything but the particles stripped off.
        private static GameObject StoveParticlesCopy(GameObject src, Transform parent, string dropName) {
            // The holder starts inactive, so the copy made under it is inactive in the hierarchy
            // and its scripts do not wake before they are stripped.
            var holder = new GameObject("stove particles (being copied, switched off)");
            holder.SetActive(false);
            GameObject copy;
            try {
                copy = UnityEngine.Object.Instantiate<GameObject>(src, holder.transform, false);
                // Drops nested particle systems carrying the given name (the caller passes the
                // smoke's), never the copy's root.
                if (dropName != null) {
                    foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                        if (ps != null && ps.gameObject != copy && ps.name == dropName) UnityEngine.Object.DestroyImmediate(ps.gameObject);
                }
                // Pass 0 removes only scripts; passes 1 and 2 remove every other component except
                // transforms and particle parts, retrying anything a dependent component kept in
                // place the first time.
                for (int pass = 0; pass < 3; pass++) {
                    foreach (var comp in copy.GetComponentsInChildren<Component>(true)) {
                        if (comp == null || comp is Transform || comp is ParticleSystem || comp is ParticleSystemRenderer) continue;
                        if (pass == 0 && !(comp is MonoBehaviour)) continue;
                        try { UnityEngine.Object.DestroyImmediate(comp); } catch (Exception) { }
                    }
                }
                // Moves the copy out of the holder before the holder is destroyed; otherwise the
                // copy would be destroyed with it.
                copy.transform.SetParent(parent, false);
            } finally {
                // Runs even when copying throws; the copy, still under the holder, then goes with
                // it and the exception passes on to the caller.
                UnityEngine.Object.DestroyImmediate(holder);
            }
            return copy;
        }
        // The game's firewood prefab (any fuel prefab when none is named firewood).
        private static GameObject StoveFirewood() {
            // Returns null when there is no prefab directory or no prefab in it carries StoveFuel;
            // a name match returns at once, otherwise the first fuel prefab seen is kept.
            var dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return null;
            GameObject anyFuel = null;
            foreach (var p in dir) {
                if (p == null || p.GetComponent<StoveFuel>() == null) continue;
                if (p.name.IndexOf("firewood", StringComparison.OrdinalIgnoreCase) >= 0) return p;
                if (anyFuel == null) anyFuel = p;
            }
            return anyFuel;
        }
        // The stove's burn: its own flames, its inside light and door glow, its coals and three logs,
        // all copied from the game's stove and switched off until the fire is lit.
        private CampStoveBurn CampStoveBurnLook(Transform stove, GameObject tpl, Matrix4x4 inv, Bounds body, bool always, List<string> said) {
            var burn = stove.gameObject.AddComponent<CampStoveBurn>();
            burn.always = always;
            var fuel = tpl.GetComponentInChildren<StoveFuelTrigger>(true);
            // toStove expresses a template part's world pose in the stove's local space; for
            // example, if inv inverts a template standing at world (2,0,0) unturned and unscaled,
            // a flame at (2,1,0) lands at local (0,1,0).
            Func<Transform, Matrix4x4> toStove = t => inv * t.localToWorldMatrix;
            // Writes translation, rotation and lossy scale from a matrix into a transform; any
            // skew in the matrix is lost.
            Action<Transform, Matrix4x4> place = (t, m) => { t.localPosition = m.GetColumn(3); t.localRotation = m.rotation; t.localScale = m.lossyScale; };
            var fire = fuel != null ? StoveField<ParticleSystem>(fuel, "fireParticles") : null;
            var smoke = fuel != null ? StoveField<ParticleSystem>(fuel, "smokeParticles") : null;
            if (fire != null) {
                // Smoke is removed from the flame copy only when it is a separate system from the
                // fire.
                var flames = StoveParticlesCopy(fire.gameObject, stove, smoke != null && smoke != fire ? smoke.name : null);
                flames.name = "flames (the stove's own)";
                place(flames.transform, toStove(fire.transform));
                // The copy comes out inactive, so it is switched on only after it has been placed.
                flames.SetActive(true);
                var ps = flames.GetComponent<ParticleSystem>();
                if (ps != null) {
                    var main = ps.main; main.loop = true; main.playOnAwake = true;
                    burn.fire = ps;
                    // Reads the constant of the rate curve; 0.01 or less falls back to 15 a
                    // second.
                    float rate = fire.emission.rateOverTime.constant;
                    burn.fireMaxEm = rate > 0.01f ? rate : 15f;
                    // The radius is kept at or above 0.01.
                    burn.fireMaxRad = Mathf.Max(0.01f, fire.shape.radius);
                    // Collects every system driven as a sub-emitter, so that only independent
                    // child systems go into burn.kids.
                    var subs = new HashSet<ParticleSystem>();
                    foreach (var sys in flames.GetComponentsInChildren<ParticleSystem>(true)) {
                        var se = sys.subEmitters;
                        if (!se.enabled) continue;
                        for (int s = 0; s < se.subEmittersCount; s++) {
                            var sub = se.GetSubEmitterSystem(s);
                            if (sub != null) subs.Add(sub);
                        }
                    }
                    foreach (var sys in flames.GetComponentsInChildren<ParticleSystem>(true))
                        if (sys != ps && !subs.Contains(sys)) burn.kids.Add(sys);
                    // Clears particles on the root and all its children, so the copy starts with
                    // no visible fire.
                    ps.Clear(true);
                    said.Add("its own flames (" + burn.fireMaxEm.ToString("F0") + " a second at full)");
                } else UnityEngine.Object.Destroy(flames);
            } else said.Add("NO flames (the stove's fuel box has none)");
            var light = fuel != null ? StoveField<Light>(fuel, "light") : null;
            Light glowTpl = null;
            // The door-glow template is the first other light whose name contains "glow", in any
            // case.
            foreach (var l in tpl.GetComponentsInChildren<Light>(true)) {
                if (l != null && l != light && l.name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0) { glowTpl = l; break; }
            }
            var insideGo = new GameObject("firelight (inside)");
            insideGo.transform.SetParent(stove, false);
            var inside = insideGo.AddComponent<Light>();
            inside.type = LightType.Point;
            inside.shadows = LightShadows.None;
            if (light != null) {
                place(insideGo.transform, toStove(light.transform));
                // Resets the scale the matrix carried over, keeping only position and rotation
                // from the template light.
                insideGo.transform.localScale = Vector3.one;
                inside.color = light.color; inside.range = light.range; inside.cullingMask = light.cullingMask; inside.renderMode = light.renderMode;
                // A template intensity of 0.01 or less falls back to 1.5.
                burn.insideFull = light.intensity > 0.01f ? light.intensity : 1.5f;
            } else {
                // Without a template light, the light sits centred at 35% of the body's height; a
                // body from y 0 to 1 puts it at 0.35.
                insideGo.transform.localPosition = new Vector3(body.center.x, body.min.y + body.size.y * 0.35f, body.center.z);
                inside.color = new Color(1f, TobZ0, 0.26f);
                inside.range = CreekBank;
                burn.insideFull = 1.5f;
            }
            // Full intensity is stored, but the light stays off until the fire is lit.
            inside.intensity = burn.insideFull;
            inside.enabled = false;
            burn.inside = inside;
            var glowGo = new GameObject("firelight (door glow)");
            glowGo.transform.SetParent(stove, false);
            var glow = glowGo.AddComponent<Light>();
            glow.type = LightType.Point;
            if (glowTpl != null) {
                place(glowGo.transform, toStove(glowTpl.transform));
                glowGo.transform.localScale = Vector3.one;
                glow.color = glowTpl.color; glow.range = glowTpl.range; glow.shadows = glowTpl.shadows; glow.cullingMask = glowTpl.cullingMask;
                burn.glowFull = glowTpl.intensity > 0.01f ? glowTpl.intensity : 0.9f;
            } else {
                // Without a template glow light, this one sits at 42% of the body's height, pushed
                // LhBeamClear beyond the body's minimum-z face.
                glowGo.transform.localPosition = new Vector3(body.center.x, body.min.y + body.size.y * 0.42f, body.min.z - LhBeamClear);
                glow.color = new Color(1f, TobZ0, 0.26f);
                glow.range = 5f;
                glow.shadows = LightShadows.Hard;
                burn.glowFull = 0.9f;
            }
            glow.intensity = burn.glowFull;
            glow.enabled = false;
            burn.glow = glow;
            said.Add("its inside light and door glow (" + glow.range.ToString("F0") + " m, " + glow.shadows.ToString() + " shadow)");
            // the coals: every coal or glow mesh of the game's stove, merged per material
            var byMat = new Dictionary<Material, List<CombineInstance>>();
            // Takes renderers whose object name contains "coal" or "glow", in any case, and groups
            // them by their first shared material; pieces with no mesh or material are skipped.
            foreach (var mr in tpl.GetComponentsInChildren<MeshRenderer>(true)) {
                if (mr == null) continue;
                string nm = mr.gameObject.name.ToLowerInvariant();
                if (!nm.Contains("coal") && !nm.Contains("glow")) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || mr.sharedMaterial == null) continue;
                List<CombineInstance> list;
                if (!byMat.TryGetValue(mr.sharedMaterial, out list)) byMat[mr.sharedMaterial] = list = new List<CombineInstance>();
                list.Add(new CombineInstance { mesh = mf.sharedMesh, transform = toStove(mr.transform) });
            }
            var coals = new List<Renderer>();
            int coalCount = 0;
            foreach (var kv in byMat) {
                // 32-bit indices keep a merged mesh of more than 65535 vertices valid.
                var mesh = new Mesh { name = "camp stove coals", indexFormat = IndexFormat.UInt32 };
                // Merges into one submesh, applying each piece's stove-space matrix.
                mesh.CombineMeshes(kv.Value.ToArray(), true, true);
                mesh.RecalculateBounds();
                // A mesh made at run time is not destroyed with the object showing it, so it is
                // recorded in _campOwn.
                _campOwn.Add(mesh);
                var coalGo = new GameObject("coals");
                coalGo.transform.SetParent(stove, false);
                coalGo.AddComponent<MeshFilter>().sharedMesh = mesh;
                var cr = coalGo.AddComponent<MeshRenderer>();
                cr.sharedMaterial = kv.Key;
                cr.shadowCastingMode = ShadowCastingMode.Off;
                cr.enabled = false;
                coals.Add(cr);
                // Counts source pieces, not merged renderers; four coal pieces on two materials
                // give two renderers and report 4.
                coalCount += kv.Value.Count;
            }
            burn.coals = coals.ToArray();
            if (coalCount > 0) said.Add(coalCount.ToString() + " coal(s) glowing");
            // the logs: the game's firewood, three in the fuel box
            var wood = StoveFirewood();
            // Uses the firewood's own mesh filter, or the first one under it.
            var woodMf = wood != null ? (wood.GetComponent<MeshFilter>() ?? wood.GetComponentInChildren<MeshFilter>(true)) : null;
            // Logs are made only when the fuel trigger has a parent frame and a firewood mesh
            // exists; otherwise burn.logs stays unset.
            if (fuel != null && fuel.transform.parent != null && woodMf != null && woodMf.sharedMesh != null) {
                var woodMr = woodMf.GetComponent<MeshRenderer>();
                // The mesh's pose inside the firewood prefab, so each log keeps the prefab's mesh
                // offset.
                var meshInWood = wood.transform.worldToLocalMatrix * woodMf.transform.localToWorldMatrix;
                var boxFrame = toStove(fuel.transform.parent);
                // Stove type is told apart by a component looked up by the name CabinStoveItem.
                bool cabin = tpl.GetComponent("CabinStoveItem") != null;
                var at = fuel.transform.localPosition;
                // Cabin stoves get three full-size logs spread along z with small turns; other
                // stoves get three logs side by side in x, each turned 90 degrees and scaled to
                // 0.7.
                var offsets = cabin ? new[] { Vector3.zero, new Vector3(0.02f, 0f, -0.115f), new Vector3(-0.02f, 0f, 0.115f) }
                    : new[] { Vector3.zero, new Vector3(-0.065f, 0f, 0f), new Vector3(0.065f, 0f, 0f) };
                var turns = cabin ? new[] { Vector3.zero, new Vector3(0f, 10f, 0f), new Vector3(0f, -8f, 0f) }
                    : new[] { new Vector3(0f, 90f, 0f), new Vector3(0f, 90f, 0f), new Vector3(0f, 90f, 0f) };
                float size = cabin ? 1f : 0.7f;
                var logs = new GameObject[offsets.Length];
                for (int i = 0; i < offsets.Length; i++) {
                    // Box frame, then the log's place around the fuel trigger's local position,
                    // then the mesh offset; for log 2 on a non-cabin stove that is at + (-0.065,
                    // 0, 0), turned 90 degrees about y, at 0.7 scale.
                    var m = boxFrame * Matrix4x4.TRS(at + offsets[i], Quaternion.Euler(turns[i]), Vector3.one * size) * meshInWood;
                    var log = new GameObject("log " + (i + 1).ToString());
                    log.transform.SetParent(stove, false);
                    place(log.transform, m);
                    log.AddComponent<MeshFilter>().sharedMesh = woodMf.sharedMesh;
                    var lr = log.AddComponent<MeshRenderer>();
                    if (woodMr != null) lr.sharedMaterials = woodMr.sharedMaterials;
                    lr.shadowCastingMode = ShadowCastingMode.Off;
                    // Logs stay hidden until the fire burns.
                    log.SetActive(false);
                    logs[i] = log;
                }
                burn.logs = logs;
                said.Add("the game's firewood in the box");
            }
            return burn;
        }
        // THE CAMP STOVE's cooking: the game's own stove part on a never-woken dummy, one cook place,
        // the game's sizzle, and a click box that feeds it.
        private string CampTentStoveWork(Transform stove, GameObject tpl, Matrix4x4 inv, Bounds body, CampStoveBurn burn) {
            var said = new List<string>();
            var tplStove = tpl.GetComponent<ShipItemStove>();
            var tplCook = tpl.GetComponentInChildren<StoveCookTrigger>(true);
            // The dummy is inactive before any part is added, so the added ShipItemStove never
            // runs its Awake or Start; its rigidbody, trigger and renderer are disabled
            // companions.
            var dummy = new GameObject("the stove's cooking (the game's own, never woken)");
            dummy.SetActive(false);
            dummy.transform.SetParent(stove, false);
            var rb = dummy.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.detectCollisions = false;
            var bc = dummy.AddComponent<BoxCollider>(); bc.isTrigger = true; bc.enabled = false;
            dummy.AddComponent<MeshFilter>();
            dummy.AddComponent<MeshRenderer>().enabled = false;
            var cook = dummy.AddComponent<ShipItemStove>();
            // The dummy is left in place when this warning is returned.
            if (cook == null) return "WARNING: the stove cannot cook (the game's stove part could not be made)";
            try {
                // Copies cookEfficiency by reflection; a float of zero or less becomes 1. Any
                // exception is swallowed, so the name set after it may be skipped.
                var eff = typeof(ShipItemStove).GetField("cookEfficiency", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (eff != null && tplStove != null) eff.SetValue(cook, eff.GetValue(tplStove));
                if (eff != null && eff.FieldType == typeof(float) && (float)eff.GetValue(cook) <= 0f) eff.SetValue(cook, 1f);
                ((ShipItem)cook).name = "Tamarack tent stove";
            } catch (Exception) { }
            var place = new GameObject("cook place");
            place.transform.SetParent(stove, false);
            // With a template cook trigger the cook place copies its stove-space position and
            // rotation, not its scale; without one it sits 2 cm above the body's top centre.
            if (tplCook != null) {
                var m = inv * tplCook.transform.localToWorldMatrix;
                place.transform.localPosition = m.GetColumn(3);
                place.transform.localRotation = m.rotation;
            } else {
                place.transform.localPosition = new Vector3(body.center.x, body.max.y + 0.02f, body.center.z);
            }
            // Layer 2 is Unity's Ignore Raycast layer.
            place.layer = 2;
            var tplBox = tplCook != null ? tplCook.GetComponent<BoxCollider>() : null;
            var box = place.AddComponent<BoxCollider>();
            box.isTrigger = true;
            if (tplBox != null) {
                // The size is scaled by the trigger's lossy scale over the template's, each
                // divisor kept at or above 0.0001; a trigger at scale 0.5 on a template at 1
                // halves the box.
                var cs = tplCook.transform.lossyScale;
                var ts = tpl.transform.lossyScale;
                box.center = tplBox.center;
                box.size = Vector3.Scale(tplBox.size, new Vector3(cs.x / Mathf.Max(0.0001f, ts.x), cs.y / Mathf.Max(0.0001f, ts.y), cs.z / Mathf.Max(0.0001f, ts.z)));
            } else {
                box.center = Vector3.zero;
                box.size = new Vector3(CabP, 0.12f, CabP);
            }
            // The new slot is tied to the dummy stove and is its only slot.
            var slot = place.AddComponent<StoveCookTrigger>();
            slot.stove = cook;
            slot.smoking = false;
            cook.slots = new StoveCookTrigger[] { slot };
            said.Add("one cook place (the game's own cooking" + (tplStove != null ? ", the stove's share" : "") + ")");
            // the sizzle: the game's stove's own audio, silent until cooking
            var srcAudio = tplStove != null ? StoveField<AudioSource>(tplStove, "audio") : null;
            AudioSource sizzle = null;
            if (srcAudio != null && srcAudio.clip != null) {
                var sz = new GameObject("sizzle"); sz.transform.SetParent(stove, false);
                sz.transform.localPosition = place.transform.localPosition;
                sizzle = sz.AddComponent<AudioSource>();
                sizzle.clip = srcAudio.clip;
                sizzle.outputAudioMixerGroup = srcAudio.outputAudioMixerGroup;
                sizzle.loop = true; sizzle.playOnAwake = false;
                sizzle.spatialBlend = srcAudio.spatialBlend; sizzle.rolloffMode = srcAudio.rolloffMode; sizzle.minDistance = srcAudio.minDistance; sizzle.maxDistance = srcAudio.maxDistance; sizzle.dopplerLevel = srcAudio.dopplerLevel; sizzle.spread = srcAudio.spread; sizzle.priority = srcAudio.priority;
                // A custom rolloff curve is copied when present; a failure there leaves the other
                // settings in place.
                if (srcAudio.rolloffMode == AudioRolloffMode.Custom) { try { sizzle.SetCustomCurve(AudioSourceCurveType.CustomRolloff, srcAudio.GetCustomCurve(AudioSourceCurveType.CustomRolloff)); } catch (Exception) { } }
                // Starts silent and disabled.
                sizzle.volume = 0f; sizzle.enabled = false;
                said.Add("its sizzle");
            }
            var ce = stove.gameObject.AddComponent<CampTentStove>();
            ce.burn = burn; ce.cook = cook; ce.slot = slot; ce.sizzle = sizzle;
            // Evaluated on each call, so the stove becomes usable as soon as the tent is no longer
            // locked.
            ce.usable = () => !CampTentLocked;
            // The click object uses the world-button layer with an invisible mesh and material;
            // its trigger is 4 cm wider and deeper and 3 cm taller than the body, centred 5 mm
            // above the body's centre.
            GameObject cp = new GameObject("stove (click)"); cp.layer = WorldButtonLayer();
            cp.transform.SetParent(stove, false);
            cp.transform.localPosition = body.center + new Vector3(0f, 0.005f, 0f);
            cp.AddComponent<MeshFilter>().sharedMesh = TowerFireplace.NoOutline();
            MeshRenderer cr = cp.AddComponent<MeshRenderer>();
            cr.sharedMaterial = TowerFireplace.UnseenMat(); cr.shadowCastingMode = ShadowCastingMode.Off; cr.receiveShadows = false;
            BoxCollider cc = cp.AddComponent<BoxCollider>();
            cc.isTrigger = true; cc.size = body.size + new Vector3(0.04f, 0.03f, 0.04f);
            CampTentStoveButton cbi = cp.AddComponent<CampTentStoveButton>();
            // The description is taken once, here, from LookText(null).
            cbi.stove = ce; cbi.description = ce.LookText(null); cbi.lookText = "";
            said.Add("fed with firewood clicked on it (3 logs, one burning at a time, 3 game hours each; kept with the save)");
            // Returns every part added, joined with commas.
            return string.Join(", ", said.ToArray());
        }
        /// <summary>
        /// Locked only while selling is on and a purchasable exists that is not bought; with
        /// selling off, or before the entry exists, the tent is open.
        /// </summary>
        internal bool CampTentLocked { get { return _ctSale != null && _ctSale.Value && _ctPb != null && !_ctPb.isPurchased(); } }
        private void BindCampTent(string C) {
            // C is the config section shared by these three settings.
            _ctSale = base.Config.Bind<bool>(C, "Tent for sale", true, "The camp's west wall tent is bought like a house: its flaps shut, the for sale board beside them, until it is paid; once yours, its flaps open and things left in it are kept in the save. Off: it opens to anyone (nothing kept).");
            _ctPrice = base.Config.Bind<int>(C, "Tent price in gold", 75, new ConfigDescription("What the board beside the west tent's flaps asks, in gold (Ben: only 75 gold).", new AcceptableValueRange<int>(1, 100000)));
            _ctNumberCfg = AlveLia.SaveBlock.Fresh(base.Config, C, "Tent save number", 1254, "Tamarack wall tent");
            // A price change updates an existing purchasable at once; before that,
            // EnsureCampTentEstate reads the current value when it makes one.
            base.Config.SettingChanged += (s, e) => { if (e.ChangedSetting == _ctPrice && _ctPb != null) _ctPb.price = _ctPrice.Value; };
        }
        // The first tent box west of 25 m is the one for sale.
        private static CampBox SaleTentBox() {
            // Returns the first tent box, in CampBoxes order, with e below 25; without one a fixed
            // fallback box is used.
            foreach (var c in CampBoxes)
                if (c.kind == "tent" && c.e < 25f) return c;
            return new CampBox("tent", 20.9f, 0f, 4.3f, 5f, 26f);
        }
        internal void EnsureCampTentEstate() {
            // Returns quietly when the entry exists, has failed, or anything it needs is not ready
            // yet, so later calls can try again.
            if (_ctEstGo != null || _ctEstDead || _ctNumberCfg == null || SaveLoadManager.instance == null || FloatingOriginManager.instance == null || _dkLat == null || _dkLong == null) return;
            Transform w = Refs.shiftingWorld; if (w == null) return;
            var cur = SaveLoadManager.instance.GetCurrentObjects();
            int n = _ctNumberCfg.Value;
            // The number must lie from 1 to one less than the table's length; in a table of 1300
            // places, 1254 fits, and in one of 1000 it fails.
            if (cur == null || n <= 0 || n >= cur.Length) { base.Logger.LogWarning("Tamarack: the save table has " + (cur == null ? 0 : cur.Length) + " places; the Tamarack tent's number " + n + " is outside it - it cannot be saved."); _ctEstDead = true; return; }
            // Numbers 241 to 246 are refused outright.
            bool ql = n >= 241 && n <= 246;
            if (ql) { base.Logger.LogWarning("Tamarack: the Tamarack tent's save number " + n + " is one of 241 to 246 - it is NOT for sale. Choose another in F1 > Tamarack camp and restart."); _ctEstDead = true; return; }
            // The number may not match any of the three towers' numbers or the lighthouse's.
            if (n == TowerNumber("hb") || n == TowerNumber("dk") || n == TowerNumber("t3") || (_lhNumberCfg != null && n == _lhNumberCfg.Value)) { base.Logger.LogWarning("Tamarack: the Tamarack tent's save number " + n + " is a tower's or the lighthouse's too - it is NOT for sale. Choose another in F1 and restart."); _ctEstDead = true; return; }
            // A place already held by another object is refused.
            if (cur[n] != null) { base.Logger.LogWarning("Tamarack: the Tamarack tent's save number " + n + " is already held by '" + cur[n].name + "' - it is NOT for sale. Choose another number in F1 > Tamarack camp and restart."); _ctEstDead = true; return; }
            GameObject go = null;
            try {
                var b = SaleTentBox();
                go = new GameObject("Tamarack wall tent (save entry)");
                // Kept inactive while parts are added and set, so their Awake runs only at
                // SetActive(true) below.
                go.SetActive(false);
                go.transform.SetParent(w, true);
                // Real position is longitude times 9000 plus the box's e, and (latitude - 36)
                // times 9000 plus its n; longitude 2 with e 20.9 gives x 18020.9.
                var real = new Vector3(_dkLong.Value * 9000f + b.e, 0f, (_dkLat.Value - 36f) * 9000f + b.n);
                // Converted to the shifting world's coordinates, with height flattened to 0.
                var p = FloatingOriginManager.instance.RealPosToShiftingPos(real); p.y = 0f;
                go.transform.position = p;
                go.transform.rotation = Quaternion.Euler(0f, b.yaw, 0f);
                go.transform.localScale = Vector3.one;
                // A missing tag is logged and the entry is still made.
                try { go.tag = "House"; } catch (Exception ex) { base.Logger.LogWarning("Tamarack: the 'House' tag - " + ex.Message + " (things left in the tent will not be kept)."); }
                var so = go.AddComponent<SaveableObject>();
                // The save slot is the checked number; the stored position is not loaded back.
                so.sceneIndex = n; so.dontLoadPosition = true;
                var pb = go.AddComponent<PurchasableBoat>();
                pb.price = _ctPrice.Value; pb.isHouse = true;
                var ui = new GameObject("tent sale");
                // The sale UI object is registered inactive.
                ui.transform.SetParent(go.transform, false); ui.SetActive(false);
                pb.RegisterUI(ui);
                var li = go.AddComponent<BoatLocalItems>();
                li.debugDisableAutoCache = true;
                li.houseParentIsland = -1;
                var vol = go.AddComponent<BoxCollider>();
                vol.isTrigger = true;
                // The trigger volume is 0.2 smaller than the box in width and depth, centred 22.4
                // up, and starts disabled.
                vol.center = new Vector3(0f, 22.4f, 0f); vol.size = new Vector3(b.w - 0.2f, CreekBeachHalf, b.d - 0.2f);
                vol.enabled = false;
                go.layer = 2;
                go.SetActive(true);
                // The fields are filled only after activation succeeds.
                _ctEstGo = go; _ctPb = pb; _ctLi = li; _ctEstUi = ui; _ctVol = vol;
                TentPlaceEntry();
                // The log notes whether the table's place n now holds this entry or something
                // else.
                base.Logger.LogInfo("Tamarack: the Tamarack wall tent holds save number " + n + " (price " + pb.price + " gold)" + (cur[n] == so ? "." : " - but the table shows '" + (cur[n] == null ? "nothing" : cur[n].name) + "' there."));
            } catch (Exception ex) {
                // Any failure latches the dead flag and detaches and destroys the half-built
                // entry.
                _ctEstDead = true;
                if (go != null) { go.transform.SetParent(null, false); UnityEngine.Object.Destroy(go); }
                base.Logger.LogWarning("Tamarack: making the Tamarack tent's save entry - " + ex.Message + " - it is not for sale this game." + "\n" + ex.StackTrace);
            }
        }
    }
}
