using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set once the goods indices are resolved, so PortGoodsRead does the lookup only once per
        /// session.
        /// </summary>
        bool _portGoodsRead;
        /// <summary>
        /// True once PortCampFit has been given a yard; PortTick places the port only after that.
        /// </summary>
        bool _portHaveYard;
        // Custom Island API's GUID, a port number it reserves, the game's goods count
        // (over 64, which PortGoodsRead skips) and its demand table's length
        const string CiapiGuid = "CustomIslandAPI";
        const int PortCiapiReserved = -1;
        const int PortGoodsCount = 70;
        const int PortDemandSize = 70;
        ConfigEntry<bool> _portListed;
        ConfigEntry<float> _portLumStart;
        ConfigEntry<float> _portLogStart;
        ConfigEntry<float> _portUseStart;
        /// <summary>
        /// Warning keys already logged, so PortWarn reports each problem once.
        /// </summary>
        readonly HashSet<string> _portWarned = new HashSet<string>();
        /// <summary>
        /// Yard transform, its size box and the officer object are stored by PortCampFit and used
        /// later by PortPlace and PortDudeEnsure.
        /// </summary>
        Transform _portYard;
        CampBox _portYardBox;
        GameObject _portOfficer;
        /// <summary>
        /// Frame on which PortMake built the port; PortTick counts its settling wait from here.
        /// </summary>
        int _portMadeFrame;
        /// <summary>
        /// Unscaled time before which PortTick will not call PortMake again; each failure sets its
        /// own delay.
        /// </summary>
        float _portRetryAt;
        /// <summary>
        /// Next unscaled time at which PortTick writes the port's stock, every 10 seconds.
        /// </summary>
        float _portWriteAt;
        /// <summary>
        /// Stops the "not made" warning from repeating on every retry; both failure kinds in
        /// PortMake share it, and a successful pick clears it.
        /// </summary>
        bool _portNoIndexSaid;

        void PortConfig()
        {
            // Binding happens only once; the null check on _portOn makes repeat calls from
            // PortPatch, PortTick and PortCampFit harmless.
            if (_portOn != null) return;
            _portOn = Config.Bind("Tamarack port", "Tamarack is a real port", true, "Tamarack is one of the game's own ports (Aestrin): the trade officer is the game's port officer and the ledger on his counter opens the game's own trade book with Tamarack's market; the ports' trade books list Tamarack on their Aestrin page; mail can be sent there. Off: the trade office keeps its own ledger as before. Taken at once.");
            _portListed = Config.Bind("Tamarack port", "Tamarack listed in the trade books", true, "Tamarack has a line on the Aestrin page of every port's trade book (its prices as you last saw them). With Economy Overhaul the line is there only in Tamarack's own book (EO's book cannot keep a port it does not know). Off: the line is left out (the book at Tamarack still opens and trades). Taken at once.");
            _portLumMade = Config.Bind("Tamarack port", "Lumber made a day", 40f, new ConfigDescription("The camp's lumber, as a game market's production: the more, the faster its stock fills and the cheaper lumber is.", new AcceptableValueRange<float>(0f, 500f)));
            _portLogMade = Config.Bind("Tamarack port", "Logs made a day", 24f, new ConfigDescription("The camp's logs, as a game market's production.", new AcceptableValueRange<float>(0f, 500f)));
            _portUse = Config.Bind("Tamarack port", "Each supply used a day", 8f, new ConfigDescription("The camp's use of each food, drink and store it buys, as a game market's (a negative production): the more, the shorter it runs and the more it pays.", new AcceptableValueRange<float>(0f, 200f)));
            _portLumStart = Config.Bind("Tamarack port", "Lumber in stock at the start", 60f, new ConfigDescription("Lumber in the port's market the first time a save meets the port.", new AcceptableValueRange<float>(-100f, 200f)));
            _portLogStart = Config.Bind("Tamarack port", "Logs in stock at the start", 40f, new ConfigDescription("Logs in the port's market the first time a save meets the port.", new AcceptableValueRange<float>(-100f, 200f)));
            _portUseStart = Config.Bind("Tamarack port", "Each supply in stock at the start", -20f, new ConfigDescription("Each food, drink and store in the port's market the first time a save meets the port (below 0: the camp is short of it, so it pays well).", new AcceptableValueRange<float>(-200f, 100f)));
            _portCatch = Config.Bind("Tamarack port", "Days caught up at most", 8, new ConfigDescription("With Economy Overhaul: the camp's days of making and using caught up when you come back after a long time away (EO catches up 8).", new AcceptableValueRange<int>(1, 60)));
        }

        void PortWarn(string key, string what)
        {
            // HashSet.Add returns false for a key already present, so only the first call with a
            // given key logs.
            if (_portWarned.Add(key)) Logger.LogWarning("Tamarack: the Tamarack port - " + what);
        }

        /// <summary>
        /// True only if the port is switched on, built and restored, and the game's port list still
        /// holds this very port at _portIdx. A slot taken over by another mod makes it false.
        /// </summary>
        internal bool PortActive => _portOn != null && _portOn.Value && _port != null && _portMarket != null && _portRestored && _portIdx >= 0 && Port.ports is Port[] b && _portIdx < b.Length && b[_portIdx] == _port;
        /// <summary>
        /// Also needs the listing option. Under Economy Overhaul the line appears only while the
        /// book open is Tamarack's own (_portBookHere).
        /// </summary>
        bool PortListedNow => PortActive && _portListed != null && _portListed.Value && (_portBookHere || !PortEo()); // under EO his book cannot keep a port it does not know, so the line left out there

        internal static string PortPatch(Harmony h)
        {
            // Called while Harmony patches are fitted; returns a line of text for the log rather
            // than throwing.
            if (Instance == null) return "the Tamarack port not fitted (no plugin)";
            Instance.PortConfig();
            // The keeper component is added once to the plugin's own object.
            if (Instance.GetComponent<TamarackPortKeeper>() == null) Instance.gameObject.AddComponent<TamarackPortKeeper>();
            var said = new List<string>(); var missing = new List<string>();
            // Helper that looks up a game method and patches it as a prefix or postfix with the
            // named static method here. A method that cannot be found goes into missing instead of
            // failing the whole fit.
            Action<Type, string, string, bool> P = (t, name, ours, pre) =>
            {
                var m = AccessTools.Method(t, name);
                if (m == null) { missing.Add(t.Name + "." + name); return; }
                var ho = new HarmonyMethod(typeof(MartelloTowerPlugin), ours);
                if (pre) h.Patch(m, prefix: ho); else h.Patch(m, postfix: ho);
                said.Add(t.Name + "." + name);
            };
            P(typeof(EconomyUI), "InitializeRegionIslands", nameof(AfterTradeBookPages), false); // the book's pages, line included
            P(typeof(EconomyUI), "OpenUI", nameof(BeforeTradeBookOpen), true);        // the book taken at the camp's market
            P(typeof(EconomyUI), "CloseUI", nameof(BeforeTradeBookClose), true);      // the camp's book put away
            P(typeof(SaveLoadManager), "SaveModData", nameof(AfterSaveModData), false);
            // Builds the log line from the found and missing lists. A missing SaveModData hook is
            // named specially because PortTick's 10-second write then stands in for it.
            return "the Tamarack port fitted (" + string.Join(", ", said.ToArray()) + (missing.Count > 0 ? "; NOT FOUND: " + string.Join(", ", missing.ToArray()) + " - " + (missing.Contains("SaveLoadManager.SaveModData") ? "the port's stock is written every 10 s instead" : "see above") : "") + "; Economy Overhaul's price cap answered for Tamarack when the game runs)";
        }

        static void AfterTradeBookPages() { PortListSync(); }

        static void BeforeTradeBookOpen(IslandMarket islandMarket)
        {
            var me = Instance;
            if (me == null) return;
            // Compares by reference, so the flag is true only when the book is opened from this
            // port's own market. PortListSync then sees the new state before the page is drawn.
            me._portBookHere = me._portMarket != null && ReferenceEquals(islandMarket, me._portMarket);
            PortListSync();
        }

        static void BeforeTradeBookClose()
        {
            var me = Instance;
            // Does nothing unless the book was open at Tamarack, so closing books elsewhere leaves
            // the list alone.
            if (me == null || !me._portBookHere) return;
            me._portBookHere = false;
            PortListSync();
        }

        static void AfterSaveModData()
        {
            try
            {
                // Writes the port's stock right after the game writes its mod data. Any exception
                // is swallowed so it never reaches the game's save method.
                if (Instance != null) Instance.PortWrite();
            }
            catch (Exception) { }
        }

        internal void PortTick()
        {
            if (_portOn == null) PortConfig();
            // The port needs both its own option and a working Dalkey Islands build. Otherwise any
            // built port is taken down, the listing is rechecked and nothing more runs.
            if (!_portOn.Value || _dkOn == null || !_dkOn.Value || _dkFailed)
            {
                if (_portGo != null) PortTakeDown(_portOn.Value ? "the Dalkey Islands are not built" : "switched off in F1");
                PortListCheck();
                return;
            }
            // Nothing is built or changed while a save is loading.
            if (GameState.currentlyLoading) return;
            if (_portGo == null)
            {
                // The (object) casts test the C# reference, so references to Unity objects that
                // were destroyed (and compare equal to null) are still found and cleared before a
                // rebuild.
                if ((object)_port != null || (object)_portMarket != null) PortForget();
                // Waits for the port list, the shifting world, the floating-origin manager and the
                // prefab directory, and for any retry delay set by a failed attempt.
                if (Port.ports == null || Refs.shiftingWorld == null || FloatingOriginManager.instance == null || PrefabsDirectory.instance == null || Time.unscaledTime < _portRetryAt) return;
                PortMake();
                return;
            }
            if (!_portStarted)
            {
                // After building, waits at least 4 frames. It waits up to 600 frames for the
                // holder's IslandHorizon to take up the port's economy, then moves the port into
                // the shifting world and destroys the holder.
                if (Time.frameCount < _portMadeFrame + 4) return;
                if (_portHolderHz != null && _portHolderHz.economy != _portEco && Time.frameCount < _portMadeFrame + 600) return;
                _portStarted = true;
                // SetParent with true keeps the world position, so the port does not move when it
                // leaves the holder.
                if (Refs.shiftingWorld != null) _portGo.transform.SetParent(Refs.shiftingWorld, true);
                if (_portHolder != null)
                {
                    try { Destroy(_portHolder); } catch (Exception) { }
                }
                _portHolder = null;
                _portHolderHz = null;
            }
            var ports = Port.ports;
            // If the list is gone or now too short for the index, the port cannot stay registered
            // and is taken down.
            if (ports == null || _portIdx >= ports.Length) { PortTakeDown("the game's port list is gone"); return; }
            if (!ReferenceEquals(ports[_portIdx], _port))
            {
                // An emptied slot is given back to this port. A slot held by another port means
                // the index was taken, so the port is taken down and a rebuild is tried 5 seconds
                // later.
                if (ports[_portIdx] == null) ports[_portIdx] = _port;
                else
                {
                    PortTakeDown("its number " + _portIdx + " was taken by '" + ports[_portIdx].GetPortName() + "'");
                    _portRetryAt = Time.unscaledTime + 5f;
                    return;
                }
            }
            if (!GameState.playing) return;
            // A new load (LoadEpoch changed) or a port not yet restored gets PortRestore. The rest
            // waits for the next tick.
            if (!_portRestored || _portEpoch != TowerFireplace.LoadEpoch) { PortRestore(); return; }
            // Until placed at the yard, the port follows the Dalkey object's position.
            if (!_portPlaced && _dk != null) _portGo.transform.position = _dk.transform.position;
            // Run every tick so changes to the production settings take effect at once.
            PortProductionSet();
            // Keeps the Dalkey horizon pointed at this port's economy if anything else changed it.
            if (_dkHorizon != null && _dkHorizon.economy != _portEco) _dkHorizon.economy = _portEco;
            if (!_portPlaced && _portHaveYard) PortPlace();
            // Rebuilds the officer's PortDude if it is missing or serves another port.
            if (_portDude == null || _portDude.GetPort() != _port) PortDudeEnsure();
            PortListCheck();
            PortEoDays();
            // Throttled write of the port's stock: at most once every 10 seconds of unscaled time.
            if (Time.unscaledTime >= _portWriteAt)
            {
                _portWriteAt = Time.unscaledTime + 10f;
                PortWrite();
            }
        }

        static bool PortCiapi()
        {
            // Custom Island API counts as loaded if its GUID is among BepInEx's loaded plugins;
            // any error reads as not loaded.
            try { return Chainloader.PluginInfos.ContainsKey(CiapiGuid); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Reads the index saved with this save's mod data under PortKey. The text must begin "1|"
        /// followed by an integer, so "1|40|..." gives 40. Anything else, or an error, gives -1.
        /// </summary>
        static int PortStoredIndex()
        {
            try
            {
                if (GameState.modData != null && GameState.modData.TryGetValue(PortKey, out string saved) && !string.IsNullOrEmpty(saved))
                {
                    var parts = saved.Split('|');
                    if (parts.Length >= 2 && parts[0] == "1" && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx)) return idx;
                }
            }
            catch (Exception) { }
            return -1;
        }

        int PortPickIndex(out string why)
        {
            why = null;
            var ports = Port.ports;
            if (ports == null) { why = "the game's port list is not made yet"; return -1; }
            // The longer list can be used only if the port list is longer than PortGameCount and
            // Custom Island API is loaded.
            bool big = ports.Length > PortGameCount && PortCiapi();
            // A number counts as free only if it is empty or already holds this port. Below
            // PortGameCount only 8 qualifies. From PortGameCount up it needs Custom Island API
            // loaded and must not be PortCiapiReserved.
            Func<int, bool> free = i =>
            {
                if (i < 0 || i >= ports.Length) return false;
                if (ports[i] != null && !ReferenceEquals(ports[i], _port)) return false;
                if (i >= PortGameCount) return big && i != PortCiapiReserved;
                return i == 8;
            };
            int stored = PortStoredIndex();
            // Order of preference: the index this save already uses, then 8, then the highest free
            // index in the longer list, searched from the end downward.
            if (stored >= 0 && free(stored)) { why = "the number this save keeps"; return stored; }
            if (free(8))
            {
                why = stored >= 0 ? "the game's free number (this save's " + stored + " is taken)" : "the game's free number";
                return 8;
            }
            if (big)
            {
                for (int i = ports.Length - 1; i >= PortGameCount; i--)
                    if (free(i)) { why = "8 is taken; Custom Island API's longer list"; return i; }
            }
            // No free index: the reason names the port holding 8 (or "?") and why no longer list
            // can be used. -1 makes PortMake log it and retry.
            string holder = ports.Length > 8 && ports[8] != null ? "'" + ports[8].GetPortName() + "'" : "?";
            why = "8 is taken by " + holder + " and " + (ports.Length > PortGameCount ? "Custom Island API is not loaded" : "the game's lists are 34 long (no Custom Island API)") + " - no number is safe";
            return -1;
        }

        bool PortGoodsRead()
        {
            // Returns false only when the prefab directory is not ready. The flag then stays
            // unset, so a later call tries again.
            if (_portGoodsRead) return true;
            var dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return false;
            // Maps a prefab item index to a good index, or -1 if the item is out of range, empty,
            // not a Good, or maps outside 1 to PortGoodsCount-1. Goods 45, 51 and DkChunk are
            // refused.
            Func<int, int> goodOf = item =>
            {
                if (item < 0 || item >= dir.Length || dir[item] == null || dir[item].GetComponent<Good>() == null) return -1;
                int good = PrefabsDirectory.ItemToGoodIndex(item);
                if (good <= 0 || good >= PortGoodsCount || good == 45 || good == 51 || good == DkChunk) return -1;
                return good;
            };
            _portLumberGood = goodOf(CampItem(dir, TobLumber, "lumber"));
            _portLogsGood = goodOf(CampItem(dir, TobLogs, "logs"));
            // The supply list is built in order from the provisions and then the stores, without
            // lumber, logs, duplicates or refused goods.
            _portSupplyGoods.Clear();
            foreach (int item in TobProvisions)
            {
                int good = goodOf(item);
                if (good > 0 && good != _portLumberGood && good != _portLogsGood && !_portSupplyGoods.Contains(good)) _portSupplyGoods.Add(good);
            }
            foreach (int item in TobStores)
            {
                int good = goodOf(item);
                if (good > 0 && good != _portLumberGood && good != _portLogsGood && !_portSupplyGoods.Contains(good)) _portSupplyGoods.Add(good);
            }
            _portGoodsRead = true;
            return true;
        }

        void PortProductionSet()
        {
            // Nothing is set until the market and its production array exist and the goods are
            // resolved.
            if (_portMarket == null || _portMarket.production == null || !PortGoodsRead()) return;
            float[] p = _portMarket.production;
            Action<int, float> set = (g, v) =>
            {
                // Writes only in-range indices, so a -1 (unresolved good) is skipped, and only
                // when the value changed.
                if (g > 0 && g < p.Length && p[g] != v) p[g] = v;
            };
            set(_portLumberGood, _portLumMade.Value);
            set(_portLogsGood, _portLogMade.Value);
            // Supplies are negative production. With the defaults, lumber gets 40, logs 24 and
            // each supply -8.
            foreach (int g in _portSupplyGoods) set(g, -_portUse.Value);
        }

        void PortMake()
        {
            int idx = PortPickIndex(out string why);
            // With no usable index, warns once and tries again 30 seconds later.
            if (idx < 0)
            {
                if (!_portNoIndexSaid)
                {
                    _portNoIndexSaid = true;
                    Logger.LogWarning("Tamarack: the Tamarack port NOT made - " + why + ". The trade office keeps its own ledger.");
                }
                _portRetryAt = Time.unscaledTime + 30f;
                return;
            }
            // Goods not resolvable yet: retry in 2 seconds.
            if (!PortGoodsRead()) { _portRetryAt = Time.unscaledTime + 2f; return; }
            // With Economy Overhaul present but its price cap unanswerable for Tamarack, the port
            // is not built, and the next try waits an hour.
            if (!PortEoGuard())
            {
                if (!_portNoIndexSaid)
                {
                    _portNoIndexSaid = true;
                    Logger.LogWarning("Tamarack: the Tamarack port NOT made - Economy Overhaul is here and its price cap could not be answered for Tamarack (EO would then refuse to save its economy). The trade office keeps its own ledger.");
                }
                _portRetryAt = Time.unscaledTime + 3600f;
                return;
            }
            _portNoIndexSaid = false;
            GameObject go = null, holder = null;
            try
            {
                float lat = _dkLat != null ? _dkLat.Value : DkHomeLat;
                float lon = _dkLong != null ? _dkLong.Value : 5f;
                // Real position is longitude times 9000 on x and (latitude - 36) times 9000 on z,
                // then moved into shifting-world space. For example, longitude 5 and latitude 37
                // give (45000, 0, 9000).
                Vector3 at = FloatingOriginManager.instance.RealPosToShiftingPos(new Vector3(lon * 9000f, 0f, (lat - 36f) * 9000f));
                at.y = 0f;
                // The port is first built under a holder carrying a disabled IslandHorizon with
                // island index -1. PortTick destroys the holder once the port has settled.
                holder = new GameObject("Tamarack port holder (Tamarack Island)");
                holder.SetActive(false);
                holder.transform.SetParent(Refs.shiftingWorld, true);
                holder.transform.position = at;
                holder.transform.rotation = Quaternion.identity;
                var hz = holder.AddComponent<IslandHorizon>();
                hz.enabled = false;
                hz.islandIndex = -1;
                holder.SetActive(true);

                go = new GameObject("port M " + idx + " Tamarack (Tamarack Island)");
                // The port object stays inactive while its components are added and filled in, so
                // Unity runs their Awake and OnEnable only at SetActive(true) below, with the
                // fields already set.
                go.SetActive(false);
                go.transform.SetParent(holder.transform, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                // Layer 2 is Unity's built-in Ignore Raycast layer; PortPlace warns if that layer
                // does not collide with layer 0.
                go.layer = 2;
                var port = go.AddComponent<Port>();
                port.portIndex = idx;
                port.region = PortRegion.medi;
                port.localMap = default(LocalMap);
                port.alwaysUseWorldMap = true;
                port.hubPort = false;
                // portName, producedGoodPrefabs and destinationPorts are set through Traverse; the
                // port gets empty goods and destination arrays.
                var portFields = Traverse.Create(port);
                portFields.Field("portName").SetValue("Tamarack");
                portFields.Field("producedGoodPrefabs").SetValue(new GameObject[0]);
                portFields.Field("destinationPorts").SetValue(new Port[0]);
                var eco = go.AddComponent<IslandEconomy>();
                // Demand arrays are PortDemandSize long and production PortGoodsCount long;
                // PortProductionSet and PortGoodsRead keep indices below that.
                eco.baseDemand = new int[PortDemandSize];
                Traverse.Create(eco).Field("currentDemand").SetValue(new int[PortDemandSize]);
                port.island = eco;
                var market = go.AddComponent<IslandMarket>();
                market.production = new float[PortGoodsCount];
                PortMarketSettings(market, idx);
                // The warehouse trigger starts disabled at 1 m; PortPlace sizes and enables it at
                // the yard. The kinematic Rigidbody is there because Unity reports trigger
                // contacts only when one side has a Rigidbody.
                var area = go.AddComponent<BoxCollider>();
                area.isTrigger = true;
                area.size = Vector3.one;
                area.enabled = false;
                var body = go.AddComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;
                go.AddComponent<IslandMarketWarehouseArea>();
                var mark = go.AddComponent<TamarackPortMark>();
                mark.index = idx;
                mark.port = port;

                // The fields are stored before PortProductionSet, which reads _portMarket, and
                // before activation.
                _portGo = go; _port = port; _portEco = eco; _portMarket = market; _portArea = area; _portIdx = idx;
                _portHolder = holder; _portHolderHz = hz;
                PortProductionSet();
                go.SetActive(true);
                _portSupplyRef = market.currentSupply;
                // Registration in Port.ports comes after activation. PortTick later checks that
                // this slot still holds this port.
                Port.ports[idx] = port;
                // The market's own price book must reach index idx; a short one is copied into a
                // longer array, and the port's own entry gets a fresh PriceReport.
                if (market.knownPrices == null || market.knownPrices.Length <= idx)
                {
                    var longer = new PriceReport[Mathf.Max(idx + 1, Port.ports.Length)];
                    if (market.knownPrices != null) Array.Copy(market.knownPrices, longer, market.knownPrices.Length);
                    market.knownPrices = longer;
                }
                if (market.knownPrices[idx] == null) market.knownPrices[idx] = new PriceReport();
                // An index beyond the game's lists means every other market's book must also grow.
                if (idx >= PortGameCount) PortLongerBooks(idx);
                _portMadeFrame = Time.frameCount;
                // Resets the settle, restore and place steps so PortTick runs them again for this
                // new port.
                _portStarted = false;
                _portRestored = false;
                _portPlaced = false;
                PortRepointMissions();
                Logger.LogInfo("Tamarack: the Tamarack port made - the game's port " + idx + " (" + why + ") '" + port.GetPortName() + "', Aestrin, its market " + PortProductionText() + "; " + (PortEo() ? "Economy Overhaul is here: the camp's day is run here, EO's own way" : "the game's own market clock turns it") + ".");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Tamarack: the Tamarack port could not be made - " + e.Message + "\n" + e.StackTrace + " (the trade office keeps its own ledger)");
                // On failure, partly built objects are destroyed, all references dropped and a
                // rebuild tried in 60 seconds.
                if (go != null)
                {
                    try { Destroy(go); } catch (Exception) { }
                }
                if (holder != null)
                {
                    try { Destroy(holder); } catch (Exception) { }
                }
                PortForget();
                _portRetryAt = Time.unscaledTime + 60f;
            }
        }

        void PortMarketSettings(IslandMarket m, int idx)
        {
            IslandMarket model = null;
            try
            {
                var ports = Port.ports;
                // Takes its settings from the CampStandInIsland port's market, else from the first
                // Aestrin (medi) port that has one. With neither, the game's defaults stay.
                if (ports != null && ports.Length > CampStandInIsland && ports[CampStandInIsland] != null) model = ports[CampStandInIsland].GetComponent<IslandMarket>();
                if (model == null && ports != null)
                {
                    foreach (var p in ports)
                    {
                        if (p == null || p.region != PortRegion.medi) continue;
                        model = p.GetComponent<IslandMarket>();
                        if (model != null) break;
                    }
                }
            }
            catch (Exception) { model = null; }
            if (model != null)
            {
                m.econCycleDuration = model.econCycleDuration;
                m.wealthMult = model.wealthMult;
                m.pricePerGoodMult = model.pricePerGoodMult;
                m.goodsSoftCapOverride = model.goodsSoftCapOverride;
            }
            // Under Economy Overhaul the soft cap comes from PortEoBaseCap, not from the model
            // market.
            if (PortEo()) m.goodsSoftCapOverride = PortEoBaseCap(idx);
            m.supplyPurchaseLimit = 1f;
            m.allowCurrencyConversion = false;
        }

        static void PortLongerBooks(int idx)
        {
            try
            {
                foreach (var p in Port.ports)
                {
                    var market = p != null ? p.GetComponent<IslandMarket>() : null;
                    // Only books too short to hold idx are replaced; missing books are left alone.
                    // For example, idx 40 with 41 ports turns a 34-entry book into 41, keeping the
                    // old entries.
                    if (market == null || market.knownPrices == null || market.knownPrices.Length > idx) continue;
                    var longer = new PriceReport[Mathf.Max(idx + 1, Port.ports.Length)];
                    Array.Copy(market.knownPrices, longer, market.knownPrices.Length);
                    market.knownPrices = longer;
                }
            }
            catch (Exception) { }
        }

        void PortRepointMissions()
        {
            try
            {
                var missions = PlayerMissions.missions;
                if (missions == null) return;
                int ends = 0;
                foreach (var mission in missions)
                {
                    if ((object)mission == null) continue;
                    // A mission end counts only if it still holds a port object that Unity reports
                    // as destroyed and whose index matches this port. That end is pointed at the
                    // newly built port.
                    if ((object)mission.destinationPort != null && mission.destinationPort == null && mission.destinationPort.portIndex == _portIdx)
                    {
                        mission.destinationPort = _port;
                        ends++;
                    }
                    if ((object)mission.originPort != null && mission.originPort == null && mission.originPort.portIndex == _portIdx)
                    {
                        mission.originPort = _port;
                        ends++;
                    }
                }
                if (ends > 0) Logger.LogInfo("Tamarack: the Tamarack port - " + ends + " mission end(s) given the port made again.");
            }
            catch (Exception) { }
        }

        void PortPlace()
        {
            // Needs the port, its trigger and a yard from PortCampFit; otherwise does nothing and
            // PortTick tries again later.
            if (_portGo == null || _portArea == null || !_portHaveYard || _portYard == null) return;
            _portGo.transform.SetPositionAndRotation(_portYard.position, _portYard.rotation);
            // The trigger box takes the yard's width and depth, at least 1 m each, and
            // PortYardHigh in height, raised 1.2 m.
            float w = Mathf.Max(1f, _portYardBox.w), d = Mathf.Max(1f, _portYardBox.d);
            _portArea.size = new Vector3(w, PortYardHigh, d);
            _portArea.center = new Vector3(0f, 1.2f, 0f);
            _portArea.enabled = true;
            _portPlaced = true;
            // GetIgnoreLayerCollision true means layers 2 and 0 ignore each other, which could
            // hide goods from the trigger; this is warned about once.
            if (Physics.GetIgnoreLayerCollision(2, 0)) PortWarn("layer", "the game's layer 2 does not meet layer 0 - goods carried into the yard may not be seen by the port's warehouse");
            Logger.LogInfo("Tamarack: the Tamarack port's market at the camp's goods yard - its warehouse " + w.ToString("F1") + " x " + d.ToString("F1") + " m.");
        }

        void PortDudeEnsure()
        {
            if (_port == null || _portOfficer == null) return;
            // Keeps a dude that already serves this port; one serving another port is destroyed
            // and replaced.
            if (_portDude != null && _portDude.GetPort() == _port) return;
            if (_portDude != null)
            {
                try { Destroy(_portDude.gameObject); } catch (Exception) { }
                _portDude = null;
            }
            // The dude is a child of the officer, 0.9 m up, with a trigger sphere of radius
            // PortDudeReach. Its port and mission table are set before activation so they exist
            // when its own start-up runs.
            var go = new GameObject("port dude (Tamarack port)");
            go.SetActive(false);
            go.transform.SetParent(_portOfficer.transform, false);
            go.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            go.layer = 2;
            var reach = go.AddComponent<SphereCollider>();
            reach.isTrigger = true;
            reach.radius = PortDudeReach;
            var body = go.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            var dude = go.AddComponent<PortDude>();
            var dudeFields = Traverse.Create(dude);
            dudeFields.Field("port").SetValue(_port);
            dudeFields.Field("missionTable").SetValue(go.transform);
            go.SetActive(true);
            // Registers the dude with the port only if the port does not already hold this one.
            if (!ReferenceEquals(_port.GetDude(), dude)) _port.RegisterDude(dude);
            _portDude = dude;
        }

        internal string PortCampFit(Transform yard, CampBox yardBox, GameObject officer)
        {
            if (_portOn == null) PortConfig();
            _portYard = yard;
            _portYardBox = yardBox;
            // Stores the new yard and officer and clears the placed flag, so the port moves to
            // this yard even if it was placed before.
            _portHaveYard = yard != null;
            _portOfficer = officer;
            _portPlaced = false;
            if (!_portOn.Value) return "the Tamarack port switched off in F1 (the office keeps its own ledger)";
            // If the port is not built yet, PortTick places it and adds the officer's dude once it
            // is.
            if (_portGo == null) return "the Tamarack port not made yet (it is fitted to the office when it is)";
            PortPlace();
            PortDudeEnsure();
            return "the Tamarack port (the game's port " + _portIdx + ") at the goods yard, the trade officer its port officer" + (_portDude != null ? "" : " (NOT yet)");
        }

        float PortStart(int g)
        {
            // Starting stock by good: lumber and logs have their own settings, each supply the
            // shared setting, any other good 0.
            if (g == _portLumberGood) return _portLumStart.Value;
            if (g == _portLogsGood) return _portLogStart.Value;
            if (!_portSupplyGoods.Contains(g)) return 0f;
            return _portUseStart.Value;
        }
    }
}
