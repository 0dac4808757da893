// Part of the stand-in for the Unity engine: Object, the base of every engine object (null when destroyed), with find, instantiate and destroy.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_nextId;
        static readonly ConditionalWeakTable<Object, object> s_all = new ConditionalWeakTable<Object, object>();

        int _id;
        internal bool destroyed;
        string _name = "";

        public Object()
        {
            _id = System.Threading.Interlocked.Increment(ref s_nextId);
            s_all.Add(this, null);
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// This shows only the short type name, as in "Cube (GameObject)", whereas Unity gives the
        /// full name, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";
        /// <summary>
        /// Equality here is by reference only, so a destroyed object's Equals(null) is false,
        /// whereas Unity's Equals compares like ==, where a destroyed object counts as null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        internal static IEnumerable<Object> AllLive()
        {
            var list = new List<Object>();
            foreach (var pair in s_all) if (!pair.Key.destroyed) list.Add(pair.Key);
            return list;
        }

        // Called on a fresh copy made by Instantiate; arrays and lists are copied so the two do not share them.
        internal virtual void AfterClone()
        {
            for (Type t = GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(this);
                    if (value is Array array) field.SetValue(this, array.Clone());
                }
            }
        }

        // The game's own scripts are copied as the engine's serializer copies them: a fresh instance (its initializers
        // run), then its public and [SerializeField] fields, lists and arrays copied; engine objects are copied whole.
        internal Object CopyForInstantiate()
        {
            if (GetType().Assembly == typeof(Object).Assembly)
            {
                Object whole = ShallowCopy();
                whole.AfterClone();
                return whole;
            }
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            CopyFields(this, copy, GetType(), 0);
            return copy;
        }

        static readonly object s_unserialized = new object();

        static void CopyFields(object from, object to, Type type, int depth)
        {
            for (Type t = type; t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsNotSerialized || !field.IsPublic && !field.IsDefined(typeof(SerializeField))) continue;
                    object value = CopyValue(field.GetValue(from), depth);
                    if (value != s_unserialized) field.SetValue(to, value);
                }
        }

        static object CopyValue(object value, int depth)
        {
            switch (value)
            {
                case null: case Object _: case string _: case ValueType _: return value;
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) { object v = CopyValue(array.GetValue(i), depth + 1); arrayCopy.SetValue(v == s_unserialized ? null : v, i); }
                    return arrayCopy;
                case System.Collections.IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var listCopy = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) { object v = CopyValue(item, depth + 1); listCopy.Add(v == s_unserialized ? null : v); }
                    return listCopy;
            }
            Type type = value.GetType();
            if (!type.IsSerializable || depth > 7 || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return s_unserialized;
            object copy = Activator.CreateInstance(type, true);
            CopyFields(value, copy, type, depth + 1);
            return copy;
        }

        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = System.Threading.Interlocked.Increment(ref s_nextId);
            s_all.Add(copy, null);
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneOf(original, null, false, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)CloneOf(original, parent, instantiateInWorldSpace, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneOf(original, null, true, (position, rotation));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)CloneOf(original, parent, true, (position, rotation));

        static Object CloneOf(Object original, Transform parent, bool worldSpace, (Vector3, Quaternion)? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CopyForInstantiate();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone = GameObject.CloneHierarchy(source, parent, worldSpace, pose);
            if (original is GameObject) return clone;
            int index = source.components.IndexOf((Component)original);
            return clone.components[index];
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored here, so any object is destroyed, whereas Unity refuses
        /// to destroy an asset unless it is true and logs an error.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>
        /// A child object takes its whole root into the kept scene here, whereas Unity applies this
        /// only to root game objects (or their components) and logs a warning for any other object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyScene);
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (T found in Found<T>(findObjectsInactive == FindObjectsInactive.Include)) return found;
            return null;
        }

        public static Object FindFirstObjectByType(Type type)
        {
            foreach (Object found in Found<Object>(false)) if (type.IsInstanceOfType(found)) return found;
            return null;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        /// <summary>
        /// sortMode is ignored here, so results keep scene and creation order even for InstanceID,
        /// whereas Unity sorts them by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Found<T>(false).ToArray();

        /// <summary>
        /// This overload ignores sortMode in the same way, so InstanceID gives no sorting here,
        /// unlike in Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Found<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        // Objects in loaded scenes, in creation order: game objects and their components, then assets.
        internal static List<T> Found<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.InScenes())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T asT) found.Add(asT);
                foreach (Component c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            if (typeof(T) == typeof(Object) || typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
                foreach (Object o in AllLive()) if (o is T t && o is ScriptableObject) found.Add(t);
            return found;
        }
    }
}
