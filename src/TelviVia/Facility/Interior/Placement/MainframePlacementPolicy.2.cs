/*
 * Names the mainframe placement tiers and screens a tile against them, comparing tiers by prefix
 * so a tier string with extra text after a known name still counts as that tier. Only the strict
 * and the two relaxed tiers filter tiles here; garage, last-resort and non-mainframe tiers pass
 * every tile.
 */
using System;
using System.Runtime.CompilerServices;

namespace TelviVia.Facility.Interior.Placement;

/// <summary>
/// Tier names and tile acceptance rules for the mainframe role's placement ladder.
/// </summary>
internal static class MainframePlacementPolicy
{
    internal const string Garage = "mainframe:garage";
    internal const string Strict = "mainframe:strict";
    internal const string GarageRelaxed = "mainframe:garage-relaxed";
    internal const string RelaxedRoom = "mainframe:relaxed-1";
    internal const string RelaxedSmallRoom = "mainframe:relaxed-2";
    internal const string LastResort = "mainframe:last-resort";

    internal static bool IsMainframeTier(string tier)
        => tier != null && tier.StartsWith("mainframe:", StringComparison.Ordinal);

    /// <summary>
    /// True only for the <see cref="LastResort"/> tier.
    /// </summary>
    internal static bool IsUnsafeTier(string tier)
        => tier != null && tier.StartsWith(LastResort, StringComparison.Ordinal);

    /// <summary>
    /// True for <see cref="Garage"/> and <see cref="GarageRelaxed"/>.
    /// </summary>
    internal static bool IsGarageTier(string tier)
        => tier != null && tier.StartsWith(Garage, StringComparison.Ordinal);

    /// <summary>
    /// Tile-level acceptance for the mainframe tiers: returns a rejection reason
    /// for a tile that is not a room, is below the tier's minimum area
    /// (<c>30f</c> for <see cref="RelaxedSmallRoom"/>, otherwise <c>50f</c>), or,
    /// for <see cref="Strict"/>, is not a dead end. Returns <c>null</c> when the
    /// tile is accepted or when the tier is not a mainframe tier, the
    /// <see cref="LastResort"/> tier, or a garage tier.
    /// </summary>
    internal static string RoomRejection(float area, bool isRoom, int usedDoorways, string tier)
    {
        // Garage matching also covers garage-relaxed, because that name begins with the garage
        // name.
        if (!IsMainframeTier(tier) || IsUnsafeTier(tier) || IsGarageTier(tier))
            return null;

        if (!isRoom)
            return "tile-not-room";

        // Only relaxed-2 lowers the floor to 30; relaxed-1, which does not begin with relaxed-2,
        // keeps 50 like strict. An area of 40 passes relaxed-2 and fails relaxed-1 with tile-area.
        float minArea = tier.StartsWith(RelaxedSmallRoom, StringComparison.Ordinal) ? 30f : 50f;
        if (area < minArea)
            return "tile-area";

        // Checked after area, so a small strict tile reports tile-area first; a strict tile of
        // area 60 with two used doorways reports tile-not-dead-end.
        if (tier.StartsWith(Strict, StringComparison.Ordinal) && usedDoorways != 1)
            return "tile-not-dead-end";

        return null;
    }
}
