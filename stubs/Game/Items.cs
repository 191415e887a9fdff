// Stand-in for the host game: items, buttons, shops, ports and markets (global namespace).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// ---- buttons and the pointer

// Anything the player can point at and click; the plug-in's own buttons derive from it.
public class GoPointerButton : MonoBehaviour
{
    public string description = "";
    public string lookText = "";
    public bool unclickable;
    public bool isLookedAt;
    public GoPointer pointedAtBy;

    public virtual void Start() { }
    public virtual void OnActivate() { }
    public virtual void OnActivate(GoPointer activatingPointer) { }
    public virtual void OnUnactivate(GoPointer activatingPointer) { }
    public virtual void OnAltActivate() { }
    public virtual void OnAltActivate(GoPointer activatingPointer) { }
    // A click with an item in hand; true when the button took the item.
    public virtual bool OnItemClick(PickupableItem heldItem) { return false; }
    public virtual bool AllowOnItemClick(GoPointerButton lookedAtButton) { return !unclickable; }
}

// The player's hand: what it holds.
public class GoPointer : MonoBehaviour
{
    public PickupableItem heldItem;

    public PickupableItem GetHeldItem() { return heldItem; }

    public void DropItem()
    {
        PickupableItem item = heldItem;
        heldItem = null;
        if (item == null) return;
        item.held = null;
        item.OnDrop();
    }
}

// A bed: a click lies the player down on it.
public class GPButtonBed : GoPointerButton
{
    public Transform sleepPos;

    public override void OnActivate()
    {
        if (Sleep.instance != null) Sleep.instance.EnterBed(sleepPos != null ? sleepPos : transform);
    }
}
public class GPButtonDockMooring : GoPointerButton { }

// ---- items

public class PickupableItem : GoPointerButton
{
    // The pointer holding it, null when not in a hand.
    public GoPointer held;

    public virtual void OnPickup() { }
    public virtual void OnDrop() { }
}

public class ShipItem : PickupableItem
{
    public new string name = "";
    public float mass = 1f;
    public bool big;
    public int value;
    public bool sold;
    public bool nailed;
    public float amount;
    public Transform currentActualBoat;
    public ItemRigidbody itemRigidbodyC;
    private int currentInventorySlot = -1;

    private void Awake() { if (itemRigidbodyC != null) itemRigidbodyC.shipItem = this; }

    public ItemRigidbody GetItemRigidbody() { return itemRigidbodyC; }
    public int GetCurrentInventorySlot() { return currentInventorySlot; }
    // Trade goods are the bulk kind.
    public bool IsBulk() { return GetComponent<Good>() != null; }

    // Holds the item where it is: its body stops moving.
    public void FreezeItem()
    {
        Rigidbody rb = itemRigidbodyC != null ? itemRigidbodyC.GetBody() : null;
        if (rb != null) rb.isKinematic = true;
    }

    public void DestroyItem()
    {
        if (held != null) held.DropItem();
        if (itemRigidbodyC != null && itemRigidbodyC.gameObject != gameObject) Destroy(itemRigidbodyC.gameObject);
        Destroy(gameObject);
    }

    public override void OnPickup() { FreezeItem(); }

    public override void OnDrop()
    {
        Rigidbody rb = itemRigidbodyC != null ? itemRigidbodyC.GetBody() : null;
        if (rb != null && !nailed) rb.isKinematic = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltActivate() { }

    public virtual void UpdateLookText() { }
    public virtual void ExtraLateUpdate() { }
    public virtual void OnLoad() { UpdateLookText(); }
}

public class ShipItemBottle : ShipItem
{
    public float capacity = 1f;
    // How much it holds, 0 when empty; amount tells the kind of liquid.
    public float health;

    public float GetCapacity() { return capacity; }

    public override void UpdateLookText()
    {
        lookText = health <= 0.001f ? "empty" : Mathf.Round(health * 10f) / 10f + " / " + capacity;
    }
}

public class ShipItemCrate : ShipItem
{
    public GameObject containedPrefab;

