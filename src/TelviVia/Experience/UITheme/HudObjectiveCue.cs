/*
 * The sound cue an objective asks for; HudPresentationPreferences.ObjectiveClip resolves each to
 * its clip. No cue is named by the code yet.
 */
namespace TelviVia.Experience.UITheme
{
    public enum HudObjectiveCue
    {
    }
}
