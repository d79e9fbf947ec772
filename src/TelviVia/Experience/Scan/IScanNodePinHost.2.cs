/*
 * Declares a contravariant node host, so a host written for base nodes accepts derived ones.
 */
namespace TelviVia.Experience.Scan;

public interface IScanNodePinHost<in T>
{
    bool IsAlive(T node);
    bool InView(T node);
    bool IsOnScreen(T node);
    void AddOnScreen(T node);
    bool IsAssigned(T node);
    void Assign(T node);
}
