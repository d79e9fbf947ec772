/*
 * Fades out six HUD elements for a named holder and brings them back when that holder releases.
 * Hold finds each element's CanvasGroup and registers a suppression for the holder with
 * HudSuppressionRegistry. Release and IsHeld work by holder name, so holds from different holders
 * are tracked apart.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    public static class StationHudHold
    {
        /// <summary>
        /// Default fade for Hold and Release; ReleaseNow passes 0 to restore at once.
        /// </summary>
        public const float FadeSeconds = 0.18f;

        public static void Hold(string holder)
        {
            Hold(HUDManager.Instance, holder, FadeSeconds);
        }

        public static void Release(string holder)
        {
            Release(holder, FadeSeconds);
        }

        public static void ReleaseNow(string holder)
        {
            Release(holder, 0f);
        }

        public static bool IsHeld(string holder)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null || string.IsNullOrEmpty(holder)) return false;
            // A missing HUD or an empty holder reads as not held; otherwise the result is true as
            // soon as any one of the six elements is held by this holder.
            return IsElementHeld(hud.Inventory, holder)
                || IsElementHeld(hud.Chat, holder)
                || IsElementHeld(hud.PlayerInfo, holder)
                || IsElementHeld(hud.InstabilityCounter, holder)
                || IsElementHeld(hud.Clock, holder)
                || IsElementHeld(hud.Compass, holder);
        }

        internal static void Hold(HUDManager hud, string holder, float fadeSeconds)
        {
            if (hud == null || string.IsNullOrEmpty(holder)) return;
            HoldElement(hud.Inventory, holder, fadeSeconds);
            HoldElement(hud.Chat, holder, fadeSeconds);
            HoldElement(hud.PlayerInfo, holder, fadeSeconds);
            HoldElement(hud.InstabilityCounter, holder, fadeSeconds);
            HoldElement(hud.Clock, holder, fadeSeconds);
            HoldElement(hud.Compass, holder, fadeSeconds);
        }

        internal static void Release(string holder, float fadeSeconds)
        {
            // Release never looks at HUDManager.Instance; it hands the holder straight to the
            // registry's ReleaseAll.
            if (string.IsNullOrEmpty(holder)) return;
            HudSuppressionRegistry.ReleaseAll(holder, fadeSeconds);
        }

        private static void HoldElement(HUDElement element, string holder, float fadeSeconds)
        {
            // Elements that are absent or have no CanvasGroup are skipped, so they are never held
            // and IsElementHeld reports them as not held.
            if (element == null) return;
            CanvasGroup group = element.canvasGroup;
            if (group == null) return;
            HudSuppressionRegistry.Suppress(group, holder, element, fadeSeconds);
        }

        private static bool IsElementHeld(HUDElement element, string holder)
        {
            if (element == null) return false;
            CanvasGroup group = element.canvasGroup;
            return group != null && HudSuppressionRegistry.IsHeldBy(group, holder);
        }
    }
}
