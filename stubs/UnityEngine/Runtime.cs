// Stand-in for UnityEngine's runtime services: Debug, Time, Application, Random, JsonUtility and the inspector attributes.
using System;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    /// <summary>Time moves only when the host advances it, one frame per Advance.</summary>
    public static partial class Time
    {
        /// <summary>
        /// Settable here so the host can drive the clock; in Unity time, deltaTime, frameCount and
        /// the other clocks are read-only and only timeScale can be assigned.
        /// </summary>
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static int frameCount { get; set; }
        public static float timeScale { get; set; } = 1f;

        /// <summary>Host side: one frame of <paramref name="seconds"/> passes.</summary>
        public static void Advance(float seconds)
        {
            time += seconds * timeScale;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
            deltaTime = seconds * timeScale;
            unscaledDeltaTime = seconds;
            frameCount++;
            // The engine's frame: Start once before a behaviour's first frame, then Update, then
            // LateUpdate, on every active and enabled behaviour.
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour.isActiveAndEnabled && !behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Invoke("Start");
                }
            }

            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    if (behaviour.isActiveAndEnabled)
                    {
                        behaviour.Invoke(message);
                    }
                }
            }
        }
    }

    public static partial class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static string version => "0";
        public static string persistentDataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "persistent");
        public static string dataPath => AppContext.BaseDirectory;
    }

    public static partial class Random
    {
        private static System.Random _rng = new System.Random();

        public static void InitState(int seed) => _rng = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, so value and the float Range never reach their upper bound,
        /// while Unity's versions include it.
        /// </summary>
        public static float value => (float)_rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
    }

    /// <summary>Serializes public fields (and [SerializeField] ones are not needed by callers) as JSON.</summary>
    public static partial class JsonUtility
    {
        /// <summary>
        /// System.Text.Json also writes public properties and skips private fields even when they
        /// carry SerializeField, whereas Unity's JsonUtility writes public and SerializeField
        /// fields but no properties.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj) => obj == null ? string.Empty : JsonSerializer.Serialize(obj, obj.GetType(), Options);

        public static string ToJson(object obj, bool prettyPrint) => obj == null ? string.Empty : JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions(Options) { WriteIndented = prettyPrint });

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }
}

namespace UnityEngine
{
    /// <summary>Marks a static method the engine runs once when the game loads.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }
}
