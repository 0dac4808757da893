/*
 * Maps a directional move on the Online panel to the next highlighted stop, as pure functions over
 * an OnlineFocusLayout snapshot and an OnlineStop holding a zone and an index. Next dispatches on
 * the current zone to one From helper per zone. Those helpers lean on shared finders (BelowTabs,
 * AboveRows, RowEntry, FooterEntry and the footer scans), which return null when a zone has
 * nothing to land on, and chain them with ?? to fall through zone by zone. Next and Previous walk
 * a cycle: tabs, query field, search field, catalogue row, footer, then back to tab 0, with
 * Previous from tab 0 wrapping round to the footer.
 */
using LannoRex.Core;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// What up, down, left and right mean on the Online panel, as pure
    /// rules so the panel's own behaviour can be tested without a panel.
    /// </summary>
    public static class OnlinePanelFocus
    {
        /// <summary>
        /// Tab indexes run from 0 to Tabs - 1; Default and ChosenTab clamp the layout's SelectedTab
        /// into that range, so 5 becomes 1.
        /// </summary>
        const int Tabs = 2;
        /// <summary>
        /// Footer buttons are indexed 0 to 3, and the scans below read layout.Footer only at those
        /// indexes.
        /// </summary>
        const int FooterButtons = 4;

        /// <summary>The highlight when the panel opens.</summary>
        public static OnlineStop Default(OnlineFocusLayout layout)
        {
            // A null layout or an empty catalogue falls through to a tab; otherwise the highlight
            // opens on row 0, not on LastRow.
            if (layout != null && layout.Rows > 0)
            {
                return new OnlineStop(OnlineZone.Row, 0);
            }
            // SelectedTab is clamped, so -1 opens on tab 0; a null layout also opens on tab 0.
            return new OnlineStop(OnlineZone.Tab, layout != null ? Clamp(layout.SelectedTab, 0, Tabs - 1) : 0);
        }

        /// <summary>
        /// Where to put the highlight coming back to the panel: the entry that
        /// was under it, the first entry when that one is gone, and where the
        /// panel opens when there are no entries.
        /// </summary>
        public static OnlineStop Return(OnlineFocusLayout layout)
        {
            // The cast lets ?? chain a nullable: a null layout skips RowEntry, and RowEntry yields
            // null when Rows is 0 or less, both ending in Default.
            return (layout == null ? (OnlineStop?)null : RowEntry(layout)) ?? Default(layout);
        }

        /// <summary>
        /// True when this move leaves a catalogue entry for the footer, which
        /// the panel acts on itself rather than only moving the highlight.
        /// </summary>
        public static bool SelectsRowLeft(OnlineStop from, NavigationMoveEvent.Direction direction)
        {
            // Right and Next are the moves FromRow sends to the footer; this is true even when the
            // footer shows no button and the highlight stays on the row.
            return from.Zone == OnlineZone.Row
                   && (direction == NavigationMoveEvent.Direction.Right
                       || direction == NavigationMoveEvent.Direction.Next);
        }

        /// <summary>
        /// Where a direction takes the highlight from a place. False while the
        /// highlight stays where it is: left or right inside the search box
        /// while the text keeps those moves.
        /// </summary>
        public static bool Next(OnlineFocusLayout layout, OnlineStop from, NavigationMoveEvent.Direction direction,
            bool textOwnsSideways, out OnlineStop to)
        {
            // A null layout is swapped for a new OnlineFocusLayout so the From helpers can read
            // its members without null checks.
            layout = layout ?? new OnlineFocusLayout();
            // Set before the switch so the one false return leaves to equal to from.
            to = from;
            bool sideways = direction == NavigationMoveEvent.Direction.Left
                            || direction == NavigationMoveEvent.Direction.Right;
            switch (from.Zone)
            {
                case OnlineZone.Tab:
                    to = FromTab(layout, from.Index, direction);
                    return true;
                case OnlineZone.Query:
                    // Only Left or Right can be kept by the text; Up, Down, Next and Previous
                    // still leave the query field.
                    if (sideways && textOwnsSideways)
                    {
                        return false;
                    }
                    to = FromQuery(layout, direction);
                    return true;
                case OnlineZone.Search:
                    to = FromSearch(layout, direction);
                    return true;
                case OnlineZone.Row:
                    to = FromRow(layout, from.Index, direction);
                    return true;
                case OnlineZone.Footer:
                    to = FromFooter(layout, from.Index, direction);
                    return true;
                // A zone outside the five handled falls back to the opening stop.
                default:
                    to = Default(layout);
                    return true;
            }
        }

        static OnlineStop FromTab(OnlineFocusLayout layout, int tab, NavigationMoveEvent.Direction direction)
        {
            OnlineStop stay = new OnlineStop(OnlineZone.Tab, tab);
            switch (direction)
            {
                // Left and Right stop at the ends rather than wrapping: Left on tab 0 and Right on
                // tab 1 stay put.
                case NavigationMoveEvent.Direction.Left:
                    return tab > 0 ? new OnlineStop(OnlineZone.Tab, tab - 1) : stay;
                case NavigationMoveEvent.Direction.Right:
                    return tab < Tabs - 1 ? new OnlineStop(OnlineZone.Tab, tab + 1) : stay;
                case NavigationMoveEvent.Direction.Down:
                {
                    // The first place a list, field or footer begins, one zone
                    // at a time; nothing below the tabs means they hold still.
                    OnlineStop? below = BelowTabs(layout);
                    return below ?? stay;
                }
                case NavigationMoveEvent.Direction.Next:
                    // From the last tab Next enters the first zone below; with nothing below it
                    // wraps to tab 0, so on a bare panel Next toggles between the two tabs.
                    if (tab >= Tabs - 1)
                    {
                        return BelowTabs(layout) ?? new OnlineStop(OnlineZone.Tab, 0);
                    }
                    return new OnlineStop(OnlineZone.Tab, tab + 1);
                case NavigationMoveEvent.Direction.Previous:
                    if (tab > 0)
                    {
                        return new OnlineStop(OnlineZone.Tab, tab - 1);
                    }
                    // Previous from tab 0 wraps backward to the last shown footer button, then to
                    // the bottom row, and holds still only when neither exists.
                    return LastFooter(layout) ?? LastRowStop(layout) ?? stay;
                default:
                    return stay;
            }
        }

        static OnlineStop FromQuery(OnlineFocusLayout layout, NavigationMoveEvent.Direction direction)
        {
            OnlineStop stay = new OnlineStop(OnlineZone.Query, 0);
            switch (direction)
            {
                // Up goes to the tab the layout has selected, not to the tab the highlight last
                // stood on.
                case NavigationMoveEvent.Direction.Up:
                    return ChosenTab(layout);
                case NavigationMoveEvent.Direction.Right:
                    return layout.Search ? new OnlineStop(OnlineZone.Search, 0) : stay;
                case NavigationMoveEvent.Direction.Down:
                    return RowEntry(layout) ?? FooterEntry(layout) ?? stay;
                case NavigationMoveEvent.Direction.Next:
                    // Next visits the search field before the catalogue; Down skips it and goes
                    // straight to the rows, then the footer.
                    return layout.Search ? new OnlineStop(OnlineZone.Search, 0) : RowEntry(layout) ?? FooterEntry(layout) ?? stay;
                case NavigationMoveEvent.Direction.Previous:
                    // Previous always lands on tab 1, the last tab, whichever tab is selected.
                    return new OnlineStop(OnlineZone.Tab, 1);
                default:
                    return stay;
            }
        }

        static OnlineStop FromSearch(OnlineFocusLayout layout, NavigationMoveEvent.Direction direction)
        {
            OnlineStop stay = new OnlineStop(OnlineZone.Search, 0);
            switch (direction)
            {
                case NavigationMoveEvent.Direction.Left:
                    // Left returns to the query field only when the layout shows one; Right has no
                    // case here, so it stays.
                    return layout.Query ? new OnlineStop(OnlineZone.Query, 0) : stay;
                case NavigationMoveEvent.Direction.Up:
                    return ChosenTab(layout);
                case NavigationMoveEvent.Direction.Down:
                case NavigationMoveEvent.Direction.Next:
                    return RowEntry(layout) ?? FooterEntry(layout) ?? stay;
                case NavigationMoveEvent.Direction.Previous:
                    // Previous steps back through the query field to tab 1, the reverse of the
                    // Next order in FromQuery.
                    return layout.Query ? new OnlineStop(OnlineZone.Query, 0) : new OnlineStop(OnlineZone.Tab, 1);
                default:
                    return stay;
            }
        }

        static OnlineStop FromRow(OnlineFocusLayout layout, int row, NavigationMoveEvent.Direction direction)
        {
            OnlineStop stay = new OnlineStop(OnlineZone.Row, row);
            switch (direction)
            {
                case NavigationMoveEvent.Direction.Up:
                    // Row 0, or a row no longer below Rows, leaves the catalogue upward: row 5
                    // after Rows shrank to 2 fails 4 < 2 and goes to AboveRows.
                    return row > 0 && row - 1 < layout.Rows
                        ? new OnlineStop(OnlineZone.Row, row - 1)
                        : AboveRows(layout);
                case NavigationMoveEvent.Direction.Down:
                    // Down from the last row, such as row 2 with Rows 3, moves to the footer's
                    // entry button, or stays when the footer shows none.
                    return row + 1 < layout.Rows
                        ? new OnlineStop(OnlineZone.Row, row + 1)
                        : FooterEntry(layout) ?? stay;
                case NavigationMoveEvent.Direction.Right:
                case NavigationMoveEvent.Direction.Next:
                    return FooterEntry(layout) ?? stay;
                case NavigationMoveEvent.Direction.Previous:
                {
                    // The field above the catalogue and the tabs above that,
                    // one step at a time.
                    if (layout.Search)
                    {
                        return new OnlineStop(OnlineZone.Search, 0);
                    }
                    if (layout.Query)
                    {
                        return new OnlineStop(OnlineZone.Query, 0);
                    }
                    return new OnlineStop(OnlineZone.Tab, 1);
                }
                default:
                    return stay;
            }
        }

        static OnlineStop FromFooter(OnlineFocusLayout layout, int button, NavigationMoveEvent.Direction direction)
        {
            OnlineStop stay = new OnlineStop(OnlineZone.Footer, button);
            switch (direction)
            {
                // Left and Right skip hidden buttons and stop at the ends; only Next wraps, from
                // the last shown button to tab 0.
                case NavigationMoveEvent.Direction.Left:
                    return FooterBefore(layout, button) ?? stay;
                case NavigationMoveEvent.Direction.Right:
                    return FooterAfter(layout, button) ?? stay;
                case NavigationMoveEvent.Direction.Up:
                    // Up re-enters the catalogue at LastRow when it is valid, else at row 0; with
                    // no rows it goes to the field or tab above.
                    return RowEntry(layout) ?? AboveRows(layout);
                case NavigationMoveEvent.Direction.Next:
                    return FooterAfter(layout, button) ?? new OnlineStop(OnlineZone.Tab, 0);
                case NavigationMoveEvent.Direction.Previous:
                    // Previous walks back through the shown buttons before leaving for the
                    // catalogue, just as Next walks forward before wrapping.
                    return FooterBefore(layout, button) ?? RowEntry(layout) ?? AboveRows(layout);
                default:
                    return stay;
            }
        }

        /// <summary>
        /// Clamping means a SelectedTab outside 0 to 1 still yields a real tab.
        /// </summary>
        static OnlineStop ChosenTab(OnlineFocusLayout layout)
        {
            return new OnlineStop(OnlineZone.Tab, Clamp(layout.SelectedTab, 0, Tabs - 1));
        }

        /// <summary>
        /// Tries query, search, row and footer in that order; null when the panel has none of them,
        /// which FromTab turns into staying or wrapping.
        /// </summary>
        static OnlineStop? BelowTabs(OnlineFocusLayout layout)
        {
            if (layout.Query)
            {
                return new OnlineStop(OnlineZone.Query, 0);
            }
            if (layout.Search)
            {
                return new OnlineStop(OnlineZone.Search, 0);
            }
            return RowEntry(layout) ?? FooterEntry(layout);
        }

        /// <summary>
        /// Unlike BelowTabs this never returns null: with neither field shown it ends at the
        /// selected tab, which always exists.
        /// </summary>
        static OnlineStop AboveRows(OnlineFocusLayout layout)
        {
            if (layout.Query)
            {
                return new OnlineStop(OnlineZone.Query, 0);
            }
            return layout.Search ? new OnlineStop(OnlineZone.Search, 0) : ChosenTab(layout);
        }

        /// <summary>
        /// LastRow is used when it lies in 0 to Rows - 1, else row 0: Rows 3 with LastRow 7 gives
        /// row 0, and Rows 0 gives null.
        /// </summary>
        static OnlineStop? RowEntry(OnlineFocusLayout layout)
        {
            if (layout.Rows <= 0)
            {
                return null;
            }
            return new OnlineStop(OnlineZone.Row,
                layout.LastRow >= 0 && layout.LastRow < layout.Rows ? layout.LastRow : 0);
        }

        /// <summary>
        /// The bottom row rather than LastRow, so wrapping backward from tab 0 enters the catalogue
        /// at its end.
        /// </summary>
        static OnlineStop? LastRowStop(OnlineFocusLayout layout)
        {
            return layout.Rows > 0 ? new OnlineStop(OnlineZone.Row, layout.Rows - 1) : (OnlineStop?)null;
        }

        /// <summary>The footer's entry from another zone: its fourth button when it is there, else the last one there.</summary>
        static OnlineStop? FooterEntry(OnlineFocusLayout layout)
        {
            // Reads index 3 directly, so Footer must hold at least four entries; when button 3 is
            // hidden, LastFooter scans downward and may return null.
            return layout.Footer[3]
                ? new OnlineStop(OnlineZone.Footer, 3)
                : LastFooter(layout);
        }

        static OnlineStop? LastFooter(OnlineFocusLayout layout)
        {
            // Passing FooterButtons scans every index from 3 down to 0.
            return FooterBefore(layout, FooterButtons);
        }

        static OnlineStop? FooterBefore(OnlineFocusLayout layout, int button)
        {
            // Scans downward from button - 1 with button capped at 4; button 0 or less runs no
            // iteration and gives null.
            for (int i = System.Math.Min(button, FooterButtons) - 1; i >= 0; i--)
            {
                if (layout.Footer[i])
                {
                    return new OnlineStop(OnlineZone.Footer, i);
                }
            }
            return null;
        }

        static OnlineStop? FooterAfter(OnlineFocusLayout layout, int button)
        {
            // Scans upward from button + 1 with a negative start raised to 0; button 3 or higher
            // gives null.
            for (int i = System.Math.Max(button + 1, 0); i < FooterButtons; i++)
            {
                if (layout.Footer[i])
                {
                    return new OnlineStop(OnlineZone.Footer, i);
                }
            }
            return null;
        }

        static int Clamp(int value, int low, int high)
        {
            // Expects low <= high: Clamp(5, 0, 1) is 1 and Clamp(-1, 0, 1) is 0.
            return value < low ? low : value > high ? high : value;
        }
    }
}
