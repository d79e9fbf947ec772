/*
 * Plans a world-space pose for one interior fixture or prop in the current DunGen dungeon; it
 * never instantiates anything itself. A request goes through PrepareFreeStandingRequest and
 * TryPreparePlan, then through one or more tiers. Each tier walks every tile, drops tiles on area,
 * room, entrance, reachability and hint rules, builds wall-ray, bounds-fallback, floor or
 * clear-floor candidates, runs the cheap validator and scores what survives. Sorted candidates are
 * then promoted in order until one passes the expensive navigation check. The synchronous and
 * frame-budgeted planners share these steps, anchor-recovery passes rerun the tiers when nothing
 * is found, and free-standing clearance results sit in static caches that ResetRunState clears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using DunGen;
using UnityEngine;
using TelleTec;

namespace TelviVia.Facility.Interior.Placement;

/// <summary>
/// All state is static: the free-standing fit memo, the kept-grid store, the shared grid settings,
/// the clear-mask scratch and the reset counter. They persist across requests until ResetRunState
/// runs or a new free-standing request clears the memo.
/// </summary>
public static class InteriorPlacementService
{
    /// <summary>
    /// Minimum gap between a wall pose and the surface the ray hit; a larger
    /// Footprint.BackPlaneOffset wins, so an offset of 0.3 places the pose 0.3 m out along the wall
    /// normal.
    /// </summary>
    private const float WallInset = 0.12f;
    /// <summary>
    /// Length of each wall probe ray in metres; a wall farther than this from the tile's mount
    /// origin is missed, which leaves the tile to the bounds fallback.
    /// </summary>
    private const float MaxWallCast = 22f;
    /// <summary>
    /// Subtracted in ScoreCandidate when a tile lacks a suitable important-room hint while hinted
    /// rooms exist; only relaxed tiers get this far, because strict tiers veto such tiles.
    /// </summary>
    private const float ImportantRoomMismatchRelaxedPenalty = 600f;
    /// <summary>
    /// Each unit of tile depth from InteriorAnchorService adds 130 points, so a depth of 2 adds
    /// 260.
    /// </summary>
    private const float DepthScoreWeight = 130f;
    /// <summary>
    /// Charged once per used doorway, so a tile with three used doorways loses 90 points.
    /// </summary>
    private const float DoorwayScorePenalty = 30f;
    /// <summary>
    /// Penalty for a non-room tile when the request still allows hallways.
    /// </summary>
    private const float HallwayLikeScorePenalty = 110f;
    /// <summary>
    /// Penalty for a non-room tile when the request disallows hallways; it is heavier so such tiles
    /// rank below almost any room.
    /// </summary>
    private const float NonRoomRelaxedScorePenalty = 450f;
    /// <summary>
    /// On tiers that demote instead of reject, each metre of missing fixture separation costs 45
    /// points: a 6 m minimum with the nearest fixture at 4 m costs 90.
    /// </summary>
    private const float SeparationShortfallPenaltyPerMeter = 45f;
    /// <summary>
    /// Bounds how often TryRecoverEntranceReachability is asked for a new step after the first tier
    /// run finds nothing.
    /// </summary>
    private const int MaxReachabilityRecoveryPasses = 2;
    /// <summary>
    /// Source label of every free-standing candidate; it also keys the reject summary and the
    /// detailed log lines.
    /// </summary>
    private const string FreeStandingSource = "free-standing-centre";
    /// <summary>
    /// Floor value for the clearance grid's minimum ceiling; see FreeStandingMinCeiling.
    /// </summary>
    private const float FreeStandingMinCeilingMeters = 2f;
    /// <summary>
    /// Added to the prop's height when FreeStandingMinCeiling picks the required ceiling.
    /// </summary>
    private const float FreeStandingHeadroomMeters = 0.5f;
    /// <summary>
    /// Clearance grid cell size in metres; FreeStandingFitMath uses it to turn metre extents into
    /// cell counts.
    /// </summary>
    private const float HalfMeterResolution = 0.5f;

    /// <summary>
    /// Generation counter bumped by ResetFreeStandingRunState. A budgeted run records it at its
    /// start, and StopsFreeStandingBuild halts the run once the value differs.
    /// </summary>
    private static int FreeStandingResetCount;

    /// <summary>
    /// Tells ProcessTileCandidates how to get a free-standing fit. Immediate builds the grid
    /// inline, Deferrable reports an owed fit back to the budgeted driver, and Reentry is the
    /// second visit after that fit was memoised.
    /// </summary>
    private enum FreeStandingFitPass
    {
        Immediate,
        Deferrable,
        Reentry
    }

    /// <summary>
    /// One scored pose from a tier, carried from cheap validation through sorting to promotion by
    /// TryPromoteCandidate.
    /// </summary>
    private readonly struct Candidate
    {
        public readonly PlacementPose Pose;
        /// <summary>
        /// The sort key; after promotion it carries the navigation distance in place of the
        /// estimated entrance distance.
        /// </summary>
        public readonly float Score;
        /// <summary>
        /// Tier label reported in the plan. It can differ from the tier being run: a
        /// bounds-fallback pose outside a mainframe tier is labelled strict-bounds or
        /// relaxed-bounds.
        /// </summary>
        public readonly string FallbackTier;
        public readonly PlacementValidationResult Validation;
        /// <summary>
        /// Left at default until TryPromoteCandidate fills it with the expensive result.
        /// </summary>
        public readonly PlacementValidationResult ExpensiveValidation;
        /// <summary>
        /// Set only for mainframe-ladder requests and null for every other role; only
        /// LogMainframeSafety reads it.
        /// </summary>
        public readonly Collider WallCollider;
        /// <summary>
        /// Likewise kept only for mainframe-ladder requests; the doorway approach path is logged by
        /// LogMainframeSafety.
        /// </summary>
        public readonly PlacementValidator.DoorwayApproachResult Approach;
        public readonly PlayerRouteResult Route;

        public Candidate(
            PlacementPose pose,
            float score,
            string fallbackTier,
            PlacementValidationResult validation,
            Collider wallCollider,
            PlacementValidationResult expensiveValidation = default,
            PlacementValidator.DoorwayApproachResult approach = default,
            PlayerRouteResult route = default)
        {
            Pose = pose;
            Score = score;
            FallbackTier = fallbackTier;
            Validation = validation;
            ExpensiveValidation = expensiveValidation;
            WallCollider = wallCollider;
            Approach = approach;
            Route = route;
        }
    }

    /// <summary>
    /// Counts rejects for one tier run so a failed or unsafe plan can log what blocked it; each
    /// recovery pass starts a new one.
    /// </summary>
    private sealed class RejectSummary
    {
        /// <summary>
        /// Keyed by the first word of each reason, so detailed suffixes such as counts fold into
        /// one bucket.
        /// </summary>
        private readonly Dictionary<string, int> _byReason = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed as "source/tier", for example "raycast-wall/strict".
        /// </summary>
        private readonly Dictionary<string, int> _bySource = new(StringComparer.Ordinal);

        public int TotalRejects { get; private set; }

        /// <summary>
        /// Each call counts once in TotalRejects, once under its source/tier key and once under its
        /// normalised reason.
        /// </summary>
        public void Record(string source, string tier, string reason)
        {
            TotalRejects++;
            Increment(_bySource, source + "/" + tier);
            Increment(_byReason, NormalizeReason(reason));
        }

        public string Format()
        {
            // An empty summary prints just "rejects=0" so failure logs stay short.
            if (TotalRejects <= 0)
            {
                return "rejects=0";
            }

            // Example: four tile-area and three entrance-room rejects give "rejects=7
            // topReasons=tile-area=4,entrance-room=3 topSources=..." with the sources listed the
            // same way.
            return $"rejects={TotalRejects} topReasons={FormatTop(_byReason)} topSources={FormatTop(_bySource)}";
        }

        /// <summary>
        /// Matches against normalised keys, so a caller asks with the first word of a reason, as
        /// LogPlanFail does.
        /// </summary>
        public bool Has(string reason)
        {
            return _byReason.ContainsKey(reason);
        }

        /// <summary>
        /// Keeps only the first space-separated word: "review-hard-reject skybox=1 furniture=0" is
        /// counted as "review-hard-reject". A null or blank reason becomes "unknown".
        /// </summary>
        private static string NormalizeReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return "unknown";
            }

            reason = reason.Trim();
            int space = reason.IndexOf(' ');
            return space > 0 ? reason.Substring(0, space) : reason;
        }

        private static void Increment(Dictionary<string, int> values, string key)
        {
            // Blank keys fold into "unknown" so a missing source or tier still counts.
            key = string.IsNullOrWhiteSpace(key) ? "unknown" : key.Trim();
            values.TryGetValue(key, out int current);
            values[key] = current + 1;
        }

        /// <summary>
        /// Lists the five largest buckets, separated by commas, as key=count.
        /// </summary>
        private static string FormatTop(Dictionary<string, int> values)
        {
            if (values.Count == 0)
            {
                return "none";
            }

            var pairs = new List<KeyValuePair<string, int>>(values);
            // Sorts by count, highest first; ties fall back to an ordinal key comparison so the
            // log is the same from run to run.
            pairs.Sort((a, b) =>
            {
                int byCount = b.Value.CompareTo(a.Value);
                return byCount == 0 ? string.CompareOrdinal(a.Key, b.Key) : byCount;
            });

            var sb = new StringBuilder();
            int count = Mathf.Min(5, pairs.Count);
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    sb.Append(",");
                }

                sb.Append(pairs[i].Key);
                sb.Append("=");
                sb.Append(pairs[i].Value);
            }

            return sb.ToString();
        }
    }

    /// <summary>Tile facts for the free-standing rules, read from the live tile.</summary>
    private readonly struct LiveFreeStandingTile : IFreeStandingTileFacts
    {
        /// <summary>
        /// The facts are computed from these fields only when FreeStandingTileRules reads a
        /// property, so rules that stop early skip the more costly checks.
        /// </summary>
        private readonly InteriorPlacementRequest _request;
        private readonly Tile _tile;
        private readonly float _area;
        private readonly IReadOnlyList<Vector3> _entrances;
        private readonly bool _strict;

        internal LiveFreeStandingTile(
            InteriorPlacementRequest request,
            Tile tile,
            float area,
            IReadOnlyList<Vector3> entrances,
            bool strict)
        {
            _request = request;
            _tile = tile;
            _area = area;
            _entrances = entrances;
            _strict = strict;
        }

        /// <summary>
        /// Uses the same size gate as ProcessTileCandidates, including a per-request
        /// MinTileAreaSquareMeters override.
        /// </summary>
        public bool BelowMinArea => _area < MinAreaForRequest(_request, _strict);

        public bool IsEntranceTile => PlacementValidator.IsEntranceTile(_tile, _entrances);

        public bool IsMainEntranceTile
        {
            get
            {
                // Filled by ResolveMainEntranceTiles during TryPreparePlan, and only for
                // floor-judged requests; for any other request it stays null and this property
                // reports false.
                IReadOnlyList<Tile> tiles = _request.MainEntranceTiles;
                if (tiles == null)
                {
                    return false;
                }

                for (int i = 0; i < tiles.Count; i++)
                {
                    // Matches by reference, so only the resolved tile objects themselves count.
                    if (ReferenceEquals(tiles[i], _tile))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Uses the strict or relaxed classifier verdict to match the tier being run.
        /// </summary>
        public bool IsRoom => TileRoomClassifierRuntime.IsRoom(_tile, _strict);
    }

    /// <summary>Grid cell tallies behind a free-standing reject, for detailed logging.</summary>
    private struct FreeStandingFitDiagnostic
    {
        /// <summary>
        /// False when the grid found no real floor plane; FitFromGrid then returns no fit at all.
        /// </summary>
        internal bool HasFloorPlane;
        internal int CellsX;
        internal int CellsZ;
        /// <summary>
        /// Yaw in degrees of the chosen facing, from TileHorizontalBasisMath.
        /// </summary>
        internal float FacingYaw;
        /// <summary>
        /// The fixture's half-reach along the grid axes in cells, including the clearance pad.
        /// </summary>
        internal int ReachX;
        internal int ReachZ;
        /// <summary>
        /// The reach that an open-floor patch needs, widened from the plain reach by
        /// FreeStandingFitMath.OpenFloorReach.
        /// </summary>
        internal int PatchReachX;
        internal int PatchReachZ;
        /// <summary>
        /// The remaining fields count grid cells by state, one counter per TileClearanceCellState.
        /// </summary>
        internal int Clear;
        internal int Outside;
        internal int NoFloor;
        internal int OtherPlane;
        internal int Ceiling;
        internal int Clutter;
        internal int NavMesh;

        /// <summary>
        /// Copies grid facts and counts every cell by state. FitFromGrid calls it only when
        /// detailed reject logging is on for a floor-judged request.
        /// </summary>
        internal void Fill(TileClearanceGrid grid, Vector3 forward, int reachX, int reachZ)
        {
            HasFloorPlane = grid.HasFloorPlane;
            CellsX = grid.CellsX;
            CellsZ = grid.CellsZ;
            FacingYaw = TileHorizontalBasisMath.YawDegrees(forward.x, forward.z);
            ReachX = reachX;
            ReachZ = reachZ;
            PatchReachX = FreeStandingFitMath.OpenFloorReach(reachX, HalfMeterResolution);
            PatchReachZ = FreeStandingFitMath.OpenFloorReach(reachZ, HalfMeterResolution);

            // Cell states that are not listed below are not counted in any bucket.
            int cellCount = grid.CellCount;
            for (int i = 0; i < cellCount; i++)
            {
                switch (grid.States[i])
                {
                    case TileClearanceCellState.Clear:
                        Clear++;
                        break;
                    case TileClearanceCellState.OutsideTile:
                        Outside++;
                        break;
                    case TileClearanceCellState.NoFloor:
                        NoFloor++;
                        break;
                    case TileClearanceCellState.FloorPlane:
                        OtherPlane++;
                        break;
                    case TileClearanceCellState.Ceiling:
                        Ceiling++;
                        break;
                    case TileClearanceCellState.Clutter:
                        Clutter++;
                        break;
                    case TileClearanceCellState.NavMesh:
                        NavMesh++;
                        break;
                }
            }
        }

        /// <summary>
        /// Formats the tallies for a free-standing reject line; patch picks the widened patch reach
        /// rather than the plain one.
        /// </summary>
        internal string Describe(bool patch)
        {
            int reachX = patch ? PatchReachX : ReachX;
            int reachZ = patch ? PatchReachZ : ReachZ;
            // The patchX and patchZ flags read 1 only when the patch reach is wider than the plain
            // reach on that axis.
            int patchX = patch && PatchReachX > ReachX ? 1 : 0;
            int patchZ = patch && PatchReachZ > ReachZ ? 1 : 0;
            return $" plane={(HasFloorPlane ? 1 : 0)} grid={CellsX}x{CellsZ} reach={reachX}x{reachZ} patchX={patchX} patchZ={patchZ} " +
                   $"yaw={FacingYaw:0.0} outside={Outside} noFloor={NoFloor} otherPlane={OtherPlane} ceiling={Ceiling} " +
                   $"clutter={Clutter} navMesh={NavMesh} clear={Clear}";
        }
    }

    /// <summary>
    /// Both fit answers for one tile: the plain clear centre and the open-floor patch centre. A
    /// later tier can pick either one without rebuilding the grid.
    /// </summary>
    private readonly struct FreeStandingFit
    {
        /// <summary>
        /// TryGetFreeStandingFit reuses a memoised fit only when this matches the current request.
        /// </summary>
        public readonly InteriorPlacementRequest Request;
        public readonly Vector3 Forward;
        public readonly bool PlainFound;
        public readonly Vector3 PlainPosition;
        public readonly bool PatchFound;
        public readonly Vector3 PatchPosition;
        public readonly FreeStandingFitDiagnostic Diagnostic;

        public FreeStandingFit(
            InteriorPlacementRequest request,
            Vector3 forward,
            bool plainFound,
            Vector3 plainPosition,
            bool patchFound,
            Vector3 patchPosition,
            FreeStandingFitDiagnostic diagnostic)
        {
            Request = request;
            Forward = forward;
            PlainFound = plainFound;
            PlainPosition = plainPosition;
            PatchFound = patchFound;
            PatchPosition = patchPosition;
            Diagnostic = diagnostic;
        }
    }

    /// <summary>Runtime reset for fixture reservations; call on sun/scene lifecycle.</summary>
    public static void ResetRunState()
    {
        // Clears fixture reservations, probe export, classifier and free-standing caches together,
        // so the next plan starts from an empty reservation table and rebuilds every fit.
        FixtureReservationRegistry.ResetRunState();
        InteriorProbeExporter.ResetRunState();
        TileRoomClassifierRuntime.ResetRunState();
        // This also bumps FreeStandingResetCount, which makes an in-flight budgeted free-standing
        // run stop at its next yield.
        ResetFreeStandingRunState();
    }

    /// <summary>Shared policy for generic placement consumers that need to know a tile is not interior.</summary>
    public static bool IsTileExcludedFromPlacement(Tile tile)
    {
        // Delegates to InteriorAnchorService so that outside callers and the tile loop apply one
        // exclusion rule.
        return InteriorAnchorService.IsTileExcludedFromPlacement(tile);
    }

    /// <summary>
    /// Chooses the best current-dungeon slot for a fixture role.
    /// Returns tile-backed world-space pose data; callers perform visual instantiation/parenting.
    /// </summary>
    public static bool TryBuildPlan(InteriorPlacementRequest request, out InteriorPlacementPlan plan)
    {
        // plan stays null on every failure path.
        plan = null;
        // From here on, request may be the free-standing copy rather than the caller's object;
        // every later step uses that copy. A null request passes through and fails in
        // TryPreparePlan.
        request = PrepareFreeStandingRequest(request);
        // TryPreparePlan sets the dungeon, profile, entrance list and hint gate that every tier
        // below shares.
        if (!TryPreparePlan(request, out Dungeon dungeon, out InteriorPlacementProfile profile, out List<Vector3> entrances, out bool hasReviewedImportantRooms))
        {
            return false;
        }

        var rejectSummary = new RejectSummary();
        Candidate best;
        // The mainframe ladder runs its own five tiers. Other roles run strict first and reach
        // relaxed only if strict finds nothing, because || stops at the first success and best
        // keeps that winner.
        bool found = UsesMainframeLadder(request)
            ? RunMainframeTiers(request, dungeon, entrances, hasReviewedImportantRooms, rejectSummary, string.Empty, out best)
            : TryBuildPlanForTier(request, dungeon, entrances, hasReviewedImportantRooms, true, "strict", rejectSummary, out best)
              || TryBuildPlanForTier(request, dungeon, entrances, hasReviewedImportantRooms, false, "relaxed", rejectSummary, out best);

        // The recovery passes run only while nothing has been found, and at most
        // MaxReachabilityRecoveryPasses times.
        string recoveryContext = $"role={request.Role}";
        for (int pass = 0; !found && pass < MaxReachabilityRecoveryPasses; pass++)
        {
            InteriorEntranceAnchorPolicy.EntranceRecoveryStep step =
                InteriorAnchorService.TryRecoverEntranceReachability(recoveryContext, out List<Vector3> recovered);
            // None means the anchor service has nothing further to try, so the planner gives up on
            // recovery.
            if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None)
            {
                break;
            }

            // An empty or null recovered list keeps the previous entrances rather than erasing
            // them.
            if (recovered != null && recovered.Count > 0)
            {
                entrances = recovered;
            }

            // The suffix marks the rerun tiers, e.g. "strict-recheck", which IsRecoveryTier later
            // detects.
            string suffix = RecoveryTierSuffix(step);
            // SuppressVeto means the entrance rules no longer bind for this pass, so a warning is
            // logged before the scan.
            if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.SuppressVeto)
            {
                LogUnvalidatedAnchorScanNotice(request);
            }
            // Each pass starts a fresh summary, so a failure log reports only the last pass.
            rejectSummary = new RejectSummary();

            found = UsesMainframeLadder(request)
                ? RunMainframeTiers(request, dungeon, entrances, hasReviewedImportantRooms, rejectSummary, suffix, out best)
                : TryBuildPlanForTier(request, dungeon, entrances, hasReviewedImportantRooms, true, "strict" + suffix, rejectSummary, out best)
                  || TryBuildPlanForTier(request, dungeon, entrances, hasReviewedImportantRooms, false, "relaxed" + suffix, rejectSummary, out best);
        }

        // Last mainframe resort: one relaxed tier without the structural wall patch or the doorway
        // approach path. Its rejects add to the last pass's summary instead of replacing it.
        if (!found && UsesMainframeLadder(request))
        {
            found = TryBuildPlanForTier(MainframeScoredRequest(request, unsafeFallback: true), dungeon, entrances,
                hasReviewedImportantRooms, false, "mainframe:last-resort", rejectSummary, out best);
        }

        if (!found)
        {
            LogPlanFail(request, profile, rejectSummary);
            return false;
        }

        // Cheap validation reasons come first, followed by the expensive ones.
        IReadOnlyList<string> reasons = MergeReasons(best.Validation.Reasons, best.ExpensiveValidation.Reasons);
        plan = new InteriorPlacementPlan(request.Role, profile, best.Pose, best.FallbackTier, reasons);
        // The chosen pose is logged before LogMainframeSafety, which does nothing for roles
        // outside the ladder.
        LogPlanOk(request, profile, best, reasons);
        LogMainframeSafety(request, best, rejectSummary);
        return true;
    }

    /// <summary>
    /// Frame-budgeted planner. One mesh search per tile, there or later,
    /// never in any order again (tile order is a floating seed dependency).
    /// Sync <see cref="TryBuildPlan"/> is unchanged; both share the build.
    /// </summary>
    public static IEnumerator TryBuildPlanBudgeted(
        InteriorPlacementRequest request,
        Action<bool, InteriorPlacementPlan> onComplete,
        Func<bool> shouldYield)
    {
        // The request is prepared exactly as in the synchronous path, so both planners see the
        // same defaults.
        request = PrepareFreeStandingRequest(request);
        // Taken before any work, so any reset during the run shows up as a changed counter in
        // StopsFreeStandingBuild.
        int resetCount = FreeStandingResetCount;
        if (!TryPreparePlan(request, out Dungeon dungeon, out InteriorPlacementProfile profile, out List<Vector3> entrances, out bool hasReviewedImportantRooms))
        {
            // A failed preparation still completes the callback, with false and no plan.
            onComplete?.Invoke(false, null);
            yield break;
        }

        var rejectSummary = new RejectSummary();
        // Set only through accept; the sub-enumerators report a chosen candidate by callback
        // because an iterator cannot return a value.
        Candidate? best = null;
        Action<Candidate> accept = candidate => best = candidate;

        IEnumerator tiers = RunTiersBudgeted(request, dungeon, entrances,
            hasReviewedImportantRooms, rejectSummary, string.Empty, accept, shouldYield);
        // The try/finally disposes the tier enumerator even when a stop check ends this coroutine
        // early.
        try
        {
            while (tiers.MoveNext())
            {
                yield return tiers.Current;
                // Checked after each yield, because the dungeon or the caches can change while
                // this coroutine waits.
                if (StopsFreeStandingBuild(request, dungeon, resetCount, onComplete))
                {
                    yield break;
                }
            }
        }
        finally
        {
            (tiers as IDisposable)?.Dispose();
        }

        // Anchor recovery mirrors the synchronous planner's reachability
        // ladder: same bounded passes, tiers labelled recheck/failopen.
        string recoveryContext = $"role={request.Role}";
        // The same bounded recovery ladder as the synchronous planner, driven through the budgeted
        // tiers.
        for (int pass = 0; best == null && pass < MaxReachabilityRecoveryPasses; pass++)
        {
            InteriorEntranceAnchorPolicy.EntranceRecoveryStep step =
                InteriorAnchorService.TryRecoverEntranceReachability(recoveryContext, out List<Vector3> recovered);
            if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None)
            {
                break;
            }

            if (recovered != null && recovered.Count > 0)
            {
                entrances = recovered;
            }
            if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.SuppressVeto)
            {
                LogUnvalidatedAnchorScanNotice(request);
            }
            // Reset per pass, so the failure log reflects only the last pass.
            rejectSummary = new RejectSummary();

            IEnumerator recoveryTiers = RunTiersBudgeted(request, dungeon, entrances,
                hasReviewedImportantRooms, rejectSummary, RecoveryTierSuffix(step), accept, shouldYield);
            try
            {
                while (recoveryTiers.MoveNext())
                {
                    yield return recoveryTiers.Current;
                    if (StopsFreeStandingBuild(request, dungeon, resetCount, onComplete))
                    {
                        yield break;
                    }
                }
            }
            finally
            {
                (recoveryTiers as IDisposable)?.Dispose();
            }
        }

        // Same last resort as the synchronous path; this tier runs without the stop check.
        if (best == null && UsesMainframeLadder(request))
        {
            InteriorPlacementRequest scored = MainframeScoredRequest(request, unsafeFallback: true);
            IEnumerator recoveryTiers = RunSingleTierBudgeted(scored, dungeon, entrances,
                hasReviewedImportantRooms, false, "mainframe:last-resort", rejectSummary, accept, shouldYield);
            while (recoveryTiers.MoveNext())
            {
                yield return recoveryTiers.Current;
            }
        }

        // No candidate after every tier and pass: log the merged reasons and report failure.
        if (best == null)
        {
            LogPlanFail(request, profile, rejectSummary);
            onComplete?.Invoke(false, null);
            yield break;
        }

        // best holds a value here, so .Value cannot throw.
        IReadOnlyList<string> reasons = MergeReasons(best.Value.Validation.Reasons, best.Value.ExpensiveValidation.Reasons);
        var plan = new InteriorPlacementPlan(request.Role, profile, best.Value.Pose, best.Value.FallbackTier, reasons);
        LogPlanOk(request, profile, best.Value, reasons);
        LogMainframeSafety(request, best.Value, rejectSummary);
        onComplete?.Invoke(true, plan);
    }

    /// <summary>Human-readable tag for a recovery step's tier suffix.</summary>
    private static string RecoveryTierSuffix(InteriorEntranceAnchorPolicy.EntranceRecoveryStep step)
    {
        // Every step other than RefreshAnchors, including SuppressVeto, is labelled "-failopen".
        return step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.RefreshAnchors ? "-recheck" : "-failopen";
    }

    /// <summary>True only for ladder tiers run after anchor recovery.</summary>
    private static bool IsRecoveryTier(string tier)
    {
        // Matches by ordinal suffix, so "strict-recheck" and "mainframe:relaxed-1-failopen" both
        // count.
        return tier != null && (tier.EndsWith("-recheck", StringComparison.Ordinal)
                                || tier.EndsWith("-failopen", StringComparison.Ordinal));
    }

    /// <summary>
    /// The fail-open recovery is about to run, meaning the veto is disabled. Warn
    /// exactly where the recovery runs rather than in the validator, which has no way to know
    /// when recovery is in progress and would have to warn on every healthy scan.
    /// </summary>
    private static void LogUnvalidatedAnchorScanNotice(InteriorPlacementRequest request)
    {
        // Validated anchors keep the entrance rules meaningful, so the warning is skipped.
        if (InteriorAnchorService.AreEntranceAnchorsValidated)
        {
            return;
        }

        CoreDiagnostics.Log?.LogWarning(
            $"[ZENRIRIX.InteriorPlacement] REACHABILITY_FAIL_OPEN_SCAN " +
            $"role={request.Role} anchorsValidated=false " +
            $"minEntranceDistance={request.MinEntranceDistance:0.0} " +
            $"allowEntranceRoom={request.AllowEntranceRoom}. " +
            "Entrance-distance and entrance-room rules are advisory for this scan; the fixture may " +
            "land closer to a facility entrance than the request asked for.");
    }

    private static bool UsesMainframeLadder(InteriorPlacementRequest request)
    {
        // The mainframe ladder needs both the mainframe role and PreferDeadEndRoom; without the
        // flag, a mainframe request uses the plain strict-then-relaxed path.
        return request.Role == InteriorPlacementRole.MainframeStandingBackToWall && request.PreferDeadEndRoom;
    }

    private static InteriorPlacementRequest MainframeScoredRequest(InteriorPlacementRequest request, bool unsafeFallback)
    {
        // Every change is made on the Copy() result, so the tier requests differ only in these
        // flags.
        InteriorPlacementRequest scored = request.Copy();
        // Scored tiers search all tiles; only the two garage tiers are pinned to the preferred
        // tile.
        scored.ForcePreferredTile = false;
        // With unsafeFallback false the scored tiers demand a structural wall and a doorway
        // approach path; the last resort drops both requirements.
        scored.RequireStructuralWallPatch = !unsafeFallback;
        scored.RequireDoorwayApproachPath = !unsafeFallback;
        return scored;
    }

    private static string MainframeTierName(int index)
    {
        // Index order is the ladder order. The two garage tiers are pinned to the preferred tile,
        // then come a strict tier and two relaxed ones.
        return index switch
        {
            0 => "mainframe:garage",
            1 => "mainframe:garage-relaxed",
            2 => "mainframe:strict",
            3 => "mainframe:relaxed-1",
            _ => "mainframe:relaxed-2"
        };
    }

    private static bool RunMainframeTiers(
        InteriorPlacementRequest request,
        Dungeon dungeon,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewedImportantRooms,
        RejectSummary rejectSummary,
        string suffix,
        out Candidate best)
    {
        InteriorPlacementRequest scored = MainframeScoredRequest(request, unsafeFallback: false);
        best = default;

        // The first tier that yields a promoted candidate ends the ladder.
        for (int index = 0; index < 5; index++)
        {
            // The garage tiers run only when the caller forces a preferred tile that exists;
            // otherwise the ladder starts at mainframe:strict.
            if (index < 2 && (!request.ForcePreferredTile || request.PreferredTile == null))
            {
                continue;
            }

            // Garage tiers use the caller's request unchanged, so the forced tile and the caller's
            // wall and approach flags hold; later tiers use the scored copy.
            InteriorPlacementRequest tierRequest = index < 2 ? request : scored;
            // Tiers 0 and 2 run strict. Tiers 3 and 4 are both relaxed and differ only by name,
            // which reaches MainframePlacementPolicy.RoomRejection.
            bool strict = index == 0 || index == 2;
            if (TryBuildPlanForTier(tierRequest, dungeon, entrances, hasReviewedImportantRooms, strict, MainframeTierName(index) + suffix, rejectSummary, out best))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerator RunTiersBudgeted(
        InteriorPlacementRequest request,
        Dungeon dungeon,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewedImportantRooms,
        RejectSummary rejectSummary,
        string tierSuffix,
        Action<Candidate> onSelected,
        Func<bool> shouldYield)
    {
        // A mainframe request hands over completely to its ladder and never runs the strict and
        // relaxed pair below.
        if (UsesMainframeLadder(request))
        {
            IEnumerator mainframeTiers = RunMainframeTiersBudgeted(request, dungeon, entrances,
                hasReviewedImportantRooms, rejectSummary, tierSuffix, onSelected, shouldYield);
            while (mainframeTiers.MoveNext())
            {
                yield return mainframeTiers.Current;
            }

            yield break;
        }

        // Flipped by accept, so this coroutine knows the strict selection succeeded without a
        // return value.
        bool selected = false;
        Action<Candidate> accept = candidate =>
        {
            selected = true;
            onSelected?.Invoke(candidate);
        };

        var strictCandidates = new List<Candidate>(32);
        IEnumerator buildStrict = BuildCandidatesBudgeted(request, dungeon, entrances,
            hasReviewedImportantRooms, true, "strict" + tierSuffix, rejectSummary, strictCandidates, shouldYield);
        try
        {
            while (buildStrict.MoveNext())
            {
                yield return buildStrict.Current;
            }
        }
        finally
        {
            (buildStrict as IDisposable)?.Dispose();
        }

        // Sorting and promotion happen only after all tiles have been scanned, as in
        // TryBuildPlanForTier.
        if (strictCandidates.Count > 0)
        {
            strictCandidates.Sort(CompareCandidates);
            IEnumerator selectStrict = TrySelectFinalCandidateBudgeted(request, strictCandidates,
                entrances, rejectSummary, accept, shouldYield);
            while (selectStrict.MoveNext())
            {
                yield return selectStrict.Current;
            }
        }

        // Strict succeeded, so the relaxed scan is skipped entirely, as with || in the synchronous
        // planner.
        if (selected)
        {
            yield break;
        }

        var relaxedCandidates = new List<Candidate>(32);
        IEnumerator buildRelaxed = BuildCandidatesBudgeted(request, dungeon, entrances,
            hasReviewedImportantRooms, false, "relaxed" + tierSuffix, rejectSummary, relaxedCandidates, shouldYield);
        try
        {
            while (buildRelaxed.MoveNext())
            {
                yield return buildRelaxed.Current;
            }
        }
        finally
        {
            (buildRelaxed as IDisposable)?.Dispose();
        }

        // No relaxed candidates leaves the result unset; the caller then moves on to recovery.
        if (relaxedCandidates.Count == 0)
        {
            yield break;
        }

        relaxedCandidates.Sort(CompareCandidates);
        IEnumerator selectRelaxed = TrySelectFinalCandidateBudgeted(request, relaxedCandidates,
            entrances, rejectSummary, accept, shouldYield);
        while (selectRelaxed.MoveNext())
        {
            yield return selectRelaxed.Current;
        }
    }

    private static IEnumerator RunMainframeTiersBudgeted(
        InteriorPlacementRequest request,
        Dungeon dungeon,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewedImportantRooms,
        RejectSummary rejectSummary,
        string tierSuffix,
        Action<Candidate> onSelected,
        Func<bool> shouldYield)
    {
        // Built once and shared by tiers 2 to 4, mirroring RunMainframeTiers.
        InteriorPlacementRequest scored = MainframeScoredRequest(request, unsafeFallback: false);
        bool selected = false;
        Action<Candidate> accept = candidate =>
        {
            selected = true;
            onSelected?.Invoke(candidate);
        };

        // Same tier skipping and strictness as RunMainframeTiers, run one budgeted tier at a time.
        for (int index = 0; index < 5; index++)
        {
            if (index < 2 && (!request.ForcePreferredTile || request.PreferredTile == null))
            {
                continue;
            }

            InteriorPlacementRequest tierRequest = index < 2 ? request : scored;
            bool strict = index == 0 || index == 2;
            IEnumerator run = RunSingleTierBudgeted(tierRequest, dungeon, entrances, hasReviewedImportantRooms,
                strict, MainframeTierName(index) + tierSuffix, rejectSummary, accept, shouldYield);
            while (run.MoveNext())
            {
                yield return run.Current;
            }

            // The first tier that selects a candidate ends the ladder.
            if (selected)
            {
                yield break;
            }
        }
    }

    private static IEnumerator RunSingleTierBudgeted(
        InteriorPlacementRequest request,
        Dungeon dungeon,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewedImportantRooms,
        bool strict,
        string tier,
        RejectSummary rejectSummary,
        Action<Candidate> accept,
        Func<bool> shouldYield)
    {
        // One full tier: scan every tile, sort, then promote until one candidate passes.
        var candidates = new List<Candidate>(32);
        IEnumerator build = BuildCandidatesBudgeted(request, dungeon, entrances,
            hasReviewedImportantRooms, strict, tier, rejectSummary, candidates, shouldYield);
        while (build.MoveNext())
        {
            yield return build.Current;
        }

        // Nothing passed the cheap stage, so there is nothing to promote.
        if (candidates.Count == 0)
        {
            yield break;
        }

        candidates.Sort(CompareCandidates);
        IEnumerator select = TrySelectFinalCandidateBudgeted(request, candidates,
            entrances, rejectSummary, accept, shouldYield);
        while (select.MoveNext())
        {
            yield return select.Current;
        }
    }

    private static bool TryPreparePlan(
        InteriorPlacementRequest request,
        out Dungeon dungeon,
        out InteriorPlacementProfile profile,
        out List<Vector3> entrances,
        out bool hasReviewedImportantRooms)
    {
        dungeon = null;
        profile = null;
        entrances = null;
        hasReviewedImportantRooms = false;

        // A null request fails quietly, without a log line.
        if (request == null)
        {
            return false;
        }

        // The null-conditional chain returns null when any part of the generator chain is missing,
        // and that case is logged as no-current-dungeon.
        dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
        if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
        {
            CoreDiagnostics.Log?.LogWarning($"[ZENRIRIX.InteriorPlacement] PLAN_FAIL role={request.Role} reason=no-current-dungeon");
            return false;
        }

        // Floor-judged requests need the main interior entrance before scanning; PreScanFailure
        // turns a missing anchor into a reason.
        if (JudgesByFloor(request))
        {
            string prescan = FreeStandingTileRules.PreScanFailure(
                InteriorAnchorService.TryGetMainInteriorEntrance(out Vector3 anchor));
            if (prescan != null)
            {
                CoreDiagnostics.Log?.LogWarning($"[ZENRIRIX.InteriorPlacement] PLAN_FAIL role={request.Role} reason={prescan}");
                return false;
            }

            // Writes onto the request object itself, which the entrance-distance measure and the
            // main-entrance tile rule read later.
            request.MainEntranceAnchor = anchor;
            ResolveMainEntranceTiles(request, dungeon);
        }

        // The profile is detected and exported before entrances are read; the plan and every log
        // line carry profile.ProfileKey.
        InteriorProbeExporter.LogLoadedFlowInventory();
        profile = InteriorPlacementProfile.Detect(dungeon);
        InteriorProbeExporter.ExportCurrentDungeonProbe(profile);
        if (request.RequirePlayerRoute)
        {
            // Requests that need a player route re-resolve provisional anchors first, so the
            // entrance list below reflects them.
            InteriorAnchorService.ReresolveProvisionalEntranceAnchors();
        }

        // Suppression is re-evaluated after the entrances are read, so the reachability checks
        // during the scan use the current state.
        entrances = InteriorAnchorService.GetInteriorEntrancePositions();
        InteriorAnchorService.ReevaluateReachabilitySuppression();
        // True only when the role uses hints and some non-excluded tile carries a suitable one;
        // this gates the important-room mismatch rule.
        hasReviewedImportantRooms = HasReviewedImportantRooms(dungeon, request);
        // The gate noted is the request flag combined with whether such rooms exist.
        PlacementReviewRoundReport.NoteImportantRoomGate(
            request.Role.ToString(),
            request.RequireImportantRoomWhenReviewed & hasReviewedImportantRooms);
        return true;
    }

    private static bool TryBuildPlanForTier(
        InteriorPlacementRequest request,
        Dungeon dungeon,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewedImportantRooms,
        bool strict,
        string tier,
        RejectSummary rejectSummary,
        out Candidate best)
    {
        // best stays default when no candidate survives.
        best = default;
        List<Candidate> candidates = BuildCandidates(request, dungeon, entrances, hasReviewedImportantRooms, strict, tier, rejectSummary);
        if (candidates.Count == 0)
        {
            return false;
        }

        // CompareCandidates puts the highest score first, so promotion tries the best candidates
        // first.
        candidates.Sort(CompareCandidates);
        return TrySelectFinalCandidate(request, candidates, entrances, rejectSummary, out best);
    }

    private static List<Candidate> BuildCandidates(
        InteriorPlacementRequest request,
        Dungeon dungeon,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewedImportantRooms,
        bool strict,
        string tier,
        RejectSummary rejectSummary)
    {
        // Capacity 32 is only a starting size; the list grows as needed.
        var result = new List<Candidate>(32);

        // Tiles are visited in AllTiles order; the sort afterwards removes that order from the
        // result.
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            Tile tile = dungeon.AllTiles[i];
            // Null entries in AllTiles are skipped.
            if (tile == null)
            {
                continue;
            }

            // Synchronous build: free-standing fits are computed
            // inline (the budgeted driver stages them instead).
            ProcessTileCandidates(request, tile, entrances, hasReviewedImportantRooms,
                strict, tier, rejectSummary, result, FreeStandingFitPass.Immediate);
        }

        // Every Immediate-pass call returns false, so no tile is left waiting on a fit here.
        return result;
    }

    /// <summary>
    /// One tile's candidate work. Returns true when a free-standing tile still
    /// needs its mesh fit: the budgeted driver performs that work under its frame
    /// budget through the per-tile memo, then re-enters the tile. The synchronous
    /// planner never returns true (its fit is inline).
    /// </summary>
    private static bool ProcessTileCandidates(
        InteriorPlacementRequest request,
        Tile tile,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewedImportantRooms,
        bool strict,
        string tier,
        RejectSummary rejectSummary,
        List<Candidate> result,
        FreeStandingFitPass pass)
    {
        // Forcing a preferred tile ignores every other tile outright, without recording a reject.
        if (request.ForcePreferredTile && request.PreferredTile != null && !ReferenceEquals(tile, request.PreferredTile))
        {
            return false;
        }

        // Excluded tiles are skipped without a reject record.
        if (IsExcludedTile(request, tile))
        {
            return false;
        }

        // Read once and shared by the free-standing rules, the mainframe rule and the size gate.
        float area = InteriorAnchorService.GetTileArea(tile);

        // Force-preferred is already a tile decision made by the caller.
        // Do not let later topology heuristics reject it after the fact.
        bool forcesPreferred = request.ForcePreferredTile
                               && request.PreferredTile != null
                               && ReferenceEquals(tile, request.PreferredTile);

        // Free-standing props skip wall rays and take the clear-floor path further down.
        bool freeStanding = request.Role == InteriorPlacementRole.FreeStandingFloorProp;

        bool judgedByFloor = JudgesByFloor(request);

        // These free-standing rules apply to every tier, including the forced preferred tile.
        if (freeStanding && RejectFreeStandingTile(request, tile, area, entrances, strict, tier, rejectSummary))
        {
            return false;
        }

        // Role-ineligible tiles are skipped before the area gate so the
        // summary counts real rejects instead of noise.
        if (UsesMainframeLadder(request))
        {
            // The classifier is consulted only when the tier name is a mainframe tier; otherwise
            // the room argument is true. The doorway count comes from UsedDoorways, and a missing
            // list counts as zero.
            string mainframeRejection =
                MainframePlacementPolicy.RoomRejection(
                    area,
                    !MainframePlacementPolicy.IsMainframeTier(tier) || TileRoomClassifierRuntime.IsRoom(tile, strict),
                    tile.UsedDoorways?.Count ?? 0,
                    tier);
            // Any non-null reason drops the tile for this tier.
            if (mainframeRejection != null)
            {
                RecordMainframeReject(request, tile, "tile", tier, mainframeRejection, rejectSummary);
                return false;
            }
        }

        // The forced tile skips the size, room, entrance-room and reachability gates, but not
        // exclusion, the free-standing rules, mainframe rules or hints.
        if (!forcesPreferred)
        {
            // Example: a strict mainframe tier needs 50 m², so a 42 m² tile is dropped there and
            // may still pass a relaxed tier's 30 m².
            if (area < MinAreaForRequest(request, strict))
            {
                RecordMainframeReject(request, tile, "tile", tier, "tile-area", rejectSummary);
                return false;
            }

            // Structural room requirement, decided by the classifier's verdicts.
            if (FreeStandingTileRules.AppliesSharedRoomGate(judgedByFloor, request.DisallowHallway, strict)
                && !TileRoomClassifierRuntime.IsRoom(tile, strict: true))
            {
                // The detailed log adds the classifier's strict verdict so a maintainer can see
                // why the tile was not a room.
                rejectSummary.Record("tile", tier, "tile-not-room");
                if (DetailedRejectLogging)
                {
                    LogDetailedReject(
                        $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' " +
                        $"source=tile tier={tier} reasons=tile-not-room:{TileRoomClassifierRuntime.Classify(tile, strict: true)}");
                }
                return false;
            }

            // Whether entrance tiles are banned depends on FreeStandingTileRules, the floor
            // judgement and AllowEntranceRoom; rejects are counted only on mainframe tiers.
            if (FreeStandingTileRules.AppliesEveryEntranceRule(judgedByFloor, request.AllowEntranceRoom)
                && PlacementValidator.IsEntranceTile(tile, entrances))
            {
                RecordMainframeReject(request, tile, "tile", tier, "entrance-room", rejectSummary);
                return false;
            }

            // EntranceReachabilityOnly restricts the check to walkable
            // entrances without a lift.
            bool reachable = InteriorEntranceAnchorPolicy.OriginsFor(request.EntranceReachabilityOnly)
                                 == InteriorEntranceAnchorPolicy.OriginSelection.ValidatedOnly
                ? InteriorAnchorService.IsTileReachableWithoutLift(tile, entrances)
                : InteriorAnchorService.IsTileReachableFromEntrance(tile, entrances);

            // Unreachable tiles are always counted, whatever the role or tier.
            if (!reachable)
            {
                rejectSummary.Record("tile", tier, "tile-unreachable-from-entrance");
                if (DetailedRejectLogging)
                {
                    LogDetailedReject(
                        $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' " +
                        $"source=tile tier={tier} reasons=tile-unreachable-from-entrance");
                }

                return false;
            }
        }

        // A tile without a hint yields hasReviewHint false and a default hint that is never read.
        bool hasReviewHint = InteriorPlacementReviewHints.TryGet(tile, out InteriorPlacementReviewHint reviewHint);
        // A mismatch needs three things: the request requires an important room when hints exist,
        // such rooms exist in this dungeon, and this tile lacks a suitable hint.
        bool importantRoomMismatch = request.RequireImportantRoomWhenReviewed
                                     && hasReviewedImportantRooms
                                     && (!hasReviewHint || !IsAppropriateImportantRoomHint(request, reviewHint));

        // Review is advisory: a review near-miss is vetoed on strict tiers and
        // only demoted on relaxed ones. Recovery tiers are not counted as own misses.
        bool fallbackScan = IsRecoveryTier(tier);
        // ownMiss is false on recovery tiers, so they add nothing to the round report's veto
        // count.
        bool ownMiss = !fallbackScan;
        // The re-entry flag goes in so a free-standing tile visited twice in one tier is not
        // counted twice.
        bool countsReviewDemotion = FreeStandingTileRules.CountsReviewDemotion(
            fallbackScan, pass == FreeStandingFitPass.Reentry);
        if (importantRoomMismatch)
        {
            // Strict tiers veto the mismatched tile; the reject is counted only on mainframe
            // tiers, through RecordMainframeReject.
            if (strict)
            {
                if (ownMiss)
                {
                    PlacementReviewRoundReport.NoteEngineAVeto("review-important-room-mismatch");
                }

                RecordMainframeReject(request, tile, "review", tier, "review-important-room-mismatch", rejectSummary);
                return false;
            }

            // Relaxed tiers keep the tile and let ScoreCandidate subtract
            // ImportantRoomMismatchRelaxedPenalty.
            if (countsReviewDemotion)
            {
                PlacementReviewRoundReport.NoteEngineADemotion("review-important-room-mismatch");
            }

            // The re-entry visit skips this log, since the deferrable visit already logged the
            // demotion.
            if (DetailedRejectLogging && pass != FreeStandingFitPass.Reentry)
            {
                LogDetailedReject(
                    $"[ZENRIRIX.InteriorPlacement] PLAN_DEMOTE role={request.Role} tile='{tile.name}' " +
                    $"source=review tier={tier} reasons=review-important-room-mismatch penalty={ImportantRoomMismatchRelaxedPenalty:0}");
            }
        }

        // A hint with skybox, furniture or role-specific rejects, or with two or more hard
        // rejects, always drops the tile.
        if (hasReviewHint && UsesImportantRoomHints(request) && HasObjectiveSafetyReject(request, reviewHint))
        {
            // The drop is counted and logged only on relaxed tiers or mainframe tiers; elsewhere
            // it happens silently.
            if (!strict || UsesMainframeLadder(request) && MainframePlacementPolicy.IsMainframeTier(tier))
            {
                if (ownMiss)
                {
                    PlacementReviewRoundReport.NoteEngineAVeto("review-hard-reject");
                }

                // Only the first word becomes the summary key; the counts reach only the detailed
                // log.
                string reason = $"review-hard-reject skybox={reviewHint.SkyboxRejectCount} furniture={reviewHint.FurnitureRejectCount} " +
                                $"hard={reviewHint.HardRejectCount} mainframe={reviewHint.MainframeRejectCount} stash={reviewHint.CompanyStashRejectCount}";
                rejectSummary.Record("review", tier, reason);
                if (DetailedRejectLogging)
                {
                    LogDetailedReject(
                        $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' " +
                        $"source=review tier={tier} reasons={reason}");
                }
            }
            // The tile is dropped whether or not the reject was recorded.
            return false;
        }

        // Free-standing tiles return the fit-owed flag from AddFreeStandingCandidate; no wall or
        // floor pose is tried for them.
        if (freeStanding)
        {
            return AddFreeStandingCandidate(request, tile, area, entrances, hasReviewHint,
                reviewHint, importantRoomMismatch, strict, tier, rejectSummary, result, pass);
        }

        AddWallCandidates(request, tile, entrances, hasReviewHint, reviewHint,
            importantRoomMismatch, strict, tier, rejectSummary, result);

        // Breach props add one floor pose on top of the wall candidates, so both kinds compete in
        // the sort.
        if (request.Role == InteriorPlacementRole.BreachRoomProp)
        {
            AddFloorCandidate(request, tile, entrances, hasReviewHint, reviewHint,
                importantRoomMismatch, strict, tier, rejectSummary, result);
        }

        // Wall and floor roles never owe a deferred fit.
        return false;
    }

    private static IEnumerator BuildCandidatesBudgeted(
        InteriorPlacementRequest request,
        Dungeon dungeon,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewedImportantRooms,
        bool strict,
        string tier,
        RejectSummary rejectSummary,
        List<Candidate> result,
        Func<bool> shouldYield)
    {
        // Same tile order and gates as BuildCandidates, but a free-standing mesh search can be
        // spread over frames.
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            Tile tile = dungeon.AllTiles[i];
            if (tile == null)
            {
                continue;
            }

            // The first visit uses Deferrable; true means the tile passed every cheap gate and its
            // grid is not built yet.
            if (ProcessTileCandidates(request, tile, entrances, hasReviewedImportantRooms,
                    strict, tier, rejectSummary, result, FreeStandingFitPass.Deferrable))
            {
                // The cheap gates passed and a mesh search is still owed:
                // run it under the same drive loop's frame budget.
                IEnumerator fitter = FitFreeStandingDeferred(request, tile, shouldYield);
                try
                {
                    while (fitter.MoveNext())
                    {
                        yield return fitter.Current;
                    }
                }
                finally
                {
                    (fitter as IDisposable)?.Dispose();
                }

                // The fit is memoised by now, so the second pass does the
                // cheap refinement and emits the candidate.
                ProcessTileCandidates(request, tile, entrances, hasReviewedImportantRooms,
                    strict, tier, rejectSummary, result, FreeStandingFitPass.Reentry);
            }

            // Checked after each tile, so every tile gets at least one step even under a tight
            // budget.
            if (shouldYield != null && shouldYield.Invoke())
            {
                yield return null;
            }
        }
    }

    private static void AddWallCandidates(
        InteriorPlacementRequest request,
        Tile tile,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewHint,
        InteriorPlacementReviewHint reviewHint,
        bool importantRoomMismatch,
        bool strict,
        string tier,
        RejectSummary rejectSummary,
        List<Candidate> result)
    {
        // Bounds are the tile's current world bounds, so poses follow wherever the tile sits.
        Bounds bounds = tile.Bounds;
        // The floor under the tile centre sets the ray height and every pose's height.
        Vector3 tileFloorPoint = TileFloorPlane.ResolveFloorPoint(tile, bounds.center);
        // Example: an alarm casts its rays 1.25 m above the floor point, a camera 2.2 m.
        float mountHeight = MountHeightForRole(request.Role);
        Vector3 wallMountOrigin = new(bounds.center.x, tileFloorPoint.y + mountHeight, bounds.center.z);
        // VariantIndex rotates which direction comes first, so different variants meet different
        // walls first.
        Vector3[] directions = WallDirections(tile, request.VariantIndex);
        // The same mask serves every ray in this tile.
        int mask = ResolveCollisionMask();
        // Becomes true on any hit, even one rejected below; it decides whether strict tiers may
        // use the bounds fallback.
        bool hitAnyWall = false;

        for (int i = 0; i < directions.Length; i++)
        {
            Vector3 direction = directions[i];
            // Diagonal entries are sums of two axes, so the direction is flattened and normalised
            // before use.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                continue;
            }

            direction.Normalize();
            // Horizontal axis at right angles to the ray, used to spread the three parallel lanes.
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            // Three lanes 0.75 m apart on each of eight directions: up to 24 rays per tile, each
            // recorded as one physics query.
            for (int lane = -1; lane <= 1; lane++)
            {
                Vector3 rayOrigin = wallMountOrigin + side * (lane * 0.75f);
                InteriorAnchorService.RecordPhysicsQuery(1);
                if (!Physics.Raycast(rayOrigin, direction, out RaycastHit hit, MaxWallCast, mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                hitAnyWall = true;

                // A hit closer than 0.35 m means the origin sits against geometry, so the pose is
                // skipped; it still counts as a wall hit.
                if (hit.distance < 0.35f)
                {
                    continue;
                }

                // Only the horizontal part of the normal counts; floors and ceilings give
                // near-zero vectors and are dropped.
                Vector3 normal = hit.normal;
                normal.y = 0f;
                if (normal.sqrMagnitude < 0.05f)
                {
                    continue;
                }

                normal.Normalize();
                // The surface must face back toward the ray; a dot above -0.15 means a glancing or
                // back-facing hit.
                if (Vector3.Dot(normal, direction) > -0.15f)
                {
                    continue;
                }

                Vector3 position = hit.point + normal * Mathf.Max(WallInset, request.Footprint.BackPlaneOffset);
                // Wall-mounted roles sit BottomOffset above the floor (never below it); all other
                // roles stand on the floor.
                if (IsWallMountedRole(request.Role))
                {
                    position.y = tileFloorPoint.y + Mathf.Max(0f, request.Footprint.BottomOffset);
                }
                else
                {
                    position.y = tileFloorPoint.y;
                }

                // Keeps the pose at least 0.35 m inside the tile bounds on x and z; height is left
                // alone.
                position = ClampToBounds(bounds, position, 0.35f);
                // The fixture faces along the wall normal, into the room.
                Quaternion rotation = BuildFixtureRotation(request, normal);
                Vector3 fixtureFront = GetFixtureWorldFront(request, rotation, normal);
                // The interaction point sits in front at the larger of 0.65 m and 55% of
                // FrontClearance, raised by InteractionHeight; a 2 m clearance puts it 1.1 m out.
                Vector3 interactionPoint = position
                                          + fixtureFront * Mathf.Max(0.65f, request.Footprint.FrontClearance * 0.55f)
                                          + Vector3.up * request.Footprint.InteractionHeight;

                TryAddCandidate(
                    request,
                    tile,
                    entrances,
                    hasReviewHint,
                    reviewHint,
                    importantRoomMismatch,
                    position,
                    rotation,
                    normal,
                    interactionPoint,
                    "raycast-wall",
                    tier,
                    strict,
                    rejectSummary,
                    result);
            }
        }

        // A structural wall patch is required: no bounds fallback at all.
        if (request.RequireStructuralWallPatch)
        {
            // No ray hit anything, so the tile is recorded as having no wall surface; the bounds
            // fallback is never used for these requests.
            if (!hitAnyWall)
            {
                RecordMainframeReject(request, tile, "raycast-wall", tier, "no-wall-surface", rejectSummary);
            }

            return;
        }

        // The coarse bounds fallback is allowed mainly for camera/coverage or
        // explicitly relaxed placement; strict TV/seat-like tiers should demand
        // a real structural wall surface. Strict placement only tries two
        // bounds directions.
        if (hitAnyWall && strict)
        {
            // Strict tiers that found a real wall skip the bounds fallback; relaxed tiers add both
            // kinds.
            return;
        }

        // Offset by two from the ray order, so the bounds fallback starts from a different side.
        Vector3[] boundsDirections = WallDirections(tile, request.VariantIndex + 2);
        // Strict tiers try only the first two bounds directions; relaxed tiers try all eight.
        int boundsCount = strict ? Mathf.Min(2, boundsDirections.Length) : boundsDirections.Length;
        for (int i = 0; i < boundsCount; i++)
        {
            // Builds a pose just inside the bounds face that the direction points to, facing
            // inward.
            Vector3 position = ResolveBoundsWallPose(tile, boundsDirections[i], tileFloorPoint.y, request, out Vector3 normal);
            Quaternion rotation = BuildFixtureRotation(request, normal);
            Vector3 fixtureFront = GetFixtureWorldFront(request, rotation, normal);
            Vector3 interactionPoint = position
                                      + fixtureFront * Mathf.Max(0.65f, request.Footprint.FrontClearance * 0.55f)
                                      + Vector3.up * request.Footprint.InteractionHeight;

            // Outside mainframe tiers the pose is labelled strict-bounds or relaxed-bounds, so
            // logs can tell a bounds pose from a real wall.
            string acceptedTier = UsesMainframeLadder(request) && MainframePlacementPolicy.IsMainframeTier(tier)
                ? tier
                : strict ? "strict-bounds" : "relaxed-bounds";

            TryAddCandidate(
                request,
                tile,
                entrances,
                hasReviewHint,
                reviewHint,
                importantRoomMismatch,
                position,
                rotation,
                normal,
                interactionPoint,
                "bounds-wall",
                acceptedTier,
                strict,
                rejectSummary,
                result);
        }
    }

    private static void AddFloorCandidate(
        InteriorPlacementRequest request,
        Tile tile,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewHint,
        InteriorPlacementReviewHint reviewHint,
        bool importantRoomMismatch,
        bool strict,
        string tier,
        RejectSummary rejectSummary,
        List<Candidate> result)
    {
        Bounds bounds = tile.Bounds;
        Vector3 floor = TileFloorPlane.ResolveFloorPoint(tile, bounds.center);
        // Faces the prop away from the entrance nearest the tile centre's floor point.
        Vector3 nearestEntrance = InteriorAnchorService.GetNearestEntrancePoint(entrances, floor);
        Vector3 awayFromEntrance = floor - nearestEntrance;
        awayFromEntrance.y = 0f;
        // The entrance sits over the centre, so the tile's own forward is used, or world forward
        // when the tile has no transform.
        if (awayFromEntrance.sqrMagnitude < 0.001f)
        {
            awayFromEntrance = tile.transform != null ? tile.transform.forward : Vector3.forward;
        }

        awayFromEntrance.y = 0f;
        awayFromEntrance.Normalize();
        // Even variants step to one side of the away-direction and odd variants to the other.
        float side = request.VariantIndex % 2 == 0 ? -1f : 1f;
        Vector3 lateral = Vector3.Cross(Vector3.up, awayFromEntrance).normalized * side;

        // Example: extents 4 by 6 give min 4 × 0.35 = 1.4 m sideways; the step is clamped to
        // 0.8–2.2 m.
        Vector3 position = floor + lateral * Mathf.Clamp(Mathf.Min(bounds.extents.x, bounds.extents.z) * 0.35f, 0.8f, 2.2f);
        // The sideways step may leave the tile, so the pose is pulled 0.65 m inside the bounds and
        // the floor is then resolved again from 1 m above.
        position = ClampToBounds(bounds, position, 0.65f);
        position = TileFloorPlane.ResolveFloorPoint(tile, position + Vector3.up);

        Quaternion rotation = BuildFixtureRotation(request, awayFromEntrance);
        Vector3 fixtureFront = GetFixtureWorldFront(request, rotation, awayFromEntrance);
        // The interaction point sits in front by at least 0.75 m, or the full FrontClearance if
        // that is larger.
        Vector3 interactionPoint = position
                                  + fixtureFront * Mathf.Max(0.75f, request.Footprint.FrontClearance)
                                  + Vector3.up * request.Footprint.InteractionHeight;

        TryAddCandidate(
            request,
            tile,
            entrances,
            hasReviewHint,
            reviewHint,
            importantRoomMismatch,
            position,
            rotation,
            Vector3.zero,
            interactionPoint,
            "floor",
            tier,
            strict,
            rejectSummary,
            result);
    }

    private static Quaternion BuildFixtureRotation(InteriorPlacementRequest request, Vector3 worldFront)
    {
        // The rotation turns the model's own front and up onto the world front, keeping world up.
        Vector3 targetFront = SafeHorizontalAxis(worldFront, Vector3.forward);
        Vector3 localFront = SafeHorizontalAxis(request.Footprint.LocalFront, Vector3.forward);
        Vector3 localUp = SafeAxis(request.Footprint.LocalUp, Vector3.up);

        // A front almost parallel to up (|dot| over 0.98) would make LookRotation degenerate, so
        // world up is used instead.
        if (Mathf.Abs(Vector3.Dot(localFront, localUp)) > 0.98f)
        {
            localUp = Vector3.up;
        }

        Quaternion targetRotation = Quaternion.LookRotation(targetFront, Vector3.up);
        Quaternion localRotation = Quaternion.LookRotation(localFront, localUp);
        // Example: a model whose LocalFront is +X, aimed at world +Z, gets a -90° yaw, which turns
        // +X onto +Z.
        return targetRotation * Quaternion.Inverse(localRotation);
    }

    private static Vector3 GetFixtureWorldFront(InteriorPlacementRequest request, Quaternion rotation, Vector3 fallback)
    {
        // Flattens the rotated local front; if it vanishes, the fallback direction is used.
        return SafeHorizontalAxis(rotation * request.Footprint.LocalFront, fallback);
    }

    private static Vector3 SafeHorizontalAxis(Vector3 value, Vector3 fallback)
    {
        // Vectors shorter than 0.001 (squared below 1e-6) count as zero; the fallback, and then
        // world forward, takes over.
        value.y = 0f;
        if (value.sqrMagnitude >= 0.000001f)
        {
            return value.normalized;
        }

        fallback.y = 0f;
        return fallback.sqrMagnitude >= 0.000001f ? fallback.normalized : Vector3.forward;
    }

    private static Vector3 SafeAxis(Vector3 value, Vector3 fallback)
    {
        // Like SafeHorizontalAxis but keeps the vertical part; world up is the last fallback.
        if (value.sqrMagnitude >= 0.000001f)
        {
            return value.normalized;
        }

        return fallback.sqrMagnitude >= 0.000001f ? fallback.normalized : Vector3.up;
    }

    private static void TryAddCandidate(
        InteriorPlacementRequest request,
        Tile tile,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewHint,
        InteriorPlacementReviewHint reviewHint,
        bool importantRoomMismatch,
        Vector3 position,
        Quaternion rotation,
        Vector3 wallNormal,
        Vector3 interactionPoint,
        string source,
        string tier,
        bool strict,
        RejectSummary rejectSummary,
        List<Candidate> result)
    {
        float separationPenalty = 0f;
        // A minimum of 0 or less turns the fixture separation check off.
        if (request.MinSeparationFromOtherFixturesMeters > 0f)
        {
            float nearest = FixtureReservationRegistry.GetNearestReservationCenterDistance(position);
            // A negative nearest distance means no reservations exist, so nothing is penalised.
            if (nearest >= 0f && nearest < request.MinSeparationFromOtherFixturesMeters)
            {
                // Strict tiers, or requests that demand separation, drop the pose; other tiers
                // keep it and pay per missing metre.
                if (strict || request.RequireFixtureSeparation)
                {
                    rejectSummary.Record(source, tier, "fixture-separation");
                    if (DetailedRejectLogging)
                    {
                        LogDetailedReject(
                            $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' source={source} tier={tier} " +
                            $"reasons=fixture-separation nearest={nearest:0.0} min={request.MinSeparationFromOtherFixturesMeters:0.0}");
                    }

                    return;
                }

                // Shortfall in metres, turned into points after validation.
                separationPenalty = request.MinSeparationFromOtherFixturesMeters - nearest;
                if (DetailedRejectLogging)
                {
                    LogDetailedReject(
                        $"[ZENRIRIX.InteriorPlacement] PLAN_DEMOTE role={request.Role} tile='{tile.name}' source={source} tier={tier} " +
                        $"reasons=fixture-separation nearest={nearest:0.0} penalty={separationPenalty * SeparationShortfallPenaltyPerMeter:0}");
                }
            }
        }

        // Non-floor roles use the tile's estimated path distance; floor-judged roles measure from
        // the main entrance anchor to the pose.
        bool sharedDistance = FreeStandingTileRules.UsesSharedEntranceDistance(JudgesByFloor(request));
        bool pathUnknown = false;
        float path = sharedDistance
            ? InteriorAnchorService.EstimateTileEntrancePathDistance(tile, entrances)
            : InteriorAnchorService.MainEntranceDistance(request.MainEntranceAnchor, position, out pathUnknown);
        // The measure label tells the validator whether the main-entrance path was known; it is
        // null for the shared estimate.
        string entranceMeasure = sharedDistance ? null : FreeStandingTileRules.EntranceMeasure(pathUnknown);
        if (!PlacementValidator.ValidateCheap(
                request,
                tile,
                position,
                rotation,
                wallNormal,
                interactionPoint,
                entrances,
                path,
                entranceMeasure,
                out PlacementValidationResult validation,
                out Collider wallCollider))
        {
            // Cheap failures are counted only on relaxed or mainframe tiers; strict failures
            // elsewhere vanish from the summary.
            if (!strict || UsesMainframeLadder(request) && MainframePlacementPolicy.IsMainframeTier(tier))
            {
                rejectSummary.Record(source, tier, validation.PrimaryFailureName());
                if (DetailedRejectLogging)
                {
                    LogDetailedReject(
                        $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' source={source} tier={tier} " +
                        $"reasons={InteriorProbeExporter.FormatReasons(validation.Reasons)}");
                }
            }

            return;
        }

        float separationScorePenalty = separationPenalty * SeparationShortfallPenaltyPerMeter;
        // The separation penalty is applied after ScoreCandidate, so it sits outside that method's
        // clamps and terms.
        float score = ScoreCandidate(request, tile, hasReviewHint, reviewHint, importantRoomMismatch, position, rotation, path, source, strict) - separationScorePenalty;

        Vector3 worldFront = GetFixtureWorldFront(request, rotation, wallNormal);
        // The stored pose score already includes the separation penalty; the path is kept so
        // promotion can swap it out.
        var pose = new PlacementPose(
            position,
            rotation,
            wallNormal,
            interactionPoint,
            tile,
            source,
            score,
            path,
            worldFront);

        // Only the cheap validation is stored now; the expensive result and route are added on
        // promotion.
        result.Add(new Candidate(pose, score, tier, validation, UsesMainframeLadder(request) ? wallCollider : null));
    }

    private static bool TrySelectFinalCandidate(
        InteriorPlacementRequest request,
        List<Candidate> candidates,
        IReadOnlyList<Vector3> entrances,
        RejectSummary rejectSummary,
        out Candidate best)
    {
        best = default;
        // Approach scratch is made only when doorway approach paths are checked, then reused
        // across this tier's candidates.
        PlacementValidator.ApproachScratch approachScratch = request.RequireDoorwayApproachPath
            ? new PlacementValidator.ApproachScratch()
            : null;

        // Candidates are tried in sorted order, and the first to pass wins. Its promoted score is
        // not sorted again, so lower-ranked candidates are never examined.
        for (int i = 0; i < candidates.Count; i++)
        {
            if (TryPromoteCandidate(request, candidates[i], entrances, rejectSummary, approachScratch, out best))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerator TrySelectFinalCandidateBudgeted(
        InteriorPlacementRequest request,
        List<Candidate> candidates,
        IReadOnlyList<Vector3> entrances,
        RejectSummary rejectSummary,
        Action<Candidate> onSelected,
        Func<bool> shouldYield)
    {
        // Same single scratch per tier as TrySelectFinalCandidate.
        PlacementValidator.ApproachScratch scratch = request.RequireDoorwayApproachPath
            ? new PlacementValidator.ApproachScratch()
            : null;

        for (int i = 0; i < candidates.Count; i++)
        {
            // On success the candidate is reported through the callback and the coroutine ends.
            if (TryPromoteCandidate(request, candidates[i], entrances, rejectSummary, scratch, out Candidate promoted))
            {
                onSelected?.Invoke(promoted);
                yield break;
            }

            // Each expensive examination is real pathfinding: yield between
            // examinations under the same frame budget.
            if (shouldYield != null && shouldYield.Invoke())
            {
                yield return null;
            }
        }
    }

    /// <summary>Expensive NavMesh/corridor proof for one cheap-valid candidate.</summary>
    private static bool TryPromoteCandidate(
        InteriorPlacementRequest request,
        Candidate candidate,
        IReadOnlyList<Vector3> entrances,
        RejectSummary rejectSummary,
        PlacementValidator.ApproachScratch approachScratch,
        out Candidate promoted)
    {
        promoted = default;
        PlacementPose pose = candidate.Pose;
        // ValidateExpensive supplies the navigation distance, the expensive result, the doorway
        // approach and the player route together.
        if (!PlacementValidator.ValidateExpensive(
                request,
                pose.Tile,
                pose.Position,
                pose.Rotation,
                pose.InteractionPoint,
                entrances,
                out float navDistance,
                out PlacementValidationResult expensiveValidation,
                approachScratch,
                out PlacementValidator.DoorwayApproachResult approach,
                out PlayerRouteResult route))
        {
            // Expensive rejects are counted on every tier, unlike the cheap ones.
            rejectSummary.Record(pose.Source, candidate.FallbackTier, expensiveValidation.PrimaryFailureName());
            if (DetailedRejectLogging)
            {
                LogDetailedReject(
                    $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{pose.TileName}' source={pose.Source} tier={candidate.FallbackTier} stage=expensive " +
                    $"reasons={InteriorProbeExporter.FormatReasons(expensiveValidation.Reasons)}");
            }

            return false;
        }

        // Swaps the entrance distance recorded at scoring for the navigation distance: 400 with 20
        // m recorded and 26 m navigated becomes 406.
        float score = candidate.Score - pose.EntrancePathDistance + navDistance;
        var expensivePose = new PlacementPose(
            pose.Position,
            pose.Rotation,
            pose.WallNormal,
            pose.InteractionPoint,
            pose.Tile,
            pose.Source,
            score,
            navDistance,
            pose.Forward);

        // The approach is kept only for mainframe requests; the route is always kept.
        promoted = new Candidate(
            expensivePose,
            score,
            candidate.FallbackTier,
            candidate.Validation,
            candidate.WallCollider,
            expensiveValidation,
            UsesMainframeLadder(request) ? approach : default,
            route);
        return true;
    }

    private static IReadOnlyList<string> MergeReasons(
        IReadOnlyList<string> cheapReasons,
        IReadOnlyList<string> expensiveReasons)
    {
        // Null lists count as empty; the result is presized to hold both.
        var reasons = new List<string>((cheapReasons?.Count ?? 0) + (expensiveReasons?.Count ?? 0));
        if (cheapReasons != null)
        {
            reasons.AddRange(cheapReasons);
        }

        if (expensiveReasons != null)
        {
            reasons.AddRange(expensiveReasons);
        }

        return reasons;
    }

    private static float ScoreCandidate(
        InteriorPlacementRequest request,
        Tile tile,
        bool hasReviewHint,
        InteriorPlacementReviewHint reviewHint,
        bool importantRoomMismatch,
        Vector3 position,
        Quaternion rotation,
        float path,
        string source,
        bool strict)
    {
        // Tile area, depth and doorways come from the tile and the anchor service, so the score
        // depends only on the tile and the pose.
        float area = InteriorAnchorService.GetTileArea(tile);
        float depth = InteriorAnchorService.GetTileDepth(tile);
        int doorwayCount = tile.UsedDoorways?.Count ?? 0;
        // A tile with no Placement counts as on the main path.
        bool offMainPath = tile.Placement != null && !tile.Placement.IsOnMainPath;

        // Example: path 20 and depth 2 give 20 + 260; off the main path adds 95; three doorways
        // take 90, leaving 285.
        float score = path + depth * DepthScoreWeight + (offMainPath ? 95f : 0f)
                                      - doorwayCount * DoorwayScorePenalty;

        // Non-room tiles are penalised, more so when hallways are disallowed.
        if (FreeStandingTileRules.AppliesNonRoomScoreTerm(JudgesByFloor(request))
            && !TileRoomClassifierRuntime.IsRoom(tile, strict: false))
        {
            // Uses the relaxed classifier verdict whatever tier is running; whether the term
            // applies at all is decided by FreeStandingTileRules.
            score -= request.DisallowHallway ? NonRoomRelaxedScorePenalty : HallwayLikeScorePenalty;
        }

        switch (request.Role)
        {
            case InteriorPlacementRole.MainframeStandingBackToWall:
                // SmallerSideRoomScore favours tiles near 85 m², and the off-main-path bonus
                // pushes mainframes into side rooms.
                score += SmallerSideRoomScore(area);
                score += offMainPath ? 125f : -40f;
                break;
            case InteriorPlacementRole.LargeFloorFixtureBackToWall:
                score += SmallerSideRoomScore(area) * 0.7f;
                // Large fixtures lean harder on side rooms and get 85 more points per unit of
                // depth on top of the base term.
                score += offMainPath ? 210f : -90f;
                score += depth * 85f;
                break;
            case InteriorPlacementRole.AlarmWallMounted:
                score += 60f;
                // Alarms favour bigger rooms, with the area counted up to 160 m²: a 200 m² room
                // adds 28.8.
                score += Mathf.Min(area, 160f) * 0.18f;
                break;
            case InteriorPlacementRole.VaultWallOrFloorSafe:
                score += SmallerSideRoomScore(area) * 0.55f;
                // Each higher vault variant loses 1.5 points, so the variants spread across
                // slightly different spots.
                score -= request.VariantIndex * 1.5f;
                break;
            case InteriorPlacementRole.SupportCoverageCamera:
                if (request.PreferredTarget.HasValue)
                {
                    // Cameras lose 0.8 points per metre from the preferred target, so nearer walls
                    // win.
                    score -= Vector3.Distance(position, request.PreferredTarget.Value) * 0.8f;
                }

                break;
        }

        // A real wall hit outranks a bounds-fallback or floor pose by 90 points.
        if (source == "raycast-wall")
        {
            score += 90f;
        }

        if (!strict)
        {
            // Relaxed candidates lose 140 points, so a surviving strict-quality pose ranks above
            // them within any one tier.
            score -= 140f;
        }

        // The preferred tile gets a bonus even when it is not forced.
        if (request.PreferredTile != null && ReferenceEquals(tile, request.PreferredTile))
        {
            score += 180f;
        }

        if (UsesImportantRoomHints(request) && hasReviewHint)
        {
            // The hint term is clamped to -260 to 480 in ReviewHintScore, which limits how far a
            // hint can move the score.
            score += ReviewHintScore(request, reviewHint);
        }

        if (importantRoomMismatch)
        {
            // Penalize instead of reject. If no cleaner structural candidate exists,
            // the run can still spawn sparsely; if one exists, it can outscore this.
            score -= ImportantRoomMismatchRelaxedPenalty;
        }

        return score;
    }

    private static bool HasReviewedImportantRooms(Dungeon dungeon, InteriorPlacementRequest request)
    {
        // Roles that never use hints skip the scan and report no hinted rooms.
        if (dungeon?.AllTiles == null || !UsesImportantRoomHints(request))
        {
            return false;
        }

        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            Tile tile = dungeon.AllTiles[i];
            // Excluded tiles do not count, so a hint on an excluded tile cannot switch the
            // mismatch rule on.
            if (tile == null || InteriorAnchorService.IsTileExcludedFromPlacement(tile))
            {
                continue;
            }

            if (InteriorPlacementReviewHints.TryGet(tile, out InteriorPlacementReviewHint hint)
                && IsAppropriateImportantRoomHint(request, hint))
            {
                return true;
            }
        }

        return false;
    }

    private static void RecordMainframeReject(
        InteriorPlacementRequest request,
        Tile tile,
        string source,
        string tier,
        string reason,
        RejectSummary rejectSummary)
    {
        // Counted only for mainframe-ladder requests on mainframe tiers; for other roles these
        // gate rejects are not recorded.
        if (!UsesMainframeLadder(request) || !MainframePlacementPolicy.IsMainframeTier(tier))
        {
            return;
        }

        rejectSummary.Record(source, tier, reason);
        if (DetailedRejectLogging)
        {
            LogDetailedReject(
                $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' source={source} " +
                $"tier={tier} reasons={reason}");
        }
    }

    private static void LogMainframeSafety(
        InteriorPlacementRequest request,
        Candidate best,
        RejectSummary rejects)
    {
        if (!UsesMainframeLadder(request))
        {
            return;
        }

        // Both values appear only in the log line.
        const float doorwayInward = 1f;
        const float doorwaySampleRadius = 1.5f;

        Tile tile = best.Pose.Tile;
        Collider wall = best.WallCollider;
        Doorway doorway = best.Approach.Doorway;
        var doorwayOutcome = default(Vector3);
        float doorwayInwardDot = 0f;
        if (doorway != null)
        {
            // The doorway's -forward, flattened, is treated as its outward side; the logged start
            // point is 1 m along it.
            Vector3 outward = -doorway.transform.forward;
            outward.y = 0f;
            outward.Normalize();
            doorwayOutcome = doorway.transform.position + outward * doorwayInward;
            if (tile != null)
            {
                Vector3 towardTile = tile.Bounds.center - doorway.transform.position;
                towardTile.y = 0f;
                // Cosine between that outward side and the direction to the tile centre: +1 means
                // it points straight into the tile, and 0 when the centres coincide.
                doorwayInwardDot = Vector3.Dot(outward, towardTile.normalized);
            }
        }

        string usedDoorways = (tile != null && tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0).ToString();
        string wallName = wall != null ? wall.name : "none";
        // Without a collider, default bounds are logged.
        Bounds wallBounds = wall != null ? wall.bounds : default;
        string doorwayName = doorway != null ? doorway.name : "none";

        string info =
            $"tile='{best.Pose.TileName}' usedDoorways={usedDoorways} wall='{wallName}' wallBounds={wallBounds} " +
            $"doorway='{doorwayName}' pathStatus={best.Approach.Status} pathLength={best.Approach.Length:0.00} " +
            $"straightLineDistance={best.Approach.StraightLineDistance:0.00} pathCorners={best.Approach.CornerCount} tier={best.FallbackTier} ";

        info +=
            $"inwardDot={doorwayInwardDot:0.000} doorwayInward={doorwayInward:0.00} doorwaySampleRadius={doorwaySampleRadius:0.00} " +
            $"doorwayStart=({doorwayOutcome.x:0.000},{doorwayOutcome.y:0.000},{doorwayOutcome.z:0.000}) " +
            $"pathStart=({best.Approach.StartOnNavMesh.x:0.000},{best.Approach.StartOnNavMesh.y:0.000},{best.Approach.StartOnNavMesh.z:0.000}) " +
            $"pathTarget=({best.Approach.TargetOnNavMesh.x:0.000},{best.Approach.TargetOnNavMesh.y:0.000},{best.Approach.TargetOnNavMesh.z:0.000}) ";

        info += best.Route.Describe();

        // Tiers that MainframePlacementPolicy calls unsafe log a warning with the reject summary;
        // the rest log the safe line.
        bool unsafeTier = MainframePlacementPolicy.IsUnsafeTier(best.FallbackTier);
        if (unsafeTier)
        {
            CoreDiagnostics.Log?.LogWarning($"[ZENRIRIX.InteriorPlacement] PLAN_UNSAFE {info} safety=unverified {rejects.Format()}");
        }
        else
        {
            CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.InteriorPlacement] PLAN_SAFE {info}");
        }
    }

    private static void LogPlanOk(
        InteriorPlacementRequest request,
        InteriorPlacementProfile profile,
        Candidate best,
        IReadOnlyList<string> reasons)
    {
        // Yaw is the rotation's Euler y, from 0 to 360 degrees.
        CoreDiagnostics.Log?.LogInfo(
            $"[ZENRIRIX.InteriorPlacement] PLAN_OK profile='{profile.ProfileKey}' role={request.Role} tile='{best.Pose.TileName}' " +
            $"source={best.Pose.Source} tier={best.FallbackTier} score={best.Pose.Score:0.0} pos=({best.Pose.Position.x:0.00},{best.Pose.Position.y:0.00},{best.Pose.Position.z:0.00}) " +
            $"yaw={best.Pose.Rotation.eulerAngles.y:0.0} reasons={InteriorProbeExporter.FormatReasons(reasons)}");
    }

    private static void LogPlanFail(
        InteriorPlacementRequest request,
        InteriorPlacementProfile profile,
        RejectSummary rejectSummary)
    {
        // no-player-route is reported only when a route was required and at least one candidate
        // failed for that reason; otherwise the generic reason is used.
        string reason = request.RequirePlayerRoute && rejectSummary.Has("no-player-route")
            ? "no-player-route"
            : "no-valid-candidates";

        CoreDiagnostics.Log?.LogWarning(
            $"[ZENRIRIX.InteriorPlacement] PLAN_FAIL role={request.Role} profile='{profile.ProfileKey}' reason={reason} {rejectSummary.Format()}");
    }

    private static bool UsesImportantRoomHints(InteriorPlacementRequest request)
    {
        // Mainframe and vault roles always use hints; other roles only when the request asks for
        // important rooms.
        return request != null
               && (request.PreferImportantRoom
                   || request.RequireImportantRoomWhenReviewed
                   || request.Role == InteriorPlacementRole.MainframeStandingBackToWall
                   || request.Role == InteriorPlacementRole.VaultWallOrFloorSafe);
    }

    private static bool IsAppropriateImportantRoomHint(InteriorPlacementRequest request, InteriorPlacementReviewHint hint)
    {
        // A role-specific reject disqualifies the hint even when the room is marked important.
        if (HasRoleSpecificReject(request, hint))
        {
            return false;
        }

        // Mainframes accept a mainframe or important-room hint, vaults a stash or important-room
        // hint, and other roles only an important room, and only when they asked for one.
        return request.Role switch
        {
            InteriorPlacementRole.MainframeStandingBackToWall => hint.MainframeCandidate || hint.ImportantRoom,
            InteriorPlacementRole.VaultWallOrFloorSafe => hint.CompanyStashCandidate || hint.ImportantRoom,
            _ => (request.PreferImportantRoom || request.RequireImportantRoomWhenReviewed) && hint.ImportantRoom
        };
    }

    private static bool HasObjectiveSafetyReject(InteriorPlacementRequest request, InteriorPlacementReviewHint hint)
    {
        // Any skybox or furniture reject, any role-specific reject, or two or more hard rejects
        // make the tile unusable.
        return hint.SkyboxRejectCount > 0
            || hint.FurnitureRejectCount > 0
            || HasRoleSpecificReject(request, hint)
            || hint.HardRejectCount >= 2;
    }

    private static bool HasRoleSpecificReject(InteriorPlacementRequest request, InteriorPlacementReviewHint hint)
    {
        if (request == null)
        {
            return false;
        }

        // Only mainframe and vault roles have role-specific counts.
        return request.Role switch
        {
            InteriorPlacementRole.MainframeStandingBackToWall => hint.MainframeRejectCount > 0,
            InteriorPlacementRole.VaultWallOrFloorSafe => hint.CompanyStashRejectCount > 0,
            _ => false
        };
    }

    private static float ReviewHintScore(InteriorPlacementRequest request, InteriorPlacementReviewHint hint)
    {
        float score = 0f;

        // A suitable hint adds 220; an important room that fails the role's test still adds 120.
        if (IsAppropriateImportantRoomHint(request, hint))
        {
            score += 220f;
        }
        else if (hint.ImportantRoom)
        {
            score += 120f;
        }

        // Example: suitable hint, objective 50, 3 positives and 1 hard reject give 220 + 50 + 54 -
        // 55 = 269.
        score += Mathf.Clamp(hint.ObjectiveScore, -100f, 160f);
        score += Mathf.Clamp(hint.PositiveCount, 0, 8) * 18f;
        score -= Mathf.Clamp(hint.HardRejectCount, 0, 4) * 55f;
        // Skybox and furniture rejects share one cap of four, so at most 300 points come off.
        score -= Mathf.Clamp(hint.SkyboxRejectCount + hint.FurnitureRejectCount, 0, 4) * 75f;

        if (request != null)
        {
            switch (request.Role)
            {
                case InteriorPlacementRole.MainframeStandingBackToWall:
                    // Up to four role-specific rejects cost 140 each.
                    score -= Mathf.Clamp(hint.MainframeRejectCount, 0, 4) * 140f;
                    break;
                case InteriorPlacementRole.VaultWallOrFloorSafe:
                    score -= Mathf.Clamp(hint.CompanyStashRejectCount, 0, 4) * 140f;
                    break;
            }
        }

        // The clamp keeps a single hint from outweighing the structural terms.
        return Mathf.Clamp(score, -260f, 480f);
    }

    private static bool IsExcludedTile(InteriorPlacementRequest request, Tile tile)
    {
        // Null inputs are never treated as excluded here; the caller checks tiles for null
        // beforehand.
        if (request == null || tile == null)
        {
            return false;
        }

        if (InteriorAnchorService.IsTileExcludedFromPlacement(tile))
        {
            return true;
        }

        // Single and list exclusions both compare tiles by reference.
        if (request.ExcludedTile != null && ReferenceEquals(tile, request.ExcludedTile))
        {
            return true;
        }

        IReadOnlyCollection<Tile> excludedTiles = request.ExcludedTiles;
        if (excludedTiles == null || excludedTiles.Count == 0)
        {
            return false;
        }

        foreach (Tile excludedTile in excludedTiles)
        {
            if (excludedTile != null && ReferenceEquals(tile, excludedTile))
            {
                return true;
            }
        }

        return false;
    }

    private static float SmallerSideRoomScore(float area)
    {
        // Peaks at 70 for an 85 m² tile and loses 0.45 per m² away from it: 185 m² scores 25, and
        // above about 240 m² the value goes negative.
        return 70f - Mathf.Abs(area - 85f) * 0.45f;
    }

    private static Vector3 ResolveBoundsWallPose(Tile tile, Vector3 direction, float floorY, InteriorPlacementRequest request, out Vector3 normal)
    {
        Bounds bounds = tile.Bounds;

        Vector3 d = direction;
        d.y = 0f;
        // A vertical or zero direction falls back to world forward.
        if (d.sqrMagnitude < 0.001f)
        {
            d = Vector3.forward;
        }

        d.Normalize();
        Vector3 center = bounds.center;
        // The pose sits 0.65 m inside the bounds face, so it stays off the outer shell.
        const float inset = 0.65f;

        // The larger horizontal component picks the face: x-dominant directions use the left or
        // right face, the rest use front or back.
        if (Mathf.Abs(d.x) >= Mathf.Abs(d.z))
        {
            float x = Mathf.Sign(d.x);
            // Slides along the face by 42% of the extent in the direction's minor component, but
            // stays inset from the corners.
            float z = Mathf.Clamp(center.z + d.z * bounds.extents.z * 0.42f, bounds.min.z + inset, bounds.max.z - inset);
            // Example: centre x 0, extent 5 and +x give x = 4.35 with normal (-1, 0, 0), pointing
            // back into the tile.
            Vector3 wallPosition = new(center.x + x * Mathf.Max(0.25f, bounds.extents.x - inset), floorY, z);
            normal = new Vector3(-x, 0f, 0f);
            if (IsWallMountedRole(request.Role))
            {
                wallPosition.y += Mathf.Max(0f, request.Footprint.BottomOffset);
            }

            return wallPosition;
        }
        else
        {
            float z = Mathf.Sign(d.z);
            float x = Mathf.Clamp(center.x + d.x * bounds.extents.x * 0.42f, bounds.min.x + inset, bounds.max.x - inset);
            Vector3 wallPosition = new(x, floorY, center.z + z * Mathf.Max(0.25f, bounds.extents.z - inset));
            normal = new Vector3(0f, 0f, -z);
            if (IsWallMountedRole(request.Role))
            {
                wallPosition.y += Mathf.Max(0f, request.Footprint.BottomOffset);
            }

            return wallPosition;
        }
    }

    private static Vector3[] WallDirections(Tile tile, int variant)
    {
        // The directions follow the tile's own axes, so a rotated tile casts along its walls.
        Vector3 forward = tile != null && tile.transform != null ? tile.transform.forward : Vector3.forward;
        Vector3 right = tile != null && tile.transform != null ? tile.transform.right : Vector3.right;

        // Four axis directions come first, then four diagonals; the diagonals are left
        // unnormalised for the callers to fix.
        Vector3[] dirs =
        {
            forward,
            right,
            -forward,
            -right,
            forward + right,
            forward - right,
            -forward + right,
            -forward - right
        };

        // The double modulo keeps negative variants in range: -1 gives offset 7, so the list
        // starts at -forward - right.
        int offset = ((variant % dirs.Length) + dirs.Length) % dirs.Length;
        if (offset == 0)
        {
            return dirs;
        }

        var rotated = new Vector3[dirs.Length];
        for (int i = 0; i < dirs.Length; i++)
        {
            rotated[i] = dirs[(i + offset) % dirs.Length];
        }

        return rotated;
    }

    internal static float MinAreaForRole(InteriorPlacementRole role, bool strict)
    {
        // Areas are in square metres; free-standing props use 30 on both tiers.
        return role switch
        {
            InteriorPlacementRole.MainframeStandingBackToWall => strict ? 50f : 30f,
            InteriorPlacementRole.LargeFloorFixtureBackToWall => strict ? 58f : 36f,
            InteriorPlacementRole.AlarmWallMounted => strict ? 30f : 18f,
            InteriorPlacementRole.VaultWallOrFloorSafe => strict ? 34f : 18f,
            InteriorPlacementRole.BreachRoomProp => strict ? 44f : 24f,
            InteriorPlacementRole.FreeStandingFloorProp => 30f,
            _ => strict ? 20f : 12f
        };
    }

    /// <summary>Size gate for a concrete request; some roles tune it per object (e.g. FreeStandingFloorProp).</summary>
    private static float MinAreaForRequest(InteriorPlacementRequest request, bool strict)
    {
        // A positive per-request minimum replaces both the strict and relaxed role values.
        return request.MinTileAreaSquareMeters > 0f
            ? request.MinTileAreaSquareMeters
            : MinAreaForRole(request.Role, strict);
    }

    private static float MountHeightForRole(InteriorPlacementRole role)
    {
        // Height above the floor point at which wall rays are cast.
        return role switch
        {
            InteriorPlacementRole.AlarmWallMounted => 1.25f,
            InteriorPlacementRole.GenericWallFixture => 1.35f,
            InteriorPlacementRole.SupportCoverageCamera => 2.2f,
            _ => 1f
        };
    }

    private static bool IsWallMountedRole(InteriorPlacementRole role)
    {
        // Only these two roles are lifted by Footprint.BottomOffset; all others stand on the
        // floor.
        return role == InteriorPlacementRole.AlarmWallMounted || role == InteriorPlacementRole.GenericWallFixture;
    }

    private static int ResolveCollisionMask()
    {
        // Uses StartOfRound's mask when that object exists; otherwise it falls back to the Room
        // layer, and to every layer if no such layer is defined.
        StartOfRound start = StartOfRound.Instance;
        if (start != null)
        {
            return start.collidersAndRoomMaskAndDefault;
        }

        int roomLayer = LayerMask.NameToLayer("Room");
        return roomLayer >= 0 ? 1 << roomLayer : ~0;
    }

    /// <summary>
    /// When off, detailed reject and demotion strings are not built at all.
    /// </summary>
    private static bool DetailedRejectLogging => CoreDiagnostics.DetailedPlacementRejectLogging;

    private static void LogDetailedReject(string message)
    {
        CoreDiagnostics.Log?.LogDebug(message);
    }

    private static Vector3 ClampToBounds(Bounds bounds, Vector3 position, float inset)
    {
        // Only x and z are clamped, so wall-mounted heights are kept.
        position.x = Mathf.Clamp(position.x, bounds.min.x + inset, bounds.max.x - inset);
        position.z = Mathf.Clamp(position.z, bounds.min.z + inset, bounds.max.z - inset);
        return position;
    }

    /// <summary>
    /// Full declared ordering: score desc, then tile name, then pose
    /// source, so equal scores never commit to layout order.
    /// </summary>
    private static int CompareCandidates(Candidate a, Candidate b)
    {
        // Reversed comparison: higher scores sort first.
        int byScore = b.Score.CompareTo(a.Score);
        if (byScore != 0)
        {
            return byScore;
        }

        // Ties fall to tile name and then source, both ordinal, so an equal-score pick does not
        // depend on tile order.
        int byName = string.CompareOrdinal(a.Pose.TileName, b.Pose.TileName);
        return byName != 0 ? byName : string.CompareOrdinal(a.Pose.Source, b.Pose.Source);
    }

    /// <summary>True for roles whose surface contract is floor, not wall (free-standing props, breach floor pose).</summary>
    internal static bool JudgesByFloor(InteriorPlacementRequest request)
    {
        // The role and the request's JudgeTileByFloor flag together decide this.
        return FreeStandingTileRules.JudgesByFloor(request.Role, request.JudgeTileByFloor);
    }

    // ------------------------------------------------------------
    // Free-standing floor prop pass.
    //
    // The wall planner answers "where does the surface hold the fixture";
    // this answers "does the floor leave room to stand next to it".
    // Everything below is derived from the tile's own collision bounds and
    // resolved floor, so the answer follows however the tile currently
    // stands in the world.
    // ------------------------------------------------------------

    /// <summary>
    /// Shared settings for the inline clearance-grid build, keyed off the bounds the
    /// tile is currently instantiated in and its resolved floor point.
    /// </summary>
    private static readonly TileClearanceGridSettings FreeStandingGridSettings = new();
    /// <summary>
    /// Shared 64 × 64 scratch; FitFromGrid rewrites only the first CellCount entries for each fit.
    /// </summary>
    private static readonly bool[] FreeStandingClearMask = new bool[64 * 64];

    private static void ResetFreeStandingRunState()
    {
        // Empties the fit memo and the kept grids, and bumps the counter that budgeted runs check.
        FreeStandingFits.Clear();
        FreeStandingKeptGrids.Clear();
        FreeStandingResetCount++;
    }

    private static Dungeon CurrentDungeon()
    {
        RoundManager rounds = RoundManager.Instance;
        // Any missing link in the chain yields null instead of throwing.
        if (rounds == null || rounds.dungeonGenerator == null || rounds.dungeonGenerator.Generator == null)
        {
            return null;
        }

        Dungeon dungeon = rounds.dungeonGenerator.Generator.CurrentDungeon;
        // Unity's overloaded null test returns a destroyed Dungeon as a plain null.
        return dungeon != null ? dungeon : null;
    }

    /// <summary>
    /// A cancelled budgeted run must not publish a half-filled board, and a resumed
    /// invocation must run against the dungeon the fits were built for. Resetting the
    /// caches forfeits resume for the whole batch.
    /// </summary>
    private static bool StopsFreeStandingBuild(
        InteriorPlacementRequest request,
        Dungeon dungeon,
        int resetCount,
        Action<bool, InteriorPlacementPlan> onComplete)
    {
        // Only free-standing runs carry cached fits that can go stale.
        if (request.Role != InteriorPlacementRole.FreeStandingFloorProp)
        {
            return false;
        }

        // A reason appears when the dungeon changed or a reset ran since the run began.
        string reason = FreeStandingTileRules.ResumeStopReason(
            dungeon, CurrentDungeon(), resetCount, FreeStandingResetCount);
        if (reason == null)
        {
            return false;
        }

        CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.InteriorPlacement] PLAN_STOP role={request.Role} reason={reason}");
        // Stopping still completes the callback, with no plan.
        onComplete?.Invoke(false, null);
        return true;
    }
    /// <summary>
    /// One defaulting point for every caller: a free-standing prop is a
    /// floor gate with nothing beside it, never a wall gate with the
    /// bounds-fallback turned off.
    /// </summary>
    private static InteriorPlacementRequest PrepareFreeStandingRequest(
        InteriorPlacementRequest request)
    {
        // Non-free-standing requests, and null, are returned untouched.
        if (request == null || request.Role != InteriorPlacementRole.FreeStandingFloorProp)
        {
            return request;
        }

        // Fits hold Tile references: a new request must never reuse fits
        // from an earlier one.
        FreeStandingFits.Clear();
        // The memo was cleared just above, so fits are matched only against this copy.
        InteriorPlacementRequest scored = request.Copy();
        // Free-standing props have no wall behind them, so wall contact, wall patch and body
        // clearance are off.
        scored.RequireWallContact = false;
        scored.RequireStructuralWallPatch = false;
        scored.RequireBodyClearance = false;
        // The prop still needs a reachable interaction point and a doorway approach path.
        scored.RequireReachableInteractionPoint = true;
        scored.RequireDoorwayApproachPath = true;
        // Free-standing props stay out of hallways and entrance rooms, whatever the caller set.
        scored.DisallowHallway = true;
        scored.AllowEntranceRoom = false;
        return scored;
    }
    /// <summary>
    /// Resolves the tiles that own the main entrance anchor, using the tiles'
    /// current bounds, and stores them on the request.
    /// </summary>
    private static void ResolveMainEntranceTiles(InteriorPlacementRequest request, Dungeon dungeon)
    {
        // tiles and boxes are filled in step and skip nulls, so hit indexes refer to tiles, not
        // AllTiles.
        int tileCount = dungeon.AllTiles.Count;
        var tiles = new List<Tile>(tileCount);
        var boxes = new List<TileBox>(tileCount);
        for (int i = 0; i < tileCount; i++)
        {
            Tile candidate = dungeon.AllTiles[i];
            if (candidate == null)
            {
                continue;
            }

            Bounds bounds = candidate.Bounds;
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            tiles.Add(candidate);
            boxes.Add(new TileBox(min.x, min.y, min.z, max.x, max.y, max.z));
        }

        Vector3 anchor = request.MainEntranceAnchor;
        var hits = new List<int>(2);
        // The rule reports which test matched, and nearest returns the closest distance, or
        // +infinity when nothing was near.
        MainEntranceTileRule rule = FreeStandingTileRules.ResolveMainEntranceTiles(
            anchor.x, anchor.y, anchor.z, boxes, hits, out float nearest);

        var resolved = new Tile[hits.Count];
        for (int i = 0; i < hits.Count; i++)
        {
            resolved[i] = tiles[hits[i]];
        }

        // LiveFreeStandingTile.IsMainEntranceTile compares against this array.
        request.MainEntranceTiles = resolved;

        if (DetailedRejectLogging)
        {
            var names = new string[resolved.Length];
            for (int i = 0; i < resolved.Length; i++)
            {
                names[i] = "'" + resolved[i].name + "'";
            }

            LogDetailedReject(
                $"[ZENRIRIX.InteriorPlacement] PLAN_ENTRANCE role={request.Role} rule={rule} " +
                $"tiles=[{string.Join(",", names)}] nearest=" +
                $"{(float.IsPositiveInfinity(nearest) ? "none" : nearest.ToString("0.00"))} anchor=({anchor.x:0.00},{anchor.y:0.00},{anchor.z:0.00})");
        }
    }

    /// <summary>
    /// The tile-level rejects shared by strict and relaxed free-standing
    /// tiers. Returns false when the tile survives.
    /// </summary>
    private static bool RejectFreeStandingTile(
        InteriorPlacementRequest request,
        Tile tile,
        float area,
        IReadOnlyList<Vector3> entrances,
        bool strict,
        string tier,
        RejectSummary rejectSummary)
    {
        // The facts are passed by ref, so the rules read them on demand without copying the
        // struct.
        var facts = new LiveFreeStandingTile(request, tile, area, entrances, strict);
        // null means the tile survives these shared rules.
        string reason = FreeStandingTileRules.TileRejection(JudgesByFloor(request), ref facts);
        if (reason == null)
        {
            return false;
        }

        rejectSummary.Record("tile", tier, reason);
        if (DetailedRejectLogging)
        {
            LogDetailedReject(
                $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' " +
                $"source=tile tier={tier} reasons={reason} area={area:0.0}");
        }

        return true;
    }

    /// <summary>
    /// Scores one tile's free-standing surface. Returns true when the tile
    /// still waits on its mesh fit (see <see cref="ProcessTileCandidates"/>).
    /// </summary>
    private static bool AddFreeStandingCandidate(
        InteriorPlacementRequest request,
        Tile tile,
        float area,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewHint,
        InteriorPlacementReviewHint reviewHint,
        bool importantRoomMismatch,
        bool strict,
        string tier,
        RejectSummary rejectSummary,
        List<Candidate> result,
        FreeStandingFitPass pass)
    {
        // The drive loop's memo is the only non-local producer; the
        // synchronous planner computes the fit in place.
        if (!TryGetFreeStandingFit(request, tile, pass == FreeStandingFitPass.Deferrable, out FreeStandingFit fit))
        {
            // Reached only on a deferrable visit without a memo: the driver must run the mesh fit
            // and then visit the tile again.
            return true;
        }

        bool judgedByFloor = JudgesByFloor(request);
        var tileFacts = new LiveFreeStandingTile(request, tile, area, entrances, strict);
        // Whether an open-floor patch is needed comes from the tile facts, so one memoised fit
        // serves tiers that ask for different answers.
        bool wantsPatch = FreeStandingTileRules.NeedsOpenFloorPatch(judgedByFloor, ref tileFacts);

        // The plain and patch answers were both computed, so the choice costs nothing.
        bool found = wantsPatch ? fit.PatchFound : fit.PlainFound;
        if (!found)
        {
            rejectSummary.Record(FreeStandingSource, tier, "no-clear-centre");
            if (DetailedRejectLogging)
            {
                LogDetailedReject(
                    $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' " +
                    $"source={FreeStandingSource} tier={tier} reasons=no-clear-centre " +
                    $"ring={request.FreeStandingClearanceRadiusMeters:0.00}{(judgedByFloor ? fit.Diagnostic.Describe(wantsPatch) : string.Empty)}");
            }
            return false;
        }

        // The pose is a grid floor point, so it already sits on the resolved floor.
        Vector3 clearPoint = wantsPatch ? fit.PatchPosition : fit.PlainPosition;
        Quaternion rotation = BuildFixtureRotation(request, fit.Forward);
        Vector3 fixtureFront = GetFixtureWorldFront(request, rotation, fit.Forward);
        // A full front clearance would aim past the real surface on small tiles.
        Vector3 interactionPoint = clearPoint
                                  + fixtureFront * (request.Footprint.FrontClearance * 0.55f)
                                  + Vector3.up * request.Footprint.InteractionHeight;

        TryAddCandidate(
            request,
            tile,
            entrances,
            hasReviewHint,
            reviewHint,
            importantRoomMismatch,
            clearPoint,
            rotation,
            Vector3.zero,
            interactionPoint,
            FreeStandingSource,
            tier,
            strict,
            rejectSummary,
            result);

        // A fit was in hand, so nothing is owed.
        return false;
    }

    /// <summary>
    /// Memo use, kept-grid reuse, deferral or immediate build, as chosen by
    /// the fit-source rule. The synchronous planner fits inline; the drive
    /// loop defers to a frame-budgeted build.
    /// </summary>
    private static bool TryGetFreeStandingFit(
        InteriorPlacementRequest request,
        Tile tile,
        bool deferAllowed,
        out FreeStandingFit fit)
    {
        // TryGetValue may fill fit with an entry from another request; that entry counts only when
        // the request matches.
        bool memoed = FreeStandingFits.TryGetValue(tile, out fit) && fit.Request == request;

        // A kept grid is only looked up for floor-judged requests, keyed by
        // dungeon, tile and minimum ceiling.
        TileClearanceGrid cachedGrid = null;
        // Kept grids are looked up only without a memo and only for floor-judged requests, keyed
        // by dungeon, tile and required ceiling.
        bool kept = !memoed
                    && JudgesByFloor(request)
                    && FreeStandingKeptGrids.TryGet(
                        CurrentDungeon(), tile, FreeStandingMinCeiling(request), out cachedGrid);

        switch (FreeStandingTileRules.ChooseFitSource(memoed, kept, deferAllowed))
        {
            case FreeStandingFitSource.Memo:
                // fit already holds the memoised value from TryGetValue.
                return true;
            case FreeStandingFitSource.KeptGrid:
                // Reuses the kept grid without keeping it again.
                fit = StoreFreeStandingFit(request, tile, cachedGrid, keep: false);
                return true;
            case FreeStandingFitSource.Deferred:
                // Deferred leaves the grid build to the driver.
                return false;
        }

        // The shared settings object takes this request's ceiling before each inline build.
        FreeStandingGridSettings.MinCeilingMeters = FreeStandingMinCeiling(request);
        var grid = new TileClearanceGrid();
        // The inline build passes false and no stopwatch; the loop below drains it in one call.
        IEnumerator build = TileClearanceGrid.Build(
            tile, FreeStandingGridSettings, false, null, grid);
        while (build.MoveNext())
        {
            // No frame drive: runs to completion in one call.
        }

        // The new grid is offered to the kept store, then memoised.
        fit = StoreFreeStandingFit(request, tile, grid, keep: true);
        return true;
    }

    /// <summary>
    /// Single completion path for both fit sources: optionally keeps the
    /// reusable grid, then memoises and hands back the fit.
    /// </summary>
    private static FreeStandingFit StoreFreeStandingFit(
        InteriorPlacementRequest request,
        Tile tile,
        TileClearanceGrid grid,
        bool keep)
    {
        // Only floor-judged requests keep grids, matching the lookup in TryGetFreeStandingFit.
        if (keep && JudgesByFloor(request))
        {
            FreeStandingKeptGrids.TryKeep(
                CurrentDungeon(), tile, FreeStandingMinCeiling(request), grid, grid.CellCount);
        }

        FreeStandingFit fit = FitFromGrid(request, tile, grid);
        // Overwrites any older entry for this tile.
        FreeStandingFits[tile] = fit;
        return fit;
    }

    /// <summary>
    /// Example: a 1.8 m tall prop needs 2.3 m; a 1.2 m prop needs the 2 m floor value.
    /// </summary>
    private static float FreeStandingMinCeiling(InteriorPlacementRequest request)
    {
        // Roof below the prop's own height clears nothing; some headroom stays.
        return Mathf.Max(FreeStandingMinCeilingMeters, request.Footprint.Size.y + FreeStandingHeadroomMeters);
    }

    /// <summary>
    /// Keyed by tile; entries hold the request they were built for.
    /// </summary>
    private static readonly Dictionary<Tile, FreeStandingFit> FreeStandingFits = new();

    /// <summary>
    /// Grids kept by dungeon, tile and ceiling for reuse across requests.
    /// </summary>
    private static readonly FreeStandingGridStore<Dungeon, Tile, TileClearanceGrid> FreeStandingKeptGrids = new();

    /// <summary>
    /// The drive loop's step: one fit under the frame budget, memoised so
    /// the re-entered tile processing is a cheap re-read.
    /// </summary>
    private static IEnumerator FitFreeStandingDeferred(
        InteriorPlacementRequest request, Tile tile, Func<bool> shouldYield)
    {
        // A fresh settings object per deferred build, so the shared inline settings are never
        // touched here.
        var settings = new TileClearanceGridSettings
        {
            MinCeilingMeters = FreeStandingMinCeiling(request),
            FrameBudgetMilliseconds = 0.0
        };

        var grid = new TileClearanceGrid();
        // The build is driven under shouldYield, and StoreFreeStandingFit runs once it finishes.
        return FreeStandingTileRules.BuildThenComplete(
            TileClearanceGrid.Build(tile, settings, true, new Stopwatch(), grid),
            shouldYield,
            () => StoreFreeStandingFit(request, tile, grid, keep: true));
    }

    private static FreeStandingFit FitFromGrid(
        InteriorPlacementRequest request,
        Tile tile,
        TileClearanceGrid grid)
    {
        bool judgedByFloor = JudgesByFloor(request);
        // The grid is counted cell by cell only when detailed logging is on.
        bool wantsDiagnostic = judgedByFloor && DetailedRejectLogging;
        // An empty grid counts as having no floor plane.
        bool hasPlane = grid.CellCount > 0 && grid.HasFloorPlane;
        var diagnostic = default(FreeStandingFitDiagnostic);
        if (!hasPlane && !wantsDiagnostic)
        {
            // No floor plane and no diagnostic wanted: the empty fit is the answer.
            return new FreeStandingFit(request, default, false, default, false, default, default);
        }

        // Facing and reach are projected onto the grid's own axes.
        Vector3 forward = FreeStandingFacing(tile, grid.Forward);
        Quaternion rotation = BuildFixtureRotation(request, forward);
        // The fixture's axes after rotation, used to project its size onto the grid axes.
        Vector3 localRight = rotation * Vector3.right;
        Vector3 localUp = rotation * Vector3.up;
        Vector3 localForward = rotation * Vector3.forward;
        Vector3 half = request.Footprint.Size * 0.5f;
        // The clearance radius is widened by how the fixture sits on the grid: aligned gives
        // factor 1, and a 45° yaw gives about 1.41, so a 1 m radius needs 1.41 m on each axis.
        int pad = FreeStandingFitMath.CellsFor(
            Mathf.Max(0f, request.FreeStandingClearanceRadiusMeters)
            * Mathf.Max(
                Mathf.Abs(Vector3.Dot(localRight, grid.Right)) + Mathf.Abs(Vector3.Dot(localForward, grid.Right)),
                Mathf.Abs(Vector3.Dot(localRight, grid.Forward)) + Mathf.Abs(Vector3.Dot(localForward, grid.Forward))),
            HalfMeterResolution);
        // Reach is the rotated box's half extent along each grid axis in half-cells, plus the
        // clearance pad.
        int reachX = FreeStandingFitMath.HalfCellsFor(BoxReach(half, localRight, localUp, localForward, grid.Right), HalfMeterResolution) + pad;
        int reachZ = FreeStandingFitMath.HalfCellsFor(BoxReach(half, localRight, localUp, localForward, grid.Forward), HalfMeterResolution) + pad;
        if (wantsDiagnostic)
        {
            diagnostic.Fill(grid, forward, reachX, reachZ);
        }

        // The diagnostic is still returned, so the reject log can explain the missing plane.
        if (!hasPlane)
        {
            // The tile owns no real floor plane, so there is nothing to stand on.
            return new FreeStandingFit(request, default, false, default, false, default, diagnostic);
        }

        int cellCount = grid.CellCount;
        for (int i = 0; i < cellCount; i++)
        {
            // Only Clear cells count; every other state blocks the footprint.
            FreeStandingClearMask[i] = grid.States[i] == TileClearanceCellState.Clear;
        }

        // FindFits looks for both a plain centre and an open-floor patch centre, which
        // FreeStandingFit then holds.
        FreeStandingFitCells fits = FreeStandingFitMath.FindFits(
            FreeStandingClearMask, grid.CellsX, grid.CellsZ, reachX, reachZ, judgedByFloor, HalfMeterResolution);

        return new FreeStandingFit(
            request,
            forward,
            fits.PlainFound,
            fits.PlainFound ? grid.FloorPoints[fits.PlainJ * grid.CellsX + fits.PlainI] : default,
            fits.PatchFound,
            fits.PatchFound ? grid.FloorPoints[fits.PatchJ * grid.CellsX + fits.PatchI] : default,
            diagnostic);
    }

    private static float BoxReach(Vector3 half, Vector3 axisX, Vector3 axisY, Vector3 axisZ, Vector3 direction)
    {
        // Half extent of the oriented box along the direction: a box with halves (0.6, 1, 0.4)
        // yawed 90° reaches 0.4 along the grid's right.
        return half.x * Mathf.Abs(Vector3.Dot(axisX, direction))
               + half.y * Mathf.Abs(Vector3.Dot(axisY, direction))
               + half.z * Mathf.Abs(Vector3.Dot(axisZ, direction));
    }

    private static Vector3 FreeStandingFacing(Tile tile, Vector3 fallback)
    {
        Vector3 center = tile.Bounds.center;
        Vector3 toward = fallback;
        // Squared horizontal distance, so no square root is needed when comparing.
        float nearest = float.PositiveInfinity;
        if (tile.UsedDoorways != null)
        {
            for (int i = 0; i < tile.UsedDoorways.Count; i++)
            {
                Doorway doorway = tile.UsedDoorways[i];
                if (doorway == null)
                {
                    continue;
                }

                Vector3 offset = doorway.transform.position - center;
                offset.y = 0f;
                float distance = offset.sqrMagnitude;
                // Doorways within 1 cm of the centre give no usable direction and are skipped.
                if (distance < 0.0001f || distance >= nearest)
                {
                    continue;
                }

                nearest = distance;
                toward = offset;
            }
        }

        // The direction is flattened and normalised; with no usable doorway the fallback is used.
        return SafeHorizontalAxis(toward, fallback);
    }

}
