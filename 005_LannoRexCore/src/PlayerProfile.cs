using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LannoRex.Core
{
    /// <summary>
    /// One person who plays. Holds what they bring to the group: how far they
    /// hit each club, which tees they play, how they look, their handicap and
    /// the account behind the seat.
    /// </summary>
    [Serializable]
    public sealed class PlayerProfile
    {
        public const int MaxNameLength = 16;
        public string name = "Player 1";
        /// <summary>Unique per profile so two players of the same name can be told apart.</summary>
        public string localId = Guid.NewGuid().ToString("N");
        /// <summary>The signed-in account behind this seat, if any.</summary>
        public string accountId;
        public string accountName;
        [JsonConverter(typeof(StringEnumConverter))]
        public TeeSet tees = TeeSet.Middle;
        /// <summary>The tees remembered per course; read through <see cref="TeesFor"/>.</summary>
        public Dictionary<string, string> courseTees = new Dictionary<string, string>();
        public const int MaxCourseTees = 200;

        public TeeSet TeesFor(string courseName)
        {
            string stored;
            TeeSet chosen;
            // Falls back to the profile's tees when the course is unnamed, unknown, or holds text
            // that is not a defined TeeSet.
            return !string.IsNullOrEmpty(courseName) && courseTees != null && courseTees.TryGetValue(courseName, out stored) && TryParseTees(stored, out chosen) ? chosen : tees;
        }

        /// <summary>True only when the remembered choice changes.</summary>
        public bool RememberTees(string courseName, TeeSet chosen)
        {
            // An undefined enum value is refused so only parseable text is ever stored.
            if (string.IsNullOrWhiteSpace(courseName) || !Enum.IsDefined(typeof(TeeSet), chosen)) return false;
            if (courseTees == null) courseTees = new Dictionary<string, string>();
            string stored = chosen.ToString();
            string previous;
            // Returns false for a repeat choice so the caller can skip writing the profile back.
            if (courseTees.TryGetValue(courseName, out previous) && previous == stored) return false;
            courseTees[courseName] = stored; return true;
        }

        private static bool TryParseTees(string text, out TeeSet parsed)
        {
            // Enum.TryParse also accepts numbers that name no member, so IsDefined is checked too.
            return Enum.TryParse(text, true, out parsed) && Enum.IsDefined(typeof(TeeSet), parsed);
        }
        public const int MaxAccountIdLength = 64;
        public const int MaxAccountNameLength = 24;
        public Dictionary<string, double> carries = new Dictionary<string, double>();
        public double teeDriverMeters = -1, teeWoodMeters = -1, teeIronMeters = -1;
        [JsonConverter(typeof(StringEnumConverter))]
        public Handedness handedness = Handedness.Right;
        [JsonConverter(typeof(StringEnumConverter))]
        public BlastSkill blastSkill = BlastSkill.Beginner;
        public GolferOutfit outfit = new GolferOutfit();
        /// <summary>
        /// Replace, so a loaded list takes the place of the default rather than being appended to
        /// it.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<GolferLook> looks = new List<GolferLook>();
        /// <summary>Account-owned cosmetics; cleared when they are not this seat's account's.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public PlayerCosmetics cosmetics = new PlayerCosmetics();
        [JsonConverter(typeof(StringEnumConverter))]
        public AutoPutt autoPutt = AutoPutt.Gimmes;
        /// <summary>A computer opponent. It has no account and plays to
        /// <see cref="computerHandicap"/>.</summary>
        public bool computer;
        public double computerHandicap = 18;
        /// <summary>A human's playing handicap; a computer uses
        /// <see cref="computerHandicap"/> instead.</summary>
        public double handicap;

        /// <summary>The title text this seat's account owns, or empty.</summary>
        [JsonIgnore]
        public string Title
        {
            get
            {
                if (cosmetics == null || !cosmetics.BelongTo(accountId)) return string.Empty;
                return cosmetics.titleText ?? string.Empty;
            }
        }
        /// <summary>True when this seat is a computer opponent rather than a human.</summary>
        [JsonIgnore]
        public bool IsComputer { get { return computer; } }

        /// <summary>
        /// The handicap the scorecard nets against, whichever kind of seat this is.
        /// One number to read rather than asking at every net line whether this
        /// seat is a computer.
        /// </summary>
        [JsonIgnore]
        public double PlayingHandicap { get { return NetScoring.Clamp(computer ? computerHandicap : handicap); } }

        public PlayerProfile Clone()
        {
            var copy = (PlayerProfile)MemberwiseClone();
            copy.carries = carries != null ? new Dictionary<string, double>(carries) : new Dictionary<string, double>();
            copy.courseTees = courseTees != null ? new Dictionary<string, string>(courseTees) : new Dictionary<string, string>();
            copy.outfit = outfit != null ? outfit.Clone() : new GolferOutfit();
            copy.cosmetics = cosmetics != null ? cosmetics.Clone() : new PlayerCosmetics();
            copy.looks = new List<GolferLook>();
            if (looks != null) foreach (GolferLook look in looks) if (look != null) copy.looks.Add(look.Clone());
            return copy;
        }

        /// <summary>
        /// A seat is a whitelist, because it decides what the whole round is
        /// scored and simulated against. An unknown tee set, club, name or
        /// handicap is replaced with a safe value.
        ///
        /// Returns whether anything was wrong, so local seats can be written
        /// back and the next round does not have to do it again.
        /// </summary>
        public bool Sanitize(int number)
        {
            bool changed = false;
            // Resets any skill that BlockBlastRules.Known does not return unchanged.
            if (BlockBlastRules.Known(blastSkill) != blastSkill) { blastSkill = BlastSkill.Beginner; changed = true; }
            Guid stableId;
            if (!Guid.TryParse(localId, out stableId)) { localId = Guid.NewGuid().ToString("N"); changed = true; }
            if (carries == null) { carries = new Dictionary<string, double>(); changed = true; }
            changed |= TeeHeights.Tidy(ref teeDriverMeters)
                | TeeHeights.Tidy(ref teeWoodMeters)
                | TeeHeights.Tidy(ref teeIronMeters);

            // A club the sim cannot resolve is dead weight; the putter takes no carry.
            List<string> carryKeys = new List<string>(carries.Keys);
            foreach (string key in carryKeys)
            {
                Club club;
                SwingLength swing;
                bool resolves = ClubSet.TryParseCarryKey(key, out club, out swing);
                double feet = carries[key];
                // The stored value is named feet here and must lie in 5..400; NaN fails the
                // comparison, so it is tested separately.
                if (!resolves || club == null || club.IsPutter || double.IsNaN(feet) || feet < 5 || feet > 400)
                { carries.Remove(key); changed = true; }
            }

            string safeName = (name ?? string.Empty).Trim();
            // Trim after cutting so a name never ends in the space left at 16 characters.
            if (safeName.Length > MaxNameLength) safeName = safeName.Substring(0, MaxNameLength).Trim();
            // number is the seat's position, e.g. seat 3 with an empty name becomes "Player 3".
            if (safeName.Length == 0) safeName = "Player " + number;
            // A changed name counts as a change, so it is written back.
            if (safeName != name) { name = safeName; changed = true; }
            if (!Enum.IsDefined(typeof(Handedness), handedness)) { handedness = Handedness.Right; changed = true; }
            if (!Enum.IsDefined(typeof(TeeSet), tees)) { tees = TeeSet.Middle; changed = true; }
            if (courseTees == null) { courseTees = new Dictionary<string, string>(); changed = true; }
            List<string> courseKeys = new List<string>(courseTees.Keys);
            foreach (string key in courseKeys)
            {
                TeeSet chosen;
                if (string.IsNullOrWhiteSpace(key) || !TryParseTees(courseTees[key], out chosen)) { courseTees.Remove(key); changed = true; }
            }
            // Removes whichever keys the dictionary enumerates first until at most MaxCourseTees
            // remain; which ones go is not defined.
            while (courseTees.Count > MaxCourseTees)
            {
                // Breaks straight after removing, since changing the dictionary ends the
                // enumeration.
                foreach (string victim in courseTees.Keys) { courseTees.Remove(victim); break; }
                changed = true;
            }

            if (outfit == null) { outfit = new GolferOutfit(); changed = true; }
            changed |= outfit.Sanitize();
            if (looks == null) { looks = new List<GolferLook>(); changed = true; }
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // i only advances when a look is kept, since RemoveAt shifts the next one into place.
            for (int i = 0; i < looks.Count;)
            {
                GolferLook look = looks[i];
                string look_name = GolferLook.CleanName(look != null ? look.name : null);
                // Keeps the first of any names equal regardless of case, and no more than 12
                // looks.
                if (look == null || look_name.Length == 0 || !names.Add(look_name) || i >= 12)
                { looks.RemoveAt(i); changed = true; continue; }
                if (look.name != look_name) { look.name = look_name; changed = true; }
                if (look.outfit == null) { look.outfit = new GolferOutfit(); changed = true; }
                changed |= look.outfit.Sanitize();
                ++i;
            }
            // NaN becomes 18; anything else is clamped, e.g. 40 becomes 36 and -9 becomes -5.
            if (double.IsNaN(computerHandicap) || computerHandicap < -5 || computerHandicap > 36)
            {
                computerHandicap = double.IsNaN(computerHandicap) ? 18 : Math.Max(-5, Math.Min(36, computerHandicap));
                changed = true;
            }
            double cleanHandicap = NetScoring.Clamp(handicap);
            if (!cleanHandicap.Equals(handicap)) { handicap = cleanHandicap; changed = true; }
            if (AutoPuttChoices.Known(autoPutt) != autoPutt) { autoPutt = AutoPutt.Gimmes; changed = true; }
            // A computer has no account.
            if (computer && (accountId != null || accountName != null)) { accountId = null; accountName = null; changed = true; }
            changed |= SanitizeAccount();
            if (cosmetics == null) { cosmetics = new PlayerCosmetics(); changed = true; }
            // Runs after the account is settled, so cosmetics are judged against the id that is
            // kept.
            changed |= cosmetics.Sanitize(accountId);
            return changed;
        }

        /// <summary>
        /// Sanitize the account identity. Both are optional, short and a single
        /// line; a name without an id is dropped.
        /// </summary>
        private bool SanitizeAccount()
        {
            string id = accountId?.Trim();
            if (string.IsNullOrEmpty(id) || id.Length > MaxAccountIdLength) id = null;

            // A name is only kept with a valid id.
            string account = id == null ? null : accountName?.Trim();
            if (account != null && account.Length > MaxAccountNameLength)
                account = account.Substring(0, MaxAccountNameLength).Trim();
            if (string.IsNullOrEmpty(account)) account = null;

            // Null and empty compare as equal, so turning one into the other is not a change; only
            // trimming or dropping is.
            bool changed = !string.Equals(id ?? string.Empty, accountId ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(account ?? string.Empty, accountName ?? string.Empty, StringComparison.Ordinal);
            accountId = id;
            accountName = account;
            return changed;
        }
    }
}
