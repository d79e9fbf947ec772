// Interior Tile Search.
// A passive scoring snapshot of a candidate tile: its floor position, rotation,
// score and the measures the score is built from.

using DunGen;
using UnityEngine;

namespace TelviVia.Facility.Interior
{
    /// <summary>
    /// Immutable value holding one candidate tile's placement and the measures its score came from;
    /// every field is set once, through the constructor.
    /// </summary>
    internal readonly struct InteriorTileSelection
    {
        internal readonly Tile Tile;
        internal readonly Vector3 FloorPosition;
        internal readonly Quaternion Rotation;
        internal readonly float Score;
        internal readonly float PathDistance;
        internal readonly float HorizontalDistance;
        internal readonly float NormalizedDepth;
        internal readonly float NormalizedBranchDepth;
        internal readonly float Area;
        internal readonly int DoorwayCount;
        internal readonly bool IsOnMainPath;

        /// <summary>
        /// Each argument is copied into the field of the same name; no value is checked, clamped or
        /// normalized here.
        /// </summary>
        internal InteriorTileSelection(
            Tile tile, Vector3 floorPosition, Quaternion rotation, float score, float pathDistance,
            float horizontalDistance, float normalizedDepth, float normalizedBranchDepth,
            float area, int doorwayCount, bool isOnMainPath)
        {
            Tile = tile;
            FloorPosition = floorPosition;
            Rotation = rotation;
            Score = score;
            PathDistance = pathDistance;
            HorizontalDistance = horizontalDistance;
            NormalizedDepth = normalizedDepth;
            NormalizedBranchDepth = normalizedBranchDepth;
            Area = area;
            DoorwayCount = doorwayCount;
            IsOnMainPath = isOnMainPath;
        }

        /// <summary>
        /// Returns a fixed marker instead of reading the name when the tile reference is null, so a
        /// selection can be logged without a tile.
        /// </summary>
        internal string TileName => Tile != null ? Tile.name : "<null>";
        /// <summary>
        /// With no tile this yields default bounds, meaning a zero center and a zero size.
        /// </summary>
        internal Bounds Bounds => Tile != null ? Tile.Bounds : default;
    }
}
