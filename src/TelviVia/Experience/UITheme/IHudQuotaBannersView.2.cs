/*
 * Declares the quota banner view, which is set through text and flag setters and animated through
 * Play.
 */
namespace TelviVia.Experience.UITheme;

public interface IHudQuotaBannersView
{
    void SetDaysLeft(string value, string label);
    void SetUrgent(bool urgent);
    void SetNewQuota(string label, string value);
    void SetOvertime(string text);
    void SetMet(bool shown);
    float Play(HudMotionCue cue);
}
