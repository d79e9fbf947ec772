/*
 * Collects the stock end-of-round HUD into one HudRoundEndState that a themed screen repaints
 * from. ReadReport, ReadFines and ReadFired copy text and sprites out of the HUD's panels. The
 * stock report values go into private fields, and ApplyReport then lays any override from
 * SetReportOverride on top before Changed is raised. Poll re-reads only the level meter and raises
 * Changed only when something differs. BeginReveal, the per-cell calls and EndReveal raise Beat
 * events, and cell beats pass only between a Begin and its End, and only for slots 0 to 5.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// The round-end source for the vanilla HUD. It reads the vanilla report, fines and fired surfaces
    /// through HUDManager's named fields and a few fixed child paths. Until an Experience Mode
    /// sets overrides, the values it writes are those vanilla surfaces already contain.
    /// </summary>
    public sealed class HudRoundEndVanillaSource : IHudRoundEndSource, IHudSurfaceSource
    {
        /// <summary>
        /// The screen's state object is filled in place and never replaced, so listeners can keep
        /// one reference to it.
        /// </summary>
        public HudRoundEndState Current { get; } = new HudRoundEndState();

        /// <summary>
        /// Raised after each read or override change. The per-frame poll raises it only when the
        /// level meter actually changed, so the owner does not repaint every frame.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// The vanilla report's own text, or <c>null</c> where vanilla has none. Nothing else in
        /// <see cref="Current"/> may be consulted for a vanilla value: the screen owns that object,
        /// and it gets cleared while the report is hidden.
        /// </summary>
        private string _vanillaTitle;
        /// <summary>
        /// Indexed by report row, not by stock slot. ReadReport resizes it whenever Current.Rows
        /// grows, so index i is valid for both.
        /// </summary>
        private string[] _vanillaNotes = new string[4]; // parallel to Current.Rows
        /// <summary>
        /// Holds at most the one quota cell that ReadReport builds.
        /// </summary>
        private readonly List<HudRoundEndFooterCell> _vanillaFooter = new List<HudRoundEndFooterCell>(1);

        // The Experience Mode's overrides, and nothing else. An override is in force exactly while one
        // has been set; SetReportOverride replaces the whole set.
        private readonly List<string> _overrideNotes = new List<string>();
        private readonly List<HudRoundEndFooterCell> _overrideFooter = new List<HudRoundEndFooterCell>();
        private string _overrideTitle;
        /// <summary>
        /// These flags decide whether an override is in force, not the lists' emptiness: an empty
        /// list passed in still overrides, showing no notes or no cells.
        /// </summary>
        private bool _overridesNotes, _overridesFooter;
        private string _overrideGrade;
        private string _overrideOutcome;
        private bool _overrideOutcomeSuccess;

        /// <summary>
        /// Carries the beat, the slot (-1 for Begin and End) and, for Value beats only, the cell
        /// text.
        /// </summary>
        public event Action<HudRoundEndBeat, int, string> Beat;

        /// <summary>The vanilla report rows that carry a player name.</summary>
        public int FilledStockRows { get; private set; }

        /// <summary>
        /// Whether the filled vanilla rows would not fit in the row capacity.
        /// </summary>
        public bool HandsReportToStock => HandsToStock(FilledStockRows);

        /// <summary>
        /// True only when strictly more rows are filled than the capacity holds: with a capacity of
        /// 4, five filled rows hand the report to stock and four do not.
        /// </summary>
        internal static bool HandsToStock(int filledRows)
            => filledRows > HudRoundEndRowCapacity.Current;

        /// <summary>
        /// The spare report bodies are pre-parented in the HUD manager's pool, not instantiated into it, and
        /// they hold their names from their last pour. Only the manager's own view of its report counts as
        /// what it holds.
        /// </summary>
        internal static int FilledRows(HUDManager hud)
        {
            // Counts every slot with a non-blank name, with no capacity cut-off, so the count can
            // exceed the rows ReadReport keeps. Blank slots between named ones are skipped rather
            // than ending the count.
            var stats = hud != null ? hud.statsUIElements : null;
            var names = stats?.playerNamesText;
            int filled = 0;
            for (int i = 0; names != null && i < names.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(Text(names[i])))
                    filled++;
            }
            return filled;
        }

        /// <summary>
        /// Reads the vanilla report: its title, the named rows up to the row capacity, the quota footer,
        /// the grade and whether all players died.
        /// </summary>
        public void ReadReport(HUDManager hud)
        {
            var s = Current;
            var stats = hud != null ? hud.statsUIElements : null;
            var endgame = hud != null && hud.endgameStatsAnimator != null ? hud.endgameStatsAnimator.transform : null;
            // A missing animator or path leaves the stock title null, so ApplyReport shows only an
            // override title, if there is one.
            _vanillaTitle = TextAt(endgame, ReportTitlePath);

            int capacity = HudRoundEndRowCapacity.Current;
            int rows = 0;

            var names = stats?.playerNamesText;
            var states = stats?.playerStates;
            var notes = stats?.playerNotesText;

            // Walks the stock slots in order and skips blank names, so row index and slot number
            // can differ. For example, names in slots 0 and 2 give rows 0 and 1, with Slot 0 and
            // Slot 2.
            for (int slot = 0; names != null && slot < names.Length; slot++)
            {
                string name = Text(names[slot]);
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                // Once capacity rows are filled, the remaining slots are ignored here, though
                // FilledStockRows still counts them.
                if (rows == capacity)
                    break;

                // Grow to what actually arrived, doubling up to the capacity.
                if (rows == s.Rows.Count)
                {
                    // Storage grows only when the next row has nowhere to go. _vanillaNotes is
                    // resized to the same count in the same step so the two stay parallel.
                    s.EnsureRows(Math.Min(capacity, rows * 2));
                    System.Array.Resize(ref _vanillaNotes, s.Rows.Count);
                }

                // The states and notes arrays may be shorter than the names array; a slot past
                // their end gets no sprite or note instead of throwing. A disabled state image
                // also counts as no sprite.
                var state = states != null && slot < states.Length ? states[slot] : null;
                var sprite = state != null && state.enabled ? state.sprite : null;
                string row = notes != null && slot < notes.Length ? Text(notes[slot]) : null;

                var target = s.Rows[rows];
                target.Slot = slot;
                target.Name = name;
                target.State = sprite;
                target.StateName = StateName(stats, sprite);
                // Trailing whitespace and line breaks are trimmed from the stock note, and a
                // missing note stays null so ApplyReport can fall back past it.
                _vanillaNotes[rows] = row != null ? row.TrimEnd() : null;
                rows++;
            }

            // Clear the rest rather than letting the previous report linger in them.
            for (int i = rows; i < s.Rows.Count; i++)
            {
                s.Rows[i].Clear();
                _vanillaNotes[i] = null;
            }
            // RowCount, not Rows.Count, marks the live rows; ApplyReport iterates only these.
            s.RowCount = rows;
            FilledStockRows = FilledRows(hud);

            _vanillaFooter.Clear();
            // The cell is added if either quota text exists. A missing side reads as empty because
            // concatenating null yields nothing, so a numerator of "120" with no denominator gives
            // "120 / ".
            if (stats != null && (stats.quotaNumerator != null || stats.quotaDenominator != null))
                _vanillaFooter.Add(new HudRoundEndFooterCell(Collected, Text(stats.quotaNumerator) + " / " + Text(stats.quotaDenominator), null, false));
            // Normalised so the grade holds only the letter text, with any label and colon
            // removed.
            s.Grade = NormalizeGrade(stats != null ? Text(stats.gradeLetter) : null);
            var round = StartOfRound.Instance;
            // Without StartOfRound, the all-dead overlay is the only thing that can tell.
            s.AllDead = round != null
                ? round.allPlayersDead
                : stats != null && stats.allPlayersDeadOverlay != null && stats.allPlayersDeadOverlay.enabled && stats.allPlayersDeadOverlay.gameObject.activeSelf;

            // The level meter is read with the report so the first paint already has rank values.
            // Its changed flag is ignored because Raise follows regardless.
            ReadXp(hud);

            // Applying after the stock read keeps an override set earlier in force over the
            // freshly read values.
            ApplyReport();
            Raise();
        }

        public void ReadFines(HUDManager hud)
        {
            var s = Current;
            var stats = hud != null ? hud.statsUIElements : null;
            // The fines header is looked up under the penalty panel, so a panel that cannot be
            // found leaves FinesTitle null. The line and total come straight from the stats
            // fields.
            var header = Penalty(hud, stats);
            s.FinesTitle = TextAt(header, PenaltyHeaderName);
            s.FinesLine = stats != null ? Text(stats.penaltyAddition) : null;
            s.FinesTotal = stats != null ? Text(stats.penaltyTotal) : null;
            Raise();
        }

        public void ReadFired(HUDManager hud)
        {
            var s = Current;
            var animator = hud != null && hud.playersFiredAnimator != null ? hud.playersFiredAnimator.transform : null;
            s.FiredTitle = TextAt(animator, FiredTitlePath);
            string reason = TextAt(animator, FiredReasonPath);
            string endOfRun = hud != null ? Text(hud.EndOfRunStatsText) : null;
            // If the end-of-run text is blank, the body is just the reason, which may be null. If
            // the reason is null or empty, the body is the end-of-run text. Otherwise the two are
            // joined by a blank line, as in "reason\n\nstats".
            s.FiredBody = string.IsNullOrWhiteSpace(endOfRun)
                ? reason
                : string.IsNullOrEmpty(reason) ? endOfRun : reason + "\n\n" + endOfRun;
            Raise();
        }

        /// <summary>
        /// Re-reads the level meter and raises <see cref="Changed"/> only when something in it changed.
        /// </summary>
        public void Poll()
        {
            var hud = HUDManager.Instance;
            // Needs the HUD singleton; without it nothing is read and nothing is raised.
            if (hud != null && ReadXp(hud))
                Raise();
        }

        /// <summary>
        /// The mode's handoff. A value set to null keeps vanilla: the title to the vanilla one, the notes
        /// to the vanilla text at each row, the footer to the vanilla cells. The Experience
        /// Mode's values arrive through this method and through nothing else.
        /// </summary>
        public void SetReportOverride(string title, IReadOnlyList<string> notesBySlot, IReadOnlyList<HudRoundEndFooterCell> footerCells, string gradeOverride, string outcome, bool outcomeSuccess)
        {
            _overrideTitle = title;
            _overrideOutcome = outcome;
            _overrideOutcomeSuccess = outcomeSuccess;

            _overrideNotes.Clear();
            // A null list keeps the stock values, and a non-null list overrides even when empty. A
            // null entry inside the list falls back for that row only. Copying the entries means
            // later edits to the caller's list do not reach the report.
            _overridesNotes = notesBySlot != null;
            if (notesBySlot != null)
                for (int i = 0; i < notesBySlot.Count; i++) _overrideNotes.Add(notesBySlot[i]);

            _overrideFooter.Clear();
            _overridesFooter = footerCells != null;
            if (footerCells != null)
                for (int i = 0; i < footerCells.Count; i++) _overrideFooter.Add(footerCells[i]);

            // Grade and outcome go to their own state fields rather than over Grade, so the stock
            // grade stays readable beside them.
            _overrideGrade = gradeOverride;
            ApplyReport();
            Raise();
        }

        public void ClearReportOverride()
        {
            // Restores the stock values first and then ends any reveal. Changed fires before the
            // End beat, so listeners to both already see Revealing as false.
            ResetOverride();
            ApplyReport();
            bool wasRevealing = StopReveal();
            Raise();
            if (wasRevealing)
                RaiseBeat(HudRoundEndBeat.End, -1, null);
        }

        public void Clear()
        {
            ResetOverride();
            _vanillaTitle = null;
            // Array.Clear empties the entries but keeps the array's length, so it still lines up
            // with Current.Rows.
            Array.Clear(_vanillaNotes, 0, _vanillaNotes.Length);
            _vanillaFooter.Clear();
            FilledStockRows = 0;

            Current.Clear();
            bool wasRevealing = StopReveal();
            Raise();
            if (wasRevealing)
                RaiseBeat(HudRoundEndBeat.End, -1, null);
        }

        public void BeginReveal()
        {
            // Ending any running reveal first means every Begin follows the End of the one before,
            // so listeners always see paired beats.
            EndReveal();
            Current.Revealing = true;
            RaiseBeat(HudRoundEndBeat.Begin, -1, null);
        }

        public void RevealCell(int slot) => RaiseCellBeat(HudRoundEndBeat.Reveal, slot, null);
        /// <summary>
        /// A null value becomes empty, so Value beats always carry a string.
        /// </summary>
        public void SetCellValue(int slot, string value) => RaiseCellBeat(HudRoundEndBeat.Value, slot, value ?? string.Empty);
        public void ConfirmCell(int slot) => RaiseCellBeat(HudRoundEndBeat.Confirm, slot, null);

        public void EndReveal()
        {
            // End is raised only if a reveal was running, so repeated calls do not repeat it.
            if (StopReveal())
                RaiseBeat(HudRoundEndBeat.End, -1, null);
        }

        internal static string NormalizeGrade(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            // Example: "GRADE:\nA" becomes "GRADE: A" after the line-break replace, then "GRADE A"
            // after the colon is removed, and finally "A" once the label is stripped and the text
            // trimmed.
            string withoutLabel = value.Replace("\r", " ").Replace("\n", " ").Replace(":", string.Empty).Trim();
            // The loop removes every occurrence in any letter case; the pattern variable only
            // names the found index.
            while (withoutLabel.IndexOf("GRADE", StringComparison.OrdinalIgnoreCase) is int label && label >= 0)
                withoutLabel = withoutLabel.Remove(label, "GRADE".Length);
            return withoutLabel.Trim();
        }

        private void ApplyReport()
        {
            var s = Current;
            // A non-null override title wins; otherwise the stock title shows, which may itself be
            // null.
            s.Title = _overrideTitle ?? _vanillaTitle;
            for (int i = 0; i < s.RowCount; i++)
            {
                var r = s.Rows[i];
                // Override notes are looked up by the row's stock slot, not its row index, so a
                // row built from slot 2 takes _overrideNotes[2]. The unsigned cast turns a
                // negative slot into a huge value, so one comparison rejects both ends.
                var notes = _overridesNotes && (uint)r.Slot < (uint)_overrideNotes.Count ? _overrideNotes[r.Slot] : null;
                // A null override entry, or no entry at all, falls back to the stock note for that
                // row.
                r.Notes = notes ?? _vanillaNotes[i];
            }
            var footer = _overridesFooter ? _overrideFooter : _vanillaFooter;
            // FooterCells is refilled rather than swapped, so the state never shares a list with
            // these private fields and clearing them later does not empty it.
            s.FooterCells.Clear();
            for (int i = 0; i < footer.Count; i++)
                s.FooterCells.Add(footer[i]);
            s.GradeOverride = _overrideGrade;
            s.Outcome = _overrideOutcome;
            s.OutcomeSuccess = _overrideOutcomeSuccess;
        }

        /// <summary>
        /// Leaves the stock values untouched; callers follow with ApplyReport or a full clear.
        /// </summary>
        private void ResetOverride()
        {
            _overrideTitle = null;
            _overrideNotes.Clear();
            _overridesNotes = false;
            _overrideFooter.Clear();
            _overridesFooter = false;
            _overrideGrade = null;
            _overrideOutcome = null;
            _overrideOutcomeSuccess = false;
        }

        /// <summary>
        /// Writes only the fields that differ and reports whether any did, which is what keeps Poll
        /// quiet on unchanged frames. A missing HUD or meter reads as null text and zero fill.
        /// </summary>
        private bool ReadXp(HUDManager hud)
        {
            var s = Current;
            string rank = hud != null ? Text(hud.playerLevelText) : null;
            string numbers = hud != null ? Text(hud.playerLevelXPCounter) : null;
            float fill = hud != null && hud.playerLevelMeter != null ? hud.playerLevelMeter.fillAmount : 0f;
            bool changed = false;

            if (!SameText(rank, s.RankLabel)) { s.RankLabel = rank; changed = true; }
            if (!SameText(numbers, s.RankValue)) { s.RankValue = numbers; changed = true; }
            // NaN compares unequal to itself: without this guard a NaN fill would raise Changed on every poll.
            if (fill != s.RankFill && !(float.IsNaN(fill) && float.IsNaN(s.RankFill))) { s.RankFill = fill; changed = true; }

            int gain, tier, remaining;
            string next;
            bool promoted;
            // The rank details are derived from the stored RankLabel after it was updated above,
            // so they follow the label just read.
            HudRoundEndRank.Read(s.RankLabel, out gain, out tier, out next, out remaining, out promoted);
            if (gain != s.RankGain) { s.RankGain = gain; changed = true; }
            if (tier != s.RankTier) { s.RankTier = tier; changed = true; }
            if (!SameText(next, s.RankNext)) { s.RankNext = next; changed = true; }
            if (remaining != s.RankRemaining) { s.RankRemaining = remaining; changed = true; }
            if (promoted != s.RankPromoted) { s.RankPromoted = promoted; changed = true; }

            int level, levelXp, levelSpan;
            // ReadLevel takes no HUD input; its results are compared and stored in the same
            // change-tracked way.
            HudRoundEndRank.ReadLevel(out level, out levelXp, out levelSpan);
            if (level != s.RankLevel) { s.RankLevel = level; changed = true; }
            if (levelXp != s.RankLevelXp) { s.RankLevelXp = levelXp; changed = true; }
            if (levelSpan != s.RankLevelSpan) { s.RankLevelSpan = levelSpan; changed = true; }

            return changed;
        }

        private void Raise() => Changed?.Invoke();

        /// <summary>
        /// Returns whether a reveal was running, so each caller raises End at most once.
        /// </summary>
        private bool StopReveal()
        {
            var s = Current;
            if (!s.Revealing)
                return false;

            s.Revealing = false;
            return true;
        }

        private void RaiseCellBeat(HudRoundEndBeat beat, int slot, string value)
        {
            // Cell beats outside a reveal are dropped. The unsigned cast rejects negative slots
            // and slots from RoundEndRows up: -1 becomes 4294967295 and fails, 5 passes, and 6
            // fails.
            if (Current.Revealing && (uint)slot < RoundEndRows)
                RaiseBeat(beat, slot, value);
        }
        private void RaiseBeat(HudRoundEndBeat beat, int slot, string value) => Beat?.Invoke(beat, slot, value);

        /// <summary>
        /// ReferenceEquals lets two nulls match cheaply; otherwise the texts must be equal by
        /// ordinal comparison.
        /// </summary>
        private static bool SameText(string a, string b) => ReferenceEquals(a, b) || string.Equals(a, b, StringComparison.Ordinal);

        /// <summary>
        /// Which of the game's own state sprites this is: dead, missing or alive, else <c>null</c>.
        /// </summary>
        private static string StateName(EndOfGameStatUIElements stats, Sprite sprite)
        {
            // ReferenceEquals compares object identity and bypasses Unity's overloaded equality,
            // so only the exact sprite instances held in stats match.
            if (ReferenceEquals(stats, null) || ReferenceEquals(sprite, null))
                return null;
            if (ReferenceEquals(sprite, stats.deceasedIcon)) return "dead";
            if (ReferenceEquals(sprite, stats.missingIcon)) return "missing";
            if (ReferenceEquals(sprite, stats.aliveIcon)) return "alive";
            return null;
        }

        private static Transform Penalty(HUDManager hud, EndOfGameStatUIElements stats)
        {
            var animator = hud != null && hud.endgameStatsAnimator != null ? hud.endgameStatsAnimator.transform : null;
            if (animator == null)
                return null;

            // The panel is the total line's ancestor that sits directly under the animator; failing that, it is found by name.
            var total = stats != null ? stats.penaltyTotal : null;
            // Climbs from the total line toward the root. If the total sits under an intermediate
            // object whose parent is the animator, that intermediate object is the one returned.
            for (var parent = total != null ? total.transform : null; parent != null; parent = parent.parent)
            {
                if (ReferenceEquals(parent.parent, animator))
                    return parent;
            }

            // Falls back to a direct child of the animator looked up by name; null if there is
            // none.
            return animator.Find(PenaltyName);
        }

        private static string TextAt(Transform root, string path)
        {
            // Transform.Find with a slash-separated path descends through named children. Any
            // missing step, or a node without a TMP_Text, yields null.
            var node = root != null ? root.Find(path) : null;
            return node != null ? Text(node.GetComponent<TMP_Text>()) : null;
        }

        private static string Text(TMP_Text text) => text != null ? text.text : null;

        private const string Collected = "COLLECTED";
        private const string ReportTitlePath = "Text/HeaderText";
        private const string PenaltyName = "Penalty";
        private const string PenaltyHeaderName = "Header";
        private const string FiredTitlePath = "MaskImage/HeaderText";
        private const string FiredReasonPath = "MaskImage/HeaderText (1)";
        /// <summary>
        /// Cell beats accept slots 0 through 5 only, independent of HudRoundEndRowCapacity.
        /// </summary>
        private const uint RoundEndRows = 6;
    }
}
