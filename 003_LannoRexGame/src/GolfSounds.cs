/*
 * Names the recorded cue folders and holds the static, stateless rules that choose which cue plays
 * for a shot, landing, holed ball or crowd moment, and how loud it plays. Callers pass in the
 * facts of a shot and get back a folder name (null for none), a yes/no decision, or a level.
 * Strike chooses the strike cue, ContactOf and VoiceOf turn strike quality into a StrikeVoice, and
 * TurfLayer adds an underlay. HoledOut and the Groans/Applauds/CallsFore tests decide reactions,
 * ReactionLevel sizes them, and the gallery methods shape crowd level by gallery size, hush, swell
 * and distance.
 */
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
	/// <summary>Resource folders of the recorded cues under
	/// <see cref="GolfSoundBank.Root"/>, and the rules that choose them.</summary>
	public static class GolfSounds
	{
        /// <summary>
        /// Each value is a folder path joined to GolfSoundBank.Root, so renaming a constant means
        /// renaming the folder on disk.
        /// </summary>
        public const string DriverStrike = "Strike/Driver";
        public const string IronStrike = "Strike/Iron";
        public const string ChipStrike = "Strike/Chip";
        public const string SandStrike = "Strike/Sand";
        public const string RoughStrike = "Strike/Rough";
        public const string PuttStrike = "Strike/Putt";
        public const string FairwayLanding = "Land/Fairway";
        public const string GreenLanding = "Land/Green";
        public const string RoughLanding = "Land/Rough";
        public const string HardLanding = "Land/Hard";
        public const string Water = "Water";
        public const string Tree = "Tree";
        public const string Flagstick = "Flagstick";
        public const string Cup = "Cup";
        public const string BagDraw = "Bag/Draw";
        public const string BagRattle = "Bag/Rattle";
        public const string Applause = "Crowd/Applause";
        public const string Cheer = "Crowd/Cheer";
        public const string Groan = "Crowd/Aww";
        public const string Ooh = "Crowd/Ooh";
        public const string CallPar = "Voice/Par";
        public const string CallBirdie = "Voice/Birdie";
        public const string CallEagle = "Voice/Eagle";
        public const string CallAlbatross = "Voice/Albatross";
        public const string CallHoleInOne = "Voice/HoleInOne";
        public const string CallFore = "Voice/Fore";
        public const string CallOutOfBounds = "Voice/OutOfBounds";
        /// <summary>
        /// Strike treats ball speeds below this as chips.
        /// </summary>
        public const double ChipSpeedMps = 24.0;
        /// <summary>
        /// HoledOut uses this as the minimum holing distance for applause on par or worse.
        /// ReactionLevel starts its loudness ramp here.
        /// </summary>
        public const double LongHoleOutMeters = 4.0;
        /// <summary>
        /// Groans needs the putt to start at least this far out and stop within GroanWithinMeters.
        /// </summary>
        public const double GroanFromMeters = 2.0;
        public const double GroanWithinMeters = 0.2;
        /// <summary>
        /// CallsFore needs an out-of-bounds ball to fly at least this long.
        /// </summary>
        public const double ForeFlightSeconds = 2.5;
        /// <summary>
        /// ApplaudsApproach needs a non-putt from at least this far to finish on the green within
        /// ApproachWithinMeters.
        /// </summary>
        public const double ApproachFromMeters = 25.0;
        public const double ApproachWithinMeters = 4.5;
        public const double DriveApplauseMeters = 100.0;
        public const float SkipLongestSeconds = 0.7f;
        public const float TeeStandShare = 0.6f;
        /// <summary>
        /// GalleryFalloff keeps full level up to GalleryFullAt and is silent from GalleryGoneAt
        /// outward.
        /// </summary>
        public const float GalleryFullAt = 25f;
        public const float GalleryGoneAt = 600f;
        public const float ReplayCrowdShare = 0.5f;

        /// <summary>Whether the game plays a strike sound for a shot.</summary>
        public static bool PlaysStrike(StrikeSound choice, ShotOrigin origin, bool replay, bool computer)
        {
            // Replays and computer shots always sound. Otherwise a shot sounds with the Always
            // choice or when its origin is not Monitor.
            if (replay || computer || choice == StrikeSound.Always) return true;
            return origin != ShotOrigin.Monitor;
        }

        /// <summary>The strike cue of one shot.</summary>
        public static string Strike(ShotKind kind, ClubCategory? club, SurfaceType lie, double ballSpeedMps)
        {
            // Order matters. Putts win over lie, so a putter in a bunker still plays PuttStrike.
            // Lie wins over club, so a driver from rough plays RoughStrike.
            if (kind == ShotKind.Putt || club == ClubCategory.Putter) return PuttStrike;
            if (lie == SurfaceType.Bunker) return SandStrike;
            if (lie == SurfaceType.Rough || lie == SurfaceType.SecondaryCut) return RoughStrike;
            // Club categories not in this switch fall through to the speed rule below.
            if (club != null) switch (club.Value)
                {
                    case ClubCategory.Driver:
                    case ClubCategory.Wood: return DriverStrike;
                    case ClubCategory.Iron:
                    case ClubCategory.Hybrid: return IronStrike;
                    // At 20 m/s a wedge plays ChipStrike; at 30 m/s it plays IronStrike.
                    case ClubCategory.Wedge: return ballSpeedMps < ChipSpeedMps ? ChipStrike : IronStrike;
                }
            // With no usable club, speed decides: 60 m/s gives DriverStrike, 40 gives IronStrike,
            // 20 gives ChipStrike.
            return ballSpeedMps >= 55.0 ? DriverStrike :
                   ballSpeedMps < ChipSpeedMps ? ChipStrike : IronStrike;
        }

        /// <summary>How cleanly a shot was struck; putts are always pure.</summary>
        public static StrikeContact ContactOf(ShotKind kind, StrikeKind strike)
        {
            if (kind == ShotKind.Putt) return StrikeContact.Pure;
            switch (strike)
            {
                case StrikeKind.Fat: return StrikeContact.Fat;
                case StrikeKind.Thin:
                case StrikeKind.Topped: return StrikeContact.Thin;
                case StrikeKind.Toe:
                case StrikeKind.Heel:
                case StrikeKind.Shank: return StrikeContact.OffCenter;
                default: return StrikeContact.Pure;
            }
        }

        /// <summary>How the strike clip is played for a contact.</summary>
        public static StrikeVoice VoiceOf(StrikeContact contact)
        {
            switch (contact)
            {
                // Arguments are pitch, level, low-pass Hz, high-pass Hz and turf level. A fat
                // strike is lowered in pitch, dulled by a 2400 Hz low-pass and gets the only
                // non-zero turf layer.
                case StrikeContact.Fat:       return new StrikeVoice(0.9f, 0.85f, 2400f, 0f, 0.55f);
                // A thin strike is raised in pitch and thinned by a 900 Hz high-pass.
                case StrikeContact.Thin:      return new StrikeVoice(1.1f, 0.8f, 0f, 900f, 0f);
                case StrikeContact.OffCenter: return new StrikeVoice(0.95f, 0.9f, 4500f, 0f, 0f);
                default:                      return new StrikeVoice(1f, 1f, 0f, 0f, 0f);
            }
        }

        /// <summary>The turf layer under a strike; none off a mat.</summary>
        public static string TurfLayer(SurfaceType lie, bool mat)
        {
            if (mat) return null;
            // Every lie other than bunker, fairway and tee included, gets the rough layer.
            return lie == SurfaceType.Bunker ? SandStrike : RoughStrike;
        }

        /// <summary>The landing cue for a surface, or null for none.</summary>
        public static string Landing(SurfaceType surface)
        {
            switch (surface)
            {
                case SurfaceType.Green: return GreenLanding;
                case SurfaceType.Tee:
                case SurfaceType.Fairway: return FairwayLanding;
                case SurfaceType.Rough:
                case SurfaceType.SecondaryCut: return RoughLanding;
                case SurfaceType.CartPath: return HardLanding;
                // Surfaces not listed get no landing cue.
                default: return null;
            }
        }

        /// <summary>The crowd's reaction to a holed ball and the announcer's
        /// call for the score, if any.</summary>
        public static CrowdReaction HoledOut(int strokes, int par, double holedFromMeters, bool conceded, out string call)
        {
            call = null;
            // Zero or negative strokes give no reaction and no call.
            if (strokes <= 0) return CrowdReaction.None;
            int toPar = strokes - par;
            // An ace is checked before score to par, so a hole-in-one on a par 3 calls HoleInOne
            // rather than Eagle.
            if (strokes == 1) { call = CallHoleInOne; return CrowdReaction.Cheer; }
            if (toPar <= -3) { call = CallAlbatross; return CrowdReaction.Cheer; }
            if (toPar == -2) { call = CallEagle; return CrowdReaction.Cheer; }
            if (toPar == -1) { call = CallBirdie; return CrowdReaction.Applause; }
            // At par or worse, applause needs a ball that was not conceded and was holed from at
            // least 4 m. Only par gets a call, so a bogey holed from 5 m is applauded silently.
            if (!conceded && holedFromMeters >= LongHoleOutMeters)
            {
                if (toPar == 0) call = CallPar;
                return CrowdReaction.Applause;
            }
            return CrowdReaction.None;
        }

        /// <summary>
        /// For example, a 3 m putt stopping 0.15 m short groans, and so does any lip-out from 2 m
        /// or more.
        /// </summary>
        public static bool Groans(double fromMeters, double leftMeters, bool lippedOut)
        {
            return fromMeters >= GroanFromMeters && (lippedOut || leftMeters <= GroanWithinMeters);
        }

        public static bool ApplaudsApproach(bool putt, bool onGreen, double fromMeters, double leftMeters)
        {
            return !putt && onGreen && fromMeters >= ApproachFromMeters && leftMeters <= ApproachWithinMeters;
        }

        public static bool CallsFore(bool endsOutOfBounds, double flightSeconds)
        {
            return endsOutOfBounds && flightSeconds >= ForeFlightSeconds;
        }

        /// <summary>
        /// Needs a tee shot on a par 4 or longer that rests on fairway at least 100 m out.
        /// </summary>
        public static bool ApplaudsDrive(bool fromTee, int par, SurfaceType restLie, double lengthMeters)
        {
            return fromTee && par >= 4 && restLie == SurfaceType.Fairway && lengthMeters >= DriveApplauseMeters;
        }

        /// <summary>The level of a crowd reaction; longer holed putts are
        /// applauded louder.</summary>
        public static float ReactionLevel(CrowdReaction reaction, bool holed, double fromMeters, bool drive)
        {
            switch (reaction)
            {
                case CrowdReaction.Cheer: return 1f;
                case CrowdReaction.Groan: return 0.8f;
                case CrowdReaction.Applause:
                    if (drive) return 0.55f;
                    if (!holed) return 0.7f;
                    // t runs from 0 at 4 m to 1 at 16 m. A putt holed from 10 m gives t = 0.5 and
                    // level 0.85; anything under 4 m stays at 0.7.
                    double t = (fromMeters - LongHoleOutMeters) / 12.0;
                    return 0.7f + 0.3f * (float)(t < 0.0 ? 0.0 : t > 1.0 ? 1.0 : t);
                default: return 0f;
            }
        }

        /// <summary>
        /// Sizes other than Match and TourWeek scale to 0.7 and, in MurmurShare, get no murmur.
        /// </summary>
        public static float GalleryScale(GallerySize size)
        {
            if (size == GallerySize.Match) return 0.85f;
            if (size == GallerySize.TourWeek) return 1f;
            return 0.7f;
        }

        public static float MurmurShare(GallerySize size)
        {
            if (size == GallerySize.Match) return 0.12f;
            if (size == GallerySize.TourWeek) return 0.22f;
            return 0f;
        }

        /// <summary>The gallery murmur's level: its share, lowered by the
        /// hush and raised toward full by the swell.</summary>
        public static float MurmurLevel(float share, float hush, float swell)
        {
            // With share 0.22, hush 0.5 and swell 0.5, the level is 0.11, then 0.11 + 0.89 × 0.5 =
            // 0.555.
            float level = Clamp01(share) * (1f - Clamp01(hush));
            return level + (1f - level) * Clamp01(swell);
        }

        public static bool HushedForPutt(bool onGreen, bool putterInHand, bool holedOut)
        {
            // On the green, or with the putter in hand, the gallery stays hushed until the ball is
            // holed.
            return !holedOut && (onGreen || putterInHand);
        }

        public static float ReplayAnswerShare(CrowdReaction reaction)
        {
            // Cheers get no replay answer; every other reaction gets half.
            return reaction == CrowdReaction.Cheer ? 0f : ReplayCrowdShare;
        }

        /// <summary>Whether a gallery group reacts where the ball is.</summary>
        public static bool Joins(GalleryGroup group, bool atGreen)
        {
            switch (group)
            {
                case GalleryGroup.Tee: return !atGreen;
                case GalleryGroup.Green: return atGreen;
                // Groups other than Tee and Green react wherever the ball is.
                default: return true;
            }
        }

        /// <summary>The gallery's level by distance: full up close, falling
        /// off beyond, faded out smoothly toward <see cref="GalleryGoneAt"/>.</summary>
        public static float GalleryFalloff(float distance)
        {
            // The negated comparison also returns 0 for NaN.
            if (!(distance < GalleryGoneAt)) return 0f;
            // Past 25 m the level falls hyperbolically, to 0.5 at 70 m.
            float near = distance <= GalleryFullAt ? 1f : 1f / (1f + (distance - GalleryFullAt) / 45f);
            // A smoothstep fade runs from 420 m to 600 m. At 510 m the fade is 0.5, the near level
            // is 1/11.78 ≈ 0.085, and the result is about 0.042.
            float fade = (distance - 420f) / 180f;
            fade = fade < 0f ? 0f : fade > 1f ? 1f : fade;
            return near * (1f - fade * fade * (3f - 2f * fade));
        }

        static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            // NaN fails both comparisons above, so it reaches this line and becomes 0.
            return float.IsNaN(value) ? 0f : value;
        }
    }
}

namespace LannoRex.Game
{
	/// <summary>
	/// How the strike clip is played at each contact: a mishit changes its
	/// pitch, level and filtering, a center strike keeps the clip untouched.
	/// </summary>
	public readonly struct StrikeVoice
	{
		public StrikeVoice(float pitch, float level, float lowPassHz, float highPassHz, float turfLevel)
		{
			Pitch = pitch; Level = level; LowPassHz = lowPassHz; HighPassHz = highPassHz; TurfLevel = turfLevel;
		}

		/// <summary>Playback speed factor (1 = at the natural pitch).</summary>
		public float Pitch { get; }

		/// <summary>The strike level.</summary>
		public float Level { get; }

		/// <summary>Low-pass corner, Hz; 0 leaves it out.</summary>
		public float LowPassHz { get; }

		/// <summary>High-pass corner, Hz; 0 leaves it out.</summary>
		public float HighPassHz { get; }

		/// <summary>Level of the turf layer played with the strike.</summary>
		public float TurfLevel { get; }
	}
}
