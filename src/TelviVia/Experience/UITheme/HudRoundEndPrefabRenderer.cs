/*
 * Mounts one shared round-end card per card root and lets several round-end surfaces join it. Each
 * HudRoundEndPrefabRenderer resolves the card root and page from the screen root through its
 * callbacks, reuses a card already found there or has its HudRoundEndCardRenderer mount a new one,
 * installs the report page for the Report surface, then joins the card.
 * HudRoundEndCardRenderer hands the card root to its base renderer through a Mount object that
 * holds it only during AttachCard, so the mount parent and the stock chosen in CreateAttachment
 * both belong to that root. HudRoundEndStock holds one surface's copied, filtered path lists.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Round-end progression prefab slotted onto one of the round-end surfaces
    /// (<see cref="HudRoundEndPanel"/>). One shared card is opened per card root and every
    /// surface's page joins it.
    /// </summary>
    public sealed class HudRoundEndPrefabRenderer : HudSurfaceRenderer, IHudRoundEndRowCapacity
    {
        /// <summary>Default number of transcript rows the report page shows.</summary>
        public const int DefaultMaxReportRows = 32;

        /// <summary>Most transcript rows the report page shows. Set before the first attach.</summary>
        public int MaxReportRows { get; set; } = DefaultMaxReportRows;

        /// <summary>
        /// The interface reads the property's current value, so a later change to MaxReportRows
        /// shows through it.
        /// </summary>
        int IHudRoundEndRowCapacity.MaxReportRows => MaxReportRows;

        /// <summary>Maps a crew rank to its report tier color, or declines.</summary>
        public Func<int, Color?> RankTierColor { get; set; }

        /// <summary>Builds the report page for a freshly attached card
        /// (<see cref="IHudRoundEndReportView.InstallReport"/>). Set before the first attach.</summary>
        public Func<Transform, IHudRoundEndReportPage> ReportPageFactory { get; set; }

        public HudRoundEndPrefabRenderer(IHudPrefabSource source, HudRoundEndPanel panel,
            Func<Transform, Transform> cardRootOf, Func<Transform, Transform> pageOf,
            Func<Transform, HudRoundEndStock> stockOf, bool mountBesideCardRoot,
            Func<string, Sprite> stateSprite = null)
        {
            // Casting to uint turns negative values into large ones, so this single comparison
            // rejects values below zero and above Fired.
            if ((uint)panel > (uint)HudRoundEndPanel.Fired)
                throw new ArgumentOutOfRangeException(nameof(panel), panel, "Not a defined round-end panel.");
            // Only cardRootOf is required; a null pageOf makes every attach use the screen root as
            // the page.
            _cardRootOf = cardRootOf ?? throw new ArgumentNullException(nameof(cardRootOf));
            // Each surface renderer owns its own card renderer, which receives the prefab source,
            // the stock callback and the mount side.
            _card = new HudRoundEndCardRenderer(source, stockOf, mountBesideCardRoot);
            _pageOf = pageOf;
            _stateSprite = stateSprite;
            Panel = panel;
        }

        /// <summary>The round-end surface this renderer attaches to.</summary>
        public HudRoundEndPanel Panel { get; }

        /// <summary>Finds or opens the shared card under the root's card root and joins this
        /// renderer's page to it; returns null while the screen has no card root.</summary>
        public override HudSurfaceAttachment Attach(Transform root)
        {
            if (root == null)
                return null;
            Transform cardRoot = _cardRootOf(root);
            if (cardRoot == null)
                return null;
            // The page falls back to the screen root when no page callback is set or it finds
            // nothing.
            Transform page = _pageOf != null ? _pageOf(root) : null;
            if (page == null)
                page = root;
            // Cards are shared per card root, not per page: a per-attach mount would push a second
            // full card onto round data that fills the first, doubling rows and nesting layouts.
            HudRoundEndCard card = HudRoundEndCard.Find(cardRoot);
            // Only the first surface to attach under a card root mounts the prefab; Open records
            // that surface's Panel, and later surfaces reuse the card that Find returns.
            if (card == null)
            {
                HudRoundEndPrefabAttachment shared = _card.AttachCard(cardRoot);
                // When the mount fails nothing is opened, so a later attach under the same root
                // tries again.
                if (shared == null)
                    return null;
                card = HudRoundEndCard.Open(cardRoot, shared, Panel);
            }

            // This runs on every attach of the report surface, whether the card was just opened or
            // found, and only when a factory is set.
            if (Panel == HudRoundEndPanel.Report && ReportPageFactory != null)
                card.View.InstallReport(ReportPageFactory);
            // The state sprites and RankTierColor are read here at join time, so set them before
            // attaching.
            return card.Join(Panel, page, _stateSprite, RankTierColor);
        }

        /// <summary>Opacity of the reveal stage's dim veil (1 = veil off, the default).</summary>
        public float RevealDim { get; set; } = 1f;

        /// <summary>
        /// The card renderer mounts the prefab only when Attach finds no existing card.
        /// </summary>
        private readonly HudRoundEndCardRenderer _card;
        private readonly Func<Transform, Transform> _cardRootOf;
        private readonly Func<Transform, Transform> _pageOf;
        private readonly Func<string, Sprite> _stateSprite;
    }

    /// <summary>
    /// Which shared round-end content one surface's prefab carries: the graphic groups it shows,
    /// the graphics it draws and the paths that must stay drawn. Empty paths are dropped.
    /// </summary>
    public sealed class HudRoundEndStock
    {
        /// <summary>
        /// Forwards to the full constructor with no child-group names, which Copy turns into an
        /// empty list.
        /// </summary>
        public HudRoundEndStock(System.Collections.Generic.IReadOnlyList<string> groups,
            System.Collections.Generic.IReadOnlyList<string> graphics,
            System.Collections.Generic.IReadOnlyList<string> keepDrawn)
            : this(groups, graphics, keepDrawn, null)
        {
        }

        public HudRoundEndStock(System.Collections.Generic.IReadOnlyList<string> groups,
            System.Collections.Generic.IReadOnlyList<string> graphics,
            System.Collections.Generic.IReadOnlyList<string> keepDrawn,
            System.Collections.Generic.IReadOnlyList<string> childGroupsOf)
        {
            // Each list is copied, so later changes to the caller's lists do not reach the stock,
            // and a null list becomes empty.
            Groups = Copy(groups);
            Graphics = Copy(graphics);
            KeepDrawn = Copy(keepDrawn);
            ChildGroupsOf = Copy(childGroupsOf);
        }

        /// <summary>The regions of the card's graphic scope the surface shows.</summary>
        public System.Collections.Generic.IReadOnlyList<string> Groups { get; }

        /// <summary>Graphic-group paths the surface does draw.</summary>
        public System.Collections.Generic.IReadOnlyList<string> Graphics { get; }

        /// <summary>Exact paths on the surface's own scope that must stay drawn even though the
        /// card ships their group hidden.</summary>
        public System.Collections.Generic.IReadOnlyList<string> KeepDrawn { get; }

        /// <summary>Child group names shown under their parent group instead of hiding with
        /// <see cref="Groups"/>.</summary>
        public System.Collections.Generic.IReadOnlyList<string> ChildGroupsOf { get; }

        private static System.Collections.Generic.IReadOnlyList<string> Copy(
            System.Collections.Generic.IReadOnlyList<string> paths)
        {
            // Capacity is the input count; null and empty entries are skipped, so {"A", "", null,
            // "B"} becomes {"A", "B"}.
            System.Collections.Generic.List<string> list =
                new System.Collections.Generic.List<string>(paths != null ? paths.Count : 0);
            if (paths != null)
                for (int i = 0; i < paths.Count; i++)
                    if (!string.IsNullOrEmpty(paths[i]))
                        list.Add(paths[i]);
            // The read-only wrapper is over a list that only this stock references, so consumers
            // cannot change it through the interface.
            return list.AsReadOnly();
        }

        /// <summary>No shared-group content known.</summary>
        public static HudRoundEndStock None { get; } =
            new HudRoundEndStock(null, null, null);
    }

    /// <summary>
    /// Shared-card <see cref="HudPrefabRenderer"/>: mounts the round-end card content either under
    /// the card root or beside it (under the card root's parent). The stock is read off the card
    /// root at attach time through the stock callback.
    /// </summary>
    internal sealed class HudRoundEndCardRenderer : HudPrefabRenderer
    {
        /// <summary>
        /// Mounts the card content beside the card root when <paramref name="beside"/> is set,
        /// otherwise under it.
        /// </summary>
        internal HudRoundEndCardRenderer(IHudPrefabSource source,
            Func<Transform, HudRoundEndStock> stockOf, bool beside)
            : this(source, stockOf, new Mount(beside)) { }

        /// <summary>
        /// The mount's Parent method is passed rather than a value, so the base renderer reads the
        /// parent from the current CardRoot each time it asks.
        /// </summary>
        private HudRoundEndCardRenderer(IHudPrefabSource source,
            Func<Transform, HudRoundEndStock> stockOf, Mount mount)
            : base("RoundEnd", source, mount.Parent)
        {
            _mount = mount;
            _stockOf = stockOf;
        }
        /// <summary>Binds this renderer's card content to one known card root for the duration of
        /// that one attach, then places the card before the card root when mounted beside it.</summary>
        internal HudRoundEndPrefabAttachment AttachCard(Transform cardRoot)
        {
            // CardRoot is set just for this Attach and cleared in finally even if Attach throws,
            // so Parent and CreateAttachment see the root only inside this call.
            _mount.CardRoot = cardRoot;
            HudSurfaceAttachment attachment;
            try
            {
                attachment = Attach(cardRoot);
            }
            finally
            {
                _mount.CardRoot = null;
            }

            // The cast yields null both when Attach returns null and when it returns another
            // attachment type, and the caller treats either as a failed mount.
            HudRoundEndPrefabAttachment card = attachment as HudRoundEndPrefabAttachment;
            // Only a card mounted beside the root is reordered; a card mounted under the root
            // keeps its place.
            if (card != null && _mount.Beside)
                card.PlaceBefore(cardRoot);
            return card;
        }

        /// <summary>
        /// This reads the card root that AttachCard set, so when called outside AttachCard it finds
        /// no root and falls back to the empty stock.
        /// </summary>
        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
        {
            // The stock is the attaching card root's own.
            Transform root = _mount.CardRoot;
            HudRoundEndStock stock = _stockOf != null && root != null ? _stockOf(root) : null;
            // A null stock callback, a missing root or a callback that returns null all give
            // HudRoundEndStock.None.
            return new HudRoundEndPrefabAttachment(binding, stock ?? HudRoundEndStock.None);
        }

        private readonly Mount _mount;
        private readonly Func<Transform, HudRoundEndStock> _stockOf;

        /// <summary>
        /// Shared mutable holder: the base renderer keeps a reference to its Parent method and
        /// AttachCard sets its CardRoot, so one object carries the current root to both.
        /// </summary>
        private sealed class Mount
        {
            internal readonly bool Beside;
            internal Transform CardRoot;
            internal Mount(bool beside) => Beside = beside;
            /// <summary>
            /// Beside mounting puts the card under the card root's parent as its sibling, otherwise
            /// under the card root itself; outside AttachCard there is no root and this returns
            /// null.
            /// </summary>
            internal Transform Parent()
            {
                Transform card = CardRoot;
                if (card == null)
                    return null;
                return Beside ? card.parent : card;
            }
        }
    }
}
