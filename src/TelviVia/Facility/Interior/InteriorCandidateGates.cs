/*
 * Scores candidate control rooms and sorts them into tiers, using only plain numbers the caller
 * gathered from the scene. A profile picks one set of thresholds and weights through
 * InteriorCandidateRules.Create. Evaluate feeds those rules and one candidate's
 * InteriorCandidateMetrics into Score, applies three hard gates that reject outright, and then
 * adds up a shortfall for each soft gate that is missed instead of rejecting. The resulting
 * InteriorCandidateVerdict carries the tier, raw score, shortfall and a readable reason. Compare
 * orders verdicts by tier, then by score minus shortfall, then by depth, branch depth, area and
 * name. Nothing here holds state, so calls may come in any order.
 */
using UnityEngine;

namespace TelviVia.Facility.Interior
{
    /// <summary>Per-candidate scoring facts for a control room, gathered by the caller (Unity scene queries) and handed to the pure evaluation core.</summary>
    internal readonly struct InteriorCandidateMetrics
    {
        /// <summary>
        /// Used both by the hard MinArea gate and, scaled by AreaWeight, as part of Score.
        /// </summary>
        internal readonly float Area;
        /// <summary>
        /// Only its IsRoom flag is read here; it splits selectable candidates into room and
        /// connector tiers, and its text goes into the reason when it is not a room.
        /// </summary>
        internal readonly Placement.TileRoomVerdict RoomVerdict;
        internal readonly bool HasNavMesh;
        /// <summary>
        /// HasNavMesh and Reachable are hard gates: a false in either makes Evaluate reject the
        /// candidate whatever its score.
        /// </summary>
        internal readonly bool Reachable;
        /// <summary>
        /// Both depths enter Score multiplied by DepthWeight and BranchWeight; branch depth is
        /// gated only for main-path rooms under the ShadowRaid profile.
        /// </summary>
        internal readonly float NormalizedDepth;
        internal readonly float NormalizedBranchDepth;
        /// <summary>
        /// Path and horizontal distance form one soft gate that fails only when both are short;
        /// PathDistance adds to Score at full weight while HorizontalDistance is scaled by
        /// HorizontalWeight.
        /// </summary>
        internal readonly float PathDistance;
        internal readonly float HorizontalDistance;
        /// <summary>
        /// Two or fewer doorways earn LowDoorwayBonus in Score, and each doorway beyond three
        /// subtracts ExtraDoorwayPenalty.
        /// </summary>
        internal readonly int DoorwayCount;
        /// <summary>
        /// Chooses between MainPathPenalty and BranchRoomBonus in Score, and switches on the
        /// ShadowRaid branch-depth gates in Evaluate.
        /// </summary>
        internal readonly bool IsOnMainPath;

        internal InteriorCandidateMetrics(
            float area, Placement.TileRoomVerdict roomVerdict, bool hasNavMesh, bool reachable,
            float normalizedDepth, float normalizedBranchDepth,
            float pathDistance, float horizontalDistance, int doorwayCount, bool isOnMainPath)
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

    /// <summary>Outcome of evaluating one candidate against the gates with graceful degradation.</summary>
    internal readonly struct InteriorCandidateVerdict
    {
        internal readonly InteriorCandidateTier Tier;
        internal readonly float Score;
        /// <summary>
        /// Zero for rejected candidates and for ones that passed every soft gate; otherwise the
        /// weighted sum of how far each missed soft gate fell short.
        /// </summary>
        internal readonly float SoftShortfall;
        /// <summary>
        /// Names only the first soft-gate failure, even when several failures were added to the
        /// shortfall.
        /// </summary>
        internal readonly string Reason;

        internal InteriorCandidateVerdict(InteriorCandidateTier tier, float score, float softShortfall, string reason)
        {
            Tier = tier;
            Score = score;
            SoftShortfall = softShortfall;
            Reason = reason ?? string.Empty;
        }

        /// <summary>
        /// Every tier except Rejected can still be chosen, including both relaxed tiers.
        /// </summary>
        internal bool Selectable => Tier != InteriorCandidateTier.Rejected;

        /// <summary>
        /// Only a room that also passed every soft gate counts; a connector that passed them all is
        /// ConnectorStrict, not this.
        /// </summary>
        internal bool PassedAllGates => Tier == InteriorCandidateTier.RoomStrict;

        /// <summary>
        /// Ranking key within a tier: the pure score minus how far the candidate fell short of its gates.
        /// </summary>
        internal float RankScore => Score - SoftShortfall;
    }

    /// <summary>
    /// The magnitude of every candidate gate. Room intent is fixed by profile; exploration range
    /// is supplied by the existing map-size tuning.
    /// </summary>
    internal readonly struct InteriorCandidateRules
    {
        /// <summary>
        /// The generic profile's MinArea; the ShadowRaid profile asks for 44 instead.
        /// </summary>
        internal const float GenericMinTileArea = 28f;

        internal readonly float MinArea;
        internal readonly float MinDepth;
        internal readonly float MinBranchDepth;
        /// <summary>
        /// A second, lower branch-depth floor for ShadowRaid main-path rooms; a room below it is
        /// charged by both branch gates, so the two shortfalls stack.
        /// </summary>
        internal readonly float AbsoluteMinBranchDepth;
        internal readonly float MinPathDistance;
        internal readonly float MinHorizontalDistance;
        internal readonly int MinDoorways;
        internal readonly int MaxDoorways;
        internal readonly float HorizontalWeight;
        internal readonly float DepthWeight;
        internal readonly float BranchWeight;
        internal readonly float AreaWeight;
        internal readonly float BranchRoomBonus;
        /// <summary>
        /// Added in Score, so a negative value here lowers the score of main-path rooms; it
        /// replaces BranchRoomBonus rather than adding to it.
        /// </summary>
        internal readonly float MainPathPenalty;
        /// <summary>
        /// Also serves as the price per missing doorway when DoorwayCount is below MinDoorways.
        /// </summary>
        internal readonly float LowDoorwayBonus;
        /// <summary>
        /// Also serves as the price per doorway above MaxDoorways in the soft gate, on top of the
        /// per-doorway cut Score already takes beyond three.
        /// </summary>
        internal readonly float ExtraDoorwayPenalty;

        internal InteriorCandidateRules(
            float minArea, float minDepth, float minBranchDepth, float absoluteMinBranchDepth,
            float minPathDistance, float minHorizontalDistance, int minDoorways, int maxDoorways,
            float horizontalWeight, float depthWeight, float branchWeight, float areaWeight,
            float branchRoomBonus, float mainPathPenalty, float lowDoorwayBonus, float extraDoorwayPenalty)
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
        /// Every profile other than ShadowRaid gets the generic set below.
        /// </summary>
        internal static InteriorCandidateRules Create(InteriorSelectionProfile profile)
        {
            // ShadowRaid demands larger, deeper rooms farther from the entrances, at least one and
            // at most four doorways, and charges main-path rooms 180 instead of 20.
            if (profile == InteriorSelectionProfile.ShadowRaid)
            {
                return new InteriorCandidateRules(
                    minArea: 44f,
                    minDepth: 0.55f, minBranchDepth: 0.28f, absoluteMinBranchDepth: 0.12f,
                    minPathDistance: 95f, minHorizontalDistance: 48f,
                    minDoorways: 1, maxDoorways: 4,
                    horizontalWeight: 0.60f, depthWeight: 430f, branchWeight: 260f, areaWeight: 0.28f,
                    branchRoomBonus: 130f, mainPathPenalty: -180f,
                    lowDoorwayBonus: 35f, extraDoorwayPenalty: 26f);
            }

            return new InteriorCandidateRules(
                minArea: GenericMinTileArea,
                minDepth: 0.22f, minBranchDepth: 0f, absoluteMinBranchDepth: 0f,
                minPathDistance: 30f, minHorizontalDistance: 18f,
                minDoorways: 0, maxDoorways: 6,
                horizontalWeight: 0.55f, depthWeight: 240f, branchWeight: 150f, areaWeight: 0.25f,
                branchRoomBonus: 70f, mainPathPenalty: -20f,
                lowDoorwayBonus: 35f, extraDoorwayPenalty: 18f);
        }
    }

    /// <summary>
    /// The single source of truth for candidate scoring and gate evaluation, shared by the
    /// control-room and leaf-room rankers.
    /// Pure: no Unity scene, NavMesh, dungeon-graph, or player-position API.
    /// </summary>
    internal static class InteriorCandidateGates
    {
        /// <summary>
        /// Sums weighted metrics, and the same number goes into the verdict even for rejected
        /// candidates. Example with the generic rules: path 40, horizontal 20, depth 0.5, branch
        /// 0.2, area 40, off the main path and two doorways gives 40 + 11 + 120 + 30 + 10 + 70 + 35
        /// = 316. With five doorways the 35 bonus is lost and 2 × 18 = 36 is subtracted.
        /// </summary>
        internal static float Score(in InteriorCandidateRules rules, in InteriorCandidateMetrics m)
        {
            return m.PathDistance
                + m.HorizontalDistance * rules.HorizontalWeight
                + m.NormalizedDepth * rules.DepthWeight
                + m.NormalizedBranchDepth * rules.BranchWeight
                + m.Area * rules.AreaWeight
                + (m.IsOnMainPath ? rules.MainPathPenalty : rules.BranchRoomBonus)
                + (m.DoorwayCount <= 2 ? rules.LowDoorwayBonus : 0f)
                - Mathf.Max(0, m.DoorwayCount - 3) * rules.ExtraDoorwayPenalty;
        }

        /// <summary>
        /// Returns Rejected at the first hard gate that fails. Otherwise the tier comes from two
        /// facts: whether the room verdict says room, and whether every soft gate passed.
        /// </summary>
        internal static InteriorCandidateVerdict Evaluate(
            InteriorSelectionProfile profile, in InteriorCandidateRules rules, in InteriorCandidateMetrics m)
        {
            // Computed before the gates, so even rejected verdicts carry the score.
            float score = Score(rules, m);

            // Infrastructure gates: never relaxed. A candidate missing any of these is rejected
            // outright, independent of how good it scores elsewhere.
            if (m.Area < rules.MinArea)
            {
                // The shortfall stays zero because the gate alone decides a rejection, not
                // ranking.
                return new InteriorCandidateVerdict(
                    InteriorCandidateTier.Rejected, score, 0f, $"area {m.Area:0.0} < {rules.MinArea:0.0}");
            }
            if (!m.HasNavMesh)
            {
                return new InteriorCandidateVerdict(InteriorCandidateTier.Rejected, score, 0f, "no nearby NavMesh");
            }
            if (!m.Reachable)
            {
                return new InteriorCandidateVerdict(InteriorCandidateTier.Rejected, score, 0f, "unreachable from entrance");
            }

            // Graceful-degradation gates: each failed one adds its shortfall instead of
            // rejecting the candidate.
            float shortfall = 0f;
            // The first failing soft gate sets this through ??=, so the order of the checks
            // decides which reason is shown; null after all checks means every soft gate passed.
            string firstFailure = null;
            if (m.NormalizedDepth < rules.MinDepth)
            {
                // Example under ShadowRaid: depth 0.45 against 0.55 adds 0.10 × 430 = 43.
                shortfall += (rules.MinDepth - m.NormalizedDepth) * rules.DepthWeight;
                firstFailure ??= $"depth {m.NormalizedDepth:0.00} < {rules.MinDepth:0.00}";
            }
            // Being far enough by either path or straight-line distance passes this gate. Example
            // under ShadowRaid: path 80 and horizontal 30 add (95 − 80) + (48 − 30) × 0.60 = 15 +
            // 10.8 = 25.8.
            if (m.PathDistance < rules.MinPathDistance && m.HorizontalDistance < rules.MinHorizontalDistance)
            {
                shortfall += (rules.MinPathDistance - m.PathDistance) + (rules.MinHorizontalDistance - m.HorizontalDistance) * rules.HorizontalWeight;
                firstFailure ??= $"too close to entrances path={m.PathDistance:0.0}, horizontal={m.HorizontalDistance:0.0}";
            }
            // With the generic minimum of zero this can fail only under ShadowRaid, where a room
            // with no doorways adds 35.
            if (m.DoorwayCount < rules.MinDoorways)
            {
                shortfall += (rules.MinDoorways - m.DoorwayCount) * rules.LowDoorwayBonus;
                firstFailure ??= $"doorways {m.DoorwayCount} < {rules.MinDoorways}";
            }
            // Example under ShadowRaid: six doorways add (6 − 4) × 26 = 52.
            if (m.DoorwayCount > rules.MaxDoorways)
            {
                shortfall += (m.DoorwayCount - rules.MaxDoorways) * rules.ExtraDoorwayPenalty;
                firstFailure ??= $"doorways {m.DoorwayCount} > {rules.MaxDoorways}";
            }
            // Branch rooms and the generic profile skip both branch checks.
            if (profile == InteriorSelectionProfile.ShadowRaid && m.IsOnMainPath)
            {
                if (m.NormalizedBranchDepth < rules.MinBranchDepth)
                {
                    shortfall += (rules.MinBranchDepth - m.NormalizedBranchDepth) * rules.BranchWeight;
                    firstFailure ??= $"main-path transit room branch={m.NormalizedBranchDepth:0.00} < {rules.MinBranchDepth:0.00}";
                }
                // A room below both floors pays twice. Example: branch 0.05 adds (0.28 − 0.05) ×
                // 260 = 59.8 above and (0.12 − 0.05) × 260 = 18.2 here, 78 in all, while the
                // reason still names only the first.
                if (m.NormalizedBranchDepth < rules.AbsoluteMinBranchDepth)
                {
                    shortfall += (rules.AbsoluteMinBranchDepth - m.NormalizedBranchDepth) * rules.BranchWeight;
                    firstFailure ??= $"insufficient leaf feel branch={m.NormalizedBranchDepth:0.00}";
                }
            }

            bool passedRoom = m.RoomVerdict.IsRoom;
            bool passedExploration = firstFailure == null;
            // Room status and soft-gate status are independent and give four selectable tiers; a
            // non-room never reaches a room tier, however well it does on the gates.
            InteriorCandidateTier tier = passedRoom
                ? (passedExploration ? InteriorCandidateTier.RoomStrict : InteriorCandidateTier.RoomRelaxed)
                : (passedExploration ? InteriorCandidateTier.TransitStrict : InteriorCandidateTier.TransitRelaxed);

            string roomReason = passedRoom ? "room" : $"not a room ({m.RoomVerdict})";
            // A passing reason names the path kind; a failing one names only the first failed gate
            // and the total shortfall.
            string reason = passedExploration
                ? $"{roomReason}; gates passed ({(m.IsOnMainPath ? "main path" : "branch/leaf")})"
                : $"{roomReason}; {firstFailure} (shortfall {shortfall:0.0})";

            return new InteriorCandidateVerdict(tier, score, shortfall, reason);
        }

        /// <summary>
        /// Best-candidate comparison. Tier decides first; within a tier the higher
        /// <see cref="InteriorCandidateVerdict.RankScore"/> wins, so two relaxed candidates are
        /// compared by score net of how badly they missed their gates. Ties fall back to depth,
        /// branch depth, area and finally name.
        /// </summary>
        internal static int Compare(
            in InteriorCandidateVerdict a, in InteriorCandidateMetrics am, string aName,
            in InteriorCandidateVerdict b, in InteriorCandidateMetrics bm, string bName)
        {
            // A negative result puts a first, and the smaller tier value leads, so the enum's
            // declared order decides which tier is preferred.
            int tier = a.Tier.CompareTo(b.Tier);
            if (tier != 0)
            {
                return tier;
            }

            // From here on the arguments are swapped, so the higher value sorts first.
            int rank = b.RankScore.CompareTo(a.RankScore);
            if (rank != 0)
            {
                return rank;
            }

            int depth = bm.NormalizedDepth.CompareTo(am.NormalizedDepth);
            if (depth != 0)
            {
                return depth;
            }

            int branch = bm.NormalizedBranchDepth.CompareTo(am.NormalizedBranchDepth);
            if (branch != 0)
            {
                return branch;
            }

            int area = bm.Area.CompareTo(am.Area);
            if (area != 0)
            {
                return area;
            }

            // Null names count as empty, and the ordinal comparison is culture-independent, so
            // fully tied candidates always come out in the same order.
            return string.CompareOrdinal(aName ?? string.Empty, bName ?? string.Empty);
        }
    }
}
