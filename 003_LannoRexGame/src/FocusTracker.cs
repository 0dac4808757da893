using System;

namespace LannoRex.Game
{
    /// <summary>
    /// The zone a broadcast lens holds, eased in, out and between holds the way the framing eases between its subjects.
    ///
    /// Plain C#, so the rule that moves it can be tested on its own.
    /// </summary>
    public sealed class FocusTracker
    {
        /// <summary>How long a full change of the held zone takes.</summary>
        public const float EaseSeconds = 0.6f;

        /// <summary>How far the hold has come in, 0 for none and 1 for full.</summary>
        public float Amount { get; private set; }

        /// <summary>Whatever of the effect this camera draws now - Amount eased through BroadcastLens.Eased.</summary>
        public float Strength { get { return BroadcastLens.Eased(Amount); } }

        public float Near { get; private set; }
        public float Far { get; private set; }
        public float Shallowest { get; private set; }
        public bool FarOnly { get; private set; }

        /// <summary>Advances one rendered frame.
        ///
        /// A zone that is empty or starts at or before the lens counts as not held. A cut takes the wanted zone at once;
        /// otherwise the zone follows what is wanted and Amount eases toward held or not.</summary>
        public void Step(bool held, float wantNear, float wantFar, float wantShallowest, bool wantFarOnly, bool cut, float deltaTime)
        {
            // Uses the same negated tests as the hold, so a NaN or empty zone counts as not held.
            if (held && (!(wantFar > wantNear) || !(wantNear > 0f))) held = false;

            if (cut)
            {
                // A cut snaps Amount fully on or off. When not held, the last zone is kept.
                Amount = held ? 1f : 0f;
                if (held) Take(wantNear, wantFar, wantShallowest, wantFarOnly);
                return;
            }

            if (held)
            {
                // Easing up from nothing takes the zone at once, with no sweep in from a stale
                // one.
                if (Amount <= 0f) Take(wantNear, wantFar, wantShallowest, wantFarOnly);
                else
                {
                    // The third argument is true when the zone is widening, so a widening edge and
                    // a narrowing edge can move at different rates.
                    Near = BroadcastLens.Follow(Near, wantNear, wantNear < Near, deltaTime);
                    Far = BroadcastLens.Follow(Far, wantFar, wantFar > Far, deltaTime);
                    Shallowest = MoveTowards(Shallowest, wantShallowest, deltaTime / EaseSeconds);
                    FarOnly = wantFarOnly;
                }
            }

            // The full change takes EaseSeconds. For example, with a 0.1 s step it takes 6 frames.
            Amount = MoveTowards(Amount, held ? 1f : 0f, deltaTime / EaseSeconds);
        }

        /// <summary>Drops the hold at once.</summary>
        public void Clear() { Amount = 0f; }

        void Take(float near, float far, float shallowest, bool farOnly) { Near = near; Far = far; Shallowest = shallowest; FarOnly = farOnly; }

        static float MoveTowards(float current, float target, float most)
        {
            if (Math.Abs(target - current) <= most) return target;
            return current + Math.Sign(target - current) * most;
        }
    }
}
