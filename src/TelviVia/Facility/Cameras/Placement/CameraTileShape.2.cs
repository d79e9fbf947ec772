/*
 * Declares three internal camera tile shapes: a room and two hallway forms.
 */
namespace TelviVia.Facility.Cameras.Placement;

internal enum CameraTileShape
{
    Room,
    LongStraightHallway,
    LShapedHallway
}
