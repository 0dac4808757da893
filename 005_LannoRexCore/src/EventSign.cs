using System;
using System.Globalization;

namespace LannoRex.Core
{
    /// <summary>The sign lines that name the event and the hole before its first ball is struck.</summary>
    public static class EventSign
    {
        /// <summary>The longest an event's name may be on the sign.</summary>
        public const int NameLength = 22;

        /// <summary>The event's name in capitals, clipped to <see cref="NameLength"/>, or a stock title when it has
        /// none.</summary>
        public static string EventLine(string eventName, bool isMatch)
        {
            string name = EventBoard.Clip(EventBoard.Capitals(eventName), NameLength);
            return name.Length > 0 ? name : isMatch ? "MATCH" : "TOUR WEEK";
        }

        /// <summary>
        /// Hole numbers below 1 are shown as 1.
        /// </summary>
        public static string HoleLine(int hole) { return "HOLE " + Math.Max(1, hole).ToString(CultureInfo.InvariantCulture); }

        public static string ParLine(int par, double meters, DistanceUnit unit)
        {
            // The figure is rounded to a whole number and never shown below zero.
            double length = unit == DistanceUnit.Yards ? UnitConversion.MetersToYards(meters) : meters;
            return "PAR " + par.ToString(CultureInfo.InvariantCulture)
                + "  ·  " + Math.Max(0.0, length).ToString("F0", CultureInfo.InvariantCulture)
                + (unit == DistanceUnit.Yards ? " YARDS" : " METERS");
        }
    }
}
