/*
 * Builds dressed NPC figures by copying a character figure already in the loaded scene. The copy
 * keeps only the body parts of a chosen face plus a shared uniform, and is recoloured with copies
 * of a game material. Make finds the source through Source, which caches it in _src, and the
 * material through GameMat. It wraps the copy in a kinematic holder under the given parent and
 * reports the outcome through its out string. The materials it creates go into the caller's own
 * list. Seen lets callers ask whether any active renderer of a built figure is currently being
 * drawn.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PsychoticLab;
using UnityEngine;

namespace AlveLia
{
	internal static class GameKeepers
	{
		/// <summary>
		/// Part names given to every keeper. Make merges them with a Face's own parts, so each
		/// figure keeps these body pieces plus its own head, brows, facial hair, hands and hair.
		/// </summary>
		internal static readonly string[] Uniform =
		{
			"Chr_Torso_Male_04", "Chr_ArmUpperRight_Male_20", "Chr_ArmUpperLeft_Male_20",
			"Chr_ArmLowerRight_Male_18", "Chr_ArmLowerLeft_Male_18", "Chr_Hips_Male_05",
			"Chr_LegRight_Male_19", "Chr_LegLeft_Male_19", "Chr_HeadCoverings_Base_Hair_02",
		};

		/// <summary>
		/// Colours written into the uniform materials' slots in Make, with components in the 0 to 1
		/// range.
		/// </summary>
		private static readonly Color Red = new Color(0.50f, 0.11f, 0.09f);
		private static readonly Color Buff = new Color(0.78f, 0.70f, 0.54f);
		private static readonly Color White = new Color(0.85f, 0.83f, 0.77f);
		private static readonly Color Black = new Color(0.09f, 0.085f, 0.08f);
		private static readonly Color Brass = new Color(0.70f, 0.56f, 0.27f);
		private static readonly Color Pewter = new Color(0.55f, 0.55f, 0.53f);
		private static readonly Color DarkLeather = new Color(0.22f, 0.16f, 0.11f);

		/// <summary>
		/// Face presets. who goes into the figure's object name and the report, mat names the game
		/// material to copy, and parts are added to Uniform.
		/// </summary>
		internal static readonly Face GoldRockMarket = new Face
		{
			who = "the Gold Rock market keeper",
			mat = "NPC AlAnkh",
			parts = new[] { "Chr_Head_Male_00", "Chr_Eyebrow_Male_04", "Chr_FacialHair_Male_12",
				"Chr_HandRight_Male_00", "Chr_HandLeft_Male_00", "Chr_Hair_06" },
		};

		internal static readonly Face GoldRockInn = new Face
		{
			who = "the Gold Rock innkeeper",
			mat = "NPC AlAnkh",
			parts = new[] { "Chr_Head_Male_00", "Chr_Eyebrow_Male_06", "Chr_FacialHair_Male_01",
				"Chr_HandRight_Male_03", "Chr_HandLeft_Male_03", "Chr_Hair_05" },
		};

		internal static readonly Face OasisPort = new Face
		{
			who = "the Oasis port's trade man",
			mat = "NPC AlAnkh",
			parts = new[] { "Chr_Head_Male_00", "Chr_Eyebrow_Male_06", "Chr_FacialHair_Male_12",
				"Chr_HandRight_Male_00", "Chr_HandLeft_Male_00", "Chr_Hair_12" },
		};

		internal static readonly Face AlNilemPort = new Face
		{
			who = "the Al'Nilem port's trade man",
			mat = "NPC AlAnkh",
			parts = new[] { "Chr_Head_Male_00", "Chr_Eyebrow_Male_01", "Chr_FacialHair_Male_01",
				"Chr_HandRight_Male_00", "Chr_HandLeft_Male_00", "Chr_Hair_18" },
		};

		/// <summary>
		/// The only preset with a different material. If no such material is loaded, Make falls
		/// back to "NPC AlAnkh".
		/// </summary>
		internal static readonly Face KiciaManager = new Face
		{
			who = "the Kicia Bay work manager",
			mat = "NPC East Swamp",
			parts = new[] { "Chr_Head_Male_03", "Chr_Eyebrow_Male_07", "Chr_FacialHair_Male_07",
				"Chr_HandRight_Male_08", "Chr_HandLeft_Male_08", "Chr_Hair_10" },
		};

		/// <summary>
		/// Cached copy source. Unity's overloaded null check turns false once the object is
		/// destroyed, so Source then searches again.
		/// </summary>
		private static GameObject _src;
		private static GameObject Source()
		{
			if (_src != null)
				return _src;
			// FindObjectsOfTypeAll also returns prefab assets and inactive objects. The scene
			// validity check drops objects that are not in a loaded scene, and names containing
			// "test" in any case are skipped. The first remaining PortDude with a
			// CharacterCustomizer anywhere below it wins, and the customizer's object, not the
			// PortDude, becomes the source.
			foreach (PortDude r in Resources.FindObjectsOfTypeAll<PortDude>())
			{
				if (r == null || !r.gameObject.scene.IsValid())
					continue;
				if (r.name.IndexOf("test", StringComparison.OrdinalIgnoreCase) >= 0)
					continue;
				CharacterCustomizer cc = r.GetComponentInChildren<CharacterCustomizer>(true);
				if (cc != null)
				{
					_src = cc.gameObject;
					break;
				}
			}
			// Stays null when nothing matched, so the next call scans again.
			return _src;
		}

		/// <summary>
		/// Returns the first material with exactly this name whose shader name contains
		/// "CustomCharacter", compared case-sensitively. This skips same-named materials on other
		/// shaders. It does a full scan on each call.
		/// </summary>
		private static Material GameMat(string name)
		{
			foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
				if (m != null && m.name == name && m.shader != null
					&& m.shader.name.IndexOf("CustomCharacter", StringComparison.Ordinal) >= 0)
					return m;
			return null;
		}

		/// <summary>
		/// Skips slots the shader lacks, so one colour list works on any variant of the shader.
		/// </summary>
		private static void Set(Material m, string slot, Color c)
		{
			if (m != null && m.HasProperty(slot))
				m.SetColor(slot, c);
		}

		/// <summary>
		/// Returns null with the reason in said when there is no source figure, or when neither the
		/// face's material nor "NPC AlAnkh" is found. Otherwise it returns the holder, and said
		/// sums up the parts kept and missing.
		/// </summary>
		internal static GameObject Make(Transform parent, string name, Vector3 at, float yaw,
			Face face, List<UnityEngine.Object> own, out string said)
		{
			said = null;
			GameObject src = Source();
			if (src == null)
			{
				said = "no game figure to copy (no port dude found)";
				return null;
			}
			Material baseMat = GameMat(face.mat) ?? GameMat("NPC AlAnkh");
			if (baseMat == null)
			{
				said = "the game's '" + face.mat + "' material not found";
				return null;
			}

			GameObject holder = new GameObject(name);
			// Layer 2 is Unity's built-in Ignore Raycast layer. The figure gets the same layer
			// below.
			holder.layer = 2;
			holder.transform.SetParent(parent, false);
			holder.transform.localPosition = at;
			holder.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
			// Kinematic and without gravity, so physics never moves the holder.
			var hrb = holder.AddComponent<Rigidbody>();
			hrb.isKinematic = true;
			hrb.useGravity = false;

			GameObject fig = UnityEngine.Object.Instantiate(src, holder.transform, false);
			fig.name = "Modular NPC (" + face.who + ", in uniform)";
			// Sets the figure's local scale to the reciprocal of the holder's world scale, so the
			// figure ends up at unit world scale. For example, a lossy scale of (2, 2, 0.5) gives
			// a local scale of (0.5, 0.5, 2). Axes within 1e-4 of zero use 1 to avoid dividing by
			// zero.
			Vector3 scale = holder.transform.lossyScale;
			fig.transform.localPosition = Vector3.zero;
			fig.transform.localRotation = Quaternion.identity;
			fig.transform.localScale = new Vector3(
				Mathf.Abs(scale.x) > 1e-4f ? 1f / scale.x : 1f,
				Mathf.Abs(scale.y) > 1e-4f ? 1f / scale.y : 1f,
				Mathf.Abs(scale.z) > 1e-4f ? 1f / scale.z : 1f);
			fig.layer = 2;

			// Destroy only takes effect at the end of the frame, so the component is disabled
			// first to keep it from running in the meantime.
			CharacterCustomizer cust = fig.GetComponent<CharacterCustomizer>();
			if (cust != null)
			{
				cust.enabled = false;
				UnityEngine.Object.Destroy(cust);
			}
			foreach (Component comp in fig.GetComponentsInChildren<Component>(true))
			{
				if (comp == null)
					continue;
				if (comp.GetType().Name.IndexOf("Outline", StringComparison.Ordinal) >= 0)
					UnityEngine.Object.Destroy(comp);
			}

			// Reads the source's private baseRots and headInitialRot through Harmony's Traverse.
			// It copies them onto the copy's breathing parts by index, up to the shorter of the
			// two arrays, and onto its head. Any failure leaves the pose as it was instantiated.
			try
			{
				NPCAnimations srcAnim = src.GetComponent<NPCAnimations>();
				NPCAnimations anim = fig.GetComponent<NPCAnimations>();
				if (srcAnim != null && anim != null)
				{
					Traverse nt = Traverse.Create(srcAnim);
					Quaternion[] brs = nt.Field("baseRots").GetValue<Quaternion[]>();
					if (brs != null && anim.breatheParts != null)
						for (int ri = 0; ri < brs.Length && ri < anim.breatheParts.Length; ri++)
							if (anim.breatheParts[ri] != null)
								anim.breatheParts[ri].localRotation = brs[ri];
					if (brs != null && anim.head != null)
						anim.head.localRotation = nt.Field("headInitialRot").GetValue<Quaternion>();
				}
			}
			catch (Exception) { /* fall back to whatever pose we have */ }

			// The set removes duplicates, so the face parts plus the nine uniform names give at
			// most 15 distinct parts for these presets.
			HashSet<string> parts = new HashSet<string>(face.parts);
			foreach (string p in Uniform)
				parts.Add(p);

			// Four fresh copies of the material are made per figure and named after the holder.
			// When own is null, nothing else records them.
			Material faceMat = new Material(baseMat) { name = baseMat.name + " (" + name + ")" };
			Material coatMat = new Material(baseMat) { name = baseMat.name + " (" + name + " coat)" };
			Material britchesMat = new Material(baseMat) { name = baseMat.name + " (" + name + " breeches)" };
			Material hatMat = new Material(baseMat) { name = baseMat.name + " (" + name + " hat)" };
			if (own != null)
			{
				own.Add(faceMat);
				own.Add(coatMat);
				own.Add(britchesMat);
				own.Add(hatMat);
			}
			Set(coatMat, "_Color_Primary", Red);
			Set(coatMat, "_Color_Secondary", Buff);
			Set(coatMat, "_Color_Metal_Primary", Brass);
			Set(coatMat, "_Color_Metal_Secondary", Pewter);
			Set(coatMat, "_Color_Metal_Dark", White);
			Set(coatMat, "_Color_Leather_Primary", Black);
			Set(coatMat, "_Color_Leather_Secondary", DarkLeather);
			Set(britchesMat, "_Color_Leather_Primary", Black);
			Set(britchesMat, "_Color_Leather_Secondary", Black);
			Set(britchesMat, "_Color_Metal_Dark", Buff);
			Set(britchesMat, "_Color_Secondary", Brass);
			Set(britchesMat, "_Color_Primary", Red);
			Set(britchesMat, "_Color_Metal_Primary", Brass);
			Set(hatMat, "_Color_Metal_Dark", Black);
			Set(hatMat, "_Color_Leather_Primary", DarkLeather);
			Set(hatMat, "_Color_Metal_Primary", Brass);
			Set(hatMat, "_Color_Primary", Black);
			Set(hatMat, "_Color_Secondary", Black);

			// Each renderer whose name is not wanted, or repeats a name already kept, has its
			// object destroyed, so the first renderer of each name wins. Kept parts get every
			// inactive ancestor below the figure switched on. Torso, arm and hips parts take the
			// coat material, "_Leg" names take the breeches material, HeadCoverings names take the
			// hat material, and the rest take the face material. For example,
			// "Chr_LegRight_Male_19" gets the breeches material.
			int kept = 0;
			HashSet<string> seen = new HashSet<string>();
			foreach (SkinnedMeshRenderer smr in fig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
			{
				if (smr == null)
					continue;
				string part = smr.gameObject.name;
				if (!parts.Contains(part) || seen.Contains(part))
				{
					UnityEngine.Object.Destroy(smr.gameObject);
					continue;
				}
				seen.Add(part);
				for (Transform t = smr.transform; t != null && t != fig.transform; t = t.parent)
					if (!t.gameObject.activeSelf)
						t.gameObject.SetActive(true);
				bool coat = part.Contains("Torso") || part.Contains("ArmUpper")
					|| part.Contains("ArmLower") || part.Contains("Hips");
				smr.sharedMaterial = coat ? coatMat : part.Contains("_Leg") ? britchesMat
					: part.Contains("HeadCoverings") ? hatMat : faceMat;
				kept++;
			}
			// Names in the wanted set that no renderer carried. The report lists them.
			List<string> missing = new List<string>();
			foreach (string p in parts)
				if (!seen.Contains(p))
					missing.Add(p);

			// For example: "Inn: the Gold Rock innkeeper's face in the garrison's uniform (15
			// parts)".
			said = name + ": " + face.who + "'s face in the garrison's uniform (" + kept + " parts"
				+ (missing.Count > 0 ? "; not found: " + string.Join(", ", missing.ToArray()) : "") + ")";
			return holder;
		}

		/// <summary>
		/// Only looks at active renderers. Renderer.isVisible is true while any camera draws that
		/// renderer. A null keeper gives false.
		/// </summary>
		internal static bool Seen(GameObject keeper)
		{
			if (keeper == null)
				return false;
			foreach (SkinnedMeshRenderer smr in keeper.GetComponentsInChildren<SkinnedMeshRenderer>(false))
				if (smr != null && smr.isVisible)
					return true;
			return false;
		}

		internal sealed class Face
		{
			public string who;
			public string mat;
			public string[] parts;
		}
	}
}
