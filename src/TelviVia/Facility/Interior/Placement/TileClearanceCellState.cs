/*
 * Declares tile clearance cell states with a byte underlying type; Clear is zero.
 */
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement;

internal enum TileClearanceCellState : byte
{
    Clear,
    OutsideTile,
    NoFloor,
    FloorPlane,
    Ceiling,
    Clutter,
    NavMesh
}
