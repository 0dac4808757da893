using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

namespace LannoRex.Connectors
{
    /// <summary>
    /// The server's half of the phone-remote pairing: ONE six-digit code the phone is typed, which
    /// answers with a long random token the phone keeps and is asked for from then on (the shot
    /// feed, course import).
    ///
    ///  - THE CODE DOES NOT CHANGE. Six fresh digits are made when the server starts and stay the
    ///    same for as long as it runs.
    ///  - TWO GATES, rather than one lock everyone shares. Five wrong codes from an address lock
    ///    THAT address; twenty wrong codes in all lock the whole pairing, whichever addresses they
    ///    came from.
    ///  - Repeated locks get LONGER — a minute, then two, then four — capped at half an hour.
    ///  - A token is forgotten once the phone has been gone a while, so the list is not kept
    ///    forever.
    ///
    /// Four phones at once. A fifth displaces the one that has been quiet longest; while all four
    /// are active it is refused.
    /// Pure logic — the clock is a parameter, so the locking is tested without waiting out a real
    /// minute.
    /// </summary>
    public sealed class RemotePairing
    {
        /// <summary>Six decimal digits.</summary>
        public const int CodeDigits = 6;

        /// <summary>Wrong codes a single address may send before that ADDRESS is locked.</summary>
        public const int MaxWrongCodes = 5;

        /// <summary>Wrong codes, from any addresses, before the whole pairing is locked.</summary>
        public const int MaxWrongCodesAll = 20;

        /// <summary>The first lock, doubling for each one that comes after.</summary>
        public const double FirstLockSeconds = 60.0;

        /// <summary>The longest any lock runs, however many have been earned.</summary>
        public const double LongestLockSeconds = 1800.0;

        /// <summary>
        /// Phones held at once; a fifth displaces only one that has been quiet for at least
        /// QuietSeconds.
        /// </summary>
        public const int MaxPhones = 4;

        /// <summary>How many addresses are remembered for their wrong codes and locks. Past this,
        /// the address not locked and tried least recently is forgotten to make room.</summary>
        public const int MaxAddresses = 64;

        /// <summary>A phone asked within this long counts as active: it is counted as heard from
        /// and is not displaced by a new phone.</summary>
        public const double QuietSeconds = 20.0;

        /// <summary>A token not asked for in this long is forgotten.</summary>
        public const double ForgetAfterSeconds = 60.0 * 60.0 * 8.0;

        /// <summary>Random bytes in a token; it is written as twice as many hex digits.</summary>
        public const int TokenBytes = 16;

        private readonly Func<int, byte[]> _random;
        private readonly object _lock = new object();
        private readonly List<Phone> _phones = new List<Phone>(MaxPhones);

        // The wrong codes and locks of every address, and the pairing's own.
        private readonly Dictionary<string, Tries> _tries = new Dictionary<string, Tries>(StringComparer.Ordinal);
        private int _wrong;
        private int _locks;
        /// <summary>
        /// Negative infinity means never locked, so "now &lt; _lockedUntil" is false for any finite
        /// clock.
        /// </summary>
        private double _lockedUntil = double.NegativeInfinity;

        public RemotePairing(Func<int, byte[]> random = null)
        {
            // A test may supply its own bytes; it must return at least as many bytes as asked for,
            // since NewCode and NewToken index into them without checking.
            _random = random ?? SecureBytes;
            Code = NewCode();
        }

        /// <summary>The six digits to type.</summary>
        public string Code { get; }

        /// <summary>How many phones are paired now.</summary>
        public int Count { get { lock (_lock) return _phones.Count; } }

        /// <summary>True while THE PAIRING, not any one address, is locked from a flood of wrong
        /// codes; until says when it runs out.</summary>
        public bool IsLocked(double now, out double until)
        {
            lock (_lock)
            {
                until = _lockedUntil;
                return now < _lockedUntil;
            }
        }

        /// <summary>When the address may next try: the later of the pairing's lock and the
        /// address's own, or negative infinity when neither is running.</summary>
        public double LockedUntil(string address, double now)
        {
            lock (_lock)
            {
                // The pairing's lock only counts while it runs, so an expired one never leaks into
                // the answer.
                double at = now < _lockedUntil ? _lockedUntil : double.NegativeInfinity;
                if (address != null && _tries.TryGetValue(address, out Tries t) && now < t.LockedUntil && t.LockedUntil > at)
                    at = t.LockedUntil;
                return at;
            }
        }

