using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace LannoRex.Game
{
    /// <summary>
    /// The golfer model the ball is hit from: plays the profile's swing clips on a playable graph, holds the
    /// club in the hands, stands at the ball along the aim line and fires the shot the instant of impact.
    /// </summary>
    public sealed class GolferAvatar : MonoBehaviour
    {
        [Tooltip("The golfer's own set of clubs (ClubSet.Standard order); the one in use is shown in the hands.")]
        [SerializeField] private ClubModel[] clubModels = new ClubModel[0];
        [SerializeField] private GolferProfile profile;
        [SerializeField] private Animator animator;

        [Header("A shot from the launch monitor: join the swing this long before impact, blending in over the same time")]
        [SerializeField] private float joinBeforeImpact = 0.10f;

        [SerializeField] private ShotController controller;
        [SerializeField] private ClubSelection clubs;

        [Tooltip("Shots slower than this (m/s ball speed) that are not putts are played with the chip swing.")]
        [SerializeField] private float chipBelowBallSpeed = 28f;

        [Tooltip("Optional: while it is open the view is through the golfer's eyes, and the golfer is hidden.")]
        [SerializeField] private BagView bagView;

        private PlayableGraph _graph;
        private AnimationMixerPlayable _mixer;
        private AnimationClipPlayable _current;
        private AnimationClipPlayable _previous;
        private AnimationPlayableOutput _output;
        private Avatar _attachedAvatar;
        private float _blend = 1f;
        private float _blendSeconds;
        private Renderer[] _renderers = new Renderer[0];
        private bool _shown = true;
        private int _shownClub = -1;
        private double _placedHeading = double.NaN;

        private Transform _clubHolder;
        private Transform _trailHand;
        private UmaGolfGrip _umaGrip;
        private GolferShotKind _kind;
        private GolferSwing _swing;
        private State _state;
        private float _time;
        private float _lifeWait = 3.5f;
        private Vector3 _baseScale = Vector3.one;
        private System.Action _fireAtImpact;
        private Vector3 _placedBall = new Vector3(float.MaxValue, 0, 0);
        private float _breath;
        private float _playEnd = -1f;
        private int _lifeAct;
        private float _lifeAge;
        private int _lifeLooks;
        private float _lifeLook;
        private float _lifeWaggle;
        private bool _leftHanded;
        private Transform _neck, _head;
        private UmaNeckTwist _umaNeck;
        private Transform _jaw;
        private Quaternion _jawRest = Quaternion.identity;
        private GolferShotKind? _stanceFor;
        private int _clubFor = -1;
        private readonly Dictionary<GolferSwing, GolferSwing> _fitted = new Dictionary<GolferSwing, GolferSwing>();
        private readonly HashSet<GolferSwing> _gripCalibrated = new HashSet<GolferSwing>();
        private readonly Dictionary<GolferSwing, FootPlanter.Standing> _standing =
            new Dictionary<GolferSwing, FootPlanter.Standing>();

        /// <summary>Longest recorded tail after the finish that a full swing still plays out (seconds).</summary>
        private const float LetDownAtMost = 2.5f;

        /// <summary>Usable once the profile names a body and it is a humanoid.</summary>
        public bool IsUsable =>
            profile != null && profile.IsUsable && animator != null && animator.isHuman;

        /// <summary>True while a swing or reaction is playing.</summary>
        public bool IsSwinging => _state == State.Swinging;

        /// <summary>True when the golfer is on the mat: usable and shown (hidden while the bag is open, when
        /// not wanted, or while a shot is being replayed).</summary>
        public bool IsShown => _shown && IsUsable;

        /// <summary>True when the profile offers a chip swing; otherwise chips are played full.</summary>
        public bool HasChipSwing => IsUsable && profile.chip != null && profile.chip.IsUsable;

        /// <summary>True when the profile offers the missed shot reaction.</summary>
        public bool HasBadShotReaction => IsUsable && profile.HasBadShotReaction;

        /// <summary>How much the head turns past address to look down the line (0-1).</summary>
        public float LookDownTheLine { get; set; }

        /// <summary>Seconds of the takeaway played at address - the preshot routine showing the line on
        /// the real swing.</summary>
        public float Rehearsal { get; set; }

        /// <summary>Seconds from address to the top of the backswing; 0 without a swing.</summary>
        public float TakeawaySeconds =>
            _swing == null ? 0f : Mathf.Max(0f, _swing.times.top - _swing.times.address);

        /// <summary>The outfit-able body; null when the golfer uses the profile's body.</summary>
        UmaBody _uma;
        /// <summary>UMA builds seen, so a rebuild puts the club back in the fist.</summary>
        int _umaBuilds;
        /// <summary>Key of what the UMA body is dressed in, so a player change redresses it too.</summary>
        string _dressedKey;
        /// <summary>The outfit the body was last dressed for.</summary>
        LannoRex.Core.GolferOutfit _dressedOutfit;
        /// <summary>The hat worn on the current Animator's head; null bare-headed.</summary>
        GameObject _hat;
        /// <summary>The polo worn by the current body; null when none.</summary>
        GameObject _polo;
        /// <summary>Key of the outfit behind the hat - the hat follows player changes.</summary>
        string _hatKey;
        /// <summary>Material for the hat, made once from a club's material.</summary>
        Material _hatMaterial;
        /// <summary>An outfit the player tries on; worn instead of the player's own while set (null otherwise).</summary>
        public static LannoRex.Core.GolferOutfit Trying { get; set; }

        /// <summary>True while a body is built from the outfit-able character pack.</summary>
        public bool Dresses => _uma != null;

        /// <summary>The loaded wardrobe, or null when the golfer uses the profile's body.</summary>
        public GolferWardrobe Wardrobe => _uma != null ? profile.wardrobe : null;

        /// <summary>The wardrobe the profile names, whether or not a body is dressed from it.</summary>
        public GolferWardrobe ProfileWardrobe => profile != null ? profile.wardrobe : null;

        /// <summary>The player's outfit; a try-on outfit takes its place while set.</summary>
        LannoRex.Core.GolferOutfit ActiveOutfit()
        {
            if (Trying != null) return Trying;
            LannoRexApp app = controller != null ? controller.App : null;
            LannoRex.Core.GolferOutfit worn = (app != null && app.Settings != null) ? app.ActivePlayer.outfit : null;
            return worn ?? new LannoRex.Core.GolferOutfit();
        }

        /// <summary>Redresses the UMA golfer when what it wears changed - a trial, or the active player - and
        /// brings the finished body onto the rig as it becomes ready. Nothing is redressed mid-swing.</summary>
        void FollowOutfit()
        {
            if (_uma == null) return;
            _uma.KeepStill();
            // Builds counts finished builds. When it differs from the count seen last, a new body
            // has arrived and must be attached to the graph and dressed with the hat.
            if (!_uma.Building && _uma.Builds != _umaBuilds)
            {
                _umaBuilds = _uma.Builds;
                BodyBuilt();
            }
            // Redressing waits while a build is running or a swing is playing, so the body never
            // changes mid-swing.
            if (_uma.Building || _state == State.Swinging || !_uma.Started) return;
            LannoRex.Core.GolferOutfit outfit = ActiveOutfit();
            if (GolferHat.VisibleBodyKey(outfit) != _dressedKey) DressFor(outfit);
            else if (outfit.Key != _hatKey && animator != null) WearHat(outfit);
            else if (GolferHat.Outgrown(_hat, animator)) WearHat(outfit);
        }

        /// <summary>Redresses in place; a remodel rebuilds the body too (its build then puts the club back).</summary>
        void DressFor(LannoRex.Core.GolferOutfit outfit)
        {
            LannoRex.Core.GolferOutfit visible = GolferHat.VisibleOutfit(outfit);
            _dressedKey = visible.KeyWithoutHat;
            _dressedOutfit = outfit.Clone();
            if (_uma.TryRecolor(visible, true)) return;
            // The body is rebuilt: the club waits outside it until the new one arrives.
            _clubHolder.SetParent(transform, false);
            _clubHolder.gameObject.SetActive(false);
            _uma.Dress(visible);
        }

        /// <summary>Brings a built body onto the rig: the club back into the fist, the hat on, the renderers in.</summary>
        void BodyBuilt()
        {
            Animator body = _uma.Animator;
            if (body == null || body.avatar == null || !body.isHuman)
            {
                GolfLog.Warn("Golfer", "UMA built the golfer without a humanoid Animator; the golfer is left out.");
                return;
            }
            AttachBody(body);
            WearHat(_dressedOutfit ?? ActiveOutfit());
        }

        /// <summary>Puts on the outfit's hat and polo, replacing whatever was worn before.</summary>
        void WearHat(LannoRex.Core.GolferOutfit outfit)
        {
            _hatKey = outfit.Key;
            GolferHat.TakeOff(_hat);
            _hat = null;
            GolferPolo.TakeOff(_polo);
            _polo = null;
            if (animator == null) return;
            if (_hatMaterial == null)
            {
                Renderer club = null;
                foreach (ClubModel model in clubModels)
                {
                    club = model != null ? model.GetComponentInChildren<Renderer>(true) : null;
                    if (club != null) break;
                }
                _hatMaterial = GolferHat.NewMaterial(club != null ? club.sharedMaterial : null);
            }
            // The hat is seated on the unmirrored body.
            Vector3 trainedScale = animator.transform.localScale;
            animator.transform.localScale = _baseScale;
            _hat = GolferHat.Wear(animator, Wardrobe, outfit, _hatMaterial);
            animator.transform.localScale = trainedScale;
            _polo = GolferPolo.Wear(animator, Wardrobe, outfit);
            if (_hat != null || _polo != null) RefreshRenderers();
        }

        /// <summary>Dresses the clubs, and either builds an outfit-able body (parking the rig's own) or stands
        /// in the profile's body.</summary>
        private void Awake()
        {
            foreach (ClubModel model in clubModels) EquipmentLook.ApplyClub(model);

            if (GetComponent<CharacterLight>() == null) gameObject.AddComponent<CharacterLight>();
            if (profile != null && profile.IsUsable && profile.DressesFromWardrobe && animator != null)
            {
                _uma = UmaBody.Create(profile.wardrobe, transform);
                if (_uma != null)
                {
                    // The rig's own Animator is disabled and dropped. Until the UMA build
                    // finishes, animator is null and IsUsable stays false.
                    PutAway(animator);
                    animator = null;
                    return;
                }
            }
            StandInProfileBody();
        }

        /// <summary>Takes a body out of play, its script and renderers with it.</summary>
        static void PutAway(Animator body)
        {
            foreach (SkinnedMeshRenderer skinned in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                skinned.enabled = false;
            body.enabled = false;
        }

        /// <summary>Stands in the profile's body when its Avatar differs from the rig's. A shared Avatar needs
        /// no replacement at all.</summary>
        private void StandInProfileBody()
        {
            if (profile == null || profile.character == null || animator == null) return;
            Animator body = profile.character.GetComponentInChildren<Animator>(true);
            // When the profile's body shares the rig's Avatar, the clips already fit the rig, so
            // no replacement body is needed.
            if (body == null || body.avatar == null || body.avatar == animator.avatar) return;

            // Our own wrapper is put away, not deleted; the replacement body is placed under it.
            PutAway(animator);
            GameObject replacement = Instantiate(profile.character, animator.transform);
            replacement.name = profile.character.name;
            replacement.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            foreach (SkinnedMeshRenderer skinned in replacement.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                skinned.updateWhenOffscreen = true;
            animator = replacement.GetComponentInChildren<Animator>(true);
        }

        private void OnEnable()
        {
            if (controller != null)
            {
                controller.ShotStarted += HandleShotStarted;
                controller.BallReady += HandleBallReady;
            }
            if (clubs != null) clubs.Changed += HandleClubChanged;
        }

        private void OnDisable()
        {
            if (controller != null)
            {
                controller.ShotStarted -= HandleShotStarted;
                controller.BallReady -= HandleBallReady;
            }
            if (clubs != null) clubs.Changed -= HandleClubChanged;
        }

        private void Start()
        {
            // The golfer's clubs all live in one holder in the hands; only the one in use is shown.
            _clubHolder = new GameObject("Club In Hands").transform;
            _clubHolder.SetParent(transform, false);
            foreach (ClubModel model in clubModels)
            {
                if (model == null) continue;
                model.transform.SetParent(_clubHolder, false);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                model.gameObject.SetActive(false);
            }
            // A dressed body takes the club once it is built.
            if (_uma != null) { _clubHolder.gameObject.SetActive(false); return; }
            if (!IsUsable)
            {
                // Not usable (no body assigned, not a humanoid): hide it rather than stand a static model
                // on the mat.
                if (animator != null) _renderers = animator.GetComponentsInChildren<Renderer>(true);
                SetShown(false);
                return;
            }
            AttachBody(animator);
        }

        private void OnDestroy()
        {
            _uma?.Dispose();
            GolferHat.TakeOff(_hat);
            GolferPolo.TakeOff(_polo);
            if (_hatMaterial != null) Destroy(_hatMaterial);
            if (_graph.IsValid()) _graph.Destroy();
        }

        /// <summary>Binds the playable graph and every rig reference to one body - the profile's, or the UMA
        /// body once dressed - and takes up the address.</summary>
        private void AttachBody(Animator body)
        {
            animator = body;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // The graph drives the body; a body with its own controller must not run a second one.
            animator.runtimeAnimatorController = null;
            Vector3 scale = animator.transform.localScale;
            // Only X is taken as absolute, because mirroring for left-handers works by negating X.
            // _leftHanded is reset so FollowHandedness mirrors the new body again if needed.
            _baseScale = new Vector3(Mathf.Abs(scale.x), scale.y, scale.z);
            animator.transform.localScale = _baseScale;
            _leftHanded = false;
            if (!_graph.IsValid())
            {
                _graph = PlayableGraph.Create("Golfer");
                // In manual update mode the graph only advances when Update evaluates it. The clip
                // time is set by hand, so pausing at address, or skipping while hidden, also
                // freezes the pose.
                _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                _mixer = AnimationMixerPlayable.Create(_graph, 2);
                _output = AnimationPlayableOutput.Create(_graph, "Golfer", animator);
                _output.SetSourcePlayable(_mixer);
                _graph.Play();
            }
            else
            {
                _output.SetTarget(animator);
            }
            // A UMA body always recalibrates, even with the same Avatar, because each build can
            // give it different proportions.
            if (_attachedAvatar != animator.avatar || _uma != null)
            {
                // The calibrations are rig-specific, so a new body measures again.
                _fitted.Clear();
                _gripCalibrated.Clear();
            }
            _attachedAvatar = animator.avatar;
            _neck = animator.GetBoneTransform(HumanBodyBones.Neck);
            _head = animator.GetBoneTransform(HumanBodyBones.Head);
            _umaNeck = _uma != null ? new UmaNeckTwist(animator) : null;
            _jaw = RestOf(animator, HumanBodyBones.Jaw, out _jawRest);
            _clubHolder.SetParent(animator.GetBoneTransform(HumanBodyBones.LeftHand), false);
            _trailHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            // Only the UMA body needs its grip fitted.
            _umaGrip = _uma != null ? new UmaGolfGrip(animator, profile.wardrobe.gripPose, _uma.IsFemale) : null;
            _feet = new FootPlanter(animator);
            _standing.Clear();
            RefreshRenderers();
            // The far-off sentinel ball makes the next FollowAim treat the tee as moved and place
            // the golfer again.
            _placedBall = new Vector3(float.MaxValue, 0, 0);
            Address(0f);
        }

        /// <summary>The resting (bind) rotation the Avatar stores for a bone; null when the bone or its
        /// entry is missing.</summary>
        internal static Transform RestOf(Animator body, HumanBodyBones which, out Quaternion rest)
        {
            rest = Quaternion.identity;
            Transform bone = body.GetBoneTransform(which);
            if (bone == null || body.avatar == null) return null;
            foreach (SkeletonBone sb in body.avatar.humanDescription.skeleton)
                if (sb.name == bone.name) { rest = sb.rotation; return bone; }
            return null;
        }

        private void RefreshRenderers()
        {
            // Renderers under the club prefabs are not the golfer; the golfer's own renderers carry its
            // visibility.
            var renderers = new List<Renderer>();
            foreach (Renderer r in animator.GetComponentsInChildren<Renderer>(true))
                if (r.GetComponentInParent<ClubModel>() == null) renderers.Add(r);
            _renderers = renderers.ToArray();

            // Re-apply the current visibility to the new renderer list.
            bool visible = _shown;
            // _shown is flipped first so SetShown cannot take its early return; this way the
            // current visibility is pushed onto the new renderer list.
            _shown = !visible;
            SetShown(visible);
        }

        /// <summary>Begins the swing from address, firing at impact.</summary>
        public bool Swing(System.Action fire) => BeginSwing(fire, _swing != null ? _swing.times.address : 0f);

        /// <summary>Swings from address (or from the clip's start), firing at impact and playing the rest of
        /// the clip out.</summary>
        public bool SwingThrough(System.Action atImpact, bool fromTheStart = false)
        {
            if (!BeginSwing(atImpact, fromTheStart ? 0f : (_swing != null ? _swing.times.address : 0f))) return false;
            _playEnd = _swing.clip.length;
            return true;
        }

        /// <summary>Plays the profile's reaction to a missed shot.</summary>
        public bool PlayBadShotReaction()
        {
            if (!HasBadShotReaction || !isActiveAndEnabled || !_shown || _state == State.Swinging || !_graph.IsValid()) return false;
            _fireAtImpact = null;
            _state = State.Swinging;
            _playEnd = Mathf.Min(profile.badShotReaction.length, profile.badShotReactionLength);
            Play(profile.badShotReaction, 0f, blendSeconds: 0.35f);
            return true;
        }

        /// <summary>Takes up a fresh address, optionally for a given shot kind and club index, which then
        /// decide the stance and the club shown.</summary>
        public void AddressAgain(float blendSeconds, GolferShotKind? kind = null, int club = -1)
        {
            _stanceFor = kind;
            _clubFor = club;
            if (IsUsable && _graph.IsValid()) Address(blendSeconds);
        }

        private bool BeginSwing(System.Action fire, float from)
        {
            if (!IsUsable || !isActiveAndEnabled || !_shown || _state == State.Swinging || !_graph.IsValid()) return false;
            _fireAtImpact = fire;
            _state = State.Swinging;
            _playEnd = -1f;
            Play(_swing.clip, from, blendSeconds: 0.12f);
            return true;
        }

        /// <summary>A new ball is ready: the golfer addresses it.</summary>
        private void HandleBallReady()
        {
            if (IsUsable && _graph.IsValid()) Address(0.25f);
        }

        /// <summary>A different club came out of the bag: address again with the swing for it.</summary>
        private void HandleClubChanged(Club club)
        {
            if (IsUsable && _graph.IsValid() && _state != State.Swinging) Address(0.25f);
        }

        /// <summary>A shot from the launch monitor: the swing for its kind is joined shortly before impact.</summary>
        private void HandleShotStarted(LannoRex.Core.Shot shot, ShotResult result)
        {
            if (!IsUsable || !_graph.IsValid()) return;
            // A swing already past impact belongs to the shot just fired and plays to its end.
            if (_state == State.Swinging && _fireAtImpact == null && _time >= _swing.times.impact - 0.05f) return;
            _fireAtImpact = null;
            GolferShotKind kind = GolferShotKind.Full;
            if (shot != null)
            {
                if (shot.Kind == ShotKind.Putt) kind = GolferShotKind.Putt;
                else if (shot.Ball.SpeedMps < chipBelowBallSpeed) kind = GolferShotKind.Chip;
            }
            _stanceFor = null;
            _clubFor = -1;
            _kind = kind;
            UseSwing(SwingFor(kind, ClubInHand));
            _state = State.Swinging;
            _playEnd = -1f;
            // The swing is joined joinBeforeImpact seconds before impact, but never earlier than
            // the top. With impact at 1.9s, top at 1.6s and the default 0.10, play starts at 1.8s
            // and blends in over the same 0.10s, so the blend ends at impact.
            Play(_swing.clip, Mathf.Max(_swing.times.top, _swing.times.impact - joinBeforeImpact), joinBeforeImpact);
        }

        private void Update()
        {
            FollowOutfit();
            if (!IsUsable || !_graph.IsValid()) return;
            // Hidden while the bag is open, when the settings do not want the golfer, or during a replay.
            bool shown = (bagView == null || !bagView.IsOpen) && WantedBySettings() && !(controller != null && controller.IsReplaying);
            SetShown(shown);
            if (!shown) return; // nothing on screen: no address, no swing, no blend
            FollowHandedness();
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (_state != State.Swinging) _breath += dt;

            if (_state == State.Address)
            {
                LiveAtAddress(dt);
                // At address the clip is held at a fixed time rather than advanced: address plus
                // rehearsal and waggle, clamped to the takeaway. For example, with address 0.8s,
                // top 1.6s and a rehearsal of 1.0s, the pose sits at 1.6s.
                _time = _swing.times.address
                    + Mathf.Clamp(Rehearsal + _lifeWaggle, 0f, Mathf.Max(0f, _swing.times.top - _swing.times.address));
                FollowAim();
            }
            else if (_state == State.Swinging)
            {
                RestAtAddress();
                _time += dt;
                if (_fireAtImpact != null && _time >= _swing.times.impact)
                {
                    // The action is cleared before it is called, so an exception or a re-entrant
                    // call from the action can never fire the same shot twice.
                    System.Action fire = _fireAtImpact;
                    _fireAtImpact = null;
                    fire();
                }
                // A non-negative _playEnd comes from SwingThrough or the reaction and plays the
                // clip to that point. Otherwise the end depends on the shot kind.
                float end = _playEnd >= 0f ? _playEnd : EndOfSwing();
                if (_time >= end)
                {
                    _time = end;
                    _state = State.Finished;
                }
            }

            if (_blend < 1f)
            {
                _blend = _blendSeconds > 0.0001f ? Mathf.Min(1f, _blend + dt / _blendSeconds) : 1f;
            }
            _mixer.SetInputWeight(0, _blend);
            _mixer.SetInputWeight(1, 1f - _blend);
            if (_current.IsValid()) _current.SetTime(_time);
            _graph.Evaluate(0f);

            PlantFeet(dt);
            HoldClub();
        }

        // ---- Feet on the ground ----

        private FootPlanter _feet;
        private FootPlanter.GroundAt _groundUnder;
        private IGround _ground;
        private FootPlanter.Standing _stands;
        private float _lean;

        /// <summary>Most lean toward the ball (degrees).</summary>
        private const float MostLean = 10f;
        /// <summary>How fast the lean may change (degrees per second).</summary>
        private const float LeanPerSecond = 30f;

        /// <summary>Plants the feet on the ground and leans the body toward the ball's height.</summary>
        private void PlantFeet(float dt)
        {
            IPlayArea area = controller != null ? controller.PlayArea : null;
            _ground = area != null ? area.Ground : null;
            if (_feet == null || !_feet.IsUsable || _ground == null) return;
            // The method-group delegate is made only once, so the per-frame planting does not
            // allocate a new one each frame.
            _groundUnder ??= GroundUnder;
            _feet.Plant(_groundUnder, 1f);

            // Lean: the spine is tilted toward the ball, capped and eased in so the address never whips.
            Transform spine = animator.GetBoneTransform(HumanBodyBones.Spine);
            // The lean needs a placed ball; the sentinel X value means no ball has been placed
            // yet.
            if (spine == null || _placedBall.x == float.MaxValue) return;
            Transform sRoot = animator.transform;
            // Dividing by the root's scale keeps the foot drop in the root's units. The 1e-4 floor
            // avoids dividing by zero on a collapsed scale.
            float rootScale = Mathf.Max(1e-4f, Mathf.Abs(sRoot.lossyScale.y));
            GroundSample under = _ground.Sample(_placedBall.x, _placedBall.z);
            Vector3 target = sRoot.InverseTransformPoint(new Vector3(_placedBall.x, (float)under.Height, _placedBall.z));
            Vector3 feetMiddle = sRoot.InverseTransformPoint(spine.position);
            Vector3 sideways = Vector3.ProjectOnPlane(target - feetMiddle, Vector3.up);
            // Within 0.2m sideways the angle is too unstable, so no lean is wanted. Beyond that,
            // the angle of the ball's height over its horizontal distance is clamped to plus or
            // minus MostLean.
            float wanted = sideways.magnitude > 0.2f
                ? Mathf.Clamp(Mathf.Atan2(target.y + _feet.Dropped / rootScale, sideways.magnitude) * Mathf.Rad2Deg, -MostLean, MostLean)
                : 0f;
            _lean = Mathf.MoveTowards(_lean, wanted, LeanPerSecond * dt);
            if (Mathf.Abs(_lean) < 0.05f || sideways.sqrMagnitude < 1e-6f) return;

            Quaternion swayLocal = Quaternion.AngleAxis(_lean, Vector3.Cross(sideways.normalized, Vector3.up));
            // The sway is applied in the root frame and then converted back into the spine's
            // parent space, so the tilt is around a world-level axis whatever the parent chain's
            // pose.
            spine.localRotation = Quaternion.Inverse(RotationInRoot(spine.parent)) * (swayLocal * RotationInRoot(spine));
        }

        private bool GroundUnder(Vector3 world, out float height, out Vector3 normal)
        {
            GroundSample sample = _ground.Sample(world.x, world.z);
            height = (float)sample.Height; normal = sample.Normal.ToUnity(); return true;
        }

        /// <summary>The swing's stance, sampled from its clip at address and kept - one sample per swing.</summary>
        private FootPlanter.Standing StandingFor(GolferSwing swing)
        {
            if (_standing.TryGetValue(swing, out FootPlanter.Standing stand)) return stand;
            using (var sampler = new ClipSampler(animator))
            {
                sampler.Sample(swing.clip, swing.times.address);
                stand = _feet.Read();
            }
            _standing[swing] = stand;
            return stand;
        }

        /// <summary>A waiting golfer now and then looks down the line and back, and every few looks (never
        /// on a putt) waggles the club with a few pendulum passes. A swing, a rehearsal, a blend or a
        /// set-up for a given shot breaks the life off.</summary>
        private void LiveAtAddress(float dt)
        {
            if (_stanceFor.HasValue || _clubFor >= 0 || LookDownTheLine > 0f || Rehearsal > 0f || _blend < 1f)
            {
                RestAtAddress();
                return;
            }
            if (_lifeAct == 0)
            {
                _lifeWait -= dt;
                if (_lifeWait > 0f) return;
                // A waggle replaces every third look: after two plain looks the count is even and
                // non-zero. Putts only ever look.
                bool offer = _kind != GolferShotKind.Putt && _lifeLooks > 0 && _lifeLooks % 2 == 0;
                _lifeAct = offer ? 2 : 1;
                _lifeAge = 0f;
                _lifeLooks = offer ? 0 : _lifeLooks + 1; // a waggle resets the count
            }

            _lifeAge += dt;
            if (_lifeAct == 1)
            {
                float phase;
                if (_lifeAge < 0.5f) phase = _lifeAge / 0.5f;                // in
                else if (_lifeAge < 1.4f) phase = 1f;                        // hold
                else phase = 1f - (_lifeAge - 0.5f - 0.9f) / 0.45f;          // back
                _lifeLook = 0.85f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(phase));
                if (_lifeAge >= 1.85f)
                    EndLife(Random.Range(6f, 11f));
            }
            else
            {
                // Pendulum passes of 0.55s each.
                float phase = Mathf.Sin(Mathf.PI * Mathf.Repeat(_lifeAge, 0.55f) / 0.55f);
                _lifeWaggle = 0.14f * phase * phase;
                if (_lifeAge >= 1.1f)
                    EndLife(Random.Range(2.5f, 4.5f));
            }
        }

        private void EndLife(float wait)
        {
            _lifeAct = 0; _lifeLook = 0f; _lifeWaggle = 0f; _lifeWait = wait;
        }

        /// <summary>Anything that leaves (or blocks) the address drops the life the golfer was playing.</summary>
        private void RestAtAddress()
        {
            if (_lifeAct != 0 || _lifeLook > 0f || _lifeWaggle > 0f) EndLife(Random.Range(3f, 6f));
        }

        /// <summary>When a swing ends: a putt as long after impact as the stroke took before it, other shots
        /// at the finish - except a full swing whose recorded tail is short enough to play out whole.</summary>
        float EndOfSwing()
        {
            SwingKeyTimes k = _swing.times;
            // A putt's follow-through mirrors the backswing. With top at 1.0s and impact at 1.6s,
            // it ends at 2.2s, or at the finish if that comes sooner.
            if (_kind == GolferShotKind.Putt) return Mathf.Min(k.finish, k.impact + (k.impact - k.top));
            float clip = _swing.clip.length;
            // Other swings end at least 0.3s after impact and never past the clip. A full swing
            // whose remaining tail is between 0.25s and LetDownAtMost plays the whole clip out
            // instead.
            float end = Mathf.Min(clip, Mathf.Max(k.finish, k.impact + 0.3f));
            float tail = clip - end;
            if (_kind == GolferShotKind.Full && tail > 0.25f && tail <= LetDownAtMost) return clip;
            return end;
        }

        /// <summary>Holds the club in the lead hand; toward the top the trail hand's hold is blended in. A
        /// calibrated UMA grip places the club itself.</summary>
        private void HoldClub()
        {
            if (_clubHolder == null || _swing == null || _clubHolder.parent == null) return;
            Quaternion rotationLocal = _swing.clubRotationInHand * Quaternion.Euler(_swing.clubTrimEuler);
            // The trail hand's share of the club is the profile's weight at the top, scaled by the
            // timing curve at the current clip time.
            float both = _trailHand != null ? _swing.trailHandAtTop * SwingTiming.TrailHandWeight(_swing.times, _time) : 0f;
            // The UMA grip is used only for a calibrated swing whose clip is the one currently
            // playing. During a blend from another clip, the recorded hold is used.
            if (_umaGrip != null && _umaGrip.IsUsable && _gripCalibrated.Contains(_swing)
                && _current.IsValid() && _current.GetAnimationClip() == _swing.clip)
                _umaGrip.Apply(_clubHolder, _swing, both);
            else
            {
                // An uncalibrated or inactive UMA grip falls back to the recorded hold.
                if (_umaGrip != null) _clubHolder.localPosition = _swing.clubPositionInHand;
                if (both <= 0.001f) { _clubHolder.localRotation = rotationLocal; return; }
                // The rotation of the club as held by the trail hand, expressed in the lead hand's
                // space, so the two holds can be slerped together.
                Matrix4x4 fingersMatrix = _clubHolder.parent.worldToLocalMatrix * _trailHand.localToWorldMatrix
                    * Matrix4x4.Rotate(_swing.clubRotationInTrailHand);
                _clubHolder.localRotation = Quaternion.Slerp(rotationLocal, fingersMatrix.rotation * Quaternion.Euler(_swing.clubTrimEuler), both);
            }
        }

        /// <summary>Out of the swing the breath lifts the chest, and at address the head turns down the line.</summary>
        private void LateUpdate()
        {
            // Played animations write the jaw's rotation; put it back to the bind pose.
            if (_jaw != null && _shown && _graph.IsValid()) _jaw.localRotation = _jawRest;
            if (!_shown || animator == null || !_graph.IsValid()) return;
            if (_state != State.Swinging)
            {
                Transform chest = animator.GetBoneTransform(HumanBodyBones.Chest)
                    ?? animator.GetBoneTransform(HumanBodyBones.Spine);
                if (chest != null)
                    chest.localRotation *= Quaternion.Euler(
                        0.5f * Mathf.Sin(_breath * 1.6f), 0.3f * Mathf.Sin(_breath * 0.9f), 0f);
                if (_state == State.Address) TurnHead(Mathf.Clamp01(Mathf.Max(LookDownTheLine, _lifeLook)));
            }
            _umaNeck?.Apply();
        }

        /// <summary>Turns the neck and head about the head's own axis from looking at the ball toward the
        /// target, by the given share of the angle.</summary>
        private void TurnHead(float look)
        {
            // The turn needs the head to be a direct child of the neck, since it rotates about the
            // head's local offset from the neck.
            if (look <= 0.001f || _neck == null || _head == null || _head.parent != _neck) return;
            Vector3 toBall = animator.transform.InverseTransformPoint(_head.position);
            Quaternion fromNeck = Quaternion.Inverse(RotationInRoot(_neck));
            Vector3 headAxis = _head.localPosition.normalized;
            Vector3 lookPose = Vector3.ProjectOnPlane(fromNeck * (_swing.ballInRoot - toBall), headAxis);
            Vector3 lookBall = Vector3.ProjectOnPlane(fromNeck * _swing.targetInRoot, headAxis);
            if (lookPose.sqrMagnitude < 1e-6f || lookBall.sqrMagnitude < 1e-6f) return;
            float roll = Vector3.SignedAngle(lookPose, lookBall, headAxis) * look;
            _neck.localRotation *= Quaternion.AngleAxis(0.40f * roll, headAxis);
            // The neck takes 40% of the roll and the head 45%. The head's axis is taken into the
            // head's own local frame after its rotation.
            _head.localRotation *= Quaternion.AngleAxis(0.45f * roll, Quaternion.Inverse(_head.localRotation) * headAxis);
        }

        /// <summary>The rotation a bone has within the golfer's root frame.</summary>
        private Quaternion RotationInRoot(Transform bone)
        {
            Quaternion rotation = Quaternion.identity;
            for (Transform b = bone; b != null && b != animator.transform; b = b.parent)
                rotation = b.localRotation * rotation;
            return rotation;
        }

        /// <summary>Left-handed players get a mirrored golfer: the body's X scale is negated and the address
        /// is placed again.</summary>
        private void FollowHandedness()
        {
            LannoRexApp app = controller != null ? controller.App : null;
            bool leftNow = app != null && app.ActivePlayer.handedness == Handedness.Left;
            if (leftNow == _leftHanded) return;
            _leftHanded = leftNow;
            animator.transform.localScale = new Vector3(leftNow ? -_baseScale.x : _baseScale.x, _baseScale.y, _baseScale.z);
            // NaN never equals any heading, so FollowAim places the golfer again.
            _placedHeading = double.NaN; // re-seat the address this frame
            if (_state == State.Address) FollowAim();
        }

        /// <summary>A root-frame offset under the current handedness: mirrored in X for left-handers.</summary>
        private Vector3 Handed(Vector3 inRoot) => _leftHanded ? new Vector3(-inRoot.x, inRoot.y, inRoot.z) : inRoot;

        /// <summary>Takes up the address with the swing for the club in the hand (a putt for the putter, a
        /// chip for a wedge close to the target).</summary>
        /// <param name="blendSeconds">When positive, the golfer blends and walks to the new address over
        /// this time instead of appearing there.</param>
        private void Address(float blendSeconds = 0.25f)
        {
            GolferShotKind kind = GolferShotKind.Full;
            // A set-up's own shot kind overrides the club-based choice.
            if (_stanceFor is GolferShotKind pair) kind = pair; // this set-up's own shot decides the stance
            else if (clubs != null)
            {
                Club club = clubs.Current;
                if (club.IsPutter) kind = GolferShotKind.Putt;
                else if (club.Category == ClubCategory.Wedge && IsShortShot()) kind = GolferShotKind.Chip;
            }
            _kind = kind;
            UseSwing(SwingFor(kind, ClubInHand));
            _state = State.Address;
            _fireAtImpact = null;
            _playEnd = -1f;
            Play(_swing.clip, _swing.times.address, blendSeconds);
            // The walk starts from the current transform. FollowAim cancels it when the tee moved,
            // because a new ball has no walk to it.
            _moving = blendSeconds > 0.001f;
            _moveFromPosition = animator.transform.position;
            _moveFromRotation = animator.transform.rotation;
            _placedHeading = double.NaN;
            FollowAim();
        }

        /// <summary>The swing for a shot on the given club. On a dressed UMA body it is a copy calibrated to
        /// that body (and its grip refitted), cached per swing; a failed calibration keeps the profile's
        /// measurement.</summary>
        GolferSwing SwingFor(GolferShotKind kind, ClubCategory? club)
        {
            GolferSwing measured = profile.SwingFor(kind, club);
            if (_uma == null || measured == null || !measured.IsUsable) return measured;
            if (_fitted.TryGetValue(measured, out GolferSwing fitted)) return fitted;
            // Only the trim is copied; the calibration fills in the rest, measured on this body.
            fitted = new GolferSwing { clubTrimEuler = measured.clubTrimEuler };
            if (GolferCalibration.Calibrate(animator, measured.clip, fitted, out string note))
            {
                // The grip is refitted after the club calibration.
                if (_umaGrip != null)
                {
                    if (UmaGripCalibration.Refit(animator, fitted, _umaGrip)) _gripCalibrated.Add(fitted);
                    else GolfLog.Warn("Golfer", "UMA grip could not refit the club and ball calibration; " +
                        "the recorded hand hold is used for this swing.");
                }
                GolfLog.Info("Golfer", (kind == GolferShotKind.Full && club.HasValue ? club + " " : "") + kind + " swing measured on the dressed golfer: " + note);
            }
            else
            {
                GolfLog.Warn("Golfer", kind + " swing could not be measured on the dressed golfer (" + note + "); the setup's measurement is used.");
                fitted = measured;
            }
            // The result is cached under the profile's swing even when calibration fails, so a
            // failed measurement is not retried on every address.
            _fitted[measured] = fitted;
            return fitted;
        }

        /// <summary>The category the swing is prepared for: a set-up can name the club by index; anything
        /// out of range falls back to the selected club.</summary>
        LannoRex.Core.ClubCategory? ClubInHand
        {
            get
            {
                if (_clubFor >= 0 && _clubFor < LannoRex.Core.ClubSet.Standard.Count) return LannoRex.Core.ClubSet.Standard[_clubFor].Category;
                return clubs != null && clubs.Current != null ? clubs.Current.Category : (LannoRex.Core.ClubCategory?)null;
            }
        }

        private bool IsShortShot()
        {
            IPlayArea area = controller != null ? controller.PlayArea : null;
            if (area == null || !area.TargetPosition.HasValue) return false;
            // A shot counts as short under 45 units of horizontal distance from the start to the
            // target; without a target it is never short.
            return (area.TargetPosition.Value - area.GetShotSetup().StartPosition).HorizontalMagnitude < 45.0;
        }

        /// <summary>Switches to a swing: its stance, the club in the hands and the club's hold.</summary>
        private void UseSwing(GolferSwing swing)
        {
            _swing = swing;
            _stands = default;
            if (_feet != null && _feet.IsUsable && swing != null && swing.IsUsable)
            {
                _stands = StandingFor(swing);
                _feet.Stand(_stands);
            }
            // The set-up's own club wins over the selected one.
            int index = clubs != null ? clubs.CurrentIndex : 0;
            // A set-up's club index shows that model only if the index is in range and the model
            // exists; otherwise the selected club is shown.
            if (_clubFor >= 0 && _clubFor < clubModels.Length && clubModels[_clubFor] != null) index = _clubFor;
            if (_clubHolder == null) return;
            // The holder cancels the hand's scale, so the club keeps its own size on any body.
            float parentScale = _clubHolder.parent != null ? Mathf.Abs(_clubHolder.parent.lossyScale.x) : 1f;
            // Dividing by the hand's world X scale, floored at 1e-5, keeps the club at its own
            // size on any body.
            _clubHolder.localScale = Vector3.one / Mathf.Max(1e-5f, parentScale);
            // The hold the swing was recorded with.
            _clubHolder.localPosition = swing.clubPositionInHand;
            _clubHolder.localRotation = swing.clubRotationInHand * Quaternion.Euler(swing.clubTrimEuler);
            if (index != _shownClub)
            {
                if (_shownClub >= 0 && _shownClub < clubModels.Length && clubModels[_shownClub] != null)
                    clubModels[_shownClub].gameObject.SetActive(false);
                _shownClub = index;
            }
            if (index >= 0 && index < clubModels.Length && clubModels[index] != null)
            {
                clubModels[index].gameObject.SetActive(true);
                clubModels[index].SetLength(swing.clubLength);
            }
        }

        private void Play(AnimationClip clip, float time, float blendSeconds)
        {
            // The mixer keeps only two inputs: the older clip is destroyed, the current one moves
            // to input 1 and the new clip fades in on input 0.
            if (_previous.IsValid())
            {
                _mixer.DisconnectInput(1);
                _previous.Destroy();
            }
            if (_current.IsValid())
            {
                _mixer.DisconnectInput(0);
                _previous = _current;
                _mixer.ConnectInput(1, _previous, 0);
                _blend = 0f;
                _blendSeconds = blendSeconds;
            }
            else
            {
                // With nothing playing yet the new clip starts at full weight, with no blend from
                // the empty pose.
                _blend = 1f;
            }
            _current = AnimationClipPlayable.Create(_graph, clip);
            _current.SetApplyFootIK(false);
            _mixer.ConnectInput(0, _current, 0);
            _time = time;
            _current.SetTime(time);
        }

        // ---- Placement: the golfer stands at the ball, facing along the aim ----

        private Vector3 _placedPosition;
        private Quaternion _placedRotation = Quaternion.identity;
        private bool _moving;
        private Quaternion _moveFromRotation = Quaternion.identity;
        private Vector3 _moveFromPosition;

        // The set-up owns the stance and the ball position. The mouse changes those, never the swing.
        private void FollowAim()
        {
            IPlayArea area = controller != null ? controller.PlayArea : null;
            if (area == null) return;
            ShotSetup setup = area.GetShotSetup();
            Vector3 ball = setup.StartPosition.ToUnity();
            bool teeMoved = (ball - _placedBall).sqrMagnitude >= 0.0001f;
            // Placement is recomputed only when the aim or the ball changes, so the ground is not
            // sampled again every frame.
            if (!setup.AimHeadingRad.Equals(_placedHeading) || teeMoved)
            {
                if (teeMoved) _moving = false; // a new ball: no walk to it
                _placedHeading = setup.AimHeadingRad;
                _placedBall = ball;
                Vector3 direction = LaunchVectors.HeadingToDirection(setup.AimHeadingRad).ToUnity();
                // The swing's target direction in the root frame, or Vector3.left when none was
                // recorded, is turned onto the aim heading about the up axis.
                Vector3 ballInRoot = Handed(_swing.targetInRoot.sqrMagnitude > 1e-6f ? _swing.targetInRoot : Vector3.left);
                _placedRotation = Quaternion.AngleAxis(Vector3.SignedAngle(ballInRoot, direction, Vector3.up), Vector3.up);
                // The swing's ball offset is put on the ball; the height is the ground under the stance.
                _placedPosition = ball - _placedRotation * Handed(_swing.ballInRoot);
                Vector3 standing = _placedPosition + _placedRotation * Handed(new Vector3(_stands.middle.x, 0f, _stands.middle.z));
                // The height is taken from the ground under the middle of the stance, not under
                // the ball, so the feet stand on the slope they actually occupy.
                _placedPosition.y = (float)area.Ground.Sample(standing.x, standing.z).Height;
            }
            if (_moving && _blend < 1f)
            {
                // The golfer walks to the new address over the blend.
                animator.transform.SetPositionAndRotation(
                    Vector3.Lerp(_moveFromPosition, _placedPosition, _blend),
                    Quaternion.Lerp(_moveFromRotation, _placedRotation, _blend));
            }
            else
            {
                _moving = false;
                animator.transform.SetPositionAndRotation(_placedPosition, _placedRotation);
            }
        }

        /// <summary>Whether the golfer is wanted on the mat: the options choice, or an outfit being tried on
        /// a dressed body. Without settings he is shown.</summary>
        bool WantedBySettings() =>
            controller == null || controller.App == null || controller.App.Settings == null ||
            controller.App.Settings.golferEnabled || (Trying != null && _uma != null);

        private void SetShown(bool shown)
        {
            if (shown == _shown) return;
            _shown = shown;
            foreach (Renderer renderer in _renderers)
                if (renderer != null) renderer.enabled = shown;
            // The club holder's active state follows visibility, so a hidden golfer leaves no club
            // floating in the air.
            if (_clubHolder != null) _clubHolder.gameObject.SetActive(shown); // the club follows the golfer
        }

        private enum State
        {
            Address,
            Swinging,
            Finished
        }
    }
}
