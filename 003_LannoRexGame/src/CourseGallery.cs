using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LannoRex.Game
{
    /// <summary>
    /// People watching the course: a gallery gathered at a few vantage points by the tee
    /// and the green, which turn with the ball and applaud when the crowd reacts. Only
    /// with UMA installed. The models are dressed at random from the avatar's wardrobe and
    /// play its spectator takes. The ropes are lofted cords between painted stakes.
    /// </summary>
    public sealed class CourseGallery : MonoBehaviour
    {
        /// <summary>
        /// Gallery sizes per stand group; an event hole uses the larger pair, chosen in Place.
        /// </summary>
        public const int AtTheTee = 4;
        public const int AtTheGreen = 12;
        public const int AtTheTeeForAnEvent = 8;
        public const int AtTheGreenForAnEvent = 20;
        /// <summary>
        /// Beyond this distance from the camera a figure's renderers are switched off.
        /// </summary>
        public const float FarAway = 300f;
        public const float AtTheCameraMeters = 2.5f;

        // Whether the camera stands within a figure's footprint, measured on the ground only.
        public static bool AtTheCamera(Vector3 away)
        {
            // 6.25 is AtTheCameraMeters squared (2.5 × 2.5), so the test is a 2.5 m ground radius.
            // Height is ignored, so a camera above a figure still counts.
            return away.x * away.x + away.z * away.z < 6.25f;
        }

        /// <summary>
        /// _people and _stands are paired by index: person i stands at stand i. People past the end
        /// of _stands are kept but hidden; see Place.
        /// </summary>
        private readonly List<Spectator> _people = new List<Spectator>();
        private readonly List<GalleryStands.Stand> _stands = new List<GalleryStands.Stand>();
        // Scene-wide, so Crowds can ask every gallery.
        private static readonly List<CourseGallery> s_galleries = new List<CourseGallery>();
        private GameObject _ropes;
        private Material _ropeMaterial;
        private Material _stakeMaterial;
        private CoursePlayer _player;
        private LannoRexApp _app;
        private GolferAvatar _golfer;
        private ShotController _shots;
        private System.Random _random;
        private bool _placeWanted;
        private FootPlanter.GroundAt _groundUnder;
        /// <summary>
        /// Runs after the player's own setup, so the layout may already exist; _placeWanted is then
        /// set to place on the first Update.
        /// </summary>
        void Start()
        {
            _player = GetComponent<CoursePlayer>();
            if (_player == null) { enabled = false; return; }
            _player.HoleBuilt += OnHoleBuilt;
            _player.TeesMoved += OnHoleBuilt;
            // A static event; it must be unsubscribed in OnDestroy or the handler would outlive
            // this component.
            GameAudio.GalleryReacted += OnGalleryReacted;
            // Our own stream of numbers, seeded from the course's name, so a course
            // gathers the same gallery every time it is played.
            _random = new System.Random(_player.Course != null && _player.Course.name != null
                ? _player.Course.name.GetHashCode() : 7);
            _placeWanted = _player.Layout != null;
        }

        void OnDestroy()
        {
            if (_player != null)
            {
                _player.HoleBuilt -= OnHoleBuilt;
                _player.TeesMoved -= OnHoleBuilt;
            }
            GameAudio.GalleryReacted -= OnGalleryReacted;
            // Frees every figure and the rope mesh before the materials they use are destroyed.
            LetGo();
            if (_ropeMaterial != null) Destroy(_ropeMaterial);
            if (_stakeMaterial != null) Destroy(_stakeMaterial);
        }

        void OnHoleBuilt()
        {
            _placeWanted = true;
        }

        /// <summary>
        /// Registered only while enabled, so a disabled gallery never blocks other placement
        /// through Crowds.
        /// </summary>
        void OnEnable() { s_galleries.Add(this); }
        void OnDisable() { s_galleries.Remove(this); }

        // Whether any gallery's stand, or any event dressing, lies within the given
        // distance of a point.
        public static bool Crowds(Vector3 point, float meters)
        {
            // Squared distances are compared, so no square root is taken. An empty registry gives
            // false.
            foreach (CourseGallery gallery in s_galleries)
            {
                foreach (GalleryStands.Stand stand in gallery._stands)
                {
                    float x = stand.position.x - point.x;
                    // Stands are kept as ground points in a Vector2, whose y holds the world z.
                    float z = stand.position.y - point.z;
                    if (x * x + z * z < meters * meters) return true;
                }
                if (gallery.OnTheEventsDressing(point, meters)) return true;
            }
            return false;
        }

        // The event dressing's placement, asked in coordinates local to the hole's terrain.
        private bool OnTheEventsDressing(Vector3 point, float meters)
        {
            BuiltHole hole = _player != null ? _player.Built : null;
            EventDressing.Placement placement = hole != null ? hole.Event : null;
            if (placement == null || hole.Terrain == null) return false;
            Vector3 origin = hole.Terrain.transform.position;
            // The point is shifted into the terrain's frame, because the placement works in
            // terrain-local ground coordinates.
            return placement.Blocks(new Vector2(point.x - origin.x, point.z - origin.z), meters);
        }

        // On applause or a cheer, the people of the reacting group applaud, each a
        // little later and for a little longer than the last.
        private void OnGalleryReacted(CrowdReaction reaction, float after, GalleryGroup group)
        {
            // Any other reaction leaves the gallery still.
            if (reaction != CrowdReaction.Applause && reaction != CrowdReaction.Cheer) return;
            // Bounded by both lists, because figures are built a few per frame and can lag behind
            // the stands.
            for (int i = 0; i < _people.Count && i < _stands.Count; i++)
                if (GolfSounds.Joins(group, _stands[i].atGreen))
                    _people[i].Posture?.Applaud(after + Random.value * 0.45f,
                        (reaction == CrowdReaction.Cheer ? 4.5f : 3f) + Random.value * 1.5f);
        }

        private GolferWardrobe Wardrobe()
        {
            // The avatar is looked up only until one is found; the result is cached after that.
            if (_golfer == null)
                _golfer = FindFirstObjectByType<GolferAvatar>();
            GolferWardrobe wardrobe = _golfer != null ? _golfer.ProfileWardrobe : null;
            // Only a usable wardrobe that has spectator idles.
            if (wardrobe == null || !wardrobe.IsUsable
                || wardrobe.spectatorIdles == null || wardrobe.spectatorIdles.Length == 0) return null;
            return wardrobe;
        }

        /// <summary>
        /// The gallery is off in drills and short-game practice, when settings turn it off, or
        /// without UMA. When no app or settings exist, it defaults to on.
        /// </summary>
        private bool Wanted()
        {
            if (_app == null) _app = FindFirstObjectByType<LannoRexApp>();
            return (_app == null || _app.Settings == null || _app.Settings.gallery)
                && _player.Drill == null && _player.ShortGame == null
                && UmaBody.Installed
                && Wardrobe() != null;
        }

        void Update()
        {
            // Everything is released when the gallery turns unwanted. LetGo also flags a new
            // placement, so the gallery comes back when it is wanted again.
            if (!Wanted()) { if (_people.Count > 0) LetGo(); return; }
            // Placing waits until a layout exists; the flag keeps the request pending until then.
            if (_placeWanted && _player.Layout != null)
            {
                _placeWanted = false;
                Place();
            }
            // Two people a frame until all are here, rather than the whole gallery at once.
            if (_people.Count < _stands.Count)
                for (int i = 0; i < 2 && _people.Count < _stands.Count; i++)
                {
                    Spectator fresh = Make();
                    // A null body means UMA could not make one; the loop tries again next frame.
                    if (fresh == null) break;
                    _people.Add(fresh);
                    // After Add, Count - 1 is the new person's index, which is also the index of
                    // their stand.
                    Stand(fresh, _stands[_people.Count - 1]);
                }

            Camera camera = Camera.main;
            float passed = Time.deltaTime;
            for (int i = 0; i < _people.Count; i++)
            {
                Spectator person = _people[i];
                if (person.Body == null || person.Body.Root == null) continue;
                person.Idle?.Update(passed);
                if (person.Renderers != null)
                {
                    Vector3 away = person.Body.Root.transform.position
                        - (camera != null ? camera.transform.position : Vector3.zero);
                    // Hidden when far off, or when the camera stands inside the figure.
                    bool show = camera == null || (away.sqrMagnitude < FarAway * FarAway
                        && !AtTheCamera(away));
                    // Renderers are touched only when visibility changes, not every frame.
                    if (show != person.Shown)
                    {
                        person.Shown = show;
                        foreach (Renderer renderer in person.Renderers)
                            if (renderer != null) renderer.enabled = show;
                    }
                }
                // Called every frame, before the build checks below.
                person.Body.KeepStill();
                if (person.Body.Started)
                {
                    // The atlas scale is set once, after the body has started and before its first
                    // dress, so the first build already uses it.
                    if (!person.Scaled) { HalfSizeAtlas(person.Body); person.Scaled = true; }
                    if (!person.Dressed)
                    {
                        person.Body.Dress(person.Outfit, person.Shape);
                        person.Dressed = true;
                    }
                    else if (!person.Body.Building && person.Body.Builds != person.Builds)
                    {
                        person.Builds = person.Body.Builds;
                        Built(person);
                    }
                    // A hat the rebuilt model has outgrown is put on again.
                    else if (!person.Body.Building && GolferHat.Outgrown(person.Hat, person.Body.Animator))
                        Built(person);
                }
            }
        }

        void LateUpdate()
        {
            // Nothing runs until someone is standing.
            if (_people.Count == 0) return;
            if (_shots == null) _shots = FindFirstObjectByType<ShotController>();
            BallPlayback ball = _shots != null ? _shots.Ball : null;
            bool flying = ball != null && ball.IsPlaying;
            Vector3 ballAt = flying ? ball.Center : Vector3.zero;
            float passed = Time.deltaTime;
            // The method group is cached in a field, so no new delegate is allocated each frame.
            if (_groundUnder == null) _groundUnder = GroundUnder;

            foreach (Spectator person in _people)
            {
                // Hidden or inactive figures skip feet, posture and gaze entirely.
                if (person.Body == null || person.Body.Root == null
                    || !person.Body.Root.activeInHierarchy || !person.Shown) continue;
                // Feet are planted after the animator has posed the body, which is why this runs
                // in LateUpdate.
                person.Feet?.Plant(_groundUnder, 1f);
                person.Posture?.Apply(passed);
                if (person.Head == null || person.Neck == null
                    || person.LeftEye == null || person.RightEye == null) continue;

                // Where the bones still hold last frame's look, the clip left them alone,
                // so the idle pose kept from before is the one the gaze goes on top of.
                if (!Same(person.Neck.localRotation, person.NeckLooked)) person.NeckIdle = person.Neck.localRotation;
                if (!Same(person.Head.localRotation, person.HeadLooked)) person.HeadIdle = person.Head.localRotation;
                person.Neck.localRotation = person.NeckIdle;
                person.Head.localRotation = person.HeadIdle;

                Transform root = person.Body.Root.transform;
                // The ball while it flies; otherwise a slow wander about their focus.
                Vector3 target = flying ? ballAt : person.Focus + new Vector3(
                    Mathf.Sin(Time.time * 0.13f + person.Wander),
                    0.3f * Mathf.Sin(Time.time * 0.21f + person.Wander * 2f),
                    Mathf.Cos(Time.time * 0.11f + person.Wander)) * AtTheCameraMeters;
                // The look is held within 75° of the body's facing, so heads never turn backwards.
                Vector3 wanted = Within(root.forward, target - person.Head.position, 75f);
                // The blend factor 1 - e^(-dt·k) makes the easing independent of frame rate. At 60
                // fps with k = 1.2, about 2% of the gap closes each frame. The first frame snaps
                // straight to the target.
                person.Aim = person.Aim == Vector3.zero ? wanted
                    : Vector3.Slerp(person.Aim, wanted, 1f - Mathf.Exp(-passed * (flying ? person.Keenness : 1.2f)));

                // Facing is measured from the head to the point between the eyes, flattened, so
                // the turn is relative to where the face points now.
                Vector3 eyes = Vector3.ProjectOnPlane(
                    0.5f * (person.LeftEye.position + person.RightEye.position) - person.Head.position, Vector3.up);
                Vector3 aim = Vector3.ProjectOnPlane(person.Aim, Vector3.up);
                // A degenerate direction would make SignedAngle meaningless, so the look is
                // skipped for that frame.
                if (eyes.sqrMagnitude > 1e-6f && aim.sqrMagnitude > 1e-6f)
                {
                    float turn = Vector3.SignedAngle(eyes, aim, Vector3.up);
                    // Pitch is limited to 25° down and 40° up.
                    float pitch = Mathf.Clamp(Mathf.Atan2(person.Aim.y, aim.magnitude) * Mathf.Rad2Deg, -25f, 40f);
                    Vector3 side = Vector3.Cross(Vector3.up, aim).normalized;
                    // Shared between neck and head, the head taking the larger part.
                    person.Neck.rotation = Quaternion.AngleAxis(-0.35f * pitch, side)
                        * Quaternion.AngleAxis(0.4f * turn, Vector3.up) * person.Neck.rotation;
                    person.Head.rotation = Quaternion.AngleAxis(-0.65f * pitch, side)
                        * Quaternion.AngleAxis(0.6f * turn, Vector3.up) * person.Head.rotation;
                }
                // Saved so the next frame can tell whether the clip has written these bones since.
                person.NeckLooked = person.Neck.localRotation;
                person.HeadLooked = person.Head.localRotation;
            }
        }

        // A direction towards want whose horizontal sweep away from forward is clamped
        // to most degrees, keeping want's rise.
        public static Vector3 Within(Vector3 forward, Vector3 want, float most)
        {
            // A forward that is straight up or down has no heading, so want is returned as it is.
            Vector3 from = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
            Vector3 to = Vector3.ProjectOnPlane(want, Vector3.up);
            if (from == Vector3.zero) return want.normalized;
            // A want with no horizontal part keeps the forward heading.
            float sweep = to.sqrMagnitude > 1e-8f
                ? Mathf.Clamp(Vector3.SignedAngle(from, to, Vector3.up), -most, most) : 0f;
            // The rise is measured before the clamp, so clamping the heading never changes the
            // elevation.
            float rise = Mathf.Atan2(want.y, to.magnitude) * Mathf.Rad2Deg;
            return Quaternion.AngleAxis(sweep, Vector3.up)
                * (Quaternion.AngleAxis(-rise, Vector3.Cross(Vector3.up, from)) * from);
        }

        private static bool Same(Quaternion a, Quaternion b)
        {
            // Exact equality on purpose: the value being compared is the very one written last
            // frame, so any difference means the clip wrote it.
            return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        }

        private bool GroundUnder(Vector3 world, out float height, out Vector3 normal)
        {
            height = 0f;
            normal = Vector3.up;
            Terrain terrain = _player != null ? _player.HoleTerrain : null;
            if (terrain == null || terrain.terrainData == null) return false;
            TerrainData data = terrain.terrainData;
            Vector3 origin = terrain.transform.position;
            height = terrain.SampleHeight(world) + origin.y;
            // GetInterpolatedNormal takes 0..1 coordinates across the terrain, hence the division
            // by its size.
            normal = data.GetInterpolatedNormal((world.x - origin.x) / data.size.x,
                (world.z - origin.z) / data.size.z);
            return true;
        }

        private void Place()
        {
            _stands.Clear();
            // * binds before ^. For example, layout seed 10 on hole index 0 gives 310 ^ 1 = 311.
            // Each hole thus gets its own but repeatable stands.
            int seed = _player.Layout.Seed * 31 ^ (_player.HoleIndex + 1);
            BuiltHole hole = _player.Built;
            bool events = hole != null && hole.EventView != null;
            // A larger gallery on an event hole, kept out of the event dressing.
            GalleryStands.Gallery place = GalleryStands.For(_player.Layout, _player.Tees,
                events ? AtTheTeeForAnEvent : AtTheTee,
                events ? AtTheGreenForAnEvent : AtTheGreen, seed,
                EventDressing.KeepOut(hole, _player.Tees));
            _stands.AddRange(place.Stands);
            PutUpRopes(place.Ropes);

            // Figures already built are kept and moved, not rebuilt. Any beyond the new stand
            // count are deactivated, and they are shown again if a later hole has more stands.
            for (int i = 0; i < _people.Count; i++)
            {
                bool last = i < _stands.Count;
                if (_people[i].Body != null && _people[i].Body.Root != null)
                    _people[i].Body.Root.SetActive(last);
                if (last) Stand(_people[i], _stands[i]);
            }
        }

        private void Stand(Spectator person, GalleryStands.Stand stand)
        {
            Terrain terrain = _player.HoleTerrain;
            if (person.Body == null || person.Body.Root == null || terrain == null) return;
            // Stand positions are 2D ground points and are lifted onto the terrain here.
            Vector3 stands = RuntimeHoleBuilder.OnTerrain(terrain, stand.position);
            Vector3 watching = RuntimeHoleBuilder.OnTerrain(terrain, stand.looksAt);
            Vector3 facing = Vector3.ProjectOnPlane(watching - stands, Vector3.up);
            // Not all square on: every figure the same way round reads as one posed
            // image repeated.
            float faces = (float)(_random.NextDouble() * 2d - 1d) * 18f;
            person.Body.Root.transform.SetPositionAndRotation(
                stands,
                Quaternion.Euler(0f, faces, 0f) * Quaternion.LookRotation(
                    facing.sqrMagnitude > 0.01f ? facing : Vector3.forward));
            // People at the green look lower (0.4 m) than those at the tee (0.9 m).
            person.Focus = watching + Vector3.up * (stand.atGreen ? 0.4f : 0.9f);
        }

        private Spectator Make()
        {
            GolferWardrobe wardrobe = Wardrobe();
            UmaBody body = wardrobe != null ? UmaBody.Create(wardrobe, transform) : null;
            if (body == null) return null;
            body.Root.name = "Gallery " + (_people.Count + 1);

            // About two in five are female. Every draw comes from _random in a fixed order, so
            // reordering these calls changes the whole gallery.
            GolferOutfit outfit = new GolferOutfit { body = _random.Next(5) < 2 ? "female" : "male" };
            GalleryOutfits.Dress(wardrobe, outfit, _random);
            return new Spectator
            {
                Body = body,
                Outfit = outfit,
                Shape = GalleryOutfits.Shape(outfit.body == "female", _random),
                Wander = (float)(_random.NextDouble() * 100.0),
                Keenness = AtTheCameraMeters + (float)_random.NextDouble() * 3f,
                Seed = _random.Next()
            };
        }

        // Sets a freshly built model up: its idle, posture, feet, gaze bones, hat and polo.
        private void Built(Spectator person)
        {
            Animator animator = person.Body.Animator;
            GolferWardrobe wardrobe = Wardrobe();
            if (animator == null || !animator.isHuman || wardrobe == null) return;

            animator.applyRootMotion = false;
            // Transforms are culled during setup until the idle exists. They are then forced to
            // animate so the evaluations below actually pose the bones.
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            animator.runtimeAnimatorController = null;
            System.Random random = new System.Random(person.Seed);
            GolferWardrobe.Take[] figures = Recorded(wardrobe);
            // Half the people, by their seed, hold the recorded takes with their arms at
            // their sides; the rest play the idles.
            bool relief = figures.Length > 0 && (person.Seed & 1) == 0;
            if (!relief) figures = Idles(wardrobe);
            figures = Shuffled(figures, random);
            person.Idle?.Destroy();
            person.Idle = new GalleryIdle(animator, figures, random, true);
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            person.Idle.Evaluate(0f);
            person.Posture = new GalleryPosture(animator, random, relief ? GalleryPosture.AtTheSides : null);
            person.Feet = new FootPlanter(animator);
            // The feet are read from the first evaluated pose, before jumping to a random point in
            // the idle.
            person.Feet.Stand(person.Feet.Read());
            person.Idle.JumpAnywhere();
            person.Idle.Evaluate(0f);
            // Culling goes back on, so off-screen figures cost no transform updates.
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;

            // Head and neck from the animator's own rig; cached, because the gaze runs
            // every late frame.
            person.Head = animator.GetBoneTransform(HumanBodyBones.Head);
            person.Neck = animator.GetBoneTransform(HumanBodyBones.Neck);
            person.LeftEye = animator.GetBoneTransform(HumanBodyBones.LeftEye);
            person.RightEye = animator.GetBoneTransform(HumanBodyBones.RightEye);
            person.NeckIdle = person.Neck != null ? person.Neck.localRotation : Quaternion.identity;
            person.HeadIdle = person.Head != null ? person.Head.localRotation : Quaternion.identity;
            // Clearing these makes the first gaze frame treat the current bones as the clip's
            // pose, and snap the aim.
            person.NeckLooked = person.HeadLooked = default;
            person.Aim = Vector3.zero;
            // The old attachments belong to the previous model and are removed before new ones are
            // made.
            GolferHat.TakeOff(person.Hat);
            GolferPolo.TakeOff(person.Polo);
            // The same hat material across rebuilds.
            if (person.HatMaterial == null) person.HatMaterial = GolferHat.NewMaterial(null);
            person.Hat = person.HatMaterial != null
                ? GolferHat.Wear(animator, wardrobe, person.Outfit, person.HatMaterial) : null;
            person.Polo = GolferPolo.Wear(animator, wardrobe, person.Outfit);

            // Re-taken whenever the model is rebuilt, which is when its renderers can change.
            person.Renderers = person.Body.Root.GetComponentsInChildren<Renderer>(includeInactive: true);
            foreach (Renderer renderer in person.Renderers)
                if (renderer != null) renderer.enabled = true;
            // Everything comes back on after a build; the next Update hides the figure again if it
            // is far off.
            person.Shown = true;
        }

        // The wardrobe's spectator takes that are long enough to hold.
        private static GolferWardrobe.Take[] Recorded(GolferWardrobe wardrobe)
        {
            List<GolferWardrobe.Take> takes = new List<GolferWardrobe.Take>();
            if (wardrobe.spectatorTakes != null)
                foreach (GolferWardrobe.Take take in wardrobe.spectatorTakes)
                    if (take != null && take.clip != null && take.Length >= 3.6000001f)
                        takes.Add(take);
            return takes.ToArray();
        }

        // The wardrobe's spectator idle clips, each taken whole.
        private static GolferWardrobe.Take[] Idles(GolferWardrobe wardrobe)
        {
            List<GolferWardrobe.Take> takes = new List<GolferWardrobe.Take>();
            foreach (AnimationClip clip in wardrobe.spectatorIdles)
                if (clip != null) takes.Add(GalleryIdle.Whole(clip));
            return takes.ToArray();
        }

        // Shuffled off the given stream, so a given seed always gives the same order.
        private static GolferWardrobe.Take[] Shuffled(GolferWardrobe.Take[] takes, System.Random random)
        {
            List<GolferWardrobe.Take> order = new List<GolferWardrobe.Take>();
            // Inserting each take at a uniform random position among those placed so far gives a
            // uniformly random order.
            foreach (GolferWardrobe.Take take in takes) order.Insert(random.Next(order.Count + 1), take);
            return order.ToArray();
        }

        // Halves the resolution of the UMA avatar's texture atlas. The avatar is found by
        // its type's name and set through reflection, as UMA is not referenced here.
        private static void HalfSizeAtlas(UmaBody body)
        {
            // The scale applied is 0.5, which halves each side of the atlas.
            const float quarter = 0.5f;
            foreach (Component candidate in body.Root.GetComponents<Component>())
            {
                // Matched by name, because the type cannot be referenced. A rename in UMA would
                // quietly skip the change.
                if (candidate == null || candidate.GetType().Name != "DynamicCharacterAvatar") continue;
                object data = candidate.GetType().GetProperty("umaData",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance)?.GetValue(candidate);
                data?.GetType().GetField("atlasResolutionScale",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.SetValue(data, quarter);
            }
        }

        // One mesh for all the ropes: stakes in the first submesh, sagging cords in the second.
        private void PutUpRopes(List<GalleryStands.Rope> ropes)
        {
            // The mesh is owned here, so it is destroyed along with its object.
            if (_ropes != null) { Destroy(_ropes.GetComponent<MeshFilter>().sharedMesh); Destroy(_ropes); _ropes = null; }
            Terrain terrain = _player.HoleTerrain;
            if (terrain == null || ropes.Count == 0) return;

            List<Vector3> vertices = new List<Vector3>();
            List<int> stakes = new List<int>(), cords = new List<int>();
            const int links = 8;
            foreach (GalleryStands.Rope rope in ropes)
            {
                float length = (rope.to - rope.from).magnitude;
                // Stakes stand at most 2.6 m apart. A 6 m rope gives 3 spans and 4 stakes; a rope
                // of zero length still gets 1 span.
                int ends = Mathf.Max(1, Mathf.CeilToInt(length / 2.6f));
                Vector3[] position = new Vector3[ends + 1];
                for (int i = 0; i <= ends; i++)
                {
                    Vector3 point = RuntimeHoleBuilder.OnTerrain(terrain, Vector2.Lerp(rope.from, rope.to, i / (float)ends));
                    // Each stake is sunk 0.1 m into the ground and stands 0.95 m tall, with a cap
                    // on top.
                    Tube(vertices, stakes, point - Vector3.up * 0.1f, point + Vector3.up * 0.95f, 0.022f, capped: true);
                    position[i] = point + Vector3.up * 0.9f;
                }
                // Each span between stakes in straight links, sagging in the middle.
                for (int end = 0; end < ends; end++)
                    for (int link = 0; link < links; link++)
                    {
                        float a = link / (float)links, b = (link + 1) / (float)links;
                        // The sag is 0.2·a·(1 − a), which is 0 at each stake and 0.05 m at
                        // mid-span.
                        Vector3 from = Vector3.Lerp(position[end], position[end + 1], a)
                            - Vector3.up * (0.2f * a * (1f - a));
                        Vector3 to = Vector3.Lerp(position[end], position[end + 1], b)
                            - Vector3.up * (0.2f * b * (1f - b));
                        Tube(vertices, cords, from, to, 0.008f, capped: false);
                    }
            }

            // 32-bit indices, because many ropes can exceed the 65,535 vertices that 16-bit
            // indices reach.
            Mesh mesh = new Mesh { name = "Gallery ropes", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(stakes, 0);
            mesh.SetTriangles(cords, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            // The materials are made once and reused for every hole; they are destroyed in
            // OnDestroy.
            if (_stakeMaterial == null) _stakeMaterial = Plain("Gallery stake", new Color(0.13f, 0.27f, 0.17f));
            if (_ropeMaterial == null) _ropeMaterial = Plain("Gallery rope", new Color(0.93f, 0.92f, 0.86f));

            _ropes = new GameObject("Gallery ropes");
            _ropes.transform.SetParent(transform, false);
            _ropes.AddComponent<MeshFilter>().sharedMesh = mesh;
            _ropes.AddComponent<MeshRenderer>().sharedMaterials = new[] { _stakeMaterial, _ropeMaterial };
        }

        // A six-sided tube from one point to another, optionally capped at its far end.
        private static void Tube(List<Vector3> vertices, List<int> triangles, Vector3 from, Vector3 to, float radius, bool capped)
        {
            const int sides = 6;
            Vector3 along = (to - from).normalized;
            // The reference axis is swapped for near-vertical tubes, so the cross product never
            // degenerates.
            Vector3 reference = Mathf.Abs(along.y) > 0.9f ? Vector3.right : Vector3.up;
            Vector3 across = Vector3.Cross(along, reference).normalized;
            Vector3 down = Vector3.Cross(along, across);
            // Vertices alternate between the near and far rings: start + 2i is at from, and start
            // + 2i + 1 is at to.
            int start = vertices.Count;
            for (int i = 0; i < sides; i++)
            {
                float angle = i * Mathf.PI * 2f / sides;
                Vector3 arc = (across * Mathf.Cos(angle) + down * Mathf.Sin(angle)) * radius;
                vertices.Add(from + arc);
                vertices.Add(to + arc);
            }
            for (int i = 0; i < sides; i++)
            {
                // The modulo closes the ring, so the last side joins back to the first.
                int a = start + i * 2, b = start + ((i + 1) % sides) * 2;
                triangles.Add(a); triangles.Add(a + 1); triangles.Add(b);
                triangles.Add(b); triangles.Add(a + 1); triangles.Add(b + 1);
            }
            if (!capped) return;
            // The cap is a fan from a centre vertex at to, over the far ring.
            int cap = vertices.Count;
            vertices.Add(to);
            for (int i = 0; i < sides; i++)
            {
                int side = start + ((i + 1) % sides) * 2 + 1;
                triangles.Add(cap); triangles.Add(side); triangles.Add(start + i * 2 + 1);
            }
        }

        private static Material Plain(string name, Color colour)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) return null;
            Material material = new Material(shader) { name = name };
            material.SetColor("_BaseColor", colour);
            material.SetFloat("_Smoothness", 0.2f);
            // _Cull set to 0 draws both faces, so the thin tubes show from every side whatever
            // their winding.
            material.SetFloat("_Cull", 0f);
            return material;
        }

        private void LetGo()
        {
            foreach (Spectator person in _people)
            {
                person.Idle?.Destroy();
                GolferHat.TakeOff(person.Hat);
                GolferPolo.TakeOff(person.Polo);
                if (person.HatMaterial != null) Destroy(person.HatMaterial);
                person.Body?.Dispose();
            }
            _people.Clear();
            if (_ropes != null) { Destroy(_ropes.GetComponent<MeshFilter>().sharedMesh); Destroy(_ropes); _ropes = null; }
            // Ensures the stands are recomputed when the gallery is next wanted.
            _placeWanted = true;
        }

        private sealed class Spectator
        {
            public UmaBody Body;
            public GolferOutfit Outfit;
            public GameObject Hat;
            public GameObject Polo;
            public Material HatMaterial;   // shared across rebuilds - see Built
            public GalleryIdle Idle;
            public int Builds;
            public bool Scaled;
            public bool Dressed;
            public Transform Head;
            public Transform Neck;
            public Transform LeftEye;
            public Transform RightEye;
            public Renderer[] Renderers;   // cached once the model is built
            public Quaternion NeckIdle = Quaternion.identity;   // the clip pose the gaze is applied on top of
            public Quaternion HeadIdle = Quaternion.identity;
            public Quaternion NeckLooked;   // what the last gaze left behind, to tell it from the clip's
            public Quaternion HeadLooked;
            public Vector3 Focus;
            public Vector3 Aim;             // where the gaze is now, travelling to its target
            public float Wander;
            public float Keenness;          // how quickly the gaze follows the ball
            public int Seed;                // their takes' shuffle, told at each build
            public bool Shown = true;       // whether their renderers are on
            public GalleryPosture Posture;
            public FootPlanter Feet;
            public Dictionary<string, float> Shape;   // drawn when they are made, so a rebuild dresses the same way
        }
    }
}
