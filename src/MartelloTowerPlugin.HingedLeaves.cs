/*
 * Builds the hinged doors, casements and shutters of the lighthouse from hinge__ templates found
 * in the bundle's tower prefab. It also builds the solid arch spandrels and the stone and timber
 * surround of cottage windows. LhTemplates loads the templates and the tab-separated material map
 * once. LhMeasure works out each template's hinge axis, length, height and swing side, and caches
 * the result. LhHang picks the first template whose name prefix and swing side match, and
 * LhHangCopy scales and places a copy, baking tilted meshes square through LhBake. LhHangCopy then
 * gives every part a map material, a box collider and a TowerLeaf piece, and registers the group;
 * LhPlainLeaf stands in when no template fits.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TamarackIsland
{
public partial class MartelloTowerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Templates cached by LhTemplates; once set, even to an empty list, the bundle is not searched
    /// again.
    /// </summary>
    List<Transform> _lhTpl;
    /// <summary>
    /// Map rows keyed by their first column, the mesh object's name; stays null when the bundle has
    /// no map asset, and then every part's row comes from LhRowGuess.
    /// </summary>
    Dictionary<string, string[]> _lhMap;
    /// <summary>
    /// Per-template measures; a null entry records a template that could not be measured, so it is
    /// skipped rather than measured again.
    /// </summary>
    readonly Dictionary<Transform, LhTplInfo> _lhTplInfo = new Dictionary<Transform, LhTplInfo>();

    // Arched spandrel: the solid between an elliptical arch and a flat top, in 16 strips.
    private static void LhSpandrel(LhMesh front, LhMesh back, LhMesh soffit, Vector3 o, Vector3 an, Vector3 outw,
                                   float t0, float t1, float hw, float yc, float rise, float top)
    {
        // Half-ellipse underside: yc at the springings (l = ±hw), yc + rise at the crown; with hw
        // = 1, l = 0.5 gives yc + 0.866 rise. Max(0, …) keeps rounding at the ends from taking a
        // root of a negative number.
        Func<float, float> archY = l => yc + rise * Mathf.Sqrt(Mathf.Max(0f, 1f - l / hw * (l / hw)));
        // Maps (distance along the arch, height, depth through the wall) to a point.
        Func<float, float, float, Vector3> P = (l, y, t) => o + an * l + Vector3.up * y + outw * t;
        for (int s = 0; s < 16; s++)
        {
            // Strip edges: with hw = 1, strip 0 runs from -1 to -0.875.
            float l0 = -hw + 2f * hw * s / 16f;
            float l1 = -hw + 2f * hw * (s + 1) / 16f;
            float y0 = archY(l0);
            float y1 = archY(l1);
            // A strip whose arch already reaches the flat top at both ends (within 1 mm) has no
            // solid above it, so it is skipped.
            if (top - Mathf.Min(y0, y1) < 0.001f)
                continue;
            // The front face sits at depth t1 facing outw, the back face at t0 facing the other
            // way; each is a quad whose lower edge is the arch chord and whose upper edge is the
            // top.
            front.Flat(outw, new Vector3[] { P(l0, y0, t1), P(l1, y1, t1), P(l1, top, t1), P(l0, top, t1) });
            back.Flat(-outw, new Vector3[] { P(l0, y0, t0), P(l1, y1, t0), P(l1, top, t0), P(l0, top, t0) });
            // The soffit normal points from the strip's midpoint toward the arch centre at height
            // yc, so the underside faces into the opening.
            Vector3 mid = (P(l0, y0, t0) + P(l1, y1, t0)) * 0.5f;
            Vector3 centre = o + Vector3.up * yc + outw * t0;
            soffit.Flat(centre - mid, new Vector3[] { P(l0, y0, t0), P(l1, y1, t0), P(l1, y1, t1), P(l0, y0, t1) });
        }
    }

    // The hinge__ templates of the bundle's tower prefab, plus the material map beside it.
    private List<Transform> LhTemplates()
    {
        // Cached after the first call in which the prefab was found.
        if (_lhTpl != null)
            return _lhTpl;
        var found = new List<Transform>();
        // With no bundle or no prefab, the empty list is returned uncached, so a later call tries
        // again.
        GameObject prefab = _bundle != null ? _bundle.LoadAsset<GameObject>("martello") : null;
        if (prefab == null)
            return found;
        // The true argument also collects inactive children.
        foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
        {
            if (t != null && t.name.StartsWith("hinge__"))
                found.Add(t);
        }
        // The map is read only when the prefab loads, and only the first time.
        TextAsset map = _bundle.LoadAsset<TextAsset>("martello_map");
        if (map != null)
        {
            _lhMap = new Dictionary<string, string[]>();
            foreach (string line in map.text.Split('\n'))
            {
                // Trimming '\r' lets CRLF files parse; rows with fewer than six columns are
                // dropped, and a repeated name keeps its last row.
                string[] row = line.Trim('\r').Split('\t');
                if (row.Length >= 6)
                    _lhMap[row[0]] = row;
            }
        }
        return _lhTpl = found;
    }

    /// <summary>
    /// Measures a template in its own local space and caches the result, or null when the template
    /// has no meshes or any step throws.
    /// </summary>
    private LhTplInfo LhMeasure(Transform tpl)
    {
        LhTplInfo info;
        if (_lhTplInfo.TryGetValue(tpl, out info))
            return info;
        // The inactive holder keeps the measuring copy from showing or running while it exists.
        var holder = new GameObject("lighthouse leaf measure");
        holder.SetActive(false);
        try
        {
            GameObject copy = Instantiate(tpl.gameObject, holder.transform, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            // Combined with each filter's localToWorld, this carries mesh space into the copy's
            // space, whatever the template's placement in the prefab.
            Matrix4x4 toCopy = copy.transform.worldToLocalMatrix;

            Bounds box = default(Bounds);
            bool any = false;
            foreach (MeshFilter mf in copy.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null)
                    continue;
                Bounds mb = mf.sharedMesh.bounds;
                Matrix4x4 m = toCopy * mf.transform.localToWorldMatrix;
                for (int c = 0; c < 8; c++)
                {
                    // The three low bits of c choose min or max per axis; c = 5 gives (max.x,
                    // min.y, max.z).
                    Vector3 p = m.MultiplyPoint3x4(new Vector3((c & 1) == 0 ? mb.min.x : mb.max.x,
                                                               (c & 2) == 0 ? mb.min.y : mb.max.y,
                                                               (c & 4) == 0 ? mb.min.z : mb.max.z));
                    // The first corner seeds the box, so a default Bounds at the origin never
                    // enters the union.
                    if (!any)
                    {
                        box = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        box.Encapsulate(p);
                    }
                }
            }
            if (!any)
            {
                _lhTplInfo[tpl] = null;
                return null;
            }

            // The longer horizontal side of the box is taken as the leaf's length axis.
            info = new LhTplInfo { axX = box.size.x >= box.size.z, yMin = box.min.y, H = box.max.y - box.min.y };
            Vector3 axis = info.axX ? Vector3.right : Vector3.forward;
            float lo = Vector3.Dot(box.min, axis);
            float hi = Vector3.Dot(box.max, axis);
            // The hinge is taken to be the local origin, and the leaf runs to the side of it that
            // reaches farther: lo = -0.05, hi = 0.8 gives A = +axis, L = 0.8; lo = -0.9, hi = 0.1
            // gives A = -axis, L = 0.9.
            float dir = Mathf.Abs(hi) >= Mathf.Abs(lo) ? 1f : -1f;
            info.A = axis * dir;
            info.L = dir > 0f ? hi : -lo;
            string[] parts = tpl.name.Split(new string[] { "__" }, StringSplitOptions.None);
            // When Flt reads the third "__" field of the name as negative, the template swings the
            // other way (-1); a name with no third field gives +1.
            info.sgn = parts.Length > 2 && Flt(parts[2], 90f) < 0f ? -1 : 1;

            // side is the horizontal perpendicular to A, flipped by sgn; back is how far the box
            // reaches past the hinge line on the side opposite it, and 0 when it doesn't.
            Vector3 side = Vector3.Cross(Vector3.up, info.A) * info.sgn;
            float minSide = float.MaxValue;
            for (int c = 0; c < 8; c++)
            {
                minSide = Mathf.Min(minSide, Vector3.Dot(new Vector3((c & 1) == 0 ? box.min.x : box.max.x,
                                                                     (c & 2) == 0 ? box.min.y : box.max.y,
                                                                     (c & 4) == 0 ? box.min.z : box.max.z), side));
            }
            info.back = Mathf.Max(0f, -minSide);

            // Points for the fine measure: real vertices where the mesh is readable, else its
            // eight bounds corners; readAll records whether every mesh could be read.
            var pts = new List<Vector3>();
            bool readAll = true;
            foreach (MeshFilter mf in copy.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null)
                    continue;
                Matrix4x4 m = toCopy * mf.transform.localToWorldMatrix;
                Vector3[] verts = null;
                try
                {
                    if (mf.sharedMesh.isReadable)
                        verts = mf.sharedMesh.vertices;
                }
                catch (Exception)
                {
                    // A mesh whose vertex read throws is treated as unreadable and falls back to
                    // its bounds corners.
                    verts = null;
                }
                if (verts != null && verts.Length != 0)
                {
                    foreach (Vector3 v in verts)
                        pts.Add(m.MultiplyPoint3x4(v));
                }
                else
                {
                    readAll = false;
                    Bounds mb = mf.sharedMesh.bounds;
                    for (int c = 0; c < 8; c++)
                    {
                        pts.Add(m.MultiplyPoint3x4(new Vector3((c & 1) == 0 ? mb.min.x : mb.max.x,
                                                               (c & 2) == 0 ? mb.min.y : mb.max.y,
                                                               (c & 4) == 0 ? mb.min.z : mb.max.z)));
                    }
                }
            }

            // the leaf's thickness seen across a horizontal direction at the given angle
            Func<float, float> widthAt = deg =>
            {
                // The normal (-sin, cos) is perpendicular to the horizontal direction (cos, sin)
                // at this angle, so the spread of projections is the thickness across that
                // direction.
                float rad = deg * Mathf.Deg2Rad;
                float nx = -Mathf.Sin(rad);
                float nz = Mathf.Cos(rad);
                float min = float.MaxValue;
                float max = float.MinValue;
                foreach (Vector3 v in pts)
                {
                    float d = v.x * nx + v.z * nz;
                    if (d < min)
                        min = d;
                    if (d > max)
                        max = d;
                }
                return max - min;
            };
            float best = 0f;
            float narrowest = float.MaxValue;
            // Half-degree steps over 180° suffice, since deg and deg + 180 give the same width.
            for (float deg = 0f; deg < 180f; deg += 0.5f)
            {
                float wd = widthAt(deg);
                if (wd < narrowest)
                {
                    narrowest = wd;
                    best = deg;
                }
            }
            // A finer pass within half a degree of the coarse best, in steps of CreekFilm.
            for (float deg = best - 0.5f; deg <= best + 0.5f; deg += CreekFilm)
            {
                float wd = widthAt(deg);
                if (wd < narrowest)
                {
                    narrowest = wd;
                    best = deg;
                }
            }

            // The direction whose crosswise thickness is smallest is the leaf's length direction.
            Vector3 along = new Vector3(Mathf.Cos(best * Mathf.Deg2Rad), 0f, Mathf.Sin(best * Mathf.Deg2Rad));
            Vector3 centroid = Vector3.zero;
            foreach (Vector3 v in pts)
                centroid += v;
            if (pts.Count > 0)
                centroid /= pts.Count;
            // Turned to point from the hinge toward the bulk of the leaf, as the centroid shows.
            if (Vector3.Dot(centroid, along) < 0f)
                along = -along;

            bool square = false;
            foreach (Vector3 ax in new Vector3[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                if (Vector3.Angle(along, ax) < 1f)
                    square = true;
            }
            // A leaf within 1 degree of a world axis, or with a mesh whose vertices can't be read
            // and so can't be baked, keeps the bounding-box measure. Anything more tilted is
            // measured again after being turned square onto +X.
            if (!square && readAll && pts.Count > 0)
            {
                // The tilted measure uses +X as its length axis; align is the yaw that turns along
                // onto +X, applied to every point below.
                var tilted = new LhTplInfo { offAxis = true, sgn = info.sgn, A = Vector3.right };
                tilted.align = Quaternion.Euler(0f, Vector3.SignedAngle(along, Vector3.right, Vector3.up), 0f);
                float maxX = float.MinValue;
                float minY = float.MaxValue;
                float maxY = float.MinValue;
                float minBack = float.MaxValue;
                // For sgn = 1, backDir equals Cross(up, right), the same side vector the
                // axis-aligned measure uses.
                Vector3 backDir = new Vector3(0f, 0f, -1f) * info.sgn;
                foreach (Vector3 v in pts)
                {
                    Vector3 q = tilted.align * v;
                    maxX = Mathf.Max(maxX, q.x);
                    minY = Mathf.Min(minY, q.y);
                    maxY = Mathf.Max(maxY, q.y);
                    minBack = Mathf.Min(minBack, Vector3.Dot(q, backDir));
                }
                // Length runs from the hinge at the origin to the farthest point along +X.
                tilted.L = maxX;
                tilted.yMin = minY;
                tilted.H = maxY - minY;
                tilted.back = Mathf.Max(0f, -minBack);
                info = tilted;
            }
            _lhTplInfo[tpl] = info;
            return info;
        }
        catch (Exception)
        {
            // Any failure caches null, so LhHang skips this template from then on.
            _lhTplInfo[tpl] = null;
            return null;
        }
        finally
        {
            // Runs on every return path, taking the measuring copy down with its holder.
            DestroyImmediate(holder);
        }
    }

    // A material row for a mesh the map doesn't list: name, texture, normal map, colour, glass flag, smoothness.
    private static string[] LhRowGuess(string nm)
    {
        // Tested in this order, so a name holding both "Glass" and "Iron" gets the glass row; any
        // unmatched name gets the plain grey row.
        if (nm.Contains("Glass"))
            return new string[] { nm, "-", "-", "0.55 0.65 0.7 0.35", "1", "0.450" };
        if (nm.Contains("Iron"))
            return new string[] { nm, "-", "-", "0.11 0.11 0.11 1.0", "0", "0.250" };
        if (nm.Contains("DarkWood"))
            return new string[] { nm, "door_oak", "-", "0.6 0.52 0.44 1.0", "0", "0.150" };
        if (nm.Contains("GreenBoards"))
            return new string[] { nm, "green_boards", "green_boards_n", "1.0 1.0 1.0 1.0", "0", "0.100" };
        if (nm.Contains("Oak"))
            return new string[] { nm, "door_oak", "-", "1.0 1.0 1.0 1.0", "0", "0.125" };
        return new string[] { nm, "-", "-", "0.8 0.8 0.8 1.0", "0", "0.05" };
    }

    // One material per row key (column 6, else the name), kept for the session: every part
    // wearing a row shares it, and a rebuild makes no new ones.
    readonly Dictionary<string, Material> _lhRowMats = new Dictionary<string, Material>();

    // The material for a row: name, texture and normal map from the bundle ("-" for none), colour
    // "r g b a", glass flag "1"/"0", smoothness, and an optional key; on the islands' shader.
    private Material MatFor(string[] row)
    {
        // Rows sharing a key in column 6 share one material, even when their names differ.
        string key = row.Length > 6 ? row[6] : row[0];
        Material m;
        // A cached material that Unity has since destroyed compares equal to null and is rebuilt.
        if (_lhRowMats.TryGetValue(key, out m) && m != null)
            return m;
        m = new Material(_sh ?? Shader.Find("Standard")) { name = "tamarack lighthouse " + row[0] };
        Texture2D tex = _bundle != null && row[1] != "-" ? _bundle.LoadAsset<Texture2D>(row[1]) : null;
        if (tex != null)
            m.mainTexture = AlveLia.TextureLook.Sig(tex, "bundle|" + row[1]);
        Texture2D nrm = _bundle != null && row[2] != "-" ? _bundle.LoadAsset<Texture2D>(row[2]) : null;
        if (nrm != null)
        {
            m.SetTexture("_BumpMap", nrm);
            m.EnableKeyword("_NORMALMAP");
        }
        string[] c = row[3].Split(' ');
        // Missing or unreadable channels fall back to 1 through Flt; a three-part colour gets
        // alpha 1.
        m.color = new Color(Flt(c[0], 1f), Flt(c[1], 1f), Flt(c[2], 1f), c.Length > 3 ? Flt(c[3], 1f) : 1f);
        m.SetFloat("_Glossiness", Flt(row[5], 0f));
        m.SetFloat("_Metallic", 0f);
        // Glass: the Standard shader's Fade mode, set up as the lighthouse's own glass is.
        if (row[4] == "1")
            Blended(m, 3f);
        // A plain-coloured row of the map (Iron, Soot, ...) is known to the texture look by its
        // name; the textured ones by their pictures, signed above.
        _lhRowMats[key] = AlveLia.TextureLook.SigMat(m, "map|" + row[0]);
        return m;
    }

    /// <summary>
    /// Hangs the first template named "hinge__" + prefix whose swing side matches, or returns null
    /// when none fits or the copy fails.
    /// </summary>
    private Transform LhHang(LhSet k, string prefix, string group, string label, Vector3 hinge, Vector3 across, Vector3 openTo,
                             float w, float h, float turn, bool startOpen, bool shiftBack)
    {
        // Only the horizontal parts count, since every leaf turns about the vertical.
        across.y = 0f;
        openTo.y = 0f;
        if (across.sqrMagnitude < 1e-06f || openTo.sqrMagnitude < 1e-06f)
            return null;
        across.Normalize();
        openTo.Normalize();
        // +1 when openTo lies on Cross(up, across), the side the measure's sgn = 1 describes; only
        // templates with the same sign are tried.
        int sgn = Vector3.Dot(Vector3.Cross(Vector3.up, across), openTo) >= 0f ? 1 : -1;
        foreach (Transform tpl in LhTemplates())
        {
            if (tpl == null || !tpl.name.StartsWith("hinge__" + prefix))
                continue;
            LhTplInfo info = LhMeasure(tpl);
            // Templates shorter or lower than CreekFilm are passed over, which also keeps the w /
            // L and h / H scales finite.
            if (info == null || info.sgn != sgn || info.L < CreekFilm || info.H < CreekFilm)
                continue;
            try
            {
                // A failure while copying logs a warning and returns null without trying later
                // templates.
                return LhHangCopy(k, tpl, info, group, label, hinge, across, openTo, w, h, turn, startOpen, shiftBack);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Tamarack: the lighthouse's " + label + " '" + group + "' could not be hung - " + ex.Message);
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Places a scaled copy of the template under k.frame with its hinge at hinge, then fits out
    /// every mesh part and registers the group.
    /// </summary>
    private Transform LhHangCopy(LhSet k, Transform tpl, LhTplInfo t, string group, string label, Vector3 hinge, Vector3 across, Vector3 openTo,
                                 float w, float h, float turn, bool startOpen, bool shiftBack)
    {
        GameObject leaf = Instantiate(tpl.gameObject, k.frame, false);
        // The second "__" field of the template's name goes into the leaf's name.
        leaf.name = "leaf " + group + " (the tower's " + tpl.name.Split(new string[] { "__" }, StringSplitOptions.None)[1] + ")";
        if (t.offAxis)
        {
            leaf.transform.localPosition = Vector3.zero;
            leaf.transform.localRotation = Quaternion.identity;
            leaf.transform.localScale = Vector3.one;
            // Only length and height are stretched, thickness is kept: L = 0.8 and w = 0.96 give x
            // scale 1.2.
            Vector3 scale = new Vector3(w / t.L, h / t.H, 1f);
            Matrix4x4 toSquare = Matrix4x4.Scale(scale) * Matrix4x4.Rotate(t.align) * leaf.transform.worldToLocalMatrix;
            MeshFilter[] filters = leaf.GetComponentsInChildren<MeshFilter>(true);
            // All bake matrices are taken before any reparenting below, because moving a parent
            // would change its children's localToWorld before their turn.
            var bakeWith = new Matrix4x4[filters.Length];
            for (int i = 0; i < filters.Length; i++)
                bakeWith[i] = filters[i] != null ? toSquare * filters[i].transform.localToWorldMatrix : Matrix4x4.identity;
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter mf = filters[i];
                if (mf == null || mf.sharedMesh == null)
                    continue;
                // Each mesh is baked square into the leaf's own space, so its object can sit at
                // identity directly under the leaf.
                mf.sharedMesh = LhBake(mf.sharedMesh, bakeWith[i], k);
                if (mf.transform != leaf.transform)
                {
                    mf.transform.SetParent(leaf.transform, false);
                    mf.transform.localPosition = Vector3.zero;
                    mf.transform.localRotation = Quaternion.identity;
                    mf.transform.localScale = Vector3.one;
                }
            }
            // Turns the baked +X length onto across.
            leaf.transform.localRotation = Quaternion.Euler(0f, Vector3.SignedAngle(Vector3.right, across, Vector3.up), 0f);
            // Lowers or raises the leaf so its scaled bottom sits at hinge height: yMin = -0.05
            // with y scale 2 moves it up 0.1.
            Vector3 pos = hinge - Vector3.up * (t.yMin * scale.y);
            // back is added unscaled along openTo.
            if (shiftBack)
                pos += openTo * t.back;
            leaf.transform.localPosition = pos;
        }
        else
        {
            // Turns the template's length direction A onto across; the scale is set in template
            // space, so it stretches the length axis before the turn.
            Quaternion rot = Quaternion.Euler(0f, Vector3.SignedAngle(t.A, across, Vector3.up), 0f);
            Vector3 scale = Vector3.one;
            if (t.axX)
                scale.x = w / t.L;
            else
                scale.z = w / t.L;
            scale.y = h / t.H;
            Vector3 pos = hinge - Vector3.up * (t.yMin * scale.y);
            if (shiftBack)
                pos += openTo * t.back;
            leaf.transform.localRotation = rot;
            leaf.transform.localScale = scale;
            leaf.transform.localPosition = pos;
        }

        // Every part with a renderer gets a material, the leaf layer, a box collider and a
        // TowerLeaf piece.
        foreach (MeshFilter mf in leaf.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
            if (mr == null || mf.sharedMesh == null)
                continue;
            string[] row;
            // Looks the part up by its object's name in the map, else guesses a row from the name.
            if (_lhMap == null || !_lhMap.TryGetValue(mf.gameObject.name, out row))
                row = LhRowGuess(mf.gameObject.name);
            mr.sharedMaterial = MatFor(row);
            // Glass casts no shadow; everything else casts two-sided shadows.
            mr.shadowCastingMode = row.Length > 4 && row[4] == "1" ? ShadowCastingMode.Off : ShadowCastingMode.TwoSided;
            mf.gameObject.layer = k.btn;
            // Existing colliders are removed with Destroy, which takes effect at the end of the
            // frame, after the new box is added.
            foreach (Collider old in mf.GetComponents<Collider>())
                Destroy(old);
            Bounds mb = mf.sharedMesh.bounds;
            BoxCollider box = mf.gameObject.AddComponent<BoxCollider>();
            box.center = mb.center;
            // At least 2 cm on each side, so a flat part still has a hittable box.
            box.size = Vector3.Max(mb.size, Vector3.one * 0.02f);
            TowerLeaf piece = mf.gameObject.AddComponent<TowerLeaf>();
            if (piece != null)
            {
                piece.group = group;
                piece.description = label;
                TowerLeaf.AddPiece(piece);
            }
        }
        // The group's swing is a yaw of sgn * turn degrees about the leaf root, which sits on the
        // hinge.
        TowerLeaf.Register(group, leaf.transform, Quaternion.Euler(0f, t.sgn * turn, 0f), startOpen);
        return leaf.transform;
    }

    // A copy of the mesh with the given transform baked into its vertices, normals and tangents.
    private Mesh LhBake(Mesh src, Matrix4x4 m, LhSet k)
    {
        // The baked mesh is new, so the template's shared mesh is left as it was.
        var baked = new Mesh { name = src.name + " (hung square)" };
        Vector3[] verts = src.vertices;
        // 16-bit indices reach only 65535 vertices; larger meshes switch to 32-bit.
        if (verts.Length > 65000)
            baked.indexFormat = IndexFormat.UInt32;
        for (int i = 0; i < verts.Length; i++)
            verts[i] = m.MultiplyPoint3x4(verts[i]);
        baked.vertices = verts;

        // Normals go through the inverse transpose so that under uneven scale they stay
        // perpendicular to the surface.
        Matrix4x4 normalM = m.inverse.transpose;
        Vector3[] normals = src.normals;
        if (normals != null && normals.Length == verts.Length)
        {
            for (int i = 0; i < normals.Length; i++)
                normals[i] = normalM.MultiplyVector(normals[i]).normalized;
            baked.normals = normals;
        }
        Vector4[] tangents = src.tangents;
        if (tangents != null && tangents.Length == verts.Length)
        {
            for (int i = 0; i < tangents.Length; i++)
            {
                // Tangents lie in the surface and take m itself; w, the bitangent handedness, is
                // kept.
                Vector3 tv = m.MultiplyVector(new Vector3(tangents[i].x, tangents[i].y, tangents[i].z)).normalized;
                tangents[i] = new Vector4(tv.x, tv.y, tv.z, tangents[i].w);
            }
            baked.tangents = tangents;
        }
        // Each extra channel is copied only when it has one entry per vertex.
        Vector2[] uv = src.uv;
        if (uv != null && uv.Length == verts.Length)
            baked.uv = uv;
        Vector2[] uv2 = src.uv2;
        if (uv2 != null && uv2.Length == verts.Length)
            baked.uv2 = uv2;
        Color32[] colors = src.colors32;
        if (colors != null && colors.Length == verts.Length)
            baked.colors32 = colors;
        baked.subMeshCount = src.subMeshCount;
        for (int s = 0; s < src.subMeshCount; s++)
            baked.SetTriangles(src.GetTriangles(s), s);
        baked.RecalculateBounds();
        // The baked mesh belongs to the set's own list when it has one, else to the plugin's list.
        if (k != null && k.own != null)
            k.own.Add(baked);
        else
            _lhOwnMeshes.Add(baked);
        return baked;
    }

    // A plain plank leaf for when no template fits.
    private Transform LhPlainLeaf(LhSet k, string group, string label, Vector3 hinge, Vector3 across, Vector3 openTo,
                                  float w, float h, float turn, bool startOpen)
    {
        across.y = 0f;
        across.Normalize();
        openTo.y = 0f;
        openTo.Normalize();
        // Same sign rule as LhHang, so the plank swings to the same side.
        int sgn = Vector3.Dot(Vector3.Cross(Vector3.up, across), openTo) >= 0f ? 1 : -1;
        Transform pivot = new GameObject("leaf " + group + " (plain)").transform;
        pivot.SetParent(k.frame, false);
        pivot.localPosition = hinge;
        pivot.localRotation = Quaternion.identity;
        var mesh = new LhMesh(1f, null);
        // A box half a width along across and half a height up from the pivot, sitting 3 cm back
        // against openTo.
        mesh.OBox(across * (w * 0.5f) - openTo * 0.03f + Vector3.up * (h * 0.5f), across * (w * 0.5f), Vector3.up * (h * 0.5f), openTo * 0.03f);
        GameObject leaf;
        // With a set-owned list the mesh is built here and owned by the set, in _cOak or else
        // _lhWood; with neither material no leaf is made.
        if (k.own != null)
        {
            Material mat = _cOak ?? _lhWood;
            if (mat == null)
                return null;
            leaf = new GameObject("leaf");
            leaf.transform.SetParent(pivot, false);
            leaf.layer = k.btn;
            Mesh built = mesh.ToMesh("tamarack camp " + group);
            k.own.Add(built);
            leaf.AddComponent<MeshFilter>().sharedMesh = built;
            leaf.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
        else
        {
            leaf = LhObj(pivot, "leaf", mesh, _lhWood, k.btn, true);
        }
        if (leaf == null)
            return null;
        Bounds mb = leaf.GetComponent<MeshFilter>().sharedMesh.bounds;
        BoxCollider box = leaf.AddComponent<BoxCollider>();
        box.center = mb.center;
        // Unlike template parts, this box takes the mesh bounds with no minimum size.
        box.size = mb.size;
        TowerLeaf piece = leaf.AddComponent<TowerLeaf>();
        if (piece != null)
        {
            piece.group = group;
            piece.description = label;
            TowerLeaf.AddPiece(piece);
        }
        TowerLeaf.Register(group, pivot, Quaternion.Euler(0f, sgn * turn, 0f), startOpen);
        return pivot;
    }

    /// <summary>
    /// Tries a template door hinged at each jamb in turn, -an side first, and falls back to a plain
    /// leaf hinged at the +an jamb.
    /// </summary>
    private Transform LhArchDoor(LhSet k, string group, Vector3 mid, Vector3 an, Vector3 room, float W, float Hc, float turn)
    {
        foreach (float side in new float[] { -1f, 1f })
        {
            // Hinges sit 1.5 cm in from the jamb and 1 cm above the floor; W = 1 puts them at
            // ±0.485 and makes the leaf 0.97 wide.
            Vector3 hinge = mid + an * (side * (W * 0.5f - 0.015f)) + Vector3.up * 0.01f;
            Transform door = LhHang(k, "door0__", group, "door", hinge, -an * side, room, W - 0.03f, Hc - TcT, turn, false, false);
            if (door != null)
                return door;
        }
        return LhPlainLeaf(k, group, "door", mid + an * (W * 0.5f - 0.015f) + Vector3.up * 0.01f, -an, room, W - 0.03f, Hc - TcT, turn, false);
    }

    /// <summary>
    /// Frames a window in a wall of thickness T: dark timber frames, two inward casements, outside
    /// shutters, stone quoins, lintel and sill, and a player-only collider across the opening.
    /// </summary>
    void LhCottageWindow(LhSet k, int idx, Vector3 o, Vector3 an, Vector3 outw, float T, float W, float H)
    {
        Vector3 UP = Vector3.up;
        float sx = W * 0.5f;

        System.Func<float, float, float, Vector3> P = (float x, float d, float yy) =>
            o + an * x - outw * d + UP * yy;          // d = depth INTO the drum, + inward
        // Half of the wall thickness plus 1 cm, used as the outer frame's depth.
        float outerD = (T + 0.01f) * 0.5f;
        float inner = sx - 0.002f - TcT;

        // outer frame: two posts, head and sill
        foreach (float side in new float[] { -1f, 1f })
        {
            k.dark.Timber(P(side * (sx - 0.002f - 0.0125f), outerD, 0.027f), P(side * (sx - 0.002f - 0.0125f), outerD, H - 0.002f - TcT),
                          an * 0.0125f, outw * outerD, 0.15f + TobDayHi * side);
        }
        k.dark.Timber(P(-sx + 0.002f, outerD, H - 0.002f - 0.0125f), P(sx - 0.002f, outerD, H - 0.002f - 0.0125f), UP * 0.0125f, outw * outerD, LhBeamClear);
        k.dark.Timber(P(-sx + 0.002f, outerD, 0.0145f), P(sx - 0.002f, outerD, 0.0145f), UP * 0.0125f, outw * outerD, 0.7f);

        // inner frame at the glass line
        float glassD = 0.175f;
        float frameD = 0.034999996f;
        foreach (float side in new float[] { -1f, 1f })
        {
            k.dark.Timber(P(side * (inner - 0.035f), glassD, 0.097f), P(side * (inner - 0.035f), glassD, H - 0.002f - TcT - LhInFW),
                          an * 0.035f, outw * frameD, 0.5f + 0.2f * side);
        }
        k.dark.Timber(P(-inner, glassD, H - 0.002f - TcT - 0.035f), P(inner, glassD, H - 0.002f - TcT - 0.035f),
                      UP * 0.035f, outw * frameD, 0.9f);
        k.dark.Timber(P(-inner, glassD, 0.062f), P(inner, glassD, 0.062f),
                      UP * 0.035f, outw * frameD, CreekFilm);
        k.dark.Timber(P(-sx - CreekFilm, T - 0.045f, 0.0165f), P(sx + CreekFilm, T - 0.045f, 0.0165f),
                      UP * 0.0165f, outw * 0.095f, 0.35f);

        // the two casements; a flat pane if they can't both be hung
        float paneHW = inner - LhInFW;
        float sashW = paneHW + TcLip - 0.002f;
        float sashY = 0.085f;
        float sashH = H - 2f * sashY;
        int hung = 0;
        foreach (float side in new float[] { -1f, 1f })
        {
            // Both casements share one group per window, hinged at either side 0.258 into the
            // wall, opening inward (-outw) through 88°.
            if (LhHang(k, "win", k.gp + "win" + idx, "window", P(side * (paneHW + TcLip), 0.258f, sashY), -an * side, -outw,
                       sashW, sashH, 88f, false, false) != null)
                hung++;
        }
        // Unless both casements hang, a flat pane fills the whole opening.
        if (hung < 2)
        {
            k.wglass.Both(outw, new Vector3[] { P(-paneHW, glassD, sashY), P(paneHW, glassD, sashY), P(paneHW, glassD, sashY + sashH), P(-paneHW, glassD, sashY + sashH) });
        }

        // outside shutters, hung open
        foreach (float side in new float[] { -1f, 1f })
        {
            LhHang(k, "shut", k.gp + "shut" + idx, "shutters", P(side * (sx + 0.06f), -0.03f, 0.015f), -an * side, outw,
                   sx + 0.057f, H + TcT, 170f, true, true);
        }

        // quoin stones either side, alternating long and short
        int courses = Mathf.Max(2, Mathf.RoundToInt((H - TcLip) / LhBeamClear));
        float course = (H - TcLip) / courses;
        for (int c = 0; c < courses; c++)
        {
            foreach (float side in new float[] { -1f, 1f })
            {
                // On the +an side even courses are long; on the -an side odd ones are, so the two
                // jambs alternate.
                float len = (c + (side > 0f ? 0 : 1)) % 2 == 0 ? LhBeamClear : CreekLip;
                LhFlatStone(k, o, an, outw, side * (sx + 0.002f), side * (sx + 0.002f + len), TcLip + c * course, TcLip + (c + 1) * course, LhBeamFog, TcT);
            }
        }

        // lintel with its keystone, and the sill stone
        float lintelHW = sx + LhBeamClear;
        // The lintel is three stones: the outer two, and between them from -0.25 to CabP a
        // keystone that rises to H + 0.33.
        LhFlatStone(k, o, an, outw, -lintelHW, -0.25f, H + 0.002f, H + LhBeamClear, LhBeamFog, TcT);
        LhFlatStone(k, o, an, outw, -0.25f, CabP, H + 0.002f, H + 0.33f, LhBeamFog, 0.03f);
        LhFlatStone(k, o, an, outw, CabP, lintelHW, H + 0.002f, H + LhBeamClear, LhBeamFog, TcT);
        // The sill reaches 8 cm past each side and from 0.1 below the opening up to TcLip.
        LhFlatStone(k, o, an, outw, -(sx + 0.08f), sx + 0.08f, -0.1f, TcLip, 0.12f, 0.06f);

        // a collider only the player meets, so nobody walks through the opening
        var wall = new GameObject("window wall (player only) " + idx) { layer = PlayerOnlyLayer };
        wall.transform.SetParent(k.frame, false);
        wall.transform.localPosition = P(0f, 0.11f, H * 0.5f);
        // Faces outw, so the box's 4 cm depth runs through the wall, and its W by H face spans the
        // opening.
        wall.transform.localRotation = Quaternion.LookRotation(outw, Vector3.up);
        wall.AddComponent<BoxCollider>().size = new Vector3(W, H, 0.04f);   // 4 cm
    }
}
}
