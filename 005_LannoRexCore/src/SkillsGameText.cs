/*
 * Builds the upper-case on-screen words for skills game events: a title and detail toast after
 * each ball, the computer's call in Battleship, a short word per ball, and the end-of-round score
 * and winner lines. Each public method switches on the game's kind and reads that game's own
 * tracker (ladder, clock, darts, battleship, blast, shape) for the scorer's standing, so what is
 * shown is whatever the tracker holds when called. Outcomes arrive as plain strings such as "top",
 * "bust" or "sunk" and pick the wording. WinnerLine reuses ResultScore, LastBall reuses BallWord
 * for Battleship, and two private helpers pluralise ball counts and add a darts checkout hint.
 */
using System;
using System.Globalization;

namespace LannoRex.Core
{
    /// <summary>The words shown for skills game events.</summary>
    public static class SkillsGameText
    {
        /// <summary>
        /// Spaced middle dot placed between the parts of a detail line; several branches write the
        /// same text inline instead.
        /// </summary>
        private const string Separator = "   ·   ";

        /// <summary>True when the game keeps a record the whole run.</summary>
        public static bool HasOwnResults(SkillsGameKind kind)
        {
            // Six kinds answer true; every other kind, SkeeBall included, answers false.
            return kind == SkillsGameKind.Ladder
                || kind == SkillsGameKind.CashGame
                || kind == SkillsGameKind.Darts
                || kind == SkillsGameKind.Battleship
                || kind == SkillsGameKind.ShotShaper
                || kind == SkillsGameKind.BlockBlast;
        }

