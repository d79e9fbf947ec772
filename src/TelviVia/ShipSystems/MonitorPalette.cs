/*
 * Fixed Unity colours shared through static readonly fields, each created once with red, green,
 * blue and alpha from 0 to 1. Several, such as the scanline at alpha 0.16 and the beam at 0.075,
 * are partly transparent so drawing with them can blend over what lies behind.
 */
using UnityEngine;

namespace TelviVia.ShipSystems
{
    internal static class MonitorPalette
    {
        internal static readonly Color UiAccent = new Color(0f, 1f, 0.05f, 1f);

        internal static readonly Color UiAccentDim = new Color(0f, 0.92f, 0.04f, 0.94f);

        internal static readonly Color UiAccentFaint = new Color(0f, 0.44f, 0.05f, 0.34f);

        internal static readonly Color MonitorLabel = new Color(0f, 0.84f, 0.9f, 1f);

        internal static readonly Color MonitorScanline = new Color(0f, 0f, 0f, 0.16f);

        internal static readonly Color MonitorScanBeam = new Color(0f, 1f, 0.18f, 0.075f);

        internal static readonly Color MonitorBackground = new Color(0.015f, 0.13f, 0.055f, 1f);

        internal static readonly Color MonitorBackplate = new Color(0.01f, 0.18f, 0.055f, 0.92f);
    }
}
