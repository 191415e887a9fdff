/*
 * Keeps the trade office's stock per item, saves it into the save's mod data, and prices, buys and
 * sells goods against it. TobRead restores or seeds the stock dictionary and sets _tobHave, which
 * TobPricesNow checks before it reports. TobCycles moves stock forward one simulated day at a
 * time. Prices come from the stock level: goods the office sells are priced from their market
 * value, and supplies it buys are priced from the best Aestrin port price. Economy Overhaul's
 * checks are resolved by reflection in EoLook and then used through EoFinanced, EoOutOfTrade and
 * EoFactor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        string _tobPortsSaid;   // null until the Aestrin ports are first listed
        // Economy Overhaul's loans and cargo rules, looked up once
        bool _eoLooked;
        /// <summary>
        /// True once the plugin is found; while false, each Eo* check returns its neutral answer
        /// (not financed, tradeable, factor 1).
        /// </summary>
        bool _eoHere;
        MethodInfo _eoFind;
        MethodInfo _eoOutOfTrade;
        MethodInfo _eoFactor;
        FieldInfo _eoLoan;

        /// <summary>
        /// Parses "1|day|item=qty;item=qty", e.g. "1|12|5=3.5;7=0" gives day 12 with item 5 at 3.5
        /// and item 7 at 0. Entries that do not parse are skipped one by one, and negative
        /// quantities become 0.
        /// </summary>
        private void TobRead()
        {
            _tobStock.Clear();
            int day = GameState.day;
            bool had = false;
            try
            {
                if (GameState.modData.TryGetValue(TobKey, out string raw) && !string.IsNullOrEmpty(raw))
                {
                    string[] parts = raw.Split('|');
                    // A missing version tag "1" or fewer than three parts counts as no saved
                    // stock, so the stock is seeded and then written over.
                    if (parts.Length >= 3 && parts[0] == "1"
                        && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int at))
                    {
                        day = at;
                        had = true;
                        foreach (string one in parts[2].Split(';'))
                        {
                            int eq = one.IndexOf('=');
                            if (eq > 0
                                && int.TryParse(one.Substring(0, eq), NumberStyles.Integer, CultureInfo.InvariantCulture, out int item)
                                && float.TryParse(one.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float qty))
                                _tobStock[item] = Mathf.Max(0f, qty);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception drops everything half-read, so a save that only partly parsed
                // never mixes with the seeded values.
                TobWarn("read", "its stock could not be read from the save - " + e.Message + " (it starts afresh)");
                _tobStock.Clear();
                had = false;
                day = GameState.day;
            }
            // Items the save lacks get TobStart's seed, so goods added to the list keep their
            // saved neighbours' stock.
            foreach (TobGood o in _tobGoods)
                if (!_tobStock.ContainsKey(o.item)) _tobStock[o.item] = TobStart(o);
            // The saved day is held to today or earlier, so _tobDay never runs ahead of the game.
            _tobDay = Mathf.Min(day, GameState.day);
            _tobHave = true;
            Logger.LogInfo("Tamarack: the Tamarack trade office's stock "
                + (had ? "as the save keeps it (its day " + day + ")" : "set out afresh (not in this save yet)")
                + " - " + TobStockText() + ".");
            // Writes the seeded stock at once, so the next load finds it in the save.
            if (!had) TobWrite();
        }

        private void TobWrite()
        {
            try
            {
                // Builds the same format TobRead parses, with invariant culture so locales that
                // use a decimal comma still read back.
                StringBuilder sb = new StringBuilder("1|");
                sb.Append(_tobDay.ToString(CultureInfo.InvariantCulture)).Append('|');
                bool first = true;
                foreach (KeyValuePair<int, float> kv in _tobStock)
                {
                    sb.Append(first ? "" : ";").Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append('=')
                      .Append(kv.Value.ToString("0.###", CultureInfo.InvariantCulture));
                    first = false;
                }
                GameState.modData[TobKey] = sb.ToString();
            }
            catch (Exception e)
            {
                TobWarn("write", "its stock could not be written into the save's notes - " + e.Message);
            }
        }

        /// <summary>
        /// Goods the office sells are shown with stock and cap; supplies are only counted, and only
        /// once their stock reaches CreekFilm.
        /// </summary>
        private string TobStockText()
        {
            StringBuilder sb = new StringBuilder();
            int supplies = 0;
            foreach (TobGood o in _tobGoods)
            {
                if (o.sells) sb.Append(sb.Length > 0 ? ", " : "").Append(o.name).Append(' ').Append(TobS(o).ToString("F1"))
                    .Append(" of ").Append(TobCap(o));
                else if (TobS(o) >= CreekFilm) supplies++;
            }
            return sb.Append("; ").Append(supplies).Append(" supplies in store").ToString();
        }

        private void TobCycles()
        {
            // How many missed days are simulated at once: the configured value (default 8), held
            // between 1 and 60.
            int cap = Mathf.Clamp(Cv(_tobCatch, 8), 1, 60);
            int done = 0;
            int asked = _tobDay;
            string before = TobStockText();
            // Runs one cycle per missed day until today or the cap; e.g. after 20 missed days with
            // cap 8, eight cycles run.
            for (; _tobDay < GameState.day && done < cap; done++)
            {
                foreach (TobGood o in _tobGoods) TobCycle(o);
                _tobDay++;
            }
            // Days past the cap are not simulated: _tobDay jumps to today and the skipped count is
            // only logged (12 in the example above).
            int rest = GameState.day - _tobDay;
            _tobDay = GameState.day;
            TobWrite();
            Logger.LogInfo("Tamarack: the Tamarack trade office's day " + GameState.day + " (" + done + (done == 1 ? " day" : " days")
                + " of the camp's making and eating since day " + asked + (rest > 0 ? ", " + rest + " more not caught up" : "") + ") - "
                + before + " -> " + TobStockText() + ".");
        }

        /// <summary>
        /// Sold goods grow by their made rate (lumber default 40, others 24); supplies shrink by
        /// the use rate (default 8).
        /// </summary>
        private void TobCycle(TobGood g)
        {
            float s = TobS(g), cap = TobCap(g);
            float rate = g.sells ? Mathf.Max(0f, Cv(g.item == TobLumber ? _tobLumMade : _tobLogMade,
                                                    g.item == TobLumber ? 40f : 24f))
                                 : -Mathf.Max(0f, Cv(_tobUse, 8f));
            // Fraction of the cap still free: 1 at empty stock, 0 at or beyond the cap; the
            // divisor is at least 1.
            float room = Mathf.Clamp01(1f - Mathf.Abs(s) / Mathf.Max(1f, cap));
            float eff;
            if (rate > 0f)
                eff = s >= 0f ? room * room : 1f + Mathf.Clamp01(-s / Mathf.Max(1f, Mathf.Round(cap * 0.1f)));
            else
                eff = s < 0f ? room * room : 1f;
            // Each day's change is scaled by a random factor from 0.1 to TobDayHi, and growth by
            // 1.05 more; e.g. rate 24, roll 0.5, efficiency 0.25 gives 3.15.
            s += rate * UnityEngine.Random.Range(0.1f, TobDayHi) * eff * (rate > 0f ? 1.05f : 1f);
            // Stored stock never drops below zero.
            _tobStock[g.item] = Mathf.Max(0f, s);
        }

        private static PortRegion TobAestrin => PortRegion.medi;

        /// <summary>
        /// Takes the market price at zero supply from the first Aestrin market found, or else from
        /// the first market of any region; if that is not positive, falls back on the prefab's own
        /// value.
        /// </summary>
        private float TobValue(TobGood g)
        {
            float crowns = 0f;
            try
            {
                IslandMarket m = null;
                if (Port.ports != null)
                {
                    foreach (Port pt in Port.ports)
                    {
                        IslandMarket im = pt != null ? pt.GetComponent<IslandMarket>() : null;
                        if (im == null) continue;
                        if (m == null) m = im;
                        if (im.GetPort() != null && im.GetPort().region == TobAestrin) { m = im; break; }
                    }
                }
                if (m != null) crowns = m.GetGoodPriceAtSupply(g.good, 0f);
            }
            catch (Exception e) { TobWarn("value", "the game's market did not give a value for " + g.name + " - " + e.Message + " (its own value used)"); crowns = 0f; }
            if (crowns > 0f) return crowns;

            ShipItem si = g.proto;
            if (si == null) return 0f;
            float value = si.value;
            if (si.GetType() == typeof(ShipItemCrate))
            {
                GameObject inner = ((ShipItemCrate)si).GetContainedPrefab();
                ShipItem food = inner != null ? inner.GetComponent<ShipItem>() : null;
                if (food != null && food.GetType() == typeof(ShipItemFood))
                    value = (food.value * si.amount + LhNearReach) * 2f;
            }
            return value;
        }

        /// <summary>
        /// Spread of 0.5% at prices up to 1000, falling in a straight line to 0.01% at 30000 and
        /// beyond; e.g. 15500 gives 0.00255.
        /// </summary>
        private static float TobSpread(float p) => 0.005f - 0.0049f * Mathf.Clamp01((p - 1000f) / 29000f);

        private static string TobCoin
        {
            // Falls back to "Aestrin Crowns" when the game gives no name or throws.
            get { try { string n = PlayerGold.GetCurrencyName(2); if (!string.IsNullOrEmpty(n)) return n; } catch (Exception) { } return "Aestrin Crowns"; }
        }

        /// <summary>
        /// Asking price for one unit in crowns, or -1 with no currency market or no value.
        /// </summary>
        private int TobAsks(TobGood g, float s)
        {
            if (CurrencyMarket.instance == null) { TobWarn("fx", "the game's currency market is not there: no prices"); return -1; }
            float raw = TobValue(g);
            if (raw <= 0f) return -1;
            bool lum = g.item == TobLumber;
            float dry = Cv(lum ? _tobLumLow : _tobLogLow, lum ? 0.68f : 0.62f);
            float full = Cv(lum ? _tobLumFull : _tobLogFull, 0.50f);
            // The value factor slides from the dry factor at empty stock to the full factor at the
            // cap; e.g. lumber value 100 at half its cap gives 0.59, so 59 before the spread.
            float put = raw * Mathf.Lerp(dry, full, Mathf.Clamp01(s / TobCap(g)));
            return CurrencyMarket.instance.GetBuyPriceInCurrency(Currency.AestrinCrown, put * (1f + TobSpread(put)), false);
        }

        /// <summary>
        /// Highest sell price among the Aestrin region's ports, with where naming that port;
        /// returns 0 with where null when none can price the good.
        /// </summary>
        private float TobBestAestrin(TobGood g, out string where)
        {
            where = null;
            float best = 0f;
            List<string> here = new List<string>();
            try
            {
                if (Port.ports != null)
                {
                    foreach (Port pt in Port.ports)
                    {
                        IslandMarket m = pt != null ? pt.GetComponent<IslandMarket>() : null;
                        if (m == null || m.GetPort() == null || m.GetPort().region != TobAestrin) continue;
                        // Port names are only gathered until the first report, which happens once.
                        if (_tobPortsSaid == null) here.Add(m.GetPortName());
                        // Skips ports whose supply array does not reach this good's index, so
                        // GetSellPrice is only asked for goods the market holds.
                        if (m.currentSupply == null || g.good < 0 || g.good >= m.currentSupply.Length) continue;
                        float p = m.GetSellPrice(g.good);
                        if (p > best) { best = p; where = m.GetPortName(); }
                    }
                }
            }
            catch (Exception e) { TobWarn("best", "the Aestrin ports' prices could not be read - " + e.Message); }
            if (_tobPortsSaid == null)
            {
                // "NONE" is stored when no port matched, so an empty region is also reported only
                // once.
                _tobPortsSaid = here.Count > 0 ? string.Join(", ", here.ToArray()) : "NONE";
                Logger.LogInfo("Tamarack: the Tamarack trade office reads the best Aestrin price from the ports of the game's Aestrin region ("
                    + TobAestrin + "): " + _tobPortsSaid + ".");
            }
            return best;
        }

        /// <summary>
        /// Price the office pays for one supply crate, in crowns, or -1 when there is no market or
        /// no price at all.
        /// </summary>
        private int TobPays(TobGood g, float s, ShipItem crate, out float best, out string where, out float factor)
        {
            // The out values are filled before any early return, so callers can log them even on
            // failure.
            best = TobBestAestrin(g, out where);
            factor = crate != null ? EoFactor(crate) : 1f;
            if (CurrencyMarket.instance == null) { TobWarn("fx", "the game's currency market is not there: no prices"); return -1; }
            float raw = TobValue(g);
            if (raw <= 0f && best <= 0f) return -1;
            // The best port price times the pay factor (default 1.5), lowered as stock nears the
            // wanted amount; e.g. best 80 at half of want with fall 0.5 gives 80 × 1.5 × 0.75 =
            // 90.
            float pay = best * Cv(_tobPay, 1.5f) * (1f - Cv(_tobFall, 0.5f) * Mathf.Clamp01(s / TobWant()));
            // The item's own value is the floor, and the cargo's condition then scales the result.
            float fair = Mathf.Max(raw, pay) * factor;
            return CurrencyMarket.instance.GetSellPriceInCurrency(Currency.AestrinCrown, fair, false);
        }

        /// <summary>
        /// Price for taking back one unit of a good the office sells, or -1 when the stack is full
        /// or cannot be priced.
        /// </summary>
        private int TobBuysBack(TobGood g, float s, ShipItem bundle, out float factor)
        {
            factor = bundle != null ? EoFactor(bundle) : 1f;
            int cap = TobCap(g);
            if (s >= cap) return -1;
            // Priced as if the stock were already one higher, so a buy-back never pays more than
            // the office would ask after it.
            int list = TobAsks(g, Mathf.Min(s + 1f, cap));
            if (list <= 0) return -1;
            // The asking price times the back share (default 0.6, held between CreekFilm and 0.95)
            // times condition, rounded down and at least 1; e.g. 60 gives 36.
            return Mathf.Max(1, Mathf.FloorToInt(list * Mathf.Clamp(Cv(_tobBack, 0.6f), CreekFilm, 0.95f) * factor));
        }

        private static int TobCrowns(float raw)
        {
            // Any missing market or exception gives -1.
            try { return CurrencyMarket.instance != null ? CurrencyMarket.instance.GetSellPriceInCurrency(Currency.AestrinCrown, raw, false) : -1; }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Status line for the log: asking prices for all sold goods and pay for up to three
        /// supplies.
        /// </summary>
        private string TobPricesNow()
        {
            if (!_tobHave) return "its stock is read once the game is playing";
            StringBuilder sb = new StringBuilder("prices now:");
            foreach (TobGood g in _tobGoods)
                if (g.sells) { float s = TobS(g); sb.Append(' ').Append(g.name).Append(' ').Append(TobAsks(g, s)).Append(" (stock ")
                    .Append(s.ToString("F1")).Append(" of ").Append(TobCap(g)).Append("),"); }
            int asked = 0;
            foreach (TobGood g in _tobGoods)
            {
                if (g.sells || asked >= 3) continue;
                string where = null; float best, fac;
                // No crate is passed, so the condition factor is 1 and the pay shown is for
                // perfect cargo.
                int pay = TobPays(g, TobS(g), null, out best, out where, out fac);
                sb.Append(' ').Append(g.name).Append(" paid ").Append(pay).Append(" (best Aestrin ").Append(Mathf.RoundToInt(best))
                  .Append(" raw at ").Append(where ?? "nowhere").Append("),");
                asked++;
            }
            sb.Append(" in ").Append(TobCoin);
            // The exchange rate at index 2 is appended when it can be read; any failure leaves the
            // line without it.
            try { if (CurrencyMarket.instance != null)
                sb.Append(" at ").Append(CurrencyMarket.instance.currentPrices[2].ToString("0.####", CultureInfo.InvariantCulture))
                  .Append(" to the raw price"); } catch (Exception) { }
            return sb.ToString();
        }

        /// <summary>
        /// Finds Economy Overhaul through BepInEx's chainloader and resolves its static checks that
        /// take a ShipItem; each one may be missing on its own, and the log says which checks are
        /// active.
        /// </summary>
        private void EoLook()
        {
            if (_eoLooked) return;
            _eoLooked = true;
            try
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(TobEoGuid, out info) || info == null || info.Instance == null)
                { Logger.LogInfo("Tamarack: the Tamarack trade office - Economy Overhaul is not loaded: no loans or cargo condition to mind."); return; }
                _eoHere = true;
                Assembly eo = info.Instance.GetType().Assembly;
                Type loans = eo.GetType("EconomyOverhaul.Loans"), cond = eo.GetType("EconomyOverhaul.CargoCondition"), cargo = eo.GetType("EconomyOverhaul.CargoState");
                if (loans != null) _eoFind = loans.GetMethod("Find", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(ShipItem) }, null);
                // An exception after this point leaves _eoHere true with only some handles set,
                // and every Eo* check tests its own handle.
                if (cond != null) { _eoFactor = cond.GetMethod("Factor", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(ShipItem) }, null);
                                    _eoOutOfTrade = cond.GetMethod("OutOfTrade", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(ShipItem) }, null); }
                if (cargo != null) _eoLoan = cargo.GetField("loan", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Logger.LogInfo("Tamarack: the Tamarack trade office minds Economy Overhaul " + (info.Metadata != null ? info.Metadata.Version.ToString() : "?")
                    + ": financed cargo " + (_eoFind != null ? "refused" : "NOT checked (its Loans.Find not found)")
                    + ", ruined or opened cargo " + (_eoOutOfTrade != null ? "refused" : "NOT checked (CargoCondition.OutOfTrade not found)")
                    + ", the cargo's condition " + (_eoFactor != null ? "scales the pay" : "NOT read (CargoCondition.Factor not found)") + ".");
            }
            catch (Exception e) { Logger.LogWarning("Tamarack: the Tamarack trade office - Economy Overhaul's rules could not be looked up - " + e.Message); }
        }

        /// <summary>
        /// A null result from Find means no loan; with the loan field known, its value decides, and
        /// a non-bool value counts as financed.
        /// </summary>
        private bool EoFinanced(ShipItem si)
        {
            if (!_eoHere || _eoFind == null || si == null) return false;
            try { object r = _eoFind.Invoke(null, new object[] { si }); if (r == null) return false;
                  if (_eoLoan != null) { object d = _eoLoan.GetValue(r); return !(d is bool) || (bool)d; } return true; }
            catch (Exception e) { TobWarn("eofind", "Economy Overhaul's loan check failed - " + e.Message + " (the crate is refused, to be safe)"); return true; }
        }

        private bool EoOutOfTrade(ShipItem si)
        {
            if (!_eoHere || _eoOutOfTrade == null || si == null) return false;
            // Only a true bool result refuses; a failing check lets the crate through.
            try { object r = _eoOutOfTrade.Invoke(null, new object[] { si }); return r is bool && (bool)r; }
            catch (Exception e) { TobWarn("eoout", "Economy Overhaul's cargo check failed - " + e.Message); return false; }
        }

        private float EoFactor(ShipItem si)
        {
            if (!_eoHere || _eoFactor == null || si == null) return 1f;
            // The condition is held to 0..1; a result that is not a float means full price.
            try { object f = _eoFactor.Invoke(null, new object[] { si }); return f is float ? Mathf.Clamp01((float)f) : 1f; }
            catch (Exception e) { TobWarn("eofactor", "Economy Overhaul's cargo condition could not be read - " + e.Message + " (full price)"); return 1f; }
        }

        /// <summary>
        /// Reports whether the currency array has a crown slot; have is 0 when it does not.
        /// </summary>
        private static bool TobPurse(out int have)
        {
            have = PlayerGold.currency != null && PlayerGold.currency.Length > (int)Currency.AestrinCrown ? PlayerGold.currency[(int)Currency.AestrinCrown] : 0;
            return PlayerGold.currency != null && PlayerGold.currency.Length > (int)Currency.AestrinCrown;
        }

        /// <summary>
        /// Checks stock, price, purse and yard room in that order, then spawns the item before any
        /// money moves, so a failure costs nothing.
        /// </summary>
        private void TobBuy(TobGood g)
        {
            if (!TobSync()) return;
            float s = TobS(g);
            if (s < 1f) { CampNote("The office has no " + g.name + " left.\nThe camp makes more every day."); return; }
            int cost = TobAsks(g, s);
            int held;
            if (cost <= 0 || !TobPurse(out held)) { CampNote("The office cannot price it now (see the log)."); return; }
            if (held < cost) { CampNote("Not enough money."); return; }
            Vector3 at; Quaternion face;
            if (!TobFree(g, out at, out face)) { CampNote("No room in the office's goods yard.\nTake goods away first."); return; }

            GameObject made = null;
            try
            {
                made = UnityEngine.Object.Instantiate(g.prefab, at, face);
                ShipItem si = made.GetComponent<ShipItem>();
                if (si == null) throw new Exception("the game's " + g.name + " is not an item");
                // Marks the spawned item as bought so the game treats it as the player's.
                si.sold = true;
                SaveablePrefab saved = made.GetComponent<SaveablePrefab>();
                if (saved != null) saved.RegisterToSave();
                Good gd = made.GetComponent<Good>();
                if (gd != null) gd.RegisterAsMissionless();
            }
            catch (Exception e)
            {
                // A half-made item is destroyed, through the item's own path where it has one.
                if (made != null)
                {
                    ShipItem si = made.GetComponent<ShipItem>();
                    try { if (si != null) si.DestroyItem(); else UnityEngine.Object.Destroy(made); }
                    catch (Exception) { UnityEngine.Object.Destroy(made); }
                }
                CampNote("The office could not set it out (see the log).");
                Logger.LogWarning("Tamarack: the Tamarack trade office - buying " + g.name + " - " + e.Message + "\n" + e.StackTrace);
                return;
            }
            // Stock and money change only after the item exists.
            _tobStock[g.item] = s - 1f;
            PlayerGold.currency[(int)Currency.AestrinCrown] -= cost;
            // The day log and sound are optional; their failures do not undo the sale.
            try { DayLogs.instance.dayLogs[(int)Currency.AestrinCrown].LogTransaction(-cost, g.proto); } catch (Exception) { }
            try { UISoundPlayer.instance.PlayGoldSound(); } catch (Exception) { }
            TobWrite();
            CampNote("Your " + g.name + " is set out in the goods yard\nbeside the office.");
            Logger.LogInfo("Tamarack: the Tamarack trade office SOLD a " + g.name + " (item " + g.item + ") for " + cost + " " + TobCoin
                + " - its stock " + s.ToString("F2") + " -> " + (s - 1f).ToString("F2") + "; set out in the goods yard at "
                + at.ToString("F2") + "; you have " + PlayerGold.currency[(int)Currency.AestrinCrown] + ".");
        }

        /// <summary>
        /// Returns the first valid yard good for this item that neither check refuses, searching on
        /// past refused ones; refused keeps the financed message over the ruined one.
        /// </summary>
        private Good TobPick(TobGood g, out string refused)
        {
            refused = null;
            if (_tobYard == null) return null;
            foreach (Good gd in _tobYard.goods)
            {
                if (gd == null || TradeOfficeYard.ItemOf(gd) != g.item || !TradeOfficeYard.IsGoodValid(gd)) continue;
                ShipItem si = gd.GetComponent<ShipItem>();
                if (si == null) continue;
                if (EoFinanced(si)) refused = "Repay or sell the financed cargo first.";
                else if (EoOutOfTrade(si)) { if (refused == null) refused = "The office does not buy ruined or opened cargo."; }
                else return gd;
            }
            return null;
        }

        private void TobSell(TobGood g)
        {
            if (!TobSync()) return;
            if (_tobYard == null) { CampNote("The office has no goods yard (see the log)."); return; }
            // Refreshes the yard's list before a good is picked from it.
            _tobYard.ValidateList();
            string refused;
            Good gd = TobPick(g, out refused);
            if (gd == null) { CampNote(refused ?? "Failed to sell - crate/barrel not full"); return; }

            ShipItem si = gd.GetComponent<ShipItem>();
            if (si == null) return;
            float s = TobS(g);
            int want = TobWant();
            // Goods the office itself sells go to the buy-back path with its own cap and price.
            if (g.sells) { TobSellBack(g, gd, si, s); return; }
            if (s >= want) { CampNote("The office has all the " + g.name + " it needs."); return; }
            float best, fac; string where;
            int pays = TobPays(g, s, si, out best, out where, out fac);
            int held;
            if (pays <= 0 || !TobPurse(out held)) { CampNote("The office cannot price it now (see the log)."); return; }

            // The item is dropped from the player's hand before it is destroyed.
            try { if (si.held != null) si.held.DropItem(); } catch (Exception) { }
            // The entry leaves the yard list before destruction; if destruction throws, no money
            // or stock changes.
            _tobYard.goods.Remove(gd);
            try { si.DestroyItem(); }
            catch (Exception e)
            {
                CampNote("The office could not take it (see the log).");
                Logger.LogWarning("Tamarack: the Tamarack trade office - taking " + g.name + " - " + e.Message + "\n" + e.StackTrace);
                return;
            }
            // Stock rises only after the crate is gone, and may go past want by at most this one
            // crate.
            _tobStock[g.item] = s + 1f;
            PlayerGold.currency[(int)Currency.AestrinCrown] += pays;
            try { DayLogs.instance.dayLogs[(int)Currency.AestrinCrown].LogTransaction(pays, g.proto); } catch (Exception) { }
            try { UISoundPlayer.instance.PlayGoldSound(); } catch (Exception) { }
            TobWrite();
            Logger.LogInfo("Tamarack: the Tamarack trade office BOUGHT a " + g.name + " (item " + g.item + ") for " + pays + " " + TobCoin
                + " - the best Aestrin price " + Mathf.RoundToInt(best) + " raw at " + (where ?? "no port")
                + ", x" + Cv(_tobPay, 1.5f).ToString("0.##", CultureInfo.InvariantCulture) + ", its condition " + fac.ToString("F2")
                + "; its stock " + s.ToString("F2") + " -> " + (s + 1f).ToString("F2") + " of " + want + "; you have " + PlayerGold.currency[(int)Currency.AestrinCrown] + ".");
        }

        /// <summary>
        /// Taking back one unit of a good the office sells, priced by TobBuysBack, with stock held
        /// at the cap.
        /// </summary>
        private void TobSellBack(TobGood g, Good gd, ShipItem si, float s)
        {
            int cap = TobCap(g);
            if (s >= cap) { CampNote("The office's stack of " + g.name + " is full.\nIt takes no more back today."); return; }
            float fac;
            int pays = TobBuysBack(g, s, si, out fac);
            int held;
            if (pays <= 0 || !TobPurse(out held)) { CampNote("The office cannot price it now (see the log)."); return; }

            try { if (si.held != null) si.held.DropItem(); } catch (Exception) { }
            _tobYard.goods.Remove(gd);
            try { si.DestroyItem(); }
            catch (Exception e)
            {
                CampNote("The office could not take it (see the log).");
                Logger.LogWarning("Tamarack: the Tamarack trade office - taking back " + g.name + " - " + e.Message + "\n" + e.StackTrace);
                return;
            }
            // The cap check above already stops a full stack, and the Min keeps the stock at the
            // cap anyway.
            _tobStock[g.item] = Mathf.Min(s + 1f, cap);
            PlayerGold.currency[(int)Currency.AestrinCrown] += pays;
            try { DayLogs.instance.dayLogs[(int)Currency.AestrinCrown].LogTransaction(pays, g.proto); } catch (Exception) { }
            try { UISoundPlayer.instance.PlayGoldSound(); } catch (Exception) { }
            TobWrite();
            Logger.LogInfo("Tamarack: the Tamarack trade office BOUGHT BACK a " + g.name + " (item " + g.item + ") for " + pays + " " + TobCoin
                + " (x" + Cv(_tobBack, 0.6f).ToString("0.##", CultureInfo.InvariantCulture) + " of its own price, its condition " + fac.ToString("F2")
                + "); its stock " + s.ToString("F2") + " -> " + Mathf.Min(s + 1f, cap).ToString("F2") + " of " + cap
                + "; you have " + PlayerGold.currency[(int)Currency.AestrinCrown] + ".");
        }

        /// <summary>
        /// Maps each transform under a to the one at the same child path under b, depth first;
        /// children past the shorter count are left out.
        /// </summary>
        private static void TobPair(Transform a, Transform b, Dictionary<Transform, Transform> map)
        {
            map[a] = b;
            for (int i = 0; i < Mathf.Min(a.childCount, b.childCount); i++) TobPair(a.GetChild(i), b.GetChild(i), map);
        }

        /// <summary>
        /// The transform's TextMesh, or null for a null transform.
        /// </summary>
        private static TextMesh TobTm(Transform t) => t != null ? t.GetComponent<TextMesh>() : null;
    }
}
