// Part of the stand-in for the Unity engine: scenes. No scene files exist; the host says what each named scene holds
// (SceneManager.Builders), and LoadScene builds it at the start of the next frame, wakes it and raises sceneLoaded.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public enum LocalPhysicsMode { None, Physics2D, Physics3D }

    public struct CreateSceneParameters
    {
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { }
    }

    internal sealed class SceneState
    {
        static int s_nextHandle;
        internal readonly int handle = ++s_nextHandle;
        internal readonly string name;
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal bool loaded;
        internal SceneState(string name, bool loaded) { this.name = name; this.loaded = loaded; }
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneState _state;

        internal Scene(SceneState state) { _state = state; }

        public string name => _state?.name ?? "";
        public int handle => _state?.handle ?? 0;

        public bool IsValid() => _state != null;

        public GameObject[] GetRootGameObjects() => _state?.roots.ToArray() ?? Array.Empty<GameObject>();

        public PhysicsScene GetPhysicsScene() => new PhysicsScene(IsValid());

        public static bool operator ==(Scene a, Scene b) => a._state == b._state;
        public static bool operator !=(Scene a, Scene b) => a._state != b._state;
        public bool Equals(Scene other) => _state == other._state;
        public override bool Equals(object obj) => obj is Scene other && Equals(other);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static readonly List<SceneState> s_loaded = new List<SceneState>();
        static (string name, LoadSceneMode mode)? s_pending;
        static bool s_building;

        // Holds what is made before the first scene loads; it joins the first scene.
        internal static SceneState ActiveState { get; private set; } = Start();
        internal static readonly SceneState DontDestroyScene = new SceneState("DontDestroyOnLoad", true);

        static SceneState Start()
        {
            var first = new SceneState("", false);
            s_loaded.Add(first);
            return first;
        }

        /// <summary>
        /// The host's hook: the scenes that can be loaded, by name, and how each is built (the objects and components it
        /// holds). A builder runs with the new scene active; its behaviours wake (Awake, OnEnable, in execution order)
        /// only once it returns, as a scene's objects all exist before any of them wakes.
        /// </summary>
        public static readonly Dictionary<string, Action<Scene>> Builders = new Dictionary<string, Action<Scene>>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static bool Building => s_building;

        internal static IEnumerable<SceneState> LoadedStates()
        {
            foreach (SceneState state in s_loaded.ToArray()) yield return state;
            yield return DontDestroyScene;
        }

        public static Scene GetActiveScene() => new Scene(ActiveState);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!Builders.ContainsKey(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            s_pending = (sceneName, mode);
        }

        /// <summary>Loads the scene LoadScene asked for, if any. RunFrame calls it first; the host may call it itself.</summary>
        public static void LoadPending()
        {
            if (s_pending == null) return;
            var (sceneName, mode) = s_pending.Value;
            s_pending = null;

            var state = new SceneState(sceneName, true);
            var carried = new List<GameObject>();
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneState old in s_loaded.ToArray())
                {
                    if (!old.loaded) carried.AddRange(old.roots);
                    else foreach (GameObject root in old.roots.ToArray()) root.DestroyNow();
                    old.loaded = false;
                    s_loaded.Remove(old);
                }
            }
            s_loaded.Add(state);
            if (mode == LoadSceneMode.Single) ActiveState = state;
            foreach (GameObject root in carried) { root.sceneState = state; state.roots.Add(root); }

            SceneState before = ActiveState;
            ActiveState = state;
            s_building = true;
            try { Builders[sceneName](new Scene(state)); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_building = false; }
            ActiveState = mode == LoadSceneMode.Single ? state : before;
            Wake(state);
            Debug.Each(sceneLoaded, handler => handler(new Scene(state), mode));
        }

        // Awake and OnEnable for a fresh scene's behaviours, in execution order.
        static void Wake(SceneState state)
        {
            var all = new List<MonoBehaviour>();
            foreach (GameObject root in state.roots.ToArray()) all.AddRange(root.GetComponentsInChildren<MonoBehaviour>(true));
            var ordered = new List<(MonoBehaviour mb, int index)>();
            for (int i = 0; i < all.Count; i++) ordered.Add((all[i], i));
            ordered.Sort((a, b) => a.mb.order != b.mb.order ? a.mb.order.CompareTo(b.mb.order) : a.index.CompareTo(b.index));
            foreach (var entry in ordered) entry.mb.Refresh();
        }

        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            var state = new SceneState(sceneName, true);
            s_loaded.Add(state);
            return new Scene(state);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            foreach (SceneState state in s_loaded)
                if (state.handle == scene.handle) { go.MoveToScene(state); return; }
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var operation = new AsyncOperation();
            foreach (SceneState state in s_loaded.ToArray())
            {
                if (state.handle != scene.handle) continue;
                foreach (GameObject root in state.roots.ToArray()) root.DestroyNow();
                state.loaded = false;
                s_loaded.Remove(state);
            }
            operation.Complete();
            return operation;
        }
    }
}
