/*
 * Builds a cartoon character from tinted spheres and boxes under a given parent and returns a
 * BlastCharacterLife component wired to its moving parts. The constructor creates eleven materials
 * once and adds each to the caller's owned list, while the remaining colors come from the shared
 * BlastCastleArt. Build picks body, belly and badge paints by tier: Captain and Bruiser have their
 * own, and every other tier falls back to the teal Raider set. It then lays out the body, mirrored
 * limbs and face, the tier's headgear and a points badge, collecting pupils, lids, brows, arms and
 * mouth for the component, and calls Bind only after those fields are assigned.
 */
namespace LannoRex.Game;

using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;

/// <summary>Built-character materials copied from Blast Castle, with archetype colors.</summary>
public sealed class BlastCharacterArt
{
    /// <summary>
    /// Shared palette that supplies Teal, Gold, Iron, Cream and Red, plus the Box builder used
    /// below.
    /// </summary>
    private readonly BlastCastleArt _art;
    private readonly Material _purple;
    private readonly Material _purpleLight;
    private readonly Material _scarlet;
    private readonly Material _scarletLight;
    private readonly Material _tealLight;
    private readonly Material _coat;
    private readonly Material _bronze;
    private readonly Material _silver;
    private readonly Material _steel;
    private readonly Material _blush;
    private readonly Material _mouth;

    /// <summary>
    /// Each Make call appends its material to owned, so the caller holds every material this
    /// instance creates; a second instance makes a separate set.
    /// </summary>
    public BlastCharacterArt(BlastCastleArt art, List<Object> owned)
    {
        _art = art;
        _purple = Make("Bruiser plum", new Color(0.49f, 0.25f, 0.76f), owned);
        _purpleLight = Make("Bruiser belly", new Color(0.72f, 0.53f, 0.93f), owned);
        _scarlet = Make("Captain scarlet", new Color(0.87f, 0.20f, 0.22f), owned);
        _scarletLight = Make("Captain belly", new Color(0.98f, 0.55f, 0.50f), owned);
        _tealLight = Make("Raider belly", new Color(0.45f, 0.88f, 0.74f), owned);
        _coat = Make("Captain navy coat", new Color(0.12f, 0.18f, 0.30f), owned);
        _bronze = Make("Raider copper badge", new Color(0.86f, 0.51f, 0.26f), owned);
        _silver = Make("Bruiser silver badge", new Color(0.72f, 0.83f, 0.91f), owned);
        _steel = Make("Bruiser helmet iron", new Color(0.47f, 0.54f, 0.60f), owned);
        _blush = Make("Creature cheeks", new Color(1f, 0.55f, 0.62f), owned);
        _mouth = Make("Creature mouth", new Color(0.32f, 0.07f, 0.10f), owned);
    }

    /// <summary>
    /// Any tier other than Captain or Bruiser, Raider included, gets the shared Teal rather than a
    /// material made here.
    /// </summary>
    public Material Body(BlastCharacterTier tier) => tier switch
    {
        BlastCharacterTier.Captain => _scarlet,
        BlastCharacterTier.Bruiser => _purple,
        _ => _art.Teal,
    };

    /// <summary>
    /// Mirrors Body tier for tier, giving each body color its lighter belly shade.
    /// </summary>
    private Material Belly(BlastCharacterTier tier) => tier switch
    {
        BlastCharacterTier.Captain => _scarletLight,
        BlastCharacterTier.Bruiser => _purpleLight,
        _ => _tealLight,
    };

