using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        // the wall tent's flap group (not under "camp.", which the camp's take-down
        // clears) and its place's save key
        internal const string CtFlaps = "tent.flap";
        const string TentPlaceKey = "MartelloTower.Tent.Place";
        Transform _ctTent;
        Transform _ctRoot;
        string _ctRootFor;
        GameObject _ctSign;
        float _ctBuiltAt;
        float _ctItemTick;
        int _ctEpoch = int.MinValue;   // no load's epoch, so the first tick reads the tent's place from the save (as PortForget's reset)

        void CampTentTick()
        {
            // The same counter also caps the placing-ghost warnings in TentTick, so at most three
            // of these warnings are logged in all.
            try { TentTick(); } catch (Exception e) { if (_notes++ < 3) Logger.LogWarning("Tamarack: the portable tent - " + e.Message); }
            // while the tent is locked (for sale) its flaps stay shut
            bool carrying = CampTentLocked;
            TowerLeaf.Group camping;
            // This runs every frame before the one-second throttle below, so a locked tent's flaps
            // are pushed shut again as soon as anything opens them.
            if (carrying && TowerLeaf.Groups.TryGetValue(CtFlaps, out camping) && camping.atOther)
                camping.atOther = false;
            // the for-sale board shows only while the tent is locked
            if (_ctSign != null && _ctSign.activeSelf != carrying) _ctSign.SetActive(carrying);
            // Everything below runs at most once a second. It also stops for good once _ctLi is
            // set to null after a failed put-back.
            if (_ctLi == null || _ctEstGo == null || _ctNumberCfg == null || Time.time < _ctItemTick) return;
            _ctItemTick = Time.time + 1f;
            Camera cam = Camera.main;
            if (cam == null) return;
            // put the things away when the tent is gone or you walk off
            if (_ctTent == null || FlatDistance(cam.transform.position, _ctEstGo.transform.position) > 600f)
            {
                PutAway(_ctLi, _ctNumberCfg.Value, "the Tamarack tent", _ctTent == null ? "the tent is not standing" : "you went away");
                return;
            }
            // With nothing held locally, or an empty cache, there is nothing to put back, so the
            // crate's things only follow the save number.
            if (!_ctLi.HasLocalItems() || _ctLi.GetCachedItems().Count == 0)
            {
                CrateThingsFollow(_ctNumberCfg.Value, "the Tamarack tent");
                return;
            }
            // This waits one full second after the tent was built before putting things back into
            // it.
            if (FlatDistance(cam.transform.position, _ctEstGo.transform.position) > 300f || !TentStands() || Time.time - _ctBuiltAt < 1f) return;
            try { PutBack(_ctLi, "the Tamarack tent"); }
            catch (Exception e) { Logger.LogWarning("Tamarack: putting back the things kept in the Tamarack tent - " + e.Message); _ctLi = null; }
        }

        // Buying the tent at its for-sale board, through the stock purchase of its slot
        internal void CampTentBuy()
        {
            try
            {
                if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
                if (_ctPb == null || _ctPb.isPurchased()) return;
                // The purchase point is tied to the camp UI only when no for-sale board exists to
                // take that role.
                if (_ctSign == null && _ctEstUi != null) _ctPb.RegisterUI(_ctEstUi);
                // paid in gold; a message when the purse cannot pay it
                if (PlayerGold.currency != null && PlayerGold.currency.Length > 3 && PlayerGold.currency[3] >= _ctPb.price)
                {
                    _ctPb.PurchaseBoat();
                    // The board and flap lines run before the once-a-second throttle, so they
                    // change here even within the same second.
                    CampTentTick(); // the board and the flaps follow the purchase at once
                    Logger.LogInfo("Tamarack: the Tamarack wall tent bought for " + _ctPb.price + " gold.");
                }
                else if (NotificationUi.instance != null)
                    NotificationUi.instance.ShowNotification("Not enough gold");
            }
            catch (Exception e) { Logger.LogWarning("Tamarack: buying the Tamarack tent - " + e.Message); }
        }

        // --------------------------------------------------------------------------------------------------- the portable tent

        // Takes the camp's tent down before the camp is rebuilt (a tent pitched on an island stays)
        void CampTentForget()
        {
            // A tent pitched on an island is not part of the camp, so rebuilding the camp leaves
            // it standing.
            if (TentAway) return;
            // the chest's things are put away first while the tent stands
            try { if (_ctEstGo != null && _ctNumberCfg != null && _ctTent != null) PutAway(_ctLi, _ctNumberCfg.Value, "the Tamarack tent", "the camp is rebuilt"); }
            catch (Exception) { }
            TentTakeDown(false);
        }

        /// <summary>
        /// Takes the standing tent down. With putAway (the tent packed, or moved to another
        /// place) the things left in it go into its store first, while it still stands; they come
        /// back when it stands again. Its flaps' group, its for-sale board and its house volume go
        /// with it (the game's current house let go first, so it never holds a switched-off
        /// volume).
        /// </summary>
        void TentTakeDown(bool putAway)
        {
            if (putAway)
            {
                try { if (_ctEstGo != null && _ctNumberCfg != null && _ctTent != null) PutAway(_ctLi, _ctNumberCfg.Value, "the Tamarack tent", TentPacked ? "the tent is packed" : "the tent moves - now " + TentPlaceWords()); }
                catch (Exception e) { Logger.LogWarning("Tamarack: putting away the things kept in the Tamarack tent - " + e.Message); }
            }
            if (_ctVol != null && _ctVol.enabled)
            {
                if (GameState.currentHouse == _ctVol) GameState.currentHouse = null;
                _ctVol.enabled = false;
            }
            TowerLeaf.ClearGroups(CtFlaps);
            // _ctRoot is the island place's holder, or the tent's frame itself.
            if (_ctTent != null) Destroy(_ctTent.gameObject);
            if (_ctRoot != null) Destroy(_ctRoot.gameObject);
            _ctTent = null;
            _ctRoot = null;
            _ctRootFor = null;
            _ctSign = null;
        }

        // A wall tent on its box: canvas roof and walls, ridge and door poles, guy ropes and stakes, two roll-up door
        // flaps, cots and a Tiny Stove on a hearth stone. The "sale" tent is the portable one: one cot to sleep in, its
        // own stove, and a for-sale board while it is locked. Returns a line for the log.
        string BuildCampTent(Transform camp, CampBox place, float ground, string role)
        {
            Transform root = CampFrame(camp, "wall tent - " + role + " (Tamarack camp)", place.e, ground, place.n, place.yaw);
            float halfW = place.w * 0.5f;
            float halfD = place.d * 0.5f;
            // The roof falls 1.5 m from the ridge at 2.75 to the wall top at 1.25 over half the
            // width. For example, a 3 m wide tent gives halfW 1.5 and slope 1.
            float slope = 1.5f / halfW;
            // The eave hangs CabP beyond the wall on the same slope, so it sits lower than the
            // 1.25 wall top by CabP * slope.
            float eave = 1.25f - CabP * slope;
            bool sale = role == "sale";
            CampMb canvas = new CampMb(1.5f);
            Action<Vector3[], Vector3, Vector3> twoSided = (p, n, u) =>
            {
                // Each canvas face is drawn twice with opposite normals, so it shows from inside
                // the tent as well as outside.
                canvas.Poly(p, n, u, Vector3.up);
                canvas.Poly(p, -n, u, Vector3.up);
            };

            // roof halves and side walls
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 lowBack = V(side * (halfW + CabP), eave, -halfD - 0.15f);
                Vector3 lowFront = V(side * (halfW + CabP), eave, halfD + 0.15f);
                Vector3 ridgeFront = V(0f, 2.75f, halfD + 0.15f);
                Vector3 ridgeBack = V(0f, 2.75f, -halfD - 0.15f);
                Vector3 normal = Vector3.Cross(ridgeBack - lowBack, lowFront - lowBack).normalized;
                // The cross product points down on one of the two sides, so it is flipped to keep
                // both roof normals facing up.
                if (normal.y < 0f) normal = -normal;
                Vector3 rise = (ridgeBack - lowBack).normalized;
                canvas.Poly(new[] { lowBack, lowFront, ridgeFront, ridgeBack }, normal, Vector3.forward, rise);
                canvas.Poly(new[] { lowBack, lowFront, ridgeFront, ridgeBack }, -normal, Vector3.forward, rise);
                twoSided(new[] { V(side * halfW, 0.02f, -halfD), V(side * halfW, 0.02f, halfD), V(side * halfW, 1.25f, halfD), V(side * halfW, 1.25f, -halfD) }, V(side, 0f, 0f), Vector3.forward);
            }
            // back gable, and the front beside and above the door
            twoSided(new[] { V(-halfW, 0.02f, -halfD), V(halfW, 0.02f, -halfD), V(halfW, 1.25f, -halfD), V(0f, 2.75f, -halfD), V(-halfW, 1.25f, -halfD) }, Vector3.back, Vector3.right);
            // This is the roof height above the door post at x = 0.55, the same as 2.75 - slope *
            // 0.55. With halfW 1.5 it is 2.2.
            float doorEdge = 1.25f + (halfW - 0.55f) * slope;
            foreach (float side in new[] { -1f, 1f })
                twoSided(new[] { V(side * halfW, 0.02f, halfD), V(side * 0.55f, 0.02f, halfD), V(side * 0.55f, doorEdge, halfD), V(side * halfW, 1.25f, halfD) }, Vector3.forward, Vector3.right);
            // This piece fills the gable above the 1.1 m wide, 1.95 m high door opening.
            twoSided(new[] { V(-0.55f, 1.95f, halfD), V(0.55f, 1.95f, halfD), V(0.55f, doorEdge, halfD), V(0f, 2.75f, halfD), V(-0.55f, doorEdge, halfD) }, Vector3.forward, Vector3.right);
            canvas.Make(root, "canvas", _cCanvas);

            // ridge pole and two uprights, then three guy ropes a side down to their stakes
            CampMb poles = CampOakMb();
            poles.Log(V(0f, 2.7f, -halfD - 0.1f), V(0f, 2.7f, halfD + 0.1f), 0.04f, 8, null);
            foreach (float z in new[] { -halfD + CabP, halfD - 0.35f })
                poles.Log(V(0f, 0f, z), V(0f, 2.7f, z), 0.04f, 8, null);
            CampMb ropes = new CampMb(0.5f);
            CampMb stakes = CampOakMb();
            foreach (float side in new[] { -1f, 1f })
            {
                foreach (float z in new[] { -halfD + TobDayHi, 0f, halfD - TobDayHi })
                {
                    Vector3 top = V(side * (halfW + CabP), eave, z);
                    Vector3 foot = V(side * (halfW + 1.35f), 0.15f, z);
                    ropes.Log(top, foot, 0.008f, 4, null);
                    stakes.Timber(V(foot.x - TcT, -0.25f, z - TcT), V(foot.x + TcT, TcY1, z + TcT));
                }
            }
            poles.Make(root, "poles", _cOak);
            ropes.Make(root, "guy ropes", _cRope);
            stakes.Make(root, "stakes", _cOak);

            // the two door flaps, each rolling up on its own hinge
            string group = sale ? CtFlaps : "camp." + role + ".flap";
            int layer = WorldButtonLayer();
            int flapCount = 0;
            foreach (float side in new[] { -1f, 1f })
            {
                try
                {
                    Transform hinge = new GameObject("tent flap (" + (side < 0f ? "west" : "east") + ")").transform;
                    hinge.SetParent(root, false);
                    hinge.localPosition = V(side * 0.55f, 1.95f, halfD + (side < 0f ? TcSkirt : 0.014f));
                    float width = TobZ0;
                    float length = 1.9200001f;
                    Mesh mesh = new Mesh { name = "tamarack camp tent flap" };
                    // The mesh is reshaped as the flap rolls, and _campOwn keeps it so the camp's
                    // own objects include it.
                    mesh.MarkDynamic();
                    _campOwn.Add(mesh);
                    GameObject flap = new GameObject("tent flap");
                    flap.transform.SetParent(hinge, false);
                    flap.layer = layer;
                    flap.AddComponent<MeshFilter>().sharedMesh = mesh;
                    flap.AddComponent<MeshRenderer>().sharedMaterial = _cCanvas;
                    BoxCollider flapBox = flap.AddComponent<BoxCollider>();
                    CampFlapRoll roll = flap.AddComponent<CampFlapRoll>();
                    roll.group = group;
                    // The sign is opposite to the hinge side, so each flap reaches from its door
                    // post toward the middle of the door.
                    roll.across = -side * width;
                    roll.length = length;
                    roll.mesh = mesh;
                    roll.box = flapBox;
                    // The flap starts at roll 0, and its mesh and box are shaped before it is
                    // first seen.
                    roll.Shape(0f);
                    CampMb ties = new CampMb(0.5f);
                    float rollRadius = CampFlapRoll.RollRadius(length);
                    float tieY = -0.03f;
                    foreach (float along in new[] { TcY1, 0.78f })
                    {
                        float x = -side * width * along;
                        ties.Log(V(x - TcLip, tieY, rollRadius), V(x + TcLip, tieY, rollRadius), rollRadius + LhBeamFog, PlayerOnlyLayer, null);
                    }
                    GameObject tieGo = ties.Make(flap.transform, "flap ties", _cRope);
                    if (tieGo != null)
                    {
                        // The ties start hidden, and the roll component holds them.
                        tieGo.SetActive(false);
                        roll.ties = tieGo;
                    }
                    TowerLeaf leaf = flap.AddComponent<TowerLeaf>();
                    // Without a TowerLeaf the flap is neither registered nor counted. flapCount
                    // counts only flaps that finished all these steps.
                    if (leaf == null) continue;
                    leaf.group = group;
                    leaf.description = "tent flap";
                    TowerLeaf.AddPiece(leaf);
                    TowerLeaf.Register(group, hinge, Quaternion.identity, false);
                    flapCount++;
                }
                catch (Exception ex) { Logger.LogWarning("Tamarack: a Tamarack tent flap - " + ex.Message); }
            }

            // cots: one to sleep in for the sale tent, two for scenery otherwise
            CampMb cotFrames = CampOakMb();
            CampMb cotCanvas = new CampMb(CreekBank);
            int beds = 0;
            foreach (float side in sale ? new[] { 1f } : new[] { -1f, 1f })
            {
                // Both sides leave 0.15 m between the wall and the 0.7 m wide cot. With halfW 1.5,
                // the east cot spans 0.65 to 1.35.
                float x0 = side > 0f ? halfW - 0.85f : -halfW + 0.15f;
                float x1 = x0 + 0.7f;
                float z0 = -halfD + 0.35f;
                float z1 = z0 + 1.9f;
                foreach (float x in new[] { x0, x1 - CreekFilm })
                    foreach (float z in new[] { z0, z1 - CreekFilm })
                        cotFrames.Timber(V(x, 0f, z), V(x + CreekFilm, 0.42f, z + CreekFilm));
                cotFrames.Timber(V(x0, TcZ, z0), V(x0 + CreekFilm, 0.44f, z1));
                cotFrames.Timber(V(x1 - CreekFilm, TcZ, z0), V(x1, 0.44f, z1));
                cotCanvas.Box(V(x0 + CreekFilm, TobDayHi, z0 + 0.02f), V(x1 - CreekFilm, 0.43f, z1 - 0.02f));
                // Only the sale tent's cot is a bed to sleep in. The others are plain colliders.
                if (sale)
                {
                    CampBedAt(root, "cot (bed)", V(x0, 0.2f, z0), V(x1, 0.44f, z1), V(0f, CabR, -0.65f), 0f, false);
                    beds++;
                }
                else CampCol(root, "cot", V(x0, 0f, z0), V(x1, 0.44f, z1));
            }
            cotFrames.Make(root, "cots", _cOak);
            cotCanvas.Make(root, "cot canvas", _cCanvas);

            // the stove on its hearth stone, its pipe up to the roof
            string stove;
            try
            {
                Vector3 hearth = V(-0.55f, CreekFilm, -halfD + 0.62f);
                CampMb stone = new CampMb(1.2f);
                stone.Box(V(hearth.x - LhBeamClear, 0f, hearth.z - TcZ), V(hearth.x + LhBeamClear, CreekFilm, hearth.z + TcZ));
                stone.Make(root, "hearth stone", _cStone);
                // The pipe height function is the roof line, 2.75 - slope * |x|, so the pipe meets
                // the canvas wherever it stands.
                stove = CampStoveLook(root, sale ? "Tiny Stove (the tent's own)" : "Tiny Stove (fixed)", 32701, hearth, 180f, p => 2.75f - slope * Mathf.Abs(p.x), !sale, sale);
            }
            catch (Exception ex) { stove = "WARNING: no stove - " + ex.Message; }

            // colliders for the walls, and the indoor volume
            foreach (float side in new[] { -1f, 1f })
            {
                CampCol(root, "tent wall", V(side * halfW - 0.04f, 0f, -halfD), V(side * halfW + 0.04f, 1.25f, halfD));
                CampCol(root, "tent front", V(side * halfW, 0f, halfD - 0.04f), V(side * 0.55f, 1.25f, halfD + 0.04f));
            }
            CampCol(root, "tent back", V(-halfW, 0f, -halfD - 0.04f), V(halfW, 1.25f, -halfD + 0.04f));
            CampIndoors(root, V(-halfW + 0.1f, CreekFilm, -halfD + 0.1f), V(halfW - 0.1f, 1.85f, halfD - 0.1f));

            string state = "";
            if (sale)
            {
                // _ctTent and _ctBuiltAt drive the put-away and put-back timing in CampTentTick.
                _ctTent = root;
                _ctBuiltAt = Time.time;
                if (_ctVol != null)
                {
                    // Here the volume's centre includes the ground height. For an island place,
                    // TentPlaceEntry sets it to a plain 1.45.
                    _ctVol.center = new Vector3(0f, ground + 1.45f, 0f);
                    _ctVol.enabled = true;
                }
                if (_ctPb == null)
                    state = ", opening to anyone (no save entry - not for sale this game)";
                else if (!CampTentLocked)
                    state = _ctPb.isPurchased() ? ", yours" : ", opening to anyone (not for sale, F1)";
                else
                {
                    // the for-sale board on its stake beside the door
                    GameObject sign = new GameObject("for sale board");
                    sign.transform.SetParent(root, false);
                    sign.transform.localPosition = V(1.1700001f, 1.05f, halfD + 0.1f);
                    sign.transform.localRotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
                    CampMb stake = CampOakMb();
                    stake.Timber(V(-0.025f, -1.3f, 0.02f), V(TcT, -0.1f, LhInFW));
                    stake.Make(sign.transform, "stake", _cOak);
                    GameObject board = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    board.name = "board";
                    board.transform.SetParent(sign.transform, false);
                    board.transform.localScale = V(0.56f, 0.32f, 0.03f);
                    board.layer = layer;
                    // If _sh is null, the board falls back to the Standard shader. The material
                    // goes into _campOwn with the tent's meshes.
                    Material paint = new Material(_sh ?? Shader.Find("Standard")) { name = "tamarack tent sale board", color = new Color(0.86f, 0.83f, 0.74f) };
                    if (paint.HasProperty("_Glossiness")) paint.SetFloat("_Glossiness", CreekFilm);
                    _campOwn.Add(paint);
                    board.GetComponent<MeshRenderer>().sharedMaterial = paint;
                    CampText(sign.transform, "FOR SALE\n" + _ctPb.price + " gold", V(0f, 0f, -0.018f), 0.0125f, new Color(0.08f, 0.06f, 0.04f));
                    TowerSaleSign buy = board.AddComponent<TowerSaleSign>();
                    if (buy != null)
                    {
                        buy.campTent = true;
                        buy.description = "Buy this tent for " + _ctPb.price + " gold\n(a cot and a stove; it packs into a sea chest\nto carry and pitch on any island)";
                    }
                    _ctPb.RegisterUI(sign);
                    // Setting _ctSign lets CampTentTick show the board only while the tent is
                    // locked.
                    _ctSign = sign;
                    state = ", FOR SALE for " + _ctPb.price + " gold (save number " + _ctNumberCfg.Value + "), its flaps shut, the board beside them";
                }
            }
            return "a wall tent (" + role + ") " + place.w.ToString("F1") + " x " + place.d.ToString("F1") + " m at E " + place.e.ToString("F1") + " N " + place.n.ToString("F1")
                + ", its door to compass " + place.yaw.ToString("F0") + " (" + flapCount + " canvas flaps that roll up"
                + (sale ? ", 1 cot - " + beds + " bed" : ", 2 cots (scenery), shut up") + "; " + stove + state + ")";
        }

        // c on the camp's own place, d on the Dalkey Islands, i on an island, p packed in its chest
        bool TentAway { get { return _ctMode == 'i'; } }
        bool TentPacked { get { return _ctMode == 'p'; } }

        // The place as saved: "dk;x;y;z;yaw", "isl;index;x;y;z;yaw", "packed", or empty for the camp's own place
        string TentPlaceText()
        {
            // The "R" format with the invariant culture reads back through float.Parse to the same
            // float, whatever the player's locale.
            Func<float, string> num = v => v.ToString("R", CultureInfo.InvariantCulture);
            switch (_ctMode)
            {
                case 'd':
                    return "dk;" + num(_ctAt.x) + ";" + num(_ctAt.y) + ";" + num(_ctAt.z) + ";" + num(_ctYaw);
                case 'i':
                    return "isl;" + _ctIsl.ToString(CultureInfo.InvariantCulture) + ";" + num(_ctAt.x) + ";" + num(_ctAt.y) + ";" + num(_ctAt.z) + ";" + num(_ctYaw);
                case 'p':
                    return "packed";
            }
            return "";
        }

        // Reads a saved place; anything unreadable puts the tent back on the camp's own place
        bool TentPlaceRead(string s)
        {
            Func<string, float> num = t => float.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
            try
            {
                if (string.IsNullOrEmpty(s))
                {
                    _ctMode = 'c';
                    return true;
                }
                string[] parts = s.Split(';');
                // Only the first field is checked, so "packed" followed by anything after a ';'
                // still reads as packed.
                if (parts[0] == "packed")
                {
                    _ctMode = 'p';
                    return true;
                }
                // Extra fields beyond the fifth are ignored. With fewer fields the text falls
                // through to the camp place.
                if (parts[0] == "dk" && parts.Length >= 5)
                {
                    _ctMode = 'd';
                    _ctAt = new Vector3(num(parts[1]), num(parts[2]), num(parts[3]));
                    _ctYaw = num(parts[4]);
                    return true;
                }
                if (parts[0] == "isl" && parts.Length >= 6)
                {
                    _ctMode = 'i';
                    _ctIsl = int.Parse(parts[1], CultureInfo.InvariantCulture);
                    _ctAt = new Vector3(num(parts[2]), num(parts[3]), num(parts[4]));
                    _ctYaw = num(parts[5]);
                    return true;
                }
            }
            catch (Exception) { }
            // This is reached by an unknown tag, too few fields, or a parse failure. It can follow
            // a partly applied read, because _ctAt or _ctIsl may already be changed.
            _ctMode = 'c';
            return false;
        }

        // Writes the place into the save's mod data (the camp's own place leaves no entry)
        void TentPlaceWrite()
        {
            try
            {
                if (GameState.modData == null) return;
                string words = TentPlaceText();
                // The camp place gives empty text, so its entry is removed. Reading no entry gives
                // the camp place again.
                if (words.Length == 0) GameState.modData.Remove(TentPlaceKey);
                else GameState.modData[TentPlaceKey] = words;
            }
            catch (Exception) { }
        }

        // The place in words, for the log
        string TentPlaceWords()
        {
            switch (_ctMode)
            {
                case 'd':
                    return "pitched on the Dalkey Islands at E " + _ctAt.x.ToString("F1") + " N " + _ctAt.z.ToString("F1");
                case 'i':
                    return "pitched on island " + _ctIsl
                        + (Refs.islands != null && _ctIsl >= 0 && _ctIsl < Refs.islands.Length && Refs.islands[_ctIsl] != null ? " (" + Refs.islands[_ctIsl].name + ")" : "")
                        + " at " + _ctAt.ToString("F1");
                case 'p':
                    return "packed in its chest";
            }
            return "on its own place in the camp";
        }

        // Reads the tent's place from a save's mod data and moves the tent's purchase point there
        internal void TentPlaceFromSave(Dictionary<string, string> notes, string from)
        {
            string old = null;
            // A null dictionary or a missing key leaves old null, and that reads as the camp
            // place.
            if (notes != null) notes.TryGetValue(TentPlaceKey, out old);
            char prevMode = _ctMode; string prev = TentPlaceText();
            if (!TentPlaceRead(old)) Logger.LogWarning("Tamarack: the tent's place in " + from + " could not be read ('" + old + "') - it stands on its own place in the camp.");
            // This logs only when the place really changed.
            if (_ctMode != prevMode || TentPlaceText() != prev)
                Logger.LogInfo("Tamarack: the Tamarack tent (from " + from + ") - " + TentPlaceWords() + ".");
            TentPlaceEntry();
        }

        // Puts the tent's purchase point where the tent stands: under the island for an island place, otherwise on the
        // shifting world at its spot east and north of the Dalkey position
        internal void TentPlaceEntry()
        {
            if (_ctEstGo == null || FloatingOriginManager.instance == null) return;
            Transform shifting = Refs.shiftingWorld;
            if (shifting == null) return;
            Transform point = _ctEstGo.transform;
            if (_ctMode == 'i')
            {
                Transform island = TentIsland();
                if (island == null) return;
                // The parent is set with worldPositionStays false, so _ctAt and _ctYaw are taken
                // as local to the island.
                if (point.parent != island) point.SetParent(island, false);
                point.localPosition = _ctAt; point.localRotation = Quaternion.Euler(0f, _ctYaw, 0f);
                // the island's scale divides out
                Vector3 bs = island.lossyScale;
                // This cancels the island's scale. For example, an island scaled 2 gives a local
                // scale of 0.5, so the point has world scale 1. Scales near zero keep 1 instead of
                // dividing by almost nothing.
                point.localScale = new Vector3(Mathf.Abs(bs.x) > 0.0001f ? 1f / bs.x : 1f, Mathf.Abs(bs.y) > 0.0001f ? 1f / bs.y : 1f, Mathf.Abs(bs.z) > 0.0001f ? 1f / bs.z : 1f);
                if (_ctVol != null) _ctVol.center = new Vector3(0f, 1.45f, 0f);
                return;
            }
            // Here the world position is kept while reparenting. Except for the packed case, it is
            // overwritten below.
            if (point.parent != shifting) point.SetParent(shifting, true);
            point.localScale = Vector3.one;
            // the saved Dalkey spot, or the sale tent's own place in the camp
            float e, n, yaw;
            if (_ctMode == 'd') { e = _ctAt.x; n = _ctAt.z; yaw = _ctYaw; }
            else { CampBox tb = SaleTentBox(); e = tb.e; n = tb.n; yaw = tb.yaw; }
            // packed in its chest the point stays where it is
            if (_ctMode == 'p') return;
            // For example, long 2, lat 37, e 10 and n 20 give a real position of (18010, 0, 9020).
            Vector3 real = new Vector3(_dkLong.Value * 9000f + e, 0f, (_dkLat.Value - 36f) * 9000f + n);
            Vector3 shift = FloatingOriginManager.instance.RealPosToShiftingPos(real);
            shift.y = _dk != null ? _dk.transform.position.y : 0f;     // the Dalkey prefab's height
            point.position = shift;
            point.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        // The island an island place stands on, or null
        Transform TentIsland()
        {
            try { var isles = Refs.islands; if (isles != null && _ctIsl >= 0 && _ctIsl < isles.Length) return isles[_ctIsl]; } catch (Exception) { }
            return null;
        }

        // Each frame: the placing ghost, the place read again after a load, and the tent built or taken down to match its place
        void TentTick()
        {
            try { TentGhostTick(); } catch (Exception e) { TentGhostShow(false); if (_notes++ < 3) Logger.LogWarning("Tamarack: the tent's placing ghost - " + e.Message); }
            // a newly loaded save: the tent comes down and its place is read again
            if (_ctEpoch != TowerFireplace.LoadEpoch && GameState.playing && !GameState.currentlyLoading)
            {
                _ctEpoch = TowerFireplace.LoadEpoch;
                TentTakeDown(false);
                TentPlaceFromSave(GameState.modData, "the save as the game read it");
            }
            if (_ctEstGo == null) return;
            if (TentPacked)
            {
                // packed: no tent standing and its house volume off
                if (_ctRoot != null) TentTakeDown(true);
                if (_ctVol != null && _ctVol.enabled)
                {
                    // currentHouse is cleared first, so the game is never left holding a disabled
                    // volume as the current house.
                    if (GameState.currentHouse == _ctVol) GameState.currentHouse = null;
                    _ctVol.enabled = false;
                }
                return;
            }
            // a changed place takes the standing tent down, so it is built again there (checked once a second)
            string words = TentPlaceText();
            // The tent remembers the place text it was built for. Any change to that text takes it
            // down and lets it build again at the new place.
            if (_ctRoot != null && _ctRootFor != words) TentTakeDown(true);
            if (_ctRoot == null && Time.time >= _ctBuildTry)
            {
                // One attempt is made per second. A failed build is taken down and the next try
                // waits 30 s.
                _ctBuildTry = Time.time + 1f;
                try { TentBuildIfNear(); }
                catch (Exception e) { Logger.LogWarning("Tamarack: building the Tamarack tent - " + e.Message + "\n" + e.StackTrace); TentTakeDown(false); _ctBuildTry = Time.time + 30f; }
            }
        }

        // Whether the tent's ground stands: the Dalkey prefab for a camp or Dalkey place, or for an island place the
        // island itself, not recovering and with the tent's point not lifted off it
        bool TentStands()
        {
            if (!TentAway) return DkStands;
            Transform b = TentIsland(); if (b == null || GameState.recovering || _ctEstGo == null) return false;
            // An island place counts as standing only while the point sits within 0.05 of the
            // island's height.
            return Mathf.Abs(HouseLift(_ctEstGo.transform, b)) < 0.05f;
        }

        // Builds the tent once its ground stands (on an island, once you are within 1500 m of it)
        void TentBuildIfNear()
        {
            Camera cam = Camera.main; if (cam == null || _ctEstGo == null) return;
            if (!TentAway)
            {
                if (_dk == null || !DkStands || _dkGroundTerrain == null) return;
                // The camp place needs the camp switched on, while a Dalkey place does not. Once
                // the camp is on, its root must exist first.
                if (_ctMode == 'c' && !CampOn) return;
                if (CampOn && _campRoot == null) return;
            }
            else if (TentIsland() == null || FlatDistance(cam.transform.position, _ctEstGo.transform.position) > 1500f || !TentStands()) return;
            TentBuildNow();
        }

        /// <summary>
        /// Builds the portable (sale) tent where its place says: on the camp's own place under the
        /// camp's root, on its ground there ('c'); at its saved spot on the Dalkey Islands ('d');
        /// or on an island ('i'), under a holder at the spot that divides the island's scale out,
        /// as the tent's save entry does, so the tent keeps its size and its house volume's middle
        /// stands 1.45 over the holder. Packed, nothing is built. The standing tent remembers the
        /// place text it was built for, so TentTick takes it down when the place changes.
        /// </summary>
        void TentBuildNow()
        {
            CampBox own = SaleTentBox();
            Transform parent;
            CampBox place;
            float ground;
            Transform holder = null;
            switch (_ctMode)
            {
                case 'c':
                    if (_campRoot == null || _dk == null) return;
                    parent = _campRoot;
                    place = own;
                    ground = CampGround(_dk.transform, own.e, own.n, 21f);
                    break;
                case 'd':
                    if (_dk == null) return;
                    parent = _dk.transform;
                    place = new CampBox(own.kind, _ctAt.x, _ctAt.z, own.w, own.d, _ctYaw);
                    ground = _ctAt.y;
                    break;
                case 'i':
                    Transform island = TentIsland();
                    if (island == null) return;
                    holder = new GameObject("Tamarack wall tent (pitched on island " + _ctIsl + ")").transform;
                    holder.SetParent(island, false);
                    holder.localPosition = _ctAt;
                    Vector3 bs = island.lossyScale;
                    holder.localScale = new Vector3(Mathf.Abs(bs.x) > 0.0001f ? 1f / bs.x : 1f, Mathf.Abs(bs.y) > 0.0001f ? 1f / bs.y : 1f, Mathf.Abs(bs.z) > 0.0001f ? 1f / bs.z : 1f);
                    // Set at once, so a build that fails is taken down with its holder.
                    _ctRoot = holder;
                    parent = holder;
                    place = new CampBox(own.kind, 0f, 0f, own.w, own.d, _ctYaw);
                    ground = 0f;
                    break;
                default:
                    return;
            }
            string said = BuildCampTent(parent, place, ground, "sale");
            _ctRoot = holder != null ? holder : _ctTent;
            _ctRootFor = TentPlaceText();
            Logger.LogInfo("Tamarack: the Tamarack tent " + TentPlaceWords() + " - " + said + ".");
        }
    }
}
