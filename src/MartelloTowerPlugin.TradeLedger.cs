/*
 * Builds a ledger for the camp's trade office by cloning the game's trading book, stripping its
 * scripts and wiring its list, buy, sell, page and close buttons to this plugin's handlers.
 * TobOpen checks that nothing else blocks it and that entries exist, then builds the copy once
 * through TobBuildBook, which caches the holder and sets _tobBroken on a lasting failure. While
 * open, TobBookTick closes the ledger when play stops or the camera strays from it, and otherwise
 * refills it on a timer. TobFill splits _tobEntries into pages with TobPages, colours the list
 * buttons and writes the selected entry's facts and button labels. _tobPage and _tobSel carry the
 * view between fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Text;
using System.Globalization;

namespace TamarackIsland
{
public partial class MartelloTowerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Cache for a reflection lookup of another plugin's book flag. _farmLooked makes the search
    /// run only once, even when the type is not found.
    /// </summary>
    static bool _farmLooked;
    static Type _farmType;
    static System.Reflection.FieldInfo _farmBookOpen;
    // the open ledger's page, selected entry and next refill
    int _tobPage;
    /// <summary>
    /// _tobSel indexes _tobEntries, not a slot on the page, so it survives page turns.
    /// </summary>
    int _tobSel;
    /// <summary>
    /// Compared with Time.unscaledTime. Zero lets the next tick refill at once.
    /// </summary>
    float _tobFillAt;

    /// <summary>
    /// Returns true at once if the copy already exists. Returns false at once if an earlier attempt
    /// left it broken. A missing EconomyUI instance does not set _tobBroken, so a later open can
    /// try again. Missing pages or missing vital parts do set it.
    /// </summary>
    bool TobBuildBook()
    {
        if (_tobHolder != null) return true;
        if (_tobBroken) return false;
        try
        {
            EconomyUI ui = EconomyUI.instance;
            if (ui == null) { TobWarn("noeco", "the game's trading book is not loaded - the ledger cannot open"); return false; }
            // The book's parts are private fields of EconomyUI, so each one is read through
            // Traverse by field name.
            Traverse tr = Traverse.Create(ui);
            GameObject book = tr.Field("ui").GetValue<GameObject>();
            // Without the pages object there is nothing to copy, so the ledger is marked broken
            // for good.
            if (book == null) { TobWarn("noui", "the game's trading book has no pages object"); _tobBroken = true; return false; }
            _tobMats = tr.Field("buttonMaterials").GetValue<Material[]>();
            EconomyUIButton[] rows = tr.Field("goodsListButtons").GetValue<EconomyUIButton[]>();
            TextMesh goodName = tr.Field("textGoodName").GetValue<TextMesh>();
            TextMesh islandNames = tr.Field("textIslandNames").GetValue<TextMesh>();
            TextMesh pageNumber = tr.Field("textPageNumber").GetValue<TextMesh>();
            TextMesh currency = tr.Field("textCurrency").GetValue<TextMesh>();
            EconomyUIButton buy = tr.Field("buyButton").GetValue<EconomyUIButton>();
            EconomyUIButton sell = tr.Field("sellButton").GetValue<EconomyUIButton>();
            Transform highlight = tr.Field("islandHighlightBar").GetValue<Transform>();
            EconomyUIButton left = null, right = null, close = null;
            // The page arrows and the close button are held in no field, so they are found by the
            // string form of their buttonFunction value. Inactive children are searched too.
            foreach (EconomyUIButton b in book.GetComponentsInChildren<EconomyUIButton>(true))
            {
                object f = Traverse.Create(b).Field("buttonFunction").GetValue();
                string v = f != null ? f.ToString() : "";
                if (v == "pageLeft") left = b; else if (v == "pageRight") right = b; else if (v == "closeUI") close = b;
            }
            // The holder starts inactive, so the copy stays hidden until TobOpen shows it. It sits
            // beside the original book with an identity local transform, so the copy takes the
            // book's place on screen.
            _tobHolder = new GameObject("Tamarack trade office book (Martello Tower)");
            _tobHolder.SetActive(false);
            _tobHolder.transform.SetParent(book.transform.parent, false);
            _tobHolder.transform.localPosition = Vector3.zero;
            _tobHolder.transform.localRotation = Quaternion.identity;
            _tobHolder.transform.localScale = Vector3.one;
            GameObject pages = UnityEngine.Object.Instantiate(book, _tobHolder.transform, false);
            pages.name = "pages";
            Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>();
            // map is filled by TobPair. copyOf then uses it to find the copy of each original part
            // that was read from EconomyUI.
            TobPair(book.transform, pages.transform, map);
            HashSet<GameObject> defunct = new HashSet<GameObject>();
            // Objects carrying GoPointerButton are collected before the scripts are destroyed,
            // because afterwards they can no longer be found by component. Any that are not reused
            // as ledger buttons get hidden later.
            foreach (GoPointerButton g in pages.GetComponentsInChildren<GoPointerButton>(true)) defunct.Add(g.gameObject);
            // Every script on the copy is removed so it does none of the trading book's work. The
            // loop runs three times and swallows errors, so a component left on one pass may go on
            // a later one.
            for (int pass = 0; pass < 3; pass++)
                foreach (MonoBehaviour m in pages.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (m == null) continue;
                    try { UnityEngine.Object.DestroyImmediate(m); } catch (Exception) { }
                }
            // The clone keeps the original's active state, so it is switched on here. From now on
            // its visibility follows the holder.
            pages.SetActive(true);
            // Returns null for a null part or for a part that has no copy in map.
            Func<Component, Transform> copyOf = c => (c != null && map.ContainsKey(c.transform)) ? map[c.transform] : null;
            // Finds the copy of the text mesh held in a button's "text" field.
            Func<EconomyUIButton, Transform> txt = b => b == null ? null : copyOf(Traverse.Create(b).Field("text").GetValue<TextMesh>());
            // keep holds the text meshes that stay visible. used holds the objects turned into
            // ledger buttons. The hiding passes below skip both.
            HashSet<TextMesh> keep = new HashSet<TextMesh>();
            HashSet<GameObject> used = new HashSet<GameObject>();
            _tobList.Clear();
            if (rows != null)
                for (int i = 0; i < rows.Length; i++)
                {
                    TobBtn b = TobButton(copyOf(rows[i]), txt(rows[i]), keep, used);
                    if (b == null) continue;
                    // slot is the button's position in _tobList, taken as a fresh local each time,
                    // so every delegate keeps its own value. Skipped rows leave no gaps.
                    int slot = _tobList.Count;
                    b.btn.click = delegate { TobPick(slot); };
                    _tobList.Add(b);
                }
            _tobBuyBtn = TobButton(copyOf(buy), txt(buy), keep, used);
            _tobSellBtn = TobButton(copyOf(sell), txt(sell), keep, used);
            // TobAct takes 0 for buy and 1 for sell.
            if (_tobBuyBtn != null) _tobBuyBtn.btn.click = delegate { TobAct(0); };
            if (_tobSellBtn != null) _tobSellBtn.btn.click = delegate { TobAct(1); };
            TobBtn prev = TobButton(copyOf(left), null, keep, used);
            TobBtn next = TobButton(copyOf(right), null, keep, used);
            TobBtn done = TobButton(copyOf(close), null, keep, used);
            if (prev != null) prev.btn.click = delegate { TobTurn(-1); };
            if (next != null) next.btn.click = delegate { TobTurn(1); };
            if (done != null) done.btn.click = TobClose;
            _tobTitle = TobTm(copyOf(goodName));
            _tobInfo = TobTm(copyOf(islandNames));
            _tobPageText = TobTm(copyOf(pageNumber));
            _tobGold = TobTm(copyOf(currency));
            foreach (TextMesh t in new TextMesh[] { _tobTitle, _tobInfo, _tobPageText, _tobGold }) if (t != null) keep.Add(t);
            // Each right anchor becomes the matching left anchor, keeping its vertical position,
            // so the multi-line facts read from the left. Other anchors are left unchanged.
            if (_tobInfo != null)
            {
                switch (_tobInfo.anchor)
                {
                    case TextAnchor.UpperRight:  _tobInfo.anchor = TextAnchor.UpperLeft; break;
                    case TextAnchor.MiddleRight: _tobInfo.anchor = TextAnchor.MiddleLeft; break;
                    case TextAnchor.LowerRight:  _tobInfo.anchor = TextAnchor.LowerLeft; break;
                }
                _tobInfo.alignment = TextAlignment.Left;
            }
            int txts = 0, bts = 0, other = 0;
            // Every text not kept has its renderer disabled. The counts are only for the log line.
            foreach (TextMesh t in pages.GetComponentsInChildren<TextMesh>(true))
                if (!keep.Contains(t))
                {
                    MeshRenderer r = t.GetComponent<MeshRenderer>();
                    if (r != null && r.enabled) { r.enabled = false; txts++; }
                }
            // Original buttons that were not reused are hidden.
            foreach (GameObject g in defunct)
                if (g != null && !used.Contains(g)) { g.SetActive(false); bts++; }
            Transform hl = copyOf(highlight);
            if (hl != null) hl.gameObject.SetActive(false);
            // Parts whose names start with these prefixes are hidden, and counted for the log.
            foreach (Transform t in pages.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t == pages.transform) continue;
                string nm = t.name;
                if (nm.StartsWith("Respondentia") || nm.StartsWith("Trade book cart") || nm.StartsWith("Cart delivery") || nm.StartsWith("EconomyOverhaul"))
                    if (t.gameObject.activeSelf) { t.gameObject.SetActive(false); other++; }
            }
            Logger.LogInfo("Tamarack: the Tamarack trade office's book made from a copy of the trading book under '" + (book.transform.parent != null ? book.transform.parent.name : "?")
                + "' - " + _tobList.Count + " list buttons, buy " + (_tobBuyBtn != null) + ", sell " + (_tobSellBtn != null)
                + ", page arrows " + (prev != null && next != null) + ", close " + (done != null) + "; " + txts + " of its texts, " + bts
                + " of its other buttons and " + other + " of Economy Overhaul's parts hidden; facts text anchor " + (_tobInfo != null ? _tobInfo.anchor.ToString() : "none") + ".");
            // The ledger cannot show anything without list buttons or a facts text. The copy is
            // destroyed and the ledger marked broken, so later opens fail fast.
            if (_tobList.Count == 0 || _tobInfo == null)
            {
                TobWarn("bookparts", "the copy of the trading book has no list buttons or no text for the facts - the ledger cannot work");
                UnityEngine.Object.Destroy(_tobHolder); _tobHolder = null; _tobBroken = true;
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            // Any failure tears down a partly built holder and marks the ledger broken, so the
            // build is not retried on every open.
            Logger.LogWarning("Tamarack: the Tamarack trade office's book could not be made from the trading book - " + e.Message + "\n" + e.StackTrace);
            if (_tobHolder != null) { UnityEngine.Object.Destroy(_tobHolder); _tobHolder = null; }
            _tobBroken = true;
            return false;
        }
    }

    /// <summary>
    /// One of the ledger's buttons: its object and renderer, the material it came with (used when
    /// the book's own are missing), its text and that text's colour (dimmed when it is off), and
    /// the button the game clicks.
    /// </summary>
    sealed class TobBtn
    {
        public GameObject go;
        public Renderer r;
        public Material on;
        public TextMesh text;
        public Color tc;
        public TradeOfficeButton btn;
    }

    /// <summary>
    /// Returns null when the part or its renderer is missing, so callers must check the result. It
    /// prefers the given text and falls back to the first TextMesh found under the part, inactive
    /// ones included. The text's starting colour is stored so TobSetBtn can dim it and restore it.
    /// A TradeOfficeButton is added as the click target. The text goes into keep and the object
    /// into used, so the hiding passes leave them alone.
    /// </summary>
    TobBtn TobButton(Transform t, Transform text, HashSet<TextMesh> keep, HashSet<GameObject> used)
    {
        if (t == null) return null;
        Renderer r = t.GetComponent<Renderer>();
        if (r == null) return null;
        TobBtn b = new TobBtn { go = t.gameObject, r = r, on = r.sharedMaterial };
        b.text = text != null ? text.GetComponent<TextMesh>() : null;
        if (b.text == null) b.text = t.GetComponentInChildren<TextMesh>(true);
        if (b.text != null) b.tc = b.text.color;
        b.btn = t.gameObject.AddComponent<TradeOfficeButton>();
        if (b.btn == null) return null;
        b.btn.description = "";
        if (b.text != null) keep.Add(b.text);
        used.Add(t.gameObject);
        return b;
    }

    /// <summary>
    /// Reads another plugin's static _bookOpen field through reflection, looked up only on the
    /// first call. Returns true only when that field holds boolean true. A missing type, a missing
    /// field or any error counts as not open.
    /// </summary>
    static bool FarmBookOpen()
    {
        try
        {
            if (!_farmLooked)
            {
                _farmLooked = true;
                _farmType = AccessTools.TypeByName("SaffronOutpost.SaffronOutpostPlugin");
                if (_farmType != null) _farmBookOpen = AccessTools.Field(_farmType, "_bookOpen");
            }
            if (_farmBookOpen == null) return false;
            object v = _farmBookOpen.GetValue(null);
            return v is bool && (bool)v;
        }
        catch (Exception) { return false; }
    }

    // --- opening and closing ---------------------------------------------------------------

    void TobOpen()
    {
        // Opening while already open closes the ledger, so this acts as a toggle. Each check
        // returns before anything changes. The copy is built only after TobSync succeeds and goods
        // exist, so a failed sync never builds it.
        if (_tobOpen) { TobClose(); return; }
        if (PortActive) { PortOpenBook(); return; }
        if (!GameState.playing || GameState.currentlyLoading) return;
        if (EconomyUI.instance != null && EconomyUI.instance.uiActive) return;   // the game's own trading book (or the shop's) is open
        if (FarmBookOpen()) { CampNote("Close the other book first."); return; }
        if (!TobSync() || _tobGoods.Count == 0) { CampNote("The trade office's ledger is not ready (see the log)."); return; }
        if (!TobBuildBook()) { CampNote("The ledger could not be opened (see the log)."); return; }
        // The yard list is revalidated before the first fill, so yard counts are current.
        try { if (_tobYard != null) _tobYard.ValidateList(); } catch (Exception) { }
        _tobHolder.SetActive(true);
        MouseLook.ToggleMouseLookAndCursor(false);
        Refs.SetPlayerControl(false);
        _tobOpen = true;
        // Resetting the timer makes the first tick refill at once.
        _tobFillAt = 0f;
        // A failed fill is logged, but the ledger stays open.
        try { TobFill(); }
        catch (Exception e) { TobWarn("fill", "filling the ledger - " + e.Message + "\n" + e.StackTrace); }
        try { UISoundPlayer.instance.PlayOpenSound(); } catch (Exception) { }
    }

    void TobClose()
    {
        // Does nothing when already closed. The flag is cleared first, and mouse look and player
        // control are given back.
        if (!_tobOpen) return;
        _tobOpen = false;
        if (_tobHolder != null) _tobHolder.SetActive(false);
        try { MouseLook.ToggleMouseLookAndCursor(true); Refs.SetPlayerControl(true); } catch (Exception) { }
        try { UISoundPlayer.instance.PlayCloseSound(); } catch (Exception) { }
    }

    /// <summary>
    /// Closes when play stops, when the copy or the ledger anchor is gone, or when the main camera
    /// is more than 6 units from the ledger; without a camera the distance is not checked.
    /// Otherwise it refills at most every 0.5 seconds of unscaled time, so refills continue even
    /// when game time is paused.
    /// </summary>
    void TobBookTick()
    {
        if (!GameState.playing || _tobHolder == null || _tobLedger == null) { TobClose(); return; }
        Camera cam = Camera.main;
        if (cam != null && Vector3.Distance(cam.transform.position, _tobLedger.position) > 6f) { TobClose(); return; }
        if (Time.unscaledTime < _tobFillAt) return;
        _tobFillAt = Time.unscaledTime + 0.5f;
        try { if (_tobYard != null) _tobYard.ValidateList(); } catch (Exception) { }
        TobFill();
    }

    // --- what the ledger shows -------------------------------------------------------------

    List<List<int>> TobPages()
    {
        // Splits the entry indices into pages by group 0, 1 and 2, with no page holding more
        // entries than there are list buttons. Groups never share a page. With 8 buttons, 2
        // entries in group 0 and 10 in group 1, the pages hold 2, 8 and 2 entries. Entries of any
        // other group never appear. cap is at least 1, and one empty page is returned when there
        // are no entries.
        int cap = Mathf.Max(1, _tobList.Count);
        List<List<int>> pages = new List<List<int>>();
        for (int g = 0; g < 3; g++)
        {
            List<int> cur = new List<int>();
            for (int i = 0; i < _tobEntries.Count; i++)
            {
                if (_tobEntries[i].group != g) continue;
                cur.Add(i);
                if (cur.Count == cap) { pages.Add(cur); cur = new List<int>(); }
            }
            if (cur.Count > 0) pages.Add(cur);
        }
        if (pages.Count == 0) pages.Add(new List<int>());
        return pages;
    }

    /// <summary>
    /// Turns a clicked slot into the entry index on the current page. A slot past the page's end is
    /// ignored.
    /// </summary>
    void TobPick(int slot)
    {
        List<List<int>> pages = TobPages();
        if (_tobPage >= pages.Count || slot >= pages[_tobPage].Count) return;
        _tobSel = pages[_tobPage][slot];
        try { UISoundPlayer.instance.PlayUISound(UISounds.Click, 0.5f, 1f); } catch (Exception) { }
        TobFill();
    }

    /// <summary>
    /// Page turns stop at the first and last pages instead of wrapping. When the page really
    /// changes and the selection is not on it, the new page's first entry is selected.
    /// </summary>
    void TobTurn(int d)
    {
        List<List<int>> pages = TobPages();
        int was = _tobPage;
        _tobPage = Mathf.Clamp(_tobPage + d, 0, pages.Count - 1);
        if (_tobPage != was)
        {
            try { UISoundPlayer.instance.PlayParchmentSound(); } catch (Exception) { }
            if (pages[_tobPage].Count > 0 && !pages[_tobPage].Contains(_tobSel)) _tobSel = pages[_tobPage][0];
        }
        TobFill();
    }

    /// <summary>
    /// Guide entries, which have no good, do nothing. Buy works only for goods the office sells.
    /// Sell is passed on for any good. The yard is then revalidated and the ledger refilled.
    /// </summary>
    void TobAct(int k)
    {
        if (_tobSel < 0 || _tobSel >= _tobEntries.Count) return;
        TobEntry e = _tobEntries[_tobSel];
        if (e.good != null)
        {
            if (k == 0 && e.good.sells) TobBuy(e.good);
            else if (k == 1) TobSell(e.good);
        }
        try { if (_tobYard != null) _tobYard.ValidateList(); } catch (Exception) { }
        TobFill();
    }

    /// <summary>
    /// Text null hides the button. Otherwise material 0 marks it enabled and material 1 disabled,
    /// falling back to the button's own material. A disabled label has its alpha scaled by
    /// LhStrength. Values are written only when they change.
    /// </summary>
    void TobSetBtn(TobBtn b, string text, bool enabled)
    {
        if (b == null) return;
        if (text == null) { if (b.go.activeSelf) b.go.SetActive(false); return; }
        if (!b.go.activeSelf) b.go.SetActive(true);
        if (b.text != null && b.text.text != text) b.text.text = text;
        Material m = enabled ? TobMat(0) : TobMat(1);
        if (m == null) m = b.on;
        if (m != null && b.r.sharedMaterial != m) b.r.sharedMaterial = m;
        if (b.text != null)
        {
            Color c = b.tc;
            if (!enabled) c.a *= LhStrength;
            if (b.text.color != c) b.text.color = c;
        }
        b.btn.off = !enabled;
        b.btn.unclickable = !enabled;
    }

    /// <summary>
    /// Returns null for a missing array or an index out of range. Callers then use the button's own
    /// material.
    /// </summary>
    Material TobMat(int i) { return _tobMats != null && i >= 0 && i < _tobMats.Length ? _tobMats[i] : null; }

    /// <summary>
    /// Guide 0 gives the general introduction. Any other index gives the yard and selling text,
    /// with the multiplier from Cv printed to at most two decimals.
    /// </summary>
    string TobGuide(int i)
	{
        string mult = Cv(_tobPay, 1.5f).ToString("0.##", CultureInfo.InvariantCulture);
		if (i == 0) return "The Aestrin garrison's trade office keeps the stock of the Tamarack lumber camp. It sells the camp's lumber and logs for less than you will find them in any Aestrin port, and takes them back for less than it sells them. It buys food and stores for the camp for more than any Aestrin port pays. It trades in Aestrin Crowns only.\nChoose a good on the left to see its price and the office's stock.";
        return "What you buy is set out in the goods yard beside the office. To sell, carry full crates and barrels into that yard, then open this ledger: the office pays up to "
            + mult + " times the best price an Aestrin port pays today, a little less as its store fills.\nEvery day the camp makes more lumber and logs and eats into its stores, and the prices move with them.";
    }

    void TobFill()
    {
        // Page and selection are clamped because the entries can change between fills.
        if (_tobEntries.Count == 0) return;
        List<List<int>> pages = TobPages();
        _tobPage = Mathf.Clamp(_tobPage, 0, pages.Count - 1);
        _tobSel = Mathf.Clamp(_tobSel, 0, _tobEntries.Count - 1);
        List<int> cur = pages[_tobPage];
        // When TobSync reports false, stock counts as zero and no prices are shown.
        bool inPort = TobSync();
        int want = TobWant();

        for (int i = 0; i < _tobList.Count; i++)
        {
            TobBtn b = _tobList[i];
            if (i >= cur.Count) { if (b.go.activeSelf) b.go.SetActive(false); continue; }
            if (!b.go.activeSelf) b.go.SetActive(true);
            int ei = cur[i];
            TobEntry e = _tobEntries[ei];
            string name = e.good != null ? e.good.name : TobGuideTitles[e.guide];
            if (b.text != null && b.text.text != name) b.text.text = name;
            Material m;
            // Material 2 marks the selected entry and 0 a guide entry. Material 3 means the yard
            // holds some of the good. Material 0 also marks a good that can be traded now: a sold
            // good with at least one whole unit in stock, or a bought good below what the office
            // wants. Anything else gets material 1.
            if (ei == _tobSel) m = TobMat(2);
            else if (e.good == null) m = TobMat(0);
            else if (_tobYard != null && _tobYard.Count(e.good.item) > 0) m = TobMat(3);
            else if (inPort && (e.good.sells ? TobS(e.good) >= 1f : TobS(e.good) < want)) m = TobMat(0);
            else m = TobMat(1);
            if (m == null) m = b.on;
            if (m != null && b.r.sharedMaterial != m) b.r.sharedMaterial = m;
        }

        // Shown as, for example, "1 / 3".
        if (_tobPageText != null) _tobPageText.text = (_tobPage + 1) + " / " + pages.Count;
        int purse;
        TobPurse(out purse);
        if (_tobGold != null) _tobGold.text = purse + " " + TobCoin;

        TobEntry sel = _tobEntries[_tobSel];
        StringBuilder sb = new StringBuilder();
        if (sel.good == null)
        {
            if (_tobTitle != null) _tobTitle.text = TobGuideTitles[sel.guide];
            // Guide text is wrapped to 46 characters, and both trade buttons are hidden.
            sb.Append(TobWrap(TobGuide(sel.guide), 46));
            TobSetBtn(_tobBuyBtn, null, false);
            TobSetBtn(_tobSellBtn, null, false);
        }
        else
        {
            TobGood g = sel.good;
            if (_tobTitle != null) _tobTitle.text = g.name;
            Good pg = g.prefab != null ? g.prefab.GetComponent<Good>() : null;
            string size = (pg != null && !string.IsNullOrEmpty(pg.sizeDescription)) ? pg.sizeDescription : "-";
            string wt = "-";
            try { if (pg != null) wt = pg.GetCargoWeight().ToString("0.#", CultureInfo.InvariantCulture); } catch (Exception) { }
            float stock = inPort ? TobS(g) : 0f;
            int held = _tobYard != null ? _tobYard.Count(g.item) : 0;

            if (g.sells)
            {
                int sell = inPort ? TobAsks(g, stock) : -1;
                // Buying needs the office in port, at least one whole unit in stock and a positive
                // asking price.
                bool canBuy = inPort && stock >= 1f && sell > 0;
                sb.Append("Sold here: the camp's own ").Append(g.name).Append('\n');
                sb.Append("Size: ").Append(size).Append('\n').Append("Weight: ").Append(wt).Append('\n');
                sb.Append("Office stock: ").Append(Mathf.FloorToInt(stock)).Append(" of ").Append(TobCap(g)).Append('\n');
                sb.Append("Price now: ").Append(sell > 0 ? sell.ToString() : "-").Append(' ').Append(TobCoin).Append('\n');
                sb.Append("The fuller the stock, the lower the price.\nThe camp makes more every day.\n");
                string refused;
                // pickRef is the ShipItem of the Good that TobPick returns. The Sell button prices
                // that item, while "Bought back" prices the good in general. f0 is not used.
                Good pile0 = TobPick(g, out refused);
                ShipItem pickRef = pile0 != null ? pile0.GetComponent<ShipItem>() : null;
                float f0;
                int sellHere = inPort ? TobBuysBack(g, stock, null, out f0) : -1;
                int sellPick = (inPort && pickRef != null) ? TobBuysBack(g, stock, pickRef, out f0) : -1;
                sb.Append("In your yard: ").Append(held).Append('\n');
                // A non-positive buy-back price is shown as a full stack.
                sb.Append("Bought back: ").Append(sellHere > 0 ? sellHere + " " + TobCoin : "not now - its stack is full").Append('\n');
                sb.Append("What you buy is set out in the goods yard\nbeside the office; bring it back there to sell.");
                TobSetBtn(_tobBuyBtn, "Buy ( " + (canBuy ? sell.ToString() : "-") + " )", canBuy);
                TobSetBtn(_tobSellBtn, "Sell ( " + (sellPick > 0 ? sellPick.ToString() : "-") + " )", sellPick > 0);
            }
            else
            {
                string refused;
                Good pile0 = TobPick(g, out refused);
                ShipItem pickRef = pile0 != null ? pile0.GetComponent<ShipItem>() : null;
                float best = 0f, factor = 1f;
                string where = null;
                int sellHere = -1, sellPick = -1;
                if (inPort)
                {
                    // The call with no item prices the good in general. The call with the yard's
                    // own pile item accounts for that item, and its best, where and factor replace the
                    // first call's.
                    sellHere = TobPays(g, stock, null, out best, out where, out factor);
                    if (pickRef != null) sellPick = TobPays(g, stock, pickRef, out best, out where, out factor);
                }
                // The 0.0001 keeps a tiny float shortfall from asking for one more. With want 10
                // and stock 7.5 this gives 3; with stock 10 it gives 0.
                int wantCount = Mathf.Max(0, Mathf.CeilToInt(want - stock - 0.0001f));
                sb.Append("Bought here for the camp's stores").Append('\n');
                sb.Append("Size: ").Append(size).Append('\n').Append("Weight: ").Append(wt).Append('\n');
                sb.Append("Office wants: ").Append(wantCount > 0 ? wantCount + " more" : "none - it has all it needs").Append('\n');
                // -1 when no best price is known, and the line then reads "not known".
                int at = (best > 0f) ? TobCrowns(best) : -1;
                sb.Append("Best Aestrin price: ").Append(at > 0 ? at + " at " + (where ?? "?") : "not known").Append('\n');
                sb.Append("The office pays: ").Append(sellHere > 0 ? sellHere.ToString() : "-").Append(' ').Append(TobCoin).Append('\n');
                sb.Append("(up to ").Append(Cv(_tobPay, 1.5f).ToString("0.##", CultureInfo.InvariantCulture)).Append(" times the best, less as it fills)\n");
                // factor is the condition fraction of the first piece in the yard. 0.8 shows "80%",
                // and nothing is shown from 0.995 up.
                sb.Append("In your yard: ").Append(held).Append(pickRef != null && factor < 0.995f ? " (first at " + Mathf.RoundToInt(factor * 100f) + "%, its condition)" : "").Append('\n');
                sb.Append("Bring full crates and barrels into the goods\nyard beside the office to sell them.");
                // Selling needs the office in port, an item in the yard, stock below what is
                // wanted and a positive price. Buy is always off for goods the office only buys.
                bool ok = inPort && pickRef != null && stock < want && sellPick > 0;
                TobSetBtn(_tobBuyBtn, "Buy ( - )", false);
                TobSetBtn(_tobSellBtn, "Sell ( " + (ok ? sellPick.ToString() : "-") + " )", ok);
            }
        }
        string info = sb.ToString();
        // The text mesh is touched only when the facts change.
        if (_tobInfo != null && _tobInfo.text != info) _tobInfo.text = info;
    }

    /// <summary>
    /// Each existing line is wrapped on its own, so hard line breaks are kept.
    /// </summary>
    static string TobWrap(string v, int size)
    {
        StringBuilder sb = new StringBuilder();
        foreach (string line in v.Split('\n'))
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(TobWrapLine(line, size));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Recursive. Leading spaces are trimmed, and a line is cut at the last space at or before
    /// index size. With no usable space it is cut hard at size. With size 10, "the office pays
    /// well" is cut at index 10, and the rest is trimmed to "pays well", giving "the office\npays
    /// well".
    /// </summary>
    static string TobWrapLine(string v, int size)
    {
        v = v.TrimStart();
        if (v.Length <= size) return v;
        int cut = v.LastIndexOf(' ', size);
        if (cut < 1) cut = Mathf.Min(v.Length, size);
        return v.Substring(0, cut) + (cut >= v.Length ? "" : "\n" + TobWrapLine(v.Substring(cut), size));
    }

}
}
