using System;
using System.Collections.Generic;

namespace TelviVia.Facility.Interior
{
    readonly struct EntranceAnchorVerdict
    {
        internal readonly bool Accepted;
        // Primary-gate failure: the anchor is outside the generated-tile band.
        internal readonly bool OffElevationBand;
        // Secondary failure: the anchor has no NavMesh. Tracked separately so a
        // band rejection is never masked by an unrelated NavMesh miss.
        internal readonly bool OffNavMesh;

        internal EntranceAnchorVerdict(bool accepted, bool offElevationBand, bool offNavMesh)
        {
            Accepted = accepted;
            OffElevationBand = offElevationBand;
            OffNavMesh = offNavMesh;
        }
    }

    /// <summary>
    /// Pure policy for entrance-derived interior start anchors.
    ///
    /// The generated-tile altitude band is the PRIMARY gate; NavMesh is a
    /// secondary live-walkability signal.
    /// </summary>
    internal static class InteriorEntranceAnchorPolicy
    {
        // Metres of tolerance added around the generated-tile altitude band, so an
        // anchor slightly off the sampled bounds still passes.
        internal const float ElevationBandToleranceMeters = 25f;

        // NavMesh sample radius around the anchor.
        internal const float NavMeshSampleRadiusMeters = 12f;

        // An entrance only vetoes an interior when its bundle has evaluated a
        // meaningful number of interior tiles.
        internal const int MinTilesForFailOpen = 3;

        /// <summary>
        /// Small navigation projections may be adopted. Larger projections stay a
        /// gate rejection rather than becoming a distant fabricated anchor.
        /// </summary>
        internal const float MaxAdoptedNavMeshSnapMeters = 1f;

        internal const float EntranceTileInsetMeters = 0.5f;
        internal const float EntranceTileVerticalToleranceMeters = 0.5f;

        internal enum EntranceRecoveryStep
        {
            None = 0,
            RefreshAnchors = 1,
            SuppressVeto = 2,
        }

        /// <summary>
        /// The outcome of re-scanning this bundle's entrance cluster and comparing
        /// it to the geometry that was in use.
        /// </summary>
        internal enum EntranceRefreshOutcome
        {
            Rescan = 0,       // the rescan derived different geometry
            Unvalidated = 1,  // the rescan could not be validated
            Unchanged = 2,    // the rescan ran and derived the SAME geometry
        }

        /// <summary>
        /// Adopt a NavMesh projection only while it is small. Zero means exact support.
        /// </summary>
        internal static bool ShouldAdoptNavMeshSnap(float snapDistanceMeters)
        {
            return snapDistanceMeters <= MaxAdoptedNavMeshSnapMeters;
        }

        /// <summary>
        /// Decide the next recovery step when the derived entrance anchor produced
        /// NO reachable interior room. Pure and side-effect free.
        ///
        /// A meaningful, all-unreachable sample first triggers an anchor refresh;
        /// suppression of the veto is reached only after a refresh was attempted.
        /// A bundle that evaluated too few tiles stays None.
        /// </summary>
        internal static EntranceRecoveryStep DecideRecoveryStep(
            bool alreadySuppressed,
            bool anchorRefreshAttempted,
            int tilesEvaluated,
            int tilesReachable,
            int minTilesEvaluated)
        {
            // Already suppressed: nothing left to do for this bundle.
            if (alreadySuppressed)
                return EntranceRecoveryStep.None;

            // Gate on a meaningful tile sample first.
            if (!ShouldFailOpen(tilesEvaluated, tilesReachable, minTilesEvaluated))
                return EntranceRecoveryStep.None;

            // A meaningful, all-unreachable sample triggers a refresh first.
            if (!anchorRefreshAttempted)
                return EntranceRecoveryStep.RefreshAnchors;

            // Refresh was attempted and recovery still produced nothing.
            return EntranceRecoveryStep.SuppressVeto;
        }

        /// <summary>
        /// Classify an entrance-cluster rescan against the geometry that was in use.
        /// When <paramref name="validated"/> is false the outcome is Unvalidated.
        /// </summary>
        internal static EntranceRefreshOutcome ClassifyRefresh(
            bool validated, bool differsFromPrevious)
        {
            if (!validated) return EntranceRefreshOutcome.Unvalidated;
            return differsFromPrevious
                ? EntranceRefreshOutcome.Rescan
                : EntranceRefreshOutcome.Unchanged;
        }

