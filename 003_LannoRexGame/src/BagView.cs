using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Handedness = LannoRex.Core.Handedness;
using Shot = LannoRex.Core.Shot;

namespace LannoRex.Game
{
    /// <summary>
    /// Taking a club out of the bag. The camera moves to the bag, the selected club rises in its
    /// guide while the others stay down, and the depth of field racks onto the bag. Closing puts the
    /// camera back at the address view. Taking draws the club out, in the player's hands where
    /// there are hands in the scene, then dips to black and cuts back to the address view.
    ///
    /// The bag is placed beside the ball, to the side away from the player's hand and behind the
    /// line of play, stepping forward until it fits in the address view. It is hidden where it
    /// cannot stand: on sand, on steep or unsuitable ground, once the hole is finished, or on a
    /// range running the block blast game.
    ///
    /// The camera is moved in LateUpdate. While the bag is open the director is suspended and
    /// <see cref="GameInput.CinematicActive"/> is set.
    /// </summary>
    public sealed class BagView : MonoBehaviour
    {
        [SerializeField] private ShotController controller;
        [SerializeField] private ShotCameraDirector director;
        [SerializeField] private ClubSelection clubs;
        [SerializeField] private ClubHudPanel hud;
        [SerializeField] private Camera viewCamera;

        [Tooltip("The clubs in the bag, in ClubSet.Standard order.")]
        [SerializeField] private ClubModel[] clubModels = new ClubModel[0];
        [Tooltip("Optional: on the green the bag stays off it, and the putter is simply handed over.")]
        [SerializeField] private HoleController hole;

        [Header("Where the bag stands, relative to the ball and the line of play")]
        [Tooltip("The bag in the scene (front = +Z).")]
        [SerializeField] private Transform bag;
        [SerializeField] private float bagLeft = 2.1f;
        [SerializeField] private float bagBehind = 1.5f;

        [Header("Timing (seconds)")]
        [SerializeField] private float openSeconds = 0.75f;
        [SerializeField] private float drawSeconds = 0.6f;
        [SerializeField] private float drawWithHandsSeconds = 1.0f;

        [Tooltip("Optional: a global volume with depth of field, faded in while looking into the bag.")]
        [SerializeField] private Volume focusVolume;
        [Tooltip("Optional: the player's arms. With them a hand takes the club out of the bag.")]
        [SerializeField] private FirstPersonHands hands;

        // Fields of view: the bag is a distant thing seen from above; the draw is up close, looking at the head.
        private const float BagFieldOfView = 44f;
        private const float DrawFieldOfView = 54f;

        // Where the bag is allowed to stand, or is pulled back to if it will not.
        private const float BagStep = 0.25f;          // how far the bag moves each try
        private const float BagMostForward = -0.6f;   // at most this far behind the ball's heading
        private const float BagNearestCamera = 2.6f;  // and no closer than this to the address camera
        private const float BagScreenMargin = 0.18f;  // and keeps off the address view's edge

        private const float FadeSeconds = 0.3f;        // how long the dip to black and the hands fading in take
        private const float DrawHandBelowHead = 0.23f; // where the hand grips below the head
        private const float DrawHandHeight = 1f;       // and no higher than this above the bag's base

        private enum Phase { Idle, Opening, Browsing, Closing, Drawing, Leaving }

        /// <summary>Position and aim, for glide-in and the end of the taking-out.</summary>
        private struct Pose
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public Pose(Vector3 position, Quaternion rotation) { Position = position; Rotation = rotation; }

            public static Pose Lerp(Pose a, Pose b, float t)
                => new Pose(Vector3.LerpUnclamped(a.Position, b.Position, t), Quaternion.SlerpUnclamped(a.Rotation, b.Rotation, t));
        }

        private Phase _phase = Phase.Idle;
        private float _phaseTime;
        private Pose _cameraFrom;
        private float _fovFrom;
        private Pose _clubFrom;
        private int _handIndex = -1;
        private int _highlighted = -1;
        private float _drawAlong;
        private bool _fading;
        private int _openedWithIndex;

