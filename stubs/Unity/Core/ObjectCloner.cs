// The stand-in's Instantiate: copies a hierarchy with its components' serialized fields the way Unity's
// serializer does; references to objects inside the copied hierarchy point into the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        static readonly Assembly s_Engine = typeof(Object).Assembly;

        internal static GameObject CloneGameObject(GameObject source, Transform parent, bool worldStays)
        {
            var map = new Dictionary<Object, Object>();
            EngineLoop.BeginDeferred();
            try
            {
                GameObject root = CloneTree(source, map);
                foreach (KeyValuePair<Object, Object> pair in map)
                    if (pair.Key is Component src && !(src is Transform)) CopyFields(src, pair.Value, map);
                root.name = source.name + "(Clone)";
                if (parent != null) root.transform.SetParent(parent, worldStays);
                return root;
            }
            finally { EngineLoop.EndDeferred(); }
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform, null);
            copy.m_ActiveSelf = source.m_ActiveSelf;
            copy.layer = source.layer;
            copy.tag = source.tag;
            map[source] = copy;
            map[source.transform] = copy.transform;
            CopyTransform(source.transform, copy.transform);
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.AttachTo(copy);
                if (c is Behaviour b) ((Behaviour)cc).m_Enabled = b.m_Enabled;
                EngineLoop.OnComponentAdded(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.m_Children)
            {
                GameObject cchild = CloneTree(child.gameObject, map);
                cchild.transform.m_Parent = copy.transform;
                copy.transform.m_Children.Add(cchild.transform);
            }
            return copy;
        }

        static void CopyTransform(Transform src, Transform dst)
        {
            dst.CopyFrom(src);
            if (src is RectTransform)
                foreach (FieldInfo f in typeof(RectTransform).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    f.SetValue(dst, f.GetValue(src));
        }

        internal static Object CloneAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<Object, Object>());
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so)
            {
                EngineLoop.RegisterAsset(so);
                EngineLoop.InvokeMessage(so, "Awake");
                EngineLoop.InvokeMessage(so, "OnEnable");
            }
            return copy;
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f, t.Assembly == s_Engine)) f.SetValue(dst, CloneValue(f.GetValue(src), map, 0));
        }

        internal static bool IsSerialized(FieldInfo f, bool engineType)
        {
            if (f.IsStatic || f.IsNotSerialized || f.IsInitOnly) return false;
            if (engineType) return !typeof(Delegate).IsAssignableFrom(f.FieldType);
            return f.IsPublic || f.IsDefined(typeof(SerializeField), false);
        }

        static object CloneValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || depth > 10) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) copy.Add(CloneValue(item, map, depth + 1));
                return copy;
            }
            // Any other struct is copied whole here, including its fields that are not serialized;
            // Unity copies only the serialized fields of a user-defined struct, and nothing at all
            // of one that is not marked serializable.
            if (type.IsValueType) return value;
            // A reference field whose class is not marked serializable keeps the original's
            // instance here, so the original and the clone share one object; Unity does not
            // serialize such a field, so in Unity the clone keeps whatever its constructor or
            // field initializer gives.
            if (!type.IsSerializable || typeof(Delegate).IsAssignableFrom(type)) return value;
            object clone = Activator.CreateInstance(type, true);
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f, t.Assembly == s_Engine)) f.SetValue(clone, CloneValue(f.GetValue(value), map, depth + 1));
            return clone;
        }
    }
}
