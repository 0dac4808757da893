/*
 * A ScriptableObject asset holding the wardrobe catalog, the colour swatches and the UMA prefabs,
 * plus static helpers that turn an outfit's saved ids and "#RRGGBB" strings into items and shader
 * colours. Items are matched by id for one body. Pick returns the named item or else the first one
 * offered, Offered lists every offered item in array order, and FitTo and Shuffle write the chosen
 * ids back into a GolferOutfit, keeping the old value wherever an array offers nothing. Named
 * finds a swatch by a case-insensitive colour match. SkinTone and HairTone build shader tones from
 * a swatch, falling back to brightness-derived tones where its optional fields are empty, and
 * EyeTone and FacialTone derive further colours from the hair colour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// What people in the game can wear: the recipes, their names, and the menu's choices.
    /// </summary>
    public sealed class GolferWardrobe : ScriptableObject
    {
        /// <summary>
        /// Only outfit.body == Female selects the female body, so any other body string, including
        /// None or an empty one, is dressed as male.
        /// </summary>
        public const string Male = "male";
        public const string Female = "female";
        /// <summary>
        /// An item whose id is this is offered to every body even without recipes, and AddWorn
        /// leaves it out of the summary.
        /// </summary>
        public const string None = "none";

        [UnityEngine.Header("UMA (third-party)"), Tooltip("UMA's generator prefab (UMA_GLIB): made once in a scene that has none.")]
        public GameObject generator;
        [UnityEngine.Tooltip("A DynamicCharacterAvatar prefab: the right race, nothing worn, not built until dressed.")]
        public GameObject avatar;
        [UnityEngine.Tooltip("Reviewed native UMA hand poses for the golf grip.")]
        public UmaGolfGripPose gripPose;
        [UnityEngine.Tooltip("Standing idles for the course gallery's people (CourseGallery), from UMA's own recordings; none leaves the gallery out.")]
        public AnimationClip[] spectatorIdles = new AnimationClip[0];
        [Tooltip("Optional: recorded spectators (Motion Cast's golf pack): the stretches of them in which someone stands and watches, as the setup found them. Half the gallery plays these, one after another.")]
        public Take[] spectatorTakes = new Take[0];
        public string maleRace = "Human Male 3.0";
        public string femaleRace = "Human Female 3.0";
        [Tooltip("Worn on the male body whatever the outfit (a face, eyebrows), as \"Slot=Recipe\".")]
        public string[] maleBase = new string[0];
        [Tooltip("Worn on the female body whatever the outfit, as \"Slot=Recipe\".")]
        public string[] femaleBase = new string[0];
        [UnityEngine.Header("Shared colours the outfit sets (skin and hair are also set on their shaders after each build)")]
        [UnityEngine.Tooltip("Hair on the skin's atlas and card beards (UMA's HairColor mapping).")]
        public string hairColour = "Hair";
        [UnityEngine.Tooltip("Card beards' second colour.")]
        public string hairHighlightColour = "HairHighlight";
        [UnityEngine.Tooltip("The eyebrows (HDEyeBrows2).")]
        public string browColour = "Brows";
        public const float FemaleBrows = 0.62f;
        /// <summary>
        /// Name and value pairs handed out by FaceOf for the female body, in this order.
        /// </summary>
        static readonly KeyValuePair<string, float>[] s_femaleFace = new[]
        {
            new KeyValuePair<string, float>("jawsSize", 0.35f),
            new KeyValuePair<string, float>("mandibleSize", 0.35f),
            new KeyValuePair<string, float>("chinSize", 0.4f),
            new KeyValuePair<string, float>("chinPronounced", 0.4f),
            new KeyValuePair<string, float>("cheekSize", 0.6f),
            new KeyValuePair<string, float>("lowCheekPronounced", 0.6f),
            new KeyValuePair<string, float>("lipsSize", 0.64f),
            new KeyValuePair<string, float>("eyeSize", 0.62f),
            new KeyValuePair<string, float>("noseSize", 0.4f),
            new KeyValuePair<string, float>("noseWidth", 0.4f),
            new KeyValuePair<string, float>("nosePronounced", 0.45f),
            new KeyValuePair<string, float>("headWidth", 0.46f),
            new KeyValuePair<string, float>("neckThickness", 0.44f),
        };
        /// <summary>
        /// Empty, so callers that loop over the male face settings apply nothing.
        /// </summary>
        static readonly KeyValuePair<string, float>[] s_maleFace = new KeyValuePair<string, float>[0];
        /// <summary>The colour of the eye whites.</summary>
        public static readonly Color EyeWhite = new Color(0.74f, 0.72f, 0.71f);

        /// <summary>
        /// Multiplies the RGB channels and clamps each to 0..1, leaving alpha as it is. For
        /// example, 0.95 × 1.08 = 1.026 becomes 1, while 0.5 × 1.08 = 0.54.
        /// </summary>
        static Color Scaled(Color colour, float by)
        {
            return new Color(Mathf.Clamp01(colour.r * by), Mathf.Clamp01(colour.g * by), Mathf.Clamp01(colour.b * by), colour.a);
        }

        /// <summary>An item's names in the menus: the one people shop by, and its UMA recipe
        /// name for each body.</summary>
        [System.Serializable]
        public sealed class Item
        {
            [UnityEngine.Tooltip("The word an outfit keeps (\"tee\").")]
            public string id;
            [UnityEngine.Tooltip("The name the menu shows (\"TEE\").")]
            public string displayName;
            [UnityEngine.Tooltip("UMA's wardrobe slot the recipes are worn in (\"Chest\", \"Legs\", \"Feet\", \"Hair\", \"Beard\").")]
            public string slot;
            [UnityEngine.Tooltip("The UMA wardrobe recipe on the male body; empty where it is not worn on it.")]
            public string male;
            [UnityEngine.Tooltip("The UMA wardrobe recipe on the female body; empty where it is not worn on it.")]
            public string female;
            [UnityEngine.Tooltip("Optional catalog photos. Without one the creator shows a garment illustration.")]
            public Sprite maleThumbnail;
            public Sprite femaleThumbnail;
            [UnityEngine.Tooltip("The shared colour the item takes the outfit's colour from (\"GolfTop\"); empty where it keeps its own colours.")]
            public string tint;
            [UnityEngine.Tooltip("On the male body the tint is multiplied by this: a garment whose texture is gray, not white, needs the colour brightened to come out as chosen (UMA multiplies the texture by the colour, and does not clamp it).")]
            public float maleGain = 1;
            [UnityEngine.Tooltip("The same on the female body (its garment has a texture of its own).")]
            public float femaleGain = 1;
            [UnityEngine.Tooltip("The game makes a polo's collar and button placket on this top (GolferPolo): the polo is the tee's recipe with this set.")]
            public bool collar;

            /// <summary>The chosen colour multiplied by the body's gain (a gain of zero or less counts as one).</summary>
            public Color Tinted(Color chosen, bool femaleBody)
            {
                // The result is not clamped. A gain of 1.25 turns a channel of 0.8 into 1.0 and
                // one of 0.9 into 1.125, which UMA then multiplies into the gray texture.
                var gain = femaleBody ? femaleGain : maleGain;
                var g = gain > 0 ? gain : 1;
                return new Color(chosen.r * g, chosen.g * g, chosen.b * g, chosen.a);
            }
            /// <summary>
            /// A null or empty result means the item has no recipe on that body, which is what
            /// IsOfferedTo tests.
            /// </summary>
            public string RecipeFor(bool femaleBody) => femaleBody ? female : male;
            /// <summary>Whether the body is offered the item: "none" always is, anything else where there is a recipe for the body.</summary>
            public bool IsOfferedTo(bool femaleBody) => id == None || !string.IsNullOrEmpty(RecipeFor(femaleBody));
            /// <summary>The worn recipe takes the shared colour.</summary>
            public bool IsTinted => !string.IsNullOrEmpty(tint);
        }

        [UnityEngine.Header("What there is to wear")]
        public Item[] tops = new Item[0];
        public Item[] bottoms = new Item[0], shoes = new Item[0],
            hair = new Item[0], facialHair = new Item[0];
        [Tooltip("Hats are made by the game (GolferHat), so they have no recipes: an id and a name each.")]
        public Item[] hats = new Item[0];

        /// <summary>What the menus offer, and what the outfit keeps.</summary>
        [System.Serializable]
        public sealed class Swatch
        {
            public string name;
            [Tooltip("#RRGGBB: the colour the outfit keeps and the body is given (for skin and hair, the skin or hair shader's base colour).")]
            public string colour;
            [Tooltip("Optional #RRGGBB for the chip in the menu, where the colour given is not what shows (a skin tone multiplies the skin's own texture).")]
            public string display;
            [Tooltip("Optional #RRGGBB. Skin: the colour under it (subsurface). Hair: the roots.")]
            public string shade;
            [Tooltip("Optional #RRGGBB. Hair: the tips.")]
            public string highlight;
            [Tooltip("Optional #RRGGBB. Skin: what the skin shader is given for this tone, where that is not the colour an outfit keeps (the darkest of UMA's own presets came out nearly black in daylight; outfits saved with them wear these).")]
            public string worn;
            /// <summary>The chip's colour.</summary>
            public string Display => string.IsNullOrEmpty(display) ? colour : display;
        }
        [UnityEngine.Header("Colours offered")]
        public Swatch[] skinTones = new Swatch[0];
        public Swatch[] hairColours = new Swatch[0];
        public Swatch[] garmentColours = new Swatch[0];

        /// <summary>Whether there is anyone here to dress.</summary>
        public bool IsUsable => generator != null && avatar != null && tops.Length > 0 && bottoms.Length > 0;

        /// <summary>The item an outfit names, or (where it names none) the first offered.</summary>
        public static Item Pick(Item[] items, string id, bool femaleBody)
        {
            // A null array gives null, which IdOf turns into "keep the outfit's current id".
            if (items == null) { return null; }
            Item fallback = null;
            foreach (var item in items)
            {
                // Matching is only among offered items. For a female body, with [none, tee (male
                // recipe only), polo] and id "tee", the tee is skipped and the "none" item comes
                // back as the first offered.
                if (item == null || !item.IsOfferedTo(femaleBody)) { continue; }
                if (item.id == id) { return item; }
                // The first offered item is remembered, but the loop goes on, so a later exact id
                // match still wins.
                if (fallback == null) { fallback = item; }
            }
            return fallback;
        }

        /// <summary>Everything offered for a body, in its published order (the menu's pages).</summary>
        public static List<Item> Offered(Item[] items, bool femaleBody)
        {
            // Always returns a new list, never null, even when the array is null.
            var offered = new List<Item>();
            if (items == null) { return offered; }
            foreach (var item in items)
            {
                if (item != null && item.IsOfferedTo(femaleBody)) { offered.Add(item); }
            }
            return offered;
        }

        /// <summary>Settles each of the outfit's items to one that is offered on its own body: where it names none, the first offered is put on. Colours are left as they are.</summary>
        public void FitTo(GolferOutfit outfit)
        {
            if (outfit == null) { return; }
            // Each slot is settled on its own, so the order of these lines does not matter; an id
            // already offered on the body is kept unchanged.
            var female = outfit.body == Female;
            outfit.top = IdOf(Pick(tops, outfit.top, female), outfit.top);
            outfit.bottom = IdOf(Pick(bottoms, outfit.bottom, female), outfit.bottom);
            outfit.shoes = IdOf(Pick(shoes, outfit.shoes, female), outfit.shoes);
            outfit.hair = IdOf(Pick(hair, outfit.hair, female), outfit.hair);
            outfit.facialHair = IdOf(Pick(facialHair, outfit.facialHair, female), outfit.facialHair);
            outfit.hat = IdOf(Pick(hats, outfit.hat, female), outfit.hat);
        }
        /// <summary>
        /// A null item means nothing was offered, so the outfit keeps the value it had rather than
        /// being blanked.
        /// </summary>
        static string IdOf(Item item, string fallback) => item == null ? fallback : item.id;

        /// <summary>Puts a random golfer together from what is on offer.</summary>
        public void Shuffle(GolferOutfit outfit, System.Random random)
        {
            if (outfit == null || random == null) { return; }
            var female = outfit.body == Female;
            // Random numbers are drawn in a fixed order, top first and hat colour last, so the
            // same seed with the same arrays gives the same golfer; reordering these lines changes
            // what a seed produces.
            outfit.top = IdOf(Any(Offered(tops, female), random), outfit.top);
            outfit.bottom = IdOf(Any(Offered(bottoms, female), random), outfit.bottom);
            outfit.shoes = IdOf(Any(Offered(shoes, female), random), outfit.shoes);
            outfit.hair = IdOf(Any(Offered(hair, female), random), outfit.hair);
            outfit.facialHair = IdOf(Any(Offered(facialHair, female), random), outfit.facialHair);
            outfit.hat = IdOf(Any(Offered(hats, female), random), outfit.hat);
            // Arrays pass straight to Any because they implement IList<T>. An empty swatch array
            // yields null, so the old colour stays.
            outfit.skin = ColourOf(Any(skinTones, random), outfit.skin);
            outfit.hairColor = ColourOf(Any(hairColours, random), outfit.hairColor);
            // Each garment colour is drawn separately, so pieces may match or differ.
            outfit.topColor = ColourOf(Any(garmentColours, random), outfit.topColor);
            outfit.bottomColor = ColourOf(Any(garmentColours, random), outfit.bottomColor);
            outfit.shoesColor = ColourOf(Any(garmentColours, random), outfit.shoesColor);
            outfit.hatColor = ColourOf(Any(garmentColours, random), outfit.hatColor);
        }
        static string ColourOf(Swatch swatch, string fallback)
        {
            // Only a swatch whose colour passes GolferOutfit.IsColour is used, and it is stored
            // trimmed and upper-cased, so " #a1b2c3" is kept as "#A1B2C3".
            return swatch != null && GolferOutfit.IsColour(swatch.colour) ? swatch.colour.Trim().ToUpperInvariant() : fallback;
        }
        static T Any<T>(IList<T> items, System.Random random) where T : class
        {
            // random.Next(count) returns 0..count-1, so the index is always in range once count is
            // positive.
            return items == null || items.Count <= 0 ? null : items[random.Next(items.Count)];
        }

        /// <summary>The outfit in words: colour and kind of its top, bottoms and hat (the menu's carousel line).</summary>
        public string Summary(GolferOutfit outfit)
        {
            if (outfit == null) { return string.Empty; }
            var female = outfit.body == Female;
            var parts = new List<string>();
            // Pick is used here too, so an id not offered on the body is described as the fallback
            // item, the same item FitTo would settle on.
            AddWorn(parts, Pick(tops, outfit.top, female), outfit.topColor);
            AddWorn(parts, Pick(bottoms, outfit.bottom, female), outfit.bottomColor);
            AddWorn(parts, Pick(hats, outfit.hat, female), outfit.hatColor);
            // With nothing to describe, for example every item being "none" or nameless, the
            // result is an empty string.
            return string.Join(" · ", parts);
        }
        void AddWorn(List<string> parts, Item item, string colour)
        {
            // Items named "none", null items and items without a display name add nothing.
            if (item == null || item.id == None || string.IsNullOrEmpty(item.displayName)) { return; }
            // Untinted items keep their own colours, so no colour word is added. A tinted item
            // gets its swatch name only when the kept colour matches a garment swatch, giving for
            // example "Navy TEE"; otherwise the bare name is used.
            var swatch = item.IsTinted ? Named(garmentColours, colour) : null;
            parts.Add(swatch != null ? swatch.name + " " + item.displayName : item.displayName);
        }

        /// <summary>The skin shader's tones for a skin colour: the base (the swatch's worn colour where it has one) and the colour under it (the swatch's shade, or one from the base's brightness).</summary>
        public static bool SkinTone(Swatch[] tones, string colour, out Color baseColour, out Color under)
        {
            // On failure, under is white and baseColour is whatever TryParse left in it.
            under = Color.white;
            if (!UmaBody.TryParse(colour, out baseColour)) { return false; }
            var swatch = Named(tones, colour);
            // The swatch is looked up by the kept colour, but the worn override then replaces the
            // base. The derived under colour below uses the replaced base.
            if (swatch != null && UmaBody.TryParse(swatch.worn, out var worn)) { baseColour = worn; }
            if (swatch == null || !UmaBody.TryParse(swatch.shade, out under))
            {
                // Without a shade, the under colour is blended from dark red to pink by the base's
                // grayscale. A grayscale of 0.5 gives (0.71, 0.36, 0.325).
                under = Color.Lerp(new Color(.42f, .11f, .08f), new Color(1, .61f, .57f), baseColour.grayscale);
            }
            return true;
        }
        /// <summary>The hair shader's tones: base (what an outfit keeps), shade (its roots) and highlight (its tips); a colour with no shade or highlight gets them from its brightness instead.</summary>
        public static bool HairTone(Swatch[] tones, string colour, out Color baseColour, out Color root, out Color tip)
        {
            // Both outs are set to white first, so they have values even when parsing fails.
            root = tip = Color.white;
            if (!UmaBody.TryParse(colour, out baseColour)) { return false; }
            var swatch = Named(tones, colour);
            // Missing or unparseable fields fall back separately. A base of (0.5, 0.4, 0.3) gives
            // roots of (0.425, 0.34, 0.255) and tips of (0.54, 0.432, 0.324).
            if (swatch == null || !UmaBody.TryParse(swatch.shade, out root)) { root = Scaled(baseColour, .85f); }
            if (swatch == null || !UmaBody.TryParse(swatch.highlight, out tip)) { tip = Scaled(baseColour, 1.08f); }
            return true;
        }
        /// <summary>The eyes' colour, picked from where the hair sits on the lightness scale.</summary>
        public static Color EyeTone(Color hair)
        {
            // The brightest channel decides. Hair of (0.3, 0.2, 0.1) has a maximum of 0.3, under
            // 0.36, so the first tone is returned; 0.36 up to 0.62 gives the second, and anything
            // brighter the third.
            var b = Mathf.Max(hair.r, Mathf.Max(hair.g, hair.b));
            if (b < .36f) { return new Color(.62f, .42f, .24f); }
            if (b < .62f) { return new Color(.66f, .56f, .34f); }
            return new Color(.48f, .56f, .64f);
        }
        /// <summary>A beard's tone from the hair's: the lighter the hair, the more its saturation is raised and its brightness lowered.</summary>
        public static Color FacialTone(Color hair)
        {
            var b = Mathf.Max(hair.r, Mathf.Max(hair.g, hair.b));
            // t rises smoothly from 0 at a brightest channel of 0.35 to 1 at 0.85. A value of 0.6
            // maps to 0.5 before smoothing and stays 0.5 after it.
            var t = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.35f, .85f, b));
            var grey = hair.grayscale;
            // At t = 0.5 the distance from gray is scaled by 1.175 and brightness by 0.8. At or
            // below 0.35, t = 0, so both factors are 1 and the hair colour comes back unchanged.
            var gain = Mathf.Lerp(1f, 1.35f, t);
            var by = Mathf.Lerp(1f, .6f, t);
            return new Color(Mathf.Clamp01((grey + (hair.r - grey) * gain) * by), Mathf.Clamp01((grey + (hair.g - grey) * gain) * by), Mathf.Clamp01((grey + (hair.b - grey) * gain) * by), hair.a);
        }
        /// <summary>The wardrobe's own face settings for a body; the male body has none.</summary>
        public static IReadOnlyList<KeyValuePair<string, float>> FaceOf(bool femaleBody) => femaleBody ? s_femaleFace : s_maleFace;
        public static Swatch Named(Swatch[] swatches, string colour)
        {
            // A null array, or a null or empty colour, finds nothing.
            if (swatches == null || string.IsNullOrEmpty(colour)) { return null; }
            // The first match wins, and case is ignored, so "#a1b2c3" finds a swatch stored as
            // "#A1B2C3".
            foreach (var swatch in swatches) { if (swatch != null && string.Equals(swatch.colour, colour, System.StringComparison.OrdinalIgnoreCase)) { return swatch; } }
            return null;
        }
        [System.Serializable]
        public sealed class Take
        {
            public AnimationClip clip;
            public float from, to;
            /// <summary>
            /// Never negative: a reversed range such as from 2 and to 1.5 gives 0.
            /// </summary>
            public float Length => Mathf.Max(0, to - from);
        }
    }
}
