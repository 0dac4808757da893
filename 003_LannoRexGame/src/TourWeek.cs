using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game {
  // <summary>
  // THE TOUR WEEK'S OWN WORDS, and the small judgements behind them, so the screen,
  // the play cases and the toasts all say the same thing and the same thing is not written
  // down three times.
  //
  // Nothing here touches the cloud, the clock or Unity. The screen fetches, this answers
  // "what does the player read" and "which button do they press", and the helpers at the
  // bottom are the pieces of that answer that other places also need.
  // </summary>
  // <remarks>
  // FORMAT. Every format here is invariant and every day is read in the player's own
  // clock via CloudCourseStatus.ToLocal.
  //
  // LAYER. Game, beside the other toast logic. Game may ask Cloud, never the other way.
  // </remarks>
  public static class TourWeekText {
    /// <summary>The Overall chip; a round's own chip is "R" + its round number.</summary>
    public const string Overall = "OVERALL";

    /// <summary>Owned outright; the rule wording is not redefined anywhere else.</summary>
    public const string Legend = "Open division: every shot is measured by a launch monitor, everyone plays the same wind and greens, and there are no mulligans. Scores are not yet checked against verified measurement.";

    public const string MeasuredLegend = "Measured division: only rounds whose measurement could be verified count. Ranking by verified measurement is not on yet, so this board stays empty for now.";

    public const string NoEvent = "There is no Tour Week set up yet.";

    public const string WatchHint = "Pick a row to watch that round.";

    public const string Unreachable = "The game can't reach the cloud. Try REFRESH in a moment.";

    public const string FetchingWeek = "Fetching this week's event\u2026";

    public const string FetchingBoard = "Fetching the board\u2026";

    public const string EmptyBoard = "Nobody has posted a round on this board yet.";

    public const string DownloadingNote = "Fetching the event's course to this machine\u2026";

    public const string AwardsEmptyTitle = "NO AWARDS YET";

    public const string AwardsEmptyText = "Play a Tour Week round: the first one earns a trophy.";

    public const string None = "\u2014";

    // The strip writes its labels together without the spaces (its box is one line),
    // so the separator is the same mark at both spellings.
    private const string Dot = "   ·   ";
    private const string TightDot = " · ";

    /// <summary>
    /// WHERE "now" IS, AGAINST THE WEEK. No event without a week, BeforeOpen until the first
    /// round opens, the round's own window while it is open, and Closed once the last one
    /// shuts. In a gap between rounds the moment points at the next round to open.
    /// </summary>
    public static TourWeekMoment MomentOf(TournamentSummary week, DateTime nowUtc) {
      if (week == null) {
        return new TourWeekMoment(TourWeekPhase.NoEvent, 0, null);
      }
      List<RoundWindow> windows = Windows(week);
      nowUtc = Utc(nowUtc);
      RoundWindow first = windows[0];
      RoundWindow last = windows[windows.Count - 1];
      // Before the first window opens, the moment points at the first round, so BeforeOpen always
      // carries a window. Windows never returns an empty list for a non-null week, so first and
      // last always exist.
      if (nowUtc < Utc(first.opensUtc)) {
        return new TourWeekMoment(TourWeekPhase.BeforeOpen, first.round, first);
      }
      // Windows are tested opens-inclusive and closes-exclusive: at the exact closing instant a
      // round is no longer open. Where two windows overlap, the lower round wins because the list
      // is in round order.
      foreach (RoundWindow window in windows) {
        if (nowUtc >= Utc(window.opensUtc) && nowUtc < Utc(window.closesUtc)) {
          return new TourWeekMoment(TourWeekPhase.RoundOpen, window.round, window);
        }
      }
      // At or after the last round's close the week is Closed, even if an earlier window closes
      // later than the last one.
      if (nowUtc >= Utc(last.closesUtc)) {
        return new TourWeekMoment(TourWeekPhase.Closed, last.round, last);
      }
      // Between two windows: the first window still waiting further on.
      foreach (RoundWindow window in windows) {
        if (nowUtc < Utc(window.opensUtc)) {
          return new TourWeekMoment(TourWeekPhase.BetweenRounds, window.round, window);
        }
      }
      // Reached only when no window is open, none is still ahead and now is before the last close,
      // which happens when windows overlap oddly or are out of time order. The moment then reads
      // as Closed on the last round.
      return new TourWeekMoment(TourWeekPhase.Closed, last.round, last);
    }

    /// <summary>
    /// The event's windows, round order, one round's daily card each. An event that arrives
    /// without its windows (old client, trimmed row) is one round that opens when the event
    /// opens and shuts when it ends: the week still reads.
    /// </summary>
    public static List<RoundWindow> Windows(TournamentSummary week) {
      List<RoundWindow> windows = new List<RoundWindow>();
      // Windows with a null entry or a round of zero or less are dropped, so round numbers are
      // always at least 1. Duplicate round numbers are kept as they are.
      if (week?.roundWindows != null) {
        foreach (RoundWindow window in week.roundWindows) {
          if (window != null && window.round > 0) {
            windows.Add(window);
          }
        }
      }
      // The fallback window only applies when nothing usable survived the filter, so a week whose
      // only windows are invalid still reads as a single round 1 spanning the event.
      if (windows.Count == 0 && week != null) {
        windows.Add(new RoundWindow {
          round = 1,
          opensUtc = week.opensUtc,
          closesUtc = week.closesUtc
        });
      }
      // The windows are sorted by round number, not by opening time. MomentOf, Days and NextWindow
      // all rely on this order.
      windows.Sort((a, b) => a.round.CompareTo(b.round));
      return windows;
    }

    /// <summary>The event's round count: planned, and never less than its own windows.</summary>
    public static int RoundCount(TournamentSummary week) {
      if (week == null) {
        return 0;
      }
      // The result is at least 1 for any non-null week, even if roundsPlanned is zero or negative.
      // For example, roundsPlanned 3 with 4 windows gives 4.
      return Math.Max(1, Math.Max(week.roundsPlanned, Windows(week).Count));
    }

    /// <summary>
    /// TODAY'S ROUND WHILE IT IS OPEN, otherwise the OVERALL chip, where a player comes to
    /// their average and their awards.
    /// </summary>
    public static int DefaultChip(TournamentSummary week, DateTime nowUtc) {
      TourWeekMoment moment = MomentOf(week, nowUtc);
      // Chips are zero-based for rounds, so round 2 open gives chip 1. The Overall chip sits at
      // index RoundCount, one past the last round, which is the index ChipLabel treats as Overall.
      return moment.Phase == TourWeekPhase.RoundOpen ? moment.Round - 1 : RoundCount(week);
    }

    /// <summary>
    /// The name over the table: the course's name, and where it has none the event's own name.
    /// </summary>
    public static string Title(TournamentSummary week) {
      if (week == null) {
        return "TOUR WEEK";
      }
      string name = !string.IsNullOrWhiteSpace(week.courseName) ? week.courseName : week.name;
      // The name is trimmed and upper-cased, and a blank name leaves the bare title. For example,
      // "Pine Hill " becomes "TOUR WEEK   ·   PINE HILL".
      return !string.IsNullOrWhiteSpace(name) ? "TOUR WEEK" + Dot + name.Trim().ToUpperInvariant() : "TOUR WEEK";
    }

    /// <summary>
    /// THE ONE LINE OF LETTERS under the day strip, in one order everywhere: division,
    /// tees, wind, greens, then pins once the event has any.
    /// </summary>
    public static string Header(TournamentSummary week) {
      if (week == null) {
        return string.Empty;
      }
      List<string> parts = new List<string> {
        DivisionName(week.division),
        TeeLabels.Phrase(week.tees)
      };
      // Wind and greens are added only when rules are present. Without rules the header stops at
      // division and tees.
      if (week.rules != null) {
        parts.Add(Wind(week.rules.wind));
        parts.Add(week.rules.greens.ToString().ToUpperInvariant() + " GREENS");
        // Pins appear only for a defined PinChoice other than Anywhere, and only when rulesVersion
        // is 2 or higher. Rule sets older than that never show pins, whatever value they hold.
        if (week.rules.pins != PinChoice.Usual && Enum.IsDefined(typeof(PinChoice), week.rules.pins) && week.rules.rulesVersion >= 2) {
          parts.Add(PinChoices.Name(week.rules.pins) + " PINS");
        }
      }
      return string.Join(Dot, parts);
    }

    public static string DivisionName(Division division) {
      // Any division other than Open, including an undefined value, reads as MEASURED.
      return division == Division.Open ? "OPEN DIVISION" : "MEASURED DIVISION";
    }

    public static string Wind(WindLevel wind) {
      switch (wind) {
        case WindLevel.Calm:
          return "CALM";
        case WindLevel.Breezy:
          return "BREEZY";
        case WindLevel.Strong:
          return "STRONG WIND";
        default:
          // Any level not matched above, including undefined values, reads as LIGHT WIND.
          return "LIGHT WIND";
      }
    }

    /// <summary>
    /// <c>ROUND 1 TUE · ROUND 2 WED · ROUND 3 THU</c>, today marked. A single-round week is
    /// one card and no arrows ever draw.
    /// </summary>
    public static string Days(TournamentSummary week, DateTime nowUtc, TimeZoneInfo zone = null) {
      if (week == null) {
        return string.Empty;
      }
      TourWeekMoment moment = MomentOf(week, nowUtc);
      List<string> cards = new List<string>();
      foreach (RoundWindow window in Windows(week)) {
        string card = "ROUND " + window.round.ToString(Invariant) + " " + DayShort(window.opensUtc, zone);
        // The TODAY mark is added only while a round is open. In a gap between rounds or before
        // the week opens, no card is marked.
        if (moment.Phase == TourWeekPhase.RoundOpen && window.round == moment.Round) {
          card += " (TODAY)";
        }
        cards.Add(card);
      }
      return string.Join(Dot, cards);
    }

    /// <summary>The chip's own name, for anything that needs one without a screen.</summary>
    public static string ChipLabel(int chip, int rounds) {
      // A chip below the round count reads as R1..Rn, and the chip equal to the count, or any chip
      // above it, reads as Overall. For example, chip 0 of 3 gives "R1" and chip 3 gives
      // "OVERALL".
      return chip < rounds ? "R" + (chip + 1).ToString(Invariant) : Overall;
    }

    /// <summary>
    /// THE TOUR WEEK CARD'S LINE across the top of the rail, or none at all: a one-line
    /// status for the card.
    /// </summary>
    public static string RailTag(TournamentSummary week, bool signedIn, DateTime nowUtc, TimeZoneInfo zone = null) {
      // Signing in is checked before the week, so a signed-out player sees SIGN IN even when there
      // is no event.
      if (!signedIn) {
        return "SIGN IN";
      }
      TourWeekMoment moment = MomentOf(week, nowUtc);
      switch (moment.Phase) {
        case TourWeekPhase.RoundOpen:
          return "ROUND " + moment.Round.ToString(Invariant) + " · TODAY";
        case TourWeekPhase.BeforeOpen:
        case TourWeekPhase.BetweenRounds:
          // BeforeOpen and BetweenRounds always carry a window from MomentOf, so Window is never
          // null here.
          return "OPENS " + DayShort(moment.Window.opensUtc, zone);
        case TourWeekPhase.Closed:
          return "CLOSED";
        default:
          return string.Empty;
      }
    }

    /// <summary>
    /// THE READ'S OWN SENTENCE, from the event's clock and the player's score.
    /// An open round tells a player what they have posted and when the next round opens.
    /// </summary>
    public static string State(TournamentSummary week, DateTime nowUtc, LeaderboardRow yourRound, TimeZoneInfo zone = null) {
      // A null week reaches the default branch and returns NoEvent. Week is dereferenced only in
      // the Closed branch, which needs a non-null week.
      TourWeekMoment moment = MomentOf(week, nowUtc);
      switch (moment.Phase) {
        case TourWeekPhase.BeforeOpen:
          return "Round " + moment.Round.ToString(Invariant) + " opens " + DayLong(moment.Window.opensUtc, zone) + " at " + Clock(moment.Window.opensUtc, zone) + ".";
        case TourWeekPhase.BetweenRounds:
          // Between rounds the day is relative ("today" or "tomorrow"), while before the week
          // opens it is always the weekday name.
          return "Round " + moment.Round.ToString(Invariant) + " opens " + When(moment.Window.opensUtc, nowUtc, zone) + " at " + Clock(moment.Window.opensUtc, zone) + ".";
        case TourWeekPhase.RoundOpen: {
          if (yourRound == null) {
            return "Round " + moment.Round.ToString(Invariant) + " is open until " + Until(moment.Window.closesUtc, nowUtc, zone) + ".";
          }
          string posted = "You have played round " + moment.Round.ToString(Invariant) + ": " + Score(yourRound.strokes, yourRound.toPar) + ".";
          // NextWindow returns the next higher round number, not the next window in time. Null
          // means the open round is the highest numbered one.
          RoundWindow next = NextWindow(week, moment.Round);
          return next == null
            ? posted + " That was the last round: awards come when the week closes."
            : posted + " Round " + next.round.ToString(Invariant) + " opens " + When(next.opensUtc, nowUtc, zone) + ".";
        }
        case TourWeekPhase.Closed:
          return week.awarded ? "The week has closed. Awards are in." : "The week has closed. Awards are on their way.";
        default:
          return NoEvent;
      }
    }

    /// <summary>A guest's sentence on the COURSES panel (item 25.3): what the plan buys here, on the spot.</summary>
    public static string NeedsPlan(string displayName, PlanTier plan) {
      return PlanRules.Explain(PlanFeature.Competition) + " " + RoundHistoryText.Named(displayName) + " hasn't bought it yet.";
    }

    /// <summary>
    /// THE SCREEN'S ONE SENTENCE, from WHY the cloud answered the way it did: the code a
    /// refusal carries first, the reply's own words when the code is unowned, and one
    /// line for everybody else.
    /// </summary>
    public static string Refusal(string errorCode, string errorMessage) {
      // Known codes are checked first so their fixed sentence is used in place of the cloud's
      // message. Any other code falls back to the reply's own text, and then to a generic line.
      if (errorCode == "unreachable") {
        return Unreachable;
      }
      if (errorCode == "not_found") {
        return NoEvent;
      }
      if (errorCode == "too_many_requests") {
        return "The cloud is busy. Try again in a minute.";
      }
      return !string.IsNullOrWhiteSpace(errorMessage) ? errorMessage.Trim() : "The cloud refused. Try REFRESH in a moment.";
    }

    /// <summary>
    /// The pro target as the board shows it: today's while a round is open, otherwise the
    /// round's own, and nothing at all when there is none.
    /// </summary>
    public static string TargetLine(EventTarget target, bool today, int? par) {
      // A target with zero or negative strokes is treated as no target, and the line is empty.
      if (target == null || target.strokes <= 0) {
        return string.Empty;
      }
      // With a par the line shows strokes and score to par, otherwise just strokes. For example,
      // 68 strokes against par 72 gives "68 (-4)".
      string line = "PRO TARGET " + (today ? "TODAY" : "R" + target.round.ToString(Invariant)) + ": " + (par.HasValue ? Score(target.strokes, target.strokes - par.Value) : target.strokes.ToString(Invariant));
      return !string.IsNullOrWhiteSpace(target.label) ? line + Dot + target.label.Trim().ToUpperInvariant() : line;
    }

    /// <summary>The day's course par, read off the first row that has strokes.</summary>
    public static int? ParOf(Leaderboard board) {
      if (board?.tables == null) {
        return null;
      }
      foreach (LeaderboardTable table in board.tables) {
        if (table?.rows != null) {
          foreach (LeaderboardRow row in table.rows) {
            if (row != null && row.strokes > 0) {
              // Par is derived as strokes minus toPar, so 70 strokes at -2 gives 72. Only rows
              // with positive strokes count, because a row without a score carries no usable
              // toPar.
              return row.strokes - row.toPar;
            }
          }
        }
      }
      return null;
    }

    /// <summary>
    /// YOUR LINE OUTSIDE THE ROWS: <c>YOU: 68 (-4) · 2ND OF 16</c>, and on the cumulative
    /// chips with "THRU" after it.
    /// </summary>
    public static string YouLine(LeaderboardRow you, int field, bool cumulative, bool tied = false) {
      // A row counts as absent only when it has neither strokes nor a rank, so a ranked row with
      // no strokes still gets a line.
      if (you == null || you.strokes <= 0 && you.rank <= 0) {
        return "YOU: NOT ON THIS BOARD";
      }
      // A rank of zero or less is shown as 1st. The field is also floored at 1, so the line never
      // says "OF 0".
      int rank = Math.Max(1, you.rank);
      string standing = tied ? "T" + rank.ToString(Invariant) : AwardText.Ordinal(rank);
      string line = "YOU: " + Score(you.strokes, you.toPar) + Dot + standing + " OF " + Math.Max(1, field).ToString(Invariant);
      return cumulative ? line + Dot + Thru(you.roundsPlayed) : line;
    }

    /// <summary>
    /// Whether your rank is shared with another row: counted in your own table, or across
    /// the whole board when you are in none of them.
    /// </summary>
    public static bool YouTied(Leaderboard board) {
      LeaderboardRow you = board?.you;
      if (you == null || you.rank <= 0 || board.tables == null) {
        return false;
      }
      int sharing = 0;
      foreach (LeaderboardTable table in board.tables) {
        if (table?.rows != null) {
          int withRank = 0;
          bool inTable = false;
          foreach (LeaderboardRow row in table.rows) {
            if (row != null) {
              if (row.rank == you.rank) {
                withRank++;
              }
              // Your row is matched by reference or by a case-insensitive account id. A blank
              // account id on your row leaves only the reference match.
              if (row == you || !string.IsNullOrEmpty(you.accountId) && string.Equals(row.accountId, you.accountId, StringComparison.OrdinalIgnoreCase)) {
                inTable = true;
              }
            }
          }
          // The first table that contains you decides the answer on its own. Counts from tables
          // searched before it are discarded.
          if (inTable) {
            return withRank > 1;
          }
          sharing += withRank;
        }
      }
      // When you are in no table, rows sharing your rank are counted across every table. For
      // example, one match in each of two tables counts as tied.
      return sharing > 1;
    }

    /// <summary>"THRU R2": rounds carded through on the cumulative chips.</summary>
    public static string Thru(int roundsPlayed) {
      return "THRU R" + Math.Max(0, roundsPlayed).ToString(Invariant);
    }

    /// <summary>The whole field the cloud ranked: the chip's OWN rows, wherever they were cut.</summary>
    public static int Field(Leaderboard board) {
      int count = 0;
      if (board?.tables != null) {
        foreach (LeaderboardTable table in board.tables) {
          // Rows are summed across all tables with no de-duplication, so a player listed in two
          // tables counts twice.
          count += table?.rows?.Count ?? 0;
        }
      }
      return count;
    }

    /// <summary>The first three rows, place, name and score each — the week's headline.</summary>
    public static string TopThree(Leaderboard board) {
      List<string> names = new List<string>();
      if (board?.tables != null) {
        foreach (LeaderboardTable table in board.tables) {
          if (table?.rows == null) {
            continue;
          }
          for (int i = 0; i < table.rows.Count; i++) {
            LeaderboardRow row = table.rows[i];
            // A null row ends the current table's scan, not just that row, and scanning stops as
            // soon as three names are collected.
            if (row == null || names.Count >= 3) {
              break;
            }
            int rank = Math.Max(1, row.rank);
            // Ties are judged only against neighbours within the same table, using the rank the
            // cloud sent.
            string place = Tied(table.rows, i) ? "T" + rank.ToString(Invariant) : AwardText.Ordinal(rank);
            names.Add(place + " " + Named(row.displayName).ToUpperInvariant() + " " + Score(row.strokes, row.toPar));
          }
          if (names.Count >= 3) {
            break;
          }
        }
      }
      return string.Join(Dot, names);
    }

    /// <summary>Whether a row shares its rank with a neighbour, so the shared number is drawn as a tie.</summary>
    public static bool Tied(IReadOnlyList<LeaderboardRow> rows, int index) {
      if (rows == null || index < 0 || index >= rows.Count || rows[index] == null || rows[index].rank <= 0) {
        return false;
      }
      int rank = rows[index].rank;
      // Only adjacent rows are compared, so equal ranks that are not next to each other do not
      // read as a tie. Null neighbours never match.
      return index > 0 && rows[index - 1]?.rank == rank || index + 1 < rows.Count && rows[index + 1]?.rank == rank;
    }

    /// <summary>The grid's headers: RANK · PLAYER · MONITOR, then R1..Rn · TOTAL or STROKES, then TO PAR.</summary>
    public static IReadOnlyList<string> Headers(int rounds, bool cumulative) {
      List<string> cells = new List<string> {
        "RANK",
        "PLAYER",
        "MONITOR"
      };
      if (cumulative) {
        // Cumulative boards always show at least one round column, even when the round count is
        // zero. This must stay in step with the loop in Cells so header and row widths agree.
        for (int r = 1; r <= Math.Max(1, rounds); r++) {
          cells.Add("R" + r.ToString(Invariant));
        }
        cells.Add("TOTAL");
      } else {
        cells.Add("STROKES");
      }
      cells.Add("TO PAR");
      return cells;
    }

    /// <summary>
    /// One row as cells, in the same order as <see cref="Headers"/>.
    /// </summary>
    public static TourRowCells Cells(LeaderboardRow row, int rounds, bool cumulative) {
      if (row == null) {
        return new TourRowCells(None, None, None, new string[0], None, None);
      }
      List<string> scores = new List<string>();
      if (cumulative) {
        for (int r = 0; r < Math.Max(1, rounds); r++) {
          // A missing round, or a round with zero strokes, shows as a dash. The rounds list is
          // read by position, so index 0 is R1.
          int strokes = row.rounds != null && r < row.rounds.Count ? row.rounds[r] : 0;
          scores.Add(strokes > 0 ? strokes.ToString(Invariant) : None);
        }
      }
      return new TourRowCells(
        row.rank > 0 ? row.rank.ToString(Invariant) : None,
        PlayerCell(row),
        string.IsNullOrWhiteSpace(row.monitorName) ? None : row.monitorName.Trim(),
        scores,
        row.strokes > 0 ? row.strokes.ToString(Invariant) : None,
        row.strokes > 0 ? RoundHistoryText.ToPar(row.toPar) : None);
    }

    /// <summary>The player and their title in one cell.</summary>
    public static string PlayerCell(LeaderboardRow row) {
      string name = Named(row?.displayName).ToUpperInvariant();
      string title = row?.title?.Trim() ?? string.Empty;
      // The title is joined with the tight separator because the cell is one line.
      return title.Length > 0 ? name + TightDot + title.ToUpperInvariant() : name;
    }

    /// <summary>
    /// The empty board's sentence, per division: the MEASURED board stays empty until its
    /// verification exists, and that has to be said rather than left to read as trouble.
    /// </summary>
    public static string EmptyBoardNote(Division division) {
      // Any division other than Measured gets the plain empty-board sentence.
      return division != Division.Measured ? EmptyBoard : MeasuredLegend;
    }

    /// <summary>The division's own rules wording (12.å.4); Open still owns <see cref="Legend"/> outright.</summary>
    public static string LegendFor(Division division) {
      return division != Division.Measured ? Legend : MeasuredLegend;
    }

    /// <summary>
    /// The play button's words (12.å.9, 12.å.10). A round already carded today comes back
    /// <see cref="TourWeekDayState.Used"/> from the cloud (item 37), so the button no
    /// longer promises an attempt the player cannot have.
    /// </summary>
    public static string PlayLabel(TourWeekPlayCase playCase, int round, TournamentSummary week = null, DateTime nowUtc = default(DateTime), TimeZoneInfo zone = null) {
      switch (playCase) {
        case TourWeekPlayCase.Play:
        case TourWeekPlayCase.Refused:
          return "PLAY ROUND " + Math.Max(1, round).ToString(Invariant);
        case TourWeekPlayCase.Download:
          return "DOWNLOAD & PLAY";
        case TourWeekPlayCase.Downloading:
          return "DOWNLOADING\u2026";
        case TourWeekPlayCase.FinishRoundFirst:
          return "FINISH THIS ROUND FIRST";
        case TourWeekPlayCase.Played:
          return "ROUND " + Math.Max(1, round).ToString(Invariant) + " PLAYED";
        case TourWeekPlayCase.Checking:
          return "CHECKING\u2026";
        case TourWeekPlayCase.Starting:
          return "STARTING ROUND " + Math.Max(1, round).ToString(Invariant) + "\u2026";
        case TourWeekPlayCase.NotOpen:
          // NotOpen reads the window from the moment. If that moment carries no window (a null
          // week, or a moment that is not BeforeOpen or BetweenRounds) the label is the bare "NOT
          // OPEN".
          TourWeekMoment moment = MomentOf(week, nowUtc);
          return moment.Window == null ? "NOT OPEN" : "OPENS " + DayShort(moment.Window.opensUtc, zone);
        case TourWeekPlayCase.Closed:
          return "WEEK CLOSED";
        case TourWeekPlayCase.NeedsPlan:
          return "NEEDS THE FULL GAME";
        default:
          return "NO EVENT";
      }
    }

    /// <summary>Whether the play button does anything: it plays, or downloads and plays.</summary>
    public static bool PlayEnabled(TourWeekPlayCase playCase) {
      // Only Play and Download are pressable. Refused shares Play's wording but stays disabled.
      return playCase == TourWeekPlayCase.Play || playCase == TourWeekPlayCase.Download;
    }

    /// <summary>
    /// The play case, pure over its inputs. A round already carded today plays as played,
    /// before any download offer is made for a course the player will not need.
    /// </summary>
    public static TourWeekPlayCase PlayCase(TournamentSummary week, DateTime nowUtc, bool allowed, bool midRound, bool played, bool canPlay, bool needsDownload, bool downloading) {
      // The two-answer form never reports Checking or Starting, because Known(played) gives only
      // the day's known state and starting is fixed to false.
      return PlayCase(week, nowUtc, allowed, midRound, TourWeekDayStates.Known(played), canPlay, needsDownload, downloading, false);
    }

    /// <summary>
    /// THE THREE-ANSWER FORM: the cloud's day check, and the one case (item 37) where it
    /// refused. A guest or a plan the cloud says is short stays NeedsPlan above this,
    /// because this machine already knows the answer and there is nothing to ask.
    /// </summary>
    public static TourWeekPlayCase PlayCase(TournamentSummary week, DateTime nowUtc, bool allowed, bool midRound, TourWeekDayState day, bool canPlay, bool needsDownload, bool downloading, bool starting) {
      // The order of these checks is the order of priority. A missing plan outranks everything,
      // then the event phase, then an unfinished round, then the cloud's day answer, and only then
      // the download state. Moving a check down changes which label wins.
      if (!allowed) {
        return TourWeekPlayCase.NeedsPlan;
      }
      TourWeekMoment moment = MomentOf(week, nowUtc);
      if (moment.Phase == TourWeekPhase.NoEvent) {
        return TourWeekPlayCase.NoEvent;
      }
      if (moment.Phase == TourWeekPhase.Closed) {
        return TourWeekPlayCase.Closed;
      }
      if (moment.Phase != TourWeekPhase.RoundOpen) {
        return TourWeekPlayCase.NotOpen;
      }
      if (midRound) {
        return TourWeekPlayCase.FinishRoundFirst;
      }
      if (starting) {
        return TourWeekPlayCase.Starting;
      }
      // A used day is returned before any download check, so a player who has already played is
      // never offered a course download.
      if (day == TourWeekDayState.Used) {
        return TourWeekPlayCase.Played;
      }
      if (day == TourWeekDayState.Asking) {
        return TourWeekPlayCase.Checking;
      }
      // An unknown day refuses play and is never read as played, so the player is never falsely
      // told they have already played.
      if (day == TourWeekDayState.Unknown) {
        return TourWeekPlayCase.Refused;
      }
      if (downloading) {
        return TourWeekPlayCase.Downloading;
      }
      if (needsDownload) {
        return TourWeekPlayCase.Download;
      }
      // With everything else clear, canPlay false still yields Refused, not NotOpen.
      return canPlay ? TourWeekPlayCase.Play : TourWeekPlayCase.Refused;
    }

    /// <summary>The sentence when the cloud could not say whether the round was played; the refusal is never guessed to be "played".</summary>
    public static string DayUnknown(int round, string refusal) {
      string reason = refusal?.Trim() ?? string.Empty;
      return "The game could not check whether round " + Math.Max(1, round).ToString(Invariant) + " was played" + (reason.Length > 0 ? ": " + reason : ".");
    }

    /// <summary>
    /// "ROUND 1 · 3RD OF 4 TODAY · 5TH OVERALL", or, when there is no day rank but an
    /// overall one: "MATCH · 3RD OF 4 SO FAR". One line, in the player's own records.
    /// </summary>
    public static string EntryLine(EntryReceipt entry) {
      if (entry == null || entry.roundNumber <= 0) {
        return string.Empty;
      }
      // With no day rank but an overall one, the match form is used instead of the round form, and
      // the round number is left out.
      if (entry.dayRank <= 0 && entry.overallRank > 0) {
        return "MATCH" + Dot + AwardText.Ordinal(entry.overallRank) + " OF " + Math.Max(1, entry.overallField).ToString(Invariant) + " SO FAR";
      }
      string line = "ROUND " + entry.roundNumber.ToString(Invariant);
      if (entry.dayRank > 0) {
        line += Dot + AwardText.Ordinal(entry.dayRank) + " OF " + Math.Max(1, entry.dayField).ToString(Invariant) + " TODAY";
      }
      if (entry.overallRank > 0) {
        line += Dot + AwardText.Ordinal(entry.overallRank) + " OVERALL";
      }
      return line;
    }

    /// <summary>The trophy's short title and, where it has one, its detail: one toast line.</summary>
    public static string AwardToast(AwardSummary award) {
      if (award == null) {
        return string.Empty;
      }
      string title = ShortTitle(award.kind);
      return !string.IsNullOrWhiteSpace(award.detail) ? title + Dot + award.detail.Trim().ToUpperInvariant() : title;
    }

    /// <summary>Each award and, with it, the round's own finish: the player's record of where the round sat.</summary>
    public static List<string> Toasts(RoundReceipt receipt) {
      List<string> lines = new List<string>();
      if (receipt == null) {
        return lines;
      }
      if (receipt.awards != null) {
        foreach (AwardSummary award in receipt.awards) {
          string line = AwardToast(award);
          // Null awards give empty lines and are skipped, so the list holds only non-empty lines,
          // with the entry line always last.
          if (line.Length > 0) {
            lines.Add(line);
          }
        }
      }
      string entryLine = EntryLine(receipt.entry);
      if (entryLine.Length > 0) {
        lines.Add(entryLine);
      }
      return lines;
    }

    /// <summary>The toast's trophy name: an eagle reads as plain EAGLE.</summary>
    public static string ShortTitle(AwardKind kind) {
      return kind == AwardKind.Eagle ? "EAGLE" : AwardText.Title(kind);
    }

    /// <summary>
    /// One trophy on the one layout: title, detail, the Tour Week it came from, and the
    /// day it was awarded in the player's own clock.
    /// </summary>
    public static AwardCard Card(AwardSummary award, TimeZoneInfo zone = null) {
      if (award == null) {
        return new AwardCard(string.Empty, string.Empty, string.Empty, string.Empty);
      }
      string tournament = !string.IsNullOrWhiteSpace(award.tournamentName) ? "TOUR WEEK · " + award.tournamentName.Trim().ToUpperInvariant() : string.Empty;
      return new AwardCard(
        AwardText.Title(award.kind),
        (award.detail ?? string.Empty).Trim().ToUpperInvariant(),
        tournament,
        award.awardedUtc == default(DateTime) ? string.Empty : CloudCourseStatus.LocalDate(award.awardedUtc, zone).ToUpperInvariant());
    }

    /// <summary>
    /// The trophy's medal: the full trophy name collapsed to a few letters.
    /// </summary>
    public static string Medal(AwardKind kind) {
      switch (kind) {
        case AwardKind.TourWeekWinner:
          return "1ST";
        case AwardKind.TourWeekTop3:
          return "TOP 3";
        case AwardKind.TourWeekTop10:
          return "TOP 10";
        case AwardKind.HoleInOne:
          return "ACE";
        case AwardKind.Albatross:
          return "ALB";
        case AwardKind.Eagle:
          return "EAGLE";
        case AwardKind.BeatThePro:
          return "PRO";
        case AwardKind.LowRoundOfTheDay:
          return "LOW";
        case AwardKind.FirstTourWeek:
          return "DEBUT";
        case AwardKind.WentTheDistance:
          return "ALL";
        case AwardKind.ThreeWeeksRunning:
          return "3 WKS";
        default:
          return "AWARD";
      }
    }

    /// <summary>The medal's own tile: gold, silver or bronze, or none.</summary>
    public static string MedalTier(AwardKind kind) {
      switch (kind) {
        case AwardKind.HoleInOne:
        case AwardKind.Albatross:
        case AwardKind.TourWeekWinner:
          return "awards-card--gold";
        case AwardKind.TourWeekTop3:
        case AwardKind.LowRoundOfTheDay:
          return "awards-card--silver";
        case AwardKind.TourWeekTop10:
          return "awards-card--bronze";
        default:
          return null;
      }
    }

    /// <summary>The awards panel's note for a guest, who earns none.</summary>
    public static string GuestNote(PlayerProfile player) {
      string name = player != null && !string.IsNullOrWhiteSpace(player.name) ? player.name.Trim() : "This player";
      return name + " is playing as a guest, so nothing is kept for them. Sign in on the PLAYERS screen to earn awards.";
    }

    public static string NotSignedInNote(string displayName) {
      return "Sign in again on the PLAYERS screen to see " + RoundHistoryText.Named(displayName) + "'s awards.";
    }

    /// <summary>Three letters for the day strip.</summary>
    public static string DayShort(DateTime utc, TimeZoneInfo zone = null) {
      string day = DayLong(utc, zone);
      // Substring(0, 3) needs a day name of at least three letters. DayOfWeek names in English
      // always have this, so "Tuesday" becomes "TUE".
      return day.Substring(0, 3).ToUpperInvariant();
    }

    public static string DayLong(DateTime utc, TimeZoneInfo zone = null) {
      return CloudCourseStatus.ToLocal(utc, zone).DayOfWeek.ToString();
    }

    /// <summary>"12:00 PM", the player's own clock.</summary>
    public static string Clock(DateTime utc, TimeZoneInfo zone = null) {
      // The invariant culture keeps the AM/PM designator in English on every machine.
      return CloudCourseStatus.ToLocal(utc, zone).ToString("h:mm tt", Invariant);
    }

    /// <summary>"today", "tomorrow", or the day's own name for a week away.</summary>
    public static string When(DateTime utc, DateTime nowUtc, TimeZoneInfo zone = null) {
      DateTime day = CloudCourseStatus.ToLocal(utc, zone).Date;
      DateTime today = CloudCourseStatus.ToLocal(Utc(nowUtc), zone).Date;
      // Both sides are local calendar dates, so the difference is a whole number of days. A
      // negative gap (a day in the past) falls through to the weekday name.
      int ahead = (int) (day - today).TotalDays;
      if (ahead == 0) {
        return "today";
      }
      return ahead == 1 ? "tomorrow" : DayLong(utc, zone);
    }

    public static string Until(DateTime utc, DateTime nowUtc, TimeZoneInfo zone = null) {
      // An opening time today drops the day name, so the line reads "until 6:00 PM" rather than
      // "until Tuesday at 6:00 PM".
      return When(utc, nowUtc, zone) == "today" ? Clock(utc, zone) : DayLong(utc, zone) + " at " + Clock(utc, zone);
    }

    /// <summary>Strokes with the score to par in brackets: the one notation every surface uses.</summary>
    public static string Score(int strokes, int toPar) {
      // Negative strokes are floored to zero, but toPar is shown as given.
      return Math.Max(0, strokes).ToString(Invariant) + " (" + RoundHistoryText.ToPar(toPar) + ")";
    }

    private static RoundWindow NextWindow(TournamentSummary week, int afterRound) {
      foreach (RoundWindow window in Windows(week)) {
        if (window.round > afterRound) {
          return window;
        }
      }
      return null;
    }

    private static DateTime Utc(DateTime time) {
      // An Unspecified time is relabelled as UTC without shifting, so callers must pass UTC values
      // or Local ones, never another zone's wall time.
      return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
    }

    private static string Named(string displayName) {
      return !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : "Somebody";
    }

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
  }

  /// <summary>
  /// ONE FETCH THE SCREEN MIGHT TAP TWICE. The guard has to be able to tell "still waiting"
  /// from every answer that ended the wait, including an answer that was simply a failure.
  /// </summary>
  public sealed class TourLoad<T> where T : class {
    public static readonly TourLoad<T> NotLoaded = new TourLoad<T>(TourLoadState.NotLoaded, null, null, null);

    private TourLoad(TourLoadState state, T value, string errorCode, string errorMessage) {
      State = state;
      Value = value;
      ErrorCode = errorCode ?? string.Empty;
      ErrorMessage = errorMessage ?? string.Empty;
    }

    public TourLoadState State { get; }
    public T Value { get; }
    public string ErrorCode { get; }
    public string ErrorMessage { get; }
    public bool IsLoaded { get { return State == TourLoadState.Loaded; } }
    /// <summary>
    /// THE "WHO ARE YOU" ANSWERS: there is then nothing to read until somebody signs in,
    /// and retrying would not change the answer.
    /// </summary>
    public bool SignInEnded {
      // Only these two codes end on sign-in. Any other failure, including "unreachable", is left
      // open to retry.
      get { return State == TourLoadState.Failed && (ErrorCode == "not_signed_in" || ErrorCode == "token_expired"); }
    }

    public static TourLoad<T> Loading() {
      return new TourLoad<T>(TourLoadState.Loading, null, null, null);
    }

    public static TourLoad<T> Loaded(T value) {
      return new TourLoad<T>(TourLoadState.Loaded, value, null, null);
    }

    public static TourLoad<T> Failed(string errorCode, string errorMessage) {
      return new TourLoad<T>(TourLoadState.Failed, null, errorCode, errorMessage);
    }

    /// <summary>
    /// A call that did not complete becomes an "unreachable" failure, which Refusal maps to its own
    /// sentence. Result is read only when the call completed and Ok is false.
    /// </summary>
    public static TourLoad<T> From(CloudValue<T> answer, bool completed) {
      return !completed
        ? TourLoad<T>.Failed("unreachable", "The cloud could not be reached.")
        : !answer.Ok
        ? TourLoad<T>.Failed(answer.Result.Code, answer.Result.Message)
        : TourLoad<T>.Loaded(answer.Value);
    }
  }

  /// <summary>
  /// A LABEL'S BOX ON THE SCREEN: its corner and its size.
  /// </summary>
  public readonly struct TagBox {
    public TagBox(float x, float y, float width, float height) {
      X = x;
      Y = y;
      Width = width;
      Height = height;
    }

    public float X { get; }
    public float Y { get; }
    public float Width { get; }
    public float Height { get; }
    public float XMax { get { return X + Width; } }
    public float YMax { get { return Y + Height; } }
    public float CenterX { get { return X + 0.5f * Width; } }

    /// <summary>Whether this box and another overlap once each is padded by <paramref name="spare"/>.</summary>
    public bool Overlaps(TagBox other, float spare) {
      // The comparisons are strict, so boxes that only touch are not overlapping when spare is
      // zero. A negative spare needs that much overlap before they count.
      return X < other.XMax + spare && other.X < XMax + spare && Y < other.YMax + spare && other.Y < YMax + spare;
    }

    /// <summary>How far a point lies from this box; a point inside it lies at zero.</summary>
    public float DistanceTo(float x, float y) {
      // Each axis distance is zero inside the box's span. For example, a point 3 to the right of
      // XMax and 4 below YMax lies 5 away.
      float dx = Math.Max(Math.Max(X - x, 0f), x - XMax);
      float dy = Math.Max(Math.Max(Y - y, 0f), y - YMax);
      return (float) Math.Sqrt(dx * dx + dy * dy);
    }
  }
}