        private Vector3[] _slotPositions;
        private Quaternion[] _slotRotations;
        private Transform[] _slotParents;
        private float[] _lift;       // 0 = in its guide, 1 = up and out: the one being chosen
        private bool _bagUsable;
        private Renderer[][] _headRenderers;
        private MaterialPropertyBlock _highlight;

        public bool IsOpen => _phase != Phase.Idle;

        /// <summary>Whether the bag may open right now: someone is watching, the game is idle, a ball is in play.</summary>
        public bool CanOpen
            => _phase == Phase.Idle && _bagUsable && bag != null
               && clubs != null && director != null && !director.Suspended
               && controller != null && !controller.IsBallMoving
               && !GameInput.GameplayKeysBlocked;

        private Camera ViewCamera => viewCamera != null ? viewCamera : Camera.main;

        private GameAudio _audio;
        private GameAudio Audio => _audio != null ? _audio : (_audio = FindFirstObjectByType<GameAudio>());

        /// <summary>Whether the player's own arms are in the scene to handle the club.</summary>
        private bool HasHands => hands != null && hands.Available;

        /// <summary>+1 for a right-handed player, -1 for a left-handed one.</summary>
        private float Hand => _leftHanded ? -1f : 1f;

        /// <summary>Where each slot sits in the bag, and where the set was dressed in the editor.</summary>
        private void Awake()
        {
            EquipmentLook.ApplyBag(bag);

            int n = clubModels.Length;
            _slotPositions = new Vector3[n];
            _slotRotations = new Quaternion[n];
            _slotParents = new Transform[n];
            _lift = new float[n];
            _headRenderers = new Renderer[n][];
            _clubScales = new Vector3[n];
            _highlight = new MaterialPropertyBlock();
            for (int i = 0; i < n; i++)
            {
                if (clubModels[i] == null) { continue; }
                EquipmentLook.ApplyClub(clubModels[i]);
                _clubScales[i] = clubModels[i].transform.localScale;
                _slotParents[i] = clubModels[i].transform.parent;
                _slotPositions[i] = clubModels[i].transform.localPosition;
                _slotRotations[i] = clubModels[i].transform.localRotation;
                var head = clubModels[i].transform.Find("Head");
                _headRenderers[i] = head != null ? head.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            }

            // The covers over the heads are cosmetic and are put on at runtime.
            _dressing = BagDressing.Apply(bag, clubModels);
            _baseClearance = BagDressing.BaseClearance(bag);
        }

        // --- highlighting the selected club -----------------------------------
        // The head being chosen is tinted a little brighter and its cover comes off; the cover of
        // the previously highlighted head goes back on.

        private static readonly int s_baseColor = Shader.PropertyToID("_BaseColor");
        private static readonly Color s_highlightTint = new Color(1.10f, 1.16f, 1.22f);

        private void Highlight(int index)
        {
            // Skipping an unchanged index avoids resetting property blocks and covers every frame.
            if (index == _highlighted) return;

            if (_highlighted >= 0 && _highlighted < _headRenderers.Length && _headRenderers[_highlighted] != null)
                foreach (var renderer in _headRenderers[_highlighted])
                    if (renderer != null) renderer.SetPropertyBlock(null);

            if (_dressing != null)
            {
                // The cover goes back on the old head before coming off the new one; -1 on either
                // side is passed to ShowCover as is.
                _dressing.ShowCover(_highlighted, true);
                _dressing.ShowCover(index, false);
            }

            _highlighted = index;
            if (index < 0 || index >= _headRenderers.Length || _headRenderers[index] == null) return;
            foreach (var renderer in _headRenderers[index])
            {
                if (renderer == null) continue;
                // A touch brighter than the rest: the head in the ring is the one being chosen.
                Color b = renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty(s_baseColor)
                    ? renderer.sharedMaterial.GetColor(s_baseColor) : Color.white;
                // Each channel is scaled and nudged up a little, more in blue, so even a black
                // head shows the tint.
                _highlight.SetColor(s_baseColor, new Color(b.r * s_highlightTint.r + 0.015f,
                                                           b.g * s_highlightTint.g + 0.020f,
                                                           b.b * s_highlightTint.b + 0.025f, b.a));
                renderer.SetPropertyBlock(_highlight);
            }
        }