        /// <summary>Try <paramref name="code"/> from <paramref name="address"/>. On success hands
        /// back a fresh token; otherwise says why — wrong, the pairing (or this address) locked,
        /// or the phones full.</summary>
        public PairOutcome TryPair(string code, string address, double now, out string token)
        {
            token = null;
            // A missing address is kept as the empty string, so every caller without one shares a
            // single record and a single address lock.
            address = address ?? string.Empty;
            lock (_lock)
            {
                // The pairing lock is checked before the address record is made, so a flood while
                // locked adds no addresses.
                if (now < _lockedUntil)
                    return PairOutcome.Locked;

                Tries tries = TriesOf(address, now);
                if (now < tries.LockedUntil)
                    return PairOutcome.AddressLocked;

                if (!SameText(code?.Trim() ?? string.Empty, Code))
                {
                    // LastTried is only moved on a wrong code, so eviction favours addresses that
                    // have not failed recently.
                    tries.LastTried = now;
                    tries.Wrong++;
                    _wrong++;

                    // The backstop: enough wrong codes from anywhere lock the whole pairing.
                    if (_wrong >= MaxWrongCodesAll)
                    {
                        _wrong = 0;
                        // The lock length is taken before _locks is counted up: the first pairing
                        // lock is 60 s, the second 120 s.
                        _lockedUntil = now + LockSeconds(_locks);
                        _locks++;
                        // An address that reaches its own limit on the same try that trips the
                        // pairing lock is locked as well, so it does not get a fresh five once the
                        // pairing lock ends.
                        if (tries.Wrong >= MaxWrongCodes)
                            LockAddress(tries, now);
                        return PairOutcome.LockedNow;
                    }

                    // With MaxWrongCodes at 5, the first four wrong codes answer Wrong and the
                    // fifth locks the address.
                    if (tries.Wrong < MaxWrongCodes)
                        return PairOutcome.Wrong;

                    LockAddress(tries, now);
                    return PairOutcome.AddressLockedNow;
                }

                // Right at last, so the wrong codes start fresh.
                _wrong = 0;
                // Only the count is reset; Locks is kept, so a later lock on this address still
                // starts longer.
                tries.Wrong = 0;
                // Expired phones go first, so they do not take seats when counting toward
                // MaxPhones.
                ForgetQuiet(now);

                // A phone asking again from the address it was using replaces its own token
                // rather than taking a seat of its own.
                for (int i = _phones.Count - 1; i >= 0; i--)
                {
                    // Removing by matching address means a phone re-pairing from the same address
                    // never needs a free seat, and its old token stops working.
                    if (string.Equals(_phones[i].Address, address, StringComparison.Ordinal))
                        _phones.RemoveAt(i);
                }

                if (_phones.Count >= MaxPhones)
                {
                    // The one that has been quiet longest goes — but not one that has asked
                    // recently, which is still in use.
                    Phone quietest = null;
                    foreach (Phone phone in _phones)
                    {
                        if (quietest == null || phone.LastSeen < quietest.LastSeen)
                            quietest = phone;
                    }
                    // A phone heard from within QuietSeconds is in use, so the new phone is
                    // refused rather than cutting it off.
                    if (quietest == null || now - quietest.LastSeen < QuietSeconds)
                        return PairOutcome.Full;
                    _phones.Remove(quietest);
                }

                token = NewToken();
                _phones.Add(new Phone { Token = token, Address = address, LastSeen = now });
                return PairOutcome.Paired;
            }
        }

        private static void LockAddress(Tries tries, double now)
        {
            // The address's wrong count starts over, so after the lock it gets another five tries
            // before the next, longer lock.
            tries.Wrong = 0;
            tries.LockedUntil = now + LockSeconds(tries.Locks);
            tries.Locks++;
        }

        // The record of an address, made on first sight. When the list is full, the address not
        // locked and tried least recently is forgotten to make room.
        private Tries TriesOf(string address, double now)
        {
            if (_tries.TryGetValue(address, out Tries tries))
                return tries;

            // The address map is capped to bound memory against many addresses; locked ones are
            // never evicted, so a lock cannot be shed by flooding from other addresses.
            if (_tries.Count >= MaxAddresses)
            {
                string oldest = null;
                double oldestTried = double.PositiveInfinity;
                foreach (KeyValuePair<string, Tries> entry in _tries)
                {
                    if (!(now < entry.Value.LockedUntil) && entry.Value.LastTried < oldestTried)
                    {
                        oldest = entry.Key;
                        oldestTried = entry.Value.LastTried;
                    }
                }
                // When every remembered address is locked, none is evicted and the map grows past
                // MaxAddresses.
                if (oldest != null)
                    _tries.Remove(oldest);
            }

            tries = new Tries { LastTried = now };
            _tries[address] = tries;
            return tries;
        }

        /// <summary>How long a lock after <paramref name="earlierLocks"/> earlier ones lasts —
        /// a minute, doubling to thirty minutes.</summary>
        public static double LockSeconds(int earlierLocks)
        {
            double seconds = FirstLockSeconds;
            // Doubling stops once the cap is reached, so a huge lock count does not loop long: 60,
            // 120, 240 ... 1920 is held to 1800.
            for (int i = 0; i < earlierLocks && seconds < LongestLockSeconds; i++)
                seconds *= 2.0;
            return Math.Min(seconds, LongestLockSeconds);
        }

