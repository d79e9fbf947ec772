/*
 * Builds one log report per round describing how each authored placement record fared. Resolver
 * and placement code feed it through the Record* methods. These key entries by record reference
 * and keep, for each entry, the match details plus the highest-priority final outcome seen.
 * PrepareRound, reached through BeginResolutionKind, resets everything when the round token, the
 * current dungeon object, changes. The report is flushed once: on a client as soon as the camera
 * pass completes, and on the host through FlushHostIfReady after both the camera and host fixture
 * passes. After the flush, every Record* call is ignored until ResetRound.
 */
namespace TelviVia.Facility.Interior.Placement.Authored
{
    /// <summary>
    /// Correlates authored placement records with resolver and placement outcomes.
    /// </summary>
    public static class AuthoredPlacementRoundReport
    {
        /// <summary>
        /// Outcome labels as they appear after outcome= in each report line.
        /// </summary>
        private const string TileAbsent = "tile-absent";
        private const string ShadowedByLocal = "shadowed-by-local";
        private const string Suppressed = "suppressed";
        private const string ValidationFailed = "validation-failed";
        private const string Spawned = "spawned";
        private const string ResolvedButUnused = "resolved-but-unused";

        /// <summary>
        /// Public match labels that callers pass as matchOutcome. Flush counts each one separately,
        /// and a blank matchOutcome falls back to MatchedName.
        /// </summary>
        public const string MatchedExact = "matched-exact";
        public const string MatchedMarker = "matched-marker";
        public const string MatchedName = "matched-name";

        /// <summary>
        /// Order matters: SetFinalOutcome replaces an outcome only with one of equal or higher
        /// priority. Spawned therefore beats every other result, and TileAbsent yields to
        /// everything except None.
        /// </summary>
        private enum OutcomePriority
        {
            None,
            TileAbsent,
            ResolvedButUnused,
            ValidationFailed,
            Suppressed,
            Shadowed,
            Spawned
        }

        /// <summary>
        /// One report row per distinct record object.
        /// </summary>
        private sealed class ReportEntry
        {
            internal AuthoredInteriorPlacementRecord Record;
            internal string Source;
            internal string MatchOutcome;
            internal int CandidateCount;
            internal string ResolvedTileName;
            internal string FinalOutcome;
            internal string Detail;
            internal OutcomePriority Priority;
        }

        /// <summary>
        /// Per-round state is all static, so one report is built at a time and ResetRound clears
        /// it.
        /// </summary>
        private static readonly System.Collections.Generic.List<ReportEntry> Entries =
            new System.Collections.Generic.List<ReportEntry>();

        /// <summary>
        /// Object kinds seen this round, compared case-insensitively; BeginResolutionKind reports
        /// whether a kind is new.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> ResolutionKinds =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static string _flowName = "unknown-flow";
        private static string _dungeonName = "unknown-dungeon";
        /// <summary>
        /// Identity of the current round, compared by reference only.
        /// </summary>
        private static object _roundToken;
        private static int _otherFlowRecordCount;
        private static bool _cameraPassComplete;
        private static bool _hostFixturePassComplete;
        private static bool _hostPeer;
        /// <summary>
        /// Set by Flush. While it is true, every Record* and Notify* call returns without effect.
        /// </summary>
        private static bool _flushed;

        public static bool CameraPassComplete
        {
            get { return _cameraPassComplete; }
        }

        public static bool HostFixturePassComplete
        {
            get { return _hostFixturePassComplete; }
        }

        /// <summary>
        /// A snapshot of the three flags, which does not change when later notifications arrive.
        /// </summary>
        public static HostFacilityPlacementReadiness HostFacilityPlacementState
        {
            get
            {
                return new HostFacilityPlacementReadiness(
                    _hostPeer,
                    _cameraPassComplete,
                    _hostFixturePassComplete);
            }
        }

        public static bool HostFacilityPlacementReady
        {
            get { return HostFacilityPlacementState.IsReady; }
        }

        public static void ResetRound()
        {
            Entries.Clear();
            ResolutionKinds.Clear();
            _roundToken = null;
            _flowName = "unknown-flow";
            _dungeonName = "unknown-dungeon";
            _otherFlowRecordCount = 0;
            _cameraPassComplete = false;
            _hostFixturePassComplete = false;
            _hostPeer = false;
            _flushed = false;
            PlacementReviewRoundReport.ResetRound();
        }

