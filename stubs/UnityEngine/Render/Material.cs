// Stand-in for the Unity engine API (not Unity's code): a material that holds its shader,
// property values (from the shader's declared defaults plus what is set) and keywords.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Property values start from the shader's declared defaults, and a later shader assignment
    /// only adds properties not already present; nothing is compiled or drawn.
    /// </summary>
    public class Material : Object
    {
        internal readonly PropertyStore props = new PropertyStore();
        readonly List<string> _keywords = new List<string>();
        Shader _shader;
        int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            _shader = source.shader;
            props.CopyFrom(source.props);
            _keywords.AddRange(source._keywords);
            _renderQueue = source._renderQueue;
            name = source.name;
        }

        public Shader shader
        {
            get => _shader;
            set
            {
                _shader = value;
                if (value == null) return;
                foreach (var kv in value.defaults.All)
                    if (!props.Has(kv.Key)) props.Set(kv.Key, kv.Value);
            }
        }

        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : (_shader != null ? _shader.renderQueue : 2000);
            set => _renderQueue = value;
        }

        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set
            {
                _keywords.Clear();
                if (value != null)
                    foreach (string k in value)
                        if (!string.IsNullOrEmpty(k) && !_keywords.Contains(k)) _keywords.Add(k);
            }
        }

        public void EnableKeyword(string keyword)
        {
            if (!string.IsNullOrEmpty(keyword) && !_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public bool HasProperty(int nameID) => props.Has(nameID);

        /// <summary>Copies property values (not keywords) from another material.</summary>
        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat != null) props.CopyFrom(mat.props);
        }

        public void SetFloat(int nameID, float value) => props.Set(nameID, value);
        public void SetColor(int nameID, Color value) => props.Set(nameID, value);
        public void SetTexture(int nameID, Texture value) => props.Set(nameID, value);
        public void SetVectorArray(int nameID, Vector4[] values) => props.Set(nameID, values != null ? (Vector4[])values.Clone() : null);

        public float GetFloat(int nameID) => props.GetFloat(nameID);
        public Color GetColor(int nameID) => props.GetColor(nameID);
        public Texture GetTexture(int nameID) => props.GetTexture(nameID);
    }

    /// <summary>Per-renderer property overrides (held so they can be read back).</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore props = new PropertyStore();

        public bool isEmpty => props.Count == 0;
        public void Clear() => props.Clear();

        public void SetFloat(int nameID, float value) => props.Set(nameID, value);
        public void SetColor(int nameID, Color value) => props.Set(nameID, value);
    }
}
