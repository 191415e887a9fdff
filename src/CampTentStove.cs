/*
 * A tent stove that holds up to cap logs, burns them by elapsed game hours, heats the game's stove
 * cooker while lit, and saves its state in GameState.modData. Clicks come through
 * CampTentStoveButton. TryAddLog freezes, hides and queues a log, and the next Update destroys it.
 * TryCook sets food into the cook trigger. Each Update saves or restores, consumes queued logs,
 * burns, sets heat and sizzle, then mirrors the log count into CampStoveBurn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
namespace TamarackIsland {
internal sealed class CampTentStove : MonoBehaviour
{
    private int _logs;
    /// <summary>
    /// Game hours burnt into the current log, carried from one log to the next.
    /// </summary>
    private float _burnt;
    /// <summary>
    /// The load epoch last restored for; -1 forces a restore on the first tick.
    /// </summary>
    private int _epoch = -1;
    private double _lastClock;
    private bool _clockSet;
    /// <summary>
    /// Logs accepted but not yet destroyed; Update or OnDestroy consumes them.
    /// </summary>
    private readonly List<ShipItem> _pending = new List<ShipItem>();
    private float _nextKeep;
    internal int Logs { get { return _logs; } }
    internal bool Burning { get { return _logs > 0; } }
    internal CampStoveBurn burn;
    internal ShipItemStove cook;
    internal StoveCookTrigger slot;
    internal AudioSource sizzle;
    internal int cap = 3;
    internal float hoursPerLog = 3f;
    internal float heatScale = 3f;
    internal string saveKey = "MartelloTower.Tent.Stove";
    internal Func<bool> usable;
    private float _sizzleVol;
    /// <summary>
    /// The last heat value written by reflection; -1 forces the first write.
    /// </summary>
    private float _heatSet = -1f;
    /// <summary>
    /// Food seen on the slot last frame, so OnDestroy can take it off.
    /// </summary>
    private CookableFood _onIt;

    /// <summary>
    /// A log must be an uninserted StoveFuel ShipItem that is not already queued. The tent must be
    /// usable, the wood sold and not mission cargo, and the stove under cap. Failures the player
    /// should know about show a note.
    /// </summary>
    internal bool TryAddLog(PickupableItem held)
    {
        if (held == null) return false;
        StoveFuel sf = held.GetComponent<StoveFuel>();
        if (sf == null || sf.inserted) return false;
        ShipItem ss = held.GetComponent<ShipItem>();
        if (ss == null || _pending.Contains(ss)) return false;
        if (usable != null && !usable()) { Note("Buy the tent first."); return false; }
        if (!ss.sold) { Note("Buy the firewood first."); return false; }
        Good cg = held.GetComponent<Good>();
        if (cg != null && cg.GetMissionIndex() > -1) { Note("That wood is cargo for a delivery."); return false; }
        if (_logs >= cap) { Note("The stove is full."); return false; }
        // Starting from cold clears leftover burnt hours, such as those restored from "0;1.5", so
        // the first log gets a full hoursPerLog.
        if (_logs == 0) _burnt = 0f;
        _logs++;
        // Forces a save on the next tick.
        _nextKeep = 0f;
        try { ss.FreezeItem(); } catch (Exception) { }
        // Renderers are hidden, inactive children included, until Consume destroys the log.
        foreach (Renderer r in held.GetComponentsInChildren<Renderer>(true))
        {
            if (r != null) r.enabled = false;
        }
        _pending.Add(ss);
        Info("Tamarack: a log into the Tamarack tent's stove (" + _logs.ToString() + " / " + cap.ToString() + ").");
        return true;
    }

    internal bool TryCook(PickupableItem held)
    {
        if (held == null || slot == null) return false;
        CookableFood cf = held.GetComponent<CookableFood>();
        if (cf == null) return false;
        if (usable != null && !usable()) { Note("Buy the tent first."); return false; }
        ShipItem ss = held.GetComponent<ShipItem>();
        // Unsold food is refused silently; food with no ShipItem is allowed.
        if (ss != null && !ss.sold) return false;
        if (slot.currentFood != null) { Note("There is something on the stove already."); return false; }
        cf.InsertIntoCookTrigger(slot);
        return true;
    }

    internal string LookText(PickupableItem held)
    {
        string t = "stove\n" + (_logs > 0 ? _logs.ToString() + " / " + cap.ToString() + " logs - burning" : "no wood - cold");
        if (held != null)
        {
            if (held.GetComponent<StoveFuel>() != null) t += _logs >= cap ? "\nfull" : "\nclick to put the log in";
            else if (held.GetComponent<CookableFood>() != null) t += slot != null && slot.currentFood != null ? "\nthere is something on it" : "\nclick to set it on the stove";
        }
        return t;
    }

    private void Update()
    {
        try { KeepTick(); } catch (Exception) { }
        if (_pending.Count > 0)
        {
            try { Consume(); }
            catch (Exception) { _pending.Clear(); }
        }
        try { Burn(); } catch (Exception) { }
        bool burning = _logs > 0;
        try
        {
            if (cook != null)
            {
                float want = burning ? 1f : 0f;
                // currentHeat is written by reflection only when the wanted 0 or 1 changes.
                if (HeatF != null && want != _heatSet)
                {
                    HeatF.SetValue(cook, want);
                    _heatSet = want;
                }
                // Extra heat scales with the game timescale: at timescale 1, heatScale 3 and a
                // 0.02 s frame, AddHeat gets 6.
                if (burning && slot != null && slot.currentFood != null && Sun.sun != null && !GameState.currentlyLoading)
                    cook.AddHeat(Time.deltaTime * Sun.sun.timescale * 100f * heatScale);
            }
        }
        catch (Exception) { }
        try
        {
            if (sizzle != null)
            {
                int haveSpots = slot != null && slot.currentFood != null ? 1 : 0;
                float want = burning && haveSpots > 0 ? 0.777f * haveSpots : 0f;
                // Volume rises at 0.1 per second toward 0.777 while food sits on a lit stove, and
                // falls at 0.6 per second otherwise.
                if (_sizzleVol < want) _sizzleVol += Time.deltaTime * 0.1f;
                else _sizzleVol = Mathf.Max(0f, _sizzleVol - Time.deltaTime * 0.6f);
                sizzle.volume = _sizzleVol;
                if (_sizzleVol <= 0f)
                {
                    if (sizzle.isPlaying) sizzle.Stop();
                    sizzle.enabled = false;
                }
                else if (!sizzle.isPlaying && sizzle.gameObject.activeInHierarchy)
                {
                    sizzle.enabled = true;
                    sizzle.Play();
                }
            }
        }
        catch (Exception) { }
        if (burn != null)
        {
            // With cap 3 and 2 logs, the level is about 0.67, and logsIn shows two log objects.
            burn.level = cap > 0 ? Mathf.Clamp01((float)_logs / cap) : 0f;
            burn.logsIn = _logs;
        }
        _onIt = slot != null ? slot.currentFood : null;
    }

    private void Burn()
    {
        // A log burning out forces a save on the next tick.
        if (BurnLogs(HoursGone(ref _lastClock, ref _clockSet), ref _logs, ref _burnt, hoursPerLog)) _nextKeep = 0f;
    }

    // The game hours gone since the last call, 0 when none are to burn (shared with the keeper's fire).
    internal static float HoursGone(ref double lastClock, ref bool clockSet)
    {
        double now = Sun.sun != null ? GameState.day * 24.0 + Sun.sun.globalTime : -1.0;
        // With no sun, during loading, or before the clock is set, this only records the clock and
        // burns nothing.
        if (now < 0.0 || GameState.currentlyLoading || !clockSet)
        {
            lastClock = now;
            clockSet = now >= 0.0;
            return 0f;
        }
        // For example, day 2 at 10.5 is 58.5 hours; a next call at day 2, 11.0 gives 0.5.
        float elapsed = (float)(now - lastClock);
        lastClock = now;
        // A backward jump or one over 72 hours burns nothing, but the clock still moves to now.
        return elapsed <= 0f || elapsed > 72f ? 0f : elapsed;
    }

    // Burns the logs for `elapsed` game hours; true when one burnt out (shared with the keeper's fire).
    internal static bool BurnLogs(float elapsed, ref int logs, ref float burnt, float hoursPerLog)
    {
        if (elapsed <= 0f || logs <= 0) return false;
        burnt += elapsed;
        bool gone = false;
        // For example, 2 logs with burnt 2.5, hoursPerLog 3 and elapsed 4 give burnt 6.5, then 3.5
        // and 1 log, then 0.5 and 0 logs. Burnt is then zeroed and the method returns true.
        while (logs > 0 && burnt >= hoursPerLog)
        {
            burnt -= hoursPerLog;
            logs--;
            gone = true;
        }
        if (logs == 0) burnt = 0f;
        return gone;
    }

    private void Consume()
    {
        Consume(_pending);
    }

    // Drops and destroys the logs put in (shared with the keeper's fire).
    internal static void Consume(List<ShipItem> pending)
    {
        foreach (ShipItem ss in pending)
        {
            if (ss == null) continue;
            // A log still held is dropped before it is destroyed.
            if (ss.held != null) ss.held.DropItem();
            ss.DestroyItem();
        }
        pending.Clear();
    }

    private void KeepTick()
    {
        // Nothing is saved without a key or mod data, during loading, or while not playing.
        if (string.IsNullOrEmpty(saveKey) || GameState.modData == null || GameState.currentlyLoading || !GameState.playing) return;
        // A changed load epoch makes the stove restore from the save and skip writing for this
        // tick.
        if (_epoch != TowerFireplace.LoadEpoch)
        {
            _epoch = TowerFireplace.LoadEpoch;
            Restore();
            return;
        }
        if (Time.time >= _nextKeep) Keep();
    }

    private void Keep()
    {
        // Saves at most every 5 seconds unless _nextKeep is zeroed.
        _nextKeep = Time.time + 5f;
        try { GameState.modData[saveKey] = KeptText(_logs, _burnt); }
        catch (Exception) { }
    }

    // A fire's save text (shared with the keeper's fire): "logs;burnt" in invariant culture,
    // with "R" so the float reads back exactly.
    internal static string KeptText(int logs, float burnt)
    {
        return logs.ToString(CultureInfo.InvariantCulture) + ";" + burnt.ToString("R", CultureInfo.InvariantCulture);
    }

    private void Restore()
    {
        // The clock is unset so the next HoursGone only records the time, and hours across the
        // load burn nothing.
        _clockSet = false;
        string raw;
        // With no saved entry the stove starts cold and writes that state out.
        if (!GameState.modData.TryGetValue(saveKey, out raw) || string.IsNullOrEmpty(raw))
        {
            _logs = 0;
            _burnt = 0f;
            Keep();
            return;
        }
        int L;
        float b;
        // Unreadable text leaves the current values as they are.
        if (!ReadKept(raw, cap, out L, out b)) return;
        _logs = L;
        _burnt = b;
        if (_logs > 0) Info("Tamarack: the Tamarack tent's stove as it was saved - " + _logs.ToString() + " / " + cap.ToString() + " logs, burning.");
    }

    // Reads KeptText back; false, nothing read, for an unreadable count (shared with the keeper's fire).
    internal static bool ReadKept(string raw, int cap, out int logs, out float burnt)
    {
        string[] p = raw.Split(';');
        int L;
        float b = 0f;
        logs = 0;
        burnt = 0f;
        // The count is required. The burnt part is optional, and an unreadable one leaves b at 0.
        if (p.Length < 1 || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out L)) return false;
        if (p.Length > 1) float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b);
        // For example, "5;-1" with cap 3 reads as 3 logs and 0 burnt.
        logs = Mathf.Clamp(L, 0, cap);
        burnt = Mathf.Max(0f, b);
        return true;
    }

    private void OnDestroy()
    {
        try
        {
            if (_pending.Count > 0) Consume();
        }
        catch (Exception) { }
        try
        {
            // Food still sitting in this stove's slot is taken out so it does not stay in a
            // destroyed cooker.
            if (_onIt != null && (object)_onIt.GetCurrentCookTrigger() == (object)slot) _onIt.TakeOutOfCooker();
        }
        catch (Exception) { }
    }

    private static void Note(string s)
    {
        try { NotificationUi.instance.ShowNotification(s, 2f); } catch (Exception) { }
    }

    private static void Info(string s)
    {
        ManualLogSource lg = MartelloTowerPlugin.Log;
        if (lg != null) lg.LogInfo(s);
    }

    /// <summary>
    /// Looked up once by name, public or not; if it is null, heat writes are skipped.
    /// </summary>
    private static readonly FieldInfo HeatF = typeof(ShipItemStove).GetField("currentHeat", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
}

/// <summary>
/// The tent stove's click box: a held log goes into the fire, held food onto the stove. Its hover
/// text follows the stove by TowerFireplaceMouth.Refresh, as the keeper's fire's does.
/// </summary>
internal sealed class CampTentStoveButton : GoPointerButton
{
    internal CampTentStove stove;
    private float _next;

    private void Update()
    {
        TowerFireplaceMouth.Refresh(this, ref _next, stove, (s, held) => s.LookText(held));
    }

    public override bool OnItemClick(PickupableItem heldItem)
    {
        try
        {
            // A log is tried first; anything else that cooks goes on the stove.
            return stove != null && (stove.TryAddLog(heldItem) || stove.TryCook(heldItem));
        }
        catch (Exception e)
        {
            ManualLogSource lg = MartelloTowerPlugin.Log;
            // Only the message is logged, and the click reports not handled.
            if (lg != null) lg.LogWarning("Tamarack: the tent stove - a click with '" + (heldItem != null ? heldItem.name : "nothing") + "' - " + e.Message);
            return false;
        }
    }
}
}
