using System;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// A latitude and longitude projected onto metres about a centre point: east is
    /// positive east of the centre, north is positive north of it.
    /// </summary>
    public readonly struct LocalMap
    {
        private const double EarthRadius = 6378137.0;
        private const double DegToRad = Math.PI / 180.0;

        public readonly double Latitude;
        public readonly double Longitude;

        private readonly double _metersPerDegreeNorth;
        private readonly double _metersPerDegreeEast;

        public LocalMap(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            // A spherical approximation: about 111,319 m a degree north.
            _metersPerDegreeNorth = EarthRadius * DegToRad;
            // East metres shrink with the cosine of the centre's latitude, so far from the centre
            // the error grows.
            _metersPerDegreeEast = _metersPerDegreeNorth * Math.Cos(latitude * DegToRad);
        }

        public void ToLocal(double latitude, double longitude, out double east, out double north)
        {
            east = (longitude - Longitude) * _metersPerDegreeEast;
            north = (latitude - Latitude) * _metersPerDegreeNorth;
        }

        public void ToGeo(double east, double north, out double latitude, out double longitude)
        {
            latitude = Latitude + north / _metersPerDegreeNorth;
            // Kept above zero so a centre at a pole does not divide by zero.
            longitude = Longitude + east / Math.Max(1e-9, _metersPerDegreeEast);
        }
    }
}