        private Vector3[] _clubScales;
        private bool _leftHanded;
        private BagDressing _dressing;
        private float _baseClearance;

        private void OnEnable()
        {
            if (controller != null)
            {
                controller.ShotStarted += HandleShotStarted;
                controller.BallReady += PlaceBag;
            }
            if (clubs != null) clubs.Changed += HandleClubChanged;
            if (controller != null && controller.App != null)
                controller.App.ActivePlayerChanged += FollowHandedness;
        }

        private void OnDisable()
        {
            if (controller != null)
            {
                controller.ShotStarted -= HandleShotStarted;
                controller.BallReady -= PlaceBag;
                if (controller.App != null) controller.App.ActivePlayerChanged -= FollowHandedness;
            }
            if (clubs != null) clubs.Changed -= HandleClubChanged;
            // Closing down mid-animation must still release the director, input and HUD.
            if (IsOpen) Abort();
        }

        /// <summary>
        /// Depth of field off until opened, the bag dressed for the active player, and the bag put
        /// beside the ball.
        /// </summary>
        private void Start()
        {
            if (focusVolume != null) focusVolume.weight = 0f;
            FollowHandedness();
            PlaceBag(); // the ball is already down by now
        }

        /// <summary>
        /// Reads the active player each time it changes: the bag's look follows them, and the clubs
        /// are mirrored for a left-handed player.
        /// </summary>
        private void FollowHandedness()
        {
            var app = controller != null ? controller.App : null;
            if (_dressing != null) _dressing.Wear(CosmeticLook.Bag(app != null ? app.ActivePlayer : null));

            bool left = app != null && app.ActivePlayer.handedness == Handedness.Left;
            // The mirroring and replacement only happen when handedness actually changes; the look
            // above follows every player change.
            if (left == _leftHanded) return;
            _leftHanded = left;
            for (int i = 0; i < clubModels.Length; i++)
                if (clubModels[i] != null)
                {
                    var scale = _clubScales[i]; // remembered at Awake
                    // A negative X scale mirrors the club for a left-handed player, taken from the
                    // Awake scale so it never flips twice.
                    clubModels[i].transform.localScale = new Vector3(left ? -scale.x : scale.x, scale.y, scale.z);
                }

            PlaceBag(); // the bag stands on the other side for the other hand
        }

        private void Update()
        {
            var mouse = Mouse.current;

            if (_phase == Phase.Idle)
            {
                if (GameControls.Pressed(GameAction.Bag) && CanOpen) Open();
                return;
            }

            // Only while browsing does input pick, take or close.
            if (_phase != Phase.Browsing || GameInput.HotkeysBlocked) return;

            // Picking: the scroll wheel or the keys.
            float scroll = mouse != null ? mouse.scroll.ReadValue().y : 0f;
            if (GameControls.Pressed(GameAction.BagPrevious) || scroll > 0.1f) { clubs.Step(-1); return; }
            if (GameControls.Pressed(GameAction.BagNext) || scroll < -0.1f) { clubs.Step(+1); return; }

            if (GameControls.Pressed(GameAction.Confirm) || GameControls.Pressed(GameAction.Hit)) { Take(); return; }
            if (GameControls.Pressed(GameAction.Back) || GameControls.Pressed(GameAction.Bag)) Close();
        }

        private void LateUpdate()
        {
            if (_phase == Phase.Idle) return;
            // Unscaled time keeps the animation running if the game is paused or slowed; the 0.05
            // cap stops a long frame from skipping a whole phase.
            _phaseTime += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            Animate();
        }

