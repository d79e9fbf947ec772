/*
 * Describes settings rows as objects: an abstract base holds an id, label, description and the
 * kind, and three subclasses add a default plus read, commit and optional preview callbacks. Each
 * constructor throws on blank text, missing callbacks or out-of-range defaults, so a built control
 * already satisfies its own ranges. VisibleForThemes is the only member with a setter and is not
 * checked here.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.UITheme
{
    // A settings row, fully specified at construction.
    public enum HudSettingsControlKind
    {
        Dropdown,
        Toggle,
        Slider
    }

    public abstract class HudSettingsControl
    {
        /// <summary>
        /// Whitespace-only ids and labels are rejected like empty ones.
        /// </summary>
        protected HudSettingsControl(string id, string label, string description)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("A setting id must not be blank.", nameof(id));
            }
            if (string.IsNullOrWhiteSpace(label))
            {
                throw new ArgumentException("A setting label must not be blank.", nameof(label));
            }
            Id = id;
            Label = label;
            // A null description becomes empty, so Description is never null.
            Description = description ?? string.Empty;
        }

        public string Id { get; }
        public string Label { get; }
        public string Description { get; }
        public abstract HudSettingsControlKind Kind { get; }

        /// <summary>
        /// May stay null; nothing in these classes reads or validates it.
        /// </summary>
        public IReadOnlyList<HudTheme> VisibleForThemes { get; set; }
    }

    public sealed class HudSettingsToggle : HudSettingsControl
    {
        public HudSettingsToggle(string id, string label, string description, bool defaultValue,
            Func<bool> read, Action<bool> commit, Action<bool> preview = null)
            : base(id, label, description)
        {
            DefaultValue = defaultValue;
            // Read and commit are required; preview may be null, so callers must check before
            // invoking it.
            Read = read ?? throw new ArgumentNullException(nameof(read));
            Commit = commit ?? throw new ArgumentNullException(nameof(commit));
            Preview = preview;
        }

        public override HudSettingsControlKind Kind
        {
            get { return HudSettingsControlKind.Toggle; }
        }

        public bool DefaultValue { get; }
        public Func<bool> Read { get; }
        public Action<bool> Commit { get; }

        public Action<bool> Preview { get; }
    }

    public sealed class HudSettingsSlider : HudSettingsControl
    {
        public HudSettingsSlider(string id, string label, string description, float min, float max,
            float step, float defaultValue, Func<float> read, Action<float> commit,
            Action<float> preview = null)
            : base(id, label, description)
        {
            // Finiteness is checked first because comparisons with NaN are false, so a NaN min or
            // default would otherwise pass the range checks below.
            RequireFinite(min, nameof(min));
            RequireFinite(max, nameof(max));
            RequireFinite(step, nameof(step));
            RequireFinite(defaultValue, nameof(defaultValue));
            if (min >= max)
            {
                throw new ArgumentException("Minimum must be less than maximum.", nameof(max));
            }
            // A step of zero is accepted; only negative steps are rejected.
            if (step < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(step));
            }
            // Bounds are inclusive: with min 0 and max 1, defaults of 0 and 1 are both accepted.
            if (defaultValue < min || defaultValue > max)
            {
                throw new ArgumentOutOfRangeException(nameof(defaultValue));
            }
            Min = min;
            Max = max;
            Step = step;
            DefaultValue = defaultValue;
            Read = read ?? throw new ArgumentNullException(nameof(read));
            Commit = commit ?? throw new ArgumentNullException(nameof(commit));
            Preview = preview;
        }

        public override HudSettingsControlKind Kind
        {
            get { return HudSettingsControlKind.Slider; }
        }

        public float Min { get; }
        public float Max { get; }
        public float Step { get; }
        public float DefaultValue { get; }
        public Func<float> Read { get; }
        public Action<float> Commit { get; }

        public Action<float> Preview { get; }

        private static void RequireFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, "Slider values must be finite.");
            }
        }
    }

    public sealed class HudSettingsDropdown : HudSettingsControl
    {
        public HudSettingsDropdown(string id, string label, string description,
            IReadOnlyList<string> options, int defaultIndex,
            Func<int> read, Action<int> commit, Action<int> preview = null)
            : base(id, label, description)
        {
            // Checked in order: null list, empty list, then blank entries.
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            if (options.Count == 0)
            {
                throw new ArgumentException("A dropdown needs at least one option.", nameof(options));
            }
            for (int i = 0; i < options.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(options[i]))
                {
                    throw new ArgumentException("Dropdown options must not be blank.", nameof(options));
                }
            }
            // Must index an existing option: with three options only 0, 1 and 2 pass.
            if (defaultIndex < 0 || defaultIndex >= options.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(defaultIndex));
            }
            // Stored as given, without a copy made here.
            Options = options;
            DefaultIndex = defaultIndex;
            Read = read ?? throw new ArgumentNullException(nameof(read));
            Commit = commit ?? throw new ArgumentNullException(nameof(commit));
            Preview = preview;
        }

        public override HudSettingsControlKind Kind
        {
            get { return HudSettingsControlKind.Dropdown; }
        }

        public IReadOnlyList<string> Options { get; }
        public int DefaultIndex { get; }
        public Func<int> Read { get; }
        public Action<int> Commit { get; }

        public Action<int> Preview { get; }
    }
}
