/*
 * The HUD objects kept for a dead player's ghost view. Clear destroys them; the round-end patches
 * call it when the ship resets and on disconnect.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    internal static class GhostHudRegistry
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();

        internal static void Clear()
        {
            foreach (GameObject ghost in Objects)
            {
                if (ghost != null)
                {
                    Object.Destroy(ghost);
                }
            }

            Objects.Clear();
        }
    }
}