        /// <summary>What goes up after a ball lands on a skills game with its
        /// own result.
        ///
        /// Returns false when there is nothing to say.</summary>
        public static bool Toast(
            SkillsGame game,
            SkillsAttempt attempt,
            DistanceUnit unit,
            out string title,
            out string detail)
        {
            // Both outs are set first, so every false return leaves title and detail null.
            title = null;
            detail = null;
            if (game == null || attempt == null) return false;

            var scorer = attempt.Player;
            // The miss distance is worded once here and used by the Ladder and CashGame branches;
            // SkeeBall words its own with "FROM THE CUP", and the other kinds ignore it.
            var lie = DrillText.Proximity(attempt.MissMeters, unit) + " FROM THE PIN";
            switch (game.Kind)
            {
                case SkillsGameKind.Ladder:
                    var ladder = game.Ladder;
                    // "top" ends the ladder and reports how many balls it took; "up" climbs a
                    // rung, and any other outcome reads as a fall back to the start.
                    if (attempt.Outcome == "top")
                    {
                        title = "TOP OF THE LADDER!";
                        detail = lie + "   ·   IN " + Balls(ladder.Balls(scorer));
                    }
                    else
                    {
                        title = attempt.Outcome == "up" ? "UP A RUNG" : "BACK TO THE START";
                        // Example: after an "up" onto rung 3 of a 5-rung ladder the detail ends
                        // "RUNG 3 OF 5".
                        detail = lie + "   ·   RUNG " + ladder.Rung(scorer) + " OF " + ladder.Rungs;
                    }
                    return true;

                case SkillsGameKind.CashGame:
                    var clock = game.Clock;
                    if (attempt.Outcome == "done")
                    {
                        title = "ROUND THE CLOCK!";
                        detail = lie + "   ·   IN " + Balls(clock.Balls(scorer));
                    }
                    else
                    {
                        title = attempt.Outcome == "on" ? "ON THE GREEN" : "MISSED THE GREEN";
                        // FlagsDone plus one names the flag now in play: with 2 of 9 done, "on"
                        // shows "NEXT: FLAG 3 OF 9" and any other outcome shows "STILL FLAG 3 OF
                        // 9".
                        detail = lie + Separator
                            + (attempt.Outcome == "on" ? "NEXT: " : "STILL ")
                            + "FLAG " + (clock.FlagsDone(scorer) + 1) + " OF " + clock.Flags;
                    }
                    return true;

                case SkillsGameKind.SkeeBall:
                    // Zero or negative points count as off the board, and then the detail drops
                    // the distance and keeps only the running total.
                    title = attempt.Points <= 0
                        ? "OFF THE BOARD"
                        : attempt.Points + "!";
                    detail = (attempt.Points <= 0 ? "" : DrillText.Proximity(attempt.MissMeters, unit) + " FROM THE CUP   ·   ")
                        + "TOTAL " + game.TotalPoints(scorer);
                    return true;

                case SkillsGameKind.Darts:
                    var darts = game.Darts;
                    switch (attempt.Outcome)
                    {
                        case "game":
                            title = "GAME!";
                            detail = "301 IN " + Balls(darts.Balls(scorer));
                            break;
                        case "bull":
                            title = "BULL!";
                            detail = darts.BullPoints + "   ·   LEFT "
                                + darts.Left(scorer) + Finish(darts.Left(scorer));
                            break;
                        case "miss":
                            title = "OFF THE BOARD";
                            detail = "LANDED OFF THE BOARD   ·   LEFT "
                                + darts.Left(scorer) + Finish(darts.Left(scorer));
                            break;
                        case "bust":
                            title = "BUST";
                            // A bust whose hit is worth exactly what is left is called not a
                            // double; any other bust is called too many. Example: with 16 left, a
                            // hit worth 16 reads "ISN'T A DOUBLE" and a hit worth 60 reads "IS TOO
                            // MANY".
                            detail = darts.Last(scorer).Label + (darts.Left(scorer)
                                - darts.Last(scorer).Points == 0
                                    ? " ISN'T A DOUBLE" : " IS TOO MANY")
                                + "   ·   LEFT " + darts.Left(scorer)
                                + Finish(darts.Left(scorer));
                            break;
                        default:
                            // Any other outcome is an ordinary scoring hit, read back from the
                            // last recorded throw.
                            var hit = darts.Last(scorer);
                            // Multiplier is checked before Bull, so trebles and doubles are named
                            // by their number; a Bull of 25 with neither gives the outer bull, and
                            // anything else the plain number. Example: multiplier 3 on 20 gives
                            // "TREBLE 20!".
                            title = hit.Multiplier == 3 ? "TREBLE " + hit.Number + "!"
                                : hit.Multiplier == 2 ? "DOUBLE " + hit.Number + "!"
                                : hit.Bull == 25 ? "OUTER BULL!"
                                : hit.Number.ToString(CultureInfo.InvariantCulture) + "!";
                            // Singular "POINT" only for exactly one point.
                            detail = attempt.Points + (attempt.Points == 1
                                    ? " POINT" : " POINTS")
                                + "   ·   LEFT " + darts.Left(scorer)
                                + Finish(darts.Left(scorer));
                            break;
                    }
                    return true;

                case SkillsGameKind.Battleship:
                    var battle = game.Battleship;
                    // Running hits and ships left, used as the detail tail for sunk, hit, miss and
                    // off-grid balls.
                    var mine = "HITS " + battle.Hits(scorer)
                        + "   ·   SHIPS LEFT " + battle.ShipsLeft(scorer);
                    switch (attempt.Outcome)
                    {
                        case "fleet":
                            title = "FLEET SUNK!";
                            detail = BattleshipGrid.Name(attempt.Cell)
                                + "   ·   HITS " + battle.Hits(scorer) + " IN " + Balls(battle.Balls(scorer));
                            break;
                        case "sunk":
                            title = "SUNK!";
                            detail = BattleshipGrid.Name(attempt.Cell) + Separator + mine;
                            break;
                        case "hit":
                            title = "HIT!";
                            detail = BattleshipGrid.Name(attempt.Cell) + Separator + mine;
                            break;
                        case "miss":
                            title = "MISS";
                            detail = BattleshipGrid.Name(attempt.Cell) + Separator + mine;
                            break;
                        // Any outcome other than the four named is shown with no cell name, only
                        // the running totals.
                        default:
                            title = "OFF THE GRID";
                            detail = mine;
                            break;
                    }
                    return true;
            }

            // Kinds with no case here, BlockBlast and ShotShaper among them, give no toast.
            return false;
        }

