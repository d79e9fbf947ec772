/*
 * Lists the motion cues passed to the HUD views' Play methods; Show is the zero value.
 */
namespace TelviVia.Experience.UITheme;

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
