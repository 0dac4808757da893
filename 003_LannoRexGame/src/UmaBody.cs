/*
 * Drives a UMA character through reflection, so the golfer can be built with no compile-time
 * reference to UMA. Installed looks up the avatar type and its members once and keeps them in
 * static fields. Create clones the wardrobe's avatar and wraps it in an UmaBody, whose Dress
 * pauses building, sets race, shape DNA, slots and shared colours, then resumes building. The
 * avatar's built events run HandleBuilt, which freezes physics, paints skin and hair materials and
 * counts the build, while TryRecolor reuses a finished build when only colours change.
 * UmaClothingCoverage copies hide masks onto baked slots on each recipe update, and UmaFace pins a
 * few expression-player fields at a rest pose every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The golfer's body, built by UMA on the wardrobe's avatar. The wardrobe's
    /// picks go through that avatar's own calls -- ChangeRace, SetSlot,
    /// SetColor, predefinedDNA -- found by reflection, so the game still runs
    /// when UMA is not installed.
    /// </summary>
    public sealed class UmaBody : IDisposable
    {
        private const string LogCategory = "Golfer";
        private const string AvatarTypeName = "UMA.CharacterSystem.DynamicCharacterAvatar";
        private const string GeneratorTypeName = "UMA.UMAGeneratorBase";
        /// <summary>
        /// Every member lookup below uses public instance binding, so private or static members of
        /// the avatar are never found.
        /// </summary>
        private const BindingFlags Public = BindingFlags.Public | BindingFlags.Instance;

        /// <summary>
        /// Set on the first read of Installed and never reset, so the reflection lookup runs once
        /// per domain, and a failed lookup is not retried.
        /// </summary>
        private static bool s_looked;
        private static Type s_avatarType;
        private static MethodInfo s_changeRace;
        private static MethodInfo s_clearSlots;
        private static MethodInfo s_setSlot;
        private static MethodInfo s_setColor;
        private static MethodInfo s_updateColors;
        private static PropertyInfo s_buildEnabled;
        private static FieldInfo s_startGuard;
        private static FieldInfo s_shape;
        private static FieldInfo s_keepShape;
        private static MethodInfo s_shapeAdd;
        private static MethodInfo s_shapeClear;
        private static FieldInfo s_recipeUpdated;
        private static MethodInfo s_getShape;
        private const string IrisColour = "Eyes";
        private const string EyeWhiteColour = "Sclera";

        private readonly GolferWardrobe _wardrobe;
        private readonly Component _avatar;
        private readonly UmaClothingCoverage _clothingCoverage;
        /// <summary>
        /// One delegate is shared by every entry in _builtEvents; it is built from the first
        /// event's handler type, and Dispose unhooks it from the same events.
        /// </summary>
        private readonly Delegate _onBuilt;
        private readonly EventInfo[] _builtEvents;
        private readonly Delegate _onRecipe;
        /// <summary>
        /// The clamped shape values from the last Dress; HandleRecipe writes them back after each
        /// recipe update, and an empty map turns that write-back off.
        /// </summary>
        private readonly Dictionary<string, float> _shape = new Dictionary<string, float>();
        private string _race;
        /// <summary>
        /// Set by Dress and TryRecolor; Matches and TryRecolor compare incoming outfits against it.
        /// </summary>
        private GolferOutfit _lastOutfit;
        /// <summary>
        /// _hasSkin and _hasHair record whether the wardrobe resolved a tone, and gate every later
        /// use of the matching colour fields.
        /// </summary>
        private bool _hasSkin;
        private bool _hasHair;
        private Color _skin, _skinUnder;
        private Color _hair, _hairRoot, _hairTip;

        /// <summary>
        /// Private because Create is the only path in, and Create has already checked Installed, so
        /// s_avatarType is set here.
        /// </summary>
        private UmaBody(GolferWardrobe wardrobe, Component avatar)
        {
            _wardrobe = wardrobe;
            _avatar = avatar;
            _clothingCoverage = new UmaClothingCoverage(avatar);
            // HandleBuilt is private, so it is found with non-public binding and bound to this
            // instance below.
            var handler = typeof(UmaBody).GetMethod("HandleBuilt", BindingFlags.NonPublic | BindingFlags.Instance);
            _builtEvents = new[]
            {
                s_avatarType.GetEvent("OnCharacterCreated", Public),
                s_avatarType.GetEvent("OnCharacterUpdated", Public),
            }.Where(e => e != null).ToArray();
            if (_builtEvents.Length > 0)
            {
                // Whichever of the two events exist get the same handler, so both a first creation
                // and a later update end in HandleBuilt.
                _onBuilt = Delegate.CreateDelegate(_builtEvents[0].EventHandlerType, this, handler);
                foreach (var ev in _builtEvents) ev.AddEventHandler(_avatar, _onBuilt);
            }

            // May be null when UMA has no recipe event of the expected shape; the body then keeps
            // UMA's own shape.
            _onRecipe = ListenForRecipes();
        }

        // Listens to the avatar's RecipeUpdated event so the chosen shape is
        // written back onto the DNA after every recipe update.
        private Delegate ListenForRecipes()
        {
            try
            {
                // Both lookups are optional in Installed, so a missing field or GetDNA silently
                // skips the listener.
                if (s_recipeUpdated == null || s_getShape == null) return null;
                var recipes = s_recipeUpdated.GetValue(_avatar);
                if (recipes == null)
                {
                    // An unset event field is filled with a new instance and stored back, so the
                    // listener lands on the object the avatar actually raises.
                    recipes = Activator.CreateInstance(s_recipeUpdated.FieldType);
                    s_recipeUpdated.SetValue(_avatar, recipes);
                }

                Type eventType = s_recipeUpdated.FieldType;
                // Walks up from the field's type to the UnityEvent<T> base, whose T gives the
                // argument type the UnityAction listener must match.
                while (eventType != null && !(eventType.IsGenericType && eventType.GetGenericTypeDefinition() == typeof(UnityEngine.Events.UnityEvent<>)))
                    eventType = eventType.BaseType;
                if (eventType == null) return null;
                Type actionType = typeof(UnityEngine.Events.UnityAction<>).MakeGenericType(
                    eventType.GetGenericArguments()[0]);
                MethodInfo shape = typeof(UmaBody).GetMethod("HandleRecipe",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                Delegate listener = Delegate.CreateDelegate(actionType, this, shape);
                // AddListener is looked up with the exact action type, so an overload with another
                // signature is not picked.
                eventType.GetMethod("AddListener", new[] { actionType }).Invoke(recipes, new[] { listener });
                return listener;
            }
            catch (Exception e)
            {
                // Any reflection failure above ends up here; the body still builds, only without
                // the shape write-back.
                GolfLog.Warn(LogCategory, "UMA's recipe event could not be followed (" + e.Message + "); bodies keep UMA's own shape.");
                return null;
            }
        }

        /// <summary>
        /// Reports whether a usable UMA avatar type is loaded, doing the one-time lookup on first
        /// read.
        /// </summary>
        public static bool Installed
        {
            get
            {
                if (!s_looked)
                {
                    s_looked = true;
                    s_avatarType = FindType(AvatarTypeName);
                    if (s_avatarType != null)
                    {
                        s_changeRace = s_avatarType.GetMethod("ChangeRace", Public, null, new[] { typeof(string), typeof(bool) }, null);
                        s_clearSlots = s_avatarType.GetMethod("ClearSlots", Public, null, Type.EmptyTypes, null);
                        s_setSlot = s_avatarType.GetMethod("SetSlot", Public, null, new[] { typeof(string), typeof(string) }, null);
                        s_setColor = s_avatarType.GetMethod("SetColor", Public, null,
                            new[] { typeof(string), typeof(Color), typeof(Color), typeof(float), typeof(bool) }, null);
                        s_updateColors = s_avatarType.GetMethod("UpdateColors", Public, null, new[] { typeof(bool) }, null);
                        s_buildEnabled = s_avatarType.GetProperty("BuildCharacterEnabled", Public);
                        s_startGuard = s_avatarType.GetField("StartGuard", Public);
                        s_shape = s_avatarType.GetField("predefinedDNA", Public);
                        s_keepShape = s_avatarType.GetField("keepPredefinedDNA", Public);
                        // The null-conditional leaves AddDNA and Clear null when predefinedDNA is
                        // absent; Shape checks all three before using them.
                        s_shapeAdd = s_shape?.FieldType.GetMethod("AddDNA", Public, null, new[] { typeof(string), typeof(float) }, null);
                        s_shapeClear = s_shape?.FieldType.GetMethod("Clear", Public, null, Type.EmptyTypes, null);
                        s_recipeUpdated = s_avatarType.GetField("RecipeUpdated", Public);
                        // GetDNA is picked by name and a single parameter, since its parameter
                        // type is not known here.
                        s_getShape = s_avatarType.GetMethods(Public).FirstOrDefault(
                            m => m.Name == "GetDNA" && m.GetParameters().Length == 1);
                        // Only these five calls are required; the remaining lookups may be null,
                        // and each use of them checks first.
                        if (s_changeRace == null || s_clearSlots == null || s_setSlot == null
                            || s_setColor == null || s_buildEnabled == null)
                        {
                            GolfLog.Warn(LogCategory, "UMA is installed but not as this game knows it (a call is missing); the golfer is left out.");
                            // Clearing the type makes Installed return false from now on, so
                            // Create refuses every body.
                            s_avatarType = null;
                        }
                    }
                }
                return s_avatarType != null;
            }
        }

        public int Builds { get; private set; }
        public bool Building { get; private set; }
        /// <summary>
        /// With no StartGuard field on the avatar, any live avatar counts as started; otherwise the
        /// field's bool value decides.
        /// </summary>
        public bool Started => _avatar != null && (s_startGuard == null || (bool)s_startGuard.GetValue(_avatar));
        public bool IsFemale { get; private set; }
        public GameObject Root => _avatar != null ? _avatar.gameObject : null;
        public Animator Animator => _avatar != null ? _avatar.GetComponent<Animator>() : null;

        public static UmaBody Create(GolferWardrobe wardrobe, Transform parent)
        {
            // Returns null rather than throwing, so callers treat a missing UMA or unusable
            // wardrobe as no body.
            if (!Installed || wardrobe == null || !wardrobe.IsUsable) return null;
            EnsureGenerator(wardrobe);
            // The wardrobe's avatar is cloned under the parent without keeping world position; the
            // clone, not the asset, is what gets dressed.
            var body = UnityEngine.Object.Instantiate(wardrobe.avatar, parent, false);
            // Renamed because Unity's Instantiate appends a clone suffix to the name.
            body.name = "Golfer Body";
            Component avatar = body.GetComponent(s_avatarType);
            if (avatar == null)
            {
                GolfLog.Warn(LogCategory, "The wardrobe's avatar is not a UMA DynamicCharacterAvatar; the golfer is left out.");
                UnityEngine.Object.Destroy(body);
                return null;
            }
            return new UmaBody(wardrobe, avatar);
        }

        /// <summary>
        /// Rebuilds the whole look from an outfit: building is paused while race, shape, slots and
        /// colours are set, then resumed once, so the avatar builds with every change at once.
        /// </summary>
        public void Dress(GolferOutfit outfit, IReadOnlyDictionary<string, float> shape = null)
        {
            if (_avatar == null || outfit == null) return;
            _lastOutfit = outfit.Clone();
            // Building stays off until the end of the method, so the slot and colour calls below
            // do not each start a build.
            s_buildEnabled.SetValue(_avatar, false);

            IsFemale = outfit.body == "female";
            string race = IsFemale ? _wardrobe.femaleRace : _wardrobe.maleRace;
            // ChangeRace runs only when the race actually differs, so re-dressing the same body
            // type keeps the current race.
            if (race != _race)
            {
                s_changeRace.Invoke(_avatar, new object[] { race, false });
                _race = race;
            }

            // The family face is laid down first and the caller's shape goes on top; for a gene in
            // both, the caller's value wins.
            Shape(GolferWardrobe.FaceOf(IsFemale), shape);

            // Slots are cleared before the base set is written, so pieces from a previous outfit
            // do not carry over.
            s_clearSlots.Invoke(_avatar, null);
            string[] baked = IsFemale ? _wardrobe.femaleBase : _wardrobe.maleBase;
            foreach (string entry in baked)
            {
                // Base entries are "slot=recipe" strings: for "Feet=BareFeet", cut is 4, giving
                // slot "Feet" and recipe "BareFeet". Null entries, entries without '=', and
                // entries starting with '=' are skipped.
                int cut = entry != null ? entry.IndexOf('=') : -1;
                if (cut > 0) s_setSlot.Invoke(_avatar, new object[] { entry.Substring(0, cut), entry.Substring(cut + 1) });
            }
            Wear(_wardrobe.tops, outfit.top, outfit.topColor);
            Wear(_wardrobe.bottoms, outfit.bottom, outfit.bottomColor);
            Wear(_wardrobe.shoes, outfit.shoes, outfit.shoesColor);
            Wear(_wardrobe.hair, outfit.hair, null);
            // Facial hair is worn only on a male body; a female body never gets that slot.
            if (!IsFemale) Wear(_wardrobe.facialHair, outfit.facialHair, null);

            _hasSkin = GolferWardrobe.SkinTone(_wardrobe.skinTones, outfit.skin, out _skin, out _skinUnder);
            _hasHair = GolferWardrobe.HairTone(_wardrobe.hairColours, outfit.hairColor, out _hair, out _hairRoot, out _hairTip);
            // Hair, highlight and brow colours are set only when the wardrobe resolved a hair
            // tone; otherwise those channels keep their earlier values.
            if (_hasHair)
            {
                Colour(_wardrobe.hairColour, _hair);
                Colour(_wardrobe.hairHighlightColour, _hairTip);
                Colour(_wardrobe.browColour, Brows(_hair));
            }
            ColourEyes();

            // Building is raised before the build is switched back on; HandleBuilt clears it
            // whenever that build reports back.
            Building = true;
            s_buildEnabled.SetValue(_avatar, true);
        }

        /// <summary>
        /// Compares the outfits' KeyWithoutHat values; false when either outfit is null.
        /// </summary>
        public bool Matches(GolferOutfit outfit)
        {
            return _lastOutfit != null && outfit != null && _lastOutfit.KeyWithoutHat == outfit.KeyWithoutHat;
        }

        /// <summary>
        /// Applies an outfit that differs from the current one only in colours
        /// without a full rebuild. Returns false when the body is still
        /// building, has not built yet, the geometry differs, or a colour
        /// change is needed but not allowed; the caller then dresses it anew.
        /// </summary>
        public bool TryRecolor(GolferOutfit outfit, bool allowTextureUpdate = true)
        {
            if (outfit == null || _lastOutfit == null) return false;
            // A recolour needs a finished, started build with identical geometry; any other case
            // returns false, so the caller dresses the body anew.
            if (Building || Builds == 0 || !Started || outfit.GeometryKey != _lastOutfit.GeometryKey) return false;
            // Only these four colours need UMA's texture update; the skin tone is painted straight
            // into the materials further down and is not part of this test.
            bool changed = outfit.hairColor != _lastOutfit.hairColor
                || outfit.topColor != _lastOutfit.topColor
                || outfit.bottomColor != _lastOutfit.bottomColor
                || outfit.shoesColor != _lastOutfit.shoesColor;
            // When a texture update is needed but not allowed, or UpdateColors is missing, nothing
            // is changed and false is returned.
            if (changed && (!allowTextureUpdate || s_updateColors == null)) return false;
            // Tones are resolved before the change branch, so a skin-only change still reaches
            // ShadeSkinAndHair.
            _hasSkin = GolferWardrobe.SkinTone(_wardrobe.skinTones, outfit.skin, out _skin, out _skinUnder);
            _hasHair = GolferWardrobe.HairTone(_wardrobe.hairColours, outfit.hairColor, out _hair, out _hairRoot, out _hairTip);
            if (changed)
            {
                Tint(_wardrobe.tops, outfit.top, outfit.topColor);
                Tint(_wardrobe.bottoms, outfit.bottom, outfit.bottomColor);
                Tint(_wardrobe.shoes, outfit.shoes, outfit.shoesColor);
                if (_hasHair)
                {
                    Colour(_wardrobe.hairColour, _hair);
                    Colour(_wardrobe.hairHighlightColour, _hairTip);
                    Colour(_wardrobe.browColour, Brows(_hair));
                }
                ColourEyes();
                // UpdateColors is expected to end in a built event, and HandleBuilt then lowers
                // Building again.
                Building = true;
                s_updateColors.Invoke(_avatar, new object[] { true });
            }
            _lastOutfit = outfit.Clone();
            // Runs on both paths, so materials show the new skin and hair tones at once, ahead of
            // any rebuild.
            ShadeSkinAndHair();
            return true;
        }

        /// <summary>
        /// Recolours one worn item without changing its slot; an unknown item, an untinted item or
        /// a colour that does not parse leaves it untouched.
        /// </summary>
        private void Tint(GolferWardrobe.Item[] items, string id, string hex)
        {
            GolferWardrobe.Item item = GolferWardrobe.Pick(items, id, IsFemale);
            if (item != null && item.IsTinted && TryParse(hex, out Color colour)) Colour(item.tint, item.Tinted(colour, IsFemale));
        }

        /// <summary>
        /// The coverage listener is removed and the built events are unhooked before the avatar's
        /// GameObject is destroyed.
        /// </summary>
        public void Dispose()
        {
            _clothingCoverage.Dispose();
            _shape.Clear();
            if (_avatar != null && _onBuilt != null)
                foreach (var ev in _builtEvents) ev.RemoveEventHandler(_avatar, _onBuilt);
            if (_avatar != null) UnityEngine.Object.Destroy(_avatar.gameObject);
        }

        /// <summary>
        /// Slot value and tint come from the picked item's recipe for the current body; an item
        /// with id "none" or no slot wears nothing.
        /// </summary>
        private void Wear(GolferWardrobe.Item[] items, string id, string colour)
        {
            GolferWardrobe.Item item = GolferWardrobe.Pick(items, id, IsFemale);
            if (item == null || item.id == "none" || string.IsNullOrEmpty(item.slot)) return;
            s_setSlot.Invoke(_avatar, new object[] { item.slot, item.RecipeFor(IsFemale) });
            if (item.IsTinted && TryParse(colour, out Color c)) Colour(item.tint, item.Tinted(c, IsFemale));
        }

        private Color Brows(Color hair)
        {
            Color brows = GolferWardrobe.FacialTone(hair);
            // Brows take the hair's facial tone at full alpha on a male body and 0.62 alpha on a
            // female one.
            return new Color(brows.r, brows.g, brows.b, IsFemale ? 0.62f : 1f);
        }

        /// <summary>
        /// <paramref name="first"/> lays down the family face before
        /// <paramref name="second"/> adds the golfer's own values; each value
        /// is clamped to 0..1 and written into the avatar's predefined DNA.
        /// </summary>
        private void Shape(IEnumerable<KeyValuePair<string, float>> first, IEnumerable<KeyValuePair<string, float>> second)
        {
            // The map is rebuilt on each call, so a gene left out of both sets is dropped from the
            // write-back.
            _shape.Clear();
            foreach (var set in new[] { first, second })
            {
                if (set == null) continue;
                // Values are clamped before storing: a golfer value of 1.4 for a gene is kept as
                // 1, and -0.2 as 0.
                foreach (var gene in set) _shape[gene.Key] = Mathf.Clamp01(gene.Value);
            }

            // The local map is filled even when UMA lacks these members, so HandleRecipe can still
            // apply it if GetDNA exists.
            if (s_shape == null || s_shapeAdd == null || s_shapeClear == null) return;
            object dna = s_shape.GetValue(_avatar);
            if (dna == null)
            {
                dna = Activator.CreateInstance(s_shape.FieldType);
                s_shape.SetValue(_avatar, dna);
            }
            // The avatar's DNA list is cleared before refilling, so it holds exactly the genes in
            // _shape.
            s_shapeClear.Invoke(dna, null);
            foreach (var gene in _shape) s_shapeAdd.Invoke(dna, new object[] { gene.Key, gene.Value });
            // Asks the avatar to keep the predefined DNA; the field is optional and skipped when
            // absent.
            s_keepShape?.SetValue(_avatar, true);
        }

        /// <summary>
        /// Runs after each recipe update and writes the stored shape onto the matching DNA
        /// modifiers; genes the avatar has no DNA for are skipped.
        /// </summary>
        private void HandleRecipe(object umaData)
        {
            // An empty map means either no shape was set or an earlier write failed, and both skip
            // the work.
            if (_avatar == null || _shape.Count == 0 || s_getShape == null) return;
            try
            {
                // GetDNA is called with one null argument; a result that is not a non-empty
                // IDictionary leaves the shape alone.
                if (!(s_getShape.Invoke(_avatar, new object[1]) is IDictionary dna) || dna.Count == 0) return;
                foreach (var gene in _shape)
                {
                    if (!dna.Contains(gene.Key)) continue;
                    object modifier = dna[gene.Key];
                    // A modifier with no Set(float) method is passed over without error.
                    modifier.GetType().GetMethod("Set", new[] { typeof(float) })?.Invoke(modifier, new object[] { gene.Value });
                }
            }
            catch (Exception e)
            {
                GolfLog.Warn(LogCategory, "The body's shape could not be set (" + (e.InnerException ?? e).Message + "); it keeps UMA's own.");
                // Clearing the map stops retries on later recipe updates until the next Dress
                // fills it again.
                _shape.Clear();
            }
        }

        /// <summary>
        /// Eyes take the avatar's shared colour channels; the iris follows the
        /// hair tone, or a default brown when there is none.
        /// </summary>
        private void ColourEyes()
        {
            Colour(IrisColour, GolferWardrobe.EyeTone(_hasHair ? _hair : new Color(0.23f, 0.16f, 0.10f)));
            Colour(EyeWhiteColour, GolferWardrobe.EyeWhite);
        }

        /// <summary>
        /// Writes one shared colour channel through SetColor with a default second colour and 0 for
        /// the float; an empty channel name is skipped.
        /// </summary>
        private void Colour(string sharedColour, Color colour)
        {
            if (string.IsNullOrEmpty(sharedColour)) return;
            s_setColor.Invoke(_avatar, new object[] { sharedColour, colour, default(Color), 0f, false });
        }

        /// <summary>
        /// Parses a "#rrggbb"-style string into an opaque colour; on failure it returns false and
        /// leaves colour white.
        /// </summary>
        public static bool TryParse(string hex, out Color colour)
        {
            colour = Color.white;
            if (!GolferOutfit.IsColour(hex)) return false;
            // Trims the string and drops its first character, then reads the rest as hex,
            // culture-independently.
            int value = int.Parse(hex.Trim().Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // For "#FF8000", value is 0xFF8000, giving r = 255/255 = 1, g = 128/255 ≈ 0.502, b =
            // 0, alpha 1.
            colour = new Color(((value >> 16) & 0xff) / 255f, ((value >> 8) & 0xff) / 255f, (value & 0xff) / 255f, 1f);
            return true;
        }

        // Each finished build clears Building and counts one more build.
        private void HandleBuilt(object umaData)
        {
            // Physics is frozen and materials painted on every build, since a rebuild can bring
            // fresh components and materials.
            KeepStill();
            ShadeSkinAndHair();
            UmaGolferLook.Apply(Root);
            Building = false;
            Builds++;
        }

        /// <summary>
        /// Makes the avatar's rigidbodies kinematic, gravity-free and fully
        /// frozen, and turns off its colliders, so the figure stays where it
        /// is placed.
        /// </summary>
        public void KeepStill()
        {
            if (_avatar == null) return;
            foreach (var body in _avatar.GetComponents<Rigidbody>())
            {
                // Rigidbody values are written only when one of them differs, so a body that is
                // already frozen is left alone.
                if (!body.isKinematic || body.useGravity || body.constraints != RigidbodyConstraints.FreezeAll)
                {
                    body.isKinematic = true;
                    body.useGravity = false;
                    body.constraints = RigidbodyConstraints.FreezeAll;
                }
            }
            foreach (var collider in _avatar.GetComponents<Collider>())
            {
                if (collider.enabled) collider.enabled = false;
            }
        }

        /// <summary>
        /// Writes the skin and hair colours straight into the built materials:
        /// skin shaders take base and subsurface colours, hair materials take
        /// base, root and tip colours, with a low smoothness under URP Lit.
        /// </summary>
        private void ShadeSkinAndHair()
        {
            // Nothing to paint when neither tone resolved.
            if (_avatar == null || (!_hasSkin && !_hasHair)) return;
            // Inactive renderers are included, and the shared materials are what get written.
            foreach (var renderer in _avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null) continue;
                    string shader = material.shader != null ? material.shader.name : string.Empty;
                    // A material whose shader matches SkinShader is handled as skin only, and
                    // never also gets hair colours.
                    if (_hasSkin && shader.IndexOf("SkinShader", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Set(material, "_Base_Color", _skin);
                        Set(material, "_SubsurfaceColor", _skinUnder);
                    }
                    else if (_hasHair)
                    {
                        if (shader.IndexOf("HairShader", StringComparison.OrdinalIgnoreCase) >= 0
                            || material.name.StartsWith("UMA3_Hair", StringComparison.OrdinalIgnoreCase))
                        {
                            // Under URP Lit, hair takes the hair's facial tone as base and a
                            // smoothness of 0.05; other hair shaders take the hair tone itself.
                            bool lit = shader == "Universal Render Pipeline/Lit";
                            Set(material, "_BaseColor", lit ? GolferWardrobe.FacialTone(_hair) : _hair);
                            Set(material, "_RootColor", _hairRoot);
                            Set(material, "_Tip_Color", _hairTip);
                            if (lit && material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.05f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Properties a shader lacks are skipped, so one call fits every shader variant.
        /// </summary>
        private static void Set(Material material, string property, Color colour)
        {
            if (material.HasProperty(property)) material.SetColor(property, colour);
        }

        /// <summary>
        /// Instantiates the wardrobe's UMA generator when the scene has none.
        /// </summary>
        private static void EnsureGenerator(GolferWardrobe wardrobe)
        {
            // If the generator type is not loaded at all, the search is skipped and the wardrobe's
            // generator is still instantiated.
            Type generator = FindType(GeneratorTypeName);
            if (generator != null && UnityEngine.Object.FindFirstObjectByType(generator) != null) return;
            // The copy gets the source's name back, dropping the clone suffix Instantiate adds.
            var copy = UnityEngine.Object.Instantiate(wardrobe.generator);
            copy.name = wardrobe.generator.name;
        }

        /// <summary>
        /// Searches every loaded assembly and returns the first match by full name, or null when
        /// none has it.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type found = assembly.GetType(fullName, false);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>
    /// On each recipe update, copies the hide masks of an original slot onto its "_baked_" copy,
    /// when every mask fits the baked slot, and then asks the recipe to apply them.
    /// </summary>
    internal sealed class UmaClothingCoverage : IDisposable
    {
        private readonly object _recipeUpdated;
        private readonly Delegate _listener;
        private readonly MethodInfo _remove;

        /// <summary>
        /// Subscribes to the avatar's RecipeUpdated event; without that field, or without
        /// AddListener and RemoveListener, nothing is hooked and Dispose does nothing.
        /// </summary>
        public UmaClothingCoverage(Component avatar)
        {
            FieldInfo field = avatar.GetType().GetField("RecipeUpdated");
            if (field == null) return;
            _recipeUpdated = field.GetValue(avatar);
            if (_recipeUpdated == null)
            {
                _recipeUpdated = Activator.CreateInstance(field.FieldType);
                field.SetValue(avatar, _recipeUpdated);
            }
            var add = field.FieldType.GetMethod("AddListener");
            _remove = field.FieldType.GetMethod("RemoveListener");
            if (add == null || _remove == null) return;
            // The delegate type is read from AddListener's first parameter, so it matches whatever
            // argument type the event carries.
            _listener = Delegate.CreateDelegate(add.GetParameters()[0].ParameterType, this,
                typeof(UmaClothingCoverage).GetMethod("Apply", BindingFlags.NonPublic | BindingFlags.Instance));
            add.Invoke(_recipeUpdated, new object[] { _listener });
        }

        /// <summary>
        /// Every member is reached by name, and any missing piece ends the method without changing
        /// the recipe.
        /// </summary>
        private void Apply(object data)
        {
            object recipe = data.GetType().GetProperty("umaRecipe")?.GetValue(data);
            if (recipe == null) return;
            if (!(recipe.GetType().GetProperty("MeshHideDictionary")?.GetValue(recipe) is IDictionary meshHides)) return;
            if (!(recipe.GetType().GetField("slotDataList")?.GetValue(recipe) is Array slots)) return;
            foreach (object slot in slots)
            {
                if (slot == null) continue;
                string slotName = slot.GetType().GetProperty("slotName")?.GetValue(slot) as string;
                // For a slot named "Shirt_baked_01", marker is 5 and the original slot name is
                // "Shirt"; a slot without the marker is passed over.
                int marker = slotName?.IndexOf("_baked_", StringComparison.Ordinal) ?? -1;
                if (marker < 0 || meshHides.Contains(slotName)) continue;
                string replaced = slotName.Substring(0, marker);
                // An original slot with no mask list, or an empty one, gives the baked slot
                // nothing.
                if (!(meshHides[replaced] is IList masks) || masks.Count == 0) continue;
                object clothing = slot.GetType().GetField("asset")?.GetValue(slot);
                bool designed = true;
                foreach (object mask in masks)
                {
                    MethodInfo compatible = mask.GetType().GetMethod("IsCompatibleWithSlot");
                    // Each mask is asked whether it suits the baked slot's asset; a mask without
                    // IsCompatibleWithSlot counts as unsuitable.
                    if (compatible == null || !(bool)compatible.Invoke(mask, new[] { clothing, null }))
                    {
                        designed = false;
                        break;
                    }
                }
                // Only masks that all fit the baked slot carry over to it.
                if (designed) meshHides[slotName] = masks;
            }
            // Called even when no mask was copied.
            recipe.GetType().GetMethod("UpdateMeshHideMasks", Type.EmptyTypes)?.Invoke(recipe, null);
        }

        /// <summary>
        /// Removes only the listener this instance added.
        /// </summary>
        public void Dispose()
        {
            if (_listener != null) _remove.Invoke(_recipeUpdated, new object[] { _listener });
        }
    }

    /// <summary>
    /// Holds the golfer's eyelids, cheeks and brows at a relaxed rest pose on
    /// UMA's expression player. The player's type and fields are found by
    /// name; a field that is missing is simply skipped.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(100)]
    public sealed class UmaFace : MonoBehaviour
    {
        private const string PlayerTypeName = "UMAExpressionPlayer";

        /// <summary>
        /// Rest-pose targets written each frame; the two lid fields take Lids, the two squint
        /// fields take Squint.
        /// </summary>
        public const float Lids = -0.1f;
        public const float Squint = -0.1f;
        public const float BrowsDown = -0.03f;
        public const float BrowsIn = 0.03f;

        private Behaviour _player;
        private FieldInfo _leftLid;
        private FieldInfo _rightLid;
        private FieldInfo _leftSquint;
        private FieldInfo _rightSquint;
        private FieldInfo _midBrow;
        private FieldInfo _browsIn;

        /// <summary>
        /// Adds the component once to a body that carries an expression player.
        /// </summary>
        public static void On(GameObject body)
        {
            // A body that already has UmaFace, or that has no Behaviour whose type is named
            // UMAExpressionPlayer, gets nothing.
            if (body == null || body.GetComponent<UmaFace>() != null) return;
            foreach (var player in body.GetComponents<Behaviour>())
            {
                if (player == null || player.GetType().Name != PlayerTypeName) continue;
                body.AddComponent<UmaFace>();
                return;
            }
        }

        /// <summary>
        /// Finds the first expression player on this GameObject and caches its fields; without one,
        /// or without both lid fields, the component turns itself off.
        /// </summary>
        private void Awake()
        {
            foreach (var player in GetComponents<Behaviour>())
            {
                if (player == null || player.GetType().Name != PlayerTypeName) continue;
                Type type = player.GetType();
                _leftLid = type.GetField("leftEyeOpen_Close");
                _rightLid = type.GetField("rightEyeOpen_Close");
                _leftSquint = type.GetField("leftCheekPuff_Squint");
                _rightSquint = type.GetField("rightCheekPuff_Squint");
                _midBrow = type.GetField("midBrowUp_Down");
                _browsIn = type.GetField("browsIn");
                // Both lids are required; missing cheek or brow fields are allowed and skipped in
                // Rest.
                if (_leftLid == null || _rightLid == null) break;
                _player = player;
                break;
            }
            if (_player == null) enabled = false;
        }

        /// <summary>
        /// Execution order 100 puts this Update after components at the default order, re-applying
        /// the rest pose each frame while the player is active.
        /// </summary>
        private void Update()
        {
            if (_player == null || !_player.isActiveAndEnabled) return;
            Rest(_leftLid, Lids, true);
            Rest(_rightLid, Lids, true);
            Rest(_leftSquint, Squint, false);
            Rest(_rightSquint, Squint, false);
            Rest(_midBrow, BrowsDown, false);
            Rest(_browsIn, BrowsIn, false);
        }

        /// <summary>
        /// Writes the target only when the current value differs from it; a missing field is
        /// skipped.
        /// </summary>
        private void Rest(FieldInfo field, float value, bool lid)
        {
            if (field == null) return;
            var v = (float)field.GetValue(_player);
            // A lid value below -1 is left as it is.
            if (lid && v < -1f) return;
            // Mathf.Approximately avoids rewriting a value already at the target, such as -0.1
            // read back as -0.1.
            if (!Mathf.Approximately(v, value)) field.SetValue(_player, value);
        }
    }
}
