/*
 * A small JSON object model with a reader and a writer. JsonParser.ParseString walks the text
 * once, passing one position index by reference through recursive ReadValue and ReadString calls
 * and building objects, arrays, strings, numbers and the three shared literals. SaveString walks
 * such a tree back into compact text. JsonObject keeps members in insertion order and has
 * converters that read a member as text or as an int.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace quameVik.CoreCefSharp.Json
{
    /// <summary>
    /// Has no members, so the writer and the converters tell node kinds apart by type tests.
    /// </summary>
    public abstract class JsonNode
    {
    }

    public sealed class JsonString : JsonNode
    {
        public JsonString(string value) { Value = value; }

        public string Value { get; }
    }

    public sealed class JsonNumber : JsonNode
    {
        public JsonNumber(double value) { Value = value; }

        public double Value { get; }
    }

    /// <summary>
    /// true, false or null.
    /// </summary>
    public sealed class JsonLiteral : JsonNode
    {
        /// <summary>
        /// The constructor is private, so only these three instances exist and a reference test
        /// such as l == JsonLiteral.Null is exact.
        /// </summary>
        public static readonly JsonLiteral True = new JsonLiteral("true");
        public static readonly JsonLiteral False = new JsonLiteral("false");
        public static readonly JsonLiteral Null = new JsonLiteral("null");

        private JsonLiteral(string text) { Text = text; }

        public string Text { get; }
    }

    public sealed class JsonArray : JsonNode, IEnumerable<JsonNode>
    {
        private readonly List<JsonNode> _items = new List<JsonNode>();

        public void Add(JsonNode item) => _items.Add(item);

        public IEnumerator<JsonNode> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// An object whose members keep the order they were added in.
    /// </summary>
    public sealed class JsonObject : JsonNode, IEnumerable<KeyValuePair<string, JsonNode>>
    {
        private readonly List<KeyValuePair<string, JsonNode>> _members = new List<KeyValuePair<string, JsonNode>>();

        public void Add(string key, JsonNode value)
        {
            // Removing the key first makes the last Add win and moves the key to the end: adding
            // a, b, then a again gives the order b, a.
            _members.RemoveAll(member => member.Key == key);
            // A null value is stored as the Null literal, so a key that is present never holds a
            // null node.
            _members.Add(new KeyValuePair<string, JsonNode>(key, value ?? JsonLiteral.Null));
        }

        public void Add(string key, string value) => Add(key, value == null ? (JsonNode)JsonLiteral.Null : new JsonString(value));

        public void Add(string key, int value) => Add(key, new JsonNumber(value));

        /// <summary>
        /// For a missing key Find returns a default pair whose Value is null; a key holding JSON
        /// null gives JsonLiteral.Null instead.
        /// </summary>
        public JsonNode this[string key] => _members.Find(member => member.Key == key).Value;

        /// <summary>
        /// The member as text: a string's value, a number or literal as written; null when missing.
        /// </summary>
        public string ConvertJsonString(string key)
        {
            switch (this[key])
            {
                case JsonString s: return s.Value;
                case JsonNumber n: return n.Value.ToString(CultureInfo.InvariantCulture);
                // JSON null gives null, the same as a missing member, while true and false give
                // their text.
                case JsonLiteral l: return l == JsonLiteral.Null ? null : l.Text;
                default: return null;
            }
        }

        /// <summary>
        /// The member as a whole number (a fraction is cut off, a numeric string is read); 0 and false
        /// when it is missing or not a number.
        /// </summary>
        public bool ConvertJsonValue(string key, out int value)
        {
            value = 0;
            switch (this[key])
            {
                case JsonNumber n:
                    // The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
                    value = (int)n.Value;
                    return true;
                // A numeric string is read with invariant culture, so "1e2" gives 100.
                case JsonString s when double.TryParse(s.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d):
                    value = (int)d;
                    return true;
                default:
                    return false;
            }
        }

        public bool ConvertJsonValue(string key, out JsonArray value)
        {
            value = this[key] as JsonArray;
            return value != null;
        }

        public IEnumerator<KeyValuePair<string, JsonNode>> GetEnumerator() => _members.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class JsonParser
    {
        /// <summary>
        /// Reads a JSON text. Answers the object it holds, or null when the text is empty or holds no
        /// object; a malformed text throws FormatException.
        /// </summary>
        public static JsonObject ParseString(string text)
        {
            // Empty or whitespace-only text gives null rather than an exception.
            if (string.IsNullOrWhiteSpace(text))
                return null;
            int pos = 0;
            var node = ReadValue(text, ref pos);
            // Only whitespace may follow the single top-level value: for "{} x", pos is 3 after
            // the skip, not 4, so the x raises the error.
            SkipSpace(text, ref pos);
            if (pos != text.Length)
                throw Error(text, pos);
            // A valid text whose top level is an array or a scalar, such as "[1]", also gives
            // null.
            return node as JsonObject;
        }

        /// <summary>
        /// Writes the node as compact JSON; whole numbers are written without a fraction.
        /// </summary>
        public static string SaveString(JsonNode node)
        {
            var builder = new StringBuilder();
            Write(node, builder);
            return builder.ToString();
        }

        private static void Write(JsonNode node, StringBuilder builder)
        {
            switch (node)
            {
                case JsonObject obj:
                    builder.Append('{');
                    bool first = true;
                    foreach (var member in obj)
                    {
                        if (!first) builder.Append(',');
                        first = false;
                        WriteString(member.Key, builder);
                        builder.Append(':');
                        Write(member.Value, builder);
                    }
                    builder.Append('}');
                    break;
                case JsonArray array:
                    builder.Append('[');
                    bool firstItem = true;
                    foreach (var item in array)
                    {
                        if (!firstItem) builder.Append(',');
                        firstItem = false;
                        Write(item, builder);
                    }
                    builder.Append(']');
                    break;
                case JsonString s:
                    WriteString(s.Value, builder);
                    break;
                case JsonNumber n:
                    // "R" writes text that reads back to the same double, so 3.0 is written as 3
                    // and 0.1 as 0.1.
                    builder.Append(n.Value.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case JsonLiteral l:
                    builder.Append(l.Text);
                    break;
                // A null node, or any JsonNode subclass not matched above, is written as null.
                default:
                    builder.Append("null");
                    break;
            }
        }

        private static void WriteString(string value, StringBuilder builder)
        {
            builder.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    default:
                        if (c < ' ') builder.Append("\\u").Append(((int)c).ToString("x4"));
                        else builder.Append(c);
                        break;
                }
            }
            builder.Append('"');
        }

        private static FormatException Error(string text, int pos) =>
            new FormatException($"Malformed JSON at position {pos}: {text}");

        private static void SkipSpace(string text, ref int pos)
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }

        /// <summary>
        /// Skips whitespace, reads one value starting at pos and leaves pos just past it; objects
        /// and arrays call back into it for each member or item.
        /// </summary>
        private static JsonNode ReadValue(string text, ref int pos)
        {
            SkipSpace(text, ref pos);
            if (pos >= text.Length)
                throw Error(text, pos);
            switch (text[pos])
            {
                case '{':
                    var obj = new JsonObject();
                    pos++;
                    SkipSpace(text, ref pos);
                    // An empty object returns at once; otherwise each pass expects a quoted key, a
                    // colon, a value, and then a comma or a closing brace.
                    if (pos < text.Length && text[pos] == '}') { pos++; return obj; }
                    while (true)
                    {
                        SkipSpace(text, ref pos);
                        if (pos >= text.Length || text[pos] != '"') throw Error(text, pos);
                        string key = ReadString(text, ref pos);
                        SkipSpace(text, ref pos);
                        // The pos++ inside the test moves past the character even when it is not a
                        // colon, so the error points one past that character.
                        if (pos >= text.Length || text[pos++] != ':') throw Error(text, pos);
                        obj.Add(key, ReadValue(text, ref pos));
                        SkipSpace(text, ref pos);
                        if (pos >= text.Length) throw Error(text, pos);
                        // After a comma the loop goes back to expect a key, so a trailing comma as
                        // in {"a":1,} fails because the brace is not a quote.
                        if (text[pos] == ',') { pos++; continue; }
                        if (text[pos++] == '}') return obj;
                        throw Error(text, pos - 1);
                    }
                case '[':
                    var array = new JsonArray();
                    pos++;
                    SkipSpace(text, ref pos);
                    if (pos < text.Length && text[pos] == ']') { pos++; return array; }
                    while (true)
                    {
                        array.Add(ReadValue(text, ref pos));
                        SkipSpace(text, ref pos);
                        if (pos >= text.Length) throw Error(text, pos);
                        if (text[pos] == ',') { pos++; continue; }
                        // A trailing comma in an array, as in [1,], fails inside ReadValue,
                        // because the bracket is neither a literal nor a number.
                        if (text[pos++] == ']') return array;
                        throw Error(text, pos - 1);
                    }
                case '"':
                    return new JsonString(ReadString(text, ref pos));
                default:
                    // Literals match by prefix only: "trueish" reads true, and the caller then
                    // fails on the leftover "ish".
                    foreach (var literal in new[] { JsonLiteral.True, JsonLiteral.False, JsonLiteral.Null })
                        if (string.CompareOrdinal(text, pos, literal.Text, 0, literal.Text.Length) == 0)
                        {
                            pos += literal.Text.Length;
                            return literal;
                        }
                    // The next loop takes any run of sign, digit, dot and exponent characters and
                    // leaves the check to double.TryParse, so "1-2" is scanned whole and rejected,
                    // while "01" and "+1" are accepted.
                    int start = pos;
                    while (pos < text.Length && "+-0123456789.eE".IndexOf(text[pos]) >= 0) pos++;
                    if (double.TryParse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                        return new JsonNumber(number);
                    // The error points at the value's first character; an unexpected letter gives
                    // an empty run and also ends here.
                    throw Error(text, start);
            }
        }

        /// <summary>
        /// Expects pos on the opening quote and returns with pos just past the closing quote.
        /// </summary>
        private static string ReadString(string text, ref int pos)
        {
            var builder = new StringBuilder();
            pos++;
            while (pos < text.Length)
            {
                char c = text[pos++];
                if (c == '"')
                    return builder.ToString();
                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }
                if (pos >= text.Length) break;
                char e = text[pos++];
                switch (e)
                {
                    case '"': case '\\': case '/': builder.Append(e); break;
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'u':
                        if (pos + 4 > text.Length || !int.TryParse(text.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                            throw Error(text, pos);
                        builder.Append((char)code);
                        pos += 4;
                        break;
                    default:
                        // The error points at the character after the backslash.
                        throw Error(text, pos - 1);
                }
            }
            // Reached when the text ends before a closing quote, including right after a final
            // backslash.
            throw Error(text, pos);
        }
    }
}
