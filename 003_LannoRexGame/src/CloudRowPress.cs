using LannoRex.Core;
using LannoRex.Cloud;

namespace LannoRex.Game
{
    /// <summary>
    /// What one press of a labelled cloud-row button will do. Refused: nothing happens, the
    /// note says why. Armed: the first press puts the armed label and note up. Now: do it.
    /// </summary>
    public sealed class CloudPress
    {
        /// <summary>
        /// Null label or note become empty, so readers never need a null check.
        /// </summary>
        private CloudPress(CloudPressKind kind, string label, string note)
        {
            Kind = kind;
            Label = label ?? string.Empty;
            Note = note ?? string.Empty;
        }

        public CloudPressKind Kind { get; }

        /// <summary>The armed press's label. Empty for the other presses.</summary>
        public string Label { get; }

        /// <summary>The press's note. Empty when there is nothing to say.</summary>
        public string Note { get; }

        public static CloudPress Refused(string note)
        {
            return new CloudPress(CloudPressKind.Refuse, string.Empty, note);
        }

        public static CloudPress Armed(string label, string note)
        {
            return new CloudPress(CloudPressKind.Arm, label, note);
        }

        /// <summary>
        /// One shared instance; it holds no state that can change, so sharing it is harmless.
        /// </summary>
        public static readonly CloudPress Now = new CloudPress(CloudPressKind.Act, string.Empty, string.Empty);
    }

    /// <summary>
    /// How one press of one labelled cloud-row button resolves: act now, arm a second press, or
    /// refuse with a plain note.
    /// </summary>
    public static class CloudRowPress
    {
        /// <summary>The refusal for saving under the name of a built-in course.</summary>
        public const string BuiltInName = "That is the name of a built-in course: give yours another name first.";

        /// <summary>The key that tells buttons apart: their element and their action.</summary>
        public static string KeyFor(CloudRowButton button)
        {
            // A button with the same element and action gets the same key, so an arm taken on one
            // is seen as held by the other.
            return button == null ? null : button.Element + "|" + button.Action;
        }

        /// <summary>
        /// One labelled cloud-row button's state: the armed label on the button that is armed,
        /// its own label on every other, disabled while a request is out unless it retries.
        /// No button on the element: hidden and disabled.
        /// </summary>
        public static CloudButtonState Present(CloudRowView view, string element,
            TwoPressArm arm, bool anyRequestOut)
        {
            var button = view == null ? null : view.OnElement(element);
            // A missing view or element yields a hidden, disabled state rather than null.
            if (button == null) return new CloudButtonState { Visible = false, Label = string.Empty, Enabled = false };
            var holding = arm != null && arm.Holds(KeyFor(button));
            // Retry stays pressable while another request is out; every other action waits.
            var allowed = button.Action == CloudRowAction.Retry || !anyRequestOut;
            return new CloudButtonState
            {
                Visible = true,
                Label = holding ? arm.Label : button.Label,
                Enabled = button.Enabled && allowed
            };
        }

        /// <summary>
        /// Saving: refused under a built-in course's name or with a refusal, two presses where
        /// the plan asks for a confirmation, otherwise one.
        /// </summary>
        public static CloudPress ForSave(bool builtInName, SaveRequest plan, string refusal)
        {
            // The built-in name check comes first, so its note wins over any other refusal.
            if (builtInName) return CloudPress.Refused(BuiltInName);
            if (!string.IsNullOrEmpty(refusal)) return CloudPress.Refused(refusal);
            // A null plan counts as needing no confirmation and acts at once.
            if (plan != null && plan.Confirm != SaveConfirm.None) return CloudPress.Armed(plan.ArmLabel, plan.ArmNote);
            return CloudPress.Now;
        }

        /// <summary>Two presses to publish a course, unless it is refused.</summary>
        public static CloudPress ForPublish(string refusal, CourseSpec course, string owner)
        {
            if (!string.IsNullOrEmpty(refusal)) return CloudPress.Refused(refusal);
            return CloudPress.Armed(CloudCourseNotes.Armed("PUBLISH"), CloudCourseNotes.PublishArm(course, owner));
        }

        /// <summary>Two presses to delete a cloud course.</summary>
        public static CloudPress ForDelete(string courseName, string owner, bool published)
        {
            return CloudPress.Armed(CloudCourseNotes.Armed("DELETE"), CloudCourseNotes.DeleteArm(courseName, owner, published));
        }

        /// <summary>Two presses to take a cloud version over the copy kept here.</summary>
        public static CloudPress ForGetVersion(string courseName, int revision)
        {
            return CloudPress.Armed(CloudCourseNotes.Armed("REPLACE THIS COPY"), CloudCourseNotes.GetVersionArm(courseName, revision));
        }

        /// <summary>
        /// An online card's primary button: refused when there is no course or the button is
        /// not shown and enabled, otherwise one or two presses as the card says.
        /// </summary>
        public static CloudPress ForPrimary(OnlineCourseView view)
        {
            // An empty refusal note means the press does nothing and says nothing.
            if (view == null || view.Course == null || view.Primary == OnlineCourseAction.None
                || !view.PrimaryVisible || !view.PrimaryEnabled) return CloudPress.Refused(string.Empty);
            if (!view.NeedsTwoPresses) return CloudPress.Now;
            return CloudPress.Armed(view.ArmLabel, view.ArmNote);
        }

        /// <summary>DELETE from an online card, with the same two presses the card's button promises.</summary>
        public static CloudPress ForOnlineDelete(CloudCourseSummary row, string owner)
        {
            return row == null ? CloudPress.Refused(string.Empty)
                : ForDelete(string.IsNullOrWhiteSpace(row.name) ? "this course" : row.name, owner, row.published);
        }

        /// <summary>
        /// Returns null for null inputs. When the link yields no note and the file came from this
        /// server, a note is built as if the file were downloaded from it.
        /// </summary>
        public static string LocalDeleteNote(LocalCourseInputs inputs)
        {
            if (inputs == null) return null;
            var server = inputs.Server;
            var note = CloudCourseNotes.DeletedLocally(inputs.Link, server, StillInCloud(inputs));
            var fromServer = inputs.DownloadedFrom;
            if (note != null || fromServer == null || !fromServer.IsFrom(server)) return note;
            return CloudCourseNotes.DeletedLocally(new CourseCloudLink { kind = "downloaded", server = server }, server, null);
        }

        /// <summary>
        /// Three-way answer: true when a usable link exists; false only when the link's course
        /// belongs to this account and the listing has loaded (so its absence is known); null when
        /// it cannot be told.
        /// </summary>
        private static bool? StillInCloud(LocalCourseInputs inputs)
        {
            var link = inputs.Link;
            if (inputs.UsableLink != null) return true;
            if (link != null && link.IsInCloudOf(inputs.Listing.AccountId)
                && inputs.Listing.State == CloudListState.Loaded) return false;
            return null;
        }
    }
}
