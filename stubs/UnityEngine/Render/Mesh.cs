// Stand-in for the Unity engine API (not Unity's code): a mesh holding vertex data and bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        int[] _triangles = new int[0];

        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        /// <summary>Setting vertices recalculates the bounds, as Unity does.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        public Color[] colors
        {
            get => (Color[])_colors.Clone();
            set => _colors = value != null ? (Color[])value.Clone() : new Color[0];
        }

        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set => _triangles = value != null ? (int[])value.Clone() : new int[0];
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetTriangles(int[] tris, int submesh) => triangles = tris;
        public void SetTriangles(List<int> tris, int submesh) => triangles = tris?.ToArray();

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
            _colors = new Color[0];
            _triangles = new int[0];
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach (Vector3 v in _vertices)
            {
                minX = Math.Min(minX, v.x); minY = Math.Min(minY, v.y); minZ = Math.Min(minZ, v.z);
                maxX = Math.Max(maxX, v.x); maxY = Math.Max(maxY, v.y); maxZ = Math.Max(maxZ, v.z);
            }
            bounds = new Bounds(new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f),
                                new Vector3(maxX - minX, maxY - minY, maxZ - minZ));
        }

        /// <summary>Area-weighted vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            var acc = new double[_vertices.Length * 3];
            for (int t = 0; t + 2 < _triangles.Length; t += 3)
            {
                int a = _triangles[t], b = _triangles[t + 1], c = _triangles[t + 2];
                Vector3 pa = _vertices[a], pb = _vertices[b], pc = _vertices[c];
                double ux = pb.x - pa.x, uy = pb.y - pa.y, uz = pb.z - pa.z;
                double vx = pc.x - pa.x, vy = pc.y - pa.y, vz = pc.z - pa.z;
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                foreach (int i in new[] { a, b, c })
                {
                    acc[i * 3] += nx; acc[i * 3 + 1] += ny; acc[i * 3 + 2] += nz;
                }
            }
            _normals = new Vector3[_vertices.Length];
            for (int i = 0; i < _normals.Length; i++)
            {
                double x = acc[i * 3], y = acc[i * 3 + 1], z = acc[i * 3 + 2];
                double len = Math.Sqrt(x * x + y * y + z * z);
                _normals[i] = len > 1e-12 ? new Vector3((float)(x / len), (float)(y / len), (float)(z / len)) : new Vector3(0f, 0f, 0f);
            }
        }

        internal Mesh Copy()
        {
            var m = new Mesh
            {
                name = name + " Instance",
                isReadable = isReadable,
                _vertices = (Vector3[])_vertices.Clone(),
                _normals = (Vector3[])_normals.Clone(),
                _uv = (Vector2[])_uv.Clone(),
                _colors = (Color[])_colors.Clone(),
                _triangles = (int[])_triangles.Clone(),
            };
            m.bounds = bounds;
            return m;
        }
    }
}
