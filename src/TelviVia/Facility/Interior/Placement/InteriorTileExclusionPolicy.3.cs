using System;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// The single source of truth for which generated TILES are blocked from carrying an item.
    ///
    /// A family is excluded by (flow, tile-name prefix), never by tile name alone, so tiles that
    /// keep their original asset names inside another flow stay eligible.
    /// </summary>
    internal static class InteriorTileExclusionPolicy
    {
        private static readonly ExcludedFamily[] Families =
        {
            new ExcludedFamily("RubberRoomsFlow", "Rubber"),
        };

        /// <summary>
        /// True only when BOTH the flow matches an excluded family AND the tile name starts with
        /// that family's own prefix.
        /// </summary>
        internal static bool IsExcluded(string flowName, string tileName)
        {
            if (string.IsNullOrEmpty(flowName) || string.IsNullOrEmpty(tileName))
            {
                return false; // never hide a tile we could not positively identify
            }

            for (int i = 0; i < Families.Length; i++)
            {
                ExcludedFamily family = Families[i];
                if (string.Equals(flowName, family.FlowName, StringComparison.OrdinalIgnoreCase)
                    && tileName.StartsWith(family.TileNamePrefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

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
    }
}
