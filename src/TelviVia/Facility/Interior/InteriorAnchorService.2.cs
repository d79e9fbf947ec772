/*
 * Picks a dungeon tile to host interior content and supplies the entrance anchors, floor snapping
 * and NavMesh path estimates that the choice depends on. A tile query first runs
 * EnsureDungeonCacheFresh. It then resolves the entrance anchors: EntranceTeleport positions are
 * snapped to the floor and filtered by NavMesh and dungeon elevation band. Next it builds a
 * Candidate per non-excluded tile from area, room classification, doorways and a cached per-tile
 * reachability verdict, and ranks the selectable ones through InteriorCandidateGates. Every cache
 * is static and keyed by tile, and all are dropped when the hash of the dungeon's tile instance
 * IDs changes. An entrance-reachability veto can be suspended by TryRecoverEntranceReachability
 * and restored by ReevaluateReachabilitySuppression or by a later validated anchor resolution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using DunGen.Graph;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Facility.Interior.Placement;
using TelviVia.Facility.Interior.Placement.Authored;
using TelleTec;

namespace TelviVia.Facility.Interior
{
    /// <summary>
    /// All state is static, so every caller shares one set of caches and counters; ResetRunState
    /// and EnsureDungeonCacheFresh are the two places that clear the whole set, and only
    /// ResetRunState also zeroes the query counters.
    /// </summary>
    internal static class InteriorAnchorService
    {
        /// <summary>
        /// Incremented once per NavMesh.CalculatePath attempt made by TryEstimatePathDistance,
        /// whether or not the path completes, and by any outside caller of
        /// RecordNavMeshPathCalculation; a dungeon change does not reset it.
        /// </summary>
        public static int NavMeshPathCalculationCount { get; private set; }
        /// <summary>
        /// Counts the downward raycasts from TryResolveFloorPosition and ResolveTileProbe plus
        /// whatever outside callers report through RecordPhysicsQuery.
        /// </summary>
        public static int PhysicsQueryCount { get; private set; }

        /// <summary>
        /// Snapshot of one tile during selection: its snapped floor point, the measured metrics and
        /// the gate verdict; the properties only forward fields so ranking and logging can read
        /// them in one place.
        /// </summary>
        private readonly struct Candidate
        {
            public readonly Tile Tile;
            public readonly Vector3 FloorPosition;
            public readonly InteriorCandidateMetrics Metrics;
            public readonly InteriorCandidateVerdict Verdict;

            public Candidate(Tile tile, Vector3 floorPosition,
                InteriorCandidateMetrics metrics, InteriorCandidateVerdict verdict)
            {
                Tile = tile;
                FloorPosition = floorPosition;
                Metrics = metrics;
                Verdict = verdict;
            }

            public float Score => Verdict.Score;
            public float PathDistance => Metrics.PathDistance;
            public float HorizontalDistance => Metrics.HorizontalDistance;
            public float NormalizedDepth => Metrics.NormalizedDepth;
            public float NormalizedBranchDepth => Metrics.NormalizedBranchDepth;
            public float Area => Metrics.Area;
            public int DoorwayCount => Metrics.DoorwayCount;
            public bool IsOnMainPath => Metrics.IsOnMainPath;
        }

        /// <summary>
        /// Holds only successful selections per profile; a failed selection is never stored, so the
        /// next query for that profile runs the full tile scan again.
        /// </summary>
        private static readonly Dictionary<InteriorSelectionProfile, CachedSelection> CachedSelections =
            new Dictionary<InteriorSelectionProfile, CachedSelection>();
        /// <summary>
        /// Nearest entrance path estimate per tile, written together with
        /// CachedTileEntranceReachable by EnsureTileEntranceCache; tiles that hold an anchor get 0.
        /// </summary>
        private static readonly Dictionary<Tile, float> CachedTileEntrancePathDistances =
            new Dictionary<Tile, float>();
        /// <summary>
        /// The presence of a key here is what marks a tile as already evaluated;
        /// EnsureTileEntranceCache returns early on it, so both tile dictionaries must always be
        /// filled and cleared together.
        /// </summary>
        private static readonly Dictionary<Tile, bool> CachedTileEntranceReachable =
            new Dictionary<Tile, bool>();
        /// <summary>
        /// Tiles whose bounds hold an anchor; their automatic true verdicts are skipped by
        /// GetEntranceReachabilityTally so they never count as evidence for reachability.
        /// </summary>
        private static readonly HashSet<Tile> CachedEntranceAnchorTiles = new HashSet<Tile>();
        /// <summary>
        /// Exclusion answer per tile, computed from the flow name current at the first query for
        /// that tile.
        /// </summary>
        private static readonly Dictionary<Tile, bool> CachedTileExcluded =
            new Dictionary<Tile, bool>();
        /// <summary>
        /// Non-null only after a resolution in which at least one anchor passed
        /// FilterValidEntrancePositions; callers always receive a copy, never this list.
        /// </summary>
        private static List<Vector3>? CachedEntrancePositions;
        /// <summary>
        /// Starts at 0, which is also what GetCurrentDungeonHash returns when no dungeon exists, so
        /// with no dungeon the freshness check finds nothing to clear.
        /// </summary>
        private static int CachedDungeonHash;

        // Set while the last entrance resolution found no validated anchor and handed back the
        // raw entrance marker instead. The first validated resolution afterwards drops every
        // tile verdict computed from the provisional anchors.
        private static bool LastEntranceResolutionWasProvisional;

        // When validated anchors exist but every non-anchor tile fails the connectivity veto,
        // treat it as evidence against the anchors rather than the dungeon: recompute with the
        // veto off and log loudly. The per-dungeon hash, EnsureDungeonCacheFresh, and the
        // fail-open reset all clear this.
        private static bool ReachabilityVetoSuppressed;

        // One anchor refresh per dungeon hash.
        private static bool AnchorRefreshAttempted;

        // One rejection warning per resolution attempt (reset on a successful refresh), so a
        // repeated query with rejected anchors stays observable without becoming a log storm.
        private static bool AnchorRejectionWarningLogged;

        // Living provisional re-resolve: a query that finds no entrance must not cache
        // FindMainEntrancePosition forever. It is cached briefly and, within the window, a fresh
        // EntranceTeleport query may promote the set to real anchors and invalidate the
        // provisional-derived tile verdicts.
        private const int ProvisionalEntranceReresolveFrames = 30;
        /// <summary>
        /// Raw, unvalidated anchors returned while no anchor passes the filter, reused only for
        /// ProvisionalEntranceReresolveFrames frames after ProvisionalEntranceFrame.
        /// </summary>
        private static List<Vector3>? ProvisionalEntrancePositions;
        private static int ProvisionalEntranceFrame;

        /// <summary>
        /// Resets everything EnsureDungeonCacheFresh resets, plus the dungeon hash and both query
        /// counters; the room classifier is reset with it so its verdicts cannot outlive the tile
        /// caches.
        /// </summary>
        internal static void ResetRunState()
        {
            CachedSelections.Clear();
            TileRoomClassifierRuntime.ResetRunState();
            CachedTileEntrancePathDistances.Clear();
            CachedTileEntranceReachable.Clear();
            CachedEntranceAnchorTiles.Clear();
            CachedTileExcluded.Clear();
            CachedEntrancePositions = null;
            CachedDungeonHash = 0;
            LastEntranceResolutionWasProvisional = false;
            ReachabilityVetoSuppressed = false;
            AnchorRefreshAttempted = false;
            AnchorRejectionWarningLogged = false;
            ProvisionalEntrancePositions = null;
            ProvisionalEntranceFrame = 0;
            NavMeshPathCalculationCount = 0;
            PhysicsQueryCount = 0;
        }

        internal static void RecordNavMeshPathCalculation()
        {
            NavMeshPathCalculationCount++;
        }

        /// <summary>
        /// Zero or negative counts are ignored, so the counter can only grow between resets.
        /// </summary>
        internal static void RecordPhysicsQuery(int count = 1)
        {
            if (count > 0)
            {
                PhysicsQueryCount += count;
            }
        }

        /// <summary>
        /// The Generic profile shares the per-profile selection cache with every other caller of
        /// TryGetInteriorTile.
        /// </summary>
        internal static bool TryGetPrimaryInteriorTile(out InteriorTileSelection selection)
        {
            return TryGetInteriorTile(InteriorSelectionProfile.Generic, out selection);
        }

        internal static bool TryGetInteriorTile(InteriorSelectionProfile profile,
            out InteriorTileSelection selection)
        {
            // Must run before the cache lookup, or a selection from the previous dungeon's tiles
            // could be returned for the new one.
            EnsureDungeonCacheFresh();

            if (CachedSelections.TryGetValue(profile, out CachedSelection cachedSelection)
                && cachedSelection.HasSelection)
            {
                selection = cachedSelection.Selection;
                return true;
            }

            // Only a success is cached below; a miss leaves the profile absent so later calls
            // retry the scan.
            bool found = TrySelectInteriorTile(profile, out selection);

            if (found)
            {
                CachedSelections[profile] = new CachedSelection(selection, hasSelection: true);
            }

            return found;
        }

        /// <summary>
        /// Answers from three sources in order: the validated cache, the provisional set while its
        /// frame window is open, or a fresh scan of EntranceTeleport objects followed by
        /// validation. Each answer is a new list, so callers may modify what they get without
        /// touching the caches.
        /// </summary>
        internal static List<Vector3> GetInteriorEntrancePositions()
        {
            EnsureDungeonCacheFresh();

            if (CachedEntrancePositions != null)
            {
                return new List<Vector3>(CachedEntrancePositions);
            }

            // Bounded per query even when every entrance is rejected: a round with zero usable
            // anchors must not re-run the entrance walk on every candidate tile.
            if (ProvisionalEntrancePositions != null
                && Time.frameCount - ProvisionalEntranceFrame < ProvisionalEntranceReresolveFrames)
            {
                // Example: provisional anchors stored at frame 100 are reused through frame 129;
                // at frame 130 the difference equals 30 and the scene is scanned again.
                return new List<Vector3>(ProvisionalEntrancePositions);
            }

            List<Vector3> raw = new List<Vector3>();

            // Scans the loaded scene on every call that reaches here, which is why the validated
            // and provisional results above are kept.
            foreach (EntranceTeleport entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                // Fire-exit contract: the building->exit teleports are not dungeon placement anchors.
                // Source of truth is the authored contract (isEntranceToBuilding), never a name scan;
                // a doorway without an entrancePoint anchors off its own transform.
                if (entrance == null || entrance.isEntranceToBuilding)
                {
                    continue;
                }

                Transform anchor = entrance.entrancePoint != null ? entrance.entrancePoint : entrance.transform;
                // ResolveFloorPosition keeps the unsnapped point when no floor is hit, so an
                // anchor is still produced without a floor collider under it.
                raw.Add(ResolveFloorPosition(anchor.position));
            }

            if (raw.Count == 0)
            {
                // With no qualifying teleport at all, the main entrance position becomes the
                // single raw point and still goes through the same validation.
                raw.Add(RoundManager.FindMainEntrancePosition(false, false));
            }

            // Validation may drop some or all points; the surviving points may also have been
            // moved onto the NavMesh.
            List<Vector3> valid = FilterValidEntrancePositions(raw);

            if (valid.Count == 0)
            {
                // Nothing to walk to yet. Hand back the raw spawn marker as a BOUNDED provisional
                // anchor rather than caching it: the verdict cache must not treat MainEntrance as
                // the truth while the running game objects can legitimately yield real anchors.
                LastEntranceResolutionWasProvisional = true;
                // The raw list is stored directly; it is never handed out, only copied, so later
                // callers cannot alter it.
                ProvisionalEntrancePositions = raw;
                ProvisionalEntranceFrame = Time.frameCount;
                return new List<Vector3>(raw);
            }

            if (LastEntranceResolutionWasProvisional)
            {
                // First authoritative resolution of a (possibly provisional-derived) dungeon:
                // every connectivity verdict and heuristic distance must be recomputed against
                // the real anchors, and the veto restored against them.
                CachedTileEntrancePathDistances.Clear();
                CachedTileEntranceReachable.Clear();
                CachedEntranceAnchorTiles.Clear();
                // Cleared only after the tile caches, so the next provisional-to-validated switch
                // is detected again if anchors are lost and provisional ones return.
                LastEntranceResolutionWasProvisional = false;
                if (ReachabilityVetoSuppressed)
                {
                    ReachabilityVetoSuppressed = false;
                    AnchorRefreshAttempted = false;
                    CoreDiagnostics.Log?.LogWarning(
                        $"[ZENRIRIX.InteriorAnchor] REACHABILITY_FAIL_OPEN_END reason=validated-anchors-resolved anchors={valid.Count}. Restoring the entrance-reachability veto and recomputing every tile verdict from the validated anchors.");
                }
            }

            // A validated set replaces any provisional one, and the rejection warning is re-armed
            // so a later resolution with rejected anchors logs once more.
            ProvisionalEntrancePositions = null;
            ProvisionalEntranceFrame = 0;
            AnchorRejectionWarningLogged = false;

            // From here AreEntranceAnchorsValidated is true until InvalidateEntranceCache,
            // EnsureDungeonCacheFresh or ResetRunState clears the field.
            CachedEntrancePositions = valid;
            return new List<Vector3>(CachedEntrancePositions);
        }

        /// <summary>
        /// True once the cached entrance anchors came from a real query. Provisional or
        /// missing anchors are not evidence, so any consumer that wants to revise a placement
        /// against entrance geometry must ask this first.
        /// </summary>
        internal static bool AreEntranceAnchorsValidated => CachedEntrancePositions != null;

        /// <summary>
        /// Drops the resolved entrance anchors so the next GetInteriorEntrancePositions() call
        /// re-queries the world. Deliberately does NOT touch the per-tile verdict or
        /// path-distance caches; the caller decides how far to invalidate.
        /// </summary>
        private static void InvalidateEntranceCache()
        {
            // The provisional set is cleared too; otherwise a call inside the 30-frame window
            // would return the provisional copy instead of scanning the scene.
            CachedEntrancePositions = null;
            ProvisionalEntrancePositions = null;
            ProvisionalEntranceFrame = 0;
        }

        private static List<Vector3> FilterValidEntrancePositions(List<Vector3> points)
        {
            List<Vector3> filtered = new List<Vector3>(points.Count);

            // A building exit EntranceTeleport can resolve to a point well outside the dungeon.
            // Accepting it poisons the dungeon depth, main path, and the reachability veto, so
            // each point must be walkable and elevation-consistent before any consumer sees it.
            float bandMin, bandMax;
            // On failure the band stays inverted (min 1, max 0), the same values
            // TryGetDungeonElevationBand writes; how such a band is judged is left to
            // InteriorEntranceAnchorPolicy.Evaluate.
            if (!TryGetDungeonElevationBand(out bandMin, out bandMax))
            {
                bandMin = 1f;
                bandMax = 0f;
            }

            int rejectedOffBand = 0;
            int rejectedOffNavMesh = 0;

            for (int i = 0; i < points.Count; i++)
            {
                Vector3 point = points[i];
                // Searches up to 12 units around the point for the nearest NavMesh position; the
                // hit is also the candidate snap target below.
                bool onNavMesh = NavMesh.SamplePosition(
                    point, out NavMeshHit navHit, 12f, NavMesh.AllAreas);

                // The policy combines the point height, the NavMesh result and the dungeon band
                // widened by a tolerance of 25 into a single accept or reject verdict.
                EntranceAnchorVerdict verdict = InteriorEntranceAnchorPolicy.Evaluate(
                    point.y, onNavMesh,
                    bandMin, bandMax,
                    25f);

                if (verdict.Accepted)
                {
                    // ShouldAdoptNavMeshSnap decides from the snap distance whether the stored
                    // anchor moves onto the sampled NavMesh point or keeps the floor-snapped
                    // point.
                    float snapDistance = Vector3.Distance(point, navHit.position);
                    filtered.Add(InteriorEntranceAnchorPolicy.ShouldAdoptNavMeshSnap(snapDistance)
                        ? navHit.position
                        : point);
                    continue;
                }

                // One rejected point can be counted in both tallies, so offElevationBand plus
                // offNavMesh may exceed the number of rejected points in the warning.
                if (verdict.OffElevationBand)
                {
                    rejectedOffBand++;
                }
                if (verdict.OffNavMesh)
                {
                    rejectedOffNavMesh++;
                }
            }

            // Logged at most once until a successful resolution clears the flag in
            // GetInteriorEntrancePositions.
            if (filtered.Count < points.Count && !AnchorRejectionWarningLogged)
            {
                AnchorRejectionWarningLogged = true;
                CoreDiagnostics.Log?.LogWarning(
                    $"[ZENRIRIX.InteriorAnchor] Rejected {points.Count - filtered.Count} of {points.Count} facility entrance anchor(s): offElevationBand={rejectedOffBand}, offNavMesh={rejectedOffNavMesh}, band={bandMin:0.0}..{bandMax:0.0} (+/-{25f:0.0}). {(filtered.Count == 0 ? "No usable anchor this query; not caching, will re-resolve." : "Keeping the validated anchors.")}");
            }

            return filtered;
        }

        /// <summary>
        /// Elevation band spanned by the dungeon's batched tile bounds — the geometry the entrance
        /// anchors are supposed to belong to. False before the dungeon exists.
        /// </summary>
        private static bool TryGetDungeonElevationBand(out float bandMinY, out float bandMaxY)
        {
            bandMinY = 1f;
            bandMaxY = 0f;

            // Each link of the chain may be missing before generation; any null link yields a null
            // dungeon and the band is reported as unavailable.
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
            {
                return false;
            }

            List<float> tileMinYs = new List<float>(dungeon.AllTiles.Count);
            List<float> tileMaxYs = new List<float>(dungeon.AllTiles.Count);

            for (int i = 0; i < dungeon.AllTiles.Count; i++)
            {
                Tile tile = dungeon.AllTiles[i];
                // Null tiles are skipped, so the band is built from the remaining tiles' vertical
                // extents only.
                if (tile == null)
                {
                    continue;
                }

                Bounds bounds = tile.Bounds;
                tileMinYs.Add(bounds.min.y);
                tileMaxYs.Add(bounds.max.y);
            }

            // Whether the collected extents form a usable band, and its limits, are decided
            // entirely by the policy.
            return InteriorEntranceAnchorPolicy.TryBuildElevationBand(
                tileMinYs, tileMaxYs, out bandMinY, out bandMaxY);
        }

        /// <summary>
        /// Never fails: it returns the floor hit when there is one, otherwise the input point
        /// unchanged.
        /// </summary>
        internal static Vector3 ResolveFloorPosition(Vector3 origin)
        {
            return TryResolveFloorPosition(origin, out Vector3 floor) ? floor : origin;
        }

        /// <summary>
        /// Casts from 5 units above the origin downward for 12 units, covering 5 above to 7 below;
        /// for example, an origin at y 10 probes from y 15 down to y 3. The layer mask comes from
        /// StartOfRound, so without that instance no ray is cast and nothing is counted.
        /// </summary>
        internal static bool TryResolveFloorPosition(Vector3 origin, out Vector3 floor)
        {
            floor = origin;
            StartOfRound vanilla = StartOfRound.Instance;
            if (vanilla == null)
            {
                return false;
            }

            RecordPhysicsQuery();
            if (Physics.Raycast(
                origin + Vector3.up * 5f,
                Vector3.down,
                out RaycastHit hit,
                12f,
                vanilla.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore))
            {
                floor = hit.point;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ignores whether a complete path was found; on failure the value is the straight-line
        /// distance.
        /// </summary>
        internal static float EstimatePathDistance(Vector3 from, Vector3 to)
        {
            TryEstimatePathDistance(from, to, out float distance);
            return distance;
        }

        /// <summary>
        /// Snaps both ends onto the NavMesh within 12 units, then sums the corner-to-corner lengths
        /// of a complete path. Example: corners (0,0,0), (3,0,0), (3,0,4) give 3 + 4 = 7. If either
        /// snap fails, the path is incomplete or it has fewer than two corners, the result is the
        /// straight distance between the unsnapped points and the method returns false.
        /// </summary>
        private static bool TryEstimatePathDistance(Vector3 from, Vector3 to, out float distance)
        {
            if (NavMesh.SamplePosition(from, out NavMeshHit fromHit, 12f, NavMesh.AllAreas)
                && NavMesh.SamplePosition(to, out NavMeshHit toHit, 12f, NavMesh.AllAreas))
            {
                NavMeshPath path = new NavMeshPath();
                // Counted before the path call, so failed and partial paths also count, but only
                // when both ends snapped.
                RecordNavMeshPathCalculation();
                if (NavMesh.CalculatePath(fromHit.position, toHit.position, NavMesh.AllAreas, path)
                    && path.status == NavMeshPathStatus.PathComplete
                    && path.corners != null
                    && path.corners.Length > 1)
                {
                    float total = 0f;
                    for (int i = 1; i < path.corners.Length; i++)
                    {
                        total += Vector3.Distance(path.corners[i - 1], path.corners[i]);
                    }

                    distance = total;
                    return true;
                }
            }

            distance = Vector3.Distance(from, to);
            return false;
        }

        /// <summary>
        /// Nearest estimate over all anchors, complete paths or not; an empty or null list gives 0.
        /// </summary>
        internal static float EstimateNearestPathDistance(IReadOnlyList<Vector3> fromPoints, Vector3 to)
        {
            TryEstimateNearestPathDistance(fromPoints, to, out float nearestDistance, out _);
            return nearestDistance;
        }

        /// <summary>
        /// Tracks two minima: the nearest estimate over every anchor and the nearest over complete
        /// paths only. Example: anchor A has a complete path of 40, anchor B only a straight-line
        /// fallback of 15; the outputs are 15 and 40 and the method returns true. The return value
        /// means at least one anchor reached the point by a complete path.
        /// </summary>
        private static bool TryEstimateNearestPathDistance(IReadOnlyList<Vector3> fromPoints,
            Vector3 to, out float nearestDistance, out float nearestCompleteDistance)
        {
            nearestDistance = 0f;
            nearestCompleteDistance = 0f;

            if (fromPoints == null || fromPoints.Count == 0)
            {
                return false;
            }

            float nearest = float.MaxValue;
            float nearestComplete = float.MaxValue;

            for (int i = 0; i < fromPoints.Count; i++)
            {
                bool complete = TryEstimatePathDistance(fromPoints[i], to, out float distance);
                nearest = Mathf.Min(nearest, distance);
                if (complete)
                {
                    nearestComplete = Mathf.Min(nearestComplete, distance);
                }
            }

            // Reports 0 instead of float.MaxValue when no distance was recorded.
            nearestDistance = nearest == float.MaxValue ? 0f : nearest;
            if (nearestComplete == float.MaxValue)
            {
                return false;
            }

            nearestCompleteDistance = nearestComplete;
            return true;
        }

        /// <summary>
        /// Not cached. The distance is the nearest complete path when one exists, otherwise the
        /// nearest estimate of any kind. The result is also true while the veto is suppressed, even
        /// with no complete path.
        /// </summary>
        internal static bool TryGetEntrancePathDistance(Vector3 to, out float distance,
            IReadOnlyList<Vector3> fromPoints = null)
        {
            bool reachable = TryEstimateNearestPathDistance(
                fromPoints ?? GetInteriorEntrancePositions(),
                to,
                out float nearest,
                out float nearestComplete);

            distance = reachable ? nearestComplete : nearest;
            return reachable || ReachabilityVetoSuppressed;
        }

        /// <summary>
        /// The first call for a tile computes and stores the value using the fromPoints given then;
        /// later calls return the stored value even if they pass different points.
        /// </summary>
        internal static float EstimateTileEntrancePathDistance(Tile tile,
            IReadOnlyList<Vector3> fromPoints = null)
        {
            EnsureDungeonCacheFresh();

            if (tile == null)
            {
                return 0f;
            }

            EnsureTileEntranceCache(tile, fromPoints);
            return CachedTileEntrancePathDistances[tile];
        }

        /// <summary>
        /// A suppressed veto overrides the stored verdict without rewriting it, so restoring the
        /// veto brings back each tile's original answer.
        /// </summary>
        internal static bool IsTileReachableFromEntrance(Tile tile, IReadOnlyList<Vector3> fromPoints = null)
        {
            EnsureDungeonCacheFresh();

            if (tile == null)
            {
                return false;
            }

            EnsureTileEntranceCache(tile, fromPoints);
            return ReachabilityVetoSuppressed || CachedTileEntranceReachable[tile];
        }

        /// <summary>
        /// Cached per tile, so a flow name change within the same dungeon hash does not alter
        /// answers already given.
        /// </summary>
        internal static bool IsTileExcludedFromPlacement(Tile tile)
        {
            EnsureDungeonCacheFresh();

            if (tile == null)
            {
                return false;
            }

            if (CachedTileExcluded.TryGetValue(tile, out bool excluded))
            {
                return excluded;
            }

            excluded = InteriorTileExclusionPolicy.IsExcluded(
                ResolveCurrentFlowName(), tile.name);
            CachedTileExcluded[tile] = excluded;
            return excluded;
        }

        /// <summary>
        /// Placement-time gate: true when a point sits outside the elevation band the
        /// *validated* entrance anchors occupy. Deliberately false without validated anchors —
        /// refusing every placement while anchoring is unavailable would be the
        /// vetoed=notReachableFromEntrance failure mode in reverse. Reuses the anchor policy's
        /// own band verdict, so placement and the anchor filter can never disagree about what
        /// "belongs" to the entrance.
        /// </summary>
        internal static bool NeedsEntranceRouteProof(Vector3 floorPosition, IReadOnlyList<Vector3> fromPoints = null)
        {
            if (!AreEntranceAnchorsValidated)
            {
                return false;
            }

            // Supplied points replace the cache, but only once validated anchors exist; without
            // them the method has already returned false.
            IReadOnlyList<Vector3> anchors = fromPoints ?? CachedEntrancePositions;
            if (anchors == null || anchors.Count == 0)
            {
                return false;
            }

            // Builds the band from the lowest and highest anchor heights; a single anchor gives a
            // band of zero height that the tolerance of 25 passed to the policy then widens.
            float anchorMin = float.MaxValue;
            float anchorMax = float.MinValue;
            for (int i = 0; i < anchors.Count; i++)
            {
                float y = anchors[i].y;
                if (y < anchorMin)
                {
                    anchorMin = y;
                }
                if (y > anchorMax)
                {
                    anchorMax = y;
                }
            }

            return !InteriorEntranceAnchorPolicy.IsWithinElevationBand(
                floorPosition.y, anchorMin, anchorMax,
                25f);
        }

        /// <summary>
        /// Non-anchor tile tally behind the current verdict cache (refreshed when materialization
        /// first asks about each tile): the single source for the fail-open evidence line and
        /// every veto consumer's re-evaluation counter.
        /// </summary>
        internal static void GetEntranceReachabilityTally(out int tilesEvaluated, out int tilesReachable)
        {
            // Counts only tiles already evaluated into the verdict cache, so the tally grows as
            // consumers query more tiles and restarts at zero whenever that cache is cleared.
            tilesEvaluated = 0;
            tilesReachable = 0;
            foreach (KeyValuePair<Tile, bool> entry in CachedTileEntranceReachable)
            {
                if (CachedEntranceAnchorTiles.Contains(entry.Key))
                {
                    continue;
                }

                tilesEvaluated++;
                if (entry.Value)
                {
                    tilesReachable++;
                }
            }
        }

        /// <summary>
        /// Called by any materialization consumer right after it re-scans with new
        /// IsTileReachableFromEntrance answers: if the policy sees enough reachable non-anchor
        /// tiles since the fail-open, the suppression is over — restore the veto for the rest
        /// of the round.
        /// </summary>
        internal static void ReevaluateReachabilitySuppression()
        {
            // Only acts during a suppression; otherwise the tally is not even computed.
            if (!ReachabilityVetoSuppressed)
            {
                return;
            }

            GetEntranceReachabilityTally(out int tilesEvaluated, out int tilesReachable);
            if (InteriorEntranceAnchorPolicy.ShouldRestoreVeto(tilesEvaluated, tilesReachable))
            {
                ReachabilityVetoSuppressed = false;
                // Re-arms the one anchor refresh so a later all-unreachable observation in the
                // same dungeon tries re-resolution again before suppressing.
                AnchorRefreshAttempted = false;
                CoreDiagnostics.Log?.LogWarning(
                    $"[ZENRIRIX.InteriorAnchor] REACHABILITY_FAIL_OPEN_END reason=reachable-tiles-observed tilesEvaluated={tilesEvaluated} tilesReachable={tilesReachable}. The entrance-reachability veto is back on for the rest of the round.");
            }
        }

        /// <summary>
        /// All-tiles-unreachable recovery, shared by every materialization consumer. First
        /// encounter per dungeon: re-resolve the entrance anchors (once per dungeon hash) and
        /// restart THIS scan with the veto still in force. Another all-unreachable observation
        /// after a refresh is evidence against the anchors, not the dungeon: suppress the veto
        /// and log.
        /// </summary>
        internal static InteriorEntranceAnchorPolicy.EntranceRecoveryStep TryRecoverEntranceReachability(
            string context, out List<Vector3> entrances)
        {
            entrances = null;
            GetEntranceReachabilityTally(out int evaluated, out int reachable);
            // The policy picks the step from the current suppression and refresh flags, the
            // non-anchor tally and a fixed argument of 3; None returns at once without touching
            // any state.
            InteriorEntranceAnchorPolicy.EntranceRecoveryStep step =
                InteriorEntranceAnchorPolicy.DecideRecoveryStep(
                    ReachabilityVetoSuppressed,
                    AnchorRefreshAttempted,
                    evaluated,
                    reachable,
                    3);

            if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None)
            {
                return step;
            }

            if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.RefreshAnchors)
            {
                // Set before the refresh so this dungeon hash gets at most one refresh, unless a
                // veto restore re-arms it.
                AnchorRefreshAttempted = true;
                // Captured before invalidation nulls the field; it may be null when no validated
                // set existed, which AreSamePointSets treats as different from any resolved set.
                List<Vector3> previousAnchors = CachedEntrancePositions;
                InvalidateEntranceCache();
                // The new resolution may itself be provisional;
                // LastEntranceResolutionWasProvisional, read just below, tells the two apart.
                List<Vector3> refreshed = GetInteriorEntrancePositions();

                // ClassifyRefresh receives whether the new anchors were validated and whether they
                // differ from the old set; the policy then maps that to the next step.
                step = InteriorEntranceAnchorPolicy.DecideStepAfterRefresh(
                    InteriorEntranceAnchorPolicy.ClassifyRefresh(
                        !LastEntranceResolutionWasProvisional,
                        !AreSamePointSets(previousAnchors, refreshed)));
                // Handed back whatever step follows, so the caller can re-scan with the anchors
                // just resolved.
                entrances = refreshed;

                if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.RefreshAnchors)
                {
                    // Verdicts were mixed across two anchor sets; drop every tile verdict that
                    // was pathed from the OLD anchors before this scan counts anything.
                    // The anchor-tile marks go with them: a tile the old set put under an anchor
                    // is not guaranteed to be under the new one.
                    CachedTileEntrancePathDistances.Clear();
                    CachedTileEntranceReachable.Clear();
                    CachedEntranceAnchorTiles.Clear();
                    CoreDiagnostics.Log?.LogWarning(
                        $"[ZENRIRIX.InteriorAnchor] REACHABILITY_ANCHOR_REFRESH context={context} anchors={refreshed.Count} tilesEvaluated={evaluated} tilesReachable={reachable}. Re-resolved the facility entrances and dropped every tile verdict pathed from the old set; re-scanning with the reachability veto still on.");
                    return step;
                }

                if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None)
                {
                    // A validated set that re-resolved to the same points is the same evidence:
                    // keep the veto on and let the caller skip, rather than re-run every path
                    // query to fail again.
                    CoreDiagnostics.Log?.LogInfo(
                        $"[ZENRIRIX.InteriorAnchor] REACHABILITY_ANCHOR_REFRESH context={context} outcome=unchanged anchors={refreshed.Count} tilesEvaluated={evaluated} tilesReachable={reachable}. The validated facility entrances re-resolved to themselves, so the reachability veto stays on for this scan.");
                    return step;
                }
            }

            // Reached when the policy chose suppression outright, or when a refresh produced
            // neither a new set to re-scan with nor an unchanged validated set.
            ReachabilityVetoSuppressed = true;
            CoreDiagnostics.Log?.LogWarning(
                $"[ZENRIRIX.InteriorAnchor] REACHABILITY_FAIL_OPEN context={context} tilesEvaluated={evaluated} tilesReachable={reachable} entranceAnchors={(entrances != null ? entrances.Count : CachedEntrancePositions?.Count ?? 0)} anchorsValidated={AreEntranceAnchorsValidated}. No tile in this dungeon is reachable from the resolved facility entrances and re-resolving them did not help, which is evidence against the anchors rather than the dungeon; running interior placement without the reachability veto until a validated anchor set or a reachable tile restores it.");
            return InteriorEntranceAnchorPolicy.EntranceRecoveryStep.SuppressVeto;
        }

        // Anchor sets are a handful of entrances (usually 1); match-based comparison is
        // O(n*m) allocation-free and exact-or-nothing, which is what "re-resolved to the same
        // points" actually means without depending on entrance/list ordering.
        private const float PointSetMatchSqrEpsilon = 0.0001f;

        /// <summary>
        /// Greedy one-to-one matching within a distance of 0.01 (squared 0.0001), independent of
        /// order; the used flags stop one point from matching two. Example: {(0,0,0)} against
        /// {(0.005,0,0)} has squared distance 0.000025 and matches; {(0,0,0),(0,0,0)} against
        /// {(0,0,0),(5,0,0)} fails because the second duplicate finds no free partner.
        /// </summary>
        private static bool AreSamePointSets(List<Vector3> a, List<Vector3> b)
        {
            // Both-null counts as the same set; one null and one resolved set never do.
            if (a == null || b == null)
            {
                return a == null && b == null;
            }

            if (a.Count != b.Count)
            {
                return false;
            }

            bool[] used = new bool[b.Count];
            for (int i = 0; i < a.Count; i++)
            {
                bool matched = false;
                for (int j = 0; j < b.Count; j++)
                {
                    if (!used[j] && !((a[i] - b[j]).sqrMagnitude > PointSetMatchSqrEpsilon))
                    {
                        used[j] = true;
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Computes the tile's entry in both caches once; the early return on an existing key is
        /// what keeps each tile to a single set of path queries per cache lifetime.
        /// </summary>
        private static void EnsureTileEntranceCache(Tile tile, IReadOnlyList<Vector3> fromPoints)
        {
            if (CachedTileEntranceReachable.ContainsKey(tile))
            {
                return;
            }

            // When no points are passed, resolving anchors here can itself clear the tile caches
            // if it is the first validated resolution after a provisional one.
            IReadOnlyList<Vector3> entrances = fromPoints ?? GetInteriorEntrancePositions();

            // A tile that holds an entrance anchor is reachable by definition, exempt from the
            // veto, and honest as a zero-distance reference.
            Bounds tileBounds = tile.Bounds;
            // Whether an anchor counts as inside the bounds is decided by
            // InteriorEntranceAnchorPolicy.HoldsEntranceAnchor.
            if (TileHoldsEntranceAnchor(tileBounds, entrances))
            {
                CachedTileEntrancePathDistances[tile] = 0f;
                CachedTileEntranceReachable[tile] = true;
                CachedEntranceAnchorTiles.Add(tile);
                return;
            }

            // A tile the facility entrance cannot reach by a complete NavMesh path is a pocket
            // of the flow the player can never enter. The probe point is snapped onto the floor
            // (raycast down, NavMesh snap). Failure is evidence, not an error: logged once per
            // tile, excluded by the caller.
            Vector3 probeSource = tileBounds.center;
            // The bounds center is floor-snapped and NavMesh-snapped first, so the path query
            // starts from a walkable point inside the tile when one is near.
            Vector3 probe = ResolveTileProbe(probeSource, tileBounds);

            bool reachable = TryEstimateNearestPathDistance(
                entrances, probe, out float nearest, out float nearestComplete);
            if (reachable)
            {
                // For a reachable tile the stored distance is the nearest complete path, not a
                // shorter straight-line fallback from another anchor.
                nearest = nearestComplete;
            }

            // A single centroid probe must not condemn the whole tile: room interiors routinely
            // sample off-mesh while the rest of the tile is walkable, so the verdict only stands
            // when both diagonal probes inside the tile's footprint also fail a complete path
            // from the anchors.
            int probesEvaluated = 1;
            probeSource = probe;
            if (!reachable)
            {
                // Offsets by half the extents on X and Z. Example: extents (10, y, 6) give an
                // offset of (5, 0, 3), so the two extra probes sit at center plus and minus (5, 0,
                // 3), halfway toward opposite footprint corners.
                Vector3 cornerOffset = new Vector3(
                    tileBounds.extents.x * 0.5f, 0f, tileBounds.extents.z * 0.5f);
                Vector3[] cornerAnchors =
                {
                    tileBounds.center + cornerOffset,
                    tileBounds.center - cornerOffset,
                };

                // Stops at the first probe that reaches a complete path; at most three probes run
                // per tile.
                for (int i = 0; i < cornerAnchors.Length && !reachable; i++)
                {
                    Vector3 cornerProbe = ResolveTileProbe(cornerAnchors[i], tileBounds);
                    probesEvaluated++;
                    probeSource = cornerProbe;
                    if (TryEstimateNearestPathDistance(entrances, cornerProbe, out float cornerNearest, out float cornerNearestComplete))
                    {
                        reachable = true;
                        nearest = cornerNearestComplete;
                    }
                    else
                    {
                        // While probes keep failing, the stored estimate is the smallest fallback
                        // distance seen across all of them.
                        nearest = Mathf.Min(nearest, cornerNearest);
                    }
                }
            }

            // Both dictionaries are written together, preserving the rule that a reachability key
            // implies a distance entry.
            CachedTileEntrancePathDistances[tile] = nearest;
            CachedTileEntranceReachable[tile] = reachable;

            if (!reachable)
            {
                CoreDiagnostics.Log?.LogInfo(
                    $"[ZENRIRIX.InteriorAnchor] Tile '{tile.name}' is unreachable from the facility entrance: no complete NavMesh path from any of {probesEvaluated} probe point(s) inside it, last tried {FormatVector(probeSource)} (nearest estimate {nearest:0.0}). Excluding it from interior placement.");
            }
        }

        /// <summary>
        /// A null anchor list means no tile holds an anchor.
        /// </summary>
        private static bool TileHoldsEntranceAnchor(Bounds bounds, IReadOnlyList<Vector3> entrances)
        {
            if (entrances == null)
            {
                return false;
            }

            // Plain comparisons, no Vector3 operators: called per tile during the
            // initial floor scan, so this stays allocation- and overhead-light.
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            for (int i = 0; i < entrances.Count; i++)
            {
                Vector3 anchor = entrances[i];
                if (InteriorEntranceAnchorPolicy.HoldsEntranceAnchor(
                    anchor.x, anchor.y, anchor.z,
                    min.x, min.y, min.z, max.x, max.y, max.z))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Casts from 5 units above the point down to 0.5 below the tile's bottom. Example: point y
        /// 12 with bounds.min.y 8 casts from y 17 over 9.5 units, reaching y 7.5. The hit, or the
        /// original point, is then snapped to the NavMesh within 5 units from 0.05 above, so an
        /// unsnapped point survives when no NavMesh is near.
        /// </summary>
        private static Vector3 ResolveTileProbe(Vector3 point, Bounds bounds)
        {
            Vector3 surface = point;

            StartOfRound vanilla = StartOfRound.Instance;
            if (vanilla != null)
            {
                Vector3 rayOrigin = point + Vector3.up * 5f;
                RecordPhysicsQuery();
                if (Physics.Raycast(
                    rayOrigin,
                    Vector3.down,
                    out RaycastHit hit,
                    rayOrigin.y - (bounds.min.y - 0.5f),
                    vanilla.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
                {
                    surface = hit.point;
                }
            }

            return NavMesh.SamplePosition(surface + Vector3.up * 0.05f, out NavMeshHit navHit, 5f, NavMesh.AllAreas)
                ? navHit.position
                : surface;
        }

        /// <summary>
        /// Ignores height, so anchors on other floors can appear close; a null or empty list gives
        /// 0.
        /// </summary>
        internal static float EstimateNearestHorizontalDistance(IReadOnlyList<Vector3> fromPoints, Vector3 to)
        {
            if (fromPoints == null || fromPoints.Count == 0)
            {
                return 0f;
            }

            float nearest = float.MaxValue;
            for (int i = 0; i < fromPoints.Count; i++)
            {
                nearest = Mathf.Min(nearest, HorizontalDistance(fromPoints[i], to));
            }

            return nearest == float.MaxValue ? 0f : nearest;
        }

        /// <summary>
        /// With no anchors it falls back to the main entrance position. Ties keep the earliest
        /// anchor, because an equal distance is skipped.
        /// </summary>
        internal static Vector3 GetNearestEntrancePoint(IReadOnlyList<Vector3> fromPoints, Vector3 to)
        {
            if (fromPoints == null || fromPoints.Count == 0)
            {
                return RoundManager.FindMainEntrancePosition(false, false);
            }

            Vector3 nearest = fromPoints[0];
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < fromPoints.Count; i++)
            {
                float distance = HorizontalDistance(fromPoints[i], to);
                if (distance >= nearestDistance)
                {
                    continue;
                }

                nearestDistance = distance;
                nearest = fromPoints[i];
            }

            return nearest;
        }

        internal static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt((dx * dx) + (dz * dz));
        }

        /// <summary>
        /// Any exception reading the placement data yields depth 0 rather than failing the caller.
        /// </summary>
        internal static float GetTileDepth(Tile tile)
        {
            if (tile == null)
            {
                return 0f;
            }

            try
            {
                return tile.Placement.NormalizedPathDepth;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Footprint area on X and Z only; negative sizes are clamped to 0.
        /// </summary>
        internal static float GetTileArea(Tile tile)
        {
            if (tile == null)
            {
                return 0f;
            }

            Bounds bounds = tile.Bounds;
            return Mathf.Max(0f, bounds.size.x) * Mathf.Max(0f, bounds.size.z);
        }

        private static bool TrySelectInteriorTile(InteriorSelectionProfile profile, out InteriorTileSelection selection)
        {
            selection = default;

            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
            {
                return false;
            }

            // ShadowRaid tries authored placements first; heuristic ranking is reached only when
            // no authored record for this flow exists.
            if (profile == InteriorSelectionProfile.ShadowRaid)
            {
                if (TrySelectAuthoredBlacksiteTile(out selection))
                {
                    return true;
                }

                // Use authored transforms only. Do not infer from Blacksite or tile numbers; a
                // mod/map may carry the tag with different tile names, counts, and coordinates.
                // If records exist for this exact DunGen flow but none resolve in this generated
                // interior, stop rather than spawning Blacksite content as a Shadow Raid.
                string flowName = ResolveCurrentFlowName();
                // Only records for the current flow whose tile name is not excluded count;
                // excluded records alone do not block the heuristic fallback.
                bool hasAuthoredPoses = AuthoredInteriorPlacementStore
                    .GetRecordsForFlow("blacksite-container", flowName)
                    .Any(record => !InteriorTileExclusionPolicy.IsExcluded(flowName, record?.tileName));

                if (hasAuthoredPoses)
                {
                    // Never fall back from an authoritative authored blueprint into an unrelated
                    // heuristic selection of the same tag.
                    CoreDiagnostics.Log?.LogWarning(
                        "[MoonContracts.ShadowRaid] Authored Shadow Raid placements exist, but none matched the loaded interior. Skipping heuristic Shadow Raid room fallback so this contract only runs in authored interiors.");
                    return false;
                }
            }

            // Resolved once and shared by every candidate, so all tiles in one scan are judged
            // against the same anchors.
            List<Vector3> entrances = GetInteriorEntrancePositions();
            bool shadowRaidFloorTest = profile == InteriorSelectionProfile.ShadowRaid;
            InteriorCandidateRules rules = InteriorCandidateRules.Create(profile);
            // Building each candidate fills the per-tile reachability caches, so this scan is
            // where most path queries for a new dungeon happen.
            List<Candidate> candidates = dungeon.AllTiles
                .Where(tile => tile != null && !IsTileExcludedFromPlacement(tile))
                .Select(tile => BuildCandidate(profile, tile, entrances, rules))
                .ToList();

            if (shadowRaidFloorTest)
            {
                foreach (Candidate candidate in candidates)
                {
                    CoreDiagnostics.Log?.LogInfo(
                        $"[MoonContracts.ShadowRaid] Candidate '{candidate.Tile.name}' {candidate.Verdict.Tier}: {candidate.Verdict.Reason} | kind={candidate.Metrics.RoomVerdict}, depth={candidate.NormalizedDepth:0.00}, branch={candidate.NormalizedBranchDepth:0.00}, path={candidate.PathDistance:0.0}, horizontal={candidate.HorizontalDistance:0.0}, area={candidate.Area:0.0}, doorways={candidate.DoorwayCount}, mainPath={candidate.IsOnMainPath}, score={candidate.Score:0.0}, rank={candidate.Verdict.RankScore:0.0}.");
                }
            }

            // Only selectable verdicts are ranked; after sorting with CompareCandidates the first
            // element is the winner.
            List<Candidate> ranked = candidates
                .Where(candidate => candidate.Verdict.Selectable)
                .ToList();
            ranked.Sort(CompareCandidates);

            if (ranked.Count == 0)
            {
                CoreDiagnostics.Log?.LogWarning(
                    $"[MoonContracts] Interior injection could not find a valid {profile} room candidate.");
                return false;
            }

            Candidate best = ranked[0];

            // Used only to explain a transit fallback in the warning.
            int roomCandidateCount = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                Candidate candidate = candidates[i];
                if (candidate.Metrics.RoomVerdict.IsRoom)
                {
                    roomCandidateCount++;
                }
            }

            // Relies on the tier enum's declared order: every tier from TransitEmergency upward
            // counts as a transit fallback.
            if (best.Verdict.Tier >= InteriorCandidateTier.TransitEmergency)
            {
                CoreDiagnostics.Log?.LogWarning(
                    $"[MoonContracts] Interior injection for {profile} fell back to a transit tile '{best.Tile.name}' ({best.Metrics.RoomVerdict}): {roomCandidateCount} room tile(s) in the dungeon, none passed the hard gates.");
            }
            else if (best.Verdict.Tier == InteriorCandidateTier.RoomRelaxed)
            {
                CoreDiagnostics.Log?.LogInfo(
                    $"[MoonContracts] Interior injection for {profile} ranked room '{best.Tile.name}' past a missed gate ({best.Verdict.Reason}); no room passed every gate.");
            }

            // Faces away from the nearest entrance on the horizontal plane. Example: floor at
            // (10,0,0) with the entrance at (0,0,0) looks along +X; closer than 0.1 units
            // horizontally it keeps the identity rotation.
            Vector3 outwardDirection = best.FloorPosition - GetNearestEntrancePoint(entrances, best.FloorPosition);
            outwardDirection.y = 0f;
            Quaternion rotation = outwardDirection.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(outwardDirection.normalized, Vector3.up)
                : Quaternion.identity;

            selection = new InteriorTileSelection(best.Tile, best.FloorPosition, rotation, best.Score,
                best.PathDistance, best.HorizontalDistance, best.NormalizedDepth,
                best.NormalizedBranchDepth, best.Area, best.DoorwayCount, best.IsOnMainPath);

            string logPrefix = profile == InteriorSelectionProfile.ShadowRaid ? "[MoonContracts.ShadowRaid]" : "[MoonContracts]";
            CoreDiagnostics.Log?.LogInfo(
                $"{logPrefix} Interior injection selected tile '{selection.TileName}' tier={best.Verdict.Tier} kind={best.Metrics.RoomVerdict} center={FormatVector(selection.FloorPosition)}, depth={selection.NormalizedDepth:0.00}, branch={selection.NormalizedBranchDepth:0.00}, path={selection.PathDistance:0.0}, horizontal={selection.HorizontalDistance:0.0}, area={selection.Area:0.0}, doorways={selection.DoorwayCount}, mainPath={selection.IsOnMainPath}, score={selection.Score:0.0}.");

            return true;
        }

        /// <summary>
        /// A null tile passes an empty name, so the gates' comparison always receives a string.
        /// </summary>
        private static int CompareCandidates(Candidate a, Candidate b)
        {
            return InteriorCandidateGates.Compare(
                in a.Verdict, in a.Metrics, a.Tile != null ? a.Tile.name : string.Empty,
                in b.Verdict, in b.Metrics, b.Tile != null ? b.Tile.name : string.Empty);
        }

        /// <summary>
        /// The first pose with a live tile wins and gets a fixed score of 20000; poses are taken in
        /// the order TryResolvePoses returns them.
        /// </summary>
        private static bool TrySelectAuthoredBlacksiteTile(out InteriorTileSelection selection)
        {
            selection = default;
            if (!AuthoredInteriorPlacementStore.TryResolvePoses(
                    "blacksite-container",
                    out List<AuthoredInteriorPlacementPose> poses) || poses == null)
            {
                return false;
            }

            for (int i = 0; i < poses.Count; i++)
            {
                AuthoredInteriorPlacementPose pose = poses[i];
                Tile tile = pose.Tile;
                if (tile == null)
                {
                    continue;
                }

                Bounds bounds = tile.Bounds;
                Vector3 floor = ResolveFloorPosition(bounds.center);
                float area = Mathf.Max(0f, bounds.size.x) * Mathf.Max(0f, bounds.size.z);
                int doorways = CountConnectedDoorways(tile);
                float normalizedDepth = 0f;
                float normalizedBranchDepth = 0f;
                bool isOnMainPath = true;
                // Placement data that throws leaves depth 0, branch depth 0 and on-main-path true.
                try
                {
                    normalizedDepth = tile.Placement.NormalizedPathDepth;
                    normalizedBranchDepth = tile.Placement.NormalizedBranchDepth;
                    isOnMainPath = tile.Placement.IsOnMainPath;
                }
                catch
                {
                }
                // Resolved inside the loop, but the loop returns on the first usable tile, so this
                // runs at most once per call.
                List<Vector3> entrances = GetInteriorEntrancePositions();
                float pathDistance = EstimateNearestPathDistance(entrances, floor);
                float horizontalDistance = EstimateNearestHorizontalDistance(entrances, floor);

                // The authored rotation is used when it can be normalized, otherwise the tile
                // faces away from the nearest entrance.
                Quaternion rotation = TryNormalizeRotation(pose.WorldRotation, out Quaternion normalizedRotation)
                    ? normalizedRotation
                    : BuildAwayFromEntranceRotation(entrances, floor);
                selection = new InteriorTileSelection(
                    tile,
                    floor,
                    rotation,
                    20000f,
                    pathDistance,
                    horizontalDistance,
                    normalizedDepth,
                    normalizedBranchDepth,
                    area,
                    doorways,
                    isOnMainPath);
                CoreDiagnostics.Log?.LogInfo(
                    $"[MoonContracts.ShadowRaid] Authored placement selected tile '{selection.TileName}' from {pose.Source} id='{pose.Record?.objectId}' at {FormatVector(pose.WorldPosition)}.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rejects NaN, infinite or near-zero quaternions (squared length below 0.0001), then
        /// scales to unit length. Example: (0,0,0,2) has squared length 4, inverse length 0.5, and
        /// becomes (0,0,0,1).
        /// </summary>
        private static bool TryNormalizeRotation(Quaternion rotation, out Quaternion normalized)
        {
            normalized = Quaternion.identity;
            float lenSq = (rotation.x * rotation.x) + (rotation.y * rotation.y)
                + (rotation.z * rotation.z) + (rotation.w * rotation.w);
            if (float.IsNaN(lenSq) || float.IsInfinity(lenSq) || lenSq < 0.0001f)
            {
                return false;
            }

            float invLen = 1f / Mathf.Sqrt(lenSq);
            normalized = new Quaternion(
                rotation.x * invLen,
                rotation.y * invLen,
                rotation.z * invLen,
                rotation.w * invLen);
            return true;
        }

        /// <summary>
        /// Same outward-facing rule as the heuristic selection: horizontal direction from the
        /// nearest entrance, identity when closer than 0.1 units.
        /// </summary>
        private static Quaternion BuildAwayFromEntranceRotation(IReadOnlyList<Vector3> entrances,
            Vector3 floorPosition)
        {
            Vector3 outwardDirection = floorPosition - GetNearestEntrancePoint(entrances, floorPosition);
            outwardDirection.y = 0f;
            return outwardDirection.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(outwardDirection.normalized, Vector3.up)
                : Quaternion.identity;
        }

        private static Candidate BuildCandidate(InteriorSelectionProfile profile, Tile tile,
            IReadOnlyList<Vector3> entrances, InteriorCandidateRules rules)
        {
            Bounds bounds = tile.Bounds;
            float area = GetTileArea(tile);
            // The room classifier's verdicts are reset together with this service's caches on a
            // dungeon change or run reset.
            TileRoomVerdict roomVerdict = TileRoomClassifierRuntime.Classify(tile, true);
            int doorwayCount = CountConnectedDoorways(tile);

            Vector3 floor = ResolveFloorPosition(bounds.center);
            // floorSupported records whether the NavMesh lies within 5 units of the floor point;
            // only then does the candidate's floor move onto it.
            bool floorSupported = NavMesh.SamplePosition(floor + Vector3.up * 0.05f, out NavMeshHit supportHit, 5f, NavMesh.AllAreas);
            if (floorSupported)
            {
                floor = supportHit.position;
            }

            float depth = 0f;
            float branchDepth = 0f;
            bool onMainPath = true;
            try
            {
                depth = tile.Placement.NormalizedPathDepth;
                branchDepth = tile.Placement.NormalizedBranchDepth;
                onMainPath = tile.Placement.IsOnMainPath;
            }
            catch
            {
                // Some runtime builds may not expose placement during all dungeon states.
            }

            // Both values come from the shared per-tile cache, probed from the tile's own points;
            // reachability already includes any active veto suppression.
            float pathDistance = EstimateTileEntrancePathDistance(tile, entrances);
            bool reachableFromEntrance = IsTileReachableFromEntrance(tile, entrances);

            // Measured from the snapped floor point, not from the probe used for the path
            // estimate.
            float horizontalDistance = EstimateNearestHorizontalDistance(entrances, floor);

            InteriorCandidateMetrics metrics = new InteriorCandidateMetrics(area, roomVerdict,
                floorSupported, reachableFromEntrance, depth, branchDepth, pathDistance,
                horizontalDistance, doorwayCount, onMainPath);
            InteriorCandidateVerdict verdict = InteriorCandidateGates.Evaluate(profile, in rules, in metrics);

            return new Candidate(tile, floor, metrics, verdict);
        }

        /// <summary>
        /// Runs at the start of most public queries; when the tile set is unchanged it costs one
        /// pass over the tiles to hash them. It leaves the query counters alone.
        /// </summary>
        private static void EnsureDungeonCacheFresh()
        {
            int dungeonHash = GetCurrentDungeonHash();
            if (CachedDungeonHash == dungeonHash)
            {
                return;
            }

            CachedDungeonHash = dungeonHash;
            CachedSelections.Clear();
            TileRoomClassifierRuntime.ResetRunState();
            CachedTileEntrancePathDistances.Clear();
            CachedTileEntranceReachable.Clear();
            CachedEntranceAnchorTiles.Clear();
            CachedTileExcluded.Clear();
            CachedEntrancePositions = null;
            LastEntranceResolutionWasProvisional = false;
            ReachabilityVetoSuppressed = false;
            AnchorRefreshAttempted = false;
            AnchorRejectionWarningLogged = false;
            ProvisionalEntrancePositions = null;
            ProvisionalEntranceFrame = 0;
        }

        /// <summary>
        /// Order-sensitive hash of tile instance IDs with wrapping arithmetic. Example: IDs 5 then
        /// 7 give (17*31+5)*31+7 = 16499. No dungeon yields 0, an empty tile list yields 17, and
        /// null tiles contribute 0.
        /// </summary>
        private static int GetCurrentDungeonHash()
        {
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null)
            {
                return 0;
            }

            unchecked
            {
                int hash = 17;
                for (int i = 0; i < dungeon.AllTiles.Count; i++)
                {
                    Tile tile = dungeon.AllTiles[i];
                    hash = (hash * 31) + (tile != null ? tile.GetInstanceID() : 0);
                }

                return hash;
            }
        }

        /// <summary>
        /// Counts only used doorways that are actually linked to another doorway.
        /// </summary>
        private static int CountConnectedDoorways(Tile tile)
        {
            if (tile?.UsedDoorways == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < tile.UsedDoorways.Count; i++)
            {
                Doorway doorway = tile.UsedDoorways[i];
                if (doorway != null && doorway.ConnectedDoorway != null)
                {
                    count++;
                }
            }

            return count;
        }

        private static string FormatVector(Vector3 value)
        {
            return $"{value.x:0.0},{value.y:0.0},{value.z:0.0}";
        }

        /// <summary>
        /// Any missing flow, empty name or exception yields "unknown-flow", so exclusion and
        /// authored lookups always receive a name.
        /// </summary>
        private static string ResolveCurrentFlowName()
        {
            try
            {
                DungeonFlow flow = RoundManager.Instance?.dungeonGenerator?.Generator?.DungeonFlow;
                return flow != null && !string.IsNullOrEmpty(flow.name) ? flow.name : "unknown-flow";
            }
            catch
            {
                return "unknown-flow";
            }
        }

        /// <summary>
        /// Pairs a selection with a flag; only instances with the flag set are stored, so a present
        /// entry always holds a usable selection.
        /// </summary>
        private readonly struct CachedSelection
        {
            public readonly InteriorTileSelection Selection;
            public readonly bool HasSelection;

            public CachedSelection(InteriorTileSelection selection, bool hasSelection)
            {
                Selection = selection;
                HasSelection = hasSelection;
            }
        }
    }
}
