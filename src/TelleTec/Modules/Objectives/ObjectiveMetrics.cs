using System;

namespace TelleTec.Modules.Objectives;

/// <summary>Stateless broker for the objective metric source. Read-only integer inputs only.
/// Never throws; a provider failure on any read resolves to 0 for that specific member.</summary>
public static class ObjectiveMetrics
{
    /// <summary>True when a provider has advertised this source.</summary>
    public static bool IsAvailable =>
        ModuleCapabilityRegistry.IsAvailable("zenririx.objectives.metrics");

    /// <summary>The current run's ship scrap value. Returns 0 when no provider is installed or the
    /// provider failed.</summary>
    public static int ShipScrapValue =>
        Read("metrics.shipScrapValue", provider => provider.ShipScrapValue);

    /// <summary>Ordinal identifying the assignment draw used by the current run. Returns 0 when no
    /// provider is installed or the provider failed.</summary>
    public static int AssignmentRevision =>
        Read("metrics.assignmentRevision", provider => provider.AssignmentRevision);

    private static int Read(string warnKey, Func<IObjectiveMetricsProvider, int> read)
    {
        IObjectiveMetricsProvider provider;
        if (!ModuleCapabilityRegistry.TryGet("zenririx.objectives.metrics", out provider)) return 0;
        try { return read(provider); }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce(
                "objectives." + warnKey,
                "[Objectives] Metric '" + warnKey + "' failed: " + ex.GetType().Name + ": " + ex.Message);
            return 0;
        }
    }
}
