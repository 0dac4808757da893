/*
 * Drives the skills-game HUD from the UIDocument on this object. OnEnable looks up named elements,
 * inserts a shot-shape view right after the strip, builds the two battleship grids and the
 * placement screen, and subscribes Refresh to the challenge's Changed event and the app's
 * SettingsChanged event. Refresh is the single redraw path: it shows either the live strip or the
 * results scorecard, depending on whether the game is over, and fills the one shown with per-kind
 * text. The battleship panel schedules a delayed settle on each redraw. OnDisable removes the
 * handlers, and Update polls Confirm while results are up.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    /// <summary>
    /// Every lookup goes through GetComponent&lt;UIDocument&gt;(), hence the required component;
    /// order -60 runs this OnEnable ahead of scripts left at the default order 0.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    [DefaultExecutionOrder(-60)]
    public sealed class SkillsHudPanel : MonoBehaviour
    {
        /// <summary>
        /// Only dereferenced without a null check on paths that need a non-null game, and a game
        /// can only come from this field.
        /// </summary>
        [SerializeField] private SkillsChallenge skills;
        /// <summary>
        /// Optional; App is read at each use, and NameOf falls back to numbered player names when
        /// it or its settings are missing.
        /// </summary>
        [SerializeField] private ShotController controller;
    
        private VisualElement _strip;
        private VisualElement _playerStat;
        private VisualElement _playerDivider;
        private Label _gameLabel;
        private Label _target;
        private Label _player;
        private Label _ball;
        private Label _bestLabel;
        private Label _best;
        private Label _last;
        private VisualElement _results;
        private Label _resultsTitle;
        private Label _resultsSubtitle;
        private Label _resultsTotal;
        private VisualElement _resultsRows;
        private Button _again;
        private Button _nextLevel;
        private VisualElement _rungs;
        private VisualElement _battleshipPanel;
        private VisualElement _fleetChart;
        private Label _callsTitle;
        private BattleshipHudGrid _calls;
        private BattleshipHudGrid _fleet;
        private BattleshipPlacement _placement;
        /// <summary>
        /// The pending delayed settle of the battleship grids; it is paused and replaced on every
        /// redraw so only the latest one fires.
        /// </summary>
        private IVisualElementScheduledItem _settle;
        private ShotShapeView _shapeView;
        /// <summary>
        /// Milliseconds the just-called cell stays shown before the grids settle.
        /// </summary>
        private const long JustCalledMs = 2600;

        private void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            // Without a root or the skills-panel element the method returns before anything is
            // built or subscribed, and Refresh then does nothing because _strip is null.
            _strip = root != null ? root.Q<VisualElement>("skills-panel") : null;
            if (_strip == null) return;
            // Removes any existing element named shape-coach, then places the new shape view
            // straight after the strip inside the strip's parent.
            root.Q("shape-coach")?.RemoveFromHierarchy();
            _shapeView = new ShotShapeView();
            _strip.parent.Insert(_strip.parent.IndexOf(_strip) + 1, _shapeView);

            _gameLabel = root.Q<Label>("skills-game");
            _target = root.Q<Label>("skills-target");
            _playerStat = root.Q<VisualElement>("skills-player-stat");
            _playerDivider = root.Q<VisualElement>("skills-player-divider");
            _player = root.Q<Label>("skills-player");
            _ball = root.Q<Label>("skills-ball");
            _bestLabel = root.Q<Label>("skills-best-label");
            _best = root.Q<Label>("skills-best");
            _last = root.Q<Label>("skills-last");

            _results = root.Q<VisualElement>("skills-results");
            _resultsTitle = root.Q<Label>("skills-results-title");
            _resultsSubtitle = root.Q<Label>("skills-results-subtitle");
            _resultsRows = root.Q<VisualElement>("skills-results-rows");
            _resultsTotal = root.Q<Label>("skills-results-total");
            _rungs = root.Q<VisualElement>("skills-rungs");
            _battleshipPanel = root.Q<VisualElement>("battleship-panel");
            _fleetChart = root.Q<VisualElement>("battleship-fleet-chart");
            _callsTitle = root.Q<Label>("battleship-calls-title");
            var calls = root.Q<VisualElement>("battleship-calls");
            var fleet = root.Q<VisualElement>("battleship-fleet");
            // A grid is built only when its container exists; a null grid is skipped through ?.
            // everywhere it is used.
            _calls = calls != null ? new BattleshipHudGrid(calls, false) : null;
            _fleet = fleet != null ? new BattleshipHudGrid(fleet, false) : null;
            // The name callback reads controller.App when it is called, not now, so it sees
            // whichever App is current at that time.
            _placement = new BattleshipPlacement(root, skills,
                player => NameOf(controller != null ? controller.App : null, player));
            // Drops a settle still pending from an earlier enable.
            _settle?.Pause(); _settle = null;

            _again = root.Q<Button>("skills-again");
            if (_again != null) _again.clicked += PlayAgain;
            _nextLevel = root.Q<Button>("skills-next-level");
            if (_nextLevel != null) _nextLevel.clicked += NextLevel;
            // Not cached in a field; OnDisable finds this button again by the same name to unhook
            // it.
            var done = root.Q<Button>("skills-done");
            if (done != null) done.clicked += Done;

            // Subscribing before the first Refresh means any later change redraws; SettingsChanged
            // is only hooked if App already exists at this point.
            if (skills != null) skills.Changed += Refresh;
            if (controller != null && controller.App != null) controller.App.SettingsChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            // Clears the blast class Refresh may have set, so the root does not keep blast styling
            // while the panel is off.
            GetComponent<UIDocument>().rootVisualElement?.RemoveFromClassList("blast-island-active");
            _placement?.Hide();
            if (_again != null) _again.clicked -= PlayAgain;
            if (_nextLevel != null) _nextLevel.clicked -= NextLevel;
            var done = GetComponent<UIDocument>().rootVisualElement?.Q<Button>("skills-done");
            if (done != null) done.clicked -= Done;
            if (skills != null) skills.Changed -= Refresh;
            if (controller != null && controller.App != null)
                controller.App.SettingsChanged -= Refresh;
        }

        /// <summary>The fleet placement screen.</summary>
        internal BattleshipPlacement Placement => _placement;

        /// <summary>Keep the placement screen current, and take Confirm on the results
        /// page as playing again.</summary>
        private void Update()
        {
            // The placement screen ticks every frame, before any early return below.
            _placement?.Tick();
            // Confirm only replays while results are showing and hotkeys are not blocked.
            if (skills == null || !skills.HasResults || GameInput.HotkeysBlocked) return;
            if (GameControls.Pressed(GameAction.Confirm))
            {
                // Records in GameInput the frame this key press was used in, before the replay
                // starts.
                GameInput.KeysTakenAtFrame = Time.frameCount;
                PlayAgain();
            }
        }

        /// <summary>Replays the game this one's results ended.</summary>
        private void PlayAgain() { if (skills != null) skills.PlayAgain(); }

        /// <summary>Called only by its button; this page's Enter is PlayAgain.</summary>
        private void NextLevel() { skills?.NextBlastLevel(); }

        private void Done()
        {
            // Prefers the PauseMenu on the same object to finish the game; without one it ends the
            // game on the challenge directly.
            var pause = GetComponent<PauseMenu>();
            if (pause != null) pause.FinishSkillsGame(); else if (skills != null) skills.EndGame();
        }

        private void Refresh()
        {
            if (_strip == null) return;
            SkillsGame game = skills != null ? skills.Game : null;

            // The root carries blast-island-active only while the current game has a Blast.
            GetComponent<UIDocument>().rootVisualElement
                ?.EnableInClassList("blast-island-active", game?.Blast != null);
            _shapeView?.Show(game, controller != null ? controller.App : null);
            // With no game, both the strip and the results (next lines) are hidden.
            _strip.style.display = game != null && !game.IsOver   // over: results replace it
                ? DisplayStyle.Flex : DisplayStyle.None;
            if (_results != null)
                _results.EnableInClassList("scorecard--hidden", game == null || !game.IsOver);
            // Called before the null return so the battleship panel also hides when there is no
            // game.
            ShowBattleship(game);
            if (game == null) return;

            DistanceUnit unit = HudText.UnitsOf(controller);
            // Exactly one of the two views is filled, matching which one was just made visible.
            if (game.IsOver) ShowResults(game, unit);
            else ShowStrip(game, unit);
        }

        private void ShowStrip(SkillsGame game, DistanceUnit unit)
        {
            // Closest-to-pin is treated as practice: best and last show distances rather than
            // points.
            bool practice = game.Kind == SkillsGameKind.ClosestToPin;
            int player = game.CurrentPlayer;
            LannoRexApp app = controller != null ? controller.App : null;
            bool multi = game.PlayerCount > 1;
            // Defaults for every kind; the kind checks below overwrite them, and later checks win
            // over earlier ones.
            string goalLabel = game.Kind == SkillsGameKind.InflatableTargets ? "INFLATABLE" : "FLAG";
            string goalText = HudText.WithSmallUnit(skills.TargetText(game.CurrentTargetIndex, unit));
            if (game.Kind == SkillsGameKind.Gates)
            {
                // Index is zero-based, so index 0 of 3 targets reads GATE 1 OF 3.
                goalLabel = "GATE " + (game.CurrentTargetIndex + 1)
                    + " OF " + game.TargetCount;
                goalText = GatesPlan.Describe(game.CurrentTargetIndex);
            }
            if (game.Kind == SkillsGameKind.Windows)
            {
                goalLabel = "WINDOW " + (game.CurrentTargetIndex + 1) + " OF " + game.TargetCount;
                // The clamp makes an index past the end reuse the last round instead of reading
                // outside Rounds.
                Window round = WindowsPlan.Rounds[Mathf.Clamp(
                    game.CurrentTargetIndex, 0, WindowsPlan.Rounds.Length - 1)];
                goalText = round.Name + "<size=60%><color=#B1C2CF> "
                    + RangeGates.Height(round.HeightMeters, unit) + "</color></size>";
            }
            // Only the label changes here; the goal text stays the target distance text.
            if (game.Kind == SkillsGameKind.Stingers)
            {
                // The height limit the shot is played under, shown before the shot.
                goalLabel = "FLAG   ·   CEILING " + RangeGates.Height(
                    StingerRules.CeilingMeters(game.TargetDistanceMeters(game.CurrentTargetIndex)), unit);
            }
            // Passing null for any other kind hides the rungs.
            ShowRungs(game.Kind == SkillsGameKind.Ladder ? game.Ladder : null, player);
            // These labels replace anything set above for the same kinds.
            switch (game.Kind)
            {
                case SkillsGameKind.Ladder:
                    goalLabel = "RUNG " + game.Ladder.Rung(player) + " OF " + game.Ladder.Rungs;
                    break;
                case SkillsGameKind.CashGame:
                    // Counts the next flag, so 2 flags done of 5 reads FLAG 3 OF 5.
                    goalLabel = "FLAG " + (game.Clock.FlagsDone(player) + 1) + " OF " + game.Clock.Flags;
                    break;
                case SkillsGameKind.TargetChallenge:
                    goalLabel = "LANE";
                    break;
                case SkillsGameKind.Darts:
                    goalLabel = "BOARD";
                    break;
                case SkillsGameKind.Battleship:
                    goalLabel = "GRID TO";
                    break;
            }
            // Written now because the Blast and Shape branches below overwrite it directly.
            Set(_gameLabel, goalLabel);
            // A Blast overrides the label and goal text with the level number and the player's
            // rounded distance, suffixed YD or M by unit.
            if (game.Blast != null)
            {
                Set(_gameLabel, "BLOCK BLAST · LEVEL " + (game.Blast.Layout.Index + 1));
                goalText = SkillsChallenge.RoundedDistance(game.Blast.Distance(player), unit)
                    + (unit == DistanceUnit.Yards ? " YD" : " M");
            }
            // Checked after Blast, so a game with both shows the shape label and text; the shape
            // count is fixed at 6.
            if (game.Shape != null)
            {
                goalLabel = "SHAPE " + (game.Shape.Completed(player) + 1) + " OF " + 6;
                goalText = ShotShapeRules.Name(game.Shape.Completed(player));
                Set(_gameLabel, goalLabel);
            }
            Set(_target, goalText);
            // The player stat and its divider only appear for more than one player outside a Blast
            // game.
            if (_playerStat != null)
                _playerStat.style.display = multi && game.Blast == null
                    ? DisplayStyle.Flex : DisplayStyle.None;
            if (_playerDivider != null)
                _playerDivider.style.display = multi && game.Blast == null
                    ? DisplayStyle.Flex : DisplayStyle.None;
            Set(_player, NameOf(app, player));
            // A Blast game shows the shot number against a fixed par of 5; other games show it
            // against the shots each player gets.
            Set(_ball, game.Blast != null
                ? game.CurrentShotNumber + "<size=60%><color=#B1C2CF> · PAR "
                    + 5 + "</color></size>"
                : game.CurrentShotNumber + "<size=60%><color=#B1C2CF> OF "
                    + game.ShotsPerPlayer + "</color></size>");

            string bestLabel = practice ? "NEAREST" : "POINTS";
            // Practice shows the player's nearest miss, or a dash before any ball; otherwise the
            // total points in invariant-culture digits.
            string bestText = practice
                ? game.Best(player) != null ? Small(SkillsChallenge.Proximity(
                    game.Best(player).MissMeters, unit)) : "–"
                : game.TotalPoints(player).ToString(System.Globalization.CultureInfo.InvariantCulture);

            var last = skills.LastAttempt;
            // Inflatable targets show points plus any bonus, for example 10 and 5 give 10 + 5 PTS;
            // other kinds show the last miss distance; a dash with no attempt yet.
            string lastText = last != null
                ? game.Kind == SkillsGameKind.InflatableTargets
                    ? last.Points + (last.BonusPoints > 0 ? " + " + last.BonusPoints : "") + " PTS"
                    : Small(SkillsChallenge.Proximity(last.MissMeters, unit))
                : "–";
            if (game.Kind == SkillsGameKind.Gates && last != null)
                lastText = HudText.WithSmallUnit(last.Points + " PTS");
            // Shot shaper reads the player's own last shape, not the challenge's last attempt.
            if (game.Shape != null)
            {
                var shape = game.Shape.Last(player);
                lastText = shape != null ? shape.Points + " PTS" : "–";
            }
            if (game.Kind == SkillsGameKind.Windows && last != null)
                lastText = HudText.WithSmallUnit(last.Points + " PTS");
            if (game.Kind == SkillsGameKind.Stingers && last != null)
                lastText = HudText.WithSmallUnit(last.Points + " PTS");
            // These kinds replace the default best label and value.
            switch (game.Kind)
            {
                case SkillsGameKind.Ladder:
                    bestLabel = "TOP RUNG";
                    bestText = game.Ladder.Peak(player).ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case SkillsGameKind.CashGame:
                    bestLabel = "GREENS HIT";
                    bestText = game.Clock.FlagsDone(player).ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case SkillsGameKind.Darts:
                    bestLabel = "LEFT";
                    bestText = game.Darts.Left(player).ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case SkillsGameKind.Battleship:
                    bestLabel = "HITS";
                    bestText = game.Battleship.Hits(player)
                        + "<size=60%><color=#B1C2CF>   ·   SHIPS LEFT "
                        + game.Battleship.ShipsLeft(player) + "</color></size>";
                    break;
            }
            // A non-null line from SkillsGameText wins over every last-ball text worked out above.
            string overrideLast = SkillsGameText.LastBall(game, last);
            if (overrideLast != null) lastText = overrideLast;

            Set(_bestLabel, bestLabel);
            Set(_best, bestText);
            Set(_last, lastText);
        }

        /// <summary>The ladder's rungs, each a little taller than the one below, with
        /// the done, current and top rungs marked.</summary>
        private void ShowRungs(LadderRules ladder, int player)
        {
            // No rungs element means nothing to draw.
            if (_rungs == null) return;
            _rungs.style.display = ladder != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (ladder == null) return;
            // Rungs are rebuilt only when the count changes, so a normal refresh just restyles the
            // existing children.
            if (_rungs.childCount != ladder.Rungs)
            {
                _rungs.Clear();
                for (int i = 0; i < ladder.Rungs; i++)
                {
                    var rung = new VisualElement { pickingMode = PickingMode.Ignore };
                    rung.AddToClassList("skills-rung");
                    // Heights grow evenly from 8 to 20: with 5 rungs they are 8, 11, 14, 17 and
                    // 20; a single rung gets 8.
                    rung.style.height = 8f + (ladder.Rungs > 1 ? 12f * i / (ladder.Rungs - 1) : 0f);
                    _rungs.Add(rung);
                }
            }
            // The player's current rung, 1-based, compared against i + 1 below.
            int top = ladder.Rung(player);
            for (int i = 0; i < _rungs.childCount; i++)
            {
                var rung = _rungs[i];
                rung.EnableInClassList("skills-rung--done", i + 1 < top);
                // When the current rung number is past the last rung, every rung is lit; with 5
                // rungs and a current rung of 6, all five carry the on class.
                rung.EnableInClassList("skills-rung--on", i + 1 == top || top > ladder.Rungs);
                // The top class marks only the last rung, whatever the player's progress.
                rung.EnableInClassList("skills-rung--top", i == ladder.Rungs - 1);
            }
        }

        /// <summary>The battleship view: the player's own calls on the grid, plus,
        /// against the computer, a chart of where the fleet sits.</summary>
        private void ShowBattleship(SkillsGame game)
        {
            if (_battleshipPanel == null) return;
            // The panel shows only for a battleship game still in play; over or missing games hide
            // it.
            BattleshipBoard board = game != null && !game.IsOver ? game.Battleship : null;
            _battleshipPanel.style.display = board != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (board == null) return;

            LannoRexApp app = controller != null ? controller.App : null;
            var last = skills.LastAttempt;
            // -1 means no cell is highlighted as just called.
            int lastCell = last != null ? last.Cell : -1;
            // With several players, the grid first shows the player who just shot, so their call
            // stays visible before the settle moves on.
            int shown = last != null && game.PlayerCount > 1 ? last.Player : game.CurrentPlayer;
            Set(_callsTitle, game.PlayerCount > 1
                ? NameOf(app, shown) + "'S CALLS" : "YOUR CALLS");
            // The grid asks the board for each cell's view of the shown player; the second
            // argument is null and lastCell marks the just-called cell.
            _calls?.Show(cell => board.View(shown, cell), null, lastCell);
            if (_fleetChart != null)
                _fleetChart.style.display = board.HasComputer ? DisplayStyle.Flex : DisplayStyle.None;
            // The computer's fleet chart uses player 0's ships and highlights the computer's last
            // call.
            if (board.HasComputer)
                _fleet?.Show(board.FleetView, cell => board.HasShip(0, cell), board.LastComputerCell);

            // Pausing the old item keeps rapid refreshes from stacking settles.
            _settle?.Pause();
            // After JustCalledMs both grids settle; the skills.Game == game and IsOver checks keep
            // a replaced or finished game from being redrawn.
            _settle = _battleshipPanel.schedule.Execute(() =>
            {
                _calls?.Settle();
                _fleet?.Settle();
                // With more than one player, the grid then moves on to the next player's calls.
                if (game.PlayerCount > 1 && skills != null && skills.Game == game && !game.IsOver)
                {
                    int current = game.CurrentPlayer;
                    Set(_callsTitle, NameOf(app, current) + "'S CALLS");
                    // The next player's calls appear with no highlighted cell.
                    _calls?.Show(cell => board.View(current, cell), null, -1);
                }
            }).StartingIn(JustCalledMs);
        }

        /// <summary>The results page: everyone's shots ranked in a table, and who won.</summary>
        private void ShowResults(SkillsGame game, DistanceUnit unit)
        {
            bool practice = game.Kind == SkillsGameKind.ClosestToPin;
            LannoRexApp app = controller != null ? controller.App : null;
            if (_again != null)
                _again.text = KeyCaps.Tagged("AGAIN", GameAction.Confirm);
            if (_nextLevel != null)
                _nextLevel.style.display = skills.HasNextBlastLevel ? DisplayStyle.Flex : DisplayStyle.None;
            Set(_resultsTitle, game.Blast != null
                ? "LEVEL " + (game.Blast.Layout.Index + 1) + " · " + game.Blast.Layout.Name.ToUpperInvariant()
                : game.Title);
            // BoardSubtitle handles kinds that describe their own setup; otherwise, with 3 flags
            // and 4 balls between two players, this reads 3 FLAGS TO <last target>   ·   4 BALLS
            // EACH.
            Set(_resultsSubtitle, BoardSubtitle(game, unit) ?? (practice
            ? skills.TargetText(0, unit)
            : game.TargetCount + (game.Kind == SkillsGameKind.InflatableTargets
                ? game.TargetCount == 1 ? " INFLATABLE AT " : " INFLATABLES TO "
                : game.TargetCount == 1 ? " FLAG AT " : " FLAGS TO ")
                + skills.TargetText(game.TargetCount - 1, unit))
            + "   ·   "
            + game.ShotsPerPlayer + (game.ShotsPerPlayer == 1 ? " BALL" : " BALLS")
            + (game.PlayerCount > 1 ? " EACH" : string.Empty));

            // Each ranked player adds two children, a row and a feedback cell, so childCount / 2
            // is that player's zero-based place.
            _resultsRows?.Clear();
            if (_resultsRows != null)
                foreach (int player in game.Ranking())
                {
                    _resultsRows.Add(ResultRow(game, player, _resultsRows.childCount / 2, app, unit));
                    _resultsRows.Add(Cell(game.Feedback(player, unit), "practice-feedback"));
                }

            // The winner is the first entry of the ranking.
            int winner = game.Ranking()[0];
            if (practice)
            {
                // Practice totals show the winner's nearest miss, or NEAREST alone when there is
                // only one player.
                var best = game.Best(winner);
                Set(_resultsTotal,
                    (game.PlayerCount > 1 ? NameOf(app, winner) + " WINS   ·   " : "NEAREST   ")
                    + (best != null ? SkillsChallenge.Proximity(best.MissMeters, unit) : "–"));
            }
            else if (SkillsGameText.HasOwnResults(game.Kind))
            {
                // Games with their own results read their own winner line; a block blast
                // level can end in a tie for first.
                bool tied = game.Blast != null && game.PlayerCount > 1
                    && game.TotalPoints(game.Ranking()[1]) == game.TotalPoints(winner);
                Set(_resultsTotal,
                      (tied ? "TIED FOR FIRST · "
                            : game.PlayerCount > 1 ? NameOf(app, winner) + " WINS   ·   " : string.Empty)
                    + SkillsGameText.WinnerLine(game, winner));
            }
            else
                Set(_resultsTotal,
                    (game.PlayerCount > 1 ? NameOf(app, winner) + " WINS   ·   " : string.Empty)
                    + game.AveragePoints(winner).ToString("F0",
                        System.Globalization.CultureInfo.InvariantCulture) + " POINTS A BALL");
            // The stored best result line is shown under the total.
            SkillsBestLine.Show(_resultsTotal, "skills-results-best", "scorecard-best",
                SkillsBestsStore.ResultLine(game));
        }

        /// <summary>One result row, with that player's balls laid along it.</summary>
        private VisualElement ResultRow(SkillsGame game, int player, int place,
            LannoRexApp app, DistanceUnit unit)
        {
            bool practice = game.Kind == SkillsGameKind.ClosestToPin;
            var row = new VisualElement();
            row.AddToClassList("skills-result-row");
            // A block blast place counts only the players who scored more, so ties share it.
            int rank = place + 1;
            // In a Blast game the rank is one plus the number of players with strictly more
            // points: totals 9, 9 and 4 give ranks 1, 1 and 3.
            if (game.Blast != null)
            {
                rank = 1;
                for (int other = 0; other < game.PlayerCount; other++)
                    if (game.TotalPoints(other) > game.TotalPoints(player)) rank++;
            }
            // Every row ranked 1 gets the winner style, so tied Blast leaders are all highlighted.
            row.EnableInClassList("skills-result-row--winner", rank == 1);

            row.Add(Cell(rank.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "skills-result-place"));
            row.Add(Cell(NameOf(app, player), "skills-result-name"));
            var best = game.Best(player);
            // The score cell is the nearest miss for practice, the kind's own score text for games
            // with their own results, and total points otherwise.
            row.Add(Cell(practice
                ? best != null ? SkillsChallenge.Proximity(best.MissMeters, unit) : "–"
                : SkillsGameText.HasOwnResults(game.Kind)
                    ? SkillsGameText.ResultScore(game, player)
                    : game.TotalPoints(player).ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " PTS", "skills-result-score"));
            var words = new System.Collections.Generic.List<string>();
            // Collects this player's balls in attempt order, one word or distance each, joined by
            // three spaces.
            foreach (var attempt in game.Attempts)
                if (attempt.Player == player)
                    words.Add(practice ? SkillsChallenge.Proximity(attempt.MissMeters, unit)
                        : SkillsGameText.BallWord(game, attempt));
            row.Add(Cell(string.Join("   ", words), "skills-result-balls"));
            return row;
        }

        /// <summary>The results subtitle for games that describe their own setup;
        /// null for the rest.</summary>
        private string BoardSubtitle(SkillsGame game, DistanceUnit unit)
        {
            // The player count adds EACH to the ball count, matching the fallback subtitle in
            // ShowResults.
            string each = game.PlayerCount > 1 ? " EACH" : string.Empty;
            string subject = game.ShotsPerPlayer + (game.ShotsPerPlayer == 1 ? " BALL" : " BALLS") + each;
            // far is the text for the last target, the farthest one in the game's list.
            string far = skills.TargetText(game.TargetCount - 1, unit);
            // For example, 3 gates and 2 balls between two players read 3 GATES AT <far>   ·   2
            // BALLS EACH.
            if (game.Kind == SkillsGameKind.Gates) return game.TargetCount + " GATES AT "
                + far + "   ·   " + subject;
            if (game.Kind == SkillsGameKind.ShotShaper) return "6 SHAPES · UP TO "
                + subject + " · SPEED EARNS NO POINTS";
            if (game.Kind == SkillsGameKind.BlockBlast) return "PAR " + 5 + each
                + " · PLAYED UNTIL EVERY CREATURE IS DOWN · UP TO 3 STARS";
            if (game.Kind == SkillsGameKind.Windows) return game.TargetCount + " WINDOWS AT "
                + far + "   ·   " + subject;
            if (game.Kind == SkillsGameKind.Ladder) return game.TargetCount
                + (game.TargetCount == 1 ? " RUNG AT " : " RUNGS TO ") + far + "   ·   " + subject;
            if (game.Kind == SkillsGameKind.CashGame) return game.TargetCount
                + (game.TargetCount == 1 ? " FLAG AT " : " FLAGS TO ") + far + "   ·   UP TO " + subject;
            if (game.Kind == SkillsGameKind.TargetChallenge) return far + " LANE   ·   " + subject;
            if (game.Kind == SkillsGameKind.Darts) return far + "   ·   "
                + 301 + "   ·   UP TO " + subject;
            if (game.Kind == SkillsGameKind.Battleship) return 5 + " BY "
                + 6 + " GRID TO " + far + "   ·   UP TO " + subject;
            // Null tells ShowResults to build its generic flags-or-inflatables subtitle.
            return null;
        }

        /// <summary>
        /// Upper-cases the player's name from settings; without settings it is 1-based, so player
        /// index 1 reads PLAYER 2.
        /// </summary>
        private static string NameOf(LannoRexApp app, int player) =>
            app != null && app.Settings != null
                ? app.Settings.PlayerAt(player).name.ToUpperInvariant()
                : "PLAYER " + (player + 1);

        private static string Small(string proximity) => HudText.WithSmallUnit(proximity);

        /// <summary>
        /// Cells ignore picking, so the generated labels take no pointer events.
        /// </summary>
        private static Label Cell(string text, string className)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList(className);
            return label;
        }


        /// <summary>
        /// Missing labels are skipped, so layouts without some elements still refresh.
        /// </summary>
        private static void Set(Label label, string text)
        {
            if (label != null) label.text = text;
        }
    }
}
