/*
 * Builds scan attachments for the "Scan" prefab renderer. The constructor copies the class colours
 * once into a private array, and every attachment created from a binding gets that same array
 * together with the ink colour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    // Renders the scan object from its prefab; each attachment receives the class colours and
    // the barcode ink.
    public sealed class HudScanPrefabRenderer : HudPrefabRenderer
    {
        readonly Color[] _classColours;
        readonly Color _ink;

        // `parent` is resolved lazily, so the panel can be found after renderer construction.
        // `classColours` are copied in index order and `ink` tints the barcode digits.
        public HudScanPrefabRenderer(IHudPrefabSource source, Func<Transform> parent,
            IReadOnlyList<Color> classColours, Color ink)
            : base("Scan", source, parent)
        {
            // A null list is rejected; an empty list yields an empty colour array.
            if (classColours == null) throw new ArgumentNullException(nameof(classColours));
            _classColours = new Color[classColours.Count];
            for (int i = 0; i < _classColours.Length; i++) _classColours[i] = classColours[i];
            _ink = ink;
        }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
        {
            // Every attachment receives the same array instance.
            return new HudScanPrefabAttachment(binding, _classColours, _ink);
        }
    }
}
