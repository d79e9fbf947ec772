/*
 * Declares HUD surface owner kinds, surface modes and the surfaces themselves.
 */
namespace TelviVia.Experience.UITheme;

public enum HudSurfaceOwnerKind { Stock, ZenririxUi, ThirdParty }

public enum HudSurfaceMode { Auto, On, Off }

public enum HudSurface
{
    Scan, Hotbar, UtilitySlot, ControlTips, Notifications, Vitals, Clock, Compass,
    Chat, DeskSale, ShipLoot, ScrapCollected, RoundReport, XpRank, Fines, Quota,
    ContractCard, EscalationBelt, TokenStrip, Minimap, AmmoRow, PlayerMenu,
    CctvAlert, CctvMarker, PlanetCard, Loading
}

public static class HudSurfaces
{
    /// <summary>
    /// A literal equal to HudSurface's member count, Scan at 0 through Loading at 25, and not
    /// derived from it, so both must change together.
    /// </summary>
    public const int Count = 26;
}
