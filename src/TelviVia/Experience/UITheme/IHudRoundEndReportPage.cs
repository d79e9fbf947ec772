/*
 * A report page installed in place of the round-end card's authored report panel: its canvas
 * group stands for the panel, and Draw redraws it, holding the grade while its slot still waits.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    public interface IHudRoundEndReportPage
    {
        CanvasGroup Group { get; }

        void Draw(bool holdGrade);
    }
}
