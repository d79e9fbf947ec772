/*
 * Builds scan-node attachments through the shared prefab renderer base, giving each one the class
 * colours that the constructor copied once, so later changes to the caller's list are not seen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// Prefab renderer for scan nodes; each attachment gets a copy of the class colours.
/// </summary>
public sealed class HudScanPrefabRenderer : HudPrefabRenderer
{
    private readonly Color[] _classColours;

    public HudScanPrefabRenderer(IHudPrefabSource source, Func<Transform> parent, IReadOnlyList<Color> classColours)
        : base("Scan", source, parent)
    {
        if (classColours == null)
        {
            throw new ArgumentNullException(nameof(classColours));
        }

        // A null list throws above. An empty list yields a zero-length array.
        _classColours = new Color[classColours.Count];
        for (int i = 0; i < _classColours.Length; i++)
        {
            _classColours[i] = classColours[i];
        }
    }

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
    {
        return new HudScanPrefabAttachment(binding, _classColours);
    }
}
