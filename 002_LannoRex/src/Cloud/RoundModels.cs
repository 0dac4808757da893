using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LannoRex.Cloud
{
    /// <summary>
    /// Whether a round counts for rankings and the handicap index, and whether it may be
    /// stored at all.
    /// </summary>
    public static class RoundIntegrity
    {
        /// <summary>Three feet: the farthest a conceded putt may be in a ranked round.</summary>
        public const double MaxRankedGimmeMeters = 0.9144;
        public const int MinRankedHoles = 9;
        public const int MaxStrokesPerHole = 20;

        public static RankingRefusal Judge(RoundSubmission? round)
        {
            // A missing round is reported as a card that does not add up, not as too few holes.
            if (round == null) return RankingRefusal.CardDoesNotAddUp;
            // Fewer than nine holes can never rank, before any hole is examined.
            if (round.holes == null || round.holes.Count < MinRankedHoles) return RankingRefusal.TooFewHoles;
            foreach (CloudHoleScore hole in round.holes)
            {
                // Card sanity is checked before the play rules, so a malformed card is always
                // reported as such even if mulligans were also used.
                if (hole == null || hole.strokes < 1 || hole.strokes > MaxStrokesPerHole) return RankingRefusal.CardDoesNotAddUp;
                if (hole.par < 3 || hole.par > 6) return RankingRefusal.CardDoesNotAddUp;
                if (hole.putts < 0 || hole.putts > hole.strokes) return RankingRefusal.CardDoesNotAddUp;
            }
            if (AnyPickedUp(round.holes)) return RankingRefusal.HolesPickedUp;
            if (AnyFairwayDrop(round.holes)) return RankingRefusal.FairwayDrop;
            if (round.usedMulligans) return RankingRefusal.MulligansTaken;
            // The small tolerance lets a gimme of exactly three feet, after float rounding, still
            // count.
            if (round.gimmeMeters > MaxRankedGimmeMeters + 0.000001) return RankingRefusal.GimmesTooGenerous;
            if (round.shots != null)
            {
                foreach (CloudShot shot in round.shots)
                {
                    // A shot that is null or not Measured stops ranking; a round with no shots
                    // list skips this check.
                    if (shot == null || shot.origin != ShotOrigin.Monitor) return RankingRefusal.NotMeasured;
                }
            }
            // "unknown", the field's default, counts as undeclared in any case.
            if (string.IsNullOrWhiteSpace(round.monitorId) || string.Equals(round.monitorId, "unknown", StringComparison.OrdinalIgnoreCase))
                return RankingRefusal.MonitorNotDeclared;
            return RankingRefusal.None;
        }

        /// <summary>Whether a round may be stored at all: shots that were not measured are refused,
        /// except for a developer.</summary>
        public static bool MayStore(RoundSubmission? round, bool isDeveloper, out string refusal)
        {
            refusal = "";
            if (round == null)
            {
                refusal = "Send the round.";
                return false;
            }
            // A developer may store anything; a round with no shots is stored, since nothing in it
            // is unmeasured.
            if (isDeveloper || round.shots == null || round.shots.Count == 0) return true;
            foreach (CloudShot shot in round.shots)
            {
                // A null shot is skipped here, though Judge treats it as not measured.
                if (shot != null && shot.origin != ShotOrigin.Monitor)
                {
                    refusal = ShotEntryPolicy.Explain(ShotEntryVerdict.SyntheticNotAllowed);
                    return false;
                }
            }
            return true;
        }

        public static string Explain(RankingRefusal refusal)
        {
            switch (refusal)
            {
                case RankingRefusal.None: return "";
                case RankingRefusal.NotMeasured: return "A shot in this round was not measured by a launch monitor.";
                case RankingRefusal.MonitorNotDeclared: return "Say which launch monitor you use, so your round can be set beside other people's.";
                case RankingRefusal.MulligansTaken: return "A shot was taken again.";
                case RankingRefusal.GimmesTooGenerous: return "Putts were conceded from farther than three feet.";
                case RankingRefusal.TooFewHoles: return $"A round that counts is at least {MinRankedHoles} holes.";
                case RankingRefusal.CardDoesNotAddUp: return "The card does not add up.";
                case RankingRefusal.FlightDoesNotFollow: return "A shot did not fly the way its launch numbers say it should have.";
                case RankingRefusal.MeasurementNotVerified: return "The upload has no server-verified measurement and scoring evidence, so the round was saved as unranked. Local skills, manual shots, and client-reported rounds cannot enter verified competition.";
                case RankingRefusal.HolesPickedUp: return "A hole was not played out: it was picked up or conceded.";
                case RankingRefusal.FairwayDrop: return "A ball out of bounds was dropped near the fairway under a house rule.";
                default: return "This round does not count.";
            }
        }

        public static bool AnyFairwayDrop(IReadOnlyList<CloudHoleScore>? holes)
        {
            if (holes == null) return false;
            foreach (CloudHoleScore hole in holes)
            {
                if (hole != null && hole.fairwayDrop) return true;
            }
            return false;
        }

        public static bool AnyPickedUp(IReadOnlyList<CloudHoleScore>? holes)
        {
            if (holes == null) return false;
            foreach (CloudHoleScore hole in holes)
            {
                if (hole != null && hole.pickedUp) return true;
            }
            return false;
        }

        /// <summary>The card's par and strokes, added up.</summary>
        public static (int par, int strokes) Totals(IReadOnlyList<CloudHoleScore>? holes)
        {
            int par = 0;
            int strokes = 0;
            // Null holes are skipped in the sum, so they count as par 0 and 0 strokes.
            if (holes == null) return (0, 0);
            foreach (CloudHoleScore hole in holes)
            {
                if (hole == null) continue;
                par += hole.par;
                strokes += hole.strokes;
            }
            return (par, strokes);
        }

        /// <summary>Stableford points for a card, with the strokes received spread over the holes,
        /// the first holes taking any that are left over.</summary>
        public static int StablefordTotal(IReadOnlyList<CloudHoleScore>? holes, double strokesReceived = 0)
        {
            if (holes == null || holes.Count == 0) return 0;
            // Negative strokes received count as none.
            double received = Math.Max(0, strokesReceived);
            // Strokes are spread evenly: 20 received over 18 holes is 1 each with 2 left over.
            int perHole = (int)Math.Floor(received / holes.Count);
            // The remainder is rounded, so 20.4 over 18 gives 2 extra, and 20.6 gives 3.
            int extra = (int)Math.Round(received - (double)perHole * holes.Count);
            int points = 0;
            for (int i = 0; i < holes.Count; i++)
            {
                CloudHoleScore hole = holes[i];
                // A null hole scores nothing but still uses up its place, including any extra
                // stroke.
                if (hole == null) continue;
                // The leftover strokes go to the first holes in card order, one each.
                int strokes = perHole + (i < extra ? 1 : 0);
                points += HandicapIndex.StablefordPoints(hole.strokes, hole.par, strokes);
            }
            return points;
        }
    }

    /// <summary>The conditions and rules an event is played under.</summary>
    public sealed class EventRules
    {
        public int windSeed;

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(LaterChoiceConverter))]
        public PinChoice pins;

        /// <summary>A pin choice no version of these rules defines.</summary>
        public const PinChoice UnknownPins = (PinChoice)(-1);

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int pinSheet;

        /// <summary>Rules that include drops and the property line.</summary>
        public const int DropsRulesVersion = 1;
        /// <summary>The first rules version that may name a pin choice.</summary>
        public const int PinRulesVersion = 2;
        /// <summary>The first rules version that measures out of bounds.</summary>
        public const int PropertyLineRulesVersion = 3;
        /// <summary>The rules version written today.</summary>
        public const int RulesVersionNow = PropertyLineRulesVersion;

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int rulesVersion;

        /// <summary>
        /// Any rules version from 1 up includes drops and the property line; version 0 means
        /// neither.
        /// </summary>
        public static bool HasDropsAndPropertyLine(EventRules? rules) => rules != null && rules.rulesVersion >= DropsRulesVersion;

        public static LannoRex.Core.OutOfBoundsRules OutOfBoundsRulesFor(int version)
            => version >= PropertyLineRulesVersion ? LannoRex.Core.OutOfBoundsRules.PropertyLine : LannoRex.Core.OutOfBoundsRules.MapOutline;

        /// <summary>The rules version a pin choice needs.</summary>
        public static int VersionFor(PinChoice pins) => pins == PinChoice.Usual ? DropsRulesVersion : PinRulesVersion;

        /// <summary>The reason a rule set's pin choice is refused, or null.</summary>
        public static string? PinsRefusal(EventRules? rules)
        {
            if (rules == null) return null; // No event rules declared: everything is allowed.
            // Checked first so an undefined value such as UnknownPins is refused before the
            // version checks.
            if (!Enum.IsDefined(typeof(PinChoice), rules.pins)) return "The pins are Usual, Daily, Easy, Medium or Hard.";
            // The literal 2 here is PinRulesVersion.
            if (rules.pins != PinChoice.Usual && rules.rulesVersion < 2)
                return $"A pin choice other than Usual needs rules version 2 or later.";
            // Only pin sheet 1 is accepted with a non-Usual choice.
            if (rules.pins != PinChoice.Usual && rules.pinSheet != 1)
                return $"A pin choice other than Usual needs pin sheet 1.";
            return null;
        }

        /// <summary>Where the rules' pin sheet stands against the game's: below zero older, zero the
        /// same, above zero newer. Usual pins and no rules are zero; an unknown pin choice is one.</summary>
        public static int SheetAgainst(EventRules? rules, int gameSheet) { if (rules == null || rules.pins == PinChoice.Usual) return 0; return Enum.IsDefined(typeof(PinChoice), rules.pins) ? rules.pinSheet.CompareTo(gameSheet) : 1; }

        /// <summary>Whether a round satisfies the event being played: "uneven lies are not allowed".</summary>
        public static bool AllowsRound(RoundSubmission round) => round is null || round.unevenLies == 0;

        public static string UnevenLiesRefusal(string? eventName) => $"{(string.IsNullOrWhiteSpace(eventName) ? "That tournament" : eventName)} is played without uneven lies, and this round had them on.";

        /// <summary>A key that is the same for every round played under the same rules.</summary>
        public static string Key(EventRules? rules) => rules == null ? "" : FormattableString.Invariant($"wind={rules.wind};seed={rules.windSeed}")
            + FormattableString.Invariant($";sky={rules.sky};day={rules.dayTime};greens={rules.greens};firm={rules.firmness}")
            + FormattableString.Invariant($";gimme={Math.Max(0, rules.gimmeMeters):0.000};lie={(rules.liePenalties ? 1 : 0)};fat={(rules.fatShotPenalty ? 1 : 0)}")
            + FormattableString.Invariant($";temp={rules.temperatureCelsius:0.0};alt=course")
            + (rules.rulesVersion > 0 ? ";rules=" + rules.rulesVersion.ToString(CultureInfo.InvariantCulture) : "")
            + (rules.pins != PinChoice.Usual ? ";pins=" + rules.pins + ";sheet=" + rules.pinSheet.ToString(CultureInfo.InvariantCulture) : "");

        [JsonConverter(typeof(StringEnumConverter))]
        public WindLevel wind = WindLevel.Light;
        [JsonConverter(typeof(StringEnumConverter))]
        public SkyCondition sky = SkyCondition.PartlyCloudy;
        [JsonConverter(typeof(StringEnumConverter))]
        public DayTime dayTime = DayTime.Midday;
        [JsonConverter(typeof(StringEnumConverter))]
        public GreenSpeed greens = GreenSpeed.Medium;
        [JsonConverter(typeof(StringEnumConverter))]
        public Firmness firmness = Firmness.Normal;
        /// <summary>
        /// Three feet, the same as RoundIntegrity.MaxRankedGimmeMeters, so a default event allows
        /// ranked gimmes.
        /// </summary>
        public double gimmeMeters = 0.9144;
        public bool liePenalties = true;
        public bool fatShotPenalty = true;
        public double temperatureCelsius = 20;

        /// <summary>Applies these event rules to a copy of the player's game settings.</summary>
        public LannoRexSettings ApplyTo(LannoRexSettings? settings, TeeSet tees)
        {
            if (settings is null) throw new ArgumentNullException(nameof(settings));
            // The player's own settings are left untouched; only the clone is changed.
            LannoRexSettings rules = settings.Clone();
            rules.weather = WeatherSource.Chosen;
            rules.wind = wind;
            rules.sky = sky;
            rules.dayTime = dayTime;
            rules.greens = greens;
            rules.firmness = firmness;
            rules.gimmeDistanceMeters = Math.Max(0, gimmeMeters);
            rules.liePenalties = liePenalties;
            rules.fatShotPenalty = fatShotPenalty;
            // Uneven lies are always turned off, matching AllowsRound.
            rules.unevenLies = false;
            rules.temperatureCelsius = temperatureCelsius;
            rules.playAtCourseAltitude = true;
            rules.tees = tees;
            // A pin choice is used only under rules version 2 or later and only when defined;
            // otherwise the usual pins are played.
            rules.pins = rulesVersion >= PinRulesVersion && Enum.IsDefined(typeof(PinChoice), pins) ? pins : PinChoice.Usual;
            // A format where players do not play their own ball is replaced by Individual.
            if (!RoundFormats.OwnBall(rules.roundFormat)) rules.roundFormat = RoundFormat.StrokePlay;
            if (rules.players != null)
            {
                foreach (LannoRex.Core.PlayerProfile profile in rules.players)
                {
                    // Every player in the group plays the event's tees.
                    if (profile != null) profile.tees = tees;
                }
            }

            return rules;
        }
    }

    /// <summary>When one round of a competition may be played.</summary>
    public sealed class RoundWindow
    {
        public int round;
        public DateTime opensUtc;
        public DateTime closesUtc;
        /// <summary>Open from opensUtc up to, but not including, closesUtc.</summary>
        public bool IsOpen(DateTime nowUtc) => nowUtc >= opensUtc && nowUtc < closesUtc;
    }

    /// <summary>A score an entrant sets out to beat in one round.</summary>
    public sealed class EventTarget
    {
        public int round;
        public int strokes;
        /// <summary>Empty on legacy single targets.</summary>
        public string label = "";
    }
}
