/*
 * Names every HUD surface, how each is switched (auto, on or off), and what kind of owner draws
 * it. A surface source raises Changed when it has new data.
 */
using System;

namespace TelviVia.Experience.UITheme
{
    public enum HudSurface
    {
        Scan,
        Hotbar,
        UtilitySlot,
        ControlTips,
        Notifications,
        Vitals,
        Clock,
        Compass,
        Chat,
        DeskSale,
        ShipLoot,
        ScrapCollected,
        RoundReport,
        XpRank,
        Fines,
        Quota,
        ContractCard,
        EscalationBelt,
        TokenStrip,
        Minimap,
        AmmoRow,
        PlayerMenu,
        CctvAlert,
        CctvMarker,
        PlanetCard,
        Loading,
        PerkStatus,
        PickupRows,
        DeathScreen
    }

    public enum HudSurfaceMode
    {
        Auto,
        On,
        Off
    }

    public enum HudSurfaceOwnerKind
    {
        Stock,
        ZenririxUi,
        ThirdParty
    }

    public static class HudSurfaces
    {
        /// <summary>
        /// Equals the number of HudSurface members, 29, whose values run from 0 to 28. An array of
        /// this length therefore holds one slot per surface when it is indexed by the enum value.
        /// </summary>
        public const int Count = 29;
    }

    public interface IHudSurfaceSource
    {
        event Action Changed;
    }
}
