// Stand-in for the Unity engine API (not Unity's code): a mesh holding vertex data and bounds.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds copies of vertex, normal and triangle arrays; bounds change only when vertices are set
    /// or RecalculateBounds is called.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        int[] _triangles = new int[0];

        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }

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

        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            // Unity recalculates bounds when triangles are assigned and rejects indices past the
            // vertex count; this setter only copies the array.
            set => _triangles = value != null ? (int[])value.Clone() : new int[0];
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
    }
}
