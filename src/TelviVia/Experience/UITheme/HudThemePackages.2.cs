using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// The registry of HUD theme packages: one slot per theme, the availability of each, and the
    /// surface renderers of the package that is currently active.
    /// </summary>
    public static class HudThemePackages
    {
        private const string VanillaDisplayName = "Vanilla";

        // The list published while no package theme is available.
        private static readonly IReadOnlyList<HudTheme> VanillaOnly = Array.AsReadOnly(new[] { HudTheme.Vanilla });

        // Every index is a HudTheme cast.
        private static readonly HudThemePackage[] Packages = new HudThemePackage[4];
        private static readonly bool[] Availability = new bool[4];
        private static readonly HudSurfaceRenderer[] Renderers = new HudSurfaceRenderer[26];
        private static IReadOnlyList<HudTheme> _available = VanillaOnly;
        private static HudThemePackage _active;

        /// <summary>
        /// A theme may come and go during a session; a Changed reader must be prepared to re-read
        /// Available, IsAvailable, and DisplayName.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// A monotonically increasing counter; it advances in lockstep with Changed.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Every theme known available right now, vanilla first. The sequence is stable until
        /// availability changes.
        /// </summary>
        public static IReadOnlyList<HudTheme> Available => _available;

        /// <summary>
        /// The registered, available, non-vanilla package resolved effective, or null while vanilla
        /// presentation is in force.
        /// </summary>
        public static HudThemePackage Active => _active;

        /// <summary>
        /// Whether an installed package is available. Vanilla is always available; a requested
        /// theme that is not available presents as vanilla.
        /// </summary>
        public static bool IsAvailable(HudTheme theme)
        {
            if (theme == HudTheme.Vanilla)
            {
                return true;
            }

            return (uint)theme < (uint)Availability.Length && Availability[(int)theme];
        }

        /// <summary>
        /// The theme's presentation name for menus and diagnostics; never a settings key. Vanilla
        /// carries a fixed name, and an unknown theme keeps its enumeration name.
        /// </summary>
        public static string DisplayName(HudTheme theme)
        {
            if (theme == HudTheme.Vanilla)
            {
                return VanillaDisplayName;
            }

            var package = (uint)theme < (uint)Packages.Length ? Packages[(int)theme] : null;
            return package != null ? package.DisplayName : theme.ToString();
        }

        /// <summary>
        /// The renderer the active package supplies for a surface, or null when no package is
        /// Active or that package answers null for the surface.
        /// </summary>
        public static HudSurfaceRenderer RendererFor(HudSurface surface)
        {
            if ((uint)surface >= (uint)Renderers.Length)
            {
                return null;
            }

            return Renderers[(int)surface];
        }

        /// <summary>
        /// Registers a package in its theme's slot. False means the slot is already held by
        /// another registration until it clears.
        /// </summary>
        public static bool Register(HudThemePackage package)
        {
            if (package == null)
            {
                return false;
            }

            int index = (int)package.Theme;
            // The slot belongs to the first registration for the theme.
            if (Packages[index] != null)
            {
                return false;
            }

            Packages[index] = package;
            bool available = ReadAvailability(package);
            Availability[index] = available;
            if (available)
            {
                RebuildAvailable();
            }

            UiThemeState.ResolveHudTheme(available);
            return true;
        }

        /// <summary>
        /// Only the registered package may clear its slot. An available theme leaving re-resolves
        /// the presentation, falling back to vanilla when it was in force.
        /// </summary>
        public static bool Unregister(HudThemePackage package)
        {
            if (package == null)
            {
                return false;
            }

            int index = (int)package.Theme;
            if (!ReferenceEquals(Packages[index], package))
            {
                return false;
            }

            bool wasAvailable = Availability[index];
            Packages[index] = null;
            Availability[index] = false;
            if (wasAvailable)
            {
                RebuildAvailable();
            }

            UiThemeState.ResolveHudTheme(wasAvailable);
            return true;
        }

        /// <summary>
        /// Re-reads every registered package's availability and re-resolves the theme when any
        /// of them changed.
        /// </summary>
        public static void Refresh()
        {
            bool changed = false;
            for (int i = 0; i < Packages.Length; i++)
            {
                var package = Packages[i];
                if (package == null)
                {
                    continue;
                }

                bool available = ReadAvailability(package);
                if (available != Availability[i])
                {
                    Availability[i] = available;
                    changed = true;
                }
            }

            if (!changed)
            {
                return;
            }

            RebuildAvailable();
            UiThemeState.ResolveHudTheme(availableChanged: true);
        }

        /// <summary>
        /// Purges every registration, availability fact, renderer answer, and subscriber list; a
        /// static Changed delegate would otherwise pin torn-down readers and hold a stale package
        /// across a test boundary.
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
            UiThemeState.ResolveHudTheme(availableChanged: false);
        }

        // Makes the effective theme's package Active and caches its surface renderers; returns
        // whether the active package changed.
        internal static bool ResolveActive(HudTheme effective)
        {
            var package = effective != HudTheme.Vanilla ? Packages[(int)effective] : null;
            if (ReferenceEquals(package, _active))
            {
                return false;
            }

            _active = package;
            for (int i = 0; i < Renderers.Length; i++)
            {
                Renderers[i] = package != null ? ReadRenderer(package, (HudSurface)i) : null;
            }

            return true;
        }

        internal static void RaiseChanged()
        {
            Version++;
            var handlers = Changed;
            if (handlers == null)
            {
                return;
            }

            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[TelleTec] HUD theme package reader failed: {ex.Message}");
                }
            }
        }

        private static void RebuildAvailable()
        {
            int count = 1;
            for (int i = 0; i < Availability.Length; i++)
            {
                if (Availability[i])
                {
                    count++;
                }
            }

            var available = new HudTheme[count];
            available[0] = HudTheme.Vanilla;
            int next = 1;
            for (int i = 0; i < Availability.Length; i++)
            {
                if (Availability[i])
                {
                    available[next++] = (HudTheme)i;
                }
            }

            _available = Array.AsReadOnly(available);
        }

        // A thrown read resolves to the documented answer rather than propagating into the
        // presentation path.
        private static bool ReadAvailability(HudThemePackage package)
        {
            try
            {
                return package.IsAvailable;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[TelleTec] HUD theme package '{package.DisplayName}' availability check failed; treating it as unavailable: {ex.Message}");
                return false;
            }
        }

        private static HudSurfaceRenderer ReadRenderer(HudThemePackage package, HudSurface surface)
        {
            try
            {
                return package.GetRenderer(surface);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[TelleTec] HUD theme package '{package.DisplayName}' renderer for {surface} failed; keeping vanilla: {ex.Message}");
                return null;
            }
        }
    }
}
