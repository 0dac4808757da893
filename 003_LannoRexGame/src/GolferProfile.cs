using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
	/// <summary>
	/// A golfer's character and swings. <see cref="drive"/> serves every shot whose own
	/// slot holds no usable swing: hybrids, irons, wedges, chips and putts fall back to it.
	///
	/// The swings are measured in the character root's frame rather than in any one
	/// course's frame, so a single measurement serves every course.
	/// </summary>
	public sealed class GolferProfile : ScriptableObject
	{
//==============================================================================================================================//

		[Tooltip( "The character model (an imported humanoid: it carries the Animator and its Avatar)." )]
		public GameObject character;

		[Tooltip( "Full swing: the driver and the woods, and any club without a swing of its own." )]
		public GolferSwing drive = new GolferSwing();

		[Tooltip( "Optional: the full swing with a hybrid. Falls back to the iron swing, then the full swing." )]
		public GolferSwing hybrid = new GolferSwing();

		[Tooltip( "Optional: the full swing with an iron. Falls back to the hybrid swing, then the full swing." )]
		public GolferSwing iron = new GolferSwing();

		[Tooltip( "Optional: the full swing with a wedge. Falls back to the iron swing, then the full swing." )]
		public GolferSwing wedge = new GolferSwing();

		[Tooltip( "Optional: short shots round the green. Falls back to the full swing." )]
		public GolferSwing chip = new GolferSwing();

		[Tooltip( "Optional: putts. Falls back to the chip, then the full swing." )]
		public GolferSwing putt = new GolferSwing();

		[Tooltip( "Optional: a reaction to a bad shot, recorded like the full swing (the golfer facing the same way), starting from a finish. The warm-up behind the menus plays it after a mishit." )]
		public AnimationClip badShotReaction;

		/// <summary>
		/// Below 0.1 s HasBadShotReaction treats the reaction as absent.
		/// </summary>
		[Tooltip( "How much of the reaction to play before going back over the ball, s (Mixamo's \"Golf Bad Shot\" walks off after 2.2 s)." )]
		public float badShotReactionLength = 2.2f;

		[Tooltip( "Optional: with UMA installed, the golfer is built from this wardrobe and dressed as the player whose turn it is; the swings above are measured again on that body." )]
		public GolferWardrobe wardrobe;

		/// <summary>
		/// Only the full swing must be usable; every other slot falls back to it.
		/// </summary>
		public bool IsUsable => character != null && drive != null && drive.IsUsable;

		public bool DressesFromWardrobe => wardrobe != null && wardrobe.IsUsable && UmaBody.Installed;

		public bool HasBadShotReaction => badShotReaction != null && badShotReactionLength > 0.1f;

		/// <returns>The swing for this play and club; the full swing when that has none of its own.</returns>
		public GolferSwing SwingFor( GolferShotKind kind, ClubCategory? club = null )
		{
			// Putts and chips are decided before the club: a usable chip serves every shot that is
			// not a full swing, even a putt without its own swing.
			if ( kind == GolferShotKind.Putt && Usable( putt ) ) return putt;
			if ( kind != GolferShotKind.Full && Usable( chip ) ) return chip;
			// Reached only when the chip is unusable; a chip then borrows the wedge swing before
			// the club is looked at.
			if ( kind == GolferShotKind.Chip && Usable( wedge ) ) return wedge;

			if ( club is ClubCategory category )
			{
				switch ( category )
				{
					// Each club tries its own slot, then its nearest neighbour, then the full
					// swing; clubs not listed take the full swing.
					case ClubCategory.Hybrid: return Usable( hybrid ) ? hybrid : Usable( iron ) ? iron : drive;
					case ClubCategory.Iron:   return Usable( iron ) ? iron : Usable( hybrid ) ? hybrid : drive;
					case ClubCategory.Wedge:  return Usable( wedge ) ? wedge : Usable( iron ) ? iron : drive;
				}
			}

			return drive;
		}

		static bool Usable( GolferSwing swing ) => swing != null && swing.IsUsable;
	}
}
