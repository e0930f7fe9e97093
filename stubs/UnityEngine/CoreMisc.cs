// Stand-in for the Unity engine: Random, Debug (to the console), Application, JsonUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => rng.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Application
    {
        /// <summary>
        /// Fixed at true in this stub; in Unity it is false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
    }

    // Serialized fields (Object.SerializedFields) as JSON; engine objects are written as {"instanceID":n} and read back as the same object.
    public static class JsonUtility
    {
        static readonly Dictionary<int, Object> refs = new Dictionary<int, Object>();

        public static string ToJson(object obj)
        {
            var s = new StringBuilder();
            Write(s, obj, obj.GetType());
            return s.ToString();
        }

        static void Write(StringBuilder s, object v, Type t)
        {
            if (typeof(Object).IsAssignableFrom(t))
            {
                var o = (Object)v;
                int id = o ? o.GetInstanceID() : 0;
                if (id != 0) refs[id] = o;
                s.Append("{\"instanceID\":").Append(id).Append('}');
            }
            else if (t == typeof(string))
            {
                s.Append('"');
                foreach (char c in (string)v ?? "")
                    if (c == '"' || c == '\\') s.Append('\\').Append(c);
                    else if (c < ' ') s.Append("\\u").Append(((int)c).ToString("x4"));
                    else s.Append(c);
                s.Append('"');
            }
            else if (v is bool b) s.Append(b ? "true" : "false");
            else if (t.IsEnum) s.Append(Convert.ToInt64(v));
            else if (t.IsPrimitive) s.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            else if (t.IsArray || Object.IsList(t))
            {
                Type e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                s.Append('[');
                int i = 0;
                if (v != null) foreach (object x in (IList)v) { if (i++ > 0) s.Append(','); Write(s, x, e); }
                s.Append(']');
            }
            else
            {
                s.Append('{');
                int i = 0;
                if (v != null)
                    foreach (FieldInfo f in Object.SerializedFields(t))
                    {
                        if (i++ > 0) s.Append(',');
                        s.Append('"').Append(f.Name).Append("\":");
                        Write(s, f.GetValue(v), f.FieldType);
                    }
                s.Append('}');
            }
        }

        public static T FromJson<T>(string json)
        {
            int i = 0;
            return (T)Read(json, ref i, typeof(T));
        }

        // Skips white space; gives the character reached.
        static char Next(string s, ref int i)
        {
            while (char.IsWhiteSpace(s[i])) i++;
            return s[i];
        }

        static object Read(string s, ref int i, Type t)
        {
            char at = Next(s, ref i);
            if (at == '{')
            {
                // In this stub an engine type read from an object in braces comes back as the
                // object that an earlier ToJson registered under that instanceID, or as null;
                // Unity's FromJson throws when asked to create a MonoBehaviour or
                // ScriptableObject.
                bool engine = typeof(Object).IsAssignableFrom(t);
                object o = engine ? null : Activator.CreateInstance(t, true);
                FieldInfo[] fields = engine ? new FieldInfo[0] : Object.SerializedFields(t);
                for (i++; Next(s, ref i) != '}';)
                {
                    string name = (string)Read(s, ref i, typeof(string));
                    i = s.IndexOf(':', i) + 1;
                    FieldInfo f = Array.Find(fields, x => x.Name == name);
                    object v = Read(s, ref i, engine ? typeof(int) : f?.FieldType ?? typeof(object));
                    if (engine && name == "instanceID" && refs.TryGetValue((int)v, out Object found)) o = found;
                    f?.SetValue(o, v);
                    if (Next(s, ref i) == ',') i++;
                }
                i++;
                return o;
            }
            if (at == '[')
            {
                Type e = t.IsArray ? t.GetElementType() : Object.IsList(t) ? t.GetGenericArguments()[0] : typeof(object);
                var items = new List<object>();
                for (i++; Next(s, ref i) != ']';)
                {
                    items.Add(Read(s, ref i, e));
                    if (Next(s, ref i) == ',') i++;
                }
                i++;
                IList list = t.IsArray ? Array.CreateInstance(e, items.Count) : Object.IsList(t) ? (IList)Activator.CreateInstance(t) : null;
                for (int k = 0; list != null && k < items.Count; k++) if (t.IsArray) list[k] = items[k]; else list.Add(items[k]);
                return list;
            }
            if (at == '"')
            {
                var b = new StringBuilder();
                for (i++; s[i] != '"'; i++)
                {
                    if (s[i] != '\\') { b.Append(s[i]); continue; }
                    char c = s[++i];
                    if (c == 'u') { b.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                    else b.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c == 'b' ? '\b' : c == 'f' ? '\f' : c);
                }
                i++;
                return b.ToString();
            }
            int start = i;
            while (i < s.Length && ",}] \t\r\n".IndexOf(s[i]) < 0) i++;
            string token = s.Substring(start, i - start);
            if (token == "true" || token == "false") return token == "true";
            if (token == "null") return null;
            if (t.IsEnum) return Enum.ToObject(t, long.Parse(token, CultureInfo.InvariantCulture));
            return Convert.ChangeType(token, t.IsPrimitive ? t : typeof(double), CultureInfo.InvariantCulture);
        }
    }
}
