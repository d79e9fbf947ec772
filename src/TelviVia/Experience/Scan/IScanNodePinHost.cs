/*
 * Scanner vocabulary: a test for whether a hit has priority, and a pin host asked
 * about a node's life, view and screen state. The host also records a node as on screen or
 * assigned. The host is contravariant in T, so a host for a base node type also serves a derived
 * one.
 */
namespace TelviVia.Experience.Scan
{
    internal interface IScanHitPriority<T>
    {
        bool IsPriority(T hit);
    }

    public interface IScanNodePinHost<in T>
    {
        bool IsAlive(T node);
        bool InView(T node);
        bool IsOnScreen(T node);
        void AddOnScreen(T node);
        bool IsAssigned(T node);
        void Assign(T node);
    }
}
