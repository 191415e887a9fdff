using System;

namespace TamarackIsland
{
    internal static partial class CoatData
    {
        internal const int Vertices = 2755;
        internal const float ScaleAcross = 0.374f;
        internal const float ScaleDepth = 0.321f;
        internal const float SkirtScale = 0.536f;
        /// <summary>
        /// Heights descend from Collar through ShoulderTop, Armpit and Wrist down to Hem.
        /// </summary>
        internal const float Collar = 156.9f;
        internal const float ShoulderTop = 148.6f;
        internal const float Armpit = 128.6f;
        internal const float Hem = 49.2f;
        internal const float Wrist = 80f;
        internal const float PushMax = 7.2f;
        /// <summary>
        /// Pushed is a smaller count than Vertices: 1020 against 2755.
        /// </summary>
        internal const int Pushed = 1020;

        internal const int Places = 2397;
        internal const float ShoulderIn = 0.05f, WaistOut = 0.045f;

        internal const float HungWidth = 0.547f, HungDepth = 0.333f, HungHeight = 1.068f;

        internal const int ItemVertices = 223;

        // The coat's packed mesh streams are missing art: blank placeholders of the sizes the
        // decoders check (3 x Vertices floats, 2 x Vertices floats, one flat triangle).
        internal static readonly string HungPositions = Convert.ToBase64String(new byte[4 * 3 * Vertices]);
        internal static readonly string HungNormals = HungPositions;
        internal static readonly string Uvs = Convert.ToBase64String(new byte[4 * 2 * Vertices]);
        internal static readonly string Triangles = Convert.ToBase64String(new byte[2 * 3]);
        // The lieutenant's coat rides the game's one rig, as the captain's does.
        internal static readonly string[] BoneNames = (string[])CaptainData.BoneNames.Clone();
    }
}
