using System;
using AlveLia;
using UnityEngine;

namespace TamarackIsland
{
	/// <summary>
	/// Immutable placement record, with every field set once in the constructor.
	/// </summary>
	internal struct CampBox
	{
		internal readonly string kind;
		internal readonly float e, n, w, d, yaw;
		internal CampBox(string kind, float e, float n, float w, float d, float yaw)
		{ this.kind = kind; this.e = e; this.n = n; this.w = w; this.d = d; this.yaw = yaw; }
	}

	// Scrolls a material's texture along V, hides its renderers while the player is underwater,
	// and lowers its gloss as night falls.
	internal sealed class CampFlow : MonoBehaviour
	{
		internal Material mat; internal Renderer rend; internal Renderer[] more; internal float speed=0.12f; internal float dayGloss=0.92f, nightGloss=0.40f;
		private float _next;
		private void Update()
		{
			if (mat==null) return;
			if (rend!=null)
			{
				// enabled is written only when it differs from the wanted state, so the renderers
				// are not touched every frame.
				bool us=SwimEffects.isUnderwater; if (rend.enabled==us) rend.enabled=!us;
				if (more!=null) foreach (var m in more) if (m!=null && m.enabled==us) m.enabled=!us;
			}
			// Repeat keeps the offset within 0 to 1 however long the game runs. The minus sign
			// sets the scroll direction. For example, at time 10 s and speed 0.12 the offset is
			// -0.2.
			mat.mainTextureOffset=new Vector2(0f, -Mathf.Repeat(Time.time*speed, 1f));
			// The gloss is updated at most every half second. The scroll above still runs every
			// frame.
			if (Time.time<_next) return; _next=Time.time+0.5f;
			// With no sun, or if the call fails, n stays 0 and the day gloss is used.
			float n=0f; try { if (Sun.sun!=null) n=Mathf.Clamp01(Sun.sun.GetNightLerp()); } catch (Exception) { }
			if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", Mathf.Lerp(dayGloss, nightGloss, n));
		}
	}

	/// <summary>
		/// A camp bed that puts the player into the game's own bed, when it has something to lie on.
		/// </summary>
		internal sealed class CampBed : GPButtonBed
	{
		public override void OnActivate()
		{
			try
			{
				if (GameState.currentlyLoading || GameState.justStarted || PlayerSwimming.swimming || (bool)GameState.inBed || GameState.inCursorMenu || GameState.sleeping) return;
				// A bed with no child transform has nothing to lie on and is ignored.
				if (transform.childCount < 1 || Sleep.instance == null) return;
				Sleep.instance.EnterBed(transform);
			}
			catch (Exception e) { if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogWarning("Tamarack: a camp bed - " + e.Message); }
		}
	}

	/// <summary>
		/// One press rests till morning.
		/// </summary>
		internal sealed class InnRestButton : GoPointerButton
	{
		public override void Start() { base.Start(); }

		public override void OnActivate() { Rest(); }

		/// <summary>
				/// Rests till morning through the game's inn sleep; false if that cannot be done now.
				/// </summary>
					internal static bool Rest()
		{
			try
			{
				// Returns false while already asleep or in bed, while recovering, while loading,
				// or with no Sleep instance.
				if (GameState.sleeping || (bool)GameState.inBed || GameState.recovering || GameState.currentlyLoading || Sleep.instance == null) return false;
				if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
				// The flag goes up before FallAsleep, so the sleep that starts runs as the game's
				// inn sleep.
				GameState.sleepingInTavern = true;
				Sleep.instance.FallAsleep();
				if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogInfo("Tamarack: resting till morning at the Tamarack bunkhouse (free; the game's inn sleep, its meal with it).");
				return true;
			}
			catch (Exception e) { if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogWarning("Tamarack: the bunkhouse's rest - " + e.Message); return false; }
		}
	}

	/// <summary>
		/// A bunk that asks first: a second click on it within a few seconds rests till morning.
				/// </summary>
					internal sealed class InnBunk : GoPointerButton
	{
		private float _last = -10f;
		public override void Start() { base.Start(); }

		public override void OnActivate()
		{
			try
			{
				// A 0.35 s guard on unscaled time drops repeat activations from one click,
				// whatever the time scale.
				if (Time.unscaledTime - _last < 0.35f) return; _last = Time.unscaledTime;
				if (GameState.currentlyLoading || GameState.justStarted || PlayerSwimming.swimming || (bool)GameState.inBed || GameState.inCursorMenu || GameState.sleeping || GameState.recovering) return;
				// Resting needs a second click on the same bunk within AskFor seconds. Clicking
				// another bunk moves the pending ask to that one.
				if (_asked == this && Time.unscaledTime - _askedAt <= AskFor) { _asked = null; InnRestButton.Rest(); return; }
				_asked = this; _askedAt = Time.unscaledTime;
				if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification("Rest until dawn? Click the bunk again.");
			}
			catch (Exception e) { if (MartelloTowerPlugin.Log != null) MartelloTowerPlugin.Log.LogWarning("Tamarack: an inn bunk - " + e.Message); }
		}
		/// <summary>
		/// Held statically, so only one ask is pending across all bunks at a time.
		/// </summary>
		private static InnBunk _asked; private static float _askedAt; private const float AskFor = 5f;
	}

	internal sealed class CampTalk : GoPointerButton
	{
		internal string[] lines; private int _i; private float _last;
		public override void Start() { base.Start(); }
		public override void OnActivate()
		{
			// A null or empty set of lines makes the talker silent. Presses closer than 0.3 s
			// apart are dropped.
			if (lines == null || lines.Length == 0 || Time.time - _last < 0.30f) return; _last = Time.time;
			// The modulo wraps around to the first line after the last one.
			try { if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification(lines[_i % lines.Length]); _i++; } catch (Exception) { }
		}
	}

	internal sealed class TamarackKeeperMark : MonoBehaviour { internal float mult=1.25f; }
}
