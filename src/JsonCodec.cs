using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

/// <summary>
/// JSON text to and from plain values: objects become Dictionary&lt;string, object&gt;, arrays
/// List&lt;object&gt;, integers long, other numbers double; strings, bools and null stay as they are.
/// Serialize also writes the public fields and properties of other objects.
/// </summary>
internal static class JsonCodec {
    /// <summary>
    /// Null text is read as empty and fails with "value expected".
    /// </summary>
    public static object Parse(string text) {
        var reader = new Reader(text ?? string.Empty);
        var value = reader.Value();
        reader.SkipSpace();
        // A complete value followed by anything but whitespace is rejected; for example, "1 2"
        // throws.
        if(!reader.AtEnd) throw reader.Error("unexpected text after the value");
        return value;
    }

    public static string Serialize(object value) {
        var output = new StringBuilder();
        Write(output, value);
        return output.ToString();
    }

    private static void Write(StringBuilder output, object value) {
        if(value == null) { output.Append("null"); return; }
        if(value is string || value is char || value is Guid) { WriteString(output, value.ToString()); return; }
        if(value is bool) { output.Append((bool) value ? "true" : "false"); return; }
        // The round-trip "o" format keeps the full precision and the kind of the DateTime.
        if(value is DateTime) { WriteString(output, ((DateTime) value).ToString("o", CultureInfo.InvariantCulture)); return; }
        // Enums are written by name, not by number.
        if(value is Enum) { WriteString(output, value.ToString()); return; }
        if(value is double || value is float) {
            var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // JSON has no form for NaN or the infinities, so they are written as null.
            if(double.IsNaN(number) || double.IsInfinity(number)) output.Append("null");
            else output.Append(number.ToString("R", CultureInfo.InvariantCulture));
            return;
        }
        // && binds tighter than ||. After the cases above, this takes the integer types and
        // decimal, which are written in invariant form, for example 1.5m as 1.5.
        if(value is IConvertible && value.GetType().IsPrimitive || value is decimal) {
            output.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            return;
        }
        // This is tested before IEnumerable, because dictionaries are enumerable too and would
        // otherwise become arrays of pairs. Keys are turned into strings.
        if(value is IDictionary) {
            var map = (IDictionary) value;
            output.Append('{');
            var first = true;
            foreach(DictionaryEntry pair in map) {
                if(!first) output.Append(',');
                first = false;
                WriteString(output, Convert.ToString(pair.Key, CultureInfo.InvariantCulture));
                output.Append(':');
                Write(output, pair.Value);
            }
            output.Append('}');
            return;
        }
        // This comes before IEnumerable, so byte arrays become one base64 string rather than an
        // array of numbers.
        if(value is byte[]) { WriteString(output, Convert.ToBase64String((byte[]) value)); return; }
        if(value is IEnumerable) {
            output.Append('[');
            var first = true;
            foreach(var item in (IEnumerable) value) {
                if(!first) output.Append(',');
                first = false;
                Write(output, item);
            }
            output.Append(']');
            return;
        }
        // Fields go in first, then properties. A property with the same name as a field replaces
        // it, and indexers are skipped.
        var members = new Dictionary<string, object>();
        foreach(var field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            members[field.Name] = field.GetValue(value);
        foreach(var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if(property.CanRead && property.GetIndexParameters().Length == 0) members[property.Name] = property.GetValue(value, null);
        Write(output, members);
    }

    private static void WriteString(StringBuilder output, string text) {
        output.Append('"');
        foreach(var c in text) {
            switch(c) {
                case '"': output.Append("\\\""); break;
                case '\\': output.Append("\\\\"); break;
                case '\n': output.Append("\\n"); break;
                case '\r': output.Append("\\r"); break;
                case '\t': output.Append("\\t"); break;
                case '\b': output.Append("\\b"); break;
                case '\f': output.Append("\\f"); break;
                default:
                    if(c < ' ') output.Append("\\u").Append(((int) c).ToString("x4", CultureInfo.InvariantCulture));
                    else output.Append(c);
                    break;
            }
        }
        output.Append('"');
    }

    private sealed class Reader {
        private readonly string text;
        private int at;

        public Reader(string text) { this.text = text; }

        public bool AtEnd { get { return at >= text.Length; } }

        public FormatException Error(string what) {
            return new FormatException("JSON: " + what + " at position " + at);
        }

        public void SkipSpace() {
            while(at < text.Length && char.IsWhiteSpace(text[at])) at++;
        }

        public object Value() {
            SkipSpace();
            if(AtEnd) throw Error("value expected");
            var c = text[at];
            if(c == '{') return Object();
            if(c == '[') return Array();
            if(c == '"') return String();
            if(c == '-' || c >= '0' && c <= '9') return Number();
            // Only the word's own letters are compared. In "nulls" the null matches, and the
            // trailing "s" then fails in the caller.
            if(Word("true")) return true;
            if(Word("false")) return false;
            if(Word("null")) return null;
            throw Error("unexpected character '" + c + "'");
        }

        private bool Word(string word) {
            if(string.CompareOrdinal(text, at, word, 0, word.Length) != 0) return false;
            at += word.Length;
            return true;
        }

        private void Expect(char c) {
            SkipSpace();
            if(AtEnd || text[at] != c) throw Error("'" + c + "' expected");
            at++;
        }

        private bool Next(char c) {
            SkipSpace();
            if(AtEnd || text[at] != c) return false;
            at++;
            return true;
        }

        /// <summary>
        /// When a name appears twice, the last value wins.
        /// </summary>
        private Dictionary<string, object> Object() {
            Expect('{');
            var map = new Dictionary<string, object>();
            if(Next('}')) return map;
            do {
                SkipSpace();
                // Names must be quoted. A trailing comma before '}' fails here.
                if(AtEnd || text[at] != '"') throw Error("name expected");
                var name = String();
                Expect(':');
                map[name] = Value();
            } while(Next(','));
            Expect('}');
            return map;
        }

        private List<object> Array() {
            Expect('[');
            var list = new List<object>();
            if(Next(']')) return list;
            // A trailing comma, as in "[1,]", fails because Value finds ']'.
            do list.Add(Value()); while(Next(','));
            Expect(']');
            return list;
        }

        private string String() {
            // This steps over the opening quote, which the caller has already checked.
            at++;
            var output = new StringBuilder();
            while(true) {
                if(AtEnd) throw Error("unterminated string");
                var c = text[at++];
                if(c == '"') return output.ToString();
                // Raw control characters inside a string are accepted as they are.
                if(c != '\\') { output.Append(c); continue; }
                if(AtEnd) throw Error("unterminated string");
                var escaped = text[at++];
                switch(escaped) {
                    case '"': case '\\': case '/': output.Append(escaped); break;
                    case 'n': output.Append('\n'); break;
                    case 'r': output.Append('\r'); break;
                    case 't': output.Append('\t'); break;
                    case 'b': output.Append('\b'); break;
                    case 'f': output.Append('\f'); break;
                    case 'u':
                        int code;
                        if(at + 4 > text.Length || !int.TryParse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            throw Error("bad \\u escape");
                        output.Append((char) code);
                        at += 4;
                        break;
                    default: throw Error("bad escape");
                }
            }
        }

        private object Number() {
            var start = at;
            if(text[at] == '-') at++;
            while(at < text.Length && "0123456789.eE+-".IndexOf(text[at]) >= 0) at++;
            var token = text.Substring(start, at - start);
            long whole;
            // Integers become long, for example "-12" becomes -12. "1.5e3" becomes 1500.0, and an
            // integer too large for long falls through to double.
            if(token.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole))
                return whole;
            double number;
            if(!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) throw Error("bad number");
            return number;
        }
    }
}
