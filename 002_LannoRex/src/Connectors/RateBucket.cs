using System;

namespace LannoRex.Connectors
{
    /// <summary>
    /// A token bucket — how busy a phone may be asking, so one that asks too fast is turned
    /// away. Up to the burst may come at once; after that tokens refill at the given rate, and a
    /// clock that goes backwards refills nothing.
    /// Pure logic: the clock is passed in, so it is tested without waiting.
    /// </summary>
    public sealed class RateBucket
    {
        private readonly double _perSecond;
        private readonly double _burst;
        private double _tokens;
        /// <summary>
        /// NaN marks that nothing has been asked yet, so the first call refills nothing and starts
        /// from the full burst.
        /// </summary>
        private double _last = double.NaN;

        public RateBucket(double perSecond, double burst)
        {
            _perSecond = perSecond;
            _burst = burst;
            _tokens = burst;
        }

        /// <summary>Take one token at <paramref name="now"/> (seconds). True if allowed.</summary>
        public bool TryTake(double now)
        {
            // Refill only when time moves forward; an equal or earlier clock leaves the tokens as
            // they are.
            if (!double.IsNaN(_last) && now > _last)
                _tokens = Math.Min(_burst, _tokens + (now - _last) * _perSecond);
            // _last never moves backwards, so a clock that steps back cannot later be refilled
            // twice for the same span.
            if (double.IsNaN(_last) || now > _last) _last = now;
            // Fractional tokens build up between calls: at 2 per second, 0.3 s after an empty
            // bucket gives 0.6, still refused.
            if (_tokens < 1.0) return false;
            _tokens -= 1.0;
            return true;
        }

        public double LastAsked { get { return _last; } }
    }
}
