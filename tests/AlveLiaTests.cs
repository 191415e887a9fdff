using System;
using System.Collections.Generic;
using System.Linq;
using AlveLia;
using BepInEx.Configuration;
using HarmonyLib;
using TamarackIsland;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The AlveLia parts' jobs (issue 10, notes start.md §A): each through the plug-in as its Awake joined it.
    public class AlveLiaTests
    {
        static Traverse Of(Type t) { return Traverse.Create(t); }

        // A1: the game's rain near one of our rooms loses the drops inside the room, and only those.
        [Fact]
        public void AlveLiaIndoorWeatherTakesRainOutOfOurRooms()
        {
            Host.Plugin.ToString();
            Collider room = Resources.FindObjectsOfTypeAll<Component>().First(c => c != null && c.GetType().Name == "TowerIndoors"
                && c.gameObject.activeInHierarchy).GetComponent<Collider>();
            Transform cam = Camera.main.transform;
            Vector3 was = cam.position;
            var rain = new GameObject("test rain");
            var ps = new GameObject("drops").AddComponent<ParticleSystem>();
            ps.transform.SetParent(rain.transform, false);
            rain.AddComponent<Rain>();
            Vector3 inside = room.bounds.center, outside = room.bounds.center + Vector3.up * 40f;
            try
            {
                cam.position = room.bounds.center + Vector3.right * 20f;
                ps.SetParticles(new[] { new ParticleSystem.Particle { position = inside }, new ParticleSystem.Particle { position = outside } }, 2);
                EngineLoop.Frames(8, 0.5f);
                var left = new ParticleSystem.Particle[2];
                Assert.Equal(1, ps.GetParticles(left));
                Assert.Equal(outside, left[0].position);
            }
            finally { cam.position = was; UnityEngine.Object.Destroy(rain); EngineLoop.Frames(1); }
        }

        // A1's rule: inside a box by the box itself (turned and scaled), a sphere by its closest point, never a concave mesh.
        [Fact]
        public void AlveLiaIndoorWeatherInsideTest()
        {
            var host = new GameObject("test indoor weather");
            try
            {
                var box = new GameObject("box").AddComponent<BoxCollider>();
                box.transform.rotation = Quaternion.Euler(0f, 45f, 0f);
                box.transform.localScale = new Vector3(2f, 1f, 1f);
                box.size = new Vector3(4f, 2f, 1f);
                var ball = new GameObject("ball").AddComponent<SphereCollider>();
                ball.transform.position = new Vector3(100f, 0f, 0f);
                ball.radius = 2f;
                var mesh = new GameObject("hull").AddComponent<MeshCollider>();
                mesh.transform.position = new Vector3(200f, 0f, 0f);
                mesh.sharedMesh = new Mesh { vertices = new[] { new Vector3(-1, -1, -1), new Vector3(1, -1, -1), new Vector3(0, 1, -1), new Vector3(0, 0, 1) },
                    triangles = new[] { 0, 2, 1, 0, 1, 3, 1, 2, 3, 2, 0, 3 } };
                foreach (var c in new Collider[] { box, ball, mesh }) c.transform.SetParent(host.transform, true);
                var iw = host.AddComponent<IndoorWeather>();
                Traverse.Create(iw).Field("_near").GetValue<List<Collider>>().AddRange(new Collider[] { box, ball, mesh });
                Func<Vector3, bool> inside = p => Traverse.Create(iw).Method("InsideAny", p).GetValue<bool>();
                Vector3 along = box.transform.right;
                Assert.True(inside(along * 3.5f));                         // 3.5 of the box's 4 (2 x 2 wide) along its turned length
                Assert.False(inside(new Vector3(3.5f, 0f, 0f)));           // within its bounds, outside the turned box
                Assert.False(inside(Vector3.up * 1.5f));
                Assert.True(inside(new Vector3(101f, 1f, 0f)));
                Assert.False(inside(new Vector3(101.5f, 1.5f, 0f)));
                Assert.False(inside(new Vector3(200f, 0f, 0f)));          // a concave mesh is not tested
                mesh.convex = true;
                Assert.True(inside(new Vector3(200f, 0f, 0f)));
            }
            finally { UnityEngine.Object.Destroy(host); EngineLoop.Frames(1); }
        }

        // A2: once the game's window glass is in memory, the lighthouse's window glass (handed to Follow) takes it.
        [Fact]
        public void AlveLiaGameGlassTurnsOurWindows()
        {
            Material win = Traverse.Create(Host.Plugin).Field("_lhWinGlass").GetValue<Material>();
            string name = win.name;
            var game = new Material(Shader.Find("Legacy Shaders/Transparent/Diffuse")) { name = GameGlass.OldAnkh, color = new Color(0.1f, 0.2f, 0.3f, 0.4f), renderQueue = 3001 };
            try
            {
                EngineLoop.Frames(10, 0.5f);
                Assert.Equal(game.shader.name, win.shader.name);
                Assert.Equal(game.color, win.color);
                Assert.Equal(3001, win.renderQueue);
                Assert.Equal(new Vector2(2.5f, 2.5f), win.mainTextureScale);
                Assert.Equal(name, win.name);
            }
            finally { UnityEngine.Object.Destroy(game); }
        }

        // A3: a boat whose mooring rope lies tied in the shifting world is held still (over the game's own
        // kinematic update) while its island is not loaded, then once loaded for at most 90 s; a rope on its mooring lets it go.
        [Fact]
        public void AlveLiaDockHoldHoldsASavedMooredBoat()
        {
            Host.Plugin.ToString();
            Transform cam = Camera.main.transform;
            var isle = new GameObject("test isle").AddComponent<IslandHorizon>();
            isle.transform.position = cam.position + new Vector3(-500f, 0f, -300f);
            isle.islandLoadDistance = 100f;
            var boat = new GameObject("test boat");
            boat.transform.position = isle.transform.position;
            var rb = boat.AddComponent<Rigidbody>();
            var rope = new GameObject("test rope").AddComponent<PickupableBoatMooringRope>();
            rope.transform.SetParent(Refs.shiftingWorld, true);
            boat.AddComponent<BoatMooringRopes>().ropes = new[] { rope };
            var hz = new GameObject("horizon");
            hz.transform.SetParent(boat.transform, false);
            hz.AddComponent<BoatHorizon>();
            IslandDistanceTracker idt = IslandDistanceTracker.instance;
            List<IslandHorizon> list = idt.islands;
            var since = Of(typeof(DockHold)).Field("_since").GetValue<Dictionary<Rigidbody, float>>();
            try
            {
                idt.islands = new List<IslandHorizon>(list) { isle };
                EngineLoop.Frames(2);
                Assert.True(rb.isKinematic);                               // its island not loaded: held, no clock yet
                Assert.False(since.ContainsKey(rb));
                isle.islandLoadDistance = 1800f;
                EngineLoop.Frames(2);
                Assert.True(rb.isKinematic);                               // loaded: held, the clock runs
                Assert.True(since.ContainsKey(rb));
                since[rb] = Time.time - DockHold.MaxHold - 1f;
                EngineLoop.Frames(1);
                Assert.False(rb.isKinematic);                              // 90 s over: let go
                since.Remove(rb);
                EngineLoop.Frames(1);
                Assert.True(rb.isKinematic);
                rope.transform.SetParent(boat.transform, true);            // the rope is off the shifting world
                EngineLoop.Frames(1);
                Assert.False(rb.isKinematic);
                Assert.False(since.ContainsKey(rb));
            }
            finally
            {
                idt.islands = list;
                foreach (var go in new[] { boat, isle.gameObject, rope.gameObject }) UnityEngine.Object.Destroy(go);
                EngineLoop.Frames(1);
            }
        }

        // A4: the island's pieces are joined to its show/hide and follow its distance: parts by the load distance,
        // landmarks by the fully-sunk distance; something joined to a far island is hidden at once.
        [Fact]
        public void AlveLiaIslandLoadShowsAndHidesByDistance()
        {
            Host.Plugin.ToString();
            IslandShowHide dk = Resources.FindObjectsOfTypeAll<IslandShowHide>().First(s => s.name.StartsWith("Dalkey Island"));
            Assert.NotEmpty(Traverse.Create(dk).Field("_part").GetValue<List<GameObject>>());
            Assert.NotEmpty(Traverse.Create(dk).Field("_full").GetValue<List<GameObject>>());
            var isle = new GameObject("test far isle").AddComponent<IslandHorizon>();
            isle.transform.position = Camera.main.transform.position + new Vector3(0f, 0f, 3000f);
            var part = new GameObject("part");
            var mark = new GameObject("mark");
            var loose = new GameObject("loose");
            try
            {
                EngineLoop.Frames(1);
                foreach (var go in new[] { part, mark }) go.transform.SetParent(isle.transform, false);
                Assert.True(IslandLoad.Join(part, false));
                Assert.True(IslandLoad.Join(mark, true));
                Assert.False(part.activeSelf);                             // 3000 m: past the load distance
                Assert.True(mark.activeSelf);                              // within the fully-sunk distance
                isle.fullySunkDistance = 2000f;
                EngineLoop.Frames(1);
                Assert.False(mark.activeSelf);
                isle.islandLoadDistance = 4000f;
                EngineLoop.Frames(1);
                Assert.True(part.activeSelf);
                Assert.False(IslandLoad.Join(loose, false));               // under no island: left shown
                Assert.True(loose.activeSelf);
            }
            finally
            {
                foreach (var go in new[] { isle.gameObject, loose }) UnityEngine.Object.Destroy(go);
                EngineLoop.Frames(1);
            }
        }

        // A4's turn rule: one heavy build a frame while playing; every caller builds during a load, in the 4 s
        // after it, and when not playing; a refused build makes the next TickNow due.
        [Fact]
        public void AlveLiaIslandLoadTurnRule()
        {
            Host.Plugin.ToString();
            const string key = "Alsatra.IslandLoad.BuildFrame";
            EngineLoop.Frames(3, 2f);                                  // past any window after a load, and any island just come near
            AppDomain.CurrentDomain.SetData(key, -1);
            Assert.True(IslandLoad.BuildTurn());
            Assert.False(IslandLoad.BuildTurn());
            float next = Time.time + 100f; int seen = IslandLoad.NearTotal;
            Assert.True(IslandLoad.TickNow(ref next, ref seen, 100f)); // the refused build asks again
            Assert.False(IslandLoad.TickNow(ref next, ref seen, 100f));
            bool playing = GameState.playing;
            GameState.playing = false;
            try { Assert.True(IslandLoad.BuildTurn()); }
            finally { GameState.playing = playing; }
            IslandLoad.Loaded();
            Assert.True(IslandLoad.BuildTurn());                        // the load itself
            EngineLoop.Frames(1);
            AppDomain.CurrentDomain.SetData(key, Time.frameCount);
            Assert.True(IslandLoad.BuildTurn());                        // the window after it
            EngineLoop.Frames(1, 5f);
            AppDomain.CurrentDomain.SetData(key, Time.frameCount);
            Assert.False(IslandLoad.BuildTurn());
            IslandLoad.TakeRefused();
        }

        // A5: "Texture look" Stock re-skins our tagged materials a few a frame, and Detailed puts every one back as made.
        [Fact]
        public void AlveLiaTextureLookReskinsAndPutsBack()
        {
            Host.Plugin.ToString();
            ConfigEntry<string> look = TextureLook.Bind(Host.Plugin.Config);
            var idOf = AccessTools.Method(typeof(TextureLook), "IdOf");
            var ours = Resources.FindObjectsOfTypeAll<Renderer>().Where(r => r.gameObject.scene.IsValid()).SelectMany(r => r.sharedMaterials)
                .Where(m => m != null && idOf.Invoke(null, new object[] { m }) != null).Distinct().ToList();
            Func<Material, string> state = m => m.shader.name + "|" + m.color + "|" + (m.mainTexture != null ? m.mainTexture.GetInstanceID() : 0) + "|" + m.renderQueue;
            var made = ours.ToDictionary(m => m, state);
            Assert.NotEmpty(made);
            try
            {
                look.Value = TextureLook.Stock;
                EngineLoop.Frames(20, 0.5f);
                Assert.Contains(ours, m => state(m) != made[m]);
            }
            finally { look.Value = TextureLook.Detailed; EngineLoop.Frames(1); }
            Assert.All(ours, m => Assert.Equal(made[m], state(m)));
        }

        // A5's tables: picks, rows (our colour 0-255 to 0-1) and this build's signatures only ("mt:"), and a
        // maker's stamp tags a picture by them.
        [Fact]
        public void AlveLiaTextureLookTables()
        {
            var tl = Of(typeof(TextureLook));
            tl.Method("Tables").GetValue();
            var pick = Traverse.Create(tl.Field("_picks").GetValue<System.Collections.IDictionary>()["boards_aestrin"]);
            Assert.Equal("atlas_cut", pick.Field("mode").GetValue<string>());
            Assert.Equal(8192, pick.Field("w").GetValue<int>());
            Assert.Equal(new Rect(0.523f, 0.678f, 0.075f, 0.117f), pick.Field("uv").GetValue<Rect>());
            Assert.Equal(1.2f, pick.Field("tile").GetValue<float>());
            Assert.Equal(new Color(0.455f, 0.337f, 0.306f, 1f), pick.Field("flat").GetValue<Color>());
            Assert.True(Traverse.Create(tl.Field("_picks").GetValue<System.Collections.IDictionary>()["boards_plain"]).Field("turned").GetValue<bool>());
            var row = Traverse.Create(tl.Field("_rows").GetValue<System.Collections.IDictionary>()["mt_camp_oak_fallback_when_the_bundle_is_missing"]);
            Assert.Equal("boards_aestrin", row.Field("pick").GetValue<string>());
            Assert.Equal(new Color(92 / 255f, 70 / 255f, 50 / 255f, 1f), row.Field("ours").GetValue<Color>());
            var sigs = tl.Field("_sigs").GetValue<Dictionary<string, string>>();
            Assert.Equal("mt_tamarack_lighthouse_boards", sigs["LhPlanks"]);
            Assert.DoesNotContain("Mottled|64|128,118,104|223", sigs.Keys);  // a farm line
            var idOf = AccessTools.Method(typeof(TextureLook), "IdOf");
            Func<Texture2D, object> tagOf = t => idOf.Invoke(null, new object[] { new Material(Shader.Find("Standard")) { mainTexture = t } });
            Assert.Equal("mt_camp_oak_fallback_when_the_bundle_is_missing",
                tagOf(TextureLook.Sig(new Texture2D(64, 64), "CampMottled", 64, new Color32(92, 70, 50, 255), 7101)));
            Assert.Null(tagOf(TextureLook.Sig(new Texture2D(64, 64), "Mottled", 64, new Color32(128, 118, 104, 255), 223)));
        }
    }
}
