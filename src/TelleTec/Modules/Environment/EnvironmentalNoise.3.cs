/*
 * Defines a noise event and routes it to whichever listener is registered as the environment noise
 * capability. The listener is looked up on every report. When the event is invalid, no listener
 * exists or the listener throws, the report returns false instead of raising an error.
 */
using System;
namespace TelleTec.Modules.Environment {
  public readonly struct NoisePosition {
    public readonly float X;
    public readonly float Y;
    public readonly float Z;
    public NoisePosition(float x, float y, float z) {
      X = x;
      Y = y;
      Z = z;
    }
  }
  public readonly struct EnvironmentalNoiseEvent {
    /// <summary>
    /// Sentinel meaning the event has no known causing client. IsAttributed compares against it.
    /// </summary>
    public const ulong UnknownPlayerClientId = UInt64.MaxValue;
    private readonly string _noiseKind;
    public readonly NoisePosition Position;
    public readonly ulong CausedByClientId;
    // -1 means no override.
    public readonly float ConfidenceOverride;
    /// <summary>
    /// A default(EnvironmentalNoiseEvent) has a null kind, so this returns empty and IsValid is
    /// false. Its ConfidenceOverride is then 0, not the -1 used for no override.
    /// </summary>
    public string NoiseKind => _noiseKind ?? string.Empty;
    public EnvironmentalNoiseEvent(string noiseKind, NoisePosition position, ulong causedByClientId = UnknownPlayerClientId, float confidenceOverride = -1f) {
      // The stored kind is whatever ModuleCapabilityRegistry.Normalize returns. If that result is
      // empty, the event is invalid.
      _noiseKind = ModuleCapabilityRegistry.Normalize(noiseKind);
      Position = position;
      CausedByClientId = causedByClientId;
      ConfidenceOverride = confidenceOverride;
    }
    public bool IsAttributed => CausedByClientId != UnknownPlayerClientId;
    public bool IsValid => NoiseKind.Length > 0;
  }
  public static class EnvironmentalNoise {
    // Returns true only when a listener accepted the event. Never throws into the producer's loop.
    public static bool Report(EnvironmentalNoiseEvent noise) {
      if (!noise.IsValid) {
        return false;
      }
      IEnvironmentalNoiseService listener;
      // With no listener registered under this key, the report is dropped and returns false.
      if (!ModuleCapabilityRegistry.TryGet<IEnvironmentalNoiseService>("zenririx.environment.noise", out listener)) {
        return false;
      }
      try {
        return listener.Report(noise);
      } catch (Exception error) {
        ModuleDiagnostics.WarnOnce(
          "noise.report",
          "[Noise] Listener threw on '" + noise.NoiseKind + "': " + error.GetType().Name + ": " + error.Message
        );
        return false;
      }
    }
    /// <summary>
    /// This convenience overload always leaves ConfidenceOverride at -1.
    /// </summary>
    public static bool Report(string noiseKind, float x, float y, float z, ulong causedByClientId = EnvironmentalNoiseEvent.UnknownPlayerClientId) {
      return Report(new EnvironmentalNoiseEvent(noiseKind, new NoisePosition(x, y, z), causedByClientId));
    }
    public static bool HasListener => ModuleCapabilityRegistry.IsAvailable("zenririx.environment.noise");
  }
}
