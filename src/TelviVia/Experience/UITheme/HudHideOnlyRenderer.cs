/*
 * Wraps an existing surface root in an attachment that plays no motion of its own, with a
 * caller-supplied carrier deciding whether it counts as carried. Yields and Hides split such
 * attachments into those left to another screen and those that hide; any other attachment type
 * answers false to both.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Attaches to an existing surface root without a prefab of its own; the carrier decides whether the surface is carried.
    /// </summary>
    public sealed class HudHideOnlyRenderer : HudSurfaceRenderer
    {
        private readonly Func<bool> _carrier;

        /// <summary>
        /// A null carrier throws at construction, so every attachment built here has one.
        /// </summary>
        public HudHideOnlyRenderer(Func<bool> carrier) => _carrier = carrier ?? throw new ArgumentNullException(nameof(carrier));

        public override HudSurfaceAttachment Attach(Transform root)
        {
            // A null root gives no attachment rather than an exception.
            if (root == null)
            {
                return null;
            }

            HudHideOnlyAttachment attachment = new HudHideOnlyAttachment(_carrier);
            attachment.Adopt(root, null, null);
            return attachment;
        }

        /// <summary>A hide-only attachment that is not carried, left for another screen.</summary>
        internal static bool Yields(HudSurfaceAttachment attachment)
            => attachment is HudHideOnlyAttachment native && !native.Carried;

        /// <summary>A hide-only attachment that is carried.</summary>
        internal static bool Hides(HudSurfaceAttachment attachment)
            => attachment is HudHideOnlyAttachment native && native.Carried;
    }

    /// <summary>
    /// An attachment that drives no motion of its own.
    /// </summary>
    internal sealed class HudHideOnlyAttachment : HudPrefabAttachment
    {
        internal HudHideOnlyAttachment(Func<bool> carrier)
            : base(carrier)
        {
        }

        protected override void Drive(HudMotionCue cue)
        {
        }
    }
}
