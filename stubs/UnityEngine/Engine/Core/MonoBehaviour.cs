// Part of the stand-in for the Unity engine: MonoBehaviour, whose message methods (Awake, OnEnable, Start, Update, ...) the player loop calls by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enableCalled;
        internal readonly int order;
        internal List<Coroutine> coroutines = new List<Coroutine>();
        internal List<EngineLoop.Invocation> invocations = new List<EngineLoop.Invocation>();

        public MonoBehaviour()
        {
            order = GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        }

        internal override void AfterClone()
        {
            base.AfterClone();
            awoken = started = enableCalled = false;
            coroutines = new List<Coroutine>();
            invocations = new List<EngineLoop.Invocation>();
        }

        // Awake once the object is first active, then OnEnable or OnDisable as active and enabled change.
        internal void Refresh()
        {
            if (destroyed || gameObject == null || SceneManagement.SceneManager.Building) return;
            if (!gameObject.activeInHierarchy)
            {
                Disable();
                return;
            }
            if (!awoken)
            {
                awoken = true;
                EngineLoop.Register(this);
                Send("Awake");
                if (destroyed || !gameObject.activeInHierarchy) { Disable(); return; }
            }
            if (enabled && !enableCalled)
            {
                enableCalled = true;
                Send("OnEnable");
            }
            else if (!enabled) Disable();
        }

        internal void Disable()
        {
            if (gameObject != null && !gameObject.activeInHierarchy) StopAllCoroutines();
            if (!enableCalled) return;
            enableCalled = false;
            Send("OnDisable");
        }

        internal void Destroyed()
        {
            StopAllCoroutines();
            CancelInvoke();
            if (awoken) Send("OnDestroy");
        }

        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo MessageOf(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_messages[(type, message)] = found;
            return found;
        }

        internal bool Has(string message) => MessageOf(GetType(), message) != null;

        // Calls a message method if the class has one; an exception is logged and the loop goes on, as in the engine.
        internal object Send(string message)
        {
            MethodInfo method = MessageOf(GetType(), message);
            if (method == null) return null;
            try { return method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
            return null;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A null routine returns null here, whereas Unity throws a NullReferenceException
            // ("routine is null").
            if (routine == null) return null;
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray()) c.Stop();
            coroutines.Clear();
        }

        public void Invoke(string methodName, float time) => invocations.Add(new EngineLoop.Invocation(methodName, Time.time + time, -1f));

        public void CancelInvoke() => invocations.Clear();

        public void CancelInvoke(string methodName) => invocations.RemoveAll(i => i.method == methodName);

        public bool IsInvoking(string methodName) => invocations.Exists(i => i.method == methodName);

        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.Send("Awake");
            instance.Send("OnEnable");
            return instance;
        }

        internal void Send(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
                return;
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Send("OnDisable");
            Send("OnDestroy");
            destroyed = true;
        }
    }
}
