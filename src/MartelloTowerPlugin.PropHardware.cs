using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        // Builds a thin blade whose edge is toothed and whose height tapers from h1 at the centre to h0 at the ends.
        private static void PropBlade(CampMb mb, Vector3 mid, Vector3 along, Vector3 outw, float L, float h0, float h1, float tooth)
        {
            List<Vector3> top = new List<Vector3>();
            int segs = Mathf.Max(4, Mathf.RoundToInt(L / tooth));
            // Parabolic profile over s in [-1,1]: s=0 gives h1 and s=±1 gives h0.
            Func<float, float> h = (s) => Mathf.Lerp(h0, h1, 1f - Mathf.Abs(s) * Mathf.Abs(s));
            top.Add(mid + (-along * (L * 0.5f)));
            top.Add(mid + ( along * (L * 0.5f)));

            // Runs from the +along end back to the -along end, so the outline continues from
            // top[1] and returns toward top[0].
            for (int i = segs; i >= 0; i--)
            {
                float s = -1f + 2f * i / segs;
                top.Add(mid + along * (s * L * 0.5f) + Vector3.down * h(s));
                if (i > 0)
                {
                    // Each tooth sits halfway between samples, dropped a further 0.55 × tooth.
                    float sTooth = -1f + 2f * (i - 0.5f) / segs;
                    top.Add(mid + along * (sTooth * L * 0.5f) + Vector3.down * (h(sTooth) + tooth * 0.55f));
                }
            }

            Vector3 origin = mid + Vector3.down * (h0 + h1) * CabP;
            // Two faces 0.002 apart, facing opposite ways.
            List<Vector3> faceOut = new List<Vector3>() { origin + outw * 0.001f };
            List<Vector3> faceIn = new List<Vector3>() { origin - outw * 0.001f };
            foreach (Vector3 p in top)
            {
                faceOut.Add(p + outw * 0.001f);
                faceIn.Add(p - outw * 0.001f);
            }
            faceOut.Add(top[0] + outw * 0.001f);
            faceIn.Add(top[0] - outw * 0.001f);
            mb.Poly(faceOut.ToArray(), outw, along, Vector3.up);
            mb.Poly(faceIn.ToArray(), -outw, along, Vector3.up);
        }

        // An iron ring round `axis` through `at`: radius R to the wire's middle, the wire r thick,
        // its first point toward `up`. It is drawn as twelve short round bars into `iron`; their
        // ends, hidden inside the ring, go to `ends`, which is never made.
        private static void CampRing(CampMb iron, CampMb ends, Vector3 at, Vector3 axis, Vector3 up, float R, float r)
        {
            Vector3 ax = axis.normalized;
            Vector3 u = (up - ax * Vector3.Dot(up, ax)).normalized;
            Vector3 v = Vector3.Cross(ax, u);
            const int segs = 12;
            for (int i = 0; i < segs; i++)
            {
                float a0 = i * 2f * Mathf.PI / segs, a1 = (i + 1) * 2f * Mathf.PI / segs;
                iron.Log(at + (u * Mathf.Cos(a0) + v * Mathf.Sin(a0)) * R, at + (u * Mathf.Cos(a1) + v * Mathf.Sin(a1)) * R, r, 6, ends);
            }
        }

        // An iron chain from `from` to `to`: round links of wire 3 mm, each one turned a quarter
        // from the last and reaching into its neighbours, the first and last links ending at the
        // two points.
        private static void CampChain(CampMb iron, CampMb ends, Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 1e-4f) return;
            Vector3 dir = d / len;
            // Links 32 mm across (R 16 mm) 24 mm apart, so each reaches 8 mm through the next.
            const float R = 0.016f, pitch = 0.024f, wire = 0.003f;
            int n = Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(0f, len - 2f * R) / pitch) + 1);
            float step = n > 1 ? (len - 2f * R) / (n - 1) : 0f;
            Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 side2 = Vector3.Cross(dir, side);
            for (int i = 0; i < n; i++)
            {
                // A single link too long for the gap sits at its middle.
                Vector3 c = n > 1 ? from + dir * (R + i * step) : from + d * 0.5f;
                CampRing(iron, ends, c, i % 2 == 0 ? side : side2, dir, R, wire);
            }
        }
    }
}
