/*
 * Recursive-descent JSON reader that walks a string with a shared index passed by ref. Value skips
 * whitespace and picks a branch by the next character, then advances the index past what it
 * consumed. Objects become Dictionary<string, object>, arrays become List<object>, numbers become
 * double, and true, false and null become bool values or null. Manifest parses the root as an
 * object and maps its char, outfits, specials and materials keys into an FManifest. It reads keys
 * through S and L, so a missing key or a value of the wrong type yields null or an empty sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace Viltrumite
{
    /// Reads objects, arrays, strings, numbers, booleans and null; enough for the manifest.
    public static class MiniJson
    {
        public static object Parse(string s)
        {
            int i = 0;
            // Only the first value is read; any text after it is ignored.
            return Value(s, ref i);
        }

        /// Turns the manifest JSON into an FManifest.
        public static FManifest Manifest(string json)
        {
            // The root must be a JSON object, since any other non-null value fails this cast.
            var m = (Dictionary<string, object>)Parse(json);
            return new FManifest
            {
                @char = S(m, "char"),
                outfits = L(m, "outfits").Select(o => new FOutfit
                {
                    name = S(o, "name"), display = S(o, "display"), @default = S(o, "default"),
                    variants = o.TryGetValue("variants", out var v) && v is List<object> q
                        ? q.OfType<string>().ToArray() : new string[0]
                }).ToArray(),
                specials = L(m, "specials").Select(o => new FSpecial
                {
                    id = S(o, "id"), outfit = S(o, "outfit"), group = S(o, "group")
                }).ToArray(),
                materials = L(m, "materials").Select(o => new FMat
                {
                    name = S(o, "name"), kind = S(o, "kind")
                }).ToArray()
            };
        }

        static string S(Dictionary<string, object> d, string k)
            => d.TryGetValue(k, out var v) ? v as string : null;

        static IEnumerable<Dictionary<string, object>> L(Dictionary<string, object> d, string k)
            => d.TryGetValue(k, out var v) && v is List<object> l
                ? l.OfType<Dictionary<string, object>>()
                : Enumerable.Empty<Dictionary<string, object>>();

        static void Ws(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++;
                Ws(s, ref i);
                if (s[i] == '}') { i++; return d; }
                do
                {
                    Ws(s, ref i);
                    string k = Str(s, ref i);
                    // Skips the one character after the key without checking that it is a colon.
                    Ws(s, ref i); i++; // :
                    // When a key repeats, the later value replaces the earlier one.
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                } while (s[i++] != '}');
                return d;
            }
            if (c == '[')
            {
                var a = new List<object>();
                i++;
                Ws(s, ref i);
                if (s[i] == ']') { i++; return a; }
                do
                {
                    a.Add(Value(s, ref i));
                    Ws(s, ref i);
                } while (s[i++] != ']');
                return a;
            }
            if (c == '"') return Str(s, ref i);

            int st = i;
            while (i < s.Length && ",}] \r\n\t".IndexOf(s[i]) < 0) i++;
            string tok = s.Substring(st, i - st);
            if (tok == "null") return null;
            if (tok == "true") return true;
            if (tok == "false") return false;
            // Invariant culture makes "1.5" parse as 1.5 in every locale.
            return double.Parse(tok, System.Globalization.CultureInfo.InvariantCulture);
        }

        static string Str(string s, ref int i)
        {
            var b = new System.Text.StringBuilder();
            i++; // opening quote
            while (s[i] != '"')
            {
                if (s[i] == '\\')
                {
                    i++;
                    char e = s[i];
                    if (e == 'u') { b.Append((char)System.Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                    else b.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e == 'f' ? '\f' : e == 'b' ? '\b' : e);
                }
                else b.Append(s[i]);
                i++;
            }
            // Steps past the closing quote.
            i++;
            return b.ToString();
        }
    }
}
