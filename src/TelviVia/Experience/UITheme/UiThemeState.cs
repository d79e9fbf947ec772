/*
 * Holds the published colour preset and the requested and active HUD theme packages, and derives
 * everything else from them on each read. CurrentPreset is the stored preset only while the active
 * package is Vanilla; otherwise it is Default, and the palette, colour properties and skin all
 * follow from that rule. ResolveHudTheme and Publish take a snapshot of the derived values, change
 * the state, compare, and raise SkinChanged and ThemeChanged only for what moved. The exception is
 * Publish, which always raises ThemeChanged.
 */
using System;

namespace TelviVia.Experience.UITheme
{
    public static class UiThemeState
    {
        /// <summary>
        /// The stored preset is kept even while another package is active, so it comes back through
        /// CurrentPreset once Vanilla is active again.
        /// </summary>
        private static HudColorPreset _preset;
        private static HudTheme _requestedHudTheme;
        private static HudTheme _activeHudTheme;

        public static event Action<HudColorPreset> ThemeChanged;
        public static event Action<HudTheme> SkinChanged;
        /// <summary>True once an owner has announced the saved selection.</summary>
        public static bool IsPublished { get; private set; }

        /// <summary>The selected package.</summary>
        public static HudTheme RequestedHudTheme => _requestedHudTheme;

        /// <summary>The resolved package.</summary>
        public static HudTheme CurrentHudTheme => HudThemes.Followed(_activeHudTheme);
        /// <summary>
        /// Built afresh on each read from the current theme and preset.
        /// </summary>
        public static UiSkin Skin => UiSkin.For(CurrentHudTheme, CurrentPreset);

        public static HudColorPreset RequestedPreset => _preset;

        /// <summary>
        /// The published color preset while the base package is active;
        /// otherwise the default preset.
        /// </summary>
        public static HudColorPreset CurrentPreset => PresetApplies ? _preset : HudColorPreset.Default;

        internal static bool PresetApplies => _activeHudTheme == HudTheme.Vanilla;

        /// <summary>
        /// Which family the CURRENT preset maps to, on every read. This is a
        /// closed 1:1 mapping, deliberately not a stored field.
        /// </summary>
        public static UiColorTheme CurrentTheme => ThemeForPreset(CurrentPreset);
        /// <summary>
        /// Looked up on every read, so each colour property below re-resolves the palette from the
        /// current preset.
        /// </summary>
        public static UiPalette Palette => UiPalette.For(CurrentTheme);
        public static bool GreenMode => CurrentTheme == UiColorTheme.Green;
        public static bool BlueMode => CurrentTheme == UiColorTheme.Blue;
        public static UnityEngine.Color Accent => Palette.Accent;
        public static UnityEngine.Color Dim => Palette.Dim;
        public static UnityEngine.Color Faint => Palette.Faint;
        public static UnityEngine.Color Panel => Palette.Panel;
        public static UnityEngine.Color Backplate => Palette.Backplate;
        public static UnityEngine.Color Border => Palette.Border;
        public static UnityEngine.Color White => Palette.White;
        public static UnityEngine.Color Muted => Palette.Muted;
        public static UnityEngine.Color Warning => Palette.Warning;
        public static UnityEngine.Color Danger => Palette.Danger;
        public static UnityEngine.Color Secondary => Palette.Secondary;
        public static UnityEngine.Color Ink => Palette.Ink;
        public static string AccentHex => Palette.AccentHex;
        public static string DimHex => Palette.DimHex;
        public static string WhiteHex => Palette.WhiteHex;

        /// <summary>
        /// Publish the package selection. The request is kept as given while
        /// the active package is resolved from it.
        /// </summary>
        public static void PublishHudTheme(HudTheme theme)
        {
            _requestedHudTheme = HudThemes.Normalize(theme);
            ResolveHudTheme(availableChanged: false);
        }

