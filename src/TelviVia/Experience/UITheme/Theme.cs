/*
 * Color themes start at 1 and do not line up with HudColorPreset values, so a cast changes the
 * color. Green (1) matches no preset, and Blue (2) casts to HudColorPreset.Green.
 */
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Shared visual vocabulary for cooperative menus.
    /// </summary>
    public enum UiColorTheme { Green = 1, Blue = 2, Vanilla = 3, Signal = 4, Mint = 5 }
    public enum UiFrameStyle { None = 0, Box = 1, CornerTicks = 2 }
    public enum UiSelectionStyle { Frame = 0, Underline = 1 }
    public enum UiLabelCasing { AsAuthored = 0, Upper = 1 }
}
