using UnityEngine;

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
      // Where the part sits on the figure and its size (UniformData.cs's table).
      public Vector3 Offset, Size;
      public bool On;

      public Part(string name, Vector3 offset, Vector3 size, bool on) {
        Name = name; Offset = offset; Size = size; On = on;
      }
    }
  }
}
