/*
 * Builds and fits the Tamarack people's tricorn hats and uniforms, and also paints the plank and
 * iron textures for a tent chest. The tricorn's mesh, its item copy and its materials are decoded
 * or made once and kept in static fields. TricornOn finds a figure's Head_Attachment bone, hides
 * its head coverings and changes its hair through TricornHair and SwapPart. SwapPart borrows a
 * mesh from a game character that GamePart finds and rebinds that mesh's bones by name on the
 * figure. CampUniformFor and CampUniformBefore pick uniforms by role name, CampDress applies one,
 * and UniformMesh and UniformKeyCheck build uniform parts from packed data and check them against
 * the game's live parts. The two switches bound in BindTricorn count as on until that method has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TamarackIsland
{
    public partial class MartelloTowerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// TricornOn also uses this name to tell that a head bone already holds a hat, so changing
        /// it would let a figure get a second hat.
        /// </summary>
        const string TricornName = "Tamarack tricorn";   // the hat's object name
        /// <summary>
        /// Both entries stay null until BindTricorn runs, and their readers treat null as on.
        /// </summary>
        ConfigEntry<bool> _tcOnPeople;
        ConfigEntry<bool> _tcUniforms;
        // the tricorn's meshes and paints, each made once (static: their static makers keep them)
        static Mesh _tcMesh;
        static Mesh _tcItemMesh;
        /// <summary>
        /// TricornMats rebuilds the whole array when its first material has been destroyed, not
        /// only when the array is null.
        /// </summary>
        static Material[] _tcMats;

        // Weathered plank texture for the tent chest: a drifting grain across the boards, blotches, cracks and a grey bleach.
        private static Texture2D TentChestWood(int size, int seed)
        {
            // One seeded generator drives the grain, the crack placement and the per-pixel noise,
            // so the same size and seed always give the same texture; changing the order of the
            // draws changes the picture.
            System.Random rng = new System.Random(seed);
            Color32[] pixels = new Color32[size * size];
            float[] grain = new float[size];
            float drift = 0f;
            for (int column = 0; column < size; column++)
            {
                // A damped random walk: each column keeps 86% of the last value and adds noise in
                // ±4.5. For example, a drift of 2 and a draw of 0.75 give 2*0.86 + 0.25*9 = 3.97.
                drift = drift * 0.86f + ((float)rng.NextDouble() - 0.5f) * 9f;
                grain[column] = drift;
            }
            // The last eighth of the columns is pulled toward column 0 so the grain meets itself
            // where the texture wraps. With size 64, blend is 8: column 56 moves 1/9 of the way to
            // grain[0] and column 63 moves 8/9.
            int blend = size / 8;
            for (int i = 0; i < blend; i++)
            {
                grain[size - blend + i] = Mathf.Lerp(grain[size - blend + i], grain[0], (i + 1f) / (blend + 1f));
            }
            // Three blotch fields from separate seeds: two add shading at weights 7 and 3, and the
            // third drives the grey bleach.
            float[] broad = CampBlotch(size, 4, seed + 1);
            float[] fine = CampBlotch(size, 16, seed + 2);
            float[] weather = CampBlotch(size, 3, seed + 3);
            float[] cracks = new float[size * size];
            // size/5 cracks. Each one is a vertical run from a random pixel that wraps past the
            // bottom row through the modulo.
            for (int n = 0; n < size / 5; n++)
            {
                int crackX = rng.Next(size);
                int crackY = rng.Next(size);
                int length = 8 + rng.Next(size / 3);
                float depth = 8f + (float)rng.NextDouble() * 10f;
                for (int step = 0; step < length; step++)
                {
                    int row = (crackY + step) % size;
                    // The depth follows half a sine, so it is zero at both ends and full in the
                    // middle; with length 10 and depth 12, step 5 cuts 12. Max keeps the deeper
                    // crack where two overlap.
                    cracks[row * size + crackX] = Mathf.Max(cracks[row * size + crackX], depth * Mathf.Sin(3.1415927f * step / length));
                }
            }
            Color32 wood = new Color32(118, 98, 76, 255);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int index = y * size + x;
                    // Column grain, blotches and ±1.5 noise lighten or darken the pixel, and the
                    // crack depth is subtracted, so cracks come out dark.
                    float shade = grain[x] + broad[index] * 7f + fine[index] * 3f + ((float)rng.NextDouble() - 0.5f) * 3f - cracks[index];
                    // The bleach stays between 0 and 0.45; a weather value of 0 gives 0.45*0.45 ≈
                    // 0.20.
                    float bleach = Mathf.Clamp01(0.45f + weather[index] * 0.6f) * 0.45f;
                    // Each channel lerps from the brown base plus shade toward a grey near
                    // 138/133/124 with a damped shade, and CampB turns the result into a byte.
                    pixels[index] = new Color32(CampB(Mathf.Lerp(wood.r + shade, 138f + shade * 0.6f, bleach)), CampB(Mathf.Lerp(wood.g + shade * 0.92f, 133f + shade * 0.6f, bleach)), CampB(Mathf.Lerp(wood.b + shade * 0.85f, 124f + shade * 0.6f, bleach)), 255);
                }
            }
            // The texture is RGB24 with mipmaps requested; CampFinish receives it along with the
            // pixels.
            return CampFinish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "tamarack tent chest wood" }, pixels);
        }

        // Dark iron texture for the tent chest's fittings, with patches of rust.
        private static Texture2D TentChestIron(int size, int seed)
        {
            float[] mottle = CampBlotch(size, 5, seed);
            float[] patches = CampBlotch(size, 7, seed + 1);
            // seed + 2 keeps the noise apart from the two blotch seeds.
            System.Random rng = new System.Random(seed + 2);
            Color32[] pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++)
            {
                float shade = mottle[i] * 6f + ((float)rng.NextDouble() - 0.5f) * 4f;
                // There is no rust below a patch value of 0.25, and the amount is capped at 0.55.
                // A patch of 0.5 gives clamp(0.55)*0.55 ≈ 0.30.
                float rust = Mathf.Clamp01((patches[i] - 0.25f) * 2.2f) * 0.55f;
                // The lerp moves from near-neutral dark grey toward a reddish brown as rust grows.
                pixels[i] = new Color32(CampB(Mathf.Lerp(52f + shade, 104f + shade, rust)), CampB(Mathf.Lerp(50f + shade, 66f + shade, rust)), CampB(Mathf.Lerp(48f + shade, 44f + shade, rust)), 255);
            }
            return CampFinish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "tamarack tent chest iron" }, pixels);
        }

        /// <summary>
        /// Both switches are registered under "Tricorn" and default to on; TricornOn and
        /// CampUniformFor read them.
        /// </summary>
        private void BindTricorn()
        {
            _tcOnPeople = Config.Bind<bool>("Tricorn", "Tricorns on the Tamarack people", true, "The camp's innkeeper, cook, storekeeper and trade officer (and the farm's work manager) wear the garrison's black tricorn, their hair the game's short hair under a hat. Off: the game's wide soft hat as before. Takes effect when the camp is next built.");
            _tcUniforms = Config.Bind<bool>("Tricorn", "Uniforms on the Tamarack people", true, "The trade officer dressed as a naval captain (navy coat, white collar and cuffs, gold epaulettes), the innkeeper as a lieutenant (scarlet, white front, gold buckle), the storekeeper as a soldier (scarlet coat with buttons, white crossed belts), the cook as a sailor (navy jacket, black neckerchief) - the game's own clothes re-coloured, with a few small pieces of our own. Off: the garrison's red coat for all, as before. Takes effect when the camp is next built.");
        }

        // The tricorn's mesh, built once from its packed data: four sub-meshes (felt, gold lace, cords, cockade).
        private static Mesh TricornMesh()
        {
            // The cached mesh is returned unchanged; later callers share it through sharedMesh.
            if (_tcMesh != null)
            {
                return _tcMesh;
            }
            // Decodes base64 and reinterprets each 4 bytes as a float in the machine's byte order.
            Func<string, float[]> readFloats = delegate (string s)
            {
                byte[] bytes = Convert.FromBase64String(s);
                float[] values = new float[bytes.Length / 4];
                Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
                return values;
            };
            // Triangle indices are packed as unsigned 16-bit values, so no corner can pass 65535.
            Func<string, int[]> readShorts = delegate (string s)
            {
                byte[] bytes = Convert.FromBase64String(s);
                int[] values = new int[bytes.Length / 2];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = BitConverter.ToUInt16(bytes, i * 2);
                }
                return values;
            };
            float[] positionData = readFloats(TricornData.Positions);
            float[] normalData = readFloats(TricornData.Normals);
            float[] uvData = readFloats(TricornData.Uvs);
            // The vertex count is fixed, so positions and normals must hold 3 floats per vertex
            // and uvs 2; shorter data throws in the loop below.
            Vector3[] vertices = new Vector3[1276];
            Vector3[] normals = new Vector3[vertices.Length];
            Vector2[] uvs = new Vector2[vertices.Length];
            for (int v = 0; v < vertices.Length; v++)
            {
                vertices[v] = new Vector3(positionData[3 * v], positionData[3 * v + 1], positionData[3 * v + 2]);
                normals[v] = new Vector3(normalData[3 * v], normalData[3 * v + 1], normalData[3 * v + 2]);
                uvs[v] = new Vector2(uvData[2 * v], uvData[2 * v + 1]);
            }
            // The four sub-meshes line up by index with the four materials in TricornMats.
            Mesh mesh = new Mesh { name = "tamarack tricorn (Hatwright, CC-BY 4.0)", vertices = vertices, normals = normals, uv = uvs, subMeshCount = 4 };
            mesh.SetTriangles(readShorts(TricornData.Part0), 0);
            mesh.SetTriangles(readShorts(TricornData.Part1), 1);
            mesh.SetTriangles(readShorts(TricornData.Part2), 2);
            mesh.SetTriangles(readShorts(TricornData.Part3), 3);
            // Bounds are recalculated after the triangles are set; TricornItemMesh centres on
            // these bounds.
            mesh.RecalculateBounds();
            _tcMesh = mesh;
            return mesh;
        }

        // The tricorn's four materials: black felt, gold lace, cords and a red cockade.
        private static Material[] TricornMats()
        {
            // The comparison uses Unity's overloaded null, so a destroyed first material causes
            // all four to be made again.
            if (_tcMats != null && _tcMats[0] != null)
            {
                return _tcMats;
            }
            Shader shader = Shader.Find("Standard");
            Func<string, Texture2D, Color, float, float, Material> make = delegate (string name, Texture2D texture, Color color, float gloss, float metal)
            {
                Material material = new Material(shader) { name = "tamarack tricorn " + name, color = color };
                if (texture != null)
                {
                    material.mainTexture = texture;
                }
                // The HasProperty guards let the maker work with a shader that lacks gloss or
                // metal properties.
                if (material.HasProperty("_Glossiness"))
                {
                    material.SetFloat("_Glossiness", gloss);
                }
                if (material.HasProperty("_Metallic"))
                {
                    material.SetFloat("_Metallic", metal);
                }
                return material;
            };
            // The order must match the sub-mesh order. The textures come from CampMottled with
            // fixed seeds, so they repeat from run to run; the cords get only a colour.
            _tcMats = new Material[]
            {
                make("felt", CampMottled(64, new Color32(39, 32, 27, 255), 5f, 7, 7311, 0.04f), Color.white, 0.07f, 0f),
                make("gold lace", CampMottled(32, new Color32(150, 122, 66, 255), 9f, 5, 7313, 0.03f), Color.white, 0.3f, 0.25f),
                make("cords", null, new Color(0.06f, 0.05f, 0.045f), 0.12f, 0f),
                make("cockade", CampMottled(32, new Color32(108, 30, 26, 255), 6f, 6, 7317, 0.02f), Color.white, 0.1f, 0f)
            };
            return _tcMats;
        }

        /// <summary>
        /// Logs TricornOn's message and passes on its result, which is also true when the figure
        /// already wore a hat.
        /// </summary>
        internal bool ApiTricorn(Transform figure)
        {
            string said;
            bool on = TricornOn(figure, out said);
            Logger.LogInfo("Tamarack: TamarackApi.Tricorn - " + said);
            return on;
        }

        // The first transform of that name at or below t.
        private static Transform DeepFind(Transform t, string name)
        {
            // A depth-first, pre-order search: t itself is tested before its children, and the
            // first hit in child order wins.
            if (t == null)
            {
                return null;
            }
            if (t.name == name)
            {
                return t;
            }
            foreach (Transform child in t)
            {
                Transform found = DeepFind(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        // Puts a tricorn on the figure's Head_Attachment bone, switching its head coverings off and its hair to the under-hat hair.
        internal bool TricornOn(Transform figure, out string said)
        {
            // said is set on every path, so callers can always log it.
            said = "";
            if (figure == null)
            {
                said = "no figure";
                return false;
            }
            // A null entry, before BindTricorn has run, counts as on.
            if (_tcOnPeople != null && !_tcOnPeople.Value)
            {
                said = figure.name + ": not put on (F1 'Tricorns on the Tamarack people' is off)";
                return false;
            }
            Transform head = DeepFind(figure, "Head_Attachment");
            if (head == null)
            {
                said = figure.name + ": no Head_Attachment bone - no tricorn";
                return false;
            }
            // Only direct children are checked, since the hat is parented straight onto the bone.
            // An existing hat counts as success, so repeated calls do nothing more.
            if (head.Find(TricornName) != null)
            {
                said = figure.name + ": already wears one";
                return true;
            }
            int hatsOff = 0;
            int headLayer = -1;
            SkinnedMeshRenderer hair = null;
            // Inactive parts are included. Coverings are counted only when this call actually
            // switches them off; the hair is the first one active in the hierarchy, and the layer
            // comes from the first Chr_Head_ part, active or not.
            foreach (SkinnedMeshRenderer part in figure.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (part == null)
                {
                    continue;
                }
                string partName = part.gameObject.name;
                if (partName.StartsWith("Chr_HeadCoverings", StringComparison.Ordinal))
                {
                    if (part.gameObject.activeSelf)
                    {
                        part.gameObject.SetActive(false);
                        hatsOff++;
                    }
                }
                else
                {
                    if (partName.StartsWith("Chr_Hair_", StringComparison.Ordinal) && part.gameObject.activeInHierarchy && hair == null)
                    {
                        hair = part;
                    }
                    if (partName.StartsWith("Chr_Head_", StringComparison.Ordinal) && headLayer < 0)
                    {
                        headLayer = part.gameObject.layer;
                    }
                }
            }
            // The hair is changed before the hat is made; a failed swap switches the hair off
            // rather than leaving it through the hat.
            string hairSaid = hair == null ? "no hair" : TricornHair(figure, hair);
            GameObject hat = new GameObject(TricornName);
            // With worldPositionStays false and identity locals, the hat sits at the bone's origin
            // and takes its scale, so the mesh must be modelled in the bone's space.
            hat.transform.SetParent(head, false);
            hat.transform.localPosition = Vector3.zero;
            hat.transform.localRotation = Quaternion.identity;
            hat.transform.localScale = Vector3.one;
            // The hat takes the head's layer when one was found, and otherwise keeps the default
            // layer.
            if (headLayer >= 0)
            {
                hat.layer = headLayer;
            }
            // Shared mesh and shared materials: every hat uses the same instances.
            hat.AddComponent<MeshFilter>().sharedMesh = TricornMesh();
            hat.AddComponent<MeshRenderer>().sharedMaterials = TricornMats();
            said = figure.name + ": a tricorn on its head (" + hatsOff.ToString() + " hat part(s) off; " + hairSaid + ")";
            return true;
        }

        // Makes the figure's hair the game's under-hat hair, or switches it off when that cannot be done.
        private static string TricornHair(Transform figure, SkinnedMeshRenderer hair)
        {
            // A figure already wearing Chr_Hair_02 is left alone.
            if (hair.gameObject.name == "Chr_Hair_02")
            {
                return "its hair the under-hat hair already";
            }
            string was = hair.gameObject.name;
            string why;
            if (SwapPart(figure, hair, "Chr_Hair_02", out why))
            {
                return "its hair " + was + " made the game's under-hat hair Hair_02";
            }
            // If the swap fails, the hair is hidden and the reason goes into the returned text.
            hair.gameObject.SetActive(false);
            return "its hair " + was + " switched off (" + why + ")";
        }

        // Gives a figure's part the mesh of the game's part named `want`, its bones found on the figure by name.
        private static bool SwapPart(Transform figure, SkinnedMeshRenderer r, string want, out string why)
        {
            why = null;
            // A part already carrying the wanted name counts as done, which makes repeated swaps
            // harmless.
            if (r.gameObject.name == want)
            {
                return true;
            }
            SkinnedMeshRenderer source = GamePart(want);
            if (source == null || source.sharedMesh == null)
            {
                why = "the game's " + want + " not found";
                return false;
            }
            // Maps names to transforms over the whole figure, inactive ones included; for
            // duplicate names the first in traversal order is kept.
            Dictionary<string, Transform> byName = new Dictionary<string, Transform>();
            foreach (Transform t in figure.GetComponentsInChildren<Transform>(true))
            {
                if (!byName.ContainsKey(t.name))
                {
                    byName[t.name] = t;
                }
            }
            Transform[] sourceBones = source.bones;
            Transform[] bones = new Transform[sourceBones.Length];
            // Every source bone must exist by name on the figure. r is changed only after all
            // checks pass, so a failure leaves it untouched.
            for (int i = 0; i < sourceBones.Length; i++)
            {
                Transform bone;
                if (sourceBones[i] == null || !byName.TryGetValue(sourceBones[i].name, out bone))
                {
                    why = "bone '" + (sourceBones[i] != null ? sourceBones[i].name : "?") + "' not on the figure";
                    return false;
                }
                bones[i] = bone;
            }
            Transform rootBone = null;
            // A root bone is optional, but if the source has one, the figure must have it too.
            if (source.rootBone != null && !byName.TryGetValue(source.rootBone.name, out rootBone))
            {
                why = "root bone not on the figure";
                return false;
            }
            // The renderer takes the game's mesh itself, not a copy, and its bones in the source's
            // order so the bone weights index the right transforms. The rename to want marks the
            // part as already swapped.
            r.sharedMesh = source.sharedMesh;
            r.bones = bones;
            if (rootBone != null)
            {
                r.rootBone = rootBone;
            }
            r.localBounds = source.localBounds;
            r.gameObject.name = want;
            return true;
        }

        // The game's own part of that name, found on any character in a loaded scene and remembered.
        private static SkinnedMeshRenderer GamePart(string want)
        {
            SkinnedMeshRenderer known;
            // Cached parts are dropped when Unity has destroyed them.
            if (_tcParts.TryGetValue(want, out known) && known != null)
            {
                return known;
            }
            // FindObjectsOfTypeAll also returns assets and inactive objects; the scene check skips
            // objects that are not in a loaded scene, such as prefab assets.
            foreach (PsychoticLab.CharacterCustomizer customizer in Resources.FindObjectsOfTypeAll<PsychoticLab.CharacterCustomizer>())
            {
                if (customizer == null || !customizer.gameObject.scene.IsValid())
                {
                    continue;
                }
                Transform found = DeepFind(customizer.transform, want);
                SkinnedMeshRenderer part = found != null ? found.GetComponent<SkinnedMeshRenderer>() : null;
                // Only a renderer that has a mesh is taken, and the first one found is cached
                // under the wanted name.
                if (part != null && part.sharedMesh != null)
                {
                    _tcParts[want] = part;
                    return part;
                }
            }
            return null;
        }

        private static string CampDress(Transform figure, ref CampUniform u, CampUniform before, out string fell)
        {
            fell = null;
            string dressed = null;
            // Only uniforms with copies or pieces need a plan. If planning fails, u is replaced
            // through ref by the earlier uniform or the garrison one, fell holds the reason, and
            // the swaps below use the replacement's fields.
            if (u.copies != null || u.pieces != null)
            {
                List<UStep> steps = new List<UStep>();
                List<string> notes = new List<string>();
                string why;
                if (UniformPlan(figure, u, steps, notes, out why))
                {
                    dressed = UniformPutOn(figure, steps) + ((notes.Count > 0) ? (" (" + string.Join("; ", notes.ToArray()) + ")") : "");
                }
                else
                {
                    fell = why;
                    u = ((before != null) ? before : MartelloTowerPlugin.UGarrison);
                }
            }
            List<string> said = new List<string>();
            if (dressed != null)
            {
                said.Add(dressed);
            }
            // A null want skips that slot. Only the first renderer matching the prefix is swapped;
            // if none matches, a warning is added.
            Action<string, string> swap = delegate (string prefix, string want)
            {
                if (want == null)
                {
                    return;
                }
                foreach (SkinnedMeshRenderer skinnedMeshRenderer in figure.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (!(skinnedMeshRenderer == null) && skinnedMeshRenderer.gameObject.name.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        string partName = skinnedMeshRenderer.gameObject.name;
                        string whyKept;
                        said.Add(MartelloTowerPlugin.SwapPart(figure, skinnedMeshRenderer, want, out whyKept) ? (partName.Replace("Chr_", "") + " made " + want.Replace("Chr_", "")) : ("WARNING: " + partName.Replace("Chr_", "") + " kept (" + whyKept + ")"));
                        return;
                    }
                }
                said.Add("WARNING: no " + prefix.Replace("Chr_", "") + " part to make " + want.Replace("Chr_", ""));
            };
            // The swaps run after any planned steps have been put on, so they act on the renderers
            // as those steps left them.
            swap("Chr_Torso_", u.torso);
            swap("Chr_Hips_", u.hips);
            swap("Chr_LegRight_", u.legRight);
            swap("Chr_LegLeft_", u.legLeft);
            // With nothing to report, the plain default description is returned.
            return (said.Count > 0) ? string.Join(", ", said.ToArray()) : "the game's double-breasted coat and coat skirts as made";
        }

        // The tricorn as a loose item: the hat's mesh centred on its bounds and scaled down a hundredfold.
        private static Mesh TricornItemMesh()
        {
            // The item mesh is built once from TricornMesh.
            if (_tcItemMesh != null)
            {
                return _tcItemMesh;
            }
            Mesh hat = TricornMesh();
            Vector3 center = hat.bounds.center;
            Vector3[] vertices = hat.vertices;
            for (int i = 0; i < vertices.Length; i++)
            {
                // Centres on the hat's bounds and scales by 0.01. A vertex at (0, 12, 3) with
                // centre (0, 10, 0) becomes (0, 0.02, 0.03).
                vertices[i] = (vertices[i] - center) * 0.01f;
            }
            Mesh item = new Mesh { name = "tamarack tricorn item (Hatwright, CC-BY 4.0)" };
            item.vertices = vertices;
            // A uniform scale keeps normal directions, so the normals and uvs are reused as they
            // are.
            item.normals = hat.normals;
            item.uv = hat.uv;
            item.subMeshCount = 4;
            for (int s = 0; s < 4; s++)
            {
                item.SetTriangles(hat.GetTriangles(s), s);
            }
            item.RecalculateBounds();
            _tcItemMesh = item;
            return item;
        }

        /// <summary>
        /// With the uniforms switch off, every role gets the garrison uniform. Role names must
        /// match exactly, and any other name gets the soldier coat, the same as the storekeeper.
        /// </summary>
        private MartelloTowerPlugin.CampUniform CampUniformFor(string name)
        {
            MartelloTowerPlugin.CampUniform result;
            if (this._tcUniforms != null && !this._tcUniforms.Value)
            {
                result = MartelloTowerPlugin.UGarrison;
            }
            else if (name == "trade officer")
            {
                result = MartelloTowerPlugin.UCaptainNavy;
            }
            else if (name == "innkeeper")
            {
                result = MartelloTowerPlugin.ULieutenantScarlet;
            }
            else if (name == "storekeeper")
            {
                result = MartelloTowerPlugin.USoldierCoat;
            }
            else if (name == "cook")
            {
                result = MartelloTowerPlugin.USailorJacket;
            }
            else
            {
                result = MartelloTowerPlugin.USoldierCoat;
            }
            return result;
        }

        /// <summary>
        /// Gives the uniform that CampDress falls back to when planning the chosen one fails;
        /// unknown names get the garrison uniform.
        /// </summary>
        private static CampUniform CampUniformBefore(string name)
        {
            if (name == "trade officer")
            {
                return MartelloTowerPlugin.UOfficer;
            }
            if (name == "storekeeper")
            {
                return MartelloTowerPlugin.USoldier;
            }
            if (name == "innkeeper")
            {
                return MartelloTowerPlugin.USergeant;
            }
            if (name == "cook")
            {
                return MartelloTowerPlugin.USailor;
            }
            return MartelloTowerPlugin.UGarrison;
        }
        // One of the camp's garrison clothes by name.
        private static UniformData.Part UPart(string name)
        {
            // A linear search that returns the first part with that name, or null.
            foreach (UniformData.Part part in UniformData.Parts)
            {
                if (part != null && part.Name == name)
                {
                    return part;
                }
            }
            return null;
        }
        // Whether a mesh is one of ours (a part already made).
        private static bool UOurs(Mesh m)
        {
            // A reference comparison against the built-mesh cache, used to spot a game part that
            // has already been given one of our meshes.
            if (m == null)
            {
                return false;
            }
            foreach (Mesh mesh in MartelloTowerPlugin._uMeshes.Values)
            {
                if (mesh == m)
                {
                    return true;
                }
            }
            return false;
        }
        // A uniform part's skinned mesh, built once from its packed data.
        // Malformed data throws.
        private static Mesh UniformMesh(UniformData.Part d)
        {
            Mesh mesh;

            // Cached by part name; a destroyed mesh is built again.
            if (MartelloTowerPlugin._uMeshes.TryGetValue(d.Name, out mesh) && mesh != null)
            {
                return mesh;
            }
            int vertexCount = d.Vertices;
            // Missing bone names give a count of 0, which the whole-data check below rejects.
            int boneCount = (d.Bones != null) ? d.Bones.Length : 0;
            float[] positionData = MartelloTowerPlugin.CoatFloats(d.Positions);
            float[] normalData = MartelloTowerPlugin.CoatFloats(d.Normals);
            float[] uvData = MartelloTowerPlugin.CoatFloats(d.Uvs);
            float[] weightData = MartelloTowerPlugin.CoatFloats(d.BoneWeight);
            float[] bindposeData = MartelloTowerPlugin.CoatFloats(d.Bindposes);
            byte[] boneIndices = Convert.FromBase64String(d.BoneIndex);
            int[] triangles = MartelloTowerPlugin.CoatShorts(d.Triangles);
            // Per vertex the data needs 3 position, 3 normal and 2 uv floats, 4 weights and 4
            // index bytes, plus 16 floats per bone. With 100 vertices and 20 bones that is 300,
            // 300, 200, 400, 400 and 320.
            if (vertexCount <= 0 || boneCount <= 0 || positionData.Length != 3 * vertexCount || normalData.Length != 3 * vertexCount || uvData.Length != 2 * vertexCount || weightData.Length != 4 * vertexCount || boneIndices.Length != 4 * vertexCount || bindposeData.Length != 16 * boneCount || triangles.Length == 0 || triangles.Length % 3 != 0)
            {
                throw new Exception("its data is not whole");
            }
            // Every bone index must be below the bone count and every corner below the vertex
            // count, so the mesh can never point past its own arrays.
            foreach (byte boneIndex in boneIndices)
            {
                if (boneIndex >= boneCount)
                {
                    throw new Exception("a bone number past its bones");
                }
            }
            foreach (int corner in triangles)
            {
                if (corner >= vertexCount)
                {
                    throw new Exception("a triangle past its vertices");
                }
            }
            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            BoneWeight[] boneWeights = new BoneWeight[vertexCount];
            for (int k = 0; k < vertexCount; k++)
            {
                vertices[k] = new Vector3(positionData[3 * k], positionData[3 * k + 1], positionData[3 * k + 2]);
                normals[k] = new Vector3(normalData[3 * k], normalData[3 * k + 1], normalData[3 * k + 2]);
                uvs[k] = new Vector2(uvData[2 * k], uvData[2 * k + 1]);
                // Four influences per vertex, with the weights taken as stored and not normalised
                // here.
                boneWeights[k] = new BoneWeight
                {
                    boneIndex0 = boneIndices[4 * k],
                    weight0 = weightData[4 * k],
                    boneIndex1 = boneIndices[4 * k + 1],
                    weight1 = weightData[4 * k + 1],
                    boneIndex2 = boneIndices[4 * k + 2],
                    weight2 = weightData[4 * k + 2],
                    boneIndex3 = boneIndices[4 * k + 3],
                    weight3 = weightData[4 * k + 3]
                };
            }
            Matrix4x4[] bindposes = new Matrix4x4[boneCount];
            for (int l = 0; l < boneCount; l++)
            {
                Matrix4x4 matrix = default(Matrix4x4);
                // The 16 floats are read row by row, m00 to m03 first; bone 2 starts at offset 32.
                int offset = 16 * l;
                matrix.m00 = bindposeData[offset];
                matrix.m01 = bindposeData[offset + 1];
                matrix.m02 = bindposeData[offset + 2];
                matrix.m03 = bindposeData[offset + 3];
                matrix.m10 = bindposeData[offset + 4];
                matrix.m11 = bindposeData[offset + 5];
                matrix.m12 = bindposeData[offset + 6];
                matrix.m13 = bindposeData[offset + 7];
                matrix.m20 = bindposeData[offset + 8];
                matrix.m21 = bindposeData[offset + 9];
                matrix.m22 = bindposeData[offset + 10];
                matrix.m23 = bindposeData[offset + 11];
                matrix.m30 = bindposeData[offset + 12];
                matrix.m31 = bindposeData[offset + 13];
                matrix.m32 = bindposeData[offset + 14];
                matrix.m33 = bindposeData[offset + 15];
                bindposes[l] = matrix;
            }
            Mesh built = new Mesh();
            built.name = (d.Game ?? "our") + " (Tamarack uniform: " + d.Name + ")";
            built.vertices = vertices;
            built.normals = normals;
            built.uv = uvs;
            // Vertices are set before triangles because Unity checks triangle indices against the
            // current vertex count.
            built.triangles = triangles;
            built.boneWeights = boneWeights;
            built.bindposes = bindposes;
            built.RecalculateBounds();
            // Once cached here, UOurs recognises the mesh as one of ours.
            MartelloTowerPlugin._uMeshes[d.Name] = built;
            return built;
        }
        // Whether the game's part still matches the data our copy was made from: its vertex count, bones and bind poses against the mesh in hand.
        // `null` when it does, the cause when it does not;
        // `note` tells of a part that could not be checked (not found in memory, or its bind poses not readable).
        private static string UniformKeyCheck(UniformData.Part d, out string note)
        {
            note = null;
            // The cached game part may since have been renamed or given one of our meshes by a
            // swap, so it is dropped and searched for again.
            SkinnedMeshRenderer skinnedMeshRenderer = MartelloTowerPlugin.GamePart(d.Game);
            if (skinnedMeshRenderer != null && (skinnedMeshRenderer.gameObject.name != d.Game || MartelloTowerPlugin.UOurs(skinnedMeshRenderer.sharedMesh)))
            {
                MartelloTowerPlugin._tcParts.Remove(d.Game);
                skinnedMeshRenderer = MartelloTowerPlugin.GamePart(d.Game);
            }
            // If the new search still returns a renamed part or one of ours, the part is treated
            // as not found.
            if (skinnedMeshRenderer != null && (skinnedMeshRenderer.gameObject.name != d.Game || MartelloTowerPlugin.UOurs(skinnedMeshRenderer.sharedMesh)))
            {
                skinnedMeshRenderer = null;
            }
            // A part that cannot be found is not a mismatch: the result is null, with a note.
            if (skinnedMeshRenderer == null || skinnedMeshRenderer.sharedMesh == null)
            {
                note = d.Game.Replace("Chr_", "") + " not on any of the game's figures in memory - not checked";
                return null;
            }
            Mesh sharedMesh = skinnedMeshRenderer.sharedMesh;
            if (sharedMesh.vertexCount != d.GameVertices)
            {
                return "the game's " + d.Game + " has " + sharedMesh.vertexCount + " vertices, our copy was made from one of " + d.GameVertices;
            }
            Transform[] bones = skinnedMeshRenderer.bones;
            // Bone count and names must match in order, since our bone weights index bones by
            // position.
            if (bones == null || bones.Length != d.Bones.Length)
            {
                return string.Concat(new object[]
                {
                    "the game's ",
                    d.Game,
                    " has ",
                    (bones != null) ? bones.Length : 0,
                    " bones, our copy ",
                    d.Bones.Length
                });
            }
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null || bones[i].name != d.Bones[i])
                {
                    return string.Concat(new string[]
                    {
                        "the game's ",
                        d.Game,
                        "'s bone ",
                        i.ToString(),
                        " is '",
                        (bones[i] != null) ? bones[i].name : "?",
                        "', our copy's '",
                        d.Bones[i],
                        "'"
                    });
                }
            }
            // Each matrix is read by [row, column] and compared with our floats at 16j + 4k + l,
            // the same row-major order UniformMesh reads. Only the largest difference counts:
            // 0.004 passes, while 0.02 fails and prints as 0.020.
            try
            {
                Matrix4x4[] bindposes = sharedMesh.bindposes;
                if (bindposes != null && bindposes.Length == d.Bones.Length)
                {
                    float[] ours = MartelloTowerPlugin.CoatFloats(d.Bindposes);
                    float worst = 0f;
                    for (int j = 0; j < bindposes.Length; j++)
                    {
                        for (int k = 0; k < 4; k++)
                        {
                            for (int l = 0; l < 4; l++)
                            {
                                worst = Mathf.Max(worst, Mathf.Abs(bindposes[j][k, l] - ours[16 * j + 4 * k + l]));
                            }
                        }
                    }
                    if (worst > 0.01f)
                    {
                        return "the game's " + d.Game + "'s bind poses differ from our copy's by up to " + worst.ToString("F3");
                    }
                }
                else
                {
                    note = d.Game.Replace("Chr_", "") + "'s bind poses not readable here";
                }
            }
            catch (Exception)
            {
                // Any exception while reading or comparing the bind poses becomes a note, and the
                // check still passes.
                note = d.Game.Replace("Chr_", "") + "'s bind poses not readable here";
            }
            return null;
        }
    }
}
