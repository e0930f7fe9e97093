// Stand-in for the Unity engine: Object (Unity's null rule, Destroy, Instantiate, FindObjectsByType), ScriptableObject,
// the serialization attributes and the serialized-field rule that Instantiate and JsonUtility share.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        static int lastId;
        int id = ++lastId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        /// <summary>
        /// Equals here is reference identity, so a destroyed object does not Equals null; Unity's
        /// Equals applies the same destroyed-equals-null rule as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        // A destroyed object equals null and tests false.
        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // Takes effect at the end of the frame (EngineHost.RunFrame).
        public static void Destroy(Object obj) { if (obj) EngineHost.doomed.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.Kill(); }
        internal virtual void Kill() => destroyed = true;

        // Active scene objects only; assets are not in the scene.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            EngineHost.objects.Where(g => g.activeInHierarchy && !g.IsAsset).SelectMany(g => g.components).OfType<T>().ToArray();

        internal const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // A GameObject is copied with its hierarchy (GameObject.Clone); any other object member-wise, with its arrays and lists copied.
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject g) return (T)(Object)GameObject.Clone(g);
            var copy = (Object)original.MemberwiseClone();
            copy.id = ++lastId;
            // This stub copies every declared field, serialized or not; Unity's Instantiate
            // carries over only serialized fields.
            for (Type t = original.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Declared)) f.SetValue(copy, Remap(f.GetValue(original), new Dictionary<Object, Object>()));
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        // Unity's rule: public or [SerializeField] fields, not static, readonly or [NonSerialized], of a serializable type.
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (fields.TryGetValue(type, out FieldInfo[] found)) return found;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                list.InsertRange(0, t.GetFields(Declared).Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsNotSerialized && Serializable(f.FieldType)));
            return fields[type] = list.ToArray();
        }

        internal static bool Serializable(Type t) =>
            t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) ||
            (t.IsArray ? t.GetArrayRank() == 1 && Serializable(t.GetElementType())
            : IsList(t) ? Serializable(t.GetGenericArguments()[0])
            : t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t));

        internal static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        // Copies the serialized fields; references to objects in map go to their copies, other objects stay shared.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object c) ? c : o;
                case string _: return v;
                case Array a:
                    a = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType) for (int i = 0; i < a.Length; i++) a.SetValue(Remap(a.GetValue(i), map), i);
                    return a;
                case IList l when IsList(v.GetType()):
                    var r = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object x in l) r.Add(Remap(x, map));
                    return r;
            }
            if (v.GetType().IsValueType) return v;
            object n = Activator.CreateInstance(v.GetType(), true);
            CopyFields(v, n, map);
            return n;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only runs the constructor here; Unity's CreateInstance also sends Awake and OnEnable to
        /// the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
