using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // The Settings section that turns the phone remote on or off.
    internal sealed class PhoneRemoteRow : MenuPart
    {
        // How often the row is redrawn while it is open.
        private const float RefreshSeconds = 0.5f;

        private Button _on;
        private Button _off;
        private IntegerField _port;
        private VisualElement _pairing;
        private VisualElement _qr;
        private Label _address;
        private Label _code;
        private Label _note;

        private Texture2D _qrTexture;
        private string _qrFor;
        private string _portRefusal;

        private float _nextRefresh;

        public PhoneRemoteRow(PauseMenuContext menu) : base(menu) { }

        public void Bind(VisualElement root)
        {
            // Any texture from an earlier binding is released first, since the QR element it was
            // drawn on is about to be replaced.
            DropQr();

            _on = root.Q<Button>("remote-on");
            _off = root.Q<Button>("remote-off");
            _port = root.Q<IntegerField>("remote-port");
            _pairing = root.Q<VisualElement>("remote-pairing");
            _qr = root.Q<VisualElement>("remote-qr");
            _address = root.Q<Label>("remote-address");
            _code = root.Q<Label>("remote-code");
            _note = root.Q<Label>("remote-note");

            Bind(_on, () => Switch(true));
            Bind(_off, () => Switch(false));

            // The port is committed when the value is entered rather than on every keystroke.
            if (_port != null)
            {
                _port.isDelayed = true;
                _port.RegisterValueChangedCallback(change => ChangePort(change.newValue));

                // Mark text entry while the field has focus so typing cannot reach the game
                // underneath it.
                _port.RegisterCallback<FocusInEvent>(_ => GameInput.TextEntryActive = true);
                // Leaving the field hands input back to the game.
                _port.RegisterCallback<FocusOutEvent>(_ => GameInput.TextEntryActive = false);
            }
        }

        public void Show()
        {
            // A refusal from an earlier visit is not carried over, and the address is looked up
            // again each time the row opens.
            _portRefusal = null;
            PhoneRemoteLink.FindAddress();
            Refresh();
        }

        public void Hide()
        {
            DropQr();
        }

        public void Update()
        {
            // Redraws are limited to one every RefreshSeconds of unscaled time, so they continue
            // while the game is paused.
            if (Time.unscaledTime < _nextRefresh)
                return;

            Refresh();
        }

        private void Switch(bool on)
        {
            // App may be null, and then the click does nothing.
            var settings = App != null ? App.Settings : null;
            if (settings == null)
                return;

            _portRefusal = null;

            // Pressing the button that is already selected saves nothing.
            if (settings.phoneRemote != on)
                Save(on, settings.phoneRemotePort);

            Refresh();
        }

        private void ChangePort(int port)
        {
            var settings = App != null ? App.Settings : null;
            if (settings == null)
                return;

            if (!LannoRexSettings.IsPhoneRemotePort(port, settings.port))
            {
                // A value it cannot use is put back, and the reason is shown.
                _portRefusal = PhoneRemoteText.BadPort(settings.port);
                // The saved port is put back without a change event, so this handler does not run
                // again for its own reset.
                _port?.SetValueWithoutNotify(settings.phoneRemotePort);
                Refresh();
                return;
            }

            _portRefusal = null;

            if (port != settings.phoneRemotePort)
                Save(settings.phoneRemote, port);

            Refresh();
        }

        // The program carries on with what it now holds even when the file will not take it, so
        // the change applies for the rest of this session and the reason is left to be read.
        private void Save(bool on, int port)
        {
            var app = App;
            LannoRexSettings updated = app.Settings.Clone();
            updated.phoneRemote = on;
            updated.phoneRemotePort = port;

            bool saved = app.ApplySettings(updated);

            // The draft takes its values from the settings the app now holds, not from the copy
            // that was sent, so the draft matches whatever ApplySettings actually kept.
            if (Menu.Draft != null)
            {
                Menu.Draft.phoneRemote = app.Settings.phoneRemote;
                Menu.Draft.phoneRemotePort = app.Settings.phoneRemotePort;
            }

            if (!saved)
                _portRefusal = "Your changes are applied for this session, but they could not be saved to disk.";
        }

        private void Refresh()
        {
            _nextRefresh = Time.unscaledTime + RefreshSeconds;

            LannoRexSettings settings = App != null ? App.Settings : null;
            bool on = settings != null && settings.phoneRemote;

            Select(_on, on);
            Select(_off, !on);

            // The field follows the saved port, but not while it has focus, so a value being
            // typed is not replaced.
            if (_port != null && settings != null
                && _port.focusController?.focusedElement != _port
                && _port.value != settings.phoneRemotePort)
                _port.SetValueWithoutNotify(settings.phoneRemotePort);

            // A server is looked at only while the setting is on, so a server that is still
            // running after being turned off shows no pairing.
            var server = on ? PhoneRemoteLink.Server : null;
            bool running = server != null && server.IsRunning;
            string address = running ? PhoneRemoteLink.PageAddress : null;

            // The pairing block appears only once the server runs and has an address to show.
            SetVisible(_pairing, running && address != null);

            if (running && address != null)
            {
                SetText(_address, PhoneRemoteText.Address(address));
                SetText(_code, PhoneRemoteText.Code(server.Service.Pairing.Code));
                ShowQr(address);
            }

            string note;
            bool? good = null;

            if (_portRefusal != null)
            {
                note = _portRefusal;
                good = false;
            }
            else if (!on)
            {
                note = "Turn it on to change club, aim and go on from a phone on the same Wi-Fi.";
            }
            else if (server == null || !server.IsRunning)
            {
                // The reason is shown rather than a quiet "not connected".
                note = server != null && !string.IsNullOrEmpty(server.LastError) ? server.LastError : string.Empty;

                if (note.Length > 0)
                    good = false;
            }
            else if (address == null)
            {
                // No network address was found, so the screen says how to join one.
                note = "This PC isn't on a home network. Connect it to Wi-Fi or a network cable.";
                good = false;
            }
            else
            {
                double now = server.Now;
                double unlocksAt = 0;
                int phones = server.Service.Pairing.Paired(now, out _);
                bool locked = server.Service.Pairing.IsLocked(now, out unlocksAt);
                // Minutes are rounded up and never shown as zero while locked. For example, 61
                // seconds left shows 2 and 10 seconds shows 1.
                int minutesLeft = locked
                    ? Mathf.Max(1, Mathf.CeilToInt((float)(unlocksAt - now) / 60f))
                    : 0;

                note = PhoneRemoteText.OnNote(phones, locked, minutesLeft, server.LastError);
                // A null value leaves the note neutral. It is shown as good only when a phone is
                // paired and there is no lockout.
                good = phones > 0 && !locked ? true : null;
            }

            // The note is rewritten only when its text or its good or bad styling differs, so the
            // half-second redraw does not touch an unchanged label.
            if (_note != null && (_note.text != note
                || _note.ClassListContains("setting-note--good") != (good == true)
                || _note.ClassListContains("setting-note--bad") != (good == false)))
            {
                SetNote(_note, note, good);
            }
        }

        private void ShowQr(string address)
        {
            // A new QR image is made only when the address changes or there is no texture yet.
            // Otherwise the one already built is kept.
            if (_qr == null || (address == _qrFor && _qrTexture != null))
                return;

            DropQr();

            _qrTexture = QrImage.Make(QrCode.Encode(address));
            _qrFor = address;

            _qr.style.backgroundImage = _qrTexture != null
                ? new StyleBackground(_qrTexture)
                : new StyleBackground(StyleKeyword.None);
            SetVisible(_qr, _qrTexture != null);
        }

        // The image is a texture this row made, so it has to go when the submenu closes.
        private void DropQr()
        {
            if (_qr != null)
                _qr.style.backgroundImage = new StyleBackground(StyleKeyword.None);

            // The texture is destroyed here because this row created it.
            if (_qrTexture != null)
                Object.Destroy(_qrTexture);

            _qrTexture = null;
            _qrFor = null;
        }

        private static void SetText(Label label, string text)
        {
            if (label != null && label.text != text)
                label.text = text;
        }
    }
}
