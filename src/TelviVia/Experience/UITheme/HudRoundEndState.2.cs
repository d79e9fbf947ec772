/*
 * Holds the data a skin draws on the round-end report: banner and outcome, a reused pool of crew
 * rows with a filled count, footer cells, and grade, fines, rank and fired text. The row pool only
 * grows, up to the row-capacity maximum. Clear empties the rows' content without freeing them, so
 * row references stay valid across rounds. Rank integers use -1 for absent, and Clear returns
 * every field to its empty value.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// One player's row in the round-end report: which seat it is, whose name it reads, and
    /// the state image to show.
    /// </summary>
    public sealed class HudRoundEndRow
    {
        /// <summary>The row's seat number.</summary>
        public int Slot { get; set; }

        /// <summary>The name shown for this seat.</summary>
        public string Name { get; set; }

        /// <summary>Per-row notes, already decided. Null where there is nothing to say.</summary>
        public string Notes { get; set; }

        /// <summary>
        /// The state image for this seat (alive, dead or missing).
        /// </summary>
        public Sprite State { get; set; }

        /// <summary>The name of that state.</summary>
        public string StateName { get; set; }

        /// <summary>
        /// Resets one pooled row's content so a stale name, note or sprite cannot appear when the
        /// row is reused.
        /// </summary>
        internal void Clear()
        {
            Slot = 0;
            Name = null;
            Notes = null;
            State = null;
            StateName = null;
        }
    }

    /// <summary>
    /// Everything the round-end presenter gives a skin. Each skin owns the display.
    /// </summary>
    public sealed class HudRoundEndState
    {
        public const string StateAlive = "alive";
        public const string StateDead = "dead";
        public const string StateMissing = "missing";

        /// <summary>
        /// The grade row's label.
        /// </summary>
        public const string GradeLabel = "GRADE";

        /// <summary>Number of filled crew rows.</summary>
        private int _rowCount;

        // Row objects are allocated once and reused for the whole session.
        private HudRoundEndRow[] _rows = System.Array.Empty<HudRoundEndRow>();

        // Footer cells rendered below the crew rows.
        public System.Collections.Generic.List<HudRoundEndFooterCell> FooterCells { get; } = new System.Collections.Generic.List<HudRoundEndFooterCell>();

        // Rank values; -1 means absent. Every clear restores -1.
        public int RankRemaining { get; set; } = -1;
        public int RankTier { get; set; } = -1;
        public int RankLevel { get; set; } = -1;
        public int RankLevelXp { get; set; } = -1;

        /// <summary>
        /// Starts with the four-row default pool, so wider reports need EnsureRows before RowCount
        /// can go above four.
        /// </summary>
        public HudRoundEndState() => EnsureRows(HudRoundEndRowCapacity.Default);

        /// <summary>
        /// The report's banner.
        /// </summary>
        public string Title { get; set; }

        /// <summary>Outcome wording.</summary>
        public string Outcome { get; set; }

        /// <summary>Whether the outcome is a success.</summary>
        public bool OutcomeSuccess { get; set; }

        /// <summary>The row pool; the first <see cref="RowCount"/> entries are filled.</summary>
        public System.Collections.Generic.IReadOnlyList<HudRoundEndRow> Rows => _rows;

        /// <summary>How many of <see cref="Rows"/> are filled.</summary>
        public int RowCount
        {
            get => _rowCount;
            // Clamps to the current pool: with four rows, 6 becomes 4 and -1 becomes 0, so
            // EnsureRows must run before a larger count is set.
            set => _rowCount = value < 0 ? 0 : value > _rows.Length ? _rows.Length : value;
        }

        /// <summary>The evaluator's grade.</summary>
        public string Grade { get; set; }

        /// <summary>
        /// A grade that replaces <see cref="Grade"/> when it is not blank.
        /// </summary>
        public string GradeOverride { get; set; }

        /// <summary>The resolved grade: a non-blank override wins, otherwise a non-blank
        /// <see cref="Grade"/>, otherwise null.</summary>
        public string EffectiveGrade =>
            string.IsNullOrWhiteSpace(GradeOverride)
                ? (string.IsNullOrWhiteSpace(Grade) ? null : Grade)
                : GradeOverride;

        /// <summary>Nobody survived.</summary>
        public bool AllDead { get; set; }

        /// <summary>
        /// The fines heading. Empty when there is nothing to settle.
        /// </summary>
        public string FinesTitle { get; set; }

        /// <summary>The line under <see cref="FinesTitle"/>.</summary>
        public string FinesLine { get; set; }

        /// <summary>The fines' settled total.</summary>
        public string FinesTotal { get; set; }

        /// <summary>The round-end rank label.</summary>
        public string RankLabel { get; set; }

        /// <summary>The XP amount as text, e.g. <c>+41</c>.</summary>
        public string RankValue { get; set; }

        /// <summary>The rank bar's fill, <c>0..1</c>.</summary>
        public float RankFill { get; set; }

        /// <summary>The name of the next rank.</summary>
        public string RankNext { get; set; }

        /// <summary>The XP gain and whether it promoted the player.</summary>
        public int RankGain { get; set; }
        public bool RankPromoted { get; set; }

        /// <summary>
        /// The width of the current level in XP; zero when absent.
        /// </summary>
        public int RankLevelSpan { get; set; }

        /// <summary>The FIRED strip's title.</summary>
        public string FiredTitle { get; set; }

        /// <summary>The FIRED strip's body line.</summary>
        public string FiredBody { get; set; }

        /// <summary>
        /// Whether the surface is mid-reveal, for a renderer that shows the report in steps.
        /// </summary>
        public bool Revealing { get; internal set; }

        /// <summary>
        /// Clears every piece of content.
        /// </summary>
        public void Clear()
        {
            // Keeps the pool's size and row objects and leaves Revealing as it is; rank integers
            // go back to -1, while span, gain and fill go back to 0.
            Title = null;
            Outcome = null;
            OutcomeSuccess = false;
            // Every pooled row is cleared, not only the first RowCount, so rows filled by a wider
            // earlier report are emptied too.
            for (int i = 0; i < _rows.Length; i++)
                _rows[i].Clear();
            _rowCount = 0;
            FooterCells.Clear();
            Grade = null; GradeOverride = null; AllDead = false; FinesTitle = null; FinesLine = null;
            FinesTotal = null;
            RankLabel = null; RankValue = null; RankFill = 0f; RankNext = null;
            RankRemaining = -1;
            RankGain = 0; RankTier = -1; RankPromoted = false; RankLevel = -1; RankLevelXp = -1;
            RankLevelSpan = 0;
            FiredTitle = null; FiredBody = null;
        }

        // Grows the row pool up to the capacity ceiling; existing rows are kept.
        internal void EnsureRows(int count)
        {
            // Requests above Max are cut to 50; a request at or below the current length changes
            // nothing, so the pool never shrinks.
            if (count > HudRoundEndRowCapacity.Max) count = HudRoundEndRowCapacity.Max;
            if (count <= _rows.Length) return;

            var grown = new HudRoundEndRow[count];
            // Existing row objects are copied by reference, so rows already handed out stay in the
            // pool and only the new slots get fresh objects. For example, growing from 4 to 10
            // keeps rows 0 to 3 and adds six.
            System.Array.Copy(_rows, grown, _rows.Length);
            for (int i = _rows.Length; i < count; i++) grown[i] = new HudRoundEndRow();
            _rows = grown;
        }
    }
}
