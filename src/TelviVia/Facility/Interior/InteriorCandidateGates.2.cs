/*
 * Decides whether a measured interior tile may be picked, and ranks the tiles that may. A rules
 * value built per profile supplies thresholds and weights, and Evaluate combines it with one
 * tile's metrics. Three hard gates reject a tile outright. Soft gates that fail only add a numeric
 * shortfall and demote the tier. Score and the shortfall use the same weights, so a near miss
 * costs roughly what the missing amount would have earned. Compare then orders two verdicts by
 * tier, by score net of shortfall and by raw metrics, and finally by name, so equal candidates
 * sort the same way every time.
 */
using System;

namespace TelviVia.Facility.Interior
{
    // Semantic gate thresholds and scoring weights for one profile.
    internal readonly struct InteriorCandidateRules
    {
        /// <summary>
        /// Hard gate: a tile with less area is rejected whatever its other metrics are.
        /// </summary>
        internal readonly float MinArea;
        internal readonly float MinDepth;
        internal readonly float MinBranchDepth;
        /// <summary>
        /// Floor for the branch depth of ShadowRaid main-path tiles; a tile under it is also under
        /// MinBranchDepth, so both shortfalls are added.
        /// </summary>
        internal readonly float AbsoluteMinBranchDepth;
        /// <summary>
        /// Path and horizontal minimums act together: the proximity gate fails only when a tile is
        /// under both at once.
        /// </summary>
        internal readonly float MinPathDistance;
        internal readonly float MinHorizontalDistance;
        /// <summary>
        /// Doorway count range; a count outside it demotes the tile but never rejects it.
        /// </summary>
        internal readonly int MinDoorways;
        internal readonly int MaxDoorways;
        /// <summary>
        /// Weights are used twice: Score multiplies the metrics by them, and Evaluate uses them to
        /// price how far a metric falls short of its threshold.
        /// </summary>
        internal readonly float HorizontalWeight;
        internal readonly float DepthWeight;
        internal readonly float BranchWeight;
        internal readonly float AreaWeight;
        /// <summary>
        /// Added when the tile is off the main path; MainPathPenalty is added instead when it is on
        /// it, so the penalty is stored as a negative number.
        /// </summary>
        internal readonly float BranchRoomBonus;
        internal readonly float MainPathPenalty;
        /// <summary>
        /// Given to tiles with two or fewer doorways; Evaluate also charges it once for each
        /// doorway missing under MinDoorways.
        /// </summary>
        internal readonly float LowDoorwayBonus;
        /// <summary>
        /// Subtracted per doorway above three in Score, and charged per doorway over MaxDoorways in
        /// Evaluate.
        /// </summary>
        internal readonly float ExtraDoorwayPenalty;

        // Minimum tile area for the generic profile.
        internal const float GenericMinTileArea = 28f;

        internal InteriorCandidateRules(
            float minArea,
            float minDepth,
            float minBranchDepth,
            float absoluteMinBranchDepth,
            float minPathDistance,
            float minHorizontalDistance,
            int minDoorways,
            int maxDoorways,
            float horizontalWeight,
            float depthWeight,
            float branchWeight,
            float areaWeight,
            float branchRoomBonus,
            float mainPathPenalty,
            float lowDoorwayBonus,
            float extraDoorwayPenalty)
        {
            MinArea = minArea;
            MinDepth = minDepth;
            MinBranchDepth = minBranchDepth;
            AbsoluteMinBranchDepth = absoluteMinBranchDepth;
            MinPathDistance = minPathDistance;
            MinHorizontalDistance = minHorizontalDistance;
            MinDoorways = minDoorways;
            MaxDoorways = maxDoorways;
            HorizontalWeight = horizontalWeight;
            DepthWeight = depthWeight;
            BranchWeight = branchWeight;
            AreaWeight = areaWeight;
            BranchRoomBonus = branchRoomBonus;
            MainPathPenalty = mainPathPenalty;
            LowDoorwayBonus = lowDoorwayBonus;
            ExtraDoorwayPenalty = extraDoorwayPenalty;
        }

        /// <summary>
        /// Only ShadowRaid gets its own values; every other profile value falls through to the
        /// generic set.
        /// </summary>
        internal static InteriorCandidateRules Create(InteriorSelectionProfile profile)
        {
            // ShadowRaid demands more area, depth and distance from entrances, requires at least
            // one doorway, and makes a main-path tile cost 180 instead of 20.
            if (profile == InteriorSelectionProfile.ShadowRaid)
            {
                return new InteriorCandidateRules(
                    minArea: 44f,
                    minDepth: 0.55f,
                    minBranchDepth: 0.28f,
                    absoluteMinBranchDepth: 0.12f,
                    minPathDistance: 95f,
                    minHorizontalDistance: 48f,
                    minDoorways: 1,
                    maxDoorways: 4,
                    horizontalWeight: 0.6f,
                    depthWeight: 430f,
                    branchWeight: 260f,
                    areaWeight: 0.28f,
                    branchRoomBonus: 130f,
                    mainPathPenalty: -180f,
                    lowDoorwayBonus: 35f,
                    extraDoorwayPenalty: 26f);
            }

            // Generic set: with MinDoorways 0 the lower doorway gate fails only on a negative
            // count.
            return new InteriorCandidateRules(
                minArea: GenericMinTileArea,
                minDepth: 0.22f,
                minBranchDepth: 0f,
                absoluteMinBranchDepth: 0f,
                minPathDistance: 30f,
                minHorizontalDistance: 18f,
                minDoorways: 0,
                maxDoorways: 6,
                horizontalWeight: 0.55f,
                depthWeight: 240f,
                branchWeight: 150f,
                areaWeight: 0.25f,
                branchRoomBonus: 70f,
                mainPathPenalty: -20f,
                lowDoorwayBonus: 35f,
                extraDoorwayPenalty: 18f);
        }
    }

