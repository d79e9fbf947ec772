/*
 * Gathers one round of placement-review bookkeeping and prints it as a single multi-line log
 * entry. Review objects go into sets keyed by reference, so the same instance noted twice counts
 * once. Veto, demotion and pose-reject reasons are tallied per string, and the important-room gate
 * is tracked per role. Callers run ResetRound at the start of a round, the Note methods while
 * placing, and Flush at the end; Flush latches, so further calls do nothing until the next
 * ResetRound.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TelleTec;

namespace TelviVia.Facility.Interior.Placement;

/// <summary>
/// Per-placement-round accounting of review matching (Phase 3e).
/// Reset by <see cref="ResetRound"/> and written to the log once per round by
/// <see cref="Flush"/> (the <c>scope</c> argument names which caller fired).
/// </summary>
public static class PlacementReviewRoundReport
{
    public const string VetoImportantRoomMismatch = "review-important-room-mismatch";

    public const string VetoHardReject = "review-hard-reject";

    /// <summary>
    /// Membership is by object identity, so two distinct review instances that compare equal by
    /// value are still counted separately.
    /// </summary>
    private static readonly HashSet<object> FlowEligible = new HashSet<object>(ReferenceComparer.Instance);
    private static readonly HashSet<object> OtherFlow = new HashSet<object>(ReferenceComparer.Instance);
    private static readonly HashSet<object> Resolved = new HashSet<object>(ReferenceComparer.Instance);
    private static readonly HashSet<object> NameRescued = new HashSet<object>(ReferenceComparer.Instance);
    private static readonly HashSet<object> BoundsPenalized = new HashSet<object>(ReferenceComparer.Instance);
    /// <summary>
    /// Distinct tile instance ids; the report prints only how many.
    /// </summary>
    private static readonly HashSet<int> TilesQueried = new HashSet<int>();
    private static readonly Dictionary<string, int> EngineAVetoes = new Dictionary<string, int>(System.StringComparer.Ordinal);
    private static readonly Dictionary<string, int> EngineADemotions = new Dictionary<string, int>(System.StringComparer.Ordinal);
    private static readonly Dictionary<string, int> EngineBVetoes = new Dictionary<string, int>(System.StringComparer.Ordinal);
    private static readonly Dictionary<string, int> ReviewedPoseRejects = new Dictionary<string, int>(System.StringComparer.Ordinal);
    private static readonly Dictionary<string, bool> ImportantRoomGate = new Dictionary<string, bool>(System.StringComparer.Ordinal);
    /// <summary>
    /// Not cleared by ResetRound, so a round that never calls NoteProfileSizes reports the values
    /// from the last call.
    /// </summary>
    private static int _localProfileCount;
    private static int _packProfileCount;
    private static bool _flushed;

    public static void ResetRound()
    {
        FlowEligible.Clear();
        OtherFlow.Clear();
        Resolved.Clear();
        NameRescued.Clear();
        BoundsPenalized.Clear();
        TilesQueried.Clear();
        EngineAVetoes.Clear();
        EngineADemotions.Clear();
        EngineBVetoes.Clear();
        ReviewedPoseRejects.Clear();
        ImportantRoomGate.Clear();
        _flushed = false;
    }

    /// <summary>
    /// Profile counts for the enumeration-completeness cross-check in
    /// <see cref="Flush"/>.
    /// </summary>
    public static void NoteProfileSizes(int localCount, int packCount)
    {
        // Negative counts are clamped to 0, so the expected total in Flush is never negative.
        _localProfileCount = System.Math.Max(0, localCount);
        _packProfileCount = System.Math.Max(0, packCount);
    }

    public static void NoteOtherFlow(object review)
    {
        if (review == null) return;
        OtherFlow.Add(review);
    }

    public static void NoteTileQueried(int tileInstanceId)
    {
        TilesQueried.Add(tileInstanceId);
    }

    public static void NoteFlowEligible(object review)
    {
        if (review == null) return;
        FlowEligible.Add(review);
    }

    public static void NoteResolved(object review, bool nameRescued, bool boundsPenalized)
    {
        if (review == null) return;
        // Resolved is not tied to FlowEligible: a review noted only here still counts as resolved.
        Resolved.Add(review);
        if (nameRescued) NameRescued.Add(review);
        if (boundsPenalized) BoundsPenalized.Add(review);
    }

    /// <summary>
    /// Placement-review outcome counters, keyed by reason.
    /// </summary>
    public static void NoteEngineAVeto(string reason)
    {
        Increment(EngineAVetoes, reason);
    }

    public static void NoteEngineADemotion(string reason)
    {
        Increment(EngineADemotions, reason);
    }

    public static void NoteEngineBVeto(string reason)
    {
        Increment(EngineBVetoes, reason);
    }

    /// <summary>
    /// Reviewed pose rejected for placement, counted by category.
    /// </summary>
    public static void NoteReviewedPoseReject(string category)
    {
        Increment(ReviewedPoseRejects, category);
    }

    /// <summary>
    /// Important-room gate outcome for one role this round; once a role is
    /// noted as armed it stays armed until <see cref="ResetRound"/>.
    /// </summary>
    public static void NoteImportantRoomGate(string role, bool armed)
    {
        if (string.IsNullOrEmpty(role)) return;
        // A missing role reads as false, so the stored flag is an OR of every note: armed then
        // inert stays armed, inert then armed becomes armed.
        ImportantRoomGate.TryGetValue(role, out bool existing);
        ImportantRoomGate[role] = existing || armed;
    }

    public static void Flush(string scope)
    {
        if (_flushed) return;
        // Latched before the report is built, so a second caller flushing in the same round logs
        // nothing.
        _flushed = true;

        int flowEligibleCount = FlowEligible.Count;
        int otherFlowCount = OtherFlow.Count;
        int resolvedCount = Resolved.Count;
        // Dormant means eligible but never resolved, clamped at 0: 10 eligible and 7 resolved give
        // 3. When resolved holds reviews never marked eligible, the count can come out low rather
        // than negative.
        int dormantCount = System.Math.Max(0, flowEligibleCount - resolvedCount);
        // Distinct reviews seen in both flow buckets, checked against local plus pack profiles: 5
        // local and 3 pack expect 8, and 7 enumerated prints delta=-1.
        int totalApplicable = flowEligibleCount + otherFlowCount;
        int expectedTotal = _localProfileCount + _packProfileCount;

        StringBuilder sb = new StringBuilder(512);
        sb.Append("[ZENRIRIX.PlacementReview] REVIEW_ROUND_REPORT scope=").Append(scope ?? "unknown");
        sb.AppendLine();
        sb.Append("  profile local=").Append(_localProfileCount)
          .Append(" pack=").Append(_packProfileCount)
          .Append(" total=").Append(expectedTotal)
          .Append(" distinct-enumerated=").Append(totalApplicable);
        if (totalApplicable != expectedTotal)
            sb.Append(" (delta=").Append(totalApplicable - expectedTotal).Append(" duplicate-or-unvisited)");
        sb.AppendLine();
        sb.Append("  tiles-queried=").Append(TilesQueried.Count)
          .Append(" flow-eligible=").Append(flowEligibleCount)
          .Append(" other-flow=").Append(otherFlowCount).AppendLine();
        sb.Append("  resolved=").Append(resolvedCount)
          .Append(" dormant=").Append(dormantCount)
          .Append(" name-normalizer-rescued=").Append(NameRescued.Count)
          .Append(" bounds-penalized=").Append(BoundsPenalized.Count)
          .AppendLine();
        AppendVetoes(sb, "  vetoes-engineA", EngineAVetoes);
        AppendVetoes(sb, "  demotions-engineA", EngineADemotions);
        AppendVetoes(sb, "  vetoes-engineB", EngineBVetoes);
        AppendVetoes(sb, "  reviewed-pose-rejects", ReviewedPoseRejects);
        AppendImportantRoomGate(sb);
        CoreDiagnostics.Log?.LogInfo(sb.ToString());

        // A separate warning line, so rescued matches stand out from the info report.
        if (NameRescued.Count > 0)
        {
            CoreDiagnostics.Log?.LogWarning(
                $"[ZENRIRIX.PlacementReview] REVIEW_NAME_RESCUE count={NameRescued.Count} — these reviews only matched because of " +
                "canonical tile-name normalization; before Phase 3e they were silently dormant.");
        }
    }

    private static void AppendImportantRoomGate(StringBuilder builder)
    {
        builder.Append("  important-room-gate");
        // When no role has been noted, the line prints not-consulted instead of an empty role
        // list.
        if (ImportantRoomGate.Count == 0)
        {
            builder.Append(" not-consulted").AppendLine();
            return;
        }

        bool anyArmed = false;
        foreach (KeyValuePair<string, bool> kvp in ImportantRoomGate)
        {
            builder.Append(' ').Append(kvp.Key).Append('=').Append(kvp.Value ? "armed" : "inert");
            anyArmed |= kvp.Value;
        }
        // Printed only when every noted role stayed inert.
        if (!anyArmed)
            builder.Append(" (no reviewed important room in this dungeon - relaxed-tier demotion path untested this round)");
        builder.AppendLine();
    }

    private static void AppendVetoes(StringBuilder builder, string label, Dictionary<string, int> vetoes)
    {
        // Sums all counts first so the total comes before the per-reason pairs. {a:2, b:1} prints
        // label total=3 a=2 b=1, and an empty dictionary prints label total=0.
        builder.Append(label).Append(" total=");
        int total = 0;
        foreach (KeyValuePair<string, int> kvp in vetoes) total += kvp.Value;
        builder.Append(total);
        foreach (KeyValuePair<string, int> kvp in vetoes)
        {
            builder.Append(' ').Append(kvp.Key).Append('=').Append(kvp.Value);
        }
        builder.AppendLine();
    }

    private static void Increment(Dictionary<string, int> counters, string reason)
    {
        // Null or empty reasons are dropped and add to no total.
        if (string.IsNullOrEmpty(reason)) return;
        // A missing key reads as 0, so the first note stores 1.
        counters.TryGetValue(reason, out int existing);
        counters[reason] = existing + 1;
    }

    // Reference equality: the same review instance counts once per set.
    private sealed class ReferenceComparer : IEqualityComparer<object>
    {
        internal static readonly ReferenceComparer Instance = new ReferenceComparer();
        private ReferenceComparer() { }
        public bool Equals(object x, object y) => ReferenceEquals(x, y);
        /// <summary>
        /// RuntimeHelpers.GetHashCode ignores any GetHashCode override and pairs with
        /// ReferenceEquals, keeping hashing consistent with identity equality.
        /// </summary>
        public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
