/*
 * Holds the castle's layout as one fixed, read-only list of pieces, each built by one of two local
 * helpers into a BlastPiece. A piece's position in the list is its index, and every supports list
 * names only earlier indices, so the list reads from the ground up within each structure. Pieces
 * with no supports, such as the bomb at index 12 and the target at index 20, stand on the ground.
 */
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// BOMBARD CASTLE — the block blast's layout.
    /// 
    /// Every piece rests on the pieces it names by index, so the castle is built bottom up, and every
    /// character on it is a target.
    /// </summary>
    public static class BlastCastle
    {
        public const string Name = "BOMBARD CASTLE";

        /// <summary>The layout's saved record name.</summary>
        public const string RecordKey = "BlockBlastClearV4";

        /// <summary>
        /// Every piece's box lies inside this half width: the widest reach is the left tower's
        /// plank at -11 with width 4.4, out to -13.2, and on the right the pyramid's block at 13.6
        /// with width 1.5, out to 14.35.
        /// </summary>
        public const float HalfWidth = 15.5f;

        /// <summary>
        /// The tallest point is the captain at index 29, centre 10.2 plus half of 1.6, so 11.0,
        /// below this height.
        /// </summary>
        public const float Height = 12f;

        /// <summary>
        /// The order here is load-bearing: supports refer to indices, so inserting or removing a
        /// piece shifts every later index and breaks the supports and index ranges that follow.
        /// Targets made through Piece rather than Character get the Raider tier, so indices 7, 11,
        /// 20 and 34 score 500 each, while the bruisers and the captain score 1,000 and 2,000.
        /// </summary>
        public static readonly IReadOnlyList<BlastPiece> Pieces = System.Array.AsReadOnly(new[]
        {
            // The far-left tower, 0..7.
            Piece(BlastMaterial.Stone, -12.4, 1.2, 1, 1.1, 2.4, 1.8),
            Piece(BlastMaterial.Stone, -9.6, 1.2, 1, 1.1, 2.4, 1.8),
            Piece(BlastMaterial.Wood, -11, 2.65, 1, 4.4, 0.5, 2.2, 0, 1),
            Piece(BlastMaterial.Bomb, -11, 3.7, 1, 1.6, 1.6, 1.6, 2),
            Piece(BlastMaterial.Glass, -12.4, 4.25, 1, 0.7, 2.7, 1.8, 2),
            Piece(BlastMaterial.Glass, -9.6, 4.25, 1, 0.7, 2.7, 1.8, 2),
            Piece(BlastMaterial.Stone, -11, 5.9, 1, 4, 0.6, 2.2, 4, 5),
            Piece(BlastMaterial.Target, -11, 7, 1, 1.6, 1.6, 1.6, 6),

            // The left tower, 8..16.
            Piece(BlastMaterial.Wood, -6.8, 1.6, -1, 0.6, 3.2, 1.6),
            Piece(BlastMaterial.Wood, -4.2, 1.6, -1, 0.6, 3.2, 1.6),
            Piece(BlastMaterial.Wood, -5.5, 3.5, -1, 4, 0.6, 2, 8, 9),
            Piece(BlastMaterial.Target, -5.5, 4.6, -1, 1.6, 1.6, 1.6, 10),
            Piece(BlastMaterial.Bomb, -5.5, 0.8, -1, 1.6, 1.6, 1.6),
            Piece(BlastMaterial.Glass, -6.8, 4.9, -1, 0.6, 2.2, 1.6, 10),
            Piece(BlastMaterial.Glass, -4.2, 4.9, -1, 0.6, 2.2, 1.6, 10),
            Piece(BlastMaterial.Wood, -5.5, 6.3, -1, 4, 0.6, 2, 13, 14),
            Character(BlastCharacterTier.Bruiser, -5.5, 7.4, -1, 15),

            // The centre keep, 17..29, with the captain on top.
            Piece(BlastMaterial.Stone, -1.4, 1.5, 2, 1.3, 3, 2),
            Piece(BlastMaterial.Stone, 1.4, 1.5, 2, 1.3, 3, 2),
            Piece(BlastMaterial.Wood, 0, 3.35, 2, 4.6, 0.7, 2.4, 17, 18),
            Piece(BlastMaterial.Target, 0, 0.8, 2, 1.6, 1.6, 1.6),
            Piece(BlastMaterial.Bomb, 0, 4.5, 2, 1.6, 1.6, 1.6, 19),
            Piece(BlastMaterial.Glass, -1.5, 5.05, 2, 0.7, 2.7, 2, 19),
            Piece(BlastMaterial.Glass, 1.5, 5.05, 2, 0.7, 2.7, 2, 19),
            Piece(BlastMaterial.Wood, 0, 6.7, 2, 4.6, 0.6, 2.4, 22, 23),
            Character(BlastCharacterTier.Bruiser, 0, 7.8, 2, 24),
            Piece(BlastMaterial.Stone, -1.5, 7.9, 2, 1.1, 1.8, 2, 24),
            Piece(BlastMaterial.Stone, 1.5, 7.9, 2, 1.1, 1.8, 2, 24),
            Piece(BlastMaterial.Stone, 0, 9.1, 2, 4.5, 0.6, 2.4, 26, 27),
            Character(BlastCharacterTier.Captain, 0, 10.2, 2, 28),

            // The right tower, 30..37.
            Piece(BlastMaterial.Wood, 4.5, 1.2, -0.5, 0.6, 2.4, 1.8),
            Piece(BlastMaterial.Wood, 8, 1.2, -0.5, 0.6, 2.4, 1.8),
            Piece(BlastMaterial.Wood, 6.25, 2.7, -0.5, 5, 0.6, 2, 30, 31),
            Piece(BlastMaterial.Bomb, 4.8, 3.8, -0.5, 1.6, 1.6, 1.6, 32),
            Piece(BlastMaterial.Target, 7.7, 3.8, -0.5, 1.6, 1.6, 1.6, 32),
            Piece(BlastMaterial.Glass, 6.3, 4.1, -0.5, 0.8, 2.2, 1.8, 32),
            Piece(BlastMaterial.Wood, 6.3, 5.5, -0.5, 3.6, 0.6, 2, 35),
            Character(BlastCharacterTier.Bruiser, 6.3, 6.6, -0.5, 36),

            // The far-right pyramid, 38..44.
            Piece(BlastMaterial.Stone, 10.4, 0.8, 2.5, 1.5, 1.6, 1.8),
            Piece(BlastMaterial.Stone, 12, 0.8, 2.5, 1.5, 1.6, 1.8),
            Piece(BlastMaterial.Stone, 13.6, 0.8, 2.5, 1.5, 1.6, 1.8),
            Piece(BlastMaterial.Glass, 11.2, 2.4, 2.5, 1.5, 1.6, 1.8, 38, 39),
            Piece(BlastMaterial.Glass, 12.8, 2.4, 2.5, 1.5, 1.6, 1.8, 39, 40),
            Piece(BlastMaterial.Bomb, 12, 4, 2.5, 1.6, 1.6, 1.6, 41, 42),
            Character(BlastCharacterTier.Bruiser, 12, 5.6, 2.5, 43),
        });

        /// <summary>
        /// Sizes are given as full width, height and depth; the BlastPiece constructor halves them
        /// into HalfSize. No tier is passed, so the piece takes Raider.
        /// </summary>
        private static BlastPiece Piece(BlastMaterial material, double x, double y, double z,
                                        double w, double h, double d, params int[] supports) =>
            new BlastPiece(material, x, y, z, w, h, d, supports);

        /// <summary>
        /// A character is always a 1.6 cube of Target material; the tier goes through
        /// BlastCharacters.Known, so any value other than Bruiser or Captain becomes Raider.
        /// </summary>
        private static BlastPiece Character(BlastCharacterTier tier, double x, double y, double z, params int[] supports) =>
            new BlastPiece(BlastMaterial.Target, x, y, z, 1.6, 1.6, 1.6, tier, supports);
    }
}
