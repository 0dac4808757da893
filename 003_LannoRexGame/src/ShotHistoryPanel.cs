/*
 * Keeps every finished shot of the session in a list and redraws a limited number of rows from it,
 * newest first, plus a per-club average row. A shot start records the club in hand; the finish
 * event appends an entry pairing that club with the shot and result, rebuilds the whole list and
 * briefly styles the new top row. Rebuild also runs on enable and on settings changes, so units
 * follow the current setting, and Clear empties the list and restarts the numbering. Entries past
 * the row limit are hidden but still count toward the average.
 */
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The column of recent shots: one line per shot taken this session,
    /// newest first, with the club, the ball speed, carry, total and offline.
    /// Optionally an average row at the bottom (spec 119): the mean carry,
    /// total and offline of the full shots with the most recent club.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class ShotHistoryPanel : MonoBehaviour
    {
        /// <summary>
        /// Shot number assigned in finishing order from one, so it stays with the shot as older
        /// rows drop out of view.
        /// </summary>
        readonly struct Entry
        {
            public readonly int Index;
            public readonly Shot Shot;
            public readonly ShotResult Result;
            public readonly Club Club;   // the club it was hit with; null when unknown

            public Entry(int index, Shot shot, ShotResult result, Club club)
            {
                Index = index;
                Shot = shot;
                Result = result;
                Club = club;
            }
        }

        const string LatestClass = "history-row--latest";
        const string EnteringClass = "history-row--entering";

        [SerializeField] ShotController controller;
        /// <summary>
        /// Rebuild treats values below one as one, so the newest shot shows whenever there is any
        /// entry.
        /// </summary>
        [Tooltip("Rows shown (older shots still count toward the average).")]
        [SerializeField] int maxRows = 6;
        [Tooltip("Show the session average of all full shots under the list (range practice).")]
        [SerializeField] bool showAverage = true;
        /// <summary>
        /// Left unset, every entry's club is null: rows show no club name and the average covers
        /// all non-putt shots.
        /// </summary>
        [Tooltip("Optional: shots are listed with the club they were hit with, and the average is that club's.")]
        [SerializeField] ClubSelection clubs;

        readonly List<Entry> _entries = new List<Entry>();
        VisualElement _rows;
        Label _empty;
        VisualElement _averageRow;
        Label _averageLabel, _averageCarry, _averageTotal, _averageOffline;
        /// <summary>
        /// Number given to the most recent entry; it grows on each finish and only Clear resets it.
        /// </summary>
        int _count;
        /// <summary>
        /// Captured at shot start rather than at finish, so changing clubs while the ball is moving
        /// does not relabel the shot.
        /// </summary>
        Club _clubAtImpact;   // the club in hand when the shot started

        public int Count => _count;

        void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            // Without a root, _rows stays null and Rebuild returns at once.
            if (root == null) return;
            _rows = root.Q<VisualElement>("history-rows");
            _empty = root.Q<Label>("history-empty");
            _averageRow = root.Q<VisualElement>("history-average");
            _averageLabel = root.Q<Label>("history-average-label");
            _averageCarry = root.Q<Label>("history-average-carry");
            _averageTotal = root.Q<Label>("history-average-total");
            _averageOffline = root.Q<Label>("history-average-offline");

            if (controller != null)
            {
                controller.ShotStarted += HandleShotStarted;
                controller.ShotFinished += HandleShotFinished;
                if (controller.App != null) controller.App.SettingsChanged += Rebuild;
            }
            // Draws the empty state, or any entries kept from before a disable.
            Rebuild();
        }

        void HandleShotStarted(Shot shot, ShotResult result) =>
            _clubAtImpact = clubs != null ? clubs.Current : null;

        void OnDisable()
        {
            if (controller != null)
            {
                controller.ShotStarted -= HandleShotStarted;
                controller.ShotFinished -= HandleShotFinished;
                if (controller.App != null) controller.App.SettingsChanged -= Rebuild;
            }
        }

        void HandleShotFinished(Shot shot, ShotResult result)
        {
            // Incremented before the entry is made, so the first shot is #1.
            _count++;
            _entries.Add(new Entry(_count, shot, result, _clubAtImpact));
            Rebuild();
            // The newest row carries the entering style for a moment.
            if (_rows != null && _rows.childCount > 0)
            {
                // Rebuild puts the newest entry first, so child 0 is the row just added.
                var newest = _rows[0];
                newest.AddToClassList(EnteringClass);
                // The row's scheduler removes the entering class 30 ms later.
                newest.schedule.Execute(() => newest.RemoveFromClassList(EnteringClass)).ExecuteLater(30);
            }
        }

        /// <summary>
        /// Passed with every value cell in the list and the average row.
        /// </summary>
        const int UnitPercent = 72;

        public void Clear()
        {
            _entries.Clear();
            _count = 0;
            Rebuild();
        }

        void Rebuild()
        {
            if (_rows == null) return;
            DistanceUnit unit = HudText.UnitsOf(controller);

            _rows.Clear();
            // Index of the oldest entry drawn: 10 entries with maxRows 6 give 4, so indices 9 down
            // to 4 appear; 3 entries give 0.
            int oldest = Mathf.Max(0, _entries.Count - Mathf.Max(1, maxRows));
            for (int i = _entries.Count - 1; i >= oldest; i--)
            {
                Entry e = _entries[i];
                bool isPut = e.Shot.Kind == ShotKind.Putt;
                // A full shot needs a known club that is not a putter; shots without a club get
                // the formatted speed and no club name.
                bool isFull = e.Club != null && !e.Club.IsPutter;
                // The club leads the line (playtest 55) — the ball speed
                // keeps its bold column like the launch monitor's (spec 84).
                string speed = HudText.WithSmallUnit(isFull
                    ? (unit == DistanceUnit.Yards
                        ? UnitConversion.MpsToMph(e.Shot.Ball.SpeedMps)
                        : e.Shot.Ball.SpeedMps * 3.6).ToString("F0",
                            CultureInfo.InvariantCulture) + (unit == DistanceUnit.Yards ? " MPH" : " KM/H")
                    : UnitFormat.Speed(e.Shot.Ball.SpeedMps, unit), UnitPercent);
                // For full shots the speed is rounded to whole MPH with yards, otherwise KM/H from
                // m/s times 3.6: 40 m/s shows as 144 KM/H. Putts show PUTT instead of club and
                // speed.
                string first = isPut ? "PUTT" : (isFull ? e.Club.ShortName + "  " : string.Empty) + speed;
                // Putts get a dash for carry and the short formats for total and offline.
                var row = Row(
                    "#" + e.Index + "  " + first,
                    isPut ? "–" : HudText.WithSmallUnit(UnitFormat.Distance(e.Result.CarryDistance, unit), UnitPercent),
                    HudText.WithSmallUnit(isPut
                        ? UnitFormat.ShortDistance(e.Result.TotalDistance, unit)
                        : UnitFormat.Distance(e.Result.TotalDistance, unit), UnitPercent),
                    HudText.WithSmallUnit(isPut
                        ? UnitFormat.ShortOffline(e.Result.TotalOffline, unit)
                        : UnitFormat.Offline(e.Result.TotalOffline, unit), UnitPercent));
                // Only the newest entry, the top row, gets the latest style.
                row.EnableInClassList(LatestClass, i == _entries.Count - 1);
                _rows.Add(row);
            }

            if (_empty != null)
            {
                // The empty note shows only while the list holds no entries at all.
                _empty.style.display = _entries.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }
            RebuildAverage(unit);
        }

        void RebuildAverage(DistanceUnit unit)
        {
            if (_averageRow == null) return;

            // The average is *this club's* (spec 119): carries at a range
            // are a function of the club in hand, and the session's last
            // club is what someone means by their wedge average, not every
            // full shot they have hit today.
            Club last = null;
            // Finds the club of the most recent non-putt shot that has one: a shot with no club
            // leaves last null and the walk goes on to older shots. If none has a club, last stays
            // null and the average covers the clubless shots.
            for (int i = _entries.Count - 1; i >= 0 && last == null; i--)
                if (_entries[i].Shot.Kind != ShotKind.Putt) last = _entries[i].Club;

            int n = 0;
            double carry = 0, total = 0, offline = 0;
            foreach (Entry e in _entries)
            {
                // Clubs match by reference, so only the same Club instance counts, and every entry
                // is used, not only the visible rows.
                if (e.Shot.Kind == ShotKind.Putt || !ReferenceEquals(e.Club, last)) continue;
                n++;
                carry += e.Result.CarryDistance;
                total += e.Result.TotalDistance;
                offline += e.Result.TotalOffline;
            }

            // At least two matching shots are needed, so a single shot never shows as its own
            // average.
            bool show = showAverage && n >= 2;
            _averageRow.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) return;

            // For example, carries of 140, 150 and 160 give a label ending AVG OF 3 and a mean
            // carry of 150; offlines of −5 and 5 average to 0, so the mean shows bias, not spread.
            _averageLabel.text = (last != null ? last.ShortName.ToUpperInvariant() + "  " : string.Empty) + "AVG OF " + n;
            _averageCarry.text = HudText.WithSmallUnit(UnitFormat.Distance(carry / n, unit), UnitPercent);
            _averageTotal.text = HudText.WithSmallUnit(UnitFormat.Distance(total / n, unit), UnitPercent);
            _averageOffline.text = HudText.WithSmallUnit(UnitFormat.Offline(offline / n, unit), UnitPercent);
        }

        /// <summary>
        /// Builds one four-cell row; each cell carries the shared history-cell class plus its
        /// column class.
        /// </summary>
        static VisualElement Row(string first, string carry, string total, string offline)
        {
            // Rows are display only: pointer events pass through them.
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("history-row");
            row.Add(Cell(first, "history-col-first"));
            row.Add(Cell(carry, "history-col"));
            row.Add(Cell(total, "history-col"));
            row.Add(Cell(offline, "history-col"));
            return row;
        }

        static Label Cell(string text, string columnClass)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("history-cell");
            label.AddToClassList(columnClass);
            return label;
        }
    }
}
