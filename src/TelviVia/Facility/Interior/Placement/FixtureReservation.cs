/*
 * Defines the value types that carry fixture reservations: a request for a labelled footprint at a
 * pose, opaque handles and groups of them, an oriented box, and a conflict diagnostic. Each is a
 * readonly struct, so a default instance can always exist, and the members treat it as empty. A
 * default handle is invalid, a default group has a count of zero and is invalid, and a default
 * conflict reports no conflict.
 */
using System;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    // Immutable request consumed by fixture-placement feature code.
    public readonly struct FixtureReservationRequest
    {
        public readonly string Label;
        public readonly string Source;
        public readonly FixtureFootprint Footprint;
        public readonly Vector3 Position;
        public readonly Quaternion Rotation;

        public FixtureReservationRequest(
            string label,
            string source,
            FixtureFootprint footprint,
            Vector3 position,
            Quaternion rotation)
        {
            Label = label;
            Source = source;
            Footprint = footprint;
            Position = position;
            Rotation = rotation;
        }
    }

    /// <summary>
    /// Bundles related handles. Handles is null on a default instance, and Count reports that as 0.
    /// </summary>
    public readonly struct FixtureReservationGroup
    {
        internal readonly FixtureReservationHandle[] Handles;

        internal FixtureReservationGroup(FixtureReservationHandle[] handles)
        {
            Handles = handles;
        }

        public int Count => Handles?.Length ?? 0;

        public bool IsValid
        {
            get
            {
                // Valid only when at least one handle exists and every handle is valid, so a group
                // with no handles is invalid rather than vacuously valid.
                if (Handles == null || Handles.Length == 0)
                {
                    return false;
                }

                for (int i = 0; i < Handles.Length; i++)
                {
                    if (!Handles[i].IsValid)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }

    // Object-oriented bounds with an actual supplied rotation. This is intentionally
    // separate from an AABB, which would turn every fixture yaw into its worst case.
    public readonly struct FixtureReservationObb
    {
        public readonly Vector3 Center;
        public readonly Vector3 HalfExtents;
        public readonly Vector3 AxisX;
        public readonly Vector3 AxisY;
        public readonly Vector3 AxisZ;

        public FixtureReservationObb(
            Vector3 center,
            Vector3 halfExtents,
            Vector3 axisX,
            Vector3 axisY,
            Vector3 axisZ)
        {
            Center = center;
            // Negative extents are folded to their magnitudes, so a mirrored or negative size
            // still yields a box with positive half sizes.
            HalfExtents = new Vector3(
                Mathf.Abs(halfExtents.x),
                Mathf.Abs(halfExtents.y),
                Mathf.Abs(halfExtents.z));
            // Each axis is normalized. An axis whose squared length is below 1e-8 (length under
            // 1e-4) falls back to the matching world axis instead of becoming a degenerate
            // direction.
            AxisX = axisX.sqrMagnitude >= 1e-8f ? axisX.normalized : Vector3.right;
            AxisY = axisY.sqrMagnitude >= 1e-8f ? axisY.normalized : Vector3.up;
            AxisZ = axisZ.sqrMagnitude >= 1e-8f ? axisZ.normalized : Vector3.forward;
        }
    }

    // Opaque token for a reservation; valid while its id is positive.
    public readonly struct FixtureReservationHandle
    {
        internal readonly long Id;
        public readonly string Label;

        internal FixtureReservationHandle(long id, string label)
        {
            Id = id;
            Label = label;
        }

        /// <summary>
        /// A default handle has Id 0, so it is invalid.
        /// </summary>
        public bool IsValid => Id > 0;
    }

    // Non-mutating diagnostic for a candidate's first conflicting reservation.
    public readonly struct FixtureReservationConflict
    {
        public readonly string ExistingLabel;
        public readonly string ExistingSource;

        public FixtureReservationConflict(string existingLabel, string existingSource)
        {
            // Null inputs become "unknown", so through this constructor only an empty label makes
            // HasConflict false; a default instance also has no conflict because its label is
            // null.
            ExistingLabel = existingLabel ?? "unknown";
            ExistingSource = existingSource ?? "unknown";
        }

        public bool HasConflict => !string.IsNullOrEmpty(ExistingLabel);

        public string ToDiagnosticString()
        {
            // Repeats the null fallback because a default instance never runs the constructor.
            return "reservation-conflict existing-label='" +
                (ExistingLabel ?? "unknown") + "' existing-source='" +
                (ExistingSource ?? "unknown") + "'";
        }
    }
}
