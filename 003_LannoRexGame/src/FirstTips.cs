using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Says the right thing the first time a person stands somewhere new, instead of
    /// front-loading a manual. RANGE on the driving range; HOLE once, when play starts;
    /// GREEN once, when the ball is on one. Each appears once - ten seconds, then a
    /// fade - and stays gone.
    /// </summary>
    public sealed class FirstTips : MonoBehaviour
    {
        /// <summary>
        /// The tip names double as the PlayerPrefs key suffix and as the switch labels in TipText,
        /// so renaming one resets that tip for every player and can send it to the range wording.
        /// </summary>
        public const string RangeTip = "range";
        public const string HoleTip = "hole";
        public const string GreenTip = "green";

        const string Prefix = "HomeNine.Tip.";
        // Let the opening card settle before anything speaks.
        const float Settle = 2.5f;
        // How long each reads before it is gone.
        const float ShownSeconds = 10f;

        HudToast _toast;
        PauseMenu _menu;
        DrivingRange _range;
        HoleController _hole;
        OpenConnectHost _host;
        LannoRexApp _app;
        float _nextLook;
        float _playableSince = -1f;

        /// <summary>Whether the player has already been told this, on this machine.</summary>
        public static bool Seen(string tip)
        {
            // Only a stored 1 counts as seen. A missing key reads as 0, so a fresh machine shows
            // every tip.
            return PlayerPrefs.GetInt(Prefix + tip, 0) == 1;
        }

        /// <summary>Forgets every tip, so the range, the first hole and the green speak again.</summary>
        public static void ForgetAll()
        {
            // This list has to match the tip constants above, or a tip left off it is never
            // forgotten.
            foreach (string tip in new[] { RangeTip, HoleTip, GreenTip })
            {
                PlayerPrefs.DeleteKey(Prefix + tip);
            }
            // Without the save the deletions could be lost if the game quits before Unity writes
            // the prefs.
            PlayerPrefs.Save();
        }

        void Start()
        {
            _toast = GetComponent<HudToast>();
            _menu = FindFirstObjectByType<PauseMenu>();
            _range = FindFirstObjectByType<DrivingRange>();
            _hole = FindFirstObjectByType<HoleController>();
            _host = FindFirstObjectByType<OpenConnectHost>();
            _app = FindFirstObjectByType<LannoRexApp>();
        }

        void Update()
        {
            // Unscaled time keeps the check running while the game is paused or slowed.
            if (_toast == null || Time.unscaledTime < _nextLook)
            {
                return;
            }
            // A quarter-second poll instead of every frame. Showing a tip is also gated, so it may
            // begin up to 0.25 s after the settle ends.
            _nextLook = Time.unscaledTime + 0.25f;

            if (!Playable())
            {
                // Any interruption restarts the settle, so a tip never appears the moment a menu
                // or card closes.
                _playableSince = -1f;
                return;
            }
            if (_playableSince < 0f)
            {
                _playableSince = Time.unscaledTime;
            }
            // With Settle at 2.5 and a 0.25 poll, a tip shows about 2.5 to 2.75 s after play
            // becomes clear.
            if (Time.unscaledTime - _playableSince < Settle)
            {
                return;
            }

            // A hole in the scene wins over the range, so a scene with both never shows the range
            // tip. The green is checked before the stroke count, and HOLE shows only before the
            // first stroke.
            if (_hole != null)
            {
                if (_hole.OnThisGreen)
                {
                    Show(GreenTip);
                }
                else if (_hole.Strokes == 0)
                {
                    Show(HoleTip);
                }
            }
            else if (_range != null)
            {
                Show(RangeTip);
            }
        }

        /// <summary>Nothing else is asking for the floor - no card, no menu, no opening flight.</summary>
        bool Playable()
        {
            // GameplayKeysBlocked already covers the menu flag and the opening flight. The menu
            // object is checked as well for its landing screen.
            if (GameInput.GameplayKeysBlocked || GameInput.LookingAhead)
            {
                return false;
            }
            if (_menu != null && (_menu.IsOpen || _menu.LandingVisible))
            {
                return false;
            }
            return true;
        }

        void Show(string tip)
        {
            if (Seen(tip))
            {
                return;
            }
            // The tip is marked seen and saved before the toast is built, so it is never shown
            // twice even if building the text throws.
            PlayerPrefs.SetInt(Prefix + tip, 1);
            PlayerPrefs.Save();

            // Counted as linked when Open Connect has a client or the direct link has reached
            // Ready or beyond. That depends on the enum's order.
            bool linked = _host != null && (_host.ConnectionCount > 0 || DirectLink.State >= LannoRex.Connectors.Direct.DirectLinkState.Ready);
            bool mock = _app != null && _app.MockSource != null;
            TipText.Of(tip, linked, mock, ShortGameSession.PuttRead(_app != null ? _app.Settings : null), out string title, out string detail);
            _toast.Show(title, detail, ShownSeconds);
        }
    }

    /// <summary>The wording of each tip, kept apart from the scene.</summary>
    public static class TipText
    {
        /// <summary>
        /// Overloads without `read` treat the putt read as on.
        /// </summary>
        public static void Of(string tip, bool linked, bool mock, out string title, out string detail)
        {
            Of(tip, linked, mock, true, out title, out detail);
        }

        /// <summary>
        /// `read` - whether the putt read is switched on. Only the green tip mentions it;
        /// off, the tip tells the player to read the green themselves.
        /// </summary>
        public static void Of(string tip, bool linked, bool mock, bool read, out string title, out string detail)
        {
            // Key names are read at the moment of showing, so a rebind made before the tip appears
            // is reflected.
            Of(tip, linked, mock, read,
                KeyCaps.Now(GameAction.Hit), KeyCaps.Now(GameAction.ClubUp), KeyCaps.Now(GameAction.ClubDown),
                KeyCaps.Now(GameAction.Scorecard), KeyCaps.Now(GameAction.GreenGrid), KeyCaps.Now(GameAction.Menu),
                out title, out detail);
        }

        /// <summary>
        /// `hit`/`clubUp`/`clubDown`/`card`/`grid`/`menu` spell the keys the player has
        /// actually bound, so the tip names their keys and not the defaults. Empty when
        /// nothing is bound there.
        /// </summary>
        public static void Of(string tip, bool linked, bool mock,
            string hit, string clubUp, string clubDown, string scorecard, string grid, string menu,
            out string title, out string detail)
        {
            Of(tip, linked, mock, true, hit, clubUp, clubDown, scorecard, grid, menu, out title, out detail);
        }

        public static void Of(string tip, bool linked, bool mock, bool read,
            string hit, string clubUp, string clubDown, string scorecard, string grid, string menu,
            out string title, out string detail)
        {
            // The club-change sentence appears only when both keys are bound, so it never reads "X
            // AND  CHANGE CLUB".
            string changeClub = clubUp.Length > 0 && clubDown.Length > 0 ? " " + clubUp + " AND " + clubDown + " CHANGE CLUB." : string.Empty;
            switch (tip)
            {
                case FirstTips.HoleTip:
                    title = "Your first hole";
                    detail = "THE STRIP SHOWS THE DISTANCE TO THE PIN, THE WIND AND YOUR LIE." +
                        (scorecard.Length > 0 ? " HOLD " + scorecard + " FOR THE SCORECARD." : string.Empty);
                    break;
                case FirstTips.GreenTip:
                    title = "On the green";
                    // With the read off, pointing people at it would teach them something
                    // that does nothing.
                    detail = (read ? "THE STRIP SHOWS THE READ AND THE PACE." : "THE PUTT READ IS OFF, SO READ THE GREEN YOURSELF.") +
                        (grid.Length > 0 ? " " + grid + " SHOWS THE GRID ON THE GREEN." : string.Empty);
                    break;
                // Any unrecognised tip name falls here and gets the range wording.
                default:
                    title = "Welcome to the range";
                    // The practice-shot wording is shown only when no monitor is linked, a mock
                    // source exists and a hit key is bound. Otherwise the player is told to wait
                    // for READY.
                    if (!linked && mock && hit.Length > 0)
                    {
                        detail = "NO LAUNCH MONITOR YET? PRESS " + hit + " TO HIT A PRACTICE SHOT." + changeClub;
                    }
                    else
                    {
                        detail = "HIT A BALL WHEN THE LIGHT BESIDE CLUB SAYS READY." + changeClub +
                            (menu.Length > 0 ? " " + menu + " OPENS THE MENU." : string.Empty);
                    }
                    break;
            }
        }
    }
}
