using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Practice input for when there is no launch monitor plugged in: the practice keys fire a
    /// mock shot through the app's mock source. Same shot path as a real device.
    /// </summary>
    public sealed class MockShotInput : MonoBehaviour
    {
        [SerializeField] private LannoRexApp? app;

        [Tooltip("Optional: the preset's club is taken in hand first, so the HUD and the statistics know what was hit.")]
        [SerializeField] private ClubSelection? clubs;

        /// <summary>
        /// Runs when the component is added or reset in the editor, so the app is wired without
        /// dragging it in.
        /// </summary>
        private void Reset() => app = FindFirstObjectByType<LannoRexApp>();

        private void Update()
        {
            // A mock shot needs the app and its mock source.
            if (app == null || app.MockSource == null) return;

            // Practice shots, not chat: the keys stand down while a box is open.
            if (GameInput.GameplayKeysBlocked) return;

            // Holding the exact-shot key fires the preset as it is; otherwise it is randomized.
            bool randomize = !GameControls.Held(GameAction.PracticeExact);
            // Only one practice key fires per frame, checked in this order; pressing two at once
            // fires the first in the chain.
            if (GameControls.Pressed(GameAction.PracticeDriver)) Fire(MockClub.Driver, randomize);
            else if (GameControls.Pressed(GameAction.PracticeSevenIron)) Fire(MockClub.SevenIron, randomize);
            else if (GameControls.Pressed(GameAction.PracticeWedge)) Fire(MockClub.Wedge, randomize);
            else if (GameControls.Pressed(GameAction.PracticeFat)) FireMishit(StrikeKind.Fat, randomize);
            else if (GameControls.Pressed(GameAction.PracticeTopped)) FireMishit(StrikeKind.Topped, randomize);
        }

        /// <summary>
        /// A mishit with the club in hand: a fat shot or a topped one.
        /// </summary>
        public Shot? FireMishit(StrikeKind kind, bool randomize)
        {
            if (app == null || app.MockSource == null) return null;

            // A putter cannot do it, so a putter in hand means the seven-iron instead.
            Club club = clubs != null && !clubs.Current.IsPutter ? clubs.Current : ClubSet.Find("I7");
            // Randomize is a setting on the shared mock source, so it is set before every fire and
            // lasts until the next one changes it.
            app.MockSource.Randomize = randomize;
            return app.MockSource.FireMishit(club, kind);
        }

        /// <summary>
        /// Select the club the mock is about to hit, before it goes: so the HUD names it and the
        /// sessions' statistics file it against the right club. No-op without a selection.
        /// </summary>
        private void TakeInHand(MockClub club)
        {
            if (clubs == null) return;
            // The preset maps to a club code here; anything that is not the seven-iron or the
            // driver is taken as the wedge.
            clubs.Select(ClubSet.Find(club switch { MockClub.SevenIron => "I7", MockClub.Driver => "DR", _ => "PW" }));
        }

        /// <summary>
        /// Fire one mock shot in the given club's setup. Returns the shot, or null when there is
        /// no source yet or the play area refused it.
        /// </summary>
        public Shot? Fire(MockClub club, bool randomize)
        {
            if (app == null || app.MockSource == null) return null;

            // The club is selected before the shot goes, so the shot is filed against it and not
            // the previous one.
            TakeInHand(club);
            app.MockSource.Randomize = randomize;
            return app.MockSource.Fire(club);
        }
    }
}
