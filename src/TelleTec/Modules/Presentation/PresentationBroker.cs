namespace TelleTec.Modules.Presentation;

/// <summary>A request to present content on a named identity-keyed surface. A readonly
/// struct of string handles plus an optional opaque payload.</summary>
public readonly struct PresentationRequest
{
    private readonly string _requestId;
    private readonly string _surfaceId;
    private readonly string _ownerId;
    private readonly string _text;

    /// <summary>Seconds the presentation should stay up; 0 or less means the surface's own default
    /// (or a sticky presentation).</summary>
    public readonly float DurationSeconds;

    /// <summary>An opaque, provider-interpreted companion payload. Null is permitted and
    /// means "no payload" — <see cref="IsValid"/> admits a payload-only request whose
    /// <see cref="Text"/> is empty.</summary>
    public readonly object Payload;

    public string RequestId => _requestId ?? string.Empty;
    /// <summary>Normalized registry surface id, always.</summary>
    public string SurfaceId => _surfaceId ?? string.Empty;
    public string OwnerId => _ownerId ?? string.Empty;
    public string Text => _text ?? string.Empty;

    /// <param name="surfaceId">A caller-defined surface id; normalized by <see cref="ModuleCapabilityRegistry.Normalize"/>.</param>
    public PresentationRequest(string requestId, string surfaceId, string ownerId, string text,
                               float durationSeconds = 0f, object payload = null)
    {
        _requestId = (requestId ?? string.Empty).Trim();
        _surfaceId = ModuleCapabilityRegistry.Normalize(surfaceId);
        _ownerId = (ownerId ?? string.Empty).Trim();
        _text = text ?? string.Empty;
        DurationSeconds = durationSeconds;
        Payload = payload;
    }

    /// <summary>Either plain text or a non-null payload is enough content; an empty request id or
    /// surface id is always invalid.</summary>
    public bool IsValid => RequestId.Length > 0 && SurfaceId.Length > 0
                           && (Text.Length > 0 || Payload != null);
}

/// <summary>Stateless broker in front of the presentation capability.
/// Never throws; returns <see cref="PresentationOutcome.NoSurface"/> when no provider is installed —
/// presentation is fallback-capable, so a caller always has a defined safe result.</summary>
public static class PresentationBroker
{
    public static PresentationOutcome Present(PresentationRequest request)
    {
        if (!request.IsValid) return PresentationOutcome.Rejected;
        IPresentationProvider provider;
        if (!ModuleCapabilityRegistry.TryGet("zenririx.presentation", out provider))
            return PresentationOutcome.NoSurface;
        try { return provider.Present(request); }
        catch (System.Exception ex)
        {
            ModuleDiagnostics.WarnOnce("presentation.present",
                "[Presentation] Provider threw presenting '" + request.RequestId + "' on '" +
                request.SurfaceId + "': " + ex.GetType().Name + ": " + ex.Message);
            return PresentationOutcome.Rejected;
        }
    }

    /// <summary>Best-effort: does nothing when no provider is installed.</summary>
    public static void Dismiss(string requestId)
    {
        IPresentationProvider provider;
        if (!ModuleCapabilityRegistry.TryGet("zenririx.presentation", out provider)) return;
        try { provider.Dismiss(requestId); }
        catch (System.Exception ex)
        {
            ModuleDiagnostics.WarnOnce("presentation.dismiss",
                "[Presentation] Provider threw dismissing '" + requestId + "': " +
                ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>False when no provider is installed or the provider fails.</summary>
    public static bool IsPresenting(string surfaceId)
    {
        IPresentationProvider provider;
        if (!ModuleCapabilityRegistry.TryGet("zenririx.presentation", out provider))
            return false;
        try { return provider.IsPresenting(ModuleCapabilityRegistry.Normalize(surfaceId)); }
        catch (System.Exception ex)
        {
            ModuleDiagnostics.WarnOnce("presentation.isPresenting",
                "[Presentation] Provider threw querying '" + surfaceId + "': " +
                ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>True iff any Terminal session is active right now; false when no coordinator is
    /// installed or nothing is active.</summary>
    public static bool IsAnyTerminalSessionActive
    {
        get
        {
            ITerminalSessionCoordinator coordinator;
            if (!ModuleCapabilityRegistry.TryGet(
                    "zenririx.terminal.session", out coordinator)) return false;
            try { return coordinator.IsAnySessionActive; }
            catch (System.Exception ex)
            {
                ModuleDiagnostics.WarnOnce("terminal.isAnySessionActive",
                    "[Terminal] Coordinator threw querying session state: " +
                    ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>True iff <paramref name="terminal"/>'s own session is the live one. False when no
    /// coordinator is installed, when <paramref name="terminal"/> is null, or when its session is
    /// not the one currently active.</summary>
    public static bool IsTerminalSessionActiveFor(object terminal)
    {
        if (terminal == null) return false;
        ITerminalSessionCoordinator coordinator;
        if (!ModuleCapabilityRegistry.TryGet(
                "zenririx.terminal.session", out coordinator)) return false;
        try { return coordinator.IsSessionActiveFor(terminal); }
        catch (System.Exception ex)
        {
            ModuleDiagnostics.WarnOnce("terminal.isSessionActiveFor",
                "[Terminal] Coordinator threw querying scoped session state: " +
                ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>The active session's terminal identity, or null when no session is active
    /// (or no coordinator is installed).</summary>
    public static object ActiveTerminalSessionTerminal
    {
        get
        {
            ITerminalSessionCoordinator coordinator;
            if (!ModuleCapabilityRegistry.TryGet(
                    "zenririx.terminal.session", out coordinator)) return null;
            try { return coordinator.ActiveSessionTerminal; }
            catch (System.Exception ex)
            {
                ModuleDiagnostics.WarnOnce("terminal.activeSessionTerminal",
                    "[Terminal] Coordinator threw resolving the active session's terminal: " +
                    ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }
    }
}
