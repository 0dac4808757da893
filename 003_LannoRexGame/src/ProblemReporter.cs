/*
 * Collects what a problem report needs: description, game version, OS, launch monitor, link
 * details, last monitor capture and optionally the player log tail. It also saves finished reports
 * as text under the persistent data folder. Gather settles the link kind in order: direct link,
 * then Open Connect settings, then mock or none. The connected device text then merges in what the
 * Open Connect host last saw. Reading the log and saving a copy return null on file errors instead
 * of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    public static class ProblemReporter
    {
        public const string Folder = "Reports";
        
        private const int PlayerLogReadBytes = 512 * 1024;

        public static ProblemReportFacts Gather(LannoRexSettings settings, OpenConnectHost host, bool mock, string description, bool includePlayerLog)
        {
            // Null settings become defaults so the field reads below cannot throw.
            settings = settings ?? new LannoRexSettings();
            var facts = new ProblemReportFacts
            {
                Description = description ?? string.Empty,
                GameVersion = Application.version,
                Os = SystemInfo.operatingSystem,
                MonitorModel = string.IsNullOrEmpty(settings.launchMonitorId) ? "unknown" : settings.launchMonitorId,
                IncludePlayerLog = includePlayerLog,
                PlayerLog = includePlayerLog ? ReadPlayerLogTail() : null,
                Capture = MonitorCapture.Last != null ? MonitorCapture.Last.Text() : string.Empty,
            };

            if (DirectLink.IsOn)
            {
                facts.MonitorLink = "DIRECT LINK " + DirectMonitors.ShortName(DirectLink.Kind)
                    + (settings.openConnectEnabled ? " + OPEN CONNECT" : string.Empty);
                SplitHostPort(DirectLink.Where, out facts.MonitorHost, out facts.MonitorPort);
                // When DirectLink.Where has no port, a fixed port per monitor kind is filled in;
                // other kinds stay 0.
                if (facts.MonitorPort == 0)
                {
                    facts.MonitorPort = DirectLink.Kind == DirectMonitor.Mevo ? 5100
                        : DirectLink.Kind == DirectMonitor.Nova ? 2921 : 0;
                }
                facts.ConnectedDevice = DirectLink.DeviceName ?? string.Empty;
                var firmware = DirectLink.Firmware;
                if (!string.IsNullOrEmpty(firmware))
                {
                    facts.ConnectedDevice += (facts.ConnectedDevice.Length > 0 ? ", " : string.Empty) + "firmware " + firmware;
                }
            }
            else if (settings.openConnectEnabled)
            {
                facts.MonitorLink = "OPEN CONNECT";
                facts.MonitorHost = settings.host;
                facts.MonitorPort = settings.port;
            }
            else
            {
                facts.MonitorLink = mock ? "MOCK SHOTS" : "NONE";
            }
            if (host != null)
            {
                // The host's last device id is preferred; its status detail counts only while it
                // has connections.
                var device = host.LastDeviceId ?? (host.ConnectionCount > 0 ? host.StatusDetail : string.Empty);
                // Example: direct text "Unit A, firmware 2" with host device "Unit A" stays as it
                // is, since it already contains it; host device "Unit B" gives "Unit A, firmware 2
                // + Unit B".
                if (!string.IsNullOrEmpty(device) && string.IsNullOrEmpty(facts.ConnectedDevice))
                {
                    facts.ConnectedDevice = device;
                }
                else if (!string.IsNullOrEmpty(device) && !facts.ConnectedDevice.Contains(device))
                {
                    facts.ConnectedDevice = facts.ConnectedDevice + " + " + device;
                }
            }
            var state = OpenConnectHost.Check(host, mock, false);
            facts.LinkStatus = state.Text;
            return facts;
        }

        /// <summary>
        /// Returns the last PlayerLogReadBytes of the player log decoded as UTF-8, or null when
        /// there is no log or it cannot be read.
        /// </summary>
        public static string ReadPlayerLogTail()
        {
            var path = Application.consoleLogPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            try
            {
                // FileShare.ReadWrite lets the file open while the player is still writing to it.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var start = Math.Max(0L, stream.Length - PlayerLogReadBytes);
                    stream.Seek(start, SeekOrigin.Begin);
                    var bytes = new byte[stream.Length - start];
                    var count = 0;
                    // Read may return fewer bytes than asked, so this loops until the buffer is
                    // full or the stream ends, and decodes only the bytes that arrived.
                    while (count < bytes.Length)
                    {
                        var n = stream.Read(bytes, count, bytes.Length - count);
                        if (n <= 0)
                        {
                            break;
                        }
                        count += n;
                    }
                    return Encoding.UTF8.GetString(bytes, 0, count);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes Reports/name.txt, replacing any file of that name, and returns its path; on
        /// failure it logs a warning and returns null.
        /// </summary>
        public static string SaveCopy(ProblemReport report, string name)
        {
            try
            {
                var folder = Path.Combine(Application.persistentDataPath, Folder);
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, name + ".txt");
                // No byte order mark is written, and invariant culture keeps the month and AM/PM
                // text the same in every locale.
                File.WriteAllText(path, ProblemReports.Text(report, "Saved " + DateTime.Now.ToString("MMMM d, yyyy h:mm tt", CultureInfo.InvariantCulture) + "."), new UTF8Encoding(false));
                return path;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                GolfLog.Warn("App", "A copy of the problem report could not be saved: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Splits only when there is exactly one colon, not in first place, followed by an integer.
        /// "box:2921" gives "box" and 2921, while an IPv6 address or ":80" stays whole with port 0.
        /// </summary>
        public static void SplitHostPort(string where, out string host, out int port)
        {
            host = (where ?? string.Empty).Trim();
            port = 0;
            var colon = host.LastIndexOf(':');
            if (colon > 0 && host.IndexOf(':') == colon
                && int.TryParse(host.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                port = value;
                host = host.Substring(0, colon);
            }
        }
    }
}