        public static void PrepareRound(
            object roundToken,
            string flowName,
            string dungeonName,
            int otherFlowRecordCount)
        {
            // A different token starts a new round, and so does a null token after a non-null one.
            // A null current token keeps entries recorded before the first PrepareRound, and
            // passing the same token again only refreshes the labels and count.
            if (_roundToken != null && !ReferenceEquals(_roundToken, roundToken))
            {
                ResetRound();
            }

            _roundToken = roundToken;
            _flowName = NormalizeLabel(flowName, "unknown-flow");
            _dungeonName = NormalizeLabel(dungeonName, "unknown-dungeon");
            // Negative counts are clamped to 0.
            _otherFlowRecordCount = System.Math.Max(0, otherFlowRecordCount);
        }

        public static bool BeginResolutionKind(string flowName, int otherFlowRecordCount, string objectKind)
        {
            // The dungeon object itself is the round token, so a different dungeon, or none after
            // one, resets the report.
            DunGen.Dungeon dungeon = RoundManager.Instance?.dungeonGenerator
                ?.Generator?.CurrentDungeon;
            string dungeonName = RoundManager.Instance?.dungeonGenerator?.Generator
                ?.CurrentDungeon?.name;
            PrepareRound(dungeon, flowName, dungeonName, otherFlowRecordCount);
            // True only the first time a kind is seen in the round; blank kinds count as unknown.
            return ResolutionKinds.Add(NormalizeLabel(objectKind, "unknown"));
        }

        public static void RecordConsidered(
            AuthoredInteriorPlacementRecord record,
            string source)
        {
            if (_flushed || record == null)
            {
                return;
            }

            // Only registers the entry so it appears in the report. It shows as tile-absent unless
            // later calls add a match or an outcome.
            GetOrCreate(record, source);
        }

        public static void RecordMatched(
            AuthoredInteriorPlacementRecord record,
            string source,
            string matchOutcome,
            int candidateCount,
            string resolvedTileName)
        {
            if (_flushed || record == null)
            {
                return;
            }

            ReportEntry entry = GetOrCreate(record, source);
            entry.MatchOutcome = NormalizeLabel(matchOutcome, MatchedName);
            // At least one candidate is recorded. Only name matches with more than one candidate
            // are flagged as ambiguous in the report.
            entry.CandidateCount = System.Math.Max(1, candidateCount);
            // A blank resolved name falls back to the record's own tile name, which the report
            // then omits as unchanged.
            entry.ResolvedTileName = NormalizeLabel(resolvedTileName, record.tileName);
        }

        public static void RecordTileAbsent(
            AuthoredInteriorPlacementRecord record,
            string source,
            string reason)
        {
            if (_flushed || record == null)
            {
                return;
            }

            SetFinalOutcome(
                GetOrCreate(record, source),
                TileAbsent,
                NormalizeDetail(reason),
                OutcomePriority.TileAbsent);
        }

        public static bool RecordShadowedByLocal(
            AuthoredInteriorPlacementRecord packRecord,
            string source,
            AuthoredInteriorPlacementRecord localRecord,
            string matchOutcome,
            int candidateCount,
            string resolvedTileName)
        {
            if (_flushed || packRecord == null)
            {
                return false;
            }

            // The same pack record may be reported as shadowed several times;
            // only the first report is kept.
            ReportEntry existing = FindEntry(packRecord);
            if (existing != null
                && string.Equals(existing.FinalOutcome, ShadowedByLocal, System.StringComparison.Ordinal))
            {
                return false;
            }

            // The match fields are overwritten on the first shadow report even when the entry
            // already has a higher-priority outcome. SetFinalOutcome then leaves that outcome in
            // place, and the method still returns true.
            ReportEntry entry = existing ?? GetOrCreate(packRecord, source);
            entry.MatchOutcome = NormalizeLabel(matchOutcome, MatchedName);
            entry.CandidateCount = System.Math.Max(1, candidateCount);
            entry.ResolvedTileName = NormalizeLabel(resolvedTileName, packRecord.tileName);
            // The detail names the local tile: <unnamed> when its tile name is blank, and
            // <unknown> when no local record was given.
            string localTile = localRecord != null
                ? NormalizeLabel(localRecord.tileName, "<unnamed>")
                : "<unknown>";
            SetFinalOutcome(
                entry,
                ShadowedByLocal,
                "local-tile='" + NormalizeDetail(localTile) + "'",
                OutcomePriority.Shadowed);
            return true;
        }

