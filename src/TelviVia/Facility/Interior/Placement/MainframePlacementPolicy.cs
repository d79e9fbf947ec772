/*
 * Holds the mainframe tier names and the room checks that go with them. `RoomRejection` returns a
 * reason string or null, and null means the tile passes or the check does not apply. Tiers are
 * matched by prefix, so "mainframe:garage-relaxed" also counts as a garage tier and skips the room
 * checks.
 */
using System;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement;

internal static class MainframePlacementPolicy
{
    internal const string Garage = "mainframe:garage";
    internal const string Strict = "mainframe:strict";
    internal const string GarageRelaxed = "mainframe:garage-relaxed";
    internal const string RelaxedRoom = "mainframe:relaxed-1";
    internal const string RelaxedSmallRoom = "mainframe:relaxed-2";

    internal static bool IsMainframeTier(string tier)
    {
        return tier != null && tier.StartsWith("mainframe:", StringComparison.Ordinal);
    }

    internal static bool IsGarageTier(string tier)
    {
        return tier != null && tier.StartsWith(Garage, StringComparison.Ordinal);
    }

    internal static string RoomRejection(
        float area,
        bool isRoom,
        int usedDoorways,
        string tier)
    {
        if (!IsMainframeTier(tier) || IsGarageTier(tier))
        {
            return null;
        }

        if (!isRoom)
        {
            return "tile-not-room";
        }

        // "relaxed-2" tiers need an area of 30 and all other checked tiers need 50, so a 40-area
        // room passes only relaxed-2.
        float minimumArea = tier.StartsWith(RelaxedSmallRoom, StringComparison.Ordinal) ? 30f : 50f;
        if (area < minimumArea)
        {
            return "tile-area";
        }

        // Strict tiers also need exactly one used doorway; other tiers accept any count.
        if (tier.StartsWith(Strict, StringComparison.Ordinal) && usedDoorways != 1)
        {
            return "tile-not-dead-end";
        }

        return null;
    }
}
