/*
 * Picks one validated pose for an interior fixture by generating candidate poses on the tiles of
 * the current dungeon, scoring them and promoting the highest-scoring one that passes expensive
 * validation. The synchronous and budgeted entry points follow the same sequence: prepare the
 * request and entrance set; run either the strict/relaxed pair or the five-rung mainframe ladder;
 * retry up to two entrance-reachability recovery passes; try the CCTV alcove and trim rungs; then
 * finish through FinishPlan. Each tier sends tiles through ProcessTileCandidates, whose gates lead
 * to wall, ceiling, floor or free-standing generators that feed TryAddCandidate for cheap
 * validation and scoring. Free-standing fit memos, kept clearance grids, a shared clear mask and a
 * reset counter are static and persist until ResetRunState. Every rejection is counted in a
 * RejectSummary that feeds the failure log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using DunGen;
using UnityEngine;
using TelleTec;
using Object = UnityEngine.Object;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Profile-aware, fail-closed placement for interior fixtures. Candidates are built per
    /// tile, scored, and validated by <see cref="PlacementValidator"/>; <see cref="TryBuildPlan"/>
    /// returns false when no validated pose exists.
    /// </summary>
    public static class InteriorPlacementService
    {
        /// <summary>
        /// Minimum distance a wall pose is pushed off the wall along its normal; Mathf.Max with
        /// Footprint.BackPlaneOffset lets a deeper back plane win, so an offset of 0.05 still gives
        /// 0.12 m and an offset of 0.3 gives 0.3 m.
        /// </summary>
        private const float WallInset = 0.12f;
        /// <summary>
        /// Range in metres of the fallback wall raycasts fired from the tile centre when the survey
        /// supplied no usable wall sample.
        /// </summary>
        private const float MaxWallCast = 22f;
        /// <summary>
        /// Subtracted in ScoreCandidate from tiles that fail the important-room check on a
        /// non-strict tier; strict tiers reject such tiles outright instead of demoting them.
        /// </summary>
        private const float ImportantRoomMismatchRelaxedPenalty = 600f;
        /// <summary>
        /// Multiplies the anchor service's tile depth in the base score, so a depth of 3 adds 390
        /// points.
        /// </summary>
        private const float DepthScoreWeight = 130f;
        /// <summary>
        /// Subtracted once per used doorway of the tile. The same value, 30, is also used as a
        /// square-metre area minimum in MinAreaForRole.
        /// </summary>
        private const float DoorwayScorePenalty = 30f;
        /// <summary>
        /// Subtracted from non-room tiles when the request allows hallways; requests that disallow
        /// hallways get the larger non-room penalty below.
        /// </summary>
        private const float HallwayLikeScorePenalty = 110f;
        /// <summary>
        /// Subtracted from non-room tiles when the request sets DisallowHallway; the non-room term
        /// applies only when FreeStandingTileRules.AppliesNonRoomScoreTerm allows it for the
        /// request's floor judging.
        /// </summary>
        private const float NonRoomRelaxedScorePenalty = 450f;
        /// <summary>
        /// Scored cost per metre a candidate falls short of the other-fixtures separation
        /// minimum, when the rule is soft.
        /// </summary>
        private const float SeparationShortfallPenaltyPerMeter = 45f;
        /// <summary>
        /// Upper bound on entrance-reachability recovery passes per build; a pass that returns
        /// EntranceRecoveryStep.None ends the loop sooner.
        /// </summary>
        private const int MaxReachabilityRecoveryPasses = 2;
        /// <summary>
        /// Tier name that turns on the alcove tile check, the alcove pose check at promotion and
        /// the RejectSummary's own alcove counter; tile exclusions are recorded only on this tier.
        /// </summary>
        private const string AlcoveTier = "cctv-alcove";
        /// <summary>
        /// Tier name under which wall seats come from PlacementValidator.TryTrimSeat, cheap
        /// validation is skipped at candidate time and rerun with relaxed minimums at promotion,
        /// and only survey wall samples are used.
        /// </summary>
        private const string TrimTier = "cctv-trim";
        /// <summary>
        /// Distance inward from the approach doorway of the sample point reported by
        /// LogMainframeSafety; it is used only in that log.
        /// </summary>
        private const float DoorwaySampleInwardMeters = 1f;
        /// <summary>
        /// Reported in LogMainframeSafety only; nothing in this class measures with it.
        /// </summary>
        private const float DoorwaySampleRadiusMeters = 1.5f;

        // Free-standing floor props sit in the tile's open floor, on a flat walkable patch
        // with headroom and their full body clear.
        private const string FreeStandingSource = "free-standing-centre";
        /// <summary>
        /// Lower bound on the clearance grid's ceiling height; FreeStandingMinCeiling raises it to
        /// prop height plus headroom, so a 1.8 m prop needs 2.3 m.
        /// </summary>
        private const float FreeStandingMinCeilingMeters = 2f;
        /// <summary>
        /// Headroom added above the footprint height when the required ceiling is derived.
        /// </summary>
        private const float FreeStandingHeadroomMeters = 0.5f;
        /// <summary>
        /// Grid cell edge in metres used when reach and ring radius are converted to cell counts
        /// for the fit search.
        /// </summary>
        private const float FreeStandingCellMeters = 0.5f;

        // Free-standing fit findings, keyed by tile; cleared on reset and when a new
        // free-standing request is prepared.
        private static readonly Dictionary<Tile, FreeStandingFit> FreeStandingFits =
            new Dictionary<Tile, FreeStandingFit>();
        /// <summary>
        /// One settings object shared by every synchronous grid build; TryGetFreeStandingFit
        /// overwrites its MinCeilingMeters before each build, so it carries the last request's
        /// value between calls.
        /// </summary>
        private static readonly TileClearanceGridSettings FreeStandingGridSettings =
            new TileClearanceGridSettings();
        /// <summary>
        /// Scratch mask of 64×64 entries reused by every FitFromGrid call; each call rewrites the
        /// first CellCount entries from the grid's cell states before FindFits reads them.
        /// </summary>
        private static readonly bool[] FreeStandingClearMask = new bool[64 * 64];

        // Clearance grids kept for reuse by later floor-judged requests on the same dungeon.
        private static readonly FreeStandingGridStore<Dungeon, Tile, TileClearanceGrid>
            FreeStandingKeptGrids = new FreeStandingGridStore<Dungeon, Tile, TileClearanceGrid>();
        /// <summary>
        /// Bumped by every reset; a budgeted build captures it at the start and StopsBudgetedBuild
        /// compares it to detect a reset that happened while the build was suspended.
        /// </summary>
        private static int FreeStandingResetCount;

        /// <summary>
        /// Order in which the CCTV rungs are tried after all regular and recovery tiers fail:
        /// alcove first, then trim.
        /// </summary>
        private static readonly string[] CctvFallbacks = { AlcoveTier, TrimTier };

        /// <summary>
        /// Clears run-scoped state in the reservation registry, probe exporter, room classifier,
        /// survey cache and free-standing caches. Because it increments the reset counter, a
        /// suspended budgeted build for a floor prop or backed request stops at its next step.
        /// </summary>
        public static void ResetRunState()
        {
            FixtureReservationRegistry.ResetRunState();
            InteriorProbeExporter.ResetRunState();
            TileRoomClassifierRuntime.ResetRunState();
            InteriorSurvey.Reset();
            ResetFreeStandingRunState();
        }

        /// <summary>
        /// Whether the anchor service excludes this tile from placement.
        /// </summary>
        public static bool IsTileExcludedFromPlacement(Tile tile)
        {
            // Thin pass-through so callers can check the anchor service's exclusion without
            // depending on it; IsExcludedTile adds the request's own exclusions on top.
            return InteriorAnchorService.IsTileExcludedFromPlacement(tile);
        }

        /// <summary>
        /// Runs the strict/relaxed (or mainframe) tiers, the entrance reachability recovery
        /// passes and the CCTV fallback tiers, and builds the plan from the best candidate.
        /// </summary>
        public static bool TryBuildPlan(InteriorPlacementRequest request, out InteriorPlacementPlan plan)
        {
            // The out plan is null on every failure path; only FinishPlan assigns a real plan.
            plan = null;
            // A free-standing request is replaced by a prepared copy with its own flag set, and
            // everything after this uses the copy; the call also drops any memoised fits from a
            // previous request.
            request = PrepareFreeStandingRequest(request);
            // Fails on a null request, a missing or empty current dungeon, or a floor-judged
            // request whose main entrance cannot be resolved; the last two log PLAN_FAIL first.
            if (!TryPreparePlan(request, out Dungeon dungeon, out InteriorPlacementProfile profile,
                out List<Vector3> entrances, out bool hasReviewedImportantRooms))
            {
                return false;
            }

            // One summary covers both tiers of the first pass, so a failure after strict and
            // relaxed reports their combined rejects.
            RejectSummary rejects = new RejectSummary();
            // Built once and reused by the recovery passes; it is the same object as request
            // unless the request demands a structural wall patch without architectural backing.
            InteriorPlacementRequest relaxedRequest = BuildRelaxedRequest(request);
            // The || short-circuits, so relaxed runs only when strict selects nothing; the
            // mainframe ladder replaces both when the request is a dead-end mainframe. Strict
            // tiers pass strict=true, which hard-rejects separation and review mismatches instead
            // of demoting them.
            bool selected = UsesMainframeLadder(request)
                ? RunMainframeTiers(request, dungeon, entrances, hasReviewedImportantRooms, rejects, string.Empty,
                    out Candidate best)
                : TryBuildPlanForTier(request, dungeon, entrances, hasReviewedImportantRooms, true, "strict",
                    rejects, out best)
                  || TryBuildPlanForTier(relaxedRequest, dungeon, entrances, hasReviewedImportantRooms, false,
                      "relaxed", rejects, out best);
            // Context passed to the anchor service so its recovery logging can name the fixture
            // role.
            string recoveryContext = $"role={request.Role}";
            // Runs only while nothing is selected and no candidate was parked as decoration,
            // because FinishPlan promotes a parked candidate and a retry would not be needed; at
            // most two passes.
            for (int pass = 0;
                 !selected && rejects.Decorated == null && pass < MaxReachabilityRecoveryPasses;
                 pass++)
            {
                InteriorEntranceAnchorPolicy.EntranceRecoveryStep recovery =
                    InteriorAnchorService.TryRecoverEntranceReachability(recoveryContext,
                        out List<Vector3> recoveredEntrances);
                // None means the anchor service has no further recovery to offer, so further
                // passes would repeat the same search.
                if (recovery == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None)
                {
                    break;
                }

                // A recovery that returns no positions keeps the previous entrance list rather
                // than clearing it, which would make every tile unreachable.
                if (recoveredEntrances != null && recoveredEntrances.Count > 0)
                {
                    entrances = recoveredEntrances;
                }

                // The suffix produces names like "strict-recheck" or "relaxed-failopen";
                // IsRecoveryTier recognises them, so these passes do not add vetoes or demotions
                // to the review report.
                string tierSuffix = RecoveryTierSuffix(recovery);
                if (recovery == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.SuppressVeto)
                {
                    // Warns only when the entrance anchors are not validated; see
                    // LogUnvalidatedAnchorScanNotice.
                    LogUnvalidatedAnchorScanNotice(request);
                }

                // Each recovery pass starts a fresh summary, so a final failure log describes the
                // last pass plus any CCTV rungs, not the earlier passes.
                rejects = new RejectSummary();
                selected = UsesMainframeLadder(request)
                    ? RunMainframeTiers(request, dungeon, entrances, hasReviewedImportantRooms,
                        rejects, tierSuffix, out best)
                    : TryBuildPlanForTier(request, dungeon, entrances, hasReviewedImportantRooms, true, "strict" + tierSuffix,
                          rejects, out best)
                      || TryBuildPlanForTier(relaxedRequest, dungeon, entrances, hasReviewedImportantRooms,
                          false, "relaxed" + tierSuffix, rejects, out best);
            }

            // CCTV still owns its alcove and trim rungs, tried after everything else failed.
            if (!selected && CanTryCctvFallbacks(request))
            {
                // The rungs use the original request, not the relaxed copy, and run with
                // strict=false; the loop stops at the first rung that selects.
                for (int i = 0; i < CctvFallbacks.Length; i++)
                {
                    // Rejects from the rungs are added to the last pass's summary rather than a
                    // new one.
                    selected = TryBuildPlanForTier(request, dungeon, entrances, hasReviewedImportantRooms,
                        false, CctvFallbacks[i], rejects, out best);
                    if (selected)
                    {
                        break;
                    }
                }
            }

            // Even with selected false, FinishPlan can still succeed by rechecking and promoting a
            // parked decoration candidate.
            return FinishPlan(request, profile, entrances, rejects, selected, best, out plan);
        }

        /// <summary>
        /// Coroutine version of TryBuildPlan with the same tier, recovery and CCTV order. The
        /// caller drives it and shouldYield tells it when the frame slice is spent. onComplete
        /// receives false and a null plan on preparation failure or when the dungeon is reset or
        /// replaced mid-build; otherwise it receives FinishPlan's result.
        /// </summary>
        public static IEnumerator TryBuildPlanBudgeted(InteriorPlacementRequest request,
            Action<bool, InteriorPlacementPlan> onComplete, Func<bool> shouldYield)
        {
            request = PrepareFreeStandingRequest(request);
            // Captured before any yield so StopsBudgetedBuild can tell whether ResetRunState ran
            // while this build was suspended.
            int resetCount = FreeStandingResetCount;
            if (!TryPreparePlan(request, out Dungeon dungeon, out InteriorPlacementProfile profile,
                out List<Vector3> entrances, out bool hasReviewedImportantRooms))
            {
                onComplete?.Invoke(false, null);
                yield break;
            }

            RejectSummary rejects = new RejectSummary();
            // Filled only by the accept callback; its value is ignored while selected stays false.
            Candidate best = default;
            bool selected = false;

            // Shared by every tier run, recovery pass and CCTV rung of this build; the nested
            // enumerators call it with the promoted candidate, and its writes are visible to the
            // loop conditions below.
            Action<Candidate> accept = candidate =>
            {
                best = candidate;
                selected = true;
            };

            // RunTiersBudgeted picks the mainframe ladder or the strict/relaxed pair itself,
            // matching the synchronous branch.
            IEnumerator firstTiers = RunTiersBudgeted(request, dungeon, entrances,
                hasReviewedImportantRooms, rejects, string.Empty, accept, shouldYield);
            // The try/finally disposes the inner enumerator if this coroutine is stopped or
            // abandoned while suspended inside it.
            try
            {
                while (firstTiers.MoveNext())
                {
                    yield return firstTiers.Current;
                    // Checked after each resumed step, because the dungeon may have changed while
                    // this coroutine was suspended; the check applies only to floor props and
                    // architecturally backed requests.
                    if (StopsBudgetedBuild(request, dungeon, resetCount, onComplete))
                    {
                        yield break;
                    }
                }
            }
            finally
            {
                (firstTiers as IDisposable)?.Dispose();
            }

            // The same recovery passes as the synchronous path; a build whose dungeon was
            // reset stops and reports failure.
            string recoveryContext = $"role={request.Role}";
            // Same loop conditions as the synchronous path: nothing selected, nothing parked as
            // decoration, and fewer than two passes.
            for (int pass = 0;
                 !selected && rejects.Decorated == null && pass < MaxReachabilityRecoveryPasses;
                 pass++)
            {
                InteriorEntranceAnchorPolicy.EntranceRecoveryStep recovery =
                    InteriorAnchorService.TryRecoverEntranceReachability(recoveryContext,
                        out List<Vector3> recoveredEntrances);
                if (recovery == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None)
                {
                    break;
                }

                // An empty recovered list leaves the current entrances in place.
                if (recoveredEntrances != null && recoveredEntrances.Count > 0)
                {
                    entrances = recoveredEntrances;
                }

                if (recovery == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.SuppressVeto)
                {
                    LogUnvalidatedAnchorScanNotice(request);
                }

                // A fresh summary per pass, as in the synchronous path.
                rejects = new RejectSummary();
                string tierSuffix = RecoveryTierSuffix(recovery);
                // Uses the original request; RunTiersBudgeted derives the relaxed request itself.
                IEnumerator retryTiers = RunTiersBudgeted(request, dungeon, entrances,
                    hasReviewedImportantRooms, rejects, tierSuffix, accept, shouldYield);
                try
                {
                    while (retryTiers.MoveNext())
                    {
                        yield return retryTiers.Current;
                        if (StopsBudgetedBuild(request, dungeon, resetCount, onComplete))
                        {
                            yield break;
                        }
                    }
                }
                finally
                {
                    (retryTiers as IDisposable)?.Dispose();
                }
            }

            // CCTV's two rungs, one tier at a time.
            if (!selected && CanTryCctvFallbacks(request))
            {
                for (int i = 0; i < CctvFallbacks.Length; i++)
                {
                    // Each rung builds, sorts and promotes its own shortlist; accept sets selected
                    // when a candidate is promoted.
                    IEnumerator fallback = RunSingleTierBudgeted(request, dungeon, entrances,
                        hasReviewedImportantRooms, false, CctvFallbacks[i], rejects, accept, shouldYield);
                    while (fallback.MoveNext())
                    {
                        yield return fallback.Current;
                        if (StopsBudgetedBuild(request, dungeon, resetCount, onComplete))
                        {
                            yield break;
                        }
                    }

                    // selected is set by accept during the enumeration above, so this test sees
                    // the rung's outcome.
                    if (selected)
                    {
                        break;
                    }
                }
            }

            // The stop checks above have already returned for a reset build, so this runs only for
            // a build that finished all its tiers.
            bool planOk = FinishPlan(request, profile, entrances, rejects, selected, best,
                out InteriorPlacementPlan plan);
            onComplete?.Invoke(planOk, plan);
        }

        /// <summary>
        /// Turns the tier outcome into a plan, falling back to the candidate parked as decoration.
        /// On success it merges the cheap and expensive validation reasons into the plan and logs
        /// PLAN_OK (and PLAN_SAFE on the mainframe ladder); on failure it logs PLAN_FAIL with the
        /// reject summary.
        /// </summary>
        private static bool FinishPlan(InteriorPlacementRequest request,
            InteriorPlacementProfile profile,
            IReadOnlyList<Vector3> entrances,
            RejectSummary rejects,
            bool selected,
            Candidate best,
            out InteriorPlacementPlan plan)
        {
            // A parked candidate is considered only when no tier selected one. It carries the
            // request of the tier that parked it, which may be the relaxed or mainframe-scored
            // copy.
            if (!selected && rejects.Decorated is var decorated && decorated != null)
            {
                (InteriorPlacementRequest decoratedRequest, Candidate candidate) = decorated.Value;
                // The tile test uses Unity's overloaded comparison, so a tile destroyed since the
                // candidate was parked counts as null and is not rechecked.
                if (candidate.Pose.Tile != null)
                {
                    // recheck: true reruns cheap validation on the stored pose and bypasses
                    // decoration parking, so this call cannot park the candidate again; a fresh
                    // scratch keeps it from reusing approach state from earlier tiers.
                    selected = TryPromoteCandidate(decoratedRequest, candidate, entrances, rejects,
                        new PlacementValidator.ApproachScratch(), out best, recheck: true);
                }
            }

            if (!selected)
            {
                LogPlanFail(request, profile, rejects);
                plan = null;
                return false;
            }

            // Cheap reasons come first, then expensive ones; either list may be null for trim or
            // recovered candidates.
            IReadOnlyList<string> reasons = MergeReasons(best.Validation.Reasons, best.ExpensiveValidation.Reasons);
            // Uses the role of the prepared request, which equals the caller's role because
            // preparation changes only flags.
            plan = new InteriorPlacementPlan(request.Role, profile, best.Pose, best.FallbackTier, reasons);
            LogPlanOk(request, profile, best, reasons);
            LogMainframeSafety(request, best);
            return true;
        }

        /// <summary>
        /// The tier-name suffix of a recovery pass: anchor refreshes are rechecks, everything
        /// else runs fail-open.
        /// </summary>
        private static string RecoveryTierSuffix(
            InteriorEntranceAnchorPolicy.EntranceRecoveryStep step)
        {
            // Only RefreshAnchors passes are labelled as rechecks; every other recovery step is
            // labelled fail-open.
            return step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.RefreshAnchors
                ? "-recheck"
                : "-failopen";
        }

        /// <summary>
        /// A tier the reachability recovery ran, as opposed to one of the regular passes.
        /// </summary>
        private static bool IsRecoveryTier(string tier)
        {
            // Ordinal suffix match, so "mainframe:strict-failopen" and "relaxed-recheck" both
            // count, while "cctv-trim" does not.
            return tier != null
                   && (tier.EndsWith("-recheck", StringComparison.Ordinal)
                       || tier.EndsWith("-failopen", StringComparison.Ordinal));
        }

        private static void LogUnvalidatedAnchorScanNotice(InteriorPlacementRequest request)
        {
            // With validated anchors the entrance rules still hold during the recovery scan, so
            // there is nothing to warn about.
            if (InteriorAnchorService.AreEntranceAnchorsValidated)
            {
                return;
            }

            CoreDiagnostics.Log?.LogWarning(
                $"[ZENRIRIX.InteriorPlacement] REACHABILITY_FAIL_OPEN_SCAN role={request.Role} anchorsValidated=false minEntranceDistance={request.MinEntranceDistance:0.0} allowEntranceRoom={request.AllowEntranceRoom}. Entrance-distance and entrance-room rules are advisory for this scan; the fixture may land closer to a facility entrance than the request asked for.");
        }

        /// <summary>
        /// Gate for both the CCTV rungs and decoration parking in TryPromoteCandidate. It needs
        /// validated entrance anchors, backing, a player route, no entrance room and no forced
        /// tile. It is restricted to the mainframe ladder and the vault safe role.
        /// </summary>
        private static bool CanTryCctvFallbacks(InteriorPlacementRequest request)
        {
            // Only on a confirmed entrance set, and only for requests that still demand a
            // backing wall and a player route and refuse the entrance room.
            return request.RequireArchitecturalBacking
                   && request.RequirePlayerRoute
                   && !request.AllowEntranceRoom
                   && !request.ForcePreferredTile
                   && InteriorAnchorService.AreEntranceAnchorsValidated
                   && (UsesMainframeLadder(request) || request.Role == InteriorPlacementRole.VaultWallOrFloorSafe);
        }

        /// <summary>
        /// Both conditions are needed; a mainframe request without a dead-end preference runs the
        /// ordinary strict/relaxed pair.
        /// </summary>
        private static bool UsesMainframeLadder(InteriorPlacementRequest request)
        {
            return request.Role == InteriorPlacementRole.MainframeStandingBackToWall && request.PreferDeadEndRoom;
        }

        /// <summary>
        /// Request for ladder tiers 2 to 4: a copy with the forced tile dropped so every tile
        /// competes, and with a structural wall patch and a doorway approach path required. A
        /// preferred tile still earns its score bonus.
        /// </summary>
        private static InteriorPlacementRequest MainframeScoredRequest(InteriorPlacementRequest request)
        {
            InteriorPlacementRequest scored = request.Copy();
            scored.ForcePreferredTile = false;
            scored.RequireStructuralWallPatch = true;
            scored.RequireDoorwayApproachPath = true;
            return scored;
        }

        /// <summary>
        /// The relaxed tier changes the request only for unbacked requests that demand a structural
        /// wall patch, dropping that demand. Every other request is returned as the same object, so
        /// its relaxed tier differs from strict only through strict=false.
        /// </summary>
        private static InteriorPlacementRequest BuildRelaxedRequest(InteriorPlacementRequest request)
        {
            if (request == null || request.RequireArchitecturalBacking || !request.RequireStructuralWallPatch)
            {
                return request;
            }

            InteriorPlacementRequest relaxed = request.Copy();
            relaxed.RequireStructuralWallPatch = false;
            return relaxed;
        }

        /// <summary>
        /// The mainframe ladder's tier names. Tiers 0 and 1 run only on a forced preferred
        /// tile; tiers 2 through 4 drop the forced tile and require a structural wall patch
        /// and a doorway approach path.
        /// </summary>
        private static string MainframeTierName(int index)
        {
            // Index 4 is reached through default; callers never pass more than 4.
            switch (index)
            {
                case 0: return "mainframe:garage";
                case 1: return "mainframe:garage-relaxed";
                case 2: return "mainframe:strict";
                case 3: return "mainframe:relaxed-1";
                default: return "mainframe:relaxed-2";
            }
        }

        /// <summary>
        /// Synchronous mainframe ladder: runs the tiers in order and returns on the first that
        /// selects. best holds that tier's candidate or default when none did.
        /// </summary>
        private static bool RunMainframeTiers(InteriorPlacementRequest request, Dungeon dungeon,
            IReadOnlyList<Vector3> entrances, bool hasReviewedImportantRooms, RejectSummary rejects,
            string suffix, out Candidate best)
        {
            InteriorPlacementRequest scoredRequest = MainframeScoredRequest(request);
            best = default;
            for (int index = 0; index < 5; index++)
            {
                // The garage rungs exist only for a request that forces a non-null preferred tile;
                // without one the ladder starts at "mainframe:strict".
                if (index < 2 && !(request.ForcePreferredTile && request.PreferredTile != null))
                {
                    continue;
                }

                // The garage rungs keep the caller's forced request; the scored rungs use the
                // shared scored copy.
                InteriorPlacementRequest tierRequest = index < 2 ? request : scoredRequest;
                // Passed as the strict argument: indexes 0 and 2 run as strict tiers and the
                // others as relaxed. Indexes 3 and 4 therefore share the same request and
                // strictness and differ only in the tier name that the policy checks receive.
                bool mayOverrideOwner = index == 0 || index == 2;
                if (TryBuildPlanForTier(tierRequest, dungeon, entrances, hasReviewedImportantRooms,
                        mayOverrideOwner, MainframeTierName(index) + suffix, rejects, out best))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Budgeted counterpart of the strict/relaxed pair, or of the ladder for dead-end
        /// mainframes. Each tier builds its whole candidate list across all tiles before sorting
        /// and promotion, and onSelected receives at most one candidate.
        /// </summary>
        private static IEnumerator RunTiersBudgeted(InteriorPlacementRequest request, Dungeon dungeon,
            IReadOnlyList<Vector3> entrances, bool hasReviewedImportantRooms, RejectSummary rejects,
            string tierSuffix, Action<Candidate> onSelected, Func<bool> shouldYield)
        {
            if (UsesMainframeLadder(request))
            {
                // Same tier order and tier contents as the synchronous path.
                IEnumerator mainframeTiers = RunMainframeTiersBudgeted(request, dungeon, entrances,
                    hasReviewedImportantRooms, rejects, tierSuffix, onSelected, shouldYield);
                while (mainframeTiers.MoveNext())
                {
                    yield return mainframeTiers.Current;
                }

                yield break;
            }

            // Local flag so the relaxed tier is skipped once strict promotes a candidate; the
            // outer build keeps its own flag through onSelected.
            bool selected = false;
            Action<Candidate> accept = candidate =>
            {
                selected = true;
                onSelected?.Invoke(candidate);
            };

            // The whole sorted strict shortlist goes to final selection.
            var strictCandidates = new List<Candidate>(32);
            IEnumerator buildStrict = BuildCandidatesBudgeted(request, dungeon, entrances,
                hasReviewedImportantRooms, true, "strict" + tierSuffix, rejects, strictCandidates, shouldYield);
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

            // An empty strict list skips selection but still falls through to the relaxed tier.
            if (strictCandidates.Count > 0)
            {
                strictCandidates.Sort(CompareCandidates);
                IEnumerator selectStrict = TrySelectFinalCandidateBudgeted(request, strictCandidates,
                    entrances, rejects, accept, shouldYield);
                while (selectStrict.MoveNext())
                {
                    yield return selectStrict.Current;
                }
            }

            if (selected)
            {
                yield break;
            }

            // Built here rather than passed in, so recovery passes get the same relaxed request as
            // the first pass.
            InteriorPlacementRequest relaxedRequest = BuildRelaxedRequest(request);
            // Relaxed gets its own sorted shortlist as well.
            var relaxedCandidates = new List<Candidate>(32);
            IEnumerator buildRelaxed = BuildCandidatesBudgeted(relaxedRequest, dungeon, entrances,
                hasReviewedImportantRooms, false, "relaxed" + tierSuffix, rejects, relaxedCandidates, shouldYield);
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

            // No relaxed candidates means nothing is promoted; the caller's selected flag stays
            // false and may trigger recovery.
            if (relaxedCandidates.Count == 0)
            {
                yield break;
            }

            relaxedCandidates.Sort(CompareCandidates);
            IEnumerator selectRelaxed = TrySelectFinalCandidateBudgeted(relaxedRequest, relaxedCandidates,
                entrances, rejects, accept, shouldYield);
            while (selectRelaxed.MoveNext())
            {
                yield return selectRelaxed.Current;
            }
        }

        /// <summary>
        /// The mainframe ladder, budgeted, with one shortlist per tier.
        /// </summary>
        private static IEnumerator RunMainframeTiersBudgeted(InteriorPlacementRequest request,
            Dungeon dungeon, IReadOnlyList<Vector3> entrances, bool hasReviewedImportantRooms,
            RejectSummary rejects, string tierSuffix, Action<Candidate> onSelected, Func<bool> shouldYield)
        {
            // Same ladder shape as RunMainframeTiers; each rung is a complete single-tier run, and
            // the loop stops after the first rung whose run called accept.
            InteriorPlacementRequest scoredRequest = MainframeScoredRequest(request);
            bool selected = false;
            Action<Candidate> accept = candidate =>
            {
                selected = true;
                onSelected?.Invoke(candidate);
            };

            for (int index = 0; index < 5; index++)
            {
                // Rungs 0 and 1 apply only to a request that forces a non-null preferred tile, as
                // in the synchronous ladder.
                if (index < 2 && !(request.ForcePreferredTile && request.PreferredTile != null))
                {
                    continue;
                }

                InteriorPlacementRequest tierRequest = index < 2 ? request : scoredRequest;
                bool mayOverrideOwner = index == 0 || index == 2;
                IEnumerator run = RunSingleTierBudgeted(tierRequest, dungeon, entrances,
                    hasReviewedImportantRooms, mayOverrideOwner, MainframeTierName(index) + tierSuffix, rejects,
                    accept, shouldYield);
                while (run.MoveNext())
                {
                    yield return run.Current;
                }

                if (selected)
                {
                    yield break;
                }
            }
        }

        /// <summary>
        /// One tier run: builds candidates across all tiles under the time budget, sorts them by
        /// score and promotes the first that passes. accept is called at most once.
        /// </summary>
        private static IEnumerator RunSingleTierBudgeted(InteriorPlacementRequest request, Dungeon dungeon,
            IReadOnlyList<Vector3> entrances, bool hasReviewedImportantRooms, bool strict, string tier,
            RejectSummary rejects, Action<Candidate> accept, Func<bool> shouldYield)
        {
            var candidates = new List<Candidate>(32);
            IEnumerator build = BuildCandidatesBudgeted(request, dungeon, entrances, hasReviewedImportantRooms,
                strict, tier, rejects, candidates, shouldYield);
            while (build.MoveNext())
            {
                yield return build.Current;
            }

            if (candidates.Count == 0)
            {
                yield break;
            }

            candidates.Sort(CompareCandidates);
            IEnumerator select = TrySelectFinalCandidateBudgeted(request, candidates, entrances, rejects,
                accept, shouldYield);
            while (select.MoveNext())
            {
                yield return select.Current;
            }
        }

        /// <summary>
        /// Resolves what every tier needs: the current dungeon, the detected profile, the interior
        /// entrance positions and whether any tile carries a suitable important-room review hint.
        /// The out values are reset first, so callers never see stale values on failure.
        /// </summary>
        private static bool TryPreparePlan(InteriorPlacementRequest request,
            out Dungeon dungeon,
            out InteriorPlacementProfile profile,
            out List<Vector3> entrances,
            out bool hasReviewedImportantRooms)
        {
            dungeon = null;
            profile = null;
            entrances = null;
            hasReviewedImportantRooms = false;
            if (request == null)
            {
                return false;
            }

            // Null-conditional steps return null when the round manager or generator is missing,
            // which the next check reports as no-current-dungeon.
            dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
            {
                CoreDiagnostics.Log?.LogWarning(
                    $"[ZENRIRIX.InteriorPlacement] PLAN_FAIL role={request.Role} reason=no-current-dungeon");
                return false;
            }

            // Floor-judged fixtures need the main entrance anchor and the tiles it sits in,
            // resolved once per scan.
            if (JudgesByFloor(request))
            {
                // PreScanFailure maps the entrance lookup's result to a rejection reason, or null
                // when the anchor is usable.
                string entranceFailure = FreeStandingTileRules.PreScanFailure(
                    InteriorAnchorService.TryGetMainInteriorEntrance(out Vector3 entranceAnchor));
                if (entranceFailure != null)
                {
                    CoreDiagnostics.Log?.LogWarning(
                        $"[ZENRIRIX.InteriorPlacement] PLAN_FAIL role={request.Role} reason={entranceFailure}");
                    return false;
                }

                // Writes into the request object. For free-standing props it is the prepared copy;
                // for other floor-judged roles it is the caller's own request.
                request.MainEntranceAnchor = entranceAnchor;
                // Fills request.MainEntranceTiles from the same anchor, so the free-standing
                // main-entrance rule can test tile membership exactly.
                ResolveMainEntranceTiles(request, dungeon);
            }

            InteriorProbeExporter.LogLoadedFlowInventory();
            // The profile is detected before export, so the probe is tagged with it; the same
            // profile appears in the PLAN_OK and PLAN_FAIL logs.
            profile = InteriorPlacementProfile.Detect(dungeon);
            InteriorProbeExporter.ExportCurrentDungeonProbe(profile);
            // Provisional entrance anchors are re-resolved against the loaded dungeon.
            if (request.RequirePlayerRoute)
            {
                // Re-resolved only for requests that need a player route, before the entrance list
                // is read below, so that list reflects the re-resolution.
                InteriorAnchorService.ReresolveProvisionalEntranceAnchors();
            }
            entrances = InteriorAnchorService.GetInteriorEntrancePositions();
            // Runs after the entrance list is read and before any tier, so the reachability checks
            // in the tiers use the re-evaluated suppression state.
            InteriorAnchorService.ReevaluateReachabilitySuppression();
            hasReviewedImportantRooms = HasReviewedImportantRooms(dungeon, request);
            // The gate is reported as active only when the request demands an important room and
            // the dungeon has at least one suitable reviewed tile.
            PlacementReviewRoundReport.NoteImportantRoomGate(request.Role.ToString(),
                request.RequireImportantRoomWhenReviewed && hasReviewedImportantRooms);
            return true;
        }

        /// <summary>
        /// Synchronous single tier: build candidates across all tiles, sort by descending score and
        /// promote the first that passes expensive validation.
        /// </summary>
        private static bool TryBuildPlanForTier(InteriorPlacementRequest request,
            Dungeon dungeon,
            IReadOnlyList<Vector3> entrances,
            bool hasReviewedImportantRooms,
            bool strict,
            string tier,
            RejectSummary rejects,
            out Candidate best)
        {
            best = default;
            List<Candidate> candidates = BuildCandidates(request, dungeon, entrances, hasReviewedImportantRooms,
                strict, tier, rejects);
            if (candidates.Count == 0)
            {
                return false;
            }

            // CompareCandidates breaks score ties by tile name and then source, so equal scores
            // resolve in the same order on every run.
            candidates.Sort(CompareCandidates);
            return TrySelectFinalCandidate(request, candidates, entrances, rejects, out best);
        }

        /// <summary>
        /// Walks every tile in dungeon order with the Immediate pass, which builds any missing
        /// free-standing fit on the spot; the deferral result of ProcessTileCandidates is not used
        /// here.
        /// </summary>
        private static List<Candidate> BuildCandidates(InteriorPlacementRequest request,
            Dungeon dungeon,
            IReadOnlyList<Vector3> entrances,
            bool hasReviewedImportantRooms,
            bool strict,
            string tier,
            RejectSummary rejects)
        {
            var results = new List<Candidate>(32);
            for (int t = 0; t < dungeon.AllTiles.Count; t++)
            {
                Tile tile = dungeon.AllTiles[t];
                if (tile == null)
                {
                    continue;
                }

                ProcessTileCandidates(request, tile, entrances, hasReviewedImportantRooms, strict, tier, rejects,
                    results, FreeStandingFitPass.Immediate);
            }

            return results;
        }

        /// <summary>
        /// Runs every per-tile gate and adds the tile's candidates to <paramref name="result"/>.
        /// Returning true means a floor-prop fit was deferred and the tile has to be walked
        /// again once the fit is built.
        /// </summary>
        private static bool ProcessTileCandidates(InteriorPlacementRequest request,
            Tile tile,
            IReadOnlyList<Vector3> entrances,
            bool hasReviewedImportantRooms,
            bool strict,
            string tier,
            RejectSummary rejects,
            List<Candidate> result,
            FreeStandingFitPass pass)
        {
            // With a forced non-null preferred tile, every other tile is skipped silently without
            // a reject record.
            if (request.ForcePreferredTile && request.PreferredTile != null && tile != request.PreferredTile)
            {
                return false;
            }

            bool isAlcoveTier = tier == AlcoveTier;
            // Exclusions are recorded only on the alcove rung; on other tiers an excluded tile
            // vanishes without a trace in the summary.
            if (IsExcludedTile(request, tile))
            {
                if (isAlcoveTier)
                {
                    rejects.Record("tile", tier, "excluded");
                }

                return false;
            }

            float area = InteriorAnchorService.GetTileArea(tile);
            // The forced preferred tile bypasses the area, room, entrance-room and reachability
            // gates below, but not the exclusion, free-standing, alcove, ladder or review gates.
            bool isPreferred = request.ForcePreferredTile && request.PreferredTile != null && tile == request.PreferredTile;
            bool isFreeStanding = request.Role == InteriorPlacementRole.FreeStandingFloorProp;
            bool judgesByFloor = JudgesByFloor(request);
            // Free-standing tile rules run before the alcove and ladder checks and record their
            // own reject reason.
            if (isFreeStanding && RejectFreeStandingTile(request, tile, area, entrances, strict, tier,
                    rejects))
            {
                return false;
            }

            if (isAlcoveTier)
            {
                string alcoveRejection = PlacementValidator.AlcoveTileRejection(tile);
                if (alcoveRejection != null)
                {
                    RecordTileReject(request, tile, "tile", tier, alcoveRejection, rejects);
                    return false;
                }
            }
            else if (UsesMainframeLadder(request))
            {
                // For tiers IsMainframeTier does not recognise, the room argument is forced true,
                // so room classification affects only ladder tiers; the used doorway count is 0
                // when the tile has no list.
                string ladderRejection = MainframePlacementPolicy.RoomRejection(area,
                    !MainframePlacementPolicy.IsMainframeTier(tier) || TileRoomClassifierRuntime.IsRoom(tile, strict),
                    tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0, tier);
                if (ladderRejection != null)
                {
                    RecordTileReject(request, tile, "tile", tier, ladderRejection, rejects);
                    return false;
                }
            }

            if (!isPreferred)
            {
                // A positive MinTileAreaSquareMeters on the request overrides the role's default
                // minimum.
                if (area < MinAreaForRequest(request, strict))
                {
                    RecordTileReject(request, tile, "tile", tier, "tile-area", rejects);
                    return false;
                }

                Dungeon currentDungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
                // The hard gate applies to requests that are not floor-judged and set
                // HardDisallowHallway, and only on a strict tier, with backing, or when the survey
                // found any room. For example, a relaxed unbacked request on a dungeon with no
                // rooms keeps its hallway tiles.
                bool hardRoomGate = !judgesByFloor && request.HardDisallowHallway
                                                   && (strict || request.RequireArchitecturalBacking || InteriorSurvey.HasAnyRoom(currentDungeon));
                bool sharedRoomGate = FreeStandingTileRules.AppliesSharedRoomGate(judgesByFloor,
                    request.DisallowHallway, strict);
                if (!isAlcoveTier && (hardRoomGate || sharedRoomGate))
                {
                    // Room classification is always strict here, even on relaxed tiers; the alcove
                    // rung is exempt.
                    if (!TileRoomClassifierRuntime.IsRoom(tile, strictShape: true))
                    {
                        rejects.Record("tile", tier, "tile-not-room");
                        if (DetailedRejectLogging)
                        {
                            LogDetailedReject(
                                $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' source=tile tier={tier} reasons=tile-not-room:{TileRoomClassifierRuntime.Classify(tile, strictShape: true)}");
                        }

                        return false;
                    }
                }

                // Whether the entrance-room rule applies depends on floor judging and
                // AllowEntranceRoom; floor-judged props use their own main-entrance rule instead.
                if (FreeStandingTileRules.AppliesEveryEntranceRule(judgesByFloor, request.AllowEntranceRoom)
                    && PlacementValidator.IsEntranceTile(tile, entrances))
                {
                    RecordTileReject(request, tile, "tile", tier, "entrance-room", rejects);
                    return false;
                }

                // A tile that cannot be reached from an entrance cannot be serviced.
                var entranceOrigins =
                    InteriorEntranceAnchorPolicy.OriginsFor(request.EntranceReachabilityOnly);
                bool entranceReachable = entranceOrigins == InteriorEntranceAnchorPolicy.ReachabilityOrigins.EntrancesOnly
                    ? InteriorAnchorService.IsTileReachableFromEntrance(tile, entrances)
                    : InteriorAnchorService.IsTileReachableWithoutLift(tile, entrances);
                if (!entranceReachable)
                {
                    rejects.Record("tile", tier, "tile-unreachable-from-entrance");
                    if (DetailedRejectLogging)
                    {
                        LogDetailedReject(
                            $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' source=tile tier={tier} reasons=tile-unreachable-from-entrance");
                    }

                    return false;
                }
            }

            bool hasReviewHint = InteriorPlacementReviewHints.TryGet(tile,
                out InteriorPlacementReviewHint reviewHint);
            // A mismatch requires three things: the request demands an important room, the dungeon
            // has at least one suitable reviewed tile, and this tile has no hint or an unsuitable
            // one. A dungeon without reviews never triggers it.
            bool importantRoomMismatch = request.RequireImportantRoomWhenReviewed
                && hasReviewedImportantRooms
                && (!hasReviewHint || !IsAppropriateImportantRoomHint(request, reviewHint));

            // Recovery and trim tiers are not counted in the review report's vetoes and
            // demotions.
            bool skipsReviewCounts = IsRecoveryTier(tier) || tier == TrimTier;
            bool countsReviewVeto = !skipsReviewCounts;
            bool countsReviewDemotion = FreeStandingTileRules.CountsReviewDemotion(skipsReviewCounts,
                pass == FreeStandingFitPass.Reentry);

            if (importantRoomMismatch)
            {
                // Strict tiers veto a mismatched tile. Relaxed tiers keep it and subtract
                // ImportantRoomMismatchRelaxedPenalty in ScoreCandidate.
                if (strict)
                {
                    if (countsReviewVeto)
                    {
                        PlacementReviewRoundReport.NoteEngineAVeto("review-important-room-mismatch");
                    }

                    RecordTileReject(request, tile, "review", tier,
                        "review-important-room-mismatch", rejects);
                    return false;
                }

                if (countsReviewDemotion)
                {
                    PlacementReviewRoundReport.NoteEngineADemotion("review-important-room-mismatch");
                }

                // The re-walk after a deferred fit would repeat the same demotion line, so it is
                // logged only on the first walk.
                if (DetailedRejectLogging && pass != FreeStandingFitPass.Reentry)
                {
                    LogDetailedReject(
                        $"[ZENRIRIX.InteriorPlacement] PLAN_DEMOTE role={request.Role} tile='{tile.name}' source=review tier={tier} reasons=review-important-room-mismatch penalty={ImportantRoomMismatchRelaxedPenalty:0}");
                }
            }

            // A hard review reject removes the tile on every tier. Only relaxed tiers and ladder
            // tiers record and log it; strict tiers outside the ladder drop it silently.
            if (hasReviewHint && UsesImportantRoomHints(request) && HasObjectiveSafetyReject(request, reviewHint))
            {
                if (!strict || (UsesMainframeLadder(request) && MainframePlacementPolicy.IsMainframeTier(tier)))
                {
                    if (countsReviewVeto)
                    {
                        PlacementReviewRoundReport.NoteEngineAVeto("review-hard-reject");
                    }

                    string detail = string.Format(
                        "review-hard-reject skybox={0} furniture={1} hard={2} mainframe={3} stash={4}",
                        reviewHint.SkyboxRejectCount,
                        reviewHint.FurnitureRejectCount,
                        reviewHint.HardRejectCount,
                        reviewHint.MainframeRejectCount,
                        reviewHint.CompanyStashRejectCount);
                    rejects.Record("review", tier, detail);
                    if (DetailedRejectLogging)
                    {
                        LogDetailedReject(
                            $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' source=review tier={tier} reasons={detail}");
                    }
                }

                return false;
            }

            // The free-standing path returns true only when the fit was deferred, telling the
            // budgeted builder to build the grid and walk this tile again.
            if (isFreeStanding)
            {
                // A deferred fit adds nothing now; the tile is walked again once it is built.
                return AddFreeStandingCandidate(request, tile, area, entrances, hasReviewHint,
                    reviewHint, importantRoomMismatch, strict, tier, rejects, result, pass);
            }

            if (request.Role == InteriorPlacementRole.GenericCeilingFixture)
            {
                // Ceiling fixtures get only ceiling candidates; every other role goes through the
                // wall generator.
                AddCeilingCandidates(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch,
                    strict, tier, rejects, result);
            }
            else
            {
                AddWallCandidates(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch,
                    strict, tier, rejects, result);
                if (request.Role == InteriorPlacementRole.BreachRoomProp)
                {
                    // Breach props get an extra floor pose on top of the wall poses, and they
                    // compete in the same list.
                    AddFloorCandidate(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch,
                        strict, tier, rejects, result);
                }
            }

            return false;
        }

        /// <summary>
        /// Budgeted candidate build. Same per-tile candidate set as the synchronous path;
        /// yields between tiles once the slice's time budget is spent.
        /// </summary>
        private static IEnumerator BuildCandidatesBudgeted(InteriorPlacementRequest request,
            Dungeon dungeon,
            IReadOnlyList<Vector3> entrances,
            bool hasReviewedImportantRooms,
            bool strict,
            string tier,
            RejectSummary rejects,
            List<Candidate> result,
            Func<bool> shouldYield)
        {
            // Same tile walk as BuildCandidates but with the Deferrable pass; yields happen only
            // between tiles and inside a deferred grid build, never inside one tile's candidate
            // generation.
            for (int t = 0; t < dungeon.AllTiles.Count; t++)
            {
                Tile tile = dungeon.AllTiles[t];
                if (tile != null)
                {
                    if (ProcessTileCandidates(request, tile, entrances, hasReviewedImportantRooms, strict,
                            tier, rejects, result, FreeStandingFitPass.Deferrable))
                    {
                        // Build the deferred clearance grid under the budget, then walk the
                        // tile again with the finished fit.
                        IEnumerator fit = FitFreeStandingDeferred(request, tile, shouldYield);
                        try
                        {
                            while (fit.MoveNext())
                            {
                                yield return fit.Current;
                            }
                        }
                        finally
                        {
                            (fit as IDisposable)?.Dispose();
                        }

                        // The re-walk reruns every tile gate, with the Reentry pass suppressing
                        // duplicate demotion counts and logs, and this time finds the memoised
                        // fit.
                        ProcessTileCandidates(request, tile, entrances, hasReviewedImportantRooms, strict,
                            tier, rejects, result, FreeStandingFitPass.Reentry);
                    }

                    if (shouldYield != null && shouldYield.Invoke())
                    {
                        yield return null;
                    }
                }
            }
        }

        /// <summary>
        /// Produces wall-backed poses from three sources in order: cached survey wall samples;
        /// eight-direction raycasts from the tile centre when no sample was used; and poses on the
        /// tile's bounds faces. Each candidate carries an interaction target in front of the
        /// fixture.
        /// </summary>
        private static void AddWallCandidates(InteriorPlacementRequest request,
            Tile tile,
            IReadOnlyList<Vector3> entrances,
            bool hasReviewHint,
            InteriorPlacementReviewHint reviewHint,
            bool importantRoomMismatch,
            bool strict,
            string tier,
            RejectSummary rejects,
            List<Candidate> result)
        {
            Bounds bounds = tile.Bounds;
            Vector3 floorPoint = TileFloorPlane.ResolveFloorPoint(tile, bounds.center);
            float mountHeight = MountHeightForRole(request.Role);
            // The fallback rays start at mount height above the floor point under the tile centre,
            // for example 1.25 m for an alarm.
            Vector3 wallProbeCenter = new Vector3(bounds.center.x, floorPoint.y + mountHeight, bounds.center.z);
            // The variant index rotates the direction order, so different variants try the tile's
            // faces in a different order.
            Vector3[] wallDirections = WallDirections(tile, request.VariantIndex);
            int mask = ResolveCollisionMask();
            // Set by any survey sample that survives the structural filter or by any fallback ray
            // that hits anything; it controls whether bounds poses are generated later.
            bool foundRacastWall = false;

            Dungeon currentDungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            // Without a current dungeon there are no samples, so the fallback raycasts run.
            IReadOnlyList<CachedWallSample> candidates = currentDungeon != null
                ? InteriorSurvey.GetWallSamples(currentDungeon, tile, mask, mountHeight)
                : Array.Empty<CachedWallSample>();
            for (int i = 0; i < candidates.Count; i++)
            {
                CachedWallSample sample = candidates[i];
                // A strict tier that demands a structural wall patch ignores unrendered samples
                // entirely; they neither add poses nor count as a found wall.
                if (strict && request.RequireStructuralWallPatch && !sample.IsRendered)
                {
                    continue;
                }

                foundRacastWall = true;
                Vector3 normal = sample.Normal;
                Vector3 position = sample.Point + normal * Mathf.Max(WallInset, request.Footprint.BackPlaneOffset);
                // Wall-mounted roles sit at the sample's floor height plus the footprint's bottom
                // offset; standing roles sit on the floor.
                if (IsWallMountedRole(request.Role))
                {
                    position.y = sample.FloorY + Mathf.Max(0f, request.Footprint.BottomOffset);
                }
                else
                {
                    position.y = sample.FloorY;
                }

                // Clamping keeps the pose at least 0.35 m inside the tile bounds in x and z; a
                // wall lying closer to the bound than that moves the pose inward, away from the
                // wall.
                position = ClampToBounds(bounds, position, inset: 0.35f);
                Quaternion rotation = BuildFixtureRotation(request, normal);
                Vector3 fixtureFront = GetFixtureWorldFront(request, rotation, normal);
                // Only relaxed tiers for backed requests try three seats along the wall (centre,
                // then 0.9 m either side); every other case tries the centre seat only.
                int offsets = (!strict && request.RequireArchitecturalBacking) ? 3 : 1;
                for (int offsetIndex = 0; offsetIndex < offsets; offsetIndex++)
                {
                    float offsetMeters = offsetIndex switch
                    {
                        0 => 0f,
                        1 => -0.9f,
                        _ => 0.9f
                    };
                    // Up crossed with the wall normal is a horizontal vector along the wall, so
                    // the offset slides the seat sideways without leaving the wall plane.
                    Vector3 offset = Vector3.Cross(Vector3.up, normal) * offsetMeters;
                    Vector3 offsetPosition = position + offset;
                    // On the trim rung the seat is recomputed from the sample by TryTrimSeat, and
                    // a seat it cannot place is skipped.
                    if (tier == TrimTier && !PlacementValidator.TryTrimSeat(sample, offset,
                            request.Footprint.BackPlaneOffset, out offsetPosition))
                    {
                        continue;
                    }

                    // The target sits in front of the fixture at max(0.65, 0.55 × FrontClearance)
                    // and at interaction height; a front clearance of 2 m puts it 1.1 m out.
                    Vector3 wallTarget = offsetPosition + fixtureFront * Mathf.Max(0.65f, request.Footprint.FrontClearance * 0.55f)
                                                        + Vector3.up * request.Footprint.InteractionHeight;
                    TryAddCandidate(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch,
                        offsetPosition, rotation, normal, wallTarget, "raycast-wall", tier, strict, rejects, result);
                }
            }

            // The trim rung uses only survey samples; neither fallback rays nor bounds faces are
            // tried.
            if (tier == TrimTier)
            {
                return;
            }

            if (!foundRacastWall)
            {
                // Up to 24 rays: eight directions, each fired from three origins spaced 0.75 m
                // apart across the direction.
                for (int i = 0; i < wallDirections.Length; i++)
                {
                    Vector3 dir = wallDirections[i];
                    // Flattened to horizontal; the diagonal entries are not unit length until the
                    // normalisation below.
                    dir.y = 0f;
                    if (dir.sqrMagnitude < 0.001f)
                    {
                        continue;
                    }

                    dir.Normalize();
                    Vector3 sideways = Vector3.Cross(Vector3.up, dir).normalized;
                    for (int side = -1; side <= 1; side++)
                    {
                        Vector3 origin = wallProbeCenter + sideways * (side * 0.75f);
                        InteriorAnchorService.RecordPhysicsQuery();
                        if (!Physics.Raycast(origin, dir, out RaycastHit hit, MaxWallCast, mask, QueryTriggerInteraction.Ignore))
                        {
                            continue;
                        }

                        // A hit counts as a found wall even when one of the checks below discards
                        // it, which stops bounds poses on strict tiers.
                        foundRacastWall = true;
                        // Hits closer than 0.35 m are taken as the probe starting against geometry
                        // and are skipped.
                        if (hit.distance < 0.35f)
                        {
                            continue;
                        }

                        Vector3 wallNormal = hit.normal;
                        // Surfaces whose normal is mostly vertical have little horizontal
                        // component after flattening and are not treated as walls.
                        wallNormal.y = 0f;
                        if (wallNormal.sqrMagnitude < 0.05f)
                        {
                            continue;
                        }

                        wallNormal.Normalize();
                        // The wall must face back toward the probe; a dot product above -0.15
                        // means the surface is grazed or faces away from the ray.
                        if (Vector3.Dot(wallNormal, dir) > -0.15f)
                        {
                            continue;
                        }

                        Vector3 position = hit.point + wallNormal * Mathf.Max(WallInset, request.Footprint.BackPlaneOffset);
                        if (IsWallMountedRole(request.Role))
                        {
                            // Height comes from the floor point under the tile centre, not from
                            // the hit location.
                            position.y = floorPoint.y + Mathf.Max(0f, request.Footprint.BottomOffset);
                        }
                        else
                        {
                            position.y = floorPoint.y;
                        }

                        position = ClampToBounds(bounds, position, inset: 0.35f);
                        Quaternion rotation = BuildFixtureRotation(request, wallNormal);
                        Vector3 fixtureFront = GetFixtureWorldFront(request, rotation, wallNormal);
                        Vector3 wallTarget = position + fixtureFront * Mathf.Max(0.65f, request.Footprint.FrontClearance * 0.55f)
                                                         + Vector3.up * request.Footprint.InteractionHeight;
                        TryAddCandidate(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch,
                            position, rotation, wallNormal, wallTarget, "raycast-wall", tier, strict, rejects, result);
                    }
                }
            }

            // Bounds poses are never generated for requests that demand a structural wall patch.
            // The no-wall reject recorded here is kept only on alcove and ladder tiers, by
            // RecordTileReject.
            if (request.RequireStructuralWallPatch)
            {
                // Bounds footprints are not architectural backing, so a request that insists
                // on a rendered wall gets none of them.
                if (!foundRacastWall)
                {
                    RecordTileReject(request, tile, "raycast-wall", tier, "no-wall-surface", rejects);
                }

                return;
            }

            // A strict tier that found a real wall does not add bounds poses.
            if (foundRacastWall && strict)
            {
                return;
            }

            // The offset of 2 starts the bounds faces two entries further along the order than the
            // fallback rays for the same variant.
            Vector3[] boundsDirections = WallDirections(tile, request.VariantIndex + 2);
            // Strict tiers use only the first two bounds directions; relaxed tiers try all eight.
            int boundsCount = strict ? 2 : boundsDirections.Length;
            for (int i = 0; i < boundsCount; i++)
            {
                // ResolveBoundsWallPose already applies the mounted-role height bias.
                Vector3 boundsPosition = ResolveBoundsWallPose(tile, boundsDirections[i], floorPoint.y, request,
                    out Vector3 boundsNormal);
                Quaternion rotation = BuildFixtureRotation(request, boundsNormal);
                Vector3 fixtureFront = GetFixtureWorldFront(request, rotation, boundsNormal);
                Vector3 wallTarget = boundsPosition + fixtureFront * Mathf.Max(0.65f, request.Footprint.FrontClearance * 0.55f)
                                                    + Vector3.up * request.Footprint.InteractionHeight;
                // Bounds poses keep the ladder tier name on ladder tiers; otherwise they are
                // labelled "strict-bounds" or "relaxed-bounds" in the reject summary and in the
                // plan.
                string boundsTier = UsesMainframeLadder(request) && MainframePlacementPolicy.IsMainframeTier(tier)
                    ? tier
                    : strict ? "strict-bounds" : "relaxed-bounds";
                TryAddCandidate(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch,
                    boundsPosition, rotation, boundsNormal, wallTarget, "bounds-wall", boundsTier, strict, rejects, result);
            }
        }

        /// <summary>
        /// Casts upward from five floor points (the bounds centre and four points a quarter extent
        /// out diagonally) and turns each downward-facing surface at least 2.2 m up into a ceiling
        /// pose rotated to the tile's horizontal basis.
        /// </summary>
        private static void AddCeilingCandidates(InteriorPlacementRequest request,
            Tile tile,
            IReadOnlyList<Vector3> entrances,
            bool hasReviewHint,
            InteriorPlacementReviewHint reviewHint,
            bool importantRoomMismatch,
            bool strict,
            string tier,
            RejectSummary rejects,
            List<Candidate> result)
        {
            Bounds bounds = tile.Bounds;
            Vector3 center = bounds.center;
            float x = bounds.extents.x * 0.25f;
            float z = bounds.extents.z * 0.25f;
            Vector3[] points = new[]
            {
                center,
                new Vector3(center.x + x, center.y, center.z + z),
                new Vector3(center.x - x, center.y, center.z + z),
                new Vector3(center.x + x, center.y, center.z - z),
                new Vector3(center.x - x, center.y, center.z - z)
            };
            int mask = ResolveCollisionMask();

            // The tile's horizontal basis is resolved once, not per point.
            Quaternion levelling = TileClearanceGrid.ResolveHorizontalBasis(tile.transform.rotation,
                out Vector3 tileRight, out Vector3 tileUp, out float _);
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 floorPoint = TileFloorPlane.ResolveFloorPoint(tile, points[i]);
                InteriorAnchorService.RecordPhysicsQuery();
                // The ray starts 0.25 m above the resolved floor so it does not hit the floor
                // itself, and reaches at most 14 m.
                if (!Physics.Raycast(floorPoint + Vector3.up * 0.25f, Vector3.up, out RaycastHit hit, 14f, mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                // The hit must face downward (normal y at most -0.5) and lie at least 2.2 m above
                // the ray origin, so low clutter and walls are rejected.
                if (hit.normal.y > -0.5f || hit.distance < 2.2f)
                {
                    continue;
                }

                // Strict tiers accept only colliders the survey knows as rendered surfaces.
                if (strict && !InteriorSurvey.IsRenderedWallCollider(hit.collider))
                {
                    continue;
                }

                // The out value from ResolveHorizontalBasis is replaced by the hit normal; only
                // the levelling rotation from that call is used.
                tileUp = hit.normal;
                Vector3 surfaceNormal = tileUp.normalized;
                // The pose hangs below the ceiling by the footprint's bottom offset, at least 0.05
                // m.
                Vector3 position = hit.point + surfaceNormal * Mathf.Max(0.05f, request.Footprint.BottomOffset);

                // A level ceiling keeps the tile's basis; a sloped one tilts it onto the slope.
                Quaternion rotation = surfaceNormal.y < -0.995f
                    ? levelling
                    : Quaternion.FromToRotation(Vector3.down, surfaceNormal) * levelling;
                // Reached from below: the target is straight under the fixture at interaction
                // height above the floor.
                Vector3 interactionTarget = new Vector3(position.x, floorPoint.y + request.Footprint.InteractionHeight,
                    position.z);
                TryAddCandidate(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch,
                    position, rotation, surfaceNormal, interactionTarget, "raycast-ceiling", tier, strict, rejects, result);
            }
        }

        /// <summary>
        /// One floor pose per tile for breach props, set sideways off the floor centre and facing
        /// away from the nearest entrance.
        /// </summary>
        private static void AddFloorCandidate(InteriorPlacementRequest request,
            Tile tile,
            IReadOnlyList<Vector3> entrances,
            bool hasReviewHint,
            InteriorPlacementReviewHint reviewHint,
            bool importantRoomMismatch,
            bool strict,
            string tier,
            RejectSummary rejects,
            List<Candidate> result)
        {
            Bounds bounds = tile.Bounds;
            Vector3 center = TileFloorPlane.ResolveFloorPoint(tile, bounds.center);
            Vector3 nearestEntrance = InteriorAnchorService.GetNearestEntrancePoint(entrances, center);
            // The inward direction points from the nearest entrance toward the tile centre.
            Vector3 inward = center - nearestEntrance;
            inward.y = 0f;
            if (inward.sqrMagnitude < 0.001f)
            {
                // A tile centred on its entrance has no usable inward direction, so the tile's
                // forward axis is used.
                inward = tile.transform != null ? tile.transform.forward : Vector3.forward;
            }

            inward.y = 0f;
            inward.Normalize();

            // Even variants go to one side and odd variants to the other, so paired props do not
            // stack on one spot.
            float side = request.VariantIndex % 2 == 0 ? -1f : 1f;
            Vector3 sideways = Vector3.Cross(Vector3.up, inward).normalized * side;
            // The side offset is 35% of the smaller horizontal extent, clamped to 0.8–2.2 m;
            // extents of 4 and 6 give 1.4 m, and an extent of 1.5 gives 0.8 m.
            Vector3 floorPoint = center + sideways * Mathf.Clamp(Mathf.Min(bounds.extents.x, bounds.extents.z) * 0.35f,
                0.8f, 2.2f);
            floorPoint = ClampToBounds(bounds, floorPoint, inset: 0.65f);
            // The floor is resolved again from 1 m above the shifted point, because the offset and
            // clamp may move it over a different floor height.
            floorPoint = TileFloorPlane.ResolveFloorPoint(tile, floorPoint + Vector3.up * 1f);
            Quaternion rotation = BuildFixtureRotation(request, inward);
            Vector3 fixtureFront = GetFixtureWorldFront(request, rotation, inward);
            // A zero wall normal in the pose marks it as a floor candidate with no backing wall.
            Vector3 floorTarget = floorPoint + fixtureFront * Mathf.Max(0.75f, request.Footprint.FrontClearance)
                                             + Vector3.up * request.Footprint.InteractionHeight;
            TryAddCandidate(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch, floorPoint,
                rotation, Vector3.zero, floorTarget, "floor", tier, strict, rejects, result);
        }

        /// <summary>
        /// Rotates the fixture so its footprint's local front points along the flattened world
        /// front with world up kept up. If LocalFront is +X and the world front is +Z, the result
        /// is a −90° yaw, which carries +X onto +Z.
        /// </summary>
        private static Quaternion BuildFixtureRotation(InteriorPlacementRequest request, Vector3 worldFront)
        {
            Vector3 safeWorldFront = SafeHorizontalAxis(worldFront, Vector3.forward);
            Vector3 localFront = SafeHorizontalAxis(request.Footprint.LocalFront, Vector3.forward);
            Vector3 localUp = SafeAxis(request.Footprint.LocalUp, Vector3.up);
            // LookRotation needs non-parallel forward and up vectors, so a local up nearly
            // parallel to the local front is replaced by world up.
            if (Mathf.Abs(Vector3.Dot(localFront, localUp)) > 0.98f)
            {
                localUp = Vector3.up;
            }

            return Quaternion.LookRotation(safeWorldFront, Vector3.up) * Quaternion.Inverse(Quaternion.LookRotation(localFront, localUp));
        }

        private static Vector3 GetFixtureWorldFront(InteriorPlacementRequest request, Quaternion rotation, Vector3 fallback)
        {
            // Derived from the built rotation, so the reported front matches what the rotation
            // actually does to the model's local front.
            return SafeHorizontalAxis(rotation * request.Footprint.LocalFront, fallback);
        }

        /// <summary>
        /// Flattens to horizontal; a vector shorter than 0.001 after flattening is replaced by the
        /// flattened fallback, and then by world forward.
        /// </summary>
        private static Vector3 SafeHorizontalAxis(Vector3 value, Vector3 fallback)
        {
            value.y = 0f;
            if (value.sqrMagnitude >= 0.000001f)
            {
                return value.normalized;
            }

            fallback.y = 0f;
            return fallback.sqrMagnitude >= 0.000001f ? fallback.normalized : Vector3.forward;
        }

        /// <summary>
        /// Like SafeHorizontalAxis but keeps the vertical component; used for the footprint's local
        /// up.
        /// </summary>
        private static Vector3 SafeAxis(Vector3 value, Vector3 fallback)
        {
            if (value.sqrMagnitude >= 0.000001f)
            {
                return value.normalized;
            }

            return fallback.sqrMagnitude >= 0.000001f ? fallback.normalized : Vector3.up;
        }

        /// <summary>
        /// Applies the separation rule and cheap validation, then scores the pose and adds it to
        /// the list. Failures on strict tiers outside the ladder are not recorded. Separation
        /// shortfalls on soft tiers become a score penalty instead of a rejection.
        /// </summary>
        private static void TryAddCandidate(InteriorPlacementRequest request,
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
            RejectSummary rejects,
            List<Candidate> result)
        {
            float separationPenalty = 0f;
            // A minimum of 0 or less turns the separation rule off.
            if (request.MinSeparationFromOtherFixturesMeters > 0f)
            {
                float nearestOtherFixture = FixtureReservationRegistry.GetNearestReservationCenterDistance(position);
                // A negative nearest distance is not treated as a conflict, so the rule only acts
                // on a measured distance below the minimum.
                if (nearestOtherFixture >= 0f && nearestOtherFixture < request.MinSeparationFromOtherFixturesMeters)
                {
                    // Strict tiers and requests that demand separation reject the pose outright.
                    if (strict || request.RequireFixtureSeparation)
                    {
                        rejects.Record(source, tier, "fixture-separation");
                        if (DetailedRejectLogging)
                        {
                            LogDetailedReject(
                                $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' source={source} tier={tier} reasons=fixture-separation nearest={nearestOtherFixture:0.0} min={request.MinSeparationFromOtherFixturesMeters:0.0}");
                        }

                        return;
                    }

                    // Shortfall in metres; with a minimum of 6 and a nearest fixture at 4, the 2 m
                    // shortfall costs 2 × 45 = 90 points.
                    separationPenalty = request.MinSeparationFromOtherFixturesMeters - nearestOtherFixture;
                    if (DetailedRejectLogging)
                    {
                        LogDetailedReject(
                            $"[ZENRIRIX.InteriorPlacement] PLAN_DEMOTE role={request.Role} tile='{tile.name}' source={source} tier={tier} reasons=fixture-separation nearest={nearestOtherFixture:0.0} penalty={separationPenalty * SeparationShortfallPenaltyPerMeter:0}");
                    }
                }
            }

            bool judgesByFloor = FreeStandingTileRules.UsesSharedEntranceDistance(JudgesByFloor(request));
            bool usedFallback = false;
            // Floor-judged props measure the estimated path distance from the tile to the
            // entrances. Other requests measure from the main entrance anchor to the pose, and
            // usedFallback reports whether that measure fell back.
            float entranceMainDistance = judgesByFloor
                ? InteriorAnchorService.EstimateTileEntrancePathDistance(tile, entrances)
                : InteriorAnchorService.MainEntranceDistance(request.MainEntranceAnchor, position,
                    out usedFallback);
            string fallbackMeasure = judgesByFloor
                ? null
                : FreeStandingTileRules.EntranceMeasure(usedFallback);
            PlacementValidationResult cheapValidation = default;
            Collider wallCollider = null;
            // The trim rung skips cheap validation here; its candidates keep a default validation
            // and a null wall collider until TryPromoteCandidate revalidates them with relaxed
            // minimums.
            if (tier != TrimTier && !PlacementValidator.ValidateCheap(request, tile, position, rotation, wallNormal,
                    interactionPoint, entrances, entranceMainDistance, fallbackMeasure, out cheapValidation, out wallCollider,
                    false))
            {
                // Only relaxed tiers and ladder tiers record cheap failures; a strict tier outside
                // the ladder drops them silently.
                if (!strict || (UsesMainframeLadder(request) && MainframePlacementPolicy.IsMainframeTier(tier)))
                {
                    rejects.Record(source, tier, cheapValidation.PrimaryFailureName());
                    if (DetailedRejectLogging)
                    {
                        LogDetailedReject(
                            $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' source={source} tier={tier} pos={position:F2} reasons={InteriorProbeExporter.FormatReasons(cheapValidation.Reasons)}");
                    }
                }

                return;
            }

            // The entrance distance feeds the score as its base term; TryPromoteCandidate later
            // swaps it for the expensive validation's distance.
            float score = ScoreCandidate(request, tile, hasReviewHint, reviewHint, importantRoomMismatch,
                position, rotation, entranceMainDistance, source, strict) - separationPenalty * SeparationShortfallPenaltyPerMeter;
            Vector3 forward = GetFixtureWorldFront(request, rotation, wallNormal);
            // The pose stores the penalised score and the entrance distance, which promotion
            // subtracts back out.
            var pose = new PlacementPose(position, rotation, wallNormal, interactionPoint, tile, source, score,
                entranceMainDistance, forward);
            result.Add(new Candidate(pose, score, tier, cheapValidation, wallCollider));
        }

        private static bool TrySelectFinalCandidate(InteriorPlacementRequest request,
            List<Candidate> candidates,
            IReadOnlyList<Vector3> entrances,
            RejectSummary rejects,
            out Candidate best)
        {
            best = default;
            // A scratch exists only when a doorway approach path is required, and it is shared
            // across every candidate of this tier run.
            PlacementValidator.ApproachScratch scratch = request.RequireDoorwayApproachPath
                ? new PlacementValidator.ApproachScratch()
                : null;
            for (int i = 0; i < candidates.Count; i++)
            {
                // The list is sorted best first, so the first candidate to pass promotion wins and
                // the rest are not validated.
                if (TryPromoteCandidate(request, candidates[i], entrances, rejects, scratch, out best))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Budgeted counterpart of TrySelectFinalCandidate; it may yield after each rejected
        /// candidate and calls onSelected at most once.
        /// </summary>
        private static IEnumerator TrySelectFinalCandidateBudgeted(InteriorPlacementRequest request,
            List<Candidate> candidates,
            IReadOnlyList<Vector3> entrances,
            RejectSummary rejects,
            Action<Candidate> onSelected,
            Func<bool> shouldYield)
        {
            PlacementValidator.ApproachScratch scratch = request.RequireDoorwayApproachPath
                ? new PlacementValidator.ApproachScratch()
                : null;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (TryPromoteCandidate(request, candidates[i], entrances, rejects, scratch,
                        out Candidate promoted))
                {
                    onSelected?.Invoke(promoted);
                    yield break;
                }

                if (shouldYield != null && shouldYield())
                {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Runs the late checks on one sorted candidate: a cheap recheck for trim or recheck runs,
        /// the alcove pose check, expensive validation and decoration parking. On success it
        /// returns a copy whose score uses the expensive entrance distance. A false result has
        /// already recorded the rejection.
        /// </summary>
        private static bool TryPromoteCandidate(InteriorPlacementRequest request,
            Candidate candidate,
            IReadOnlyList<Vector3> entrances,
            RejectSummary rejects,
            PlacementValidator.ApproachScratch scratch,
            out Candidate promoted,
            bool recheck = false)
        {
            promoted = default;
            PlacementPose pose = candidate.Pose;
            PlacementValidationResult cheapValidation = candidate.Validation;
            Collider wallCollider = candidate.WallCollider;
            // Trim candidates were never cheap-validated, so they are validated here with relaxed
            // minimums.
            bool relaxedMinimums = candidate.FallbackTier == TrimTier;
            // The stored entrance distance is passed through and the fallback measure is null, so
            // the recheck does not re-measure the entrance distance.
            if ((relaxedMinimums || recheck) && !PlacementValidator.ValidateCheap(request, pose.Tile, pose.Position,
                    pose.Rotation, pose.WallNormal, pose.InteractionPoint, entrances, pose.EntrancePathDistance,
                    null, out cheapValidation, out wallCollider, relaxedMinimums))
            {
                rejects.Record(pose.Source, candidate.FallbackTier, cheapValidation.PrimaryFailureName());
                return false;
            }

            if (candidate.FallbackTier == AlcoveTier)
            {
                // The alcove rung also checks the finished pose against the request, beyond the
                // tile-level check done while building.
                string alcoveRejection = PlacementValidator.AlcoveRejection(request, pose);
                if (alcoveRejection != null)
                {
                    RecordTileReject(request, pose.Tile, pose.Source, AlcoveTier, alcoveRejection,
                        rejects);
                    return false;
                }
            }

            // Expensive validation supplies the entrance distance used in the final score, the
            // doorway approach and the player route.
            if (!PlacementValidator.ValidateExpensive(request, pose.Tile, pose.Position, pose.Rotation,
                    pose.InteractionPoint, entrances, out float entranceShowingDistance, out PlacementValidationResult
                    expensiveValidation, scratch, out PlacementValidator.DoorwayApproachResult approach,
                    out PlayerRouteResult route))
            {
                rejects.Record(pose.Source, candidate.FallbackTier, expensiveValidation.PrimaryFailureName());
                if (DetailedRejectLogging)
                {
                    LogDetailedReject(
                        $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{pose.TileName}' source={pose.Source} tier={candidate.FallbackTier} stage=expensive pos={pose.Position:F2} reasons={InteriorProbeExporter.FormatReasons(expensiveValidation.Reasons)}");
                }

                return false;
            }

            // A valid candidate that the scratch marks as decoration is parked instead of
            // accepted; the post-loop recheck promotes it if nothing else is selected.
            if (!recheck && scratch != null && CanTryCctvFallbacks(request)
                 && scratch.CoversDecoration(pose, request.Footprint, wallCollider, relaxedMinimums))
            {
                rejects.Decorated ??= (request, candidate);
                return false;
            }

            // The score swaps the cheap entrance distance for the expensive one: 500 − 40 + 55 =
            // 515. The list is not re-sorted, so this score only travels into the plan and the
            // log.
            float finalScore = candidate.Score - pose.EntrancePathDistance + entranceShowingDistance;
            var finalPose = new PlacementPose(pose.Position, pose.Rotation, pose.WallNormal, pose.InteractionPoint,
                pose.Tile, pose.Source, finalScore, entranceShowingDistance, pose.Forward);
            // The doorway approach is stored only on the mainframe ladder, where
            // LogMainframeSafety reports it; other roles keep a default approach.
            promoted = new Candidate(finalPose, finalScore, candidate.FallbackTier, cheapValidation, wallCollider,
                expensiveValidation, UsesMainframeLadder(request) ? approach : default, route);
            return true;
        }

        private static IReadOnlyList<string> MergeReasons(IReadOnlyList<string> cheapReasons, IReadOnlyList<string> expensiveReasons)
        {
            // Capacity is the sum of both counts, with a null list counting as zero.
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

        /// <summary>
        /// Sums a base score from entrance distance, depth, entrance hops, dead-end status and the
        /// main-path flag, minus doorways, then adds role, source, tier, preferred tile and review
        /// terms. Higher is better. Example: path 30, depth 2, 4 hops, one doorway, off main path,
        /// raycast-wall, strict, no role term → 30 + 260 + 72 + 95 − 30 + 90 = 517.
        /// </summary>
        private static float ScoreCandidate(InteriorPlacementRequest request,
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
            float area = InteriorAnchorService.GetTileArea(tile);
            float depth = InteriorAnchorService.GetTileDepth(tile);
            int doorways = tile.UsedDoorways?.Count ?? 0;
            // Despite its name, the flag is true when the tile has placement data that is off the
            // main path; a tile without placement data counts as false.
            bool onMainPath = tile.Placement != null && !tile.Placement.IsOnMainPath;
            Dungeon currentDungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            // Hops are -1 without a current dungeon, and zero or negative hops add nothing.
            int entranceHops = currentDungeon != null ? InteriorSurvey.GetEntranceHops(currentDungeon, tile, null) : -1;
            // Capped at 12 hops, so the term is at most 216; 5 hops give 90.
            float entranceSeparationScore = entranceHops > 0 ? Mathf.Min(12, entranceHops) * 18f : 0f;
            // Dead-end rooms earn 180 only when the request prefers them and the survey can check
            // the dungeon.
            float deadEndScore = request.PreferDeadEndRoom && currentDungeon != null
                                                            && InteriorSurvey.IsDeadEndRoom(currentDungeon, tile, null)
                ? 180f
                : 0f;
            float score = path
                          + depth * DepthScoreWeight
                          + entranceSeparationScore
                          + deadEndScore
                          + (onMainPath ? 95f : 0f)
                          - doorways * DoorwayScorePenalty;
            // Non-room tiles lose 450 when hallways are disallowed and 110 otherwise, whenever the
            // floor-judging rules allow the term.
            if (FreeStandingTileRules.AppliesNonRoomScoreTerm(JudgesByFloor(request)) && !TileRoomClassifierRuntime.IsRoom(tile, false))
            {
                score -= request.DisallowHallway ? NonRoomRelaxedScorePenalty : HallwayLikeScorePenalty;
            }

            switch (request.Role)
            {
                case InteriorPlacementRole.MainframeStandingBackToWall:
                    // Peaks at 70 for an 85 m² tile; see SmallerSideRoomScore.
                    score += SmallerSideRoomScore(area);
                    score += onMainPath ? 125f : -40f;
                    break;
                case InteriorPlacementRole.LargeFloorFixtureBackToWall:
                    score += SmallerSideRoomScore(area) * 0.7f;
                    score += onMainPath ? 210f : -90f;
                    score += depth * 85f;
                    break;
                case InteriorPlacementRole.AlarmWallMounted:
                    score += 60f;
                    // A flat 60 plus area capped at 160 m², so alarms gain at most 88.8.
                    score += Mathf.Min(area, 160f) * 0.18f;
                    break;
                case InteriorPlacementRole.VaultWallOrFloorSafe:
                    score += SmallerSideRoomScore(area) * 0.55f;
                    // Each higher variant loses 1.5 points, so later safes tie-break toward other
                    // rooms.
                    score -= request.VariantIndex * 1.5f;
                    break;
                case InteriorPlacementRole.SupportCoverageCamera:
                    if (request.PreferredTarget.HasValue)
                    {
                        // Cameras lose 0.8 point per metre from the preferred target; 10 m away
                        // costs 8.
                        score -= Vector3.Distance(position, request.PreferredTarget.Value) * 0.8f;
                    }

                    break;
            }

            // Real surfaces beat bounds-derived poses by 90 points.
            if (source == "raycast-wall")
            {
                score += 90f;
            }

            // Non-strict candidates lose 140, so a strict pose wins when a list holds both.
            if (!strict)
            {
                score -= 140f;
            }

            // A preferred tile earns 180 even when it is not forced.
            if (request.PreferredTile != null && tile == request.PreferredTile)
            {
                score += 180f;
            }

            if (UsesImportantRoomHints(request) && hasReviewHint)
            {
                score += ReviewHintScore(request, reviewHint);
            }

            if (importantRoomMismatch)
            {
                score -= ImportantRoomMismatchRelaxedPenalty;
            }

            return score;
        }

        /// <summary>
        /// True when any non-excluded tile carries a review hint suitable for this request; always
        /// false for requests that do not use important-room hints.
        /// </summary>
        private static bool HasReviewedImportantRooms(Dungeon dungeon, InteriorPlacementRequest request)
        {
            if (dungeon?.AllTiles == null || !UsesImportantRoomHints(request))
            {
                return false;
            }

            for (int t = 0; t < dungeon.AllTiles.Count; t++)
            {
                Tile tile = dungeon.AllTiles[t];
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

        /// <summary>
        /// Records only on the alcove rung and on ladder tiers; every other tier drops these
        /// tile-level rejects without counting them.
        /// </summary>
        private static void RecordTileReject(InteriorPlacementRequest request,
            Tile tile,
            string source,
            string tier,
            string reason,
            RejectSummary rejects)
        {
            if (tier != AlcoveTier && (!UsesMainframeLadder(request) || !MainframePlacementPolicy.IsMainframeTier(tier)))
            {
                return;
            }

            rejects.Record(source, tier, reason);
            if (DetailedRejectLogging)
            {
                LogDetailedReject(
                    $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' source={source} tier={tier} reasons={reason}");
            }
        }

        /// <summary>
        /// Logs the promoted mainframe pose's wall, approach doorway, navmesh path and player route
        /// as one PLAN_SAFE line, and does nothing outside the mainframe ladder.
        /// </summary>
        private static void LogMainframeSafety(InteriorPlacementRequest request, Candidate best)
        {
            if (!UsesMainframeLadder(request))
            {
                return;
            }

            Tile tile = best.Pose.Tile;
            Collider wall = best.WallCollider;
            Doorway doorway = best.Approach.Doorway;
            Vector3 openApproach = default;
            float inwardDot = 0f;
            if (doorway != null)
            {
                // The doorway's negative forward, flattened, is taken as the inward direction; the
                // sample point sits 1 m along it from the doorway.
                Vector3 inward = (-doorway.transform.forward);
                inward.y = 0f;
                inward.Normalize();
                openApproach = doorway.transform.position + inward * DoorwaySampleInwardMeters;
                if (tile != null)
                {
                    Bounds bounds = tile.Bounds;
                    Vector3 tileCenter = bounds.center - doorway.transform.position;
                    tileCenter.y = 0f;
                    // Positive when the tile centre lies on the inward side of the doorway,
                    // negative when the doorway faces away from the tile.
                    inwardDot = Vector3.Dot(inward, tileCenter.normalized);
                }
            }

            // Missing wall or doorway data logs as "none" with empty bounds; the route description
            // is appended last.
            string context = string.Format("tile='{0}' usedDoorways={1} wall='{2}' wallBounds={3} doorway='{4}' " +
                                           "pathStatus={5} pathLength={6:0.00} straightLineDistance={7:0.00} pathCorners={8} tier={9} ",
                    best.Pose.TileName,
                    tile != null && tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0,
                    wall != null ? wall.name : "none",
                    wall != null ? wall.bounds : new Bounds(),
                    doorway != null ? doorway.name : "none",
                    best.Approach.Status,
                    best.Approach.Length,
                    best.Approach.StraightLineDistance,
                    best.Approach.CornerCount,
                    best.FallbackTier) +
                          string.Format("inwardDot={0:0.000} doorwayInward={1:0.00} doorwaySampleRadius={2:0.00} " +
                                        "doorwayStart=({3:0.000},{4:0.000},{5:0.000}) ",
                              inwardDot, DoorwaySampleInwardMeters,
                              DoorwaySampleRadiusMeters,
                              openApproach.x, openApproach.y, openApproach.z) +
                          string.Format("pathStart=({0:0.000},{1:0.000},{2:0.000}) pathTarget=({3:0.000},{4:0.000},{5:0.000}) ",
                              best.Approach.StartOnNavMesh.x, best.Approach.StartOnNavMesh.y, best.Approach.StartOnNavMesh.z,
                              best.Approach.TargetOnNavMesh.x, best.Approach.TargetOnNavMesh.y, best.Approach.TargetOnNavMesh.z) +
                          best.Route.Describe();
            CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.InteriorPlacement] PLAN_SAFE {context}");
        }

        private static void LogPlanOk(InteriorPlacementRequest request, InteriorPlacementProfile profile, Candidate best,
            IReadOnlyList<string> reasons)
        {
            CoreDiagnostics.Log?.LogInfo(
                $"[ZENRIRIX.InteriorPlacement] PLAN_OK profile='{profile.ProfileKey}' role={request.Role} tile='{best.Pose.TileName}' source={best.Pose.Source} tier={best.FallbackTier} score={best.Pose.Score:0.0} pos=({best.Pose.Position.x:0.00},{best.Pose.Position.y:0.00},{best.Pose.Position.z:0.00}) yaw={best.Pose.Rotation.eulerAngles.y:0.0} reasons={InteriorProbeExporter.FormatReasons(reasons)}");
        }

        private static void LogPlanFail(InteriorPlacementRequest request, InteriorPlacementProfile profile,
            RejectSummary rejects)
        {
            // no-player-route is reported only when the request needs a route and at least one
            // candidate failed with that reason; otherwise the generic reason is used.
            string reason = request.RequirePlayerRoute && rejects.Has("no-player-route")
                ? "no-player-route"
                : "no-valid-candidates";
            CoreDiagnostics.Log?.LogWarning(
                $"[ZENRIRIX.InteriorPlacement] PLAN_FAIL role={request.Role} profile='{profile.ProfileKey}' reason={reason} {rejects.Format()}");
        }

        private static bool UsesImportantRoomHints(InteriorPlacementRequest request)
        {
            // Mainframe and vault roles use review hints even without explicit preference flags.
            return request != null && (request.PreferImportantRoom
                || request.RequireImportantRoomWhenReviewed
                || request.Role == InteriorPlacementRole.MainframeStandingBackToWall
                || request.Role == InteriorPlacementRole.VaultWallOrFloorSafe);
        }

        private static bool IsAppropriateImportantRoomHint(InteriorPlacementRequest request,
            InteriorPlacementReviewHint hint)
        {
            // A role-specific reject disqualifies the hint before any positive flag is considered.
            if (HasRoleSpecificReject(request, hint))
            {
                return false;
            }

            switch (request.Role)
            {
                case InteriorPlacementRole.MainframeStandingBackToWall:
                    return hint.MainframeCandidate || hint.ImportantRoom;
                case InteriorPlacementRole.VaultWallOrFloorSafe:
                    return hint.CompanyStashCandidate || hint.ImportantRoom;
                default:
                    // Other roles accept only an important-room hint, and only when they prefer or
                    // require one.
                    return (request.PreferImportantRoom || request.RequireImportantRoomWhenReviewed)
                           && hint.ImportantRoom;
            }
        }

        private static bool HasObjectiveSafetyReject(InteriorPlacementRequest request,
            InteriorPlacementReviewHint hint)
        {
            // Any skybox or furniture reject, any role-specific reject, or at least two hard
            // rejects; a single hard reject only lowers the score.
            return hint.SkyboxRejectCount > 0
                   || hint.FurnitureRejectCount > 0
                   || HasRoleSpecificReject(request, hint)
                   || hint.HardRejectCount >= 2;
        }

        private static bool HasRoleSpecificReject(InteriorPlacementRequest request,
            InteriorPlacementReviewHint hint)
        {
            if (request == null)
            {
                return false;
            }

            switch (request.Role)
            {
                case InteriorPlacementRole.MainframeStandingBackToWall:
                    return hint.MainframeRejectCount > 0;
                case InteriorPlacementRole.VaultWallOrFloorSafe:
                    return hint.CompanyStashRejectCount > 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Adds 220 for a suitable hint or 120 for an unsuitable important room, plus clamped
        /// objective and positive terms, minus clamped reject terms, within −260…480. Example:
        /// suitable, objective 50, 3 positives, 1 hard reject → 220 + 50 + 54 − 55 = 269.
        /// </summary>
        private static float ReviewHintScore(InteriorPlacementRequest request, InteriorPlacementReviewHint hint)
        {
            float score = 0f;
            if (IsAppropriateImportantRoomHint(request, hint))
            {
                score += 220f;
            }
            else if (hint.ImportantRoom)
            {
                score += 120f;
            }

            score += Mathf.Clamp(hint.ObjectiveScore, -100f, 160f);
            score += Mathf.Clamp(hint.PositiveCount, 0, 8) * 18f;
            score -= Mathf.Clamp(hint.HardRejectCount, 0, 4) * 55f;
            score -= Mathf.Clamp(hint.SkyboxRejectCount + hint.FurnitureRejectCount, 0, 4) * 75f;
            if (request != null)
            {
                switch (request.Role)
                {
                    case InteriorPlacementRole.MainframeStandingBackToWall:
                        // Role-specific rejects cost 140 each, up to four.
                        score -= Mathf.Clamp(hint.MainframeRejectCount, 0, 4) * 140f;
                        break;
                    case InteriorPlacementRole.VaultWallOrFloorSafe:
                        score -= Mathf.Clamp(hint.CompanyStashRejectCount, 0, 4) * 140f;
                        break;
                }
            }

            return Mathf.Clamp(score, -260f, 480f);
        }

        /// <summary>
        /// Combines the anchor service's exclusion with the request's single ExcludedTile and its
        /// ExcludedTiles collection; a null request or tile is never excluded.
        /// </summary>
        private static bool IsExcludedTile(InteriorPlacementRequest request, Tile tile)
        {
            if (request == null || tile == null)
            {
                return false;
            }

            if (InteriorAnchorService.IsTileExcludedFromPlacement(tile))
            {
                return true;
            }

            if (request.ExcludedTile != null && tile == request.ExcludedTile)
            {
                return true;
            }

            IReadOnlyCollection<Tile> excluded = request.ExcludedTiles;
            if (excluded == null || excluded.Count == 0)
            {
                return false;
            }

            foreach (Tile candidate in excluded)
            {
                if (candidate != null && tile == candidate)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Peaks at 70 for an 85 m² tile and drops 0.45 per square metre away from it: 45 m² gives
        /// 52, and 240 m² gives about 0.25.
        /// </summary>
        private static float SmallerSideRoomScore(float area)
        {
            return 70f - Mathf.Abs(area - 85f) * 0.45f;
        }

        /// <summary>
        /// Synthesises a wall pose on the bounds face that the direction mostly points at, 0.65 m
        /// inside that face, facing back into the tile. The minor direction component shifts it
        /// sideways by 42% of the other extent, clamped to the margin. A +X direction with
        /// extents.x 5 gives x = centre + 4.35 and normal (−1, 0, 0).
        /// </summary>
        private static Vector3 ResolveBoundsWallPose(Tile tile, Vector3 direction, float floorY,
            InteriorPlacementRequest request, out Vector3 normal)
        {
            Bounds bounds = tile.Bounds;
            Vector3 dir = direction;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f)
            {
                dir = Vector3.forward;
            }

            dir.Normalize();
            Vector3 center = bounds.center;
            float margin = 0.65f;
            // Ties go to the x face, so an exact diagonal such as (0.7, 0, 0.7) lands on the x
            // face.
            if (Mathf.Abs(dir.x) >= Mathf.Abs(dir.z))
            {
                float sign = Mathf.Sign(dir.x);
                float z = Mathf.Clamp(center.z + dir.z * bounds.extents.z * 0.42f, bounds.min.z + margin,
                    bounds.max.z - margin);
                // Max with 0.25 keeps the pose at least 0.25 m off centre on tiles narrower than
                // the margin.
                Vector3 basePosition = new Vector3(center.x + sign * Mathf.Max(0.25f, bounds.extents.x - margin), floorY,
                    z);
                normal = new Vector3(-sign, 0f, 0f);
                if (IsWallMountedRole(request.Role))
                {
                    basePosition.y += Mathf.Max(0f, request.Footprint.BottomOffset);
                }

                return basePosition;
            }
            else
            {
                float sign = Mathf.Sign(dir.z);
                float xAligned = Mathf.Clamp(center.x + dir.x * bounds.extents.x * 0.42f, bounds.min.x + margin,
                    bounds.max.x - margin);
                Vector3 basePosition = new Vector3(xAligned, floorY,
                    center.z + sign * Mathf.Max(0.25f, bounds.extents.z - margin));
                normal = new Vector3(0f, 0f, -sign);
                if (IsWallMountedRole(request.Role))
                {
                    basePosition.y += Mathf.Max(0f, request.Footprint.BottomOffset);
                }

                return basePosition;
            }
        }

        /// <summary>
        /// Returns the tile's four axes followed by four diagonals, cyclically shifted by the
        /// variant. The diagonals are not normalised; callers normalise them.
        /// </summary>
        private static Vector3[] WallDirections(Tile tile, int variant)
        {
            Vector3 forward = tile != null && tile.transform != null ? tile.transform.forward : Vector3.forward;
            Vector3 right = tile != null && tile.transform != null ? tile.transform.right : Vector3.right;
            var dirs = new[] { forward, right, -forward, -right, forward + right, forward - right, -forward + right, -forward - right };
            // The double modulo keeps negative variants in range: −1 becomes 7, and 10 becomes 2.
            int rotation = (variant % dirs.Length + dirs.Length) % dirs.Length;
            if (rotation == 0)
            {
                return dirs;
            }

            var rotated = new Vector3[dirs.Length];
            for (int i = 0; i < dirs.Length; i++)
            {
                rotated[i] = dirs[(i + rotation) % dirs.Length];
            }

            return rotated;
        }

        /// <summary>
        /// Square-metre minimums per role; strict tiers use the larger value. Free-standing props
        /// use 30 on both tiers.
        /// </summary>
        internal static float MinAreaForRole(InteriorPlacementRole role, bool strict)
        {
            switch (role)
            {
                case InteriorPlacementRole.MainframeStandingBackToWall:
                    return strict ? 50f : 30f;
                case InteriorPlacementRole.LargeFloorFixtureBackToWall:
                    return strict ? 58f : 36f;
                case InteriorPlacementRole.AlarmWallMounted:
                    return strict ? 30f : 18f;
                case InteriorPlacementRole.VaultWallOrFloorSafe:
                    return strict ? 34f : 18f;
                case InteriorPlacementRole.BreachRoomProp:
                    return strict ? 44f : 24f;
                case InteriorPlacementRole.FreeStandingFloorProp:
                    return 30f;
                default:
                    return strict ? 20f : 12f;
            }
        }

        private static float MinAreaForRequest(InteriorPlacementRequest request, bool strict)
        {
            // Any positive request value overrides the role defaults on both strict and relaxed
            // tiers.
            return request.MinTileAreaSquareMeters <= 0f
                ? MinAreaForRole(request.Role, strict)
                : request.MinTileAreaSquareMeters;
        }

        /// <summary>
        /// Height above the floor for the fallback wall probe; it does not set the final pose
        /// height.
        /// </summary>
        private static float MountHeightForRole(InteriorPlacementRole role)
        {
            switch (role)
            {
                case InteriorPlacementRole.AlarmWallMounted:
                    return 1.25f;
                case InteriorPlacementRole.GenericWallFixture:
                    return 1.35f;
                case InteriorPlacementRole.SupportCoverageCamera:
                    return 2.2f;
                default:
                    return 1f;
            }
        }

        private static bool IsWallMountedRole(InteriorPlacementRole role)
        {
            return role == InteriorPlacementRole.AlarmWallMounted || role == InteriorPlacementRole.GenericWallFixture;
        }

        private static int ResolveCollisionMask()
        {
            // Uses the game's round mask when it exists; otherwise the "Room" layer alone, or all
            // layers when that layer is not defined.
            StartOfRound sor = StartOfRound.Instance;
            if (sor != null)
            {
                return sor.collidersAndRoomMaskAndDefault;
            }

            int roomLayer = LayerMask.NameToLayer("Room");
            return roomLayer < 0 ? Physics.AllLayers : 1 << roomLayer;
        }

        private static bool DetailedRejectLogging => CoreDiagnostics.DetailedPlacementRejectLogging;

        private static void LogDetailedReject(string message)
        {
            CoreDiagnostics.Log?.LogDebug(message);
        }

        /// <summary>
        /// Clamps x and z only; the height is left for the caller to set.
        /// </summary>
        private static Vector3 ClampToBounds(Bounds bounds, Vector3 position, float inset)
        {
            position.x = Mathf.Clamp(position.x, bounds.min.x + inset, bounds.max.x - inset);
            position.z = Mathf.Clamp(position.z, bounds.min.z + inset, bounds.max.z - inset);
            return position;
        }

        /// <summary>
        /// Sorts by descending score, then ordinal tile name, then ordinal source, so the order
        /// does not depend on the order tiles were visited.
        /// </summary>
        private static int CompareCandidates(Candidate a, Candidate b)
        {
            int score = b.Score.CompareTo(a.Score);
            if (score != 0)
            {
                return score;
            }

            score = string.CompareOrdinal(a.Pose.TileName, b.Pose.TileName);
            return score != 0 ? score : string.CompareOrdinal(a.Pose.Source, b.Pose.Source);
        }

        internal static bool JudgesByFloor(InteriorPlacementRequest request)
        {
            return FreeStandingTileRules.JudgesByFloor(request.Role, request.JudgeTileByFloor);
        }

        /// <summary>
        /// Drops memoised fits and kept grids, and advances the counter that budgeted builds
        /// compare against.
        /// </summary>
        private static void ResetFreeStandingRunState()
        {
            FreeStandingFits.Clear();
            FreeStandingKeptGrids.Clear();
            FreeStandingResetCount++;
        }

        /// <summary>
        /// Same lookup as the inline null-conditional chains elsewhere, but written with explicit
        /// comparisons, which use Unity's equality for Unity objects.
        /// </summary>
        private static Dungeon CurrentDungeon()
        {
            RoundManager roundManager = RoundManager.Instance;
            if (roundManager == null || roundManager.dungeonGenerator == null
                                     || roundManager.dungeonGenerator.Generator == null)
            {
                return null;
            }

            Dungeon dungeon = roundManager.dungeonGenerator.Generator.CurrentDungeon;
            // The explicit comparison turns a destroyed dungeon object into a plain null for the
            // callers.
            return dungeon != null ? dungeon : null;
        }

        /// <summary>
        /// Stops a budgeted build whose dungeon was replaced or reset while it was running,
        /// and reports failure to the caller.
        /// </summary>
        private static bool StopsBudgetedBuild(InteriorPlacementRequest request, Dungeon dungeon, int resetCount,
            Action<bool, InteriorPlacementPlan> onComplete)
        {
            // Only free-standing props and architecturally backed requests can be stopped; other
            // budgeted builds run to completion even if the dungeon changes.
            if (request.Role != InteriorPlacementRole.FreeStandingFloorProp && !request.RequireArchitecturalBacking)
            {
                return false;
            }

            // Null means the build may continue; a reason means the dungeon was replaced or a
            // reset ran, compared against the values captured at the start.
            string reason = FreeStandingTileRules.ResumeStopReason(dungeon, CurrentDungeon(), resetCount,
                FreeStandingResetCount);
            if (reason == null)
            {
                return false;
            }

            CoreDiagnostics.Log?.LogInfo(
                $"[ZENRIRIX.InteriorPlacement] PLAN_STOP role={request.Role} reason={reason}");
            onComplete?.Invoke(false, null);
            return true;
        }

        /// <summary>
        /// Copies a free-standing request with fixed rules: no wall contact, wall patch or body
        /// clearance; a reachable interaction point and a doorway approach are required; hallways
        /// and the entrance room are refused. The caller's object is left unchanged.
        /// </summary>
        private static InteriorPlacementRequest PrepareFreeStandingRequest(InteriorPlacementRequest request)
        {
            if (request == null || request.Role != InteriorPlacementRole.FreeStandingFloorProp)
            {
                return request;
            }

            // Memos from the previous request are dropped here; TryGetFreeStandingFit also checks
            // the request reference before reusing one.
            FreeStandingFits.Clear();
            InteriorPlacementRequest prepared = request.Copy();
            prepared.RequireWallContact = false;
            prepared.RequireStructuralWallPatch = false;
            prepared.RequireBodyClearance = false;
            prepared.RequireReachableInteractionPoint = true;
            prepared.RequireDoorwayApproachPath = true;
            prepared.DisallowHallway = true;
            prepared.AllowEntranceRoom = false;
            return prepared;
        }

        private static void ResolveMainEntranceTiles(InteriorPlacementRequest request, Dungeon dungeon)
        {
            // Builds parallel tile and box lists, skipping null tiles, so the indices returned by
            // the rule map back to tiles through the same list positions.
            int count = dungeon.AllTiles.Count;
            var tiles = new List<Tile>(count);
            var boxes = new List<TileBox>(count);
            for (int i = 0; i < count; i++)
            {
                Tile tile = dungeon.AllTiles[i];
                if (tile == null)
                {
                    continue;
                }

                Bounds bounds = tile.Bounds;
                Vector3 min = bounds.min;
                Vector3 max = bounds.max;
                tiles.Add(tile);
                boxes.Add(new TileBox(min.x, min.y, min.z, max.x, max.y, max.z));
            }

            Vector3 anchor = request.MainEntranceAnchor;
            var indices = new List<int>(2);
            // The rule returns the indices of the tiles it counts as holding the anchor, and the
            // distance to the nearest box, which is positive infinity when there is none.
            MainEntranceTileRule rule = FreeStandingTileRules.ResolveMainEntranceTiles(anchor.x, anchor.y, anchor.z,
                boxes, indices, out float nearest);
            var mainTiles = new Tile[indices.Count];
            for (int i = 0; i < indices.Count; i++)
            {
                mainTiles[i] = tiles[indices[i]];
            }

            request.MainEntranceTiles = mainTiles;
            if (DetailedRejectLogging)
            {
                var names = new string[mainTiles.Length];
                for (int i = 0; i < mainTiles.Length; i++)
                {
                    names[i] = "'" + mainTiles[i].name + "'";
                }

                // Positive infinity means no tile box was measured, which the log shows as "none".
                string nearestText = float.IsPositiveInfinity(nearest) ? "none" : nearest.ToString("0.00");
                LogDetailedReject(
                    $"[ZENRIRIX.InteriorPlacement] PLAN_ENTRANCE role={request.Role} rule={rule} tiles=[{string.Join(",", names)}] nearest={nearestText} anchor=({anchor.x:0.00},{anchor.y:0.00},{anchor.z:0.00})");
            }
        }

        /// <summary>
        /// Builds live tile facts for the free-standing rules and records the first rejection they
        /// return; true means the tile is dropped.
        /// </summary>
        private static bool RejectFreeStandingTile(InteriorPlacementRequest request, Tile tile, float area,
            IReadOnlyList<Vector3> entrances, bool strict, string tier, RejectSummary rejects)
        {
            var facts = new LiveFreeStandingTile(request, tile, area, entrances, strict);
            string rejection = FreeStandingTileRules.TileRejection(JudgesByFloor(request), ref facts);
            if (rejection == null)
            {
                return false;
            }

            rejects.Record("tile", tier, rejection);
            if (DetailedRejectLogging)
            {
                LogDetailedReject(
                    $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' source=tile tier={tier} reasons={rejection} area={area:0.0}");
            }

            return true;
        }

        /// <summary>
        /// Adds the tile's free-standing candidate. Returns true when the fit was deferred.
        /// </summary>
        private static bool AddFreeStandingCandidate(InteriorPlacementRequest request,
            Tile tile,
            float area,
            IReadOnlyList<Vector3> entrances,
            bool hasReviewHint,
            InteriorPlacementReviewHint reviewHint,
            bool importantRoomMismatch,
            bool strict,
            string tier,
            RejectSummary rejects,
            List<Candidate> result,
            FreeStandingFitPass pass)
        {
            if (!TryGetFreeStandingFit(request, tile, pass == FreeStandingFitPass.Deferrable,
                    out FreeStandingFit fit))
            {
                return true;
            }

            bool judgesByFloor = JudgesByFloor(request);
            var facts = new LiveFreeStandingTile(request, tile, area, entrances, strict);
            // Whether an open-floor patch is needed depends on floor judging and the tile facts;
            // the patch and plain results are computed independently by the fit search.
            bool needsPatch = FreeStandingTileRules.NeedsOpenFloorPatch(judgesByFloor, ref facts);
            if (!(needsPatch ? fit.PatchFound : fit.PlainFound))
            {
                rejects.Record(FreeStandingSource, tier, "no-clear-centre");
                if (DetailedRejectLogging)
                {
                    string diagnostic = judgesByFloor ? fit.Diagnostic.Describe(needsPatch) : string.Empty;
                    LogDetailedReject(
                        $"[ZENRIRIX.InteriorPlacement] PLAN_REJECT role={request.Role} tile='{tile.name}' source={FreeStandingSource} tier={tier} reasons=no-clear-centre ring={request.FreeStandingClearanceRadiusMeters:0.00}{diagnostic}");
                }

                return false;
            }

            Vector3 position = needsPatch ? fit.PatchPosition : fit.PlainPosition;
            Quaternion rotation = BuildFixtureRotation(request, fit.Forward);
            Vector3 fixtureFront = GetFixtureWorldFront(request, rotation, fit.Forward);
            // Unlike wall poses, this target has no minimum distance: a front clearance of 1 m
            // puts it 0.55 m out at interaction height.
            Vector3 floorTarget = position + fixtureFront * (request.Footprint.FrontClearance * 0.55f)
                                           + Vector3.up * request.Footprint.InteractionHeight;
            TryAddCandidate(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch, position,
                rotation, Vector3.zero, floorTarget, FreeStandingSource, tier, strict, rejects, result);
            return false;
        }

        /// <summary>
        /// Uses a memo for the same request object first, then a kept grid for floor-judged
        /// requests, then defers on the budgeted pass, or else builds the grid synchronously. The
        /// returned fit is also memoised for the tile.
        /// </summary>
        private static bool TryGetFreeStandingFit(InteriorPlacementRequest request, Tile tile, bool deferAllowed,
            out FreeStandingFit fit)
        {
            bool memoized = FreeStandingFits.TryGetValue(tile, out fit) && ReferenceEquals(fit.Request, request);
            TileClearanceGrid grid = null;
            bool kept = !memoized && JudgesByFloor(request)
                        && FreeStandingKeptGrids.TryGet(CurrentDungeon(), tile, FreeStandingMinCeiling(request), out grid);
            switch (FreeStandingTileRules.ChooseFitSource(memoized, kept, deferAllowed))
            {
                case FreeStandingFitSource.Memo:
                    return true;
                case FreeStandingFitSource.KeptGrid:
                    fit = StoreFreeStandingFit(request, tile, grid, false);
                    return true;
                case FreeStandingFitSource.Deferred:
                    return false;
                default:
                    // The shared settings object is updated before each synchronous build, because
                    // the kept-grid and memo paths never touch it.
                    FreeStandingGridSettings.MinCeilingMeters = FreeStandingMinCeiling(request);
                    grid = new TileClearanceGrid();
                    IEnumerator build = TileClearanceGrid.Build(tile, FreeStandingGridSettings, false, null, grid);
                    // Drains the whole build in one call; the frame budget in the shared settings
                    // is not consulted here.
                    while (build.MoveNext())
                    {
                    }

                    fit = StoreFreeStandingFit(request, tile, grid, true);
                    return true;
            }
        }

        /// <summary>
        /// Builds the grid with its own settings, a zero frame budget and a stopwatch.
        /// BuildThenComplete yields according to shouldYield, then stores the fit, so the re-walk
        /// finds it memoised.
        /// </summary>
        private static IEnumerator FitFreeStandingDeferred(InteriorPlacementRequest request, Tile tile,
            Func<bool> shouldYield)
        {
            var settings = new TileClearanceGridSettings
            {
                MinCeilingMeters = FreeStandingMinCeiling(request),
                FrameBudgetMilliseconds = 0d
            };
            var grid = new TileClearanceGrid();
            return FreeStandingTileRules.BuildThenComplete(
                TileClearanceGrid.Build(tile, settings, true, new Stopwatch(), grid), shouldYield,
                () => StoreFreeStandingFit(request, tile, grid, true));
        }

        private static FreeStandingFit StoreFreeStandingFit(InteriorPlacementRequest request, Tile tile,
            TileClearanceGrid grid, bool keep)
        {
            // Only floor-judged requests keep grids for reuse; other free-standing fits are
            // memoised per tile only.
            if (keep && JudgesByFloor(request))
            {
                FreeStandingKeptGrids.TryKeep(CurrentDungeon(), tile, FreeStandingMinCeiling(request), grid,
                    grid.CellCount);
            }

            FreeStandingFit fit = FitFromGrid(request, tile, grid);
            // Replaces any earlier memo for the tile, including one built for a different request.
            FreeStandingFits[tile] = fit;
            return fit;
        }

        private static float FreeStandingMinCeiling(InteriorPlacementRequest request)
        {
            // The ceiling must clear the prop's height plus 0.5 m and never drops below 2 m; a 1.2
            // m prop still needs 2 m.
            return Mathf.Max(FreeStandingMinCeilingMeters, request.Footprint.Size.y + FreeStandingHeadroomMeters);
        }

        /// <summary>
        /// Converts a clearance grid into plain and patch positions. The footprint, rotated to face
        /// the nearest doorway, is projected onto the grid axes to get a reach in half-cells, the
        /// clearance ring is added, and FindFits searches the clear-cell mask for seats. An
        /// unusable grid gives a fit with nothing found.
        /// </summary>
        private static FreeStandingFit FitFromGrid(InteriorPlacementRequest request, Tile tile, TileClearanceGrid grid)
        {
            bool judgesByFloor = JudgesByFloor(request);
            bool diagnose = judgesByFloor && DetailedRejectLogging;
            // A grid without cells or without a floor plane cannot seat a prop; it is still
            // described when detailed logging applies to floor-judged requests.
            bool usable = grid.CellCount > 0 && grid.HasFloorPlane;
            FreeStandingFitDiagnostic diagnostic = default;
            if (!usable && !diagnose)
            {
                return new FreeStandingFit(request, default, false, default, false, default, diagnostic);
            }

            Vector3 forward = FreeStandingFacing(tile, grid.Forward);
            Quaternion rotation = BuildFixtureRotation(request, forward);
            Vector3 axisX = rotation * Vector3.right;
            Vector3 axisY = rotation * Vector3.up;
            Vector3 axisZ = rotation * Vector3.forward;
            Vector3 half = request.Footprint.Size * 0.5f;
            // Widens the ring radius when the prop is turned against the grid: aligned axes give
            // 1, and a 45 degree turn gives about 1.41.
            float ringSpan = Mathf.Max(
                Mathf.Abs(Vector3.Dot(axisX, grid.Right)) + Mathf.Abs(Vector3.Dot(axisZ, grid.Right)),
                Mathf.Abs(Vector3.Dot(axisX, grid.Forward)) + Mathf.Abs(Vector3.Dot(axisZ, grid.Forward)));
            // The ring is converted to whole cells of 0.5 m and added to each reach, so the found
            // seat keeps that ring clear as well as the body.
            int ringCells = FreeStandingFitMath.CellsFor(
                Mathf.Max(0f, request.FreeStandingClearanceRadiusMeters) * ringSpan, FreeStandingCellMeters);
            // BoxReach measures the rotated footprint's half-extent along each grid axis before
            // the ring is added.
            int reachX = FreeStandingFitMath.HalfCellsFor(BoxReach(half, axisX, axisY, axisZ, grid.Right),
                FreeStandingCellMeters) + ringCells;
            int reachZ = FreeStandingFitMath.HalfCellsFor(BoxReach(half, axisX, axisY, axisZ, grid.Forward),
                FreeStandingCellMeters) + ringCells;
            if (diagnose)
            {
                diagnostic.Fill(grid, forward, reachX, reachZ);
            }

            if (!usable)
            {
                return new FreeStandingFit(request, default, false, default, false, default, diagnostic);
            }

            int cellCount = grid.CellCount;
            // Copies the grid's clear flags into the shared mask for the first CellCount cells
            // only.
            for (int i = 0; i < cellCount; i++)
            {
                FreeStandingClearMask[i] = grid.States[i] == TileClearanceCellState.Clear;
            }

            FreeStandingFitCells cells = FreeStandingFitMath.FindFits(FreeStandingClearMask, grid.CellsX, grid.CellsZ,
                reachX, reachZ, judgesByFloor, FreeStandingCellMeters);
            // Floor points are stored row by row along x, so cell (i, j) is at index j × CellsX +
            // i.
            Vector3 plainPosition = cells.PlainFound
                ? grid.FloorPoints[cells.PlainJ * grid.CellsX + cells.PlainI]
                : default;
            Vector3 patchPosition = cells.PatchFound
                ? grid.FloorPoints[cells.PatchJ * grid.CellsX + cells.PatchI]
                : default;
            return new FreeStandingFit(request, forward, cells.PlainFound, plainPosition, cells.PatchFound,
                patchPosition, diagnostic);
        }

        /// <summary>
        /// Half-width of an oriented box projected onto a direction. For half-sizes (0.5, 1, 0.3)
        /// with axes aligned to the grid, the reach along the grid's right axis is 0.5.
        /// </summary>
        private static float BoxReach(Vector3 half, Vector3 axisX, Vector3 axisY, Vector3 axisZ, Vector3 direction)
        {
            return half.x * Mathf.Abs(Vector3.Dot(axisX, direction))
                   + half.y * Mathf.Abs(Vector3.Dot(axisY, direction))
                   + half.z * Mathf.Abs(Vector3.Dot(axisZ, direction));
        }

        /// <summary>
        /// Faces a floor prop towards the tile's nearest used doorway, or along the fallback.
        /// </summary>
        private static Vector3 FreeStandingFacing(Tile tile, Vector3 fallback)
        {
            // Distances are measured from the bounds centre in the horizontal plane.
            Vector3 center = tile.Bounds.center;
            Vector3 facing = fallback;
            float nearestSqr = float.PositiveInfinity;
            if (tile.UsedDoorways != null)
            {
                for (int i = 0; i < tile.UsedDoorways.Count; i++)
                {
                    Doorway doorway = tile.UsedDoorways[i];
                    if (doorway == null)
                    {
                        continue;
                    }

                    Vector3 toDoorway = doorway.transform.position - center;
                    toDoorway.y = 0f;
                    float sqr = toDoorway.sqrMagnitude;
                    // Doorways at the centre give no direction and are skipped; ties keep the
                    // first doorway found.
                    if (sqr < 0.0001f || sqr >= nearestSqr)
                    {
                        continue;
                    }

                    nearestSqr = sqr;
                    facing = toDoorway;
                }
            }

            // Without a usable doorway the grid's forward, flattened, is used.
            return SafeHorizontalAxis(facing, fallback);
        }

        /// <summary>
        /// One scored pose together with its tier name, validation results and wall collider;
        /// promotion fills in the expensive result, approach and route.
        /// </summary>
        private readonly struct Candidate
        {
            public readonly PlacementPose Pose;
            public readonly float Score;
            public readonly string FallbackTier;
            public readonly PlacementValidationResult Validation;
            public readonly PlacementValidationResult ExpensiveValidation;
            /// <summary>The wall collider the cheap validation measured; null for floors and ceilings.</summary>
            public readonly Collider WallCollider;
            /// <summary>Doorway approach result; kept only for the mainframe ladder.</summary>
            public readonly PlacementValidator.DoorwayApproachResult Approach;
            /// <summary>The player route result from the expensive validation.</summary>
            public readonly PlayerRouteResult Route;

            public Candidate(PlacementPose pose,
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
        /// Counts rejections by first reason word and by source/tier pair, and separately for the
        /// alcove rung. It also holds the first candidate parked as decoration. A new summary is
        /// created for each pass, and FinishPlan reads it.
        /// </summary>
        private sealed class RejectSummary
        {
            private readonly Dictionary<string, int> _byReason =
                new Dictionary<string, int>(StringComparer.Ordinal);
            private readonly Dictionary<string, int> _bySource =
                new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// The first expensive-valid candidate parked as decoration, promoted by
            /// <see cref="FinishPlan"/>'s recheck if nothing else is selected.
            /// </summary>
            public (InteriorPlacementRequest Request, Candidate Candidate)? Decorated;

            /// <summary>Alcove rung's own counter; <c>null</c> until an alcove candidate is rejected.</summary>
            private Dictionary<string, int> _alcove;
            public int TotalRejects { get; private set; }

            /// <summary>
            /// Every rejection counts once in the total, once under "source/tier" and once under
            /// its normalised reason.
            /// </summary>
            public void Record(string source, string tier, string reason)
            {
                TotalRejects++;
                Increment(_bySource, source + "/" + tier);
                Increment(_byReason, NormalizeReason(reason));
                if (tier == AlcoveTier)
                {
                    Increment(_alcove ??= new Dictionary<string, int>(StringComparer.Ordinal),
                        NormalizeReason(reason));
                }
            }

            public string Format()
            {
                if (TotalRejects <= 0)
                {
                    return "rejects=0";
                }

                // The alcove list shows every reason, not just the top five.
                string alcove = _alcove == null ? "" : " alcoveRejects=" + FormatTop(_alcove, _alcove.Count);
                return $"rejects={TotalRejects} topReasons={FormatTop(_byReason)} topSources={FormatTop(_bySource)}{alcove}";
            }

            /// <summary>
            /// Matches the normalised first word, so Has("no-player-route") finds reasons recorded
            /// with trailing details.
            /// </summary>
            public bool Has(string reason)
            {
                return _byReason.ContainsKey(reason);
            }

            /// <summary>
            /// Keeps the first space-delimited word: "review-hard-reject skybox=1 …" counts as
            /// "review-hard-reject", and a blank reason counts as "unknown".
            /// </summary>
            private static string NormalizeReason(string reason)
            {
                if (string.IsNullOrWhiteSpace(reason))
                {
                    return "unknown";
                }

                reason = reason.Trim();
                int separator = reason.IndexOf(' ');
                return separator > 0 ? reason.Substring(0, separator) : reason;
            }

            private static void Increment(Dictionary<string, int> values, string key)
            {
                key = string.IsNullOrWhiteSpace(key) ? "unknown" : key.Trim();
                values.TryGetValue(key, out int current);
                values[key] = current + 1;
            }

            /// <summary>
            /// Lists at most the given number of entries, by descending count with ties in ordinal
            /// key order, as "key=count" pairs joined by commas.
            /// </summary>
            private static string FormatTop(Dictionary<string, int> values, int maximum = 5)
            {
                if (values.Count == 0)
                {
                    return "none";
                }

                var entries = new List<KeyValuePair<string, int>>(values);
                entries.Sort((a, b) =>
                {
                    int countOrder = b.Value.CompareTo(a.Value);
                    return countOrder != 0 ? countOrder : string.CompareOrdinal(a.Key, b.Key);
                });
                var result = new System.Text.StringBuilder();
                int count = Mathf.Min(maximum, entries.Count);
                for (int i = 0; i < count; i++)
                {
                    if (i > 0)
                    {
                        result.Append(",");
                    }

                    result.Append(entries[i].Key);
                    result.Append("=");
                    result.Append(entries[i].Value);
                }

                return result.ToString();
            }
        }
        /// <summary>
        /// Tile facts for the free-standing rules, computed on demand from the live request, tile
        /// and entrance list when each property is read.
        /// </summary>
        private readonly struct LiveFreeStandingTile : IFreeStandingTileFacts
        {
            private readonly InteriorPlacementRequest _request;
            private readonly Tile _tile;
            private readonly float _area;
            private readonly IReadOnlyList<Vector3> _entrances;
            private readonly bool _strict;

            internal LiveFreeStandingTile(InteriorPlacementRequest request, Tile tile, float area,
                IReadOnlyList<Vector3> entrances, bool strict)
            {
                _request = request;
                _tile = tile;
                _area = area;
                _entrances = entrances;
                _strict = strict;
            }

            /// <summary>
            /// Uses the same area minimum as the ordinary tile gate, including a positive request
            /// override.
            /// </summary>
            public bool BelowMinArea => _area < MinAreaForRequest(_request, _strict);
            public bool IsEntranceTile => PlacementValidator.IsEntranceTile(_tile, _entrances);

            /// <summary>Exact membership in the request's main-entrance tile set.</summary>
            public bool IsMainEntranceTile
            {
                get
                {
                    IReadOnlyList<Tile> tiles = _request.MainEntranceTiles;
                    if (tiles == null)
                    {
                        return false;
                    }

                    for (int i = 0; i < tiles.Count; i++)
                    {
                        // Reference comparison against the tiles that ResolveMainEntranceTiles
                        // stored on the request.
                        if (ReferenceEquals(tiles[i], _tile))
                        {
                            return true;
                        }
                    }

                    return false;
                }
            }

            public bool IsRoom => TileRoomClassifierRuntime.IsRoom(_tile, _strict);
        }

        /// <summary>
        /// Why a tile's floor was or was not judged clear for a request: the grid's cell
        /// states and the reach the request's footprint needed.
        /// </summary>
        private struct FreeStandingFitDiagnostic
        {
            internal bool HasFloorPlane;
            internal int CellsX;
            internal int CellsZ;
            internal float FacingYaw;
            internal int ReachX;
            internal int ReachZ;
            internal int PatchReachX;
            internal int PatchReachZ;
            internal int Clear;
            internal int Outside;
            internal int NoFloor;
            internal int OtherPlane;
            internal int Ceiling;
            internal int Clutter;
            internal int NavMesh;

            /// <summary>
            /// Captures the grid's size, the facing yaw, the plain and patch reaches, and a
            /// per-state count of every cell.
            /// </summary>
            internal void Fill(TileClearanceGrid grid, Vector3 forward, int reachX, int reachZ)
            {
                HasFloorPlane = grid.HasFloorPlane;
                CellsX = grid.CellsX;
                CellsZ = grid.CellsZ;
                FacingYaw = TileHorizontalBasisMath.YawDegrees(forward.x, forward.z);
                ReachX = reachX;
                ReachZ = reachZ;
                // The patch reaches come from FreeStandingFitMath.OpenFloorReach applied to the
                // plain reaches.
                PatchReachX = FreeStandingFitMath.OpenFloorReach(reachX, FreeStandingCellMeters);
                PatchReachZ = FreeStandingFitMath.OpenFloorReach(reachZ, FreeStandingCellMeters);
                int cellCount = grid.CellCount;
                for (int i = 0; i < cellCount; i++)
                {
                    switch (grid.States[i])
                    {
                        case TileClearanceCellState.Clear: Clear++; break;
                        case TileClearanceCellState.OutsideTile: Outside++; break;
                        case TileClearanceCellState.NoFloor: NoFloor++; break;
                        case TileClearanceCellState.FloorPlane: OtherPlane++; break;
                        case TileClearanceCellState.Ceiling: Ceiling++; break;
                        case TileClearanceCellState.Clutter: Clutter++; break;
                        case TileClearanceCellState.NavMesh: NavMesh++; break;
                    }
                }
            }

            /// <summary>
            /// Formats the reach that was actually tested; the patchX and patchZ flags show whether
            /// the patch reach exceeded the plain reach on that axis.
            /// </summary>
            internal string Describe(bool patch)
            {
                int reachX = patch ? PatchReachX : ReachX;
                int reachZ = patch ? PatchReachZ : ReachZ;
                return $" plane={(HasFloorPlane ? 1 : 0)} grid={CellsX}x{CellsZ} reach={reachX}x{reachZ} patchX={(patch && PatchReachX > ReachX ? 1 : 0)} patchZ={(patch && PatchReachZ > ReachZ ? 1 : 0)} yaw={FacingYaw:0.0} outside={Outside} noFloor={NoFloor} otherPlane={OtherPlane} ceiling={Ceiling} clutter={Clutter} navMesh={NavMesh} clear={Clear}";
            }
        }

        /// <summary>
        /// The memoised result for one tile and request. The positions are valid only when the
        /// matching found flag is set; otherwise they are default vectors.
        /// </summary>
        private readonly struct FreeStandingFit
        {
            public readonly InteriorPlacementRequest Request;
            public readonly Vector3 Forward;
            public readonly bool PlainFound;
            public readonly Vector3 PlainPosition;
            public readonly bool PatchFound;
            public readonly Vector3 PatchPosition;
            public readonly FreeStandingFitDiagnostic Diagnostic;

            public FreeStandingFit(InteriorPlacementRequest request, Vector3 forward, bool plainFound,
                Vector3 plainPosition, bool patchFound, Vector3 patchPosition,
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

        /// <summary>
        /// Which pass is asking about a tile's free-standing fit.
        /// </summary>
        private enum FreeStandingFitPass
        {
            /// <summary>The synchronous pass: the fit is built now if it is missing.</summary>
            Immediate,
            /// <summary>The budgeted pass: a missing fit may be deferred to a budgeted build.</summary>
            Deferrable,
            /// <summary>The re-walk after a deferred fit was built.</summary>
            Reentry
        }
    }
}
