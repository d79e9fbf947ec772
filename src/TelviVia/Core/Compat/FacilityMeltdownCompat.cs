using BepInEx.Bootstrap;
using System;
using System.Reflection;
using TelleTec;
using UnityEngine;

namespace TelviVia.Core.Compat;

public static class FacilityMeltdownCompat
{
    public const string PLUGIN_GUID = "me.loaforc.facilitymeltdown";

    // Owner key passed to StartMeltdown when that method takes one argument.
    private const string OwnPluginGuid = "com.zenririx.company";

    private static readonly bool _isLoaded = Chainloader.PluginInfos.ContainsKey(PLUGIN_GUID);
    private static bool _resolved;
    private static bool _listenerRegistered;
    private static Type _apiType;
    private static PropertyInfo _meltdownStartedProperty;
    private static MethodInfo _startMeltdownMethod;
    private static int _sampledFrame = -1;
    private static bool _sampledLightsOn;

    public static bool IsLoaded => _isLoaded;

    public static void Initialize()
    {
        if (!_isLoaded) return;
        ResolveTypes();
        RegisterMeltdownListener();
    }

    /// <summary>
    /// True while a facility meltdown is running. Returns false when FMD is absent or its
    /// state cannot be read; the property reference is cleared on first failure rather than
    /// failing every frame.
    /// </summary>
    public static bool IsMeltdownRunning
    {
        get
        {
            if (!_isLoaded) return false;
            ResolveTypes();
            if (_meltdownStartedProperty == null) return false;
            try
            {
                return _meltdownStartedProperty.GetValue(null) is bool meltdownStarted && meltdownStarted;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogWarning($"[LethalCCTV] FacilityMeltdown state read failed, integration going inert: {ex.Message}");
                _meltdownStartedProperty = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Raised when FMD reports a meltdown start through the registered listener.
    /// </summary>
    public static event Action MeltdownStarted;

    /// <summary>
    /// Registers the meltdown listener with FMD once.
    /// </summary>
    private static void RegisterMeltdownListener()
    {
        if (_listenerRegistered || _apiType == null) return;
        var register = _apiType.GetMethod("RegisterMeltdownListener", BindingFlags.Static | BindingFlags.Public);
        if (register == null)
        {
            CoreDiagnostics.Log?.LogWarning("[LethalCCTV] FacilityMeltdown RegisterMeltdownListener not found; apparatus-pull shutdown inert.");
            return;
        }
        try
        {
            register.Invoke(null, new object[] { (Action)OnMeltdownStarted });
            _listenerRegistered = true;
            CoreDiagnostics.Log?.LogInfo("[LethalCCTV] FacilityMeltdown listener registered.");
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log?.LogWarning($"[LethalCCTV] FacilityMeltdown listener registration failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Starts FMD's meltdown sequence. Returns true when a meltdown is already running or was
    /// started; false when FMD is absent, its API did not resolve, or the call failed.
    /// </summary>
    public static bool TryStartMeltdown()
    {
        if (!_isLoaded) return false;
        ResolveTypes();
        if (_startMeltdownMethod == null) return false;
        if (IsMeltdownRunning)
        {
            CoreDiagnostics.Log?.LogInfo("[LethalCCTV] FacilityMeltdown already running; not starting a second sequence.");
            return true;
        }
        try
        {
            var parameters = _startMeltdownMethod.GetParameters();
            object[] args = parameters.Length == 1 ? new object[] { OwnPluginGuid } : Array.Empty<object>();
            _startMeltdownMethod.Invoke(null, args);
            CoreDiagnostics.Log?.LogInfo("[LethalCCTV] FacilityMeltdown sequence started.");
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log?.LogWarning($"[LethalCCTV] FacilityMeltdown StartMeltdown failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Facility-wide "emergency lights on" state while a meltdown runs. Read from the game's own
    /// allPoweredLightsAnimators "on" parameter and latched per frame.
    /// </summary>
    public static bool EmergencyLightsOn
    {
        get
        {
            int frame = UnityEngine.Time.frameCount;
            if (frame == _sampledFrame) return _sampledLightsOn;
            _sampledFrame = frame;
            _sampledLightsOn = SampleEmergencyLights();
            return _sampledLightsOn;
        }
    }

    private static bool SampleEmergencyLights()
    {
        if (!IsMeltdownRunning) return false;
        var roundManager = RoundManager.Instance;
        if (roundManager == null) return false;
        var animators = roundManager.allPoweredLightsAnimators;
        if (animators == null) return false;
        for (var index = 0; index < animators.Count; index++)
        {
            var animator = animators[index];
            if (animator == null) continue;
            try
            {
                return animator.GetBool("on");
            }
            catch
            {
                return false;
            }
        }
        return false;
    }

    private static void ResolveTypes()
    {
        if (_resolved) return;
        _resolved = true;

        _apiType = Type.GetType("FacilityMeltdown.API.MeltdownAPI, FacilityMeltdown", false);
        if (_apiType == null)
        {
            CoreDiagnostics.Log?.LogWarning("[LethalCCTV] FacilityMeltdown is installed but MeltdownAPI did not resolve; integration inert.");
            return;
        }

        _meltdownStartedProperty = _apiType.GetProperty("MeltdownStarted", BindingFlags.Static | BindingFlags.Public);
        if (_meltdownStartedProperty == null)
        {
            CoreDiagnostics.Log?.LogWarning("[LethalCCTV] FacilityMeltdown MeltdownStarted not found; alarm-fixture sync inert.");
        }
        _startMeltdownMethod = _apiType.GetMethod("StartMeltdown", BindingFlags.Static | BindingFlags.Public);
        if (_startMeltdownMethod == null)
        {
            CoreDiagnostics.Log?.LogWarning("[LethalCCTV] FacilityMeltdown StartMeltdown not found; Defuse detonation will use the local blast only.");
        }
    }

    /// <summary>
    /// Relays FMD's meltdown start to each MeltdownStarted subscriber; a failing subscriber
    /// is logged and does not stop the others.
    /// </summary>
    private static void OnMeltdownStarted()
    {
        var subscribers = MeltdownStarted;
        if (subscribers == null) return;
        foreach (Delegate subscriber in subscribers.GetInvocationList())
        {
            try
            {
                ((Action)subscriber)();
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogError($"[LethalCCTV] FacilityMeltdown security shutdown failed: {ex}");
            }
        }
    }
}
