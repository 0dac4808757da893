/*
 * Fills a grid of launch-monitor labels from the controller's shot events, in stages that follow
 * the ball. A shot start stores the shot and its result, clears the landed and finished flags, and
 * renders the launch numbers with carry, apex, surface, total and offline still pending. While the
 * ball plays, Update writes live carry and apex in the air, then live total and offline once it
 * has landed. The landed and finished events render settled values from the result and flash the
 * tile that just settled. A ball-ready event with no shot under way resets every tile to a dash.
 */
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The launch-monitor tile grid (spec 45): ball speed, launch
    /// angle/direction and spin apply the instant a shot starts; apex and
    /// carry track the ball in flight and settle when it lands; total and
    /// offline settle when it comes to rest. Driven by ShotController; owns
    /// its own UI Toolkit document.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class ShotDataPanel : MonoBehaviour
    {
        /// <summary>
        /// Marks a tile that holds the placeholder dash; SetValue adds or removes it by checking
        /// the text, and SetLive always removes it.
        /// </summary>
        const string PendingClass = "tile-value--pending";
        /// <summary>
        /// Added by Flash and taken off again 120 ms later, so a newly settled value can be styled
        /// briefly.
        /// </summary>
        const string FlashClass = "tile-value--flash";
        /// <summary>
        /// Render uses the estimated title only for a full shot that is still the controller's
        /// current shot and whose spin the controller reports as estimated.
        /// </summary>
        public const string SpinTitle = "SPIN";
        public const string EstimatedSpinTitle = "SPIN (EST.)";

        [SerializeField] ShotController controller;
        [SerializeField] ShotCameraDirector cameraDirector;

        /// <summary>
        /// Any of these stays null if the document has no element by that name; every write goes
        /// through a helper that skips null labels.
        /// </summary>
        Label _source, _ballSpeed, _launchAngle, _launchDirection, _spin, _spinTitle, _spinAxis, _apex, _carry, _total, _offline, _surface, _cameraMode;

        /// <summary>
        /// Set together by HandleShotStarted; landed and finished events carrying any other result
        /// object are ignored.
        /// </summary>
        Shot _shot;
        ShotResult _result;
        /// <summary>
        /// _landed switches carry and apex from live to settled values; _finished settles total,
        /// offline and the rest surface and stops Update. Both reset on each shot start.
        /// </summary>
        bool _landed, _finished;
        /// <summary>
        /// Highest height above the start seen so far in flight; it is reset at shot start so the
        /// last shot's apex cannot carry over.
        /// </summary>
        double _liveApex;

        /// <summary>
        /// Read on every use, so a change of units in the settings shows at the next Render or
        /// frame.
        /// </summary>
        DistanceUnit Units => HudText.UnitsOf(controller);

        void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            // With no root yet, the panel also subscribes to nothing and stays blank until it is
            // enabled again.
            if (root == null) return;
            _source = root.Q<Label>("shot-source");
            _ballSpeed = root.Q<Label>("ball-speed");
            _launchAngle = root.Q<Label>("launch-angle");
            _launchDirection = root.Q<Label>("launch-direction");
            _spin = root.Q<Label>("spin");
            // The spin title is not found by name: it is the tile-label inside the spin value's
            // parent element.
            _spinTitle = _spin?.parent?.Q<Label>(className: "tile-label");
            _spinAxis = root.Q<Label>("spin-axis");
            _apex = root.Q<Label>("apex");
            _carry = root.Q<Label>("carry");
            _total = root.Q<Label>("total");
            _offline = root.Q<Label>("offline");
            _surface = root.Q<Label>("surface");
            _cameraMode = root.Q<Label>("camera-mode");

            if (controller != null)
            {
                controller.ShotStarted += HandleShotStarted;
                controller.ShotLanded += HandleShotLanded;
                controller.ShotFinished += HandleShotFinished;
                controller.BallReady += HandleBallReady;
                // A settings change re-renders with the new units; OnDisable unsubscribes under
                // the same App null test.
                if (controller.App != null) controller.App.SettingsChanged += Render;
            }
            if (cameraDirector != null)
            {
                cameraDirector.ModeChanged += HandleCameraModeChanged;
                // Called once directly so the camera label shows the current mode before any
                // change is raised.
                HandleCameraModeChanged(cameraDirector.Mode);
            }
        }

        void OnDisable()
        {
            if (controller != null)
            {
                controller.ShotStarted -= HandleShotStarted;
                controller.ShotLanded -= HandleShotLanded;
                controller.ShotFinished -= HandleShotFinished;
                controller.BallReady -= HandleBallReady;
                if (controller.App != null) controller.App.SettingsChanged -= Render;
            }
            if (cameraDirector != null) cameraDirector.ModeChanged -= HandleCameraModeChanged;
        }

        void Update()
        {
            // While the ball is moving the tiles track its contact point
            // every frame.
            if (_result == null || _finished || controller == null
                || controller.Ball == null || !controller.Ball.IsPlaying)
            {
                return;
            }

            Vector3 teeWorld = VectorConversions.ToUnity(_result.StartPosition);
            Vector3 contact = controller.Ball.ContactPoint;
            // Horizontal distance from the start to the contact point, ignoring height: a start at
            // (0,0,0) and contact at (30,5,40) gives 50.
            double carry = new Vector2(contact.x - teeWorld.x, contact.z - teeWorld.z).magnitude;
            DistanceUnit unit = Units;

            // A putt tracks only its total, in the short format; its carry and apex stay as
            // dashes.
            if (_shot.Kind == ShotKind.Putt)
            {
                SetLive(_total, UnitFormat.ShortDistance(carry, unit));
                return;
            }

            if (_landed)
            {
                // Bounce and roll before ShotFinished: the carry is already
                // known, the total still runs with the ball.
                SetLive(_total, UnitFormat.Distance(carry, unit));
                var unitRight = VectorConversions.ToUnity(
                    LaunchVectors.HeadingToRight(_result.AimHeadingRad));
                // Offline is the dot product of the horizontal displacement with the right-hand
                // vector from the aim heading; with that vector (1,0,0) and the ball 3 units
                // toward negative x, it is −3.
                double offline = (contact.x - teeWorld.x) * unitRight.x
                    + (contact.z - teeWorld.z) * unitRight.z;
                SetLive(_offline, UnitFormat.Offline(offline, unit));
            }
            else
            {
                // A running maximum, so the apex tile never drops while the ball descends.
                _liveApex = System.Math.Max(_liveApex, contact.y - teeWorld.y);
                SetLive(_carry, UnitFormat.Distance(carry, unit));
                SetLive(_apex, UnitFormat.Height(_liveApex, unit));
            }
        }

        void HandleBallReady()
        {
            // Spec 86: the tiles keep showing the last shot until the ball
            // is ready with no shot under way.
            if (controller.CurrentShot != null || _shot == null) return;

            // With _shot cleared, later ball-ready events return early and Render draws nothing
            // until the next shot starts. The camera-mode label is left out of the reset.
            _shot = null;
            _result = null;
            foreach (var label in new[] { _source, _ballSpeed, _launchAngle, _launchDirection, _spin, _spinAxis, _apex, _carry, _total, _offline, _surface })
            {
                SetText(label, "–");
            }
            // Back to the plain title in case the last shot showed an estimated spin.
            SetText(_spinTitle, SpinTitle);
        }

        void HandleShotStarted(Shot shot, ShotResult result)
        {
            // Render reads these fields and does nothing while either is null, so they are stored
            // before the call.
            _shot = shot;
            _result = result;
            _landed = false;
            _finished = false;
            _liveApex = 0;
            Render();
        }

        void HandleShotLanded(Shot shot, ShotResult result)
        {
            // Skips events for any result other than the one on display, such as a shot already
            // replaced by a newer one.
            if (!ReferenceEquals(result, _result)) return;
            _landed = true;
            Render();
            Flash(_carry);
        }

        void HandleShotFinished(Shot shot, ShotResult result)
        {
            if (!ReferenceEquals(result, _result)) return;
            // Setting _landed here as well means carry and apex settle even if no landed event
            // came first.
            _landed = true;
            _finished = true;
            Render();
            Flash(_total);
        }

        void Render()
        {
            if (_shot == null || _result == null)
            {
                return;
            }
            DistanceUnit unit = Units;
            BallLaunch ball = _shot.Ball;
            bool isPut = _shot.Kind == ShotKind.Putt;

            string source = _shot.Source;
            // Only the text after the first colon is shown, and only when something follows it:
            // "net:alpha" shows ALPHA, while "net:" or "alpha" are shown whole.
            int sourceSeparator = source.IndexOf(':');
            if (sourceSeparator >= 0 && sourceSeparator < source.Length - 1)
            {
                source = source.Substring(sourceSeparator + 1);
            }
            SetText(_source, "#" + _shot.ShotNumber + "   ·   " + source.ToUpperInvariant());
            SetValue(_ballSpeed, UnitFormat.Speed(ball.SpeedMps, unit));
            SetValue(_launchDirection, UnitFormat.Direction(ball.AzimuthRad));
            // The reference check keeps a newer shot's estimate flag from relabelling an older
            // shot that is still on display.
            SetText(_spinTitle, !isPut
                && controller != null
                && controller.CurrentSpinEstimated
                && ReferenceEquals(controller.CurrentShot, _shot) ? EstimatedSpinTitle : SpinTitle);

            // A putt has no flight, so its launch angle reads PUTT and spin, axis, apex and carry
            // show dashes.
            if (isPut)
            {
                SetValue(_launchAngle, "PUTT");
                SetValue(_spin, "–");
                SetValue(_spinAxis, "–");
                SetValue(_apex, "–");
                SetValue(_carry, "–");
            }
            else
            {
                SetValue(_launchAngle, UnitFormat.Angle(ball.LaunchAngleRad));
                SetValue(_spin, UnitFormat.Spin(ball.TotalSpinRadPerSec));
                SetValue(_spinAxis, UnitFormat.Direction(ball.SpinAxisRad));
                // Until landing these stay pending in Render, while Update overwrites them with
                // live values during flight.
                if (_landed)
                {
                    SetValue(_carry, UnitFormat.Distance(_result.CarryDistance, unit));
                    SetValue(_apex, UnitFormat.Height(_result.ApexHeight, unit));
                }
                else
                {
                    SetPending(_carry);
                    SetPending(_apex);
                }
            }

            // Finished shows the rest surface; a landed full shot shows where it landed; otherwise
            // pending. Putts never show a landing surface.
            if (_finished) SetValue(_surface, HudText.Surface(_result.RestSurface));
            else if (_landed && !isPut) SetValue(_surface, HudText.Surface(_result.LandingSurface));
            else SetPending(_surface);

            if (_finished)
            {
                // Putts use the short distance and offline formats, as in Update.
                SetValue(_total, isPut
                    ? UnitFormat.ShortDistance(_result.TotalDistance, unit)
                    : UnitFormat.Distance(_result.TotalDistance, unit));
                SetValue(_offline, isPut
                    ? UnitFormat.ShortOffline(_result.TotalOffline, unit)
                    : UnitFormat.Offline(_result.TotalOffline, unit));
            }
            else
            {
                SetPending(_total);
                SetPending(_offline);
            }
        }

        void HandleCameraModeChanged(ShotCameraMode mode)
        {
            // The mode name sits inside a rich-text color tag so it stands apart from the CAMERA
            // prefix.
            SetText(_cameraMode, "CAMERA   ·   <color=#EFF4F8>" + mode.ToString().ToUpperInvariant() + "</color>");
        }

        static void SetValue(Label label, string text)
        {
            if (label == null) return;
            label.text = HudText.WithSmallUnit(text);
            // The pending style follows the text: writing a dash marks the tile pending, any other
            // value clears it.
            label.EnableInClassList(PendingClass, text == "–");
        }

        static void SetLive(Label label, string text)
        {
            if (label == null) return;
            label.text = HudText.WithSmallUnit(text);
            // Live values always drop the pending style, whatever the text.
            label.RemoveFromClassList(PendingClass);
        }

        static void SetPending(Label label) => SetValue(label, "–");

        static void SetText(Label label, string text)
        {
            if (label != null) label.text = text;
        }

        static void Flash(Label label)
        {
            if (label == null) return;
            label.AddToClassList(FlashClass);
            // The label's own scheduler removes the class after 120 ms; each flash schedules its
            // own removal.
            label.schedule.Execute(() => label.RemoveFromClassList(FlashClass)).ExecuteLater(120);
        }
    }
}
