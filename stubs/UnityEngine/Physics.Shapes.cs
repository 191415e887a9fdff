// Stand-in for Unity (UnityEngine): the collider shapes' geometry (rays, overlaps, closest points) in world space.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // An oriented box: centre, unit axes, half sizes.
    internal struct PhysicsBox
    {
        public Vector3 c, x, y, z, h;

        public static PhysicsBox Of(Vector3 center, Vector3 half, Quaternion rot) => new PhysicsBox
        {
            c = center, x = rot * Vector3.right, y = rot * Vector3.up, z = rot * Vector3.forward,
            h = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z))
        };

        public static PhysicsBox Of(Transform t, Vector3 localCenter, Vector3 localHalf)
            => Of(t.TransformPoint(localCenter), Vector3.Scale(localHalf, t.lossyScale), t.rotation);

        public Vector3 Local(Vector3 p) { Vector3 v = p - c; return new Vector3(Vector3.Dot(v, x), Vector3.Dot(v, y), Vector3.Dot(v, z)); }
        Vector3 LocalDir(Vector3 d) => new Vector3(Vector3.Dot(d, x), Vector3.Dot(d, y), Vector3.Dot(d, z));
        Vector3 Axis(int i) => i == 0 ? x : i == 1 ? y : z;

        public Bounds Aabb()
        {
            var e = new Vector3(
                Mathf.Abs(x.x) * h.x + Mathf.Abs(y.x) * h.y + Mathf.Abs(z.x) * h.z,
                Mathf.Abs(x.y) * h.x + Mathf.Abs(y.y) * h.y + Mathf.Abs(z.y) * h.z,
                Mathf.Abs(x.z) * h.x + Mathf.Abs(y.z) * h.y + Mathf.Abs(z.z) * h.z);
            return new Bounds(c, e * 2f);
        }

        public Vector3 Closest(Vector3 p)
        {
            Vector3 l = Local(p);
            return c + x * Mathf.Clamp(l.x, -h.x, h.x) + y * Mathf.Clamp(l.y, -h.y, h.y) + z * Mathf.Clamp(l.z, -h.z, h.z);
        }

        public float Distance(Vector3 p) => (Closest(p) - p).magnitude;

        // The ray enters the box (from outside) within max.
        public bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Vector3 lo = Local(o), ld = LocalDir(d);
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
            int face = -1; float side = 0f;
            t = 0f; n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float oi = lo[i], di = ld[i], hi = h[i];
                if (Mathf.Abs(di) < 1e-9f) { if (oi < -hi || oi > hi) return false; continue; }
                float a = (-hi - oi) / di, b = (hi - oi) / di, s = -1f;
                if (a > b) { float k = a; a = b; b = k; s = 1f; }
                if (a > t0) { t0 = a; face = i; side = s; }
                t1 = Mathf.Min(t1, b);
                if (t0 > t1) return false;
            }
            if (face < 0 || t0 < 0f || t0 > max) return false;
            t = t0; n = Axis(face) * side;
            return true;
        }

        static float Radius(PhysicsBox b, Vector3 a)
            => b.h.x * Mathf.Abs(Vector3.Dot(b.x, a)) + b.h.y * Mathf.Abs(Vector3.Dot(b.y, a)) + b.h.z * Mathf.Abs(Vector3.Dot(b.z, a));

        // Separating axes: the 3 + 3 face normals and the 9 edge crosses.
        public bool Overlaps(PhysicsBox o)
        {
            var axes = new List<Vector3> { x, y, z, o.x, o.y, o.z };
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) axes.Add(Vector3.Cross(Axis(i), o.Axis(j)));
            Vector3 dc = o.c - c;
            foreach (Vector3 a in axes)
            {
                if (a.sqrMagnitude < 1e-10f) continue;
                if (Mathf.Abs(Vector3.Dot(dc, a)) > Radius(this, a) + Radius(o, a)) return false;
            }
            return true;
        }

        // Separating axes of a triangle and this box, in the box's own frame.
        public bool OverlapsTriangle(Vector3 a, Vector3 b, Vector3 cc)
        {
            Vector3 v0 = Local(a), v1 = Local(b), v2 = Local(cc);
            Vector3 e0 = v1 - v0, e1 = v2 - v1, e2 = v0 - v2;
            var axes = new Vector3[13];
            axes[0] = Vector3.right; axes[1] = Vector3.up; axes[2] = Vector3.forward;
            axes[3] = Vector3.Cross(e0, e1);
            Vector3[] es = { e0, e1, e2 };
            int k = 4;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) axes[k++] = Vector3.Cross(axes[i], es[j]);
            foreach (Vector3 ax in axes)
            {
                if (ax.sqrMagnitude < 1e-12f) continue;
                float p0 = Vector3.Dot(v0, ax), p1 = Vector3.Dot(v1, ax), p2 = Vector3.Dot(v2, ax);
                float r = h.x * Mathf.Abs(ax.x) + h.y * Mathf.Abs(ax.y) + h.z * Mathf.Abs(ax.z);
                if (Mathf.Min(p0, Mathf.Min(p1, p2)) > r || Mathf.Max(p0, Mathf.Max(p1, p2)) < -r) return false;
            }
            return true;
        }
    }

    // A capsule: the segment p0..p1 swollen by r.
    internal struct PhysicsCapsule
    {
        public Vector3 p0, p1;
        public float r;

        public static PhysicsCapsule Of(Transform t, Vector3 center, float radius, float height, int direction)
        {
            Vector3 s = t.lossyScale;
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            int a = Mathf.Clamp(direction, 0, 2);
            Vector3 axis = t.rotation * (a == 0 ? Vector3.right : a == 1 ? Vector3.up : Vector3.forward);
            float r = radius * Mathf.Max(s[(a + 1) % 3], s[(a + 2) % 3]);
            float seg = Mathf.Max(0f, height * s[a] * 0.5f - r);
            Vector3 c = t.TransformPoint(center);
            return new PhysicsCapsule { p0 = c - axis * seg, p1 = c + axis * seg, r = r };
        }

        public Bounds Aabb()
        {
            var b = new Bounds(p0, Vector3.zero);
            b.Encapsulate(p1);
            b.Expand(2f * r);
            return b;
        }

        public Vector3 Closest(Vector3 p)
        {
            Vector3 q = PhysicsShapes.OnSegment(p, p0, p1), v = p - q;
            return v.magnitude <= r ? p : q + v.normalized * r;
        }

        public bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero;
            if ((PhysicsShapes.OnSegment(o, p0, p1) - o).sqrMagnitude <= r * r) return false;
            if (PhysicsShapes.RaySphere(o, d, p0, r, out float ts)) t = Mathf.Min(t, ts);
            if (PhysicsShapes.RaySphere(o, d, p1, r, out ts)) t = Mathf.Min(t, ts);
            Vector3 ab = p1 - p0;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len, w = o - p0;
                Vector3 dp = d - u * Vector3.Dot(d, u), wp = w - u * Vector3.Dot(w, u);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(wp, dp), qc = Vector3.Dot(wp, wp) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(w + d * tc, u);
                    if (tc >= 0f && along >= 0f && along <= len) t = Mathf.Min(t, tc);
                }
            }
            if (float.IsInfinity(t) || t > max) return false;
            Vector3 hit = o + d * t;
            n = (hit - PhysicsShapes.OnSegment(hit, p0, p1)).normalized;
            return true;
        }

        // The distance from the box along the segment is convex, so a ternary search finds its least.
        public bool Overlaps(PhysicsBox box)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (box.Distance(Vector3.LerpUnclamped(p0, p1, m1)) < box.Distance(Vector3.LerpUnclamped(p0, p1, m2))) hi = m2; else lo = m1;
            }
            return box.Distance(Vector3.LerpUnclamped(p0, p1, (lo + hi) * 0.5f)) <= r;
        }
    }

    internal static class PhysicsShapes
    {
        public static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = ab.sqrMagnitude;
            return l2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }

        // Entering hit of a ray that starts outside the sphere.
        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 w = o - c;
            float cc = Vector3.Dot(w, w) - r * r;
            if (cc <= 0f) return false;
            float b = Vector3.Dot(w, d), disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        // One-sided, as Unity's queries: only the face whose winding (a, b, c) is clockwise seen from the ray.
        public static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t, out Vector3 n)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            n = Vector3.Cross(e1, e2);
            // Back faces are always skipped here, whereas Unity's mesh raycasts also hit them when
            // Physics.queriesHitBackfaces is set.
            if (Vector3.Dot(d, n) >= 0f) return false;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            n = n.normalized;
            return t >= 0f;
        }

        public static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        // The baked mesh's vertices in world space and its triangles (all submeshes); false without a usable mesh.
        static bool World(MeshCollider mc, out Vector3[] w, out int[] tris, out Bounds box)
        {
            w = null; tris = mc._tris; box = default;
            Vector3[] v = mc._verts;
            if (mc.sharedMesh == null || v == null || v.Length == 0 || tris == null || tris.Length < 3) return false;
            Transform t = mc.transform;
            Vector3 pos = t.position, s = t.lossyScale;
            Quaternion rot = t.rotation;
            if (mc._world == null || !pos.Equals(mc._atPos) || !s.Equals(mc._atScale) || !rot.Equals(mc._atRot))
            {
                w = new Vector3[v.Length];
                for (int i = 0; i < v.Length; i++) w[i] = pos + rot * Vector3.Scale(v[i], s);
                Vector3 mn = w[0], mx = w[0];
                foreach (Vector3 p in w) { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
                box.SetMinMax(mn, mx);
                mc._world = w; mc._worldBox = box; mc._atPos = pos; mc._atScale = s; mc._atRot = rot;
            }
            w = mc._world; box = mc._worldBox;
            return true;
        }

        public static Bounds MeshBounds(MeshCollider mc)
            => World(mc, out _, out _, out Bounds b) ? b : new Bounds(mc.transform.position, Vector3.zero);

        static bool Inside(Vector3[] w, int[] tris, Vector3 p)
        {
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = w[tris[i]], n = Vector3.Cross(w[tris[i + 1]] - a, w[tris[i + 2]] - a);
                if (n.sqrMagnitude < 1e-16f) continue;
                if (Vector3.Dot(p - a, n.normalized) > 1e-5f) return false;
            }
            return true;
        }

        public static bool MeshRay(MeshCollider mc, Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero;
            if (!World(mc, out Vector3[] w, out int[] tris, out Bounds box)) return false;
            box.Expand(0.001f);
            if (!box.IntersectRay(new Ray(o, d), out float enter) || enter > max) return false;
            // For a convex collider the inside test and the hits use the mesh's own triangles,
            // while Unity wraps a convex mesh collider in a hull built from its vertices, so a
            // concave mesh marked convex answers differently here than in Unity.
            if (mc.convex && Inside(w, tris, o)) return false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
                if (RayTriangle(o, d, w[tris[i]], w[tris[i + 1]], w[tris[i + 2]], out float ti, out Vector3 ni) && ti < t) { t = ti; n = ni; }
            return t <= max;
        }

        public static bool MeshOverlaps(MeshCollider mc, PhysicsBox b)
        {
            if (!World(mc, out Vector3[] w, out int[] tris, out Bounds box) || !box.Intersects(b.Aabb())) return false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
                if (b.OverlapsTriangle(w[tris[i]], w[tris[i + 1]], w[tris[i + 2]])) return true;
            // As at the ray test, the inside check for a convex collider uses the mesh triangles
            // rather than a generated convex hull as Unity does.
            return mc.convex && Inside(w, tris, b.c);
        }

        public static Vector3 MeshClosest(MeshCollider mc, Vector3 p)
        {
            // Non-convex mesh colliders still get a nearest point on their triangles here, while
            // Unity supports ClosestPoint only for convex mesh colliders.
            if (!World(mc, out Vector3[] w, out int[] tris, out _)) return p;
            if (mc.convex && Inside(w, tris, p)) return p;
            Vector3 best = p; float bd = float.PositiveInfinity;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 q = OnTriangle(p, w[tris[i]], w[tris[i + 1]], w[tris[i + 2]]);
                float dd = (q - p).sqrMagnitude;
                if (dd < bd) { bd = dd; best = q; }
            }
            return best;
        }
    }
}
