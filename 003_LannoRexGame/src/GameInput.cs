using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Shared keyboard state, so a key typed into a text field (like the wind inputs) or
    /// pressed while a menu or card is up doesn't also act on the game.
    /// </summary>
    public static class GameInput
    {
        /// <summary>True while a UI field (the wind inputs) owns the keyboard.</summary>
        public static bool TextEntryActive { get; set; }

        /// <summary>True while the pause menu is open. Its keys belong to the menu.</summary>
        public static bool MenuOpen { get; set; }

        /// <summary>True while the opening flight is running. The ball and the camera belong to it.</summary>
        public static bool CinematicActive { get; set; }

        /// <summary>True while the curtain is down.</summary>
        public static bool CurtainClosed { get; set; }

        /// <summary>True while a card is waiting for an answer. The card owns the floor.</summary>
        public static bool ChoiceOpen { get; set; }

        /// <summary>True while anything but the player typing should own the keyboard.</summary>
        public static bool HotkeysBlocked =>
            TextEntryActive || MenuOpen || CurtainClosed || ChoiceOpen || KeysTakenAtFrame == Time.frameCount;

        /// <summary>True while the camera is on a straight look down the hole.</summary>
        public static bool LookingAhead { get; set; }

        /// <summary>
        /// `HotkeysBlocked` plus the opening flight, while the ball and the camera belong to it.
        /// </summary>
        public static bool GameplayKeysBlocked =>
            HotkeysBlocked || CinematicActive;

        /// <summary>
        /// Clears every flag, back to the way the game starts.
        /// </summary>
        public static void Reset()
        {
            TextEntryActive = false;
            MenuOpen = false;
            CinematicActive = false;
            CurtainClosed = false;
            ChoiceOpen = false;
            // -1 never equals a real frame count, so no frame starts out blocked.
            KeysTakenAtFrame = -1;
            // LookingAhead is cleared too, though it is not part of either blocked check.
            LookingAhead = false;
        }

        /// <summary>
        /// The last frame anything claimed a key. For the rest of that frame, hotkeys are blocked.
        /// </summary>
        public static int KeysTakenAtFrame { get; set; } = -1;
    }
}
