using LannoRex.Cloud;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Holds at most one request for a paid feature; a newer Require replaces any earlier one.
    /// </summary>
    internal sealed class LicenseGate : MenuPart
    {
        private System.Action _pending;
        private GameFeature _feature;

        public LicenseGate(PauseMenuContext menu)
            : base(menu)
        {
        }

        public bool Pending
        {
            get { return _pending != null; }
        }

        // Drops a queued request.
        public void Cancel()
        {
            _pending = null;
        }

        // Runs destination once the game holds the entitlement its feature
        // needs. Held already: immediately. Unheld: the account screen opens
        // and destination waits until the feature is held; closing the screen
        // forgets the request.
        public void Require(GameFeature feature, System.Action destination,
            string label)
        {
            if (destination == null)
            {
                return;
            }

            // A null result from Check means the feature is held.
            if (GameLicense.Check(feature) == null)
            {
                destination();
                return;
            }

            AccountScreen screen = Menu.Account;
            if (screen == null)
            {
                return;
            }

            if (!Menu.IsOpen)
            {
                Menu.SetOpen(true);
            }

            // The menu slot falls back to zero when there is no gate.
            screen.Open(Menu.Gate != null ? Menu.Gate.MenuSlot() : 0, null, label);
            _pending = destination;
            _feature = feature;
            // Refresh the license right away so a feature already held
            // resolves the request.
            global::LannoRex.Game.GameLicense.RefreshAsync(Cloud);
        }

        /// <summary>
        /// Polled each frame; the request is kept only while the account screen stays open.
        /// </summary>
        public void Update()
        {
            if (_pending == null)
            {
                return;
            }

            // Leaving the account screen gives the request up.
            if (Menu.Account == null || !Menu.Account.IsShowing)
            {
                _pending = null;
                return;
            }

            if (global::LannoRex.Game.GameLicense.Check(_feature) != null)
            {
                return;
            }

            // Feature held: replay the request.
            System.Action destination = _pending;
            _pending = null;
            destination();
        }
    }
}
