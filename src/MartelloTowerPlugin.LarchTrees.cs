/*
 * Builds the Dalkey larch look: a bark texture and material, a needle atlas and material, and the
 * mesh of one tree. DkBarkAtlas takes its bark from a hash-checked byte range of a game file, or
 * else from a loaded texture, or else plain brown. It mixes that bark with a base brown into two
 * tinted planks and returns the left plank's mean linear colour. DkBarkMatOnce caches the bark
 * material and that colour, and DkWoodMats runs it before DkNeedleAtlas, which tints the atlas's
 * bark plank with that colour. DkLogBarkMat hands out copies of the bark material for the camp's
 * logs. DkLarchMesh appends a trunk, drooping needle films, optional stems and a top spike to
 * shared lists, and Tri picks each triangle's winding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        // The bark picture in a game file: a 512 square of DXT1 with its mips is 174776 bytes.
        // Its file, offset and print are not known here (0: the print check refuses it).
        const string CloverFile = "sharedassets24.assets.resS";
        const long BarkAt = 0;
        const int BarkBytes = 174776;
        /// <summary>
        /// The sampled bytes of the file must hash to this value before they are used as bark.
        /// </summary>
        const uint BarkPrint = 0;
        /// <summary>
        /// The left bark plank as its own texture; the first DkBarkAtlas makes it and
        /// DkLogBarkMat's copies wear it.
        /// </summary>
        Texture2D _dkLogBarkTex;
        /// <summary>
        /// Where the bark came from; DkBarkMatOnce fills it and then appends the material's source.
        /// </summary>
        string _dkBarkSaid;
        /// <summary>
        /// Mean linear colour of the left bark plank; it keeps its default until DkBarkMatOnce has
        /// run, and DkNeedleAtlas tints with it.
        /// </summary>
        Color _dkBarkLin;

        private Texture2D DkNeedleAtlas(string dir, Color barkLin)
        {
            // Multiplying scales alpha as well, so alpha is set back to 1 on the next line.
            Color tone0 = barkLin * CreekBank, tone1 = barkLin * 1.1f;
            tone0.a = tone1.a = 1f;
            var mk = new Texture2D(2, 2, TextureFormat.RGB24, false);
            // LoadImage resizes the 2 x 2 placeholder to the PNG's own size.
            ImageConversion.LoadImage(mk, File.ReadAllBytes(DkFile(dir, "dalkey_larch_masks.png")));
            // The masks are three 256-wide panels side by side. Any other size is refused, and the
            // loaded texture is freed before the throw.
            if (mk.width != 768 || mk.height != 256)
            {
                UnityEngine.Object.Destroy(mk);
                throw new Exception("dalkey_larch_masks.png is not 768 x 256 (the 0.7.3 bough masks)");
            }
            Color32[] pm = mk.GetPixels32();
            UnityEngine.Object.Destroy(mk);
            // A 4 x 4 grid of 256 planks. Only planks 0 to 8 are written; planks 9 to 15 stay all
            // zero, so their coverage below is 0.
            var atlas = new Color32[1024 * 1024];
            for (int e = 0; e < 9; e++)
            {
                int x0 = (e % 4) * 256, y0 = (e / 4) * 256;
                // Planks 7 and 8 repeat the colours of 5 and 6, and the snow is added further
                // down.
                int src = e == 8 ? 6 : e == 7 ? 5 : e;
                var a = DkSeasonCol[src, 0];
                var b = DkSeasonCol[src, 1];
                if (src == 5) { a = tone0; b = tone1; }      // the bark, in the bark's own hue
                // Texels outside every mask keep the mid leaf colour at alpha 0, so filtering next
                // to an edge blends toward leaf colour rather than black.
                Color32 leaf = Gam(Color.Lerp(a, b, 0.5f), 0);
                Color32 craw = Gam(barkLin * 0.9f, 255);
                Color32 twig = Gam(DkFirTwigCol, 255);
                for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
                {
                    // Every plank reads the same 256 rows: nm from the left panel, bm from the
                    // middle one, wm from the right one.
                    Color32 nm = pm[y * 768 + x], bm = pm[y * 768 + 256 + x], wm = pm[y * 768 + 512 + x];
                    Color32 px = leaf;                  // black in the masks is air, alpha 0
                    // Plank 5 draws bark where the middle red is set. Plank 6 draws foliage where
                    // the middle green is set and twigs where the middle red is set. The others
                    // draw needles from the left green, shaded by its blue, and craw from the left
                    // red.
                    if (src == 5)
                    {
                        // A fixed dither: (x*7+y*13)%5 gives 0 to 4, so the blend goes in
                        // quarters. At x=1, y=0 it is 7%5=2, a blend of 0.5.
                        if (bm.r > 127) px = Gam(Color.Lerp(a, b, ((x * 7 + y * 13) % 5) / 4f), 255);
                    }
                    else if (src == 6)
                    {
                        if (bm.g > 127) px = Gam(Color.Lerp(a, b, bm.b / 255f), 255);
                        else if (bm.r > 127) px = twig;
                    }
                    else if (nm.g > 127)
                        px = Gam(Color.Lerp(a, b, nm.b / 255f), 255);
                    else if (nm.r > 127) px = craw;
                    // Snow overrides whatever colour was chosen: on plank 7 where the right
                    // panel's red is set, on plank 8 where its green is set.
                    if ((e == 7 && wm.r > 127) || (e == 8 && wm.g > 127))
                        px = Gam(Color.Lerp(DkSnowDark, DkSnowLight, wm.b / 255f), 255);    // the snow
                    atlas[(y0 + y) * 1024 + x0 + x] = px;
                }
            }
            // The mip chain is only allocated here; the levels are filled by hand below.
            var tex = new Texture2D(1024, 1024, TextureFormat.RGBA32, true)
                { name = "dalkey larch needles", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            tex.SetPixels32(atlas);
            float[] drop = new float[16];            // alpha>=128 fraction per plank at mip 0
            // For example, 26214 of 65536 texels above 127 gives a coverage of 0.4.
            for (int e = 0; e < 16; e++) { int x0 = (e % 4) * 256, y0 = (e / 4) * 256; int cov = 0;
                for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
                    if (atlas[(y0 + y) * 1024 + x0 + x].a > 127) cov++;
                drop[e] = cov / 65536f; }
            int msz = 1024;
            Color32[] pmip = atlas;
            // Each level is built from the previous one after that level's alpha rescale, so the
            // correction carries down the chain.
            for (int lv = 1; lv < tex.mipmapCount; lv++)
            {
                int nsz = Mathf.Max(1, msz / 2);
                Color32[] mip = new Color32[nsz * nsz];
                for (int my = 0; my < nsz; my++) for (int mx = 0; mx < nsz; mx++)
                {
                    // The m sums take all four texels; the s sums take only texels with alpha
                    // above 0.
                    int mr = 0, mg = 0, mb = 0, ma = 0, sr2 = 0, sg2 = 0, sb2 = 0;
                    for (int sy = 0; sy < 2; sy++) for (int sx = 0; sx < 2; sx++)
                    {
                        // Min keeps the 2 x 2 read inside the previous level.
                        Color32 q = pmip[Mathf.Min(msz - 1, 2 * my + sy) * msz + Mathf.Min(msz - 1, 2 * mx + sx)];
                        mr += q.r; mg += q.g; mb += q.b; ma += q.a;
                        if (q.a > 0) { sr2 += q.r; sg2 += q.g; sb2 += q.b; }
                    }
                    // Counts the texels with alpha above 0; their colour sum is divided by this
                    // count.
                    int wq = 0;
                    for (int sy = 0; sy < 2; sy++) for (int sx = 0; sx < 2; sx++)
                        if (pmip[Mathf.Min(msz - 1, 2 * my + sy) * msz + Mathf.Min(msz - 1, 2 * mx + sx)].a > 0) wq++;
                    // The straight mean would paint cut-out-white outside the hole; the opaque texels' own average needs no threshold.
                    mip[my * nsz + mx] = wq > 0
                        ? new Color32((byte)(sr2 / wq), (byte)(sg2 / wq), (byte)(sb2 / wq), (byte)Mathf.Min(255, Mathf.RoundToInt(ma / 4f * 1f)))
                        : new Color32((byte)(mr / 4), (byte)(mg / 4), (byte)(mb / 4), 0);
                }
                // A plank's width at this level, with 4 planks per row: at 512 it is 128. Below
                // nsz 4 it is 0 and no rescale is done.
                int we = nsz / 4;
                if (we >= 1) for (int e = 0; e < 16; e++)
                {
                    // Planks that had no coverage at mip 0 are left as averaged.
                    if (drop[e] <= 0f) continue;
                    int mx0 = (e % 4) * we, my0 = (e / 4) * we;
                    var hist = new int[256];
                    for (int y = 0; y < we; y++) for (int x = 0; x < we; x++) hist[mip[(my0 + y) * nsz + mx0 + x].a]++;
                    // The number of texels that should stay above the cutoff, e.g. 0.4 * 128 * 128
                    // rounds to 6554.
                    int need = Mathf.Max(1, Mathf.RoundToInt(drop[e] * we * we));
                    int acc = 0, thr = 255;
                    // Walks down from 255 until that many texels are at or above v, and v becomes
                    // the threshold. If the count is never reached, thr stays 255 and the alphas
                    // are halved.
                    for (int v = 255; v >= 1; v--) { acc += hist[v]; if (acc >= need) { thr = v; break; } }
                    // Maps the threshold to about 128. With thr 90, sc is about 1.417 and 90
                    // becomes 128, which passes the 0.5 cutoff that DkWoodMats sets.
                    float sc = 127.5f / Mathf.Max(1, thr);
                    for (int y = 0; y < we; y++) for (int x = 0; x < we; x++)
                    {
                        int idx = (my0 + y) * nsz + mx0 + x;
                        Color32 q = mip[idx];
                        q.a = (byte)Mathf.Clamp(Mathf.RoundToInt(q.a * sc), 0, 255);
                        mip[idx] = q;
                    }
                }
                tex.SetPixels32(mip, lv);
                pmip = mip; msz = nsz;
            }
            // Uploads without regenerating mips, which would overwrite the hand-made levels, and
            // drops the CPU copy.
            tex.Apply(false, true);
            return AlveLia.TextureLook.Sig(tex, "DkNeedleAtlas");
        }

        /// <summary>
        /// Returns a 512 x 256 bark texture of two 256 planks, reports its source in said and the
        /// left plank's mean linear colour in barkLin, and makes _dkLogBarkTex on first use. An
        /// exception only turns off the read path it came from.
        /// </summary>
        private Texture2D DkBarkAtlas(out string said, out Color barkLin)
        {
            Color32[] src = null;
            said = "";
            double ax = 0, ay = 0, az = 0;   // the converted average
            try
            {
                var cloverPath = Path.Combine(Application.dataPath, CloverFile);
                // DXT1 support is required because the raw bytes are loaded as a DXT1 texture.
                if (File.Exists(cloverPath) && SystemInfo.SupportsTextureFormat(TextureFormat.DXT1))
                {
                    var raw = new byte[BarkBytes];
                    // FileShare.ReadWrite lets the open succeed while other handles read or write
                    // the file.
                    using (var fs = new FileStream(cloverPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        if (fs.Length >= BarkAt + BarkBytes)   // else the data is absent in this install
                        {
                            fs.Seek(BarkAt, SeekOrigin.Begin);
                            // Read may return fewer bytes than asked for, so the loop reads until
                            // the buffer is full or the stream ends.
                            for (int off = 0; off < BarkBytes;)
                            {
                                int r = fs.Read(raw, off, BarkBytes - off);
                                if (r <= 0) break;
                                off += r;
                            }
                        }
                    // FNV-1a over every DkChunk-th byte, compared with BarkPrint below.
                    uint h = 2166136261u;
                    for (int i = 0; i < raw.Length; i += DkChunk) h = (h ^ raw[i]) * 16777619u;
                    if (h == BarkPrint)
                    {
                        var back = new Texture2D(512, 512, TextureFormat.DXT1, true);
                        back.LoadRawTextureData(raw);
                        back.Apply(false, false);
                        // GetPixels32 decodes mip 0 to 512 x 512 texels.
                        src = back.GetPixels32();
                        UnityEngine.Object.Destroy(back);
                        said = "the game's bark (read from its files)";
                    }
                }
            }
            catch (Exception) { src = null; }
            if (src == null)
                try
                {
                    // Searches every loaded texture and takes the first one with the name.
                    foreach (var t in Resources.FindObjectsOfTypeAll<Texture2D>())
                    {
                        if (t == null || t.name != "Tree Leaves 1 edited") continue;
                        var big = RenderTexture.GetTemporary(512, 512, 0, RenderTextureFormat.ARGB32);
                        var prev = RenderTexture.active;
                        // Blit copies on the GPU, so the source need not be CPU-readable;
                        // ReadPixels then brings the copy back.
                        Graphics.Blit(t, big);
                        RenderTexture.active = big;
                        var rb = new Texture2D(512, 512, TextureFormat.RGBA32, false);
                        rb.ReadPixels(new Rect(0, 0, 512, 512), 0, 0);
                        rb.Apply();
                        src = rb.GetPixels32();
                        UnityEngine.Object.Destroy(rb);
                        // The previous render target is restored before the temporary one is
                        // released.
                        RenderTexture.active = prev;
                        RenderTexture.ReleaseTemporary(big);
                        said = "the game's bark (from memory)";
                        break;
                    }
                }
                catch (Exception) { src = null; }
            if (src == null) said = "a plain brown (the game's bark picture was not found)";
            // Each 512-wide row holds the left plank in x 0 to 255 and the right plank in 256 to
            // 511.
            var pix = new Color32[256 * 256 * 2];
            var base0 = new Color(0.42f, 0.36f, 0.31f);
            var tone0 = new Color(0.47f, TcZ, 0.35f);
            var tone1 = new Color(0.32f, CabP, TcY1);
            for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
            {
                Color lin = base0;
                if (src != null)
                {
                    float ar = 0, ag = 0, ab = 0;
                    for (int sy = 0; sy < 2; sy++) for (int sx = 0; sx < 2; sx++)
                    {
                        // A 2 x 2 box downsample of the 512 source to 256, summed in linear light.
                        Color32 q = src[(2 * y + sy) * 512 + 2 * x + sx];
                        ar += Mathf.GammaToLinearSpace(q.r / 255f);
                        ag += Mathf.GammaToLinearSpace(q.g / 255f);
                        ab += Mathf.GammaToLinearSpace(q.b / 255f);
                    }
                    // Keeps 45% of the source and 55% of base0. For example, source red 0.2
                    // against 0.42 gives 0.2 + 0.55 * 0.22 = 0.321.
                    lin = Color.Lerp(new Color(ar / 4, ag / 4, ab / 4), base0, 0.55f);
                }
                // The left plank takes tone0 and the right takes tone1; both are opaque.
                pix[y * 2 * 256 + x] = Gam(new Color(lin.r * tone0.r, lin.g * tone0.g, lin.b * tone0.b), 255);
                pix[y * 2 * 256 + 256 + x] = Gam(new Color(lin.r * tone1.r, lin.g * tone1.g, lin.b * tone1.b), 255);
                // Only the left plank is summed, over its 65536 texels.
                ax += lin.r * tone0.r; ay += lin.g * tone0.g; az += lin.b * tone0.b;
            }
            // The mean in linear light.
            barkLin = new Color((float)(ax / 65536), (float)(ay / 65536), (float)(az / 65536));
            // Repeat wrap lets bark v coordinates above 1 tile up the trunk.
            var dk = new Texture2D(512, 256, TextureFormat.RGBA32, true)
                { name = "dalkey larch bark", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            dk.SetPixels32(pix);
            // The camp's logs: the first half of this same plank.
            if (_dkLogBarkTex == null)
            {
                var half = new Color32[256 * 256];
                // Copies the first 256 columns of each row from pix, not from dk.
                for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++) half[y * 256 + x] = pix[y * 2 * 256 + x];
                _dkLogBarkTex = new Texture2D(256, 256, TextureFormat.RGBA32, true)
                    { name = "dalkey larch bark (the camp's logs)", wrapMode = TextureWrapMode.Repeat,
                      filterMode = FilterMode.Trilinear, anisoLevel = 4 };
                _dkLogBarkTex.SetPixels32(half);
                // Generates mips and makes this texture non-readable.
                _dkLogBarkTex.Apply(true, true);
            }
            dk.Apply(true, true);
            return AlveLia.TextureLook.Sig(dk, "DkBarkAtlas");
        }
        /// <summary>
        /// Builds the bark material once and returns the cache afterwards. Only this path writes
        /// _dkBarkSaid and _dkBarkLin.
        /// </summary>
        private Material DkBarkMatOnce()
        {
            if (_dkBarkMat != null) return _dkBarkMat;
            var bark = DkBarkAtlas(out _dkBarkSaid, out _dkBarkLin);
            Material gameBark = null;
            try { foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && m.name == "tree wood tex") { gameBark = m; break; } }
            catch (Exception) { }
            // Copies the game material when one is found, so the game's own is untouched;
            // otherwise it uses Standard, or _sh when Standard is not found.
            _dkBarkMat = gameBark != null ? new Material(gameBark) : new Material(Shader.Find("Standard") ?? _sh);
            _dkBarkMat.name = "martello tower dalkey larch bark";
            _dkBarkMat.mainTexture = bark; _dkBarkMat.mainTextureScale = Vector2.one;
            _dkBarkMat.mainTextureOffset = Vector2.zero;
            _dkBarkMat.color = Color.white;
            if (_dkBarkMat.HasProperty("_Glossiness")) _dkBarkMat.SetFloat("_Glossiness", 0f);
            // Appended only on the first build, because later calls return early.
            _dkBarkSaid += gameBark != null ? " on a copy of the game's 'tree wood tex'" : "";
            return _dkBarkMat;
        }

        // The camp's logs wear a copy of the larches' bark material, its picture exchanged for the logs' plank.
        internal Material DkLogBarkMat(out string said)
        {
            // Makes sure the bark material and _dkLogBarkTex exist. Each call returns a new
            // material.
            DkBarkMatOnce();
            said = "the larches' own bark (" + _dkBarkSaid + ")";
            return AlveLia.TextureLook.SigMat(new Material(_dkBarkMat)
            {
                name = "tamarack camp bark (the larches' own)",
                mainTexture = _dkLogBarkTex, mainTextureScale = Vector2.one,
                mainTextureOffset = Vector2.zero, color = Color.white,
            }, "DkLogBarkMat");
        }

        private void DkWoodMats(string dir)
        {
            // Returns only when both materials exist. If only the bark one exists, DkBarkMatOnce
            // just returns its cache.
            if (_dkNeedleMat != null && _dkBarkMat != null) return;
            // Must come before DkNeedleAtlas, because it sets the _dkBarkLin that the needles are
            // tinted with.
            DkBarkMatOnce();
            string needleSaid;
            var needles = DkNeedleAtlas(dir, _dkBarkLin);
            _dkNeedleMat = TowerWalk.TrailMat(Shader.Find("Standard") ?? _sh, needles, out needleSaid);
            _dkNeedleMat.name = "martello tower dalkey larch needles";
            _dkNeedleMat.color = Color.white;
            // The cutoff of 0.5 matches the mip alpha rescale to 127.5 in DkNeedleAtlas.
            if (_dkNeedleMat.HasProperty("_Cutoff")) _dkNeedleMat.SetFloat("_Cutoff", 0.5f);
            if (_dkNeedleMat.HasProperty("_Glossiness")) _dkNeedleMat.SetFloat("_Glossiness", 0f);
            if (_dkNeedleMat.HasProperty("_SpecularHighlights")) _dkNeedleMat.SetFloat("_SpecularHighlights", 0f);
            // Standard picks its shader variant by keyword, so the keyword is enabled alongside
            // the float.
            _dkNeedleMat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            if (_dkNeedleMat.HasProperty("_GlossyReflections")) _dkNeedleMat.SetFloat("_GlossyReflections", 0f);
            _dkNeedleMat.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
            _dkWoodMatSaid = "needles " + needleSaid + ", bark " + _dkBarkSaid;
        }

        /// <summary>
        /// Appends one tree to shared lists, with indices offset by what is already there. Trunk
        /// triangles go to bark and needle and spike triangles to ndl; top marks upper-film
        /// vertices, and stems, when given, get branch tubes.
        /// </summary>
        private static void DkLarchMesh(DkLarch t, bool lod1,
            List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<bool> top, List<int> bark, List<int> ndl,
            out int ndlStart, out int ndlCount, DkStems stems = null)
        {
            // The seed makes each tree repeatable. LOD1 uses a different sequence from LOD0.
            var rnd = new System.Random(t.seed * 7 + (lod1 ? 3 : 0));
            Func<float, float, float> Dev = (a, b) => a + (float)rnd.NextDouble() * (b - a);
            float H = t.h, foot = t.g;
            var at = new Vector3(t.x, foot, t.z);
            var up = Vector3.up;
            // Any other kind letter takes the default branch below.
            bool old = t.kind == 'o', young = t.kind == 'y', fir = t.kind == 'f';
            // Trunk radius as a share of height: an old tree 10 high gets 0.21.
            float baseFat = (old ? 0.021f : young ? 0.024f : 0.016f) * H;
            // Old trees use the right bark plank, because u spans half the atlas from here.
            float barkU = old ? 0.5f : 0f;
            // LOD1 has two rings. LOD0 has five, the second at a fixed 0.7 up.
            float[] ys = lod1 ? new[] { 0f, CreekFloor0 * H } : new[] { 0f, 0.7f, 0.32f * H, 0.68f * H, H };
            int segs = lod1 ? 3 : 6;
            int trunkStart = v.Count;
            for (int si = 0; si < ys.Length; si++)
            {
                float hh = ys[si];
                // Tapers to a tenth at the top, with a 1.35 flare at the foot. For H 10 and
                // baseFat 0.21, the ring at 3.2 gets 0.21 * 0.712 ≈ 0.15.
                float fat = baseFat * (1f - 0.9f * (hh / H)) * (si == 0 ? 1.35f : 1f);
                float vv = si == 0 ? -0.3f : hh;      // the bark wears a little low to the ground
                // segs+1 vertices per ring, with the seam repeated so that u can run from barkU to
                // barkU+0.5.
                for (int j = 0; j <= segs; j++)
                {
                    float ang = 6.2831855f * j / segs;
                    var rr = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                    v.Add(at + rr * fat + up * vv);
                    n.Add((rr + up * 0.1f).normalized);
                    // v comes from hh, so the lowered bottom ring still has v 0.
                    uv.Add(new Vector2(barkU + 0.5f * j / segs, hh / CampLarchBarkV));
                    top.Add(false);
                }
            }
            for (int si = 0; si + 1 < ys.Length; si++)
                for (int j = 0; j < segs; j++)
                {
                    // a and b are on ring si, and dd and cc on the ring above. n[a] points
                    // outward, so Tri winds each quad face outward.
                    int a = trunkStart + si * (segs + 1) + j, b = a + 1, cc = a + segs + 2, dd = a + segs + 1;
                    Tri(v, bark, a, dd, cc, n[a]);
                    Tri(v, bark, a, cc, b, n[a]);
                }
            float crownBase, baseReach;
            int whorls;
            // Crown start, branch reach and whorl count, by kind.
            if (fir) { crownBase = H * Dev(0.15f, CabP); baseReach = 0.135f * H * Dev(0.9f, 1.1f); whorls = H > LhNearReach ? 11 : StoreBarrel; }
            else if (young) { crownBase = Mathf.Max(0.7f, H * Dev(0.16f, 0.26f)); baseReach = TcLidY0 * H * Dev(0.9f, 1.1f); whorls = Mathf.Clamp((int)(H / 1.1f), 5, 8); }
            else if (old) { crownBase = H * Dev(0.5f, 0.62f); baseReach = 0.125f * H * Dev(0.85f, 1.1f); whorls = 9; }
            else { crownBase = H * Dev(LhBeamClear, TobDayHi); baseReach = CabR * H * Dev(0.9f, 1.1f); whorls = H > LhNearReach ? 11 : StoreBarrel; }
            // For example, 11 whorls become 3, and 9 also become 3.
            if (lod1) whorls = Mathf.Max(3, whorls / 3);
            // y runs from crownBase at the first whorl up toward H, over the crown's length
            // crownLen. For example, with H 10 and crownBase 2, whorl k=4 of 8 sits near 6.
            float crownLen = H - crownBase, spin = t.yaw;
            // Needle vertices start here. Stem vertices go to stems' own lists and are not
            // counted.
            ndlStart = v.Count;
            int LCrings = lod1 ? 1 : 2;
            for (int k = 0; k < whorls; k++)
            {
                // Jitters each whorl by up to 0.15 of a step.
                float h = (k + Dev(-0.15f, 0.15f)) / whorls;
                float y = crownBase + crownLen * h;
                // Reach shrinks toward the top: with baseReach 2 and h 0.5 it is 2 * 0.473 + 0.15
                // ≈ 1.1.
                float r = (baseReach * Mathf.Pow(Mathf.Max(0, 1f - h), 1.08f) + 0.15f) * (old ? Dev(0.7f, 1.15f) : 1f);
                float drop = r * (old ? Dev(0.65f, 0.9f) : Dev(LhGlowDeg, 0.78f));
                // Turns each whorl by the golden angle.
                spin += 137.5f;
                drop = Mathf.Max(drop, crownLen / whorls * Dev(1.3f, PierHalf));
                // Old trees drop about a fifth of their whorls after the first, once spin and the
                // random draws have advanced.
                if (old && k > 0 && rnd.NextDouble() < 0.2) continue;
                // rnd.Next(2) is 0 or 1, so old trees get 2 or 3 arms.
                int nleg = lod1 ? 3 : (old ? 2 + rnd.Next(2) : fir ? 5 : 4);
                for (int i = 0; i < nleg; i++)
                {
                    float ang = (spin + i * 360f / nleg + Dev(-18f, 18f)) * Mathf.Deg2Rad;
                    var rr = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                    var side = new Vector3(-rr.z, 0, rr.x);
                    // Width at the arm's root; w1 is its tip width, widened for LOD1.
                    float w0 = r * LhBeamClear,
                        w1 = r * (old ? Dev(0.95f, 1.2f) : fir ? Dev(1f, 1.2f) : Dev(1.05f, 1.3f)) * (lod1 ? 1.3f : 1f);
                    float yBase = y;
                    // The droop is at most drop+CabP and at most the height above max(LhStrength,
                    // yBase/2), but never under 0.2. pt starts 0.25 behind the axis at yBase+CabP,
                    // and its fall grows as s^1.7, so the arm bends more toward the tip.
                    float fall = Mathf.Min(drop + CabP, Mathf.Max(0.2f, yBase + CabP - Mathf.Max(LhStrength, 0.5f * yBase)));
                    // the line, and each arm's normal = the film's own tangent
                    Func<float, Vector3> pt = s => at + up * (yBase + CabP - fall * Mathf.Pow(s, 1.7f))
                        + rr * (-0.25f + (r + CabP) * s);
                    // Two films per arm at the same positions: 0 is the upper one and 1 the under
                    // one, each with its own normals.
                    for (int side2 = 0; side2 < 2; side2++)
                    {
                        int start = v.Count;
                        for (int q = 0; q <= LCrings; q++)
                        {
                            float s = (float)q / LCrings;
                            Vector3 c = pt(s);
                            // Tangent by a central difference, clamped at both ends of the arm.
                            var ftan = (pt(Mathf.Min(1f, s + CreekFilm)) - pt(Mathf.Max(0f, s - CreekFilm))).normalized;
                            var wide = Vector3.Cross(ftan, side).normalized;
                            // Flipped so that the across-film direction points upward.
                            if (wide.y < 0) wide = -wide;
                            Vector3 nor = side2 != 0 ? (-wide * CreekFloor0 + rr * LhStrength - up * 0.1f).normalized
                                : (wide * CreekFloor0 + rr * LhStrength + up * 0.15f).normalized;
                            float span = Mathf.Lerp(w0, w1, s);
                            // The u span widens from 0.35–0.65 at the root to 0–1 at the tip.
                            float halfU = 0.15f + 0.35f * s;
                            v.Add(c - side * span * 0.5f); v.Add(c + side * span * 0.5f);
                            n.Add(nor); n.Add(nor);
                            uv.Add(new Vector2(0.5f - halfU, s)); uv.Add(new Vector2(0.5f + halfU, s));
                            top.Add(side2 == 0); top.Add(side2 == 0);
                        }
                        for (int q = 0; q < LCrings; q++)
                        {
                            // a and b are row q, cc and dd row q+1.
                            int a = start + 2 * q, b = a + 1, cc = a + 2, dd = a + 3;
                            Vector3 want = Vector3.Cross(v[cc] - v[a], side);
                            if (want.y < 0) want = -want;
                            if (side2 == 1) want = -want;      // each face toward its own sky
                            Tri(v, ndl, a, b, dd, want); Tri(v, ndl, a, dd, cc, want);
                        }
                    }
                    // Stems are built only when lists are given, and only for non-fir arms longer
                    // than 1.
                    if (stems != null && !fir && r > 1f)
                    {
                        int st0 = stems.v.Count;
                        float branchLen = r + fall;
                        float u0 = CabP / (r + CabP);
                        // Capped by both reach and the trunk radius at this height, with TcLip as
                        // a floor. r 2 gives 0.055 unless the trunk is thinner.
                        float stemR = Mathf.Max(TcLip, Mathf.Min(0.035f + 0.01f * r,
                            0.7f * baseFat * (1f - 0.9f * (y / H))));
                        for (int wi = 0; wi < 3; wi++)
                        {
                            // Three rings, at u0, halfway along and at the tip.
                            float ww = u0 + (1f - u0) * wi * 0.5f;
                            float rw = stemR * (1f - CreekBank * wi * 0.5f);
                            Vector3 c = pt(ww);
                            var ftan = (pt(Mathf.Min(1f, ww + CreekFilm)) - pt(Mathf.Max(0f, ww - CreekFilm))).normalized;
                            // A frame across the branch for the triangular cross-section.
                            Vector3 e1 = Vector3.Cross(ftan, up).normalized, e2 = Vector3.Cross(ftan, e1);
                            for (int j = 0; j < 3; j++)
                            {
                                float an = j * 2f * Mathf.PI / 3f;
                                var nor = e1 * Mathf.Cos(an) + e2 * Mathf.Sin(an);
                                stems.v.Add(c + nor * rw); stems.n.Add(nor);
                                stems.uv.Add(new Vector2(barkU + 0.5f * j / 3f, ww * branchLen / CampLarchBarkV));
                            }
                        }
                        for (int wg = 0; wg < 2; wg++) for (int j = 0; j < 3; j++)
                        {
                            // Two segments of three sides each, with no end caps.
                            int I = st0 + wg * 3 + j, J = st0 + wg * 3 + (j + 1) % 3, K = I + 3, L = J + 3;
                            // The sum of the two vertex normals points out of that side.
                            Tri(stems.v, stems.t, I, K, L, (stems.n[I] + stems.n[J]) * 1f);
                            Tri(stems.v, stems.t, I, L, J, (stems.n[I] + stems.n[J]) * 1f);
                        }
                    }
                }
            }
            // A top spike, on LOD0 only.
            if (!lod1)
            {
                Vector3 m = at + up * (H + LhBeamClear);
                float f1 = Mathf.Min(0.45f, 0.035f * H), f2 = Mathf.Min(FortSideDrop, 0.13f * H);
                // Two crossed pairs, 90 degrees apart.
                for (int sh = 0; sh < 2; sh++)
                {
                    float ang = (spin + sh * 90f) * Mathf.Deg2Rad;
                    var rr = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                    var side = new Vector3(-rr.z, 0, rr.x);
                    for (int end = 0; end < 2; end++)
                    {
                        // Each triangle is added twice with normals toward opposite sides. Tri
                        // winds each copy to its normal, so the spike shows from both sides.
                        Vector3 tip = (end == 0 ? side : -side) * 0.5f + up * 0.5f;
                        Vector3 nrm = tip.normalized;
                        int idx = v.Count;
                        v.Add(m - rr * f1 - up * f2); v.Add(m + rr * f1 - up * f2); v.Add(m);
                        n.Add(nrm); n.Add(nrm); n.Add(nrm);
                        top.Add(false); top.Add(false); top.Add(false);
                        uv.Add(new Vector2(0.44f, 0.55f)); uv.Add(new Vector2(0.56f, 0.55f)); uv.Add(new Vector2(0.5f, 0.97f));
                        Tri(v, ndl, idx, idx + 1, idx + 2, want: nrm);
                    }
                }
            }
            // Includes the spike vertices.
            ndlCount = v.Count - ndlStart;
        }

        /// <summary>
        /// Keeps a, b, c when the edges' cross product agrees with want, zero included, and swaps
        /// the last two otherwise.
        /// </summary>
        private static void Tri(List<Vector3> v, List<int> t, int a, int b, int c, Vector3 want)
        {
            if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), want) >= 0f) { t.Add(a); t.Add(b); t.Add(c); }
            else { t.Add(a); t.Add(c); t.Add(b); }
        }
    }
}
