using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// The round-end outcome on-screen: one prefab instance whose bound view
    /// the report, XP/rank, fines, and fired states share. Close() is the
    /// single cleanup path for the view and its relay.
    internal sealed class HudRoundEndCard
    {
        private const string RelayName = "ZENRIRIX_RoundEndRelay";
        private const string LogPrefix = "[TelleTec] [RoundEndCard] ";

        private static readonly List<HudRoundEndCard> Live = new List<HudRoundEndCard>();

        private static readonly HudRoundEndPanel[] Order =
        {
            HudRoundEndPanel.Report,
            HudRoundEndPanel.XpRank,
            HudRoundEndPanel.Fines,
            HudRoundEndPanel.Fired
        };

        private static readonly StringBuilder LogLine = new StringBuilder(256);

        private static bool _pollWarned;

        private readonly Transform _root;
        private readonly HudThemePackage _package;
        private readonly List<HudRoundEndTenant> _tenants = new List<HudRoundEndTenant>(Order.Length);
        private GameObject _relay;
        private bool _shown;
        private HudRoundEndPanel _panel;
        private bool _xpJoinedShowing;
        private int _holdsLogged;

        private HudRoundEndCard(Transform root, HudRoundEndPrefabAttachment view, HudRoundEndPanel first)
        {
            _root = root;
            _package = HudThemePackages.Active;
            View = view;
            _panel = first;
        }

        internal HudRoundEndPrefabAttachment View { get; }

        /// One card per root and active theme package. Cards whose root or
        /// view is gone are dropped on the way.
        internal static HudRoundEndCard Find(Transform root)
        {
            var package = HudThemePackages.Active;
            for (var i = Live.Count - 1; i >= 0; i--)
            {
                var card = Live[i];
                if (card._root == null || !card.View.Alive)
                {
                    Live.RemoveAt(i);
                }
                else if (card._root == root && ReferenceEquals(card._package, package))
                {
                    return card;
                }
            }

            return null;
        }

        /// The host's round ended: every live card hides its report and XP
        /// presentations at once.
        internal static void EndRound()
        {
            for (var i = Live.Count - 1; i >= 0; i--)
            {
                var card = Live[i];
                if (card._root == null || !card.View.Alive)
                {
                    Live.RemoveAt(i);
                }
                else
                {
                    card.EndPresentations();
                }
            }
        }

        /// Opens the card. The view and relay are set up before the card is
        /// tracked, so a failure leaves nothing behind to wedge later opens.
        internal static HudRoundEndCard Open(Transform root, HudRoundEndPrefabAttachment view,
            HudRoundEndPanel first)
        {
            var card = new HudRoundEndCard(root, view, first);
            try
            {
                view.SetPanel(first);
                view.StartHidden();

                // A relay object drives the card's per-frame flush and its
                // re-enable.
                var relay = new GameObject(RelayName, typeof(RectTransform));
                card._relay = relay;
                // Parented to the instance, so it goes with it.
                relay.transform.SetParent(view.InstanceParent, false);
                relay.AddComponent<HudRoundEndCardRelay>().Card = card;
            }
            catch
            {
                // The view may be partly built; Close() disposes whatever
                // exists.
                card.Close();
                throw;
            }

            Live.Add(card);
            return card;
        }

        /// Each domain surface registers its own panel and page. The card
        /// gives them one lifetime and one decision for which panel draws.
        internal HudRoundEndTenant Join(HudRoundEndPanel panel, Transform page,
            Func<string, Sprite> stateSprite, Func<int, Color?> rankTierColor)
        {
            var tenant = new HudRoundEndTenant(this, panel, page, stateSprite, rankTierColor);
            _tenants.Add(tenant);
            if (panel == HudRoundEndPanel.XpRank && tenant.Eligible)
            {
                // The XP page is already on display when it joins, so its
                // entrance has played.
                _xpJoinedShowing = true;
            }
            return tenant;
        }

        /// When the last tenant leaves, the whole card closes with it.
        internal void Leave(HudRoundEndTenant tenant)
        {
            if (_tenants.Remove(tenant) && _tenants.Count == 0)
            {
                Close();
            }
        }

        /// Once per frame from the card's relay. Polls the sources, reads each
        /// tenant's eligibility and selects the presentation whose Show or
        /// Advance cue should run; later panels in the order take precedence.
        internal void Flush()
        {
            if (!View.Alive)
            {
                return;
            }

            View.SyncRevealing();
            PollSources();
            for (var i = 0; i < _tenants.Count; i++)
            {
                if (_tenants[i].ReadEligible())
                {
                    LogEligibility(_tenants[i]);
                }
            }

            for (var i = Order.Length - 1; i >= 0; i--)
            {
                for (var j = 0; j < _tenants.Count; j++)
                {
                    var tenant = _tenants[j];
                    if (tenant.Panel != Order[i] || !tenant.EligibleRead)
                    {
                        continue;
                    }

                    MoveTo(Order[i]);
                    return;
                }
            }

            _xpJoinedShowing = false;
            if (_shown)
            {
                _shown = false;
                LeaveReport();
                var driven = View.Cue(HudMotionCue.Hide);
                LogMove("Hide", driven);
            }
            else
            {
                HoldHidden();
            }
        }

        /// The relay was enabled again: re-read the page groups, reapply the
        /// current panel and settle every tenant's state.
        internal void Reenable()
        {
            if (!View.Alive)
            {
                return;
            }

            for (var i = 0; i < _tenants.Count; i++)
            {
                _tenants[i].CachePageGroups();
            }

            View.Invalidate();
            View.SetPanel(_panel);
            for (var i = 0; i < _tenants.Count; i++)
            {
                _tenants[i].Settle();
            }
        }

        private void MoveTo(HudRoundEndPanel panel)
        {
            if (!_shown)
            {
                _shown = true;
                _panel = panel;
                _holdsLogged = 0;
                View.Reveal();
                View.SetPanel(panel);
                var driven = View.Cue(HudMotionCue.Show);
                PlayXpEntrance(panel);
                LogMove("Show", driven);
            }
            else if (panel != _panel)
            {
                LeaveReport();
                _panel = panel;
                View.SetPanel(panel);
                var driven = View.Cue(HudMotionCue.Advance);
                PlayXpEntrance(panel);
                LogMove("Advance", driven);
            }
        }

        private void HoldHidden()
        {
            var stage = View.KeepHidden();

            // Any other result is the steady state of every hidden frame:
            // logging each would print the same holding line once per frame.
            if (stage != HudRoundEndHold.Reasserted && stage != HudRoundEndHold.Snapped
                && stage != HudRoundEndHold.Zeroed)
            {
                return;
            }

            var bit = 1 << (int)stage;
            if ((_holdsLogged & bit) != 0)
            {
                return;
            }

            var first = _holdsLogged == 0;
            _holdsLogged |= bit;
            var log = TelleTec.CorePlugin.Log;
            if (log == null)
            {
                return;
            }

            var line = Describe("hide re-assert", "result", stage.ToString());
            if (first)
            {
                log.LogInfo(line);
            }
            else
            {
                log.LogDebug(line);
            }
        }

        /// End of round: the report and XP presentations hide at once.
        private void EndPresentations()
        {
            var hid = 0;
            for (var i = 0; i < _tenants.Count; i++)
            {
                var tenant = _tenants[i];
                if (tenant.Panel != HudRoundEndPanel.Report && tenant.Panel != HudRoundEndPanel.XpRank)
                {
                    continue;
                }

                if (!tenant.CueHidden)
                {
                    hid++;
                }
                tenant.Play(HudMotionCue.Hide);
            }

            if (hid > 0)
            {
                TelleTec.CorePlugin.Log?.LogInfo(
                    Describe("round end", "hid", hid.ToString(CultureInfo.InvariantCulture)));
            }
        }

        private void LogMove(string move, bool driven)
        {
            TelleTec.CorePlugin.Log?.LogInfo(Describe(move, "driven", Bool(driven)));
        }

        private void LogEligibility(HudRoundEndTenant tenant)
        {
            var log = TelleTec.CorePlugin.Log;
            if (log == null)
            {
                return;
            }

            var line = LogLine.Clear();
            line.Append(LogPrefix).Append("tenant ");
            AppendTenant(line, tenant);
            line.Append(" panel=").Append(_panel.ToString()).Append(" shown=").Append(Bool(_shown));
            log.LogDebug(line.ToString());
        }

        /// One line with every branch input, so a capture of a missing panel
        /// shows which input never came true.
        private string Describe(string what, string key, string value)
        {
            var line = LogLine.Clear();
            line.Append(LogPrefix).Append(what).Append(" panel=").Append(_panel.ToString())
                .Append(' ').Append(key).Append('=').Append(value)
                .Append(" shown=").Append(Bool(_shown))
                .Append(" cardAlpha=").Append(Alpha(View.RootAlpha))
                .Append(" tenants:");
            for (var i = 0; i < _tenants.Count; i++)
            {
                line.Append(' ');
                AppendTenant(line, _tenants[i]);
            }

            return line.ToString();
        }

        private static void AppendTenant(StringBuilder line, HudRoundEndTenant tenant)
        {
            line.Append(tenant.Panel.ToString()).Append("(active=").Append(Bool(tenant.PageActive))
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
            return value.ToString("F2", CultureInfo.InvariantCulture);
        }

        /// An XP page that was already showing when it joined has played its
        /// entrance; only a transition into eligibility runs it.
        private void PlayXpEntrance(HudRoundEndPanel panel)
        {
            if (panel == HudRoundEndPanel.XpRank && !_xpJoinedShowing)
            {
                View.PlayXpShow();
            }

            _xpJoinedShowing = false;
        }

        /// Leaving the Report stops its reveal-following, so the next
        /// presentation's first frame doesn't inherit it.
        private void LeaveReport()
        {
            if (_panel != HudRoundEndPanel.Report)
            {
                return;
            }

            for (var i = 0; i < _tenants.Count; i++)
            {
                if (_tenants[i].Panel == HudRoundEndPanel.Report)
                {
                    _tenants[i].StopFollowing();
                }
            }
        }

        private void PollSources()
        {
            for (var i = 0; i < _tenants.Count; i++)
            {
                // Tenants can share one source instance; each source polls
                // once per flush.
                var source = _tenants[i].Source;
                if (source == null || PolledBefore(source, i))
                {
                    continue;
                }

                try
                {
                    source.Poll();
                }
                catch (Exception e)
                {
                    if (!_pollWarned)
                    {
                        _pollWarned = true;
                        Debug.LogWarning("[TelleTec] HUD round-end source " + source.GetType().Name
                            + " failed to poll: " + e.Message);
                    }
                }
            }
        }

        private bool PolledBefore(IHudRoundEndSource source, int index)
        {
            for (var i = 0; i < index && i < _tenants.Count; i++)
            {
                if (ReferenceEquals(_tenants[i].Source, source))
                {
                    return true;
                }
            }

            return false;
        }

        private void Close()
        {
            Live.Remove(this);
            var relay = _relay;
            _relay = null;
            try
            {
                View.Dispose();
            }
            finally
            {
                if (relay != null)
                {
                    UnityEngine.Object.DestroyImmediate(relay);
                }
            }
        }
    }
}
