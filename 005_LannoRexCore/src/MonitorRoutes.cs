using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// How a launch monitor's shots reach the simulator, and what the options screen should show about it.
    ///
    /// A monitor with a direct route is read by Home Nine itself. A monitor with an OpenConnect route
    /// sends its shots through its own program to the loopback listener. The rest have no route yet.
    /// </summary>
    public static class MonitorRoutes
    {
        /// <summary>
        /// Every named launch monitor, with those that have a direct route first. The picker shows
        /// this order.
        /// </summary>
        public static IReadOnlyList<LaunchMonitorModel> Choices
        {
            // Built fresh on every read, so each call walks LaunchMonitors.All again and hands
            // back a new list the caller may keep.
            get
            {
                var verified = new List<LaunchMonitorModel>();
                var other = new List<LaunchMonitorModel>();
                foreach (LaunchMonitorModel model in LaunchMonitors.All)
                {
                    // The "unknown" placeholder is never offered as a choice; IndexOf therefore
                    // returns -1 for it.
                    if (model.Id == "unknown")
                    {
                        continue;
                    }
                    (DirectFor(model.Id) == DirectMonitor.Off ? other : verified).Add(model);
                }
                // Both lists keep LaunchMonitors.All order, so direct monitors come first in
                // catalogue order, then the rest in catalogue order.
                verified.AddRange(other);
                return verified;
            }
        }

        /// <summary>Which Home Nine-side reader goes with a monitor, if it has one.</summary>
        public static DirectMonitor DirectFor(string modelId)
        {
            // Ids match exactly and case-sensitively here, while IndexOf compares ignoring case;
            // an id in another case gets no direct reader.
            switch (modelId)
            {
                case "flightscope-mevo-plus":
                case "flightscope-mevo-gen2":
                    return DirectMonitor.Mevo;
                case "garmin-r10":
                    return DirectMonitor.R10;
                case "square-golf-omni":
                    return DirectMonitor.Omni;
                case "openlaunch-nova":
                    return DirectMonitor.Nova;
                default:
                    return DirectMonitor.Off;
            }
        }

        /// <summary>How <paramref name="modelId"/> gets to the simulator.</summary>
        public static MonitorRoute RouteFor(string modelId)
        {
            LaunchMonitorModel model = LaunchMonitors.Find(modelId);
            // A model that cannot be found and the "unknown" placeholder both have no route, and
            // the caller is asked to choose one.
            if (model == null || model.Id == "unknown")
            {
                return MonitorRoute.None;
            }
            // A direct reader wins over OpenConnect even when the model's Support would also allow
            // OpenConnect.
            if (DirectFor(model.Id) != DirectMonitor.Off)
            {
                return MonitorRoute.Direct;
            }
            // Every support state other than NotYet counts as an OpenConnect route.
            if (model.Support != MonitorSupport.NotYet)
            {
                return MonitorRoute.OpenConnect;
            }
            return MonitorRoute.NotYet;
        }

        /// <summary>The monitor the settings are playing with.</summary>
        public static string Current(LannoRexSettings settings)
        {
            if (settings == null)
            {
                return "unknown";
            }
            // Blank or whitespace ids fall back to "unknown"; the stored id is trimmed before
            // lookup.
            string chosen = string.IsNullOrWhiteSpace(settings.launchMonitorId)
                ? "unknown"
                : settings.launchMonitorId.Trim();
            // The direct monitor setting is asked first, then the catalogue; an id in neither
            // gives "unknown".
            return DirectMonitors.ModelId(settings.directMonitor, chosen) ?? LaunchMonitors.Find(chosen)?.Id ?? "unknown";
        }

        /// <summary>
        /// Chooses a monitor and its route. Choosing a monitor with an OpenConnect route turns the
        /// listener on, because that choice only means something with the feed it expects.
        /// </summary>
        public static void Choose(LannoRexSettings draft, string modelId)
        {
            if (draft == null)
            {
                return;
            }
            // An unfound id is stored as the Unknown model's id, so the draft never keeps an id
            // the catalogue lacks.
            LaunchMonitorModel model = LaunchMonitors.Find(modelId) ?? LaunchMonitors.Unknown;
            draft.launchMonitorId = model.Id;
            // Set on every choice, so choosing a monitor without a direct reader clears any
            // earlier reader to Off.
            draft.directMonitor = DirectFor(model.Id);
            if (RouteFor(model.Id) == MonitorRoute.OpenConnect)
            {
                // The listener is only turned on here, never off: moving away from an OpenConnect
                // monitor leaves it as it was.
                draft.openConnectEnabled = true;
            }
        }

        /// <summary>The setup line for a monitor, in one place the options screen can show.</summary>
        public static string Steps(string modelId)
        {
            if (RouteFor(modelId) == MonitorRoute.None)
            {
                return "Choose your launch monitor, and this page shows how to connect it.";
            }
            // Direct monitors get a short line of their own; the longer MonitorSetup lines for
            // them also tell the player to choose the monitor, which is already done here.
            switch (DirectFor(modelId))
            {
                case DirectMonitor.Mevo:
                    return "Close FS Golf, and join this computer to the Mevo's Wi-Fi.";
                case DirectMonitor.R10:
                    return "Pair the R10 in your Bluetooth settings, and close the Garmin Golf app.";
                case DirectMonitor.Omni:
                    return "Close the Square Golf app on any phone or tablet.";
                case DirectMonitor.Nova:
                    return "Keep the Nova on the same network as this computer. FIND NOVA lists the ones it can see.";
                default:
                    // A monitor with a route but no line of its own gets the general Open API
                    // advice.
                    return MonitorSetup.StepsFor(modelId) ?? MonitorSetup.GeneralSteps;
            }
        }

        /// <summary>
        /// The support state of the chosen monitor, worded the way the picker's list is. Empty when
        /// nothing real is chosen.
        /// </summary>
        public static string SupportLine(string modelId)
        {
            LaunchMonitorModel model = LaunchMonitors.Find(modelId);
            if (model == null || model.Id == "unknown")
            {
                // Empty rather than null, so the screen can show the line as it stands.
                return string.Empty;
            }
            return MonitorSupports.Word(model.Support) + "   ·   " + MonitorSupports.Sentence(model.Support);
        }

        /// <summary>The picker's row for a model, or -1 when it is not offered.</summary>
        public static int IndexOf(string modelId)
        {
            IReadOnlyList<LaunchMonitorModel> choices = Choices;
            for (int i = 0; i < choices.Count; i++)
            {
                // Case is ignored so an id stored in another case still finds its row.
                if (string.Equals(choices[i].Id, modelId, System.StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
