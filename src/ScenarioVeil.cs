/*
 * Paints a translucent colour over the whole parent area except for a set of rectangular cut-outs,
 * while letting clicks pass through to the elements underneath. SetHoles copies world-space
 * rectangles and requests a repaint. The repaint callback calls BuildQuads to turn "full area
 * minus the holes" into non-overlapping local rectangles, then draws each one as two triangles.
 * The lists held in fields are reused as scratch buffers on every repaint, so only one repaint may
 * use them at a time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Затемняющий UIElement — кладётся ПОВЕРХ UIToolkit-документа фазы и гасит
/// всё, кроме прямоугольников вырезов (parts screen rects: слоты, зоны деталей).
/// </summary>
public class ScenarioVeil : VisualElement
{
    public Color veilColor = new Color(0.055f, 0.055f, 0.05f, 0.78f);

    private readonly List<Rect> _holes = new List<Rect>();
    // Переиспользуемые буферы — на каждый repaint без аллокаций мусора
    private readonly List<float> _edges = new List<float>();
    private readonly List<Vector2> _spans = new List<Vector2>();
    private readonly List<Rect> _quads = new List<Rect>();
    private readonly List<Rect> _clipped = new List<Rect>();

    public ScenarioVeil()
    {
        // Полностью пропускает клики — сквозь занавес нажимаются окна и кнопки под ним
        pickingMode = PickingMode.Ignore;
        // Тянется на весь родительский контейнер (position:absolute по всем сторонам)
        style.position = Position.Absolute;
        style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;
        generateVisualContent += OnGenerateVisualContent;
    }

    public void SetHoles(List<Rect> worldRects)
    {
        _holes.Clear();
        // Passing null or an empty list clears the holes, so the next repaint covers the whole
        // area.
        if (worldRects != null) _holes.AddRange(worldRects);
        MarkDirtyRepaint();
    }

    private void OnGenerateVisualContent(MeshGenerationContext mgc)
    {
        var wb = worldBound;
        // Nothing is drawn until layout has given the element a real size.
        if (wb.width < 1f || wb.height < 1f) return;
        var localFull = new Rect(0f, 0f, wb.width, wb.height);

        // Full minus union of holes = набор непересекающихся прямоугольников (квадов)
        _quads.Clear();
        BuildQuads(localFull, wb.position, _quads);
        if (_quads.Count == 0) return;

        Color32 col = veilColor;
        // Each quad needs four corner vertices and six indices, which make two triangles.
        var mwd = mgc.Allocate(_quads.Count * 4, _quads.Count * 6);
        for (int i = 0; i < _quads.Count; i++)
        {
            var r = _quads[i];
            mwd.SetNextVertex(new Vertex { position = new Vector3(r.xMin, r.yMin, Vertex.nearZ), tint = col });
            mwd.SetNextVertex(new Vertex { position = new Vector3(r.xMax, r.yMin, Vertex.nearZ), tint = col });
            mwd.SetNextVertex(new Vertex { position = new Vector3(r.xMax, r.yMax, Vertex.nearZ), tint = col });
            mwd.SetNextVertex(new Vertex { position = new Vector3(r.xMin, r.yMax, Vertex.nearZ), tint = col });
            // The triangles are corners 0-1-2 and 0-2-3 of this quad, offset by the quad's first
            // vertex index.
            ushort b = (ushort)(i * 4);
            mwd.SetNextIndex(b);
            mwd.SetNextIndex((ushort)(b + 1));
            mwd.SetNextIndex((ushort)(b + 2));
            mwd.SetNextIndex(b);
            mwd.SetNextIndex((ushort)(b + 2));
            mwd.SetNextIndex((ushort)(b + 3));
        }
    }

    // Горизонтальные полосы по дырам + вычитание X-интервалов в пересекающихся полосах
    private void BuildQuads(Rect full, Vector2 worldOrigin, List<Rect> outQuads)
    {
        var clipped = _clipped;
        clipped.Clear();
        for (int i = 0; i < _holes.Count; i++)
        {
            var h = _holes[i];
            if (h.width <= 0f || h.height <= 0f) continue;
            // Holes arrive in world space, so the element's world origin is subtracted before
            // clipping them to the local area.
            var lh = new Rect(h.x - worldOrigin.x, h.y - worldOrigin.y, h.width, h.height);
            float ix0 = Mathf.Max(lh.xMin, full.xMin), ix1 = Mathf.Min(lh.xMax, full.xMax);
            float iy0 = Mathf.Max(lh.yMin, full.yMin), iy1 = Mathf.Min(lh.yMax, full.yMax);
            // Overlaps half a unit wide or narrower are treated as no hole.
            if (ix1 - ix0 <= 0.5f || iy1 - iy0 <= 0.5f) continue;
            clipped.Add(Rect.MinMaxRect(ix0, iy0, ix1, iy1));
        }
        if (clipped.Count == 0) { outQuads.Add(full); return; }

        // Every hole's top and bottom, plus the area's bounds, become band edges. Within a band,
        // each hole either spans its full height or misses it entirely.
        _edges.Clear();
        _edges.Add(full.yMin);
        _edges.Add(full.yMax);
        for (int i = 0; i < clipped.Count; i++)
        {
            _edges.Add(clipped[i].yMin);
            _edges.Add(clipped[i].yMax);
        }
        _edges.Sort();

        for (int s = 0; s < _edges.Count - 1; s++)
        {
            float y0 = _edges[s], y1 = _edges[s + 1];
            // Duplicate or near-equal edges make bands too thin to draw, so those bands are
            // skipped.
            if (y1 - y0 <= 0.5f) continue;

            _spans.Clear();
            for (int i = 0; i < clipped.Count; i++)
            {
                var h = clipped[i];
                if (h.yMin <= y0 + 0.01f && h.yMax >= y1 - 0.01f)
                    _spans.Add(new Vector2(h.xMin, h.xMax));
            }
            if (_spans.Count == 0)
            {
                outQuads.Add(Rect.MinMaxRect(full.xMin, y0, full.xMax, y1));
                continue;
            }
            // Example for a width of 100 with spans (10,30) and (20,50): the gap 0–10 is emitted
            // and the cursor moves to 30. The second span starts before the cursor, so overlapping
            // holes merge and the cursor moves to 50. Finally, the gap 50–100 is emitted.
            _spans.Sort((p, q) => p.x.CompareTo(q.x));
            float cursor = full.xMin;
            for (int i = 0; i < _spans.Count; i++)
            {
                float sx = _spans[i].x, ex = _spans[i].y;
                if (sx > cursor + 0.5f)
                    outQuads.Add(Rect.MinMaxRect(cursor, y0, sx, y1));
                if (ex > cursor) cursor = ex;
            }
            if (full.xMax > cursor + 0.5f)
                outQuads.Add(Rect.MinMaxRect(cursor, y0, full.xMax, y1));
        }
    }
}
