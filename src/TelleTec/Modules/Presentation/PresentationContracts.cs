using UnityEngine;

namespace TelleTec.Modules.Presentation;

/// <summary>Named monitor, HUD-rail, and visual-only ticker surfaces.</summary>
public static class PresentationSurfaces
{
    public const string PrimaryMonitor = "monitor.primary";
    public const string ExternalMonitor = "monitor.external";
    public const string MonitorTicker = "monitor.ticker";
    public const string CenterAlert = "hud.center_alert";
    public const string EdgeAlert = "hud.edge_alert";
}

public enum PresentationOutcome
{
    Presented,
    NoSurface,
    Rejected
}

/// <summary>The small public presentation/state baseline used by every module.</summary>
public interface IPresentationProvider
{
    PresentationOutcome Present(PresentationRequest request);
    void Dismiss(string requestId);
    bool IsPresenting(string surfaceId);
}

/// <summary>Reports which terminal, if any, holds an active session.</summary>
public interface ITerminalSessionCoordinator
{
    bool IsAnySessionActive { get; }
    bool IsSessionActiveFor(object terminal);
    object ActiveSessionTerminal { get; }
}
