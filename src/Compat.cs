using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
		/// <summary>
		/// A sale sign whose press buys the camp tent or the lighthouse through the plugin
		/// instance.
		/// </summary>
		internal sealed class TowerSaleSign : GoPointerButton
		{
		internal bool lighthouse, campTent;

		public override void Start() { base.Start(); }

		public override void OnActivate(GoPointer activatingPointer)
		{
			// With no plugin instance a press does nothing.
			if (MartelloTowerPlugin.Instance == null) return;
			// campTent is checked first, so a sign with both flags set buys the camp tent.
			if (campTent) MartelloTowerPlugin.Instance.CampTentBuy();
			else if (lighthouse) MartelloTowerPlugin.Instance.LhBuy();
		}
	}

	/// <summary>
		/// Water tap: a held bottle, bucket or barrel that is bought, is not delivery cargo and is empty or holds water is filled. Anything else is turned away.
		/// </summary>
		internal sealed class CisternTap : GoPointerButton
		{
		public override void Start() { base.Start(); }

		public override bool OnItemClick(PickupableItem heldItem)
		{
			try
			{
				ShipItemBottle bottle = heldItem as ShipItemBottle;
				// The exact-type test turns away every subclass of ShipItemBottle, not only things
				// that are not bottles at all.
				if (bottle == null || heldItem.GetType() != typeof(ShipItemBottle)) { Note("Bring a bottle, a bucket or a barrel to fill."); return false; }
				// A bottle that also carries one of the components named in NotThese is turned
				// away, even though its type matched above.
				foreach (var oc in bottle.GetComponents<Component>())
					if (oc != null && Array.IndexOf(NotThese, oc.GetType().Name) >= 0) { Note("Fill a bottle, a bucket or a barrel here."); return false; }
				var tr = Traverse.Create(bottle);
				// The private "sold" field is read by reflection. Only bought containers may be
				// filled.
				if (!tr.Field("sold").GetValue<bool>()) { Note("Buy it first."); return false; }
				Good g = bottle.GetComponent<Good>();
				// A mission index above -1 marks delivery cargo. Such a container is never filled.
				if (g != null && g.GetMissionIndex() > -1) { Note("That is cargo for a delivery."); return false; }
				// A container with contents is accepted only if its amount rounds to 1, the same
				// kind this tap puts in. An empty one (health at or below 0.001) passes whatever
				// its amount.
				if (bottle.health > 0.001f && Mathf.RoundToInt(bottle.amount) != 1) { Note("That holds something else - empty it first."); return false; }
				// Full means less than 0.001 of room left. For example, capacity 2 and health
				// 1.9995 counts as full.
				if (bottle.GetCapacity() - bottle.health <= 0.001f) { Note("It is full."); return false; }
				// The kind is set before the level, so a container that was empty leaves holding
				// the tap's kind at full capacity.
				bottle.amount = 1f;
				bottle.health = bottle.GetCapacity();
				if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayLiquidPourSound();
				bottle.UpdateLookText();
				// Mass is refreshed by reflection on the rigidbody field. A failure here is
				// swallowed, so the fill still stands.
				try { var rba = tr.Field("itemRigidbodyC").GetValue(); if (rba != null) Traverse.Create(rba).Method("UpdateMass").GetValue(); } catch (Exception) { }
			}
			catch (Exception e) { if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogWarning("Tamarack: the cistern - " + e.Message); }
			// Returns false on every path, whether the container was filled or turned away.
			return false;
		}

		private static readonly string[] NotThese = { "BowlItem", "SackItem", "JarItem", "SkilletItem" };

		private static void Note(string s)
		{
			try { if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification(s); } catch (Exception) { }
		}
	}

	/// <summary>
		/// The building's own indoors zone: while the player is inside, the game's indoors state and the indoor audio snapshot are set.
		/// </summary>
		internal sealed class TowerIndoors : MonoBehaviour
		{
		private void OnEnable() { AlveLia.IndoorWeather.Track(this); }

		/// <summary>
		/// Only this zone's own entries are taken off the shared count, so a zone that is switched
		/// off does not hold the indoors state for the others.
		/// </summary>
		private void OnDisable()
		{
			AlveLia.IndoorWeather.Untrack(this);
			if (_mine <= 0) return;
			// The clamp keeps the shared count from going below zero if it was already cleared
			// elsewhere.
			_inside = Mathf.Max(0, _inside - _mine); _mine = 0;
			if (_inside == 0) { GameState.indoors = false; try { AudioMixers.instance.outdoorSnapshot.TransitionTo(1.5f); } catch (Exception) { } }
		}

		private void OnTriggerEnter(Collider other)
		{
			if (!other.CompareTag("Player")) return;
			_inside++; _mine++; GameState.indoors = true;
			try { AudioMixers.instance.indoorSnapshot.TransitionTo(1.5f); } catch (Exception) { }
		}

		private void OnTriggerExit(Collider other)
		{
			if (!other.CompareTag("Player")) return;
			// An exit with no matching entry leaves both counts at zero rather than negative.
			_inside = Mathf.Max(0, _inside - 1); _mine = Mathf.Max(0, _mine - 1);
			if (_inside != 0) return;
			GameState.indoors = false;
			try { AudioMixers.instance.outdoorSnapshot.TransitionTo(1.5f); } catch (Exception) { }
		}

		/// <summary>
		/// Unity runs OnDisable before OnDestroy for an enabled object, so _mine is normally spent
		/// by now. This clears the shared count outright, not just this zone's share.
		/// </summary>
		private void OnDestroy()
		{
			if (_inside > 0) { _inside = 0; GameState.indoors = false; }
		}
		// Shared among all the zones, so stepping from one room into another need not let
		// either go before the last one is left.
		private static int _inside;
		/// <summary>
		/// Number of times the player has entered this zone and not yet left it.
		/// </summary>
		private int _mine;
	}

	/// <summary>
		/// What another add-on that builds on this island needs to hear.
		/// </summary>
			public static class TamarackApi
		{
		public const string Guid = "com.alsatra.sailwind.martellotower";
		public const string TowersGuid = "com.alsatra.sailwind.martellotowers";

		/// <summary>
		/// Every member that reads from the plugin checks this for null first, so callers get a
		/// fixed fallback when the plugin is absent.
		/// </summary>
		private static MartelloTowerPlugin P { get { return MartelloTowerPlugin.Instance; } }

		public static bool Present { get { return P != null; } }
		/// <summary>
				/// Whether the island is turned on at all.
				/// </summary>
					public static bool IslandOn { get { return P != null && P.ApiIslandOn; } }
			/// <summary>
			/// The fallbacks (42 and 5) are used when the plugin is absent, and they also feed
			/// RealPosition.
			/// </summary>
			public static float Latitude { get { return P == null ? 42f : P.ApiLat; } }
		public static float Longitude { get { return P == null ? 5f : P.ApiLong; } }

		/// <summary>
				/// The real world position of a point given as east/north from the island's centre, at sea level.
				/// </summary>
					public static Vector3 RealPosition(float e, float n) { return new Vector3(Longitude * 9000f + e, 0f, (Latitude - 36f) * 9000f + n); }

		/// <summary>
				/// The same point in the game's shifting coordinates, at height zero.
				/// </summary>
					public static Vector3 ShiftingPosition(float e, float n)
		{
			// Without a floating-origin manager the real position is returned unshifted.
			Vector3 pos = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.RealPosToShiftingPos(RealPosition(e, n)) : RealPosition(e, n);
			// The height is forced back to zero after shifting.
			pos.y = 0f;
			return pos;
		}

		public static Transform IslandRoot { get { return P == null ? null : P.ApiRoot; } }
		public static IslandHorizon Horizon { get { return P == null ? null : P.ApiHorizon; } }

		/// <summary>
				/// Whether the stands are on; false where the plugin is absent.
				/// </summary>
					public static bool Stands { get { return P != null && P.ApiStands; } }

		/// <summary>
				/// Whether the island is still mid-build.
				/// </summary>
					public static bool StillBuilding { get { return P != null && P.ApiRestPending; } }
		/// <summary>
				/// Maiden Rock's horizon, or null where the plugin is absent.
				/// </summary>
					public static IslandHorizon MaidenRockHorizon { get { return P == null ? null : P.ApiMaidenRock; } }

		#region Sites building can put somewhere

		/// <summary>
				/// Where a named site of the island lies - east, floor, north and bearing. False where the plugin is absent or does not give it.
				/// </summary>
					public static bool TryTowerSite(string which, out float e, out float floor, out float n, out float bearing)
		{
			// The outs are set to NaN first, so an absent plugin or an unknown site leaves NaN in
			// all four.
			e = floor = n = bearing = float.NaN;
			return P != null && P.ApiTowerSite(which, out e, out floor, out n, out bearing);
		}

		/// <summary>
				/// Where Tower 2's door points, in degrees; 215 where the plugin is absent.
				/// </summary>
					public static float Tower2DoorBearing { get { return P == null ? 215f : P.ApiTower2Bearing; } }
			#endregion

		#region The ground beneath it

		/// <summary>
				/// The height of this island's ground at an east/north point, or NaN where the plugin is absent.
				/// </summary>
					public static float GroundHeight(float e, float n) { return P == null ? float.NaN : P.ApiGround(e, n); }
			#endregion

		#region Events

		/// <summary>
		/// These events are raised only through the Raise methods below, one handler at a time.
		/// </summary>
		public static event System.Action<Transform> IslandBuilt;
		public static event System.Action<string> IslandTakingDown;
		public static event System.Action<string> IslandTakenDown;
		public static event System.Action<string> RebuildRequested;

		/// <summary>
				/// Ask for the island to be taken down and put up again.
				/// </summary>
					public static void RequestRebuild(string why) { if (P != null) P.ApiRequestRebuild(why); }

		/// <summary>
				/// Hand a landmark object to the island.
				/// </summary>
					public static void AddLandmark(GameObject go) { if (P != null) P.ApiAddLandmark(go); }
		/// <summary>
				/// Register a tower's ground with the island.
				/// </summary>
					public static bool RegisterTowerGround(string which) { return P != null && P.ApiRegisterTowerGround(which); }

		/// <summary>
				/// Tell the ground guard to leave alone the area within the radius around a building.
				/// </summary>
					public static void RegisterGroundGuardSkip(System.Func<UnityEngine.Transform> building, float radius)
		{
			if (P != null) P.ApiGroundGuardSkip(building, radius);
		}

		/// <summary>
				/// Register a check for whether something is still mid-build.
				/// </summary>
					public static void RegisterStillBuilding(System.Func<bool> pending) { if (P != null) P.ApiStillBuilding(pending); }

		/// <summary>
				/// Fired once the camp is built, handing over the camp and the island root.
				/// </summary>
					public static event System.Action<Transform, Transform> CampBuilt;
		/// <summary>
				/// The camp's root, or null.
				/// </summary>
					public static Transform CampRoot { get { return P == null ? null : P.ApiCampRoot; } }
		/// <summary>
				/// Where Tower 2's knoll steps go, as a line of two points.
				/// </summary>
					public static void KnollStepsLine(out UnityEngine.Vector2 from, out UnityEngine.Vector2 to)
		{
			if (P != null) { P.ApiKnollSteps(out from, out to); return; }
			// Fixed fallback line used when the plugin is absent.
			from = new UnityEngine.Vector2(49.9f, -33.7f); to = new UnityEngine.Vector2(57.1f, -38.7f);
		}
		/// <summary>
				/// The spot for Tower 2's lantern.
				/// </summary>
					public static UnityEngine.Vector2 Tower2LanternSpot { get { return MartelloTowerPlugin.ApiTower2LanternSpot; } }

		/// <summary>
				/// One of the camp's materials, or null where the plugin is absent.
				/// </summary>
					public static UnityEngine.Material CampMaterial(string which) { return P == null ? null : P.ApiCampMaterial(which); }

		/// <summary>
				/// The world size of a tile of one of the camp's materials.
				/// </summary>
					public static UnityEngine.Vector2 CampTile(string which) { return P == null ? Vector2.one : P.ApiCampTile(which); }

		/// <summary>
				/// Where the camp's wheel pit is; false where it is not known.
				/// </summary>
					public static bool CampWheelPit(out UnityEngine.Vector3 pit) { pit = Vector3.zero; return P != null && P.ApiWheelPit(out pit); }

		/// <summary>
				/// Put one of the camp's lanterns on a post at the given height; false where none is made.
				/// </summary>
					public static bool CampLantern(UnityEngine.Transform post, float height) { return P != null && P.ApiCampLantern(post, height); }

		/// <summary>
				/// The island's falling snow.
				/// </summary>
					public static UnityEngine.ParticleSystem FallingSnow { get { return MartelloTowerPlugin.ApiSnow; } }

		/// <summary>
				/// Fired once the snow is made.
				/// </summary>
					public static event System.Action<UnityEngine.ParticleSystem> FallingSnowMade;

		#endregion

		#region Kit anyone can take

		/// <summary>
				/// The plugin's own asset bundle.
				/// </summary>
					public static AssetBundle Bundle { get { return P == null ? null : P.EnsureBundle(); } }
		/// <summary>
				/// The game's shader for the plugin's things; a bare Standard where the plugin is absent.
				/// </summary>
					public static Shader GameShader { get { return P == null ? Shader.Find("Standard") : P.ApiGameShader(); } }
		/// <summary>
				/// A tower's save number, or -1 where the plugin is absent.
				/// </summary>
					public static int TowerSaveNumber(string which) { return P == null ? -1 : P.TowerNumber(which); }

		/// <summary>
				/// Put the tricorn on a figure; false where the plugin is absent.
				/// </summary>
					public static bool Tricorn(Transform figure) { return P != null && P.ApiTricorn(figure); }

		/// <summary>
				/// The tricorn's head mesh, or null where the plugin is absent.
				/// </summary>
					public static Mesh TricornHeadMesh { get { return P == null ? null : MartelloTowerPlugin.ApiTricornHeadMesh(); } }
		/// <summary>
				/// The tricorn's item mesh.
				/// </summary>
					public static Mesh TricornItemMesh { get { return P == null ? null : MartelloTowerPlugin.ApiTricornItemMesh(); } }
		/// <summary>
				/// The tricorn's materials.
				/// </summary>
					public static Material[] TricornMaterials { get { return P == null ? null : MartelloTowerPlugin.ApiTricornMaterials(); } }
		/// <summary>
				/// The coat's meshes - folded, hung and worn - plus its material and its bone names, or null where the plugin is absent.
				/// </summary>
					public static Mesh CoatFoldedMesh { get { return P == null ? null : MartelloTowerPlugin.ApiCoatFoldedMesh(); } }
					public static Mesh CoatHungMesh { get { return P == null ? null : MartelloTowerPlugin.ApiCoatHungMesh(); } }
					public static Mesh CoatWornMesh { get { return P == null ? null : MartelloTowerPlugin.ApiCoatWornMesh(); } }
					public static Material CoatMaterial { get { return P == null ? null : MartelloTowerPlugin.ApiCoatMaterial(); } }
					public static string[] CoatBoneNames { get { return P == null ? null : MartelloTowerPlugin.ApiCoatBoneNames(); } }
		/// <summary>
				/// The credit for the coat's meshes.
				/// </summary>
					public static string CoatCredit { get { return MartelloTowerPlugin.ApiCoatCredit; } }
		/// <summary>
				/// How the coat fits, or empty where the plugin is absent.
				/// </summary>
					public static string CoatFitSaid { get { return P == null ? "" : MartelloTowerPlugin.CoatFitSaid(); } }
		/// <summary>
				/// Whether the Store is built.
				/// </summary>
					public static bool StoreReady { get { return P != null && P.ApiStoreReady; } }
		/// <summary>
				/// Fires once the Store is built.
				/// </summary>
					public static event System.Action<Transform> StoreBuilt;
		/// <summary>
				/// Put an item on the Store's counter - false where the plugin is absent or it is not placed.
				/// </summary>
					public static bool StoreCounterPlace(int item, float along, float priceMult) { return P != null && P.ApiStoreCounterPlace(item, along, priceMult); }
		/// <summary>
				/// Put an item in a shelf slot - false where the plugin is absent or it is not placed.
				/// </summary>
					public static bool StoreWallPlace(int item, int slot, float priceMult) { return P != null && P.ApiStoreWallPlace(item, slot, priceMult); }

		/// <summary>
				/// The captain's coat meshes - worn, hung and folded - or null where the plugin is absent.
				/// </summary>
					public static Mesh CaptainWornMesh { get { return P == null ? null : MartelloTowerPlugin.ApiCaptainWornMesh(); } }
					public static Mesh CaptainHungMesh { get { return P == null ? null : MartelloTowerPlugin.ApiCaptainHungMesh(); } }
					public static Mesh CaptainFoldedMesh { get { return P == null ? null : MartelloTowerPlugin.ApiCaptainFoldedMesh(); } }
		/// <summary>
				/// The captain's coat materials, scarlet or not, or null where the plugin is absent.
				/// </summary>
					public static Material[] CaptainPaint(bool scarlet) { return P == null ? null : MartelloTowerPlugin.ApiCaptainPaint(scarlet); }
		/// <summary>
				/// The captain's coat bone names.
				/// </summary>
					public static string[] CaptainBoneNames { get { return P == null ? null : MartelloTowerPlugin.ApiCaptainBoneNames(); } }

		#endregion

		#region Raising

		/// <summary>
		/// The build events return a summary of how many handlers ran. The take-down, rebuild and
		/// snow events discard it.
		/// </summary>
		internal static string RaiseIslandBuilt(Transform root) { return Raise(IslandBuilt, h => h(root), "IslandBuilt"); }
		internal static void RaiseTakingDown(string why) { Raise(IslandTakingDown, h => h(why), "IslandTakingDown"); }
		internal static void RaiseTakenDown(string why) { Raise(IslandTakenDown, h => h(why), "IslandTakenDown"); }
		internal static void RaiseRebuildRequested(string why) { Raise(RebuildRequested, h => h(why), "RebuildRequested"); }
		internal static string RaiseCampBuilt(UnityEngine.Transform camp, UnityEngine.Transform root) { return Raise(CampBuilt, h => h(camp, root), "CampBuilt"); }
		internal static void RaiseSnowMade(UnityEngine.ParticleSystem ps) { Raise(FallingSnowMade, h => h(ps), "FallingSnowMade"); }
		internal static string RaiseStoreBuilt(UnityEngine.Transform store) { return Raise(StoreBuilt, h => h(store), "StoreBuilt"); }

		/// <summary>
				/// One handler failing never stops the rest: each failure is logged.
				/// </summary>
			private static string Raise<T>(T ev, System.Action<T> call, string what) where T : class
		{
			// An event with no subscribers is null and comes through as null here.
			var multi = ev as System.Delegate;
			if (multi == null) return "nothing listening";
			int ok = 0, failed = 0;
			// Each subscriber is called on its own from the invocation list, so a handler that
			// throws does not stop the ones after it.
			foreach (var d in multi.GetInvocationList())
			{
				// The count goes up only when the handler returns without throwing.
				try { call(d as T); ok++; }
				catch (Exception e)
				{
					failed++;
					if (MartelloTowerPlugin.Log != null)
						MartelloTowerPlugin.Log.LogWarning("Tamarack: TamarackApi." + what + " - a handler in "
							+ (d.Method.DeclaringType != null ? d.Method.DeclaringType.Assembly.GetName().Name : "?")
							+ " failed: " + e.Message + "\n" + e.StackTrace);
				}
			}
			// Counts only successes before the failures. For example, three handlers with one
			// throwing give "2 handler(s), 1 FAILED (see above)".
			return ok + " handler(s)" + (failed > 0 ? ", " + failed + " FAILED (see above)" : "");
		}

		#endregion
	}
	}
