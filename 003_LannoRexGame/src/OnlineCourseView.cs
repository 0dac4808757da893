/*
 * Holds, fixed once built, all one online course row shows: the cloud summary, local copy state,
 * tags and tone, and the primary action with its label, visibility, enabled state and optional
 * two-press arming text. Null strings and a null tag list are stored as empty values, so readers
 * need no null checks.
 */
using System.Collections.Generic;
using LannoRex.Cloud;

namespace LannoRex.Game
{
    public sealed class OnlineCourseView
    {
        /// <summary>
        /// Internal, so only this assembly builds views; course and copy are stored as given, even
        /// when null.
        /// </summary>
        internal OnlineCourseView(CloudCourseSummary course, bool yours, LocalCourseCopy copy, LocalCopyState local,
                                  IReadOnlyList<string> tags, CloudTagTone tone, string line,
                                  OnlineCourseAction primary, string primaryLabel, bool primaryVisible,
                                  bool primaryEnabled, string armLabel, string armNote,
                                  bool canUnpublish, bool canDelete, string detail)
        {
            Course = course;
            Yours = yours;
            Copy = copy;
            Local = local;
            // A null list becomes an empty array, so Tag yields an empty string; tags A and B join
            // as "A   ·   B".
            Tags = tags ?? new string[0];
            Tone = tone;
            Line = line ?? string.Empty;
            Primary = primary;
            PrimaryLabel = primaryLabel ?? string.Empty;
            PrimaryVisible = primaryVisible;
            PrimaryEnabled = primaryEnabled;
            ArmLabel = armLabel ?? string.Empty;
            ArmNote = armNote ?? string.Empty;
            CanUnpublish = canUnpublish;
            CanDelete = canDelete;
            Detail = detail ?? string.Empty;
        }

        public CloudCourseSummary Course { get; }

        /// <summary>Whether this is one of your own courses.</summary>
        public bool Yours { get; }

        /// <summary>This course's local copy.</summary>
        public LocalCourseCopy Copy { get; }

        public LocalCopyState Local { get; }

        public IReadOnlyList<string> Tags { get; }

        /// <summary><c>Tags</c> joined for display.</summary>
        public string Tag => string.Join("   ·   ", Tags);

        public CloudTagTone Tone { get; }

        /// <summary>The secondary line.</summary>
        public string Line { get; }

        public OnlineCourseAction Primary { get; }
        public string PrimaryLabel { get; }
        public bool PrimaryVisible { get; }
        public bool PrimaryEnabled { get; }

        /// <summary>Empty unless the action takes two presses.</summary>
        public string ArmLabel { get; }
        public string ArmNote { get; }
        /// <summary>
        /// Safe because the constructor stores a null ArmLabel as empty; any non-empty label, even
        /// a space, means two presses.
        /// </summary>
        public bool NeedsTwoPresses => ArmLabel.Length > 0;

        public bool CanUnpublish { get; }
        public bool CanDelete { get; }

        public string Detail { get; }
    }
}
