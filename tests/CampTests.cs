/*
 * Runs xUnit checks against the Tamarack camp that the plugin builds in an already started game
 * world, reaching its private fields and methods by name through Harmony's Traverse and
 * AccessTools. Each test drives the game by calling activation methods and stepping frames through
 * EngineLoop, then reads back game state such as GameState, PlayerNeeds, PlayerGold and the notice
 * board. All tests share that one world, so each saves what it changes and restores it in a
 * finally block. The tent tests also reset the purchase flag, the stove fields and the tent's
 * place, so later tests find the camp as built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TamarackIsland;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The Tamarack camp and its portable tent (issue 8: jobs C1-C9), on the host's started world.
    public class CampTests
    {
        /// <summary>
        /// xUnit makes a new instance of this class for every test, so this check runs before each
        /// one and stops a test early when the host has no plugin to work on.
        /// </summary>
        public CampTests() { Assert.NotNull(Host.Plugin); }

        /// <summary>
        /// Shorthand for the host's plugin, used to call its public camp and tent methods directly.
        /// </summary>
        static MartelloTowerPlugin P { get { return Host.Plugin; } }
        /// <summary>
        /// A fresh Traverse on each access, so every private field or method read by name goes to
        /// the live plugin at that moment.
        /// </summary>
        static Traverse Tr { get { return Traverse.Create(Host.Plugin); } }
        /// <summary>
        /// The camp's root transform, read from the plugin's private field; every Part lookup that
        /// is given no parent searches under it.
        /// </summary>
        static Transform CampRoot { get { return Tr.Field("_campRoot").GetValue<Transform>(); } }

        // The first object of that name under the camp (the camp's frames are its children).
        static Transform Part(string name, Transform under = null)
        {
            // Passing true includes inactive children, so hidden parts are found too; the search
            // also includes the root itself. First throws if no part has the name, which fails the
            // calling test there and then.
            return (under ?? CampRoot).GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        }

        // The game's notice board for the player, its notice cleared: the world's (made once if it has none, and kept, as
        // other tests read it).
        static NotificationUi NoteUi()
        {
            // Unity's overloaded null check also treats a destroyed board as missing; a board made
            // here is never destroyed, so later tests reuse it.
            if (NotificationUi.instance == null) new GameObject("notification ui").AddComponent<NotificationUi>();
            // Clearing the private notification field means Noted afterwards shows only what the
            // test itself caused.
            Traverse.Create(NotificationUi.instance).Field("notification").SetValue(null);
            return NotificationUi.instance;
        }
        /// <summary>
        /// Reads the board's private notification text, which is null until something posts a
        /// notice after NoteUi cleared it.
        /// </summary>
        static string Noted(NotificationUi ui) { return Traverse.Create(ui).Field("notification").GetValue<string>(); }

        /// <summary>
        /// Each call makes a new bare GameObject with the one component, which the caller must
        /// destroy, usually through Gone.
        /// </summary>
        static T Made<T>(string name) where T : Component { return new GameObject(name).AddComponent<T>(); }

        /// <summary>
        /// Destroys each component's whole GameObject at once rather than at the end of the frame;
        /// null entries, and components Unity already counts as destroyed, are skipped.
        /// </summary>
        static void Gone(params Component[] cs) { foreach (Component c in cs) if (c != null) UnityEngine.Object.DestroyImmediate(c.gameObject); }

        [Fact]
        public void CampC1_TheCampStandsWithItsCabinsPilesWellAndStore()
        {
            // The camp root must exist before its direct children are checked; camp.Cast lists
            // only first-level children, so each frame named below must sit directly under the
            // root.
            Transform camp = CampRoot;
            Assert.NotNull(camp);
            foreach (string frame in new[] { "store (Tamarack camp)", "office (Tamarack camp)", "bunkhouse - inn (Tamarack camp)", "bunkhouse - shut (Tamarack camp)",
                "lumber pile (Tamarack camp)", "log pile (Tamarack camp)", "public well (Tamarack camp)", "lantern before the trade office" })
                Assert.Contains(camp.Cast<Transform>(), t => t.name == frame);
            // The office cabin handed on to the trade office, and the store set out with the game's goods.
            var cabins = Tr.Field("_campCabin").GetValue<Dictionary<string, Transform>>();
            // The plugin's cabin table must hold the very same transform as the office frame, not
            // a copy.
            Assert.Same(Part("office (Tamarack camp)"), cabins["office"]);
            // The office's interior is searched for under the cabin taken from that table, so this
            // also shows the table entry holds the dressed cabin.
            Assert.NotNull(Part("studious office (r964)", cabins["office"]));
            // The store frame must carry a ShopItemSpawner under that place name among its
            // descendants.
            Assert.Contains(Part("store (Tamarack camp)").GetComponentsInChildren<ShopItemSpawner>(), s => s.name == "store place (trade good 10)");
        }

        [Fact]
        public void CampC1_TheCreeksWaterFlowsDownTheStreamAndHidesUnderwater()
        {
            // The creek's CampFlow component must share the plugin's creek material with its
            // renderer, and its mesh must have vertices.
            CampFlow flow = Part("creek water (Tamarack camp)").GetComponent<CampFlow>();
            Assert.NotNull(flow);
            Assert.Same(Tr.Field("_cCreek").GetValue<Material>(), flow.mat);
            Assert.Same(flow.mat, flow.rend.sharedMaterial);
            Assert.True(flow.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            // Two frames let the flow start before its texture offset is read, so the next change
            // is measured from a running state.
            EngineLoop.Frames(2);
            Vector2 was = flow.mat.mainTextureOffset;
            // One frame with a step of 0.5 must move the main texture offset, which shows the flow
            // scrolls the texture over time.
            EngineLoop.Frame(0.5f);
            Assert.NotEqual(was, flow.mat.mainTextureOffset);
            try
            {
                // Setting the game's underwater flag and stepping one frame must turn the creek's
                // renderer off.
                SwimEffects.isUnderwater = true;
                EngineLoop.Frames(1);
                Assert.False(flow.rend.enabled);
            }
            finally { SwimEffects.isUnderwater = false; EngineLoop.Frames(1); }
            // The finally block cleared the flag and stepped a frame, so the renderer must be back
            // on here; that shows the flow switches it both ways.
            Assert.True(flow.rend.enabled);
        }

        [Fact]
        public void CampC2_LanternsLightAtNightAndTheStovesBurnByTheirRule()
        {
            Sun sun = Sun.sun;
            // The sun's time and the game day are saved here and restored in finally, as the test
            // moves the clock.
            float was = sun.globalTime; int day = GameState.day;
            Light lantern = Part("lantern before the trade office").GetComponentInChildren<Light>(true);
            // The stove light is the inn's inside firelight, found under the inn's frame because
            // other cabins may hold parts of the same name.
            Light stove = Part("firelight (inside)", Part("bunkhouse - inn (Tamarack camp)")).GetComponent<Light>();
            try
            {
                // At noon (12) the lantern must be off after a few frames; at midnight (0) it must
                // be on.
                sun.globalTime = 12f;
                EngineLoop.Frames(3);
                Assert.False(lantern.enabled);
                sun.globalTime = 0f;
                EngineLoop.Frames(3);
                Assert.True(lantern.enabled);
                // The fixed stoves follow the keepers' rule: lit at night (or while snow lies).
                EngineLoop.Frame(2.5f);
                // KeeperOn is the rule's own answer, and the inn's stove light must agree with it.
                Assert.True(CampStoveBurn.KeeperOn());
                Assert.True(stove.enabled);
            }
            finally { sun.globalTime = was; GameState.day = day; EngineLoop.Frames(3); }
        }

        [Fact]
        public void CampC3_BunksBoardAndCotPutThePlayerToRest()
        {
            // A Sleep object is made for the span of this test and destroyed in finally, alongside
            // clearing the sleep and bed flags.
            var sleep = Made<Sleep>("sleep (test)");
            var ui = NoteUi();
            try
            {
                InnBunk bunk = Part("bunk (inn)").GetComponent<InnBunk>();
                // The first click only asks: the notice is set and the player must not be asleep
                // yet.
                bunk.OnActivate();
                Assert.Equal("Rest until dawn? Click the bunk again.", Noted(ui));
                Assert.False(GameState.sleeping);
                EngineLoop.Frames(30);
                // After thirty frames, a second click must put the player to sleep in the tavern.
                bunk.OnActivate();
                Assert.True(GameState.sleeping && GameState.sleepingInTavern);
                // Both flags are cleared between checks so the button and the cot are each seen
                // setting them on their own.
                GameState.sleeping = GameState.sleepingInTavern = false;

                Part("rest until morning (button)").GetComponent<InnRestButton>().OnActivate();
                Assert.True(GameState.sleeping && GameState.sleepingInTavern);
                GameState.sleeping = GameState.sleepingInTavern = false;

                // The cot does not set the sleep flags; it is checked through the game's in-bed
                // flag instead.
                Part("cot (bed)").GetComponent<CampBed>().OnActivate();
                Assert.True((bool)GameState.inBed);
            }
            finally { GameState.sleeping = GameState.sleepingInTavern = false; GameState.inBed = false; Gone(sleep); }
        }

        [Fact]
        public void CampC4_TheInnkeeperAndTheCookTalkInTurn()
        {
            var ui = NoteUi();
            Transform inn = Part("bunkhouse - inn (Tamarack camp)");
            // The keepers are the game's figures copied and dressed.
            Transform innkeeper = Part("Modular NPC (the Gold Rock innkeeper, in uniform)", inn);
            Assert.NotNull(Part("Modular NPC (the Oasis port's trade man, in uniform)", inn));
            // The innkeeper in his lieutenant's uniform, its coat scarlet, a tricorn on his head.
            SkinnedMeshRenderer coat = Part("Chr_Torso_Male_04 (Tamarack lieutenant coat)", innkeeper).GetComponent<SkinnedMeshRenderer>();
            // The coat's primary colour must be exactly this scarlet; the test compares the four
            // float channels directly.
            Assert.Equal(new Color(0.48f, 0.12f, 0.11f, 1f), coat.sharedMaterial.GetColor("_Color_Primary"));
            Assert.NotNull(Part("Tamarack uniform lieutenant coat front", innkeeper).GetComponent<SkinnedMeshRenderer>());
            Assert.NotNull(Part("Chr_Hips_Male_07", innkeeper));
            // The tricorn must hang from the head attachment bone so it follows the figure's head.
            Assert.Equal("Head_Attachment", Part("Tamarack tricorn", innkeeper).parent.name);
            CampTalk keeper = Part("ask the innkeeper", inn).GetComponent<CampTalk>();
            keeper.OnActivate();
            // The first greeting is kept so the second answer, given after thirty frames, can be
            // shown to differ from it.
            string first = Noted(ui);
            Assert.StartsWith("Welcome, sailor.", first);
            EngineLoop.Frames(30);
            keeper.OnActivate();
            Assert.NotEqual(first, Noted(ui));
            // The cook answers with its own opening line, which shows each talker keeps its own
            // lines.
            Part("ask the cook", inn).GetComponent<CampTalk>().OnActivate();
            Assert.StartsWith("Supper's on the stove.", Noted(ui));
        }

        [Fact]
        public void CampC5_TheCooksStewFillsThePlayer()
        {
            // Food and food debt are saved here and restored in finally.
            float food = PlayerNeeds.food, debt = PlayerNeeds.foodDebt;
            try
            {
                // Food starts low at 10 so the stew's effect is plain: one use must raise both
                // food and food debt to 100.
                PlayerNeeds.food = 10f;
                Transform stew = Part("the cook's stew");
                // The steam is looked for among the stew's siblings, inactive ones included, since
                // it sits beside the stew under the same parent.
                Assert.NotNull(stew.parent.GetComponentInChildren<StewSteam>(true));
                stew.GetComponent<StewButton>().OnActivate();
                Assert.Equal(100f, PlayerNeeds.food);
                Assert.Equal(100f, PlayerNeeds.foodDebt);
            }
            finally { PlayerNeeds.food = food; PlayerNeeds.foodDebt = debt; }
        }

        [Fact]
        public void CampC6_TheStoreSellsDearerAndClearsOtherModsPlacesOnItsStove()
        {
            Transform store = Part("store (Tamarack camp)");
            ShopItemSpawner goods = Part("store place (trade good 10)", store).GetComponent<ShopItemSpawner>();
            // The store's goods place starts with the camp's price multiplier of 1.25.
            Assert.Equal(1.25f, goods.priceMult);
            // Two frames let the spawner set out its item before one is looked for.
            EngineLoop.Frames(2);
            ShipItem good = goods.GetComponentInChildren<ShipItem>();
            Assert.NotNull(good);
            // Another mod's shop place set on the store's Tiny Stove is emptied and hidden.
            var spot = new GameObject("another mod's place").AddComponent<ShopItemSpawner>();
            try
            {
                spot.transform.SetParent(store, false);
                // It is set one unit above the store's stove spot, read from the plugin's private
                // field, so it lands on the stove.
                spot.transform.localPosition = Tr.Field("_campStoreStoveAt").GetValue<Vector3>() + Vector3.up;
                // Zeroing the time of the next sweep makes the store's clearing of stray places
                // due at once; twenty frames give it time to run and hide the spot.
                Tr.Field("_campStoreSpotsAt").SetValue(0f);
                EngineLoop.Frames(20);
                Assert.False(spot.gameObject.activeSelf);
            }
            finally { Gone(spot); }
        }

        [Fact]
        public void CampC6_TheStorePriceMultiplierScalesItsPlacesAndItsBulkGoods()
        {
            Transform store = Part("store (Tamarack camp)");
            ShopItemSpawner goods = Part("store place (trade good 10)", store).GetComponent<ShopItemSpawner>();
            ShopItemSpawner lamp = Part("store place (lantern M)", store).GetComponent<ShopItemSpawner>();
            EngineLoop.Frames(2);
            ShipItem good = goods.GetComponentInChildren<ShipItem>(), lantern = lamp.GetComponentInChildren<ShipItem>();
            // The camp's keeper is checked against a plain keeper made here, which gives the
            // game's own prices for comparison.
            Shopkeeper keeper = store.GetComponentInChildren<Shopkeeper>();
            var plain = Made<Shopkeeper>("a plain keeper (test)");
            // The config entry for the store multiplier; the finally block sets it back to 1.25 so
            // later tests see the built price.
            var mult = Tr.Field("_campStoreMult").GetValue<BepInEx.Configuration.ConfigEntry<float>>();
            try
            {
                // Bulk goods are made dearer by the keeper's mark (the game's price patched); others are not.
                Assert.Equal(Mathf.RoundToInt(good.value * 0.5f * 1.25f), keeper.GetPrice(good));
                // The lantern is not a bulk good, so the camp keeper must ask what the plain
                // keeper asks.
                Assert.Equal(plain.GetPrice(lantern), keeper.GetPrice(lantern));
                // Changing the config must reach both store places at once, and doubles the bulk
                // good's price against the plain keeper.
                mult.Value = 2f;
                Assert.Equal(2f, goods.priceMult);
                Assert.Equal(2f, lamp.priceMult);
                Assert.Equal(plain.GetPrice(good) * 2, keeper.GetPrice(good));
            }
            finally { mult.Value = 1.25f; Gone(plain); }
            // After the finally block put the setting back, the place must follow it back to 1.25,
            // which shows the link runs both ways.
            Assert.Equal(1.25f, goods.priceMult);
        }

        // The tent's sale entry and its purchase state, put back after a test.
        static PurchasableBoat TentSale { get { return Tr.Field("_ctPb").GetValue<PurchasableBoat>(); } }
        /// <summary>
        /// Clears the private purchased flag and steps two frames so the camp puts its sale state
        /// back, including the for-sale board.
        /// </summary>
        static void Unbuy() { Traverse.Create(TentSale).Field("purchased").SetValue(false); EngineLoop.Frames(2); }

        [Fact]
        public void CampC7_BuyingTheTentAtItsBoardOpensItsFlaps()
        {
            // This purse slot is saved here and restored in finally.
            int gold = PlayerGold.currency[3];
            PurchasableBoat pb = TentSale;
            // Its save entry holds the tent's number in the game's save table.
            Assert.Same(pb.GetComponent<SaveableObject>(), SaveLoadManager.instance.GetCurrentObjects()[1254]);
            Transform tent = Part("wall tent - sale (Tamarack camp)");
            Transform board = Part("for sale board", tent);
            TowerLeaf.Group flaps = TowerLeaf.Groups["tent.flap"];
            try
            {
                // Locked, its flaps are pushed shut again.
                flaps.atOther = true;
                EngineLoop.Frame();
                Assert.False(flaps.atOther);
                // With 100 in the purse, buying at the tent's price of 75 must leave 25 and hide
                // the sale board.
                PlayerGold.currency[3] = 100;
                board.GetComponentInChildren<TowerSaleSign>().OnActivate(null);
                Assert.True(pb.isPurchased());
                Assert.Equal(25, PlayerGold.currency[3]);
                Assert.False(board.gameObject.activeSelf);
                // Once bought, the flaps must stay open through a hundred frames, and the flap
                // ties must be showing.
                flaps.atOther = true;
                EngineLoop.Frames(100);
                Assert.True(flaps.atOther);
                Assert.True(Part("flap ties", tent).gameObject.activeSelf);
            }
            finally { flaps.atOther = false; PlayerGold.currency[3] = gold; Unbuy(); }
            // Unbuy in finally put the purchase back, so the board must be showing again.
            Assert.True(board.gameObject.activeSelf);
        }

        [Fact]
        public void CampC7_TheTentAsksItsPriceInGold()
        {
            var ui = NoteUi();
            int gold = PlayerGold.currency[3];
            try
            {
                // The sale entry's price must follow the plugin's price setting, which stands at
                // 75 here.
                Assert.Equal(Tr.Field("_ctPrice").GetValue<BepInEx.Configuration.ConfigEntry<int>>().Value, TentSale.price);
                Assert.Equal(75, TentSale.price);
                // At 74 the purchase must be refused with the notice and nothing taken; at exactly
                // 75 it must succeed and leave 0.
                PlayerGold.currency[3] = 74;
                P.CampTentBuy();
                Assert.False(TentSale.isPurchased());
                Assert.Equal(74, PlayerGold.currency[3]);
                Assert.Equal("Not enough gold", Noted(ui));
                PlayerGold.currency[3] = 75;
                P.CampTentBuy();
                Assert.True(TentSale.isPurchased());
                Assert.Equal(0, PlayerGold.currency[3]);
            }
            finally { PlayerGold.currency[3] = gold; Unbuy(); }
        }

        // A live copy of one of the game's items, bought.
        static ShipItem Bought(int number)
        {
            // A fresh copy of the game's item under that prefab index, with its ShipItem taken;
            // the caller destroys it, or the game consumes it.
            ShipItem si = UnityEngine.Object.Instantiate(PrefabsDirectory.instance.directory[number]).GetComponent<ShipItem>();
            // Marked as sold so the game counts it as the player's and not as shop stock.
            si.sold = true;
            return si;
        }

        [Fact]
        public void CampC8_TheTentStoveTakesLogsCooksAndKeepsItsFireInTheSave()
        {
            Transform stoveT = Part("Tiny Stove (the tent's own)");
            CampTentStove stove = stoveT.GetComponent<CampTentStove>();
            CampTentStoveButton button = stoveT.GetComponentInChildren<CampTentStoveButton>();
            // A CookableFood component is added to this item so it can sit in the stove's cooking
            // slot.
            var food = Bought(42);
            CookableFood cf = food.gameObject.AddComponent<CookableFood>();
            try
            {
                // The tent is marked bought first, since a locked stove takes nothing.
                Traverse.Create(TentSale).Field("purchased").SetValue(true);
                ShipItem log = Bought(40);
                // Clicking the stove's button with the log must accept it and raise the stove's
                // count to one.
                Assert.True(button.OnItemClick(log));
                Assert.Equal(1, stove.Logs);
                EngineLoop.Frames(2);
                // Unity's null check shows the log's object was destroyed within two frames once
                // the stove took it.
                Assert.True(log == null);
                // A click with the food must place that same CookableFood in the stove's slot, and
                // ten frames of the one burning log must give it some heat.
                Assert.True(button.OnItemClick(food));
                Assert.Same(cf, stove.slot.currentFood);
                EngineLoop.Frames(10);
                Assert.True(cf.GetCurrentHeat() > 0f);
                // Kept with the save as "logs;burnt", and read back after a load.
                Traverse.Create(stove).Field("_nextKeep").SetValue(0f);
                EngineLoop.Frame();
                // The entry is "logs;burnt", so one log shows as text starting with "1;".
                Assert.StartsWith("1;", GameState.modData["MartelloTower.Tent.Stove"]);
                // A hand-written entry of two logs with 1.5 burnt is read back through the private
                // Restore method, and the stove must then hold 2.
                GameState.modData["MartelloTower.Tent.Stove"] = "2;1.5";
                Traverse.Create(stove).Method("Restore").GetValue();
                Assert.Equal(2, stove.Logs);
            }
            finally
            {
                // The food is taken out of the cooker before its object is destroyed, and the
                // stove's logs and keep time are zeroed so later tests find it empty.
                cf.TakeOutOfCooker();
                Gone(food);
                Traverse.Create(stove).Field("_logs").SetValue(0);
                Traverse.Create(stove).Field("_nextKeep").SetValue(0f);
                Unbuy();
            }
        }

        [Fact]
        public void CampC8_TheTentStoveHoldsThreeLogsEachBurningThreeGameHours()
        {
            Transform stoveT = Part("Tiny Stove (the tent's own)");
            CampTentStove stove = stoveT.GetComponent<CampTentStove>();
            var ui = NoteUi();
            Sun sun = Sun.sun;
            float was = sun.globalTime; int day = GameState.day;
            var logs = new List<ShipItem>();
            try
            {
                // Locked (for sale), it takes nothing.
                logs.Add(Bought(40));
                // While the tent is for sale, the first log is refused with a notice; that log is
                // not offered again.
                Assert.False(stove.TryAddLog(logs[0]));
                Assert.Equal("Buy the tent first.", Noted(ui));
                Traverse.Create(TentSale).Field("purchased").SetValue(true);
                for (int i = 0; i < 4; i++) logs.Add(Bought(40));
                // Of four more logs, the first three fit and the fourth is refused, so the stove
                // holds at most three.
                Assert.Equal(new[] { true, true, true, false }, logs.Skip(1).Select(l => stove.TryAddLog(l)).ToArray());
                Assert.Equal("The stove is full.", Noted(ui));
                Assert.Equal(3, stove.Logs);
                // One frame before moving the clock, so the next burn is measured from this point.
                EngineLoop.Frame();
                // Three and a half game hours burn one log, and half an hour of the next.
                sun.globalTime += 3.5f;
                EngineLoop.Frame();
                Assert.Equal(2, stove.Logs);
                Assert.InRange(Traverse.Create(stove).Field("_burnt").GetValue<float>(), 0.49f, 0.52f);
            }
            finally
            {
                // The clock and day are put back, the bought logs destroyed, and the stove's logs
                // and keep time zeroed before the tent is unbought.
                sun.globalTime = was; GameState.day = day;
                Gone(logs.ToArray());
                Traverse.Create(stove).Field("_logs").SetValue(0);
                Traverse.Create(stove).Field("_nextKeep").SetValue(0f);
                Unbuy();
            }
        }

        // The tent's place, as saved and as it stands; put back to the camp's own place after a test.
        static string PlaceText { get { return Tr.Method("TentPlaceText").GetValue<string>(); } }
        /// <summary>
        /// Parses save text into the tent's place and answers whether it was well formed.
        /// </summary>
        static bool PlaceRead(string s) { return Tr.Method("TentPlaceRead", s).GetValue<bool>(); }
        static void BackToCamp()
        {
            // Empty text is the camp's own place; writing it removes the save entry, and the place
            // entry call with some frames lets the tent stand again before the next test.
            PlaceRead("");
            Tr.Method("TentPlaceWrite").GetValue();
            P.TentPlaceEntry();
            EngineLoop.Frames(3, 1f);
        }

        [Theory]
        [InlineData("dk;1.5;2;-3.25;45", "dk;1.5;2;-3.25;45", true)]
        [InlineData("isl;15;1;2;3;90", "isl;15;1;2;3;90", true)]
        [InlineData("packed", "packed", true)]
        [InlineData("", "", true)]
        [InlineData("dk;1;2", "", false)]
        [InlineData("isl;x;1;2;3;4", "", false)]
        [InlineData("somewhere", "", false)]
        public void CampC9_TheTentsPlaceIsReadAndWrittenAsSaveText(string saved, string back, bool ok)
        {
            try
            {
                Assert.Equal(ok, PlaceRead(saved));
                Assert.Equal(back, PlaceText);
                Tr.Method("TentPlaceWrite").GetValue();
                string entry;
                // Writing stores the place under the save key only when its text is not empty;
                // empty text leaves no entry at all.
                Assert.Equal(back.Length > 0, GameState.modData.TryGetValue("MartelloTower.Tent.Place", out entry));
                if (back.Length > 0) Assert.Equal(back, entry);
            }
            finally { PlaceRead(""); Tr.Method("TentPlaceWrite").GetValue(); }
        }

        [Fact]
        public void CampC9_ThePitchCheckRefusesWaterCabinsAndNoLand()
        {
            // The pitch check is private and takes a position, a rotation and two floats; it
            // answers null where the tent may stand, or the reason it may not.
            Func<Vector3, string> check = at =>
            {
                var args = new object[] { at, Quaternion.identity, 0f, 0f };
                return (string)AccessTools.Method(typeof(MartelloTowerPlugin), "TentPitchCheck").Invoke(P, args);
            };
            // The store's own position is refused as too steep.
            Assert.Equal("Too steep here.", check(Part("store (Tamarack camp)").position));
            RaycastHit shore;
            // A ray cast down from a point behind the camp finds the shore, which must be refused
            // as too close to the water.
            Physics.Raycast(CampRoot.TransformPoint(new Vector3(0f, 200f, -300f)), Vector3.down, out shore, 400f);
            Assert.Equal("Too close to the water.", check(shore.point));
            // A point 5000 units from the world's reference point must be refused for having too
            // little land.
            Assert.Equal("Not enough land here for the tent.", check(Host.World.dalkeyAt + new Vector3(0f, 0f, 5000f)));
            // Level open ground takes it, until something stands there.
            RaycastHit level;
            // A ray cast down on the open ground west of the camp finds a spot that passes.
            Physics.Raycast(CampRoot.TransformPoint(new Vector3(-90f, 200f, 48f)), Vector3.down, out level, 400f);
            Assert.Null(check(level.point));
            // A plain cube set just beside that spot must block it, and the refusal names the
            // blocking object.
            GameObject crate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            try
            {
                crate.transform.position = level.point + new Vector3(1f, 1f, 1f);
                Assert.Equal("Something is in the way here (Cube).", check(level.point));
            }
            finally { UnityEngine.Object.DestroyImmediate(crate); }
        }

        // The chest in hand, the player on level ground west of the camp, looking south at the ground 4 m on: the use key
        // starts the placing, and the game shows the hold text each frame it is held.
        static void HoldToPitch(ShipItem chest, GoPointer hand, LookUI look)
        {
            // Both sides of the hold are set: the hand holds the chest and the chest knows its
            // holder.
            hand.heldItem = chest; chest.held = hand;
            RaycastHit ground;
            Physics.Raycast(CampRoot.TransformPoint(new Vector3(-90f, 200f, 50f)), Vector3.down, out ground, 400f);
            // The player stands half a unit up and four units north of the ground point, turned to
            // look south toward it.
            Host.World.player.transform.position = ground.point + new Vector3(0f, 0.5f, 4f);
            Host.World.player.transform.rotation = Quaternion.LookRotation(Vector3.back);
            Transform cam = Host.World.camera.transform;
            // The camera is turned at the ground point so the placing aims there.
            cam.rotation = Quaternion.LookRotation(ground.point - cam.position);
            // The first use of the chest starts the placing; twenty frames with the hold text
            // shown let the ghost follow the aim.
            chest.OnAltActivate();
            for (int i = 0; i < 20; i++) { look.ShowHoldText(chest); EngineLoop.Frame(); }
        }

        // The player and the camera as they stood, the notice board, a look ui and a hand, for a test that pitches the
        // tent from its chest; Done puts the player and camera back and takes the look ui and hand away.
        sealed class Pitching
        {
            /// <summary>
            /// The player and camera transforms are taken when the object is made, before the
            /// constructor body saves their position and rotations.
            /// </summary>
            readonly Transform player = Host.World.player.transform, cam = Host.World.camera.transform;
            readonly Vector3 stood; readonly Quaternion faced, looked;
            /// <summary>
            /// The notice board is made or cleared once for the test; Done leaves it in place,
            /// since other tests read it.
            /// </summary>
            internal readonly NotificationUi ui = NoteUi();
            internal readonly LookUI look = Made<LookUI>("look ui (test)");
            internal readonly GoPointer hand = Made<GoPointer>("hand (test)");
            /// <summary>
            /// The camera's local rotation is saved, since HoldToPitch turns the camera itself.
            /// </summary>
            internal Pitching() { stood = player.position; faced = player.rotation; looked = cam.localRotation; }
            internal void Done() { player.position = stood; player.rotation = faced; cam.localRotation = looked; Gone(look, hand); }
        }

        [Fact]
        public void CampC9_ThePackedTentIsPitchedFromItsChestWithThePlacingGhost()
        {
            // The chest's prefab must carry the tent's package mark.
            GameObject chestPrefab = PrefabsDirectory.instance.directory[32757];
            Assert.NotNull(chestPrefab.GetComponent<TentPackageMark>());
            Transform tent = Part("wall tent - sale (Tamarack camp)");
            var at = new Pitching();
            ShipItem chest = null;
            try
            {
                // Packed (as a save has it): the tent comes down.
                PlaceRead("packed");
                Tr.Method("TentPlaceWrite").GetValue();
                EngineLoop.Frames(2);
                Assert.True(tent == null);
                chest = Bought(32757);
                HoldToPitch(chest, at.hand, at.look);
                // The placing ghost is the plugin's private object, which must exist and show
                // while the chest is held.
                GameObject ghost = Tr.Field("_tgGo").GetValue<GameObject>();
                Assert.NotNull(ghost);
                Assert.Equal("Use it again to pitch your tent here.", chest.lookText);
                Assert.True(ghost.activeSelf);
                // A second use pitches the tent: the notice is given and the place becomes a deck
                // place, both in memory and in the save entry.
                chest.OnAltActivate();
                Assert.Equal("Your tent is pitched.", Noted(at.ui));
                Assert.StartsWith("dk;", PlaceText);
                Assert.StartsWith("dk;", GameState.modData["MartelloTower.Tent.Place"]);
                EngineLoop.Frames(3);
                // Within three frames the chest is consumed and the ghost hidden, and the plugin
                // holds a tent again.
                Assert.True(chest == null);
                Assert.False(ghost.activeSelf);
                Assert.NotNull(Tr.Field("_ctTent").GetValue<Transform>());
            }
            finally
            {
                if (chest != null) Gone(chest);
                at.Done();
                // The chest is destroyed if it still exists, the player and camera are put back,
                // and the camp's tent is restored.
                BackToCamp();
            }
            // After BackToCamp the plugin's tent must be the camp's sale tent again, by its name.
            Assert.Equal("wall tent - sale (Tamarack camp)", Tr.Field("_ctTent").GetValue<Transform>().name);
        }

        [Fact]
        public void CampC9_TheBoughtTentIsPackedIntoItsChestByItsFlapAndPitchedFromIt()
        {
            Transform tent = Part("wall tent - sale (Tamarack camp)");
            TowerLeaf flap = Part("tent flap", tent).GetComponent<TowerLeaf>();
            int gold = PlayerGold.currency[3];
            var at = new Pitching();
            ShipItem chest = null;
            try
            {
                // For sale, the use key on its flap packs nothing.
                flap.OnAltActivate(null);
                Assert.Equal("Buy the tent first.", Noted(at.ui));
                Assert.Equal("", PlaceText);
                // Buying at exactly 75 lets the flap pack the tent, which writes "packed" to the
                // save.
                PlayerGold.currency[3] = 75;
                P.CampTentBuy();
                flap.OnAltActivate(null);
                Assert.Equal("Your tent is packed in its chest.", Noted(at.ui));
                Assert.Equal("packed", GameState.modData["MartelloTower.Tent.Place"]);
                // Its chest is the player's, in the save, and the tent is down.
                chest = SaveLoadManager.instance.GetCurrentPrefabs().Last(p => p.prefabIndex == 32757).GetComponent<ShipItem>();
                Assert.NotNull(chest.GetComponent<TentPackageMark>());
                Assert.True(chest.sold);
                EngineLoop.Frames(2);
                Assert.True(tent == null);
                // Packing a second time is refused with its own notice.
                P.TentPack();
                Assert.Equal("Your tent is packed already.", Noted(at.ui));
                // The chest made by packing is pitched the same way as one bought, giving a deck
                // place and consuming the chest.
                HoldToPitch(chest, at.hand, at.look);
                chest.OnAltActivate();
                Assert.Equal("Your tent is pitched.", Noted(at.ui));
                Assert.StartsWith("dk;", PlaceText);
                EngineLoop.Frames(3);
                Assert.True(chest == null);
            }
            finally
            {
                if (chest != null) Gone(chest);
                PlayerGold.currency[3] = gold;
                at.Done();
                // The purse is put back and the tent unbought before the camp's tent is restored.
                Unbuy();
                BackToCamp();
            }
            Assert.Equal("wall tent - sale (Tamarack camp)", Tr.Field("_ctTent").GetValue<Transform>().name);
        }

        [Fact]
        public void CampC9_ALostChestPutsTheTentBackInTheCamp()
        {
            try
            {
                // Packed after a load, with no chest anywhere in the game.
                P.TentPlaceFromSave(new Dictionary<string, string> { { "MartelloTower.Tent.Place", "packed" } }, "a test's save");
                Assert.Equal("packed", PlaceText);
                // The recovery's load epoch is set to the current one, its settle time backdated
                // 31 seconds and its next check time zeroed, so it can act within the next two
                // frames.
                Tr.Field("_tcrEpoch").SetValue(TowerFireplace.LoadEpoch);
                Tr.Field("_tcrSettled").SetValue(Time.time - 31f);
                Tr.Field("_tcrNext").SetValue(0f);
                EngineLoop.Frames(2);
                // The recovery puts the tent's place back to the camp's own and removes the save
                // entry.
                Assert.Equal("", PlaceText);
                Assert.False(GameState.modData.ContainsKey("MartelloTower.Tent.Place"));
            }
            finally { BackToCamp(); }
            // After BackToCamp the plugin must hold a tent again.
            Assert.NotNull(Tr.Field("_ctTent").GetValue<Transform>());
        }
    }
}
