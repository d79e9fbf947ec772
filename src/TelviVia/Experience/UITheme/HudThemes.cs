/*
 * Defines the checks on theme values and the contracts a visual package implements. HudThemes
 * validates and maps HudTheme values, and HudThemePackage is what a mod registers. Its GetRenderer
 * supplies a HudSurfaceRenderer per surface, whose Attach builds a HudSurfaceAttachment over the
 * stock widget. That attachment then receives repaints, motion cues and a text source, and is
 * finally disposed.
 */
using System;
using System.Linq;
using Transform = UnityEngine.Transform;

namespace TelviVia.Experience.UITheme
{
    // The HUD's visual packages live elsewhere and register themselves when their mod loads.
    // This holds no palette and names no specific package.
    internal static class HudThemes
    {
        // The size of the enum-indexed package table.
        internal const int SlotCount = 5;

        /// <summary>
        /// Only these three values are recognised; anything else, including an out-of-range integer
        /// cast to the enum, returns false.
        /// </summary>
        internal static bool IsDefined(HudTheme theme)
        {
            return theme == HudTheme.Vanilla || theme == HudTheme.Hairline || theme == HudTheme.Immersive;
        }

        // The one place a wire value or a saved preference becomes something the rest of the
        // mod may dispatch on. An unknown enum value must not escape this seam.
        internal static HudTheme Normalize(HudTheme theme)
        {
            // Example: (HudTheme)42 returns Vanilla, while Hairline comes back as Hairline.
            return IsDefined(theme) ? theme : HudTheme.Vanilla;
        }

        /// <summary>
        /// Maps Immersive to Vanilla and returns every other value unchanged, undefined ones
        /// included, so a caller needing a defined theme normalises first.
        /// </summary>
        internal static HudTheme Followed(HudTheme active)
        {
            return active != HudTheme.Immersive ? active : HudTheme.Vanilla;
        }
    }

    // A visual package for the HUD. Registered once when its mod loads, kept for the rest
    // of the session: a mod that cannot paint reports itself unavailable from
    // IsAvailable instead of being deleted, so a saved preference is not stranded.
    public abstract class HudThemePackage
    {
        // The one invariant that spares every caller a null check: Vanilla is never a
        // package, so a package's slot can never be the vanilla slot.
        protected HudThemePackage(HudTheme theme, string displayName)
        {
            // The explicit Vanilla test is needed because IsDefined accepts Vanilla.
            if (theme == HudTheme.Vanilla || !HudThemes.IsDefined(theme))
            {
                throw new ArgumentException($"A HUD theme package needs a defined non-Vanilla theme, not {theme}.", nameof(theme));
            }

            // Whitespace-only names are refused as well as null and empty ones, since DisplayName
            // is used verbatim in warnings and by HudThemePackages.DisplayName.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentException("A HUD theme package needs a display name.", nameof(displayName));
            }

            Theme = theme;
            DisplayName = displayName;
        }

        public HudTheme Theme { get; }
        public string DisplayName { get; }

        // Read when the package registers and again on every refresh. It must be CHEAP — a
        // property the package already computes, never a probe of its own. A package that
        // cannot paint answers false and is simply never offered.
        public abstract bool IsAvailable { get; }

        // The renderer that paints one surface. Null leaves that surface vanilla — the
        // common case, since most surfaces stay vanilla under every package.
        public virtual HudSurfaceRenderer GetRenderer(HudSurface surface) => null;

    }

    // One surface's visual host.
    public abstract class HudSurfaceRenderer
    {
        // Called once per surface root the binder binds. Paint from the attachment's own
        // continuous state, never from replaying the notifications the surface already
        // fired: a surface bound mid-open is painted before its first one.
        // Returning null declines that one surface and stock stays unsuppressed, which is
        // the whole of the fallback.
        public abstract HudSurfaceAttachment Attach(Transform root);
    }

    // Owns whatever a renderer has built over one stock widget. A Dispose override MUST
    // give every suppression it took back — a leak leaves vanilla hidden. Unbind
    // disposes before it forgets the root, which is also how a plain refresh exchanges one
    // renderer's attachment for another.
    public abstract class HudSurfaceAttachment : IDisposable
    {
        /// <summary>
        /// HudSurfaceSlot calls this after it has already dropped its reference, and a throw is
        /// only logged there, so a failed Dispose is not called again.
        /// </summary>
        public abstract void Dispose();

        // A theme that paints no animation simply leaves this default — a package not
        // choosing to animate is the common case, not an error.
        public virtual float Play(HudMotionCue cue) => 0f;

        // A widget diff asks for a repaint here.
        public virtual void Refresh() { }

        // A theme that paints its own text reads those native sources through this instead
        // of restreaming them, so its copy is the same source string the vanilla row shows.
        // Called on a newly bound attachment as well as on a later change: an attachment
        // bound after its surface would otherwise never be told.
        public virtual void BindSource(IHudSurfaceSource source) { }
    }
}
