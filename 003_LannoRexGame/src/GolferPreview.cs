using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace LannoRex.Game
{
	/// <summary>
	/// A golfer in the dressing room, and nothing else: their own turntable somewhere well
	/// off the course, a camera of its own rendering into a texture, and lights of its own.
	/// The body wears the outfit being tried, or the one it is compared with.
	/// </summary>
	public sealed class GolferPreview : MonoBehaviour
	{
//==============================================================================================================================//

		/// <summary>
		/// Far below the course, so the preview's camera and lights keep to themselves.
		/// </summary>
		static readonly Vector3 StudioPosition = new Vector3( 0f, -5000f, 0f );

		static readonly Color Backdrop    = new Color( 0.11f, 0.15f, 0.19f );
		static readonly Color FloorColour = new Color( 0.1f, 0.13f, 0.16f );

		const int   TextureWidth  = 720;
		const int   TextureHeight = 900;
		const float FieldOfView   = 24f;

		/// <summary>
		/// The turntable starts turned a little away from the front view (180 degrees).
		/// </summary>
		const float StartYaw = 160f;

//----------------------------------------------------------------------------------------------------------------------------------//

		readonly System.Collections.Generic.List<Light> _lights = new System.Collections.Generic.List<Light>();
		GolferWardrobe    _wardrobe;
		UmaBody           _uma;
		Transform         _turntable;
		Camera            _camera;
		RenderTexture     _texture;
		Material          _floorMaterial;
		Material          _hatMaterial;
		GameObject        _hat;
		GameObject        _polo;
		string            _dressedKey;
		string            _hatKey;
		int               _builds;
		Vector3           _cameraTarget;
		float             _cameraDistance;
		float             _height = 1.75f;
		float             _yaw      = StartYaw;
		float             _shownYaw = StartYaw;
		float             _zoom         = 1f;
		float             _shownZoom    = 1f;
		bool              _daylight;
		string            _pendingKey;
		float             _pendingSince;

		GolferOutfit _comparison;
		bool         _comparing;

//----------------------------------------------------------------------------------------------------------------------------------//

		public GolferOutfit Outfit { get; set; }

		/// <summary>Shows the clothes being compared with instead of the clothes being tried.</summary>
		public bool Comparing
		{
			get => _comparing;
			// Comparing can only be switched on while there is an outfit to compare with; with
			// none it stays false.
			set => _comparing = value && _comparison != null;
		}

		/// <summary>
		/// Whether swapping would show anything: only once the tried clothes differ from
		/// the ones compared with.
		/// </summary>
		public bool CanCompare => _comparison != null && Outfit != null && _comparison.Key != Outfit.Key;

		public GolferOutfit DisplayedOutfit => Comparing ? _comparison : Outfit;

		/// <summary>
		/// The outfit being compared with, kept as a copy.
		/// </summary>
		public void SetComparison( GolferOutfit original )
		{
			// Cloned so later edits to the tried outfit cannot change what it is compared with; a
			// null original clears the comparison.
			_comparison = original?.Clone();
			Comparing   = false;
		}

		public void ResetView()
		{
			_yaw = StartYaw;
			View = Framing.Body;
			ResetZoom();
		}

		public Framing View { get; set; } = Framing.Body;

		public bool Daylight
		{
			get => _daylight;
			set
			{
				_daylight = value;

				// Daylight swaps the backdrop too, so the lit body does not sit against the dark
				// studio colour.
				if ( _camera != null ) _camera.backgroundColor = value ? new Color( 0.35f, 0.44f, 0.49f ) : Backdrop;

				for ( int i = 0; i < _lights.Count; i++ )
				{
					// Daylight is whiter, with a brighter key and a flatter fill.
					_lights[ i ].color     = value ? new Color( 1f, 0.99f, 0.95f ) : new Color( 1f, 0.97f, 0.93f );
					// The index follows the order in Build: 0 key, 1 fill, 2 rim. Daylight gives
					// fill and rim the same 1.8.
					_lights[ i ].intensity = value ? ( i == 0 ? 4.2f : 1.8f ) : ( i == 0 ? 3.2f : i == 1 ? 1.2f : 2.4f );
				}
			}
		}

		/// <summary>
		/// Turns it around on the turntable.
		/// </summary>
		public void FaceFront( bool back = false ) => _yaw = back ? 0f : 180f;

		/// <summary>
		/// Exponential, so equal wheel steps scale the distance by equal ratios: a delta of 10
		/// multiplies it by about e^0.35, 1.42, before the clamp to 0.65..1.4.
		/// </summary>
		public void Zoom( float wheelDelta ) => _zoom = Mathf.Clamp( _zoom * Mathf.Exp( wheelDelta * 0.035f ), 0.65f, 1.4f );
		public void ResetZoom()               => _zoom = 1f;

		public Texture Texture => _texture;

		/// <summary>
		/// Whether the body stands built and wears the colours of the outfit displayed.
		/// </summary>
		public bool Dressed =>
			_uma != null && _builds > 0 && !_uma.Building && DisplayedOutfit != null &&
			GolferHat.VisibleBodyKey( DisplayedOutfit ) == _dressedKey;

//==============================================================================================================================//

		/// <summary>
		/// Null on a profile without a usable UMA wardrobe: there is then nothing to dress.
		/// </summary>
		public static GolferPreview Open( GolferWardrobe wardrobe )
		{
			// Null rather than an empty preview, so callers only ever hold one that has a body.
			if ( wardrobe == null || !wardrobe.IsUsable || !UmaBody.Installed ) return null;

			GameObject host = new GameObject( "Golfer Preview" );
			host.transform.position = StudioPosition;

			GolferPreview preview = host.AddComponent<GolferPreview>();
			if ( !preview.Build( wardrobe ) )
			{
				// A failed build tears down everything already put up under the host.
				Object.Destroy( host );
				return null;
			}

			return preview;
		}

		public void Turn( float degrees ) => _yaw += degrees;

		public void Close() => Object.Destroy( gameObject );

		/// <summary>
		/// Gives the camera a new render texture of the size asked for, within 64 to 2048
		/// pixels a side. False when nothing changed.
		/// </summary>
		public bool Resize( int width, int height )
		{
			width  = Mathf.Clamp( width,  64, 2048 );
			height = Mathf.Clamp( height, 64, 2048 );

			// Before Build has made the camera and texture there is nothing to swap.
			if ( _texture == null || _camera == null ) return false;
			if ( _texture.width == width && _texture.height == height ) return false;

			RenderTexture old = _texture;
			_texture = NewTexture( width, height );
			// The camera is pointed at the new texture before the old one is released, so it never
			// renders into a released target.
			_camera.targetTexture = _texture;
			// The aspect follows the new size; Aim reads it to step back for narrow textures.
			_camera.ResetAspect();
			old.Release();
			Destroy( old );
			return true;
		}

		/// <summary>
		/// An sRGB render texture with a depth buffer and four MSAA samples.
		/// </summary>
		static RenderTexture NewTexture( int width, int height )
		{
			RenderTexture texture = new RenderTexture( new RenderTextureDescriptor( width, height, RenderTextureFormat.ARGB32, 24 )
			{
				sRGB = true,
				msaaSamples = 4
			} );

			texture.name = "Golfer Preview";
			texture.Create();
			return texture;
		}

//----------------------------------------------------------------------------------------------------------------------------------//

		/// <summary>
		/// Puts up the turntable with the body, the floor, the lights and the camera.
		/// False when the body could not be made.
		/// </summary>
		bool Build( GolferWardrobe wardrobe )
		{
			_wardrobe = wardrobe;

			_turntable = new GameObject( "Turntable" ).transform;
			_turntable.SetParent( transform, false );
			_turntable.localRotation = Quaternion.Euler( 0f, _shownYaw, 0f );

			_uma = UmaBody.Create( wardrobe, _turntable );
			// Build stops here without a body; Open then destroys the host with the turntable on
			// it.
			if ( _uma == null ) return false;

			_uma.Root.name = "Golfer Preview Body";

			// A flat slate disc to stand on.
			GameObject floor = GameObject.CreatePrimitive( PrimitiveType.Cylinder );
			floor.name = "Floor";
			// The collider is removed so the floor is only drawn, never hit.
			Object.Destroy( floor.GetComponent<Collider>() );
			floor.transform.SetParent( transform, false );
			floor.transform.localPosition = new Vector3( 0f, -0.01f, 0f );
			floor.transform.localScale    = new Vector3( 1.5f, 0.01f, 1.5f );

			// May be null, in which case the floor keeps the primitive's default material.
			_floorMaterial = GolferHat.NewMaterial( null );
			if ( _floorMaterial != null )
			{
				_floorMaterial.name = "Golfer Preview Floor";
				_floorMaterial.SetColor( "_BaseColor", FloorColour );
				if ( _floorMaterial.HasProperty( "_Smoothness" ) ) _floorMaterial.SetFloat( "_Smoothness", 0.35f );
				floor.GetComponent<Renderer>().sharedMaterial = _floorMaterial;
			}

			// Key, fill and rim, all aimed at the body.
			AddLight( "Key",  LightType.Spot,  new Vector3( -1.6f, 2.6f, -2.4f ), 3.2f, 9f, true  );
			AddLight( "Fill", LightType.Point, new Vector3(  2f,   1.5f, -2f  ), 1.2f, 7f, false );
			AddLight( "Rim",  LightType.Spot,  new Vector3(  0.8f, 2.5f,  2.3f ), 2.4f, 8f, false );

			_texture = NewTexture( TextureWidth, TextureHeight );

			GameObject cameraHost = new GameObject( "Preview Camera" );
			cameraHost.transform.SetParent( transform, false );

			_camera                  = cameraHost.AddComponent<Camera>();
			_camera.clearFlags       = CameraClearFlags.SolidColor;
			_camera.backgroundColor  = Backdrop;
			_camera.fieldOfView      = FieldOfView;
			_camera.nearClipPlane    = 0.05f;
			_camera.farClipPlane     = 25f;
			_camera.targetTexture    = _texture;
			_camera.allowMSAA        = true;

			UniversalAdditionalCameraData data = _camera.GetUniversalAdditionalCameraData();
			if ( data != null )
			{
				data.renderPostProcessing = true;
				data.antialiasing         = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
				data.renderShadows = true;
			}

			// Called once here so the camera is placed before the first Update; _cameraDistance is
			// still 0, so Aim snaps rather than eases.
			Aim();
			return true;
		}

		void AddLight( string name, LightType type, Vector3 position, float intensity, float range, bool shadows )
		{
			GameObject host = new GameObject( name + " Light" );
			host.transform.SetParent( transform, false );
			host.transform.localPosition = position;
			// Aimed at 1.1 m above the turntable, about the middle of a standing body.
			host.transform.LookAt( transform.position + Vector3.up * 1.1f );

			Light light     = host.AddComponent<Light>();
			light.type      = type;
			light.intensity = intensity;
			light.range     = range;
			light.spotAngle = 55f;
			light.color     = new Color( 1f, 0.97f, 0.93f );
			light.shadows   = shadows ? LightShadows.Soft : LightShadows.None;
			// The list order is the key, fill, rim order that Daylight indexes by.
			_lights.Add( light );
		}

		//------------------------------------------------------------------------------------------------------------------//

		void Update()
		{
			if ( _uma == null ) return;

			// Capped at 0.1 s so a long frame snaps the easing no further than a short one would.
			float dt = Mathf.Min( Time.unscaledDeltaTime, 0.1f );

			_uma.KeepStill();

			// A new body has been built: stand it up, and put the hat on again.
			if ( !_uma.Building && _uma.Builds != _builds )
			{
				_builds  = _uma.Builds;
				// Clearing the hat key makes the hat and polo be put on again on the new body.
				_hatKey  = null;

				Stand();
			}

			// A colour change first tries to repaint the body in place; only when that
			// does not take within a moment is the body dressed again.
			GolferOutfit shown = DisplayedOutfit;
			if ( !_uma.Building && _uma.Started && shown != null )
			{
				string bodyKey = GolferHat.VisibleBodyKey( shown );
				if ( bodyKey != _dressedKey )
				{
					if ( _pendingKey != bodyKey )
					{
						_pendingKey   = bodyKey;
						_pendingSince = Time.unscaledTime;
					}

					GolferOutfit wearing = GolferHat.VisibleOutfit( shown );
					// Repainting in place is tried every frame; after 0.1 s without success the
					// key is taken as dressed anyway and the slower paths below run once.
					if ( _uma.TryRecolor( wearing, false ) || Time.unscaledTime - _pendingSince >= 0.1f )
					{
						_dressedKey = bodyKey;

						// When the body does not match yet, repaint it once more, or rebuild
						// it in the new clothes when that cannot be done in place.
						if ( !_uma.Matches( wearing ) )
						{
							if ( !_uma.TryRecolor( wearing, true ) ) _uma.Dress( wearing, null );
						}
					}
				}
				else if ( _builds > 0 )
				{
					// The hat is refitted when the outfit changes or the body has grown out of it.
					if ( shown.Key != _hatKey || GolferHat.Outgrown( _hat, _uma.Animator ) ) WearHat( shown );
				}
			}

			// Frame-rate independent easing: with dt 0.016 about 15% of the remaining turn is
			// closed each frame. LerpAngle takes the short way round.
			_shownYaw   = Mathf.LerpAngle( _shownYaw, _yaw, 1f - Mathf.Exp( -10f * dt ) );
			_turntable.localRotation = Quaternion.Euler( 0f, _shownYaw, 0f );

			_shownZoom = Mathf.Lerp( _shownZoom, _zoom, 1f - Mathf.Exp( -10f * dt ) );

			Aim();

			// Kept switched off while a body that has stood before is rebuilt.
			_camera.enabled = _builds == 0 || !_uma.Building;
		}

		/// <summary>
		/// Puts the body into its rest pose bone by bone, lets the arms hang, centres the
		/// hips over the turntable, stands the feet on the floor and measures the height.
		/// </summary>
		void Stand()
		{
			Animator animator = _uma.Animator;
			if ( animator == null || !animator.isHuman || animator.avatar == null ) return;

			animator.applyRootMotion             = false;
			// The animator is reset to the turntable's origin before its pose is measured, so the
			// offsets below are not added twice.
			animator.transform.localPosition = Vector3.zero;
			animator.transform.localRotation = Quaternion.identity;

			var bones = new System.Collections.Generic.Dictionary<string, Transform>();
			foreach ( Transform transform in animator.GetComponentsInChildren<Transform>( true ) )
				bones[ transform.name ] = transform;

			foreach ( SkeletonBone bone in animator.avatar.humanDescription.skeleton )
			{
				// Bones are matched by name; bones missing from the avatar skeleton keep their
				// rotation, and the root itself is never turned.
				if ( bones.TryGetValue( bone.name, out Transform transform ) && transform != animator.transform )
					transform.localRotation = bone.rotation;
			}

			Vector3 up      = animator.transform.up;
			Vector3 forward = animator.transform.forward;

			LetDown( animator, HumanBodyBones.LeftUpperArm,  HumanBodyBones.LeftLowerArm,  HumanBodyBones.LeftHand,  up, forward );
			LetDown( animator, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, up, forward );

			// The hips over the middle of the turntable.
			Transform hips = animator.GetBoneTransform( HumanBodyBones.Hips );
			if ( hips != null )
				animator.transform.position += new Vector3( transform.position.x - hips.position.x, 0f, transform.position.z - hips.position.z );

			// The toes stand on the floor, whichever length the limb has.
			float sole = float.MaxValue;
			foreach ( HumanBodyBones bone in new[] { HumanBodyBones.LeftToes, HumanBodyBones.RightToes } )
			{
				Transform toes = animator.GetBoneTransform( bone );
				// The 0.025 and 0.08 m allowances put the sole below the toe and ankle bones.
				if ( toes != null ) sole = Mathf.Min( sole, toes.position.y - 0.025f );
			}

			// Without toes, the feet measure where the sole is.
			if ( sole == float.MaxValue )
			{
				foreach ( HumanBodyBones bone in new[] { HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot } )
				{
					Transform foot = animator.GetBoneTransform( bone );
					if ( foot != null ) sole = Mathf.Min( sole, foot.position.y - 0.08f );
				}
			}

			// Lifts or lowers the whole body so the lowest sole sits on the turntable.
			if ( sole != float.MaxValue ) animator.transform.position += Vector3.up * ( transform.position.y - sole );

			// The height the camera frames, from the floor to just above the head bone.
			Transform head = animator.GetBoneTransform( HumanBodyBones.Head );
			// Clamped to 1.2..2.3 m so an odd skeleton cannot frame the camera absurdly near or
			// far.
			if ( head != null ) _height = Mathf.Clamp( head.position.y - transform.position.y + 0.14f, 1.2f, 2.3f );
		}

		/// <summary>
		/// Turns the upper arm down so the arm hangs a little out from the body, and the
		/// forearm down and slightly forward.
		/// </summary>
		static void LetDown( Animator body, HumanBodyBones upperBone, HumanBodyBones lowerBone, HumanBodyBones handBone, Vector3 up, Vector3 forward )
		{
			Transform upper = body.GetBoneTransform( upperBone );
			Transform lower = body.GetBoneTransform( lowerBone );
			Transform hand  = body.GetBoneTransform( handBone );
			if ( upper == null || lower == null || hand == null ) return;

			// The sideways direction comes from the arm as it lies, so each side hangs outward on
			// its own side.
			Vector3 across = Vector3.ProjectOnPlane( lower.position - upper.position, up ).normalized;

			Vector3 hanging = ( -up * 0.96f + across * 0.2f + forward * 0.04f ).normalized;
			upper.rotation  = Quaternion.FromToRotation( lower.position - upper.position, hanging ) * upper.rotation;

			Vector3 reach  = ( -up * 0.94f + forward * 0.3f + across * 0.05f ).normalized;
			lower.rotation = Quaternion.FromToRotation( hand.position - lower.position, reach ) * lower.rotation;
		}

		void WearHat( GolferOutfit shown )
		{
			_hatKey = shown.Key;
			GolferHat.TakeOff( _hat );
			_hat = null;

			// The polo is taken off and put on with the hat, keyed by the same outfit.
			GolferPolo.TakeOff( _polo );
			_polo = null;

			if ( _hatMaterial == null ) _hatMaterial = GolferHat.NewMaterial( null );

			_hat = GolferHat.Wear( _uma.Animator, _wardrobe, shown, _hatMaterial );
			_polo = GolferPolo.Wear( _uma.Animator, _wardrobe, shown );
		}

		/// <summary>
		/// Frames the whole body, the face or the feet, easing the camera towards the new
		/// target and distance.
		/// </summary>
		void Aim()
		{
			Vector3 stand  = transform.position;
			Vector3 center = stand + Vector3.up * ( 0.5f * _height );

			// Far enough for the whole height, with a margin, to fit the vertical field of view.
			float half  = Mathf.Tan( Mathf.Deg2Rad * FieldOfView * 0.5f );
			float shape = _height * 0.5f + 0.16f;
			// With a 24 degree field of view half is about 0.213; for 1.75 m shape is 1.035 and
			// the distance about 4.87 m.
			float along = shape / half;

			Transform head = ( _uma != null && _uma.Animator != null && _uma.Animator.isHuman ) ? _uma.Animator.GetBoneTransform( HumanBodyBones.Head ) : null;
			Vector3   crown = head != null ? head.position + Vector3.up * 0.09f : stand + Vector3.up * ( _height - 0.07f );

			Vector3 gaze = View == Framing.Face ? crown : View == Framing.Feet ? stand + Vector3.up * 0.18f : center;

			float feet = View == Framing.Face ? 0.95f :
			             View == Framing.Feet ? 1.6f :
			             along;

			// Narrow textures move the camera further back.
			feet *= Mathf.Max( 1f, 0.65f / Mathf.Max( 0.1f, _camera.aspect ) );

			// While the distance is still 0 the ease is 1, so the first aim snaps instead of
			// sliding in from the origin.
			float ease      = _cameraDistance <= 0f ? 1f : 1f - Mathf.Exp( -8f * Mathf.Min( Time.unscaledDeltaTime, 0.1f ) );
			_cameraTarget    = Vector3.Lerp( _cameraTarget, gaze, ease );
			_cameraDistance = Mathf.Lerp( _cameraDistance, feet, ease );
			Vector3 fromBehind  = new Vector3( 0f, View == Framing.Feet ? 0.25f : 0.06f, -1f ).normalized;

			// Zoom scales only the distance, never the target.
			_camera.transform.position = _cameraTarget + fromBehind * ( _cameraDistance * _shownZoom );
			_camera.transform.LookAt( _cameraTarget );
		}

		void OnDestroy()
		{
			_uma?.Dispose();
			GolferHat.TakeOff( _hat );
			GolferPolo.TakeOff( _polo );

			// The texture is detached before it is released.
			if ( _camera != null ) _camera.targetTexture = null;

			if ( _texture != null )
			{
				_texture.Release();
				Destroy( _texture );
			}

			if ( _floorMaterial != null ) Destroy( _floorMaterial );
			if ( _hatMaterial   != null ) Destroy( _hatMaterial );
		}

		public enum Framing
		{
			Body, Face, Feet,
		}
	}
}
