using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>Everything RuntimeHoleBuilder hands back, parents it owns, and assets it ruthlessly owns.</summary>
    public sealed class BuiltHole
    {
        public GameObject Root;
        public Terrain Terrain;
        public CourseTerrain Course;
        public IHoleLayout Layout;
        public Transform Flagstick;
        public Vector3 Tee;
        public Vector3 TeeAimPoint;
        public Vector3 Pin;
        public GameObject TeeFurniture;
        public EventDressing.Placement Event;
        public EventDressingView EventView;
        public EventDressing.Site EventSign;

        private readonly List<Object> _owned = new List<Object>();

        /// <summary>
        /// Assets handed over here are destroyed with the hole in Dispose; a null is ignored.
        /// </summary>
        internal void Own(Object asset)
        {
            if (asset != null) _owned.Add(asset);
        }

        /// <summary>Full unload: tear down the hierarchy, then ruthlessly destroy every asset this build owns since it was not shared.</summary>
        public void Dispose()
        {
            // The hierarchy is destroyed first; owned assets such as meshes and materials are not
            // children, so they are released on their own.
            if (Root != null) Release(Root);
            foreach (var asset in _owned)
                if (asset != null) Release(asset);
            _owned.Clear();
        }

        /// <summary>
        /// Object.Destroy takes effect at the end of the frame, so released objects still compare
        /// as non-null until then.
        /// </summary>
        internal static void Release(Object asset) => Object.Destroy(asset);
    }
}
