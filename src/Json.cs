/*
 * Parses JSON text by recursive descent and reads single keys out of the result. Parse starts one
 * value at index 0. Value looks at the first non-whitespace character and picks Obj, Arr, Str, Num
 * or a literal; each reads its token and leaves the shared index, passed by ref through every
 * call, just past it. Every error goes through Bad. JsonAccessor then reads keys with fallbacks
 * instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DraleNix
{
    // 小 JSON 读取器：对象 → Dictionary<string, object>，数组 → List<object>，
    // 字符串 → string，数字 → double，true/false → bool，null → null。
    // 内容不合法时抛异常，消息里写明在第几个字符。
    static class Json
    {
        public static object Parse(string text)
        {
            // Only null is rejected here; an empty string reaches Value and fails there as
            // incomplete.
            if (text == null) throw new FormatException("JSON 是空的");
            int i = 0;
            object v = Value(text, ref i);
            SkipWs(text, ref i);
            // Only whitespace may follow the top value: for "{} x" the object ends at index 2,
            // whitespace moves i to 3, and Bad reports character 4.
            if (i < text.Length) throw Bad(i, "后面还有多余的内容");
            return v;
        }

        static Exception Bad(int i, string why)
        {
            return new FormatException("JSON 看不懂（第 " + (i + 1) + " 个字符）：" + why);
        }

        /// <summary>
        /// Besides the four JSON whitespace characters, U+FEFF is skipped, so a byte order mark at
        /// the start of decoded text does not stop parsing.
        /// </summary>
        static void SkipWs(string t, ref int i)
        {
            while (i < t.Length && (t[i] == ' ' || t[i] == '\t' || t[i] == '\r' || t[i] == '\n' || t[i] == '\uFEFF')) i++;
        }

        static object Value(string t, ref int i)
        {
            SkipWs(t, ref i);
            if (i >= t.Length) throw Bad(i, "内容不完整");
            char c = t[i];
            if (c == '{') return Obj(t, ref i);
            if (c == '[') return Arr(t, ref i);
            if (c == '"') return Str(t, ref i);
            if (c == '-' || (c >= '0' && c <= '9')) return Num(t, ref i);
            // Literals are tried last, after every other start character; a partial one such as
            // "tru" matches none and falls through to the error.
            if (Word(t, ref i, "true")) return true;
            if (Word(t, ref i, "false")) return false;
            if (Word(t, ref i, "null")) return null;
            throw Bad(i, "不认识的字符 '" + c + "'");
        }

        static bool Word(string t, ref int i, string w)
        {
            // Compares a window of w.Length characters from i; when fewer remain, the shorter
            // window differs from w, so nothing matches and i is left unchanged.
            if (string.CompareOrdinal(t, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static Dictionary<string, object> Obj(string t, ref int i)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            i++;
            SkipWs(t, ref i);
            if (i < t.Length && t[i] == '}') { i++; return d; }
            while (true)
            {
                SkipWs(t, ref i);
                // Keys must be quoted, so {w:50} fails here, and so does a comma directly before
                // }, since no trailing comma is accepted.
                if (i >= t.Length || t[i] != '"') throw Bad(i, "这里应当是带引号的键名");
                string key = Str(t, ref i);
                SkipWs(t, ref i);
                if (i >= t.Length || t[i] != ':') throw Bad(i, "键名后面少了冒号");
                i++;
                // Assignment by indexer means a repeated key keeps its last value instead of
                // throwing.
                d[key] = Value(t, ref i);
                SkipWs(t, ref i);
                if (i < t.Length && t[i] == ',') { i++; continue; }
                if (i < t.Length && t[i] == '}') { i++; return d; }
                throw Bad(i, "对象里少了逗号或 }");
            }
        }

        static List<object> Arr(string t, ref int i)
        {
            List<object> a = new List<object>();
            i++;
            SkipWs(t, ref i);
            if (i < t.Length && t[i] == ']') { i++; return a; }
            while (true)
            {
                a.Add(Value(t, ref i));
                SkipWs(t, ref i);
                if (i < t.Length && t[i] == ',') { i++; continue; }
                if (i < t.Length && t[i] == ']') { i++; return a; }
                throw Bad(i, "数组里少了逗号或 ]");
            }
        }

        static string Str(string t, ref int i)
        {
            StringBuilder b = new StringBuilder();
            i++;
            while (i < t.Length)
            {
                char c = t[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                if (i >= t.Length) break;
                char e = t[i++];
                switch (e)
                {
                    case '"': b.Append('"'); break;
                    case '\\': b.Append('\\'); break;
                    case '/': b.Append('/'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 > t.Length || !int.TryParse(t.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw Bad(i, "\\u 后面要跟 4 位十六进制");
                        b.Append((char)code);
                        i += 4;
                        break;
                    default: throw Bad(i - 1, "不认识的转义 \\" + e);
                }
            }
            throw Bad(i, "字符串没有结束的引号");
        }

        static double Num(string t, ref int i)
        {
            int start = i;
            while (i < t.Length && ("+-.eE".IndexOf(t[i]) >= 0 || (t[i] >= '0' && t[i] <= '9'))) i++;
            double d;
            if (!double.TryParse(t.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw Bad(start, "数字写得不对");
            return d;
        }
    }

    // 从 Json.Parse 出来的对象里按键取值；键不在、类型不对时给缺省，不抛异常。
    static class JsonAccessor
    {
        /// <summary>
        /// Gives null both when the key is absent and when its value is not an array.
        /// </summary>
        public static List<object> GetList(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v)) return null;
            return v as List<object>;
        }

        // 永远不返回 null：没有就是 ""；数字、布尔按不变区域转成文字。
        public static string GetString(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return "";
            // Lists and dictionaries give ""; 3.5 becomes "3.5" whatever the current culture, and
            // a bool becomes True or False.
            if (v is string || v is double || v is bool) return Convert.ToString(v, CultureInfo.InvariantCulture);
            return "";
        }

        public static float GetFloat(Dictionary<string, object> d, string key, float def)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v)) return def;
            // Doubles are narrowed; strings like "12.5" are parsed invariantly; bools and
            // unparsable strings fall back to def.
            if (v is double) return (float)(double)v;
            float f;
            if (v is string && float.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
            return def;
        }

        public static bool GetBool(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v)) return false;
            if (v is bool) return (bool)v;
            // Any nonzero number counts as true; strings, even "true", give false.
            if (v is double) return (double)v != 0;
            return false;
        }
    }
}