    public GameObject GetContainedPrefab() { return containedPrefab; }
    public override void UpdateLookText() { lookText = Mathf.RoundToInt(amount) + " inside"; }
}

public class ShipItemStove : ShipItem
{
    public StoveCookTrigger[] slots;
    private float currentHeat;
    private float cookEfficiency = 1f;
    private AudioSource audio;

    // Heats what is cooking on it.
    public void AddHeat(float heat)
    {
        if (slots == null) return;
        foreach (StoveCookTrigger s in slots)
            if (s != null && s.currentFood != null) s.currentFood.Heat(heat * cookEfficiency);
    }

    private void Update()
    {
        if (currentHeat > 0f) AddHeat(Time.deltaTime * currentHeat * 100f);
        if (audio != null) audio.enabled = currentHeat > 0f;
    }

    internal void SetHeat(float heat) { currentHeat = heat; }
}

public class ShipItemSalt : ShipItem { }
public class ShipItemFood : ShipItem { }
public class ShipItemSoup : ShipItem { }
public class ShipItemLampHook : ShipItem { public bool wallAttachment; }

// A map: folded it shows one mesh, unrolled another plus its picture parts.
public class ShipItemFoldable : ShipItem
{
    public bool allowCharting;
    public GameObject mapChart;
    public GameObject[] unfoldedDetails;
    public Mesh foldedMesh;
    public Mesh unfoldedMesh;
}

// The physical body an item rides on.
public class ItemRigidbody : MonoBehaviour
{
    public bool attached;
    public bool inStove;
    internal ShipItem shipItem;
    private CrateInventory currentBox;
    private Transform currentInventorySlot;

    public Rigidbody GetBody() { return GetComponent<Rigidbody>(); }
    public CrateInventory GetCurrentBox() { return currentBox; }
    public Transform GetCurrentInventorySlot() { return currentInventorySlot; }

    // Puts the body back on its item.
    public void ResetPos()
    {
        if (shipItem != null && shipItem.gameObject != gameObject)
            transform.SetPositionAndRotation(shipItem.transform.position, shipItem.transform.rotation);
        Rigidbody rb = GetBody();
        if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
    }

    // The body weighs the item and what it holds.
    private void UpdateMass()
    {
        Rigidbody rb = GetBody();
        if (rb == null || shipItem == null) return;
        ShipItemBottle b = shipItem as ShipItemBottle;
        rb.mass = shipItem.mass + (b != null ? b.health : 0f);
    }
}

public class HangableItem : MonoBehaviour { }
public class CrateInventory : MonoBehaviour { }
public class FoodState : MonoBehaviour { public float spoiled; }

// A food that warms up on a stove and cools off it (heat 0..1).
public class CookableFood : MonoBehaviour
{
    private float currentHeat;
    private StoveCookTrigger currentCookTrigger;

    public float GetCurrentHeat() { return currentHeat; }
    public StoveCookTrigger GetCurrentCookTrigger() { return currentCookTrigger; }

    public void InsertIntoCookTrigger(StoveCookTrigger trigger)
    {
        if (trigger == null || trigger.currentFood != null) return;
        ShipItem item = GetComponent<ShipItem>();
        if (item != null && item.held != null) item.held.DropItem();
        trigger.currentFood = this;
        currentCookTrigger = trigger;
        transform.SetPositionAndRotation(trigger.transform.position, trigger.transform.rotation);
        if (item != null) item.FreezeItem();
    }

    public void TakeOutOfCooker()
    {
        if (currentCookTrigger != null && currentCookTrigger.currentFood == this) currentCookTrigger.currentFood = null;
        currentCookTrigger = null;
    }

    internal void Heat(float heat) { currentHeat = Mathf.Clamp01(currentHeat + heat * 0.001f); }

    private void Update()
    {
        if (currentCookTrigger == null && currentHeat > 0f) currentHeat = Mathf.Max(0f, currentHeat - Time.deltaTime * 0.01f);
    }
}

// A cook place on a stove.
public class StoveCookTrigger : MonoBehaviour
{
    public ShipItemStove stove;
    public bool smoking = true;
    public CookableFood currentFood;
}

// Firewood and the like: burns for burnTime seconds once put into a stove.
public class StoveFuel : MonoBehaviour
{
    public bool inserted;
    public float burnTime = 120f;
}

// A stove's fuel box: fuel put in burns down and keeps the stove hot.
public class StoveFuelTrigger : MonoBehaviour
{
    private ParticleSystem fireParticles;
    private ParticleSystem smokeParticles;
    private Light light;
    private readonly List<StoveFuel> burning = new List<StoveFuel>();

