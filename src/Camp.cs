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
				if (GameState.currentlyLoading || GameState.justStarted || PlayerSwimming.swimming || GameState.inBed || GameState.inCursorMenu || GameState.sleeping) return;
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
				if (GameState.sleeping || GameState.inBed || GameState.recovering || GameState.currentlyLoading || Sleep.instance == null) return false;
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
				if (GameState.currentlyLoading || GameState.justStarted || PlayerSwimming.swimming || GameState.inBed || GameState.inCursorMenu || GameState.sleeping || GameState.recovering) return;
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

	// Marks the tent's chest (the packed tent) among the game's items, so the hold text and the
	// use of a held item can tell it from any other chest.
	internal sealed class TentPackageMark : MonoBehaviour { }

	/// <summary>
	/// A tent's door flap that rolls up from its foot while its leaf group is open and lets down
	/// when it is shut. The flap hangs from its hinge (y 0 down to -length, x 0 to across, in
	/// the plane z 0); rolled, it sits in a roll RollRadius thick in front of the hinge (+z), where
	/// the ties are, which show only once it is rolled right up. Its mesh and click box are
	/// reshaped as it goes.
	/// </summary>
	internal sealed class CampFlapRoll : MonoBehaviour
	{
		internal string group;
		internal float across;
		internal float length;
		internal Mesh mesh;
		internal BoxCollider box;
		internal GameObject ties;

		// canvas 4 mm thick wound on a 15 mm core; a full roll takes 1.5 s, and its middle hangs
		// TieDrop under the hinge, at the ties
		private const float Cloth = 0.004f, Core = 0.015f, RollTime = 1.5f, TieDrop = 0.03f;
		private float _roll = -1f;

		// The radius of a roll wound from `length` of canvas (all of it but the TieDrop it hangs
		// by): 1.92 m gives about 5 cm.
		internal static float RollRadius(float length)
		{
			return Mathf.Sqrt(Core * Core + Mathf.Max(0f, length - TieDrop) * Cloth / Mathf.PI);
		}

		private void Update()
		{
			try
			{
				TowerLeaf.Group g;
				float want = group != null && TowerLeaf.Groups.TryGetValue(group, out g) && g.atOther ? 1f : 0f;
				// The first look takes the state as it is (a flap saved open shows open at once).
				float d = Time.deltaTime / RollTime;
				float to = _roll < 0f ? want : want > _roll ? Mathf.Min(want, _roll + d) : Mathf.Max(want, _roll - d);
				if (to != _roll) Shape(to);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Shapes the flap `roll` of the way up (0 hanging, 1 rolled): it hangs flat to f under the
		/// hinge, then winds round a roll whose outside touches the flap's plane there.
		/// </summary>
		internal void Shape(float roll)
		{
			_roll = Mathf.Clamp01(roll);
			if (mesh == null || length <= 0f) return;
			float f = Mathf.Max((1f - _roll) * length, TieDrop), wound = length - f;
			float R = RollRadius(wound + TieDrop);
			// the cloth's line in (y, z), from the hinge down and round the roll, and how far along
			// it each point lies
			var line = new System.Collections.Generic.List<Vector2> { new Vector2(0f, 0f), new Vector2(-f, 0f) };
			var dist = new System.Collections.Generic.List<float> { 0f, f };
			float s = 0f, phi = 0f;
			const float step = 0.015f;
			while (s < wound)
			{
				float ds = Mathf.Min(step, wound - s);
				float r = Mathf.Sqrt(Mathf.Max(Core * Core, R * R - s * Cloth / Mathf.PI));
				phi += ds / r;
				s += ds;
				float r2 = Mathf.Sqrt(Mathf.Max(Core * Core, R * R - s * Cloth / Mathf.PI));
				line.Add(new Vector2(-f - r2 * Mathf.Sin(phi), R - r2 * Mathf.Cos(phi)));
				dist.Add(f + s);
			}
			var m = new MartelloTowerPlugin.LhMesh(1.5f);
			for (int i = 0; i + 1 < line.Count; i++)
			{
				Vector3 a0 = new Vector3(0f, line[i].x, line[i].y), a1 = new Vector3(0f, line[i + 1].x, line[i + 1].y);
				Vector3 b0 = a0 + Vector3.right * across, b1 = a1 + Vector3.right * across;
				Vector3 along = a1 - a0;
				if (along.sqrMagnitude < 1e-12f) continue;
				// the face's normal: its run turned a quarter in the (y, z) plane, towards +z on
				// the hanging part
				Vector3 fn = new Vector3(0f, along.z, -along.y).normalized;
				float u = across / 1.5f, v0 = dist[i] / 1.5f, v1 = dist[i + 1] / 1.5f;
				var q = new[] { a0, b0, b1, a1 };
				var uv = new[] { new Vector2(0f, v0), new Vector2(u, v0), new Vector2(u, v1), new Vector2(0f, v1) };
				m.Poly(q, null, uv, fn);
				m.Poly(q, null, uv, -fn);
			}
			mesh.Clear();
			mesh.SetVertices(m.v);
			mesh.SetNormals(m.n);
			mesh.SetUVs(0, m.uv);
			mesh.SetTriangles(m.t, 0);
			mesh.RecalculateBounds();
			if (box != null)
			{
				Bounds b = mesh.bounds;
				box.center = b.center;
				// at least 2 cm every way, so the hanging flap still takes a click
				box.size = Vector3.Max(b.size, Vector3.one * 0.02f);
			}
			if (ties != null && ties.activeSelf != (_roll >= 0.999f)) ties.SetActive(_roll >= 0.999f);
		}
	}
}
