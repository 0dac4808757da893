using System;
using UnityEngine.UIElements;

namespace LannoRex.Game;

/// <summary>
/// Saves a form's own section of the profile once the player has finished editing it, without any
/// button having to be pressed: a moment after the player touches the section or changes a value,
/// so one visit is one quiet write.
/// </summary>
internal sealed class AutoSaveForm
{
    /// <summary>Long enough to keep up with typing, short enough that the form never feels unsaved.</summary>
    public const float Seconds = 0.35f;

    private readonly Func<bool> _changed;
    private readonly Action _save;
    /// <summary>
    /// A negative value means no save is waiting; Pending and Tick both test for a value above
    /// zero.
    /// </summary>
    private float _at = -1f;

    /// <param name="changed">True when the form has changes to record.</param>
    /// <param name="save">Records the form.</param>
    public AutoSaveForm(Func<bool> changed, Action save)
    {
        _changed = changed;
        _save = save;
    }

    /// <summary>Whether a save is waiting to happen.</summary>
    public bool Pending => _at > 0f;

    /// <summary>
    /// Schedules a save whenever the player has touched anything in <paramref name="section" />. On
    /// the trickle-down phase, so it is seen whether the input lands on a label, a box or a control in
    /// front of it.
    /// </summary>
    public void Watch(VisualElement section)
    {
        if (section == null)
        {
            return;
        }

        // Trickle-down callbacks run on the section before the target, so a child that stops
        // propagation still schedules the save.
        section.RegisterCallback<PointerUpEvent>(_ => Soon(), TrickleDown.TrickleDown);
        section.RegisterCallback<ClickEvent>(_ => Soon(), TrickleDown.TrickleDown);
        section.RegisterCallback<NavigationSubmitEvent>(_ => Soon(), TrickleDown.TrickleDown);
        section.RegisterCallback<ChangeEvent<string>>(e =>
        {
            // Only dropdown changes count here; text fields would fire on every keystroke and are
            // handled by focus loss and Enter instead.
            if (e.target is DropdownField)
            {
                Soon();
            }
        }, TrickleDown.TrickleDown);

        // A typed name commits when the player leaves the field or presses Enter.
        section.RegisterCallback<FocusOutEvent>(_ => Soon(), TrickleDown.TrickleDown);
        section.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode == UnityEngine.KeyCode.Return || e.keyCode == UnityEngine.KeyCode.KeypadEnter)
            {
                Soon();
            }
        }, TrickleDown.TrickleDown);
    }

    /// <summary>Arms the timer, restarting it while the player keeps editing.</summary>
    public void Soon()
    {
        // Each call pushes the deadline back, so a burst of edits ends in one save 0.35 seconds
        // after the last one.
        _at = UnityEngine.Time.unscaledTime + Seconds;
    }

    /// <summary>Saves once the timer has run out.</summary>
    public void Tick()
    {
        if (_at > 0f && UnityEngine.Time.unscaledTime >= _at)
        {
            Flush();
        }
    }

    /// <summary>Saves now, rather than at the tick, and forgets the timer, so an edit that was still
    /// waiting is not lost.</summary>
    public void Flush()
    {
        // The timer is cleared before saving so Tick cannot flush again, even if the save throws.
        _at = -1f;
        // Nothing is written when nothing changed, so a visit with no edits costs no save.
        if (_changed())
        {
            _save();
        }
    }
}
