/*
 * Builds a round-end summary panel inside the document's "scorecard" element, fills it from a
 * Scorecard, and shows or hides it using two style classes. Show builds the panel through Build if
 * needed, then picks one of two layouts: a single score block, or a ranked list with one row per
 * player or side. It fills every label from RoundTally. Hide and Bind mark the panel gone again.
 * The panel is built once and reused while it stays attached; Bind forgets a detached panel so the
 * next Show builds a new one in the current document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The round's end screen: the score, where it sits against the field, and the
    /// ways forward. It slides in on top of the scorecard.
    /// </summary>
    internal sealed class RoundSummaryView
    {
        /// <summary>
        /// GoneClass marks the panel as hidden, and IsShowing reads it. OutClass is the off-screen
        /// state; Show removes it after a short delay to slide the panel in.
        /// </summary>
        private const string GoneClass = "round-summary--gone";
        private const string OutClass = "round-summary--out";

        /// <summary>
        /// These callbacks are wired into the buttons by Way. A null callback is allowed, since Way
        /// invokes it with a null check.
        /// </summary>
        private readonly Action _anotherCourse;
        private readonly Action _menu;
        /// <summary>Opens the round's highlights reel, when there is one to show.</summary>
        private readonly Action _highlights;

        /// <summary>
        /// These elements are created in Build and reused on every later Show; they stay null until
        /// the first successful Build.
        /// </summary>
        private VisualElement _panel;
        private Label _title;
        private Label _subtitle;
        private Label _headline;
        private Label _counts;
        private Label _best;
        private Label _sideGames;
        private Label _note;
        private VisualElement _score;
        private VisualElement _standings;
        private Button _highlightsButton;

        /// <summary>Whether the panel currently offers the round's highlights reel.</summary>
        private bool _offersHighlights;

        public RoundSummaryView(Action anotherCourse, Action menu, Action highlights = null)
        {
            _anotherCourse = anotherCourse;
            _menu = menu;
            _highlights = highlights;
        }

        /// <summary>Whether the panel is up for the round.</summary>
        public bool IsShowing => _panel != null && _panel.panel != null && !_panel.ClassListContains(GoneClass);

        /// <summary>Whether the panel is up offering the round's highlights reel.</summary>
        public bool OffersHighlights => _offersHighlights && IsShowing;

        /// <summary>Rebinds to a freshly built document, dropping a detached panel.</summary>
        public void Bind(VisualElement root)
        {
            // A null panel property means the element is no longer attached to a live UI panel.
            // Dropping the reference makes the next Build create a fresh element instead of
            // filling a dead one.
            if (_panel != null && _panel.panel == null)
            {
                _panel = null;
            }

            // Hide also clears the highlights offer, even when no panel was kept.
            Hide();
        }

        /// <summary>Drops the panel away.</summary>
        public void Hide()
        {
            // This is cleared before the null check, so OffersHighlights is false even when no
            // panel exists yet.
            _offersHighlights = false;

            if (_panel == null)
            {
                return;
            }

            // Both classes are added here. The next Show sees GoneClass and therefore replays the
            // slide-in.
            _panel.AddToClassList(OutClass);
            _panel.AddToClassList(GoneClass);
        }

        /// <summary>
        /// Fills in the round's summary and brings it in.
        /// </summary>
        /// <param name="highlights">Whether the round has a highlights reel to show.</param>
        public void Show(VisualElement root, Scorecard card, RoundFormat format, string course, int par,
            DateTime day, Func<int, string> nameOf, DistanceUnit unit, bool highlights = false, string note = null)
        {
            // A null card or a missing scorecard element leaves the view unchanged and shows
            // nothing.
            if (card == null || !Build(root))
            {
                return;
            }

            // The reel is offered only when the round has one and a callback was supplied.
            _offersHighlights = highlights && _highlights != null;

            if (_highlightsButton != null)
            {
                _highlightsButton.style.display = _offersHighlights
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;
                _highlightsButton.text = ScorecardPanel.HighlightsButtonText();
            }

            // Layout choice. For 3 players in a non-team format, sides and team are false and
            // field is true, so a standings list is shown. For 4 players in Scramble, team is true
            // and field is false, so a single score headed "TEAM" is shown. A single player always
            // gets the score block.
            bool sides = card.Teams != null && RoundFormats.IsTeamFormat(format) && card.PlayerCount > 1;
            bool team = (format == RoundFormat.Scramble
                         || (sides && !card.HasSides)) && card.PlayerCount > 1;
            bool field = card.PlayerCount > 1 && !team;

            _title.text = RoundTally.TitleFor(card.Holes);
            // The side count is passed only when sides is true, the one case where card.Teams has
            // been checked for null.
            _subtitle.text = sides
                ? RoundTally.Subtitle(course, card.Holes, par, format, day, card.IsNet ? RoundScoring.Net : RoundScoring.Gross, card.TeamPlay, card.Teams.SideCount)
                : RoundTally.Subtitle(course, card.Holes, par, format, day, card.IsNet ? RoundScoring.Net : RoundScoring.Gross);

            List<RoundTally.Standing> standings = RoundTally.Standings(card, format);

            // The panel is reused, so both containers are emptied before refilling; otherwise rows
            // from earlier rounds would pile up.
            _score.Clear();
            _standings.Clear();
            _score.style.display = field ? DisplayStyle.None : DisplayStyle.Flex;
            _standings.style.display = field ? DisplayStyle.Flex : DisplayStyle.None;

            if (field)
            {
                foreach (RoundTally.Standing standing in standings)
                {
                    // Sides use the team name, capped at 18 with " & " as the separator. Players
                    // use nameOf, or a 1-based fallback capped at 14 characters, so player 0 with
                    // no nameOf shows "PLAYER 1".
                    string name = standing.Side
                        ? card.Teams.NameOf(standing.Player, nameOf, 18, " & ")
                        : ScorecardPanel.ShortName(nameOf != null ? nameOf(standing.Player) : "PLAYER " + (standing.Player + 1), 14);
                    _standings.Add(Line(standing, format, name));
                }
            }
            else if (standings.Count > 0)
            {
                // The score block shows only the first standing; any others are not displayed in
                // this layout.
                RoundTally.Standing you = standings[0];
                if (team)
                {
                    _score.Add(Text("TEAM", "round-summary-team"));
                }
                _score.Add(Text(you.Strokes.ToString(CultureInfo.InvariantCulture), "round-summary-strokes"));
                Label toPar = Text(Scorecard.FormatToPar(you.ToPar), "round-summary-to-par");
                toPar.EnableInClassList("round-summary-to-par--under", you.ToPar < 0);
                _score.Add(toPar);
                // Match play adds its measure text here; other formats add a net score line only
                // where RoundTally.ShowsNetStrokes allows it.
                if (format == RoundFormat.MatchPlay)
                {
                    _score.Add(Text(RoundTally.MeasureText(you, format), "round-summary-points"));
                }
                else if (RoundTally.ShowsNetStrokes(you, format))
                {
                    _score.Add(Text(RoundTally.NetScoreText(you), "round-summary-points"));
                }
            }

            Set(_headline, RoundTally.Headline(card, format, nameOf));
            // When ownScore is true, counts and best hole come from side 0 instead of player 0.
            // The field layout blanks both lines, and Set then hides them.
            bool ownScore = team && sides && RoundFormats.OwnScore(format);
            Set(_counts, field ? string.Empty : RoundTally.CountsLine(ownScore
                ? RoundTally.SideCountsOf(card, 0)
                : RoundTally.CountsOf(card, 0)));
            Set(_best, field ? string.Empty : ownScore ? RoundTally.SideBestHoleLine(card, 0) : RoundTally.BestHoleLine(card, 0));
            Set(_sideGames, RoundTally.SideGamesText(card, nameOf, unit));
            Set(_note, note);

            // This is read before GoneClass is removed. A panel that is already showing is
            // refilled in place without replaying the slide.
            bool slideIn = _panel.ClassListContains(GoneClass);
            _panel.RemoveFromClassList(GoneClass);

            if (slideIn)
            {
                _panel.AddToClassList(OutClass);
                // OutClass is re-added and then removed 30 ms later on the panel's scheduler. That
                // way the out state takes effect first, and the change away from it can run.
                _panel.schedule.Execute(() => _panel.RemoveFromClassList(OutClass)).ExecuteLater(30);
            }
        }

        /// <summary>
        /// Null or empty text hides the label completely, so optional lines take no space.
        /// </summary>
        private static void Set(Label label, string text)
        {
            label.text = text ?? string.Empty;
            label.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private static Label Text(string text, string className)
        {
            // Ignoring picking keeps these labels from catching pointer events meant for what lies
            // beneath.
            Label label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList(className);
            return label;
        }

        private static VisualElement Line(RoundTally.Standing standing, RoundFormat format, string name)
        {
            VisualElement line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("round-summary-line");
            // Every row with Place 1 gets the first-place style, so tied leaders all get it.
            line.EnableInClassList("round-summary-line--first", standing.Place == 1);

            line.Add(Text(RoundTally.PlaceName(standing.Place, standing.Tied), "round-summary-place"));
            line.Add(Text(name, "round-summary-name"));
            // Each row picks net or gross once, and takes both its stroke count and its to-par
            // value from that same choice.
            bool net = RoundTally.ShowsNetStrokes(standing, format);
            line.Add(Text((net ? standing.NetStrokes : standing.Strokes).ToString(CultureInfo.InvariantCulture), "round-summary-line-strokes"));
            line.Add(Text(Scorecard.FormatToPar(net ? standing.NetToPar : standing.ToPar), "round-summary-line-to-par"));

            string measure = RoundTally.MeasureText(standing, format);
            // The measure column is added only when there is text, so some rows have one element
            // fewer.
            if (measure.Length > 0)
            {
                line.Add(Text(measure, "round-summary-line-measure"));
            }

            return line;
        }

        /// <summary>Adds the panel to the scorecard the first time it shows.</summary>
        private bool Build(VisualElement root)
        {
            // An attached panel is reused as it is; only a missing or detached one is rebuilt.
            if (_panel != null && _panel.panel != null)
            {
                return true;
            }

            VisualElement scorecard = root?.Q<VisualElement>("scorecard");
            if (scorecard == null)
            {
                return false;
            }

            // Any existing element named "round-summary" is removed first, so the scorecard never
            // holds two.
            scorecard.Q<VisualElement>("round-summary")?.RemoveFromHierarchy();

            _panel = new VisualElement { name = "round-summary", pickingMode = PickingMode.Ignore };
            _panel.AddToClassList("round-summary");
            // The panel starts both gone and out, so the first Show always slides it in.
            _panel.AddToClassList(OutClass);
            _panel.AddToClassList(GoneClass);

            VisualElement card = new VisualElement();
            card.AddToClassList("round-summary-card");
            _panel.Add(card);

            _title = Text("ROUND COMPLETE", "round-summary-title");
            _subtitle = Text(string.Empty, "round-summary-subtitle");
            _score = new VisualElement { pickingMode = PickingMode.Ignore };
            _score.AddToClassList("round-summary-score");
            _standings = new VisualElement { pickingMode = PickingMode.Ignore };
            _standings.AddToClassList("round-summary-standings");
            _headline = Text(string.Empty, "round-summary-headline");
            _counts = Text(string.Empty, "round-summary-counts");
            _best = Text(string.Empty, "round-summary-best");
            // The side-games and note lines share the best-hole line's style class.
            _sideGames = Text(string.Empty, "round-summary-best");
            _note = Text(string.Empty, "round-summary-best");

            card.Add(_title);
            card.Add(_subtitle);
            card.Add(_score);
            card.Add(_standings);
            card.Add(_headline);
            card.Add(_counts);
            card.Add(_best);
            card.Add(_sideGames);
            card.Add(_note);

            VisualElement buttons = new VisualElement();
            buttons.AddToClassList("round-summary-buttons");
            _highlightsButton = Way("round-summary-highlights", "HIGHLIGHTS", _highlights);
            // The highlights button starts hidden; Show decides each time whether to display it.
            _highlightsButton.style.display = DisplayStyle.None;
            buttons.Add(_highlightsButton);
            buttons.Add(Way("round-summary-course", "ANOTHER COURSE", _anotherCourse));
            buttons.Add(Way("round-summary-menu", "MENU", _menu));
            card.Add(buttons);

            // The panel becomes the scorecard's first child.
            scorecard.Insert(0, _panel);
            return true;
        }

        private static Button Way(string name, string text, Action pressed)
        {
            // The lambda checks pressed for null before invoking it. Setting focusable to false
            // keeps the buttons out of keyboard focus.
            Button button = new Button(() => pressed?.Invoke()) { name = name, text = text, focusable = false };
            button.AddToClassList("menu-button");
            button.AddToClassList("round-summary-button");
            return button;
        }
    }
}
