/*
 * Keeps a process-wide list of padded oriented boxes for placed fixtures and refuses any new box
 * that touches a stored one. Each entry point builds a box with CreateObb, takes the Sync lock and
 * runs TryFindConflict, which walks the list using the separating-axis test in Overlaps. Reserve
 * paths then append a ReservationEntry with an id from _nextId and return a
 * FixtureReservationHandle that Release uses to find the entry again. A repeat request with the
 * same label, the same source and nearly the same box gets the stored entry back instead of
 * conflicting with itself.
 */
using System;
using System.Collections.Generic;
using TelleTec;

namespace TelviVia.Facility.Interior.Placement
{
    public static class FixtureReservationRegistry
    {
        /// <summary>
        /// Padding is added to every half extent, so two aligned fixtures must be more than 0.20 m
        /// apart side to side, and more than 0.10 m apart vertically, to avoid a conflict.
        /// </summary>
        public const float HorizontalPadding = 0.10f;
        public const float VerticalPadding = 0.05f;

        /// <summary>
        /// Every read or write of Reservations and _nextId happens inside lock (Sync).
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly List<ReservationEntry> Reservations = new List<ReservationEntry>();
        /// <summary>
        /// Starts at 1 and only grows, even across ResetRunState, so an issued handle always has a
        /// positive Id and the default handle (Id 0) never matches an entry.
        /// </summary>
        private static long _nextId = 1;