    // All semantic measurements needed to judge one interior tile candidate.
    internal readonly struct InteriorCandidateMetrics
    {
        internal readonly float Area;
        internal readonly Placement.TileRoomVerdict RoomVerdict;
        internal readonly bool HasNavMesh;
        internal readonly bool Reachable;
        internal readonly float NormalizedDepth;
        internal readonly float NormalizedBranchDepth;
        /// <summary>
        /// Added to the score without a weight, so one unit of path distance is worth one point.
        /// </summary>
        internal readonly float PathDistance;
        internal readonly float HorizontalDistance;
        /// <summary>
        /// Drives three separate terms: a bonus at two or fewer doorways, a penalty beyond three,
        /// and soft gates outside the MinDoorways to MaxDoorways range.
        /// </summary>
        internal readonly int DoorwayCount;
        internal readonly bool IsOnMainPath;

        internal InteriorCandidateMetrics(
            float area,
            Placement.TileRoomVerdict roomVerdict,
            bool hasNavMesh,
            bool reachable,
            float normalizedDepth,
            float normalizedBranchDepth,
            float pathDistance,
            float horizontalDistance,
            int doorwayCount,
            bool isOnMainPath)
        {
            Area = area;
            RoomVerdict = roomVerdict;
            HasNavMesh = hasNavMesh;
            Reachable = reachable;
            NormalizedDepth = normalizedDepth;
            NormalizedBranchDepth = normalizedBranchDepth;
            PathDistance = pathDistance;
            HorizontalDistance = horizontalDistance;
            DoorwayCount = doorwayCount;
            IsOnMainPath = isOnMainPath;
        }
    }

    /// <summary>
    /// Result of Evaluate: a tier, the raw score, the summed soft-gate shortfall and a readable
    /// reason.
    /// </summary>
    internal readonly struct InteriorCandidateVerdict
    {
        internal readonly InteriorCandidateTier Tier;
        /// <summary>
        /// Raw score: path and horizontal distance plus the configured depth,
        /// branch, area, path-role and doorway terms.
        /// </summary>
        internal readonly float Score;
        /// <summary>
        /// Zero both for rejected and for fully passing candidates; positive only when a soft gate
        /// failed.
        /// </summary>
        internal readonly float SoftShortfall;
        internal readonly string Reason;

        internal InteriorCandidateVerdict(
            InteriorCandidateTier tier,
            float score,
            float softShortfall,
            string reason)
        {
            Tier = tier;
            Score = score;
            SoftShortfall = softShortfall;
            // Every verdict carries a non-null reason, because a null reason is stored as empty.
            Reason = reason ?? string.Empty;
        }

        /// <summary>
        /// Every tier except Rejected can be chosen, including soft failures and non-rooms; Compare
        /// decides among them.
        /// </summary>
        internal bool Selectable => Tier != InteriorCandidateTier.Rejected;
        internal bool PassedAllGates => Tier == InteriorCandidateTier.RoomStrict;

        /// <summary>
        /// Ranking value: the raw score minus how far the candidate falls
        /// short of the room-quality thresholds. Passed candidates have a zero
        /// shortfall.
        /// </summary>
        internal float RankScore => Score - SoftShortfall;
    }

