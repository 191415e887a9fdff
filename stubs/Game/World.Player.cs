// Stand-in for the host game: the player, the UI, boats at their moorings and the townsfolk (global namespace).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

// ---------- the UI ----------

// On-screen notes: the text shown and until when.
public class NotificationUi : MonoBehaviour
{
    public static NotificationUi instance;
    private string notification;
    private float hideAt;

    private void Awake() { instance = this; }

    public void ShowNotification(string text, float duration = 3f)
    {
        notification = text;
        hideAt = Time.time + duration;
        Console.WriteLine("[Notification] " + text);
    }

    private void Update() { if (notification != null && Time.time >= hideAt) notification = null; }
}

public enum UISounds { Click }

// The UI's sounds (nothing is played; the last one asked for is kept).
public class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;
    private string lastSound;

    private void Awake() { instance = this; }

    public void PlayUIClickSound() { lastSound = "click"; }
    public void PlayOpenSound() { lastSound = "open"; }
    public void PlayCloseSound() { lastSound = "close"; }
    public void PlayGoldSound() { lastSound = "gold"; }
    public void PlayParchmentSound() { lastSound = "parchment"; }
    public void PlayLiquidPourSound() { lastSound = "liquid pour"; }
    public void PlayUISound(UISounds sound, float volume, float pitch) { lastSound = sound.ToString(); }
}

// The game's audio mixer snapshots.
public class AudioMixers : MonoBehaviour
{
    public static AudioMixers instance;
    public AudioMixerSnapshot indoorSnapshot = new AudioMixerSnapshot(), outdoorSnapshot = new AudioMixerSnapshot();

    private void Awake() { instance = this; }
}

public class Settings
{
    public static bool controlsTextEnabled = true;
}

// The start (pause) menu; Esc opens and closes it.
public class StartMenu : MonoBehaviour
{
    private bool menuOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (Input.GetKeyDown("escape")) menuOpen = !menuOpen;
    }
}

public class MouseLook
{
    private static bool lookAndLockedCursor = true;

    public static void ToggleMouseLookAndCursor(bool on) { lookAndLockedCursor = on; }
}

