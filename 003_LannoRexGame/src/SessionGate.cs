using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
/// <summary>
/// Protects server-backed actions when the selected player has no valid
/// account session.
/// </summary>
internal sealed class SessionGate : MenuPart
{
    private Action _pendingProtected;
    private System.Threading.Tasks.Task<CloudResult> _sessionCheck;
    private CloudService _checkedService;
    private CloudSeat _checkedSeat;

    public SessionGate(PauseMenuContext menu) : base(menu) { }

    public bool Pending => _pendingProtected != null;
    public void Cancel() => _pendingProtected = null;
    public Action TakeDestination() { Action d = _pendingProtected; _pendingProtected = null; return d; }

    /// <summary>
    /// Index of the player whose account holds the menu seat, or 0 when none matches.
    /// </summary>
    public int MenuSlot()
    {
        CloudSeat seat = Cloud != null ? Cloud.MenuSeat : null;
        List<PlayerProfile> players = App != null && App.Settings != null ? App.Settings.players : null;
        if (seat != null && players != null)
            for (int i = 0; i < players.Count; i++)
                if (players[i] != null && seat.Is(players[i].accountId)) return i;
        return 0;
    }

    public void RequireSession(Action destination, string label)
    {
        RequireSession(destination, label, MenuSlot());
    }

    public void RequireSession(Action destination, string label, int slot)
    {
        AccountScreen account = Menu.Account;
        // The account screen is reopened only when it shows another slot, keeping its existing
        // return target; otherwise only the reason text changes.
        if (!account.IsShowing || account.Slot != slot)
        {
            account.Open(slot, account.IsShowing ? account.ReturnTo : null, label);
        }
        else account.SetReason(label);

        // A newer request replaces any earlier pending destination; only the latest one runs.
        _pendingProtected = destination;

        CloudSeat seat = account.Seat;
        if (Cloud == null || seat == null)
        {
            if (Cloud == null || !Cloud.Configured)
            {
                account.SetNote("The game is offline. Select GO ONLINE below, then sign in.");
                account.FocusServer();
            }
            else account.FocusEmail();
            return;
        }

        // Only one check runs at a time; a call while one is in flight just updates the pending
        // destination.
        if (_sessionCheck != null) return;
        _checkedService = Cloud;
        _checkedSeat = seat;
        account.SetNote("Checking your session…");
        _sessionCheck = Cloud.ValidateSessionAsync(seat);
    }

    /// <summary>
    /// Per-frame continuation. The result is accepted only while the account
    /// screen is showing and the service that produced it is still current.
    /// If the checked seat has since been replaced, a check for the new seat
    /// is started instead.
    /// </summary>
    public void Update()
    {
        if (_sessionCheck == null || !_sessionCheck.IsCompleted) return;
        // The task is cleared before any early return, so a stale result is consumed once and
        // dropped.
        var task = _sessionCheck; _sessionCheck = null;
        CloudSeat expected = _checkedSeat;
        _checkedSeat = null;
        AccountScreen account = Menu.Account;
        if (_checkedService != Cloud || _pendingProtected == null || !account.IsShowing) return;
        // The seat checked is no longer the slot's seat: a newer signed-in seat gets its own
        // check, and an empty slot asks for sign-in.
        if (expected != null && expected.IsSignedIn && expected != account.Seat)
        {
            if (account.Seat != null) // another account was signed into this slot.
            {
                _checkedService = Cloud;
                _checkedSeat = account.Seat;
                _sessionCheck = Cloud.ValidateSessionAsync(_checkedSeat);
                return;
            }
            account.ShowState();
            account.SetNote("Sign in to continue.");
            return;
        }
        // The destination runs only on a successful result for a seat still signed in; faults and
        // cancellations fall through to the generic message.
        if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
            && task.Result.Ok && expected != null && expected.IsSignedIn)
        {
            Action destination = _pendingProtected;
            _pendingProtected = null;
            destination();
            return;
        }
        account.ShowState();
        account.SetNote(task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
            ? task.Result.Message
            : "The game could not validate your session. Try again when the server is reachable.");
    }

}
}
