// Stand-in for UnityEngine.UI and UnityEngine.EventSystems: only the types and members that src/
// calls.
namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : EventSystems.UIBehaviour
    {
        public Canvas canvas => GetComponentInParent<Canvas>();
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public partial class Image : Graphic
    {
        public Sprite sprite { get; set; }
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
    }

    public partial class Mask : EventSystems.UIBehaviour
    {
    }

    public partial class VerticalLayoutGroup : EventSystems.UIBehaviour
    {
    }
}
