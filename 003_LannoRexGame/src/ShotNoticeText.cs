using System.Globalization;
using LannoRex.Connectors;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    // The words of an unplayed shot's notice (spec 109): its title, and the
    // reason read off the game's own readiness.
    public static class ShotNoticeText
    {
        /// <summary>The notice's title, counting the shots not played.</summary>
        public static string Title(int shots) => shots > 1
            ? shots.ToString(CultureInfo.InvariantCulture) + " shots not played" : "Shot not played";

        public static string Reason(ShotReadiness why, bool lastHole)
        {
            switch (why)
            {
                // Every readiness the switch doesn't name gets an empty reason and so an empty
                // detail line.
                case ShotReadiness.Watching: return "A round is being watched.";
                case ShotReadiness.Loading: return "The game was loading.";
                case ShotReadiness.NextHoleComing: return "The next hole was being set up.";
                case ShotReadiness.MenuOpen: return "Close the menu first.";
                case ShotReadiness.BallMoving: return "The ball is still moving.";
                // The last hole's hole over is worded as the round being over.
                case ShotReadiness.HoleOver: return lastHole ? "The round is over." : "The hole is over.";
                case ShotReadiness.BallNotDown: return "The next ball isn't down yet.";
                case ShotReadiness.ComputerTurn: return "It's the computer's turn.";
                case ShotReadiness.ChoosingRelief: return "Choose where to play from first.";
                default: return string.Empty;
            }
        }

        // The reason, in capitals, for the notice's detail line.
        public static string Detail(ShotReadiness why, bool lastHole) => Reason(why, lastHole).ToUpperInvariant();

        // Whether the shot was held back because the screen was not ready:
        // the game loading or the next hole being set up.
        public static bool WaitsForTheScreen(ShotReadiness why) =>
            why == ShotReadiness.Loading || why == ShotReadiness.NextHoleComing;
    }
}
