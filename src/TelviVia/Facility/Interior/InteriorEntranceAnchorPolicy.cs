/*
 * Decides from plain numbers and flags whether entrance anchors are acceptable and whether a room
 * counts as reachable from the entrances or a lift. TryBuildElevationBand folds entrance-tile
 * bounds into an elevation band, and Evaluate checks each anchor against that band and against
 * NavMesh presence. Callers tally per-tile reachability with AddToReachabilityTally, and
 * ShouldFailOpen turns that tally into the one rule behind recovery. Recovery runs
 * DecideRecoveryStep, then ClassifyRefresh and DecideStepAfterRefresh after a rescan, and finally
 * DecideValidatedRecompute to settle which verdict stands. A lift may add a second origin through
 * DecideLiftOrigin, ShouldTryLiftOrigin and DecideReachability, and ShouldRedecideLiftOrigin says
 * when a stored lift decision is stale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Facility.Interior
{
    /// <summary>Result of validating one entrance anchor.</summary>
    internal readonly struct EntranceAnchorVerdict
    {
        /// <summary>
        /// True only when the anchor is neither off the band nor off the NavMesh; the two failure
        /// flags are set independently, so a caller sees every reason at once.
        /// </summary>
        internal readonly bool Accepted;
        internal readonly bool OffElevationBand;
        internal readonly bool OffNavMesh;

        internal EntranceAnchorVerdict(bool accepted, bool offElevationBand, bool offNavMesh)
        {
            Accepted = accepted;
            OffElevationBand = offElevationBand;
            OffNavMesh = offNavMesh;
        }
    }

    /// <summary>Whether a room is reachable, and the entrance path distance.</summary>
    internal readonly struct ReachabilityVerdict
    {
        internal readonly bool Reachable;
        /// <summary>
        /// Always the entrance path distance, even when only the lift made the room reachable.
        /// </summary>
        internal readonly float Distance;

        internal ReachabilityVerdict(bool reachable, float distance)
        {
            Reachable = reachable;
            Distance = distance;
        }
    }

    /// <summary>Identity of the lift controller and landing points an origin decision was made for.</summary>
    internal readonly struct LiftOriginInputs
    {
        internal readonly int ControllerId;
        internal readonly int TopPointId;
        internal readonly int BottomPointId;

        internal LiftOriginInputs(int controllerId, int topPointId, int bottomPointId)
        {
            ControllerId = controllerId;
            TopPointId = topPointId;
            BottomPointId = bottomPointId;
        }

        /// <summary>
        /// A zero id counts as a missing landing point.
        /// </summary>
        internal bool HasBothPoints => TopPointId != 0 && BottomPointId != 0;
    }

    /// <summary>
    /// Pure validation/policy for entrance anchors and entrance-to-room reachability. Operates
    /// on plain scalars (and passed-in callers may sample the Unity scene) but has no NavMesh,
    /// dungeon-graph, or player-position dependency itself.
    /// </summary>
    internal static class InteriorEntranceAnchorPolicy
    {
        /// <summary>Tolerance band around the dungeon-wide entrance elevation edge.</summary>
        internal const float ElevationBandToleranceMeters = 25f;

        /// <summary>NavMesh sample radius used for entrance-anchor validation.</summary>
        internal const float NavMeshSampleRadiusMeters = 12f;

        /// <summary>Minimum evaluated tiles required before reachability may fail open.</summary>
        internal const int MinTilesForFailOpen = 3;

        /// <summary>Only a snap of at most this distance toward the real floor may replace an anchor.</summary>
        internal const float MaxAdoptedNavMeshSnapMeters = 1f;

        /// <summary>
        /// Shrinks the tile horizontally for entrance anchors but widens it for lift landings, so
        /// an anchor must sit at least this far inside a tile while a landing may sit this far
        /// outside it.
        /// </summary>
        internal const float EntranceTileInsetMeters = 0.5f;
        /// <summary>
        /// Shared by both containment checks, which widen the tile by this much above and below.
        /// </summary>
        internal const float EntranceTileVerticalToleranceMeters = 0.5f;
        internal const int LiftOtherTileProbeLimit = 4;

        /// <summary>Accept a navmesh snap only when it is within <see cref="MaxAdoptedNavMeshSnapMeters"/>.</summary>
        internal static bool ShouldAdoptNavMeshSnap(float snapDistanceMeters)
        {
            // Inclusive: a snap of exactly 1 m is adopted, 1.01 m is not.
            return snapDistanceMeters <= MaxAdoptedNavMeshSnapMeters;
        }

        /// <summary>
        /// Escalates one step per call. It does nothing while suppression is already in place or
        /// while the tally does not fail open, then asks for an anchor refresh, and suppresses the
        /// veto only after a refresh was tried. Example with a minimum of 3: five tiles evaluated
        /// and none reachable asks for RefreshAnchors first and SuppressVeto on the next call,
        /// while two tiles evaluated and none reachable asks for nothing.
        /// </summary>
        internal static InteriorEntranceAnchorPolicy.EntranceRecoveryStep DecideRecoveryStep(
            bool alreadySuppressed, bool anchorRefreshAttempted,
            int tilesEvaluated, int tilesReachable, int minTilesEvaluated)
        {
            if (alreadySuppressed)
            {
                return InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None;
            }

            if (!ShouldFailOpen(tilesEvaluated, tilesReachable, minTilesEvaluated))
            {
                return InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None;
            }

            if (!anchorRefreshAttempted)
            {
                return InteriorEntranceAnchorPolicy.EntranceRecoveryStep.RefreshAnchors;
            }

            return InteriorEntranceAnchorPolicy.EntranceRecoveryStep.SuppressVeto;
        }

        /// <summary>
        /// Classifies a rescan's safety. Unvalidated means nothing fresh was measured and the
        /// caller must not accept it.
        /// </summary>
        internal static InteriorEntranceAnchorPolicy.EntranceRefreshOutcome ClassifyRefresh(bool validated, bool differsFromPrevious)
        {
            // Checked before the difference flag, so an unvalidated rescan is never reported as
            // changed.
            if (!validated)
            {
                return InteriorEntranceAnchorPolicy.EntranceRefreshOutcome.Unvalidated;
            }

            return differsFromPrevious
                ? InteriorEntranceAnchorPolicy.EntranceRefreshOutcome.Rescan
                : InteriorEntranceAnchorPolicy.EntranceRefreshOutcome.Unchanged;
        }

        /// <summary>
        /// Correction after a refresh: only a changed, validated rescan earns another policy pass.
        /// An unvalidated rescan defers to SuppressVeto; an unchanged one needs no further step.
        /// </summary>
        internal static InteriorEntranceAnchorPolicy.EntranceRecoveryStep DecideStepAfterRefresh(InteriorEntranceAnchorPolicy.EntranceRefreshOutcome outcome)
        {
            // Any outcome not listed here yields None.
            switch (outcome)
            {
                case InteriorEntranceAnchorPolicy.EntranceRefreshOutcome.Rescan: return InteriorEntranceAnchorPolicy.EntranceRecoveryStep.RefreshAnchors;
                case InteriorEntranceAnchorPolicy.EntranceRefreshOutcome.Unvalidated: return InteriorEntranceAnchorPolicy.EntranceRecoveryStep.SuppressVeto;
                default: return InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None;
            }
        }

        /// <summary>
        /// Needs at least one reachable tile; the number evaluated only has to be positive, not
        /// reach the fail-open minimum.
        /// </summary>
        internal static bool ShouldRestoreVeto(int tilesEvaluated, int tilesReachable)
        {
            return tilesEvaluated > 0 && tilesReachable > 0;
        }

        /// <summary>
        /// Outcome of a (possibly validated-rescan) reachability recompute, judged on
        /// evaluation mass rather than which step produced it.
        /// </summary>
        internal static InteriorEntranceAnchorPolicy.ValidatedRecomputeOutcome DecideValidatedRecompute(
            bool provisionalSuppressed,
            int provisionalReachable,
            int validatedEvaluated,
            int validatedReachable,
            int minTilesForFailOpen)
        {
            // When the provisional pass was neither suppressed nor had any reachable tile, the
            // validated pass is taken whatever it found. Otherwise, with a minimum of 3, a
            // validated pass of four tiles with none reachable is set aside (KeepProvisional),
            // while four tiles with one reachable replaces the provisional verdict.
            if (!provisionalSuppressed && provisionalReachable <= 0)
            {
                return InteriorEntranceAnchorPolicy.ValidatedRecomputeOutcome.AcceptValidated;
            }

            // A validated pass that would itself fail open does not replace the provisional verdict.
            return !ShouldFailOpen(validatedEvaluated, validatedReachable, minTilesForFailOpen)
                ? InteriorEntranceAnchorPolicy.ValidatedRecomputeOutcome.AcceptValidated
                : InteriorEntranceAnchorPolicy.ValidatedRecomputeOutcome.KeepProvisional;
        }

        /// <summary>
        /// The tolerance is passed in rather than read from ElevationBandToleranceMeters, so a
        /// caller may use another margin.
        /// </summary>
        internal static EntranceAnchorVerdict Evaluate(float anchorY, bool hasNavMeshNearby, float bandMinY, float bandMaxY, float toleranceMeters)
        {
            bool offElevationBand = !IsWithinElevationBand(anchorY, bandMinY, bandMaxY, toleranceMeters);
            bool offNavMesh = !hasNavMeshNearby;
            return new EntranceAnchorVerdict(
                accepted: !offElevationBand && !offNavMesh,
                offElevationBand: offElevationBand,
                offNavMesh: offNavMesh);
        }

        internal static bool IsWithinElevationBand(float y, float bandMinY, float bandMaxY, float toleranceMeters)
        {
            if (bandMinY > bandMaxY)
            {
                // Inverted/empty band: no usable edge to validate against, accept rather than guess.
                return true;
            }

            // A negative tolerance is treated as zero. Example: a band of 0 to 10 m with a 25 m
            // tolerance accepts y from −25 to 35 m, both ends inclusive.
            float tolerance = toleranceMeters > 0f ? toleranceMeters : 0f;
            return y >= bandMinY - tolerance && y <= bandMaxY + tolerance;
        }

        /// <summary>
        /// Horizontal bounds shrink by the inset on each side while vertical bounds grow by the
        /// tolerance. Example: a tile spanning x 0 to 10 accepts anchors with x from 0.5 to 9.5,
        /// and a tile narrower than 1 m on X or Z can hold no anchor.
        /// </summary>
        internal static bool HoldsEntranceAnchor(
            float anchorX, float anchorY, float anchorZ,
            float tileMinX, float tileMinY, float tileMinZ,
            float tileMaxX, float tileMaxY, float tileMaxZ)
        {
            return anchorX >= tileMinX + EntranceTileInsetMeters && anchorX <= tileMaxX - EntranceTileInsetMeters
                && anchorZ >= tileMinZ + EntranceTileInsetMeters && anchorZ <= tileMaxZ - EntranceTileInsetMeters
                && anchorY >= tileMinY - EntranceTileVerticalToleranceMeters
                && anchorY <= tileMaxY + EntranceTileVerticalToleranceMeters;
        }

        /// <summary>
        /// Horizontal bounds are widened here, so a landing just past a tile's edge still belongs
        /// to it. Example: a tile spanning x 0 to 10 accepts landings from −0.5 to 10.5, and
        /// because neighbours' widened bounds overlap, a landing near a shared edge can match both
        /// tiles.
        /// </summary>
        internal static bool HoldsLiftLanding(
            float landingX, float landingY, float landingZ,
            float tileMinX, float tileMinY, float tileMinZ,
            float tileMaxX, float tileMaxY, float tileMaxZ)
        {
            return landingX >= tileMinX - EntranceTileInsetMeters && landingX <= tileMaxX + EntranceTileInsetMeters
                && landingZ >= tileMinZ - EntranceTileInsetMeters && landingZ <= tileMaxZ + EntranceTileInsetMeters
                && landingY >= tileMinY - EntranceTileVerticalToleranceMeters
                && landingY <= tileMaxY + EntranceTileVerticalToleranceMeters;
        }

        /// <summary>
        /// The single named rule behind every veto-suppression / "could not reach" escalation
        /// decision: enough tiles evaluated and none of them reachable.
        /// </summary>
        internal static bool ShouldFailOpen(int tilesEvaluated, int tilesReachable, int minTilesEvaluated)
        {
            // A zero or negative reachable count counts as none. Example with a minimum of 3:
            // three evaluated and none reachable fails open; three evaluated with one reachable,
            // or two evaluated with none, does not.
            return tilesEvaluated >= minTilesEvaluated && !(tilesReachable > 0);
        }

        /// <summary>Adds one non-anchor tile to the reachability outcome tally used by <see cref="ShouldFailOpen"/>.</summary>
        internal static void AddToReachabilityTally(bool anchorTile, bool entranceReachable, ref int tilesEvaluated, ref int tilesReachable)
        {
            // Anchor tiles stay out of both counts, so they never help reach the fail-open minimum
            // and never hide a failure.
            if (anchorTile)
            {
                return;
            }

            tilesEvaluated++;
            if (entranceReachable)
            {
                tilesReachable++;
            }
        }

        /// <summary>
        /// Builds the elevation band (global min Y, global max Y) across entrance-tile bounds.
        /// Empty input -> false / caller keeps its empty-band sentinel (min > max), so every
        /// downstream band check stays permissive.
        /// </summary>
        internal static bool TryBuildElevationBand(
            IReadOnlyList<float> tileBoundsMinY, IReadOnlyList<float> tileBoundsMaxY,
            out float bandMinY, out float bandMaxY)
        {
            // Set to an inverted pair before any early return, so a false result still leaves a
            // band that IsWithinElevationBand accepts every height against.
            bandMinY = 1f;
            bandMaxY = 0f;
            if (tileBoundsMinY == null || tileBoundsMaxY == null)
            {
                return false;
            }

            // When the lists differ in length, only the shorter length is used and extra entries
            // are ignored.
            int count = Mathf.Min(tileBoundsMinY.Count, tileBoundsMaxY.Count);
            if (count <= 0)
            {
                return false;
            }

            float globalMinY = float.MaxValue;
            float globalMaxY = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                // The minimum and the maximum may come from different tiles: tiles at 0–4 m and
                // 10–14 m give a band of 0 to 14 m that also covers the gap between them.
                if (tileBoundsMinY[i] < globalMinY) { globalMinY = tileBoundsMinY[i]; }
                if (tileBoundsMaxY[i] > globalMaxY) { globalMaxY = tileBoundsMaxY[i]; }
            }

            // Catches input whose lowest minimum lies above its highest maximum, and input where
            // every entry is NaN, so neither extreme was ever set.
            if (globalMinY > globalMaxY)
            {
                return false;
            }

            bandMinY = globalMinY;
            bandMaxY = globalMaxY;
            return true;
        }

        /// <summary>
        /// Returned by DecideRecoveryStep and DecideStepAfterRefresh; the members run in escalation
        /// order, from doing nothing to refreshing anchors to suppressing the veto.
        /// </summary>
        internal enum EntranceRecoveryStep
        {
            None,
            RefreshAnchors,
            SuppressVeto
        }

        internal enum EntranceRefreshOutcome
        {
            Rescan,
            Unvalidated,
            Unchanged
        }

        internal enum ValidatedRecomputeOutcome
        {
            AcceptValidated,
            KeepProvisional
        }

        /// <summary>
        /// Chosen by OriginsFor; only EntrancesAndLift lets a lift's result count in
        /// DecideReachability and ShouldTryLiftOrigin.
        /// </summary>
        internal enum ReachabilityOrigins
        {
            EntrancesOnly,
            EntrancesAndLift
        }

        /// <summary>
        /// DecideRouteProof returns None when no player route is demanded and the point lies within
        /// the entrance band.
        /// </summary>
        internal enum RouteProof
        {
            None,
            EntranceRoute,
            PlayerRoute
        }

        /// <summary>
        /// Each failing value names the first check in DecideLiftOrigin that stopped the lift; only
        /// Accepted lets the far tile become an origin.
        /// </summary>
        internal enum LiftOriginOutcome
        {
            NoLift,
            BottomRejected,
            TopUnreached,
            Island,
            Accepted
        }

        /// <summary>
        /// The origin-decision rule as a pure function: a lift's far tile may join the proof
        /// only when the lift exists, its bottom landing is validated, its top is reached from
        /// an entrance, and it reaches a separate tile.
        /// </summary>
        internal static LiftOriginOutcome DecideLiftOrigin(
            bool hasLift, bool bottomValidated, bool topReachedFromEntrance, bool reachesOtherTile)
        {
            if (!hasLift)
            {
                return InteriorEntranceAnchorPolicy.LiftOriginOutcome.NoLift;
            }

            // A rejected bottom landing means the lift cannot carry players at all — the far
            // tile stops being an origin regardless of geometry.
            if (!bottomValidated)
            {
                return InteriorEntranceAnchorPolicy.LiftOriginOutcome.BottomRejected;
            }

            // Checked after the bottom landing, so a lift that fails both reports BottomRejected.
            if (!topReachedFromEntrance)
            {
                return InteriorEntranceAnchorPolicy.LiftOriginOutcome.TopUnreached;
            }

            // A genuine far tile is an extra candidate; a same-tile "far tile" is none.
            return reachesOtherTile
                ? InteriorEntranceAnchorPolicy.LiftOriginOutcome.Accepted
                : InteriorEntranceAnchorPolicy.LiftOriginOutcome.Island;
        }

        /// <summary>
        /// True when a refresh pass should re-run origin decision: an existing decision is
        /// reused only while every identity input is unchanged.
        /// </summary>
        internal static bool ShouldRedecideLiftOrigin(LiftOriginInputs decided, LiftOriginInputs current)
        {
            // Any single changed id forces a new decision; nothing is partly reused.
            return decided.ControllerId != current.ControllerId
                || decided.TopPointId != current.TopPointId
                || decided.BottomPointId != current.BottomPointId;
        }

        internal static bool ShouldTryLiftOrigin(ReachabilityOrigins origins, bool liftOriginUsable, bool entranceComplete)
        {
            // The lift is only a fallback: once the entrance route is complete, no lift attempt is
            // made.
            return origins == ReachabilityOrigins.EntrancesAndLift
                && liftOriginUsable
                && !entranceComplete;
        }

        internal static ReachabilityOrigins OriginsFor(bool entranceReachabilityOnly)
        {
            return entranceReachabilityOnly
                ? ReachabilityOrigins.EntrancesOnly
                : ReachabilityOrigins.EntrancesAndLift;
        }

        internal static ReachabilityVerdict DecideReachability(
            ReachabilityOrigins origins,
            bool entranceComplete,
            float entranceDistance,
            bool liftComplete)
        {
            // Example: with EntrancesOnly, a complete lift route and an incomplete entrance route
            // give unreachable.
            bool liftAllowed = origins == ReachabilityOrigins.EntrancesAndLift;
            return new ReachabilityVerdict(
                entranceComplete || (liftAllowed && liftComplete),
                entranceDistance);
        }

        /// <summary>
        /// Route-proof selector.
        /// </summary>
        internal static RouteProof DecideRouteProof(bool requirePlayerRoute, bool withinEntranceBand)
        {
            // Demanding a player route overrides the band check entirely.
            if (requirePlayerRoute)
            {
                return RouteProof.PlayerRoute;
            }

            return withinEntranceBand ? RouteProof.None : RouteProof.EntranceRoute;
        }

        internal static bool TryDecidePlayerRouteOrigins(
            bool anchorsValidated,
            bool vetoSuppressed,
            bool liftAccepted,
            bool liftTopWalked,
            out ReachabilityOrigins origins)
        {
            // Origins are written even when the method returns false; the lift joins only when it
            // was both accepted and its top was walked.
            origins = liftAccepted && liftTopWalked
                ? ReachabilityOrigins.EntrancesAndLift
                : ReachabilityOrigins.EntrancesOnly;

            // A player route is decided only beside validated entrance anchors and never
            // while the ordinary entrance route has been suppressed.
            return anchorsValidated && !vetoSuppressed;
        }
    }
}
