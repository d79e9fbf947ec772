/*
 * Reads the game's end-of-round HUD text (roster names, state icons, notes, quota, grade, title,
 * penalty panel, fired banner and progression counters) into the one HudRoundEndState exposed as
 * Current, and raises Changed after each read. ReadReport snapshots rows and vanilla notes, then
 * ApplyReport layers any active override over those snapshots and re-splits a row's notes only
 * when its text or slot changed. CaptureOriginalNotes keeps a static copy of one HUD's notes;
 * progression publishing and award lines use it only when that same host was also read after the
 * capture. Reveal calls raise Beat events only while Current.Revealing is set, and Poll re-reads
 * progression values and raises Changed only on a difference.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    // Reads the game's end-of-round scene into the store. The roster rows and lower panels remain
    // vanilla, so stock skins and mod skins fill their slots without a theme-side player list.
    public sealed class HudRoundEndVanillaSource : IHudRoundEndSource, IHudSurfaceSource
    {
        /// <summary>
        /// Paths are looked up with Transform.Find under the report animator's transform; the fired
        /// paths further down are looked up under the fired banner's transform.
        /// </summary>
        const string ReportTitlePath = "Text/HeaderText";
        const string PenaltyName = "Penalty";
        const string PenaltyHeaderName = "Header";
        /// <summary>
        /// Label of the single vanilla footer cell built from the quota counters.
        /// </summary>
        const string Collected = "COLLECTED";
        const string FiredTitlePath = "MaskImage/HeaderText";
        const string FiredReasonPath = "MaskImage/HeaderText (1)";

        /// <summary>
        /// Static, so every instance shares one capture; it pairs with _originalNotes and says
        /// which HUD those notes came from.
        /// </summary>
        static HUDManager _originalHost;

        /// <summary>
        /// Indexed by packed row, not by slot, and resized together with the rows so the two stay
        /// aligned.
        /// </summary>
        string[] _vanillaNotes = new string[4];
        readonly List<HudRoundEndFooterCell> _vanillaFooter = new List<HudRoundEndFooterCell>(1);
        /// <summary>
        /// The notes string each row last split, and whether that split still holds; ApplyReport
        /// compares it by reference.
        /// </summary>
        string[] _splitNotes = new string[4];
        bool[] _splitValid = new bool[4];
        /// <summary>
        /// The _originalNotes array that was current when ReadReport last ran. Each capture
        /// allocates a new array, so a reference mismatch means a capture has happened since the
        /// last read.
        /// </summary>
        string[] _readCapture;
        HUDManager _reportHost;
        /// <summary>
        /// Starts empty, so OriginalNotes returns null until something is captured.
        /// </summary>
        static string[] _originalNotes = Array.Empty<string>();
        string _vanillaTitle;
        string _overrideTitle;
        /// <summary>
        /// Override lists are indexed by slot; _overrideLineSet marks which slots carry prebuilt
        /// lines.
        /// </summary>
        readonly List<string> _overrideNotes = new List<string>();
        readonly List<List<HudRoundEndNoteLine>> _overrideLines = new List<List<HudRoundEndNoteLine>>();
        readonly List<bool> _overrideLineSet = new List<bool>();
        readonly List<HudRoundEndFooterCell> _overrideFooter = new List<HudRoundEndFooterCell>();
        /// <summary>
        /// True for any non-null notes list, even an empty one. Rows whose slot has no entry then
        /// fall back to vanilla text, but PublishProgression still stands down.
        /// </summary>
        bool _overridesNotes;
        /// <summary>
        /// A non-null but empty footer override replaces the vanilla quota cell with nothing.
        /// </summary>
        bool _overridesFooter;
        string _overrideGrade;
        string _overrideOutcome;
        bool _overrideOutcomeSuccess;

        public event Action Changed;
        /// <summary>
        /// Arguments are the beat, the slot (-1 for Begin and End) and the value, which only Value
        /// beats carry.
        /// </summary>
        public event Action<HudRoundEndBeat, int, string> Beat;

        // The report is built from persistent vanilla scene roots and therefore survives hull changes.
        // The model is stable; only its rows and values are refreshed on report/progression updates.
        public HudRoundEndState Current { get; } = new HudRoundEndState();
        // How many physical roster rows the game's current screen fills, reports included.
        // Reading it is this source's job: it owns the roster prefab, and the renderers import
        // the store instead of each reaching for the same private row references again.
        public int FilledStockRows { get; private set; }

        // Whether the report outgrows the stock screen's physical rows, so the remainder has to
        // stack in the vanilla panel. Filled rows rather than loaded ones; a formula-built row
        // counts like any other.
        public bool HandsReportToStock { get { return HandsToStock(FilledStockRows); } }

        /// <summary>
        /// Strictly greater: with a capacity of 4, five filled rows hand over to stock and four do
        /// not.
        /// </summary>
        internal static bool HandsToStock(int filledRows)
            => filledRows > HudRoundEndRowCapacity.Current;

        /// <summary>
        /// Counts every non-blank name in the whole array with no capacity cap, so it can exceed
        /// the RowCount that ReadReport keeps. A null HUD, stats object or name array gives 0.
        /// </summary>
        internal static int FilledRows(HUDManager hud)
        {
            var stats = hud != null ? hud.statsUIElements : null;
            var names = stats != null ? stats.playerNamesText : null;
            int filled = 0;
            for (int i = 0; names != null && i < names.Length; i++)
                if (!string.IsNullOrWhiteSpace(Text(names[i]))) filled++;
            return filled;
        }

        /// <summary>
        /// Calling again for the same HUD still replaces the array. That invalidates the reference
        /// match ReadReport stored, so the next read re-splits every row. A null HUD stores an
        /// empty array and a null host.
        /// </summary>
        public static void CaptureOriginalNotes(HUDManager hud)
        {
            _originalHost = hud;
            var notes = hud != null ? hud.statsUIElements?.playerNotesText : null;
            _originalNotes = notes != null ? new string[notes.Length] : Array.Empty<string>();
            for (int i = 0; i < _originalNotes.Length; i++)
                _originalNotes[i] = Text(notes[i]);
        }

        /// <summary>
        /// The uint cast also rejects negative slots; a different HUD or an out-of-range slot gives
        /// null.
        /// </summary>
        public static string OriginalNotes(HUDManager hud, int slot)
        {
            return ReferenceEquals(hud, _originalHost) && (uint)slot < (uint)_originalNotes.Length
                ? _originalNotes[slot] : null;
        }

        // The last word on a row's text after a progression update: the update names the label it
        // is writing, and this source skips any host not yet read or not reconciled with the
        // captured notes. The fresh progression lines are composed over the captured prefix.
        public void PublishProgression(HUDManager hud, TextMeshProUGUI label, IReadOnlyList<string> sources)
        {
            // The row text is taken only when this HUD was captured and also read after that
            // latest capture, and no notes override is active; otherwise the override or a stale
            // snapshot would be overwritten.
            if (hud == null || label == null || !ReferenceEquals(hud, _originalHost)
                || _readCapture != _originalNotes || !ReferenceEquals(hud, _reportHost) || _overridesNotes)
                return;
            var notes = hud.statsUIElements?.playerNotesText;
            if (notes == null) return;
            for (int r = 0; r < Current.RowCount; r++)
            {
                var row = Current.Rows[r];
                int slot = row.Slot;
                // The label is matched by reference against the slot's notes label, so only the
                // row drawn from that slot is touched.
                if ((uint)slot >= (uint)notes.Length || !ReferenceEquals(notes[slot], label)) continue;
                // The row and the vanilla snapshot both take the label's raw text; unlike
                // ReadReport, it is not trimmed.
                row.Notes = _vanillaNotes[r] = Text(label);
                HudRoundEndNotes.ComposeProgression(OriginalNotes(hud, slot), row.Notes, sources,
                    row.NoteLineList);
                // Recording this exact string as split keeps a later ApplyReport from re-splitting
                // and discarding the composed progression lines.
                _splitNotes[r] = row.Notes;
                _splitValid[r] = true;
                // Only the first matching row is updated and announced; the return skips the rest
                // of the rows.
                Raise();
                return;
            }
        }

        // The round's roster names and the captured prefix of the gameplay-built notes are snapshotted
        // here, while they are the real round's wording: reading an empty screen leaves stale names.
        public void ReadReport(HUDManager hud)
        {
            // True on the first read, after Clear (which nulls _readCapture), after a fresh
            // capture, or when the host changes. Any of these invalidates every row's split cache
            // in the loop below.
            bool capturedThisScene = _readCapture != _originalNotes
                || !ReferenceEquals(_reportHost, hud);
            _readCapture = _originalNotes;
            _reportHost = hud;
            var state = Current;
            var stats = hud != null ? hud.statsUIElements : null;
            var reportRoot = hud != null && hud.endgameStatsAnimator != null
                ? hud.endgameStatsAnimator.transform : null;
            // Null when the animator or the title child is missing; ApplyReport then falls back to
            // null unless a title override exists.
            _vanillaTitle = TextAt(reportRoot, ReportTitlePath);
            int capacity = HudRoundEndRowCapacity.Current;

            int filled = 0;
            var names = stats != null ? stats.playerNamesText : null;
            var states = stats != null ? stats.playerStates : null;
            var notes = stats != null ? stats.playerNotesText : null;
            // Rows are packed: blank names are skipped, so with slot 1 blank, slot 2 fills row 1
            // and row.Slot keeps 2.
            for (int i = 0; names != null && i < names.Length; i++)
            {
                string name = Text(names[i]);
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Names past capacity are dropped here, although FilledStockRows below still
                // counts them.
                if (filled == capacity) break;
                if (filled == state.Rows.Count)
                {
                    // Doubles the row count up to capacity (for example 4 rows at a capacity of 6
                    // become 6), and the per-row arrays are resized to the new count so they stay
                    // in step.
                    state.EnsureRows(Math.Min(capacity, filled * 2));
                    Array.Resize(ref _vanillaNotes, state.Rows.Count);
                    Array.Resize(ref _splitNotes, state.Rows.Count);
                    Array.Resize(ref _splitValid, state.Rows.Count);
                }
                var icon = states != null && i < states.Length ? states[i] : null;
                // A disabled icon counts as no state, which also makes StateName null.
                Sprite sprite = icon != null && icon.enabled ? icon.sprite : null;
                string note = notes != null && i < notes.Length ? Text(notes[i]) : null;
                var row = state.Rows[filled];
                // A layout's split cache is keyed by text, so only a new slot or a new scene
                // tells it to look again.
                if (capturedThisScene || row.Slot != i) _splitValid[filled] = false;
                row.Slot = i;
                row.Name = name;
                row.State = sprite;
                row.StateName = StateName(stats, sprite);
                // Trailing whitespace and newlines are trimmed; a notes array shorter than the
                // names array leaves null.
                _vanillaNotes[filled] = note != null ? note.TrimEnd() : null;
                filled++;
            }
            // Leftover rows from a larger earlier roster are wiped along with their snapshot and
            // split flag, so no stale names remain.
            for (int i = filled; i < state.Rows.Count; i++)
            {
                state.Rows[i].Clear();
                _vanillaNotes[i] = null;
                _splitValid[i] = false;
            }
            state.RowCount = filled;
            FilledStockRows = FilledRows(hud);

            _vanillaFooter.Clear();
            if (stats != null)
            {
                // The cell is added when either counter exists; a missing side concatenates as
                // empty text, giving for example "120 / ".
                if (stats.quotaNumerator != null || stats.quotaDenominator != null)
                    _vanillaFooter.Add(new HudRoundEndFooterCell(Collected,
                        Text(stats.quotaNumerator) + " / " + Text(stats.quotaDenominator), null, false));
            }
            state.Grade = NormalizeGrade(stats != null ? Text(stats.gradeLetter) : null);
            var round = StartOfRound.Instance;
            var overlay = stats != null ? stats.allPlayersDeadOverlay : null;
            // The round's own flag wins; the overlay's visibility is consulted only when no
            // StartOfRound instance exists.
            state.AllDead = round != null ? round.allPlayersDead
                : overlay != null && overlay.enabled && overlay.gameObject.activeSelf;
            // Its change result is ignored here because Raise follows anyway.
            ReadXp(hud);
            // Overrides are layered before Raise, so subscribers never see unmerged vanilla
            // values.
            ApplyReport();
            Raise();
        }

        // The penalty panel: its header, the added fine and the total, read from the report's own text.
        public void ReadFines(HUDManager hud)
        {
            var state = Current;
            var stats = hud != null ? hud.statsUIElements : null;
            // Penalty finds the panel root; the header is then its direct child named by
            // PenaltyHeaderName.
            var penalty = Penalty(hud, stats);
            state.FinesTitle = TextAt(penalty, PenaltyHeaderName);
            state.FinesLine = stats != null ? Text(stats.penaltyAddition) : null;
            state.FinesTotal = stats != null ? Text(stats.penaltyTotal) : null;
            Raise();
        }

        public void ReadFired(HUDManager hud)
        {
            var state = Current;
            var banner = hud != null && hud.playersFiredAnimator != null ? hud.playersFiredAnimator.transform : null;
            state.FiredTitle = TextAt(banner, FiredTitlePath);
            string presentation = TextAt(banner, FiredReasonPath);
            string raw = hud != null ? Text(hud.EndOfRunStatsText) : null;
            // A blank raw text gives the banner reason alone, an empty reason gives the raw text
            // alone, and both together are joined by a blank line.
            string body = string.IsNullOrWhiteSpace(raw) ? presentation
                : string.IsNullOrEmpty(presentation) ? raw : presentation + "\n\n" + raw;
            state.FiredBody = body;
            Raise();
        }

        /// <summary>
        /// Can be called repeatedly: it does nothing without a HUD and raises Changed only when
        /// ReadXp reports a difference.
        /// </summary>
        public void Poll()
        {
            var hud = HUDManager.Instance;
            if (hud == null) return;
            if (ReadXp(hud)) Raise();
        }

        public void SetReportOverride(string title, IReadOnlyList<string> notesBySlot,
            IReadOnlyList<HudRoundEndFooterCell> footerCells, string gradeOverride,
            string outcome, bool outcomeSuccess)
        {
            // Passing null note lines leaves every slot without prebuilt lines, so all rows go
            // back to splitting their text.
            SetReportOverride(title, notesBySlot, null, footerCells, gradeOverride, outcome, outcomeSuccess);
        }

        public void SetReportOverride(string title, IReadOnlyList<string> notesBySlot,
            IReadOnlyList<IReadOnlyList<HudRoundEndNoteLine>> noteLinesBySlot,
            IReadOnlyList<HudRoundEndFooterCell> footerCells, string gradeOverride,
            string outcome, bool outcomeSuccess)
        {
            // A null title here makes ApplyReport fall back to the vanilla title.
            _overrideTitle = title;
            _overrideOutcome = outcome;
            _overrideOutcomeSuccess = outcomeSuccess;
            _overrideNotes.Clear();
            _overridesNotes = notesBySlot != null;
            if (notesBySlot != null)
                for (int i = 0; i < notesBySlot.Count; i++) _overrideNotes.Add(notesBySlot[i]);
            SetOverrideLines(noteLinesBySlot);
            _overrideFooter.Clear();
            _overridesFooter = footerCells != null;
            if (footerCells != null)
                for (int i = 0; i < footerCells.Count; i++) _overrideFooter.Add(footerCells[i]);
            _overrideGrade = gradeOverride;
            // Applied at once to the current rows, and again by ApplyReport on every later
            // ReadReport, so the override outlives re-reads until it is cleared.
            ApplyReport();
            Raise();
        }

        // Mid-reveal abort: the showcase is stopped and the settled report reverts to the native
        // HUDManager text and chrome. Unlike Clear, the renderers stay drawable and settled
        // (Revealing drops). The stop is announced as the reveal's own ending so a site that
        // renders its beats can restore itself there, the same as after a play-out.
        public void ClearReportOverride()
        {
            ResetOverride();
            ApplyReport();
            bool wasRevealing = StopReveal();
            Raise();
            // Raise runs first, so a listener handling End already sees the reverted report.
            if (wasRevealing) RaiseBeat(HudRoundEndBeat.End, -1, null);
        }

        /// <summary>
        /// Unlike ClearReportOverride, this drops every snapshot as well. Nulling _readCapture
        /// blocks PublishProgression until the next ReadReport and forces that read to re-split.
        /// The static capture is left as it is.
        /// </summary>
        public void Clear()
        {
            ResetOverride();
            _vanillaTitle = null;
            _readCapture = null;
            _reportHost = null;
            Array.Clear(_vanillaNotes, 0, _vanillaNotes.Length);
            Array.Clear(_splitValid, 0, _splitValid.Length);
            _vanillaFooter.Clear();
            FilledStockRows = 0;
            Current.Clear();
            bool wasRevealing = StopReveal();
            Raise();
            if (wasRevealing) RaiseBeat(HudRoundEndBeat.End, -1, null);
        }

        // Sequenced reveal: cells advance one at a time through reveal, value and confirm beats.
        public void BeginReveal()
        {
            // Ending any running reveal first means a restart emits End before the new Begin.
            EndReveal();
            Current.Revealing = true;
            RaiseBeat(HudRoundEndBeat.Begin, -1, null);
        }

        public void RevealCell(int slot)
        {
            RaiseCellBeat(HudRoundEndBeat.Reveal, slot, null);
        }

        public void SetCellValue(int slot, string value)
        {
            // A null value is sent as an empty string.
            RaiseCellBeat(HudRoundEndBeat.Value, slot, value ?? string.Empty);
        }

        public void ConfirmCell(int slot)
        {
            RaiseCellBeat(HudRoundEndBeat.Confirm, slot, null);
        }

        public void EndReveal()
        {
            if (StopReveal()) RaiseBeat(HudRoundEndBeat.End, -1, null);
        }

        // The value the report grade line displays: just the rank word from a live game grade
        // box ("Grade: B" → "B").
        internal static string NormalizeGrade(string value)
        {
            // Blank input gives an empty string, not null.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Trace: "Grade:\nB" becomes "Grade B", the loop removes every case-insensitive
            // "GRADE", giving " B", and the final trim returns "B".
            string text = value.Replace("\r", " ").Replace("\n", " ").Replace(":", string.Empty).Trim();
            int index = text.IndexOf("GRADE", StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                text = text.Remove(index, "GRADE".Length);
                index = text.IndexOf("GRADE", StringComparison.OrdinalIgnoreCase);
            }
            return text.Trim();
        }

        /// <summary>
        /// Merges overrides over the snapshots row by row, then copies the footer, grade and
        /// outcome into the state.
        /// </summary>
        void ApplyReport()
        {
            var s = Current;
            s.Title = _overrideTitle ?? _vanillaTitle;
            for (int i = 0; i < s.RowCount; i++)
            {
                var row = s.Rows[i];
                // Override notes are looked up by the row's slot, not its packed index; a slot
                // past the list or a null entry falls back to the vanilla snapshot.
                string note = _overridesNotes && (uint)row.Slot < (uint)_overrideNotes.Count
                    ? _overrideNotes[row.Slot] : null;
                row.Notes = note ?? _vanillaNotes[i];
                // Prebuilt lines win over any split even when the text itself is vanilla. Clearing
                // the split flag makes the row re-split once the override is removed.
                if ((uint)row.Slot < (uint)_overrideLineSet.Count && _overrideLineSet[row.Slot])
                {
                    var target = row.NoteLineList;
                    var source = _overrideLines[row.Slot];
                    target.Clear();
                    for (int j = 0; j < source.Count; j++) target.Add(source[j]);
                    _splitValid[i] = false;
                }
                else if (!_splitValid[i] || !ReferenceEquals(_splitNotes[i], row.Notes))
                {
                    HudRoundEndNotes.Split(row.Notes, row.NoteLineList);
                    // The override path builds its two-pane lines itself, so awarded lines from the
                    // captured prefix are appended only after a split.
                    HudRoundEndNotes.AppendAwards(OriginalNotes(_reportHost, row.Slot), row.NoteLineList);
                    _splitNotes[i] = row.Notes;
                    _splitValid[i] = true;
                }
            }
            // An active footer override is used even when empty; otherwise the vanilla quota cell
            // is used.
            var footer = _overridesFooter ? _overrideFooter : (IReadOnlyList<HudRoundEndFooterCell>)_vanillaFooter;
            // Cells are copied into the state's own list rather than sharing this source's list.
            s.FooterCells.Clear();
            for (int i = 0; i < footer.Count; i++) s.FooterCells.Add(footer[i]);
            s.GradeOverride = _overrideGrade;
            s.Outcome = _overrideOutcome;
            s.OutcomeSuccess = _overrideOutcomeSuccess;
        }

        void ResetOverride()
        {
            _overrideTitle = null;
            _overrideNotes.Clear();
            _overridesNotes = false;
            SetOverrideLines(null);
            _overrideFooter.Clear();
            _overridesFooter = false;
            _overrideGrade = null;
            _overrideOutcome = null;
            _overrideOutcomeSuccess = false;
        }

        /// <summary>
        /// The per-slot lists only grow and are reused. Slots past the new count, or given a null
        /// entry, are emptied and marked unset; a previous six-slot set replaced by three leaves
        /// slots 3 to 5 unset.
        /// </summary>
        void SetOverrideLines(IReadOnlyList<IReadOnlyList<HudRoundEndNoteLine>> linesBySlot)
        {
            int count = linesBySlot != null ? linesBySlot.Count : 0;
            while (_overrideLines.Count < count)
            {
                _overrideLines.Add(new List<HudRoundEndNoteLine>(4));
                _overrideLineSet.Add(false);
            }
            for (int i = 0; i < _overrideLines.Count; i++)
            {
                var source = i < count ? linesBySlot[i] : null;
                var target = _overrideLines[i];
                target.Clear();
                _overrideLineSet[i] = source != null;
                for (int j = 0; source != null && j < source.Count; j++) target.Add(source[j]);
            }
        }

        // Reads the progression label, counter and meter plus the values derived from them,
        // and reports whether any of them changed.
        bool ReadXp(HUDManager hud)
        {
            var s = Current;
            string rankLabel = hud != null ? Text(hud.playerLevelText) : null;
            string rankValue = hud != null ? Text(hud.playerLevelXPCounter) : null;
            float rankFill = hud != null && hud.playerLevelMeter != null
                ? hud.playerLevelMeter.fillAmount : 0f;
            bool changed = false;
            if (!SameText(rankLabel, s.RankLabel)) { s.RankLabel = rankLabel; changed = true; }
            if (!SameText(rankValue, s.RankValue)) { s.RankValue = rankValue; changed = true; }
            // NaN never equals itself, so without the second test a NaN fill would report a change
            // on every poll; NaN followed by NaN counts as unchanged.
            if (rankFill != s.RankFill && (!float.IsNaN(rankFill) || !float.IsNaN(s.RankFill)))
            {
                s.RankFill = rankFill;
                changed = true;
            }
            int gain, tier, remaining;
            string next;
            bool promoted;
            // Parses the label just stored, so the derived gain, tier, next rank, remaining amount
            // and promotion flag always follow it.
            HudRoundEndRank.Read(s.RankLabel, out gain, out tier, out next, out remaining, out promoted);
            if (gain != s.RankGain) { s.RankGain = gain; changed = true; }
            if (tier != s.RankTier) { s.RankTier = tier; changed = true; }
            if (!SameText(next, s.RankNext)) { s.RankNext = next; changed = true; }
            if (remaining != s.RankRemaining) { s.RankRemaining = remaining; changed = true; }
            if (promoted != s.RankPromoted) { s.RankPromoted = promoted; changed = true; }
            int level, levelXp, levelSpan;
            // Takes no input from the HUD; its results are compared field by field like the rest.
            HudRoundEndRank.ReadLevel(out level, out levelXp, out levelSpan);
            if (level != s.RankLevel) { s.RankLevel = level; changed = true; }
            if (levelXp != s.RankLevelXp) { s.RankLevelXp = levelXp; changed = true; }
            if (levelSpan != s.RankLevelSpan) { s.RankLevelSpan = levelSpan; changed = true; }
            return changed;
        }

        void Raise()
        {
            Changed?.Invoke();
        }

        // Stops the reveal and reports whether one was running, so the caller announces the
        // reveal's end exactly once.
        bool StopReveal()
        {
            var state = Current;
            if (!state.Revealing) return false;
            state.Revealing = false;
            return true;
        }

        void RaiseCellBeat(HudRoundEndBeat beat, int slot, string value)
        {
            // Cell beats are dropped outside a reveal and for any slot outside 0 to 5.
            if (!Current.Revealing || (uint)slot >= 6u) return;
            RaiseBeat(beat, slot, value);
        }

        void RaiseBeat(HudRoundEndBeat beat, int slot, string value)
        {
            Beat?.Invoke(beat, slot, value);
        }

        static bool SameText(string a, string b)
        {
            // Ordinal comparison, so a change in letter case counts as new text; two nulls compare
            // equal.
            return ReferenceEquals(a, b) || string.Equals(a, b, StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares by sprite identity against the stats icons; any other sprite gives null.
        /// </summary>
        static string StateName(EndOfGameStatUIElements stats, Sprite sprite)
        {
            if (stats == null || sprite == null) return null;
            if (ReferenceEquals(sprite, stats.deceasedIcon)) return "dead";
            if (ReferenceEquals(sprite, stats.missingIcon)) return "missing";
            if (ReferenceEquals(sprite, stats.aliveIcon)) return "alive";
            return null;
        }

        /// <summary>
        /// Walks up from the total's text to the ancestor that sits directly under the report root
        /// (report/Panel/Box/Total yields Panel). When the total is missing or not under the
        /// report, it falls back to the child named Penalty.
        /// </summary>
        static Transform Penalty(HUDManager hud, EndOfGameStatUIElements stats)
        {
            var report = hud != null && hud.endgameStatsAnimator != null
                ? hud.endgameStatsAnimator.transform : null;
            if (report == null) return null;
            var total = stats != null ? stats.penaltyTotal : null;
            for (var current = total != null ? total.transform : null; current != null; current = current.parent)
                if (ReferenceEquals(current.parent, report)) return current;
            return report.Find(PenaltyName);
        }

        static string TextAt(Transform root, string path)
        {
            var child = root != null ? root.Find(path) : null;
            // A missing child or a missing TMP_Text component gives null.
            return child != null ? Text(child.GetComponent<TMP_Text>()) : null;
        }

        static string Text(TMP_Text text)
        {
            return text != null ? text.text : null;
        }
    }
}
