/*
 * Builds a tester's problem report from the facts it was opened with and the diagnostics ring,
 * sizes it, and renders it two ways. Build passes every free-text field through Short, which
 * trims, redacts and caps it, and redacts each ring line and raw shot. It then calls FitToLimit,
 * which uses the SizeOf estimate to drop the oldest log lines, then the player log, then the
 * capture. Parts turns the report into screen cards and Text into a plain-text file body. CleanAll
 * re-applies the same bounds to a report whose fields may have changed since Build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LannoRex.Core
{
    public static class ProblemReports
    {
        #region Sizes

        // One file comfortably inside a standard 8 MB attachment limit: a report
        // is never split, the oldest material is dropped instead, so the tester
        // always sends the one file.
        public const int MaxBytes = 2 * 1024 * 1024;
        /// <summary>
        /// 2,097,152 × 31 / 32 = 2,031,616 bytes, which leaves 65,536 bytes of headroom because
        /// SizeOf only estimates the serialized size.
        /// </summary>
        public const int TargetBytes = MaxBytes * 31 / 32;
        public const int MaxDescriptionChars = 2000;
        public const int MaxShortChars = 200;

        // The newest part of Player.log.
        public const int PlayerLogLines = 400;
        /// <summary>
        /// Applied after the line count, so 400 very long lines are still held to 262,144
        /// characters.
        /// </summary>
        public const int PlayerLogChars = 256 * 1024;

        public const int MaxCaptureChars = 256 * 1024;

        #endregion

        #region Building

        // Every carried line is redacted and cut as it is adopted, and the
        // report is trimmed to fit one attachment.
        // The monitor facts (ProblemReportFacts) are whatever the report was
        // opened with: there is no second registry to keep them in sync with.
        public static ProblemReport Build(ProblemReportFacts facts, DiagnosticsRing ring)
        {
            // A null facts object is treated as an empty one, and Short maps each null string to
            // empty before trimming it.
            facts = facts ?? new ProblemReportFacts();
            var report = new ProblemReport
            {
                description = Short(facts.Description, MaxDescriptionChars),
                gameVersion = Short(facts.GameVersion, MaxShortChars),
                os = Short(facts.Os, MaxShortChars),
                monitorModel = Short(String.IsNullOrWhiteSpace(facts.MonitorModel) ? "unknown"
                                     : facts.MonitorModel, MaxShortChars),
                monitorLink = Short(facts.MonitorLink, MaxShortChars),
                monitorHost = Short(facts.MonitorHost, MaxShortChars),
                monitorPort = facts.MonitorPort,
                connectedDevice = Short(facts.ConnectedDevice, MaxShortChars),
                linkStatus = Short(facts.LinkStatus, MaxShortChars),
                capture = Short(facts.Capture, MaxCaptureChars),
                playerLog = facts.IncludePlayerLog
                    ? Redaction.Clean(Tail(facts.PlayerLog, PlayerLogLines, PlayerLogChars))
                    : ""
            };
            if (ring != null)
            {
                // Entries are appended in the order the ring yields them, and FitToLimit later
                // removes from index 0.
                foreach (string line in ring.Lines())
                {
                    report.logLines.Add(Redaction.Clean(line));
                }
                foreach (RawShotRecord record in ring.Shots())
                {
                    report.rawShots.Add(Redaction.Clean(record.ToString()));
                }
            }
            // Sizing runs last, so it measures the redacted text, whose length can differ from the
            // raw text.
            FitToLimit(report);
            return report;
        }

        // The same content laid out the way the report screen lays it out: one
        // card per line, so the player sees the whole report in plain
        // language, never as code.
        public static List<ProblemReportPart> Parts(ProblemReport report)
        {
            var parts = new List<ProblemReportPart>();
            // A null report yields an empty list rather than an exception.
            if (report == null)
            {
                return parts;
            }
            // The card shows only the description's length, for example "57 characters", never the
            // typed text.
            parts.Add(new ProblemReportPart("YOUR DESCRIPTION",
                report.description.Length == 0 ? "Nothing typed yet."
                    : Plural(report.description.Length, "character")));
            parts.Add(new ProblemReportPart("GAME VERSION", Or(report.gameVersion, "Unknown")));
            parts.Add(new ProblemReportPart("COMPUTER", Or(report.os, "Unknown")));
            parts.Add(new ProblemReportPart("LAUNCH MONITOR",
                LaunchMonitors.FindOrUnknown(report.monitorModel).FullName));
            parts.Add(new ProblemReportPart("LINK",
                Or(report.monitorLink, "NONE") + Where(report)));
            if (report.connectedDevice.Length > 0)
            {
                parts.Add(new ProblemReportPart("CONNECTED", report.connectedDevice));
            }
            if (report.linkStatus.Length > 0)
            {
                parts.Add(new ProblemReportPart("STATUS", report.linkStatus));
            }
            parts.Add(new ProblemReportPart("LOG LINES", report.logLines.Count == 0
                ? "None yet."
                : Plural(report.logLines.Count, "line") + " from the launch monitor links."));
            parts.Add(new ProblemReportPart("RAW SHOTS", report.rawShots.Count == 0
                ? "None yet."
                : Plural(report.rawShots.Count, "shot") + ", as the monitor sent them."));
            // The capture card is left out entirely when there is no capture, unlike PLAYER.LOG,
            // which always gets a card.
            if (report.capture.Length > 0)
            {
                parts.Add(new ProblemReportPart("CAPTURE",
                    Plural(CountLines(report.capture), "line") + " heard by MONITOR TEST > CAPTURE."));
            }
            parts.Add(new ProblemReportPart("PLAYER.LOG", report.playerLog.Length == 0
                ? "Not included."
                : "The last " + Plural(CountLines(report.playerLog), "line") + "."));
            return parts;
        }

        // The complete report as text: the description, the log lines, the raw
        // shots, the capture and the newest lines of the game's own player log.
        public static string Text(ProblemReport report, string heading = null)
        {
            var text = new StringBuilder();
            // A null or empty heading adds no line, so the text starts with the fixed title.
            if (!String.IsNullOrEmpty(heading))
            {
                text.Append(heading).Append('\n');
            }
            text.Append("Home Nine problem report\n");
            text.Append("Game version: ").Append(Or(report.gameVersion, "unknown")).Append('\n');
            text.Append("Computer: ").Append(Or(report.os, "unknown")).Append('\n');
            text.Append("Launch monitor: ")
                .Append(LaunchMonitors.FindOrUnknown(report.monitorModel).FullName)
                .Append(" (").Append(Or(report.monitorModel, "unknown")).Append(")\n");
            text.Append("Link: ").Append(Or(report.monitorLink, "NONE"))
                .Append(Where(report)).Append('\n');
            if (report.connectedDevice.Length > 0)
            {
                text.Append("Connected: ").Append(report.connectedDevice).Append('\n');
            }
            if (report.linkStatus.Length > 0)
            {
                text.Append("Status: ").Append(report.linkStatus).Append('\n');
            }
            // An empty description prints as "(nothing typed)", so this section always has a body
            // line.
            text.Append("\n== What the tester was doing ==\n")
                .Append(Or(report.description, "(nothing typed)")).Append('\n');
            Section(text, "Log lines", report.logLines);
            Section(text, "Raw shots", report.rawShots);
            if (report.capture.Length > 0)
            {
                text.Append("\n== Capture ==\n").Append(report.capture).Append('\n');
            }
            if (report.playerLog.Length > 0)
            {
                text.Append("\n== End of Player.log ==\n").Append(report.playerLog).Append('\n');
            }
            return text.ToString();
        }

        // Final pass over a report: cut every field to bound, redact again,
        // keep only the newest lines and shots, and reset an impossible port.
        public static void CleanAll(ProblemReport report)
        {
            if (report == null)
            {
                return;
            }
            // Short redacts as well as cuts, so any text edited after Build is redacted again
            // here.
            report.description = Short(report.description, MaxDescriptionChars);
            report.gameVersion = Short(report.gameVersion, MaxShortChars);
            report.os = Short(report.os, MaxShortChars);
            report.monitorModel = Short(report.monitorModel, MaxShortChars);
            report.monitorLink = Short(report.monitorLink, MaxShortChars);
            report.monitorHost = Short(report.monitorHost, MaxShortChars);
            report.connectedDevice = Short(report.connectedDevice, MaxShortChars);
            report.linkStatus = Short(report.linkStatus, MaxShortChars);
            report.capture = Short(report.capture, MaxCaptureChars);
            // Capped at MaxCaptureChars, which equals PlayerLogChars (262,144).
            report.playerLog = Short(report.playerLog, MaxCaptureChars);
            // Keeps the newest 2000 log lines at up to 1064 characters each, and the newest 25 raw
            // shots at up to 4200 characters each.
            report.logLines = CleanList(report.logLines, 2000, 1064);
            report.rawShots = CleanList(report.rawShots, 25, 4200);
            // A port outside 0–65535 is reset to 0, and Where prints no port when it is 0.
            if (report.monitorPort < 0 || report.monitorPort > 65535)
            {
                report.monitorPort = 0;
            }
        }

        // The last n lines of the text, most recent last, trimmed to bound.
        public static string Tail(string text, int lines, int chars)
        {
            // An empty text or a non-positive bound gives an empty string.
            if (String.IsNullOrEmpty(text) || lines <= 0 || chars <= 0)
            {
                return "";
            }
            // CRLF is normalized and trailing newlines are dropped, so a final blank line does not
            // use up one of the kept lines.
            string all = text.Replace("\r\n", "\n").TrimEnd('\n', '\r');
            int start = 0;
            // Walks backwards from newline to newline, and on the lines-th one sets start just
            // after it. For "a\nb\nc" with lines = 2: first at = 3, then at = 1, so start = 2 and
            // the result is "b\nc". With fewer newlines than lines, the loop breaks with start
            // still 0 and returns the whole text.
            for (int end = all.Length - 1, n = 0; n < lines && end >= 0; n++)
            {
                int at = all.LastIndexOf('\n', end);
                if (at < 0)
                {
                    break;
                }
                if (n == lines - 1)
                {
                    start = at + 1;
                }
                end = at - 1;
            }
            // The character cap applies after the line cut and keeps the newest characters, so the
            // result may begin mid-line.
            if (all.Length - start > chars)
            {
                start = all.Length - chars;
            }
            return all.Substring(start);
        }

        // What the report weighs once serialized: close enough to its JSON, far
        // cheaper than serializing a report a dozen times.
        public static long SizeOf(ProblemReport report)
        {
            long size = 1024; // the brackets, the keys, the settings
            size += Bytes(report.description) + Bytes(report.gameVersion) + Bytes(report.os)
                  + Bytes(report.monitorModel) + Bytes(report.monitorLink)
                  + Bytes(report.monitorHost) + Bytes(report.connectedDevice)
                  + Bytes(report.linkStatus) + Bytes(report.playerLog) + Bytes(report.capture);
            foreach (string line in report.logLines)
            {
                // Four extra bytes per entry allow for its two quotes, a comma and some slack.
                size += Bytes(line) + 4;
            }
            foreach (string shot in report.rawShots)
            {
                size += Bytes(shot) + 4;
            }
            return size;
        }

        // Drop the oldest log lines (then the player log and the capture) until
        // the report fits: nothing carried is worth the whole report.
        public static void FitToLimit(ProblemReport report)
        {
            long size = SizeOf(report);
            int drop = 0;
            // The size is updated by subtraction as lines are dropped, so the report is measured
            // only once before the loop. The loop stops early once every log line is gone.
            while (size > TargetBytes && drop < report.logLines.Count)
            {
                size -= Bytes(report.logLines[drop]) + 4;
                drop++;
            }
            if (drop > 0)
            {
                report.logLines.RemoveRange(0, drop);
            }
            // If the report is still too large with no log lines left, the whole player log goes.
            // Then SizeOf is recomputed and the capture goes too if needed. The description and
            // raw shots are never dropped here.
            if (size > TargetBytes)
            {
                report.playerLog = "";
            }
            if (SizeOf(report) > TargetBytes)
            {
                report.capture = "";
            }
        }

        static long Bytes(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return 0;
            }
            // Quotes, backslashes and control characters are counted as
            // six-byte escapes, to be on the safe side.
            long escaped = 0;
            foreach (char c in text)
            {
                // UTF-8 already counts such a character as one byte, and adding 5 makes six. For
                // example, a"b counts 3 + 5 = 8.
                if (c == '"' || c == '\\' || c < 0x20)
                {
                    escaped += 5;
                }
            }
            return Encoding.UTF8.GetByteCount(text) + escaped;
        }

        static List<string> CleanList(List<string> list, int maxCount, int maxChars)
        {
            var clean = new List<string>();
            if (list == null)
            {
                return clean;
            }
            // Starts maxCount entries from the end so the newest are kept: with 30 entries and
            // maxCount 25, copying starts at index 5.
            for (int i = Math.Max(0, list.Count - maxCount); i < list.Count; i++)
            {
                clean.Add(Short(list[i], maxChars));
            }
            return clean;
        }

        #endregion

        #region Text version

        static void Section(StringBuilder text, string title, List<string> lines)
        {
            // The heading carries the entry count, for example "== Raw shots (3) ==", printed even
            // when the list is empty.
            text.Append("\n== ").Append(title).Append(" (")
                .Append(lines.Count.ToString(CultureInfo.InvariantCulture)).Append(") ==\n");
            foreach (string line in lines)
            {
                text.Append(line).Append('\n');
            }
        }

        static string Where(ProblemReport report)
        {
            if (report.monitorHost.Length == 0)
            {
                return "";
            }
            // Renders as " · host:port", or " · host" when the port is 0 or less. With no host it
            // adds nothing.
            return " · " + report.monitorHost
                + (report.monitorPort > 0 ? ":" + report.monitorPort.ToString(CultureInfo.InvariantCulture) : "");
        }

        // Trimmed, redacted and capped.
        static string Short(string text, int max)
        {
            // Redaction runs before the cut, so a secret is matched while its full pattern is
            // still present rather than after truncation has broken it.
            return DiagnosticsRing.Cut(Redaction.Clean((text ?? "").Trim()), max);
        }

        static string Or(string text, string fallback)
        {
            // Whitespace-only text counts as missing and gets the fallback.
            return String.IsNullOrWhiteSpace(text) ? fallback : text;
        }

        static string Plural(int count, string noun)
        {
            // The invariant "N0" format groups thousands: 2000 gives "2,000 lines", and only a
            // count of exactly 1 is singular, so 0 gives "0 lines".
            return count.ToString("N0", CultureInfo.InvariantCulture) + " " + noun + (count == 1 ? "" : "s");
        }

        static int CountLines(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return 0;
            }
            int lines = 1;
            // Trailing newlines do not start a further line: "a\nb\n" counts 2.
            string trimmed = text.TrimEnd('\n');
            foreach (char c in trimmed)
            {
                if (c == '\n')
                {
                    lines++;
                }
            }
            return lines;
        }

        #endregion
    }
}
