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
using UnityEngine;

namespace TelviVia.Core
{
    /// <summary>
    /// An object keeps its members in a list of pairs rather than a dictionary, so members are
    /// written back in the order they were first set, and each lookup scans the members one by one.
    /// </summary>
    internal sealed class ZENRIRIXJsonObject : ZENRIRIXJsonValue
    {
        private readonly List<KeyValuePair<string, ZENRIRIXJsonValue>> _members = new List<KeyValuePair<string, ZENRIRIXJsonValue>>();

        internal void Set(string key, ZENRIRIXJsonValue value)
        {
            // Keys match by ordinal string equality, and a replaced key keeps its first position:
            // setting a, then b, then a again leaves the order a, b, with a holding the newer
            // value.
            int index = _members.FindIndex(member => member.Key == key);
            if (index >= 0) _members[index] = new KeyValuePair<string, ZENRIRIXJsonValue>(key, value);
            else _members.Add(new KeyValuePair<string, ZENRIRIXJsonValue>(key, value));
        }

        /// <summary>
        /// List.Find returns a default pair when no key matches, and that pair's Value is null, so
        /// a missing key reads as null and every typed read below then falls back.
        /// </summary>
        internal ZENRIRIXJsonValue Get(string key) => _members.Find(member => member.Key == key).Value;

        // Typed reads give the fallback when the key is missing or holds another kind of value.
        internal string GetString(string key, string fallback) => Get(key) is ZENRIRIXJsonString text ? text.Value : fallback;
        internal double GetNumber(string key, double fallback) => Get(key) is ZENRIRIXJsonNumber number ? number.Value : fallback;
        /// <summary>
        /// The cast truncates toward zero, so 2.9 reads as 2 and -2.9 as -2; an int fallback passes
        /// through the double and back unchanged.
        /// </summary>
        internal int GetInt(string key, int fallback) => (int)GetNumber(key, fallback);
        /// <summary>
        /// The stored double is narrowed to float, so digits beyond float precision are dropped.
        /// </summary>
        internal float GetFloat(string key, float fallback) => (float)GetNumber(key, fallback);
        /// <summary>
        /// Only a JSON true or false counts; a number 1 or the string "true" gives the fallback.
        /// </summary>
        internal bool GetBool(string key, bool fallback) => Get(key) is ZENRIRIXJsonBool flag ? flag.Value : fallback;
        /// <summary>
        /// Null when the key is missing or holds another kind, so callers check for null, as
        /// GetStringList does.
        /// </summary>
        internal ZENRIRIXJsonArray GetArray(string key) => Get(key) as ZENRIRIXJsonArray;

        /// <summary>A vector is written as an object with x, y and z; missing parts read as zero.</summary>
        internal Vector3 GetVector3(string key) => Get(key) is ZENRIRIXJsonObject v
            ? new Vector3(v.GetFloat("x", 0f), v.GetFloat("y", 0f), v.GetFloat("z", 0f))
            : Vector3.zero;

        /// <summary>The array's strings, skipping its other values; empty when the key is missing.</summary>
        internal List<string> GetStringList(string key)
        {
            var list = new List<string>();
            ZENRIRIXJsonArray array = GetArray(key);
            // The null check sits in the loop condition, so a missing or non-array key ends the
            // loop at once and returns an empty list; ["a", 1, "b"] gives a and b.
            for (int i = 0; array != null && i < array.Count; i++)
                if (array[i] is ZENRIRIXJsonString text) list.Add(text.Value);
            return list;
        }

        /// <summary>
        /// A null string is stored as JSON null, so GetString on that key later returns its
        /// fallback rather than null.
        /// </summary>
        internal void SetString(string key, string value) => Set(key, value == null ? new ZENRIRIXJsonNull() : new ZENRIRIXJsonString(value));
        internal void SetInt(string key, int value) => Set(key, new ZENRIRIXJsonNumber(value));
        /// <summary>
        /// The float is widened to a double and written with round-trip formatting, so 0.1f appears
        /// as 0.10000000149011612; GetFloat narrows it back to the same float.
        /// </summary>
        internal void SetFloat(string key, float value) => Set(key, new ZENRIRIXJsonNumber(value));
        internal void SetBool(string key, bool value) => Set(key, new ZENRIRIXJsonBool(value));

        internal void SetVector3(string key, Vector3 value)
        {
            var v = new ZENRIRIXJsonObject();
            v.SetFloat("x", value.x);
            v.SetFloat("y", value.y);
            v.SetFloat("z", value.z);
            Set(key, v);
        }

