using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// What the cosmetics the player has chosen do to the look of a round.  A cosmetic only
    /// colours what is drawn; nothing here touches the flight or the score.
    /// </summary>
    public static class CosmeticLook
    {
        /// <summary>
        /// Not read by any member shown here; what a tinted core does with it lies with its caller.
        /// </summary>
        public const float TintedCoreBoost = 0.6f;

        /// <summary>What a tinted tracer peaks at on the linear render target.</summary>
        public const float TracerPeak = 3.5f;

        /// <summary>
        /// Null when nothing is chosen, the choice is the catalogue default, or its colour does not
        /// parse, so the caller keeps its own ball look.
        /// </summary>
        public static Color? BallColor(PlayerProfile player) => ColorOf(Chosen(player, CosmeticKind.Ball));

        public static Color? TracerColor(PlayerProfile player) => ColorOf(Chosen(player, CosmeticKind.Tracer));

        /// <summary>The bag this player has chosen, or null.</summary>
        public static Cosmetic Bag(PlayerProfile player) => Chosen(player, CosmeticKind.Bag);

        /// <summary>
        /// Only a choice that still belongs to this account — a missing cache or a choice of
        /// another account reads as no choice at all.
        /// </summary>
        public static Cosmetic Chosen(PlayerProfile player, CosmeticKind kind)
        {
            var cosmetics = player?.cosmetics;
            // A profile can carry cosmetics saved under another account; a mismatch reads as no
            // choice rather than showing someone else's locker.
            if (cosmetics == null || !cosmetics.BelongTo(player.accountId))
                return null;

            string id;
            switch (kind)
            {
                case CosmeticKind.Ball: id = cosmetics.ball; break;
                case CosmeticKind.Tracer: id = cosmetics.tracer; break;
                case CosmeticKind.Bag: id = cosmetics.bag; break;
                // A kind with no slot in the profile, such as a title, is never a chosen cosmetic
                // here.
                default: return null;
            }

            return Of(id, kind);
        }

        /// <summary>
        /// The catalogue's cosmetic by id, for callers that carry an id rather than a profile.
        /// An unknown id, the wrong kind or the catalogue's own default is no choice.
        /// </summary>
        public static Cosmetic Of(string id, CosmeticKind kind)
        {
            var found = CosmeticCatalog.Find(id);
            // The catalogue default counts as no choice, so callers fall back to their own look
            // instead of tinting with the default colour.
            return found != null && found.Kind == kind
                && !CosmeticCatalog.IsDefault(found.Id) ? found : null;
        }

        public static Color? ColorOf(Cosmetic cosmetic) => cosmetic == null ? (Color?)null : Parse(cosmetic.Color);

        /// <summary>The catalogue colour as a colour, or nothing when it does not parse.</summary>
        public static Color? Parse(string hex)
        {
            // Empty or unparsable text gives null rather than a default colour, so a bad catalogue
            // entry never tints anything.
            return string.IsNullOrEmpty(hex) || !ColorUtility.TryParseHtmlString(hex, out var color) ? (Color?)null : color;
        }

        /// <summary>
        /// A tracer hue on the linear render target, scaled so its brightest channel reaches
        /// <see cref="TracerPeak"/>; very dark hues are scaled as if they had a small floor.
        /// </summary>
        public static Color TracerGlow(Color hue)
        {
            // Scaled in linear space, because the render target is linear; scaling the gamma
            // colour would shift the hue.
            var color = hue.linear;
            var channel = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            // The 0.05 floor keeps black from dividing by zero: pure black stays black, and a hue
            // whose brightest channel is 0.01 scales by 70, not 350. A mid hue with its top
            // channel at 0.5 scales by 7.
            var scale = TracerPeak / Mathf.Max(0.05f, channel);
            return new Color(color.r * scale, color.g * scale, color.b * scale, 1f);
        }

        /// <summary>
        /// Write a server's cosmetic choice into the matching saved profiles, and return whether
        /// anything changed, so a caller saves exactly when there is something new to remember.
        /// </summary>
        public static bool Remember(LannoRexSettings settings, string accountId, Locker locker)
        {
            if (settings?.players == null || string.IsNullOrWhiteSpace(accountId) || locker == null) return false;

            var changed = false;
            foreach (var player in settings.players)
            {
                // Only profiles of this account take the locker; every one of them does, so
                // duplicate profiles stay in step.
                if (player == null || !AccountText.SameAccount(player.accountId, accountId)) continue;
                var next = new PlayerCosmetics
                {
                    accountId = player.accountId,
                    ball = locker.ball ?? string.Empty,
                    tracer = locker.tracer ?? string.Empty,
                    bag = locker.bag ?? string.Empty,
                    title = locker.title ?? string.Empty,
                    titleText = locker.titleText ?? string.Empty,
                };
                // Sanitised before comparing, so a locker that sanitises to what is already stored
                // counts as no change and causes no save.
                next.Sanitize(player.accountId);
                if (player.cosmetics == null || !player.cosmetics.SameAs(next))
                {
                    player.cosmetics = next;
                    changed = true;
                }
            }

            return changed;
        }
    }
}
