using System.Collections.Generic;
using DunGen.Graph;
using UnityEngine;

namespace TelleTec.Modules.Objectives;

/// <summary>
/// The currently displayed escalation authority.
/// </summary>
public interface IEscalationDirectory
{
    EscalationDescriptor GetActiveEscalation();
    bool HasSignal(string signalId);
}

/// <summary>The active objectives and their revision counter.</summary>
public interface IObjectiveDirectory
{
    IReadOnlyList<ObjectiveDescriptor> GetActiveObjectives();
    int ObjectiveRevision { get; }
}

/// <summary>Configured moon assignments, looked up and locked by level index or level id.</summary>
public interface IMoonAssignmentDirectory
{
    void RefreshAssignments(string reason);
    bool TryGetByLevelIndex(int levelIndex, out MoonAssignmentPresentation presentation);
    bool TryGetByLevelId(int levelId, out MoonAssignmentPresentation presentation);
    bool LockByLevelIndex(int levelIndex, string reason);
    bool LockByLevelId(int levelId, string reason);
}

/// <summary>Status, manual, and diagnostic submission for field support.</summary>
public interface IFieldSupportDesk
{
    string StatusText { get; }
    string ManualText { get; }
    string DiagnosticInfoText { get; }
    string SubmitDiagnostic(WireDiagnosticRequest request);
}

/// <summary>Sales-quota metrics.</summary>
public interface IObjectiveMetricsProvider
{
    int ShipScrapValue { get; }
    int AssignmentRevision { get; }
}

/// <summary>Spatial marker supplier. Area means the marker covers a region rather than one exact target.</summary>
public interface ISpatialObjectiveMarker
{
    string Key { get; }
    object Target { get; }
    bool IsArea { get; }
}