        /// <summary>
        /// Any earlier value under the key, of any kind, is replaced by a fresh empty array, which
        /// is returned for the caller to fill.
        /// </summary>
        internal ZENRIRIXJsonArray SetArray(string key)
        {
            var array = new ZENRIRIXJsonArray();
            Set(key, array);
            return array;
        }

        internal void SetStringList(string key, IEnumerable<string> values)
        {
            ZENRIRIXJsonArray array = SetArray(key);
            // A null sequence writes an empty array instead of throwing.
            foreach (string value in values ?? Array.Empty<string>())
                array.Add(new ZENRIRIXJsonString(value));
        }

        internal override void WriteTo(StringBuilder builder, bool prettyPrint, int depth)
        {
            ZENRIRIXJsonContainer.Write(builder, prettyPrint, depth, '{', '}', _members.Count, i =>
            {
                ZENRIRIXJson.WriteEscapedString(builder, _members[i].Key);
                builder.Append(prettyPrint ? ": " : ":");
                // The value is written one level deeper than the object, so a nested container's
                // own items indent one step further.
                _members[i].Value.WriteTo(builder, prettyPrint, depth + 1);
            });
        }
    }

    internal sealed class ZENRIRIXJsonArray : ZENRIRIXJsonValue
    {
        private readonly List<ZENRIRIXJsonValue> _items = new List<ZENRIRIXJsonValue>();

        internal void Add(ZENRIRIXJsonValue value) => _items.Add(value);

        internal int Count => _items.Count;

        internal ZENRIRIXJsonValue this[int index] => _items[index];

        /// <summary>
        /// Gives null when the item is not an object, but the index must still be in range or the
        /// list throws.
        /// </summary>
        internal ZENRIRIXJsonObject GetObject(int index) => _items[index] as ZENRIRIXJsonObject;

        internal ZENRIRIXJsonObject AddObject()
        {
            var item = new ZENRIRIXJsonObject();
            Add(item);
            return item;
        }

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
        /// <summary>
        /// Trace with pretty printing at depth 0 and two items: the open bracket, a newline, indent
        /// 1, item 0, a comma, a newline, indent 1, item 1, a newline, indent 0, then the close
        /// bracket; without pretty printing it is just {a,b}.
        /// </summary>
        internal static void Write(StringBuilder builder, bool prettyPrint, int depth, char open, char close, int count, Action<int> writeItem)
        {
            builder.Append(open);
            for (int i = 0; i < count; i++)
            {
                // The comma goes straight after the previous item, before the next item's newline,
                // so no line starts with a comma.
                if (i > 0) builder.Append(',');
                if (prettyPrint) builder.Append('\n');
                ZENRIRIXJson.AppendIndent(builder, prettyPrint, depth + 1);
                writeItem(i);
            }

            // An empty container takes no newline and writes as {} or [] even when pretty
            // printing.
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
            // JSON has no form for NaN or infinity, so those write as 0; "R" with the invariant
            // culture keeps a dot as the decimal point and enough digits to read back the same
            // double.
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
            // Parse throws a JsonException on malformed text, and with default options also on
            // comments, trailing commas or nesting deeper than 64.
            using (JsonDocument document = JsonDocument.Parse(_text))
            {
                // Convert copies every value into the model before the using block disposes the
                // document, so the returned tree does not rely on the document's memory.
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
                    // JsonDocument keeps duplicate property names and Set replaces them, so
                    // {"a":1,"b":2,"a":3} reads as a = 3 then b = 2, with the last value in the
                    // first position.
                    foreach (JsonProperty property in element.EnumerateObject()) obj.Set(property.Name, Convert(property.Value));
                    return obj;
                case JsonValueKind.Array:
                    var array = new ZENRIRIXJsonArray();
                    foreach (JsonElement item in element.EnumerateArray()) array.Add(Convert(item));
                    return array;
                case JsonValueKind.String:
                    return new ZENRIRIXJsonString(element.GetString());
                case JsonValueKind.Number:
                    // Every number becomes a double, so integers above 2^53 lose precision:
                    // 9007199254740993 reads as 9007199254740992.
                    return new ZENRIRIXJsonNumber(element.GetDouble());
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return new ZENRIRIXJsonBool(element.GetBoolean());
                // A JSON null reaches this default branch.
                default:
                    return new ZENRIRIXJsonNull();
            }
        }
    }
}
