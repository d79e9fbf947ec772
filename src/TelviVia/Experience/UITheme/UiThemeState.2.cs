using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// The HUD theme channel: holds the requested theme and color preset, resolves the theme
    /// against the package registry, and publishes the resulting skin and palette.
    /// </summary>
    public static class UiThemeState
    {
        private static HudColorPreset _preset;
        private static HudTheme _requestedHudTheme;
        private static HudTheme _hudTheme;

        /// <summary>
        /// Raised with the effective preset whenever a preset is published, republished, or the
        /// effective preset changes with the theme.
        /// </summary>
        public static event Action<HudColorPreset> ThemeChanged;

        /// <summary>Raised after the resolved skin changes.</summary>
        public static event Action<HudTheme> SkinChanged;

        /// <summary>
        /// The user's latest request. Finding the theme to be unavailable never mutates this value.
        /// </summary>
        public static HudTheme RequestedHudTheme => _requestedHudTheme;

        /// <summary>
        /// The theme whose skin and package resources are presented right now. An unavailable theme
        /// silently resolves to vanilla while preserving <see cref="RequestedHudTheme"/>.
        /// </summary>
        public static HudTheme CurrentHudTheme => _hudTheme;

        /// <summary>The skin for the current theme and preset.</summary>
        public static UiSkin Skin => UiSkin.For(_hudTheme, CurrentPreset);

        /// <summary>The setting's latest request.</summary>
        public static HudColorPreset RequestedPreset => _preset;

        /// <summary>
        /// The preset in force now. Vanilla returns the requested preset; any other theme returns
        /// Default.
        /// </summary>
        public static HudColorPreset CurrentPreset => EffectivePreset(_hudTheme);

        /// <summary>Whether a preset has been published instead of relying on the uninitialized state.</summary>
        public static bool IsPublished { get; private set; }

        /// <summary>The resolved channel selector; repaint code reads <see cref="Palette"/> for colors.</summary>
        public static UiColorTheme CurrentTheme => ThemeForPreset(CurrentPreset);

        /// <summary>The resolved color ramp, recomputed per read since the preset can swap while the game runs.</summary>
        public static UiPalette Palette => UiPalette.For(CurrentTheme);

        public static bool OrangeMode => CurrentTheme == UiColorTheme.Orange;

        public static bool GreenMode => CurrentTheme == UiColorTheme.Green;

        public static bool BlueMode => CurrentTheme == UiColorTheme.Blue;

        public static Color Accent => Palette.Accent;
        public static Color Dim => Palette.Dim;
        public static Color Faint => Palette.Faint;
        public static Color Panel => Palette.Panel;
        public static Color White => Palette.White;
        public static Color Muted => Palette.Muted;
        public static Color Warning => Palette.Warning;
        public static Color Danger => Palette.Danger;
        public static string AccentHex => Palette.AccentHex;
        public static string DimHex => Palette.DimHex;
        public static string WhiteHex => Palette.WhiteHex;

        /// <summary>
        /// Publishes the user's latest theme request and resolves it against the package registry.
        /// An unavailable theme keeps the request and uses the vanilla skin.
        /// </summary>
        public static void PublishHudTheme(HudTheme theme)
        {
            _requestedHudTheme = HudThemes.Normalize(theme);
            ResolveHudTheme(false);
        }

        internal static void ResolveHudTheme(bool availableChanged)
        {
            var resolved = HudThemePackages.IsAvailable(_requestedHudTheme)
                ? _requestedHudTheme
                : HudTheme.Vanilla;
            bool presetChanged = HudThemePackages.ResolveActive(resolved);

            bool skinChanged = resolved != _hudTheme;
            if (skinChanged)
            {
                bool effectiveChanged = EffectivePreset(resolved) != EffectivePreset(_hudTheme);
                _hudTheme = resolved;

                // Surface ownership switches before the skin signal, so listeners find the new
                // owner in force.
                HudSurfaceOwnership.OnThemeChanged(resolved);

                RaiseSkinChanged(resolved);
                if (effectiveChanged)
                {
                    RaiseThemeChanged(CurrentPreset);
                }
            }

            // After the applier signals: a renderer that repaints on Changed reads a settled theme.
            if (availableChanged | skinChanged | presetChanged)
            {
                HudThemePackages.RaiseChanged();
            }
        }

        /// <summary>
        /// Publishes a new preset. Listeners are raised after assignment so they observe the
        /// preset value that rendering is about to read.
        /// </summary>
        public static void Publish(HudColorPreset preset)
        {
            IsPublished = true;
            var oldPreset = CurrentPreset;
            _preset = (uint)preset > 3u ? HudColorPreset.Default : preset;

            var published = CurrentPreset;
            RaiseThemeChanged(published);
            if (published != oldPreset && Skin.FollowsColorPreset)
            {
                RaiseSkinChanged(_hudTheme);
            }
        }

        // Re-raises ThemeChanged with the current preset so listeners repaint.
        internal static void Republish()
        {
            RaiseThemeChanged(CurrentPreset);
        }

        private static HudColorPreset EffectivePreset(HudTheme theme)
        {
            return theme == HudTheme.Vanilla ? _preset : HudColorPreset.Default;
        }

        private static void RaiseThemeChanged(HudColorPreset published)
        {
            var handlers = ThemeChanged;
            if (handlers == null)
            {
                return;
            }

            foreach (Action<HudColorPreset> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(published);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[TelleTec] UI theme reader failed: {ex.Message}");
                }
            }
        }

        private static void RaiseSkinChanged(HudTheme theme)
        {
            var handlers = SkinChanged;
            if (handlers == null)
            {
                return;
            }

            foreach (Action<HudTheme> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(theme);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[TelleTec] UI skin reader failed: {ex.Message}");
                }
            }
        }

        public static void ResetForTests()
        {
            IsPublished = false;
            _preset = HudColorPreset.Default;
            _requestedHudTheme = HudTheme.Vanilla;
            ThemeChanged = null;
            SkinChanged = null;
            ResolveHudTheme(false);
        }

        internal static UiColorTheme ThemeForPreset(HudColorPreset preset)
        {
            return preset == HudColorPreset.Green ? UiColorTheme.Green
                : preset == HudColorPreset.Blue ? UiColorTheme.Blue
                : UiColorTheme.Orange;
        }
    }
}
