using System;
using System.Collections.Generic;
using System.Threading;
using LannoRex.Connectors.Nova;
using LannoRex.Core;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The launch monitor rows of the settings panel. The monitor is picked from one dropdown. The
    /// page then shows only the rows that monitor needs: its support line and steps, the direct
    /// monitor buttons, and the OpenConnect rows. For a Nova it also shows the FIND NOVA search.
    ///
    /// Leaf widget: the panel owns the draft and hands the root to <see cref="Bind"/>. Before a choice
    /// changes the draft, the typed fields are read back. After the change, the page is re-rendered.
    /// </summary>
    public sealed class MonitorPickRows
    {
        /// <summary>The text the dropdown shows while no monitor has been chosen.</summary>
        public const string NoneChosen = "CHOOSE ONE";

        private readonly Func<LannoRexSettings> _draft;
        private readonly Action _readFields;
        private readonly Action _showDraft;
        private DropdownField _pick;
        private Label _support;
        private Label _steps;
        private VisualElement _root;
        private readonly List<LaunchMonitorModel> _choices = new List<LaunchMonitorModel>();

        // FIND NOVA sits on the Nova's card, and its answer joins the page. A search is a
        // network scan and runs off the UI thread; the buttons are written from the last
        // completed sweep.
        private VisualElement _novaFindRow;
        private VisualElement _novaFoundRow;
        private VisualElement _novaFound;
        private Label _novaChosen;
        private Button _novaFind;
        private Thread _search;
        private volatile IReadOnlyList<NovaFound> _searchResult;
        private IReadOnlyList<NovaFound> _found;
        private bool _searched;

        /// <param name="draft">
        /// The page being edited - hands back the live draft, or null when there is not one to render
        /// into.
        /// </param>
        /// <param name="readFields">Writes the settings page back off the fields - run before a
        /// choice reads or changes the draft, so a typed number is never the one a click discards.</param>
        /// <param name="showDraft">Re-renders the page from the draft the choices changed.</param>
        public MonitorPickRows(Func<LannoRexSettings> draft, Action readFields, Action showDraft)
        {
            _draft = draft;
            _readFields = readFields;
            _showDraft = showDraft;
        }

        /// <summary>A Nova sweep is out on another thread.</summary>
        public bool Searching => _search != null;

        /// <summary>The Novas the last completed sweep found - empty before any has been.</summary>
        public IReadOnlyList<NovaFound> Found => _found ?? new NovaFound[0];

        /// <summary>What a monitor is called in the dropdown. Most monitors show their full name.
        /// The open route has its own row text.</summary>
        public static string ChoiceText(LaunchMonitorModel model) =>
            model.Id == "other" ? "OTHER (OPEN CONNECT)" : model.FullName.ToUpperInvariant();

        /// <summary>Finds the rows in the panel and wires them. It also places a row for the found
        /// Novas right after the FIND NOVA row.</summary>
        public void Bind(VisualElement root)
        {
            _root = root;
            _pick = root.Q<DropdownField>("setting-monitor-pick");
            _support = root.Q<Label>("setting-monitor-support");
            _steps = root.Q<Label>("setting-monitor-steps");
            _novaFindRow = root.Q<VisualElement>("setting-nova-find-row");
            _novaChosen = root.Q<Label>("setting-nova-chosen");
            _novaFind = root.Q<Button>("setting-nova-find");

            _choices.Clear();
            _choices.AddRange(MonitorRoutes.Choices);

            if (_pick != null)
            {
                var texts = new List<string>(_choices.Count);
                foreach (var model in _choices)
                    texts.Add(ChoiceText(model));
                _pick.choices = texts;
                _pick.RegisterValueChangedCallback(_ =>
                {
                    // Read the index the popup keeps, not the string it hands back. There is
                    // nothing to do when nobody has picked anything.
                    var index = _pick.index;
                    var d = _draft();
                    if (d == null || index < 0 || index >= _choices.Count) return;
                    _readFields();
                    MonitorRoutes.Choose(d, _choices[index].Id);
                    _showDraft();
                });
            }

            // Bind can run again on the same root, so any found row from an earlier bind is
            // removed first; without this a second row would be inserted after FIND NOVA.
            _root.Q("setting-nova-found-row")?.RemoveFromHierarchy();
            if (_novaFindRow != null)
            {
                _novaFoundRow = new VisualElement { name = "setting-nova-found-row" };
                _novaFoundRow.AddToClassList("setting-row");
                var foundLabel = new VisualElement { pickingMode = PickingMode.Ignore };
                foundLabel.AddToClassList("setting-label");
                _novaFound = new VisualElement { name = "setting-nova-found" };
                _novaFound.AddToClassList("setting-choice");
                _novaFound.AddToClassList("setting-choice--wide");
                _novaFound.style.flexWrap = Wrap.Wrap;
                _novaFoundRow.Add(foundLabel);
                _novaFoundRow.Add(_novaFound);
                // The found row goes straight after FIND NOVA in the same parent, so it shows
                // under the search wherever the UXML places that row.
                _novaFindRow.parent.Insert(_novaFindRow.parent.IndexOf(_novaFindRow) + 1, _novaFoundRow);
            }
            if (_novaFind != null) _novaFind.clicked += FindNovas;
        }

        /// <summary>The row after FIND NOVA: one button per Nova a sweep has found. The chosen Nova
        /// is drawn as selected. This class builds the row, so it is not in the UXML.</summary>
        public VisualElement NovaFoundRow => _novaFoundRow;

        /// <summary>
        /// Renders the monitor rows from the draft without firing the dropdown callback. Does
        /// nothing before Bind or with no draft.
        /// </summary>
        public void ShowDraft(LannoRexSettings draft)
        {
            if (draft == null || _root == null) return;
            var chosen = MonitorRoutes.Current(draft);
            var route = MonitorRoutes.RouteFor(chosen);
            var shown = MonitorRoutes.IndexOf(chosen);
            // An index of -1 means no monitor is chosen yet, so the dropdown shows the placeholder
            // text instead.
            _pick?.SetValueWithoutNotify(shown >= 0 ? _pick.choices[shown] : NoneChosen);
            SetNote(_support, MonitorRoutes.SupportLine(chosen));
            SetNote(_steps, MonitorRoutes.Steps(chosen));
            var chose = MonitorRoutes.DirectFor(chosen);
            // The parent of the parent of direct-off is taken as the direct-monitor block; it
            // shows only on the Direct route, while the buttons inside are narrowed to the chosen
            // monitor.
            Show(_root.Q<Button>("direct-off")?.parent?.parent, route == MonitorRoute.Direct);
            Show(_root.Q<Button>("direct-off"), true);
            Show(_root.Q<Button>("direct-mevo"), chose == DirectMonitor.Mevo);
            Show(_root.Q<Button>("direct-r10"), chose == DirectMonitor.R10);
            Show(_root.Q<Button>("direct-omni"), chose == DirectMonitor.Omni);
            Show(_root.Q<Button>("direct-nova"), chose == DirectMonitor.Nova);
            // Keyed on the saved direct monitor, not the dropdown choice, unlike the buttons
            // above.
            Show(_root.Q("mevo-configure"), draft.directMonitor == DirectMonitor.Mevo);

            // The Nova's rows: a sweep, or the address typed by hand.
            var novaOn = draft.directMonitor == DirectMonitor.Nova;
            Show(_novaFindRow, novaOn);
            Show(_root.Q("setting-nova-address-row"), novaOn);
            ShowNovas(draft, novaOn);

            // AWAY hides the OpenConnect rows. The server rows also need OpenConnect to be on.
            var away = route == MonitorRoute.NotYet;
            var server = !away && draft.openConnectEnabled;
            Show(_root.Q<Button>("openconnect-on")?.parent?.parent, !away);
            Show(_root.Q<IntegerField>("setting-port")?.parent, server);
            Show(_root.Q("setting-listen-row"), server);
            var listenNote = _root.Q<Label>("setting-listen-note");
            // The listen note is only ever hidden here, never shown; when the server rows are on,
            // its display is left as it was.
            if (!server) Show(listenNote, false);
            Show(_root.Q("setting-putt-camera-row"), server);
        }

        /// <summary>Called every frame while the panel is up: collects a finished Nova sweep off its
        /// thread.</summary>
        public void Tick()
        {
            // A finished thread is only collected here. Until then _search stays set, which keeps
            // FIND NOVA disabled and blocks a second sweep.
            if (_search == null || _search.IsAlive) return;
            _search = null;
            // A sweep that handed back null counts as one that found nothing, so the "no Nova
            // answered" line still shows.
            _found = _searchResult ?? new NovaFound[0];
            // _searched tells ChosenText that _found is a real answer; before any sweep, it gets
            // null, so an empty list is not read as "none answered".
            _searched = true;
            var d = _draft();
            if (d != null) ShowNovas(d, d.directMonitor == DirectMonitor.Nova);
        }

        private void FindNovas()
        {
            // Only one sweep at a time; a click while one is out does nothing.
            if (_search != null) return;
            _searchResult = null;
            // The sweep waits up to 3000 on the network, so it runs on a background thread that
            // will not keep the app alive. It only writes the volatile field; the UI fields are
            // set later by Tick on the UI thread.
            _search = new Thread(() => _searchResult = NovaDiscovery.FindAll(3000)) { IsBackground = true, Name = "FIND NOVA" };
            _search.Start();
            var d = _draft();
            // Re-rendered at once so the button reads LOOKING... and is disabled while the sweep
            // runs.
            if (d != null) ShowNovas(d, true);
        }

        private void ShowNovas(LannoRexSettings draft, bool shown)
        {
            if (_novaFind != null)
            {
                _novaFind.SetEnabled(_search == null);
                _novaFind.text = _search != null ? "LOOKING..." : "FIND NOVA";
            }
            // Only the last completed sweep is passed, and only once one has finished.
            if (_novaChosen != null) _novaChosen.text = ChosenText(draft, _search != null, _searched ? _found : null);
            if (_novaFound == null) return;

            // The buttons are rebuilt from scratch each time, so a Nova that no longer answers
            // drops off.
            _novaFound.Clear();
            var found = _found ?? new NovaFound[0];
            foreach (var nova in found)
            {
                // Copied per pass so each button's click chooses its own Nova.
                var target = nova;
                var button = new Button(() => ChooseNova(target)) { text = $"{nova.Name}   ·   {nova.Address}".ToUpperInvariant() };
                button.AddToClassList("type-button");
                // The chosen Nova is the one whose serial is saved. An address typed by hand
                // comes first, so then no found Nova is selected.
                button.EnableInClassList("type-button--selected",
                    string.IsNullOrEmpty(draft.novaAddress) && nova.IsSerial(draft.novaSerial));
                _novaFound.Add(button);
            }
            // The row stays hidden when the Nova is not the chosen monitor or the sweep found
            // none.
            Show(_novaFoundRow, shown && found.Count > 0);
        }

        private void ChooseNova(NovaFound nova)
        {
            var d = _draft();
            if (d == null) return;
            // Typed fields are read back first, so the re-render that follows does not throw away
            // a number typed but not yet saved.
            _readFields();
            d.novaSerial = nova.Serial;
            // The typed address is cleared because it wins over the serial; leaving it would keep
            // the found Nova unselected.
            d.novaAddress = string.Empty;
            _showDraft();
        }

        /// <summary>The Nova line's text: a search under way, a search that found none, the
        /// address or serial chosen, or a prompt to choose one of several found.</summary>
        public static string ChosenText(LannoRexSettings draft, bool searching, IReadOnlyList<NovaFound> found)
        {
            // The order sets which state wins: a sweep under way, then an empty sweep, then a
            // typed address, then a saved serial, then a prompt when several were found.
            if (searching) return "LOOKING FOR NOVAS ON THIS NETWORK.";
            if (found != null && found.Count == 0) return "NO NOVA ANSWERED. CHECK IT'S ON, OR TYPE ITS ADDRESS BELOW.";
            if (!string.IsNullOrWhiteSpace(draft.novaAddress)) return $"THE NOVA AT {draft.novaAddress.Trim().ToUpperInvariant()}";
            if (!string.IsNullOrWhiteSpace(draft.novaSerial)) return $"NOVA {draft.novaSerial.Trim().ToUpperInvariant()}";
            if (found != null && found.Count > 1) return "CHOOSE YOURS BELOW.";
            return "THE NOVA ON THIS NETWORK";
        }

        private static void SetNote(Label label, string text)
        {
            if (label == null) return;
            label.text = text ?? string.Empty;
            // An empty or null note hides the label, so its row takes no room.
            label.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private static void Show(VisualElement element, bool shown)
        {
            if (element != null) element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
