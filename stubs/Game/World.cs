// Stand-in for the host game: the world, the player, saving and the UI (global namespace).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GameState : MonoBehaviour { }
public class Refs : MonoBehaviour { }
public class SaveLoadManager : MonoBehaviour { }
public class FloatingOriginManager : MonoBehaviour { }
public class IslandDistanceTracker : MonoBehaviour { }
public class IslandHorizon : MonoBehaviour { }
public class IslandPerformanceSwitcher : MonoBehaviour { }
public class IslandSceneryScene : MonoBehaviour { }
public class Sun : MonoBehaviour { }
public class Wind : MonoBehaviour { }
public class Weather : MonoBehaviour { }
public class Rain : MonoBehaviour { }
public class Region : MonoBehaviour { }
public class RegionBlender : MonoBehaviour { }
public class PortRegion : MonoBehaviour { }
public class NotificationUi : MonoBehaviour { }
public class UISoundPlayer : MonoBehaviour { }
public class UISounds : MonoBehaviour { }
public class AudioMixers : MonoBehaviour { }
public class Settings : MonoBehaviour { }
public class Debugger : MonoBehaviour { }
public class StartMenu : MonoBehaviour { }
public class MouseLook : MonoBehaviour { }
public class LookUI : MonoBehaviour { }
public class LocalMap : MonoBehaviour { }
public class PlayerSwimming : MonoBehaviour { }
public class SwimEffects : MonoBehaviour { }
public class PlayerNeeds : MonoBehaviour { }
public class PlayerNeedsUI : MonoBehaviour { }
public class PlayerMissions : MonoBehaviour { }
public class PlayerReputation : MonoBehaviour { }
public class PlayerGold : MonoBehaviour { }
public class Sleep : MonoBehaviour { }
public class FootstepsAudio : MonoBehaviour { }
public class SaveContainer : MonoBehaviour { }
public class SaveObjectData : MonoBehaviour { }
public class SavePrefabData : MonoBehaviour { }
public class SaveSlots : MonoBehaviour { }
public class SaveableObject : MonoBehaviour { }
public class SaveablePrefab : MonoBehaviour { }
public class BoatLocalItems : MonoBehaviour { }
public class BoatHorizon : MonoBehaviour { }
public class BoatMooringRopes : MonoBehaviour { }
public class PickupableBoatMooringRope : MonoBehaviour { }
public class LightHalo : MonoBehaviour { }
public class LightHaloManager : MonoBehaviour { }
public class LighthouseHalo : MonoBehaviour { }
public class NPCAnimations : MonoBehaviour { }
public class NPCPlayerCol : MonoBehaviour { }
public class PortDude : MonoBehaviour { }
