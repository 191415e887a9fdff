/*
 * Holds the plugin's private data shapes and two helpers. Prop and ledger records carry gathered
 * meshes and goods, a constant table fixes measurements, and DockLamp keeps a set of lights and
 * flames. FarSight keeps a registry of LOD groups with switch distances in metres and turns each
 * distance into Unity's screen-relative height for the current camera field of view and quality
 * LOD bias. It reapplies those heights when either setting changes, polled from Tick.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// A mesh and submesh placed by a matrix with its materials; PropBag's loose list holds
        /// these for parts that go in whole rather than being joined.
        /// </summary>
        private struct PropPart { public Mesh mesh; public int sub; public Matrix4x4 m; public Material mat; public Material[] all; }
        private struct TcrFind { public int live; public int lostCount; public int stored; public ShipItem lost; public string lostWhy; public Vector3 lostAt; }
        private struct TentSite { public string why; public bool placed; public bool onDk; public Vector3 mid; public Quaternion turn; public float gLo; public float gHi; public float floor; public Transform island; public int idx; }
        /// <summary>
        /// Points at a shared TobGood object, so measurements stored on that good are seen through
        /// every entry holding it.
        /// </summary>
        private struct TobEntry { public int guide; public int group; public TobGood good; }
        /// <summary>
        /// The game's props gathered for one room: the readable parts per material, to be joined
        /// into one mesh each (join), the parts that cannot be joined and go in whole (loose), and
        /// the number of items put in (things).
        /// </summary>
        private sealed class PropBag
        {
            public readonly Dictionary<Material, List<CombineInstance>> join = new Dictionary<Material, List<CombineInstance>>();
            public readonly List<PropPart> loose = new List<PropPart>();
            public int things;
        }
        /// <summary>
        /// A good in the trade office's ledger: its item and good numbers, its ledger group (0
        /// what the office sells, 1 provisions, 2 stores), its name and prefab, and - measured once,
        /// the first time a bundle of it is laid in the yard - its size, the turn it lies at and
        /// the lift off the ground.
        /// </summary>
        internal sealed class TobGood
        {
            public int item;
            public int good;
            public int group;
            public bool sells;
            public string name;
            public GameObject prefab;
            public ShipItem proto;
            public bool measured;
            public Vector3 size;
            public Quaternion lay = Quaternion.identity;
            public float lift;
        }
        /// <summary>
        /// Compile-time constants are inlined wherever read, so changing one needs every reader
        /// rebuilt, not just this class.
        /// </summary>
        private static class LhK
        {
            public const float TR0 = 4.9f, TR1 = 3.2f, TTOP = 16.5f;
            public const float TW0 = 1.0f, TW1 = 0.6f;

            public const float CORB = 19.3f, CEIL = 19.7f, DECK = 20.0f;
            public const float GAL = 3.9f, LAN = 2.35f;
            public const float SILL = 20.55f, HEAD = 22.45f, LTOP = 22.6f;
            public const float ROOFR = 2.8f, ROOFTOP = 24.3f;
            public const float SPIKE = 0.8f;

            public const float CXO = 3.8f, CXI = 3.4f;
            public const float CZN = 12.7f, CZNI = 12.3f, CH = 3.2f;
            public const float RIDGE = 5.6f, COR = 0.8f, PT = 0.15f;
            public const float PANTRY = 6.6f;
            public const float FPZ0 = 7.15f, FPZ1 = 8.7f, FPX = 2.95f;

            public const float STAIR_A = 200f, HOLE_SPAN = 175f, HOLE_R = 1.95f, LANDING = 12.6f, STAIR_TURNS = 2.7f;

            public const float H1_A = 200f, H1_R0 = 1.3f, H1_R1 = 2.4f, H1_HW = 0.52f;
            public const float H2_A = 135f, H2_R0 = 0.55f, H2_R1 = 1.65f, H2_HW = 0.50f;
            public const float STONE_TILE = 5.0f, EXT_U = 3.76f, EXT_V = 3.6f, EXT_UR = 4.19f;
            public const float BRICK_UR = 2.992f;
            public const float MD_HW = 0.6f, MD_H = 2.3f, MD_IN = 0.05f;
        }
    }

    internal sealed class DockLamp
    {
        internal Light[] lights = new Light[0];
        internal float[] baseI = new float[0];
        internal ParticleSystem[] flames = new ParticleSystem[0];
        internal bool lit = true;
        /// <summary>
        /// Resets to empty arrays rather than null, so loops over the fields need no null check;
        /// lit goes back to true.
        /// </summary>
        internal void Clear() { lights = new Light[0]; baseI = new float[0]; flames = new ParticleSystem[0]; lit = true; }
    }

    internal static class FarSight
    {
        private sealed class Entry { public LODGroup lg; public float[] metres; }
        private static readonly List<Entry> _all = new List<Entry>();
        /// <summary>
        /// The -1 starting values differ from anything Fov or Bias can return, so the first Tick
        /// always applies heights.
        /// </summary>
        private static float _fov = -1f, _bias = -1f, _next;

        internal static float Fov()
        {
            var c = Camera.main;
            // With no main camera it falls back to 80 degrees, and the clamp to 20–120 keeps the
            // tangent in Height finite.
            return Mathf.Clamp(c != null ? c.fieldOfView : 80f, 20f, 120f);
        }
        internal static float Bias()
        {
            float b = QualitySettings.lodBias;
            // A zero, negative or tiny lodBias is treated as 1 so Height never divides toward zero
            // or flips sign.
            return b > 0.01f ? b : 1f;
        }
        internal static float Height(float size, float metres)
        {
            float tan = Mathf.Tan(Fov() * 0.5f * Mathf.Deg2Rad);
            // Example: size 10, 100 metres, 60 degree view, bias 1 gives 5 / (100 × 0.577) ≈ 0.087
            // of screen height.
            return Mathf.Clamp(size * 0.5f * Bias() / (Mathf.Max(1f, metres) * Mathf.Max(0.01f, tan)), 1e-5f, 0.99f);
        }
        internal static void Set(LODGroup lg, Renderer[][] levels, float[] metres)
        {
            if (lg == null || levels == null || metres == null || levels.Length == 0 || levels.Length != metres.Length) return;
            var lods = new LOD[levels.Length];
            // The halving heights are placeholders that Apply overwrites; a null level becomes an
            // empty renderer list.
            for (int i = 0; i < levels.Length; i++) lods[i] = new LOD(Mathf.Pow(0.5f, i + 1), levels[i] ?? new Renderer[0]);
            lg.SetLODs(lods);
            // Bounds are recalculated before Apply because Apply reads lg.size.
            lg.RecalculateBounds();
            Apply(lg, metres);
            // Dropping destroyed groups and any earlier entry for this group keeps each group
            // listed once.
            for (int i = _all.Count - 1; i >= 0; i--) if (_all[i].lg == null || _all[i].lg == lg) _all.RemoveAt(i);
            _all.Add(new Entry { lg = lg, metres = (float[])metres.Clone() });
        }
        internal static void Change(LODGroup lg, float[] metres)
        {
            if (lg == null || metres == null) return;
            // Only groups already registered through Set are changed; any other group is ignored.
            foreach (var e in _all) if (e.lg == lg) { e.metres = (float[])metres.Clone(); Apply(lg, e.metres); return; }
        }
        private static void Apply(LODGroup lg, float[] metres)
        {
            var lods = lg.GetLODs();
            // A level count that differs from the distance count leaves the group untouched.
            if (lods == null || lods.Length != metres.Length) return;
            var s = lg.transform.lossyScale;
            // The largest absolute scale axis is used, so a mirrored or unevenly scaled object
            // still gets a positive size.
            float size = lg.size * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            float prev = 1f;
            for (int i = 0; i < lods.Length; i++)
            {
                float h = Height(size, metres[i]);
                // Unity needs heights that fall from level to level; if distances 50 then 40 give
                // a larger second height, it is forced to 0.9 of the first.
                if (h >= prev) h = prev * 0.9f;
                lods[i].screenRelativeTransitionHeight = h;
                prev = h;
            }
            lg.SetLODs(lods);
        }
        internal static void Tick()
        {
            // Unscaled time keeps the two-second poll running while the game's time scale is zero.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 2f;
            float f = Fov(), b = Bias();
            if (Mathf.Abs(f - _fov) < 0.01f && Mathf.Abs(b - _bias) < 1e-4f) return;
            _fov = f; _bias = b;
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                var e = _all[i];
                if (e.lg == null) { _all.RemoveAt(i); continue; }
                // A group whose Apply throws is dropped so it cannot fail on every later poll.
                try { Apply(e.lg, e.metres); }
                catch (Exception) { _all.RemoveAt(i); }
            }
        }
        internal static string Said() { return "LOD bias " + Bias().ToString("0.##") + ", view " + Fov().ToString("F0") + " degrees"; }
    }
}
