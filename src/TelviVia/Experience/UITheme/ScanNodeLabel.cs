/*
 * Holds a scan node's header and subtext with an optional colour hint, and defines value equality
 * over them. Strings compare ordinally, and the colour hint counts only when HasColorHint is set,
 * so two labels without a hint are equal whatever colour they carry.
 */
namespace TelviVia.Experience.UITheme
{
    // A scan node's header and subtext, with an optional colour hint.
    public readonly struct ScanNodeLabel : System.IEquatable<ScanNodeLabel>
    {
        public string Header { get; }
        public string Subtext { get; }
        public bool HasColorHint { get; }
        public UnityEngine.Color ColorHint { get; }

        /// <summary>
        /// Leaves HasColorHint false, so ColorHint is the default colour and Equals and GetHashCode
        /// ignore it.
        /// </summary>
        public ScanNodeLabel(string header, string subtext)
            : this(header, subtext, false, default(UnityEngine.Color))
        {
        }

        public ScanNodeLabel(string header, string subtext, UnityEngine.Color colorHint)
            : this(header, subtext, true, colorHint)
        {
        }

        private ScanNodeLabel(string header, string subtext, bool hasColorHint, UnityEngine.Color colorHint)
        {
            Header = header;
            Subtext = subtext;
            HasColorHint = hasColorHint;
            ColorHint = colorHint;
        }

        public bool Equals(ScanNodeLabel other)
        {
            // A label with a hint never equals one without, even when the colours match, because
            // HasColorHint is compared before the colour.
            return string.Equals(Header, other.Header, System.StringComparison.Ordinal)
                   && string.Equals(Subtext, other.Subtext, System.StringComparison.Ordinal)
                   && HasColorHint == other.HasColorHint
                   && (!HasColorHint || ColorHint.Equals(other.ColorHint));
        }

        public override bool Equals(object obj) => obj is ScanNodeLabel other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // Null strings hash as 0, matching Equals, which treats two null headers as equal.
                var hash = (Header != null ? System.StringComparer.Ordinal.GetHashCode(Header) : 0);
                hash = (hash * 397) ^ (Subtext != null ? System.StringComparer.Ordinal.GetHashCode(Subtext) : 0);
                // Hashing the colour only when there is a hint keeps the hash consistent with
                // Equals, which ignores the colour otherwise.
                hash = (hash * 397) ^ (HasColorHint ? ColorHint.GetHashCode() : 0);
                return hash;
            }
        }

        public static bool operator ==(ScanNodeLabel left, ScanNodeLabel right) => left.Equals(right);
        public static bool operator !=(ScanNodeLabel left, ScanNodeLabel right) => !left.Equals(right);
    }
}