    private void OnTriggerEnter(Collider other)
    {
        StoveFuel fuel = other != null ? other.GetComponentInParent<StoveFuel>() : null;
        if (fuel == null || fuel.inserted) return;
        fuel.inserted = true;
        ItemRigidbody body = other.GetComponentInParent<ItemRigidbody>();
        if (body != null) body.inStove = true;
        burning.Add(fuel);
    }

    private void Update()
    {
        for (int i = burning.Count - 1; i >= 0; i--)
        {
            StoveFuel f = burning[i];
            if (f == null) { burning.RemoveAt(i); continue; }
            f.burnTime -= Time.deltaTime;
            if (f.burnTime > 0f) continue;
            burning.RemoveAt(i);
            ShipItem si = f.GetComponent<ShipItem>();
            if (si != null) si.DestroyItem(); else Destroy(f.gameObject);
        }
        bool lit = burning.Count > 0;
        ShipItemStove stove = GetComponentInParent<ShipItemStove>();
        if (stove != null) stove.SetHeat(lit ? 1f : 0f);
        if (light != null) light.enabled = lit;
    }
}

public class SoupSpill : MonoBehaviour
{
    public Transform liquidMesh;
    public float liquidHeight;
    public Color cookedColor;
}

public class WindClothSimple : MonoBehaviour { }

// ---- the item list

public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;
    // Every item prefab by its save number.
    public GameObject[] directory;
    public ShipItem[] shipItems;
    // The item number of each good; goods are numbered from 1 in item-list order.
    private List<int> goodItems;

