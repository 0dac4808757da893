using System;
using LannoRex.Core;
using LannoRex.Connectors;
using UnityEngine;

namespace LannoRex.Game
{
    // The launch monitor link, owned once for the whole process. Hosts bring it in line
    // with their settings and attach to receive its shots and status; the server keeps
    // running across scene changes.
    public static class OpenConnectLink
    {
        private const string LogCategory = "OpenConnect";

        private static OpenConnectServer s_server;

        // The settings the running server was built from: a Follow carrying the same ones
        // leaves the server untouched.
        private static string s_host;
        private static int s_port;
        private static DistanceUnit s_units;
        private static bool s_listen;

        // Who receives shots and status right now — null between one scene and the next,
        // while the server keeps listening.
        private static Attachment s_attached;
        private static int s_droppedWhileLoading;
        private static bool s_hooked;

        public static OpenConnectServer Server => s_server;

        // Brings the server in line with the settings, returning it — null when the link is
        // off. A server running what these settings say is left alone; otherwise it is
        // stopped and rebuilt.
        public static OpenConnectServer Follow(LannoRexSettings settings)
        {
            var enabled = settings != null && settings.MonitorLinkOn;
            var listen = settings != null && settings.openConnectEnabled;
            // Every setting the server was built with must match; any difference, or the link off,
            // falls through to a full stop and rebuild.
            if (s_server != null && enabled
                && s_host == settings.host && s_port == settings.port && s_units == settings.units && s_listen == listen)
            {
                // Raw logging can change without a rebuild, so it is applied to the kept server.
                s_server.LogRawMessages = settings.logRawMessages;
                return s_server;
            }

            // The old server is always stopped before a new one is built, so two never hold the
            // port at once.
            Stop();
            if (!enabled) return null;

            // The quit hook is added once per process, however many times servers are rebuilt.
            Hook();
            s_host = settings.host;
            s_port = settings.port;
            s_units = settings.units;
            s_listen = listen;
            s_server = new OpenConnectServer(settings.host, settings.port, settings.units, listen)
            {
                LogRawMessages = settings.logRawMessages
            };
            s_server.ShotReceived += HandleShot;
            s_server.StatusChanged += HandleStatus;
            s_server.Traffic += MonitorTestLog.Shared.Observe;
            return s_server;
        }

        // Stops the server and builds it again from the current settings. Follow alone
        // would find the running server already matching and do nothing.
        public static OpenConnectServer Restart(LannoRexSettings settings)
        {
            Stop();
            return Follow(settings);
        }

        // An attachment — see Attach, Detach.
        public sealed class Attachment
        {
            internal readonly Action<Shot> Shots;
            internal readonly Action<OpenConnectStatus> Status;

            internal Attachment(Action<Shot> shots, Action<OpenConnectStatus> status)
            {
                Shots = shots;
                Status = status;
            }
        }

        // Takes over receiving the server's shots and status, after a poll with nobody
        // attached so waiting data isn't handed to the previous receiver.
        public static Attachment Attach(Action<Shot> shots, Action<OpenConnectStatus> status)
        {
            // With nobody attached, any shot drained by this poll counts as dropped while loading
            // rather than going to the old scene's handler.
            s_attached = null;
            Poll();
            s_attached = new Attachment(shots, status);
            return s_attached;
        }

        // Gives the link up, but only if it is still the live attachment: a scene's delayed
        // OnDisable must not take it away from the scene that replaced it.
        public static bool Detach(Attachment attachment)
        {
            // A null or stale attachment returns false and changes nothing.
            if (attachment == null || !ReferenceEquals(s_attached, attachment)) return false;
            s_attached = null;
            return true;
        }

        public static void Poll()
        {
            s_server?.Poll();
        }

        // Shots that arrived while nobody was attached, taken (and cleared) once.
        public static int TakeDroppedWhileLoading()
        {
            int dropped = s_droppedWhileLoading;
            s_droppedWhileLoading = 0;
            return dropped;
        }

        public static void Shutdown()
        {
            DirectLink.Shutdown();
            Stop();
            // Clearing the attachment means a server built later delivers nothing until a host
            // attaches again.
            s_attached = null;
            s_droppedWhileLoading = 0;
        }

        private static void HandleShot(Shot shot)
        {
            var attached = s_attached;
            if (attached == null)
            {
                // Arrived between scenes: nobody is listening.
                s_droppedWhileLoading++;
                GolfLog.Info(LogCategory, $"Ignored shot #{shot?.ShotNumber ?? 0}: it came in while the game was loading.");
                return;
            }
            attached.Shots?.Invoke(shot);
        }

        private static void HandleStatus(OpenConnectStatus status)
        {
            s_attached?.Status?.Invoke(status);
        }

        private static void Stop()
        {
            var server = s_server;
            if (server == null) return;
            // The field is cleared and handlers removed before Dispose, so events raised during
            // disposal reach nobody.
            s_server = null;
            server.ShotReceived -= HandleShot;
            server.StatusChanged -= HandleStatus;
            server.Traffic -= MonitorTestLog.Shared.Observe;
            server.Dispose();
        }

        private static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            Application.quitting += Shutdown;
        }

        // Each editor Play starts fresh: the link and the static diagnostics logs are
        // cleared so a second session doesn't show the first one's data.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnPlay()
        {
            // Statics survive between editor Plays when domain reload is off, so the link is shut
            // down before the first scene loads.
            Shutdown();
            DiagnosticsRing.Shared.Clear();
            MonitorTestLog.Shared.Clear();
            MonitorCapture.ClearLast();
        }
    }
}
