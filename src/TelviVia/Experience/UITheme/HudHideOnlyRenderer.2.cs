using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme;

// SURFACE HUD-8c1: the hide-only clone renderer. It adopts an existing root
// into an attachment that drives no motion of its own; the carrier tells
// whether the clone stands in for a carried swap.
public sealed class HudHideOnlyRenderer : HudSurfaceRenderer {
    private readonly Func<bool> _carrier;

    /// <param name="carrier">Whether this clone stands in for a carried swap.</param>
    public HudHideOnlyRenderer(Func<bool> carrier) {
        _carrier = carrier ?? throw new ArgumentNullException(nameof(carrier));
    }

    public override HudSurfaceAttachment Attach(Transform root) {
        if (root == null) return null;
        var attachment = new HudHideOnlyAttachment(_carrier);
        attachment.Adopt(root, null, null);
        return attachment;
    }

    // Test seams: classify an attachment by whether its carrier reports a
    // carried swap.
    internal static bool Yields(HudSurfaceAttachment attachment) =>
        attachment is HudHideOnlyAttachment hideOnly && !hideOnly.Carried;

    internal static bool Hides(HudSurfaceAttachment attachment) =>
        attachment is HudHideOnlyAttachment hideOnly && hideOnly.Carried;
}

// Empty beyond the base's adoption: no cue drives this surface.
internal sealed class HudHideOnlyAttachment : HudPrefabAttachment {
    internal HudHideOnlyAttachment(Func<bool> carrier) : base(carrier) { }

    protected override void Drive(HudMotionCue cue) { }
}
