/*
 * Describes a world-space noise report and forwards it to whatever noise service is registered in
 * ModuleCapabilityRegistry under a fixed id. Report drops events with an empty kind, returns false
 * when no service is registered, and turns a throwing service into a logged false, so the caller
 * only ever gets a bool back.
 */
using TelleTec.Modules;

namespace TelleTec.Modules.Environment
{
    /// <summary>One noise's position in world space.</summary>
    public readonly struct NoisePosition
    {
        /// <summary>X coordinate.</summary>
        public readonly float X;
        /// <summary>Y coordinate.</summary>
        public readonly float Y;
        /// <summary>Z coordinate.</summary>
        public readonly float Z;

        /// <summary>Construct a noise position.</summary>
        public NoisePosition(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// A report of one environmental noise.
    /// </summary>
    public readonly struct EnvironmentalNoiseEvent
    {
        /// <summary>The sentinel for a noise with no client attached.</summary>
        public const ulong UnknownPlayerClientId = ulong.MaxValue;

        /// <summary>
        /// Null only in a default-constructed struct, where NoiseKind reads as empty and IsValid is
        /// false.
        /// </summary>
        private readonly string _noiseKind;

        /// <summary>What is making the noise, normalized.</summary>
        public string NoiseKind
        {
            get { return _noiseKind ?? string.Empty; }
        }

        /// <summary>Where, in world space.</summary>
        public readonly NoisePosition Position;

        /// <summary>
        /// The client causing this noise, or <see cref="UnknownPlayerClientId"/>.
        /// </summary>
        public readonly ulong CausedByClientId;

        /// <summary>
        /// A reporter-supplied confidence, or a negative value to keep the default.
        /// </summary>
        public readonly float ConfidenceOverride;

        /// <summary>Construct a noise event.</summary>
        public EnvironmentalNoiseEvent(string noiseKind, NoisePosition position,
            ulong causedByClientId = UnknownPlayerClientId, float confidenceOverride = -1f)
        {
            // Kinds pass through ModuleCapabilityRegistry.Normalize. If that yields empty, IsValid
            // is false and Report drops the event.
            _noiseKind = ModuleCapabilityRegistry.Normalize(noiseKind);
            Position = position;
            CausedByClientId = causedByClientId;
            // A negative value means keep the default; the three-float Report overload always
            // passes -1.
            ConfidenceOverride = confidenceOverride;
        }

        /// <summary>True when the noisemaker is known.</summary>
        public bool IsAttributed
        {
            // ulong.MaxValue serves as the unattributed marker, so a real client id of that value
            // would also read as unattributed.
            get { return CausedByClientId != UnknownPlayerClientId; }
        }

        /// <summary>False when the kind is empty; the service ignores it.</summary>
        public bool IsValid
        {
            get { return NoiseKind.Length > 0; }
        }
    }

    /// <summary>
    /// Reports environmental noise to the registered noise listener service, if any.
    /// With no listener, Report is a no-op that returns false.
    /// </summary>
    public static class EnvironmentalNoise
    {
        /// <summary>Report a noise. No-ops with no listener installed.</summary>
        public static bool Report(EnvironmentalNoiseEvent noise)
        {
            // Checked before the registry lookup, so an invalid event returns false even with a
            // listener installed.
            if (!noise.IsValid)
            {
                return false;
            }

            IEnvironmentalNoiseService service;
            // Looked up on every call, so a service registered or replaced later is used by the
            // next report.
            if (!ModuleCapabilityRegistry.TryGet("zenririx.environment.noise", out service))
            {
                return false;
            }

            try
            {
                // On success, the result comes only from the service's own return value.
                return service.Report(noise);
            }
            catch (System.Exception ex)
            {
                // A listener's bug must not throw into whoever made the noise.
                ModuleDiagnostics.WarnOnce("noise.report",
                    "[Noise] Listener threw on '" + noise.NoiseKind + "': " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>Report a noise, taking the position as three floats. No-ops
        /// with no listener installed.</summary>
        public static bool Report(string noiseKind, float x, float y, float z,
            ulong causedByClientId = EnvironmentalNoiseEvent.UnknownPlayerClientId)
        {
            // Builds the event with the default confidence, so kind normalization and the validity
            // check run in the main overload.
            return Report(new EnvironmentalNoiseEvent(
                noiseKind, new NoisePosition(x, y, z), causedByClientId, -1f));
        }

        /// <summary>True when a noise listener is installed.</summary>
        public static bool HasListener
        {
            // Checks the same capability id that Report looks up.
            get { return ModuleCapabilityRegistry.IsAvailable("zenririx.environment.noise"); }
        }
    }
}
