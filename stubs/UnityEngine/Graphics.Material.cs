// Stand-in for Unity (UnityEngine): materials and shaders; a material keeps its shader, named values and keywords.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // A shader is its name, the properties it declares (with defaults) and its render queue.
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();
        // The declared properties of the built-in shaders that the plug-in asks for by name:
        // "name kind default" with kind c(olour), f(loat) or t(exture).
        private static readonly Dictionary<string, string> _known = new Dictionary<string, string>
        {
            ["Standard"] = "_Color c 1 1 1 1|_MainTex t|_Cutoff f .5|_Glossiness f .5|_GlossMapScale f 1|_SmoothnessTextureChannel f 0|_Metallic f 0|_MetallicGlossMap t|"
                + "_SpecularHighlights f 1|_GlossyReflections f 1|_BumpScale f 1|_BumpMap t|_Parallax f .02|_ParallaxMap t|_OcclusionStrength f 1|_OcclusionMap t|"
                + "_EmissionColor c 0 0 0 1|_EmissionMap t|_DetailMask t|_DetailAlbedoMap t|_DetailNormalMapScale f 1|_DetailNormalMap t|_UVSec f 0|_Mode f 0|_SrcBlend f 1|_DstBlend f 0|_ZWrite f 1",
            ["Particles/Additive"] = "_TintColor c .5 .5 .5 .5|_MainTex t|_InvFade f 1",
            ["Legacy Shaders/Particles/Additive"] = "_TintColor c .5 .5 .5 .5|_MainTex t|_InvFade f 1",
            ["Mobile/Particles/Additive"] = "_MainTex t",
            ["Sprites/Default"] = "_MainTex t|_Color c 1 1 1 1",
            ["UI/Default"] = "_MainTex t|_Color c 1 1 1 1|_StencilComp f 8|_Stencil f 0|_StencilOp f 0|_StencilWriteMask f 255|_StencilReadMask f 255|_ColorMask f 15",
            ["Transparent/Cutout/Diffuse"] = "_Color c 1 1 1 1|_MainTex t|_Cutoff f .5",
            ["Legacy Shaders/Transparent/Cutout/Diffuse"] = "_Color c 1 1 1 1|_MainTex t|_Cutoff f .5",
            ["CustomCharacter"] = "_Color_Primary c 1 1 1 1|_Color_Secondary c 1 1 1 1|_Color_Metal_Primary c 1 1 1 1|_Color_Metal_Secondary c 1 1 1 1|"
                + "_Color_Leather_Primary c 1 1 1 1|_Color_Leather_Secondary c 1 1 1 1|_Color_Metal_Dark c 1 1 1 1",
        };

        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly List<string> textures = new List<string>();
        public int renderQueue = 2000;

        internal bool Declares(string p) => colors.ContainsKey(p) || floats.ContainsKey(p) || textures.Contains(p);

        // Every name finds a shader (the same one each time); the built-ins above know their properties.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_found.TryGetValue(name, out Shader s) && s != null) return s;
            // An unknown name still gets a new shader with no declared properties, unlike Unity,
            // whose Find returns null when no shader has that name.
            s = new Shader { name = name };
            if (_known.TryGetValue(name, out string props))
                foreach (string p in props.Split('|'))
                {
                    string[] w = p.Split(' ');
                    float F(int i) => float.Parse(w[i], System.Globalization.CultureInfo.InvariantCulture);
                    if (w[1] == "c") s.colors[w[0]] = new Color(F(2), F(3), F(4), F(5));
                    else if (w[1] == "f") s.floats[w[0]] = F(2);
                    else s.textures.Add(w[0]);
                }
            // The queue is guessed from the name here, while in Unity a shader's queue comes from
            // the Queue tag in its own source.
            if (name.Contains("Particles") || name.StartsWith("Sprites/") || name.StartsWith("UI/")) s.renderQueue = 3000;
            else if (name.Contains("Cutout")) s.renderQueue = 2450;
            _found[name] = s;
            return s;
        }
    }

    // Values set on a material override the shader's defaults; HasProperty knows both.
    public class Material : Object
    {
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector4> _st = new Dictionary<string, Vector4>();   // texture scale (xy) and offset (zw)
        private Dictionary<string, string> _tags = new Dictionary<string, string>();
        private HashSet<string> _keywords = new HashSet<string>();
        private int _queue = -1;
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            _colors = new Dictionary<string, Color>(mat._colors); _floats = new Dictionary<string, float>(mat._floats);
            _textures = new Dictionary<string, Texture>(mat._textures); _st = new Dictionary<string, Vector4>(mat._st);
            _tags = new Dictionary<string, string>(mat._tags); _keywords = new HashSet<string>(mat._keywords); _queue = mat._queue;
        }

        /// <summary>
        /// A name set only on the material counts here too, whereas Unity's HasProperty answers for
        /// the properties the material's shader declares.
        /// </summary>
        public bool HasProperty(string name) =>
            name != null && ((shader != null && shader.Declares(name)) || _colors.ContainsKey(name) || _floats.ContainsKey(name) || _textures.ContainsKey(name) || _st.ContainsKey(name));

        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : shader != null && shader.colors.TryGetValue(name, out c) ? c : new Color(0f, 0f, 0f, 0f);
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : shader != null && shader.floats.TryGetValue(name, out f) ? f : 0f;
        public void SetInt(string name, int value) => _floats[name] = value;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTextureScale(string name, Vector2 value) { Vector4 s = ST(name); _st[name] = new Vector4(value.x, value.y, s.z, s.w); }
        public Vector2 GetTextureScale(string name) { Vector4 s = ST(name); return new Vector2(s.x, s.y); }
        public void SetTextureOffset(string name, Vector2 value) { Vector4 s = ST(name); _st[name] = new Vector4(s.x, s.y, value.x, value.y); }
        public Vector2 GetTextureOffset(string name) { Vector4 s = ST(name); return new Vector2(s.z, s.w); }
        private Vector4 ST(string name) => _st.TryGetValue(name, out Vector4 s) ? s : new Vector4(1f, 1f, 0f, 0f);

        // The texture slots of the shader, then any other slot given a texture here.
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>(shader != null ? shader.textures : new List<string>());
            foreach (string k in _textures.Keys) if (!names.Contains(k)) names.Add(k);
            return names.ToArray();
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        // -1 (the default) means the shader's own queue.
        public int renderQueue { get => _queue >= 0 ? _queue : shader != null ? shader.renderQueue : 2000; set => _queue = value; }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public string[] shaderKeywords
        {
            get { var k = new string[_keywords.Count]; _keywords.CopyTo(k); return k; }
            set => _keywords = new HashSet<string>(value ?? new string[0]);
        }

        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;
    }
}
