using System;

namespace TelleTec.Modules.Objectives;

/// <summary>A wire diagnostic payload for a requisition. Every coloured-wire count is carried
/// explicitly; this package only ever passes on what it is handed.</summary>
public readonly struct WireDiagnosticRequest
{
    private readonly string _familyName;
    private readonly string _displayName;
    private readonly string _wireOrderCsv;

    public readonly int RedCount;
    public readonly int BlueCount;
    public readonly int YellowCount;
    public readonly int GreenCount;
    public readonly int WhiteCount;
    public readonly int BlackCount;
    public readonly int TotalWires;

    public string FamilyName => _familyName ?? string.Empty;
    public string DisplayName => _displayName ?? string.Empty;
    public string WireOrderCsv => _wireOrderCsv ?? string.Empty;

    public WireDiagnosticRequest(
        string familyName,
        string displayName,
        int redCount,
        int blueCount,
        int yellowCount,
        int greenCount,
        int whiteCount,
        int blackCount,
        int totalWires,
        string wireOrderCsv)
    {
        _familyName = familyName ?? string.Empty;
        _displayName = displayName ?? string.Empty;
        RedCount = redCount;
        BlueCount = blueCount;
        YellowCount = yellowCount;
        GreenCount = greenCount;
        WhiteCount = whiteCount;
        BlackCount = blackCount;
        TotalWires = totalWires;
        _wireOrderCsv = wireOrderCsv ?? string.Empty;
    }
}

/// <summary>Stateless broker for the Field Support desk. Never throws; every failure
/// path resolves to empty text so a provider fault can never surface into the caller.</summary>
public static class FieldSupport
{
    /// <summary>True when a provider has advertised the Field Support desk.</summary>
    public static bool IsAvailable =>
        ModuleCapabilityRegistry.IsAvailable("zenririx.objectives.field_support");

    public static string StatusText => Read("statusText", desk => desk.StatusText);

    public static string ManualText => Read("manualText", desk => desk.ManualText);

    public static string DiagnosticInfoText => Read("diagnosticInfoText", desk => desk.DiagnosticInfoText);

    /// <summary>Records a wire diagnostic requisition. Returns the provider's formatted result
    /// text, or empty when no provider is installed or the provider failed.</summary>
    public static string SubmitDiagnostic(WireDiagnosticRequest request)
    {
        return Read("submitDiagnostic", desk => desk.SubmitDiagnostic(request));
    }

    private static string Read(string key, Func<IFieldSupportDesk, string> read)
    {
        IFieldSupportDesk desk;
        if (!ModuleCapabilityRegistry.TryGet("zenririx.objectives.field_support", out desk))
            return string.Empty;
        try { return read(desk) ?? string.Empty; }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce(
                "fieldSupport." + key,
                "[FieldSupport] '" + key + "' failed: " + ex.GetType().Name + ": " + ex.Message);
            return string.Empty;
        }
    }
}
