// Stand-in for Unity's Instantiate machinery: clones a GameObject tree (new component instances whose
// serialisable fields are copied, references inside the tree remapped) or copies a single asset object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly StubAssembly = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        public static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("Instantiate: no original given");
            if (original is GameObject go) return CloneTree(go, parent, worldStays, pos, rot);
            if (original is Component c)
            {
                var map = new Dictionary<Object, Object>();
                CloneTree(c.gameObject, parent, worldStays, pos, rot, map);
                return map[c];
            }
            // An asset-like object (Material, Mesh, ScriptableObject ...): a copy by the field rule.
            var copy = (Object)Create(original.GetType());
            var amap = new Dictionary<Object, Object> { [original] = copy };
            CopyFields(original, copy, amap);
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so) so.Init();
            return copy;
        }

        static GameObject CloneTree(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot,
            Dictionary<Object, Object> map = null)
        {
            map = map ?? new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject root = CloneObjects(src, map, pairs);
            foreach (var (a, b) in pairs) CopyFields(a, b, map);
            root.name = src.name + "(Clone)";

            Transform st = src.transform, rt = root.transform;
            if (pos.HasValue)
            {
                rt.SetParentRaw(parent);
                rt.position = pos.Value;
                rt.rotation = rot.Value;
            }
            else if (parent != null && !worldStays)
            {
                rt.SetParentRaw(parent);
            }
            else
            {
                // Keep the original's world pose.
                Vector3 p = st.position; Quaternion q = st.rotation;
                rt.SetParentRaw(parent);
                rt.position = p; rt.rotation = q;
            }
            root.RefreshActive();
            if (root.activeInHierarchy) root.RunActivation();
            return root;
        }

        static GameObject CloneObjects(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var dst = new GameObject(src.name, src.transform.GetType(), false);
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = dst;
            Transform st = src.transform, dt = dst.transform;
            map[st] = dt;
            pairs.Add((st, dt));
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = dst.AddComponentRaw(c.GetType());
                map[c] = nc;
                pairs.Add((c, nc));
            }
            for (int i = 0; i < st.childCount; i++)
            {
                var child = CloneObjects(st.GetChild(i).gameObject, map, pairs);
                child.transform.SetParentRaw(dt);
            }
            return dst;
        }

        internal static object Create(Type t)
        {
            if (typeof(Component).IsAssignableFrom(t) || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                {
                    bool stub = t.Assembly == StubAssembly;
                    foreach (var fi in t.GetFields(Fields))
                    {
                        if (fi.IsNotSerialized || fi.IsLiteral || typeof(Delegate).IsAssignableFrom(fi.FieldType)) continue;
                        if (fi.Name == "m_ParentRaw" || fi.Name == "m_Children") continue;
                        if (!stub)
                        {
                            if (fi.IsInitOnly) continue;
                            if (!fi.IsPublic && fi.GetCustomAttribute<SerializeField>() == null) continue;
                            if (!Serializable(fi.FieldType)) continue;
                        }
                        list.Add(fi);
                    }
                }
                return s_Fields[type] = list.ToArray();
            }
        }

        /// <summary>Types Unity serialises in user scripts.</summary>
        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // A rank-one array or List<> counts as serialisable whenever its element does, so
            // jagged arrays and lists of lists pass this test and are copied. Unity's serializer
            // does not support nested containers like these and does not copy such fields.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsValueType) return t.Namespace == "UnityEngine" || t.IsSerializable;
            return t.IsSerializable && !t.IsAbstract && !t.IsInterface && !t.IsGenericType;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            var memo = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            CopyFields(src, dst, map, memo, depth);
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, Dictionary<object, object> memo, int depth)
        {
            foreach (var fi in FieldsOf(src.GetType()))
                fi.SetValue(dst, CopyValue(fi.GetValue(src), map, memo, depth));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, Dictionary<object, object> memo, int depth)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Type || v is MemberInfo) return v;
            if (t.IsValueType)
            {
                if (!HasRefs(t)) return v;
                object box = RuntimeHelpers.GetObjectValue(v);
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    fi.SetValue(box, CopyValue(fi.GetValue(v), map, memo, depth + 1));
                return box;
            }
            // The memo makes fields that share one object share one copy, and it ends cycles.
            // Unity serialises plain [Serializable] classes by value unless [SerializeReference]
            // is used, so in its clone each such field gets its own copy.
            if (memo.TryGetValue(v, out var done)) return done;
            // Past ten levels of nesting, this stub hands the clone the original object itself.
            // Unity's serializer stops at its nesting limit of ten and never shares the original
            // instance with the clone.
            if (depth > 10) return v;
            if (v is Array arr)
            {
                if (arr.Rank != 1) return memo[v] = arr.Clone();
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                memo[v] = na;
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), map, memo, depth + 1), i);
                return na;
            }
            if (t.IsGenericType)
            {
                var gd = t.GetGenericTypeDefinition();
                if (gd == typeof(List<>) || gd == typeof(HashSet<>) || gd == typeof(Queue<>))
                {
                    var nl = Activator.CreateInstance(t);
                    memo[v] = nl;
                    var add = t.GetMethod(gd == typeof(Queue<>) ? "Enqueue" : "Add");
                    foreach (var x in (IEnumerable)v) add.Invoke(nl, new[] { CopyValue(x, map, memo, depth + 1) });
                    return nl;
                }
                if (gd == typeof(Dictionary<,>))
                {
                    var nd = (IDictionary)Activator.CreateInstance(t);
                    memo[v] = nd;
                    foreach (DictionaryEntry e in (IDictionary)v) nd[CopyValue(e.Key, map, memo, depth + 1)] = CopyValue(e.Value, map, memo, depth + 1);
                    return nd;
                }
            }
            // Library objects are shared; the project's and the stand-ins' own classes are copied field by field
            // (stand-in classes: all fields; the mod's [Serializable] classes: their serialised fields).
            if (t.Assembly == typeof(object).Assembly || (t.Namespace != null && t.Namespace.StartsWith("System"))) return v;
            if (t.Assembly != StubAssembly && !t.IsSerializable) return v;
            var n = Create(t);
            memo[v] = n;
            CopyFields(v, n, map, memo, depth + 1);
            return n;
        }

        static readonly Dictionary<Type, bool> s_HasRefs = new Dictionary<Type, bool>();

        static bool HasRefs(Type t)
        {
            lock (s_HasRefs)
            {
                if (s_HasRefs.TryGetValue(t, out var r)) return r;
                s_HasRefs[t] = false;
                r = false;
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!fi.FieldType.IsPrimitive && !fi.FieldType.IsEnum && (!fi.FieldType.IsValueType || HasRefs(fi.FieldType))) { r = true; break; }
                return s_HasRefs[t] = r;
            }
        }
    }
}