        /// <summary>Opens it from the current club - the one the player already has in their hand.</summary>
        public void Open()
        {
            if (!CanOpen) return;
            // Remembered so Close can put the player's original club back after browsing changed
            // it.
            _openedWithIndex = clubs.CurrentIndex;

            GameInput.CinematicActive = true;
            // The director is suspended for the whole open so it cannot move the camera at the
            // same time as LateUpdate does; Finish re-arms it last.
            director.Suspended = true;
            if (hud != null)
            {
                hud.SetCinematic(true);
                hud.SetPickerVisible(true);
            }

            // Nothing is mid-air at this point, so every club is back in its guide.
            _handIndex = -1;
            for (int i = 0; i < clubModels.Length; i++)
            {
                ReturnToSlot(i);
                _lift[i] = 0f;
            }

            if (Audio != null) Audio.PlayBagRattle(0.8f);
            Begin(Phase.Opening);
        }

        /// <summary>Goes back to the club the bag was opened with and puts the camera where it was.</summary>
        public void Close()
        {
            if (_phase != Phase.Browsing && _phase != Phase.Opening) return;
            clubs.Select(_openedWithIndex);
            if (hud != null)
            {
                hud.SetPickerVisible(false);
                hud.SetCinematic(false);
            }
            Begin(Phase.Closing);
        }

        /// <summary>Hands the picked club to the player: up out of the bag, onto the screen, and gone.</summary>
        public void Take()
        {
            if (_phase != Phase.Browsing) return;
            _handIndex = clubs.CurrentIndex;
            var club = clubModels[_handIndex];
            if (club == null) { Close(); return; }

            if (hud != null) hud.SetPickerVisible(false);
            Highlight(-1);
            if (_dressing != null) _dressing.ShowCover(_handIndex, false); // the hand pulls the cover off
            // Unparented keeping its world pose so it can leave the bag while its slot parent
            // stays put.
            club.transform.SetParent(null, true);
            if (Audio != null) Audio.PlayClubDrawn();
            Begin(Phase.Drawing);
        }

        private void HandleShotStarted(Shot shot, ShotResult _) { if (IsOpen) Abort(); }
        private void HandleClubChanged(Club club)
        {
            // Outside the bag a club change only re-syncs which club is missing from the guides.
            if (_phase == Phase.Idle) { SyncBag(); return; }
            if (_phase == Phase.Browsing && Audio != null) Audio.PlayBagRattle(0.45f);
        }

        /// <summary>
        /// Puts the bag beside the ball: to the side away from the player's hand and behind the line
        /// of play, stepped forward until it fits in the address view. It is hidden where there is no
        /// clear footing for it, on sand, once the hole is finished, or on a range running the block
        /// blast game.
        /// </summary>
        private void PlaceBag()
        {
            if (bag == null || controller == null || controller.PlayArea == null || IsOpen) return;

            var play = controller.PlayArea;

            // A range running the block blast game has no room for the bag.
            if (play is DrivingRange
                && (play.Obstacles is BlockBlastField
                    || (play.Obstacles is CompositeObstacleField set && set.Find<BlockBlastField>() != null)))
            {
                _bagUsable = false;
                bag.gameObject.SetActive(false);
                return;
            }

            var setup = play.GetShotSetup();
            Vector3 ball = setup.StartPosition.ToUnity();
            Vector3 heading = LaunchVectors.HeadingToDirection(setup.AimHeadingRad).ToUnity();
            Vector3 left = Vector3.Cross(Vector3.up, heading);

            bool fits = false;
            Vector3 spot = default;
            GroundSample stand = default;

            // From behind the ball forward, in steps, until a place fits the address view.
            for (float dist = bagBehind;;)
            {
                // Hand flips the side: right-handed players get the bag on their left of the line,
                // left-handed on their right. Each try moves it BagStep nearer the ball along the
                // heading, e.g. 1.5, 1.25, 1.0 ... down to -0.6, which is ahead of the ball.
                spot = ball - left * (bagLeft * Hand) - heading * dist;
                stand = play.Ground.Sample(spot.x, spot.z);
                // The bag's base is sunk by its clearance so the model meets the ground; the 0.004
                // keeps a few millimetres of overlap so no gap shows on uneven ground.
                spot.y = (float)stand.Height - Mathf.Max(0f, _baseClearance - 0.004f);
                fits = FitsAddressView(spot);
                // The loop always ends: dist only falls and is floored at BagMostForward, so at
                // most about ten tries with the defaults. If nothing fits, fits stays false and
                // the bag is hidden below.
                if (fits || dist <= BagMostForward) break;
                dist = Mathf.Max(BagMostForward, dist - BagStep);
            }

            // Once the hole is finished there is no bag.
            bool absent = hole != null && hole.IsHoledOut;

            // Not from the sand, and only on level, suitable ground.
            var surface = play.Ground.Sample(ball.x, ball.z).Surface;
            // The ball's own surface and the bag's spot are checked separately: the ball must not
            // be in sand, the bag must stand on one of the listed surfaces with a normal of Y
            // above 0.93, about 21 degrees or less of slope.
            bool onTheCard = surface != SurfaceType.Bunker && fits
                && (stand.Surface == SurfaceType.Fairway || stand.Surface == SurfaceType.Tee || stand.Surface == SurfaceType.Fairway || stand.Surface == SurfaceType.Tee)
                && stand.Normal.Y > 0.93;

            // CanOpen depends on this flag, so a hidden bag can never be opened.
            _bagUsable = !absent && onTheCard;
            bag.gameObject.SetActive(_bagUsable);
            if (_bagUsable)
            {
                // It stands upright, its front turned toward a point beside the ball.
                Vector3 facing = ball - left * (0.8f * Hand) - spot;
                facing.y = 0f;
                bag.SetPositionAndRotation(spot, Quaternion.LookRotation(facing.normalized, Vector3.up));
            }

            SyncBag();
        }

