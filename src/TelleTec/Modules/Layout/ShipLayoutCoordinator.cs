using System;

namespace TelleTec.Modules.Layout;

/// <summary>Declares what owner-specific post-mutation work a layout revision may require.
/// Bounds and props are separate because movement/frame/collider owners must not run for
/// a monitor-only restore, or vice versa.</summary>
[Flags]
public enum ShipLayoutChangeScope
{
    None = 0,
    MonitorWall = 1 << 0,
    Bounds = 1 << 1,
    Props = 1 << 2,
    All = MonitorWall | Bounds | Props
}

/// <summary>
/// Ascending numeric orders for ship layout consumers.
/// </summary>
public static class ShipLayoutOrders
{
    /// <summary>Cache/content repair and invalidation.</summary>
    public const int MonitorWallRebind = -100;

    /// <summary>Default for monitor owners.</summary>
    public const int MonitorOwners = 0;

    /// <summary>Declared controller/phase/intent and exact-vanilla/noop arbitrators.</summary>
    public const int MonitorArbitration = 50;

    /// <summary>Movement, furniture frames, collider/container adoption, and self-sent network movement.</summary>
    public const int ShipBounds = 100;
}
