/*
 * The rows view posts pickup items by read-only reference and can clear them. It takes a lane
 * object and reads its anchors through out parameters.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    // What the row renderer reads from the owner: the floor and ceiling anchors of its lane.
    internal interface IHudPickupLane
    {
        void Read(out RectTransform floor, out RectTransform ceiling);
    }

    internal interface IHudPickupRowsView
    {
        void Post(in HudPickupRowItem item);
        void Clear();
        void SetLane(IHudPickupLane lane);
    }
}
