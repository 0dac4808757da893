using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Cloud;
using LannoRex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LannoRex.Game
{
    /// <summary>
    /// Everything the round has built up, put away to finish later: who played, on what, how each
    /// hole ran, the kept rounds, the pins and the rules that were played.
    ///
    /// A round may be carried on only on the course it was keeping and with the players who
    /// played it. The result of a hole is not stored: the card works it out from the strokes.
    /// </summary>
    public sealed class SavedRound
    {
        /// <summary>
        /// The version this build writes. A version it does not know is a round it does not know
        /// the meaning of, and is not played on.
        /// </summary>
        public const int CurrentVersion = 1;

        public int version = CurrentVersion;
        public string id = string.Empty;

        /// <summary>When it was put away.</summary>
        public DateTime savedUtc;

        /// <summary>The name of the course the round was played on.</summary>
        public string courseName = string.Empty;

        /// <summary>How many holes the course has. <see cref="courseName"/> goes with it.</summary>
        public int holeCount;

        /// <summary>The first and last hole of the round, one-based, or both 0 for the whole course.</summary>
        public int firstHole;
        public int lastHole;

        /// <summary>
        /// The hole the round was on, as a hole of the course: the one that would have been teed off
        /// next. One-based, as it was shown.
        /// </summary>
        public int nextHole = 1;

        // The round itself.
        [JsonConverter(typeof(StringEnumConverter))]
        public RoundFormat format;
        [JsonConverter(typeof(StringEnumConverter))]
        public RoundScoring scoring;
        public int teamPairing;
        [JsonConverter(typeof(StringEnumConverter))]
        public TeamPlay teamPlay;
        [JsonConverter(typeof(StringEnumConverter))]
        public MulliganRule mulligans;
        [JsonConverter(typeof(StringEnumConverter))]
        public MaxScoreRule maxScore;
        [JsonConverter(typeof(StringEnumConverter))]
        public OutOfBoundsRule outOfBounds;
        public int autoPuttSeed;
        public List<double> handicaps = new List<double>();

        /// <summary>
        /// The side games played on each hole, with the leader of each when there was one.
        /// </summary>
        public List<SavedSideGame> sideGames = new List<SavedSideGame>();

        /// <summary>
        /// The holes each player was given auto-putts on; kept only when there were any.
        /// </summary>
        public List<List<int>> autoPuttHoles = new List<List<int>>();

        /// <summary>Who played. The order is the order that was set up: the scorecard and the kept rounds speak of a player by it.</summary>
        public List<SavedRoundPlayer> players = new List<SavedRoundPlayer>();

        /// <summary>What was played, in the order played. A hole nobody played is not in it.</summary>
        public List<SavedRoundHole> holes = new List<SavedRoundHole>();

        /// <summary>
        /// The rounds the ledger was keeping, one for each player, with <see cref="shared"/> beside them.
        /// </summary>
        public List<RoundSubmission> rounds = new List<RoundSubmission>();
        public RoundSubmission shared;

        /// <summary>The group they were kept under (<see cref="groupId"/>).</summary>
        public int groupSize = 1;
        public string groupId;

        /// <summary>Which set of pins the round was playing by (<see cref="RoundPins.Day"/>).</summary>
        public int pinDay;

        /// <summary>The round on the card, put away, or null when there is nothing to keep.</summary>
        public static SavedRound Capture(string id, CourseSpec course, Scorecard card, int nextHoleIndex,
            RoundFormat format, IReadOnlyList<PlayerProfile> players, IReadOnlyList<TeeSet> tees,
            PlayerRoundLedger ledger, DateTime nowUtc)
        {
            // Nothing is kept when the course and the card do not agree on the hole count: a round
            // rebuilt from it would put strokes on the wrong holes.
            if (course == null || card == null || course.holes == null || course.holes.Count != card.HoleCount)
            {
                return null;
            }

            var holes = card.Holes;
            // A round still on its first hole has nothing played to keep, and one past its last
            // hole is over; practice is never kept. With holes 0..8, next indexes 1..8 are kept.
            if (holes.IsPractice || nextHoleIndex <= holes.First || nextHoleIndex > holes.Last)
            {
                return null;
            }

            var round = new SavedRound
            {
                id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString("N") : id,
                savedUtc = nowUtc,
                courseName = course.name ?? string.Empty,
                holeCount = card.HoleCount,
                nextHole = nextHoleIndex + 1,
                firstHole = holes.IsWholeCourse ? 0 : holes.First + 1,
                lastHole = holes.IsWholeCourse ? 0 : holes.Last + 1,
                format = format,
                scoring = card.IsNet ? RoundScoring.Net : RoundScoring.Gross,
                teamPairing = card.Teams != null ? card.Teams.Pairing : 0,
                teamPlay = card.TeamPlay,
                pinDay = card.Pins != null ? card.Pins.Day : 0,
                mulligans = card.Mulligans,
                maxScore = card.MaxScore,
                outOfBounds = card.OutOfBounds,
                autoPuttSeed = card.AutoPuttSeed,
            };
            // Handicaps are kept only when there is one for every player; otherwise the round
            // comes back gross, as HandicapsFor gives none for a count that does not fit.
            if (card.IsNet && card.Handicaps.HandicapsPlayedOff.Count == card.PlayerCount)
            {
                round.handicaps.AddRange(card.Handicaps.HandicapsPlayedOff);
            }

            for (int p = 0; p < card.PlayerCount; p++)
            {
                // Profiles and tees missing for a place fall back to a numbered name and medium
                // tees, so every player on the card still gets a saved entry in the card's order.
                var profile = players != null && p < players.Count ? players[p] : null;
                round.players.Add(new SavedRoundPlayer
                {
                    localId = profile != null ? profile.localId : string.Empty,
                    name = profile == null || string.IsNullOrWhiteSpace(profile.name)
                        ? "Player " + (p + 1).ToString(CultureInfo.InvariantCulture)
                        : profile.name.Trim(),
                    accountId = profile != null && !string.IsNullOrWhiteSpace(profile.accountId)
                        ? profile.accountId.Trim() : string.Empty,
                    computer = profile != null && profile.IsComputer,
                    tees = tees != null && p < tees.Count ? tees[p] : TeeSet.Middle,
                });
            }

            for (int hole = holes.First; hole <= holes.Last; hole++)
            {
                bool played = false;
                // A hole counts as played if any one player has played it; the rest of the group
                // are stored with whatever the card holds for them.
                for (int p = 0; p < card.PlayerCount; p++) played |= card.IsPlayed(p, hole);
                if (!played) continue;

                var entry = new SavedRoundHole { hole = hole + 1 };
                // These flags are found over all players first, so each list below is either
                // absent or has exactly one entry per player, in player order.
                bool ended = false;
                bool mulliganed = false;
                bool autoPutted = false;
                bool dropped = false;
                for (int p = 0; p < card.PlayerCount; p++)
                {
                    entry.strokes.Add(card.StrokesOn(p, hole));
                    TeeSet? tee = card.TeesOn(p, hole);
                    entry.tees.Add(tee.HasValue ? (int)tee.Value : -1);
                    entry.shotsUsed.Add(card.ShotsUsedOn(p, hole));
                    // The endings, the mulligans, the auto-putts and the drops: each list is kept
                    // only where somebody's hole needs it.
                    ended |= card.EndingOn(p, hole) != HoleEnding.Holed;
                    mulliganed |= card.MulligansOn(p, hole) > 0;
                    autoPutted |= card.AutoPuttsOn(p, hole) > 0;
                    dropped |= card.FairwayDropsOn(p, hole) > 0;
                }
                // A second pass is needed because a list can only be filled once every player's
                // hole is known to need it.
                for (int p = 0; p < card.PlayerCount; p++)
                {
                    if (ended) entry.endings.Add((int)card.EndingOn(p, hole));
                    if (mulliganed) entry.mulligans.Add(card.MulligansOn(p, hole));
                    if (autoPutted) entry.autoPutts.Add(card.AutoPuttsOn(p, hole));
                    if (dropped) entry.fairwayDrops.Add(card.FairwayDropsOn(p, hole));
                }
                round.holes.Add(entry);

                foreach (SideGame game in new[] { SideGame.ClosestToPin, SideGame.LongDrive })
                {
                    // Only side games actually played on the hole are kept; one with no leader is
                    // stored with player -1 and 0 meters.
                    if (!card.SideGames.PlayedOn(game, hole)) continue;
                    SideGameMark? leader = card.SideGames.LeaderOn(game, hole);
                    round.sideGames.Add(new SavedSideGame
                    {
                        game = game,
                        hole = hole + 1,
                        player = leader.HasValue ? leader.Value.Player : -1,
                        meters = leader.HasValue ? leader.Value.Meters : 0,
                        holed = leader.HasValue && leader.Value.Holed,
                    });
                }
            }

            // A range with no hole played by anybody has nothing to continue, so it is not kept.
            if (round.holes.Count == 0)
            {
                return null;
            }
            // The ledger is kept only when it speaks of the same players as the card; otherwise
            // rounds stays empty and ToLedger gives null.
            if (ledger != null && ledger.PlayerCount == card.PlayerCount)
            {
                round.shared = ledger.SharedKept();
                for (int p = 0; p < ledger.PlayerCount; p++)
                {
                    round.rounds.Add(ledger.Kept(p));
                }
                round.groupId = ledger.GroupId;
                round.groupSize = ledger.GroupSize;
                bool anyAutoPut = false;
                // Auto-putt holes are stored for every player or for none, so the list index stays
                // the player index.
                for (int p = 0; p < ledger.PlayerCount; p++) anyAutoPut |= ledger.AutoPuttedHoles(p).Count > 0;
                if (anyAutoPut)
                {
                    for (int p = 0; p < ledger.PlayerCount; p++)
                    {
                        round.autoPuttHoles.Add(new List<int>(ledger.AutoPuttedHoles(p)));
                    }
                }
            }

            return round;
        }

        /// <summary>
        /// Whether this is a round this build can read and carry on with: a known version, known
        /// people, and holes that fit the range the round was kept for.
        /// </summary>
        public bool IsSound
        {
            get
            {
                // An unknown version, a missing id or a missing list makes the round unreadable
                // rather than half-read.
                if (version != CurrentVersion || string.IsNullOrEmpty(id)
                    || players == null || holes == null || rounds == null)
                {
                    return false;
                }
                if (!TryRange(out RoundHoles kept) || kept.IsPractice) return false;
                // One to four players only. The next hole must be after the first hole of the
                // range and no later than its last, one-based: for holes 0..8 that is 2..9,
                // matching what Capture will keep.
                if (players.Count < 1 || players.Count > 4
                    || holeCount < 2 || nextHole < kept.First + 2 || nextHole > kept.Last + 1)
                {
                    return false;
                }
                // Kept rounds are optional, but when present there is one per player, none null,
                // with the shared one beside them.
                if (rounds.Count != 0
                    && (rounds.Count != players.Count || shared == null || rounds.Contains(null)))
                {
                    return false;
                }
                foreach (var hole in holes)
                {
                    // Every stored hole must lie within the kept range and carry one stroke count
                    // per player, since ToCard reads strokes[p] without a bounds check.
                    if (hole == null || !kept.Contains(hole.hole - 1)
                        || hole.strokes == null || hole.strokes.Count != players.Count)
                    {
                        return false;
                    }
                }
                return holes.Count > 0 && !players.Contains(null);
            }
        }

        /// <summary>The holes this round was kept for, exactly as it was cut.</summary>
        [JsonIgnore]
        public RoundHoles Range
        {
            // A range that no longer fits the hole count falls back to the whole course; IsSound
            // already turns such a round away.
            get { return TryRange(out RoundHoles kept) ? kept : RoundHoles.All(holeCount); }
        }

        private bool TryRange(out RoundHoles range)
        {
            // 0..0 is a round kept for the whole course.
            if (firstHole == 0 && lastHole == 0)
            {
                range = RoundHoles.All(holeCount);
                return true;
            }
            return RoundHoles.TryFrom(firstHole - 1, lastHole - 1, holeCount, out range);
        }

        /// <summary>
        /// Whether the course given is still the one the round was being played on: the same name
        /// and the same number of holes.
        /// </summary>
        public bool IsOn(CourseSpec course)
        {
            // Names are compared exactly and a missing name counts as empty on both sides.
            return course != null && course.holes != null && course.holes.Count == holeCount
                && string.Equals(course.name ?? string.Empty, courseName ?? string.Empty,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether these players are the ones the round should carry on with, and if not the
        /// sentence the player is shown. Only the people are checked. A signed-in player carries
        /// on with their account, and a saved local player with that local player.
        /// </summary>
        public string WhyNot(IReadOnlyList<PlayerProfile> now)
        {
            if (!IsSound) return "The round that was left cannot be read.";
            // A missing list counts as zero players, so it always fails the count check and gets
            // the set-up sentence.
            if ((now != null ? now.Count : 0) != players.Count)
            {
                return players.Count == 1
                    ? "This round was played by one player. Set up one player to continue it."
                    : "This round was played by " + players.Count.ToString(CultureInfo.InvariantCulture)
                      + " players. Set up " + Names() + " to continue it.";
            }
            for (int p = 0; p < players.Count; p++)
            {
                var was = players[p];
                var profile = now[p];
                // A null profile counts as a human player, so a kept computer player needs a
                // computer profile in that place.
                bool isComputer = profile != null && profile.IsComputer;
                if (was.computer != isComputer)
                {
                    return "Player " + (p + 1).ToString(CultureInfo.InvariantCulture) + " was "
                        + (was.computer ? "a computer player" : was.name)
                        + ". Set the players up as they were to continue.";
                }
                // With no account stored, a stored local id must match the profile's; a player
                // with neither carries on with anybody in that place.
                if (string.IsNullOrEmpty(was.accountId))
                {
                    if (!string.IsNullOrEmpty(was.localId) && was.localId != (profile != null ? profile.localId : null))
                    {
                        return "Player " + (p + 1).ToString(CultureInfo.InvariantCulture) + " was " + was.name
                            + ". Choose that saved local player to continue.";
                    }
                    continue;
                }
                string account = profile != null && !string.IsNullOrWhiteSpace(profile.accountId)
                    ? profile.accountId.Trim() : string.Empty;
                // Accounts are compared trimmed and without regard to case, as Capture stored them
                // trimmed.
                if (!string.Equals(account, was.accountId, StringComparison.OrdinalIgnoreCase))
                {
                    return "Player " + (p + 1).ToString(CultureInfo.InvariantCulture) + " was " + was.name
                        + ". Sign in as " + was.name + " to continue.";
                }
            }
            return null;
        }

        /// <summary>
        /// The card the round was kept under, holes played and all, on the course given and with
        /// the rules it was being played to. The result of every hole is not stored: the card
        /// works that out from its strokes.
        /// </summary>
        public Scorecard ToCard(CourseSpec course)
        {
            // Stored rule values this build does not define fall back to the loosest rule instead
            // of being cast into an unknown value.
            var card = new Scorecard(course, players.Count, Range)
            {
                Mulligans = Enum.IsDefined(typeof(MulliganRule), mulligans) ? mulligans : MulliganRule.On,
                MaxScore = Enum.IsDefined(typeof(MaxScoreRule), maxScore) ? maxScore : MaxScoreRule.Off,
                OutOfBounds = Enum.IsDefined(typeof(OutOfBoundsRule), outOfBounds) ? outOfBounds : OutOfBoundsRule.StrokeAndDistance,
                AutoPuttSeed = autoPuttSeed,
            };
            foreach (var entry in holes)
            {
                int h = entry.hole - 1;
                for (int p = 0; p < players.Count; p++)
                {
                    // The mulligans that were used on this hole, so a resumed round
                    // restores them to the right player.
                    if (entry.mulligans != null && p < entry.mulligans.Count)
                        card.RecordMulligans(p, h, entry.mulligans[p]);
                    int strokes = entry.strokes[p];
                    // Zero or fewer strokes is a hole that player has not played; nothing else is
                    // recorded for them on it.
                    if (strokes <= 0) continue;
                    int rawTee = entry.tees != null && p < entry.tees.Count ? entry.tees[p] : -1;
                    // A tee of -1 or one this build does not know is recorded without a tee.
                    if (rawTee >= 0 && Enum.IsDefined(typeof(TeeSet), rawTee))
                    {
                        card.Record(p, h, strokes, (TeeSet)rawTee);
                    }
                    else
                    {
                        card.Record(p, h, strokes);
                    }
                    if (entry.shotsUsed != null && p < entry.shotsUsed.Count)
                        card.RecordShotsUsed(p, h, entry.shotsUsed[p]);
                    // Missing endings read as 0 and are recorded only when defined.
                    int ending = entry.endings != null && p < entry.endings.Count ? entry.endings[p] : 0;
                    if (Enum.IsDefined(typeof(HoleEnding), ending))
                        card.RecordEnding(p, h, (HoleEnding)ending);
                    if (entry.autoPutts != null && p < entry.autoPutts.Count)
                        card.RecordAutoPutts(p, h, entry.autoPutts[p]);
                    if (entry.fairwayDrops != null && p < entry.fairwayDrops.Count)
                        card.RecordFairwayDrops(p, h, entry.fairwayDrops[p]);
                }
            }
            foreach (SavedSideGame game in sideGames ?? new List<SavedSideGame>())
            {
                if (game == null || !Enum.IsDefined(typeof(SideGame), game.game)) continue;
                if (!card.Holes.Contains(game.hole - 1)) continue;
                // A leader index outside the players is restored as a played game with no leader.
                SideGameMark? mark = game.player >= 0 && game.player < players.Count
                    ? new SideGameMark { Player = game.player, Meters = game.meters, Holed = game.holed }
                    : (SideGameMark?)null;
                card.SideGames.Set(game.game, game.hole - 1, mark, true);
            }
            card.Pins = RoundPins.Of(this);
            return card;
        }

        /// <summary>
        /// The handicaps the round should be played by, or null when it should be gross: a round
        /// not played to them, or a record whose handicaps do not fit the players, gives none.
        /// </summary>
        public double[] HandicapsFor(int playerCount)
        {
            if (scoring != RoundScoring.Net || handicaps == null || handicaps.Count != playerCount
                || playerCount <= 0)
            {
                return null;
            }
            var values = new double[playerCount];
            // Each stored handicap is clamped, so an out-of-range value in the file cannot reach
            // scoring as is.
            for (int p = 0; p < playerCount; p++) values[p] = NetScoring.Clamp(handicaps[p]);
            return values;
        }

        /// <summary>
        /// The ledger the round was being kept on, restored with its auto-putts, or null when
        /// there was nothing kept.
        /// </summary>
        public PlayerRoundLedger ToLedger()
        {
            if (rounds == null || rounds.Count == 0 || shared == null) return null;
            var restored = PlayerRoundLedger.Restore(shared, rounds, groupId, groupSize);
            for (int p = 0; p < (autoPuttHoles != null ? autoPuttHoles.Count : 0) && p < restored.PlayerCount; p++)
            {
                // Each stored hole is noted with a single auto-putt, not the per-hole count the
                // card holds.
                foreach (int hole in autoPuttHoles[p] ?? new List<int>()) restored.NoteAutoPutts(p, hole, 1);
            }
            return restored;
        }

        /// <summary>The tee to set each of the four places back on: each player's own, and the last player's for the places beyond them.</summary>
        public TeeSet[] Tees()
        {
            var tees = new TeeSet[4];
            for (int i = 0; i < tees.Length; i++)
            {
                // With two players, places 3 and 4 take player 2's tee; with none, all four get
                // medium.
                tees[i] = players.Count > 0
                    ? players[Math.Min(i, players.Count - 1)].tees : TeeSet.Middle;
            }
            return tees;
        }

        /// <summary>A short label for the round: the hole it goes on from.</summary>
        public string Tag
        {
            get { return "HOLE " + nextHole.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>A sentence describing the round: the course, the players and how far it got.</summary>
        public string Describe()
        {
            int played = holes != null ? holes.Count : 0;
            string count = played == 1 ? "1 hole" : played.ToString(CultureInfo.InvariantCulture) + " holes";
            string course = (string.IsNullOrWhiteSpace(courseName) ? "A round" : courseName.Trim()) + NineWords(Range);
            if (players == null || players.Count != 1)
            {
                return course + ". " + (players != null ? players.Count : 0).ToString(CultureInfo.InvariantCulture)
                    + " players, " + count + " played.";
            }
            int toPar = 0;
            // The score to par is only said for one player whose kept round has exactly as many
            // holes as were played; otherwise only the hole count is given.
            bool known = shared != null && rounds != null && rounds.Count == 1
                && rounds[0] != null && rounds[0].holes != null && rounds[0].holes.Count == played;
            if (known)
            {
                foreach (var hole in rounds[0].holes) toPar += hole.strokes - hole.par;
            }
            return known
                ? course + ". " + ScoreWord(toPar) + " through " + count + "."
                : course + ". " + count + " played.";
        }

        /// <summary>What to say about the course for a round played on one nine.</summary>
        private static string NineWords(RoundHoles range)
        {
            switch (range.Kind)
            {
                case RoundHolesKind.Front: return ", front nine";
                case RoundHolesKind.Back: return ", back nine";
                default: return string.Empty;
            }
        }

        private static string ScoreWord(int toPar)
        {
            return toPar == 0 ? "Even" : (toPar > 0 ? "+" : "-") + Math.Abs(toPar).ToString(CultureInfo.InvariantCulture);
        }

        private string Names()
        {
            var names = new List<string>();
            foreach (var p in players) names.Add(p.computer ? "a computer player" : p.name);
            // Three names give "A, B and C"; one gives it alone; none gives an empty string.
            return names.Count <= 1
                ? (names.Count == 1 ? names[0] : string.Empty)
                : string.Join(", ", names.GetRange(0, names.Count - 1).ToArray())
                    + " and " + names[names.Count - 1];
        }
    }
}
