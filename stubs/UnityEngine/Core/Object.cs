// Stand-in for the Unity engine API (not Unity's code): base object with Unity's fake-null,
// Find*ByType, Instantiate (deep clone of a GameObject tree), Destroy at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Equality treats a destroyed object like null. The finders walk Player's live GameObject list
    /// and return a GameObject or its components of the asked type. Instantiate builds the copied
    /// tree inactive and copies each component's fields. It then points references into the source
    /// tree at their copies, parents the new root and restores the source's active flag, which
    /// wakes the copied behaviours.
    /// </summary>
    public enum FindObjectsSortMode { None = 0 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        private static int s_nextId;
        internal int _id = ++s_nextId;
        internal bool _destroyed;
        internal string _name = "";

        public string name
        {
            get { return this is Component c && !(c._gameObject is null) ? c._gameObject._name : _name; }
            set
            {
                if (this is Component c && !(c._gameObject is null)) c._gameObject._name = value;
                else _name = value;
            }
        }

        public int GetInstanceID() => _id;

        public override string ToString() => (this == null ? "null" : name) + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed;
            bool bn = b is null || b._destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            Player.ScheduleDestroy(obj, t);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject._sceneHandle = SceneManagement.SceneManager.DontDestroyHandle;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (T o in Live<T>(findObjectsInactive == FindObjectsInactive.Include)) return o;
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => new List<T>(Live<T>(findObjectsInactive == FindObjectsInactive.Include)).ToArray();

        private static IEnumerable<T> Live<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in Player.GameObjects.ToArray())
            {
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) { yield return g; continue; }
                foreach (Component c in go._components.ToArray())
                    if (c is T t && !c._destroyed) yield return t;
            }
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Clone(original, parent, instantiateInWorldSpace, null, null);

        private static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // Any object that is not a GameObject or Component is copied shallowly, so its
                // arrays, lists and nested objects stay shared with the original. Unity's
                // Instantiate copies a ScriptableObject's serialized fields instead.
                Object copy = (Object)original.MemberwiseClone();
                copy._id = ++s_nextId;
                copy._name = original._name + "(Clone)";
                if (copy is ScriptableObject) Player.Send(copy, "Awake", "OnEnable");
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, null, map);
            root._name = source._name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            root.transform.SetParent(parent, worldStays);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            root.SetActive(source._activeSelf);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source._name);
            go._activeSelf = false;
            go.transform.SetParent(parent, false);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source._components)
            {
                if (c is Transform || c._destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    if (t == typeof(MonoBehaviour)) continue;
                    // Every instance field is copied here, private and [NonSerialized] ones
                    // included, and only a container itself is duplicated, so a nested
                    // [Serializable] object stays shared. Unity's Instantiate copies only
                    // serialized fields, and deeply, leaving the others at their initial values.
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, CopyContainer(f.GetValue(c)));
                }
                map[c] = copy;
                go.Attach(copy);
            }
            foreach (Transform child in source.transform)
                CloneTree(child.gameObject, go.transform, map);
            if (parent != null) go._activeSelf = source._activeSelf;
            return go;
        }

        /// <summary>
        /// A collection held in a field is copied, not shared: the clone's materials, lists and
        /// maps are its own, as Unity's serialisation copies them.
        /// </summary>
        private static object CopyContainer(object value)
        {
            if (value is Array array) return array.Clone();
            if (value is IList list && value.GetType().IsGenericType) return Activator.CreateInstance(value.GetType(), list);
            if (value is IDictionary map && value.GetType().IsGenericType) return Activator.CreateInstance(value.GetType(), map);
            return value;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out Object m)) f.SetValue(c, m);
                    else if (v is IList list && !(v is string) && f.FieldType != typeof(string))
                    {
                        bool isArray = v is Array;
                        IList copy = isArray ? (IList)((Array)v).Clone() : (IList)Activator.CreateInstance(v.GetType());
                        bool changed = false;
                        for (int i = 0; i < list.Count; i++)
                        {
                            object item = list[i];
                            if (item is Object io && map.TryGetValue(io, out Object mi)) { item = mi; changed = true; }
                            if (isArray) copy[i] = item; else copy.Add(item);
                        }
                        if (changed) f.SetValue(c, copy);
                    }
                }
            }
        }
    }
}
