/*
 * Lists the devices signed in to the current account on the account page and lets the player sign
 * out any device except this one. Build creates the row container once. Load starts one session
 * query at a time and shows a waiting note. Update, called repeatedly by the menu, picks up a
 * finished query or revoke task and either draws the rows or fetches again. The seat a query was
 * started for is kept, so a result that arrives after the account changed is dropped and fetched
 * again for the new seat.
 */
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Cloud;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // Signed-in devices inside Account.
    internal sealed class AccountDevices : MenuPart
    {
        private VisualElement _accountDeviceRows;
        /// <summary>
        /// The pending session query. While it is set, Load shows the waiting note instead of
        /// sending a second request.
        /// </summary>
        private Task<CloudValue<SessionList>> _loadingDevices;
        /// <summary>
        /// The seat the pending query was sent for. Update compares it by reference with the
        /// current seat to spot stale results.
        /// </summary>
        private CloudSeat _devicesSeat;
        /// <summary>
        /// The pending sign-out. Only one can run at a time, so RevokeDevice ignores clicks while
        /// this is set.
        /// </summary>
        private Task<CloudResult> _revokingDevice;
        /// <summary>
        /// Taken when the sign-out starts, so the finishing note can name the device after the rows
        /// have been rebuilt.
        /// </summary>
        private string _revokingName;

        public AccountDevices(PauseMenuContext menu) : base(menu) { }

        public void Build(VisualElement signedIn)
        {
            var devices = new VisualElement { name = "account-devices" };
            devices.AddToClassList("account-devices");
            var title = new Label("SIGNED-IN DEVICES");
            title.AddToClassList("setting-label");
            title.AddToClassList("account-devices__title");
            devices.Add(title);
            _accountDeviceRows = new VisualElement { name = "account-device-rows" };
            devices.Add(_accountDeviceRows);
            signedIn.Add(devices);
        }

        public void Clear()
        {
            _accountDeviceRows?.Clear();
        }

        public void Load()
        {
            // There is nowhere to draw until Build has run.
            if (_accountDeviceRows == null) return;
            _accountDeviceRows.Clear();
            CloudSeat seat = Menu.Account.Seat;
            if (Cloud == null || seat == null) return;
            // Rows were just cleared, so a fetch already in flight gets its waiting note back
            // instead of a new request.
            if (_loadingDevices != null)
            {
                AddDeviceNote("Looking up where this account is signed in...");
                return;
            }
            _devicesSeat = seat;
            _loadingDevices = Cloud.SessionsAsync(seat, default(CancellationToken));
            // SessionsAsync can return null. Then no note appears and Update has nothing to
            // collect.
            if (_loadingDevices != null)
                AddDeviceNote("Looking up where this account is signed in...");
        }

        public void Update()
        {
            if (_loadingDevices != null && _loadingDevices.IsCompleted)
            {
                // The fields are copied and cleared first, so the Load call below can start a
                // fresh query.
                Task<CloudValue<SessionList>> done = _loadingDevices;
                CloudSeat seat = _devicesSeat;
                _loadingDevices = null;
                _devicesSeat = null;
                if (Menu.Account.IsShowing)
                {
                    // If the signed-in seat changed during the fetch, the list belongs to another
                    // account. Load asks again for the current seat.
                    if (seat != null && ReferenceEquals(seat, Menu.Account.Seat))
                        ShowDevices(seat, done);
                    else
                        Load();
                }
            }

            if (_revokingDevice != null && _revokingDevice.IsCompleted)
            {
                Task<CloudResult> done = _revokingDevice;
                _revokingDevice = null;
                // Result is read only when the task ran to completion, because a faulted or
                // canceled task has none. Success names the device, a refusal shows the cloud's
                // message, and anything else gets a generic line.
                Menu.Account.SetNote(done.Status == TaskStatus.RanToCompletion && done.Result.Ok
                    ? _revokingName + " is signed out. It will ask for the password next time."
                    : done.Status == TaskStatus.RanToCompletion ? done.Result.Message : "That device could not be signed out.");
                if (Menu.Account.IsShowing) Load();
            }
        }

        private void ShowDevices(CloudSeat seat, Task<CloudValue<SessionList>> done)
        {
            if (_accountDeviceRows == null) return;
            _accountDeviceRows.Clear();
            // Same order of checks as for sign-out: a completed but refused call shows the cloud's
            // message, and a faulted or canceled task gets a fixed line.
            if (done.Status != TaskStatus.RanToCompletion || !done.Result.Ok)
            {
                AddDeviceNote(done.Status == TaskStatus.RanToCompletion ? done.Result.Result.Message : "The list of devices could not be fetched.");
                return;
            }
            var sessions = done.Result.Value?.sessions;
            if (sessions == null || sessions.Count == 0)
            {
                AddDeviceNote("No signed-in devices were found.");
                return;
            }
            var now = System.DateTime.UtcNow;
            foreach (SessionInfo session in sessions)
            {
                if (session == null) continue;
                var row = new VisualElement();
                row.AddToClassList("account-device");
                // Rich text is off, so device names from the cloud show as literal text and are
                // not read as markup tags.
                var name = new Label(AccountText.Device(session.deviceName, session.lastUsedUtc, now));
                name.enableRichText = false;
                name.AddToClassList("account-device__name");
                row.Add(name);
                if (session.current)
                {
                    var here = new Label("THIS PC");
                    here.AddToClassList("account-device__here");
                    row.Add(here);
                }
                else
                {
                    // Each button's closure holds its own session and the seat the list was drawn
                    // for, not whatever seat is current when it is clicked.
                    SessionInfo target = session;
                    var revoke = new Button(() => RevokeDevice(seat, target)) { text = "REVOKE" };
                    revoke.AddToClassList("type-button");
                    revoke.AddToClassList("account-device__revoke");
                    row.Add(revoke);
                }
                _accountDeviceRows.Add(row);
            }
        }

        private void RevokeDevice(CloudSeat seat, SessionInfo device)
        {
            // A click during another sign-out, or after the seat has signed out, does nothing.
            if (Cloud == null || _revokingDevice != null || seat == null || !seat.IsSignedIn || device == null) return;
            _revokingName = AccountText.DeviceName(device.deviceName);
            _revokingDevice = Cloud.RevokeSessionAsync(seat, device.id, default(CancellationToken));
            // If RevokeSessionAsync returns null, no task is pending and the player is asked to
            // sign in again.
            Menu.Account.SetNote(_revokingDevice != null ? "Signing " + _revokingName + " out..." : "Sign in again first.");
        }

        private void AddDeviceNote(string text)
        {
            var note = new Label(text ?? string.Empty);
            note.AddToClassList("setting-note");
            note.AddToClassList("account-devices__note");
            _accountDeviceRows?.Add(note);
        }
    }
}
