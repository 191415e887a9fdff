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
            TobProvisions = new int[] { 1, 6, 9, IslandIndex, 14, 16, 4, CampStandInIsland, 7, 25, 212, 224 };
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
                float along = Vector3.Dot(p, u);
                float across = Vector3.Dot(p, v);
                Vector2 flat = _turned ? new Vector2(across, along) : new Vector2(along, across);
                return new Vector2(flat.x / _tile, flat.y / _tileV);
            }

            /// <summary>
            /// This is the number of vertices added so far, which is also the index the next added
            /// vertex will get.
            /// </summary>
            public int Count => _v.Count;
        }
    }
}
