using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // Where a ball may be put back in play, shown as a card over the HUD, with a
    // mark on the ground at each drop spot.
    //   WATER - a stroke for any drop, with the stake colour in the caption.
    //   UNPLAYABLE - a stroke, and it may be cancelled to play it as it lies.
    //   ON THE PATH - free relief, with no cancel.
    //   OUT OF BOUNDS - playing again costs one stroke, dropping costs two; each
    // row says which stroke the next shot will be.
    // The keys and the pad drive the choice from Update; the buttons take the
    // mouse, and none of them takes focus, so the keys are never swallowed.
    [DefaultExecutionOrder(-60)]
    public sealed class DropChoiceCard : MonoBehaviour
    {
        private const string HudName = "hud-root";
        private const string CardName = "drop-card";

        // No situation offers more than four choices; the fifth row is the cancel row.
        private const int MostChoices = 4;
        private const float Width = 560f;
        private const float WideWidth = 640f;
        private const int RingPoints = 28;
        private const float RingRadius = 0.3f;
        private const float PickedRingRadius = 0.45f;
        private const float LineWidthPerMeter = 0.0022f;
        private const float StickPerMeter = 0.028f;

        private static readonly Color s_markWhite = new Color(1f, 1f, 1f, 0.85f);

        /// <summary>
        /// -1 until the card has been cancelled once, so no frame matches it before then.
        /// </summary>
        public static int ClosedAtFrame { get; private set; } = -1;

        private HoleController _hole;
        private LannoRexApp _app;
        private VisualElement _overlay;
        private VisualElement _box;
        private Label _title;
        private Label _subtitle;
        private Label _keys;
        private readonly Button[] _rows = new Button[5];
        private readonly Label[] _names = new Label[5];
        private readonly Label[] _details = new Label[5];
        private int _cancelRow = -1;
        private int _shownAtFrame = -1;
        // The controls prompt version the keys line was last written for, so it is
        // written again when the device in use changes while the card is open.
        private int _keysVersion = -1;
        private readonly List<Mark> _marks = new List<Mark>();
        private Material _markMaterial;
        private bool _lookedForMaterial;

        public void Watch(HoleController hole)
        {
            // Unsubscribe from the old hole before swapping, so a replaced hole can no longer
            // refresh this card.
            if (_hole != null) _hole.ReliefChanged -= Refresh;
            _hole = hole;
            // Subscribe only while enabled; OnEnable subscribes later otherwise, and OnDisable
            // removes it, so the handler is attached at most once.
            if (_hole != null && isActiveAndEnabled) _hole.ReliefChanged += Refresh;
            Refresh();
        }

        public bool IsShown => _shown;
        private bool _shown;

        private void OnEnable()
        {
            if (_hole != null)
            {
                // Removing before adding keeps a single subscription even if Watch already
                // attached one.
                _hole.ReliefChanged -= Refresh;
                _hole.ReliefChanged += Refresh;
            }
            Refresh();
        }

        private void OnDisable()
        {
            if (_hole != null) _hole.ReliefChanged -= Refresh;
            // Hide also releases GameInput.ChoiceOpen, so disabling the card mid-choice does not
            // leave the other input blocked.
            Hide();
        }

        private void OnDestroy()
        {
            for (int i = 0; i < _marks.Count; i++)
            {
                var mark = _marks[i];
                if (mark.Ring != null) Destroy(mark.Ring.gameObject);
                if (mark.Stick != null) Destroy(mark.Stick.gameObject);
            }
            _marks.Clear();
        }

        private void Update()
        {
            if (!_shown || _hole == null || !_hole.ReliefPending) return;
            UpdateMarks();
            var offer = _hole.Relief;

            // The device may change while the card is open, so the keys line is
            // checked every frame, not only when the card opens.
            if (_keysVersion != GameControls.PromptVersion)
                NameKeys(offer.Situation == ReliefSituation.Unplayable);

            // Not on the frame the card opened, so the press that opened it cannot
            // also answer it, and not while another overlay owns the keys.
            if (Time.frameCount == _shownAtFrame ||
                GameInput.MenuOpen || GameInput.CurtainClosed || GameInput.TextEntryActive ||
                GameInput.CinematicActive) return;

            int n = offer.Options.Count;
            // The wrap keeps the highlight inside the options: with n = 3, up from row 0 gives (0
            // + 2) % 3 = 2 and down from row 2 gives 0.
            int i = _hole.ReliefChoice;
            if (GameControls.Pressed(GameAction.ChoiceUp))
            {
                GameInput.KeysTakenAtFrame = Time.frameCount;
                _hole.HighlightRelief((i + n - 1) % n);
            }
            else if (GameControls.Pressed(GameAction.ChoiceDown))
            {
                GameInput.KeysTakenAtFrame = Time.frameCount;
                _hole.HighlightRelief((i + 1) % n);
            }
            else if (GameControls.Pressed(GameAction.Confirm))
            {
                // The mapped key, not the literal Return, as the keys line says.
                GameInput.KeysTakenAtFrame = Time.frameCount;
                _hole.TakeRelief(i);
            }
            else if (offer.Situation == ReliefSituation.Unplayable &&
                     (GameControls.Pressed(GameAction.Back) ||
                      GameControls.Pressed(GameAction.Unplayable)))
            {
                // ClosedAtFrame lets GameInput ignore the press that closed the card,
                // so the pause menu does not open on top of it. Only an unplayable
                // ball can be cancelled.
                ClosedAtFrame = Time.frameCount;
                GameInput.KeysTakenAtFrame = Time.frameCount;
                _hole.DeclineRelief();
            }
        }

        private void NameKeys(bool canCancel)
        {
            _keysVersion = GameControls.PromptVersion;
            var device = GameControls.Device;
            if (_keys != null)
                _keys.text = DropText.Keys(canCancel, device,
                    device == ControlDevice.Gamepad ? GameControls.PadStyle : PadStyle.Xbox);
        }

        private void Refresh()
        {
            // Any path that cannot show a pending offer hides the card and its marks.
            if (_hole == null || !_hole.ReliefPending || !isActiveAndEnabled) { Hide(); return; }
            if (_overlay == null && !Build())
            {
                // Nothing to show it with, so the question is answered here: an
                // unplayable ball is played as it lies, anything else takes the
                // default choice.
                GolfLog.Warn("Hole", "There is no HUD for the drop card, so the first choice is taken.");
                // The fallback answers at once, so the hole is not left waiting for a choice
                // nobody can make.
                if (_hole.Relief.Situation == ReliefSituation.Unplayable) _hole.DeclineRelief();
                else _hole.TakeRelief(_hole.Relief.DefaultIndex);
                return;
            }

            var offer = _hole.Relief;
            // Yards unless the app and its settings are found.
            var units = _app != null && _app.Settings != null ? _app.Settings.units : DistanceUnit.Yards;
            var cup = _hole.CupPosition;
            _title.text = DropText.Title(offer.Situation);
            _subtitle.text = DropText.Subtitle(offer.Situation, offer.Marking);

            // The out of bounds rows carry more words, so its box opens wider.
            _box.style.width = offer.Situation == ReliefSituation.OutOfBounds ? WideWidth : Width;

            // At most four options, so the cancel row sits at index n ≤ 4 and always fits in the
            // five rows.
            int n = Mathf.Min(MostChoices, offer.Options.Count);
            for (int i = 0; i < _rows.Length; i++)
            {
                // A row shows if it holds an option, or if it is the one just after them on an
                // unplayable ball.
                bool show = i < n || (i == n && offer.Situation == ReliefSituation.Unplayable);
                _rows[i].style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
                if (!show) continue;
                // The row after the options is the cancel row of an unplayable ball.
                if (i < n)
                {
                    var option = offer.Options[i];
                    double fromBall = (cup - option.Spot).HorizontalMagnitude;
                    _names[i].text = DropText.Name(option.Kind, offer.Situation);
                    _details[i].text = option.Kind == DropKind.AsItLies
                        ? HudText.Surface(option.Lie)
                        : offer.Situation == ReliefSituation.OutOfBounds
                        ? DropText.Detail(option, fromBall, units,
                            DropText.Hitting(_hole.Strokes, offer, option))
                        : DropText.Detail(option, fromBall, units);
                }
                else
                {
                    _names[i].text = "CANCEL";
                    _details[i].text = "PLAY IT AS IT LIES";
                }
                // The highlighted row gets the primary style; for the cancel row the choice index
                // never equals n, so it is never highlighted.
                _rows[i].EnableInClassList("menu-button--primary", i == _hole.ReliefChoice);
            }
            // -1 with no cancel row on screen, so no row index can match it.
            _cancelRow = offer.Situation == ReliefSituation.Unplayable ? n : -1;
            NameKeys(offer.Situation == ReliefSituation.Unplayable);

            if (!_shown)
            {
                _shown = true;
                // Recorded so Update ignores input on this same frame.
                _shownAtFrame = Time.frameCount;
                GameInput.ChoiceOpen = true;
                _overlay.style.display = DisplayStyle.Flex;
                // A text field still focused when the card opens would leave text
                // entry on and block the keys the card answers to: put it away.
                if (GameInput.TextEntryActive)
                {
                    var field = _overlay.focusController?.focusedElement;
                    if (field != null) field.Blur();
                    GameInput.TextEntryActive = false;
                }
            }
            PlaceMarks(offer);
        }

        private void Hide()
        {
            // Only clears the flag this card set when it opened, so a hidden card never resets it.
            if (_shown) GameInput.ChoiceOpen = false;
            _shown = false;
            if (_overlay != null) _overlay.style.display = DisplayStyle.None;
            for (int i = 0; i < _marks.Count; i++)
            {
                // Every mark has both lines, since MakeMark always creates a ring and a stick
                // together.
                _marks[i].Ring.enabled = false;
                _marks[i].Stick.enabled = false;
            }
        }

        private bool Build()
        {
            VisualElement hud = null;
            var documents = FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
            for (int i = 0; i < documents.Length && hud == null; i++)
            {
                var d = documents[i];
                // The first active document that contains the HUD root is used; later ones are not
                // searched.
                hud = d != null && d.isActiveAndEnabled ? d.rootVisualElement?.Q(HudName) : null;
            }
            if (hud == null) return false;
            // May be null; Refresh then falls back to yards.
            _app = FindFirstObjectByType<LannoRexApp>();

            _overlay = new VisualElement
            {
                name = CardName, pickingMode = PickingMode.Ignore,
                style =
                {
                    position = Position.Absolute, left = 0, right = 0, top = 0, bottom = 0,
                    alignItems = Align.Center, justifyContent = Justify.FlexEnd,
                    // Lifted part of the way up the screen rather than sat on the
                    // bottom edge.
                    paddingBottom = Length.Percent(17),
                    display = DisplayStyle.None,
                },
            };
            var box = new VisualElement { name = "drop-card-box", pickingMode = PickingMode.Position };
            _box = box;
            box.AddToClassList("scorecard-card");
            box.style.width = Width;
            box.style.maxWidth = Length.Percent(92f);
            box.style.alignItems = Align.Stretch;
            box.style.paddingTop = 20; box.style.paddingBottom = 16;

            _title = new Label { name = "drop-card-title", pickingMode = PickingMode.Ignore };
            _title.AddToClassList("scorecard-title");
            _title.style.unityTextAlign = TextAnchor.MiddleCenter;
            _title.style.fontSize = 24f;
            _title.style.letterSpacing = 4f;
            _subtitle = new Label { name = "drop-card-subtitle", pickingMode = PickingMode.Ignore };
            _subtitle.AddToClassList("scorecard-subtitle");
            _subtitle.style.unityTextAlign = TextAnchor.MiddleCenter;
            _subtitle.style.marginBottom = 12;
            box.Add(_title);
            box.Add(_subtitle);

            for (int i = 0; i < _rows.Length; i++)
            {
                int index = i;
                // Copy of the loop variable, so each button's closure keeps its own row index.
                var row = new Button(() => Press(index)) { name = "drop-card-choice-" + i, text = string.Empty };
                row.focusable = false; // nothing here owns the keyboard, so none can steal it
                row.AddToClassList("menu-button");
                row.style.flexDirection = FlexDirection.Row;
                row.style.justifyContent = Justify.SpaceBetween;
                row.style.alignItems = Align.Center;
                row.style.height = 46; row.style.marginTop = 3; row.style.marginBottom = 3;
                row.style.paddingLeft = 18; row.style.paddingRight = 18;
                // Pointer-hover follows the mouse; keys own the column.
                row.RegisterCallback<PointerEnterEvent>(_ => Hover(index));

                var name = new Label { pickingMode = PickingMode.Ignore };
                name.style.unityFontStyleAndWeight = FontStyle.Bold;
                name.style.letterSpacing = 2.4f;
                name.style.fontSize = 14f;
                var detail = new Label { pickingMode = PickingMode.Ignore };
                detail.style.fontSize = 12f;
                detail.style.letterSpacing = 1.4f;
                detail.style.opacity = 0.8f;
                row.Add(name);
                row.Add(detail);
                box.Add(row);
                _rows[i] = row; _names[i] = name; _details[i] = detail;
            }

            _keys = new Label { name = "drop-card-keys", pickingMode = PickingMode.Ignore };
            _keys.AddToClassList("scorecard-subtitle");
            _keys.style.unityTextAlign = TextAnchor.MiddleCenter;
            _keys.style.marginTop = 10; _keys.style.marginBottom = 0; _keys.style.fontSize = 11f;
            box.Add(_keys);

            _overlay.Add(box);
            // Just before the scorecard if it sits on the HUD, else last.
            var map = hud.Q("scorecard");
            // UI Toolkit draws later siblings on top, so inserting before the scorecard keeps the
            // scorecard above the card.
            if (map != null && map.parent == hud) hud.Insert(hud.IndexOf(map), _overlay);
            else hud.Add(_overlay);
            return true;
        }

        private void Press(int index)
        {
            // Mouse presses are ignored while a menu is open, like the keys.
            if (_hole == null || !_hole.ReliefPending || GameInput.MenuOpen) return;
            // The cancel row declines relief; every other row index is an option index.
            if (index == _cancelRow) { _hole.DeclineRelief(); return; }
            _hole.TakeRelief(index);
        }

        private void Hover(int index)
        {
            // The cancel row is not an option, so hovering it leaves the highlight where it was.
            if (_hole != null && _hole.ReliefPending && index != _cancelRow && !GameInput.MenuOpen)
                _hole.HighlightRelief(index);
        }

        private void PlaceMarks(ReliefOffer offer)
        {
            // Without the borrowed material no marks are placed, and any existing ones stay as
            // they were.
            var material = MarkMaterial;
            if (material == null) return;
            var ground = _hole.Ground as HeightfieldGround;
            int used = 0;
            for (int i = 0; i < offer.Options.Count; i++)
            {
                var option = offer.Options[i];
                // Playing it as it lies has no new spot, so it gets no mark and uses no pooled
                // mark.
                if (option.Kind == DropKind.AsItLies) continue;
                // Marks are pooled: one is made only when every existing one is in use, and spare
                // ones are hidden below.
                if (used == _marks.Count) _marks.Add(MakeMark(material));
                var mark = _marks[used++];
                bool picked = i == _hole.ReliefChoice;
                mark.Picked = picked;
                mark.Foot = VectorConversions.ToUnity(option.Spot);
                // The foot is snapped to the heightfield when one exists, so the stick stands on
                // the ground.
                if (ground != null) mark.Foot.y = (float)ground.HeightAt(mark.Foot.x, mark.Foot.z);
                var colour = picked ? new Color(BrandMark.Gold.r, BrandMark.Gold.g, BrandMark.Gold.b, 1f) : s_markWhite;
                mark.Ring.startColor = mark.Ring.endColor = colour;
                mark.Stick.startColor = mark.Stick.endColor = colour;
                float radius = picked ? PickedRingRadius : RingRadius;
                for (int p = 0; p < RingPoints; p++)
                {
                    // 28 points spaced 2π / 28 apart, about 12.9 degrees each; the loop flag
                    // closes the ring.
                    float angle = p * (Mathf.PI * 2f / RingPoints);
                    var point = mark.Foot + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    // Each ring point takes the ground height at its own spot, lifted 3 cm so it
                    // sits on slopes without sinking into them.
                    point.y = (ground != null ? (float)ground.HeightAt(point.x, point.z) : mark.Foot.y) + 0.03f;
                    mark.Ring.SetPosition(p, point);
                }
                mark.Ring.enabled = true;
                mark.Stick.enabled = true;
            }
            // Marks past the ones used this time are hidden, not destroyed, for reuse.
            for (int i = used; i < _marks.Count; i++)
            {
                _marks[i].Ring.enabled = false;
                _marks[i].Stick.enabled = false;
            }
            // Sizes the marks at once rather than waiting for the next Update.
            UpdateMarks();
        }

        private void UpdateMarks()
        {
            // Lines and sticks grow with the distance from the main camera, so
            // they stay readable near and far.
            var camera = Camera.main;
            for (int i = 0; i < _marks.Count; i++)
            {
                var mark = _marks[i];
                if (!mark.Stick.enabled) continue;
                // With no main camera, a distance of 20 m is assumed.
                float distance = camera != null
                    ? Vector3.Distance(camera.transform.position, mark.Foot) : 20f;
                // Width floors at 0.035 up to about 16 m; at 50 m it is 50 × 0.0022 = 0.11, or
                // 0.143 when picked, and the ring uses 0.8 of that.
                float width = Mathf.Max(0.035f, distance * LineWidthPerMeter)
                              * (mark.Picked ? 1.3f : 1f);
                // Height floors at 0.9 m up to about 32 m; at 50 m it is 50 × 0.028 = 1.4 m, or
                // 1.75 m when picked.
                float height = Mathf.Max(0.9f, distance * StickPerMeter)
                               * (mark.Picked ? 1.25f : 1f);
                mark.Ring.widthMultiplier = width * 0.8f;
                mark.Stick.widthMultiplier = width;
                // Starts 3 cm up, level with the ring.
                mark.Stick.SetPosition(0, mark.Foot + Vector3.up * 0.03f);
                mark.Stick.SetPosition(1, mark.Foot + Vector3.up * height);
            }
        }

        private Material MarkMaterial
        {
            get
            {
                // The search runs once; if no aim arrow line is found it is not retried, and no
                // marks are ever drawn.
                if (_markMaterial == null && !_lookedForMaterial)
                {
                    _lookedForMaterial = true;
                    // The marks borrow the aim arrow's line material.
                    var arrow = FindFirstObjectByType<AimIndicator>();
                    var line = arrow != null ? arrow.GetComponent<LineRenderer>() : null;
                    _markMaterial = line != null ? line.sharedMaterial : null;
                }
                return _markMaterial;
            }
        }

        private Mark MakeMark(Material material)
        {
            return new Mark
            {
                Ring = MakeLine("Drop Ring", material, RingPoints, true),
                Stick = MakeLine("Drop Stick", material, 2, false),
            };
        }

        private LineRenderer MakeLine(string objectName, Material material, int points, bool loop)
        {
            var line = new GameObject(objectName);
            // Parented to the card so the lines follow its lifetime; OnDestroy still destroys them
            // explicitly.
            line.transform.SetParent(transform, false);
            var renderer = line.AddComponent<LineRenderer>();
            renderer.sharedMaterial = material;
            // World space, since ring and stick positions are set from world coordinates.
            renderer.useWorldSpace = true;
            renderer.loop = loop;
            renderer.positionCount = points;
            renderer.numCapVertices = 2;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Starts hidden; PlaceMarks turns it on only for a spot in use.
            renderer.enabled = false;
            return renderer;
        }

        private sealed class Mark
        {
            public LineRenderer Ring;
            public LineRenderer Stick;
            public Vector3 Foot;
            public bool Picked;
        }
    }

    // The words of the drop card and of what follows a drop.
    public static class DropText
    {
        public const string NoDropsInDrill = "THERE ARE NO DROPS IN A DRILL.";
        public const string StillOnTheTee = "THE BALL IS STILL ON THE TEE.";
        public const string PlayAShotFirst = "PLAY A SHOT FROM HERE FIRST.";
        public const string NotInAScramble = "THE TEAM PLAYS ITS BEST BALL.";
        public const string ShambleDrive = "THE TEAM PLAYS ITS BEST DRIVE.";
        public const string ComputersTurn = "IT'S THE COMPUTER'S TURN.";
        public const string NotInThisEvent = "THIS EVENT HAS NO UNPLAYABLE BALL.";

        public static string Title(ReliefSituation situation)
        {
            switch (situation)
            {
                case ReliefSituation.Unplayable: return "UNPLAYABLE";
                case ReliefSituation.Path: return "ON THE PATH";
                case ReliefSituation.OutOfBounds: return "OUT OF BOUNDS";
                default: return "IN THE WATER";
            }
        }

        // What the situation costs; in the water the stake colour is named too.
        public static string Subtitle(ReliefSituation situation, PenaltyAreaMarking marking)
        {
            switch (situation)
            {
                case ReliefSituation.Unplayable: return "1 PENALTY STROKE";
                case ReliefSituation.Path: return "FREE RELIEF";
                case ReliefSituation.OutOfBounds: return "1 PENALTY STROKE TO PLAY AGAIN   ·   2 TO DROP";
                default: return (marking == PenaltyAreaMarking.Yellow ? "YELLOW STAKES" : "RED STAKES") +
                                "   ·   1 PENALTY STROKE";
            }
        }

        public static string Name(DropKind kind)
        {
            switch (kind)
            {
                case DropKind.Lateral: return "LATERAL";
                case DropKind.BackOnTheLine: return "BACK ON THE LINE";
                case DropKind.Replay: return "REPLAY";
                case DropKind.TwoClubLengths: return "TWO CLUB-LENGTHS";
                case DropKind.FreeRelief: return "FREE RELIEF";
                case DropKind.FairwayDrop: return "NEAR THE FAIRWAY";
                default: return "PLAY IT AS IT LIES";
            }
        }

        // The same words in every situation, except that a replay out of bounds
        // is called playing again.
        public static string Name(DropKind kind, ReliefSituation situation)
        {
            if (situation == ReliefSituation.OutOfBounds && kind == DropKind.Replay) return "PLAY AGAIN";
            return Name(kind);
        }

        // Which stroke the next shot will be if the row is taken: the strokes so
        // far, the penalty the offer has not counted yet, and the shot itself.
        public static int Hitting(int strokesNow, ReliefOffer offer, DropOption option)
        {
            // Only the penalty not yet counted is added; with no offer the whole penalty is
            // counted. With 3 strokes, a penalty of 2 and 1 already counted, this gives 3 + 1 + 1
            // = 5.
            var before = offer != null ? Math.Max(0, option.Penalty - offer.PenaltyCounted) : option.Penalty;
            // Negative stroke counts are treated as zero.
            return Math.Max(0, strokesNow) + before + 1;
        }

        public static string Detail(DropOption option, double toPinMeters, DistanceUnit unit, int hitting)
        {
            return "HITTING " + hitting.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   "   ·   " + Detail(option, toPinMeters, unit);
        }

        public static string Detail(DropOption option, double toPinMeters, DistanceUnit unit)
        {
            // A teed-up option shows no distance or lie.
            if (option.TeedUp) return "FROM THE TEE";
            return UnitFormat.Distance(toPinMeters, unit, 0) + "   ·   " +
                   HudText.Surface(option.Lie);
        }

        public static string Keys(bool canCancel)
        {
            return Keys(canCancel, ControlDevice.Keyboard, PadStyle.Xbox);
        }

        public static string Keys(bool canCancel, ControlDevice device, PadStyle pad)
        {
            string up = ControlNames.For(device, pad, KeyStyle.Words, " / ", GameAction.ChoiceUp, GameAction.ChoiceDown);
            string confirm = ControlNames.For(device, pad, KeyStyle.Words, " ", GameAction.Confirm);
            string cancel = canCancel ? ControlNames.For(device, pad, KeyStyle.Words, " ", GameAction.Back) : string.Empty;
            var parts = new System.Collections.Generic.List<string>(3);
            if (up.Length > 0) parts.Add(up + " TO CHOOSE");
            if (confirm.Length > 0) parts.Add(confirm + " TO TAKE IT");
            if (cancel.Length > 0) parts.Add(cancel + " TO CANCEL");
            return string.Join("   ·   ", parts);
        }

        // What is said once a relief has been taken.
        public static string Taken(DropOption option)
        {
            switch (option.Kind)
            {
                case DropKind.Lateral: return "Dropped beside the water";
                case DropKind.BackOnTheLine: return "Dropped back on the line";
                case DropKind.Replay: return option.TeedUp ? "Hit again from the tee" : "Replayed from the same spot";
                case DropKind.TwoClubLengths: return "Dropped within two club-lengths";
                case DropKind.FreeRelief: return "Free relief from the path";
                case DropKind.FairwayDrop: return "Dropped near the fairway";
                default: return "Played as it lies";
            }
        }

        // What the water banner says once the drop is taken.
        public static string WaterBanner(DropOption? taken)
        {
            // With nothing taken, only the penalty is shown.
            string detail = taken == null ? string.Empty
                : taken.Value.Kind == DropKind.Lateral ? "DROPPED BESIDE THE WATER"
                : taken.Value.Kind == DropKind.BackOnTheLine ? "DROPPED BACK ON THE LINE"
                : taken.Value.TeedUp ? "HIT AGAIN FROM THE TEE" : "REPLAY FROM THE SAME SPOT";
            return detail.Length > 0 ? "1 PENALTY STROKE   ·   " + detail : "1 PENALTY STROKE";
        }
    }
}
