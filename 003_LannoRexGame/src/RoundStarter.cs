using System;
using LannoRex.Cloud;
using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Everything that happens before a round proper: any startup that has more than one button to press
    /// or one thing to decide happens HERE, and the menus all come through here too — a round begins
    /// from one door, so the second door can't be left behind.
    /// </summary>
    public static class RoundStarter
    {
        /// <summary>
        /// Each player's own tees, one per seat.
        /// </summary>
        public static void Start(CourseSpec course, TeeSet[] tees, RoundTie tie, string courseSceneName)
        {
            // Null holes and no event kept: the whole course is played and any tour week is given
            // up.
            Start(course, tees, tie, courseSceneName, null, false);
        }

        /// <summary>Every seat from one set of tees.</summary>
        public static void Start(CourseSpec course, TeeSet tees, RoundTie tie, string courseSceneName)
        {
            // The one set of tees is copied into every one of the four seats, so seats never
            // differ.
            Start(course, ForEveryPlayer(tees), tie, courseSceneName, null, false);
        }

        /// <summary>
        /// The same round again, over a run of the course's holes — the last nine, say, of a game that
        /// ran all eighteen.
        /// </summary>
        public static void Start(CourseSpec course, TeeSet[] tees, RoundTie tie, string courseSceneName, RoundHoles holes)
        {
            Start(course, tees, tie, courseSceneName, holes, false);
        }

        /// <summary>
        /// The entry of a tour week (<see cref="TourWeekEntry"/>).
        /// Starting an ordinary round gives up the week; <paramref name="keepEvent"/> keeps it, and the
        /// holes played are then the week's own (<see cref="TourWeekEntry.LobbyHoles"/>).
        /// </summary>
        internal static void Start(CourseSpec course, TeeSet[] tees, RoundTie tie, string courseSceneName, bool keepEvent)
        {
            // Null holes here because a kept event replaces them with the week's own lobby holes
            // anyway.
            Start(course, tees, tie, courseSceneName, null, keepEvent);
        }

        // The one door. A null <paramref name="holes"/> plays the whole course; anything else plays that
        // run of it.
        private static void Start(CourseSpec course, TeeSet[] tees, RoundTie tie, string courseSceneName, RoundHoles? holes, bool keepEvent)
        {
            // The licence is proved at the DOOR, here.
            if (Locked(GameFeature.Courses)) return;

            // Only a round that keeps the event leaves the tour week in place; every other start
            // restores it first.
            if (!keepEvent) TourWeekEntry.Restore();

            // Drill, watch and short-game selections are cleared so the coming scene sees only
            // this round as the launch's one fact.
            CourseDrill.Clear();
            RoundWatch.Clear();
            ShortGameSession.Clear();
            PauseMenu.BeginActivity();

            // The course being handed to the coming scene.
            CoursePlayer.Selected = course;
            CoursePlayer.SelectedTees = tees;
            // When the event is kept, the holes passed in are ignored in favour of the week's own.
            CoursePlayer.SelectedHoles = keepEvent ? TourWeekEntry.LobbyHoles(course) : holes;
            // And a fresh round never resumes one set before it: a number left over from last time would
            // bring that round — a different course, a different scorecard — back to life.
            CoursePlayer.Continuing = null;

            // Save this round on THIS course.
            RoundRecorder.SelectedCloudCourse = tie;

            // Both flags are dropped before loading so input from a menu or text box does not
            // carry into the round.
            GameInput.TextEntryActive = false;
            GameInput.MenuOpen = false;

            // Resolves the actual run played, so the loading screen names its first hole: First is
            // 0-based, so First 9 reads "HOLE 10".
            var played = CoursePlayer.HolesOf(course, CoursePlayer.SelectedHoles, null);
            ScreenCurtain.Load(courseSceneName,
                course != null ? course.name : string.Empty,
                "HOLE " + (played.First + 1),
                FirstHoleOf(course, played));
        }

        /// <summary>
        /// Carry a saved round on — from the main menu (resume the newest) or the Course Records (resume
        /// any). The round and its course arrive together, because a scorecard drawn against a course
        /// that isn't there is nothing.
        /// </summary>
        public static void Continue(SavedRound round, CourseSpec course, string courseSceneName)
        {
            // Both are required: a continued round is meaningless without the course its scorecard
            // was drawn on.
            if (round == null) throw new ArgumentNullException("round");
            if (course == null) throw new ArgumentNullException("course");
            if (Locked(GameFeature.Courses)) return;

            // A continued round always gives up the tour week; there is no keepEvent path here.
            TourWeekEntry.Restore();

            CourseDrill.Clear();
            RoundWatch.Clear();
            ShortGameSession.Clear();
            PauseMenu.BeginActivity();

            CoursePlayer.Selected = course;
            CoursePlayer.SelectedTees = round.Tees();
            // Null holes with Continuing set: the saved round, not a hole run, decides where play
            // picks up.
            CoursePlayer.SelectedHoles = null;
            CoursePlayer.Continuing = round;
            // No cloud tie on a continued round, so it is not stamped with a course id.
            RoundRecorder.SelectedCloudCourse = null;
            GameInput.TextEntryActive = false;
            GameInput.MenuOpen = false;

            // Clamps the saved next hole into 1..hole count, so a stale or zero value still names
            // a real hole: nextHole 0 reads "HOLE 1", 25 on 18 holes reads "HOLE 18".
            int hole = Math.Max(1, Math.Min(course.holes.Count, round.nextHole));
            ScreenCurtain.Load(courseSceneName, course.name, "HOLE " + hole, "PAR " + course.holes[hole - 1].par + "   ·   ROUND CONTINUED");
        }

        /// <summary>The line under the hole on the loading screen.</summary>
        public static string FirstHoleOf(CourseSpec course, RoundHoles holes)
        {
            // Empty text for a missing course or a first hole off the end, rather than an index
            // error.
            if (course == null || course.holes == null || course.holes.Count == 0
                || holes.First < 0 || holes.First >= course.holes.Count) return string.Empty;

            // A practice run's own name, not the one the holes would give it.
            string mode = holes.IsPractice ? RoundHoles.KindName(RoundHolesKind.One, course.holes.Count) : holes.Name;
            return "PAR " + course.holes[holes.First].par + "   ·   " + mode;
        }

        /// <summary>
        /// A drill's own loading screen: nobody playing a round comes through it, and there is no
        /// "first hole" in a drill.
        /// </summary>
        public static void StartDrill(DrillSetup setup, string courseSceneName)
        {
            // A drill sets CourseDrill.Selected but leaves CoursePlayer.Selected as it was, since
            // the drill names no course.
            if (setup == null) throw new ArgumentNullException("setup");
            if (Locked(GameFeature.Drills)) return;

            TourWeekEntry.Restore();

            // Tournament id, round number and conditions are reset so nothing from an event is
            // recorded against the drill.
            RoundRecorder.SelectedTournamentId = null;
            RoundRecorder.SelectedRoundNumber = 0;
            RoundRecorder.SelectedConditionsKey = string.Empty;
            RoundWatch.Clear();
            ShortGameSession.Clear();
            CourseDrill.Selected = setup;
            PauseMenu.BeginActivity();

            // Tees, holes and continued round are nulled so the scene cannot mistake the drill for
            // a round.
            CoursePlayer.SelectedTees = null;
            CoursePlayer.SelectedHoles = null;
            CoursePlayer.Continuing = null;
            RoundRecorder.SelectedCloudCourse = null;
            GameInput.TextEntryActive = false;
            GameInput.MenuOpen = false;

            ScreenCurtain.Load(courseSceneName, "PRACTICE", "DRILL", string.Empty);
        }

        /// <summary>
        /// Watching a kept round from the start, over the course it was played ON. Nothing is recorded
        /// while watching, and the event is given up with the rest: a replayed round is not this week's
        /// score.
        /// </summary>
        public static void StartWatching(WatchedRound round, CourseSpec course, string courseSceneName)
        {
            // Watching checks no licence, unlike every other start here.
            if (round == null) throw new ArgumentNullException("round");
            if (course == null) throw new ArgumentNullException("course");

            TourWeekEntry.Restore();

            RoundRecorder.SelectedTournamentId = null;
            RoundRecorder.SelectedRoundNumber = 0;
            RoundRecorder.SelectedConditionsKey = string.Empty;
            RoundRecorder.SelectedCloudCourse = null;
            CourseDrill.Clear();
            ShortGameSession.Clear();
            RoundWatch.Select(round);
            PauseMenu.BeginActivity();

            // The course AND the tees it was played from — a hole's own playing length is whatever its
            // tee says.
            CoursePlayer.Selected = course;
            // The replay's single tee set fills all four seats.
            CoursePlayer.SelectedTees = ForEveryPlayer(round.Replay.tees);
            CoursePlayer.SelectedHoles = null;
            CoursePlayer.Continuing = null;
            GameInput.TextEntryActive = false;
            GameInput.MenuOpen = false;

            ScreenCurtain.Load(courseSceneName, "WATCHING A ROUND", course.name, string.Empty);
        }

        /// <summary>
        /// A short-game setup's own loading screen — practice ground or course hole. A practice-ground
        /// setup reaches the range WITHOUT a course behind it; otherwise the one chosen hole of the
        /// course is played.
        /// </summary>
        public static void StartShortGame(ShortGameSetup setup, CourseSpec course, string courseSceneName)
        {
            if (setup == null) throw new ArgumentNullException("setup");
            if (Locked(GameFeature.ShortGame)) return;

            TourWeekEntry.Restore();

            RoundRecorder.SelectedTournamentId = null;
            RoundRecorder.SelectedRoundNumber = 0;
            RoundRecorder.SelectedConditionsKey = string.Empty;
            RoundRecorder.SelectedCloudCourse = null;
            CourseDrill.Clear();
            RoundWatch.Clear();
            // A practice-ground setup is selected with no course, even if one was passed in.
            ShortGameSession.Select(setup, setup.OnPracticeGround ? null : course);
            PauseMenu.BeginActivity();

            CoursePlayer.SelectedTees = null;
            CoursePlayer.Continuing = null;
            CoursePlayer.SelectedHoles = null;

            string line;
            // Reads the session back rather than the setup, so the branch follows what Select
            // actually stored.
            if (ShortGameSession.OnPracticeGround)
            {
                line = PracticeGround.HoleName(ShortGameSession.Selected.PracticeHole);
            }
            else
            {
                // Only the course-hole branch sets CoursePlayer.Selected; the practice ground
                // leaves it as it was.
                CoursePlayer.Selected = course;
                // Clamps the chosen hole into 0..count-1 before it becomes a one-hole run: hole 20
                // on 18 holes plays index 17, shown as "HOLE 18".
                int hole = Math.Max(0, Math.Min(course.holes.Count - 1, ShortGameSession.Selected.Hole));
                CoursePlayer.SelectedHoles = RoundHoles.One(hole, course.holes.Count);
                line = course.name + "   ·   HOLE " + (hole + 1);
            }
            GameInput.TextEntryActive = false;
            GameInput.MenuOpen = false;

            ScreenCurtain.Load(courseSceneName, "SHORT GAME", ShortGameText.Title(setup.Kind), line);
        }

        // Refuses a feature the licence doesn't cover, and logs why.
        private static bool Locked(GameFeature feature)
        {
            // A null reason means licensed; any text is the refusal logged below.
            string why = GameLicense.Check(feature);
            if (why == null) return false;
            GolfLog.Warn("License", feature + " was refused: " + why);
            return true;
        }

        /// <summary>The same set of tees for every seat.</summary>
        public static TeeSet[] ForEveryPlayer(TeeSet tees)
        {
            // Four seats, the fixed size every tee array built here has.
            var seats = new TeeSet[4];
            for (int seat = 0; seat < seats.Length; seat++) seats[seat] = tees;
            return seats;
        }
    }
}
