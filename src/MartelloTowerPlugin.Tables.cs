using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace TamarackIsland
{
    [BepInPlugin("com.alsatra.sailwind.martellotower", "Tamarack Island & Dalkey Reef", "0.22.11")]
    [BepInDependency("com.alsatra.sailwind.betterstoves", "1.0.20")]
    [BepInDependency("com.raddude.climate", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        static int _idtBusyFrame;
        static float _windApplied;
        static int _worldBtnLayer;
        static readonly Dictionary<Font, Material> _textMats;
        static Color DkTwigCol;
        static readonly string[] DkFlowers;
        static readonly string[] DkGreens;
        static readonly float[] DkGreenShare;
        static readonly string[] DkSnowModes;
        // The sawmill's and stacking ground's north.
        const float CampSawN = 17.5f;
        // A provision's item number.
        const int ProvisionItem = 13;
        static Color KpRed;
        static Color KpBuff;
        static Color KpWhite;
        static Color KpPewter;
        // the uniforms' colours
        static Color UNavy;
        static Color UCream;
        static Color UGold;
        static Color URed;
        static Color UWhite;
        static Color UBlack;
        static Color UBrass;
        static Color UCrimson;
        static Color ULinen;
        static Color USlops;
        static Color UDark;
        static Color UPewter;
        static Color UNavySun;
        static Color UScarlet;
        static Color UNavyDark;
        static Color URedDark;
        static Color UCloth;
        static Color UNearBlack;
        static Color UTan;
        static Color UBrown;
        static Color UGreyWhite;
        static Color ULightGrey;
        static CampUniform ULieutenantNavy;

        /// <summary>
        /// Every static field is set here, and the runtime runs this once, before the type is first
        /// used.
        /// </summary>
        static MartelloTowerPlugin()
        {
            _windApplied = 1f;
            DinghyShore = new Vector2(-584f, -1547f);
            // A NaN x marks the position as unset. NaN never compares equal, not even to itself,
            // so a test for it must use float.IsNaN.
            _t3At = new Vector3(float.NaN, 0f, 0f);
            _t3Dock = new Vector4(float.NaN, 0f, 0f, 0f);
            _snowClipsSaid = "";
            PierA0 = new Vector2(-171f, 158.5f);
            PierB0 = new Vector2(-212f, 154.5f);

            // season names and their ground colours (low, high)
            DkSeasonNames = new string[] { "By the calendar", "Spring", "Summer", "Turning", "Gold", "Mid October", "Bronze", "Bare" };
            // DkSeasonNames has eight entries but this array has only seven rows. A name index of
            // 7 used directly here throws. Column 0 is the low colour and column 1 the high
            // colour.
            DkSeasonCol = new Color[,]
            {
                { new Color(LhBeamClear, TobDayHi, 0.17f), new Color(0.52f, 0.62f, TcLidY1) },
                { new Color(0.13f, TcY1, 0.1f), new Color(LhBeamClear, 0.42f, TcLidY0) },
                { new Color(0.36f, TcZ, 0.12f), new Color(LhGlowDeg, 0.56f, CreekLip) },
                { new Color(TobZ0, 0.42f, 0.08f), new Color(0.86f, 0.68f, 0.2f) },
                { new Color(0.42f, 0.27f, 0.09f), new Color(LhGlowDeg, 0.42f, 0.15f) },
                { new Color(CreekFilm, 0.042f, 0.036f), new Color(0.09f, 0.075f, 0.062f) },
                { new Color(0.036f, 0.064f, 0.032f), new Color(0.085f, 0.13f, 0.058f) },
            };
            DkSnowDark = new Color(TobZ0, 0.61f, 0.66f);
            DkSnowLight = new Color(0.72f, CreekFloor0, 0.79f);
            DkTwigCol = new Color(0.085f, LhInFW, 0.058f);
            DkFirTwigCol = new Color(0.06f, 0.048f, 0.04f);

            // In LhAshlar below, each block is a triple of course, offset and width, so the length
            // must stay a multiple of 3. Each block's offset plus its width gives the next block's
            // offset, e.g. 0.4459 + 0.8954 = 1.3413 ≈ 1.3414. Every course spans 4.0 from its
            // first offset: course 0 runs from 0.4459 to 4.4459, and course 2 from 1.0687 to
            // 5.0687.
            Lh1At = new Vector2(-620f, -1538f);
            // course, offset, width per ashlar block
            LhAshlar = new float[]
            {
                0f, 0.4459f, 0.8954f,
                0f, 1.3414f, 0.7732f,
                0f, 2.1146f, 0.9444f,
                0f, 3.059f, 0.5791f,
                0f, 3.6381f, 0.8078f,
                1f, 0.352f, 1.0441f,
                1f, 1.3961f, 0.7975f,
                1f, 2.1936f, 0.8429f,
                1f, 3.0365f, 0.691f,
                1f, 3.7274f, 0.6245f,
                2f, 1.0687f, 0.7666f,
                2f, 1.8354f, 0.5703f,
                2f, 2.4057f, 1.0123f,
                2f, 3.418f, 0.5664f,
                2f, 3.9843f, 1.0844f,
            };
            // These are RectInt(x, y, width, height). FortSide covers y 825 to 1655 and FortDeck
            // starts at 1661, so the two rects don't overlap.
            FortDeck = new RectInt(2, 1661, 557, 208);
            FortSide = new RectInt(2, 825, 152, 831);

            DkRegionMid = new Vector2(-308f, -1112f);
            _dkMarkAt = new List<Vector2>();
            _dkPoleAt = new List<Vector2>();
            _dkMooringAt = new List<Vector2>();
            _dkPieces = new List<DkPiece>();
            // Both parts are NaN, so a test on either x or z with float.IsNaN finds it unset.
            _dkCairnAt = new Vector2(float.NaN, float.NaN);
            _dkPlacesSaid = "";
            PilotsCut = new Vector2[]
            {
                new Vector2(-744f, -1457f),
                new Vector2(-567f, -1453f),
                new Vector2(-513f, -1519f),
                new Vector2(-376f, -1503f),
            };
            _dkCutCairnAt = new List<Vector2>();
            _sfTempAt = -1f;
            _sfTemp = 99f;
            _sfShade = -1f;
            SnowRainAt = -99f;
            _dkSnowPatchAt = new List<Vector4>();
            DkFlowers = new string[] { "LGW_d44", "LGW_d34", "LGW_d31", "LGW_d29", "LGW_d33", "LGW_d42" };
            DkGreens = new string[] { "LGW_d46", "LGW_d47", "LGW_d25" };
            // This has one weight per DkGreens name, matched by index, so both arrays must keep
            // the same length. The weights sum to 1.0 (0.5 + 0.15 + 0.35).
            DkGreenShare = new float[] { 0.5f, 0.15f, 0.35f };
            DkSnowModes = new string[] { "By the weather", "Snow now", "Never" };

            _idtBusyFrame = -1;
            _worldBtnLayer = -1;
            _textMats = new Dictionary<Font, Material>();

            // camp road, x/z pairs
            CampRoadPts = new float[]
            {
                -9.3f, -115.8f, -10.16f, -112.93f, -11.05f, -110.06f, -11.97f, -107.21f,
                -12.86f, -104.34f, -13.7f, -101.46f, -14.49f, -98.57f, -15.23f, -95.66f,
                -15.88f, -92.73f, -16.26f, -89.76f, -16.26f, -86.76f, -15.99f, -83.77f,
                -15.63f, -80.79f, -15.36f, -77.81f, -15.24f, -74.81f, -15.27f, -71.81f,
                -15.36f, -68.81f, -15.52f, -65.82f, -15.79f, -62.83f, -16.02f, -59.84f,
                -16.16f, -56.84f, -16.46f, -53.86f, -16.89f, -50.89f, -17.05f, -47.89f,
                -16.97f, -44.9f, -16.58f, -41.92f, -15.86f, -39.01f, -14.88f, -36.18f,
                -13.74f, -33.41f, -12.39f, -30.73f, -10.77f, -28.2f, -8.98f, -25.8f,
                -7.06f, -23.49f, -5.14f, -21.19f, -3.23f, -18.87f, -1.3f, -16.57f,
                0.64f, -14.28f, 2.57f, -11.99f, 4.45f, -9.65f, 6.24f, -7.25f,
                7.91f, -4.75f, 9.54f, -2.24f, 11.29f, 0.2f, 13.21f, CampLarchBarkV,
                15.32f, 4.64f, 17.64f, 6.53f, 20.2f, 8.1f, 22.99f, 9.16f,
                25.96f, 9.58f, 28.93f, 9.26f, 31.79f, 8.35f, 34.46f, 7f,
                36.89f, 5.24f, 39.1f, 3.22f, 40.85f, CreekBank, 41.79f, -2.03f,
                42.47f, -4.96f, 43.08f, -7.89f, 43.64f, -10.84f, 44.17f, -13.79f,
                44.74f, -16.74f, 45.3f, -19.69f, 45.83f, -22.64f, 46.47f, -25.57f,
                47.28f, -28.46f, 48.51f, -31.19f, 50.18f, -33.67f, 52.37f, -35.71f,
                54.83f, -37.42f, 57.1f, -38.7f,
            };
            // camp stream, x/z pairs
            CampStreamPts = new float[]
            {
                62.2f, 30.6f, 60.26f, 30.11f, 58.32f, 29.61f, 56.38f, 29.12f,
                54.44f, 28.64f, 52.5f, 28.16f, 50.55f, 27.71f, 48.6f, 27.27f,
                46.65f, 26.84f, 44.69f, 26.42f, 42.73f, 26.03f, 40.77f, 25.66f,
                38.8f, 25.31f, 36.83f, 24.95f, 34.86f, 24.6f, 32.89f, 24.27f,
                30.91f, 23.96f, 28.93f, 23.71f, 26.93f, 23.58f, 24.93f, 23.51f,
                22.94f, 23.38f, 20.95f, 23.18f, 18.96f, 23f, 16.96f, 22.91f,
                14.96f, 22.91f, 12.96f, 22.94f, 10.96f, 23.01f, 8.96f, 23.12f,
                6.97f, 23.3f, 4.99f, 23.54f, 3.01f, 23.85f, 1.05f, 24.24f,
                -0.9f, 24.7f, -2.83f, 25.22f, -4.75f, 25.77f, -6.73f, 25.98f,
                -8.72f, 25.8f, -10.71f, 25.6f, -12.66f, 25.17f, -14.61f, 24.75f,
                -16.54f, 25.16f, -18.18f, 26.29f, -19.8f, 27.45f, -21.74f, 27.85f,
                -23.67f, 27.34f, -25.62f, 26.91f, -27.61f, 26.93f, -29.58f, 26.65f,
                -31.31f, 25.65f, -32.92f, 24.47f, -34.77f, 23.77f, -36.68f, 24.25f,
                -38.44f, 25.2f, -40.31f, 25.89f, -42.3f, 26.06f, -44.25f, 26.45f,
                -46.03f, 27.34f, -47.85f, 28.17f, -49.8f, 27.94f, -51.46f, 26.83f,
                -53.1f, 25.69f, -54.99f, 25.08f, -56.98f, 25.09f, -58.97f, 24.88f,
                -60.88f, 24.32f, -62.86f, 24.27f, -64.61f, 25.2f, -66.17f, 26.46f,
                -67.85f, 27.51f, -69.83f, 27.66f, -71.77f, 27.18f, -73.76f, 27.01f,
                -75.75f, 27.12f, -77.67f, 26.61f, -79.3f, 25.47f, -80.93f, 24.3f,
                -82.84f, 23.83f, -84.72f, 24.46f, -86.52f, 25.32f, -88.46f, 25.76f,
                -90.45f, 25.91f, -92.34f, 26.54f, -94.06f, 27.56f, -95.91f, 28.27f,
                -97.82f, 27.79f, -99.46f, 26.65f, -101.18f, 25.63f, -103.13f, 25.25f,
                -105.13f, 25.21f, -107.06f, 24.74f, -108.96f, 24.11f, -110.92f, 24.3f,
                -112.6f, 25.36f, -114.13f, 26.66f, -115.76f, 27.8f, -117.59f, 28.6f,
                -119.38f, 29.48f, -121.09f, 30.53f, -122.98f, 31.11f, -124.98f, 31.1f,
                -126.97f, 31.24f, -128.69f, 32.19f, -129.86f, 33.81f,
            };
            // Names repeat ("tent", "bunkhouse", "lumber pile", "log pile"), so a name alone can't
            // pick out one box.
            CampBoxes = new CampBox[]
            {
                new CampBox("sawmill", 24f, CampSawN, LhSpotAngle, 7f, 0f),
                new CampBox("store", 3.59f, 2.89f, 6f, 8f, 124f),
                new CampBox("office", -4.05f, -6.42f, 6f, 9f, 124f),
                new CampBox("tent", 31.35f, 0.96f, 4.3f, 5f, 56f),
                new CampBox("tent", 20.9f, -0f, 4.3f, 5f, 26f),
                new CampBox("bunkhouse", 35.26f, -6.35f, 10f, 5f, 68f),
                new CampBox("bunkhouse", 17.1f, -7.25f, 5f, 10f, 298f),
                new CampBox("lumber pile", 10.5f, 15.3f, 5f, PierHalf, 0f),
                new CampBox("lumber pile", 10.5f, 19.7f, 5f, PierHalf, 0f),
                new CampBox("log pile", 35f, 15.3f, 5f, CreekTile, 0f),
                new CampBox("log pile", 35f, 19.7f, 5f, CreekTile, 0f),
                new CampBox("office yard", -7.4f, -11.4f, 4f, 6f, 124f),
                new CampBox("stacking ground", 45.5f, CampSawN, 13.4f, 4.1f, 0f),
            };
            CampLampAt = new Vector2[]
            {
                new Vector2(-0.52f, -10.85f),
                new Vector2(24.32f, 12.44f),
                new Vector2(61.79f, -35.29f),
            };
            CampWellAt = new Vector2(27.2f, 6f);
            // This is Rect(x, y, width, height), so it spans 13.6 to 17.6 by 15.3 to 19.7. Its
            // edges 15.3 and 19.7 match the second coordinate of the lumber and log piles in
            // CampBoxes.
            CampClearSpot = new Rect(13.6f, 15.3f, 4f, 4.4f);
            // This lies close to the road point (50.18, -33.67) but is not equal to it.
            CampRoadEndAt = new Vector2(49.9f, -33.7f);
            // This equals the last CampRoadPts pair (57.1, -38.7). If the road's end moves, both
            // must change together. Road points are about 3 apart, e.g. (-9.3, -115.8) to (-10.16,
            // -112.93). Stream points are about 2 apart.
            CampStepsTo = new Vector2(57.1f, -38.7f);
            _campRoadEnd = -1;

            // KpRed, KpBlack, KpPewter and KpDarkLeather hold the same values as URed, UBlack,
            // UPewter and UDark below. They are separate fields, so changing one set leaves the
            // other as it is.
            KpRed = new Color(0.5f, 0.11f, 0.09f);
            KpBuff = new Color(0.78f, 0.7f, 0.54f);
            KpWhite = new Color(0.85f, 0.83f, 0.77f);
            KpBlack = new Color(0.09f, 0.085f, 0.08f);
            KpBrass = new Color(0.7f, 0.56f, 0.27f);
            KpPewter = new Color(0.55f, 0.55f, 0.53f);
            KpDarkLeather = new Color(TcY1, 0.16f, 0.11f);

            // store shelves, item ids
            StoreWest = new int[] { 43, 43, 50, 50, 52, 52, 41, 41, 39, 39, 149, 149, StoreBeef, StoreBeef, 114, 114, 132, 132 };
            StoreEast = new int[] { 150, 150, 152, 152, StoreCabbage, StoreCabbage };
            StoreEastTools = new int[] { 372, 372, 158, 158, 159, 159 };
            StoreUnder = new int[] { 108, StoreCandles, 104 };
            StoreWallZ = new float[] { 1f, 1.9f };
            _campStoreStoveAt = new Vector3(99f, 0f, 99f);
            _campStoreTops = new List<Bounds>();

            // TobProvisions and TobStores each hold twelve ids.
            TobProvisions = new int[] { 1, 6, 9, ProvisionItem, 14, 16, 4, CampStandInIsland, 7, 25, 212, 224 };
            TobStores = new int[] { 213, 17, StoreBarrel, PlayerOnlyLayer, 11, 228, 26, 222, 219, 229, 203, 218 };
            TobGuideTitles = new string[] { "How the office trades", "Buying and selling" };
            _tgHeldFrame = -10;
            TgGreen = new Color(LhGlowDeg, 0.78f, TobZ0, 0.42f);
            TgRed = new Color(0.84f, 0.56f, 0.52f, 0.42f);
            _tcParts = new Dictionary<string, SkinnedMeshRenderer>();

            // uniform colours
            UNavy = new Color(0.13f, 0.16f, TcLidY1);
            UCream = new Color(0.84f, 0.81f, 0.71f);
            UGold = new Color(LhGlowDeg, 0.49f, CabP);
            URed = new Color(0.5f, 0.11f, 0.09f);
            UWhite = new Color(0.86f, 0.85f, CreekBank);
            UBlack = new Color(0.09f, 0.085f, 0.08f);
            UBrass = new Color(0.66f, 0.53f, 0.27f);
            UCrimson = new Color(TobDayHi, 0.08f, 0.1f);
            ULinen = new Color(0.72f, 0.68f, TobZ0);
            USlops = new Color(CreekBank, 0.78f, 0.72f);
            UDark = new Color(TcY1, 0.16f, 0.11f);
            UPewter = new Color(0.55f, 0.55f, 0.53f);

            // Each uniform's coat, hipsCols and legs hold seven colours. A slot means the same
            // thing across every uniform, so keep all arrays at seven and in the same order. Here
            // coat and hipsCols are identical.
            UOfficer = new CampUniform
            {
                who = "a naval officer",
                coat = new Color[] { UNavy, UCream, UGold, UPewter, UCream, UBlack, UDark },
                hipsCols = new Color[] { UNavy, UCream, UGold, UPewter, UCream, UBlack, UDark },
                legs = new Color[] { UNavy, UBrass, UGold, UPewter, UCream, UBlack, UBlack },
            };
            USoldier = new CampUniform
            {
                who = "a soldier (a quartermaster)",
                torso = "Chr_Torso_Male_10",
                coat = new Color[] { URed, UWhite, UBrass, UWhite, URed, UWhite, UWhite },
                hipsCols = new Color[] { URed, UWhite, UBrass, UWhite, UWhite, UBlack, UDark },
                legs = new Color[] { URed, UBrass, UBrass, UPewter, UWhite, UBlack, UBlack },
            };
            USergeant = new CampUniform
            {
                who = "a soldier (a sergeant)",
                torso = "Chr_Torso_Male_27",
                coat = new Color[] { URed, UWhite, UWhite, UWhite, URed, UCrimson, UCrimson },
                hipsCols = new Color[] { URed, UWhite, UBrass, UWhite, UWhite, UBlack, UDark },
                legs = new Color[] { URed, UBrass, UBrass, UPewter, UWhite, UBlack, UBlack },
            };
            USailor = new CampUniform
            {
                who = "a sailor",
                torso = "Chr_Torso_Male_28",
                hips = "Chr_Hips_Male_18",
                legRight = "Chr_LegRight_Male_03",
                legLeft = "Chr_LegLeft_Male_03",
                coat = new Color[] { UNavy, USlops, UBrass, USlops, USlops, UNavy, UCrimson },
                hipsCols = new Color[] { ULinen, USlops, UBrass, USlops, UBlack, UDark, UDark },
                legs = new Color[] { USlops, USlops, UBrass, UPewter, USlops, UDark, UDark },
            };
            // The inline colours repeat KpBuff, KpBrass and KpWhite value for value. Because they
            // are literals, they won't follow if those fields change.
            UGarrison = new CampUniform
            {
                who = "the garrison's red coat",
                coat = new Color[] { URed, new Color(0.78f, 0.7f, 0.54f), new Color(0.7f, 0.56f, 0.27f), UPewter, new Color(0.85f, 0.83f, 0.77f), UBlack, UDark },
                hipsCols = new Color[] { URed, new Color(0.78f, 0.7f, 0.54f), new Color(0.7f, 0.56f, 0.27f), UPewter, new Color(0.85f, 0.83f, 0.77f), UBlack, UDark },
                legs = new Color[] { URed, new Color(0.7f, 0.56f, 0.27f), new Color(0.7f, 0.56f, 0.27f), UPewter, new Color(0.78f, 0.7f, 0.54f), UBlack, UBlack },
            };

            UNavySun = new Color(CabR, 0.16f, 0.26f);
            UScarlet = new Color(0.48f, 0.12f, 0.11f);
            UNavyDark = new Color(0.08f, 0.09f, CabR);
            URedDark = new Color(0.26f, LhInFW, 0.06f);
            UCloth = new Color(0.09f, 0.09f, 0.09f);
            UNearBlack = new Color(CreekFilm, CreekFilm, CreekFilm);
            UTan = new Color(0.62f, 0.5f, CairnPostD);
            UBrown = new Color(LhBeamClear, 0.2f, 0.12f);
            UGreyWhite = new Color(0.78f, 0.78f, 0.74f);
            ULightGrey = new Color(0.66f, 0.65f, 0.61f);

            // The two captain uniforms differ only in their colours. The copies, pieces and hips
            // names are the same.
            UCaptainNavy = new CampUniform
            {
                who = "a captain (navy)",
                hips = "Chr_Hips_Male_07",
                copies = new string[] { "captain coat", "plain upper sleeve R", "plain upper sleeve L", "white cuff R", "white cuff L" },
                pieces = new string[] { "epaulette R", "epaulette L" },
                coat = new Color[] { UNavySun, UWhite, UGold, UGold, UNavyDark, UCloth, UCloth },
                hipsCols = new Color[] { UNavySun, UWhite, UGold, UGold, UWhite, UCloth, UCloth },
                legs = new Color[] { UCloth, UCloth, UGold, UGold, UNearBlack, UCloth, UCloth },
            };
            UCaptainScarlet = new CampUniform
            {
                who = "a captain (scarlet)",
                hips = "Chr_Hips_Male_07",
                copies = new string[] { "captain coat", "plain upper sleeve R", "plain upper sleeve L", "white cuff R", "white cuff L" },
                pieces = new string[] { "epaulette R", "epaulette L" },
                coat = new Color[] { UScarlet, UWhite, UGold, UGold, URedDark, UCloth, UCloth },
                hipsCols = new Color[] { UScarlet, UWhite, UGold, UGold, UWhite, UCloth, UCloth },
                legs = new Color[] { UCloth, UCloth, UGold, UGold, UNearBlack, UCloth, UCloth },
            };
            ULieutenantScarlet = new CampUniform
            {
                who = "a lieutenant (scarlet)",
                hips = "Chr_Hips_Male_07",
                copies = new string[] { "lieutenant coat", "plain upper sleeve R", "plain upper sleeve L" },
                pieces = new string[] { "front buckle", "lieutenant coat front" },
                coat = new Color[] { UScarlet, UWhite, UWhite, UGold, URedDark, UCloth, ULightGrey },
                hipsCols = new Color[] { UScarlet, UWhite, UGold, UGold, UWhite, UCloth, UCloth },
                legs = new Color[] { UCloth, UCloth, UGold, UGold, UNearBlack, UCloth, UCloth },
            };
            ULieutenantNavy = new CampUniform
            {
                who = "a lieutenant (navy)",
                hips = "Chr_Hips_Male_07",
                copies = new string[] { "lieutenant coat", "plain upper sleeve R", "plain upper sleeve L" },
                pieces = new string[] { "front buckle", "lieutenant coat front" },
                coat = new Color[] { UNavySun, UWhite, UWhite, UGold, UNavyDark, UCloth, ULightGrey },
                hipsCols = new Color[] { UNavySun, UWhite, UGold, UGold, UWhite, UCloth, UCloth },
                legs = new Color[] { UCloth, UCloth, UGold, UGold, UNearBlack, UCloth, UCloth },
            };
            USoldierCoat = new CampUniform
            {
                who = "a soldier (scarlet)",
                hips = "Chr_Hips_Male_07",
                copies = new string[] { "soldier coat", "plain upper sleeve R", "plain upper sleeve L" },
                pieces = new string[] { "soldier coat front" },
                coat = new Color[] { UScarlet, UWhite, UGold, UWhite, UNearBlack, UWhite, UWhite },
                hipsCols = new Color[] { UScarlet, UWhite, UGold, UGold, UWhite, UCloth, UCloth },
                legs = new Color[] { UCloth, UCloth, UGold, UGold, UNearBlack, UCloth, UCloth },
            };
            USailorJacket = new CampUniform
            {
                who = "a sailor (navy)",
                hips = "Chr_Hips_Male_14",
                copies = new string[] { "sailor jacket", "plain upper sleeve R", "plain upper sleeve L", "plain lower sleeve R", "plain lower sleeve L", "sailor leg R", "sailor leg L" },
                pieces = new string[] { "neckerchief" },
                coat = new Color[] { UNavySun, UWhite, UBrown, UGold, UCloth, UNavySun, UTan },
                hipsCols = new Color[] { UNavySun, UWhite, UGold, UGold, UGreyWhite, UBrown, UTan },
                legs = new Color[] { UCloth, UCloth, UGold, UGold, UTan, UTan, UNavySun },
            };
            // In TowerSlotSettings below, each row holds seven strings in the order its comment
            // gives, and every default lies inside its own range. For example, 1232 falls within
            // 1200 to 1399 and 232 within 210 to 251. The new range and the old range don't
            // overlap.
            _uMeshes = new Dictionary<string, Mesh>();

            // key, title, field label, default number, description, lowest, highest
            TowerSlotSettings = new string[][]
            {
                new string[] { "hb", "For sale", "Save number (new)", "1232", "Happy Bay's Martello tower", "1200", "1399" },
                new string[] { "dk", "Dalkey Island tower", "Save number (new)", "1217", "Tower 2 on Tamarack's knoll", "1200", "1399" },
                new string[] { "t3", "Tamarack Tower 3", "Save number", "1253", "Tower 3 on Maiden Rock", "1200", "1399" },
                new string[] { "hb.old", "For sale", "Save number", "232", "Happy Bay's Martello tower (its number before 15 Nov 2026)", "210", "251" },
                new string[] { "dk.old", "Dalkey Island tower", "Save number", "217", "Tower 2 on Tamarack's knoll (its number before 15 Nov 2026)", "210", "251" },
            };
        }

        private sealed class DkLarch
        {
            public float x;
            public float z;
            public float h;
            public float rank;
            public float turn;
            public float yaw;
            public float g;
            public char kind;
            public int seed;
        }

        private sealed class DkWoodLod
        {
            public Mesh mesh;
            public Vector2[] uv;
            public Vector2[] baseUv;
            public int[] start;
            public int[] count;
            public bool[] top;
        }

        private sealed class DkWoodBlock
        {
            public int[] stage;
            public LODGroup lg;
            public List<DkLarch> trees = new List<DkLarch>();
            /// <summary>
            /// This has exactly two slots, and both start null until filled.
            /// </summary>
            public DkWoodLod[] lod = new DkWoodLod[2];
        }

        /// <summary>
        /// These are parallel vertex lists: v, n and uv must grow together. Each entry in t is an
        /// index into v. The fields are readonly, but the lists' contents can still change.
        /// </summary>
        private sealed class DkStems
        {
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector3> n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();
        }

        private class LhLit
        {
            public bool fire;
            public Light lampLight;
            public Light haloLight;
            public LightHalo haloLh;
            public Material lampMat;
            public ParticleSystem coalFire;
            public ParticleSystem flame;
            public Transform glow;
            public Transform glowAnchor;
            public Material glowMat;
            public Color glowCol;
            public Renderer glowR;
            public Vector3 glowAt;
            public Vector3 glowScale;
            public Transform beamPivot;
            public Mesh beamMesh;
            public MeshRenderer beamR;
            public Transform flash;
            public Material flashMat;
            public Vector3 flashScale;
            public Light[] spots;
            public float glowDiam = 1f;
            public float flashDiam = 1f;
            public float beamLit = -1f;
        }

        /// <summary>
        /// LhOp is a struct, so reading one from an array or list gives a copy. Setting a field on
        /// that copy leaves the stored value unchanged.
        /// </summary>
        private struct LhOp
        {
            public float a;
            public float w;
            public float y0;
            public float y1;
            public bool sill;
            public bool glass;

            public LhOp(float a, float w, float y0, float y1, bool sill, bool glass)
            {
                this.a = a;
                this.w = w;
                this.y0 = y0;
                this.y1 = y1;
                this.sill = sill;
                this.glass = glass;
            }
        }

        private sealed class LhTplInfo
        {
            public Vector3 A;
            public float L;
            public float H;
            public float yMin;
            public float back;
            public bool axX;
            public bool offAxis;
            public int sgn;
            /// <summary>
            /// This starts as identity because default(Quaternion) is all zeros, which is not a
            /// valid rotation in Unity.
            /// </summary>
            public Quaternion align = Quaternion.identity;
        }

        private static class LhFl
        {
            public const float STEP = 0.2f;
            public const float DA = 5.25f;
            public const float WIDE = 0.85f;
            public const float BOARD = 0.05f;
            public const float JD = 0.22f;
            public const float JW = 0.07f;
            public const float TW = 0.06f;
            public const float BOSS = 0.45f;
            public const int HEAD_FROM = 8;
            /// <summary>
            /// Y and A are paired by index, three each, so they must keep the same length. The Y
            /// heights are 4.2 apart.
            /// </summary>
            public static readonly float[] Y = new float[] { 4.2f, 8.4f, 12.6f };
            public static readonly float[] A = new float[] { 170f, 300f, 70f };
        }

        private class SurfSlot
        {
            public GameObject go;
            public ParticleSystem foam;
            public ParticleSystem spray;
            public float beat;
            public float period;
            public float nextWash;
            public int head = -1;
        }

        private sealed class CabCut
        {
            public int wall;
            public float a0;
            public float a1;
            public float y0;
            public float y1;
        }

        /// <summary>
        /// One building's meshes, one per material, with what they are built into: the frame, the
        /// layers for solid parts and for buttons, the prefix of its leaf groups ("lh.1.",
        /// "lh.2.", "camp.store."), the list that keeps any mesh made outside LhObj (null for the
        /// lighthouses, the camp's own list for a cabin), the count of dressed stones laid and the
        /// lines of the build's report. The meshes made with col feed it as well (LhNewSet).
        /// </summary>
        internal sealed class LhSet
        {
            public Transform frame;
            public int layer;
            public int btn;
            public string gp;
            public List<UnityEngine.Object> own;
            public int stones;
            public readonly List<string> said = new List<string>();
            public LhMesh col, stone, stoneV, boards, boardsV, wood, woodV, copper, copperV, tiles, iron, soot;
            public LhMesh lglass, wglass, treadCol, rampCol, ext, plaster, brick, ashlar, green, greenF;
            public LhMesh dark, darkV, hearth, ceil, brickSoot, mortar, floorB, joist, gal;
            public LhMesh[] arch;
        }

        /// <summary>
        /// A mesh in the making: v, n and uv hold one entry per vertex and t three indices per
        /// triangle. Every face is wound so that it shows on the side its normal names, whichever
        /// way its points were listed. Without UVs of their own, faces take them from their plane:
        /// metres over the tile sizes tu (across) and tv (up the face, or along the grain). A mesh
        /// made with col adds every face it takes to col too, so col grows into one collider.
        /// </summary>
        internal class LhMesh
        {
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector3> n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();
            private readonly float _tu;
            private readonly float _tv;
            private readonly LhMesh _col;

            public LhMesh() : this(1f, 1f, null) { }
            public LhMesh(float tu) : this(tu, tu, null) { }
            public LhMesh(float tu, LhMesh col) : this(tu, tu, col) { }
            public LhMesh(float tu, float tv) : this(tu, tv, null) { }
            public LhMesh(float tu, float tv, LhMesh col)
            {
                _tu = tu;
                _tv = tv;
                _col = col;
            }

            public int Tris => t.Count / 3;

            /// <summary>
            /// Where p lies in the plane facing n, in metres: across the face and up it. Upright
            /// faces run u to the right as seen from the front and v up; level ones run u along x
            /// and v along z.
            /// </summary>
            public static Vector2 Proj(Vector3 p, Vector3 n)
            {
                Vector3 a, b;
                Axes(n, out a, out b);
                return new Vector2(Vector3.Dot(p, a), Vector3.Dot(p, b));
            }

            private static void Axes(Vector3 n, out Vector3 a, out Vector3 b)
            {
                n = n.normalized;
                if (Mathf.Abs(n.y) > 0.99f) { a = Vector3.right; b = Vector3.forward; return; }
                a = Vector3.Cross(n, Vector3.up).normalized;
                b = Vector3.Cross(a, n).normalized;
            }

            /// <summary>
            /// One flat face: its points go round a convex outline. Null normals give every point
            /// faceN; null uvs project the points on the face's plane. A face with no area is
            /// dropped.
            /// </summary>
            public void Poly(Vector3[] pts, Vector3[] normals, Vector2[] uvs, Vector3 faceN)
            {
                if (pts == null || pts.Length < 3) return;
                if (uvs == null)
                {
                    uvs = new Vector2[pts.Length];
                    for (int i = 0; i < pts.Length; i++)
                    {
                        Vector2 pr = Proj(pts[i], faceN);
                        uvs[i] = new Vector2(pr.x / _tu, pr.y / _tv);
                    }
                }
                if (Fan(v, n, uv, t, pts, normals, uvs, faceN) && _col != null) _col.Poly(pts, normals, null, faceN);
            }

            /// <summary>
            /// Adds one flat face to parallel lists, its points fanned from the first. The fan is
            /// wound so the face shows on faceN's side: Unity shows a face whose points go
            /// clockwise as seen, and Newell's sum of the edges' cross products then points at the
            /// viewer. False, and nothing added, for a face with no area; slivers inside the fan
            /// (a corner given twice) are left out.
            /// </summary>
            internal static bool Fan(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t,
                                     Vector3[] pts, Vector3[] normals, Vector2[] uvs, Vector3 faceN)
            {
                Vector3 w = Vector3.zero;
                for (int i = 0; i < pts.Length; i++) w += Vector3.Cross(pts[i], pts[(i + 1) % pts.Length]);
                if (w.sqrMagnitude < 1e-14f) return false;
                bool flip = Vector3.Dot(w, faceN) < 0f;
                Vector3 fn = faceN.normalized;
                int b0 = v.Count;
                for (int i = 0; i < pts.Length; i++)
                {
                    v.Add(pts[i]);
                    n.Add(normals != null && i < normals.Length ? normals[i] : fn);
                    uv.Add(uvs[i]);
                }
                for (int i = 1; i + 1 < pts.Length; i++)
                {
                    if (Vector3.Cross(pts[i] - pts[0], pts[i + 1] - pts[0]).sqrMagnitude < 1e-14f) continue;
                    t.Add(b0);
                    t.Add(b0 + (flip ? i + 1 : i));
                    t.Add(b0 + (flip ? i : i + 1));
                }
                return true;
            }

            public void Flat(Vector3 faceN, Vector3[] pts) { Poly(pts, null, null, faceN); }

            // Seen from both sides: glass, a sail of cloth.
            public void Both(Vector3 faceN, Vector3[] pts)
            {
                Flat(faceN, pts);
                Flat(-faceN, pts);
            }

            public void Box(Vector3 min, Vector3 max)
            {
                Vector3 h = (max - min) * 0.5f;
                OBox((min + max) * 0.5f, new Vector3(h.x, 0f, 0f), new Vector3(0f, h.y, 0f), new Vector3(0f, 0f, h.z));
            }

            /// <summary>
            /// A box round c with half-edges ha, hb and hc, which need not be square to each other.
            /// Each face looks out along the half-edge it sits on; a zero half-edge gives a sheet
            /// seen from both sides.
            /// </summary>
            public void OBox(Vector3 c, Vector3 ha, Vector3 hb, Vector3 hc)
            {
                Vector3[] e = { ha, hb, hc };
                for (int k = 0; k < 3; k++)
                {
                    Vector3 A = e[k], B = e[(k + 1) % 3], C = e[(k + 2) % 3];
                    Vector3 fn = Vector3.Cross(B, C).normalized;
                    if (Vector3.Dot(fn, A) < 0f) fn = -fn;
                    foreach (float s in new[] { 1f, -1f })
                    {
                        Vector3 f = c + A * s;
                        Flat(fn * s, new[] { f - B - C, f + B - C, f + B + C, f - B + C });
                    }
                }
            }

            public void Cyl(Vector3 a, Vector3 b, float r, int sides) { Cone(a, b, r, r, sides, true); }

            /// <summary>
            /// A round shaft from a (radius r0) to b (radius r1), smooth round its sides; cap closes
            /// each end that has a radius. u runs round it in metres of its girth, v along it.
            /// </summary>
            public void Cone(Vector3 a, Vector3 b, float r0, float r1, int sides, bool cap)
            {
                Vector3 d = b - a;
                float len = d.magnitude;
                if (len < 1e-6f || sides < 3) return;
                Vector3 ax = d / len;
                Vector3 p = Vector3.Cross(ax, Mathf.Abs(ax.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 q = Vector3.Cross(ax, p);
                var ring0 = new Vector3[sides];
                var ring1 = new Vector3[sides];
                var rad = new Vector3[sides + 1];
                for (int i = 0; i <= sides; i++)
                {
                    float ang = i * Mathf.PI * 2f / sides;
                    rad[i] = p * Mathf.Cos(ang) + q * Mathf.Sin(ang);
                    if (i < sides) { ring0[i] = a + rad[i] * r0; ring1[i] = b + rad[i] * r1; }
                }
                // The side's normal leans along the axis as far as the shaft narrows.
                float lean = (r0 - r1) / len;
                float girth = Mathf.PI * (r0 + r1) / sides;
                float v0 = Vector3.Dot(a, ax) / _tv, v1 = v0 + len / _tv;
                for (int i = 0; i < sides; i++)
                {
                    Vector3 n0 = (rad[i] + ax * lean).normalized, n1 = (rad[i + 1] + ax * lean).normalized;
                    Vector3 a1 = i + 1 < sides ? ring0[i + 1] : ring0[0], b1 = i + 1 < sides ? ring1[i + 1] : ring1[0];
                    float u0 = i * girth / _tu, u1 = (i + 1) * girth / _tu;
                    Poly(new[] { ring0[i], a1, b1, ring1[i] }, new[] { n0, n1, n1, n0 },
                        new[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1) },
                        (rad[i] + rad[i + 1]).normalized);
                }
                if (!cap) return;
                if (r0 > 0f) Flat(-ax, ring0);
                if (r1 > 0f) Flat(ax, ring1);
            }

            public void Beam(Vector3 a, Vector3 b, Vector3 hu, Vector3 hv) { Timber(a, b, hu, hv, 0f); }

            /// <summary>
            /// A squared timber from a to b, hu and hv its half-sizes across. Its grain runs along
            /// it in v; uOff moves each piece to its own stretch of the wood across.
            /// </summary>
            public void Timber(Vector3 a, Vector3 b, Vector3 hu, Vector3 hv, float uOff)
            {
                Vector3 d = b - a;
                float len = d.magnitude;
                if (len < 1e-6f) return;
                Vector3 ax = d / len;
                float v0 = Vector3.Dot(a, ax) / _tv, v1 = v0 + len / _tv;
                // the four long faces: each looks along one half-size and spans the other
                foreach (Vector3[] pair in new[] { new[] { hu, hv }, new[] { hv, hu } })
                    foreach (float s in new[] { 1f, -1f })
                    {
                        Vector3 o = pair[0] * s, w = pair[1];
                        Vector3 fn = Vector3.Cross(ax, w).normalized;
                        if (Vector3.Dot(fn, pair[0]) < 0f) fn = -fn;
                        fn *= s;
                        float wl = w.magnitude / _tu;
                        Poly(new[] { a + o - w, a + o + w, b + o + w, b + o - w }, null,
                            new[] { new Vector2(uOff - wl, v0), new Vector2(uOff + wl, v0), new Vector2(uOff + wl, v1), new Vector2(uOff - wl, v1) },
                            fn);
                    }
                // the two ends, end grain
                Flat(-ax, new[] { a - hu - hv, a + hu - hv, a + hu + hv, a - hu + hv });
                Flat(ax, new[] { b - hu - hv, b + hu - hv, b + hu + hv, b - hu + hv });
            }

            /// <summary>
            /// A board: pts its face, looking along n, the board thick behind it. The grain runs
            /// along `along` (in v); idx gives each board its own stretch of the wood across and
            /// off shifts it along, so no two boards side by side match.
            /// </summary>
            public void Board(Vector3[] pts, Vector3 n, float thick, Vector3 along, int idx, float off)
            {
                if (pts == null || pts.Length < 3) return;
                Vector3 fn = n.normalized;
                Vector3 g = (along - fn * Vector3.Dot(along, fn)).normalized;
                Vector3 x = Vector3.Cross(fn, g);
                // the golden ratio spreads the boards' stretches evenly over the texture
                float u0 = Mathf.Repeat(idx * 0.618034f, 1f);
                System.Func<Vector3, Vector2> UV = p => new Vector2(Vector3.Dot(p, x) / _tu + u0, Vector3.Dot(p, g) / _tv + off);
                int m = pts.Length;
                var back = new Vector3[m];
                var uvF = new Vector2[m];
                var uvB = new Vector2[m];
                Vector3 mid = Vector3.zero;
                for (int i = 0; i < m; i++)
                {
                    back[i] = pts[i] - fn * thick;
                    uvF[i] = UV(pts[i]);
                    uvB[i] = UV(back[i]);
                    mid += pts[i] / m;
                }
                Poly(pts, null, uvF, fn);
                Poly(back, null, uvB, -fn);
                for (int i = 0; i < m; i++)
                {
                    Vector3 p0 = pts[i], p1 = pts[(i + 1) % m];
                    Vector3 en = Vector3.Cross(p1 - p0, fn).normalized;
                    if (Vector3.Dot(en, (p0 + p1) * 0.5f - mid) < 0f) en = -en;
                    Poly(new[] { p0, p1, back[(i + 1) % m], back[i] }, null, null, en);
                }
            }

            public Mesh ToMesh(string name) { return Build(name, v, n, uv, t); }

            /// <summary>
            /// A mesh from parallel vertex lists, with 32-bit indices past 65000 vertices and the
            /// tangents the game's normal-mapped materials need.
            /// </summary>
            internal static Mesh Build(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
            {
                var m = new Mesh { name = name };
                if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(v);
                m.SetNormals(n);
                m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                m.RecalculateBounds();
                m.RecalculateTangents();
                return m;
            }
        }

        /// <summary>
        /// A stone the turf holds (dalkey_rocks.txt, or laid by the camp): a slab or a block, L
        /// long, W wide and H high, turned yaw degrees, bury (0 to 0.9) of it sunk, its shape from
        /// seed.
        /// </summary>
        internal sealed class DkStone
        {
            public bool slab;
            public float x;
            public float z;
            public float L;
            public float W;
            public float H;
            public float yaw;
            public float bury;
            public int seed;

            /// <summary>
            /// The radius of its footprint, half its longer side: the stone mesh reaches half its
            /// length and width either way of its middle.
            /// </summary>
            public float Rad => 0.5f * Mathf.Max(L, W);
        }

        /// <summary>
        /// A ground piece beyond the island's plain (dalkey_info.txt "piece"): its corner (x0, z0),
        /// its size (sx, sz) and the paint file it is drawn from.
        /// </summary>
        internal sealed class DkPiece
        {
            public string name;
            public string file;
            public float x0;
            public float z0;
            public float sx;
            public float sz;
        }

        /// <summary>
        /// A uniform for the camp's people: our copies that take over parts of his (copies), the
        /// pieces built beside them (pieces), the game's parts swapped in (torso, hips, legs; null
        /// leaves his own), and the seven colours of the coat, the skirts and breeches, and the
        /// legs, each in the order of Slots.
        /// </summary>
        internal sealed class CampUniform
        {
            /// <summary>
            /// The game's character paint's colour slots, in the order every colour array keeps:
            /// cloth, trim, the two metals, the two leathers, dark metal.
            /// </summary>
            public static readonly string[] Slots =
            {
                "_Color_Primary", "_Color_Secondary", "_Color_Metal_Primary", "_Color_Metal_Secondary",
                "_Color_Leather_Primary", "_Color_Leather_Secondary", "_Color_Metal_Dark",
            };

            public string who;
            public string torso;
            public string hips;
            public string legRight;
            public string legLeft;
            public string[] copies;
            public string[] pieces;
            public Color[] coat;
            public Color[] hipsCols;
            public Color[] legs;
        }

        /// <summary>
        /// One planned part of a uniform: its data, its mesh, his bones it rides, its root bone,
        /// and the part of his it takes over (null for a piece built beside his torso).
        /// </summary>
        internal sealed class UStep
        {
            public UniformData.Part d;
            public Mesh mesh;
            public Transform[] bones;
            public Transform root;
            public SkinnedMeshRenderer r;
        }

        internal sealed partial class CampMb
        {
            /// <summary>
            /// This list is static, so every CampMb shares it. It is null until it is assigned
            /// somewhere.
            /// </summary>
            internal static List<UnityEngine.Object> Own;

            private readonly float _tile;
            private readonly float _tileV;
            private readonly bool _turned;
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector3> _n = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _t = new List<int>();

            /// <summary>
            /// One tile size is used for both directions, without the swap.
            /// </summary>
            public CampMb(float tileMetres)
            {
                _tile = tileMetres;
                _tileV = tileMetres;
                _turned = false;
            }

            public CampMb(float tileU, float tileV, bool turned)
            {
                _tile = tileU;
                _tileV = tileV;
                _turned = turned;
            }

            /// <summary>
            /// This projects p onto u and v, then divides by the tile sizes. With along 3, across 1
            /// and both tiles 2, the result is (1.5, 0.5), or (0.5, 1.5) when turned. u and v are
            /// not normalised here, so axes that are not unit length stretch the texture. A tile of
            /// 0 gives infinity or NaN rather than an exception.
            /// </summary>
            private Vector2 Uv(Vector3 p, Vector3 u, Vector3 v)
            {
                return UvAt(Vector3.Dot(p, u), Vector3.Dot(p, v));
            }

            /// <summary>
            /// This is the number of vertices added so far, which is also the index the next added
            /// vertex will get.
            /// </summary>
            public int Count => _v.Count;

            /// <summary>
            /// The texture place of a point `along` metres with the grain and `across` metres over
            /// it, turned and tiled as this builder's wood is.
            /// </summary>
            private Vector2 UvAt(float along, float across)
            {
                Vector2 flat = _turned ? new Vector2(across, along) : new Vector2(along, across);
                return new Vector2(flat.x / _tile, flat.y / _tileV);
            }

            private static Vector3 Axis(int i) { return i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward; }

            // One face of this builder's, wound to show on n's side (LhMesh.Fan).
            private void Add(Vector3[] pts, Vector3[] normals, Vector2[] uvs, Vector3 n)
            {
                if (pts != null && pts.Length >= 3) LhMesh.Fan(_v, _n, _uv, _t, pts, normals, uvs, n);
            }

            /// <summary>
            /// A flat outline facing n, its texture laid with the grain along u and across it
            /// along v.
            /// </summary>
            public void Poly(Vector3[] pts, Vector3 n, Vector3 u, Vector3 v)
            {
                if (pts == null || pts.Length < 3) return;
                var uvs = new Vector2[pts.Length];
                for (int i = 0; i < pts.Length; i++) uvs[i] = Uv(pts[i], u, v);
                Add(pts, null, uvs, n);
            }

            public void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, Vector3 u, Vector3 v)
            {
                Poly(new[] { a, b, c, d }, n, u, v);
            }

            /// <summary>
            /// A quad (a, b, c, d) facing n whose texture is laid about `centre`: the cap of a
            /// turned shape, a slice from its axis out to the rim (c and d both the centre).
            /// </summary>
            public void PatchQ(Vector3 centre, Vector3 a, Vector3 b, Vector3 n, Vector3 c, Vector3 d)
            {
                Vector3 nn = n.normalized;
                Vector3 u = Vector3.Cross(nn, Mathf.Abs(nn.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
                Vector3 v = Vector3.Cross(u, nn).normalized;
                Vector3[] pts = { a, b, c, d };
                var uvs = new Vector2[4];
                for (int i = 0; i < 4; i++) uvs[i] = Uv(pts[i] - centre, u, v);
                Add(pts, null, uvs, n);
            }

            // A box between two corners, square to the axes. Box lays every face's texture the
            // same way whatever its shape; Timber runs the grain along its longest side, BoxLong
            // along its longer level side (a table top, a bench).
            public void Box(Vector3 lo, Vector3 hi) { Block(lo, hi, -1); }

            public void Timber(Vector3 lo, Vector3 hi)
            {
                Vector3 s = hi - lo;
                float x = Mathf.Abs(s.x), y = Mathf.Abs(s.y), z = Mathf.Abs(s.z);
                Block(lo, hi, y >= x && y >= z ? 1 : x >= z ? 0 : 2);
            }

            public void BoxLong(Vector3 lo, Vector3 hi)
            {
                Vector3 s = hi - lo;
                Block(lo, hi, Mathf.Abs(s.x) >= Mathf.Abs(s.z) ? 0 : 2);
            }

            /// <summary>
            /// The six faces of a box. grain is the axis (0 x, 1 y, 2 z) the texture's along runs
            /// on, wherever a face holds it; on the ends, and on every face when grain is -1, a
            /// level face runs along x and an upright one along its level side. A side of no
            /// thickness leaves a sheet seen from both faces.
            /// </summary>
            private void Block(Vector3 lo, Vector3 hi, int grain)
            {
                Vector3 a = Vector3.Min(lo, hi), b = Vector3.Max(lo, hi);
                Vector3 c = (a + b) * 0.5f, h = (b - a) * 0.5f;
                for (int ax = 0; ax < 3; ax++)
                {
                    int uAx = grain >= 0 && grain != ax ? grain : (ax == 0 ? 2 : 0);
                    int vAx = 3 - ax - uAx;
                    Vector3 B = Axis(uAx) * h[uAx], C = Axis(vAx) * h[vAx];
                    foreach (float s in new[] { 1f, -1f })
                    {
                        Vector3 f = c + Axis(ax) * (h[ax] * s);
                        Poly(new[] { f - B - C, f + B - C, f + B + C, f - B + C }, Axis(ax) * s, Axis(uAx), Axis(vAx));
                    }
                }
            }

            /// <summary>
            /// A round log from a to b of radius r, smooth round its `sides` faces, the bark along
            /// it. Its two ends go to `ends` with their rings centred (the ring picture is clamped
            /// at its edge), or, with no ends given, to this builder's own wood.
            /// </summary>
            public void Log(Vector3 a, Vector3 b, float r, int sides, CampMb ends)
            {
                Vector3 d = b - a;
                float len = d.magnitude;
                if (len < 1e-6f || r <= 0f || sides < 3) return;
                Vector3 ax = d / len;
                Vector3 p = Vector3.Cross(ax, Mathf.Abs(ax.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 q = Vector3.Cross(ax, p);
                // Measured from the origin along the axis, so logs on one line share their bark.
                float s0 = Vector3.Dot(a, ax), s1 = s0 + len, arc = 2f * Mathf.PI * r / sides;
                var rad = new Vector3[sides + 1];
                for (int i = 0; i <= sides; i++)
                {
                    float ang = (i % sides) * Mathf.PI * 2f / sides;
                    rad[i] = p * Mathf.Cos(ang) + q * Mathf.Sin(ang);
                }
                for (int i = 0; i < sides; i++)
                {
                    Vector3 r0 = rad[i], r1 = rad[i + 1];
                    Add(new[] { a + r0 * r, a + r1 * r, b + r1 * r, b + r0 * r }, new[] { r0, r1, r1, r0 },
                        new[] { UvAt(s0, i * arc), UvAt(s0, (i + 1) * arc), UvAt(s1, (i + 1) * arc), UvAt(s1, i * arc) },
                        (r0 + r1).normalized);
                }
                CampMb cap = ends ?? this;
                cap.LogEnd(a, -ax, p, q, rad, r, ends != null);
                cap.LogEnd(b, ax, p, q, rad, r, ends != null);
            }

            private void LogEnd(Vector3 o, Vector3 n, Vector3 p, Vector3 q, Vector3[] rad, float r, bool rings)
            {
                int m = rad.Length - 1;
                var pts = new Vector3[m];
                var uvs = new Vector2[m];
                for (int i = 0; i < m; i++)
                {
                    pts[i] = o + rad[i] * r;
                    uvs[i] = rings ? new Vector2(0.5f + 0.5f * Vector3.Dot(rad[i], p), 0.5f + 0.5f * Vector3.Dot(rad[i], q)) : Uv(pts[i], p, q);
                }
                Add(pts, null, uvs, n);
            }

            /// <summary>
            /// A flat sheet on the quad (a, b, c, d), standing `thick` above it on its upper side
            /// (roof boards over the roof line), the grain from a towards d.
            /// </summary>
            public void Sheet(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float thick)
            {
                Vector3[] lo = { a, b, c, d };
                Vector3 w = Vector3.zero;
                for (int i = 0; i < 4; i++) w += Vector3.Cross(lo[i], lo[(i + 1) % 4]);
                if (w.sqrMagnitude < 1e-14f) return;
                Vector3 n = w.normalized;
                if (n.y < 0f) n = -n;
                // the grain up the slope, from the eave (a, b) to the ridge (d, c)
                Vector3 u = (d - a).normalized;
                Vector3 v = (b - a) - u * Vector3.Dot(b - a, u);
                v = v.sqrMagnitude > 1e-12f ? v.normalized : Vector3.Cross(n, u);
                var hi = new Vector3[4];
                Vector3 mid = Vector3.zero;
                for (int i = 0; i < 4; i++) { hi[i] = lo[i] + n * thick; mid += lo[i] * 0.25f; }
                Poly(hi, n, u, v);
                Poly(lo, -n, u, v);
                for (int i = 0; i < 4; i++)
                {
                    Vector3 e0 = lo[i], e1 = lo[(i + 1) % 4];
                    Vector3 en = Vector3.Cross(e1 - e0, n).normalized;
                    if (Vector3.Dot(en, (e0 + e1) * 0.5f - mid) < 0f) en = -en;
                    Poly(new[] { e0, e1, hi[(i + 1) % 4], hi[i] }, en, (e1 - e0).normalized, n);
                }
            }

            /// <summary>
            /// The mesh of everything added so far, kept in Own when that list is set (the camp's
            /// own things, destroyed with it).
            /// </summary>
            public Mesh Mesh(string name)
            {
                Mesh m = LhMesh.Build(name, _v, _n, _uv, _t);
                if (Own != null) Own.Add(m);
                return m;
            }

            /// <summary>
            /// The mesh put into the scene under parent, drawn in m. Null when nothing was added or
            /// there is no material.
            /// </summary>
            public GameObject Make(Transform parent, string name, Material m)
            {
                if (_t.Count == 0 || m == null) return null;
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = Mesh("tamarack camp " + name);
                go.AddComponent<MeshRenderer>().sharedMaterial = m;
                return go;
            }
        }
    }
}
