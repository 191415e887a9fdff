namespace TamarackIsland {
  internal static partial class UniformData {
    /// <summary>
    /// Fields stay null or zero until they are set.
    /// </summary>
    internal sealed class Part {
      public string Name, Game, Kind, Root, Said;
      /// <summary>
      /// Mesh streams are kept here as encoded strings.
      /// </summary>
      public string Positions, Normals, Uvs, Triangles, BoneIndex, BoneWeight;
      public int Vertices, GameVertices;
      public string Bindposes;
      public string[] Bones;
      public float[] Bounds;
    }
  }
}
