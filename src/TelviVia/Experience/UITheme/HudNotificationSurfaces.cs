/*
 * Declares the view contract for notification cards, which are addressed by a lane and an index
 * within that lane, and the view contract for a planet card. Each play method returns a float, and
 * a whole lane's alpha is set in one call.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    public enum HudNotificationLane { Tip, Global, Status }

    public interface IHudNotificationView
    {
        void SetCard(HudNotificationLane lane, int index, string header, string body,
            bool warning, bool active);
        float PlayShow(HudNotificationLane lane, int index);
        float PlayHide(HudNotificationLane lane, int index);
        float PlayWarning(HudNotificationLane lane, int index);
        void SetLaneAlpha(HudNotificationLane lane, float alpha);
    }

    public interface IHudPlanetCardView
    {
        void SetHeader(string label, string name);
        void SetSummary(string text);
        void SetRisk(string label, string value);
        float Play(HudMotionCue cue);
    }
}
