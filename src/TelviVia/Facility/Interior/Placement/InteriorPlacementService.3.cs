/*
 * Picks a pose for an interior fixture in the current generated dungeon by turning tiles into
 * scored candidates and validating them in two stages. Each tier (strict then relaxed, or the
 * five-step mainframe ladder) gates every tile, builds poses from wall raycasts, bounds walls, a
 * floor point or a clearance-grid fit, checks them cheaply and scores them; the best-scored
 * candidate that passes expensive validation becomes the plan. When nothing passes, up to two
 * entrance-recovery passes rerun the tiers, and mainframe requests then get a last-resort tier. A
 * synchronous path and a coroutine path share these helpers, and a RejectSummary feeds the failure
 * logs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DunGen;
using UnityEngine;
using TelleTec;

namespace TelviVia.Facility.Interior.Placement;

/// <summary>
/// Fixture-agnostic placement for room objectives. Probing (rooms, doorways, walls)
/// uses authored geometry; fixture transforms are applied separately via FixtureFootprint.
/// </summary>
public static class InteriorPlacementService
{
    /// <summary>
    /// Clears the plan-scope reservation registry and per-run placement caches at run start.
    /// </summary>
    public static void ResetRunState()
    {
        // Clears the fixture reservations, the probe exporter and room classifier caches, and the
        // free-standing fit cache, so nothing from an earlier run is matched against this run's
        // tiles.
        FixtureReservationRegistry.ResetRunState();
        InteriorProbeExporter.ResetRunState();
        TileRoomClassifierRuntime.ResetRunState();
        FreeStandingFits.Clear();
    }

    /// <summary>
    /// Delegates to the anchor service; the same check also gates tiles in IsExcludedTile and
    /// HasReviewedImportantRooms.
    /// </summary>
    public static bool IsTileExcludedFromPlacement(Tile tile)
    {
        return InteriorAnchorService.IsTileExcludedFromPlacement(tile);
    }

    /// <summary>
    /// One scored pose plus what validation produced for it. FallbackTier holds the tier string it
    /// was built under; ExpensiveValidation and Approach stay default until TryPromoteCandidate
    /// fills them, and WallCollider is only kept for mainframe-ladder requests.
    /// </summary>
    private readonly struct Candidate
    {
        public readonly PlacementPose Pose;
        public readonly float Score;
        public readonly string FallbackTier;
        public readonly PlacementValidationResult Validation;
        public readonly PlacementValidationResult ExpensiveValidation;
        public readonly Collider WallCollider;
        public readonly PlacementValidator.DoorwayApproachResult Approach;

        public Candidate(PlacementPose pose, float score, string fallbackTier, PlacementValidationResult validation,
            Collider wallCollider, PlacementValidationResult expensiveValidation = default,
            PlacementValidator.DoorwayApproachResult approach = default)
        {
            Pose = pose;
            Score = score;
            FallbackTier = fallbackTier;
            Validation = validation;
            ExpensiveValidation = expensiveValidation;
            WallCollider = wallCollider;
            Approach = approach;
        }
    }

    /// <summary>
    /// Counts rejections for one attempt in two tables: by "source/tier" key and by the first word
    /// of the reason. A fresh instance is made for each recovery pass, so the failure log covers
    /// only the latest pass plus any mainframe last-resort tier.
    /// </summary>
    private sealed class RejectSummary
    {
        private readonly Dictionary<string, int> _byReason = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _bySource = new(StringComparer.Ordinal);

        public int TotalRejects { get; private set; }

        /// <summary>
        /// Each call counts once in the total and once in each table.
        /// </summary>
        public void Record(string source, string tier, string reason)
        {
            TotalRejects++;
            Increment(_bySource, source + "/" + tier);
            Increment(_byReason, NormalizeReason(reason));
        }

        /// <summary>
        /// Example output: "rejects=7 topReasons=tile-area=4,fixture-separation=3
        /// topSources=tile/strict=4,raycast-wall/relaxed=3".
        /// </summary>
        public string Format()
        {
            if (TotalRejects <= 0)
            {
                return "rejects=0";
            }

            return "rejects=" + TotalRejects +
                   " topReasons=" + FormatTop(_byReason) +
                   " topSources=" + FormatTop(_bySource);
        }

        /// <summary>
        /// Keeps only the text before the first space so parameterised reasons group together;
        /// "review-hard-reject skybox=1 furniture=0 ..." counts as "review-hard-reject". Null or
        /// blank reasons count as "unknown".
        /// </summary>
        private static string NormalizeReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return "unknown";
            }

            reason = reason.Trim();
            int dot = reason.IndexOf(' ');
            return dot > 0 ? reason.Substring(0, dot) : reason;
        }

        private static void Increment(Dictionary<string, int> values, string key)
        {
            key = string.IsNullOrWhiteSpace(key) ? "unknown" : key.Trim();
            // TryGetValue leaves current at 0 for a new key, so the first record stores 1.
            values.TryGetValue(key, out int current);
            values[key] = current + 1;
        }

        /// <summary>
        /// Sorts by count descending, with ties in ordinal key order so the output is stable, and
        /// prints at most five key=count entries joined by commas.
        /// </summary>
        private static string FormatTop(Dictionary<string, int> values)
        {
            if (values.Count == 0)
            {
                return "none";
            }

            List<KeyValuePair<string, int>> pairs = new(values);
            pairs.Sort((a, b) =>
            {
                int cmp = b.Value.CompareTo(a.Value);
                return cmp != 0 ? cmp : string.CompareOrdinal(a.Key, b.Key);
            });

            StringBuilder sb = new();
            int take = Mathf.Min(5, pairs.Count);
            for (int i = 0; i < take; i++)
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

    /// <summary>
    /// Minimum gap in metres between a raycast wall hit and the fixture position; a larger
    /// Footprint.BackPlaneOffset wins.
    /// </summary>
    private const float WallInset = 0.12f;
    /// <summary>
    /// Longest wall raycast in metres from the tile centre; a wall farther than this gives that
    /// lane no raycast candidate.
    /// </summary>
    private const float MaxWallCast = 22f;
    /// <summary>
    /// Subtracted from relaxed-tier candidates in tiles that fail the reviewed important-room
    /// check; strict tiers veto those tiles instead.
    /// </summary>
    private const float ImportantRoomMismatchRelaxedPenalty = 600f;
    /// <summary>
    /// Score weights: tile depth is multiplied by 130, each used doorway costs 30, and a tile the
    /// lenient classifier does not call a room loses 110, or 450 when the request disallows
    /// hallways.
    /// </summary>
    private const float DepthScoreWeight = 130f;
    private const float DoorwayScorePenalty = 30f;
    private const float HallwayLikeScorePenalty = 110f;
    private const float NonRoomRelaxedScorePenalty = 450f;
    /// <summary>
    /// Applied per metre of shortfall below the requested fixture separation in relaxed tiers; a
    /// 1.5 m shortfall costs 67.5 points.
    /// </summary>
    private const float SeparationShortfallPenaltyPerMeter = 45f;
    /// <summary>
    /// Upper bound on entrance-reachability recovery passes after the normal tiers fail; a None
    /// recovery step ends them sooner.
    /// </summary>
    private const int MaxReachabilityRecoveryPasses = 2;
    private const string FreeStandingSource = "free-standing-centre";

    /// <summary>
    /// Floor for the clearance grid's minimum ceiling height in free-standing fits; taller
    /// footprints raise it by their height plus headroom.
    /// </summary>
    private const float FreeStandingMinCeilingMeters = 2f;

    /// <summary>
    /// Shared settings object; FitFreeStanding overwrites its MinCeilingMeters before each grid
    /// build.
    /// </summary>
    private static readonly TileClearanceGridSettings FreeStandingGridSettings = new();

    // Per-cell Clear mask reused across invocations that never overlap in time; sized for a 64 x 64 grid.
    private static readonly bool[] FreeStandingClearMask = new bool[4096];

    /// <summary>
    /// Extra height above the footprint's Size.y that the grid demands; a 2.4 m tall fixture needs
    /// 2.9 m of ceiling.
    /// </summary>
    private const float FreeStandingHeadroomMeters = 0.5f;

    /// <summary>
    /// Strict placement for synchronous callers (tools). In-run gameplay should prefer
    /// <see cref="TryBuildPlanBudgeted"/> so one frame never validates every candidate.
    /// </summary>
    public static bool TryBuildPlan(InteriorPlacementRequest request, out InteriorPlacementPlan plan)
    {
        // Free-standing requests are swapped for an adjusted copy first, so every tier and the fit
        // cache see that one copy.
        plan = null;
        request = PrepareFreeStandingRequest(request);
        // A null request fails silently; a missing or empty dungeon logs its own PLAN_FAIL warning
        // inside TryPreparePlan.
        if (!TryPreparePlan(request, out var dungeon, out InteriorPlacementProfile profile,
                out var entrances, out bool hasReviewedImportantRooms))
        {
            return false;
        }

        var rejectSummary = new RejectSummary();
        Candidate best;
        // Mainframe dead-end requests run the five-tier ladder; every other request tries strict
        // and falls back to relaxed only when strict promotes no candidate, through the
        // short-circuit ||.
        bool selected = UsesMainframeLadder(request)
            ? RunMainframeTiers(request, dungeon, entrances, hasReviewedImportantRooms, rejectSummary, string.Empty, out best)
            : TryBuildPlanForTier(request, dungeon, entrances, hasReviewedImportantRooms,
                strict: true, tier: "strict", rejectSummary, out best) ||
              TryBuildPlanForTier(request, dungeon, entrances, hasReviewedImportantRooms,
                strict: false, tier: "relaxed", rejectSummary, out best);

        string recoveryContext = "role=" + request.Role;
        // Each pass asks the anchor service for a recovery step; the entrance list is replaced
        // only when recovery returns a non-empty list, otherwise the previous entrances are
        // reused.
        for (int recovery = 0; !selected && recovery < MaxReachabilityRecoveryPasses; recovery++)
        {
            InteriorEntranceAnchorPolicy.EntranceRecoveryStep step =
                InteriorAnchorService.TryRecoverEntranceReachability(recoveryContext, out var recoveredEntrances);
            // None means no further recovery is available, so the remaining passes are skipped.
            if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None)
            {
                break;
            }

            if (recoveredEntrances != null && recoveredEntrances.Count > 0)
            {
                entrances = recoveredEntrances;
            }

            // Recovery tiers are tagged so PLAN_FAIL/PLAN_OK diagnostics distinguish the recheck and
            // fail-open paths.
            string tierSuffix = RecoveryTierSuffix(step);
            if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.SuppressVeto)
            {
                LogUnvalidatedAnchorScanNotice(request);
            }

            // A new summary per pass, so the failure log describes only the latest attempt.
            rejectSummary = new RejectSummary();
            selected = UsesMainframeLadder(request)
                ? RunMainframeTiers(request, dungeon, entrances, hasReviewedImportantRooms, rejectSummary, tierSuffix, out best)
                : TryBuildPlanForTier(request, dungeon, entrances, hasReviewedImportantRooms,
                    strict: true, tier: "strict" + tierSuffix, rejectSummary, out best) ||
                  TryBuildPlanForTier(request, dungeon, entrances, hasReviewedImportantRooms,
                    strict: false, tier: "relaxed" + tierSuffix, rejectSummary, out best);
        }

        // Mainframe last resort: a relaxed scan with ForcePreferredTile off and neither a
        // structural wall patch nor a doorway approach path required. It shares the last pass's
        // reject summary.
        if (!selected && UsesMainframeLadder(request))
        {
            selected = TryBuildPlanForTier(MainframeScoredRequest(request, true), dungeon, entrances, hasReviewedImportantRooms,
                false, "mainframe:last-resort", rejectSummary, out best);
        }

        if (!selected)
        {
            LogPlanFail(request, profile, rejectSummary);
            return false;
        }

        // Cheap-stage reasons come first, then expensive-stage reasons; both go onto the plan even
        // though the candidate passed.
        IReadOnlyList<string> reasons = MergeReasons(best.Validation.Reasons, best.ExpensiveValidation.Reasons);
        plan = new InteriorPlacementPlan(request.Role, profile, best.Pose, best.FallbackTier, reasons);
        LogPlanOk(request, profile, best, reasons);
        LogMainframeSafety(request, best, rejectSummary);
        return true;
    }

    /// <summary>
    /// Frame-budgeted placement: yields whenever <paramref name="shouldYield"/> reports the budget is spent
    /// and reports the outcome through <paramref name="onComplete"/>.
    /// </summary>
    public static IEnumerator TryBuildPlanBudgeted(
        InteriorPlacementRequest request,
        Action<bool, InteriorPlacementPlan> onComplete,
        Func<bool> shouldYield)
    {
        // Same stages as TryBuildPlan; only the tier runs are coroutines.
        request = PrepareFreeStandingRequest(request);
        if (!TryPreparePlan(request, out Dungeon dungeon, out InteriorPlacementProfile profile,
                out List<Vector3> entrances, out bool hasReviewedImportantRooms))
        {
            // onComplete is invoked once on each exit path, with a null plan on failure.
            onComplete?.Invoke(false, null);
            yield break;
        }

        var rejectSummary = new RejectSummary();
        Candidate best = default;
        bool selected = false;
        // Nested coroutines report the winner through this callback because iterators cannot use
        // out parameters; selected then drives the recovery loop and the last-resort check.
        Action<Candidate> accept = candidate =>
        {
            best = candidate;
            selected = true;
        };

        IEnumerator firstRun = RunTiersBudgeted(request, dungeon, entrances, hasReviewedImportantRooms,
            rejectSummary, string.Empty, accept, shouldYield);
        // Each nested enumerator is pumped by hand and its yields are passed up unchanged, so the
        // caller's coroutine runner sees every budget pause.
        while (firstRun.MoveNext())
        {
            yield return firstRun.Current;
        }

        string recoveryContext = "role=" + request.Role;
        for (int recovery = 0; !selected && recovery < MaxReachabilityRecoveryPasses; recovery++)
        {
            InteriorEntranceAnchorPolicy.EntranceRecoveryStep step =
                InteriorAnchorService.TryRecoverEntranceReachability(recoveryContext, out var recoveredEntrances);
            if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None)
            {
                break;
            }

            if (recoveredEntrances != null && recoveredEntrances.Count > 0)
            {
                entrances = recoveredEntrances;
            }

            if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.SuppressVeto)
            {
                LogUnvalidatedAnchorScanNotice(request);
            }

            rejectSummary = new RejectSummary();
            // The suffix tags this pass's tier names, exactly as in the synchronous path.
            IEnumerator recoveryRun = RunTiersBudgeted(request, dungeon, entrances, hasReviewedImportantRooms,
                rejectSummary, RecoveryTierSuffix(step), accept, shouldYield);
            while (recoveryRun.MoveNext())
            {
                yield return recoveryRun.Current;
            }
        }

        if (!selected && UsesMainframeLadder(request))
        {
            IEnumerator lastResortRun = RunSingleTierBudgeted(MainframeScoredRequest(request, true), dungeon, entrances,
                hasReviewedImportantRooms, false, "mainframe:last-resort", rejectSummary, accept, shouldYield);
            while (lastResortRun.MoveNext())
            {
                yield return lastResortRun.Current;
            }
        }

        if (!selected)
        {
            LogPlanFail(request, profile, rejectSummary);
            onComplete?.Invoke(false, null);
            yield break;
        }

        IReadOnlyList<string> reasons = MergeReasons(best.Validation.Reasons, best.ExpensiveValidation.Reasons);
        InteriorPlacementPlan plan = new InteriorPlacementPlan(request.Role, profile, best.Pose, best.FallbackTier, reasons);
        LogPlanOk(request, profile, best, reasons);
        LogMainframeSafety(request, best, rejectSummary);
        onComplete?.Invoke(true, plan);
    }

    private static void LogUnvalidatedAnchorScanNotice(InteriorPlacementRequest request)
    {
        // Warns only when the veto is suppressed while entrance anchors are still unvalidated;
        // with validated anchors the scan needs no notice.
        if (InteriorAnchorService.AreEntranceAnchorsValidated)
        {
            return;
        }

        CoreDiagnostics.Log?.LogWarning("[ZENRIRIX.InteriorPlacement] REACHABILITY_FAIL_OPEN_SCAN role=" + request.Role +
                       " anchorsValidated=false minEntranceDistance=" + request.MinEntranceDistance.ToString("0.0") +
                       " allowEntranceRoom=" + request.AllowEntranceRoom +
                       ". Entrance-distance and entrance-room rules are advisory for this scan; the fixture may" +
                       " land closer to a facility entrance than the request asked for.");
    }

    private static string RecoveryTierSuffix(InteriorEntranceAnchorPolicy.EntranceRecoveryStep step)
    {
        // RefreshAnchors tags tiers "-recheck"; any other step reaching here (None stops the loop
        // earlier) tags them "-failopen".
        return step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.RefreshAnchors ? "-recheck" : "-failopen";
    }

    private static bool IsRecoveryTier(string tier)
    {
        // Recognises names from RecoveryTierSuffix, including mainframe tier names with a suffix
        // appended.
        return tier != null && (tier.EndsWith("-recheck", StringComparison.Ordinal) ||
                                tier.EndsWith("-failopen", StringComparison.Ordinal));
    }

    private static bool UsesMainframeLadder(InteriorPlacementRequest request)
    {
        // Only standing mainframes that prefer a dead-end room use the five-tier ladder and its
        // extra logging.
        return request.Role == InteriorPlacementRole.MainframeStandingBackToWall &&
               request.PreferDeadEndRoom;
    }

    /// <summary>
    /// Returns a copy so the caller's request is left unchanged. With unsafeFallback false the copy
    /// demands a structural wall patch and a doorway approach path; with true it drops both, as the
    /// last-resort tier needs.
    /// </summary>
    private static InteriorPlacementRequest MainframeScoredRequest(InteriorPlacementRequest request, bool unsafeFallback)
    {
        InteriorPlacementRequest copy = request.Copy();
        copy.ForcePreferredTile = false;
        copy.RequireStructuralWallPatch = !unsafeFallback;
        copy.RequireDoorwayApproachPath = !unsafeFallback;
        return copy;
    }

    private static string MainframeTierName(int index)
    {
        // Index 4 and above all map to relaxed-2; the ladders only pass 0 to 4.
        return index switch
        {
            0 => "mainframe:garage",
            1 => "mainframe:garage-relaxed",
            2 => "mainframe:strict",
            3 => "mainframe:relaxed-1",
            _ => "mainframe:relaxed-2"
        };
    }

    /// <summary>
    /// Stops at the first tier that promotes a candidate; best is default when every tier fails.
    /// </summary>
    private static bool RunMainframeTiers(
        InteriorPlacementRequest request,
        Dungeon dungeon,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewedImportantRooms,
        RejectSummary rejectSummary,
        string suffix,
        out Candidate best)
    {
        InteriorPlacementRequest scored = MainframeScoredRequest(request, false);
        best = default;
        // Tiers 0 and 1 run only when the request forces a preferred tile, and they keep the
        // original request, so only that tile is scanned. Tiers 2 to 4 use the scored copy, which
        // scans every tile. Tiers 0 and 2 are strict; 3 and 4 run the same relaxed request and
        // differ only in the tier name handed to the policy checks.
        for (int tier = 0; tier < 5; tier++)
        {
            if (tier < 2 && (!request.ForcePreferredTile || request.PreferredTile == null))
            {
                continue;
            }

            InteriorPlacementRequest tierRequest = tier < 2 ? request : scored;
            bool strict = tier == 0 || tier == 2;
            if (TryBuildPlanForTier(tierRequest, dungeon, entrances, hasReviewedImportantRooms,
                strict, MainframeTierName(tier) + suffix, rejectSummary, out best))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Budget-aware counterpart of the strict/relaxed and mainframe tier loops; yields whenever
    /// the caller's budget check reports the frame is spent.
    /// </summary>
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
        bool selected = false;
        Action<Candidate> accept = candidate =>
        {
            selected = true;
            onSelected?.Invoke(candidate);
        };

        // Mainframe requests hand the caller's callback straight to the ladder, which tracks its
        // own selection; the local accept is only needed to stop before the relaxed tier.
        if (UsesMainframeLadder(request))
        {
            IEnumerator mainframeRun = RunMainframeTiersBudgeted(request, dungeon, entrances, hasReviewedImportantRooms,
                rejectSummary, tierSuffix, onSelected, shouldYield);
            while (mainframeRun.MoveNext())
            {
                yield return mainframeRun.Current;
            }

            yield break;
        }

        IEnumerator strictRun = RunSingleTierBudgeted(request, dungeon, entrances, hasReviewedImportantRooms,
            strict: true, tier: "strict" + tierSuffix, rejectSummary, accept, shouldYield);
        while (strictRun.MoveNext())
        {
            yield return strictRun.Current;
        }

        // Strict succeeded, so relaxed is skipped, matching the short-circuit in TryBuildPlan.
        if (selected)
        {
            yield break;
        }

        IEnumerator relaxedRun = RunSingleTierBudgeted(request, dungeon, entrances, hasReviewedImportantRooms,
            strict: false, tier: "relaxed" + tierSuffix, rejectSummary, accept, shouldYield);
        while (relaxedRun.MoveNext())
        {
            yield return relaxedRun.Current;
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
        InteriorPlacementRequest scored = MainframeScoredRequest(request, false);
        bool selected = false;
        Action<Candidate> accept = candidate =>
        {
            selected = true;
            onSelected?.Invoke(candidate);
        };

        // Same tier selection as RunMainframeTiers; the loop stops after the first tier whose
        // callback fired.
        for (int tier = 0; tier < 5; tier++)
        {
            if (tier < 2 && (!request.ForcePreferredTile || request.PreferredTile == null))
            {
                continue;
            }

            InteriorPlacementRequest tierRequest = tier < 2 ? request : scored;
            bool strict = tier == 0 || tier == 2;
            IEnumerator tierRun = RunSingleTierBudgeted(tierRequest, dungeon, entrances, hasReviewedImportantRooms,
                strict, MainframeTierName(tier) + tierSuffix, rejectSummary, accept, shouldYield);
            while (tierRun.MoveNext())
            {
                yield return tierRun.Current;
            }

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
        // Candidates are built across frames, sorted once, then promoted across frames; an empty
        // list ends the tier without calling accept.
        List<Candidate> candidates = new(32);
        IEnumerator build = BuildCandidatesBudgeted(request, dungeon, entrances, hasReviewedImportantRooms,
            strict, tier, rejectSummary, candidates, shouldYield);
        while (build.MoveNext())
        {
            yield return build.Current;
        }

        if (candidates.Count == 0)
        {
            yield break;
        }

        candidates.Sort(CompareCandidates);
        IEnumerator select = TrySelectFinalCandidateBudgeted(request, candidates, entrances, rejectSummary, accept, shouldYield);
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
        // Outputs are reset first so a false return leaves them null or false.
        dungeon = null;
        profile = null;
        entrances = null;
        hasReviewedImportantRooms = false;
        if (request == null)
        {
            return false;
        }

        // The dungeon comes from the running round's generator; a missing link anywhere in the
        // chain leaves it null.
        dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
        if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
        {
            CoreDiagnostics.Log?.LogWarning("[ZENRIRIX.InteriorPlacement] PLAN_FAIL role=" + request.Role +
                           " reason=no-current-dungeon");
            return false;
        }

        // Inventory logging, profile detection and probe export run on every call before the
        // entrances are fetched.
        InteriorProbeExporter.LogLoadedFlowInventory();
        profile = InteriorPlacementProfile.Detect(dungeon);
        InteriorProbeExporter.ExportCurrentDungeonProbe(profile);
        entrances = InteriorAnchorService.GetInteriorEntrancePositions();
        // Runs before any tile reachability check of this plan.
        InteriorAnchorService.ReevaluateReachabilitySuppression();
        hasReviewedImportantRooms = HasReviewedImportantRooms(dungeon, request);
        // The gate is reported active only when the request requires important rooms and an
        // appropriate reviewed room exists; the non-short-circuit & gives the same result as &&.
        PlacementReviewRoundReport.NoteImportantRoomGate(request.Role.ToString(),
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
        // Builds every tile's candidates, sorts them best-first, then promotes the first that
        // survives expensive validation.
        best = default;
        List<Candidate> candidates = BuildCandidates(request, dungeon, entrances, hasReviewedImportantRooms,
            strict, tier, rejectSummary);
        if (candidates.Count == 0)
        {
            return false;
        }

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
        List<Candidate> result = new(32);
        // Null tiles are skipped; all others pass through the same gates as in the budgeted
        // builder.
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            Tile tile = dungeon.AllTiles[i];
            if (tile == null)
            {
                continue;
            }

            ProcessTileCandidates(request, tile, entrances, hasReviewedImportantRooms,
                strict, tier, rejectSummary, result);
        }

        return result;
    }

    private static void ProcessTileCandidates(
        InteriorPlacementRequest request,
        Tile tile,
        IReadOnlyList<Vector3> entrances,
        bool hasReviewedImportantRooms,
        bool strict,
        string tier,
        RejectSummary rejectSummary,
        List<Candidate> result)
    {
        // With a forced preferred tile every other tile is ignored, which is how the mainframe
        // garage tiers scan a single tile.
        if (request.ForcePreferredTile && request.PreferredTile != null && !ReferenceEquals(tile, request.PreferredTile))
        {
            return;
        }

        // Excluded tiles (anchor service, request.ExcludedTile, request.ExcludedTiles) are dropped
        // without a reject record.
        if (IsExcludedTile(request, tile))
        {
            return;
        }

        float area = InteriorAnchorService.GetTileArea(tile);
        // isPreferred is true only for the forced preferred tile, which then skips the area,
        // hallway, entrance-room and reachability gates below.
        bool isPreferred = request.ForcePreferredTile && request.PreferredTile != null &&
                        ReferenceEquals(tile, request.PreferredTile);

        bool isFreeStanding = request.Role == InteriorPlacementRole.FreeStandingFloorProp;
        // Free-standing tiles face their own area, entrance and room gates, which apply even to a
        // forced preferred tile.
        if (isFreeStanding && RejectFreeStandingTile(request, tile, area, entrances, strict, tier, rejectSummary))
        {
            return;
        }

        if (UsesMainframeLadder(request))
        {
            // Outside mainframe tier names the room flag is passed as true, so the classifier is
            // consulted only for mainframe tiers; a non-null string is the rejection reason.
            string mainframeRoomReject = MainframePlacementPolicy.RoomRejection(
                area,
                !MainframePlacementPolicy.IsMainframeTier(tier) || TileRoomClassifierRuntime.IsRoom(tile, strict),
                tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0,
                tier);
            if (mainframeRoomReject != null)
            {
                RecordMainframeReject(request, tile, "tile", tier, mainframeRoomReject, rejectSummary);
                return;
            }
        }

        if (!isPreferred)
        {
            // RecordMainframeReject counts only mainframe-ladder requests in mainframe tiers, so
            // for other requests the area and entrance-room rejections leave no summary record;
            // the hallway and reachability checks always record.
            if (area < MinAreaForRequest(request, strict))
            {
                RecordMainframeReject(request, tile, "tile", tier, "tile-area", rejectSummary);
                return;
            }

            // Hallways are rejected outright only in strict tiers; relaxed tiers keep them and
            // ScoreCandidate docks them instead.
            if (request.DisallowHallway && strict && !TileRoomClassifierRuntime.IsRoom(tile, true))
            {
                rejectSummary.Record("tile", tier, "tile-not-room");
                if (DetailedRejectLogging)
                {
                    LogDetailedReject("[ZENRIRIX.InteriorPlacement] PLAN_REJECT role=" + request.Role +
                                   " tile='" + tile.name + "' source=tile tier=" + tier +
                                   " reasons=tile-not-room:" + TileRoomClassifierRuntime.Classify(tile, true));
                }

                return;
            }

            if (!request.AllowEntranceRoom && PlacementValidator.IsEntranceTile(tile, entrances))
            {
                RecordMainframeReject(request, tile, "tile", tier, "entrance-room", rejectSummary);
                return;
            }

            // Tiles the anchor service reports as unreachable from the entrances are dropped in
            // every tier, strict or relaxed.
            if (!InteriorAnchorService.IsTileReachableFromEntrance(tile, entrances))
            {
                rejectSummary.Record("tile", tier, "tile-unreachable-from-entrance");
                if (DetailedRejectLogging)
                {
                    LogDetailedReject("[ZENRIRIX.InteriorPlacement] PLAN_REJECT role=" + request.Role +
                                   " tile='" + tile.name + "' source=tile tier=" + tier +
                                   " reasons=tile-unreachable-from-entrance");
                }

                return;
            }
        }

        bool hasReviewHint = InteriorPlacementReviewHints.TryGet(tile, out InteriorPlacementReviewHint reviewHint);
        // A mismatch needs the request to require important rooms, the dungeon to have at least
        // one appropriate reviewed room, and this tile to lack an appropriate hint; a vault
        // request requiring important rooms flags every tile without a stash or important-room
        // hint once any such room exists.
        bool importantRoomMismatch = request.RequireImportantRoomWhenReviewed &&
                                     hasReviewedImportantRooms &&
                                     (!hasReviewHint || !IsAppropriateImportantRoomHint(request, reviewHint));
        // Recovery-tier verdicts are not counted in the review round report.
        bool countsForReview = !IsRecoveryTier(tier);
        // Strict tiers veto mismatched tiles; relaxed tiers keep them and ScoreCandidate subtracts
        // the 600-point penalty.
        if (importantRoomMismatch)
        {
            if (strict)
            {
                if (countsForReview)
                {
                    PlacementReviewRoundReport.NoteEngineAVeto("review-important-room-mismatch");
                }

                RecordMainframeReject(request, tile, "review", tier, "review-important-room-mismatch", rejectSummary);
                return;
            }

            if (countsForReview)
            {
                PlacementReviewRoundReport.NoteEngineADemotion("review-important-room-mismatch");
            }

            if (DetailedRejectLogging)
            {
                LogDetailedReject("[ZENRIRIX.InteriorPlacement] PLAN_DEMOTE role=" + request.Role +
                               " tile='" + tile.name + "' source=review tier=" + tier +
                               " reasons=review-important-room-mismatch penalty=" +
                               ImportantRoomMismatchRelaxedPenalty.ToString("0"));
            }
        }

        // A reviewed tile with any skybox, furniture or role-specific reject, or two or more hard
        // rejects, never yields candidates. The reject is recorded only in relaxed or mainframe
        // tiers; strict non-mainframe tiers drop it silently.
        if (hasReviewHint && UsesImportantRoomHints(request) && HasObjectiveSafetyReject(request, reviewHint))
        {
            if (!strict || (UsesMainframeLadder(request) && MainframePlacementPolicy.IsMainframeTier(tier)))
            {
                if (countsForReview)
                {
                    PlacementReviewRoundReport.NoteEngineAVeto("review-hard-reject");
                }

                string reviewReason =
                    "review-hard-reject skybox=" + reviewHint.SkyboxRejectCount +
                    " furniture=" + reviewHint.FurnitureRejectCount +
                    " hard=" + reviewHint.HardRejectCount +
                    " mainframe=" + reviewHint.MainframeRejectCount +
                    " stash=" + reviewHint.CompanyStashRejectCount;
                rejectSummary.Record("review", tier, reviewReason);
                if (DetailedRejectLogging)
                {
                    LogDetailedReject("[ZENRIRIX.InteriorPlacement] PLAN_REJECT role=" + request.Role +
                                   " tile='" + tile.name + "' source=review tier=" + tier +
                                   " reasons=" + reviewReason);
                }
            }

            return;
        }

        // Free-standing props get one grid-fitted candidate per tile and no wall or floor poses.
        if (isFreeStanding)
        {
            AddFreeStandingCandidate(request, tile, entrances, hasReviewHint, reviewHint,
                importantRoomMismatch, strict, tier, rejectSummary, result);
            return;
        }

        AddWallCandidates(request, tile, entrances, hasReviewHint, reviewHint,
            importantRoomMismatch, strict, tier, rejectSummary, result);
        // Breach-room props get a floor candidate in addition to their wall candidates.
        if (request.Role == InteriorPlacementRole.BreachRoomProp)
        {
            AddFloorCandidate(request, tile, entrances, hasReviewHint, reviewHint,
                importantRoomMismatch, strict, tier, rejectSummary, result);
        }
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
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            Tile tile = dungeon.AllTiles[i];
            if (tile != null)
            {
                ProcessTileCandidates(request, tile, entrances, hasReviewedImportantRooms,
                    strict, tier, rejectSummary, result);
                // The budget is checked after each non-null tile, so a single tile's candidates
                // are always built within one frame.
                if (shouldYield != null && shouldYield())
                {
                    yield return null;
                }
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
        Bounds bounds = tile.Bounds;
        Vector3 floorY = TileFloorPlane.ResolveFloorPoint(tile, bounds.center);
        float mountHeight = MountHeightForRole(request.Role);
        // Rays start at the role's mount height above the floor under the tile centre, e.g. 2.2 m
        // for coverage cameras and 1 m for unlisted roles.
        Vector3 origin = new(bounds.center.x, floorY.y + mountHeight, bounds.center.z);
        // VariantIndex only rotates which of the eight directions comes first; all eight are still
        // cast.
        Vector3[] dirs = WallDirections(tile, request.VariantIndex);
        int mask = ResolveCollisionMask();
        // Set by any hit, even one later skipped as too close or badly oriented; it decides
        // whether the bounds fallback runs.
        bool hitAnySurface = false;

        foreach (Vector3 dir in dirs)
        {
            Vector3 fwd = dir;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.001f)
            {
                continue;
            }

            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            // Three parallel rays per direction, 0.75 m left, centre and right, so up to 24
            // raycasts per tile.
            for (int lane = -1; lane <= 1; lane++)
            {
                Vector3 rayOrigin = origin + right * (lane * 0.75f);
                InteriorAnchorService.RecordPhysicsQuery(1);
                if (!Physics.Raycast(rayOrigin, fwd, out RaycastHit hit, MaxWallCast, mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                hitAnySurface = true;
                // Hits nearer than 0.35 m to the ray origin are ignored.
                if (hit.distance < 0.35f)
                {
                    continue;
                }

                Vector3 normal = hit.normal;
                normal.y = 0f;
                // A normal whose horizontal part has squared length below 0.05 (under about 0.22
                // long) is mostly vertical, so the hit is treated as floor or ceiling rather than
                // wall.
                if (normal.sqrMagnitude < 0.05f)
                {
                    continue;
                }

                normal.Normalize();
                // Keeps only surfaces facing back toward the ray; a head-on wall gives a dot of
                // -1, while anything above -0.15, nearly grazing or facing away, is skipped.
                if (Vector3.Dot(normal, fwd) > -0.15f)
                {
                    continue;
                }

                // The pose is pushed off the wall along its flattened normal by the larger of 0.12
                // m and the footprint's back-plane offset, e.g. 0.3 m when that offset is 0.3.
                Vector3 position = hit.point + normal * Mathf.Max(WallInset, request.Footprint.BackPlaneOffset);
                // Wall-mounted roles sit at the footprint's bottom offset above the floor; every
                // other role stands on the floor.
                if (IsWallMountedRole(request.Role))
                {
                    position.y = floorY.y + Mathf.Max(0f, request.Footprint.BottomOffset);
                }
                else
                {
                    position.y = floorY.y;
                }

                // Held at least 0.35 m inside the tile bounds on x and z.
                position = ClampToBounds(bounds, position, 0.35f);
                Quaternion rotation = BuildFixtureRotation(request, normal);
                Vector3 worldFront = GetFixtureWorldFront(request, rotation, normal);
                // The interaction point stands in front of the fixture by the larger of 0.65 m and
                // 55% of front clearance (2 m of clearance gives 1.1 m), raised by the footprint's
                // interaction height.
                Vector3 interactionPoint = position + worldFront *
                                           Mathf.Max(0.65f, request.Footprint.FrontClearance * 0.55f) +
                                           Vector3.up * request.Footprint.InteractionHeight;
                TryAddCandidate(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch,
                    position, rotation, normal, interactionPoint, "raycast-wall", tier, strict, rejectSummary, result);
            }
        }

        // Structural-wall requests never use bounds poses; the missing-wall reject is recorded
        // only when no ray hit anything.
        if (request.RequireStructuralWallPatch)
        {
            if (!hitAnySurface)
            {
                RecordMainframeReject(request, tile, "raycast-wall", tier, "no-wall-surface", rejectSummary);
            }

            return;
        }

        // Strict tiers use bounds poses only when no ray hit a surface; relaxed tiers always add
        // them.
        if (hitAnySurface && strict)
        {
            return;
        }

        // Bounds fallback: poses on the tile's bounding walls, used when no raycast hit a surface
        // (strict) or as extra candidates (relaxed).
        Vector3[] boundsDirs = WallDirections(tile, request.VariantIndex + 2);
        // Offsetting the variant by 2 starts the bounds walls two directions later than the
        // raycasts; strict takes the first two directions, relaxed all eight.
        int boundsMax = strict ? 2 : boundsDirs.Length;
        for (int i = 0; i < boundsMax; i++)
        {
            Vector3 position = ResolveBoundsWallPose(tile, boundsDirs[i], floorY.y, request, out Vector3 normal);
            Quaternion rotation = BuildFixtureRotation(request, normal);
            Vector3 worldFront = GetFixtureWorldFront(request, rotation, normal);
            Vector3 interactionPoint = position + worldFront *
                                       Mathf.Max(0.65f, request.Footprint.FrontClearance * 0.55f) +
                                       Vector3.up * request.Footprint.InteractionHeight;
            // This string is passed as the tier argument below, so outside mainframe tiers a
            // bounds candidate's FallbackTier reads strict-bounds or relaxed-bounds while its
            // source is bounds-wall.
            string source = UsesMainframeLadder(request) && MainframePlacementPolicy.IsMainframeTier(tier)
                ? tier
                : strict ? "strict-bounds" : "relaxed-bounds";
            TryAddCandidate(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch,
                position, rotation, normal, interactionPoint, "bounds-wall", source, strict, rejectSummary, result);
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
        Vector3 floorPoint = TileFloorPlane.ResolveFloorPoint(tile, bounds.center);
        // The floor pose is oriented along the line from the nearest entrance to the floor under
        // the tile centre; if the two coincide, the tile's own forward axis or world forward is
        // used.
        Vector3 nearestEntrance = InteriorAnchorService.GetNearestEntrancePoint(entrances, floorPoint);
        Vector3 toEntrance = floorPoint - nearestEntrance;
        toEntrance.y = 0f;
        if (toEntrance.sqrMagnitude < 0.001f)
        {
            toEntrance = tile.transform != null ? tile.transform.forward : Vector3.forward;
        }

        toEntrance.y = 0f;
        toEntrance.Normalize();

        // Even variants shift to one side of that line and odd ones to the other, by 35% of the
        // smaller horizontal extent clamped to 0.8 to 2.2 m; extents of 5 and 3 give 1.05 m.
        float side = request.VariantIndex % 2 == 0 ? -1f : 1f;
        Vector3 side2 = Vector3.Cross(Vector3.up, toEntrance).normalized * side;
        // The shifted point is kept 0.65 m inside the bounds and then re-snapped to the floor by
        // probing from 1 m above it.
        Vector3 position = ClampToBounds(bounds,
            floorPoint + side2 * Mathf.Clamp(Mathf.Min(bounds.extents.x, bounds.extents.z) * 0.35f, 0.8f, 2.2f), 0.65f);
        position = TileFloorPlane.ResolveFloorPoint(tile, position + Vector3.up * 1f);
        Quaternion rotation = BuildFixtureRotation(request, toEntrance);
        Vector3 worldFront = GetFixtureWorldFront(request, rotation, toEntrance);
        // Floor poses use the full front clearance, at least 0.75 m, for the interaction point.
        Vector3 interactionPoint = position + worldFront *
                                   Mathf.Max(0.75f, request.Footprint.FrontClearance) +
                                   Vector3.up * request.Footprint.InteractionHeight;
        // A zero wall normal marks this pose as not wall-backed.
        TryAddCandidate(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch,
            position, rotation, Vector3.zero, interactionPoint, "floor", tier, strict, rejectSummary, result);
    }

    /// <summary>
    /// Returns target * inverse(asset), which turns the asset's local front and up onto the
    /// requested world front and world up. An asset whose LocalFront is +X, asked to face +Z, gets
    /// a yaw of -90 degrees, swinging +X onto +Z.
    /// </summary>
    private static Quaternion BuildFixtureRotation(InteriorPlacementRequest request, Vector3 worldFront)
    {
        Vector3 worldForward = SafeHorizontalAxis(worldFront, Vector3.forward);
        Vector3 localFront = SafeHorizontalAxis(request.Footprint.LocalFront, Vector3.forward);
        Vector3 localUp = SafeAxis(request.Footprint.LocalUp, Vector3.up);
        // A local up nearly parallel to local front (|dot| above 0.98) would make LookRotation
        // degenerate, so world up replaces it.
        if (Mathf.Abs(Vector3.Dot(localFront, localUp)) > 0.98f)
        {
            localUp = Vector3.up;
        }

        Quaternion target = Quaternion.LookRotation(worldForward, Vector3.up);
        Quaternion asset = Quaternion.LookRotation(localFront, localUp);
        return target * Quaternion.Inverse(asset);
    }

    private static Vector3 GetFixtureWorldFront(InteriorPlacementRequest request, Quaternion rotation, Vector3 fallback)
    {
        // Where the asset's front really points after rotation, flattened; the fallback applies
        // when that front is vertical.
        return SafeHorizontalAxis(rotation * request.Footprint.LocalFront, fallback);
    }

    /// <summary>
    /// Flattens to the XZ plane and normalises; a (near) vertical or zero value falls back to the
    /// flattened fallback, then to world forward.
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

    private static Vector3 SafeAxis(Vector3 value, Vector3 fallback)
    {
        // Like SafeHorizontalAxis but keeps the vertical component, with world up as the final
        // fallback.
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
        // Separation is measured to the nearest existing fixture reservation; a negative distance
        // from the registry skips the check.
        if (request.MinSeparationFromOtherFixturesMeters > 0f)
        {
            float nearest = FixtureReservationRegistry.GetNearestReservationCenterDistance(position);
            if (nearest >= 0f && nearest < request.MinSeparationFromOtherFixturesMeters)
            {
                // Strict tiers, or requests that require separation, reject a too-close pose;
                // relaxed tiers keep it with a penalty per metre of shortfall, so 3 m required and
                // 1.5 m found costs 1.5 × 45 = 67.5 points.
                if (strict || request.RequireFixtureSeparation)
                {
                    rejectSummary.Record(source, tier, "fixture-separation");
                    if (DetailedRejectLogging)
                    {
                        LogDetailedReject("[ZENRIRIX.InteriorPlacement] PLAN_REJECT role=" + request.Role +
                                       " tile='" + tile.name + "' source=" + source +
                                       " tier=" + tier +
                                       " reasons=fixture-separation nearest=" + nearest.ToString("0.0") +
                                       " min=" + request.MinSeparationFromOtherFixturesMeters.ToString("0.0"));
                    }

                    return;
                }

                separationPenalty = request.MinSeparationFromOtherFixturesMeters - nearest;
                if (DetailedRejectLogging)
                {
                    LogDetailedReject("[ZENRIRIX.InteriorPlacement] PLAN_DEMOTE role=" + request.Role +
                                   " tile='" + tile.name + "' source=" + source +
                                   " tier=" + tier +
                                   " reasons=fixture-separation nearest=" + nearest.ToString("0.0") +
                                   " penalty=" + (separationPenalty * SeparationShortfallPenaltyPerMeter).ToString("0"));
                }
            }
        }

        // The cheap stage uses an estimated tile-to-entrance path distance; TryPromoteCandidate
        // later swaps it for the expensive path length.
        float path = InteriorAnchorService.EstimateTileEntrancePathDistance(tile, entrances);
        if (!PlacementValidator.ValidateCheap(request, tile, position, rotation, wallNormal, interactionPoint,
                entrances, path, out PlacementValidationResult validation, out Collider wallCollider))
        {
            // Cheap-validation failures are recorded only in relaxed tiers or mainframe tiers.
            if (!strict || (UsesMainframeLadder(request) && MainframePlacementPolicy.IsMainframeTier(tier)))
            {
                rejectSummary.Record(source, tier, validation.PrimaryFailureName());
                if (DetailedRejectLogging)
                {
                    LogDetailedReject("[ZENRIRIX.InteriorPlacement] PLAN_REJECT role=" + request.Role +
                                   " tile='" + tile.name + "' source=" + source +
                                   " tier=" + tier +
                                   " reasons=" + InteriorProbeExporter.FormatReasons(validation.Reasons));
                }
            }

            return;
        }

        // The separation shortfall is kept in metres until here, where it is converted to points
        // and subtracted.
        float score = ScoreCandidate(request, tile, hasReviewHint, reviewHint, importantRoomMismatch,
            position, rotation, path, source, strict) - (separationPenalty * SeparationShortfallPenaltyPerMeter);
        Vector3 worldForward = GetFixtureWorldFront(request, rotation, wallNormal);
        PlacementPose pose = new(position, rotation, wallNormal, interactionPoint, tile, source, score, path, worldForward);
        // The wall collider is kept only for the mainframe ladder, where LogMainframeSafety prints
        // it.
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
        // One approach scratch buffer is shared by all candidates of the tier and allocated only
        // when an approach path is required.
        PlacementValidator.ApproachScratch approachScratch =
            request.RequireDoorwayApproachPath ? new PlacementValidator.ApproachScratch() : null;

        // Candidates arrive sorted best-first and the first to pass expensive validation wins; the
        // order is not revisited after rescoring.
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
        PlacementValidator.ApproachScratch approachScratch =
            request.RequireDoorwayApproachPath ? new PlacementValidator.ApproachScratch() : null;

        for (int i = 0; i < candidates.Count; i++)
        {
            if (TryPromoteCandidate(request, candidates[i], entrances, rejectSummary, approachScratch, out Candidate promoted))
            {
                onSelected?.Invoke(promoted);
                yield break;
            }

            // The budget is checked only after a failed candidate; success ends the coroutine at
            // once.
            if (shouldYield != null && shouldYield())
            {
                yield return null;
            }
        }
    }

    private static bool TryPromoteCandidate(
        InteriorPlacementRequest request,
        Candidate candidate,
        IReadOnlyList<Vector3> entrances,
        RejectSummary rejectSummary,
        PlacementValidator.ApproachScratch scratch,
        out Candidate promoted)
    {
        promoted = default;
        PlacementPose pose = candidate.Pose;
        if (!PlacementValidator.ValidateExpensive(request, pose.Tile, pose.Position, pose.Rotation,
                pose.InteractionPoint, entrances,
                out float path, out PlacementValidationResult expensive, scratch,
                out PlacementValidator.DoorwayApproachResult approach))
        {
            rejectSummary.Record(pose.Source, candidate.FallbackTier, expensive.PrimaryFailureName());
            if (DetailedRejectLogging)
            {
                LogDetailedReject("[ZENRIRIX.InteriorPlacement] PLAN_REJECT role=" + request.Role +
                               " tile='" + pose.TileName + "' source=" + pose.Source +
                               " tier=" + candidate.FallbackTier + " stage=expensive reasons=" +
                               InteriorProbeExporter.FormatReasons(expensive.Reasons));
            }

            return false;
        }

        // Replaces the cheap path estimate with the expensive path length: a candidate scored 305
        // with an estimate of 30 and a measured path of 42 becomes 317.
        float score = candidate.Score - pose.EntrancePathDistance + path;
        PlacementPose revalidated = new(pose.Position, pose.Rotation, pose.WallNormal, pose.InteractionPoint,
            pose.Tile, pose.Source, score, path, pose.Forward);
        // Approach details are stored only for the mainframe ladder, whose safety log reads them.
        promoted = new Candidate(revalidated, score, candidate.FallbackTier, candidate.Validation,
            candidate.WallCollider, expensive,
            UsesMainframeLadder(request) ? approach : default);
        return true;
    }

    private static IReadOnlyList<string> MergeReasons(
        IReadOnlyList<string> cheapReasons,
        IReadOnlyList<string> expensiveReasons)
    {
        // Presized to both counts; a null list counts as empty.
        List<string> merged = new((cheapReasons != null ? cheapReasons.Count : 0) +
                                  (expensiveReasons != null ? expensiveReasons.Count : 0));
        if (cheapReasons != null)
        {
            merged.AddRange(cheapReasons);
        }

        if (expensiveReasons != null)
        {
            merged.AddRange(expensiveReasons);
        }

        return merged;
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
        float area = InteriorAnchorService.GetTileArea(tile);
        float depth = InteriorAnchorService.GetTileDepth(tile);
        int doorways = tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0;
        bool isSideRoom = tile.Placement != null && !tile.Placement.IsOnMainPath;
        // The base score favours long entrance paths, deep tiles and side rooms off the main path,
        // and penalises doorways: path 40, depth 2, side room, 3 doorways gives 40 + 260 + 95 - 90
        // = 305.
        float score = path + depth * DepthScoreWeight + (isSideRoom ? 95f : 0f) - doorways * DoorwayScorePenalty;
        // Uses the lenient classifier, so the non-room penalty hits only tiles that fail even the
        // relaxed room test.
        if (!TileRoomClassifierRuntime.IsRoom(tile, false))
        {
            score -= request.DisallowHallway ? NonRoomRelaxedScorePenalty : HallwayLikeScorePenalty;
        }

        // Role terms: mainframes and large fixtures favour side rooms near 85 m², alarms gain with
        // area up to 160 m², vaults lose 1.5 per variant index, and cameras lose 0.8 per metre
        // from the preferred target.
        switch (request.Role)
        {
            case InteriorPlacementRole.MainframeStandingBackToWall:
                score += SmallerSideRoomScore(area) + (isSideRoom ? 125f : -40f);
                break;
            case InteriorPlacementRole.LargeFloorFixtureBackToWall:
                score += SmallerSideRoomScore(area) * 0.7f + (isSideRoom ? 210f : -90f) + depth * 85f;
                break;
            case InteriorPlacementRole.AlarmWallMounted:
                score += 60f + Mathf.Min(area, 160f) * 0.18f;
                break;
            case InteriorPlacementRole.VaultWallOrFloorSafe:
                score += SmallerSideRoomScore(area) * 0.55f - request.VariantIndex * 1.5f;
                break;
            case InteriorPlacementRole.SupportCoverageCamera:
                if (request.PreferredTarget.HasValue)
                {
                    score -= Vector3.Distance(position, request.PreferredTarget.Value) * 0.8f;
                }

                break;
        }

        // Raycast wall hits outrank bounds and floor poses by 90, relaxed tiers lose 140, and the
        // preferred tile gains 180 whether or not it was forced.
        if (source == "raycast-wall")
        {
            score += 90f;
        }

        if (!strict)
        {
            score -= 140f;
        }

        if (request.PreferredTile != null && ReferenceEquals(tile, request.PreferredTile))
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

    private static bool HasReviewedImportantRooms(Dungeon dungeon, InteriorPlacementRequest request)
    {
        // True when any non-excluded tile carries a hint appropriate to the request; always false
        // for requests that do not use important-room hints.
        if (dungeon?.AllTiles == null || !UsesImportantRoomHints(request))
        {
            return false;
        }

        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            Tile tile = dungeon.AllTiles[i];
            if (tile == null || InteriorAnchorService.IsTileExcludedFromPlacement(tile))
            {
                continue;
            }

            if (InteriorPlacementReviewHints.TryGet(tile, out InteriorPlacementReviewHint hint) &&
                IsAppropriateImportantRoomHint(request, hint))
            {
                return true;
            }
        }

        return false;
    }

/// <summary>
/// Records and logs a reject only for mainframe-ladder requests in a mainframe tier; any other
/// request or tier leaves no trace.
/// </summary>
private static void RecordMainframeReject(
    InteriorPlacementRequest request,
    Tile tile,
    string source,
    string tier,
    string reason,
    RejectSummary rejectSummary)
{
    if (!UsesMainframeLadder(request) || !MainframePlacementPolicy.IsMainframeTier(tier))
    {
        return;
    }

    rejectSummary.Record(source, tier, reason);
    if (DetailedRejectLogging)
    {
        LogDetailedReject("[ZENRIRIX.InteriorPlacement] PLAN_REJECT role=" + request.Role +
                       " tile='" + tile.name + "' source=" + source +
                       " tier=" + tier + " reasons=" + reason);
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

        Tile tile = best.Pose.Tile;
        Collider wall = best.WallCollider;
        Doorway doorway = best.Approach.Doorway;
        Vector3 doorwayLocation = default;
        float inwardDot = 0f;
        if (doorway != null)
        {
            // The doorway's inward direction is the reverse of its forward, flattened; the logged
            // sample point sits 1 m along it.
            Vector3 inward = -doorway.transform.forward;
            inward.y = 0f;
            inward.Normalize();
            doorwayLocation = doorway.transform.position + inward * 1.0f;
            if (tile != null)
            {
                Bounds bounds = tile.Bounds;
                // inwardDot is the cosine between that inward direction and the direction to the
                // tile centre: near 1 means the doorway opens into the tile, negative means it
                // faces away.
                Vector3 toCenter = bounds.center - doorway.transform.position;
                toCenter.y = 0f;
                inwardDot = Vector3.Dot(inward, toCenter.normalized);
            }
        }

        // Without a doorway the metrics print "none", a zero inwardDot and a zero sample point.
        string metrics = string.Format(
            "tile='{0}' usedDoorways={1} wall='{2}' wallBounds={3} doorway='{4}' pathStatus={5} pathLength={6:0.00} straightLineDistance={7:0.00} pathCorners={8} tier={9} ",
            best.Pose.TileName,
            tile != null && tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0,
            wall != null ? wall.name : "none",
            wall != null ? wall.bounds : default,
            doorway != null ? doorway.name : "none",
            best.Approach.Status,
            best.Approach.Length,
            best.Approach.StraightLineDistance,
            best.Approach.CornerCount,
            best.FallbackTier) +
          $"inwardDot={inwardDot:0.000} doorwayInward={1.0f:0.00} doorwaySampleRadius={1.5f:0.00} doorwayStart=({doorwayLocation.x:0.000},{doorwayLocation.y:0.000},{doorwayLocation.z:0.000}) " +
          $"pathStart=({best.Approach.StartOnNavMesh.x:0.000},{best.Approach.StartOnNavMesh.y:0.000},{best.Approach.StartOnNavMesh.z:0.000}) " +
          $"pathTarget=({best.Approach.TargetOnNavMesh.x:0.000},{best.Approach.TargetOnNavMesh.y:0.000},{best.Approach.TargetOnNavMesh.z:0.000})";
        // Tiers the policy marks unsafe log a warning with the reject summary; all others log
        // PLAN_SAFE.
        if (MainframePlacementPolicy.IsUnsafeTier(best.FallbackTier))
        {
            CoreDiagnostics.Log?.LogWarning("[ZENRIRIX.InteriorPlacement] PLAN_UNSAFE " + metrics +
                           " safety=unverified " + rejects.Format());
            return;
        }

        CoreDiagnostics.Log?.LogInfo("[ZENRIRIX.InteriorPlacement] PLAN_SAFE " + metrics);
    }

    private static void LogPlanOk(
        InteriorPlacementRequest request,
        InteriorPlacementProfile profile,
        Candidate best,
        IReadOnlyList<string> reasons)
    {
        // yaw is the Euler Y angle of the final rotation in degrees.
        CoreDiagnostics.Log?.LogInfo("[ZENRIRIX.InteriorPlacement] PLAN_OK profile='" + profile.ProfileKey + "'" +
                       " role=" + request.Role +
                       " tile='" + best.Pose.TileName + "' source=" + best.Pose.Source +
                       " tier=" + best.FallbackTier +
                       " score=" + best.Pose.Score.ToString("0.0") +
                       " pos=(" + best.Pose.Position.x.ToString("0.00") + "," +
                       best.Pose.Position.y.ToString("0.00") + "," +
                       best.Pose.Position.z.ToString("0.00") + ")" +
                       " yaw=" + best.Pose.Rotation.eulerAngles.y.ToString("0.0") +
                       " reasons=" + InteriorProbeExporter.FormatReasons(reasons));
    }

    private static void LogPlanFail(InteriorPlacementRequest request, InteriorPlacementProfile profile,
        RejectSummary rejectSummary)
    {
        CoreDiagnostics.Log?.LogWarning("[ZENRIRIX.InteriorPlacement] PLAN_FAIL role=" + request.Role +
                       " profile='" + profile.ProfileKey + "'" +
                       " reason=no-valid-candidates " + rejectSummary.Format());
    }

    private static bool UsesImportantRoomHints(InteriorPlacementRequest request)
    {
        // Mainframe and vault roles always use review hints; other roles only when they prefer or
        // require important rooms.
        return request != null &&
               (request.PreferImportantRoom ||
                request.RequireImportantRoomWhenReviewed ||
                request.Role == InteriorPlacementRole.MainframeStandingBackToWall ||
                request.Role == InteriorPlacementRole.VaultWallOrFloorSafe);
    }

    private static bool IsAppropriateImportantRoomHint(
        InteriorPlacementRequest request,
        InteriorPlacementReviewHint hint)
    {
        // A role-specific reject disqualifies the hint outright, even when it marks an important
        // room.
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
                // Other roles accept only important-room hints, and only when they prefer or
                // require such rooms.
                return (request.PreferImportantRoom || request.RequireImportantRoomWhenReviewed) &&
                       hint.ImportantRoom;
        }
    }

    private static bool HasObjectiveSafetyReject(
        InteriorPlacementRequest request,
        InteriorPlacementReviewHint hint)
    {
        // Any skybox, furniture or role-specific reject disqualifies the tile; hard rejects need
        // at least two.
        return hint.SkyboxRejectCount > 0 ||
               hint.FurnitureRejectCount > 0 ||
               HasRoleSpecificReject(request, hint) ||
               hint.HardRejectCount >= 2;
    }

    private static bool HasRoleSpecificReject(
        InteriorPlacementRequest request,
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

    private static float ReviewHintScore(InteriorPlacementRequest request, InteriorPlacementReviewHint hint)
    {
        // Appropriate hints earn 220 and other important rooms 120; objective score, positives and
        // rejects then add clamped amounts, and the total is clamped to -260..480. Appropriate,
        // objective 200 (held to 160), 10 positives (8 × 18 = 144) and 1 hard reject (-55) give
        // 220 + 160 + 144 - 55 = 469.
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
            // Role-specific rejects cost 140 each, counting at most four.
            switch (request.Role)
            {
                case InteriorPlacementRole.MainframeStandingBackToWall:
                    score -= Mathf.Clamp(hint.MainframeRejectCount, 0, 4) * 140f;
                    break;
                case InteriorPlacementRole.VaultWallOrFloorSafe:
                    score -= Mathf.Clamp(hint.CompanyStashRejectCount, 0, 4) * 140f;
                    break;
            }
        }

        return Mathf.Clamp(score, -260f, 480f);
    }

    private static bool IsExcludedTile(InteriorPlacementRequest request, Tile tile)
    {
        // A null request or tile is never reported as excluded.
        if (request == null || tile == null)
        {
            return false;
        }

        if (InteriorAnchorService.IsTileExcludedFromPlacement(tile))
        {
            return true;
        }

        if (request.ExcludedTile != null && ReferenceEquals(tile, request.ExcludedTile))
        {
            return true;
        }

        IReadOnlyCollection<Tile> excluded = request.ExcludedTiles;
        if (excluded == null || excluded.Count == 0)
        {
            return false;
        }

        // Excluded tiles are matched by reference; null entries are skipped.
        foreach (Tile t in excluded)
        {
            if (t != null && ReferenceEquals(tile, t))
            {
                return true;
            }
        }

        return false;
    }

    private static float SmallerSideRoomScore(float area)
    {
        // Peaks at 70 for an 85 m² tile and falls 0.45 per square metre either side: 25 at 185 m²,
        // 43 at 25 m², negative beyond about 240 m².
        return 70f - Mathf.Abs(area - 85f) * 0.45f;
    }

    /// <summary>
    /// Picks the bounds wall on the direction's dominant horizontal axis, ties going to x, and
    /// places the pose 0.65 m in from it (never closer than 0.25 m to the centre on that axis),
    /// slid along the wall by 42% of the other extent and held 0.65 m from the corners.
    /// </summary>
    private static Vector3 ResolveBoundsWallPose(
        Tile tile,
        Vector3 direction,
        float floorY,
        InteriorPlacementRequest request,
        out Vector3 normal)
    {
        Bounds bounds = tile.Bounds;
        Vector3 d = direction;
        d.y = 0f;
        // A vertical direction falls back to world forward.
        if (d.sqrMagnitude < 0.001f)
        {
            d = Vector3.forward;
        }

        d.Normalize();
        Vector3 center = bounds.center;
        float inset = 0.65f;
        // Centre at the origin, extents 6 by 4, direction (1, 0, 0.5): x = 6 - 0.65 = 5.35, z =
        // 0.447 × 4 × 0.42 ≈ 0.75, normal (-1, 0, 0) facing back into the tile.
        if (Mathf.Abs(d.x) >= Mathf.Abs(d.z))
        {
            float sign = Mathf.Sign(d.x);
            float z = Mathf.Clamp(center.z + d.z * bounds.extents.z * 0.42f, bounds.min.z + inset,
                bounds.max.z - inset);
            Vector3 pos = new(center.x + sign * Mathf.Max(0.25f, bounds.extents.x - inset), floorY, z);
            normal = new Vector3(-sign, 0f, 0f);
            // Wall-mounted roles are lifted by the footprint's bottom offset, as in the raycast
            // path.
            if (IsWallMountedRole(request.Role))
            {
                pos.y += Mathf.Max(0f, request.Footprint.BottomOffset);
            }

            return pos;
        }

        {
            float sign = Mathf.Sign(d.z);
            float x = Mathf.Clamp(center.x + d.x * bounds.extents.x * 0.42f, bounds.min.x + inset,
                bounds.max.x - inset);
            Vector3 pos = new(x, floorY, center.z + sign * Mathf.Max(0.25f, bounds.extents.z - inset));
            normal = new Vector3(0f, 0f, -sign);
            if (IsWallMountedRole(request.Role))
            {
                pos.y += Mathf.Max(0f, request.Footprint.BottomOffset);
            }

            return pos;
        }
    }

    private static Vector3[] WallDirections(Tile tile, int variant)
    {
        // Tiles without a transform use world axes.
        Vector3 forward = tile != null && tile.transform != null ? tile.transform.forward : Vector3.forward;
        Vector3 right = tile != null && tile.transform != null ? tile.transform.right : Vector3.right;
        // Four axis-aligned and four diagonal directions; the diagonals are left unnormalised and
        // callers flatten and normalise them.
        Vector3[] all =
        {
            forward, right, -forward, -right, forward + right, forward - right, -forward + right, -forward - right
        };
        // The double modulo handles negative variants: -1 gives offset 7, so the rotated list
        // starts with -forward - right.
        int offset = ((variant % all.Length) + all.Length) % all.Length;
        if (offset == 0)
        {
            return all;
        }

        Vector3[] rotated = new Vector3[all.Length];
        for (int i = 0; i < all.Length; i++)
        {
            rotated[i] = all[(i + offset) % all.Length];
        }

        return rotated;
    }

    /// <summary>
    /// Minimum tile area in square metres per role, lower in relaxed tiers; free-standing props use
    /// 30 in both.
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
        // Any positive request value replaces the role default in strict and relaxed tiers alike.
        return request.MinTileAreaSquareMeters > 0f
            ? request.MinTileAreaSquareMeters
            : MinAreaForRole(request.Role, strict);
    }

    /// <summary>
    /// Height above the floor where wall raycasts start; it does not set the fixture's final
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
        // Only alarms and generic wall fixtures are lifted off the floor by their footprint's
        // bottom offset.
        return role == InteriorPlacementRole.AlarmWallMounted ||
               role == InteriorPlacementRole.GenericWallFixture;
    }

    private static int ResolveCollisionMask()
    {
        // Prefers the round's combined collider, room and default mask; without a round it uses
        // the Room layer, or every layer when that layer is not defined.
        StartOfRound start = StartOfRound.Instance;
        if (start != null)
        {
            return start.collidersAndRoomMaskAndDefault;
        }

        int roomLayer = LayerMask.NameToLayer("Room");
        return roomLayer >= 0 ? 1 << roomLayer : ~0;
    }

    /// <summary>
    /// Read on each use, so changing the diagnostics flag affects the very next reject.
    /// </summary>
    private static bool DetailedRejectLogging => CoreDiagnostics.DetailedPlacementRejectLogging;

    private static void LogDetailedReject(string message)
    {
        CoreDiagnostics.Log?.LogDebug(message);
    }

    private static Vector3 ClampToBounds(Bounds bounds, Vector3 position, float inset)
    {
        // Clamps x and z only; y is left as the caller set it.
        position.x = Mathf.Clamp(position.x, bounds.min.x + inset, bounds.max.x - inset);
        position.z = Mathf.Clamp(position.z, bounds.min.z + inset, bounds.max.z - inset);
        return position;
    }

    private static int CompareCandidates(Candidate a, Candidate b)
    {
        // Highest score first; ties ordered by tile name, then source, with ordinal comparison.
        int cmp = b.Score.CompareTo(a.Score);
        if (cmp != 0)
        {
            return cmp;
        }

        cmp = string.CompareOrdinal(a.Pose.TileName, b.Pose.TileName);
        return cmp != 0 ? cmp : string.CompareOrdinal(a.Pose.Source, b.Pose.Source);
    }

    /// <summary>
    /// Cached grid-fit result for one tile, tied to the request instance it was computed for.
    /// </summary>
    private readonly struct FreeStandingFit
    {
        public readonly InteriorPlacementRequest Request;
        public readonly bool Found;
        public readonly Vector3 Position;
        public readonly Vector3 Forward;

        public FreeStandingFit(InteriorPlacementRequest request, bool found, Vector3 position, Vector3 forward)
        {
            Request = request;
            Found = found;
            Position = position;
            Forward = forward;
        }
    }

    /// <summary>
    /// Keyed by tile; an entry is a hit only for the same request object, so within one plan every
    /// tier reuses a tile's fit.
    /// </summary>
    private static readonly Dictionary<Tile, FreeStandingFit> FreeStandingFits = new();

    private static InteriorPlacementRequest PrepareFreeStandingRequest(InteriorPlacementRequest request)
    {
        if (request == null || request.Role != InteriorPlacementRole.FreeStandingFloorProp)
        {
            return request;
        }

        // Clearing here, together with the fresh copy, means no fit from an earlier request is
        // reused.
        FreeStandingFits.Clear();
        // The copy drops every wall requirement and instead requires a reachable interaction point
        // and a doorway approach path, and it rejects hallways and entrance rooms.
        InteriorPlacementRequest copy = request.Copy();
        copy.RequireWallContact = false;
        copy.RequireStructuralWallPatch = false;
        copy.RequireBodyClearance = false;
        copy.RequireReachableInteractionPoint = true;
        copy.RequireDoorwayApproachPath = true;
        copy.DisallowHallway = true;
        copy.AllowEntranceRoom = false;
        return copy;
    }

    // Returns true when the tile is rejected for the free-standing role. Shared by BuildCandidates and the
    // budgeted path so both agree with the cheap gates applied for every other fixture.
    private static bool RejectFreeStandingTile(InteriorPlacementRequest request, Tile tile, float area,
        IReadOnlyList<Vector3> entrances, bool strict, string tier, RejectSummary rejectSummary)
    {
        // Checks run in the order area, entrance room, room classification, and the first failure
        // is the recorded reason. Unlike the mainframe gates these always record, and the strict
        // classifier is used only in strict tiers.
        string reason = null;
        if (area < MinAreaForRequest(request, strict))
        {
            reason = "tile-area";
        }
        else if (PlacementValidator.IsEntranceTile(tile, entrances))
        {
            reason = "entrance-room";
        }
        else if (!TileRoomClassifierRuntime.IsRoom(tile, strict))
        {
            reason = "tile-not-room";
        }

        if (reason == null)
        {
            return false;
        }

        rejectSummary.Record("tile", tier, reason);
        if (DetailedRejectLogging)
        {
            LogDetailedReject("[ZENRIRIX.InteriorPlacement] PLAN_REJECT role=" + request.Role +
                           " tile='" + tile.name + "' source=tile tier=" + tier +
                           " reasons=" + reason + " area=" + area.ToString("0.0"));
        }

        return true;
    }

    private static void AddFreeStandingCandidate(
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
        // A tile without a clear centred spot records no-clear-centre, with the requested ring
        // radius in the detailed log.
        if (!TryResolveFreeStandingFit(request, tile, out Vector3 position, out Vector3 forward))
        {
            rejectSummary.Record(FreeStandingSource, tier, "no-clear-centre");
            if (DetailedRejectLogging)
            {
                LogDetailedReject("[ZENRIRIX.InteriorPlacement] PLAN_REJECT role=" + request.Role +
                               " tile='" + tile.name + "' source=" + FreeStandingSource +
                               " tier=" + tier + " reasons=no-clear-centre ring=" +
                               request.FreeStandingClearanceRadiusMeters.ToString("0.00"));
            }

            return;
        }


        Quaternion rotation = BuildFixtureRotation(request, forward);
        Vector3 worldFront = GetFixtureWorldFront(request, rotation, forward);
        // The interaction point sits at 55% of front clearance with no minimum, unlike the wall
        // and floor poses.
        Vector3 interactionPoint = position + worldFront * (request.Footprint.FrontClearance * 0.55f) +
                                   Vector3.up * request.Footprint.InteractionHeight;
        TryAddCandidate(request, tile, entrances, hasReviewHint, reviewHint, importantRoomMismatch,
            position, rotation, Vector3.zero, interactionPoint, FreeStandingSource, tier,
            strict, rejectSummary, result);
    }

    private static bool TryResolveFreeStandingFit(InteriorPlacementRequest request, Tile tile,
        out Vector3 position, out Vector3 forward)
    {
        // A miss runs the grid fit and stores its outcome, failures included, so a tile with no
        // fit is not rebuilt by later tiers of the same plan.
        if (FreeStandingFits.TryGetValue(tile, out FreeStandingFit cached) && ReferenceEquals(cached.Request, request))
        {
            position = cached.Position;
            forward = cached.Forward;
            return cached.Found;
        }

        bool found = FitFreeStanding(request, tile, out position, out forward);
        FreeStandingFits[tile] = new FreeStandingFit(request, found, position, forward);
        return found;
    }

    private static bool FitFreeStanding(InteriorPlacementRequest request, Tile tile,
        out Vector3 position, out Vector3 forward)
    {
        position = Vector3.zero;
        forward = Vector3.zero;

        FixtureFootprint footprint = request.Footprint;
        // Needed ceiling is the footprint height plus 0.5 m headroom, never below 2 m; this writes
        // into the shared settings before the grid reads them.
        FreeStandingGridSettings.MinCeilingMeters =
            Mathf.Max(FreeStandingMinCeilingMeters, footprint.Size.y + FreeStandingHeadroomMeters);

        TileClearanceGrid grid = new();
        // synchronous drain — the sampling is identical for a one-shot build, so candidate counts and
        // scoring all match the budgeted path
        IEnumerator gridBuild = TileClearanceGrid.Build(tile, FreeStandingGridSettings, raycastBodyBlockers: false,
            shouldYield: null, results: grid);
        // The build coroutine is drained to completion with no yield callback, and bodies are not
        // raycast as blockers.
        while (gridBuild.MoveNext())
        {
        }

        // No cells or no detected floor plane means no fit.
        if (grid.CellCount <= 0 || !grid.HasFloorPlane)
        {
            return false;
        }

        // The fixture faces the nearest used doorway, or the grid's forward axis without one; the
        // reaches below are measured in that orientation.
        forward = FreeStandingFacing(tile, grid.Forward);
        Quaternion rotation = BuildFixtureRotation(request, forward);
        Vector3 axisX = rotation * Vector3.right;
        Vector3 axisY = rotation * Vector3.up;
        Vector3 axisZ = rotation * Vector3.forward;
        Vector3 half = footprint.Size * 0.5f;
        // The footprint reach is taken separately along the grid's two axes, since its long horizontal
        // axis may lie along the tile's short grid axis.
        float reachRight = BoxReach(half, axisX, axisY, axisZ, grid.Right);
        float reachForward = BoxReach(half, axisX, axisY, axisZ, grid.Forward);
        // The requested ring is widened by the rotation's largest horizontal spread onto a grid
        // axis: 1 when aligned with the grid, about 1.414 at 45 degrees, so a 1 m ring becomes
        // 1.414 m.
        float ringRadius = Mathf.Max(0f, request.FreeStandingClearanceRadiusMeters) *
                           Mathf.Max(
                               Mathf.Abs(Vector3.Dot(axisX, grid.Right)) + Mathf.Abs(Vector3.Dot(axisZ, grid.Right)),
                               Mathf.Abs(Vector3.Dot(axisX, grid.Forward)) + Mathf.Abs(Vector3.Dot(axisZ, grid.Forward)));
        int totalCells = grid.CellCount;
        // Only the first CellCount entries of the shared mask are written for this grid.
        for (int cell = 0; cell < totalCells; cell++)
        {
            FreeStandingClearMask[cell] = grid.States[cell] == TileClearanceCellState.Clear;
        }

        // Reaches and ring radius are converted to cell counts with a 0.5 m step before the
        // centred search over the clear mask.
        if (!FreeStandingFitMath.TryFindCentredFit(FreeStandingClearMask, grid.CellsX, grid.CellsZ,
                FreeStandingFitMath.HalfCellsFor(reachRight, clearanceStep: 0.5f),
                FreeStandingFitMath.HalfCellsFor(reachForward, clearanceStep: 0.5f),
                FreeStandingFitMath.CellsFor(ringRadius, clearanceStep: 0.5f),
                out int chosenX, out int chosenZ))
        {
            return false;
        }

        // Floor points are stored row by row along x, so cell (x, z) is at index z × CellsX + x.
        position = grid.FloorPoints[chosenZ * grid.CellsX + chosenX];
        return true;
    }

    // support function of the OBB (half + transformed by rotation) over a world direction; rotations are
    // orthonormal so the max-extent-on-axis projection is exact.
    private static float BoxReach(Vector3 half, Vector3 axisX, Vector3 axisY, Vector3 axisZ, Vector3 direction)
    {
        // A half-size of (0.5, 1, 1.5) whose local z lies along the grid's right axis reaches 1.5
        // m along right and 0.5 m along forward.
        return half.x * Mathf.Abs(Vector3.Dot(axisX, direction)) +
               half.y * Mathf.Abs(Vector3.Dot(axisY, direction)) +
               half.z * Mathf.Abs(Vector3.Dot(axisZ, direction));
    }

    private static Vector3 FreeStandingFacing(Tile tile, Vector3 fallback)
    {
        // Picks the used doorway closest to the tile centre by squared horizontal distance,
        // ignoring any within 1 cm of the centre; with none left the fallback direction is kept.
        Vector3 center = tile.Bounds.center;
        Vector3 facing = fallback;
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

                Vector3 toDoorway = doorway.transform.position - center;
                toDoorway.y = 0f;
                float dist = toDoorway.sqrMagnitude;
                if (dist < 0.0001f || dist >= nearest)
                {
                    continue;
                }

                nearest = dist;
                facing = toDoorway;
            }
        }

        return SafeHorizontalAxis(facing, fallback);
    }
}
