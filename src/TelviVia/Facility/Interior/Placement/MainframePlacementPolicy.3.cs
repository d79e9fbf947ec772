using System;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// The ONE owner of how strict a mainframe tile search is allowed to be about what the tile
    /// LOOKS like - kept pure, with no Unity types, so it is unit-testable.
    /// </summary>
    internal static class MainframePlacementPolicy
    {
        // Tier names - matched by prefix.
        internal const string Garage = "mainframe:garage";
        internal const string Strict = "mainframe:strict";
        internal const string GarageRelaxed = "mainframe:garage-relaxed";
        internal const string RelaxedRoom = "mainframe:relaxed-1";
        internal const string RelaxedSmallRoom = "mainframe:relaxed-2";
        internal const string LastResort = "mainframe:last-resort";

        internal static bool IsMainframeTier(string tier)
        {
            return tier != null && tier.StartsWith("mainframe:", StringComparison.Ordinal);
        }

        internal static bool IsUnsafeTier(string tier)
        {
            return tier != null && tier.StartsWith(LastResort, StringComparison.Ordinal);
        }

        internal static bool IsGarageTier(string tier)
        {
            return tier != null && tier.StartsWith(Garage, StringComparison.Ordinal);
        }

        /// <summary>
        /// Which appearance gates apply at a given mainframe tier. Returns the rejection tag for
        /// the tile, or null to keep it. Non-mainframe, garage and last-resort tiers are not gated
        /// here.
        /// </summary>
        internal static string RoomRejection(
            float area,
            bool isRoom,
            int usedDoorways,
            string tier)
        {
            if (!IsMainframeTier(tier) || IsUnsafeTier(tier) || IsGarageTier(tier))
            {
                return null;
            }

            if (!isRoom)
            {
                return "tile-not-room";
            }

            float minimumArea = tier.StartsWith(RelaxedSmallRoom, StringComparison.Ordinal)
                ? 30f
                : 50f;

            if (area < minimumArea)
            {
                return "tile-area";
            }

            // Only the strict tier requires a dead end (a single used doorway).
            if (tier.StartsWith(Strict, StringComparison.Ordinal) && usedDoorways != 1)
            {
                return "tile-not-dead-end";
            }

            return null;
        }
    }
}
