/*
 * Declares the view contracts for the chat, clock, hotbar and loading HUD surfaces. The clock,
 * hotbar and loading views also play motion cues through Play, which returns a float. The chat and
 * clock views take a separate alpha setter, and the clock takes a float heading.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    public interface IHudChatView
    {
        void SetLog(string text);
        /// <summary>
        /// Hint text and its shown flag are set in one call, and the same holds for input text.
        /// </summary>
        void SetHint(string text, bool shown);
        void SetInput(string text, bool shown);
        void SetAlpha(float alpha);
    }

    public interface IHudClockView
    {
        void SetVisible(bool animatorVisible);
        void SetAlpha(float alpha);
        void SetTime(string text);
        void SetShipLeaving(bool shown);
        void SetHeading(float uv);
        float Play(HudMotionCue cue);
    }

    public interface IHudHotbarView
    {
        void SetSlotCount(int unlocked);
        void SetSlot(int index, Sprite icon, bool selected);
        void SetHandsFull(bool full);
        float Play(HudMotionCue cue);
    }

    public interface IHudLoadingView
    {
        void SetStatus(string text);
        void SetHint(string text);
        void SetMoon(string text);
        void SetWeather(string text);
        float Play(HudMotionCue cue);
    }
}
