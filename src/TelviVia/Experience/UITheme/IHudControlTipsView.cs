using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Control tip lines are set by index with text, alpha and activity, and a cursor hint is
    /// placed at a point with a hold value. LineRows reports how many rows a line takes.
    /// </summary>
    public interface IHudControlTipsView
    {
        void SetLine(int index, string text, float alpha, bool active);
        void SetCursor(bool visible, Vector2 point, float hold, string text);
        int LineRows(int index);
    }
}
