/*
 * Caches fit grids for one level, keyed by tile and minimum ceiling; any call with a different
 * level drops everything. TryKeep refuses a grid once the level holds MaxKeptCeilingVariants
 * distinct ceilings or the total cells would pass MaxKeptGridCells, and it never replaces a grid
 * already stored for a key.
 */
using System.Collections.Generic;

namespace TelviVia.Facility.Interior.Placement
{
    internal sealed class FreeStandingGridStore<TLevel, TTile, TGrid>
        where TLevel : class where TTile : class where TGrid : class
    {
        private readonly Dictionary<(TTile, float), TGrid> _grids = new Dictionary<(TTile, float), TGrid>();
        private readonly float[] _ceilings = new float[FreeStandingTileRules.MaxKeptCeilingVariants];
        private TLevel _level; private int _ceilingCount, _cells;

        internal bool TryGet(TLevel level, TTile tile, float minCeiling, out TGrid grid)
        {
            grid = default;
            if (!ReferenceEquals(level, _level)) { Clear(); return false; }
            return level != null && tile != null && _grids.TryGetValue((tile, minCeiling), out grid);
        }

        internal bool TryKeep(TLevel level, TTile tile, float minCeiling, TGrid grid, int cells)
        {
            if (level == null || tile == null || grid == null || cells < 0) return false;
            if (!ReferenceEquals(level, _level)) { Clear(); _level = level; }
            // Writing the check as cells > Max - _cells avoids int overflow in the sum. Ceilings
            // compare exactly, so 2.0 and 2.0001 take separate slots.
            if (_grids.ContainsKey((tile, minCeiling)) || cells > FreeStandingTileRules.MaxKeptGridCells - _cells) return false;
            bool hasCeiling = false;
            for (int index = 0; index < _ceilingCount && !hasCeiling; index++) hasCeiling = _ceilings[index] == minCeiling;
            if (!hasCeiling)
            {
                if (_ceilingCount >= _ceilings.Length) return false;
                _ceilings[_ceilingCount++] = minCeiling;
            }
            _grids.Add((tile, minCeiling), grid);
            _cells += cells;
            return true;
        }

        internal void Clear() { _grids.Clear(); _level = null; _ceilingCount = 0; _cells = 0; }
    }
}