        /// <summary>
        /// Whether a spot shows in the address view: in front of the camera, no nearer than
        /// <see cref="BagNearestCamera"/>, and clear of the frame's edge on the bag's side. The spot
        /// is tested a metre above the ground, at the height of the bag.
        /// </summary>
        private bool FitsAddressView(Vector3 spot)
        {
            if (director == null) return true;
            director.GetAddressView(out Vector3 eye, out Quaternion rotation, out float fieldOfView);

            // The spot is moved into camera space, raised a metre to the bag's height; z is the
            // depth in front of the eye, and anything at 0.1 or less is behind or at the lens.
            Vector3 seen = Quaternion.Inverse(rotation) * (spot + Vector3.up * 1f - eye);
            if (seen.z <= 0.1f) return false;

            var camera = ViewCamera;
            float aspect = camera != null ? camera.aspect : 16f / 9f;
            // Perspective projection to 0..1 across the frame. Example: seen.x = 1, seen.z = 4, 44
            // degree field and 16:9 give about 0.5 + 0.5 * 1 / (4 * 0.404 * 1.78), roughly 0.67.
            float screenX = 0.5f + 0.5f * seen.x / (seen.z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * aspect);
            // Only the edge on the bag's side is tested, since the bag stands out to that side of
            // the ball.
            bool inFrame = Hand > 0f ? screenX >= BagScreenMargin : screenX <= 1f - BagScreenMargin;

            return inFrame && Vector3.Distance(spot, eye) >= BagNearestCamera;
        }

        /// <summary>
        /// Puts every club in the guide where it belongs and leaves only the current one off
        /// it. Called when opening, when assigned heads change, and after a draw or a shot.
        /// </summary>
        private void SyncBag()
        {
            for (int i = 0; i < clubModels.Length; i++)
            {
                if (clubModels[i] == null) continue;
                ReturnToSlot(i);
                clubModels[i].gameObject.SetActive(clubs == null || i != clubs.CurrentIndex);
                if (_dressing != null) _dressing.ShowCover(i, true); // back in its cover, whatever had happened to it
            }
        }

        private void ReturnToSlot(int index)
        {
            var club = clubModels[index];
            if (club == null) return;
            club.transform.SetParent(_slotParents[index], false);
            club.transform.localPosition = _slotPositions[index];
            club.transform.localRotation = _slotRotations[index];
            club.gameObject.SetActive(true);
        }

        // --- animation --------------------------------------------------------

