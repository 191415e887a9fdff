/*
 * Fills a store with scenery props: shelf goods, floor kegs and sacks, tools on the walls, coats
 * and hats, and some of the game's own items. Ordinary props are added to CampMb batches, one per
 * material, and each batch becomes one mesh at the end. The game's own items go through PropGame
 * into a PropBag, which PropBagMake turns into meshes. One System.Random with a fixed seed makes
 * every random choice, so any change to the order or number of draws changes everything placed
 * after it. Each finished part adds a phrase to a list, and the counters and phrases are joined
 * into the returned summary.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        // the store's contents: jars, tins, bottles, kegs and sacks on the shelves, saws and
        // a grindstone on one side wall, coats and hats on the other, axes and rope on the
        // front wall, and some of the game's own things among them
        string CampStoreProps(Transform F, CampBox b)
        {
            // hx and d are the half width and half depth. sx and sz are the inner wall faces,
            // inset by CabR. deep holds when the store is deeper than it is wide.
            float hx = b.w * 0.5f, d = b.d * 0.5f;
            // Only a deep store gets the hanging lanterns further down.
            bool deep = b.d > b.w;
            float sx = hx - CabR, sz = d - CabR;
            // Each finished part adds one phrase here, and the phrases are joined with "; " into
            // the returned text.
            List<string> done = new List<string>();
            // The props parent is placed under F with worldPositionStays false, so every local
            // position below is relative to F.
            Transform props = new GameObject("store props (scenery)").transform;
            props.SetParent(F, false);
            // A fixed seed gives the same sequence of draws on every run.
            System.Random rnd = new System.Random(9621);
            // Each call uses one draw and maps it linearly into [lo, hi). For example, rNext(-5,
            // 5) with a draw of 0.25 gives -2.5.
            Func<float, float, float> rNext = (lo, hi) => lo + (hi - lo) * (float)rnd.NextDouble();
            // The texture seed comes from the name's length and the colour's red value. For
            // "cork", that is 9600 + 4*7 + 138 = 9766, so two materials with the same name length
            // and red value share a pattern.
            Func<string, Color32, float, float, Material> mk = (n, c, amp, gloss) =>
                CampMat(n, CampTex(CampMottled(32, c, amp, 4, 9600 + n.Length * 7 + c.r, 0.03f)),
                    Color.white, gloss);
            Material glMat = mk("jar glass", new Color32(132, 146, 136, 255), 4f, 0.55f),
                     corkM = mk("cork", new Color32(138, 106, 72, 255), 8f, CreekFilm),
                     sawM = mk("saw steel", new Color32(84, 84, 86, 255), 5f, 0.35f),
                     ashM = mk("ash handles", new Color32(150, 122, 86, 255), 6f, 0.08f),
                     sackM = mk("burlap", new Color32(146, 122, 88, 255), 10f, 0.02f),
                     stoneM = mk("grindstone", new Color32(148, 138, 118, 255), LhSpotAngle, 0.04f),
                     greenM = mk("bottle green", new Color32(40, 60, 42, 255), 4f, LhGlowDeg),
                     brownM = mk("bottle brown", new Color32(70, 44, 24, 255), 4f, LhGlowDeg);
            // The index into this array is the jar's kind, which selects its colour, material and
            // batch. The shelf loop picks kinds by these indices.
            string[] jarName = { "pickles", "preserves", "honey", "flour", "beans", "salt",
                "nails", "buttons", "tobacco", "oats" };
            Color32[] jarC = {
                new Color32(92, 100, 56, 255), new Color32(104, 42, StoreTrout, 255),
                new Color32(150, 104, 42, 255), new Color32(206, 198, 176, 255),
                new Color32(118, 86, 60, 255), new Color32(212, 210, 200, 255),
                new Color32(78, 76, 74, 255), new Color32(150, 136, 112, 255),
                new Color32(92, 62, StoreTrout, 255), new Color32(176, 156, 118, 255)
            };
            // jarC is read with the same index k, so it needs at least as many entries as jarName.
            Material[] jarM = new Material[jarName.Length];
            CampMb[] jarB = new CampMb[jarName.Length];
            for (int k = 0; k < jarName.Length; k++)
            {
                // Kind 6 gets a stronger mottle (14 rather than 9) and a different gloss from the
                // other jars.
                jarM[k] = mk("jar of " + jarName[k], jarC[k], k == 6 ? 14f : 9f,
                    k == 6 ? LhBeamClear : CabP);
                jarB[k] = new CampMb(LhBeamClear);
            }
            Color32[] tinC = {
                new Color32(112, SurfPool, 38, 255), new Color32(62, 76, 88, 255),
                new Color32(150, 116, 52, 255), new Color32(40, 40, 38, 255)
            };
            // A tin's kind is drawn with rnd.Next(tinC.Length), so adding a colour here adds a tin
            // kind.
            Material[] tinM = new Material[tinC.Length];
            CampMb[] tinB = new CampMb[tinC.Length];
            for (int k = 0; k < tinC.Length; k++)
            {
                tinM[k] = mk("tin paint " + k, tinC[k], 6f, 0.2f);
                tinB[k] = new CampMb(LhBeamClear);
            }
            // Each batch becomes one mesh at the end, and the material is set there, not by the
            // batch's name.
            CampMb glassB = new CampMb(LhBeamClear), corkB = new CampMb(LhBeamClear),
                   iron = new CampMb(0.5f), sawBlades = new CampMb(0.5f),
                   ashB = new CampMb(0.5f, 1.2f, true), oakB = CampOakMb(),
                   sackB = new CampMb(LhGlowDeg), stoneB = new CampMb(LhGlowDeg),
                   ropeB = new CampMb(0.5f), bottlesG = new CampMb(LhBeamClear),
                   bottlesB = new CampMb(LhBeamClear), ends = new CampMb(TobDayHi);
            // Collects the game's own items placed by PropGame; PropBagMake turns them into meshes
            // at the end.
            PropBag bag = new PropBag();
            // Goes up by one for each jar, tin, bottle, keg or sack built by the lambdas below.
            int ours = 0;
            // a jar: a painted body, a glass shoulder and neck, and a cork or a tin lid
            Action<int, Vector3, float, float, bool> jar = (kind, p, r, h, tinLid) =>
            {
                // The radii pair with the heights entry by entry. The body narrows to 0.86r at
                // 0.86h, which is exactly where the glass piece starts. For r = 0.05 and h = 0.2,
                // the body ends at radius 0.043 and height 0.172.
                PropLathe(jarB[kind], p,
                    new[] { r * 0.9f, r, r, r * 0.86f },
                    new[] { 0f, 0.008f, h * 0.78f, h * 0.86f }, StoreBarrel, false, true);
                PropLathe(glassB, p, new[] { r * 0.86f, r * 0.72f, r * 0.72f },
                    new[] { h * 0.86f, h * 0.9f, h }, StoreBarrel, false, false);
                // The lid sits from h up to h + 0.016; a tin lid goes into the iron batch and a
                // cork into the cork batch.
                PropLathe(tinLid ? iron : corkB, p, new[] { r * 0.78f, r * 0.78f },
                    new[] { h, h + 0.016f }, StoreBarrel, true, false);
                ours++;
            };
            // a painted tin with a rim at the bottom and a lid on top
            Action<int, Vector3, float, float> tin = (kind, p, r, h) =>
            {
                // The painted body runs from LhBeamFog up to h - LhBeamFog. The two iron rims fill
                // the rest, from 0 and up to h + 0.004, so the three pieces meet without a gap.
                // The rims are 3% wider than the body.
                PropLathe(tinB[kind], p, new[] { r, r }, new[] { LhBeamFog, h - LhBeamFog },
                    PlayerOnlyLayer, false, false);
                PropLathe(iron, p, new[] { r * 1.03f, r * 1.03f }, new[] { 0f, LhBeamFog },
                    PlayerOnlyLayer, false, true);
                PropLathe(iron, p, new[] { r * 1.03f, r * 1.03f, r * 0.9f },
                    new[] { h - LhBeamFog, h, h + 0.004f }, PlayerOnlyLayer, true, false);
                ours++;
            };
            // a green or a brown bottle on its bottom, with a neck and a cork
            Action<bool, Vector3, float, float> bottle = (green, p, r, h) =>
            {
                // Seven radii pair with seven heights, going from a shoulder down to a neck about
                // a third of the body's radius.
                PropLathe(green ? bottlesG : bottlesB, p,
                    new[] { r * 0.95f, r, r, r * 0.9f, r * 0.36f, r * LhBeamClear, r * 0.33f },
                    new[] { 0f, LhBeamFog, h * LhGlowDeg, h * 0.67f, h * CreekBank, h * 0.95f, h },
                    StoreBarrel, false, true);
                // The cork starts 0.004 below the neck's top, so it overlaps the bottle.
                PropLathe(corkB, p, new[] { r * 0.35f, r * 0.35f },
                    new[] { h - 0.004f, h + TcSkirt }, 8, true, false);
                ours++;
            };
            // a keg: oak staves and two iron hoops
            Action<Vector3, float, float> keg = (p, r, h) =>
            {
                // The staves bulge to the full r in the middle and narrow to 0.86r at both ends.
                PropLathe(oakB, p, new[] { r * 0.86f, r * 0.96f, r, r * 0.96f, r * 0.86f },
                    new[] { 0f, h * TcY1, h * 0.5f, h * 0.78f, h },
                    14, true, true, 1f, 1f, 0f, true);
                // The hoops sit at 10% and 90% of the height, each 0.028 tall and set slightly
                // wider than the staves' narrowing.
                foreach (float hp in new[] { 0.1f, 0.9f })
                {
                    float hr = r * 0.9f + LhBeamFog;
                    PropLathe(iron, p, new[] { hr, hr },
                        new[] { h * hp - 0.014f, h * hp + 0.014f }, 14, false, false);
                }
                ours++;
            };
            // burlap gathered at a tie: a sack on the floor
            Action<Vector3, float, float, float> sack = (p, r, h, turn) =>
            {
                // The turn argument is passed straight to the lathe and only sets how the sack is
                // turned.
                PropLathe(sackB, p,
                    new[] { r * 0.85f, r, r * 1.02f, r * 0.9f, r * 0.55f, r * 0.2f, r * 0.32f, r * 0.12f },
                    new[] { 0f, h * 0.12f, h * TobDayHi, h * 0.7f, h * 0.84f, h * 0.9f, h * 0.96f, h },
                    9, true, true, 1.14f, 0.86f, turn);
                PropLathe(ropeB, p, new[] { r * 0.24f, r * 0.24f },
                    new[] { h * 0.86f, h * 0.9f }, 8, false, false);
                ours++;
            };
            // Both rows sit near the -d side. Each row's z position is set a little inside these
            // values below, and floor items are centred halfway between them.
            float frontZ = -d + CabR + 0.02f,
                  backZ = -d + CabR + TobDayHi;
            // The usable shelf span is 0.1 inside each inner wall face.
            float xMin = -hx + CabR + 0.1f, xMax = hx - CabR - 0.1f;
            // clearOfPosts(x, half) holds only when x ± half stays at least 0.035 clear of each of these
            // three x positions. With half = 0.17, the centre must be 0.205 or more from each.
            float[] postX = { -hx + CabR + 0.175f, TcT, hx - CabR - 0.175f };
            Func<float, float, bool> clearOfPosts = (x, half) =>
            {
                foreach (float fx in postX)
                    if (Mathf.Abs(x - fx) < half + 0.035f) return false;
                return true;
            };
            // Shelf board heights, from the lowest shelf (level 0) to the top one.
            float[] shLv = { 0.59f, 1.19f, 1.79f };
            int spotted = 0;
            // On each shelf the front row is filled first and then the back row. Only the lowest
            // shelf's game items claim spans, so only that shelf's back row has to avoid anything.
            for (int lv = 0; lv < 3; lv++)
            {
                // The top shelf is 0.55 deep and the others 0.5. The depth also caps jar heights
                // and sets the height of the game items' boxes.
                float y = shLv[lv], depth = lv < 2 ? 0.5f : 0.55f;
                // Claimed x spans as (from, to). They are reset for each shelf.
                List<Vector2> spots = new List<Vector2>();
                foreach (bool front in new[] { true, false })
                {
                    // This is the row's z position: 0.1 in front of frontZ, or 0.09 short of
                    // backZ.
                    float d0 = front ? frontZ + 0.1f : backZ - 0.09f;
                    float start = xMin + LhInFW;
                    // start is the left edge of the next item, and each placed or skipped item
                    // moves it right.
                    while (start < xMax - LhInFW)
                    {
                        if (!front)
                        {
                            // In the back row, a 0.12-wide window that overlaps a claimed span
                            // makes start jump past that span plus 0.02 and try again. For
                            // example, with the span (0.3, 0.66) and start = 0.25, start becomes
                            // 0.68.
                            bool clash = false;
                            foreach (Vector2 s in spots)
                                if (start + 0.12f > s.x && start < s.y)
                                {
                                    start = s.y + 0.02f; clash = true;
                                }
                            if (clash) continue;
                        }
                        // There is one draw per slot, in the range 0 to 99. The branches below
                        // test it in order, so a slot that fails one branch's test or placement
                        // falls through to the next with the same pk.
                        int pk = rnd.Next(100);
                        // one of the game's things on the lowest shelf, taking the whole depth
                        if (lv == 0 && front && pk < 22 && clearOfPosts(start + 0.17f, 0.17f))
                        {
                            // The item is drawn from this list when the placement is tried.
                            int[] fk = { 387, 388, 389, 373 };
                            // When PropGame returns false, no span is claimed and the slot goes on
                            // to the ordinary props below. On success the item is centred in the
                            // shelf's depth, and it claims 0.36 of the back row.
                            if (PropGame(bag, fk[rnd.Next(fk.Length)],
                                V(start + 0.17f, y, (frontZ + backZ) * 0.5f),
                                rNext(-5f, 5f), V(CairnPostD, depth - 0.04f, CairnPostD), false))
                            {
                                spotted++;
                                spots.Add(new Vector2(start, start + 0.36f));
                                start += TcZ;
                                continue;
                            }
                        }
                        // This applies only to the middle shelf's front row. The centre start +
                        // 0.08 and the half width 0.08 match the item's 0.16 footprint.
                        if (lv == 1 && front && pk < StoreBarrel && clearOfPosts(start + 0.08f, 0.08f) &&
                            PropGame(bag, 381, V(start + 0.08f, y, d0), rNext(0f, 360f),
                                V(0.16f, depth - 0.04f, 0.16f), false))
                        {
                            // one of the game's things on the middle shelf
                            spotted++;
                            start += TcLidY0; continue;
                        }
                        // The top shelf allows this in both rows. Because of short-circuit
                        // evaluation, the item choice and the turn are drawn only after the posts
                        // check passes.
                        if (lv == 2 && pk < PlayerOnlyLayer && clearOfPosts(start + CreekFilm, CreekFilm) &&
                            PropGame(bag, rnd.Next(2) == 0 ? 40 : 55,
                                V(start + CreekFilm, y, d0), rNext(0f, 360f),
                                V(0.11f, depth - 0.04f, 0.11f), false))
                        {
                            spotted++;
                            start += 0.12f; continue;
                        }
                        // A top-shelf slot that failed the game-item branch can still land here if
                        // pk < 45.
                        if (lv == 2 && pk < 45)
                        {
                            // a bottle, green or brown, standing on the shelf
                            float rr = rNext(0.032f, 0.04f), dw = 2f * rr;
                            // When clearOfPosts fails, the bottle is skipped. The radius and the spacing
                            // are still drawn, but the colour and height are not, since those are
                            // arguments evaluated only by the call.
                            if (clearOfPosts(start + rr, rr))
                                bottle(rnd.Next(3) > 0, V(start + rr, y, d0), rr,
                                    front ? rNext(0.24f, 0.29f) : rNext(0.17f, 0.21f));
                            // start moves on even when the bottle was skipped, so the gap next to
                            // a post stays empty.
                            start += dw + rNext(TcLip, 0.03f);
                        }
                        else if (lv == 0 && pk < 55)
                        {
                            // a tin standing on the lowest shelf
                            float rr = rNext(0.045f, 0.065f), dw = 2f * rr;
                            // Like the bottles, a tin that would touch a post is skipped, but its
                            // width is still used up.
                            if (clearOfPosts(start + rr, rr))
                                tin(rnd.Next(tinC.Length), V(start + rr, y, d0), rr,
                                    front ? rNext(0.13f, 0.2f) : rNext(0.08f, 0.12f));
                            start += dw + rNext(0.01f, 0.03f);
                        }
                        else
                        {
                            // a jar, its contents chosen by the shelf
                            int[] kinds = lv == 0 ? new[] { 6, 7, 8, 5 }
                                : lv == 1 ? new[] { 0, 1, 2, 4, 0, 1 }
                                : new[] { 3, 9, 5, 8 };
                            // The middle shelf lists kinds 0 and 1 twice, so each has a 2/6 chance
                            // there, while the other kinds have 1/6.
                            int kind = kinds[rnd.Next(kinds.Length)];
                            // Front-row jars are drawn larger than back-row ones.
                            float rr = front ? rNext(CreekFilm, LhInFW) : rNext(0.04f, 0.055f),
                                  dw = 2f * rr;
                            float h = front ? rNext(CreekLip, 0.26f) : rNext(0.12f, 0.17f);
                            // A jar that would come within 0.03 of the shelf depth is cut to depth
                            // - CreekFilm.
                            if (h + 0.03f > depth) h = depth - CreekFilm;
                            if (clearOfPosts(start + rr, rr))
                                jar(kind, V(start + rr, y, d0), rr, h,
                                    kind >= 5 || rnd.Next(2) == 0);
                            start += dw + rNext(0.01f, 0.035f);
                        }
                    }
                }
            }
            // kegs and sacks on the floor under the shelves, clear of the posts
            {
                // On the floor, start is an item's centre rather than its left edge. A slot within
                // 0.2 + 0.035 of a post steps 0.08 right and tries again.
                float start = xMin + TcY1;
                while (start < xMax - TcY1)
                {
                    if (!clearOfPosts(start, 0.2f)) { start += 0.08f; continue; }
                    // A keg or a sack, with equal odds, on the middle line between the two shelf
                    // rows.
                    if (rnd.Next(2) == 0) keg(V(start, 0.06f, (frontZ + backZ) * 0.5f), 0.16f, 0.42f);
                    else sack(V(start, 0.06f, (frontZ + backZ) * 0.5f), 0.17f, 0.44f,
                        rNext(0f, 6.3f));
                    start += 0.42f + rNext(CreekFilm, CabP);
                }
                // ours and spotted are read here, so the kegs and sacks placed later are not part
                // of these counts.
                done.Add("the back shelves filled (" + ours + " jars, tins, bottles, kegs and sacks of ours, " +
                    spotted + " of the game's boxes, jars and bottles)");
            }
            // the saws and the grindstone on the west wall
            float rowZ = backZ + 0.06f, westX = -sx;
            // The peg points into the room for either wall. At px = -1, Sign gives -1 and the peg
            // runs from x = -0.98 to -0.83. At a positive px it runs toward smaller x. It rises by
            // TcLip along its length.
            Action<float, float, float> peg = (px, py, pz) => oakB.Log(V(px - Mathf.Sign(px) * 0.02f, py, pz),
                V(px - Mathf.Sign(px) * 0.17f, py + TcLip, pz), 0.014f, 6, ends);
            // the crosscut saw: a steel blade, a little ash handle at each end
            {
                // The blade lies along z from zb to zb + hL and stands just off the west wall.
                float sawY = 2.08f, zb = rowZ + 0.15f, hL = 1.55f;
                Vector3 mid = V(westX + 0.06f, sawY, zb + hL * 0.5f);
                PropBlade(sawBlades, mid, Vector3.forward, Vector3.right, hL, CreekFilm, 0.13f, 0.024f);
                // The handles stand 0.015 past each end of the blade and run from 0.08 below its
                // middle to 0.2 above it.
                foreach (float sgn in new[] { -1f, 1f })
                    ashB.Log(mid + Vector3.forward * (sgn * (hL * 0.5f + 0.015f)) + Vector3.down * 0.08f,
                        mid + Vector3.forward * (sgn * (hL * 0.5f + 0.015f)) + Vector3.up * 0.2f, 0.017f, 8, ends);
                // Two pegs hold the saw at fractions of its length, just above the blade.
                peg(westX, sawY + TcLip, zb + hL * TcLidY1);
                peg(westX, sawY + TcLip, zb + hL * 0.72f);
            }
            // the buck saw: a blade between two oak arms, a crossbar and a rope to pull it taut
            {
                float buckY = 1.42f, z0 = rowZ + 0.5f, bL = 0.72f;
                Vector3 mid2 = V(westX + 0.055f, buckY - TcY1, z0);
                // The buck saw's blade hangs a little below buckY, between the two arms built
                // next.
                PropBlade(sawBlades, mid2, Vector3.forward, Vector3.right, bL, 0.035f, 0.035f, 0.018f);
                foreach (float sgn in new[] { -1f, 1f })
                    oakB.Timber(V(westX + 0.04f, buckY - 0.26f, z0 + sgn * bL * 0.5f - 0.014f),
                        V(westX + LhInFW, buckY + LhBeamClear, z0 + sgn * bL * 0.5f + 0.014f));
                // The rope runs above this crossbar, so the blade, crossbar and rope form the
                // frame's three levels.
                oakB.Timber(V(westX + 0.045f, buckY + 0f, z0 - bL * 0.5f), // crossbar
                    V(westX + 0.065f, buckY + 0.03f, z0 + bL * 0.5f));
                ropeB.Log(V(westX + 0.055f, buckY + 0.27f, z0 - bL * 0.5f),
                    V(westX + 0.055f, buckY + 0.27f, z0 + bL * 0.5f), 0.008f, 6, ends);
                peg(westX, buckY + 0.045f, z0);
            }
            // the grindstone: the stone on an iron axle with a crank, a pair of legs each
            // side, a frame and a treadle
            {
                // The grindstone stands 0.46 into the room from the west wall, with its axle at
                // height 0.7.
                float gx = westX + 0.46f, axleY = 0.7f, tz = rowZ + 0.55f;
                float stoneR = 0.085f;
                // The stone is a short, wide log across x, stoneR long and with 22 sides. Its ends
                // go into its own batch, so the faces share the stone material.
                stoneB.Log(V(gx - stoneR * 0.5f, axleY, tz), V(gx + stoneR * 0.5f, axleY, tz),
                    LhBeamClear, 22, stoneB);
                // The axle, then a crank that drops 0.11 from the axle's east end.
                iron.Log(V(gx - LhBeamClear, axleY, tz), V(gx + CairnPostD, axleY, tz), 0.018f, 8, null);
                iron.Log(V(gx + CairnPostD, axleY, tz),
                    V(gx + CairnPostD, axleY - 0.11f, tz + 0.02f), TcLip, 6, null);
                // Each side gets a slanted upright and two feet, one toward each end of the frame.
                foreach (float lx in new[] { -0.24f, 0.24f })
                {
                    oakB.Timber(V(gx + lx - 0.035f, axleY - 0.1f, tz - LhStrength),
                        V(gx + lx + 0.035f, axleY - TcT, tz + LhStrength));
                    foreach (float foot in new[] { -0.42f, TcZ })
                        oakB.Timber(V(gx + lx - 0.03f, 0.06f, tz + foot),
                            V(gx + lx + 0.03f, axleY - 0.1f, tz + foot + CreekFilm));
                }
                // The two rails tie the feet on each side together near the floor.
                oakB.Timber(V(gx - 0.21f, TcY1, tz - 0.42f), V(gx + 0.21f, 0.26f, tz - 0.37f));
                oakB.Timber(V(gx - 0.21f, TcY1, tz + TcZ), V(gx + 0.21f, 0.26f, tz + 0.43f));
                oakB.Timber(V(gx - 0.16f, LhBeamClear, tz - 0.24f), V(gx + 0.16f, CairnPostD, tz + 0.24f));
                foreach (float lo in new[] { -0.16f, 0.12f })
                    oakB.Timber(V(gx + lo, LhBeamClear, tz - 0.24f), V(gx + lo + 0.04f, 0.44f, tz + 0.24f));
                foreach (float lo in new[] { -0.24f, 0.2f })
                    oakB.Timber(V(gx - 0.16f, LhBeamClear, tz + lo), V(gx + 0.16f, 0.44f, tz + lo + 0.04f));
                // The treadle board on the floor, and below it a rod up to the crank's lower end.
                oakB.Timber(V(gx + 0.26f, 0.08f, tz - TobDayHi), V(gx + TobDayHi, 0.11f, tz + 0.36f));
                ashB.Log(V(gx + CairnPostD, 0.11f, tz + TcLidY1),
                    V(gx + CairnPostD, axleY - 0.11f, tz + 0.02f), TcLip, 6, ends);
                // The box's corners span the whole grindstone frame from its feet to above the
                // axle.
                CampCol(props, "grindstone", V(gx - LhBeamClear, 0.06f, tz - 0.47f),
                    V(gx + 0.42f, axleY + LhBeamClear, tz + 0.47f));
                done.Add("a crosscut saw and a buck saw on pegs on the west wall, a treadle grindstone under them");
            }
            // the scarlet coats on a peg rail on the east wall, the tricorns on a hat shelf
            // over them
            int coatsN = 0, hatsN = 0;
            // The rail runs along the east wall in z from railZ0 to railZ1.
            float wallX = sx, pegY = 1.86f, railZ0 = rowZ + 0.08f, railZ1 = TobX0;
            oakB.Timber(V(wallX - 0.03f, pegY - CreekFilm, railZ0), V(wallX + 0.02f, pegY + CreekFilm, railZ1));
            ashB.Timber(V(wallX - 0.27f, 2.16f, railZ0), V(wallX + 0.02f, 2.19f, railZ1));
            foreach (float bt in new[] { 0.2f, CreekBank })
                oakB.Timber(V(wallX - TcY1, 2.06f, Mathf.Lerp(railZ0, railZ1, bt) - 0.015f),
                    V(wallX + 0.02f, 2.16f, Mathf.Lerp(railZ0, railZ1, bt) + 0.015f));
            // The first two positions hold the coats, and the third holds a coil of rope.
            float[] at = { railZ0 + 0.32f, railZ0 + 0.98f, railZ1 - CreekLip };
            foreach (float atZ in at) peg(wallX, pegY, atZ);
            string[] coatNames = { "scarlet captain's coat", "scarlet lieutenant's coat" };
            for (int k = 0; k < 2; k++)
            {
                Mesh cm = null; Material[] cmats = null; string nm = coatNames[k];
                try
                {
                    // the captain's coat needs the paint of the game's people; without it a
                    // lieutenant's coat hangs in its place
                    if (k == 0) { cm = CaptainHungMesh(); cmats = CaptainPaint(true); }
                    // A null paint for the captain, or the second pass of the loop, builds the
                    // plain red coat. Only the first coat is renamed, and that name is what the
                    // retry below looks for.
                    if (cmats == null)
                    {
                        cm = CoatHungMesh(); Material cc = CoatMatRed(); cmats = cc != null ? new[] { cc } : null;
                        if (k == 0) nm = "scarlet lieutenant's coat (no paint of the game's people found for the captain's)";
                    }
                }
                catch (Exception e) { done.Add("WARNING: no " + nm + " - " + e.Message); cm = null; }
                // A missing mesh or material, or an exception, leaves that peg without a coat, and
                // that coat is not counted.
                if (cm == null || cmats == null) continue;
                Bounds ob = cm.bounds; // keep the coat's back off the wall
                // LookRotation(left) turns the mesh's local +z toward -x, so its lowest z ends up
                // nearest the wall. With ob.min.z = -0.2, the coat's origin lands at wallX - 0.22
                // and its back at wallX - 0.02. It is never nearer the wall than 0.15.
                float coatX = Mathf.Min(wallX - 0.15f, wallX - 0.02f + ob.min.z);
                GameObject go = new GameObject(nm + " (scenery)");
                go.transform.SetParent(props, false);
                go.transform.localPosition = V(coatX, pegY + 0.015f, at[k]);
                go.transform.localRotation = Quaternion.LookRotation(Vector3.left, Vector3.up)
                    * Quaternion.Euler(0f, rNext(-6f, 6f), 0f);
                go.AddComponent<MeshFilter>().sharedMesh = cm;
                go.AddComponent<MeshRenderer>().sharedMaterials = cmats;
                coatsN++;
                // the captain's paint may turn up later: swap the captain's coat in once it does
                if (k == 0 && nm.StartsWith("scarlet lieutenant's coat (no paint", StringComparison.Ordinal))
                {
                    // The wall position is copied into a local so the lambda below captures it.
                    float coatWallX = wallX;
                    CampCaptainRetry t = go.AddComponent<CampCaptainRetry>();
                    // Returns false while the captain's mesh or paint is still missing. Once both
                    // exist, it swaps them in, moves the coat off the wall in the same way as
                    // above, renames it and returns true.
                    t.tryOnce = () =>
                    {
                        Mesh cm2 = CaptainHungMesh(); Material[] cmats2 = CaptainPaint(true);
                        if (cm2 == null || cmats2 == null) return false;
                        go.GetComponent<MeshFilter>().sharedMesh = cm2;
                        go.GetComponent<MeshRenderer>().sharedMaterials = cmats2;
                        Vector3 lp = go.transform.localPosition; lp.x = Mathf.Min(coatWallX - 0.15f,
                            coatWallX - 0.02f + cm2.bounds.min.z);
                        go.transform.localPosition = lp;
                        go.name = "scarlet captain's coat (scenery)";
                        Logger.LogInfo("Tamarack: the store's scarlet captain's coat put on its peg (the game's people's paint found).");
                        return true;
                    };
                }
            }
            // The rope coil hangs on the third peg.
            PropCoil(ropeB, V(wallX - 0.1f, pegY - 0.17f, at[2]), Vector3.right, Vector3.forward, Vector3.up, 0.15f, 0.011f, 4);
            Mesh hatMesh = null; Material[] hatMats = null; // the tricorn: the game's own mesh and materials
            // If either call throws, no hats are placed and a warning goes into the summary.
            try { hatMesh = TricornItemMesh(); hatMats = TricornMats(); }
            catch (Exception e) { done.Add("WARNING: no hats - " + e.Message); }
            if (hatMesh != null && hatMats != null)
                foreach (float tp in new[] { 0.17f, 0.5f, 0.83f })
                {
                    GameObject g = new GameObject("tricorn hat (scenery)");
                    g.transform.SetParent(props, false);
                    float hatX = wallX - 0.135f, hatY = 2.19f; // on the hat shelf board
                    Bounds hb = hatMesh.bounds; // stand the mesh on the board
                    // Raising the hat by -min.y puts the bottom of its mesh on the board at hatY.
                    g.transform.localPosition = V(hatX, hatY - hb.min.y, Mathf.Lerp(railZ0, railZ1, tp));
                    // Each hat gets a random turn of 60 to 120 degrees.
                    g.transform.localRotation = Quaternion.Euler(0f, rNext(60f, 120f), 0f);
                    g.AddComponent<MeshFilter>().sharedMesh = hatMesh;
                    g.AddComponent<MeshRenderer>().sharedMaterials = hatMats;
                    hatsN++;
                }
            // two sacks and one of the game's crates on the floor under the coats
            sack(V(wallX - TcLidY1, 0.06f, railZ0 + CabP), CreekLip, 0.48f, TobDayHi);
            sack(V(wallX - 0.62f, 0.06f, railZ0 + TcY1), 0.16f, 0.42f, LhInDH);
            // The crate counts toward spotted only if PropGame placed it.
            if (PropGame(bag, 29, V(wallX - 0.36f, 0.06f, railZ0 + 0.95f), 0f, V(0.62f, CreekFloor0, 0.62f), false)) spotted++;
            CampCol(props, "sacks and crate", V(wallX - CreekBank, 0.06f, railZ0),
                V(wallX, 0.5f, railZ0 + 1.3f));
            done.Add(coatsN + " scarlet coats (a captain's, a lieutenant's) on the peg rail, " +
                hatsN + " tricorns on the hat shelf");
            // two felling axes on pegs on the front wall, a coil of rope on a peg, a keg, a
            // sack and two coils on the floor in its corners
            float wall0 = sz, axeY = 1.78f;
            // Two axes, 0.3 apart, near the west end of the wall.
            foreach (float wx in new[] { -sx + 0.42f, -sx + 0.72f })
            {
                // The handle stands upright from y = 1 to just above the head.
                ashB.Log(V(wx, 1f, wall0 - CreekFilm), V(wx + 0.01f, axeY + 0.06f, wall0 - CreekFilm),
                    0.016f, 8, ends);
                // Two steel pieces, stepped outward from the handle, form the head.
                sawBlades.Timber(V(wx - 0.02f, axeY, wall0 - 0.068f), V(wx + 0.15f, axeY + 0.09f, wall0 - 0.032f));
                sawBlades.Timber(V(wx + 0.15f, axeY - 0.03f, wall0 - 0.063f), V(wx + TcLidY0, axeY + 0.12f, wall0 - 0.037f));
                // A peg sticking out of the wall under the head.
                oakB.Log(V(wx - CreekFilm, axeY - 0.01f, wall0 + 0.02f), V(wx - CreekFilm, axeY - 0.01f, wall0 - 0.12f),
                    TcLip, 6, ends);
            }
            PropCoil(ropeB, V(sx - 0.55f, 1.55f, wall0 - 0.08f), Vector3.forward, Vector3.right, Vector3.up, 0.17f, TcLip, 5);
            oakB.Log(V(sx - 0.55f, 1.73f, wall0 + 0.02f), V(sx - 0.55f, 1.73f, wall0 - 0.16f),
                0.014f, 6, ends);
            // A keg at the west corner and a sack at the east one, each with a rope coil lying
            // closer to its wall.
            keg(V(-sx + 0.78f, 0.06f, wall0 - TcY1), 0.16f, TobDayHi);
            PropCoil(ropeB, V(-sx + LhBeamClear, 0.09f, wall0 - 0.24f), Vector3.up, Vector3.right, Vector3.forward, 0.17f, 0.014f, 3);
            sack(V(sx - 0.78f, 0.06f, wall0 - TcY1), 0.17f, 0.46f, 1.2f);
            PropCoil(ropeB, V(sx - LhBeamClear, 0.09f, wall0 - 0.24f), Vector3.up, Vector3.right, Vector3.forward,
                0.16f, 0.014f, 4);
            done.Add("two felling axes and a coil of rope on the front wall, a keg, a sack and two coils on the floor in its corners");
            // one of the game's things on the west side of the doorway, or a keg where it is missing
            foreach (float fs in new[] { -1f, 1f })
            {
                // fp is worked out for both sides, but only the west side (fs < 0) places
                // anything.
                Vector3 fp = V(fs * (sx - 0.41f), 0.06f, (-0.45f + FlagH) * 0.5f + 0.03f);
                if (fs < 0f)
                {
                    // If the game's item cannot be placed, a keg stands in its spot.
                    if (PropGame(bag, 25, fp, 90f, V(0.54f, 0.74f, FlagH), false)) spotted++;
                    else keg(fp, 0.17f, 0.42f);
                }
            }
            // This phrase is added whatever happened in the loop above.
            done.Add("a crate of grain under the west table's back end (the other bays: crates for sale)");
            // the game's own lanterns hung on chains over the counter's ends
            int lanterns = 0;
            if (deep)
            {
                float lift = -0.025f, yOver = lift + CampLarchBarkV;
                // Gives a height that drops by 0.7 per unit of x from the centre toward the walls.
                // At a = hx*0.5, it is yOver + CabR + CreekFilm + 0.35hx.
                Func<float, float> topAt = a => yOver + CabR + CreekFilm + (hx - Mathf.Abs(a)) * 0.7f;
                CampMb chainEnds = new CampMb(1f);
                foreach (float sign in new[] { -1f, 1f })
                {
                    // The lanterns hang at half the half width on each side, with their ring 0.11
                    // below that height.
                    float lx = sign * hx * 0.5f, ry = topAt(lx) - CabR - 0.11f;
                    float hookY = CreekTile;
                    Vector3 hP = V(lx, hookY, -1.2f);
                    // Item 110 is tried only when 114 cannot be placed. The ring and chain are
                    // added only when one of them is placed.
                    if (PropGame(bag, 114, hP, 0f, V(0.5f, 0.7f, 0.5f), true) ||
                        PropGame(bag, 110, hP, 0f, V(0.5f, 0.7f, 0.5f), true))
                    {
                        CampRing(iron, chainEnds, V(lx, ry - 0.02f, -1.2f), Vector3.right, Vector3.up, 0.018f, 0.005f);
                        CampChain(iron, chainEnds, V(lx, ry - 0.04f, -1.2f), V(lx, hookY + 0.005f, -1.2f));
                        lanterns++;
                        spotted++;
                    }
                }
            }
            done.Add(lanterns + " of the game's lanterns hung over the counter's ends");
            // one mesh per material
            for (int i = 0; i < jarB.Length; i++) jarB[i].Make(props, "jars of " + jarName[i], jarM[i]);
            for (int i = 0; i < tinB.Length; i++) tinB[i].Make(props, "tins " + i, tinM[i]);
            glassB.Make(props, "jars' glass", glMat);
            corkB.Make(props, "corks", corkM);
            // The iron, oak, rope and end batches use the shared _cIron, _cOak, _cRope and _cEnd
            // materials instead of ones made here.
            iron.Make(props, "iron (lids, hoops, rims, chains)", _cIron);
            sawBlades.Make(props, "saw blades and axe heads", sawM);
            ashB.Make(props, "handles", ashM);
            oakB.Make(props, "oak (kegs, pegs, frames, rails)", _cOak);
            sackB.Make(props, "sacks", sackM);
            stoneB.Make(props, "grindstone", stoneM);
            ropeB.Make(props, "rope", _cRope);
            bottlesG.Make(props, "green bottles", greenM);
            bottlesB.Make(props, "brown bottles", brownM);
            ends.Make(props, "pegs' and handles' ends", _cEnd);
            // PropBagMake returns the number of meshes made from the bag, which is reported along
            // with bag.things.
            int parts = PropBagMake(props, bag);
            return "the store filled (scenery): " + string.Join("; ", done.ToArray()) + "; " +
                bag.things + " of the game's things in " + parts + " meshes";
        }
    }
}
