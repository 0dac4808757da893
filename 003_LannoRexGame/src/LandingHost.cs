/*
 * Runs the home-screen intro on the pause-menu overlay and supplies the status checks it shows.
 * Bind builds a LandingScreen with three check callbacks. When PauseMenu.HomePending is set,
 * InitializeHome dresses the overlay as a home screen and opens the menu. It then either plays the
 * landing, which ends in RevealHome, or opens the welcome or help screen for a first run. Update
 * forwards frames to the landing only while home is pending, and UpdateHomeDress strips the home
 * dressing after that. The methods share state only through the overlay's "menu-overlay--home",
 * "--intro" and "--instant" classes and the resume button's visibility.
 */
using LannoRex.Cloud;
using LannoRex.Connectors;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    internal sealed class LandingHost : MenuPart
    {
        /// <summary>
        /// Scene name used only to decide, through Application.CanStreamedLevelBeLoaded, whether
        /// the showcase button is shown.
        /// </summary>
        private readonly string _showcaseScene;
        private LandingScreen _landing;
        private OpenConnectHost _openConnect;
        /// <summary>
        /// Records that the scene search has run, so a null _openConnect after a failed search does
        /// not trigger another FindFirstObjectByType on every check.
        /// </summary>
        private bool _lookedForOpenConnect;

        public LandingHost(PauseMenuContext menu, string showcaseScene)
            : base(menu)
        {
            _showcaseScene = showcaseScene;
        }

        public bool Visible
        {
            // False until Bind has created the landing screen.
            get { return _landing != null && _landing.Visible; }
        }

        public bool Holding
        {
            get { return _landing != null && _landing.Holding; }
        }

        public void Bind(VisualElement root)
        {
            _landing = new LandingScreen(root,
                MonitorCheck, OnlineCheck, CoursesCheck);
        }

        public void InitializeHome(VisualElement root)
        {
            // Outside the home state the overlay is left as a plain pause menu.
            if (!PauseMenu.HomePending)
            {
                return;
            }

            Menu.Overlay.AddToClassList("menu-overlay--home");
            Menu.Subtitle.text = "GOLF SIMULATOR";
            SetVisible(root.Q<Button>("menu-resume"), false);
            SetVisible(root.Q<Button>("menu-restart"), false);
            SetVisible(root.Q<Button>("menu-range"), true);
            SetVisible(
                root.Q<Button>("menu-showcase"),
                Application.CanStreamedLevelBeLoaded(_showcaseScene));
            // A bound landing that reports nothing to play falls through to the first-run screens
            // below, as if Bind had never run.
            bool landing = _landing != null && _landing.Exists;
            if (landing)
            {
                // Added before SetOpen, so the overlay opens already in its intro state;
                // RevealHome or DropIntro removes the class.
                Menu.Overlay.AddToClassList("menu-overlay--intro");
            }
            Menu.SetOpen(true);
            Menu.Strip.StartPing();
            if (landing)
            {
                _landing.Play(RevealHome);
            }
            else if (Menu.Welcome == null || !Menu.Welcome.OpenOnFirstRun())
            {
                Menu.Help.OpenOnFirstRun();
            }
        }

        public void Skip(bool advance)
        {
            if (!Visible)
            {
                return;
            }

            if (advance)
            {
                // The instant class lasts only 40 ms after the jump to the landing's end;
                // DropIntro also clears it if the landing goes away first.
                Menu.Overlay.AddToClassList("menu-overlay--instant");
                _landing.Advance(true);
                Menu.Overlay.schedule.Execute(delegate
                {
                    Menu.Overlay.RemoveFromClassList("menu-overlay--instant");
                })
                    .ExecuteLater(40);
            }
            else
            {
                _landing.Skip();
            }
        }

        public bool Update()
        {
            if (Visible)
            {
                // Home stopped being pending while the landing was up, so the landing is hidden
                // and both intro classes are dropped.
                if (!PauseMenu.HomePending)
                {
                    _landing.Hide();
                    DropIntro();
                }
                else if (_landing.Update())
                {
                    // True only while home is pending and the landing's own Update reports true.
                    return true;
                }
            }

            return false;
        }

        public void UpdateHomeDress()
        {
            if (PauseMenu.HomePending ||
                !Menu.Overlay.ClassListContains("menu-overlay--home"))
            {
                return;
            }

            // The home look is removed once home is no longer pending and the menu is open again
            // or the overlay is hidden; this brings back the resume button hidden in
            // InitializeHome.
            if (Menu.IsOpen || Menu.Overlay.style.display ==
                    DisplayStyle.None)
            {
                Menu.Overlay.RemoveFromClassList("menu-overlay--home");
                SetVisible(Menu.Main.Q<Button>("menu-resume"), true);
            }
        }

        // The cut scene has played out: the rail items reveal one by one.
        private void RevealHome()
        {
            Menu.Overlay.RemoveFromClassList("menu-overlay--intro");
            var pause = new TimeValue(0f, TimeUnit.Millisecond);
            var staggered = new System.Collections.Generic.List<VisualElement>();
            int index = 0;
            foreach (VisualElement item in
                Menu.Overlay.Query(null, "nav-reveal").ToList())
            {
                // Hidden rail items do not advance index, so the visible items stagger without
                // gaps.
                if (!Menu.Rail.Displayed(item))
                {
                    continue;
                }

                var step = new TimeValue(
                    index * 30,
                    TimeUnit.Millisecond);
                // Only the first two transitioned properties get the stagger delay; the other five
                // get zero. The third displayed item (index 2), for example, gets 60 ms.
                item.style.transitionDelay = new StyleList<TimeValue>(
                    new System.Collections.Generic.List<TimeValue>
                    {
                        step, step, pause, pause, pause, pause, pause
                    });
                staggered.Add(item);
                index++;
            }

            // HeaderMark may yield nothing, in which case no replay happens.
            MenuLayout.HeaderMark(Menu.Overlay)?.Replay(450);

            if (Menu.Welcome == null || !Menu.Welcome.OpenOnFirstRun())
            {
                if (!Menu.Help.OpenOnFirstRun())
                {
                    // The rail's hero item gets focus after 200 ms, and only when neither the
                    // welcome nor the help screen opened.
                    Menu.Overlay.schedule.Execute(Menu.Rail.FocusHero)
                        .ExecuteLater(200);
                }
            }

            // After 700 ms the inline delays are reset to the stylesheet's value, so later
            // transitions on these items run unstaggered.
            Menu.Overlay.schedule.Execute(delegate
            {
                foreach (VisualElement element in staggered)
                {
                    element.style.transitionDelay = StyleKeyword.Null;
                }
            }).ExecuteLater(700);
        }

        public void DropIntro()
        {
            Menu.Overlay.RemoveFromClassList("menu-overlay--intro");
            Menu.Overlay.RemoveFromClassList("menu-overlay--instant");
        }

        // The cut scene's checks. The open connect host is located once and
        // then merely polled.
        private CheckState MonitorCheck()
        {
            if (!_lookedForOpenConnect)
            {
                _openConnect = UnityEngine.Object.FindFirstObjectByType<OpenConnectHost>();
                _lookedForOpenConnect = true;
            }

            return OpenConnectHost.Check(_openConnect,
                App != null && App.MockSource != null, false);
        }

        private CheckState OnlineCheck()
        {
            CloudService cloud = Cloud;
            System.Collections.Generic.IReadOnlyList<CloudSeat> seats =
                cloud != null ? cloud.SignedInSeats : null;
            // The display name is passed only when exactly one seat is signed in and that seat has
            // an account; two seats give a count and no name.
            int signedIn = seats != null ? seats.Count : 0;
            string name = signedIn == 1 && seats[0].Account != null
                ? seats[0].Account.displayName
                : null;
            return LaunchChecks.Online(cloud != null && cloud.Configured,
                signedIn, name, LaunchChecks.ServerReachable);
        }

        private CheckState CoursesCheck()
        {
            return LaunchChecks.Courses(8,
                Menu.Rail.SavedCourses, GameLicense.Access,
                GameLicense.EditorUnlocked, System.DateTime.UtcNow);
        }
    }
}
