using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Hotbar view contract: how many slots are unlocked, each slot's icon and selection, a
    /// hands-full state and cue playback.
    /// </summary>
    public interface IHudHotbarView
    {
        void SetSlotCount(int unlocked);
        void SetSlot(int index, Sprite icon, bool selected);
        void SetHandsFull(bool full);
        float Play(HudMotionCue cue);
    }
}