    /// <summary>
    /// A full Blast Castle character underneath a parent: egg body, cartoon
    /// face, sprung limbs and the reward-badge medallion that points hit off.
    /// </summary>
    public BlastCharacterLife Build(Transform parent, BlastCharacterTier tier)
    {
        // Every later branch and flag reads the tier that Known returns, not the argument as
        // passed.
        tier = BlastCharacters.Known(tier);
        bool bruiser = tier == BlastCharacterTier.Bruiser;
        bool captain = tier == BlastCharacterTier.Captain;
        // With worldPositionStays false the root keeps a zero local position, so the character
        // sits at the parent's origin and every offset below is relative to it.
        var root = new GameObject(BlastCharacters.Name(tier) + " character").transform;
        root.SetParent(parent, false);

        Material body = Body(tier);
        Material belly = Belly(tier);
        // Badge rim: gold for Captain, silver for Bruiser, bronze for any other tier.
        Material badge = captain ? _art.Gold : bruiser ? _silver : _bronze;
        // Shoulders and belly scale with this width; for example the Bruiser shoulder sits at 1.52
        // × 0.46 ≈ 0.70 from center, and other tiers at 1.42 × 0.46 ≈ 0.65.
        float width = bruiser ? 1.52f : 1.42f;
        // Empty transforms act as joints, so the life component can rotate, move or scale a whole
        // part while the meshes beneath keep their own offsets.
        Transform Pivot(Transform under, string name, Vector3 at)
        {
            var pivot = new GameObject(name).transform;
            pivot.SetParent(under, false);
            pivot.localPosition = at;
            return pivot;
        }
        Ball(root, "Character body", new Vector3(0f, -0.10f, 0f),
            new Vector3(width, 1.30f, 1.26f), body);
        Ball(root, "Belly", new Vector3(0f, -0.32f, -0.40f),
            new Vector3(width * 0.66f, 0.78f, 0.52f), belly);
        // The arms and brows arrays are filled by index inside the loop, while pupils and lids are
        // lists because the Captain's patched eye adds neither.
        Transform[] arms = new Transform[2];
        var pupils = new List<Transform>();
        var lids = new List<Transform>();
        var brows = new Transform[2];
        // The loop runs side = -1 (left, index 0) and then side = 1 (right, index 1).
        // BlastCharacterLife treats Arms[0] as side -1, so this order must hold.
        for (int side = -1; side <= 1; side += 2)
        {
            int index = side < 0 ? 0 : 1;
            Ball(root, "Foot", new Vector3(side * 0.36f, -0.72f, -0.10f),
                new Vector3(0.46f, 0.20f, 0.52f), captain ? _coat : body);
            var shoulder = Pivot(root, side < 0 ? "Arm left" : "Arm right",
                new Vector3(side * width * 0.46f, -0.10f, -0.06f));
            Ball(shoulder, "Hand", new Vector3(side * 0.04f, -0.16f, 0f),
                new Vector3(0.27f, 0.38f, 0.29f), body);
            // This ±12° tilt becomes the arm's rest rotation when Bind snapshots it, and animated
            // swings are applied on top of it.
            shoulder.localRotation = Quaternion.Euler(0f, 0f, side * 12f);
            arms[index] = shoulder;
            Ball(root, "Cheek", new Vector3(side * 0.47f, -0.13f, -0.50f),
                new Vector3(0.20f, 0.13f, 0.07f), _blush);

            Vector3 eyeAt = new Vector3(side * 0.27f, 0.15f, -0.52f);
            // The Captain's left eye is a patch with no pupil or lid, so that character ends up
            // with one pupil and one lid instead of two.
            if (captain && side < 0)
            {
                Ball(root, "Captain eye patch", eyeAt + new Vector3(0f, 0f, -0.03f),
                    new Vector3(0.42f, 0.40f, 0.20f), _art.Iron);
                Box(root, "Eye patch strap", new Vector3(-0.30f, 0.30f, -0.47f),
                    new Vector3(0.62f, 0.065f, 0.06f), _art.Iron)
                    .localRotation = Quaternion.Euler(0f, 0f, -24f);
            }
            else
            {
                var eye = Pivot(root, "Eye", eyeAt);
                Ball(eye, "Eye white", Vector3.zero, new Vector3(0.42f, 0.46f, 0.22f), _art.Cream);
                // The pupil is offset by -side × 0.02, nudging each pupil slightly toward the
                // face's center line.
                var pupil = Pivot(eye, "Pupil", new Vector3(-side * 0.02f, -0.02f, -0.09f));
                Ball(pupil, "Pupil dot", Vector3.zero, new Vector3(0.19f, 0.23f, 0.10f), _art.Iron);
                Ball(pupil, "Eye shine", new Vector3(-0.045f, 0.06f, -0.05f), Vector3.one * 0.06f, _art.Cream);
                pupils.Add(pupil);
                // The pivot sits at the eye's top edge and the lid ball hangs 0.24 below it, so
                // scaling the pivot's y closes the lid from the top. Here 0.2 matches OpenLid and
                // 1 covers the eye.
                var lid = Pivot(eye, "Eyelid", new Vector3(0f, 0.24f, -0.01f));
                Ball(lid, "Lid", new Vector3(0f, -0.24f, 0f), new Vector3(0.47f, 0.5f, 0.26f), body);
                lid.localScale = new Vector3(1f, 0.2f, 1f);
                lids.Add(lid);
            }
            // The brow gets its own pivot because the life component shifts the pivot's local
            // position up when startled or laughing.
            var brow = Pivot(root, "Eyebrow", new Vector3(side * 0.28f, bruiser ? 0.41f : 0.43f, -0.60f));
            Box(brow, "Angry eyebrow", Vector3.zero,
                new Vector3(bruiser ? 0.48f : 0.42f, bruiser ? 0.13f : 0.10f, 0.12f),
                captain ? _coat : _art.Iron).localRotation = Quaternion.Euler(0f, 0f, side * 17f);
            brows[index] = brow;
        }
        Ball(root, "Nose", new Vector3(0f, -0.06f, -0.66f), new Vector3(0.26f, 0.18f, 0.16f), belly);
        // Grin, teeth and the Captain's mustache are parented to this pivot, so all of them
        // stretch together when the mouth scale changes.
        var mouth = Pivot(root, "Mouth", new Vector3(0f, -0.31f, -0.69f));
        Ball(mouth, "Grin", Vector3.zero, new Vector3(0.50f, 0.15f, 0.10f), _mouth);
        for (int side = -1; side <= 1; side += 2)
            Box(mouth, bruiser ? "Tusk" : "Tooth", new Vector3(side * 0.12f, 0.03f, -0.05f),
                new Vector3(0.10f, bruiser ? 0.20f : 0.09f, 0.06f), _art.Cream);
        // The Raider look applies to any tier that is neither Bruiser nor Captain, matching the
        // fallback in Body and Belly.
        if (!bruiser && !captain)
        {
            // Raider: a bandana, its red knot jutting off one side.
            Box(root, "Raider bandana", new Vector3(0f, 0.47f, 0f),
                new Vector3(1.22f, 0.18f, 1.02f), _art.Red);
            Ball(root, "Bandana top", new Vector3(0f, 0.50f, 0.04f),
                new Vector3(1.06f, 0.36f, 0.94f), _art.Red);
            Ball(root, "Bandana knot", new Vector3(0.62f, 0.42f, 0.12f), Vector3.one * 0.24f, _art.Red);
            // Two tails step down, back and more tilted per index: tail 0 sits at y 0.26 with a
            // 22° roll, and tail 1 at y 0.20 with 14° pitch and a 36° roll.
            for (int tail = 0; tail < 2; tail++)
                Box(root, "Bandana tail", new Vector3(0.70f, 0.26f - tail * 0.06f, 0.20f + tail * 0.10f),
                    new Vector3(0.13f, 0.34f, 0.10f), _art.Red)
                    .localRotation = Quaternion.Euler(tail * 14f, 0f, 22f + tail * 14f);
            Ball(root, "Gold earring", new Vector3(-0.72f, -0.02f, 0f),
                new Vector3(0.10f, 0.17f, 0.10f), _art.Gold);
        }
        if (bruiser)
        {
            // Helmet: a smooth iron dome, armored horns and rivets, shoulder
            // plates — an armored berserker under the purple body.
            Ball(root, "Helmet dome", new Vector3(0f, 0.56f, 0.02f),
                new Vector3(1.24f, 0.70f, 1.20f), _steel);
            Box(root, "Helmet rim", new Vector3(0f, 0.50f, 0f),
                new Vector3(1.38f, 0.12f, 1.32f), _silver);
            // Nose guard.
            Box(root, "Nose guard", new Vector3(0f, 0.30f, -0.66f),
                new Vector3(0.11f, 0.32f, 0.07f), _silver);
            // The loop mirrors horns, rivets and shoulder plates. The pivot is rolled by side ×
            // -38°, which splays the two horns away from each other.
            for (int side = -1; side <= 1; side += 2)
            {
                // Sleek pale horn — one swept mass, rooted in the helmet.
                var horn = Pivot(root, "Horn", new Vector3(side * 0.50f, 0.68f, 0.02f));
                horn.localRotation = Quaternion.Euler(0f, 0f, side * -38f);
                Ball(horn, "Horn root", Vector3.zero, new Vector3(0.26f, 0.30f, 0.26f), _art.Cream);
                Ball(horn, "Horn tip", new Vector3(0f, 0.24f, 0f), new Vector3(0.14f, 0.30f, 0.15f), _art.Cream);
                Ball(root, "Helmet rivet", new Vector3(side * 0.42f, 0.50f, -0.62f),
                    Vector3.one * 0.10f, _art.Iron);
                Box(root, "Shoulder armor", new Vector3(side * 0.66f, -0.08f, 0.03f),
                    new Vector3(0.30f, 0.30f, 0.58f), _coat);
                Ball(root, "Armor rivet", new Vector3(side * 0.69f, -0.08f, -0.27f),
                    Vector3.one * 0.12f, _silver);
            }
        }
        // The Captain's dark pieces and mustache use _coat and Iron, and the mustache parts hang
        // off the mouth pivot so they ride the laugh animation.
        if (captain)
        {
            // Quartermaster outfit: navy frock with gold lapels, gold
            // epaulettes, and a tricorn hat — signature cream crest up front,
            // brim wings curling off each side.
            Box(root, "Captain coat", new Vector3(0f, -0.42f, 0.08f),
                new Vector3(1.30f, 0.46f, 0.90f), _coat);
            for (int side = -1; side <= 1; side += 2)
            {
                Box(root, "Gold lapel", new Vector3(side * 0.34f, -0.34f, -0.40f),
                    new Vector3(0.12f, 0.38f, 0.06f), _art.Gold)
                    .localRotation = Quaternion.Euler(0f, 0f, side * -22f);
                Ball(root, "Epaulette", new Vector3(side * 0.64f, -0.04f, 0f),
                    new Vector3(0.32f, 0.12f, 0.34f), _art.Gold);
                // Pompous waxed mustache, curling up at the tips.
                Ball(mouth, "Mustache", new Vector3(side * 0.17f, 0.10f, -0.04f),
                    new Vector3(0.30f, 0.09f, 0.09f), _art.Iron)
                    .localRotation = Quaternion.Euler(0f, 0f, side * -16f);
                Ball(mouth, "Mustache curl", new Vector3(side * 0.33f, 0.15f, -0.04f),
                    new Vector3(0.09f, 0.09f, 0.08f), _art.Iron);
                // Dark crown meets swept dark wings, gold piping between.
                Ball(root, "Tricorn wing", new Vector3(side * 0.40f, 0.50f, 0.02f),
                    new Vector3(0.84f, 0.31f, 0.80f), _coat)
                    .localRotation = Quaternion.Euler(0f, 0f, side * 18f);
                Box(root, "Hat gold piping", new Vector3(side * 0.40f, 0.58f, -0.36f),
                    new Vector3(0.72f, 0.065f, 0.055f), _art.Gold)
                    .localRotation = Quaternion.Euler(0f, 0f, side * 18f);
            }
            Ball(root, "Tricorn crown", new Vector3(0f, 0.58f, 0.07f),
                new Vector3(0.8f, 0.5f, 0.78f), _coat);
            Ball(root, "Hat crest", new Vector3(0f, 0.62f, -0.35f),
                new Vector3(0.24f, 0.24f, 0.05f), _art.Cream);
            for (int side = -1; side <= 1; side += 2)
                Ball(root, "Crest mark", new Vector3(side * 0.05f, 0.64f, -0.38f),
                    new Vector3(0.05f, 0.06f, 0.03f), _art.Iron);
        }
        // Rim, plate and label are stacked at z -0.64, -0.71 and -0.74, each slightly further
        // toward -z, so the face side shows the label in front of the plate in front of the rim.
        Box(root, "Reward badge rim", new Vector3(0f, -0.58f, -0.64f), new Vector3(1.27f, 0.42f, 0.12f), badge);
        Box(root, "Reward badge", new Vector3(0f, -0.58f, -0.71f), new Vector3(1.15f, 0.36f, 0.04f), _art.Iron);
        BlastCastleArt.Label(root, BlastCharacters.Points(tier).ToString(), new Vector3(0f, -0.58f, -0.74f),
            0.32f, Color.white);
        // AddComponent runs Awake before the part fields below are set, so Bind must come last for
        // the rest positions, rotations and mouth scale to be captured from the real parts.
        var life = root.gameObject.AddComponent<BlastCharacterLife>();
        life.Pupils = pupils.ToArray();
        life.Lids = lids.ToArray();
        life.Brows = brows;
        life.Arms = arms;
        life.Mouth = mouth;
        life.Bind();
        return life;
    }

    /// <summary>
    /// The shader is looked up by name on every call. The color goes into its _BaseColor property,
    /// and the material joins owned before being returned.
    /// </summary>
    private static Material Make(string name, Color color, List<Object> owned)
    {
        var material = new Material(Shader.Find("LannoRex/BlastBlock")) { name = name };
        material.SetColor("_BaseColor", color);
        owned.Add(material);
        return material;
    }

    /// <summary>A round Blast Castle puffball.</summary>
    internal static Transform Ball(Transform under, string name, Vector3 at, Vector3 size, Material paint) =>
        BlastCastleArt.Ball(under, name, at, size, paint);

    /// <summary>
    /// Unlike the static Ball, Box is an instance call that goes through the shared _art.
    /// </summary>
    private Transform Box(Transform under, string name, Vector3 at, Vector3 size, Material paint) =>
        _art.Box(under, name, at, size, paint);
}
