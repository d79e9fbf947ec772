/*
 * Declares the ten interior placement roles, ranging from mainframe and alarm fixtures to cameras
 * and floor props.
 */
namespace TelviVia.Facility.Interior.Placement;

public enum InteriorPlacementRole
{
    MainframeStandingBackToWall,
    AlarmWallMounted,
    VaultWallOrFloorSafe,
    EntranceCamera,
    SupportCoverageCamera,
    GenericWallFixture,
    GenericCeilingFixture,
    BreachRoomProp,
    LargeFloorFixtureBackToWall,
    FreeStandingFloorProp
}
