/*
 * Forwards library log entries to the Unity console, tagged with their category. The thread that
 * creates the sink counts as the main thread, and writes from it are emitted at once. Writes from
 * any other thread wait in a concurrent queue until Flush runs. They then come out in arrival
 * order on the thread that calls Flush.
 */
using System.Collections.Concurrent;
using System.Threading;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    public sealed class UnityLogSink : ILogSink
    {
        private readonly int _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        private readonly ConcurrentQueue<Entry> _pending = new ConcurrentQueue<Entry>();

        public void Write(LogLevel level, string category, string message)
        {
            var entry = new Entry(level, category, message);
            if (Thread.CurrentThread.ManagedThreadId == _mainThreadId)
            {
                Emit(entry);
                return;
            }
            _pending.Enqueue(entry);
        }

        public void Flush()
        {
            while (_pending.TryDequeue(out var entry))
            {
                Emit(entry);
            }
        }

        private static void Emit(Entry entry)
        {
            var line = "[LannoRex:" + entry.Category + "] " + entry.Message;
            // Only Error and Warning map to their own Unity calls; every other level goes out as a
            // plain Debug.Log.
            switch (entry.Level)
            {
                case LogLevel.Error:
                    Debug.LogError(line);
                    break;
                case LogLevel.Warning:
                    Debug.LogWarning(line);
                    break;
                default:
                    Debug.Log(line);
                    break;
            }
        }

        private readonly struct Entry
        {
            public readonly LogLevel Level;
            public readonly string Category;
            public readonly string Message;

            public Entry(LogLevel level, string category, string message)
            {
                Level = level;
                Category = category;
                Message = message;
            }
        }
    }
}
