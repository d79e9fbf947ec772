/*
 * Keeps a static, registration-ordered list of owner type and method name targets with no
 * duplicates. Register hands each method name to RegisterOne, which checks the input, rejects
 * pairs already seen, appends the target and then raises TargetRegistered with it. ResetForTests
 * empties both collections and drops every subscriber, so a test starts with an empty list and no
 * observers.
 */
namespace TelleTec.Diagnostics
{
    public readonly struct InputWatchdogWriterTarget
    {
        public readonly System.Type Owner;
        public readonly string MethodName;
        public readonly string FeatureLabel;

        public InputWatchdogWriterTarget(System.Type owner, string methodName, string featureLabel)
        {
            Owner = owner;
            MethodName = methodName;
            FeatureLabel = featureLabel;
        }
    }

    // Records the (type, method) pairs that count as input watchdog writers. This registry stores
    // no writer instance or game reference. Observers of TargetRegistered are told about each new
    // target once; exact duplicates are ignored.
    public static class InputWatchdogWriterRegistry
    {
        // The list keeps registration order; the seen-set rejects duplicate owner/method pairs.
        private static readonly System.Collections.Generic.List<InputWatchdogWriterTarget> _targets =
            new System.Collections.Generic.List<InputWatchdogWriterTarget>();
        /// <summary>
        /// Keys have the form FullName::method and are compared ordinally, so "Write" and "write"
        /// on the same type are two separate targets.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _seen =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        public static event System.Action<InputWatchdogWriterTarget> TargetRegistered;
        public static System.Collections.Generic.IReadOnlyList<InputWatchdogWriterTarget> Targets => _targets;

        private static bool RegisterOne(System.Type owner, string methodName, string featureLabel)
        {
            if (owner is null || string.IsNullOrWhiteSpace(methodName)) return false;
            string key = owner.FullName + "::" + methodName;
            // For example, type Foo.Bar with method "Write" gives the key "Foo.Bar::Write";
            // registering it again returns false, adds nothing and raises no event.
            if (!_seen.Add(key)) return false;
            var target = new InputWatchdogWriterTarget(owner, methodName, featureLabel);
            _targets.Add(target);
            // The event is read once into a local, so the null check and the call use the same
            // invocation list.
            var observer = TargetRegistered;
            if (observer is null) return true;
            // The target is already stored before observers run, so an exception from an observer
            // is swallowed and the registration still counts; observers after the one that threw
            // are not called for this target.
            try { observer(target); } catch { }
            return true;
        }

        /// <summary>
        /// Returns only the number of newly added targets. For example, names ("Write", "Write", "
        /// ") add one. A repeated pair keeps the feature label from its first registration.
        /// </summary>
        public static int Register(System.Type owner, string featureLabel, params string[] methodNames)
        {
            if (owner is null || methodNames is null) return 0;
            int added = 0;
            for (int i = 0; i < methodNames.Length; i++)
                if (RegisterOne(owner, methodNames[i], featureLabel)) added++;
            return added;
        }

        public static void ResetForTests()
        {
            _targets.Clear();
            _seen.Clear();
            // Setting the event field to null inside the class removes all subscribers at once.
            TargetRegistered = null;
        }
    }
}
