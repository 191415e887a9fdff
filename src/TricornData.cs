using System;

namespace TamarackIsland
{
    internal static class TricornData
    {
        // The tricorn's packed mesh streams are missing art: blank placeholders of the sizes the
        // decoder reads (1276 places: 3, 3 and 2 floats each; one flat triangle per part).
        internal static readonly string Positions = Convert.ToBase64String(new byte[4 * 3 * 1276]);
        internal static readonly string Normals = Positions;
        internal static readonly string Uvs = Convert.ToBase64String(new byte[4 * 2 * 1276]);
        internal static readonly string Part0 = Convert.ToBase64String(new byte[2 * 3]);
        internal static readonly string Part1 = Part0, Part2 = Part0, Part3 = Part0;
    }
}
