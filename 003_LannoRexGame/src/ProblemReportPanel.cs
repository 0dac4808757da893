/*
 * Builds and runs a UI Toolkit overlay where the player describes a problem, sees which parts of a
 * report would be sent, and sends it to the cloud or saves it locally. Bind builds the element
 * tree once per root, Open shows it, and Rebuild regathers the report and redraws the parts list.
 * Send saves a local copy and then starts an async cloud call whose task sits in _sending. Tick
 * must be called regularly to poll that task and hand its outcome to Finish, which re-enables Send
 * and writes the status line.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game;

/// <summary>
/// Reporting a problem: what was the player doing, is it wrong, is it broken,
/// and which parts are in the report.
/// </summary>
/// <remarks>
/// The parts list is read down here, every time its page opens, because the
/// game can change a setting, log a round, or finish an update while the page
/// is open. They are taken again when someone sends.
/// </remarks>
public sealed class ProblemReportPanel
{
    /// <summary>
    /// This is passed to the cloud call. Tick waits five seconds beyond it before giving up, so the
    /// hard limit is 35 seconds.
    /// </summary>
    private const float SendTimeoutSeconds = 30f;
    private const int MaxDescriptionLength = 2000;

    /// <summary>
    /// These are delegates, so each Rebuild and Open reads the current settings, host, mock flag
    /// and cloud rather than values captured at construction.
    /// </summary>
    private readonly Func<LannoRexSettings> _settings;
    private readonly Func<OpenConnectHost> _host;
    private readonly Func<bool> _mock;
    private readonly Func<CloudService> _cloud;

    private VisualElement _overlay;
    private VisualElement _background;
    private VisualElement _window;
    private VisualElement _parts;
    private TextField _description;
    private Toggle _playerLog;
    private Label _status;
    private Label _who;
    private Button _send;
    private VisualElement _returnFocus;

    /// <summary>
    /// This is non-null while a send is in flight. Send ignores clicks, Open keeps the status, and
    /// Tick polls only during that time.
    /// </summary>
    private Task<CloudValue<ProblemReportReceipt>> _sending;
    /// <summary>
    /// This uses unscaled time so the timeout still advances while the game's time scale is zero.
    /// </summary>
    private float _sendStarted;
    /// <summary>
    /// This is the path of the last local copy, or null if none has been saved or the save failed.
    /// </summary>
    private string _savedCopy;
    private ProblemReport _report;

    public ProblemReportPanel(
        Func<LannoRexSettings> settings, Func<OpenConnectHost> host, Func<bool> mock,
        Func<CloudService> cloud)
    {
        _settings = settings;
        _host = host;
        _mock = mock;
        _cloud = cloud;
    }

    public bool IsOpen { get; private set; }

    /// <summary>The frame the page last closed, so a click on Close does not also close a pause menu underneath it.</summary>
    public int ClosedAtFrame { get; private set; } = -1;

    /// <summary>The report as last drawn.</summary>
    public ProblemReport Report => _report;

    /// <summary>
    /// This is empty before Bind has created the label.
    /// </summary>
    public string Status => _status == null ? string.Empty : _status.text;

    public void Bind(VisualElement root)
    {
        // An overlay from an earlier Bind that is still open gets hidden, and its background
        // re-enabled, before the references are replaced.
        Close();
        // Any overlay already under this root is removed, so binding twice leaves only one.
        root.Q("problem-report-overlay")?.RemoveFromHierarchy();
        _background = root.Q("menu-panel");

        _overlay = new VisualElement { name = "problem-report-overlay" };
        _overlay.style.display = DisplayStyle.None;
        (root.Q("hud-root") ?? root).Add(_overlay);

        _window = new VisualElement { name = "problem-report-window" };
        _window.AddToClassList("mevo-config-window");
        _window.AddToClassList("problem-report-window");
        _overlay.Add(_window);

        var title = new Label("REPORT A PROBLEM");
        title.AddToClassList("settings-group-title");
        _window.Add(title);
        Note(_window, "Tell us what went wrong. Below is everything that gets sent. "
            + "Nothing else leaves this computer.");

        var content = new ScrollView(ScrollViewMode.Vertical) { name = "problem-report-scroll" };
        content.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        _window.Add(content);

        var doingLabel = new Label("WHAT WERE YOU DOING?");
        doingLabel.AddToClassList("setting-label");
        content.Add(doingLabel);
        _description = new TextField { name = "problem-report-description", multiline = true, maxLength = MaxDescriptionLength };
        _description.AddToClassList("problem-report-description");
        // Typing takes the cheaper DescriptionChanged path instead of a full regather.
        _description.RegisterValueChangedCallback(_ => { DescriptionChanged(); });
        content.Add(_description);

        _playerLog = new Toggle("ADD THE END OF PLAYER.LOG") { name = "problem-report-player-log" };
        _playerLog.value = false;
        // The log toggle changes what is gathered, so it needs a full Rebuild.
        _playerLog.RegisterValueChangedCallback(_ => { Rebuild(); });
        content.Add(_playerLog);
        Note(content, "Player.log is the game's own log. It can help with a crash. "
            + "Email addresses, passwords and sign-in tokens are taken out first.");

        var partsLabel = new Label("WHAT GETS SENT");
        partsLabel.AddToClassList("setting-label");
        content.Add(partsLabel);
        _parts = new VisualElement { name = "problem-report-parts" };
        content.Add(_parts);

        var showAll = new Button(SeeEveryLine) { name = "problem-report-every-line", text = "SEE EVERY LINE" };
        showAll.AddToClassList("menu-button");
        content.Add(showAll);

        // The who and status notes go in the window, outside the scroll view, so they stay visible
        // however far the list is scrolled.
        _who = Note(_window, string.Empty);
        _who.name = "problem-report-who";
        _status = Note(_window, string.Empty);
        _status.name = "problem-report-status";

        var actions = new VisualElement();
        actions.AddToClassList("setting-actions");
        var cancel = new Button(Close) { name = "problem-report-back", text = "BACK" };
        _send = new Button(Send) { name = "problem-report-send", text = "SEND" };
        foreach (var button in new[] { cancel, _send })
        {
            button.AddToClassList("menu-button");
            button.AddToClassList("setting-action");
            actions.Add(button);
        }
        _send.AddToClassList("menu-button--primary");
        _window.Add(actions);

        // Escape keeps working: Cancel here would otherwise close the pause
        // menu underneath as well.
        _overlay.RegisterCallback<NavigationCancelEvent>(evt =>
        {
            // The callback stays registered after Close, so a cancel event arriving while the page
            // is hidden must pass through untouched.
            if (!IsOpen)
            {
                return;
            }
            Close();
            evt.StopPropagation();
        }, TrickleDown.NoTrickleDown);
    }

    /// <param name="returnFocus">Where focus goes back to when the page closes.</param>
    public void Open(VisualElement returnFocus = null)
    {
        // Open does nothing before Bind has run.
        if (_overlay == null)
        {
            return;
        }
        _returnFocus = returnFocus;
        IsOpen = true;
        _overlay.style.display = DisplayStyle.Flex;
        _overlay.BringToFront();
        _background?.SetEnabled(false);
        // While a send is pending, its "Sending…" status is kept rather than cleared.
        if (_sending == null)
        {
            _status.text = string.Empty;
        }

        var cloud = _cloud();
        var seat = cloud?.MenuSeat;
        // With no cloud or an unconfigured cloud, the local-copy wording is shown. With a
        // signed-in menu seat, the reply wording names the seat. Otherwise, the anonymous wording
        // is shown.
        _who.text = cloud == null || !cloud.Configured
            ? "The cloud is switched off, so a copy is saved on this computer instead."
            : seat is { IsSignedIn: true }
            ? "It's sent as " + seat.DisplayName + ", so we can write back."
            : "It's sent without an account. Sign in first if you'd like a reply.";
        Rebuild();
        _description.Focus();
    }

    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }
        IsOpen = false;
        // Callers compare this with Time.frameCount to tell that this page's Close click happened
        // in the same frame.
        ClosedAtFrame = Time.frameCount;
        _overlay.style.display = DisplayStyle.None;
        _background?.SetEnabled(true);
        _returnFocus?.Focus();
    }

    public void Tick()
    {
        if (_sending == null)
        {
            return;
        }
        if (!_sending.IsCompleted)
        {
            // For example, a send started at 10 s is abandoned at any check after 45 s. Its task
            // is dropped, so a late result is never read.
            if (Time.unscaledTime - _sendStarted > SendTimeoutSeconds + 5f)
            {
                Finish(CloudValue<ProblemReportReceipt>.Failed(
                    CloudResult.Failed("The cloud could not be reached.", "unreachable")));
            }
            return;
        }
        // A faulted or cancelled task gets the same unreachable message. Result is read only when
        // the task ran to completion.
        Finish(_sending.IsFaulted || _sending.IsCanceled
            ? CloudValue<ProblemReportReceipt>.Failed(
                CloudResult.Failed("The cloud could not be reached.", "unreachable"))
            : _sending.Result);
    }

    /// <summary>Gathers what goes in and lists it again.</summary>
    public void Rebuild()
    {
        if (_parts == null)
        {
            return;
        }
        // Every source is read again here, so changes made while the page is open show up.
        var facts = ProblemReporter.Gather(
            _settings(), _host(), _mock(), _description.value, _playerLog.value);
        _report = ProblemReports.Build(facts, DiagnosticsRing.Shared);
        DrawParts();
    }

    /// <summary>
    /// Typing only changes the description, so redraw the parts without
    /// gathering the rest again.
    /// </summary>
    private void DescriptionChanged()
    {
        // Before any Rebuild there is no report to patch, so a full one is built.
        if (_report == null)
        {
            Rebuild();
            return;
        }
        // Only the description field of the existing report is replaced. It is trimmed, passed
        // through Redaction.Clean, and cut to 2000 characters, and the other parts are left as
        // they were.
        _report.description = DiagnosticsRing.Cut(
            Redaction.Clean((_description.value ?? string.Empty).Trim()),
            MaxDescriptionLength);
        DrawParts();
    }

    private void DrawParts()
    {
        // Rows are rebuilt from scratch, in the order ProblemReports.Parts returns them.
        _parts.Clear();
        foreach (var part in ProblemReports.Parts(_report))
        {
            var row = new VisualElement();
            row.AddToClassList("setting-row");
            row.AddToClassList("problem-report-part");
            var title = new Label(part.Title);
            title.AddToClassList("setting-label");
            var summary = new Label(part.Summary);
            summary.AddToClassList("problem-report-part__value");
            row.Add(title);
            row.Add(summary);
            _parts.Add(row);
        }
    }

    private void SeeEveryLine()
    {
        // Rebuilding first makes the saved preview match what would be sent right now.
        Rebuild();
        var path = ProblemReporter.SaveCopy(_report, "report-preview");
        // A null path means the copy could not be written.
        if (path == null)
        {
            _status.text = "The full text couldn't be saved on this computer.";
            return;
        }
        _status.text = "Every line is in " + path + ".";
        // The file path is turned into a file URI so the system opens it like a link.
        Application.OpenURL(new Uri(path).AbsoluteUri);
    }

    private void Send()
    {
        if (_sending != null)
        {
            return;
        }
        // A description of only whitespace counts as empty.
        if (string.IsNullOrWhiteSpace(_description.value))
        {
            _status.text = "Say what you were doing first, in a few words.";
            _description.Focus();
            return;
        }

        // Rebuilding first makes the sent report current. The copy's name carries local time to
        // the second, formatted with the invariant culture so it stays digits whatever the locale.
        Rebuild();
        // Held locally as well, whether or not the cloud takes it.
        _savedCopy = ProblemReporter.SaveCopy(
            _report, "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture));

        var cloud = _cloud();
        // Without a cloud, only the local copy exists. No task is started, so _sending stays null
        // and Send stays enabled.
        if (cloud == null)
        {
            _status.text = "The report can't be sent from here." + SavedNote();
            return;
        }
        _status.text = "Sending…";
        // Send stays disabled until Finish runs.
        _send.SetEnabled(false);
        _sendStarted = Time.unscaledTime;
        _sending = cloud.SendProblemReportAsync(_report, TimeSpan.FromSeconds(SendTimeoutSeconds));
    }

    private void Finish(CloudValue<ProblemReportReceipt> sent)
    {
        // Clearing this first lets a new send start, and it stops Tick from polling the finished
        // task.
        _sending = null;
        _send.SetEnabled(true);
        if (sent.Ok)
        {
            // A receipt may lack a reference, in which case the thanks message ends without a
            // number.
            var reference = sent.Value == null ? string.Empty : sent.Value.reference;
            _status.text = "Thanks. Your report is in"
                + (string.IsNullOrEmpty(reference) ? "." : ". Its number is " + reference + ".");
            GolfLog.Info("App", "Problem report sent: " + reference + ".");
            // Setting the value without notify skips DescriptionChanged, and the Rebuild that
            // follows redraws the report with an empty description.
            _description.SetValueWithoutNotify(string.Empty);
            Rebuild();
            return;
        }
        // On failure the description is kept, so the player can try again. The saved copy's path
        // is added when there is one.
        _status.text = Sentence(sent.Result.Message) + SavedNote();
        GolfLog.Warn("App", "A problem report could not be sent: " + sent.Result.Message);
    }

    /// <summary>Names the local copy once one is on this computer.</summary>
    private string SavedNote() => _savedCopy == null ? string.Empty : " A copy is saved in " + _savedCopy + ".";

    private static string Sentence(string message)
    {
        // For example, "timeout" becomes "timeout.", "Try again?" is kept as it is, and null or
        // blank gives the default sentence.
        message = (message ?? string.Empty).Trim();
        if (message.Length == 0)
        {
            return "The report couldn't be sent.";
        }
        return message.EndsWith(".", StringComparison.Ordinal) || message.EndsWith("?", StringComparison.Ordinal)
            ? message
            : message + ".";
    }

    /// <summary>
    /// This creates a setting-note label, appends it to the parent, and returns it so callers can
    /// update its text later.
    /// </summary>
    private static Label Note(VisualElement parent, string text)
    {
        var label = new Label(text);
        label.AddToClassList("setting-note");
        parent.Add(label);
        return label;
    }

    /// <summary>The titles in order, for tests.</summary>
    public List<string> PartTitles()
    {
        var titles = new List<string>();
        if (_parts == null)
        {
            return titles;
        }
        foreach (var row in _parts.Children())
        {
            // DrawParts adds each row's title label first, so the first setting-label in a row is
            // its title. A row without one gives an empty string.
            titles.Add(row.Q<Label>(null, "setting-label")?.text ?? string.Empty);
        }
        return titles;
    }
}