        /// <summary>
        /// The next step once a refresh has produced this outcome. Rescan warrants
        /// another refresh pass against the fresh anchors; Unvalidated falls through
        /// to suppression; Unchanged yields no further step.
        /// </summary>
        internal static EntranceRecoveryStep DecideStepAfterRefresh(
            EntranceRefreshOutcome outcome)
        {
            switch (outcome)
            {
                case EntranceRefreshOutcome.Rescan:
                    return EntranceRecoveryStep.RefreshAnchors;
                case EntranceRefreshOutcome.Unvalidated:
                    return EntranceRecoveryStep.SuppressVeto;
                default:
                    return EntranceRecoveryStep.None;
            }
        }

        /// <summary>
        /// Whether a previously-suppressed bundle may have its veto restored: only
        /// once it reaches at least one tile. Pure and side-effect free.
        /// </summary>
        internal static bool ShouldRestoreVeto(int tilesEvaluated, int tilesReachable)
        {
            return tilesEvaluated > 0 && tilesReachable > 0;
        }

        /// <summary>
        /// Decide whether an entrance-derived candidate is a genuine interior anchor.
        /// Pure and side-effect free.
        /// </summary>
        internal static EntranceAnchorVerdict Evaluate(
            float anchorY, bool hasNavMeshNearby, float bandMinY, float bandMaxY, float toleranceMeters)
        {
            bool offBand = !IsWithinElevationBand(anchorY, bandMinY, bandMaxY, toleranceMeters);
            bool offNavMesh = !hasNavMeshNearby;
            // Band is the primary gate. An off-band anchor is never saved by a
            // nearby NavMesh.
            return new EntranceAnchorVerdict(
                accepted: !offBand && !offNavMesh,
                offElevationBand: offBand,
                offNavMesh: offNavMesh);
        }

        /// <summary>y is within the inclusive band, allowing metre-scale tolerance.
        /// An inverted/unknown band (min > max) never rejects.</summary>
        internal static bool IsWithinElevationBand(
            float y, float bandMinY, float bandMaxY, float toleranceMeters)
        {
            if (bandMinY > bandMaxY)
                return true;
            float pad = toleranceMeters > 0f ? toleranceMeters : 0f;
            return y >= bandMinY - pad && y <= bandMaxY + pad;
        }

        /// <summary>
        /// Whether an anchor sits inside the entrance tile's bounds, inset
        /// horizontally and with a small vertical tolerance.
        /// </summary>
        internal static bool HoldsEntranceAnchor(
            float anchorX, float anchorY, float anchorZ,
            float tileMinX, float tileMinY, float tileMinZ,
            float tileMaxX, float tileMaxY, float tileMaxZ)
        {
            return anchorX >= tileMinX + EntranceTileInsetMeters
                && anchorX <= tileMaxX - EntranceTileInsetMeters
                && anchorZ >= tileMinZ + EntranceTileInsetMeters
                && anchorZ <= tileMaxZ - EntranceTileInsetMeters
                && anchorY >= tileMinY - EntranceTileVerticalToleranceMeters
                && anchorY <= tileMaxY + EntranceTileVerticalToleranceMeters;
        }

        /// <summary>
        /// Whether a bundle should lose its entrance veto for lacking evidence. Requires
        /// a meaningful tile sample AND zero reachable tiles on that sample.
        /// </summary>
        internal static bool ShouldFailOpen(int tilesEvaluated, int tilesReachable, int minTilesEvaluated)
        {
            return tilesEvaluated >= minTilesEvaluated && tilesReachable <= 0;
        }

        /// <summary>
        /// Build the elevation band from the entrance's saved tile bounds. Only the
        /// vertical extent is used. A null/empty/degenerate geometry yields false so
        /// the caller can fall open instead of rejecting on missing evidence.
        /// </summary>
        internal static bool TryBuildElevationBand(
            IReadOnlyList<float> tileBoundsMinY,
            IReadOnlyList<float> tileBoundsMaxY,
            out float bandMinY,
            out float bandMaxY)
        {
            bandMinY = 1f;
            bandMaxY = 0f;
            if (tileBoundsMinY == null || tileBoundsMaxY == null)
                return false;

            int count = tileBoundsMinY.Count < tileBoundsMaxY.Count
                ? tileBoundsMinY.Count
                : tileBoundsMaxY.Count;
            if (count <= 0)
                return false;

            float lo = float.MaxValue;
            float hi = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                if (tileBoundsMinY[i] < lo) lo = tileBoundsMinY[i];
                if (tileBoundsMaxY[i] > hi) hi = tileBoundsMaxY[i];
            }

            if (lo > hi)
                return false;

            bandMinY = lo;
            bandMaxY = hi;
            return true;
        }
    }
}
