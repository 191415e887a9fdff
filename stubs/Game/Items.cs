// Stand-in for the host game: items, buttons, shops, ports and markets (global namespace).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ShipItem : MonoBehaviour { }
public class ShipItemBottle : MonoBehaviour { }
public class ShipItemCrate : MonoBehaviour { }
public class ShipItemStove : MonoBehaviour { }
public class ShipItemSalt : MonoBehaviour { }
public class ShipItemFoldable : MonoBehaviour { }
public class ShipItemLampHook : MonoBehaviour { }
public class ShipItemFood : MonoBehaviour { }
public class ShipItemSoup : MonoBehaviour { }
public class PickupableItem : MonoBehaviour { }
public class ItemRigidbody : MonoBehaviour { }
public class HangableItem : MonoBehaviour { }
public class CrateInventory : MonoBehaviour { }
public class CookableFood : MonoBehaviour { }
public class FoodState : MonoBehaviour { }
public class StoveCookTrigger : MonoBehaviour { }
public class StoveFuel : MonoBehaviour { }
public class StoveFuelTrigger : MonoBehaviour { }
public class SoupSpill : MonoBehaviour { }
public class GoPointer : MonoBehaviour { }
public class GoPointerButton : MonoBehaviour { }
public class GPButtonBed : MonoBehaviour { }
public class GPButtonDockMooring : MonoBehaviour { }
public class PrefabsDirectory : MonoBehaviour { }
public class ShopItemSpawner : MonoBehaviour { }
public class Shopkeeper : MonoBehaviour { }
public class ShopArea : MonoBehaviour { }
public class Good : MonoBehaviour { }
public class Port : MonoBehaviour { }
public class IslandMarket : MonoBehaviour { }
public class IslandMarketWarehouseArea : MonoBehaviour { }
public class IslandEconomy : MonoBehaviour { }
public class CurrencyMarket : MonoBehaviour { }
public class EconomyUI : MonoBehaviour { }
public class EconomyUIButton : MonoBehaviour { }
public class PriceReport : MonoBehaviour { }
public class PurchasableBoat : MonoBehaviour { }
public class WindClothSimple : MonoBehaviour { }