        private void Begin(Phase phase)
        {
            _phase = phase;
            _phaseTime = 0f;
            var camera = ViewCamera;
            // Every phase eases from wherever the camera and club are now, so a phase begun
            // mid-move does not jump.
            _cameraFrom = new Pose(camera.transform.position, camera.transform.rotation);
            _fovFrom = camera.fieldOfView;
            if (_handIndex >= 0 && clubModels[_handIndex] != null)
                _clubFrom = new Pose(clubModels[_handIndex].transform.position, clubModels[_handIndex].transform.rotation);

            // _drawAlong is fixed once per draw and reused for the hands and the carry pose so the
            // grip point does not slide.
            if (phase == Phase.Drawing)
            {
                // Where along the shaft the hand grips: just below the head, but no higher than a
                // fixed height above the bag.
                var club = clubModels[_handIndex];
                // The vertical component of the shaft direction, floored at 0.5 so a steeply
                // leaning club does not divide by a tiny value below.
                float down = Mathf.Max(0.5f, (_clubFrom.Rotation * Vector3.down).y);
                float tipY = Mathf.Min(_clubFrom.Position.y + (club.length - DrawHandBelowHead) * down,
                                       bag.position.y + DrawHandHeight);
                // Converts the grip height back into a distance along the shaft, kept 0.12 from
                // the head and 0.15 from the end so the hand stays on the club.
                _drawAlong = Mathf.Clamp((tipY - _clubFrom.Position.y) / down, 0.12f, club.length - 0.15f);
            }
        }

        private void Animate()
        {
            switch (_phase)
            {
                case Phase.Opening:
                {
                    float t = Progress(openSeconds);
                    MoveCamera(BagCameraPose(), BagFieldOfView, Ease(t));
                    SetFocus(t);
                    AnimateLifts(allDown: false);
                    if (t >= 1f) Begin(Phase.Browsing);
                    break;
                }
                case Phase.Browsing:
                    MoveCamera(BagCameraPose(), BagFieldOfView, 1f);
                    AnimateLifts();
                    break;

                case Phase.Closing:
                {
                    float t = Progress(openSeconds);
                    director.GetAddressView(out Vector3 eye, out Quaternion rotation, out float fieldOfView);
                    MoveCamera(new Pose(eye, rotation), fieldOfView, Ease(t));
                    SetFocus(1f - t);
                    AnimateLifts(allDown: true);
                    if (t >= 1f) Finish();
                    break;
                }

                case Phase.Drawing:
                {
                    bool withHands = HasHands;
                    float t = Progress(withHands ? drawWithHandsSeconds : drawSeconds);
                    // Ease the whole movement: S-curve in and out, faster through the middle.
                    // With hands the club waits for the hand to reach it.
                    float m = SmoothMotion(withHands ? Mathf.Clamp01((t - 0.42f) / 0.58f) : t);
                    var club = clubModels[_handIndex];

                    // The club slides out of its guide along its own shaft.
                    Vector3 aimDown = _clubFrom.Rotation * Vector3.down;
                    float drawLength = club.length * 0.78f;
                    var to = new Pose(_clubFrom.Position + aimDown * drawLength, _clubFrom.Rotation);
                    Apply(club, Pose.Lerp(_clubFrom, to, m));
                    AnimateLifts(allDown: true);

                    if (withHands)
                    {
                        // The eye leans out over the player's shoulder and rises with the club,
                        // while the hands fade in and take hold of it.
                        float gather = SmoothMotion(Mathf.Clamp01(t / 0.34f));
                        var eye = BagCameraPose(lean: gather);
                        eye.Position += Vector3.up * (drawLength * m * 0.65f - 0.14f * gather);
                        MoveCamera(eye, Mathf.Lerp(BagFieldOfView, DrawFieldOfView, gather), 1f);

                        float handsIn = Mathf.Clamp01(t / FadeSeconds);
                        // The last argument starts the grip at 24% of the draw and completes it by
                        // 42%, just as the club starts to move.
                        hands.Hold(club.transform, ViewCamera.transform, _drawAlong, handsIn, _leftHanded, SmoothMotion(Mathf.Clamp01((t - 0.24f) / 0.18f)));
                    }
                    else
                    {
                        MoveCamera(BagCameraPose(), BagFieldOfView, 1f);
                    }

                    if (t >= 1f) Begin(Phase.Leaving);
                    break;
                }

                case Phase.Leaving:
                {
                    float t = Progress(leaveSeconds);
                    var club = clubModels[_handIndex];

                    // The club comes away toward where it is carried, and the screen dips to black
                    // before the step ends.
                    float handM = SmoothMotion(t);
                    // Only 45% of the way to the carry pose is covered before the cut, so the club
                    // is still moving when the picture goes black.
                    Apply(club, Pose.Lerp(_clubFrom, CarryPose(club), handM * 0.45f));
                    SetFocus(1f - t);
                    if (HasHands) hands.Hold(club.transform, ViewCamera.transform, _drawAlong, 1f, _leftHanded, -1f);
                    // The dip to black starts FadeSeconds before the end so the screen is fully
                    // dark at the cut; the _fading flag keeps it from being requested every frame.
                    if (!_fading && _phaseTime >= Mathf.Max(0f, leaveSeconds - FadeSeconds))
                    {
                        _fading = true;
                        if (hud != null) hud.SetScreenBlack(true);
                    }

                    if (t >= 1f)
                    {
                        director.GetAddressView(out Vector3 eye, out Quaternion rotation, out float fieldOfView);
                        // The camera is snapped, not eased, to the address view while the screen
                        // is black.
                        SetCamera(new Pose(eye, rotation), fieldOfView);
                        Finish();
                    }
                    break;
                }
            }
        }

