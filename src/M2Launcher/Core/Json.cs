/*
 * Converts between JSON text and plain .NET values with a hand-written recursive descent parser
 * and writer. Parse walks the text with one index passed by ref through Value, String and Word,
 * and rejects anything left after the first value. The Str, Bool, Long, Field and List helpers
 * read fields defensively: they return the given default when the document is not an object, the
 * key is absent or the value has another type. Write turns dictionaries, lists, strings, booleans
 * and numbers back into text, optionally indented. Hashing gives SHA-256 hex digests of byte
 * arrays and files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace M2Launcher.Core
{
    /// <summary>
    /// JSON mínimo: objetos como Dictionary&lt;string, object&gt;, listas como List&lt;object&gt;,
    /// enteros como long, el resto de los números como double.
    /// </summary>
    public static class Json
    {
        public static object Parse(string text)
        {
            int i = 0;
            object v = Value(text, ref i);
            // Whitespace around the value is allowed, but any other trailing text, as in "{} x",
            // is an error at its position.
            Skip(text, ref i);
            if (i != text.Length) throw Error(i, "sobra texto");
            return v;
        }

        public static string Str(object doc, string key, string def)
        {
            object v;
            // The type must match exactly: a JSON number under a key read as a string yields def.
            return Get(doc, key, out v) && v is string ? (string)v : def;
        }

        public static bool Bool(object doc, string key, bool def)
        {
            object v;
            return Get(doc, key, out v) && v is bool ? (bool)v : def;
        }

        public static long Long(object doc, string key, long def)
        {
            object v;
            // Only whole numbers without fraction or exponent parse as long, so "size": 1.0 or 1e3
            // is a double here and gives def.
            return Get(doc, key, out v) && v is long ? (long)v : def;
        }

        /// <summary>El valor de key en un objeto; null si doc no es objeto o no lo trae.</summary>
        public static object Field(object doc, string key)
        {
            object v;
            return Get(doc, key, out v) ? v : null;
        }

        /// <summary>v si es una lista; si no, una lista vacía.</summary>
        public static List<object> List(object v)
        {
            // Lets callers loop over a missing or non-list field without checks.
            return v as List<object> ?? new List<object>();
        }

        private static bool Get(object doc, string key, out object v)
        {
            v = null;
            Dictionary<string, object> d = doc as Dictionary<string, object>;
            // TryGetValue leaves v null when the key is absent.
            return d != null && d.TryGetValue(key, out v);
        }

        public static string Write(object value, bool indent = false)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, value, indent, 0);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object v, bool indent, int depth)
        {
            // Order matters. Strings are tested before IEnumerable because a string is enumerable,
            // and IDictionary comes before IEnumerable so objects are not written as arrays.
            // Integers and any other type fall through to the invariant ToString.
            if (v == null) sb.Append("null");
            else if (v is string) Quote(sb, (string)v);
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (v is double || v is float) sb.Append(Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture));
            else if (v is IDictionary)
            {
                IDictionary d = (IDictionary)v;
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in d)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indent, depth + 1);
                    // Keys must be strings; any other key type makes this cast throw.
                    Quote(sb, (string)e.Key);
                    sb.Append(indent ? ": " : ":");
                    Write(sb, e.Value, indent, depth + 1);
                }
                // An empty container stays on one line as {} or []. A non-empty one closes on its
                // own line at the parent's depth.
                if (!first) NewLine(sb, indent, depth);
                sb.Append('}');
            }
            else if (v is IEnumerable)
            {
                sb.Append('[');
                bool first = true;
                foreach (object o in (IEnumerable)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indent, depth + 1);
                    Write(sb, o, indent, depth + 1);
                }
                if (!first) NewLine(sb, indent, depth);
                sb.Append(']');
            }
            else sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        private static void NewLine(StringBuilder sb, bool indent, int depth)
        {
            // Uses two spaces per level, so depth 2 starts the line with four spaces.
            if (indent) sb.Append('\n').Append(' ', depth * 2);
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        // Other control characters become a four-digit hex escape. Characters from
                        // 0x20 up, including non-ASCII ones, are written as they are.
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static FormatException Error(int i, string what)
        {
            return new FormatException("JSON no válido en la posición " + i + ": " + what);
        }

        private static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw Error(i, "falta un valor");
            char c = s[i];
            if (c == '{')
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                // The empty object is handled before the loop, because the loop requires a quoted
                // name first.
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Error(i, "se esperaba un nombre");
                    string key = String(s, ref i);
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Error(i, "se esperaba ':'");
                    i++;
                    // A repeated key keeps the last value.
                    d[key] = Value(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw Error(i, "se esperaba ',' o '}'");
                }
            }
            if (c == '[')
            {
                List<object> l = new List<object>();
                i++; Skip(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw Error(i, "se esperaba ',' o ']'");
                }
            }
            if (c == '"') return String(s, ref i);
            // Literals are matched before numbers, and a prefix match is enough. So "trueX" reads
            // as true, and the leftover X then fails in the caller.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string num = s.Substring(start, i - start);
            long n;
            double d2;
            if (long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return n;
            // A run of zero characters means the text starts no known value, and it ends in the
            // error at the start position.
            if (num.Length > 0 && double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out d2)) return d2;
            throw Error(start, "valor desconocido");
        }

        private static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        private static string String(string s, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            // Called with i on the opening quote; it returns with i just past the closing quote.
            i++;
            while (true)
            {
                if (i >= s.Length) throw Error(i, "texto sin cerrar");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw Error(i, "texto sin cerrar");
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw Error(i, "escape cortado");
                        // Exactly four hex digits become one UTF-16 unit, so a surrogate pair
                        // arrives as two escapes appended one after the other. A non-hex digit
                        // makes Convert throw a FormatException, the same type as other parse
                        // errors.
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                        break;
                    // Any other escaped character stands for itself, which covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
        }
    }

    public static class Hashing
    {
        public static string Sha256(byte[] data)
        {
            using (var sha = M2Pack.Pack.NewSha256()) return M2Pack.Pack.Hex(sha.ComputeHash(data));
        }

        public static string Sha256File(string path)
        {
            // The file is hashed as a stream, so it is not loaded whole. The sharing flags let
            // other readers open it, and let it be deleted, while the hash is computed.
            using (var sha = M2Pack.Pack.NewSha256())
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Delete))
                return M2Pack.Pack.Hex(sha.ComputeHash(fs));
        }
    }
}
