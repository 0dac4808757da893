using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The course conditions page: the weather, the time of day, the greens, the firmness and the pins,
    /// set on a draft of the settings and saved as they change.
    /// </summary>
    internal sealed class ConditionsScreen : MenuPart
    {
        private readonly Func<ConditionsController> _conditions;

        private UnityEngine.UIElements.Button[] _skyButtons = System.Array.Empty<UnityEngine.UIElements.Button>();
        private UnityEngine.UIElements.Button[] _timeButtons = System.Array.Empty<UnityEngine.UIElements.Button>();
        private UnityEngine.UIElements.Button[] _greenButtons = System.Array.Empty<UnityEngine.UIElements.Button>();
        private UnityEngine.UIElements.Button[] _firmButtons = System.Array.Empty<UnityEngine.UIElements.Button>();
        private UnityEngine.UIElements.Button[] _pinButtons = System.Array.Empty<UnityEngine.UIElements.Button>();

        private UnityEngine.UIElements.VisualElement _conditionsSection;
        private UnityEngine.UIElements.Label _conditionsNote;
        private AutoSaveForm _autoSave;

        public ConditionsScreen(PauseMenuContext menu, Func<ConditionsController> conditions) : base(menu)
        {
            _conditions = conditions;
        }

        /// <summary>Whether the conditions page is showing.</summary>
        public bool IsShowing => _conditionsSection != null
            && _conditionsSection.style.display == DisplayStyle.Flex;

        /// <summary>The note shown while the Tour Week event sets the conditions.</summary>
        public const string LockedByEvent = "Tour Week sets the conditions for this round: the sky, the time of day, the greens, the firmness and the pins are the event's until it ends.";

        /// <summary>True while the Tour Week event is setting the conditions, and they are shown locked.</summary>
        public bool RulesLocked => TourWeekEntry.IsEntering;

        /// <summary>Leave the page, saving a change made there first, as Done does.</summary>
        public void Hide()
        {
            // The save is flushed only while the page shows and a change waits, before the page is
            // hidden, since the auto save's condition needs IsShowing to be true.
            if (IsShowing && _autoSave != null && _autoSave.Pending) _autoSave.Flush();
            if (_conditionsSection != null) _conditionsSection.style.display = DisplayStyle.None;
        }

        public void Bind(VisualElement root)
        {
            _conditionsSection = root.Q<VisualElement>("menu-conditions-section");
            _conditionsNote = root.Q<Label>("conditions-note");
            // Without the section in the layout the page cannot be shown, so its menu entry is
            // hidden and nothing else is bound; Show and ShowDraft then return at once.
            if (_conditionsSection == null) { SetVisible(root.Q<Button>("menu-conditions"), false); return; }

            _skyButtons = new[] { root.Q<Button>("sky-live"), root.Q<Button>("sky-clear"), root.Q<Button>("sky-cloudy"), root.Q<Button>("sky-overcast"), root.Q<Button>("sky-rain"), root.Q<Button>("sky-fog") };
            _timeButtons = new[] { root.Q<Button>("time-morning"), root.Q<Button>("time-midday"), root.Q<Button>("time-afternoon"), root.Q<Button>("time-evening"), root.Q<Button>("time-golden") };
            _greenButtons = new[] { root.Q<Button>("greens-slow"), root.Q<Button>("greens-medium"), root.Q<Button>("greens-fast"), root.Q<Button>("greens-tour") };
            _firmButtons = new[] { root.Q<Button>("firm-soft"), root.Q<Button>("firm-normal"), root.Q<Button>("firm-firm") };
            _pinButtons = new[] { root.Q<Button>("pins-usual"), root.Q<Button>("pins-daily"), root.Q<Button>("pins-easy"), root.Q<Button>("pins-medium"), root.Q<Button>("pins-hard") };

            Bind(root, "menu-conditions", Show);
            SetVisible(root.Q<Button>("conditions-back"), false);
            var done = root.Q<Button>("conditions-save");
            if (done != null) done.text = "DONE";
            Bind(done, Done);
            // The save condition checks IsShowing, so a pending save does not fire after the page
            // has been left by a path that skipped the flush.
            _autoSave = new AutoSaveForm(() => IsShowing && Menu.Settings.HasChanges(), Menu.Settings.SaveAndMarkClean);
            _autoSave.Watch(_conditionsSection);

            // Arrange the page into its named parts as cards.
            _conditionsSection.AddToClassList("menu-cards");
            var cardScroll = _conditionsSection.Q<ScrollView>();
            var cardParent = cardScroll != null ? cardScroll.contentContainer : _conditionsSection;
            MenuCards.Arrange(cardParent, s_cards);
            MenuCards.Dress(cardParent);

            Bind(_skyButtons[0], () => { Menu.Draft.weather = WeatherSource.Live; Menu.Settings.ShowDraft(); });
            for (var i = 1; i < _skyButtons.Length; i++)
            {
                // The button order in the array must follow the enum's order, since the index is
                // cast straight to the value; adding or moving a button in the layout needs the
                // same change here.
                var sky = (SkyCondition)(i - 1);
                // Sky buttons after LIVE map to SkyCondition values shifted by one: button 1 is
                // sky 0, button 2 is sky 1. The copy in sky is captured per pass, so each closure
                // keeps its own value rather than the loop's last.
                Bind(_skyButtons[i], () => { Menu.Draft.weather = WeatherSource.Chosen; Menu.Draft.sky = sky; Menu.Settings.ShowDraft(); });
            }
            for (var i = 0; i < _timeButtons.Length; i++)
            {
                var time = (DayTime)i;
                Bind(_timeButtons[i], () => { Menu.Draft.dayTime = time; Menu.Settings.ShowDraft(); });
            }
            for (var i = 0; i < _greenButtons.Length; i++)
            {
                var speed = (GreenSpeed)i;
                Bind(_greenButtons[i], () => { Menu.Draft.greens = speed; Menu.Settings.ShowDraft(); });
            }
            for (var i = 0; i < _firmButtons.Length; i++)
            {
                var firmness = (Firmness)i;
                Bind(_firmButtons[i], () => { Menu.Draft.firmness = firmness; Menu.Settings.ShowDraft(); });
            }
            for (var i = 0; i < _pinButtons.Length; i++)
            {
                var pins = (PinChoice)i;
                Bind(_pinButtons[i], () =>
                {
                    Menu.Draft.pins = pins;
                    Menu.Settings.ShowDraft();
                    // Changing the pins can add or drop the note about new pins being cut at the
                    // next hole, so the note is rebuilt here; the other choices leave it as it is.
                    SetNote(RulesLocked ? LockedByEvent : ConditionsHelp(), null);
                });
            }

            // The page starts hidden; Show makes it the one section on display.
            _conditionsSection.style.display = DisplayStyle.None;
        }

        /// <summary>Show the conditions screen.</summary>
        public void Show()
        {
            // Nothing is shown until the menu is bound and the app's settings exist, since the
            // draft is cloned from them.
            if (!Menu.Bound || App == null || App.Settings == null || _conditionsSection == null) return;

            // The page works on a copy of the settings, so choices made here touch App.Settings
            // only when the auto save writes them.
            Menu.Draft = App.Settings.Clone();
            Menu.Settings.ShowDraft();
            // Marked clean right after the fresh copy, so opening the page alone is not seen as a
            // change and does not trigger a save.
            Menu.Settings.MarkClean();
            SetNote(RulesLocked ? LockedByEvent : ConditionsHelp(), null);
            Menu.Main.style.display = DisplayStyle.None;
            Menu.Settings.Hide();
            Menu.Players.Hide();
            _conditionsSection.style.display = DisplayStyle.Flex;
        }

        /// <summary>Saving after the quiet.</summary>
        public void Tick() => _autoSave?.Tick();

        /// <summary>Leave the page, saving a change made there first.</summary>
        public void Done()
        {
            if (IsShowing) _autoSave?.Flush();
            Menu.ShowMain();
        }

        /// <summary>Show the draft's conditions choices, as they are being set.</summary>
        public void ShowDraft()
        {
            var cs = Menu.Draft;
            if (_conditionsSection == null || cs == null) return;
            var live = cs.weather == WeatherSource.Live;
            for (var i = 0; i < _skyButtons.Length; i++)
                Select(_skyButtons[i], i == 0 ? live : !live && (int)cs.sky == i - 1);
            for (var i = 0; i < _timeButtons.Length; i++) Select(_timeButtons[i], (int)cs.dayTime == i);
            for (var i = 0; i < _greenButtons.Length; i++) Select(_greenButtons[i], (int)cs.greens == i);
            for (var i = 0; i < _firmButtons.Length; i++) Select(_firmButtons[i], (int)cs.firmness == i);
            for (var i = 0; i < _pinButtons.Length; i++) Select(_pinButtons[i], (int)cs.pins == i);
        }

        /// <summary>What the course conditions do here, followed by the live weather readout.</summary>
        private string ConditionsHelp()
        {
            var conditions = _conditions();
            var where = conditions == null || conditions.AffectsPlay
                ? "Rain and fog wet the ground: softer landings, slower greens, less run. Firm fairways bound on; soft ones hold." + PinsNote(conditions)
                : "On the range the weather is only seen: carries stay the launch monitor's.";
            return where + LiveWeatherNote();
        }

        /// <summary>A note that the new pins are cut at the next hole, when that is so.</summary>
        private string PinsNote(ConditionsController conditions)
        {
            var cs = Menu.Draft;
            // The note applies only where conditions affect play and no course drill is selected,
            // and only when the draft's pins differ from the saved ones.
            var held = conditions != null && conditions.AffectsPlay && !CourseDrill.IsSelected;
            if (!held || cs == null || App == null || App.Settings == null || cs.pins == App.Settings.pins) return string.Empty;
            return " The new pins are cut from the next hole.";
        }

        /// <summary>The live weather readout for the draft's weather choice.</summary>
        public string LiveWeatherNote()
        {
            var cs = Menu.Draft;
            var conditions = _conditions();
            // With any weather other than LIVE, or no draft, the note explains what LIVE would do.
            if (cs == null || cs.weather != WeatherSource.Live)
                return " LIVE plays a real course in the United States in the weather it has right now (wind, air, cloud, rain, hour).";
            if (conditions == null) return string.Empty;
            // A live weather problem takes priority over a reading, and the chosen weather is said
            // to be played meanwhile.
            if (!string.IsNullOrEmpty(conditions.LiveProblem))
                return " " + conditions.LiveProblem + " Until live weather arrives, the weather chosen here is played.";
            if (conditions.Current != null && conditions.Current.isLive)
                return " The live weather now is " + conditions.Current.SkyText.ToLowerInvariant() + ", " + conditions.Current.TemperatureText(cs.units)
                    + ". " + conditions.Current.attribution + ".";
            return " Live weather is asked of the U.S. National Weather Service when a real course in the United States is being played (its position, to the nearest kilometer, is all that is sent).";
        }

        /// <summary>Show a message on the conditions screen; no effect before the page is made.</summary>
        public void SetNote(string text, bool? good) => MenuPart.SetNote(_conditionsNote, text, good);

        private static readonly MenuCards.Card[] s_cards =
        {
            new("THE DAY", false, "WEATHER", "TIME OF DAY", "WIND", "TEMPERATURE"),
            new("THE COURSE", false, "GREENS (STIMP)", "FAIRWAYS", "PINS")
        };
    }

    /// <summary>
    /// Continue Round: the hub entry that takes up the round that was left, placed in the Play group
    /// above Courses.
    /// </summary>
    internal sealed class ContinueRoundItem : MenuPart
    {
        public const string ItemName = "menu-continue";

        private readonly System.Func<string> _courseScene;

        private UnityEngine.UIElements.Button _button;
        private SavedRound _round;
        private System.DateTime? _readAt;

        public ContinueRoundItem(PauseMenuContext menu, System.Func<string> courseScene) : base(menu)
        {
            _courseScene = courseScene;
        }

        /// <summary>The round that was left, or null when none can be taken up.</summary>
        public SavedRound Waiting => _round;

        /// <summary>Show the entry when a round was left and can be taken up here, and describe that
        /// round; the saved round is read again only when its file has changed.</summary>
        public void Refresh()
        {
            var nav = Menu.Main;
            var play = nav?.Q("nav-group-play");
            if (play == null) return;

            // The file's write time is the key for the cached round: it is read again only when
            // that time changes, and a missing file (no time) clears the round.
            var written = SavedRoundStore.WrittenUtc(CoursePlayer.RoundFolder);
            if (written != _readAt)
            {
                _readAt = written;
                _round = written.HasValue ? SavedRoundStore.Load(CoursePlayer.RoundFolder) : null;
            }

            // The offer is withheld while the same round is already being played here, so it does
            // not take up itself.
            var canContinue = _round != null && !RoundUnderWayHere();
            Menu.Overlay?.EnableInClassList("menu-overlay--continue", canContinue);

            // The button is made on first need and again if the nav no longer holds it; none is
            // made while there is nothing to continue.
            if (_button == null || !nav.Contains(_button))
            {
                if (!canContinue) return;
                var button = new UnityEngine.UIElements.Button(() =>
                    Menu.License.Require(GameFeature.Courses, Continue, "your round")) { name = ItemName };
                button.text = "CONTINUE ROUND";
                _button = MenuLayout.NavItem(button, "major", " ");
                _button.AddToClassList("hub-continue");
                // In the Play group, above Courses.
                var courses = play.Q<UnityEngine.UIElements.Button>("menu-course");
                // Placed just above Courses when that button sits directly in the Play group,
                // otherwise at the group's end.
                var index = courses != null && courses.parent == play ? play.IndexOf(courses) : play.childCount;
                play.Insert(index, _button);
            }
            SetVisible(_button, canContinue);
            if (!canContinue) return;

            MenuLayout.SetTag(_button, _round.Tag);
            // A reason the round cannot be taken up with the current players is shown instead of
            // the round's description.
            Say(_round.WhyNot(Players()) ?? _round.Describe());
        }

        /// <summary>Take up the round that was left, or say why it cannot be.</summary>
        private void Continue()
        {
            var round = SavedRoundStore.Load(CoursePlayer.RoundFolder);
            // The file is gone or unreadable now, so the cached time is cleared to force a fresh
            // read and the entry is refreshed, which hides it.
            if (round == null) { _readAt = null; Refresh(); return; }
            // The rest is what the hub says: why the round cannot be taken up, or where it stands.
            var reason = round.WhyNot(Players());
            var course = reason == null ? SavedRoundStore.LoadCourse(CoursePlayer.RoundFolder, round) : null;
            // A round that passes its own checks but whose course cannot be read is still refused,
            // with this reason.
            if (reason == null && course == null) reason = "The course of the round that was left cannot be read.";
            if (reason != null)
            {
                Say(reason);
                if (Menu.Subtitle != null) Menu.Subtitle.text = reason.ToUpperInvariant();
                return;
            }
            RoundStarter.Continue(round, course, _courseScene());
        }

        private IReadOnlyList<LannoRex.Core.PlayerProfile> Players()
            => App != null && App.Settings != null ? App.Settings.players : null;

        /// <summary>Whether the round now being played here is the one the offer takes up.</summary>
        private bool RoundUnderWayHere()
        {
            // Away from the course scene, or while returning home, no round counts as under way
            // here.
            if (PauseMenu.HomePending || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != _courseScene()) return false;
            if (CourseDrill.IsSelected || RoundWatch.IsSelected) return false;
            var player = UnityEngine.Object.FindFirstObjectByType<CoursePlayer>();
            // A course player that is missing, or not playing practice holes, is taken as the
            // round under way.
            return player == null || !player.Holes.IsPractice;
        }

        /// <summary>Put text on the entry's description; empty text marks the description as empty.</summary>
        private void Say(string text)
        {
            var desc = _button?.Q<Label>("menu-continue-desc");
            if (desc == null) return;
            desc.text = text ?? string.Empty;
            // The class flags an empty description so the layout can treat it apart from one with
            // text.
            desc.EnableInClassList("nav-item__desc--none", string.IsNullOrEmpty(text));
        }
    }
}
