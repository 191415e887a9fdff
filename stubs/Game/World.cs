// Stand-in for the host game: the world, the player, saving and the UI (global namespace).
// This file: the game state, the world's references, the floating origin, islands, sun, weather and regions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The game's global state flags, as the plug-in reads and sets them.
public class GameState
{
    public static bool playing, currentlyLoading, justStarted, recovering, waitingForShift;
    public static bool sleeping, sleepingInTavern, inBed, inCursorMenu, indoors;
    public static int day;
    public static float rainIntensity;
    public static Transform currentBoat;
    public static Collider currentHouse;
    // The mods' own saved data (key -> text), written into the save by SaveLoadManager.SaveModData.
    public static Dictionary<string, string> modData = new Dictionary<string, string>();
    public static PriceReport[] playerKnownPrices;
}

// The scene references the game keeps in one place.
public class Refs
{
    public static Transform shiftingWorld;
    public static Transform[] islands;
    public static CharacterController charController;
    private static bool playerControl = true;

    public static void SetPlayerControl(bool on) { playerControl = on; }
}

// The debug switches; kinematicItemsTimer > 0 holds loose items still.
public class Debugger
{
    public static float kinematicItemsTimer;
}

// Keeps the world near the origin: the shifting world's position is the offset of the real world.
public class FloatingOriginManager : MonoBehaviour
{
    public static FloatingOriginManager instance;

    private void Awake() { instance = this; }

    private static Vector3 Offset => Refs.shiftingWorld != null ? Refs.shiftingWorld.position : Vector3.zero;

    // Real (globe) position -> position in the shifted scene.
    public Vector3 RealPosToShiftingPos(Vector3 real) => real + Offset;

    // Longitude (x) and latitude (z) of a transform: real x = longitude * 9000, real z = (latitude - 36) * 9000.
    public Vector3 GetGlobeCoords(Transform t)
    {
        Vector3 real = t.position - Offset;
        return new Vector3(real.x / 9000f, 0f, real.z / 9000f + 36f);
    }
}

// The islands the game tracks by distance.
public class IslandDistanceTracker : MonoBehaviour
{
    public static IslandDistanceTracker instance;
    public List<IslandHorizon> islands = new List<IslandHorizon>();

    private void Awake()
    {
        instance = this;
        if (islands.Count == 0 && Refs.islands != null)
            foreach (Transform t in Refs.islands)
            {
                IslandHorizon h = t != null ? t.GetComponent<IslandHorizon>() : null;
                if (h != null) islands.Add(h);
            }
    }
}

// An island's distance to the player; the island sinks below the horizon between the fully
// emerged and the fully sunk distance.
public class IslandHorizon : MonoBehaviour
{
    private const float SinkDepth = 200f;
    public int islandIndex;
    public IslandEconomy economy;
    public float currentDistance;
    public float islandLoadDistance = 1800f;
    public float fullyEmergedDistance = 2500f;
    public float fullySunkDistance = 8000f;
    private float initialHeight;

    // The resting height is read once the island is placed (after the frame that made it).
    private void Start() { initialHeight = transform.localPosition.y; }

    public Vector3 GetPosition() => transform.position;

    private void Update()
    {
        Camera cam = Camera.main;
        if (cam == null) return;
        Vector3 d = cam.transform.position - GetPosition();
        d.y = 0f;
        currentDistance = d.magnitude;
        float sunk = Mathf.InverseLerp(fullyEmergedDistance, fullySunkDistance, currentDistance);
        Vector3 p = transform.localPosition;
        p.y = initialHeight - sunk * SinkDepth;
        transform.localPosition = p;
    }
}

// Hides an island's parts when it is beyond its load distance, and its landmarks when fully sunk.
public class IslandPerformanceSwitcher : MonoBehaviour
{
    private bool partiallyHidden, fullyHidden;
    private List<GameObject> partialHideObjects = new List<GameObject>();
    private List<GameObject> fullHideObjects = new List<GameObject>();

