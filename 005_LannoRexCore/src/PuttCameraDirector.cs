using System;

namespace LannoRex.Core
{
    /// <summary>
    /// A window's bounds or the screen it is shown in, in desktop pixels. Plain
    /// so the same placement can be done on any screen, which is what makes it
    /// testable.
    /// </summary>
    public struct DesktopBox
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public DesktopBox(int left, int top, int right, int bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
        public int Width { get { return Right - Left; } }
        public int Height { get { return Bottom - Top; } }
    }

    /// <summary>
    /// Where the putting-view camera window goes, and when it is shown.
    ///
    /// Each tick finds the window, shows it placed on the game's screen when it
    /// is not yet shown, and, once shown, remembers where it has been moved to
    /// as fractions of the game's screen.
    /// </summary>
    public sealed class PuttCameraDirector
    {
        private readonly IPuttCameraDesktop _desktop;
        private long _window;
        private bool _shown;
        private int _placedX;
        private int _placedY;

        public PuttCameraDirector(IPuttCameraDesktop desktop)
        {
            _desktop = desktop ?? throw new ArgumentNullException("desktop");
            Left = PuttCameras.DefaultLeft;
            Top = PuttCameras.DefaultTop;
        }

        /// <summary>Fractions of the game's screen: where the window goes.</summary>
        public double Left { get; set; }
        public double Top { get; set; }
        /// <summary>True while the window is shown.</summary>
        public bool Shown { get { return _shown; } }

        /// <summary>The window's native handle, or 0.</summary>
        public long Window { get { return _window; } }

        /// <summary>
        /// Called every step the chase camera may be wanted - on Off or off the
        /// putter it just lets go, since releasing needs no window to exist.
        /// </summary>
        public void Tick(PuttCamera mode, bool putterInHand, string title)
        {
            // Release runs before any window lookup, so leaving the putter hides the window even
            // if it no longer exists.
            if (mode == PuttCamera.Off || !putterInHand) { Release(); return; }
            // A remembered handle is reused while it exists; otherwise the window is looked up by
            // title.
            long window = _window != 0 && _desktop.Exists(_window)
                ? _window : _desktop.Find(string.IsNullOrEmpty(title)
                    ? PuttCameras.DefaultTitle : title);
            if (window == 0) { _window = 0; _shown = false; return; }
            // A different window has never been placed, so it is shown afresh.
            if (window != _window) { _shown = false; }
            _window = window;
            // With something else in front, the window is given back, and it is placed again once
            // the game returns.
            if (!_desktop.GameOrWindowInFront(window)) { Release(); return; }
            if (!_shown) { Show(mode); return; }
            // If the window has been moved from where it was put, remember
            // where it now is, as fractions of the game's screen.
            DesktopBox box;
            if (!_desktop.Bounds(window, out box)) return;
            // Moves of 2 pixels or less are ignored, so rounding in placement is not mistaken for
            // the user moving it.
            if (Math.Abs(box.Left - _placedX) <= 2 && Math.Abs(box.Top - _placedY) <= 2) return;
            DesktopBox game;
            if (!_desktop.GameScreen(out game)) return;
            double left, top;
            PuttCameras.Fractions(game, box.Left, box.Top, out left, out top);
            Left = left;
            Top = top;
            // The new position becomes the reference, so the same move is not recorded on every
            // tick.
            _placedX = box.Left;
            _placedY = box.Top;
        }

        /// <summary>Give the screen back. The window is put behind the game,
        /// not closed, so the next time the putter is in hand there is still a
        /// window to put back up.</summary>
        public void Release()
        {
            // Does nothing unless shown, so calling it every tick is cheap.
            if (!_shown) return;
            _shown = false;
            if (_window != 0 && _desktop.Exists(_window)) _desktop.PutBehindGame(_window);
        }

        private void Show(PuttCamera mode)
        {
            DesktopBox game, box;
            // If either query fails the window stays unshown and the next tick tries again.
            if (!_desktop.GameScreen(out game) || !_desktop.Bounds(_window, out box)) return;
            int x, y;
            PuttCameras.Place(game, box.Width, box.Height, Left, Top, out x, out y);
            _desktop.ShowOnTop(_window, x, y);
            if (mode == PuttCamera.Selected)
            {
                // Only the Selected mode also takes the foreground; an
                // always-on-top window stays above without it.
                _desktop.Select(_window);
            }
            // Remember the placed position, so Tick can tell a user move from this placement.
            _placedX = x;
            _placedY = y;
            _shown = true;
        }
    }
}
