/*
 * Keeps one round-end card per HUD root and theme package, and lets several page tenants share it,
 * one each for the report, rank-progress, fines and dismissal panels. A relay object under the
 * card's view calls Flush every late frame. Flush polls the sources, reads each tenant's page
 * visibility, and then shows or advances to the highest-priority eligible panel, or hides the card
 * when none qualifies. Tenants subscribe to their round-end source and replay its state into the
 * shared view on every change, and only the report tenant forwards the source's reveal beats. The
 * card closes when its last tenant leaves, which disposes the view and destroys the relay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using TelleTec;
using Object = UnityEngine.Object;

namespace TelviVia.Experience.UITheme
{
    internal sealed class HudRoundEndCard
    {
        private const string RelayName = "ZENRIRIX_RoundEndRelay";
        private const string LogPrefix = "[TelleTec] [RoundEndCard] ";

        /// <summary>
        /// Cards that Open set up without error; Close removes its own entry, and the static scans
        /// below prune any card whose root is destroyed or whose view is no longer alive.
        /// </summary>
        private static readonly List<HudRoundEndCard> Live = new List<HudRoundEndCard>();

        // Panel priority, lowest first: the last eligible panel in this order wins.
        private static readonly HudRoundEndPanel[] Order =
        {
            HudRoundEndPanel.Report,
            HudRoundEndPanel.XpRank,
            HudRoundEndPanel.Fines,
            HudRoundEndPanel.Fired
        };

        // Finds the live card for this root under the active theme package;
        // cards whose root or view is gone are dropped on the way.
        internal static HudRoundEndCard Find(Transform root)
        {
            HudThemePackage package = HudThemePackages.Active;
            // Walks backwards so that RemoveAt on a dead entry never shifts an unvisited card into
            // the current slot.
            for (int index = Live.Count - 1; index >= 0; index--)
            {
                HudRoundEndCard card = Live[index];
                if (card._root == null || !card.View.Alive)
                {
                    Live.RemoveAt(index);
                    continue;
                }

                // Both the root and the package active now must match, so a card opened under
                // another theme package is never returned for the same root.
                if (ReferenceEquals(card._root, root) && ReferenceEquals(card._package, package))
                    return card;
            }

            return null;
        }

        // Retracts the presentations of every surviving round-end card.
        internal static void EndRound()
        {
            // Tenants hidden here turn ineligible on their next ReadEligible, so the following
            // Flush hides the card unless a Fines or Fired page is still eligible.
            for (int index = Live.Count - 1; index >= 0; index--)
            {
                HudRoundEndCard card = Live[index];
                if (card._root == null || !card.View.Alive)
                {
                    Live.RemoveAt(index);
                    continue;
                }

                card.EndPresentations();
            }
        }

        /// <summary>
        /// Reports whether candidate belongs to any live card's view and prunes dead cards along
        /// the way; null is never enclosed.
        /// </summary>
        internal static bool Encloses(Transform candidate)
        {
            if (candidate == null)
                return false;

            for (int index = Live.Count - 1; index >= 0; index--)
            {
                HudRoundEndCard card = Live[index];
                if (card._root == null || !card.View.Alive)
                {
                    Live.RemoveAt(index);
                    continue;
                }

                if (card.View.Owns(candidate))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Tenants in join order: within one panel the earliest eligible tenant wins in Flush, and
        /// PolledBefore looks only at earlier entries.
        /// </summary>
        private readonly List<HudRoundEndTenant> _tenants = new List<HudRoundEndTenant>(Order.Length);
        private readonly Transform _root;
        private readonly HudThemePackage _package;
        /// <summary>
        /// The GameObject whose HudRoundEndCardRelay drives Flush and Reenable; Close destroys it.
        /// </summary>
        private GameObject _relay;
        private bool _shown;
        /// <summary>
        /// The panel last applied to the view; LeaveReport reads it before MoveTo or the hide
        /// branch changes it.
        /// </summary>
        private HudRoundEndPanel _panel;
        /// <summary>
        /// Set by Join when an eligible XpRank tenant joins; PlayXpEntrance and the no-winner
        /// branch of Flush clear it.
        /// </summary>
        private bool _xpJoinedShowing;
        // Hide re-assert results already logged, one bit per (int)result.
        private int _holdsLogged;
        /// <summary>
        /// Set once a stock hold has been logged; Flush clears it whenever the card is outside the
        /// round-end window.
        /// </summary>
        private bool _stockLogged;

        private HudRoundEndCard(Transform root, HudRoundEndPrefabAttachment view, HudRoundEndPanel first)
        {
            _root = root;
            // The package active at construction is what Find compares against later.
            _package = HudThemePackages.Active;
            View = view;
            _panel = first;
        }

        internal HudRoundEndPrefabAttachment View { get; }

        /// <summary>
        /// The card starts hidden on the first panel and is added to Live only after the view and
        /// relay are set up. If any step throws, Close disposes the view and destroys any relay
        /// already made, and then the exception propagates.
        /// </summary>
        internal static HudRoundEndCard Open(
            Transform root, HudRoundEndPrefabAttachment view, HudRoundEndPanel first)
        {
            HudRoundEndCard card = new HudRoundEndCard(root, view, first);
            try
            {
                view.SetPanel(first);
                view.StartHidden();

                card._relay = new GameObject(RelayName, typeof(RectTransform));
                card._relay.transform.SetParent(view.InstanceParent, false);
                // Card is assigned after AddComponent, so an OnEnable that runs during
                // AddComponent finds Card null and skips Reenable.
                card._relay.AddComponent<HudRoundEndCardRelay>().Card = card;
            }
            catch
            {
                card.Close();
                throw;
            }

            Live.Add(card);
            return card;
        }

        // Only the exact source identity dedupes: a source shared by several
        // tenants is polled once per frame.
        private bool PolledBefore(IHudRoundEndSource source, int index)
        {
            // Example: with tenants A and B both on source S and C on source T, index 1 finds S at
            // index 0 and is skipped, so S and T are each polled once.
            for (int prior = 0; prior < index && prior < _tenants.Count; prior++)
            {
                if (ReferenceEquals(_tenants[prior].Source, source))
                    return true;
            }

            return false;
        }

        internal HudRoundEndTenant Join(
            HudRoundEndPanel panel, Transform page,
            Func<string, Sprite> stateSprite,
            Func<int, Color?> rankTierColor)
        {
            // The tenant caches its page's canvas groups in its constructor, so the Eligible check
            // below reflects the page as it is at join time.
            HudRoundEndTenant tenant = new HudRoundEndTenant(
                this, panel, page, stateSprite, rankTierColor);
            _tenants.Add(tenant);
            // An Xp page already showing when it joins skips the next Xp entrance.
            if (panel == HudRoundEndPanel.XpRank && tenant.Eligible)
                _xpJoinedShowing = true;
            return tenant;
        }

        internal void Leave(HudRoundEndTenant tenant)
        {
            // Remove returns false for an unknown or already removed tenant, so only the real last
            // leaver closes the card.
            if (_tenants.Remove(tenant) && _tenants.Count == 0)
                Close();
        }

        // One per late frame: sync the view, poll the sources, read each
        // tenant's eligibility and move the card to the winning panel.
        internal void Flush()
        {
            // A dead view makes Flush a no-op; the next Find, EndRound or Encloses scan prunes the
            // card from Live.
            if (!View.Alive)
                return;

            View.SyncRevealing();
            PollSources();

            for (int index = 0; index < _tenants.Count; index++)
            {
                // ReadEligible returns true only on a tenant's first read and when its eligibility
                // flips, so the debug line is written on changes, not every frame.
                if (_tenants[index].ReadEligible())
                    LogEligibility(_tenants[index]);
            }

            // Whether the card is shown or any tenant page is still visible.
            bool statsWindow = InRoundEndWindow();
            if (!statsWindow)
                _stockLogged = false;

            // Scans Order from Fired back to Report and stops at the first eligible tenant.
            // Example: with Report and Fines both eligible, pass 2 matches Fines and the card
            // moves there.
            for (int pass = Order.Length - 1; pass >= 0; pass--)
            {
                HudRoundEndPanel wanted = Order[pass];
                for (int index = 0; index < _tenants.Count; index++)
                {
                    HudRoundEndTenant tenant = _tenants[index];
                    if (tenant.Panel != wanted || !tenant.EligibleRead)
                        continue;

                    // MoveTo returns false when the card already shows this panel; then the stock
                    // card is only re-held, and only inside the window.
                    if (!MoveTo(wanted) && statsWindow)
                        HoldStock();
                    return;
                }
            }

            // Reached only when no tenant is eligible.
            _xpJoinedShowing = false;
            if (_shown)
            {
                // The card hides once: LeaveReport runs while _panel still names the old panel,
                // then the Hide cue plays and the stock card is re-held.
                _shown = false;
                LeaveReport();
                bool driven = View.Cue(HudMotionCue.Hide);
                LogMove("Hide", driven);
                HoldStock();
                return;
            }

            // Already hidden: the stock card is re-held while some tenant page is still visible,
            // and the view is kept hidden on every such frame.
            if (statsWindow)
                HoldStock();
            HoldHidden();
        }

        // Holds the stock card through the view; the first re-assert within
        // a round-end window is logged.
        internal void HoldStock()
        {
            int result = View.HoldStock();
            // A zero result means nothing was re-held, and it is never logged.
            if (result == 0 || _stockLogged)
                return;

            // The flag is set before DescribeHeld is tried, so a failed description still
            // suppresses further stock logs for the rest of the window.
            _stockLogged = true;
            ManualLogSource log = CorePlugin.Log;
            if (log == null || !View.DescribeHeld(out string arm, out string path))
                return;

            log.LogInfo(Describe("stock re-assert", arm, path + " count=" + result.ToString(CultureInfo.InvariantCulture)));
        }

        // Runs when the relay is re-enabled: refresh the page groups, rebind
        // the view's panel and settle every tenant.
        internal void Reenable()
        {
            if (!View.Alive)
                return;

            // Page groups are rebuilt first so that later visibility reads walk the current
            // parents. Then the view is invalidated and rebound to the remembered panel, and each
            // tenant settles, which ends any reveal and replays its state.
            for (int index = 0; index < _tenants.Count; index++)
                _tenants[index].CachePageGroups();

            View.Invalidate();
            View.SetPanel(_panel);

            for (int index = 0; index < _tenants.Count; index++)
                _tenants[index].Settle();
        }

        private bool MoveTo(HudRoundEndPanel panel)
        {
            if (!_shown)
            {
                // First show: _holdsLogged is reset so that each hide re-assert result can be
                // logged again this cycle. Then the view is revealed, the panel is applied and
                // Show is cued.
                _shown = true;
                _panel = panel;
                _holdsLogged = 0;
                View.Reveal();
                View.SetPanel(panel);
                bool driven = View.Cue(HudMotionCue.Show);
                PlayXpEntrance(panel);
                LogMove("Show", driven);
            }
            else if (panel != _panel)
            {
                // LeaveReport must run before _panel is reassigned, because it acts only while
                // _panel still equals Report.
                LeaveReport();
                _panel = panel;
                View.SetPanel(panel);
                bool driven = View.Cue(HudMotionCue.Advance);
                PlayXpEntrance(panel);
                LogMove("Advance", driven);
            }
            else
            {
                return false;
            }

            // Both branches that change the card end by re-holding the stock card.
            HoldStock();
            return true;
        }

        // Shown, or some tenant page was visible at its last read.
        private bool InRoundEndWindow()
        {
            if (_shown)
                return true;

            for (int index = 0; index < _tenants.Count; index++)
            {
                if (_tenants[index].PageShowingRead)
                    return true;
            }

            return false;
        }

        private void HoldHidden()
        {
            // Only the Reasserted, Snapped and Zeroed results are logged; any other result returns
            // here.
            HudRoundEndHold result = View.KeepHidden();
            if (result != HudRoundEndHold.Reasserted &&
                result != HudRoundEndHold.Snapped &&
                result != HudRoundEndHold.Zeroed)
                return;

            // Each result owns one bit of _holdsLogged, so each is logged at most once until the
            // next Show in MoveTo clears the mask.
            int bit = 1 << (int)result;
            if ((_holdsLogged & bit) != 0)
                return;

            bool first = _holdsLogged == 0;
            _holdsLogged |= bit;
            ManualLogSource log = CorePlugin.Log;
            if (log == null)
                return;

            string line = Describe("hide re-assert", "result", result.ToString());
            // The first logged result goes to INFO, later ones to DEBUG.
            if (first)
                log.LogInfo(line);
            else
                log.LogDebug(line);
        }

        /// <summary>
        /// Plays Hide on every Report and XpRank tenant, including ones already hidden. Only those
        /// that were not yet hidden count toward the logged number, and nothing is logged when that
        /// count is zero.
        /// </summary>
        private void EndPresentations()
        {
            // Counts the Report and XpRank tenants that were still presenting.
            int presenting = 0;
            for (int index = 0; index < _tenants.Count; index++)
            {
                HudRoundEndTenant tenant = _tenants[index];
                if (tenant.Panel != HudRoundEndPanel.Report && tenant.Panel != HudRoundEndPanel.XpRank)
                    continue;

                if (!tenant.CueHidden)
                    presenting++;

                // Play(Hide) marks the tenant cue-hidden and re-holds the stock card.
                tenant.Play(HudMotionCue.Hide);
            }

            if (presenting == 0)
                return;

            ManualLogSource log = CorePlugin.Log;
            if (log != null)
                log.LogInfo(Describe("round end", "hid", presenting.ToString(CultureInfo.InvariantCulture)));
        }

        private void LogMove(string move, bool driven)
        {
            ManualLogSource log = CorePlugin.Log;
            if (log != null)
                log.LogInfo(Describe(move, "driven", Bool(driven)));
        }

        private void LogEligibility(HudRoundEndTenant tenant)
        {
            ManualLogSource log = CorePlugin.Log;
            if (log == null)
                return;

            StringBuilder line = LogLine.Clear();
            line.Append(LogPrefix).Append("tenant ");
            AppendTenant(line, tenant);
            line.Append(" panel=").Append(_panel.ToString())
                .Append(" shown=").Append(Bool(_shown));
            log.LogDebug(line.ToString());
        }

        /// <summary>
        /// Shared by Describe and LogEligibility: each clears it before appending and turns it into
        /// a string before returning.
        /// </summary>
        private static readonly StringBuilder LogLine = new StringBuilder(256);

        /// <summary>
        /// Builds one line holding the prefix, the event, the current panel, one key=value pair,
        /// the shown state, the view's root alpha and every tenant's page state, e.g.
        /// Describe("Show", "driven", "true") contains "Show panel=Report driven=true shown=true".
        /// </summary>
        private string Describe(string what, string key, string value)
        {
            StringBuilder line = LogLine.Clear();
            line.Append(LogPrefix).Append(what)
                .Append(" panel=").Append(_panel.ToString())
                .Append(' ').Append(key).Append('=').Append(value)
                .Append(" shown=").Append(Bool(_shown))
                .Append(" cardAlpha=").Append(Alpha(View.RootAlpha))
                .Append(" tenants:");
            for (int index = 0; index < _tenants.Count; index++)
            {
                line.Append(' ');
                AppendTenant(line, _tenants[index]);
            }

            return line.ToString();
        }

        private static void AppendTenant(StringBuilder line, HudRoundEndTenant tenant)
        {
            line.Append(tenant.Panel.ToString())
                .Append("(active=").Append(Bool(tenant.PageActive))
                .Append(" alpha=").Append(Alpha(tenant.PageAlpha))
                .Append(" cueHidden=").Append(Bool(tenant.CueHidden))
                .Append(" eligible=").Append(Bool(tenant.Eligible))
                .Append(')');
        }

        private static string Bool(bool value)
        {
            return value ? "true" : "false";
        }

        private static string Alpha(float value)
        {
            // Two decimals with the invariant culture, so 0.5 prints as 0.50 whatever the locale.
            return value.ToString("F2", CultureInfo.InvariantCulture);
        }

        private void PlayXpEntrance(HudRoundEndPanel panel)
        {
            // Plays the XP show animation when the card lands on XpRank, unless an eligible Xp
            // page joined since the last entrance. The flag is cleared on every call, so the skip
            // covers one entrance only.
            if (panel == HudRoundEndPanel.XpRank && !_xpJoinedShowing)
                View.PlayXpShow();

            _xpJoinedShowing = false;
        }

        private void LeaveReport()
        {
            // Stops the report tenant's reveal when the card leaves the Report panel;
            // StopFollowing does nothing for a tenant that is not following.
            if (_panel != HudRoundEndPanel.Report)
                return;

            for (int index = 0; index < _tenants.Count; index++)
            {
                if (_tenants[index].Panel == HudRoundEndPanel.Report)
                    _tenants[index].StopFollowing();
            }
        }

        // Only the first poll failure is warned about.
        private static bool _pollWarned;

        private void PollSources()
        {
            for (int index = 0; index < _tenants.Count; index++)
            {
                IHudRoundEndSource source = _tenants[index].Source;
                if (source == null || PolledBefore(source, index))
                    continue;

                try
                {
                    // An exception from one source is caught so that the remaining sources still
                    // poll this frame.
                    source.Poll();
                }
                catch (Exception exception)
                {
                    // The flag is static, so after the first failure on any card, later poll
                    // exceptions from every card are swallowed without a log.
                    if (!_pollWarned)
                    {
                        _pollWarned = true;
                        Debug.LogWarning("[TelleTec] HUD round-end source " +
                            source.GetType().Name + " failed to poll: " + exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// _relay is cleared before the view is disposed, and the relay is destroyed in finally,
        /// even if Dispose throws.
        /// </summary>
        private void Close()
        {
            Live.Remove(this);
            GameObject relay = _relay;
            _relay = null;
            try
            {
                View.Dispose();
            }
            finally
            {
                if (relay != null)
                    Object.DestroyImmediate(relay);
            }
        }
    }

    /// <summary>
    /// One page's share of the card: it binds a round-end source, replays that source's state into
    /// the card's shared view for its panel, and reports whether its page is visible enough to be
    /// shown.
    /// </summary>
    internal sealed class HudRoundEndTenant : HudSurfaceAttachment, IHudRoundEndView
    {
        // A page at or below this combined group alpha counts as not visible.
        private const float VisibleAlpha = 1f / 50f;
        /// <summary>
        /// Number of slots in the per-row sprite-name cache that NamedSprite indexes by row index.
        /// </summary>
        private const int RowCount = 4;

        private readonly HudRoundEndCard _card;
        private readonly Transform _page;
        private readonly Func<string, Sprite> _stateSprite;
        private readonly Func<int, Color?> _rankTierColor;
        /// <summary>
        /// _onChanged and _onBeat are created once, so the same delegates are added to the source
        /// and later removed from it.
        /// </summary>
        private readonly Action _onChanged;
        private readonly Action<HudRoundEndBeat, int, string> _onBeat;
        private IHudRoundEndSource _source;
        /// <summary>
        /// Set by a Hide cue and cleared only by a Show cue; while it is set the tenant is never
        /// eligible.
        /// </summary>
        private bool _cueHidden;
        private bool _disposed;
        /// <summary>
        /// True while the report reveal is being forwarded to the view; a Begin beat sets it.
        /// </summary>
        private bool _following;
        private bool _pageShowingRead;

        // Row state sprites are cached per slot, keyed on the sprite name.
        private readonly string[] _spriteNames = new string[RowCount];
        private readonly Sprite[] _sprites = new Sprite[RowCount];
        private readonly List<CanvasGroup> _pageGroups = new List<CanvasGroup>(4);
        /// <summary>
        /// Scratch buffer for footer cells: five source cells plus the grade cell.
        /// </summary>
        private readonly HudRoundEndFooterCell[] _footer = new HudRoundEndFooterCell[6];
        /// <summary>
        /// -1 means never read, so the first ReadEligible always reports a change.
        /// </summary>
        private int _eligibleRead = -1;

        internal HudRoundEndTenant(
            HudRoundEndCard card, HudRoundEndPanel panel, Transform page,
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

        internal IHudRoundEndSource Source { get { return _source; } }

        // Evaluated at call time; nothing caches it.
        internal bool Eligible { get { return !_disposed && !_cueHidden && PageVisible(); } }

        // Result of the last ReadEligible.
        internal bool EligibleRead { get { return _eligibleRead == 1; } }

        // ReadEligible's page visibility half, independent of the hide cue.
        internal bool PageShowingRead { get { return _pageShowingRead; } }

        internal bool CueHidden { get { return _cueHidden; } }

        internal bool PageActive
        {
            get
            {
                Transform page = _page;
                return page != null && page.gameObject.activeInHierarchy;
            }
        }

        internal float PageAlpha
        {
            get
            {
                // Product of the enabled group alphas from the page upward, with no groups giving
                // 1. Example: a page at 0.5 under a parent at 0.03 gives 0.015, which is below
                // VisibleAlpha (0.02), so the page counts as not visible.
                float alpha = 1f;
                for (int index = 0; index < _pageGroups.Count; index++)
                {
                    CanvasGroup group = _pageGroups[index];
                    // Destroyed or disabled groups add nothing, and a disabled group does not end
                    // the walk even if it ignores parent groups.
                    if (group == null || !group.enabled)
                        continue;

                    alpha *= group.alpha;
                    if (group.ignoreParentGroups)
                        break;
                }

                return alpha;
            }
        }

        public override float Play(HudMotionCue cue)
        {
            // Does nothing once disposed and always returns 0. Show clears the hide flag and
            // re-caches the page groups, Hide sets the flag, and all three of Show, Advance and
            // Hide re-hold the stock card.
            if (_disposed)
                return 0f;

            if (cue == HudMotionCue.Show)
            {
                _cueHidden = false;
                CachePageGroups();
            }
            else if (cue == HudMotionCue.Hide)
            {
                _cueHidden = true;
            }

            if (cue == HudMotionCue.Show || cue == HudMotionCue.Advance || cue == HudMotionCue.Hide)
                _card.HoldStock();
            return 0f;
        }

        internal bool ReadEligible()
        {
            // Page visibility is stored apart from the hide flag, so InRoundEndWindow can see a
            // visible page even while the tenant is cue-hidden.
            _pageShowingRead = !_disposed && PageVisible();
            int read = _pageShowingRead && !_cueHidden ? 1 : 0;
            if (read == _eligibleRead)
                return false;

            _eligibleRead = read;
            return true;
        }

        public override void Refresh()
        {
            if (!_disposed)
                _card.View.Refresh();
        }

        public override void BindSource(IHudSurfaceSource source)
        {
            // Rebinding the same source skips resubscription but still settles. A source that is
            // not an IHudRoundEndSource binds as null, so the tenant replays the empty state, and
            // only the report tenant subscribes to Beat.
            if (_disposed)
                return;

            IHudRoundEndSource round = source as IHudRoundEndSource;
            if (!ReferenceEquals(round, _source))
            {
                Unsubscribe();
                _source = round;
                if (_source != null)
                {
                    _source.Changed += _onChanged;
                    if (OwnsReveal)
                        _source.Beat += _onBeat;
                }
            }

            Settle();
        }

        public override void Dispose()
        {
            if (_disposed)
                return;

            // Marked disposed first, so later calls on this tenant are no-ops; leaving the card
            // closes it if this was the last tenant.
            _disposed = true;
            Unsubscribe();
            StopFollowing();
            _card.Leave(this);
        }

        // Renders the source's current state into this panel; a missing
        // source renders an empty state.
        internal void Replay()
        {
            if (_disposed)
                return;

            HudRoundEndPrefabAttachment view = _card.View;
            HudRoundEndState state = _source != null ? _source.Current : null;
            if (state == null)
                state = Empty;

            switch (Panel)
            {
                case HudRoundEndPanel.Report:
                    ReplayReport(view, state);
                    break;
                case HudRoundEndPanel.XpRank:
                    // RankTier<0 is never tinted.
                    view.SetXpRankColor(state.RankTier >= 0 && _rankTierColor != null
                        ? _rankTierColor(state.RankTier)
                        : ((Color?)null));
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

        // The reveal is stopped first so the final render below lands.
        internal void Settle()
        {
            if (_disposed)
                return;

            // Unlike StopFollowing, this ends the view's reveal even when no reveal was being
            // followed.
            if (OwnsReveal)
            {
                _following = false;
                _card.View.EndReveal();
            }

            Replay();
        }

        internal void StopFollowing()
        {
            if (!_following)
                return;

            _following = false;
            _card.View.EndReveal();
        }

        // Collects the canvas groups from the page upwards, stopping at the
        // first group that ignores its parents.
        internal void CachePageGroups()
        {
            // The list is rebuilt from scratch on each call, and transforms without a CanvasGroup
            // are skipped without ending the walk.
            _pageGroups.Clear();
            for (Transform at = _page; at != null; at = at.parent)
            {
                CanvasGroup group = at.GetComponent<CanvasGroup>();
                if (group == null)
                    continue;

                _pageGroups.Add(group);
                if (group.ignoreParentGroups)
                    break;
            }
        }

        /// <summary>
        /// The IHudRoundEndView setters forward to the card's shared view and are no-ops after
        /// disposal.
        /// </summary>
        public void SetPanel(HudRoundEndPanel panel)
        {
            if (!_disposed)
                _card.View.SetPanel(panel);
        }

        public void SetTitle(string text)
        {
            if (!_disposed)
                _card.View.SetTitle(text);
        }

        public void SetOutcome(string text, bool success)
        {
            if (!_disposed)
                _card.View.SetOutcome(text, success);
        }

        public void SetRowCount(int count)
        {
            if (!_disposed)
                _card.View.SetRowCount(count);
        }

        public void SetRow(int index, string name, string notes)
        {
            if (!_disposed)
                _card.View.SetRow(index, name, notes);
        }

        public void SetRowState(int index, Sprite state)
        {
            if (!_disposed)
                _card.View.SetRowState(index, state);
        }

        public void SetFooterCells(ReadOnlySpan<HudRoundEndFooterCell> cells)
        {
            if (!_disposed)
                _card.View.SetFooterCells(cells);
        }

        public void SetAllDead(bool shown)
        {
            if (!_disposed)
                _card.View.SetAllDead(shown);
        }

        public void SetFines(string title, string line, string total)
        {
            if (!_disposed)
                _card.View.SetFines(title, line, total);
        }

        public void SetXpRank(string rank, string value, bool promoted)
        {
            if (!_disposed)
                _card.View.SetXpRank(rank, value, promoted);
        }

        public void SetXpFill(float fill)
        {
            if (!_disposed)
                _card.View.SetXpFill(fill);
        }

        public void SetXpDetail(int gain, string next, int remaining)
        {
            if (!_disposed)
                _card.View.SetXpDetail(gain, next, remaining);
        }

        public void SetXpRankColor(Color? color)
        {
            if (!_disposed)
                _card.View.SetXpRankColor(color);
        }

        public void SetFired(string title, string body)
        {
            if (!_disposed)
                _card.View.SetFired(title, body);
        }

        /// <summary>
        /// The reveal members go through OnBeat, so they follow the same ownership and following
        /// rules as beats from the source.
        /// </summary>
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

        private bool OwnsReveal { get { return Panel == HudRoundEndPanel.Report; } }

        // Only the Report tenant follows the reveal; beats other than Begin
        // are forwarded only while following.
        private void OnBeat(HudRoundEndBeat beat, int slot, string value)
        {
            if (_disposed || !OwnsReveal)
                return;

            HudRoundEndPrefabAttachment view = _card.View;
            switch (beat)
            {
                case HudRoundEndBeat.Begin:
                    // Begin starts following even when a reveal is already being followed, and
                    // restarts the view's reveal.
                    _following = true;
                    view.BeginReveal();
                    break;
                case HudRoundEndBeat.Reveal:
                    if (_following)
                        view.RevealCell(slot);
                    break;
                case HudRoundEndBeat.Value:
                    if (_following)
                        view.SetCellValue(slot, value);
                    break;
                case HudRoundEndBeat.Confirm:
                    if (_following)
                        view.ConfirmCell(slot);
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
                return;

            _source.Changed -= _onChanged;
            // Beat was subscribed only when OwnsReveal, which cannot change because Panel is fixed
            // at construction.
            if (OwnsReveal)
                _source.Beat -= _onBeat;
            _source = null;
        }

        private void ReplayReport(HudRoundEndPrefabAttachment view, HudRoundEndState state)
        {
            view.SetTitle(state.Title);
            view.SetOutcome(state.Outcome, state.OutcomeSuccess);
            // Rows must hold at least RowCount entries, since every index below count is read.
            int count = state.RowCount;
            view.SetRowCount(count);
            IReadOnlyList<HudRoundEndRow> rows = state.Rows;
            for (int index = 0; index < count; index++)
            {
                HudRoundEndRow row = rows[index];
                view.SetRow(index, row.Name, row.Notes);
                Sprite sprite = NamedSprite(index, row.StateName);
                // A sprite resolved from the row's state name wins; otherwise the row's own State
                // sprite is used.
                view.SetRowState(index, sprite != null ? sprite : row.State);
            }

            // Up to five source cells, then the grade cell when there is one.
            int cells = 0;
            List<HudRoundEndFooterCell> surface = state.FooterCells;
            // Stopping at Length - 1 keeps the last slot free for the grade: with seven source
            // cells, five are copied and the grade becomes the sixth.
            for (int index = 0; index < surface.Count && cells < _footer.Length - 1; index++)
            {
                HudRoundEndFooterCell cell = surface[index];
                // Source cells are copied with the last flag false; only the grade cell passes
                // true.
                _footer[cells++] = new HudRoundEndFooterCell(cell.Label, cell.Value, cell.Qualifier, false);
            }

            string grade = state.EffectiveGrade;
            if (grade != null)
                _footer[cells++] = new HudRoundEndFooterCell("GRADE", grade, null, true);

            // Only the filled prefix is passed, so cells left over from an earlier, longer replay
            // are never shown.
            view.SetFooterCells(new ReadOnlySpan<HudRoundEndFooterCell>(_footer, 0, cells));
            view.SetAllDead(state.AllDead);
        }

        /// <summary>
        /// Shared empty state that is replayed when there is no source or the source has no current
        /// state.
        /// </summary>
        private static readonly HudRoundEndState Empty = new HudRoundEndState();

        /// <summary>
        /// Loads a sprite only when a slot's state name changes, and a repeated name reuses the
        /// cached sprite, even a null one. With no resolver or an empty name it returns null, so
        /// the caller falls back to the row's sprite.
        /// </summary>
        private Sprite NamedSprite(int index, string name)
        {
            if (_stateSprite == null || string.IsNullOrEmpty(name))
                return null;

            if (!string.Equals(name, _spriteNames[index], StringComparison.Ordinal))
            {
                _spriteNames[index] = name;
                _sprites[index] = _stateSprite(name);
            }

            return _sprites[index];
        }

        private bool PageVisible()
        {
            return PageActive && PageAlpha > VisibleAlpha;
        }
    }

    // Drives the card once per frame from LateUpdate and re-adopts it when
    // the relay is enabled again.
    internal sealed class HudRoundEndCardRelay : MonoBehaviour
    {
        internal HudRoundEndCard Card;

        internal void LateUpdate()
        {
            // Does nothing until Open assigns Card.
            HudRoundEndCard card = Card;
            if (card != null)
                card.Flush();
        }

        internal void OnEnable()
        {
            HudRoundEndCard card = Card;
            if (card != null)
                card.Reenable();
        }
    }
}