        public static void RecordSuppressed(
            AuthoredInteriorPlacementRecord record,
            string reason)
        {
            if (_flushed || record == null)
            {
                return;
            }

            SetFinalOutcome(
                GetOrCreate(record, null),
                Suppressed,
                NormalizeDetail(reason),
                OutcomePriority.Suppressed);
        }

        public static void RecordValidationFailed(
            AuthoredInteriorPlacementRecord record,
            System.Collections.Generic.IReadOnlyList<string> reasons)
        {
            if (_flushed || record == null)
            {
                return;
            }

            // Example: the reasons "too close" and "blocked\n" give reasons=[too close; blocked].
            // A null or empty list gives reasons=[validator-returned-no-reasons].
            System.Text.StringBuilder detail = new System.Text.StringBuilder();
            detail.Append("reasons=[");
            if (reasons == null || reasons.Count == 0)
            {
                detail.Append("validator-returned-no-reasons");
            }
            else
            {
                for (int i = 0; i < reasons.Count; i++)
                {
                    if (i > 0)
                    {
                        detail.Append("; ");
                    }

                    detail.Append(NormalizeDetail(reasons[i]));
                }
            }

            detail.Append(']');
            SetFinalOutcome(
                GetOrCreate(record, null),
                ValidationFailed,
                detail.ToString(),
                OutcomePriority.ValidationFailed);
        }

        public static void RecordSpawned(AuthoredInteriorPlacementRecord record)
        {
            if (_flushed || record == null)
            {
                return;
            }

            // Spawned carries no detail, so its report line has no detail= part.
            SetFinalOutcome(GetOrCreate(record, null), Spawned, string.Empty, OutcomePriority.Spawned);
        }

        public static void RecordResolvedButUnused(
            AuthoredInteriorPlacementRecord record,
            string reason)
        {
            if (_flushed || record == null)
            {
                return;
            }

            SetFinalOutcome(
                GetOrCreate(record, null),
                ResolvedButUnused,
                NormalizeDetail(reason),
                OutcomePriority.ResolvedButUnused);
        }

        public static void NotifyCameraPassComplete(bool isHostPeer)
        {
            if (_flushed)
            {
                return;
            }

            _cameraPassComplete = true;
            _hostPeer = isHostPeer;
            // A non-host flushes at once with scope client-partial. The host only records its role
            // and waits for FlushHostIfReady.
            if (!_hostPeer)
            {
                Flush("client-partial");
                return;
            }
        }

        public static void NotifyHostFixturePassComplete()
        {
            if (_flushed)
            {
                return;
            }

            // The fixture pass marks this peer as host, even if an earlier camera notification
            // passed false.
            _hostPeer = true;
            _hostFixturePassComplete = true;
        }

        public static void FlushHostIfReady()
        {
            // Needs both passes to be complete; repeat calls after the flush return inside Flush.
            if (_cameraPassComplete && _hostFixturePassComplete)
            {
                Flush("host-full");
            }
        }

