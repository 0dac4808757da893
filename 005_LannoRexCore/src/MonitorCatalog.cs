using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// How well a named monitor is known to work with the game.
    /// </summary>
    public enum MonitorSupport
    {
        /// <summary>Might work; someone with the device needs to try it.</summary>
        NeedsTesters,

        /// <summary>Has been played with a real device.</summary>
        Tested,

        /// <summary>Should work, but has not been played with a real device yet.</summary>
        ShouldWork,

        /// <summary>Cannot send shots to the game yet.</summary>
        NotYet,
    }

    /// <summary>
    /// The status word and the sentence the launch-monitor menu shows beside the name.
    /// </summary>
    public static class MonitorSupports
    {
        /// <summary>"TESTED" / "SHOULD WORK" / "NOT YET" / "NEEDS TESTERS", for the compact row.</summary>
        public static string Word(MonitorSupport support)
        {
            switch (support)
            {
                case MonitorSupport.Tested: return "TESTED";
                case MonitorSupport.ShouldWork: return "SHOULD WORK";
                case MonitorSupport.NotYet: return "NOT YET";
                // Covers NeedsTesters and any undefined enum value.
                default: return "NEEDS TESTERS";
            }
        }

        /// <summary>The full sentence shown when the device is the one on screen.</summary>
        public static string Sentence(MonitorSupport support)
        {
            switch (support)
            {
                case MonitorSupport.Tested: return "We've played with this one.";
                case MonitorSupport.ShouldWork: return "This should work. We haven't played with a real one yet.";
                case MonitorSupport.NotYet: return "This one can't send shots to Home Nine yet.";
            }
            // Reached for NeedsTesters and any undefined value, matching the fallback in Word.
            return "This might work. We need someone with one to try it.";
        }
    }

    /// <summary>One device the launch monitor picker knows by name, plus what we believe it reports.</summary>
    public sealed class LaunchMonitorModel
    {
        internal LaunchMonitorModel(string id, string vendor, string name, MonitorTechnology technology,
            bool clubData, MonitorSupport support = MonitorSupport.NeedsTesters)
        {
            Id = id;
            Vendor = vendor;
            Name = name;
            Technology = technology;
            ReportsClubData = clubData;
            Support = support;
        }

        /// <summary>Stable identifier written into shot records. Never localized, never shown to anyone.</summary>
        public string Id { get; }

        /// <summary>The maker, as printed on the device.</summary>
        public string Vendor { get; }

        /// <summary>The model name as printed on the device, without the vendor prefix.</summary>
        public string Name { get; }

        /// <summary>Which sensors the device uses.</summary>
        public MonitorTechnology Technology { get; }

        /// <summary>
        /// Whether this model is believed to report club and impact data.
        /// </summary>
        public bool ReportsClubData { get; }

        /// <summary>How well this device is known to work, told next to its name as a quiet status word.</summary>
        public MonitorSupport Support { get; }

        /// <summary>The vendor and model together, for rows and for records. "Other" is already a complete name.</summary>
        public string FullName
        {
            get
            {
                if (string.IsNullOrEmpty(Vendor)) return Name;
                // A Name contained in the Vendor prefix, or missing, gives just the vendor;
                // "Other" and "Not set" take the first branch and give the name.
                if (string.IsNullOrEmpty(Name) || Vendor.StartsWith(Name, StringComparison.OrdinalIgnoreCase)) return Vendor;
                // Avoids a doubled vendor: "SkyTrak" with "SkyTrak+" shows "SkyTrak+", not
                // "SkyTrak SkyTrak+".
                return Name.StartsWith(Vendor, StringComparison.OrdinalIgnoreCase) ? Name : Vendor + " " + Name;
            }
        }

        /// <summary>Shows the full name.</summary>
        public override string ToString()
        {
            return FullName;
        }
    }

    /// <summary>
    /// The launch monitors the picker knows by name.
    /// </summary>
    public static class LaunchMonitors
    {
        /// <summary>The id of the entry for a monitor that has not been chosen.</summary>
        public const string UnknownId = "unknown";

        /// <summary>
        /// The id of the escape hatch for gear the catalog does not name.
        /// </summary>
        public const string OtherId = "other";

        /// <summary>
        /// The table the picker lists, "Not set" first and "Other" last.
        /// </summary>
        public static IReadOnlyList<LaunchMonitorModel> All { get { return s_all; } }

        /// <summary>The entry for a monitor that has not been chosen.</summary>
        public static LaunchMonitorModel Unknown { get { return s_all[0]; } }

        /// <summary>The entry for gear the catalog does not name.</summary>
        public static LaunchMonitorModel Other { get { return s_all[s_all.Length - 1]; } }

        /// <summary>
        /// Unknown and Other read this array by position, so the "Not set" entry must stay first
        /// and "Other" last.
        /// </summary>
        static readonly LaunchMonitorModel[] s_all =
        {
            new LaunchMonitorModel(UnknownId, string.Empty, "Not set", MonitorTechnology.Unknown, false),

            new LaunchMonitorModel("flightscope-mevo-plus", "FlightScope", "Mevo+", MonitorTechnology.Radar, true, MonitorSupport.ShouldWork),
            new LaunchMonitorModel("flightscope-mevo-gen2", "FlightScope", "Mevo Gen2", MonitorTechnology.Radar, true, MonitorSupport.Tested),
            new LaunchMonitorModel("flightscope-x3", "FlightScope", "X3", MonitorTechnology.Radar, true, MonitorSupport.NotYet),
            new LaunchMonitorModel("foresight-gcquad", "Foresight", "GCQuad", MonitorTechnology.Photometric, true, MonitorSupport.NotYet),
            new LaunchMonitorModel("foresight-gc3", "Foresight", "GC3", MonitorTechnology.Photometric, true, MonitorSupport.NotYet),
            new LaunchMonitorModel("foresight-gchawk", "Foresight", "GCHawk", MonitorTechnology.Photometric, true, MonitorSupport.NotYet),
            new LaunchMonitorModel("foresight-falcon", "Foresight", "Falcon", MonitorTechnology.Photometric, true, MonitorSupport.NotYet),
            new LaunchMonitorModel("bushnell-launch-pro", "Bushnell", "Launch Pro", MonitorTechnology.Photometric, true, MonitorSupport.NotYet),
            new LaunchMonitorModel("bushnell-lpi", "Bushnell", "LPi", MonitorTechnology.Photometric, true, MonitorSupport.NotYet),

            new LaunchMonitorModel("skytrak", "SkyTrak", "SkyTrak", MonitorTechnology.Photometric, false, MonitorSupport.NotYet),
            new LaunchMonitorModel("skytrak-plus", "SkyTrak", "SkyTrak+", MonitorTechnology.Combined, true, MonitorSupport.NeedsTesters),
            new LaunchMonitorModel("skytrak-st-max", "SkyTrak", "ST MAX", MonitorTechnology.Combined, true, MonitorSupport.NotYet),
            new LaunchMonitorModel("uneekor-eye-xo", "Uneekor", "EYE XO", MonitorTechnology.Photometric, true, MonitorSupport.NeedsTesters),
            new LaunchMonitorModel("uneekor-eye-xo2", "Uneekor", "EYE XO2", MonitorTechnology.Photometric, true, MonitorSupport.NeedsTesters),
            new LaunchMonitorModel("uneekor-eye-mini", "Uneekor", "EYE MINI", MonitorTechnology.Photometric, true, MonitorSupport.NeedsTesters),
            new LaunchMonitorModel("uneekor-eye-mini-lite", "Uneekor", "EYE MINI LITE", MonitorTechnology.Photometric, true, MonitorSupport.NeedsTesters),
            new LaunchMonitorModel("uneekor-qed", "Uneekor", "QED", MonitorTechnology.Photometric, true, MonitorSupport.NeedsTesters),
            new LaunchMonitorModel("garmin-r10", "Garmin", "Approach R10", MonitorTechnology.Radar, true, MonitorSupport.NeedsTesters),
            new LaunchMonitorModel("garmin-r50", "Garmin", "Approach R50", MonitorTechnology.Combined, true, MonitorSupport.NotYet),
            new LaunchMonitorModel("rapsodo-mlm2pro", "Rapsodo", "MLM2PRO", MonitorTechnology.Combined, true, MonitorSupport.ShouldWork),
            new LaunchMonitorModel("protee-vx", "ProTee", "VX", MonitorTechnology.Photometric, true, MonitorSupport.NeedsTesters),
            new LaunchMonitorModel("openlaunch-nova", "Open Launch", "Nova", MonitorTechnology.Combined, false, MonitorSupport.NeedsTesters),
            new LaunchMonitorModel("fullswing-kit", "Full Swing", "KIT", MonitorTechnology.Radar, true, MonitorSupport.NotYet),
            new LaunchMonitorModel("trackman", "Trackman", "Trackman", MonitorTechnology.Combined, true, MonitorSupport.NotYet),
            new LaunchMonitorModel("ernest-es-tour-plus", "Ernest Sports", "ES Tour Plus", MonitorTechnology.Combined, true, MonitorSupport.NeedsTesters),
            new LaunchMonitorModel("square-golf", "Square Golf", "Square", MonitorTechnology.Photometric, true, MonitorSupport.ShouldWork),
            new LaunchMonitorModel("square-golf-omni", "Square Golf", "Omni", MonitorTechnology.Photometric, true, MonitorSupport.NeedsTesters),

            new LaunchMonitorModel(OtherId, string.Empty, "Other", MonitorTechnology.Unknown, false, MonitorSupport.NeedsTesters),
        };

        /// <summary>Looks up a model by its stored id; null for an unknown or blank id.</summary>
        public static LaunchMonitorModel Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            // Ids match after trimming and ignoring case, so " Trackman " finds "trackman".
            string normalized = id.Trim();
            foreach (var model in s_all)
            {
                if (string.Equals(model.Id, normalized, StringComparison.OrdinalIgnoreCase)) return model;
            }
            return null;
        }

        /// <summary>Like <see cref="Find"/>, but an id the catalog has never heard of becomes the "Not set" entry.</summary>
        public static LaunchMonitorModel FindOrUnknown(string id)
        {
            // Blank and unrecognised ids both land on "Not set"; a null result never reaches the
            // caller.
            return Find(id) ?? Unknown;
        }

        /// <summary>
        /// The catalog entry a device name refers to, matched on whole words.
        /// </summary>
        /// <remarks>
        /// A name that maps to nothing here returns <see langword="null"/>, leaving the caller to decide what to show.
        /// </remarks>
        public static LaunchMonitorModel Recognize(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return null;
            // Lowercased so the patterns below, all written lowercase, match with an ordinal
            // search.
            string value = deviceId.Trim().ToLowerInvariant();

            // Model names first, vendor names only as a last resort, so a name that carries
            // both resolves to the model.
            if (Mentions(value, "x3")) return Find("flightscope-x3");
            if (Mentions(value, "protee") || Mentions(value, "vx")) return Find("protee-vx");
            if (Mentions(value, "nova") || Mentions(value, "open launch") || Mentions(value, "openlaunch")) return Find("openlaunch-nova");
            if (Mentions(value, "lpi")) return Find("bushnell-lpi");
            if (Mentions(value, "falcon")) return Find("foresight-falcon");
            if (Mentions(value, "st max")) return Find("skytrak-st-max");
            if (Mentions(value, "mevo+") || Mentions(value, "mevo plus")) return Find("flightscope-mevo-plus");
            if (Mentions(value, "mevo")) return Find("flightscope-mevo-gen2");
            if (Mentions(value, "gcquad")) return Find("foresight-gcquad");
            if (Mentions(value, "gchawk")) return Find("foresight-gchawk");
            if (Mentions(value, "gc3")) return Find("foresight-gc3");
            if (Mentions(value, "launch pro")) return Find("bushnell-launch-pro");
            if (Mentions(value, "skytrak+") || Mentions(value, "skytrak plus")) return Find("skytrak-plus");
            if (Mentions(value, "skytrak")) return Find("skytrak");
            if (Mentions(value, "eye xo2") || Mentions(value, "xo2")) return Find("uneekor-eye-xo2");
            if (Mentions(value, "eye xo")) return Find("uneekor-eye-xo");
            if (Mentions(value, "eye mini lite") || Mentions(value, "mini lite")) return Find("uneekor-eye-mini-lite");
            if (Mentions(value, "eye mini")) return Find("uneekor-eye-mini");
            if (Mentions(value, "qed")) return Find("uneekor-qed");
            if (Mentions(value, "r50")) return Find("garmin-r50");
            if (Mentions(value, "r10")) return Find("garmin-r10");
            if (Mentions(value, "mlm2pro") || Mentions(value, "mlm2")) return Find("rapsodo-mlm2pro");
            // A bare "kit" anywhere as a whole word maps to this entry.
            if (Mentions(value, "kit")) return Find("fullswing-kit");
            if (Mentions(value, "trackman")) return Find("trackman");
            if (Mentions(value, "es tour")) return Find("ernest-es-tour-plus");
            if (Mentions(value, "omni")) return Find("square-golf-omni");
            if (Mentions(value, "square")) return Find("square-golf");

            // Vendor-only names fall back to one chosen model of that vendor.
            if (Mentions(value, "flightscope")) return Find("flightscope-mevo-plus");
            if (Mentions(value, "foresight")) return Find("foresight-gc3");
            if (Mentions(value, "uneekor")) return Find("uneekor-eye-xo");
            if (Mentions(value, "garmin")) return Find("garmin-r10");
            return null;
        }

        static bool Mentions(string text, string word)
        {
            int index = 0;
            // Keeps searching after a match that sits inside a longer word, so "mevo" in "mevox
            // mevo" is still found.
            while ((index = text.IndexOf(word, index, StringComparison.Ordinal)) >= 0)
            {
                // A word boundary is any non-letter, non-digit, so "gc3" does not match "gc30" but
                // does match "gc3-01".
                bool start = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
                int end = index + word.Length;
                bool finish = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                if (start && finish) return true;
                // Resumes after the rejected match; the patterns here are short enough that
                // skipping its length misses no overlap they need.
                index = end;
            }
            return false;
        }
    }
}
