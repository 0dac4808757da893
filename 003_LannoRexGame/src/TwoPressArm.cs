using System;

namespace LannoRex.Game
{
    /// <summary>
    /// A two-press confirmation: the first press arms a target, a second press on the same
    /// target within the window confirms it. Pressing a different target's button arms that
    /// one instead.
    /// </summary>
    public sealed class TwoPressArm
    {
        /// <summary>How long an armed confirmation stays live.</summary>
        public const double Seconds = 5.0;

        /// <summary>Which target is armed, by the caller's key; null when nothing is armed.</summary>
        public string Key { get; private set; }

        /// <summary>The armed confirmation's words, set with <see cref="Arm"/>.</summary>
        public string Label { get; private set; } = string.Empty;

        /// <summary>The second-press note, set with the label.</summary>
        public string Note { get; private set; } = string.Empty;

        public bool IsArmed => Key != null;

        /// <summary>
        /// Ordinal comparison, so keys differing only by case or culture are different targets.
        /// </summary>
        public bool Holds(string key) => Key != null && string.Equals(Key, key, StringComparison.Ordinal);

        /// <summary>Arms <paramref name="key"/> with its words until <see cref="Seconds"/> after
        /// <paramref name="now"/>; an empty key arms nothing and clears the words.</summary>
        public void Arm(string key, string label, string note, double now)
        {
            // Empty and null keys both leave nothing armed, which also drops the label and note.
            Key = string.IsNullOrEmpty(key) ? null : key;
            Label = Key == null ? string.Empty : label ?? string.Empty;
            Note = Key == null ? string.Empty : note ?? string.Empty;
            // The deadline is set even when nothing is armed, but Confirms and Expire check the
            // key first, so it has no effect then.
            _until = now + Seconds;
        }

        /// <summary>True on the second press of the same target inside the window.</summary>
        public bool Confirms(string key, double now) => Holds(key) && now < _until;

        /// <summary>Clears the arm and its words; true when something was armed.</summary>
        public bool Disarm()
        {
            bool was = Key != null;
            Key = null;
            Label = string.Empty;
            Note = string.Empty;
            return was;
        }

        /// <summary>Disarms if <paramref name="key"/> is the one armed; false otherwise.</summary>
        public bool Release(string key) => Holds(key) && Disarm();

        /// <summary>Disarms once the window has passed (true when it was armed).</summary>
        public bool Expire(double now) => Key != null && now >= _until && Disarm();

        /// <summary>
        /// Kept from the last Arm call; Disarm does not reset it.
        /// </summary>
        private double _until;
    }
}
