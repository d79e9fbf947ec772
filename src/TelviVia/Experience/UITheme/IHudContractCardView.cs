/*
 * View contract for the contract card. The caller pushes a title, numbered objectives with check
 * states, and a side line that can be revealed a set number of characters at a time. It also
 * pushes fault and result lines, belt visibility and intro or hide playback. The view reports its
 * preferred height, whether that height is provisional, and a dock transform for the belt.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    public interface IHudContractCardView
    {
        void SetTitle(string text, Sprite icon);
        void SetObjective(int index, string text, HudCheckState state, bool active);
        void SetSide(string text, HudCheckState state, bool active);
        void SetSideVisibleCharacters(int count);
        void SetFault(string text, bool active);
        void SetResult(string text, bool active);
        float PreferredHeight { get; }
        bool HeightIsProvisional { get; }
        RectTransform BeltDock { get; }
        void SetBeltShown(bool shown);
        void PlayIntro();
        void PlayHide();
    }
}
