/*
 * Keeps the Tamarack port's stock of goods across saves, advances it day by day, and shows the
 * port in the game's trade book. The stock is stored in GameState.modData under PortKey and read
 * back by PortRestore. PortWrite does nothing until PortRestore has run in the current load epoch,
 * so PortRestore must come first. PortEoDays then applies the camp's missed days of making and
 * using, with Economy Overhaul's own rules reached by reflection, or with copies of those rules.
 * PortEoGuard installs static Harmony prefixes that answer that mod's price cap for Tamarack's
 * port index. PortTakeDown and PortGone free the port's slot in Port.ports and clear the shared
 * fields through PortForget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The last day whose making and using has been applied to the stock. It is saved with the
        /// stock, and PortEoDays brings it up to GameState.day.
        /// </summary>
        int _portDay;
        /// <summary>
        /// Counts the officer's talks, so PortAsk gives its lines in turn, wrapping around with a
        /// modulo.
        /// </summary>
        int _portBlurb;
        /// <summary>
        /// The listing state that PortListCheck last synced, so PortListSync runs only when that
        /// state changes. It starts at -1, which also stands for "not listed".
        /// </summary>
        int _portListWant = -1;   // -1: not listed, as PortListCheck's want
        /// <summary>
        /// Static, so the trade-book log lines are limited to six per session, across all
        /// instances.
        /// </summary>
        static int _portListSaid;
        /// <summary>
        /// Static because PortEoGuard is static and may patch long after plugin start-up.
        /// </summary>
        static Harmony HarmonyInst;   // the plug-in's Harmony, for PortEoGuard's late patches
        // Economy Overhaul's port rules, looked up once (static: the Harmony hooks read them)
        static bool _peLooked;
        /// <summary>
        /// True once Economy Overhaul is counted as present. This is also set when its members
        /// could not be looked up, so every caller falls back when a MethodInfo below is null.
        /// </summary>
        static bool _peHere;
        static MethodInfo _peCap;
        static MethodInfo _peBaseCap;
        static MethodInfo _pePricingCap;
        static MethodInfo _peDeficit;
        static MethodInfo _peFlow;
        static MethodInfo _peOwns;
        static FieldInfo _peReady;
        /// <summary>
        /// PortEoGuard patches at most once. After the first try it returns the stored _peGuardOk.
        /// </summary>
        static bool _peGuardTried;
        static bool _peGuardOk;

        // Restores the port's stock: from the game's own save when another mod swapped it in, else from our notes, else afresh.
        private void PortRestore()
        {
            // Nothing can be restored or written without the market and the save's modData
            // dictionary.
            if (_portMarket == null || GameState.modData == null)
            {
                return;
            }
            // The live supply array differs from the one recorded at the last restore or write.
            // That means something else, such as the game's own save load, swapped in a new array,
            // and that array is taken as the stock.
            bool keptByGame = _portSupplyRef != null && _portMarket.currentSupply != _portSupplyRef && _portMarket.currentSupply != null;
            int savedDay = GameState.day;
            int savedIdx = -1;
            string how;
            bool noted = false;
            Dictionary<int, float> notes = new Dictionary<int, float>();
            string raw;
            // The notes read "1|<port index>|<day>|<good>:<amount>,...". For example,
            // "1|7|42|3:12.5,9:-4" gives savedIdx 7, day 42 and the notes {3:12.5, 9:-4}.
            if (GameState.modData.TryGetValue(PortKey, out raw) && !string.IsNullOrEmpty(raw))
            {
                try
                {
                    string[] parts = raw.Split('|');
                    int day;
                    if (parts.Length >= 4 && parts[0] == "1"
                        && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out savedIdx)
                        && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out day))
                    {
                        foreach (string pair in parts[3].Split(','))
                        {
                            int colon = pair.IndexOf(':');
                            int good;
                            float amount;
                            // A pair is skipped if it has no colon or nothing before it, if its
                            // good is 0 or less, or if its amount is NaN or infinite. A later
                            // duplicate of the same good overwrites the earlier one.
                            if (colon > 0
                                && int.TryParse(pair.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out good)
                                && float.TryParse(pair.Substring(colon + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out amount)
                                && good > 0 && !float.IsNaN(amount) && !float.IsInfinity(amount))
                            {
                                notes[good] = amount;
                            }
                        }
                        savedDay = day;
                        noted = true;
                    }
                }
                catch (Exception ex)
                {
                    // If the notes cannot be read, they are treated as absent, and the stock is
                    // then built afresh below (unless the game kept it).
                    PortWarn("read", "its stock could not be read from the save's notes - " + ex.Message);
                    noted = false;
                    notes.Clear();
                }
            }
            // The game kept a stock, but the notes say it belonged to a different port index. The
            // game's array is then not trusted, and the notes win.
            if (keptByGame && noted && savedIdx != _portIdx)
            {
                keptByGame = false;
            }
            float[] stock = _portMarket.currentSupply;
            // The stock array is made at least as long as production, so PortEoCycle and the
            // writes below can index every produced good. Existing values are copied into the
            // longer array.
            if (stock == null || stock.Length < _portMarket.production.Length)
            {
                float[] grown = new float[_portMarket.production.Length];
                if (stock != null)
                {
                    Array.Copy(stock, grown, stock.Length);
                }
                stock = grown;
                _portMarket.currentSupply = stock;
            }
            if (keptByGame)
            {
                how = "as the game's save keeps it" + (noted ? " (its day " + savedDay.ToString() + ")" : "");
            }
            else if (noted)
            {
                // The whole array is cleared first, so goods absent from the notes become 0. Notes
                // for goods beyond the array's end are dropped.
                Array.Clear(stock, 0, stock.Length);
                foreach (KeyValuePair<int, float> kv in notes)
                {
                    if (kv.Key < stock.Length)
                    {
                        stock[kv.Key] = kv.Value;
                    }
                }
                how = "from the save's notes (its day " + savedDay.ToString() + ")";
            }
            else
            {
                // Fresh start: every good from index 1 up gets PortStart's amount. Index 0 is
                // never filled, matching the parse rule that goods must be greater than 0.
                Array.Clear(stock, 0, stock.Length);
                for (int good = 1; good < stock.Length; good++)
                {
                    stock[good] = PortStart(good);
                }
                how = "set out afresh (F1's start)";
                try
                {
                    string office;
                    // The trade office's record reads "1|...|<item>=<amount>;...". Only entries
                    // whose item maps to the lumber or logs good replace those two starting
                    // amounts. Any failure here keeps PortStart's values.
                    if (GameState.modData.TryGetValue(TobKey, out office) && !string.IsNullOrEmpty(office))
                    {
                        string[] officeParts = office.Split('|');
                        if (officeParts.Length >= 3 && officeParts[0] == "1")
                        {
                            foreach (string entry in officeParts[2].Split(';'))
                            {
                                int eq = entry.IndexOf('=');
                                int item;
                                float amount;
                                if (eq > 0
                                    && int.TryParse(entry.Substring(0, eq), NumberStyles.Integer, CultureInfo.InvariantCulture, out item)
                                    && float.TryParse(entry.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out amount))
                                {
                                    int good = PrefabsDirectory.ItemToGoodIndex(item);
                                    if (good > 0 && good < stock.Length && (good == _portLumberGood || good == _portLogsGood))
                                    {
                                        stock[good] = amount;
                                        how = "set out afresh, its lumber and logs from the trade office's own stock";
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            try
            {
                Port[] ports = Port.ports;
                PriceReport[] known = GameState.playerKnownPrices;
                // The save had the port at another index, and a different port now holds that
                // index. The player's known-price page for that index describes Tamarack, not the
                // current port, so it is cleared.
                if (noted && savedIdx >= 0 && savedIdx != _portIdx && ports != null && savedIdx < ports.Length
                    && ports[savedIdx] != null && !ReferenceEquals(ports[savedIdx], _port)
                    && known != null && savedIdx < known.Length && known[savedIdx] != null)
                {
                    known[savedIdx] = null;
                    Logger.LogInfo("Tamarack: the Tamarack port - this save kept it as port " + savedIdx.ToString() + ", now '" + ports[savedIdx].GetPortName() + "'s number: the notebook's page for " + savedIdx.ToString() + " cleared (Tamarack is " + _portIdx.ToString() + " now).");
                }
            }
            catch (Exception)
            {
            }
            // The price array must cover every game port and Tamarack's own index. For example,
            // existing length 0, 12 ports and _portIdx 14 give size 15.
            int size = Mathf.Max(Mathf.Max(_portMarket.knownPrices != null ? _portMarket.knownPrices.Length : 0, Port.ports != null ? Port.ports.Length : 0), _portIdx + 1);
            // A kept stock keeps its known prices only if that array already reaches _portIdx.
            // Otherwise a fresh array is made.
            if (!keptByGame || _portMarket.knownPrices == null || _portMarket.knownPrices.Length <= _portIdx)
            {
                _portMarket.knownPrices = new PriceReport[size];
            }
            if (_portMarket.knownPrices[_portIdx] == null)
            {
                _portMarket.knownPrices[_portIdx] = new PriceReport();
            }
            // The saved day is capped at today, so a save from a later day never leaves _portDay
            // ahead. Without notes, no catch-up days are owed.
            _portDay = noted ? Mathf.Min(savedDay, GameState.day) : GameState.day;
            // Recording the array here lets the next PortRestore tell whether something swapped it
            // since.
            _portSupplyRef = _portMarket.currentSupply;
            _portRestored = true;
            // Tying the restore to the load epoch stops PortWrite from writing this stock into a
            // save loaded afterwards.
            _portEpoch = TowerFireplace.LoadEpoch;
            try
            {
                _portMarket.UpdateSelfPriceReportForPlayer();
            }
            catch (Exception)
            {
            }
            PortWrite();
            Logger.LogInfo("Tamarack: the Tamarack port's stock " + how + " - " + PortStockText() + ".");
        }

        // Saved as "1|<port index>|<day>|<good>:<amount>,...".
        private void PortWrite()
        {
            // PortWrite writes only after a restore in the same load epoch. This keeps an empty or
            // stale stock from overwriting the notes of a newly loaded save.
            if (!_portRestored || _portEpoch != TowerFireplace.LoadEpoch || _portMarket == null || _portMarket.currentSupply == null || GameState.modData == null)
            {
                return;
            }
            try
            {
                StringBuilder text = new StringBuilder("1|");
                text.Append(_portIdx.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(Mathf.Max(0, _portDay).ToString(CultureInfo.InvariantCulture)).Append('|');
                float[] stock = _portMarket.currentSupply;
                bool first = true;
                // Only goods with a non-zero amount are written, so PortRestore's clear-then-fill
                // gives them back as 0. "R" keeps each float exact across the round trip.
                for (int good = 1; good < stock.Length; good++)
                {
                    if (stock[good] != 0f)
                    {
                        text.Append(first ? "" : ",").Append(good.ToString(CultureInfo.InvariantCulture)).Append(':')
                            .Append(stock[good].ToString("R", CultureInfo.InvariantCulture));
                        first = false;
                    }
                }
                GameState.modData[PortKey] = text.ToString();
            }
            catch (Exception ex)
            {
                PortWarn("write", "its stock could not be written into the save's notes - " + ex.Message);
            }
        }

        private string PortStockText()
        {
            if (_portMarket == null || _portMarket.currentSupply == null)
            {
                return "no market";
            }
            float[] stock = _portMarket.currentSupply;
            // Returns "?" for an index of 0 or less, or past the array's end, such as an unset
            // lumber or logs good.
            Func<int, string> amountOf = good => good > 0 && good < stock.Length ? stock[good].ToString("F1", CultureInfo.InvariantCulture) : "?";
            StringBuilder text = new StringBuilder("lumber ").Append(amountOf(_portLumberGood)).Append(", logs ").Append(amountOf(_portLogsGood)).Append("; supplies");
            int shown = 0;
            foreach (int good in _portSupplyGoods)
            {
                // At most four supplies are named. The fifth adds " .." and stops, so exactly four
                // supplies show with no " ..".
                if (shown++ >= 4)
                {
                    text.Append(" ..");
                    break;
                }
                ShipItem item = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.GetGood(good) : null;
                text.Append(' ').Append(item != null ? item.name : good.ToString()).Append(' ').Append(amountOf(good));
            }
            // The prices go through the market's own GetBuyPrice and GetSellPrice. A failure there
            // cuts the text at the stock amounts.
            try
            {
                if (_portLumberGood > 0)
                {
                    text.Append("; lumber at ").Append(_portMarket.GetBuyPrice(_portLumberGood)).Append(" raw to buy");
                }
                if (_portSupplyGoods.Count > 0)
                {
                    int good = _portSupplyGoods[0];
                    ShipItem item = PrefabsDirectory.instance.GetGood(good);
                    text.Append(", ").Append(item != null ? item.name : good.ToString()).Append(" at ").Append(_portMarket.GetSellPrice(good)).Append(" raw to sell");
                }
            }
            catch (Exception)
            {
            }
            return text.ToString();
        }

        private string PortProductionText()
        {
            // Each configured amount is shown with at most one decimal. For example, 2.5 shows as
            // "2.5" and 3.0 shows as "3".
            return "making lumber " + _portLumMade.Value.ToString("0.#", CultureInfo.InvariantCulture)
                + " and logs " + _portLogMade.Value.ToString("0.#", CultureInfo.InvariantCulture)
                + " a day, using " + _portUse.Value.ToString("0.#", CultureInfo.InvariantCulture)
                + " a day of each of " + _portSupplyGoods.Count.ToString() + " supplies";
        }

        // Economy Overhaul looked up once: its parts reached by name.
        private static bool PortEo()
        {
            // Only the first complete lookup is stored. Later calls return its answer without
            // reflecting again.
            if (_peLooked)
            {
                return _peHere;
            }
            try
            {
                PluginInfo info;
                // The mod is absent: this is stored as final and answered false.
                if (!Chainloader.PluginInfos.TryGetValue(TobEoGuid, out info) || info == null)
                {
                    _peLooked = true;
                    return _peHere = false;
                }
                // The mod is listed but not yet instanced. _peLooked stays false, so the lookup is
                // tried again on the next call.
                if (info.Instance == null)
                {
                    return false;
                }
                _peLooked = true;
                Assembly eo = info.Instance.GetType().Assembly;
                Type world = eo.GetType("EconomyOverhaul.World");
                Type economy = eo.GetType("EconomyOverhaul.Economy");
                Type supply = eo.GetType("EconomyOverhaul.Supply");
                Type rules = eo.GetType("EconomyOverhaul.Rules");
                // Economy Overhaul's members are found by name and exact parameter types, public
                // or not. Any that are missing stay null, and each wrapper below then falls back.
                BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                if (world != null)
                {
                    _peReady = world.GetField("Ready", flags);
                }
                if (economy != null)
                {
                    _peCap = economy.GetMethod("Cap", flags, null, new[] { typeof(int) }, null);
                    _pePricingCap = economy.GetMethod("PricingCap", flags, null, new[] { typeof(IslandMarket), typeof(int) }, null);
                    _peBaseCap = economy.GetMethod("BaseCap", flags, null, new[] { typeof(int) }, null);
                }
                if (supply != null)
                {
                    _peOwns = supply.GetMethod("Contains", flags, null, new[] { typeof(int) }, null);
                }
                if (rules != null)
                {
                    _peFlow = rules.GetMethod("FlowFactor", flags, null, new[] { typeof(double), typeof(double), typeof(double), typeof(bool), typeof(double) }, null);
                    _peDeficit = rules.GetMethod("PurchaseDeficit", flags, null, new[] { typeof(double), typeof(int) }, null);
                }
                _peHere = true;
                if (Log != null)
                {
                    Log.LogInfo("Tamarack: the Tamarack port minds Economy Overhaul " + (info.Metadata != null ? info.Metadata.Version.ToString() : "?")
                        + ": the camp's day " + (_peFlow != null ? "by EO's own Rules.FlowFactor" : "by a copy of EO's rule (its Rules.FlowFactor not found)")
                        + "; its price cap for Tamarack " + (_peCap != null ? "answered here (Economy.Cap" + (_pePricingCap != null ? ", PricingCap" : "") + ")" : "NOT answerable (Economy.Cap not found) - no port made") + ".");
                }
            }
            catch (Exception ex)
            {
                // The mod is there, but its types could not be read. It is still counted as
                // present, and the null MethodInfos send PortFlow and PortDeficit to their copies.
                _peLooked = true;
                _peHere = true;
                if (Log != null)
                {
                    Log.LogWarning("Tamarack: the Tamarack port - Economy Overhaul's parts could not be looked up - " + ex.Message);
                }
            }
            return _peHere;
        }

        private static bool PortEoReady()
        {
            try
            {
                // Without a readiness field there is nothing to wait for, so the world counts as
                // ready.
                if (_peReady == null)
                {
                    return true;
                }
                // Only a boxed true counts as ready. Any other value, or an exception, means not
                // ready yet.
                object ready = _peReady.GetValue(null);
                return ready is bool && (bool)ready;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static float PortEoBaseCap(int idx)
        {
            try
            {
                if (_peBaseCap != null)
                {
                    // Only a positive float is used. Anything else, a failure or a missing method
                    // gives 100. This keeps PortFlow's division by cap away from zero.
                    object cap = _peBaseCap.Invoke(null, new object[] { idx });
                    if (cap is float && (float)cap > 0f)
                    {
                        return (float)cap;
                    }
                }
            }
            catch (Exception)
            {
            }
            return 100f;
        }

        private static bool PortEoOwns(int idx)
        {
            try
            {
                if (_peOwns != null)
                {
                    // Asks Economy Overhaul's Supply.Contains whether it runs this port index
                    // itself. If it cannot be asked, the answer is false.
                    object owns = _peOwns.Invoke(null, new object[] { idx });
                    return owns is bool && (bool)owns;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        // EO's cap answered for a port it does not run; one attempt a session.
        private static bool PortEoGuard()
        {
            // Without Economy Overhaul there is no cap to answer, so the guard counts as
            // satisfied.
            if (!PortEo())
            {
                return true;
            }
            if (_peGuardTried)
            {
                return _peGuardOk;
            }
            _peGuardTried = true;
            try
            {
                // Without the Cap method or Harmony nothing can be patched. This is recorded as a
                // failure and not tried again.
                if (_peCap == null || HarmonyInst == null)
                {
                    _peGuardOk = false;
                    return false;
                }
                // Both methods get prefixes. PricingCap is patched only if it was found, and a
                // failure there still fails the whole guard.
                HarmonyInst.Patch(_peCap, new HarmonyMethod(typeof(MartelloTowerPlugin), "BeforeEoCap"));
                if (_pePricingCap != null)
                {
                    HarmonyInst.Patch(_pePricingCap, new HarmonyMethod(typeof(MartelloTowerPlugin), "BeforeEoPricingCap"));
                }
                _peGuardOk = true;
                if (Log != null)
                {
                    Log.LogInfo("Tamarack: the Tamarack port - Economy Overhaul's Economy.Cap" + (_pePricingCap != null ? " and PricingCap" : "") + " answered for Tamarack (its cap for a port it does not run, no record made - EO's save check takes only its own ports).");
                }
            }
            catch (Exception ex)
            {
                _peGuardOk = false;
                if (Log != null)
                {
                    Log.LogWarning("Tamarack: the Tamarack port - Economy Overhaul's price cap could not be answered for Tamarack - " + ex.Message);
                }
            }
            return _peGuardOk;
        }

        private static bool BeforeEoCap(int port, ref float __result)
        {
            MartelloTowerPlugin plugin = Instance;
            // A Harmony prefix: returning true lets Economy Overhaul's own Cap run. It steps in
            // only for Tamarack's index, and only while that mod does not list the port as its
            // own.
            if (plugin == null || plugin._portIdx < 0 || port != plugin._portIdx || PortEoOwns(port))
            {
                return true;
            }
            // Returning false skips the original method, and __result becomes its return value:
            // the base cap for the port.
            __result = PortEoBaseCap(port);
            return false;
        }

        private static bool BeforeEoPricingCap(IslandMarket m, int good, ref float __result)
        {
            MartelloTowerPlugin plugin = Instance;
            // Matches on the exact market object, not on the index, and again leaves to Economy
            // Overhaul any port it runs itself.
            if (plugin == null || m == null || plugin._portMarket == null || !ReferenceEquals(m, plugin._portMarket) || PortEoOwns(m.GetPortIndex()))
            {
                return true;
            }
            // The DkChunk good always gets 100. Every other good gets the port's base cap.
            __result = good != DkChunk ? PortEoBaseCap(m.GetPortIndex()) : 100f;
            return false;
        }

        // EO's Rules.FlowFactor when it is there, else a copy of its rule.
        private static double PortFlow(double supply, double production, double cap, double deficit)
        {
            try
            {
                if (_peFlow != null)
                {
                    // Economy Overhaul's own rule is called with the fixed boolean false. If the
                    // call throws, the copy below is used.
                    return (double)_peFlow.Invoke(null, new object[] { supply, production, cap, false, deficit });
                }
            }
            catch (Exception)
            {
            }
            // room is how far the amount on either side of zero is from the cap, limited to 0..1.
            // For example, supply 50 and cap 100 give room 0.5, and a producing good's factor is
            // then 0.25.
            double room = Mathf.Clamp01((float)(1d - Math.Abs(supply) / cap));
            if (production > 0d)
            {
                if (supply >= 0d)
                {
                    return room * room;
                }
                // A producing good below zero refills faster, by 1 plus the fraction of the
                // deficit owed. For example, supply -1 and deficit 2 give 1.5. A deficit of 0
                // gives 2.
                return 1d + (deficit > 0d ? Mathf.Clamp01((float)(-supply / deficit)) : 1d);
            }
            // For a good that is used up (production of 0 or less), a negative stock slows by room
            // squared, while a stock of zero or more is used at the full rate.
            if (supply < 0d)
            {
                return room * room;
            }
            return 1d;
        }

        private static int PortDeficit(double cap)
        {
            try
            {
                if (_peDeficit != null)
                {
                    // Economy Overhaul's PurchaseDeficit is passed a fixed 3 as its second
                    // argument.
                    return (int)_peDeficit.Invoke(null, new object[] { cap, 3 });
                }
            }
            catch (Exception)
            {
            }
            // The copy takes 2% of the cap, with halves rounded away from zero. For example, cap
            // 100 gives 2 and cap 125 gives 3.
            return (int)Math.Round(cap * 0.02, MidpointRounding.AwayFromZero);
        }

        // The days the camp has made and used since its stock was last set, at most the catch-up setting at a time.
        private void PortEoDays()
        {
            // Without Economy Overhaul no days are simulated here. The day is just kept current,
            // so nothing is owed later.
            if (!PortEo())
            {
                _portDay = GameState.day;
                return;
            }
            // While Economy Overhaul is not ready, _portDay is left behind, so the missed days are
            // caught up on a later call.
            if (!PortEoReady() || _portMarket == null)
            {
                return;
            }
            // A negative day or a future day cannot be caught up, so it is reset to today.
            if (_portDay < 0 || _portDay > GameState.day)
            {
                _portDay = GameState.day;
            }
            if (_portDay >= GameState.day)
            {
                return;
            }
            // At most 1 to 60 days run per call, whatever the setting. For example, _portDay 10,
            // day 100 and a setting of 30 run 30 cycles, report 60 left and then jump to day 100.
            // The rest are dropped, not deferred.
            int most = Mathf.Clamp(_portCatch.Value, 1, 60);
            int run = 0;
            int fromDay = _portDay;
            string before = PortStockText();
            // The cap and deficit are worked out once and used for every day of this catch-up.
            float cap = PortEoBaseCap(_portIdx);
            int deficit = PortDeficit(cap);
            for (; _portDay < GameState.day && run < most; run++)
            {
                PortEoCycle(cap, deficit);
                _portDay++;
            }
            int left = GameState.day - _portDay;
            _portDay = GameState.day;
            try
            {
                // The player's price report and the open trade-book page are refreshed, so the new
                // stock shows at once.
                _portMarket.UpdateSelfPriceReportForPlayer();
                if (EconomyUI.instance != null)
                {
                    EconomyUI.instance.RefreshPage();
                }
            }
            catch (Exception)
            {
            }
            PortWrite();
            Logger.LogInfo("Tamarack: the Tamarack port's day " + GameState.day.ToString() + " (" + run.ToString() + (run == 1 ? " day" : " days")
                + " of the camp's making and using since day " + fromDay.ToString() + (left > 0 ? ", " + left.ToString() + " more not caught up" : "")
                + ", EO's cap " + cap.ToString("0.#", CultureInfo.InvariantCulture) + ") - " + before + " -> " + PortStockText() + ".");
        }

        private void PortEoCycle(float cap, int deficit)
        {
            float[] stock = _portMarket.currentSupply;
            float[] made = _portMarket.production;
            if (stock == null || made == null)
            {
                return;
            }
            // Only goods present in both the stock and production arrays are stepped.
            int count = Math.Min(stock.Length, made.Length);
            for (int good = 1; good < count; good++)
            {
                // These three good indexes are never changed by the camp's daily cycle.
                if (good == 45 || good == 51 || good == 64)
                {
                    continue;
                }
                if (made[good] != 0f)
                {
                    // Each good moves by its daily production, times a random factor from 0.1 to
                    // TobDayHi, times the flow factor. Producing goods also get an extra 5%.
                    // Negative production lowers the stock.
                    stock[good] += made[good] * UnityEngine.Random.Range(0.1f, TobDayHi) * (float)PortFlow(stock[good], made[good], cap, deficit) * (made[good] > 0f ? 1.05f : 1f);
                }
            }
        }

        private void PortListCheck()
        {
            // The port's index while it should be listed, else -1. A change to either value
            // triggers a sync.
            int want = PortListedNow ? _portIdx : -1;
            if (want != _portListWant)
            {
                _portListWant = want;
                PortListSync();
            }
        }

        // The trade book's Aestrin page (bookmark row 2) lists the port while it should.
        internal static void PortListSync()
        {
            MartelloTowerPlugin plugin = Instance;
            EconomyUI ui = EconomyUI.instance;
            if (plugin == null || ui == null)
            {
                return;
            }
            int[][] bookmarks;
            try
            {
                // bookmarkIslands is a non-public field of EconomyUI, read through Traverse. If it
                // cannot be read, nothing changes.
                bookmarks = Traverse.Create(ui).Field("bookmarkIslands").GetValue<int[][]>();
            }
            catch (Exception)
            {
                return;
            }
            if (bookmarks == null || bookmarks.Length <= 2 || bookmarks[2] == null)
            {
                return;
            }
            int want = plugin.PortListedNow ? plugin._portIdx : -1;
            List<int> page = new List<int>(bookmarks[2]);
            bool changed = false;
            // Only an entry this code added itself is removed, and only when the wanted state no
            // longer matches it. A port the game already listed on row 2 is never taken off.
            if (plugin._portAddedTab >= 0 && plugin._portAddedTab != want)
            {
                if (page.Remove(plugin._portAddedTab))
                {
                    changed = true;
                }
                plugin._portAddedTab = -1;
            }
            // The port is added to the end of row 2 and remembered as added, so a later sync can
            // remove exactly that entry.
            if (want >= 0 && !page.Contains(want))
            {
                page.Add(want);
                plugin._portAddedTab = want;
                changed = true;
            }
            if (!changed)
            {
                return;
            }
            // A new array is written back into the same row of the field's array, and the page is
            // then redrawn.
            bookmarks[2] = page.ToArray();
            try
            {
                ui.RefreshPage();
            }
            catch (Exception)
            {
            }
            if (Log != null && _portListSaid++ < 6)
            {
                Log.LogInfo("Tamarack: the trade book's Aestrin page " + (want >= 0 ? "lists Tamarack (port " + want.ToString() + ")" : "no longer lists Tamarack") + " - " + page.Count.ToString() + " ports on it.");
            }
        }

        internal void PortOpenBook()
        {
            if (!GameState.playing || GameState.currentlyLoading)
            {
                return;
            }
            if (EconomyUI.instance == null)
            {
                CampNote("The port's trade book is not loaded (see the log).");
                PortWarn("noeco", "the game's trade book (EconomyUI) is not there");
                return;
            }
            if (EconomyUI.instance.uiActive)
            {
                return;
            }
            if (FarmBookOpen())
            {
                CampNote("Close the other book first.");
                return;
            }
            // The port officer is rebuilt if it is missing or tied to another Port object, since
            // the book is opened through the officer.
            if (_portDude == null || _portDude.GetPort() != _port)
            {
                PortDudeEnsure();
            }
            if (_portDude == null)
            {
                CampNote("The port's ledger is not ready (see the log).");
                PortWarn("nodude", "no port officer to open the book (the camp's officer is not built)");
                return;
            }
            // The bookmark row is synced just before opening, so Tamarack's page is present when
            // the book appears.
            PortListSync();
            _portDude.ActivateMissionListUI(true);
        }

        internal void PortAsk()
        {
            bool known = true;
            try
            {
                // The reputation level in the medi region decides the second line. If it cannot be
                // read, the player counts as known.
                known = PlayerReputation.GetRepLevel(PortRegion.medi) >= 1;
            }
            catch (Exception)
            {
            }
            string[] lines = new string[]
            {
                "Good day, captain. Tamarack is a port of the Aestrin realm, and this is its port office. The ledger on the counter is the port's trade book.",
                known ? "Our lumber and logs are the cheapest you will find. The more the camp has cut, the less they cost." : "The trade book is kept for captains known in Aestrin waters. Carry some cargo for the Aestrin ports, then come back and trade.",
                "The camp is hungry. Food, water, drink and stores fetch a good price here, the more so the longer it has gone without.",
                "What you buy is set out in the goods yard beside the office. To sell, bring full crates and barrels into that yard, then open the ledger.",
                "Everything here is paid in Aestrin Crowns, and letters for Tamarack are handed to me."
            };
            // The five lines are given in turn by the running count. For example, the sixth ask
            // shows the first line again.
            string line = lines[_portBlurb % lines.Length];
            _portBlurb++;
            try
            {
                if (NotificationUi.instance != null)
                {
                    NotificationUi.instance.ShowNotification("The port officer:\n" + TobWrap(line, 44), 6f);
                }
            }
            catch (Exception)
            {
            }
        }

        private void PortTakeDown(string why)
        {
            // The stock is written first, because PortForget below clears _portRestored, and
            // PortWrite would then refuse to write.
            PortWrite();
            try
            {
                // The trade book is closed only if it is showing this port's market (read through
                // its non-public currentIsland field).
                if (EconomyUI.instance != null && EconomyUI.instance.uiActive
                    && ReferenceEquals(Traverse.Create(EconomyUI.instance).Field("currentIsland").GetValue<IslandMarket>(), _portMarket))
                {
                    EconomyUI.instance.CloseUI();
                }
            }
            catch (Exception)
            {
            }
            if (_portDude != null)
            {
                try
                {
                    Destroy(_portDude.gameObject);
                }
                catch (Exception)
                {
                }
            }
            // The horizon's economy is cleared only if it still points at this port's economy.
            if (_dkHorizon != null && _portEco != null && _dkHorizon.economy == _portEco)
            {
                _dkHorizon.economy = null;
            }
            if (_portHolder != null)
            {
                try
                {
                    Destroy(_portHolder);
                }
                catch (Exception)
                {
                }
            }
            // These are copied before PortForget clears the fields, so the port can still be freed
            // and named in the log.
            GameObject portGo = _portGo;
            int idx = _portIdx;
            Port port = _port;
            try
            {
                Port[] ports = Port.ports;
                // The slot is freed only if it still holds this exact Port. An index reused by
                // another port is left alone.
                if (ports != null && idx >= 0 && idx < ports.Length && !ReferenceEquals(port, null) && ReferenceEquals(ports[idx], port))
                {
                    ports[idx] = null;
                }
            }
            catch (Exception)
            {
            }
            PortForget();
            _portBookHere = false;
            if (portGo != null)
            {
                try
                {
                    Destroy(portGo);
                }
                catch (Exception)
                {
                }
            }
            // After the references are cleared, the sync removes any Aestrin bookmark entry it had
            // added, whenever the listing state no longer matches it.
            PortListSync();
            Logger.LogInfo("Tamarack: the Tamarack port taken down (" + why + "); its number " + idx.ToString() + " given back to the game's port list" + (_portOn != null && _portOn.Value ? "" : ", the trade office's own ledger back") + ".");
        }

        private void PortForget()
        {
            // _portIdx and _portAddedTab are not reset here. The index stays known, so
            // PortListSync can still remove the bookmark entry it added.
            _portGo = null;
            _port = null;
            _portMarket = null;
            _portEco = null;
            _portArea = null;
            _portDude = null;
            _portHolder = null;
            _portHolderHz = null;
            _portSupplyRef = null;
            _portStarted = false;
            _portRestored = false;
            _portPlaced = false;
            // An epoch no load uses, so PortWrite refuses to write until the next PortRestore.
            _portEpoch = int.MinValue;
        }

        // The port's own object was destroyed: its number goes back to the game's port list.
        internal static void PortGone(TamarackPortMark mark)
        {
            if (mark == null)
            {
                return;
            }
            try
            {
                Port[] ports = Port.ports;
                if (ports != null && mark.index >= 0 && mark.index < ports.Length)
                {
                    // The slot is cleared if it is empty or holds the mark's own port, never if
                    // another port has taken the index.
                    if (ports[mark.index] == null || ReferenceEquals(ports[mark.index], mark.port))
                    {
                        ports[mark.index] = null;
                    }
                }
            }
            catch (Exception)
            {
            }
            MartelloTowerPlugin plugin = Instance;
            // Shared state is forgotten only if the destroyed port is the current one. A stale
            // mark from an earlier port leaves the newer port alone.
            if (plugin != null && ReferenceEquals(plugin._port, mark.port))
            {
                plugin.PortForget();
            }
            PortListSync();
        }
    }
}
