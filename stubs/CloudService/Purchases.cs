// Stand-in for the game's online service: purchases. Nothing is ever paid here and no route sells anything; only a
// test's own call marks an account as having bought the full game (its plan), as a finished purchase would. It
// issues no licence: the licence answers still always refuse.
using System;
using LannoRex.Cloud;

namespace CloudService
{
    public sealed partial class CloudServer
    {
        /// <summary>For tests only: the account of this address owns the full game from its next sign-in.</summary>
        public void MarkBoughtForTests(string email)
        {
            lock (_gate)
                foreach (Account account in _accounts.Values)
                    if (string.Equals(account.Summary.email, email, StringComparison.OrdinalIgnoreCase)) account.Summary.tier = PlanTier.Pro;
        }
    }
}
