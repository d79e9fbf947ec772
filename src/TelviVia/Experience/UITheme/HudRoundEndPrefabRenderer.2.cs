/*
 * Lets several round-end panels share one card. Attach finds the card root, then either finds the
 * card already open there or builds one through this renderer's own card renderer and opens it
 * with this panel. It then joins the panel to the card with its page, state sprites and rank
 * color. Only the first panel attached to a given card root creates the card.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// One round-end panel joining the shared round-end card, which it opens on the card root when none is there yet.
/// </summary>
public sealed class HudRoundEndPrefabRenderer : HudSurfaceRenderer
{
    private readonly HudRoundEndCardRenderer _card;
    private readonly Func<Transform, Transform> _cardRootOf;
    private readonly Func<Transform, Transform>? _pageOf;
    private readonly Func<string, Sprite>? _stateSprite;

    public HudRoundEndPrefabRenderer(
        IHudPrefabSource source,
        HudRoundEndPanel panel,
        Func<Transform, Transform> cardRootOf,
        Func<Transform, Transform> pageOf,
        Func<Transform, HudRoundEndStock> stockOf,
        bool mountBesideCardRoot,
        Func<string, Sprite>? stateSprite = null)
    {
        // Rejects integers cast to the enum that name no panel.
        if (!Enum.IsDefined(typeof(HudRoundEndPanel), panel))
            throw new ArgumentOutOfRangeException(nameof(panel), panel, "Not a defined round-end panel.");
        _cardRootOf = cardRootOf ?? throw new ArgumentNullException(nameof(cardRootOf));
        _card = new HudRoundEndCardRenderer(source, stockOf, mountBesideCardRoot);
        _pageOf = pageOf;
        _stateSprite = stateSprite;
        Panel = panel;
    }

    public HudRoundEndPanel Panel { get; }

    public Func<int, Color?>? RankTierColor { get; set; }

    public override HudSurfaceAttachment? Attach(Transform root)
    {
        if (root == null)
            return null;
        var cardRoot = _cardRootOf(root);
        if (cardRoot == null)
            return null;
        // A missing page function or a null page falls back to the surface root.
        var page = _pageOf != null ? _pageOf(root) : null;
        if (page == null)
            page = root;
        var card = HudRoundEndCard.Find(cardRoot);
        if (card == null)
        {
            var fresh = _card.AttachCard(cardRoot);
            if (fresh == null)
                return null;
            card = HudRoundEndCard.Open(cardRoot, fresh, Panel);
        }
        // RankTierColor is read at each Attach, so changing it affects only later joins.
        return card.Join(Panel, page, _stateSprite, RankTierColor);
    }
}
