/*
 * Declares internal tile room kinds and the sources a room verdict can come from.
 */
namespace TelviVia.Facility.Interior.Placement;

internal enum TileRoomKind
{
    Room,
    Hallway,
    Junction,
    Stair,
    Catwalk,
    Connector,
    Entrance
}

internal enum TileRoomVerdictSource
{
    Name,
    TileSet,
    Archetype,
    Shape
}