        /// <summary>What just happened to the player against the computer's
        /// call, with the grid cell named.</summary>
        public static bool ComputerToast(
            BattleshipBoard board, int cell, string outcome,
            out string title, out string detail)
        {
            title = null;
            detail = null;
            // A negative cell gives no toast, as there is no grid cell to name.
            if (board == null || cell < 0) return false;

            var called = BattleshipGrid.Name(cell);
            // Ships left are read for player 0 in every outcome.
            var mine = "YOUR SHIPS LEFT " + board.OwnShipsLeft(0);
            switch (outcome)
            {
                case "fleet":
                    title = "THE COMPUTER SANK YOUR FLEET";
                    // The computer's win counts its own calls as the balls it needed.
                    detail = called + "   ·   IN " + Balls(board.ComputerCalls);
                    break;
                case "sunk":
                    title = "THE COMPUTER CALLS " + called;
                    detail = "SANK YOUR SHIP   ·   " + mine;
                    break;
                case "hit":
                    title = "THE COMPUTER CALLS " + called;
                    detail = "HIT   ·   " + mine;
                    break;
                // Any outcome other than fleet, sunk or hit reads as a miss.
                default:
                    title = "THE COMPUTER CALLS " + called;
                    detail = "MISS   ·   " + mine;
                    break;
            }
            return true;
        }

        /// <summary>The short word for the last ball of a game.</summary>
        public static string LastBall(SkillsGame game, SkillsAttempt attempt)
        {
            if (game == null || attempt == null) return null;

            switch (game.Kind)
            {
                case SkillsGameKind.BlockBlast:
                    return attempt.Points + " PTS";
                case SkillsGameKind.CashGame:
                    // Only "off" reads as missed; any other outcome, empty included, is on the
                    // green.
                    return attempt.Outcome == "off" ? "MISSED" : "ON THE GREEN";
                case SkillsGameKind.SkeeBall:
                    return attempt.Points <= 0 ? "OFF" : attempt.Points + " PTS";
                case SkillsGameKind.Darts:
                    switch (attempt.Outcome)
                    {
                        case "game": return "GAME";
                        case "bull": return "BULL";
                        case "miss": return "OFF";
                        case "bust": return "BUST";
                        default:
                            // A darts outcome outside the four named is shown as given; only an
                            // empty or null one falls through to the points count.
                            if (!string.IsNullOrEmpty(attempt.Outcome)) return attempt.Outcome;
                            break;
                    }
                    return attempt.Points + " PTS";
                case SkillsGameKind.Battleship:
                    // Battleship uses the per-ball word: the cell name with MISS, HIT or SUNK, or
                    // OFF for no cell.
                    return BallWord(game, attempt);
                default:
                    // Ladder and any other kind have no last-ball word and give null.
                    return null;
            }
        }

        /// <summary>The one line said when a round is over, in the words and
        /// numbers each game is judged on.</summary>
        public static string ResultScore(SkillsGame game, int player)
        {
            switch (game.Kind)
            {
                case SkillsGameKind.BlockBlast:
                    // Stars are shown out of a fixed 3 and shapes out of a fixed 6, each beside
                    // the total points.
                    return game.Blast.Stars(player) + "/" + 3
                        + " STARS · " + game.TotalPoints(player) + " PTS";
                case SkillsGameKind.ShotShaper:
                    return game.Shape.Completed(player) + "/6"
                        + " SHAPES · " + game.TotalPoints(player) + " PTS";
                case SkillsGameKind.Ladder:
                    return game.Ladder.HasTopped(player)
                        ? "TOP IN " + Balls(game.Ladder.Balls(player))
                        : "RUNG " + game.Ladder.Peak(player) + " OF " + game.Ladder.Rungs;
                case SkillsGameKind.CashGame:
                    return game.Clock.IsRound(player)
                        ? "ROUND IN " + Balls(game.Clock.Balls(player))
                        : game.Clock.FlagsDone(player) + " OF " + game.Clock.Flags + " FLAGS";
                case SkillsGameKind.Darts:
                    return game.Darts.HasWon(player)
                        ? "GAME IN " + Balls(game.Darts.Balls(player))
                        : "LEFT " + game.Darts.Left(player);
                case SkillsGameKind.Battleship:
                    // Singular "HIT" only for exactly one hit.
                    return game.Battleship.Hits(player)
                        + (game.Battleship.Hits(player) == 1 ? " HIT" : " HITS");
                default:
                    // Kinds without a case, SkeeBall included, are judged on total points.
                    return game.TotalPoints(player) + " PTS";
            }
        }

