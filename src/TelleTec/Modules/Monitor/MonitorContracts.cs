namespace TelleTec.Modules.Monitor;

/// <summary>A monitor surface that can be captured, restored, and driven by a lease.</summary>
public interface IMonitorSurfaceBinding
{
    object CaptureSnapshot();
    void RestoreSnapshot(object snapshot);
    void Apply(MonitorLease lease);
    bool IsAvailable { get; }
    MonitorSurfaceInfo Info { get; }
}

public enum MonitorLeaseOutcome
{
    Granted,
    Deferred,
    Rejected,
    NoSurface
}

public enum MonitorPriority
{
    Safety = 1,
    PerformanceReport = 2,
    QuotaTakeover = 3,
    QuotaAnnouncement = 4,
    Banner = 5,
    Ambient = 6
}

public enum MonitorSurfaceBacking
{
    Unknown,
    Vanilla,
    GeneralImprovements
}
