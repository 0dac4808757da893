/*
 * Three cooperating pieces that bring a gallery onlooker to life. GalleryIdle runs a two-input
 * playable mixer on an Animator and crossfades between randomly chosen idle takes, one random
 * choice after another. GalleryOutfits fills in a GolferOutfit and a body-shape dictionary from
 * weighted lists, keeping only what the GolferWardrobe offers. GalleryPosture then overrides the
 * arm bones after the animation has posed them. It lays a chosen stance over the idle pose and
 * blends in a scheduled clap. Posture compares each bone with the rotation it set last time, so it
 * must run after the animation each frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace LannoRex.Game
{
    public sealed class GalleryIdle
    {
        /// <summary>
        /// Length in seconds of every crossfade; a take whose clip does not loop also starts
        /// handing over this long before its `to` time.
        /// </summary>
        public const float Fade = 1.2f;

        readonly GolferWardrobe.Take[] _takes;
        readonly System.Random _random;
        /// <summary>
        /// Playback rate shared by every clip this idle creates, between 0.88 and 1.12.
        /// </summary>
        readonly double _speed;
        PlayableGraph _graph;
        AnimationMixerPlayable _mixer;
        /// <summary>
        /// Current take on mixer input 0; `_next` sits on input 1 only while a fade is running.
        /// </summary>
        AnimationClipPlayable _now;
        AnimationClipPlayable _next;
        /// <summary>
        /// Indices into `_takes`; -1 means none, and `_coming &gt;= 0` is what marks a fade in
        /// progress.
        /// </summary>
        int _playing = -1;
        int _coming = -1;
        /// <summary>
        /// Linear fade progress from 0 to 1, eased before it becomes mixer weights.
        /// </summary>
        float _blend;
        /// <summary>
        /// Clip time after which a looping take gives way; Begin resets it for each new playable.
        /// </summary>
        float _leaveAfter;

        /// <summary>
        /// During a fade this reports the incoming clip, not the one fading out.
        /// </summary>
        public AnimationClip Playing => _coming >= 0 ? _takes[_coming].clip
            : _playing >= 0 ? _takes[_playing].clip : null;

        /// <summary>
        /// Time of the same clip that Playing reports, or 0 when no playable is valid.
        /// </summary>
        public float PlayingAt => _coming >= 0 && _next.IsValid() ? (float)_next.GetTime()
            : _now.IsValid() ? (float)_now.GetTime() : 0f;

        public bool Fading => _coming >= 0;

        public bool IsValid => _graph.IsValid();

        /// <summary>
        /// Covers the clip's full length; a null clip gives a take with a zero span.
        /// </summary>
        public static GolferWardrobe.Take Whole(AnimationClip clip) => new GolferWardrobe.Take
        {
            clip = clip, from = 0f, to = clip != null ? clip.length : 0f
        };

        /// <summary>
        /// Builds and starts the graph at once; `takes` needs at least one entry, because it is
        /// indexed before anything else is checked.
        /// </summary>
        public GalleryIdle(Animator animator, GolferWardrobe.Take[] takes, System.Random random,
            bool fromItsBeginning = false)
        {
            _takes = takes;
            _random = random;
            // Not everyone moves at the same pace.
            _speed = 0.88 + random.NextDouble() * 0.24;
            _graph = PlayableGraph.Create("Gallery idle");
            // The graph advances with scaled game time, so pausing time also pauses the idle.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            _mixer = AnimationMixerPlayable.Create(_graph, 2);
            var output = AnimationPlayableOutput.Create(_graph, "Gallery idle", animator);
            output.SetSourcePlayable(_mixer);
            // Somewhere else to start than at the beginning of the first take.
            _playing = fromItsBeginning ? 0 : random.Next(takes.Length);
            // With `fromItsBeginning`, take 0 starts at its `from`; otherwise a random take starts
            // at a random point.
            _now = Begin(_playing, fromItsBeginning ? takes[0].from : StartOf(takes[_playing], true));
            _graph.Connect(_now, 0, _mixer, 0);
            // Input 1 stays silent until a second take is connected for a fade.
            _mixer.SetInputWeight(0, 1f);
            _mixer.SetInputWeight(1, 0f);
            _graph.Play();
        }

        /// <summary>
        /// Applies the graph's pose immediately; with the default of zero the clip time does not
        /// move.
        /// </summary>
        public void Evaluate(float seconds = 0f)
        {
            if (_graph.IsValid()) _graph.Evaluate(seconds);
        }

        /// <summary>
        /// Moves only the clip time; `_leaveAfter` keeps the value Begin gave it.
        /// </summary>
        public void JumpAnywhere()
        {
            if (_now.IsValid()) _now.SetTime(StartOf(_takes[_playing], true));
        }

        /// <summary>
        /// `dt` only drives the fade; the clips themselves are advanced by the graph.
        /// </summary>
        public void Update(float dt)
        {
            if (!_graph.IsValid() || !_now.IsValid()) return;
            if (_coming < 0)
            {
                var take = _takes[_playing];
                var time = (float)_now.GetTime();
                // Clip time is compared with `to` in clip seconds, so the fade ends right at `to`.
                bool oneShotEnding = !take.clip.isLooping && time >= take.to - Fade;
                // A looping take that is the only take never hands over.
                bool lookingAfterYourself = take.clip.isLooping && _takes.Length > 1 && time >= _leaveAfter;
                if (!oneShotEnding && !lookingAfterYourself) return;
                // Without the current one, so the same take does not follow itself.
                _coming = _takes.Length > 1 ? (_playing + 1 + _random.Next(_takes.Length - 1)) % _takes.Length : _playing;
                // The incoming one-shot take starts at its `from`; a looping one starts at a
                // random point.
                _next = Begin(_coming, StartOf(_takes[_coming], false));
                _graph.Connect(_next, 0, _mixer, 1);
                _blend = 0f;
            }
            // Example: at dt 0.1 each frame adds about 0.083, so the fade takes 12 frames.
            _blend = Mathf.Min(1f, _blend + dt / Fade);
            // Easing makes the weight change slowly at both ends of the fade.
            float t = Mathf.SmoothStep(0f, 1f, _blend);
            _mixer.SetInputWeight(0, 1f - t);
            _mixer.SetInputWeight(1, t);
            if (_blend < 1f) return;
            // The incoming playable must move from input 1 to input 0, so both inputs are cleared
            // first.
            _graph.Disconnect(_mixer, 0);
            _graph.Disconnect(_mixer, 1);
            // The outgoing playable is destroyed here, so each fade leaves only one clip playable
            // in the graph.
            _now.Destroy();
            _now = _next;
            _playing = _coming;
            _coming = -1;
            _graph.Connect(_now, 0, _mixer, 0);
            _mixer.SetInputWeight(0, 1f);
            _mixer.SetInputWeight(1, 0f);
        }

        /// <summary>
        /// Afterwards IsValid is false, and Update and Evaluate do nothing.
        /// </summary>
        public void Destroy()
        {
            if (_graph.IsValid()) _graph.Destroy();
        }

        /// <summary>
        /// Returns an unconnected playable; the caller chooses the mixer input. Also sets
        /// `_leaveAfter` 18 to 40 clip seconds after `at`.
        /// </summary>
        AnimationClipPlayable Begin(int index, float at)
        {
            var playable = AnimationClipPlayable.Create(_graph, _takes[index].clip);
            playable.SetTime(at);
            playable.SetSpeed(_speed);
            _leaveAfter = at + 18f + (float)_random.NextDouble() * 22f;
            return playable;
        }

        /// <summary>
        /// A looping clip may start anywhere in its full length, ignoring `from` and `to`. A
        /// one-shot take starts at `from`, or, on the first take, up to half its Length minus Fade
        /// later. Example: Length 10 allows up to 3.8 seconds in; Length 2 allows none.
        /// </summary>
        float StartOf(GolferWardrobe.Take take, bool first)
        {
            if (take.clip.isLooping) return (float)_random.NextDouble() * take.clip.length;
            return take.from + (first
                ? (float)_random.NextDouble() * Mathf.Max(0, 0.5f * take.Length - Fade)
                : 0f);
        }
    }

    /// How the golfers in *this room* dress and look tonight.
    public static class GalleryOutfits
    {
        /// <summary>
        /// Repeated entries weight the draw: if both are offered, a polo comes up two times in
        /// three.
        /// </summary>
        static readonly string[] MaleTops = { "polo", "polo", "tee" };
        static readonly string[] FemaleTops = { "polo", "tee", "tank", "tennis-dress" };
        static readonly string[] MaleBottoms = { "trousers", "trousers", "shorts" };
        static readonly string[] FemaleBottoms = { "shorts", "shorts", "skirt" };
        /// <summary>
        /// With all offered, five caps, one visor and four bare heads in ten.
        /// </summary>
        static readonly string[] MaleHats = { "cap", "cap", "cap", "cap", "cap", "visor", "none", "none", "none", "none" };
        static readonly string[] FemaleHats = { "visor", "visor", "none", "none", "none" };
        static readonly string[] MaleHair = { "short", "short", "buzz", "side-part", "messy-part", "pompadour", "none" };
        /// <summary>
        /// Used for women wearing any hat other than "none", not only a visor.
        /// </summary>
        static readonly string[] HairUnderAVisor = { "ponytail", "ponytail", "bun", "slicked", "long" };
        static readonly string[] FemaleHair = { "ponytail", "ponytail", "bun", "slicked", "long",
            "long-swept", "curved-bob", "short", "side-part" };
        static readonly string[] Beards = { "trimmed", "full", "goatee", "circle", "mustache", "small-mustache" };
        /// Weighted: "all hair colours equally" is not what anybody looks like.
        static readonly string[] HairColours = { "BLACK", "BLACK", "DARK BROWN", "DARK BROWN", "DARK BROWN",
            "BROWN", "BROWN", "BROWN", "CHESTNUT", "CHESTNUT", "LIGHT BROWN", "LIGHT BROWN",
            "BLOND", "BLOND", "GRAY", "GRAY", "WHITE", "AUBURN", "RED" };
        static readonly string[] FemaleHairColours = { "BLACK", "BLACK", "DARK BROWN", "DARK BROWN", "DARK BROWN",
            "BROWN", "BROWN", "BROWN", "CHESTNUT", "CHESTNUT", "LIGHT BROWN", "LIGHT BROWN", "BLOND", "BLOND",
            "AUBURN", "RED" };
        /// <summary>
        /// A skin colour whose grayscale falls below this uses the dark hair palettes.
        /// </summary>
        const float DarkSkin = 0.45f;
        /// Most male players in here are clean-shaven.
        const double CleanShaven = 0.55;
        static readonly string[] DarkHairColours = { "BLACK", "BLACK", "BLACK", "DARK BROWN",
            "DARK BROWN", "BROWN", "GRAY", "WHITE" };
        static readonly string[] FemaleDarkHairColours = { "BLACK", "BLACK", "BLACK", "DARK BROWN",
            "DARK BROWN", "BROWN" };
        static readonly string[] TopColours = { "WHITE", "WHITE", "WHITE", "NAVY", "NAVY", "SKY BLUE", "SKY BLUE",
            "GRAY", "BLACK", "GREEN", "RED", "PINK", "BURGUNDY", "ROYAL BLUE", "TEAL" };
        static readonly string[] BottomColours = { "KHAKI", "KHAKI", "KHAKI", "NAVY", "GRAY", "GRAY", "CHARCOAL", "WHITE", "BLACK" };
        static readonly string[] ShoeColours = { "WHITE", "WHITE", "WHITE", "GRAY", "BLACK", "NAVY", "KHAKI" };
        static readonly string[] HatColours = { "WHITE", "WHITE", "NAVY", "NAVY", "BLACK", "KHAKI", "GRAY", "RED" };

        /// <summary>
        /// Each listed feature gets a random offset in Shape, whatever value it started from.
        /// </summary>
        static readonly string[] FaceFeatures = { "headWidth", "foreheadSize", "cheekSize", "cheekPosition",
            "lowCheekPronounced", "jawsSize", "mandibleSize", "chinSize", "chinPronounced", "noseSize",
            "noseWidth", "noseCurve", "nosePronounced", "noseInclination", "lipsSize", "mouthSize",
            "eyeSize", "eyeSpacing", "eyeRotation", "earsSize", "BrowPosition" };

        /// <summary>
        /// With any null argument the outfit is left untouched. Every pick falls back to the value
        /// already in the outfit when nothing in its list is offered. The hat is chosen before the
        /// hair, and the skin is read before the hair colour, because those later choices depend on
        /// them.
        /// </summary>
        public static void Dress(GolferWardrobe wardrobe, LannoRex.Core.GolferOutfit outfit, System.Random random)
        {
            if (wardrobe == null || outfit == null || random == null) return;
            wardrobe.Shuffle(outfit, random);
            // Any body other than "female" uses the male lists.
            bool female = outfit.body == "female";
            outfit.top = OneOf(wardrobe.tops, female ? FemaleTops : MaleTops, female, random, outfit.top);
            outfit.bottom = OneOf(wardrobe.bottoms, female ? FemaleBottoms : MaleBottoms, female, random, outfit.bottom);
            outfit.hat = OneOf(wardrobe.hats, female ? FemaleHats : MaleHats, female, random, outfit.hat);
            // A visor leaves nowhere for a crop or a comb-over to be.
            bool under = outfit.hat != "none";
            var hair = female ? FemaleHair : MaleHair;
            outfit.hair = OneOf(wardrobe.hair, female && under ? HairUnderAVisor : hair, female, random, outfit.hair);
            // Women always get "none"; a man has a 45% chance to draw from the Beards the wardrobe
            // offers to men.
            outfit.facialHair = female || random.NextDouble() < CleanShaven ? "none"
                : OneOf(wardrobe.facialHair, Beards, false, random, outfit.facialHair);
            // A skin string that does not parse counts as not dark.
            bool dark = ColorUtility.TryParseHtmlString(outfit.skin, out var skin) && skin.grayscale < DarkSkin;
            var hairColours = dark ? (female ? FemaleDarkHairColours : DarkHairColours)
                : (female ? FemaleHairColours : HairColours);
            outfit.hairColor = Colour(wardrobe.hairColours, hairColours, random, outfit.hairColor);
            outfit.topColor = Colour(wardrobe.garmentColours, TopColours, random, outfit.topColor);
            outfit.bottomColor = Colour(wardrobe.garmentColours, BottomColours, random, outfit.bottomColor);
            outfit.shoesColor = Colour(wardrobe.garmentColours, ShoeColours, random, outfit.shoesColor);
            outfit.hatColor = Colour(wardrobe.garmentColours, HatColours, random, outfit.hatColor);
        }

        /// <summary>
        /// About sums two uniform draws, so values gather at `middle` and stay within `reach` of
        /// it. Example: About(0.52, 0.14) lies between 0.38 and 0.66.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, float> Shape(bool female, System.Random random)
        {
            float About(float middle, float reach) => middle + reach * (float)(random.NextDouble() + random.NextDouble() - 1);
            var shape = new System.Collections.Generic.Dictionary<string, float>();
            float upper = About(0.52f, 0.14f);
            float muscle = About(0.5f, 0.1f);
            shape["height"] = About(female ? 0.47f : 0.52f, 0.07f);
            shape["upperWeight"] = upper;
            // Lower weight follows upper weight to within 0.04.
            shape["lowerWeight"] = upper + About(0f, 0.04f);
            // Belly never drops below 0.42, however slim the upper body.
            shape["belly"] = Mathf.Max(0.42f, upper + About(0.02f, 0.06f));
            // Scaled deviation from 0.5: an upper weight of 0.62 gives a waist of 0.572.
            shape["waist"] = 0.5f + 0.6f * (upper - 0.5f);
            shape["gluteusSize"] = 0.5f + 0.6f * (upper - 0.5f);
            shape["legsSize"] = 0.5f + 0.5f * (upper - 0.5f);
            // Arms thicken with both weight and muscle.
            shape["armWidth"] = 0.5f + 0.5f * (upper - 0.5f) + 0.4f * (muscle - 0.5f);
            shape["forearmWidth"] = 0.5f + 0.4f * (upper - 0.5f) + 0.4f * (muscle - 0.5f);
            shape["neckThickness"] = 0.5f + 0.5f * (upper - 0.5f);
            shape["upperMuscle"] = muscle;
            shape["lowerMuscle"] = muscle;
            if (female) shape["breastSize"] = About(0.46f, 0.08f);
            // Face values from FaceOf come first; features not in FaceFeatures keep them
            // unchanged.
            foreach (var feature in GolferWardrobe.FaceOf(female)) shape[feature.Key] = feature.Value;
            foreach (var feature in FaceFeatures)
            {
                // A feature FaceOf did not give starts at 0.5 before its offset of up to 0.09.
                shape[feature] = (shape.TryGetValue(feature, out float given) ? given : 0.5f) + About(0f, 0.09f);
            }
            return shape;
        }

        /// <summary>
        /// Keeps every wanted id, duplicates included, that exists in `items` and is offered to
        /// this sex, then draws one uniformly.
        /// </summary>
        static string OneOf(GolferWardrobe.Item[] items, string[] wanted, bool female,
            System.Random random, string fallback)
        {
            var offered = new System.Collections.Generic.List<string>();
            foreach (string id in wanted)
            {
                var item = Find(items, id);
                if (item != null && item.IsOfferedTo(female)) offered.Add(id);
            }
            return offered.Count > 0 ? offered[random.Next(offered.Count)] : fallback;
        }

        /// <summary>
        /// First non-null item with the id; a null array gives null.
        /// </summary>
        static GolferWardrobe.Item Find(GolferWardrobe.Item[] items, string id)
        {
            if (items == null) return null;
            foreach (var item in items) if (item != null && item.id == id) return item;
            return null;
        }

        /// <summary>
        /// For each name, takes the first swatch with that name and a colour that passes IsColour.
        /// It returns the colour value trimmed and upper-cased, not the name. Duplicate names
        /// weight the draw, and a null swatch array gives the fallback.
        /// </summary>
        static string Colour(GolferWardrobe.Swatch[] swatches, string[] names, System.Random random, string fallback)
        {
            var offered = new System.Collections.Generic.List<string>();
            foreach (string name in names)
            {
                if (swatches == null) break;
                foreach (var swatch in swatches)
                    if (swatch != null && swatch.name == name && LannoRex.Core.GolferOutfit.IsColour(swatch.colour))
                    {
                        offered.Add(swatch.colour.Trim().ToUpperInvariant());
                        break;
                    }
            }
            return offered.Count > 0 ? offered[random.Next(offered.Count)] : fallback;
        }
    }

    /// Where one person's arms sit while they are listening.
    public sealed class GalleryPosture
    {
        /// <summary>
        /// Shares add up to 100 and are relative weights for Pick.
        /// </summary>
        public static readonly Stance[] Stances =
        {
            new Stance { name = "at the sides", left = new Arm(0, 0, 0, 0), right = new Arm(0, 0, 0, 0), share = 22 },
            // Palms open towards the front.
            new Stance { name = "hands in front", left = new Arm(9, 3, 64, 41, 14), right = new Arm(9, 3, 68, 45, 14), share = 30 },
            new Stance { name = "hands behind", left = new Arm(-20, 6, 100, 58), right = new Arm(-20, 6, 104, 62), share = 22 },
            // Hand on the hip, the other one still at the side or almost.
            new Stance { name = "hand on hip", left = new Arm(-6, 30, 88, 84, 20), right = new Arm(2, 2, 8, 8), share = 13 },
            new Stance { name = "other hand on hip", left = new Arm(2, 2, 8, 8), right = new Arm(-6, 30, 88, 84, 20), share = 13 },
        };
        /// <summary>
        /// Arm pose at the peak of a clap; its turn swings by up to ClapSwing degrees while
        /// clapping.
        /// </summary>
        public static Arm Clapping = new Arm(38, 6, 62, 96);
        public static float ClapSwing = 9f;

        /// Angles in degrees from the arm hanging down.
        public struct Arm
        {
            public float forward;
            public float outward;
            public float turn;
            public float elbow;
            /// Where the hand is turned.
            public float wrist;

            public Arm(float forward, float outward, float turn, float elbow, float wrist = 0f)
            {
                this.forward = forward;
                this.outward = outward;
                this.turn = turn;
                this.elbow = elbow;
                this.wrist = wrist;
            }

            /// No angle at all: the arm hangs by its own weight.
            public bool Hangs => forward == 0 && outward == 0 && turn == 0 && elbow == 0 && wrist == 0;

            /// <summary>
            /// Interpolates the angles one by one, not the resulting rotations.
            /// </summary>
            public static Arm Between(Arm a, Arm b, float t) => new Arm(
                Mathf.Lerp(a.forward, b.forward, t), Mathf.Lerp(a.outward, b.outward, t),
                Mathf.Lerp(a.turn, b.turn, t), Mathf.Lerp(a.elbow, b.elbow, t),
                Mathf.Lerp(a.wrist, b.wrist, t));
        }

        public sealed class Stance
        {
            public string name;
            public Arm left;
            public Arm right;
            public int share;
        }

        /// <summary>
        /// `hanging` is the bone's rotation at construction, `idle` the last pose the animation
        /// gave it, and `laid` what Apply itself left.
        /// </summary>
        struct Limb
        {
            public Transform bone;
            public Quaternion hanging;
            public Quaternion idle;
            public Quaternion laid;
        }

        readonly Transform _root;
        readonly Limb[] _limbs;
        readonly float _clapsPerSecond;
        readonly float _clapPhase;
        float _clap;
        /// <summary>
        /// Both at -1, no time falls inside the window, so nobody claps until Applaud is called.
        /// </summary>
        float _clapFrom = -1f;
        float _clapTo = -1f;

        public static Stance AtTheSides => Stances[0];
        public Stance Held { get; }

        /// <summary>
        /// Arguments are evaluated left to right, so Pick draws from `random` before the clap rate
        /// (2.9 to 3.8 per second) and phase (0 to 2π).
        /// </summary>
        public GalleryPosture(Animator body, System.Random random, Stance held = null)
            : this(body.transform, Arms(body), held ?? Pick(random),
                 2.9f + (float)random.NextDouble() * 0.9f, (float)random.NextDouble() * 6.28f)
        {
        }

        /// The arms as upper arm, lower arm and hand, left side then right.
        public GalleryPosture(Transform root, Transform[] arms, Stance held,
            float clapsPerSecond = 3.2f, float clapPhase = 0f)
        {
            _root = root;
            _limbs = new Limb[6];
            for (int i = 0; i < _limbs.Length; i++)
            {
                var bone = arms != null && i < arms.Length ? arms[i] : null;
                var at = bone != null ? bone.localRotation : Quaternion.identity;
                _limbs[i] = new Limb { bone = bone, hanging = at, idle = at };
            }
            Held = held ?? Stances[0];
            _clapsPerSecond = clapsPerSecond;
            _clapPhase = clapPhase;
        }

        static Transform[] Arms(Animator body) => new[]
        {
            body.GetBoneTransform(HumanBodyBones.LeftUpperArm),
            body.GetBoneTransform(HumanBodyBones.LeftLowerArm),
            body.GetBoneTransform(HumanBodyBones.LeftHand),
            body.GetBoneTransform(HumanBodyBones.RightUpperArm),
            body.GetBoneTransform(HumanBodyBones.RightLowerArm),
            body.GetBoneTransform(HumanBodyBones.RightHand),
        };

        /// <summary>
        /// Walks the cumulative shares. Example: a draw of 40 passes "at the sides" (22) and lands
        /// in "hands in front", since 18 &lt; 30. If every share is zero, the first stance is
        /// returned.
        /// </summary>
        public static Stance Pick(System.Random random)
        {
            int total = 0;
            foreach (var stance in Stances) total += stance.share;
            int pick = random.Next(Mathf.Max(1, total));
            foreach (var stance in Stances)
            {
                if (pick < stance.share) return stance;
                pick -= stance.share;
            }
            return Stances[0];
        }

        /// <summary>
        /// Stays true while the clap fades out after the window ends.
        /// </summary>
        public bool IsClapping => _clap > 0f;

        /// `after` seconds from now, for `seconds`.
        public void Applaud(float after, float seconds)
        {
            _clapFrom = Time.time + after;
            _clapTo = _clapFrom + seconds;
        }

        public void Apply(float dt)
        {
            // Whatever the animation did to an arm since this last ran is its idle pose.
            for (int i = 0; i < _limbs.Length; i++)
            {
                // Any missing bone ends Apply here, leaving every arm as the animation posed it.
                if (_limbs[i].bone == null) return;
                // Exact comparison: if the bone still holds what Apply laid, the animation did not
                // touch it, and the previous idle pose stays.
                if (!Same(_limbs[i].bone.localRotation, _limbs[i].laid)) _limbs[i].idle = _limbs[i].bone.localRotation;
            }
            bool clapping = Time.time >= _clapFrom && Time.time < _clapTo;
            // The clap weight moves fully in or out over 0.4 seconds.
            _clap = Mathf.MoveTowards(_clap, clapping ? 1f : 0f, dt / 0.4f);
            float blend = Mathf.SmoothStep(0f, 1f, _clap);
            var clap = Clapping;
            // The cosine term runs from -1 to 0, pulling the turn back by up to ClapSwing degrees
            // once per clap. `clap` is a copy, so the static pose is unchanged.
            if (blend > 0f) clap.turn += ClapSwing * (Mathf.Cos(Time.time * _clapsPerSecond * 6.2832f + _clapPhase) - 1f) * 0.5f;
            var frame = Frame();
            // The side factor mirrors outward and turn for the right arm.
            Hold(0, Held.left, clap, blend, 1f, frame);
            Hold(3, Held.right, clap, blend, -1f, frame);
            // Recorded so that the next Apply can tell whether the animation has written over
            // these rotations.
            for (int i = 0; i < _limbs.Length; i++) _limbs[i].laid = _limbs[i].bone.localRotation;
        }

        /// <summary>
        /// Faces perpendicular to the horizontal left-to-right shoulder line, falling back to the
        /// root when the shoulders coincide horizontally.
        /// </summary>
        Quaternion Frame()
        {
            var across = Vector3.ProjectOnPlane(_limbs[3].bone.position - _limbs[0].bone.position, Vector3.up);
            return across.sqrMagnitude < 1e-6f ? _root.rotation
                : Quaternion.LookRotation(Vector3.Cross(across.normalized, Vector3.up), Vector3.up);
        }

        /// <summary>
        /// `first` is 0 for the left arm and 3 for the right; the arm's three bones follow it.
        /// </summary>
        void Hold(int first, Arm stance, Arm clap, float clapping, float side, Quaternion frame)
        {
            // An arm that hangs by its own weight is not turned towards
            // anything, so nothing of this is needed while there is no
            // clap.
            float strength = stance.Hangs ? clapping : 1f;
            // A hanging stance with no clap simply restores the animated pose.
            if (strength <= 0f)
            {
                for (int i = first; i < first + 3; i++) _limbs[i].bone.localRotation = _limbs[i].idle;
                return;
            }
            var arm = clapping > 0f ? Arm.Between(stance, clap, clapping) : stance;
            // The shoulder rotation is built in body axes: outward about forward, then forward
            // about right, then turn about up.
            var shoulder = Quaternion.AngleAxis(-side * arm.outward, Vector3.forward)
                * Quaternion.AngleAxis(-arm.forward, Vector3.right)
                * Quaternion.AngleAxis(side * arm.turn, Vector3.up);
            // Conjugating by the shoulder bends the elbow about the already swung right axis; the
            // wrist does the same with the whole lower-arm rotation.
            var elbow = shoulder * Quaternion.AngleAxis(-arm.elbow, Vector3.right)
                * Quaternion.Inverse(shoulder);
            var lower = elbow * shoulder;
            var wrist = lower * Quaternion.AngleAxis(-arm.wrist, Vector3.right)
                * Quaternion.Inverse(lower);
            // Starting again from hanging each frame keeps the angles absolute instead of adding
            // up across frames.
            for (int i = first; i < first + 3; i++) _limbs[i].bone.localRotation = _limbs[i].hanging;
            // Parent before child, since each Turn works on world rotations that the children
            // inherit.
            Turn(_limbs[first].bone, shoulder, frame);
            Turn(_limbs[first + 1].bone, elbow, frame);
            Turn(_limbs[first + 2].bone, wrist, frame);
            if (strength >= 1f) return;
            // A partial strength blends from the animated pose toward the stance.
            for (int i = first; i < first + 3; i++)
                _limbs[i].bone.localRotation = Quaternion.Slerp(_limbs[i].idle, _limbs[i].bone.localRotation, strength);
        }

        /// About the body's own frame rather than about the world.
        static void Turn(Transform bone, Quaternion inFrame, Quaternion frame)
            => bone.rotation = frame * inFrame * Quaternion.Inverse(frame) * bone.rotation;

        /// <summary>
        /// Exact component equality, where Unity's quaternion == would accept nearly equal
        /// rotations.
        /// </summary>
        static bool Same(Quaternion a, Quaternion b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
    }
}
