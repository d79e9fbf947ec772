using DunGen.Graph;

namespace TelleTec.Modules.Objectives;

/// <summary>Shared routing signals for the round escalation.</summary>
public static class EscalationSignals
{
    public const string ThreatManifested = "threat_manifested";
}