        private void Finish()
        {
            _phase = Phase.Idle;
            _handIndex = -1;

            // The heads lose their tint, the depth of field goes, the hands are hidden and the HUD
            // is put back.
            Highlight(-1);
            SetFocus(0f);
            if (hands != null) hands.SetVisible(false);
            GameInput.CinematicActive = false;
            _fading = false;
            if (hud != null)
            {
                hud.SetScreenBlack(false);
                hud.SetPickerVisible(false);
                hud.SetCinematic(false);
            }
            SyncBag();

            // Re-arm the director only now.
            if (director != null) director.Suspended = false;
        }

        /// <summary>The bag was used mid-shot: put the clubs away at once and hand the camera back.</summary>
        private void Abort()
        {
            // Lifts are zeroed at once rather than eased down, since the clubs must be away
            // immediately.
            for (int i = 0; i < _lift.Length; i++) _lift[i] = 0f;
            Finish();
        }

        /// <summary>
        /// The 0.05 floor keeps a zero duration from dividing by zero; such a phase finishes at
        /// once.
        /// </summary>
        private float Progress(float seconds) => Mathf.Clamp01(_phaseTime / Mathf.Max(0.05f, seconds));

        /// <summary>
        /// Quintic smootherstep: zero speed and acceleration at both ends, e.g. 0.5 maps to 0.5,
        /// 0.25 to about 0.10.
        /// </summary>
        private static float SmoothMotion(float t) { t = Mathf.Clamp01(t); return t * t * t * (t * (t * 6f - 15f) + 10f); }

        /// <summary>
        /// Cubic smoothstep; t is already clamped by Progress.
        /// </summary>
        private static float Ease(float t) => t * t * (3f - 2f * t);

        private void MoveCamera(Pose target, float fieldOfView, float t) =>
            SetCamera(Pose.Lerp(_cameraFrom, target, t), Mathf.Lerp(_fovFrom, fieldOfView, t));

        private void SetCamera(Pose pose, float fieldOfView)
        {
            var camera = ViewCamera;
            camera.transform.SetPositionAndRotation(pose.Position, pose.Rotation);
            camera.fieldOfView = fieldOfView;
        }

        private void SetFocus(float weight)
        {
            if (focusVolume != null) focusVolume.weight = Mathf.Clamp01(weight);
        }

