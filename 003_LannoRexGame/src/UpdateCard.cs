using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // The window's corner card: an update that was just installed, is ready to install, or is
    // available to download. It is deliberately small and corner-bound. An update can wait until
    // the next time you open the game.
    //
    // It never appears once a round has started (`_midRound`).
    internal sealed class UpdateCard : MenuPart
    {
        /// <summary>
        /// Asked on every Update, so the card hides as soon as a round begins and comes back when
        /// it ends.
        /// </summary>
        private readonly System.Func<bool> _midRound;

        private VisualElement _card;
        private Label _title, _line;
        private Button _primary, _secondary;
        private System.Action _primaryAction, _secondaryAction;
        /// <summary>
        /// Per-session only: choosing LATER on the ready card hides it until the next launch, when
        /// the install has happened at quit anyway.
        /// </summary>
        private bool _laterChosen;
        /// <summary>
        /// Also set by DOWNLOAD, so opening the page once retires the available card for this
        /// session.
        /// </summary>
        private bool _availableDismissed;

        public UpdateCard(PauseMenuContext menu, System.Func<bool> midRound) : base(menu)
        {
            _midRound = midRound;
        }

        public void Bind(VisualElement root)
        {
            _card = new VisualElement
            {
                name = "update-card",
                pickingMode = PickingMode.Position,
            };
            _card.style.position = Position.Absolute;
            _card.style.top = 28f;
            _card.style.right = 28f;
            _card.style.width = 420f;
            _card.style.paddingTop = 18f;
            _card.style.paddingBottom = 18f;
            _card.style.paddingLeft = 20f;
            _card.style.paddingRight = 20f;
            _card.style.backgroundColor = new Color(0.04f, 0.063f, 0.09f, 0.94f);
            _card.style.borderTopWidth = _card.style.borderBottomWidth =
                _card.style.borderLeftWidth = _card.style.borderRightWidth = 1f;
            var gold = new Color(0.937f, 0.784f, 0.467f, 0.7f);
            _card.style.borderTopColor = _card.style.borderBottomColor =
                _card.style.borderLeftColor = _card.style.borderRightColor = gold;
            _card.style.borderTopLeftRadius = _card.style.borderTopRightRadius =
                _card.style.borderBottomLeftRadius = _card.style.borderBottomRightRadius = 10f;

            _title = new Label();
            _title.style.color = new Color(0.937f, 0.784f, 0.467f);
            _title.style.fontSize = 15f;
            _title.style.unityFontStyleAndWeight = FontStyle.Bold;
            _title.style.letterSpacing = 1.5f;
            _title.style.marginBottom = 6f;

            _line = new Label();
            _line.style.color = new Color(0.93f, 0.95f, 0.96f);
            _line.style.fontSize = 16f;
            _line.style.whiteSpace = WhiteSpace.Normal;
            _line.style.marginBottom = 14f;

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            // The buttons call through fields rather than fixed handlers, because Set swaps the
            // actions each frame as the card's content changes.
            _primary = new Button(() => _primaryAction?.Invoke());
            _primary.AddToClassList("menu-button");
            _primary.AddToClassList("menu-button--primary");
            // Equal halves rather than content sizing, so the buttons line up and a longer
            // label can never push the pair off the edge of the card.
            _primary.style.flexGrow = 1f;
            _primary.style.marginRight = 8f;
            _secondary = new Button(() => _secondaryAction?.Invoke());
            _secondary.AddToClassList("menu-button");
            _secondary.AddToClassList("menu-button--quiet");
            _secondary.style.flexGrow = 1f;
            row.Add(_primary);
            row.Add(_secondary);

            _card.Add(_title);
            _card.Add(_line);
            _card.Add(row);
            // Starts hidden; Update decides visibility once Dress has filled in the text.
            _card.style.display = DisplayStyle.None;
            root.Add(_card);
        }

        public void Update()
        {
            // Update can run before Bind has built the card.
            if (_card == null) return;
            // Shown over the landing page or with the in-game menu open.
            bool visible = (Menu.Landing != null && Menu.Landing.Visible || Menu.IsOpen)
                           && !_midRound()
                           && Dress();
            SetVisible(_card, visible);
            // Once unhidden it has to sit above the whole menu, buttons included, or the
            // cards behind it catch the press.
            if (visible) _card.BringToFront();
        }

        /// <summary>
        /// Picks the card's content for this frame and reports whether it should show. The order is
        /// the priority: just installed, then ready, then available, so only one message is ever
        /// up.
        /// </summary>
        private bool Dress()
        {
            // Just installed. One acknowledgement, and it goes on file as what the player has
            // been shown so the next launch is quiet.
            if (GameUpdater.JustUpdatedTo != null)
            {
                // Both buttons record the update as seen, so whichever is pressed, JustUpdatedTo
                // is expected to clear and the next check falls through to the other cards.
                Set("UPDATED", "You're on Home Nine " + GameUpdater.JustUpdatedTo + ".",
                    "WHAT'S NEW", () =>
                    {
                        OpenInBrowser(GameUpdater.WhatsNewUrl);
                        GameUpdater.SeenUpdate();
                    }, "OK", GameUpdater.SeenUpdate);
                return true;
            }

            // Downloaded. Restarting installs it now; otherwise it installs at quit.
            if (GameUpdater.ReadyVersion != null && !_laterChosen)
            {
                Set("UPDATE READY", "Home Nine " + GameUpdater.ReadyVersion
                        + " is ready. Restarting takes about a minute. If you wait, it installs when you quit.",
                    "RESTART TO UPDATE",
                    () =>
                    {
                        // On failure the line is overwritten in place; Set keeps that text on the
                        // following frames instead of restoring the ready message.
                        if (!GameUpdater.RestartToUpdate())
                            _line.text = GameUpdater.Problem
                                         ?? "The update couldn't be started. It will try again when you quit.";
                    },
                    "LATER", () => _laterChosen = true);
                return true;
            }

            // Available to download.
            if (GameUpdater.AvailableVersion != null && !_availableDismissed)
            {
                // The card is dressed even when the link fails the check below, but returning
                // false keeps it hidden.
                Set("UPDATE AVAILABLE", "Home Nine " + GameUpdater.AvailableVersion + " is out.",
                    "DOWNLOAD",
                    () =>
                    {
                        OpenInBrowser(GameUpdater.AvailableAt);
                        _availableDismissed = true;
                    },
                    "LATER", () => _availableDismissed = true);
                // A dead link is not worth a card.
                return LaunchChecks.IsOpenableAddress(GameUpdater.AvailableAt);
            }

            return false;
        }

        // Opens `url` only if it passes the openable-address check, so nothing hands arbitrary
        // text to the system default browser.
        private static void OpenInBrowser(string url)
        {
            if (LaunchChecks.IsOpenableAddress(url)) Application.OpenURL(url.Trim());
        }

        private void Set(string title, string line,
                         string primary, System.Action primaryAction,
                         string secondary, System.Action secondaryAction)
        {
            _title.text = title;
            // Only touch the line when it changes, and keep a failed-restart message in place
            // while the ready card is still up.
            if (_line.text != line
                && !(title == "UPDATE READY" && _line.text.StartsWith("The update couldn't", System.StringComparison.Ordinal)))
            {
                _line.text = line;
            }
            _primary.text = primary;
            _secondary.text = secondary;
            _primaryAction = primaryAction;
            _secondaryAction = secondaryAction;
        }
    }
}
