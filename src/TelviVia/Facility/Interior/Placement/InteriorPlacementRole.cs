/*
 * Roles an object can take when placed in an interior, each naming the kind of object and how it
 * sits: against a wall, on a ceiling or floor, or free standing.
 */
namespace TelviVia.Facility.Interior.Placement
{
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
        FreeStandingFloorProp,
        RoomCenterProp
    }
}
