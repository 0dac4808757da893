/*
 * A serializable record pairing a course region with its tree, shrub, rock and ground-cover
 * prefabs, each array defaulting to empty rather than null.
 */
using System;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    [Serializable]
    public sealed class RegionalCourseAssets
    {
        public CourseRegion region;
        public GameObject[] trees = Array.Empty<GameObject>();
        public GameObject[] shrubs = Array.Empty<GameObject>();
        public GameObject[] rocks = Array.Empty<GameObject>();
        public GameObject[] groundCover = Array.Empty<GameObject>();
    }
}
