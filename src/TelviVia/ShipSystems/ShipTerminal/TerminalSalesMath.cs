/*
 * Pure array arithmetic for the sale percentage list, whose entries cover items first and vehicles
 * after them; every new slot gets the default of 100.
 */
using System;

namespace TelviVia.ShipSystems.ShipTerminal;

internal static class TerminalSalesMath
{
    internal const int DefaultSalePercentage = 100;

    /// <summary>
    /// Returns null when nothing needs growing. An existing length of 3 with 4 items and 1 vehicle
    /// gives the three old values followed by two 100s.
    /// </summary>
    internal static int[] BuildExpanded(int[] existing, int itemCount, int vehicleCount)
    {
        int[] source = existing ?? Array.Empty<int>();
        int required = Math.Max(0, itemCount) + Math.Max(0, vehicleCount);
        if (source.Length >= required) return null;

        int[] expanded = new int[required];
        for (int i = 0; i < expanded.Length; i++)
            expanded[i] = i < source.Length ? source[i] : DefaultSalePercentage;
        return expanded;
    }

    /// <summary>
    /// Inserts a 100 at newItemIndex and shifts every later entry one slot right, and a negative
    /// index is treated as 0. For old values a, b, c, v with newItemIndex 3 and one vehicle, the
    /// result is a, b, c, 100, v.
    /// </summary>
    internal static int[] BuildWithAppendedItem(int[] existing, int newItemIndex, int vehicleCount)
    {
        int[] source = existing ?? Array.Empty<int>();
        int itemIndex = Math.Max(0, newItemIndex);
        int vehicleTail = Math.Max(0, vehicleCount);
        int[] expanded = new int[Math.Max(itemIndex + 1 + vehicleTail, source.Length + 1)];
        for (int slot = 0; slot < expanded.Length; slot++)
        {
            if (slot < itemIndex)
            {
                expanded[slot] = slot < source.Length ? source[slot] : DefaultSalePercentage;
            }
            else if (slot == itemIndex)
            {
                expanded[slot] = DefaultSalePercentage;
            }
            else
            {
                int sourceIndex = slot - 1;
                expanded[slot] = sourceIndex < source.Length ? source[sourceIndex] : DefaultSalePercentage;
            }
        }
        return expanded;
    }
}
