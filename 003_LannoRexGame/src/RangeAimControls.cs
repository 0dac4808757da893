/*
 * Builds an aiming card under hud-root (or the given root if there is none), plus a LineRenderer
 * parented to the range, and keeps both in step with the range, the shot controller and the
 * running skills game. The constructor only creates elements. Tick, called every frame, reads the
 * aim keys and rebuilds the dropdown choices when the game or distance unit changes. It also
 * refreshes the readout, hint and visibility and redraws the aim line. The arrows, the center
 * button and dropdown picks all pass through CanAim, then either step the Block Blast aim on the
 * skills challenge or change the range's aim and active target. Dispose removes the card and
 * destroys the line object and whatever was collected in _owned.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace LannoRex.Game
{
    /// <summary>
    /// Controller and on-screen aiming for the driving range and every game mode that uses
    /// it: a readout, a target dropdown, left/center/right buttons and an aim line drawn
    /// along the ground. Block Blast games pick among their own aims instead of the flags.
    /// </summary>
    internal sealed class RangeAimControls : IDisposable
    {
        private readonly DrivingRange _range;
        private readonly ShotController _controller;
        private readonly SkillsChallenge _skills;
        private readonly ShotCameraDirector _camera;
        private readonly VisualElement _panel;
        private readonly VisualElement _buttons;
        private readonly Label _readout;
        private readonly Label _hint;
        private readonly Label _objective;
        private readonly Label _ball;
        private readonly DropdownField _targets;
        private readonly LineRenderer _line;
        /// <summary>
        /// Maps each free-play dropdown position to a range target index, with -1 for the RANGE
        /// CENTER entry at position 0; it stays empty while Block Blast lists its aim names.
        /// </summary>
        private readonly List<int> _targetIndices = new();
        /// <summary>
        /// Handed to RangeGameProps.Lit when the line material is made; everything in it is
        /// destroyed in Dispose.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new();
        /// <summary>
        /// _listedGame and _listedUnits record what the dropdown choices were last built for, so
        /// they are rebuilt only when either changes.
        /// </summary>
        private SkillsGame _listedGame;
        private DistanceUnit? _listedUnits;
        /// <summary>
        /// The heading the line points were last computed for. NaN never compares equal, so the
        /// first drawn frame always computes them.
        /// </summary>
        private double _drawnHeading = double.NaN;
        /// <summary>
        /// Last frame's heading, NaN before the first Tick. _aimTurnedAt is when it last changed,
        /// and starting at negative infinity makes the elapsed time infinite until the first turn.
        /// </summary>
        private double _seenHeading = double.NaN;
        private float _aimTurnedAt = float.NegativeInfinity;
        private bool _choosingTarget;
        private CourseMenu _courseMenu;

        /// <summary>
        /// True while a Block Blast game runs; the controls then cycle the layout's named aims
        /// instead of turning by degrees.
        /// </summary>
        private bool Blast => _skills?.Game?.Blast != null;

        /// <summary>No skills game running: the dropdown targets the range's own flags.</summary>
        private bool Free => _skills?.Game == null;

        /// <summary>
        /// Aiming is closed while gameplay keys are blocked, while the ball is moving or replaying,
        /// while the camera is suspended or watching a shot, or once the current skills game is
        /// over.
        /// </summary>
        private bool CanAim => !GameInput.GameplayKeysBlocked
            && !_controller.IsBallMoving && !_controller.IsReplaying
            && (_camera == null || (!_camera.Suspended && !_camera.IsWatchingShot))
            && (_skills?.Game == null || !_skills.Game.IsOver);

        public RangeAimControls(VisualElement root, DrivingRange range, ShotController controller,
            SkillsChallenge skills)
        {
            _range = range;
            _controller = controller;
            _skills = skills;
            _camera = UnityEngine.Object.FindFirstObjectByType<ShotCameraDirector>();
            _panel = new VisualElement { name = "range-aim-controls" };
            _panel.AddToClassList("card");
            (root.Q<VisualElement>("hud-root") ?? root).Add(_panel);

            _readout = new Label { name = "range-aim-readout" };
            _readout.AddToClassList("tile-label");
            _panel.Add(_readout);

            _ball = new Label { name = "blast-loaded-ball", pickingMode = PickingMode.Ignore };
            _ball.AddToClassList("blast-loaded-ball");
            _panel.Add(_ball);

            _targets = new DropdownField { name = "range-aim-target" };
            _panel.Add(_targets);
            // While the dropdown holds focus, the aim keys leave the aim alone; losing focus
            // gives them back.
            _targets.RegisterCallback<FocusInEvent>(_ => _choosingTarget = true, TrickleDown.NoTrickleDown);
            _targets.RegisterCallback<FocusOutEvent>(_ => _choosingTarget = false, TrickleDown.NoTrickleDown);
            // An ignored pick is undone on the next Tick, which puts the shown value back to the
            // active choice when that choice is in range. In a non-Blast skills game the dropdown
            // is hidden and picks do nothing. Blur hands the aim keys back at once.
            _targets.RegisterValueChangedCallback(_ =>
            {
                if (!CanAim || _targets.index < 0) return;
                if (Blast) _skills.AimBlast(_targets.index);
                else if (Free && _targets.index < _targetIndices.Count) _range.SetActiveTarget(_targetIndices[_targets.index]);
                _targets.Blur();
            });

            _objective = new Label { name = "range-aim-objective" };
            _panel.Add(_objective);
            _buttons = new VisualElement { name = "range-aim-buttons" };
            _panel.Add(_buttons);
            AddButton("range-aim-left", "◀", () => Move(-1));
            // In Block Blast, CENTER picks aim index 2, or the last aim if there are fewer than
            // three: five aims give 2, two aims give 1.
            AddButton("range-aim-reset", "CENTER", () =>
            { if (CanAim) { if (Blast) _skills.AimBlast(Mathf.Min(2, _skills.Game.Blast.Layout.AimNames.Count - 1)); else _range.ResetAim(); } });
            AddButton("range-aim-right", "▶", () => Move(1));
            _hint = new Label { name = "range-aim-hint" };
            _panel.Add(_hint);

            // The readout and the center button share a head row; the target dropdown
            // sits between the arrows.
            var head = new VisualElement { name = "range-aim-head" };
            // Adding the readout to the head row moves it out of the panel, since an element
            // belongs to only one parent.
            _panel.Insert(0, head); head.Add(_readout);
            var reset = _buttons.Q<Button>("range-aim-reset");
            reset.AddToClassList("range-aim-center"); head.Add(reset);
            // Index 1 puts the dropdown after the left arrow; the center button has already left
            // this row, so the right arrow follows it.
            _buttons.Insert(1, _targets);
            // The hint stays hidden, but Tick still sets its text and copies it into the panel
            // tooltip.
            _hint.style.display = DisplayStyle.None;

            var lineObject = new GameObject("Range aim line");
            lineObject.transform.SetParent(range.transform, false);
            _line = lineObject.AddComponent<LineRenderer>();
            _line.sharedMaterial = RangeGameProps.Lit("Range aim gold", new Color(1f, 0.76f, 0.30f), 0f, _owned);
            // Tick fills exactly these 81 points, 4 units apart starting 2 units out, so the line
            // reaches 2 + 80 × 4 = 322 units along the heading.
            _line.useWorldSpace = true; _line.positionCount = 81; _line.widthMultiplier = .10f;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false; _line.enabled = false;
        }

        private void AddButton(string name, string text, Action action)
        {
            var button = new Button(action) { name = name, text = text };
            button.AddToClassList("type-button");
            _buttons.Add(button);
            button.RegisterCallback<NavigationMoveEvent>(e => e.StopPropagation());
        }

        private void Move(int sign)
        {
            if (!CanAim) return;
            if (Blast)
            {
                int count = _skills.Game.Blast.Layout.AimNames.Count;
                // Adding count before the modulo keeps the index non-negative: with 4 aims,
                // stepping left from 0 gives (0 - 1 + 4) % 4 = 3, wrapping to the last aim.
                _skills.AimBlast((_skills.BlastAim + sign + count) % count);
                return;
            }
            // Each press adjusts the aim by 1, or by 5 while the big-steps action is held; the
            // hint shows these as degrees.
            _range.AdjustAim(sign * (GameControls.Held(GameAction.AimBigSteps) ? 5 : 1));
        }

        public void Tick()
        {
            if (_range == null || _controller == null) return;
            bool open = CanAim;
            // At most one direction is taken per frame, with left winning if both are pressed, and
            // none while the dropdown has focus.
            if (open && !_choosingTarget)
            {
                if (GameControls.Pressed(GameAction.AimLeft)) Move(-1);
                else if (GameControls.Pressed(GameAction.AimRight)) Move(1);
            }

            var game = _skills?.Game;
            var units = HudText.UnitsOf(_controller);
            // ReferenceEquals catches a new game instance, and a unit change relabels the flag
            // distances.
            if (!ReferenceEquals(game, _listedGame) || _listedUnits != units)
            {
                _listedGame = game;
                _listedUnits = units;
                var labels = new List<string>();
                _targetIndices.Clear();
                if (Blast)
                    labels.AddRange(game.Blast.Layout.AimNames);
                else
                {
                    // RANGE CENTER maps to target -1, followed by one entry per target green with
                    // its distance rounded to whole units; for example, a 150 m flag shown in
                    // yards reads "FLAG 1 · 164 YD". This list is also built for non-Blast skills
                    // games, where the dropdown is hidden.
                    labels.Add("RANGE CENTER");
                    _targetIndices.Add(-1);
                    for (int i = 0; i < _range.TargetGreens.Count; i++)
                    {
                        labels.Add("FLAG " + (i + 1) + " · "
                            + UnitConversion.MetersTo(units, _range.DistanceTo(i)).ToString("F0")
                            + (units == DistanceUnit.Yards ? " YD" : " M"));
                        _targetIndices.Add(i);
                    }
                }
                _targets.choices = labels;
            }
            _targets.style.display = Free || Blast ? DisplayStyle.Flex : DisplayStyle.None;
            _objective.style.display = Free || Blast ? DisplayStyle.None : DisplayStyle.Flex;
            _objective.text = "Game target stays fixed · adjust your start line";
            _ball.style.display = Blast ? DisplayStyle.Flex : DisplayStyle.None;
            if (Blast) ShowLoadedBall(game);
            // If the active target is missing from _targetIndices, IndexOf gives -1 and the shown
            // value is left unchanged.
            int activeChoice = Blast ? _skills.BlastAim : _targetIndices.IndexOf(_range.ActiveTarget);
            if (activeChoice >= 0 && activeChoice < _targets.choices.Count)
                _targets.SetValueWithoutNotify(_targets.choices[activeChoice]);
            // While aiming is closed the controls are disabled rather than hidden, so the card
            // stays on screen during a shot.
            _targets.SetEnabled(open);
            _buttons.SetEnabled(open);
            double offset = _range.AimOffsetDegrees;
            // An offset under 0.01° reads CENTERED; otherwise, for example, -3.4 reads "3° LEFT".
            _readout.text = Blast
                ? "AIM · " + (_skills.BlastAimIsAuto ? "AUTO TARGET" : "YOUR TARGET")
                : "AIM · " + (Math.Abs(offset) < 0.01
                    ? "CENTERED"
                    : Math.Abs(offset).ToString("F0") + "° " + (offset < 0 ? "LEFT" : "RIGHT"));
            _hint.text = KeyCaps.Now(GameAction.AimLeft) + " / " + KeyCaps.Now(GameAction.AimRight)
                + (Blast
                    ? " · CHANGE TARGET. The aim moves to the next target after each shot."
                    : " · AIM   " + KeyCaps.Now(GameAction.AimBigSteps) + " · 5° STEPS");
            _panel.tooltip = _hint.text;
            // The course menu is searched for on each Tick until one is found, then kept.
            if (_courseMenu == null) _courseMenu = UnityEngine.Object.FindFirstObjectByType<CourseMenu>();
            // The whole card hides behind menus, choices, cinematics, an open course menu or tee
            // picker, and once the game is over.
            bool hide = GameInput.MenuOpen || GameInput.ChoiceOpen || GameInput.CinematicActive
                || game?.IsOver == true
                || (_courseMenu != null && (_courseMenu.IsOpen || _courseMenu.IsTeePickerOpen));
            _panel.style.display = hide ? DisplayStyle.None : DisplayStyle.Flex;
            // The aim line shows as the settings ask, timed from the last turn of the heading;
            // its points are only recomputed when the heading changes.
            bool ringGame = game != null && game.Kind == SkillsGameKind.Windows;
            var setup = _range.GetShotSetup();
            // A heading change restarts the timer that AimLineShowing.Drawn measures; the first
            // Tick only records the heading.
            if (!double.IsNaN(_seenHeading) && setup.AimHeadingRad != _seenHeading)
                _aimTurnedAt = UnityEngine.Time.unscaledTime;
            _seenHeading = setup.AimHeadingRad;
            bool drawLine = AimLineShowing.Drawn(
                AimLineShowing.Wanted(_controller.App?.Settings, false),
                UnityEngine.Time.unscaledTime - _aimTurnedAt);
            // No line is drawn for Block Blast, for the Windows game, or while aiming is closed.
            _line.enabled = open && !Blast && !ringGame && drawLine;
            if (!_line.enabled) return;
            if (setup.AimHeadingRad == _drawnHeading) return;
            _drawnHeading = setup.AimHeadingRad;
            Vector3 start = VectorConversions.ToUnity(setup.StartPosition);
            Vector3 forward = VectorConversions.ToUnity(LaunchVectors.HeadingToDirection(setup.AimHeadingRad));
            for (int i = 0; i < 81; i++)
            {
                Vector3 point = start + forward * (2 + i * 4);
                // Each point sits 0.12 above the ground at its x and z, so the line follows the
                // terrain instead of a flat plane.
                point.y = RangeGameProps.GroundHeight(_range, point.x, point.z) + .12f;
                _line.SetPosition(i, point);
            }
        }
        /// <summary>
        /// Shows the current player's loaded ball: its name and effect, a tooltip with the queued
        /// power count, and a colour chosen by type (cyan for Shockwave, orange for Fireball, gold
        /// otherwise).
        /// </summary>
        private void ShowLoadedBall(SkillsGame game)
        {
            var rules = game.Blast; int player = game.CurrentPlayer;
            BlastBall ball = rules.LoadedBall(player);
            _ball.text = BlockBlastRules.BallName(ball) + "\n"
                + (ball == BlastBall.Standard ? "Pickups power your next shot" : "ONE SHOT · " + (ball == BlastBall.Fireball ? "EXPLODES AND SHATTERS" : "SHATTERS A WIDE RING"));
            _ball.tooltip = BlockBlastRules.BallHint(ball) + ". " + rules.QueuedPowers(player)
                + " collected balls queued. A bonus special arrives on shot 3 if none is queued.";
            _ball.style.color = ball == BlastBall.Shockwave ? new Color(.4f, .9f, 1f)
                : ball == BlastBall.Fireball ? new Color(1f, .57f, .30f) : new Color(1f, .83f, .40f);
        }

        public void Dispose()
        {
            // The != null check uses Unity's overloaded comparison, so owned resources that were
            // already destroyed are skipped.
            _panel.RemoveFromHierarchy();
            if (_line != null) UnityEngine.Object.Destroy(_line.gameObject);
            foreach (var resource in _owned) if (resource != null) UnityEngine.Object.Destroy(resource);
        }
    }
}
