using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    // THE ONE COPY OF THE SHORT GAME BEING PLAYED.
    //
    // It is deliberately NOT saved. It lives exactly as long as the run
    // it stands for and is forgotten when play starts up again.
    public static class ShortGameSession
    {
        // What was asked for. Null means ordinary play.
        public static ShortGameSetup Selected { get; private set; }
        // The course it is played on. Null for the practice range.
        public static CourseSpec Course { get; private set; }

        // True while a short game is chosen.
        public static bool IsSelected => Selected != null;
        // True for a practice-ground game, or for one that has no course.
        public static bool OnPracticeGround =>
            Selected != null && (Selected.OnPracticeGround || Course == null);

        /// <summary>
        /// Runs at subsystem registration, before any scene loads, so a run started without a fresh
        /// domain still begins in ordinary play.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Forget()
        {
            Selected = null;
            Course = null;
        }

        // Chosen before the tee. A practice-ground game, or one with no
        // course, forgets the course.
        public static void Select(ShortGameSetup setup, CourseSpec course)
        {
            // A null setup means ordinary play, so any earlier choice is cleared rather than kept.
            if (setup == null)
            {
                Clear();
                return;
            }

            // The session keeps its own sanitized copy, so later edits to the caller's setup do
            // not reach it.
            var selected = setup.Clone();
            selected.Sanitize();
            // The setup's course name is emptied along with the course, so Selected and Course
            // always agree that there is none.
            if (selected.OnPracticeGround || course == null)
            {
                selected.Course = string.Empty;
                course = null;
            }
            Selected = selected;
            Course = course;
        }

        // A mid-play change. The game, the course and the hole stay what
        // the choice named, so whatever arrives with them is dropped.
        internal static void Change(ShortGameSetup setup)
        {
            if (setup == null || Selected == null)
                return;

            // Sanitize runs before the fixed fields are copied back, so it can never alter the
            // kind, course or hole already chosen.
            var selected = setup.Clone();
            selected.Sanitize();
            selected.Kind = Selected.Kind;
            selected.Course = Selected.Course;
            selected.Hole = Selected.Hole;
            Selected = selected;
        }

        public static void Clear()
        {
            Selected = null;
            Course = null;
        }

        // The short game's overrides, applied on top of the round's
        // conditions: greens, firmness and a calm wind.
        public static void Adjust(PlayingConditions conditions)
        {
            // Read once, so a Clear or Select during the call cannot mix two setups.
            ShortGameSetup selected = Selected;
            if (selected == null || conditions == null)
                return;

            // A null result leaves the round's own value, so only the settings the game names are
            // overridden.
            GreenSpeed? speed = ShortGameText.SpeedOf(selected.Greens);
            if (speed.HasValue)
                conditions.greens = speed.Value;

            Firmness? firmness = ShortGameText.FirmnessOf(selected.Firmness);
            if (firmness.HasValue)
                conditions.firmness = firmness.Value;

            if (selected.CalmWind)
            {
                conditions.windSpeedMps = 0;
                conditions.gustMps = 0;
            }
        }

        // The round's putt-read switch outside a short game; inside one,
        // the game's own.
        public static bool PuttRead(LannoRexSettings settings)
        {
            ShortGameSetup selected = Selected;
            // With no settings at all, the read counts as on.
            if (selected == null)
                return settings == null || settings.puttRead;
            return selected.PuttRead;
        }

        // What a putt's guide may show: none without a read.
        public static PuttGuide Guide(LannoRexSettings settings)
        {
            if (!PuttRead(settings))
                return PuttGuide.Off;
            // With a read but no settings, the default guide is shown.
            return settings == null ? PuttGuide.AimPole : settings.puttGuide;
        }
    }
}