    private void Awake() { instance = this; }
    private void Start() { PopulateShipItems(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PopulateShipItems()
    {
        if (directory == null) directory = new GameObject[0];
        shipItems = new ShipItem[directory.Length];
        goodItems = new List<int> { -1 };
        for (int i = 0; i < directory.Length; i++)
        {
            if (directory[i] == null) continue;
            shipItems[i] = directory[i].GetComponent<ShipItem>();
            if (directory[i].GetComponent<Good>() != null) goodItems.Add(i);
        }
    }

    public static int ItemToGoodIndex(int itemIndex)
    {
        PrefabsDirectory d = instance;
        if (d == null || d.directory == null) return -1;
        if (d.goodItems == null) d.PopulateShipItems();
        int good = d.goodItems.IndexOf(itemIndex);
        return good > 0 ? good : -1;
    }

    public ShipItem GetGood(int goodIndex)
    {
        if (goodItems == null) PopulateShipItems();
        if (goodIndex <= 0 || goodIndex >= goodItems.Count) return null;
        int item = goodItems[goodIndex];
        return item < directory.Length && directory[item] != null ? directory[item].GetComponent<ShipItem>() : null;
    }
}

// ---- shops

// A trade good: cargo that markets buy and sell.
public class Good : MonoBehaviour
{
    public string sizeDescription = "";
    private int missionIndex = -1;

    public int GetMissionIndex() { return missionIndex; }
    public void RegisterAsMissionless() { missionIndex = -1; }
    public float GetCargoWeight() { ShipItem si = GetComponent<ShipItem>(); return si != null ? si.mass : 0f; }
}

// A shop's floor: unsold items inside it are for sale.
public class ShopArea : MonoBehaviour
{
    public bool openAtNight = true;
    public List<ShipItem> itemsForSale = new List<ShipItem>();
    private Shopkeeper keeper;

    private void OnTriggerEnter(Collider other)
    {
        ShipItem si = other != null ? other.GetComponentInParent<ShipItem>() : null;
        if (si != null && !si.sold && !itemsForSale.Contains(si)) itemsForSale.Add(si);
    }

    private void OnTriggerExit(Collider other)
    {
        ShipItem si = other != null ? other.GetComponentInParent<ShipItem>() : null;
        if (si != null) itemsForSale.Remove(si);
    }
}

public class Shopkeeper : MonoBehaviour
{
    private Transform homePos;
    private ShopArea shop;
    private Region parentRegion;
    private IslandMarket economy;

    public void RegisterShop(ShopArea area) { shop = area; }

    // His market is that of the port of the island he stands on.
    private void Start()
    {
        IslandSceneryScene scene = GetComponentInParent<IslandSceneryScene>(true);
        int i = scene != null ? scene.parentIslandIndex : -1;
        Port p = Port.ports != null && i >= 0 && i < Port.ports.Length ? Port.ports[i] : null;
        if (p != null) economy = p.GetComponent<IslandMarket>();
    }

    // What the shop asks for an item: half its value, times its place's price multiplier (bulk goods left out of it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPrice(ShipItem item)
    {
        if (item == null) return 0;
        ShopItemSpawner spawner = item.GetComponentInParent<ShopItemSpawner>();
        float mult = spawner != null && !item.IsBulk() ? spawner.priceMult : 1f;
        return Mathf.Max(1, Mathf.RoundToInt(item.value * 0.5f * mult));
    }
}

// A shop place: keeps one unsold copy of its prefab on show.
public class ShopItemSpawner : MonoBehaviour
{
    public GameObject itemPrefab;
    public float priceMult = 1f;
    public bool availableAtNight = true;
    private ShipItem item;
    private GameObject made;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnItem()
    {
        if (itemPrefab == null) return;
        made = Instantiate(itemPrefab, transform, false);
        made.SetActive(true);
        made.transform.localPosition = Vector3.zero;
        made.transform.localRotation = Quaternion.identity;
        item = made.GetComponent<ShipItem>();
        if (item != null) item.sold = false;
    }

    private void Update()
    {
        // A new copy once the last one is gone or bought and taken away (by day only, unless availableAtNight).
        if (!availableAtNight && Sun.sun != null && Sun.sun.GetNightLerp() > 0.5f) return;
        if (made == null || (item != null && item.sold && item.transform.parent != transform)) SpawnItem();
    }
}

// ---- ports and markets

public class Port : MonoBehaviour
{
    public static Port[] ports;

    public int portIndex;
    public PortRegion region;
    public LocalMap localMap;
    public bool alwaysUseWorldMap;
    public bool hubPort;
    public IslandEconomy island;
    private string portName = "";
    private GameObject[] producedGoodPrefabs;
    private Port[] destinationPorts;
    private PortDude dude;

    public string GetPortName() { return portName; }
    public PortDude GetDude() { return dude; }
    public void RegisterDude(PortDude portDude) { dude = portDude; }
}

public class IslandEconomy : MonoBehaviour
{
    public int[] baseDemand;
    private int[] currentDemand;
}

// An island's market: its stock of each good, what it makes a day, and the prices that follow.
public class IslandMarket : MonoBehaviour
{
    public float[] production;
    public float[] currentSupply;
    public PriceReport[] knownPrices;
    public float econCycleDuration = 1f;
    public float wealthMult = 1f;
    public float pricePerGoodMult = 1f;
    public float goodsSoftCapOverride;
    public float supplyPurchaseLimit = 1f;
    public bool allowCurrencyConversion = true;

    private void Awake()
    {
        FitSupply();
        lastCycleDay = GameState.day;
    }

    // The stock covers every good it makes or uses.
    void FitSupply()
    {
        int n = production != null ? production.Length : 0;
        if (currentSupply != null && currentSupply.Length >= n) return;
        float[] grown = new float[n];
        if (currentSupply != null) Array.Copy(currentSupply, grown, currentSupply.Length);
        currentSupply = grown;
    }

    // The market's clock: every econCycleDuration days the stock moves by that many days' production.
    private int lastCycleDay;
    private void Update()
    {
        int cycle = Mathf.Max(1, Mathf.RoundToInt(econCycleDuration));
        if (GameState.day < lastCycleDay) lastCycleDay = GameState.day;
        while (GameState.day - lastCycleDay >= cycle)
        {
            lastCycleDay += cycle;
            if (production == null) continue;
            FitSupply();
            for (int g = 0; g < production.Length && g < currentSupply.Length; g++)
                currentSupply[g] = Mathf.Max(0f, currentSupply[g] + production[g] * cycle);
        }
    }

    // Notes today's prices of this market in its own book and in the player's.
    public void UpdateSelfPriceReportForPlayer()
    {
        int idx = GetPortIndex();
        int n = currentSupply != null ? currentSupply.Length : 0;
        PriceReport r = new PriceReport { buyPrices = new float[n], sellPrices = new float[n], supply = (float[])(currentSupply ?? new float[0]).Clone(), day = GameState.day };
        for (int g = 0; g < n; g++) { r.buyPrices[g] = GetBuyPrice(g); r.sellPrices[g] = GetSellPrice(g); }
        if (idx < 0) return;
        if (knownPrices != null && idx < knownPrices.Length) knownPrices[idx] = r;
        if (GameState.playerKnownPrices != null && idx < GameState.playerKnownPrices.Length) GameState.playerKnownPrices[idx] = r;
    }

    public Port GetPort() { return GetComponent<Port>(); }
    public string GetPortName() { Port p = GetPort(); return p != null ? p.GetPortName() : ""; }
    public int GetPortIndex() { Port p = GetPort(); return p != null ? p.portIndex : -1; }

    // Half the good's value, dearer when the stock is low and cheaper past the soft cap.
    public float GetGoodPriceAtSupply(int good, float supply)
    {
        ShipItem item = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.GetGood(good) : null;
        if (item == null) return 0f;
        float cap = goodsSoftCapOverride > 0f ? goodsSoftCapOverride : 50f;
        float scarce = 1f - 2f * Mathf.Clamp01(supply / cap);
        return Mathf.Max(0f, item.value * 0.5f * wealthMult * (1f + 0.5f * pricePerGoodMult * scarce));
    }

    float Supply(int good) { return currentSupply != null && good >= 0 && good < currentSupply.Length ? currentSupply[good] : 0f; }
    // What the player pays here for one, and what the market pays for one more.
    public float GetBuyPrice(int good) { return GetGoodPriceAtSupply(good, Supply(good)); }
    public float GetSellPrice(int good) { return GetGoodPriceAtSupply(good, Supply(good) + 1f); }
}

public class IslandMarketWarehouseArea : MonoBehaviour
{
    private readonly List<Good> goods = new List<Good>();

    private void OnTriggerEnter(Collider other)
    {
        Good g = other != null ? other.GetComponentInParent<Good>() : null;
        if (g != null && !goods.Contains(g)) goods.Add(g);
    }

    private void OnTriggerExit(Collider other)
    {
        Good g = other != null ? other.GetComponentInParent<Good>() : null;
        if (g != null) goods.Remove(g);
    }
}

// What the player knows of a market's prices.
[Serializable]
public class PriceReport
{
    public float[] buyPrices;
    public float[] sellPrices;
    public float[] supply;
    public int day;
}

// The coins; the plug-in trades in the third.
public enum Currency { AestrinCrown = 2 }

// The exchange: what one raw price unit costs in each coin.
public class CurrencyMarket : MonoBehaviour
{
    public static CurrencyMarket instance;
    public float[] currentPrices = { 1f, 1f, 1f, 1f };

    private void Awake() { instance = this; }

    float Rate(Currency c) { int i = (int)c; return currentPrices != null && i < currentPrices.Length && currentPrices[i] > 0f ? currentPrices[i] : 1f; }
    // Buying rounds up and selling rounds down; a spread takes 1% off each side.
    public int GetBuyPriceInCurrency(Currency currency, float rawPrice, bool withSpread)
    {
        return Mathf.CeilToInt(rawPrice * Rate(currency) * (withSpread ? 1.01f : 1f));
    }
    public int GetSellPriceInCurrency(Currency currency, float rawPrice, bool withSpread)
    {
        return Mathf.FloorToInt(rawPrice * Rate(currency) * (withSpread ? 0.99f : 1f));
    }
}

// A day's income and spending in one coin.
public class DayLog
{
    public int income;
    public int spent;

    public void LogTransaction(int amount, ShipItem item)
    {
        if (amount >= 0) income += amount; else spent -= amount;
    }
}

public class DayLogs : MonoBehaviour
{
    public static DayLogs instance;
    public DayLog[] dayLogs = { new DayLog(), new DayLog(), new DayLog(), new DayLog() };

    private void Awake() { instance = this; }
}

// The trading book.
public class EconomyUI : MonoBehaviour
{
    public static EconomyUI instance;
    public bool uiActive;
    private GameObject ui;
    private Material[] buttonMaterials;
    private EconomyUIButton[] goodsListButtons;
    private TextMesh textGoodName;
    private TextMesh textIslandNames;
    private TextMesh textPageNumber;
    private TextMesh textCurrency;
    private EconomyUIButton buyButton;
    private EconomyUIButton sellButton;
    private Transform islandHighlightBar;
    private IslandMarket currentIsland;
    // The ports listed on each page, by page.
    private int[][] bookmarkIslands;
    private int page;

    private void Awake() { instance = this; }

    // One page of ports per region.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitializeRegionIslands()
    {
        int regions = Enum.GetValues(typeof(PortRegion)).Length;
        List<int>[] lists = new List<int>[regions];
        for (int r = 0; r < regions; r++) lists[r] = new List<int>();
        if (Port.ports != null)
            for (int i = 0; i < Port.ports.Length; i++)
                if (Port.ports[i] != null && (int)Port.ports[i].region < regions) lists[(int)Port.ports[i].region].Add(i);
        bookmarkIslands = new int[regions][];
        for (int r = 0; r < regions; r++) bookmarkIslands[r] = lists[r].ToArray();
    }

    private void Start() { InitializeRegionIslands(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenUI(IslandMarket islandMarket)
    {
        currentIsland = islandMarket;
        uiActive = true;
        if (ui != null) ui.SetActive(true);
        RefreshPage();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseUI()
    {
        uiActive = false;
        currentIsland = null;
        if (ui != null) ui.SetActive(false);
    }

    internal void TurnPage(int by)
    {
        int pages = bookmarkIslands != null ? bookmarkIslands.Length : 0;
        if (pages > 0) page = (page + by + pages) % pages;
        RefreshPage();
    }

    // Writes the current page's port names and number.
    public void RefreshPage()
    {
        if (textPageNumber != null) textPageNumber.text = (page + 1).ToString();
        if (textIslandNames == null) return;
        List<string> names = new List<string>();
        int[] list = bookmarkIslands != null && page < bookmarkIslands.Length ? bookmarkIslands[page] : null;
        if (list != null)
            foreach (int i in list)
                if (Port.ports != null && i >= 0 && i < Port.ports.Length && Port.ports[i] != null) names.Add(Port.ports[i].GetPortName());
        textIslandNames.text = string.Join("\n", names.ToArray());
    }
}

public class EconomyUIButton : GoPointerButton
{
    public enum ButtonFunction { goodsListButton, buy, sell, pageLeft, pageRight, closeUI }

    private ButtonFunction buttonFunction;
    private TextMesh text;

    public override void OnActivate()
    {
        EconomyUI book = EconomyUI.instance;
        if (book == null) return;
        if (buttonFunction == ButtonFunction.closeUI) book.CloseUI();
        else if (buttonFunction == ButtonFunction.pageLeft) book.TurnPage(-1);
        else if (buttonFunction == ButtonFunction.pageRight) book.TurnPage(1);
    }
}

// A boat or house for sale.
public class PurchasableBoat : MonoBehaviour
{
    public int price;
    public bool isHouse;
    private bool purchased;
    private GameObject purchaseUI;

    public void RegisterUI(GameObject ui) { purchaseUI = ui; }
    public bool isPurchased() { return purchased; }

    // Bought for its price in gold.
    public void PurchaseBoat()
    {
        if (purchased) return;
        purchased = true;
        if (PlayerGold.currency != null && PlayerGold.currency.Length > 3) PlayerGold.currency[3] -= price;
        if (purchaseUI != null) purchaseUI.SetActive(false);
    }
}
