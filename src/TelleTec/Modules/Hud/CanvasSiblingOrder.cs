/*
 * Moves a transform to sit immediately before or after an anchor among its siblings, or to the
 * end, touching the hierarchy only when the position would actually change.
 */
using UnityEngine;

namespace TelleTec.Modules.Hud
{
    internal static class CanvasSiblingOrder
    {
        internal static void PlaceBelow(Transform node, Transform anchor)
        {
            int anchorIndex = anchor.GetSiblingIndex();
            int nodeIndex = node.GetSiblingIndex();
            if (nodeIndex == anchorIndex - 1)
            {
                return;
            }
            // SetSiblingIndex shifts indices after removal. With the node at 2 and the anchor at
            // 5, moving to 4 leaves the anchor at 5 and the node just before it. With the node at
            // 7, the node takes 5 and pushes the anchor to 6.
            node.SetSiblingIndex(nodeIndex < anchorIndex ? anchorIndex - 1 : anchorIndex);
        }

        internal static void PlaceAbove(Transform node, Transform anchor)
        {
            int anchorIndex = anchor.GetSiblingIndex();
            int nodeIndex = node.GetSiblingIndex();
            if (nodeIndex == anchorIndex + 1)
            {
                return;
            }
            node.SetSiblingIndex(nodeIndex < anchorIndex ? anchorIndex : anchorIndex + 1);
        }

        internal static void PlaceLast(Transform node)
        {
            Transform parent = node.parent;
            if (parent != null && node.GetSiblingIndex() != parent.childCount - 1)
            {
                node.SetAsLastSibling();
            }
        }
    }

}