        /// <summary>Whether <paramref name="token"/> is one this pairing gave out; the asking is
        /// noted. A token not asked for in <see cref="ForgetAfterSeconds"/> is forgotten first.</summary>
        public bool Check(string token, double now)
        {
            // A malformed token is rejected before taking the lock or comparing.
            if (!LooksLikeToken(token)) return false;
            lock (_lock)
            {
                ForgetQuiet(now);
                Phone phone = null;
                foreach (Phone p in _phones)
                {
                    // The loop does not stop at a match, so the time taken does not show which
                    // seat held the token.
                    if (SameText(token, p.Token)) phone = p;
                }
                if (phone == null) return false;
                phone.LastSeen = now;
                return true;
            }
        }

        /// <summary>Whether <paramref name="token"/> is one this pairing gave out and still remembers,
        /// WITHOUT noting that it asked.</summary>
        public bool Holds(string token, double now)
        {
            if (!LooksLikeToken(token)) return false;
            lock (_lock)
            {
                bool holds = false;
                foreach (Phone phone in _phones)
                {
                    // Expiry is checked inline rather than by ForgetQuiet, so this read changes
                    // nothing at all.
                    if (SameText(token, phone.Token) && now - phone.LastSeen < ForgetAfterSeconds)
                        holds = true;
                }
                return holds;
            }
        }

        /// <summary>Forget a phone early, by its token.</summary>
        public bool Forget(string token)
        {
            if (!LooksLikeToken(token)) return false;
            lock (_lock)
            {
                for (int i = 0; i < _phones.Count; i++)
                {
                    if (!SameText(token, _phones[i].Token)) continue;
                    _phones.RemoveAt(i);
                    return true;
                }
                return false;
            }
        }

        /// <summary>How many phones are paired, and how many have asked within
        /// <see cref="QuietSeconds"/>.</summary>
        public int Paired(double now, out int heardFrom)
        {
            lock (_lock)
            {
                ForgetQuiet(now);
                heardFrom = 0;
                foreach (Phone phone in _phones)
                {
                    if (now - phone.LastSeen < QuietSeconds) heardFrom++;
                }
                return _phones.Count;
            }
        }

        /// <summary>Forget every paired phone.</summary>
        public void ForgetAll()
        {
            lock (_lock)
            {
                _phones.Clear();
            }
        }

        private void ForgetQuiet(double now)
        {
            for (int i = _phones.Count - 1; i >= 0; i--)
            {
                if (now - _phones[i].LastSeen >= ForgetAfterSeconds)
                    _phones.RemoveAt(i);
            }
        }

        // Six digits from a secure random source, unless a test supplies its own.
        private string NewCode()
        {
            for (int attempt = 0; attempt < MaxAddresses; attempt++)
            {
                byte[] b = _random(4);
                // Four bytes read little-endian into one unsigned value from 0 to 2^32-1.
                uint value = (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
                // Throwing the top away keeps the digits equally likely rather than favouring
                // the low ones.
                if (value >= 4294000000u) continue;
                return (value % 1000000u).ToString("D6", CultureInfo.InvariantCulture);
            }
            // Only reached if the source keeps giving values in the discarded top band, which a
            // uniform source almost never does in this many attempts.
            throw new InvalidOperationException("The random number source gave no usable value.");
        }

        private string NewToken()
        {
            byte[] b = _random(TokenBytes);
            var sb = new System.Text.StringBuilder(TokenBytes * 2);
            // Each byte is two lowercase hex digits, matching what LooksLikeToken accepts: 16
            // bytes give 32 characters.
            for (int i = 0; i < TokenBytes; i++) sb.Append(b[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static byte[] SecureBytes(int count)
        {
            var b = new byte[count];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        private sealed class Phone
        {
            public string Token;
            public string Address;
            public double LastSeen;
        }

        /// <summary>The wrong codes an address has sent and the locks it has been given.</summary>
        private sealed class Tries
        {
            public int Wrong;
            public int Locks;
            public double LastTried;
            public double LockedUntil = double.NegativeInfinity;
        }

        /// <summary>A phone's token is 32 lowercase hex digits. Anything else is not one we
        /// made, and is not treated as one.</summary>
        public static bool LooksLikeToken(string token)
        {
            if (token == null || token.Length != TokenBytes * 2) return false;
            foreach (char c in token)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>Equal text, compared without stopping at the first difference, so the time it
        /// takes does not tell how much of a code or token was right.</summary>
        public static bool SameText(string a, string b)
        {
            if (a == null || b == null) return false;
            // A length difference makes the result non-zero up front, so a prefix of the other
            // text never compares equal.
            int same = a.Length ^ b.Length;
            int shorter = Math.Min(a.Length, b.Length);
            // Every character of the shorter text is compared even after a mismatch; differences
            // are ORed together.
            for (int i = 0; i < shorter; i++) same |= a[i] ^ b[i];
            return same == 0;
        }
    }
}
