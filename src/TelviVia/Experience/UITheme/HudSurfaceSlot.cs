/*
 * Holds one HUD surface's binding: the stock root transform, the renderer the active package
 * offers for it, the attachment that renderer built, and the text source to hand that attachment.
 * Bind sets the root and attaches. Sync and SyncIfChanged compare against HudThemePackages.Version
 * and swap renderers when the registry has moved. Refresh forwards repaints, and Unbind tears
 * everything down. Every call into a renderer or attachment is wrapped, so a throw is logged as a
 * warning and the slot ends up with no attachment, leaving the stock widget as it was.
 */
using System;
using Debug = UnityEngine.Debug;
using Transform = UnityEngine.Transform;

namespace TelviVia.Experience.UITheme
{
    // One HUD surface's bridge between the mod painting it and whatever replaces it. The
    // binder owns one per surface: it carries where the stock widget lives and what it is
    // now showing, so a read outside a valid Refresh still finds the right source, and a
    // theme chosen after the bind still arrives with it.
    public sealed class HudSurfaceSlot
    {
        /// <summary>
        /// The HudThemePackages.Version this slot last synced against; SyncIfChanged compares it to
        /// decide whether to ask for a renderer again.
        /// </summary>
        private int _version;

        public HudSurfaceSlot(HudSurface surface)
        {
            // The unsigned cast folds negative values into the same test, so -1 becomes a huge
            // number and is rejected along with 29 and up.
            if ((uint)surface >= 29u)
            {
                throw new ArgumentOutOfRangeException(nameof(surface), surface, "Not a defined HUD surface.");
            }

            Surface = surface;
            // Starting one behind the current version makes the first SyncIfChanged see a
            // difference and run Sync, even before any Bind.
            _version = HudThemePackages.Version - 1;
        }

        public HudSurface Surface { get; }
        public Transform Root { get; private set; }
        public HudSurfaceRenderer Renderer { get; private set; }
        public HudSurfaceAttachment Attachment { get; private set; }

        // The regional invariant in one place: either a package's node stands in for the
        // stock widget (stock suppressed) or vanilla still owns it (stock intact).
        public bool IsThemed => Attachment != null;

        public IHudSurfaceSource Source { get; private set; }

        // The binder's source changed; every attachment already reading this slot keeps
        // showing its node from the new source at once, not at its next widget diff. The
        // source is remembered for the NEXT attachment too.
        public void SetSource(IHudSurfaceSource source)
        {
            Source = source;
            var attachment = Attachment;
            if (attachment != null) BindSource(attachment, source);
        }

        // The binder found this surface's stock widget. Asks for the renderer matching the
        // active package now rather than at startup, so enabling a package later still
        // themes an already-bound, already-open surface.
        public void Bind(Transform root)
        {
            if ((object)root == null)
            {
                Unbind();
                return;
            }

            // Rebinding the same root does nothing, so finding the same widget again does not
            // dispose and rebuild its attachment.
            if (ReferenceEquals(root, Root)) return;

            // The old attachment is disposed before Root moves, so it gives back what it took on
            // the widget it was built over.
            Detach();
            Root = root;
            _version = HudThemePackages.Version;
            Renderer = HudThemePackages.RendererFor(Surface);
            AttachRenderer();
        }

        // Whether package state moved. Reattaches when it did, and when the package stopped
        // wanting this surface.
        public bool Sync()
        {
            _version = HudThemePackages.Version;

            // Captured before releasing so a destroyed root still reports whether it was themed.
            var previous = Attachment;
            // A destroyed root unbinds everything, so the caller hears true only if an attachment
            // was actually torn down.
            if (ReleaseDestroyedRoot()) return previous != null;

            var renderer = HudThemePackages.RendererFor(Surface);

            // The same renderer means nothing to redo, and the version is already recorded above,
            // so the next SyncIfChanged stays cheap.
            if (ReferenceEquals(renderer, Renderer)) return false;

            Detach();
            Renderer = renderer;
            if (Root != null) AttachRenderer();
            // True only when the attachment object itself changed; a new renderer with no Root
            // goes from null to null and reports false.
            return !ReferenceEquals(previous, Attachment);
        }

        // The cheap read: syncs only when package state moved or the root was destroyed.
        public bool SyncIfChanged() => (HudThemePackages.Version != _version || RootDestroyed) && Sync();

        // A widget diff asked for a refresh. Exceptions stay at the boundary so one package's
        // defect cannot take another's surface out with it.
        public void Refresh()
        {
            var attachment = Attachment;
            // A destroyed root is unbound here instead of refreshed, so its attachment is disposed
            // rather than asked to repaint a dead widget.
            if (ReleaseDestroyedRoot() || attachment == null) return;

            try
            {
                attachment.Refresh();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[TelleTec] HUD theme attachment for {Surface} failed to refresh: {exception.Message}");
            }
        }

        // Leaves no attachment alive on a forgotten surface. Detach is a no-op on an
        // attachment that released itself already.
        public void Unbind()
        {
            Detach();
            Renderer = null;
            Root = null;
        }

        /// <summary>
        /// True when a C# reference is held but Unity reports the object destroyed; false when Root
        /// was never set or is still alive.
        /// </summary>
        private bool RootDestroyed => (object)Root != null && Root == null;

        // Unity overloads destroyed fake-null equality; plain C# null does not know it.
        private bool ReleaseDestroyedRoot()
        {
            if (!RootDestroyed) return false;

            Unbind();
            return true;
        }

        private void AttachRenderer()
        {
            var renderer = Renderer;
            if (renderer == null) return;

            // A throwing renderer must never take vanilla's widget down with it.
            try
            {
                Attachment = renderer.Attach(Root);
            }
            catch (Exception exception)
            {
                Attachment = null;
                Debug.LogWarning($"[TelleTec] HUD theme renderer for {Surface} failed to attach; keeping vanilla: {exception.Message}");
            }

            var attachment = Attachment;
            var source = Source;
            // A source set before the bind is delivered here, so SetSource and Bind may come in
            // either order.
            if (attachment != null && source != null) BindSource(attachment, source);
        }

        // A throwing read must cost this surface its source, not the caller its attachment,
        // the same isolation every other attachment call gets.
        private void BindSource(HudSurfaceAttachment attachment, IHudSurfaceSource source)
        {
            try
            {
                attachment.BindSource(source);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[TelleTec] HUD theme attachment for {Surface} failed to bind its source: {exception.Message}");
            }
        }

        // A throwing dispose must not stop vanilla from being re-synced next pass.
        private void Detach()
        {
            var attachment = Attachment;
            if (attachment == null) return;

            // Attachment is cleared before Dispose runs, so a throwing Dispose still leaves the
            // slot detached and a second Detach does nothing.
            Attachment = null;
            try
            {
                attachment.Dispose();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[TelleTec] HUD theme attachment for {Surface} failed to dispose: {exception.Message}");
            }
        }
    }
}
