// Stand-in for the Unity engine API (UI Toolkit drawing): generateVisualContent is called on repaint
// with a MeshGenerationContext; Painter2D paths and allocated meshes are accepted and drawn nowhere.
using System;

namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Round = 2 }

    public struct Vertex
    {
        public const float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
    }

    /// <summary>Vector drawing; the stand-in keeps the state and draws nowhere.</summary>
    public class Painter2D : IDisposable
    {
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle) { }
        public void Fill() { }
        public void Stroke() { }
        public void Dispose() { }
    }

    /// <summary>The vertices and indices of an allocated mesh, filled in order.</summary>
    public class MeshWriteData
    {
        private readonly Vertex[] _vertices;
        private readonly ushort[] _indices;
        private int _v, _i;
        internal MeshWriteData(int vertexCount, int indexCount) { _vertices = new Vertex[vertexCount]; _indices = new ushort[indexCount]; }
        public void SetNextVertex(Vertex vertex) => _vertices[_v++] = vertex;
        public void SetNextIndex(ushort index) => _indices[_i++] = index;
    }

    public class MeshGenerationContext
    {
        private Painter2D _painter;
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D => _painter ??= new Painter2D();
        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData(vertexCount, indexCount);
    }
}
