/*
 * Sets up a golf round on an overlay sheet built in code, and offers a change of tees during a
 * round already under way. ShowBeforeRound fills a set of draft fields from the saved settings.
 * ShowDuringRound fills them from the live round instead. Show then builds or reuses the overlay
 * and calls Fill, which clears and rebuilds every row from those fields. Each button changes a
 * field, records its own name as the focus to restore, and calls Fill again. ConfirmTees either
 * applies the tees to the live round, moves from step one to step two, or saves the choices to
 * settings and starts the round.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using LannoRex.Core;

namespace LannoRex.Game
{
    // The sheet that sets up a round: the tees and the holes, then how the round is played.
    // Mid-round it only offers a change of tees.
    internal sealed class TeePickerScreen
    {
        /// <summary>
        /// Supplies the app and its settings, the host object, the course menu overlay, the display
        /// units and whether the course menu is open.
        /// </summary>
        readonly CourseMenuContext _ui;
        VisualElement _teeOverlay;
        Label _teeTitle;
        Label _teeCourse;
        VisualElement _teePlayers;
        VisualElement _teeHolesRow;
        VisualElement _teeHolesChoices;
        Label _teeNote;
        Button _teeConfirm;
        CourseSpec _teeCourseSpec;
        /// <summary>
        /// One entry per player, by player index, holding the tees the sheet currently shows as
        /// chosen. It stays empty until a show method sizes it. SameTees returns null while it is
        /// empty.
        /// </summary>
        TeeSet[] _teeDraft = new TeeSet[0];
        /// <summary>
        /// At a new round, Show replaces this with one for the course. Mid-round, ShowDuringRound
        /// takes the round's own.
        /// </summary>
        TeeYardage _teeYardage;
        /// <summary>
        /// The player whose selected tee button takes the focus at the next FillTeePlayers.
        /// FillTeePlayers sets it back to -1 once the rows are built, so the focus moves only after
        /// a press, an opening or a step back.
        /// </summary>
        int _teeFocusPlayer = -1;
        /// <summary>
        /// Set only while a mid-round change is on the sheet. Covered, Format and every "offered"
        /// property test it to tell the two modes apart. Hide clears it.
        /// </summary>
        CoursePlayer _teeRound;
        /// <summary>
        /// Called once by Hide when the sheet closes.
        /// </summary>
        Action _teeClosed;
        /// <summary>
        /// Always held normalised by On to the course's hole count, so comparing it with another
        /// normalised span tells whether the choice changed.
        /// </summary>
        RoundHoles _teeHoles;
        /// <summary>
        /// Null when the holes are not offered: a round of the whole course, a mid-round change, or
        /// a choice with nothing to offer. FillHoles hides the holes row while it is null.
        /// </summary>
        HolesChoice _teeHolesChoice;
        // How long to wait after the choice of holes stops changing before planning the first hole,
        // so that quick changes do not plan it again and again.
        const long PlanSettleMs = 350;
        /// <summary>
        /// Each planning request and each Show raises this counter. A delayed plan runs only if the
        /// counter still holds the value taken when it was scheduled, so only the last of several
        /// quick requests goes through.
        /// </summary>
        int _teePlanGeneration;
        VisualElement _teeScoringRow;
        VisualElement _teeScoringChoices;
        RoundScoring _teeScoring;
        /// <summary>
        /// The name of the scoring button to focus again after the next rebuild. FillScoring reads
        /// it and then clears it, as the other focus strings are read and cleared by their own
        /// rows.
        /// </summary>
        string _teeScoringFocus;
        VisualElement _teeTeamsRow;
        VisualElement _teeTeamsChoices;
        /// <summary>
        /// The pairing index passed to TeamSides. The swap button advances it with NextPairing.
        /// </summary>
        int _teePairing;
        TeamPlay _teePlay;
        string _teeTeamsFocus;
        VisualElement _teeRulesRow;
        VisualElement _teeRulesChoices;
        MulliganRule _teeMulligans;
        MaxScoreRule _teeMaxScore;
        OutOfBoundsRule _teeOutOfBounds;
        string _teeRulesFocus;

        // The step the sheet is on: 0 the tees and the holes, 1 the rest. A round being changed is one step only.
        int _teeStep;
        RoundFormat _teeFormat;
        bool _teeClosest;
        bool _teeLongDrive;
        /// <summary>
        /// Gives the order of the format cards and the line under each name. FillFormat skips any
        /// format that RoundFormats.Allows rejects for the number of players.
        /// </summary>
        static readonly (RoundFormat Format, string Detail)[] s_formats = new[]
        {
            (RoundFormat.StrokePlay,     "Every stroke counts."),
            (RoundFormat.Stableford, "Points against par."),
            (RoundFormat.MatchPlay,      "Win a hole outright."),
            (RoundFormat.Skins, "Two players, hole by hole."),
            (RoundFormat.Scramble,   "The team plays its best shot."),
            (RoundFormat.BestBall,   "Each side counts its best score."),
            (RoundFormat.AlternateShot,  "Partners share one ball."),
            (RoundFormat.Shamble,    "The best drive, then your own ball."),
        };
        Label _teeStepLabel;
        ScrollView _teeHow;
        VisualElement _teeFormatChoices;
        VisualElement _teeSideRow;
        VisualElement _teeSideChoices;
        /// <summary>
        /// Null means no format card takes the focus. An empty string means the card of the format
        /// already chosen. Any other value is the name of the card last pressed.
        /// </summary>
        string _teeFormatFocus;
        string _teeHolesFocus;

        /// <summary>
        /// Holds the context only. The overlay is built on the first Show, not here.
        /// </summary>
        public TeePickerScreen(CourseMenuContext ui) { _ui = ui; }

        /// <summary>Offer the tees for each player before a round of the whole course.</summary>
        public void ShowBeforeRound(CourseSpec course, Action closed = null) =>
            ShowBeforeRound(course, RoundHoles.All(course.holes.Count), offerHoles: false, closed);

        /// <summary>Offer a choice of holes as well, starting from the given span or one hole.</summary>
        public void ShowBeforeRound(CourseSpec course, RoundHoles holes, Action closed = null, int oneHole = -1) =>
            ShowBeforeRound(course, holes, offerHoles: true, closed, oneHole);

        /// <summary>
        /// Seeds every draft field from the settings before showing. With no app the sheet has one
        /// player on the middle tees, and the defaults written below.
        /// </summary>
        void ShowBeforeRound(CourseSpec course, RoundHoles holes,
                                     bool offerHoles, Action closed, int oneHole = -1)
        {
            // Normalised to the course first, so that the holes choice and SetHoles both compare
            // against the same span.
            _teeHoles = holes.On(course.holes.Count);
            _teeHolesChoice = offerHoles ? new HolesChoice(course.holes.Count, _teeHoles, oneHole) : null;
            // A choice that reports nothing to offer is dropped, so the holes row stays hidden
            // rather than showing a single option.
            if (_teeHolesChoice != null && !_teeHolesChoice.Offered) _teeHolesChoice = null;
            var app = _ui.App;
            // The draft is sized by the app's player count, and each player's remembered tees for
            // this course are looked up by the course name.
            int n = app != null ? app.PlayerCount : 1;
            _teeDraft = new TeeSet[n];
            for (int i = 0; i < n; i++) _teeDraft[i] = app != null && app.Settings != null
                ? app.Settings.PlayerAt(i).TeesFor(course.name) : TeeSet.Middle;
            // The format, scoring, teams and house rules start where they were last left.
            _teeScoring = app != null && app.Settings != null ? app.Settings.scoring : RoundScoring.Gross;
            _teePairing = app != null && app.Settings != null ? TeamSides.PairingOf(app.Settings.teamPairing) : 0;
            _teePlay = app != null && app.Settings != null ? app.Settings.teamPlay : TeamPlay.Match;
            _teeMulligans = app != null && app.Settings != null ? app.Settings.mulligans : MulliganRule.Off;
            _teeMaxScore = app != null && app.Settings != null ? app.Settings.maxScore : MaxScoreRule.Off;
            _teeOutOfBounds = app != null && app.Settings != null ? app.Settings.outOfBounds : OutOfBoundsRule.StrokeAndDistance;
            _teeFormat = app != null && app.Settings != null ? app.Settings.roundFormat : RoundFormat.StrokePlay;
            // A remembered format that the current player count does not allow falls back to
            // stroke play. Otherwise FillFormat would show no card as selected.
            if (!RoundFormats.Allows(_teeFormat, n)) _teeFormat = RoundFormat.StrokePlay;
            // With no settings available, both side games start on.
            _teeClosest = app == null || app.Settings == null || app.Settings.closestToPin;
            _teeLongDrive = app == null || app.Settings == null || app.Settings.longDrive;
            _teeStep = 0;
            _teeRound = null;
            // With no callback given, closing the sheet returns the focus to the course menu's
            // play button. This happens 16 ms later, and only if the course menu is still open,
            // the sheet is not showing again, and the button is still attached to a panel.
            Show(course, closed ?? (() =>
            {
                var play = _ui.Overlay?.Q<Button>("course-play");
                if (play == null) return;
                play.schedule.Execute(() =>
                {
                    if (_ui.IsOpen && !IsShowing && play.panel != null) play.Focus();
                }).ExecuteLater(16);
            }));
        }

        /// <summary>
        /// Offer the tees again mid-round. Nothing done since teeing off is undone: a player who chooses
        /// the tees they are already playing changes nothing, and any who changes theirs is offered it
        /// from the next hole rather than from this one.
        /// </summary>
        public void ShowDuringRound(CoursePlayer round, Action closed)
        {
            // Nothing is shown, and the callback is never called, when there is no round or no
            // course.
            if (round == null || round.Course == null) return;
            // With no card, one player is assumed. Each draft entry starts on the tees that player
            // is playing now.
            int n = round.Card != null ? round.Card.PlayerCount : 1;
            _teeDraft = new TeeSet[n];
            for (int i = 0; i < n; i++) _teeDraft[i] = round.TeesOf(i);
            _teeRound = round;
            _teeYardage = round.Yardage;
            // The holes are fixed once a round is under way, so no choice is offered.
            _teeHolesChoice = null;
            Show(round.Course, closed);
        }

        /// <summary>The holes this player plays, as they stand on the sheet - the whole course by default.</summary>
        public RoundHoles Holes => _teeHoles;

        /// <summary>
        /// Accepted only at a new round with a course on the sheet. The wanted span is normalised
        /// to the course and pushed into the holes choice, so the highlighted card matches it. An
        /// unchanged span returns early, so nothing is planned again. Otherwise the first hole is
        /// planned after the settle delay, and the sheet refills if it is open.
        /// </summary>
        public void SetHoles(RoundHoles holes)
        {
            if (_teeRound != null || _teeCourseSpec == null) return;
            var wanted = holes.On(_teeCourseSpec.holes.Count);
            _teeHolesChoice?.Set(wanted);
            if (wanted == _teeHoles) return;
            _teeHoles = wanted;

            PlanWhenSettled();
            if (IsShowing) Fill();
        }

        void HolesChosen(string focus)
        {
            // Returns early when nothing changed, so the focus name is not kept and SetHoles is
            // not called for a press that only chose the current span again.
            if (_teeRound != null || _teeHolesChoice == null || _teeHolesChoice.Holes == _teeHoles) return;
            _teeHolesFocus = focus;
            SetHoles(_teeHolesChoice.Holes);
        }

        /// <summary>
        /// Waits before planning the first hole of the chosen span. For example, three arrow
        /// presses within 350 ms raise the counter to 5, 6 and 7, and only the callback holding 7
        /// plans. Before the overlay exists there is no scheduler, so the plan runs at once.
        /// </summary>
        void PlanWhenSettled()
        {
            int generation = ++_teePlanGeneration;
            // The course and the holes are captured now, so the delayed plan uses the span as it
            // was when this request was made.
            var course = _teeCourseSpec;
            var holes = _teeHoles;
            if (_teeOverlay == null)
            {
                CoursePlayer.PlanFirstHoleEarly(course, holes);
                return;
            }
            _teeOverlay.schedule.Execute(() =>
            {
                // The plan is also dropped if the sheet has closed, has turned into a mid-round
                // change, or now shows another course.
                if (generation != _teePlanGeneration || !IsShowing || _teeRound != null || course != _teeCourseSpec) return;
                CoursePlayer.PlanFirstHoleEarly(course, holes);
            }).ExecuteLater(PlanSettleMs);
        }

        /// <summary>
        /// Needs all three: the overlay exists, it is attached to a panel, and it is displayed. A
        /// detached overlay therefore counts as not showing, even if its style still says Flex.
        /// </summary>
        public bool IsShowing => _teeOverlay != null && _teeOverlay.panel != null
                                                     && _teeOverlay.style.display == DisplayStyle.Flex;

        public VisualElement Picker => IsShowing ? _teeOverlay : null;

        /// <summary>
        /// Does nothing unless the overlay is displayed, so a second Hide neither blurs nor calls
        /// the callback again. The menu-open flag is then worked out again from the course menu and
        /// the pause menu, because this sheet no longer holds the input.
        /// </summary>
        public void Hide()
        {
            if (_teeOverlay == null || _teeOverlay.style.display != DisplayStyle.Flex) return;
            _teeOverlay.AddToClassList("menu-overlay--hidden");
            _teeOverlay.style.display = DisplayStyle.None;
            var pause = _ui.Host.GetComponent<PauseMenu>();
            GameInput.MenuOpen = _ui.IsOpen || (pause != null && pause.IsOpen);
            _teeOverlay.panel?.focusController?.focusedElement?.Blur();
            _teeRound = null;
            // The callback is taken and cleared before it is called, so a Hide reached from inside
            // it finds nothing to call.
            var done = _teeClosed;
            _teeClosed = null;
            done?.Invoke();
        }

        /// <summary>
        /// When the overlay cannot be built, nothing is shown and the callback is dropped. The
        /// course is set before Fill, because every row reads it.
        /// </summary>
        void Show(CourseSpec course, Action closed)
        {
            if (!BuildTeePicker()) return;
            _teeCourseSpec = course;
            // A mid-round offer keeps the yardage the round set down.
            if (_teeRound == null) _teeYardage = new TeeYardage(course);
            _teeClosed = closed;
            // Raising the counter cancels any plan still waiting from an earlier opening of the
            // sheet.
            ++_teePlanGeneration;
            bool changing = _teeRound != null;
            _teeTitle.text = changing ? "CHANGE TEES" : "SET UP YOUR ROUND";
            // A mid-round change has one step only. ShowBeforeRound already sets the step to 0 at
            // a new round.
            if (changing) _teeStep = 0;
            // The focus starts on the first player's tee.
            _teeFormatFocus = null;
            _teeFocusPlayer = 0;
            _teeHolesFocus = null;
            _teeScoringFocus = null;
            _teeTeamsFocus = null;
            _teeRulesFocus = null;
            Fill();
            GameInput.MenuOpen = true;
            _teeOverlay.style.display = DisplayStyle.Flex;
            // The hidden class comes off 20 ms after the overlay is displayed, and only if the
            // sheet is still showing by then.
            _teeOverlay.schedule.Execute(() =>
            {
                if (IsShowing) _teeOverlay.RemoveFromClassList("menu-overlay--hidden");
            }).ExecuteLater(20);
        }

        // Mid-round, the holes the round covers.
        RoundHoles Covered => _teeRound != null ? _teeRound.Holes : _teeHoles;

        /// <summary>
        /// Rebuilds the whole sheet from the draft fields, and runs after every press. The course
        /// line shows a total length only when every player is on the same tees. The step label,
        /// the rows that are visible and the confirm text all follow from two things: whether a
        /// round is being changed, and which step the sheet is on.
        /// </summary>
        void Fill()
        {
            bool changing = _teeRound != null;
            bool locked = changing && !_teeRound.CanChangeTees;
            var covered = Covered;
            var sameTees = SameTees();
            _teeCourse.text = TeePickerText.CourseLine(_teeCourseSpec, covered,
                                                       sameTees.HasValue
                                                           ? TeeLabels.Length(_teeYardage.Of(covered, sameTees.Value), _ui.Units)
                                                           : string.Empty);
            // At a new round, the sheet is stepped: the tees and the holes first, then the rest.
            bool second = !changing && _teeStep == 1;
            _teeStepLabel.text = changing ? string.Empty : second
                ? "STEP 2 OF 2 · HOW YOU PLAY"
                : "STEP 1 OF 2 · TEES AND HOLES";
            _teeStepLabel.style.display = changing ? DisplayStyle.None : DisplayStyle.Flex;
            _teePlayers.style.display = second ? DisplayStyle.None : DisplayStyle.Flex;
            _teeHow.style.display = second ? DisplayStyle.Flex : DisplayStyle.None;
            _teeConfirm.text = changing ? "DONE" : second ? "TEE OFF" : "NEXT";
            FillTeePlayers();
            FillFormat();
            FillTeams();
            FillHoles();
            // The holes are part of the first step, offered beside the tees.
            if (second) _teeHolesRow.style.display = DisplayStyle.None;
            FillScoring();
            FillRules();
            // Step one shows the tees and holes note. Step two joins together the teams note or
            // the format note, then the scoring note, the house rules note and the auto-putt note,
            // each only where its row is offered.
            _teeNote.text = !second
                ? TeePickerText.Note(covered, changing, locked)
                : (TeamsOffered ? TeePickerText.TeamsNote(Format, Sides(), PlayerNameOf).TrimStart()
                                : PlayersScreen.FormatNote(Format))
                  + (ScoringOffered ? TeePickerText.ScoringNote(_teeScoring, Format, Sides()) : string.Empty)
                  + (RulesOffered ? HouseRulesText.Note(_teeMulligans, _teeMaxScore, _teeOutOfBounds, NetChosen, Format) : string.Empty)
                  + (RulesOffered ? AutoPuttText.TeePickerNote(PuttingBySkill(), RoundFormats.OwnBall(Format)) : string.Empty);
        }

        /// <summary>
        /// Rebuilds the format cards and the side-game cards together. Both lists are cleared
        /// first, so mid-round they stay empty.
        /// </summary>
        void FillFormat()
        {
            if (_teeFormatChoices == null) return;
            _teeFormatChoices.Clear();
            _teeSideChoices.Clear();
            // A round in progress is played out in whatever format it was started in.
            if (_teeRound != null) return;

            int players = _teeDraft.Length;
            Button focus = null;
            foreach (var (format, detail) in s_formats)
            {
                if (!RoundFormats.Allows(format, players)) continue;
                string tag = "tee-format-" + format.ToString().ToLowerInvariant();
                // The press sets the format, and FormatCard then refills the whole sheet. That
                // also redraws the teams, scoring and rules rows, which depend on the format.
                var button = FormatCard(tag, RoundFormats.Name(format), detail, _teeFormat == format,
                                        () => _teeFormat = format);
                button.AddToClassList("tee-format-choice");
                _teeFormatChoices.Add(button);
                // On entering this step the focus is "", which means the format already chosen.
                if (tag == _teeFormatFocus || (_teeFormatFocus == "" && _teeFormat == format)) focus = button;
            }

            // The side games need at least two players.
            _teeSideRow.style.display = players >= 2 ? DisplayStyle.Flex : DisplayStyle.None;
            if (players >= 2)
            {
                var closest = FormatCard("tee-side-closest", "CLOSEST TO THE PIN",
                    _teeClosest ? "On, every par 3." : "Off.", _teeClosest, () => _teeClosest = !_teeClosest);
                var drive = FormatCard("tee-side-drive", "LONG DRIVE",
                    _teeLongDrive ? "On, the longest par 5 of each nine." : "Off.", _teeLongDrive, () => _teeLongDrive = !_teeLongDrive);
                _teeSideChoices.Add(closest);
                _teeSideChoices.Add(drive);
                if (_teeFormatFocus == closest.name) focus = closest;
                if (_teeFormatFocus == drive.name) focus = drive;
            }

            // Cleared whether or not a card matched, so the focus moves only once per press or
            // step change.
            _teeFormatFocus = null;
            // On the second step the focus goes to the format, or to the card last pressed.
            if (_teeStep == 1) FocusSoon(focus);
        }

        /// <summary>
        /// The button's name doubles as the focus tag. After the press and the refill, FillFormat
        /// finds this card by its name and focuses it again.
        /// </summary>
        Button FormatCard(string name, string title, string line, bool selected, Action press)
        {
            var button = new Button(() => { press(); _teeFormatFocus = name; Fill(); }) { name = name };
            button.AddToClassList("tee-choice");
            if (selected) button.AddToClassList("tee-choice--selected");
            var heading = new Label(title) { pickingMode = PickingMode.Ignore };
            heading.AddToClassList("tee-choice-name");
            button.Add(heading);
            var detail = new Label(line) { pickingMode = PickingMode.Ignore };
            detail.AddToClassList("tee-choice-length");
            button.Add(detail);
            return button;
        }

        // Back steps the sheet back, or closes it from the first step.
        void Back()
        {
            // StepBack returns false on the first step and during a mid-round change, and in those
            // cases the sheet closes.
            if (!StepBack()) Hide();
        }

        /// <summary>Go back a step, for the back key: true unless the sheet is on its first step or is
        /// changing a round under way.</summary>
        public bool StepBack()
        {
            // Refuses when the sheet is closed, when a round is being changed, or when it is
            // already on step one. Otherwise it returns to step one with the focus on the first
            // player's chosen tee.
            if (!IsShowing || _teeRound != null || _teeStep == 0) return false;
            _teeStep = 0;
            _teeFocusPlayer = 0;
            Fill();
            return true;
        }

        // The names of the human players with that auto-putt setting, where each plays their own score.
        List<string> PuttingBySkill()
        {
            // Stays empty without settings, or when the format does not give each player their own
            // score, so the auto-putt note then names nobody.
            var names = new List<string>();
            var app = _ui.App;
            if (app == null || app.Settings == null || app.Settings.players == null) return names;
            if (!RoundFormats.OwnScore(Format)) return names;
            // Goes by the players in the settings, not by the size of the draft, and skips
            // computer players.
            for (int i = 0; i < app.Settings.players.Count; i++)
            {
                var p = app.Settings.PlayerAt(i);
                if (p.IsComputer || AutoPuttChoices.Known(p.autoPutt) != AutoPutt.BySkill) continue;
                names.Add(PlayerNameOf(i));
            }
            return names;
        }

        /// <summary>The mulligan / max score / out of bounds rows: only at a new round that is not practice.</summary>
        bool RulesOffered => _teeRound == null && !_teeHoles.IsPractice;

        /// <summary>Whether nett scoring is offered and chosen.</summary>
        bool NetChosen => ScoringOffered && _teeScoring == RoundScoring.Net;

        /// <summary>
        /// Rebuilds the house-rules row at the end of the second step. When the row is not offered
        /// it is detached, so it cannot take the focus.
        /// </summary>
        void FillRules()
        {
            if (_teeRulesRow == null) return;
            _teeRulesChoices.Clear();
            bool offered = RulesOffered;
            _teeRulesRow.style.display = offered ? DisplayStyle.Flex : DisplayStyle.None;
            // A round under way keeps the rules the round was cut with: the row is taken off the sheet
            // altogether, so none of its buttons can be pressed.
            if (!offered)
            {
                _teeRulesRow.RemoveFromHierarchy();
                _teeRulesFocus = null;
                return;
            }
            // Add puts the row last in the second step's list. Because Fill calls this after
            // FillScoring, the rules stay below the scoring.
            if (_teeRulesRow.parent != _teeHow.contentContainer) _teeHow.Add(_teeRulesRow);

            AddRule("tee-rules-mulligans", "MULLIGANS", HouseRules.Name(_teeMulligans), _teeMulligans != MulliganRule.Off,
                by => _teeMulligans = HouseRules.Step(_teeMulligans, by));
            // Max score and out of bounds are not offered under a scramble.
            if (Format != RoundFormat.Scramble)
            {
                // The max-score value is named with the nett choice in mind, so switching between
                // gross and nett can change the text shown here.
                AddRule("tee-rules-max", "MAX SCORE", HouseRules.Name(_teeMaxScore, NetChosen), _teeMaxScore != MaxScoreRule.Off,
                    by => _teeMaxScore = HouseRules.Step(_teeMaxScore, by));
                AddRule("tee-rules-ob", "OUT OF BOUNDS", HouseRules.Name(_teeOutOfBounds), _teeOutOfBounds != OutOfBoundsRule.StrokeAndDistance,
                    by => _teeOutOfBounds = HouseRules.Step(_teeOutOfBounds, by), arrows: false);
            }

            // Restores the focus to whichever of the rule buttons was pressed, found by its name.
            var back = _teeRulesFocus;
            _teeRulesFocus = null;
            FocusSoon(back != null ? _teeRulesChoices.Q<Button>(back) : null);
        }

        // A rules row: the name and its value, with arrows either side like the hole picker's.
        void AddRule(string name, string title, string value, bool changed, Action<int> step, bool arrows = true)
        {
            if (arrows)
            {
                var earlier = new Button(() => { step(-1); _teeRulesFocus = name + "-earlier"; Fill(); }) { name = name + "-earlier", text = "‹" };
                earlier.AddToClassList("tee-hole-step");   // The same style as the hole picker's arrows.
                _teeRulesChoices.Add(earlier);
            }
            var button = new Button(() => { step(1); _teeRulesFocus = name; Fill(); }) { name = name };
            button.AddToClassList("tee-choice");
            if (changed) button.AddToClassList("tee-choice--selected");
            var heading = new Label(title) { pickingMode = PickingMode.Ignore };
            heading.AddToClassList("tee-choice-name");
            button.Add(heading);
            var detail = new Label(value) { pickingMode = PickingMode.Ignore };
            detail.AddToClassList("tee-choice-length");
            button.Add(detail);
            _teeRulesChoices.Add(button);
            if (arrows)
            {
                var later = new Button(() => { step(1); _teeRulesFocus = name + "-later"; Fill(); }) { name = name + "-later", text = "›" };
                later.AddToClassList("tee-hole-step");
                _teeRulesChoices.Add(later);
            }
        }

        // A round under way plays the format in the settings.
        RoundFormat Format => _teeRound != null ? (_ui.App != null && _ui.App.Settings != null
            ? _ui.App.Settings.roundFormat : RoundFormat.StrokePlay) : _teeFormat;

        /// <summary>
        /// Nett is offered only at a new round, and only when RoundFormats says the format takes
        /// handicaps.
        /// </summary>
        bool ScoringOffered => _teeRound == null && RoundFormats.TakesHandicaps(Format);

        /// <summary>Offered for a team format with at least two players, at a new round only.</summary>
        bool TeamsOffered => _teeRound == null && RoundFormats.IsTeamFormat(Format) && _teeDraft.Length >= 2;

        /// <summary>
        /// Worked out again on every call from the format, the number of draft players and the
        /// pairing, so a swap or a change of format shows up at the next refill.
        /// </summary>
        TeamSides Sides() => TeamSides.For(Format, _teeDraft.Length, _teePairing);

        /// <summary>The sides, a swap button where partners can change, and with two sides how they play.</summary>
        void FillTeams()
        {
            if (_teeTeamsRow == null) return;
            _teeTeamsChoices.Clear();
            bool offered = TeamsOffered;
            _teeTeamsRow.style.display = offered ? DisplayStyle.Flex : DisplayStyle.None;
            if (!offered) { _teeTeamsFocus = null; return; }

            var sides = Sides();
            for (int i = 0; i < sides.SideCount; i++)
            {
                var card = new VisualElement { pickingMode = PickingMode.Ignore };
                card.AddToClassList("tee-choice");
                var title = new Label(TeePickerText.TeamName(i, sides.SideCount)) { pickingMode = PickingMode.Ignore };
                title.AddToClassList("tee-choice-name");
                card.Add(title);
                var names = new Label(TeePickerText.TeamDetail(sides, i, PlayerNameOf))
                    { pickingMode = PickingMode.Ignore, enableRichText = false };
                names.AddToClassList("tee-choice-length");
                card.Add(names);
                _teeTeamsChoices.Add(card);
                if (i == 0 && TeamSides.CanSwap(Format, _teeDraft.Length))
                    _teeTeamsChoices.Add(TeamsButton("tee-teams-swap", "SWAP", "PARTNERS", false, () =>
                    {
                        _teePairing = TeamSides.NextPairing(Format, _teeDraft.Length, _teePairing);
                        return true;
                    }));
            }

            if (sides.SideCount == 2)
                foreach (var play in new[] { TeamPlay.Match, TeamPlay.Stroke })
                    _teeTeamsChoices.Add(TeamsButton("tee-teams-" + play.ToString().ToLowerInvariant(),
                        TeePickerText.TeamPlayName(play), TeePickerText.TeamPlayDetail(play),
                        _teePlay == play, () =>
                        {
                            // Pressing the way of play already chosen reports no change, so the
                            // sheet does not refill and the focus stays where it is.
                            if (_teePlay == play) return false;
                            _teePlay = play;
                            return true;
                        }));

            var back = _teeTeamsFocus;
            _teeTeamsFocus = null;
            FocusSoon(back != null ? _teeTeamsChoices.Q<Button>(back) : null);
        }

        /// <summary>
        /// The sheet refills and keeps the focus only when the press reports a change.
        /// </summary>
        Button TeamsButton(string name, string title, string detail, bool selected, Func<bool> press)
        {
            var button = new Button(() => { if (press()) { _teeTeamsFocus = name; Fill(); } }) { name = name };
            button.AddToClassList("tee-choice");
            if (selected) button.AddToClassList("tee-choice--selected");
            var heading = new Label(title) { pickingMode = PickingMode.Ignore };
            heading.AddToClassList("tee-choice-name");
            button.Add(heading);
            var line = new Label(detail) { pickingMode = PickingMode.Ignore };
            line.AddToClassList("tee-choice-length");
            button.Add(line);
            return button;
        }

        /// <summary>The way the cards are scored: gross, or nett with each player's handicap.
        /// Offered only at a new round, and only for a format the handicap plays into.</summary>
        void FillScoring()
        {
            if (_teeScoringRow == null) return;
            _teeScoringChoices.Clear();
            bool offered = ScoringOffered;
            _teeScoringRow.style.display = offered ? DisplayStyle.Flex : DisplayStyle.None;
            if (!offered) { _teeScoringFocus = null; return; }

            var app = _ui.App;
            int n = _teeDraft.Length;
            var names = new string[n];
            var handicaps = new double[n];
            // Sides are worked out only for team formats. For the others, null is passed on to the
            // stroke calculation.
            var sides = RoundFormats.IsTeamFormat(Format) ? Sides() : null;
            for (int i = 0; i < n; i++)
            {
                // Without settings, a new default profile stands in for each player's handicap.
                var player = app != null && app.Settings != null ? app.Settings.PlayerAt(i) : new PlayerProfile();
                names[i] = PlayerNameOf(i);
                handicaps[i] = player.PlayingHandicap;
            }

            // The shots each side gives or takes, shown under the nett card so "Net" has a number behind it.
            int[] strokes = TeamScoring.HandicapStrokes(Format, _teePlay, sides,
                                                         handicaps, Covered.Count);
            // Set only for two players playing skins, or a best-ball match whose sides have no
            // partners, and passed on to the nett card's text.
            bool extra = n == 2 && (Format == RoundFormat.Skins
                || (Format == RoundFormat.BestBall && _teePlay == TeamPlay.Match
                    && sides != null && !sides.HasPartners));

            foreach (var scoring in new[] { RoundScoring.Gross, RoundScoring.Net })
            {
                string tag = "tee-scoring-" + scoring.ToString().ToLowerInvariant();
                var button = new Button(() =>
                {
                    // Pressing the scoring already chosen does nothing: no refill, and no change
                    // of focus.
                    if (_teeScoring == scoring) return;
                    _teeScoring = scoring;
                    _teeScoringFocus = tag;
                    Fill();
                }) { name = tag };
                button.AddToClassList("tee-choice");
                if (_teeScoring == scoring) button.AddToClassList("tee-choice--selected");

                var title = new Label(TeePickerText.ScoringName(scoring)) { pickingMode = PickingMode.Ignore };
                title.AddToClassList("tee-choice-name");
                button.Add(title);
                var line = new Label(TeePickerText.ScoringDetail(scoring, names, strokes, extra))
                    { pickingMode = PickingMode.Ignore, enableRichText = false };
                line.AddToClassList("tee-choice-length");
                button.Add(line);
                _teeScoringChoices.Add(button);
            }

            // The focus goes back to the card that was pressed.
            string back = _teeScoringFocus;
            _teeScoringFocus = null;
            FocusSoon(back != null ? _teeScoringChoices.Q<Button>(back) : null);
        }

        /// <summary>
        /// Returns the tees every player shares, or null. For example, [Middle, Middle] gives
        /// Middle, while any entry that differs from the first gives null, and so does an empty
        /// draft.
        /// </summary>
        TeeSet? SameTees()
        {
            if (_teeDraft.Length == 0) return null;
            for (int i = 1; i < _teeDraft.Length; i++) if (_teeDraft[i] != _teeDraft[0]) return null;
            return _teeDraft[0];
        }

        /// <summary>
        /// Builds one block per draft player, with a button for each of four tees and its length
        /// over the covered span. Mid-round, each block also gets a note on when the change takes
        /// effect. When the round no longer allows a change, every tee button is disabled and the
        /// focus falls to the confirm button.
        /// </summary>
        void FillTeePlayers()
        {
            _teePlayers.Clear();
            bool changing = _teeRound != null;
            bool locked = changing && !_teeRound.CanChangeTees;
            var covered = Covered;
            Button focus = null;

            for (int q = 0; q < _teeDraft.Length; q++)
            {
                int player = q; // closure capture per iteration

                var block = new VisualElement();
                block.AddToClassList("tee-player");
                var name = new Label(PlayerNameOf(player).ToUpperInvariant());
                name.AddToClassList("tee-player-name");
                block.Add(name);

                var row = new VisualElement();
                row.AddToClassList("tee-choices");

                // The four buttons are for the TeeSet values 0 to 3, taken by casting the loop
                // index.
                for (int i = 0; i < 4; i++)
                {
                    var tees = (TeeSet)i;
                    var button = new Button(() =>
                    {
                        // A press writes only the draft. Nothing reaches the round or the settings
                        // until ConfirmTees.
                        _teeDraft[player] = tees;
                        _teeFocusPlayer = player;
                        Fill();
                    });
                    button.AddToClassList("tee-choice");
                    if (_teeDraft[player] == tees)
                    {
                        button.AddToClassList("tee-choice--selected");
                        // Only the selected tee of the player who last pressed, or of the first
                        // player on opening, takes the focus.
                        if (player == _teeFocusPlayer && !locked) focus = button;
                    }

                    button.SetEnabled(!locked);

                    var swatch = new VisualElement();
                    swatch.AddToClassList("tee-swatch");
                    swatch.AddToClassList(TeeLabels.ColorClass(tees));
                    swatch.pickingMode = PickingMode.Ignore;
                    button.Add(swatch);

                    var teeName = new Label(TeeLabels.Name(tees)) { pickingMode = PickingMode.Ignore };
                    teeName.AddToClassList("tee-choice-name");
                    button.Add(teeName);

                    var yards = new Label(TeeLabels.Length(_teeYardage.Of(covered, tees), _ui.Units)) { pickingMode = PickingMode.Ignore };
                    yards.AddToClassList("tee-choice-length");
                    button.Add(yards);

                    row.Add(button);
                }

                block.Add(row);
                if (changing)
                {
                    var note = new Label(WhenTheyChange(player));
                    note.AddToClassList("tee-player-note");
                    block.Add(note);
                }
                _teePlayers.Add(block);
            }

            // Reset, so a refill started by another row does not pull the focus back to the tees.
            _teeFocusPlayer = -1;
            var defaultFocus = focus ?? (locked ? _teeConfirm : null);
            FocusSoon(defaultFocus);
        }

        /// <summary>
        /// Focuses 30 ms later and scrolls the button into view within its scroll view. This is
        /// skipped if the sheet has closed or the button was removed by a later rebuild.
        /// </summary>
        void FocusSoon(Button target)
        {
            if (target == null) return;
            _teeOverlay.schedule.Execute(() =>
            {
                if (!IsShowing || target.panel == null) return;
                target.Focus();
                target.GetFirstAncestorOfType<ScrollView>()?.ScrollTo(target);
            }).ExecuteLater(30);
        }

        /// <summary>
        /// Builds a card for each kind of span the choice offers, at a new round only. The one-hole
        /// card has arrows on both sides. A press reaches HolesChosen only when the choice reports
        /// a change, and SetHoles then replans and refills.
        /// </summary>
        void FillHoles()
        {
            if (_teeHolesRow == null) return;
            _teeHolesChoices.Clear();
            var choice = _teeRound == null ? _teeHolesChoice : null;
            _teeHolesRow.style.display = choice != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (choice == null) { _teeHolesFocus = null; return; }

            var sameTees = SameTees();
            foreach (var kind in choice.Kinds)
            {
                // Each card shows the span it would give. One hole uses the choice's current
                // single hole, and the other kinds start from the first hole of the course.
                var offered = kind == RoundHolesKind.One ? choice.OneHoleHoles
                    : RoundHoles.Of(kind, 0, choice.CourseHoles);
                if (kind == RoundHolesKind.One) _teeHolesChoices.Add(HoleArrow("tee-holes-earlier", "‹", -1));
                string name = "tee-holes-" + kind.ToString().ToLowerInvariant();
                var button = new Button(() => { if (_teeHolesChoice != null && _teeHolesChoice.Choose(kind)) HolesChosen(name); }) { name = name };
                button.AddToClassList("tee-choice");
                if (choice.Kind == kind) button.AddToClassList("tee-choice--selected");

                var title = new Label(RoundHoles.KindName(kind, choice.CourseHoles)) { pickingMode = PickingMode.Ignore };
                title.AddToClassList("tee-choice-name");
                button.Add(title);

                // A length is shown only when all players share tees, and never for a practice
                // span.
                string yards = sameTees.HasValue && !offered.IsPractice
                    ? TeeLabels.Length(_teeYardage.Of(offered, sameTees.Value), _ui.Units) : string.Empty;
                var detail = new Label(TeePickerText.ChoiceDetail(_teeCourseSpec, offered, yards))
                    { pickingMode = PickingMode.Ignore };
                detail.AddToClassList("tee-choice-length");
                button.Add(detail);
                _teeHolesChoices.Add(button);
                if (kind == RoundHolesKind.One) _teeHolesChoices.Add(HoleArrow("tee-holes-later", "›", 1));
            }

            string back = _teeHolesFocus;
            _teeHolesFocus = null;
            FocusSoon(back != null ? _teeHolesChoices.Q<Button>(back) : null);
        }

        // Arrows step the one-hole choice to the hole before or after.
        Button HoleArrow(string name, string text, int by)
        {
            // The arrow goes through the choice's Step, and acts only when Step reports that the
            // hole moved.
            var button = new Button(() => { if (_teeHolesChoice != null && _teeHolesChoice.Step(by)) HolesChosen(name); }) { name = name, text = text };
            button.AddToClassList("tee-hole-step");
            return button;
        }

        /// <summary>
        /// What a change of tees means for this player mid-round: this hole, a later hole, or the next round.
        /// </summary>
        string WhenTheyChange(int player)
        {
            var ball = _teeRound.TeesOf(player);
            if (_teeDraft[player] == ball)
            {
                var wasOn = _teeRound.TeedOffFrom(player);
                return wasOn.HasValue && wasOn.Value != ball
                    ? $"They play this hole from {TeeLabels.InASentence(wasOn.Value)} and the next from {TeeLabels.InASentence(ball)}."
                    : $"They play from {TeeLabels.InASentence(ball)}.";
            }

            string becoming = TeeLabels.InASentence(_teeDraft[player]);
            string when = _teeRound.Holes.IsPractice ? " from the next hole."
                : _teeRound.IsLastHole ? " from the next round."
                : $" from hole {_teeRound.HoleIndex + 2}.";
            return _teeRound.WhenTeesChangeFor(player) == TeeChange.Now
                ? $"They move to {becoming} for this hole."
                : $"They move to {becoming}{when}";
        }

        /// <summary>Who each tee is being played by: the name they chose in settings.</summary>
        string PlayerNameOf(int player)
        {
            // Mid-round, the names come from the round's turns. Without either source, the player
            // at index 0 is called "Player 1".
            if (_teeRound != null && _teeRound.Turns != null) return _teeRound.Turns.NameOf(player);
            var app = _ui.App;
            return app != null && app.Settings != null
                ? app.Settings.PlayerAt(player).name : "Player " + (player + 1);
        }

        /// <summary>
        /// Does one of three things. Mid-round, it applies and remembers the tees if the round
        /// still allows a change, then closes. On step one, it moves to step two. On step two, it
        /// saves every choice that was offered, records the course as played, and closes the sheet
        /// before starting the round, so the closing callback runs first.
        /// </summary>
        void ConfirmTees()
        {
            if (_teeRound != null)
            {
                var round = _teeRound;
                // A copy, so later edits to the draft cannot reach the tees handed to the round.
                var picked = (TeeSet[])_teeDraft.Clone();
                if (round.CanChangeTees)
                {
                    for (int i = 0; i < picked.Length; i++) round.SetTees(i, picked[i]);
                    RememberTees(round.Course.name, picked);
                }
                Hide();
                return;
            }

            // From the first step, go on to the second with the focus on the chosen format.
            if (_teeStep == 0)
            {
                _teeStep = 1;
                // An empty string makes FillFormat focus the card of the format already chosen.
                _teeFormatFocus = "";
                Fill();
                return;
            }

            var course = _teeCourseSpec;
            var tees = (TeeSet[])_teeDraft.Clone();
            var holes = _teeHoles.On(course.holes.Count);
            // Remembered for this course, so coming back to it plays from the same tees.
            RememberTees(course.name, tees);
            RememberFormat(_teeFormat, _teeClosest, _teeLongDrive);
            // Each group is saved only if its row was offered, so a choice hidden for this format
            // leaves the saved value as it was.
            if (ScoringOffered) RememberScoring(_teeScoring);
            if (TeamsOffered) RememberTeams(_teePairing, _teePlay);
            if (RulesOffered) RememberRules(_teeMulligans, _teeMaxScore, _teeOutOfBounds);
            RecordPlayed(course.name, holes);
            Hide();
            StartRound(course, tees, holes);
        }

        /// <summary>
        /// Saving the record of courses played never stops the round: a failure is only logged.
        /// </summary>
        static void RecordPlayed(string courseName, RoundHoles holes)
        {
            try
            {
                RecentCourses.Record(CourseLibraryFiles.RecentPath, courseName, holes, DateTime.UtcNow);
            }
            catch (Exception x)
            {
                GolfLog.Warn("Courses", "The record of courses played could not be kept: " + x.Message);
            }
        }

        /// <summary>
        /// Works on a copy of the settings. It covers players only up to the shorter of the two
        /// lists, and applies the copy only if at least one player's remembered tees changed. The
        /// |= makes every player's entry update, even after the first change.
        /// </summary>
        void RememberTees(string courseName, TeeSet[] chosen)
        {
            var app = _ui.App;
            if (app == null || app.Settings == null || string.IsNullOrEmpty(courseName)) return;
            var settings = app.Settings.Clone();
            bool changed = false;
            for (int i = 0; i < chosen.Length && i < settings.players.Count; i++)
                changed |= settings.players[i].RememberTees(courseName, chosen[i]);
            if (changed) app.ApplySettings(settings);
        }

        // The format and the two side games are remembered for the next round.
        void RememberFormat(RoundFormat format, bool closestToPin, bool longDrive)
        {
            var app = _ui.App;
            if (app == null || app.Settings == null) return;
            if (app.Settings.roundFormat == format && app.Settings.closestToPin == closestToPin
                && app.Settings.longDrive == longDrive) return;
            var settings = app.Settings.Clone();
            settings.roundFormat = format;
            settings.closestToPin = closestToPin;
            settings.longDrive = longDrive;
            app.ApplySettings(settings);
        }

        // Likewise gross or nett.
        void RememberScoring(RoundScoring scoring)
        {
            var app = _ui.App;
            if (app == null || app.Settings == null || app.Settings.scoring == scoring) return;
            var settings = app.Settings.Clone();
            settings.scoring = scoring;
            app.ApplySettings(settings);
        }

        /// <summary>
        /// Skipped when both the pairing and the way of play match what is saved.
        /// </summary>
        void RememberTeams(int pairing, TeamPlay play)
        {
            var app = _ui.App;
            if (app == null || app.Settings == null) return;
            if (app.Settings.teamPairing == pairing && app.Settings.teamPlay == play) return;
            var settings = app.Settings.Clone();
            settings.teamPairing = pairing;
            settings.teamPlay = play;
            app.ApplySettings(settings);
        }

        // The house rules are remembered like the format.
        void RememberRules(MulliganRule mulligans, MaxScoreRule maxScore, OutOfBoundsRule outOfBounds)
        {
            var app = _ui.App;
            if (app == null || app.Settings == null) return;
            if (app.Settings.mulligans == mulligans && app.Settings.maxScore == maxScore
                && app.Settings.outOfBounds == outOfBounds) return;
            var settings = app.Settings.Clone();
            settings.mulligans = mulligans;
            settings.maxScore = maxScore;
            settings.outOfBounds = outOfBounds;
            app.ApplySettings(settings);
        }

        /// <summary>
        /// With no cloud service, the server address passed on is an empty string.
        /// </summary>
        void StartRound(CourseSpec course, TeeSet[] tees, RoundHoles holes)
        {
            var app = _ui.App;
            string serverUrl = app != null && app.Cloud != null ? app.Cloud.ServerUrl : string.Empty;
            RoundStarter.Start(course, tees,
                RoundTie.ForRound(course, CoursePlayer.CoursesFolder, serverUrl),
                _ui.CourseSceneName, holes);
        }

        // The sheet is built in code rather than in the scene file, once: opening it again finds it.
        bool BuildTeePicker()
        {
            if (_teeOverlay != null && _teeOverlay.panel != null) return true;

            var hud = _ui.Host.GetComponent<UIDocument>().rootVisualElement;
            var parent = hud?.Q<VisualElement>(null, "hud-root") ?? hud;
            if (parent == null) return false;

            _teeOverlay = new VisualElement { name = "tee-overlay" };
            _teeOverlay.AddToClassList("menu-overlay");
            _teeOverlay.AddToClassList("menu-overlay--hidden");
            _teeOverlay.AddToClassList("tee-overlay");

            var panel = new VisualElement { name = "tee-panel" };
            panel.AddToClassList("menu-panel");
            panel.AddToClassList("tee-panel");
            _teeOverlay.Add(panel);

            _teeTitle = new Label();
            _teeTitle.AddToClassList("course-title");
            panel.Add(_teeTitle);
            // Rich text off, so a course name is shown as written.
            _teeCourse = new Label { enableRichText = false };
            _teeCourse.AddToClassList("course-summary");
            _teeCourse.AddToClassList("tee-course");
            panel.Add(_teeCourse);

            // The step the sheet is on, in words.
            _teeStepLabel = new Label { name = "tee-step" };
            _teeStepLabel.AddToClassList("tee-step");
            panel.Add(_teeStepLabel);

            // The tees scroll view is step one's list. FillTeePlayers rebuilds its contents, and
            // Fill hides it on step two.
            _teePlayers = new ScrollView(ScrollViewMode.Vertical) { name = "tee-players", horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            _teePlayers.AddToClassList("tee-players");
            panel.Add(_teePlayers);

            // The second step: the format, the side games, the teams, the scoring and the rules.
            _teeHow = new ScrollView(ScrollViewMode.Vertical) { name = "tee-how", horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            _teeHow.AddToClassList("tee-players");
            _teeHow.style.display = DisplayStyle.None;
            panel.Add(_teeHow);

            // The format row sits inside the second step's list, so it shows only on step two.
            var formatRow = new VisualElement { name = "tee-format" };
            formatRow.AddToClassList("tee-player");
            var formatLabel = new Label("FORMAT");
            formatLabel.AddToClassList("tee-player-name");
            formatRow.Add(formatLabel);
            _teeFormatChoices = new VisualElement { name = "tee-format-choices" };
            _teeFormatChoices.AddToClassList("tee-choices");
            _teeFormatChoices.AddToClassList("tee-format-choices");
            formatRow.Add(_teeFormatChoices);
            _teeHow.Add(formatRow);

            _teeSideRow = new VisualElement { name = "tee-side" };
            _teeSideRow.AddToClassList("tee-player");
            var sideLabel = new Label("SIDE GAMES");
            sideLabel.AddToClassList("tee-player-name");
            _teeSideRow.Add(sideLabel);
            _teeSideChoices = new VisualElement { name = "tee-side-choices" };
            _teeSideChoices.AddToClassList("tee-choices");
            _teeSideRow.Add(_teeSideChoices);
            _teeHow.Add(_teeSideRow);

            // For the team formats: how the sides are made up, and how the two of them play.
            _teeTeamsRow = new VisualElement { name = "tee-teams" };
            _teeTeamsRow.AddToClassList("tee-player");
            _teeTeamsRow.AddToClassList("tee-holes");
            var teamsLabel = new Label("TEAMS");
            teamsLabel.AddToClassList("tee-player-name");
            _teeTeamsRow.Add(teamsLabel);
            _teeTeamsChoices = new VisualElement { name = "tee-teams-choices" };
            _teeTeamsChoices.AddToClassList("tee-choices");
            _teeTeamsRow.Add(_teeTeamsChoices);
            _teeTeamsRow.style.display = DisplayStyle.None;
            _teeHow.Add(_teeTeamsRow);

            // The holes: the whole course, nine or one hole. Shown on the first step.
            _teeHolesRow = new VisualElement { name = "tee-holes" };
            _teeHolesRow.AddToClassList("tee-player");
            _teeHolesRow.AddToClassList("tee-holes");
            var holesLabel = new Label("HOLES");
            holesLabel.AddToClassList("tee-player-name");
            _teeHolesRow.Add(holesLabel);
            _teeHolesChoices = new VisualElement { name = "tee-holes-choices" };
            _teeHolesChoices.AddToClassList("tee-choices");
            _teeHolesRow.Add(_teeHolesChoices);
            _teeHolesRow.style.display = DisplayStyle.None;
            panel.Add(_teeHolesRow);

            // Gross or nett, at a new round only.
            _teeScoringRow = new VisualElement { name = "tee-scoring" };
            _teeScoringRow.AddToClassList("tee-player");
            _teeScoringRow.AddToClassList("tee-holes");
            var scoringLabel = new Label("SCORING");
            scoringLabel.AddToClassList("tee-player-name");
            _teeScoringRow.Add(scoringLabel);
            _teeScoringChoices = new VisualElement { name = "tee-scoring-choices" };
            _teeScoringChoices.AddToClassList("tee-choices");
            _teeScoringRow.Add(_teeScoringChoices);
            _teeScoringRow.style.display = DisplayStyle.None;
            _teeHow.Add(_teeScoringRow);

            // The house rules, under the scoring; the row is added to the sheet only when it is offered.
            _teeRulesRow = new VisualElement { name = "tee-rules" };
            _teeRulesRow.AddToClassList("tee-player");
            var rulesLabel = new Label("RULES");
            rulesLabel.AddToClassList("tee-player-name");
            _teeRulesRow.Add(rulesLabel);
            _teeRulesChoices = new VisualElement { name = "tee-rules-choices" };
            _teeRulesChoices.AddToClassList("tee-choices");
            _teeRulesRow.Add(_teeRulesChoices);
            _teeRulesRow.style.display = DisplayStyle.None;

            _teeNote = new Label();
            _teeNote.AddToClassList("tee-note");
            panel.Add(_teeNote);

            var actions = new VisualElement();
            actions.AddToClassList("tee-actions");

            // Back steps back or closes. The same is done by StepBack, the public method, for the
            // back key.
            var teeBack = new Button(Back) { name = "tee-back", text = "BACK" };
            teeBack.AddToClassList("menu-button");
            teeBack.AddToClassList("tee-action");
            actions.Add(teeBack);

            // The text set here is replaced by Fill on every showing: NEXT, TEE OFF or DONE.
            _teeConfirm = new Button(ConfirmTees) { name = "tee-confirm", text = "TEE OFF" };
            _teeConfirm.AddToClassList("menu-button");
            _teeConfirm.AddToClassList("menu-button--primary");
            _teeConfirm.AddToClassList("tee-action");
            actions.Add(_teeConfirm);

            panel.Add(actions);
            // Hidden until Show displays it. The hidden class added above is removed shortly
            // after.
            _teeOverlay.style.display = DisplayStyle.None;
            parent.Add(_teeOverlay);
            return true;
        }
    }
}
