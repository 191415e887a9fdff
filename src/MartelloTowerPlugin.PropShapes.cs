/*
 * Writes turned and coiled shapes into a CampMb. PropLathe sweeps paired radius and height arrays
 * around a centre in n steps. It can stretch the circle by sx and sz, adds quads between
 * neighbouring sections and optionally caps the ends with fans. PropCoil stacks rings of short
 * logs along an axis through CampMb.Log.
 */
using System;
using UnityEngine;

namespace TamarackIsland
{
    // Turned and coiled shapes for the camp's props. The LATHE
    // laps one stretch of profile sections (radius, height)
    // around a centre, dropping a lap's degenerate quads.
    public partial class MartelloTowerPlugin
    {
        static void PropLathe(CampMb mb, Vector3 c, float[] rr,
            float[] yy, int n, bool capTop, bool capBot,
            float sx = 1f, float sz = 1f, float turn = 0f,
            bool grainUp = false)
        {
            Func<int, int, Vector3> P = (k, j) => {
                // Vertices sit half a step off the turn angle: with n = 8, j = 0 is at π/8.
                float a = turn + (j + 0.5f) * 2f * Mathf.PI / n;
                return new Vector3(c.x + Mathf.Cos(a) * rr[k] * sx,
                    c.y + yy[k], c.z + Mathf.Sin(a) * rr[k] * sz);
            };
            for (int k = 0; k + 1 < rr.Length; k++)
                for (int j = 0; j < n; j++)
                {
                    Vector3 p1 = P(k, j), p2 = P(k, j + 1),
                        p3 = P(k + 1, j + 1), p4 = P(k + 1, j);
                    // The angle j + 1 is the middle of a face that spans j + 0.5 to j + 1.5, so
                    // the normal is taken there.
                    float a = turn + (j + 1f) * 2f * Mathf.PI / n;
                    Vector3 outDir = new Vector3(Mathf.Cos(a) * sz,
                        0f, Mathf.Sin(a) * sx);
                    // The normal is the profile's normal, found from the change in height and the
                    // change in radius. Swapping sx and sz gives the normal of a stretched circle.
                    outDir = outDir.normalized * (yy[k + 1] - yy[k])
                        - Vector3.up * (rr[k + 1] - rr[k]);
                    Vector3 fn = outDir.normalized;
                    // When neither radius nor height changes between sections, the normal is zero
                    // and the face is skipped.
                    if (fn.sqrMagnitude < 0.5f) continue;
                    Vector3 along = p2 - p1;
                    Vector3 tn = (along.sqrMagnitude > 1e-8f
                            ? along : p3 - p4).normalized;
                    Vector3 az = Vector3.up;
                    if (grainUp) mb.Face(p1, p2, p3, p4, fn, az, tn);
                    else mb.Face(p1, p2, p3, p4, fn, tn, az);
                }
            Action<int, Vector3> cap = (ri, nu) => {
                Vector3 pc = new Vector3(c.x, c.y + yy[ri], c.z);
                for (int j = 0; j < n; j++)
                    mb.PatchQ(pc, P(ri, j), P(ri, j + 1), nu, pc, pc);
            };
            if (capTop) cap(rr.Length - 1, Vector3.up);
            if (capBot) cap(0, Vector3.down);
        }

        // A coil of line: `turns` rings of 16 log segments each,
        // stacked along the axis, every other ring a little
        // tighter.
        static void PropCoil(CampMb mb, Vector3 c, Vector3 axis,
            Vector3 u, Vector3 v, float R, float r, int turns)
        {
            CampMb tub = new CampMb(1f);
            for (int t = 0; t < turns; t++)
            {
                // Odd rings are 6% tighter than even ones.
                float Rt = R * (1f - 0.06f * (t % 2));
                // Rings are 1.7·r apart and centred on c: for 3 turns the offsets are −1.7r, 0 and
                // +1.7r.
                Vector3 cc = c + axis * (r * 1.7f * (t - (turns - 1) * 0.5f));
                Vector3 prev = cc + u * Rt;
                for (int s = 1; s <= 16; s++)
                {
                    float a = s * 2f * Mathf.PI / 16f;
                    Vector3 cur = cc + (u * Mathf.Cos(a)
                        + v * Mathf.Sin(a)) * Rt;
                    mb.Log(prev, cur, r, 6, tub);
                    prev = cur;
                }
            }
        }
    }
}
