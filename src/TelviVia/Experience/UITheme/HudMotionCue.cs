/*
 * Cues cover whole-surface moves such as Show and Hide, scan events, alerts, and hit and heal
 * reactions. Views receive them through their Play methods.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    // Named motion cues, not animator state names: what the product means when it asks for a
    // presentation.
    public enum HudMotionCue
    {
        Show,
        Hide,
        Intro,
        Select,
        Damage,
        ScanWave,
        NodeAppear,
        Warning,
        Advance,
        Escalate,
        SmallHit,
        CriticalHit,
        HealFromCritical,
        GetItem,
        BlinkOn,
        BlinkOff
    }
}
