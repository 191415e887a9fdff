/*
 * Drives the started trade office plug-in from xUnit tests through reflection and a stepped engine
 * loop. The static Trade helpers read its private fields by name, invoke its private methods,
 * press its buttons with one shared pointer and capture what it writes to the console. Their setup
 * helpers hand back an undo action for a finally block. Types in the EconomyOverhaul namespace
 * answer the plug-in's loan and cargo-condition lookups from static fields the tests set. Job
 * tests that use the ledger switch the port off first and back on afterwards; rule tests call the
 * pricing, day-cycle, save-text and port-number methods directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TamarackIsland;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The trade office, the Tamarack port, the chart shop and the coats, through the started plug-in.
    static class Trade
    {
        /// <summary>
        /// Tests read P as a discard at their start so that Host.Plugin is fetched before any field
        /// is touched.
        /// </summary>
        public static MartelloTowerPlugin P => Host.Plugin;
        public static Traverse T => Traverse.Create(Host.Plugin);
        /// <summary>
        /// The name is one of the plug-in's private fields and is only resolved when the test runs,
        /// so a renamed field shows up as a failing test, not a build error.
        /// </summary>
        public static X F<X>(string field) => T.Field(field).GetValue<X>();
        /// <summary>
        /// Invoke writes any out or ref parameters back into the args array, which is how tests
        /// read the extra results of TobPays and PortPickIndex after the call.
        /// </summary>
        public static object Call(string method, params object[] args) => AccessTools.Method(typeof(MartelloTowerPlugin), method).Invoke(P, args);
        /// <summary>
        /// Goods and Stock give back the plug-in's own list and dictionary, so writes through Stock
        /// change the office's stock directly, with no save or load involved.
        /// </summary>
        public static List<MartelloTowerPlugin.TobGood> Goods => F<List<MartelloTowerPlugin.TobGood>>("_tobGoods");
        public static MartelloTowerPlugin.TobGood Good(int item) => Goods.First(g => g.item == item);
        public static Dictionary<int, float> Stock => F<Dictionary<int, float>>("_tobStock");
        /// <summary>
        /// The office root is taken as the ledger's parent transform.
        /// </summary>
        public static Transform Office => F<Transform>("_tobLedger").parent;
        /// <summary>
        /// One pointer component is made when Trade is first used, and every click passes it.
        /// </summary>
        static readonly GoPointer Hand = new GameObject("test pointer").AddComponent<GoPointer>();

        // A click as the game's pointer gives it, then a frame (a button fires once a frame); what it logged and noted.
        public static string Click(GoPointerButton b) => Logged(() => { b.OnActivate(Hand); EngineLoop.Frame(); });
        /// <summary>
        /// Builds the console line the notification window is expected to print, so asserts can
        /// look for it with Contains.
        /// </summary>
        public static string Noted(string text) => "[Notification] " + text;

        // The port switched on or off and the frames run until it is so (off: the office's own ledger).
        public static void PortSwitch(bool on)
        {
            F<ConfigEntry<bool>>("_portOn").Value = on;
            int i = 0;
            // The do-while runs at least one frame even when the port is already in the wanted
            // state. After 2000 frames the loop gives up, and the Assert below fails instead of
            // the test hanging.
            do EngineLoop.Frame(); while (P.PortActive != on && ++i < 2000);
            Assert.Equal(on, P.PortActive);
            EngineLoop.Frame();   // the port's next tick lists it in the trade book
        }

        // The office's own ledger open, the player standing at it; undone by the returned action.
        public static Action AtTheLedger(int gold = 0)
        {
            PortSwitch(false);
            Transform player = Host.World.player.transform;
            Vector3 was = player.position;
            // The player is put 1.6 below the ledger's position; T4 shows that a 20-unit step away
            // from here closes the book.
            player.position = F<Transform>("_tobLedger").position + new Vector3(0f, -1.6f, 0f);
            // The purse is read before the gold is added, so a caller that measures gold against
            // its own earlier reading also sees the added amount, as T5 does.
            int purse = PlayerGold.currency[2];
            PlayerGold.currency[2] += gold;
            // The undo closes the book before the player is moved back. It then restores the purse
            // and position and switches the port on again, waiting for it as PortSwitch does.
            return () =>
            {
                Call("TobClose");
                PlayerGold.currency[2] = purse;
                player.position = was;
                PortSwitch(true);
            };
        }

        // The ledger's copied button whose object has that name.
        public static TradeOfficeButton BookButton(string name) =>
            F<GameObject>("_tobHolder").GetComponentsInChildren<TradeOfficeButton>(true).First(b => b.name == name);

        // The ledger opened at the good's entry (its page turned to, its row picked).
        public static void OpenAt(int item)
        {
            // _tobOpen is read as a static field (GetValue with null), unlike the instance fields
            // read through T. The open button is pressed only when the book is shut.
            if (!(bool)AccessTools.Field(typeof(MartelloTowerPlugin), "_tobOpen").GetValue(null))
                Click(F<Transform>("_tobLedger").Find("open").GetComponent<TradeOfficeButton>());
            // The entries are read as a plain IList, and each one's good field through Traverse.
            // The ?. passes over entries with no good, and First throws if the item has no entry.
            var entries = T.Field("_tobEntries").GetValue() as System.Collections.IList;
            var pages = (List<List<int>>)Call("TobPages");
            int e = Enumerable.Range(0, entries.Count).First(i => Traverse.Create(entries[i]).Field("good").GetValue<MartelloTowerPlugin.TobGood>()?.item == item);
            // Pages list entry indices. With pages [[0,1,2],[3,4,5]] and the item at entry 4, page
            // is 1: "page right" is clicked once, then "goods button 1", the item's place on that
            // page.
            int page = pages.FindIndex(p => p.Contains(e));
            while (F<int>("_tobPage") < page) Click(BookButton("page right"));
            while (F<int>("_tobPage") > page) Click(BookButton("page left"));
            Click(BookButton("goods button " + pages[page].IndexOf(e)));
        }

        // A full, sold crate (or bundle) of the item carried into the goods yard.
        public static GameObject IntoTheYard(int item, float x = 0f)
        {
            // The item number indexes the prefab directory. The copy is marked sold and placed at
            // (x, 0.5, -2) in the yard's local space, and one frame lets the office notice it.
            GameObject g = UnityEngine.Object.Instantiate(PrefabsDirectory.instance.directory[item]);
            g.GetComponent<ShipItem>().sold = true;
            g.transform.position = F<Transform>("_tobYardT").TransformPoint(new Vector3(x, 0.5f, -2f));
            EngineLoop.Frame();
            return g;
        }

        /// <summary>
        /// Runs the action with Console.Out redirected into a StringWriter and returns what was
        /// written. The finally puts the old writer back even when the action throws, so a failing
        /// assert does not swallow later output.
        /// </summary>
        public static string Logged(Action a)
        {
            // Another test may have put its own notice window in and taken it away again.
            if (NotificationUi.instance == null) new GameObject("notification ui").AddComponent<NotificationUi>();
            TextWriter was = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            try { a(); } finally { Console.SetOut(was); }
            return w.ToString();
        }
    }

    // Economy Overhaul as the office looks it up: its loans, its cargo's condition.
    [BepInPlugin("EconomyOverhaul", "Economy Overhaul (test)", "1.0.0")]
    public class TradeFakeEconomyOverhaul : BaseUnityPlugin { }
}

namespace EconomyOverhaul
{
    public class CargoState { public bool loan; }
    /// <summary>
    /// Find returns a CargoState with loan set only for the item held in Financed, and null for
    /// every other item.
    /// </summary>
    public static class Loans
    {
        public static ShipItem Financed;
        public static object Find(ShipItem si) => si == Financed ? new CargoState { loan = true } : null;
    }
    /// <summary>
    /// Factor is 0.5 for every item, and OutOfTrade is true only for the item held in Ruined; the
    /// tests set and clear both statics themselves.
    /// </summary>
    public static class CargoCondition
    {
        public static ShipItem Ruined;
        public static float Factor(ShipItem si) => 0.5f;
        public static bool OutOfTrade(ShipItem si) => si == Ruined;
    }
}

namespace Tests
{
    using static Trade;

    /// <summary>
    /// Every test shares the one plug-in and world, so tests that change the port, day, save data,
    /// purse or world objects put them back in a finally block.
    /// </summary>
    public class TradeJobTests
    {
        [Fact]
        public void TradeT1TheOfficeIsBuiltWithTheCampItsFlagPostBeforeTheDoor()
        {
            _ = P;
            Transform office = Office;
            // Each name is passed as the assert's message, so a missing part is named in the
            // failure.
            foreach (string n in new[] { "trade counter", "the trade office's ledger", "Tamarack trade officer", "studious office (r964)" })
                Assert.True(office.GetComponentsInChildren<Transform>(true).Any(t => t.name == n), n);
            Assert.NotNull(F<Transform>("_tobYardT").Find("goods yard (the office's warehouse area)"));
            // Only items 19 and 20 are sold, in that order; the other eight goods are ones the
            // office buys.
            Assert.Equal(new[] { 19, 20 }, Goods.Where(g => g.sells).Select(g => g.item));
            Assert.Equal(8, Goods.Count(g => !g.sells));
            // The officer stands behind the counter inside; the flag post out front, past the door's wall (z 4.5).
            Vector3 officer = office.InverseTransformPoint(F<GameObject>("_tobOfficer").transform.position);
            Vector3 post = office.InverseTransformPoint(F<Transform>("_ofpPost").position);
            // With the wall at z 4.5 and a 0.14 margin either side, the officer must stand between
            // z 0 and 4.36, and the post beyond 4.64.
            Assert.InRange(officer.z, 0f, 4.5f - 0.14f);
            Assert.True(post.z > 4.5f + 0.14f, "post z " + post.z);
            // The post must also sit more than 0.51 to either side of the office's centre line.
            Assert.True(Mathf.Abs(post.x) > 0.51f, "the post clear of the doorway");
        }

        [Fact]
        public void TradeT2TheStockGrowsDayByDayIsSavedAndReadBack()
        {
            _ = P;
            int day = GameState.day;
            var before = new Dictionary<string, string>(GameState.modData);
            try
            {
                PortSwitch(false);
                Stock[19] = 10f;
                Call("TobWrite");
                GameState.day = day + 3;
                string log = Logged(() => EngineLoop.Frame());
                Assert.Contains("the Tamarack trade office's day " + (day + 3) + " (3 days", log);
                // With lumber at 10 of its 40 and three days passed, the accepted range runs from
                // 13 (3 x 40 x 0.1 x 0.5 x 0.5 added) to 60.4 (3 x 40 x 0.4 x 1.05 added).
                Assert.InRange(Stock[19], 10f + 3 * 40 * 0.1f * 0.5f * 0.5f, 10f + 3 * 40 * 0.4f * 1.05f);
                // The entry's text starts with the format number 1, then the office's day.
                Assert.StartsWith("1|" + (day + 3) + "|", GameState.modData["MartelloTower.TradeOffice"]);
                // A load: the save's stock read back.
                var save = new SaveContainer { modData = new Dictionary<string, string>(GameState.modData) };
                // The copied save's entry is replaced with chosen amounts, values the day cycle
                // could not have produced, so the asserts show the load really read them.
                save.modData["MartelloTower.TradeOffice"] = "1|" + (day + 3) + "|19=5;20=7.5";
                SaveLoadManager.instance.LoadNeeds(save);
                EngineLoop.Frame();
                Assert.Equal(5f, Stock[19]);
                Assert.Equal(7.5f, Stock[20]);
            }
            finally
            {
                GameState.day = day;
                // Loading the earlier copy of the mod data puts the save entries back as they were
                // before the test.
                SaveLoadManager.instance.LoadNeeds(new SaveContainer { modData = before });
                PortSwitch(true);
            }
        }

        [Fact]
        public void TradeT3TheOfficerAnswersAsThePortOfficerOrAsTheOffice()
        {
            TradeOfficeButton ask = F<GameObject>("_tobOfficer").GetComponentsInChildren<TradeOfficeButton>(true).First(b => b.name == "ask the trade officer");
            try
            {
                PortSwitch(true);
                // With the port on, the officer answers as the port officer; with it off, two
                // answers in a row are checked to differ.
                Assert.Contains(Noted("The port officer:\nGood day, captain. Tamarack is a port"), Click(ask));
                PortSwitch(false);
                string first = Click(ask), next = Click(ask);
                Assert.Contains(Noted("The trade officer:\n"), first);
                Assert.Contains(Noted("The trade officer:\n"), next);
                Assert.NotEqual(first, next);
            }
            finally { PortSwitch(true); }
        }

        [Fact]
        public void TradeT4TheLedgerOpensTurnsPicksAndCloses()
        {
            Action back = AtTheLedger();
            try
            {
                Click(F<Transform>("_tobLedger").Find("open").GetComponent<TradeOfficeButton>());
                GameObject holder = F<GameObject>("_tobHolder");
                Assert.Equal("Tamarack trade office book (Martello Tower)", holder.name);
                Assert.True(holder.activeSelf);
                // The book opens at page 1 of 3. The second row on page 2 is expected to be the
                // second good of group 1.
                Assert.Equal("1 / 3", F<TextMesh>("_tobPageText").text);
                Click(BookButton("page right"));
                Assert.Equal("2 / 3", F<TextMesh>("_tobPageText").text);
                Click(BookButton("goods button 1"));
                Assert.Equal(Goods.Where(g => g.group == 1).ElementAt(1).name, F<TextMesh>("_tobTitle").text);
                Assert.StartsWith("Bought here for the camp's stores", F<TextMesh>("_tobInfo").text);
                Click(BookButton("close"));
                Assert.False(holder.activeSelf);
                // Esc, through the start menu's LateUpdate.
                Click(F<Transform>("_tobLedger").Find("open").GetComponent<TradeOfficeButton>());
                Assert.True(holder.activeSelf);
                // Escape is held for exactly one frame and released in a finally, so a failing
                // frame does not leave it pressed for later tests.
                Input.keysDown.Add(KeyCode.Escape);
                try { EngineLoop.Frame(); } finally { Input.keysDown.Remove(KeyCode.Escape); }
                Assert.False(holder.activeSelf);
                // Walking away.
                Click(F<Transform>("_tobLedger").Find("open").GetComponent<TradeOfficeButton>());
                // A 20-unit step away and one frame are enough to close the book.
                Host.World.player.transform.position += new Vector3(0f, 0f, 20f);
                EngineLoop.Frame();
                Assert.False(holder.activeSelf);
            }
            finally { back(); }
        }

        [Fact]
        public void TradeT5BuyingLumberSetsItOutInTheYardForGold()
        {
            var made = new List<GameObject>();
            // Read before AtTheLedger adds 10000, so the gold change measured against it is 10000
            // minus the price.
            int purse = PlayerGold.currency[2];
            Action back = AtTheLedger(gold: 10000);
            try
            {
                OpenAt(19);
                float stock = Stock[19];
                // The asking price is taken at the stock before buying, which is the price the buy
                // must charge.
                int ask = (int)Call("TobAsks", Good(19), stock);
                // The bundles that already exist are listed, so Except leaves only the one the
                // purchase made.
                var before = UnityEngine.Object.FindObjectsOfType<SaveablePrefab>().Where(s => s.prefabIndex == 19).ToList();
                string said = Click(BookButton("buy"));
                made = UnityEngine.Object.FindObjectsOfType<SaveablePrefab>().Where(s => s.prefabIndex == 19).Except(before).Select(s => s.gameObject).ToList();
                Assert.Single(made);
                Assert.True(made[0].GetComponent<ShipItem>().sold);
                Vector3 inYard = F<Transform>("_tobYardT").InverseTransformPoint(made[0].transform.position);
                // The new bundle is expected within 2 of the yard's centre across and 3 along.
                Assert.InRange(Mathf.Abs(inYard.x), 0f, 2f);
                Assert.InRange(Mathf.Abs(inYard.z), 0f, 3f);
                Assert.Equal(10000 - ask, PlayerGold.currency[2] - purse);
                Assert.Equal(stock - 1f, Stock[19]);
                Assert.Contains(Noted("Your lumber is set out in the goods yard"), said);
                // Not enough money.
                PlayerGold.currency[2] = 0;
                Assert.Contains(Noted("Not enough money."), Click(BookButton("buy")));
            }
            finally
            {
                foreach (GameObject g in made) UnityEngine.Object.Destroy(g);
                back();
            }
        }

        [Fact]
        public void TradeT6SellingCratesAndLumberBackPaysAndRaisesTheStock()
        {
            Action back = AtTheLedger();
            // Read after AtTheLedger, so the purse change is the pay alone.
            int purse = PlayerGold.currency[2];
            GameObject crate = null, bundle = null;
            try
            {
                Stock[1] = 2f;
                crate = IntoTheYard(1);
                OpenAt(1);
                var args = new object[] { Good(1), 2f, crate.GetComponent<ShipItem>(), 0f, null, 0f };
                // Pay is asked at the stock the office holds before this crate, 2. It must match
                // both the sell button's label and the gold paid, and the stock must then read 3.
                int pays = (int)Call("TobPays", args);
                Assert.Equal("Sell ( " + pays + " )", BookButton("sell").GetComponentInChildren<TextMesh>().text);
                Click(BookButton("sell"));
                Assert.Equal(pays, PlayerGold.currency[2] - purse);
                Assert.Equal(3f, Stock[1]);
                // Unity's equality makes a destroyed object compare equal to null, which shows the
                // sale took the crate away.
                Assert.True(crate == null);
                // The store full: the sale is refused.
                Stock[1] = 8f;
                crate = IntoTheYard(1);
                Assert.Contains(Noted("The office has all the trade good 1 it needs."), Logged(() => Call("TobSell", Good(1))));
                Assert.True(crate != null);
                UnityEngine.Object.Destroy(crate);
                // Lumber brought back is bought back below the office's price.
                Stock[19] = 20f;
                bundle = IntoTheYard(19, 1f);
                OpenAt(19);
                int paid = PlayerGold.currency[2];
                // The buy-back price is taken at stock 20, before the bundle is added; afterwards
                // the stock reads 21.
                int backFor = (int)Call("TobBuysBack", Good(19), 20f, bundle.GetComponent<ShipItem>(), 0f);
                Click(BookButton("sell"));
                Assert.Equal(backFor, PlayerGold.currency[2] - paid);
                Assert.Equal(21f, Stock[19]);
                // Its stack full: no more taken back.
                Stock[19] = 40f;
                bundle = IntoTheYard(19, 1f);
                Assert.Contains(Noted("The office's stack of lumber is full."), Logged(() => Call("TobSell", Good(19))));
            }
            finally
            {
                if (crate != null) UnityEngine.Object.Destroy(crate);
                if (bundle != null) UnityEngine.Object.Destroy(bundle);
                back();
            }
        }

        [Fact]
        public void TradeT7EconomyOverhaulsRulesAtTheOfficeAndTheOfficeWithoutIt()
        {
            Action back = AtTheLedger();
            GameObject a = null, b = null, c = null;
            BaseUnityPlugin eo = null;
            try
            {
                Stock[1] = 0f;
                c = IntoTheYard(1);
                // Pay with no Economy Overhaul loaded gives the base to compare against.
                int plain = (int)Call("TobPays", Good(1), 0f, c.GetComponent<ShipItem>(), 0f, null, 0f);
                eo = Chainloader.Load(typeof(TradeFakeEconomyOverhaul), typeof(TradeFakeEconomyOverhaul).Assembly.Location);
                // Clearing _eoLooked makes EoLook search for the plug-in again now that it is
                // loaded.
                T.Field("_eoLooked").SetValue(false);
                string log = Logged(() => Call("EoLook"));
                Assert.Contains("minds Economy Overhaul 1.0.0: financed cargo refused, ruined or opened cargo refused, the cargo's condition scales the pay", log);
                a = IntoTheYard(1, -1f);
                b = IntoTheYard(1, 1f);
                EconomyOverhaul.Loans.Financed = a.GetComponent<ShipItem>();
                EconomyOverhaul.CargoCondition.Ruined = b.GetComponent<ShipItem>();
                int half = (int)Call("TobPays", Good(1), 0f, c.GetComponent<ShipItem>(), 0f, null, 0f);
                // Factor 0.5 should halve the pay, and one either side allows for rounding: a
                // plain 301 gives 149 to 151.
                Assert.InRange(half, plain / 2 - 1, plain / 2 + 1);
                // c is destroyed, and a frame passes, so that only the financed a and the ruined b
                // remain. With both present the loan refusal is given; once a is gone the ruined
                // refusal follows.
                UnityEngine.Object.Destroy(c);
                EngineLoop.Frame();
                Assert.Contains(Noted("Repay or sell the financed cargo first."), Logged(() => Call("TobSell", Good(1))));
                EconomyOverhaul.Loans.Financed = null;
                UnityEngine.Object.Destroy(a);
                EngineLoop.Frame();
                Assert.Contains(Noted("The office does not buy ruined or opened cargo."), Logged(() => Call("TobSell", Good(1))));
            }
            finally
            {
                EconomyOverhaul.Loans.Financed = null;
                EconomyOverhaul.CargoCondition.Ruined = null;
                foreach (GameObject g in new[] { a, b, c }) if (g != null) UnityEngine.Object.Destroy(g);
                // The loaded plug-in is removed from PluginInfos and destroyed, and _eoHere is
                // cleared, so later tests see the office without Economy Overhaul.
                if (eo != null) { Chainloader.PluginInfos.Remove("EconomyOverhaul"); UnityEngine.Object.Destroy(eo); }
                T.Field("_eoHere").SetValue(false);
                back();
            }
        }

        [Fact]
        public void TradeT8TamarackIsAGamePortListedSavedRestoredAndTakenDown()
        {
            _ = P;
            int day = GameState.day;
            var before = new Dictionary<string, string>(GameState.modData);
            EconomyUI book = EconomyUI.instance;
            // aestrin reads the trade book's island list for the medi region on every call, so it
            // sees the book after each rebuild.
            Func<int[]> aestrin = () => Traverse.Create(book).Field("bookmarkIslands").GetValue<int[][]>()[(int)PortRegion.medi];
            try
            {
                Assert.NotNull(P.GetComponent<TamarackPortKeeper>());
                PortSwitch(true);
                // The port takes slot 8 in Port.ports.
                Port port = Port.ports[8];
                Assert.Equal("Tamarack", port.GetPortName());
                Assert.Equal(PortRegion.medi, port.region);
                IslandMarket m = port.GetComponent<IslandMarket>();
                int lumber = F<int>("_portLumberGood");
                Assert.Equal(PrefabsDirectory.ItemToGoodIndex(19), lumber);
                // Production is 40 for lumber and 24 for logs, and -8 for item 1's good.
                Assert.Equal(40f, m.production[lumber]);
                Assert.Equal(24f, m.production[F<int>("_portLogsGood")]);
                Assert.Equal(-8f, m.production[PrefabsDirectory.ItemToGoodIndex(1)]);
                // Rebuilding the book's region lists must pick up slot 8.
                AccessTools.Method(typeof(EconomyUI), "InitializeRegionIslands").Invoke(book, null);
                Assert.Contains(8, aestrin());
                // Days: the market's clock makes lumber.
                float had = m.currentSupply[lumber];
                GameState.day = day + 2;
                // Two days on, two frames let the market's clock add lumber.
                EngineLoop.Frames(2);
                Assert.True(m.currentSupply[lumber] > had);
                // Saved with the game, and read back by a load.
                SaveLoadManager.instance.SaveModData();
                // The port's entry holds the format 1, its slot 8 and the day, followed by
                // good:amount pairs.
                Assert.StartsWith("1|8|" + (day + 2) + "|", GameState.modData["MartelloTower.Port"]);
                var save = new SaveContainer { modData = new Dictionary<string, string>(GameState.modData) };
                // Only lumber is listed, so after the load logs read 0.
                save.modData["MartelloTower.Port"] = "1|8|" + (day + 2) + "|" + lumber + ":12.5";
                SaveLoadManager.instance.LoadNeeds(save);
                EngineLoop.Frame();
                Assert.Equal(12.5f, m.currentSupply[lumber]);
                Assert.Equal(0f, m.currentSupply[F<int>("_portLogsGood")]);
                // Taken down: its number given back, its line out of the book.
                string log = Logged(() => PortSwitch(false));
                Assert.Contains("the Tamarack port taken down (switched off in F1); its number 8 given back", log);
                Assert.Null(Port.ports[8]);
                Assert.DoesNotContain(8, aestrin());
            }
            finally
            {
                GameState.day = day;
                SaveLoadManager.instance.LoadNeeds(new SaveContainer { modData = before });
                PortSwitch(true);
            }
        }

        [Fact]
        public void TradeT9TheChartIsInTheItemListAndSoldOneAtATime()
        {
            _ = P;
            // The chart's template sits in the prefab directory under 32758, with a value of 500;
            // the shopkeeper asks 250, half of that.
            GameObject tpl = PrefabsDirectory.instance.directory[32758];
            Assert.Equal("Tamarack chart", tpl.name);
            Assert.Equal(500, tpl.GetComponent<ShipItem>().value);
            Assert.NotNull(tpl.GetComponent<ChartMark>());
            // Single asserts there is exactly one spawner for the chart under the office.
            ShopItemSpawner spot = Office.GetComponentsInChildren<ShopItemSpawner>(true).Single(s => s.itemPrefab == tpl);
            Func<ShipItem[]> forSale = () => spot.GetComponentsInChildren<ShipItem>(true).Where(i => !i.sold).ToArray();
            ShipItem chart = Assert.Single(forSale());
            Assert.Equal(250, Office.GetComponentInChildren<Shopkeeper>(true).GetPrice(chart));
            // Bought and carried away: the next one is laid out.
            chart.sold = true;
            chart.transform.SetParent(null, true);
            try
            {
                EngineLoop.Frame();
                ShipItem next = Assert.Single(forSale());
                Assert.NotSame(chart, next);
            }
            finally { UnityEngine.Object.Destroy(chart.gameObject); }
        }

        [Fact]
        public void TradeT10TheCoatsMeshesAndPaintOnThePegsAndThroughTheApi()
        {
            _ = P;
            Mesh hung = TamarackApi.CoatHungMesh;
            Assert.Equal("tamarack naval lieutenant's coat hung (Harlan, CC-BY 4.0)", hung.name);
            // Both coat meshes have 2 x 2755 vertices.
            Assert.Equal(2 * 2755, hung.vertexCount);
            Assert.Equal(2 * 2755, TamarackApi.CoatFoldedMesh.vertexCount);
            Assert.Equal("tamarack coat coat_colour.png", TamarackApi.CoatMaterial.mainTexture.name);
            // CaptainPaint(true) gives two scarlet materials. The scenery coat must share the
            // captain's hung mesh and match those materials element by element.
            Material[] scarlet = TamarackApi.CaptainPaint(true);
            Assert.Equal(2, scarlet.Length);
            Assert.StartsWith("tamarack captain's coat (scarlet", scarlet[0].name);
            Assert.Equal(19, TamarackApi.CaptainBoneNames.Length);
            // The captain's coat made from the uniform's parts: worn, hung and folded, and on its peg; the lieutenant's worn.
            Assert.NotNull(TamarackApi.CaptainWornMesh);
            Assert.NotNull(TamarackApi.CaptainFoldedMesh);
            Assert.NotNull(TamarackApi.CoatWornMesh);
            GameObject captains = UnityEngine.Object.FindObjectsOfType<MeshFilter>().Select(f => f.gameObject)
                .First(g => g.name == "scarlet captain's coat (scenery)");
            Assert.Same(TamarackApi.CaptainHungMesh, captains.GetComponent<MeshFilter>().sharedMesh);
            Assert.Equal(scarlet, captains.GetComponent<MeshRenderer>().sharedMaterials);
            // The lieutenant's scarlet coat on the store's peg rail.
            GameObject peg = UnityEngine.Object.FindObjectsOfType<MeshFilter>().Select(f => f.gameObject)
                .First(g => g.name.StartsWith("scarlet lieutenant's coat"));
            // The peg's coat shares the lieutenant's hung mesh but carries the red texture.
            Assert.Same(hung, peg.GetComponent<MeshFilter>().sharedMesh);
            Assert.Equal("tamarack coat coat_colour_red.png", peg.GetComponent<MeshRenderer>().sharedMaterials[0].mainTexture.name);
        }
    }
    /// <summary>
    /// These tests call the office's private methods directly, with no clicks or frames.
    /// </summary>
    public class TradeRuleTests
    {
        // The office's stock, its day and its save entry as they were; put back after a rule's test.
        static Action Kept()
        {
            _ = P;
            // The stock is copied here. The restore clears and refills the plug-in's own
            // dictionary rather than swapping in the copy, so the office keeps holding the same
            // instance.
            var stock = new Dictionary<int, float>(Stock);
            int day = GameState.day, tobDay = F<int>("_tobDay");
            GameState.modData.TryGetValue("MartelloTower.TradeOffice", out string saved);
            return () =>
            {
                GameState.day = day;
                Stock.Clear();
                foreach (var kv in stock) Stock[kv.Key] = kv.Value;
                T.Field("_tobDay").SetValue(tobDay);
                GameState.modData["MartelloTower.TradeOffice"] = saved;
            };
        }

        [Fact]
        public void TradeTheDayCycleMakesLumberAndEatsSuppliesCaughtUpAtMostEightDays()
        {
            Action back = Kept();
            try
            {
                int day = GameState.day;
                Stock[19] = 20f; Stock[20] = 24f; Stock[1] = 1f; Stock[6] = 5f;
                // With _tobDay set to today and the day moved one on, exactly one cycle runs.
                // Lumber then lands between 21.05 and 24.2, the supply at 5 between 1.8 and 4.2,
                // and item 1 between 0 and 0.2.
                T.Field("_tobDay").SetValue(day);
                GameState.day = day + 1;
                Call("TobCycles");
                // Lumber at half its cap 40 grows by 40 x 0.1..0.4 x 0.5^2 x 1.05; logs at their cap 24 not at all.
                Assert.InRange(Stock[19], 20f + 40f * 0.1f * 0.25f * 1.05f - 1e-4f, 20f + 40f * 0.4f * 0.25f * 1.05f + 1e-4f);
                Assert.Equal(24f, Stock[20]);
                // A supply is eaten by 8 x 0.1..0.4 a day, never below 0.
                Assert.InRange(Stock[6], 5f - 8f * 0.4f - 1e-4f, 5f - 8f * 0.1f + 1e-4f);
                Assert.InRange(Stock[1], 0f, 1f - 0.8f + 1e-4f);
                // Twenty days away: eight caught up, the rest dropped, the day today.
                GameState.day = day + 21;
                string log = Logged(() => Call("TobCycles"));
                Assert.Contains("(8 days of the camp's making and eating since day " + (day + 1) + ", 12 more not caught up)", log);
                Assert.Equal(day + 21, F<int>("_tobDay"));
                Assert.Equal(0f, Stock[1]);
            }
            finally { back(); }
        }

        [Fact]
        public void TradeTheOfficeAsksLessWhenFullAndPaysOverTheBestAestrinPrice()
        {
            _ = P;
            Func<int, float, int> asks = (item, s) => (int)Call("TobAsks", Good(item), s);
            // Lumber's value 6000 raw (the market's at no supply): 0.68 of it empty, 0.50 full, plus the spread.
            Assert.Equal(Mathf.CeilToInt(6000f * 0.68f * (1f + 0.005f - 0.0049f * (6000f * 0.68f - 1000f) / 29000f)), asks(19, 0f));
            Assert.Equal(Mathf.CeilToInt(3000f * (1f + 0.005f - 0.0049f * 2000f / 29000f)), asks(19, 40f));
            Assert.Equal(Mathf.CeilToInt(9000f * 0.56f * (1f + 0.005f - 0.0049f * (9000f * 0.56f - 1000f) / 29000f)), asks(20, 12f));
            // A supply: 1.5 times the best Aestrin price, less as the store fills (half as much off at full), never under its value.
            var args = new object[] { Good(6), 0f, null, 0f, null, 0f };
            int empty = (int)Call("TobPays", args);
            float best = (float)args[3];
            Assert.Equal(Mathf.FloorToInt(best * 1.5f), empty);
            Assert.Contains((string)args[4], new[] { "Tamarack", "island 15" });
            // At 4, half of the full 8, a quarter comes off: with a best price of 100, the empty
            // pay is 150 and this one 112.
            Assert.Equal(Mathf.FloorToInt(best * 1.5f * 0.75f), (int)Call("TobPays", Good(6), 4f, null, 0f, null, 0f));
        }

        [Fact]
        public void TradeLumberIsBoughtBackBelowItsPriceOnlyUnderItsCap()
        {
            _ = P;
            // The buy-back at stock 10 is 0.6 of the asking price at 11, the stock after the
            // bundle is taken back. At 39.5 it uses the price at 40. From 40, and for logs at
            // their 24, it is -1.
            Func<float, int> back = s => (int)Call("TobBuysBack", Good(19), s, null, 0f);
            Func<float, int> asks = s => (int)Call("TobAsks", Good(19), s);
            Assert.Equal(Mathf.FloorToInt(asks(11f) * 0.6f), back(10f));
            Assert.True(back(10f) < asks(10f));
            Assert.Equal(Mathf.FloorToInt(asks(40f) * 0.6f), back(39.5f));
            Assert.Equal(-1, back(40f));
            Assert.Equal(-1, (int)Call("TobBuysBack", Good(20), 24f, null, 0f));
        }

        [Fact]
        public void TradeTheSavedStockTextIsWrittenAndReadBack()
        {
            Action back = Kept();
            try
            {
                int day = GameState.day;
                Stock.Clear();
                Stock[19] = 12.34567f; Stock[20] = 3f;
                T.Field("_tobDay").SetValue(day);
                // 12.34567 is written with three decimals as 12.346, and 3 with none.
                Call("TobWrite");
                Assert.Equal("1|" + day + "|19=12.346;20=3", GameState.modData["MartelloTower.TradeOffice"]);
                // Read back: the saved goods as saved (none below 0), the unlisted at their start, a later day pulled to today.
                GameState.modData["MartelloTower.TradeOffice"] = "1|" + (day + 5) + "|19=7.5;20=-2;x=4;1";
                string log = Logged(() => Call("TobRead"));
                Assert.Equal(7.5f, Stock[19]);
                Assert.Equal(0f, Stock[20]);
                Assert.Equal(0f, Stock[1]);
                Assert.Equal(day, F<int>("_tobDay"));
                Assert.Contains("as the save keeps it (its day " + (day + 5) + ")", log);
                // Another version's text: set out afresh (lumber 30, logs 16) and written at once.
                GameState.modData["MartelloTower.TradeOffice"] = "2|" + day + "|19=7.5";
                log = Logged(() => Call("TobRead"));
                Assert.Contains("set out afresh (not in this save yet) - lumber 30.0 of 40, logs 16.0 of 24", log);
                Assert.StartsWith("1|" + day + "|", GameState.modData["MartelloTower.TradeOffice"]);
                Assert.Contains("19=30;20=16", GameState.modData["MartelloTower.TradeOffice"]);
            }
            finally { back(); }
        }

        [Fact]
        public void TradeThePortTakesTheSavesNumberElse8ElseCustomIslandApisLast()
        {
            _ = P;
            Port[] ports = Port.ports;
            GameState.modData.TryGetValue("MartelloTower.Port", out string saved);
            Port other = ports.First(p => p != null && p.GetPortName() == "island 15");
            Func<Port[], string, int> pick = (list, stored) =>
            {
                Port.ports = list;
                if (stored == null) GameState.modData.Remove("MartelloTower.Port"); else GameState.modData["MartelloTower.Port"] = stored;
                // PortPickIndex takes one parameter, passed in an args array so the reason it
                // writes back can be read, as the taken-slot case below does.
                return (int)Call("PortPickIndex", new object[] { null });
            };
            try
            {
                // An empty 34-slot list gives 8, both with no saved number and with a saved 20.
                Assert.Equal(8, pick(new Port[34], null));
                Assert.Equal(8, pick(new Port[34], "1|20|3|"));
                var taken = new Port[34]; taken[8] = other;
                var args = new object[] { null };
                Port.ports = taken;
                GameState.modData.Remove("MartelloTower.Port");
                // With slot 8 taken, -1 comes back, and the reason names the port that holds it.
                Assert.Equal(-1, (int)Call("PortPickIndex", args));
                Assert.Contains("8 is taken by 'island 15'", (string)args[0]);
                var longer = new Port[40]; longer[8] = other;
                // A 40-slot list with 8 taken gives -1 until CustomIslandAPI is listed. After that
                // the last slot, 39, is used, or the saved 36. A free 8 still wins over a saved
                // 20.
                Assert.Equal(-1, pick(longer, null));
                // An empty PluginInfo under the key is enough for the plug-in to treat
                // CustomIslandAPI as loaded here.
                Chainloader.PluginInfos["CustomIslandAPI"] = new PluginInfo();
                Assert.Equal(39, pick(longer, null));
                Assert.Equal(36, pick(longer, "1|36|3|"));
                Assert.Equal(8, pick(new Port[40], "1|20|3|"));
            }
            finally
            {
                // The plug-in entry, the port list and the saved port entry are put back as they
                // were.
                Chainloader.PluginInfos.Remove("CustomIslandAPI");
                Port.ports = ports;
                if (saved == null) GameState.modData.Remove("MartelloTower.Port"); else GameState.modData["MartelloTower.Port"] = saved;
            }
        }
    }
}
