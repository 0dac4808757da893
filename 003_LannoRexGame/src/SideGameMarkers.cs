/*
 * Plants a small flag and a floating screen tag for each side game's current leader on the hole
 * being played, and feeds tee shots into the scorecard's side-game record. Start subscribes to
 * shot start and finish, mulligan, hole restart, settings and hole-built events. A tee shot's
 * start binds the card, hole and shooter; its finish marks each enabled game as played, snapshots
 * the prior state for undo and offers a mark. A mulligan puts the snapshots back, and a restart
 * clears the hole. Refresh reads the leader per game and shows or hides markers, while LateUpdate
 * keeps the tags over their flags on screen; meshes and materials are built lazily, shared by both
 * markers and destroyed in OnDestroy.
 */
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// Closest To The Pin / Long Drive on the course — a small flag in this
    /// round's colours, planted where the point was won. Closest sits beside
    /// the ball, or beside the cup when holed; long drive beside the ball.
    /// Both vanish when the competition turns off, the points go, or the
    /// hole is restarted.
    ///
    /// The point lives only on the Scorecard.
    /// </summary>
    public sealed class SideGameMarkers : MonoBehaviour
    {
        private const string LogCategory = "Side games";
        /// <summary>
        /// Pole height in metres; the pennant mesh also hangs from this height.
        /// </summary>
        private const float PoleHeight = 0.55f;
        private const float PoleRadius = 0.008f;
        private const float PennantLength = 0.2f;
        private const float PennantDepth = 0.12f;
        /// <summary>
        /// Sideways offset in metres from a ball's resting point, so the flag does not sit on the
        /// ball.
        /// </summary>
        private const float BesideBall = 0.3f;
        /// <summary>
        /// Offset in metres back from the cup for a holed mark, so the flag stands clear of the
        /// hole's own flag.
        /// </summary>
        private const float BesideCup = 0.45f;
        private static readonly Color PoleColor = new Color(0.92f, 0.92f, 0.9f);
        /// <summary>
        /// Pennant colours per game; the pole colour is shared by both markers.
        /// </summary>
        private static readonly Color ClosestColor = new Color(0.96f, 0.78f, 0.16f);
        private static readonly Color DriveColor = new Color(0.25f, 0.55f, 0.9f);

        /// <summary>
        /// All found once in Start, and any may stay null, so each use checks for it.
        /// </summary>
        private CoursePlayer _course;
        private HoleController _hole;
        private ShotController _shots;
        private PlayerTurns _turns;
        private LannoRexApp _app;

        // What each finished shot settled: the leader it displaced and whether
        // this very shot played the game, so a mulligan can retract both.
        private readonly Undo[] _undo = new Undo[2];
        private struct Undo
        {
            public bool Set;
            public Scorecard Card;
            public int Hole;
            /// <summary>
            /// The leader before this shot was offered, or null if the hole had none, restored as
            /// is by a mulligan.
            /// </summary>
            public SideGameMark? Leader;
            public bool Played;
        }

        // Binding the play at shot start keeps a long drive honest after the
        // ball has gone: the hole is the one the swing came from.
        private Scorecard _shotCard;
        private int _shotHole;
        /// <summary>
        /// The turn index of the player who swung, read before the turn can move on.
        /// </summary>
        private int _shooter;

        private Mesh _pole;
        private Mesh _pennant;
        private Material _poleMaterial;
        private VisualElement _hudRoot;
        /// <summary>
        /// One marker per side game, indexed by the game's value and created on its first Show.
        /// </summary>
        private readonly Marker[] _markers = new Marker[2];
        private sealed class Marker
        {
            public Transform Root;
            public Material Pennant;
            public Label Tag;
            public string Text;
            public bool Shown;
            /// <summary>
            /// The grounded world point of the flag's foot, projected each frame to place the tag.
            /// </summary>
            public Vector3 Base;
        }

        /// <summary>
        /// Disables itself when there is no CoursePlayer, or when a drill or watched round is
        /// running, so none of the handlers are ever wired.
        /// </summary>
        private void Start()
        {
            _course = GetComponent<CoursePlayer>();
            // A drill or a watched round keeps its flags out of it.
            if (_course == null || _course.Drill != null || _course.Watcher != null)
            {
                enabled = false;
                return;
            }
            _hole = FindFirstObjectByType<HoleController>();
            _shots = FindFirstObjectByType<ShotController>();
            _turns = _course.Turns;
            _app = _shots != null ? _shots.App : FindFirstObjectByType<LannoRexApp>();
            if (_shots != null) _shots.ShotStarted += HandleShotStarted;
            // With PlayerTurns present, ShotCounted is used instead of ShotFinished, so the finish
            // handler runs once per shot and never through both events.
            if (_turns != null) _turns.ShotCounted += HandleShotFinished;
            else if (_shots != null) _shots.ShotFinished += HandleShotFinished;
            if (_hole != null) _hole.Restarted += HandleRestarted;
            if (_turns != null) _turns.MulliganTaken += HandleMulligan;
            if (_app != null) _app.SettingsChanged += Refresh;
            _course.HoleBuilt += Refresh;
            // Runs once now, so leaders already on the card for the current hole show at once.
            Refresh();
        }

        /// <summary>
        /// Detaches from both finish events, since only one was attached; removing a handler that
        /// was never added is a no-op for C# events.
        /// </summary>
        private void OnDestroy()
        {
            if (_shots != null)
            {
                _shots.ShotStarted -= HandleShotStarted;
                _shots.ShotFinished -= HandleShotFinished;
            }
            if (_hole != null) _hole.Restarted -= HandleRestarted;
            if (_turns != null)
            {
                _turns.MulliganTaken -= HandleMulligan;
                _turns.ShotCounted -= HandleShotFinished;
            }
            if (_app != null) _app.SettingsChanged -= Refresh;
            if (_course != null) _course.HoleBuilt -= Refresh;
            foreach (Marker marker in _markers)
            {
                if (marker == null) continue;
                // Tags live in the scorecard's UI tree, not under this object, so they must be
                // removed explicitly.
                marker.Tag?.RemoveFromHierarchy();
                if (marker.Pennant != null) Destroy(marker.Pennant);
                if (marker.Root != null) Destroy(marker.Root.gameObject);
            }
            if (_pole != null) Destroy(_pole);
            if (_pennant != null) Destroy(_pennant);
            if (_poleMaterial != null) Destroy(_poleMaterial);
        }

        /// <summary>Side games run with two or more players, outside a tournament.</summary>
        private bool Playing =>
            _course != null && _course.Card != null && _course.Course != null &&
            _app != null && _app.PlayerCount >= 2 &&
            string.IsNullOrEmpty(RoundRecorder.SelectedTournamentId) &&
            !TourWeekEntry.IsEntering;

        /// <summary>
        /// Settings being null counts as off for both games.
        /// </summary>
        private bool IsOn(SideGame game) =>
            (_app != null ? _app.Settings : null) is { } settings &&
            (game == SideGame.ClosestToPin ? settings.closestToPin : settings.longDrive);

        /// <summary>
        /// Each new swing clears the undo slots, so a mulligan retracts only the latest shot. Only
        /// a tee shot on an unfinished hole in a playing round binds the card, hole and shooter.
        /// </summary>
        private void HandleShotStarted(Shot shot, ShotResult result)
        {
            ClearUndo();
            _shotCard = null;
            if (!Playing || _hole == null || !_hole.OnTee || _hole.IsHoledOut)
            {
                return;
            }
            _shotCard = _course.Card;
            _shotHole = _course.HoleIndex;
            _shooter = _turns != null ? _turns.ActiveIndex : 0;
        }

        private void HandleShotFinished(Shot shot, ShotResult result)
        {
            Scorecard card = _shotCard;
            _shotCard = null;
            // Drops the shot when the card or hole has changed since the swing, e.g. after moving
            // to another hole, or when side games stopped applying.
            if (card == null || result == null || card != _course.Card ||
                _shotHole != _course.HoleIndex || !Playing)
            {
                return;
            }

            // A ball given as a gimme is not counted as holed.
            bool gimme = _hole.IsHoledOut && _hole.GimmeFromMeters > 0;
            bool holed = _hole.LastOutcome == HoleOutcome.HoledOut && !gimme;
            for (int i = 0; i < _markers.Length; i++)
            {
                SideGame game = (SideGame)i;
                // Skips games that are switched off or are not played on this hole under the
                // rules, leaving their undo slot untouched.
                if (!IsOn(game) || !SideGameRules.PlayedOn(game, _course.Course, card.Holes, _shotHole))
                {
                    continue;
                }
                SideGameCard cards = card.SideGames;
                // Taken before Play and Offer change the card, so a mulligan can restore the exact
                // prior leader and played flag.
                _undo[i] = new Undo
                {
                    Set = true,
                    Card = card,
                    Hole = _shotHole,
                    Leader = cards.LeaderOn(game, _shotHole),
                    Played = cards.PlayedOn(game, _shotHole),
                };
                // The hole counts as played for this game even when the shot itself does not
                // qualify.
                cards.Play(game, _shotHole);
                if (!Counts(game, result.RestSurface, _hole.LastOutcome, holed, gimme))
                {
                    continue;
                }
                SideGameMark mark = new SideGameMark
                {
                    Player = _shooter,
                    Holed = game == SideGame.ClosestToPin && holed,
                    // Holed, the point is the cup.
                    At = holed ? _hole.CupPosition : result.RestPosition,
                };
                if (game == SideGame.ClosestToPin)
                {
                    // Holed gives 0 m; a gimme gives the gimme distance, e.g. 0.8; otherwise the
                    // horizontal gap, e.g. rest 3 m east and 4 m north of the cup gives 5 m.
                    mark.Meters = holed
                        ? 0
                        : (gimme ? _hole.GimmeFromMeters
                                 : (_hole.CupPosition - result.RestPosition).HorizontalMagnitude);
                }
                else
                {
                    // Long drive is measured by the shot's total distance, not from the cup.
                    mark.Meters = result.TotalDistance;
                }
                // Only a mark the card accepts is logged; either way the markers are refreshed
                // after the loop.
                if (!cards.Offer(game, _shotHole, mark))
                {
                    continue;
                }
                GolfLog.Info(LogCategory,
                    $"{SideGameText.Name(game)} on hole {_shotHole + 1}: " +
                    $"{SideGameText.Tag(game, NameOf(_shooter), mark, Units)}.");
            }
            Refresh();
        }

        /// <summary>
        /// Whether a shot counts for the game, judged by the rules from where
        /// the ball came to rest and how the hole stands.
        /// </summary>
        public static bool Counts(SideGame game, SurfaceType rest, HoleOutcome outcome,
                                   bool holed, bool gimme)
        {
            // A shot passes when the ball is still in play or was conceded as a gimme; surfaces
            // are reduced to green and fairway flags for the rules.
            bool passed = outcome == HoleOutcome.InPlay || gimme;
            return SideGameRules.Counts(game,
                holed, rest == SurfaceType.Green, rest == SurfaceType.Fairway, passed);
        }

        /// <summary>
        /// Restores both games' snapshots from the last tee shot, then clears them so a second
        /// mulligan does nothing more.
        /// </summary>
        private void HandleMulligan()
        {
            _shotCard = null;
            for (int i = 0; i < _undo.Length; i++)
            {
                Undo undo = _undo[i];
                if (undo.Set && undo.Card != null)
                {
                    undo.Card.SideGames.Set((SideGame)i, undo.Hole, undo.Leader, undo.Played);
                }
            }
            ClearUndo();
            Refresh();
        }

        private void HandleRestarted()
        {
            // Undo is cleared first so a later mulligan cannot bring back marks from before the
            // restart.
            ClearUndo();
            _shotCard = null;
            // A fresh hole is a fresh attempt at it.
            if (_course != null && _course.Card != null)
            {
                // Removes both games' results for the current hole on the card; Refresh then hides
                // the flags.
                _course.Card.SideGames.ClearHole(_course.HoleIndex);
            }
            Refresh();
        }

        private void ClearUndo()
        {
            for (int i = 0; i < _undo.Length; i++)
            {
                _undo[i] = default;
            }
        }

        /// <summary>
        /// Yards when there are no settings.
        /// </summary>
        private DistanceUnit Units => _app != null && _app.Settings != null
            ? _app.Settings.units
            : DistanceUnit.Yards;

        /// <summary>
        /// Falls back to a one-based "Player n" label without turns, and shortens the name to 9
        /// characters.
        /// </summary>
        private string NameOf(int player) =>
            ScorecardPanel.ShortName(_turns != null ? _turns.NameOf(player) : $"Player {player + 1}", 9);

        /// <summary>
        /// Re-reads the card: what shows is whatever the current hole says it
        /// has won, so restoring a hole brings its flags back and moving on
        /// lets them go.
        /// </summary>
        private void Refresh()
        {
            // The card is the only source: a hole with no leader or a game switched off hides its
            // marker, whatever was shown before.
            for (int i = 0; i < _markers.Length; i++)
            {
                SideGame game = (SideGame)i;
                SideGameMark? mark = !Playing || !IsOn(game) || _course.Card == null
                    ? null
                    : _course.Card.SideGames.LeaderOn(game, _course.HoleIndex);
                if (mark != null) Show(i, game, mark.Value);
                else Hide(i);
            }
        }

        private void Show(int index, SideGame game, SideGameMark mark)
        {
            // Creates the marker on first use; without a hole controller it stays hidden and
            // inactive.
            Marker marker = _markers[index] ??= Make(game);
            if (marker.Root == null || _hole == null) return;
            Vector3 cup = VectorConversions.ToUnity(_hole.CupPosition);
            Vector3 proud = VectorConversions.ToUnity(mark.At);
            // Flattened direction from the mark to the cup; under 1 cm (squared length 1e-4) it
            // falls back to world forward. A holed mark sits at the cup, so it always uses the
            // fallback: the flag stands 0.45 m on the cup's minus-z side.
            Vector3 toward = cup - proud;
            toward.y = 0;
            Vector3 outward = toward.sqrMagnitude > 1e-4f
                ? toward.normalized : Vector3.forward;
            Vector3 sideways = Vector3.Cross(Vector3.up, outward);
            Vector3 place = mark.Holed
                ? cup - outward * BesideCup
                : proud + sideways * BesideBall;
            // Height is resampled from the terrain, so the flag's foot sits on the ground whatever
            // height the mark carries.
            place.y = (float)_hole.Ground.Sample(place.x, place.z).Height;

            marker.Base = place;
            // The marker's forward faces the cup, so the pennant, built along local +x, points off
            // to the side.
            marker.Root.SetPositionAndRotation(place, Quaternion.LookRotation(outward, Vector3.up));
            marker.Root.gameObject.SetActive(true);
            marker.Shown = true;
            string text = SideGameText.Tag(game, NameOf(mark.Player), mark, Units);
            if (marker.Text != text)
            {
                // The readout only ever changes with the leader — dressing it
                // every frame would churn the UI for nothing.
                marker.Text = text;
                if (marker.Tag != null) marker.Tag.text = text;
            }
        }

        /// <summary>
        /// Also hides the tag, which LateUpdate skips while the marker is not shown.
        /// </summary>
        private void Hide(int index)
        {
            Marker marker = _markers[index];
            if (marker == null) return;
            marker.Shown = false;
            if (marker.Root != null) marker.Root.gameObject.SetActive(false);
            if (marker.Tag != null) marker.Tag.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// The tag stays hidden while the point sits beyond the camera view's
        /// edges or behind it.
        /// </summary>
        private void LateUpdate()
        {
            // LateUpdate runs after the camera has moved this frame, so tags track the current
            // view.
            Camera camera = Camera.main;
            for (int i = 0; i < _markers.Length; i++)
            {
                Marker marker = _markers[i];
                if (marker == null || !marker.Shown) continue;
                // Creates the tag on demand, and again if the UI tree was rebuilt and the old
                // label lost its panel.
                if (marker.Tag == null || marker.Tag.panel == null)
                {
                    AttachTag(marker);
                }
                if (marker.Tag == null || marker.Tag.panel == null) continue;
                bool visible = camera != null;
                if (visible)
                {
                    Vector3 screen = camera.WorldToViewportPoint(marker.Base);
                    // Visible only in front of the camera (z > 0) and inside a margin: 2% off the
                    // sides, 6% off the bottom and 4% off the top.
                    visible = screen.z > 0f && screen.x > 0.02f && screen.x < 0.98f
                        && screen.y > 0.06f && screen.y < 0.96f;
                }
                marker.Tag.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                if (!visible) continue;
                Vector2 panel = RuntimePanelUtils.CameraTransformWorldToPanel(
                    marker.Tag.panel, marker.Base, camera);
                // Panel coordinates are turned into the HUD root's local space, because the label
                // is positioned absolutely inside it.
                Vector2 local = _hudRoot.WorldToLocal(panel);
                marker.Tag.style.left = local.x;
                // 4 px below the flag's foot; the translate set in AttachTag centres it
                // horizontally.
                marker.Tag.style.top = local.y + 4f;
            }
        }

        private void AttachTag(Marker marker)
        {
            // The HUD root is looked up again only when it is missing or detached, preferring the
            // "hud-root" element and falling back to the document root.
            if (_hudRoot == null || _hudRoot.panel == null)
            {
                ScorecardPanel panel = FindFirstObjectByType<ScorecardPanel>();
                UIDocument document = panel != null ? panel.GetComponent<UIDocument>() : null;
                VisualElement root = document != null ? document.rootVisualElement : null;
                _hudRoot = root != null ? (root.Q("hud-root") ?? root) : null;
            }
            if (_hudRoot == null) return;
            marker.Tag?.RemoveFromHierarchy();
            // Picking is ignored so the tag never takes clicks, and rich text is off so player
            // names show literally.
            marker.Tag = new Label(marker.Text ?? string.Empty) { pickingMode = PickingMode.Ignore };
            marker.Tag.enableRichText = false;
            marker.Tag.AddToClassList("pin-tag");
            marker.Tag.style.position = Position.Absolute;
            marker.Tag.style.translate = new StyleTranslate(new Translate(Length.Percent(-50), 0));
            marker.Tag.style.display = DisplayStyle.None;
            // Behind the rest of the HUD.
            _hudRoot.Insert(0, marker.Tag);
        }

        /// <summary>A little pennant on a short pole — the hole's flag in miniature.</summary>
        private Marker Make(SideGame game)
        {
            // The shared pole material comes from MakeMeshes; the pennant gets its own material
            // per game for its colour, which OnDestroy frees.
            Marker marker = new Marker();
            MakeMeshes();
            GameObject root = new GameObject(game == SideGame.ClosestToPin
                ? "Closest To The Pin Marker" : "Long Drive Marker");
            // Parented under this object, so the flag moves and is destroyed with it.
            root.transform.SetParent(transform, false);
            marker.Root = root.transform;

            GameObject pole = new GameObject("Pole");
            pole.transform.SetParent(root.transform, false);
            pole.AddComponent<MeshFilter>().sharedMesh = _pole;
            MeshRenderer poleRenderer = pole.AddComponent<MeshRenderer>();
            poleRenderer.sharedMaterial = _poleMaterial;
            poleRenderer.shadowCastingMode = ShadowCastingMode.On;

            marker.Pennant = Lit(
                game == SideGame.ClosestToPin ? "Closest to the pin pennant" : "Long drive pennant",
                game == SideGame.ClosestToPin ? ClosestColor : DriveColor);
            GameObject flag = new GameObject("Pennant");
            flag.transform.SetParent(root.transform, false);
            flag.AddComponent<MeshFilter>().sharedMesh = _pennant;
            MeshRenderer flagRenderer = flag.AddComponent<MeshRenderer>();
            flagRenderer.sharedMaterial = marker.Pennant;
            flagRenderer.shadowCastingMode = ShadowCastingMode.On;

            // Built inactive; Show activates it once it is placed.
            root.SetActive(false);
            return marker;
        }

        /// <summary>
        /// Creates each shared asset only once, whichever marker is made first.
        /// </summary>
        private void MakeMeshes()
        {
            if (_pole == null) _pole = Pole();
            if (_pennant == null) _pennant = Pennant();
            if (_poleMaterial == null) _poleMaterial = Lit("Side game marker pole", PoleColor);
        }

        private static Material Lit(string name, Color color)
        {
            // Prefers the URP Lit shader, falling back to Standard when URP's is not found.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            Material material = new Material(shader) { name = name };
            // Both are set: _BaseColor for URP Lit, and material.color for Standard.
            material.SetColor("_BaseColor", color);
            material.color = color;
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.3f);
            return material;
        }

        /// <summary>An eight-sided pole standing on the ground, local y from 0 up.</summary>
        private static Mesh Pole()
        {
            const int sides = 8;
            // With 8 sides, this is 9 bottom and 9 top ring vertices plus a tip, 19 in all, and 72
            // triangle indices: two wall triangles and one top cap triangle per side, with no
            // bottom cap.
            var vertices = new Vector3[(sides + 1) * 2 + 1];
            var triangles = new int[sides * 9];
            for (int i = 0; i <= sides; i++) // a duplicate seam vertex closes the ring
            {
                float angle = i * Mathf.PI * 2f / sides;
                Vector3 ring = new Vector3(Mathf.Cos(angle) * PoleRadius, 0f, Mathf.Sin(angle) * PoleRadius);
                vertices[i] = ring;
                vertices[sides + 1 + i] = ring + Vector3.up * PoleHeight;
            }
            int tip = vertices.Length - 1;
            vertices[tip] = Vector3.up * PoleHeight;
            for (int i = 0; i < sides; i++)
            {
                // a and b are adjacent bottom vertices, and c and d the top vertices above them;
                // the third triangle fans the top edge into the centre tip.
                int a = i, b = i + 1, c = sides + 1 + i, d = c + 1;
                int t = i * 9;
                triangles[t] = a; triangles[t + 1] = c; triangles[t + 2] = b;
                triangles[t + 3] = b; triangles[t + 4] = c; triangles[t + 5] = d;
                triangles[t + 6] = c; triangles[t + 7] = tip; triangles[t + 8] = d;
            }
            Mesh mesh = new Mesh { name = "Side game marker pole", vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>One flat triangle off the pole's side, visible from both sides.</summary>
        private static Mesh Pennant()
        {
            // The triangle runs from the top of the pole (0.55 m) down to 0.43 m on the pole, with
            // its point 0.2 m out at 0.49 m.
            Vector3 tip = new Vector3(PennantLength, PoleHeight - 0.06f, 0f);
            Vector3 top = new Vector3(0f, PoleHeight, 0f);
            Vector3 hang = new Vector3(0f, PoleHeight - 0.12f, 0f);
            // The three corners are duplicated with opposite normals and reversed winding (0,1,2
            // then 3,5,4), so each face is lit correctly from its own side.
            Mesh mesh = new Mesh
            {
                name = "Side game marker pennant",
                vertices = new[] { top, tip, hang, top, tip, hang },
                normals = new[]
                {
                    Vector3.back, Vector3.back, Vector3.back,
                    Vector3.forward, Vector3.forward, Vector3.forward,
                },
                triangles = new[] { 0, 1, 2, 3, 5, 4 },
            };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
