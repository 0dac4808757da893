using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The club data card: what the club did at impact (speed, smash, attack, path, face, loft,
    /// spin loft), and the clubface drawn from behind with the strikes marked where they met it.
    /// When the device reads the ball only, club speed (and, with measured spin, the angles) are
    /// shown as estimates.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class ClubDataPanel : MonoBehaviour
    {
        [SerializeField] private ShotController controller;

        /// <summary>Optional: which kind of club is in hand (a driver's face is drawn for a driver).</summary>
        [Tooltip("Optional: which kind of club is in hand (a driver's face is drawn for a driver).")]
        [SerializeField] private ClubSelection clubs;

        private VisualElement _card;
        private VisualElement _face;
        private ClubSwingView _swing;
        private Label _shape, _speed, _smash, _attack, _path, _faceAngle, _faceToPath,
                      _loft, _spinLoft, _impactText, _leftSide, _rightSide,
                      _speedTitle, _ballOnlyNote, _pathTitle, _faceTitle, _faceToPathTitle;
        private VisualElement _impact;
        private List<VisualElement> _tiles = new List<VisualElement>();

        /// <summary>How many strikes are remembered.</summary>
        private const int Remembered = 32;

        /// <summary>Most marks on the face at once.</summary>
        private const int Drawn = 8;

        private readonly List<Strike> _strikes = new List<Strike>();
        private int _player;

        /// <summary>Which kind of club the current marks are drawn for.</summary>
        private ClubCategory _category = ClubCategory.Iron;

        /// <summary>The unit the face impact readings are taken in.</summary>
        private ImpactUnit _impactUnits = ImpactUnit.Millimeters;

        /// <summary>The remembered strikes that are drawn, newest first.</summary>
        private readonly List<int> _toDraw = new List<int>();

        /// <summary>Whether the active player is left-handed.</summary>
        private bool _leftHanded;

        /// <summary>One marked blow at the face.</summary>
        private struct Strike
        {
            public double Horizontal;
            public double Vertical;
            public string Source;
            public ClubCategory Category;
            public int Player;
        }

        private void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            _card = root?.Q<VisualElement>("delivery-card");
            if (_card == null) return;

            // Any swing view and ball-only note left from an earlier enable are removed before new
            // ones are added. Without this, each re-enable would add duplicates.
            _card.Q<ClubSwingView>()?.RemoveFromHierarchy();
            _swing = new ClubSwingView();
            // Inserted at index 1, so the card must already have at least one child. Insert throws
            // when the index is past the child count.
            _card.Insert(1, _swing);

            _face = root.Q<VisualElement>("delivery-impact-face");
            _shape = root.Q<Label>("delivery-shape");
            _speed = root.Q<Label>("delivery-speed");
            _smash = root.Q<Label>("delivery-smash");
            _attack = root.Q<Label>("delivery-attack");
            _path = root.Q<Label>("delivery-path");
            _faceAngle = root.Q<Label>("delivery-face");
            _faceToPath = root.Q<Label>("delivery-facetopath");
            _loft = root.Q<Label>("delivery-loft");
            _spinLoft = root.Q<Label>("delivery-spinloft");
            _impactText = root.Q<Label>("delivery-impact-text");
            _leftSide = root.Q<Label>("delivery-impact-left");
            _rightSide = root.Q<Label>("delivery-impact-right");
            _tiles = _card.Query<VisualElement>(className: "delivery-tile").ToList();
            // Each tile's title is the "tile-label" label inside the value label's parent, which
            // is the tile itself. ShowWhole relabels these titles as estimates.
            _speedTitle = _speed?.parent?.Q<Label>(className: "tile-label");
            _pathTitle = _path?.parent?.Q<Label>(className: "tile-label");
            _faceTitle = _faceAngle?.parent?.Q<Label>(className: "tile-label");
            _faceToPathTitle = _faceToPath?.parent?.Q<Label>(className: "tile-label");
            _impact = root.Q<VisualElement>("delivery-impact");

            _card.Q<Label>("delivery-ball-only")?.RemoveFromHierarchy();
            // Rich text is turned off so the device name in the note is shown literally.
            _ballOnlyNote = new Label { name = "delivery-ball-only", pickingMode = PickingMode.Ignore, enableRichText = false };
            _ballOnlyNote.AddToClassList("card-note");
            _ballOnlyNote.AddToClassList("delivery-ball-only");
            _ballOnlyNote.style.whiteSpace = WhiteSpace.Normal;
            _ballOnlyNote.style.alignSelf = Align.Center;
            _ballOnlyNote.style.flexShrink = 1;
            (_card.Q(className: "delivery-body") ?? _card).Add(_ballOnlyNote);
            _ballOnlyNote.style.display = DisplayStyle.None;
            if (_face != null) _face.generateVisualContent += DrawFace;

            if (controller != null)
            {
                controller.ShotStarted += HandleShot;
                controller.BallReady += HandleBallReady;
            }
            _card.style.display = DisplayStyle.None;          // hidden until a shot is shown
        }

        private void OnDisable()
        {
            _swing?.RemoveFromHierarchy();
            _swing = null;
            if (_face != null) _face.generateVisualContent -= DrawFace;
            if (controller != null)
            {
                controller.ShotStarted -= HandleShot;
                controller.BallReady -= HandleBallReady;
            }
        }

        /// <summary>Each shot that starts is shown on the card.</summary>
        private void HandleShot(Shot shot, ShotResult result) => Show(shot);

        /// <summary>With the ball ready and no shot in play, the card is hidden.</summary>
        private void HandleBallReady()
        {
            // A shot still in play keeps the card up. It is hidden only once the ball is ready and
            // there is no current shot.
            if (controller.CurrentShot == null && _card != null)
                _card.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Shows either the whole card, or only the speed tile (and, when <paramref name="estimatedAngles"/>,
        /// the path, face and face-to-path tiles) with their titles marked as estimates.
        /// </summary>
        /// <param name="whole">Whether to show the whole card.</param>
        /// <param name="estimatedAngles">Whether the angle tiles are shown as estimates.</param>
        private void ShowWhole(bool whole, bool estimatedAngles)
        {
            foreach (var tile in _tiles)
            {
                // The speed tile is always shown. The path, face and face-to-path tiles are shown
                // only when angles are estimated, and every tile is shown on the whole card.
                var shown = whole
                    || (_speed != null && tile == _speed.parent)
                    || (estimatedAngles && (tile == _path?.parent || tile == _faceAngle?.parent
                    || tile == _faceToPath?.parent));
                tile.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (_impact != null) _impact.style.display = whole ? DisplayStyle.Flex : DisplayStyle.None;
            // The titles are rewritten on every call, so showing the whole card again removes the
            // "(EST.)" marks left from a ball-only shot.
            if (_speedTitle != null) _speedTitle.text = whole ? "CLUB SPEED" : "CLUB SPEED (EST.)";
            if (_pathTitle != null) _pathTitle.text = whole ? "PATH" : "PATH (EST.)";
            if (_faceTitle != null) _faceTitle.text = whole ? "FACE" : "FACE (EST.)";
            if (_faceToPathTitle != null) _faceToPathTitle.text = whole ? "FACE TO PATH" : "FACE TO PATH (EST.)";
            if (_ballOnlyNote != null)
                _ballOnlyNote.style.display = whole ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// This compares the inline style only. A card never given an inline display value reads as
        /// not shown.
        /// </summary>
        public bool IsShown => _card != null && _card.style.display == DisplayStyle.Flex;
        public int StrikeCount => _strikes.Count;

        /// <summary>A club's data straight from the shot (also how a test drives the card). Null = nothing to show.</summary>
        public void Show(Shot shot)
        {
            if (_card == null) return;

            var app = controller != null ? controller.App : null;
            // Path and face angles are mirrored for left-handed players, so a positive value
            // always means IN-OUT or OPEN in the player's own terms.
            _leftHanded = app != null && app.ActivePlayer.handedness == Handedness.Left;
            _impactUnits = app != null && app.Settings != null ? app.Settings.faceImpactUnits : ImpactUnit.Millimeters;

            var found = app == null || app.Settings == null || app.Settings.showClubData;
            // The impact units are observed even when club data is hidden.
            ImpactUnitMemory.Observe(shot);
            // Chip shots and hidden club data give a null insight, which hides the card below.
            var insight = found && shot != null && shot.Kind != ShotKind.Putt
                ? ClubInsight.Of(shot, _leftHanded ? Handedness.Left : Handedness.Right,
                    ImpactUnitMemory.MillimetersPerUnit(shot.Source, _impactUnits))
                : null;
            var units = app != null && app.Settings != null ? app.Settings.units : DistanceUnit.Yards;
            // A ball-only device gives an empty insight. In that case the card shows estimates
            // instead of hiding. If ShowBallOnly finds no speed it returns false, and the code
            // falls through to the hide branch below.
            if (insight != null && insight.IsEmpty && DirectLink.BallOnly && ShowBallOnly(shot, insight, units))
                return;

            if (insight == null || insight.IsEmpty)
            {
                _swing?.SetShot(null, _leftHanded, ClubCategory.Iron);
                _card.style.display = DisplayStyle.None;              // nothing to show
                return;
            }
            ShowWhole(true, false);

            _player = app != null ? app.ActivePlayerIndex : 0;
            _category = clubs != null && clubs.Current != null ? clubs.Current.Category : ClubCategory.Iron;
            _swing?.SetShot(insight, _leftHanded, _category);
            // Set shows "–" for any value that is missing, so a tile is never left holding the
            // previous shot's number.
            Set(_speed, insight.ClubSpeedMps.HasValue ? UnitFormat.Speed(insight.ClubSpeedMps.Value, units) : null);
            Set(_smash, insight.SmashFactor.HasValue
                ? insight.SmashFactor.Value.ToString("F2", CultureInfo.InvariantCulture) : null);
            Set(_attack, insight.AngleOfAttackRad.HasValue
                ? Signed(insight.AngleOfAttackRad.Value, "UP", "DOWN") : null);
            Set(_path, insight.PathRad.HasValue ? Signed(Handed(insight.PathRad.Value), "IN-OUT", "OUT-IN") : null);
            Set(_faceAngle,
                insight.FaceToTargetRad.HasValue ? Signed(Handed(insight.FaceToTargetRad.Value), "OPEN", "CLOSED") : null);
            Set(_faceToPath,
                insight.FaceToPathRad.HasValue ? Signed(Handed(insight.FaceToPathRad.Value), "OPEN", "CLOSED") : null);
            Set(_loft, insight.DynamicLoftRad.HasValue ? UnitFormat.Angle(insight.DynamicLoftRad.Value) : null);
            Set(_spinLoft, insight.SpinLoftRad.HasValue ? UnitFormat.Angle(insight.SpinLoftRad.Value) : null);
            var analysis = controller != null ? controller.CurrentStrike : null;
            // A mishit puts the strike analysis title in front of the shot shape.
            Set(_shape, analysis != null && analysis.IsMishit ? analysis.Title + "   ·   " + insight.Shape : insight.Shape);
            // The impact side labels swap for a left-handed player to match the mirrored face
            // drawing.
            if (_leftSide != null) _leftSide.text = _leftHanded ? "HEEL" : "TOE";
            if (_rightSide != null) _rightSide.text = _leftHanded ? "TOE" : "HEEL";

            // Each strike read is remembered, so earlier marks stay on the face.
            _hasStrike = insight.HasImpact;
            if (_hasStrike)
            {
                _strikes.Add(new Strike
                {
                    Horizontal = insight.ImpactHorizontalRaw.Value, Vertical = insight.ImpactVerticalRaw.Value,
                    Source = shot.Source, Category = _category, Player = _player,
                });
                // Only the last Remembered (32) strikes are kept, with the oldest dropped first.
                // Drawing takes at most Drawn (8) of them.
                if (_strikes.Count > Remembered) _strikes.RemoveAt(0);
                Set(_impactText, ImpactWords(insight.ImpactTowardToeMm.Value, insight.ImpactUpMm.Value, units));
            }
            else Set(_impactText, "NOT READ");

            _card.style.display = DisplayStyle.Flex;
            _face?.MarkDirtyRepaint();
        }

        private bool _hasStrike;

        /// <summary>
        /// A device that reads the ball only: the card shows the estimated club speed (and, when
        /// available, estimated angles) with a note. Returns false when no speed can be estimated.
        /// </summary>
        private bool ShowBallOnly(Shot shot, ClubInsight insight, DistanceUnit units)
        {
            var held = clubs != null && clubs.Current != null ? clubs.Current
                : controller != null ? controller.ClubInHand : null;
            var club = ShotEstimates.ClubFor(shot.Ball, held);
            var speed = ShotEstimates.ClubSpeedMpsFor(shot, club);
            if (speed == null) return false;

            // No angles when this shot's spin was itself only estimated.
            var matches = controller == null || !controller.CurrentSpinEstimated || controller.CurrentShot != shot;
            var delivery = matches ? ShotEstimates.DeliveryFor(shot, club) : (EstimatedDelivery?)null;
            _swing?.SetShot(null, _leftHanded, ClubCategory.Iron);
            // The angles are estimated only when the device read the ball's spin from its flight.
            ShowWhole(false, delivery != null);
            Set(_speed, UnitFormat.Speed(speed.Value, units));
            if (delivery != null)
            {
                Set(_path, Signed(Handed(delivery.Value.PathRad), "IN-OUT", "OUT-IN"));
                Set(_faceAngle, Signed(Handed(delivery.Value.FaceToTargetRad), "OPEN", "CLOSED"));
                Set(_faceToPath, Signed(Handed(delivery.Value.FaceToPathRad), "OPEN", "CLOSED"));
            }
            Set(_shape, insight.Shape);
            if (_ballOnlyNote != null) _ballOnlyNote.text = BallOnlyNote(
                LannoRex.Core.DirectMonitors.SentenceName(DirectLink.Kind), delivery != null);
            // The strike flag is cleared so DrawFace does not mark a strike for a ball-only shot.
            // The remembered strikes stay in place for the next full reading.
            _hasStrike = false;

            _card.style.display = DisplayStyle.Flex;
            return true;
        }

        /// <summary>The note shown when a device reads the ball only, saying which values are estimates.</summary>
        public static string BallOnlyNote(string device, bool angles = false) => ("The "
            + device + " measures the ball only. "
            + (angles ? "Club speed, path and face are estimates from the ball's flight." : "Club speed is an estimate from the ball speed.")).ToUpperInvariant();

        private double Handed(double radians) =>
            _leftHanded ? -radians : radians;

        /// <summary>A signed angle worded for the player: 2.3° IN-OUT, 0.0°, 4.8° OUT-IN.</summary>
        public static string Signed(double radians, string positive, string negative)
        {
            var degrees = UnitConversion.RadToDeg(radians);
            // Anything under 0.05° would round to 0.0, so it is printed with no direction instead
            // of as "0.0° IN-OUT". For example, 0.04° gives "0.0°" and -2.26° gives "2.3° OUT-IN".
            if (Math.Abs(degrees) < 0.05) return "0.0°";
            return Math.Abs(degrees).ToString("F1", CultureInfo.InvariantCulture) + "° " + (degrees > 0 ? positive : negative);
        }

        /// <summary>Where it hit, in the player's words — inches with yards, millimetres otherwise.</summary>
        public static string ImpactWords(double towardToeMm, double upMm, DistanceUnit units)
        {
            // Yards go with inches and everything else goes with whole millimetres. For example,
            // 6.35 mm becomes "0.25 IN" or "6 MM".
            string Amount(double mm) => units == DistanceUnit.Yards
                ? (Math.Abs(mm) / 25.4).ToString("F2", CultureInfo.InvariantCulture) + " IN"
                : Math.Abs(mm).ToString("F0", CultureInfo.InvariantCulture) + " MM";
            var parts = new List<string>();
            // Offsets under 3 mm either way are treated as centred on that axis. When both are
            // under 3 mm the result is "CENTER".
            if (Math.Abs(towardToeMm) >= 3) parts.Add(Amount(towardToeMm) + (towardToeMm > 0 ? " TOE" : " HEEL"));
            if (Math.Abs(upMm) >= 3) parts.Add(Amount(upMm) + (upMm > 0 ? " HIGH" : " LOW"));
            return parts.Count > 0 ? string.Join("\n", parts) : "CENTER";
        }

        private static void Set(Label label, string text)
        {
            if (label != null) label.text = string.IsNullOrEmpty(text) ? "–" : text;
        }

        /// <summary>The club from behind the ball, to scale: grey, the centre marked, and the strikes where they met it.</summary>
        private void DrawFace(MeshGenerationContext context)
        {
            var canvas = context.visualElement.contentRect;
            // A canvas under 8 px either way is not drawn at all, since it would be too small for
            // a head.
            if (canvas.width < 8f || canvas.height < 8f) return;

            var painter = context.painter2D;
            // Woods and hybrids are drawn with the driver's lens-shaped outline and size, and they
            // never show the shaft or grooves.
            var driver = _category == ClubCategory.Driver || _category == ClubCategory.Wood || _category == ClubCategory.Hybrid;
            var width = driver ? 112f : 78f;
            var height = driver ? 56f : 52f;                 // from the bottom of its sole to the top of its face
            // Chooses the largest scale at which the head fits both ways, with room kept for the
            // shaft on an iron. For example, an iron on a 216×120 canvas gives min(216/108,
            // 120/86) ≈ 1.40 per mm.
            var scale = Mathf.Min(canvas.width / (width + (driver ? 10f : 30f)), canvas.height / (driver ? height + 8f : height * 1.5f + 8f));
            var middle = new Vector2(canvas.width * 0.5f, canvas.height * 0.5f);
            // From behind: the toe faces the right-handed player's right, the heel the left; a
            // left-handed one faces the other way.
            var toeSide = _leftHanded ? 1f : -1f;

            // Turns millimetres on the face into canvas points. toeSide mirrors the horizontal for
            // a left-handed player, and up is negated because canvas y grows downward.
            Vector2 At(float towardToeMm, float upMm) => middle + new Vector2(towardToeMm * toeSide, -upMm) * scale;

            painter.lineJoin = LineJoin.Round;
            painter.lineCap = LineCap.Round;

            if (!driver)
            {
                // The shaft, behind the head.
                painter.strokeColor = new Color(1, 1, 1, 0.30f);
                painter.lineWidth = 5f;
                painter.BeginPath();
                painter.MoveTo(At(-width * 0.47f, height * 0.02f));
                painter.LineTo(At(-width * 0.6f, height * 0.74f));
                painter.Stroke();
            }

            painter.BeginPath();
            if (driver)
            {
                // A driver's head: lens-shaped from behind, wider than it is tall. 48 segments.
                for (var i = 0; i <= 48; i++)
                {
                    var angle = i * Mathf.PI * 2 / 48f;
                    var cos = Mathf.Cos(angle);
                    var sin = Mathf.Sin(angle);
                    // Raising |cos| to 0.8 squares off the ends of the ellipse. The bottom half
                    // uses a 0.84 height factor and a 0.7 exponent, which flattens the sole.
                    var towardToe = Mathf.Sign(cos) * Mathf.Pow(Mathf.Abs(cos), 0.8f) * width * 0.5f;
                    var up = (Mathf.Sign(sin) * Mathf.Pow(Mathf.Abs(sin), sin > 0 ? 0.9f : 0.7f)) * height * 0.5f
                        * (sin > 0 ? 1f : 0.84f)
                             * (1f + 0.07f * cos);           // the toe a little fatter than the heel
                    var point = At(towardToe, up - 0.04f * height);
                    if (i == 0) painter.MoveTo(point);
                    else painter.LineTo(point);
                }
            }
            else
            {
                // An iron's head from behind: heel and toe round, the top sloping.
                painter.MoveTo(At(-width * 0.5f, -height * 0.5f));
                painter.LineTo(At(width * 0.42f, -height * 0.5f));
                painter.BezierCurveTo(At(width * 0.52f, -height * 0.45f), At(width * 0.55f, height * 0.25f), At(width * 0.4f, height * 0.5f));
                painter.LineTo(At(-width * 0.38f, height * 0.16f));
                painter.BezierCurveTo(At(-width * 0.5f, height * 0.1f), At(-width * 0.54f, -height * 0.2f), At(-width * 0.5f, -height * 0.5f));
            }
            painter.ClosePath();
            painter.fillColor = new Color(0.62f, 0.68f, 0.74f, 0.20f);
            painter.Fill();
            painter.strokeColor = new Color(1, 1, 1, 0.55f);
            painter.lineWidth = 1.5f;
            painter.Stroke();

            painter.strokeColor = new Color(1, 1, 1, 0.13f);
            painter.lineWidth = 1f;
            // Grooves are drawn on irons only: five lines 7 mm apart, centred 8 mm below the
            // middle.
            if (!driver) for (var i = -2; i <= 2; i++)
            {
                painter.BeginPath();
                painter.MoveTo(At(-width * 0.3f, i * 7f - 8f));
                painter.LineTo(At(width * 0.36f, i * 7f - 8f));
                painter.Stroke();
            }

            // The centre the marks are measured from.
            painter.strokeColor = new Color(1, 1, 1, 0.38f);
            painter.BeginPath();
            painter.MoveTo(At(-5, 0));
            painter.LineTo(At(5, 0));
            painter.MoveTo(At(0, -5));
            painter.LineTo(At(0, 5));
            painter.Stroke();

            if (!_hasStrike) return;
            // Newest first: the latest strike always, then earlier ones with the same club kind and player.
            _toDraw.Clear();
            // Walks from the newest strike back and stops at Drawn marks. The newest mark is
            // always kept, even when it is for another club kind or player. Older marks are kept
            // only when they match the current _category and _player, so a new shot never sits on
            // another player's pattern.
            for (var at = _strikes.Count - 1; at >= 0 && _toDraw.Count < Drawn; at--)
            {
                if (at == _strikes.Count - 1
                    || (_strikes[at].Category == _category && _strikes[at].Player == _player)) _toDraw.Add(at);
            }
            // _toDraw holds the marks newest first, so it is walked backwards. The oldest mark is
            // painted first and the newest last, which puts the gold mark on top of the grey ones.
            for (var drawn = _toDraw.Count - 1; drawn >= 0; drawn--)    // oldest first: the new one on top
            {
                var at = _toDraw[drawn];
                var newest = at == _strikes.Count - 1;
                // Strikes keep the raw device readings and their Source, and are turned into
                // millimetres only here, at draw time. So if the face impact units setting
                // changes, every remembered mark is redrawn in the new scale.
                ClubInsight.ImpactMillimeters(_strikes[at].Horizontal, _strikes[at].Vertical,
                    ImpactUnitMemory.MillimetersPerUnit(_strikes[at].Source, _impactUnits), out var towardToe, out var up);
                // The mark is clamped to the drawn head's half-width and half-height. A strike
                // read off the face is pinned to the edge and never drawn outside the head.
                var spot = At(Mathf.Clamp((float)towardToe, -width * 0.5f, width * 0.5f),
                    Mathf.Clamp((float)up, -height * 0.5f, height * 0.5f));
                painter.BeginPath();
                painter.Arc(spot, newest ? 6f : 3.5f, 0f, 360f);
                painter.fillColor = newest ? new Color(BrandMark.Gold.r, BrandMark.Gold.g, BrandMark.Gold.b, 0.95f) : new Color(1, 1, 1, 0.24f);
                painter.Fill();
                if (newest)
                {
                    painter.strokeColor = new Color(0.05f, 0.07f, 0.09f, 0.9f);
                    painter.lineWidth = 1.5f;
                    painter.Stroke();
                }
            }
        }
    }
}
