using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
	{
		float _campSteamAt;

		// The camp store's bulk goods (its water barrels) are made dearer with the rest of the camp: the game's own price,
		// scaled by the keeper's mark.
		private static void StoreDearer(Shopkeeper __instance, ShipItem item, ref int __result)
		{
			try
			{
				if (__instance == null || item == null || item.sold) return;
				TamarackKeeperMark mark = __instance.GetComponent<TamarackKeeperMark>();
				if (mark == null || !item.IsBulk()) return;
				// Mathf.RoundToInt rounds halves to the even number, so a price of 10 at a mark of
				// 1.25 gives 12.5 and then 12, while 40 gives 50.
				__result = Mathf.RoundToInt(__result * mark.mult);
			}
			catch (Exception) { /* never crash a trade */ }
		}

		// Patches the game's price call and the shop spawner for the camp store, and reports what was patched.
		internal static string PatchCampStore(Harmony h)
		{
			MethodInfo getPrice = AccessTools.Method(typeof(Shopkeeper), "GetPrice", new Type[] { typeof(ShipItem) });
			string extra;
			try
			{
				// The store's cold food is put out as it spawns; the steam check also runs on its own timer.
				MethodInfo spawnItem = AccessTools.Method(typeof(ShopItemSpawner), "SpawnItem");
				if (spawnItem == null) extra = "; the store's food steam set only by the half-second check (ShopItemSpawner.SpawnItem not found)";
				else
				{
					h.Patch(spawnItem, postfix: new HarmonyMethod(typeof(MartelloTowerPlugin), "AfterCampSpawn"));
					extra = "; the store's cold food put out without steam (a postfix on the game's ShopItemSpawner.SpawnItem)";
				}
			}
			catch (Exception e2) { extra = "; WARNING: the store's spawn steam postfix - " + e2.Message; }
			// The spawn postfix is tried first so that it still applies when GetPrice is missing.
			if (getPrice == null) return "the camp store's barrels at the game's price (Shopkeeper.GetPrice not found)" + extra;
			h.Patch(getPrice, postfix: new HarmonyMethod(typeof(MartelloTowerPlugin), "StoreDearer"));
			return "the camp store's water barrels made dearer with the rest (a postfix on the game's Shopkeeper.GetPrice)" + extra;
		}

		// The camp storekeeper's market and region, reported once, a few frames after he is set up.
		private void CampStoreCheck()
		{
			if (_campStoreSk == null || Time.frameCount < _campStoreAt + 5) return;
			// This is cleared before the reads so the report comes only once, even if a read
			// throws.
			Shopkeeper sk = _campStoreSk; _campStoreSk = null;
			try
			{
				object market = HarmonyLib.Traverse.Create(sk).Field("economy").GetValue();
				object region = HarmonyLib.Traverse.Create(sk).Field("parentRegion").GetValue();
				Logger.LogInfo("Tamarack: the Tamarack storekeeper " + (market != null ? "found Fort Aestrin's market (his prices are its)" : "found NO market - he cannot sell") + "; his region " + (region != null ? "'" + ((Region)region).name + "'" : "none") + ".");
			}
			catch (Exception e) { Logger.LogWarning("Tamarack: the Tamarack storekeeper's check - " + e.Message); }
		}

		// The camp store's food is not freshly made: while it is still cold, it shows no steam.
		private void CampStoreSteam()
		{
			if (_campStoreF == null || Time.time < _campSteamAt) return;
			// The steam check runs at most once every 0.2 s.
			_campSteamAt = Time.time + 0.2f;
			// Every five seconds, another mod's shop spot on the camp store's stove, or off its tables up in the air, is
			// emptied and hidden.
			if (Time.time >= _campStoreSpotsAt)
			{
				_campStoreSpotsAt = Time.time + 5f;
				// The steam pass below works from this list until the next scan, so a spot added
				// in between waits up to five seconds.
				_campStoreSpots.Clear();
				_campStoreSpots.AddRange(_campStoreF.GetComponentsInChildren<ShopItemSpawner>(true));
				foreach (ShopItemSpawner sp in _campStoreSpots)
				{
					// The camp's own spawners are never touched. A spot that is already hidden is
					// skipped, so it is not logged again.
					if (sp == null || _campSpawners.Contains(sp) || !sp.gameObject.activeSelf) continue;
					Vector3 lp = _campStoreF.InverseTransformPoint(sp.transform.position);
					Vector3 off = lp - _campStoreStoveAt;
					// A spot is on the stove when it is within LhGlowDeg of the stove on x and z,
					// at or above LhBeamClear, in store-local space.
					bool onStove = Mathf.Abs(off.x) <= LhGlowDeg && Mathf.Abs(off.z) <= LhGlowDeg && lp.y >= LhBeamClear;
					bool onTable = false; foreach (Bounds tb in _campStoreTops) if (tb.Contains(lp)) { onTable = true; break; }
					// A spot on a table top of the camp's own furniture stays; one on the stove never does.
					if (lp.y < LhBeamClear || (onTable && !onStove)) continue;
					foreach (ShipItem si in sp.GetComponentsInChildren<ShipItem>(true))
					{
						try { if (si != null && !si.sold) si.DestroyItem(); } catch (Exception) { }
					}
					sp.gameObject.SetActive(false);
					Logger.LogInfo("Tamarack: the camp store - another mod's shop place " + (onStove ? "on the Tiny Stove" : "off the tables, in the air") + " ('" + sp.name + "') taken away.");
				}
			}
			foreach (ShopItemSpawner sp in _campStoreSpots)
			{
				if (sp == null || !sp.gameObject.activeInHierarchy) continue;
				for (int i = 0; i < sp.transform.childCount; i++)
				{
					Transform ch = sp.transform.GetChild(i);
					if (ch == null || !ch.gameObject.activeInHierarchy) continue;
					CookableFood ck = ch.GetComponent<CookableFood>();
					if (ck != null && !ck.enabled) CampSteamCold(ck);
				}
			}
		}

		private static void CampSteamCold(CookableFood ck)
		{
			// Food at heat 0.5 or more, sold food and food spoiled past 0.9 keep their steam.
			if (ck == null || ck.GetCurrentHeat() >= 0.5f) return;
			ShipItem item = ck.GetComponent<ShipItem>();
			if (item == null || item.sold) return;
			FoodState fs = ck.GetComponent<FoodState>();
			if (fs != null && fs.spoiled > 0.9f) return;
			ParticleSystem ps = ck.GetComponent<ParticleSystem>();
			if (ps == null) return;
			var em = ps.emission; var main = ps.main; Color c = main.startColor.color;
			// This skips a system that is already quiet, so Clear is not repeated on every pass.
			if (em.rateOverTime.constant <= 0f && c.a <= 0f && ps.particleCount == 0) return;
			em.rateOverTime = 0f; c.a = 0f; main.startColor = c; ps.Clear();
		}

		private static void AfterCampSpawn(ShopItemSpawner __instance, ShipItem ___item)
		{
			try
			{
				// Only spawners under the camp store are touched, and nothing happens once the
				// camp is taken down.
				if (_campStoreF == null || __instance == null || ___item == null || !__instance.transform.IsChildOf(_campStoreF)) return;
				CampSteamCold(___item.GetComponent<CookableFood>());
			}
			catch (Exception) { /* never crash a trade */ }
		}

		private void CampFitTakeDown()
		{
			_campStoreSk = null;
			_campStoreF = null;
			_campStoreSpots.Clear();
			_campStoreOpen = false;
			_campOwnPrice.Clear();
			foreach (ShopItemSpawner sp in _campSpawners)
			{
				if (sp == null) continue;
				foreach (ShipItem si in sp.GetComponentsInChildren<ShipItem>(true)) { try { if (si != null && !si.sold) si.DestroyItem(); } catch (Exception) { } }
			}
			_campSpawners.Clear();
		}

		private static Vector3[] CapV3(string s)
		{
			// Values are taken three at a time, and one or two left over are dropped. Seven floats
			// give two vectors.
			float[] f = CoatFloats(s); var v = new Vector3[f.Length / 3]; for (int i = 0; i < v.Length; i++) v[i] = new Vector3(f[3 * i], f[3 * i + 1], f[3 * i + 2]); return v;
		}
	}
}
