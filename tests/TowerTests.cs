/*
 * Exercises the lighthouse's parts through the running plug-in. Each test finds a part under the
 * built lighthouse and drives it through its click methods, the game clock, mod save entries or
 * frames. It then asserts on the objects, the note line and the saved text. All tests share one
 * world through Host and run one at a time, so each try/finally puts back the clock, the player's
 * place, the save entries and the config values it changed, and runs frames so the plug-in settles
 * before the next test. Private plug-in state is read and written through Harmony's Traverse by
 * field name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using BepInEx.Configuration;
using HarmonyLib;
using TamarackIsland;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The lighthouses' and towers' jobs (issue 7, L1-L10), through the plug-in as the start joins them.
    public class TowerTests
    {
        /// <summary>
        /// Going through Host.Plugin means the first test to touch P builds the world and starts
        /// the game.
        /// </summary>
        static MartelloTowerPlugin P => Host.Plugin;
        /// <summary>
        /// Reads a private field of the plug-in by name, so these strings must keep matching the
        /// plug-in's field names.
        /// </summary>
        static T Field<T>(string name) => Traverse.Create(P).Field(name).GetValue<T>();
        /// <summary>
        /// Looked up fresh on each use, because a rebuild replaces _lhGo and a transform kept from
        /// before would belong to the torn-down lighthouse.
        /// </summary>
        static Transform Light1 => Field<GameObject>("_lhGo").transform.Find("Light 1 (the last island)");
        /// <summary>
        /// The true argument includes inactive children, so parts switched off by day or by stowing
        /// are still found; First throws when nothing matches.
        /// </summary>
        static T In<T>(Func<T, bool> pick) where T : Component => Light1.GetComponentsInChildren<T>(true).First(pick);

        // The game's note line; the example world has none, so one is put up as the game has it.
        static string Noted()
        {
            // The next line reads the static instance, so a note UI object is made first when none
            // exists.
            if (NotificationUi.instance == null) new GameObject("notification ui").AddComponent<NotificationUi>();
            return Traverse.Create(NotificationUi.instance).Field("notification").GetValue<string>();
        }
        /// <summary>
        /// Calls Noted first so the note UI exists before its text is cleared; clearing it means a
        /// later read shows only the note from the action under test.
        /// </summary>
        static void ClearNote() { Noted(); Traverse.Create(NotificationUi.instance).Field("notification").SetValue(null); }

        /// <summary>
        /// Angle in degrees between two rotations: the absolute dot product of unit quaternions is
        /// the cosine of half the angle, clamped to 1 against rounding. Equal rotations give 0; a
        /// quarter turn about one axis gives a dot of about 0.707, hence 2 × 45 = 90 degrees.
        /// </summary>
        static float Turn(Quaternion a, Quaternion b) => 2f * Mathf.Acos(Mathf.Min(1f, Mathf.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w))) * Mathf.Rad2Deg;

        static bool FramesUntil(Func<bool> done, int max = 900)
        {
            // Stops as soon as the condition holds or max frames have run. The check after the
            // loop counts a condition met on the last frame, and a time-out returns false rather
            // than throwing.
            for (int i = 0; i < max && !done(); i++) EngineLoop.Frame();
            return done();
        }

        static void PutPlayerFeet(Vector3 feet)
        {
            CharacterController cc = Refs.charController;
            // The feet are the bottom of the capsule, the world centre less half the height. The
            // whole transform is shifted by the gap between the wanted and the current feet; for
            // example, a centre at y 1 and a height of 2 put the feet at y 0.
            cc.transform.position += feet - (cc.transform.TransformPoint(cc.center) - Vector3.up * (cc.height * 0.5f));
        }

        static Vector3 PlayerFeet()
        {
            CharacterController cc = Refs.charController;
            // Uses the same formula as PutPlayerFeet, so a position set there reads back
            // unchanged.
            return cc.transform.TransformPoint(cc.center) - Vector3.up * (cc.height * 0.5f);
        }

        [Fact]
        public void TowersL1L2TheLighthouseStandsAndIsBuiltAgainWhenItsLanternKindChanges()
        {
            Assert.NotNull(Light1);
            Assert.NotNull(Light1.Find("lantern/lamp stand"));
            // Setting this config entry's value is what makes the plug-in rebuild the lighthouse.
            ConfigEntry<LhKind> kind = Field<ConfigEntry<LhKind>>("_lhKind");
            Transform before = Light1;
            try
            {
                kind.Value = LhKind.Fire;
                // Comparing with before keeps the wait from ending on the old lighthouse before it
                // has been torn down.
                Assert.True(FramesUntil(() => Field<GameObject>("_lhGo") != null && Light1 != null && Light1 != before));
                // The fire's lantern: a brazier with coals and the Oasis flame.
                Assert.NotNull(Light1.Find("lantern/brazier"));
                Assert.NotNull(Light1.Find("lantern/coals"));
            }
            finally
            {
                // Taken inside finally so the wait below can tell the rebuilt lamp lighthouse from
                // the fire one.
                Transform fire = Light1;
                kind.Value = LhKind.Lamp;
                FramesUntil(() => Field<GameObject>("_lhGo") != null && Light1 != null && Light1 != fire);
            }
            Assert.NotNull(Light1.Find("lantern/lamp stand"));
        }

        [Fact]
        public void TowersL2TheLanternLightsAtNightWithItsBeamsHaloAndFarGlow()
        {
            float was = Sun.sun.globalTime;
            try
            {
                // Noon; one frame lets the lantern read the clock before its lamp and beams are
                // checked off.
                Sun.sun.globalTime = 12f;
                EngineLoop.Frame();
                Light lamp = In<Light>(l => l.name == "lighthouse light");
                Assert.False(lamp.enabled);
                Assert.False(Light1.Find("lantern/lighthouse beams").gameObject.activeSelf);
                // Night; the test allows two frames for the lantern to switch on.
                Sun.sun.globalTime = 23f;
                EngineLoop.Frames(2);
                Assert.True(lamp.enabled);
                Transform beams = Light1.Find("lantern/lighthouse beams");
                Assert.True(beams.gameObject.activeSelf);
                // Local rotation is used so the beams' own spin is measured apart from the tower's
                // placement; after 30 frames it must have changed.
                Quaternion turn = beams.localRotation;
                EngineLoop.Frames(30);
                Assert.NotEqual(turn, beams.localRotation);
                // The game's halo light copied onto the lantern, and the far glow shown from the player's place.
                Assert.True(In<Light>(l => l.name == "lighthouse halo light").enabled);
                // Objects of the same name that carry LighthouseHalo are skipped, so the glow
                // checked is the one without that component.
                GameObject glow = GameObject.FindObjectsOfType<Transform>().First(t => t.name == "lighthouse far glow" && t.GetComponent<LighthouseHalo>() == null).gameObject;
                Assert.True(glow.GetComponent<Renderer>().enabled);
                Assert.Contains(GameObject.FindObjectsOfType<Transform>(), t => t.name == "beacon flash");
            }
            finally
            {
                // The clock is put back and a frame run, so the lantern returns to its state from
                // before the test.
                Sun.sun.globalTime = was;
                EngineLoop.Frame();
            }
        }

        [Fact]
        public void TowersL3TheLandingLadderClimbsStowsLetsDownAndComesBackFromTheSave()
        {
            TowerLadder ladder = In<TowerLadder>(l => l.name == "landing ladder (click to climb)");
            // The stowed form is matched to this ladder by sharing its rig.
            TowerLadderStowed stowed = In<TowerLadderStowed>(l => l.rig == ladder.rig);
            const string key = "MartelloTower.Ladder.lh1.landing";
            Vector3 was = Refs.charController.transform.position;
            // The look UI is built here and its private controls text set, so ShowLookText writes
            // hints the test can read.
            var hints = new GameObject("look ui").AddComponent<LookUI>();
            var controls = new GameObject("controls text").AddComponent<TextMesh>();
            Traverse.Create(hints).Field("controlsText").SetValue(controls);
            try
            {
                // From the bottom only climb is offered, and a stow click gives a note and leaves
                // the ladder down.
                PutPlayerFeet(ladder.tower.TransformPoint(ladder.bottomLocal));
                hints.ShowLookText(ladder);
                Assert.Equal("climb\n", controls.text);
                ClearNote();
                ladder.OnAltActivate(null);
                Assert.Equal("The ladder is stowed from the top.", Noted());
                Assert.False(ladder.rig.isStowed);

                // Ending the climb from the bottom puts the feet 0.05 above the top point, checked
                // within 0.01.
                ladder.OnUnactivate(null);
                Assert.True(Vector3.Distance(PlayerFeet(), ladder.tower.TransformPoint(ladder.topLocal) + Vector3.up * 0.05f) < 0.01f);
                hints.ShowLookText(ladder);
                Assert.Equal("climb\nstow", controls.text);
                ladder.OnAltActivate(null);
                Assert.True(ladder.rig.isStowed);
                // Stowing is written to the save at once under the ladder's key.
                Assert.Equal("stowed", GameState.modData[key]);
                hints.ShowLookText(stowed);
                Assert.Equal("let down\nlet down", controls.text);

                // Letting the ladder down also records its landing hatch as open under the hatch's
                // own key.
                stowed.OnActivate(null);
                Assert.False(ladder.rig.isStowed);
                Assert.Equal("down", GameState.modData[key]);
                Assert.Equal("open", GameState.modData["MartelloTower.Hatch.lh.1.hatch.landing"]);
                // From the top, ending the climb now sets the player 0.05 above the bottom point.
                ladder.OnUnactivate(null);
                Assert.True(Vector3.Distance(PlayerFeet(), ladder.tower.TransformPoint(ladder.bottomLocal) + Vector3.up * 0.05f) < 0.01f);

                // After a load the keeper puts the ladder as the save has it (seen from away: standing
                // under a stowed ladder lets it down).
                Refs.charController.transform.position = was;
                // The player is moved away first, then LoadEpoch is raised so that on the next
                // frame the ladder reads its save entry again, as after a load.
                GameState.modData[key] = "stowed";
                TowerFireplace.LoadEpoch++;
                EngineLoop.Frame();
                Assert.True(ladder.rig.isStowed);
                Assert.False(ladder.rig.down.activeSelf);
            }
            finally
            {
                // Restores the lowered state through the same load path, so the ladder ends the
                // test down.
                GameState.modData[key] = "down";
                TowerFireplace.LoadEpoch++;
                EngineLoop.Frame();
                Refs.charController.transform.position = was;
                UnityEngine.Object.Destroy(hints.gameObject);
                UnityEngine.Object.Destroy(controls.gameObject);
                EngineLoop.Frame();
            }
            Assert.False(ladder.rig.isStowed);

            // With no hatch entry, the hatch is recorded as the lowered ladder leaves it: open.
            TowerLeaf.Group hatch = TowerLeaf.Groups[ladder.rig.trapGroup];
            // With the hatch set shut and its entry removed, the load falls back on the lowered
            // ladder: the hatch is opened and "open" is written again.
            hatch.atOther = false;
            GameState.modData.Remove("MartelloTower.Hatch.lh.1.hatch.landing");
            TowerFireplace.LoadEpoch++;
            EngineLoop.Frame();
            Assert.True(hatch.atOther);
            Assert.Equal("open", GameState.modData["MartelloTower.Hatch.lh.1.hatch.landing"]);
        }

        [Fact]
        public void TowersL4ALeafSwingsOnAClickAndTheMainDoorHoldsWhileForSale()
        {
            TowerLeaf door = In<TowerLeaf>(l => l.group == "lh.1.door.main");
            // Picks any other lighthouse leaf that is neither the main door nor a ladder's trap,
            // so its swing is not tied to a ladder.
            TowerLeaf leaf = In<TowerLeaf>(l => l.group != null && l.group.StartsWith("lh.1.") && l.group != door.group && !LadderRig.ByTrap.ContainsKey(l.group));
            TowerLeaf.Group g = TowerLeaf.Groups[leaf.group];
            bool start = g.atOther;
            try
            {
                // The lighthouse counts as locked while unbought, so clicking the main door leaves
                // it shut and gives a note starting with Locked.
                Assert.True(P.LhLocked);
                ClearNote();
                door.OnActivate(null);
                Assert.False(TowerLeaf.Groups[door.group].atOther);
                Assert.StartsWith("Locked.", Noted());

                Quaternion home = g.hinges[0].localRotation;
                // One click flips the group's state and writes "open" or "shut" under
                // "MartelloTower.Leaf." plus the group name.
                leaf.OnActivate(null);
                Assert.Equal(!start, g.atOther);
                Assert.Equal(!start ? "open" : "shut", GameState.modData["MartelloTower.Leaf." + leaf.group]);
                // After 90 frames the first hinge must be within 0.1 degree of its target and more
                // than 10 degrees from where it began.
                EngineLoop.Frames(90);
                Assert.True(Turn(g.atOther ? g.other[0] : g.home[0], g.hinges[0].localRotation) < 0.1f);
                Assert.True(Turn(home, g.hinges[0].localRotation) > 10f);
            }
            finally
            {
                // Clicks again only when the state was flipped, so the leaf ends as it started.
                if (g.atOther != start) { leaf.OnActivate(null); }
                EngineLoop.Frames(90);
            }
        }

        [Fact]
        public void TowersL5TheLighthouseIsBoughtAtItsBoardForItsPriceInGold()
        {
            PurchasableBoat pb = Field<PurchasableBoat>("_lhPb");
            GameObject sign = Field<GameObject>("_lhSign");
            TowerSaleSign board = sign.GetComponentInChildren<TowerSaleSign>();
            // The estate's save object must carry this scene index and also be the one registered
            // in the game's current objects at that index.
            Assert.Equal(1252, Field<GameObject>("_lhEstGo").GetComponent<SaveableObject>().sceneIndex);
            Assert.Same(Field<GameObject>("_lhEstGo").GetComponent<SaveableObject>(), SaveLoadManager.instance.GetCurrentObjects()[1252]);
            try
            {
                // One gold short: refused.
                PlayerGold.currency[3] = pb.price - 1;
                ClearNote();
                board.OnActivate(null);
                Assert.False(pb.isPurchased());
                Assert.Equal("Not enough gold", Noted());
                Assert.Equal(pb.price - 1, PlayerGold.currency[3]);
                // The price exactly: bought, the board down and the door free.
                PlayerGold.currency[3] = pb.price;
                board.OnActivate(null);
                Assert.True(pb.isPurchased());
                Assert.Equal(0, PlayerGold.currency[3]);
                Assert.False(sign.activeSelf);
                Assert.False(P.LhLocked);
                board.OnActivate(null);
                Assert.Equal(0, PlayerGold.currency[3]);
            }
            finally
            {
                // The private purchased flag is cleared, and one frame later the sale board is
                // shown again.
                Traverse.Create(pb).Field("purchased").SetValue(false);
                PlayerGold.currency[3] = 0;
                EngineLoop.Frame();
            }
            Assert.True(sign.activeSelf);
        }

        // The lighthouse's save number: refused when a tower's (Tower 3's too) or when its slot is held.
        [Theory]
        [InlineData("hb")]
        [InlineData("dk")]
        [InlineData("t3")]
        [InlineData("held")]
        public void TowersL5TheLighthouseRefusesASaveNumberNotItsOwn(string which)
        {
            // The estate's objects are kept so the finally can put back whatever EnsureLhEstate
            // drops when it refuses.
            var t = Traverse.Create(P);
            ConfigEntry<int> number = Field<ConfigEntry<int>>("_lhNumberCfg");
            object go = t.Field("_lhEstGo").GetValue(), pb = t.Field("_lhPb").GetValue(), li = t.Field("_lhLi").GetValue(), ui = t.Field("_lhEstUi").GetValue();
            int was = number.Value;
            try
            {
                // "held" takes the number already set for the _ct entry, so the slot is in use;
                // the other cases take a tower's own number.
                number.Value = which == "held" ? Field<ConfigEntry<int>>("_ctNumberCfg").Value : P.TowerNumber(which);
                // Clearing the estate object and the dead flag makes EnsureLhEstate try afresh
                // with the clashing number.
                t.Field("_lhEstGo").SetValue(null);
                t.Field("_lhEstDead").SetValue(false);
                P.EnsureLhEstate();
                // It refuses by marking the estate dead and leaving no estate object.
                Assert.True(t.Field("_lhEstDead").GetValue<bool>());
                Assert.Null(t.Field("_lhEstGo").GetValue());
            }
            finally
            {
                number.Value = was;
                t.Field("_lhEstGo").SetValue(go); t.Field("_lhPb").SetValue(pb); t.Field("_lhLi").SetValue(li); t.Field("_lhEstUi").SetValue(ui);
                t.Field("_lhEstDead").SetValue(false);
            }
        }

        [Fact]
        public void TowersL6ALogOnTheKeepersFireBurnsByGameHoursAndIsKeptInTheSave()
        {
            TowerFireplaceMouth mouth = In<TowerFireplaceMouth>(m => true);
            TowerFireplace fire = mouth.fire;
            const string key = "MartelloTower.Fire.lh1";
            Assert.Equal(key, fire.saveKey);
            // The fire holds 4 logs and burns each for 3 game hours.
            Assert.Equal(4, fire.logsHeld);
            Assert.Equal(3f, fire.hoursPerLog);
            float was = Sun.sun.globalTime;
            // The item is made from the game's prefab directory and marked sold so that it counts
            // as bought.
            var log = UnityEngine.Object.Instantiate(PrefabsDirectory.instance.directory[40]).GetComponent<ShipItem>();
            log.sold = true;
            try
            {
                // The click is taken and the log destroyed by the next frame; Unity's == reports a
                // destroyed object as null.
                Assert.True(mouth.OnItemClick(log));
                EngineLoop.Frame();
                Assert.True(log == null);
                // The save text is two numbers split by a semicolon, the first being the log
                // count.
                Assert.Equal("1;0", GameState.modData[key]);
                Assert.StartsWith("fireplace\n1 / 4 logs - burning", fire.LookText(null));
                // Three game hours later the log is burnt out.
                Sun.sun.globalTime += 3.5f;
                EngineLoop.Frames(2);
                Assert.Equal("fireplace\nno wood - cold", fire.LookText(null));
                Assert.Equal("0;0", GameState.modData[key]);
                // A load reads the fire back as saved.
                GameState.modData[key] = "2;1.25";
                TowerFireplace.LoadEpoch++;
                EngineLoop.Frame();
                Assert.Equal("fireplace\n2 / 4 logs - burning", fire.LookText(null));
            }
            finally
            {
                GameState.modData[key] = "0;0";
                TowerFireplace.LoadEpoch++;
                Sun.sun.globalTime = was;
                EngineLoop.Frame();
            }
        }

        // The fire's rules: only bought firewood, up to logsHeld; the saved text clamped to logsHeld.
        [Fact]
        public void TowersL6TheFireRefusesUnboughtWoodAndMoreThanItHolds()
        {
            TowerFireplace fire = In<TowerFireplace>(f => true);
            const string key = "MartelloTower.Fire.lh1";
            var wood = UnityEngine.Object.Instantiate(PrefabsDirectory.instance.directory[40]).GetComponent<ShipItem>();
            var blanket = UnityEngine.Object.Instantiate(PrefabsDirectory.instance.directory[42]).GetComponent<ShipItem>();
            try
            {
                blanket.sold = true;
                // An item from another prefab is refused even when bought.
                Assert.False(fire.TryAddLog(blanket));
                ClearNote();
                // Wood that is not yet bought is refused with a note.
                Assert.False(fire.TryAddLog(wood));
                Assert.Equal("Buy the firewood first.", Noted());
                // A saved count of 9 is clamped on load to logsHeld, so 4 / 4 is shown.
                GameState.modData[key] = "9;0.5";
                TowerFireplace.LoadEpoch++;
                EngineLoop.Frame();
                Assert.Equal("fireplace\n4 / 4 logs - burning", fire.LookText(null));
                wood.sold = true;
                // Looking at the fire while holding bought wood adds "full" once it is at
                // capacity, and adding is then refused.
                Assert.Equal("fireplace\n4 / 4 logs - burning\nfull", fire.LookText(wood));
                Assert.False(fire.TryAddLog(wood));
                Assert.Equal("The fireplace is full.", Noted());
            }
            finally
            {
                GameState.modData[key] = "0;0";
                TowerFireplace.LoadEpoch++;
                UnityEngine.Object.Destroy(wood.gameObject);
                UnityEngine.Object.Destroy(blanket.gameObject);
                EngineLoop.Frame();
            }
        }

        [Fact]
        public void TowersL7SteppingIntoTheCabinSetsTheGameIndoors()
        {
            Collider cabin = In<Collider>(c => c.name == "indoors (cabin)");
            Vector3 was = Refs.charController.transform.position;
            try
            {
                Assert.False(GameState.indoors);
                // Putting the player at the centre of the cabin's collider bounds makes the game
                // indoors after a frame; moving back makes it outdoors again.
                Refs.charController.transform.position = cabin.bounds.center;
                EngineLoop.Frame();
                Assert.True(GameState.indoors);
            }
            finally
            {
                Refs.charController.transform.position = was;
                EngineLoop.Frame();
            }
            Assert.False(GameState.indoors);
        }

        [Fact]
        public void TowersL8TheWellTapFillsABoughtBottleAndRefusesTheRest()
        {
            CisternTap tap = UnityEngine.Object.FindObjectsOfType<CisternTap>().First();
            // A bare bottle, unsold and empty, with a capacity of 2.
            var bottle = new GameObject("bottle").AddComponent<ShipItemBottle>();
            bottle.capacity = 2f;
            try
            {
                ClearNote();
                tap.OnItemClick(bottle);
                Assert.Equal("Buy it first.", Noted());
                Assert.Equal(0f, bottle.health);
                bottle.sold = true;
                // Once bought, the bottle is filled to its capacity: health becomes 2 and amount
                // 1.
                tap.OnItemClick(bottle);
                Assert.Equal(2f, bottle.health);
                Assert.Equal(1f, bottle.amount);
                ClearNote();
                tap.OnItemClick(bottle);
                Assert.Equal("It is full.", Noted());
                // Another liquid is not topped up with water.
                bottle.amount = 3f; bottle.health = 0.5f;
                // Health staying at 0.5 shows the tap left a bottle with amount 3 untouched.
                tap.OnItemClick(bottle);
                Assert.Equal(0.5f, bottle.health);
            }
            finally { UnityEngine.Object.Destroy(bottle.gameObject); EngineLoop.Frame(); }
        }

        [Fact]
        public void TowersL9ALoadHoldsTheTowersSaveEntriesWithoutTheTowersAddOn()
        {
            int n = P.TowerNumber("t3");
            Assert.Equal(1253, n);
            var data = new Dictionary<string, string>(GameState.modData);
            // A save holding only an object at the tower's number; the plug-in's patched LoadNeeds
            // must hold that slot with its own object.
            var save = new SaveContainer { savedObjects = new[] { new SaveObjectData { sceneIndex = n } }, modData = data };
            GameObject held = null;
            try
            {
                SaveLoadManager.instance.LoadNeeds(save);
                SaveableObject at = SaveLoadManager.instance.GetCurrentObjects()[n];
                Assert.NotNull(at);
                held = at.gameObject;
                Assert.StartsWith("Martello tower save entry 1253", held.name);
            }
            finally
            {
                // The plug-in's slot map entry is removed and the object destroyed; after the
                // frames, the game's slot must be empty again.
                if (held != null) { Field<Dictionary<int, GameObject>>("_towerSlots").Remove(n); UnityEngine.Object.Destroy(held); }
                GameState.modData = data;
                EngineLoop.Frames(5);
            }
            Assert.Null(SaveLoadManager.instance.GetCurrentObjects()[n]);
        }

        [Fact]
        public void TowersL9TheEntriesAreHeldFromTheSaveFileAsTheGameWroteIt()
        {
            int n = P.TowerNumber("hb");
            var data = new Dictionary<string, string>(GameState.modData);
            string path = SaveSlots.GetCurrentSavePath();
            // The file is written with BinaryFormatter at the game's current save path, holding a
            // thing parented to the tower's number, while the container handed to LoadNeeds
            // carries only modData. The plug-in must therefore read the entry from the file
            // itself.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file holds the tower's entry and a thing kept in it; the save the game hands the load does not.
            var file = new SaveContainer { savedObjects = new[] { new SaveObjectData { sceneIndex = n } }, modData = data,
                savedPrefabs = new[] { new SavePrefabData { itemParentObject = n, position = new float[3], rotation = new[] { 0f, 0f, 0f, 1f } } } };
            using (FileStream f = File.Create(path)) new BinaryFormatter().Serialize(f, file);
            GameObject held = null;
            try
            {
                // Trade.Logged captures the log written during the load; the line must name the
                // number, the unbought state and one kept thing, with no warning.
                string log = Trade.Logged(() => SaveLoadManager.instance.LoadNeeds(new SaveContainer { modData = data }));
                Assert.Contains("Tamarack: the save file holds Happy Bay's Martello tower's entry (number 1232, not bought) and 1 thing(s) kept in it", log);
                Assert.DoesNotContain("[Warning", log);
                held = SaveLoadManager.instance.GetCurrentObjects()[n].gameObject;
                Assert.StartsWith("Martello tower save entry 1232", held.name);
            }
            finally
            {
                // Deletes the written file and undoes the held slot as in the test above.
                File.Delete(path);
                if (held != null) { Field<Dictionary<int, GameObject>>("_towerSlots").Remove(n); UnityEngine.Object.Destroy(held); }
                GameState.modData = data;
                EngineLoop.Frames(5);
            }
        }

        [Fact]
        public void TowersL10TheApiAnswersFromThePluginAndTellsOfTheRebuild()
        {
            // Each API value is answered by the running plug-in; Bundle is null in this world.
            Assert.True(TamarackApi.Present);
            Assert.True(TamarackApi.IslandOn);
            Assert.Equal(42f, TamarackApi.Latitude);
            Assert.Equal(5f, TamarackApi.Longitude);
            Assert.Same(Field<GameObject>("_dk").transform, TamarackApi.IslandRoot);
            Assert.NotNull(TamarackApi.Horizon);
            Assert.NotNull(TamarackApi.CampRoot);
            Assert.False(float.IsNaN(TamarackApi.GroundHeight(0f, 0f)));
            Assert.Equal(1232, TamarackApi.TowerSaveNumber("hb"));
            Assert.NotNull(TamarackApi.GameShader);
            Assert.Null(TamarackApi.Bundle);
            var told = new List<string>();
            Action<Transform> built = r => told.Add("IslandBuilt");
            Action<Transform, Transform> camp = (c, r) => told.Add("CampBuilt");
            Action<string> asked = w => told.Add("RebuildRequested"), down = w => told.Add("IslandTakenDown");
            TamarackApi.IslandBuilt += built; TamarackApi.CampBuilt += camp; TamarackApi.RebuildRequested += asked; TamarackApi.IslandTakenDown += down;
            try
            {
                // A rebuild request must raise its events in order (asked, taken down, built,
                // camp), within 3000 frames.
                TamarackApi.RequestRebuild("a test");
                Assert.True(FramesUntil(() => told.Contains("CampBuilt"), 3000));
                Assert.Equal(new[] { "RebuildRequested", "IslandTakenDown", "IslandBuilt", "CampBuilt" }, told.ToArray());
            }
            finally
            {
                // Handlers are removed so later rebuilds do not write to this list, and the wait
                // lets the new lighthouse stand before the next test.
                TamarackApi.IslandBuilt -= built; TamarackApi.CampBuilt -= camp; TamarackApi.RebuildRequested -= asked; TamarackApi.IslandTakenDown -= down;
                FramesUntil(() => Field<GameObject>("_lhGo") != null && Light1 != null);
            }
        }
    }
}
