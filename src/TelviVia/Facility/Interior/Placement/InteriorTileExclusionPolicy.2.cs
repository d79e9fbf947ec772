/*
 * Decides whether a tile is left out of interior placement by matching it against a fixed table of
 * excluded families. The flow name is compared ignoring case and the tile-name prefix with case; a
 * null or empty name is never excluded.
 */
using System;
using System.Runtime.CompilerServices;

namespace TelviVia.Facility.Interior.Placement;

internal static class InteriorTileExclusionPolicy
{
    private readonly struct ExcludedFamily
    {
        internal readonly string FlowName;
        internal readonly string TileNamePrefix;

        internal ExcludedFamily(string flowName, string tileNamePrefix)
        {
            FlowName = flowName;
            TileNamePrefix = tileNamePrefix;
        }
    }

    private static readonly ExcludedFamily[] Families =
    {
        new ExcludedFamily(flowName: "RubberRoomsFlow", tileNamePrefix: "Rubber"),
    };

    internal static bool IsExcluded(string flowName, string tileName)
    {
        if (string.IsNullOrEmpty(flowName) || string.IsNullOrEmpty(tileName))
            return false;

        for (int i = 0; i < Families.Length; i++)
        {
            ExcludedFamily family = Families[i];
            // Flow rubberroomsflow with tile RubberCell matches, but tile rubberCell does not,
            // because the prefix test is ordinal.
            if (string.Equals(flowName, family.FlowName, StringComparison.OrdinalIgnoreCase) &&
                tileName.StartsWith(family.TileNamePrefix, StringComparison.Ordinal))
                return true;
        }

        return false;
    }
}
