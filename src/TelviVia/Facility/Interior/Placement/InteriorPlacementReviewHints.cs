/*
 * Reads per-tile review hints from the camera add-on through reflection, so this code runs whether
 * or not that add-on is loaded. The first TryGet triggers a single lookup of the API type, its
 * TryGetTilePlacementHint method and twelve hint fields. Any miss logs a shape warning and leaves
 * hints off for the session, because the lookup is never retried. Later calls invoke the method,
 * copy the fields into an InteriorPlacementReviewHint, and report true only when the hint says it
 * has a review. Exceptions are caught, logged through a per-session gate, and treated as no hint.
 */
namespace TelviVia.Facility.Interior.Placement;

using System;
using System.Collections.Generic;
using System.Reflection;
using TelleTec;
using TelleTec.Diagnostics;
using TelleTec.Interop;

public readonly struct InteriorPlacementReviewHint
{
    public readonly bool HasAnyReview;
    public readonly bool ImportantRoom;
    public readonly bool MainframeCandidate;
    public readonly bool CompanyStashCandidate;
    public readonly float ObjectiveScore;
    public readonly float CameraScoreBonus;
    public readonly int PositiveCount;
    public readonly int HardRejectCount;
    public readonly int SkyboxRejectCount;
    public readonly int FurnitureRejectCount;
    public readonly int MainframeRejectCount;
    public readonly int CompanyStashRejectCount;

    internal InteriorPlacementReviewHint(
        bool hasAnyReview,
        bool importantRoom,
        bool mainframeCandidate,
        bool companyStashCandidate,
        float objectiveScore,
        float cameraScoreBonus,
        int positiveCount,
        int hardRejectCount,
        int skyboxRejectCount,
        int furnitureRejectCount,
        int mainframeRejectCount,
        int companyStashRejectCount)
    {
        HasAnyReview = hasAnyReview;
        ImportantRoom = importantRoom;
        MainframeCandidate = mainframeCandidate;
        CompanyStashCandidate = companyStashCandidate;
        ObjectiveScore = objectiveScore;
        CameraScoreBonus = cameraScoreBonus;
        PositiveCount = positiveCount;
        HardRejectCount = hardRejectCount;
        SkyboxRejectCount = skyboxRejectCount;
        FurnitureRejectCount = furnitureRejectCount;
        MainframeRejectCount = mainframeRejectCount;
        CompanyStashRejectCount = companyStashRejectCount;
    }
}

internal static class InteriorPlacementReviewHints
{
    // Reflection against LethalCCTV, resolved on first use. Review tooling must never be a
    // dependency for normal generated placement publication.
    private const string ApiTypeName = "TelviVia.Facility.Cameras.CctvPlacementReviewApi";
    private const string LethalCctvGuid = "com.zenririx.company.lethalcctv";

    /// <summary>
    /// Set before resolving begins, so a failed or partial lookup is never repeated. Only a
    /// non-null _tryGetMethod marks success; the field infos may be filled even when resolution
    /// fails.
    /// </summary>
    private static bool _lookupAttempted;
    private static MethodInfo _tryGetMethod;
    private static FieldInfo _hasAnyReviewField;
    private static FieldInfo _importantRoomField;
    private static FieldInfo _mainframeCandidateField;
    private static FieldInfo _companyStashCandidateField;
    private static FieldInfo _objectiveScoreField;
    private static FieldInfo _cameraScoreBonusField;
    private static FieldInfo _positiveCountField;
    private static FieldInfo _hardRejectCountField;
    private static FieldInfo _skyboxRejectCountField;
    private static FieldInfo _furnitureRejectCountField;
    private static FieldInfo _mainframeRejectCountField;
    private static FieldInfo _companyStashRejectCountField;

    internal static bool TryGet(DunGen.Tile tile, out InteriorPlacementReviewHint hint)
    {
        hint = default;
        if (tile == null)
        {
            return false;
        }

        try
        {
            if (!EnsureResolved())
            {
                return false;
            }

            // Reflection writes the out argument back into slot 1 of the array, so arguments[1]
            // holds the hint after Invoke.
            object[] arguments = { tile, null };
            // A false return and a null hint both mean no hint. The bool cast relies on the return
            // type EnsureResolved checked.
            if (!(bool)_tryGetMethod.Invoke(null, arguments) || arguments[1] == null)
            {
                return false;
            }

            object source = arguments[1];
            hint = new InteriorPlacementReviewHint(
                GetBool(_hasAnyReviewField, source),
                GetBool(_importantRoomField, source),
                GetBool(_mainframeCandidateField, source),
                GetBool(_companyStashCandidateField, source),
                GetFloat(_objectiveScoreField, source),
                GetFloat(_cameraScoreBonusField, source),
                GetInt(_positiveCountField, source),
                GetInt(_hardRejectCountField, source),
                GetInt(_skyboxRejectCountField, source),
                GetInt(_furnitureRejectCountField, source),
                GetInt(_mainframeRejectCountField, source),
                GetInt(_companyStashRejectCountField, source));
            // A hint with HasAnyReview false is still copied out, but the call reports false.
            return hint.HasAnyReview;
        }
        catch (Exception ex)
        {
            // Invoke wraps a throw from the target in an outer exception, so the inner one is
            // logged when present. hint is reset so a failure always yields the default hint.
            CallThrew(ex.InnerException ?? ex);
            hint = default;
            return false;
        }
    }

