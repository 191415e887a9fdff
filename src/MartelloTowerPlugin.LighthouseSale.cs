/*
 * Puts a keeper's lighthouse up for sale through the game's own save and purchase components, and
 * builds the reef's rock and kelp scenery. EnsureLhEstate makes a save entry in a free slot of the
 * save table, and LhMainDoor makes the door and, while the sale is locked, a FOR SALE board that
 * becomes the purchase UI. LhBuy spends the gold, and LhEstateTick keeps the sign, the door group
 * and the kept items in step. FortDockPictures reads one raw BC7 image from a game asset file and
 * cuts two textures from it, and ReefCragMesh, DkKelpTex and DkReefHeads build seeded crags from a
 * text file. Refusals and failures are logged and latched in _lhEstDead and _fortSaid, so the work
 * is not tried again each frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        // Fort Aestrin's stone picture in the game's files: a 2048 square of BC7 is 4194304 bytes.
        // Its offset and print are not known here (0: the print check refuses it).
        const string FortDockFile = "sharedassets15.assets.resS";
        const long FortDockAt = 0;
        const int FortDockBytes = 4194304;
        const uint FortDockPrint = 0;
        // the lighthouse for sale
        GameObject _lhEstUi;
        /// <summary>
        /// Board built by LhMainDoor; LhEstateTick shows it only while LhLocked holds.
        /// </summary>
        GameObject _lhSign;
        /// <summary>
        /// Door group key set by LhMainDoor for a sale door; while locked, LhEstateTick clears that
        /// group's atOther flag.
        /// </summary>
        string _lhMainGroup;
        /// <summary>
        /// Time.time at which the item step of LhEstateTick may run next.
        /// </summary>
        float _lhItemTick;
        /// <summary>
        /// Latched on any refusal or failure in EnsureLhEstate; once set, that method returns at
        /// once.
        /// </summary>
        bool _lhEstDead;
        // Fort Aestrin's dock pictures
        Texture2D _fortDeckTex;
        Texture2D _fortSideTex;
        /// <summary>
        /// Outcome text of FortDockPictures; when it is set but the textures are not, the earlier
        /// read failed and is not tried again.
        /// </summary>
        string _fortSaid;

        /// <summary>
        /// Creates the lighthouse's save entry once the save manager, the floating origin, the
        /// shifting world and the config entries all exist; it returns quietly until then, so it
        /// can be called repeatedly.
        /// </summary>
        internal void EnsureLhEstate()
        {
            if (_lhEstGo != null || _lhEstDead || _lhNumberCfg == null) return;
            if (SaveLoadManager.instance == null || FloatingOriginManager.instance == null || _dkLat == null || _dkLong == null) return;
            Transform fw = Refs.shiftingWorld;
            if (fw == null) return;
            SaveableObject[] t = SaveLoadManager.instance.GetCurrentObjects();
            int n = _lhNumberCfg.Value;
            // Slot 0 is refused as well as any number past the table's end: with 300 places, 0 and
            // 300 are refused and 1 to 299 go on.
            if (t == null || n <= 0 || n >= t.Length)
            {
                Logger.LogWarning("Tamarack: the save table has " + (t == null ? 0 : t.Length)
                    + " places; the lighthouse's number " + n + " is outside it - it cannot be saved.");
                _lhEstDead = true; return;
            }
            if (n >= 241 && n <= 246)
            {
                Logger.LogWarning("Tamarack: the lighthouse's save number " + n + " is one of 241 to 246 - it is NOT for sale. Choose another in F1 > Tamarack lighthouses and restart.");
                _lhEstDead = true; return;
            }
            if (n == TowerNumber("hb") || n == TowerNumber("dk") || n == TowerNumber("t3"))
            {
                Logger.LogWarning("Tamarack: the lighthouse's save number " + n + " is a tower's too - it is NOT for sale. Choose another in F1 and restart.");
                _lhEstDead = true; return;
            }
            // A slot that already holds an object would be overwritten, so the sale is refused.
            if (t[n] != null)
            {
                Logger.LogWarning("Tamarack: the lighthouse's save number " + n + " is already held by '" + t[n].name
                    + "' - it is NOT for sale. Choose another number in F1 > Tamarack lighthouses and restart.");
                _lhEstDead = true; return;
            }
            GameObject root = null;
            try
            {
                root = new GameObject("Tamarack keeper's lighthouse (save entry)");
                // Kept inactive while components are added, so their Awake runs only at
                // SetActive(true) below, after sceneIndex, price and colliders are set.
                root.SetActive(false);
                root.transform.SetParent(fw, true);
                // Real position at 9000 units per degree, with latitude counted from 36: with
                // _dkLong 1 and Lh1At.x 10, x is 9010.
                Vector3 rp = new Vector3(_dkLong.Value * 9000.0f + Lh1At.x, 0f,
                    (_dkLat.Value - 36.0f) * 9000.0f + Lh1At.y);
                // Moved into the shifting world's frame, then laid at height 0.
                Vector3 sp = FloatingOriginManager.instance.RealPosToShiftingPos(rp); sp.y = 0f;
                root.transform.position = sp;
                root.transform.rotation = Quaternion.Euler(0f, _lh1Door.Value, 0f);
                root.transform.localScale = Vector3.one;
                // Assigning a tag that is not defined throws, so it is caught and the entry goes
                // on without it.
                try { root.tag = "House"; }
                catch (Exception e)
                {
                    Logger.LogWarning("Tamarack: the 'House' tag - " + e.Message + " (things left in the lighthouse will not be kept).");
                }
                SaveableObject sv = root.AddComponent<SaveableObject>();
                // sceneIndex binds the entry to slot n of the save table.
                sv.sceneIndex = n; sv.dontLoadPosition = true;
                PurchasableBoat pb = root.AddComponent<PurchasableBoat>();
                pb.price = _lhPrice.Value; pb.isHouse = true;
                // its own sale surface, so the lighthouse's board does not share one with anything else
                GameObject cardLh = new GameObject("lighthouse sale"); cardLh.transform.SetParent(root.transform, false); cardLh.SetActive(false);
                pb.RegisterUI(cardLh);
                BoatLocalItems li = root.AddComponent<BoatLocalItems>();
                // houseParentIsland -1 ties the kept items to no island.
                li.debugDisableAutoCache = true; li.houseParentIsland = -1;
                // Upright capsule of radius 5.3 from y 0 to 60 round the entry's origin; this also
                // puts the whole root on layer 2.
                HouseVolume(root, 0f, 0f, 5.3f, 0f, 60f);
                float pierZ = 12.150001f;
                float pierHalfWidth = 3.25f;
                BoxCollider hc = root.AddComponent<BoxCollider>(); hc.isTrigger = true;
                // Trigger over the pier, from z 3.0 to 12.15: centre z 7.575, length 9.15, width
                // 6.5, and 18 high from y 0.
                hc.center = new Vector3(0f, 9.0f, (3.0f + pierZ) * 0.5f);
                hc.size = new Vector3(2.0f * pierHalfWidth, 18f, pierZ - 3.0f);
                root.SetActive(true);
                // These fields are what LhEstateTick, LhBuy and LhMainDoor use from now on.
                _lhEstGo = root; _lhPb = pb; _lhLi = li; _lhEstUi = cardLh;
                // Checks that the new SaveableObject took its slot in the table; if not, the log
                // names what the table shows there.
                Logger.LogInfo("Tamarack: the keeper's lighthouse holds save number " + n + " (price " + pb.price + " gold)" + (t[n] == sv ? "." : " - but the table shows '" + (t[n] == null ? "nothing" : t[n].name) + "' there."));
            }
            catch (Exception e)
            {
                _lhEstDead = true;
                // Destroy is deferred to the end of the frame, so the root is unparented first and
                // leaves the shifting world at once.
                if (root != null) { root.transform.SetParent(null, false); UnityEngine.Object.Destroy(root); }
                Logger.LogWarning("Tamarack: making the lighthouse's save entry - " + e.Message + " - it is not for sale this game.\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// The house's own volume on its save entry: an upright trigger round (x, z) of radius r,
        /// from y0 to y1 up, that the game takes as being in the house. The entry goes on the
        /// Ignore Raycast layer, so the volume never takes a click meant for what stands inside.
        /// </summary>
        private CapsuleCollider HouseVolume(GameObject go, float x, float z, float r, float y0, float y1)
        {
            CapsuleCollider vol = go.AddComponent<CapsuleCollider>();
            vol.isTrigger = true;
            // Direction 1 is the Y axis, so the capsule stands upright.
            vol.direction = 1;
            vol.radius = r;
            // Unity counts the capsule's height end to end, caps included: for y0 0 and y1 60 the
            // height is 60 and the centre y is 30.
            vol.height = y1 - y0;
            vol.center = new Vector3(x, (y0 + y1) * 0.5f, z);
            // The layer is per GameObject, so every collider on go, the pier box included, shares
            // it.
            go.layer = 2;
            return vol;
        }

        /// <summary>
        /// Called each frame. The sign and door lock are set every call; the kept items are handled
        /// at most once a second.
        /// </summary>
        private void LhEstateTick()
        {
            bool locked = LhLocked;
            TowerLeaf.Group group;
            // While locked, the main door's group is held with atOther off.
            if (locked && _lhMainGroup != null && TowerLeaf.Groups.TryGetValue(_lhMainGroup, out group) && group.atOther)
                group.atOther = false;
            if (_lhSign != null && _lhSign.activeSelf != locked) _lhSign.SetActive(locked);
            if (_lhLi == null || _lhEstGo == null || _lhNumberCfg == null || Time.time < _lhItemTick) return;
            _lhItemTick = Time.time + 1f;
            Camera cam = Camera.main;
            if (cam == null) return;
            // Past 600 m, or with the lighthouse gone, the items are put away under the
            // lighthouse's save number.
            if (_lhGo == null || FlatDistance(cam.transform.position, _lhEstGo.transform.position) > 600f)
            {
                PutAway(_lhLi, _lhNumberCfg.Value, "the keeper's lighthouse", _lhGo == null ? "the lighthouse is not standing" : "you went away");
                return;
            }
            // With nothing held locally, the saved things follow the save number through
            // CrateThingsFollow.
            if (!_lhLi.HasLocalItems() || _lhLi.GetCachedItems().Count == 0)
            {
                CrateThingsFollow(_lhNumberCfg.Value, "the keeper's lighthouse");
                return;
            }
            // They are put back only within 300 m, while DkStands holds and a second after
            // _lhBuiltAt. The gap from the 600 m put-away leaves a band where neither step runs.
            if (FlatDistance(cam.transform.position, _lhEstGo.transform.position) > 300f || !DkStands || Time.time - _lhBuiltAt < 1f) return;
            try
            {
                PutBack(_lhLi, "the keeper's lighthouse");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Tamarack: putting back the things kept in the lighthouse - " + e.Message);
                // With _lhLi null, the item step stops at the guard above for good.
                _lhLi = null;
            }
        }

        /// <summary>
        /// Click handler for the board. Every error is caught and logged, so a failed purchase
        /// never throws into the caller.
        /// </summary>
        internal void LhBuy()
        {
            try
            {
                if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
                if (_lhPb == null || _lhPb.isPurchased()) return;
                // Without a board, the hidden card is registered again so the purchase component
                // still has a UI.
                if (_lhSign == null && _lhEstUi != null) _lhPb.RegisterUI(_lhEstUi);
                // Only the fourth currency entry is compared with the price, and a shorter array
                // counts as too little gold.
                if (PlayerGold.currency != null && PlayerGold.currency.Length > 3 && PlayerGold.currency[3] >= _lhPb.price)
                {
                    _lhPb.PurchaseBoat();
                    // Runs the tick at once, so the board hides and the door unlocks without
                    // waiting for the next frame.
                    LhEstateTick();
                    Logger.LogInfo("Tamarack: the keeper's lighthouse bought for " + _lhPb.price + " gold.");
                }
                else if (NotificationUi.instance != null)
                {
                    NotificationUi.instance.ShowNotification("Not enough gold");
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Tamarack: buying the keeper's lighthouse - " + e.Message);
            }
        }

        /// <summary>
        /// Drops the references to the board and door group, and hands the purchase component back
        /// its hidden card.
        /// </summary>
        private void LhSaleForget()
        {
            _lhSign = null;
            _lhMainGroup = null;
            if (_lhPb != null && _lhEstUi != null) _lhPb.RegisterUI(_lhEstUi);
        }

        /// <summary>
        /// Builds the main door leaf and its stop in k's frame, and while for sale and locked a FOR
        /// SALE board. It returns a description for the log, and when sale is set it records the
        /// door group for LhEstateTick.
        /// </summary>
        private string LhMainDoor(LhSet k, float dy, bool sale)
        {
            Transform frame = k.frame;
            string group = k.gp + "door.main";
            float doorZ = 12.35f;
            Transform leaf = LhArchDoor(k, group, new Vector3(0f, dy, doorZ), Vector3.right, Vector3.back, 1.2f, LhK.MD_H, 90f);
            string said = leaf != null ? "its main door the tower's front door (" + leaf.name + ")" : "WARNING: no main door leaf";
            try
            {
                // By default the stop sits 8 cm out from the door plane.
                float stopZ = doorZ + 0.08f;
                if (leaf != null)
                {
                    // the leaf's outermost face, in the frame's space
                    float maxZ = float.MinValue;
                    // The eight corners of each mesh's local bounds are brought into the frame's
                    // space to find the leaf's furthest z.
                    Matrix4x4 toFrame = frame.worldToLocalMatrix;
                    foreach (MeshFilter mf in leaf.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (mf == null || mf.sharedMesh == null) continue;
                        Bounds b = mf.sharedMesh.bounds;
                        Matrix4x4 m = toFrame * mf.transform.localToWorldMatrix;
                        for (int p = 0; p < 8; p++)
                        {
                            // Bits 0, 1 and 2 of p pick min or max on x, y and z: p 5 (binary 101)
                            // gives max x, min y, max z.
                            Vector3 corner = new Vector3((p & 1) == 0 ? b.min.x : b.max.x, (p & 2) == 0 ? b.min.y : b.max.y, (p & 4) == 0 ? b.min.z : b.max.z);
                            maxZ = Mathf.Max(maxZ, m.MultiplyPoint3x4(corner).z);
                        }
                    }
                    // Only a face within 0.25 m outside the door plane moves the stop to 3 mm past
                    // it: a maxZ of 12.42 gives 12.423.
                    if (maxZ > doorZ && maxZ < doorZ + 0.25f) stopZ = maxZ + 0.003f;
                }
                LhMesh stop = new LhMesh(1.08f, 2.2f, null);
                // However far the leaf reaches, the stop goes no further out than z 12.65.
                LhDoorStop(stop, k, dy, Mathf.Min(stopZ, 12.65f));
                if (LhObj(frame, "main door stop", stop, _lhDark, k.layer, true) != null) said += ", shutting against a stop";
            }
            catch (Exception e)
            {
                Logger.LogWarning("Tamarack: the lighthouse's main door stop - " + e.Message);
            }
            if (sale) _lhMainGroup = group;
            if (!sale)
            {
                said += ", opening to anyone";
            }
            else if (_lhPb == null)
            {
                said += ", opening to anyone (no save entry - not for sale this game)";
            }
            else if (!LhLocked)
            {
                said += _lhPb.isPurchased() ? ", yours to open" : ", opening to anyone (not for sale, F1)";
            }
            else
            {
                GameObject sign = new GameObject("for sale board");
                sign.transform.SetParent(frame, false);
                // 1.55 above the door's base and 12 cm out from the door plane.
                sign.transform.localPosition = new Vector3(0f, dy + 1.55f, doorZ + 0.1f + 0.02f);
                sign.transform.localRotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
                int buttonLayer = WorldButtonLayer();
                GameObject board = GameObject.CreatePrimitive(PrimitiveType.Cube);
                board.name = "board";
                board.transform.SetParent(sign.transform, false);
                // A thin 0.72 by 0.4 panel, 4 cm thick.
                board.transform.localScale = new Vector3(0.72f, 0.4f, 0.04f);
                Material boardMat = new Material(_sh ?? Shader.Find("Standard")) { name = "tamarack lighthouse sale board", color = new Color(0.86f, 0.83f, 0.74f) };
                if (boardMat.HasProperty("_Glossiness")) boardMat.SetFloat("_Glossiness", 0.05f);
                _lhOwnMats.Add(boardMat);
                board.GetComponent<MeshRenderer>().sharedMaterial = boardMat;
                // On the game's button layer, so the hand's pointer can hit the board.
                board.layer = buttonLayer;
                GameObject priceGo = new GameObject("price");
                priceGo.transform.SetParent(sign.transform, false);
                // The cube's face is 0.02 from its centre, so the text sits 3 mm clear of it.
                priceGo.transform.localPosition = new Vector3(0f, 0f, -0.023f);
                TextMesh text = priceGo.AddComponent<TextMesh>();
                text.text = "FOR SALE\n" + _lhPb.price + " gold";
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
                text.fontSize = 48;
                // The glyphs' size is characterSize times fontSize, 0.028 times 48.
                text.characterSize = 0.028f;
                text.color = new Color(0.08f, 0.06f, 0.04f);
                Font font = GameFont("IMMORTAL");
                if (font != null)
                {
                    text.font = font;
                    // The font alone would leave the old font's picture on the renderer, so a
                    // matching material is set too.
                    Material textMat = TextMat(font);
                    if (textMat != null) priceGo.GetComponent<MeshRenderer>().sharedMaterial = textMat;
                }
                TowerSaleSign saleSign = board.AddComponent<TowerSaleSign>();
                if (saleSign != null)
                {
                    saleSign.lighthouse = true;
                    saleSign.description = "Buy this lighthouse for " + _lhPb.price + " gold";
                }
                // The board replaces the hidden card as the purchase UI; LhSaleForget restores the
                // card.
                _lhPb.RegisterUI(sign);
                _lhSign = sign;
                said = "FOR SALE for " + _lhPb.price + " gold (save number " + _lhNumberCfg.Value + "): " + said + ", shut and locked, the board on it";
            }
            return said;
        }

        /// <summary>
        /// The layer the game's own clickable buttons are on, so the hand's pointer finds ours
        /// too: read from a plain button of the game's standing in a loaded scene (not an item),
        /// kept once found. Until one is loaded, the default layer, and it is looked for again
        /// next time.
        /// </summary>
        internal static int WorldButtonLayer()
        {
            // A negative _worldBtnLayer means no game button has been found yet.
            if (_worldBtnLayer >= 0) return _worldBtnLayer;
            foreach (GoPointerButton b in Resources.FindObjectsOfTypeAll<GoPointerButton>())
            {
                // Items are skipped, and so are prefabs and assets, which have no valid scene.
                if (b == null || b is PickupableItem || !b.gameObject.scene.IsValid()) continue;
                // Our own buttons are skipped: they may wear the default this gave before.
                if (b.GetType().Assembly == typeof(MartelloTowerPlugin).Assembly) continue;
                _worldBtnLayer = b.gameObject.layer;
                return _worldBtnLayer;
            }
            // Nothing is cached here, so the next call searches again.
            return 0;
        }

        /// <summary>
        /// The game's font of that name (the signs' IMMORTAL), or null when it is not in memory.
        /// </summary>
        internal static Font GameFont(string name)
        {
            // FindObjectsOfTypeAll also finds fonts that are loaded but in no scene.
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (f != null && f.name == name) return f;
            }
            return null;
        }

        /// <summary>
        /// The material a TextMesh in this font needs, since setting the font alone leaves the old
        /// font's picture on the renderer: the one the game's own world text in that font wears,
        /// else the font's own. Kept per font.
        /// </summary>
        internal static Material TextMat(Font font)
        {
            Material m;
            // A destroyed material compares equal to null, so that cached entry is looked up
            // again.
            if (_textMats.TryGetValue(font, out m) && m != null) return m;
            m = null;
            foreach (TextMesh t in Resources.FindObjectsOfTypeAll<TextMesh>())
            {
                // Only text standing in a loaded scene is taken as the game's own.
                if (t == null || t.font != font || !t.gameObject.scene.IsValid()) continue;
                MeshRenderer mr = t.GetComponent<MeshRenderer>();
                if (mr != null && mr.sharedMaterial != null)
                {
                    m = mr.sharedMaterial;
                    break;
                }
            }
            // The font's own material is the fallback, and it is cached too.
            if (m == null) m = font.material;
            _textMats[font] = m;
            return m;
        }

        /// <summary>
        /// Returns the cached deck and side textures when both exist. After a failed try it returns
        /// false with the cached reason and no retry; otherwise it reads the file, checks it and
        /// cuts both textures.
        /// </summary>
        private bool FortDockPictures(out Texture2D deck, out Texture2D side, out string said)
        {
            deck = _fortDeckTex;
            side = _fortSideTex;
            said = _fortSaid;
            if (deck != null && side != null) return true;
            if (_fortSaid != null) return false;
            try
            {
                string path = Path.Combine(Application.dataPath, FortDockFile);
                if (!File.Exists(path))
                {
                    said = _fortSaid = "the game file 'sharedassets15.assets.resS' is not there";
                    return false;
                }
                if (!SystemInfo.SupportsTextureFormat(TextureFormat.BC7))
                {
                    said = _fortSaid = "this computer's graphics cannot read the Fort's picture (BC7)";
                    return false;
                }
                byte[] raw = new byte[FortDockBytes];
                // ReadWrite sharing lets the file open while the game itself holds it open.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fs.Length < FortDockAt + FortDockBytes)
                    {
                        said = _fortSaid = "the game file is shorter than it was (the game has been updated)";
                        return false;
                    }
                    fs.Seek(FortDockAt, SeekOrigin.Begin);
                    int got = 0;
                    // Read may return fewer bytes than asked, so it loops until the block is full
                    // or the stream ends.
                    while (got < FortDockBytes)
                    {
                        int r = fs.Read(raw, got, FortDockBytes - got);
                        if (r <= 0) break;
                        got += r;
                    }
                    if (got < FortDockBytes)
                    {
                        said = _fortSaid = "the game file could not be read in full";
                        return false;
                    }
                }
                // FNV-1a over one byte in every 4 KiB
                uint print = 2166136261u;
                // Samples 4194304 / 4096 = 1024 bytes, one every 4096, to check cheaply that the
                // bytes are the expected picture.
                for (int i = 0; i < raw.Length; i += 4096) print = (print ^ raw[i]) * 16777619u;
                if (print != FortDockPrint)
                {
                    said = _fortSaid = "the Fort's picture is no longer where it was (the game has been updated)";
                    return false;
                }
                // One 2048 square without mipmaps, matching the FortDockBytes block.
                Texture2D whole = new Texture2D(2048, 2048, TextureFormat.BC7, false);
                whole.LoadRawTextureData(raw);
                whole.Apply(false, false);
                raw = null;
                // Blitting into an ARGB32 render texture decompresses the BC7, and ReadPixels in
                // Cut copies from the active render texture.
                RenderTexture rt = RenderTexture.GetTemporary(2048, 2048, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                RenderTexture was = RenderTexture.active;
                try
                {
                    Graphics.Blit(whole, rt);
                    // Must come before the Cut calls, which read from whatever render texture is
                    // active.
                    RenderTexture.active = rt;
                    _fortDeckTex = Cut(FortDeck, "dalkey pier deck (Fort Aestrin's stone)");
                    _fortDeckTex.wrapMode = TextureWrapMode.Repeat;
                    _fortSideTex = Cut(FortSide, "dalkey pier sides (Fort Aestrin's stone)");
                    _fortSideTex.wrapModeU = TextureWrapMode.Clamp;
                    _fortSideTex.wrapModeV = TextureWrapMode.Repeat;
                }
                finally
                {
                    // Restores the previous render target and releases the temporary, even if a
                    // Cut throws.
                    RenderTexture.active = was;
                    RenderTexture.ReleaseTemporary(rt);
                    UnityEngine.Object.Destroy(whole);
                }
                deck = _fortDeckTex;
                side = _fortSideTex;
                said = _fortSaid = "Fort Aestrin's stone dock picture, read from the game's own files";
                return true;
            }
            catch (Exception e)
            {
                // Both caches are cleared and a reason is stored, so no retry follows.
                said = _fortSaid = "the Fort's picture could not be read (" + e.Message + ")";
                deck = null;
                side = null;
                _fortDeckTex = null;
                _fortSideTex = null;
                return false;
            }
        }

        /// <summary>
        /// Copies rectangle r of the active render texture into a new RGB24 texture at its origin,
        /// then builds its mipmaps.
        /// </summary>
        private static Texture2D Cut(RectInt r, string name)
        {
            Texture2D tex = new Texture2D(r.width, r.height, TextureFormat.RGB24, true) { name = name };
            tex.anisoLevel = 8;
            tex.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0, false);
            tex.Apply(true);
            return tex;
        }

        /// <summary>
        /// Builds one irregular crag from a seeded Random: a subdivided icosahedron, stretched at
        /// random and sliced by random planes, about a unit across. Only vertices and triangles are
        /// set, with no normals or UVs.
        /// </summary>
        private static Mesh ReefCragMesh(System.Random rnd)
        {
            float phi = (1f + Mathf.Sqrt(5f)) / 2f;
            List<Vector3> vs = new List<Vector3>
            {
                new Vector3(-1f, phi, 0f), new Vector3(1f, phi, 0f), new Vector3(-1f, -phi, 0f), new Vector3(1f, -phi, 0f),
                new Vector3(0f, -1f, phi), new Vector3(0f, 1f, phi), new Vector3(0f, -1f, -phi), new Vector3(0f, 1f, -phi),
                new Vector3(phi, 0f, -1f), new Vector3(phi, 0f, 1f), new Vector3(-phi, 0f, -1f), new Vector3(-phi, 0f, 1f)
            };
            // The 12 icosahedron points, laid on the unit sphere.
            for (int k = 0; k < vs.Count; k++) vs[k] = vs[k].normalized;
            List<int> tris = new List<int>
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
                1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
                4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1
            };
            // one subdivision of the icosahedron, the new points pushed out onto the sphere
            Dictionary<long, int> mids = new Dictionary<long, int>();
            List<int> split = new List<int>();
            Func<int, int, int> mid = (a, b) =>
            {
                // The smaller index goes in the high 32 bits, so edge (5,2) and edge (2,5) share
                // key 2<<32|5 and one midpoint.
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                int found;
                if (mids.TryGetValue(key, out found)) return found;
                vs.Add(((vs[a] + vs[b]) * 0.5f).normalized);
                mids[key] = vs.Count - 1;
                return vs.Count - 1;
            };
            for (int m = 0; m < tris.Count; m += 3)
            {
                int a = tris[m], b = tris[m + 1], c = tris[m + 2];
                int ab = mid(a, b), bc = mid(b, c), ca = mid(c, a);
                // Each triangle becomes four, so the 20 faces become 80 and the 12 points become
                // 42.
                split.AddRange(new int[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }
            tris = split;
            Func<float, float, float> range = (lo, hi) => lo + (hi - lo) * (float)rnd.NextDouble();
            for (int k = 0; k < vs.Count; k++)
                vs[k] = Vector3.Scale(vs[k], new Vector3(range(0.85f, 1.12f), range(0.95f, 1.25f), range(0.85f, 1.12f)));
            // cutting planes: two slanted tops and a ring of sides
            List<Vector4> cuts = new List<Vector4>();
            float heading = range(0f, Mathf.PI);
            foreach (float w in new float[] { 1f, -1f })
            {
                // Two slanted tops facing opposite sides along the random heading.
                Vector3 n = new Vector3(Mathf.Cos(heading) * w * range(0.7f, 0.95f), range(0.45f, 0.7f), Mathf.Sin(heading) * w * range(0.7f, 0.95f)).normalized;
                cuts.Add(new Vector4(n.x, n.y, n.z, range(0.4f, 0.55f)));
            }
            // Next(3) gives 0 to 2, so 4 to 6 side planes, spread evenly with some jitter.
            int sides = 4 + rnd.Next(3);
            for (int s = 0; s < sides; s++)
            {
                float angle = (s + range(-0.35f, 0.35f)) * Mathf.PI * 2f / sides;
                Vector3 n = new Vector3(Mathf.Cos(angle), range(-0.15f, 0.3f), Mathf.Sin(angle)).normalized;
                cuts.Add(new Vector4(n.x, n.y, n.z, range(0.42f, 0.62f)));
            }
            // A point past a plane is moved back onto it, and that can push it past another plane,
            // so three passes are made.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int k = 0; k < vs.Count; k++)
                {
                    Vector3 v = vs[k];
                    foreach (Vector4 cut in cuts)
                    {
                        Vector3 n = new Vector3(cut.x, cut.y, cut.z);
                        float over = Vector3.Dot(v, n) - cut.w;
                        if (over > 0f) v -= n * over;
                    }
                    vs[k] = v;
                }
            }
            // Halved, so the crag spans roughly a unit.
            for (int k = 0; k < vs.Count; k++) vs[k] = vs[k] * 0.5f;
            Mesh mesh = new Mesh { name = "reef crag" };
            mesh.SetVertices(vs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds a 256 pixel tiling texture of kelp patches over rock from four value noise fields
        /// with fixed seeds, so it comes out the same every time.
        /// </summary>
        private static Texture2D DkKelpTex()
        {
            // tiling value noise, 256 x 256
            Func<int, int, float[]> noise = (cells, seed) =>
            {
                System.Random rng = new System.Random(seed);
                float[] grid = new float[cells * cells];
                for (int i = 0; i < grid.Length; i++) grid[i] = (float)rng.NextDouble();
                float[] field = new float[256 * 256];
                for (int y = 0; y < 256; y++)
                {
                    for (int x = 0; x < 256; x++)
                    {
                        float fx = x * cells / 256f;
                        float fy = y * cells / 256f;
                        int x0 = (int)fx;
                        int y0 = (int)fy;
                        float tx = fx - x0;
                        float ty = fy - y0;
                        // Smoothstep easing between grid values, so cell edges do not show.
                        tx = tx * tx * (3f - 2f * tx);
                        ty = ty * ty * (3f - 2f * ty);
                        // Wrapping to cell 0 at the far edge makes the field tile.
                        int x1 = (x0 + 1) % cells;
                        int y1 = (y0 + 1) % cells;
                        field[y * 256 + x] = Mathf.Lerp(Mathf.Lerp(grid[y0 * cells + x0], grid[y0 * cells + x1], tx),
                            Mathf.Lerp(grid[y1 * cells + x0], grid[y1 * cells + x1], tx), ty);
                    }
                }
                return field;
            };
            float[] broad = noise(6, 1);
            float[] fine = noise(18, 2);
            float[] tint = noise(5, 3);
            float[] grain = noise(64, 4);
            Color kelp = new Color(0.25f, 0.26f, 0.12f);
            Color brown = new Color(0.27f, 0.19f, 0.1f);
            Color dark = new Color(0.12f, 0.18f, 0.09f);
            Color rock = new Color(0.31f, 0.31f, 0.29f);
            Color32[] px = new Color32[256 * 256];
            for (int j = 0; j < px.Length; j++)
            {
                // Cover is 0 below a blend of 0.4 and 1 at 0.56: broad and fine of 0.5 give 0.625,
                // eased to about 0.68.
                float cover = Mathf.Clamp01((0.62f * broad[j] + 0.38f * fine[j] - 0.4f) / 0.16f);
                cover = cover * cover * (3f - 2f * cover);
                float hue = tint[j];
                // Hue 0 gives dark weed, 0.5 gives kelp and 1 gives brown.
                Color weed = hue < 0.5f ? Color.Lerp(dark, kelp, hue / 0.5f) : Color.Lerp(kelp, brown, (hue - 0.5f) / 0.5f);
                weed *= 0.85f + 0.3f * grain[j];
                Color col = Color.Lerp(rock * (0.9f + 0.2f * grain[j]), weed, cover);
                col.a = 1f;
                px[j] = col;
            }
            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "tamarack reef kelp" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.SetPixels32(px);
            // Builds the mipmaps and then drops the CPU copy.
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// The reef's heads, from dalkey_reef_heads.txt ("head x z r h seed": the foot's radius r
        /// and the height h over the reef's ground under it): crags standing on the ground, kelp
        /// below the low water and granite above, each with its own convex collider named for the
        /// footsteps' stone. The tallest are trimmed to a foot over the low water the reef is set
        /// to, and every head is kept in _dkReefHeadAt for the white water.
        /// </summary>
        private string DkReefHeads(Transform root, string dir, Terrain main, Terrain south, TerrainLayer rock)
        {
            // Cleared first, so a rebuild does not add the heads twice.
            _dkReefHeadAt.Clear();
            string path = Path.Combine(dir, "dalkey_reef_heads.txt");
            if (!File.Exists(path)) return "no reef heads (no dalkey_reef_heads.txt)";
            // The same drop the reef's ground took (0: the still sea).
            string lowSaid;
            float low = DkReefLowWater(out lowSaid) + (_dkReefDeeper != null ? _dkReefDeeper.Value : 0f);
            // Low water lies at y = -low, and heads reach at most 0.3 above it: with low 1.2 the
            // cap is -0.9.
            float cap = 0.3f - low;
            // Samples whichever of the two terrains holds the point, as a y in root's space; a
            // point on neither gives NaN.
            Func<float, float, float> ground = (x, z) =>
            {
                Vector3 w = root.TransformPoint(new Vector3(x, 0f, z));
                foreach (Terrain t in new[] { main, south })
                {
                    if (t == null || t.terrainData == null) continue;
                    Vector3 o = t.transform.position, sz = t.terrainData.size;
                    if (w.x >= o.x && w.x <= o.x + sz.x && w.z >= o.z && w.z <= o.z + sz.z)
                        return root.InverseTransformPoint(new Vector3(w.x, t.SampleHeight(w) + o.y, w.z)).y;
                }
                return float.NaN;
            };
            Material stone, foot;
            string stoneSaid;
            DkStoneMaterials(rock, out stone, out foot, out stoneSaid);
            Material kelp = new Material(Shader.Find("Standard") ?? _sh) { name = "martello tower reef kelp", mainTexture = DkKelpTex() };
            if (kelp.HasProperty("_Glossiness")) kelp.SetFloat("_Glossiness", 0.25f);
            Transform holder = new GameObject("reef heads (Martello Tower)").transform;
            holder.SetParent(root, false);
            int layer = main != null ? main.gameObject.layer : 14;
            // one mesh per 64 m chunk, as the stones: submesh 0 granite, 1 kelp
            var chunks = new Dictionary<long, List<Vector3[]>>();
            int made = 0, trimmed = 0, off = 0;
            foreach (string ln in File.ReadAllLines(path))
            {
                string[] f = ln.Trim().Split(' ');
                // Lines with fewer than six fields, or not starting with "head", are skipped.
                if (f.Length < 6 || f[0] != "head") continue;
                float x = Flt(f[1], float.NaN), z = Flt(f[2], float.NaN);
                // Radius is held to 0.5 to 12 (default 2) and height to 0.2 to 6 (default 1).
                float r = Mathf.Clamp(Flt(f[3], 2f), 0.5f, 12f), hh = Mathf.Clamp(Flt(f[4], 1f), 0.2f, 6f);
                float gy = float.IsNaN(x) || float.IsNaN(z) ? float.NaN : ground(x, z);
                if (float.IsNaN(gy)) { off++; continue; }
                float top = gy + hh;
                if (top > cap) { top = cap; trimmed++; }
                // A head trimmed down to its ground is no head.
                if (top < gy + 0.2f) continue;
                // The line's seed makes each head the same crag every build.
                var rnd = new System.Random((int)Flt(f[5], 1f));
                Mesh crag = ReefCragMesh(rnd);
                Vector3[] cv = crag.vertices;
                float lo = 0f, hi = 0f;
                // Both bounds start at 0, so the span lo to hi always includes the origin.
                foreach (Vector3 v in cv) { lo = Mathf.Min(lo, v.y); hi = Mathf.Max(hi, v.y); }
                // Its foot goes 0.4 m into the ground, so no gap shows on a slope.
                float sy = (top - gy + 0.4f) / Mathf.Max(0.01f, hi - lo);
                Vector3 sc = new Vector3(2f * r, sy, 2f * r * (0.8f + 0.4f * (float)rnd.NextDouble()));
                Quaternion turn = Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f);
                // Shifted so the crag's highest point lands exactly at top.
                Vector3 at = new Vector3(x, top - hi * sy, z);
                for (int k = 0; k < cv.Length; k++) cv[k] = at + turn * Vector3.Scale(cv[k], sc);
                int[] idx = crag.triangles;
                var tris = new Vector3[idx.Length];
                // Flattened into corner triples so heads can be merged per chunk below.
                for (int k = 0; k < idx.Length; k++) tris[k] = cv[idx[k]];
                // Chunk x in the high bits XOR chunk z as uint, so negative chunks keep distinct
                // keys.
                long key = ((long)Mathf.FloorToInt(x / 64f) << 32) ^ (uint)Mathf.FloorToInt(z / 64f);
                List<Vector3[]> list;
                if (!chunks.TryGetValue(key, out list)) chunks[key] = list = new List<Vector3[]>();
                list.Add(tris);
                // The collider keeps the crag's own shared vertices and indices, one convex
                // collider per head.
                var col = new Mesh { name = "reef head" };
                col.vertices = cv; col.triangles = idx; col.RecalculateBounds();
                var cgo = new GameObject("reef head " + made);
                cgo.transform.SetParent(holder, false);
                cgo.layer = layer;
                var mc = cgo.AddComponent<MeshCollider>();
                mc.sharedMesh = col; mc.convex = true;
                // Stored as x, z, top and foot radius.
                _dkReefHeadAt.Add(new Vector4(x, z, top, r));
                made++;
            }
            int pieces = 0;
            foreach (KeyValuePair<long, List<Vector3[]>> ch in chunks)
            {
                var verts = new List<Vector3>();
                var uvs = new List<Vector2>();
                var tStone = new List<int>();
                var tKelp = new List<int>();
                foreach (Vector3[] tris in ch.Value)
                    for (int k = 0; k < tris.Length; k += 3)
                    {
                        Vector3 a = tris[k], b = tris[k + 1], c = tris[k + 2];
                        Vector3 fn = Vector3.Cross(b - a, c - a);
                        // Zero-area faces are dropped; they have no normal to map by.
                        if (fn.sqrMagnitude < 1e-10f) continue;
                        fn.Normalize();
                        int vi = verts.Count;
                        // Corners are not shared, so each face gets its own UVs, and
                        // RecalculateNormals leaves it flat-shaded.
                        verts.Add(a); verts.Add(b); verts.Add(c);
                        // Mapped down the face's main axis, 3 m to the picture.
                        foreach (Vector3 p in new[] { a, b, c })
                            uvs.Add(Mathf.Abs(fn.y) >= Mathf.Max(Mathf.Abs(fn.x), Mathf.Abs(fn.z)) ? new Vector2(p.x, p.z) / 3f
                                : Mathf.Abs(fn.x) >= Mathf.Abs(fn.z) ? new Vector2(p.z, p.y) / 3f : new Vector2(p.x, p.y) / 3f);
                        // The weed grows where the sea covers the head at low water.
                        List<int> into = (a.y + b.y + c.y) / 3f < -low ? tKelp : tStone;
                        into.Add(vi); into.Add(vi + 1); into.Add(vi + 2);
                    }
                if (verts.Count == 0) continue;
                var m = new Mesh { name = "dalkey reef heads " + pieces };
                // Past 16-bit indices, the mesh switches to 32-bit.
                if (verts.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(verts);
                m.SetUVs(0, uvs);
                m.subMeshCount = 2;
                m.SetTriangles(tStone, 0);
                m.SetTriangles(tKelp, 1);
                m.RecalculateNormals();
                m.RecalculateBounds();
                var go = new GameObject("reef heads " + pieces);
                go.transform.SetParent(holder, false);
                go.layer = layer;
                go.AddComponent<MeshFilter>().sharedMesh = m;
                // Material order matches the submeshes: 0 is stone, 1 is kelp.
                go.AddComponent<MeshRenderer>().sharedMaterials = new[] { stone, kelp };
                pieces++;
            }
            return made + " reef head(s) standing on the reef (" + trimmed + " trimmed to a foot over the low water, "
                + low.ToString("F2") + " m under the still sea; " + off + " off the ground) in "
                + pieces + " piece(s): " + stoneSaid + ", kelp below the low water";
        }
    }
}
