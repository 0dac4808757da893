using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The club card's two ways of being looked at: HELD open while the key is
    /// down, or TAPPED to keep it open.
    /// </summary>
    public sealed class CardPeek
    {
        public enum Step { None, Show, Hide }

        /// <summary>A press shorter than this is a tap.</summary>
        public const float TapSeconds = 0.3f;

        bool _peeking;
        bool _kept;
        bool _putAway;
        float _peekedAt;

        /// <summary>A card the player tapped to keep, still on the table.</summary>
        public bool Kept => _kept;

        /// <summary>
        /// Whether a tap keeps the card: only on the keyboard, with the
        /// scorecard bound to at least one key and none of them Tab.
        /// </summary>
        public static bool TapKeeps(ControlSet set, ControlDevice device)
        {
            // A missing control set, or any device but the keyboard, gives no tap-to-keep.
            if (device != ControlDevice.Keyboard || set == null)
            {
                return false;
            }

            var binding = set.Of(GameAction.Scorecard);
            if (binding == null || binding.Keys.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < binding.Keys.Count; i++)
            {
                // Any key overlapping Tab disables keeping.
                if (ControlPaths.Overlap(binding.Keys[i], "<Keyboard>/tab"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <param name="held">This frame's reading of the peek control.</param>
        /// <param name="shown">Whether the card is on screen right now.</param>
        /// <param name="tapKeeps">Whether a tap keeps the card (<see cref="TapKeeps"/>).</param>
        /// <param name="now">The current time in seconds.</param>
        /// <remarks>
        /// A press on a kept card puts it away, and its release then does
        /// nothing more. A card that is no longer shown is no longer kept.
        /// </remarks>
        public Step Update(bool held, bool shown, bool tapKeeps, float now)
        {
            // Cleared before the edge check, so a card closed elsewhere is forgotten even with no
            // key change.
            if (_kept && !shown)
            {
                _kept = false;
            }

            // Only a change of the held state does anything; a steady hold or release gives None.
            if (held == _peeking)
            {
                return Step.None;
            }

            _peeking = held;

            if (held)
            {
                // A press on a kept card hides it and marks that its release must do nothing.
                _putAway = _kept;
                _kept = false;
                _peekedAt = now;
                return _putAway ? Step.Hide : Step.Show;
            }

            // The press already put the kept card away.
            if (_putAway)
            {
                return Step.None;
            }

            // Released within 0.3 s, a tap keeps the card open; a longer hold hides it on release.
            if (tapKeeps && now - _peekedAt < TapSeconds)
            {
                _kept = true;
                return Step.None;
            }

            return Step.Hide;
        }

        /// <summary>Forget a kept card; says whether there was one.</summary>
        public bool Drop()
        {
            bool had = _kept;
            _kept = false;
            return had;
        }
    }
}
