/*
 * Unity-free rules for choosing monitor-wall material slots. MapScreenSlot validates the
 * game-reported map slot or falls back to the stock slot. Score turns a slot's material name,
 * shader name and texture traits into an integer weight. PickSecondaryScreenSlot runs over any
 * IMonitorWallSlots view and returns the best unexcluded slot above a floor.
 */
using System;
using System.Runtime.CompilerServices;

namespace TelviVia.Core.Compat
{
    /// <summary>
    /// The Unity-free core of monitor-wall slot identification. The map screen is
    /// identified by structure: the managed screen's materialIndex is the slot the
    /// game lit with the map render texture.
    /// </summary>
    internal static class MonitorWallSlotScoring
    {
        /// <summary>
        /// Slot 1 is returned only when the reported slot is out of range and the renderer has at
        /// least two slots.
        /// </summary>
        internal const int VanillaMapScreenSlot = 1;
        internal const int SecondaryScreenMinimumSlots = 3;
        /// <summary>
        /// Because the comparison in PickSecondaryScreenSlot is strict, a slot needs a score of at
        /// least 200 when this floor is passed.
        /// </summary>
        internal const int SecondaryScreenScoreFloor = 199;

        internal static int MapScreenSlot(int mapScreenSlot, int slotCount)
        {
            // A reported slot 2 on a 3-slot renderer is kept. A reported -1, or 5 on a 3-slot
            // renderer, falls through to the fallback.
            if (mapScreenSlot >= 0 && mapScreenSlot < slotCount)
            {
                return mapScreenSlot;
            }

            // Otherwise fall back to the stock slot when the renderer has one.
            return slotCount > 1 ? VanillaMapScreenSlot : -1;
        }

        /// <summary>
        /// Substring tests are case-insensitive and add up. For example, an unlit shader on
        /// "ShipScreen" with a render-texture main texture scores 250+180+70=500. "ShipScreenMap"
        /// on HDRP/Lit scores 180-120-180=-120. Note that "HDRP/Unlit" does not contain "HDRP/Lit",
        /// so it gets only the +250.
        /// </summary>
        internal static int Score(string materialName, string shaderName, bool hasUnlitColorMap, bool mainTextureIsRenderTexture)
        {
            int score = 0;
            if (shaderName.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 250;
            }

            if (materialName.IndexOf("ShipScreen", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 180;
            }

            if (materialName.IndexOf("Map", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 120;
            }

            if (hasUnlitColorMap)
            {
                score += 120;
            }

            if (mainTextureIsRenderTexture)
            {
                score += 70;
            }

            if (shaderName.IndexOf("HDRP/Lit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 180;
            }

            return score;
        }

        /// <summary>
        /// The highest-scoring slot above <paramref name="scoreFloor"/>, or -1; the
        /// earlier slot wins a tie. A renderer with fewer than three slots yields
        /// nothing. skipMaterialName filters materials that must not be repurposed
        /// before scoring. Caller must pass the map slot plus any secondary screens
        /// already in use.
        /// </summary>
        internal static int PickSecondaryScreenSlot<TSlots>(TSlots slots, ReadOnlySpan<int> excludedSlots, Func<string, bool> skipMaterialName, int scoreFloor) where TSlots : IMonitorWallSlots
        {
            // Renderers with fewer than three slots return -1 before any material is read.
            if (slots.Count < SecondaryScreenMinimumSlots)
            {
                return -1;
            }

            int best = -1;
            // Starting bestScore at the floor means no slot wins unless it beats the floor. Using
            // strict > also keeps the earlier index on a tie.
            int bestScore = scoreFloor;
            for (int index = 0; index < slots.Count; index++)
            {
                // Excluded and null slots are skipped before any name or shader accessor runs.
                if (excludedSlots.IndexOf(index) >= 0 || !slots.HasMaterial(index))
                {
                    continue;
                }

                string materialName = slots.MaterialName(index);
                if (skipMaterialName != null && skipMaterialName(materialName))
                {
                    continue;
                }

                int score = Score(materialName, slots.ShaderName(index), slots.HasUnlitColorMap(index), slots.MainTextureIsRenderTexture(index));
                if (score > bestScore)
                {
                    bestScore = score;
                    best = index;
                }
            }

            return best;
        }
    }
}
