/*
 * Builds scan attachments from prefab bindings. The base renderer, named "Scan", supplies the
 * bindings and the parent. Every attachment shares the class colours and ink colour, which are
 * copied once at construction, so later changes to the caller's list have no effect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    public sealed class HudScanPrefabRenderer : HudPrefabRenderer
    {
        private readonly Color[] _classColours;
        private readonly Color _ink;

        public HudScanPrefabRenderer(IHudPrefabSource source, Func<Transform> parent, IReadOnlyList<Color> classColours, Color ink)
            : base("Scan", source, parent)
        {
            if (classColours == null) throw new ArgumentNullException(nameof(classColours));
            _classColours = new Color[classColours.Count];
            for (int i = 0; i < _classColours.Length; i++)
                _classColours[i] = classColours[i];
            _ink = ink;
        }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
            => new HudScanPrefabAttachment(binding, _classColours, _ink);
    }
}
