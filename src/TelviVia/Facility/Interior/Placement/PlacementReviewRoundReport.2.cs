/*
 * Collects one round's placement-review statistics in static sets and counters, and logs them as a
 * single multi-line report. ResetRound empties the collections and re-arms Flush. The Note* calls
 * then record reviews by object identity, queried tile ids, reason counts per veto source and the
 * armed state of important-room gates. Flush logs everything once per round. Profile sizes from
 * NoteProfileSizes are not cleared by ResetRound, so they hold until the next NoteProfileSizes
 * call. A separate warning follows the report when any review resolved through tile-name
 * normalization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TelleTec;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Per-round aggregate of placement review outcomes. ResetRound clears it, the Note* calls
    /// fill it, and Flush logs it once until the next reset.
    /// </summary>
    public static class PlacementReviewRoundReport
    {
        // Reason codes for the review veto paths.
        public const string VetoImportantRoomMismatch = "review-important-room-mismatch";
        public const string VetoHardReject = "review-hard-reject";

        /// <summary>
        /// Review sets compare by reference. A review noted several times counts once, and two
        /// distinct review objects count separately even if they are equal by value.
        /// </summary>
        private static readonly HashSet<object> FlowEligible = new HashSet<object>(ReferenceComparer.Instance);
        private static readonly HashSet<object> OtherFlow = new HashSet<object>(ReferenceComparer.Instance);
        private static readonly HashSet<object> Resolved = new HashSet<object>(ReferenceComparer.Instance);
        private static readonly HashSet<object> NameRescued = new HashSet<object>(ReferenceComparer.Instance);
        private static readonly HashSet<object> BoundsPenalized = new HashSet<object>(ReferenceComparer.Instance);
        /// <summary>
        /// Keyed by tile instance id, so the report counts distinct tiles rather than queries.
        /// </summary>
        private static readonly HashSet<int> TilesQueried = new HashSet<int>();
        /// <summary>
        /// Count per reason code; Increment drops null or empty reasons, so they never show up in
        /// the totals.
        /// </summary>
        private static readonly Dictionary<string, int> EngineAVetoes = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> EngineADemotions = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> EngineBVetoes = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> ReviewedPoseRejects = new Dictionary<string, int>(StringComparer.Ordinal);
        // Important-room gate consultations this round, keyed by role; value = "any armed ever".
        private static readonly Dictionary<string, bool> ImportantRoomGate = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Written only by NoteProfileSizes. ResetRound leaves these untouched, and Flush reports
        /// whatever values they last held.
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
            // Clearing the flag is what lets the next Flush log again.
            _flushed = false;
        }

        public static void NoteProfileSizes(int localCount, int packCount)
        {
            // Negative counts are stored as zero.
            _localProfileCount = Math.Max(0, localCount);
            _packProfileCount = Math.Max(0, packCount);
        }

        public static void NoteOtherFlow(object review)
        {
            if (review == null)
            {
                return;
            }

            OtherFlow.Add(review);
        }

        public static void NoteTileQueried(int tileInstanceId)
        {
            TilesQueried.Add(tileInstanceId);
        }

        /// <summary>
        /// A review whose expected flow matches the flow being scanned this round.
        /// </summary>
        public static void NoteFlowEligible(object review)
        {
            if (review == null)
            {
                return;
            }

            FlowEligible.Add(review);
        }

        public static void NoteResolved(object review, bool nameRescued, bool boundsPenalized)
        {
            if (review == null)
            {
                return;
            }

            // Resolved is filled independently of FlowEligible, so a review can be resolved
            // without ever being noted as eligible.
            Resolved.Add(review);
            if (nameRescued)
            {
                // Rescued and penalized reviews join these sets only through this method, so they
                // are always also in Resolved.
                NameRescued.Add(review);
            }

            if (boundsPenalized)
            {
                BoundsPenalized.Add(review);
            }
        }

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

        public static void NoteReviewedPoseReject(string category)
        {
            Increment(ReviewedPoseRejects, category);
        }

        /// <summary>
        /// One call per consulted important-room gate; the armed state is OR-accumulated per role
        /// across the round.
        /// </summary>
        public static void NoteImportantRoomGate(string role, bool armed)
        {
            if (string.IsNullOrEmpty(role))
            {
                return;
            }

            bool previous;
            // A missing role leaves previous false, so the first call stores armed as given. After
            // any true the role stays armed for the round; the sequence false, true, false ends
            // armed.
            ImportantRoomGate.TryGetValue(role, out previous);
            ImportantRoomGate[role] = previous || armed;
        }

        /// <summary>
        /// Logs the round report once; further calls do nothing until the next ResetRound.
        /// </summary>
        public static void Flush(string scope)
        {
            if (_flushed)
            {
                return;
            }

            // Set before the report is built, so even if logging throws, the report is not retried
            // until ResetRound.
            _flushed = true;

            int eligible = FlowEligible.Count;
            int otherFlow = OtherFlow.Count;
            int resolved = Resolved.Count;
            // Resolved can hold reviews never noted as eligible, so the difference is clamped:
            // eligible 10 and resolved 7 give dormant 3, while eligible 2 and resolved 4 give 0.
            int dormant = Math.Max(0, eligible - resolved);
            // The eligible and other-flow sets are separate, so a review noted in both is counted
            // twice here.
            int distinctEnumerated = eligible + otherFlow;
            int profileTotal = _localProfileCount + _packProfileCount;

            StringBuilder builder = new StringBuilder(512);
            builder.Append("[ZENRIRIX.PlacementReview] REVIEW_ROUND_REPORT scope=").Append(scope ?? "unknown");
            builder.AppendLine();
            builder.Append("  profile local=").Append(_localProfileCount)
                .Append(" pack=").Append(_packProfileCount)
                .Append(" total=").Append(profileTotal)
                .Append(" distinct-enumerated=").Append(distinctEnumerated);
            // The delta appears only on a mismatch. For example, 5 local plus 3 pack profiles
            // against 6 eligible plus 1 other-flow reviews prints delta=-1.
            if (distinctEnumerated != profileTotal)
            {
                builder.Append(" (delta=").Append(distinctEnumerated - profileTotal)
                    .Append(" duplicate-or-unvisited)");
            }
            builder.AppendLine();
            builder.Append("  tiles-queried=").Append(TilesQueried.Count)
                .Append(" flow-eligible=").Append(eligible)
                .Append(" other-flow=").Append(otherFlow)
                .AppendLine();
            builder.Append("  resolved=").Append(resolved)
                .Append(" dormant=").Append(dormant)
                .Append(" name-normalizer-rescued=").Append(NameRescued.Count)
                .Append(" bounds-penalized=").Append(BoundsPenalized.Count)
                .AppendLine();
            AppendVetoes(builder, "  vetoes-engineA", EngineAVetoes);
            AppendVetoes(builder, "  demotions-engineA", EngineADemotions);
            AppendVetoes(builder, "  vetoes-engineB", EngineBVetoes);
            AppendVetoes(builder, "  reviewed-pose-rejects", ReviewedPoseRejects);
            AppendImportantRoomGate(builder);

            CoreDiagnostics.Log?.LogInfo(builder.ToString());

            // Logged at warning level, apart from the info report, whenever at least one review
            // was resolved through name normalization.
            if (NameRescued.Count > 0)
            {
                CoreDiagnostics.Log?.LogWarning(
                    "[ZENRIRIX.PlacementReview] REVIEW_NAME_RESCUE count=" + NameRescued.Count
                    + " — these reviews only matched because of canonical tile-name normalization;"
                    + " before Phase 3e they were silently dormant.");
            }
        }

        private static void AppendImportantRoomGate(StringBuilder builder)
        {
            builder.Append("  important-room-gate");
            if (ImportantRoomGate.Count == 0)
            {
                builder.Append(" not-consulted").AppendLine();
                return;
            }

            // If any role was armed, the line ends without the untested-path note.
            bool anyArmedEver = false;
            foreach (KeyValuePair<string, bool> entry in ImportantRoomGate)
            {
                builder.Append(' ').Append(entry.Key).Append('=')
                    .Append(entry.Value ? "armed" : "inert");
                anyArmedEver |= entry.Value;
            }

            if (!anyArmedEver)
            {
                builder.Append(" (no reviewed important room in this dungeon - relaxed-tier demotion"
                    + " path untested this round)");
            }

            builder.AppendLine();
        }

        private static void AppendVetoes(StringBuilder builder, string label, Dictionary<string, int> vetoes)
        {
            builder.Append(label).Append(" total=");
            // The total is summed before the entries are listed so it can lead the line; an empty
            // dictionary prints total=0 and nothing more.
            int sum = 0;
            foreach (KeyValuePair<string, int> entry in vetoes)
            {
                sum += entry.Value;
            }

            builder.Append(sum);
            foreach (KeyValuePair<string, int> entry in vetoes)
            {
                builder.Append(' ').Append(entry.Key).Append('=').Append(entry.Value);
            }

            builder.AppendLine();
        }

        private static void Increment(Dictionary<string, int> counters, string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return;
            }

            // A missing key reads as 0, so the first occurrence of a reason stores 1.
            counters.TryGetValue(reason, out int current);
            counters[reason] = current + 1;
        }

        /// <summary>
        /// Identity comparer shared by all review sets, so they never rely on a review type's own
        /// equality.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();

            private ReferenceComparer()
            {
            }

            /// <summary>
            /// 'new' hides the inherited static object.Equals(object, object) while implementing
            /// the interface method; the comparison is pure reference identity.
            /// </summary>
            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                // RuntimeHelpers.GetHashCode ignores any GetHashCode override, matching the
                // reference-only Equals above.
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