    private void Update()
    {
        IslandHorizon h = GetComponent<IslandHorizon>();
        if (h == null) return;
        bool part = h.currentDistance >= h.islandLoadDistance, full = h.currentDistance >= h.fullySunkDistance;
        if (part != partiallyHidden) { partiallyHidden = part; Show(partialHideObjects, !part); }
        if (full != fullyHidden) { fullyHidden = full; Show(fullHideObjects, !full); }
    }

    private static void Show(List<GameObject> list, bool on)
    {
        foreach (GameObject o in list) if (o != null) o.SetActive(on);
    }
}

// Marks scenery that belongs to an island.
public class IslandSceneryScene : MonoBehaviour
{
    public int parentIslandIndex;
}

// The sun and the clock: globalTime is the hour of the day (0-24), localTime the hour at the
// player's longitude; timescale is game hours per real second.
public class Sun : MonoBehaviour
{
    public static Sun sun;
    public float globalTime = 12f;
    public float localTime = 12f;
    public float timescale = 1f / 120f;

    private void Awake() { sun = this; UpdateLocalTime(); }

    private void Update()
    {
        globalTime += Time.deltaTime * timescale;
        while (globalTime >= 24f) { globalTime -= 24f; GameState.day++; }
        UpdateLocalTime();
    }

    internal void UpdateLocalTime()
    {
        float lon = 0f;
        Camera cam = Camera.main;
        if (cam != null && FloatingOriginManager.instance != null)
            lon = FloatingOriginManager.instance.GetGlobeCoords(cam.transform).x;
        localTime = Mathf.Repeat(globalTime + lon / 15f, 24f);
    }

    // 0 by day (6-18), 1 at night (20-4), ramping over dusk and dawn.
    public float GetNightLerp()
    {
        float h = localTime;
        if (h >= 6f && h <= 18f) return 0f;
        if (h > 18f && h < 20f) return (h - 18f) / 2f;
        if (h > 4f && h < 6f) return (6f - h) / 2f;
        return 1f;
    }
}

// The wind now (world space, m/s).
public class Wind
{
    public static Vector3 currentWind;
}

// Applies the weather each frame: the rain's particle rate follows the rain intensity.
public class Weather : MonoBehaviour
{
    private ParticleSystem rain, outerRain, rainSplash;
    private float rainAmount;

    private void Update() { ApplyWeather(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyWeather()
    {
        GameState.rainIntensity = rainAmount;
        float rate = Mathf.Min(666.6667f, 100f * rainAmount);
        foreach (ParticleSystem ps in new[] { rain, outerRain, rainSplash })
        {
            if (ps == null) continue;
            var em = ps.emission;
            em.rateOverTime = rate;
        }
    }
}

// The rain object: its falling particle systems.
public class Rain : MonoBehaviour
{
    private ParticleSystem[] rains;

    private void Awake() { if (rains == null) rains = GetComponentsInChildren<ParticleSystem>(true); }
}

public enum PortRegion { alankh, emerald, medi }

// A weather region; entering its trigger makes it the blender's target.
public class Region : MonoBehaviour
{
    public PortRegion portRegion;

    private void OnTriggerEnter(Collider other)
    {
        if (other != null && other.CompareTag("Player") && RegionBlender.instance != null) RegionBlender.instance.SwitchRegion(this);
    }
}

// Blends the weather towards the region the player is in.
public class RegionBlender : MonoBehaviour
{
    public static RegionBlender instance;
    private Region currentTargetRegion;

    private void Awake() { instance = this; }

    public void SwitchRegion(Region region) { currentTargetRegion = region; }
}

// A light's halo, optionally taking its colour from another light.
public class LightHalo : MonoBehaviour
{
    public Light copyColorLight;
    private bool haloActive = true;

    public bool HaloActive() => haloActive;

    public void ToggleHalo(bool on)
    {
        haloActive = on;
        Light l = GetComponent<Light>();
        if (l != null) l.enabled = on;
    }

    private void Update()
    {
        Light l = GetComponent<Light>();
        if (l != null && copyColorLight != null) l.color = copyColorLight.color;
    }
}

public class LightHaloManager : MonoBehaviour
{
    public static LightHaloManager instance;

    private void Awake() { instance = this; }
}

// A lighthouse's far glow (its renderer is the glow).
public class LighthouseHalo : MonoBehaviour { }