        internal static void ResolveHudTheme(bool availableChanged)
        {
            // The resolved package can differ from the request. ResolveActive's result joins
            // themeChanged in deciding whether ownership and package listeners are told.
            HudTheme resolved = HudThemePackages.ActiveFor(_requestedHudTheme);
            bool ownerChanged = HudThemePackages.ResolveActive(resolved);
            bool themeChanged = resolved != _activeHudTheme;
            // Both snapshots must be taken before _activeHudTheme is assigned, because
            // CurrentHudTheme and CurrentPreset derive from it.
            HudTheme previousSkinTheme = CurrentHudTheme;
            HudColorPreset previousPreset = CurrentPreset;
            _activeHudTheme = resolved;
            // Ownership hears about the change before any skin or theme reader runs.
            if (themeChanged | ownerChanged)
                HudSurfaceOwnership.OnThemeChanged(resolved);
            HudTheme currentSkinTheme = CurrentHudTheme;
            HudColorPreset currentPreset = CurrentPreset;
            // Example: Blue is stored and the active package moves from Vanilla to another one.
            // CurrentPreset drops from Blue to Default, so SkinChanged fires first and then
            // ThemeChanged(Default).
            if (currentSkinTheme != previousSkinTheme || currentPreset != previousPreset)
                RaiseSkinChanged(currentSkinTheme);
            if (currentPreset != previousPreset)
                RaiseThemeChanged(currentPreset);
            // availableChanged lets a caller force the package Changed event even when neither the
            // theme nor the owner moved.
            if (availableChanged || themeChanged || ownerChanged)
                HudThemePackages.RaiseChanged();
        }

        /// <summary>
        /// Publish the selection. ThemeChanged always fires, even when the
        /// preset did not move.
        /// </summary>
        public static void Publish(HudColorPreset preset)
        {
            // Set before the events, so handlers already see IsPublished as true.
            IsPublished = true;
            HudColorPreset previousPreset = CurrentPreset;
            // While a non-Vanilla package is active, CurrentPreset is Default both before and
            // after. The new preset is stored silently, and only ThemeChanged(Default) fires.
            _preset = HudColorPresets.Normalize(preset);
            HudColorPreset currentPreset = CurrentPreset;
            RaiseThemeChanged(currentPreset);
            // SkinChanged additionally needs the current skin to follow colour presets.
            if (currentPreset != previousPreset && Skin.FollowsColorPreset)
                RaiseSkinChanged(CurrentHudTheme);
        }

        /// <summary>
        /// Re-announce the unchanged selection so every reader re-resolves it.
        /// </summary>
        internal static void Republish()
        {
            // Unlike Publish, this never raises SkinChanged.
            RaiseThemeChanged(CurrentPreset);
        }

        private static void RaiseThemeChanged(HudColorPreset published)
        {
            Action<HudColorPreset> handlers = ThemeChanged;
            if (handlers != null)
            {
                // Isolate each reader so one failure does not stop the others.
                foreach (Delegate handler in handlers.GetInvocationList())
                {
                    try
                    {
                        ((Action<HudColorPreset>)handler)(published);
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogWarning(
                            "[TelleTec] UI theme reader failed: " + e.Message);
                    }
                }
            }
        }

        private static void RaiseSkinChanged(HudTheme theme)
        {
            // Same per-handler isolation as RaiseThemeChanged, with its own warning text.
            Action<HudTheme> handlers = SkinChanged;
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { ((Action<HudTheme>)handler)(theme); }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning(
                        "[TelleTec] UI skin reader failed: " + e.Message);
                }
            }
        }

        /// <summary>Return to the unpublished state. Test suite only.</summary>
        public static void ResetForTests()
        {
            IsPublished = false;
            _preset = HudColorPreset.Default;
            _requestedHudTheme = HudTheme.Vanilla;
            // Subscribers are dropped before the resolve, so it notifies no ThemeChanged or
            // SkinChanged reader, though ownership and package listeners may still be told.
            ThemeChanged = null;
            SkinChanged = null;
            ResolveHudTheme(availableChanged: false);
        }

        internal static UiColorTheme ThemeForPreset(HudColorPreset preset)
        {
            // Default and any unmatched preset map to Vanilla.
            return preset switch
            {
                HudColorPreset.Blue => UiColorTheme.Blue,
                HudColorPreset.Green => UiColorTheme.Green,
                HudColorPreset.Signal => UiColorTheme.Signal,
                HudColorPreset.Mint => UiColorTheme.Mint,
                _ => UiColorTheme.Vanilla
            };
        }
    }
}
