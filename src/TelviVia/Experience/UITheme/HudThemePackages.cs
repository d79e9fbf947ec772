/*
 * Keeps the process-wide registry of visual packages in arrays indexed by HudTheme, plus a
 * per-surface renderer table for whichever package is active. Register, Unregister and Refresh
 * update availability, rebuild the offered list and call UiThemeState.ResolveHudTheme.
 * ResolveActive re-points the active package and refills every renderer. RefreshRenderers asks the
 * active package again and, when any surface changed, notifies HudSurfaceOwnership, then bumps
 * Version and raises Changed. Slots read only Version and RendererFor, and every package callback
 * is guarded so a throwing package counts as unavailable or without a renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelviVia.Experience.UITheme
{
    // Resolves the enum-indexed registry against what is actually installed: a theme whose
    // package is missing or unavailable is not a live choice, and the resolved active
    // package is what keeps that fallback in one place.
    public static class HudThemePackages
    {
        /// <summary>
        /// The shared starting and reset value; it is read-only, so no caller can add to it.
        /// </summary>
        static readonly IReadOnlyList<HudTheme> VanillaOnly = Array.AsReadOnly(new[] { HudTheme.Vanilla });

        static readonly HudThemePackage[] Packages = new HudThemePackage[HudThemes.SlotCount];
        static readonly bool[] Availability = new bool[HudThemes.SlotCount];
        /// <summary>
        /// One entry per HudSurface value; the bound of 29 matches the range check in
        /// HudSurfaceSlot's constructor.
        /// </summary>
        static readonly HudSurfaceRenderer[] Renderers = new HudSurfaceRenderer[29];
        /// <summary>
        /// RebuildAvailable replaces this wholesale and never mutates it, so a reader holding an
        /// older list still sees a consistent snapshot.
        /// </summary>
        static IReadOnlyList<HudTheme> _available = VanillaOnly;
        static HudThemePackage _active;

        // Bumped whenever the renderers change. Read by the binder as one comparison
        // instead of diffing the roster on every pass.
        public static int Version { get; private set; }

        public static event Action Changed;

        // Every theme currently worth offering, Vanilla first.
        public static IReadOnlyList<HudTheme> Available => _available;

        public static HudThemePackage Active => _active;

        public static bool IsAvailable(HudTheme theme)
        {
            if (theme == HudTheme.Vanilla) return true;
            // The unsigned compare rejects negative and too-large values in one test, so an
            // undefined theme reads as unavailable instead of throwing.
            var index = (uint)theme < (uint)Availability.Length && Availability[(int)theme];
            return index;
        }

        // A registered theme that reports itself unavailable resolves to Vanilla rather than
        // staying offered.
        internal static HudTheme ActiveFor(HudTheme requested)
        {
            return IsAvailable(requested) ? requested : HudTheme.Vanilla;
        }

        // Presentation vocabulary only: the package's display name, or the enum name when
        // no package is registered for it.
        public static string DisplayName(HudTheme theme)
        {
            if (theme == HudTheme.Vanilla) return "Vanilla";
            // An out-of-range theme is redirected to the Vanilla slot, which the package
            // constructor keeps empty, so the ?? falls through to the enum name.
            var index = (uint)theme < (uint)Packages.Length ? theme : HudTheme.Vanilla;
            return Packages[(int)index]?.DisplayName ?? theme.ToString();
        }

        // The renderer for one surface under the active package, or null — vanilla owns it.
        // What the binder asks about every surface it looks at.
        public static HudSurfaceRenderer RendererFor(HudSurface surface)
        {
            var index = (uint)surface;
            // An undefined surface value gets null, which HudSurfaceSlot treats as leaving that
            // surface vanilla.
            return index < (uint)Renderers.Length ? Renderers[(int)index] : null;
        }

        public static bool Register(HudThemePackage package)
        {
            if (package == null) return false;

            var index = (int)package.Theme;
            // A theme holds one package; a second package for the same theme is refused, not
            // swapped in.
            if (Packages[index] != null) return false;

            Packages[index] = package;
            // Read from the package rather than assumed.
            var available = ReadAvailability(package);
            Availability[index] = available;
            // Registering an unavailable package leaves the offered list alone, since that package
            // would not appear in it anyway.
            if (available) RebuildAvailable();
            UiThemeState.ResolveHudTheme(available);
            return true;
        }

        public static bool Unregister(HudThemePackage package)
        {
            if (package == null) return false;

            var index = (int)package.Theme;
            // Only the exact registered instance can remove itself; a different package with the
            // same theme returns false.
            if (!ReferenceEquals(Packages[index], package)) return false;

            var wasAvailable = Availability[index];
            Packages[index] = null;
            Availability[index] = false;
            if (wasAvailable) RebuildAvailable();
            UiThemeState.ResolveHudTheme(wasAvailable);
            return true;
        }

        // Called when something other than registration may have changed which
        // packages are available — cheap when nothing did: only a moved
        // availability rebuilds the offered list or re-resolves the active
        // package.
        public static void Refresh()
        {
            var changed = false;
            // Each registered package's IsAvailable is read once per call, which is why that
            // property must be cheap.
            for (var i = 0; i < Packages.Length; i++)
            {
                var package = Packages[i];
                if (package == null) continue;

                var available = ReadAvailability(package);
                if (available == Availability[i]) continue;

                Availability[i] = available;
                changed = true;
            }

            if (!changed) return;

            RebuildAvailable();
            UiThemeState.ResolveHudTheme(true);
        }

        // Re-asks the active package which renderer owns each surface. Called when the
        // package says something a surface cares about moved, so a surface that stops
        // wanting the new layout untakes itself.
        public static void RefreshRenderers()
        {
            var package = _active;
            // With Vanilla active there is no package to ask, and ResolveActive has already filled
            // the table with nulls.
            if (package == null) return;

            var changed = false;
            for (var i = 0; i < Renderers.Length; i++)
            {
                var renderer = ReadRenderer(package, (HudSurface)i);
                if (ReferenceEquals(renderer, Renderers[i])) continue;

                Renderers[i] = renderer;
                changed = true;
            }

            if (!changed) return;

            // Ownership hears first, before any reader re-syncs.
            HudSurfaceOwnership.OnRenderersChanged();
            RaiseChanged();
        }

        /// <summary>
        /// Returns every static to its load-time state, drops all Changed subscribers and puts
        /// Version back to 0.
        /// </summary>
        public static void ResetForTests()
        {
            Array.Clear(Packages, 0, Packages.Length);
            Array.Clear(Availability, 0, Availability.Length);
            Array.Clear(Renderers, 0, Renderers.Length);
            _available = VanillaOnly;
            _active = null;
            Version = 0;
            Changed = null;
            UiThemeState.ResolveHudTheme(false);
        }

        // The one resolution. Returns whether the active package changed.
        internal static bool ResolveActive(HudTheme active)
        {
            // Vanilla resolves to no package, and so does a theme with nothing registered; either
            // way every surface is left vanilla. This method neither bumps Version nor raises
            // Changed.
            var resolved = active == HudTheme.Vanilla ? null : Packages[(int)active];
            // Returning here without touching Renderers keeps an unchanged package from being
            // asked for its renderers again.
            if (ReferenceEquals(resolved, _active)) return false;

            _active = resolved;

            // Refed as well as re-pointed: a renderer reads its own package.
            for (var i = 0; i < Renderers.Length; i++)
            {
                Renderers[i] = resolved != null ? ReadRenderer(resolved, (HudSurface)i) : null;
            }
            return true;
        }

        internal static void RaiseChanged()
        {
            // unchecked lets Version wrap from int.MaxValue to int.MinValue instead of throwing;
            // slots only compare for inequality, so a wrapped value still reads as a change.
            unchecked { Version++; }

            // Copying the delegate first means a handler that subscribes or unsubscribes during
            // the raise does not alter this round.
            var changed = Changed;
            if (changed == null) return;

            // A reader that throws must not take the rest with it, and must not kill the
            // caller either.
            foreach (Action action in changed.GetInvocationList())
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogWarning("[TelleTec] HUD theme package reader failed: " + exception.Message);
                }
            }
        }

        private static void RebuildAvailable()
        {
            // Starts at 1 for the Vanilla entry, which is always first.
            var count = 1;
            for (var i = 0; i < Availability.Length; i++)
            {
                if (Availability[i]) count++;
            }

            var rebuilt = new HudTheme[count];
            rebuilt[0] = HudTheme.Vanilla;
            var next = 1;
            for (var i = 0; i < Availability.Length; i++)
            {
                // Themes are listed in enum order; for example, availability at indexes 1 and 2
                // gives Vanilla, (HudTheme)1, (HudTheme)2.
                if (Availability[i]) rebuilt[next++] = (HudTheme)i;
            }

            _available = Array.AsReadOnly(rebuilt);
        }

        private static bool ReadAvailability(HudThemePackage package)
        {
            try
            {
                return package.IsAvailable;
            }
            catch (Exception exception)
            {
                // A throwing IsAvailable is logged and counted as unavailable, so Register and
                // Refresh still finish.
                UnityEngine.Debug.LogWarning("[TelleTec] HUD theme package '" + package.DisplayName + "' availability check failed; treating it as unavailable: " + exception.Message);
                return false;
            }
        }

        // A package's renderer, asked once per change rather than held by a caller: a throw
        // must cost the package its renderer, not everyone the shell.
        private static HudSurfaceRenderer ReadRenderer(HudThemePackage package, HudSurface surface)
        {
            try
            {
                return package.GetRenderer(surface);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"[TelleTec] HUD theme package '{package.DisplayName}' renderer for {surface} failed; keeping vanilla: {exception.Message}");
                return null;
            }
        }
    }
}
