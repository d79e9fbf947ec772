/*
 * Vitals view contract: health in whole points, sprint and damage fills, weight text, battery fill
 * with percentage text, a utility icon, microphone state and cue playback.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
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
}
