/*
 * Small camp components that each read game or Unity state and push it onto another object. Cloth
 * flutter follows the game wind, and a pin component writes per-vertex limits onto a cloth once.
 * Two pointer buttons are debounced, one by frame and one by time; one fires a callback and the
 * other refills food. A trigger yard tracks sold goods that are on no mission. A stove driver maps
 * a fire level onto particles, lights, coals, logs and sound, and the steam follows that stove or
 * the clock. The only static state is CampStoveBurn's cached keeper rule, which every stove and
 * steam instance shares.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace TamarackIsland {
internal sealed class CampFlagFlutter : MonoBehaviour
{
    private void Start()
    {
        _c = GetComponent<Cloth>();
    }

    private void Update()
    {
        if (_c == null) return;
        float wind = 0f;
        // A missing or throwing wind source leaves wind at 0, which the clamp below lifts to the
        // 0.5 floor.
        try { wind = Wind.currentWind.magnitude; } catch (Exception) { }
        // For example, wind 10 gives k = 4.5 and an acceleration of (4.5, 2.7, 4.5); any wind
        // above 25 caps k at 11.25.
        float k = Mathf.Clamp(wind, 0.5f, 25f) * 0.45f;
        _c.randomAcceleration = new Vector3(k, k * 0.6f, k);
    }
    private Cloth _c;
}

/// <summary>
/// Vertices whose index is true in held are pinned at max distance 0, and all others may move up to
/// free; indices past the end of held count as free.
/// </summary>
internal sealed class CampClothPin : MonoBehaviour
{
    internal bool[] held;
    internal float free = 4f;

    private void OnEnable()
    {
        // Clearing the flag makes the next LateUpdate write the coefficients again after a
        // re-enable.
        _done = false;
    }

    private void LateUpdate()
    {
        if (_done) return;
        if (_c == null) _c = GetComponent<Cloth>();
        // Until both the cloth and held exist, nothing is written and _done stays false, so it
        // retries every frame.
        if (_c == null || held == null) return;
        ClothSkinningCoefficient[] co = _c.coefficients;
        if (co == null || co.Length == 0) return;
        for (int i = 0; i < co.Length; i++)
        {
            bool h = i < held.Length && held[i];
            co[i].maxDistance = h ? 0f : free;
            co[i].collisionSphereDistance = 0f;
        }
        // Assigning the edited array back is what applies it to the cloth.
        _c.coefficients = co;
        _done = true;
    }

    private Cloth _c;
    private bool _done;
}

internal sealed class TradeOfficeButton : GoPointerButton
{
    public override void Start() { base.Start(); }

    public override void OnActivate() { Fire(); }

    public override void OnActivate(GoPointer activatingPointer) { Fire(); }

    /// <summary>
    /// Both OnActivate overloads end here. The frame-count guard turns a second call in the same
    /// frame into a no-op, and off blocks every call.
    /// </summary>
    private void Fire()
    {
        if (off || _fired == Time.frameCount) return;
        _fired = Time.frameCount;
        // Errors from the sound or the callback are logged with a stack trace instead of
        // propagating out of the pointer event.
        try
        {
            if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
            if (click != null) click();
        }
        catch (Exception e)
        {
            if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogWarning("Tamarack: the trade office - a button - " + e.Message + "\n" + e.StackTrace);
        }
    }

    internal Action click;
    internal bool off;
    private int _fired = -1;
}

/// <summary>
/// Entering the trigger adds a good if it is sold, on no mission (index -1) and passes IsGoodValid.
/// Leaving removes it, and ValidateList prunes goods that went bad or left without an exit event.
/// </summary>
internal sealed class TradeOfficeYard : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        try
        {
            Good g = other != null ? other.GetComponent<Good>() : null;
            // A good already in the list is not added twice.
            if (g == null || goods.Contains(g)) return;
            ShipItem si = g.GetComponent<ShipItem>();
            if (si != null && si.sold && g.GetMissionIndex() == -1 && IsGoodValid(g)) goods.Add(g);
        }
        catch (Exception) { }
    }

    private void OnTriggerExit(Collider other)
    {
        try
        {
            Good g = other != null ? other.GetComponent<Good>() : null;
            if (g != null) goods.Remove(g);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The walk runs backwards so RemoveAt does not skip the next entry. A good stays only if it is
    /// active, sold, on no mission, valid, and has its collider enabled or none at all. Its local
    /// position must also lie within half plus 0.6 on x and z and 0.8 on y. With the default half,
    /// local x 2.5 stays and 2.7 is dropped.
    /// </summary>
    internal void ValidateList()
    {
        for (int i = goods.Count - 1; i >= 0; i--)
        {
            Good g = goods[i];
            bool ok = false;
            try
            {
                if (g != null && g.gameObject.activeInHierarchy && g.GetMissionIndex() == -1 && IsGoodValid(g))
                {
                    ShipItem si = g.GetComponent<ShipItem>();
                    Collider col = g.GetComponent<Collider>();
                    Vector3 lp = transform.InverseTransformPoint(g.transform.position);
                    ok = si != null && si.sold && (col == null || col.enabled)
                        && Mathf.Abs(lp.x) < half.x + 0.6f && Mathf.Abs(lp.z) < half.z + 0.6f && Mathf.Abs(lp.y) < half.y + 0.8f;
                }
            }
            catch (Exception) { ok = false; }
            if (!ok) goods.RemoveAt(i);
        }
    }

    /// <summary>
    /// Counts entries whose prefab index matches, without re-running IsGoodValid, unlike First.
    /// </summary>
    internal int Count(int item)
    {
        int n = 0;
        foreach (Good g in goods)
        {
            if (g != null && ItemOf(g) == item) n++;
        }
        return n;
    }

    /// <summary>
    /// Returns the first match in list order that still passes IsGoodValid at this moment, or null.
    /// </summary>
    internal Good First(int item)
    {
        foreach (Good g in goods)
        {
            if (g != null && ItemOf(g) == item && IsGoodValid(g)) return g;
        }
        return null;
    }

    internal static int ItemOf(Good g)
    {
        SaveablePrefab sp = g != null ? g.GetComponent<SaveablePrefab>() : null;
        // -1 when the good has no SaveablePrefab, so it never matches a real prefab index.
        return sp != null ? sp.prefabIndex : -1;
    }

    /// <summary>
    /// A good is valid only if its prefab index points at a non-null entry in the prefab directory.
    /// For a crate or salt, the amount must not be below the prefab's; for a bottle, the health
    /// must not be. A good with none of these three components passes once the index checks out.
    /// </summary>
    internal static bool IsGoodValid(Good good)
    {
        if (good == null) return false;
        SaveablePrefab sp = good.GetComponent<SaveablePrefab>();
        GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
        if (sp == null || dir == null || sp.prefabIndex < 0 || sp.prefabIndex >= dir.Length || dir[sp.prefabIndex] == null) return false;
        GameObject prefab = dir[sp.prefabIndex];
        ShipItemCrate sc = good.GetComponent<ShipItemCrate>();
        ShipItemBottle sb = good.GetComponent<ShipItemBottle>();
        ShipItemSalt ss = good.GetComponent<ShipItemSalt>();
        if (sc != null)
        {
            ShipItemCrate osc = prefab.GetComponent<ShipItemCrate>();
            if (osc != null && sc.amount < osc.amount) return false;
        }
        if (sb != null)
        {
            ShipItemBottle osb = prefab.GetComponent<ShipItemBottle>();
            if (osb != null && sb.health < osb.health) return false;
        }
        if (ss != null)
        {
            ShipItemSalt oss = prefab.GetComponent<ShipItemSalt>();
            if (oss != null && ss.amount < oss.amount) return false;
        }
        return true;
    }

    internal readonly List<Good> goods = new List<Good>();
    /// <summary>
    /// Half-extents of the yard box in this object's local units, read by ValidateList.
    /// </summary>
    internal Vector3 half = new Vector3(2f, 1.3f, 3f);
}

internal sealed class TamarackPortMark : MonoBehaviour
{
    private void OnDestroy()
    {
        // Tells the plugin this mark is gone; any error is swallowed so destruction carries on.
        try { MartelloTowerPlugin.PortGone(this); } catch (Exception) { }
    }

    internal Port port;
    internal int index = -1;
}

internal sealed class TamarackPortKeeper : MonoBehaviour
{
    private void Update()
    {
        MartelloTowerPlugin p = MartelloTowerPlugin.Instance;
        if (p == null) return;
        // The port tick runs every frame. Only the first three failures are logged (_notes 0, 1
        // and 2), and later ones are silent.
        try { p.PortTick(); }
        catch (Exception e) { if (_notes++ < 3 && MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogWarning("Tamarack: the Tamarack port - " + e.Message + "\n" + e.StackTrace); }
    }

    private int _notes;
}

internal sealed class StewButton : GoPointerButton
{
    public override void Start() { base.Start(); }

    public override void OnActivate()
    {
        try
        {
            // Unscaled time keeps the 0.35 s debounce working whatever the game's time scale is.
            if (Time.unscaledTime - _last < 0.35f) return;
            _last = Time.unscaledTime;
            if (GameState.currentlyLoading || GameState.justStarted || GameState.sleeping || GameState.inBed || GameState.recovering || GameState.inCursorMenu) return;
            PlayerNeeds.food = 100f;
            PlayerNeeds.foodDebt = 100f;
            try { if (PlayerNeedsUI.instance != null) PlayerNeedsUI.instance.ShowFeedback(); } catch (Exception) { }
            if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification("You eat your fill of the cook's stew.");
        }
        catch (Exception e)
        {
            if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogWarning("Tamarack: the cook's stew - " + e.Message);
        }
    }

    private float _last = -10f;
}

internal sealed class StewSteam : MonoBehaviour
{
    internal ParticleSystem steam;
    internal CampStoveBurn burn;
    internal float rate = 5f;
    private float _next;

    private void Update()
    {
        // The state is re-evaluated at most once a second.
        if (steam == null || Time.time < _next) return;
        _next = Time.time + 1f;
        bool on;
        if (burn != null)
        {
            // With a stove, always-on stoves follow the shared keeper rule, and others need a
            // level above 0.001.
            on = burn.always ? CampStoveBurn.KeeperOn() : burn.level > 0.001f;
        }
        else
        {
            // Without a stove, the local clock decides. If the sun can't be read it defaults to
            // 12, which falls inside the 11.5 to 13.5 window.
            float ct = 12f;
            try { if (Sun.sun != null) ct = Sun.sun.localTime; } catch (Exception) { }
            on = (ct >= 6f && ct < 9f) || (ct >= 11.5f && ct < 13.5f) || (ct >= 17f && ct < 20.5f);
        }
        // _on is tri-state: -1 unknown, 0 off, 1 on. Emission is written only on a change, and the
        // -1 set by OnEnable forces the first write.
        if (_on == (on ? 1 : 0)) return;
        _on = on ? 1 : 0;
        ParticleSystem.EmissionModule em = steam.emission;
        em.rateOverTime = on ? rate : 0f;
        // Off only zeroes the rate; the system is never stopped here.
        if (on && !steam.isPlaying && steam.gameObject.activeInHierarchy) steam.Play(true);
    }

    private int _on = -1;

    private void OnEnable()
    {
        _on = -1;
        _next = 0f;
    }
}

/// <summary>
/// Calls tryOnce every 3 seconds and removes itself once it returns true or is null. A thrown
/// exception counts as not done, and it gives up 1200 seconds after its first Update.
/// </summary>
internal sealed class CampCaptainRetry : MonoBehaviour
{
    internal Func<bool> tryOnce;
    private float _next;

    private void Update()
    {
        if (_until < 0f) _until = Time.time + 1200f;
        if (Time.time < _next) return;
        _next = Time.time + 3f;
        bool done;
        try { done = tryOnce == null || tryOnce(); }
        catch (Exception) { done = false; }
        if (done || Time.time > _until) Destroy(this);
    }

    private float _until = -1f;
}

/// <summary>
/// One target drives every part. With always set, the target is 1 or 0 from the shared keeper rule;
/// otherwise it is level clamped to 0..1. Parts that are only on or off are rewritten just when
/// their state changes.
/// </summary>
internal sealed class CampStoveBurn : MonoBehaviour
{
    private void Awake()
    {
        // The per-instance seed keeps stoves from flickering in step.
        _seed = UnityEngine.Random.Range(0f, 100f);
    }

    private void OnEnable()
    {
        // Resetting the caches to values they can't otherwise hold forces the next Update to
        // rewrite kids, coals and logs.
        _kidsLit = -1;
        _coalsLit = -1;
        _shown = -2;
    }

    private void Update()
    {
        float target = always ? (KeeperOn() ? 1f : 0f) : Mathf.Clamp01(level);
        bool on = target > 0.001f;
        // The flicker factor runs about 0.86 to 1.02 and scales both light intensities.
        float flick = 0.86f + 0.1f * Mathf.PerlinNoise(Time.time * 1.7f, _seed) + 0.06f * Mathf.PerlinNoise(Time.time * 9f, _seed + 7f);
        try
        {
            if (fire != null)
            {
                ParticleSystem.EmissionModule fem = fire.emission;
                if (!fem.enabled) fem.enabled = true;
                // At target 0.5 with the default fireMaxEm 15, the rate is lerp(7.5, 15, 0.5) =
                // 11.25. Any positive target gives at least half the maximum.
                fem.rateOverTime = on ? Mathf.Lerp(fireMaxEm * 0.5f, fireMaxEm, target) : 0f;
                ParticleSystem.ShapeModule fsh = fire.shape;
                fsh.radius = Mathf.Lerp(fireMaxRad * 0.5f, fireMaxRad, target);
                if (on && !fire.isPlaying && fire.gameObject.activeInHierarchy) fire.Play(true);
            }
            if (_kidsLit != (on ? 1 : 0))
            {
                _kidsLit = on ? 1 : 0;
                foreach (ParticleSystem k in kids)
                {
                    if (k != null)
                    {
                        ParticleSystem.EmissionModule kem = k.emission;
                        kem.enabled = on;
                    }
                }
            }
            if (inside != null)
            {
                if (inside.enabled != on) inside.enabled = on;
                if (on) inside.intensity = insideFull * flick;
            }
            if (glow != null)
            {
                if (glow.enabled != on) glow.enabled = on;
                if (on) glow.intensity = glowFull * flick;
            }
            if (coals != null && _coalsLit != (on ? 1 : 0))
            {
                _coalsLit = on ? 1 : 0;
                foreach (Renderer r in coals)
                {
                    if (r != null) r.enabled = on;
                }
            }
            if (logs != null)
            {
                // Logs shown: all of them when always is set; otherwise logsIn capped at the array
                // length when logsIn is set; otherwise all or none by on. For example, logsIn 2
                // with four logs shows the first two.
                int shown = always ? logs.Length : (logsIn >= 0 ? Mathf.Min(logsIn, logs.Length) : (on ? logs.Length : 0));
                if (shown != _shown)
                {
                    _shown = shown;
                    for (int li = 0; li < logs.Length; li++)
                    {
                        if (logs[li] != null && logs[li].activeSelf != (li < shown)) logs[li].SetActive(li < shown);
                    }
                }
            }
            if (crackle != null)
            {
                crackle.volume = on ? crackleFull * target : 0f;
                // Crackle is stopped and disabled at volume 0.01 or below, and re-enabled and
                // played above that if its object is active.
                if (crackle.isPlaying && crackle.volume <= 0.01f) { crackle.Stop(); crackle.enabled = false; }
                if (!crackle.isPlaying && crackle.volume > 0.01f && crackle.gameObject.activeInHierarchy) { crackle.enabled = true; crackle.Play(); }
            }
            if (smoke != null)
            {
                ParticleSystem.EmissionModule sem = smoke.emission;
                sem.rateOverTime = on ? Mathf.Lerp(smokeMaxEm * 0.6f, smokeMaxEm, target) : 0f;
                if (on && !smoke.isPlaying && smoke.gameObject.activeInHierarchy) smoke.Play(true);
            }
        }
        catch (Exception) { }
    }

    internal bool always;
    internal float level;
    internal int logsIn = -1;
    internal float fireMaxEm = 15f;
    internal float fireMaxRad = 0.1f;
    internal float smokeMaxEm = 3.5f;
    internal float crackleFull = 0.8f;
    internal ParticleSystem fire;
    internal ParticleSystem smoke;
    internal readonly List<ParticleSystem> kids = new List<ParticleSystem>();
    internal Light inside;
    internal Light glow;
    internal float insideFull = 1.5f;
    internal float glowFull = 0.9f;
    internal Renderer[] coals;
    internal GameObject[] logs;
    internal AudioSource crackle;
    private float _seed;
    private int _kidsLit = -1;
    private int _coalsLit = -1;
    private int _shown = -2;
    /// <summary>
    /// Static, so one rule and one cached answer serve every stove.
    /// </summary>
    internal static Func<bool> keeperRule;
    private static float _ruleAt = -1f;
    private static bool _ruleOn = true;

    /// <summary>
    /// The rule's answer is cached for 2 seconds across all instances; a null rule or a thrown
    /// exception counts as on.
    /// </summary>
    internal static bool KeeperOn()
    {
        if (Time.time >= _ruleAt || _ruleAt < 0f)
        {
            _ruleAt = Time.time + 2f;
            try { _ruleOn = keeperRule == null || keeperRule(); } catch (Exception) { _ruleOn = true; }
        }
        return _ruleOn;
    }
}
}
