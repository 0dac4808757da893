using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The leaderboard in the scene, with one column of text for each field. The player's
    /// own rows are coloured, and scores under par are coloured in their own way.
    /// </summary>
    public sealed class EventBoardText
    {
        public TextMesh Title;
        public TextMesh Positions;
        public TextMesh Names;
        public TextMesh Scores;
        public TextMesh Thru;

        /// <summary>The board as plain text.</summary>
        public string Shown { get; private set; } = string.Empty;

        private const string Heading = "#7A8088"; // gray, for the heading
        private const string UnderPar = "#B3261E"; // red, for scores under par
        private const string Ours = "#1D6B3A";     // and green, for the player's own rows

        public void Show(string title, EventScoring scoring, IList<EventBoardLine> lines)
        {
            var header = EventBoard.Header(scoring);
            var position = new StringBuilder(Colored(header.Position, Heading));
            var name = new StringBuilder(Colored(header.Name, Heading));
            var score = new StringBuilder(Colored(header.Score, Heading));
            var thru = new StringBuilder(Colored(header.Thru, Heading));

            if (lines == null || lines.Count == 0)
            {
                // Only the name column gets a line, so the other columns keep just their heading.
                name.Append('\n').Append("NO SCORES YET");
            }
            else
            {
                foreach (var line in lines)
                {
                    var color = line.Ours ? Ours : null;
                    position.Append('\n').Append(Colored(line.Position, color));
                    name.Append('\n').Append(Colored(line.Name, color));
                    // The under-par colour wins over the player's own colour on the score.
                    score.Append('\n').Append(Colored(line.Score, line.UnderPar ? UnderPar : color));
                    thru.Append('\n').Append(Colored(line.Thru, color));
                }
            }

            Set(Title, title ?? string.Empty);
            Set(Positions, position.ToString());
            Set(Names, name.ToString());
            Set(Scores, score.ToString());
            Set(Thru, thru.ToString());
            // Plain text, without colour tags, and formatted with the invariant culture.
            Shown = (title ?? string.Empty) + "\n" + string.Join("\n", Lines(lines));
        }

        private static IEnumerable<string> Lines(IList<EventBoardLine> lines)
        {
            if (lines == null) yield break;
            foreach (var line in lines)
                yield return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}",
                    line.Position, line.Name, line.Score, line.Thru);
        }

        private static string Colored(string text, string color)
        {
            // angle brackets are taken out, so the text cannot add rich-text tags of its own
            var safe = (text ?? string.Empty).Replace('<', ' ').Replace('>', ' ');
            // A null colour leaves the text uncoloured.
            return color == null ? safe : "<color=" + color + ">" + safe + "</color>";
        }

        private static void Set(TextMesh text, string value)
        {
            // Setting the text only when it differs avoids rebuilding the mesh when nothing
            // changed.
            if (text != null && text.text != value) text.text = value;
        }
    }
}
