/*
 * Renders a multi-series line graph as UI mesh geometry. SetData stores the lines, horizontal
 * spacing and top value, then marks vertices dirty so Unity's UI rebuild calls OnPopulateMesh.
 * That method scales each value so yMax reaches the rect's top edge and passes each pair of
 * neighbouring points to DrawSegment, which adds one thick quad.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace Aoiti.UI{
    public class StatGraphRenderer : MaskableGraphic
    {
        [SerializeField] private float thickness = 2f;
        private List<GraphLine> _linesToDraw = new List<GraphLine>();
        
        private float _xSpacing;
        private float _yMax;

        /// <summary>
        /// One series: a color plus values plotted at x = index × spacing.
        /// </summary>
        public struct GraphLine
        {
            public Color color;
            public List<float> values;
        }

        public void SetData(List<GraphLine> lines, float xSpacing, float yMax)
        {
            _linesToDraw = lines;
            _xSpacing = xSpacing;
            _yMax = yMax;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            if (_linesToDraw == null || _linesToDraw.Count == 0) return;

            float graphHeight = rectTransform.rect.height;
            Vector2 pivotOffset = new Vector2(rectTransform.rect.width * rectTransform.pivot.x, rectTransform.rect.height * rectTransform.pivot.y);
            // This is the rect's bottom-left corner in local space: a 200×100 rect with pivot
            // (0.5,0.5) gives origin (-100,-50).
            Vector2 origin = -pivotOffset;

            foreach (var line in _linesToDraw)
            {
                // Drawing a segment needs two points, so null or single-value series are skipped.
                if (line.values == null || line.values.Count < 2) continue;

                for (int i = 0; i < line.values.Count - 1; i++)
                {
                    float val1 = line.values[i];
                    float val2 = line.values[i + 1];

                    // With yMax 10 and a height of 100, a value of 5 lands 50 units above the
                    // origin.
                    float y1 = (val1 / _yMax) * graphHeight;
                    float y2 = (val2 / _yMax) * graphHeight;

                    float x1 = i * _xSpacing;
                    float x2 = (i + 1) * _xSpacing;

                    Vector2 start = origin + new Vector2(x1, y1);
                    Vector2 end = origin + new Vector2(x2, y2);

                    DrawSegment(vh, start, end, line.color);
                }
            }
        }

        private void DrawSegment(VertexHelper vh, Vector2 start, Vector2 end, Color color)
        {
            Vector2 direction = (end - start).normalized;
            // This perpendicular is half the thickness, so the quad spans the full thickness
            // centred on the segment.
            Vector2 normal = new Vector2(-direction.y, direction.x) * thickness * 0.5f;

            UIVertex vert = UIVertex.simpleVert;
            vert.color = color;

            vert.position = start - normal;
            vh.AddVert(vert);

            vert.position = start + normal;
            vh.AddVert(vert);

            vert.position = end + normal;
            vh.AddVert(vert);

            vert.position = end - normal;
            vh.AddVert(vert);

            int vertCount = vh.currentVertCount;
            // The last four vertices (start-, start+, end+, end-) are split into two triangles
            // that share the start-/end+ diagonal.
            vh.AddTriangle(vertCount - 4, vertCount - 3, vertCount - 2);
            vh.AddTriangle(vertCount - 2, vertCount - 1, vertCount - 4);
        }
    }
}
