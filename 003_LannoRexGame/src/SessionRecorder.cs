using System;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Writes every shot a person hits into this session's statistics (<see cref="SessionStats"/>)
    /// and into the player's own stored record, with its numbers, strike and lie, and on the range
    /// its grade. A computer's shots are not recorded. A shot taken again is left out of both.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SessionRecorder : MonoBehaviour
    {
        [SerializeField] private LannoRexApp app;
        [SerializeField] private ShotController controller;
        [Tooltip("Optional: while a skills game runs, range shots are not graded.")]
        [SerializeField] private SkillsChallenge skills;

        private ShotRecord _last;
        private string _lastPlayerId;

        /// <summary>Raised with each shot and the record made of it.</summary>
        public static event Action<Shot, ShotRecord> ShotRecorded;

        private void Awake()
        {
            if (app == null) app = FindFirstObjectByType<LannoRexApp>();
            if (controller == null) controller = FindFirstObjectByType<ShotController>();
        }

        private void OnEnable()
        {
            if (controller != null) controller.ShotStarted += Record;
        }

        private void OnDisable()
        {
            if (controller != null) controller.ShotStarted -= Record;
        }

        /// <summary>Leaves the last recorded shot out of the statistics and the stored record.</summary>
        public void TakeBackLastShot()
        {
            if (_last == null) return;
            SessionStats.Log.SetExcluded(_last, true);
            if (!string.IsNullOrEmpty(_lastPlayerId))
            {
                LocalPlayersStore.Book.ExcludeShot(_lastPlayerId, _last.LocalShotId);
                LocalPlayersStore.Save();
            }
            _last = null;
        }

        private void Record(Shot shot, ShotResult result)
        {
            if (shot == null || result == null || app == null || app.Settings == null) return;
            var player = app.ActivePlayer;
            if (player == null || player.IsComputer || shot.Source == "Computer") return;

            var club = controller.ClubInHand;
            var range = controller.PlayArea as DrivingRange;
            var insight = ClubInsight.Of(shot, player.handedness);
            var lie = controller.StrikeLie;
            var record = new ShotRecord
            {
                Player = app.ActivePlayerIndex,
                PlayerName = player.name ?? string.Empty,
                LocalPlayerId = player.localId ?? string.Empty,
                SessionId = SessionStats.Log.SessionId,
                ClubCode = club != null ? club.Code : string.Empty,
                Venue = range != null ? ShotVenue.Range : ShotVenue.Course,
                CarryMeters = result.CarryDistance,
                TotalMeters = result.TotalDistance,
                CarryOfflineMeters = result.CarryOffline,
                TotalOfflineMeters = result.TotalOffline,
                ApexMeters = result.ApexHeight,
                BallSpeedMps = shot.Ball.SpeedMps,
                LaunchAngleRad = shot.Ball.LaunchAngleRad,
                AzimuthRad = shot.Ball.AzimuthRad,
                SpinRadPerSec = shot.Ball.TotalSpinRadPerSec,
                SpinAxisRad = shot.Ball.SpinAxisRad,
                Strike = controller.CurrentStrike != null ? controller.CurrentStrike.Kind : StrikeKind.Unknown,
                ClubSpeedMps = insight.ClubSpeedMps,
                AttackRad = insight.AngleOfAttackRad,
                PathRad = insight.PathRad,
                FaceToPathRad = insight.FaceToPathRad,
                SmashFactor = insight.SmashFactor,
                // Off the tee, the fairway or the green the lie takes nothing from the ball.
                CleanLie = lie == SurfaceType.Tee || lie == SurfaceType.Fairway || lie == SurfaceType.Green,
                Source = shot.Source,
                TimeUtc = shot.TimestampUtc,
            };
            if (range != null && RangeGrades.InFreePractice(range, skills)
                && RangeGrades.Of(shot, result, club, player, range, app.Settings) is RangeGrades.Graded graded)
            {
                record.Grade = graded.Grade;
                record.GradeMeantMeters = graded.MeantMeters;
            }

            SessionStats.Log.Add(record);
            // The stored record keeps its own copy, so leaving one out does not reach the other.
            LocalPlayersStore.Book.RecordShot(player, record.Clone());
            LocalPlayersStore.Save();
            _last = record;
            _lastPlayerId = player.localId;
            ShotRecorded?.Invoke(shot, record);
        }
    }
}
