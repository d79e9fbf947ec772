/*
 * Passes the name "Clock", the prefab source and the parent callback to the base renderer, and
 * builds a HudClockPrefabAttachment for each binding.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme;

public sealed class HudClockPrefabRenderer : HudPrefabRenderer
{
    public HudClockPrefabRenderer(IHudPrefabSource source, System.Func<Transform?> parent) : base("Clock", source, parent)
    {
    }

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
    {
        return new HudClockPrefabAttachment(binding);
    }
}
