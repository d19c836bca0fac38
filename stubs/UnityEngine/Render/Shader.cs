// Stand-in for the Unity engine API (not Unity's code): shaders by name, property ids and
// global shader values (held, never drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        static readonly List<string> _names = new List<string>();
        static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();
        static readonly PropertyStore _globals = new PropertyStore();

        /// <summary>Properties the shader declares, with their defaults (stand-in table for the
        /// lit shaders the project uses).</summary>
        internal readonly PropertyStore defaults = new PropertyStore();

        /// <summary>
        /// Always true in this stub; in Unity it is false when the shader cannot run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; internal set; } = 2000;

        Shader() { }

        /// <summary>Every shader named is part of the build: same name, same Shader.</summary>
        public static Shader Find(string name)
        {
            // Any non-empty name yields a shader in this stub, made on first use and reused after;
            // Unity's Shader.Find returns null when no shader of that name is in the build.
            if (string.IsNullOrEmpty(name)) return null;
            if (_shaders.TryGetValue(name, out Shader s) && s != null) return s;
            s = new Shader { name = name };
            if (name.EndsWith("/Lit") || name.EndsWith("DamageLit") || name.Contains("WIP Draft"))
            {
                s.defaults.Set(PropertyToID("_BaseColor"), Color.white);
                s.defaults.Set(PropertyToID("_BaseMap"), null);
                s.defaults.Set(PropertyToID("_Smoothness"), 0.5f);
                s.defaults.Set(PropertyToID("_Metallic"), 0f);
                s.defaults.Set(PropertyToID("_EmissionColor"), Color.black);
                s.defaults.Set(PropertyToID("_EmissionMap"), null);
            }
            else if (name == "Standard")
            {
                s.defaults.Set(PropertyToID("_Color"), Color.white);
                s.defaults.Set(PropertyToID("_MainTex"), null);
                s.defaults.Set(PropertyToID("_Glossiness"), 0.5f);
                s.defaults.Set(PropertyToID("_EmissionColor"), Color.black);
                s.defaults.Set(PropertyToID("_EmissionMap"), null);
            }
            else if (name.Contains("Unlit") || name.Contains("Particles") || name.StartsWith("Sprites/"))
            {
                s.defaults.Set(PropertyToID("_BaseColor"), Color.white);
                s.defaults.Set(PropertyToID("_Color"), Color.white);
                s.defaults.Set(PropertyToID("_BaseMap"), null);
                s.defaults.Set(PropertyToID("_MainTex"), null);
            }
            if (name.Contains("Particles") || name.StartsWith("Sprites/")) s.renderQueue = 3000;
            _shaders[name] = s;
            return s;
        }

        /// <summary>Stable distinct id per property name.</summary>
        public static int PropertyToID(string name)
        {
            name ??= string.Empty;
            if (_ids.TryGetValue(name, out int id)) return id;
            id = _names.Count + 1;
            _ids[name] = id;
            _names.Add(name);
            return id;
        }

        /// <summary>The property name behind an id (stand-in helper).</summary>
        internal static string NameOf(int id) => id >= 1 && id <= _names.Count ? _names[id - 1] : null;

        public static void SetGlobalVector(int id, Vector4 value) => _globals.Set(id, value);
        public static void SetGlobalMatrix(int id, Matrix4x4 value) => _globals.Set(id, value);
    }

    /// <summary>Stand-in helper: shader property values keyed by property id.</summary>
    internal sealed class PropertyStore
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public int Count => _values.Count;
        public IEnumerable<KeyValuePair<int, object>> All => _values;
        public void Set(int id, object value) => _values[id] = value;
        public bool Has(int id) => _values.ContainsKey(id);
        public void Clear() => _values.Clear();

        public void CopyFrom(PropertyStore other)
        {
            if (other == null) return;
            foreach (var kv in other._values) _values[kv.Key] = kv.Value is float[] fa ? fa.Clone()
                : kv.Value is Vector4[] va ? va.Clone() : kv.Value;
        }

        public float GetFloat(int id)
        {
            if (!_values.TryGetValue(id, out object v)) return 0f;
            if (v is float f) return f;
            if (v is int i) return i;
            if (v is Color c) return c.r;
            if (v is Vector4 w) return w.x;
            return 0f;
        }

        public Color GetColor(int id)
        {
            if (!_values.TryGetValue(id, out object v)) return new Color(0f, 0f, 0f, 0f);
            if (v is Color c) return c;
            if (v is Vector4 w) return new Color(w.x, w.y, w.z, w.w);
            if (v is float f) return new Color(f, f, f, f);
            return new Color(0f, 0f, 0f, 0f);
        }

        public Texture GetTexture(int id)
            => _values.TryGetValue(id, out object v) ? v as Texture : null;
    }
}
