/*
 * Attaches the "RoundEnd" prefab to single round-end cards. AttachCard puts the card into a shared
 * Mount only for the length of the base Attach call. Both the parent lambda given to the base and
 * CreateAttachment read the card from that Mount, so they see a card only during that call.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme;

internal sealed class HudRoundEndCardRenderer : HudPrefabRenderer
{
    private readonly Mount _mount;
    /// <summary>
    /// Maps a card to its stock. When this is null, or a card's lookup returns null, the attachment
    /// gets HudRoundEndStock.None.
    /// </summary>
    private readonly Func<Transform, HudRoundEndStock> _stockOf;

    /// <summary>
    /// <paramref name="beside"/> parents the panel on the card's own parent instead of the card.
    /// </summary>
    internal HudRoundEndCardRenderer(IHudPrefabSource source, Func<Transform, HudRoundEndStock> stockOf, bool beside) : this(source, stockOf, new Mount(beside)) { }

    /// <summary>
    /// The public constructor builds the Mount first, so this one object is both captured by the
    /// base's parent lambda and kept in _mount.
    /// </summary>
    private HudRoundEndCardRenderer(IHudPrefabSource source, Func<Transform, HudRoundEndStock> stockOf, Mount mount) : base("RoundEnd", source, () => mount.Parent()) {
        _mount = mount;
        _stockOf = stockOf;
    }

    /// <summary>
    /// Attaches onto one of the round-end screen's cards, using that card's own stock.
    /// </summary>
    internal HudRoundEndPrefabAttachment AttachCard(Transform cardRoot) {
        _mount.CardRoot = cardRoot;
        HudSurfaceAttachment attachment;
        // The finally block clears the card even when Attach throws, so later parent lookups and
        // attachments never see a stale card.
        try { attachment = Attach(cardRoot); }
        finally { _mount.CardRoot = null; }

        var root = attachment as HudRoundEndPrefabAttachment;
        // With beside set, the panel shares the card's parent, so PlaceBefore is called with the
        // card. A non-round-end attachment casts to null and is returned as is.
        if (root != null && _mount.Beside) root.PlaceBefore(cardRoot);
        return root;
    }

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding) {
        var cardRoot = _mount.CardRoot;
        var stock = _stockOf != null && cardRoot != null ? _stockOf(cardRoot) : null;
        return new HudRoundEndPrefabAttachment(binding, stock ?? HudRoundEndStock.None);
    }

    private sealed class Mount
    {
        internal readonly bool Beside;
        internal Transform CardRoot;
        internal Mount(bool beside) { Beside = beside; }
        internal Transform Parent() {
            var card = CardRoot;
            // Outside AttachCard there is no card, so no parent is resolved.
            if (card == null) return null;
            return Beside ? card.parent : card;
        }
    }
}
