/*
 * Turns a picked-up item or carried body into fixed display data: a bracketed uppercase name cut
 * or shrunk to fit, a clamped scrap value or none, a two-handed flag and a barcode index.
 * BeginLines then starts the head, name and number lines from that data, dimming the parts that
 * carry no information. The renderer only holds the head alpha and dim tone and passes them to
 * each attachment it creates.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// One pickup row: the item's name in capitals between brackets, and the pickup's value padded to four digits after a hash.
    /// </summary>
    internal readonly struct HudPickupRowItem
    {
        /// <summary>The longest bracketed name shown at full size.</summary>
        internal const int FitFull = 22;

        /// <summary>The longest bracketed name kept; longer ones are cut with an ellipsis.</summary>
        internal const int FitSmall = 27;

        /// <summary>No number, for a body or a non-scrap item.</summary>
        internal const int NoValue = -1;

        /// <summary>
        /// Values above this clamp to it and negatives clamp to 0, so the value always fits the
        /// four-digit pad.
        /// </summary>
        internal const int MaxValue = 9999;

        private const string FallbackName = "ITEM";
        private const string BodyName = "BODY";
        private const string BodyPrefix = "BODY: ";
        private const string Ellipsis = "…";
        private const string TwoHandedSuffix = "  TWO-HANDED";

        /// <summary>What the number sublabel holds in place of a value, one dim dash per padded digit.</summary>
        private const string NoNumberText = "#----";

        private const string NumberFormat = "'#'0000";

        internal string Name { get; }
        internal bool SmallName { get; }
        internal int Value { get; }
        internal bool TwoHanded { get; }
        internal int Barcode { get; }

        private HudPickupRowItem(string name, bool smallName, int value, bool twoHanded, int barcode)
        {
            Name = name;
            SmallName = smallName;
            Value = value;
            TwoHanded = twoHanded;
            Barcode = barcode;
        }

        /// <summary>Builds a row from a picked-up item or a carried body.</summary>
        internal static HudPickupRowItem From(string itemName, bool isScrap, int scrapValue, bool twoHanded, bool isBody, string bodyPlayerName)
        {
            string raw;
            // The prefix is uppercased together with the name, and a blank player name falls back
            // to the plain body label.
            if (isBody)
            {
                // A body names its player, uppercased.
                raw = string.IsNullOrWhiteSpace(bodyPlayerName) ? BodyName : (BodyPrefix + bodyPlayerName).ToUpperInvariant();
            }
            else
            {
                raw = string.IsNullOrWhiteSpace(itemName) ? FallbackName : itemName.ToUpperInvariant();
            }

            string body = "[" + raw + "]";
            // A name too long to keep is cut with an ellipsis; one too long for full size is shown small.
            bool smallName = false;
            if (body.Length > FitSmall)
            {
                int keep = FitSmall - 2;
                // Example: a 30-character name gives a 32-character bracketed string, which is cut
                // to its first 25 characters plus the ellipsis and closing bracket, 27 in all. If
                // the last kept character is a high surrogate, it is dropped too, so a surrogate
                // pair is never split.
                if (char.IsHighSurrogate(body[keep - 1]))
                {
                    keep--;
                }

                body = body.Substring(0, keep) + Ellipsis + "]";
                smallName = true;
            }
            else if (body.Length > FitFull)
            {
                smallName = true;
            }

            // Bodies and non-scrap items get NoValue whatever scrapValue holds.
            int value = isBody || !isScrap ? NoValue : Math.Max(0, Math.Min(MaxValue, scrapValue));
            // The barcode is keyed on the uncut name.
            return new HudPickupRowItem(body, smallName, value, twoHanded,
                HudBarcode.IndexFor(raw));
        }

        /// <summary>
        /// Opens the display lines for this row, on whichever surface the caller rebuilds them for.
        /// </summary>
        internal static void BeginLines(in HudPickupRowItem item, string headLabel, float headAlpha, float dim,
            HudDecodeLine head, HudDecodeLine name, HudDecodeLine number)
        {
            if (item.TwoHanded)
            {
                // The suffix after the label is dimmed.
                head.Begin(headLabel + TwoHandedSuffix, headAlpha);
                // headLabel.Length is the index where the suffix begins.
                head.Run(headLabel.Length, dim);
            }
            else
            {
                head.Begin(headLabel, headAlpha);
            }

            name.Begin(item.Name, 1f);
            if (item.Value == HudPickupRowItem.NoValue)
            {
                number.Begin(NoNumberText, dim);
                return;
            }

            int value = item.Value;
            // seen counts the padding zeros. For example, 42 formats as "#0042" with seen 2, and
            // Run(3, 1f) restores full alpha from the '4', leaving the hash and both zeros dim.
            // Values of 1000 or more have seen 0, so every digit is bright.
            int seen = value >= 1000 ? 0 : value >= 100 ? 1 : value >= 10 ? 2 : 3;
            number.Begin(value.ToString(NumberFormat, CultureInfo.InvariantCulture), dim);
            number.Run(seen + 1, 1f);
        }
    }

    /// <summary>
    /// Renders the pickup rows from their prefab asset, with the head label's alpha and the dim tone it is given.
    /// </summary>
    public sealed class HudPickupRowsPrefabRenderer : HudPrefabRenderer
    {
        /// <summary>
        /// These are stored at construction and passed unchanged into every attachment this
        /// renderer creates.
        /// </summary>
        private readonly float _headAlpha;
        private readonly float _dim;

        public HudPickupRowsPrefabRenderer(IHudPrefabSource source, Func<Transform> parent, float headAlpha, float dim)
            : base("PickupRows", source, parent)
        {
            _headAlpha = headAlpha;
            _dim = dim;
        }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
            => new HudPickupRowsPrefabAttachment(binding, _headAlpha, _dim);
    }
}
