/*
 * Builds a clickable or display-only battleship board of five lettered columns by six numbered
 * rows inside a given container, then repaints it by switching CSS classes on each cell. The
 * constructor creates every cell once and keeps it by index, and Show, Preview and Settle restyle
 * those same elements later. Show records which cell was just called, and Settle reads that record
 * to stop its blink. Pointer events come back as cell indexes, raised only for a pickable sheet.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>One sheet of ocean built in UIElements: five columns by six rows.</summary>
    internal sealed class BattleshipHudGrid
    {
        /// <summary>
        /// Raised with the cell's index when the pointer moves onto it.
        /// </summary>
        public event Action<int> CellEntered;
        /// <summary>
        /// Raised with the cell's index and the pointer event's button number.
        /// </summary>
        public event Action<int, int> CellPressed;

        // Visual state. CSS is the whole visual treatment.
        private const string CellClass = "bs-cell";
        private const string MissClass = "bs-cell--miss";
        private const string HitClass = "bs-cell--hit";
        private const string SunkClass = "bs-cell--sunk";
        private const string ShipClass = "bs-cell--ship";
        private const string JustClass = "bs-cell--just";
        private const string PreviewClass = "bs-cell--preview";
        private const string BadClass = "bs-cell--bad";

        private const int Rows = 6;
        private const int Columns = 5;

        /// <summary>
        /// A cell's index is row * Columns + col with row 0 as row 1, so B3 (row 2, col 1) is index
        /// 11.
        /// </summary>
        private readonly VisualElement[] _cells = new VisualElement[Rows * Columns];
        /// <summary>
        /// Index of the cell wearing JustClass after the last Show, or -1 when none.
        /// </summary>
        private int _just = -1;

        /// <param name="pickable">Receive pointer events. The opponent trace sheet
        /// is display only.</param>
        public BattleshipHudGrid(VisualElement container, bool pickable = false)
        {
            // With no container every cell stays null, and the other methods skip null cells, so
            // they do nothing.
            if (container == null) return;
            container.Clear();
            // Rows are added from row 6 down, so row 1 sits at the bottom, just above the letters
            // row added after the loop.
            for (int row = Rows - 1; row >= 0; row--)
            {
                var line = new VisualElement { pickingMode = PickingMode.Ignore };
                line.AddToClassList("bs-row");
                line.Add(Head((row + 1).ToString(CultureInfo.InvariantCulture), "bs-rowhead"));
                for (int col = 0; col < Columns; col++)
                {
                    int index = row * Columns + col;
                    var cell = new VisualElement
                    {
                        name = "bs-" + BattleshipGrid.Name(index),
                        pickingMode = pickable ? PickingMode.Position : PickingMode.Ignore,
                    };
                    cell.AddToClassList(CellClass);
                    if (pickable)
                    {
                        int picked = index;
                        cell.RegisterCallback<PointerEnterEvent>(
                            _ => CellEntered?.Invoke(picked));
                        cell.RegisterCallback<PointerDownEvent>(
                            evt => CellPressed?.Invoke(picked, evt.button));
                    }
                    line.Add(cell);
                    _cells[index] = cell;
                }
                container.Add(line);
            }
            var letters = new VisualElement { pickingMode = PickingMode.Ignore };
            letters.AddToClassList("bs-row");
            // An empty head fills the row-number column so the letters line up under the cells.
            letters.Add(Head(string.Empty, "bs-rowhead"));
            for (int col = 0; col < Columns; col++)
                letters.Add(Head(((char)('A' + col)).ToString(), "bs-head"));
            container.Add(letters);
        }

        /// <summary>View per cell: 0 empty, 1 miss, 2 hit, 3 sunk.</summary>
        public void Show(Func<int, BattleshipCellView> view, Func<int, bool> ship, int justCalled)
        {
            for (int index = 0; index < _cells.Length; index++)
            {
                var cell = _cells[index];
                if (cell == null) continue;
                // A missing view function or result reads as Unknown, which clears the miss, hit
                // and sunk classes.
                var state = view?.Invoke(index) ?? BattleshipCellView.Unknown;
                cell.EnableInClassList(MissClass, state == BattleshipCellView.Miss);
                cell.EnableInClassList(HitClass, state == BattleshipCellView.Hit);
                cell.EnableInClassList(SunkClass, state == BattleshipCellView.Sunk);
                cell.EnableInClassList(ShipClass, ship?.Invoke(index) == true);
                // Passing -1 marks no cell.
                cell.EnableInClassList(JustClass, index == justCalled);
            }
            _just = justCalled;
        }

        /// <summary>Mark the cells a trace would claim, green if it fits.</summary>
        public void Preview(System.Collections.Generic.IReadOnlyList<int> cells, bool allowed)
        {
            for (int index = 0; index < _cells.Length; index++)
            {
                var cell = _cells[index];
                if (cell == null) continue;
                bool marked = false;
                if (cells != null) foreach (int c in cells) marked |= c == index;
                // A marked cell takes exactly one of the two classes, and an unmarked one loses
                // both, so each call replaces the last preview and a null list clears it.
                cell.EnableInClassList(PreviewClass, marked && allowed);
                cell.EnableInClassList(BadClass, marked && !allowed);
            }
        }

        /// <summary>The called cell stops blinking.</summary>
        public void Settle()
        {
            // The range check lets Settle run safely after a Show given -1 or an out-of-range
            // index.
            if (_just >= 0 && _just < _cells.Length && _cells[_just] != null)
                _cells[_just].RemoveFromClassList(JustClass);
            _just = -1;
        }

        private static Label Head(string text, string className)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList(className);
            return label;
        }
    }
}
