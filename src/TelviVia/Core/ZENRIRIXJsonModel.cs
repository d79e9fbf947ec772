/*
 * The rest of the ZENRIRIXJson model: objects (keys in document order), arrays, numbers, booleans
 * and null, each writing itself back out, and the reader that builds the model from text. The
 * reader hands the tokenizing to System.Text.Json and converts its tree into this model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TelviVia.Core
{
    internal sealed class ZENRIRIXJsonObject : ZENRIRIXJsonValue
    {
        private readonly List<KeyValuePair<string, ZENRIRIXJsonValue>> _members = new List<KeyValuePair<string, ZENRIRIXJsonValue>>();

        internal void Set(string key, ZENRIRIXJsonValue value)
        {
            int index = _members.FindIndex(member => member.Key == key);
            if (index >= 0) _members[index] = new KeyValuePair<string, ZENRIRIXJsonValue>(key, value);
            else _members.Add(new KeyValuePair<string, ZENRIRIXJsonValue>(key, value));
        }

        internal override void WriteTo(StringBuilder builder, bool prettyPrint, int depth)
        {
            ZENRIRIXJsonContainer.Write(builder, prettyPrint, depth, '{', '}', _members.Count, i =>
            {
                ZENRIRIXJson.WriteEscapedString(builder, _members[i].Key);
                builder.Append(prettyPrint ? ": " : ":");
                _members[i].Value.WriteTo(builder, prettyPrint, depth + 1);
            });
        }
    }

    internal sealed class ZENRIRIXJsonArray : ZENRIRIXJsonValue
    {
        private readonly List<ZENRIRIXJsonValue> _items = new List<ZENRIRIXJsonValue>();

        internal void Add(ZENRIRIXJsonValue value) => _items.Add(value);

        internal override void WriteTo(StringBuilder builder, bool prettyPrint, int depth)
        {
            ZENRIRIXJsonContainer.Write(builder, prettyPrint, depth, '[', ']', _items.Count,
                i => _items[i].WriteTo(builder, prettyPrint, depth + 1));
        }
    }

    /// <summary>
    /// Writes an object's or array's items between its brackets: comma-separated, and with pretty
    /// printing each on its own line one level in, the closing bracket back at the container's level.
    /// </summary>
    internal static class ZENRIRIXJsonContainer
    {
        internal static void Write(StringBuilder builder, bool prettyPrint, int depth, char open, char close, int count, Action<int> writeItem)
        {
            builder.Append(open);
            for (int i = 0; i < count; i++)
            {
                if (i > 0) builder.Append(',');
                if (prettyPrint) builder.Append('\n');
                ZENRIRIXJson.AppendIndent(builder, prettyPrint, depth + 1);
                writeItem(i);
            }

            if (prettyPrint && count > 0)
            {
                builder.Append('\n');
                ZENRIRIXJson.AppendIndent(builder, prettyPrint, depth);
            }

            builder.Append(close);
        }
    }

    internal sealed class ZENRIRIXJsonNumber : ZENRIRIXJsonValue
    {
        internal ZENRIRIXJsonNumber(double value) => Value = value;

        internal double Value { get; }

        internal override void WriteTo(StringBuilder builder, bool prettyPrint, int depth)
        {
            builder.Append(double.IsNaN(Value) || double.IsInfinity(Value) ? "0" : Value.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    internal sealed class ZENRIRIXJsonBool : ZENRIRIXJsonValue
    {
        internal ZENRIRIXJsonBool(bool value) => Value = value;

        internal bool Value { get; }

        internal override void WriteTo(StringBuilder builder, bool prettyPrint, int depth) => builder.Append(Value ? "true" : "false");
    }

    internal sealed class ZENRIRIXJsonNull : ZENRIRIXJsonValue
    {
        internal override void WriteTo(StringBuilder builder, bool prettyPrint, int depth) => builder.Append("null");
    }

    /// <summary>Reads one document; a malformed document throws with the parser's message.</summary>
    internal sealed class ZENRIRIXJsonReader
    {
        private readonly string _text;

        internal ZENRIRIXJsonReader(string text) => _text = text;

        internal ZENRIRIXJsonValue ReadValue()
        {
            using (JsonDocument document = JsonDocument.Parse(_text))
            {
                return Convert(document.RootElement);
            }
        }

        /// <summary>Nothing is left to skip: the whole document was read, trailing whitespace included.</summary>
        internal void SkipTrivia()
        {
        }

        private static ZENRIRIXJsonValue Convert(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new ZENRIRIXJsonObject();
                    foreach (JsonProperty property in element.EnumerateObject()) obj.Set(property.Name, Convert(property.Value));
                    return obj;
                case JsonValueKind.Array:
                    var array = new ZENRIRIXJsonArray();
                    foreach (JsonElement item in element.EnumerateArray()) array.Add(Convert(item));
                    return array;
                case JsonValueKind.String:
                    return new ZENRIRIXJsonString(element.GetString());
                case JsonValueKind.Number:
                    return new ZENRIRIXJsonNumber(element.GetDouble());
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return new ZENRIRIXJsonBool(element.GetBoolean());
                default:
                    return new ZENRIRIXJsonNull();
            }
        }
    }
}
