/*
 * Sorts tiles into hallway or room shapes from simple measurements. ClassifyByDoorwaySpans uses
 * the ratio of the longer to the shorter doorway-line span. The LooksHallwayLike overloads test
 * the bounds size and area, and the second also admits small tiles with many used doorways. No
 * step looks at connectivity; every result follows from the thresholds below.
 */
namespace TelviVia.Facility.Cameras.Placement
{
    /// <summary>
    /// Tile shape classification for the camera layout.
    /// "Hallway" is a width and aspect test, not a route test.
    /// </summary>
    internal static class TileShapeClassifier
    {
        private const float LongHallwayAspect = 2.8f;
        private const float LHallwayMinSpanM = 6f;
        private const float StrictMinSpanM = 3.5f;
        private const float RelaxedMinSpanM = 2.5f;
        private const float StrictAspectRatio = 3.7f;
        private const float RelaxedAspectRatio = 5.2f;
        private const float HallwayMaxAreaM2 = 110f;
        private const int JunctionMinUsedDoorways = 3;
        private const float JunctionMaxAreaM2 = 70f;

        /// <summary>
        /// Pure classification from the two doorway-line spans.
        /// </summary>
        internal static CameraTileShape ClassifyByDoorwaySpans(float spanX, float spanZ)
        {
            float longSpan = UnityEngine.Mathf.Max(spanX, spanZ);
            float shortSpan = UnityEngine.Mathf.Max(0.01f, UnityEngine.Mathf.Min(spanX, spanZ));
            // Examples: spans 20 and 5 give 20 > 14, a long straight hallway. Spans 10 and 5 fail
            // the ratio, but 5 < 6 makes them L-shaped. Spans 12 and 8 pass neither test and give
            // a room.
            if (longSpan > shortSpan * LongHallwayAspect)
            {
                return CameraTileShape.LongStraightHallway;
            }

            if (shortSpan < LHallwayMinSpanM)
            {
                return CameraTileShape.LShapedHallway;
            }

            return CameraTileShape.Room;
        }

        internal static bool IsHallwayShape(CameraTileShape shape)
        {
            return shape == CameraTileShape.LongStraightHallway
                || shape == CameraTileShape.LShapedHallway;
        }

        /// <summary>Narrow-tile test shared by the doorway policy.</summary>
        internal static bool LooksHallwayLike(UnityEngine.Bounds bounds, float area, bool strict)
        {
            float shortSpan = UnityEngine.Mathf.Min(bounds.size.x, bounds.size.z);
            float longSpan = UnityEngine.Mathf.Max(bounds.size.x, bounds.size.z);
            // Strict mode uses a larger minimum span but a lower aspect ratio. Example: bounds 4
            // by 16 with area 64. Strict gives 16 > 14.8 and 64 < 110, so the tile is
            // hallway-like; relaxed needs 16 > 20.8 or 4 < 2.5, so it returns false.
            float minSpan = strict ? StrictMinSpanM : RelaxedMinSpanM;
            float aspectRatio = strict ? StrictAspectRatio : RelaxedAspectRatio;

            // A narrow short side alone is enough, whatever the area, while a high aspect ratio
            // counts only below the area cap.
            return shortSpan < minSpan
                || (longSpan > shortSpan * aspectRatio && area < HallwayMaxAreaM2);
        }

        /// <summary>
        /// Same test, also counting small junction tiles with several used doorways.
        /// </summary>
        internal static bool LooksHallwayLike(
            UnityEngine.Bounds bounds,
            float area,
            bool strict,
            int usedDoorwayCount)
        {
            if (LooksHallwayLike(bounds, area, strict))
            {
                return true;
            }

            // Example: a 9 by 9 tile with area 60 and 3 used doorways fails the narrow test but
            // passes here, since 3 >= 3 and 60 < 70.
            return usedDoorwayCount >= JunctionMinUsedDoorways
                && area < JunctionMaxAreaM2;
        }
    }
}
