// Stand-in for Unity (UnityEngine): terrains: heights, alphamaps, layers, detail layers.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // A terrain stands at its transform's position, unturned and unscaled, and spans terrainData.size.
    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public float heightmapPixelError { get; set; } = 5f;
        public float basemapDistance { get; set; } = 1000f;
        public float detailObjectDistance { get; set; } = 80f;
        public float detailObjectDensity { get; set; } = 1f;
        public ShadowCastingMode shadowCastingMode { get; set; } = (ShadowCastingMode)2;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = (ReflectionProbeUsage)1;
        public bool drawInstanced { get; set; }
        public Material materialTemplate { get; set; }
        Terrain _left, _top, _right, _bottom;

        public Vector3 GetPosition() => transform.position;

        // The ground's height under a world point, measured from the terrain's own height (bilinear).
        public float SampleHeight(Vector3 worldPosition)
        {
            TerrainData d = terrainData;
            if (d == null) return 0f;
            Vector3 l = worldPosition - GetPosition(), s = d.size;
            return d.GetInterpolatedHeight(s.x > 0f ? l.x / s.x : 0f, s.z > 0f ? l.z / s.z : 0f);
        }

        /// <summary>
        /// The four neighbours are only stored, and nothing in this stub reads them. Unity uses
        /// them to match the terrains' edges and detail levels where they meet.
        /// </summary>
        public void SetNeighbors(Terrain left, Terrain top, Terrain right, Terrain bottom) { _left = left; _top = top; _right = right; _bottom = bottom; }
        // Nothing is drawn here, so there is nothing to push to the renderer.
        public void Flush() { }

        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            var go = new GameObject("Terrain");
            go.AddComponent<Terrain>().terrainData = assignTerrain;
            go.AddComponent<TerrainCollider>().terrainData = assignTerrain;
            return go;
        }
    }

    public class TerrainData : Object
    {
        int _hRes = 33, _aRes = 16;
        float[,] _h = new float[33, 33];
        float[,,] _a = NewAlpha(16, 1);
        TerrainLayer[] _layers = new TerrainLayer[0];

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public float wavingGrassAmount { get; set; } = 0.5f;
        public float wavingGrassSpeed { get; set; } = 0.5f;
        public float wavingGrassStrength { get; set; } = 0.5f;
        public Color wavingGrassTint { get; set; } = new Color(0.7f, 0.6f, 0.5f, 1f);
        public int detailResolution { get; private set; }
        public int detailResolutionPerPatch { get; private set; }

        // Setting the resolution clears the heights to 0.
        public int heightmapResolution
        {
            get => _hRes;
            // Any value from 2 to 4097 is kept as given, whereas Unity rounds the heightmap
            // resolution to a power of two plus one. For example, 100 stays 100 here.
            set { _hRes = Mathf.Clamp(value, 2, 4097); _h = new float[_hRes, _hRes]; }
        }

        // Heights from 0 to 1 (times size.y), indexed [y, x].
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var r = new float[height, width];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) r[y, x] = _h[yBase + y, xBase + x];
            return r;
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++)
                for (int x = 0; x < heights.GetLength(1); x++)
                {
                    int ty = yBase + y, tx = xBase + x;
                    if (ty >= 0 && ty < _hRes && tx >= 0 && tx < _hRes) _h[ty, tx] = Mathf.Clamp01(heights[y, x]);
                }
        }

        internal float Raw(int x, int y) => _h[Mathf.Clamp(y, 0, _hRes - 1), Mathf.Clamp(x, 0, _hRes - 1)];

        // The height in metres at (x, y) given as 0..1 of the size, bilinear between the samples.
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = Mathf.Clamp01(x) * (_hRes - 1), fy = Mathf.Clamp01(y) * (_hRes - 1);
            int x0 = Mathf.Min((int)fx, _hRes - 2), y0 = Mathf.Min((int)fy, _hRes - 2);
            float tx = fx - x0, ty = fy - y0;
            float a = Mathf.Lerp(Raw(x0, y0), Raw(x0 + 1, y0), tx), b = Mathf.Lerp(Raw(x0, y0 + 1), Raw(x0 + 1, y0 + 1), tx);
            return Mathf.Lerp(a, b, ty) * size.y;
        }

        // The surface's unit normal at (x, y) given as 0..1 of the size.
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float du = 1f / Mathf.Max(1, _hRes - 1);
            float hl = GetInterpolatedHeight(x - du, y), hr = GetInterpolatedHeight(x + du, y);
            float hd = GetInterpolatedHeight(x, y - du), hu = GetInterpolatedHeight(x, y + du);
            float sx = size.x * (Mathf.Clamp01(x + du) - Mathf.Clamp01(x - du)), sz = size.z * (Mathf.Clamp01(y + du) - Mathf.Clamp01(y - du));
            float gx = sx > 0f ? (hr - hl) / sx : 0f, gz = sz > 0f ? (hu - hd) / sz : 0f;
            return new Vector3(-gx, 1f, -gz).normalized;
        }

        static float[,,] NewAlpha(int res, int layers)
        {
            var a = new float[res, res, Math.Max(1, layers)];
            for (int y = 0; y < res; y++) for (int x = 0; x < res; x++) a[y, x, 0] = 1f;
            return a;
        }

        // Setting the resolution starts the maps afresh: all of the first layer.
        public int alphamapResolution
        {
            get => _aRes;
            set { _aRes = Mathf.Clamp(value, 1, 4096); _a = NewAlpha(_aRes, _layers.Length); }
        }
        public int alphamapWidth => _aRes;
        public int alphamapHeight => _aRes;

        // Setting the layers keeps the weights of the layers that stay.
        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])_layers.Clone();
            set
            {
                _layers = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0];
                int n = Math.Max(1, _layers.Length), old = _a.GetLength(2);
                if (n == old) return;
                var a = new float[_aRes, _aRes, n];
                for (int y = 0; y < _aRes; y++) for (int x = 0; x < _aRes; x++) for (int l = 0; l < Math.Min(n, old); l++) a[y, x, l] = _a[y, x, l];
                _a = a;
            }
        }

        // Weights indexed [y, x, layer].
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            int n = _a.GetLength(2);
            var r = new float[height, width, n];
            for (int j = 0; j < height; j++) for (int i = 0; i < width; i++) for (int l = 0; l < n; l++) r[j, i, l] = _a[y + j, x + i, l];
            return r;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            int n = Math.Min(map.GetLength(2), _a.GetLength(2));
            for (int j = 0; j < map.GetLength(0); j++)
                for (int i = 0; i < map.GetLength(1); i++)
                {
                    int ty = y + j, tx = x + i;
                    if (ty < 0 || ty >= _aRes || tx < 0 || tx >= _aRes) continue;
                    for (int l = 0; l < n; l++) _a[ty, tx, l] = map[j, i, l];
                }
        }

        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            this.detailResolution = Mathf.Clamp(detailResolution, 0, 4048);
            detailResolutionPerPatch = Mathf.Clamp(resolutionPerPatch, 8, 128);
            _detail.Clear();
        }

        // The grass and flower kinds, and per kind a density map of detailResolution squared ([y, x]).
        public DetailPrototype[] detailPrototypes { get; set; } = new DetailPrototype[0];
        readonly Dictionary<int, int[,]> _detail = new Dictionary<int, int[,]>();
        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
        {
            if (!_detail.TryGetValue(layer, out var map)) _detail[layer] = map = new int[detailResolution, detailResolution];
            for (int j = 0; j < details.GetLength(0); j++)
                for (int i = 0; i < details.GetLength(1); i++)
                    if (yBase + j < detailResolution && xBase + i < detailResolution) map[yBase + j, xBase + i] = details[j, i];
        }
    }

    public class DetailPrototype
    {
        public Texture2D prototypeTexture { get; set; }
        public GameObject prototype { get; set; }
    }

    public class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Texture2D normalMapTexture { get; set; }
        public Texture2D maskMapTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(1f, 1f);
        public Vector2 tileOffset { get; set; }
        public Color specular { get; set; }
        public float metallic { get; set; }
        public float smoothness { get; set; }
        public float normalScale { get; set; } = 1f;
    }

    // The terrain's heights as a solid seen from above: two triangles per heightmap cell.
    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        TerrainData Data => terrainData;
        Vector3 Origin => transform.position;

        internal override Bounds WorldBounds()
        {
            var b = new Bounds();
            b.SetMinMax(Origin, Origin + (Data != null ? Data.size : Vector3.zero));
            return b;
        }

        Vector3 Vertex(int x, int z, float dx, float dz)
            => Origin + new Vector3(x * dx, Data.Raw(x, z) * Data.size.y, z * dz);

        bool Cell(int x, int z, float dx, float dz, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 v00 = Vertex(x, z, dx, dz), v10 = Vertex(x + 1, z, dx, dz), v01 = Vertex(x, z + 1, dx, dz), v11 = Vertex(x + 1, z + 1, dx, dz);
            bool h1 = PhysicsShapes.RayTriangle(o, d, v00, v01, v11, out float t1, out Vector3 n1);
            bool h2 = PhysicsShapes.RayTriangle(o, d, v00, v11, v10, out float t2, out Vector3 n2);
            if (h1 && (!h2 || t1 <= t2)) { t = t1; n = n1; return true; }
            t = t2; n = n2; return h2;
        }

        // Walks the cells under the ray in order; the first cell that it meets holds the nearest hit.
        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            TerrainData td = Data;
            if (td == null) return false;
            Bounds b = WorldBounds();
            b.Expand(0.01f);
            if (!b.IntersectRay(new Ray(o, d), out float enter) || enter > max) return false;
            int res = td.heightmapResolution, cells = res - 1;
            float dx = td.size.x / cells, dz = td.size.z / cells;
            if (dx <= 0f || dz <= 0f) return false;
            Vector3 p = o + d * enter - Origin;
            int cx = Mathf.Clamp(Mathf.FloorToInt(p.x / dx), 0, cells - 1), cz = Mathf.Clamp(Mathf.FloorToInt(p.z / dz), 0, cells - 1);
            int sx = d.x > 0f ? 1 : -1, sz = d.z > 0f ? 1 : -1;
            float tdx = Mathf.Abs(d.x) > 1e-9f ? dx / Mathf.Abs(d.x) : float.PositiveInfinity;
            float tdz = Mathf.Abs(d.z) > 1e-9f ? dz / Mathf.Abs(d.z) : float.PositiveInfinity;
            float tmx = Mathf.Abs(d.x) > 1e-9f ? enter + ((cx + (sx > 0 ? 1 : 0)) * dx - p.x) / d.x : float.PositiveInfinity;
            float tmz = Mathf.Abs(d.z) > 1e-9f ? enter + ((cz + (sz > 0 ? 1 : 0)) * dz - p.z) / d.z : float.PositiveInfinity;
            for (int step = 0; step < 2 * res + 4; step++)
            {
                if (Cell(cx, cz, dx, dz, o, d, out t, out n)) return t <= max;
                if (tmx < tmz) { if (tmx > max) return false; cx += sx; tmx += tdx; }
                else { if (tmz > max) return false; cz += sz; tmz += tdz; }
                if (cx < 0 || cz < 0 || cx >= cells || cz >= cells) return false;
            }
            return false;
        }

        // A box meets the ground when some of the ground under its footprint stands above the box's bottom.
        internal override bool OverlapsBox(PhysicsBox box)
        {
            TerrainData td = Data;
            if (td == null) return false;
            Bounds a = box.Aabb();
            Vector3 o = Origin, s = td.size;
            if (a.max.x < o.x || a.min.x > o.x + s.x || a.max.z < o.z || a.min.z > o.z + s.z) return false;
            float bottom = a.min.y - o.y;
            int cells = td.heightmapResolution - 1;
            float dx = s.x / cells, dz = s.z / cells;
            Func<float, float, bool> above = (wx, wz) => td.GetInterpolatedHeight((wx - o.x) / s.x, (wz - o.z) / s.z) >= bottom;
            if (above(a.center.x, a.center.z) || above(a.min.x, a.min.z) || above(a.max.x, a.min.z) || above(a.min.x, a.max.z) || above(a.max.x, a.max.z)) return true;
            int x0 = Mathf.Clamp(Mathf.CeilToInt((a.min.x - o.x) / dx), 0, cells), x1 = Mathf.Clamp(Mathf.FloorToInt((a.max.x - o.x) / dx), 0, cells);
            int z0 = Mathf.Clamp(Mathf.CeilToInt((a.min.z - o.z) / dz), 0, cells), z1 = Mathf.Clamp(Mathf.FloorToInt((a.max.z - o.z) / dz), 0, cells);
            for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++) if (td.Raw(x, z) * s.y >= bottom) return true;
            return false;
        }

        // The point straight below or above on the ground.
        internal override Vector3 Closest(Vector3 p)
        {
            TerrainData td = Data;
            if (td == null) return p;
            Vector3 o = Origin, s = td.size;
            float h = o.y + td.GetInterpolatedHeight((p.x - o.x) / s.x, (p.z - o.z) / s.z);
            return p.y <= h ? p : new Vector3(p.x, h, p.z);
        }
    }
}
