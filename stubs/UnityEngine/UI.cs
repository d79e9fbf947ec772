// Stand-in for UnityEngine.UI and UnityEngine.EventSystems: only the types and members that src/
// calls.
namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine
{
    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public partial struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }
}

namespace UnityEngine.UI
{
    using System.Collections.Generic;

    public abstract partial class Graphic : EventSystems.UIBehaviour
    {
        public Canvas canvas => GetComponentInParent<Canvas>();
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public abstract partial class MaskableGraphic : Graphic
    {
        public virtual void OnPopulateMesh(VertexHelper vh)
        {
        }

        /// <summary>
        /// Does nothing here, whereas in Unity it schedules a mesh rebuild that calls
        /// OnPopulateMesh.
        /// </summary>
        public virtual void SetVerticesDirty()
        {
        }
    }

    /// <summary>Collects the vertices and triangles a graphic fills its mesh with.</summary>
    public partial class VertexHelper
    {
        public List<UIVertex> Vertices { get; } = new List<UIVertex>();
        public List<int> Indices { get; } = new List<int>();
        public int currentVertCount => Vertices.Count;

        public void Clear()
        {
            Vertices.Clear();
            Indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => Vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });

        public void AddVert(UIVertex v) => Vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2) => Indices.AddRange(new[] { idx0, idx1, idx2 });
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : EventSystems.UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public float spacing { get; set; }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public partial class ContentSizeFitter : EventSystems.UIBehaviour
    {
    }

    public partial class RectMask2D : EventSystems.UIBehaviour
    {
    }

    public static partial class LayoutRebuilder
    {
        // Layout groups place their children when the canvas next updates; this stand-in lays out nothing.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }

    public partial class Image : Graphic
    {
        public Sprite sprite { get; set; }
        /// <summary>
        /// Stored as given, while Unity's setter clamps fillAmount to the range 0 to 1.
        /// </summary>
        public float fillAmount { get; set; } = 1f;
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }

        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled,
        }

        public enum FillMethod
        {
            Horizontal,
            Vertical,
            Radial90,
            Radial180,
            Radial360,
        }
    }

    public partial class RawImage : Graphic
    {
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public partial class Mask : EventSystems.UIBehaviour
    {
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}
