using System;
using System.Collections.Generic;

namespace TelleTec.Modules.Objectives;

/// <summary>Objective kind tokens and the projection of a provider's objective shape onto them.</summary>
public static class ObjectiveKinds
{
    public const string Action = "action";
    public const string Tally = "tally";
    public const string Condition = "condition";
    public const string Note = "note";

    public static string Project(bool isStatusKind, int total)
    {
        if (total > 1) return Tally;
        return isStatusKind ? Condition : Action;
    }
}

/// <summary>Snapshot of one shown objective. <see cref="Key"/> is a presentation-local hint
/// only; consumers must not treat it as a stable quest identity.</summary>
public readonly struct ObjectiveDescriptor
{
    private readonly string _key;
    private readonly string _text;
    // Declared kind as a capability token. Empty when the provider did not declare one.
    private readonly string _kind;
    public readonly int Complete;
    public readonly int Total;
    public readonly bool Failed;
    /// <summary>True when the provider marks this objective as lethal.</summary>
    public readonly bool Lethal;

    public string Key => _key ?? string.Empty;
    public string Text => _text ?? string.Empty;
    public string Kind => _kind ?? string.Empty;

    public ObjectiveDescriptor(string key, string text, int complete, int total, bool failed = false,
                               string kind = null, bool lethal = false)
    {
        _key = (key ?? string.Empty).Trim();
        _text = text ?? string.Empty;
        Complete = complete;
        Total = total;
        Failed = failed;
        _kind = ModuleCapabilityRegistry.Normalize(kind);
        Lethal = lethal;
    }

    public bool IsComplete => !Failed && (Total <= 0 || Complete >= Total);
}

/// <summary>Snapshot of the currently active escalation, if any.</summary>
public readonly struct EscalationDescriptor
{
    private readonly string _escalationId;
    private readonly string _title;
    public readonly bool IsActive;

    public string EscalationId => _escalationId ?? string.Empty;
    public string Title => _title ?? string.Empty;

    public EscalationDescriptor(string escalationId, string title, bool isActive)
    {
        _escalationId = ModuleCapabilityRegistry.Normalize(escalationId);
        _title = title ?? string.Empty;
        IsActive = isActive;
    }

    public static EscalationDescriptor None => new();
}

/// <summary>Stateless broker for objective and escalation snapshots. Never throws; a provider
/// failure or missing capability resolves to empty/absent output.</summary>
public static class ObjectiveDirectory
{
    private static readonly ObjectiveDescriptor[] Empty = Array.Empty<ObjectiveDescriptor>();

    public static IReadOnlyList<ObjectiveDescriptor> GetActiveObjectives()
    {
        IObjectiveDirectory directory;
        if (!ModuleCapabilityRegistry.TryGet("zenririx.objectives", out directory))
            return Empty;
        try { return directory.GetActiveObjectives() ?? Empty; }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce(
                "objectives.getActiveObjectives",
                "[Objectives] Directory failed: " + ex.GetType().Name + ": " + ex.Message);
            return Empty;
        }
    }

    public static EscalationDescriptor GetActiveEscalation()
    {
        IEscalationDirectory directory;
        if (!ModuleCapabilityRegistry.TryGet("zenririx.escalations", out directory))
            return EscalationDescriptor.None;
        try { return directory.GetActiveEscalation(); }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce(
                "escalations.getActiveEscalation",
                "[Escalations] Directory failed: " + ex.GetType().Name + ": " + ex.Message);
            return EscalationDescriptor.None;
        }
    }

    /// <summary>Revision of the objective snapshot, for change detection.
    /// Returns 0 when no provider is installed.</summary>
    public static int GetObjectiveRevision()
    {
        IObjectiveDirectory directory;
        if (!ModuleCapabilityRegistry.TryGet("zenririx.objectives", out directory))
            return 0;
        try { return directory.ObjectiveRevision; }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce(
                "objectives.objectiveRevision",
                "[Objectives] Revision read failed: " + ex.GetType().Name + ": " + ex.Message);
            return 0;
        }
    }

    /// <summary>True when the provider reports the escalation signal as currently present. False
    /// when the id is empty or no provider is installed.</summary>
    public static bool HasEscalationSignal(string signalId)
    {
        string id = ModuleCapabilityRegistry.Normalize(signalId);
        if (id.Length == 0) return false;
        IEscalationDirectory directory;
        if (!ModuleCapabilityRegistry.TryGet("zenririx.escalations", out directory))
            return false;
        try { return directory.HasSignal(id); }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce(
                "escalations.hasSignal",
                "[Escalations] Signal read '" + id + "' failed: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }
}
