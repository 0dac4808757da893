// Part of the stand-in for the Unity engine: the player loop. The host calls RunFrame once a frame; it runs Start, Update,
// Invoke, coroutines and LateUpdate on the live behaviours in execution order, advances Time, loads a requested scene and
// carries out Destroy at the end of the frame.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal sealed class Invocation
        {
            internal readonly string method;
            internal float due;
            internal readonly float repeat;
            internal Invocation(string method, float due, float repeat) { this.method = method; this.due = due; this.repeat = repeat; }
        }

        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<(Object target, float due)> s_destroyQueue = new List<(Object, float)>();
        static bool s_sorted = true;

        /// <summary>True once the game called Application.Quit or the host called Quit.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>Begins a run of the game: a host that starts the game again after a quit (as a new process would) gets frames again.</summary>
        public static void Begin() => QuitRequested = false;

        internal static void Register(MonoBehaviour behaviour)
        {
            s_behaviours.Add(behaviour);
            s_sorted = false;
        }

        internal static void QueueDestroy(Object target, float delay) => s_destroyQueue.Add((target, Time.time + Math.Max(0f, delay)));

        static MonoBehaviour[] Snapshot()
        {
            if (!s_sorted)
            {
                // Stable: execution order first, then the order in which they woke.
                var indexed = new List<(MonoBehaviour mb, int index)>();
                for (int i = 0; i < s_behaviours.Count; i++) indexed.Add((s_behaviours[i], i));
                indexed.Sort((a, b) => a.mb.order != b.mb.order ? a.mb.order.CompareTo(b.mb.order) : a.index.CompareTo(b.index));
                s_behaviours.Clear();
                foreach (var entry in indexed) s_behaviours.Add(entry.mb);
                s_sorted = true;
            }
            return s_behaviours.ToArray();
        }

        static bool Live(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.isActiveAndEnabled;

        /// <summary>Runs one frame of the game, deltaTime seconds after the last.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            InputSystem.InputActionMap.UpdateAll();
            SceneManager.LoadPending();

            foreach (MonoBehaviour mb in Snapshot())
            {
                if (!Live(mb) || mb.started) continue;
                mb.started = true;
                if (mb.Send("Start") is System.Collections.IEnumerator routine) mb.StartCoroutine(routine);
            }
            foreach (MonoBehaviour mb in Snapshot())
                if (mb.started && Live(mb) && mb.Has("Update")) mb.Send("Update");

            foreach (MonoBehaviour mb in Snapshot())
            {
                if (mb.destroyed || mb.invocations.Count == 0 || !mb.gameObject.activeInHierarchy) continue;
                foreach (Invocation invocation in mb.invocations.ToArray())
                {
                    if (invocation.due > Time.time || !mb.invocations.Contains(invocation)) continue;
                    if (invocation.repeat > 0f) invocation.due += invocation.repeat;
                    else mb.invocations.Remove(invocation);
                    var method = mb.GetType().GetMethod(invocation.method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    try { method?.Invoke(mb, null); }
                    catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
                }
            }

            StepCoroutines(false);
            Playables.PlayableGraph.AdvanceAll(Time.deltaTime, Time.unscaledDeltaTime);
            foreach (MonoBehaviour mb in Snapshot())
                if (mb.started && Live(mb) && mb.Has("LateUpdate")) mb.Send("LateUpdate");
            StepCoroutines(true);

            foreach (var entry in s_destroyQueue.ToArray())
            {
                if (entry.due > Time.time) continue;
                s_destroyQueue.Remove(entry);
                if (entry.target) entry.target.DestroyNow();
            }
            s_behaviours.RemoveAll(mb => mb.destroyed);
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (mb.destroyed || mb.coroutines.Count == 0) continue;
                foreach (Coroutine c in mb.coroutines.ToArray())
                {
                    if (c.done) { mb.coroutines.Remove(c); continue; }
                    if (c.Ready(endOfFrame)) c.Step();
                    if (c.done) mb.coroutines.Remove(c);
                }
            }
        }

        /// <summary>Ends the game as the engine does on quitting: OnApplicationQuit, then Application.quitting.</summary>
        public static void Quit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            foreach (MonoBehaviour mb in Snapshot()) if (!mb.destroyed) mb.Send("OnApplicationQuit");
            Application.RaiseQuitting();
        }
    }
}
