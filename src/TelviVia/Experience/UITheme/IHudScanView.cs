/*
 * Scan view contract. Screen bounds are set, and nodes are addressed by index for data, class,
 * threat flag, pin, and appear, hide or cut effects. The view also takes sweep progress, a threat
 * pulse alpha and a total with its bar. Node and pin data pass by read-only reference, and Advance
 * receives the current time.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    public interface IHudScanView
    {
        void SetScreen(Vector2 min, Vector2 max);
        void SetNodeCount(int active);
        void SetNode(int index, in HudScanNode node);
        void SetNodeClass(int index, int nodeClass);
        void PlayNodeAppear(int index);
        void HideNode(int index);
        void CutNode(int index);
        void SetSweep(float progress);
        void SetNodeThreat(int index, bool threat);
        void SetThreatPulse(float alpha);
        void SetPin(int index, in HudScanPin pin);
        void SetTotal(string text, bool visible);
        void SetTotalBar(float fraction);
        void PlayShow();
        void PlayHide();
        void Advance(float now);
    }
}
