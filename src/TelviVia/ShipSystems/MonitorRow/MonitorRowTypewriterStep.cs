namespace TelviVia.ShipSystems.MonitorRow
{
    /// <summary>
    /// One visible state of the monitor-row typewriter: the line, how
    /// many of its characters are revealed, the delay for this step,
    /// and whether this step completes the line.
    /// </summary>
    internal readonly struct MonitorRowTypewriterStep
    {
        internal MonitorRowTypewriterStep(
            int lineIndex,
            int visibleChars,
            float delaySeconds,
            bool lineCompleted)
        {
            LineIndex = lineIndex;
            VisibleChars = visibleChars;
            DelaySeconds = delaySeconds;
            LineCompleted = lineCompleted;
        }

        internal int LineIndex { get; }
        internal int VisibleChars { get; }
        internal float DelaySeconds { get; }
        internal bool LineCompleted { get; }
    }
}
