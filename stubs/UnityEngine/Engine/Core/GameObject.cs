// Part of the stand-in for the Unity engine: GameObject, holding its components, its active state and its scene.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneState sceneState;
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AttachTransform(new Transform());
            SceneManager.ActiveState.roots.Add(this);
            sceneState = SceneManager.ActiveState;
            if (components != null) foreach (Type type in components) AddComponent(type);
        }

        GameObject(bool bare) { }

        void AttachTransform(Transform t)
        {
            t.gameObject = this;
            components.Add(t);
            transform = t;
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneState);

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (_activeSelf == value || destroyed) return;
            _activeSelf = value;
            RefreshHierarchy();
        }

        // Brings every behaviour below this object in line with its active and enabled state.
        internal void RefreshHierarchy()
        {
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour mb) mb.Refresh();
            foreach (Transform child in transform.ChildrenSnapshot()) child.gameObject.RefreshHierarchy();
        }

        internal void MoveToScene(SceneState state)
        {
            GameObject root = transform.root.gameObject;
            root.sceneState?.roots.Remove(root);
            root.sceneState = state;
            state.roots.Add(root);
        }

        internal static IEnumerable<GameObject> InScenes()
        {
            var all = new List<GameObject>();
            foreach (SceneState state in SceneManager.LoadedStates())
                foreach (GameObject root in state.roots.ToArray()) root.Collect(all);
            return all;
        }

        void Collect(List<GameObject> into)
        {
            into.Add(this);
            foreach (Transform child in transform.ChildrenSnapshot()) child.gameObject.Collect(into);
        }

        public static GameObject Find(string name)
        {
            if (name != null && name.Contains("/"))
            {
                string[] parts = name.TrimStart('/').Split('/');
                foreach (GameObject go in InScenes())
                {
                    if (go.transform.parent != null || go.name != parts[0] || !go.activeInHierarchy) continue;
                    Transform found = go.transform.Find(string.Join("/", parts, 1, parts.Length - 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            foreach (GameObject go in InScenes()) if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                // Cube and Cylinder both land here, so a cylinder gets a BoxCollider, whereas
                // Unity gives its cylinder primitive a CapsuleCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
                if (!require.m_Type0.IsAbstract && GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour mb) mb.Refresh();
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => GetComponentsInChildren<T>(true, false).ToArray();

        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> all = GetComponentsInChildren<T>(includeInactive, true);
            return all.Count > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive, true).ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive, true));
        }

        List<T> GetComponentsInChildren<T>(bool includeInactive, bool descend)
        {
            var found = new List<T>();
            AddComponentsTo(found, includeInactive, descend);
            return found;
        }

        void AddComponentsTo<T>(List<T> found, bool includeInactive, bool descend)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) if (!c.destroyed && c is T t) found.Add(t);
            if (!descend) return;
            foreach (Transform child in transform.ChildrenSnapshot()) child.gameObject.AddComponentsTo(found, includeInactive, true);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            var all = new List<GameObject>();
            Collect(all);
            foreach (GameObject go in all)
                foreach (Component c in go.components.ToArray()) if (c is MonoBehaviour mb) mb.Disable();
            foreach (GameObject go in all)
                foreach (Component c in go.components.ToArray()) if (c is MonoBehaviour mb) mb.Destroyed();
            transform.DetachFromParent();
            sceneState?.roots.Remove(this);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.components) c.destroyed = true;
                go.destroyed = true;
            }
        }

        // A copy of the hierarchy under source, with references between its objects pointed at the copies.
        internal static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldSpace, (Vector3 position, Quaternion rotation)? pose)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(source, map);
            foreach (Object copy in map.Values)
                if (copy is Component c && !(c is Transform)) Remap(c, map);
            root.name = source.name + "(Clone)";
            Transform t = root.transform;
            Vector3 position = source.transform.position;
            Quaternion rotation = source.transform.rotation;
            if (pose.HasValue) (position, rotation) = pose.Value;
            if (parent != null) t.Reparent(parent);
            else
            {
                root.sceneState = SceneManager.ActiveState;
                SceneManager.ActiveState.roots.Add(root);
            }
            if (pose.HasValue || parent == null || worldSpace) t.SetPositionAndRotation(position, rotation);
            root.RefreshHierarchy();
            return root;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(true) { name = source.name, layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            copy._activeSelf = source._activeSelf;
            map[source] = copy;
            foreach (Component c in source.components)
            {
                if (c.destroyed) continue;
                var cc = (Component)c.CopyForInstantiate();
                cc.gameObject = copy;
                if (cc is Transform ct) { copy.transform = ct; ct.ResetTree(); }
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.ChildrenSnapshot())
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.Reparent(copy.transform);
            }
            return copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Visits every instance field declared from the component's own type up to Component,
            // private and unserialized fields included, while Unity's Instantiate remaps only
            // serialized references into the copied hierarchy.
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(c, mapped);
                    else if (value is System.Collections.IList list && !(value is string))
                        for (int i = 0; i < list.Count; i++)
                            if (list[i] is Object item && map.TryGetValue(item, out Object m)) list[i] = m;
                }
            }
        }
    }
}
