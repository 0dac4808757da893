/*
 * Holds one recorded swing as serialized data: the humanoid clip and its key times, where the club
 * sits in each hand, how the club lies at the top of the backswing, and where the ball and target
 * lie relative to the character root at address. Every spatial value is kept relative to a hand
 * bone or the root, so one measurement fits any placement of the golfer. A swing counts only when
 * it has both a clip and valid key times.
 */
using System;
using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
	/// <summary>
	/// One swing's clip and the measurements that animate it, with everything expressed
	/// in the character root's own frame.
	/// </summary>
	[Serializable]
	public sealed class GolferSwing
	{
//==============================================================================================================================//

		[Tooltip( "Humanoid animation clip of the whole swing, starting at or before address." )]
		public AnimationClip clip;

		/// <summary>
		/// Together with the clip, this decides IsUsable.
		/// </summary>
		public SwingKeyTimes times;

//----------------------------------------------------------------------------------------------------------------------------------//

		[Header( "The club, in the frame of the lead (left) hand bone" )]
		public Vector3    clubPositionInHand;
		/// <summary>
		/// Identity until measured: the club then takes the lead hand bone's own orientation.
		/// </summary>
		public Quaternion clubRotationInHand    = Quaternion.identity;
		[Tooltip( "Butt of the grip to the sole: the length at which the head rests on the ground at address in this recording, m." )]
		public float      clubLength            = 1.1f;

		[Header( "The club at the top of the backswing" )]
		[Tooltip( "The club as it lies at address, in the frame of the trail (right) hand bone." )]
		public Quaternion clubRotationInTrailHand = Quaternion.identity;
		/// <summary>
		/// Range limits only the inspector slider, so a value set from code can fall outside 0 to
		/// 1.
		/// </summary>
		[Tooltip( "1 when, at the top of the backswing, the club runs along the hands only when held by the trail hand (as in a recording whose club was carried by that hand): it then turns to the trail hand's hold on the way up, and back before impact. 0 keeps it in the lead hand." )]
		[Range( 0f, 1f )] public float trailHandAtTop = 0;
		[Tooltip( "How far from level the club lies at the top of the backswing, degrees (the setup keeps the take whose club lies flattest)." )]
		public float      topShaftDegrees       = 90f;

		[Header( "Measured in the character root's frame, at address" )]
		[Tooltip( "Where the ball lies (on the ground, just ahead of the club face)." )]
		public Vector3 ballInRoot = new Vector3( 0f, 0f, 0.8f );
		/// <summary>
		/// With the default ballInRoot of (0, 0, 0.8), the ball sits ahead of the root and the shot
		/// heads along the root's negative x axis.
		/// </summary>
		[Tooltip( "Horizontal direction of the shot." )]
		public Vector3 targetInRoot = Vector3.left;
		[Tooltip( "True when the shot's direction is the line of the feet at address; false when the feet were not along the swing and the hands through impact had to say (less sure: they travel on an arc)." )]
		public bool aimedAlongFeet = true;

//----------------------------------------------------------------------------------------------------------------------------------//

		[Header( "Trim, for tuning by eye (degrees about the club's own axes, applied on top of the measurement)" )]
		public Vector3 clubTrimEuler;

		/// <summary>
		/// GolferProfile.SwingFor passes over a swing that fails this test and falls back through
		/// the other slots, ending at the drive swing.
		/// </summary>
		public bool IsUsable => clip != null && times.IsValid;
	}
}