    /// <summary>
    /// Pure semantic predicate for interior tile candidates.
    ///
    /// String reasons are diagnostic only; consumers must use Tier/Score rather
    /// than parsing them.
    /// </summary>
    internal static class InteriorCandidateGates
    {
        /// <summary>
        /// Generic example: path 40, horizontal 20, depth 0.5, branch 0.2, area 40, off the main
        /// path, 2 doorways gives 40 + 11 + 120 + 30 + 10 + 70 + 35 = 316. Three doorways earn
        /// neither the bonus nor the penalty; five subtract twice the penalty.
        /// </summary>
        internal static float Score(
            in InteriorCandidateRules rules,
            in InteriorCandidateMetrics m)
        {
            return m.PathDistance
                + (m.HorizontalDistance * rules.HorizontalWeight)
                + (m.NormalizedDepth * rules.DepthWeight)
                + (m.NormalizedBranchDepth * rules.BranchWeight)
                + (m.Area * rules.AreaWeight)
                + (m.IsOnMainPath ? rules.MainPathPenalty : rules.BranchRoomBonus)
                + (m.DoorwayCount <= 2 ? rules.LowDoorwayBonus : 0f)
                - UnityEngine.Mathf.Max(0, m.DoorwayCount - 3) * rules.ExtraDoorwayPenalty;
        }

        /// <summary>
        /// The hard gates decide Rejected and the soft gates only add shortfall; room status then
        /// chooses among the four other tiers.
        /// </summary>
        internal static InteriorCandidateVerdict Evaluate(
            InteriorSelectionProfile profile,
            in InteriorCandidateRules rules,
            in InteriorCandidateMetrics m)
        {
            // Computed before the gates, so even a rejected verdict carries its score.
            float score = Score(rules, m);

            // Hard gates run in the order area, NavMesh, reachability. The first failure returns
            // Rejected with zero shortfall, so later gates are not reported.
            if (m.Area < rules.MinArea)
            {
                return new InteriorCandidateVerdict(
                    InteriorCandidateTier.Rejected,
                    score,
                    0f,
                    $"area {m.Area:0.0} < {rules.MinArea:0.0}");
            }

            if (!m.HasNavMesh)
            {
                return new InteriorCandidateVerdict(
                    InteriorCandidateTier.Rejected, score, 0f, "no nearby NavMesh");
            }

            if (!m.Reachable)
            {
                return new InteriorCandidateVerdict(
                    InteriorCandidateTier.Rejected, score, 0f, "unreachable from entrance");
            }

            float shortfall = 0f;
            // The ??= assignments below keep only the message of the first failing soft gate,
            // while shortfall keeps summing every failure.
            string firstFailure = null;

            // ShadowRaid example: depth 0.45 against 0.55 adds 0.10 * 430 = 43.
            if (m.NormalizedDepth < rules.MinDepth)
            {
                shortfall += (rules.MinDepth - m.NormalizedDepth) * rules.DepthWeight;
                firstFailure ??= $"depth {m.NormalizedDepth:0.00} < {rules.MinDepth:0.00}";
            }

            // A tile far enough by either measure passes. ShadowRaid example with path 80 and
            // horizontal 40: adds 15 + 8 * 0.6 = 19.8.
            if (m.PathDistance < rules.MinPathDistance
                && m.HorizontalDistance < rules.MinHorizontalDistance)
            {
                shortfall += (rules.MinPathDistance - m.PathDistance)
                    + ((rules.MinHorizontalDistance - m.HorizontalDistance) * rules.HorizontalWeight);
                firstFailure ??= $"too close to entrances path={m.PathDistance:0.0}, horizontal={m.HorizontalDistance:0.0}";
            }

            // Each missing doorway costs LowDoorwayBonus; in ShadowRaid, zero doorways adds 35.
            if (m.DoorwayCount < rules.MinDoorways)
            {
                shortfall += (rules.MinDoorways - m.DoorwayCount) * rules.LowDoorwayBonus;
                firstFailure ??= $"doorways {m.DoorwayCount} < {rules.MinDoorways}";
            }

            // ShadowRaid example with 6 doorways: adds 2 * 26 = 52.
            if (m.DoorwayCount > rules.MaxDoorways)
            {
                shortfall += (m.DoorwayCount - rules.MaxDoorways) * rules.ExtraDoorwayPenalty;
                firstFailure ??= $"doorways {m.DoorwayCount} > {rules.MaxDoorways}";
            }

            // These gates are switched on by the profile argument, not by the rules, and apply
            // only to main-path tiles; branch tiles skip them.
            if (profile == InteriorSelectionProfile.ShadowRaid && m.IsOnMainPath)
            {
                if (m.NormalizedBranchDepth < rules.MinBranchDepth)
                {
                    shortfall += (rules.MinBranchDepth - m.NormalizedBranchDepth)
                        * rules.BranchWeight;
                    firstFailure ??= $"main-path transit room branch={m.NormalizedBranchDepth:0.00} < {rules.MinBranchDepth:0.00}";
                }

                // Example with branch 0.10: the first check adds 0.18 * 260 = 46.8 and this one
                // adds 0.02 * 260 = 5.2, 52 in total, and the reason names the first check.
                if (m.NormalizedBranchDepth < rules.AbsoluteMinBranchDepth)
                {
                    shortfall += (rules.AbsoluteMinBranchDepth - m.NormalizedBranchDepth)
                        * rules.BranchWeight;
                    firstFailure ??= $"insufficient leaf feel branch={m.NormalizedBranchDepth:0.00}";
                }
            }

            // Room status only splits the tier; it never adds shortfall and never rejects.
            bool isRoom = m.RoomVerdict.IsRoom;
            bool gatesPassed = firstFailure == null;
            InteriorCandidateTier tier;
            if (isRoom)
                tier = gatesPassed ? InteriorCandidateTier.RoomStrict : InteriorCandidateTier.RoomSoftFailure;
            else
                tier = gatesPassed ? InteriorCandidateTier.NonRoomStrict : InteriorCandidateTier.NonRoomSoftFailure;

            string roomReason = isRoom ? "room" : $"not a room ({m.RoomVerdict.ToString()})";
            string reason = gatesPassed
                ? roomReason + "; gates passed (" + (m.IsOnMainPath ? "main path" : "branch/leaf") + ")"
                : $"{roomReason}; {firstFailure} (shortfall {shortfall:0.0})";

            return new InteriorCandidateVerdict(tier, score, shortfall, reason);
        }