        /// <summary>
        /// The box axes are the rotated world axes, but the centre is pushed along the rotated
        /// footprint.LocalUp by BottomOffset plus half the height. Example: Size (1, 2, 1),
        /// BottomOffset 0, LocalUp pointing up, identity rotation and position at the origin give
        /// centre (0, 1, 0) and half extents (0.6, 1.05, 0.6).
        /// </summary>
        public static FixtureReservationObb CreateObb(FixtureFootprint footprint, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
        {
            // SafeAxis uses the world axis when the rotated vector is near zero length, so the box
            // never gets a degenerate axis.
            UnityEngine.Vector3 axisX = SafeAxis(rotation * UnityEngine.Vector3.right, UnityEngine.Vector3.right);
            UnityEngine.Vector3 axisY = SafeAxis(rotation * UnityEngine.Vector3.up, UnityEngine.Vector3.up);
            UnityEngine.Vector3 axisZ = SafeAxis(rotation * UnityEngine.Vector3.forward, UnityEngine.Vector3.forward);
            UnityEngine.Vector3 localUp = SafeAxis(rotation * footprint.LocalUp, axisY);
            UnityEngine.Vector3 bottomCenter = position + localUp * (footprint.BottomOffset + (footprint.Size.y * 0.5f));
            UnityEngine.Vector3 halfExtents = new UnityEngine.Vector3(
                (footprint.Size.x * 0.5f) + HorizontalPadding,
                (footprint.Size.y * 0.5f) + VerticalPadding,
                (footprint.Size.z * 0.5f) + HorizontalPadding);
            return new FixtureReservationObb(bottomCenter, halfExtents, axisX, axisY, axisZ);
        }

        /// <summary>
        /// Separating-axis test. The boxes are disjoint as soon as one of 15 axes separates them:
        /// the three face normals of A, the three of B, or the nine cross products of an A edge
        /// with a B edge. An axis separates them when the projected centre distance exceeds the
        /// summed projected half extents. The test assumes each box has perpendicular unit axes,
        /// which CreateObb gives. Boxes that exactly touch count as overlapping because the
        /// comparisons are strict.
        /// </summary>
        public static bool Overlaps(FixtureReservationObb a, FixtureReservationObb b)
        {
            UnityEngine.Vector3[] axesA = { a.AxisX, a.AxisY, a.AxisZ };
            UnityEngine.Vector3[] axesB = { b.AxisX, b.AxisY, b.AxisZ };
            float[] extentsA = { a.HalfExtents.x, a.HalfExtents.y, a.HalfExtents.z };
            float[] extentsB = { b.HalfExtents.x, b.HalfExtents.y, b.HalfExtents.z };
            float[,] rotation = new float[3, 3];
            float[,] absolute = new float[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    rotation[i, j] = UnityEngine.Vector3.Dot(axesA[i], axesB[j]);
                    // The added 1e-6 keeps near-parallel edge pairs, whose cross product is almost
                    // zero, from showing a false separation through rounding.
                    absolute[i, j] = UnityEngine.Mathf.Abs(rotation[i, j]) + 1e-6f;
                }
            }

            UnityEngine.Vector3 delta = b.Center - a.Center;
            float[] dot = { UnityEngine.Vector3.Dot(delta, axesA[0]), UnityEngine.Vector3.Dot(delta, axesA[1]), UnityEngine.Vector3.Dot(delta, axesA[2]) };
            // On the axes of A, the radius of A is just its half extent, and the radius of B is
            // its extents weighted by how far each B axis lies along that axis.
            for (int i = 0; i < 3; i++)
            {
                float ra = extentsA[i];
                float rb = (extentsB[0] * absolute[i, 0]) + (extentsB[1] * absolute[i, 1]) + (extentsB[2] * absolute[i, 2]);
                if (UnityEngine.Mathf.Abs(dot[i]) > ra + rb) return false;
            }
            for (int j = 0; j < 3; j++)
            {
                float ra = (extentsA[0] * absolute[0, j]) + (extentsA[1] * absolute[1, j]) + (extentsA[2] * absolute[2, j]);
                float rb = extentsB[j];
                float projected = UnityEngine.Mathf.Abs((dot[0] * rotation[0, j]) + (dot[1] * rotation[1, j]) + (dot[2] * rotation[2, j]));
                if (projected > ra + rb) return false;
            }
            // Cross-product axes A_i × B_j: (i1, i2) and (j1, j2) select the two other axes of
            // each box, the only ones with a nonzero projection onto that axis.
            for (int i = 0; i < 3; i++)
            {
                int i1 = (i + 1) % 3, i2 = (i + 2) % 3;
                for (int j = 0; j < 3; j++)
                {
                    int j1 = (j + 1) % 3, j2 = (j + 2) % 3;
                    float ra = (extentsA[i1] * absolute[i2, j]) + (extentsA[i2] * absolute[i1, j]);
                    float rb = (extentsB[j1] * absolute[i, j2]) + (extentsB[j2] * absolute[i, j1]);
                    float projected = UnityEngine.Mathf.Abs((dot[i2] * rotation[i1, j]) - (dot[i1] * rotation[i2, j]));
                    if (projected > ra + rb) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Read-only probe. The null label disables the same-label match, so any overlap is
        /// reported, even one with an identical earlier reservation; returns true when a conflict
        /// exists.
        /// </summary>
        public static bool TryGetConflict(FixtureFootprint footprint, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, out FixtureReservationConflict conflict)
        {
            FixtureReservationObb candidate = CreateObb(footprint, position, rotation);
            lock (Sync)
            {
                return TryFindConflict(candidate, null, null, out _, out conflict);
            }
        }

        /// <summary>
        /// Overloads without a separate source pass the label as the source, and all of them store
        /// non-obstacle entries.
        /// </summary>
        public static bool TryReserve(string label, FixtureFootprint footprint, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, out FixtureReservationConflict conflict)
        {
            return TryReserve(label, label, footprint, position, rotation, out _, out conflict);
        }

        public static bool TryReserve(string label, FixtureFootprint footprint, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, out FixtureReservationHandle handle, out FixtureReservationConflict conflict)
        {
            return TryReserve(label, label, footprint, position, rotation, out handle, out conflict);
        }

        public static bool TryReserve(string label, string source, FixtureFootprint footprint, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, out FixtureReservationHandle handle, out FixtureReservationConflict conflict)
        {
            return TryReserveEntry(label, source, footprint, position, rotation, false, out handle, out conflict);
        }

        /// <summary>
        /// The entry is marked as an obstacle: it still blocks other reservations but is ignored by
        /// GetNearestReservationCenterDistance.
        /// </summary>
        public static bool TryReserveObstacle(string label, string source, FixtureFootprint footprint, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, out FixtureReservationHandle handle, out FixtureReservationConflict conflict)
        {
            return TryReserveEntry(label, source, footprint, position, rotation, true, out handle, out conflict);
        }

        /// <summary>
        /// A blank label becomes "unlabeled-fixture" and a blank source becomes the label. The
        /// check and the append run under one lock, so two callers cannot both claim the same
        /// space.
        /// </summary>
        private static bool TryReserveEntry(string label, string source, FixtureFootprint footprint, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, bool isObstacle, out FixtureReservationHandle handle, out FixtureReservationConflict conflict)
        {
            string normalizedLabel = Normalize(label, "unlabeled-fixture");
            string normalizedSource = Normalize(source, normalizedLabel);
            FixtureReservationObb obb = CreateObb(footprint, position, rotation);
            lock (Sync)
            {
                if (TryFindConflict(obb, normalizedLabel, normalizedSource, out ReservationEntry idempotentEntry, out conflict))
                {
                    handle = default;
                    return false;
                }
                // An idempotent match returns the existing handle without adding a second entry.
                // The stored IsObstacle flag stays as it was, even if this call asked for the
                // other kind.
                if (idempotentEntry != null)
                {
                    handle = new FixtureReservationHandle(idempotentEntry.Id, idempotentEntry.Label);
                    conflict = default;
                    return true;
                }

                long id = _nextId++;
                Reservations.Add(new ReservationEntry(id, normalizedLabel, normalizedSource, obb, isObstacle));
                handle = new FixtureReservationHandle(id, normalizedLabel);
                conflict = default;
                return true;
            }
        }

        /// <summary>
        /// All or nothing: every request is checked before any is stored, so a single conflict
        /// leaves the registry unchanged and group default. Requests are checked against stored
        /// entries and against one another. Entries made here are never obstacles. Null or
        /// empty input returns false with an empty conflict.
        /// </summary>
        public static bool TryReserveGroup(IReadOnlyList<FixtureReservationRequest> requests, out FixtureReservationGroup group, out FixtureReservationConflict conflict)
        {
            group = default;
            conflict = default;
            if (requests == null || requests.Count == 0)
            {
                return false;
            }

            GroupCandidate[] candidates = new GroupCandidate[requests.Count];
            lock (Sync)
            {
                for (int index = 0; index < requests.Count; index++)
                {
                    FixtureReservationRequest request = requests[index];
                    string label = Normalize(request.Label, "unlabeled-fixture");
                    string source = Normalize(request.Source, label);
                    FixtureReservationObb obb = CreateObb(request.Footprint, request.Position, request.Rotation);
                    if (TryFindConflict(obb, label, source, out ReservationEntry idempotent, out conflict))
                    {
                        return false;
                    }
                    for (int earlier = 0; earlier < index; earlier++)
                    {
                        if (Overlaps(obb, candidates[earlier].Obb)
                            && (idempotent == null || !ReferenceEquals(idempotent, candidates[earlier].Existing)))
                        {
                            conflict = new FixtureReservationConflict(candidates[earlier].Label, candidates[earlier].Source);
                            return false;
                        }
                    }
                    // Existing is non-null for an idempotent match; the second pass reuses it, so
                    // two requests that match one entry both receive its handle.
                    candidates[index] = new GroupCandidate(label, source, obb, idempotent);
                }

                FixtureReservationHandle[] handles = new FixtureReservationHandle[candidates.Length];
                for (int index = 0; index < candidates.Length; index++)
                {
                    GroupCandidate candidate = candidates[index];
                    ReservationEntry entry = candidate.Existing;
                    if (entry == null)
                    {
                        long id = _nextId++;
                        entry = new ReservationEntry(id, candidate.Label, candidate.Source, candidate.Obb, false);
                        Reservations.Add(entry);
                    }
                    handles[index] = new FixtureReservationHandle(entry.Id, entry.Label);
                }
                group = new FixtureReservationGroup(handles);
                return true;
            }
        }

        /// <summary>
        /// Unlike the reserve methods, true here means a conflict was found. requestIndex is the
        /// first conflicting request, and later requests are not checked; nothing is stored.
        /// </summary>
        public static bool TryGetConflict(IReadOnlyList<FixtureReservationRequest> requests, out int requestIndex, out FixtureReservationConflict conflict)
        {
            requestIndex = -1;
            conflict = default;
            if (requests == null || requests.Count == 0)
            {
                return false;
            }
            lock (Sync)
            {
                for (int index = 0; index < requests.Count; index++)
                {
                    FixtureReservationRequest request = requests[index];
                    if (TryFindConflict(CreateObb(request.Footprint, request.Position, request.Rotation), null, null, out _, out conflict))
                    {
                        requestIndex = index;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Measures only in the XZ plane, so height is ignored. Squared distances are compared and
        /// one root is taken at the end. Example: a centre at (3, 10, 4) and a query at the origin
        /// give 5. With no non-obstacle entries the result is positive infinity.
        /// </summary>
        public static float GetNearestReservationCenterDistance(UnityEngine.Vector3 position)
        {
            lock (Sync)
            {
                float nearest = float.PositiveInfinity;
                for (int index = 0; index < Reservations.Count; index++)
                {
                    ReservationEntry entry = Reservations[index];
                    if (entry.IsObstacle) continue;
                    UnityEngine.Vector3 center = entry.Obb.Center;
                    float dx = center.x - position.x;
                    float dz = center.z - position.z;
                    float distance = (dx * dx) + (dz * dz);
                    if (distance < nearest)
                    {
                        nearest = distance;
                    }
                }
                return UnityEngine.Mathf.Sqrt(nearest);
            }
        }

        /// <summary>
        /// Ids are unique, so at most one entry is removed; an invalid or already released handle
        /// returns false.
        /// </summary>
        public static bool Release(FixtureReservationHandle handle)
        {
            if (!handle.IsValid) return false;
            lock (Sync)
            {
                for (int index = 0; index < Reservations.Count; index++)
                {
                    if (Reservations[index].Id == handle.Id)
                    {
                        Reservations.RemoveAt(index);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if at least one entry was removed; handles already released are skipped
        /// silently.
        /// </summary>
        public static bool Release(FixtureReservationGroup group)
        {
            FixtureReservationHandle[] handles = group.Handles;
            if (handles == null || handles.Length == 0) return false;
            bool released = false;
            lock (Sync)
            {
                for (int reservationIndex = 0; reservationIndex < handles.Length; reservationIndex++)
                {
                    FixtureReservationHandle handle = handles[reservationIndex];
                    if (!handle.IsValid) continue;
                    for (int entryIndex = Reservations.Count - 1; entryIndex >= 0; entryIndex--)
                    {
                        if (Reservations[entryIndex].Id == handle.Id)
                        {
                            Reservations.RemoveAt(entryIndex);
                            released = true;
                            break;
                        }
                    }
                }
            }
            return released;
        }

        /// <summary>
        /// Removes every entry whose label matches the trimmed argument exactly, whatever its
        /// source. Stored labels were trimmed when reserved, so surrounding spaces in the argument
        /// do not block a match.
        /// </summary>
        public static bool Release(string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return false;
            bool released = false;
            lock (Sync)
            {
                for (int index = Reservations.Count - 1; index >= 0; index--)
                {
                    if (!string.Equals(Reservations[index].Label, label.Trim(), StringComparison.Ordinal)) continue;
                    Reservations.RemoveAt(index);
                    released = true;
                }
            }
            return released;
        }

        /// <summary>
        /// Keeps _nextId, so handles issued before the reset can never release entries made after
        /// it.
        /// </summary>
        public static void ResetRunState()
        {
            lock (Sync)
            {
                Reservations.Clear();
            }
        }

        /// <summary>
        /// Stops at the first stored entry, in insertion order, that overlaps candidate. If that
        /// entry is an idempotent match, it returns false with idempotentEntry set; any other
        /// overlap returns true. Entries after that first overlap are not examined. A null label
        /// rules out any idempotent match.
        /// </summary>
        private static bool TryFindConflict(FixtureReservationObb candidate, string label, string source, out ReservationEntry idempotentEntry, out FixtureReservationConflict conflict)
        {
            idempotentEntry = null;
            for (int index = 0; index < Reservations.Count; index++)
            {
                ReservationEntry entry = Reservations[index];
                if (!Overlaps(candidate, entry.Obb)) continue;
                if (label != null
                    && string.Equals(entry.Label, label, StringComparison.Ordinal)
                    && string.Equals(entry.Source, source, StringComparison.Ordinal)
                    && ApproximatelySame(candidate, entry.Obb))
                {
                    idempotentEntry = entry;
                    conflict = default;
                    return false;
                }
                conflict = new FixtureReservationConflict(entry.Label, entry.Source);
                return true;
            }
            conflict = default;
            return false;
        }

        /// <summary>
        /// Centres must be within 0.001 m and half extents within 0.0001 m. Each axis pair must be
        /// parallel or opposite, because the absolute dot product is used.
        /// </summary>
        private static bool ApproximatelySame(FixtureReservationObb a, FixtureReservationObb b)
        {
            return (a.Center - b.Center).sqrMagnitude <= 0.000001f
                && (a.HalfExtents - b.HalfExtents).sqrMagnitude <= 0.00000001f
                && UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(a.AxisX, b.AxisX)) >= 0.99999f
                && UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(a.AxisY, b.AxisY)) >= 0.99999f
                && UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(a.AxisZ, b.AxisZ)) >= 0.99999f;
        }

        private static UnityEngine.Vector3 SafeAxis(UnityEngine.Vector3 value, UnityEngine.Vector3 fallback)
        {
            return value.sqrMagnitude >= 0.00000001f ? value.normalized : fallback.normalized;
        }

        private static string Normalize(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private sealed class ReservationEntry
        {
            internal readonly long Id;
            internal readonly string Label;
            internal readonly string Source;
            internal readonly FixtureReservationObb Obb;
            internal readonly bool IsObstacle;

            internal ReservationEntry(long id, string label, string source, FixtureReservationObb obb, bool isObstacle)
            {
                Id = id;
                Label = label;
                Source = source;
                Obb = obb;
                IsObstacle = isObstacle;
            }
        }

        private readonly struct GroupCandidate
        {
            internal readonly string Label;
            internal readonly string Source;
            internal readonly FixtureReservationObb Obb;
            internal readonly ReservationEntry Existing;

            internal GroupCandidate(string label, string source, FixtureReservationObb obb, ReservationEntry existing)
            {
                Label = label;
                Source = source;
                Obb = obb;
                Existing = existing;
            }
        }
    }

    public readonly struct FixtureReservationRequest
    {
        public readonly string Label;
        public readonly string Source;
        public readonly FixtureFootprint Footprint;
        public readonly UnityEngine.Vector3 Position;
        public readonly UnityEngine.Quaternion Rotation;

        public FixtureReservationRequest(string label, string source, FixtureFootprint footprint, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
        {
            Label = label;
            Source = source;
            Footprint = footprint;
            Position = position;
            Rotation = rotation;
        }
    }

    /// <summary>
    /// A default group has null Handles, which gives Count 0 and IsValid false; IsValid also
    /// requires every handle to have a positive id.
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
                if (Handles == null || Handles.Length == 0) return false;
                for (int index = 0; index < Handles.Length; index++)
                {
                    if (!Handles[index].IsValid) return false;
                }
                return true;
            }
        }
    }

    /// <summary>
    /// The constructor makes half extents non-negative and axes unit length, using world-axis
    /// fallbacks for near-zero vectors; it does not make the axes perpendicular.
    /// </summary>
    public readonly struct FixtureReservationObb
    {
        public readonly UnityEngine.Vector3 Center;
        public readonly UnityEngine.Vector3 HalfExtents;
        public readonly UnityEngine.Vector3 AxisX;
        public readonly UnityEngine.Vector3 AxisY;
        public readonly UnityEngine.Vector3 AxisZ;

        public FixtureReservationObb(UnityEngine.Vector3 center, UnityEngine.Vector3 halfExtents, UnityEngine.Vector3 axisX, UnityEngine.Vector3 axisY, UnityEngine.Vector3 axisZ)
        {
            Center = center;
            HalfExtents = new UnityEngine.Vector3(UnityEngine.Mathf.Abs(halfExtents.x), UnityEngine.Mathf.Abs(halfExtents.y), UnityEngine.Mathf.Abs(halfExtents.z));
            AxisX = axisX.sqrMagnitude >= 0.00000001f ? axisX.normalized : UnityEngine.Vector3.right;
            AxisY = axisY.sqrMagnitude >= 0.00000001f ? axisY.normalized : UnityEngine.Vector3.up;
            AxisZ = axisZ.sqrMagnitude >= 0.00000001f ? axisZ.normalized : UnityEngine.Vector3.forward;
        }
    }

    public readonly struct FixtureReservationHandle
    {
        internal readonly long Id;
        public readonly string Label;

        internal FixtureReservationHandle(long id, string label)
        {
            Id = id;
            Label = label;
        }

        public bool IsValid => Id > 0;
    }

    /// <summary>
    /// Any constructed conflict has non-null names and so reports HasConflict. Only default has a
    /// null ExistingLabel, and ToDiagnosticString still prints "unknown" for it.
    /// </summary>
    public readonly struct FixtureReservationConflict
    {
        public readonly string ExistingLabel;
        public readonly string ExistingSource;

        public FixtureReservationConflict(string existingLabel, string existingSource)
        {
            ExistingLabel = existingLabel ?? "unknown";
            ExistingSource = existingSource ?? "unknown";
        }

        public bool HasConflict => !string.IsNullOrEmpty(ExistingLabel);
        public string ToDiagnosticString()
            => "reservation-conflict existing-label='" + (ExistingLabel ?? "unknown") + "' existing-source='" + (ExistingSource ?? "unknown") + "'";
    }
}