        /// <summary>The word for a single ball.</summary>
        public static string BallWord(SkillsGame game, SkillsAttempt attempt)
        {
            switch (game.Kind)
            {
                case SkillsGameKind.Ladder:
                    // Any outcome other than "top" or "up" reads BACK; for CashGame only "off"
                    // reads OFF.
                    return attempt.Outcome == "top"
                        ? "TOP" : (attempt.Outcome == "up" ? "UP" : "BACK");
                case SkillsGameKind.CashGame:
                    return attempt.Outcome == "off" ? "OFF" : "ON";
                case SkillsGameKind.Darts:
                    return attempt.Points.ToString(CultureInfo.InvariantCulture);
                case SkillsGameKind.Battleship:
                    // A negative cell means the ball landed off the grid, so there is no cell to
                    // name.
                    if (attempt.Cell < 0) return "OFF";
                    var called = BattleshipGrid.Name(attempt.Cell);
                    // Any outcome other than miss or hit, fleet included, reads SUNK.
                    return attempt.Outcome == "miss" ? called + " MISS"
                        : (attempt.Outcome == "hit" ? called + " HIT" : called + " SUNK");
                default:
                    return attempt.Points.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The line shown for a player when a round is over.</summary>
        public static string WinnerLine(
            SkillsGame game,
            int player)
        {
            switch (game.Kind)
            {
                case SkillsGameKind.BlockBlast:
                    // Block Blast and Shot Shaper reuse the ResultScore line; the other kinds get
                    // fuller wording than ResultScore gives.
                    return ResultScore(game, player);
                case SkillsGameKind.ShotShaper:
                    return ResultScore(game, player);
                case SkillsGameKind.Ladder:
                    return game.Ladder.HasTopped(player)
                        ? "TOP OF THE LADDER IN " + Balls(game.Ladder.Balls(player))
                        : "RUNG " + game.Ladder.Peak(player) + " OF " + game.Ladder.Rungs;
                case SkillsGameKind.CashGame:
                    return game.Clock.IsRound(player)
                        ? "ROUND THE CLOCK IN " + Balls(game.Clock.Balls(player))
                        : game.Clock.FlagsDone(player)
                          + " OF " + game.Clock.Flags + " FLAGS";
                case SkillsGameKind.Darts:
                    return game.Darts.HasWon(player)
                        ? 301 + " IN " + Balls(game.Darts.Balls(player))
                        : "LEFT " + game.Darts.Left(player);
                case SkillsGameKind.Battleship:
                    var battle = game.Battleship;
                    // Against the computer the player's full sink is checked before the
                    // computer's, so if both hold the player's win is shown; otherwise, and in
                    // games without the computer, the line falls to hits and ships sunk.
                    if (battle.HasComputer)
                    {
                        if (battle.HasSunkAll(player))
                            return "YOU SANK THE COMPUTER'S FLEET IN " + Balls(battle.Balls(player));
                        if (battle.ComputerHasSunkAll)
                            return "THE COMPUTER SANK YOUR FLEET";
                    }
                    var sunk = battle.ShipsSunk(player);
                    // Example: 1 hit and 0 ships sunk gives "1 HIT, 0 SHIPS SUNK".
                    return battle.Hits(player) + (battle.Hits(player) == 1 ? " HIT, " : " HITS, ")
                        + sunk + (sunk == 1 ? " SHIP SUNK" : " SHIPS SUNK");
                default:
                    // The average is rounded to a whole number with invariant formatting, so 7.6
                    // gives "8 POINTS A BALL".
                    return game.AveragePoints(player).ToString("F0", CultureInfo.InvariantCulture)
                        + " POINTS A BALL";
            }
        }

        /// <summary>
        /// Only 1 is singular: 0 gives "0 BALLS", 1 gives "1 BALL".
        /// </summary>
        private static string Balls(int balls)
        {
            return balls + (balls == 1 ? " BALL" : " BALLS");
        }

        private static string Finish(int left)
        {
            // The checkout hint is added only when DartsRules returns one; a null checkout adds
            // nothing.
            var check = DartsRules.Checkout(left);
            return check == null ? "" : "   ·   OUT ON " + check;
        }
    }
}