        /// <summary>
        /// Looking down into the mouth of the bag from in front of it, a little to the player's
        /// side. With <paramref name="lean"/> the eye comes closer, higher and more central.
        /// </summary>
        private Pose BagCameraPose(float lean = 0f)
        {
            Vector3 target = bag.position + Vector3.up * (1.12f + 0.10f * lean) - bag.forward * 0.16f;
            Vector3 position = bag.position + bag.forward * (0.92f - 0.48f * lean) + bag.right * ((BagScreenMargin - 0.10f * lean) * Hand)
                             + Vector3.up * (1.42f + 0.14f * lean);
            return new Pose(position, Quaternion.LookRotation((target - position).normalized, Vector3.up));
        }

        /// <summary>
        /// Where the club ends up: the hand low at the player's side in front of the camera, the
        /// club pointing forward and up, its face turned outward.
        /// </summary>
        private Pose CarryPose(ClubModel club)
        {
            var camera = ViewCamera.transform;
            Vector3 fromEye = Vector3.ProjectOnPlane(camera.forward, Vector3.up);
            // When the camera looks straight down its forward has no flat part, so its up stands
            // in for the heading.
            if (fromEye.sqrMagnitude < 0.01f) fromEye = Vector3.ProjectOnPlane(camera.up, Vector3.up);
            fromEye.Normalize();
            Vector3 rightward = Vector3.Cross(Vector3.up, fromEye) * Hand;
            Vector3 hand = camera.position + rightward * 0.27f - Vector3.up * 0.5f + fromEye * 0.4f;
            Vector3 gripToHead = (fromEye * 0.9f + Vector3.up * 0.3f - rightward * 0.22f).normalized;
            // The head is placed back along the shaft by _drawAlong so the grip point lands on the
            // hand.
            return ClubPose(hand - gripToHead * _drawAlong, gripToHead, -rightward);
        }

        /// <summary>The pose a club head needs for its grip to rest at <paramref name="grip"/>.</summary>
        private static Pose ClubPose(Vector3 grip, Vector3 gripToHead, Vector3 face)
        {
            Vector3 headward = -gripToHead;
            Vector3 flat = Vector3.ProjectOnPlane(face, headward);
            // If face is parallel to the shaft it has no component across it, so world forward is
            // used instead.
            if (flat.sqrMagnitude < 1e-6f) flat = Vector3.ProjectOnPlane(Vector3.forward, headward);
            return new Pose(grip, Quaternion.LookRotation(flat.normalized, headward));
        }

        private static void Apply(ClubModel club, Pose pose) =>
            club.transform.SetPositionAndRotation(pose.Position, pose.Rotation);

        /// <summary>
        /// The selected club rides up out of its guide; the rest settle back. Drivers rise
        /// furthest, then woods, then irons, then the rest.
        /// </summary>
        private void AnimateLifts(bool allDown = false)
        {
            // Frame-rate independent smoothing: at 60 fps blend is about 0.18, each frame closing
            // that share of the gap to the target.
            float blend = 1f - Mathf.Exp(-12f * Mathf.Min(Time.unscaledDeltaTime, 0.05f));
            for (int i = 0; i < clubModels.Length; i++)
            {
                // The club being drawn is driven by Animate, so it is left out here.
                if (clubModels[i] == null || i == _handIndex) continue;
                float target = !allDown && i == clubs.CurrentIndex ? 1f : 0f;
                _lift[i] = Mathf.Lerp(_lift[i], target, blend);

                var club = clubModels[i].transform;
                var category = ClubSet.Find(clubModels[i].code)?.Category ?? ClubCategory.Iron;
                float up = category == ClubCategory.Driver ? 0.40f
                         : category == ClubCategory.Wood ? 0.34f
                         : category == ClubCategory.Iron ? 0.28f : 0.24f;
                // The lift moves the club along its slot's own down axis, in local space, so it
                // rises out of the guide whatever the bag's angle.
                club.localPosition = _slotPositions[i] + _slotRotations[i] * Vector3.down * (up * _lift[i]);
            }

            // The club that is up is highlighted and has its cover off.
            Highlight(allDown ? -1 : clubs.CurrentIndex);
        }

        [Tooltip("After the draw: the club comes away in the hand while the picture dips to black, then cuts to the view down the range.")]
        [SerializeField] private float leaveSeconds = 0.55f;
    }
}
