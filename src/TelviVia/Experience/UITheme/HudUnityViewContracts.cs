/*
 * Declares the vitals and control-tips view contracts. Vitals take health as an int and sprint,
 * damage and battery fill as floats. Control tips are indexed lines, and LineRows returns an int
 * for a single line.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme;

public interface IHudVitalsView
{
    void SetHealth(int hp);
    void SetSprint(float fill);
    void SetDamage(float missing);
    void SetWeight(string text);
    void SetBattery(bool shown, float fill, string pct);
    void SetUtility(bool shown, Sprite icon);
    void SetMic(bool on);
    float Play(HudMotionCue cue);
}

public interface IHudControlTipsView
{
    void SetLine(int index, string text, float alpha, bool active);
    void SetCursor(bool visible, Vector2 point, float hold, string text);
    int LineRows(int index);
}
