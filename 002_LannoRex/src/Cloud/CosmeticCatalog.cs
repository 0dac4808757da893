using System;
using System.Collections.Generic;

namespace LannoRex.Cloud
{
    /// <summary>
    /// The cosmetics the game knows by name, and the rule for how a ball, a tracer, a bag and a title
    /// are chosen and checked.
    ///
    /// A cosmetic is an id, a name and its colours. The catalog is what an achievement names as a reward,
    /// what the locker row displays and what the server may store.
    /// </summary>
    public static class CosmeticCatalog
    {
        /// <summary>The ball every account starts with: the manual's white.</summary>
        public const string DefaultBall = "ball.white";

        /// <summary>The tracer every account starts with: the manual's yellow.</summary>
        public const string DefaultTracer = "tracer.homenine";

        /// <summary>The bag every account starts with: the dark one the game ships.</summary>
        public const string DefaultBag = "bag.homenine";

        /// <summary>
        /// The id prefix for a TITLE. A title is worn under the name rather than painted on a ball or a
        /// bag, so it has no entry in the catalog, but it is a cosmetic all the same: it is unlocked,
        /// equipped and can be the reward of an achievement. The achievement itself is the rest of the id.
        /// </summary>
        public const string TitlePrefix = "title:";

        /// <summary>Every cosmetic the game currently knows how to show, in wardrobe order.</summary>
        public static IReadOnlyList<Cosmetic> All
        {
            // The array itself is handed out behind IReadOnlyList, so callers read the catalog
            // without a copy per access.
            get { return s_all; }
        }

        /// <summary>Find a cosmetic by id, or null when the catalog has never heard of it.</summary>
        public static Cosmetic Find(string id)
        {
            // Null and empty are not ids; answering null here lets every caller treat "no pick"
            // and "unknown pick" alike.
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < s_all.Length; i++)
            {
                Cosmetic c = s_all[i];
                // Ordinal match: ids are case-sensitive, so "Ball.White" finds nothing.
                if (string.Equals(c.Id, id, StringComparison.Ordinal)) return c;
            }
            return null;
        }

        /// <summary>Every cosmetic of one kind, in wardrobe order.</summary>
        public static List<Cosmetic> OfKind(CosmeticKind kind)
        {
            // A fresh list on every call, so a caller may sort or trim it without touching the
            // catalog.
            List<Cosmetic> list = new List<Cosmetic>();
            for (int i = 0; i < s_all.Length; i++)
                if (s_all[i].Kind == kind) list.Add(s_all[i]);
            return list;
        }

        /// <summary>The default id for a kind, or empty for a kind that has none.</summary>
        public static string DefaultFor(CosmeticKind kind)
        {
            switch (kind)
            {
                case CosmeticKind.Ball: return DefaultBall;
                case CosmeticKind.Tracer: return DefaultTracer;
                case CosmeticKind.Bag: return DefaultBag;
                // Title has no default: an account wears no title until it unlocks one.
                default: return string.Empty;
            }
        }

        /// <summary>
        /// True for one of the three defaults. A default is not in any list of "unlocked items" because
        /// there is nothing to unlock; it is simply what is worn until the player picks otherwise.
        /// </summary>
        public static bool IsDefault(string id)
        {
            // Plain string equality, so the comparison is ordinal and a null id is simply not a
            // default.
            return id == DefaultBall || id == DefaultTracer || id == DefaultBag;
        }

        /// <summary>True for a title: an id under `TitlePrefix`, and nothing else.</summary>
        public static bool IsTitle(string id)
        {
            // The bare prefix "title:" is not a title: it would name no achievement at all.
            return id != null && id.StartsWith(TitlePrefix, StringComparison.Ordinal) && id.Length > TitlePrefix.Length;
        }

        /// <summary>The cosmetic id a title achievement grants, so the two can never drift apart.</summary>
        public static string TitleOf(string achievementId)
        {
            // A null achievement id yields the bare prefix, which IsTitle then refuses, so a
            // missing id never becomes a wearable title.
            return TitlePrefix + (achievementId ?? string.Empty);
        }

        /// <summary>
        /// The kind an id means: a title by its prefix, otherwise whatever the catalog files it under, or
        /// null for an id neither knows (a reward from a newer game, say).
        /// </summary>
        public static CosmeticKind? KindOf(string id)
        {
            // The prefix is checked first because titles have no catalog entries; Find would
            // always miss them.
            if (IsTitle(id)) return CosmeticKind.Title;
            Cosmetic c = Find(id);
            return c != null ? c.Kind : (CosmeticKind?)null;
        }