    private static bool EnsureResolved()
    {
        if (_lookupAttempted)
        {
            return _tryGetMethod != null;
        }

        _lookupAttempted = true;

        // The assembly-qualified lookup finds the type only in an assembly with that simple name;
        // otherwise every loaded assembly is scanned.
        Type apiType = Type.GetType(ApiTypeName + ", LethalCCTV", false) ?? FindLoadedApiType();
        if (apiType == null)
        {
            return Unresolved(ApiTypeName);
        }

        MethodInfo method = apiType.GetMethod("TryGetTilePlacementHint", BindingFlags.Public | BindingFlags.Static);
        if (method == null)
        {
            return Unresolved("CctvPlacementReviewApi.TryGetTilePlacementHint");
        }

        ParameterInfo[] parameters = method.GetParameters();
        // The signature must be a bool return with exactly two parameters: an object, then an out
        // parameter. GetElementType strips the by-ref from the out parameter to give the hint
        // type. Any mismatch leaves hintType null.
        Type hintType = method.ReturnType == typeof(bool)
            && parameters.Length == 2
            && parameters[0].ParameterType == typeof(object)
            && parameters[1].IsOut
                ? parameters[1].ParameterType.GetElementType()
                : null;
        if (hintType == null)
        {
            return Unresolved("bool CctvPlacementReviewApi.TryGetTilePlacementHint(object, out hint)");
        }

        // Resolve the whole hint shape before committing to any of it. `_tryGetMethod` is the
        // published flag, so it is the last assignment.
        var missing = new List<string>();
        _hasAnyReviewField = Field(hintType, "HasAnyReview", typeof(bool), missing);
        _importantRoomField = Field(hintType, "ImportantRoom", typeof(bool), missing);
        _mainframeCandidateField = Field(hintType, "MainframeCandidate", typeof(bool), missing);
        _companyStashCandidateField = Field(hintType, "CompanyStashCandidate", typeof(bool), missing);
        _objectiveScoreField = Field(hintType, "ObjectiveScore", typeof(float), missing);
        _cameraScoreBonusField = Field(hintType, "CameraScoreBonus", typeof(float), missing);
        _positiveCountField = Field(hintType, "PositiveCount", typeof(int), missing);
        _hardRejectCountField = Field(hintType, "HardRejectCount", typeof(int), missing);
        _skyboxRejectCountField = Field(hintType, "SkyboxRejectCount", typeof(int), missing);
        _furnitureRejectCountField = Field(hintType, "FurnitureRejectCount", typeof(int), missing);
        _mainframeRejectCountField = Field(hintType, "MainframeRejectCount", typeof(int), missing);
        _companyStashRejectCountField = Field(hintType, "CompanyStashRejectCount", typeof(int), missing);
        if (missing.Count != 0)
        {
            return Unresolved(string.Join(", ", missing));
        }

        _tryGetMethod = method;
        return true;
    }

    private static FieldInfo Field(Type hintType, string name, Type fieldType, List<string> missing)
    {
        // Only a public instance field of exactly the given type is accepted; a property or a
        // differently typed field is recorded as missing in "Type.Name (type)" form.
        FieldInfo field = hintType.GetField(name, BindingFlags.Public | BindingFlags.Instance);
        if (field != null && field.FieldType == fieldType)
        {
            return field;
        }

        missing.Add(hintType.Name + "." + name + " (" + fieldType.Name + ")");
        return null;
    }

    private static bool Unresolved(string member)
    {
        // Always returns false, so EnsureResolved can return its result directly.
        ShapeChanged(member, "interior placement goes without the CCTV camera review for the session");
        return false;
    }

    private static void ShapeChanged(string member, string effect)
    {
        PluginPresence.WarnShapeChanged(
            CoreDiagnostics.Log,
            "ZENRIRIX.InteriorPlacement",
            nameof(InteriorPlacementReviewHints),
            LethalCctvGuid,
            member,
            effect,
            "TelleTec",
            "1.0.18");
    }

    private static void CallThrew(Exception cause)
    {
        // Returns early unless the session-scoped gate admits this key, so a failure repeated on
        // every tile does not flood the log.
        if (!LogGate.Once("ZENRIRIX.InteriorPlacement.reviewApiThrew", LogScope.Session))
        {
            return;
        }

        // A throw from EnsureResolved itself happens before _tryGetMethod is published, so it is
        // reported as the lookup rather than the call.
        string member = _tryGetMethod != null
            ? "CctvPlacementReviewApi.TryGetTilePlacementHint"
            : "the CctvPlacementReviewApi lookup";
        // Includes the add-on's name and version when they can be read, else a plain name.
        string identity = PluginPresence.TryGetVersion(LethalCctvGuid, out string name, out var version)
            ? string.Format("{0} {1}", name, version)
            : "LethalCCTV";
        // The warning carries only the exception type name; the full exception with its stack goes
        // to the debug log below.
        CoreDiagnostics.Log.LogWarning(
            "[ZENRIRIX.InteriorPlacement] " + nameof(InteriorPlacementReviewHints) + ": "
            + member + " threw " + cause.GetType().Name + " (" + identity + ", TelleTec "
            + "1.0.18" + "); interior placement goes without the CCTV camera"
            + " review where it fails; the full exception is at Debug level.");
        CoreDiagnostics.Log.LogDebug(
            "[ZENRIRIX.InteriorPlacement] " + nameof(InteriorPlacementReviewHints) + ": "
            + member + " threw: " + cause);
    }

    private static Type FindLoadedApiType()
    {
        // The first loaded assembly defining the type wins.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type type = assembly.GetType(ApiTypeName, false);
            if (type != null)
            {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// These unboxing casts match the exact field types checked in Field, so they cannot mismatch
    /// once resolution has succeeded.
    /// </summary>
    private static bool GetBool(FieldInfo field, object source) => (bool)field.GetValue(source);
    private static float GetFloat(FieldInfo field, object source) => (float)field.GetValue(source);
    private static int GetInt(FieldInfo field, object source) => (int)field.GetValue(source);
}
