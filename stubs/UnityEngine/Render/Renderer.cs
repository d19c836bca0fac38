// Stand-in for the Unity engine API (not Unity's code): renderers that hold their materials,
// property blocks and bounds; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        bool[] _owned = new bool[0];
        readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();
        Bounds? _localBounds;

        public bool enabled { get; set; } = true;

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        /// <summary>Bounds in the renderer's own space: set explicitly, else from its mesh.</summary>
        public Bounds localBounds
        {
            get => _localBounds ?? MeshBounds();
            set => _localBounds = value;
        }

        /// <summary>World-space AABB of localBounds.</summary>
        public Bounds bounds => TransformBounds(localToWorldMatrix, localBounds);

        internal virtual Bounds MeshBounds()
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        internal static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            Vector3 c = b.center, e = b.extents;
            Vector3 wc = m.MultiplyPoint3x4(c);
            float ex = Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z;
            float ey = Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z;
            float ez = Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z;
            return new Bounds(wc, new Vector3(ex * 2f, ey * 2f, ez * 2f));
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = value != null ? (Material[])value.Clone() : new Material[0];
                _owned = new bool[_materials.Length];
            }
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0)
                {
                    _materials = new Material[1];
                    _owned = new bool[1];
                }
                _materials[0] = value;
                _owned[0] = false;
            }
        }

        /// <summary>Per-renderer copies: the first read instances each shared material.</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++) Own(i);
                return (Material[])_materials.Clone();
            }
            set
            {
                _materials = value != null ? (Material[])value.Clone() : new Material[0];
                _owned = new bool[_materials.Length];
                for (int i = 0; i < _owned.Length; i++) _owned[i] = true;
            }
        }

        void Own(int i)
        {
            if (_owned[i] || _materials[i] == null) return;
            Material src = _materials[i];
            _materials[i] = new Material(src) { name = src.name + " (Instance)" };
            _owned[i] = true;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetBlock(-1, properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetBlock(materialIndex, properties);
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetBlock(-1, properties);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => GetBlock(materialIndex, properties);

        void SetBlock(int index, MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty)
            {
                _blocks.Remove(index);
                return;
            }
            var copy = new MaterialPropertyBlock();
            copy.props.CopyFrom(properties.props);
            _blocks[index] = copy;
        }

        void GetBlock(int index, MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.Clear();
            if (_blocks.TryGetValue(index, out MaterialPropertyBlock b)) properties.props.CopyFrom(b.props);
        }

        /// <summary>
        /// Stand-in helper for the `inspect` command: each material's colours and floats, then each
        /// property block's (per material index, or for the whole renderer).
        /// </summary>
        internal void DescribeValues(System.Text.StringBuilder sb, string indent)
        {
            for (int i = 0; i < _materials.Length; i++)
            {
                Material m = _materials[i];
                sb.Append(indent).Append("material[").Append(i).Append("] = ");
                if (m == null)
                {
                    sb.Append("null\n");
                    continue;
                }
                sb.Append(m.name).Append(" (").Append(m.shader != null ? m.shader.name : "no shader").Append(')');
                AppendValues(sb, m.props);
                sb.Append('\n');
            }
            foreach (var kv in _blocks)
            {
                sb.Append(indent).Append(kv.Key < 0 ? "propertyBlock" : "propertyBlock[" + kv.Key + "]").Append(" =");
                AppendValues(sb, kv.Value.props);
                sb.Append('\n');
            }
        }

        static void AppendValues(System.Text.StringBuilder sb, PropertyStore props)
        {
            foreach (var kv in props.All)
            {
                if (kv.Value is float f)
                    sb.Append(' ').Append(Shader.NameOf(kv.Key)).Append('=').Append(f.ToString(System.Globalization.CultureInfo.InvariantCulture));
                else if (kv.Value is Color c)
                    sb.Append(' ').Append(Shader.NameOf(kv.Key)).Append('=').Append(c.ToString());
            }
        }
    }

    /// <summary>
    /// Empty in this stub; Unity's MeshRenderer adds its own members, such as
    /// additionalVertexStreams.
    /// </summary>
    public class MeshRenderer : Renderer
    {
    }

    /// <summary>
    /// Only the mesh is held in this stub, so nothing is skinned; Unity's SkinnedMeshRenderer also
    /// has bones, a root bone, blend-shape weights and BakeMesh.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds MeshBounds()
            => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    /// <summary>
    /// Only sharedMesh exists in this stub; Unity's MeshFilter also has mesh, which gives this
    /// filter its own copy of the shared mesh on first read.
    /// </summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
