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
        // Builds a thin blade whose edge is toothed and whose height tapers from h0 at the centre to h1 at the ends.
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
                float hs = h(s);
                top.Add(mid + along * (s * L * 0.5f) + Vector3.down * hs);
                if (i > 0)
                {
                    // Each tooth sits halfway between samples, dropped a further 0.55 × tooth.
                    float band = -1f + 2f * (i - 0.5f) / segs;
                    top.Add(mid + along * (band * L * 0.5f) + Vector3.down * (h(band) + tooth * 0.55f));
                }
            }

            Vector3 origin = mid + Vector3.down * (h0 + h1) * CabP;
            // Two faces 0.002 apart, facing opposite ways.
            List<Vector3> flat = new List<Vector3>() { origin + outw * 0.001f };
            List<Vector3> taper = new List<Vector3>() { origin - outw * 0.001f };
            foreach (Vector3 p in top)
            {
                flat.Add(p + outw * 0.001f);
                taper.Add(p - outw * 0.001f);
            }
            flat.Add(top[0] + outw * 0.001f);
            taper.Add(top[0] - outw * 0.001f);
            mb.Poly(flat.ToArray(), outw, along, Vector3.up);
            mb.Poly(taper.ToArray(), -outw, along, Vector3.up);
        }
    }
}
