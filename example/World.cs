// The host game's world as the plug-in finds it once a save is loaded near the Dalkey Islands: the
// shifting world, a few islands with their horizons, the game's managers, the player with the camera,
// and the game's own assets that the plug-in copies (terrain paints, item prefabs, ports). The tests
// build the same world through this class.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    // What the world was built with, for the tests.
    public sealed class Layout
    {
        public Transform shiftingWorld;
        public Transform[] islands;
        public Port[] ports;
        public PrefabsDirectory prefabs;
        public GameObject player;
        public Camera camera;
        // The Dalkey Islands' middle in the shifted scene (where the plug-in puts them by default).
        public Vector3 dalkeyAt;
    }

    public static class World
    {
        // The plug-in's default place for the Dalkey Islands (BindDalkey: 42 N, 5 E).
        public const float DalkeyLat = 42f, DalkeyLong = 5f;
        // The game's island and port lists are 34 long; the Aestra Abbey island sits just past them.
        public const int GameLists = 34, AbbeyIsland = 34;
        // The game's goods are 70 (its markets' tables are that long).
        public const int Goods = 70;
        // Item numbers the plug-in looks up in the game's list: its Medi lantern and a plain picture map.
        public const int LanternItem = 114, MapItem = 165;
        // The game's bundles of lumber and logs (trade goods the trade office sells).
        public const int LumberItem = 19, LogsItem = 20;

        // The game's real (globe) position of a latitude and longitude.
        public static Vector3 Real(float lat, float lon) { return new Vector3(lon * 9000f, 0f, (lat - 36f) * 9000f); }

        public static Layout Build()
        {
            var s = new Layout();
            // The floating origin has moved the world so that the player, near Dalkey, is near 0.
            s.shiftingWorld = new GameObject("_shifting world").transform;
            s.shiftingWorld.position = -Real(DalkeyLat, DalkeyLong);
            Refs.shiftingWorld = s.shiftingWorld;
            new GameObject("floating origin").AddComponent<FloatingOriginManager>();
            s.dalkeyAt = FloatingOriginManager.instance.RealPosToShiftingPos(Real(DalkeyLat, DalkeyLong));

            // A few of the game's islands; the others' slots are empty here.
            s.islands = new Transform[GameLists + 1];
            s.ports = new Port[GameLists];
            Island(s, 1, "island 1", 37.5f, 1f, PortRegion.alankh);
            Island(s, 15, "island 15", 41.5f, 4f, PortRegion.medi);
            Island(s, AbbeyIsland, "island 34 (Aestra Abbey)", 40f, 6f, null);
            AbbeyGround(s.islands[AbbeyIsland]);
            GameLighthouse(s.islands[1]);
            Refs.islands = s.islands;
            Port.ports = s.ports;
            // The tracker takes its islands from Refs.islands when it wakes.
            new GameObject("island distance tracker").AddComponent<IslandDistanceTracker>();

            new GameObject("save load manager").AddComponent<SaveLoadManager>();
            new GameObject("currency market").AddComponent<CurrencyMarket>();
            var sun = new GameObject("Sun");
            sun.AddComponent<Light>().type = LightType.Directional;
            sun.AddComponent<Sun>();
            // The Mediterranean weather region, and the blender that follows the region the player is in.
            // Its trigger is on the Ignore Raycast layer, so rays pass through it.
            var medi = new GameObject("Region Medi") { layer = 2 };
            medi.transform.SetParent(s.shiftingWorld, false);
            medi.transform.localPosition = Real(40f, 4f);
            medi.AddComponent<Region>().portRegion = PortRegion.medi;
            var area = medi.AddComponent<SphereCollider>();
            area.isTrigger = true;
            area.radius = 60000f;
            new GameObject("region blender").AddComponent<RegionBlender>();
            // The game's UI: notices, its sounds, the day's accounts, the start menu and the trading book.
            new GameObject("notification ui").AddComponent<NotificationUi>();
            new GameObject("ui sound player").AddComponent<UISoundPlayer>();
            new GameObject("day logs").AddComponent<DayLogs>();
            new GameObject("start menu").AddComponent<StartMenu>();
            TradeBook();

            s.prefabs = Items();

            // The player stands 400 m south of Dalkey's middle, looking north at it.
            s.player = new GameObject("Player") { tag = "Player" };
            s.player.transform.position = s.dalkeyAt + new Vector3(0f, 2f, -400f);
            Refs.charController = s.player.AddComponent<CharacterController>();
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.transform.SetParent(s.player.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            s.camera = cam.AddComponent<Camera>();
            return s;
        }

        // Loads the plug-in as the mod loader does, from its DLL (its "dalkey" data folder lies beside it).
        public static BaseUnityPlugin LoadPlugin()
        {
            Type plugin = typeof(TamarackIsland.MartelloTowerPlugin);
            return Chainloader.Load(plugin, plugin.Assembly.Location);
        }

        // Starts a game as the game's own load does: the save's needs read back (the plug-in's load hook
        // runs), then play.
        public static void StartGame(SaveContainer save = null)
        {
            SaveLoadManager.instance.LoadNeeds(save ?? new SaveContainer());
            GameState.playing = true;
        }

        // An island under the shifting world at its real place, with its horizon, its rock and, if it
        // has one, its port and market.
        static void Island(Layout s, int index, string name, float lat, float lon, PortRegion? region)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s.shiftingWorld, false);
            go.transform.localPosition = Real(lat, lon);
            go.AddComponent<IslandHorizon>().islandIndex = index;
            go.AddComponent<IslandPerformanceSwitcher>();
            var rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
            rock.name = "island rock";
            rock.transform.SetParent(go.transform, false);
            rock.transform.localScale = new Vector3(400f, 40f, 300f);
            rock.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "island rock", color = new Color(0.45f, 0.42f, 0.38f) };
            s.islands[index] = go.transform;
            if (region == null) return;

            var pg = new GameObject("port " + index);
            pg.SetActive(false);
            pg.transform.SetParent(go.transform, false);
            var port = pg.AddComponent<Port>();
            port.portIndex = index;
            port.region = region.Value;
            typeof(Port).GetField("portName", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(port, name);
            port.island = pg.AddComponent<IslandEconomy>();
            port.island.baseDemand = new int[Goods];
            var market = pg.AddComponent<IslandMarket>();
            market.production = new float[Goods];
            market.knownPrices = new PriceReport[GameLists];
            market.econCycleDuration = 2f;
            market.goodsSoftCapOverride = 40f;
            pg.SetActive(true);
            s.ports[index] = port;
            PortOfficer(port);
            // A bollard on the port's dock, where boats tie up.
            var mooring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            mooring.name = "dock mooring";
            mooring.transform.SetParent(pg.transform, false);
            mooring.transform.localPosition = new Vector3(0f, 2f, -160f);
            mooring.transform.localScale = new Vector3(0.3f, 0.25f, 0.3f);
            mooring.AddComponent<GPButtonDockMooring>();
        }

        // The game's modular figure parts that its port officers wear (one object per part, most
        // switched off): bodies, faces, hands and hair.
        static readonly string[] FigureParts = ("Torso_Male_04 ArmUpperRight_Male_20 ArmUpperLeft_Male_20 ArmLowerRight_Male_18 "
            + "ArmLowerLeft_Male_18 Hips_Male_05 LegRight_Male_19 LegLeft_Male_19 Head_Male_00 Eyebrow_Male_01 "
            + "HandRight_Male_00 HandLeft_Male_00 Hair_02 HeadCoverings_Base_Hair_02 Eyebrow_Male_04 Eyebrow_Male_06 "
            + "FacialHair_Male_01 FacialHair_Male_12 HandRight_Male_03 HandLeft_Male_03 Hair_05 Hair_06 Hair_12 Hair_18 "
            + "Hips_Male_07 Hips_Male_14 Torso_Male_10 Torso_Male_27 Torso_Male_28 Hips_Male_18 LegRight_Male_03 LegLeft_Male_03").Split(' ');

        // The game's one rig under every figure, each bone after its parent ("bone:parent").
        static readonly string[] Rig = ("Hips Spine_01:Hips Spine_02:Spine_01 Spine_03:Spine_02 Neck:Spine_03 Head_Attachment:Neck "
            + "Clavicle_L:Spine_03 Shoulder_L:Clavicle_L Elbow_L:Shoulder_L Hand_L:Elbow_L Shoulder_Attachment_L:Shoulder_L "
            + "Clavicle_R:Spine_03 Shoulder_R:Clavicle_R Elbow_R:Shoulder_R Hand_R:Elbow_R Shoulder_Attachment_R:Shoulder_R "
            + "UpperLeg_L:Hips LowerLeg_L:UpperLeg_L UpperLeg_R:Hips LowerLeg_R:UpperLeg_R").Split(' ');

        // The bones a part rides, by its kind; the head's parts ride the neck.
        static readonly string[] Rides = ("Torso Spine_01 Spine_02 Spine_03 Neck Clavicle_L Clavicle_R|ArmUpperRight Shoulder_R|ArmUpperLeft Shoulder_L|"
            + "ArmLowerRight Elbow_R Hand_R|ArmLowerLeft Elbow_L Hand_L|HandRight Hand_R|HandLeft Hand_L|Hips Hips UpperLeg_R UpperLeg_L|"
            + "LegRight UpperLeg_R LowerLeg_R|LegLeft UpperLeg_L LowerLeg_L").Split('|');

        // A port's officer: the game's modular figure in the Al'Ankh NPC paint.
        static void PortOfficer(Port port)
        {
            var paint = new Material(Shader.Find("CustomCharacter")) { name = "NPC AlAnkh", mainTexture = Plain(new Color32(150, 120, 90, 255), "NPC AlAnkh colours") };
            var dude = new GameObject("port dude " + port.portIndex);
            dude.transform.SetParent(port.transform, false);
            var pd = dude.AddComponent<PortDude>();
            typeof(PortDude).GetField("port", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(pd, port);
            port.RegisterDude(pd);
            var fig = new GameObject("Modular NPC");
            fig.transform.SetParent(dude.transform, false);
            fig.AddComponent<PsychoticLab.CharacterCustomizer>();
            fig.AddComponent<NPCAnimations>();
            var bones = new System.Collections.Generic.Dictionary<string, Transform>();
            foreach (string b in Rig)
            {
                string[] w = b.Split(':');
                bones[w[0]] = new GameObject(w[0]).transform;
                bones[w[0]].SetParent(w.Length > 1 ? bones[w[1]] : fig.transform, false);
            }
            for (int i = 0; i < FigureParts.Length; i++)
            {
                var part = new GameObject("Chr_" + FigureParts[i]);
                part.transform.SetParent(fig.transform, false);
                string[] rides = (Rides.FirstOrDefault(r => FigureParts[i].StartsWith(r.Split(' ')[0] + "_")) ?? "Head Neck").Split(' ').Skip(1).ToArray();
                // Three places wholly on the first bone, each bone's bind pose the identity.
                var mesh = new Mesh { name = "figure part" };
                mesh.vertices = new[] { new Vector3(-0.1f, 0f, 0f), new Vector3(0.1f, 0f, 0f), new Vector3(0f, 0.3f, 0f) };
                mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back };
                mesh.uv = new Vector2[3];
                mesh.triangles = new[] { 0, 1, 2 };
                mesh.boneWeights = Enumerable.Repeat(new BoneWeight { weight0 = 1f }, 3).ToArray();
                mesh.bindposes = Enumerable.Repeat(Matrix4x4.identity, rides.Length).ToArray();
                mesh.RecalculateBounds();
                var skin = part.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = mesh;
                skin.bones = rides.Select(b => bones[b]).ToArray();
                skin.rootBone = bones["Hips"];
                skin.sharedMaterial = paint;
                // The first thirteen make the figure as it stands; the rest are other looks.
                part.SetActive(i < 13);
            }
        }

        // Aestra Abbey's ground: a terrain painted with the game's four ground paints, with its grasses.
        static void AbbeyGround(Transform island)
        {
            var td = new TerrainData { name = "Aestra Abbey terrain" };
            td.size = new Vector3(512f, 80f, 512f);
            td.terrainLayers = new[]
            {
                Paint("Grass Leaves", new Color32(86, 112, 52, 255)),
                Paint("Sand", new Color32(196, 178, 134, 255)),
                Paint("Rock 2", new Color32(120, 116, 108, 255)),
                Paint("Sand Cracked", new Color32(170, 150, 112, 255)),
            };
            // The game's grasses and flowers, known by their pictures' names.
            string[] details = { "LGW_d46", "LGW_d47", "LGW_d25", "LGW_d44", "LGW_d34" };
            td.detailPrototypes = new DetailPrototype[details.Length];
            for (int i = 0; i < details.Length; i++)
                td.detailPrototypes[i] = new DetailPrototype { prototypeTexture = Plain(new Color32(92, 124, 58, 255), details[i]) };
            var go = Terrain.CreateTerrainGameObject(td);
            go.name = "Aestra Abbey ground";
            go.layer = 14;
            go.transform.SetParent(island, false);
            go.transform.localPosition = new Vector3(-256f, -5f, -256f);
        }

        // The game's own lighthouse in an island's scenery: its lamp with the halo light, and its far
        // glow (a quad the halo script shows from afar), both of which the plug-in copies.
        static void GameLighthouse(Transform island)
        {
            new GameObject("light halo manager").AddComponent<LightHaloManager>();
            var scenery = new GameObject("scenery backup");
            scenery.transform.SetParent(island, false);
            var lamp = new GameObject("lighthouse lamp");
            lamp.transform.SetParent(scenery.transform, false);
            lamp.transform.localPosition = new Vector3(0f, 45f, 0f);
            var light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 40f;
            lamp.AddComponent<LightHalo>();
            var glow = GameObject.CreatePrimitive(PrimitiveType.Quad);
            glow.name = "lighthouse far glow";
            UnityEngine.Object.DestroyImmediate(glow.GetComponent<Collider>());
            glow.transform.SetParent(lamp.transform, false);
            glow.transform.localScale = new Vector3(6f, 6f, 6f);
            var paint = new Material(Shader.Find("Standard")) { name = "lighthouse glow" };
            paint.SetColor("_EmissionColor", new Color(2.9f, 2.0f, 0.55f));
            glow.GetComponent<MeshRenderer>().sharedMaterial = paint;
            glow.AddComponent<LighthouseHalo>();
        }

        static TerrainLayer Paint(string name, Color32 colour)
        {
            return new TerrainLayer { name = name, diffuseTexture = Plain(colour, name + " diffuse"), tileSize = new Vector2(8f, 8f) };
        }

        // An 8 x 8 picture of one colour.
        static Texture2D Plain(Color32 colour, string name)
        {
            var tex = new Texture2D(8, 8, TextureFormat.RGBA32, true) { name = name };
            var px = new Color32[64];
            for (int i = 0; i < px.Length; i++) px[i] = colour;
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        // The game's item list with the few items the plug-in copies or trades.
        static PrefabsDirectory Items()
        {
            var dir = new GameObject[250];
            foreach (int g in new[] { 1, 4, 6, 7, 9, 10, 11, 17 })
                Item<ShipItemCrate>(dir, g, "trade good " + g, 40 + g).AddComponent<Good>();
            var lantern = Item<ShipItem>(dir, LanternItem, "lantern M", 60);
            var light = new GameObject("lantern light");
            light.transform.SetParent(lantern.transform, false);
            light.AddComponent<Light>().color = new Color(1f, 0.78f, 0.45f);
            var flame = new GameObject("flame");
            flame.transform.SetParent(lantern.transform, false);
            flame.AddComponent<ParticleSystem>();
            Item<ShipItem>(dir, 40, "firewood", 4).AddComponent<StoveFuel>();
            Item<ShipItemStove>(dir, 41, "stove", 300);
            Item<ShipItem>(dir, 42, "blanket", 12);
            Item<ShipItem>(dir, LumberItem, "lumber", 8000).AddComponent<Good>();
            Item<ShipItem>(dir, LogsItem, "logs", 12000).AddComponent<Good>();
            // the cooking pot the camp's cook sets on his stove
            Item<ShipItemSoup>(dir, 157, "cooking pot", 30);
            Map(dir);

            var pd = new GameObject("prefabs directory").AddComponent<PrefabsDirectory>();
            pd.directory = dir;
            return pd;
        }

        // The game's trading book: its pages (hidden until opened) with the goods list, buy and sell, page
        // arrows and close buttons, their texts and the book's four button looks.
        static void TradeBook()
        {
            var book = new GameObject("economy ui").AddComponent<EconomyUI>();
            var pages = new GameObject("trade book pages");
            pages.transform.SetParent(book.transform, false);
            pages.SetActive(false);
            Func<string, TextMesh> text = name =>
            {
                var t = new GameObject(name).AddComponent<TextMesh>();
                t.transform.SetParent(pages.transform, false);
                return t;
            };
            Func<string, EconomyUIButton.ButtonFunction, EconomyUIButton> button = (name, what) =>
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
                g.name = name;
                g.transform.SetParent(pages.transform, false);
                var b = g.AddComponent<EconomyUIButton>();
                var t = new GameObject("text").AddComponent<TextMesh>();
                t.transform.SetParent(g.transform, false);
                Set(b, "buttonFunction", what);
                Set(b, "text", t);
                return b;
            };
            var rows = new EconomyUIButton[8];
            for (int i = 0; i < rows.Length; i++) rows[i] = button("goods button " + i, EconomyUIButton.ButtonFunction.goodsListButton);
            var islands = text("island names");
            islands.anchor = TextAnchor.UpperRight;
            Set(book, "ui", pages);
            Set(book, "buttonMaterials", new[] { "button", "button off", "button selected", "button in warehouse" }
                .Select(n => new Material(Shader.Find("Standard")) { name = n }).ToArray());
            Set(book, "goodsListButtons", rows);
            Set(book, "textGoodName", text("good name"));
            Set(book, "textIslandNames", islands);
            Set(book, "textPageNumber", text("page number"));
            Set(book, "textCurrency", text("currency"));
            Set(book, "buyButton", button("buy", EconomyUIButton.ButtonFunction.buy));
            Set(book, "sellButton", button("sell", EconomyUIButton.ButtonFunction.sell));
            button("page left", EconomyUIButton.ButtonFunction.pageLeft);
            button("page right", EconomyUIButton.ButtonFunction.pageRight);
            button("close", EconomyUIButton.ButtonFunction.closeUI);
            var bar = new GameObject("island highlight bar");
            bar.transform.SetParent(pages.transform, false);
            Set(book, "islandHighlightBar", bar.transform);
        }

        static void Set(object o, string field, object value)
        {
            o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value);
        }

        // An item prefab (out of the scene) at its save number.
        static GameObject Item<T>(GameObject[] dir, int index, string name, int value) where T : ShipItem
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            EngineLoop.MakePrefab(g);
            g.name = name;
            g.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
            var item = g.AddComponent<T>();
            item.name = name;
            item.value = value;
            g.AddComponent<SaveablePrefab>().prefabIndex = index;
            dir[index] = g;
            return g;
        }

        // A plain picture map: a foldable with its folded and unfolded meshes and an unfolded sheet.
        static void Map(GameObject[] dir)
        {
            var g = Item<ShipItemFoldable>(dir, MapItem, "map", 500);
            var sheet = GameObject.CreatePrimitive(PrimitiveType.Quad);
            sheet.name = "map sheet";
            sheet.transform.SetParent(g.transform, false);
            sheet.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "map paper" };
            var map = g.GetComponent<ShipItemFoldable>();
            map.foldedMesh = g.GetComponent<MeshFilter>().sharedMesh;
            map.unfoldedMesh = sheet.GetComponent<MeshFilter>().sharedMesh;
            map.unfoldedDetails = new[] { sheet };
        }
    }
}
