using System;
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

    // A part whose mesh streams are missing art: a blank placeholder in the form UniformMesh reads
    // and UniformKeyCheck checks - three places with zero streams, one triangle, each bone's bind
    // pose the identity, every place wholly on the first bone, rooted at the hips, made from a game
    // part of as many places on the same bones.
    static Part Blank(string name, string game, string kind, params string[] bones) {
      const int n = 3;
      float[] weights = new float[4 * n], binds = new float[16 * bones.Length];
      for (int k = 0; k < n; k++) weights[4 * k] = 1f;
      for (int b = 0; b < bones.Length; b++)
        binds[16 * b] = binds[16 * b + 5] = binds[16 * b + 10] = binds[16 * b + 15] = 1f;
      Func<float[], string> pack = f => { var bytes = new byte[4 * f.Length]; Buffer.BlockCopy(f, 0, bytes, 0, bytes.Length); return Convert.ToBase64String(bytes); };
      return new Part(name, Vector3.zero, Vector3.zero, true) {
        Game = game, Kind = kind, Root = "Hips", Bones = bones, Vertices = n, GameVertices = n,
        Positions = pack(new float[3 * n]), Normals = pack(new float[3 * n]), Uvs = pack(new float[2 * n]),
        BoneWeight = pack(weights), BoneIndex = Convert.ToBase64String(new byte[4 * n]), Bindposes = pack(binds),
        Triangles = Convert.ToBase64String(new byte[] { 0, 0, 1, 0, 2, 0 }), Bounds = new float[6]
      };
    }
  }
}
