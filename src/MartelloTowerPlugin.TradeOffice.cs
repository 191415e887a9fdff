/*
 * Builds and runs the Tamarack camp's trade office: it binds the office's F1 settings, fits a
 * given cabin with furnishings, an oak counter with a clickable ledger, a keeper as trade officer
 * and a trigger box over a goods yard, and tears all of it down again. BuildCampTrade is the entry
 * point. It first calls CampTradeTakeDown, then runs each building step in its own try, so a
 * failed step becomes a warning in the returned report and the later steps still run.
 * CampTradeTick then keeps the stock caught up and drives the ledger while it is open.
 * PatchTradeBook hooks StartMenu.LateUpdate so Esc closes the ledger. Stock is read through TobS
 * per item index, with caps and start values from the settings, and TobFree picks the yard spot
 * for each bought bundle.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TamarackIsland {
    public partial class MartelloTowerPlugin : BaseUnityPlugin {
        // the counter's far side and end (its timbers -1.6..-0.995, ends at TobZ0 and 2.78 + 0.04)
        const float TobX1 = -0.995f;
        /// <summary>
        /// The far end board runs from 2.78 to 2.78 + 0.04 = 2.82, so the counter's collider ends
        /// at the same face as its timbers.
        /// </summary>
        const float TobZ1 = 2.82f;
        ConfigEntry<bool> _tobOn;
        ConfigEntry<int> _tobLumCap;
        ConfigEntry<int> _tobLumStart;
        ConfigEntry<int> _tobLogCap;
        ConfigEntry<int> _tobLogStart;
        ConfigEntry<int> _tobWant;
        ConfigEntry<int> _tobLayers;
        /// <summary>
        /// Keys of warnings already logged; TobWarn adds to this set and nothing here clears it, so
        /// a failure that repeats every tick is logged once.
        /// </summary>
        readonly HashSet<string> _tobWarned = new HashSet<string>();
        Transform _tobYardT;
        CampBox _tobYardBox;
        /// <summary>
        /// True only when a build found at least one good; while false, CampTradeTick ticks the
        /// flag and nothing else.
        /// </summary>
        bool _tobBuilt;
        /// <summary>
        /// The TowerFireplace.LoadEpoch at the last read of the stock; when the two differ, TobSync
        /// reads the stock again.
        /// </summary>
        int _tobEpoch;
        /// <summary>
        /// Counts clicks on the officer; taken modulo the number of lines, it cycles through his
        /// words.
        /// </summary>
        int _tobBlurb;

        // -------------------------------------------------------- Tamarack's trade office
        private void TobConfig() {
            // Binding is done once: a bound _tobOn means every entry is bound. Both PatchTradeBook
            // and BuildCampTrade call this, in either order.
            if (_tobOn != null) return;
            _tobOn = Config.Bind("Tamarack trade office", "Trade office trading", true,
                "The Tamarack camp's trade office trades: the trade officer behind his counter, the ledger on it (the office's own trade book) and the goods yard beside the office. Off: the office stands empty. Read when the camp is built.");
            _tobLumCap = Config.Bind("Tamarack trade office", "Lumber stock at most", 40,
                new ConfigDescription("Bundles of lumber the office holds when full. The camp makes less each day as it fills (Economy Overhaul's rule).",
                    new AcceptableValueRange<int>(1, ChartGameMapValue)));
            _tobLumMade = Config.Bind("Tamarack trade office", "Lumber made a day", DkTop,
                new ConfigDescription("The camp's lumber production a day, as a game market's (Economy Overhaul): an empty office gets 10 to 40% of it each day, a nearly full one very little.",
                    new AcceptableValueRange<float>(0f, 500f)));
            _tobLumStart = Config.Bind("Tamarack trade office", "Lumber stock at the start", 30,
                new ConfigDescription("Bundles of lumber in the office the first time a save meets it.", new AcceptableValueRange<int>(0, ChartGameMapValue)));
            _tobLumLow = Config.Bind("Tamarack trade office", "Lumber price when the stock is low (times its value)", 0.68f,
                new ConfigDescription("What a bundle of lumber costs with the office nearly empty, as a share of the game's value for it (6000 before the Crowns rate: 0.68 is about 2050 Aestrin Crowns). Kicia Bay's best is about 0.70.",
                    new AcceptableValueRange<float>(CreekFilm, 3f)));
            _tobLumFull = Config.Bind("Tamarack trade office", "Lumber price when the stock is full (times its value)", 0.50f,
                new ConfigDescription("What a bundle of lumber costs with the office full (0.50 is about 1510 Aestrin Crowns). Between the two the price goes with the stock.",
                    new AcceptableValueRange<float>(CreekFilm, 3f)));
            _tobLogCap = Config.Bind("Tamarack trade office", "Logs stock at most", 24,
                new ConfigDescription("Bundles of logs the office holds when full.", new AcceptableValueRange<int>(1, ChartGameMapValue)));
            _tobLogMade = Config.Bind("Tamarack trade office", "Logs made a day", 24f,
                new ConfigDescription("The camp's log production a day (as lumber's).", new AcceptableValueRange<float>(0f, 500f)));
            _tobLogStart = Config.Bind("Tamarack trade office", "Logs stock at the start", 16,
                new ConfigDescription("Bundles of logs in the office the first time a save meets it.", new AcceptableValueRange<int>(0, ChartGameMapValue)));
            _tobLogLow = Config.Bind("Tamarack trade office", "Logs price when the stock is low (times its value)", 0.62f,
                new ConfigDescription("What a bundle of logs costs with the office nearly empty, as a share of the game's value for it (9000 before the Crowns rate: 0.62 is about 2800 Aestrin Crowns).",
                    new AcceptableValueRange<float>(CreekFilm, 3f)));
            _tobLogFull = Config.Bind("Tamarack trade office", "Logs price when the stock is full (times its value)", 0.50f,
                new ConfigDescription("What a bundle of logs costs with the office full (0.50 is about 2260 Aestrin Crowns).",
                    new AcceptableValueRange<float>(CreekFilm, 3f)));
            _tobWant = Config.Bind("Tamarack trade office", "Crates of each supply the office wants", 8,
                new ConfigDescription("How many crates or barrels of each food and store the office takes before it has all it needs.", new AcceptableValueRange<int>(1, 200)));
            _tobUse = Config.Bind("Tamarack trade office", "Crates of each supply the camp uses a day", 8f,
                new ConfigDescription("The camp's use of each of its stores a day, as a game market's (Economy Overhaul): 10 to 40% of it each day, so about 2 crates of each at 8.",
                    new AcceptableValueRange<float>(0f, 200f)));
            _tobPay = Config.Bind("Tamarack trade office", "Pay over the best Aestrin price (times)", 1.5f,
                new ConfigDescription("What the office pays for a supply with its store empty: this many times the best price any Aestrin port pays for it today (Bram: high prices).",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            _tobFall = Config.Bind("Tamarack trade office", "Pay falls as the store fills (share)", 0.5f,
                new ConfigDescription("How much less the office pays as its store of a supply fills: 0.5 = half as much with the store all but full. 0: the same pay until it is full. Never under the good's own value.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _tobCatch = Config.Bind("Tamarack trade office", "Days of trade caught up at most", 8,
                new ConfigDescription("Days of the camp's making and eating caught up when you come back after a long time away (Economy Overhaul catches up 8).", new AcceptableValueRange<int>(1, 60)));
            _tobBack = Config.Bind("Tamarack trade office", "Lumber and logs bought back at (share of the office price)", LhGlowDeg,
                new ConfigDescription("What the office pays for a bundle of lumber or logs brought back to its goods yard, as a share of what it would ask for one with that bundle back on its stack (Bram: at a loss to the player). 0.6: about 900 to 1240 Crowns for lumber, 1360 to 1700 for logs - always under what it sells them for and under Kicia Bay's and Chronos's prices. Nothing is bought back once its stack is full.",
                    new AcceptableValueRange<float>(CreekFilm, 0.95f)));
            _tobLayers = Config.Bind("Tamarack trade office", "Layers of goods in the yard", 2,
                new ConfigDescription("How high bought bundles are laid in the goods yard: 1 = side by side on the ground only, 2 = a second layer on top of the first.",
                    new AcceptableValueRange<int>(1, 3)));
        }
        /// <summary>
        /// Gives the default when an entry was never bound, e.g. Cv(null, 8) is 8, so the helpers
        /// below work even before TobConfig has run.
        /// </summary>
        private static int Cv(ConfigEntry<int> e, int d) { return e == null ? d : e.Value; }
        private static float Cv(ConfigEntry<float> e, float d) { return e == null ? d : e.Value; }
        private void TobWarn(string key, string what) {
            // HashSet.Add returns false for a key it already holds, so each key warns only once.
            if (_tobWarned.Add(key))
                Logger.LogWarning("Tamarack: the Tamarack trade office - " + what);
        }

        // the office built anew: its furnishings, goods, counter, officer and yard.
        internal string BuildCampTrade(Transform office, CampBox officeBox,
                                       Transform yard, CampBox yardBox) {
            // The config is bound before _tobOn is read below, and the takedown removes any
            // earlier holder, officer, yard and furnishings, so a rebuild never doubles them.
            TobConfig();
            CampTradeTakeDown();
            string furnished;
            List<string> parts;
            try { furnished = OfpBuild(office, officeBox); }       // its furnishings first, independent of the trading's switch.
            catch (Exception fe) {
                // A failed furnishing does not stop the build; its message takes the furnishings'
                // place in the report.
                furnished = "WARNING: not furnished - " + fe.Message;
                Logger.LogWarning("Tamarack: the trade office's furnishings - " + fe.Message + "\n" + fe.StackTrace);
            }
            // With trading off, the furnishings stay but _tobBuilt keeps the false the takedown
            // gave it, so the tick only runs the flag.
            if (_tobOn != null && !_tobOn.Value)
                return "the trade office's trading switched off in F1 (no officer, ledger or yard); " + furnished;
            // Reached after OfpBuild has already had the null office; trading stays unbuilt here
            // as well.
            if (office == null) return "WARNING: no trade office cabin to fit out";
            parts = new List<string> { furnished };
            // The goods list comes first because _tobBuilt and the price report below are both
            // read from the _tobGoods it fills.
            try { parts.Add(TobGoodsList()); }
            catch (Exception e) {
                parts.Add("WARNING: no goods list - " + e.Message);
                Logger.LogWarning("Tamarack: the trade office's goods - " + e.Message + "\n" + e.StackTrace);
            }
            try { parts.Add(TobCounter(office)); }
            catch (Exception e) {
                parts.Add("WARNING: no counter or ledger - " + e.Message);
                Logger.LogWarning("Tamarack: the trade office's counter - " + e.Message + "\n" + e.StackTrace);
            }
            try { parts.Add(TobOfficerMake(office)); }
            catch (Exception e) {
                parts.Add("WARNING: no trade officer - " + e.Message);
                Logger.LogWarning("Tamarack: the trade officer - " + e.Message + "\n" + e.StackTrace);
            }
            try { parts.Add(TobYardMake(yard, yardBox)); }
            catch (Exception e) {
                parts.Add("WARNING: no goods yard - " + e.Message);
                Logger.LogWarning("Tamarack: the trade office's goods yard - " + e.Message + "\n" + e.StackTrace);
            }
            // _tobOfficer is set only when TobOfficerMake succeeded, so the port is fitted with a
            // null officer if he could not be made.
            try { parts.Add(PortCampFit(yard, yardBox, _tobOfficer)); }
            catch (Exception e) {
                parts.Add("WARNING: the Tamarack port not fitted to the office - " + e.Message);
                Logger.LogWarning("Tamarack: the Tamarack port at the office - " + e.Message + "\n" + e.StackTrace);
            }
            // Any failure here is ignored and adds nothing to the report.
            try { EoLook(); } catch (Exception) { /* companion only */ }
            // A build that found no goods counts as unbuilt, so the tick does no trading.
            _tobBuilt = _tobGoods.Count > 0;
            // TobSync returns false without reading when no save is in play; the prices are still
            // written into the report after it.
            try { TobSync(); parts.Add(TobPricesNow()); }
            catch (Exception e) { parts.Add("WARNING: the prices not read - " + e.Message); }
            return "the trade office (stage 2) in the cabin at E " + officeBox.e.ToString("F1")
                + " N " + officeBox.n.ToString("F1") + ": " + string.Join("; ", parts.ToArray());
        }

        internal void CampTradeTick() {
            // The flag ticks whether or not trading is built, and its failures warn once under
            // their own key.
            try { OfpTick(); } catch (Exception e) { TobWarn("flagtick", "its flag - " + e.Message); }
            if (!_tobBuilt) return;
            // The stock is synced here only while PortActive is false.
            if (!PortActive) {
                try { TobSync(); }
                catch (Exception e) {
                    TobWarn("sync", "its stock and its days - " + e.Message);
                }
            }
            // The ledger ticks only while it is open; any exception in it warns once and closes
            // the ledger, so a broken ledger does not throw every tick.
            if (!_tobOpen) return;
            try { TobBookTick(); }
            catch (Exception e) {
                TobWarn("book", "the ledger - " + e.Message + "\n" + e.StackTrace);
                TobClose();
            }
        }

        internal void CampTradeTakeDown() {
            // The ledger is closed before its holder is destroyed; each step swallows its own
            // exception so the takedown always runs to the end.
            try { TobClose(); } catch (Exception) { }
            if (_tobHolder != null) {
                try { Destroy(_tobHolder); } catch (Exception) { }
                _tobHolder = null;
            }
            // Every reference into the destroyed objects is dropped, so a tick or click after this
            // finds nulls rather than destroyed objects.
            _tobList.Clear();
            _tobBuyBtn = null; _tobSellBtn = null;
            _tobGold = null;
            _tobTitle = _tobInfo = _tobPageText = null;
            _tobMats = null; _tobBroken = false;
            _tobOfficer = null; _tobLedger = null; _tobYard = null; _tobYardT = null;
            _tobBuilt = false;
            // The furnishings go last, after the trading parts that stand in the same cabin.
            OfpTakeDown();
        }

        // the port's patches, and Esc closing the ledger.
        internal static void PatchTradeBook(Harmony h) {
            // Instance may still be null when the patches are applied; when it exists, its config
            // is bound here before anything reads it.
            if (Instance != null) Instance.TobConfig();
            // A failed port patch is only logged; the office then keeps its own ledger and the Esc
            // patch below is still tried.
            try { if (Log != null) Log.LogInfo("Tamarack: " + PortPatch(h) + "."); }
            catch (Exception e) {
                if (Log != null) Log.LogWarning("Tamarack: the Tamarack port NOT fitted (the trade office keeps its own ledger) - " + e.Message);
            }
            // AccessTools.Method returns null when the method is missing; then only the ledger's
            // own close button closes it.
            MethodInfo menu = AccessTools.Method(typeof(StartMenu), "LateUpdate");
            if (menu == null) {
                if (Log != null) Log.LogWarning("Tamarack: StartMenu.LateUpdate not found - Esc will not close the Tamarack trade office's ledger (its close button does).");
                return;
            }
            h.Patch(menu,
                prefix: new HarmonyMethod(typeof(MartelloTowerPlugin), "BeforeStartMenuTrade"));
            if (Log != null) Log.LogInfo("Tamarack: the Tamarack trade office's ledger fitted (Esc closes it).");
        }
        /// <summary>
        /// Harmony prefix on StartMenu.LateUpdate: returning false skips the original for that
        /// frame, and true lets it run as usual.
        /// </summary>
        private static bool BeforeStartMenuTrade() {
            if (!_tobOpen || Instance == null) return true;
            // Leaving play closes the ledger but still lets the menu's own update run.
            if (!GameState.playing) { Instance.TobClose(); return true; }
            // Esc, F10 and joystick button 6 each close the ledger, and the frame's menu update is
            // skipped so the same key is not handled twice.
            if (Input.GetKeyDown("escape") || Input.GetKeyDown("f10") || Input.GetKeyDown(KeyCode.JoystickButton6)) {
                Instance.TobClose();
                return false;
            }
            return true;
        }

        // the camp's goods: the two it sells, and the supplies it buys among the game's own items.
        private string TobGoodsList() {
            // Both lists are emptied first, so building again never doubles a good or an entry.
            _tobGoods.Clear(); _tobEntries.Clear();
            GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return "WARNING: the game's item list is not there - nothing to trade";
            List<string> missing = new List<string>();
            // For goods the office sells, the number is looked up through CampItem with its name;
            // for supplies it is taken as the item index itself. An index out of range, an empty
            // slot, or a prefab lacking Good or ShipItem is skipped and noted by name, or by index
            // when it has none.
            Action<int, int, bool, string> add = delegate(int want, int group, bool sells, string what) {
                int item = want;
                if (sells) item = CampItem(dir, want, what);
                if (item < 0 || item >= dir.Length || dir[item] == null
                    || dir[item].GetComponent<Good>() == null || dir[item].GetComponent<ShipItem>() == null) {
                    missing.Add(what ?? want.ToString());
                    return;
                }
                ShipItem proto = dir[item].GetComponent<ShipItem>();
                // The good index is taken from the game's item-to-good mapping, and the prefab's
                // own name is used when the ShipItem has none.
                _tobGoods.Add(new TobGood {
                    item = item, good = PrefabsDirectory.ItemToGoodIndex(item), group = group, sells = sells,
                    name = string.IsNullOrEmpty(proto.name) ? dir[item].name : proto.name,
                    prefab = dir[item], proto = proto
                });
            };
            // Group 0 holds the two sold goods, group 1 the provisions, group 2 the stores.
            add(TobLumber, 0, true, "lumber");
            add(TobLogs, 0, true, "logs");
            foreach (int i in TobProvisions) add(i, 1, false, null);
            foreach (int i in TobStores) add(i, 2, false, null);
            // The ledger's entries start with one guide page per title, all in group 0, followed
            // by one entry per good with guide -1.
            for (int g = 0; g < TobGuideTitles.Length; g++)
                _tobEntries.Add(new TobEntry { guide = g, group = 0 });
            foreach (TobGood g in _tobGoods)
                _tobEntries.Add(new TobEntry { guide = -1, group = g.group, good = g });
            StringBuilder note = new StringBuilder();
            int sold = 0, buys = 0;
            foreach (TobGood g in _tobGoods) { if (g.sells) sold++; else buys++; }
            // The note reads as "N goods (sells name [item], ...; buys M: name, ...)", with any
            // missing goods added after it.
            note.Append(_tobGoods.Count).Append(" goods (sells ");
            bool first = true;
            foreach (TobGood g in _tobGoods) {
                if (!g.sells) continue;
                note.Append(first ? "" : ", ").Append(g.name).Append(" [").Append(g.item).Append(']');
                first = false;
            }
            note.Append("; buys ").Append(buys).Append(": ");
            first = true;
            foreach (TobGood g in _tobGoods) {
                if (g.sells) continue;
                note.Append(first ? "" : ", ").Append(g.name);
                first = false;
            }
            note.Append(')');
            if (missing.Count > 0)
                note.Append(" - NOT FOUND in the game's items: ").Append(string.Join(", ", missing.ToArray()));
            return note.ToString();
        }

        // the counter: oak timbers with their own collider, and the ledger on it.
        private string TobCounter(Transform office) {
            // The shared oak material is used when it exists; otherwise a mottled oak texture is
            // made for the counter alone.
            Material mat = _cOak ?? CampMat("oak (trade counter)",
                CampTex(CampMottled(DkChunk, new Color32(92, 70, 50, 255), 8f, 6, 7101, 0.02f)), Color.white, 0.06f);
            CampMb porch = new CampMb(0.5f, 2f, true);
            // The counter top: a board from 0.955 to 1 m high over the counter's full width and
            // length.
            porch.Timber(V(TobX0, 0.955f, TobZ0), V(TobX1, 1f, TobZ1));
            // Front board i starts at 0.06 + i * LhBeamClear and is 0.295 high, capped at 0.955 so
            // no board reaches into the top above it.
            for (int i = 0; i < 3; i++) {              // the front: three boards one above the other.
                float r0 = 0.06f + i * LhBeamClear;
                float r1 = Mathf.Min(r0 + 0.295f, 0.955f);
                porch.Timber(V(-1.03f, r0, 0.61f), V(TobX1, r1, 2.79f));
            }
            // The two end boards, each 0.04 thick, run from the floor at 0.06 up to just under the
            // top.
            foreach (float sz0 in new float[] { TobZ0, 2.78f })
                porch.Timber(V(TobX0, 0.06f, sz0), V(TobX1, 0.955f, sz0 + 0.04f));
            // Two more timbers on the counter's inner side, both under the top's underside at
            // 0.955.
            porch.Timber(V(-1.58f, TobDayHi, 0.62f), V(-1.03f, 0.43f, 2.78f));
            porch.Timber(V(TobX0, 0.88f, 0.62f), V(-1.56f, 0.955f, 2.78f));
            porch.Make(office, "trade counter", mat);
            // A single collider covers the whole counter, from the floor at 0.06 up to the top at
            // 1 m and from TobZ0 to TobZ1, so the timbers need no colliders of their own.
            CampCol(office, "trade counter", V(TobX0, 0.06f, TobZ0), V(TobX1, 1f, TobZ1));
            // The ledger on it: a leather-bound book - its open button the trade book.
            Transform lb = new GameObject("the trade office's ledger").transform;
            lb.SetParent(office, false);
            // The book rests at 1 m, the counter top's height, turned 78 degrees about the
            // vertical axis.
            lb.localPosition = V(-1.28f, 1f, 2.25f);
            lb.localRotation = Quaternion.Euler(0f, 78f, 0f);
            CampMb cover = new CampMb(1f);
            // The cover is a bottom board up to TcLip, a top from 0.052 to 0.064 and a spine from
            // -0.19 to -0.17; the pages fill the space between the three.
            cover.Box(V(-0.19f, 0f, -0.14f), V(TcLidY0, TcLip, CabR));          // its bottom board.
            cover.Box(V(-0.19f, 0.052f, -0.14f), V(TcLidY0, 0.064f, CabR));     // its top.
            cover.Box(V(-0.19f, 0f, -0.14f), V(-0.17f, 0.064f, CabR));          // its spine.
            CampMb pages = new CampMb(1f);    // the parchment pages.
            // The pages run from TcLip to 0.052, where the cover's top begins, and from -0.13 to
            // 0.13 in depth, inside the cover's -0.14.
            pages.Box(V(-0.17f, TcLip, -0.13f), V(CreekLip, 0.052f, 0.13f));
            cover.Make(lb, "cover", CampMat("ledger leather",
                CampTex(CampMottled(32, new Color32(96, 46, (byte)StoreTrout, 255), 7f, 3, 7211, 0.02f)), Color.white, 0.08f));
            pages.Make(lb, "pages", CampMat("ledger pages",
                CampTex(CampMottled(32, new Color32(226, 214, 184, 255), 4f, 3, 7213, 0f)), Color.white, 0.02f));
            // The open button: an invisible box at the book's middle.
            GameObject bb = new GameObject("open");
            // The button's renderer is disabled, so only its collider on the world button layer is
            // there to be clicked.
            bb.transform.SetParent(lb, false);
            bb.transform.localPosition = V(0f, 0.032f, 0f);
            bb.layer = WorldButtonLayer();
            bb.AddComponent<MeshFilter>();
            bb.AddComponent<MeshRenderer>().enabled = false;
            bb.AddComponent<BoxCollider>().size = new Vector3(TobDayHi, 0.08f, LhBeamClear);
            TradeOfficeButton b = bb.AddComponent<TradeOfficeButton>();
            // When the button cannot be added, the ledger still stands and the report says it
            // cannot be clicked.
            if (b != null) {
                b.description = "Open the trade office's ledger";
                b.click = delegate { TobOpen(); };
            }
            _tobLedger = lb;
            // F1 formatting prints 2.24 as "2.2".
            return "an oak counter " + 2.24f.ToString("F1") + " m long in the office's front half (its -x side), the ledger on it"
                + (b != null ? "" : " (NOT clickable)");
        }

        // the trade officer: one of the game's port keepers, behind the counter
        // day and night; a click and he explains the office.
        private string TobOfficerMake(Transform office) {
            string missing;
            // Make returns null when it fails, with the reason in missing; on success missing
            // holds the description that starts the report.
            GameObject keeper = AlveLia.GameKeepers.Make(office, "Tamarack trade officer",
                V(OfpPostX, 0.06f, 1.7f), 90f,
                AlveLia.GameKeepers.AlNilemPort, _campOwn, out missing);
            if (keeper == null) return "WARNING: no trade officer - " + missing;
            CampKeeperPaint(keeper, AlveLia.GameKeepers.AlNilemPort, "trade officer");
            GameObject bb = new GameObject("ask the trade officer");
            bb.transform.SetParent(keeper.transform, false);
            // A 0.9 x 1.9 x 0.9 box centred 0.95 up spans the keeper from 0 to 1.9 m, so clicking
            // anywhere on his figure asks him.
            bb.transform.localPosition = new Vector3(0f, 0.95f, 0f);
            bb.AddComponent<MeshFilter>();
            bb.AddComponent<MeshRenderer>().enabled = false;
            bb.layer = WorldButtonLayer();
            bb.AddComponent<BoxCollider>().size = new Vector3(0.9f, 1.9f, 0.9f);
            TradeOfficeButton b = bb.AddComponent<TradeOfficeButton>();
            if (b != null) {
                b.description = "Ask the trade officer";
                b.click = delegate { TobAsk(); };
            }
            // The keeper is switched on only after his button has been added.
            keeper.SetActive(true);
            _tobOfficer = keeper;
            return missing + ", behind the counter day and night"
                + (b != null ? "; click him and he explains the office" : " (NOT clickable)");
        }

        // the officer's words, one at a time in the game's notice window.
        private void TobAsk() {
            // While the port is active, the port's own answer is used instead of these lines.
            if (PortActive) { PortAsk(); return; }
            // The invariant culture and "0.##" make 1.5 print as "1.5" and 2.0 as "2", whatever
            // the system's locale.
            string pay = Cv(_tobPay, 1.5f).ToString("0.##", CultureInfo.InvariantCulture);
            string[] words = new string[] {
                "Good day, captain. This is the garrison's trade office. The ledger on the counter is open to you.",
                "Our lumber and logs are the cheapest in Aestrin waters. They make the passage through the reef worth it.",
                "The camp is hungry. We pay better than any Aestrin port for food and stores: up to " + pay + " times their best price.",
                "Bring what you sell into the goods yard beside the office. What you buy is set out there too.",
                "Everything here is paid in Aestrin Crowns. Our stock comes in every day, and the prices move with it."
            };
            // With five lines, clicks 0 to 4 show them in order and the sixth click starts again
            // from the first.
            string w = words[_tobBlurb % words.Length];
            _tobBlurb++;
            try {
                if (NotificationUi.instance != null)
                    NotificationUi.instance.ShowNotification("The trade officer:\n" + TobWrap(w, 44), 6f);
            } catch (Exception) { }
        }

        // --------------------------------------------------------------- the goods yard
        // One trigger box over the yard (with a kinematic body), no physics joints.
        private string TobYardMake(Transform yard, CampBox box) {
            // With no yard, no trigger is made and _tobYardT stays null, so TobFree finds no spot.
            if (yard == null)
                return "WARNING: no goods yard (none given): bought goods cannot be set out, nothing can be sold";
            _tobYardT = yard;
            _tobYardBox = box;
            // Each side is at least 1 m, so a yard box 0.6 m wide still gets a 1 m trigger.
            float fw = Mathf.Max(1f, box.w), fd = Mathf.Max(1f, box.d);
            GameObject trig = new GameObject("goods yard (the office's warehouse area)");
            trig.transform.SetParent(yard, false);
            // The trigger's centre stands 1.2 m above the yard's origin.
            trig.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            int layer = 0;
            string layerWhy = "layer 0, as the game's warehouses";
            try {
                // Layer 2 is used only when it collides with both layer 0 and layer 2; otherwise,
                // or if the check throws, the trigger stays on layer 0.
                if (!Physics.GetIgnoreLayerCollision(2, 0) && !Physics.GetIgnoreLayerCollision(2, 2)) {
                    layer = 2;
                    layerWhy = "the 'ignore raycast' layer, so clicks pass through it (it meets the goods' layers 0 and 2)";
                }
            } catch (Exception) { }
            trig.layer = layer;
            BoxCollider bc = trig.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            bc.size = new Vector3(fw, PortYardHigh, fd);
            // A kinematic body without gravity lets the trigger get Unity's trigger events without
            // being moved by physics.
            Rigidbody rb = trig.AddComponent<Rigidbody>();
            rb.isKinematic = true; rb.useGravity = false;
            _tobYard = trig.AddComponent<TradeOfficeYard>();
            // The half-extents handed to the yard component are half the width and depth and 1.3 m
            // in height.
            _tobYard.half = new Vector3(fw * 0.5f, 1.3f, fd * 0.5f);
            return "the goods yard " + fw.ToString("F1") + " x " + fd.ToString("F1") + " m at E " + box.e.ToString("F1")
                + " N " + box.n.ToString("F1") + ", its selling trigger " + PortYardHigh.ToString("F1") + " m high on " + layerWhy;
        }

        // a free spot for a good's bundle: a grid over the yard, layer by layer up to
        // the set number of layers, each slot clear of any item; an upper layer only
        // over a taken slot. No measure: a 0.9 m cube.
        private bool TobFree(TobGood g, out Vector3 pos, out Quaternion rot) {
            // The outs are set first, so every false return leaves a zero position and no
            // rotation.
            pos = Vector3.zero; rot = Quaternion.identity;
            if (_tobYardT == null) return false;
            // Each good is measured once and the result cached on it; a failed measure is still
            // marked as done and falls back to a 0.9 m cube lifted by LhGlowDeg.
            if (!g.measured) {
                g.measured = true;
                if (!CampMeasure(g.prefab, out g.size, out g.lay, out g.lift)) {
                    g.size = new Vector3(0.9f, 0.9f, 0.9f);
                    g.lay = Quaternion.identity;
                    g.lift = LhGlowDeg;
                }
            }
            Vector3 s = g.size;
            // Bundles are turned with the yard, times the good's own laying rotation.
            rot = _tobYardT.rotation * g.lay;
            float fw = Mathf.Max(1f, _tobYardBox.w), fd = Mathf.Max(1f, _tobYardBox.d);
            // n slots of width s.x with TcY1 between them need n * s.x + (n - 1) * TcY1 to fit
            // within fw - LhBeamClear; solving that for n gives this floor, and the same holds for
            // rows along the depth.
            int cols = Mathf.FloorToInt((fw - LhBeamClear + TcY1) / (s.x + TcY1));
            int rows = Mathf.FloorToInt((fd - LhBeamClear + TcY1) / (s.z + TcY1));
            // A yard too small for even one bundle has no spot.
            if (cols < 1 || rows < 1) return false;
            // The layers are kept within 1..3 even when the setting is unbound, which gives 2.
            int want = Mathf.Clamp(Cv(_tobLayers, 2), 1, 3);
            // A slot counts as taken when a box of the bundle's size, turned with the yard, placed
            // 0.1 above y0 and searched on all layers including triggers, meets a collider with a
            // ShipItem above it or an ItemRigidbody of its own. The yard's own trigger has
            // neither, so it never takes a slot.
            Func<Vector3, float, bool> bump = delegate(Vector3 ctr, float y0) {
                // a box turned with the yard: any item in it takes the slot.
                foreach (Collider c in Physics.OverlapBox(new Vector3(ctr.x, y0 + 0.1f + s.y * 0.5f, ctr.z),
                                                          s * 0.5f, _tobYardT.rotation,
                                                          ~0, QueryTriggerInteraction.Collide)) {
                    if (c == null) continue;
                    if (c.GetComponentInParent<ShipItem>() != null || c.GetComponent<ItemRigidbody>() != null)
                        return true;
                }
                return false;
            };
            // Layers form the outer loop, so every ground slot is tried before any slot in a
            // higher layer.
            for (int layer = 0; layer < want; layer++) {
                for (int k = 0; k < cols * rows; k++) {
                    // k / cols gives the row and k % cols the column, both centred on the yard's
                    // origin: with 3 columns the x offsets are -1, 0 and 1 times (s.x + TcY1).
                    float fz = (k / cols - (rows - 1) * 0.5f) * (s.z + TcY1);
                    float fx = (k % cols - (cols - 1) * 0.5f) * (s.x + TcY1);
                    Vector3 ctr = _tobYardT.TransformPoint(new Vector3(fx, 0f, fz));
                    // a bundle stands on the ground read under the slot, where there is ground.
                    float landY = ctr.y;
                    // When _dk exists, the ground is read in its local space; a NaN means there is
                    // no ground there, so the slot keeps the yard's own height.
                    if (_dk != null) {
                        Vector3 dl = _dk.transform.InverseTransformPoint(ctr);
                        float ny = LhGround(_dk.transform, dl.x, dl.z);
                        if (!float.IsNaN(ny)) landY = _dk.transform.TransformPoint(new Vector3(dl.x, ny, dl.z)).y;
                    }
                    // Each layer stands s.y + CreekFilm above the one below it.
                    float y = landY + layer * (s.y + CreekFilm);
                    if (layer > 0 && !bump(ctr, landY + (layer - 1) * (s.y + CreekFilm))) continue;  // the layer beneath is taken.
                    if (bump(ctr, y)) continue;
                    // The good's lift is added only to the returned position; the overlap checks
                    // above use the unlifted height.
                    pos = new Vector3(ctr.x, y + g.lift, ctr.z);
                    return true;
                }
            }
            // Every slot on every allowed layer is taken.
            return false;
        }

        // the stock and its days, read again after a load and caught up to today.
        private bool TobSync() {
            // With no save data, while loading or when not playing, nothing is read and the caller
            // learns it from the false.
            if (GameState.modData == null || GameState.currentlyLoading || !GameState.playing) return false;
            // The stock is read again when it has never been read, after a new load changed the
            // epoch, or when the game's day is behind the stored day.
            if (!_tobHave || _tobEpoch != TowerFireplace.LoadEpoch || GameState.day < _tobDay) {
                _tobEpoch = TowerFireplace.LoadEpoch;
                TobRead();
            }
            // Any days between the stored day and today are then caught up.
            if (_tobDay < GameState.day) TobCycles();
            return true;
        }

        // a good's stock the first time a save meets it: the set start for lumber and logs, none of a supply.
        private float TobStart(TobGood g) {
            // Supplies always start at zero.
            if (!g.sells) return 0f;
            // Any sold good other than lumber takes the log settings; the start is clamped to
            // 0..cap, so a start of 30 with a cap of 20 gives 20.
            return Mathf.Clamp(Cv(g.item == TobLumber ? _tobLumStart : _tobLogStart, g.item == TobLumber ? 30 : 16), 0, TobCap(g));
        }

        private int TobCap(TobGood g) {
            // A supply's cap is the number of crates the office wants.
            if (!g.sells) return TobWant();
            // The cap is at least 1, whether a setting or its default is used.
            return Mathf.Max(1, g.item == TobLumber ? Cv(_tobLumCap, 40) : Cv(_tobLogCap, 24));
        }

        private int TobWant() {
            // The default of 8 applies when the setting is unbound, and the result is never under
            // 1.
            return Mathf.Max(1, Cv(_tobWant, 8));
        }

        private float TobS(TobGood g) {
            float have;
            // A good with no stored stock reads as its start value; nothing is written to
            // _tobStock here.
            if (!_tobStock.TryGetValue(g.item, out have)) return TobStart(g);
            return have;
        }
    }
}
