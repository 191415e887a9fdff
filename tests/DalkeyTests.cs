/*
 * Tests of the started plug-in, run frame by frame through the host's engine loop. They read and
 * write the plug-in's private fields with Harmony's Traverse and call its private methods by
 * reflection. Helpers move the player, set the game clock, find a spot of land, spawn saveable
 * loose items, and capture what the plug-in writes to the console during a run of frames. All the
 * tests share one plug-in instance and one scene, so those that change a setting, field, clock or
 * player position put it back in a finally block. The first group checks what the built islands do
 * in the scene. The second group feeds the file readers and the calendar and temperature rules
 * hand-made inputs and checks the exact results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using TamarackIsland;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    // The Dalkey Islands' jobs (issue 6, D1-D14), through the started plug-in, then the rules they rest on.
    public class DalkeyTests
    {
        /// <summary>
        /// The single plug-in instance held by the host; every field and method helper below acts
        /// on it.
        /// </summary>
        static MartelloTowerPlugin P { get { return Host.Plugin; } }
        /// <summary>
        /// Reads a private field by name, whatever its visibility, through Traverse.
        /// </summary>
        static T F<T>(string name) { return Traverse.Create(P).Field(name).GetValue<T>(); }
        static void Set(string name, object v) { Traverse.Create(P).Field(name).SetValue(v); }
        // Calls a plug-in method (static or not); out arguments come back in args.
        static object Call(string name, params object[] args)
        {
            // AccessTools.Method finds the method by name whatever its visibility. Invoke writes
            // any out or ref values back into args, which is how Land reads DkLandAt's ground
            // height from args[1]. An exception thrown inside the method reaches the caller
            // wrapped in TargetInvocationException, which is why the rules tests unwrap
            // InnerException.
            MethodInfo m = AccessTools.Method(typeof(MartelloTowerPlugin), name);
            return m.Invoke(m.IsStatic ? null : P, args);
        }
        /// <summary>
        /// The islands' root object held in _dk; this assumes the island is built, since a missing
        /// object has no transform to read.
        /// </summary>
        static Transform Root { get { return F<GameObject>("_dk").transform; } }
        static ConfigEntry<T> Cfg<T>(string field) { return F<ConfigEntry<T>>(field); }
        /// <summary>
        /// The "dalkey" data folder beside the plug-in's assembly. Some tests read the shipped
        /// files from it, and the places test reloads from it to undo its own reads.
        /// </summary>
        static string DataDir { get { return Path.Combine(Path.GetDirectoryName(typeof(MartelloTowerPlugin).Assembly.Location), "dalkey"); } }

        // Runs frames and gives back what the plug-in logged meanwhile.
        static string Frames(int n)
        {
            // Only text that reaches Console.Out during the frames is caught.
            TextWriter was = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { EngineLoop.Frames(n); }
            finally { Console.SetOut(was); }
            return sw.ToString();
        }

        // The player put somewhere for a test, and put back after.
        static void WithPlayer(Vector3 at, Action body)
        {
            Transform me = Host.World.player.transform;
            Assert.NotNull(P);
            Vector3 was = me.position;
            try { me.position = at; body(); }
            finally { me.position = was; EngineLoop.Frames(30); }
        }

        // The game's clock set to an hour (local at Dalkey) for a test.
        static void AtHour(float hour, Action body)
        {
            Assert.NotNull(P);
            float was = Sun.sun.globalTime;
            int day = GameState.day;
            // The clock is set a third of an hour before the wanted hour, so 23 becomes 22.6667
            // and 12 becomes 11.6667.
            try { Sun.sun.globalTime = hour - 5f / 15f; body(); }
            finally { Sun.sun.globalTime = was; GameState.day = day; EngineLoop.Frames(2); }
        }

        // A point of Dalkey's land in the scene (ground at least `over` m up), clear of the guards' skips.
        static Vector3 Land(float over, out float ground)
        {
            Vector3 mid = Root.position;
            // Searches in rings 16 m apart, out to 592 m, at 24 bearings 15 degrees apart. Radius
            // 0 tries the centre 24 times.
            for (float r = 0f; r < 600f; r += 16f)
                for (float a = 0f; a < 360f; a += 15f)
                {
                    Vector3 p = mid + new Vector3(r * Mathf.Sin(a * Mathf.Deg2Rad), 0f, r * Mathf.Cos(a * Mathf.Deg2Rad));
                    object[] args = { p, 0f };
                    // DkLandAt returns whether the point is on the islands' land and passes back
                    // the ground height through its out argument.
                    if (!(bool)Call("DkLandAt", args)) continue;
                    ground = (float)args[1];
                    // A point is accepted only if its ground is more than `over` above the root
                    // and DkGuardLeaves does not skip it. The returned point sits at ground
                    // height.
                    if (ground - mid.y > over && !(bool)Call("DkGuardLeaves", p)) return new Vector3(p.x, ground, p.z);
                }
            throw new Exception("no land on Dalkey");
        }

        // A loose thing of the game's (firewood) at a place, kept in the save under a parent.
        static ShipItem Thing(Vector3 at, int parent)
        {
            // Sold is set and a Rigidbody and an ItemRigidbody are added so the item behaves as a
            // loose physics item. The ItemRigidbody's private shipItem field is pointed back at
            // the item.
            GameObject go = Object.Instantiate(PrefabsDirectory.instance.directory[40], at, Quaternion.identity);
            ShipItem it = go.GetComponent<ShipItem>();
            it.sold = true;
            go.AddComponent<Rigidbody>();
            it.itemRigidbodyC = go.AddComponent<ItemRigidbody>();
            Traverse.Create(it.itemRigidbodyC).Field("shipItem").SetValue(it);
            SaveablePrefab sp = go.GetComponent<SaveablePrefab>();
            // The parent number decides where the save files the item. D2 passes the lighthouse's
            // house number and D12 passes 0. RegisterToSave then makes it show up in
            // GetCurrentPrefabs.
            sp.SetParentObject(parent);
            sp.RegisterToSave();
            return it;
        }

        /// <summary>
        /// Means a build has finished: the island exists, no rest action is queued in _dkRest, and
        /// no near-detail work is pending. The rebuild tests use it as their loop condition.
        /// </summary>
        static bool Built() { return F<GameObject>("_dk") != null && F<Action>("_dkRest") == null && !(bool)Call("DkNearDetailPending"); }

        // ---------------- the jobs ----------------

        [Fact]
        public void DalkeyD1_TheIslandsStandAndFollowTheHorizon_D13_HousesFollow()
        {
            Transform root = Root;
            // The three ground terrains and the three named feature groups must all be present
            // under the root.
            foreach (string n in new[] { "Dalkey Island ground (terrain)", "Dalkey Island ground, south (terrain)", "Dalkey Island ground, west (terrain)",
                "stones (Martello Tower)", "clover (Martello Tower)", "sea marks and moorings (Martello Tower)" })
                Assert.True(root.Find(n) != null, n);
            Assert.Contains(root.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("reef head"));
            // The root carries no terrain of its own. Exactly three terrains sit among its active
            // children, because GetComponentsInChildren without true skips inactive ones.
            Assert.True(root.GetComponent<Terrain>() == null && root.GetComponentsInChildren<Terrain>().Length == 3);
            // The south stones file in the shipped data must yield at least one stone.
            Assert.NotEmpty((IList)Call("DkReadSouthStones", DataDir));
            Transform pier = root.Find("pier leg 1");
            GameObject house = F<GameObject>("_lhEstGo");
            // 3 km off: past the load distance the pier hides, past full emergence the island sinks and the house with it.
            WithPlayer(Host.World.player.transform.position + new Vector3(3000f, 0f, 0f), () =>
            {
                // Thirty frames give the plug-in time to act on the new distance before the
                // checks.
                EngineLoop.Frames(30);
                Assert.False(pier.gameObject.activeInHierarchy);
                Assert.True(root.Find("Dalkey Island ground (terrain)").gameObject.activeInHierarchy);
                // Sunk means the root has dropped more than 1 m below its normal local height of
                // 0. The house's world height must match the root's to 3 decimals both while sunk
                // and after rising.
                Assert.True(root.localPosition.y < -1f);
                Assert.Equal(root.position.y, house.transform.position.y, 3);
            });
            // These run after WithPlayer's closing 30 frames, by which time the player is back and
            // the island has risen.
            Assert.True(pier.gameObject.activeInHierarchy);
            Assert.Equal(0f, root.localPosition.y, 3);
            Assert.Equal(root.position.y, house.transform.position.y, 3);
        }

        [Fact]
        public void DalkeyD2_D14_ASettingChangeRebuildsTheIsland_ReefDeeper_NoPier_D13_ThingsKept()
        {
            ConfigEntry<float> deeper = Cfg<float>("_dkReefDeeper");
            ConfigEntry<bool> dock = Cfg<bool>("_dkDock");
            // The lighthouse's house number, taken from a setting, is the save parent that marks
            // things as being in the house.
            int house = Cfg<int>("_lhNumberCfg").Value;
            Vector2 lh = F<Vector2>("Lh1At");
            Vector3 at = Root.TransformPoint(new Vector3(lh.x, 0f, lh.y));
            // Placed 20 m above the lighthouse point and filed under the house, so a rebuild must
            // put it away and bring it back.
            ShipItem kept = Thing(at + Vector3.up * 20f, house);
            Func<List<SaveablePrefab>> inHouse = () => SaveLoadManager.instance.GetCurrentPrefabs().Where(p => p != null && p.GetParentObject() == house).ToList();
            string log = "";
            int back = 0;
            try
            {
                // Changing either setting asks for a rebuild. The loop then runs up to 40 blocks
                // of 30 frames, gathering the log until the build line appears.
                deeper.Value = 0.5f;
                dock.Value = false;
                for (int i = 0; i < 40 && !log.Contains("Dalkey Island built"); i++) log += Frames(30);
                Assert.Contains("Dalkey Island taken away (a setting changed)", log);
                Assert.Contains("1 thing(s) kept in the keeper's lighthouse put away", log);
                // The depth is written with two decimals and the area with one, for example "0.50
                // m deeper again: 12.3 ha of the reef lowered the whole way".
                Assert.Matches(@"0\.50 m deeper again: \d+\.\d ha of the reef lowered the whole way", log);
                // Waits for the rest of the build to finish, so the pier checks see the finished
                // island with no pier.
                for (int i = 0; i < 40 && !Built(); i++) EngineLoop.Frames(30);
                Assert.Null(Root.Find("pier leg 1"));
                Assert.Null(Root.Find("timber pier (Martello Tower)"));
            }
            finally
            {
                // Restoring both settings triggers another rebuild. This loop waits up to 60
                // blocks of 30 frames for both the pier line and a finished build.
                deeper.Value = 0f;
                dock.Value = true;
                log = "";
                for (int i = 0; i < 60 && !(log.Contains("Dalkey - the pier") && Built()); i++) log += Frames(30);
                // The extra 120 frames let the kept things be put back. The count is taken before
                // the house's things and the test item are destroyed.
                EngineLoop.Frames(120);
                back = inHouse().Count;
                foreach (SaveablePrefab p in inHouse()) Object.Destroy(p.gameObject);
                if (kept != null) Object.Destroy(kept.gameObject);
                EngineLoop.Frames(2);
            }
            Assert.Contains("Dalkey Island built", log);
            Assert.NotNull(Root.Find("pier leg 1"));
            // The count must be exactly 1, so the kept item returns once and is not duplicated.
            Assert.Equal(1, back);   // put back once the lighthouse stood again
        }

        [Fact]
        public void DalkeyD3_SeaMarksAndTheirLanternsLightDuskToDawnWithFarGlows()
        {
            Transform marks = Root.Find("sea marks and moorings (Martello Tower)");
            string[] names = marks.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToArray();
            Assert.Contains("mooring dolphin 1", names);
            Assert.Contains("pole marker 1", names);
            Assert.Contains("stone cairn (Martello Tower)", names);
            // Each entry of _dkMarkLamps holds a Light array in its private lights field; only the
            // first light of each is checked.
            var lamps = F<IList>("_dkMarkLamps").Cast<object>().Select(o => (Light[])Traverse.Create(o).Field("lights").GetValue()).ToList();
            Assert.Equal(3, lamps.Count);
            // The search includes inactive children, so glows that are switched off are still
            // counted.
            FarLight[] glows = Root.GetComponentsInChildren<FarLight>(true).Where(g => g.name == "sea mark's far glow").ToArray();
            Assert.Equal(3, glows.Length);
            // 23 o'clock counts as night and 12 as day. Five frames let the lamps and glows switch
            // before the checks.
            AtHour(23f, () =>
            {
                EngineLoop.Frames(5);
                Assert.All(lamps, l => Assert.True(l[0].enabled));
                Assert.All(glows, g => Assert.True(g.rend.enabled));
            });
            AtHour(12f, () =>
            {
                EngineLoop.Frames(5);
                Assert.All(lamps, l => Assert.False(l[0].enabled));
                Assert.All(glows, g => Assert.False(g.rend.enabled));
            });
        }

        [Fact]
        public void DalkeyD4_ThePierIsAsLongAsItsSettingWithItsLanternByTheClock()
        {
            Transform a = Root.Find("pier leg 1"), b = Root.Find("pier leg 2");
            // Expected local positions of the two legs. The first must also equal the stored
            // _dkPierA.
            Vector2 a0 = new Vector2(-171f, 158.5f), b0 = new Vector2(-212f, 154.5f);
            Assert.Equal(a0, F<Vector2>("_dkPierA"));
            Assert.Equal(new Vector3(a0.x, 0f, a0.y), a.localPosition);
            Assert.Equal(new Vector3(b0.x, 0f, b0.y), b.localPosition);
            // Leg 2 runs on the real line's way for what the setting asks past it.
            float end = b.Find("timber pier (Martello Tower)").GetComponentsInChildren<MeshFilter>(true).SelectMany(m => m.sharedMesh.vertices.Select(v => b.InverseTransformPoint(m.transform.TransformPoint(v)).z)).Max();
            // The pier length setting must equal the distance between the legs plus that reach.
            // The legs are sqrt(41² + 4²) ≈ 41.19 m apart, so a setting of 60 needs a reach of
            // about 18.8 m.
            Assert.Equal(Cfg<float>("_dkPierLen").Value, (b0 - a0).magnitude + end, 1);
            // Both legs must face the same way, to 2 decimals of yaw.
            Assert.Equal(a.localRotation.eulerAngles.y, b.localRotation.eulerAngles.y, 2);
            Assert.NotNull(b.Find("pier lantern"));
            Light[] lamp = F<Light[]>("_dkLampLights");
            Assert.NotEmpty(lamp);
            AtHour(23f, () => { EngineLoop.Frames(3); Assert.True(lamp[0].enabled); });
            AtHour(12f, () => { EngineLoop.Frames(3); Assert.False(lamp[0].enabled); });
        }

        [Fact]
        public void DalkeyD5_TheDinghyDocksStandAndTowerThreesIsTakenDown()
        {
            Assert.NotNull(F<GameObject>("_dinghyGo"));
            GameObject t3 = F<GameObject>("_t3DockGo");
            Assert.NotNull(t3);
            // Counts docks under the root with the dock's name, inactive ones included, so the
            // rebuilt count can be compared with the starting one.
            Func<int> docks = () => Root.GetComponentsInChildren<Transform>(true).Count(t => t.name == t3.name);
            int n = docks();
            Assert.Equal("Tower 3 dinghy dock (Martello Tower)", t3.name);
            Call("T3DockTakeDown");
            EngineLoop.Frames(1);
            // Unity's overloaded == reports a destroyed object as null, which a plain Assert.Null
            // would not see.
            Assert.True(t3 == null);
            // Raising _t3DockWant makes the plug-in build the dock again within the next 10
            // frames.
            Set("_t3DockWant", true);
            string log = Frames(10);
            Assert.Contains("Tamarack: Tower 3's dinghy dock off Maiden Rock's west shore", log);
            Assert.NotNull(F<GameObject>("_t3DockGo"));
            // The same count as before means the dock was rebuilt once and not doubled.
            Assert.Equal(n, docks());
        }

        [Fact]
        public void DalkeyD6_TheLarchesFollowTheCalendarAndCarrySnow()
        {
            Assert.NotNull(Root.Find("larch wood (Martello Tower)"));
            // Flattens the private stage array of every wood block into one list.
            Func<int[]> stages = () => F<IList>("_dkWoodBlocks").Cast<object>().SelectMany(b => (int[])Traverse.Create(b).Field("stage").GetValue()).ToArray();
            // At the starting day every tree is at stage 5 or 6. Per the calendar rules test, 5 is
            // a bare larch and 6 is a fir.
            Assert.All(stages(), s => Assert.True(s == 5 || s == 6));
            Assert.True(F<bool>("_dkWoodSnow"));
            int day = GameState.day;
            try
            {
                GameState.day = 52;   // mid-July in the islands' 92-day year
                // The wood and the winter each look every 2 s, so the snow may leave the boughs a look later.
                string log = Frames(300);
                // Exactly 22 trees change stage when the day jumps to mid-July.
                Assert.Contains("Dalkey's larches - 22 changed", log);
                Assert.Contains("the snow gone from the boughs", log);
                Assert.False(F<bool>("_dkWoodSnow"));
                // In summer the larches move to stage 1 and the firs stay at 6.
                Assert.All(stages(), s => Assert.True(s == 1 || s == 6));
            }
            finally { GameState.day = day; EngineLoop.Frames(300); }
            Assert.True(F<bool>("_dkWoodSnow"));
            Assert.All(stages(), s => Assert.True(s == 5 || s == 6));
        }

        // The Climate mod, as its two temperature services, for the chill's patch.
        static Type[] FakeClimate()
        {
            // Built in memory at run time only, with two public classes under the names the chill
            // patch looks for. Each class has one static method taking (Vector3, float, int) and
            // returning a constant, 10 and 0.5, so any change in the result comes from the patch.
            var ab = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("FakeClimate"), AssemblyBuilderAccess.Run);
            var mb = ab.DefineDynamicModule("FakeClimate");
            Type[] made = new Type[2];
            string[] names = { "Climate.API.WeatherService", "Climate.TemperatureService" };
            string[] methods = { "GetTemperatureC", "GetNormalizedTemperature" };
            float[] values = { 10f, 0.5f };
            for (int i = 0; i < 2; i++)
            {
                TypeBuilder tb = mb.DefineType(names[i], TypeAttributes.Public | TypeAttributes.Class);
                MethodBuilder m = tb.DefineMethod(methods[i], MethodAttributes.Public | MethodAttributes.Static, typeof(float), new[] { typeof(Vector3), typeof(float), typeof(int) });
                ILGenerator il = m.GetILGenerator();
                il.Emit(OpCodes.Ldc_R4, values[i]);
                il.Emit(OpCodes.Ret);
                // CreateType finishes each class so Harmony can patch its method.
                made[i] = tb.CreateType();
            }
            return made;
        }

        [Fact]
        public void DalkeyD7_TheIslandsRegionAndTheClimateModMadeColderInIt()
        {
            GameObject region = F<GameObject>("_dkRegionGo");
            Assert.NotNull(region);
            // At the start the region blender must already be aiming at the islands' region.
            Assert.Same(F<Region>("_dkRegion"), Traverse.Create(RegionBlender.instance).Field("currentTargetRegion").GetValue<Region>());
            Type[] climate = FakeClimate();
            // A separate Harmony id, so UnpatchAll in the finally block removes only the patches
            // made here.
            var h = new Harmony("dalkey.tests.climate");
            try
            {
                Assert.StartsWith("the Climate mod's temperature made colder", (string)Call("PatchDkChill", h));
                // The region's centre in globe coordinates; the point 1 unit east of it must lie
                // outside the chilled area.
                Vector3 mid = FloatingOriginManager.instance.GetGlobeCoords(region.transform);
                Vector3 far = mid + new Vector3(1f, 0f, 0f);
                MethodInfo temp = climate[0].GetMethod("GetTemperatureC"), norm = climate[1].GetMethod("GetNormalizedTemperature");
                float chill = Cfg<float>("_dkSnowChill").Value;
                // Inside the region the temperature drops by the whole chill setting.
                Assert.Equal(10f - chill, (float)temp.Invoke(null, new object[] { mid, 12f, 0 }), 3);
                // The normalized value drops by the chill divided by 58.3333, so a chill of 5
                // would give 0.5 - 0.0857 = 0.4143.
                Assert.Equal(0.5f - chill / 58.3333f, (float)norm.Invoke(null, new object[] { mid, 12f, 0 }), 3);
                Assert.Equal(10f, (float)temp.Invoke(null, new object[] { far, 12f, 0 }), 3);
            }
            finally
            {
                h.UnpatchAll("dalkey.tests.climate");
                // Resets the plug-in's static _dkChillFitted flag, so a later PatchDkChill call
                // patches again.
                Traverse.Create(typeof(MartelloTowerPlugin)).Field("_dkChillFitted").SetValue(false);
            }
        }

        [Fact]
        public void DalkeyD8_SnowFallsInsteadOfColdRain()
        {
            var go = new GameObject("weather");
            Weather w = go.AddComponent<Weather>();
            // Gives the new Weather component the three particle systems it reads through its
            // private fields.
            foreach (string f in new[] { "rain", "outerRain", "rainSplash" })
            {
                var ps = new GameObject(f).AddComponent<ParticleSystem>();
                ps.transform.SetParent(go.transform, false);
                Traverse.Create(w).Field(f).SetValue(ps);
            }
            ParticleSystem rain = Traverse.Create(w).Field("rain").GetValue<ParticleSystem>();
            try
            {
                AtHour(3f, () =>
                {
                    // A rain amount of 2 is asked for through the private field. The 150 frames
                    // that follow give the plug-in time to turn it into snow.
                    Traverse.Create(w).Field("rainAmount").SetValue(2f);
                    EngineLoop.Frames(150);
                    // -4.5 C at 3 o'clock on 21 December: all of it snow.
                    Assert.Equal(0f, GameState.rainIntensity, 3);
                    Assert.Equal(0f, rain.emission.rateOverTime.constant, 3);
                    // The snow system lives in a static field of the plug-in. It must carry the
                    // whole 200-a-second rate while the rain systems emit nothing.
                    ParticleSystem snow = Traverse.Create(typeof(MartelloTowerPlugin)).Field("_sfSnow").GetValue<ParticleSystem>();
                    Assert.Equal("Dalkey Islands snow (Martello Tower)", snow.name);
                    Assert.Equal(200f, snow.emission.rateOverTime.constant, 1);
                });
            }
            finally
            {
                Traverse.Create(w).Field("rainAmount").SetValue(0f);
                EngineLoop.Frames(2);
                Object.Destroy(go);
                // The global rain intensity is cleared by hand as well, so later tests do not
                // start in rain.
                GameState.rainIntensity = 0f;
                EngineLoop.Frames(1);
            }
        }

        [Fact]
        public void DalkeyD9_WinterSnowLiesAndGoesBackToBare()
        {
            TerrainData td = F<TerrainData>("_dkGroundTd");
            GameObject drifts = F<GameObject>("_dkSnowPatchGo"), clover = F<GameObject>("_dkCloverGo");
            // At the start the ground uses the snow layers, the drifts are shown and the clover is
            // hidden.
            Assert.Equal(F<TerrainLayer[]>("_dkLayersSnow"), td.terrainLayers);
            Assert.True(drifts.activeSelf);
            Assert.False(clover.activeSelf);
            ConfigEntry<string> mode = Cfg<string>("_dkSnowMode");
            try
            {
                // "Never" turns the snow off. 150 frames give the winter check time to swap
                // layers, drifts and clover.
                mode.Value = "Never";
                string log = Frames(150);
                Assert.Contains("Dalkey's winter - the snow gone from the islands", log);
                Assert.Equal(F<TerrainLayer[]>("_dkLayersBare"), td.terrainLayers);
                Assert.False(drifts.activeSelf);
                Assert.True(clover.activeSelf);
            }
            finally { mode.Value = "By the weather"; EngineLoop.Frames(150); }
            Assert.Equal(F<TerrainLayer[]>("_dkLayersSnow"), td.terrainLayers);
        }

        [Fact]
        public void DalkeyD10_SnowAndStoneFootsteps()
        {
            Terrain main = F<Terrain>("_dkGroundTerrain");
            TerrainData td = main.terrainData;
            int w = td.alphamapWidth, hh = td.alphamapHeight;
            float[,,] map = td.GetAlphamaps(0, 0, w, hh);
            Func<Func<float[], bool>, Vector3> find = want =>
            {
                // Scans every third alphamap texel starting from 1. Texel (x, y) maps to world
                // offset x·size.x/(w-1) and y·size.z/(hh-1) from the terrain's corner.
                for (int y = 1; y < hh; y += 3)
                    for (int x = 1; x < w; x += 3)
                    {
                        Vector3 p = main.transform.position + new Vector3(x * td.size.x / (w - 1), 0f, y * td.size.z / (hh - 1));
                        int yy = y, xx = x;
                        float[] paint = Enumerable.Range(0, map.GetLength(2)).Select(i => map[yy, xx, i]).ToArray();
                        if (!want(paint)) continue;
                        p.y = main.SampleHeight(p) + main.transform.position.y;
                        RaycastHit hit;
                        // A point is used only if a 2 m ray cast down from 0.5 m above the ground
                        // hits a terrain collider. The point returned is 5 cm above the ground.
                        if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out hit, 2f) && hit.collider is TerrainCollider) return p + Vector3.up * 0.05f;
                    }
                throw new Exception("no such ground");
            };
            // Grass is where paint layers 0 and 3 together weigh more than 0.6, and rock is where
            // layer 2 alone does.
            Vector3 grass = find(a => a[0] + a[3] > 0.6f), rock = find(a => a[2] > 0.6f);
            var go = new GameObject("footsteps");
            FootstepsAudio fs = go.AddComponent<FootstepsAudio>();
            // Two separate one-clip arrays, so Assert.Same can tell exactly which array the
            // footsteps picked.
            AudioClip[] sand = { AudioClip.Create("sand", 10, 1, 44100, false) }, stone = { AudioClip.Create("stone", 10, 1, 44100, false) };
            Traverse.Create(fs).Field("sandSteps").SetValue(sand);
            Traverse.Create(fs).Field("stoneSteps").SetValue(stone);
            Traverse.Create(fs).Field("audio").SetValue(go.AddComponent<AudioSource>());
            Func<AudioClip[]> now = () => Traverse.Create(fs).Field("currentClips").GetValue<AudioClip[]>();
            try
            {
                go.transform.position = grass;
                EngineLoop.Frames(2);
                // On grass in the starting winter, the footsteps must use the plug-in's own snow
                // clips. On rock they must use the stone array unchanged.
                Assert.Same(Call("DkSnowClips"), now());
                Assert.NotEmpty(now());
                go.transform.position = rock;
                EngineLoop.Frames(2);
                Assert.Same(stone, now());
            }
            finally { Object.Destroy(go); EngineLoop.Frames(1); }
        }

        [Fact]
        public void DalkeyD11_WhiteWaterBreaksOnTheReefNearYou()
        {
            // Each reef head's x and y give its local position. _dkSurfHeads lists the indices of
            // the heads that break.
            var heads = F<List<Vector4>>("_dkReefHeadAt");
            var breaking = F<List<int>>("_dkSurfHeads");
            Assert.NotEmpty(breaking);
            Vector4 hd = heads[breaking[0]];
            // The player is put 30 m along the root's local x from the first breaking head. The
            // next 90 frames let surf slots be handed out near them.
            Vector3 at = Root.TransformPoint(new Vector3(hd.x + 30f, 0f, hd.y));
            WithPlayer(at, () =>
            {
                EngineLoop.Frames(90);
                var slots = F<IList>("_dkSurfSlots").Cast<object>().Select(Traverse.Create).ToList();
                // A slot is matched by its head index; the slot for the breaking head must be
                // active and have a foam system.
                Traverse slot = slots.FirstOrDefault(s => s.Field("head").GetValue<int>() == breaking[0]);
                Assert.NotNull(slot);
                Assert.True(slot.Field("go").GetValue<GameObject>().activeSelf);
                Assert.NotNull(slot.Field("foam").GetValue<ParticleSystem>());
            });
        }

        [Fact]
        public void DalkeyD12_TheGroundGuardLiftsYou_LooseThingsAreSetBack_TheLoadHoldLetsGo()
        {
            float ground;
            // Finds ground standing more than 3 m above the root, away from the guards' skips.
            Vector3 land = Land(3f, out ground);
            Transform me = Host.World.player.transform;
            WithPlayer(land + Vector3.down * 1.5f, () =>
            {
                // 1.5 m under: left alone; 5 m under: lifted 1.2 m over the ground.
                EngineLoop.Frames(20);
                // Checked to 3 decimals, so the player must not have been moved at all at 1.5 m
                // under.
                Assert.Equal(ground - 1.5f, me.position.y, 3);
                me.position = land + Vector3.down * 5f;
                string log = Frames(20);
                Assert.Equal(ground + 1.2f, me.position.y, 3);
                Assert.Contains("Tamarack: you were 5.0 m under Dalkey's ground", log);

                // A loose item 3 m under the ground with save parent 0; after 40 frames it must be
                // back above the ground and counted in the log.
                ShipItem it = Thing(land + Vector3.down * 3f, 0);
                try
                {
                    log = Frames(40);
                    Assert.True(it.transform.position.y > ground, "set back on the ground");
                    Assert.Contains("1 loose thing(s) found more than 1 m under the Dalkey Islands' ground", log);
                }
                finally { Object.Destroy(it.gameObject); }
            });

            // GameState.modData is put back afterwards, whatever the load does to it.
            var md = GameState.modData;
            try
            {
                // Loads the current save, or an empty SaveContainer if none is held. Two frames
                // later a kinematic hold must be running.
                SaveLoadManager.instance.LoadNeeds(Traverse.Create(SaveLoadManager.instance).Field("currentSave").GetValue<SaveContainer>() ?? new SaveContainer());
                EngineLoop.Frames(2);
                Assert.True(Debugger.kinematicItemsTimer > 0f);
                // Within 180 frames the plug-in must log that it let go, and the timer must be
                // exactly zero.
                string log = Frames(180);
                Assert.Contains("the load hold let go", log);
                Assert.Equal(0f, Debugger.kinematicItemsTimer);
            }
            finally { GameState.modData = md; }
        }

        [Fact]
        public void DalkeyD14_ThePlacesAreReadAtTheStart()
        {
            // These values are from the shipped dalkey_info.txt, read when the plug-in started.
            Assert.Equal(new Vector2(50f, -121f), F<Vector2>("Lh1At"));
            Assert.Equal(2, F<List<Vector2>>("_dkMooringAt").Count);
            Assert.Equal(2, F<List<Vector2>>("_dkPoleAt").Count);
            Assert.Single(F<IList>("_dkPieces"));
            // A NaN x would mean no Tower 3 dock line was read.
            Assert.False(float.IsNaN(F<Vector4>("_t3Dock").x));
            Assert.StartsWith("the lighthouse at (50, -121), 1 extra ground piece(s)", F<string>("_dkPlacesSaid"));
        }

        // ---------------- the rules ----------------

        static string TempDir(params (string name, string text)[] files)
        {
            // A fresh, uniquely named folder under the system temp path for each call, holding the
            // given files as text.
            string d = Path.Combine(Path.GetTempPath(), "dalkey-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            foreach (var f in files) File.WriteAllText(Path.Combine(d, f.name), f.text);
            return d;
        }

        [Fact]
        public void DalkeyRules_StonesFileBadLinesAndClamps()
        {
            string d = TempDir(("dalkey_rocks.txt", string.Join("\n",
                "stone s 1 2 20 0.1 9 30 7 2",     // L, W, H and bury clamped
                "stone b 3 4 1.5 1 x 0 2 0.3",     // a bad H falls back to 0.6
                "stone b 5 6 1 1 1 0 2",           // too few fields
                " stone b 5 6 1 1 1 0 2 0.3 extra", // a leading space: not a stone line
                "rock 7 8 9 45 3",                 // old form: size clamped to 5
                "tree 1 2 3 4 5 6 7 8 9")));
            var st = ((IList)Call("DkReadStones", d)).Cast<MartelloTowerPlugin.DkStone>().ToList();
            // Three of the six lines are kept: the first, the second and the old-form rock line.
            Assert.Equal(3, st.Count);
            Assert.True(st[0].slab);
            // The "s" kind makes a slab. Its L of 20 comes down to 8, its W of 0.1 goes up to 0.2,
            // its H of 9 comes down to 4 and its bury of 2 comes down to 0.9.
            Assert.Equal((8f, 0.2f, 4f, 0.9f), (st[0].L, st[0].W, st[0].H, st[0].bury));
            Assert.Equal((false, 0.6f, 0.3f), (st[1].slab, st[1].H, st[1].bury));
            // The old-form rock line gives x 7, z 8, L 5, W 4.5, H 3 and bury 0.45.
            Assert.Equal((7f, 8f, 5f, 4.5f, 3f, 0.45f), (st[2].x, st[2].z, st[2].L, st[2].W, st[2].H, st[2].bury));
            // A folder with no stones file gives an empty list, not an exception.
            Assert.Empty((IList)Call("DkReadStones", Path.Combine(d, "none")));
        }

        [Fact]
        public void DalkeyRules_PlacesFileBadLinesAndClamps()
        {
            Vector2 lh = F<Vector2>("Lh1At"), dinghy = F<Vector2>("DinghyShore");
            string d = TempDir(("dalkey_info.txt", string.Join("\n",
                "  light1 10 -20  ",
                "mark 1 2", "mark x 2",
                "pole 3 4", "mooring 5 6 7",
                "cairn 1 1", "cairn 8 9",
                "tower3 11 12",                    // no floor: not read
                "snowpatch 1 2 20 5", "snowpatch 1 2 0.5 5", "snowpatch 1 2 3",
                "t3dock 1 2 90",                   // no length
                "piece a 0 0 11 11 a.png", "piece b 0 0 10 50 b.png", "piece c 0 0 50 50")));
            try
            {
                Call("DkReadPlaces", d);
                // Leading and trailing spaces do not stop a line being read.
                Assert.Equal(new Vector2(10f, -20f), F<Vector2>("Lh1At"));
                // "mark x 2" is dropped, and a mooring line with an extra number is still read.
                Assert.Single(F<List<Vector2>>("_dkMarkAt"));
                Assert.Single(F<List<Vector2>>("_dkPoleAt"));
                Assert.Single(F<List<Vector2>>("_dkMooringAt"));
                // Of two cairn lines, the last one wins.
                Assert.Equal(new Vector2(8f, 9f), F<Vector2>("_dkCairnAt"));
                Assert.True(float.IsNaN(F<Vector3>("_t3At").x));
                // Only the first snow patch survives, with its 20 brought down to 8. The 0.5 line
                // and the three-number line are dropped.
                Assert.Equal(new Vector4(1f, 2f, 8f, 5f), Assert.Single(F<List<Vector4>>("_dkSnowPatchAt")));
                Assert.True(float.IsNaN(F<Vector4>("_t3Dock").x));
                // Only piece "a" is kept. The 10 by 50 piece and the one with no image are
                // dropped.
                Assert.Equal("a", ((MartelloTowerPlugin.DkPiece)Assert.Single(F<IList>("_dkPieces"))).name);
                Call("DkReadPlaces", Path.Combine(d, "none"));
                // With no file, the summary says so and the mark list is emptied, but the
                // lighthouse keeps the position from the last read.
                Assert.Equal("no dalkey_info.txt", F<string>("_dkPlacesSaid"));
                Assert.Empty(F<List<Vector2>>("_dkMarkAt"));
                Assert.Equal(new Vector2(10f, -20f), F<Vector2>("Lh1At"));
            }
            finally
            {
                // The lighthouse and dinghy positions are set back by hand because a read does not
                // always replace them. The shipped file is then read again.
                Set("Lh1At", lh);
                Set("DinghyShore", dinghy);
                Call("DkReadPlaces", DataDir);
            }
        }

        [Fact]
        public void DalkeyRules_ReefTideFileAndTheLowering()
        {
            Func<byte[], string> file = bytes =>
            {
                string d = TempDir();
                File.WriteAllBytes(Path.Combine(d, "dalkey_reef_tide.bin"), bytes);
                return d;
            };
            Func<string, int, int, byte[], byte[]> bin = (magic, nx, nz, w) =>
                System.Text.Encoding.ASCII.GetBytes(magic).Concat(BitConverter.GetBytes(nx)).Concat(BitConverter.GetBytes(nz)).Concat(w).ToArray();
            float[] h = { 1f, 1f, 1f, 1f };
            bool[] ok = { true, true, false, true };
            // A weight of 255 lowers a height by the full 2, giving 1 to -1. A weight of 51 is 0.2
            // of 255, giving 1 - 0.4 = 0.6. The third cell keeps 1 because its ok flag is false,
            // and the fourth keeps 1 because its weight is 0.
            string said = (string)Call("DkLowerReef", file(bin("DRTD", 2, 2, new byte[] { 255, 51, 255, 0 })), h, ok, 2, 2, 100f, 2f);
            Assert.Equal(new[] { -1f, 0.6f, 1f, 1f }, h.Select(v => (float)Math.Round(v, 4)));
            // With 100 passed, the one fully lowered cell and the one partly lowered cell each
            // report 1.0 ha.
            Assert.Equal("1.0 ha of the reef lowered the whole way, 1.0 ha eased off towards the islands and the deep", said);
            // A wrong magic, a 3 by 2 grid against 2 by 2 heights, and too few weight bytes all
            // give the same "does not fit" message.
            foreach (byte[] bad in new[] { bin("DRTX", 2, 2, new byte[4]), bin("DRTD", 3, 2, new byte[6]), bin("DRTD", 2, 2, new byte[3]) })
            {
                var e = Assert.Throws<TargetInvocationException>(() => Call("DkLowerReef", file(bad), h, ok, 2, 2, 2f, 1f));
                Assert.Equal("dalkey_reef_tide.bin does not fit the island's heights", e.InnerException.Message);
            }
            var gone = Assert.Throws<TargetInvocationException>(() => Call("DkLowerReef", TempDir(), h, ok, 2, 2, 2f, 1f));
            Assert.Equal("dalkey_reef_tide.bin is not there", gone.InnerException.Message);
            // The shipped file fits the shipped heights.
            byte[] hb = File.ReadAllBytes(Path.Combine(DataDir, "dalkey_heights.bin")), tb = File.ReadAllBytes(Path.Combine(DataDir, "dalkey_reef_tide.bin"));
            // The grid sizes sit at byte offsets 4 and 8, after the magic, in both shipped files.
            Assert.Equal((BitConverter.ToInt32(hb, 4), BitConverter.ToInt32(hb, 8)), (BitConverter.ToInt32(tb, 4), BitConverter.ToInt32(tb, 8)));

            // Without the tide mod the reef sits to the still sea; the setting off says so.
            object[] args = { null };
            // The single out argument carries the plug-in's explanation of the low-water level
            // back in args[0].
            Assert.Equal(0f, (float)Call("DkReefLowWater", args));
            Assert.Equal("no tide mod: the reef sits to the still sea", args[0]);
            // (set under the entry, so no rebuild is asked)
            Traverse tide = Traverse.Create(Cfg<bool>("_dkReefTide")).Field("_value");
            // Writing the entry's private _value bypasses the Value setter, so the setting-changed
            // handling does not run.
            tide.SetValue(false);
            try
            {
                Assert.Equal(0f, (float)Call("DkReefLowWater", args));
                Assert.Contains("'Reef follows Simple Tides' is off", (string)args[0]);
            }
            finally { tide.SetValue(true); }
        }

        [Fact]
        public void DalkeyRules_TheCalendarSeasonsAndTheLarchStage()
        {
            // Game day 0 maps to calendar day 354, and day 46 to 171. The 92-day game year wraps,
            // so day 92 maps like day 0 and day -1 like day 91.
            Assert.Equal(354, (int)Call("DkCalOf", 0));
            Assert.Equal(171, (int)Call("DkCalOf", 46));
            Assert.Equal(354, (int)Call("DkCalOf", 92));
            Assert.Equal((int)Call("DkCalOf", 91), (int)Call("DkCalOf", -1));
            // Day 0 is outside the warm season and day 52 inside it.
            Assert.False((bool)Call("DkWarmSeason", 0));
            Assert.True((bool)Call("DkWarmSeason", 52));
            Type larch = AccessTools.Inner(typeof(MartelloTowerPlugin), "DkLarch");
            // DkLarch has no public constructor, so the instances are made with nonPublic set to
            // true; only their kind differs.
            object t = Activator.CreateInstance(larch, true), fir = Activator.CreateInstance(larch, true);
            Traverse.Create(t).Field("kind").SetValue('y');
            Traverse.Create(fir).Field("kind").SetValue('f');
            // turn 0: out 104, summer 146, turning 262, gold 274, bronze 290, bare 300
            int[] days = { 100, 104, 146, 262, 274, 290, 300, 364 }, want = { 5, 0, 1, 2, 3, 4, 5, 5 };
            // Before the day the larch comes out (100) it is still bare, stage 5. After the bare
            // day, through 364, it stays at 5.
            Assert.Equal(want, days.Select(c => (int)Call("DkLarchStage", t, c)));
            // A fir is at stage 6 whatever the day.
            Assert.Equal(6, (int)Call("DkLarchStage", fir, 200));
            Assert.Equal(3, (int)Call("DkStageOn", t, 1003));
            Assert.Equal(6, (int)Call("DkStageOn", fir, 1003));
            Assert.Equal(3, (int)Call("DkStageOn", t, 288));   // "Mid October"
        }

        [Fact]
        public void DalkeyRules_TheWintersTemperature()
        {
            // The third argument is passed by reference and comes back in a[2].
            object[] a = { 0, 3f, true };
            float night = (float)Call("DkTempC", a), noon = (float)Call("DkTempC", 0, 15f, true);
            Assert.False((bool)a[2]);   // the islands' own year
            // 21 December: -1 C the day's mean, 3.5 C either side of it at 3 and 15 o'clock.
            Assert.Equal(-1.03f, (night + noon) / 2f, 1);
            // The 15 o'clock value must be exactly 7 degrees above the 3 o'clock one, to 3
            // decimals.
            Assert.Equal(7f, noon - night, 3);
            // Mid-July (game day 52): 20 C the day's mean.
            Assert.Equal(20f, ((float)Call("DkTempC", 52, 3f, true) + (float)Call("DkTempC", 52, 15f, true)) / 2f, 0);
        }
    }
}