        private static void Flush(string scope)
        {
            if (_flushed)
            {
                return;
            }

            // Set first so the report is produced only once per round, even if Flush is reached
            // again.
            _flushed = true;
            PlacementReviewRoundReport.Flush(scope);
            // Sorts in place, so Entries keeps this order until ResetRound.
            Entries.Sort(CompareEntries);

            int exact = 0;
            int marker = 0;
            // nameAndUnique counts every name match, and ambiguous is the subset with more than
            // one candidate, so it never exceeds nameAndUnique.
            int nameAndUnique = 0;
            int ambiguous = 0;
            int spawned = 0;
            int suppressed = 0;
            int validationFailed = 0;
            int shadowed = 0;
            int tileAbsent = 0;
            int unused = 0;

            System.Text.StringBuilder report = new System.Text.StringBuilder(512 + (Entries.Count * 160));
            report.Append("[ZENRIRIX.AuthoredPlacement] ROUND_REPORT");
            report.Append(" flow='").Append(NormalizeDetail(_flowName)).Append('\'');
            report.Append(" dungeon='").Append(NormalizeDetail(_dungeonName)).Append('\'');
            report.Append(" scope=").Append(scope);
            report.AppendLine();
            report.Append("  considered-current-flow=").Append(Entries.Count).AppendLine();

            for (int i = 0; i < Entries.Count; i++)
            {
                ReportEntry entry = Entries[i];
                // Entries without a final outcome are shown as resolved-but-unused or tile-absent,
                // depending on whether they matched.
                string finalOutcome = ResolveDisplayOutcome(entry);
                if (string.Equals(entry.MatchOutcome, MatchedExact, System.StringComparison.Ordinal))
                {
                    exact++;
                }
                else if (string.Equals(entry.MatchOutcome, MatchedMarker, System.StringComparison.Ordinal))
                {
                    marker++;
                }
                else if (string.Equals(entry.MatchOutcome, MatchedName, System.StringComparison.Ordinal))
                {
                    nameAndUnique++;
                    if (entry.CandidateCount > 1)
                    {
                        ambiguous++;
                    }
                }

                // The default branch takes resolved-but-unused, the only other label
                // ResolveDisplayOutcome can return.
                switch (finalOutcome)
                {
                    case Spawned:
                        spawned++;
                        break;
                    case Suppressed:
                        suppressed++;
                        break;
                    case ValidationFailed:
                        validationFailed++;
                        break;
                    case ShadowedByLocal:
                        shadowed++;
                        break;
                    case TileAbsent:
                        tileAbsent++;
                        break;
                    default:
                        unused++;
                        break;
                }

                report.Append("  - kind=").Append(NormalizeDetail(entry.Record.objectKind));
                report.Append(" id='").Append(NormalizeDetail(entry.Record.objectId)).Append('\'');
                // The source is normalized twice: a blank value becomes unknown, then CR and LF
                // are replaced.
                report.Append(" source=").Append(NormalizeDetail(NormalizeLabel(entry.Source, "unknown")));
                report.Append(" tile='").Append(NormalizeDetail(entry.Record.tileName)).Append('\'');
                if (!string.IsNullOrEmpty(entry.MatchOutcome))
                {
                    report.Append(" match=").Append(entry.MatchOutcome);
                    if (string.Equals(entry.MatchOutcome, MatchedName, System.StringComparison.Ordinal)
                        && entry.CandidateCount > 1)
                    {
                        report.Append(" candidates=").Append(entry.CandidateCount);
                    }

                    // The resolved tile is printed only when it differs from the record's tile
                    // name under ordinal comparison.
                    if (!string.IsNullOrEmpty(entry.ResolvedTileName)
                        && !string.Equals(
                            entry.ResolvedTileName,
                            entry.Record.tileName,
                            System.StringComparison.Ordinal))
                    {
                        report.Append(" resolvedTile='")
                            .Append(NormalizeDetail(entry.ResolvedTileName))
                            .Append('\'');
                    }
                }
                else
                {
                    report.Append(" match=none");
                }

                report.Append(" outcome=").Append(finalOutcome);
                if (!string.IsNullOrEmpty(entry.Detail))
                {
                    // The detail is appended as stored, since each Record* call has already
                    // normalized it.
                    report.Append(" detail=").Append(entry.Detail);
                }

                report.AppendLine();
            }

            report.Append("  summary matches(exact/marker/name/ambiguous-name)=")
                .Append(exact).Append('/')
                .Append(marker).Append('/')
                .Append(nameAndUnique).Append('/')
                .Append(ambiguous)
                .Append(" outcomes(spawned/suppressed/validation-failed/shadowed/tile-absent/resolved-but-unused)=")
                .Append(spawned).Append('/')
                .Append(suppressed).Append('/')
                .Append(validationFailed).Append('/')
                .Append(shadowed).Append('/')
                .Append(tileAbsent).Append('/')
                .Append(unused)
                .AppendLine();
            // Records from other flows are only counted here, never listed.
            report.Append("  Other flows: ")
                .Append(_otherFlowRecordCount)
                .Append(" merged authored record(s) not listed.");

            // Nothing is logged when the diagnostics log is null, but the round still counts as
            // flushed.
            TelleTec.CoreDiagnostics.Log?.LogInfo(report.ToString());
        }

        private static string ResolveDisplayOutcome(ReportEntry entry)
        {
            if (!string.IsNullOrEmpty(entry.FinalOutcome))
            {
                return entry.FinalOutcome;
            }

            // A record that matched a tile but got no final outcome was resolved
            // and then not used; only unmatched records count as tile-absent.
            if (!string.IsNullOrEmpty(entry.MatchOutcome))
            {
                return ResolvedButUnused;
            }

            return TileAbsent;
        }

