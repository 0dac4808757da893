/*
 * Tracks pending sign-in and sign-out tasks for player slots and is polled by Update, which
 * finishes each task once it completes. A completed sign-in links the account to its slot in both
 * the saved settings and the draft. It then signs out cloud seats that no profile links to,
 * redraws the account and players screens, and starts an achievements fetch whose locker can later
 * change the cosmetic settings. A pending sign-in can pass between instances through static
 * fields: Carry stores it and the next Update adopts it. CatchUpSeats redraws only when a hash of
 * the signed-in seats changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    internal sealed class AccountSignIn : MenuPart
    {
        private Task<SeatSignIn> _signingIn;
        private int _signingInSlot;
        /// <summary>
        /// Static so a sign-in survives this instance; Carry fills these, Update empties them, and
        /// the reset method clears them when the runtime loads.
        /// </summary>
        private static Task<SeatSignIn> s_carriedSignIn;
        private static int s_carriedSlot;

        private Task _signingOut;
        private int _signingOutSlot;

        /// <summary>
        /// Last SeatsSignature value. It starts at 0, which is also what SeatsSignature returns
        /// with no cloud, so no redraw happens then.
        /// </summary>
        private int _seatsSeen;

        /// <summary>
        /// At most one achievements fetch at a time; _lockerService records which service started
        /// it so that PollLocker can drop a result from a replaced service.
        /// </summary>
        private Task<CloudValue<AchievementList>> _lockerFetch;
        private CloudSeat _lockerSeat;
        private CloudService _lockerService;

        public AccountSignIn(PauseMenuContext menu) : base(menu) { }

        public bool SigningIn => _signingIn != null;

        public int SigningInSlot => _signingInSlot;

        public bool Busy => _signingIn != null || _signingOut != null;

        public void Begin(int slot, Task<SeatSignIn> signingIn)
        {
            _signingInSlot = slot;
            _signingIn = signingIn;
        }

        public void BeginSignOut(int slot, Task signingOut)
        {
            _signingOut = signingOut;
            _signingOutSlot = slot;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetCarriedSignIn()
        {
            s_carriedSignIn = null;
            s_carriedSlot = 0;
        }

        /// <summary>
        /// Clears the instance's own task so this instance never finishes it. The next Update on an
        /// instance with no sign-in of its own adopts it.
        /// </summary>
        public void Carry()
        {
            if (_signingIn == null) return;
            s_carriedSignIn = _signingIn;
            s_carriedSlot = _signingInSlot;
            _signingIn = null;
        }

        public void Update()
        {
            // A carried sign-in is adopted only when this instance has none, otherwise it waits in
            // the static fields.
            if (_signingIn == null && s_carriedSignIn != null)
            {
                _signingIn = s_carriedSignIn;
                _signingInSlot = s_carriedSlot;
                s_carriedSignIn = null;
            }

            if (_signingIn != null && _signingIn.IsCompleted)
            {
                Task<SeatSignIn> task = _signingIn;
                int slot = _signingInSlot;
                // Cleared before handling because SignOutUnlinkedSeats returns early while
                // _signingIn is set, and the linked seat must be recorded before unlinked seats
                // are signed out.
                _signingIn = null;
                // A cancelled task has no Exception, so it gets the fallback sentence.
                if (task.Status == TaskStatus.RanToCompletion) FinishSignIn(task.Result, slot);
                else SignInNote(slot, task.Exception?.GetBaseException().Message ?? "The cloud could not be reached.");

                SignOutUnlinkedSeats();
                Menu.Account.ShowState();
                if (Menu.Players.IsShowing && Menu.Draft != null) Menu.Players.ShowPlayerRows();
            }

            PollLocker();

            // The signed-out note only goes to the account screen when it shows that slot, but
            // ShowState runs either way.
            if (_signingOut != null && _signingOut.IsCompleted)
            {
                _signingOut = null;
                AccountScreen account = Menu.Account;
                if (account.IsShowing && account.Slot == _signingOutSlot)
                {
                    account.SetNote(Menu.SavedPlayerCount > 1
                        ? "Player " + (_signingOutSlot + 1) + " is signed out and plays as a guest."
                        : "You are signed out.");
                }

                account.ShowState();
            }
        }

        public void CatchUpSeats()
        {
            int signature = SeatsSignature();
            if (signature == _seatsSeen) return;
            _seatsSeen = signature;

            if (Menu.Account.IsShowing) Menu.Account.ShowState();
            if (Menu.Players.IsShowing && Menu.Draft != null) Menu.Players.ShowPlayerRows();
        }

        private void FinishSignIn(SeatSignIn outcome, int slot)
        {
            CloudSeat seat = outcome.Seat;
            // A refusal still counts as success when the account was already seated and no other
            // slot is linked to it (owner -1 or this slot).
            if (!outcome.Ok)
            {
                if (!outcome.AlreadySeated || seat == null) { SignInNote(slot, outcome.Result.Message); return; }
                int owner = SlotLinkedTo(seat.AccountId);
                if (owner >= 0 && owner != slot) { SignInNote(slot, AccountText.AlreadyPlaying(seat.DisplayName, owner)); return; }
            }

            // The slot was removed while signing in, for example slot 2 with only two saved
            // players, so the fresh seat is signed out again.
            if (App == null || App.Settings == null || slot >= Menu.SavedPlayerCount)
            {
                string name = seat.DisplayName;
                Cloud?.SignOutSeatAsync(seat);
                SignInNote(slot, "Player " + (slot + 1) + " is no longer playing, so " + name + " was signed out again.");
                return;
            }

            AccountScreen account = Menu.Account;
            if (!account.IsShowing || account.Slot == slot) account.ClearPassword();

            // Looked up before LinkSlot because Link clears the account off other slots. Example:
            // account on slot 0, signing into slot 1, gives movedFrom 0 and slot 0 becomes a
            // guest.
            int movedFrom = SlotLinkedTo(seat.AccountId, exceptSlot: slot);
            LinkSlot(slot, seat.AccountId, seat.DisplayName);

            FetchLocker(seat);

            string line = (Menu.SavedPlayerCount > 1 ? "Player " + (slot + 1) + " is signed in as " : "You are signed in as ") + seat.DisplayName + ".";
            if (movedFrom >= 0) line += " Player " + (movedFrom + 1) + " was using this account and plays as a guest now.";
            SignInNote(slot, line);

            if (!account.IsShowing || account.Slot != slot) return;    // signed in from the players screen, not from this account
            // A destination held by the gate runs first; otherwise the account screen goes on to
            // list devices.
            System.Action next = Menu.Gate.TakeDestination();
            if (next != null) next();
            else account.LoadDevices();
        }

        private void FetchLocker(CloudSeat seat)
        {
            // A sign-in that finishes while another fetch is pending gets no locker fetch.
            if (_lockerFetch != null || Cloud == null || seat == null) return;

            Task<CloudValue<AchievementList>> fetch = Cloud.MyAchievementsAsync(seat);
            if (fetch == null) return;

            _lockerFetch = fetch;
            _lockerSeat = seat;
            _lockerService = Cloud;
        }

        private void PollLocker()
        {
            if (_lockerFetch == null || !_lockerFetch.IsCompleted) return;

            Task<CloudValue<AchievementList>> fetch = _lockerFetch;
            CloudSeat seat = _lockerSeat;
            _lockerFetch = null;
            _lockerSeat = null;

            // The result is dropped if the cloud service changed, the seat has since signed out,
            // or settings are gone.
            if (!ReferenceEquals(_lockerService, Cloud) || seat == null || !seat.IsSignedIn || App == null || App.Settings == null) return;
            if (fetch.Status != TaskStatus.RanToCompletion || fetch.Result.Ok == false || fetch.Result.Value == null) return;

            Locker locker = fetch.Result.Value.locker ?? new Locker();
            // Settings are applied only when Remember reports a change to the cloned copy; the
            // draft is then updated the same way.
            LannoRexSettings settings = App.Settings.Clone();
            if (!CosmeticLook.Remember(settings, seat.AccountId, locker)) return;

            App.ApplySettings(settings);
            if (Menu.Draft != null) CosmeticLook.Remember(Menu.Draft, seat.AccountId, locker);
        }

        private void SignInNote(int slot, string text)
        {
            AccountScreen account = Menu.Account;
            if (account.IsShowing)
            {
                // Another slot's finished sign-in replaces a "still signing in" note for that slot
                // with a note that signing in may go on.
                if (account.Slot == slot) account.SetNote(text);
                else if (account.NoteText == AccountText.StillSigningIn(slot)) account.SetNote(AccountText.SignInFinished(slot));
                return;
            }

            // ForPlayer adds the "Player N" label unless the text already starts with it.
            if (Menu.Players.IsShowing) Menu.Players.SetNote(AccountText.ForPlayer(slot, text));
        }

        private int SlotLinkedTo(string accountId, int exceptSlot = -1)
        {
            List<PlayerProfile> profiles = App != null && App.Settings != null ? App.Settings.players : null;
            if (profiles == null || string.IsNullOrEmpty(accountId)) return -1;
            for (int i = 0; i < profiles.Count; i++)
            {
                // exceptSlot lets FinishSignIn find a previous owner other than the slot now
                // signing in.
                if (i == exceptSlot || profiles[i] == null) continue;
                if (AccountText.SameAccount(profiles[i].accountId, accountId)) return i;
            }

            return -1;
        }

        /// Remembers who signed in at a slot, without touching anything but that slot's own record.
        public bool LinkSlot(int slot, string accountId, string accountName)
        {
            // Works on a clone of the settings and mirrors the link into the draft so both stay in
            // step; the return is only ApplySettings' result.
            if (App == null || App.Settings == null) return false;

            LannoRexSettings settings = App.Settings.Clone();
            AccountText.Link(settings.players, slot, accountId, accountName);
            bool saved = App.ApplySettings(settings);

            if (Menu.Draft != null) AccountText.Link(Menu.Draft.players, slot, accountId, accountName);
            return saved;
        }

        public void SignOutUnlinkedSeats()
        {
            // Skipped while a sign-in is pending, so a seat that is not yet linked is not signed
            // out.
            if (Cloud == null || App == null || App.Settings == null || _signingIn != null) return;
            Cloud.SignOutUnlinkedSeatsAsync(App.Settings.players);
        }

        private int SeatsSignature()
        {
            CloudService cloud = Cloud;
            if (cloud == null) return 0;

            unchecked
            {
                // Rolling hash over seat id, tier and developer flag, wrapping silently under
                // unchecked. Example: one non-developer seat with id hash h and tier 2 gives
                // ((17*31+h)*31+2)*31+0.
                int hash = 17;
                IReadOnlyList<CloudSeat> seats = cloud.SignedInSeats;
                for (int i = 0; i < seats.Count; i++)
                {
                    CloudSeat seat = seats[i];
                    hash = hash * 31 + (seat.AccountId?.GetHashCode() ?? 0);
                    hash = hash * 31 + (int)seat.Tier;
                    hash = hash * 31 + (seat.IsDeveloper ? 1 : 0);
                }

                return hash;
            }
        }
    }
}
