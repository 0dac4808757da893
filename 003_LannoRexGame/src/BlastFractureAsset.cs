using UnityEngine;

namespace LannoRex.Game
{
    // Precomputed fracture fragments and their offsets for one block style, loaded from Resources.
    public sealed class BlastFractureAsset:ScriptableObject
    {
        public const string ResourceFolder="LannoRex/BlockBlast/Fractures/";
        /// <summary>
        /// Positions[i] is the local offset of Fragments[i]. Both arrays must have the same length.
        /// </summary>
        public Mesh[] Fragments;public Vector3[] Positions;
    }
}
