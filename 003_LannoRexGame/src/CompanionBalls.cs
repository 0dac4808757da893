using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Puts a small coin on another player's ball in a game with several, and a name beside it.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class CompanionBalls : MonoBehaviour
    {
        // Same ball the player plays with, so it keeps its size with distance and over short grass.
        const float BallDiameter = 0.04267f;
        // Lifts it off the green's skin, as the player's own ball is.
        public const float BallLift = 0.004f;
        // Keeps up with the lens, so the small ball reads the same there: see BallPlayback.
        const float NearAngularSizeDeg = 0.4f;
        const float FarAngularSizeDeg = 0.12f;
        const float ShrinkWithDistance = 0.3f;
        const float SizedForLens = 45f;
        // The coin marking a ball that is lying on the putting green.
        const float CoinRadius = 0.014f;
        const float CoinThickness = 0.0016f;
        const float CoinLift = 0.005f;
        const float LetterHeight = 0.013f;
        const float TwoLettersHeight = 0.0095f;
        const string PinTagClass = "pin-tag";
        // HUD classes read each frame to know whether there is a hud on screen (the scorecard only hides)
        // and whether a cinematic is running (which hides every player's tag).
        const string CardHiddenClass = "scorecard--hidden";
        // The gap kept between a tag and the edge of its ball.
        const float TagGap = 6f;
        // Keeps a tag clear of the ball being played.
        const float InPlayClearance = 16f;
        const float LookForTheHudEvery = 1f;

        static readonly Color CoinColor = new Color(0.94f, 0.94f, 0.92f);
        static readonly Color LetterColor = new Color(0.1f, 0.12f, 0.14f);
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");

        CoursePlayer _course;
        PlayerTurns _turns;
        HoleController _hole;
        ShotController _shots;
        LannoRexApp _app;
        OverheadMapPanel _map;
        bool _started;
        // Whether the ball in play lies on the green, so the companions there are marked with a coin.
        bool _putting;
        // Set from the start of a shot until its ball is ready, while the hole's lie is not yet the new one.
        bool _waitingForSetUp;

        // One tint block, and one coin mesh and material for all markers.
        MaterialPropertyBlock _tint;
        Mesh _coinMesh;
        Material _coinMaterial;

        Mesh _sphere;
        Material _sphereMaterial;
        Font _font;
        Material _letterMaterial;
        // Made here when the course has no lettering to borrow, and destroyed with this component.
        Material _ownLetterMaterial;
        bool _letteringLookedUp;

        // The player's own HUD document, which every tag is parented into so it draws over the playfield and under
        // its cinematics and scorecard. The tags go in its root element; see `FindHud` and `AttachTag`.
        VisualElement _hudRoot;
        VisualElement _card;

        // Reused on every refresh rather than made anew.
        readonly List<PlayerHoleState> _states = new List<PlayerHoleState>(4);
        readonly List<CompanionBall> _lying = new List<CompanionBall>(4);
        readonly List<string> _names = new List<string>(4);
        readonly List<OverheadMapPanel.MapBall> _mapBalls = new List<OverheadMapPanel.MapBall>(4);
        readonly List<Shown> _shown = new List<Shown>(4);
        // Where the tags already laid are, so the next steps round them; filled again each frame rather than re-made.
        readonly List<ScreenBox> _taken = new List<ScreenBox>(5);
        // Those already placed, nearest the camera first, so a name farther away gives way to one nearer.
        readonly int[] _order = new int[8];
        string[] _letters = new string[0];

        float _visualDiameter = 1f;
        // Far in the past so that the HUD is looked for on the very first frame, not left until it is next due.
        float _lookedForTheHud = float.NegativeInfinity;

        // Other players' balls from a remote round, drawn along with the local ones.
        public static Func<IReadOnlyList<CompanionBall>> RemoteBalls;

        void Start()
        {
            _course = GetComponent<CoursePlayer>();
            // Not for drills, watched rounds or the short game.
            if (_course == null || _course.Drill != null || _course.Watcher != null || _course.ShortGame != null || CourseDrill.IsSelected || RoundWatch.IsSelected)
            {
                enabled = false;
                return;
            }

            _turns = _course.Turns;
            _hole = FindFirstObjectByType<HoleController>();
            _shots = FindFirstObjectByType<ShotController>();
            // Without any of these there is nothing to place markers by; `_started` stays false,
            // so OnDestroy unsubscribes nothing.
            if (_turns == null || _hole == null || _shots == null)
            {
                enabled = false;
                return;
            }

            _app = _shots.App;
            _map = FindFirstObjectByType<OverheadMapPanel>();
            _turns.Changed += Refresh;
            _shots.ShotStarted += HandleShotStarted;
            _shots.BallReady += HandleBallReady;
            // The cosmetic ball setting, so a player's ball colour changes as soon as it does.
            if (_app != null) _app.SettingsChanged += Refresh;
            // A new hole puts every ball somewhere else.
            _course.HoleBuilt += Refresh;
            // A finished reel leaves the ball lying where it ended and the next player up, neither of them a shot taken.
            HighlightReel.Started += Refresh;
            HighlightReel.Finished += Refresh;
            _started = true;
            Refresh();
        }

        void OnDestroy()
        {
            // Only unsubscribes when Start got as far as subscribing.
            if (_started)
            {
                _turns.Changed -= Refresh;
                _shots.ShotStarted -= HandleShotStarted;
                _shots.BallReady -= HandleBallReady;
                if (_app != null) _app.SettingsChanged -= Refresh;
                if (_course != null) _course.HoleBuilt -= Refresh;
                HighlightReel.Started -= Refresh;
                HighlightReel.Finished -= Refresh;
                // Takes the companions off the map.
                if (_map != null) _map.ShowCompanions(null);
            }

            foreach (Shown found in _shown)
            {
                found.Tag?.RemoveFromHierarchy();
            }

            _shown.Clear();
            // Meshes and materials made at run time are not freed with the object, so they are
            // destroyed here. Borrowed materials and the primitive sphere mesh are not destroyed.
            if (_coinMesh != null) Destroy(_coinMesh);
            if (_coinMaterial != null) Destroy(_coinMaterial);
            if (_sphereMaterial != null) Destroy(_sphereMaterial);
            if (_ownLetterMaterial != null) Destroy(_ownLetterMaterial);
        }

        /// <summary>Whether there are other players' balls to draw this hole at all.</summary>
        bool Drawing => _started && (_turns.PlayerCount > 1 || HasRemote) && !_turns.AllHoledOut && !HighlightReel.IsPlaying;

        /// <summary>Whether there is at least one remote companion's ball to draw.</summary>
        static bool HasRemote
        {
            get
            {
                // The delegate may be unset, or give back null, which counts as no remote balls.
                IReadOnlyList<CompanionBall> remote = RemoteBalls?.Invoke();
                return remote != null && remote.Count > 0;
            }
        }

        /// <summary>Re-settles the markers once the remote companions' balls have changed.</summary>
        public void RefreshRemote()
        {
            if (_started) Refresh();
        }

        DistanceUnit Units => _course != null ? _course.Units : DistanceUnit.Yards;

        /// <summary>
        /// Only flags the wait; markers are not moved until the ball is ready.
        /// </summary>
        void HandleShotStarted(Shot shot, ShotResult result)
        {
            // The hole's lie is the old one until the ball is ready.
            _waitingForSetUp = true;
        }

        void HandleBallReady()
        {
            _waitingForSetUp = false;
            Refresh();
        }

        void Refresh()
        {
            _lying.Clear();
            if (Drawing)
            {
                _states.Clear();
                for (int found = 0; found < _turns.PlayerCount; found++)
                {
                    _states.Add(_turns.StateOf(found));
                }

                CompanionBallRules.Collect(_states, _turns.ActiveIndex, _hole.BallPosition, _turns.ScrambleShot, _turns.AlternateShotSides, _turns.ShambleShot, _lying);
                // Remote players' balls, where there are any.
                IReadOnlyList<CompanionBall> remote = RemoteBalls?.Invoke();
                if (remote != null) _lying.AddRange(remote);
            }

            // Each player's letters, from every player's name.
            if (_lying.Count > 0)
            {
                _names.Clear();
                for (int found = 0; found < _turns.PlayerCount; found++)
                {
                    _names.Add(_turns.NameOf(found));
                }

                _letters = CompanionBallRules.Letters(_names);
            }

            // Left as it was while a shot is under way, since the hole's lie is still the old one.
            if (!_waitingForSetUp)
            {
                // The lie only counts once the ball is ready; otherwise a coin would flash up or
                // go away on the last shot's lie.
                _putting = _lying.Count > 0 && !_hole.IsHoledOut && _hole.Lie == SurfaceType.Green;
            }

            _mapBalls.Clear();
            for (int index = 0; index < _lying.Count; index++)
            {
                Show(index, _lying[index]);
            }

            // Spare markers from a refresh with more balls are kept and hidden, and reused next
            // time instead of rebuilt.
            for (int index = _lying.Count; index < _shown.Count; index++)
            {
                Hide(_shown[index]);
            }

            if (_map != null) _map.ShowCompanions(_mapBalls);
        }

        void Show(int index, CompanionBall ball)
        {
            // The marker for the same index is reused; a new one is only made when the list is
            // full, so indices line up with `_shown`.
            Shown shown = index < _shown.Count ? _shown[index] : Make();
            // Rising with the ground under it, rather than staying over where it was put.
            GroundSample ground = _hole.Ground.Sample(ball.Ball.X, ball.Ball.Z);
            shown.Contact = new Vector3(
                (float)ball.Ball.X,
                (float)ground.Height,
                (float)ball.Ball.Z);

            Vector3 up = VectorConversions.ToUnity(ground.Normal);
            bool marked = ground.Surface == SurfaceType.Green;
            // A companion on the green gets a coin only when the rules allow it with the ball in
            // play putting, and only when a coin was made.
            shown.Marked = CompanionBallRules.Marked(marked, _putting) && shown.Coin != null;

            Color? wanted = CosmeticLook.BallColor(!ball.Remote && _app != null && _app.Settings != null ? _app.Settings.PlayerAt(ball.Player) : null);
            // A block is only set again when the colour changes, or on the first refresh of a
            // marker.
            if (!shown.Tinted || wanted != shown.Tint)
            {
                Tint(shown, wanted);
            }

            // The name, with the distance left to the cup.
            Vec3 cup = _hole.CupPosition;
            string shortName = ScorecardPanel.ShortName(ball.Remote ? ball.Name : _turns.NameOf(ball.Player), 9);
            string tag = CompanionBallRules.Tag(shortName, (cup - ball.Ball).HorizontalMagnitude, marked, Units);
            if (tag != shown.Text)
            {
                shown.Text = tag;
                // Cleared so the new text is measured again instead of using the old text's size.
                shown.TagSize = Vector2.zero;
                if (shown.Tag != null) shown.Tag.text = tag;
            }

            // A remote companion's letter comes from its name, since there is no player for it to be.
            string letters = ball.Remote ? CompanionBallRules.Letters(new[] { ball.Name ?? string.Empty })[0] : ball.Player >= 0 && ball.Player < _letters.Length ? _letters[ball.Player] : string.Empty;
            if (letters != shown.Letters)
            {
                shown.Letters = letters;
                if (shown.Letter != null)
                {
                    shown.Letter.text = letters;
                    // TextMesh size is characterSize times fontSize over ten, so dividing by 9.6
                    // (fontSize 96 over ten) makes the glyph about LetterHeight metres tall; two
                    // letters use the smaller height to fit the same coin.
                    shown.Letter.characterSize = (letters.Length > 1 ? TwoLettersHeight : LetterHeight) / 9.6f;
                }
            }

            // Facing away from the ball in play.
            Vector3 forward = Vector3.ProjectOnPlane(shown.Contact - VectorConversions.ToUnity(_hole.BallPosition), up);
            // Below about a millimetre, squared, the direction is too short to face along.
            if (forward.sqrMagnitude < 0.000001f)
            {
                // Lying where the ball in play is: facing the cup instead.
                forward = Vector3.ProjectOnPlane(VectorConversions.ToUnity(cup) - shown.Contact, up);
            }

            if (forward.sqrMagnitude < 0.000001f)
            {
                // Last resort when the ball also lies on the cup, so LookRotation never gets a
                // zero vector.
                forward = Vector3.ProjectOnPlane(Vector3.forward, up);
            }

            shown.Root.transform.SetPositionAndRotation(shown.Contact, Quaternion.LookRotation(forward.normalized, up));
            shown.Ball.gameObject.SetActive(!shown.Marked);
            if (shown.Coin != null) shown.Coin.gameObject.SetActive(shown.Marked);
            shown.Root.SetActive(true);
            shown.Showing = true;
            // Uncoloured balls appear white on the map.
            _mapBalls.Add(new OverheadMapPanel.MapBall { Position = shown.Contact, Color = wanted ?? Color.white, Letters = letters });
        }

        static void Hide(Shown shown)
        {
            shown.Showing = false;
            if (shown.Root != null) shown.Root.SetActive(false);
            HideTag(shown);
        }

        void Tint(Shown shown, Color? tint)
        {
            shown.Tint = tint;
            shown.Tinted = true;
            foreach (Renderer renderer in shown.BallRenderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                // No tint clears the block, so the material's own colour shows.
                if (!tint.HasValue)
                {
                    renderer.SetPropertyBlock(null);
                    continue;
                }

                // Colours of a property block are not converted for a linear project, so it is
                // done here.
                Color color = QualitySettings.activeColorSpace == ColorSpace.Linear ? tint.Value.linear : tint.Value;
                Vector4 vector = new Vector4(color.r, color.g, color.b, 1f);
                _tint ??= new MaterialPropertyBlock();
                _tint.Clear();
                // Both names are set so the tint takes with either the pipeline's or the built-in
                // shader.
                _tint.SetVector(BaseColorId, vector);
                _tint.SetVector(ColorId, vector);
                renderer.SetPropertyBlock(_tint);
            }
        }

        // Late in the frame, once the camera has moved to the pose the frame is drawn with.
        void LateUpdate()
        {
            if (!_started) return;
            bool any = false;
            foreach (Shown shown in _shown)
            {
                any |= shown.Showing;
            }

            if (!any) return;
            // Camera.main may be null; then sizes are left as they were and every tag is hidden.
            Camera view = Camera.main;
            if (view != null)
            {
                SizeBalls(view);
            }

            PlaceTags(view);
        }

        void SizeBalls(Camera view)
        {
            Vector3 eye = view.transform.position;
            // A wider lens than the one the sizes were tuned for makes everything smaller on
            // screen, so the angle is raised in proportion; a narrower lens never shrinks it below
            // the tuned size. At a 60 degree view: 60 / 45 = 1.33.
            float visibility = Mathf.Max(1f, view.fieldOfView / SizedForLens);
            // Uses the player's own ball's smallest angle when there is one, so both balls stay
            // alike at the same distance.
            float near = _shots.Ball != null ? _shots.Ball.MinAngularSizeDeg : NearAngularSizeDeg;
            foreach (Shown shown in _shown)
            {
                if (!shown.Showing) continue;

                float distance = Vector3.Distance(eye, shown.Contact);
                float angularDeg = BallPlayback.SmallestDrawnSizeDeg(distance, near, FarAngularSizeDeg, ShrinkWithDistance) * visibility;
                // Scale that makes the ball span the wanted angle at this distance, never below
                // real size. At 20 m and 0.4 degrees: 2 * 20 * tan(0.2 deg) is about 0.14 m, over
                // 0.04267 m gives a factor of about 3.3.
                float factor = Mathf.Max(1f, 2f * distance * Mathf.Tan(angularDeg * 0.5f * Mathf.Deg2Rad) / BallDiameter);
                shown.Distance = distance;
                if (shown.Marked)
                {
                    // A flat coin on the green: just larger where that angle demands it, and no roll for it to make.
                    shown.Coin.localPosition = Vector3.up * (CoinLift * factor);
                    shown.Coin.localScale = Vector3.one * factor;
                    shown.DrawnRadius = CoinRadius * factor;
                    continue;
                }

                float diameter = BallDiameter * factor;
                // Centred half a diameter above the ground plus the lift, so the enlarged ball
                // still rests on the ground rather than sinking into it.
                shown.Ball.position = shown.Contact + Vector3.up * (diameter * 0.5f + BallLift);
                // The copied visual mesh may not be one unit across, so the scale is divided by
                // its own diameter to reach the drawn diameter.
                shown.Ball.localScale = Vector3.one * (diameter / _visualDiameter);
                shown.DrawnRadius = diameter * 0.5f;
            }
        }

        /// <summary>Whether the HUD is drawing and nothing is covering the place a name drops into.</summary>
        bool TagsWanted()
        {
            if (_hudRoot == null || _hudRoot.panel == null || GameInput.CinematicActive || HighlightReel.IsPlaying) return false;
            if (_hudRoot.ClassListContains("hud--cinematic") || _hudRoot.ClassListContains("hud--menu-open")) return false;
            // Not while a ball is moving or being replayed, or the round is moving on.
            if (_shots.IsBallMoving || _shots.IsReplaying || _course.WaitingToAdvance) return false;
            if (_card != null && !_card.ClassListContains(CardHiddenClass)) return false;
            return !_hole.ReliefPending && !_hole.DropInProgress;
        }

        /// <summary>
        /// Places each shown ball's name on the HUD, nearest the camera first, clear of the play and of the tags already there;
        /// hides them all where there is no HUD or something covers it.
        /// </summary>
        void PlaceTags(Camera view)
        {
            FindHud();
            IPanel panel = _hudRoot?.panel;
            if (view == null || !TagsWanted())
            {
                foreach (Shown shown in _shown) HideTag(shown);
                return;
            }

            // Measured from the HUD's root.
            TagKeepOff keepOff = new TagKeepOff { ScreenWidth = _hudRoot.layout.width, ScreenHeight = _hudRoot.layout.height, Taken = _taken };
            // Not laid out yet, so there is no screen size to keep inside.
            if (float.IsNaN(keepOff.ScreenWidth) || float.IsNaN(keepOff.ScreenHeight)) keepOff.ScreenWidth = keepOff.ScreenHeight = 0f;
            // Cleared before the other pin tags are added, so boxes from the last frame never
            // block this one; `keepOff` holds this same list.
            _taken.Clear();
            KeepOffThePlay(view, panel, ref keepOff);
            KeepOffOtherTags();

            int placed = 0;
            for (int index = 0; index < _shown.Count; index++)
            {
                // Once eight are placed, the rest are hidden rather than sorted, so beyond eight
                // it is the order in `_shown`, not distance, that decides which names show.
                if (!_shown[index].Showing || placed == _order.Length)
                {
                    HideTag(_shown[index]);
                    continue;
                }

                // Sorted nearest first, so a name on the far green gives way to one on the near green rather than the other way round.
                int slot = placed++;
                // Insertion sort by distance into `_order`; at most `_order.Length` (8) tags are
                // placed in a frame, and any further ball has its tag hidden.
                for (; slot > 0 && _shown[_order[slot - 1]].Distance > _shown[index].Distance; slot--) _order[slot] = _order[slot - 1];
                _order[slot] = index;
            }

            for (int placedIndex = 0; placedIndex < placed; placedIndex++)
            {
                PlaceTag(_shown[_order[placedIndex]], view, panel, in keepOff);
            }
        }

        void PlaceTag(Shown shown, Camera view, IPanel panel, in TagKeepOff keepOff)
        {
            if (shown.Tag == null || shown.Tag.panel == null) AttachTag(shown);
            float alpha = CompanionBallRules.TagAlpha(shown.Distance);
            Vector3 on = shown.Marked ? shown.Coin.position : shown.Ball.position;
            Vector3 viewpoint = view.WorldToViewportPoint(on);
            // Hidden when faded out, behind the camera or within a small margin of the screen
            // edge, where a tag would be cut off.
            if (shown.Tag == null || alpha < 0.01f || viewpoint.z <= 0f || viewpoint.x < 0.02f || viewpoint.x > 0.98f || viewpoint.y < 0.04f || viewpoint.y > 0.96f)
            {
                HideTag(shown);
                return;
            }

            Vector2 at = OnHud(panel, on, view);
            // Kept clear of the edge of the ball or coin as drawn.
            float clearance = Vector2.Distance(at, OnHud(panel, on + view.transform.up * shown.DrawnRadius, view));
            Vector2 size = TagSize(shown);
            if (!CompanionBallRules.PlaceTag(at.x, at.y, clearance + TagGap, size.x, size.y, keepOff, out ScreenBox box))
            {
                HideTag(shown);
                return;
            }

            _taken.Add(box);
            if (!shown.TagShown)
            {
                shown.TagShown = true;
                shown.Tag.style.display = DisplayStyle.Flex;
            }

            // Only set again when it moves.
            if (box.Left != shown.TagAt.x || box.Top != shown.TagAt.y)
            {
                shown.TagAt = new Vector2(box.Left, box.Top);
                shown.Tag.style.left = box.Left;
                shown.Tag.style.top = box.Top;
            }

            if (Mathf.Abs(alpha - shown.TagAlpha) > 0.01f)
            {
                shown.TagAlpha = alpha;
                shown.Tag.style.opacity = alpha;
            }
        }

        /// <summary>
        /// Into `keepOff`, what of the play a name must not sit on, in HUD space: the aim line from the ball,
        /// the line to the cup while putting, and the ball itself.
        /// </summary>
        void KeepOffThePlay(Camera view, IPanel panel, ref TagKeepOff keepOff)
        {
            BallPlayback played = _shots.Ball;
            // Nothing to be kept off between holes or while the ball is not there.
            if (_hole.IsHoledOut || played == null || !played.gameObject.activeInHierarchy) return;

            Vector3 ball = played.ContactPoint;
            Vector3 pin = VectorConversions.ToUnity(_hole.CupPosition);
            // The far end of the aim line: the cup, unless there is a play area to ask for the aim.
            Vector3 tryAhead = pin;
            // With a play area the aim line follows the set heading for the distance to the tee
            // aim point on the tee, or the pin elsewhere, and is dropped to the ground there.
            if (_shots.PlayArea != null)
            {
                ShotSetup setup = _shots.PlayArea.GetShotSetup();
                // Along the aim, as far as the tee's aim point on the tee and as the pin elsewhere.
                Vec3? aim = _hole.OnTee ? _hole.TeeAimPoint : (Vec3?)null;
                double meters = aim != null ? (aim.Value - setup.StartPosition).HorizontalMagnitude : _hole.DistanceToPin;
                Vec3 dropAhead = setup.StartPosition + LaunchVectors.HeadingToDirection(setup.AimHeadingRad) * meters;
                tryAhead = new Vector3((float)dropAhead.X, (float)_hole.Ground.Sample(dropAhead.X, dropAhead.Z).Height, (float)dropAhead.Z);
            }

            // The aim line from the ball.
            float near = view.nearClipPlane + 0.05f;
            if (OnScreen(view, panel, ball, tryAhead, near, out Vector2 from, out Vector2 to))
            {
                keepOff.HasLine = true;
                keepOff.LineFromX = from.x;
                keepOff.LineFromY = from.y;
                keepOff.LineToX = to.x;
                keepOff.LineToY = to.y;
            }

            // The line to the cup while putting.
            if (_putting && OnScreen(view, panel, ball, pin, near, out from, out to))
            {
                keepOff.HasHoleLine = true;
                keepOff.HoleLineFromX = from.x;
                keepOff.HoleLineFromY = from.y;
                keepOff.HoleLineToX = to.x;
                keepOff.HoleLineToY = to.y;
            }

            // The ball itself, with room round it.
            if (view.WorldToViewportPoint(ball).z > near)
            {
                Vector2 on = OnHud(panel, ball, view);
                keepOff.HasBall = true;
                keepOff.BallX = on.x;
                keepOff.BallY = on.y;
                keepOff.BallRadius = InPlayClearance;
            }
        }

        /// <summary>The two places on the screen of a stretch of the world, with an end behind the near plane moved onto it; `false` when both ends are behind it.</summary>
        bool OnScreen(Camera view, IPanel panel, Vector3 from, Vector3 to, float near, out Vector2 atFrom, out Vector2 atTo)
        {
            float forwardFrom = view.WorldToViewportPoint(from).z;
            float forwardTo = view.WorldToViewportPoint(to).z;
            // Both ends behind the near plane: nothing of the stretch is on screen to keep off.
            if (forwardFrom <= near && forwardTo <= near)
            {
                atFrom = atTo = Vector2.zero;
                return false;
            }

            if (forwardFrom < near)
            {
                // Moves the end behind the near plane along the stretch to where it crosses the
                // plane, so it projects to a real point rather than a mirrored one. Both divisors
                // are non-zero here, because exactly one end lies behind the plane.
                from = Vector3.Lerp(from, to, (near - forwardFrom) / (forwardTo - forwardFrom));
            }
            else if (forwardTo < near)
            {
                to = Vector3.Lerp(from, to, (forwardFrom - near) / (forwardFrom - forwardTo));
            }

            atFrom = OnHud(panel, from, view);
            atTo = OnHud(panel, to, view);
            return true;
        }

        /// <summary>
        /// The other pin tags already showing on the HUD, so the names keep off them.
        /// </summary>
        void KeepOffOtherTags()
        {
            int children = _hudRoot.childCount;
            for (int index = 0; index < children; index++)
            {
                VisualElement element = _hudRoot[index];
                // Only pin tags from other sources that are on display; this component's own tags
                // are already in `_taken` when placed.
                if (!element.ClassListContains(PinTagClass) || Ours(element) || element.resolvedStyle.display == DisplayStyle.None) continue;
                Rect box = element.worldBound;
                // Skips tags not yet laid out or of no width.
                if (float.IsNaN(box.width) || box.width < 1f) continue;

                // worldBound is in panel space, so it is turned into the HUD root's space that
                // every other box uses.
                Vector2 topLeft = _hudRoot.WorldToLocal(box.min);
                Vector2 bottomRight = _hudRoot.WorldToLocal(box.max);
                _taken.Add(new ScreenBox(topLeft.x, topLeft.y, bottomRight.x - topLeft.x, bottomRight.y - topLeft.y));
            }
        }

        bool Ours(VisualElement tag)
        {
            foreach (Shown shown in _shown)
            {
                if (ReferenceEquals(shown.Tag, tag)) return true;
            }

            return false;
        }

        Vector2 OnHud(IPanel panel, Vector3 world, Camera view)
        {
            // World point to panel position, then into the HUD root's own space, so tags and
            // keep-off shapes share one space.
            return _hudRoot.WorldToLocal(RuntimePanelUtils.CameraTransformWorldToPanel(panel, world, view));
        }

        static Vector2 TagSize(Shown shown)
        {
            // Measured once it has been laid out while shown.
            float width = shown.Tag.resolvedStyle.width;
            float height = shown.Tag.resolvedStyle.height;
            // A size is only taken from the style once the tag has been shown and laid out; a
            // hidden tag resolves to no usable size.
            if (shown.TagShown && !float.IsNaN(width) && !float.IsNaN(height) && width > 1f && height > 1f) shown.TagSize = new Vector2(width, height);
            // Estimated at the stylesheet's type size until it has been laid out once.
            return shown.TagSize.x > 1f ? shown.TagSize : new Vector2(9f * (shown.Text != null ? shown.Text.Length : 8) + 18f, 20f);
        }

        static void HideTag(Shown shown)
        {
            if (!shown.TagShown || shown.Tag == null) return;
            shown.TagShown = false;
            shown.Tag.style.display = DisplayStyle.None;
        }

        void FindHud()
        {
            // A HUD root detached from its panel counts as gone, and is looked for again.
            if (_hudRoot != null && _hudRoot.panel != null) return;
            // Looked for at most once a second while there is none.
            if (Time.unscaledTime < _lookedForTheHud + LookForTheHudEvery) return;
            _lookedForTheHud = Time.unscaledTime;
            ScorecardPanel score = FindFirstObjectByType<ScorecardPanel>();
            UIDocument document = score != null ? score.GetComponent<UIDocument>() : null;
            VisualElement root = document != null ? document.rootVisualElement : null;
            // Falls back to the document's root when there is no "hud-root" element.
            _hudRoot = root != null ? root.Q<VisualElement>("hud-root") ?? root : null;
            _card = root != null ? root.Q<VisualElement>("scorecard") : null;
        }

        void AttachTag(Shown shown)
        {
            if (_hudRoot == null || _hudRoot.panel == null) return;
            // Drops one left on a panel that has gone.
            shown.Tag?.RemoveFromHierarchy();
            shown.Tag = new Label(shown.Text ?? string.Empty) { pickingMode = PickingMode.Ignore };
            shown.Tag.enableRichText = false;
            shown.Tag.AddToClassList(PinTagClass);
            shown.Tag.style.position = Position.Absolute;
            // Clears any translate the pin-tag class may set, so left and top alone place the box.
            shown.Tag.style.translate = new Translate(0f, 0f);
            shown.Tag.style.display = DisplayStyle.None;
            shown.TagShown = false;
            // -1 makes the first opacity always differ by more than 0.01 and get set.
            shown.TagAlpha = -1f;
            // NaN never equals a number, so the first placement always writes left and top.
            shown.TagAt = new Vector2(float.NaN, float.NaN);
            shown.TagSize = Vector2.zero;
            // Put first among the root's children so it draws beneath the HUD's other elements,
            // such as the scorecard and cinematic overlays.
            _hudRoot.Insert(0, shown.Tag);
        }

        Shown Make()
        {
            GameObject root = new GameObject("Companion Ball");
            root.SetActive(false);
            root.transform.SetParent(transform, false);

            Shown shown = new Shown { Root = root };

            GameObject holder = new GameObject("Ball");
            holder.transform.SetParent(root.transform, false);
            shown.Ball = holder.transform;
            DressBall(holder);
            shown.BallRenderers = holder.GetComponentsInChildren<Renderer>(true);

            shown.Coin = MakeCoin(root.transform, out shown.Letter);
            _shown.Add(shown);
            return shown;
        }

        void DressBall(GameObject ball)
        {
            BallPlayback played = _shots.Ball;
            _visualDiameter = played != null ? played.VisualMeshDiameter : 1f;

            // The same mesh the player's ball uses, when there is one to copy it from.
            Transform source = played != null ? played.transform.Find("Premium Ball Visual") : null;
            if (source != null)
            {
                // Colliders and scripts on the copy are removed at once so it cannot take part in
                // physics or run the ball's behaviour.
                GameObject copy = Instantiate(source.gameObject, ball.transform, false);
                copy.name = "Ball Visual";
                foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                {
                    DestroyImmediate(collider);
                }

                foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    DestroyImmediate(behaviour);
                }

                return;
            }

            // No ball visual to copy: a sphere with the player's ball's material, or one of its own.
            _visualDiameter = 1f;
            ball.AddComponent<MeshFilter>().sharedMesh = Sphere();
            MeshRenderer renderer = ball.AddComponent<MeshRenderer>();
            Renderer played3D = played != null ? played.GetComponentInChildren<Renderer>(true) : null;
            renderer.sharedMaterial = played3D != null && played3D.sharedMaterial != null ? played3D.sharedMaterial : SphereMaterial();
        }

        Mesh Sphere()
        {
            if (_sphere != null) return _sphere;
            // Made only to take its shared mesh; it is destroyed once that is read.
            GameObject temporary = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            temporary.SetActive(false);
            _sphere = temporary.GetComponent<MeshFilter>().sharedMesh;
            Destroy(temporary);
            return _sphere;
        }

        Material SphereMaterial()
        {
            if (_sphereMaterial == null) _sphereMaterial = Lit("Companion ball", Color.white, 0.6f);
            return _sphereMaterial;
        }

        Transform MakeCoin(Transform parent, out TextMesh letter)
        {
            if (_coinMesh == null) _coinMesh = CoinMesh();
            if (_coinMaterial == null) _coinMaterial = Lit("Ball marker", CoinColor, 0.35f);

            GameObject coin = new GameObject("Marker");
            coin.transform.SetParent(parent, false);
            coin.AddComponent<MeshFilter>().sharedMesh = _coinMesh;
            MeshRenderer renderer = coin.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _coinMaterial;
            // No shadow from a tiny lifted coin.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            coin.SetActive(false);

            letter = null;
            FindLettering();
            if (_font == null || _letterMaterial == null)
                return coin.transform;

            GameObject name = new GameObject("Letter");
            name.transform.SetParent(coin.transform, false);
            // Lifted just above the coin's top face at 0.0016, so it does not fight the face for
            // depth.
            name.transform.localPosition = Vector3.up * 0.0019f;
            // Turned to lie flat, reading upwards.
            name.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            letter = name.AddComponent<TextMesh>();
            letter.font = _font;
            letter.fontSize = 96;
            letter.fontStyle = FontStyle.Bold;
            // Same sizing rule as when the letters change: 96 / 10 = 9.6, so the glyph is about
            // 0.013 m tall on a 0.014 m radius coin.
            letter.characterSize = LetterHeight / 9.6f;
            letter.anchor = TextAnchor.MiddleCenter;
            letter.alignment = TextAlignment.Center;
            letter.richText = false;
            letter.color = LetterColor;
            letter.text = string.Empty;
            MeshRenderer textRenderer = name.GetComponent<MeshRenderer>();
            if (textRenderer != null)
            {
                textRenderer.sharedMaterial = _letterMaterial;
                textRenderer.shadowCastingMode = ShadowCastingMode.Off;
                textRenderer.receiveShadows = false;
            }

            return coin.transform;
        }

        // Taken from the course kit's tee sign where it has one; otherwise the built-in font with a material of its own.
        void FindLettering()
        {
            if (_letteringLookedUp) return;
            _letteringLookedUp = true;
            CourseKit kit = _course != null ? _course.Kit : null;
            TextMesh teeSign = kit != null && kit.teeSign != null ? kit.teeSign.GetComponentInChildren<TextMesh>(true) : null;
            MeshRenderer signRenderer = teeSign != null ? teeSign.GetComponent<MeshRenderer>() : null;
            // Borrowed from the tee sign only when both font and material are there; a borrowed
            // material is never destroyed here.
            if (teeSign != null && teeSign.font != null && signRenderer != null && signRenderer.sharedMaterial != null)
            {
                _font = teeSign.font;
                _letterMaterial = signRenderer.sharedMaterial;
                return;
            }

            _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Shader worldText = Shader.Find("LannoRex/WorldText");
            // Without the shader or the font, the coins get no letter at all.
            if (_font == null || worldText == null || _font.material == null) return;

            _ownLetterMaterial = new Material(worldText) { name = "Ball marker lettering", hideFlags = HideFlags.DontSave };
            _ownLetterMaterial.SetTexture("_MainTex", _font.material.mainTexture);
            _ownLetterMaterial.SetColor("_Color", Color.white);
            _letterMaterial = _ownLetterMaterial;
        }

        static Material Lit(string name, Color color, float smoothness)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            // Falls back to the built-in Standard shader where the pipeline's Lit shader is not
            // found.
            Material material = new Material(shader != null ? shader : Shader.Find("Standard")) { name = name };
            material.SetColor("_BaseColor", color);
            material.color = color;
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            return material;
        }

        static Mesh CoinMesh()
        {
            // A lid fan round a centre point plus a rim of quads; the first and last points repeat
            // so the seam closes. 1 + 29 + 58 = 88 vertices and 28 * 3 + 28 * 6 = 252 indices.
            // There is no bottom face, as it lies on the ground.
            const int sides = 28;
            List<Vector3> vertices = new List<Vector3>(88);
            List<Vector3> normals = new List<Vector3>(vertices.Capacity);
            List<int> triangles = new List<int>(252);
            vertices.Add(Vector3.up * CoinThickness);
            normals.Add(Vector3.up);
            for (int segment = 0; segment <= sides; segment++)
            {
                float angle = segment * Mathf.PI * 2f / sides;
                vertices.Add(new Vector3(Mathf.Cos(angle) * CoinRadius, CoinThickness, Mathf.Sin(angle) * CoinRadius));
                normals.Add(Vector3.up);
            }

            for (int segment = 0; segment < sides; segment++)
            {
                triangles.Add(0);
                triangles.Add(2 + segment);
                triangles.Add(1 + segment);
            }

            int rim = vertices.Count;
            for (int segment = 0; segment <= sides; segment++)
            {
                float angle = segment * Mathf.PI * 2f / sides;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                vertices.Add(outward * CoinRadius);
                vertices.Add(outward * CoinRadius + Vector3.up * CoinThickness);
                normals.Add(outward);
                normals.Add(outward);
            }

            for (int segment = 0; segment < sides; segment++)
            {
                int low = rim + segment * 2;
                int lowNext = low + 1;
                int high = low + 2;
                int highNext = low + 3;
                triangles.Add(low);
                triangles.Add(lowNext);
                triangles.Add(high);
                triangles.Add(high);
                triangles.Add(lowNext);
                triangles.Add(highNext);
            }

            Mesh mesh = new Mesh { name = "Ball marker" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        sealed class Shown
        {
            public GameObject Root;
            public Transform Ball;
            public Renderer[] BallRenderers;
            public Transform Coin;
            public TextMesh Letter;
            public Label Tag;
            public Vector3 Contact;
            public bool Marked;
            public bool Showing;
            public string Text;
            public string Letters;
            public Color? Tint;
            public bool Tinted;
            public float Distance;
            public float DrawnRadius;
            public Vector2 TagSize;
            public bool TagShown;
            public float TagAlpha = -1f;
            /// <summary>
            /// NaN until first placed, so the first position is always written.
            /// </summary>
            public Vector2 TagAt = new Vector2(float.NaN, float.NaN);
        }
    }
}