// The look text under the crosshair and its control hints (left/right icons).
public class LookUI : MonoBehaviour
{
    private TextMesh lookText, controlsText, textLIcon, textRIcon;
    private bool showingIcon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowLookText(GoPointerButton button)
    {
        ClearControls();
        if (lookText != null) lookText.text = button != null ? button.description : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHoldText(PickupableItem item)
    {
        ClearControls();
        if (lookText != null) lookText.text = item != null ? item.name : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowLicon() { Icon(textLIcon); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowRicon() { Icon(textRIcon); }

    private void Icon(TextMesh icon)
    {
        if (icon != null) icon.gameObject.SetActive(true);
        showingIcon = true;
    }

    private void ClearControls()
    {
        if (controlsText != null) controlsText.text = "";
        if (textLIcon != null) textLIcon.gameObject.SetActive(false);
        if (textRIcon != null) textRIcon.gameObject.SetActive(false);
        showingIcon = false;
    }
}

public class LocalMap : MonoBehaviour { }

// ---------- the player ----------

public class PlayerSwimming
{
    public static bool swimming, inShallowWater;
}

public class SwimEffects
{
    public static bool isUnderwater;
}

// The player's needs (100 is full).
public class PlayerNeeds
{
    public static float food = 100f, foodDebt = 100f;
}

public class PlayerNeedsUI : MonoBehaviour
{
    public static PlayerNeedsUI instance;
    private float feedbackUntil;

    private void Awake() { instance = this; }

    public void ShowFeedback() { feedbackUntil = Time.time + 2f; }
}

// A delivery mission between two ports.
public class Mission
{
    public Port originPort, destinationPort;
}

// The player's mission slots.
public class PlayerMissions
{
    public static Mission[] missions = new Mission[0];
}

// The player's reputation level in each region (0 unknown).
public class PlayerReputation
{
    private static readonly int[] levels = new int[Enum.GetValues(typeof(PortRegion)).Length];

    public static int GetRepLevel(PortRegion region) => levels[(int)region];
}

// The player's purse: one count per currency (3 is gold); it starts empty.
public class PlayerGold
{
    public static int[] currency = new int[4];
    private static readonly string[] names = { "Al'Ankh currency", "Emerald currency", "Aestrin Crowns", "gold" };

    public static string GetCurrencyName(int index) => index >= 0 && index < names.Length ? names[index] : "";
}

// Beds and sleeping: asleep, the night passes and the player wakes at 6 in the morning
// (a tavern's sleep comes with a meal).
public class Sleep : MonoBehaviour
{
    public static Sleep instance;
    private Transform bed;

    private void Awake() { instance = this; }

    public void EnterBed(Transform bed)
    {
        this.bed = bed;
        GameState.inBed = true;
    }

    public void FallAsleep() { GameState.sleeping = true; }

    private void Update()
    {
        if (!GameState.sleeping) return;
        Sun s = Sun.sun;
        if (s != null)
        {
            float hours = Mathf.Repeat(6f - s.localTime, 24f);
            s.globalTime += hours;
            while (s.globalTime >= 24f) { s.globalTime -= 24f; GameState.day++; }
            s.UpdateLocalTime();
        }
        if (GameState.sleepingInTavern) { PlayerNeeds.food = 100f; PlayerNeeds.foodDebt = 100f; }
        GameState.sleeping = false;
        GameState.sleepingInTavern = false;
        GameState.inBed = false;
        bed = null;
    }
}

// The player's footsteps: the ground underfoot picks the clips (terrain: sand, else stone).
public class FootstepsAudio : MonoBehaviour
{
    public static Collider currentGroundCol;
    private AudioClip[] currentClips, stoneSteps, sandSteps;
    private AudioSource audio;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Collider ground = null;
        float best = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.5f, Vector3.down, 2f, -1, QueryTriggerInteraction.Ignore))
            if (hit.collider != null && !hit.collider.transform.IsChildOf(transform.root) && hit.distance < best) { best = hit.distance; ground = hit.collider; }
        currentGroundCol = ground;
        currentClips = ground is TerrainCollider ? sandSteps : stoneSteps;
    }
}

// ---------- boats at their moorings ----------

// A boat's horizon: close to the player the boat is simulated, far away it is held kinematic.
public class BoatHorizon : MonoBehaviour
{
    private const float CloseDistance = 1000f;
    public bool closeToPlayer;
    private Rigidbody rigidbody;

    private void Awake() { if (rigidbody == null) rigidbody = GetComponentInParent<Rigidbody>(); }

    private void Update()
    {
        Camera cam = Camera.main;
        closeToPlayer = cam != null && Vector3.Distance(cam.transform.position, transform.position) < CloseDistance;
        UpdateKinematic();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateKinematic()
    {
        if (rigidbody != null) rigidbody.isKinematic = !closeToPlayer;
    }
}

public class BoatMooringRopes : MonoBehaviour
{
    public PickupableBoatMooringRope[] ropes;
}

// A mooring rope: held by a pointer, or tied to a mooring.
public class PickupableBoatMooringRope : PickupableItem
{
    private Transform mooredTo;

    public bool IsMoored() => mooredTo != null;
}

// ---------- the townsfolk ----------

// A figure's idle animation; it keeps the rest rotations of its breathing parts and head.
public class NPCAnimations : MonoBehaviour
{
    public Transform[] breatheParts;
    public Transform head;
    private Quaternion[] baseRots;
    private Quaternion headInitialRot;

    private void Awake()
    {
        if (breatheParts != null)
        {
            baseRots = new Quaternion[breatheParts.Length];
            for (int i = 0; i < breatheParts.Length; i++) baseRots[i] = breatheParts[i] != null ? breatheParts[i].localRotation : Quaternion.identity;
        }
        if (head != null) headInitialRot = head.localRotation;
    }
}

// Keeps the player from walking through a figure.
public class NPCPlayerCol : MonoBehaviour { }

// A port's officer: the port it serves and its mission table.
public class PortDude : MonoBehaviour
{
    private Port port;
    private Transform missionTable;
    private bool missionListOpen;

    public Port GetPort() => port;

    public void ActivateMissionListUI(bool on) { missionListOpen = on; }
}
