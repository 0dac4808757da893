/*
 * Decides whether a latitude and longitude lie on United States land by point-in-polygon tests
 * against tables of integer outlines, and also gathers session diagnostics for problem reports.
 * PartOf picks a region with a coarse box test. IsLand runs an even-odd test over that region's
 * rings and, for the lower 48 only, then excludes points inside the lake rings. Land and Lakes
 * return fresh copies of the tables in degrees. DiagnosticsRing is an ILogSink that GolfLog can
 * route to: it forwards each line to an inner sink, then keeps report categories and raw shot
 * datagrams in two bounded queues under one lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LannoRex.Core
{
    /// <summary>Which part of the United States a point lies in.</summary>
    public enum UnitedStatesPart
    {
        /// <summary>
        /// Lower48 is the first member and so has the value zero, which makes it the default of the
        /// enum; the fallback branches in Land, PartOf and IsLand also resolve to it.
        /// </summary>
        Lower48,
        Alaska,
        Hawaii,
    }

    /// <summary>
    /// Coarse outlines of the United States and of the Great Lakes, stored in hundredths of a degree
    /// as longitude/latitude pairs. Used to tell land from water for a point.
    /// </summary>
    public static class UnitedStatesOutline
    {
        /// <summary>The land rings of one part, in degrees.</summary>
        public static List<double[]> Land(UnitedStatesPart part)
        {
            // Any value that is not Alaska or Hawaii, including an undefined cast integer, falls
            // to the lower-48 outline.
            switch (part)
            {
                case UnitedStatesPart.Alaska: return Degrees(s_alaskaLand);
                case UnitedStatesPart.Hawaii: return Degrees(s_hawaiiLand);
                // Degrees builds new arrays on each call, so a caller may change the returned
                // points without touching the stored tables.
                default: return Degrees(s_lower48Land);
            }
        }

        /// <summary>The Great Lakes rings, in degrees.</summary>
        public static List<double[]> Lakes()
        {
            return Degrees(s_lakes);
        }

        /// <summary>Which part of the country a point belongs to.</summary>
        public static UnitedStatesPart PartOf(double latitude, double longitude)
        {
            // The longitude is wrapped first, so 200 and -160 choose the same region.
            double lon = Longitude(longitude);
            // The Hawaii box is tested before the Alaska test, so the order decides any overlap.
            // For example, latitude 21.3 and longitude -157.8 fall inside it.
            if (latitude >= 15 && latitude <= 30 && lon >= -165 && lon <= -150)
            {
                return UnitedStatesPart.Hawaii;
            }
            // Alaska covers latitudes of 50 or more that lie west of -129 or east of 170 after
            // wrapping. The second range catches points across the antimeridian, but every Alaska
            // ring shown lies at negative longitudes, so IsLand reports those points as water.
            if (latitude >= 50 && (lon <= -129 || lon >= 170))
            {
                return UnitedStatesPart.Alaska;
            }
            return UnitedStatesPart.Lower48;
        }

        /// <summary>Whether a point lies on land, with the Great Lakes counted as water.</summary>
        public static bool IsLand(double latitude, double longitude)
        {
            // A NaN coordinate would fail every comparison in the ring test, so it is answered
            // early as not land.
            if (double.IsNaN(latitude) || double.IsNaN(longitude)) { return false; }
            var part = PartOf(latitude, longitude);
            double lon = Longitude(longitude);
            short[][] rings;
            switch (part)
            {
                case UnitedStatesPart.Hawaii: rings = s_hawaiiLand; break;
                case UnitedStatesPart.Alaska: rings = s_alaskaLand; break;
                default: rings = s_lower48Land; break;
            }
            // The results of the rings are OR-ed together, so a point counts as land if any island
            // or mainland ring of the region contains it.
            bool inside = false;
            foreach (var ring in rings)
            {
                inside |= Inside(ring, lon, latitude);
            }
            // Only lower-48 points that are already on land go on to the lake check. Alaska and
            // Hawaii have no lake rings.
            if (!inside || part != UnitedStatesPart.Lower48) { return inside; }
            foreach (var lake in s_lakes)
            {
                // A point inside any Great Lake ring is water, even though it also lies inside the
                // land outline.
                if (Inside(lake, lon, latitude)) { return false; }
            }
            return true;
        }

        /// <summary>Longitude wrapped into [-180, 180).</summary>
        internal static double Longitude(double longitude)
        {
            // The C# % operator keeps the sign of the dividend, so a negative remainder is shifted
            // up by 360. For example, -190 gives -10 % 360 = -10, which becomes 350 and then 170,
            // while 180 gives 0 and then -180. The result is in [-180, 180).
            double wrapped = (longitude + 180) % 360;
            return (wrapped < 0 ? wrapped + 360 : wrapped) - 180;
        }

        /// <summary>
        /// This is the even-odd ray-casting test over a flat array of x,y pairs in hundredths of a
        /// degree. Each edge that the horizontal ray from the point crosses to its right flips the
        /// result.
        /// </summary>
        static bool Inside(short[] ring, double longitude, double latitude)
        {
            // The point is scaled by 100 so it can be compared with the stored integer units
            // directly. For example, -122.84 becomes -12284.
            double x = longitude * 100;
            double y = latitude * 100;
            bool inside = false;
            // The walk starts with the last pair as the previous vertex, so the closing edge is
            // tested. Each ring repeats its first pair at the end, which makes that closing edge
            // zero-length, and it can never flip the result.
            int previous = ring.Length - 2;
            for (int i = 0; i + 1 < ring.Length; i += 2)
            {
                double xi = ring[i];
                double yi = ring[i + 1];
                double xj = ring[previous];
                double yj = ring[previous + 1];
                // The division runs only when the edge straddles y, so yj and yi differ and the
                // divisor is never zero. The second test checks whether the edge's x at height y
                // lies right of the point.
                if ((yi > y) != (yj > y) && x < xi + (y - yi) * (xj - xi) / (yj - yi))
                {
                    inside = !inside;
                }
                previous = i;
            }
            return inside;
        }

        /// <summary>
        /// Each stored value is divided by 100.0. For example, the pair -12284,4900 becomes
        /// -122.84, 49.00, still as flat longitude,latitude pairs.
        /// </summary>
        static List<double[]> Degrees(short[][] rings)
        {
            var result = new List<double[]>(rings.Length);
            foreach (var ring in rings)
            {
                var pts = new double[ring.Length];
                for (int i = 0; i < ring.Length; i++)
                {
                    pts[i] = ring[i] / 100.0;
                }
                result.Add(pts);
            }
            return result;
        }

        /// <summary>
        /// This ring is stored as longitude,latitude pairs in hundredths of a degree, and its first
        /// pair is repeated at the end to close it. Some vertices are shared exactly with the lake
        /// rings below, such as -8960,4801 with Lake Superior.
        /// </summary>
        static readonly short[] s_lower48 =
        {
            -12284,4900, -9516,4900, -9516,4938, -9482,4939, -9464,4884, -9433,4867,
            -9261,4845, -9164,4814, -9083,4827, -8960,4801, -8927,4802, -8838,4830,
            -8488,4690, -8478,4664, -8454,4654, -8460,4644, -8434,4641, -8414,4651,
            -8409,4628, -8389,4612, -8362,4612, -8347,4599, -8359,4582, -8255,4535,
            -8214,4357, -8243,4298, -8312,4208, -8314,4198, -8303,4183, -8269,4168,
            -8244,4168, -8128,4221, -8025,4237, -7894,4286, -7901,4327, -7917,4347,
            -7872,4363, -7682,4363, -7650,4402, -7532,4482, -7487,4500, -7151,4501,
            -7140,4526, -7066,4546, -7031,4592, -7000,4669, -6924,4745, -6890,4718,
            -6823,4735, -6779,4707, -6779,4570, -6714,4514, -6696,4481, -6803,4433,
            -7012,4368, -7081,4287, -7082,4234, -7050,4180, -7008,4178, -7018,4214,
            -6988,4192, -6997,4164, -7064,4148, -7112,4149, -7186,4132, -7288,4122,
            -7371,4093, -7224,4112, -7194,4093, -7334,4063, -7398,4063, -7395,4075,
            -7426,4047, -7396,4043, -7418,3971, -7491,3894, -7498,3920, -7520,3925,
            -7553,3950, -7532,3896, -7507,3878, -7506,3840, -7594,3722, -7603,3726,
            -7572,3794, -7623,3832, -7635,3915, -7654,3872, -7633,3808, -7699,3824,
            -7630,3792, -7626,3697, -7597,3690, -7573,3555, -7636,3481, -7740,3451,
            -7805,3393, -7855,3386, -7906,3349, -7920,3316, -8030,3251, -8086,3203,
            -8134,3144, -8149,3073, -8131,3004, -8098,2918, -8054,2847, -8053,2804,
            -8006,2688, -8013,2582, -8038,2521, -8068,2508, -8117,2520, -8133,2564,
            -8171,2587, -8271,2750, -8286,2789, -8265,2855, -8293,2910, -8371,2994,
            -8410,3009, -8511,2964, -8529,2969, -8577,3015, -8640,3040, -8753,3027,
            -8842,3038, -8918,3032, -8959,3016, -8941,2989, -8943,2949, -8922,2929,
            -8941,2916, -8978,2931, -9015,2912, -9088,2915, -9163,2968, -9250,2955,
            -9323,2978, -9385,2971, -9469,2948, -9560,2874, -9659,2831, -9714,2783,
            -9737,2738, -9738,2669, -9733,2621, -9714,2587, -9753,2584, -9902,2637,
            -9930,2684, -9952,2754, -10011,2811, -10096,2938, -10166,2978, -10248,2976,
            -10311,2897, -10394,2927, -10446,2957, -10471,3012, -10504,3064, -10614,3140,
            -10651,3175, -10824,3175, -10824,3134, -11102,3133, -11482,3253, -11472,3272,
            -11713,3254, -11730,3305, -11794,3362, -11841,3374, -11852,3403, -11908,3408,
            -11944,3435, -12037,3445, -12062,3461, -12074,3516, -12171,3616, -12255,3755,
            -12251,3778, -12295,3811, -12373,3895, -12387,3977, -12440,4031, -12418,4114,
            -12421,4200, -12453,4277, -12414,4371, -12390,4552, -12408,4686, -12440,4772,
            -12469,4818, -12457,4838, -12312,4804, -12259,4710, -12234,4736, -12250,4818,
            -12284,4900,
        };

        /// <summary>
        /// This is the main Alaska ring. The separate island rings that follow are joined with it
        /// in s_alaskaLand.
        /// </summary>
        static readonly short[] s_alaska =
        {
            -14099,6971, -14100,6031, -14001,6028, -13904,6000, -13745,5890, -13648,5946,
            -13548,5979, -13494,5927, -13336,5841, -13171,5655, -13001,5592, -12998,5528,
            -13054,5480, -13109,5518, -13197,5550, -13225,5637, -13354,5718, -13408,5812,
            -13663,5821, -13780,5850, -13987,5954, -14257,6008, -14396,6000, -14593,6046,
            -14711,6088, -14822,6067, -14802,5998, -14973,5971, -15061,5937, -15172,5916,
            -15186,5974, -15141,6073, -15035,6103, -15062,6128, -15190,6073, -15258,6006,
            -15402,5935, -15329,5886, -15423,5815, -15631,5742, -15656,5698, -15812,5646,
            -15843,5599, -15960,5557, -16029,5564, -16224,5502, -16307,5469, -16479,5440,
            -16494,5457, -16385,5504, -16287,5535, -16180,5589, -16056,5601, -16007,5642,
            -15868,5702, -15846,5722, -15772,5757, -15755,5833, -15704,5892, -15819,5862,
            -15852,5879, -15906,5842, -15971,5893, -15998,5857, -16036,5907, -16136,5867,
            -16197,5867, -16205,5927, -16187,5963, -16252,5999, -16382,5980, -16466,6027,
            -16535,6051, -16535,6107, -16612,6150, -16573,6207, -16492,6263, -16456,6315,
            -16375,6322, -16307,6306, -16226,6354, -16153,6346, -16077,6377, -16096,6422,
            -16152,6440, -16078,6479, -16139,6478, -16245,6456, -16276,6434, -16355,6456,
            -16496,6445, -16643,6469, -16685,6509, -16811,6567, -16671,6609, -16447,6658,
            -16365,6658, -16379,6608, -16168,6612, -16249,6674, -16372,6712, -16443,6762,
            -16539,6804, -16676,6836, -16620,6888, -16443,6892, -16317,6937, -16293,6986,
            -16191,7033, -16093,7045, -15904,7089, -15812,7082, -15658,7136, -15507,7115,
            -15434,7070, -15390,7089, -15221,7083, -15227,7060, -15074,7043, -14972,7053,
            -14761,7021, -14569,7012, -14492,6999, -14359,7015, -14207,6985, -14099,6971,
        };

        static readonly short[] s_kodiak =
        {
            -15323,5797, -15256,5790, -15214,5759, -15301,5712, -15401,5673, -15452,5699,
            -15467,5746, -15323,5797,
        };

        static readonly short[] s_nunivak =
        {
            -16647,6038, -16567,6029, -16558,5991, -16619,5975, -16685,5994, -16746,6021,
            -16647,6038,
        };

        static readonly short[] s_stLawrence =
        {
            -17173,6378, -17111,6359, -17049,6369, -16968,6343, -16869,6330, -16877,6319,
            -16953,6298, -17029,6319, -17067,6338, -17155,6332, -17179,6341, -17173,6378,
        };

        /// <summary>
        /// These Hawaii island rings each close on their first pair. Together they make up
        /// s_hawaiiLand, which IsLand tests only when PartOf returns Hawaii.
        /// </summary>
        static readonly short[] s_hawaii =
        {
            -15540,2008, -15522,1999, -15506,1986, -15481,1951, -15483,1945, -15554,1908,
            -15569,1892, -15594,1906, -15591,1934, -15607,1970, -15602,1981, -15585,1998,
            -15592,2017, -15586,2027, -15540,2008,
        };

        static readonly short[] s_maui =
        {
            -15600,2076, -15608,2064, -15641,2057, -15659,2078, -15670,2086, -15671,2093,
            -15661,2101, -15626,2092, -15600,2076,
        };

        static readonly short[] s_molokai =
        {
            -15676,2118, -15679,2107, -15733,2110, -15725,2122, -15676,2118,
        };

        static readonly short[] s_oahu =
        {
            -15803,2172, -15794,2165, -15765,2132, -15771,2126, -15778,2128, -15813,2131,
            -15825,2154, -15829,2158, -15803,2172,
        };

        static readonly short[] s_kauai =
        {
            -15937,2221, -15935,2198, -15946,2188, -15980,2207, -15975,2214, -15960,2224,
            -15937,2221,
        };

        /// <summary>
        /// The lake rings mark water that IsLand carves out of the lower-48 outline. They are never
        /// checked for Alaska or Hawaii.
        /// </summary>
        static readonly short[] s_superior =
        {
            -8960,4801, -8919,4841, -8863,4856, -8840,4881, -8818,4894, -8725,4874,
            -8656,4871, -8632,4858, -8599,4801, -8486,4786, -8504,4758, -8465,4728,
            -8482,4690, -8440,4678, -8460,4644, -8491,4648, -8512,4676, -8610,4667,
            -8699,4645, -8769,4683, -8826,4696, -8794,4749, -9040,4658, -9101,4692,
            -9201,4671, -9201,4686, -9062,4768, -8960,4801,
        };

        static readonly short[] s_michigan =
        {
            -8554,4603, -8475,4592, -8493,4579, -8507,4541, -8529,4531, -8547,4481,
            -8556,4515, -8596,4491, -8647,4408, -8652,4366, -8619,4304, -8622,4238,
            -8662,4189, -8682,4176, -8709,4165, -8743,4164, -8753,4171, -8780,4223,
            -8778,4274, -8790,4323, -8749,4449, -8697,4526, -8712,4526, -8785,4462,
            -8799,4473, -8700,4574, -8632,4583, -8554,4603,
        };

        static readonly short[] s_huron =
        {
            -8041,4559, -7976,4482, -8009,4449, -8090,4463, -8140,4525, -8128,4462,
            -8175,4406, -8170,4359, -8178,4331, -8243,4298, -8248,4339, -8266,4397,
            -8303,4407, -8365,4363, -8385,4364, -8390,4389, -8335,4429, -8326,4475,
            -8334,4520, -8408,4559, -8493,4579, -8475,4592, -8384,4601, -8434,4641,
            -8415,4656, -8395,4633, -8320,4621, -8244,4620, -8163,4610, -8074,4590,
            -8041,4559,
        };

        static readonly short[] s_erie =
        {
            -8312,4208, -8257,4202, -8183,4234, -8139,4262, -8109,4266, -8055,4256,
            -8028,4272, -7979,4284, -7892,4297, -7890,4287, -7976,4227, -8103,4185,
            -8162,4157, -8235,4144, -8285,4149, -8346,4169, -8312,4208,
        };

        static readonly short[] s_ontario =
        {
            -7906,4325, -7936,4320, -7976,4330, -7946,4364, -7916,4376, -7845,4390,
            -7761,4404, -7716,4385, -7688,4407, -7657,4421, -7635,4413, -7624,4398,
            -7618,4359, -7693,4326, -7853,4338, -7906,4325,
        };

        /// <summary>
        /// Static initializers run in textual order, so these groupings must stay below the arrays
        /// they reference. Moved above them, they would capture null entries and the ring loops
        /// would fail.
        /// </summary>
        static readonly short[][] s_lower48Land = { s_lower48 };
        static readonly short[][] s_alaskaLand = { s_alaska, s_kodiak, s_nunivak, s_stLawrence };
        static readonly short[][] s_hawaiiLand = { s_hawaii, s_maui, s_molokai, s_oahu, s_kauai };
        static readonly short[][] s_lakes = { s_superior, s_michigan, s_huron, s_erie, s_ontario };
    }

    /// <summary>
    /// A received shot datagram with its UTC arrival and its source, so a report shows the exact
    /// bytes produced by the monitor rather than a parsed and reformatted copy of them.
    /// </summary>
    public sealed class RawShotRecord
    {
        /// <summary>
        /// A null source or raw text becomes an empty string, so ToString and report code never
        /// meet null.
        /// </summary>
        public RawShotRecord(DateTime utc, string source, string raw)
        {
            Utc = utc;
            Source = source ?? string.Empty;
            Raw = raw ?? string.Empty;
        }

        public DateTime Utc { get; }
        public string Source { get; }
        public string Raw { get; }

        public override string ToString()
        {
            // The stored time is printed as given, in invariant culture, followed by a literal Z,
            // then the source and the raw text separated by two spaces.
            return Utc.ToString("yyyy-MM-dd HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)
                   + "  " + Source + "  " + Raw;
        }
    }

    /// <summary>
    /// The problem report's picture of the current session: the lines the launch monitor tools wrote
    /// and the shot datagrams they received, kept as two bounded rings so neither grows without
    /// bound. <see cref="Shared"/> is wired to <see cref="GolfLog.Sink"/> by the host;
    /// tests and other hosts build their own with a manual clock.
    /// </summary>
    public sealed class DiagnosticsRing : ILogSink
    {
        /// <summary>
        /// These are the default capacities and the per-entry character caps. Cut can add six
        /// characters of marker past a cap.
        /// </summary>
        public const int MaxLines = 2000;
        public const int MaxShots = 25;
        public const int MaxLineChars = 1000;
        public const int MaxShotChars = 4000;

        /// <summary>What a report is meant to show: the connection and the shots. Game and ball noise stays out.</summary>
        public static readonly IReadOnlyList<string> Categories =
            new[] { "MonitorLink", "Mevo", "OpenConnect", "SwingCamera", "Lobby" };

        /// <summary>
        /// This one lock guards both queues and the dropped-line counter, so each snapshot and each
        /// Clear sees them consistently.
        /// </summary>
        readonly object _lock = new object();
        readonly Queue<string> _lines = new Queue<string>();
        readonly Queue<RawShotRecord> _shots = new Queue<RawShotRecord>();
        readonly int _maxLines;
        readonly int _maxShots;
        readonly Func<DateTime> _clock;
        volatile ILogSink _inner;
        /// <summary>
        /// This counts lines pushed out of the line queue since construction or the last Clear.
        /// Shots pushed out are not counted.
        /// </summary>
        long _dropped;

        /// <summary>Shared between the tools.</summary>
        public static DiagnosticsRing Shared { get; } = new DiagnosticsRing();

        /// <summary>
        /// Each capacity is clamped to at least 1, so zero or a negative value still keeps the
        /// newest entry. Without a clock the ring uses DateTime.UtcNow.
        /// </summary>
        public DiagnosticsRing(ILogSink inner = null, int maxLines = MaxLines, int maxShots = MaxShots,
                               Func<DateTime> clock = null)
        {
            _inner = inner;
            _maxLines = Math.Max(1, maxLines);
            _maxShots = Math.Max(1, maxShots);
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        /// <summary>Where lines are forwarded before they are kept.</summary>
        public ILogSink Inner { get => _inner; set => _inner = value; }

        /// <summary>
        /// The counter is written under the lock but read with Interlocked.Read, which keeps a
        /// 64-bit read whole without taking the lock.
        /// </summary>
        public long DroppedLines => Interlocked.Read(ref _dropped);

        public void Write(LogLevel level, string category, string message)
        {
            // Every line is forwarded, whatever its category, before the ring filters it, and a
            // throwing inner sink is ignored so it cannot stop the line being kept.
            try { _inner?.Write(level, category, message); } catch { }
            if (!Keeps(category)) { return; }
            // The timestamp, the five-character level word and the category come first. The
            // message is passed through Redaction.Clean and then cut to MaxLineChars, so the cut
            // applies to the cleaned text.
            var line = _clock().ToString("yyyy-MM-dd HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture)
                       + " " + LevelWord(level) + " [" + category + "] " + Cut(Redaction.Clean(message), MaxLineChars);
            lock (_lock)
            {
                _lines.Enqueue(line);
                // Once the queue is over capacity, the oldest lines are removed until it is back
                // at capacity. For example, with a capacity of 2000, the 2001st line pushes out
                // the first and adds one to the dropped count.
                while (_lines.Count > _maxLines) { _lines.Dequeue(); _dropped++; }
            }
        }

        /// <summary>Record one received shot datagram exactly as the monitor sent it.</summary>
        public void RecordShot(string source, string raw)
        {
            // Both fields are passed through Redaction.Clean and then cut, the source to 120
            // characters and the raw datagram to MaxShotChars. A null input ends up as an empty
            // string through Cut.
            var record = new RawShotRecord(_clock(), Cut(Redaction.Clean(source), 120),
                                           Cut(Redaction.Clean(raw), MaxShotChars));
            lock (_lock)
            {
                _shots.Enqueue(record);
                // Old shots are discarded silently once the capacity is exceeded, and only the
                // newest ones are kept.
                while (_shots.Count > _maxShots) { _shots.Dequeue(); }
            }
        }

        /// <summary>
        /// These return copies taken under the lock, oldest first, so callers can enumerate them
        /// while other threads keep writing.
        /// </summary>
        public List<string> Lines() { lock (_lock) { return new List<string>(_lines); } }
        public List<RawShotRecord> Shots() { lock (_lock) { return new List<RawShotRecord>(_shots); } }

        public int LineCount { get { lock (_lock) { return _lines.Count; } } }
        public int ShotCount { get { lock (_lock) { return _shots.Count; } } }

        public void Clear()
        {
            // The dropped count is reset together with both queues, so it stays relative to what
            // the ring still holds.
            lock (_lock) { _lines.Clear(); _shots.Clear(); _dropped = 0; }
        }

        /// <summary>Whether a category belongs in a report.</summary>
        public static bool Keeps(string category)
        {
            // A null or empty category is never kept. Otherwise the category matches any entry in
            // Categories, ignoring case, so "mevo" matches "Mevo".
            if (string.IsNullOrEmpty(category)) { return false; }
            foreach (var c in Categories)
            {
                if (string.Equals(c, category, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        static string LevelWord(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Debug: return "DEBUG";
                // WARN and INFO carry a trailing space so all level words are five characters and
                // the columns line up. Any level not listed prints as INFO.
                case LogLevel.Warning: return "WARN ";
                case LogLevel.Error: return "ERROR";
                default: return "INFO ";
            }
        }

        public static string Cut(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) { return string.Empty; }
            // Text longer than max keeps its first max characters followed by " [cut]". For
            // example, Cut("abcdef", 4) gives "abcd [cut]". Null or empty text gives an empty
            // string.
            return text.Length <= max ? text : text.Substring(0, max) + " [cut]";
        }
    }

    /// <summary>Diagnostic logging routed to a replaceable sink.</summary>
    public static class GolfLog
    {
        static readonly ILogSink s_nullSink = new NullSink();
        /// <summary>
        /// The sink starts as the no-op sink and the setter replaces null with it, so Write never
        /// has to check s_sink for null.
        /// </summary>
        static volatile ILogSink s_sink = s_nullSink;
        /// <summary>
        /// The minimum level is held as an int. A value of 1 is cast to LogLevel when read, and the
        /// levels compare by their numeric order in IsEnabled.
        /// </summary>
        static volatile int s_minimumLevel = 1;

        public static ILogSink Sink
        {
            get => s_sink;
            set => s_sink = value ?? s_nullSink;
        }

        public static LogLevel MinimumLevel
        {
            get => (LogLevel)s_minimumLevel;
            set => s_minimumLevel = (int)value;
        }

        public static bool IsEnabled(LogLevel level) => level >= MinimumLevel;

        public static void Debug(string category, string message) => Write(LogLevel.Debug, category, message);
        public static void Info(string category, string message) => Write(LogLevel.Info, category, message);
        public static void Warn(string category, string message) => Write(LogLevel.Warning, category, message);
        public static void Error(string category, string message) => Write(LogLevel.Error, category, message);

        public static void Error(string category, string message, Exception exception)
        {
            // The exception is appended through string concatenation, which uses its ToString,
            // after a " :: " separator. A null exception leaves the message unchanged.
            Write(LogLevel.Error, category, exception != null ? message + " :: " + exception : message);
        }

        public static void Write(LogLevel level, string category, string message)
        {
            // Lines below the minimum level are dropped here, before any sink runs.
            // DiagnosticsRing itself does no level filtering.
            if (!IsEnabled(level)) return;
            try
            {
                // Null category or message becomes empty before reaching the sink, so sinks such
                // as DiagnosticsRing receive non-null strings from this path.
                s_sink.Write(level, category ?? string.Empty, message ?? string.Empty);
            }
            catch
            {
                // A diagnostic sink must never affect the game path.
            }
        }

        sealed class NullSink : ILogSink
        {
            public void Write(LogLevel level, string category, string message) { }
        }
    }

    /// <summary>
    /// Everything a user can say about a problem in one message: their words, the game and
    /// monitor, what is connected now, the recent log lines and the shot datagrams received.
    /// </summary>
    [Serializable]
    public sealed class ProblemReport
    {
        /// <summary>
        /// These are public fields marked Serializable. The strings and lists start empty rather
        /// than null, so an unfilled report still holds empty values. monitorPort defaults to 0.
        /// </summary>
        public int monitorPort;
        public string description = string.Empty;
        public string gameVersion = string.Empty;
        public string os = string.Empty;
        public string monitorModel = string.Empty;
        public string monitorLink = string.Empty;
        public string monitorHost = string.Empty;
        public string connectedDevice = string.Empty;
        public string linkStatus = string.Empty;
        public List<string> logLines = new List<string>();
        /// <summary>The shot datagrams the monitor sent, exactly as received.</summary>
        public List<string> rawShots = new List<string>();
        public string playerLog = string.Empty;
        public string capture = string.Empty;
    }

    /// <summary>One titled section of a problem report.</summary>
    public sealed class ProblemReportPart
    {
        /// <summary>
        /// The title and summary are stored as given, including null, and cannot be changed
        /// afterwards.
        /// </summary>
        public ProblemReportPart(string title, string summary)
        {
            Title = title;
            Summary = summary;
        }

        public string Title { get; }
        public string Summary { get; }
    }

    /// <summary>The facts a problem report is built from.</summary>
    public sealed class ProblemReportFacts
    {
        public string Description = string.Empty;
        public string GameVersion = string.Empty;
        public string Os = string.Empty;
        /// <summary>
        /// Unlike the other strings, the model and link start as "unknown" and "NONE" rather than
        /// empty.
        /// </summary>
        public string MonitorModel = "unknown";
        public string MonitorLink = "NONE";
        public int MonitorPort;
        public string MonitorHost = string.Empty;
        public string ConnectedDevice = string.Empty;
        public string LinkStatus = string.Empty;
        /// <summary>
        /// PlayerLog has no initializer, so it is null until set. IncludePlayerLog defaults to
        /// false.
        /// </summary>
        public string PlayerLog;
        public bool IncludePlayerLog;
        public string Capture = string.Empty;
    }
}
