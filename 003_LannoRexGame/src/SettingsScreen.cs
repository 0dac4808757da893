/*
 * Runs the settings screen over a UI Toolkit tree. Bind finds the prebuilt controls by name,
 * regroups the rows into category pages dressed as cards, adds a few rows of its own, and wires
 * each button to write one field of Menu.Draft and then redraw everything through ShowDraft. The
 * draft is a clone of App.Settings taken in Show, and nothing reaches the running game until Save
 * copies the typed fields back with ReadFields, aligns the monitor id and hands the draft to
 * App.ApplySettings. An AutoSaveForm calls SaveAndMarkClean once HasChanges sees the draft's JSON
 * differ from the snapshot MarkClean took, and DONE flushes it before returning to the main menu.
 * Update ticks the helper panels and the autosave, and refreshes the launch monitor status line at
 * most every half second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>Every setting you can change from the game, in one place:
    /// sound, graphics, rules, conditions and the connection to a launch
    /// monitor.</summary>
    internal sealed class SettingsScreen : MenuPart
    {
        /// <summary>
        /// _root is the whole menu tree given to Bind, used for lookups outside this section;
        /// _settings is the section itself, whose inline display style is what IsShowing reads.
        /// </summary>
        private VisualElement _root, _settings;
        private Label _note;
        private Button _unitsYards, _unitsMeters;
        private Button _soundOn, _soundOff;
        /// <summary>
        /// Step-button arrays start empty rather than null, so the loops in ShowDraft and
        /// SelectStep run zero times until Bind fills them.
        /// </summary>
        private Button[] _volumeButtons = new Button[0];
        private Button[] _effectsButtons = new Button[0];
        private Button[] _ambienceButtons = new Button[0];
        private Button[] _crowdButtons = new Button[0];
        private Button[] _musicButtons = new Button[0];
        private Button _strikeMine, _strikeAlways;
        /// <summary>
        /// Rows shown or hidden once in Bind, depending on whether the crowd and music audio are
        /// installed; ShowSoundLevels only greys them after that.
        /// </summary>
        private VisualElement _crowdRow, _musicRow;
        /// <summary>
        /// Rows greyed together while sound is off, since their levels would have no effect.
        /// </summary>
        private VisualElement[] _soundRows = new VisualElement[0];
        /// <summary>
        /// Its display style, set once in Bind, also decides in ShowSoundLevels whether the crowd
        /// row depends on the gallery setting.
        /// </summary>
        private VisualElement _galleryRow;
        private Button _galleryOn, _galleryOff;
        private Button _occlusionOn, _occlusionOff;
        private Button _lightingNatural, _lightingFixed;
        private Button _greenEdgesSoft, _greenEdgesCrisp;
        private Button _groundDetailed, _groundSimple;
        private Button _golferOn, _golferOff;
        private Button _replayOn, _replayOff;
        private Button _tracerNumbersOn, _tracerNumbersOff;
        private Button _moreButtonOn, _moreButtonOff;
        private Button _focusOn, _focusOff;
        private VisualElement _focusRow;
        private Button _liesOn, _liesOff;
        private Button _unevenOn, _unevenOff;
        private Button _computerNormal, _computerQuick;
        private Button[] _caddieButtons = new Button[0];
        private Button[] _puttGuideButtons = new Button[0];
        private Button _puttReadOn, _puttReadOff;
        private VisualElement _puttGuideRow;
        private Button[] _gradeButtons = new Button[0];
        private Button _airCourse, _airMine;
        private Button[] _windButtons = new Button[0];
        private Button _mockOn, _mockOff;
        private Button _openConnectOn, _openConnectOff;
        private Button[] _puttCameraButtons = new Button[0];
        private VisualElement _puttCameraRow;
        /// <summary>
        /// One button per DirectMonitor value; each handler reads the typed fields before changing
        /// the choice, so a redraw does not overwrite unsaved typing.
        /// </summary>
        private Button _directOff, _directMevo, _directR10, _directOmni, _directNova;
        private TextField _novaAddress;
        private VisualElement _novaRow;
        private Button _listenOn, _listenOff;
        private VisualElement _listenRow;
        private Label _listenNote;
        private Button _monitorTestButton;
        private Button _reportButton;
        private MonitorTestPanel _monitorTest;
        private ProblemReportPanel _problemReport;
        private Button _mevoBallStandard, _mevoBallRct;
        private Button _mevoModesAuto, _mevoModesFull;
        private FloatField _mevoDistance;
        private Label _mevoDistanceUnit;
        /// <summary>
        /// Rows moved into the setup panel's own page during Bind and greyed in ShowDraft whenever
        /// another direct monitor is drafted.
        /// </summary>
        private VisualElement[] _mevoRows = new VisualElement[0];
        private VisualElement _distanceRow;
        private MevoSetupPanel _mevoSetup;
        private Button[] _greenGridButtons = new Button[0];
        private MonitorPickRows _monitorPick;
        private SwingCameraRows _swingCamera;
        private ScreenAlignmentPanel _screenAlignment;
        private Button _aimLineShow, _aimLineHide;
        private Button _puttAimLineShow, _puttAimLineHide;
        /// <summary>
        /// Container that holds _distanceRow whenever the setup page does not; ShowDraft moves the
        /// row between the two.
        /// </summary>
        private VisualElement _distanceHome;
        private Label _monitorStatus;
        private Label _monitorHint;
        private OpenConnectHost _openConnect;
        /// <summary>
        /// Set after the first scene search in FindHost, so a host found once is reused rather than
        /// searched for on every call.
        /// </summary>
        private bool _lookedForOpenConnect;
        /// <summary>
        /// Unscaled time before which Update skips the status refresh; RefreshMonitorStatus pushes
        /// it forward on each run.
        /// </summary>
        private float _nextStatusAt;
        private FloatField _altitude, _temperature, _gimme;
        private Label _altitudeUnit, _temperatureUnit, _gimmeUnit;
        private IntegerField _port;
        private Button[] _windowButtons = new Button[0];
        private Button[] _qualityButtons = new Button[0];
        private Button[] _textButtons = new Button[0];
        private Button _vsyncOn, _vsyncOff;
        private VisualElement _framesRow;
        private Button[] _frameButtons = new Button[0];
        private DropdownField _resolution;
        /// <summary>
        /// Parallel to the resolution dropdown's choices: ShowResolution rebuilds both in the same
        /// order, and the dropdown callback reads the size at the chosen index. Index 0 is always
        /// the display's own size.
        /// </summary>
        private readonly List<(int Width, int Height)> _sizes = new List<(int Width, int Height)>();
        private Slider _volumeSlider;
        private Label _volumeValue;
        /// <summary>
        /// Created in WatchForChanges; null before Bind, which is why every use goes through ?. .
        /// </summary>
        private AutoSaveForm _autoSave;
        // A preference the player may not change while an entered Tour Week
        // event is under way, however the screen was reached: open it from the
        // event's setup screen or from in play and it locks the same. Outside an
        // event everything is free.
        public bool RulesLocked => TourWeekEntry.IsEntering;
        // True when Save did not write the file — read right after calling it.
        private bool _lastSaveFailed;
        // The draft as it stood when last saved or opened, to tell real changes.
        private string _clean;

        /// <summary>
        /// Parallel lists: index i in each refers to the same category, and SelectCategory walks
        /// them together.
        /// </summary>
        private readonly List<VisualElement> _categoryPages = new List<VisualElement>();
        private readonly List<Button> _categoryButtons = new List<Button>();
        // The category whose first control ShowAt focuses.
        public const string LaunchMonitorGroup = "LAUNCH MONITOR";
        // The category page showing, kept so the screen reopens on it.
        private string _category = "DISPLAY AND SOUND";

        public SettingsScreen(PauseMenuContext menu) : base(menu) { }

        /// <summary>
        /// Only the inline display style counts, which Show, Return and Hide set; the section
        /// hidden by any other means still reads as showing.
        /// </summary>
        public bool IsShowing => _settings.style.display == DisplayStyle.Flex;

        public void Hide()
        {
            // Flushes a pending change before the section is hidden, because the condition handed
            // to AutoSaveForm in WatchForChanges is false whenever IsShowing is.
            if (_autoSave != null && _autoSave.Pending)
            {
                SaveIfChanged();
            }
            // Dialogs, the monitor test and the swing camera preview are closed so none of them
            // keeps running once Settings is gone.
            CloseMonitorPreview();
            _swingCamera?.StopPreview();
            _settings.style.display = DisplayStyle.None;
        }

        /// <summary>Close devices rediscovered for a preview unless the player
        /// kept using them as the saved launch monitor.</summary>
        public void CloseMonitorPreview()
        {
            // Each helper is reached through ?. , so a helper Bind has not created yet is simply
            // passed over.
            _mevoSetup?.CloseDialog();
            _screenAlignment?.Close();
            _monitorTest?.Close();
        }

        /// <summary>The latest Esc handled by the monitor test or one of the
        /// monitor setup dialogs below it. Main uses this to know that closing
        /// the same key press did not also close Settings.</summary>
        public int MonitorWindowClosedAtFrame => Mathf.Max(_mevoSetup?.ClosedAtFrame ?? -1,
            Mathf.Max(_screenAlignment?.ClosedAtFrame ?? -1,
            Mathf.Max(_monitorTest?.ClosedAtFrame ?? -1, _problemReport?.ClosedAtFrame ?? -1)));

        /// <summary>Close the innermost monitor dialog/test opened from
        /// Settings, saving Mevo Setup before discarding its preview.</summary>
        public bool CloseMonitorWindow()
        {
            // Checked innermost first: the problem report, then the monitor test, then screen
            // alignment, then the setup panel. Exactly one window closes per call, and false means
            // none was open, leaving the caller to handle the key itself.
            if (_problemReport?.IsOpen == true)
            {
                _problemReport.Close();
                return true;
            }
            if (_monitorTest?.IsOpen == true)
            {
                _monitorTest.Close();
                return true;
            }
            if (_screenAlignment?.IsOpen == true)
            {
                // Back rather than Close, so the alignment panel leaves through its own back step.
                _screenAlignment.Back();
                return true;
            }
            if (_mevoSetup?.IsOpen != true) return false;

            // Read what the page shows before closing, so edits made there
            // are kept in the draft.
            ReadFields();
            _mevoSetup.CloseDialog();
            return true;
        }

        /// <summary>
        /// Wires the whole screen to the tree once it exists. The order matters: rows are moved
        /// into the launch monitor group before BuildCategories splits the scroll into pages, the
        /// added rows and cards need those pages, and the autosave watches the section only after
        /// everything, the volume slider included, is in place.
        /// </summary>
        public void Bind(VisualElement root, VisualElement section)
        {
            _root = root;
            _settings = section;
            _note = root.Q<Label>("setting-note");
            _unitsYards = root.Q<Button>("units-yards");
            _unitsMeters = root.Q<Button>("units-meters");
            _soundOn = root.Q<Button>("sound-on");
            _soundOff = root.Q<Button>("sound-off");
            // Array order is the step order: button i is bound below to SoundMix.VolumeSteps[i],
            // and ShowSoundLevels selects by the same index.
            _volumeButtons = new[] { root.Q<Button>("volume-25"), root.Q<Button>("volume-50"), root.Q<Button>("volume-70"), root.Q<Button>("volume-100") };
            _effectsButtons = new[] { root.Q<Button>("effects-low"), root.Q<Button>("effects-normal"), root.Q<Button>("effects-high") };
            _ambienceButtons = new[] { root.Q<Button>("ambience-low"), root.Q<Button>("ambience-normal"), root.Q<Button>("ambience-high") };
            // Index 0 of the crowd and music arrays is Off; the levels follow at 1 and up.
            _crowdButtons = new[] { root.Q<Button>("crowd-off"), root.Q<Button>("crowd-low"), root.Q<Button>("crowd-normal"), root.Q<Button>("crowd-high") };
            _musicButtons = new[] { root.Q<Button>("music-off"), root.Q<Button>("music-low"), root.Q<Button>("music-normal"), root.Q<Button>("music-high") };
            _strikeMine = root.Q<Button>("strike-mine");
            _strikeAlways = root.Q<Button>("strike-always");
            _soundRows = new[]
            {
                root.Q<VisualElement>("setting-volume-row"),
                root.Q<VisualElement>("setting-effects-row"),
                root.Q<VisualElement>("setting-strike-row"),
                root.Q<VisualElement>("setting-ambience-row")
            };
            _galleryOn = root.Q<Button>("gallery-on");
            _galleryOff = root.Q<Button>("gallery-off");
            _occlusionOn = root.Q<Button>("occlusion-on");
            _occlusionOff = root.Q<Button>("occlusion-off");
            _lightingNatural = root.Q<Button>("lighting-natural");
            _lightingFixed = root.Q<Button>("lighting-fixed");
            _greenEdgesSoft = root.Q<Button>("green-edges-soft");
            _greenEdgesCrisp = root.Q<Button>("green-edges-crisp");
            _groundDetailed = root.Q<Button>("ground-detailed");
            _groundSimple = root.Q<Button>("ground-simple");
            _golferOn = root.Q<Button>("golfer-on");
            _golferOff = root.Q<Button>("golfer-off");
            _replayOn = root.Q<Button>("replay-on");
            _replayOff = root.Q<Button>("replay-off");
            _tracerNumbersOn = root.Q<Button>("tracer-numbers-on");
            _tracerNumbersOff = root.Q<Button>("tracer-numbers-off");
            _moreButtonOn = root.Q<Button>("more-button-on");
            _moreButtonOff = root.Q<Button>("more-button-off");
            _focusOn = root.Q<Button>("focus-on");
            _focusOff = root.Q<Button>("focus-off");
            _focusRow = root.Q<VisualElement>("setting-focus-row");
            _liesOn = root.Q<Button>("lies-on");
            _liesOff = root.Q<Button>("lies-off");
            _unevenOn = root.Q<Button>("uneven-on");
            _unevenOff = root.Q<Button>("uneven-off");
            _computerNormal = root.Q<Button>("computer-normal");
            _computerQuick = root.Q<Button>("computer-quick");
            // Button order must follow the enum order, because the handlers below cast the index
            // straight to CaddieMode, and the grade and wind arrays do the same with ShotGrading
            // and WindLevel.
            _caddieButtons = new[] { root.Q<Button>("caddie-advice"), root.Q<Button>("caddie-club"), root.Q<Button>("caddie-off") };
            _puttGuideButtons = new[] { root.Q<Button>("putt-guide-line"), root.Q<Button>("putt-guide-pole"), root.Q<Button>("putt-guide-off") };
            _puttReadOn = root.Q<Button>("putt-read-on");
            _puttReadOff = root.Q<Button>("putt-read-off");
            _gradeButtons = new[] { root.Q<Button>("grades-mine"), root.Q<Button>("grades-scratch"), root.Q<Button>("grades-off") };
            _puttGuideRow = root.Q<VisualElement>("setting-putt-guide-row");
            _airCourse = root.Q<Button>("air-course");
            _airMine = root.Q<Button>("air-mine");
            _windButtons = new[] { root.Q<Button>("wind-calm"), root.Q<Button>("wind-light"), root.Q<Button>("wind-breezy"), root.Q<Button>("wind-strong") };
            var golferRow = root.Q<VisualElement>("setting-golfer-row");
            if (golferRow != null)
            {
                // Looked up once per Bind: a golfer that arrives in the scene later does not bring
                // the row back until Bind runs again.
                var arrives = UnityEngine.Object.FindFirstObjectByType<GolferAvatar>() != null;
                golferRow.style.display = arrives ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // The gallery row shows only when a body can be dressed and a
            // golfer is in the scene.
            _galleryRow = root.Q<VisualElement>("setting-gallery-row");
            if (_galleryRow != null)
                _galleryRow.style.display = UmaBody.Installed
                    && UnityEngine.Object.FindFirstObjectByType<GolferAvatar>() != null
                    ? DisplayStyle.Flex : DisplayStyle.None;
            _crowdRow = root.Q<VisualElement>("setting-crowd-row");
            if (_crowdRow != null)
                _crowdRow.style.display = GolfSoundBank.Installed
                    ? DisplayStyle.Flex : DisplayStyle.None;
            _musicRow = root.Q<VisualElement>("setting-music-row");
            if (_musicRow != null)
                _musicRow.style.display = GameAudio.MusicInstalled
                    ? DisplayStyle.Flex : DisplayStyle.None;

            _mockOn = root.Q<Button>("mock-on");
            _mockOff = root.Q<Button>("mock-off");
            _openConnectOn = root.Q<Button>("openconnect-on");
            _openConnectOff = root.Q<Button>("openconnect-off");
            _puttCameraButtons = new[]
            {
                root.Q<Button>("putt-camera-top"),
                root.Q<Button>("putt-camera-selected"),
                root.Q<Button>("putt-camera-off")
            };
            _puttCameraRow = root.Q<VisualElement>("setting-putt-camera-row");
            _directOff = root.Q<Button>("direct-off");
            _directMevo = root.Q<Button>("direct-mevo");
            _directR10 = root.Q<Button>("direct-r10");
            _directOmni = root.Q<Button>("direct-omni");
            _directNova = root.Q<Button>("direct-nova");
            _novaAddress = root.Q<TextField>("setting-nova-address");
            _novaRow = root.Q<VisualElement>("setting-nova-address-row");
            _listenOn = root.Q<Button>("listen-network-on");
            _listenOff = root.Q<Button>("listen-network-off");
            _listenRow = root.Q<VisualElement>("setting-listen-row");
            _listenNote = root.Q<Label>("setting-listen-note");
            _monitorTestButton = root.Q<Button>("setting-monitor-test");
            _reportButton = root.Q<Button>("setting-monitor-report");
            // ??= keeps one panel across repeated Bind calls, and each call rebinds it to the
            // current tree and test button.
            _monitorTest ??= new MonitorTestPanel(
                () => MonitorTestLog.Shared,
                FindHost,
                () => App != null && App.MockSource != null,
                OpenProblemReport);
            _monitorTest.Bind(root, _monitorTestButton);
            // Same pattern as the monitor test: created once and rebound to each new tree.
            _problemReport ??= new ProblemReportPanel(
                () => App != null ? App.Settings : null, FindHost,
                () => App != null && App.MockSource != null,
                () => Cloud);
            _problemReport.Bind(root);
            _mevoBallStandard = root.Q<Button>("mevo-ball-standard");
            _mevoBallRct = root.Q<Button>("mevo-ball-rct");
            _mevoModesAuto = root.Q<Button>("mevo-modes-auto");
            _mevoModesFull = root.Q<Button>("mevo-modes-full");
            _mevoDistance = root.Q<FloatField>("setting-mevo-distance");
            _mevoDistanceUnit = root.Q<Label>("setting-mevo-distance-unit");
            _mevoRows = new[] { root.Q<VisualElement>("setting-mevo-ball-row"), root.Q<VisualElement>("setting-mevo-modes-row") };
            _distanceRow = root.Q<VisualElement>("setting-mevo-distance-row");
            _mevoSetup ??= new MevoSetupPanel(() => Menu.Draft, () => App != null ? App.Settings : null); // survives Escape between visits
            // The setup panel is bound to the grandparent of the direct-mevo button, the same
            // element Bind later moves to follow the monitor hint.
            _mevoSetup.Bind(root, root.Q<Button>("direct-mevo").parent.parent,
                // A device can be discovered while its setup panel is open.
                // Selecting it persists immediately instead of waiting for DONE,
                // then the panel reports that saved identity.
                () => { Save(); _mevoSetup.SetNotice(_note.text); });
            // The ball and modes rows live on the setup panel's page from here on, not in the main
            // list.
            foreach (var row in _mevoRows) _mevoSetup.SetupPage.Add(row);
            _swingCamera ??= new SwingCameraRows(() => Menu.Draft, ShowDraft);
            _swingCamera.Bind(root);
            // A tree without a home gets one made here, in the row's old place with the row inside
            // it, so ShowDraft can always move the row back into it. A later Bind finds the home
            // by name and skips this.
            _distanceHome = root.Q("setting-distance-home");
            if (_distanceHome == null)
            {
                _distanceHome = new VisualElement { name = "setting-distance-home" };
                _distanceRow.parent.Insert(_distanceRow.parent.IndexOf(_distanceRow), _distanceHome);
                _distanceHome.Add(_distanceRow);
            }
            _monitorStatus = root.Q<Label>("setting-monitor-status");
            _monitorHint = root.Q<Label>("setting-monitor-hint");
            _altitude = root.Q<FloatField>("setting-altitude");
            _altitudeUnit = root.Q<Label>("setting-altitude-unit");
            _temperature = root.Q<FloatField>("setting-temperature");
            _temperatureUnit = root.Q<Label>("setting-temperature-unit");
            _gimme = root.Q<FloatField>("setting-gimme");
            _gimmeUnit = root.Q<Label>("setting-gimme-unit");
            _port = root.Q<IntegerField>("setting-port");
            _windowButtons = new[] { root.Q<Button>("window-borderless"), root.Q<Button>("window-fullscreen"), root.Q<Button>("window-windowed") };
            _qualityButtons = new[] { root.Q<Button>("quality-low"), root.Q<Button>("quality-medium"), root.Q<Button>("quality-high") };
            _textButtons = new[] { root.Q<Button>("text-normal"), root.Q<Button>("text-large"), root.Q<Button>("text-larger") };
            _vsyncOn = root.Q<Button>("vsync-on");
            _vsyncOff = root.Q<Button>("vsync-off");
            _frameButtons = new Button[FrameRateLimits.Choices.Length];
            for (var i = 0; i < _frameButtons.Length; i++)
            {
                _frameButtons[i] = root.Q<Button>("frames-" + FrameRateLimits.Choices[i]);
            }
            _framesRow = root.Q<VisualElement>("setting-frames-row");
            _resolution = root.Q<DropdownField>("setting-resolution");

            // Back is hidden. DONE is the only command: it saves what has
            // changed and then returns to Menu.
            SetVisible(root.Q<Button>("settings-back"), false);
            var save = root.Q<Button>("settings-save");
            if (save != null) save.text = "DONE";
            Bind(save, Done);
            var actions = save?.parent;
            // Move only the notice, not its parent, so it sits just above
            // the action group.
            if (_note != null && actions?.parent != null && _note.parent != actions.parent)
            {
                _note.RemoveFromHierarchy();
                actions.parent.Insert(actions.parent.IndexOf(actions), _note);
                _note.AddToClassList("settings-saved-note");
            }
            Bind(root, "settings-controls", OpenControls);

            // Given ReadFields and ShowDraft, so a pick made in its rows keeps the typed fields
            // and redraws the page.
            _monitorPick ??= new MonitorPickRows(() => Menu.Draft, ReadFields, ShowDraft);
            _monitorPick.Bind(root);
            // The direct-monitor group and its extra rows follow the monitor
            // hint, in order.
            var mevoSetupGroup = _directMevo.parent.parent;
            var launchMonitorGroup = _monitorHint.parent;
            launchMonitorGroup.Insert(launchMonitorGroup.IndexOf(_monitorHint) + 1, mevoSetupGroup);
            VisualElement afterMonitor = mevoSetupGroup;
            foreach (var extra in new[]{ root.Q("mevo-configure"), root.Q("setting-nova-find-row"),
                _monitorPick.NovaFoundRow, _novaRow, _distanceHome })
            {
                // A row missing from the tree is skipped, and the next one goes after the last row
                // that was placed.
                if (extra == null) continue;
                launchMonitorGroup.Insert(launchMonitorGroup.IndexOf(afterMonitor) + 1, extra);
                afterMonitor = extra;
            }

            // Pages exist only from here on. The alignment panel and the added rows below look up
            // the DISPLAY AND SOUND page by name, and First throws if it is absent.
            BuildCategories();
            _screenAlignment = new ScreenAlignmentPanel(() => Menu.Draft);
            _screenAlignment.Bind(root,
                _categoryPages.First(p => p.name == "DISPLAY AND SOUND"),
                Save, () => _note.text);
            var screenPage = _categoryPages.First(p => p.name == "DISPLAY AND SOUND");
            _aimLineShow = new Button { name = "setting-aim-line-show", text = "SHOW" };
            _aimLineHide = new Button { name = "setting-aim-line-hide", text = "HIDE" };
            // Inserted at 1, 2 and 3, so the aim line, putt aim line and green grid rows sit in
            // that order right after the page's first child.
            screenPage.Insert(1, ChoiceRow("setting-aim-line", "AIM LINE",
                _aimLineShow, _aimLineHide));
            Bind(_aimLineShow, () => { Menu.Draft.showAimLine = true; ShowDraft(); });
            Bind(_aimLineHide, () => { Menu.Draft.showAimLine = false; ShowDraft(); });
            _puttAimLineShow = new Button { name = "setting-putt-aim-line-show", text = "SHOW" };
            _puttAimLineHide = new Button { name = "setting-putt-aim-line-hide", text = "HIDE" };
            screenPage.Insert(2, ChoiceRow("setting-putt-aim-line", "PUTT AIM LINE",
                _puttAimLineShow, _puttAimLineHide));
            Bind(_puttAimLineShow, () => { Menu.Draft.showPuttAimLine = true; ShowDraft(); });
            Bind(_puttAimLineHide, () => { Menu.Draft.showPuttAimLine = false; ShowDraft(); });
            _greenGridButtons = new Button[3];
            _greenGridButtons[0] = new Button { name = "setting-green-grid-auto", text = "AUTO" };
            _greenGridButtons[1] = new Button { name = "setting-green-grid-on", text = "ON" };
            _greenGridButtons[2] = new Button { name = "setting-green-grid-off", text = "OFF" };
            screenPage.Insert(3, ChoiceRow("setting-green-grid", "GREEN GRID", _greenGridButtons));
            // The three buttons follow GreenGridModes.Shown by index; mode is a fresh local in
            // each pass, so each handler keeps its own value rather than the last one.
            for (var i = 0; i < _greenGridButtons.Length; i++)
            {
                var mode = GreenGridModes.Shown[i];
                Bind(_greenGridButtons[i], () => { Menu.Draft.greenGrid = mode; ShowDraft(); });
            }

            // Every Settings page is laid out and dressed as cards, keeping
            // every control and binding.
            _settings.AddToClassList("menu-cards");
            foreach (var page in _categoryPages)
            {
                MenuCards.Arrange(page, SettingCards.For(page.name));
                MenuCards.Dress(page);
            }

            // The slider replaces the volume step buttons; WatchForChanges follows so the watched
            // section already contains it.
            BuildVolumeSlider();
            WatchForChanges();

            // Units
            Bind(_unitsYards, () => SetDraftUnits(DistanceUnit.Yards));
            Bind(_unitsMeters, () => SetDraftUnits(DistanceUnit.Meters));

            // Sound
            Bind(_soundOn, () => { Menu.Draft.soundEnabled = true; ShowDraft(); });
            Bind(_soundOff, () => { Menu.Draft.soundEnabled = false; ShowDraft(); });
            // Bounded by both lengths, so a tree with fewer buttons than steps, or the reverse,
            // binds only the pairs that exist.
            for (var i = 0; i < _volumeButtons.Length && i < SoundMix.VolumeSteps.Count; i++)
            {
                var volume = SoundMix.VolumeSteps[i];
                Bind(_volumeButtons[i], () =>
                {
                    Menu.Draft.soundVolume = volume;
                    ShowDraft();
                });
            }

            // Effects and ambience have one button per share step; crowd and
            // music keep their first button for Off, so their steps start at 1.
            for (var i = 0; i < SoundMix.ShareSteps.Count; i++)
            {
                var share = SoundMix.ShareSteps[i];
                if (i < _effectsButtons.Length)
                    Bind(_effectsButtons[i], () => { Menu.Draft.effectsVolume = share; ShowDraft(); });
                if (i < _ambienceButtons.Length)
                    Bind(_ambienceButtons[i], () => { Menu.Draft.ambienceVolume = share; ShowDraft(); });
                if (i + 1 < _crowdButtons.Length)
                    Bind(_crowdButtons[i + 1], () => { Menu.Draft.crowdSounds = true; Menu.Draft.crowdVolume = share; ShowDraft(); });
                if (i + 1 < _musicButtons.Length)
                    Bind(_musicButtons[i + 1], () => { Menu.Draft.arcadeMusic = true; Menu.Draft.musicVolume = share; ShowDraft(); });
            }
            // Off leaves crowdVolume and musicVolume as they were, so turning the sound back on
            // picks its old level again.
            if (_crowdButtons.Length > 0)
                Bind(_crowdButtons[0], () => { Menu.Draft.crowdSounds = false; ShowDraft(); });
            if (_musicButtons.Length > 0)
                Bind(_musicButtons[0], () => { Menu.Draft.arcadeMusic = false; ShowDraft(); });
            Bind(_strikeMine, () => { Menu.Draft.strikeSound = StrikeSound.NotForMySwings; ShowDraft(); });
            Bind(_strikeAlways, () => { Menu.Draft.strikeSound = StrikeSound.Always; ShowDraft(); });

            Bind(_galleryOn, () => { Menu.Draft.gallery = true; ShowDraft(); });
            Bind(_galleryOff, () => { Menu.Draft.gallery = false; ShowDraft(); });
            Bind(_occlusionOn, () => { Menu.Draft.ambientOcclusion = true; ShowDraft(); });
            Bind(_occlusionOff, () => { Menu.Draft.ambientOcclusion = false; ShowDraft(); });
            Bind(_lightingNatural, () => { Menu.Draft.lighting = LightingStyle.Natural; ShowDraft(); });
            Bind(_lightingFixed, () => { Menu.Draft.lighting = LightingStyle.Fixed; ShowDraft(); });
            Bind(_greenEdgesSoft, () => { Menu.Draft.greenEdges = GreenEdges.Soft; ShowDraft(); });
            Bind(_greenEdgesCrisp, () => { Menu.Draft.greenEdges = GreenEdges.Crisp; ShowDraft(); });
            Bind(_groundDetailed, () => { Menu.Draft.groundDetail = GroundDetail.Detailed; ShowDraft(); });
            Bind(_groundSimple, () => { Menu.Draft.groundDetail = GroundDetail.Simple; ShowDraft(); });

            Bind(_golferOn, () => { Menu.Draft.golferEnabled = true; ShowDraft(); });
            Bind(_golferOff, () => { Menu.Draft.golferEnabled = false; ShowDraft(); });
            Bind(_replayOn, () => { Menu.Draft.autoReplay = true; ShowDraft(); });
            Bind(_replayOff, () => { Menu.Draft.autoReplay = false; ShowDraft(); });
            Bind(_tracerNumbersOn, () => { Menu.Draft.tracerNumbers = true; ShowDraft(); });
            Bind(_tracerNumbersOff, () => { Menu.Draft.tracerNumbers = false; ShowDraft(); });

            Bind(_moreButtonOn, () => { Menu.Draft.monitorButton = true; ShowDraft(); });
            Bind(_moreButtonOff, () => { Menu.Draft.monitorButton = false; ShowDraft(); });

            Bind(_focusOn, () => { Menu.Draft.broadcastFocus = true; ShowDraft(); });
            Bind(_focusOff, () => { Menu.Draft.broadcastFocus = false; ShowDraft(); });

            // Play at
            Bind(_airCourse, () => { Menu.Draft.playAtCourseAltitude = true; ShowDraft(); });
            Bind(_airMine, () => { Menu.Draft.playAtCourseAltitude = false; ShowDraft(); });

            // Rules
            Bind(_liesOn, () => { Menu.Draft.liePenalties = true; ShowDraft(); });
            Bind(_liesOff, () => { Menu.Draft.liePenalties = false; ShowDraft(); });

            Bind(_unevenOn, () => { Menu.Draft.unevenLies = true; ShowDraft(); });
            Bind(_unevenOff, () => { Menu.Draft.unevenLies = false; ShowDraft(); });
            Bind(_computerNormal, () => { Menu.Draft.computerPace = ComputerPace.Normal; ShowDraft(); });
            Bind(_computerQuick, () => { Menu.Draft.computerPace = ComputerPace.Quick; ShowDraft(); });
            for (var i = 0; i < _caddieButtons.Length; i++)
            {
                var mode = (CaddieMode)i;
                Bind(_caddieButtons[i], () => { Menu.Draft.caddie = mode; ShowDraft(); });
            }

            for (var i = 0; i < _puttGuideButtons.Length; i++)
            {
                var guide = PuttGuides.Shown[i];
                Bind(_puttGuideButtons[i], () => { Menu.Draft.puttGuide = guide; ShowDraft(); });
            }

            Bind(_puttReadOn, () => { Menu.Draft.puttRead = true; ShowDraft(); });
            Bind(_puttReadOff, () => { Menu.Draft.puttRead = false; ShowDraft(); });
            for (var i = 0; i < _gradeButtons.Length; i++)
            {
                var grading = (ShotGrading)i;
                Bind(_gradeButtons[i], () => { Menu.Draft.shotGrades = grading; ShowDraft(); });
            }

            // Wind
            for (var i = 0; i < _windButtons.Length; i++)
            {
                var level = (WindLevel)i;
                Bind(_windButtons[i], () => { Menu.Draft.wind = level; ShowDraft(); });
            }

            // Graphics
            for (var i = 0; i < _windowButtons.Length; i++)
            {
                var mode = (WindowMode)i;
                Bind(_windowButtons[i], () => { Menu.Draft.windowMode = mode; ShowDraft(); });
            }
            for (var i = 0; i < _qualityButtons.Length; i++)
            {
                var quality = (GraphicsQuality)i;
                Bind(_qualityButtons[i], () => { Menu.Draft.graphicsQuality = quality; ShowDraft(); });
            }
            for (var i = 0; i < _textButtons.Length; i++)
            {
                var size = (TextSize)i;
                Bind(_textButtons[i], () => { Menu.Draft.textSize = size; ShowDraft(); });
            }
            Bind(_vsyncOn, () => { Menu.Draft.vSync = true; ShowDraft(); });
            Bind(_vsyncOff, () => { Menu.Draft.vSync = false; ShowDraft(); });
            for (var i = 0; i < _frameButtons.Length; i++)
            {
                var limit = FrameRateLimits.Choices[i];
                Bind(_frameButtons[i], () => { Menu.Draft.frameRateLimit = limit; ShowDraft(); });
            }
            // Index 0 stores 0 by 0, which ShowResolution reads back as the display's own size;
            // any other index copies the size at the same position in _sizes. A negative index,
            // meaning no choice, writes nothing.
            if (_resolution != null)
            {
                _resolution.RegisterValueChangedCallback(changed =>
                {
                    var index = _resolution.index;
                    if (Menu.Draft == null || index < 0) return;
                    Menu.Draft.screenWidth = index == 0 ? 0 : _sizes[index].Width;
                    Menu.Draft.screenHeight = index == 0 ? 0 : _sizes[index].Height;
                });
            }

            // Simulated monitor
            Bind(_mockOn, () => { Menu.Draft.mockMode = true; ShowDraft(); });
            Bind(_mockOff, () => { Menu.Draft.mockMode = false; ShowDraft(); });

            // Launch monitor
            Bind(_openConnectOn, () => { Menu.Draft.openConnectEnabled = true; ShowDraft(); });
            Bind(_openConnectOff, () => { Menu.Draft.openConnectEnabled = false; ShowDraft(); });
            for (var i = 0; i < _puttCameraButtons.Length; i++)
            {
                var camera = PuttCameras.Shown[i];
                Bind(_puttCameraButtons[i], () => { Menu.Draft.puttCamera = camera; ShowDraft(); });
            }
            // Each choice reads the typed fields first, so they are not lost
            // when the page is redrawn.
            Bind(_directOff, () => { ReadFields(); Menu.Draft.directMonitor = DirectMonitor.Off; ShowDraft(); });
            Bind(_directMevo, () => { ReadFields(); Menu.Draft.directMonitor = DirectMonitor.Mevo; ShowDraft(); });
            Bind(_directR10, () => { ReadFields(); Menu.Draft.directMonitor = DirectMonitor.R10; ShowDraft(); });
            Bind(_directOmni, () => { ReadFields(); Menu.Draft.directMonitor = DirectMonitor.Omni; ShowDraft(); });
            Bind(_directNova, () => { ReadFields(); Menu.Draft.directMonitor = DirectMonitor.Nova; ShowDraft(); });
            // The network choice writes NetworkHost into draft.host; the local choice writes the
            // loopback address, so OpenConnectHost reaches this computer only.
            Bind(_listenOn, () => { ReadFields(); Menu.Draft.host = NetworkHost; ShowDraft(); });
            Bind(_listenOff, () => { ReadFields(); Menu.Draft.host = "127.0.0.1"; ShowDraft(); });
            Bind(_monitorTestButton, () => _monitorTest?.Open());
            Bind(_reportButton, () => OpenProblemReport(_reportButton));
            Bind(_mevoBallStandard, () => { ReadFields(); Menu.Draft.mevoBall = MevoBall.Standard; ShowDraft(); });
            Bind(_mevoBallRct, () => { ReadFields(); Menu.Draft.mevoBall = MevoBall.Rct; ShowDraft(); });
            Bind(_mevoModesAuto, () => { ReadFields(); Menu.Draft.mevoModes = MevoModes.Automatic; ShowDraft(); });
            Bind(_mevoModesFull, () => { ReadFields(); Menu.Draft.mevoModes = MevoModes.FullSwingOnly; ShowDraft(); });
        }

        /// <summary>
        /// Also handed to MonitorTestPanel in Bind, so the test can open the report with its own
        /// element to return focus to.
        /// </summary>
        public void OpenProblemReport(VisualElement returnFocus)
            => _problemReport?.Open(returnFocus);

        /// <summary>Whether <paramref name="host"/> asks the OS to accept
        /// packets on every interface (the OpenConnect convention is 0.0.0.0;
        /// "*" and "any" are the other spellings it uses).</summary>
        public static bool ListensOnNetwork(string host)
        {
            string h = (host ?? string.Empty).Trim();
            return h == NetworkHost || h == "*" ||
                h.Equals("any", StringComparison.OrdinalIgnoreCase);
        }

        private OpenConnectHost FindHost()
        {
            // Looked up once, and again only when the one found has gone.
            if (!_lookedForOpenConnect || _openConnect == null)
            {
                _openConnect = UnityEngine.Object.FindFirstObjectByType<OpenConnectHost>();
                _lookedForOpenConnect = true;
            }
            return _openConnect;
        }

        /// <summary>
        /// Called from outside, presumably once per frame. The helpers are told whether Settings is
        /// actually visible, and the monitor test is closed as soon as the menu closes or another
        /// screen replaces Settings.
        /// </summary>
        public void Update()
        {
            _problemReport?.Tick();
            _monitorPick?.Tick();
            if (_monitorTest?.IsOpen == true && (!Menu.IsOpen || !IsShowing))
                _monitorTest.Close();
            _monitorTest?.Tick();
            _mevoSetup?.Tick(Menu.IsOpen && _settings != null && IsShowing);
            _swingCamera?.Update(Menu.IsOpen && _settings != null && IsShowing);
            _autoSave?.Tick();
            // The rest runs only while the screen is showing and the refresh time has come, so the
            // status check and card sync cost nothing otherwise.
            if (_settings == null || !IsShowing || Time.unscaledTime < _nextStatusAt) return;
            RefreshMonitorStatus();
            MenuCards.Sync(_settings);
        }

        private void RefreshMonitorStatus()
        {
            // The next time is set before the early return, so a missing label or unset app is not
            // checked again for half a second either.
            _nextStatusAt = Time.unscaledTime + StatusRefreshSeconds;
            if (_monitorStatus == null || App == null || App.Settings == null) return;

            // Check what is actually there, not what the switch says.
            var state = OpenConnectHost.Check(
                FindHost(), App.MockSource != null, true);

            // Whether the draft's link differs from the one that is running.
            var db = App.Settings;
            var current = Menu.Draft;
            // Only the link fields are compared; a draft that differs elsewhere leaves the state's
            // own hint in place.
            var edited = current != null &&
                (current.directMonitor != db.directMonitor ||
                 current.openConnectEnabled != db.openConnectEnabled ||
                 current.port != db.port || current.host != db.host ||
                 current.novaAddress != db.novaAddress ||
                 current.novaSerial != db.novaSerial ||
                 current.launchMonitorId != db.launchMonitorId);

            _monitorStatus.text = state.Text;
            // Error and Warn both take the bad style; each tone sets its own class and clears the
            // others.
            _monitorStatus.EnableInClassList("setting-status--good", state.Tone == CheckTone.Good);
            _monitorStatus.EnableInClassList("setting-status--bad",
                state.Tone == CheckTone.Error || state.Tone == CheckTone.Warn);
            _monitorStatus.EnableInClassList("setting-status--pending", state.Tone == CheckTone.Pending);

            // The next step rather than the reason; an unapplied draft takes
            // the place of the state's own hint. Hidden when there is none.
            if (_monitorHint != null)
            {
                // The unsaved-link note replaces the state's hint whenever the drafted link
                // differs, and an empty hint hides the label.
                var hint = edited ? UnsavedLinkNote : state.Hint;
                _monitorHint.text = hint;
                _monitorHint.style.display =
                    hint.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>Open Settings on the category named
        /// <paramref name="groupTitle"/>.</summary>
        public void ShowAt(string groupTitle)
        {
            Menu.Help?.Hide();
            Menu.Welcome?.Hide();
            Show();
            SelectCategory(groupTitle);
            // Focus the choice the player arrived to change rather than the
            // first control on the page. Launch monitor lands on its first
            // interactive option; the other categories keep native first-focus.
            if (_settings == null || !IsShowing) return;
            _settings.schedule.Execute(() =>
            {
                if (!IsShowing || _category != LaunchMonitorGroup) return;
                var first = _root.Q<DropdownField>("setting-monitor-pick") as Focusable
                    ?? _openConnectOn as Focusable ?? _directOff as Focusable;
                first?.Focus();
            }).ExecuteLater(40);
        }

        /// <summary>
        /// The split into pages happens only when the tabs container is missing; on later calls the
        /// pages are already in the scroll, and only the tab buttons and the two lists are rebuilt
        /// from the elements that carry the page class.
        /// </summary>
        private void BuildCategories()
        {
            var scroll = _settings.Q<ScrollView>("menu-settings-section-scroll");
            if (scroll == null) return;

            _categoryPages.Clear();
            _categoryButtons.Clear();
            var tabs = _settings.Q<VisualElement>("settings-categories");
            if (tabs == null)
            {
                tabs = new VisualElement { name = "settings-categories" };
                _settings.Insert(_settings.IndexOf(scroll), tabs);

                // Each group title starts a category page that takes the rows
                // after it; the title itself is hidden.
                VisualElement group = null;
                // A snapshot of the children, since the loop moves them into pages. Children
                // before the first title have no page and stay where they are, and the note is
                // never taken into a page.
                foreach (var child in scroll.contentContainer.Children().ToList())
                {
                    if (child is Label title && child.ClassListContains("settings-group-title"))
                    {
                        group = new VisualElement { name = title.text };
                        group.AddToClassList("settings-category-page");
                        // The title label is hidden but still goes into its own page as the first
                        // child, which is why the rows Bind inserts at 1, 2 and 3 come after it.
                        scroll.Add(group);
                        title.style.display = DisplayStyle.None;
                    }
                    if (child != _note) group?.Add(child);
                }
            }
            tabs.Clear();
            foreach (var page in scroll.Query<VisualElement>(className: "settings-category-page").ToList())
            {
                var title = page.name;
                _categoryPages.Add(page);
                // The button name is the title lowercased with hyphens for spaces, so LAUNCH
                // MONITOR becomes settings-category-launch-monitor; only DISPLAY AND SOUND is
                // shown under another label.
                var button = new Button(() => SelectCategory(title)) { name = "settings-category-" + title.ToLowerInvariant().Replace(' ', '-'), text = title == "DISPLAY AND SOUND" ? "SCREEN AND SOUND" : title };
                // Styled like the other type buttons.
                button.AddToClassList("type-button");
                tabs.Add(button);
                _categoryButtons.Add(button);
            }
            // Reopens on the last category chosen, DISPLAY AND SOUND the first time.
            SelectCategory(_category);
        }

        /// <summary>
        /// A name that matches no page hides every page and selects no tab, but is still stored as
        /// the current category.
        /// </summary>
        private void SelectCategory(string category)
        {
            _category = category;
            for (var i = 0; i < _categoryPages.Count; i++)
            {
                var selected = _categoryPages[i].name == category;
                _categoryPages[i].style.display = selected ? DisplayStyle.Flex : DisplayStyle.None;
                Select(_categoryButtons[i], selected);
            }

            // A newly chosen page starts at the top.
            var scroll = _settings?.Q<ScrollView>("menu-settings-section-scroll");
            if (scroll != null) scroll.scrollOffset = Vector2.zero;
        }

        /// <summary>
        /// Each opening starts from a fresh clone, discarding any earlier draft. MarkClean runs
        /// after ShowDraft, so the snapshot matches what the fields now show and opening the screen
        /// never counts as a change.
        /// </summary>
        public void Show()
        {
            if (!Menu.Bound || App == null || App.Settings == null) return;
            Menu.ShowMain();
            Menu.Draft = App.Settings.Clone();
            SetNote(_note, RulesLocked ? LockedByEvent : SavesAsYouGo);
            ShowDraft();
            MarkClean();
            Menu.Main.style.display = DisplayStyle.None;
            _settings.style.display = DisplayStyle.Flex;
            MenuCards.Sync(_settings);
        }

        /// <summary>The explanation shown while a Tour Week event is under way: the
        /// conditions of the match are fixed, not chosen here, while everything
        /// else still saves.</summary>
        public const string LockedByEvent =
            "Tour Week sets the rules for this round: the wind, the air, the gimme, the lie penalties" +
            " and uneven lies are the event's until it ends. Everything else saves as usual.";

        /// <summary>Added to the save notice while the game is still looking
        /// for a chosen Mevo.</summary>
        public const string MevoSearchingNote =
            "The game is looking for the Mevo. Close FS Golf, and join this computer to the Mevo's Wi-Fi.";

        /// <summary>As above, for the Garmin R10.</summary>
        public const string R10SearchingNote =
            "The game is looking for the R10. Pair it in Windows, turn it on, and close the Garmin Golf app.";

        /// <summary>As above, for the Foresight Omni.</summary>
        public const string OmniSearchingNote =
            "The game is looking for the Omni. Turn it on, and close the Square Golf app on any phone or tablet.";
        /// <summary>As above, for the Nova.</summary>
        public const string NovaSearchingNote =
            "The game is looking for the Nova. Turn it on, and keep it on the same network as this computer.";

        /// <summary>What <see cref="NetworkHost"/> listens on: every interface,
        /// which is how a phone or tablet on the same network can reach the
        /// game. The OpenConnect convention is to write this as 0.0.0.0; "*" and
        /// "any" are accepted for the same thing.</summary>
        public const string NetworkHost = "0.0.0.0";
        /// <summary>Shown when the screen opens outside an event.</summary>
        public const string SavesAsYouGo = "Changes save as you make them.";

        /// <summary>Shown under the monitor status while the drafted link differs
        /// from the one the game is running.</summary>
        public const string UnsavedLinkNote =
            "Press Enter, or DONE, to use these launch monitor settings.";
        /// <summary>Shown when the settings could not be written to disk.</summary>
        public const string NotSaved =
            "Your changes are applied for this session, but they could not be saved to disk.";
        /// <summary>How often the status line is checked while the screen is open.
        /// Frequent enough that a connection notices within half a second; rare
        /// enough to cost nothing while a ball is in flight.</summary>
        private const float StatusRefreshSeconds = 0.5f;

        private void WatchForChanges()
        {
            // The condition needs the screen showing as well as a real change, so nothing saves
            // while Settings is hidden.
            _autoSave = new AutoSaveForm(
                () => _settings != null && IsShowing && HasChanges(),
                SaveAndMarkClean);
            _autoSave.Watch(_settings);
        }

        /// <summary>
        /// Asks the autosave to run shortly instead of at once; the volume slider uses it while
        /// being dragged.
        /// </summary>
        private void SaveSoon() => _autoSave?.Soon();

        /// <summary>Remember the draft as it stands, so only later edits count
        /// as changes.</summary>
        public void MarkClean()
        {
            // ReadFields comes first, so values typed but not yet read are part of the snapshot.
            if (Menu.Draft == null) return;
            ReadFields();
            _clean = SettingsStore.ToJson(Menu.Draft);
        }

        public bool HasChanges()
        {
            // With no draft or no saved settings, nothing counts as a change.
            if (Menu.Draft == null || App == null || App.Settings == null) return false;
            ReadFields();
            // The snapshot from MarkClean is compared when there is one; before the first snapshot
            // the draft is compared with the saved settings instead.
            return _clean != null
                ? SettingsStore.ToJson(Menu.Draft) != _clean
                : DraftDiffers(Menu.Draft, App.Settings);
        }

        public void SaveAndMarkClean()
        {
            Save();
            MarkClean();
        }

        private void SaveIfChanged() => _autoSave?.Flush();

        /// <summary>
        /// False when either side is null; otherwise the two are compared through their JSON text,
        /// field by field as SettingsStore writes them.
        /// </summary>
        public static bool DraftDiffers(LannoRexSettings draft, LannoRexSettings saved)
            => draft != null && saved != null && SettingsStore.ToJson(draft) != SettingsStore.ToJson(saved);

        /// <summary>Save what has changed and return to Menu, unless the save
        /// failed.</summary>
        public void Done()
        {
            // The flag is set only by Save's failure branch, so Done stays on Settings only when
            // that branch ran during the flush; a failed save leaves the NotSaved note in view.
            _lastSaveFailed = false;
            SaveIfChanged();
            if (_lastSaveFailed) return;
            Menu.ShowMain();
        }

        /// <summary>Back to Settings from another screen, keeping the draft as
        /// it was left.</summary>
        public void Return()
        {
            // Without a bound menu, a draft or an app there is nothing to return to, so the screen
            // opens fresh instead.
            if (!Menu.Bound || Menu.Draft == null || App == null)
            {
                Show();
                return;
            }
            ShowDraft();
            Menu.Main.style.display = DisplayStyle.None;
            _settings.style.display = DisplayStyle.Flex;
            // Focus goes back to the controls button, which is how OpenControls left this screen.
            _root.Q<Button>("settings-controls")?.Focus();
        }

        private void SetDraftUnits(DistanceUnit unit)
        {
            // The fields are read in the old units before switching. For example, 300 FT altitude
            // is stored as 91.44 m, and the redraw in meters then shows 91 M.
            ReadFields();
            Menu.Draft.units = unit;
            ShowDraft();
        }

        /// <summary>
        /// Redraws every control from the draft and writes nothing back to it: values go in through
        /// SetValueWithoutNotify, so the field callbacks do not fire and the redraw cannot mark the
        /// draft changed. It also refreshes the status line, the helper panels and the Conditions
        /// screen, which show the same draft.
        /// </summary>
        public void ShowDraft()
        {
            var draft = Menu.Draft;

            Select(_aimLineShow, draft.showAimLine);
            Select(_aimLineHide, !draft.showAimLine);
            var yards = draft.units == DistanceUnit.Yards;
            Select(_unitsYards, yards);
            Select(_unitsMeters, !yards);
            Select(_soundOn, draft.soundEnabled);
            Select(_soundOff, !draft.soundEnabled);
            ShowSoundLevels(draft);
            Select(_galleryOn, draft.gallery);
            Select(_galleryOff, !draft.gallery);
            Select(_occlusionOn, draft.ambientOcclusion);
            Select(_occlusionOff, !draft.ambientOcclusion);
            Select(_lightingNatural, draft.lighting == LightingStyle.Natural);
            Select(_lightingFixed, draft.lighting == LightingStyle.Fixed);
            Select(_greenEdgesSoft, draft.greenEdges == GreenEdges.Soft);
            Select(_greenEdgesCrisp, draft.greenEdges == GreenEdges.Crisp);
            Select(_groundDetailed, draft.groundDetail == GroundDetail.Detailed);
            Select(_groundSimple, draft.groundDetail == GroundDetail.Simple);
            Select(_puttAimLineShow, draft.showPuttAimLine);
            Select(_puttAimLineHide, !draft.showPuttAimLine);
            for (var i = 0; i < _greenGridButtons.Length; i++)
            {
                Select(_greenGridButtons[i], draft.greenGrid == GreenGridModes.Shown[i]);
            }
            Select(_golferOn, draft.golferEnabled);
            Select(_golferOff, !draft.golferEnabled);
            Select(_replayOn, draft.autoReplay);
            Select(_replayOff, !draft.autoReplay);
            Select(_tracerNumbersOn, draft.tracerNumbers);
            Select(_tracerNumbersOff, !draft.tracerNumbers);
            Select(_moreButtonOn, draft.monitorButton);
            Select(_moreButtonOff, !draft.monitorButton);
            Select(_focusOn, draft.broadcastFocus);
            Select(_focusOff, !draft.broadcastFocus);
            Select(_airCourse, draft.playAtCourseAltitude);
            Select(_airMine, !draft.playAtCourseAltitude);
            Select(_liesOn, draft.liePenalties);
            Select(_liesOff, !draft.liePenalties);
            Select(_unevenOn, draft.unevenLies);
            Select(_unevenOff, !draft.unevenLies);
            Select(_computerNormal, draft.computerPace == ComputerPace.Normal);
            Select(_computerQuick, draft.computerPace == ComputerPace.Quick);
            for (var i = 0; i < _caddieButtons.Length; i++)
            {
                Select(_caddieButtons[i], (int)draft.caddie == i);
            }
            for (var i = 0; i < _puttGuideButtons.Length; i++)
            {
                Select(_puttGuideButtons[i], draft.puttGuide == PuttGuides.Shown[i]);
            }
            Select(_puttReadOn, draft.puttRead);
            Select(_puttReadOff, !draft.puttRead);
            for (var i = 0; i < _gradeButtons.Length; i++)
            {
                Select(_gradeButtons[i], (int)draft.shotGrades == i);
            }
            for (var i = 0; i < _windButtons.Length; i++)
            {
                Select(_windButtons[i], (int)draft.wind == i);
            }
            for (var i = 0; i < _windowButtons.Length; i++)
            {
                Select(_windowButtons[i], (int)draft.windowMode == i);
            }
            for (var i = 0; i < _qualityButtons.Length; i++)
            {
                Select(_qualityButtons[i], (int)draft.graphicsQuality == i);
            }
            for (var i = 0; i < _textButtons.Length; i++)
            {
                Select(_textButtons[i], (int)draft.textSize == i);
            }
            Select(_vsyncOn, draft.vSync);
            Select(_vsyncOff, !draft.vSync);
            for (var i = 0; i < _frameButtons.Length; i++)
            {
                Select(_frameButtons[i], FrameRateLimits.Choices[i] == draft.frameRateLimit);
            }
            // The frame-rate limit is greyed while vsync is on; its saved value is left unchanged.
            _framesRow?.SetEnabled(!draft.vSync);
            _puttGuideRow?.SetEnabled(draft.puttRead);
            // Focus needs the quality preset's lens blur.
            _focusRow?.SetEnabled(GraphicsPresets.For(draft.graphicsQuality).LensBlur != LensBlur.None);
            ShowResolution(draft);
            Select(_mockOn, draft.mockMode);
            Select(_mockOff, !draft.mockMode);
            Select(_openConnectOn, draft.openConnectEnabled);
            Select(_openConnectOff, !draft.openConnectEnabled);
            for (var i = 0; i < _puttCameraButtons.Length; i++)
            {
                Select(_puttCameraButtons[i], draft.puttCamera == PuttCameras.Shown[i]);
            }
            _puttCameraRow?.SetEnabled(draft.openConnectEnabled);
            Select(_directOff, draft.directMonitor == DirectMonitor.Off);
            Select(_directMevo, draft.directMonitor == DirectMonitor.Mevo);
            Select(_directR10, draft.directMonitor == DirectMonitor.R10);
            Select(_directOmni, draft.directMonitor == DirectMonitor.Omni);
            Select(_directNova, draft.directMonitor == DirectMonitor.Nova);
            // The address row shows only for DirectMonitor.Nova, while its text is refreshed for
            // every monitor.
            if (_novaRow != null) _novaRow.style.display = draft.directMonitor == DirectMonitor.Nova ? DisplayStyle.Flex : DisplayStyle.None;
            _novaAddress?.SetValueWithoutNotify(draft.novaAddress ?? string.Empty);
            // Whether OpenConnect listens on every interface or on this
            // computer only.
            var wide = ListensOnNetwork(draft.host);
            Select(_listenOn, wide);
            Select(_listenOff, !wide);
            _listenRow?.SetEnabled(draft.openConnectEnabled);
            if (_listenNote != null)
            {
                var tells = ListenNote(draft);
                _listenNote.text = tells;
                _listenNote.style.display = tells.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }
            Select(_mevoBallStandard, draft.mevoBall == MevoBall.Standard);
            Select(_mevoBallRct, draft.mevoBall == MevoBall.Rct);
            Select(_mevoModesAuto, draft.mevoModes == MevoModes.Automatic);
            Select(_mevoModesFull, draft.mevoModes == MevoModes.FullSwingOnly);
            // The rows belong to the Mevo, so any other monitor greys them.
            foreach (var row in _mevoRows) row?.SetEnabled(draft.directMonitor == DirectMonitor.Mevo);
            // The distance row lives in Mevo Setup for a Mevo and in its own
            // home otherwise; the home shows only for an R10.
            var distanceHome = draft.directMonitor == DirectMonitor.Mevo
                ? _mevoSetup.SetupPage
                : _distanceHome;
            // The row is moved only when it is not already in the right container, and always to
            // the top of it.
            if (_distanceRow.parent != distanceHome) distanceHome.Insert(0, _distanceRow);
            _distanceHome.style.display = draft.directMonitor == DirectMonitor.R10
                ? DisplayStyle.Flex : DisplayStyle.None;
            // Decides both whether the row is enabled and, below, whether the field and its unit
            // are visible; ReadFields applies the same test before writing a distance.
            var takesDistance = DirectMonitors.TakesDistance(draft.directMonitor);
            _distanceRow?.SetEnabled(takesDistance);
            // Hidden rather than greyed out: a setting there is nothing to set
            // on an Omni, and a field reading something it will not change says
            // more than the same field dimmed. The setting itself is untouched,
            // so switching back to a Mevo restores it.
            if (_mevoDistance != null)
                _mevoDistance.style.visibility = takesDistance
                    ? Visibility.Visible : Visibility.Hidden;
            if (_mevoDistanceUnit != null)
                _mevoDistanceUnit.style.visibility = takesDistance
                    ? Visibility.Visible : Visibility.Hidden;

            // The status line follows every redraw of the draft.
            RefreshMonitorStatus();

            // DirectMonitor.R10 keeps its own distance, and every other monitor shows
            // mevoDistanceMeters. For example, 2.5 m shows as 8.2 FT in yards, the feet rounded to
            // tenths.
            var showDistance = draft.directMonitor == DirectMonitor.R10
                ? draft.r10DistanceMeters : draft.mevoDistanceMeters;
            if (_mevoDistance != null)
                _mevoDistance.SetValueWithoutNotify(Mathf.Round(
                    (float)(yards ? UnitConversion.MetersToFeet(showDistance) : showDistance) * 10) / 10);
            if (_mevoDistanceUnit != null) _mevoDistanceUnit.text = yards ? "FT" : "M";
            _mevoSetup?.ShowDraft();
            _monitorPick?.ShowDraft(draft);
            _swingCamera?.ShowDraft();
            // Altitude rounds to whole units while temperature and gimme keep tenths; for example,
            // 20 °C shows as 68 °F.
            if (_altitude != null) _altitude.SetValueWithoutNotify(Mathf.Round(
                (float)(yards ? UnitConversion.MetersToFeet(draft.altitudeMeters) : draft.altitudeMeters)));
            if (_altitudeUnit != null) _altitudeUnit.text = yards ? "FT" : "M";

            if (_temperature != null) _temperature.SetValueWithoutNotify(Mathf.Round(
                (float)(yards ? UnitConversion.CelsiusToFahrenheit(draft.temperatureCelsius) : draft.temperatureCelsius) * 10) / 10);
            if (_temperatureUnit != null) _temperatureUnit.text = yards ? "°F" : "°C";

            if (_gimme != null) _gimme.SetValueWithoutNotify(Mathf.Round(
                (float)(yards ? UnitConversion.MetersToFeet(draft.gimmeDistanceMeters) : draft.gimmeDistanceMeters) * 10) / 10);
            if (_gimmeUnit != null) _gimmeUnit.text = yards ? "FT" : "M";
            if (_port != null) _port.SetValueWithoutNotify(draft.port);
            // Run after the values are set, so the event's rules appear greyed with their current
            // values.
            LockRules();

            // Conditions show the same draft.
            Menu.Conditions.ShowDraft();
            if (_volumeSlider != null)
            {
                // The stored level is clamped to 0 to 1 and scaled to the slider's 0 to 100 scale;
                // the label shows the clamped level.
                var value = Mathf.Clamp01((float)draft.soundVolume);
                _volumeSlider.SetValueWithoutNotify(value * 100);
                _volumeValue.text = VolumeText(value);
            }
            MenuCards.Sync(_settings);
        }

        /// <summary>A volume slider in place of the volume step buttons, from 5
        /// to 100 in steps of 5. Changes save shortly after they are made.</summary>
        private void BuildVolumeSlider()
        {
            // Looks for the buttons' container by its class inside the volume row; a tree without
            // either leaves the step buttons in place and the slider fields null.
            var row = _root.Q<VisualElement>("setting-volume-row");
            var choice = row?.Q<VisualElement>(null, "setting-choice");
            // Built once: later calls find the slider already there.
            if (choice == null || row.Q<Slider>("setting-volume-slider") != null) return;

            // The slider takes the place of the step buttons.
            choice.style.display = DisplayStyle.None;

            var volume = new VisualElement { name = "setting-volume" };
            volume.AddToClassList("setting-slider");
            _volumeSlider = new Slider(5, 100, SliderDirection.Horizontal, 0)
            { name = "setting-volume-slider" };
            _volumeValue = new Label { name = "setting-volume-value", pickingMode = PickingMode.Ignore };
            _volumeValue.AddToClassList("setting-slider__value");
            _volumeSlider.RegisterValueChangedCallback(changed =>
            {
                if (Menu.Draft == null) return;
                // Snapped to steps of 5 and stored as a fraction. For example, 47 gives 47 / 5 =
                // 9.4, rounded to 9, so 45 and a volume of 0.45.
                var level = Mathf.Round(changed.newValue / 5) * 5 / 100.0;
                Menu.Draft.soundVolume = level;
                _volumeValue.text = VolumeText(level);
                SaveSoon();
            });
            volume.Add(_volumeSlider);
            volume.Add(_volumeValue);
            row.Insert(row.IndexOf(choice) + 1, volume);

        }

        /// <summary>How a volume reads beside the slider, as a whole
        /// percentage.</summary>
        public static string VolumeText(double volume)
            => Mathf.RoundToInt((float)(volume * 100)) + "%";

        /// <summary>Commit what is shown: saved, applied to the running game, and
        /// a changed launch monitor pushed to the cloud if this install is
        /// claimed — so the setting follows you to another computer.</summary>
        public void Save()
        {
            _mevoSetup?.CloseCamera();  // never SAVE while its preview camera is in use
            var app = App;
            if (Menu.Draft == null || app == null) return;

            // The players screen saves its own fields instead of the draft's.
            var editingPlayers = Menu.Players.IsShowing;
            if (!editingPlayers) ReadFields();

            var conditions = Menu.Conditions.IsShowing;

            // The monitor before this save, to tell whether it changed.
            var previousMonitor = app.Settings.launchMonitorId;

            // Keep the monitor column in step with the direct monitor drafted.
            if (!editingPlayers)
                KeepMonitorInStep(Menu.Draft, app.Settings);

            // The one place the players reach disk: their section, or the
            // fields of every seat, in a single write.
            var done = editingPlayers ? Menu.Players.SavePlayers() : app.ApplySettings(Menu.Draft);
            _swingCamera?.StopPreview();

            // A monitor that changed with this save goes to the cloud profile.
            var monitorChanged = done && !editingPlayers && app.Settings.launchMonitorId != previousMonitor;
            if (monitorChanged) SyncMonitorToCloud(app);

            // The draft starts again from what is now saved.
            if (!editingPlayers) Menu.Draft = app.Settings.Clone();
            // The Conditions screen gets its own note and returns early, so the settings note and
            // the failure flag are left as they were.
            if (conditions)
            {
                ShowDraft();
                Menu.Conditions.SetNote(!done ? NotSaved
                    : RulesLocked ? "Your changes are saved. Tour Week sets the conditions for this round: the sky, the time of day, the greens, the firmness and the pins are the event's until it ends."
                    : "Your changes are saved." + Menu.Conditions.LiveWeatherNote(), done);
                return;
            }
            if (editingPlayers)
            {
                Menu.Players.ShowPlayerRows();
                Menu.Players.SetNote(done
                    ? "Players and local settings saved on this computer. No account is needed." : NotSaved, done);
                return;
            }
            ShowDraft();
            // Only this branch sets the flag Done reads; the draft was already replaced by a clone
            // of the current settings above.
            if (!done)
            {
                _lastSaveFailed = true;
                SetNote(_note, NotSaved, false);
                return;
            }

            var saved = "Your changes are saved.";
            if (RulesLocked)
                saved += " Tour Week sets the rules for this round: the wind, the air, the gimme, " +
                    "the lie penalties and uneven lies are the event's until it ends. Everything else saves as usual.";
            // The model's full name comes from the saved id, found through
            // LaunchMonitors.FindOrUnknown.
            if (monitorChanged)
                saved += " Your launch monitor in ACCOUNT is now the " + LaunchMonitors.FindOrUnknown(app.Settings.launchMonitorId).FullName + ".";
            // While a direct monitor is still being looked for, say what helps
            // it be found.
            if (app.Settings.directMonitor != DirectMonitor.Off && DirectLink.State <= LannoRex.Connectors.Direct.DirectLinkState.Searching)
                saved += " " + SearchingNote(app.Settings.directMonitor);

            SetNote(_note, saved, true);
        }

        /// <summary>Set the draft's launch monitor from the direct monitor it
        /// names, so a save keeps the two in step. Left alone when no model
        /// follows from the direct monitor.</summary>
        public static void KeepMonitorInStep(LannoRex.Core.LannoRexSettings draft, LannoRex.Core.LannoRexSettings saved)
        {
            if (draft == null) return;
            // The name of a connected Mevo, when that is what is drafted.
            var adopted = draft.directMonitor == DirectMonitor.Mevo
                && DirectLink.Kind == DirectMonitor.Mevo ? DirectLink.DeviceName : null;
            var said = DirectMonitors.ModelId(draft.directMonitor, draft.launchMonitorId, adopted);
            if (said != null) draft.launchMonitorId = said;
        }

        /// <summary>Take the saved monitor to the cloud profile of every player
        /// with a seat there; anonymous players keep it on this computer.</summary>
        private void SyncMonitorToCloud(LannoRexApp app)
        {
            // Without a cloud client or a player list nothing is sent.
            if (Cloud == null || app.Settings.players == null) return;
            foreach (var p in app.Settings.players)
            {
                var seat = Cloud.SeatFor(p);  // null for an anonymous seat
                // Each seat's sync is started here without being awaited, so Save goes on to its
                // notice at once.
                if (seat != null) Cloud.SyncProfileAsync(seat, p, app.Settings.launchMonitorId);
            }
        }

        private void OpenControls()
        {
            // Typed values are read into the draft before leaving, so Return can redraw them
            // unchanged.
            if (Menu.Draft != null) ReadFields();
            Menu.Controls?.Show();
        }

        private void ShowSoundLevels(LannoRexSettings draft)
        {
            // Each list is selected at the step nearest the stored value, so a value between two
            // steps still lights one button.
            SelectStep(_volumeButtons, SoundMix.NearestStep(draft.soundVolume, SoundMix.VolumeSteps));
            SelectStep(_effectsButtons, SoundMix.NearestStep(draft.effectsVolume, SoundMix.ShareSteps));
            SelectStep(_ambienceButtons, SoundMix.NearestStep(draft.ambienceVolume, SoundMix.ShareSteps));

            // Off is button 0; an on setting is the nearest level, above it.
            SelectStep(_crowdButtons, draft.crowdSounds ? SoundMix.NearestStep(draft.crowdVolume, SoundMix.ShareSteps) + 1 : 0);
            SelectStep(_musicButtons, draft.arcadeMusic ? SoundMix.NearestStep(draft.musicVolume, SoundMix.ShareSteps) + 1 : 0);
            Select(_strikeMine, draft.strikeSound == StrikeSound.NotForMySwings);
            Select(_strikeAlways, draft.strikeSound == StrikeSound.Always);

            // The whole group is off with the sound: the levels would do nothing.
            foreach (var row in _soundRows) row?.SetEnabled(draft.soundEnabled);

            // The crowd needs the gallery only where the gallery row is shown.
            var galleryDressed = _galleryRow != null && _galleryRow.style.display != DisplayStyle.None;
            _crowdRow?.SetEnabled(draft.soundEnabled && (draft.gallery || !galleryDressed));
            _musicRow?.SetEnabled(draft.soundEnabled);
        }

        /// <summary>
        /// A step outside the array, such as -1, leaves every button unselected.
        /// </summary>
        private static void SelectStep(Button[] buttons, int step)
        {
            for (var i = 0; i < buttons.Length; i++) Select(buttons[i], i == step);
        }

        /// <summary>While a Tour Week event is under way its rules are shown
        /// greyed out rather than hidden.</summary>
        private void LockRules()
        {
            // Greying is left to MenuLayout, which is given the whole tree and whether an event is
            // running.
            MenuLayout.LockEventRules(_root, RulesLocked);
        }

        private void ShowResolution(LannoRexSettings draft)
        {
            if (_resolution == null) return;

            // The display's own size leads the list.
            _sizes.Clear();
            // The display's own size is always first, and offered sizes equal to it are not listed
            // twice.
            var native = GraphicsOptions.NativeSize();
            _sizes.Add(native);
            foreach (var size in GraphicsOptions.OfferedSizes())
            {
                if (!size.Equals(native)) _sizes.Add(size);
            }

            // A resolution that does not match any entry is kept and shown as
            // itself rather than being silently replaced.
            var saved = (draft.screenWidth, draft.screenHeight);
            // A draft with either dimension at 0 or below means the display's own size, which is
            // index 0.
            var own = draft.screenWidth <= 0 || draft.screenHeight <= 0;
            // A saved size not on offer is appended at the end. For example, with a native 1920 x
            // 1080 and offers of 1280 x 720 and 2560 x 1440, a saved 1600 x 900 becomes the fourth
            // entry.
            if (!own && !_sizes.Contains(saved)) _sizes.Add(saved);

            var labels = new List<string>(_sizes.Count);
            for (var i = 0; i < _sizes.Count; i++)
            {
                var label = _sizes[i].Width + " x " + _sizes[i].Height;
                labels.Add(i == 0 ? "DISPLAY'S OWN (" + label + ")" : label);
            }
            _resolution.choices = labels;
            // Set without notify, so rebuilding the list does not write a size back into the
            // draft.
            _resolution.SetValueWithoutNotify(labels[own ? 0 : _sizes.IndexOf(saved)]);
        }

        public static string SearchingNote(DirectMonitor monitor)
        {
            // R10, Omni and Nova have their own notes; any other value, including Mevo, takes
            // MevoSearchingNote.
            switch (monitor)
            {
                case DirectMonitor.R10: return R10SearchingNote;
                case DirectMonitor.Omni: return OmniSearchingNote;
                case DirectMonitor.Nova: return NovaSearchingNote;
                default: return MevoSearchingNote;
            }
        }

        /// <summary>What to tell a player about where OpenConnect will reach
        /// this computer — blank while nothing can come in over the network:
        /// either the link has no OpenConnect running, or it is running but
        /// localhost only.</summary>
        public static string ListenNote(LannoRex.Core.LannoRexSettings draft)
        {
            // Blank unless OpenConnectHost is enabled and listening on the network.
            if (draft == null || !draft.openConnectEnabled || !ListensOnNetwork(draft.host)) return string.Empty;
            var address = LanAddress.OfThisPc();
            // The port is written in the invariant culture, so 49152 never gains a group separator
            // such as 49,152.
            var port = draft.port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Without a LAN address for this computer, the note still gives the port but describes
            // the address in words.
            if (address == null)
                return "On another computer or tablet, send shots to this computer's address, port " + port + ".";
            return "On another computer or tablet, send shots to " + address + ", port " + port +
                ". Windows may ask to let the game through its firewall.";
        }

        /// <summary>
        /// The reverse of ShowDraft's conversions: values shown in feet or Fahrenheit are turned
        /// back into meters and Celsius before being stored.
        /// </summary>
        private void ReadFields()
        {
            _mevoSetup?.ReadFields();
            _swingCamera?.ReadFields();
            var draft = Menu.Draft;
            if (_novaAddress != null)
            {
                draft.novaAddress = (_novaAddress.value ?? string.Empty).Trim();
            }

            var yards = draft.units == DistanceUnit.Yards;
            if (_altitude != null) draft.altitudeMeters = yards
                ? UnitConversion.FeetToMeters(_altitude.value) : _altitude.value;
            if (_temperature != null) draft.temperatureCelsius = yards
                ? UnitConversion.FahrenheitToCelsius(_temperature.value) : _temperature.value;
            // A negative gimme is stored as 0.
            if (_gimme != null) draft.gimmeDistanceMeters = Mathf.Max(0, (float)(yards
                ? UnitConversion.FeetToMeters(_gimme.value) : _gimme.value));
            if (_port != null) draft.port = _port.value;
            // The distance is written only for monitors that take one, and only into that
            // monitor's own field, so a hidden field never overwrites the other monitor's
            // distance.
            if (_mevoDistance != null && DirectMonitors.TakesDistance(draft.directMonitor))
            {
                var metres = yards ? UnitConversion.FeetToMeters(_mevoDistance.value) : _mevoDistance.value;
                if (draft.directMonitor == DirectMonitor.R10) draft.r10DistanceMeters = metres;
                else draft.mevoDistanceMeters = metres;
            }
        }

        /// <summary>
        /// Builds a row shaped like the ones in the markup, a label and a setting-choice container
        /// of type buttons, so card layout and styling treat it like the others.
        /// </summary>
        private static VisualElement ChoiceRow(string name, string label, params Button[] buttons)
        {
            var row = new VisualElement { name = name };
            row.AddToClassList("setting-row");

            var left = new Label(label);
            left.AddToClassList("setting-label");
            row.Add(left);

            var choice = new VisualElement();
            choice.AddToClassList("setting-choice");
            foreach (var button in buttons)
            {
                button.AddToClassList("type-button");
                choice.Add(button);
            }
            row.Add(choice);

            return row;
        }
    }
}
