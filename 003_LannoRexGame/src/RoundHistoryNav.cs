/*
 * Works out where keyboard focus should land on the rounds history page from the item counts of
 * the chip, row and footer zones and the current stop. Move is the entry point: it treats negative
 * counts as zero and repairs a stale stop through Fallback. It then either walks all stops as one
 * wrapping list via Step for Next and Previous, or applies zone-to-zone arrow rules, using Either
 * to choose the first zone that exists. No state is kept between calls.
 */
using System;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>Explicit arrow-key moves for the rounds history page. Filter chips, round
    /// rows and footer buttons are handled as three zones; Next and Previous step through
    /// them as a single list.</summary>
    public static class RoundHistoryNav
    {
        /// <summary>
        /// Prefers the selected chip, then the first row, then the last footer button; when all
        /// three zones are empty the result is Nowhere.
        /// </summary>
        public static RoundsStop First(int chips, int rows, int footer, int selectedChip)
        {
            if (chips > 0) return RoundsStop.Chip(Clamp(selectedChip, chips));
            if (rows > 0) return RoundsStop.Row(0);
            return footer > 0 ? RoundsStop.Footer(footer - 1) : RoundsStop.Nowhere;
        }

        public static RoundsStop Move(
            RoundsStop from,
            NavigationMoveEvent.Direction direction,
            int chips,
            int rows,
            int footer,
            int selectedChip,
            int preferredRow = 0)
        {
            // Negative counts become empty zones, so the index arithmetic below never sees them.
            chips = Math.Max(0, chips);
            rows = Math.Max(0, rows);
            footer = Math.Max(0, footer);
            // After repair, a stop that names a zone has items there and an in-range index, so
            // chips - 1 and footer - 1 below are never negative.
            from = Fallback(from, chips, rows, footer, selectedChip);
            if (from.Zone == RoundsZone.None) return First(chips, rows, footer, selectedChip);
            if (direction == NavigationMoveEvent.Direction.Next
                || direction == NavigationMoveEvent.Direction.Previous)
                return Step(from, direction == NavigationMoveEvent.Direction.Next ? 1 : -1,
                    chips, rows, footer);

            // These are the landing targets for crossing zones: the selected chip, the preferred
            // row (clamped), or the last footer button. A missing zone yields Nowhere, so Either
            // can skip it.
            var chip = chips > 0 ? RoundsStop.Chip(Clamp(selectedChip, chips)) : RoundsStop.Nowhere;
            var row = rows > 0 ? RoundsStop.Row(Clamp(preferredRow, rows)) : RoundsStop.Nowhere;
            var foot = footer > 0 ? RoundsStop.Footer(footer - 1) : RoundsStop.Nowhere;
            switch (from.Zone)
            {
                case RoundsZone.Chips:
                    // Left and Right clamp at the ends of the chip strip rather than wrapping.
                    if (direction == NavigationMoveEvent.Direction.Left)
                        return RoundsStop.Chip(Math.Max(0, from.Index - 1));
                    if (direction == NavigationMoveEvent.Direction.Right)
                        return RoundsStop.Chip(Math.Min(chips - 1, from.Index + 1));
                    // Down goes to the preferred row, or to the footer when there are no rows;
                    // otherwise focus stays put.
                    if (direction == NavigationMoveEvent.Direction.Down)
                        return Either(row, foot, from);
                    return from;
                case RoundsZone.Rows:
                    if (direction == NavigationMoveEvent.Direction.Up)
                        return from.Index > 0 ? RoundsStop.Row(from.Index - 1) : Either(chip, RoundsStop.Nowhere, from);
                    if (direction == NavigationMoveEvent.Direction.Down)
                        return from.Index < rows - 1
                            ? RoundsStop.Row(from.Index + 1) : Either(foot, RoundsStop.Nowhere, from);
                    return from;
                // Only the footer zone reaches here, because a stop with no zone was handled
                // above.
                default:
                    if (direction == NavigationMoveEvent.Direction.Left)
                        return RoundsStop.Footer(Math.Max(0, from.Index - 1));
                    if (direction == NavigationMoveEvent.Direction.Right)
                        return RoundsStop.Footer(Math.Min(footer - 1, from.Index + 1));
                    if (direction == NavigationMoveEvent.Direction.Up)
                        return Either(row, chip, from);
                    return from;
            }
        }

        /// <summary>Keeps focus in its zone at a clamped index while that zone still has
        /// items; otherwise falls back to the first available stop.</summary>
        public static RoundsStop Fallback(
            RoundsStop lost, int chips, int rows, int footer, int selectedChip)
        {
            switch (lost.Zone)
            {
                case RoundsZone.Chips:
                    if (chips > 0) return RoundsStop.Chip(Clamp(lost.Index, chips));
                    break;
                case RoundsZone.Rows:
                    if (rows > 0) return RoundsStop.Row(Clamp(lost.Index, rows));
                    break;
                case RoundsZone.Footer:
                    if (footer > 0) return RoundsStop.Footer(Clamp(lost.Index, footer));
                    break;
                default:
                    // A stop with no zone comes back as Nowhere. A zone that has emptied falls
                    // through to First instead.
                    return RoundsStop.Nowhere;
            }
            return First(chips, rows, footer, selectedChip);
        }

        /// <summary>Steps through chips, rows and footer as one list, wrapping around at
        /// either end.</summary>
        private static RoundsStop Step(RoundsStop from, int by, int chips, int rows, int footer)
        {
            // Example: 3 chips, 2 rows and 2 footer buttons give n = 7, and Footer(1) sits at
            // position 6.
            int n = chips + rows + footer;
            // With one stop or none there is nothing to step to, so the stop is returned
            // unchanged.
            if (n <= 1) return from;
            int at = from.Zone == RoundsZone.Chips ? from.Index
                : from.Zone == RoundsZone.Rows ? chips + from.Index
                : chips + rows + from.Index;
            // Adding n before the second modulo keeps the result non-negative when stepping back
            // from 0. ((0 - 1) % 7 + 7) % 7 is 6, so Previous from Chip(0) wraps to Footer(1), and
            // Next from Footer(1) gives 7 % 7 = 0, which is Chip(0).
            int to = ((at + by) % n + n) % n;
            return to < chips ? RoundsStop.Chip(to)
                : to < chips + rows ? RoundsStop.Row(to - chips)
                : RoundsStop.Footer(to - chips - rows);
        }

        /// <summary>
        /// Returns first if it names a zone, otherwise second if it does, otherwise stay.
        /// </summary>
        private static RoundsStop Either(RoundsStop first, RoundsStop second, RoundsStop stay)
        {
            if (first.Zone != RoundsZone.None) return first;
            return second.Zone == RoundsZone.None ? stay : second;
        }

        private static int Clamp(int index, int count)
        {
            // With count 0 this returns 0, so callers check the count before building a stop from
            // the index.
            return Math.Max(0, Math.Min(count - 1, index));
        }
    }
}
