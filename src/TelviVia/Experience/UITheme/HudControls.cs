/*
 * Declares the HUD color presets and the three settings control kinds.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    public enum HudColorPreset { Default, Orange, Green, Blue }

    public enum HudSettingsControlKind { Dropdown, Toggle, Slider }
}