        /// <summary>
        /// True when `id` may be put on, given the unlocked ids.
        ///
        /// A DEFAULT is always allowed and needs no row in the unlocks: every account starts with one of
        /// each.
        /// </summary>
        public static bool MayUse(string id, IEnumerable<string> unlocked)
        {
            // An empty id means "nothing picked", which is always allowed, as is a default.
            if (string.IsNullOrEmpty(id) || IsDefault(id)) return true;
            // With no unlock list, only defaults and empty picks pass.
            if (unlocked == null) return false;
            foreach (string u in unlocked)
                if (string.Equals(u, id, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Keep only the picks the player has unlocked, each in the slot of its own kind; a default, an
        /// unknown id or a pick the player does not own leaves its slot empty. Used where a locker comes
        /// from somewhere untrusted, so the rest of the game can read the fields without asking again.
        /// </summary>
        public static Locker Allowed(Locker wanted, IEnumerable<string> unlocked)
        {
            // Copied once into a list so the four slot checks below do not enumerate a caller's
            // sequence four times.
            List<string> u = unlocked != null ? new List<string>(unlocked) : new List<string>();
            Locker kept = new Locker();
            // A null locker gives back an all-empty locker rather than null, so callers never need
            // a null check.
            if (wanted == null) return kept;

            kept.ball = Slot(wanted.ball, CosmeticKind.Ball, u);
            kept.tracer = Slot(wanted.tracer, CosmeticKind.Tracer, u);
            kept.bag = Slot(wanted.bag, CosmeticKind.Bag, u);
            kept.title = Slot(wanted.title, CosmeticKind.Title, u);
            // The title text survives only with an allowed title; a rejected title cannot leave
            // its words behind.
            kept.titleText = kept.title.Length > 0 ? (wanted.titleText ?? string.Empty) : string.Empty;
            return kept;
        }

        private static string Slot(string id, CosmeticKind kind, List<string> unlocked)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            // A pick in the wrong slot, such as a tracer id sent as the ball, is dropped even when
            // the player owns it.
            CosmeticKind? actual = KindOf(id);
            if (actual != kind) return string.Empty;
            // Defaults are stored as empty rather than by id; an empty slot already means "wear
            // the default".
            if (!IsDefault(id) && MayUse(id, unlocked)) return id;
            return string.Empty;
        }

        /// <summary>The catalog, in wardrobe order.</summary>
        private static readonly Cosmetic[] s_all = new Cosmetic[]
        {
            // ---------------------------------------------------------------- balls
            new Cosmetic(DefaultBall, CosmeticKind.Ball, "White", "#F7F6F2"),
            new Cosmetic("ball.yellow", CosmeticKind.Ball, "Optic Yellow", "#E6F03C"),
            new Cosmetic("ball.orange", CosmeticKind.Ball, "Orange", "#FF7B24"),
            new Cosmetic("ball.pink", CosmeticKind.Ball, "Pink", "#FF63A8"),
            new Cosmetic("ball.lime", CosmeticKind.Ball, "Lime", "#86E24E"),
            new Cosmetic("ball.blue", CosmeticKind.Ball, "Sky Blue", "#58B7FF"),
            new Cosmetic("ball.gold", CosmeticKind.Ball, "Gold", "#E3B447"),

            // -------------------------------------------------------------- tracers
            new Cosmetic(DefaultTracer, CosmeticKind.Tracer, "Home Nine", "#FFE06B"),
            new Cosmetic("tracer.red", CosmeticKind.Tracer, "Red", "#FF4D3D"),
            new Cosmetic("tracer.blue", CosmeticKind.Tracer, "Blue", "#3FA9FF"),
            new Cosmetic("tracer.green", CosmeticKind.Tracer, "Green", "#48D66E"),
            new Cosmetic("tracer.violet", CosmeticKind.Tracer, "Violet", "#A970FF"),
            new Cosmetic("tracer.white", CosmeticKind.Tracer, "White", "#FFFFFF"),

            // ---------------------------------------------------------------- bags
            new Cosmetic(DefaultBag, CosmeticKind.Bag, "Home Nine",
                "#263659", "#E6E6E0", "#EDBF6B"),
            new Cosmetic("bag.crimson", CosmeticKind.Bag, "Crimson",
                "#7E1A2A", "#EEEAE2", "#D8B25C"),
            new Cosmetic("bag.forest", CosmeticKind.Bag, "Forest",
                "#1E4A30", "#E8E4D8", "#C9A24A"),
            new Cosmetic("bag.charcoal", CosmeticKind.Bag, "Charcoal",
                "#2A2D32", "#8E959C", "#E4E4E4"),
            new Cosmetic("bag.tourwhite", CosmeticKind.Bag, "Tour White",
                "#EEEEEA", "#1D2B4C", "#C8283A"),

            new Cosmetic("bag.gold", CosmeticKind.Bag, "Gold Edition",
                "#B98A30", "#1A1A1A", "#F1E1B0"),
        };
    }
}
