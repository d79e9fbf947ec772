/*
 * Declares internal camera render roles, with None as the zero default, and offscreen rig slot
 * identities. Neither enum sets explicit values, so reordering members changes their numbers.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.ShipSystems.Rendering
{
    /// <summary>Stable render roles.</summary>
    internal enum CameraRenderRole
    {
        None, Unlit, UiCompositor, Feed
    }

    /// <summary>UI-owned identities for rig-local HDRP customization.</summary>
    internal enum OffscreenRigSlot
    {
        PowerFuel,
        MonitorRowCard,
        QuotaAnnouncement,
        ProfitQuotaPanel,
        DeadlinePanel,
        CctvVanillaMonitor,
        BatteryWarning,
        FuelChuteThruster
    }
}
