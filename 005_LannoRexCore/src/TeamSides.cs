using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoRex.Core
{
    /// <summary>Who is playing whom.</summary>
    public sealed class TeamSides
    {
        /// <summary>
        /// Pairings 0 to 2 are the two-side splits. OneTeam, also 3, sits just past them.
        /// </summary>
        public const int Pairings = 3;

        // Every player on one side.
        public const int OneTeam = 3;

        private readonly int[] _sideOf;
        private readonly int[][] _players;

        private TeamSides(int players, int[][] sides, int pairing)
        {
            _players = sides;
            _sideOf = new int[players];
            for (var side = 0; side < sides.Length; side++)
                foreach (var player in sides[side]) _sideOf[player] = side;
            Pairing = pairing;
        }

        public static TeamSides For(RoundFormat format, int players, int pairing)
        {
            players = Math.Max(0, Math.Min(4, players));
            var shamble = format == RoundFormat.Shamble;
            var chosen = PairingOf(pairing);

            // A single team is only a Shamble; anything else falls back to the
            // first pairing.
            if (chosen == OneTeam && !shamble) chosen = 0;

            switch (players)
            {
                case 4:
                    switch (chosen)
                    {
                        case 1: return new TeamSides(4,
                            new[] { new[] { 0, 2 }, new[] { 1, 3 } }, chosen);
                        case 2: return new TeamSides(4,
                            new[] { new[] { 0, 3 }, new[] { 1, 2 } }, chosen);
                        case OneTeam: return new TeamSides(4,
                            new[] { new[] { 0, 1, 2, 3 } }, chosen);
                        default: return new TeamSides(4,
                            new[] { new[] { 0, 1 }, new[] { 2, 3 } }, chosen);
                    }
                case 3 when shamble:
                    // A three-player Shamble is always one team, whatever pairing was asked for.
                    return new TeamSides(3, new[] { new[] { 0, 1, 2 } }, 0);
                case 3:
                    // Three people cannot all be in a pair, so one of them plays
                    // alone, whichever the pairing leaves out.
                    switch (chosen)
                    {
                        case 1: return new TeamSides(3,
                            new[] { new[] { 0, 2 }, new[] { 1 } }, chosen);
                        case 2: return new TeamSides(3,
                            new[] { new[] { 1, 2 }, new[] { 0 } }, chosen);
                        default: return new TeamSides(3,
                            new[] { new[] { 0, 1 }, new[] { 2 } }, chosen);
                    }
                case 2 when format == RoundFormat.AlternateShot || shamble:
                    // Alternate shot with two players puts both on one side. Any other format has
                    // them play each other.
                    return new TeamSides(2, new[] { new[] { 0, 1 } }, 0);
                case 2:
                    return new TeamSides(2, new[] { new[] { 0 }, new[] { 1 } }, 0);
                case 1:
                    return new TeamSides(1, new[] { new[] { 0 } }, 0);
                default:
                    return new TeamSides(0, new int[0][], 0);
            }
        }

        public static int PairingOf(int pairing)
        {
            return pairing < 0 || pairing > OneTeam ? 0 : pairing;
        }

        /// <summary>
        /// This cycles 0, 1, 2 and never lands on OneTeam. OneTeam itself wraps to 1.
        /// </summary>
        public static int NextPairing(int pairing) { return (PairingOf(pairing) + 1) % Pairings; }

        // A four-player Shamble also cycles through the single team.
        public static int NextPairing(RoundFormat format, int players, int pairing)
        {
            if (format == RoundFormat.Shamble && players == 4)
                return (PairingOf(pairing) + 1) % (OneTeam + 1);
            return NextPairing(pairing);
        }

        /// <summary>Swapping partners is only proper while there is more than
        /// one possible pairing. Two players play each other, which has one.</summary>
        public static bool CanSwap(int players) { return players == 3 || players == 4; }

        public static bool CanSwap(RoundFormat format, int players)
        {
            // A three-player Shamble is fixed as one team, so it has nothing to swap.
            return format == RoundFormat.Shamble ? players == 4 : CanSwap(players);
        }

        public int Pairing { get; }
        public int PlayerCount { get { return _sideOf.Length; } }
        public int SideCount { get { return _players.Length; } }

        public int SideOf(int player)
        {
            return player >= 0 && player < _sideOf.Length ? _sideOf[player] : -1;
        }

        public IReadOnlyList<int> PlayersOf(int side)
        {
            return side >= 0 && side < _players.Length ? _players[side] : new int[0];
        }

        /// <summary>True when any side has more than one player.</summary>
        public bool HasPartners
        {
            get
            {
                foreach (var pool in _players)
                    if (pool.Length > 1) return true;
                return false;
            }
        }

        /// <summary>Who stands on the tee for a side, before anyone has walked.
        /// -1 for a side with nobody on it, which never happens from For.</summary>
        public int TeeShotBy(int side, int hole)
        {
            var pool = PlayersOf(side);
            if (pool.Count == 0) return -1;
            if (pool.Count == 1) return pool[0];
            // Partners take turns on the tee: the first listed tees off on even holes and the
            // second on odd. Any third member of a side never tees off here.
            return pool[Math.Abs(hole) % 2];
        }

        /// <summary>Whose shot a side is waiting on: partners alternate strokes,
        /// starting with the one who teed off.</summary>
        public int NextToPlay(int side, int hole, int strokesMade)
        {
            var pool = PlayersOf(side);
            if (pool.Count == 0) return -1;
            if (pool.Count == 1) return pool[0];
            var first = Math.Abs(hole) % 2;
            // Only the first two players in a side are ever chosen.
            return pool[(first + Math.Max(0, strokesMade)) % 2];
        }

        /// <summary>The players on a side, by name, joined. When the line is too
        /// wide, names are cut back to first names, then to an equal width each.</summary>
        /// <param name="max">The widest the joined names may be.</param>
        public string NameOf(int side, Func<int, string> nameOf, int max = 20, string joiner = " & ")
        {
            var members = PlayersOf(side);
            var given = new List<string>(members.Count);
            foreach (var player in members)
            {
                var name = nameOf != null ? nameOf(player) : null;
                given.Add(string.IsNullOrWhiteSpace(name)
                    ? "PLAYER " + (player + 1)
                    : name.Trim().ToUpperInvariant());
            }

            joiner = joiner ?? " & ";
            var joined = string.Join(joiner, given);
            // An empty side joins to an empty string, which always fits.
            if (joined.Length <= max || given.Count == 0) return joined;

            for (var index = 0; index < given.Count; index++)
            {
                var word = given[index].IndexOf(' ');
                // A name with no space, or one starting with a space, is left as it is.
                if (word <= 0) continue;
                var surname = given[index].Substring(word + 1);
                // A stand-in name such as "PLAYER 3" shortens to "P3" so the
                // number survives; anyone else keeps the first name.
                var standing = given[index].StartsWith("PLAYER ", StringComparison.Ordinal)
                    && surname.Length > 0 && surname.Length <= 2
                    && char.IsDigit(surname[0]) && char.IsDigit(surname[surname.Length - 1]);
                given[index] = standing ? "P" + surname : given[index].Substring(0, word);
            }
            joined = string.Join(joiner, given);
            if (joined.Length <= max) return joined;

            // Still too wide: each name is cut to an equal share of the width.
            var width = Math.Max(1, (max - joiner.Length * (given.Count - 1)) / given.Count);
            for (var index = 0; index < given.Count; index++)
                if (given[index].Length > width) given[index] = given[index].Substring(0, width);
            return string.Join(joiner, given);
        }
    }
}
