/*
 * Describes settings rows as fixed descriptions plus callbacks, and each constructor rejects bad
 * input with an exception, so every row that exists has passed its checks. The base class checks
 * the id and label and resolves the description text. Each subclass adds its own bounds and
 * default, a required read and commit callback, and an optional preview callback of its own value
 * type. Kind tells a consumer which subclass it holds.
 */
using System;
using System.Collections.Generic;
using TelleTec.Modules;

namespace TelviVia.Experience.UITheme
{
    // Provider-owned description text. The built-in subclasses own their
    // control-specific bounds and defaults.
    public abstract class HudSettingsControl
    {
        readonly string _description;

        /// <summary>
        /// Blank means null, empty or whitespace only; both checks run before any subclass check,
        /// so a blank id is reported even when the subclass arguments are also bad.
        /// </summary>
        protected HudSettingsControl(string id, string label, string description)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("A setting id must not be blank.", nameof(id));
            if (string.IsNullOrWhiteSpace(label))
                throw new ArgumentException("A setting label must not be blank.", nameof(label));

            Id = id;
            Label = label;
            // A null description is stored as an empty string, so the fallback below is never
            // null.
            _description = description ?? string.Empty;
        }

        public string Id { get; }
        public string Label { get; }
        public string Description
        {
            get
            {
                var source = DescriptionSource;
                if (source == null) return _description;
                try { return source() ?? _description; }
                catch (Exception e)
                {
                    // The warning key is built from the row id, and only the exception's type name
                    // goes into the message; the row then shows the fixed text.
                    ModuleDiagnostics.WarnOnce("settings.description." + Id, "Settings row '" + Id + "': its description source threw " + e.GetType().Name + "; showing the fixed description.");
                    return _description;
                }
            }
        }

        // Evaluated on every read of Description, never cached, so a dynamic
        // row describes its current state. A source that throws or returns
        // null falls back to the fixed description.
        public Func<string> DescriptionSource { get; set; }
        public IReadOnlyList<HudTheme> VisibleForThemes { get; set; }
        public abstract HudSettingsControlKind Kind { get; }
        public bool YieldsToImmersive { get; set; }
    }

    public sealed class HudSettingsToggle : HudSettingsControl
    {
        public HudSettingsToggle(
            string id,
            string label,
            string description,
            bool defaultValue,
            Func<bool> read,
            Action<bool> commit,
            Action<bool> preview = null)
            : base(id, label, description)
        {
            // A toggle adds no bounds: any default is accepted, and only read and commit are
            // required.
            DefaultValue = defaultValue;
            Read = read ?? throw new ArgumentNullException(nameof(read));
            Commit = commit ?? throw new ArgumentNullException(nameof(commit));
            Preview = preview;
        }

        public override HudSettingsControlKind Kind => HudSettingsControlKind.Toggle;
        public bool DefaultValue { get; }
        public Func<bool> Read { get; }
        public Action<bool> Commit { get; }
        public Action<bool> Preview { get; }
    }

    public sealed class HudSettingsSlider : HudSettingsControl
    {
        public HudSettingsSlider(
            string id,
            string label,
            string description,
            float min,
            float max,
            float step,
            float defaultValue,
            Func<float> read,
            Action<float> commit,
            Action<float> preview = null)
            : base(id, label, description)
        {
            // Checks run in order: finiteness, then range, then step, then default, then
            // callbacks, and the first failure throws.
            RequireFinite(min, nameof(min));
            RequireFinite(max, nameof(max));
            RequireFinite(step, nameof(step));
            RequireFinite(defaultValue, nameof(defaultValue));
            // Equal bounds are rejected, so every slider has a non-empty range; the error names
            // max.
            if (min >= max)
                throw new ArgumentException("Minimum must be less than maximum.", nameof(max));
            // A step of zero passes; only negative steps are rejected.
            if (step < 0f)
                throw new ArgumentOutOfRangeException(nameof(step));
            // The default is checked inclusively: with min 0 and max 1, a default of 1 is accepted
            // and 1.5 throws.
            if (defaultValue < min || defaultValue > max)
                throw new ArgumentOutOfRangeException(nameof(defaultValue));

            Min = min;
            Max = max;
            Step = step;
            DefaultValue = defaultValue;
            Read = read ?? throw new ArgumentNullException(nameof(read));
            Commit = commit ?? throw new ArgumentNullException(nameof(commit));
            Preview = preview;
        }

        public override HudSettingsControlKind Kind => HudSettingsControlKind.Slider;
        public float Min { get; }
        public float Max { get; }
        public float Step { get; }
        public float DefaultValue { get; }
        public Func<float> Read { get; }
        public Action<float> Commit { get; }
        public Action<float> Preview { get; }

        static void RequireFinite(float value, string parameterName)
        {
            // NaN is rejected here because it would slip past the range comparisons that follow,
            // which are all false for NaN.
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new ArgumentOutOfRangeException(parameterName, "Slider values must be finite.");
        }
    }

    // A choice-list row. It needs at least one non-blank option, and the
    // default index must name one of them.
    public sealed class HudSettingsDropdown : HudSettingsControl
    {
        public HudSettingsDropdown(
            string id,
            string label,
            string description,
            IReadOnlyList<string> options,
            int defaultIndex,
            Func<int> read,
            Action<int> commit,
            Action<int> preview = null)
            : base(id, label, description)
        {
            // Options is checked for null first, then for emptiness, then entry by entry; the
            // first blank entry stops the scan.
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (options.Count == 0)
                throw new ArgumentException("A dropdown needs at least one option.", nameof(options));
            for (int i = 0; i < options.Count; i++)
                if (string.IsNullOrWhiteSpace(options[i]))
                    throw new ArgumentException("Dropdown options must not be blank.", nameof(options));
            // The index must fall in 0 to Count - 1: with three options, 2 passes and 3 throws.
            if (defaultIndex < 0 || defaultIndex >= options.Count)
                throw new ArgumentOutOfRangeException(nameof(defaultIndex));

            // The list instance passed in is kept as is; the checks above ran only at
            // construction.
            Options = options;
            DefaultIndex = defaultIndex;
            Read = read ?? throw new ArgumentNullException(nameof(read));
            Commit = commit ?? throw new ArgumentNullException(nameof(commit));
            Preview = preview;
        }

        public override HudSettingsControlKind Kind => HudSettingsControlKind.Dropdown;
        public IReadOnlyList<string> Options { get; }
        public int DefaultIndex { get; }
        public Func<int> Read { get; }
        public Action<int> Commit { get; }
        public Action<int> Preview { get; }
    }
}
