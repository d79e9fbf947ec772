/*
 * Declares placement checks as bit flags, one bit per check, from Tile at bit 0 to
 * FreeStandingClearance at bit 22. Several checks can be combined in one value, and None means no
 * bits are set. Because the enum is marked [Flags], ToString prints every set name.
 */
using System;

namespace TelviVia.Facility.Interior.Placement;

[Flags]
internal enum PlacementCheck
{
    None = 0,
    Tile = 1 << 0,
    Request = 1 << 1,
    DifferentRoom = 1 << 2,
    RoomBounds = 1 << 3,
    Facing = 1 << 4,
    DoorwayBlocking = 1 << 5,
    EntranceRoom = 1 << 6,
    EntranceDistance = 1 << 7,
    ReservationConflict = 1 << 8,
    FloorContact = 1 << 9,
    InteractionBounds = 1 << 10,
    WallContact = 1 << 11,
    FrontClearance = 1 << 12,
    BodyClearance = 1 << 13,
    CctvLineOfSight = 1 << 14,
    FloorSupport = 1 << 15,
    Reachability = 1 << 16,
    AuthoredFloorSnap = 1 << 17,
    AuthoredRoomBounds = 1 << 18,
    AuthoredBodyClearance = 1 << 19,
    StructuralWallPatch = 1 << 20,
    DoorwayApproachPath = 1 << 21,
    FreeStandingClearance = 1 << 22
}
