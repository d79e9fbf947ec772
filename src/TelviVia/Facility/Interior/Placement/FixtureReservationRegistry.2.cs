/*
 * Keeps a process-wide record of the space claimed by placed fixtures, so that two fixtures do not
 * take the same volume. A footprint describes a fixture's box size, base height and clearances.
 * CreateObb turns a footprint and a pose into a padded oriented box, and Overlaps tests two such
 * boxes with the separating-axis method. The reservation methods check a new box against every
 * stored box and append it with a fresh id; a repeat with the same label, source and box gets the
 * existing entry back instead. One lock guards the list and the id counter, so each check and its
 * insert happen as one step.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// The constructor normalises its inputs, so every instance has unit axes, non-negative sizes
    /// and minimum clearances whatever the caller passed.
    /// </summary>
    public readonly struct FixtureFootprint
    {
        public readonly Vector3 LocalFront;
        public readonly Vector3 LocalBack;
        public readonly Vector3 LocalUp;
        public readonly Vector3 Size;
        public readonly float BackPlaneOffset;
        public readonly float BottomOffset;
        public readonly float FrontClearance;
        public readonly float InteractionHeight;

        public FixtureFootprint(
            Vector3 localFront,
            Vector3 localBack,
            Vector3 localUp,
            Vector3 size,
            float backPlaneOffset,
            float bottomOffset,
            float frontClearance,
            float interactionHeight)
        {
            // A near-zero axis (length under 0.001) is replaced by the default direction rather
            // than normalised into an undefined vector.
            LocalFront = SafeAxis(localFront, Vector3.forward);
            LocalBack = SafeAxis(localBack, Vector3.back);
            LocalUp = SafeAxis(localUp, Vector3.up);
            // The sign of each size is dropped, so a negative width passed to LargeBackWall or
            // FreeStanding gives the same box as a positive one.
            Size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            BackPlaneOffset = Mathf.Max(0f, backPlaneOffset);
            // Kept as given, with no clamp; CreateObb lifts the box by it, so a negative value
            // sinks the box below the placement position.
            BottomOffset = bottomOffset;
            // Clearance never drops below 0.35 and interaction height never below 0.2, even when a
            // preset or a caller passes less.
            FrontClearance = Mathf.Max(0.35f, frontClearance);
            InteractionHeight = Mathf.Max(0.2f, interactionHeight);
        }

        /// <summary>
        /// Mainframe's front points along local back, the reverse of the other presets, and the
        /// fixture sits on the floor with a bottom offset of 0.
        /// </summary>
        public static FixtureFootprint Mainframe(float backOffset)
        {
            return new FixtureFootprint(
                Vector3.back,
                Vector3.forward,
                Vector3.up,
                new Vector3(1.55f, 2.2f, 0.82f),
                backOffset,
                0f,
                1.35f,
                1.15f);
        }

        /// <summary>
        /// Alarm is lifted 0.85 above its position, so with height 1 its box spans 0.85 to 1.85
        /// along the up axis before padding.
        /// </summary>
        public static FixtureFootprint Alarm(float backOffset)
        {
            return new FixtureFootprint(
                Vector3.forward,
                Vector3.back,
                Vector3.up,
                new Vector3(0.72f, 1f, 0.36f),
                backOffset,
                0.85f,
                1.05f,
                1.2f);
        }

        public static FixtureFootprint Vault(float backOffset)
        {
            return new FixtureFootprint(
                Vector3.forward,
                Vector3.back,
                Vector3.up,
                new Vector3(1f, 1.45f, 0.86f),
                backOffset,
                0f,
                1.15f,
                0.95f);
        }

        public static FixtureFootprint LargeBackWall(
            float width,
            float height,
            float depth,
            float backOffset,
            float frontClearance,
            float interactionHeight)
        {
            return new FixtureFootprint(
                Vector3.forward,
                Vector3.back,
                Vector3.up,
                new Vector3(width, height, depth),
                backOffset,
                0f,
                frontClearance,
                interactionHeight);
        }

        /// <summary>
        /// No back offset, and front clearance grows with depth: a depth of 1 gives 1.5.
        /// </summary>
        public static FixtureFootprint FreeStanding(float width, float height, float depth)
        {
            return new FixtureFootprint(
                Vector3.forward,
                Vector3.back,
                Vector3.up,
                new Vector3(width, height, depth),
                0f,
                0f,
                Mathf.Abs(depth) + 0.5f,
                0.6f);
        }

        private static Vector3 SafeAxis(Vector3 value, Vector3 fallback)
        {
            if (value.sqrMagnitude < 0.000001f)
                return fallback;

            return value.normalized;
        }
    }

    public static class FixtureReservationRegistry
    {
        /// <summary>
        /// Added to each half extent, so every box grows by 0.2 in width and depth and by 0.1 in
        /// height; facing fixtures must stand more than 0.2 apart to avoid a conflict.
        /// </summary>
        public const float HorizontalPadding = 0.1f;
        public const float VerticalPadding = 0.05f;

        /// <summary>
        /// The box axes come from the rotation, and the centre is raised along the rotated LocalUp
        /// by BottomOffset plus half the height. Example: Mainframe at the origin with no rotation
        /// gives centre (0, 1.1, 0) and half extents (0.875, 1.15, 0.51).
        /// </summary>
        public static FixtureReservationObb CreateObb(
            FixtureFootprint footprint,
            Vector3 position,
            Quaternion rotation)
        {
            Vector3 axisX = SafeAxis(rotation * Vector3.right, Vector3.right);
            Vector3 axisY = SafeAxis(rotation * Vector3.up, Vector3.up);
            Vector3 axisZ = SafeAxis(rotation * Vector3.forward, Vector3.forward);
            // If the rotated LocalUp collapses to near zero, the box's own Y axis is used instead.
            Vector3 localUp = SafeAxis(rotation * footprint.LocalUp, axisY);
            Vector3 center = position + (localUp * (footprint.BottomOffset + (footprint.Size.y * 0.5f)));
            Vector3 halfExtents = new Vector3(
                footprint.Size.x * 0.5f + HorizontalPadding,
                footprint.Size.y * 0.5f + VerticalPadding,
                footprint.Size.z * 0.5f + HorizontalPadding);
            return new FixtureReservationObb(center, halfExtents, axisX, axisY, axisZ);
        }

        /// <summary>
        /// Separating-axis test over fifteen candidate axes: the three faces of a, the three faces
        /// of b, and the nine cross products of their edges. The boxes overlap only if none of
        /// these axes separates them, and touching boxes count as overlapping because every test
        /// needs a strict excess.
        /// </summary>
        public static bool Overlaps(FixtureReservationObb a, FixtureReservationObb b)
        {
            Vector3[] axesA = { a.AxisX, a.AxisY, a.AxisZ };
            Vector3[] axesB = { b.AxisX, b.AxisY, b.AxisZ };
            float[] extentsA = { a.HalfExtents.x, a.HalfExtents.y, a.HalfExtents.z };
            float[] extentsB = { b.HalfExtents.x, b.HalfExtents.y, b.HalfExtents.z };
            // r holds b's axes expressed in a's frame, and absR holds their absolute values for
            // the radius sums.
            float[,] r = new float[3, 3];
            float[,] absR = new float[3, 3];

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    r[i, j] = Vector3.Dot(axesA[i], axesB[j]);
                    // The small epsilon keeps near-parallel edge pairs, whose cross product is
                    // almost zero, from showing a false separation through rounding.
                    absR[i, j] = Mathf.Abs(r[i, j]) + 0.000001f;
                }
            }

            // The offset between centres is projected onto a's axes, so the tests below work in
            // a's frame.
            Vector3 translation = b.Center - a.Center;
            float[] t =
            {
                Vector3.Dot(translation, axesA[0]),
                Vector3.Dot(translation, axesA[1]),
                Vector3.Dot(translation, axesA[2])
            };

            // On each axis of a, the offset is compared with a's half extent plus b's radius
            // projected onto that axis.
            for (int i = 0; i < 3; i++)
            {
                float ra = extentsA[i];
                float rb = extentsB[0] * absR[i, 0] + extentsB[1] * absR[i, 1] + extentsB[2] * absR[i, 2];
                if (Mathf.Abs(t[i]) > ra + rb)
                    return false;
            }

            // On each axis of b, the offset is re-projected through r before the same comparison.
            for (int i = 0; i < 3; i++)
            {
                float ra = extentsA[0] * absR[0, i] + extentsA[1] * absR[1, i] + extentsA[2] * absR[2, i];
                float rb = extentsB[i];
                float distance = Mathf.Abs(
                    t[0] * r[0, i] +
                    t[1] * r[1, i] +
                    t[2] * r[2, i]);
                if (distance > ra + rb)
                    return false;
            }

            // Cross products of each a axis with each b axis, written through the index rotations
            // i1, i2, j1 and j2 so that no cross product is built explicitly.
            for (int i = 0; i < 3; i++)
            {
                int i1 = (i + 1) % 3;
                int i2 = (i + 2) % 3;
                for (int j = 0; j < 3; j++)
                {
                    int j1 = (j + 1) % 3;
                    int j2 = (j + 2) % 3;
                    float distance = Mathf.Abs(t[i2] * r[i1, j] - t[i1] * r[i2, j]);
                    float ra = extentsA[i1] * absR[i2, j] + extentsA[i2] * absR[i1, j];
                    float rb = extentsB[j1] * absR[i, j2] + extentsB[j2] * absR[i, j1];
                    if (distance > ra + rb)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only queries. The label is null, so no idempotent match applies and any overlap, even
        /// with an identical reservation, counts as a conflict. Returns true when a conflict
        /// exists, the opposite sense of TryReserve.
        /// </summary>
        public static bool TryGetConflict(
            FixtureFootprint footprint,
            Vector3 position,
            Quaternion rotation,
            out FixtureReservationConflict conflict)
        {
            var obb = CreateObb(footprint, position, rotation);
            lock (Sync)
                return TryFindConflict(obb, null, null, out _, out conflict);
        }

        /// <summary>
        /// The shorter overloads use the label as the source as well.
        /// </summary>
        public static bool TryReserve(
            string label,
            FixtureFootprint footprint,
            Vector3 position,
            Quaternion rotation,
            out FixtureReservationConflict conflict)
        {
            return TryReserve(label, label, footprint, position, rotation, out _, out conflict);
        }

        public static bool TryReserve(
            string label,
            FixtureFootprint footprint,
            Vector3 position,
            Quaternion rotation,
            out FixtureReservationHandle handle,
            out FixtureReservationConflict conflict)
        {
            return TryReserve(label, label, footprint, position, rotation, out handle, out conflict);
        }

        public static bool TryReserve(
            string label,
            string source,
            FixtureFootprint footprint,
            Vector3 position,
            Quaternion rotation,
            out FixtureReservationHandle handle,
            out FixtureReservationConflict conflict)
        {
            // A blank label falls back to a fixed name and a blank source to the cleaned label, so
            // two unlabeled calls share a label and can match each other idempotently.
            string cleanLabel = Normalize(label, "unlabeled-fixture");
            string cleanSource = Normalize(source, cleanLabel);
            var obb = CreateObb(footprint, position, rotation);

            lock (Sync)
            {
                ReservationEntry idempotentEntry;
                // The check and the insert run under one lock, so no other caller can add an
                // overlapping box between them.
                if (TryFindConflict(obb, cleanLabel, cleanSource, out idempotentEntry, out conflict))
                {
                    handle = default;
                    return false;
                }

                // Same label, source and box as a stored entry: its id is handed back and nothing
                // is added, so a repeated call never creates a second entry.
                if (idempotentEntry != null)
                {
                    handle = new FixtureReservationHandle(idempotentEntry.Id, idempotentEntry.Label);
                    conflict = default;
                    return true;
                }

                // Ids start at 1 and only rise. ResetRunState does not reset them, so a handle
                // issued before a reset never matches a later entry.
                long id = _nextId++;
                Reservations.Add(new ReservationEntry(id, cleanLabel, cleanSource, obb));
                handle = new FixtureReservationHandle(id, cleanLabel);
                conflict = default;
                return true;
            }
        }

        /// <summary>
        /// All or nothing: every request is checked before any is stored, and a failure returns
        /// false with nothing added.
        /// </summary>
        public static bool TryReserveGroup(
            IReadOnlyList<FixtureReservationRequest> requests,
            out FixtureReservationGroup group,
            out FixtureReservationConflict conflict)
        {
            group = default;
            conflict = default;
            // Null or empty input fails with a default conflict.
            if (requests == null || requests.Count == 0)
                return false;

            var candidates = new GroupCandidate[requests.Count];
            lock (Sync)
            {
                for (int i = 0; i < requests.Count; i++)
                {
                    var request = requests[i];
                    string label = Normalize(request.Label, "unlabeled-fixture");
                    string source = Normalize(request.Source, label);
                    var obb = CreateObb(request.Footprint, request.Position, request.Rotation);
                    // Each request is checked against the stored entries first; an idempotent
                    // match records the existing entry for reuse instead of failing.
                    if (TryFindConflict(obb, label, source, out var existing, out conflict))
                        return false;

                    // Then it is checked against the earlier requests of the same group, which are
                    // not stored yet and so are invisible to TryFindConflict. A conflict here
                    // names the earlier request's label and source.
                    for (int j = 0; j < i; j++)
                    {
                        // Two requests that match one stored entry share it, not a conflict.
                        if (!Overlaps(obb, candidates[j].Obb)
                            || (existing != null && ReferenceEquals(existing, candidates[j].Existing)))
                            continue;

                        conflict = new FixtureReservationConflict(candidates[j].Label, candidates[j].Source);
                        return false;
                    }

                    candidates[i] = new GroupCandidate(label, source, obb, existing);
                }

                // The second pass stores only the new candidates. Handles come back in request
                // order, and reused entries keep their existing ids.
                var handles = new FixtureReservationHandle[candidates.Length];
                for (int i = 0; i < candidates.Length; i++)
                {
                    var candidate = candidates[i];
                    var entry = candidate.Existing;
                    if (entry == null)
                    {
                        long id = _nextId++;
                        entry = new ReservationEntry(
                            id,
                            candidate.Label,
                            candidate.Source,
                            candidate.Obb);
                        Reservations.Add(entry);
                    }

                    // Two requests that share one entry get handles with the same id.
                    handles[i] = new FixtureReservationHandle(entry.Id, entry.Label);
                }

                group = new FixtureReservationGroup(handles);
                return true;
            }
        }

        /// <summary>
        /// Checks each request only against the stored entries, not against each other, and reports
        /// the index of the first conflicting request; the index stays -1 when none conflicts.
        /// </summary>
        public static bool TryGetConflict(
            IReadOnlyList<FixtureReservationRequest> requests,
            out int requestIndex,
            out FixtureReservationConflict conflict)
        {
            requestIndex = -1;
            conflict = default;
            if (requests == null || requests.Count == 0)
                return false;

            lock (Sync)
            {
                for (int i = 0; i < requests.Count; i++)
                {
                    var request = requests[i];
                    var obb = CreateObb(request.Footprint, request.Position, request.Rotation);
                    if (TryFindConflict(obb, null, null, out _, out conflict))
                    {
                        requestIndex = i;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Measures distance in the horizontal plane only, ignoring height, and returns positive
        /// infinity when nothing is reserved. Example: a centre at (3, 7, 4) and a position at the
        /// origin give 5.
        /// </summary>
        public static float GetNearestReservationCenterDistance(Vector3 position)
        {
            lock (Sync)
            {
                if (Reservations.Count == 0)
                    return float.PositiveInfinity;

                float bestDistanceSqr = float.MaxValue;
                for (int i = 0; i < Reservations.Count; i++)
                {
                    Vector3 center = Reservations[i].Obb.Center;
                    float dx = center.x - position.x;
                    float dz = center.z - position.z;
                    float distanceSqr = dx * dx + dz * dz;
                    if (distanceSqr < bestDistanceSqr)
                        bestDistanceSqr = distanceSqr;
                }

                return Mathf.Sqrt(bestDistanceSqr);
            }
        }

        /// <summary>
        /// Removes the first entry with the handle's id; returns false for an invalid handle or an
        /// id that is no longer stored.
        /// </summary>
        public static bool Release(FixtureReservationHandle handle)
        {
            if (!handle.IsValid)
                return false;

            lock (Sync)
            {
                for (int i = 0; i < Reservations.Count; i++)
                {
                    if (Reservations[i].Id != handle.Id)
                        continue;

                    Reservations.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes one entry per handle and reports whether any was removed; when two handles share
        /// an id, the second finds nothing, which does not change the result.
        /// </summary>
        public static bool Release(FixtureReservationGroup group)
        {
            var handles = group.Handles;
            if (handles == null || handles.Length == 0)
                return false;

            bool removedAny = false;
            lock (Sync)
            {
                for (int h = 0; h < handles.Length; h++)
                {
                    var handle = handles[h];
                    if (!handle.IsValid)
                        continue;

                    // Scans backward from the newest entry, and the break stops after the first
                    // match.
                    for (int i = Reservations.Count - 1; i >= 0; i--)
                    {
                        if (Reservations[i].Id != handle.Id)
                            continue;

                        Reservations.RemoveAt(i);
                        removedAny = true;
                        break;
                    }
                }
            }

            return removedAny;
        }

        /// <summary>
        /// Removes every entry whose stored label equals the trimmed argument ordinally, so entries
        /// stored under the fallback name can be released by that name.
        /// </summary>
        public static bool Release(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
                return false;

            bool removedAny = false;
            lock (Sync)
            {
                for (int i = Reservations.Count - 1; i >= 0; i--)
                {
                    if (!string.Equals(Reservations[i].Label, label.Trim(), System.StringComparison.Ordinal))
                        continue;

                    Reservations.RemoveAt(i);
                    removedAny = true;
                }
            }

            return removedAny;
        }

        /// <summary>
        /// Empties the registry but keeps the id counter running.
        /// </summary>
        public static void ResetRunState()
        {
            lock (Sync)
                Reservations.Clear();
        }

        /// <summary>
        /// Walks the entries in insertion order and decides on the first box that overlaps the
        /// candidate: that entry is either an idempotent match or the conflict. A null label turns
        /// off the idempotent case.
        /// </summary>
        private static bool TryFindConflict(
            FixtureReservationObb candidate,
            string label,
            string source,
            out ReservationEntry idempotentEntry,
            out FixtureReservationConflict conflict)
        {
            idempotentEntry = null;
            for (int i = 0; i < Reservations.Count; i++)
            {
                var entry = Reservations[i];
                if (!Overlaps(candidate, entry.Obb))
                    continue;

                // Idempotent only when label and source match exactly and the boxes are
                // practically identical; any other overlap is a conflict, including one with the
                // same label in a shifted place.
                if (label != null &&
                    string.Equals(entry.Label, label, System.StringComparison.Ordinal) &&
                    string.Equals(entry.Source, source, System.StringComparison.Ordinal) &&
                    ApproximatelySame(candidate, entry.Obb))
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
        /// Centres must lie within 0.001 of each other (squared tolerance 0.000001) and half
        /// extents within 0.0001, and each pair of axes must be parallel or reversed to within
        /// about a quarter of a degree.
        /// </summary>
        private static bool ApproximatelySame(
            FixtureReservationObb a,
            FixtureReservationObb b)
        {
            float centerTolerance = 0.000001f;
            float axisTolerance = 0.99999f;
            if ((a.Center - b.Center).sqrMagnitude > centerTolerance)
                return false;
            if ((a.HalfExtents - b.HalfExtents).sqrMagnitude > 0.00000001f)
                return false;

            return Mathf.Abs(Vector3.Dot(a.AxisX, b.AxisX)) >= axisTolerance &&
                   Mathf.Abs(Vector3.Dot(a.AxisY, b.AxisY)) >= axisTolerance &&
                   Mathf.Abs(Vector3.Dot(a.AxisZ, b.AxisZ)) >= axisTolerance;
        }

        /// <summary>
        /// Unlike the footprint's helper, this one uses a length threshold of 0.0001 and normalises
        /// the fallback.
        /// </summary>
        private static Vector3 SafeAxis(Vector3 value, Vector3 fallback)
        {
            if (value.sqrMagnitude < 0.00000001f)
                return fallback.normalized;

            return value.normalized;
        }

        /// <summary>
        /// Trims a non-blank value; a blank or null value gives the fallback unchanged.
        /// </summary>
        private static string Normalize(string value, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();

            return fallback;
        }

        /// <summary>
        /// Guards both Reservations and _nextId; every public method that reads or changes them
        /// takes this lock.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly List<ReservationEntry> Reservations = new List<ReservationEntry>();
        private static long _nextId = 1;

        /// <summary>
        /// A class rather than a struct, so group reservation can tell by reference identity
        /// whether two requests matched the very same stored entry.
        /// </summary>
        private sealed class ReservationEntry
        {
            internal readonly long Id;
            internal readonly string Label;
            internal readonly string Source;
            internal readonly FixtureReservationObb Obb;

            internal ReservationEntry(
                long id,
                string label,
                string source,
                FixtureReservationObb obb)
            {
                Id = id;
                Label = label;
                Source = source;
                Obb = obb;
            }
        }

        /// <summary>
        /// One group request that has been checked but not yet stored. Existing is set when the
        /// request matched a stored entry idempotently, and is null when it needs a new entry.
        /// </summary>
        private readonly struct GroupCandidate
        {
            internal readonly string Label;
            internal readonly string Source;
            internal readonly FixtureReservationObb Obb;
            internal readonly ReservationEntry Existing;

            internal GroupCandidate(
                string label,
                string source,
                FixtureReservationObb obb,
                ReservationEntry existing)
            {
                Label = label;
                Source = source;
                Obb = obb;
                Existing = existing;
            }
        }
    }
}
