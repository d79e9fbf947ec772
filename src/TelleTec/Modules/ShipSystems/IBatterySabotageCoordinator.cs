namespace TelleTec.Modules.ShipSystems;

/// <summary>Directs enemies toward the ship battery as a sabotage target and manages interrupts.</summary>
public interface IBatterySabotageCoordinator
{
    bool TryForceTarget(object enemy);
    bool IsTargetActive(object enemy);
    bool TryGetDestination(object enemy, out float x, out float y, out float z);
    object TryGetInterruptTarget(object enemy);
    bool ShouldReleaseInterrupt(object enemy, object player);
    void ClearInterrupt(object enemy);
}
