// Stand-in for the Unity engine API (not Unity's code): a material that holds its shader,
// property values (from the shader's declared defaults plus what is set) and keywords.
using System.Collections.Generic;

namespace UnityEngine
{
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

        public Color color
        {
            get => GetColor(MainColorId());
            set => SetColor(MainColorId(), value);
        }

        public Texture mainTexture
        {
            get => GetTexture(HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex");
            set => SetTexture(HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex", value);
        }

        int MainColorId()
        {
            int baseId = Shader.PropertyToID("_BaseColor");
            return props.Has(baseId) ? baseId : Shader.PropertyToID("_Color");
        }

        public void EnableKeyword(string keyword)
        {
            if (!string.IsNullOrEmpty(keyword) && !_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public bool HasProperty(int nameID) => props.Has(nameID);
        public bool HasProperty(string name) => props.Has(Shader.PropertyToID(name));

        /// <summary>Copies property values (not keywords) from another material.</summary>
        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat != null) props.CopyFrom(mat.props);
        }

        public void SetFloat(int nameID, float value) => props.Set(nameID, value);
        public void SetFloat(string name, float value) => props.Set(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => props.Set(nameID, (float)value);
        public void SetInt(string name, int value) => props.Set(Shader.PropertyToID(name), (float)value);
        public void SetInteger(int nameID, int value) => props.Set(nameID, (float)value);
        public void SetColor(int nameID, Color value) => props.Set(nameID, value);
        public void SetColor(string name, Color value) => props.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => props.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => props.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => props.Set(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => props.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => props.Set(Shader.PropertyToID(name), value);
        public void SetFloatArray(int nameID, float[] values) => props.Set(nameID, values != null ? (float[])values.Clone() : null);
        public void SetFloatArray(string name, float[] values) => SetFloatArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, Vector4[] values) => props.Set(nameID, values != null ? (Vector4[])values.Clone() : null);
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, List<Vector4> values) => props.Set(nameID, values?.ToArray());
        public void SetVectorArray(string name, List<Vector4> values) => SetVectorArray(Shader.PropertyToID(name), values);

        public float GetFloat(int nameID) => props.GetFloat(nameID);
        public float GetFloat(string name) => props.GetFloat(Shader.PropertyToID(name));
        public int GetInt(int nameID) => (int)props.GetFloat(nameID);
        public int GetInt(string name) => (int)props.GetFloat(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => props.GetColor(nameID);
        public Color GetColor(string name) => props.GetColor(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => props.GetVector(nameID);
        public Vector4 GetVector(string name) => props.GetVector(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int nameID) => props.GetMatrix(nameID);
        public Texture GetTexture(int nameID) => props.GetTexture(nameID);
        public Texture GetTexture(string name) => props.GetTexture(Shader.PropertyToID(name));
        public float[] GetFloatArray(int nameID) => props.Get<float[]>(nameID);
        public Vector4[] GetVectorArray(int nameID) => props.Get<Vector4[]>(nameID);
        public Vector4[] GetVectorArray(string name) => props.Get<Vector4[]>(Shader.PropertyToID(name));
    }

    /// <summary>Per-renderer property overrides (held so they can be read back).</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore props = new PropertyStore();

        public bool isEmpty => props.Count == 0;
        public void Clear() => props.Clear();
        public bool HasProperty(int nameID) => props.Has(nameID);
        public bool HasProperty(string name) => props.Has(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => props.Set(nameID, value);
        public void SetFloat(string name, float value) => props.Set(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => props.Set(nameID, (float)value);
        public void SetColor(int nameID, Color value) => props.Set(nameID, value);
        public void SetColor(string name, Color value) => props.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => props.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => props.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => props.Set(nameID, value);
        public void SetTexture(int nameID, Texture value) => props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => props.Set(Shader.PropertyToID(name), value);
        public void SetVectorArray(int nameID, Vector4[] values) => props.Set(nameID, values != null ? (Vector4[])values.Clone() : null);

        public float GetFloat(int nameID) => props.GetFloat(nameID);
        public float GetFloat(string name) => props.GetFloat(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => props.GetColor(nameID);
        public Color GetColor(string name) => props.GetColor(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => props.GetVector(nameID);
        public Matrix4x4 GetMatrix(int nameID) => props.GetMatrix(nameID);
        public Texture GetTexture(int nameID) => props.GetTexture(nameID);
    }
}
