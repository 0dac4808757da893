using System;
using LannoRex.Physics;

namespace LannoRex.Game
{
    /// <summary>
    /// Words for a sloping stance, for the card that shows what the lie costs the shot.
    /// Pure, so editor tests can name each outcome; the HUD only puts the returned strings in boxes.
    /// </summary>
    public static class StanceHudText
    {
        /// <summary>
        /// The named axis has to lean this far before the card mentions it (degrees).
        /// </summary>
        public const double MentionDeg = 2.0;

        /// <summary>
        /// Once named, the phrase stays until the lean falls under this, so passing through flat still
        /// removes it, but a lie resting just over MentionDeg no longer flickers between refreshes.
        /// The gap is a hysteresis band: it only changes whether the card repeats the phrase.
        /// </summary>
        public const double KeepDeg = 1.5;

        /// <summary>
        /// "UPHILL"/"DOWNHILL", or empty when the lie is flat enough to ignore along the line.
        /// </summary>
        public static string Along(StanceSlope stance, bool said = false)
        {
            // With said set, a lean of 1.8 stays named; unsaid, it stays empty until it reaches
            // 2.0. Exactly MentionDeg counts as named.
            if (Math.Abs(stance.UphillDeg) < (said ? KeepDeg : MentionDeg)) return string.Empty;
            return stance.UphillDeg > 0.0 ? "UPHILL" : "DOWNHILL";
        }

        /// <summary>
        /// "BALL ABOVE FEET"/"BALL BELOW FEET", or empty when the lie is square across the line.
        /// </summary>
        public static string Across(StanceSlope stance, bool said = false)
        {
            if (Math.Abs(stance.AboveFeetDeg) < (said ? KeepDeg : MentionDeg)) return string.Empty;
            return stance.AboveFeetDeg > 0.0 ? "BALL ABOVE FEET" : "BALL BELOW FEET";
        }

        /// <summary>
        /// The tile for the lie and the stance. With a cost it shows the cost and the surface, followed
        /// by the stronger slope; without one it shows the stronger slope alone.
        /// </summary>
        public static Tile For(int costPercent, SurfaceType lie, StanceSlope? stance, double stanceCarryShare = 1.0)
        {
            return For(costPercent, lie, stance, stanceCarryShare, default, out _);
        }

        /// <summary>
        /// As <see cref="For"/>, with the card's own latch: pass last refresh's out value back in and the
        /// phrase keeps down to KeepDeg under its mention bar, so a lie near MentionDeg does not blink.
        /// </summary>
        public static Tile For(
            int costPercent,
            SurfaceType lie,
            StanceSlope? stance,
            double stanceCarryShare,
            Mentioned before,
            out Mentioned mentioned)
        {
            string along = string.Empty, across = string.Empty;
            // Without a stance nothing is latched, so a stance returning later starts from the
            // mention bar.
            mentioned = default;
            if (stance != null)
            {
                along = Along(stance.Value, before.Along);
                across = Across(stance.Value, before.Across);
                // Records only what this call named, so a phrase that drops below KeepDeg is
                // unlatched and must climb back to MentionDeg.
                mentioned = new Mentioned(along.Length > 0, across.Length > 0);
            }

            // Whichever axis leans harder is what we call the lie, and the other is the clause after it.
            // On equal leans the slope along the line leads.
            string slope = string.Empty, lean = string.Empty;
            // A non-empty across implies stance was non-null, so reading stance.Value here cannot
            // throw; along alone never reaches this read because the first test fails.
            if (across.Length > 0 && (along.Length == 0 || Math.Abs(stance.Value.AboveFeetDeg) > Math.Abs(stance.Value.UphillDeg)))
            {
                slope = across;
                lean = along;
            }
            else
            {
                slope = along;
                lean = across;
            }

            // With a stance, the shot keeps only its share of the carry the lie leaves, so the tile
            // quotes the combined loss. A NaN or non-positive share leaves the lie's own cost.
            int tile = costPercent;
            // A zero cost skips the blend, leaving any stance without a lie cost to the slope-only
            // tile below.
            if (costPercent > 0 && stance != null && stanceCarryShare > 0.0 && !double.IsNaN(stanceCarryShare))
            {
                // Cost 20 with share 0.9 keeps 0.8 × 0.9 = 0.72 of the carry, so the tile reads
                // 28. A cost of 100 gives 100 whatever the share, and a share over 1 can bring the
                // tile under the lie's cost, down to zero or below, which then falls through to
                // the stance-only tile.
                tile = (int)Math.Round((1.0 - (1.0 - 0.01 * costPercent) * stanceCarryShare) * 100.0,
                    MidpointRounding.AwayFromZero);
            }

            if (tile > 0)
            {
                string surface = HudText.Surface(lie);
                string value = LieHudText.Cost(tile);
                // The weaker clause is left out here; only the stronger slope joins the surface
                // note.
                string note = slope.Length > 0 ? surface + " · " + Short(slope) : surface;
                return new Tile(true, value, note);
            }

            // Flat lie and no cost: the tile is hidden, with empty strings rather than nulls.
            if (slope.Length == 0) return new Tile(false, string.Empty, string.Empty);

            // The stronger lean is the value, shortened; the weaker one keeps its full words as the note.
            return new Tile(true, Short(slope), lean);
        }

        private static string Short(string phrase)
        {
            // Drops only the leading "BALL " so "BALL ABOVE FEET" fits as "ABOVE FEET"; UPHILL and
            // DOWNHILL pass unchanged.
            return phrase.StartsWith("BALL ", StringComparison.Ordinal) ? phrase.Substring("BALL ".Length) : phrase;
        }

        /// <summary>Which stance phrases this card said, so the next refresh can hold them.</summary>
        public readonly struct Mentioned
        {
            public Mentioned(bool along, bool across) { Along = along; Across = across; }

            public bool Along { get; }
            public bool Across { get; }
        }

        /// <summary>
        /// One card tile: shown only when the lie and the stance together have something to say.
        /// </summary>
        public readonly struct Tile
        {
            public Tile(bool shown, string value, string note)
            {
                Shown = shown;
                // Null text becomes empty so the HUD can test Length without a null check.
                Value = value ?? string.Empty;
                Note = note ?? string.Empty;
            }

            public bool Shown { get; }
            public string Value { get; }
            public string Note { get; }
        }
    }
}
