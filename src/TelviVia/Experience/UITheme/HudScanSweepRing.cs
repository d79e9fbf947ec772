/*
 * Builds a soft-edged ring as one Unity UI mesh around the centre of the graphic's rect, in the
 * graphic's colour. The three size properties clamp their input and mark the vertices dirty;
 * OnPopulateMesh then rebuilds every vertex from them, reading a unit-circle table shared by all
 * instances.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    // A feathered ring drawn as a single mesh. Each segment has four
    // vertices across the stroke: transparent at the inner edge, the ring
    // colour across the body, transparent again at the outer edge. The fade
    // rides each vertex colour, so the ring needs no extra texture.
    internal sealed class HudScanSweepRing : MaskableGraphic
    {
        /// <summary>
        /// 129 samples of four vertices give 516 vertices and 768 triangles per rebuild.
        /// </summary>
        const int Segments = 128;

        static readonly Vector2[] Circle = UnitCircle();

        float _radius;
        float _thickness;
        float _feather;

        internal float Radius
        {
            get => _radius;
            set => Write(ref _radius, value);
        }

        internal float Thickness
        {
            get => _thickness;
            set => Write(ref _thickness, value);
        }

        internal float Feather
        {
            get => _feather;
            set => Write(ref _feather, value);
        }

        public override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_radius <= 0f || _thickness <= 0f)
                return;

            float half = _thickness * 0.5f;
            // The fade is half the feather, capped at half the thickness, and straddles each
            // stroke edge: radius 50, thickness 10 and feather 4 give radii 43, 47, 53 and 57, and
            // a feather of 10 or more leaves no solid body.
            float fade = Mathf.Min(_feather, _thickness) * 0.5f;
            // Floored at zero, so a stroke wider than the radius folds its inner edge onto the
            // centre.
            float innerOpaque = Mathf.Max(0f, _radius - half - fade);
            float innerClear = Mathf.Max(0f, _radius - half + fade);
            float outerClear = _radius + half - fade;
            float outerOpaque = _radius + half + fade;
            Vector2 center = rectTransform.rect.center;

            Color32 lit = color;
            // Same rgb with zero alpha, so only opacity changes across the fade bands.
            Color32 clear = new Color32(lit.r, lit.g, lit.b, 0);

            int baseVertex = vh.currentVertCount;
            for (int i = 0; i <= Segments; i++)
            {
                Vector2 u = Circle[i];
                vh.AddVert(new Vector3(center.x + u.x * innerOpaque, center.y + u.y * innerOpaque, 0), clear, Vector4.zero);
                vh.AddVert(new Vector3(center.x + u.x * innerClear, center.y + u.y * innerClear, 0), lit, Vector4.zero);
                vh.AddVert(new Vector3(center.x + u.x * outerClear, center.y + u.y * outerClear, 0), lit, Vector4.zero);
                vh.AddVert(new Vector3(center.x + u.x * outerOpaque, center.y + u.y * outerOpaque, 0), clear, Vector4.zero);
            }

            for (int i = 0; i < Segments; i++)
            {
                // a is this sample's innermost vertex and b its match on the next sample; each of
                // the three bands between neighbouring radii becomes two triangles.
                int a = baseVertex + i * 4;
                int b = a + 4;
                for (int band = 0; band < 3; band++)
                {
                    vh.AddTriangle(a + band, b + band, b + band + 1);
                    vh.AddTriangle(a + band, b + band + 1, a + band + 1);
                }
            }
        }

        void Write(ref float field, float value)
        {
            // Negatives and NaN become zero, and an unchanged value skips the rebuild.
            value = value > 0f ? value : 0f;
            if (value == field) return;
            field = value;
            SetVerticesDirty();
        }

        static Vector2[] UnitCircle()
        {
            var u = new Vector2[Segments + 1];
            const float step = 2f * Mathf.PI / Segments;
            // Computed once for the type, so rebuilding the mesh never calls
            // trigonometry. The last sample repeats the first to close the ring.
            for (int i = 0; i < Segments; i++)
            {
                float a = i * step;
                // Sample 0 sits at the top, (0, 1), and the samples run clockwise from there.
                u[i] = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
            }
            u[Segments] = u[0];
            return u;
        }
    }
}