        /// <summary>
        /// Deterministic best-wins order used for candidate replacement.
        /// A negative result means <paramref name="a"/> replaces <paramref name="b"/>.
        /// </summary>
        internal static int Compare(
            in InteriorCandidateVerdict a,
            in InteriorCandidateMetrics am,
            string aName,
            in InteriorCandidateVerdict b,
            in InteriorCandidateMetrics bm,
            string bName)
        {
            // Tiers compare by enum value, so a lower-valued tier always replaces a higher one,
            // whatever the scores.
            int tierCompare = a.Tier.CompareTo(b.Tier);
            if (tierCompare != 0)
                return tierCompare;

            // Operands are swapped so that the higher RankScore gives a negative result for a.
            // Example: a scores 300 with shortfall 43 (rank 257) and b scores 250 with none (rank
            // 250), so a wins.
            int scoreCompare = b.RankScore.CompareTo(a.RankScore);
            if (scoreCompare != 0)
                return scoreCompare;

            // Remaining ties prefer greater depth, then greater branch depth, then larger area;
            // each comparison swaps its operands for the same reason.
            int depthCompare = bm.NormalizedDepth.CompareTo(am.NormalizedDepth);
            if (depthCompare != 0)
                return depthCompare;

            int branchCompare = bm.NormalizedBranchDepth.CompareTo(am.NormalizedBranchDepth);
            if (branchCompare != 0)
                return branchCompare;

            int areaCompare = bm.Area.CompareTo(am.Area);
            if (areaCompare != 0)
                return areaCompare;

            // The ordinal name comparison makes the order repeatable. Null names count as empty,
            // so zero comes back only when the names are equal and everything else ties.
            return string.CompareOrdinal(aName ?? string.Empty, bName ?? string.Empty);
        }
    }
}
