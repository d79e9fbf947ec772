using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// One presentation registered on a round-end card. It renders its
    /// source's state into the card's view while it lives.
    internal sealed class HudRoundEndTenant : HudSurfaceAttachment, IHudRoundEndView
    {
        private const float VisibleAlpha = 0.02f;

        /// Number of report rows with a cached state sprite.
        private const int RowCount = 4;

        private static readonly HudRoundEndState Empty = new HudRoundEndState();

        private readonly HudRoundEndCard _card;
        private readonly Transform _page;
        private readonly System.Func<string, Sprite> _stateSprite;
        private readonly System.Func<int, Color?> _rankTierColor;
        private readonly Action _onChanged;
        private readonly Action<HudRoundEndBeat, int, string> _onBeat;

        private IHudRoundEndSource _source;
        private bool _cueHidden;
        private bool _disposed;
        private bool _following;
        private readonly List<CanvasGroup> _pageGroups = new List<CanvasGroup>(RowCount);

        /// Each row's resolved state sprite is cached by name, so an
        /// unchanged name is not resolved again on every replay.
        private readonly string[] _spriteNames = new string[RowCount];
        private readonly Sprite[] _sprites = new Sprite[RowCount];
        private readonly HudRoundEndFooterCell[] _footer = new HudRoundEndFooterCell[RowCount + 2];

        /// -1 forces the first read to report a transition.
        private int _eligibleRead = -1;

        internal HudRoundEndTenant(HudRoundEndCard card, HudRoundEndPanel panel, Transform page,
            Func<string, Sprite> stateSprite, Func<int, Color?> rankTierColor)
        {
            _card = card;
            Panel = panel;
            _page = page;
            _stateSprite = stateSprite;
            _rankTierColor = rankTierColor;
            _onChanged = Replay;
            _onBeat = OnBeat;
            CachePageGroups();
        }

        internal HudRoundEndPanel Panel { get; }

        internal IHudRoundEndSource Source => _source;

        /// Whether this presentation's page is visible and the host has not
        /// cued it hidden.
        internal bool Eligible => !_disposed && !_cueHidden && PageVisible();

        /// The last eligibility this tenant's flush read. LogEligibility emits
        /// only on a change since the previous flush.
        internal bool EligibleRead => _eligibleRead == 1;

        /// Whether a Hide cue hid this presentation and no Show brought it
        /// back.
        internal bool CueHidden => _cueHidden;

        internal bool PageActive
        {
            get
            {
                var page = _page;
                return page != null && page.gameObject.activeInHierarchy;
            }
        }

        /// The page's alpha, multiplied through the same cached groups that
        /// decide PageVisible, so the diagnostics can say why a tenant read
        /// ineligible.
        internal float PageAlpha
        {
            get
            {
                var alpha = 1f;
                for (var i = 0; i < _pageGroups.Count; i++)
                {
                    var group = _pageGroups[i];
                    if (group == null || !group.enabled)
                    {
                        continue;
                    }

                    alpha *= group.alpha;
                    if (group.ignoreParentGroups)
                    {
                        break;
                    }
                }

                return alpha;
            }
        }

        /// Motion cues only toggle the hidden flag; the card drives the
        /// actual motion.
        public override float Play(HudMotionCue cue)
        {
            if (_disposed)
            {
                return 0f;
            }

            if (cue == HudMotionCue.Show)
            {
                // A Show clears the hidden flag and re-reads the page groups.
                _cueHidden = false;
                CachePageGroups();
            }
            else if (cue == HudMotionCue.Hide)
            {
                _cueHidden = true;
            }

            return 0f;
        }

        internal bool ReadEligible()
        {
            var eligible = Eligible ? 1 : 0;
            if (eligible == _eligibleRead)
            {
                return false;
            }

            _eligibleRead = eligible;
            return true;
        }

        public override void Refresh()
        {
            if (!_disposed)
            {
                _card.View.Refresh();
            }
        }

        public override void BindSource(IHudSurfaceSource source)
        {
            if (_disposed)
            {
                return;
            }

            var next = source as IHudRoundEndSource;
            if (!ReferenceEquals(next, _source))
            {
                Unsubscribe();
                _source = next;
                if (_source != null)
                {
                    _source.Changed += _onChanged;
                    // Only the Report presentation follows reveal beats.
                    if (OwnsReveal)
                    {
                        _source.Beat += _onBeat;
                    }
                }
            }

            // Binding always settles the current state.
            Settle();
        }

        public override void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Unsubscribe();
            // A Report may still be following a reveal: release it.
            StopFollowing();
            // The card closes with its last tenant.
            _card.Leave(this);
        }

        /// Renders the source's current state for this presentation - called
        /// on every Changed and by Settle.
        internal void Replay()
        {
            if (_disposed)
            {
                return;
            }

            var view = _card.View;
            var state = _source != null ? _source.Current : null;
            if (state == null)
            {
                state = Empty;
            }

            switch (Panel)
            {
                case HudRoundEndPanel.Report:
                    ReplayReport(view, state);
                    break;
                case HudRoundEndPanel.XpRank:
                    view.SetXpRankColor(state.RankTier >= 0 && _rankTierColor != null
                        ? _rankTierColor(state.RankTier) : (Color?)null);
                    view.SetXpRank(state.RankLabel, state.RankValue, state.RankPromoted);
                    view.SetXpFill(state.RankFill);
                    view.SetXpDetail(state.RankGain, state.RankNext, state.RankRemaining);
                    break;
                case HudRoundEndPanel.Fines:
                    view.SetFines(state.FinesTitle, state.FinesLine, state.FinesTotal);
                    break;
                case HudRoundEndPanel.Fired:
                    view.SetFired(state.FiredTitle, state.FiredBody);
                    break;
            }
        }

        /// Ends any reveal left over for the Report and renders the final
        /// state, so a lost reveal can't leave its cells blank.
        internal void Settle()
        {
            if (_disposed)
            {
                return;
            }

            if (OwnsReveal)
            {
                _following = false;
                _card.View.EndReveal();
            }

            Replay();
        }

        /// Leaving the page ends any reveal-following at once.
        internal void StopFollowing()
        {
            if (!_following)
            {
                return;
            }

            _following = false;
            _card.View.EndReveal();
        }

        /// Caches every canvas group from the page upward, up to the first
        /// group that ignores its parents.
        internal void CachePageGroups()
        {
            _pageGroups.Clear();
            for (var transform = _page; transform != null; transform = transform.parent)
            {
                var group = transform.GetComponent<CanvasGroup>();
                if (group == null)
                {
                    continue;
                }

                _pageGroups.Add(group);
                if (group.ignoreParentGroups)
                {
                    // A nested group opting out of its ancestors is what
                    // decides this page's alpha.
                    break;
                }
            }
        }

        /// View calls forward to the card's view while the tenant lives.
        public void SetPanel(HudRoundEndPanel panel)
        {
            if (!_disposed)
            {
                _card.View.SetPanel(panel);
            }
        }

        public void SetTitle(string text)
        {
            if (!_disposed)
            {
                _card.View.SetTitle(text);
            }
        }

        public void SetOutcome(string text, bool success)
        {
            if (!_disposed)
            {
                _card.View.SetOutcome(text, success);
            }
        }

        public void SetRowCount(int count)
        {
            if (!_disposed)
            {
                _card.View.SetRowCount(count);
            }
        }

        public void SetRow(int index, string name, string notes)
        {
            if (!_disposed)
            {
                _card.View.SetRow(index, name, notes);
            }
        }

        public void SetRowState(int index, Sprite state)
        {
            if (!_disposed)
            {
                _card.View.SetRowState(index, state);
            }
        }

        public void SetFooterCells(ReadOnlySpan<HudRoundEndFooterCell> cells)
        {
            if (!_disposed)
            {
                _card.View.SetFooterCells(cells);
            }
        }

        public void SetAllDead(bool shown)
        {
            if (!_disposed)
            {
                _card.View.SetAllDead(shown);
            }
        }

        public void SetFines(string title, string line, string total)
        {
            if (!_disposed)
            {
                _card.View.SetFines(title, line, total);
            }
        }

        public void SetXpRank(string rank, string value, bool promoted)
        {
            if (!_disposed)
            {
                _card.View.SetXpRank(rank, value, promoted);
            }
        }

        public void SetXpFill(float fill)
        {
            if (!_disposed)
            {
                _card.View.SetXpFill(fill);
            }
        }

        public void SetXpDetail(int gain, string next, int remaining)
        {
            if (!_disposed)
            {
                _card.View.SetXpDetail(gain, next, remaining);
            }
        }

        public void SetXpRankColor(Color? color)
        {
            if (!_disposed)
            {
                _card.View.SetXpRankColor(color);
            }
        }

        public void SetFired(string title, string body)
        {
            if (!_disposed)
            {
                _card.View.SetFired(title, body);
            }
        }

        // Reveal beats route through OnBeat, so only the Report presentation
        // follows them.
        public void BeginReveal()
        {
            OnBeat(HudRoundEndBeat.Begin, -1, null);
        }
        public void RevealCell(int slot)
        {
            OnBeat(HudRoundEndBeat.Reveal, slot, null);
        }
        public void SetCellValue(int slot, string value)
        {
            OnBeat(HudRoundEndBeat.Value, slot, value);
        }
        public void ConfirmCell(int slot)
        {
            OnBeat(HudRoundEndBeat.Confirm, slot, null);
        }
        public void EndReveal()
        {
            OnBeat(HudRoundEndBeat.End, -1, null);
        }

        /// Only the report presentation follows reveal beats. Fines, Fired,
        /// and XP consume the same source state through direct setters.
        private bool OwnsReveal => Panel == HudRoundEndPanel.Report;

        private void OnBeat(HudRoundEndBeat beat, int slot, string value)
        {
            if (_disposed || !OwnsReveal)
            {
                return;
            }

            var view = _card.View;
            switch (beat)
            {
                case HudRoundEndBeat.Begin:
                    _following = true;
                    view.BeginReveal();
                    break;
                case HudRoundEndBeat.Reveal:
                    if (_following)
                    {
                        view.RevealCell(slot);
                    }
                    break;
                case HudRoundEndBeat.Value:
                    if (_following)
                    {
                        view.SetCellValue(slot, value);
                    }
                    break;
                case HudRoundEndBeat.Confirm:
                    if (_following)
                    {
                        view.ConfirmCell(slot);
                    }
                    break;
                case HudRoundEndBeat.End:
                    if (_following)
                    {
                        _following = false;
                        view.EndReveal();
                    }
                    break;
            }
        }

        private void Unsubscribe()
        {
            if (_source == null)
            {
                return;
            }

            _source.Changed -= _onChanged;
            if (OwnsReveal)
            {
                _source.Beat -= _onBeat;
            }
            _source = null;
        }

        private void ReplayReport(HudRoundEndPrefabAttachment view, HudRoundEndState state)
        {
            view.SetTitle(state.Title);
            view.SetOutcome(state.Outcome, state.OutcomeSuccess);

            var rowCount = state.RowCount;
            view.SetRowCount(rowCount);
            var rows = state.Rows;
            for (var i = 0; i < rowCount; i++)
            {
                var row = rows[i];
                view.SetRow(i, row.Name, row.Notes);
                // A source may name its state sprite per row; a name that
                // doesn't resolve falls back to the row's own sprite.
                var named = NamedSprite(i, row.StateName);
                view.SetRowState(i, named != null ? named : row.State);
            }

            // Resource cells fill the footer, leaving one slot for the grade.
            var cell = 0;
            var resources = state.FooterCells;
            for (var i = 0; i < resources.Count && cell < _footer.Length - 1; i++)
            {
                var fact = resources[i];
                _footer[cell++] = new HudRoundEndFooterCell(
                    fact.Label, fact.Value, fact.Qualifier, false);
            }

            var grade = state.EffectiveGrade;
            if (grade != null)
            {
                _footer[cell++] = new HudRoundEndFooterCell("GRADE", grade, null, true);
            }

            view.SetFooterCells(new ReadOnlySpan<HudRoundEndFooterCell>(_footer, 0, cell));
            view.SetAllDead(state.AllDead);
        }

        private Sprite NamedSprite(int index, string name)
        {
            if (_stateSprite == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (!string.Equals(name, _spriteNames[index], StringComparison.Ordinal))
            {
                _spriteNames[index] = name;
                _sprites[index] = _stateSprite(name);
            }

            return _sprites[index];
        }

        private bool PageVisible() => PageActive && PageAlpha > VisibleAlpha;
    }

    /// Drives the card: LateUpdate flushes it once per frame, OnEnable
    /// re-enables it.
    internal sealed class HudRoundEndCardRelay : MonoBehaviour
    {
        internal HudRoundEndCard Card;

        internal void LateUpdate()
        {
            var card = Card;
            if (card != null)
            {
                card.Flush();
            }
        }

        internal void OnEnable()
        {
            var card = Card;
            if (card != null)
            {
                card.Reenable();
            }
        }
    }
}
