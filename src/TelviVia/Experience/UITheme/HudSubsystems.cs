/*
 * Declares the check states and the contract card source and view. Through IHudSurfaceSource the
 * source raises Changed beside exposing its current state. The view sets objectives by index, each
 * with a check state and an active flag, and exposes a preferred height and a belt dock.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    public enum HudCheckState { Open, Done, Failed }

    public interface IHudContractCardSource : IHudSurfaceSource
    {
        HudContractCardState Current { get; }
    }

    public interface IHudContractCardView
    {
        void SetTitle(string text, Sprite icon);
        void SetObjective(int index, string text, HudCheckState state, bool active);
        void SetSide(string text, HudCheckState state, bool active);
        void SetFault(string text, bool active);
        void SetResult(string text, bool active);
        float PreferredHeight { get; }
        RectTransform BeltDock { get; }
        void SetBeltShown(bool shown);
        void PlayIntro();
        void PlayHide();
    }
}