        private static ReportEntry GetOrCreate(AuthoredInteriorPlacementRecord record, string source)
        {
            ReportEntry existing = FindEntry(record);
            if (existing != null)
            {
                // An entry created without a source takes the first non-blank one given later; an
                // existing source is never replaced.
                if (string.IsNullOrWhiteSpace(existing.Source) && !string.IsNullOrWhiteSpace(source))
                {
                    existing.Source = source.Trim();
                }

                return existing;
            }

            ReportEntry created = new ReportEntry
            {
                Record = record,
                Source = NormalizeLabel(source, string.Empty)
            };
            Entries.Add(created);
            return created;
        }

        private static ReportEntry FindEntry(AuthoredInteriorPlacementRecord record)
        {
            // Linear scan by reference, so two equal-looking record objects get separate entries.
            for (int i = 0; i < Entries.Count; i++)
            {
                if (ReferenceEquals(Entries[i].Record, record))
                {
                    return Entries[i];
                }
            }

            return null;
        }

        private static void SetFinalOutcome(
            ReportEntry entry,
            string outcome,
            string detail,
            OutcomePriority priority)
        {
            // Equal priority replaces, so two suppressed reports keep the later reason. A lower
            // priority, such as tile-absent after spawned, is dropped.
            if (entry == null || priority < entry.Priority)
            {
                return;
            }

            entry.FinalOutcome = outcome;
            entry.Detail = detail ?? string.Empty;
            entry.Priority = priority;
        }

        private static int CompareEntries(ReportEntry a, ReportEntry b)
        {
            // Sorts by kind, then id, both ignoring case, then source, then tile name with ordinal
            // comparison. Null records or fields sort as empty strings.
            int compare = string.Compare(
                a?.Record?.objectKind ?? string.Empty,
                b?.Record?.objectKind ?? string.Empty,
                System.StringComparison.OrdinalIgnoreCase);
            if (compare != 0)
            {
                return compare;
            }

            compare = string.Compare(
                a?.Record?.objectId ?? string.Empty,
                b?.Record?.objectId ?? string.Empty,
                System.StringComparison.OrdinalIgnoreCase);
            if (compare != 0)
            {
                return compare;
            }

            // Entries with the same kind and id are ordered by source, so the
            // lines of different passes stay apart in the report.
            compare = string.Compare(
                a?.Source ?? string.Empty,
                b?.Source ?? string.Empty,
                System.StringComparison.OrdinalIgnoreCase);
            if (compare != 0)
            {
                return compare;
            }

            return string.Compare(
                a?.Record?.tileName ?? string.Empty,
                b?.Record?.tileName ?? string.Empty,
                System.StringComparison.Ordinal);
        }

        private static string NormalizeLabel(string value, string fallback)
        {
            // Blank or whitespace-only values take the fallback; all others are trimmed.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static string NormalizeDetail(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "none";
            }

            // Line breaks become spaces so each entry stays on one report line; blank values print
            // as none.
            return value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }

    /// <summary>
    /// Small value object describing which host-side facility placement passes
    /// are still outstanding.
    /// </summary>
    public readonly struct HostFacilityPlacementReadiness
    {
        public HostFacilityPlacementReadiness(
            bool hostPeer,
            bool cameraPassComplete,
            bool hostFixturePassComplete)
        {
            HostPeer = hostPeer;
            CameraPassComplete = cameraPassComplete;
            HostFixturePassComplete = hostFixturePassComplete;
        }

        public bool HostPeer { get; }
        public bool CameraPassComplete { get; }
        public bool HostFixturePassComplete { get; }
        /// <summary>
        /// Ready only when all three hold, so a peer whose HostPeer is false is never ready.
        /// </summary>
        public bool IsReady => HostPeer && CameraPassComplete && HostFixturePassComplete;

        public string OutstandingPrerequisites
        {
            get
            {
                System.Collections.Generic.List<string> missing =
                    new System.Collections.Generic.List<string>(3);
                if (!HostPeer)
                {
                    missing.Add("host-peer");
                }

                if (!CameraPassComplete)
                {
                    missing.Add("CCTV");
                }

                if (!HostFixturePassComplete)
                {
                    missing.Add("Mainframe/Stash");
                }

                // Example: a host with the camera pass done but fixtures pending gives
                // Mainframe/Stash, and one with everything done gives none.
                return missing.Count == 0 ? "none" : string.Join(",", missing);
            }
        }

        public string ToDiagnosticString()
        {
            return "hostPeer=" + HostPeer +
                " cameraPass=" + CameraPassComplete +
                " hostFixtures=" + HostFixturePassComplete +
                " outstanding=[" + OutstandingPrerequisites + "]";
        }
    }
}
