// Another plug-in of the suite, as the host loads it beside the core: it offers its capabilities to
// the core's module registry (finale routes, quota unlocks, objectives, presentation, ship power, noise, the
// bundy summon, facility security, a monitor surface) and drives the stash keypad, printing what
// the core hands it.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TelleTec.Modules.Bundy;
using TelleTec.Modules.Environment;
using TelleTec.Modules.Monitor;
using TelleTec.Modules.Objectives;
using TelleTec.Modules.Presentation;
using TelleTec.Modules.Quota;
using TelleTec.Modules.Routes;
using TelleTec.Modules.Security;
using TelleTec.Modules.ShipSystems;
using TelviVia.Facility.Stash;
using UnityEngine;

[BepInEx.BepInPlugin("zenririx.example", "Example Suite", "2.0.0")]
public sealed class ExampleSuite : BepInEx.BaseUnityPlugin, IFinaleRoutePolicy, IObjectiveDirectory, IEscalationDirectory,
    IPresentationProvider, IShipPowerStatusProvider, IEnvironmentalNoiseService, IBundySummonProvider, IFacilitySecurityStatus,
    IMonitorSurfaceBinding, ICompanyStashKeypadClient, IQuotaUnlockGate
{
    private readonly Dictionary<string, string> _presented = new Dictionary<string, string>();

    // Routes: the finale forces route 7 and blocks every other one.
    public bool IsFinaleActive => true;
    public void EnsureCatalogueFilterInstalled() { }
    public bool TryGetForcedRoute(out int routeIndex, out string constellationName)
    {
        (routeIndex, constellationName) = (7, "Rend");
        return true;
    }
    public bool IsRouteVisibleInCatalogue(int routeIndex, object level) => routeIndex == 7;
    public bool IsHiddenConstellationName(string displayName) => false;
    public bool IsHiddenMoonName(string moonName) => false;
    public bool ShouldBlockRouteAttempt(int requestedLevelIndex) => requestedLevelIndex != 7;
    public string GetRouteDenialText(int requestedLevelIndex) => "The finale flies to Rend.";

    // Objectives and the escalation they lead to.
    public IReadOnlyList<ObjectiveDescriptor> GetActiveObjectives() => new[] { new ObjectiveDescriptor("samples", "Collect samples", 1, 3) };
    public int ObjectiveRevision => 1;
    public EscalationDescriptor GetActiveEscalation() => new EscalationDescriptor("alarm", "Alarm", true);
    public bool HasSignal(string signalId) => signalId == "alarm_on";

    // Quota unlocks: the teleporter comes with the second quota met.
    public bool IsFeatureUnlocked(string category, string stableId, int completedQuotas) =>
        TryGetUnlockQuota(category, stableId, out int quota) && completedQuotas >= quota;
    public bool TryGetUnlockQuota(string category, string stableId, out int quota)
    {
        quota = category == QuotaUnlockCategories.ShipUpgrade && stableId == "teleporter" ? 2 : 0;
        return quota > 0;
    }

    // Presentation surfaces: what is up, by request.
    public PresentationOutcome Present(PresentationRequest request)
    {
        _presented[request.RequestId] = request.SurfaceId;
        Console.WriteLine($"suite: shows '{request.Text}' on {request.SurfaceId}");
        return PresentationOutcome.Presented;
    }
    public void Dismiss(string requestId) => _presented.Remove(requestId);
    public bool IsPresenting(string surfaceId) => _presented.ContainsValue(surfaceId);

    // Ship power: the battery is broken, and restoring it is the objective.
    public bool IsRestoreObjectiveActive => true;
    public bool IsBatteryBroken => true;
    public bool IsShipPowerOnline => false;
    public bool IsRestoreRecoveryActionableInOrbit => false;
    public string RestoreRecoveryObjectiveText => "Restore the ship's battery";
    public bool IsAnyPlayerHoldingRestoreItem => false;

    public bool Report(EnvironmentalNoiseEvent noise)
    {
        Console.WriteLine($"suite: heard {noise.NoiseKind} at ({noise.Position.X}, {noise.Position.Y}, {noise.Position.Z})");
        return true;
    }

    // The bundy opens a portal on the wall one metre ahead of whoever summons it.
    public bool IsBundyActiveOnMoon() => true;
    public bool TryResolvePortalSpotNear(Vector3 origin, PlayerControllerB activator, out BundyPortalSpot spot)
    {
        spot = new BundyPortalSpot(origin + Vector3.forward, 180f, 1.2f, true, false, false);
        return true;
    }
    public bool TrySummonBundyAtPortal(BundyPortalSpot spot, PlayerControllerB huntedTarget)
    {
        Console.WriteLine($"suite: bundy summoned at {spot.Position}, hunting {huntedTarget?.name}");
        return true;
    }

    public bool TryGetStatus(out bool known, out bool active)
    {
        (known, active) = (true, true);
        return true;
    }
    public event Action Changed { add { } remove { } }

    // One monitor of the ship, repainted with whichever lease wins it.
    public object CaptureSnapshot() => "stock";
    public void RestoreSnapshot(object snapshot) => Console.WriteLine($"suite: monitor back to {snapshot}");
    public void Apply(MonitorLease lease) => Console.WriteLine($"suite: monitor shows {lease.Content} for {lease.OwnerId}");
    public bool IsAvailable => true;
    public MonitorSurfaceInfo Info => new MonitorSurfaceInfo("example.monitor", MonitorSurfaceBacking.OwnedTexture);

    // The stash keypad takes presses while the stash is locked.
    public bool IsKeypadInteractable() => true;
    public bool HasLocalKeypadInput => true;
    public string GetKeypadButtonTip(int button) => "Enter " + button;
    public string GetKeypadDisabledTip() => string.Empty;
    public void PressKeypadButtonLocally(int button, PlayerControllerB player) => Console.WriteLine($"suite: stash keypad {button} pressed by {player.name}");
    public string GetKeypadLockedDisplayText() => "LOCKED";
    public CompanyStashKeypadDisplayState GetKeypadLockedDisplayState() => CompanyStashKeypadDisplayState.Normal;
    public bool AllowsFallbackDisplayText => true;
    public bool AllowsFallbackButtonVisuals => true;
    public string MissingButtonVisualsWarning => string.Empty;
}
