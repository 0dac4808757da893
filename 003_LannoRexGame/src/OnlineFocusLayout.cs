using LannoRex.Core;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Which focus zones an online screen currently holds: tabs, rows, the query box,
    /// the search button and the footer buttons.
    /// </summary>
    public sealed class OnlineFocusLayout
    {
        /// <summary>
        /// These are the indices into Footer. FooterCount sizes the array and must stay last.
        /// </summary>
        public const int Close = 0, Unpublish = 1, Delete = 2, Primary = 3, FooterCount = 4;

        /// <summary>The selected tab.</summary>
        public int SelectedTab;
        public bool Query, Search;
        public readonly bool[] Footer = new bool[FooterCount];

        /// <summary>How many row slots the grid holds.</summary>
        public int Rows;

        /// <summary>How many tab slots the tab row holds.</summary>
        public const int Tabs = 2;

        /// <summary>The last row reached, or -1.</summary>
        public int LastRow = -1;
    }

    /// <summary>What kind of zone an <see cref="OnlineStop"/> names.</summary>
    public enum OnlineZone { None, Tab, Row, Query, Search, Footer }

    /// <summary>Where focus sits on the online screen, independent of the element tree.</summary>
    public struct OnlineStop
    {
        public OnlineZone Zone { get; }
        /// <summary>The 0-based index within its own zone, 0 for a single-button zone.</summary>
        public int Index { get; }

        public OnlineStop(OnlineZone zone, int index = 0)
        {
            Zone = zone;
            Index = index;
        }

        public static OnlineStop Nowhere => new OnlineStop(OnlineZone.None);

        public bool Is(OnlineZone zone, int index = 0) => Zone == zone && Index == index;

        /// <summary>
        /// Only zones that have several slots print their index, for example "Row 2", while Query
        /// and Search print the zone name alone.
        /// </summary>
        public override string ToString() => Zone.ToString()
            + (Zone == OnlineZone.Tab || Zone == OnlineZone.Row || Zone == OnlineZone.Footer
                ? " " + Index : string.Empty);
    }
}
