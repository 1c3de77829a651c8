// Stand-in for Unity's Shader, Material and MaterialPropertyBlock (UnityEngine): plain, they keep their
// properties in dictionaries and shade nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

        /// <summary>The properties the project's shaders declare, with their defaults (what HasProperty and Get* read).</summary>
        private static readonly Dictionary<string, (string name, object value)[]> _declared = new Dictionary<string, (string, object)[]>
        {
            ["Universal Render Pipeline/Lit"] = new (string, object)[]
            {
                ("_BaseColor", Color.white), ("_BaseMap", null), ("_Smoothness", 0.5f), ("_Metallic", 0f),
                ("_EmissionColor", Color.black), ("_EmissionMap", null), ("_Cutoff", 0.5f),
            },
            ["Universal Render Pipeline/Unlit"] = new (string, object)[] { ("_BaseColor", Color.white), ("_BaseMap", null), ("_Cutoff", 0.5f) },
            ["Universal Render Pipeline/Particles/Unlit"] = new (string, object)[]
            {
                ("_BaseColor", Color.white), ("_BaseMap", null), ("_EmissionColor", Color.black),
            },
            ["HeadPoper/GradientSky"] = new (string, object)[]
            {
                ("_ZenithColor", Color.white), ("_HorizonColor", Color.white), ("_GroundColor", Color.white),
                ("_ZenithFalloff", 1f), ("_GroundFalloff", 1f), ("_SunColor", Color.white),
                ("_SunDirection", new Vector4(0f, 1f, 0f, 0f)), ("_SunSize", 0.04f), ("_SunHalo", 1f),
            },
            ["Sprites/Default"] = new (string, object)[] { ("_Color", Color.white), ("_MainTex", null) },
        };

        private readonly Dictionary<int, object> _defaults = new Dictionary<int, object>();

        private Shader(string name)
        {
            this.name = name;
            if (_declared.TryGetValue(name, out var props))
            {
                foreach (var (prop, value) in props) _defaults[PropertyToID(prop)] = value;
            }
        }

        internal bool Declares(int nameID) => _defaults.ContainsKey(nameID);
        internal object DefaultOf(int nameID) => _defaults.TryGetValue(nameID, out var v) ? v : null;

        /// <summary>Every shader is there: the one of that name, the same object each time.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unity's Shader.Find returns null for a name it has no shader for, but this stub
            // makes a shader for any non-empty name; a name missing from the declared table gets
            // no properties.
            if (!_shaders.TryGetValue(name, out var shader) || !IsAlive(shader)) _shaders[name] = shader = new Shader(name);
            return shader;
        }

        /// <summary>Stable ids: the same name gives the same id for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        private readonly Dictionary<int, object> _props;
        private readonly HashSet<string> _keywords;
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            _props = new Dictionary<int, object>();
            _keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _props = new Dictionary<int, object>(source._props);
            _keywords = new HashSet<string>(source._keywords);
            _renderQueue = source._renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        /// <summary>-1 in Unity means "the shader's queue": Geometry (2000) here.</summary>
        public int renderQueue
        {
            // Unity takes the queue from the shader, so Sprites/Default (a transparent shader)
            // reports 3000 there, while this stub reports 2000 for every shader.
            get => _renderQueue >= 0 ? _renderQueue : 2000;
            set => _renderQueue = value;
        }

        public Color color
        {
            // Unity reads the shader's main colour: _Color, unless the shader marks another
            // property [MainColor], as URP's Lit does with _BaseColor. This stub always uses
            // _BaseColor, so on Sprites/Default it does not see _Color.
            get => GetColor(BaseColorId);
            set => _props[BaseColorId] = value;
        }

        public Texture mainTexture
        {
            // Unity reads the shader's main texture: _MainTex, unless a property is marked
            // [MainTexture], as URP's Lit does with _BaseMap. This stub always uses _MainTex, so
            // on URP shaders it does not see _BaseMap.
            get => Value(MainTexId) as Texture;
            set => _props[MainTexId] = value;
        }

        public void SetColor(string name, Color value) => _props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _props[nameID] = value;
        public void SetFloat(string name, float value) => _props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _props[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => _props[nameID] = value;
        public void SetTexture(int nameID, Texture value) => _props[nameID] = value;

        public Color GetColor(int nameID) => Value(nameID) is Color c ? c : default;
        public float GetFloat(string name) => Value(Shader.PropertyToID(name)) is float f ? f : 0f;

        /// <summary>True when the shader declares the property (or a script has set it on this material).</summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Unity's HasProperty asks only the shader. Here a property that a script has set on this
        /// material also counts, even when its shader does not declare it.
        /// </summary>
        public bool HasProperty(int nameID) => _props.ContainsKey(nameID) || (shader != null && shader.Declares(nameID));

        private object Value(int nameID) => _props.TryGetValue(nameID, out var v) ? v : shader?.DefaultOf(nameID);

        /// <summary>
        /// No member here enables a keyword, so this gives false for every keyword, unlike Unity,
        /// where EnableKeyword turns one on.
        /// </summary>
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _props = new Dictionary<int, object>();

        public void SetColor(string name, Color value) => _props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _props[nameID] = value;
        public void Clear() => _props.Clear();

        internal void CopyTo(MaterialPropertyBlock other)
        {
            other._props.Clear();
            foreach (var kv in _props) other._props[kv.Key] = kv.Value;
        }
    }
}
