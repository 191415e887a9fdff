// Stand-in for Unity (UnityEngine): terrains: heights, alphamaps, layers, detail layers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Terrain : Behaviour { }
    public class TerrainData : Object { }
    public class TerrainLayer : Object { }
    public class TerrainCollider : Collider { }
}
