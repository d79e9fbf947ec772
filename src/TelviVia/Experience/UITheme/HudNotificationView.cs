using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Notification cards live in three lanes and are addressed by lane and index. A card's header,
    /// body, warning flag and activity are set together. Show, hide and warning playback each
    /// return a float, and a whole lane's alpha can be set.
    /// </summary>
    public enum HudNotificationLane
    {
        Tip,
        Global,
        Status
    }

    public interface IHudNotificationView
    {
        void SetCard(HudNotificationLane lane, int index, string header, string body, bool warning, bool active);
        float PlayShow(HudNotificationLane lane, int index);
        float PlayHide(HudNotificationLane lane, int index);
        float PlayWarning(HudNotificationLane lane, int index);
        void SetLaneAlpha(HudNotificationLane lane, float alpha);
    }
}
