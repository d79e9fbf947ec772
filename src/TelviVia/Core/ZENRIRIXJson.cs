/*
 * Parses and writes a small JSON model in which a document counts as valid only if its root is an
 * object. TryParse runs a reader over the text and turns any exception it raises into a false
 * result carrying the exception's message. Parse drops that message and returns null. Writing
 * walks the node tree through each value's WriteTo, passing a depth that AppendIndent turns into
 * repeated indents when pretty printing.
 */
using System;
using System.Globalization;
using System.Text;

namespace TelviVia.Core
{
    /// <summary>
    /// The mod family's own JSON model: parse, edit, write.
    ///
    /// It implements only what the settings files need, deliberately: objects, arrays,
    /// strings, numbers, booleans, null.
    /// </summary>
    internal static class ZENRIRIXJson
    {
        /// <summary>
        /// This is one indent level, which AppendIndent repeats depth times, so depth 2 gives eight
        /// spaces.
        /// </summary>
        internal const string Indent = "    ";

        /// <summary>
        /// Serializes <paramref name="root"/>, or returns <c>{}</c> for null.
        /// </summary>
        internal static string Write(ZENRIRIXJsonObject root, bool prettyPrint = true)
        {
            if (root == null) return "{}";
            var builder = new StringBuilder(1024);
            root.WriteTo(builder, prettyPrint, 0);
            return builder.ToString();
        }

        /// <summary>
        /// Parses a document, or returns null. Callers that must log a precise error use
        /// <see cref="TryParse"/>.
        /// </summary>
        internal static ZENRIRIXJsonObject Parse(string text)
        {
            return TryParse(text, out ZENRIRIXJsonObject root, out string error) ? root : null;
        }

        internal static bool TryParse(string text, out ZENRIRIXJsonObject root, out string error)
        {
            root = null;
            error = null;

            if (string.IsNullOrEmpty(text))
            {
                error = "empty document";
                return false;
            }

            try
            {
                var reader = new ZENRIRIXJsonReader(text);
                ZENRIRIXJsonValue value = reader.ReadValue();
                // Trivia after the root value is skipped here, and any exception this raises is
                // reported the same way as a parse error.
                reader.SkipTrivia();
                // A well-formed array or scalar root is still rejected, because only an object
                // root counts as success.
                root = value as ZENRIRIXJsonObject;
                if (root == null)
                {
                    error = "document root is not a JSON object";
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                // Only the exception's message is kept, so the caller does not see the exception
                // type or stack.
                error = exception.Message;
                return false;
            }
        }

        internal static string FormatFloat(float value)
        {
            // NaN and infinities have no JSON number form, so they are written as 0.
            if (float.IsNaN(value) || float.IsInfinity(value)) return "0";
            // Round-trip formatting with the invariant culture always uses a dot and keeps enough
            // digits to parse back the same float, so 0.1f writes "0.1".
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static string FormatInt(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes <paramref name="value"/> as a quoted JSON string with standard escapes.
        /// </summary>
        internal static void WriteEscapedString(StringBuilder builder, string value)
        {
            builder.Append('"');
            // A null value and an empty value both write "" as an empty string literal.
            if (!string.IsNullOrEmpty(value))
            {
                foreach (char c in value)
                {
                    switch (c)
                    {
                        case '"':
                            builder.Append("\\\"");
                            break;
                        case '\\':
                            builder.Append("\\\\");
                            break;
                        case '\b':
                            builder.Append("\\b");
                            break;
                        case '\f':
                            builder.Append("\\f");
                            break;
                        case '\n':
                            builder.Append("\\n");
                            break;
                        case '\r':
                            builder.Append("\\r");
                            break;
                        case '\t':
                            builder.Append("\\t");
                            break;
                        default:
                            if (c < 0x20) builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else builder.Append(c);
                            break;
                    }
                }
            }

            builder.Append('"');
        }

        internal static void AppendIndent(StringBuilder builder, bool prettyPrint, int depth)
        {
            // Compact output adds no indentation at any depth.
            if (!prettyPrint) return;
            for (int i = 0; i < depth; ++i) builder.Append(Indent);
        }
    }

    /// <summary>
    /// A node of the parsed model.
    /// </summary>
    internal abstract class ZENRIRIXJsonValue
    {
        internal abstract void WriteTo(StringBuilder builder, bool prettyPrint, int depth);
    }

    internal sealed class ZENRIRIXJsonString : ZENRIRIXJsonValue
    {
        internal ZENRIRIXJsonString(string value)
        {
            // Null is stored as empty, so this node writes "" and never JSON null.
            Value = value ?? string.Empty;
        }

        internal string Value { get; }

        internal override void WriteTo(StringBuilder builder, bool prettyPrint, int depth)
        {
            ZENRIRIXJson.WriteEscapedString(builder, Value);
        }
    }
}
