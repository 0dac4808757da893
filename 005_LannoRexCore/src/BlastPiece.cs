using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// One piece of a BLAST castle: its material, its box, what it rests on and, for a character, its tier.
    /// </summary>
    public sealed class BlastPiece
    {
        public BlastMaterial Material { get; }
        public Vec3 Center { get; }
        public Vec3 HalfSize { get; }

        /// <summary>What it rests on, by index — nothing, or pieces already placed, so a castle is built bottom up.</summary>
        public IReadOnlyList<int> Supports { get; }

        public BlastCharacterTier CharacterTier { get; }

        /// <summary>The direction it falls in; none for a piece that does not topple.</summary>
        public Vec3 Topple { get; internal set; }

        /// <summary>
        /// Toppling is only across the ground plane; a purely vertical Topple is not a domino.
        /// </summary>
        public bool IsDomino => Topple.X != 0 || Topple.Z != 0;

        /// <summary>
        /// Characters score by tier, bombs 250, and every other material 100.
        /// </summary>
        public int Value => Material == BlastMaterial.Target ? BlastCharacters.Points(CharacterTier)
                          : Material == BlastMaterial.Bomb ? 250
                          : 100;

        public BlastPiece(BlastMaterial material, double x, double y, double z,
                          double width, double height, double depth, params int[] supports)
            : this(material, x, y, z, width, height, depth, BlastCharacterTier.Raider, supports)
        {
        }

        public BlastPiece(BlastMaterial material, double x, double y, double z,
                          double width, double height, double depth, BlastCharacterTier tier, params int[] supports)
        {
            Material = material;
            Center = new Vec3(x, y, z);
            // Width, height and depth are full sizes; only the half sizes are stored.
            HalfSize = new Vec3(width, height, depth) * 0.5;
            // Unknown tiers become Raider here, so CharacterTier is always a known tier.
            CharacterTier = BlastCharacters.Known(tier);
            Supports = Array.AsReadOnly(supports);
        }
    }
}
