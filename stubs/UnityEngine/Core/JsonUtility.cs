// Stand-in of UnityEngine.JsonUtility (UnityEngine), written from the mod's callers in src/.
// Unity's rules: public and [SerializeField] fields of the object (nested classes need [Serializable]), in declaration order;
// lists and arrays as JSON arrays, enums as numbers, null strings as "".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Serializes an object's fields to JSON by reflection and fills objects back from JSON. ToJson
    /// walks the fields from base class to derived class in declaration order, and WriteValue picks
    /// a format from each field's declared type, recursing through WriteObject for nested classes.
    /// Reading goes the other way: the nested Parser turns the text into dictionaries, lists,
    /// strings, doubles, bools and nulls. Fill and Convert then copy only the keys that match a
    /// field, so fields missing from the JSON keep their values and nested objects that already
    /// exist are filled in place.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }
            Type t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsArray || typeof(IList).IsAssignableFrom(t))
            {
                throw new ArgumentException("JSON must represent an object type.");
            }
            StringBuilder sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        /// <summary>
        /// A type deriving from UnityEngine.Object is constructed and filled here, unlike Unity,
        /// whose FromJson throws an ArgumentException for such types and leaves them to
        /// FromJsonOverwrite.
        /// </summary>
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            object target = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null)
            {
                return;
            }
            Parser p = new Parser(json);
            object parsed = p.ParseValue();
            if (!(parsed is Dictionary<string, object> dict))
            {
                throw new ArgumentException("JSON parse error: the document root must be an object.");
            }
            Fill(objectToOverwrite, dict);
        }

        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            List<Type> chain = new List<Type>();
            for (Type x = t; x != null && x != typeof(object) && x != typeof(Object) && x != typeof(MonoBehaviour) && x != typeof(ScriptableObject) && x != typeof(Behaviour) && x != typeof(Component); x = x.BaseType)
            {
                chain.Insert(0, x);
            }
            foreach (Type x in chain)
            {
                foreach (FieldInfo f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral)
                    {
                        continue;
                    }
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))
                    {
                        continue;
                    }
                    if (!Serializable(f.FieldType))
                    {
                        continue;
                    }
                    yield return f;
                }
            }
        }

        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        private static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string))
            {
                return true;
            }
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && !ElementType(t).IsArray && !IsList(ElementType(t)) && Serializable(ElementType(t));
            }
            if (IsList(t))
            {
                return !ElementType(t).IsArray && !IsList(ElementType(t)) && Serializable(ElementType(t));
            }
            // A field holding a UnityEngine.Object reference is left out of the output and ignored
            // on reading here, while Unity's ToJson writes such a reference as an object carrying
            // its instanceID.
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsGenericTypeDefinition || typeof(Object).IsAssignableFrom(t))
            {
                return false;
            }
            if (t.Assembly == typeof(JsonUtility).Assembly && t.IsValueType)
            {
                return true;
            }
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static void Indent(StringBuilder sb, bool pretty, int depth)
        {
            if (pretty)
            {
                sb.Append('\n').Append(' ', depth * 4);
            }
        }

        private static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                if (!first)
                {
                    sb.Append(',');
                }
                first = false;
                Indent(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first)
            {
                Indent(sb, pretty, depth);
            }
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object value, Type type, bool pretty, int depth)
        {
            if (type == typeof(string))
            {
                WriteString(sb, (string)value ?? string.Empty);
            }
            else if (type == typeof(bool))
            {
                sb.Append((bool)value ? "true" : "false");
            }
            else if (type.IsEnum)
            {
                sb.Append(System.Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            else if (type == typeof(float))
            {
                sb.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (type == typeof(double))
            {
                sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (type == typeof(char))
            {
                sb.Append(((int)(char)value).ToString(CultureInfo.InvariantCulture));
            }
            else if (type.IsPrimitive)
            {
                sb.Append(System.Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else if (type.IsArray || IsList(type))
            {
                Type et = ElementType(type);
                sb.Append('[');
                bool first = true;
                if (value != null)
                {
                    foreach (object item in (IEnumerable)value)
                    {
                        if (!first)
                        {
                            sb.Append(',');
                        }
                        first = false;
                        Indent(sb, pretty, depth + 1);
                        WriteValue(sb, item, et, pretty, depth + 1);
                    }
                }
                if (!first)
                {
                    Indent(sb, pretty, depth);
                }
                sb.Append(']');
            }
            else
            {
                WriteObject(sb, value ?? Activator.CreateInstance(type, true), pretty, depth);
            }
        }

        private static void WriteString(StringBuilder sb, string s)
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
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        private static void Fill(object target, Dictionary<string, object> dict)
        {
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (dict.TryGetValue(f.Name, out object raw))
                {
                    f.SetValue(target, Convert(raw, f.FieldType, f.GetValue(target)));
                }
            }
        }

        private static object Convert(object raw, Type type, object existing)
        {
            if (type == typeof(string))
            {
                return raw as string ?? (raw == null ? null : System.Convert.ToString(raw, CultureInfo.InvariantCulture));
            }
            if (type == typeof(bool))
            {
                return raw is bool b ? b : raw is double d && d != 0;
            }
            if (type.IsEnum)
            {
                if (raw is string es)
                {
                    return Enum.Parse(type, es, true);
                }
                return Enum.ToObject(type, System.Convert.ToInt64(raw ?? 0d, CultureInfo.InvariantCulture));
            }
            if (type.IsPrimitive)
            {
                if (raw is double dv)
                {
                    return System.Convert.ChangeType(dv, type, CultureInfo.InvariantCulture);
                }
                if (raw is string sv && double.TryParse(sv, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                {
                    return System.Convert.ChangeType(parsed, type, CultureInfo.InvariantCulture);
                }
                if (raw is bool bv)
                {
                    return System.Convert.ChangeType(bv ? 1 : 0, type, CultureInfo.InvariantCulture);
                }
                return Activator.CreateInstance(type);
            }
            if (type.IsArray || IsList(type))
            {
                Type et = ElementType(type);
                List<object> items = raw as List<object> ?? new List<object>();
                if (type.IsArray)
                {
                    Array a = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        a.SetValue(Convert(items[i], et, null), i);
                    }
                    return a;
                }
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in items)
                {
                    list.Add(Convert(item, et, null));
                }
                return list;
            }
            object target = existing ?? Activator.CreateInstance(type, true);
            if (raw is Dictionary<string, object> dict)
            {
                Fill(target, dict);
            }
            return target;
        }

        private sealed class Parser
        {
            private readonly string s;
            private int i;

            internal Parser(string s)
            {
                this.s = s;
            }

            private void Skip()
            {
                while (i < s.Length && char.IsWhiteSpace(s[i]))
                {
                    i++;
                }
            }

            private ArgumentException Error(string what) => new ArgumentException("JSON parse error: " + what + " at " + i + ".");

            internal object ParseValue()
            {
                Skip();
                if (i >= s.Length)
                {
                    throw Error("unexpected end");
                }
                char c = s[i];
                if (c == '{')
                {
                    i++;
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    Skip();
                    if (i < s.Length && s[i] == '}')
                    {
                        i++;
                        return d;
                    }
                    while (true)
                    {
                        Skip();
                        string key = ParseString();
                        Skip();
                        if (i >= s.Length || s[i] != ':')
                        {
                            throw Error("':' expected");
                        }
                        i++;
                        d[key] = ParseValue();
                        Skip();
                        if (i < s.Length && s[i] == ',')
                        {
                            i++;
                            continue;
                        }
                        if (i < s.Length && s[i] == '}')
                        {
                            i++;
                            return d;
                        }
                        throw Error("',' or '}' expected");
                    }
                }
                if (c == '[')
                {
                    i++;
                    List<object> list = new List<object>();
                    Skip();
                    if (i < s.Length && s[i] == ']')
                    {
                        i++;
                        return list;
                    }
                    while (true)
                    {
                        list.Add(ParseValue());
                        Skip();
                        if (i < s.Length && s[i] == ',')
                        {
                            i++;
                            continue;
                        }
                        if (i < s.Length && s[i] == ']')
                        {
                            i++;
                            return list;
                        }
                        throw Error("',' or ']' expected");
                    }
                }
                if (c == '"')
                {
                    return ParseString();
                }
                if (string.CompareOrdinal(s, i, "true", 0, 4) == 0)
                {
                    i += 4;
                    return true;
                }
                if (string.CompareOrdinal(s, i, "false", 0, 5) == 0)
                {
                    i += 5;
                    return false;
                }
                if (string.CompareOrdinal(s, i, "null", 0, 4) == 0)
                {
                    i += 4;
                    return null;
                }
                int start = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0)
                {
                    i++;
                }
                if (start == i)
                {
                    throw Error("value expected");
                }
                return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            private string ParseString()
            {
                if (i >= s.Length || s[i] != '"')
                {
                    throw Error("string expected");
                }
                i++;
                StringBuilder sb = new StringBuilder();
                while (i < s.Length)
                {
                    char c = s[i++];
                    if (c == '"')
                    {
                        return sb.ToString();
                    }
                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }
                    if (i >= s.Length)
                    {
                        break;
                    }
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        default: sb.Append(e); break;
                    }
                }
                throw Error("unterminated string");
            }
        }
    }
}
