using System;
using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The tree kinds a world's prefabs hold, grouped by the kind inside
    /// their names, and how each kind is drawn at a site: by how it likes dry
    /// land, water and town, by the altitude band it grows in, and by a grove
    /// noise that gathers a kind into stands. A palette of more than
    /// <see cref="ManyKinds"/> kinds also filters by altitude and keeps at
    /// most <see cref="FewVariants"/> variants of each kind.
    /// </summary>
    public sealed class TreePalette
    {
        /// <summary>
        /// Water nearness falls to zero at this many meters; TreeSites.At uses it as the far end of
        /// the water smoothstep.
        /// </summary>
        public const float WaterReach = 60.0f;
        /// <summary>
        /// Town and house nearness fall to zero at this many meters from the nearest road, drive or
        /// building.
        /// </summary>
        public const float TownReach = 70.0f;

        /// The number of kinds past which a palette filters by altitude and
        /// keeps only a few variants of each kind.
        public const int ManyKinds = 8;
        /// <summary>
        /// In a long palette, at most this many variants of one kind are kept.
        /// </summary>
        public const int FewVariants = 3;

        private const float StandScale = 75.0f;     // meters per stand
        private const float StandFrom = 0.4f;       // grove noise below this is no grove at all
        private const float StandFull = 0.72f;      // grove noise at which a stand is full
        private const float StandMost = 2.7f;       // a grove's draw over background
        /// <summary>
        /// Meters over which the altitude band eases from 0 to 1 at each end. For a kind with Low
        /// 1500, the lower factor is 0 at 1250 m and reaches 1 at 1500 m.
        /// </summary>
        private const float AltitudeEase = 250.0f;
        private const float Growth = 0.85f;         // exponent on age toward the full crown
        private const double RangesAtLatitude = 39.5; // the latitude the altitude ranges are given for
        /// <summary>
        /// Each degree of latitude shifts the zone altitude by this much. Latitude 41.5 adds 220 m,
        /// and 37.5 subtracts 220 m.
        /// </summary>
        private const double LowerPerDegree = 110.0;  // meters the zones shift per degree of latitude

        public sealed class Kind
        {
            public string Name;
            public float Dry, Water, Town;      // how it weighs each ground
            /// <summary>
            /// A kind that is given no High grows up to 4000 m.
            /// </summary>
            public float Low, High = 4000.0f;   // meters it grows between
            public float Stand = 0.4f;          // 1 = orchards and groves, 0 = scattered alone
            public float Short, Tall;           // meters at the height its age asks for; zero takes them from the prefabs
            public float Width = 1.0f;          // crown spread relative to height
            public bool Conifer;                // a needle tree
        }

        /// <summary>
        /// Indexed by prefab index over every prefab, including those whose names carry no kind.
        /// </summary>
        private readonly bool[] _conifer;

        /// <summary>
        /// Whether the prefab at this index is a conifer.
        /// </summary>
        public bool IsConifer(int prefab) =>
            prefab >= 0 && prefab < _conifer.Length && _conifer[prefab];

        /// An entry is one kind with the prefabs the draw takes for it, each
        /// prefab's own height (for TreeInstance.heightScale), and the offset
        /// at which this kind reads the grove noise.
        private readonly struct Entry
        {
            public readonly Kind Kind;
            public readonly int[] Prefabs;
            public readonly float[] Heights;
            public readonly float StandAt;
            public Entry(Kind kind, int[] prefabs, float[] heights, float stand)
            {
                Kind = kind;
                Prefabs = prefabs;
                Heights = heights;
                StandAt = stand;
            }
        }

        private readonly List<Entry> _kinds = new List<Entry>();
        private bool _byAltitude;

        /// <summary>
        /// How many kinds this draw sets out.
        /// </summary>
        public int KindCount => _kinds.Count;

        /// <summary>
        /// The palette of a world's tree prefabs, grouped by the kind inside
        /// their names. Null when there are no prefabs or no name carries a kind.
        /// </summary>
        public static TreePalette For(GameObject[] prefabs)
        {
            if (prefabs == null || prefabs.Length == 0)
            {
                return null;
            }

            var names = new string[prefabs.Length];
            var heights = new float[prefabs.Length];
            var conifers = new bool[prefabs.Length];

            for (var i = 0; i < prefabs.Length; i++)
            {
                names[i] = prefabs[i] != null ? prefabs[i].name : null;
                // A prefab without a TreeCollisionShape is taken to be 12 m tall.
                heights[i] = 12.0f;
                if (prefabs[i] != null && prefabs[i].TryGetComponent(out TreeCollisionShape shape))
                {
                    // The 1 m floor keeps the later division by the prefab height away from zero.
                    heights[i] = Mathf.Max(1.0f, shape.crownCenterHeight + shape.crownHalfHeight);
                    // A crown density above 1 marks the prefab as a conifer.
                    conifers[i] = shape.density > 1.0f;
                }
            }

            return For(names, heights, conifers);
        }

        /// <summary>
        /// The same palette, taken from the prefab names and their heights
        /// and conifer flags rather than from the prefabs themselves.
        /// </summary>
        public static TreePalette For(string[] names, float[] heights, bool[] conifer = null)
        {
            // Heights must line up one to one with names. A shorter conifer array reads false for
            // the missing entries.
            if (names == null || heights == null || names.Length == 0 || heights.Length != names.Length)
            {
                return null;
            }

            var palette = new TreePalette(names.Length);
            var groups = new Dictionary<string, List<int>>();
            // Kinds keep the order they are first seen in, so kind indices and grove offsets
            // repeat for the same prefab list.
            var order = new List<string>();

            for (var i = 0; i < names.Length; i++)
            {
                palette._conifer[i] = conifer != null && i < conifer.Length && conifer[i];
                var kind = KindOf(names[i]);
                if (kind == null)
                {
                    continue;
                }

                if (!groups.TryGetValue(kind, out var members))
                {
                    groups[kind] = members = new List<int>();
                    order.Add(kind);
                }

                members.Add(i);
            }

            if (order.Count == 0)
            {
                return null;
            }

            // Only a palette of more than ManyKinds kinds weighs by altitude and thins its
            // variants.
            var sorted = order.Count > ManyKinds;
            palette._byAltitude = sorted;

            for (var g = 0; g < order.Count; g++)
            {
                var members = groups[order[g]];

                // A kind the table does not know takes middling preferences
                // and the conifer flag of its first prefab.
                if (!s_kinds.TryGetValue(order[g], out var known))
                {
                    known = new Kind { Name = order[g], Dry = 0.6f, Water = 0.6f, Town = 0.6f, Conifer = palette._conifer[members[0]] };
                }

                // A kind without heights of its own takes them from the mean
                // height of its prefabs.
                if (known.Tall <= 0)
                {
                    var mid = 0.0f;
                    foreach (var p in members)
                    {
                        // A worked case: prefab heights of 10 m and 14 m give mid 12, so Short is
                        // 7.2 m and Tall is 13.44 m.
                        mid += heights[p] / members.Count;
                    }

                    // Only this palette's copy: the table's kind is shared.
                    known = new Kind { Name = known.Name, Dry = known.Dry, Water = known.Water, Town = known.Town, Low = known.Low, High = known.High,
                                       Stand = known.Stand, Short = 0.6f * mid, Tall = 1.12f * mid, Width = known.Width, Conifer = known.Conifer };
                }

                // A long palette keeps every other variant of a kind with six
                // or more; all variants are kept otherwise.
                var keep = new List<int>();
                // A worked case: 7 variants in a long palette step by 2 and keep indices 0, 2, 4
                // and 6, which the cap below trims to 0, 2 and 4.
                for (var v = 0; v < members.Count; v += sorted && members.Count >= 6 ? 2 : 1)
                {
                    keep.Add(members[v]);
                }

                // ...and no more than three of them.
                if (sorted && keep.Count > 3)
                {
                    keep.RemoveRange(3, keep.Count - 3);
                }

                var hs = new float[keep.Count];
                for (var v = 0; v < keep.Count; v++)
                {
                    hs[v] = heights[keep[v]];
                }

                // Each kind reads the grove noise at an offset of its own.
                palette._kinds.Add(new Entry(known, keep.ToArray(), hs, 17.3f * (g + 1)));
            }

            return palette;
        }

        /// <summary>
        /// The kind inside a prefab name: the text between its first and
        /// last underscores. Null when there is none.
        /// </summary>
        public static string KindOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }

            var last = prefab.LastIndexOf('_');
            var world = prefab.IndexOf('_');
            // "W_Aspen_02" gives "Aspen". A name with one underscore, or with two adjacent ones as
            // its only pair, gives null.
            return world < 0 || last <= world + 1 ? null : prefab.Substring(world + 1, last - world - 1);
        }

        /// <summary>
        /// What the table knows of a kind; null when it has no entry for it.
        /// </summary>
        public static Kind Known(string kind) => kind != null && s_kinds.TryGetValue(kind, out var known) ? known : null;

        private TreePalette(int prefabs) => _conifer = new bool[prefabs];

        /// <summary>
        /// The prefab index and its height and width scale, for one tree.
        /// Nothing is random past its keys: the same course stands exactly as it did.
        /// </summary>
        public int Pick(TreeSite site, uint kindChance, uint chance, float age, out float height, out float width)
        {
            // The defaults hold when the draw returns early.
            height = width = 1.0f;
            if (_kinds.Count == 0)
            {
                return 0;
            }

            // One weight per kind on the stack, rebuilt on every call.
            Span<float> weights = stackalloc float[_kinds.Count];
            var total = 0.0f;
            for (var i = 0; i < _kinds.Count; i++)
            {
                // A short palette ignores altitude (anywhere is true), while a long one applies
                // the band.
                weights[i] = WeightOf(_kinds[i], site, !_byAltitude);
                total += weights[i];
            }

            // A site whose altitude rules out every kind is weighted again
            // without the altitude band.
            if (total <= 1e-6f)
            {
                total = 0.0f;
                for (var i = 0; i < _kinds.Count; i++)
                {
                    weights[i] = WeightOf(_kinds[i], site, anywhere: true);
                    total += weights[i];
                }
            }

            // ...and a site that still weighs nothing draws every kind alike.
            if (total <= 1e-6f)
            {
                total = 0.0f;
                for (var i = 0; i < _kinds.Count; i++)
                {
                    weights[i] = 1.0f;
                    total += 1.0f;
                }
            }

            var pick = 0;
            // Unit is in [0,1), so at starts below total. If float rounding leaves a remainder,
            // the last kind with positive weight is picked.
            var at = Unit(kindChance, 1) * total;
            for (var i = 0; i < _kinds.Count; i++)
            {
                // A zero-weight entry contributes nothing to the sum, so it can
                // never be picked.
                if (weights[i] <= 0.0f)
                {
                    continue;
                }

                pick = i;
                at -= weights[i];
                if (at <= 0.0f)
                {
                    break;
                }
            }

            var kind = _kinds[pick];
            // The Min guards against the product rounding up to Prefabs.Length.
            var variant = Mathf.Min(kind.Prefabs.Length - 1, (int)(Unit(chance, 2) * kind.Prefabs.Length));

            // Where in its life the tree stands: its age, held back in town
            // and lifted near water, sized by what its kind does there.
            var grow = Mathf.Pow(Mathf.Clamp01(age), Growth) * Mathf.Lerp(1.0f, StandFull, site.Town) + 0.18f * site.Water * (1.0f - site.Town);
            var wanted = Mathf.Lerp(kind.Kind.Short, kind.Kind.Tall, Mathf.Clamp01(grow));

            // heightScale is relative to the prefab's own height. A wanted 18 m on a 12 m prefab
            // gives 1.5, and the result is held to 0.2–1.6.
            height = Mathf.Clamp(wanted / Mathf.Max(1.0f, kind.Heights[variant]), 0.2f, 1.6f);
            // Young trees are slightly narrower than their height scale; grown ones are slightly
            // wider.
            width = height * kind.Kind.Width * Mathf.Lerp(0.88f, 1.06f, Mathf.Clamp01(grow));
            return kind.Prefabs[variant];
        }

        /// <summary>
        /// Weight of the named kind at a site, or 0 when the palette holds no such kind. The first
        /// entry with that name answers.
        /// </summary>
        public float WeightOf(string kind, TreeSite site)
        {
            foreach (var entry in _kinds)
            {
                if (entry.Kind.Name == kind)
                {
                    return WeightOf(entry, site, !_byAltitude);
                }
            }

            return 0.0f;
        }

        private static float WeightOf(Entry entry, TreeSite site, bool anywhere = false)
        {
            var k = entry.Kind;
            var water = Mathf.Clamp01(site.Water);
            // Water takes precedence over town: full water cuts the town share by 60%.
            var town = Mathf.Clamp01(site.Town) * (1.0f - 0.6f * water);
            // Dry ground is the remainder. Water 0.5 with town 0.5 gives town 0.35 and dry 0.15.
            var dry = Mathf.Clamp01(1.0f - water - town);
            var liked = k.Dry * dry + k.Water * water + k.Town * town;
            if (liked <= 0.0f)
            {
                return 0.0f;
            }

            // The altitude band the kind grows in, eased at both ends; in town
            // its lower end drops to sea level.
            var shore = Mathf.Lerp(k.Low, Mathf.Min(k.Low, 0.0f), town);
            var band = anywhere ? 1.0f : Mathf.Clamp01((site.Altitude - (shore - AltitudeEase)) / AltitudeEase) * Mathf.Clamp01((k.High + AltitudeEase - site.Altitude) / AltitudeEase);
            if (band <= 0.0f)
            {
                return 0.0f;
            }

            // The kind's own grove noise: inside its stands it draws up to
            // StandMost times its weight, outside them less, by how much the
            // kind keeps to stands.
            var noise = Mathf.PerlinNoise(site.X / StandScale + entry.StandAt, site.Z / StandScale + entry.StandAt * 0.37f);
            var stand = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01((noise - StandFrom) / (StandFull - StandFrom)));
            // Stand 0 gives grove 1 everywhere. Stand 1 outside town gives 0 where the noise is
            // below StandFrom, so such a kind grows only inside its stands. Town halves how much
            // stands matter.
            var grove = Mathf.Lerp(1.0f, StandMost * stand, k.Stand * (1.0f - 0.5f * town));

            // Squaring the band steepens its eased edges.
            return liked * band * band * grove;
        }

        public static uint Hash(uint a, uint b)
        {
            // uint arithmetic here wraps, so the mix depends only on its two inputs.
            var mixed = a * 2654435761u ^ (b + 2135587861u) * 2246822519u;
            mixed = (mixed ^ mixed >> 15) * 739982445u;
            mixed = (mixed ^ mixed >> 12) * 695872825u;
            return mixed ^ mixed >> 15;
        }

        public static uint HashOf(float x, float z) =>
            Hash((uint)Mathf.RoundToInt(x * 10.0f + 500000.0f), (uint)Mathf.RoundToInt(z * 10.0f + 500000.0f));

        /// <summary>
        /// The low 24 bits over 2^24 give a value in [0,1) that float holds exactly.
        /// </summary>
        public static float Unit(uint hash, uint salt) => (Hash(hash, salt) & 0xFFFFFFu) / 16777216.0f;

        /// <summary>
        /// A site's altitude as the life zones see it: each degree of latitude
        /// past RangesAtLatitude counts as LowerPerDegree meters higher.
        /// </summary>
        public static float ZoneAltitude(double altitude, double latitude) =>
            (float)(altitude + (Math.Abs(latitude) - RangesAtLatitude) * LowerPerDegree);

        /// <summary>
        /// Broadleaf kinds; the arguments follow the Kind fields in order.
        /// </summary>
        private static Kind K(string name, float dry, float water, float town, float low, float high, float stand, float small, float tall, float width) =>
            new Kind { Name = name, Dry = dry, Water = water, Town = town, Low = low, High = high, Stand = stand, Short = small, Tall = tall, Width = width };

        /// <summary>
        /// The same as K, with Conifer set.
        /// </summary>
        private static Kind C(string name, float dry, float water, float town, float low, float high, float stand, float small, float tall, float width) =>
            new Kind { Name = name, Dry = dry, Water = water, Town = town, Low = low, High = high, Stand = stand, Short = small, Tall = tall, Width = width, Conifer = true };

        private static Dictionary<string, Kind> Kinds(params Kind[] kinds)
        {
            var dictionary = new Dictionary<string, Kind>();
            foreach (var k in kinds)
            {
                // A repeated name keeps its last entry.
                dictionary[k.Name] = k;
            }

            return dictionary;
        }

        private static readonly Dictionary<string, Kind> s_kinds = Kinds(
            // Broadleaf.
            K("PlainsCottonwood",     0.45f, 3.0f, 0.55f, 0.0f, 2050.0f, 0.55f, 12f, 25f, 1.05f),
            K("NarrowleafCottonwood", 0.10f, 1.6f, 0.25f, 1500.0f, 2650.0f, 0.6f,  9f, 18f, 0.95f),
            K("PeachleafWillow",      0.05f, 1.8f, 0.10f, 0.0f, 2350.0f, 0.5f,   6f, 12f, 1.10f),
            K("RussianOlive",         0.45f, 0.9f, 0.15f, 0.0f, 2100.0f, 0.5f,   4.5f, 9f, 1.05f),
            K("Aspen",                1.00f, 0.9f, 0.85f, 2000.0f, 3350.0f, 0.9f, 7f, 15f, 0.95f),
            K("GambelOak",            0.90f, 0.2f, 0.12f, 1600.0f, 2650.0f, 0.85f, 3f, 7f, 1.10f),
            K("GreenAsh",             0.08f, 0.5f, 1.60f, 0.0f, 2300.0f, 0.25f, 7.5f, 15f, 1.00f),
            K("Honeylocust",          0.04f, 0.1f, 1.40f, 0.0f, 2200.0f, 0.25f, 7f, 14f, 1.05f),
            K("Crabapple",            0.0f,  0.0f, 1.00f, 0.0f, 2400.0f, 0.3f,  3.5f, 6.5f, 1.10f),

            // Conifers.
            C("Ponderosa",            1.60f, 0.15f, 0.45f, 1500.0f, 2750.0f, 0.6f, 9f, 22f, 1.00f),
            C("AustrianPine",         0.12f, 0.0f,  0.90f, 0.0f,    2400.0f, 0.3f, 7f, 15f, 1.10f),
            C("BlueSpruce",           0.20f, 0.5f,  1.20f, 2000.0f, 3000.0f, 0.3f, 6.5f, 17f, 1.20f),
            C("EngelmannSpruce",      1.10f, 0.6f,  0.05f, 2650.0f, 3550.0f, 0.7f, 8f, 22f, 0.80f),
            C("DouglasFir",           0.80f, 0.3f,  0.12f, 1800.0f, 2950.0f, 0.6f, 9f, 23f, 1.00f),
            C("Lodgepole",            1.20f, 0.2f,  0.04f, 2300.0f, 3350.0f, 0.8f, 8f, 18f, 1.00f),
            C("RockyMountainJuniper", 1.00f, 0.05f, 0.35f, 1500.0f, 2450.0f, 0.5f, 3.5f, 9f, 1.10f),
            C("PinyonPine",           0.50f, 0.0f,  0.10f, 1500.0f, 2350.0f, 0.6f,  3.5f, 8f, 1.0f),

            // Kinds whose heights come from their prefabs.
            K("BurOak",     0.9f,  0.4f, 0.7f,  0.0f, 1900.0f, 0.5f,  0f, 0f, 1.00f),
            K("Cottonwood", 0.4f,  2.6f, 0.5f,  0.0f, 2300.0f, 0.55f, 0f, 0f, 1.00f),
            K("Sycamore",   0.4f,  1.6f, 0.7f,  0.0f, 1800.0f, 0.4f,  0f, 0f, 1.00f),
            K("RedAlder",   0.5f,  1.8f, 0.2f,  0.0f, 1500.0f, 0.6f,  0f, 0f, 1.00f),
            K("Birch",      0.5f,  1.0f, 0.7f,  0.0f, 2000.0f, 0.6f,  0f, 0f, 1.00f),
            K("DesertWillow", 0.5f, 1.5f, 0.6f, 0.0f, 1800.0f, 0.4f,  0f, 0f, 1.00f),
            K("Mesquite",   1.0f,  0.6f, 0.4f,  0.0f, 1700.0f, 0.5f,  0f, 0f, 1.00f),
            K("Palm",       0.6f,  0.6f, 1.3f,  0.0f,  900.0f, 0.3f,  0f, 0f, 1.00f),
            C("Cypress",    0.3f,  2.5f, 0.3f,  0.0f,  900.0f, 0.6f,  0f, 0f, 1.00f),
            C("Redcedar",   0.45f, 0.1f, 0.3f,  0.0f, 1800.0f, 0.6f,  0f, 0f, 1.00f));
    }
}
