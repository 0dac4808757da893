namespace LannoRex.Core
{
    /// <summary>
    /// The desktop windows the putt camera picture is shown in.
    /// </summary>
    public interface IPuttCameraDesktop
    {
        /// <summary>
        /// Window handles are plain longs; Exists checks whether a handle found earlier still
        /// refers to a window.
        /// </summary>
        long Find(string title);
        bool Exists(long window);
        bool GameOrWindowInFront(long window);
        /// <summary>
        /// False when there is no game screen to place the picture against.
        /// </summary>
        bool GameScreen(out DesktopBox screen);
        bool Bounds(long window, out DesktopBox box);
        void ShowOnTop(long window, int x, int y);
        void Select(long window);
        void PutBehindGame(long window);
    }
}
