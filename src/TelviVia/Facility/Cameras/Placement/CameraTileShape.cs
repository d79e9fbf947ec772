/*
 * Tile shapes considered when placing cameras: a room, a long straight hallway or an L-shaped
 * hallway.
 */
namespace TelviVia.Facility.Cameras.Placement
{
    internal enum CameraTileShape
    {
        Room,
        LongStraightHallway,
        LShapedHallway
    }
}
