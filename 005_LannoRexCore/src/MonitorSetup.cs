/*
 * Maps launch monitor model ids to one-sentence setup instructions. StepsFor gives a model's own
 * sentence, General gives the shared fallback sentence for any named monitor, and All exposes the
 * whole table. MonitorRoutes.Steps uses StepsFor, falling back to GeneralSteps, for monitors that
 * have no direct reader.
 */
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// What to do, in a sentence each, to get a launch monitor's shots to Home Nine.
    ///
    /// The wording is plain English and does not depend on how the shots reach the simulator.
    /// </summary>
    public static class MonitorSetup
    {
        /// <summary>
        /// Returns the model's own sentence, or null when the id is null or not in the table. The
        /// lookup is ordinal and case-sensitive, so "Garmin-R10" finds nothing.
        /// </summary>
        public static string StepsFor(string modelId)
        {
            string steps;
            // The null test must come first, because Dictionary.TryGetValue throws on a null key.
            return modelId != null && s_steps.TryGetValue(modelId, out steps) ? steps : null;
        }

        /// <summary>The general advice for a named monitor, or null when no monitor is named.</summary>
        public static string General(string modelId)
        {
            // Ignores the table. For example, General("garmin-r10") returns GeneralSteps rather
            // than the R10 sentence. Only the exact strings "unknown" and "other", or an empty id,
            // give null.
            return string.IsNullOrEmpty(modelId) || modelId == "unknown" || modelId == "other" ? null : GeneralSteps;
        }

        /// <summary>
        /// Yields every model id paired with its sentence. Several ids share one sentence, so the
        /// values repeat.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> All
        {
            get
            {
                return s_steps;
            }
        }

        /// <summary>
        /// These constants let several model ids share one sentence, so the wording changes in one
        /// place.
        /// </summary>
        private const string Mevo = "Choose your Mevo under SETTINGS > LAUNCH MONITOR, close FS Golf, and join this computer to the Mevo's Wi-Fi.";
        private const string Foresight = "Home Nine can't take shots from this monitor yet. Foresight links it only to GSPro's own program.";
        private const string Bushnell = "Home Nine can't take shots from this monitor yet. Bushnell links it only to GSPro's own program.";
        private const string Uneekor = "Run Uneekor VIEW, then the MLM2PRO-GSPro Connector set to Uneekor. Set its window names to Home Nine.";

        /// <summary>The line for a monitor that has no line of its own.</summary>
        public const string GeneralSteps = "If your monitor's software can send shots to GSPro's Open API, point it at this computer, port 921.";

        /// <summary>
        /// Each key must appear only once. The collection initializer calls Add, which throws on a
        /// duplicate key when the type is first used.
        /// </summary>
        private static readonly Dictionary<string, string> s_steps = new Dictionary<string, string>
        {
            { "flightscope-mevo-plus", Mevo },
            { "flightscope-mevo-gen2", Mevo },
            { "flightscope-x3", "Home Nine can't take shots from an X3 yet. Try MONITOR TEST > CAPTURE and send us a report." },
            { "foresight-gcquad", Foresight },
            { "foresight-gc3", Foresight },
            { "foresight-gchawk", Foresight },
            { "foresight-falcon", Foresight },
            { "bushnell-launch-pro", Bushnell },
            { "bushnell-lpi", Bushnell },
            { "skytrak", "SkyTrak's app doesn't send shots to other programs anymore, so Home Nine can't take them." },
            { "skytrak-plus", "Run the community OpenSkyPlus program for your SkyTrak+. It sends Open Connect to this computer, port 921." },
            { "skytrak-st-max", "SkyTrak's app doesn't send shots to other programs anymore, so Home Nine can't take them." },
            { "uneekor-eye-xo", Uneekor },
            { "uneekor-eye-xo2", Uneekor },
            { "uneekor-eye-mini", Uneekor },
            { "uneekor-eye-mini-lite", Uneekor },
            { "uneekor-qed", Uneekor },
            { "garmin-r10", "Choose the R10 under SETTINGS > LAUNCH MONITOR, pair it in your Bluetooth settings, and close the Garmin Golf app." },
            { "garmin-r50", "Home Nine can't take shots from an R50 yet. Garmin links it only to GSPro's own program." },
            { "rapsodo-mlm2pro", "Run the MLM2PRO-GSPro Connector, choose Rapsodo MLM2PRO BT, keep 127.0.0.1 and port 921, and press Connect." },
            { "protee-vx", "Run the community VX Connector in OpenAPI Compatible mode, then pick GSPro in ProTee Labs and press Connect." },
            { "openlaunch-nova", "Choose the Nova under SETTINGS > LAUNCH MONITOR, and keep it on the same network as this computer." },
            { "fullswing-kit", "Home Nine can't take shots from a KIT yet. Full Swing links it only to GSPro's own program." },
            { "trackman", "Trackman doesn't send shots to other programs, so Home Nine can't take them." },
            { "ernest-es-tour-plus", "Pair the ES Tour Plus in Windows, then run the ES16 Connector, pointed at 127.0.0.1, port 921." },
            { "square-golf", "Run SQG GSPro Connect from Square Golf. Connect the Square first, then press its GSPro button." },
            { "square-golf-omni", "Choose the Omni under SETTINGS > LAUNCH MONITOR, and close the Square Golf app on any phone or tablet." }
        };
    }
}
