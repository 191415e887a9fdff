/*
 * Declares the plug-in's shared fields and constants, and the helpers that build the islands'
 * grass tints and stones and read their layout from text files. DkReadStones turns the lines of
 * dalkey_rocks.txt into DkStone records. DkReadSouthStones reads the same format from a "south"
 * subfolder. DkRocks groups those records into 64 m cells, shapes each stone with StoneMesh from
 * its own seed and sinks it into the terrain, then bakes all stones of a cell into shared
 * two-material meshes, with a separate convex collider per stone. DkReadPlaces clears the static
 * place fields and refills them from dalkey_info.txt. Flt parses every number the same way
 * regardless of the machine's culture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// NaN until DkReadPlaces reads a "dinghy" line with two numbers. DkReadPlaces never resets
        /// it, so a value from an earlier read survives a later file that lacks the line.
        /// </summary>
        static Vector2 DinghyShore = new Vector2(float.NaN, float.NaN);
        /// <summary>
        /// DkReadPlaces resets x to NaN on every read, so a NaN x means no Tower 3. A "tower3" line
        /// fills it as (x, height, z).
        /// </summary>
        static Vector3 _t3At = new Vector3(float.NaN, 0f, 0f);  // its island's at spot, and its floor's height there
        /// <summary>
        /// Filled from a "t3dock" line as (x, z, third number, fourth number), and only when both
        /// extra numbers parse. A NaN x means no dock, and the summary then leaves the dock out.
        /// </summary>
        static Vector4 _t3Dock = new Vector4(float.NaN, 0f, 0f, 0f);
        /// <summary>
        /// Set only by a "light1" line and never reset. The places summary prints it even when
        /// unset, so an unset spot shows as NaN.
        /// </summary>
        static Vector2 Lh1At = new Vector2(float.NaN, float.NaN);
        /// <summary>
        /// In this file these three act as mixing weights. LhStrength (0.45) sets the radius of the
        /// ring DkRocks samples around a stone. LhGlowDeg (0.6) and LhBeamClear (0.3) shape how
        /// deep stones sit and how strong the dry grass tint is.
        /// </summary>
        const float LhStrength = 0.45f;
        const float LhBeamClear = 0.3f;
        const float LhGlowDeg = 0.6f;
        /// <summary>
        /// These lists are cleared at the start of each DkReadPlaces and appended in file order,
        /// one entry per valid line.
        /// </summary>
        static readonly List<Vector2> _dkMarkAt = new List<Vector2>();
        static readonly List<Vector2> _dkPoleAt = new List<Vector2>();
        static readonly List<Vector2> _dkMooringAt = new List<Vector2>();   // the island's mooring dolphins' spots (the log)
        static readonly List<DkPiece> _dkPieces = new List<DkPiece>();   // land drawn beyond the island's plain (its topography piece plots, the log)
        static Vector2 _dkCairnAt = new Vector2(float.NaN, float.NaN);   // the island's cairn's spot (the log; NaN when unset)
        static string _dkPlacesSaid;   // what the log said the island's places are
        /// <summary>
        /// Each entry is (x, z, size capped at 8, fourth number or 1). Only lines whose third
        /// number exceeds 0.5 are kept.
        /// </summary>
        static readonly List<Vector4> _dkSnowPatchAt = new List<Vector4>();
        internal const int PlayerOnlyLayer = 12;
        // F1 settings (bound in BindDalkey, BindDkWood, BindDkReefTide, BindDkLights, BindLhSale, BindCamp, BindCampTent, BindCampFit, PortConfig)
        BepInEx.Configuration.ConfigEntry<bool> _dkOn;
        BepInEx.Configuration.ConfigEntry<float> _dkLat;
        BepInEx.Configuration.ConfigEntry<float> _dkLong;
        BepInEx.Configuration.ConfigEntry<float> _dkBearing;
        BepInEx.Configuration.ConfigEntry<float> _dkPierLen;
        BepInEx.Configuration.ConfigEntry<bool> _dkReefTide;
        BepInEx.Configuration.ConfigEntry<float> _dkReefDeeper;
        BepInEx.Configuration.ConfigEntry<bool> _dkWoodOn;
        BepInEx.Configuration.ConfigEntry<float> _dkWoodThick;
        BepInEx.Configuration.ConfigEntry<bool> _dkWoodShadows;
        BepInEx.Configuration.ConfigEntry<float> _dkWoodNearM;
        BepInEx.Configuration.ConfigEntry<float> _dkWoodFarM;
        BepInEx.Configuration.ConfigEntry<LhKind> _lhKind;
        BepInEx.Configuration.ConfigEntry<float> _lh1Door;
        BepInEx.Configuration.ConfigEntry<bool> _lh2On;
        BepInEx.Configuration.ConfigEntry<float> _lh2E;
        BepInEx.Configuration.ConfigEntry<float> _lh2N;
        BepInEx.Configuration.ConfigEntry<float> _lh2Door;
        BepInEx.Configuration.ConfigEntry<int> _lhPrice;
        BepInEx.Configuration.ConfigEntry<int> _lhNumberCfg;
        BepInEx.Configuration.ConfigEntry<bool> _campOn;
        BepInEx.Configuration.ConfigEntry<float> _campStoreMult;
        BepInEx.Configuration.ConfigEntry<bool> _ctSale;
        BepInEx.Configuration.ConfigEntry<int> _ctPrice;
        BepInEx.Configuration.ConfigEntry<int> _ctNumberCfg;
        BepInEx.Configuration.ConfigEntry<int> _portCatch;
        // the island and its build
        GameObject _dk;
        IslandHorizon _dkHorizon;
        IslandHorizon _dkPlaceT3;
        IslandHorizon _dkPlaceLh;
        Action _dkRest;
        Terrain _dkGroundTerrain;
        float _dkTry;
        int _dkGroundFrame;
        int _notes;
        bool _dkDirty;
        bool _dkFailed;
        bool _dkLoadHold;
        bool _dkLandJoined;
        bool _dkSnowShown;
        bool _dkPierWant;
        bool _campWant;
        bool _lhDockWant;
        readonly List<GameObject> _apiLandmarks = new List<GameObject>();
        static readonly List<Vector2> _dkCutCairnAt;   // made in the static constructor
        // the pier's lantern (emptied, not nulled, on take-down)
        Light[] _dkLampLights = new Light[0];
        float[] _dkLampBase = new float[0];
        ParticleSystem[] _dkLampFlames = new ParticleSystem[0];
        GameObject _dinghyGo;
        GameObject _dkRegionGo;
        // the larch wood
        GameObject _dkWoodGo;
        readonly List<DkWoodBlock> _dkWoodBlocks = new List<DkWoodBlock>();
        Material _dkBarkMat;
        Material _dkNeedleMat;
        string _dkWoodMatSaid;
        int _dkWoodBuiltFrame;
        int _dkWoodCal = -999;   // -999: no day shown yet (DkWoodTick's first pass, and a season change)
        bool _dkWoodRebuild = true;   // the first build once the island stands; only a setting change sets it again
        // the keeper's lighthouse
        GameObject _lhGo;
        bool _lhRebuild = true;   // the first build once the island stands; only a setting change sets it again
        float _lhBuiltAt;
        AssetBundle _bundle;
        readonly List<LhLit> _lhLit = new List<LhLit>();
        readonly List<Mesh> _lhOwnMeshes = new List<Mesh>();
        readonly List<Material> _lhOwnMats = new List<Material>();
        Material _lhCliff;
        Material _lhBoards;
        Material _lhFloorB;
        Material _lhWood;
        Material _lhDark;
        Material _lhIron;
        Material _lhCopper;
        Material _lhSoot;
        Material _lhTiles;
        Material _lhGlass;
        Material _ladderMat;
        // the lighthouse for sale
        GameObject _lhEstGo;
        PurchasableBoat _lhPb;
        BoatLocalItems _lhLi;
        // the camp
        Transform _campRoot;
        readonly List<UnityEngine.Object> _campOwn = new List<UnityEngine.Object>();
        readonly List<DockLamp> _campLamps = new List<DockLamp>();
        Material _campLampWood;
        Material _campLampIron;
        Material _cOak;
        Material _cFir;
        Material _cWeather;
        Material _cBark;
        Material _cEnd;
        Material _cIron;
        Material _cCanvas;
        Material _cStone;
        Material _cEarth;
        Material _cWater;
        Material _cRope;
        Material _cTick;
        Material _cDark;
        Material _cGreenShut;
        float _cBarkU;
        float _cBarkV;
        // the camp's road and stream (static: CampLines and CampRoadDist read them)
        static Vector2[] _campRoad;
        static float[] _campRoadS;
        static int _campRoadEnd;
        static Vector2[] _campStream;
        static float[] _campStreamS;
        float[] _campWater;
        float[] _campGroundAt;
        Vector3 _campPit;
        bool _campPitOk;
        float _campPitS;
        // the camp store
        static Transform _campStoreF;
        static Vector3 _campStoreStoveAt;
        static readonly List<Bounds> _campStoreTops;   // made in the static constructor
        readonly List<ShopItemSpawner> _campSpawners = new List<ShopItemSpawner>();
        readonly List<ShopItemSpawner> _campStoreSpots = new List<ShopItemSpawner>();
        readonly List<ShopItemSpawner> _campOwnPrice = new List<ShopItemSpawner>();
        Shopkeeper _campStoreSk;
        TamarackKeeperMark _campStoreMark;
        int _campStoreAt;
        float _campStoreSpotsAt;
        bool _campStoreOpen;
        // the camp's wall tent
        GameObject _ctEstGo;
        GameObject _ctEstUi;
        PurchasableBoat _ctPb;
        BoatLocalItems _ctLi;
        BoxCollider _ctVol;
        char _ctMode = 'c';   // the camp's own place until a save says otherwise, as TentPlaceRead takes an empty place
        int _ctIsl;
        Vector3 _ctAt;
        float _ctYaw;
        float _ctBuildTry;
        // the trade office's furnishing and flag
        Transform _ofpRoot;
        Material _ofpWood;
        Material _ofpBrass;
        Transform _ofpPost;
        GameObject _ofpFlag;
        string _ofpFlagFrom;
        float _ofpFlagNext;
        bool _ofpFlagMissSaid;
        // the Tamarack port
        GameObject _portGo;
        Port _port;
        IslandEconomy _portEco;
        BoxCollider _portArea;
        PortDude _portDude;
        int _portEpoch;
        bool _portBookHere;
        /// <summary>
        /// When true, DkRocks leaves out every stone whose centre lies closer than 11 m plus its
        /// Rad to the (tX, tZ) it is given. Such a stone gets no mesh and no collider.
        /// </summary>
        bool _tg2;
        internal const float CabP = 0.25f;
        const float CreekBank = 0.8f;
        const int CampStandInIsland = 15;
        const int StoreBarrel = 10;
        const float TobDayHi = 0.4f;
        const float TobZ0 = 0.58f;
        // the plug-in itself for static code and other classes, and its log (for Awake to set)
        internal static MartelloTowerPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        Shader _sh;   // the islands' own shader, looked up once
        // the Tamarack port (bound in PortConfig)
        BepInEx.Configuration.ConfigEntry<bool> _portOn;
        BepInEx.Configuration.ConfigEntry<float> _portLumMade;
        BepInEx.Configuration.ConfigEntry<float> _portLogMade;
        BepInEx.Configuration.ConfigEntry<float> _portUse;
        GameObject _portHolder;
        IslandHorizon _portHolderHz;
        IslandMarket _portMarket;
        float[] _portSupplyRef;
        int _portIdx = -1;   // -1: no port number (PortActive and BeforeEoCap test < 0)
        int _portAddedTab = -1;   // -1: no tab of ours added to the trade book (the tab dropped sets it back)
        int _portLumberGood;
        int _portLogsGood;
        readonly List<int> _portSupplyGoods = new List<int>();
        bool _portStarted;
        bool _portRestored;
        bool _portPlaced;
        // the trade office (bound in TobConfig)
        BepInEx.Configuration.ConfigEntry<float> _tobLumMade;
        BepInEx.Configuration.ConfigEntry<float> _tobLumLow;
        BepInEx.Configuration.ConfigEntry<float> _tobLumFull;
        BepInEx.Configuration.ConfigEntry<float> _tobLogMade;
        BepInEx.Configuration.ConfigEntry<float> _tobLogLow;
        BepInEx.Configuration.ConfigEntry<float> _tobLogFull;
        BepInEx.Configuration.ConfigEntry<float> _tobUse;
        BepInEx.Configuration.ConfigEntry<float> _tobPay;
        BepInEx.Configuration.ConfigEntry<float> _tobFall;
        BepInEx.Configuration.ConfigEntry<float> _tobBack;
        BepInEx.Configuration.ConfigEntry<int> _tobCatch;
        readonly Dictionary<int, float> _tobStock = new Dictionary<int, float>();
        readonly List<TobGood> _tobGoods = new List<TobGood>();
        readonly List<TobEntry> _tobEntries = new List<TobEntry>();
        readonly List<TobBtn> _tobList = new List<TobBtn>();
        int _tobDay;
        bool _tobHave;
        GameObject _tobHolder;
        GameObject _tobOfficer;
        Transform _tobLedger;
        TradeOfficeYard _tobYard;
        Material[] _tobMats;
        TobBtn _tobBuyBtn;
        TobBtn _tobSellBtn;
        TextMesh _tobTitle;
        TextMesh _tobInfo;
        TextMesh _tobPageText;
        TextMesh _tobGold;
        bool _tobBroken;
        static bool _tobOpen;   // read by the Esc prefix
        // Tower 3's dinghy dock
        GameObject _t3DockGo;
        bool _t3DockWant;
        // snow for rain at the islands (static: the Harmony hooks drive it)
        static ParticleSystem _sfSnow;
        static bool _sfFailed;
        static float _sfTemp;
        static float _sfTempAt;
        static float _sfShade;
        static float SnowRainAt;
        static string _snowClipsSaid;
        // the tent's chest item and its placing ghost
        static GameObject _tentTpl;
        static Transform _tentHold;
        static int _tgHeldFrame;
        // the tricorns and uniforms
        static readonly Dictionary<string, SkinnedMeshRenderer> _tcParts;
        static readonly Dictionary<string, Mesh> _uMeshes;
        static CampUniform UOfficer;
        static CampUniform USoldier;
        static CampUniform USergeant;
        static CampUniform USailor;
        static CampUniform UGarrison;
        static CampUniform UCaptainNavy;
        static CampUniform UCaptainScarlet;
        static CampUniform ULieutenantScarlet;
        static CampUniform USoldierCoat;
        static CampUniform USailorJacket;
        // tables made in the static constructor (MartelloTowerPlugin.Tables.cs)
        static Vector2 PierA0;
        static Vector2 PierB0;
        static Vector2 DkRegionMid;
        static readonly Vector2[] PilotsCut;
        static readonly string[] DkSeasonNames;
        static readonly Color[,] DkSeasonCol;
        static Color DkSnowDark;
        static Color DkSnowLight;
        static Color DkFirTwigCol;
        static readonly float[] LhAshlar;
        static RectInt FortDeck;
        static RectInt FortSide;
        static readonly float[] CampRoadPts;
        static readonly float[] CampStreamPts;
        static readonly CampBox[] CampBoxes;
        static readonly Vector2[] CampLampAt;
        static Vector2 CampWellAt;
        static Rect CampClearSpot;
        static Vector2 CampRoadEndAt;
        static Vector2 CampStepsTo;
        static Color KpBlack;
        static Color KpBrass;
        static Color KpDarkLeather;
        static readonly int[] StoreWest;
        static readonly int[] StoreEast;
        static readonly int[] StoreEastTools;
        static readonly int[] StoreUnder;
        static readonly float[] StoreWallZ;
        static readonly int[] TobProvisions;
        static readonly int[] TobStores;
        static readonly string[] TobGuideTitles;
        static Color TgGreen;
        static Color TgRed;
        static readonly string[][] TowerSlotSettings;
        // measures, numbers and names shared by the builders
        const float CreekFilm = 0.05f;
        const float TcT = 0.025f;
        const float TcY1 = 0.22f;
        const float TcLidY0 = 0.19f;
        const float TcLidY1 = 0.28f;
        const float TcLip = 0.012f;
        const float TcZ = 0.38f;
        const float TcY0 = -0.29f;
        const float CabR = 0.14f;
        const float CreekLip = 0.18f;
        const float CreekFloor0 = 0.75f;
        const float CreekTile = 1.9f;
        const float CreekBeachHalf = 2.8f;
        const float CampLarchBarkV = 2.5f;
        const float CampRoadHalf = 1.75f;
        const float FlagH = 1.4f;
        const float FlagW = 1.65f;
        const float PierHalf = 1.6f;
        const float FortSideDrop = 3.2f;
        const float PierTop = 2.2f;
        const float PierFoot = -30f;
        const float PortYardHigh = 2.6f;
        const float RopeSpare = 50f;
        const float RopeReach = 30f;
        const float DkTop = 40f;              // the islands' ground: its top and floor (m)
        const float DkFloor = -80f;
        const float DkHomeLat = 42f;          // the islands' latitude by default
        const float LhNearReach = 20f;
        const float LhInFW = 0.07f;
        const float LhInDH = 2.1f;
        const float LhBeamFog = 0.006f;
        const float LhChimBreastX = 4.8f;
        const float StoreWallPegUp = 2.3f;
        const float OfpPostX = -2.2f;
        const float TobX0 = -1.6f;
        const float CairnPostD = 0.34f;
        /// <summary>
        /// The cell size DkRocks groups stones by. For example, x = 130 falls in cell 2 and z = -10
        /// falls in cell -1.
        /// </summary>
        const int DkChunk = 64;
        const int StoreTrout = 36;            // the game's item number for the store's trout
        const int SurfPool = 48;              // the surf slots
        const int PortGameCount = 34;         // the length of the game's lists
        const int ChartGameMapValue = 500;    // the value of the game's maps
        const float LhSpotAngle = 12f;        // the beams' spot lights: their angle and reach
        const float LhSpotReach = 300f;
        const float TcSkirt = 0.02f;
        const int TentPackageNumber = 32757;  // the packed tent's item number
        const int TobLumber = 19;             // the game's item numbers for lumber and logs
        const int TobLogs = 20;
        const int StoreBeef = -1;             // the game's item numbers for the store's beef, cabbage and candles (-1: none)
        const int StoreCabbage = -1;
        const int StoreCandles = -1;
        const string TobKey = "MartelloTower.TradeOffice";   // save keys
        const string PortKey = "MartelloTower.Port";
        const string TobEoGuid = "EconomyOverhaul";          // Economy Overhaul's plug-in GUID
        const string UPieceName = "Tamarack uniform ";       // the prefix of a uniform piece's object name
        const float PortDudeReach = 1.8f;
        /// <summary>
        /// Passes DkTintGrass a per-pixel channel map. It scales red, green and blue by 0.66, 0.76
        /// and 0.72 and adds 4 to blue, then pulls each channel 22% of the way toward the three
        /// channels' mean. For example, (100, 150, 80) becomes (66, 114, 61.6) with a mean of
        /// 80.53, and ends near (69.2, 106.6, 65.8).
        /// </summary>
        static TerrainLayer DkDarkGrass(TerrainLayer g, out string said)
        {
            return DkTintGrass(g, "deepened", (r, gg, b) =>
            {
                r = r * 0.66f; gg = gg * 0.76f; b = b * 0.72f + 4f;
                var m = (r + gg + b) / 3f;
                return C32(Mathf.Lerp(m, r, 0.78f), Mathf.Lerp(m, gg, 0.78f), Mathf.Lerp(m, b, 0.78f));
            }, out said);
        }
        /// <summary>
        /// Keeps 30% (LhBeamClear) of each channel's difference from the pixel's mean, then scales
        /// by 1.02, 0.86 and 0.58 (TobZ0). For example, (100, 150, 80) has a mean of 110, first
        /// becomes (107, 122, 101), and ends near (109.1, 104.9, 58.6): a faded, yellowed tone.
        /// </summary>
        static TerrainLayer DkDryGrass(TerrainLayer g, out string said)
        {
            return DkTintGrass(g, "dry", (r, gg, b) =>
            {
                var m = (r + gg + b) / 3f;
                var red = Mathf.Lerp(m, r, LhBeamClear);
                var green = Mathf.Lerp(m, gg, LhBeamClear);
                var blue = Mathf.Lerp(m, b, LhBeamClear);
                return C32(red * 1.02f, green * 0.86f, blue * TobZ0);
            }, out said);
        }
        /// <summary>
        /// Unlike the two tints above, DkTintGrassAll hands over the whole pixel array at once.
        /// That allows two passes: the first averages both tints over every pixel, and the second
        /// repaints each pixel from one shared tone.
        /// </summary>
        static TerrainLayer DkOneGreen(TerrainLayer grass, out string said)
        {
            return DkTintGrassAll(grass, "one green", px =>
            {
                // both tints' averages, mixed 84/16, then each pixel keeps its own brightness around that one tone
                var n = Mathf.Max(1, px.Length);
                double sa = 0, sb = 0, sc = 0, ha = 0, hb = 0, hc = 0, hs = 0;
                var bright = new float[px.Length];   // each pixel's brightness
                for (int i = 0; i < px.Length; i++)
                {
                    float r = px[i].r, g = px[i].g, b = px[i].b;
                    // This is the same arithmetic as DkDarkGrass's map. The lines below repeat
                    // DkDryGrass's map, so the blended tone matches what each tint alone would
                    // give.
                    var ra = r * 0.66f; var gg = g * 0.76f; var bb = b * 0.72f + 4f;     // the deepened tint
                    var m = (ra + gg + bb) / 3f;
                    sa += Mathf.Lerp(m, ra, 0.78f); sb += Mathf.Lerp(m, gg, 0.78f); sc += Mathf.Lerp(m, bb, 0.78f);
                    var mm = (r + g + b) / 3f;   // the dry tint
                    ha += Mathf.Lerp(mm, r, LhBeamClear) * 1.02f; hb += Mathf.Lerp(mm, g, LhBeamClear) * 0.86f; hc += Mathf.Lerp(mm, b, LhBeamClear) * TobZ0;
                    // Brightness uses the standard luma weights 0.299, 0.587 and 0.114, taken from
                    // the untinted pixel.
                    bright[i] = 0.299f * r + 0.587f * g + 0.114f * b;
                    hs += bright[i];
                }
                // Each output channel is 84% of the deepened tint's average plus 16% of the dry
                // tint's average.
                var ga = (float)(sa / n * 0.84f + ha / n * 0.16f); var gb = (float)(sb / n * 0.84f + hb / n * 0.16f); var gc = (float)(sc / n * 0.84f + hc / n * 0.16f);
                // The mean brightness is floored at 1, so an all-black texture cannot divide by
                // zero.
                var gs = Mathf.Max(1f, (float)(hs / n));
                for (int i = 0; i < px.Length; i++)
                {
                    // A pixel's brightness ratio to the mean is kept at 80% strength (CreekBank).
                    // A pixel 1.25 times as bright as the mean gets fac = 1 + 0.25 × 0.8 = 1.2. A
                    // pixel of brightness 0 gets 0.2.
                    var fac = 1f + (bright[i] / gs - 1f) * CreekBank;
                    px[i] = C32(ga * fac, gb * fac, gc * fac);
                }
            }, out said);
        }
        /// <summary>
        /// A missing file gives an empty list, which DkRocks reports as "no stones". Lines are
        /// split on single spaces and not trimmed, so a line with leading space matches neither
        /// form and is skipped, as is any line with too few fields. A field that is not a number
        /// takes the fallback given to Flt.
        /// </summary>
        static List<DkStone> DkReadStones(string dir)   // every turf-set stone the log says: slabs, blocks and rocks
        {
            var src = new List<DkStone>();
            var datPath = Path.Combine(dir, "dalkey_rocks.txt");
            if (!File.Exists(datPath))
                return src;
            foreach (var ln in File.ReadAllLines(datPath))
            {
                // "stone <s|b> <x> <z> <L> <W> <H> <yaw> <seed> <bury>": s marks a slab
                var fields = ln.Split(' ');
                // Sizes are clamped: L and W to 0.2–8 m, H to 0.15–4 m, bury to 0–0.9. The seed is
                // parsed as a float and then truncated to an int.
                if (fields.Length >= 10 && fields[0] == "stone")
                    src.Add(new DkStone { slab = fields[1] == "s", x = Flt(fields[2], 0f), z = Flt(fields[3], 0f),
                        L = Mathf.Clamp(Flt(fields[4], 1f), 0.2f, 8f), W = Mathf.Clamp(Flt(fields[5], 1f), 0.2f, 8f), H = Mathf.Clamp(Flt(fields[6], 0.6f), 0.15f, 4f),
                        yaw = Flt(fields[7], 0f), seed = (int)Flt(fields[8], 1f), bury = Mathf.Clamp(Flt(fields[9], 0.5f), 0f, 0.9f) });
                else if (fields.Length >= 6 && fields[0] == "rock")   // old format: a round rock of one size
                {
                    // The old form gives a radius r, clamped to 0.2–5, which becomes L = r, W =
                    // 0.9 r and H = 0.6 r, with a fixed bury of 0.45. For example, r = 2 gives 2 ×
                    // 1.8 × 1.2 m.
                    var rr = Mathf.Clamp(Flt(fields[3], 1f), 0.2f, 5f);
                    src.Add(new DkStone { slab = false, x = Flt(fields[1], 0f), z = Flt(fields[2], 0f), L = rr, W = rr * 0.9f,
                        H = rr * 0.6f, yaw = Flt(fields[4], 0f), seed = (int)Flt(fields[5], 1f), bury = 0.45f });
                }
            }
            return src;
        }
        // The last island's own stones: the same lines as dalkey_rocks.txt, in the dalkey folder's
        // "south" folder, so one reader serves both.
        static List<DkStone> DkReadSouthStones(string dir)
        {
            return DkReadStones(Path.Combine(dir, "south"));
        }
        /// <summary>
        /// Returns a one-line summary of what it laid. With an empty list it returns before
        /// creating anything. Every stone object goes under one holder parented to root. They use
        /// the terrain's layer, or 14 when there is no terrain.
        /// </summary>
        string DkRocks(Transform root, Terrain terr, TerrainLayer rockPaint, List<DkStone> stones, float tX, float tZ)   // the turf-set stones, baked into chunk meshes, each with its own convex collider
        {
            if (stones.Count == 0)
                return "no stones (dalkey_rocks.txt is empty or not there)";
            Material matSide, matFoot;
            string stoneSaid;
            DkStoneMaterials(rockPaint, out matSide, out matFoot, out stoneSaid);
            var holder = new GameObject("stones (Martello Tower)").transform;
            holder.SetParent(root, false);
            int layer = terr != null ? terr.gameObject.layer : 14;
            // the stones' surface texture, scaled like the terrain layer's own texture (its tiling size is in meters)
            float texMeters = rockPaint != null ? Mathf.Max(1f, rockPaint.tileSize.x * 0.35f) : 4f;
            var td = terr != null ? terr.terrainData : null;
            var tp = terr != null ? terr.transform.position : Vector3.zero;
            // Converts the root-local spot to world space, samples the terrain height there and
            // converts back to root-local y. Without a terrain the world height is taken as 0.
            Func<float, float, float> gY = (x, z) =>   // the turf's height under a root-local spot (in the root's y)
            {
                var w = root.TransformPoint(new Vector3(x, 0f, z));
                float h = terr != null ? terr.SampleHeight(w) + tp.y : 0f;
                return root.InverseTransformPoint(new Vector3(w.x, h, w.z)).y;
            };
            Func<float, float, Vector3> gN = (x, z) =>     // the turf's own normal there, root-local, or up where there's no terrain
            {
                if (td == null)
                    return Vector3.up;
                var w = root.TransformPoint(new Vector3(x, 0f, z));
                // GetInterpolatedNormal takes coordinates normalised 0–1 across the terrain, which
                // is why the world offsets are divided by the terrain's size.
                return root.InverseTransformDirection(
                    td.GetInterpolatedNormal((w.x - tp.x) / td.size.x, (w.z - tp.z) / td.size.z)).normalized;
            };
            // grouped into 64 m chunks (one mesh each)
            var chunks = new Dictionary<long, List<int>>();
            for (int i = 0; i < stones.Count; i++)
            {
                // The x cell goes in the high 32 bits. The z cell is cast to uint so a negative
                // value keeps to the low half instead of sign-extending into the x bits. For
                // example, cells (2, -1) give 0x2_FFFFFFFF.
                var key = ((long)Mathf.FloorToInt(stones[i].x / DkChunk) << 32) ^ (uint)Mathf.FloorToInt(stones[i].z / DkChunk);
                List<int> ids;
                if (!chunks.TryGetValue(key, out ids))
                    chunks[key] = ids = new List<int>();
                ids.Add(i);
            }
            int nStones = 0, slabs = 0, bigs = 0, parts = 0, tris = 0;
            foreach (var ch in chunks)
            {
                var verts = new List<Vector3>();
                var norms = new List<Vector3>();
                var uvs = new List<Vector2>();
                var tSide = new List<int>();
                var tFoot = new List<int>();
                // Turns what has gathered so far into one mesh object, with sides in submesh 0 and
                // foot faces in submesh 1. It switches to 32-bit indices above 65000 vertices,
                // then clears the lists for the next piece. With no triangles gathered it does
                // nothing, so an empty cell makes no object.
                Action flush = () =>
                {
                    if (tSide.Count + tFoot.Count == 0) return;
                    var m = new Mesh { name = "dalkey stones " + parts };
                    if (verts.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    m.SetVertices(verts);
                    m.SetNormals(norms);
                    m.SetUVs(0, uvs);
                    m.subMeshCount = 2;
                    m.SetTriangles(tSide, 0);
                    m.SetTriangles(tFoot, 1);
                    m.RecalculateBounds();
                    var go = new GameObject("stones " + parts);
                    go.transform.SetParent(holder, false);
                    go.layer = layer;
                    go.AddComponent<MeshFilter>().sharedMesh = m;
                    go.AddComponent<MeshRenderer>().sharedMaterials = new[] { matSide, matFoot };
                    tris += (tSide.Count + tFoot.Count) / 3;
                    verts.Clear(); norms.Clear(); uvs.Clear(); tSide.Clear(); tFoot.Clear();
                    parts++;
                };
                foreach (var i in ch.Value)
                {
                    var s = stones[i];
                    if (_tg2 && (s.x - tX) * (s.x - tX) + (s.z - tZ) * (s.z - tZ) < (11f + s.Rad) * (11f + s.Rad))
                        continue;   // under the built island
                    // Seeded from the stone's own line, so the same file gives the same shape and
                    // tilt jitter on every build.
                    var rnd = new System.Random(s.seed);
                    // a long stone gets the finer mesh
                    var mesh = StoneMesh(rnd, s.slab, s.L >= (s.slab ? 2f : PortDudeReach) ? 2 : 1);
                    float gy = gY(s.x, s.z);
                    // tip it onto the turf's slope (a slab fully, a boulder half way), a few degrees more so it doesn't look machined
                    var n2 = gN(s.x, s.z);
                    var tilt = Quaternion.FromToRotation(Vector3.up, s.slab ? n2 : Vector3.Slerp(Vector3.up, n2, 0.5f));
                    // The random x and z turns span ±5 degrees, and they are applied in the
                    // stone's own frame before the slope tilt.
                    var yaw = Quaternion.Euler((float)(rnd.NextDouble() - 0.5) * 10f, s.yaw, (float)(rnd.NextDouble() - 0.5) * 10f);
                    var rotq = tilt * yaw;
                    var sc = new Vector3(s.L, s.H, s.W);
                    var hv = mesh.vertices;
                    float lo = 0f, hi = 0f;
                    foreach (var v0 in hv) { lo = Mathf.Min(lo, v0.y); hi = Mathf.Max(hi, v0.y); }
                    // The top of the placed stone ends at gy + dip, and its bottom at gy + dip −
                    // rise. For a slab, dip falls from the full upper half to 60% of it as bury
                    // goes from 0.5 to 0.65. A boulder with hi = 0.5, lo = −0.5, H = 1 and bury
                    // 0.45 gets dip = 0.5875: its centre sits 0.0875 m above the turf.
                    var rise = (hi - lo) * s.H;
                    var dip = s.slab
                        ? hi * s.H * Mathf.Lerp(1f, LhGlowDeg, Mathf.InverseLerp(0.5f, 0.65f, s.bury))
                        : hi * s.H + (-lo) * s.H * Mathf.Lerp(0.35f, 0f, Mathf.InverseLerp(LhBeamClear, LhGlowDeg, s.bury));
                    var basePos = new Vector3(s.x, gy + dip - hi * s.H, s.z);
                    float over = 0f;
                    // Samples eight points on an ellipse at 45% of L and W, turned with the stone.
                    // over is the largest height by which the tilted rim at the centre's ground
                    // height stands above the terrain under it. That happens where the ground
                    // falls away.
                    for (int k = 0; k < 8; k++)
                    {
                        float a = k * Mathf.PI * 0.25f;
                        var pt = rotq * new Vector3(Mathf.Cos(a) * s.L * LhStrength, 0f, Mathf.Sin(a) * s.W * LhStrength);
                        float pr = gY(s.x + pt.x, s.z + pt.z);
                        float need = (gy + pt.y) - pr;    // how far INTO the bank this far point is (positive)
                        over = Mathf.Max(over, need);
                    }
                    // rise − dip is how deep the bottom lies below the turf. The stone is lowered
                    // only by the part of over beyond 60% of that depth, and never raised. For
                    // example, over = 0.5 with 0.5 m buried lowers it by 0.2 m.
                    basePos.y -= Mathf.Max(0f, over - (rise - dip) * LhGlowDeg);
                    // the mesh's own triangles, placed and wound outward
                    var baseVerts = mesh.vertices;
                    var idx = mesh.triangles;
                    for (int t = 0; t < idx.Length; t += 3)
                    {
                        var a = basePos + rotq * Vector3.Scale(baseVerts[idx[t]], sc);
                        var b = basePos + rotq * Vector3.Scale(baseVerts[idx[t + 1]], sc);
                        var c = basePos + rotq * Vector3.Scale(baseVerts[idx[t + 2]], sc);
                        // The unit mesh is centred on its origin, which is placed at basePos. A
                        // face whose normal points toward basePos is flipped so that every face
                        // winds outward.
                        if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - basePos) < 0f)
                        { var tmp = b; b = c; c = tmp; }
                        var fn = Vector3.Cross(b - a, c - a);
                        // Skips faces with near-zero area. Clipping can flatten neighbouring
                        // vertices onto one plane.
                        if (fn.sqrMagnitude < 1e-10f) continue;
                        fn.Normalize();
                        int vi = verts.Count;
                        // Each triangle gets its own three vertices and its face normal, so the
                        // stones shade flat and faceted.
                        verts.Add(a); verts.Add(b); verts.Add(c);
                        norms.Add(fn); norms.Add(fn); norms.Add(fn);
                        var afn = new Vector3(Mathf.Abs(fn.x), Mathf.Abs(fn.y), Mathf.Abs(fn.z));
                        // The UVs are projected along the face normal's largest axis: top faces
                        // use x and z, and side faces use z and y or x and y. Dividing by
                        // texMeters keeps one repeat at that many metres.
                        foreach (var p in new[] { a, b, c })
                            uvs.Add(afn.y >= afn.x && afn.y >= afn.z ? new Vector2(p.x, p.z) / texMeters
                                  : afn.x >= afn.z ? new Vector2(p.z, p.y) / texMeters : new Vector2(p.x, p.y) / texMeters);
                        var ctr = (a + b + c) / 3f;
                        // Faces whose normal has y under 0.55 and whose centre lies within 0.35 m
                        // of the turf go to submesh 1 (matFoot). All others go to matSide.
                        bool foot = fn.y < 0.55f && ctr.y - gY(ctr.x, ctr.z) < 0.35f;
                        var tri = foot ? tFoot : tSide;
                        tri.Add(vi); tri.Add(vi + 1); tri.Add(vi + 2);
                    }
                    // The collider is built from the placed vertices with the mesh's own indices.
                    // It is a separate child from the render pieces, so each stone stays solid
                    // however its triangles are split among chunk meshes.
                    var col = new Mesh { name = "dalkey stone" };
                    var cv = new Vector3[baseVerts.Length];
                    for (int k = 0; k < baseVerts.Length; k++) cv[k] = basePos + rotq * Vector3.Scale(baseVerts[k], sc);
                    col.vertices = cv; col.triangles = idx; col.RecalculateBounds();
                    var go = new GameObject("stone " + nStones);
                    go.transform.SetParent(holder, false);
                    go.layer = layer;
                    var mc = go.AddComponent<MeshCollider>();
                    mc.sharedMesh = col; mc.convex = true;
                    nStones++;
                    if (s.slab) slabs++;
                    // Counts every stone of 2 m or more, slab or not.
                    if (s.L >= 2f) bigs++;
                    // At most 960 vertices come from one stone, so a piece flushed past 60000
                    // stays under 65000 and keeps 16-bit indices.
                    if (verts.Count > 60000) flush();
                }
                flush();
            }
            return nStones + " stone(s) laid in the turf (" + slabs + " slab(s), " + (nStones - slabs) + " boulder(s) and block(s), " + bigs + " of 2 m or more; "
                + tris + " triangles in " + parts + " piece(s)), " + stoneSaid;
        }
        /// <summary>
        /// Builds one random stone shape: an icosphere whose vertex radii are jittered, then
        /// flattened by half-space clips and halved to fit roughly a unit box around the origin.
        /// The shape depends only on rnd's sequence, slab and split. Winding is left as the table
        /// gives it, and DkRocks rewinds each face outward.
        /// </summary>
        internal static Mesh StoneMesh(System.Random rnd, bool slab, int split)
        {
            // an icosahedron, split onto the unit sphere 'split' times
            float p = (1f + Mathf.Sqrt(5f)) / 2f;
            var verts = new List<Vector3>
            {
                new Vector3(-1, p, 0), new Vector3(1, p, 0), new Vector3(-1, -p, 0), new Vector3(1, -p, 0),
                new Vector3(0, -1, p), new Vector3(0, 1, p), new Vector3(0, -1, -p), new Vector3(0, 1, -p),
                new Vector3(p, 0, -1), new Vector3(p, 0, 1), new Vector3(-p, 0, -1), new Vector3(-p, 0, 1),
            };
            for (int i = 0; i < verts.Count; i++) verts[i] = verts[i].normalized;
            var tris = new List<int>
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
            };
            for (int s = 0; s < split; s++)
            {
                var mids = new Dictionary<long, int>();
                var next = new List<int>();
                // Caches one midpoint per undirected edge, keyed with the smaller index high, so
                // neighbouring triangles share it and the surface stays closed. Each pass
                // quadruples the triangle count: 20, then 80, then 320.
                Func<int, int, int> mid = (a, b) =>
                {
                    long k = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    int got;
                    if (mids.TryGetValue(k, out got)) return got;
                    verts.Add(((verts[a] + verts[b]) * 0.5f).normalized);
                    mids[k] = verts.Count - 1;
                    return verts.Count - 1;
                };
                for (int t = 0; t < tris.Count; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    int ab = mid(a, b), bc = mid(b, c), ca = mid(c, a);
                    // Each triangle splits into its three corner triangles and the middle one.
                    next.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
                }
                tris = next;
            }
            Func<float, float, float> U = (lo, hi) => lo + (hi - lo) * (float)rnd.NextDouble();
            // Every vertex gets its own radius between 0.92 and 1.07. This consumes rnd in vertex
            // order, so the shape repeats exactly for a given seed.
            for (int i = 0; i < verts.Count; i++) verts[i] = verts[i] * U(0.92f, 1.07f);
            // half-space clips: a slab gets a flat cut on top, a ring of lumps around its middle and two side cuts; a boulder gets one cut and a few random clips
            var clips = new List<Vector4>();   // (normal.xyz, offset): points inside normal.xyz · p <= offset
            Func<Vector3> rnd3 = () => new Vector3(U(-1f, 1f), U(-1f, 1f), U(-1f, 1f)).normalized;
            if (slab)
            {
                var cut = (Vector3.up + new Vector3(U(-0.12f, 0.12f), 0f, U(-0.12f, 0.12f))).normalized;
                // The top is cut by a plane tilted a little off vertical, at 0.5–0.68 of the
                // radius. After the final halving, an offset of 0.6 puts the flat top near y =
                // 0.3.
                clips.Add(new Vector4(cut.x, cut.y, cut.z, U(0.5f, 0.68f)));
                // Five to seven lump planes sit evenly around the middle, each shifted by up to
                // 0.3 of a step.
                int nLumps = 5 + rnd.Next(3);
                for (int i = 0; i < nLumps; i++)
                {
                    float ang = (i + U(-0.3f, 0.3f)) * Mathf.PI * 2f / nLumps;
                    var lump = new Vector3(Mathf.Cos(ang), U(-0.1f, 0.25f), Mathf.Sin(ang)).normalized;
                    clips.Add(new Vector4(lump.x, lump.y, lump.z, U(0.62f, 0.82f)));
                }
                for (int i = 0; i < 2; i++)
                {
                    var side = new Vector3(U(-1f, 1f), U(0.3f, 0.8f), U(-1f, 1f)).normalized;
                    clips.Add(new Vector4(side.x, side.y, side.z, U(0.62f, 0.78f)));
                }
            }
            else
            {
                // A boulder's top cut may lean further than a slab's, up to 0.4 off vertical, and
                // sits a little higher at 0.55–0.78.
                var cut = (Vector3.up + new Vector3(U(-0.4f, 0.4f), 0f, U(-0.4f, 0.4f))).normalized;
                clips.Add(new Vector4(cut.x, cut.y, cut.z, U(0.55f, 0.78f)));
                // Six to nine planes in random directions, each 0.62–0.88 from the centre.
                int n = 6 + rnd.Next(4);
                for (int i = 0; i < n; i++)
                {
                    var clip = rnd3();
                    clips.Add(new Vector4(clip.x, clip.y, clip.z, U(0.62f, 0.88f)));
                }
            }
            // A vertex beyond a plane is moved straight back onto it. The sweep runs three times
            // so that a vertex moved by one clip is checked again against the others.
            for (int pass = 0; pass < 3; pass++)
                for (int i = 0; i < verts.Count; i++)
                {
                    var q = verts[i];
                    foreach (var c in clips)
                    {
                        var nrm = new Vector3(c.x, c.y, c.z);
                        float over = Vector3.Dot(q, nrm) - c.w;
                        // For example, q · n = 0.9 against an offset of 0.7 moves q by 0.2 along
                        // −n.
                        if (over > 0f) q -= nrm * over;
                    }
                    verts[i] = q;
                }
            for (int i = 0; i < verts.Count; i++) verts[i] *= 0.5f;   // unit box: sizes come by the placement's scale
            var m = new Mesh { name = "stone" };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }
        /// <summary>
        /// One number from the island's files, read the same on every machine (a point, never a
        /// comma); the fallback when the token is no number.
        /// </summary>
        static float Flt(string s, float fallback)
        {
            float v;
            return float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : fallback;
        }
        /// <summary>
        /// Clears the lists and resets the cairn, Tower 3 and its dock to NaN, but not Lh1At or
        /// DinghyShore. A missing file leaves that cleared state and a short note. Lines are
        /// trimmed and split on single spaces, need at least three tokens, and unknown names are
        /// ignored.
        /// </summary>
        static void DkReadPlaces(string dir)   // the island's places, read from dalkey_info.txt
        {
            _dkMarkAt.Clear();
            _dkPoleAt.Clear();
            _dkMooringAt.Clear();
            _dkPieces.Clear();
            _dkCairnAt = new Vector2(float.NaN, float.NaN);
            _t3At = new Vector3(float.NaN, 0f, 0f);
            _t3Dock = new Vector4(float.NaN, 0f, 0f, 0f);
            _dkSnowPatchAt.Clear();
            var datPath = Path.Combine(dir, "dalkey_info.txt");
            if (!File.Exists(datPath))
            {
                _dkPlacesSaid = "no dalkey_info.txt";
                return;
            }
            foreach (var ln in File.ReadAllLines(datPath))
            {
                // "<name> <x> <z> ..."
                var li = ln.Trim().Split(' ');
                if (li.Length >= 3)
                {
                    // The NaN fallback makes an unreadable coordinate clear hasPos instead of
                    // placing something at 0.
                    var pos = new Vector2(Flt(li[1], float.NaN), Flt(li[2], float.NaN));
                    bool hasPos = !float.IsNaN(pos.x) && !float.IsNaN(pos.y);
                    switch (li[0])
                    {
                        case "light1":
                            // Single-value names (light1, dinghy, cairn, tower3) keep the last
                            // valid line. Marks, poles and moorings collect every valid line.
                            if (hasPos) Lh1At = pos; break;
                        case "dinghy":
                            if (hasPos) DinghyShore = pos; break;
                        case "mark":
                            if (hasPos) _dkMarkAt.Add(pos); break;
                        case "pole":
                            if (hasPos) _dkPoleAt.Add(pos); break;
                        case "mooring":
                            if (hasPos) _dkMooringAt.Add(pos); break;
                        case "cairn":
                            if (hasPos) _dkCairnAt = pos; break;
                        case "tower3":
                        {
                            // Needs a fourth token holding the floor height. Without one, or if it
                            // is not a number, no tower is recorded.
                            if (!hasPos || li.Length < 4) break;
                            var ht = Flt(li[3], float.NaN);
                            if (float.IsNaN(ht)) break;
                            _t3At = new Vector3(pos.x, ht, pos.y);
                            break;
                        }
                        case "snowpatch":
                            // For example, "snowpatch 10 20 12 x" stores (10, 20, 8, 1): the size
                            // is capped at 8, and the unreadable last field takes 1.
                            if (hasPos && li.Length >= 5)
                            {
                                var sh = Flt(li[3], float.NaN);
                                if (!float.IsNaN(sh) && sh > 0.5f)
                                    _dkSnowPatchAt.Add(new Vector4(pos.x, pos.y, Mathf.Min(sh, 8f), Flt(li[4], 1f)));
                            }
                            break;
                        case "t3dock":
                            // The dock is kept only when both its third and fourth numbers parse.
                            if (hasPos && li.Length >= 5)
                            {
                                var hd = Flt(li[3], float.NaN);
                                var hh = Flt(li[4], float.NaN);
                                if (!float.IsNaN(hd) && !float.IsNaN(hh)) _t3Dock = new Vector4(pos.x, pos.y, hd, hh);
                            }
                            break;
                        case "piece":
                            // a topography piece's plot: name, its corner (x, z), its size (sx, sz) and its file's name
                            if (li.Length >= 7)
                            {
                                var pe = new DkPiece { name = li[1], x0 = Flt(li[2], float.NaN), z0 = Flt(li[3], float.NaN), sx = Flt(li[4], 0f), sz = Flt(li[5], 0f), file = li[6] };
                                if (!float.IsNaN(pe.x0) && !float.IsNaN(pe.z0) && pe.sx > 10f && pe.sz > 10f) _dkPieces.Add(pe);
                            }
                            break;
                    }
                }
            }
            // The summary rounds positions to whole metres and Tower 3's floor to one decimal. The
            // cairn, tower and dock parts appear only when their x is not NaN.
            _dkPlacesSaid = "the lighthouse at (" + Lh1At.x.ToString("F0") + ", " + Lh1At.y.ToString("F0") + "), " + _dkPieces.Count + " extra ground piece(s), " + _dkMarkAt.Count + " land mark(s), " + _dkMooringAt.Count + " mooring dolphin(s), " + _dkPoleAt.Count + " pole marker(s)"
                + (float.IsNaN(_dkCairnAt.x) ? "" : ", a cairn")
                + (float.IsNaN(_t3At.x) ? "" : ", Tower 3 at (" + _t3At.x.ToString("F0") + ", " + _t3At.z.ToString("F0") + ") on its floor " + _t3At.y.ToString("F1") + " m" + (float.IsNaN(_t3Dock.x) ? "" : " with its dinghy dock"));
        }
    }
}
