using System;
using System.Collections.Generic;
using System.Globalization;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// A point on the earth.
    /// </summary>
    public readonly struct GeoPoint
    {
        public readonly double Latitude;
        public readonly double Longitude;

        public GeoPoint(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }

    /// <summary>
    /// One way a relation is built from, carrying its own geometry.
    /// </summary>
    public sealed class OsmMember
    {
        public long Ref;
        public string Role = string.Empty;
        /// <summary>
        /// Set when some node of this member's geometry was missing or unreadable.
        /// </summary>
        public bool Clipped;
        public List<GeoPoint> Geometry = new List<GeoPoint>();
    }

    public sealed class OverpassAnswer
    {
        public List<OsmElement> Elements = new List<OsmElement>();

        /// <summary>
        /// Why the rest of the answer is missing or cut short, when it is; empty when the
        /// answer is complete.
        /// </summary>
        public string Remark = string.Empty;

        public bool Complete
        {
            // A null remark also counts as complete.
            get { return string.IsNullOrEmpty(Remark); }
        }
    }

    public sealed class OsmElement
    {
        public string Type = string.Empty;
        public long Id;
        public Dictionary<string, string> Tags = new Dictionary<string, string>();
        public List<GeoPoint> Geometry = new List<GeoPoint>();
        public List<OsmMember> Members = new List<OsmMember>();

        /// <summary>
        /// Whether the road's geometry was cut to a requested area.
        /// </summary>
        public bool Clipped;

        /// <summary>
        /// The element's bounding box, when the answer carried one.
        /// </summary>
        public bool HasBounds;
        public double South;
        public double West;
        public double North;
        public double East;

        /// <summary>
        /// Whether the way's node list has at least four nodes and starts and ends with the
        /// very same node; null when the answer did not carry the node list.
        /// </summary>
        public bool? ClosedByNodes;

        /// <summary>
        /// Returns null for an absent key. Keys match exactly, since the dictionary uses the
        /// default comparer.
        /// </summary>
        public string Tag(string key)
        {
            string value;
            return Tags.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Only the value is compared ignoring case; the key must match exactly.
        /// </summary>
        public bool Is(string key, string value)
        {
            string actual;
            return Tags.TryGetValue(key, out actual)
                && string.Equals(actual, value, StringComparison.OrdinalIgnoreCase);
        }

        public bool Has(string key)
        {
            return Tags.ContainsKey(key);
        }

        public string Reference
        {
            // For example "way/23477851". The invariant culture keeps digit grouping and local
            // digits out of it.
            get { return Type + "/" + Id.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// A way whose two ends meet, decided from its node list when that is known and
        /// otherwise from the geometry the server sent.
        /// </summary>
        public bool IsClosedWay
        {
            get
            {
                // Nodes and relations are never closed ways, and fewer than three points cannot
                // enclose anything.
                if (Type != "way" || Geometry.Count < 3) return false;
                // The node list wins over the geometry, even when the geometry was clipped.
                if (ClosedByNodes.HasValue) return ClosedByNodes.Value;
                // A closed ring repeats its first point, so a triangle needs four points: A, B, C,
                // A.
                if (Geometry.Count < 4) return false;
                var first = Geometry[0];
                var last = Geometry[Geometry.Count - 1];
                // 1e-9 degrees is about a tenth of a millimetre on the ground.
                return Math.Abs(first.Latitude - last.Latitude) < 1e-9
                    && Math.Abs(first.Longitude - last.Longitude) < 1e-9;
            }
        }
    }
}
