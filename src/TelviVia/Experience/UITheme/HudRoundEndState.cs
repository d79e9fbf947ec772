/*
 * Holds the data a round-end report shows: its title and outcome, the player rows, footer cells,
 * grade, fines, rank progress and fired text. Rows live in an array that only grows, and Clear
 * resets every row in place so the row objects are reused. Rank integers use -1 to mean unknown.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    public sealed class HudRoundEndRow
    {
        private readonly List<HudRoundEndNoteLine> _noteLines = new List<HudRoundEndNoteLine>(4);

        public int Slot { get; set; }

        public string Name { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// NoteLines is a read-only view and NoteLineList the internal mutable handle to the same
        /// list.
        /// </summary>
        public IReadOnlyList<HudRoundEndNoteLine> NoteLines { get { return _noteLines; } }

        internal List<HudRoundEndNoteLine> NoteLineList { get { return _noteLines; } }

        public Sprite State { get; set; }

        public string StateName { get; set; }

        internal void Clear()
        {
            Slot = 0;
            Name = null;
            Notes = null;
            _noteLines.Clear();
            State = null;
            StateName = null;
        }
    }

    public sealed class HudRoundEndState
    {
        public const string StateAlive = "alive";

        public const string StateDead = "dead";

        public const string StateMissing = "missing";

        public const string GradeLabel = "GRADE";

        /// <summary>
        /// Grows through EnsureRows and never shrinks; RowCount says how many of its rows are in
        /// use.
        /// </summary>
        private HudRoundEndRow[] _rows = System.Array.Empty<HudRoundEndRow>();
        private int _rowCount;

        public List<HudRoundEndFooterCell> FooterCells { get; } = new List<HudRoundEndFooterCell>();

        /// <summary>
        /// -1 means unknown, both at construction and after Clear.
        /// </summary>
        public int RankRemaining { get; set; } = -1;

        public int RankTier { get; set; } = -1;

        public int RankLevel { get; set; } = -1;

        public int RankLevelXp { get; set; } = -1;

        public HudRoundEndState()
        {
            // Every state therefore starts with 4 row objects.
            EnsureRows(HudRoundEndRowCapacity.Default);
        }

        public string Title { get; set; }

        public string Outcome { get; set; }

        public bool OutcomeSuccess { get; set; }

        /// <summary>
        /// Exposes the whole array, including rows past RowCount that are unused.
        /// </summary>
        public IReadOnlyList<HudRoundEndRow> Rows { get { return _rows; } }

        public int RowCount
        {
            get { return _rowCount; }
            // Clamps the value to the allocated rows: with 4 rows, 7 gives 4 and -2 gives 0.
            set { _rowCount = value < 0 ? 0 : value > _rows.Length ? _rows.Length : value; }
        }

        public string Grade { get; set; }

        public string GradeOverride { get; set; }

        public string EffectiveGrade
        {
            get
            {
                // A non-blank override wins; otherwise Grade is used, and if both are blank the
                // result is null.
                return string.IsNullOrWhiteSpace(GradeOverride)
                    ? string.IsNullOrWhiteSpace(Grade) ? null : Grade
                    : GradeOverride;
            }
        }

        public bool AllDead { get; set; }

        public string FinesTitle { get; set; }

        public string FinesLine { get; set; }

        public string FinesTotal { get; set; }

        public string RankLabel { get; set; }

        public string RankValue { get; set; }

        public float RankFill { get; set; }

        public string RankNext { get; set; }

        public int RankGain { get; set; }

        public bool RankPromoted { get; set; }

        public int RankLevelSpan { get; set; }

        public string FiredTitle { get; set; }

        public string FiredBody { get; set; }

        /// <summary>
        /// Revealing is not touched by Clear.
        /// </summary>
        public bool Revealing { get; internal set; }

        public void Clear()
        {
            Title = null;
            Outcome = null;
            OutcomeSuccess = false;
            // Each row is cleared in place and the array keeps its length, so a later round reuses
            // the same objects.
            for (int index = 0; index < _rows.Length; index++)
            {
                _rows[index].Clear();
            }

            _rowCount = 0;
            FooterCells.Clear();
            Grade = null;
            GradeOverride = null;
            AllDead = false;
            FinesTitle = null;
            FinesLine = null;
            FinesTotal = null;
            RankLabel = null;
            RankValue = null;
            RankFill = 0f;
            RankNext = null;
            RankRemaining = -1;
            RankGain = 0;
            RankTier = -1;
            RankPromoted = false;
            RankLevel = -1;
            RankLevelXp = -1;
            RankLevelSpan = 0;
            FiredTitle = null;
            FiredBody = null;
        }

        /// <summary>
        /// Caps the request at 50. Growing from 4 rows to 10 keeps rows 0 to 3 as the same
        /// instances and adds 6 new ones; a request at or below the current length does nothing.
        /// </summary>
        internal void EnsureRows(int count)
        {
            if (count > HudRoundEndRowCapacity.Max) count = HudRoundEndRowCapacity.Max;
            if (count <= _rows.Length) return;

            HudRoundEndRow[] grown = new HudRoundEndRow[count];
            System.Array.Copy(_rows, grown, _rows.Length);
            for (int index = _rows.Length; index < count; index++)
            {
                grown[index] = new HudRoundEndRow();
            }

            _rows = grown;
        }
    }
}
