using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// Wording and matching for the account screens.
    /// </summary>
    public static class AccountText
    {
        public const string NeedAddressForReset = "Fill in the email address, then select FORGOT PASSWORD.";

        /// The line under the course count on the account screen.
        public const string CoursesAreOnTheCourseScreen = "Save, publish and delete them on PLAY A COURSE.";

        /// Adds https:// when the player left it off.
        public static string ServerAddress(string typed)
        {
            string address = (typed ?? string.Empty).Trim().TrimEnd('/');
            if (address.Length > 0 && address.IndexOf("://", StringComparison.Ordinal) < 0) address = "https://" + address;
            return address;
        }

        public static string Title(int slot, int players)
        {
            return players <= 1 ? "ACCOUNT" : "ACCOUNT · PLAYER " + (slot + 1);
        }

        public static string Seated(string displayName, PlanTier tier)
        {
            return Upper(displayName, "SIGNED IN") + (PlanRules.Owns(tier) ? " · FULL GAME" : string.Empty);
        }

        /// First letter of the first word and of the last word of the display name.
        public static string Initials(string displayName)
        {
            // "Ann-Marie de Vries" splits into four words and gives "AV"; a lone "Ann" gives "A".
            string[] words = (displayName ?? string.Empty).Split(new[] { ' ', '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "?";

            string first = words[0].Substring(0, 1);
            string last = words.Length > 1 ? words[words.Length - 1].Substring(0, 1) : string.Empty;
            return (first + last).ToUpperInvariant();
        }

        public static string PlanLine(PlanTier tier)
        {
            if (PlanRules.Owns(tier)) return "Full game";

            return "Trial account";
        }

        public static string Remembered(string accountName)
        {
            return Upper(accountName, "AN ACCOUNT");
        }

        public static string SignedInCount(int signedIn, int players)
        {
            // Clamped so the count never reads below 0 and the total never below 1, e.g. -2 and 0
            // give "0 OF 1 SIGNED IN".
            return Math.Max(0, signedIn) + " OF " + Math.Max(1, players) + " SIGNED IN";
        }

        public static string AlreadyPlaying(string displayName, int slot)
        {
            return (string.IsNullOrWhiteSpace(displayName) ? "That account" : displayName.Trim()) + " is already playing as Player " + (slot + 1) + ".";
        }

        public static string StillSigningIn(int slot) => "Player " + (slot + 1) + " is still signing in...";

        public static string SignInFinished(int slot) => "Player " + (slot + 1) + " has finished signing in. You can sign in now.";

        /// Puts the player's label in front of the text. It is left alone when the text already starts with it.
        public static string ForPlayer(int slot, string text)
        {
            // Slots are zero-based, so slot 0 is labelled "Player 1".
            string label = "Player " + (slot + 1);
            string line = (text ?? string.Empty).Trim();
            // Ordinal and case-sensitive, so "player 1 ..." still gets the label added.
            return line.StartsWith(label, StringComparison.Ordinal) ? line : label + ": " + line;
        }

        /// <summary>
        /// Why a player is not playing as an account, for the screen they were sent to.
        /// </summary>
        /// <param name="player">The slot's saved profile, or null when there is none yet.</param>
        /// <param name="slot">The zero-based slot the screen edits.</param>
        /// <param name="players">How many slots are in use.</param>
        public static string SignedOutNote(PlayerProfile player, int slot, int players)
        {
            // A remembered account comes first, even with one player, so a lost sign-in is
            // explained before the general invitation.
            if (player != null && !string.IsNullOrEmpty(player.accountId))
            {
                string who = string.IsNullOrWhiteSpace(player.accountName) ? "an account" : player.accountName.Trim();
                return "Player " + (slot + 1) + " was signed in as " + who + ". Sign in again to keep their rounds, or they play as a guest.";
            }

            if (players > 1)
            {
                string who = player != null && !string.IsNullOrWhiteSpace(player.name) ? player.name.Trim() : "Player " + (slot + 1);
                return "Sign in to keep " + who + "'s rounds, courses and handicap in the cloud. Without an account " + who + " plays as a guest.";
            }

            return "Sign in to start your free 7-day trial, and to keep rounds and courses online once you own the game.";
        }

        public static string EmailNotConfirmed(AccountSummary account)
        {
            return account != null && account.emailVerified == false
                ? "Your email address is not confirmed yet. Confirm it to buy the game, and so we can reach you."
                : string.Empty;
        }

        public static string VerificationSent(string email)
        {
            return "If " + Address(email) + " still needs confirming, a link is on its way. It lasts a day.";
        }

        /// Deliberately the same sentence whether or not the address has an account.
        public static string ResetSent(string email)
        {
            return "If there is an account for " + Address(email) + ", a link to set a new password is on its way. It lasts an hour.";
        }

        /// <summary>
        /// Says what the licence answer means for this computer.
        /// </summary>
        /// <param name="access">The last answer the cloud gave, or null when there has been none.</param>
        /// <param name="nowUtc">The moment being spoken from, for a trial's days left.</param>
        public static string License(LicenseAccess access, DateTime nowUtc)
        {
            if (access == null) return string.Empty;

            switch (access.Kind)
            {
                case LicenseKind.Trial:
                {
                    int daysLeft = access.DaysLeft(nowUtc);
                    // A trial with one day or less left, or any negative count, reads as ending
                    // today.
                    return (daysLeft <= 1 ? "Your free trial ends today." : "Your free trial ends in " + daysLeft + " days.") + " Everything offline is open until then. Online play needs the full game.";
                }

                case LicenseKind.Owned:
                    return string.IsNullOrWhiteSpace(access.HolderName) ? "You own Home Nine on this computer." : "You own Home Nine on this computer, licensed to " + access.HolderName.Trim().TrimEnd('.') + ".";

                default:
                    return GameLicense.Reason(access);
            }
        }

        /// <summary>
        /// Says how a licence check went.
        /// </summary>
        /// <param name="access">The last answer the cloud gave, or null when there has been none.</param>
        /// <param name="problem">The error's own sentence, shown after the failure line when there is one.</param>
        /// <param name="offline">True when the computer could not reach anything at all, as opposed to the server's own answer.</param>
        /// <param name="nowUtc">The moment being spoken from, for a trial's days left.</param>
        public static string LicenseChecked(LicenseAccess access, string problem, bool offline, DateTime nowUtc)
        {
            // Offline wins over any problem text, because no server answer exists to report.
            if (offline) return "Home Nine couldn't reach the internet to check your license. If you're on your Mevo's Wi-Fi, switch to your home network and press CHECK AGAIN.";
            if (!string.IsNullOrWhiteSpace(problem)) return "Home Nine couldn't check your license. " + problem.Trim();

            return access != null && access.Kind == LicenseKind.Owned ? "Checked. You own Home Nine." : "Checked. " + License(access, nowUtc);
        }

        /// Where to buy. The web app's pricing page when the cloud offers one; the default store address otherwise.
        public static string BuyAt(SiteInfo site)
        {
            // Only an absolute http or https address is used; "site.com/" gives "site.com/pricing"
            // only once it parses absolute.
            if (site != null && site.websiteEnabled && IsWebAddress(site.publicUrl)) return site.publicUrl.Trim().TrimEnd('/') + "/pricing";

            return GameLicense.BuyUrl;
        }

        /// The purchase button's own label, with the price once payments are live.
        public static string BuyButton(SiteInfo site)
        {
            // The price shows only when payments are live and a price text is set, e.g. " · $49".
            string price = site != null && site.paymentsLive && !string.IsNullOrWhiteSpace(site.proPriceText) ? " · " + site.proPriceText.Trim().ToUpperInvariant() : string.Empty;
            return "BUY HOME NINE" + price;
        }

        private static string Address(string email)
        {
            return string.IsNullOrWhiteSpace(email) ? "that address" : email.Trim();
        }

        /// True only for an absolute http or https address.
        private static bool IsWebAddress(string url)
        {
            return Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out Uri absolute)
                && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps);
        }

        public static string CloudCourses(CloudCourseList list)
        {
            // A null list, null course list or zero courses all get the same empty message.
            if (list == null || list.courses == null || list.courses.Count == 0)
            {
                return "You have no courses in the cloud yet. " + CoursesAreOnTheCourseScreen;
            }

            List<string> names = new List<string>();
            foreach (CloudCourseSummary course in list.courses)
            {
                if (course != null && !string.IsNullOrWhiteSpace(course.name)) names.Add(course.name.Trim());
            }

            // Rounded to whole megabytes with invariant culture, so 1,572,864 bytes shows "2"
            // whatever the machine's locale.
            string usedMb = (list.storageUsedBytes / (1024.0 * 1024.0)).ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
            string line = "You have " + list.courses.Count + " of " + list.courseLimit + " courses in the cloud (" + usedMb + " MB)";
            if (names.Count > 0) line += ": " + string.Join(", ", names);
            // Avoids a doubled full stop when the last course name already ends in punctuation.
            char end = line[line.Length - 1];
            return line + (end == '.' || end == '!' || end == '?' ? " " : ". ") + CoursesAreOnTheCourseScreen;
        }

        public static string DeviceName(string deviceName)
        {
            return string.IsNullOrWhiteSpace(deviceName) ? "A device with no name" : deviceName.Trim();
        }

        public static string Device(string deviceName, DateTime lastUsedUtc, DateTime nowUtc)
        {
            string since = LastUsed(lastUsedUtc, nowUtc);
            return DeviceName(deviceName).ToUpperInvariant() + (since.Length > 0 ? " · " + since : string.Empty);
        }

        public static string LastUsed(DateTime lastUsedUtc, DateTime nowUtc)
        {
            // An unset time shows no "used" text at all.
            if (lastUsedUtc == default(DateTime)) return string.Empty;

            TimeSpan since = nowUtc - lastUsedUtc;
            // Under one hour, including a future time from clock skew, reads as just now.
            if (since.TotalHours < 1) return "USED JUST NOW";
            if (since.TotalHours < 24)
            {
                // Truncated, so 23 hours 59 minutes shows "23 HOURS AGO".
                int hours = (int)since.TotalHours;
                return "USED " + hours + (hours == 1 ? " HOUR AGO" : " HOURS AGO");
            }

            if (since.TotalDays < 30)
            {
                int days = (int)since.TotalDays;
                return "USED " + days + (days == 1 ? " DAY AGO" : " DAYS AGO");
            }

            // From 30 days on the date itself is shown in English month form, e.g. "USED MAR 4,
            // 2024".
            return "USED " + lastUsedUtc.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant();
        }

        public static bool SameAccount(string a, string b)
        {
            // Blank ids never match, so two guest slots are never treated as sharing an account.
            return !string.IsNullOrWhiteSpace(a)
                && !string.IsNullOrWhiteSpace(b)
                && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDefaultName(string name, int slot)
        {
            return string.Equals((name ?? string.Empty).Trim(), "Player " + (slot + 1), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Records who a slot is signed in as, clearing that account off any other slot first.
        /// </summary>
        /// <param name="players">All of the profiles the application keeps.</param>
        /// <param name="slot">The slot being signed in.</param>
        /// <param name="accountId">The account to remember, or null/empty to forget it.</param>
        /// <param name="accountName">Its display name, for the greeting and as the starting point for the player's name.</param>
        /// <returns>Whether the slot existed.</returns>
        public static bool Link(IList<PlayerProfile> players, int slot, string accountId, string accountName)
        {
            // A missing slot or profile leaves every profile untouched and returns false.
            if (players == null || slot < 0 || slot >= players.Count || players[slot] == null) return false;

            string who = string.IsNullOrWhiteSpace(accountId) ? null : accountId.Trim();
            if (who != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    // One account may sit on only one slot; any other slot holding it becomes a
                    // guest.
                    if (i == slot || players[i] == null || !SameAccount(players[i].accountId, who)) continue;

                    players[i].accountId = null;
                    players[i].accountName = null;
                }
            }

            PlayerProfile profile = players[slot];
            profile.accountId = who;
            // The stored account name is capped at 24 characters and the player name below at 16.
            profile.accountName = who == null ? null : Cut(accountName, 24);

            // Only a name still equal to the slot's default is replaced, so a name the player
            // chose is kept.
            if (who != null && IsDefaultName(profile.name, slot) && !string.IsNullOrWhiteSpace(accountName))
            {
                profile.name = Cut(accountName, 16);
            }

            return true;
        }

        private static string Upper(string text, string fallback)
        {
            return string.IsNullOrWhiteSpace(text) ? fallback : text.Trim().ToUpperInvariant();
        }

        private static string Cut(string text, int length)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            string trimmed = text.Trim();
            // Trimmed again after cutting so a cut at a space leaves no trailing blank; an
            // all-blank result becomes null.
            if (trimmed.Length > length) trimmed = trimmed.Substring(0, length).Trim();
            return trimmed.Length > 0 ? trimmed : null;
        }
    }
}
